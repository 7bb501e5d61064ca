using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// One damage tag's settlement: what perks left (including the can-only-heal lines), what it became after
    /// resistance, in damage tone order (tag Palette). <c>tag</c> True is a perk tag heal (null profile);
    /// resistance and absorb never touch it.
    /// </summary>
    public readonly struct DamageLine
    {
        public readonly LedgerTag tag;
        public readonly float raw;
        public readonly float afterPerks;
        public readonly float afterResistance;

        public DamageLine(LedgerTag _tag, float _raw, float _afterPerks, float _afterResistance)
        {
            tag = _tag;
            raw = _raw;
            afterPerks = _afterPerks;
            afterResistance = _afterResistance;
        }

        public DamageLine WithAfterResistance(float _afterResistance) =>
            new DamageLine(tag, raw, afterPerks, _afterResistance);
    }

    /// <summary>
    /// What a hit did. Both combat logs present this: one settlement point owns the numbers so the log can
    /// never disagree with the game about who did what.
    /// </summary>
    public sealed class DamageResult
    {
        public DamageResult(IReadOnlyList<DamageLine> _lines, float _absorbed, float _healthLost,
            PlayerRef? _source, bool _settled, bool _tick = false)
        {
            // A null line list becomes empty, so the totals below are 0 rather than throwing.
            lines = _lines ?? Array.Empty<DamageLine>();
            absorbed = _absorbed;
            healthLost = _healthLost;
            source = _source;
            settled = _settled;
            tick = _tick;
        }

        /// <summary>Damage, tag semantic Palette display order, True healing after (a tag heal, never
        /// resisted or absorbed).</summary>
        public IReadOnlyList<DamageLine> lines { get; }
        /// <summary>Shield and other stored absorption, never resisted or negative.</summary>
        public float absorbed { get; }
        /// <summary>Health actually lost, excess healing dropped.</summary>
        public float healthLost { get; }
        public PlayerRef? source { get; }
        /// <summary>A post hit is_unsettled record (raw and post perks recorded, reseated at settlement);
        /// calculable surfaces convert settlement into calculation before reading it.</summary>
        public bool settled { get; }
        /// <summary>A periodic packet (burn, poison, bleed): dot × 10-tick packets land in 1 second of what a
        /// server client needs for 250 and lock the feed, so the feed batches them.</summary>
        public bool tick { get; }

        public float rawTotal { get { float t = 0f; foreach (var l in lines) t += l.raw; return t; } }
        public float afterPerksTotal { get { float t = 0f; foreach (var l in lines) t += l.afterPerks; return t; } }
        public float afterResistanceTotal { get { float t = 0f; foreach (var l in lines) t += l.afterResistance; return t; } }

        /// <summary>Identity between result ledger and prediction settlement: the weapon-type / Blunt / heat
        /// lines are the same LedgerResult object on all three; here the result becomes a
        /// DamageResult: one line per Damage line, resistance not yet applied, absorb 0 (SettleHit).</summary>
        public static DamageResult Hit(LedgerResult _hit, PlayerRef? _source, bool _tick = false)
        {
            if (_hit == null) throw new ArgumentNullException(nameof(_hit));
            if (_hit.kind != LedgerKind.Damage)
                throw new ArgumentException($"a hit is a Damage ledger, not {_hit.kind}", nameof(_hit));
            var _lines = new List<DamageLine>(_hit.lines.Count);
            foreach (var _l in _hit.lines)
                _lines.Add(new DamageLine(_l.tag, _l.raw, _l.final, _l.final)); // resistance not yet applied
            return new DamageResult(_lines, 0f, 0f, _source, false, _tick);
        }
    }

    public static class DamageMath
    {
        /// <summary>The resistance convention: TARGET VULNERABILITY (positive takes more damage, negative
        /// resists), clamped [-1, 0.75]: full immunity is unreachable and a negative driven past -1 would
        /// amplify (damage = raw × (1 − resistance), resistance −2 deals 3× raw).
        /// Pure and client-safe.</summary>
        public static float Resist(float _damage, float _resistance) =>
            _damage * (1f - Mathf.Clamp(_resistance, -1f, 0.75f));

        /// <summary>
        /// The shared Health Settlement grammar: per-tag resistance, then absorb, then destination gates.
        /// <c>LedgerTag.True</c> is excluded from resistance and enters absorb as healing. Excess healing is dropped;
        /// gated regeneration/heal must be filtered by the caller before this function receives it.
        /// </summary>
        public static DamageResult Settle(DamageResult _hit, ResistanceProfile _profile,
            Func<float, float> _absorb, Func<float, float> _loseHealth)
        {
            ResistanceProfile _p = _profile ?? ResistanceProfile.None;
            var _lines = new List<DamageLine>(_hit.lines.Count);
            float _physical = 0f;
            float _healing = 0f;

            foreach (DamageLine _line in _hit.lines)
            {
                if (_line.tag == LedgerTag.True)
                {
                    // A True line skips resistance and counts as healing, not physical damage.
                    _lines.Add(_line.WithAfterResistance(_line.afterPerks));
                    _healing += _line.afterPerks;
                    continue;
                }

                float _after = Resist(_line.afterPerks, _p.Sum(_line.tag));
                _lines.Add(_line.WithAfterResistance(_after));
                _physical += _after;
            }

            // _absorb returns the part of the physical damage that passes through. With no
            // callback, or zero physical, all of it passes.
            float _absorbedDamage = _physical > 0f && _absorb != null ? _absorb(_physical) : _physical;
            // This is the part held back by absorption, which is stored as absorbed. For example,
            // if 40 physical arrives and 30 passes, 10 is stored as absorbed.
            float _remainingPhysical = _physical - _absorbedDamage;
            // Healing (True) is added to the passed damage before health is taken. The sum is
            // passed to _loseHealth, which returns the health actually lost.
            float _absorbedHealing = _absorbedDamage + _healing;
            float _healthLost = _absorbedHealing > 0f
                ? _loseHealth != null ? _loseHealth(_absorbedHealing) : _absorbedHealing
                : 0f;

            // Every Settle result is marked as settled and keeps the source and tick flag of the
            // incoming hit.
            return new DamageResult(_lines, _remainingPhysical, _healthLost, _hit.source, true, _hit.tick);
        }
    }
}
