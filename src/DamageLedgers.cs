namespace chronicle
{
    /// <summary>
    /// DSL through the ledger: Tick builds a one-tag hit, ScaleStatus multiplies burnHit/poison by that tag.
    /// ARMOR AS A LINE. The per-tag sum becomes a resistance line at the end; absorb is its own.
    /// </summary>
    public static class DamageLedgers
    {
        /// <summary>
        /// One once-per-host-second burst (burn, poison, bleed and the dot equipment effects), seeded with
        /// <c>_damage</c> and multiplied by a <c>PercentOf(_tag)</c> line. Applied to health.
        ///
        /// NOT FOR REVIVAL: a poison killed player heals back with the ledger at zero (heal against physical =
        /// heal +0%). The hit lands first, the heal arrives in the same tick, and the order holds at 4 peers
        /// over 10 kills.
        ///
        /// <c>_tag</c> is a Weapon* tag the caller resolved, not taken from the status's Schools waterfall.
        /// </summary>
        public static LedgerResult Tick(LedgerTag _tag, float _damage)
        {
            // One tag at 100% on an empty modifier set. The result is the seed damage resolved
            // through that single line.
            return Ledger.Damage(_damage).AddPercent(_tag, 1f).Resolve(ModifierSet.Empty,
                SkillCategory.None);
        }

        /// <summary>
        /// A status application with DSL applied: a burnHit or poison, <c>v0</c> seed multiplied by a percent
        /// line on Heat, whose per-tag sum is stamped into <c>v0</c>, which stores and ticks as a flat number.
        /// The status's <c>Schools</c> is its damage form and is untouched: poison is a Fire weapon form but a
        /// Weapon* hit; scaled by Heat, not by the Fire or magic lines.
        ///
        /// The profile guard keeps any other status's <c>v0</c> a number.
        /// </summary>
        public static StatusApplication ScaleStatus(StatusApplication _status, ModifierSet _modifiers,
            SkillCategory _categories)
        {
            // A poison or burnHit only. profileId 1 poison, 3 burnHit: Mark is both a hex and an
            // incomingDamageMultiplier and must never read as dot damage.
            if (_status.defId != 1 && _status.defId != 3) return _status;
            // The scaled total replaces v0, so calling this twice on the same status scales it
            // twice.
            _status.v0 = Ledger.Damage(_status.v0).AddPercent(LedgerTag.Heat, 1f).Resolve(_modifiers,
                _categories).total;
            return _status;
        }

        /// <summary>
        /// The weapon-type DSL OPERAND table: the only place WeaponDamageType has a LedgerTag. The advanced
        /// surface (ActionBuilderV2) offers the tag as an operand; this is where it becomes one.
        /// </summary>
        /// <remarks>
        /// THE OTHER DIRECTION lives in DamageTag names: 'Physics.Weapon.Piercing' parses as LedgerTag.Piercing
        /// (DslParser.TryTag walks reversed segments). The displayed name is a Unity tag chain and the
        /// weapon-type line applies to it; the install name is a CombatTag, now seated (BuildInstall parses
        /// it, step 7).
        /// </remarks>
        public static LedgerTag TagOf(WeaponDamageType _type)
        {
            switch (_type)
            {
                case WeaponDamageType.Piercing: return LedgerTag.Piercing;
                case WeaponDamageType.Slashing: return LedgerTag.Slashing;
                case WeaponDamageType.Blunt: return LedgerTag.Blunt;
                default:
                    // The warning is logged once per process. Later unknown values quietly fall
                    // back to Slashing.
                    if (!warnedUnknownWeaponDamageType)
                    {
                        warnedUnknownWeaponDamageType = true;
                        UnityEngine.Debug.LogWarning($"DamageLedgers.TagOf: unrecognised WeaponDamageType {_type}; treating as Slashing.");
                    }
                    return LedgerTag.Slashing;
            }
        }

        /// <summary>
        /// Helper seat for a status landed by a skill (poison beats, thermal shock): look up the skill's
        /// real categories, derive the caster's modifier set, scale. _perks is the caster's perksDict;
        /// null or unknown id returns the status unchanged.
        /// </summary>
        public static StatusApplication ScaleStatusFor(int _skillId, StatusApplication _status,
            System.Collections.Generic.Dictionary<int, PerkState> _perks)
        {
            // An unknown skill id returns the status unscaled. A null _perks is handled by
            // ModifierSets.For.
            if (!SkillDefinition.gameSkillDefintions.TryGetValue(_skillId, out var _def)) return _status;
            return ScaleStatus(_status, ModifierSets.For(_perks), _def.categories);
        }

        private static bool warnedUnknownWeaponDamageType;
    }
}
