// Stand-in for Unity's Rigidbody: mass, velocity, gravity and forces, moved by the stand-in's physics step
// (PhysicsWorld) when it is not kinematic; position and MovePosition place the transform directly.
using System.Collections.Generic;

namespace UnityEngine {
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public class Rigidbody : Component {
        internal static readonly List<Rigidbody> all = new();

        public Rigidbody() {
            all.Add(this);
            PhysicsWorld.Hook();
        }

        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        /// <summary>Radians per second about each world axis.</summary>
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public Vector3 centerOfMass { get; set; }
        public bool detectCollisions { get; set; } = true;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;

        /// <summary>
        /// Moves the transform at once, while Unity moves the body during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 _position) => transform.position = _position;

        public void AddForce(Vector3 _force) => AddForce(_force, ForceMode.Force);
        /// <summary>
        /// Velocity changes at once in this stub, while Unity stores the force and applies it in
        /// the next physics step, so linearVelocity read right after this call differs from Unity.
        /// </summary>
        public void AddForce(Vector3 _force, ForceMode _mode) {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            switch (_mode) {
                case ForceMode.Force: linearVelocity += _force * (dt / Mathf.Max(mass, 1e-7f)); break;
                case ForceMode.Acceleration: linearVelocity += _force * dt; break;
                case ForceMode.Impulse: linearVelocity += _force / Mathf.Max(mass, 1e-7f); break;
                case ForceMode.VelocityChange: linearVelocity += _force; break;
            }
        }

        internal bool Live => !destroyed && gameObject != null && gameObject.activeInHierarchy && gameObject.scene.isLoaded;

        /// <summary>One step of free flight: gravity, damping, then the transform moves by the velocity.</summary>
        internal void Integrate(float _dt) {
            Vector3 v = linearVelocity;
            if (useGravity) v += Physics.gravity * _dt;
            v *= 1f / (1f + _dt * linearDamping);
            linearVelocity = v;
            transform.position += v * _dt;
            Vector3 w = angularVelocity * (1f / (1f + _dt * angularDamping));
            angularVelocity = w;
            if (w.sqrMagnitude > 1e-12f)
                transform.rotation = Quaternion.AngleAxis(w.magnitude * _dt * Mathf.Rad2Deg, w.normalized) * transform.rotation;
        }
    }
}
