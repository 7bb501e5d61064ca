// Stand-in for the Fusion KCC add-on's KCCData: the movement state of one KCC step, read and written by the KCC and its processors.
using UnityEngine;

namespace Fusion.Addons.KCC
{
    /// <summary>The state of a KCC: positions, look, the velocities the stages compute, and the ground found.</summary>
    public class KCCData
    {
        public float DeltaTime;

        /// <summary>Position at the start of the step.</summary>
        public Vector3 BasePosition;
        /// <summary>Position the step moves to.</summary>
        public Vector3 TargetPosition;

        public float LookPitch;
        public float LookYaw;

        /// <summary>The direction the owner asked for (SetInputDirection).</summary>
        public Vector3 InputDirection;
        /// <summary>Impulse of a pending jump (Jump), turned into dynamic velocity by the step.</summary>
        public Vector3 JumpImpulse;
        /// <summary>Ticks since the last jump started, 1 on the tick of the jump.</summary>
        public int JumpFrames;
        public Vector3 Gravity;

        public Vector3 DynamicVelocity;
        public Vector3 KinematicDirection;
        public float KinematicSpeed;
        public Vector3 KinematicVelocity;

        /// <summary>The velocity the KCC actually moved with in the last step.</summary>
        public Vector3 RealVelocity;

        public bool IsGrounded;
        public bool WasGrounded;
        public bool IsSteppingUp;
        public bool WasSteppingUp;
        public bool IsSnappingToGround;
        public Vector3 GroundNormal;
        public Vector3 GroundTangent;
        public Vector3 GroundPosition;
        public float GroundDistance;
        public float GroundAngle;

        public Quaternion TransformRotation => Quaternion.Euler(0f, LookYaw, 0f);
        public Quaternion LookRotation => Quaternion.Euler(LookPitch, LookYaw, 0f);

        public Vector2 GetLookRotation(bool _pitch = true, bool _yaw = true) => new Vector2(_pitch ? LookPitch : 0f, _yaw ? LookYaw : 0f);

        public void CopyFromOther(KCCData _other)
        {
            DeltaTime = _other.DeltaTime;
            BasePosition = _other.BasePosition;
            TargetPosition = _other.TargetPosition;
            LookPitch = _other.LookPitch;
            LookYaw = _other.LookYaw;
            InputDirection = _other.InputDirection;
            JumpImpulse = _other.JumpImpulse;
            JumpFrames = _other.JumpFrames;
            Gravity = _other.Gravity;
            DynamicVelocity = _other.DynamicVelocity;
            KinematicDirection = _other.KinematicDirection;
            KinematicSpeed = _other.KinematicSpeed;
            KinematicVelocity = _other.KinematicVelocity;
            RealVelocity = _other.RealVelocity;
            IsGrounded = _other.IsGrounded;
            WasGrounded = _other.WasGrounded;
            IsSteppingUp = _other.IsSteppingUp;
            WasSteppingUp = _other.WasSteppingUp;
            IsSnappingToGround = _other.IsSnappingToGround;
            GroundNormal = _other.GroundNormal;
            GroundTangent = _other.GroundTangent;
            GroundPosition = _other.GroundPosition;
            GroundDistance = _other.GroundDistance;
            GroundAngle = _other.GroundAngle;
        }
    }
}
