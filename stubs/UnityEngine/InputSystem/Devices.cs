// Stand-in for Unity's Input System devices and controls: the host's keyboard and pointer (Keyboard.current,
// Mouse.current) with the keys and values the game reads. Fed by the start: keyboard.leftShiftKey.Press() /
// Release(), mouse.position.SetValue(v); a press counts for the next frame (Time.frameCount + 1), as actions do.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem {
    public abstract class InputControl {
        protected InputControl(string _name, InputDevice _device) {
            name = _name;
            device = _device ?? this as InputDevice;
        }
        public string name { get; }
        public InputDevice device { get; }
        public string path => device == null || device == this ? "/" + name : $"/{device.name}/{name}";
        public override string ToString() => path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct {
        protected InputControl(string _name, InputDevice _device) : base(_name, _device) { }
        public abstract TValue ReadValue();
    }

    public abstract class InputDevice : InputControl {
        protected InputDevice(string _name) : base(_name, null) { }
    }

    public abstract class Pointer : InputDevice {
        protected Pointer(string _name) : base(_name) {
            position = new Vector2Control("position", this);
            // Here delta keeps the last value given to SetValue until it is set again, unlike the
            // Input System, where a mouse's delta goes back to zero at each update.
            delta = new Vector2Control("delta", this);
        }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
    }

    /// <summary>
    /// Mouse.current is one fixed instance that is never null in this stub, unlike the Input
    /// System, where it is null while no mouse is present.
    /// </summary>
    public sealed class Mouse : Pointer {
        Mouse() : base("Mouse") { }
        /// <summary>The host's pointer.</summary>
        public static Mouse current { get; } = new Mouse();
    }

    /// <summary>
    /// Keyboard.current is one fixed instance that is never null in this stub, unlike the Input
    /// System, where it is null while no keyboard is present.
    /// </summary>
    public sealed class Keyboard : InputDevice {
        Keyboard() : base("Keyboard") {
            leftShiftKey = new KeyControl("leftShift", this);
            rightShiftKey = new KeyControl("rightShift", this);
            shiftKey = new EitherButtonControl("shift", this, leftShiftKey, rightShiftKey);
        }
        /// <summary>The host's keyboard.</summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl leftShiftKey { get; }
        public KeyControl rightShiftKey { get; }
        /// <summary>Pressed while either shift key is.</summary>
        public ButtonControl shiftKey { get; }
    }
}

namespace UnityEngine.InputSystem.Controls {
    public class ButtonControl : InputControl<float> {
        float value;
        int pressedFrame = -1, releasedFrame = -1;

        public ButtonControl(string _name, InputDevice _device) : base(_name, _device) { }

        public override float ReadValue() => value;
        public virtual bool isPressed => value >= 0.5f;
        public virtual bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public virtual bool wasReleasedThisFrame => releasedFrame == Time.frameCount;

        /// <summary>Stand-in: the button goes down.</summary>
        public void Press() {
            if (!isPressed) pressedFrame = Time.frameCount + 1;
            value = 1f;
        }
        /// <summary>Stand-in: the button comes up.</summary>
        public void Release() {
            if (isPressed) releasedFrame = Time.frameCount + 1;
            value = 0f;
        }
    }

    public class KeyControl : ButtonControl {
        public KeyControl(string _name, InputDevice _device) : base(_name, _device) { }
    }

    /// <summary>A button made of two others (Keyboard.shiftKey): pressed while either is.</summary>
    internal sealed class EitherButtonControl : ButtonControl {
        readonly ButtonControl a, b;
        public EitherButtonControl(string _name, InputDevice _device, ButtonControl _a, ButtonControl _b) : base(_name, _device) { a = _a; b = _b; }
        public override float ReadValue() => Mathf.Max(a.ReadValue(), b.ReadValue());
        public override bool isPressed => a.isPressed || b.isPressed;
        public override bool wasPressedThisFrame => (a.wasPressedThisFrame || b.wasPressedThisFrame) && !(a.isPressed && !a.wasPressedThisFrame || b.isPressed && !b.wasPressedThisFrame);
        public override bool wasReleasedThisFrame => (a.wasReleasedThisFrame || b.wasReleasedThisFrame) && !isPressed;
    }

    public class Vector2Control : InputControl<Vector2> {
        Vector2 value;
        public Vector2Control(string _name, InputDevice _device) : base(_name, _device) { }
        public override Vector2 ReadValue() => value;
        /// <summary>Stand-in: the control's value from now on.</summary>
        public void SetValue(Vector2 _value) => value = _value;
    }
}
