using System;
using System.Collections.Generic;
using Fusion;

namespace chronicle
{
    public enum DamageLogKind
    {
        /// <summary>My hit on a target (includes the 0 on an absorbed hit: the target earned aggro).</summary>
        Done,
        /// <summary>Damage taken, a hit or a tick, including a tick a heal follows in the same frame. Fall is
        /// a source name, not a third kind.</summary>
        Received,
        /// <summary>From a hit that deals, by ORIGIN. A tick is never a kind (taken stats).</summary>
        Xp
    }

    /// <summary>One ledger line, either a tag (tag Palette display order) or a perk grant (perk catalogue id,
    /// tag True, a sub-line under DAMAGE TAKEN).</summary>
    public readonly struct DamageLogLine
    {
        /// <summary>Display order (tag Palette); also the colour key for the feeds. True for perk grants.</summary>
        public readonly LedgerTag tag;
        /// <summary>Perk catalogue id; 0 for a tag line.</summary>
        public readonly int perk;
        /// <summary>Tag line: damage amount after resistance. Perk line: xp amount.</summary>
        public readonly float value;

        private DamageLogLine(LedgerTag _tag, int _perk, float _value)
        {
            tag = _tag;
            perk = _perk;
            value = _value;
        }

        /// <summary>
        /// A perk id of 0 marks a tag line, so perk catalogue id 0 can never be shown as a perk
        /// line.
        /// </summary>
        public bool isPerk => perk != 0;
        public static DamageLogLine OfTag(LedgerTag _tag, float _value) => new DamageLogLine(_tag, 0, _value);
        public static DamageLogLine OfPerk(int _perk, float _value) => new DamageLogLine(LedgerTag.True, _perk, _value);
    }

    /// <summary>A display record, batchable with other damage records (every header amount stays the shown sum).</summary>
    public sealed class DamageLogRecord
    {
        public DamageLogRecord(DamageLogKind _kind, string _other, float _total,
            IReadOnlyList<DamageLogLine> _lines)
        {
            kind = _kind;
            other = _other;
            total = _total;
            lines = _lines;
        }

        public DamageLogKind kind { get; }
        /// <summary>The Done target minus the offset, the Received claimant display name (blind DoT clamps
        /// null); null for Xp: the feed row substitutes You/Player N and the publish boundary cannot read
        /// PlayerRef.ToString, so the name is minted here while the object is alive.</summary>
        public string other { get; }
        /// <summary>New participation gained ('blocked' 6 new of 24 total)? Declared with the general
        /// meaning "value" (attacks: damage; defends: what the target may block, not harm). Done and Received:
        /// settled damage. Xp: reached health lost.</summary>
        public float total { get; }
        /// <summary>Done and Received: tag damage or the absorb contribution; Xp: one perk grant.</summary>
        public IReadOnlyList<DamageLogLine> lines { get; }
    }

    /// <summary>
    /// The normalisation between a result and the combat log. It makes no decision about what is shown: the
    /// display rules own visibility, xp-guard holds the XP boundary, and the report holds XP maths.
    /// </summary>
    public static class DamageLogEntries
    {
        /// <summary>
        /// A second for the log is 0.01: a single tick of DAMAGE TAKEN is 0.005. The display rules pass the
        /// bar down already: 0.005 where a record shows (its context is on) and 0.01 where it collapses this
        /// value (context off), so a sub-0.01 tick survives only within a batch whose sum clears the floor,
        /// which the aggregation then shows in full.
        /// </summary>
        public const float SHOWN_MIN = 0.005f;

        public static DamageLogRecord Done(DamageResult _settled, string _target) =>
            new DamageLogRecord(DamageLogKind.Done, _target, _settled.afterResistanceTotal, TagLines(_settled));

        public static DamageLogRecord Received(DamageResult _settled, string _source)
        {
            var _lines = TagLines(_settled);
            // Absorb is added only for the received side. Done records never carry an absorb line.
            if (_settled.absorbed >= SHOWN_MIN) _lines.Add(DamageLogLine.OfTag(LedgerTag.Absorb, _settled.absorbed));
            // The Received header is health actually lost, while Done uses the after-resistance
            // total. For a fully absorbed hit, the Received header is 0.
            return new DamageLogRecord(DamageLogKind.Received, _source, _settled.healthLost, _lines);
        }

