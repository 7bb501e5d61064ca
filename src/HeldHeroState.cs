/*
 * Captures a hero's health, mana, stamina, position, rotation and death flag, and writes them back
 * later. The UnitPlayer overloads wrap the unit in UnitHeldHero, which reads vitals from networked
 * fields and pose from its KCC when it has one. ApplyTo skips dead snapshots and dead heroes,
 * clamps vitals to the current maximums and teleports the hero. For units, only the state
 * authority writes.
 */
using Fusion;
using Fusion.Addons.KCC;
using UnityEngine;

namespace chronicle
{
    // The one per-player state a freeze must see untouched: vitals and position.
    public struct HeldHeroState
    {
        public float hp;
        public float mana;
        public float stamina;
        public Vector3 position;
        public Quaternion rotation;
        /// <summary>
        /// Set for a null hero, or when health is at or below zero.
        /// </summary>
        public bool dead;

        public static HeldHeroState Of(UnitPlayer _unit)
        {
            // A null unit becomes a null hero, giving a dead snapshot.
            return Of(_unit == null ? null : (IHeldHero)new UnitHeldHero(_unit));
        }

        public static HeldHeroState Of(IHeldHero _hero)
        {
            // A dead snapshot with identity rotation; ApplyTo will later skip it.
            if (_hero == null) return new HeldHeroState { dead = true, rotation = Quaternion.identity };
            // A hero with Health 0 is recorded dead even when its Dead flag is false.
            return new HeldHeroState {
                hp = _hero.Health,
                mana = _hero.Mana,
                stamina = _hero.Stamina,
                position = _hero.Position,
                rotation = _hero.Rotation,
                dead = _hero.Dead || _hero.Health <= 0f,
            };
        }

        public void ApplyTo(UnitPlayer _unit)
        {
            // Only the state authority writes the held state back.
            if (_unit == null || _unit.Object == null || !_unit.Object.HasStateAuthority) return;
            ApplyTo(new UnitHeldHero(_unit));
        }

        public void ApplyTo(IHeldHero _hero)
        {
            // A dead snapshot or a hero that is dead now leaves the hero untouched.
            if (dead || _hero == null || _hero.Dead) return;
            // Clamped against the maximum at apply time: held hp 120 with a current max of 100
            // restores 100.
            _hero.Health = Mathf.Clamp(hp, 0f, _hero.MaxHealth);
            _hero.Mana = Mathf.Clamp(mana, 0f, _hero.MaxMana);
            _hero.Stamina = Mathf.Clamp(stamina, 0f, _hero.MaxStamina);
            _hero.Teleport(position, rotation);
        }

        // A unit's live vitals and position, read through its KCC where it has one.
        private readonly struct UnitHeldHero : IHeldHero
        {
            private readonly UnitPlayer unit;
            /// <summary>
            /// Null when the unit has no KCC; position then comes from the transform, and Teleport
            /// does nothing.
            /// </summary>
            private readonly KCC kcc;

            public UnitHeldHero(UnitPlayer _unit)
            {
                unit = _unit;
                // The KCC is looked up once, when the wrapper is made.
                kcc = _unit.GetComponent<KCC>();
            }

            public bool Dead => unit.isDead;

            public float Health
            {
                get => unit.networkCurHealth;
                set => unit.networkCurHealth = value;
            }

            public float MaxHealth => unit.networkMaxHealth;

            public float Mana
            {
                get => unit.networkCurMana;
                set => unit.networkCurMana = value;
            }

            public float MaxMana => unit.networkMaxMana;

            public float Stamina
            {
                get => unit.networkCurStamina;
                set => unit.networkCurStamina = value;
            }

            public float MaxStamina => unit.networkMaxStamina;

            /// <summary>
            /// Reads the KCC's fixed-data target position rather than the transform.
            /// </summary>
            public Vector3 Position => kcc != null ? kcc.FixedData.TargetPosition : unit.transform.position;

            public Quaternion Rotation => kcc != null ? kcc.FixedData.LookRotation : unit.transform.rotation;

            // SetPosition, not transform.position: the KCC owns the unit's position.
            public void Teleport(Vector3 _position, Quaternion _rotation)
            {
                // Without a KCC the vitals are still restored, but position and rotation are not.
                if (kcc == null)
                {
                    Debug.LogWarning($"{nameof(HeldHeroState)}: {unit.name} has no KCC - the held position is not restored");
                    return;
                }
                kcc.SetPosition(_position);
                kcc.SetLookRotation(_rotation);
            }
        }
    }
}
