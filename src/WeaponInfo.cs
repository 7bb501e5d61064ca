using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// A weapon as the calculations see it: either mirrored from a <see cref="Weapon"/> prefab
    /// or built from values and filled in with the builder methods.
    /// </summary>
    public class WeaponInfo
    {
        /// <summary>
        /// The light attack's clip length - the reference <see cref="WeaponAttackMath.AttackSpeed"/>
        /// divides by. 1.0 by default.
        /// </summary>
        public float lightClipLength { get; private set; } = 1.0f;
        /// <summary>
        /// The heavy attack's clip length. 1.0 by default.
        /// </summary>
        public float heavyClipLength { get; private set; } = 1.0f;

        /// <summary>
        /// The weapon's weight level.
        /// </summary>
        public int weightLevel { get; private set; }
        /// <summary>
        /// The weapon's step on the class axis.
        /// </summary>
        public int axisStep { get; private set; }

        /// <summary>
        /// Light attack duration in seconds.
        /// </summary>
        public float lightDuration { get; private set; } = 1.0f;
        /// <summary>
        /// Heavy attack duration in seconds.
        /// </summary>
        public float heavyDuration { get; private set; } = 1.0f;

        /// <summary>
        /// See <see cref="Weapon.nameKey"/>.
        /// </summary>
        public string name { get; private set; }

        /// <summary>
        /// The prefab's key.
        /// </summary>
        public string prefab { get; private set; }

        /// <summary>
        /// The animation layer the weapon uses.
        /// </summary>
        public int animatorIndex { get; private set; }

        /// <summary>
        /// The kind of damage the weapon deals.
        /// </summary>
        public WeaponDamageType damageType { get; private set; }

        /// <summary>
        /// Which hands the weapon is held in.
        /// </summary>
        public WeaponHands hands { get; private set; }
        /// <summary>
        /// Light attack damage.
        /// </summary>
        public float lightDamage { get; private set; }
        /// <summary>
        /// Heavy attack damage.
        /// </summary>
        public float heavyDamage { get; private set; }
        /// <summary>
        /// Light attack stamina cost.
        /// </summary>
        public float lightStamina { get; private set; }
        /// <summary>
        /// Heavy attack stamina cost.
        /// </summary>
        public float heavyStamina { get; private set; }
        /// <summary>
        /// Strength scaling - not read by the formulas.
        /// </summary>
        public float strengthScaling { get; private set; }

        /// <summary>
        /// From the weapon prefab itself.
        /// </summary>
        public WeaponInfo( Weapon _weapon, string _prefab )
        {
            // Attack values and clip lengths are copied too, so no builder call is needed after
            // this constructor.
            weightLevel = _weapon.weightLevel;
            axisStep = _weapon.axisStep;
            name = _weapon.nameKey;
            prefab = _prefab;
            animatorIndex = _weapon.animatorIndex;
            damageType = _weapon.damageType;
            hands = _weapon.hands;
            lightClipLength = _weapon.lightClipLength;
            heavyClipLength = _weapon.heavyClipLength;
            lightDamage = _weapon.lightDamage;
            heavyDamage = _weapon.heavyDamage;
            lightStamina = _weapon.lightStamina;
            heavyStamina = _weapon.heavyStamina;
            lightDuration = _weapon.lightDuration;
            heavyDuration = _weapon.heavyDuration;
            strengthScaling = _weapon.strengthScaling;
        }

        /// <summary>
        /// From values; attack values and clip lengths are set with the builder methods.
        /// </summary>
        public WeaponInfo(
            int _weightLevel,
            int _axisStep,
            string _name,
            string _prefab,
            int _animatorIndex = 0,
            WeaponDamageType _damageType = WeaponDamageType.Slashing,
            WeaponHands _hands = WeaponHands.Right ) {
            // Durations and clip lengths stay 1.0 and damage and stamina stay 0 until the builder
            // methods are called.
            weightLevel    = _weightLevel;
            axisStep       = _axisStep;
            name           = _name;
            prefab         = _prefab;
            animatorIndex  = _animatorIndex;
            damageType     = _damageType;
            hands          = _hands;
        }

        /// <summary>
        /// Sets the attack values and returns this instance.
        /// </summary>
        public WeaponInfo WithAttackValues( float _lightDamage, float _heavyDamage, float _lightStamina, float _heavyStamina, float _lightDuration, float _heavyDuration, float _strengthScaling ) {
            // Mutates this instance and returns it, so every holder of the object sees the new
            // values.
            lightDamage     = _lightDamage;
            heavyDamage     = _heavyDamage;
            lightStamina    = _lightStamina;
            heavyStamina    = _heavyStamina;
            lightDuration   = _lightDuration;
            heavyDuration   = _heavyDuration;
            strengthScaling = _strengthScaling;
            return this;
        }

        /// <summary>
        /// Sets the clip lengths and returns this instance.
        /// </summary>
        public WeaponInfo WithClipLengths( float _light, float _heavy ) {
            lightClipLength = _light;
            heavyClipLength = _heavy;
            return this;
        }
    }
}
