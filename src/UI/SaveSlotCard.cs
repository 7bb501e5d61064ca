using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
namespace chronicle.UI
{
	/// <summary> One of the three save slots of the singleplayer screen: either an empty slot with a
	/// start-new-game button, or a slot holding a save with its level, play time, 'last saved'
	/// and the load / delete buttons. The three states are classes, so the view only
	/// has to show one child group; a slot whose save could not be read is shown as damaged. </summary>
	[UxmlElement]
	public partial class SaveSlotCard : VisualElement
	{
		/// <summary> States, in the same "name--state" the UXML style uses. </summary>
		public const string EMPTY = "saveSlot--empty";
		public const string FILLED = "saveSlot--filled";
		public const string DAMAGED = "saveSlot--damaged";


		/// <summary> Which slot (1..3) this card represents; also the element's XML attribute. </summary>
		[UxmlAttribute("slot-index")]
		public int Slot
		{
			get => slot;
			// Setting the slot also resets the card to Empty, dropping any save it was showing.
			set => Show(new SlotInfo { slot = value, state = SlotState.Empty });
		}

		/// <summary> The state the card is shown in (Damaged where a filled slot has no readable save). </summary>
		public SlotState State { get; private set; }

		/// <summary> The slot's title - 'Slot 1' or the save's own name. </summary>
		public string TitleText => titleLabel.LabelText;

		/// <summary> The level line as the player reads it. </summary>
		public string LevelText => levelLabel.LabelText;

		/// <summary> The act/chapter line as the player reads it. </summary>
		public string ProgressText => progressLabel.LabelText;

		/// <summary> The play time line ("Play time h:mm") as the player reads it. </summary>
		public string PlayTimeText => playTimeLabel.LabelText;

		/// <summary> The 'last saved' line as the player reads it. </summary>
		public string LastSavedText => lastSavedLabel.LabelText;

		/// <summary> The state line ("Empty" / "Damaged"); hidden while the slot holds a save. </summary>
		public string StateText => stateLabel.LabelText;

		/// <summary> The hint line under a damaged slot; hidden otherwise. </summary>
		public string HintText => hintLabel.LabelText;

		/// <summary> The 'begin a new game' button; only shown in the empty state. </summary>
		public Button NewGameButton => newGame;

		/// <summary> The 'load' button; only shown when the slot holds a save. </summary>
		public Button LoadButton => load;

		/// <summary> The 'delete' button; shown unless the slot is empty. </summary>
		public Button DeleteButton => delete;

		/// <summary> The button the card's default gesture acts on - the slot's reason to be shown
		/// (begin, load, delete). </summary>
		public VisualElement DefaultFocus => (State == SlotState.Empty ? newGame : State == SlotState.Filled ? load : delete).Q<UnityEngine.UIElements.Button>();


		/// <summary> 'begin a new game' was pressed on this slot. </summary>
		public event Action<int> onNew;
		/// <summary> 'load' was pressed on this slot. </summary>
		public event Action<int> onLoad;
		/// <summary> 'delete' was pressed on this slot. </summary>
		public event Action<int> onDelete;


		/// <summary> Which save slot (1..3) this card represents. </summary>
		private int slot = 1;

		/// <summary> The card's frame, carrying the state class. </summary>
		private readonly VisualElement card;
		/// <summary> The content group shown for a slot holding a save. </summary>
		private readonly VisualElement details;

		/// <summary> The slot's title - 'Slot n' or the save's display name. </summary>
		private readonly Label titleLabel;
		/// <summary> The level the save is at, as the story records it. </summary>
		private readonly Label levelLabel;
		/// <summary> Where the player has got - the act and chapter the story holds. </summary>
		private readonly Label progressLabel;
		/// <summary> How long the player has played - hours over minutes. </summary>
		private readonly Label playTimeLabel;
		/// <summary> When the save was last written. </summary>
		private readonly Label lastSavedLabel;
		/// <summary> What the slot holds instead of a save - 'Empty' or 'Damaged'. </summary>
		private readonly Label stateLabel;
		/// <summary> A short hint under a damaged slot. </summary>
		private readonly Label hintLabel;

		/// <summary> Start a new game in this slot. </summary>
		private readonly Button newGame;
		/// <summary> Continue the game stored in this slot. </summary>
		private readonly Button load;
		/// <summary> Clear this slot. </summary>
		private readonly Button delete;


		/// <summary> Loads the element's own layout and wires the three actions to the slot's index. </summary>
		public SaveSlotCard()
		{
			Resources
				.Load<VisualTreeAsset>("2D/UI/Components/Extended/Singleplayer/SaveSlotCard/SaveSlotCard")
				.CloneTree(this);
			AddToClassList("saveSlotHost");

			card = this.Q<VisualElement>("Card");
			details = this.Q<VisualElement>("Details");
			titleLabel = this.Q<Label>("Title");
			levelLabel = this.Q<Label>("Level");
			progressLabel = this.Q<Label>("Progress");
			playTimeLabel = this.Q<Label>("PlayTime");
			lastSavedLabel = this.Q<Label>("LastSaved");
			stateLabel = this.Q<Label>("State");
			hintLabel = this.Q<Label>("Hint");
			newGame = this.Q<Button>("NewGame");
			load = this.Q<Button>("Load");
			delete = this.Q<Button>("Delete");

			newGame.clicked += () => onNew?.Invoke(slot);
			load.clicked += () => onLoad?.Invoke(slot);
			delete.clicked += () => onDelete?.Invoke(slot);

			Show(new SlotInfo { slot = slot, state = SlotState.Empty });
		}


