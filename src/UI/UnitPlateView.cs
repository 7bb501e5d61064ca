/*
 * Static display rules for unit plates. The relation comes from whether the unit is a player and
 * from the two team numbers. The relation picks the type glyph, the name class and the health
 * colour. A team number maps to the Team enum and from there to a USS class and a pennant sigil,
 * which ApplyTeam writes. ApplyTeam changes elements, and NpcName calls the label translator; the
 * other members only compute and return values.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// What a unit plate shows: the relation, the type glyph, the team style
    /// and the name. Decided here and written out by <see cref="UI_UnitPlate"/>.
    /// </summary>
    public static class UnitPlateView
    {
        // The plate is laid out at the mock's width and scaled down to its
        // width in the world.
        public const float MOCK_WIDTH = 204f;
        public const float WORLD_WIDTH_PX = 150f;
        /// <summary>
        /// 150 / 204 ≈ 0.735.
        /// </summary>
        public const float PLATE_SCALE = WORLD_WIDTH_PX / MOCK_WIDTH;
        // The health colour of an allied player.
        public static readonly Color ALLY_HEALTH = new Color32(0x3B, 0xC4, 0x3B, 0xFF);
        public const string CLASS_TEAM_RED = "unitPlate--team-red";
        public const string CLASS_TEAM_BLUE = "unitPlate--team-blue";
        public const string CLASS_TEAM_AMBER = "unitPlate--team-amber";
        public const string CLASS_TEAM_GREEN = "unitPlate--team-green";
        /// <summary>
        /// Used by ApplyTeam to clear every team class; the mapping from team to class lives in
        /// TeamStyle.
        /// </summary>
        static readonly string[] TEAM_CLASSES = new string[]
        {
            CLASS_TEAM_RED, CLASS_TEAM_BLUE, CLASS_TEAM_AMBER, CLASS_TEAM_GREEN
        };
        public const string CLASS_NAME_PLAYER = "unitPlate_name--player";
        public const string CLASS_NAME_NPC = "unitPlate_name--npc";

        /// <summary>Three things a plate can be.</summary>
        public enum Relation
        {
            Npc,
            EnemyPlayer,
            AllyPlayer
        }

        /// <summary>
        /// `None` is 0, the team of a player that has not been resolved yet.
        /// </summary>
        public enum Team
        {
            None,
            Red,
            Blue,
            Amber,
            Green
        }

        /// <summary>An unresolved or different team reads as an enemy.</summary>
        public static Relation RelationOf(bool _isPlayer, int _localTeam, int _unitTeam)
        {
            // A non-player is always Npc, whatever the teams. For players, local 2 and unit 2 give
            // Ally; local 0 and unit 0, or local 1 and unit 0, give Enemy.
            if (!_isPlayer) return Relation.Npc;
            if (_localTeam == 0 || _localTeam != _unitTeam) return Relation.EnemyPlayer;
            return Relation.AllyPlayer;
        }

        public static UnitTypeGlyph.Kind GlyphOf(Relation _relation)
        {
            switch (_relation)
            {
                case Relation.EnemyPlayer:
                    return UnitTypeGlyph.Kind.CrossedSwords;
                case Relation.AllyPlayer:
                    return UnitTypeGlyph.Kind.Shield;
                default:
                    return UnitTypeGlyph.Kind.Sword;
            }
        }

        /// <summary>
        /// Null means no override, so only allies change the health colour.
        /// </summary>
        public static Color? HealthOverride(Relation _relation) =>
            _relation == Relation.AllyPlayer ? ALLY_HEALTH : (Color?)null;

        /// <summary>
        /// Enemy and allied players share the player name class.
        /// </summary>
        public static string NameClass(Relation _relation) =>
            _relation != Relation.Npc ? CLASS_NAME_PLAYER : CLASS_NAME_NPC;

        public static Team TeamOf(bool _isPlayer, bool _teamMode, int _team)
        {
            if (!_isPlayer || !_teamMode) return Team.None;
            // The cast relies on Red through Green being 1 to 4: 3 gives Amber, while 0 or 5 give
            // None.
            if (_team < 1 || _team > 4) return Team.None;
            return (Team)_team;
        }

        public static string TeamStyle(Team _team)
        {
            switch (_team)
            {
                case Team.Red:
                    return CLASS_TEAM_RED;
                case Team.Blue:
                    return CLASS_TEAM_BLUE;
                case Team.Amber:
                    return CLASS_TEAM_AMBER;
                case Team.Green:
                    return CLASS_TEAM_GREEN;
                default:
                    // None maps to null, meaning the plate gets no team class.
                    return null;
            }
        }

        public static TeamPennant.Sigil ChargeOf(Team _team)
        {
            switch (_team)
            {
                case Team.Red:
                    return TeamPennant.Sigil.Star;
                case Team.Blue:
                    return TeamPennant.Sigil.Crescent;
                case Team.Amber:
                    return TeamPennant.Sigil.Crown;
                case Team.Green:
                    return TeamPennant.Sigil.Leaf;
                default:
                    return TeamPennant.Sigil.None;
            }
        }

        public static void ApplyTeam(VisualElement _plate, TeamPennant _pennant, Team _team)
        {
            string style = TeamStyle(_team);
            // Every team class is cleared before one is added, so a change of team leaves exactly
            // one, and None leaves none.
            foreach (string teamClass in TEAM_CLASSES)
                _plate.RemoveFromClassList(teamClass);
            if (style != null)
                _plate.AddToClassList(style);
            // With no pennant, the plate class is still applied.
            if (_pennant == null) return;
            _pennant.Charge = ChargeOf(_team);
            // The pennant is shown only for a real team and hidden for None.
            _pennant.style.display = style != null ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public static bool ShouldShow(bool _hasUnit, bool _alive) => _hasUnit && _alive;

        public static bool ShowsName(bool _showName, string _name) =>
            _showName && !string.IsNullOrEmpty(_name);

        /// <summary>
        /// An empty or null key returns an empty name without calling the translator.
        /// </summary>
        public static string NpcName(string _labelKey) =>
            string.IsNullOrEmpty(_labelKey)
                ? string.Empty
                : LabelManager.Translate(_labelKey, string.Empty);
    }
}
