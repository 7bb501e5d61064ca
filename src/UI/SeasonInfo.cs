/*
 * Shows one season's details in a window over the current screen, loading them asynchronously
 * through the Fetch delegate. Show records the id and starts Load. Load bumps an epoch counter,
 * renders the loading state and awaits Fetch, then drops the answer if the epoch moved or the
 * window closed in the meantime. Otherwise it builds a SeasonInfoModel and renders either Shown or
 * Unavailable. Render toggles the three sections, rebuilds the regions, modes and log lists from
 * the model on every call, and then puts focus back where it belongs. The retry button leads back
 * into Load, and the window's close button leads into Close.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI {
	/// <summary>
	/// A season's details in a window that opens over the current screen. "general.seasonInfo".
	/// Presentation only: the season is read through Fetch by the id it was shown with.
	/// </summary>
	[UxmlElement]
	public partial class SeasonInfo : VisualElement {
		public const string MODE = "seasonInfo_mode";
		public const string REGION = "seasonInfo_region";
		public const string LOG_ROW = "seasonInfo_logRow";

		/// <summary>
		/// Must be set before Show; Load calls it without a null check, so an unset delegate throws
		/// inside the try block, is logged, and leaves the window Unavailable.
		/// </summary>
		public Func<string, Awaitable<ApiResult<SeasonDetailData>>> Fetch { get; set; }
		/// <summary>
		/// Current time in Unix seconds, read once per successful load and used only to choose the
		/// phase key in SeasonInfoModel.From.
		/// </summary>
		public Func<double> Now { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

		public SeasonInfoState State { get; private set; }
		/// <summary>
		/// True in Loading, Unavailable and Shown alike, so Retry and Close act in any of those
		/// states.
		/// </summary>
		public bool IsOpen => State != SeasonInfoState.Closed;
		public string SeasonId { get; private set; }
		public SeasonInfoModel Model { get; private set; }
		public Button RetryButton => retry;
		public UnityEngine.UIElements.Button CloseButton => window.Q<UnityEngine.UIElements.Button>("CloseButton");

		/// <summary>Where focus belongs when the window opens: the close button, or the retry
		/// button while the page cannot be shown.</summary>
		public VisualElement DefaultFocus => State == SeasonInfoState.Unavailable ? retry.Q<UnityEngine.UIElements.Button>() : CloseButton;

		public event Action onClosed;

		readonly Window window;
		readonly Label titleText;
		readonly VisualElement loading;
		readonly VisualElement unavailable;
		readonly Button retry;
		readonly VisualElement body;
		readonly Label periodValue;
		readonly Label stateValue;
		readonly VisualElement playlistNone;
		readonly VisualElement regionsBlock;
		readonly VisualElement regions;
		readonly VisualElement modes;
		readonly VisualElement log;
		readonly VisualElement logNone;
		/// <summary>
		/// Incremented by every Load and every Close; each Load keeps its own value and compares it
		/// after the await to tell whether a newer load or a close has taken over.
		/// </summary>
		int epoch;

		public SeasonInfo() {
			Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Matchmaking/SeasonInfo/SeasonInfo").CloneTree(this);
			window = this.Q<Window>("Window");
			titleText = this.Q<Label>("Title");
			loading = this.Q("Loading");
			unavailable = this.Q("Unavailable");
			retry = this.Q<Button>("Retry");
			body = this.Q("Body");
			periodValue = this.Q<Label>("Period");
			stateValue = this.Q<Label>("State");
			playlistNone = this.Q("PlaylistNone");
			regionsBlock = this.Q("RegionsBlock");
			regions = this.Q("Regions");
			modes = this.Q("Modes");
			log = this.Q("Log");
			logNone = this.Q("LogNone");
			retry.clicked += OnRetryClicked;
			window.onClose += OnWindowClosed;
			// Closed until a season is shown.
			style.display = DisplayStyle.None;
		}

		public void Show(string _seasonId) {
			SeasonId = _seasonId;
			// Cleared so that, while the new season loads, the title falls back to the generic key
			// and no chips from the previous season are rebuilt.
			Model = null;
			window.ShowWindow = true;
			style.display = DisplayStyle.Flex;
			Load();
		}

		public void Retry() {
			if (!IsOpen) {
				return;
			}
			Load();
		}

		public void Close() {
			if (!IsOpen) {
				return;
			}
			// Moves the epoch so that a Load still awaiting Fetch finds a different value and
			// returns without touching State or the view.
			epoch++;
			State = SeasonInfoState.Closed;
			// When the close came from the window's own button, ShowWindow is already false and is
			// left as it is.
			if (window.ShowWindow) {
				window.ShowWindow = false;
			}
			style.display = DisplayStyle.None;
			onClosed?.Invoke();
		}

		async void Load() {
			// Example: epoch 3, Show gives mine 4; a Retry before that fetch returns makes epoch
			// 5, so the first result sees 4 != 5 and is dropped.
			int mine = ++epoch;
			State = SeasonInfoState.Loading;
			Render();

			ApiResult<SeasonDetailData> result;
			try {
				result = await Fetch(SeasonId);
			} catch (Exception _e) {
				Debug.LogWarning("SeasonInfo: reading the season threw - " + _e.GetBaseException().Message);
				result = null;
			}
			// Closed or re-shown mid-flight: somebody else's state to own now.
			if (mine != epoch || !IsOpen) {
				return;
			}

			// An Ok result with null Data also ends in Unavailable, because From returns null for
			// a null season.
			Model = (result != null && result.Ok) ? SeasonInfoModel.From(result.Data, Now()) : null;
			State = Model != null ? SeasonInfoState.Shown : SeasonInfoState.Unavailable;
			Render();
		}

		void Render() {
			// In Loading, Unavailable and Shown exactly one of these three blocks is displayed.
			loading.style.display = State == SeasonInfoState.Loading ? DisplayStyle.Flex : DisplayStyle.None;
			unavailable.style.display = State == SeasonInfoState.Unavailable ? DisplayStyle.Flex : DisplayStyle.None;
			body.style.display = State == SeasonInfoState.Shown ? DisplayStyle.Flex : DisplayStyle.None;

			if (Model != null) {
				SetPlain(titleText, Model.title);
			} else {
				// Generic title while loading, while unavailable, or after a close cleared nothing
				// to show.
				titleText.SetText(UiText.ForKey("general.seasonInfo.title"));
			}

			// Cleared on every render so repeated renders never duplicate chips or rows; with no
			// model they stay empty.
			regions.Clear();
			modes.Clear();
			log.Clear();
			if (Model != null) {
				RenderModel();
			}

			Refocus();
		}

		void RenderModel() {
			SetText(periodValue, Model.period);
			stateValue.SetText(UiText.ForKey(Model.phaseKey));

			// The "no playlist" note and the regions block are exclusive, but a playlist with no
			// regions hides both.
			playlistNone.style.display = Model.hasPlaylist ? DisplayStyle.None : DisplayStyle.Flex;
			regionsBlock.style.display = (Model.hasPlaylist && Model.regions.Count > 0)
				? DisplayStyle.Flex : DisplayStyle.None;

			foreach (string _region in Model.regions) {
				Label _chip = new Label { name = "Region_" + _region };
				_chip.AddToClassList(REGION);
				SetPlain(_chip, MatchmakingLobby.RegionText(_region));
				regions.Add(_chip);
			}

			foreach (SeasonInfoMode _mode in Model.modes) {
				modes.Add(MakeMode(_mode));
			}

			logNone.style.display = Model.log.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
			for (int i = 0; i < Model.log.Count; i++) {
				// Rows are named by index, e.g. LogRow_0 and LogRow_1, in the order the model's
				// log holds them.
				VisualElement _row = new VisualElement { name = "LogRow_" + i };
				_row.AddToClassList(LOG_ROW);
				Label _date = new Label { name = "Date" };
				_date.AddToClassList("seasonInfo_logDate");
				SetPlain(_date, Model.log[i].date);
				Label _change = new Label { name = "Change" };
				_change.AddToClassList("seasonInfo_logText");
				SetPlain(_change, Model.log[i].text);
				_row.Add(_date);
				_row.Add(_change);
				log.Add(_row);
			}
		}

		/// <summary>Rebuilding the window throws focus away; move it to the default target when it
		/// sat inside the window or on something no longer displayed.</summary>
		void Refocus() {
			// Nothing to do when the window is closed or nothing in the panel holds focus.
			if (!IsOpen || !(focusController?.focusedElement is VisualElement _focused)) {
				return;
			}
			VisualElement _target = DefaultFocus;
			if (_target == null || _focused == _target) {
				return;
			}
			// Focus on a visible element outside this window is left alone; focus inside it, or on
			// an element that is now hidden, is moved.
			if (!Contains(_focused) && Displayed(_focused)) {
				return;
			}
			_target.Focus();
		}

		static bool Displayed(VisualElement _e) {
			for (VisualElement _at = _e; _at != null; _at = _at.hierarchy.parent) {
				// Checks both the inline display and the resolved display, so an ancestor hidden
				// by either counts.
				if (_at.style.display.value == DisplayStyle.None || _at.resolvedStyle.display == DisplayStyle.None) {
					return false;
				}
			}
			return true;
		}

		static VisualElement MakeMode(SeasonInfoMode _mode) {
			VisualElement _mine = new VisualElement { name = "Mode_" + _mode.mode };
			_mine.AddToClassList(MODE);

			Label _name = new Label { name = "Name", Uppercase = true };
			_name.AddToClassList("seasonInfo_modeName");
			SetText(_name, _mode.name);
			_mine.Add(_name);

			Label _mapsHead = new Label { Uppercase = true };
			_mapsHead.AddToClassList("seasonInfo_head");
			_mapsHead.SetText(UiText.ForKey("general.seasonInfo.maps"));
			_mine.Add(_mapsHead);

			VisualElement _maps = new VisualElement { name = "Maps" };
			_maps.AddToClassList("seasonInfo_maps");
			foreach (SeasonInfoText _map in _mode.maps) {
				Label _chip = new Label();
				_chip.AddToClassList("seasonInfo_map");
				SetText(_chip, _map);
				_maps.Add(_chip);
			}
			_mine.Add(_maps);

			VisualElement _rules = new VisualElement { name = "Rules" };
			_rules.AddToClassList("seasonInfo_rules");
			foreach (SeasonInfoRule _rule in _mode.rules) {
				// The box is named after the last segment of the key, e.g.
				// "general.seasonInfo.rule.capacity" gives "capacity"; a key without a dot keeps
				// its whole text because LastIndexOf returns -1.
				VisualElement _box = new VisualElement { name = _rule.labelKey.Substring(_rule.labelKey.LastIndexOf('.') + 1) };
				_box.AddToClassList("seasonInfo_rule");
				Label _label = new Label { Uppercase = true };
				_label.AddToClassList("seasonInfo_head");
				_label.SetText(UiText.ForKey(_rule.labelKey));
				Label _value = new Label { name = "Value" };
				_value.AddToClassList("seasonInfo_value");
				SetText(_value, _rule.value);
				_box.Add(_label);
				_box.Add(_value);
				_rules.Add(_box);
			}
			_mine.Add(_rules);

			return _mine;
		}

		static void SetText(Label _label, SeasonInfoText _text) {
			// Only a key with no values goes through UiText.ForKey; a key with values is resolved
			// by Resolve and shown as plain text, as server text is.
			if (_text.IsKey && (_text.values == null || _text.values.Count == 0)) {
				_label.SetText(UiText.ForKey(_text.key));
			} else {
				SetPlain(_label, _text.Resolve());
			}
		}

		static void SetPlain(Label _label, string _text) {
			// A null string is shown as empty text.
			_label.SetText(UiText.FromServer(_text ?? ""));
		}

		void OnRetryClicked() {
			Retry();
		}

		void OnWindowClosed() {
			// The close button sets Window.ShowWindow to false and leaves it up to us.
			if (!window.ShowWindow) {
				Close();
			}
		}
	}
}
