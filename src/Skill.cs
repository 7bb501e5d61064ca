/*
 * Builds a skill instance from a definition plus per-slot levels, and checks those levels against
 * the caster's perk states. Its ledgers hold costs, cooldowns, duration and damage, and they
 * resolve through the caster's perk modifiers. Construction runs Init, which calls LoadFromData,
 * then CalcValues, then BuildCategoryCooldown. Edit repeats that chain and also refreshes the
 * networked snapshot and raises onUpdate. TryCast is the casting path: it checks unlock, prepares,
 * gates, pays, sets cooldowns, casts and pays XP. The skill also packs into a 12-byte network
 * struct and into JSON and back, and formats ledger readouts for tooltips using the shared
 * displayPerks.
 */
using Newtonsoft.Json.Linq;
using chronicle;
using Fusion;
using EvraRex;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

namespace chronicle {
    public class Skill {
        #region Networked Wrapper
        // A fixed-point encoding of a Skill
        // For RPCs and network objects
        [StructLayout(LayoutKind.Explicit, Size = 12)] // 3 words * 4 bytes
        public struct SkillNetworked : INetworkStruct
        {
            /// <summary>
            /// The count of 4-byte words in the 12-byte layout; no field sits at bytes 10 and 11,
            /// so they hold nothing.
            /// </summary>
            public const int WORDS = 3;

            /// <summary>
            /// Bytes 0-1: the definition id, narrowed to short in CreateFromSkill. Zero marks an
            /// empty struct in Build and IsEqual.
            /// </summary>
            [FieldOffset(0)] public short skillId;
            /// <summary>
            /// Bytes 2-9 hold one signed byte per slot, for slots 1 to 8, reached by slot number
            /// through the indexer, so a level fits only within -128..127.
            /// </summary>
            [FieldOffset(2)] public sbyte slot1;
            [FieldOffset(3)] public sbyte slot2;
            [FieldOffset(4)] public sbyte slot3;
            [FieldOffset(5)] public sbyte slot4;
            [FieldOffset(6)] public sbyte slot5;
            [FieldOffset(7)] public sbyte slot6;
            [FieldOffset(8)] public sbyte slot7;
            [FieldOffset(9)] public sbyte slot8;

            /// <summary>
            /// Every field is zero, which is the empty marker that Build turns into null and that
            /// IsEqual treats as empty.
            /// </summary>
            public static SkillNetworked CreateEmpty() {
                return new SkillNetworked {
                    skillId = 0,
                    slot1 = 0,
                    slot2 = 0,
                    slot3 = 0,
                    slot4 = 0,
                    slot5 = 0,
                    slot6 = 0,
                    slot7 = 0,
                    slot8 = 0,
                };
            }

            /// <summary>
            /// A null skill yields the empty struct. Only the slots the definition declares are
            /// written, and the rest stay zero. For example, definition id 12 with slot 2 at level
            /// 3 gives skillId 12, slot2 = 3 and all other bytes 0.
            /// </summary>
            public static SkillNetworked CreateFromSkill(Skill _skill) {
                var result = CreateEmpty();

                if (_skill != null) {
                    result.skillId = (short)_skill.definition.id;

                    for (int i = 0; i < _skill.definition.slotParameters.Count; i++) {
                        var s = _skill.definition.slotParameters[i];
                        // The slotLevels lookup is keyed by slot; LoadFromData stores one entry
                        // per declared slot parameter. A slot number outside 1..8 is dropped by
                        // the indexer setter.
                        result[s.slot] = (sbyte)_skill.slotLevels[s.slot];
                    }
                }

                return result;
            }

            // Tolerant reconstruction (host rebuild, loadout): the slot holds whatever the
            // word says. Returns null when the id is unknown to this build's content.
            public Skill ToSkill(Dictionary<int, PerkState> _perksDict) {
                return Build(_perksDict, false);
            }

            // Enforcing reconstruction (cast selection): throws when a slot's stored level
            // violates the perk's current lock state.
            public Skill ToAcceptedSkill(Dictionary<int, PerkState> _perksDict) {
                return Build(_perksDict, true);
            }

            /// <summary>
            /// Zero returns null with no warning, while an unknown id warns and returns null.
            /// Otherwise each declared slot's byte is widened to int and keyed by slot number. With
            /// _checkLocks set, the lock check runs before def.CreateSkill, so a rejected level
            /// never produces an instance.
            /// </summary>
            private Skill Build(Dictionary<int, PerkState> _perksDict, bool _checkLocks) {
                if (skillId == 0) {
                    return null;
                }

                if (!SkillDefinition.gameSkillDefintions.TryGetValue(skillId, out var def)) {
                    Debug.LogWarning($"SkillNetworked: skill {skillId} is not in the running mode's content; the slot stays empty.");
                    return null;
                }
                var slotValues = new Dictionary<int, int>();

                for (int i = 0; i < def.slotParameters.Count; i++) {
                    var s = def.slotParameters[i];
                    slotValues[s.slot] = this[s.slot];
                }

                if (_checkLocks) {
                    def.ThrowIfLockedOffDefault(_perksDict, slotValues);
                }

                return def.CreateSkill(_perksDict, slotValues);
            }

