using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    // A left-button click on an action bar skill opens it in the forge, but only while the skill book
    // or the forge is open; other buttons keep their cast meaning. Every dependency travels in through
    // a delegate.
    public sealed class ActionBarForgeClick
    {
        readonly VisualElement bar;
        readonly Func<bool> skillBookOpen;
        readonly Func<bool> forgeOpen;
        readonly Action<Skill> open;

        Vector2 pressedAt;
        bool pressed;

        public ActionBarForgeClick(VisualElement _bar, Func<bool> _skillBookOpen, Func<bool> _forgeOpen, Action<Skill> _open)
        {
            bar = _bar;
            skillBookOpen = _skillBookOpen;
            forgeOpen = _forgeOpen;
            open = _open;
        }

        // The skill book summons the forge, so opening it already means the player asked for change.
        public static bool InForgeContext(bool _skillBookOpen, bool _forgeOpen) => _skillBookOpen || _forgeOpen;

        /// <summary>
        /// The test is strict. A press at (0,0) released at (3,4) has moved exactly 5 and is not a
        /// click, which keeps small drags from opening the forge.
        /// </summary>
        public static bool IsClick(Vector2 _down, Vector2 _up) => Vector2.Distance(_down, _up) < 5f;

        /// <summary>
        /// Walks up from the event target, because the click may land on a child element inside the
        /// button. Returns null when no ActionButton is an ancestor.
        /// </summary>
        public static ActionButton ButtonAt(VisualElement _target)
        {
            for (VisualElement element = _target; element != null; element = element.parent)
                if (element is ActionButton button) return button;
            return null;
        }

        public void Attach()
        {
            if (bar == null) return;
            // Detaches first, so calling Attach again never registers the handlers twice.
            Detach();
            // Trickle-down lets the bar see the press on the way down to the button.
            bar.RegisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
            bar.RegisterCallback<ClickEvent>(OnClick);
        }

        public void Detach()
        {
            if (bar == null) return;
            bar.UnregisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
            bar.UnregisterCallback<ClickEvent>(OnClick);
            pressed = false;
        }

        void OnPointerDown(PointerDownEvent _evt)
        {
            if (_evt.button != (int)MouseButton.LeftMouse) return;
            pressedAt = _evt.position;
            pressed = true;
        }

        void OnClick(ClickEvent _evt)
        {
            // The press flag is consumed on every click, even a rejected one, so a stale press can
            // never pair with a later click.
            bool isPressed = pressed;
            pressed = false;
            if (_evt.button != (int)MouseButton.LeftMouse || !isPressed) return;
            if (!InForgeContext(skillBookOpen(), forgeOpen())) return;
            if (!IsClick(pressedAt, _evt.position)) return;
            Skill skill = ButtonAt(_evt.target as VisualElement)?.Skill;
            if (skill == null) return;
            open(skill);
        }
    }
}
