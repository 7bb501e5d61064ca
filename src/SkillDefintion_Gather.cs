using System.Collections.Generic;
using Fusion;
using EvraRex;
using UnityEngine;

namespace chronicle
{
    // Autonomous collection. A toggle that scans for tagged objects nearby and carries them into orbit,
    // each carry priced by the mass of what it moves and paid from the caster's mana.

    public class SkillDefintion_Gather : SkillDefinition
    {
        /// <summary>
        /// The telekinesis tier this spell belongs to; Levitate, Pull and Orbit hold tiers 1 to 3,
        /// so Gather sits above them.
        /// </summary>
        public const int TELEKINESIS_LEVEL = 4;

        /// <summary>
        /// Slot index read for the gatherer floor, both in SlotConflicts and Floor; slot 2 carries
        /// the skill's main level.
        /// </summary>
        public const int GATHERER_SLOT = 3;

        // The gatherer slot starts at level 0, no floor, so the spell opens before perk 3003 is learned.
        public SkillDefintion_Gather( int _id, Category _category ) : base( _id, "gameMode.chronicle.skills.gather.name", "gameMode.chronicle.skills.gather.description", ChronicleContent.Icon(i => i.skills.gather),
            new List<SkillParameter> { GameMode_withChronicle.makeSkillParam_Telekinesis( SlotRenderer.Mass ), new SkillParameterSingle( 3003, GATHERER_SLOT, 1f, 0f, 0, int.MaxValue, SlotRenderer.Mass ), GameMode_withChronicle.skillParameter_concentration, GameMode_withChronicle.skillParameter_wisdom },
            new List<UnlockCondition> { new Condition_PerkLevel(3000, TELEKINESIS_LEVEL) }, _category )
        { }

        public override CooldownCategory cooldownCategory { get { return CooldownCategory.Spell; } }
        public override SkillCategory categories { get { return SkillCategory.Spell | SkillCategory.Toggle | SkillCategory.Telekinesis; } }

        public override Skill CreateSkill( Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null )
        {
            return new Skill_Gather( this, _perksDict, _slotValues, _id );
        }

        public class Skill_Gather : Skill
        {
            // ToggleTick runs every tick while this is on, so the carry cadence lives here, on the simulation tick.
            private int nextPullTick;

            // One scan per tick, shared by IsUpkeepActive and ToggleTick.
            private Interactable scanned;
            private int scannedTick = -1;

            public Skill_Gather( SkillDefinition _definition, Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null )
            : base( _definition, _perksDict, _slotValues, _id )
            {
                GenerateNetworked();
            }

            /// <summary>
            /// Mana is zeroed because a toggle has no cast price of its own; every carry is charged
            /// by mass inside ToggleTick.
            /// </summary>
            protected override void CalcValues()
            {
                lifetime = 0f; // each carry is paid in ToggleTick, not via the cast's mana ledger
                manaLedger = Ledger.Mana(0f);
            }

            public override bool isToggle { get { return true; } }
            /// <summary>
            /// The shown upkeep is the raw ledger total at the slot-2 level, before perks resolve
            /// it, so it can differ from what the caster actually pays.
            /// </summary>
            public override float upkeep_mana { get { return TelekinesisMath.GatherUpkeepLedger(slotLevels[2]).rawTotal; } }

            protected override Ledger CategoryCooldownLedger() { return TelekinesisMath.LiftCategoryCooldownLedger(); }
            public override Ledger UpkeepLedger( UnitBase _caster ) { return TelekinesisMath.GatherUpkeepLedger(slotLevels[2]); }
            public override IEnumerable<Ledger> AllLedgers()
            {
                foreach (var b in base.AllLedgers()) yield return b;
                // A 1 kg pull ledger is listed so both its flat and per-kg lines show up among the
                // skill's ledgers.
                yield return TelekinesisMath.PullManaLedger(1f, slotLevels[2]);
            }

            // The caster's perks outrank the skill's own slot perk.
            private int GathererPerkLevel( UnitBase _caster ) { return GathererPerkLevel(_caster?.perksDict); }
            /// <summary>
            /// A perk 3003 entry in the given dictionary wins outright, even at level 0; only
            /// without it does the slot perk count. Negative levels clamp to 0, and a null
            /// dictionary or missing slot perk yields 0.
            /// </summary>
            private int GathererPerkLevel( Dictionary<int, PerkState> _perks )
            {
                if (_perks != null && _perks.TryGetValue(3003, out var p1)) return Mathf.Max(0, p1.level);
                if (slotPerk == null || !slotPerk.TryGetValue(GATHERER_SLOT, out var p2) || p2 == null) return 0;
                return Mathf.Max(0, p2.level);
            }

            /// <summary>
            /// Slot 3 conflicts when the minimum mass it would gather exceeds the most the caster
            /// can lift, since then nothing could ever qualify. A floor of 0 never conflicts.
            /// </summary>
            public override bool SlotConflicts( int _slot, Dictionary<int, PerkState> _perks, out float _limit )
            {
                _limit = 0f;
                if (_slot != SkillDefintion_Gather.GATHERER_SLOT) return false;
                _limit = TelekinesisMath.MassAt(TelekinesisMath.SlotLevel(this, _perks));
                // The lower of the slot level and the perk level sets the floor, so raising only
                // one of them doesn't raise it.
                float f = TelekinesisMath.GatherFloor(Mathf.Min(slotLevels[SkillDefintion_Gather.GATHERER_SLOT], GathererPerkLevel(_perks)));
                return f > 0f && f > _limit;
            }
            public override string SlotConflictText( float _limit ) { return LabelManager.Translate("general.skill.slotConflict.massFloor", new Dictionary<string, string> { ["limit"] = EvraRex.Format.FloatToString(_limit, 1) }); }