            /// <summary>
            /// Maps slot numbers 1..8 to the byte fields. Any other index reads 0, and a write to
            /// it is ignored, so this[0] returns 0 and this[9] = 5 changes nothing.
            /// </summary>
            public sbyte this[int index] {
                get => index switch {
                    1 => slot1,
                    2 => slot2,
                    3 => slot3,
                    4 => slot4,
                    5 => slot5,
                    6 => slot6,
                    7 => slot7,
                    8 => slot8,
                    _ => default,
                };
                set {
                    switch (index) {
                        case 1: slot1 = value; break;
                        case 2: slot2 = value; break;
                        case 3: slot3 = value; break;
                        case 4: slot4 = value; break;
                        case 5: slot5 = value; break;
                        case 6: slot6 = value; break;
                        case 7: slot7 = value; break;
                        case 8: slot8 = value; break;
                    }
                }
            }

            /// <summary>
            /// A null struct and a struct with id 0 both count as empty and compare equal, whatever
            /// their slot bytes hold. Slot bytes are compared only when both ids match and are
            /// nonzero. All eight bytes are compared, including slots the definition does not use.
            /// </summary>
            public static bool IsEqual(SkillNetworked? _a, SkillNetworked? _b) {
                bool emptyA = _a == null || _a.Value.skillId == 0;
                bool emptyB = _b == null || _b.Value.skillId == 0;

                if (emptyA != emptyB) {
                    return false;
                }

                if (emptyA && emptyB) {
                    return true;
                }

                if (_a.Value.skillId != _b.Value.skillId) {
                    return false;
                }

                for (int i = 1; i <= 8; i++) {
                    if (_a.Value[i] != _b.Value[i]) {
                        return false;
                    }
                }

                return true;
            }
        }
        #endregion

        #region Member declarations
        /// <summary>
        /// Either the id passed to the constructor or a fresh GUID string. SerializeToJSON writes
        /// it and Deserialize passes it back, so identity survives a round trip.
        /// </summary>
        public string id { get; private set; }
        public SkillDefinition definition { get; private set; }

        /// <summary>
        /// Each ledger starts at a zero base; subclasses can replace those with protected setters.
        /// </summary>
        public Ledger manaLedger { get; protected set; } = Ledger.Mana(0.0f);
        public Ledger staminaLedger { get; protected set; } = Ledger.Stamina(0.0f);
        /// <summary>
        /// The global cooldown starts at a base of 0.5 with a Cast-tagged line. globalCooldown
        /// reads rawTotal from the ledger itself, without the modifiers that ResolveLedger applies.
        /// </summary>
        public Ledger globalCooldownLedger { get; protected set; } = Ledger.GlobalCooldown(0.5f)
            .AddPercent(LedgerTag.Cast, 1);
        /// <summary>
        /// Private set: only BuildCategoryCooldown replaces it, from categoryIntensity, on every
        /// Init and successful Edit.
        /// </summary>
        public Ledger categoryCooldownLedger { get; private set; } = Ledger.CategoryCooldown(0.0f);
        public Ledger durationLedger { get; protected set; } = Ledger.Duration(0.0f);
        public Ledger damageLedger { get; protected set; } = Ledger.Damage(0.0f);

        public float lifetime { get; protected set; } = 0;

        public float globalCooldown => globalCooldownLedger.rawTotal;

        /// <summary>
        /// Per-slot outputs of param.CalculateValue. A non-null value here marks the skill as
        /// already initialized, for Init's guard.
        /// </summary>
        public Dictionary<int, float> slotValues { get; protected set; }
        /// <summary>
        /// Raw slot levels as validated by LoadFromData; these are what networked, JSON and
        /// ToString carry.
        /// </summary>
        public Dictionary<int, int> slotLevels { get; protected set; }
        /// <summary>
        /// The bound PerkState for Single parameters; other parameter types store null.
        /// </summary>
        public Dictionary<int, PerkState> slotPerk { get; protected set; }

        /// <summary>
        /// Filled by GenerateNetworked; Edit refreshes it after each applied change.
        /// </summary>
        public SkillNetworked networked { get; protected set; }

        /// <summary>
        /// Raised only at the end of a successful Edit, after the values, the category cooldown and
        /// networked are rebuilt.
        /// </summary>
        public event Action<Skill> onUpdate;
        
        // The category's distance from its defaults: the sum over all slots of
        // |level - defaultLevel|.
        protected virtual int categoryIntensity {
            // Slots absent from slotLevels add nothing. For example, slot 1 at default 2 and level
            // 4 plus slot 2 at default 3 and level 1 gives 2 + 2 = 4.
            get {
                int intensity = 0;

                foreach (var param in definition.slotParameters) {
                    if (slotLevels.TryGetValue(param.slot, out int level)) {
                        intensity += Math.Abs(level - param.defaultLevel);
                    }
                }

                return intensity;
            }
        }
        /// <summary>
        /// Must run after LoadFromData, because categoryIntensity reads the freshly loaded
        /// slotLevels.
        /// </summary>
        private void BuildCategoryCooldown() {
            categoryCooldownLedger = CategoryCooldownLedger();
        }

