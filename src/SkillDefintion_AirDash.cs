/*
 * Defines a mid-air dash skill that unlocks in Act II, costs mana and lets a unit chain up to two
 * airborne dashes. The definition builds Skill_AirDash instances from perk and slot values. Each
 * instance works out its distance and ledgers once in its constructor. On each cast check or cast
 * it rebuilds a DashInfo from the caster's current perks and passes it to the unit's dash code.
 * The same distance and duration also fill the description panel and the tooltip.
 */
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
    public class SkillDefintion_AirDash : SkillDefinition
    {
        public const Act ACT = Act.II;

        /// <summary>
        /// Slot 1 holds the dash distance that CalcValues reads; this class reads no other slot.
        /// </summary>
        public SkillDefintion_AirDash(int _id, Category _category) : base(_id, "gameMode.chronicle.skills.airDash.name", "gameMode.chronicle.skills.airDash.description", ChronicleContent.Icon(i => i.skills.airDash),
            new List<SkillParameter> { new SkillParameterSingle((int)GameMode_withChronicle.PerkID.AirDash, 1, 1f, 0f, 1, int.MaxValue, SlotRenderer.Range), GameMode_withChronicle.skillParameter_concentration, GameMode_withChronicle.skillParameter_wisdom, GameMode_withChronicle.skillParameter_resolve },
            new List<UnlockCondition> { new Condition_Act(ACT) }, _category)
        { }

        public override CooldownCategory cooldownCategory => CooldownCategory.Movement;

        public override SkillCategory categories => SkillCategory.Spell | SkillCategory.Movement;

        public override Skill CreateSkill(Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null) =>
            new Skill_AirDash(this, _perksDict, _slotValues, _id);

        public class Skill_AirDash : Skill
        {
            private const bool DASH_IN_AIR    = true;
            private const byte MAX_AIR_REPEATS = 2;

            public float distance { get; protected set; }
            /// <summary>
            /// Speed grows linearly with distance: a 5 m dash gives 10 + 5 * 2 = 20. The 10 and 2
            /// are the same constants passed to DashDuration below.
            /// </summary>
            public float speed    => 10f + distance * 2f;
            /// <summary>
            /// This is the raw ledger total without perk adjustments. The dash itself runs for
            /// EffectiveDuration, so the shown duration can differ from the real one.
            /// </summary>
            public float duration => durationLedger.rawTotal;


            public Skill_AirDash(SkillDefinition _definition, Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null) : base(_definition, _perksDict, _slotValues, _id)
            {
                // CalcValues runs first so that distance and the ledgers are already set when
                // GenerateNetworked is called.
                CalcValues();
                GenerateNetworked();
            }

            protected override void CalcValues()
            {
                lifetime        = 10f;
                distance        = slotValues[1];
                manaLedger      = SkillLedgers.AirDashMana();
                durationLedger  = SkillLedgers.DashDuration(distance, 10f, 2f);
                globalCooldownLedger = SkillLedgers.DashCooldown();
            }

            // A dash in flight can't be cast over; the floor follows the movement
            // ledger's full travel time whenever it runs longer than its own cooldown.
            protected override float CooldownFloor(Dictionary<int, PerkState> _perks) =>
                EffectiveDuration(_perks);

            /// <summary>
            /// The category cooldown is built from the duration ledger, so a change in distance
            /// reaches it through that ledger.
            /// </summary>
            protected override Ledger CategoryCooldownLedger() =>
                SkillLedgers.DashCategoryCooldown(durationLedger);

            public override Ledger XpLedger(Dictionary<int, PerkState> _perks, XpContext _context) =>
                XpLedgers.AirDash(XpUse.Slot(this, 1, _perks));


            /// <summary>
            /// The DashInfo is built fresh on each call, so its duration follows the caster's perks
            /// at that moment. CanCast and Cast share this builder, so the check and the dash agree
            /// on distance, duration and air charges.
            /// </summary>
            private DashInfo MakeDashInfo(UnitBase _caster) =>
                DashInfo.createDash(distance, EffectiveDuration(_caster.perksDict), DASH_IN_AIR, MAX_AIR_REPEATS);

            public override bool CanCast(UnitBase _caster) =>
                _caster.CanStartDash(MakeDashInfo(_caster));

            /// <summary>
            /// The dash follows the full view direction, so looking up or down tilts it.
            /// </summary>
            public override void Cast(UnitBase _caster) =>
                _caster.StartDash(_caster.eyes.forward, MakeDashInfo(_caster));

            public override SkillDescriptionData GenerateDescriptionData() =>
                new SkillDescriptionData(GenerateDescriptionData_UseInfo(), EffectInfo(), null);

            public override string GenerateTooltip()
            {
                string output = base.GenerateTooltip();
                foreach (var effect in EffectInfo())
                    output += $"\n{effect.description} {effect.value}";
                return output;
            }

            /// <summary>
            /// The description panel and the tooltip share this list, so both show the same three
            /// rows. Distance is shown with one decimal and duration with two.
            /// </summary>
            private List<SkillDescriptionDataEntry> EffectInfo() => new List<SkillDescriptionDataEntry>
            {
                new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.distance"),    EvraRex.Format.FloatToString(distance, 1) + " m"),
                new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.duration"),    EvraRex.Format.FloatToString(duration, 2) + " s"),
                new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.airCharges"),  MAX_AIR_REPEATS.ToString())
            };
        }
    }
}
