/*
 * Notification bubble with an optional icon, a title, text and a click action, built from a cloned
 * template. Setting the icon texture, icon class or click handler calls UpdateControl. That method
 * shows the icon only when a texture or class is set, and makes the element and its root pickable
 * only while a handler exists. Clicks land on the outer element and are ignored without a handler;
 * otherwise a menu sound plays before the handler runs.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
	[UxmlElement]
	public partial class Notification : VisualElement
	{
		public const string ICON_USER = "notification_icon--user";

		private VisualElement root;
		private VisualElement icon;
		private Label title;
		private Label text;
		private Texture2D iconTexture;
		private string iconClass;
		private System.Action onClick;

		public Texture2D Icon
		{
			set { iconTexture = value; UpdateControl(); }
		}

		public string IconClass
		{
			set
			{
				// The previous class is removed first, so switching icons never leaves two icon
				// classes applied; assigning null just clears it.
				if (iconClass != null) icon.RemoveFromClassList(iconClass);
				iconClass = value;
				if (iconClass != null) icon.AddToClassList(iconClass);
				UpdateControl();
			}
		}

		public string Title
		{
			get => title.LabelText;
			set => title.LabelText = value;
		}

		public string Text
		{
			get => text.LabelText;
			set => text.LabelText = value;
		}

		public System.Action OnClick
		{
			get => onClick;
			set { onClick = value; UpdateControl(); }
		}

		public Notification()
		{
			VisualTreeAsset template = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Notification/Notification/Notification");
			template.CloneTree(this);
			root = this.Q<VisualElement>("Notification");
			icon = this.Q<VisualElement>("Icon");
			title = this.Q<Label>("Title");
			text = this.Q<Label>("Text");

			// none of the contents take a click, only the bubble does
			root.Query().ForEach(e => { if (e != root) e.pickingMode = PickingMode.Ignore; });
			RegisterCallback<ClickEvent>(OnClicked);
			UpdateControl();
		}

		private void UpdateControl()
		{
			// StyleKeyword.Null drops the inline image, so the value from the stylesheet, such as
			// one set by an icon class, applies again.
			icon.style.backgroundImage = iconTexture != null ? new StyleBackground(iconTexture) : new StyleBackground(StyleKeyword.Null);
			icon.style.display = iconTexture != null || iconClass != null ? DisplayStyle.Flex : DisplayStyle.None;

			// Without a handler, both this element and the root ignore the pointer, so clicks pass
			// through to whatever lies beneath; the clickable class is toggled alongside.
			bool clickable = onClick != null;
			PickingMode mode = clickable ? PickingMode.Position : PickingMode.Ignore;
			pickingMode = mode;
			root.pickingMode = mode;
			root.EnableInClassList("notification--clickable", clickable);
		}

		private void OnClicked(ClickEvent _evt)
		{
			if (onClick == null) return;

			// SfxManager.Instance may be null, in which case a null clip is passed on.
			AudioManager.PlayUISound(SfxManager.Instance?.menuSelect, 1f);
			onClick.Invoke();
		}
	}
}
