/*
 * Drives a UI Toolkit plate for one unit. Awake looks up named elements in the UIDocument and
 * applies fixed options: which rows show, the scale, and the world-space class. Each LateUpdate
 * hides the plate when there is no living unit. In screen-space mode it also hides the plate when
 * the unit is off screen or occluded, and positions it. It then writes the resource bars. Identity
 * (glyph, name, team) is refreshed on a throttled timer, and the telekinesis mark is refreshed
 * when the game mode is readable. World-space plates are turned to the camera direction.
 * UnitPlateView makes the display decisions; this class caches values and writes them.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Fusion;

namespace chronicle.UI
{
    /// <summary>
    /// Unit plate for player- and non-player units
    /// </summary>
    public class UI_UnitPlate : MonoBehaviour
    {
        /// <summary>
        /// Identity poll interval, in unscaled seconds.
        /// </summary>
        const float IDENTITY_SECONDS = 0.5f;

        /// <summary>
        /// Static, so it applies to every plate. The class is added or removed in Awake only, while
        /// positioning reads the flag every frame.
        /// </summary>
        public static bool USE_WORLDSPACE = true;
        /// <summary>
        /// Can change at runtime; trailFor and identityOf detect a new unit and reset their state.
        /// </summary>
        public UnitBase unit = null;

        [Tooltip("The name row. A unit without a name never shows one.")]
        public bool showName = true;
        /// <summary>
        /// Row visibility is set from this flag in Awake only, while the mana values are written
        /// each frame from its current value.
        /// </summary>
        [Tooltip("The 6 px mana row.")]
        public bool showMana = false;
        /// <summary>
        /// Like showMana: visibility comes from Awake, and the writes follow the current value.
        /// </summary>
        [Tooltip("The 4 px stamina row.")]
        public bool showStamina = false;

        VisualElement ui;
        VisualElement unitPlate;
        UnitTypeGlyph typeGlyph;
        TeamPennant pennant;
        UnityEngine.UIElements.Label nameLabel;
        StatsBar stats_health;
        StatsBar stats_stamina;
        StatsBar stats_mana;
        VisualElement mark_row;
        VisualElement mark_icon;
        CooldownOverlay mark_sweep;
        UnityEngine.UIElements.Label mark_time;

        /// <summary>
        /// The unit for which the health trail was last enabled; a change of unit turns the trail
        /// on again.
        /// </summary>
        UnitBase trailFor;

        // The relation-dependent elements are written only when they change; the
        // teams are read until both sides are known.
        UnitBase identityOf;
        /// <summary>
        /// Unscaled time of the next identity poll; 0 forces a poll on the next frame.
        /// </summary>
        float nextIdentity;
        /// <summary>
        /// 0 means not yet resolved, here and in unitTeam.
        /// </summary>
        int localTeam;
        int unitTeam;
        /// <summary>
        /// Nullable so that the first poll after a reset always differs from the cache and writes
        /// every element.
        /// </summary>
        UnitPlateView.Relation? shownRelation;
        UnitPlateView.Team? shownTeam;
        string shownName;

        void Awake()
        {
            // Requires a UIDocument on the same GameObject; the queried names must match the
            // element names in its tree.
            ui = GetComponent<UIDocument>().rootVisualElement;
            unitPlate = ui.Q<VisualElement>("UnitPlate");
            typeGlyph = ui.Q<UnitTypeGlyph>("TypeGlyph");
            pennant = ui.Q<TeamPennant>("Pennant");
            nameLabel = ui.Q<UnityEngine.UIElements.Label>("Name");
            stats_health = ui.Q<StatsBar>("Health");
            stats_stamina = ui.Q<StatsBar>("Stamina");
            stats_mana = ui.Q<StatsBar>("Mana");
            mark_row = ui.Q<VisualElement>("Mark");
            mark_icon = ui.Q<VisualElement>("MarkIcon");
            mark_sweep = ui.Q<CooldownOverlay>("MarkSweep");
            mark_time = ui.Q<UnityEngine.UIElements.Label>("MarkTime");
            // Display of the mana and stamina rows is decided once here.
            stats_mana.style.display = showMana ? DisplayStyle.Flex : DisplayStyle.None;
            stats_stamina.style.display = showStamina ? DisplayStyle.Flex : DisplayStyle.None;
            // PLATE_SCALE is 150/204, about 0.735, applied on x and y.
            unitPlate.style.scale = new StyleScale(new Scale(
                new Vector3(UnitPlateView.PLATE_SCALE, UnitPlateView.PLATE_SCALE, 1f)));
            VisualElement fullscreenContainer = ui.Q<VisualElement>("FullscreenContainer");
            if (USE_WORLDSPACE)
                fullscreenContainer.AddToClassList("unitPlate_worldSpace");
            else
                fullscreenContainer.RemoveFromClassList("unitPlate_worldSpace");
        }

        void LateUpdate()
        {
            // Hidden when there is no unit or the unit is not alive; nothing else is updated then.
            bool wanted = UnitPlateView.ShouldShow(
                unit != null, unit != null && unit.IsAlive());
            unitPlate.style.display = wanted ? DisplayStyle.Flex : DisplayStyle.None;
            if (!wanted) return;

            // Decides below whether teams are read and whether the mark row is shown.
            bool modeOK = ModeReadable(GameModeManager.Instance?.gameMode);

            Camera mainCam = Camera.main;
            // Without a main camera the frame ends with the plate displayed and its last values
            // kept.
            if (mainCam == null) return;
            bool onLineOfSight = true;
            Vector3 screenPos = mainCam.WorldToScreenPoint(transform.position);
            if (!USE_WORLDSPACE)
            {
                // On screen means the pixel x and y lie within the screen and z is not negative,
                // that is, not behind the camera.
                bool onScreen = screenPos.x >= 0 && screenPos.x <= Screen.width &&
                                screenPos.y >= 0 && screenPos.y <= Screen.height &&
                                screenPos.z >= 0;
                if (!onScreen)
                {
                    unitPlate.visible = false;
                    return;
                }
                Vector3 direction = (transform.position - mainCam.transform.position).normalized;
                float distance = Vector3.Distance(mainCam.transform.position, transform.position);
                // Visible when the ray from the camera to this object hits nothing, or when its
                // first hit is this transform.
                onLineOfSight = !Physics.Raycast(mainCam.transform.position, direction, out RaycastHit hit, distance) ||
                                hit.transform == transform;
                unitPlate.visible = onLineOfSight;
            }
            // In world-space mode onLineOfSight stays true, so the updates below always run.
            if (onLineOfSight)
            {
                // A null statsDict makes the comparison false, so the bars wait until stats exist.
                if (unit.statsDict?.Count > 0)
                {
                    IStatResource health = unit.GetUnitStat<IStatResource>(UnitStats.health);
                    // The casts truncate: a max of 99.7 shows as 99.
                    stats_health.MaxValue = (int)health.max;
                    stats_health.Current = (int)health.current;
                    if (trailFor != unit)
                    {
                        trailFor = unit;
                        stats_health.ShowTrail = true;
                    }
                    if (showMana)
                    {
                        IStatResource mana = unit.GetUnitStat<IStatResource>(UnitStats.mana);
                        stats_mana.MaxValue = (int)mana.max;
                        stats_mana.Current = (int)mana.current;
                    }
                    if (showStamina)
                    {
                        IStatResource stamina = unit.GetUnitStat<IStatResource>(UnitStats.stamina);
                        stats_stamina.MaxValue = (int)stamina.max;
                        stats_stamina.Current = (int)stamina.current;
                    }
                }
                // Runs even when the mode is unreadable; teams are then not read, and the relation
                // falls back to enemy or NPC.
                UpdateIdentity(modeOK);
                if (modeOK) UpdateMark();
                else if (mark_row != null) mark_row.style.display = DisplayStyle.None;
                if (USE_WORLDSPACE)
                {
                    // Matching the camera's forward direction keeps the plate parallel to the
                    // view.
                    Vector3 back = mainCam.transform.forward;
                    if (back.sqrMagnitude < 1e-6f) return;
                    transform.rotation = Quaternion.LookRotation(back, Vector3.up);
                }
                else
                {
                    Vector2 size = new Vector2(unitPlate.worldBound.width, unitPlate.worldBound.height);
                    // Screen y grows upward and UI top grows downward. With a height of 1080, a
                    // screen y of 600 and a plate 40 high, top = 1080 − 620 = 460, centring the
                    // plate on the point; left centres it the same way.
                    unitPlate.style.top = new Length(Screen.height - (screenPos.y + size.y / 2f), LengthUnit.Pixel);
                    unitPlate.style.left = new Length(screenPos.x - size.x / 2f, LengthUnit.Pixel);
                }
            }
        }

        /// <summary>
        /// The mode is a network object; it is read only while it is valid and
        /// has a runner.
        /// </summary>
        public static bool ModeReadable(GameMode _mode) =>
            _mode != null && _mode.Object != null && _mode.Object.IsValid && _mode.Runner != null;

        /// <summary>Zero means "not yet resolved", so both sides still need reading.</summary>
        public static bool NeedsTeamRead(int _localTeam, int _unitTeam) =>
            _localTeam == 0 || _unitTeam == 0;

        /// <summary>
        /// Polled at <see cref="IDENTITY_SECONDS"/>. Each element is written only
        /// when the value it shows changes.
        /// </summary>
        void UpdateIdentity(bool _modeReadable)
        {
            // A new unit clears every cache, so the next lines poll and rewrite all elements at
            // once.
            if (identityOf != unit)
            {
                identityOf = unit;
                nextIdentity = 0f;
                localTeam = 0;
                unitTeam = 0;
                shownRelation = null;
                shownTeam = null;
                shownName = null;
            }
            // A poll at t = 10.0 sets the next poll to 10.5, and frames before then return here.
            if (Time.unscaledTime < nextIdentity) return;
            nextIdentity = Time.unscaledTime + IDENTITY_SECONDS;

            UnitPlayer player = unit as UnitPlayer;
            // Present means a player unit whose network object is valid and has a runner.
            bool present = player != null && player.Object != null && player.Object.IsValid && player.Runner != null;
            IGameMode_withTeams teams = _modeReadable ? GameModeManager.Instance.gameMode as IGameMode_withTeams : null;
            // Teams are read only while either side is still 0. Once both are nonzero they stay
            // cached until the unit changes.
            if (teams != null && present && NeedsTeamRead(localTeam, unitTeam))
            {
                localTeam = teams.TeamOf(player.Runner.LocalPlayer);
                unitTeam = teams.TeamOf(player.Object.InputAuthority);
            }

            // A player with unresolved teams reads as an enemy until both teams are known and
            // equal.
            UnitPlateView.Relation relation = UnitPlateView.RelationOf(
                player != null, localTeam, unitTeam);
            // A present player gets the display name built from its network name and player id. A
            // player that is not present gets an empty name. A non-player gets its translated NPC
            // label.
            string visibleName = present
                ? PlayerNames.Display(player.GetNetworkName(), player.Object.InputAuthority.PlayerId)
                : player != null ? string.Empty : UnitPlateView.NpcName((unit as Unit)?.NameLabel);
            // Glyph, name class and health colour change only with the relation. Both name classes
            // are removed first, so exactly one remains.
            if (shownRelation != relation)
            {
                shownRelation = relation;
                typeGlyph.Glyph = UnitPlateView.GlyphOf(relation);
                nameLabel.RemoveFromClassList(UnitPlateView.CLASS_NAME_PLAYER);
                nameLabel.RemoveFromClassList(UnitPlateView.CLASS_NAME_NPC);
                nameLabel.AddToClassList(UnitPlateView.NameClass(relation));
                stats_health.ColorOverride = UnitPlateView.HealthOverride(relation);
            }

            // None unless the unit is a player in a team mode with a team from 1 to 4.
            UnitPlateView.Team team = UnitPlateView.TeamOf(player != null, teams != null, unitTeam);
            if (shownTeam != team)
            {
                shownTeam = team;
                UnitPlateView.ApplyTeam(unitPlate, pennant, team);
            }
            if (shownName != visibleName)
            {
                shownName = visibleName;
                nameLabel.text = visibleName;
            }
            // Recomputed on every poll, so a name that becomes empty hides the row.
            nameLabel.style.display = UnitPlateView.ShowsName(showName, visibleName)
                ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>Shows the mark this unit carries from the local player's telekinesis anchor.</summary>
        void UpdateMark()
        {
            // A plate without a Mark element skips the mark entirely.
            if (mark_row == null) return;

            bool shown = false;
            float fraction = 0f;
            string time = string.Empty;
            GameModeManager modes = GameModeManager.Instance;
            IGameMode_withPlayer hunt = modes?.gameMode as IGameMode_withPlayer;
            TelekinesisAnchor anchor = hunt?.player != null ? hunt.player.telekinesis : null;
            // If the anchor, its runner or the unit's network object is missing, the defaults
            // below hide the row.
            if (anchor != null && anchor.Runner != null && unit != null && unit.Object != null)
            {
                int tick = MatchFreeze.ViewTick(anchor.Runner.Tick);
                int until = anchor.markedUntilTick;
                // The first argument is true only when the unit has a valid id whose raw value
                // equals the anchor's live mark at this tick.
                shown = TelekinesisMarkView.ShouldShow(
                    unit.Object.Id.IsValid && anchor.LiveMark(tick).Raw == unit.Object.Id.Raw,
                    until,
                    tick);
                if (shown)
                {
                    float delta = anchor.Runner.DeltaTime;
                    fraction = TelekinesisMarkView.RemainingFraction(until, tick, delta);
                    time = TelekinesisMarkView.RemainingText(until, tick, delta);
                    // Set every frame while shown; the texture is null if any manager along the
                    // chain is missing.
                    mark_icon.style.backgroundImage = new StyleBackground(HunterGlyph());
                }
            }
            // When the mark is not shown, the defaults reset the sweep to 0 and clear the time
            // text.
            mark_row.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            mark_sweep.Progress = shown ? fraction : 0f;
            mark_time.text = time;
        }

        /// <summary>The mark's icon is the hunter glyph of the perk icons.</summary>
        static Texture2D HunterGlyph() => IconManager.Instance?.perks?.skillComponents?.hunter;
    }
}
