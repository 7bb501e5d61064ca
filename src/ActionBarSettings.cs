using System;
using System.Collections.Generic;
using UnityEngine;
using Fusion;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace chronicle
{
	public class ActionBarSettings
	{
		/// <summary>
		/// A bar always has exactly 8 slots, with a parallel pending flag for each slot.
		/// </summary>
		public const sbyte DEFAULT_WEAPON = 0;  // the weapon axis step a new bar starts with
		/// <summary>
		/// -128 is sbyte.MinValue, kept apart from real axis steps; a null "weapon" in a save reads
		/// back as this.
		/// </summary>
		public const sbyte NO_WEAPON = -128;    // sentinel for no weapon right hand

		public List<Skill> slots { get; private set; } = new List<Skill>();
		public List<bool> pending { get; private set; } = new List<bool>();   // per slot: a cast is pending for it
		public sbyte weaponAxisStep { get; private set; } = DEFAULT_WEAPON;

		public event Action onChanged;

		public ActionBarSettings( Skill _slot1 = null, Skill _slot2 = null, Skill _slot3 = null, Skill _slot4 = null, Skill _slot5 = null, Skill _slot6 = null, Skill _slot7 = null, Skill _slot8 = null )
		{
			for (int i = 0; i < 8; i++)
			{
				this.slots.Add( null );
				this.pending.Add( false );
			}

			this.slots[0] = _slot1;
			this.slots[1] = _slot2;
			this.slots[2] = _slot3;
			this.slots[3] = _slot4;
			this.slots[4] = _slot5;
			this.slots[5] = _slot6;
			this.slots[6] = _slot7;
			this.slots[7] = _slot8;
		}

		public bool RemoveSkill( Skill _skill )
		{
			bool removed = false;
			// Every slot holding the skill is cleared, and onChanged fires once for each cleared
			// slot.
			for (int i = 0; i < this.slots.Count; i++)
			{
				if (this.slots[i] == _skill)
				{
					removed = true;
					this.slots[i] = null;
					onChanged?.Invoke();
				}
			}

			return removed;
		}

		public void SetPending( int _slot, bool _pending )
		{
			if (this.pending[_slot] == _pending)
				return;

			this.pending[_slot] = _pending;
			onChanged?.Invoke();
		}

		public void SetWeapon( sbyte _axisStep )
		{
			if (this.weaponAxisStep == _axisStep)
				return;

			this.weaponAxisStep = _axisStep;
			onChanged?.Invoke();
		}

		/// <summary>if the weapon right hand is no weapon or one whose axis step is not unlocked, pin it back to the bar's fallback axis step; true when it was reset</summary>
		public bool ResetLockedWeapon( Func<int, bool> _isUnlocked, sbyte _fallback )
		{
			// An unlocked real weapon is kept; NO_WEAPON counts as locked whatever _isUnlocked
			// says.
			if (this.weaponAxisStep != NO_WEAPON && _isUnlocked( this.weaponAxisStep ))
				return false;

			// Returns false when the weapon is already the fallback, even if the fallback itself
			// is locked.
			if (this.weaponAxisStep == _fallback)
				return false;

			this.SetWeapon( _fallback );
			return true;
		}

		public void SetSlot( int _slot, Skill _skill )
		{
			if (this.slots[_slot] == _skill)
				return;

			this.slots[_slot] = _skill;
			onChanged?.Invoke();
		}

		public void TryCast( UnitBase _caster, int _slot ) => this.slots[_slot]?.TryCast( _caster );

		public Skill.SkillNetworked[] ToNetworkedSkills()
		{
			Skill.SkillNetworked[] networked = new Skill.SkillNetworked[8];
			// Empty slots are skipped and keep the default value.
			for (int i = 0; i < this.slots.Count; i++)
				if (this.slots[i] != null)
					networked[i] = this.slots[i].networked;
			return networked;
		}

		public JObject SerializeToJSON()
		{
			JArray slotsArray = new JArray();
			for (int i = 0; i < this.slots.Count; i++)
			{
				Skill skill = this.slots[i];
				// Empty slots are written as null, so slot positions survive a save and load.
				slotsArray.Add( skill != null ? skill.id : null );
			}
			return new JObject()
			{
				{ "slots", slotsArray },
				{ "weapon", this.weaponAxisStep }
			};
		}

		public static ActionBarSettings Deserialize( List<Skill> _skills, JToken _json )
		{
			ActionBarSettings actionBarSettings = new ActionBarSettings();
			JArray slotsArray = _json as JArray;
			if (slotsArray == null)
			{
				// the bar is either a bare slot array or an object with the slot ids plus the equipped weapon's axis step
				if (!(_json is JObject barJson))
					return actionBarSettings;

				// A bar object without a "weapon" key keeps DEFAULT_WEAPON.
				slotsArray = barJson[ "slots" ] as JArray;
				JToken weaponToken = barJson[ "weapon" ];
				if (weaponToken != null)
					actionBarSettings.weaponAxisStep = weaponToken.Type == JTokenType.Null ? NO_WEAPON : weaponToken.Value<sbyte>();
			}

			if (slotsArray == null)
				return actionBarSettings;

			int count = 0;
			foreach (JToken slotId in slotsArray)
			{
				string id = slotId.Value<string>();
				// Null ids and ids with no matching skill leave the slot empty, but the slot index
				// still advances, so positions hold.
				if (id != null)
				{
					Skill skill = _skills.Find( ( Skill s ) => s.id == id );
					actionBarSettings.SetSlot( count, skill );
				}
				count++;
			}
			return actionBarSettings;
		}
	}
}
