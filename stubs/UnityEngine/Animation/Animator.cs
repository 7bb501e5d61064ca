// Stand-in for Unity's Animator and animation types: the parameters are stored and read back, speed and culling
// mode are held; headless nothing is animated and no clip plays, so no animation events fire.
using System.Collections.Generic;

namespace UnityEngine {
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public enum AvatarMaskBodyPart {
        Root = 0, Body = 1, Head = 2, LeftLeg = 3, RightLeg = 4, LeftArm = 5, RightArm = 6, LeftFingers = 7, RightFingers = 8,
        LeftFootIK = 9, RightFootIK = 10, LeftHandIK = 11, RightHandIK = 12, LastBodyPart = 13
    }

    public class AnimationClip : Object { }

    public struct AnimatorClipInfo {
        public AnimationClip clip { get; internal set; }
    }

    /// <summary>What an animation event hands its receiver: the clip it came from.</summary>
    public class AnimationEvent {
        public AnimatorClipInfo animatorClipInfo { get; internal set; }
    }

    public class Animator : Behaviour {
        sealed class Value { public float f; public int i; public bool b; public float velocity; }

        readonly Dictionary<int, Value> values = new();

        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }

        /// <summary>A 32-bit hash of the name (CRC-32), the id Animator parameters and states go by.</summary>
        public static int StringToHash(string _name) {
            uint crc = 0xFFFFFFFFu;
            foreach (byte c in System.Text.Encoding.UTF8.GetBytes(_name ?? "")) {
                crc ^= c;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        Value Param(int _id) => values.TryGetValue(_id, out Value v) ? v : values[_id] = new Value();

        public void SetFloat(string _name, float _value) => SetFloat(StringToHash(_name), _value);
        public void SetFloat(int _id, float _value) { Value v = Param(_id); v.f = _value; v.velocity = 0f; }
        /// <summary>Moves the float toward _value, smoothed over _dampTime seconds.</summary>
        public void SetFloat(string _name, float _value, float _dampTime, float _deltaTime) => SetFloat(StringToHash(_name), _value, _dampTime, _deltaTime);
        public void SetFloat(int _id, float _value, float _dampTime, float _deltaTime) {
            Value v = Param(_id);
            v.f = _dampTime > 0f ? Mathf.SmoothDamp(v.f, _value, ref v.velocity, _dampTime, float.PositiveInfinity, _deltaTime) : _value;
        }
        public float GetFloat(string _name) => GetFloat(StringToHash(_name));
        public float GetFloat(int _id) => values.TryGetValue(_id, out Value v) ? v.f : 0f;

        public void SetInteger(string _name, int _value) => SetInteger(StringToHash(_name), _value);
        public void SetInteger(int _id, int _value) => Param(_id).i = _value;
        public int GetInteger(string _name) => GetInteger(StringToHash(_name));
        public int GetInteger(int _id) => values.TryGetValue(_id, out Value v) ? v.i : 0;

        public void SetBool(string _name, bool _value) => SetBool(StringToHash(_name), _value);
        public void SetBool(int _id, bool _value) => Param(_id).b = _value;
        public bool GetBool(string _name) => GetBool(StringToHash(_name));
        public bool GetBool(int _id) => values.TryGetValue(_id, out Value v) && v.b;

        /// <summary>A trigger stays set until reset (headless no transition consumes it); GetBool reads it.</summary>
        public void SetTrigger(string _name) => SetTrigger(StringToHash(_name));
        public void SetTrigger(int _id) => Param(_id).b = true;
        public void ResetTrigger(string _name) => ResetTrigger(StringToHash(_name));
        public void ResetTrigger(int _id) { if (values.TryGetValue(_id, out Value v)) v.b = false; }
    }
}