        /// <summary>
        /// The base prices the cooldown from the definition's cooldown category and the current
        /// intensity; overrides can return a different ledger.
        /// </summary>
        protected virtual Ledger CategoryCooldownLedger() {
            return SkillLedgers.CategoryCooldown(definition.cooldownCategory, categoryIntensity);
        }

        protected void GenerateNetworked() {
            networked = SkillNetworked.CreateFromSkill(this);
        }

        /// <summary>
        /// Instances come through definition.CreateSkill, as Build and Deserialize show. Validation
        /// happens in Init, so a bad level throws from here.
        /// </summary>
        protected Skill(SkillDefinition _definition, Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null) {
            id = _id ?? Guid.NewGuid().ToString();
            definition = _definition;

            Init(_perksDict, _slotValues);
        }
       
        /// <summary>
        /// The guard makes a second call a no-op once slotValues is set. The order matters:
        /// overrides of CalcValues and CategoryCooldownLedger see the newly loaded slot
        /// dictionaries.
        /// </summary>
        protected void Init(Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues) {
            if (this.slotValues != null) {
                return;
            }

            LoadFromData(_perksDict, _slotValues);
            CalcValues();
            BuildCategoryCooldown();
        }

        /// <summary>
        /// Hook for subclasses to derive ledgers and fields from the loaded slot data; the base
        /// does nothing.
        /// </summary>
        protected virtual void CalcValues() { }

        // True when the data applied; false when the skill is locked or the data is
        // rejected. Callers keep the prior instance.
        public bool Edit(Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues) {
            if (!SkillUnlocks.IsUnlocked(definition, _perksDict)) {
                return false;
            }

            // A throw in LoadFromData leaves every field untouched, because that method assigns
            // only at its end. A throw from CalcValues onward, including from an onUpdate handler,
            // still returns false, but the new slot data is already in place.
            try {
                definition.ThrowIfLockedOffDefault(_perksDict, _slotValues);

                LoadFromData(_perksDict, _slotValues);

                CalcValues();
                BuildCategoryCooldown();
                GenerateNetworked();
                onUpdate?.Invoke(this);

                return true;
            } catch {
                return false;
            }
        }
        #endregion

        #region Casting
        /// <summary>
        /// Runs inside TryCast before the affordability and gate checks, so state it sets can shape
        /// the costs those checks price.
        /// </summary>
        public virtual void PrepareCast(UnitBase _caster) { }

        public virtual bool CanCast(UnitBase _caster) {
            return true;
        }

        /// <summary>
        /// Reports only Unavailable from CanCast; resource shortfalls come from MissingResource
        /// instead.
        /// </summary>
        public virtual SlotReason RefuseReason(UnitBase _caster) {
            return CanCast(_caster) ? SlotReason.None : SlotReason.Unavailable;
        }

        /// <summary>
        /// Each ledger is resolved separately through ResolveLedger, so the caster's modifier set
        /// is built once per ledger.
        /// </summary>
        public void EffectiveCost(Dictionary<int, PerkState> _perks, out float _mana, out float _stamina) {
            _mana = ResolveLedger(manaLedger, _perks).total;
            _stamina = ResolveLedger(staminaLedger, _perks).total;
        }

        /// <summary>
        /// The resolved global cooldown is bounded by CooldownFloor through AtLeast;
        /// ResolveCastCosts applies the same bound, so the two readouts agree.
        /// </summary>
        public float EffectiveCooldown(Dictionary<int, PerkState> _perks) {
            return ResolveLedger(globalCooldownLedger, _perks).AtLeast(CooldownFloor(_perks)).total;
        }

        // The lower bound for resolved cooldowns; subclasses override to raise it.
        protected virtual float CooldownFloor(Dictionary<int, PerkState> _perks) {
            return 0.0f;
        }

        public float EffectiveCategoryCooldown(Dictionary<int, PerkState> _perks) {
            return ResolveLedger(categoryCooldownLedger, _perks).AtLeast(CooldownFloor(_perks)).total;
        }

        public float EffectiveDuration(Dictionary<int, PerkState> _perks) {
            return ResolveLedger(durationLedger, _perks).total;
        }

        // The caster's perks as a modifier set.
        public ModifierSet ModifiersFor(Dictionary<int, PerkState> _perks) {
            return ModifierSets.For(_perks);
        }

        // The one read path: a ledger resolves with the caster's modifiers within the
        // skill's categories.
        public LedgerResult ResolveLedger(Ledger _ledger, Dictionary<int, PerkState> _perks) {
            return _ledger.Resolve(ModifiersFor(_perks), definition.categories);
        }

