/*
 * Shows a player's status effects as icon cells split into a buff row and a debuff row, polling
 * every 50 ms while attached to a panel. On each poll with a valid player, the sixteen status
 * slots are hashed into a key; the cells are rebuilt only when that key differs from the last, and
 * then each cell's cooldown sweep and time left are updated. Setting a new Player or calling
 * Refresh resets the key to -1 so the next update rebuilds. Without a valid player, the rows and
 * entries are emptied.
 */
namespace chronicle.UI
{
    using UnityEngine;
    using UnityEngine.UIElements;
    using System;
    using System.Collections.Generic;

    [UxmlElement]
    public partial class BuffBar : VisualElement
    {
        const long POLL_MS = 50;

        VisualElement buffRow;
        VisualElement debuffRow;

        UnitPlayer player;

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
                // Forces a rebuild for the new player even if its statuses hash to the old key.
                lastKey = -1;
                UpdateControl();
            }
        }

        IVisualElementScheduledItem ticker;

        /// <summary>
        /// Each entry ties a built cell's sweep and timer label to the status slot index it shows,
        /// so timers can be refreshed without rebuilding.
        /// </summary>
        readonly List<Entry> entries = new List<Entry>();
        long lastKey = -1;

        public BuffBar()
        {
            var visualTree = UnityEngine.Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Buff/BuffBar/BuffBar");
            visualTree.CloneTree(this);

            debuffRow = this.Q<VisualElement>("DebuffRow");
            buffRow = this.Q<VisualElement>("BuffRow");
            UpdateRowVisibility();

            // The poll is created paused and runs only between attach and detach.
            ticker = schedule.Execute(UpdateControl).Every(POLL_MS);
            ticker.Pause();

            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        public void Refresh()
        {
            lastKey = -1;
            UpdateControl();
        }

        // The time left on the status as text, from its remaining ticks and the length of one tick.
        public static string RemainingText(StatusNetworked _e, int _tick, float _tickSeconds)
        {
            int ticks = StatusMath.RemainingTicks(_e, _tick);
            return HudSeconds.Format(HudSeconds.TicksToSeconds(ticks, _tickSeconds));
        }

        // The stylesheet class for each status category.
        public static string CategoryClass(StatusCategory _category) => _category switch
        {
            StatusCategory.Buff => "buffBar_buff--buff",
            StatusCategory.Debuff => "buffBar_buff--debuff",
            _ => null
        };

        // One status's cell: its icon, the cooldown overlay drawn over the icon, and the time left as text under the icon.
        public static VisualElement CreateCell(StatusDefinition _def, out CooldownOverlay _sweep, out UnityEngine.UIElements.Label _time)
        {
            VisualElement cell = new VisualElement();
            cell.AddToClassList("buffBar_buff");
            // Categories other than Buff and Debuff get no category class.
            string category = CategoryClass(_def.category);
            if (category != null)
            {
                cell.AddToClassList(category);
            }

            VisualElement icon = new VisualElement();
            icon.AddToClassList("buffBar_buff_icon");
            // Picking is ignored on the icon, sweep and label so pointer events land on the cell,
            // where Rebuild registers the tooltip.
            icon.pickingMode = PickingMode.Ignore;
            icon.style.backgroundImage = new StyleBackground(_def.icon);
            cell.Add(icon);

            _sweep = new CooldownOverlay();
            _sweep.AddToClassList("buffBar_buff_sweep");
            _sweep.pickingMode = PickingMode.Ignore;
            // The sweep is a child of the icon so that it covers the icon and not the time label.
            icon.Add(_sweep);

            _time = new UnityEngine.UIElements.Label();
            _time.AddToClassList("buffBar_time");
            _time.pickingMode = PickingMode.Ignore;
            cell.Add(_time);

            return cell;
        }

        // Rebuild the cells only when the held statuses change, losing or gaining a status or swapping one, then keep every cell's timer current on every poll.
        void UpdateControl()
        {
            if (player == null || player.Object == null || !player.Object.IsValid)
            {
                // Clearing happens only when something is shown, so repeated polls with no player
                // do no work.
                if (entries.Count > 0 || buffRow.childCount > 0 || debuffRow.childCount > 0)
                {
                    buffRow.Clear();
                    debuffRow.Clear();
                    entries.Clear();
                    UpdateRowVisibility();
                    lastKey = -1;
                }
                return;
            }

            long key = MembershipKey();
            if (key != lastKey)
            {
                lastKey = key;
                Rebuild();
            }
            UpdateSweeps();
        }

        long MembershipKey()
        {
            // Starts at 17 and folds in each slot's definition id and instance id with a factor of
            // 31. A different status in a slot, or a new instance of the same one, gives a new
            // key, while time passing does not.
            long key = 17;
            for (int i = 0; i < 16; i++)
            {
                StatusNetworked e = player.statusEffects[i];
                key = key * 31 + e.defId;
                key = key * 31 + e.instanceId;
            }
            return key;
        }

        void Rebuild()
        {
            buffRow.Clear();
            debuffRow.Clear();
            entries.Clear();

            for (int i = 0; i < 16; i++)
            {
                StatusNetworked e = player.statusEffects[i];
                // Empty slots and statuses missing from the catalog get no cell and no entry.
                if (StatusMath.IsEmpty(e))
                {
                    continue;
                }
                StatusDefinition def = StatusCatalog.Get(e.defId);
                if (def == null)
                {
                    continue;
                }

                bool buff = def.category == StatusCategory.Buff;
                VisualElement cell = CreateCell(def, out CooldownOverlay sweep, out UnityEngine.UIElements.Label time);
                // The name is translated once per rebuild and captured by the tooltip closure.
                string tip = LabelManager.Translate(def.name);
                UI_Tooltip.RegisterTooltip(cell, () => tip);

                (buff ? buffRow : debuffRow).Add(cell);
                entries.Add(new Entry { slot = i, sweep = sweep, time = time });
            }
            UpdateRowVisibility();
        }

        void UpdateRowVisibility()
        {
            // The debuff row keeps its place and is only hidden while empty; the buff row collapses whenever it holds nothing.
            debuffRow.style.display = DisplayStyle.Flex;
            debuffRow.style.visibility = debuffRow.childCount > 0 ? Visibility.Visible : Visibility.Hidden;
            buffRow.style.display = buffRow.childCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // Every cell's remaining fraction and time left, counted off the runner's tick and timed by that tick's length. With no runner the tick and its length read as zero.
        void UpdateSweeps()
        {
            // Without a runner both the tick and the tick length read as zero before the remaining
            // fraction and text are computed.
            int tick = MatchFreeze.ViewTick(player.Runner != null ? (int)player.Runner.Tick : 0);
            float tickSeconds = player.Runner != null ? player.Runner.DeltaTime : 0f;
            foreach (Entry entry in entries)
            {
                StatusNetworked e = player.statusEffects[entry.slot];
                entry.sweep.Progress = StatusMath.RemainingFraction(e, tick);
                entry.time.text = RemainingText(e, tick, tickSeconds);
            }
        }

        void OnAttachToPanel(AttachToPanelEvent evt)
        {
            ticker.Resume();
        }

        void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            // Pausing the poll keeps it from running while the bar is off a panel; attach resumes
            // it.
            ticker.Pause();
        }

        /// <summary>
        /// Cell parts needed on each poll, with slot being the index into the player's
        /// statusEffects.
        /// </summary>
        class Entry
        {
            public int slot;
            public CooldownOverlay sweep;
            public UnityEngine.UIElements.Label time;
        }
    }
}
