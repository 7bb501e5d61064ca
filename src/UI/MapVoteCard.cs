using System;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// One option card on the map-pick screen: the map (a <see cref="MapInfo"/>), a repeat badge,
    /// a vote-pip row, and the two highlight states the reveal uses.
    /// The local player chooses it by clicking it (or, via gamepad, submitting while it's focused).
    /// </summary>
    [UxmlElement]
    public partial class MapVoteCard : VisualElement
    {
        /// <summary>The root marker class for this card.</summary>
        public const string CLASS_ROOT = "mapVoteCard";
        /// <summary>The local player's pick.</summary>
        public const string CLASS_MINE = "mapVoteCard_mine";
        /// <summary>This slot is lit at the current reveal frame.</summary>
        public const string CLASS_HIGHLIGHT = "mapVoteCard_highlight";
        /// <summary>The lit slot is the winner AND the reveal has finished.</summary>
        public const string CLASS_WINNER = "mapVoteCard_winner";
        /// <summary>One pip per vote.</summary>
        public const string CLASS_PIP = "mapVoteCard_pip";

        readonly MapInfo info;
        readonly VisualElement badge;
        readonly VisualElement pips;
        /// <summary>
        /// This backing field is read and written only through Repeat, which also keeps the badge
        /// in sync.
        /// </summary>
        bool repeat;

        /// <summary>Which option this card stands for. Emitted by <see cref="onSubmit"/>.</summary>
        public int Index { get; set; }

        /// <summary>
        /// The map on the card.
        /// </summary>
        public GameModeMap Map
        {
            get => info.Map;
            set => info.Map = value;
        }

        /// <summary>Repeat badge: "you just played this". There's no rule against voting it again.</summary>
        public bool Repeat
        {
            get => repeat;
            set
            {
                repeat = value;
                // The badge is taken out of the layout, not just made invisible, when there is no
                // repeat.
                badge.style.display = repeat ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>How many votes the pip row shows.</summary>
        public int Votes => pips.childCount;

        /// <summary>True if the local player's vote is on this card.</summary>
        public bool Mine => ClassListContains(CLASS_MINE);

        /// <summary>True if the reveal is currently lit on this card.</summary>
        public bool Highlighted => ClassListContains(CLASS_HIGHLIGHT);

        /// <summary>The map-info element.</summary>
        public MapInfo Info => info;

        /// <summary>The repeat badge.</summary>
        public VisualElement Badge => badge;

        /// <summary>The vote-pip row.</summary>
        public VisualElement Pips => pips;

        /// <summary>
        /// The player chose this option (a click, or a gamepad submit). Takes the option index.
        /// The screen sends the vote, so the card knows nothing about the network.
        /// </summary>
        public event Action<int> onSubmit;

        public MapVoteCard()
        {
            UnityEngine.Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/PostMatch/MapVoteScreen/MapVoteCard").CloneTree(this);

            AddToClassList(CLASS_ROOT);
            info = this.Q<MapInfo>(name: "Info");
            badge = this.Q<VisualElement>(name: "Badge");
            pips = this.Q<VisualElement>(name: "Pips");

            focusable = true;
            tabIndex = 0;
            // This runs through the setter, so the badge must already have been queried above.
            Repeat = false;

            // Clicking the map info casts a vote, the same as a gamepad submit.
            info.onClick += _map => Submit();

            // A gamepad's submit (while the card is focused) votes this card.
            RegisterCallback<NavigationSubmitEvent>(OnNavigationSubmit);

            // Focus lands on the card the moment anyone presses it, so a stray submit after a
            // click goes to the same card.
            RegisterCallback<PointerDownEvent>(_evt => this.Focus(), TrickleDown.TrickleDown);
        }

        /// <summary>
        /// Shows <paramref name="_count"/> votes as that many pips, and whether they're the local
        /// player's. Sets the count idempotently - never accumulates, so a repeated call
        /// can't pile pips up on top of the last ones.
        /// </summary>
        public void SetVotes(int _count, bool _mine)
        {
            // A negative count is treated as 0.
            int count = Math.Max(0, _count);
            // For example, going from 5 pips to 2 removes 3 pips from the end, and going from 2 to
            // 5 adds 3.
            while (pips.childCount > count)
            {
                pips.RemoveAt(pips.childCount - 1);
            }
            while (pips.childCount < count)
            {
                // Pips ignore picking, so they never catch pointer input meant for the card.
                VisualElement pip = new() { pickingMode = PickingMode.Ignore };
                pip.AddToClassList(CLASS_PIP);
                pips.Add(pip);
            }
            // The mine class is set independently of the count, so a card can be marked mine while
            // showing 0 pips.
            EnableInClassList(CLASS_MINE, _mine);
        }

        /// <summary>Lit for one frame of the reveal; the winner stays lit once it has landed.</summary>
        public void SetHighlight(bool _on, bool _winner)
        {
            EnableInClassList(CLASS_HIGHLIGHT, _on);
            // The winner flag is set separately from the highlight, so the caller must pass both.
            EnableInClassList(CLASS_WINNER, _winner);
        }

        void Submit()
        {
            onSubmit?.Invoke(Index);
        }

        void OnNavigationSubmit(NavigationSubmitEvent _evt)
        {
            Submit();
            // Stop propagation so no parent also handles this submit.
            _evt.StopPropagation();
        }
    }
}