        // The resolved value of the first line carrying _tag; 0 when there is none.
        public float ResolvedLine(Ledger _ledger, LedgerTag _tag, Dictionary<int, PerkState> _perks) {
            // Lines are scanned in the order the resolution returns them; a later line with the
            // same tag is never read.
            foreach (var line in ResolveLedger(_ledger, _perks).lines) {
                if (line.tag == _tag) {
                    return line.final;
                }
            }

            return 0.0f;
        }

        // One resolution, carried whole: cast and refusal readouts share it so the
        // numbers and the verdict cannot part.
        public CastCosts ResolveCastCosts(Dictionary<int, PerkState> _perks) {
            // Builds the modifier set once and shares it across all four ledgers, whereas the
            // Effective methods rebuild it per call. Duration and damage are not included.
            var modifiers = ModifiersFor(_perks);
            var category = definition.categories;

            return new CastCosts(
                manaLedger.Resolve(modifiers, category),
                staminaLedger.Resolve(modifiers, category),
                globalCooldownLedger.Resolve(modifiers, category).AtLeast(CooldownFloor(_perks)),
                categoryCooldownLedger.Resolve(modifiers, category).AtLeast(CooldownFloor(_perks))
            );
        }

        // Every ledger this skill carries; toggles add their upkeep ledger.
        public virtual IEnumerable<Ledger> AllLedgers() {
            // The order is fixed: mana, stamina, global cooldown, category cooldown, duration,
            // optional upkeep, damage. The upkeep ledger is built anew with a null caster on each
            // enumeration.
            yield return manaLedger;
            yield return staminaLedger;
            yield return globalCooldownLedger;
            yield return categoryCooldownLedger;
            yield return durationLedger;
            if (isToggle) {
                yield return UpkeepLedger(null);
            }
            yield return damageLedger;
        }

        // Selection, not a switch: a new ledger binds and labels solely through its kind.
        public IEnumerable<Ledger> LedgersOf(LedgerKind _kind) {
            // Lazy: it walks AllLedgers again on every enumeration and keeps only ledgers whose
            // kind matches.
            foreach (var ledger in AllLedgers()) {
                if (ledger.kind == _kind) {
                    yield return ledger;
                }
            }
        }

        // One tick of a Burn or HotMetal status as heat-tagged damage; any other status
        // yields an empty damage ledger.
        protected static Ledger HeatTickLedger(StatusApplication _status) {
            // The negated comparison also rejects NaN, as well as zero and negative tick values.
            if ((_status.defId != (int)StatusID.Burn && _status.defId != (int)StatusID.HotMetal) || !(_status.v0 > 0.0f)) {
                return Ledger.Damage(0.0f);
            }

            return Ledger.Damage(_status.v0).AddPercent(LedgerTag.Heat, 1);
        }

        public LedgerResult EffectiveDamage(Dictionary<int, PerkState> _perks) {
            return ResolveLedger(damageLedger, _perks);
        }

        // The caster's modifier set captured by the last ResolveHit.
        public ModifierSet hitModifiers { get; private set; } = ModifierSet.Empty;

        // The damage ledger resolved by the last ResolveHit.
        public LedgerResult hitDamage { get; private set; }

        /// <summary>
        /// Stores both results together, so later reads of hitModifiers and hitDamage come from the
        /// same snapshot. Before the first call, hitModifiers is ModifierSet.Empty.
        /// </summary>
        public void ResolveHit(Dictionary<int, PerkState> _perks) {
            hitModifiers = ModifiersFor(_perks);
            hitDamage = ResolveLedger(damageLedger, _perks);
        }

        /// <summary>
        /// Costs are priced from the caster's own perksDict, and both resources must cover them;
        /// equal is enough, so 10 mana against a cost of 10 passes.
        /// </summary>
        public bool CanAfford(UnitBase _caster) {
            var manaStat = _caster.GetUnitStat<IStatResource>(UnitStats.mana);
            var staminaStat = _caster.GetUnitStat<IStatResource>(UnitStats.stamina);

            EffectiveCost(_caster.perksDict, out float effMana, out float effStamina);
            return manaStat.current >= effMana && staminaStat.current >= effStamina;
        }

        /// <summary>
        /// Reads the same two resources and costs as CanAfford, and hands the comparison to
        /// SlotReasons.Resource to pick the reason.
        /// </summary>
        public virtual SlotReason MissingResource(UnitBase _caster) {
            var manaStat = _caster.GetUnitStat<IStatResource>(UnitStats.mana);
            var staminaStat = _caster.GetUnitStat<IStatResource>(UnitStats.stamina);

            EffectiveCost(_caster.perksDict, out float effMana, out float effStamina);
            return SlotReasons.Resource(manaStat.current, effMana, staminaStat.current, effStamina);
        }

