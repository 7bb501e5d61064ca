/*
 * Shows a stat's icon as a background image and supplies its tooltip text to UI_Tooltip. The Stat
 * setter redraws the icon only when the reference changes, and Refresh redraws it on demand. The
 * tooltip is built from the stat and perksDict each time it is requested, so perksDict can be set
 * at any point after construction.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
#nullable enable

namespace chronicle.UI
{
    [UxmlElement]
    public partial class StatIcon : VisualElement
    {
        private VisualElement? icon;
        
        private Stat? stat;
        
        public Stat? Stat
        {
            get => stat;
            set
            {
                // Assigning the same stat again does nothing, so a change inside that stat only
                // shows after Refresh.
                if (stat == value)
                    return;

                stat = value;
                
                UpdateControl();
            }
        }
        
        public Dictionary<int, PerkState>? perksDict { get; set; }
        
        public StatIcon()
        {
            var path = "2D/UI/Components/Extended/Stat/StatIcon/StatIcon";
            var template = Resources.Load<VisualTreeAsset>(path);
            template.CloneTree(this); // Inject the content
                        
            icon = this.Q<VisualElement>("Icon");

            // The stat is still null here, so this runs the null path below.
            UpdateControl();  
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            UI_Tooltip.RegisterTooltip(icon, ShowTooltip);
        }
        
        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
        }

        private KeyValuePair<string, string> ShowTooltip()
        {
            return stat!.GenerateTooltip(perksDict);
        }


        public void Refresh()
        {
            UpdateControl();
        }
        
        private void UpdateControl()
        {
            // With no stat or no definition, the expression on the right is null rather than
            // throwing.
            icon!.style.backgroundImage = stat?.definition?.icon;
        }
    }
}