        public static DamageLogRecord Xp(DamageResult _settled)
        {
            var _lines = new List<DamageLogLine>();
            foreach (var g in DamageXp.Grants(_settled))
            {
                if (g.amount >= SHOWN_MIN) _lines.Add(DamageLogLine.OfPerk(g.perk, g.amount));
            }

            // Returns null when no grant reaches SHOWN_MIN, so For adds no empty Xp record.
            if (_lines.Count == 0) return null;
            return new DamageLogRecord(DamageLogKind.Xp, null,
                DamageXp.ReachedHealth(_settled), _lines);
        }

        public static List<DamageLogRecord> For(DamageResult _settled, bool _targetIsLocal,
            bool _sourceIsLocal, string _target, string _source)
        {
            var _records = new List<DamageLogRecord>();
            if (_settled == null) return _records;

            // When the local unit is the target, only Received and Xp are logged. This takes
            // priority over the source branch, so a self-hit gives no Done record.
            if (_targetIsLocal)
            {
                _records.Add(Received(_settled, _source));
                var _xp = Xp(_settled);
                if (_xp != null) _records.Add(_xp);
            }
            else if (_sourceIsLocal)
            {
                _records.Add(Done(_settled, _target));
            }

            return _records;
        }

        /// <summary>Whether this result joins the aggregation across a frame: a tick, or any result with
        /// absorbed at least SHOWN_MIN (both fed cells are collapsed-off fixed cells whose floor is SHOWN_MIN,
        /// so such a result is always sub-floor and nothing is lost by the cell never seeing it).</summary>
        public static bool Batched(DamageResult _settled) =>
            _settled != null && (_settled.tick || _settled.absorbed >= SHOWN_MIN);

        private static List<DamageLogLine> TagLines(DamageResult _settled)
        {
            var _lines = new List<DamageLogLine>();
            foreach (var _line in _settled.lines)
            {
                if (_line.afterResistance >= SHOWN_MIN) _lines.Add(DamageLogLine.OfTag(_line.tag, _line.afterResistance));
            }
            return _lines;
        }
    }

    /// <summary>
    /// Timed damage packets: a tick enters its kind's open packet, a packet arriving before the oldest open
    /// one's window ends joins it (every amount adds over both tags and perks), and the one that arrives
    /// after closes it and opens the next (Flush). Real time, so its window is 1 second of what a hostile
    /// server client needs for 250 packets. Plain class: the feed sits on none of the two runner gates.
    /// </summary>
    public sealed class DamageTickBatch
    {
        public const float WINDOW = 1f;

        public void Add(IEnumerable<DamageLogRecord> _records, float _now)
        {
            foreach (var _r in _records)
            {
                // Packets are keyed on kind and other. A null other (such as a fall) matches other
                // null records of the same kind.
                Open _open = open.Find(x => x.kind == _r.kind && x.other == _r.other);
                if (_open == null)
                {
                    _open = new Open { kind = _r.kind, other = _r.other, start = _now };
                    open.Add(_open);
                }
                _open.total += _r.total;
                foreach (var _l in _r.lines)
                {
                    var _i = _open.lines.FindIndex(x => x.tag == _l.tag && x.perk == _l.perk);
                    // Lines are merged on the pair of tag and perk, so a tag line and a perk line
                    // never combine.
                    if (_i < 0) _open.lines.Add(_l);
                    else _open.lines[_i] = _l.isPerk ? DamageLogLine.OfPerk(_l.perk, _open.lines[_i].value + _l.value)
                        : DamageLogLine.OfTag(_l.tag, _open.lines[_i].value + _l.value);
                }
            }
        }

