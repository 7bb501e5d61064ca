using UnityEngine;

namespace chronicle
{
    // The hero animator's parameter names and defaults, kept in one place so that a
    // test can read them, plus the small pure helpers that feed them.
    public static class HeroAnimator
    {
        public const string WALK = "Walk";             // bool
        public const string WALK_MULTIPLIER = "WalkAnimationMultiplier"; // float
        public const string CAST = "Cast";             // trigger
        public const string WEAPON = "Weapon";         // int, which weapon is drawn
        public const string ATTACK = "Attack";         // trigger
        public const string HIT = "Hit";               // trigger
        public const string REVIVED = "Revived";       // trigger
        public const string DEAD = "Dead";             // trigger
        public const string HEAVY_ATTACK = "HeavyAttack"; // bool
        public const string ATTACK_SPEED = "AttackSpeed"; // float
        public const string MOVE_X = "MoveX";             // float, planar velocity along the hero's right
        public const string MOVE_Z = "MoveZ";             // float, planar velocity along the hero's forward
        public const string GROUNDED = "Grounded";        // bool
        public const string VERTICAL_SPEED = "VerticalSpeed"; // float
        public const string AIR_TIME = "AirTime";         // float, how long the hero has been off the ground
        public const string DASH_X = "DashX";             // float
        public const string DASH_Z = "DashZ";             // float
        public const string DASH = "Dash";                // bool
        public const string AIR_DASH = "AirDash";         // bool
        public const string IS_DEAD = "IsDead";           // bool

        public const float JUMP_MIN_UP_SPEED = 1f;
        public const float FALL_AFTER_AIR_SECONDS = 0.25f;
        public const float MOVE_DAMP_SECONDS = 0.1f;

        // Planar velocity in the hero's own frame: x along its right, y along its forward.
        public static Vector2 LocalPlanarVelocity(Vector3 _worldVelocity, float _yawDegrees)
        {
            // Rotating by minus the yaw turns world axes into the hero's frame; at a yaw of 90, a
            // world velocity of (1,0,0) becomes (0,1), straight ahead.
            Vector3 local = Quaternion.Euler(0f, -_yawDegrees, 0f) * new Vector3(_worldVelocity.x, 0f, _worldVelocity.z);
            return new Vector2(local.x, local.z);
        }

        // Whether _now falls inside the dash that ends at _dashEndTime.
        public static bool IsDashingAt(float _dashEndTime, float _dashDuration, float _now)
        {
            float start = _dashEndTime - _dashDuration;
            // The window is half-open: it includes the start and excludes the end, and a duration
            // of zero or less is never a dash.
            return _dashDuration > 0f && _now < _dashEndTime && _now >= start;
        }

        // A dash's direction in the hero's own frame, normalized; straight ahead when it has none.
        public static Vector2 LocalDashDirection(Vector3 _worldDirection, float _yawDegrees)
        {
            Vector2 local = LocalPlanarVelocity(_worldDirection, _yawDegrees);
            // Near-zero directions become Vector2.up, which matches the DASH_Z default of 1.
            return local.sqrMagnitude < 1e-4f ? Vector2.up : local.normalized;
        }

        // Time off the ground: reset when grounded, otherwise accumulated.
        public static float AirTime(float _previous, bool _grounded, float _deltaTime)
        {
            return _grounded ? 0f : _previous + Mathf.Max(0f, _deltaTime);
        }

        // Whether the skill plays the cast animation: every skill but attacks and dashes.
        public static bool IsSpellCast(int _skillId)
        {
            // Ids of zero or below never play a cast.
            if (_skillId <= 0) return false;
            GameMode_withChronicle.SkillID skill = (GameMode_withChronicle.SkillID)_skillId;
            return !(skill == GameMode_withChronicle.SkillID.WeaponAttack_Light
                     || skill == GameMode_withChronicle.SkillID.WeaponAttack_Heavy
                     || skill == GameMode_withChronicle.SkillID.Dash
                     || skill == GameMode_withChronicle.SkillID.AirDash);
        }

        // The body parts of the upper-body layer.
        public static bool IsUpperBody(AvatarMaskBodyPart _part)
        {
            return _part == AvatarMaskBodyPart.Body || _part == AvatarMaskBodyPart.Head || _part == AvatarMaskBodyPart.LeftArm
                   || _part == AvatarMaskBodyPart.RightArm || _part == AvatarMaskBodyPart.LeftFingers
                   || _part == AvatarMaskBodyPart.RightFingers || _part == AvatarMaskBodyPart.LeftHandIK
                   || _part == AvatarMaskBodyPart.RightHandIK;
        }

        public readonly struct Parameter
        {
            public readonly string name;
            public readonly AnimatorControllerParameterType type;
            public readonly float defaultFloat;
            public readonly bool defaultBool;

            public Parameter(string _name, AnimatorControllerParameterType _type, float _defaultFloat = 0f, bool _defaultBool = false)
            {
                name = _name;
                type = _type;
                defaultFloat = _defaultFloat;
                defaultBool = _defaultBool;
            }
        }

        /// <summary>
        /// The defaults here should match the animator controller. GROUNDED starts true;
        /// ATTACK_SPEED and DASH_Z start at 1.
        /// </summary>
        public static readonly Parameter[] PARAMETERS = new[]
        {
            new Parameter(WALK, AnimatorControllerParameterType.Bool),
            new Parameter(WALK_MULTIPLIER, AnimatorControllerParameterType.Float),
            new Parameter(CAST, AnimatorControllerParameterType.Trigger),
            new Parameter(WEAPON, AnimatorControllerParameterType.Int),
            new Parameter(ATTACK, AnimatorControllerParameterType.Trigger),
            new Parameter(HIT, AnimatorControllerParameterType.Trigger),
            new Parameter(REVIVED, AnimatorControllerParameterType.Trigger),
            new Parameter(DEAD, AnimatorControllerParameterType.Trigger),
            new Parameter(HEAVY_ATTACK, AnimatorControllerParameterType.Bool),
            new Parameter(ATTACK_SPEED, AnimatorControllerParameterType.Float, 1f),
            new Parameter(MOVE_X, AnimatorControllerParameterType.Float),
            new Parameter(MOVE_Z, AnimatorControllerParameterType.Float),
            new Parameter(GROUNDED, AnimatorControllerParameterType.Bool, 0f, true),
            new Parameter(VERTICAL_SPEED, AnimatorControllerParameterType.Float),
            new Parameter(AIR_TIME, AnimatorControllerParameterType.Float),
            new Parameter(DASH, AnimatorControllerParameterType.Bool),
            new Parameter(AIR_DASH, AnimatorControllerParameterType.Bool),
            new Parameter(DASH_X, AnimatorControllerParameterType.Float),
            new Parameter(DASH_Z, AnimatorControllerParameterType.Float, 1f),
            new Parameter(IS_DEAD, AnimatorControllerParameterType.Bool)
        };
    }
}
