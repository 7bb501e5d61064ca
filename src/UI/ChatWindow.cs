/*
 * Keeps a static chat history capped at 100 messages and announces each new message through a
 * static event. Each window listens only while attached to a panel and appends one label per
 * message. It drops its oldest label at 100 and follows the newest message only when the reader
 * was already at the bottom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class ChatWindow : VisualElement
    {
        private const int maxMessages = 100;

        /// <summary>
        /// Shared by every window; the oldest message is evicted first.
        /// </summary>
        private static List<string> messageList = new List<string>();

        public static event Action<string> OnChatMessageAdded;

        public static void AddChatMessage(string _message)
        {
            // Drop before adding so the count never exceeds the cap.
            if(messageList.Count >= maxMessages)
                messageList.RemoveAt(0);
            
            messageList.Add(_message);
            // Windows not attached at this moment never receive this message.
            OnChatMessageAdded?.Invoke(_message);
        }

        private ScrollView view;
        private List<UnityEngine.UIElements.Label> messages = new List<UnityEngine.UIElements.Label>();

        public ChatWindow()
        {
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Windows/ChatWindow/ChatWindow").CloneTree(this);
            view = this.Q<ScrollView>("ScrollView");
            UpdateControl();

            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }
        private void OnAttachToPanel(AttachToPanelEvent evt)
        {
            OnChatMessageAdded += AddMessage;
        }
        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            OnChatMessageAdded -= AddMessage;
        }
        private void AddMessage(string message)
        {
            // Remove the oldest label from both the view and the list so the two stay
            // index-aligned.
            if(messages.Count >= maxMessages)
            {
                view.Remove(messages[0]);
                messages.RemoveAt(0);
            }

            // Decided before adding, because the new label raises highValue; within 1 of the end
            // counts as at the bottom, so a reader scrolled up keeps their place.
            bool shouldScroll = messages.Count <= 1 || view.verticalScroller.value >= view.verticalScroller.highValue - 1f;
            UnityEngine.UIElements.Label label = new UnityEngine.UIElements.Label(message);
            label.AddToClassList("text-default");
            label.AddToClassList("chatWindow_message");
            messages.Add(label);
			view.Add(label);

            if (shouldScroll)
            {
                view.ScrollTo(label);
            }
        }
        private void UpdateControl()
        {
        }
    }
}