        /// <summary>Packets whose window has ended by now: the first tick outside a packet closes it.</summary>
        public List<DamageLogRecord> Flush(float _now)
        {
            var _closed = new List<DamageLogRecord>();
            for (var _i = 0; _i < open.Count; _i++)
            {
                var _p = open[_i];
                // A packet closes once WINDOW seconds have passed since its first record. Later
                // additions do not extend that start time.
                if (_now - _p.start < WINDOW) continue;
                // The packet's own line list is handed out. This is safe only because the packet
                // is removed in the same step.
                _closed.Add(new DamageLogRecord(_p.kind, _p.other, _p.total, _p.lines));
                // The index is stepped back after removal so the next packet is not skipped.
                open.RemoveAt(_i--);
            }
            return _closed;
        }

        public void Clear() => open.Clear();

        private sealed class Open
        {
            public DamageLogKind kind;
            public string other;
            public float start;
            public float total;
            public readonly List<DamageLogLine> lines = new List<DamageLogLine>();
        }

        private readonly List<Open> open = new List<Open>();
    }

    /// <summary>
    /// Damage taken by falling, which never passes through the settlement point. It is observed from real
    /// health loss (host or local prediction), with no path of its own.
    /// </summary>
    public sealed class HealthDropTracker
    {
        /// <summary>A second for the log is 0.01: a single tick is 0.005. Drops above it yield records.
        /// (No within-tick merging here: a batch window lands, a separate fall record or grid cell.)</summary>
        private object unit;
        private float? baseline;

        /// <summary>One drop record when health fell since the last poll; null the first time for a unit
        /// (nothing to drop from) and whenever no drop reached SHOWN_MIN. The caller skips polling on the host
        /// (settlement already logged the drop) and on a client-side animal unit (no input authority).</summary>
        public DamageLogRecord Observe(object _unit, float _health, bool _skip)
        {
            if (_skip || _unit == null)
            {
                Reset();
                return null;
            }

            // A new unit or a missing baseline only records health. For example, a baseline of 100
            // followed by a poll at 92 gives one drop of 8.
            if (_unit != unit || baseline == null)
            {
                unit = _unit;
                baseline = _health;
                return null;
            }

            var _drop = baseline.Value - _health;
            // The baseline moves on every poll, so a health gain is never reported and the next
            // drop is measured from the higher value.
            baseline = _health;
            // A negative drop from healing also ends up here and returns null.
            if (_drop < DamageLogEntries.SHOWN_MIN) return null;

            // One fall record per poll (SHOWN_MIN items, hence no ticked batches: the coalesce rule is about
            // the whole feed, not a type). Source null: the feed row reads FALL/DROWN/BURN/BRAND from the damage type.
            return new DamageLogRecord(DamageLogKind.Received, null, _drop, new List<DamageLogLine>());
        }

        public void Reset()
        {
            unit = null;
            baseline = null;
        }
    }

    /// <summary>
    /// The live feed's settlement consumers: one DamageEvents.Settled subscriber feeding DamageLogTicks (entries
    /// plus health-drop fallback once a second), so the client source is append only, read only, and live for
    /// observers, not just the selected unit (a gizmo target names the source).
    /// </summary>
    public static class DamageLogFeed
    {
        private static object owner;
        private static readonly DamageTickBatch ticks = new DamageTickBatch();

        public static void Attach(object _owner)
        {
            // Subscribes only on the first attach. A later Attach replaces the owner without
            // subscribing a second time.
            if (owner == null) DamageEvents.Settled += OnSettled;
            owner = _owner;
        }

        public static void Detach(object _owner)
        {
            // Only the current owner can detach, so a stale owner cannot unhook the feed.
            if (owner != _owner) return;
            DamageEvents.Settled -= OnSettled;
            owner = null;
            ticks.Clear();
            ClientHealthLog.Reset();
        }

