using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
	/// <summary>
	/// The queue wait: a title, a one-line summary, a dot row and a clock.
	/// One screen drives all three states of the queue, so the layout never shifts when
	/// the screen changes state; each line keeps its own place and sits empty until its
	/// turn comes.
	///
	/// Where the wait is not known the line says so rather than printing a number.
	/// </summary>
	[UxmlElement]
	public partial class SearchScreen : VisualElement
	{
		public const string DIAMOND = "searchScreen_diamond";
		public const string DIAMOND_FOUND = "searchScreen_diamond--found";
		public const int MAX_DIAMONDS = 8;

		public const string STATE_QUEUED = "searchScreen--queued";
		public const string STATE_FOUND = "searchScreen--found";
		public const string STATE_FAILED = "searchScreen--failed";

		public const string RULE = "searchScreen_rule";
		public const string MAP = "searchScreen_map";
		public const string MAP_THUMB = "searchScreen_mapThumb";
		public const string MAP_NAME = "searchScreen_mapName";
		public const string MAPS_MANY = "searchScreen_maps--many";
		/// <summary>With more maps than this, the map strip switches to its many-maps layout.</summary>
		public const int MANY_MAPS = 4;
		public const string WINDOW_SINGLE = "searchScreen_window--single";

		/// <summary>How often the screen is repainted.</summary>
		private const long PUMP_MS = 250;
		private const long FOCUS_RETRY_MS = 16;
		/// <summary>In case the dialogue's cross-fade is still running when this opens.</summary>
		private const int FOCUS_TRIES = 10;

		/// <summary>The header of the window.</summary>
		private readonly WindowTitle title;
		/// <summary>The window around the panels, laid one panel wide on the failure, where
		/// there is nothing on the right.</summary>
		private readonly VisualElement window;
		/// <summary>Each of these holds the queue line in its state's place — one is shown
		/// and the other emptied, whichever carries it.</summary>
		private readonly Label queueLine;
		private readonly Label failedQueueLine;
		/// <summary>The row the clock sits in — hidden on the failure.</summary>
		private readonly VisualElement clockRow;
		private readonly VisualElement divider;
		private readonly VisualElement rightHalf;
		private readonly VisualElement rules;
		private readonly VisualElement maps;
		/// <summary>The maps scroll — hidden when there are no maps to show.</summary>
		private readonly ScrollView mapsScroll;
		private readonly Spinner spinner;
		private readonly UnityEngine.UIElements.Label clock;
		private readonly Label joiningLine, statusLine;
		private readonly VisualElement foundRow, diamonds;
		private readonly Label foundLine;
		private readonly Label estimateLine, hintLine;
		private readonly Button cancel, lobby, searchAgain;

		private MatchmakingClient client;
		private IVisualElementScheduledItem pump;
		private IVisualElementScheduledItem focusing;
		/// <summary>The state last shown, so focus is set only on the way into a state, not
		/// on every repaint.</summary>
		private MatchmakingState? shownState;
		/// <summary>What the detail block last showed for, so it is only rebuilt when that
		/// changes — the pump re-renders every 250ms.</summary>
		private string rightShownFor;
		/// <summary>When the wait was last reported, so the backend is ticked at most every
		/// 1.5 seconds although the screen repaints more often.</summary>
		private double lastTickAt = double.NegativeInfinity;

		/// <summary>Whether this screen is the one showing.</summary>
		public bool IsOpen { get; private set; }
		/// <summary>key: wire key of the window's header.</summary>
		public string TitleKey { get; private set; }
		/// <summary>key:values: the play line ("<ruleset> \u00b7 <mode>") while queued, matched or failed</summary>
		public UiLine Queue { get; private set; }
		/// <summary>key: what the finder is doing, or why it failed</summary>
		public UiLine Status { get; private set; }
		/// <summary>key: an extra note under the status</summary>
		public UiLine Hint { get; private set; }
		/// <summary>The elapsed clock, "M:SS" — shown only while queued</summary>
		public string ClockText { get; private set; } = "";

		/// <summary>key:values: how many of the players needed have been found</summary>
		public UiLine Found { get; private set; }
		/// <summary>key:values: the estimated wait, or a note that it is not known; empty once the queue is over</summary>
		public UiLine Estimate { get; private set; }

		/// <summary>What the right half last showed, as key — value pairs in the order written.</summary>
		private readonly List<KeyValuePair<string, string>> rulesShown = new List<KeyValuePair<string, string>>();
		private readonly List<string> mapsShown = new List<string>();

		/// <summary>The rules written to the right half, for a caller and its test to read.</summary>
		public IReadOnlyList<KeyValuePair<string, string>> RulesShown => rulesShown;
		/// <summary>The maps written to the right half, in the order written.</summary>
		public IReadOnlyList<string> MapsShown => mapsShown;

		/// <summary>Whether the dialog is showing its FAILED panel alone, on one width.</summary>
		public bool IsSingleColumn => IsOpen && ClassListContains(STATE_FAILED);

		public Button CancelButton => cancel;
		public Button LobbyButton => lobby;
		public Button SearchAgainButton => searchAgain;

		/// <summary>Where the dialogue puts the cursor: Cancel while searching; on the failure,
		/// Search Again when it can run, otherwise Lobby.</summary>
		public VisualElement DefaultFocus
		{
			get
			{
				// Cancel is the default in every state other than Failed; in Failed, a join still
				// pending sends the cursor to Lobby.
				return (client == null || client.State != MatchmakingState.Failed ? (VisualElement)cancel
					: !client.JoinPending && CanSearchAgain(client.Last) ? searchAgain : lobby).Q<UnityEngine.UIElements.Button>();
			}
		}

		/// <summary>Raised when the screen has gone, so the dialogue can come out with it —
		/// Cancel, Lobby, or the ticket ending on its own.</summary>
		public event Action onClosed;

		/// <summary>Raised when the matchmaker's session was lost, so the host can report it
		/// to the player rather than letting the dialogue simply come out.</summary>
		public event Action onSessionLost;
		/// <summary>Raised when the screen comes up or goes, for the parent to show or hide it.</summary>
		public event Action<bool> openChanged;

		public SearchScreen()
		{
			VisualTreeAsset asset = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Matchmaking/SearchScreen/SearchScreen");
			asset.CloneTree(this);
			AddToClassList("searchScreen");

			title = this.Q<WindowTitle>("SearchTitle");
			window = this.Q<VisualElement>("SearchWindow");
			queueLine = this.Q<Label>("QueueLine");
			failedQueueLine = this.Q<Label>("FailedQueueLine");
			clockRow = this.Q<VisualElement>("ClockRow");
			divider = this.Q<VisualElement>("SearchDivider");
			rightHalf = this.Q<VisualElement>("RightHalf");
			rules = this.Q<VisualElement>("Rules");
			maps = this.Q<VisualElement>("Maps");
			mapsScroll = this.Q<ScrollView>("MapsScroll");
			spinner = this.Q<Spinner>("Spinner");
			clock = this.Q<UnityEngine.UIElements.Label>("Clock");
			joiningLine = this.Q<Label>("JoiningLine");
			statusLine = this.Q<Label>("StatusLine");
			foundRow = this.Q<VisualElement>("FoundRow");
			diamonds = this.Q<VisualElement>("Diamonds");
			foundLine = this.Q<Label>("FoundLine");
			estimateLine = this.Q<Label>("EstimateLine");
			hintLine = this.Q<Label>("HintLine");
			cancel = this.Q<Button>("Cancel");
			lobby = this.Q<Button>("Lobby");
			searchAgain = this.Q<Button>("SearchAgain");

			cancel.clicked += () => TaskObserver.Observe(Cancel(), "MatchmakingCancel");
			lobby.clicked += Lobby;
			searchAgain.clicked += () => TaskObserver.Observe(SearchAgain(), "MatchmakingSearchAgain");

			RegisterCallback<NavigationCancelEvent>(OnNavigationCancel);
			// Leaving the panel stops the pump and the focus retries, so neither runs on a
			// detached element.
			RegisterCallback<DetachFromPanelEvent>(_ => StopPump());

			// Hidden until the first Render, so an unbound screen never shows empty lines.
			style.display = DisplayStyle.None;
		}

		public void Bind(MatchmakingClient _client)
		{
			client = _client;
			shownState = null;
			rightShownFor = null;
			lastTickAt = double.NegativeInfinity;
			// Stopping first means a second Bind never leaves two pumps repainting.
			StopPump();
			if (client != null)
			{
				pump = schedule.Execute(Pump).Every(PUMP_MS);
			}
			Render();
		}

		public void Unbind()
		{
			StopPump();
			client = null;
			// Unbind closes without raising onClosed; the caller unbinding already knows.
			Hide(false);
		}

		public void Render()
		{
			if (client == null || client.State == MatchmakingState.Idle || client.State == MatchmakingState.Cancelled)
			{
				// Inactive or cancelled closes the screen and raises onClosed, but only if it was
				// open.
				Hide(true);
				return;
			}

			// The session was lost: leave the screen and report it, rather than closing
			// the dialogue without a word.
			if (client.State == MatchmakingState.Failed && client.SessionLost)
			{
				// The client is dropped before Hide, so a pump tick already queued returns early
				// instead of reporting the loss a second time.
				StopPump();
				client = null;
				Hide(false);
				onSessionLost?.Invoke();
				return;
			}

			MatchmakingState state = client.State;
			QueueChoice last = client.Last;
			bool queued = state == MatchmakingState.Queued;
			bool failed = state == MatchmakingState.Failed;
			// Every state other than Queued and Failed is treated as the match being found,
			// Joining included; Inactive and Cancelled have already left above.
			bool found = !queued && !failed;

			if (queued)
			{
				TitleKey = "general.matchmaking.searchingTitle";
				Status = new UiLine("general.matchmaking.searching", null);
				// The playlists were not served to this client, so it needs updating.
				Hint = new UiLine(MatchmakingLobby.Playlists?.served == false ? "general.matchmaking.updateRequired" : null, null);
				Estimate = client.WaitSeconds.HasValue
					? new UiLine("general.matchmaking.estimate", new Dictionary<string, string> { ["time"] = FormatClock(Math.Round(client.WaitSeconds.Value)) })
					: new UiLine("general.matchmaking.noEstimate", null);
				Queue = PairValues(last.ruleset, last.mode);
			}
			else if (found)
			{
				Assigned assignment = client.Assignment;
				TitleKey = "general.matchmaking.matchFound";
				Status = new UiLine("general.matchmaking.joining", null);
				Hint = new UiLine("general.matchmaking.joiningHint", null);
				Estimate = new UiLine(null, null);
				string ruleset = assignment?.ruleset ?? last.ruleset;
				string mode = assignment?.mode ?? last.mode;
				Queue = PairValues(ruleset, mode);
			}
			else
			{
				// Noted once, on the way into the failure, not on every repaint.
				if (shownState != state)
				{
					MatchmakingLobby.NoteRefusal(client.FailureCode);
				}
				// A found match that could not be joined has its own copy rather than the
				// search's — which also covers a ticket that was lost.
				bool joinFailed = client.FailureCode == "MATCHMAKING_TICKET_LOST" || client.FailureCode == "MATCHMAKING_JOIN_FAILED";
				TitleKey = joinFailed ? "general.matchmaking.joinFailedTitle" : "general.matchmaking.searchFailedTitle";
				Status = new UiLine(joinFailed ? "general.matchmaking.joinFailed" : MatchmakingLabels.KeyFor(client.FailureCode) ?? "general.matchmaking.error.failed", null);
				Hint = new UiLine(joinFailed ? "general.matchmaking.joinFailedHint" : null, null);
				Estimate = new UiLine(null, null);
				// The map is only known once a match has been found; it takes the third place
				// on the queue line when known, otherwise the region does.
				string failedMap = client.Assignment != null ? MatchmakingLobby.MapText(client.Assignment.map) : "";
				Queue = QueueValues(last.ruleset, last.mode, string.IsNullOrEmpty(failedMap) ? MatchmakingLobby.RegionText(last.region) : failedMap);
			}

			// How many of the players needed have been found — the dots show the same.
			int needed = client.Needed;
			// The count is clamped to needed, so a client reporting more players than are needed
			// reads, for example, "6 / 6" rather than "7 / 6".
			Found = failed || needed <= 0
				? new UiLine(null, null)
				: new UiLine("general.matchmaking.found", new Dictionary<string, string> { ["found"] = Math.Min(client.Found, needed).ToString(CultureInfo.InvariantCulture), ["needed"] = needed.ToString(CultureInfo.InvariantCulture) });

			ClockText = queued ? FormatClock(client.SearchSeconds) : "";

			title.LabelText = TitleKey;
			EnableInClassList(STATE_QUEUED, queued);
			EnableInClassList(STATE_FOUND, found);
			EnableInClassList(STATE_FAILED, failed);
			// The FAILED panel carries no right half, so it is spread the full width.
			window?.EnableInClassList(WINDOW_SINGLE, failed);

			Label queueTarget = failed ? failedQueueLine : queueLine;
			Show(queueTarget, Queue);
			// The other one empty, so toggling the class between a queued or matched
			// header and a failed one cannot leave it stale.
			Show(failed ? queueLine : failedQueueLine, new UiLine(null, null));
			// Written after Show, so the header's text replaces what Show set on the shown line.
			if (Queue.key != null) queueTarget.SetText(UiText.FromServer(MatchmakingLobby.Text(Queue.key, Queue.values)));

			// The FAILED panel has no right half and no clock.
			SetDisplay(divider, !failed);
			SetDisplay(rightHalf, !failed);
			SetDisplay(clockRow, !failed);
			{
				RenderRight(queued, found ? client.Assignment?.map : null, last);
				Show(statusLine, found ? new UiLine(null, null) : Status);
				// Once a match is found the status moves to the joining line.
				Show(joiningLine, found ? Status : new UiLine(null, null));
				Show(hintLine, Hint);
				Show(estimateLine, Estimate);
				Show(foundLine, Found);
				SetDisplay(foundRow, Found.key != null);
				// Passing zero when the found line is hidden removes every dot, so none are left
				// over from an earlier state.
				RenderDiamonds(Found.key != null ? needed : 0, client.Found);
				clock.text = ClockText;
				SetDisplay(clock, queued);
				SetDisplay(spinner, !failed);
				// Hidden like every other detail above — left turning, it would sit over
				// the failure panel.
				if (failed) spinner.Stop();
				else if (panel != null) spinner.Start();

				SetDisplay(cancel, queued);
				cancel.SetEnabled(queued);
				SetDisplay(lobby, failed);
				// Only while the mode that was being found is known to exist, and held
				// while a join is still pending.
				SetDisplay(searchAgain, failed && CanSearchAgain(last));
				// Enabled from JoinPending alone; whether the button shows at all is decided by
				// the line before.
				searchAgain.SetEnabled(!client.JoinPending);

				bool arriving = !IsOpen;
				IsOpen = true;
				style.display = DisplayStyle.Flex;
				if (arriving)
				{
					openChanged?.Invoke(true);
				}

				// Only on arrival and on a change of state; restealing focus on every
				// repaint would fight the player.
				if (!arriving && shownState == state)
				{
					return;
				}
				FocusOn(DefaultFocus);
			}

			// Reached only on the first paint, a change of state or a failure; the early return
			// above skips it on an ordinary repaint, where the state is already recorded.
			shownState = state;
		}

		/// <summary>
		/// Leave the queue. The screen is repainted once the cancel has completed, unless
		/// another client was bound in the meantime.
		/// </summary>
		public async Task Cancel()
		{
			if (client == null || client.State != MatchmakingState.Queued)
			{
				return;
			}

			// Captured locally, so Bind running in the meantime cannot retarget what is
			// being awaited, and a newly bound client is not repainted for the old one.
			var current = client;
			await current.Cancel();
			// Cancel can complete after Unbind, Lobby or another Bind; repainting then would show
			// the old client's state on a screen that has moved on.
			if (!ReferenceEquals(current, client))
			{
				return;
			}

			Render();
		}

		/// <summary>Start the same search again from the one that just failed.</summary>
		public async Task SearchAgain()
		{
			if (client == null || client.IsSearching || client.JoinPending || !CanSearchAgain(client.Last))
			{
				return;
			}

			// Captured locally — see Cancel for why.
			MatchmakingClient current = client;
			// The search is started before the first Render so that the screen already shows the
			// new state while the start is still being awaited.
			Task search = current.Start(current.Last);
			// So the next pump ticks the backend straight away.
			lastTickAt = double.NegativeInfinity;
			Render();

			await search;
			if (!ReferenceEquals(current, client))
			{
				return;
			}

			Render();
		}

		/// <summary>Whether the search that just failed has a ruleset the queue still knows and
		/// a mode, so searching again would not open on nothing.</summary>
		public static bool CanSearchAgain(QueueChoice _choice)
		{
			return MatchmakingLobby.RulesetOf(_choice.ruleset).HasValue && !String.IsNullOrEmpty(_choice.mode);
		}

		/// <summary>Minutes and seconds, counted up from zero as "M:SS". Fractions are floored;
		/// negative, NaN and infinite values read as zero.</summary>
		public static string FormatClock(double _seconds)
		{
			// The floor comes before the division: 125.9 seconds gives 125, which reads "2:05".
			// NaN fails the "> 0" test already, and the infinity check keeps the cast to int in
			// range.
			int total = _seconds > 0 && !Double.IsNaN(_seconds) && !Double.IsInfinity(_seconds) ? (int)Math.Floor(_seconds) : 0;
			// Minutes are not padded and have no upper limit, so an hour and a quarter reads
			// "75:00".
			return (total / 60).ToString(CultureInfo.InvariantCulture) + ":" + (total % 60).ToString("00", CultureInfo.InvariantCulture);
		}

		private static UiLine PairValues(string _ruleset, string _mode)
		{
			return new UiLine("general.matchmaking.queuePair", new Dictionary<string, string>
			{
				{ "ruleset", MatchmakingLobby.RulesetText(_ruleset) },
				{ "mode", MatchmakingLobby.ModeText(_mode) },
			});
		}

		private static UiLine QueueValues(string _ruleset, string _mode, string _third)
		{
			return new UiLine("general.matchmaking.queueLine", new Dictionary<string, string>
			{
				{ "ruleset", MatchmakingLobby.RulesetText(_ruleset) },
				{ "mode", MatchmakingLobby.ModeText(_mode) },
				{ "region", _third ?? "" },
			});
		}

		/// <summary>The rules and maps of the queue while searching, or the chosen map once a
		/// match is found. Rebuilt only when what it shows for changes.</summary>
		private void RenderRight(bool _queued, string _chosenMap, QueueChoice _last)
		{
			string shownFor = (_queued ? "q" : "f") + "|" + _last.ruleset + "|" + _last.mode + "|" + _last.region + "|" + _chosenMap + "|" + MatchmakingLobby.Version.ToString(CultureInfo.InvariantCulture);
			// The key covers every input the block draws on, playlist version included, so a new
			// playlist served mid-search rebuilds the rules and maps even though the queue choice
			// is unchanged.
			if (shownFor == rightShownFor)
			{
				return;
			}

			rightShownFor = shownFor;
			rulesShown.Clear();
			mapsShown.Clear();
			rules.Clear();
			maps.Clear();
			maps.EnableInClassList("searchScreen_maps--chosen", !_queued);

			if (_queued)
			{
				MatchRulesetType? ruleset = MatchmakingLobby.RulesetOf(_last.ruleset);
				SearchQueueInfo info = SearchQueueInfo.For(ruleset.HasValue ? MatchmakingLobby.PlaylistFor(ruleset.Value) : null, _last.mode);

				List<string> modes = new List<string>();
				if (info.Known)
				{
					foreach (string mode in info.Modes)
					{
						modes.Add(MatchmakingLobby.ModeText(mode));
					}
				}
				else if (!string.IsNullOrEmpty(_last.mode) && _last.mode != "any")
				{
					modes.Add(MatchmakingLobby.ModeText(_last.mode));
				}
				if (modes.Count > 0)
				{
					AddRule("general.matchmaking.rules.modes", string.Join(", ", modes));
				}

				string players = SearchQueueInfo.RangeText(info.MinPlayers, info.MaxPlayers);
				if (players.Length > 0)
				{
					AddRule("general.matchmaking.rules.players", players);
				}

				string minutes = SearchQueueInfo.RangeText(info.MinMinutes, info.MaxMinutes);
				if (minutes.Length > 0)
				{
					AddRule("general.matchmaking.rules.length", MatchmakingLobby.Text("general.matchmaking.rules.minutes", new Dictionary<string, string> { { "minutes", minutes } }));
				}

				string region = MatchmakingLobby.RegionText(_last.region);
				if (region.Length > 0)
				{
					AddRule("general.matchmaking.rules.region", region);
				}

				foreach (string map in info.Maps)
				{
					AddMap(map, false);
				}
			}
			else if (!string.IsNullOrEmpty(_chosenMap))
			{
				AddMap(_chosenMap, true);
			}

			SetDisplay(rules, rulesShown.Count > 0);
			// The many-maps layout applies only while searching; a found match shows one chosen
			// map.
			maps.EnableInClassList(MAPS_MANY, _queued && mapsShown.Count > MANY_MAPS);
			SetDisplay(maps, mapsShown.Count > 0);
			SetDisplay(mapsScroll, mapsShown.Count > 0);
		}

		private void AddRule(string _key, string _value)
		{
			rulesShown.Add(new KeyValuePair<string, string>(_key, _value));

			// The name takes the last part of the key, so "general.matchmaking.rules.modes" gives
			// "Rule_modes".
			VisualElement rule = new VisualElement { name = "Rule_" + _key.Substring(_key.LastIndexOf('.') + 1), pickingMode = PickingMode.Ignore };
			rule.AddToClassList(RULE);

			UnityEngine.UIElements.Label ruleName = new UnityEngine.UIElements.Label(MatchmakingLobby.Text(_key, null).ToUpperInvariant()) { pickingMode = PickingMode.Ignore };
			ruleName.AddToClassList("searchScreen_ruleName");
			rule.Add(ruleName);

			// Rich text is turned off because the value comes from queue data and is shown exactly
			// as it stands.
			UnityEngine.UIElements.Label ruleValue = new UnityEngine.UIElements.Label(_value) { pickingMode = PickingMode.Ignore, enableRichText = false };
			ruleValue.AddToClassList("searchScreen_ruleValue");
			rule.Add(ruleValue);

			rules.Add(rule);
		}

		private void AddMap(string _map, bool _chosen)
		{
			mapsShown.Add(_map);

			VisualElement map = new VisualElement { name = "Map_" + _map, pickingMode = PickingMode.Ignore };
			map.AddToClassList(MAP);
			map.EnableInClassList("searchScreen_map--chosen", _chosen);

			VisualElement thumb = new VisualElement { pickingMode = PickingMode.Ignore };
			thumb.AddToClassList(MAP_THUMB);
			Texture2D preview = MatchmakingLobby.MapPreview(_map);
			if (preview != null)
			{
				thumb.style.backgroundImage = new StyleBackground(preview);
			}
			map.Add(thumb);

			// An unknown map shows its raw id; a null name becomes empty so that ToUpperInvariant
			// does not throw.
			string mapName = (MatchmakingLobby.MapKnown(_map) ? MatchmakingLobby.MapText(_map) : _map) ?? "";
			UnityEngine.UIElements.Label nameLabel = new UnityEngine.UIElements.Label(mapName.ToUpperInvariant()) { pickingMode = PickingMode.Ignore, enableRichText = false };
			nameLabel.AddToClassList(MAP_NAME);
			map.Add(nameLabel);

			maps.Add(map);
		}

		private void Pump()
		{
			if (client == null)
			{
				return;
			}

			// Reported to the backend at most every 1.5 seconds, not every repaint. A failed
			// tick is answered by the next one, so nothing is waited on here.
			double now = Time.realtimeSinceStartupAsDouble;
			// Only Queued and Joining are ticked; a failed or cancelled ticket has nothing left to
			// report, and Render closes the screen for the latter.
			if ((client.State == MatchmakingState.Queued || client.State == MatchmakingState.Joining) && now - lastTickAt >= 1.5)
			{
				lastTickAt = now;
				TaskObserver.Observe(client.Tick(), "MatchmakingTick");
			}
			Render();
		}

		private void StopPump()
		{
			pump?.Pause();
			pump = null;
			focusing?.Pause();
			focusing = null;
			spinner?.Stop();
		}

		public void Lobby()
		{
			StopPump();
			client = null;
			Hide(true);
		}

		private void Hide(bool _raise)
		{
			bool wasOpen = IsOpen;
			IsOpen = false;
			shownState = null;
			rightShownFor = null;
			style.display = DisplayStyle.None;
			focusing?.Pause();
			focusing = null;
			spinner?.Stop();

			if (wasOpen)
			{
				openChanged?.Invoke(false);
			}
			// onClosed comes after openChanged(false), so a handler for either sees the screen
			// already hidden.
			if (_raise && wasOpen)
			{
				onClosed?.Invoke();
			}
		}

		private void RenderDiamonds(int _needed, int _found)
		{
			// Capped at MAX_DIAMONDS: a queue needing 12 shows 8 dots, while the line above still
			// reads out of 12.
			int cap = Math.Min(MAX_DIAMONDS, Math.Max(0, _needed));
			// Rebuilt only when the count changes; otherwise the dots are kept and only their
			// found class is set again.
			if (diamonds.childCount != cap)
			{
				diamonds.Clear();
				for (int i = 0; i < cap; i++)
				{
					VisualElement diamond = new VisualElement { pickingMode = PickingMode.Ignore };
					diamond.AddToClassList(DIAMOND);
					diamonds.Add(diamond);
				}
			}

			// A negative found count lights no dots, and one above the cap lights all of them.
			int found = Math.Min(cap, Math.Max(0, _found));
			for (int i = 0; i < cap; i++)
			{
				diamonds[i].EnableInClassList(DIAMOND_FOUND, i < found);
			}
		}

		private static void Show(Label _label, UiLine _line)
		{
			bool shown = _line.key != null;
			_label.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
			if (!shown)
			{
				return;
			}
			_label.TranslateLabel = false;
			_label.LabelText = MatchmakingLobby.Text(_line.key, _line.values);
		}

		private static void SetDisplay(VisualElement _e, bool _show)
		{
			_e.style.display = _show ? DisplayStyle.Flex : DisplayStyle.None;
		}

		/// <summary>
		/// Escape on the queue, the way out. Stopped here so the panel does not also
		/// navigate back a screen.
		/// </summary>
		private void OnNavigationCancel(NavigationCancelEvent _event)
		{
			if (!IsOpen)
			{
				return;
			}
			Escape();
			// Stopped even when Escape does nothing, such as while joining, so Escape never goes
			// back a screen under an open queue.
			_event.StopPropagation();
		}

		/// <summary>Cancel the queue, or give up on a queue that failed, and come out either way.</summary>
		public void Escape()
		{
			if (client == null)
			{
				return;
			}
			if (client.State == MatchmakingState.Queued)
			{
				TaskObserver.Observe(Cancel(), "MatchmakingCancel");
			}
			else if (client.State == MatchmakingState.Failed)
			{
				Lobby();
			}
		}

		/// <summary>
		/// Put the cursor on a button, retrying for a few frames in case the dialogue's
		/// cross-fade is still running when this opens. Stops the moment it is there.
		/// Without a target, or off a panel, nothing is focused.
		/// </summary>
		private void FocusOn(VisualElement _target)
		{
			focusing?.Pause();
			focusing = null;
			if (_target == null || panel == null)
			{
				return;
			}

			VisualElement target = _target;
			int tries = 0;
			focusing = schedule
				.Execute(() => { tries++; if (target.canGrabFocus) { target.Focus(); } })
				.Every(FOCUS_RETRY_MS)
				.Until(() => tries >= FOCUS_TRIES || target.focusController?.focusedElement == target);
		}
	}
}
