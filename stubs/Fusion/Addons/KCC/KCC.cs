// Stand-in for the Fusion KCC add-on's KCC: a kinematic character controller that moves its transform each tick by input direction, speed, gravity and jumps over the ground the physics stand-in's queries find (or the plane y = 0).
using System.Collections.Generic;
using UnityEngine;

namespace Fusion.Addons.KCC
{
    /// <summary>
    /// Each tick (FixedUpdateNetwork, unless inactive or in manual update) a step runs the stages in order,
    /// each first doing its own part and then letting the processors that implement the stage's interface
    /// change the data (higher priority first): dynamic velocity (ground and air friction, gravity, jump
    /// impulse), kinematic direction (the input direction along the ground), kinematic speed, kinematic
    /// velocity (direction times speed); then it moves to base + velocity * dt, finds the ground below
    /// (stepping up ledges up to StepHeight, snapping down up to SnapDistance when it was grounded),
    /// runs the after-move stage and writes the transform. There is no sideways collision solving.
    /// Processors: Settings.Processors and the IKCCProcessor components on the KCC's GameObject.
    /// The KCC moves after the ordinary scripts of the tick, so the input they set is used the same tick.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    [RequireComponent(typeof(Rigidbody))]
    public class KCC : NetworkBehaviour
    {
        const float GROUND_FRICTION = 20f;
        const float AIR_FRICTION = 2f;
        const float CONTACT = 0.01f;
        const float PROBE_RANGE = 1000f;

        public KCCSettings Settings = new KCCSettings();

        readonly KCCData data = new KCCData();
        readonly List<IKCCProcessor> processors = new();
        readonly RaycastHit[] rayHits = new RaycastHit[32];
        readonly Collider[] overlapHits = new Collider[64];
        CapsuleCollider capsule;

        /// <summary>The KCC's data (one copy here: the fixed and the render data are the same).</summary>
        public KCCData Data => data;
        public KCCData FixedData => data;

        public bool IsActive { get; private set; } = true;
        public bool HasManualUpdate { get; private set; }

        /// <summary>The KCC's Rigidbody (the add-on requires one) is kinematic: the KCC moves it, physics does not.</summary>
        private void Awake()
        {
            Rigidbody body = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
        }

        public override void Spawned()
        {
            data.BasePosition = data.TargetPosition = transform.position;
            Vector3 euler = transform.rotation.eulerAngles;
            data.LookYaw = Mathf.DeltaAngle(0f, euler.y);
            data.LookPitch = 0f;
            CreateCollider();
        }

        public override void FixedUpdateNetwork()
        {
            if (!HasManualUpdate) Step();
        }

        // ---------------------------------------------------------------- control

        public void SetActive(bool _isActive)
        {
            IsActive = _isActive;
            if (capsule != null) capsule.enabled = _isActive;
            if (!_isActive) {
                data.DynamicVelocity = Vector3.zero;
                data.RealVelocity = Vector3.zero;
            }
        }

        /// <summary>In manual update the KCC does not step by itself.</summary>
        public void SetManualUpdate(bool _hasManualUpdate)
        {
            HasManualUpdate = _hasManualUpdate;
        }

        public void SetInputDirection(Vector3 _direction, bool _clampToNormalized = true)
        {
            data.InputDirection = _clampToNormalized && _direction.sqrMagnitude > 1f ? _direction.normalized : _direction;
        }

        public void Jump(Vector3 _impulse)
        {
            data.JumpImpulse += _impulse;
        }

        public void SetPosition(Vector3 _position)
        {
            transform.position = _position;
            data.BasePosition = data.TargetPosition = _position;
        }

        public void SetLookRotation(float _pitch, float _yaw, float _minPitch, float _maxPitch)
        {
            data.LookPitch = Mathf.Clamp(Mathf.DeltaAngle(0f, _pitch), _minPitch, _maxPitch);
            data.LookYaw = Mathf.DeltaAngle(0f, _yaw);
            transform.rotation = data.TransformRotation;
        }

        public void SetLookRotation(Quaternion _rotation)
        {
            Vector3 euler = _rotation.eulerAngles;
            SetLookRotation(euler.x, euler.y, -90f, 90f);
        }

        public Vector2 GetLookRotation(bool _pitch = true, bool _yaw = true) => data.GetLookRotation(_pitch, _yaw);

        // ---------------------------------------------------------------- step

