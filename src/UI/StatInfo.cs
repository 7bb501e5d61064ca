/*
 * Groups a StatIcon, a name StatValue and a value StatValue, all cloned from one UXML template,
 * and drives the three from a single stat. The Stat setter passes the same stat to each child,
 * while the getter reads it back from the icon only. perksDict is stored on the icon, where it
 * feeds the tooltip. ValueType reaches only the value child, because the constructor fixes the
 * name child to Name.
 */
using EvraRex;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class StatInfo : VisualElement
    {
        /// <summary>
        /// Icon for the stastitics
        /// </summary>
        private StatIcon? icon;

        /// <summary>
        /// Name of the statistics 
        /// </summary>
        private StatValue? nameValue;
        
        /// <summary>
        /// Base value for the statistics
        /// </summary>
        private StatValue? value;

        public Stat? Stat
        {
            get { return icon!.Stat; }
            set
            {
                icon!.Stat = value;
                nameValue!.Stat = value;
                this.value!.Stat = value;
            }
        }

        public StatValue.StatValueType ValueType
        {
            get { return value!.ValueType; }
            set
            {
                this.value!.ValueType = value;
            }
        }

        public Dictionary<int, PerkState>? perksDict
        {
            get { return icon!.perksDict; }
            set { icon!.perksDict = value; }
        }

        public StatInfo()
        {
            var path = "2D/UI/Components/Extended/Stat/StatInfo/StatInfo";
            var template = Resources.Load<VisualTreeAsset>(path);
            template.CloneTree(this); // Inject the content

            icon = this.Q<StatIcon>("Icon");
            nameValue = this.Q<StatValue>("Name");
            nameValue.ValueType = StatValue.StatValueType.Name;
            value = this.Q<StatValue>("Value");
        }

        /// <summary>
        /// Calls every child, so a change inside the same stat reaches all three even though their
        /// Stat setters ignore a repeated assignment.
        /// </summary>
        public void Refresh()
        {
            icon!.Refresh();
            nameValue!.Refresh();
            value!.Refresh();
        }
    }
}