        // The single settlement path: checks, pays costs, sets cooldowns, casts and
        // pays the cast's XP.
        public void TryCast(UnitBase _caster) {

            if (!SkillUnlocks.IsUnlocked(definition, _caster.perksDict)) {
                return;
            }

            // Stateful pick-time prep (charge-for-amplify skills): before the costs
            // price, so the caster's own term can read the band it resolved.
            PrepareCast(_caster);

            // Each gate returns silently with nothing spent. The global cooldown blocks only while
            // its end time is strictly later, so globalCooldownUntil 5.0 at SimulationTime 5.0
            // lets the cast proceed.
            if (!CanAfford(_caster) || _caster.globalCooldownUntil > _caster.Runner.SimulationTime || _caster.IsCategoryCooldownBlocked(definition.cooldownCategory) || _caster.IsActionGated(ActionGate.Cast) || !CanCast(_caster)) {
                return;
            }

            // Determine costs from the caster's own perks.
            EffectiveCost(_caster.perksDict, out float effMana, out float effStamina);

            // Pay to fire: debit, then set the global and category cooldowns.
            _caster.SpendMana(effMana);
            _caster.SpendStamina(effStamina);
            // Both cooldowns are set before Cast runs, so the cast logic already sees the caster
            // on cooldown.
            _caster.SetGlobalCooldown(EffectiveCooldown(_caster.perksDict));
            _caster.SetCategoryCooldown(definition.cooldownCategory, EffectiveCategoryCooldown(_caster.perksDict));

            // NoteCast fires after Cast and only when notesCastInTryCast holds; XP follows in
            // every case.
            Cast(_caster);
            if (notesCastInTryCast) {
                _caster.NoteCast(definition.id);
            }

            // XP rides the cast the way mana does.
            _caster.PayXp(this, XpCharge.Arm(XpLedger(_caster.perksDict, XpContext.None)),
                XpTrigger.Cast);
        }
        /// <summary>
        /// Hook for the skill's effect; the base does nothing. Costs and cooldowns are already
        /// settled when it runs.
        /// </summary>
        public virtual void Cast(UnitBase _caster) { }

        // Legacy skills keep TryCast's centralized note; owner-framed casts and continuous
        // trickles opt out and own their cadence (the line records intent, not hits).
        public virtual bool notesCastInTryCast => true;

        // The XP a cast pays. Default none - most skills trickle nothing.
        public virtual Ledger XpLedger(Dictionary<int, PerkState> _perks, XpContext _context) {
            // A zero XP ledger, armed and paid by TryCast on every cast.
            return Ledger.Xp(0f);
        }
        /// <summary>
        /// Hook with an empty base; nothing here calls it.
        /// </summary>
        public virtual void ExecuteHit(UnitBase _caster) { }
        #endregion

        #region Toggle
        /// <summary>
        /// When true, AllLedgers also yields UpkeepLedger.
        /// </summary>
        public virtual bool isToggle => false;
        // Mana cost due each simulation tick while toggled on, active or depleted.
        public virtual float upkeep_mana => 0.0f;
        // The skill declares its cost (upkeep_mana); the base prices it under the Upkeep tag.
        public virtual Ledger UpkeepLedger(UnitBase _caster) {
            // The base ignores _caster and prices upkeep_mana under the Upkeep tag; overrides may
            // use the caster.
            return Ledger.Mana(upkeep_mana).AddPercent(LedgerTag.Upkeep, 1);
        }

        // Resolved Upkeep cost: read from the caster's live perks when there is a caster,
        // resting upkeep otherwise.
        public float UpkeepMana(UnitBase _caster) {
            // A null caster passes null perks on to ResolveLedger.
            return UpkeepMana(_caster, _caster != null ? _caster.perksDict : null);
        }

        // The perks-parameterized form for displays that supply their own perks.
        public float UpkeepMana(UnitBase _caster, Dictionary<int, PerkState> _perks) {
            // Builds the upkeep ledger for this caster and resolves it against the supplied perks
            // instead of the caster's own.
            return ResolveLedger(UpkeepLedger(_caster), _perks).total;
        }
        // True while the toggle is doing real work. A finite toggle sitting at zero
        // energy reports false, dropping out of upkeep drain without losing the toggle.
        public virtual bool IsUpkeepActive(UnitBase _caster) { return true; }
        /// <summary>
        /// Toggle hooks with empty bodies; nothing here calls them.
        /// </summary>
        public virtual void OnToggleOn(UnitBase _caster) { }
        public virtual void OnToggleOff(UnitBase _caster) { }
        public virtual void ToggleTick(UnitBase _caster, float _delta) { }

        // Rephase a toggle's internal state by _ticks the same way the simulator shifted
        // the toggle elapsed, so an interpolated visual stays coherent across frames.
        public virtual void ShiftTicks(int _ticks) { }
        #endregion

        #region Interaction
        /// <summary>
        /// Hook with an empty base; nothing here calls it.
        /// </summary>
        public virtual void InitSkillInteraction(GameObject _go, SkillInteraction _si) { }
        #endregion

