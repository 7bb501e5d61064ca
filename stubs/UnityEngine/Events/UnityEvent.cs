// Stand-in for Unity's UnityEvent and UnityAction (UnityEngine.Events): a list of listeners called in order.
using System.Collections.Generic;

namespace UnityEngine.Events {
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 _arg0);

    /// <summary>
    /// Only listeners added at runtime exist here; Unity also calls persistent listeners set in the
    /// Inspector.
    /// </summary>
    public class UnityEvent {
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction _call) => listeners.Add(_call);
        public void RemoveListener(UnityAction _call) => listeners.Remove(_call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }

    public class UnityEvent<T0> {
        readonly List<UnityAction<T0>> listeners = new();
        public void AddListener(UnityAction<T0> _call) => listeners.Add(_call);
        public void RemoveListener(UnityAction<T0> _call) => listeners.Remove(_call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 _arg0) { foreach (UnityAction<T0> a in listeners.ToArray()) a(_arg0); }
    }
}
