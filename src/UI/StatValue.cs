/*
 * Writes one piece of text about a stat into a label: its name, its value, or a current and max
 * reading. The label is rewritten when the stat or display type changes, when Refresh is called,
 * and when the stat raises onLevelUp. The handler moves from the old stat to the new one on
 * assignment, is dropped when the element leaves a panel, and is added back when it returns.
 */
using EvraRex;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class StatValue : VisualElement
    {
        /// <summary>
        /// The display type of the stat value.
        /// </summary>
        public enum StatValueType
        {
            Name,
            Value,
            Resource
        }
        
        private Label? text;
        
        private Stat? stat;
        
        public Stat? Stat
        {
            get => stat;
            set
            {
                if (stat == value)
                    return;

                // Unsubscribing from the previous stat first stops it from rewriting a label that
                // now shows a different stat.
                if (stat != null)
                {
                    stat.onLevelUp -= Refresh;
                }
                
                stat = value;
                
                UpdateControl();
                
                if (value != null)
                {
                    value.onLevelUp += Refresh;
                }
            }
        }

        private StatValueType valueType = StatValueType.Value;
        public StatValueType ValueType
        {
            get => valueType;
            set
            {
                if (valueType == value)
                    return;

                valueType = value;
                UpdateControl();
            }
        }

        public StatValue()
        {
            var path = "2D/UI/Components/Extended/Stat/StatValue/StatValue";
            var template = Resources.Load<VisualTreeAsset>(path);
            template.CloneTree(this); // Inject the content
                        
            text = this.Q<Label>("Value");
            
            UpdateControl();
            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private void OnAttachToPanel(AttachToPanelEvent evt)
        {
            if (stat != null)
            {
                // Removing before adding keeps exactly one subscription, since the setter may
                // already have subscribed while the element was off a panel. UpdateControl then
                // catches up on any level-ups that were missed while detached.
                stat.onLevelUp -= Refresh;
                stat.onLevelUp += Refresh;
                UpdateControl();
            }
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            if (stat != null)
            {
                stat.onLevelUp -= Refresh;
            }
        }

        public void Refresh()
        {
            UpdateControl();
        }
        
        private void UpdateControl()
        {            
            // With no stat, the label keeps whatever text it last had.
            if (stat == null)
                return;
            
            switch (valueType)
            {
                case StatValueType.Name:
                    text!.LabelText = stat.definition!.name;
                    break;
                case StatValueType.Value:
                    // Scalar stats show their value. Any other type is cast to IStatResource and
                    // shows its maximum, e.g. a resource at 30 of 50 shows 50.
                    text!.LabelText = stat.type == Stat.StatType.Scalar
                    ? ((IStatScaler)stat).value.ToString()
                    : ((IStatResource)stat).max.ToString();

                    break;
                case StatValueType.Resource:
                    // This differs from Value only for non-scalar stats, which show current and
                    // maximum, e.g. 30 / 50.
                    text!.LabelText = stat.type == Stat.StatType.Scalar
                    ? ((IStatScaler)stat).value.ToString()
                    : string.Format("{0} / {1}", ((IStatResource)stat).current, ((IStatResource)stat).max);
                    break;
                default:
                    break;
            }

        }
    }
}