            /// <summary>
            /// Passing null ignores the caster's perks and falls back to the slot perk alone, which
            /// is what the description uses.
            /// </summary>
            private float Floor( UnitBase _caster )
            {
                return TelekinesisMath.GatherFloor(Mathf.Min(slotLevels[GATHERER_SLOT], GathererPerkLevel(_caster)));
            }

            public override SkillDescriptionData GenerateDescriptionData()
            {
                int level = slotLevels[2];
                // The floor row appears only when a floor applies; a zero floor adds no row.
                float floor = Floor(null);
                var infoList = new List<SkillDescriptionDataEntry>();
                if (floor > 0f) infoList.Add(new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.massFloor"), EvraRex.Format.FloatToString(floor, 1) + " kg"));
                infoList.Add(new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.maxMass"), $"{TelekinesisMath.MassAt(level)} kg"));
                infoList.Add(new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.range"), $"{TelekinesisMath.GatherRange(level)} m"));
                // Shown as 1.00 per second to match the one-second carry cadence set in
                // ToggleTick.
                infoList.Add(new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.collectRate"), EvraRex.Format.FloatToString(1f, 2) + " /s"));
                // The 0 kg ledger isolates the flat per-object charge, and the 1 kg ledger its
                // per-kilogram line.
                infoList.Add(new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.manaPerObject"), EvraRex.Format.FloatToString(ResolvedLine(TelekinesisMath.PullManaLedger(0f, level), LedgerTag.Cast, Skill.displayPerks), 2)));
                infoList.Add(new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.manaPerKg"), EvraRex.Format.FloatToString(ResolvedLine(TelekinesisMath.PullManaLedger(1f, level), LedgerTag.Weight, Skill.displayPerks), 2)));
                infoList.Add(new SkillDescriptionDataEntry(LabelManager.Translate("general.skill.descriptionData.effectInfo.manaPerSecond"), EvraRex.Format.FloatToString(ResolveLedger(TelekinesisMath.GatherUpkeepLedger(level), Skill.displayPerks).total, 2)));
                return new SkillDescriptionData(GenerateDescriptionData_UseInfo(), infoList);
            }

            public override Ledger XpLedger( Dictionary<int, PerkState> _perks, XpContext _context )
            {
                return XpLedgers.Gather(XpUse.Moved(this, _context.mass, _perks));
            }

            // Draws upkeep only while orbit is on, has room, and a target is in reach.
            public override bool IsUpkeepActive( UnitBase _caster )
            {
                // The same three gates as the top of ToggleTick, so upkeep isn't charged on a tick
                // where a carry couldn't happen.
                var t = _caster.telekinesis;
                if (t == null || !t.orbitOn || !t.HasOrbitRoom()) return false;
                return Scan(_caster) != null;
            }

            // A fresh toggle-on starts the carry cadence at zero, so a stale deadline isn't waited out.
            public override void OnToggleOn( UnitBase _caster )
            {
                // Zero is below any running tick, so the first carry can happen on the very next
                // ToggleTick.
                nextPullTick = 0;
                // -1 never matches a real tick, which forces a fresh scan.
                scannedTick = -1;
                scanned = null;
            }

            // Moves the carry deadline along with the simulation's tick shift.
            public override void ShiftTicks( int _ticks )
            {
                // A zero deadline means "due now" and stays put; only a pending deadline moves.
                if (nextPullTick > 0) nextPullTick += _ticks;
            }

            // Autonomous: it picks its own targets rather than being aimed. Open a seat, find something, pay, launch.
            public override void ToggleTick( UnitBase _caster, float _delta )
            {
                var t = _caster.telekinesis;
                if (t == null || !t.orbitOn || !t.HasOrbitRoom()) return;

                int tick = (int)_caster.Runner.Tick;
                if (tick < nextPullTick) return;

                var target = Scan(_caster);
                if (target == null) return; // a harmless miss - just try again next tick

                // The cadence restarts once a target is found, even if no flight slot is free or
                // the mana falls short, so at most one attempt per second follows a sighting.
                nextPullTick = tick + TelekinesisMath.SecondsToTicks(1f, _caster.Runner.DeltaTime);

                if (!t.HasFreeFlightSlot()) return;

                // Each object pays its own price, by its own mass; a caster who can't afford it carries nothing.
                float cost = ResolveLedger(TelekinesisMath.PullManaLedger(target.mass, TelekinesisMath.SlotLevel(this, _caster.perksDict)), _caster.perksDict).total;
                // Checked before spending so a short caster pays nothing and launches nothing; the
                // attempt still uses up this second.
                if (_caster.GetUnitStat<IStatResource>(UnitStats.mana).current < cost) return;

                // Mana is spent before Launch and kept even if Launch fails; only experience
                // depends on success.
                _caster.SpendMana(cost);
                if (t.Launch(target, FlightDestination.Orbit)) _caster.PayXp(this, XpCharge.Arm(XpLedger(_caster.perksDict, XpContext.Moved(target.mass, false))), XpTrigger.Moved);
                // The next stop is a fresh scan — the object just taken may not be it.
                scannedTick = -1;
            }

            // One scan per tick: IsUpkeepActive and ToggleTick both ask, and share the result.
            private Interactable Scan( UnitBase _caster )
            {
                int tick = (int)_caster.Runner.Tick;
                // The cache is keyed on the tick alone, so a second call within a tick returns the
                // same target even if the world has changed.
                if (scannedTick != tick)
                {
                    scanned = TelekinesisTargeting.NearestForGather(_caster, TelekinesisMath.SlotLevel(this, _caster.perksDict), Floor(_caster));
                    scannedTick = tick;
                }
                return scanned;
            }
        }
    }
}
