using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
namespace chronicle.UI
{
	/// <summary> The "Singleplayer" screen of the local stack. The save logic lives in
	/// <see cref="SingleplayerSaves"/>; this keeps the three slot cards, the confirm dialog, and on a
	/// start request notifies the screen with the level - Singleplayer never loads a scene itself. </summary>
	[UxmlElement]
	public partial class SingleplayerSlots : VisualElement
	{
		/// <summary>
		/// Retry interval of about one frame at 60 fps; with FOCUS_TRIES the retry gives up after
		/// roughly 160 ms.
		/// </summary>
		private const long FOCUS_RETRY_MS = 16;
		private const int FOCUS_TRIES = 10;
		
		/// <summary> Raised with the save's story level when the player starts or resumes a save. </summary>
		public event Action<string> onStartLevel;
		/// <summary> The three slot cards, top to bottom; created per screen instance, no statics.
		/// </summary>
		private readonly List<SaveSlotCard> cards = new List<SaveSlotCard>();

		private IVisualElementScheduledItem focusRetry;

		/// <summary> Which save slots the view offers; set by the screen. </summary>
		public SingleplayerSaves Saves { get; set; }

		/// <summary> The view's confirm dialog, used before a deletion. </summary>
		public ConfirmDialog Dialog { get; }

		/// <summary> The button to focus when the view is (re)shown: the first slot's main action. </summary>
		public VisualElement DefaultFocus => Card(1).DefaultFocus;


		/// <summary> The view's layout: three cards and a confirm dialog. </summary>
		public SingleplayerSlots()
		{
			Resources
				.Load<VisualTreeAsset>("2D/UI/Components/Extended/Singleplayer/SingleplayerSlots/SingleplayerSlots")
				.CloneTree(this);
			AddToClassList("singleplayerSlots");

			// Cards are looked up as "Slot1".."Slot3"; the list index is slot minus one, as Card()
			// relies on.
			for (int _index = 1; _index <= 3; _index++)
			{
				SaveSlotCard _card = this.Q<SaveSlotCard>($"Slot{_index}");
				_card.onNew += OnNew;
				_card.onLoad += OnLoad;
				_card.onDelete += OnDelete;
				cards.Add(_card);
			}

			Dialog = this.Q<ConfirmDialog>("Confirm");
		}


		/// <summary> The slot card at 1..3. </summary>
		public SaveSlotCard Card(int _slot) => cards[_slot - 1];


		/// <summary> Repaints the three cards from the saves' list. Without saves set the cards stay
		/// as they are. </summary>
		public void Refresh()
		{
			if (Saves == null)
			{
				return;
			}

			// List() is expected to hold at least three entries, one per card in slot order.
			List<SlotInfo> _infos = Saves.List();
			for (int _index = 0; _index < cards.Count; _index++)
			{
				cards[_index].Show(_infos[_index]);
			}
		}


		/// <summary> Stops a pending focus retry. A view left in the middle of one would fight
		/// the next screen's focus. </summary>
		public void StopFocusRetry()
		{
			focusRetry?.Pause();
			focusRetry = null;
		}


		/// <summary> 'begin a new game': creates a fresh save in the slot and raises the start with its
		/// level; if the save cannot be created, a warning is logged and the cards are repainted. </summary>
		private void OnNew(int _slot)
		{
			SaveGame _game;
			try
			{
				// A new save always starts at the same fixed level; only its story level is passed
				// on.
				_game = Saves.Create(_slot, "Singleplayer_1_1_1");
			}
			catch (Exception _exception)
			{
				Debug.LogWarning($"[Singleplayer] slot {_slot} could not be created: {_exception.Message}");
				Refresh();
				return;
			}
			onStartLevel?.Invoke(_game.story.level);
		}


		/// <summary> 'load': continues the save from its level (a slot that does not load is
		/// repainted instead). </summary>
		private void OnLoad(int _slot)
		{
			SaveGame _game = Saves.Load(_slot);
			if (_game == null)
			{
				Refresh();
				return;
			}
			onStartLevel?.Invoke(_game.story.level);
		}


		/// <summary> 'delete': only after the confirm dialog asks, then the slot is cleared. Whether
		/// confirmed or cancelled, focus returns to the slot's main action. </summary>
		private void OnDelete(int _slot)
		{
			// The card is captured before the dialog opens so both callbacks refocus the same
			// slot.
			SaveSlotCard card = Card(_slot);
			Dialog.Ask("menu.singleplayer.delete.title", "menu.singleplayer.delete.text",
			           () =>
			           {
				           try
				           {
					           Saves.Delete(_slot);
				           }
				           catch (Exception _exception)
				           {
					           Debug.LogWarning($"[Singleplayer] slot {_slot} could not be deleted: {_exception.Message}");
				           }
				           // Repaints even after a failed delete, so the card matches whatever the
				           // saves now report.
				           Refresh();
				           // Focus is deferred because the repaint changes which button is shown,
				           // and the new one may not be focusable yet.
				           FocusSoon(card.DefaultFocus);
			           }, new() { { "slot", card.TitleText } }, "menu.singleplayer.delete.confirm", "menu.singleplayer.delete.cancel", true,
			           () => FocusSoon(card.DefaultFocus));
		}


		/// <summary> Focuses the target as soon as a frame allows it, retrying until it holds the
		/// focus or the tries run out. </summary>
		private void FocusSoon(VisualElement _target)
		{
			// Only one retry runs at a time; a new request cancels the previous one.
			focusRetry?.Pause();
			int tries = 0;
			focusRetry = _target.schedule
				.Execute(() =>
				 {
					 tries++;
					 if (_target.canGrabFocus)
					 {
						 _target.Focus();
					 }
				 })
				.Every(FOCUS_RETRY_MS).Until(() => tries >= FOCUS_TRIES || _target.focusController?.focusedElement == _target);
		}
	}
}