        #region Description
        /// <summary>
        /// Delegates to the definition; subclasses may add instance detail.
        /// </summary>
        public virtual string GenerateTooltip() {
            return definition.GenerateTooltip();
        }

        /// <summary>
        /// The base never reports a conflict and sets _limit to 0.
        /// </summary>
        public virtual bool SlotConflicts(int _slot, Dictionary<int, PerkState> _perks, out float _limit) {
            _limit = 0;

            return false;
        }

        /// <summary>
        /// The base has no conflict text, matching SlotConflicts never reporting one.
        /// </summary>
        public virtual string SlotConflictText(float _limit) {
            return null;
        }

        /// <summary>
        /// Static and shared by every skill. While set, the use-info rows show effective values
        /// next to base values; while null, they show base values alone.
        /// </summary>
        public static Dictionary<int, PerkState> displayPerks { get; set; }

        /// <summary>
        /// The base fills only the use info, passing an empty list and two nulls for the other
        /// parts.
        /// </summary>
        public virtual SkillDescriptionData GenerateDescriptionData() {
            return new SkillDescriptionData(GenerateDescriptionData_UseInfo(), new(), null, null);
        }

        /// <summary>
        /// Rows appear only for a nonzero base. A skill whose base mana is 0 shows no mana row,
        /// even if perks would make the effective cost positive.
        /// </summary>
        protected List<SkillDescriptionDataEntry> GenerateDescriptionData_UseInfo() {
            var entries = new List<SkillDescriptionDataEntry>();

            if (globalCooldown > 0.0f) {
                entries.Add(new SkillDescriptionDataEntry(
                    _description: LabelManager.Translate("general.skill.descriptionData.useInfo.cooldown"),
                    _value: CooldownText(displayPerks != null ? EffectiveCooldown(displayPerks) : globalCooldown, globalCooldown),
                    _icon: IconManager.Instance.perks.@base.mana
                ));
            }

            // Starts from the raw costs, so CostText shows the base alone when no displayPerks are
            // set.
            float effectiveMana = cost_mana, effectiveStamina = cost_stamina;
            if (displayPerks != null) {
                EffectiveCost(displayPerks, out effectiveMana, out effectiveStamina);
            }

            if (cost_mana > 0.0f) {
                entries.Add(new SkillDescriptionDataEntry(
                    _description: LabelManager.Translate("general.skill.descriptionData.useInfo.mana"),
                    _value: CostText(effectiveMana, cost_mana),
                    _icon: IconManager.Instance.perks.@base.mana
                ));
            }

            if (cost_stamina > 0.0f) {
                entries.Add(new SkillDescriptionDataEntry(
                    _description: LabelManager.Translate("general.skill.descriptionData.useInfo.stamina"),
                    _value: CostText(effectiveStamina, cost_stamina),
                    _icon: IconManager.Instance.perks.@base.stamina
                ));
            }

            return entries;
        }

        /// <summary>
        /// Sums final values: lines in the Physical group, and separately lines tagged Heat. Any
        /// other line is ignored. A null result yields an empty list, and only positive sums
        /// produce rows.
        /// </summary>
        protected List<SkillDescriptionDataEntry> GenerateDescriptionData_DamageInfo(LedgerResult _damage) {
            var entries = new List<SkillDescriptionDataEntry>();
            float physical = 0.0f, heat = 0.0f;

            if (_damage != null) {
                foreach (var line in _damage.lines) {
                    if (LedgerTags.GroupOf(line.tag) == LedgerGroup.Physical) {
                        physical += line.final;
                    }
                    else if (line.tag == LedgerTag.Heat) {
                        heat += line.final;
                    }
                }
            }

            if (physical > 0.0f) {
                entries.Add(new SkillDescriptionDataEntry(
                    _description: LabelManager.Translate("general.skill.descriptionData.dmgInfo.physical"),
                    _value: Format.FloatToString(physical, 1),
                    _icon: IconManager.Instance.perks.@base.mana
                ));
            }

            if (heat > 0.0f) {
                entries.Add(new SkillDescriptionDataEntry(
                    _description: LabelManager.Translate("general.skill.descriptionData.dmgInfo.heat"),
                    _value: Format.FloatToString(heat, 1),
                    _icon: IconManager.Instance.perks.@base.mana
                ));
            }

            return entries;
        }

