using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
	// an element and a temperature laid on the weapon in hand. the costs of an element and of
	// a level come from one function.
	public class SkillDefintion_WeaponBuff : SkillDefinition
	{
		public const int SOUL_LEVEL = 2;

		// the soul level an element needs before it can be chosen
		public const int ELEMENT_SOUL_LEVEL = 3;

		public SkillDefintion_WeaponBuff(int _id, Category _category) : base
		(
			_id,
			"gameMode.chronicle.skills.weaponBuff.name",
			"gameMode.chronicle.skills.weaponBuff.description",
			ChronicleContent.Icon(delegate (IconManager i) { return i.skills.weaponBuff; }),
			new List<SkillParameter>
			{
				GameMode_withChronicle.makeSkillParam_Water(Skill_WeaponBuff.SLOT_ELEMENT).WithUnlock(new Condition_PerkLevel(20, ELEMENT_SOUL_LEVEL)),
				GameMode_withChronicle.makeSkillParam_Fire(Skill_WeaponBuff.SLOT_TEMPERATURE),
				GameMode_withChronicle.skillParameter_concentration,
				GameMode_withChronicle.skillParameter_wisdom,
				GameMode_withChronicle.skillParameter_intelligence
			},
			new List<UnlockCondition> { new Condition_PerkLevel(20, SOUL_LEVEL) },
			_category
		)
		{ }

		public override CooldownCategory cooldownCategory { get { return CooldownCategory.Spell; } }

		public override SkillCategory categories { get { return SkillCategory.Spell | SkillCategory.Soul; } }

		public override Skill CreateSkill(Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null)
		{
			return new Skill_WeaponBuff(this, _perksDict, _slotValues, _id);
		}

		public class Skill_WeaponBuff : Skill
		{
			public const int SLOT_ELEMENT = 1;
			public const int SLOT_TEMPERATURE = 2;

			// the element the slot levels resolve to
			public ElementType element { get; private set; }

			// where the slots stand, for the description only. what a strike carries is the weapon's
			// own record, and the cast only sets it
			public StatusApplication status { get; private set; }

			public Skill_WeaponBuff(SkillDefinition _definition, Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null)
				: base(_definition, _perksDict, _slotValues, _id)
			{
				CalcValues();
				GenerateNetworked();
			}

			protected override void CalcValues()
			{
				// nothing to wait for, so no lifetime
				lifetime = 0f;

				// the element and status come from the same record a cast writes, so the
				// description matches what the weapon gets
				WeaponBuffNetworked record = ToRecord();
				element = WeaponBuffResolver.Element(record);
				status = WeaponBuffResolver.Status(record);

				// the mana depends on both levels and on the element they resolve to
				manaLedger = SkillLedgers.WeaponBuffMana(slotLevels[SLOT_ELEMENT], slotLevels[SLOT_TEMPERATURE], element);
			}

			// the preferences as the cast carries them and a weapon remembers them
			public WeaponBuffNetworked ToRecord()
			{
				// the element level is stored as a byte and the temperature as an sbyte, so a
				// temperature can be below zero
				return new WeaponBuffNetworked { elementLevel = (byte)slotLevels[SLOT_ELEMENT], temperatureLevel = (sbyte)slotLevels[SLOT_TEMPERATURE] };
			}

			public override void Cast(UnitBase _caster)
			{
				WeaponInfo weapon = _caster.GetCurrentWeapon();
				// a cast with no weapon does nothing. CanCast already refuses it
				if (weapon == null) return;

				// the weapon takes the preferences and strikes with them on each swing.
				// there is nothing to spawn
				_caster.SetWeaponBuff(weapon.axisStep, ToRecord());
			}

			// the status in effect for a caster, scaled by every buff perk that speaks
			public StatusApplication ShownStatus(Dictionary<int, PerkState> _perks)
			{
				// scaled with the perks handed in, not the ones the skill was built with
				return DamageLedgers.ScaleStatusFor(definition.id, status, _perks);
			}

			// every ledger of the base, and the heat tick of the status on top
			public override IEnumerable<Ledger> AllLedgers()
			{
				foreach (Ledger l in base.AllLedgers()) yield return l;

				// added after every base ledger
				yield return Skill.HeatTickLedger(status);
			}

			public override Ledger XpLedger(Dictionary<int, PerkState> _perks, XpContext _context) { return XpLedgers.WeaponBuff(XpUse.Slot(this, SLOT_ELEMENT, _perks), slotLevels[SLOT_TEMPERATURE], XpUse.Slot(this, SLOT_TEMPERATURE, _perks)); }

			public override bool CanCast(UnitBase _caster)
			{
				return _caster.GetCurrentWeapon() != null;
			}

			public override SkillDescriptionData GenerateDescriptionData()
			{
				// an element with no properties shows a bonus of 0
				float bonus = ElementProperties.GetElement(element)?.meleeBonus ?? 0f;

				List<SkillDescriptionDataEntry> eInfo = new List<SkillDescriptionDataEntry>
				{
					new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.element"), ElementProperties.GetName(element)),
					new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.weaponDamage"), string.Format("+{0} %", Mathf.RoundToInt(bonus * 100f)))
				};

				List<SkillDescriptionDataEntry> sInfo = new List<SkillDescriptionDataEntry>();
				GenerateDescriptionData_StatusInfo(ShownStatus(displayPerks), eInfo, sInfo);

				return new SkillDescriptionData(GenerateDescriptionData_UseInfo(), eInfo, sInfo);
			}
		}
	}
}
