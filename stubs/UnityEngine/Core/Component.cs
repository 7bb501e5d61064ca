// Stand-in for Unity's Component, Behaviour and MonoBehaviour: coroutines, Invoke, messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        /// <summary>A component's name is its GameObject's.</summary>
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type _type) => gameObject.GetComponent(_type);
        public bool TryGetComponent<T>(out T _component) => gameObject.TryGetComponent(out _component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> _result) => gameObject.GetComponents(_result);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> _result) => gameObject.GetComponentsInChildren(false, _result);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> _result) => gameObject.GetComponentsInChildren(includeInactive, _result);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        public bool CompareTag(string _tag) => gameObject.CompareTag(_tag);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject, whereas Unity refuses to
            // destroy a Transform and logs an error.
            if (this is Transform) { gameObject.DestroyNow(); return; }
            DestroyComponent();
        }

        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (this is Behaviour b && gameObject.activeInHierarchy) Headless.Deactivate(b);
            if (this is MonoBehaviour m) Headless.Destroyed(m);
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (!gameObject.activeInHierarchy) return;
                if (value) Headless.Activate(this); else Headless.Deactivate(this);
            }
        }
        public bool isActiveAndEnabled => enabledField && gameObject != null && gameObject.activeInHierarchy && Headless.IsEnabledNow(this);
    }

    public class MonoBehaviour : Behaviour
    {

        public Coroutine StartCoroutine(IEnumerator _routine) => Headless.StartCoroutine(this, _routine);
        public Coroutine StartCoroutine(string _methodName) => StartCoroutine((IEnumerator)GetType().GetMethod(_methodName, Headless.AnyInstance).Invoke(this, null));
        public void StopCoroutine(Coroutine _routine) => Headless.StopCoroutine(_routine);
        public void StopCoroutine(IEnumerator _routine) => Headless.StopCoroutine(this, _routine);

        public void Invoke(string _methodName, float _time) => Headless.Invoke(this, _methodName, _time, -1f);
        public void CancelInvoke() => Headless.CancelInvoke(this, null);
        public void CancelInvoke(string _methodName) => Headless.CancelInvoke(this, _methodName);
        public bool IsInvoking() => Headless.IsInvoking(this, null);
        public bool IsInvoking(string _methodName) => Headless.IsInvoking(this, _methodName);

        public static void print(object _message) => Debug.Log(_message);
    }
}
