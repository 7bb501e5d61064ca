using System;
using System.Collections.Generic;
using System.Globalization;

namespace chronicle.UI
{
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>
    /// The post-match map-pick screen: up to four vote cards, the countdown, the player count, the
    /// host's state, and then a round-robin reveal that lands on the winner.
    /// <para>The reveal is computed locally from the winner index and the reveal progress, so
    /// every machine given the same inputs lights the same cards.</para>
    /// <b>Focus</b>: the cards are focusable; gamepad navigation moves between them and
    /// a submit on a card emits the vote. Once the reveal has started, further picks are ignored.
    /// </summary>
    [UxmlElement]
    public partial class MapVoteScreen : VisualElement
    {
        /// <summary>The root marker class.</summary>
        public const string CLASS_ROOT = "mapVoteScreen";
        /// <summary>The option cap.</summary>
        public const int MAX_OPTIONS = 4;
        /// <summary>The countdown bar's value range, so it meters in 0.1% steps.</summary>
        public const int BAR_STEPS = 1000;
        /// <summary>Full round-robin passes before the reveal lands.</summary>
        public const int REVEAL_LAPS = 2;

        // Translation keys.
        /// <summary>The seconds line. {seconds}</summary>
        public const string LBL_SECONDS = "gameMode.match.postMatch.vote.seconds";
        /// <summary>The player-count line. {in} of {total}</summary>
        public const string LBL_PLAYERS_IN = "gameMode.match.postMatch.vote.playersIn";
        /// <summary>Shown once the host's vote is in.</summary>
        public const string LBL_HOST_IN = "gameMode.match.postMatch.vote.hostIn";
        /// <summary>Shown while waiting for the host's vote.</summary>
        public const string LBL_WAITING_FOR_HOST = "gameMode.match.postMatch.vote.waitingForHost";
        /// <summary>Shown when the reveal has landed. {map}</summary>
        public const string LBL_NEXT_MAP = "gameMode.match.postMatch.vote.nextMap";

        readonly VisualElement cardRow;
        readonly StatsBar countdown;
        readonly Label secondsText;
        readonly Label playersIn;
        readonly Label hostState;
        readonly Label nextMap;
        readonly Button showScores;
        readonly Button backToLobby;

        /// <summary>The option cards.</summary>
        public IReadOnlyList<MapVoteCard> Cards => cards;
        /// <summary>The countdown bar.</summary>
        public StatsBar Countdown => countdown;
        /// <summary>The show-scores button.</summary>
        public Button ShowScoresButton => showScores;
        /// <summary>The host's back-to-lobby button.</summary>
        public Button BackToLobbyButton => backToLobby;

        /// <summary>
        /// Where a gamepad's first move lands by default: the first card. Before
        /// any cards exist it falls back to the show-scores button.
        /// </summary>
        public VisualElement DefaultFocus => cards.Count > 0 ? cards[0] : showScores.Q<UnityEngine.UIElements.Button>();

        /// <summary>
        /// True from the start of the reveal onwards. While set, card picks are ignored, so a
        /// gamepad submit or a fresh mouse click can't vote once the vote has been decided.
        /// </summary>
        public bool Revealing { get; private set; }

        /// <summary>The local player chose an option (card index). The screen forwards it upwards.</summary>
        public event Action<int> onVote;
        /// <summary>The show-scores button was pressed.</summary>
        public event Action onShowScores;
        /// <summary>The host's back-to-lobby button was pressed.</summary>
        public event Action onBackToLobby;

        /// <summary>
        /// The whole seconds last shown, or -1 before the first <see cref="SetCountdown"/>, so the
        /// number is rewritten only when it changes rather than every frame.
        /// </summary>
        public int Seconds { get; private set; } = -1;

        /// <summary>
        /// The order matches cardRow, so each card's Index equals its position in this list.
        /// </summary>
        readonly List<MapVoteCard> cards = new();

