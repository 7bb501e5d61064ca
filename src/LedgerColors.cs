/*
 * Maps perk ids and ledger tags to display colours, each through a Try method that reports whether
 * the id or tag has a colour of its own and falls back to the primary text colour when it does
 * not. The two lookups feed each other: a perk tag is turned into a perk id and handled by
 * TryOfPerk, while many perks take the colour of a related non-perk tag through Of. Element
 * colours are read from the element table at each call, and the fixed colours live in the static
 * fields and the nested Palette.
 */
using UnityEngine;

namespace chronicle{
    /// <summary>
    /// The colour each ledger line is shown in - tooltips, breakdown rows and
    /// skill-description tags all come here.
    ///
    /// An element line takes its element's signature colour, reached through
    /// the element it belongs to rather than copied.
    /// </summary>
    public static class LedgerColors {
        /* Hot-pole ramp anchor. */
        public static readonly Color HotFar = new Color(0.871f, 0.204f, 0.031f);
        /* Cold ramp anchors and their midpoint. */
        public static readonly Color ColdNear = new Color(0.749f, 0.871f, 0.988f);
        public static readonly Color ColdFar = new Color(0.084f, 0.396f, 0.753f);
        /// <summary>
        /// ColdMid is computed from ColdNear and ColdFar during static initialisation, which runs
        /// in textual order, so both must stay declared above it; moved below, they would still be
        /// zero when the lerp runs.
        /// </summary>
        public static readonly Color ColdMid = Color.Lerp(ColdNear, ColdFar, 0.5f);
        /* Resist tier colours. */
        public static readonly Color TierSilver = new Color(0.714f, 0.745f, 0.776f);
        public static readonly Color TierDiamond = new Color(0.22f, 0.776f, 1f);
        /* The elemental and toxic types. */
        public static readonly Color Electric = new Color(0.659f, 0.486f, 1f);
        public static readonly Color Poison = new Color(0.463f, 0.788f, 0.294f);
        public static readonly Color Gas = new Color(0.345f, 0.773f, 0.722f);
        public static readonly Color Radiation = new Color(0.75f, 0.86f, 0.16f);
        /// <summary>
        /// Written as bytes over 255, the same form Palette.Rgb takes; 240f / 255f is about 0.941.
        /// </summary>
        public static readonly Color Acid = new Color(240f / 255f, 66f / 255f, 211f / 255f);

