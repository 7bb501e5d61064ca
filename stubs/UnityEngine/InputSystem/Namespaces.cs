// Stand-in for the smaller Input System namespaces the game names: Utilities (ReadOnlyArray), UI, Users, Layouts.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities {
    /// <summary>A read-only view of an array.</summary>
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue> {
        readonly TValue[] array;
        public ReadOnlyArray(TValue[] _array) { array = _array ?? Array.Empty<TValue>(); }
        public int Count => array?.Length ?? 0;
        public TValue this[int _index] => array[_index];
        public TValue[] ToArray() => array == null ? Array.Empty<TValue>() : (TValue[])array.Clone();
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(array ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.UI {
    /// <summary>The UI's input module; the game only names the namespace (headless, the start drives the UI).</summary>
    public class InputSystemUIInputModule : MonoBehaviour { }
}

namespace UnityEngine.InputSystem.Users {
    /// <summary>A player of the local device set; the game only names the namespace.</summary>
    public struct InputUser { }
}

namespace UnityEngine.InputSystem.Layouts {
    /// <summary>A control layout; the game only names the namespace.</summary>
    public sealed class InputControlLayout { }
}
