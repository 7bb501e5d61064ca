using System;
using System.Collections.Generic;

namespace chronicle{

    /// <summary>
    /// One quantity - a cost, a cooldown, a duration, damage or XP - under
    /// construction and then resolved.
    ///
    /// Lines are added in whatever order the caller finds convenient and the
    /// modifiers are folded in a single call, so the breakdown a tooltip shows is
    /// the same breakdown the number came from.
    /// </summary>
    public sealed class Ledger {
        public LedgerKind kind { get; }
        /* The starting quantity, before any line is added or the sigma is applied. */
        public float Base { get; private set; }

        /* Tags and values in two parallel lists, not a dictionary: a ledger is
         * built for one resolve and thrown away, and a handful of entries is
         * quicker to walk than to hash. Lines stay in insertion order for the
         * breakdown. */
        private readonly List<LedgerTag> tags = new List<LedgerTag>();
        private readonly List<float> values = new List<float>();

        /// <summary>
        /// Only the named factories below create ledgers, so kind is fixed at construction.
        /// </summary>
        private Ledger(LedgerKind _kind, float _base){
            kind = _kind;
            Base = _base;
        }

        public static Ledger Mana(float _baseValue) => new Ledger(LedgerKind.Mana, _baseValue);
        public static Ledger Stamina(float _baseValue) => new Ledger(LedgerKind.Stamina, _baseValue);
        public static Ledger GlobalCooldown(float _baseValue) => new Ledger(LedgerKind.GlobalCooldown, _baseValue);
        public static Ledger CategoryCooldown(float _baseValue) => new Ledger(LedgerKind.CategoryCooldown, _baseValue);
        public static Ledger Duration(float _baseValue) => new Ledger(LedgerKind.Duration, _baseValue);
        public static Ledger Damage(float _baseValue) => new Ledger(LedgerKind.Damage, _baseValue);
        public static Ledger Xp(float _baseValue) => new Ledger(LedgerKind.Xp, _baseValue);

        /* Lines recorded. */
        public int lineCount => tags.Count;

        /* The untouched sum of the lines, for diagnostics. */
        public float rawTotal {
            get {
                float sum = 0f;
                for(int i = 0; i < values.Count; i++)
                    sum += values[i];
                return sum;
            }
        }

        public bool HasLine(LedgerTag _tag) => tags.Contains(_tag);

        public float LineValue(LedgerTag _tag){
            int index = tags.IndexOf(_tag);
            return index >= 0 ? values[index] : 0f;
        }

        /// <summary>Adds (or extends) a line with a flat value.</summary>
        public Ledger Add(LedgerTag _tag, float _value){
            // A repeated tag accumulates into its existing line, so each tag appears at most once
            // and keeps its first position.
            int index = tags.IndexOf(_tag);
            if(index < 0){
                tags.Add(_tag);
                values.Add(_value);
            }else{
                values[index] += _value;
            }
            return this;
        }

        /* A whole percentage of the base - the common case for cost line items. */
        public Ledger AddPercent(LedgerTag _tag, float _pct) => Add(_tag, _pct * Base);

        /* A percentage of another line already in the ledger. Nothing when that
         * line was never added. */
        public Ledger AddPercent(LedgerTag _tag, float _pct, LedgerTag _of){
            // Reads the referenced line's current value, so it must be added after that line and
            // before any Multiply meant to precede it.
            int index = tags.IndexOf(_of);
            return index >= 0 ? Add(_tag, _pct * values[index]) : this;
        }

        /* Scales the base and every line by one factor. */
        public Ledger Multiply(float _factor){
            // Base is scaled too, so AddPercent calls made after this work from the scaled base.
            Base *= _factor;
            for(int i = 0; i < values.Count; i++)
                values[i] *= _factor;
            return this;
        }

        /* Scales one line. Nothing when that line was never added. */
        public Ledger Multiply(LedgerTag _tag, float _factor){
            int index = tags.IndexOf(_tag);
            if(index >= 0)
                values[index] *= _factor;
            return this;
        }