		/// <summary> Shows a slot's state: which group is on, the title, the contents' lines and which
		/// buttons are shown. A slot whose saved game could not be read (state Filled with no
		/// game) is shown as damaged - it offers only 'delete'. </summary>
		public void Show(SlotInfo _info)
		{
			slot = _info.slot;
			SaveGame _game = _info.game;
			// Filled with a null game becomes Damaged, so later lines may read _game only in the
			// Filled state.
			State = _info.state == SlotState.Filled && _game == null ? SlotState.Damaged : _info.state;

			// Exactly one state class is on at a time; the stylesheet picks the visible group from
			// it.
			card.EnableInClassList(EMPTY, State == SlotState.Empty);
			card.EnableInClassList(FILLED, State == SlotState.Filled);
			card.EnableInClassList(DAMAGED, State == SlotState.Damaged);

			// Only the Filled branch reads _game; the slot number is formatted invariantly, so
			// slot 2 reads "Slot 2" in every culture.
			titleLabel.LabelText = State == SlotState.Filled ? _game.meta.displayName : LabelManager.Translate("menu.singleplayer.slot.name", new() {{"n", slot.ToString(CultureInfo.InvariantCulture)}}, $"Slot {slot}");

			SetShown(details, State == SlotState.Filled);
			SetShown(stateLabel, State != SlotState.Filled);
			SetShown(hintLabel, State == SlotState.Damaged);

			SetShown(newGame, State == SlotState.Empty);
			SetShown(load, State == SlotState.Filled);
			// Delete stays available for a damaged slot, the only way to clear a save that cannot
			// be read.
			SetShown(delete, State != SlotState.Empty);

			// The key doubles as its own fallback, so an untranslated state shows the key text
			// itself.
			stateLabel.LabelText = State == SlotState.Damaged ? LabelManager.Translate("menu.singleplayer.slot.damaged", "menu.singleplayer.slot.damaged") : LabelManager.Translate("menu.singleplayer.slot.empty", "menu.singleplayer.slot.empty");
			hintLabel.LabelText = State == SlotState.Damaged ? LabelManager.Translate("menu.singleplayer.slot.damagedText", "menu.singleplayer.slot.damagedText") : "";

			// Non-filled states blank the detail lines so no text from an earlier save lingers if
			// they are shown again.
			if (State != SlotState.Filled)
			{
				levelLabel.LabelText = "";
				progressLabel.LabelText = "";
				playTimeLabel.LabelText = "";
				lastSavedLabel.LabelText = "";
				return;
			}

			// Act uses the default ToString while chapter is formatted invariantly.
			string _act = _game.story.act.ToString();
			string _chapter = _game.story.chapter.ToString(CultureInfo.InvariantCulture);
			(string _hours, string _minutes) = PlayTimeParts(_game.meta.playTimeSeconds);
			string _lastSaved = FormatDate(_game.meta.lastSaved);

			levelLabel.LabelText = LabelManager.Translate(_game.meta.levelKey, new(), _game.story.level);
			progressLabel.LabelText = LabelManager.Translate("menu.singleplayer.slot.progress", new() {{"act", _act}, {"chapter", _chapter}}, $"Act {_act} - Chapter {_chapter}");
			playTimeLabel.LabelText = LabelManager.Translate("menu.singleplayer.slot.playTime", new() {{"hours", _hours}, {"minutes", _minutes}}, $"Play time {_hours}:{_minutes}");
			lastSavedLabel.LabelText = LabelManager.Translate("menu.singleplayer.slot.lastSaved", new() {{"date", _lastSaved}}, $"Saved {_lastSaved}");
		}


		/// <summary> The played seconds over whole hours and minutes - the remainder is 'floored' out,
		/// as the play time line is a flavour, not a stopwatch. </summary>
		public static (string, string) PlayTimeParts(double _seconds)
		{
			// Negative seconds count as zero; 3725 s gives 62 minutes, shown as hours "1" and
			// minutes "02".
			long _totalMinutes = (long)Math.Floor(Math.Max(0, _seconds) / 60);
			// Hours are not capped, so 100 hours reads "100:00".
			return ((_totalMinutes / 60).ToString(CultureInfo.InvariantCulture), (_totalMinutes % 60).ToString("00", CultureInfo.InvariantCulture));
		}


		/// <summary> A readable form of the save time - local time, to the minute, invariant. </summary>
		public static string FormatDate(DateTime _utc) => _utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);


		/// <summary> Shows or hides an element by its 'display'; 'visibility: hidden' would keep the
		/// element's size. </summary>
		private static void SetShown(VisualElement _element, bool _shown) => _element.style.display = _shown ? DisplayStyle.Flex : DisplayStyle.None;
	}
}
