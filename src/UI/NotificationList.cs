/*
 * Shows timed notifications one at a time in each attached list. The static QueueNotification
 * passes a new notification to every list in the shared instances registry, which lists join on
 * attach and leave on detach. Each list keeps a queue of notifications with their durations, and a
 * visible set with absolute expiry times in Unix seconds. A task that runs every second drops
 * expired entries, and only when nothing is left visible moves the head of the queue onto the
 * screen.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class NotificationList : VisualElement
    {
        /// <summary>
        /// Holds only lists currently attached to a panel, so a detached list gets no broadcast.
        /// </summary>
        static List<NotificationList> instances = new();
        VisualElement list;
        /// <summary>
        /// The value is the expiry moment in Unix seconds: shown at 100 with a 10-second duration
        /// gives 110.
        /// </summary>
        List<KeyValuePair<Notification, long>> visibleNotifications = new();
        List<KeyValuePair<Notification, uint>> queuedNotifications = new();
        public static void QueueNotification(UnityEngine.Texture2D _icon, string _title, string _text, uint _durationInSeconds = 10, string _iconClass = null, Action _onClick = null)
        {
            instances.ForEach(i => i.AddNotificationToQueue(_icon, _title, _text, _durationInSeconds, _iconClass, _onClick));
        }
        public NotificationList()
        {
            UnityEngine.Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Notification/NotificationList/NotificationList").CloneTree(this);

            list = this.Q<VisualElement>("NotificationList");
            list.Remove(this.Q<Notification>(name: "DemoItem"));

            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);

            list.schedule.Execute(() =>
            {
                if (visibleNotifications.Count > 0)
                {
                    long time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    for (int i = 0; i < visibleNotifications.Count; i++) 
                    {
                        KeyValuePair<Notification, long> kvp = visibleNotifications[i];
                        // An entry goes at the first tick at or after its expiry, so a zero
                        // duration expires on the next tick.
                        if (kvp.Value <= time)
                        {
                            visibleNotifications.RemoveAt(i);
                            list.Remove(kvp.Key);
                            // Steps back after RemoveAt so the entry that shifted into slot i is
                            // still checked.
                            i--;
                        }
                    }
                }

                // A new item is shown only once the visible list is empty, and TryShowQueuedItem
                // adds just one, so at most one notification is visible at a time.
                if (visibleNotifications.Count == 0) TryShowQueuedItem();

            }).Every(1000); // Periodically check for expired notifications to remove from list
        }
        public void AddNotificationToQueue(UnityEngine.Texture2D _icon, string _title, string _text, uint _durationInSeconds = 10, string _iconClass = null, Action _onClick = null)
        {
            Notification n = new();
            n.Icon = _icon;
            n.IconClass = _iconClass;
            n.Title = _title;
            n.Text = _text;
            if (_onClick != null)
            {
                // The wrapped handler also dismisses, so a click removes the notification before
                // its time runs out. Dismiss does nothing if it has already expired.
                n.OnClick = () => 
                {
                    _onClick();
                    Dismiss(n);
                };
            }

            queuedNotifications.Add(new(n, _durationInSeconds));
        }
        void OnAttachToPanel(AttachToPanelEvent evt) => instances.Add(this);
        void OnDetachFromPanel(DetachFromPanelEvent evt) => instances.Remove(this);
        void Dismiss(Notification _notification)
        {
            int i = visibleNotifications.FindIndex(kv => kv.Key == _notification);
            if (i < 0) return;
            visibleNotifications.RemoveAt(i);
            list.Remove(_notification);
        }
        void TryShowQueuedItem()
        {
            if (queuedNotifications.Count == 0) return;
            long time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            KeyValuePair<Notification, uint> kvp = queuedNotifications[0];
            queuedNotifications.RemoveAt(0);
            visibleNotifications.Add(new(kvp.Key, time + kvp.Value));
            list.Add(kvp.Key);
            AudioManager.PlayUISound(SfxManager.Instance?.notification, 1f);
        }
    }
}
