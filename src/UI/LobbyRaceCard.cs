using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using ColorUtility = UnityEngine.ColorUtility;
using Mathf = UnityEngine.Mathf;

namespace chronicle.UI {
    /// <summary>The drawn arc of a race's level: a track with the filled arc over it, scaled to the element's own size.</summary>
    [UxmlElement]
    public partial class RaceLevelRing : VisualElement {
        /// <summary>
        /// Drawn full circle under the filled arc, so the unfilled share shows as this darker
        /// track.
        /// </summary>
        private static readonly Color TRACK_COLOR = new Color(0f, 0f, 0f, 0.55f); //the empty part, a 55% black
        private static readonly Color FALLBACK_FILL = new Color(0f, 0.6f, 1f); //used while there is no color manager
        private const float TRACK_WIDTH = 4f;
        private const float FILL_WIDTH = 4f;

        private float fraction;

        /// <summary>The share of the arc that is filled, 0 to 1.</summary>
        public float Fraction {
            get => fraction;
            set {
                float _next = Mathf.Clamp01(value);
                // A change too small to see is dropped, so it causes no repaint.
                if(Mathf.Approximately(_next, fraction)) return;
                fraction = _next;
                MarkDirtyRepaint();
            }
        }

        public RaceLevelRing() {
            AddToClassList("raceLevelRing");
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        private void Draw(MeshGenerationContext _ctx) {
            Rect _rect = contentRect;
            // Nothing is drawn before layout gives the element a size.
            if(_rect.width <= 0f || _rect.height <= 0f) return;
            Vector2 _center = _rect.center;
            // The stroke is centred on the path, so the radius is pulled in by half the widest
            // stroke to keep it inside the box; a 40 by 40 box gives a radius of 20 - 2 = 18.
            float _radius = Mathf.Min(_rect.width, _rect.height) * 0.5f - Mathf.Max(TRACK_WIDTH, FILL_WIDTH) * 0.5f;
            Painter2D _painter = _ctx.painter2D;

            _painter.lineWidth = TRACK_WIDTH;
            _painter.strokeColor = TRACK_COLOR;
            _painter.BeginPath();
            _painter.Arc(_center, _radius, Angle.Degrees(0f), Angle.Degrees(360f));
            _painter.Stroke();

            // At zero the round caps would still draw a dot, so the fill is skipped.
            if(fraction <= 0f) return;

            //the arc runs clockwise from the top, the way a clock reads
            _painter.lineWidth = FILL_WIDTH;
            _painter.lineCap = LineCap.Round;
            _painter.strokeColor = ColorManager.Instance != null ? ColorManager.Instance.xp : FALLBACK_FILL;
            _painter.BeginPath();
            // Angles start at -90 degrees, the top; a fraction of 0.25 ends at 0 degrees, the
            // three o'clock point.
            _painter.Arc(_center, _radius, Angle.Degrees(-90f), Angle.Degrees(-90f + 360f * fraction));
            _painter.Stroke();
        }
    }

    /// <summary>The race progress card: the race's level in a ring, its name, the progress toward the next level, and the way to the race's tree.</summary>
    [UxmlElement]
    public partial class LobbyRaceCard : VisualElement {
        public const string INACTIVE_CLASS = "lobbyRaceCard--inactive";

        private readonly VisualElement card;
        private readonly RaceLevelRing ring;
        private readonly UnityEngine.UIElements.Label level;
        private readonly UnityEngine.UIElements.Label caption;
        private readonly UnityEngine.UIElements.Label raceName;
        private readonly XPBar bar;
        private readonly UnityEngine.UIElements.Label toNext;
        private readonly Button tree;
        private readonly VisualElement inactive;
        private AccountManager listening;
        private bool hasRace;

        public CustomizableRace Race { get; private set; }
        public MatchRulesetType? Ruleset { get; private set; }
        public RaceCardView View { get; private set; }

        /// <summary>Fired when the player opens the race's tree.</summary>
        public event Action<CustomizableRace> onOpen;

        /// <summary>Where the progress comes from.</summary>
        public Func<ProfileData> AccountProfile { get; set; } = () => AccountManager.Instance?.Profile;

