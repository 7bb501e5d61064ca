using Fusion;

namespace chronicle
{
	public enum TickActionType : int
	{
		Player,
		ExecuteSkill,
		SkillEffect,
		UnitAction,
		XpCredit,
	}

	public abstract class TickAction
	{
		/// <summary>
		/// IDs come from a process-wide counter and are not shared over the network, so they are
		/// unique only within this process.
		/// </summary>
		private static int uniqueIDCounter = 0;
		public int uniqueID { get; private set; }
		public TickActionType type { get; private set; }
		public int atTick { get; private set; }

		protected TickAction( TickActionType _type, int _atTick )
		{
			uniqueID = uniqueIDCounter++;
			type = _type;
			atTick = _atTick;
		}

		public virtual void Apply()
		{}
	}

	public class TickAction_Player : TickAction
	{
		public enum ActionType : int
		{
			Respawn = 1,
		}

		public ActionType action { get; private set; }
		public PlayerRef target { get; private set; }

		public TickAction_Player( int _atTick, PlayerRef _target, ActionType _action ) : base( TickActionType.Player, _atTick )
		{
			target = _target;
			action = _action;
		}

		/// <summary>
		/// Respawn does nothing when the current game mode does not support player respawn.
		/// </summary>
		public override void Apply()
		{
			GameMode gm = GameModeManager.Instance.gameMode;
			switch (this.action)
			{
				case ActionType.Respawn:
					if (gm is IGameMode_withRespawnPlayer r)
						r.RespawnPlayerUnit(this.target);
					break;
			}
		}
	}

	public abstract class TickAction_withTarget : TickAction
	{
		public UnitBase target { get; private set; }

		protected TickAction_withTarget( TickActionType _type, int _atTick, UnitBase _target ) : base( _type, _atTick)
		{
			target = _target;
		}
	}

	public class TickAction_ExecuteSkill : TickAction_withTarget
	{
		public enum ExecuteType : int
		{
			Start = 1,
			Cancel = 2,
			Execute = 3,
			Hit = 4,	// a hit of the skill on the targeted unit
			Toggle = 5,	// a toggle slot flips on the targeted unit
		}

		public ExecuteType action { get; private set; }
		public Skill skill { get; private set; }
		public int referenceUniqueID { get; private set; }
		public int slot { get; private set; }

		/// <summary>
		/// referenceUniqueID is the uniqueID of the Execute action a Start or Cancel belongs to,
		/// and 0 otherwise.
		/// </summary>
		private TickAction_ExecuteSkill( int _atTick, UnitBase _target, int _referenceUniqueID, ExecuteType _action, Skill _skill, int _slot = -1 ) : base( TickActionType.ExecuteSkill, _atTick, _target)
		{
			action = _action;
			skill = _skill;
			referenceUniqueID = _referenceUniqueID;
			slot = _slot;
		}

		/// <summary>
		/// Creates a start tick action
		/// </summary>
		/// <param name="_caster">the unit that will cast the skill</param>
		/// <param name="_atTick">when the skill will be executed</param>
		/// <param name="_execute">main execute action for the skill</param>
		public static TickAction_ExecuteSkill CreateStart( UnitBase _caster, int _atTick, TickAction_ExecuteSkill _execute )
			=> new TickAction_ExecuteSkill( _atTick, _caster, _execute.uniqueID, ExecuteType.Start, _execute.skill );
		/// <summary>
		/// Creates a cancel tick action
		/// </summary>
		/// <param name="_caster">the unit that will cast the skill</param>
		/// <param name="_atTick">when the skill will be executed</param>
		/// <param name="_execute">main execute action for the skill</param>
		public static TickAction_ExecuteSkill CreateCancel( UnitBase _caster, int _atTick, TickAction_ExecuteSkill _execute )
			=> new TickAction_ExecuteSkill( _atTick, _caster, _execute.uniqueID, ExecuteType.Cancel, _execute.skill );
		/// <summary>
		/// Creates a execution tick action
		/// </summary>
		/// <param name="_caster">the unit that will cast the skill</param>
		/// <param name="_atTick">when the skill will be executed</param>
		/// <param name="_skill">skill that will be executed</param>
		public static TickAction_ExecuteSkill CreateExecute( UnitBase _caster, int _atTick, Skill _skill )
			=> new TickAction_ExecuteSkill( _atTick, _caster, 0, ExecuteType.Execute, _skill );
		/// <summary>A toggle slot's flip on the targeted unit: ToggleSkill(slot, _skill).</summary>
		public static TickAction_ExecuteSkill CreateToggle( UnitBase _caster, int _atTick, Skill _skill, int _slot )
			=> new TickAction_ExecuteSkill( _atTick, _caster, 0, ExecuteType.Toggle, _skill, _slot );
		/// <summary>A hit of the skill on the targeted unit: ExecuteHit at the given tick.</summary>
		public static TickAction_ExecuteSkill CreateHit( UnitBase _caster, int _atTick, Skill _skill )
			=> new TickAction_ExecuteSkill( _atTick, _caster, 0, ExecuteType.Hit, _skill );