        // Per-status line; the skill concatenates its delivered statuses. Damage-over-time
        // lines go to _damage, status effects (Chill) to _effects - the split the fixed
        // Damage/Effects columns render apart.
        protected void GenerateDescriptionData_StatusInfo(StatusApplication _status, List<SkillDescriptionDataEntry> _effects, List<SkillDescriptionDataEntry> _damage) {
            // Ticks convert at 60 per second, so 90 ticks reads as 1.5 seconds.
            float seconds = _status.durationTicks / 60.0f;
            string secondsText = Format.FloatToString(seconds, 1);

            switch ((StatusID)_status.defId) {
                case StatusID.Chill:
                    // v0 is shown as a percentage, so 0.25 renders as 25%.
                    _effects.Add(new SkillDescriptionDataEntry(
                        _description: LabelManager.Translate("general.skill.descriptionData.effectInfo.slow"),
                        _value: LabelManager.Translate("general.skill.descriptionData.format.forSeconds")
                            .Replace("{value}", $"{Mathf.RoundToInt(_status.v0 * 100.0f)}%")
                            .Replace("{seconds}", secondsText),
                        _icon: IconManager.Instance?.status?.debuffs?.chill
                    ));
                    break;

                case StatusID.Burn:
                    // The total is v0 times the duration; v0 of 4 over 1.5 seconds shows 6.0 over
                    // 1.5 s.
                    _damage.Add(new SkillDescriptionDataEntry(
                        _description: LabelManager.Translate("general.skill.descriptionData.dmgInfo.burn"),
                        _value: OverSeconds(_status.v0 * seconds, secondsText),
                        _icon: IconManager.Instance?.status?.debuffs?.burn
                    ));
                    break;

                case StatusID.HotMetal:
                    // The total damage is shown without the over-seconds wording. The stagger row
                    // converts v2 and v1 from ticks at 60 per second, so v2 of 30 reads 0.50 and
                    // v1 of 120 reads 2.0. Other statuses add no row.
                    _damage.Add(new SkillDescriptionDataEntry(
                        _description: LabelManager.Translate("general.skill.descriptionData.dmgInfo.hotMetal"),
                        _value: Format.FloatToString(_status.v0 * seconds, 1),
                        _icon: IconManager.Instance?.status?.debuffs?.hotMetal
                    ));
                    _effects.Add(new SkillDescriptionDataEntry(
                        _description: LabelManager.Translate("general.skill.descriptionData.effectInfo.stagger"),
                        _value: LabelManager.Translate("general.skill.descriptionData.format.stunEvery")
                            .Replace("{stun}", Format.FloatToString(_status.v2 / 60.0f, 2))
                            .Replace("{cadence}", Format.FloatToString(_status.v1 / 60.0f, 1)),
                        _icon: IconManager.Instance?.status?.debuffs?.hotMetal
                    ));
                    break;
            }
        }

        /// <summary>
        /// Fills the translated template's {value} placeholder with the total at one decimal and
        /// its {seconds} placeholder with the preformatted duration.
        /// </summary>
        private static string OverSeconds(float _total, string _seconds) {
            return LabelManager.Translate("general.skill.descriptionData.format.overSeconds")
                .Replace("{value}", Format.FloatToString(_total, 1)).Replace("{seconds}", _seconds);
        }

        /// <summary>
        /// When the effective cost is not approximately the base, it is shown at one decimal
        /// followed by the base in parentheses; otherwise only the base is shown.
        /// </summary>
        private static string CostText(float _effective, float _base) {
            string baseText = Format.FloatToString(_base, 2);
            return !Mathf.Approximately(_effective, _base) ? $"{Format.FloatToString(_effective, 1)} ({baseText})" : baseText;
        }

        /// <summary>
        /// Compares the two-decimal strings rather than the floats, so a difference that rounds
        /// away at two decimals shows the base alone.
        /// </summary>
        private static string CooldownText(float _effective, float _base) {
            string baseText = Format.FloatToString(_base, 1) + " s";
            string effText = Format.FloatToString(_effective, 2);
            return effText != Format.FloatToString(_base, 2) ? $"{effText} s ({baseText})" : baseText;
        }

        #endregion

        #region Helpers
        /// <summary>
        /// Builds all three dictionaries into locals and assigns them only at the end, so any throw
        /// leaves the previous state. It throws on a missing slot key, an unverified perk, an
        /// out-of-bounds level or a perk level below the slot level. Extra keys in _slotValues are
        /// ignored.
        /// </summary>
        private void LoadFromData(Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues) {
            var slotLevels = new Dictionary<int, int>();
            var slotPerks = new Dictionary<int, PerkState>();
            var slotValues = new Dictionary<int, float>();

            // Attach slots to semantic parameters
            foreach (var param in definition.slotParameters) {
                if (!_slotValues.ContainsKey(param.slot)) {
                    throw new UnityException($"Skill.Init: Missing slot value for slot {param.slot} in skill {definition.name}");
                }

                int slotValue = _slotValues[param.slot];

                // Verify perk linkage
                if (!param.VerifyPerk(_perksDict)) {
                    throw new UnityException($"Skill.Init: Missing perk for slot {param.slot} in skill {definition.name}");
                }

                // Verify if the value is inside bounds [minLevel, maxLevel]
                if (!param.VerifyLevelBounds(slotValue)) {
                    param.GetLevelBounds(_perksDict, out int min, out int max);
                    throw new UnityException($"Skill.Init: Slot value {slotValue} for slot {param.slot} in skill {definition.name} is out of bounds [{min}, {max}]");
                }

                // Hard-verify the perk level against the lock requirement. Slot writers
                // prefer to clamp before calling, but this is the safety net for any caller that slips.
                if (!param.VerifyPerkLevel(_perksDict, slotValue)) {
                    throw new UnityException($"Skill.Init: Perk level is lower than required slot level {slotValue} in skill {definition.name}");
                }

                slotLevels[param.slot] = slotValue;
                // The level is stored raw in slotLevels, while its computed value goes to
                // slotValues; both are keyed by the same slot number.
                slotValues[param.slot] = param.CalculateValue(slotValue);
                // Only Single parameters bind a perk. Dual and unknown types store null.
                slotPerks[param.slot] = param.type switch {
                    SkillParameterType.Single =>
                        _perksDict[((SkillParameterSingle)param).perk],
                    SkillParameterType.Dual =>
                        null,
                    _ => null,
                };
            }

            this.slotValues = slotValues;
            this.slotPerk = slotPerks;
            this.slotLevels = slotLevels;
        }
        #endregion Helpers

