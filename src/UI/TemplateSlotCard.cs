/*
 * Shows one numbered template slot as a button card. Class toggles mark whether the slot holds a
 * template and whether it is selected or active. Slot, Selected, Active, SetTemplate and SetLook
 * each store their input and then call UpdateControl, which refreshes the classes and the title.
 * Clicking the card plays the menu-select sound and raises onSelect with the slot index.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class TemplateSlotCard : VisualElement
    {
        public const string FILLED = "templateSlot--filled";
        public const string EMPTY = "templateSlot--empty";
        public const string SELECTED = "templateSlot--selected";
        public const string ACTIVE = "templateSlot--active";
        public const string SLOT_KEY = "menu.multiplayer.customize.templates.slot";

        [UxmlAttribute("slot-index")]
        public int Slot
        {
            get => slot;
            set
            {
                slot = value;
                UpdateControl();
            }
        }

        readonly UnityEngine.UIElements.Button card;
        readonly Label title;

        int slot;
        bool selected;
        bool active;

        public bool Filled { get; private set; }
        public string TemplateName { get; private set; }
        public bool Selected
        {
            get => selected;
            set
            {
                selected = value;
                UpdateControl();
            }
        }
        public bool Active
        {
            get => active;
            set
            {
                active = value;
                UpdateControl();
            }
        }

        public VisualElement FocusTarget => card;

        public event Action<int> onSelect;

        public TemplateSlotCard()
        {
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Lobby/LobbyTemplates/TemplateSlotCard")
                     .CloneTree(this);
            AddToClassList("templateSlotHost");

            card = this.Q<UnityEngine.UIElements.Button>("Card");
            title = this.Q<Label>("Title");

            card.clicked += () =>
            {
                AudioManager.PlayUISound(SfxManager.Instance?.menuSelect, 1f);
                onSelect?.Invoke(slot);
            };

            UpdateControl();
        }

        public void SetTemplate(bool _filled, string _name)
        {
            Filled = _filled;
            // A filled slot with a blank or whitespace name stores null, so the title falls back
            // to the numbered slot label. An empty slot never keeps a name.
            TemplateName = _filled && !string.IsNullOrWhiteSpace(_name) ? _name : null;
            UpdateControl();
        }

        public void SetLook(JObject _look)
        {
            JToken nameToken = _look?["name"];
            // A null look marks the slot as empty. A name token that is not a string, such as a
            // number, is ignored, so the card shows as filled but unnamed.
            SetTemplate(_look != null, nameToken != null && nameToken.Type == JTokenType.String ? (string)nameToken : null);
        }

        void UpdateControl()
        {
            // card is assigned in the constructor; until it is set, this guard returns before any
            // class or title is touched.
            if (card == null)
                return;

            card.EnableInClassList(FILLED, Filled);
            card.EnableInClassList(EMPTY, !Filled);
            card.EnableInClassList(SELECTED, selected);
            card.EnableInClassList(ACTIVE, active);

            // Slot is zero-based but shown one-based, so slot 0 displays "1".
            string slotNumber = (slot + 1).ToString();
            // The title uses the template name first. If there is none, it uses SLOT_KEY
            // translated with the slot number passed as "n". If that translation returns null, it
            // shows the bare number.
            title.LabelText = TemplateName ?? LabelManager.Translate(SLOT_KEY, new Dictionary<string, string> { { "n", slotNumber } }) ?? slotNumber;
        }
    }
}
