using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace chronicle {

/**
 * <summary>
 * Read helpers over a Customizable's option catalog - offers, ids and the decisions that do not
 * belong to the prefab: which race leads, which gender opens, which appearance is guaranteed whole.
 * </summary>
 */
public class CustomizableCatalog {
	public CustomizableCatalog(Customizable _source) {
		// Every lookup dereferences source, so a null one is refused here.
		source = _source ?? throw new ArgumentNullException("_source");
	}

	public const string PREFAB_PATH = "Prefabs/Models/Units/base/CustomizableHero";

	public static CustomizableCatalog Default {
		get {
			// Loaded lazily once and cached; a missing prefab throws on each access until it
			// appears.
			if (defaultCatalog == null) {
				Customizable _prefab = Resources.Load<Customizable>(PREFAB_PATH);
				if (_prefab == null) {
					throw new InvalidOperationException($"No Customizable at Resources/{PREFAB_PATH}");
				}
				defaultCatalog = new CustomizableCatalog(_prefab);
			}
			return defaultCatalog;
		}
	}

	public List<CustomizableRace> Races => source.raceInfo?.ConvertAll(r => r.race) ?? new List<CustomizableRace>();

	public CustomizableRace DefaultRace {
		get {
			if (source.FindRace(source.defaultRace) != null) {
				return source.defaultRace;
			}
			// Falls back to the first listed race, or enum value 0 when no races are listed at
			// all.
			return (source.raceInfo != null && source.raceInfo.Count > 0) ? source.raceInfo[0].race : (CustomizableRace)0;
		}
	}

	public List<CustomizableGender> Genders(CustomizableRace _race) {
		return source.FindRace(_race)?.genders.ConvertAll(g => g.gender) ?? new List<CustomizableGender>();
	}

	public CustomizableGender DefaultGender(CustomizableRace _race) {
		CustomizableRaceInfo _info = source.FindRace(_race);
		if (_info == null || _info.genders.Count == 0) {
			return (CustomizableGender)0;
		}
		// The shared default gender counts only if this race offers it, else the race's first
		// gender.
		return (_info.FindGender(source.defaultGender) != null) ? source.defaultGender : _info.genders[0].gender;
	}

	public IReadOnlyList<CustomizableCategory> Categories(CustomizableRace _race, CustomizableGender _gender) {
		IReadOnlyList<CustomizableCategory> _categories = FindGender(_race, _gender)?.categories;
		return _categories ?? Array.Empty<CustomizableCategory>();
	}

	public IReadOnlyList<CustomizableColorPalette> Palettes(CustomizableRace _race, CustomizableGender _gender) {
		IReadOnlyList<CustomizableColorPalette> _palettes = FindGender(_race, _gender)?.palettes;
		return _palettes ?? Array.Empty<CustomizableColorPalette>();
	}

	public CustomizableCategory FindCategory(
			CustomizableRace _race, CustomizableGender _gender, CustomizablePartType _type) {
		CustomizableGenderInfo _gi = FindGender(_race, _gender);
		if (_gi == null) {
			return null;
		}
		return _gi.FindPart(_type);
	}

	public CustomizableColorPalette FindPalette(
			CustomizableRace _race, CustomizableGender _gender, CustomizableColorType _type) {
		return FindGender(_race, _gender)?.FindColorPalette(_type);
	}

	public bool HasOption(CustomizableRace _race, CustomizableGender _gender,
			CustomizablePartType _type, string _id) {
		return _id != null && FindCategory(_race, _gender, _type)?.FindPart(_id) != null;
	}

	/**
	 * <summary>
	 * The default look: every category's default part (or first selectable one), every palette's
	 * default color. Never the model's current state.
	 * </summary>
	 */
	public CharacterAppearance Defaults(CustomizableRace _race, CustomizableGender _gender) {
		CharacterAppearance _appearance = new CharacterAppearance { race = _race, gender = _gender };
		foreach (CustomizableCategory _category in Categories(_race, _gender)) {
			string _id = DefaultPartId(_category);
			if (_id != null) {
				_appearance.parts[_category.type] = _id;
			}
		}
		foreach (CustomizableColorPalette _palette in Palettes(_race, _gender)) {
			string _id = DefaultColorId(_palette);
			if (_id != null) {
				_appearance.colors[_palette.type] = _id;
			}
		}
		return _appearance;
	}

	public CharacterAppearance Randomize(CustomizableRace _race, CustomizableGender _gender, System.Random _random) {
		CharacterAppearance _appearance = new CharacterAppearance { race = _race, gender = _gender };
		foreach (CustomizableCategory _category in Categories(_race, _gender)) {
			List<CustomizablePart> _parts = _category.GetSelectableParts();
			//one extra slot stands for "nothing" where the category allows it
			int _pick = _random.Next(_parts.Count + (_category.allowNone ? 1 : 0));
			if (_pick < _parts.Count) {
				_appearance.parts[_category.type] = _parts[_pick].id;
			} else if (!_category.allowNone) {
				string _id = DefaultPartId(_category);
				if (_id != null) {
					_appearance.parts[_category.type] = _id;
				}
			}
		}
		foreach (CustomizableColorPalette _palette in Palettes(_race, _gender)) {
			// An empty palette is skipped, since Next(0) would give index 0 into no colors.
			if (_palette.colors.Count > 0) {
				_appearance.colors[_palette.type] = _palette.colors[_random.Next(_palette.colors.Count)].id;
			}
		}
		return _appearance;
	}

	/**
	 * <summary>
	 * The guarantee: an appearance fit to apply and to encode - known race, known gender
	 * and, per part and color, the offered value or that category's default.
	 * A category that allows none and was not asked for stays empty; everything else gets an answer.
	 * </summary>
	 */
	public CharacterAppearance Sanitize(CharacterAppearance _appearance) {
		// A null appearance yields the full default look for the default race and gender.
		CustomizableRace _race = _appearance != null && source.FindRace(_appearance.race) != null
				? _appearance.race : DefaultRace;
		// Gender is checked against the race already settled, so a valid gender of a dropped race
		// is replaced too.
		CustomizableGender _gender = _appearance != null && FindGender(_race, _appearance.gender) != null
				? _appearance.gender : DefaultGender(_race);
		CharacterAppearance _clean = new CharacterAppearance { race = _race, gender = _gender };

		foreach (CustomizableCategory _category in Categories(_race, _gender)) {
			string _id = null;
			// _wanted separates "asked for" from "absent"; only an absent entry may stay empty
			// under allowNone.
			bool _wanted = _appearance != null && _appearance.parts.TryGetValue(_category.type, out _id);
			if (_wanted && _category.FindPart(_id) != null) {
				_clean.parts[_category.type] = _id;
			} else if (_wanted || !_category.allowNone) {
				//absent categories that allow none stay absent; unknown ids get the default
				if (_wanted) {
					Debug.LogWarning($"CustomizableCatalog: unknown {_category.type} part id '{_id}' - using the default");
				}
				string _default = DefaultPartId(_category);
				if (_default != null) {
					_clean.parts[_category.type] = _default;
				}
			}
		}
		foreach (CustomizableColorPalette _palette in Palettes(_race, _gender)) {
			string _id = null;
			bool _wanted = _appearance != null && _appearance.colors.TryGetValue(_palette.type, out _id);
			if (_wanted && _palette.FindColor(_id) != null) {
				_clean.colors[_palette.type] = _id;
				continue;
			}
			if (_wanted) {
				Debug.LogWarning($"CustomizableCatalog: unknown {_palette.type} color id '{_id}' - using the default");
			}
			string _default = DefaultColorId(_palette);
			if (_default != null) {
				_clean.colors[_palette.type] = _default;
			}
		}
		return _clean;
	}

	public int PartIndex(CustomizableRace _race, CustomizableGender _gender,
			CustomizablePartType _type, string _id) {
		// -1 when the category or id is missing; Position turns -1 into the absent byte 0.
		return FindCategory(_race, _gender, _type) is { } _category && _id != null
				? _category.parts.FindIndex(p => p.id == _id) : -1;
	}

	public string PartId(CustomizableRace _race, CustomizableGender _gender,
			CustomizablePartType _type, int _index) {
		CustomizableCategory _category = FindCategory(_race, _gender, _type);
		// Out-of-range indices give null, so a corrupt wire byte just drops that slot.
		return _category != null && _index >= 0 && _index < _category.parts.Count
				? _category.parts[_index].id : null;
	}

	public int ColorIndex(CustomizableRace _race, CustomizableGender _gender,
			CustomizableColorType _type, string _id) {
		return FindPalette(_race, _gender, _type) is { } _palette && _id != null
				? _palette.colors.FindIndex(c => c.id == _id) : -1;
	}

	public string ColorId(CustomizableRace _race, CustomizableGender _gender,
			CustomizableColorType _type, int _index) {
		CustomizableColorPalette _palette = FindPalette(_race, _gender, _type);
		return _palette != null && _index >= 0 && _index < _palette.colors.Count
				? _palette.colors[_index].id : null;
	}

	readonly Customizable source;
	private static CustomizableCatalog defaultCatalog;

	//A stale prefab reference across a play session would hand out an empty catalog forever.
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	static void ResetDefaultOnLoad() {
		defaultCatalog = null;
	}

	CustomizableGenderInfo FindGender(CustomizableRace _race, CustomizableGender _gender) {
		return source.FindRace(_race)?.FindGender(_gender);
	}

	string DefaultPartId(CustomizableCategory _category) {
		//an authored default counts only while it is selectable
		DefaultCustomizablePart _default = source.defaultParts?.Find(p => p.part == _category.type);
		// A default that exists but is not selectable is ignored, as if none were authored.
		if (_default != null && (_category.FindPart(_default.id)?.selectable ?? false)) {
			return _default.id;
		}
		// A category allowing none has no forced default, so it may stay empty.
		if (_category.allowNone || _category.parts.Count == 0) {
			return null;
		}
		// The first selectable part, or part 0 when none is selectable.
		return (_category.parts.Find(p => p.selectable) ?? _category.parts[0]).id;
	}

	string DefaultColorId(CustomizableColorPalette _palette) {
		DefaultCustomizableColor _default = source.defaultColors?.Find(c => c.part == _palette.type);
		if (_default != null && _palette.FindColor(_default.id) != null) {
			return _default.id;
		}
		// The first color when the authored default is missing or not offered; null for an empty
		// palette.
		return _palette.colors.Count > 0 ? _palette.colors[0].id : null;
	}
}

public static class LookWire {
	public const byte VERSION = 1;

	/** <summary>version + race + gender, then one byte per part and one per palette</summary> */
	public const int LENGTH = 25;

	const int HEADER = 3;

	/** <summary>
	 * Wire position of a category/palette part index: 0 reads "absent", index n reads n + 1,
	 * so index 0 still travels.
	 * </summary>
	 */
	static byte Position(int _index) {
		// The uint cast maps -1 to a huge value, so negatives and indices of 255 or more encode as
		// 0. Index 4 encodes as 5.
		return (byte)((uint)_index < byte.MaxValue ? _index + 1 : 0);
	}

	public static byte[] Encode(CustomizableCatalog _catalog, CharacterAppearance _look) {
		// Sanitizing first means every encoded race and gender pass the checks in Decode.
		CharacterAppearance _desired = _catalog.Sanitize(_look);
		byte[] _bytes = new byte[LENGTH];
		_bytes[0] = VERSION;
		_bytes[1] = (byte)_desired.race;
		_bytes[2] = (byte)_desired.gender;
		for (int i = 0; i < PartOrder.Length; i++) {
			CustomizablePartType _type = PartOrder[i];
			string _id;
			// Slot order follows PartOrder, so adding or reordering enum values changes the wire
			// layout for every peer.
			_bytes[3 + i] = _desired.parts.TryGetValue(_type, out _id)
					? Position(_catalog.PartIndex(_desired.race, _desired.gender, _type, _id)) : (byte)0;
		}
		for (int i = 0; i < ColorOrder.Length; i++) {
			CustomizableColorType _type = ColorOrder[i];
			string _id;
			_bytes[3 + PartOrder.Length + i] = _desired.colors.TryGetValue(_type, out _id)
					? Position(_catalog.ColorIndex(_desired.race, _desired.gender, _type, _id)) : (byte)0;
		}
		return _bytes;
	}

	/**
	 * <summary>
	 * null when the wire is missing or unusable - unknown version, length, race or gender;
	 * the caller applies its own default. Unknown part and color slots are dropped: the
	 * sanitization answers each such category with its default.
	 * </summary>
	 */
	public static CharacterAppearance Decode(CustomizableCatalog _catalog, byte[] _bytes) {
		if (_catalog == null || _bytes == null || _bytes.Length != LENGTH || _bytes[0] != VERSION) {
			return null;
		}
		// Only race and gender are rejected outright; a bad slot byte merely loses that one
		// choice.
		if (!Enum.IsDefined(typeof(CustomizableRace), (int)_bytes[1])
				|| !Enum.IsDefined(typeof(CustomizableGender), (int)_bytes[2])) {
			return null;
		}
		CharacterAppearance _look = new CharacterAppearance {
			race = (CustomizableRace)_bytes[1],
			gender = (CustomizableGender)_bytes[2],
		};
		for (int i = 0; i < PartOrder.Length; i++) {
			byte _byte = _bytes[3 + i];
			string _id = (_byte == 0) ? null
					: _catalog.PartId(_look.race, _look.gender, PartOrder[i], _byte - 1);
			if (_id != null) {
				_look.parts[PartOrder[i]] = _id;
			}
		}
		for (int i = 0; i < ColorOrder.Length; i++) {
			byte _byte = _bytes[3 + PartOrder.Length + i];
			string _id = (_byte == 0) ? null
					: _catalog.ColorId(_look.race, _look.gender, ColorOrder[i], _byte - 1);
			if (_id != null) {
				_look.colors[ColorOrder[i]] = _id;
			}
		}
		// Sanitize fills dropped slots with defaults, so the result is always applicable.
		return _catalog.Sanitize(_look);
	}

	/** <summary>The single-player fallback for the "no look on the wire" case</summary> */
	public static CharacterAppearance DecodeOrDefault(CustomizableCatalog _catalog, byte[] _bytes) {
		return Decode(_catalog, _bytes) ?? HeroLooks.ForSingleplayer(_catalog);
	}

	//enum values in ascending order
	static readonly CustomizablePartType[] PartOrder = Enum.GetValues(typeof(CustomizablePartType))
			.Cast<CustomizablePartType>()
			.OrderBy(t => (int)t)
			.ToArray();

	static readonly CustomizableColorType[] ColorOrder = Enum.GetValues(typeof(CustomizableColorType))
			.Cast<CustomizableColorType>()
			.OrderBy(t => (int)t)
			.ToArray();
}

}