        public MapVoteScreen()
        {
            UnityEngine.Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/PostMatch/MapVoteScreen/MapVoteScreen").CloneTree(this);

            AddToClassList(CLASS_ROOT);
            cardRow = this.Q<VisualElement>(name: "Cards");
            countdown = this.Q<StatsBar>(name: "Countdown");
            secondsText = this.Q<Label>(name: "Seconds");
            playersIn = this.Q<Label>(name: "PlayersIn");
            hostState = this.Q<Label>(name: "HostState");
            nextMap = this.Q<Label>(name: "NextMap");
            showScores = this.Q<Button>(name: "ShowScores");
            backToLobby = this.Q<Button>(name: "BackToLobby");

            // The bar runs from 0 to 1000, and SetCountdown scales its fraction onto this range.
            countdown.MaxValue = BAR_STEPS;
            // Runtime strings: already translated in code.
            secondsText.TranslateLabel = false;
            playersIn.TranslateLabel = false;
            nextMap.TranslateLabel = false;
            nextMap.style.display = DisplayStyle.None;

            showScores.clicked += () => onShowScores?.Invoke();
            backToLobby.clicked += () => onBackToLobby?.Invoke();

            // Until the first frames arrive: a thirty-second window and "0 / 0". The bar
            // starts full and empties.
            SetCountdown(30, 1f);
            // Because Seconds starts at -1, the SetCountdown call above always writes the label.
            SetPlayersIn(0, 0);
            SetHostState(null);
        }

        /// <summary>
        /// Lays out one card per option, in order. Idempotent: a second call clears and starts
        /// again, and clears any reveal state, so re-opening the screen always starts fresh.
        /// </summary>
        public void SetOptions(IReadOnlyList<GameModeMap> _maps)
        {
            // Old cards are dropped together with their onSubmit subscriptions.
            cardRow.Clear();
            cards.Clear();
            // Resetting this flag lets card picks through again.
            Revealing = false;
            nextMap.style.display = DisplayStyle.None;

            // A null list gives no cards. Any options past MAX_OPTIONS are left out.
            int count = _maps == null ? 0 : Math.Min(MAX_OPTIONS, _maps.Count);
            for (int i = 0; i < count; i++)
            {
                // Option 0 is always the repeat and is badged as such.
                MapVoteCard card = new() { Index = i, Map = _maps[i], Repeat = i == 0 };
                // Each card's submit goes through OnCardSubmit, which applies the reveal gate.
                card.onSubmit += OnCardSubmit;
                cards.Add(card);
                cardRow.Add(card);
            }
        }

        /// <summary>
        /// Shows the per-option vote counts, and marks the card the local player's vote is on
        /// (-1 for none).
        /// </summary>
        public void SetVotes(int[] _perOption, int _localChoice)
        {
            for (int i = 0; i < cards.Count; i++)
            {
                // Missing counts show as 0, and extra entries are ignored.
                int count = _perOption != null && i < _perOption.Length ? _perOption[i] : 0;
                // A choice of -1, or any index outside the cards, marks no card as mine.
                cards[i].SetVotes(count, i == _localChoice);
            }
        }

        /// <summary>
        /// Draws one frame of the countdown: the meter's fill fraction and the whole seconds shown
        /// alongside it. The seconds label is only rewritten when the number changes.
        /// </summary>
        public void SetCountdown(int _seconds, float _fraction)
        {
            int seconds = Math.Max(0, _seconds);
            // For example, a fraction of 0.4237 becomes 424 of 1000. Values outside 0 to 1 are
            // clamped first.
            int bar = Mathf.RoundToInt(Mathf.Clamp01(_fraction) * BAR_STEPS);
            if (countdown.Current != bar)
            {
                countdown.Current = bar;
            }
            // Clear any inline fill colour so the stylesheet's colour applies.
            VisualElement fill = countdown.Q<VisualElement>(name: "Fill");
            // This reset runs on every call, not only when the bar value changes.
            fill.style.backgroundColor = StyleKeyword.Null;

            if (seconds == Seconds)
            {
                return;
            }
            Seconds = seconds;
            // If there is no translation, the key itself is passed as the fallback text.
            secondsText.LabelText = LabelManager.Translate(LBL_SECONDS, new Dictionary<string, string> { { "seconds", seconds.ToString(CultureInfo.InvariantCulture) } }, LBL_SECONDS);
        }

