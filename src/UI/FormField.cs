/*
 * A UXML-declarable form field that clones its layout from a Resources template. Its properties
 * read and write the template's caption and text input directly.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
	[UxmlElement]
	public partial class FormField : VisualElement
	{
		private readonly Label caption;
		private readonly TextField input;

		[UxmlAttribute("Label")]
		public string LabelKey
		{
			get => caption.LabelText;

			set => caption.LabelText = value;
		}

		[UxmlAttribute]
		public bool Password
		{
			get => input.isPasswordField;

			set => input.isPasswordField = value;
		}

		[UxmlAttribute]
		public int MaxLength
		{
			get => input.maxLength;

			set => input.maxLength = value;
		}

		/// <summary>
		/// Reading never returns null, and setting raises no change event.
		/// </summary>
		public string Value
		{
			get => input.value ?? "";

			set => input.SetValueWithoutNotify(value ?? "");
		}

		public TextField Input => input;

		public FormField() : base()
		{
			Resources.Load<VisualTreeAsset>("2D/UI/Components/Base/FormField/FormField").CloneTree(this);

			caption = this.Q<Label>("Caption");

			input = this.Q<TextField>("Input");
			// Default limit of 200 characters; a MaxLength UXML attribute set after construction
			// overrides it.
			input.maxLength = 200;
		}
	}
}