        /* The trigger the awarded XP pays on - the boundary the caller has to
         * report. Unset on every ledger but an XP one. */
        public XpTrigger trigger { get; private set; } = XpTrigger.None;

        /* A percentage of the base, read through the use that has earned it -
         * the form XP lines take. */
        public Ledger AddPercent(LedgerTag _tag, float _pct, float _use)
            => AddPercent(_tag, _pct, _use, XpCurve.Default);

        /* Takes the curve as well, for callers that bring their own. */
        public Ledger AddPercent(LedgerTag _tag, float _pct, float _use, XpCurve _curve)
        {
            RequireXp("AddPercent");
            // The curve factor scales the line by how much use has been made; e.g. pct 0.1, base
            // 200 and factor 0.5 add 10.
            return Add(_tag, _pct * Base * _curve.Factor(_use));
        }

        /* Names the boundary an XP ledger pays on. Fluent, so it ends the chain
         * an AddPercent opened.
         *
         * Two different triggers on one ledger is a contradiction rather than an
         * overwrite. */
        public Ledger On(XpTrigger _trigger)
        {
            RequireXp("On");

            // None is the unset state, so passing it would leave the ledger looking untriggered.
            if(_trigger == XpTrigger.None)
                throw new ArgumentException("Ledger.On: an XP ledger needs a real trigger");

            // Repeating the same trigger is allowed; only a different one throws.
            if(trigger != XpTrigger.None && trigger != _trigger)
                throw new InvalidOperationException(
                    $"Ledger.On: this XP ledger already pays on {trigger}");

            trigger = _trigger;
            return this;
        }

        /* The same ledger without committing to it - for reporting what something
         * would cost. Everything is a list of value types, so the copy is deep
         * already. */
        public Ledger Copy(){
            // The trigger is copied too, so an XP copy keeps its boundary.
            var copy = new Ledger(kind, Base){ trigger = trigger };
            copy.tags.AddRange(tags);
            copy.values.AddRange(values);
            return copy;
        }

        private void RequireXp(string _operation){
            if(kind != LedgerKind.Xp)
                throw new InvalidOperationException(
                    $"Ledger.{_operation} is for XP ledgers only, not {kind}");
        }

        /// <summary>
        /// Resolves the ledger against a modifier set.
        /// `_categories` is which SkillCategory flags the contributing sources carry.
        /// </summary>
        public LedgerResult Resolve(ModifierSet _modifiers, SkillCategory _categories = SkillCategory.None){
            /* A null set and an empty one are the same answer - nothing - and a
             * ledger is not required to be given one. */
            var modifiers = _modifiers ?? ModifierSet.Empty;

            var lines = new List<LedgerLine>(tags.Count);
            float rawSum = 0f;
            float total = 0f;

            for(int i = 0; i < tags.Count; i++){
                float final;

                // XP skips LedgerMath entirely, so reduction floors and the sigma sum never touch
                // XP lines.
                if(kind == LedgerKind.Xp){
                    /* XP lines are boosted through the XP gain rules, not the sigma. */
                    final = XpGain.Boost(modifiers, tags[i], _categories, values[i]);
                }else{
                    /* One sigma per line, summed over the modifiers for this kind,
                     * tag and categories. */
                    final = LedgerMath.Apply(kind, values[i], modifiers.Sum(kind, tags[i], _categories));
                }

                // raw is the pre-modifier value and final the resolved one; total is the sum of
                // finals, not the sigma applied to the sum.
                lines.Add(new LedgerLine(tags[i], values[i], final));
                rawSum += values[i];
                total += final;
            }

            return new LedgerResult(kind, lines, rawSum, total);
        }

        /// <summary>
        /// Resolves the ledger against a unit's perks and a skill's categories,
        /// with a missing caster read as having no perks and a null skill as
        /// having no categories.
        /// </summary>
        public LedgerResult Resolve(UnitBase _caster, Skill _skill){
            // A non-null skill is expected to carry a non-null definition.
            return Resolve(
                ModifierSets.For(_caster != null ? _caster.perksDict : null),
                _skill != null ? _skill.definition.categories : SkillCategory.None);
        }
    }
}
