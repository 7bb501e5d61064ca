/*
 * Test turret that is armed on the state-authority side when a skill object cast by another unit
 * hits it, and then repeatedly casts that skill back at the caster. Arming stores the skill, the
 * caster and the caster's perks. Each network tick, while the caster is within radius, it aims its
 * eyes at the caster's body and fires when the cooldown runs out. Console narration reports the
 * target and spell only when they change.
 */
using UnityEngine;
using Fusion;
using EvraRex;

namespace chronicle
{
	public class UnitTurret : Unit
	{
		[Header("Turret")]
		[SerializeField] [Tooltip("It only shoots the player who armed it, and only inside this radius. Step out to watch a status decay without it being reapplied.")]
		private float radius = 12f;

		[SerializeField] [Tooltip("Seconds between shots.")]
		private float interval = 4f;

		[SerializeField] [Tooltip("How far in front of the eyes a shot starts. Must clear this unit's own collider, or the projectile hits the turret the instant it spawns.")]
		private float muzzleDistance = 1.5f;

		[SerializeField] [Tooltip("Narrate arming and firing to the console. On by default - this is a test rig, and reading back what it thinks it is doing is the point of it.")]
		private bool logToConsole = true;

		private Skill.SkillNetworked learned;
		private UnitBase armedBy;
		private float cooldown;

		private UnitBase aimTarget;
		private Collider aimCollider;

		private UnitBase loggedTarget;
		private string loggedTargetName;
		private string loggedSpell;

		public override void Spawned()
		{
			base.Spawned();

			// A muzzle is created only when none is assigned, placed muzzleDistance ahead of the
			// eyes, or of the root if there are no eyes.
			if (spellSpawn == null)
			{
				GameObject _spot = new GameObject("SpellSpawn (turret)");

				_spot.transform.SetParent(eyes != null ? eyes : transform, false);
				_spot.transform.localPosition = new Vector3(0f, 0f, muzzleDistance);

				spellSpawn = _spot.transform;
			}
		}

		public void OnCollisionEnter(Collision _collision)
		{
			if (Object == null || !Object.HasStateAuthority)
				return;

			SkillInteraction _sigil = _collision.gameObject.GetComponentInParent<SkillInteraction>();

			if (_sigil == null || _sigil.skill == null || _sigil.caster == null)
				return;

			// A skill cast by this turret is ignored, so its own shots cannot re-arm it.
			if (_sigil.caster == this)
				return;

			learned = _sigil.skill.networked;
			armedBy = _sigil.caster;

			// ToSkill later builds the skill from these perks, so the shot uses the arming
			// caster's perks.
			perksDict = _sigil.caster.perksDict;
			// Re-arming restarts the countdown, so the first shot comes a full interval after the
			// hit.
			cooldown = interval;

			if (armedBy != loggedTarget)
			{
				loggedTarget = armedBy;
				loggedTargetName = armedBy.name;

				Say("target -> " + Value(loggedTargetName));
			}

			string _spell = Describe(learned);

			if (_spell != loggedSpell)
			{
				loggedSpell = _spell;

				Say("loaded -> " + Value(_spell));
			}
		}

		public override void FixedUpdateNetwork()
		{
			base.FixedUpdateNetwork();

			if (Object == null || !Object.HasStateAuthority)
				return;

			if (MatchFreeze.IsFrozen)
				return;

			// The loss is reported once; clearing the name stops it repeating on later ticks.
			if (armedBy == null && loggedTargetName != null)
			{
				Say("target lost " + Value(loggedTargetName));

				loggedTarget = null;
				loggedTargetName = null;
			}

			if (learned.skillId == 0 || armedBy == null || perksDict == null)
				return;

			// Out of range the cooldown is held full, so with interval 4 a target that steps back
			// in waits 4 seconds before the next shot.
			if (Vector3.Distance(transform.position, armedBy.transform.position) > radius)
			{
				cooldown = interval;
				return;
			}

			Aim();

			cooldown -= Runner.DeltaTime;

			if (cooldown > 0f)
				return;

			// Resetting before the build means a failed ToSkill waits a whole interval instead of
			// retrying every tick.
			cooldown = interval;

			Skill _skill = learned.ToSkill(perksDict);

			if (_skill == null)
			{
				Say("cannot build " + Value(loggedSpell) + " - ToSkill gave nothing back");
				return;
			}

			Say("casting " + Value(loggedSpell) + " at " + Value(loggedTargetName));

			_skill.Cast(this);
		}

		private void Aim()
		{
			if (eyes == null)
				return;

			Vector3 _direction = AimPoint(armedBy) - eyes.position;

			// A near-zero direction is skipped because LookRotation has no meaningful rotation for
			// it.
			if (_direction.sqrMagnitude < 0.0001f)
				return;

			eyes.rotation = Quaternion.LookRotation(_direction);
		}

		// Aim for the target's body centre rather than its feet.
		private Vector3 AimPoint(UnitBase _target)
		{
			// The body collider is looked up only when the target changes.
			if (_target != aimTarget)
			{
				aimTarget = _target;
				aimCollider = FindBodyCollider(_target);
			}

			if (aimCollider != null)
				return aimCollider.bounds.center;

			return _target.transform.position + Vector3.up;
		}

		// A dummy has a CharacterController; a player does not, so fall back to its
		// largest solid capsule.
		private static Collider FindBodyCollider(UnitBase _unit)
		{
			if (_unit == null)
				return null;

			CharacterController _controller = _unit.GetComponent<CharacterController>();

			if (_controller != null)
				return _controller;

			Collider _best = null;
			float _bestSize = 0f;

			foreach (CapsuleCollider _capsule in _unit.GetComponentsInChildren<CapsuleCollider>())
			{
				if (_capsule.isTrigger)
					continue;

				float _size = _capsule.bounds.size.sqrMagnitude;

				// Strictly larger wins, so among equal capsules the first one found is kept.
				if (_size <= _bestSize)
					continue;

				_best = _capsule;
				_bestSize = _size;
			}

			return _best;
		}

		private static string Describe(Skill.SkillNetworked _spell)
		{
			if (_spell.skillId == 0)
				return "nothing";

			string _slots = "";

			for (int _slot = 1; _slot <= 8; _slot++)
				_slots += (_slot > 1 ? "," : "") + _spell[_slot];

			return "id " + _spell.skillId + " slots " + _slots;
		}

		// Brace every value so a blank target or spell cannot look like a missing word.
		private static string Value(string _text)
		{
			return EvraRex.Debug.Colorize("[" + (_text ?? "none") + "]", EvraRex.Debug.blue);
		}

		private void Say(string _message)
		{
			if (!logToConsole)
				return;

			UnityEngine.Debug.Log(EvraRex.Debug.Colorize("[UnitTurret]:", EvraRex.Debug.yellow) + " " + _message);
		}
	}
}
