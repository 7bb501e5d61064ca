using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// Inline dialog for irreversible actions, with navigation cancel and default focus. Three modes share the
    /// layout: Ask (confirm + cancel), Tell (a single close button) and Notice (Tell plus a notice title and a
    /// detail line).
    /// </summary>
    [UxmlElement]
	public partial class ConfirmDialog : VisualElement
	{
		/// <summary>
		/// Added to the confirm button only when the Ask is marked dangerous; Tell always removes
		/// it.
		/// </summary>
		public const string DANGER = "confirmDialog_confirm--danger";

		/// <summary>Tells a notice apart from a yes/no ask, for whoever wants to style it differently.</summary>
		public const string NOTICE = "confirmDialog--notice";

		/// <summary>Default label keys for the confirm and cancel buttons.</summary>
		public const string CONFIRM_KEY = "general.dialog.confirm";
		public const string CANCEL_KEY  = "general.dialog.cancel";

		/// <summary>
		/// A dialog often opens in the same frame as the event that triggered it, before anything can take
		/// focus, so focusing is retried a few times instead of tried once.
		/// </summary>
		private const long FOCUS_RETRY_MS = 16;
		/// <summary>
		/// With a 16 ms period this gives up after about ten attempts, roughly 160 ms.
		/// </summary>
		private const int FOCUS_TRIES = 10;

		private readonly Label titleLabel;
		private readonly Label messageLabel;
		private readonly Label detailLabel;
		private readonly WindowTitle noticeTitle;
		private readonly Button confirm;
		private readonly Button cancel;

		private System.Action onConfirm;
		private System.Action onCancel;
		private IVisualElementScheduledItem focusing;

		/// <summary>Whether the dialog is currently showing.</summary>
		public bool IsOpen { get; private set; }

		/// <summary>The rendered, localized title.</summary>
		public string TitleText => titleLabel.LabelText;

		/// <summary>The rendered, localized message.</summary>
		public string MessageText => messageLabel.LabelText;

		/// <summary>The rendered detail line - empty on a plain <see cref="Ask"/>.</summary>
		public string DetailText => detailLabel.LabelText;

		/// <summary>True while the dialog is in <see cref="Notice"/> mode.</summary>
		public bool IsNotice => ClassListContains(NOTICE);

		/// <summary>The confirm button - the single close button in <see cref="Tell"/> and <see cref="Notice"/>.</summary>
		public Button ConfirmButton => confirm;

		/// <summary>The cancel button; hidden in <see cref="Tell"/> and <see cref="Notice"/>.</summary>
		public Button CancelButton => cancel;

		/// <summary>The element <see cref="Ask"/> focuses: cancel is the safe default.</summary>
		public VisualElement DefaultFocus => cancel.Q<UnityEngine.UIElements.Button>();

		public ConfirmDialog()
		{
			Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/ConfirmDialog/ConfirmDialog")
			         .CloneTree(this);

			AddToClassList("confirmDialog");

			titleLabel = this.Q<Label>("Title");
			messageLabel = this.Q<Label>("Message");
			detailLabel = this.Q<Label>("Detail");
			noticeTitle = this.Q<WindowTitle>("NoticeTitle");
			confirm = this.Q<Button>("Confirm");
			cancel = this.Q<Button>("Cancel");

			confirm.clicked += Confirm;
			cancel.clicked += Cancel;
			RegisterCallback<NavigationCancelEvent>(OnNavigationCancel);

			// Starts in plain Ask layout and hidden until one of the open methods is called.
			SetNotice(false, null);
			style.display = DisplayStyle.None;
		}

		/// <summary>Open the dialog and move focus to <see cref="DefaultFocus"/> (cancel).</summary>
		public void Ask(
			string _titleKey,
			string _messageKey,
			System.Action _onConfirm,
			Dictionary<string, string> _values = null,
			string _confirmKey = CONFIRM_KEY,
			string _cancelKey = CANCEL_KEY,
			bool _danger = true,
			System.Action _onCancel = null)
		{
			onConfirm = _onConfirm;
			onCancel = _onCancel;
			titleLabel.LabelText = Text(_titleKey, _values);
			messageLabel.LabelText = Text(_messageKey, _values);
			// Button labels take the key itself, unlike title and message, which are translated
			// here first.
			confirm.Label = _confirmKey;
			cancel.Label = _cancelKey;
			// Danger styling is on by default, since Ask is meant for irreversible actions.
			confirm.EnableInClassList(DANGER, _danger);

			// Undo Tell's single-button mode: a reused dialog must come back with its cancel path.
			cancel.style.display = DisplayStyle.Flex;
			// Resets notice styling and the detail line left behind by an earlier Notice.
			SetNotice(false, null);
			IsOpen = true;
			style.display = DisplayStyle.Flex;
			// Focus goes to cancel so an accidental submit does not run the irreversible action.
			FocusOn(DefaultFocus);
		}

		/// <summary>
		/// Opens a single-button dialog. The button and a navigation cancel both run <paramref name="_onClose"/>.
		/// </summary>
		public void Tell(string _titleKey, string _messageKey, string _buttonKey, System.Action _onClose, Dictionary<string, string> _values = null)
		{
			onConfirm = _onClose;
			// Both paths share one callback, so Esc and the button close the same way.
			onCancel = _onClose;
			titleLabel.LabelText = Text(_titleKey, _values);
			messageLabel.LabelText = Text(_messageKey, _values);
			confirm.Label = _buttonKey;
			confirm.EnableInClassList(DANGER, false);

			// Hidden, not disabled: a disabled button would still show. DisplayStyle.None also drops it from the Tab order.
			cancel.style.display = DisplayStyle.None;
			SetNotice(false, null);
			IsOpen = true;
			style.display = DisplayStyle.Flex;
			FocusOn(confirm.Q<UnityEngine.UIElements.Button>());
		}

		/// <summary>
		/// Opens <see cref="Tell"/>'s dialog with the notice title and a detail line.
		/// </summary>
		public void Notice(string _titleKey, string _messageKey, string _detailKey, string _buttonKey, System.Action _onClose, Dictionary<string, string> _values = null)
		{
			Tell(_titleKey, _messageKey, _buttonKey, _onClose, _values);
			// Must come after Tell, because Tell resets the notice parts to the plain layout.
			SetNotice(true, Text(_detailKey, _values));
            // The notice title gets the raw key rather than translated text.
            noticeTitle.LabelText = _titleKey ?? string.Empty;
		}

		/// <summary>Runs the cancel callback and closes; no-op when already closed.</summary>
		public void Cancel()
		{
			if (!IsOpen)
                return;
            
			var _callback = onCancel; // Close clears the delegates - keep ours.
			// Closing before invoking lets the callback open this dialog again without its new
			// state being wiped.
			Close();
            _callback?.Invoke();
		}

		private void Confirm()
		{
			if (!IsOpen)
                return;
            
            System.Action _callback = onConfirm; // Close() clears the delegates - keep ours.
			Close();
            // The callback runs after the dialog is hidden, and at most once per opening because
            // IsOpen is cleared first.
            _callback?.Invoke();
		}

		/// <summary>
		/// Shows or hides the notice parts. On a plain Ask they all go away, so the same box can be reused.
		/// </summary>
		private void SetNotice(bool _on, string _detail)
		{
			EnableInClassList(NOTICE, _on);
			detailLabel.LabelText = _on ? (_detail ?? string.Empty) : string.Empty;
			// The detail line takes space only when there is detail text.
			detailLabel.style.display = _on && !string.IsNullOrEmpty(_detail) ? DisplayStyle.Flex : DisplayStyle.None;
			noticeTitle.style.display = _on ? DisplayStyle.Flex : DisplayStyle.None;
			// Notice mode swaps the plain title for the notice title; exactly one of them is
			// shown.
			titleLabel.style.display = _on ? DisplayStyle.None : DisplayStyle.Flex;
		}

		private void Close()
		{
			IsOpen = false;
			onConfirm = null;
			onCancel = null;
			// Stops any pending focus retries so a closed dialog does not pull focus back.
			focusing?.Pause();
			focusing = null;
			style.display = DisplayStyle.None;
		}

		private void OnNavigationCancel(NavigationCancelEvent _event)
		{
			// Don't let Esc reach the HUD behind the dialog - that's the whole point of blocking.
			if (!IsOpen)
                return;

			Cancel();
			// Propagation is stopped only when the dialog was open; a closed dialog lets Esc
			// through.
			_event.StopPropagation();
		}

		private static string Text(string _key, Dictionary<string, string> _values)
		{
			if (string.IsNullOrEmpty(_key)) return string.Empty;
			// The key is passed as the fallback, so an untranslated key shows as itself.
			return LabelManager.Translate(_key, _values ?? new Dictionary<string, string>(), _key);
		}

		private void FocusOn(VisualElement _target)
		{
			// A previous open's retry loop is stopped so two loops never fight over focus.
			focusing?.Pause();
			var tries = 0;
			focusing = schedule.Execute(() =>
				{
					tries++;
					if (_target.canGrabFocus) _target.Focus();
				})
			                   .Every(FOCUS_RETRY_MS)
			                   .Until(() => tries >= FOCUS_TRIES || _target.focusController?.focusedElement == _target);
		}
	}
}