        void Step()
        {
            if (!IsActive || Runner == null) return;
            KCCData d = data;
            float dt = Runner.DeltaTime;
            d.DeltaTime = dt;
            d.WasGrounded = d.IsGrounded;
            d.WasSteppingUp = d.IsSteppingUp;
            d.IsSteppingUp = false;
            d.IsSnappingToGround = false;
            d.BasePosition = transform.position;
            d.TargetPosition = d.BasePosition;
            d.Gravity = UnityEngine.Physics.gravity;
            CollectProcessors();

            // Dynamic velocity: friction, gravity, the jump.
            float friction = Mathf.Max(0f, 1f - (d.IsGrounded ? GROUND_FRICTION : AIR_FRICTION) * dt);
            d.DynamicVelocity = new Vector3(d.DynamicVelocity.x * friction, d.DynamicVelocity.y, d.DynamicVelocity.z * friction);
            if (d.IsGrounded && d.DynamicVelocity.y < 0f) d.DynamicVelocity.y = 0f;
            else if (!d.IsGrounded) d.DynamicVelocity += d.Gravity * dt;
            d.JumpFrames = 0;
            if (d.JumpImpulse != Vector3.zero) {
                d.DynamicVelocity += d.JumpImpulse / Mass();
                d.JumpImpulse = Vector3.zero;
                d.JumpFrames = 1;
                d.IsGrounded = false;
            }
            Execute<ISetDynamicVelocity>(d);

            // Kinematic velocity: the input direction along the ground, times the speed the processors set.
            Vector3 input = d.InputDirection;
            if (d.IsGrounded && input != Vector3.zero && KCCPhysicsUtility.ProjectOnGround(d.GroundNormal, input, out Vector3 along))
                input = along.normalized * input.magnitude;
            d.KinematicDirection = input;
            Execute<ISetKinematicDirection>(d);
            d.KinematicSpeed = 0f;
            Execute<ISetKinematicSpeed>(d);
            d.KinematicVelocity = d.KinematicDirection * d.KinematicSpeed;
            Execute<ISetKinematicVelocity>(d);

            // Move, then find the ground.
            Vector3 velocity = d.KinematicVelocity + d.DynamicVelocity;
            d.TargetPosition = d.BasePosition + velocity * dt;
            SettleOnGround(d, d.DynamicVelocity.y > 0.001f);
            foreach (IKCCProcessor p in processors)
                if (p is IAfterMoveStep s) Run(() => s.Execute(AfterMoveStep.Instance, this, d));

            if (d.IsGrounded && d.DynamicVelocity.y < 0f) d.DynamicVelocity.y = 0f;
            transform.position = d.TargetPosition;
            transform.rotation = d.TransformRotation;
            d.RealVelocity = (d.TargetPosition - d.BasePosition) / dt;
        }

        float Mass()
        {
            Rigidbody body = GetComponent<Rigidbody>();
            return body != null && body.mass > 0f ? body.mass : 1f;
        }

        void CollectProcessors()
        {
            processors.Clear();
            foreach (UnityEngine.Object o in Settings.Processors) {
                IKCCProcessor p = o is IKCCProcessorProvider provider ? provider.GetProcessor() : o as IKCCProcessor;
                if (p != null && !processors.Contains(p)) processors.Add(p);
            }
            foreach (IKCCProcessor p in GetComponents<IKCCProcessor>())
                if (!processors.Contains(p)) processors.Add(p);
            processors.RemoveAll(_p => _p is UnityEngine.Object o && o == null || !_p.IsActive(this));
            // Higher priority first; equal priorities keep their order.
            var ordered = new List<IKCCProcessor>(processors);
            ordered.Sort((_a, _b) => {
                int c = _b.GetPriority(this).CompareTo(_a.GetPriority(this));
                return c != 0 ? c : processors.IndexOf(_a).CompareTo(processors.IndexOf(_b));
            });
            processors.Clear();
            processors.AddRange(ordered);
        }

        void Execute<TStage>(KCCData _data) where TStage : class, IKCCStage<TStage>
        {
            foreach (IKCCProcessor p in processors)
                if (p is TStage stage) Run(() => stage.Execute(stage, this, _data));
        }

        void Run(System.Action _action)
        {
            try { _action(); } catch (System.Exception e) { Debug.LogException(e); }
        }

        /// <summary>Puts the target position on the ground below it, where there is one in reach.</summary>
        void SettleOnGround(KCCData _d, bool _rising)
        {
            Vector3 target = _d.TargetPosition;
            float top = Mathf.Max(_d.BasePosition.y, target.y) + Settings.StepHeight;
            float reach = _d.WasGrounded && !_rising ? Settings.SnapDistance : CONTACT;
            if (!_rising && FindGround(new Vector3(target.x, top, target.z), null, out Vector3 ground, out Vector3 normal) && target.y <= ground.y + reach) {
                if (ground.y > _d.BasePosition.y + CONTACT && _d.WasGrounded) _d.IsSteppingUp = true;
                else if (target.y > ground.y + CONTACT) _d.IsSnappingToGround = true;
                target.y = ground.y;
                _d.TargetPosition = target;
                SetGround(_d, ground, normal);
                return;
            }
            ClearGround(_d);
        }