        /// <summary>The player-count line.</summary>
        public void SetPlayersIn(int _in, int _total)
        {
            playersIn.LabelText = LabelManager.Translate(LBL_PLAYERS_IN, new Dictionary<string, string> {
                { "in", Math.Max(0, _in).ToString(CultureInfo.InvariantCulture) },
                { "total", Math.Max(0, _total).ToString(CultureInfo.InvariantCulture) } }, LBL_PLAYERS_IN);
        }

        /// <summary>
        /// The host's state line. Pass <c>true</c> when the host's vote is in,
        /// <c>false</c> while still waiting for it, or <c>null</c> to hide it.
        /// </summary>
        public void SetHostState(bool? _hostIn)
        {
            if (!_hostIn.HasValue)
            {
                hostState.style.display = DisplayStyle.None;
                return;
            }
            hostState.style.display = DisplayStyle.Flex;
            // The keys are assigned as the label text. hostState is not among the labels whose
            // translation is switched off in the constructor.
            hostState.LabelText = _hostIn.Value ? LBL_HOST_IN : LBL_WAITING_FOR_HOST;
        }


        /// <summary>
        /// Draws one reveal frame: the card lit at <paramref name="_t01"/> of the reveal, and
        /// the winner's map named when it lands. Safe to call every frame the reveal runs.
        /// </summary>
        public void Reveal(int _winner, float _t01)
        {
            // This is set before the empty check, so picks are blocked even when there are no
            // cards.
            Revealing = true;
            if (cards.Count == 0)
            {
                return;
            }
            // An out-of-range winner is clamped onto a real card.
            int win = Mathf.Clamp(_winner, 0, cards.Count - 1);
            bool landed = _t01 >= 1f;
            int lit = RevealIndex(cards.Count, win, _t01);
            for (int i = 0; i < cards.Count; ++i)
            {
                // The winner class is applied only on the landing frame. Before that, just the lit
                // card is highlighted.
                cards[i].SetHighlight(i == lit, landed && i == win);
            }
            if (!landed)
            {
                nextMap.style.display = DisplayStyle.None;
                return;
            }
            // Name the winning map once the reveal has landed.
            string file = cards[win].Map?.name ?? "";
            string mapName = LabelManager.Translate(file, file);
            nextMap.LabelText = LabelManager.Translate(LBL_NEXT_MAP, new Dictionary<string, string> { { "map", mapName } }, LBL_NEXT_MAP);
            nextMap.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Which card is lit at <paramref name="_t01"/> of a reveal that will land on
        /// <paramref name="_winner"/>.
        /// </summary>
        public static int RevealIndex(int _optionCount, int _winner, float _t01)
        {
            // With 0 or 1 options there is nothing to cycle through, so this returns 0.
            if (_optionCount <= 1)
            {
                return 0;
            }
            int win = Math.Max(0, Math.Min(_optionCount - 1, _winner));
            float t01 = Mathf.Clamp01(_t01);
            // Ease-out across the reveal (it starts fast and slows onto the winner), then walk
            // option positions. The lit index runs through every card REVEAL_LAPS times before
            // it lands on the winner, no matter how many cards there are.
            float eased = 1f - (1f - t01) * (1f - t01);
            // For example, with 4 cards, winner 2 and 2 laps, burstStart is 10. At t 0.5 the eased
            // value is 0.75, giving position 7 and lit card 3. At t 1 the position is 10, which
            // lands on card 2.
            int burstStart = _optionCount * REVEAL_LAPS + win;
            // Min keeps float rounding from pushing the position past burstStart.
            int position = Math.Min(burstStart, Mathf.FloorToInt(eased * burstStart));
            // Hold the winner on the landing frame.
            if (t01 >= 1f)
            {
                // Landing on exactly burstStart makes the last frame land on the winner.
                position = burstStart;
            }
            // Since win is less than _optionCount, burstStart modulo the count always equals win.
            return position % _optionCount;
        }

        void OnCardSubmit(int _index)
        {
            // No voting on top of a decided reveal.
            if (Revealing)
            {
                // Every pick is dropped once Reveal has run, until SetOptions resets the flag.
                return;
            }
            // The screen knows nothing about the network.
            onVote?.Invoke(_index);
        }
    }
}
