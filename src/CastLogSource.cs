using Fusion;
using UnityEngine;

namespace chronicle
{
	/// <summary>
	/// Logs stamped cast attempts without a cast-reveal network change. Press observation is input
	/// sampling, so every copied player state is ignored; the ResolveCast reveal path proves the
	/// predicted state has moved, then this source checks from that same predicted state whether
	/// the press would have had the same result. Spell and weapon presses share one queue.
	/// </summary>
	public sealed class CastLogSource : ICombatLogSource
	{
		private readonly CastAttribution<Skill> attribution = new CastAttribution<Skill>();

		public void Poll( CombatLogContext _context )
		{
			UnitPlayer player = _context.player;
			if ( player == null || player.Runner == null || player.perksDict == null || _context.log == null ) return;

			// Eight slots per bar; bar 2, slot 3 maps to skill slot 19.
			for ( int i = 0; i < 8; i++ )
			{
				if ( !InputManager.WasActionSlotPressed( i ) ) continue;
				OnPress( player, _context, player.activeActionBar * 8 + i );
			}

			// Observe runs every poll, even with no press, so the baseline and expiry stay
			// current.
			if ( !attribution.Observe( player.globalCooldownUntil, _context.now, out Skill cast ) ) return;

			_context.log.Add( cast.isToggle
				? CombatLogFormat.ToggleOn( cast, player, player.perksDict, _context.now )
				: CombatLogFormat.Cast( cast, player.perksDict, _context.now ) );
		}

		public void Reset()
		{
			attribution.Reset();
		}

		private void OnPress( UnitPlayer _player, CombatLogContext _context, int _slot )
		{
			if ( _slot < 0 || _slot >= _player.unitActionBarSkills.Length ) return;

			Skill skill = _player.unitActionBarSkills[_slot].ToSkill( _player.perksDict );
			if ( skill == null ) return;

			/// a toggle press is input, and its state change does not pass through ResolveCast
			if ( _player.IsSlotToggleActive( _slot ) ) return;

			skill.PrepareCast( _player );
			skill.EffectiveCost( _player.perksDict, out float needMana, out float needStamina );

			// Stat indices 3 and 5 are read as mana and stamina; a missing stat counts as zero,
			// which fails any positive cost.
			IStatResource mana = _player.GetUnitStat<IStatResource>( 3 );
			IStatResource stamina = _player.GetUnitStat<IStatResource>( 5 );
			float now = _player.Runner.SimulationTime;

			CooldownCategory category = skill.definition.cooldownCategory;

			/// mirrors the cast checks from the predicted state
			CombatLogFailure failure = CombatLogChecks.Decide(
				SkillUnlocks.IsUnlocked( skill, _player.perksDict ), skill.isToggle,
				mana != null ? mana.current : 0f, needMana, stamina != null ? stamina.current : 0f, needStamina,
				_player.globalCooldownUntil > now, _player.IsCategoryCooldownBlocked( category ),
				_player.IsActionGated( ActionGate.Cast ), skill.isToggle || skill.CanCast( _player ) );

			if ( failure == CombatLogFailure.None )
			{
				// Success is not logged yet; it waits for the cooldown to advance in Poll.
				attribution.Press( skill, _context.now );
				return;
			}

			float remaining;
			switch ( failure )
			{
				// For resource failures remaining is the full cost needed, not the shortfall.
				case CombatLogFailure.NoMana: remaining = needMana; break;
				case CombatLogFailure.NoStamina: remaining = needStamina; break;
				case CombatLogFailure.Cooldown: remaining = _player.globalCooldownUntil - now; break;
				case CombatLogFailure.CategoryCooldown: remaining = _player.categoryCooldownUntil[(int)category] - now; break;
				default: remaining = 0f; break;
			}

			_context.log.Add( CombatLogFormat.Failure( skill.definition.name, failure, category, remaining, _context.now ) );
		}
	}
}
