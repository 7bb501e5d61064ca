/*
 * Shows match statistics with a countdown bar and two buttons after a match. The constructor
 * clones the screen's asset, looks up its named children, and turns button clicks into the
 * onBackToLobby and onChooseNextMap events. Callers then feed Render with stats groups and call
 * SetCountdown repeatedly to update the bar and the seconds text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI {
  [UxmlElement]
  public partial class PostMatchScoreScreen : VisualElement {
    public const string CLASS_ROOT = "postMatchScore";
    public const string LBL_NEXT_ROUND = "gameMode.match.postMatch.nextRoundIn";

    public event Action onBackToLobby;
    public event Action onChooseNextMap;

    /// <summary>
    /// Bar resolution: fractions are mapped onto 0 to 1000 integer steps.
    /// </summary>
    public const int BAR_STEPS = 1000;

    private readonly MatchStatsWindow stats;
    private readonly StatsBar countdown;
    private readonly Label countdownText;
    private readonly Button backToLobby;
    private readonly Button chooseNextMap;

    public MatchStatsWindow Stats => stats;
    public StatsBar Countdown => countdown;
    public Button BackToLobbyButton => backToLobby;
    public Button ChooseNextMapButton => chooseNextMap;
    public VisualElement DefaultFocus => chooseNextMap.Q<UnityEngine.UIElements.Button>();

    /// <summary>
    /// Starts at -1, which no clamped value can equal, so the first SetCountdown call always writes
    /// the text.
    /// </summary>
    public int Seconds { get; private set; } = -1;

    public PostMatchScoreScreen() {
      Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/PostMatch/PostMatchScoreScreen/PostMatchScoreScreen").CloneTree(this);
      AddToClassList(CLASS_ROOT);

      stats = this.Q<MatchStatsWindow>("Stats");
      countdown = this.Q<StatsBar>("Countdown");
      countdownText = this.Q<Label>("CountdownText");
      backToLobby = this.Q<Button>("BackToLobby");
      chooseNextMap = this.Q<Button>("ChooseNextMap");

      stats.Closable = false;
      stats.ShowWindow = true;
      UnityEngine.UIElements.Label _footerHint = stats.Q<UnityEngine.UIElements.Label>("FooterHint");
      if (_footerHint != null) _footerHint.style.display = DisplayStyle.None;

      countdown.MaxValue = BAR_STEPS;
      countdownText.TranslateLabel = false;

      // Handlers invoke the events null-conditionally, so clicks with no subscribers do nothing.
      backToLobby.clicked += () => onBackToLobby?.Invoke();
      chooseNextMap.clicked += () => onChooseNextMap?.Invoke();

      // Leaves the bar full and Seconds at 30 right after construction.
      SetCountdown(30, 1f);
    }

    public void Render(MatchStatsKind _kind, List<MatchStatsGroup> _groups) => stats.Render(_kind, _groups);

    public void SetCountdown(int _seconds, float _fraction) {
      int _steps = Math.Max(0, _seconds);
      // A fraction of 0.4567 becomes 457 steps; values outside 0–1 are clamped first.
      int _fill = Mathf.RoundToInt(Mathf.Clamp01(_fraction) * BAR_STEPS);
      if (countdown.Current != _fill) countdown.Current = _fill;
      // Clears any inline background colour on the fill, so the stylesheet colour applies each
      // update.
      countdown.Q<VisualElement>("Fill").style.backgroundColor = StyleKeyword.Null;

      // The text is translated again only when the whole-second value changes, not on every bar
      // update.
      if (_steps == Seconds) return;
      Seconds = _steps;
      countdownText.LabelText = LabelManager.Translate(LBL_NEXT_ROUND, new Dictionary<string, string> {
        {"seconds", _steps.ToString(CultureInfo.InvariantCulture)}
      }, LBL_NEXT_ROUND);
    }
  }
}
