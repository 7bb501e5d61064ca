/*
 * Lookup enums naming character states, weapons, per-weapon attack variants and action variants
 * such as rolls, dodges and emotes. Most attack enums reserve 0 for Unknown and number attacks
 * from 1; many action enums instead start at 1 with no zero member, so their default value 0 names
 * no member. A few use -1 as a sentinel: Relax, RELAX, Unknown in AttackCastType and EmoteType,
 * and Unchanged in Side.
 */
using UnityEngine;

namespace RPGCharacterAnims.Lookups
{
	/// <summary>
	/// Values run by declaration order from Idle = 0 to Crawl = 12, so inserting a member shifts
	/// every later number.
	/// </summary>
	public enum CharacterState
	{
		Idle = 0,
		Move,
		Jump,
		DoubleJump,
		Fall,
		Swim,
		Block,
		ClimbLadder,
		Roll,
		Knockback,
		Knockdown,
		DiveRoll,
		Crawl
	};

	public enum MaceAttack
	{
		Unknown = 0,
		LeftAttack1,
		LeftAttack2,
		LeftAttack3,
		RightAttack1,
		RightAttack2,
		RightAttack3
	};

	/// <summary>
	/// Numbers follow order from Unarmed = 0: Shield is 7, Rifle 18 and RightSpear 19.
	/// </summary>
	public enum Weapon
	{
		Relax = -1,
		Unarmed = 0,
		TwoHandSword,
		TwoHandSpear,
		TwoHandAxe,
		TwoHandBow,
		TwoHandCrossbow,
		TwoHandStaff,
		Shield,
		LeftSword,
		RightSword,
		LeftMace,
		RightMace,
		LeftDagger,
		RightDagger,
		LeftItem,
		RightItem,
		LeftPistol,
		RightPistol,
		Rifle,
		RightSpear
	};

	public enum PistolAttack
	{
		Unknown = 0,
		LeftAttack1,
		LeftAttack2,
		LeftAttack3,
		RightAttack1,
		RightAttack2,
		RightAttack3
	};

	public enum DaggerAttack
	{
		Unknown = 0,
		LeftAttack1,
		LeftAttack2,
		LeftAttack3,
		RightAttack1,
		RightAttack2,
		RightAttack3
	};

	public enum DualAttack
	{
		Unknown = 0,
		Attack1,
		Attack2,
		Attack3
	};

	public enum DualPistolAttack
	{
		Unknown = 0,
		Attack1,
		Attack2,
		Attack3
	};

	public enum ShieldAttack
	{
		Unknown = 0,
		Attack1,
		Attack2,
		Attack3
	};

	public enum SwordAttack
	{
		Unknown = 0,
		LeftAttack1,
		LeftAttack2,
		LeftAttack3,
		LeftAttack4,
		LeftAttack5,
		LeftAttack6,
		LeftAttack7,
		RightAttack1,
		RightAttack2,
		RightAttack3,
		RightAttack4,
		RightAttack5,
		RightAttack6,
		RightAttack7
	};

	public enum ShootingAttack
	{
		Unknown = 0,
		Attack1,
		Attack2
	};

	public enum SpearAttack
	{
		Unknown = 0,
		RightAttack1,
		RightAttack2,
		RightAttack3,
		RightAttack4,
		RightAttack5,
		RightAttack6
	};

	public enum TwoHandedAxeAttack
	{
		Unknown = 0,
		Attack1,
		Attack2,
		Attack3,
		Attack4,
		Attack5,
		Attack6
	};

	public enum TwoHandedBowAttack
	{
		Unknown = 0,
		Attack1,
		Attack2,
		Attack3,
		Attack4,
		Attack5,
		Attack6
	};

	public enum TwoHandedCrossbowAttack
	{
		Unknown = 0,
		Attack1,
		Attack2,
		Attack3,
		Attack4,
		Attack5,
		Attack6
	};

	public enum TwoHandedSpearAttack
	{
		Unknown = 0,
		Attack1,
		Attack2,
		Attack3,
		Attack4,
		Attack5,
		Attack6,
		Attack7,
		Attack8,
		Attack9,
		Attack10,
		Attack11
	};

