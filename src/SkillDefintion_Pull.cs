using System.Collections.Generic;
using Fusion;
using EvraRex;
using UnityEngine;

namespace chronicle
{
    // Draw a tagged object toward the caster and into a hold. One object per cast.
    //
    // The cost is a ledger: a flat term for reaching, and a per-kilogram term for the picked target's mass.

    public class SkillDefintion_Pull : SkillDefinition
    {
        /// <summary>
        /// The telekinesis tier of this spell; it unlocks at perk 3000 level 2.
        /// </summary>
        public const int TELEKINESIS_LEVEL = 2;

        public SkillDefintion_Pull( int _id, Category _category ) : base( _id, "gameMode.chronicle.skills.pull.name", "gameMode.chronicle.skills.pull.description", ChronicleContent.Icon(i => IconManager.PickIcon(i.skills.pull, i.skills.push)), _parameters: new List<SkillParameter> { GameMode_withChronicle.makeSkillParam_Telekinesis( SlotRenderer.Mass) , GameMode_withChronicle.skillParameter_concentration, GameMode_withChronicle.skillParameter_wisdom, GameMode_withChronicle.skillParameter_resolve}, _unlockRequirements: new List<UnlockCondition> { new Condition_PerkLevel(3000, 2) }, _category )
        { }

        public override CooldownCategory cooldownCategory => CooldownCategory.Spell;
        public override SkillCategory categories => SkillCategory.Spell | SkillCategory.Telekinesis;

        public override Skill CreateSkill( Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null )
        {
            return new Skill_Pull( this, _perksDict, _slotValues, _id );
        }

        public class Skill_Pull : Skill
        {
            // Picked in PrepareCast and kept until Cast. Left unset until then, so the manaLedger
            // is the base cost rather than a total from a target it never considered.
            private Interactable target;
            // Where the pick was made - see CanCast.
            private int preparedTick = -1;

            // The flat tariff just for reaching.
            private Ledger BaseManaLedger()
                => TelekinesisMath.PullManaLedger(0f, slotLevels[2]);

            public Skill_Pull( SkillDefinition _definition, Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null )
            : base( _definition, _perksDict, _slotValues, _id )
            {
                GenerateNetworked();
            }

            protected override void CalcValues()
            {
                lifetime = 0f;
                manaLedger = BaseManaLedger();
            }

            protected override Ledger CategoryCooldownLedger() { return TelekinesisMath.LiftCategoryCooldownLedger(); }

            public override SkillDescriptionData GenerateDescriptionData()
            {
                int level = slotLevels[2];
                var infoList = new List<SkillDescriptionDataEntry>
                {
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.maxMass"), $"{TelekinesisMath.MassAt(level)} kg"),
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.range"), $"{TelekinesisMath.PullRange(level)} m"),
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.speed"), $"{20f} m/s"),
                    new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.manaPerKg"), EvraRex.Format.FloatToString(ResolvedLine(TelekinesisMath.PullManaLedger(1f, level), LedgerTag.Weight, Skill.displayPerks), 2)),
                };
                return new SkillDescriptionData(GenerateDescriptionData_UseInfo(), infoList);
            }

            // A use pays by the object's mass.
            public override Ledger XpLedger(Dictionary<int, PerkState> _perks, XpContext _context)
            { return XpLedgers.Pull(XpUse.Moved(this, _context.mass, _perks)); }

            // Pick the object now and cost what's aimed at, so CanCast and the cost panel both see the same tariff.
            public override void PrepareCast( UnitBase _caster )
            {
                // Without a Runner the tick isn't recorded, and CanCast then skips the staleness
                // check.
                if (_caster.Runner != null) preparedTick = (int)_caster.Runner.Tick;

                target = _caster.telekinesis != null
                    ? TelekinesisTargeting.Pick(_caster, TelekinesisMath.SlotLevel(this, _caster.perksDict))
                    : null;

                // The cost uses the raw slot-2 level, while targeting uses the perk-aware
                // SlotLevel, so the reach and the price can follow different levels.
                manaLedger = TelekinesisMath.PullManaLedger(target != null ? target.mass : 0f, slotLevels[2]);
            }

            public override bool CanCast( UnitBase _caster )
            {
                if (_caster.telekinesis == null || !_caster.telekinesis.HasFreeFlightSlot()) return false;
                // A pick from an earlier tick is stale: drop it and fall back to the base cost.
                if (_caster.Runner != null && (Tick)this.preparedTick != _caster.Runner.Tick)
                {
                    target = null;
                    manaLedger = this.BaseManaLedger();
                }
                // When the prepared target is gone, a fresh pick confirms something is in reach,
                // but that pick isn't stored and the cost stays at the base.
                var t = target ?? TelekinesisTargeting.Pick(_caster, TelekinesisMath.SlotLevel(this, _caster.perksDict));
                return t != null;
            }

            /// UI hook: name WHY CanCast is false right now - the button surfaces this as its tooltip.
            public override SlotReason RefuseReason( UnitBase _caster )
            {
                if (CanCast(_caster)) return SlotReason.None;
                var t = _caster.telekinesis;
                bool hasTelekinesis = t != null, free = hasTelekinesis && t.HasFreeFlightSlot();
                bool beyondReach = free && TelekinesisTargeting.IsBeyondReach(_caster, TelekinesisMath.SlotLevel(this, _caster.perksDict));
                // The target flag is passed as false because CanCast has already failed; this only
                // separates "unavailable", "out of range" and "no target".
                return ReasonFor(hasTelekinesis, free, false, beyondReach);
            }
            /// The one meaning table: pure, so an attribution test names exactly what the button shows.
            public static SlotReason ReasonFor(bool _hasTelekinesis, bool _freeFlightSlot, bool _target, bool _beyondReach)
                => !_hasTelekinesis || !_freeFlightSlot ? SlotReason.Unavailable
                 : _target ? SlotReason.None
                 : _beyondReach ? SlotReason.OutOfRange
                 : SlotReason.NoTarget;

            public override bool notesCastInTryCast { get { return false; } }

            // Drops anything held first, then launches the picked target into the hold.
            public override void Cast( UnitBase _caster )
            {
                // Any held object is released before the launch, even if the launch then fails.
                _caster.telekinesis.ReleaseHeld();
                bool flying = _caster.telekinesis.Launch(target, FlightDestination.Hold);
                if (flying)
                {
                    _caster.NoteCast(definition.id);
                    _caster.PayXp(this, XpCharge.Arm(XpLedger(_caster.perksDict, XpContext.Moved(target.mass, false))), XpTrigger.Moved);
                }
                // Reset on every path so the next cast starts from the base cost and a fresh pick.
                target = null;
                manaLedger = BaseManaLedger();
            }
        }
    }
}
