/*
 * Tracks the current lobby view and routes view changes through a leave check. While on Customize
 * with unsaved changes, the continuation goes to the ask callback instead of running. Accepted
 * changes report the old and new views to show.
 */
using System;

namespace chronicle.UI
{
	public sealed class LobbyViewRouter
	{
		readonly Func<bool> hasUnsavedChanges;
		readonly Action<Action> ask;
		readonly Action<LobbyView, LobbyView> show;

		public LobbyView View { get; private set; }

		public LobbyViewRouter(
			LobbyView _start,
			Func<bool> _hasUnsavedChanges,
			Action<Action> _ask,
			Action<LobbyView, LobbyView> _show
		)
		{
			View = _start;
			hasUnsavedChanges = _hasUnsavedChanges ?? throw new ArgumentNullException(nameof(_hasUnsavedChanges));
			ask = _ask ?? throw new ArgumentNullException(nameof(_ask));
			show = _show ?? throw new ArgumentNullException(nameof(_show));
		}

		/// <summary>
		/// Switches without the unsaved-changes check, and calls show even when the view is
		/// unchanged.
		/// </summary>
		public void Reset(LobbyView _view)
		{
			LobbyView _was = View;
			View = _view;
			show(_was, _view);
		}

		public void Select(LobbyView _view)
		{
			if (_view == View)
				return;

			Leave(() => Reset(_view));
		}

		public void Leave(Action _leave)
		{
			if (View == LobbyView.Customize && hasUnsavedChanges())
			{
				ask(_leave);
				return;
			}

			_leave?.Invoke();
		}
	}
}
