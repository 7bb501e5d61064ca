/*
 * Binds eight action buttons from a loaded template to one action bar's settings, player and
 * input. UpdateControl copies each slot's skill, its pending state and the bar ID into the
 * matching button. It runs when the ID or settings change, and whenever the settings raise
 * onChanged. The player is pushed to the buttons separately. While attached to a panel, a
 * scheduled poll presses button i whenever input slot i was pressed. Wheel input over the bar is
 * queued as action bar scrolling.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class ActionBar : VisualElement
    {
        private UnitPlayer player;
        private uint actionBar;
        private ActionBarSettings settings;

        /// <summary>
        /// Index i is both the settings slot index and the input slot index, so the order filled in
        /// the constructor matters.
        /// </summary>
        private List<ActionButton> actionButtons = new List<ActionButton>();
        private IVisualElementScheduledItem pressPoll;


        [UxmlAttribute]
        public uint ActionBarID
        {
            get => actionBar;
            set
            {
                actionBar = value;
                UpdateControl();
            }
        }
        
        public ActionBarSettings Settings
        {
            get => settings;
            set
            {
                // Skipping an unchanged value keeps the onChanged handler from being added twice
                // to the same settings.
                if (settings == value)
                {
                    return;
                }
                
                if (settings != null)
                {
                    settings.onChanged -= UpdateControl;
                }
                settings = value;
                UpdateControl();
                if (settings != null)
                {
                    settings.onChanged += UpdateControl;
                }
            }
        }

        public UnitPlayer Player
        {
            get => player;
            set
            {
                if (player == value)
                {
                    return;
                }

                player = value;

                actionButtons.ForEach(b => b.Player = player);
            }
        }

        public ActionBar()
        {
            var visualTree = UnityEngine.Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/ActionBar/ActionBar/ActionBar");
            visualTree.CloneTree(this);

            for (uint i = 0; i < 8; ++i)
            {
                actionButtons.Add(this.Q<ActionButton>("ActionButton_" + i));
            }

            RegisterCallback<WheelEvent>(OnWheel);

            // Every(0) runs the poll on each scheduler tick. It starts paused and runs only
            // between attach and detach, so a bar that is not on a panel reads no input.
            pressPoll = schedule.Execute(PollPresses).Every(0);
            pressPoll.Pause();
            RegisterCallback<AttachToPanelEvent>(_ => pressPoll.Resume());
            RegisterCallback<DetachFromPanelEvent>(_ => pressPoll.Pause());

            UpdateControl();
        }
        
        public void PollPresses()
        {
            for (int i = 0; i < actionButtons.Count; ++i)
            {
                if (InputManager.WasActionSlotPressed(i))
                {
                    actionButtons[i].Press();
                }
            }
        }

        private void OnWheel(WheelEvent _e)
        {
            if (player == null || Cursor.lockState == CursorLockMode.Locked)
            {
                return;
            }

            // The vertical delta is queued with its sign flipped, and StopPropagation keeps
            // ancestors from handling the same wheel event.
            InputManager.QueueActionBarScroll(-_e.delta.y);
            _e.StopPropagation();
        }

        private void UpdateControl()
        {
            if (settings == null)
            {
                return;
            }

            // Requires settings.slots and settings.pending to have at least as many entries as
            // there are buttons.
            for (int i = 0; i < actionButtons.Count; ++i)
            {
                var button        = actionButtons[i];
                button.Skill      = settings.slots[i];
                button.Pending    = settings.pending[i];
                button.ActionBarID = ActionBarID;
            }
        }
    }
}