	public enum TwoHandedStaffAttack
	{
		Unknown = 0,
		Attack1,
		Attack2,
		Attack3,
		Attack4,
		Attack5,
		Attack6
	};

	public enum TwoHandedSwordAttack
	{
		Unknown = 0,
		Attack1,
		Attack2,
		Attack3,
		Attack4,
		Attack5,
		Attack6,
		Attack7,
		Attack8,
		Attack9,
		Attack10,
		Attack11
	};

	public enum UnarmedAttack
	{
		Unknown = 0,
		LeftAttack1,
		LeftAttack2,
		LeftAttack3,
		RightAttack1,
		RightAttack2,
		RightAttack3
	};

	/// <summary>
	/// UNARMED through STAFF share Weapon's values 0 to 6, ARMED is 7, and RIFLE is set to 18 to
	/// equal Weapon.Rifle.
	/// </summary>
	public enum AnimatorWeapon
	{
		RELAX = -1,
		UNARMED = 0,
		TWOHANDSWORD,
		TWOHANDSPEAR,
		TWOHANDAXE,
		TWOHANDBOW,
		TWOHANDCROSSBOW,
		STAFF,
		ARMED,
		RIFLE = 18,		
	};

	public enum AttackCastType
	{
		Unknown = -1,
		Cast1 = 1,
		Cast2,
		Cast3
	};

	public enum BlockedHitType
	{
		BlockedHit1 = 1,
		BlockedHit2
	};

	public enum CastType
	{
		Unknown = 0,
		Buff1,
		Buff2,
		AOE1,
		AOE2,
		Summon1,
		Summon2
	};

	public enum ClimbType
	{
		ClimbUp = 1,
		ClimbDown,
		DismountTop,
		DismountBottom,
		MountTop,
		MountBottom
	};

	public enum CrawlType
	{
		Crawl = 1,
		StopCrawl
	};

	public enum DashType
	{
		Backward = 1,
		Forward,
		Left,
		Right
	};

	public enum DiveRollType
	{
		DiveRoll1 = 1
	};

	public enum DodgeType
	{
		Left = 1,
		Right,
		Backward
	};

	/// <summary>
	/// Boost takes 9 by order and StandFromSitting is explicitly 9, so both share one value,
	/// StandFromLaying becomes 10, and one switch cannot hold separate cases for Boost and
	/// StandFromSitting.
	/// </summary>
	public enum EmoteType
	{
		Unknown = -1,
		Sit = 0,
		Laydown,
		Pickup,
		Activate,
		Drink,
		Bow1,
		Bow2,
		No,
		Yes,
		Boost,
		StandFromSitting = 9,
		StandFromLaying
	};

	public enum HitType
	{
		Forward1 = 1,
		Forward2,
		Back1,
		Left1,
		Right1
	};

	public enum ItemAttack
	{
		Unknown = 0,
		LeftAttack1,
		LeftAttack2,
		LeftAttack3,
		LeftAttack4,
		RightAttack1,
		RightAttack2,
		RightAttack3,
		RightAttack4
	};

	public enum KickType
	{
		LeftKick1 = 1,
		LeftKick2,
		RightKick1,
		RightKick2
	};

	public enum KnockbackType
	{
		Knockback1 = 1,
		Knockback2
	};

	public enum KnockdownType
	{
		Knockdown1 = 1
	};

	public enum RollType
	{
		Forward = 1,
		Right,
		Backward,
		Left
	};

	/// <summary>
	/// Unchanged = -1 is kept apart from None = 0; Left, Right and Dual follow as 1 to 3.
	/// </summary>
	public enum Side
	{
		Unchanged = -1,
		None = 0,
		Left,
		Right,
		Dual
	}

	public enum TalkType
	{
		None = 0,
		Talk1,
		Talk2,
		Talk3,
		Talk4,
		Talk5,
		Talk6,
		Talk7,
		Talk8
	};

	public enum TurnType
	{
		Left = 1,
		Right,
		Left180,
		Right180
	};
}
