/*
 * Shows one multiplayer session as a row of name, mode, map and player labels, plus action
 * controls, built from a cloned template. Assigning SessionInfo refreshes the row through
 * UpdateControl. With no session the action controls are hidden, as for the session-less first
 * entry the list adds. Pressing join passes the stored session to NetworkManager.JoinMultiplayer
 * and hands the resulting task to TaskObserver.
 */
using Fusion;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
	[UxmlElement]
	public partial class MultiplayerSessionItem : VisualElement
	{
		private VisualElement actions;
		private Button join;
		private Label sessionName;
		private Label sessionMode;
		private Label sessionMap;
		private Label sessionPlayers;

		public SessionInfo SessionInfo
		{
			get => sessionInfo;
			set { sessionInfo = value; UpdateControl(); }
		}
		private SessionInfo sessionInfo = null;

		public MultiplayerSessionItem()
		{
			VisualTreeAsset template = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Multiplayer/Browser/MultiplayerSessionItem/MultiplayerSessionItem");
			template.CloneTree(this);
			actions = this.Q<VisualElement>("Actions");
			join = this.Q<Button>("Join");
			sessionName = this.Q<Label>("Name");
			sessionMode = this.Q<Label>("Mode");
			sessionMap = this.Q<Label>("Map");
			sessionPlayers = this.Q<Label>("Players");
			join.clicked += OnJoin;
			UpdateControl();
		}

		private void UpdateControl()
		{
			foreach (VisualElement child in actions.Children())
			{
				child.style.display = sessionInfo == null ? DisplayStyle.None : DisplayStyle.Flex;
			}

			// This is set before the early return, so an item that loses its session switches the
			// flag back.
			sessionName.TranslateLabel = sessionInfo == null;
			if (sessionInfo == null) return;

			// The session properties must contain "mode" and "map"; the casts assume mode is
			// stored as an int and map as a string, and both values must be present in the lookup
			// tables.
			GameModeDescription mode = GameModeDescription.modes[(GameModeType)(int)sessionInfo.Properties["mode"].PropertyValue];
			GameModeMap map = GameModeMap.maps[(string)sessionInfo.Properties["map"].PropertyValue];

			sessionName.LabelText = sessionInfo.Name;
			sessionMode.LabelText = mode.name;
			sessionMap.LabelText = map.name;
			// For example, 3 players of 8 reads "3 / 8".
			sessionPlayers.LabelText = $"{sessionInfo.PlayerCount} / {sessionInfo.MaxPlayers}";
		}

		private void OnJoin()
		{
			TaskObserver.Observe(NetworkManager.JoinMultiplayer(sessionInfo), "JoinMultiplayer");
		}
	}
}
