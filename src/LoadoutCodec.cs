using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace chronicle
{
	/// <summary>
	/// The loadout's wire shape: up to 100 skills of their slot levels plus
	/// the 8×8 action bars, a weapon step per bar. Pure translation: the
	/// skill set is passed in, nothing listens.
	/// </summary>
	public static class LoadoutCodec
	{
		public const int MAX_SKILLS       = 100;
		public const int BARS             = 8;
		public const int SLOTS            = 8;
		public const int MAX_DATA_KEYS    = 16;
		public const int MAX_SLOT_KEY     = 99;
		public const int MAX_SKILL_NUMBER = 32767;

		/// <summary>
		/// The wire value: { "skills": [ { "id", "skill", "data": { slot → level } } ],
		/// "bars": [ { "slots": [ skillID | null ], "weapon": null | -1 | 0 | 1 } ] }
		/// – skills deduplicated by reference, bar references reduced to the
		/// skill ids, member ids the lowercase D form.
		/// A skill without a valid id or without a saveable skill number, or
		/// one that repeats an earlier id, cannot be expressed in a bar and
		/// is left out with a warning;
		/// levels the API cannot store as sbyte are clamped.
		/// </summary>
		public static JObject Encode( List<Skill> _skills, List<ActionBarSettings> _bars )
		{
			// Null bars encode as 8 empty bars with weapon step 0.
			var bars = _bars ?? new List<ActionBarSettings>();

			// Bar-held skills ride along in the skills array even when the
			// passed list omitted them, so the bars stay decodable.

			var referenced = new List<Skill>();

			// Bars and slots past 8 are neither referenced nor encoded.
			for( var b = 0; b < bars.Count && b < BARS; b++ )
			{
				if( bars[b] == null )
					continue;

				for( var s = 0; s < bars[b].slots.Count && s < SLOTS; s++ )
				{
					if( bars[b].slots[s] != null )
						referenced.Add( bars[b].slots[s] );
				}
			}

			// Referenced skills come first, so under the 100 limit a bar-held skill wins a place
			// over one that is only listed.
			var all = new List<Skill>( referenced );

			if( _skills != null )
				all.AddRange( _skills );

			var included = new HashSet<Skill>();
			var usedIDs  = new HashSet<string>();
			var seen     = new HashSet<Skill>();
			var invalid  = 0;
			var overflow = 0;
			var trimmed  = 0;

			foreach( var skill in all )
			{
				// Duplicates are removed by reference; two objects with the same id are caught by
				// usedIDs instead.
				if( skill == null || !seen.Add( skill ) )
					continue;

				var id = NormalizeId( skill.id );

				// A null definition is checked here, so EncodeData can read the definition
				// afterwards.
				if( id == null || skill.definition == null || !IsSkillNumber( skill.definition.id ) || usedIDs.Contains( id ) )
				{
					invalid++;
					continue;
				}

				// Skills over the limit count as overflow, not as invalid.
				if( included.Count >= MAX_SKILLS )
				{
					overflow++;
					continue;
				}

				usedIDs.Add( id );
				included.Add( skill );
			}

			// The output order is the caller's list first and then bar-only skills; the order used
			// for inclusion only decided who got a place.
			var ordered = new List<Skill>();

			if( _skills != null )
				ordered.AddRange( _skills );

			ordered.AddRange( referenced );

			var outSkills = new JArray();
			var emitted   = new HashSet<Skill>();

			foreach( var skill in ordered )
			{
				if( skill != null && included.Contains( skill ) && emitted.Add( skill ) )
				{
					outSkills.Add( new JObject
					{
						["id"]    = NormalizeId( skill.id ),
						["skill"] = skill.definition.id,
						["data"]  = EncodeData( skill, ref trimmed ),
					} );
				}
			}

			if( invalid > 0 )
				Debug.LogWarning( "LoadoutCodec: " + invalid + " forged skill(s) with an invalid id or skill number, or a repeated id, are not saved online" );

			if( overflow > 0 )
				Debug.LogWarning( "LoadoutCodec: " + overflow + " forged skill(s) over the limit of " + MAX_SKILLS + " are not saved online" );

			if( trimmed > 0 )
				Debug.LogWarning( "LoadoutCodec: " + trimmed + " slot value(s) the API cannot store are left out or clamped" );

			var outBars = new JArray();

			for( var i = 0; i < BARS; i++ )
			{
				var bar   = i < bars.Count ? bars[i] : null;
				var slots = new JArray();

				for( var j = 0; j < SLOTS; j++ )
				{
					var skill = bar != null && j < bar.slots.Count ? bar.slots[j] : null;
					// A bar slot holding an excluded skill becomes null, so every emitted id
					// refers to a skill in the array.
					slots.Add( skill != null && included.Contains( skill ) ? new JValue( NormalizeId( skill.id ) ) : JValue.CreateNull() );
				}

				// An absent bar encodes weapon 0, not null.
				var weapon = bar != null ? EncodeWeapon( bar.weaponAxisStep ) : new JValue( (long) 0 );

				outBars.Add( new JObject
				{
					["slots"]  = slots,
					["weapon"] = weapon,
				} );
			}

			return new JObject
			{
				["skills"] = outSkills,
				["bars"]   = outBars,
			};
		}

		/// <summary>
		/// One skill's data object: every leveled slot the definition
		/// declares, the slot id as key, capped at MAX_DATA_KEYS.
		/// </summary>
		static JObject EncodeData( Skill _skill, ref int _trimmed )
		{
			var data = new JObject();

			foreach( var parameter in _skill.definition.slotParameters )
			{
				var key = parameter.slot.ToString();

				// The cap counts kept keys; every slot past 16 also counts as trimmed. A slot with
				// no level is left out entirely rather than written as a default.
				if( parameter.slot < 1 || parameter.slot > MAX_SLOT_KEY || data.ContainsKey( key ) || data.Count >= MAX_DATA_KEYS || _skill.slotLevels == null || !_skill.slotLevels.TryGetValue( parameter.slot, out var level ) )
				{
					_trimmed++;
					continue;
				}

				// For example, a level of 200 is saved as 127 and counts as trimmed.
				var clamped = Math.Clamp( level, sbyte.MinValue, sbyte.MaxValue );

				if( clamped != level )
					_trimmed++;

				data[key] = new JValue( (long) clamped );
			}

			return data;
		}

		static JToken EncodeWeapon( sbyte _step )
		{
			// sbyte.MinValue stands for no step and is written as null; any other step is squeezed
			// into -1..1.
			return _step == sbyte.MinValue ? JValue.CreateNull() : new JValue( (long) Math.Clamp( (int) _step, -1, 1 ) );
		}

		/// <summary>
		/// The loadout rebuilt against the definition set: skills are
		/// sanitized (SanitizeSkill), broken or repeated entries dropped with
		/// a warning, and all 8 bars rebuilt, an absent bar as an empty one.
		/// </summary>
		public static void Decode( JObject _loadout, List<SkillDefinition> _definitions, Dictionary<int, PerkState> _perks, out List<Skill> _skills, out List<ActionBarSettings> _bars )
		{
			_skills = new List<Skill>();
			_bars   = new List<ActionBarSettings>();

			// A missing or non-array skills field decodes as no skills, but all 8 bars are still
			// built.
			if( _loadout?["skills"] is JArray skills )
			{
				// Malformed individual entries are filtered with a warning
				// instead of failing the whole loadout, and a skill that
				// repeats an earlier id of the same loadout is dropped.
				var seen = new HashSet<string>();

				foreach( var entry in skills )
				{
					try
					{
						var sanitized = SanitizeSkill( entry as JObject, _definitions, _perks );

						if( sanitized == null )
						{
							Debug.LogWarning( "LoadoutCodec: a saved skill has no valid id or names no known skill and is dropped" );
							continue;
						}

						// The sanitized id is normalized, so the duplicate check cannot be dodged
						// by letter case.
						var id = (string) sanitized["id"];

						if( seen.Contains( id ) )
						{
							Debug.LogWarning( "LoadoutCodec: a saved skill repeats the id " + id + " and is dropped" );
							continue;
						}

						// The id is marked seen only after Deserialize succeeds, so an entry that
						// throws does not block a later one with the same id.
						_skills.Add( Skill.Deserialize( _definitions, _perks, sanitized ) );
						seen.Add( id );
					}
					catch( Exception _error )
					{
						Debug.LogWarning( "LoadoutCodec: a saved skill could not be built and is dropped (" + _error.Message + ")" );
					}
				}
			}

			var bars = _loadout?["bars"] as JArray;

			for( var i = 0; i < BARS; i++ )
			{
				var bar = bars != null && i < bars.Count ? bars[i] as JObject : null;
				// Bars resolve against the skills decoded so far; a reference to a dropped skill
				// finds nothing.
				_bars.Add( bar == null ? new ActionBarSettings() : ActionBarSettings.Deserialize( _skills, SanitizeBar( bar ) ) );
			}
		}

		/// <summary>
		/// One skill object into deserializable shape: null for an entry
		/// without a valid id or naming no known skill; data of whatever
		/// shape is rebuilt as all declared slots within the player's
		/// level bounds, a missing level at the slot's default. The id is
		/// normalized to the lowercase D form.
		/// </summary>
		public static JObject SanitizeSkill( JObject _skill, List<SkillDefinition> _definitions, Dictionary<int, PerkState> _perks )
		{
			if( _skill == null )
				return null;

			var id      = _skill["id"]?.Type == JTokenType.String ? NormalizeId( (string) _skill["id"] ) : null;
			var idToken = _skill["skill"];

			// The skill number must be a JSON integer; "5" as a string is rejected.
			if( id == null || idToken == null || idToken.Type != JTokenType.Integer )
				return null;

			var skillID    = (long) idToken;
			var definition = _definitions?.Find( _d => _d.id == skillID );

			if( definition == null )
				return null;

			var data      = _skill["data"] as JObject;
			var outData   = new JObject();

			foreach( var parameter in definition.slotParameters )
			{
				var holder = data?[parameter.slot.ToString()];
				// A saved level is first clamped to the sbyte range and then to the player's
				// bounds; a missing or non-integer value takes the slot's default.
				var slot   = holder != null && holder.Type == JTokenType.Integer ? (int) Math.Clamp( (long) holder, sbyte.MinValue, sbyte.MaxValue ) : parameter.defaultLevel;

				parameter.GetLevelBounds( _perks, out var min, out var max );

				// An inverted range (min above max) leaves the level unclamped.
				if( min <= max )
					slot = Mathf.Clamp( slot, min, max );

				// Saved keys the definition does not declare are dropped.
				outData[parameter.slot.ToString()] = slot;
			}

			return new JObject
			{
				["id"]    = id,
				["skill"] = definition.id,
				["data"]  = outData,
			};
		}

		/// <summary>
		/// One bar object with malformed slot references emptied and the
		/// weapon step kept within -1..1 – an explicit null stays null, a
		/// missing or malformed one becomes 0.
		/// </summary>
		static JObject SanitizeBar( JObject _bar )
		{
			var slots  = new JArray();
			var column = _bar["slots"] as JArray;

			if( column != null )
			{
				// Slots past 8 are dropped; a short array stays short.
				for( var i = 0; i < SLOTS && i < column.Count; i++ )
				{
					var refToken = column[i];
					var valid    = refToken != null && refToken.Type == JTokenType.String;
					var valueRef = valid ? NormalizeId( (string) column[i] ) : null;
					slots.Add( valueRef != null ? new JValue( valueRef ) : JValue.CreateNull() );
				}
			}

			var weapon      = _bar["weapon"];
			// An out-of-range integer such as 5 becomes 0, not 1.
			var weaponValue = weapon != null && weapon.Type == JTokenType.Integer ? (long) weapon : 0L;

			return new JObject
			{
				["slots"]  = slots,
				["weapon"] = weapon != null && weapon.Type == JTokenType.Null ? JValue.CreateNull() : new JValue( (long) ( weaponValue >= -1L && weaponValue <= 1L ? (int) weaponValue : 0 ) ),
			};
		}

		/// <summary>
		/// A member id in the form the server would store: lowercase D form,
		/// null for anything that is not a guid.
		/// </summary>
		static string NormalizeId( string _id )
		{
			// Only the hyphenated D form parses; a braced or compact guid is rejected.
			return !Guid.TryParseExact( _id, "D", out var guid ) ? null : guid.ToString( "D" );
		}

		/// <summary>
		/// A saveable skill number: 1 to MAX_SKILL_NUMBER.
		/// </summary>
		static bool IsSkillNumber( int _id )
		{
			return _id >= 1 && _id <= MAX_SKILL_NUMBER;
		}
	}
}
