using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace chronicle
{
    public class SkillInteraction : ChronicleObject
    {
        public UnitBase caster { get; private set; }
        public Skill skill { get; private set; }
        public float lifetime { get; private set; }

        /// <summary>Delayed XP awaiting its enemy-hit trigger. Armed only when the ledger carries an EnemyHit XP term.</summary>
        public XpCharge xpCharge { get; private set; }

        [Networked]
        private Skill.SkillNetworked networkedSkill { get; set; }

        [Networked]
        private NetworkId networkedCaster { get; set; }

        [Networked]
        private PlayerRef networkedOwner { get; set; }

        public override void Spawned()
        {
            base.Spawned();
            Init();
        }

        public override void FixedUpdateNetwork()
        {
            base.FixedUpdateNetwork();

            // While the match is frozen the lifetime clock stops, so frozen time does not count
            // toward expiry.
            if (MatchFreeze.IsFrozen) return;

            lifetime += Runner.DeltaTime;
            // A lifetime of zero or less means the object never expires on its own.
            if (this.skill.lifetime > 0 && lifetime >= this.skill.lifetime)
            {
                this.DestroyChronicleObject();
            }
        }

        void OnDestroy()
        {
            // Expires any pending delayed XP
            xpCharge?.Expire();
            
            // Makes sure the skill instance is cleaned up
            skill?.OnDestroy();
       }
        
        public void OnCollisionEnter(Collision _collision)
        {
            // Collisions can arrive before spawn or after despawn; without a valid network object
            // the networked fields cannot be read.
            if (this.Object == null || !this.Object.IsValid)
            {
                return;
            }

            // XP is paid before the skill sees the collision, and PayEnemyHit filters out the
            // caster, dead units and non-units.
            PayEnemyHit(_collision.gameObject.GetComponentInParent<UnitBase>());
            this.skill?.OnCollisionEnter(this.networkedOwner, this.gameObject, _collision);
        }

        public void OnCollisionStay(Collision _collision)
        {
            if (this.Object == null || !this.Object.IsValid)
            {
                return;
            }
            this.skill?.OnCollisionStay(this.networkedOwner, this.gameObject, _collision);
        }
        
        public void OnTriggerEnter(Collider _collider)
        {
            if (this.Object == null || !this.Object.IsValid)
            {
                return;
            }
            this.skill?.OnTriggerEnter(this.networkedOwner, this.gameObject, _collider);
        }
        
        public void InitByHost(UnitBase _caster, Skill _skill)
        {
            this.networkedSkill = _skill.networked;
            this.networkedCaster = _caster.Object.Id;
            // The input authority of the caster decides whose perks rebuild the skill on every
            // peer.
            this.networkedOwner = _caster.Object.InputAuthority;
        }
        
        private void Init()
        {
            if (Runner.TryFindObject(this.networkedCaster, out NetworkObject casterNetworked))
            {
                UnitBase requestedCaster = casterNetworked.GetComponentInParent<UnitBase>();
                this.caster = requestedCaster;
            }
            
            //Reconstructs the skill
            //Giving precedence to player perks that may have been modified during gameplay - e.g. new blueprints tested resulting in different skill behaviour
            //But fallback to perks that are recorded onto the projectile - e.g. if player does a skill, and perks are updated before it enters a state authority
            Dictionary<int, PerkState> playerUnitPerks = (GameModeManager.Instance.gameMode as IGameMode_withPlayer).GetPlayerPerks(this.networkedOwner) ?? caster?.perksDict ?? new Dictionary<int, PerkState>();
            this.skill = networkedSkill.ToSkill(playerUnitPerks);

            // Resolves the hit on the reconstructed skill and arms delayed XP when the ledger pays on an enemy hit.
            skill.ResolveHit(playerUnitPerks);
            Ledger ledger = skill.XpLedger(playerUnitPerks, XpContext.None);
            // Delayed XP is armed only for enemy-hit ledgers; other triggers leave xpCharge null,
            // which PayEnemyHit treats as nothing to pay.
            if (ledger.trigger == XpTrigger.EnemyHit)
            {
                xpCharge = XpCharge.Arm(ledger);
            }

            //Just gives the skill instance a reference back to the skill interaction
            this.skill.InitSkillInteraction(this.gameObject, this);
        }

        private void PayEnemyHit(UnitBase _hit)
        {
            // Only the peer with state authority over the caster pays XP, so a hit is not paid
            // once per peer.
            if (caster == null || caster.Object == null || !caster.Object.HasStateAuthority)
            {
                return;
            }
            if (xpCharge == null || _hit == null || _hit == caster || !_hit.IsAlive())
            {
                return;
            }
            caster.PayXpFromCallback(skill, xpCharge, XpTrigger.EnemyHit);
        }
    }
}
