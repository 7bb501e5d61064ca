/*
 * Lists multiplayer sessions inside a CategoryBox taken from a cloned template, rebuilding every
 * row whenever SessionInfos is assigned.
 */
using Fusion;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
	[UxmlElement]
	public partial class MultiplayerSessionList : VisualElement
	{
		private CategoryBox box;
		private List<SessionInfo> sessionInfos = new List<SessionInfo>();

		public List<SessionInfo> SessionInfos
		{
			get => sessionInfos;
			// Only reassignment triggers a rebuild; changing the returned list in place does not.
			set { sessionInfos = value; UpdateControl(); }
		}

		public MultiplayerSessionList()
		{
			VisualTreeAsset template = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Multiplayer/Browser/MultiplayerSessionList/MultiplayerSessionList");
			template.CloneTree(this);
			box = this.Q<CategoryBox>("MultiplayerSessionList");
			UpdateControl();
		}

		private void UpdateControl()
		{
			// Rows are discarded and recreated on each update; a null list leaves the box empty,
			// with no leading item either.
			box.Clear();
			if (sessionInfos != null)
			{
				// A session-less item goes first, ahead of the session rows; it lacks the item
				// class and shows no actions.
				box.Add(new MultiplayerSessionItem());
				foreach (SessionInfo sessionInfo in sessionInfos)
				{
					MultiplayerSessionItem item = new MultiplayerSessionItem();
					item.AddToClassList("multiplayerSessionList_item");
					item.SessionInfo = sessionInfo;
					box.Add(item);
				}
			}
		}
	}
}
