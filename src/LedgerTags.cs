namespace chronicle{
    public static class LedgerTags {

        /* Group of a tag; 'None' when the value is not one of ours. */
        public static LedgerGroup GroupOf(LedgerTag _tag){
            // Perk tags are not in any group and return None.
            switch(_tag){
                case LedgerTag.Cast:
                case LedgerTag.Upkeep:
                case LedgerTag.Absorb:
                case LedgerTag.Swing:
                case LedgerTag.Weight:
                case LedgerTag.Movement:
                    return LedgerGroup.Cost;

                case LedgerTag.Kinetic:
                case LedgerTag.Wind:
                case LedgerTag.Earth:
                    return LedgerGroup.Force;

                case LedgerTag.Gold:
                case LedgerTag.Iron:
                case LedgerTag.Copper:
                case LedgerTag.Water:
                case LedgerTag.Air:
                    return LedgerGroup.Material;

                case LedgerTag.Piercing:
                case LedgerTag.Slashing:
                case LedgerTag.Blunt:
                    return LedgerGroup.Physical;

                case LedgerTag.Heat:
                case LedgerTag.Cold:
                case LedgerTag.Electric:
                    return LedgerGroup.Elemental;

                case LedgerTag.Poison:
                case LedgerTag.Radiation:
                case LedgerTag.Gas:
                case LedgerTag.Acid:
                    return LedgerGroup.Toxic;

                case LedgerTag.Bleed:
                    return LedgerGroup.Bleed;

                default:
                    return LedgerGroup.None;
            }
        }

        /* The band an element's line is recorded under, or 'Cast' when the
         * element has no band of its own. */
        public static LedgerTag OfElement(ElementType _element){
            // Elements without a band are recorded as Cast.
            switch(_element){
                case ElementType.Air: return LedgerTag.Air;
                case ElementType.Water: return LedgerTag.Water;
                case ElementType.Copper: return LedgerTag.Copper;
                case ElementType.Iron: return LedgerTag.Iron;
                case ElementType.Gold: return LedgerTag.Gold;
                default: return LedgerTag.Cast;
            }
        }

        /* The temperature band a level sits on - one sign, not one band per
         * degree. */
        public static LedgerTag OfTemperature(int _level) => _level >= 0 ? LedgerTag.Heat : LedgerTag.Cold;

        /* Whether a ledger resolves by shrinking rather than growing - for these
         * kinds less is better. */
        public static bool IsReduction(LedgerKind _kind){
            // These kinds use the dividing branch of LedgerMath.Apply; all others, such as Damage
            // and Xp, grow.
            switch(_kind){
                case LedgerKind.Mana:
                case LedgerKind.Stamina:
                case LedgerKind.GlobalCooldown:
                case LedgerKind.CategoryCooldown:
                case LedgerKind.Duration:
                    return true;
                default:
                    return false;
            }
        }

        /* Whether a source tag is one of the skill disciplines whose XP its level carries. */
        public static bool IsPerkTag(LedgerTag _tag){
            // Perk tags are coloured through their perk in LedgerColors.TryOf, so a tag added here
            // must also map through XpTags.PerkOf.
            switch(_tag){
                case LedgerTag.Mana:
                case LedgerTag.Stamina:
                case LedgerTag.Concentration:
                case LedgerTag.Endurance:
                case LedgerTag.Intelligence:
                case LedgerTag.Wisdom:
                case LedgerTag.Strength:
                case LedgerTag.Dexterity:
                case LedgerTag.Telekinesis:
                case LedgerTag.ManaShield:
                case LedgerTag.Dash:
                case LedgerTag.AirDash:
                case LedgerTag.Gatherer:
                case LedgerTag.Hunter:
                case LedgerTag.Marksman:
                    return true;
                default:
                    return false;
            }
        }
    }
}
