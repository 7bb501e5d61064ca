namespace chronicle {

/**
 * <summary>
 * Which look the hero wears: the catalog defaults in single player, the account's look in
 * multiplayer when a profile is there.
 * </summary>
 */
public static class HeroLooks {
	public static CharacterAppearance ForSingleplayer(CustomizableCatalog _catalog) {
		CustomizableRace _race = _catalog.DefaultRace;
		return _catalog.Defaults(_race, _catalog.DefaultGender(_race));
	}

	public static CharacterAppearance ForMultiplayer(CustomizableCatalog _catalog, ProfileData _profile) {
		if (_profile != null) {
			// Any existing profile wins; only a missing profile falls back to the single-player
			// look.
			return new AccountLooks(_catalog, _profile).GameLook();
		}
		return ForSingleplayer(_catalog);
	}

	public static CharacterAppearance ForMultiplayer() {
		// Safe when no account manager exists yet: a null profile gives the single-player look.
		return ForMultiplayer(CustomizableCatalog.Default, AccountManager.Instance?.Profile);
	}

	/** <summary>The multiplayer look, encoded for the wire</summary> */
	public static byte[] MultiplayerToken() {
		// Encode sanitizes, so the token is always decodable with the same catalog.
		return LookWire.Encode(CustomizableCatalog.Default, ForMultiplayer());
	}
}

}
