using System.Collections.Generic;
using Fusion;
using EvraRex;

namespace chronicle
{
    // Objects nearby, lifted by will and held a few seconds.
    //
    // No Cast IEnumerator: the lift is a window that closes on its own tick (Interactable.TryLevitate), so
    // there is no coroutine to suspend or forget to stop.

    public class SkillDefintion_Levitate : SkillDefinition
    {
        /// <summary>
        /// The telekinesis tier of this spell, tier 1, the lowest of the group.
        /// </summary>
        public const int TELEKINESIS_LEVEL = 1;

        public SkillDefintion_Levitate( int _id, Category _category ) : base( _id, "gameMode.chronicle.skills.levitate.name", "gameMode.chronicle.skills.levitate.description", ChronicleContent.Icon(i => i.skills.levitate), _parameters: new List<SkillParameter> { GameMode_withChronicle.makeSkillParam_Telekinesis( SlotRenderer.Mass) , GameMode_withChronicle.skillParameter_concentration, GameMode_withChronicle.skillParameter_wisdom, GameMode_withChronicle.skillParameter_resolve}, _unlockRequirements: new List<UnlockCondition> { new Condition_PerkLevel(3000, 1) }, _category )
        { }

        public override CooldownCategory cooldownCategory { get { return CooldownCategory.Spell; } }
        public override SkillCategory categories { get { return SkillCategory.Spell | SkillCategory.Telekinesis; } }

        public override Skill CreateSkill( Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null )
        {
            return new Skill_Levitate( this, _perksDict, _slotValues, _id );
        }

        public class Skill_Levitate : Skill
        {
            // Objects in the area, reused across casts.
            private readonly List<Interactable> found = new List<Interactable>();

            public Skill_Levitate( SkillDefinition _definition, Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null )
            : base( _definition, _perksDict, _slotValues, _id )
            {
                GenerateNetworked();
            }

            protected override void CalcValues()
            {
                // A short 0.1 s lifetime: the hold itself is measured by the tick deadline passed
                // to TryLevitate, not by this value.
                lifetime = 0.1f;
                manaLedger = TelekinesisMath.LevitateManaLedger(slotLevels[2]);
                durationLedger = TelekinesisMath.LevitateDurationLedger();
            }

            // Levitate spends on a use and has no upkeep.
            protected override Ledger CategoryCooldownLedger() { return TelekinesisMath.LiftCategoryCooldownLedger(); }

            public override SkillDescriptionData GenerateDescriptionData()
            {
                int level = slotLevels[2];
                var infoList = new List<SkillDescriptionDataEntry>
                {
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.maxMass"), $"{TelekinesisMath.MassAt(level)} kg"),
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.duration"), $"{6f} s"),
                };
                return new SkillDescriptionData(GenerateDescriptionData_UseInfo(), infoList);
            }

            // Every cast that lifts something is a use.
            public override Ledger XpLedger( Dictionary<int, PerkState> _perks, XpContext _context )
            {
                return XpLedgers.Levitate(XpUse.Moved(this, _context.mass, _perks));
            }

            /// <summary>
            /// False because Cast notes the cast itself, and only when something was lifted.
            /// </summary>
            public override bool notesCastInTryCast { get { return false; } }

            // No coroutine — everything is stamped with a deadline on the simulation tick.
            public override void Cast( UnitBase _caster )
            {
                float limit = TelekinesisMath.MassAt(TelekinesisMath.SlotLevel(this, _caster.perksDict));
                float asked = ResolveLedger(TelekinesisMath.LevitateDurationLedger(), _caster.perksDict).total;
                // An absolute tick deadline. For example, at tick 1000 with 6 s at a 1/60 s delta,
                // SecondsToTicks gives the number of ticks to add, here about 360, so the lift
                // ends around tick 1360.
                int ticks = (int)_caster.Runner.Tick + TelekinesisMath.SecondsToTicks(asked, _caster.Runner.DeltaTime);

                found.Clear();
                TelekinesisArea.Collect(_caster, found);
                // -1 marks "nothing lifted yet", so a 0 kg object still counts as a lift.
                float moved = -1f;
                for (int i = 0; i < found.Count; i++)
                {
                    var target = found[i];
                    if (!target.TryLevitate(limit, ticks, _caster.Object.InputAuthority)) continue; // too heavy, or already taken
                    moved = TelekinesisMath.Heaviest(moved, target.mass);
                }
                // Cleared again afterward so the reused list doesn't hold references between
                // casts.
                found.Clear();

                // Something was lifted: note the cast and pay its use once, by the heaviest object lifted.
                // A cast that moved nothing pays nothing.
                if (moved >= 0f)
                {
                    _caster.NoteCast(definition.id);
                    _caster.PayXp(this, XpCharge.Arm(XpLedger(_caster.perksDict, XpContext.Moved(moved, false))), XpTrigger.Moved);
                }
            }
        }
    }
}
