using System;

namespace chronicle
{
	/// <summary>Deterministic balance math and tables for skills and resources.</summary>
	public static class BalanceRules
	{
		/// <summary>
		/// Durations and cooldowns are in seconds.
		/// </summary>
		public const float BASE_GLOBAL_COOLDOWN = 0.5f;

		/// <summary>Lowest resource cost a cost ledger may resolve to.</summary>
		public const float FLOOR_COST = 0.1f;

		/// <summary>No cooldown may resolve below this many seconds.</summary>
		public const float FLOOR_COOLDOWN = 0.1f;

		/// <summary>No duration may resolve below this many seconds.</summary>
		public const float FLOOR_DURATION = 0.5f;

		/// <summary>
		/// Resistance fraction ceiling: 0.75 means damage is reduced by at most 75%.
		/// </summary>
		public const float RESISTANCE_CAP = 0.75f;

		public const float XP_PRACTICE_START = 0.5f;
		public const float XP_PRACTICE_FACTOR = 0.25f;
		public const float XP_EDGE_START = 0.75f;
		public const float XP_EDGE_FACTOR = 1f;
		public const float XP_CAP_FACTOR = 1.5f;
		public const float XP_SIZE_MULTIPLIER_MAX = 1.5f;

		public const float XP_SHARE_MANA = 1f;
		public const float XP_SHARE_CONCENTRATION = 0.5f;
		public const float XP_SHARE_INTELLIGENCE = 0.2f;
		public const float XP_SHARE_STAMINA = 1f;
		public const float XP_SHARE_ENDURANCE = 0.5f;

		public const float STAMINA_REGEN_DELAY = 2.5f;

		public const float CATEGORY_COOLDOWN_MELEE = 0f;
		public const float CATEGORY_COOLDOWN_SPELL = 1f;
		public const float CATEGORY_COOLDOWN_PER_LEVEL_MELEE = 0f;
		public const float CATEGORY_COOLDOWN_PER_LEVEL_SPELL = 0.25f;

		/// <summary>The lowest value a ledger of the given kind may resolve to; kinds without
		/// a floor resolve to zero.</summary>
		public static float Floor(LedgerKind _kind)
		{
			// A kind not listed has no floor and may resolve down to zero.
			return _kind switch {
				LedgerKind.Mana => FLOOR_COST,
				LedgerKind.Stamina => FLOOR_COST,
				LedgerKind.Duration => FLOOR_DURATION,
				LedgerKind.GlobalCooldown => FLOOR_COOLDOWN,
				LedgerKind.CategoryCooldown => FLOOR_COOLDOWN,
				_ => 0f
			};
		}

		/// <summary>Act 1 anchor bands per resource.</summary>
		public static ResourceBand Act1Band(BandResource _resource)
		{
			return _resource switch {
				BandResource.Health => new ResourceBand(100f, 200f, 250f),
				BandResource.HealthReg => new ResourceBand(0.5f, 1f, 1.25f),
				BandResource.Mana => new ResourceBand(250f, 750f, 1000f),
				BandResource.ManaReg => new ResourceBand(5f, 15f, 20f),
				BandResource.Stamina => new ResourceBand(100f, 150f, 175f),
				BandResource.StaminaReg => new ResourceBand(20f, 30f, 35f),
				_ => throw new ArgumentOutOfRangeException(nameof(_resource), _resource, null)
			};
		}

		/// <summary>Base category cooldown in seconds. Movement blocks its own category for its
		/// own duration, so it has no constant here: Movement skills override
		/// Skill.CategoryCooldownLedger() and fail loudly through this method if one ever
		/// routes here without doing so.</summary>
		public static float CategoryCooldownBase(CooldownCategory _category)
		{
			return _category switch {
				CooldownCategory.Melee => CATEGORY_COOLDOWN_MELEE,
				CooldownCategory.Movement => throw MovementDerives(),
				CooldownCategory.Spell => CATEGORY_COOLDOWN_SPELL,
				_ => throw new ArgumentOutOfRangeException(nameof(_category), _category, null)
			};
		}

		public static float CategoryCooldownPerLevel(CooldownCategory _category)
		{
			return _category switch {
				CooldownCategory.Melee => CATEGORY_COOLDOWN_PER_LEVEL_MELEE,
				CooldownCategory.Movement => throw MovementDerives(),
				CooldownCategory.Spell => CATEGORY_COOLDOWN_PER_LEVEL_SPELL,
				_ => throw new ArgumentOutOfRangeException(nameof(_category), _category, null)
			};
		}

		static InvalidOperationException MovementDerives()
		{
			return new InvalidOperationException("Movement skills block their category for their own duration - override Skill.CategoryCooldownLedger() (see SkillLedgers.DashCategoryCooldown); BalanceRules keeps no Movement value.");
		}
	}

	/// <summary>The Gatherer row. Levels are 1-based (0 = untrained).</summary>
	public static class GathererBalance
	{
		/// <summary>Share of the spell skill's existing XP that the attached skill also earns.</summary>
		public const float XP_SHARE = 0.3f;

		/// <summary>Derived from TelekinesisBalance.MASS_BY_LEVEL.</summary>
		public static readonly int LEVELS = TelekinesisBalance.MASS_BY_LEVEL.Length - 1;

		/// <summary>The first LEVELS entries of TelekinesisBalance.MASS_BY_LEVEL.</summary>
		public static readonly float[] FLOOR_BY_LEVEL = Floors();

		public static float Floor(int _level)
		{
			if (_level <= 0) {
				return 0f;
			}
			// Levels above LEVELS clamp to the top entry; with 10 masses LEVELS is 9, so level 12
			// gives MASS_BY_LEVEL[8], which is 35.
			return FLOOR_BY_LEVEL[Math.Min(_level, LEVELS) - 1];
		}

