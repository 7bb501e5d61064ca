using System;
using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// Which hands the weapon is held in.
    /// </summary>
    public enum WeaponHands { Right = 0, Left = 1, Both = 2 }

    /// <summary>
    /// A weapon on its prefab: the designer-side combat values, mirrored at runtime into
    /// a <see cref="WeaponInfo"/>.
    /// </summary>
    public class Weapon : MonoBehaviour
    {
        [Header("Axis")]

        /// <summary>
        /// The weapon's weight level.
        /// </summary>
        [Range(-6,6)]
        public int weightLevel = 0;

        /// <summary>
        /// The weapon's step on the class axis.
        /// </summary>
        public int axisStep = 0;

        [Header("Hands & Animation")]

        /// <summary>
        /// Which hands the weapon is held in.
        /// </summary>
        public WeaponHands hands = WeaponHands.Right;
        /// <summary>
        /// The animation layer the weapon uses.
        /// </summary>
        public int animatorIndex = 0;

        /// <summary>
        /// Localization key of the weapon's name.
        /// </summary>
        public string nameKey = "";

        /// <summary>
        /// The kind of damage the weapon deals.
        /// </summary>
        public WeaponDamageType damageType = WeaponDamageType.Slashing;

        /// <summary>
        /// The light attack's animation clip length in seconds.
        /// </summary>
        [Min (0.01f)]
        public float lightClipLength = 1.0f;
        /// <summary>
        /// The heavy attack's animation clip length in seconds.
        /// </summary>
        [Min (0.01f)]
        public float heavyClipLength = 1.0f;

        [Header("Light Attack")]
        public float lightDamage = 9.0f;
        public float lightStamina = 5.0f;
        [Min(0.01f)]
        public float lightDuration = 0.5f;

        [Header("Heavy Attack")]
        public float heavyDamage = 20.0f;
        public float heavyStamina = 11.0f;
        [Min(0.01f)]
        public float heavyDuration = 0.91f;

        [Header("Scaling")]
        public float strengthScaling = 1.0f;

        [Header("Hit")]

        /// <summary>
        /// The hit volumes: the colliders the hit scan queries while a swing is open. No
        /// colliders, no hit.
        /// </summary>
        public System.Collections.Generic.List<Collider> impactVolumes = new System.Collections.Generic.List<Collider>();
    }
}
