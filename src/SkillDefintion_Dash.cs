/*
 * Defines a ground dash that needs Runner level 3, costs stamina and moves the caster according to
 * movement input. Skill_Dash works out its distance and ledgers once when it is constructed.
 * CanCast and Cast rebuild a DashInfo from the caster's current perks, allowing no air use and no
 * air repeats, and pass it to the unit's dash code. Distance and duration also fill the
 * description panel and the tooltip.
 */
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
    public class SkillDefintion_Dash : SkillDefinition
    {
        /// <summary>
        /// The Runner level the unlock below asks before the dash can be taken.
        /// </summary>
        public const int RUNNER_LEVEL = 3;

        public SkillDefintion_Dash(int _id, Category _category) : base(_id, "gameMode.chronicle.skills.dash.name", "gameMode.chronicle.skills.dash.description", ChronicleContent.Icon(i => i.skills.dash),
            new List<SkillParameter> { new SkillParameterSingle((int)GameMode_withChronicle.PerkID.Dash, 1, 1f, 0f, 1, int.MaxValue, SlotRenderer.Range), GameMode_withChronicle.skillParameter_endurance, GameMode_withChronicle.skillParameter_resolve },
            new List<UnlockCondition> { new Condition_PerkLevel((int)GameMode_withChronicle.PerkID.Runner, RUNNER_LEVEL) }, _category)
        { }

        public override CooldownCategory cooldownCategory => CooldownCategory.Movement;

        public override SkillCategory categories => SkillCategory.Physical | SkillCategory.Movement;

        public override Skill CreateSkill(Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null) =>
            new Skill_Dash(this, _perksDict, _slotValues, _id);

        public class Skill_Dash : Skill
        {
            private const bool DASH_IN_AIR = false;

            public float distance
            {
                get;
                protected set;
            }

            /// <summary>
            /// This is the same linear formula as the air dash: 8 m gives 10 + 8 * 2 = 26. The 10
            /// and 2 are also given to DashDuration.
            /// </summary>
            public float speed => 10 + distance * 2;

            /// <summary>
            /// This is the raw ledger total; the dash itself lasts EffectiveDuration, which takes
            /// perks into account.
            /// </summary>
            public float duration => durationLedger.rawTotal;


            public Skill_Dash(SkillDefinition _definition, Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null) : base(_definition, _perksDict, _slotValues, _id)
            {
                CalcValues();
                GenerateNetworked();
            }

            protected override void CalcValues()
            {
                lifetime        = 10f;
                distance        = slotValues[1];
                // The stamina cost follows the slot-1 level, not the distance value.
                staminaLedger   = SkillLedgers.DashStamina(slotLevels[1]);
                durationLedger  = SkillLedgers.DashDuration(distance, 10f, 2f);
                globalCooldownLedger = SkillLedgers.DashCooldown();
            }

            // A dash in flight can't be cast over; the floor follows the movement
            // ledger's full travel time whenever it runs longer than its own cooldown.
            protected override float CooldownFloor(Dictionary<int, PerkState> _perks) =>
                EffectiveDuration(_perks);

            protected override Ledger CategoryCooldownLedger() =>
                SkillLedgers.DashCategoryCooldown(durationLedger);

            public override Ledger XpLedger(Dictionary<int, PerkState> _perks, XpContext _context) =>
                XpLedgers.Dash(XpUse.Slot(this, 1, _perks));


            private DashInfo MakeDashInfo(UnitBase _caster) =>
                DashInfo.createDash(distance, EffectiveDuration(_caster.perksDict), DASH_IN_AIR, 0);

            public override bool CanCast(UnitBase _caster) =>
                _caster.CanStartDash(MakeDashInfo(_caster));

            public override void Cast(UnitBase _caster)
            {
                // The direction combines move input with the view direction through
                // DashDirection.Ground, rather than using the view alone as the air dash does.
                Vector2 moveInput = _caster.DashMoveInput;
                _caster.StartDash(DashDirection.Ground(moveInput, _caster.eyes.forward), MakeDashInfo(_caster));
            }


            public override SkillDescriptionData GenerateDescriptionData() =>
                new SkillDescriptionData(GenerateDescriptionData_UseInfo(), EffectInfo(), null);


            /// <summary>
            /// Each effect row is appended on its own line after the base tooltip.
            /// </summary>
            public override string GenerateTooltip()
            {
                string output = base.GenerateTooltip();
                foreach (var effect in EffectInfo())
                    output += $"\n{effect.description} {effect.value}";
                return output;
            }


            /// <summary>
            /// The description panel and the tooltip both use this list; unlike the air dash, it
            /// has no air-charges row.
            /// </summary>
            private List<SkillDescriptionDataEntry> EffectInfo()
            {
                List<SkillDescriptionDataEntry> effectInfo = new List<SkillDescriptionDataEntry>
                {
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.distance"), EvraRex.Format.FloatToString(distance, 1) + " m"),
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.duration"), EvraRex.Format.FloatToString(duration, 2) + " s")
                };
                return effectInfo;
            }

        }
    }
}
