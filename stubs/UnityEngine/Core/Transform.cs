// Stand-in for Unity's Transform: parent and children, local and world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = new();
        Transform parentField;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentField; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentField != null) t = t.parentField; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int _index) => children[_index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform _parent) { for (Transform t = this; t != null; t = t.parentField) if (t == _parent) return true; return false; }
        public Transform Find(string _path)
        {
            Transform t = this;
            foreach (string part in _path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (c.name == part || c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetParent(Transform _parent) => SetParent(_parent, true);
        public void SetParent(Transform _parent, bool _worldPositionStays)
        {
            if (parentField == _parent) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            if (parentField == null) gameObject.sceneField = root.gameObject.sceneField;
            parentField?.children.Remove(this);
            parentField = _parent;
            _parent?.children.Add(this);
            if (_parent == null && gameObject.sceneField.handle == 0) gameObject.sceneField = SceneManagement.SceneManager.ForNewObjects;
            if (_worldPositionStays) { position = pos; rotation = rot; if (_parent != null) { Vector3 ps = _parent.lossyScale; localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z)); } else localScale = scale; }
            bool isActive = gameObject.activeInHierarchy;
            if (!wasActive && isActive) gameObject.ActivateTree();
            else if (wasActive && !isActive) gameObject.DeactivateTree();
        }
        static float Div(float _a, float _b) => _b == 0 ? _a : _a / _b;

        public Vector3 position
        {
            get => parentField == null ? localPosition : parentField.TransformPoint(localPosition);
            set => localPosition = parentField == null ? value : parentField.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentField == null ? localRotation : parentField.rotation * localRotation;
            set => localRotation = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }
        public Vector3 lossyScale => parentField == null ? localScale : Vector3.Scale(parentField.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        /// <summary>
        /// TRS of the world position, rotation and lossyScale cannot hold shear. Under a rotated
        /// child of a non-uniformly scaled parent, this matrix can disagree with TransformPoint,
        /// while Unity multiplies the parents' matrices.
        /// </summary>
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 _position, Quaternion _rotation) { position = _position; rotation = _rotation; }
        public Vector3 TransformPoint(Vector3 _p) { Vector3 p = localRotation * Vector3.Scale(localScale, _p) + localPosition; return parentField == null ? p : parentField.TransformPoint(p); }
        public Vector3 InverseTransformPoint(Vector3 _p)
        {
            Vector3 p = parentField == null ? _p : parentField.InverseTransformPoint(_p);
            p = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(Div(p.x, localScale.x), Div(p.y, localScale.y), Div(p.z, localScale.z));
        }
        public Vector3 TransformDirection(Vector3 _d) => rotation * _d;
        public void Translate(Vector3 _translation) => Translate(_translation, Space.Self);
        public void Translate(Vector3 _translation, Space _space) => position += _space == Space.Self ? TransformDirection(_translation) : _translation;
        public void Rotate(Vector3 _eulers) => Rotate(_eulers, Space.Self);
        public void Rotate(Vector3 _eulers, Space _space)
        {
            Quaternion q = Quaternion.Euler(_eulers);
            if (_space == Space.Self) localRotation = localRotation * q; else rotation = q * rotation;
        }
        public void Rotate(float _x, float _y, float _z) => Rotate(new Vector3(_x, _y, _z));
        public void Rotate(Vector3 _axis, float _angle) => Rotate(_axis, _angle, Space.Self);
        public void Rotate(Vector3 _axis, float _angle, Space _space)
        {
            Quaternion q = Quaternion.AngleAxis(_angle, _axis);
            if (_space == Space.Self) localRotation = localRotation * q; else rotation = q * rotation;
        }
        public void LookAt(Transform _target) => LookAt(_target.position, Vector3.up);
        public void LookAt(Vector3 _point) => LookAt(_point, Vector3.up);
        public void LookAt(Vector3 _point, Vector3 _up) { Vector3 d = _point - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, _up); }
    }
}
