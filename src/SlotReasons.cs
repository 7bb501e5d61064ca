namespace chronicle
{
	// where the line between a refusal and a short resource runs, in one place, so every caller
	// reads the same order
	public static class SlotReasons
	{
		// what a press should say. the lock first, then a short resource, then a refusal by state
		public static SlotReason Decide(bool _unlocked, SlotReason _resource, SlotReason _refused)
		{
			// a locked slot says so whatever else is short
			if (!_unlocked) return SlotReason.Locked;
			// a short resource outranks a refusal by state
			if (SlotReasons.IsResource(_resource)) return _resource;
			if (!SlotReasons.IsRefusal(_refused)) return SlotReason.None;
			return _refused;
		}

		// mana is checked first, then stamina
		public static SlotReason Resource(float _mana, float _needMana, float _stamina, float _needStamina)
		{
			// when both are short, mana is what gets reported
			if (_mana < _needMana) return SlotReason.NoMana;
			if (_stamina < _needStamina) return SlotReason.NoStamina;
			return SlotReason.None;
		}

		// these two only
		public static bool IsResource(SlotReason _reason) { return _reason == SlotReason.NoMana || _reason == SlotReason.NoStamina; }

		// everything that is neither none nor a resource reads as a refusal
		public static bool IsRefusal(SlotReason _reason) { return _reason != SlotReason.None && !SlotReasons.IsResource(_reason); }
	}
}