        void SetGround(KCCData _d, Vector3 _ground, Vector3 _normal)
        {
            _d.IsGrounded = true;
            _d.GroundPosition = _ground;
            _d.GroundNormal = _normal;
            _d.GroundDistance = Mathf.Max(0f, _d.TargetPosition.y - _ground.y);
            _d.GroundAngle = Vector3.Angle(_normal, Vector3.up);
            Vector3 heading = _d.KinematicDirection != Vector3.zero ? _d.KinematicDirection : transform.forward;
            _d.GroundTangent = KCCPhysicsUtility.ProjectOnGround(_normal, heading.OnlyXZ(), out Vector3 tangent) ? tangent.normalized : Vector3.zero;
        }

        static void ClearGround(KCCData _d)
        {
            _d.IsGrounded = false;
            _d.GroundPosition = Vector3.zero;
            _d.GroundNormal = Vector3.zero;
            _d.GroundTangent = Vector3.zero;
            _d.GroundDistance = 0f;
            _d.GroundAngle = 0f;
        }

        /// <summary>The first surface straight below _origin: a collider that is not this KCC's own (only those of _only when given),
        /// or, where no collider lies below at all, the plane y = 0.</summary>
        bool FindGround(Vector3 _origin, List<Collider> _only, out Vector3 _point, out Vector3 _normal)
        {
            int count = UnityEngine.Physics.RaycastNonAlloc(_origin, Vector3.down, rayHits, PROBE_RANGE, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool anyCollider = false;
            _point = default;
            _normal = Vector3.up;
            for (int i = 0; i < count; i++) {
                Collider c = rayHits[i].collider;
                if (c == null || IsOwn(c)) continue;
                anyCollider = true;
                if (_only != null && !_only.Contains(c)) continue;
                if (rayHits[i].distance < best) {
                    best = rayHits[i].distance;
                    _point = rayHits[i].point;
                    _normal = rayHits[i].normal.y > 0f ? rayHits[i].normal : Vector3.up;
                }
            }
            if (best < float.MaxValue) return true;
            if (anyCollider || _origin.y < 0f) return false;
            _point = new Vector3(_origin.x, 0f, _origin.z);
            return true;
        }

        bool IsOwn(Collider _collider) => _collider.transform.IsChildOf(transform);

        // ---------------------------------------------------------------- queries

        /// <summary>The colliders (not this KCC's own) that overlap a capsule standing at _position.</summary>
        public void CapsuleOverlap(KCCOverlapInfo _overlapInfo, Vector3 _position, float _radius, float _height, QueryTriggerInteraction _triggerInteraction)
        {
            _overlapInfo.colliders.Clear();
            Vector3 bottom = _position + Vector3.up * _radius;
            Vector3 top = _position + Vector3.up * Mathf.Max(_radius, _height - _radius);
            int count = UnityEngine.Physics.OverlapCapsuleNonAlloc(bottom, top, _radius, overlapHits, ~0, _triggerInteraction);
            for (int i = 0; i < count; i++)
                if (overlapHits[i] != null && !IsOwn(overlapHits[i])) _overlapInfo.colliders.Add(overlapHits[i]);
        }

        /// <summary>Pushes _data's target position up out of the ground among the overlapped colliders and sets its ground state.
        /// (Only vertical resolution: sideways penetration is left as it is.)</summary>
        public void ResolvePenetration(KCCOverlapInfo _overlapInfo, KCCData _data, int depenetrationPasses, bool allowStepOffset, bool allowSnapToGround)
        {
            Vector3 target = _data.TargetPosition;
            float radius = Settings.Radius;
            Vector3 origin = target + Vector3.up * radius;
            if (_overlapInfo.ColliderHitCount > 0 && FindGround(origin, _overlapInfo.colliders, out Vector3 ground, out Vector3 normal) && ground.y >= target.y - CONTACT) {
                target.y = Mathf.Max(target.y, ground.y);
                _data.TargetPosition = target;
                SetGround(_data, ground, normal);
                return;
            }
            ClearGround(_data);
        }

        // ---------------------------------------------------------------- collider

        /// <summary>The KCC's capsule lives on a child named KCCCollider, as the add-on makes it.</summary>
        void CreateCollider()
        {
            Transform child = transform.Find("KCCCollider");
            GameObject go = child != null ? child.gameObject : new GameObject("KCCCollider");
            if (child == null) {
                go.layer = Settings.ColliderLayer;
                go.transform.SetParent(transform, false);
            }
            capsule = go.GetComponent<CapsuleCollider>() ?? go.AddComponent<CapsuleCollider>();
            capsule.radius = Settings.Radius;
            capsule.height = Settings.Height;
            capsule.center = new Vector3(0f, Settings.Height * 0.5f, 0f);
            capsule.enabled = IsActive;
        }
    }
}