        #region Serializtion
        /// <summary>
        /// Writes id, the definition id under "skill", and "data" mapping slot-number strings to
        /// levels. "data" is left out when the definition has no slot parameters, and Deserialize
        /// then uses each default level.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject SerializeToJSON() {
            var json = new Newtonsoft.Json.Linq.JObject(
                new Newtonsoft.Json.Linq.JProperty("id", id),
                new Newtonsoft.Json.Linq.JProperty("skill", definition.id)
            );

            if (definition.slotParameters.Count > 0) {
                var paramData = new Newtonsoft.Json.Linq.JObject();

                definition.slotParameters.ForEach(paramDef => {
                    paramData.Add(paramDef.slot.ToString(), slotLevels[paramDef.slot]);
                });

                json.Add("data", paramData);
            }

            return json;
        }

        public static Skill Deserialize(List<SkillDefinition> _skillDefinitions, Dictionary<int, PerkState> _perksDict, Newtonsoft.Json.Linq.JObject _json) {
            string id = (string)_json.GetValue("id");
            int skillId = (int)_json.GetValue("skill");

            SkillDefinition skillDefintion = _skillDefinitions.Find(d => d.id == skillId);
            Dictionary<int, int> slotValues = new();

            var paramDataJson = _json.GetValue("data") as Newtonsoft.Json.Linq.JObject;

            foreach (var paramDef in skillDefintion.slotParameters) {
                var slotToken = paramDataJson?.GetValue(paramDef.slot.ToString());
                // A missing or non-integer token falls back to defaultLevel. Integers are first
                // clamped to the sbyte range that networked carries, so 300 becomes 127 before the
                // bounds check.
                int slotValue = slotToken != null && slotToken.Type == Newtonsoft.Json.Linq.JTokenType.Integer ? (int)Math.Clamp((long)slotToken, sbyte.MinValue, sbyte.MaxValue) : paramDef.defaultLevel;

                // Bound the loaded level by the perk's current unlocks. minLevel > maxLevel
                // means no active unlock; the loaded value is kept as is.
                paramDef.GetLevelBounds(_perksDict, out int min, out int max);

                // With bounds [0, 3], a loaded 5 becomes 3.
                if (min <= max) {
                    slotValue = Mathf.Clamp(slotValue, min, max);
                }

                slotValues.Add(paramDef.slot, slotValue);
            }

            // Snap locked slots back to their unlock default before constructing.
            skillDefintion.PinLockedSlots(_perksDict, slotValues);

            // The stored id is passed through, so the rebuilt skill keeps its identity.
            return skillDefintion.CreateSkill(_perksDict, slotValues, id);
        }

        /// <summary>
        /// Yields "[definition]" followed by " =&gt;" and one "[slot] = level" line per slot; with
        /// no slots, only the bracketed definition.
        /// </summary>
        public override string ToString() {
            string result = "";

            foreach (var param in definition.slotParameters) {
                if (result.Length > 0) {
                    result += "\n";
                }

                result += $"[{param.slot}] = {slotLevels[param.slot]}";
            }
            return $"[{definition}]{(result.Length > 0 ? $" =>\n{result}" : "")}";
        }
        #endregion Serializtion

        #region External Checks and Supports
        /// <summary>
        /// Both cost properties are unresolved bases; the description code uses them to decide
        /// which cost rows appear.
        /// </summary>
        public float cost_mana => manaLedger.rawTotal;

        public float cost_stamina => staminaLedger.rawTotal;

        /// <summary>
        /// Lifecycle and physics hooks with empty bases; nothing here calls them.
        /// </summary>
        public virtual void OnDestroy() { }

        public virtual void OnCollisionEnter(PlayerRef? _caster, GameObject _skill, UnityEngine.Collision _collision) { }
        public virtual void OnCollisionStay(PlayerRef? _caster, GameObject _skill, UnityEngine.Collision _collision) { }
        public virtual void OnTriggerEnter(PlayerRef? _caster, GameObject _skill, UnityEngine.Collider _collider) { }
        #endregion External Checks and Supports
    }
}