        /// <summary>Health drops (fall: ordinary writes the host preserves) batch into one line per window
        /// like every other tick; entries are appended on the settlement event, which arrives later but is
        /// earlier in the sequence. Gameplay state is read in both directions only, and the targets are
        /// destroyed (animal teardown, pool recycling), so the batch drops contributors that died.</summary>
        public static void Poll(float _now)
        {
            var _health = ClientHealthLog.Poll();
            if (_health != null) ticks.Add(new[] { _health }, _now);
            // Flush runs every poll, so batched settlement records close on this clock even when
            // no health drop happens.
            foreach (var _r in ticks.Flush(_now))
            {
                CombatLog.Local?.Add(ToEntry(_r));
            }
        }

        /// <summary>Tab a record lives in; the combined tab takes everything.</summary>
        public static CombatLogTab TabOf(DamageLogKind _kind)
        {
            switch (_kind)
            {
                case DamageLogKind.Done: return CombatLogTab.DamageDone;
                case DamageLogKind.Received: return CombatLogTab.DamageReceived;
                default: return CombatLogTab.Xp;
            }
        }

        /// <summary>Header formatting matches the live settlement and poll handlers exactly (one number
        /// formula, one display name table, one localization seam).</summary>
        public static CombatLogEntry ToEntry(DamageLogRecord _record)
        {
            string _key;
            switch (_record.kind)
            {
                case DamageLogKind.Done: _key = "general.combatLog.damage.done"; break;
                case DamageLogKind.Received: _key = "general.combatLog.damage.received"; break;
                default: _key = "general.combatLog.xp.damageTaken"; break;
            }

            CombatLogText _name = _record.other != null
                ? CombatLogText.Text(_record.other)
                : CombatLogText.Key("general.combatLog.damage.someone");
            // The same name fills both the target and source slots. Each key uses only the one it
            // needs.
            var _text = CombatLogText.Key(_key).With("target", _name).With("source", _name)
                .With("value", CombatLogFormat.Number(_record.total));
            var _lines = new List<CombatLogLine>(_record.lines.Count);
            foreach (var _l in _record.lines)
                _lines.Add(_l.isPerk ? CombatLogFormat.XpLine(_l.perk, _l.value) : CombatLogFormat.DamageLine(_l.tag, _l.value));
            return new CombatLogEntry(TabOf(_record.kind), UnityEngine.Time.time, _text, _lines);
        }

        /// <summary>Settlement (host hits and polls of remote health plus prediction, with the target-owner
        /// offset): an attack settled as absorbed still participated (header 0, aggro) so it appears, and so
        /// does a defend that absorbed. Self-inflicted attacks log too. Ticks and absorbed results batch,
        /// alone in their frame.</summary>
        private static void OnSettled(UnitBase _target, DamageResult _settled)
        {
            if (_target == null || _target.Runner == null || _settled == null) return;
            UnitBase _local = (GameModeManager.Instance?.gameMode as IGameMode_withSelectedUnit)?.selectedUnit;
            var _localPlayer = _target.Runner.LocalPlayer;
            // The target and source are judged against the selected unit and the runner's local
            // player. A target that is not local but whose source is local is logged as Done.
            var _targetIsLocal = _local != null && _local == _target;
            var _sourceIsLocal = _settled.source.HasValue && _settled.source.Value == _localPlayer;

            var _records = DamageLogEntries.For(_settled, _targetIsLocal, _sourceIsLocal,
                _target.name, NameOf(_settled.source));

            if (DamageLogEntries.Batched(_settled))
            {
                // The whole record set joins the batch, including the Received and Xp records of a
                // batched result.
                ticks.Add(_records, UnityEngine.Time.time);
                return;
            }

            foreach (var _record in _records)
                CombatLog.Local?.Add(ToEntry(_record));
        }

        /// <summary>The source's on-screen name: the name of the unit that player controls, never the raw
        /// Fusion PlayerRef id. Null when no unit matches.</summary>
        private static string NameOf(PlayerRef? _player)
        {
            if (_player == null || _player.Value == PlayerRef.None) return null;
            // This is a linear search over all units. The first unit whose input authority matches
            // the player gives the name.
            var _unit = UnitBase.AllUnits.Find(x => x != null && x.Object != null
                && x.Object.InputAuthority == _player.Value);
            return _unit != null ? _unit.name : null;
        }
    }
}
