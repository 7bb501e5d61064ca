// Stand-in for Unity's Input System actions (UnityEngine.InputSystem): InputSystem.actions, InputActionAsset,
// InputActionMap, InputAction, InputBinding, InputControlPath and the rebinding extension's display strings.
//
// How input gets in (headless there are no devices sending events): the start (host) feeds actions by name,
//     InputAction a = InputSystem.actions.FindAction("Player/Jump");
//     a.Press();                  // button down: value 1
//     a.Release();                // button up: value 0
//     a.SetValue(new Vector2(0, 1));   // any value (float, Vector2, bool); it stays until set again
// A change counts for the next frame (Time.frameCount + 1): WasPressedThisFrame / WasReleasedThisFrame / triggered
// answer true during that frame, IsPressed and ReadValue from then on. started / performed / canceled are raised at
// once, in Unity's order (started and performed when the value leaves its default, performed when it changes,
// canceled when it returns to default), and only while the action is enabled. A Press then Release before the
// next frame is a tap: both WasPressedThisFrame and WasReleasedThisFrame, not IsPressed. Device keys and bindings
// are not resolved to actions.
//
// InputSystem.actions is read from Resources/InputSystem_Actions.inputactions beside the program (Unity's JSON:
// maps with actions and bindings); without that file it is an empty asset. Its maps start enabled, as Unity
// enables the project-wide actions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem {
    public enum InputActionType { Value = 0, Button = 1, PassThrough = 2 }
    public enum InputActionPhase { Disabled = 0, Waiting = 1, Started = 2, Performed = 3, Canceled = 4 }

    public static class InputSystem {
        public const string ProjectWideActionsFile = "InputSystem_Actions.inputactions";
        static InputActionAsset actionsField;

        /// <summary>The project-wide actions, loaded on first use.</summary>
        /// <summary>A fresh start's input: the actions read again, no press remembered from an earlier run.</summary>
        internal static void Reset() => actionsField = null;

        public static InputActionAsset actions {
            get {
                if (actionsField == null) {
                    string file = Path.Combine(Resources.Root, ProjectWideActionsFile);
                    actionsField = File.Exists(file) ? InputActionAsset.FromJson(File.ReadAllText(file)) : ScriptableObject.CreateInstance<InputActionAsset>();
                    if (actionsField.name == "") actionsField.name = Path.GetFileNameWithoutExtension(ProjectWideActionsFile);
                    actionsField.Enable();
                }
                return actionsField;
            }
            set => actionsField = value;
        }
    }

    public struct InputBinding {
        public string name { get; set; }
        public string id { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string interactions { get; set; }
        public string processors { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;
        public override string ToString() => $"{action}:{effectivePath}";
    }

    public class InputActionAsset : ScriptableObject {
        internal readonly List<InputActionMap> maps = new();

        /// <summary>
        /// True only when there is at least one map and every map is enabled, while Unity reports
        /// the asset enabled when any of its actions is enabled.
        /// </summary>
        public bool enabled => maps.Count > 0 && maps.All(_m => _m.enabled);

        /// <summary>An asset from Unity's .inputactions JSON.</summary>
        public static InputActionAsset FromJson(string _json) {
            var asset = CreateInstance<InputActionAsset>();
            JObject root = JObject.Parse(_json);
            asset.name = (string)root["name"] ?? "";
            foreach (JObject m in root["maps"] as JArray ?? new JArray()) {
                var map = new InputActionMap((string)m["name"]) { asset = asset, id = (string)m["id"] ?? Guid.NewGuid().ToString() };
                foreach (JObject a in m["actions"] as JArray ?? new JArray()) {
                    Enum.TryParse((string)a["type"] ?? "Value", out InputActionType type);
                    map.AddAction(new InputAction((string)a["name"], type) { id = (string)a["id"] ?? Guid.NewGuid().ToString(), expectedControlType = (string)a["expectedControlType"] ?? "" });
                }
                foreach (JObject b in m["bindings"] as JArray ?? new JArray()) {
                    map.bindingList.Add(new InputBinding {
                        name = (string)b["name"] ?? "", id = (string)b["id"] ?? "", path = (string)b["path"] ?? "",
                        interactions = (string)b["interactions"] ?? "", processors = (string)b["processors"] ?? "",
                        groups = (string)b["groups"] ?? "", action = (string)b["action"] ?? "",
                        isComposite = (bool?)b["isComposite"] ?? false, isPartOfComposite = (bool?)b["isPartOfComposite"] ?? false
                    });
                }
                asset.maps.Add(map);
            }
            return asset;
        }

        public InputActionMap FindActionMap(string _nameOrId, bool _throwIfNotFound = false) {
            InputActionMap map = maps.FirstOrDefault(_m => string.Equals(_m.name, _nameOrId, StringComparison.OrdinalIgnoreCase) || Same(_m.id, _nameOrId));
            if (map == null && _throwIfNotFound) throw new ArgumentException($"Cannot find action map '{_nameOrId}' in '{name}'");
            return map;
        }

        /// <summary>An action by "Map/Action", by name alone (the first map that has it), or by id.</summary>
        public InputAction FindAction(string _actionNameOrId, bool _throwIfNotFound = false) {
            InputAction found = null;
            int slash = _actionNameOrId?.IndexOf('/') ?? -1;
            if (slash >= 0) found = FindActionMap(_actionNameOrId.Substring(0, slash))?.FindAction(_actionNameOrId.Substring(slash + 1));
            else if (_actionNameOrId != null)
                foreach (InputActionMap m in maps) if ((found = m.FindAction(_actionNameOrId)) != null) break;
            if (found == null && _throwIfNotFound) throw new ArgumentException($"No action named '{_actionNameOrId}' in '{name}'");
            return found;
        }

        public InputAction this[string _actionNameOrId] => FindAction(_actionNameOrId) ?? throw new KeyNotFoundException($"Cannot find action '{_actionNameOrId}' in '{name}'");

        public void Enable() { foreach (InputActionMap m in maps) m.Enable(); }
        public void Disable() { foreach (InputActionMap m in maps) m.Disable(); }

        internal static bool Same(string _id, string _nameOrId) =>
            !string.IsNullOrEmpty(_id) && !string.IsNullOrEmpty(_nameOrId) && string.Equals(_id.Trim('{', '}'), _nameOrId.Trim('{', '}'), StringComparison.OrdinalIgnoreCase);
    }

    public sealed class InputActionMap {
        internal readonly List<InputAction> actionList = new();
        internal readonly List<InputBinding> bindingList = new();

        public InputActionMap(string _name = null) { name = _name ?? ""; }
        public string name { get; }
        public string id { get; internal set; } = Guid.NewGuid().ToString();
        public InputActionAsset asset { get; internal set; }
        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(actionList.ToArray());
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(bindingList.ToArray());
        /// <summary>
        /// True only when every action in the map is enabled, while Unity reports a map enabled
        /// when any of its actions is.
        /// </summary>
        public bool enabled => actionList.Count > 0 && actionList.All(_a => _a.enabled);

        internal void AddAction(InputAction _action) {
            _action.actionMap = this;
            actionList.Add(_action);
        }

        public InputAction FindAction(string _nameOrId, bool _throwIfNotFound = false) {
            InputAction a = actionList.FirstOrDefault(_a => string.Equals(_a.name, _nameOrId, StringComparison.OrdinalIgnoreCase) || InputActionAsset.Same(_a.id, _nameOrId));
            if (a == null && _throwIfNotFound) throw new ArgumentException($"No action '{_nameOrId}' in map '{name}'");
            return a;
        }

        public void Enable() { foreach (InputAction a in actionList) a.Enable(); }
        public void Disable() { foreach (InputAction a in actionList) a.Disable(); }
    }

    public sealed class InputAction {
        readonly List<InputBinding> ownBindings = new();
        object value;
        int pressedFrame = -1, releasedFrame = -1, performedFrame = -1;
        bool pressed;

        public InputAction(string _name = null, InputActionType _type = InputActionType.Value, string _binding = null, string _interactions = null, string _processors = null, string _expectedControlType = null) {
            name = _name ?? "";
            type = _type;
            expectedControlType = _expectedControlType ?? "";
            if (_binding != null) ownBindings.Add(new InputBinding { path = _binding, action = name, interactions = _interactions ?? "", processors = _processors ?? "", name = "", groups = "" });
        }

        public string name { get; }
        public InputActionType type { get; }
        public string id { get; internal set; } = Guid.NewGuid().ToString();
        public string expectedControlType { get; internal set; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }
        public InputActionPhase phase => !enabled ? InputActionPhase.Disabled : IsActuated ? InputActionPhase.Performed : InputActionPhase.Waiting;
        /// <summary>The control that last changed the value (given by the feeder; null when none was named).</summary>
        public InputControl activeControl { get; private set; }

        /// <summary>The map's bindings that belong to this action, composites with their parts.</summary>
        public ReadOnlyArray<InputBinding> bindings {
            get {
                if (actionMap == null) return new ReadOnlyArray<InputBinding>(ownBindings.ToArray());
                InputAction self = this;
                return new ReadOnlyArray<InputBinding>(actionMap.bindingList.Where(_b => string.Equals(_b.action, self.name, StringComparison.OrdinalIgnoreCase) || InputActionAsset.Same(self.id, _b.action)).ToArray());
            }
        }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void Enable() => enabled = true;
        /// <summary>
        /// Disabling raises no canceled callback and keeps the stored value and press state, so
        /// IsPressed and ReadValue give them again after Enable. Unity cancels an action that is in
        /// progress when it is disabled.
        /// </summary>
        public void Disable() {
            if (!enabled) return;
            enabled = false;
            activeControl = null;
        }

        // ---- reading ----
        bool IsActuated => Actuation(value) >= InputValues.PressPoint;

        public T ReadValue<T>() where T : struct => enabled ? InputValues.Convert<T>(value) : default;
        public bool IsPressed() => enabled && pressed;
        public bool WasPressedThisFrame() => enabled && pressedFrame == Time.frameCount;
        public bool WasReleasedThisFrame() => enabled && releasedFrame == Time.frameCount;

        static float Actuation(object _value) => InputValues.Magnitude(_value);

        // ---- feeding (stand-in) ----

        /// <summary>Stand-in: the button goes down (value 1).</summary>
        public void Press(InputControl _control = null) => SetValue(1f, _control);
        /// <summary>Stand-in: the button comes up (value 0).</summary>
        public void Release(InputControl _control = null) => SetValue(0f, _control);

        /// <summary>Stand-in: the action's value becomes _value (float, Vector2, Vector3 or bool) for the next frame on.</summary>
        public void SetValue(object _value, InputControl _control = null) {
            float before = Actuation(value), after = Actuation(_value);
            bool wasDefault = before == 0f, isDefault = after == 0f;
            bool changed = !Equals(value, _value);
            value = _value;
            if (_control != null) activeControl = _control;
            int next = Time.frameCount + 1;
            if (!pressed && after >= InputValues.PressPoint) { pressed = true; pressedFrame = next; }
            else if (pressed && after < InputValues.PressPoint * InputValues.ReleaseRatio) { pressed = false; releasedFrame = next; }
            if (!enabled || !changed) return;
            // The action's type is not consulted. A Button fed 0.2 raises started and performed
            // here, and performed again on every later change while held. Unity performs a Button
            // only once it crosses the press point (0.5) and does not perform it again while held.
            // Unity also never raises started or canceled for a PassThrough action.
            if (wasDefault && !isDefault) {
                Raise(started, InputActionPhase.Started);
                performedFrame = next;
                Raise(performed, InputActionPhase.Performed);
            } else if (!isDefault) {
                performedFrame = next;
                Raise(performed, InputActionPhase.Performed);
            } else if (!wasDefault) Raise(canceled, InputActionPhase.Canceled);
        }

        void Raise(Action<CallbackContext> _event, InputActionPhase _phase) {
            if (_event == null) return;
            var context = new CallbackContext(this, _phase, value, activeControl);
            foreach (Action<CallbackContext> handler in _event.GetInvocationList()) {
                try { handler(context); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        public override string ToString() => actionMap != null ? $"{actionMap.name}/{name}" : name;

        public readonly struct CallbackContext {
            readonly object value;
            internal CallbackContext(InputAction _action, InputActionPhase _phase, object _value, InputControl _control) {
                action = _action; phase = _phase; value = _value; control = _control;
            }
            public InputAction action { get; }
            public InputActionPhase phase { get; }
            public InputControl control { get; }
            public bool started => phase == InputActionPhase.Started;
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;
            public T ReadValue<T>() where T : struct => InputValues.Convert<T>(value);
        }
    }

    /// <summary>How values convert between the types the game reads, and the default press point.</summary>
    internal static class InputValues {
        public const float PressPoint = 0.5f;
        public const float ReleaseRatio = 0.75f;

        public static float Magnitude(object _value) => _value switch {
            null => 0f,
            float f => Mathf.Abs(f),
            double d => (float)Math.Abs(d),
            int i => Math.Abs(i),
            bool b => b ? 1f : 0f,
            Vector2 v => v.magnitude,
            Vector3 v => v.magnitude,
            _ => 1f
        };

        public static T Convert<T>(object _value) where T : struct {
            if (_value == null) return default;
            if (_value is T same) return same;
            object result = typeof(T) == typeof(float) ? _value switch {
                    double d => (float)d, int i => (float)i, bool b => b ? 1f : 0f, Vector2 v => v.magnitude, Vector3 v => v.magnitude, _ => (object)null
                }
                : typeof(T) == typeof(Vector2) ? _value switch {
                    float f => new Vector2(f, 0f), double d => new Vector2((float)d, 0f), Vector3 v => new Vector2(v.x, v.y), _ => (object)null
                }
                : typeof(T) == typeof(Vector3) ? _value switch {
                    Vector2 v => new Vector3(v.x, v.y, 0f), _ => (object)null
                }
                : typeof(T) == typeof(bool) ? Magnitude(_value) >= PressPoint
                : typeof(T) == typeof(int) ? _value switch { float f => (int)f, double d => (int)d, bool b => b ? 1 : 0, _ => (object)null }
                : null;
            if (result == null) throw new InvalidOperationException($"Cannot read value of type '{typeof(T).Name}' from a value of type '{_value.GetType().Name}'");
            return (T)result;
        }
    }

    public static class InputActionRebindingExtensions {
        /// <summary>The display text of a binding: its control's short name without the device; a composite joins its parts with '/'.</summary>
        public static string GetBindingDisplayString(this InputAction _action, int _bindingIndex) {
            ReadOnlyArray<InputBinding> list = _action.bindings;
            if (_bindingIndex < 0 || _bindingIndex >= list.Count) throw new ArgumentOutOfRangeException(nameof(_bindingIndex));
            const InputControlPath.HumanReadableStringOptions options = InputControlPath.HumanReadableStringOptions.OmitDevice | InputControlPath.HumanReadableStringOptions.UseShortNames;
            if (!list[_bindingIndex].isComposite) return InputControlPath.ToHumanReadableString(list[_bindingIndex].effectivePath, options);
            var parts = new List<string>();
            for (int i = _bindingIndex + 1; i < list.Count && list[i].isPartOfComposite; i++)
                parts.Add(InputControlPath.ToHumanReadableString(list[i].effectivePath, options));
            return string.Join("/", parts);
        }
    }

    public static class InputControlPath {
        [Flags]
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 1 << 1, UseShortNames = 1 << 2 }

        static readonly Dictionary<string, string> shortNames = new(StringComparer.OrdinalIgnoreCase) {
            ["leftButton"] = "LMB", ["rightButton"] = "RMB", ["middleButton"] = "MMB"
        };
        static readonly Dictionary<string, string> longNames = new(StringComparer.OrdinalIgnoreCase) {
            ["leftButton"] = "Left Button", ["rightButton"] = "Right Button", ["middleButton"] = "Middle Button",
            ["forwardButton"] = "Forward", ["backButton"] = "Back"
        };

        /// <summary>"&lt;Keyboard&gt;/leftShift" reads "Left Shift [Keyboard]", or "Left Shift" without the device; "&lt;Mouse&gt;/scroll/y" reads "Scroll/Y".</summary>
        public static string ToHumanReadableString(string _path, HumanReadableStringOptions _options = HumanReadableStringOptions.None, InputControl _control = null) {
            if (string.IsNullOrEmpty(_path)) return "";
            string device = null, rest = _path;
            if (_path.StartsWith("<")) {
                int close = _path.IndexOf('>');
                if (close > 0) { device = _path.Substring(1, close - 1); rest = _path.Substring(close + 1); }
            } else if (_path.StartsWith("*")) {
                device = "Any"; rest = _path.Substring(1);
            }
            var names = new List<string>();
            foreach (string part in rest.Split('/', StringSplitOptions.RemoveEmptyEntries)) {
                string p = part.Trim('{', '}');
                if ((_options & HumanReadableStringOptions.UseShortNames) != 0 && shortNames.TryGetValue(p, out string shortName)) names.Add(shortName);
                else names.Add(Display(p));
            }
            string control = string.Join("/", names);
            if (device == null || (_options & HumanReadableStringOptions.OmitDevice) != 0) return control;
            return $"{control} [{device}]";
        }

        /// <summary>
        /// Names come from the fixed tables and the camelCase rule below, and the _control argument
        /// of ToHumanReadableString is ignored. Unity takes display names from the control layouts,
        /// so a key whose layout name differs from its split name reads differently here.
        /// </summary>
        static string Display(string _name) {
            if (longNames.TryGetValue(_name, out string known)) return known;
            if (_name.StartsWith("digit", StringComparison.OrdinalIgnoreCase) && _name.Length == 6) return _name.Substring(5);
            if (_name.Length == 1) return _name.ToUpperInvariant();
            // camelCase words, each capitalised: "leftShift" -> "Left Shift", "f1" -> "F1".
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < _name.Length; i++) {
                char c = _name[i];
                if (i == 0) sb.Append(char.ToUpperInvariant(c));
                else if (char.IsUpper(c)) sb.Append(' ').Append(c);
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
