/*
 * Runs a mana shield as a toggle spell: while it is on, a ManaShield status on the caster carries
 * the share of damage absorbed and the mana charged per point of damage. The constructor calls
 * CalcValues before GenerateNetworked, so both values come from slot 1 first. OnToggleOn resolves
 * the absorb ledger against the caster's perks when it applies the status, and OnToggleOff removes
 * it. Each absorbed hit reports the mana it cost through OnAbsorbed, which turns that mana into
 * experience.
 */
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
    public class SkillDefintion_ManaShield : SkillDefinition
    {
        /// <summary>
        /// The shield perk is both the first slot parameter and the unlock condition, so the spell
        /// opens at perk level 1.
        /// </summary>
        public SkillDefintion_ManaShield(int _id, Category _category) : base(_id, "gameMode.chronicle.skills.manaShield.name", "gameMode.chronicle.skills.manaShield.description", ChronicleContent.Icon(i => i.skills.manaShield),
            new List<SkillParameter> { new SkillParameterSingle((int)GameMode_withChronicle.PerkID.ManaShield, 1), GameMode_withChronicle.skillParameter_concentration, GameMode_withChronicle.skillParameter_wisdom },
            new List<UnlockCondition> { new Condition_PerkLevel((int)GameMode_withChronicle.PerkID.ManaShield, 1) }, _category)
        { }

        public override CooldownCategory cooldownCategory => CooldownCategory.Spell;
        public override SkillCategory categories => SkillCategory.Spell | SkillCategory.Toggle | SkillCategory.Shield;

        public override Skill CreateSkill(Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null)
        {
            return new Skill_ManaShield(this, _perksDict, _slotValues, _id);
        }
        public class Skill_ManaShield : Skill
        {
            /// <summary>
            /// Read from slot 1 as a fraction. The description multiplies it by 100, so 0.35 shows
            /// as 35%.
            /// </summary>
            public float absorbShare { get; protected set; }
            public float manaPerDamage { get; protected set; }

            // What absorbing damage costs in mana.
            public Ledger absorbLedger { get; protected set; } = Ledger.Mana(0f);

            public Skill_ManaShield(SkillDefinition _definition, Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null)
                : base(_definition, _perksDict, _slotValues, _id)
            {
                CalcValues();
                GenerateNetworked();
            }

            /// <summary>
            /// The spell has no cast cost and no lifetime. Its whole price is the fixed upkeep plus
            /// the mana charged per absorbed hit.
            /// </summary>
            protected override void CalcValues()
            {
                lifetime = 0f;
                absorbShare = slotValues[1];
                absorbLedger = SkillLedgers.ManaShieldAbsorb(slotLevels[1]);
                // This is the unresolved total, shown only in the description. The status gets the
                // perk-resolved total in OnToggleOn, so the two can differ.
                manaPerDamage = absorbLedger.rawTotal;
                manaLedger = Ledger.Mana(0f);
            }

            public override System.Collections.Generic.IEnumerable<Ledger> AllLedgers()
            {
                foreach (var b in base.AllLedgers()) yield return b;
                // The absorb ledger is appended so it is listed with the base ledgers wherever
                // AllLedgers is walked.
                yield return absorbLedger;
            }

            public override SkillDescriptionData GenerateDescriptionData()
            {
                var infoList = new List<SkillDescriptionDataEntry>();
                infoList.Add(new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.absorb"), $"{Mathf.RoundToInt(absorbShare * 100f)}%", IconManager.Instance?.status?.buffs?.manaShield));
                infoList.Add(new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.manaPerDamage"), EvraRex.Format.FloatToString(manaPerDamage, 1), IconManager.Instance?.perks?.@base?.mana));

                return new SkillDescriptionData(
                    GenerateDescriptionData_UseInfo(),
                    infoList
                );
            }

            // Experience comes from the mana paid for absorbed hits.
            public override Ledger XpLedger(Dictionary<int, PerkState> _perks, XpContext _context)
            { return XpLedgers.ManaShield(_context.manaPaid, XpUse.Slot(this, 1, _perks)); }

            // Per absorbed hit.
            public void OnAbsorbed(UnitBase _caster, float _manaPaid)
            { _caster.PayXp(this, XpCharge.Arm(XpLedger(_caster.perksDict, XpContext.Absorbed(_manaPaid))), XpTrigger.Absorb); }

            public override bool isToggle => true;
            /// <summary>
            /// The upkeep is a flat rate that does not change with slot level.
            /// </summary>
            public override float upkeep_mana => 0.5f;

            public override void OnToggleOn(UnitBase _caster)
            {
                // Perks are resolved at toggle-on, so later perk changes reach the status only
                // after the shield is toggled off and on again.
                var manaLed = ResolveLedger(absorbLedger, _caster.perksDict);
                _caster.ApplyStatus((byte)StatusID.ManaShield, 0, Fusion.PlayerRef.None, absorbShare, manaLed.total, 0f);
            }
            public override void OnToggleOff(UnitBase _caster)
            {
                // This clears every ManaShield status on the caster, not only one this skill
                // applied.
                _caster.RemoveStatusesOf((byte)StatusID.ManaShield);
            }
        }
    }
}