        /* Colour for a perk id, or the primary text colour when the id is not
         * one with a colour of its own. */
        public static bool TryOfPerk(int _perkId, out Color _color){
            /* Race ids read in the primary text colour. */
            if(RaceRules.RaceOfId(_perkId).HasValue) {
                // The race check runs before the switch, so a race id always reads in the primary
                // text colour and counts as coloured, even if its number also matches a PerkID
                // value.
                _color = Palette.TextPrimary;
                return true;
            }

            // The int is cast straight to PerkID; any value without a case below, including
            // numbers that name no PerkID member, lands in default.
            switch((GameMode_withChronicle.PerkID)_perkId){
                case GameMode_withChronicle.PerkID.Health:
                case GameMode_withChronicle.PerkID.HealthReg:
                case GameMode_withChronicle.PerkID.TitansBlood:
                    _color = Palette.Danger;
                    break;
                case GameMode_withChronicle.PerkID.Mana:
                case GameMode_withChronicle.PerkID.ManaReg:
                case GameMode_withChronicle.PerkID.Concentration:
                    // Mana perks take the Water element's colour, looked up at call time, so they
                    // follow any change to that element's colour.
                    _color = Element(ElementType.Water);
                    break;
                case GameMode_withChronicle.PerkID.Stamina:
                case GameMode_withChronicle.PerkID.StaminaReg:
                case GameMode_withChronicle.PerkID.Endurance:
                    _color = Palette.WindowFrame;
                    break;
                case GameMode_withChronicle.PerkID.Strength:
                    _color = Element(ElementType.Iron);
                    break;
                case GameMode_withChronicle.PerkID.Dexterity:
                    _color = Element(ElementType.Air);
                    break;
                case GameMode_withChronicle.PerkID.Constitution:
                    _color = Palette.Hairline;
                    break;
                case GameMode_withChronicle.PerkID.Intelligence:
                    _color = TierDiamond;
                    break;
                case GameMode_withChronicle.PerkID.Wisdom:
                    _color = Palette.FrameLight;
                    break;
                case GameMode_withChronicle.PerkID.Charisma:
                    _color = Element(ElementType.Copper);
                    break;
                case GameMode_withChronicle.PerkID.Soul:
                    // Soul gets the same colour as the fallback but returns true, so a caller of
                    // TryOfPerk can tell a perk that is meant to read plain from one with no
                    // colour at all.
                    _color = Palette.TextPrimary;
                    break;
                case GameMode_withChronicle.PerkID.Wind:
                    // Colours from here on go through Of and TryOf; none of the tags used is one
                    // IsPerkTag accepts, so TryOf answers from its own switch and never calls back
                    // into TryOfPerk.
                    _color = Of(LedgerTag.Wind);
                    break;
                case GameMode_withChronicle.PerkID.Earth:
                    _color = Of(LedgerTag.Earth);
                    break;
                case GameMode_withChronicle.PerkID.FirePlus:
                    _color = Of(LedgerTag.Heat);
                    break;
                case GameMode_withChronicle.PerkID.FireMinus:
                    _color = Of(LedgerTag.Cold);
                    break;
                case GameMode_withChronicle.PerkID.Water:
                    _color = Of(LedgerTag.Water);
                    break;
                case GameMode_withChronicle.PerkID.Resist_Piercing:
                    _color = Of(LedgerTag.Piercing);
                    break;
                case GameMode_withChronicle.PerkID.Resist_Slashing:
                    _color = Of(LedgerTag.Slashing);
                    break;
                case GameMode_withChronicle.PerkID.Resist_Blunt:
                    _color = Of(LedgerTag.Blunt);
                    break;
                // Resist_Heat and FirePlus both resolve to Heat, so they always share one colour.
                case GameMode_withChronicle.PerkID.Resist_Heat:
                    _color = Of(LedgerTag.Heat);
                    break;
                case GameMode_withChronicle.PerkID.Resist_Cold:
                    _color = Of(LedgerTag.Cold);
                    break;
                case GameMode_withChronicle.PerkID.Resist_Electric:
                    _color = Of(LedgerTag.Electric);
                    break;
                case GameMode_withChronicle.PerkID.Resist_Poison:
                    _color = Of(LedgerTag.Poison);
                    break;
                case GameMode_withChronicle.PerkID.Resist_Radiation:
                    _color = Of(LedgerTag.Radiation);
                    break;
                case GameMode_withChronicle.PerkID.Resist_Gas:
                    _color = Of(LedgerTag.Gas);
                    break;
                case GameMode_withChronicle.PerkID.Resist_Acid:
                    _color = Of(LedgerTag.Acid);
                    break;
                case GameMode_withChronicle.PerkID.Resist_Bleed:
                    _color = Of(LedgerTag.Bleed);
                    break;
                case GameMode_withChronicle.PerkID.MarathonRunner:
                case GameMode_withChronicle.PerkID.SpeedRunner:
                case GameMode_withChronicle.PerkID.Runner:
                case GameMode_withChronicle.PerkID.ParkourRunner:
                case GameMode_withChronicle.PerkID.Dash:
                case GameMode_withChronicle.PerkID.AirDash:
                    _color = Of(LedgerTag.Movement);
                    break;
                case GameMode_withChronicle.PerkID.Telekinesis:
                case GameMode_withChronicle.PerkID.Gatherer:
                case GameMode_withChronicle.PerkID.Hunter:
                case GameMode_withChronicle.PerkID.Marksman:
                    _color = Of(LedgerTag.Kinetic);
                    break;
                case GameMode_withChronicle.PerkID.GiveShape_Orb:
                case GameMode_withChronicle.PerkID.GiveShape_Thorn:
                case GameMode_withChronicle.PerkID.GiveShape_Wall:
                    _color = Of(LedgerTag.Cast);
                    break;
                case GameMode_withChronicle.PerkID.SoulWeapon_Sword:
                case GameMode_withChronicle.PerkID.SoulWeapon_Dagger:
                case GameMode_withChronicle.PerkID.SoulWeapon_Hammer:
                    _color = Of(LedgerTag.Swing);
                    break;
                case GameMode_withChronicle.PerkID.ManaShield:
                    _color = Of(LedgerTag.Absorb);
                    break;
                default:
                    // The colour is set before returning false so the out value is still usable by
                    // callers that ignore the result.
                    _color = Palette.TextPrimary;
                    return false;
            }
            return true;
        }

        public static Color OfPerk(int _perkId){
            // A found colour is returned; on false the primary text colour is returned, which
            // matches what TryOfPerk already writes on that path.
            return TryOfPerk(_perkId, out var color) ? color : Palette.TextPrimary;
        }

