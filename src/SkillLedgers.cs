using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// Cost ledgers for casts, dashes, weapon effects and cooldowns, built from slot levels so every cost reads the
    /// same values.
    /// </summary>
    public static class SkillLedgers
    {
        /// <summary>Mana to cast a shape, scaled by the element's kinetic multiplier.</summary>
        public static Ledger CreateShapeMana(float _size, int _sizeLevel, int _materialLevel, int _forceLevel, int _temperatureLevel, ElementType _element)
        {
            float elementMultiplier = ElementProperties.GetElement(_element).kineticMultiplier;
            // Levels start at one, so each slot adds its level minus one; temperature is signed
            // and counts by magnitude.
            int added = (_sizeLevel - 1) + (_materialLevel - 1) + (_forceLevel - 1) + Mathf.Abs(_temperatureLevel);
            // Example: size 3, size level 2, material 2, force 1, temperature -1, multiplier 1.5:
            // added 3, total round(6 × 1.5) = 9.
            float total = Mathf.Round((_size + added) * elementMultiplier);
            float material = (_materialLevel - 1) * elementMultiplier;
            float force = (_forceLevel - 1) * elementMultiplier;
            float temperature = Mathf.Abs(_temperatureLevel) * elementMultiplier;

            Ledger ledger = Ledger.Mana(_size * elementMultiplier);
            // The Cast share is whatever the total leaves after the slot shares, so the tagged
            // terms add up to the rounded total; above: 9 - 1.5 - 0 - 1.5 = 6.
            ledger.Add(LedgerTag.Cast, total - material - force - temperature);

            // A slot at its base level gets no term, so an empty tag is never added.
            if (_materialLevel > 1)
            {
                ledger.Add(LedgerTags.OfElement(_element), material);
            }
            if (_forceLevel > 1)
            {
                ledger.Add(LedgerTag.Earth, force);
            }
            if (_temperatureLevel != 0)
            {
                ledger.Add(LedgerTags.OfTemperature(_temperatureLevel), temperature);
            }
            return ledger;
        }

        /// <summary>Global cooldown for a shape: a base plus a per-level term for each slot.</summary>
        public static Ledger CreateShapeGlobalCooldown(float _perLevel, int _sizeLevel, int _materialLevel, int _forceLevel, int _temperatureLevel, ElementType _element)
        {
            Ledger ledger = Ledger.GlobalCooldown(0.5f);
            // Size rides on the Cast term, unlike the mana ledger where it has no separate tag.
            ledger.Add(LedgerTag.Cast, 0.5f + (_sizeLevel - 1) * _perLevel);
            if (_materialLevel > 1)
            {
                ledger.Add(LedgerTags.OfElement(_element), (_materialLevel - 1) * _perLevel);
            }
            if (_forceLevel > 1)
            {
                ledger.Add(LedgerTag.Earth, (_forceLevel - 1) * _perLevel);
            }
            if (_temperatureLevel != 0)
            {
                ledger.Add(LedgerTags.OfTemperature(_temperatureLevel), Mathf.Abs(_temperatureLevel) * _perLevel);
            }
            return ledger;
        }

        /// <summary>Wall mana: fixed base plus the size level.</summary>
        public static Ledger WallMana(int _sizeLevel)
        {
            return Ledger.Mana(10f).AddPercent(LedgerTag.Cast, 1f).Add(LedgerTag.Cast, _sizeLevel);
        }

        /// <summary>Dash stamina: flat plus rank, scaled by movement affinity.</summary>
        public static Ledger DashStamina(int _rank)
        {
            return Ledger.Stamina(30f + 1f * (_rank - 1))
                .AddPercent(LedgerTag.Movement, 1f);
        }

        /// <summary>Air-dash mana, scaled by movement affinity.</summary>
        public static Ledger AirDashMana()
        {
            return Ledger.Mana(10f).AddPercent(LedgerTag.Movement, 1f);
        }

        /// <summary>Dash duration over the distance, scaled by movement affinity.</summary>
        public static Ledger DashDuration(float _distance, float _speedBase, float _speedPerMeter)
        {
            // Speed grows with distance, so duration flattens for long dashes; base 10, per metre
            // 1, distance 10 gives 10 / 20 = 0.5.
            float duration = _distance / (_speedBase + _distance * _speedPerMeter);
            return Ledger.Duration(duration).AddPercent(LedgerTag.Movement, 1f);
        }

        /// <summary>Global cooldown after a dash, scaled by movement affinity.</summary>
        public static Ledger DashCooldown()
        {
            return Ledger.GlobalCooldown(0.5f).AddPercent(LedgerTag.Movement, 1f);
        }

        /// <summary>The travel category cooldown, on the dash's own raw duration.</summary>
        public static Ledger DashCategoryCooldown(Ledger _duration)
        {
            // Uses the raw total so the movement percentage is not applied twice, once through the
            // duration and again here.
            return Ledger.CategoryCooldown(_duration.rawTotal).AddPercent(LedgerTag.Movement, 1f);
        }

        /// <summary>An armed weapon effect: the cast plus whatever the effect owns (element and/or temperature).</summary>
        public static Ledger WeaponBuffMana(int _elementLevel, int _temperatureLevel, ElementType _element)
        {
            Ledger ledger = Ledger.Mana(10f).AddPercent(LedgerTag.Cast, 1f);
            if (_elementLevel != 0)
            {
                ledger.Add(LedgerTags.OfElement(_element), _elementLevel);
            }
            if (_temperatureLevel != 0)
            {
                ledger.Add(LedgerTags.OfTemperature(_temperatureLevel), Mathf.Abs(_temperatureLevel));
            }
            return ledger;
        }

        /// <summary>Mana Shield: a flat base plus 0.2 absorb per level above the first.</summary>
        public static Ledger ManaShieldAbsorb(int _level)
        {
            // Level one absorbs only the base; level 3 adds 0.4.
            return Ledger.Mana(2f).AddPercent(LedgerTag.Absorb, 1f)
                                  .Add(LedgerTag.Absorb, 0.2f * (_level - 1));
        }

        /// <summary>Damage for a shape: its size, plus the size scaled by the element, under the given tag.</summary>
        public static Ledger CreateShapeDamage(float _size, ElementType _element, LedgerTag _tag)
        {
            return Ledger.Damage(_size)
                .Add(_tag, Mathf.Round(_size * ElementProperties.GetElement(_element).kineticMultiplier));
        }

        /// <summary>The category cooldown a spell opens: the category's base plus a per-level term for its intensity.</summary>
        public static Ledger CategoryCooldown(CooldownCategory _category, int _intensity)
        {
            float baseDuration = BalanceRules.CategoryCooldownBase(_category);
            // Negative intensity is clamped to zero so it never shortens the base.
            float perLevel = Mathf.Max(0, _intensity) * BalanceRules.CategoryCooldownPerLevel(_category);

            Ledger ledger = Ledger.CategoryCooldown(baseDuration);
            // A category with no base cooldown gets no Cast percentage.
            if (baseDuration > 0)
            {
                ledger.AddPercent(LedgerTag.Cast, 1f);
            }
            if (perLevel > 0)
            {
                ledger.Add(LedgerTag.Cast, perLevel);
            }
            return ledger;
        }
    }
}