		public override void Apply()
		{
			// Start and Cancel do nothing in Apply.
			switch (this.action)
			{
				case ExecuteType.Execute:
					this.skill.TryCast( this.target );
					break;
				case ExecuteType.Hit:
					this.skill.ExecuteHit( this.target );
					break;
				case ExecuteType.Toggle:
					this.target.ToggleSkill( this.slot, this.skill );
					break;
			}
		}
	}

	public class TickAction_SkillEffect : TickAction_withTarget
	{
		public SkillEffect effect { get; private set; }
		public PlayerRef? source { get; private set; }

		public TickAction_SkillEffect( int _atTick, UnitBase _target, SkillEffect _effect, PlayerRef? _source ) : base( TickActionType.SkillEffect, _atTick, _target )
		{
			effect = _effect;
			source = _source;
		}

		public override void Apply()
		{
			// a unit that has left the world takes no effect
			if (this.target == null || !this.target.InWorld)	{ return; }
			if (this.effect.hit != null)	{ this.target.ApplyDamage( DamageResult.Hit( this.effect.hit, this.source, false ) ); }
			// A status with defId 0 is skipped; when there is no source, PlayerRef.None is used.
			this.effect.statuses.ForEach( ( s ) => { if (s.defId != 0) this.target.ApplyStatus( s.defId, s.durationTicks, this.source ?? PlayerRef.None, s.v0, s.v1, s.v2 ); } );
		}
	}

	public class TickAction_UnitAction : TickAction_withTarget
	{
		public enum ActionType : int
		{
			Jump = 1,
			Run_Start = 2,
			Run_End = 3,
			UnlockSoulLevel = 4,	// value = the soul level to unlock on a player unit
		}

		public ActionType action { get; private set; }
		
		public int value { get; private set; }

		public TickAction_UnitAction( int _atTick, UnitBase _target, ActionType _action ) : base( TickActionType.UnitAction, _atTick, _target ) => this.action = _action;
		
		/// <summary>
		/// value is read only by UnlockSoulLevel.
		/// </summary>
		public TickAction_UnitAction( int _atTick, UnitBase _target, ActionType _action, int _value ) : this( _atTick, _target, _action ) => this.value = _value;

		public override void Apply()
		{
			switch (this.action)
			{
				case ActionType.Jump:
					this.target.Jump();
					break;
				case ActionType.Run_Start:
					this.target.Run( true );
					break;
				case ActionType.Run_End:
					this.target.Run( false );
					break;
				case ActionType.UnlockSoulLevel:
					// UnlockSoulLevel does nothing on a target that is not a player unit.
					if (this.target is UnitPlayer player)
						player.UnlockSoulLevel( this.value );
					break;
			}
		}
	}

	/// <summary>credits a ledger result as experience to the target (nothing if there is no target)</summary>
	public class TickAction_XpCredit : TickAction_withTarget
	{
		public LedgerResult result { get; private set; }

		public TickAction_XpCredit( int _atTick, UnitBase _target, LedgerResult _result ) : base( TickActionType.XpCredit, _atTick, _target ) => this.result = _result;

		public override void Apply() => this.target?.CreditXp( this.result );
	}
}
