using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace chronicle
{
	// The NPC counterpart to Unit: a networked enemy realized from an archetype id and driven by an AiIntent instead of player input.
	public class UnitEnemy : Unit
	{
		const float MIN_PITCH = -85.0f;
		const float MAX_PITCH = 85.0f;
		const float MIN_SQR = 0.0001f;

		[Networked]
		public EnemyArchetypeId archetypeId { get; set; }

		public AiIntent intent;

		public EnemyArchetype archetype => EnemyArchetypes.Get (archetypeId);

		// Found among the children and cached once found.
		Animator cachedAnimator;
		bool animatorSearched;

		public override Animator currentAnimator
		{
			get
			{
				if (cachedAnimator == null && !animatorSearched)
				{
					cachedAnimator = GetComponentInChildren<Animator>();
					// Marked as searched only when found, so a missing Animator is looked up again
					// on every access until one appears.
					animatorSearched = cachedAnimator != null;
				}
				return cachedAnimator;
			}
		}

		// Direction-only dash intent, expressed relative to where the eyes face.
		public override Vector2 DashMoveInput => ToDashInput (intent.dashDirection, eyes != null ? eyes.forward : Vector3.forward);

		// Host-side setup: stores the archetype id, then builds the perks and the slot-ordered loadout from it.
		public void InitEnemyByHost (EnemyArchetypeId _id)
		{
			// The id is stored before validation, so it stays set even when either throw below
			// fires.
			archetypeId = _id;

			EnemyArchetype archetype = EnemyArchetypes.Get (_id);
			if (archetype == null)
				throw new UnityException ($"InitEnemyByHost: no archetype for {_id}");
			GameMode gm = GameMode.Instance;
			if (gm == null)
				throw new UnityException ("InitEnemyByHost: no GameMode");

			perksDict = BuildPerks (archetype, gm);

			// The loadout array is rebuilt on every call, replacing any earlier one.
			List<SkillDefinition> defs = gm.GetSkillDefinitionList (null);
			int capacity = 0;
			foreach (EnemySkillSlot entry in archetype.loadout)
				capacity = Mathf.Max (capacity, entry.slot + 1);
			loadoutSkills = new Skill[capacity];
			List<Skill> fresh = new List<Skill>();

			foreach (EnemySkillSlot entry in archetype.loadout)
			{
				SkillDefinition def = defs.Find (x => x.id == entry.definitionId);
				Skill skill = null;
				if (def != null && SkillUnlocks.IsUnlocked (def, perksDict))
				{
					// Per-parameter default levels capped at each parameter's maximum, falling back to the plain default when out of bounds, then gated by CanCreate.
					Dictionary<int,int> slotLevels = new Dictionary<int,int>();
					foreach (SkillParameter sp in def.slotParameters)
					{
						// The perk-adjusted default is capped at the parameter's maximum.
						int want = Mathf.Min (TelekinesisMath.DefaultSlotLevel (sp.slot, sp.defaultLevel, perksDict), sp.GetMaxLevel(sp.defaultLevel));
						// If the capped level is still out of bounds, the slot uses the plain
						// default level instead.
						slotLevels[sp.slot] = sp.VerifyLevelBounds(want) ? want : sp.defaultLevel;
					}
					if (def.CanCreate (perksDict, slotLevels))
						skill = def.CreateSkill (perksDict, slotLevels, null);
				}
				if (skill == null)
				{
					Debug.LogWarning ($"UnitEnemy: {archetype.displayName} cannot build skill {entry.definitionId} ({entry.role}) for slot {entry.slot}");
					continue;
				}
				// If two entries share a slot, the later one overwrites the earlier one in the
				// array, but both skills stay in the skills list.
				loadoutSkills[entry.slot] = skill;
				fresh.Add (skill);
			}

			skills = fresh;
		}

		// Perks at the archetype's tier, then gated by the archetype's race.
		static Dictionary<int, PerkState> BuildPerks (EnemyArchetype _a, GameMode _gm)
		{
			Dictionary<int, PerkState> perksDict = PerkState.MakePerkStateDictionary (_gm.GetPerkDefinitionList());
			PerkState.LoadUnitPerks (perksDict, StartingPerks.SwiftLevels (null, (byte)_a.perkTier));
			RaceGating.Enforce (perksDict, _a.race, RaceGating.LevelSnapshot (perksDict), true);
			return perksDict;
		}

		// Indexed by slot; slots whose skill could not be built stay null.
		public Skill[] loadoutSkills { get; private set; } = new Skill[0];

		// The slot's skill, or null.
		public Skill SkillAt (int _slot) => _slot >= 0 && _slot < loadoutSkills.Length ? loadoutSkills[_slot] : null;

		// Projects a world direction onto the horizontal eyes frame: x is the rightward part, y the forward part; zero when either direction has no horizontal extent.
		public static Vector2 ToDashInput (Vector3 _worldDir, Vector3 _eyesForward)
		{
			Vector3 fwd = new Vector3 (_eyesForward.x, 0, _eyesForward.z);
			Vector3 dir = new Vector3 (_worldDir.x, 0, _worldDir.z);
			if (fwd.sqrMagnitude < MIN_SQR || dir.sqrMagnitude < MIN_SQR)
				return Vector2.zero;
			fwd.Normalize();
			dir.Normalize();
			// This is the horizontal right-hand perpendicular of fwd. For fwd (0,0,1) it is
			// (1,0,0), so a dash toward +x gives (1,0).
			Vector3 right = new Vector3 (fwd.z, 0, -fwd.x);
			return new Vector2 (Vector3.Dot (dir, right), Vector3.Dot (dir, fwd));
		}

		bool warnedStats;

		// The archetype's stats resource first, the prefab's stats when it is missing; warns once.
		protected override UnitStatsData ResolveStatsConfig ()
		{
			EnemyArchetype archetype = this.archetype;
			UnitStatsData stats = archetype != null ? Resources.Load<UnitStatsData>(archetype.statsResource) : null;
			if (stats != null)
				return stats;

			if (!warnedStats)
			{
				warnedStats = true;
				Debug.LogWarning (archetype == null
					? $"UnitEnemy: archetype id {archetypeId} unknown, using the prefab's stats"
					: $"UnitEnemy: stats resource '{archetype.statsResource}' failed to load, using the prefab's stats");
			}
			// Used both when the archetype is unknown and when its resource fails to load.
			return base.ResolveStatsConfig();
		}

		bool warnedHeroStats;

		// Hero-style stats built by the GameMode from the archetype's perks; null when the archetype is unknown or the mode builds none.
		protected override Dictionary<int, Stat> ResolveStats ()
		{
			EnemyArchetype archetype = this.archetype;
			if (!(GameMode.Instance is GameMode_withChronicle gm) || archetype == null)
			{
				if (!warnedHeroStats)
				{
					warnedHeroStats = true;
					Debug.LogError (archetype == null
						? $"UnitEnemy: archetype id {archetypeId} unknown, building the stats asset's set (no run or jump costs)"
						: $"UnitEnemy: GameMode {GameMode.Instance?.GetType().Name ?? "none"} builds no hero stats, building the stats asset's set (no run or jump costs)");
				}
				// A null return leaves the base class to build the stats asset's set.
				return null;
			}
			// Reuses the perks built in InitEnemyByHost when present, so stats and skills come
			// from the same perk set.
			perksDict ??= BuildPerks (archetype, gm);
			return gm.MakeUnitStats (perksDict);
		}

		public override void FixedUpdateNetwork ()
		{
			base.FixedUpdateNetwork();

			// While the match is frozen the KCC is switched to manual update and nothing below runs.
			bool frozen = MatchFreeze.IsFrozen;
			// The KCC mode is toggled only when it differs from the freeze state, so it flips once
			// on entering a freeze and once on leaving it.
			if (kcc != null && kcc.HasManualUpdate != frozen)
				kcc.SetManualUpdate (frozen);
			if (frozen)
				return;

			// Only the state authority with a KCC, eyes and stats drives look and movement.
			if (!Object.HasStateAuthority || kcc == null || eyes == null || statsDict == null)
				return;

			ApplyLook();
			ApplyMovement();
		}

		// The brain holds the tick-based timers.
		protected override void OnShiftTicks (int _ticks)
		{
			var brain = GetComponent<EnemyBrain>();
			if (brain != null)
				brain.ShiftTicks (_ticks);
		}

		// Keeps the eye pose in step with the KCC's look pitch.
		public override void Render ()
		{
			base.Render();
			if (kcc != null && eyes != null)
				SetEyes (kcc.GetLookRotation (true, true).x);
		}

		// Aim direction beats look target. Pitch and yaw go to the KCC (clamped), pitch also to the eye pose.
		void ApplyLook ()
		{
			Vector3 d;
			if (intent.hasAimDirection)
				d = intent.aimDirection;
			else if (intent.hasLookTarget)
				d = intent.lookTarget - eyes.position;
			else
				return;

			if (d.sqrMagnitude < MIN_SQR)
				return;
			d.Normalize();

			// Looking up gives a negative pitch.
			float pitch = Mathf.Clamp (-Mathf.Asin (Mathf.Clamp (d.y, -1.0f, 1.0f)) * Mathf.Rad2Deg, MIN_PITCH, MAX_PITCH);
			// Yaw of 0 faces +z and 90 faces +x. With no horizontal extent, Atan2 has no usable
			// direction, so the current yaw is kept.
			float yaw = new Vector2 (d.x, d.z).sqrMagnitude < MIN_SQR
				? kcc.GetLookRotation (true, true).y  // straight up/down: keep yaw
				: Mathf.Atan2 (d.x, d.z) * Mathf.Rad2Deg;

			kcc.SetLookRotation (pitch, yaw, MIN_PITCH, MAX_PITCH);
			SetEyes (pitch);
		}

		// A move gate drops the direction and the jump; run follows the intent.
		void ApplyMovement ()
		{
			bool stunned = IsActionGated (ActionGate.Move);
			Vector3 dir = new Vector3 (intent.moveDirection.x, 0, intent.moveDirection.z);
			bool hasMove = !stunned && dir.sqrMagnitude > MIN_SQR;

			// Run changes only on the edge.
			bool wantRun = intent.run;
			// Run is called only when the intent differs from the current state, not on every
			// tick.
			if (wantRun != running)
				Run (wantRun);

			// A move gate also blocks jumping, even when the intent asks for one.
			if (!stunned && intent.jump && CanJump())
			{
				// Unit.Jump is the unit-side hook; the impulse itself is applied to the KCC.
				Jump();
				kcc.Jump (new Vector3 (0, JumpImpulse(), 0));
			}

			// A move gate or a near-zero direction gives a zero wish, so the KCC brakes rather
			// than keeping its last input.
			Vector3 wish = hasMove ? dir.normalized * currentMoveSpeed : Vector3.zero;
			kcc.SetInputDirection (wish, true);

			if (hasMove)
			{
				moved = true;
				animationStance = AnimationStance.Move;
			}
			else
				animationStance = AnimationStance.Idle;
		}
	}
}