		/// <summary>
		/// Each XP entry is 25 times the square of its position: 25, 100, 225 and so on.
		/// </summary>
		public static readonly float[] XP = {
			25f,
			100f,
			225f,
			400f,
			625f,
			900f,
			1225f,
			1600f
		};

		static float[] Floors()
		{
			float[] floors = new float[LEVELS];
			Array.Copy(TelekinesisBalance.MASS_BY_LEVEL, floors, floors.Length);
			return floors;
		}
	}

	/// <summary>The Hunter row. Levels are 1-based (0 = untrained).</summary>
	public static class HunterBalance
	{
		public const int LEVELS = 5;

		public const float MARK_SECONDS = 6f;
		public const float MARK_COOLDOWN_SECONDS = 0.25f;

		/// <summary>Share of the spell skill's existing XP that the attached skill also earns.</summary>
		public const float XP_SHARE = 0.4f;

		public static readonly float[] CONE_DEGREES = {
			15f,
			22f,
			30f,
			37f,
			45f
		};

		public static readonly float[] STEER_DEGREES_PER_S = {
			90f,
			135f,
			180f,
			225f,
			270f
		};

		public static readonly float[] LOCK_RANGE = {
			15f,
			20f,
			25f,
			30f,
			35f
		};

		/// <summary>
		/// Four thresholds for five levels: one per step up from level 1.
		/// </summary>
		public static readonly float[] XP = {
			150f,
			600f,
			1350f,
			2400f
		};

		public static float Cone(int _level)
		{
			return At(CONE_DEGREES, _level);
		}

		public static float Rate(int _level)
		{
			return At(STEER_DEGREES_PER_S, _level);
		}

		public static float Range(int _level)
		{
			return At(LOCK_RANGE, _level);
		}

		static float At(float[] _table, int _level)
		{
			if (_level <= 0) {
				return 0f;
			}
			return _table[Math.Min(_level, LEVELS) - 1];
		}
	}

	/// <summary>The Marksman row. Levels are 1-based (0 = untrained).</summary>
	public static class MarksmanBalance
	{
		public const int LEVELS = 5;

		public const float PERCENT_PER_VALUE = 0.01f;

		/// <summary>Share of the spell skill's existing XP that the attached skill also earns.</summary>
		public const float XP_SHARE = 0.4f;

		public static readonly float[] REFUND_BY_LEVEL = {
			10f,
			15f,
			20f,
			25f,
			30f
		};

		public static readonly float[] XP = {
			200f,
			800f,
			1800f,
			3200f
		};

		public static float Refund(int _level)
		{
			// Table values are percents; level 3 gives 20 times 0.01, which is 0.2.
			return _level <= 0 ? 0f : REFUND_BY_LEVEL[Math.Min(_level, LEVELS) - 1] * PERCENT_PER_VALUE;
		}

		public static float Percent(int _level)
		{
			return _level <= 0 ? 0f : REFUND_BY_LEVEL[Math.Min(_level, LEVELS) - 1];
		}
	}

	public static class ResistanceBalance
	{
		public const int LEVELS = 18;
		public const float XP_CURVE = 50f;
		public const float XP_PER_DAMAGE = 1f;
		public const float PERCENT_PER_VALUE = 0.01f;

		/// <summary>
		/// Seventeen increments give eighteen VALUES, starting at 0; the first two levels sum to
		/// 2.5 and 5.
		/// </summary>
		public static readonly float[] INCREMENTS = {
			2.5f, 2.5f, 2f, 2f, 2f, 1.5f, 1.5f, 1.5f, 1.5f,
			1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f
		};

		public static readonly float[] VALUES = RunningSum(INCREMENTS);

		public static float Value(int _level)
		{
			// Level 1 maps to VALUES[0], which is 0, so the first trained level adds nothing;
			// level 18 reaches 27.
			return _level <= 0 ? 0f : VALUES[Math.Min(_level, LEVELS) - 1];
		}

		static float[] RunningSum(float[] _increments)
		{
			float[] values = new float[_increments.Length + 1];
			float total = 0f;
			for (int i = 0; i < _increments.Length; i++) {
				total += _increments[i];
				values[i + 1] = total;
			}
			return values;
		}
	}

	/// <summary>An anchor band: start, end and ceiling of a resource.</summary>
	public readonly struct ResourceBand
	{
		public readonly float start;
		public readonly float end;

		/// <summary>Positive infinity means "no ceiling".</summary>
		public readonly float ceiling;

		public ResourceBand(float _start, float _end, float _ceiling)
		{
			start = _start;
			end = _end;
			ceiling = _ceiling;
		}

		public bool hasCeiling => !float.IsPositiveInfinity(ceiling);
	}

	/// <summary>Per-level Telekinesis masses; GathererBalance derives its levels from them.</summary>
	public static class TelekinesisBalance
	{
		/// <summary>
		/// GathererBalance copies all but the last entry, so adding one here also adds a Gatherer
		/// level.
		/// </summary>
		public static readonly float[] MASS_BY_LEVEL = {
			1f,
			2f,
			5f,
			10f,
			15f,
			20f,
			25f,
			30f,
			35f,
			40f
		};

		public const float COST_PER_SLOT_LEVEL = 0.1f;

		public const float LIFT_CATEGORY_COOLDOWN = 0.5f;

		/// <summary>Share of the spell skill's existing XP that the attached skill also earns.</summary>
		public const float XP_SHARE_TELEKINESIS = 1f;

		public const float XP_SHARE_WIND = 0.3f;
	}

	/// <summary>The resources an anchor band can describe.</summary>
	public enum BandResource
	{
		Health,
		HealthReg,
		Mana,
		ManaReg,
		Stamina,
		StaminaReg
	}
}
