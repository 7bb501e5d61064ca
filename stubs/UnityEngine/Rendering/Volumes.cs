// Stand-in for Unity's UnityEngine.Rendering core types: volumes and their profiles and parameters, the
// renderer's shadow and probe modes, CoreUtils: state holders, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering {
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }

    public abstract class VolumeParameter {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter {
        protected T m_Value;
        public VolumeParameter() { }
        public VolumeParameter(T _value, bool _overrideState) { m_Value = _value; overrideState = _overrideState; }
        public virtual T value { get => m_Value; set => m_Value = value; }
        /// <summary>Turns the override on and sets the value.</summary>
        public void Override(T _value) { overrideState = true; value = _value; }
        public static implicit operator T(VolumeParameter<T> _prop) => _prop.m_Value;
    }

    public class FloatParameter : VolumeParameter<float> {
        public FloatParameter(float _value, bool _overrideState = false) : base(_value, _overrideState) { }
    }

    public class ClampedFloatParameter : FloatParameter {
        public float min, max;
        public ClampedFloatParameter(float _value, float _min, float _max, bool _overrideState = false) : base(_value, _overrideState) {
            min = _min; max = _max;
            m_Value = Mathf.Clamp(_value, _min, _max);
        }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class VolumeComponent : ScriptableObject {
        public bool active = true;

        /// <summary>The component's parameters: its public VolumeParameter fields.</summary>
        public IReadOnlyList<VolumeParameter> parameters {
            get {
                var list = new List<VolumeParameter>();
                foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                    if (f.GetValue(this) is VolumeParameter p) list.Add(p);
                return list;
            }
        }

        public void SetAllOverridesTo(bool _state) {
            foreach (VolumeParameter p in parameters) p.overrideState = _state;
        }
    }

    public sealed class VolumeProfile : ScriptableObject {
        public List<VolumeComponent> components = new();

        public T Add<T>(bool _overrides = false) where T : VolumeComponent => (T)Add(typeof(T), _overrides);
        public VolumeComponent Add(Type _type, bool _overrides = false) {
            if (Has(_type)) throw new InvalidOperationException("Component already exists in the volume");
            var component = (VolumeComponent)CreateInstance(_type);
            component.SetAllOverridesTo(_overrides);
            components.Add(component);
            return component;
        }

        public bool Has(Type _type) => components.Exists(_c => _c.GetType() == _type);

        public bool TryGet<T>(out T _component) where T : VolumeComponent {
            _component = (T)components.Find(_c => _c.GetType() == typeof(T));
            return _component != null;
        }
    }

    /// <summary>A volume: its profile's overrides apply with its weight, globally or inside its colliders.</summary>
    public class Volume : MonoBehaviour {
        /// <summary>
        /// These values are only held: nothing here blends profiles by weight, priority or
        /// colliders, as Unity's volume manager does.
        /// </summary>
        public bool isGlobal = true;
        public float priority;
        [Range(0f, 1f)] public float weight = 1f;
        public VolumeProfile sharedProfile;
    }

    public static class CoreUtils {
        public static Material CreateEngineMaterial(Shader _shader) {
            if (_shader == null) {
                Debug.LogError("Cannot create required material because shader is null");
                return null;
            }
            return new Material(_shader) { hideFlags = HideFlags.HideAndDontSave };
        }

        public static Material CreateEngineMaterial(string _shaderPath) => CreateEngineMaterial(Shader.Find(_shaderPath));

        public static void Destroy(Object _obj) {
            if (_obj != null) Object.Destroy(_obj);
        }
    }
}