        public LobbyRaceCard() {
            VisualTreeAsset _ui = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Lobby/LobbyRaceCard/LobbyRaceCard");
            _ui.CloneTree(this);

            card = this.Q<VisualElement>("RaceCard");
            ring = this.Q<RaceLevelRing>("Ring");
            level = this.Q<UnityEngine.UIElements.Label>("Level");
            caption = this.Q<UnityEngine.UIElements.Label>("LevelCaption");
            raceName = this.Q<UnityEngine.UIElements.Label>("RaceName");
            bar = this.Q<XPBar>("Bar");
            toNext = this.Q<UnityEngine.UIElements.Label>("ToNext");
            tree = this.Q<Button>("Tree");
            inactive = this.Q<VisualElement>("Inactive");

            bar.ShowText = false; //the card writes the progress out as a phrase, so the bar shows none of its own
            tree.clicked += Open;
            card.RegisterCallback<ClickEvent>(OnCardClicked);
            card.RegisterCallback<NavigationSubmitEvent>(OnCardSubmitted);
            RegisterCallback<AttachToPanelEvent>(_ => Listen());
            RegisterCallback<DetachFromPanelEvent>(_ => StopListening());
            // Hidden until Show is given a race, and hidden again whenever the view says it is not
            // shown.
            style.display = DisplayStyle.None;
        }

        /// <summary>Shows the card for a race. A race with nothing to show behind it keeps the card hidden.</summary>
        public void Show(CustomizableRace _race, MatchRulesetType? _ruleset) {
            Race = _race;
            Ruleset = _ruleset;
            hasRace = true;
            Refresh();
        }

        /// <summary>Redraws the card from the account's progress; a race switch goes through Show, since it changes the race itself.</summary>
        public void Refresh() {
            // Progress events can come before any race is set; without a race there is nothing to
            // draw.
            if(!hasRace) return;

            RaceCardView _view = RaceProgressModel.Card(
                Race,
                RaceProgressModel.StoredFrom(AccountProfile?.Invoke()?.progression?.perks),
                null,
                Ruleset
            );
            View = _view;
            style.display = _view.shown ? DisplayStyle.Flex : DisplayStyle.None;
            if(!_view.shown) return;

            level.text = _view.level.ToString();
            caption.text = RaceProgressText.CardLevelCaption().ToUpperInvariant();
            raceName.text = RaceProgressText.RaceName(Race).ToUpperInvariant();
            toNext.text = RaceProgressText.CardToNext(_view);

            // At the top level the bar is drawn full as 1 of 1; otherwise the level's minutes,
            // rounded, with at least 1 so the bar never gets a zero maximum.
            int _total = _view.atMax ? 1 : Mathf.Max(1, Mathf.RoundToInt(_view.minutesForLevel));
            bar.MaxValue = _total;
            // The small nudge keeps a value like 4.99999 from flooring to 4 when it means 5; the
            // result is kept between 0 and the total.
            bar.Current = _view.atMax ? _total : Mathf.Clamp(Mathf.FloorToInt(_view.minutesInLevel + 0.0001f), 0, _total);
            ring.Fraction = _view.fraction;

            EnableInClassList(INACTIVE_CLASS, _view.inactiveHere);
            inactive.style.display = _view.inactiveHere ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>Opens the race's tree while the card is shown.</summary>
        public void Open() {
            // Refuses while the card is hidden, so a stray click or submit on a hidden card opens
            // nothing.
            if(!hasRace || View == null || !View.shown) return;
            onOpen?.Invoke(Race);
        }

        private void OnCardClicked(ClickEvent _evt) {
            // Clicks on the tree button are left to it, so one press does not open the tree twice.
            if(_evt.target is VisualElement _target && (_target == tree || tree.Contains(_target))) return; //the tree's own click

            AudioManager.PlayUISound(SfxManager.Instance?.menuSelect, 1f);
            Open();
        }

        private void OnCardSubmitted(NavigationSubmitEvent _evt) {
            if(_evt.target is VisualElement _target && (_target == tree || tree.Contains(_target))) return; //the tree under keyboard focus submits its own click, which already opens it
            Open();
        }

        /// <summary>
        /// Unsubscribes first so that attaching again never leaves Refresh subscribed twice; the
        /// manager is remembered so the same instance is unsubscribed on detach.
        /// </summary>
        private void Listen() {
            StopListening();
            AccountManager _account = AccountManager.Instance;
            if(_account == null) return;
            listening = _account;
            _account.onProfileLoaded += Refresh;
            _account.onProgressionRefreshed += Refresh;
        }

        private void StopListening() {
            if(listening == null) return;
            listening.onProfileLoaded -= Refresh;
            listening.onProgressionRefreshed -= Refresh;
            listening = null;
        }
    }
}
