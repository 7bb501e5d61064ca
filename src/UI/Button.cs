/*
 * A UXML-declarable button that clones its layout from a Resources template and wraps the inner UI
 * Toolkit button found by name. It rebuilds its text and tooltip whenever a property changes or a
 * language finishes loading. The language and click handlers are hooked when the element attaches
 * to a panel and removed when it detaches.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
	[UxmlElement]
	public partial class Button : VisualElement
	{
		private string label = "???";
		private bool translate = true;
		private UnityEngine.UIElements.Button btn;
		private bool uppercase = false;
		private string tooltipKey = null;

		
		[UxmlAttribute]
		public string Label
		{
			get => label;
			set
			{
				label = value;
				
				UpdateControl();
			}
		}

		
		[UxmlAttribute("Translate")]
		public bool TranslateLabel
		{
			get => translate;
			set
			{
				translate = value;
				
				UpdateControl();
			}
		}

		[UxmlAttribute]
		public bool PlaySound
		{
			get;
			set;
		} = false;

		
		[UxmlAttribute("Uppercase")]
		public bool Uppercase
		{
			get => uppercase;
			set
			{
				uppercase = value;
				
				UpdateControl();
			}
		}

		[UxmlAttribute]
		public string TooltipKey
		{
			get => tooltipKey;
			set
			{
				tooltipKey = value;
				
				UpdateControl();
			}
		}

		/// <summary>
		/// Handlers go straight to the inner button, so subscriptions made before attaching work,
		/// unlike the sound handler.
		/// </summary>
		public event Action clicked
		{
			add
			{
				btn.clicked += value;
			}
			remove
			{
				btn.clicked -= value;
			}
		}

		public Button() : base()
		{
			// If the template has no button named "Button", btn stays null and UpdateControl
			// returns early.
			Resources.Load<VisualTreeAsset>("2D/UI/Components/Base/Button/Button").CloneTree(this);
			
			btn = this.Q<UnityEngine.UIElements.Button>("Button");
			
			UpdateControl();
			
			RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
			RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
		}

		private void OnAttachToPanel(AttachToPanelEvent evt)
		{
			Labels.onLanguageLoaded += UpdateControl;

			btn.clicked += OnClick;
		}

		private void OnDetachFromPanel(DetachFromPanelEvent evt)
		{
			Labels.onLanguageLoaded -= UpdateControl;

			btn.clicked -= OnClick;
		}

		private void UpdateControl()
		{
			if (btn == null)
			{
				return;
			}

			// The label is passed as the key and as the last argument; the raw label is also used
			// when LabelManager.Instance is null or the lookup returns null.
			string text = !translate ? label : (LabelManager.Instance?.GetLabel(label, null, label) ?? label);

			btn.text = uppercase ? text?.ToUpperInvariant() : text;

			// An empty key leaves any tooltip that was already set unchanged.
			if (!string.IsNullOrEmpty(tooltipKey))
			{
				tooltip = LabelManager.Instance?.GetLabel(tooltipKey, null, tooltipKey) ?? tooltipKey;
			}
		}

		private void OnClick()
		{
			if (PlaySound)
			{
				AudioManager.PlayUISound(SfxManager.Instance?.menuSelect);
			}
		}
	}
}