        /* Element signature colours, read where the line is produced. */
        private static Color Element(ElementType _type) => ElementProperties.elements[_type].color;

        /* Colour for a ledger tag, or the primary text colour when the tag has
         * none of its own. Perk tags resolve through their perk; the element
         * bands take their colour from the element itself, so a changed
         * signature colour moves every band that carries it. */
        public static bool TryOf(LedgerTag _tag, out Color _color) {
            // Perk tags are tested before the switch, so for one of them both the colour and the
            // returned bool come from TryOfPerk on the id XpTags.PerkOf gives.
            if(LedgerTags.IsPerkTag(_tag))
                return TryOfPerk(XpTags.PerkOf(_tag), out _color);

            switch(_tag) {
                // Cast, Movement and True resolve to the primary text colour yet return true,
                // unlike the default branch.
                case LedgerTag.Cast: _color = Palette.TextPrimary; break;
                case LedgerTag.Upkeep: _color = Palette.TextSecondary; break;
                // Absorb shares the Water element colour with the Mana perks, so ManaShield, which
                // maps to Absorb in TryOfPerk, reads in that colour too.
                case LedgerTag.Absorb: _color = Element(ElementType.Water); break;
                case LedgerTag.Swing: _color = Palette.TextSecondary; break;
                case LedgerTag.Weight: _color = Palette.Hairline; break;
                case LedgerTag.Movement: _color = Palette.TextPrimary; break;
                case LedgerTag.Kinetic: _color = Palette.FrameLight; break;
                case LedgerTag.Wind: _color = Element(ElementType.Air); break;
                // Earth uses a Palette colour rather than an element colour, so changing an
                // element's colour leaves this band unchanged.
                case LedgerTag.Earth: _color = Palette.WindowFrame; break;
                case LedgerTag.Gold: _color = Element(ElementType.Gold); break;
                case LedgerTag.Iron: _color = Element(ElementType.Iron); break;
                case LedgerTag.Copper: _color = Element(ElementType.Copper); break;
                case LedgerTag.Water: _color = Element(ElementType.Water); break;
                case LedgerTag.Air: _color = Element(ElementType.Air); break;
                case LedgerTag.Piercing: _color = TierSilver; break;
                case LedgerTag.Slashing: _color = Element(ElementType.Iron); break;
                case LedgerTag.Blunt: _color = Palette.Hairline; break;
                // Heat takes the far end of the hot ramp, while Cold takes the midpoint of the
                // cold ramp rather than either end.
                case LedgerTag.Heat: _color = HotFar; break;
                case LedgerTag.Cold: _color = ColdMid; break;
                case LedgerTag.Electric: _color = Electric; break;
                case LedgerTag.Poison: _color = Poison; break;
                case LedgerTag.Radiation: _color = Radiation; break;
                case LedgerTag.Gas: _color = Gas; break;
                case LedgerTag.Acid: _color = Acid; break;
                case LedgerTag.Bleed: _color = Palette.Danger; break;
                case LedgerTag.True: _color = Palette.TextPrimary; break;
                default:
                    _color = Palette.TextPrimary;
                    return false;
            }
            return true;
        }

        public static Color Of(LedgerTag _tag){
            // The bool is dropped; TryOf writes the primary text colour on every path that returns
            // false, so tags without a colour of their own still get a usable colour.
            TryOf(_tag, out var color);
            return color;
        }

        /// <summary>
        /// The interface colours the ledger rows are drawn in, written as whole
        /// bytes.
        /// </summary>
        public static class Palette {
            /// <summary>
            /// Each channel is a byte from 0 to 255 divided by 255f, so 0xff gives 1f and 0x00
            /// gives 0f; the float literal keeps this from being integer division.
            /// </summary>
            static Color Rgb(int _r, int _g, int _b) => new Color(_r / 255f, _g / 255f, _b / 255f);

            /* The row text everything paints in, and the quieter text printed
             * under a heading. */
            public static readonly Color TextPrimary = Rgb(0xd2, 0xce, 0xc8);
            public static readonly Color TextSecondary = Rgb(0x8a, 0x8b, 0x8c);

            public static readonly Color Hairline = Rgb(0x87, 0x88, 0x83);

            public static readonly Color WindowFrame = Rgb(0xdd, 0xb4, 0x78);

            public static readonly Color FrameLight = Rgb(0xff, 0xe4, 0xac);

            /* Injury and the warning, on the health readouts. */
            public static readonly Color Danger = Rgb(0xd6, 0x48, 0x3c);
        }
    }
}
