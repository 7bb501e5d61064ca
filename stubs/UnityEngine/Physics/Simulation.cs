// Stand-in for Unity's physics step and its messages: non-kinematic bodies fly under gravity and are pushed
// out of solid colliders; OnTriggerEnter/Stay/Exit and OnCollisionEnter/Stay/Exit reach the scripts as in Unity.
// Also Collision, ContactPoint and Pose.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    /// <summary>
    /// Unity's ContactPoint also carries impulse, which this stub lacks.
    /// </summary>
    public struct ContactPoint {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float separation { get; internal set; }
        public Collider thisCollider { get; internal set; }
        public Collider otherCollider { get; internal set; }
    }

    /// <summary>What a script's OnCollisionEnter/Stay/Exit receives: the other side of the contact.</summary>
    public class Collision {
        internal ContactPoint[] contactsField = Array.Empty<ContactPoint>();
        public Collider collider { get; internal set; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Vector3 relativeVelocity { get; internal set; }
        public ContactPoint[] contacts => (ContactPoint[])contactsField.Clone();
    }

    /// <summary>
    /// Unity's Pose also has right, up, GetTransformedBy and equality operators, while this stub
    /// gives forward only.
    /// </summary>
    public struct Pose {
        public Vector3 position;
        public Quaternion rotation;
        public Pose(Vector3 _position, Quaternion _rotation) { position = _position; rotation = _rotation; }
        public static Pose identity => new Pose(Vector3.zero, Quaternion.identity);
        public Vector3 forward => rotation * Vector3.forward;
        public override string ToString() => $"({position}, {rotation})";
    }

    internal static class PhysicsWorld {
        static bool hooked;
        // The pairs touching after the last step: trigger pairs, and solid pairs with their contact.
        static Dictionary<(Collider, Collider), bool> touching = new();

        public static void Hook() {
            if (hooked) return;
            hooked = true;
            Headless.onFixedUpdate += () => { if (Physics.simulationMode == SimulationMode.FixedUpdate) Step(Time.fixedDeltaTime); };
            Headless.onUpdate += () => { if (Physics.simulationMode == SimulationMode.Update) Step(Time.deltaTime); };
        }

        static bool IsDynamic(Rigidbody _rb) => _rb != null && !_rb.isKinematic;

        public static void Step(float _dt) {
            if (_dt <= 0f) return;
            Rigidbody.all.RemoveAll(_r => _r.destroyed);
            foreach (Rigidbody rb in Rigidbody.all.ToList())
                if (rb.Live && !rb.isKinematic) rb.Integrate(_dt);

            var now = new Dictionary<(Collider, Collider), bool>();
            var contacts = new List<(Collider a, Collider b, Vector3 point, Vector3 normal, float depth)>();
            var cols = new List<(Collider c, Shape s, Bounds b, Rigidbody rb, bool body)>();
            foreach (Collider c in Physics.Candidates(null, Physics.AllLayers, QueryTriggerInteraction.Collide)) {
                if (!c.TryShape(out Shape s)) continue;
                Rigidbody r = c.attachedRigidbody;
                cols.Add((c, s, s.bounds, r, r != null || c is CharacterController));
            }
            for (int i = 0; i < cols.Count; i++) {
                var a = cols[i];
                for (int j = i + 1; j < cols.Count; j++) {
                    var b = cols[j];
                    if (!a.body && !b.body || a.rb != null && a.rb == b.rb) continue;
                    bool trigger = a.c.isTrigger || b.c.isTrigger;
                    if (!trigger && !IsDynamic(a.rb) && !IsDynamic(b.rb)) continue;
                    if (a.rb != null && !a.rb.detectCollisions || b.rb != null && !b.rb.detectCollisions) continue;
                    if (Separate(a.b, b.b) || !Geometry.Overlaps(a.s, b.s)) continue;
                    now[(a.c, b.c)] = trigger;
                    if (!trigger) contacts.Add(Resolve(a.c, a.rb, b.c, b.rb));
                }
            }

            // Enter and Stay for the pairs touching now, Exit for the pairs that parted (both still live).
            foreach (var pair in now) {
                bool stay = touching.ContainsKey(pair.Key);
                if (pair.Value) Trigger(pair.Key.Item1, pair.Key.Item2, stay ? "OnTriggerStay" : "OnTriggerEnter");
            }
            foreach (var c in contacts) Collide(c.a, c.b, c.point, c.normal, c.depth, touching.ContainsKey((c.a, c.b)) ? "OnCollisionStay" : "OnCollisionEnter");
            foreach (var pair in touching) {
                if (now.ContainsKey(pair.Key) || !pair.Key.Item1.Live || !pair.Key.Item2.Live) continue;
                if (pair.Value) Trigger(pair.Key.Item1, pair.Key.Item2, "OnTriggerExit");
                else Collide(pair.Key.Item1, pair.Key.Item2, Vector3.zero, Vector3.zero, 0f, "OnCollisionExit");
            }
            touching = now;
        }

        static bool Separate(Bounds _a, Bounds _b) =>
            _a.min.x > _b.max.x || _a.max.x < _b.min.x || _a.min.y > _b.max.y || _a.max.y < _b.min.y || _a.min.z > _b.max.z || _a.max.z < _b.min.z;

        /// <summary>Pushes the dynamic side(s) apart and takes the velocity into the surface away (with the bounce of the material).</summary>
        static (Collider, Collider, Vector3, Vector3, float) Resolve(Collider _a, Rigidbody _ra, Collider _b, Rigidbody _rb) {
            _a.TryShape(out Shape sa);
            _b.TryShape(out Shape sb);
            Geometry.Penetration(sa, sb, out Vector3 n, out float depth);
            Vector3 point = sb.ClosestPoint(sa.isBox ? sa.center : Geometry.ClosestOnSegment(sb.center, sa.a, sa.b));
            bool da = IsDynamic(_ra), db = IsDynamic(_rb);
            // Two dynamic bodies split the push evenly whatever their masses, while Unity's solver
            // weighs the response by mass.
            float share = da && db ? 0.5f : 1f;
            // The larger bounciness always wins here, regardless of bounceCombine, which defaults
            // to Average in Unity. Friction and spin from the contact are not applied in this
            // stub.
            float bounce = Mathf.Max(_a.sharedMaterial?.bounciness ?? 0f, _b.sharedMaterial?.bounciness ?? 0f);
            if (da) {
                _ra.transform.position += n * depth * share;
                float into = Vector3.Dot(_ra.linearVelocity, n);
                if (into < 0f) _ra.linearVelocity -= n * into * (1f + bounce);
            }
            if (db) {
                _rb.transform.position -= n * depth * share;
                float into = Vector3.Dot(_rb.linearVelocity, -n);
                if (into < 0f) _rb.linearVelocity += n * into * (1f + bounce);
            }
            return (_a, _b, point, n, depth);
        }

        static void Trigger(Collider _a, Collider _b, string _message) {
            Deliver(_a, _message, _b);
            Deliver(_b, _message, _a);
        }

        static void Collide(Collider _a, Collider _b, Vector3 _point, Vector3 _normal, float _depth, string _message) {
            Vector3 va = _a.attachedRigidbody?.linearVelocity ?? Vector3.zero, vb = _b.attachedRigidbody?.linearVelocity ?? Vector3.zero;
            var forA = new Collision { collider = _b, relativeVelocity = vb - va };
            var forB = new Collision { collider = _a, relativeVelocity = va - vb };
            if (_message != "OnCollisionExit") {
                // Each collision carries a single contact point in this stub, while Unity can
                // report several for one pair.
                forA.contactsField = new[] { new ContactPoint { point = _point, normal = _normal, separation = -_depth, thisCollider = _a, otherCollider = _b } };
                forB.contactsField = new[] { new ContactPoint { point = _point, normal = -_normal, separation = -_depth, thisCollider = _b, otherCollider = _a } };
            }
            Deliver(_a, _message, forA);
            Deliver(_b, _message, forB);
        }

        /// <summary>Sends the message to the scripts on the collider's object and, when it is elsewhere, on its Rigidbody's object
        /// (disabled scripts included, as Unity does).</summary>
        static void Deliver(Collider _self, string _message, object _argument) {
            if (!_self.Live) return;
            GameObject go = _self.gameObject;
            GameObject body = _self.attachedRigidbody?.gameObject;
            Send(go, _message, _argument);
            if (body != null && body != go) Send(body, _message, _argument);
        }

        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        static void Send(GameObject _go, string _message, object _argument) {
            foreach (MonoBehaviour m in _go.GetComponents<MonoBehaviour>()) {
                if (m.destroyed) continue;
                MethodInfo method = Find(m.GetType(), _message, _argument is Collision ? typeof(Collision) : typeof(Collider));
                if (method == null) continue;
                try { method.Invoke(m, method.GetParameters().Length == 0 ? null : new[] { _argument }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        static MethodInfo Find(Type _type, string _name, Type _argument) {
            if (methods.TryGetValue((_type, _name), out MethodInfo found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = _type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod(_name, flags, null, new[] { _argument }, null) ?? t.GetMethod(_name, flags, null, Type.EmptyTypes, null);
            return methods[(_type, _name)] = found;
        }
    }
}
