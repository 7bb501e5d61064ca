/*
 * A singleton that routes area enter and leave events. Callbacks are subscribed per target
 * GameObject. Triggering an event for a target calls each of its callbacks with the caller that
 * raised it. Both events share the generic Subscribe and InvokeEvents helpers over their own
 * dictionaries, and a target's entry is removed once its last callback unsubscribes.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace chronicle
{
    public class TriggerManager : MonoBehaviour
    {
        private static TriggerManager _instance;

        public static TriggerManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    // The getter logs an error but still returns null when there is no instance.
                    Debug.LogError("ColorManager instance is null!");
                }

                return _instance;
            }
        }

        #region Triggers

        /// <summary>
        /// Maps each target to its callbacks. A given delegate appears at most once in a list.
        /// </summary>
        private Dictionary<GameObject, List<Action<GameObject>>> onEnterArea = new();
        private Dictionary<GameObject, List<Action<GameObject>>> onLeaveArea = new();

        #endregion

        public void Subscribe_EnterArea(GameObject _target, Action<GameObject> _action, bool _subscribe) =>
            Subscribe(onEnterArea, _target, _action, _subscribe);

        public void Subscribe_LeaveArea(GameObject _target, Action<GameObject> _action, bool _subscribe) =>
            Subscribe(onLeaveArea, _target, _action, _subscribe);

        /// <summary>
        /// The target only selects the list; each callback receives _caller.
        /// </summary>
        public void TriggerEvent_EnterArea(GameObject _caller, GameObject _target) =>
            InvokeEvents(onEnterArea, _target, e => e(_caller));

        public void TriggerEvent_LeaveArea(GameObject _caller, GameObject _target) =>
            InvokeEvents(onLeaveArea, _target, e => e(_caller));

        private void Awake()
        {
            Debug.Log($"- {"[TriggerManager]".Colorize(EvraRex.Debug.blue)} loaded");

            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// A target with no entry is ignored. The callbacks run over a copy of the list, so they
        /// can subscribe or unsubscribe for the same target while it runs. A callback removed
        /// during the run still gets this call.
        /// </summary>
        private void InvokeEvents<T>(Dictionary<GameObject, List<T>> _dict, GameObject _target, Action<T> _callback)
        {
            // Check if key exists and get list out
            if (!_dict.TryGetValue(_target, out List<T> currentEvents))
            {
                return;
            }

            // Invoke callback
            new List<T>(currentEvents).ForEach((e) => _callback(e));
        }

        /// <summary>
        /// Delegates compare equal by target object and method, so unsubscribing needs the same
        /// delegate or method group that was subscribed. A null _target throws from the dictionary.
        /// </summary>
        private void Subscribe<T>(Dictionary<GameObject, List<T>> _dict, GameObject _target, T _action, bool _subscribe)
        {
            if (_subscribe)
            {
                if (!_dict.ContainsKey(_target))
                {
                    _dict.Add(_target, new());
                }

                var currentEvents = _dict[_target];
                if (currentEvents.Contains(_action))
                {
                    return;
                }

                currentEvents.Add(_action);
            }
            else
            {
                if (!_dict.TryGetValue(_target, out List<T> currentEvents))
                {
                    return;
                }

                // Removes the first match. An action that is not in the list changes nothing.
                currentEvents.Remove(_action);

                if (currentEvents.Count == 0)
                {
                    // An emptied list is dropped, so a target with no callbacks keeps no entry.
                    _dict.Remove(_target);
                }
            }
        }
    }
}
