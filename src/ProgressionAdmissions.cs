using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fusion;

namespace chronicle
{
	/// <summary>A joiner is held out of the world until the API has said yes.</summary>
	public sealed class ProgressionAdmissions
	{
		readonly HashSet< PlayerRef > pending = new HashSet< PlayerRef >( );
		readonly HashSet< PlayerRef > accepted = new HashSet< PlayerRef >( );
		public string LastRefusalCode { get; private set; }

		/// <summary>
		/// Returns false for a player already pending or accepted, so a repeated join starts no
		/// second resolve.
		/// </summary>
		public bool Begin( PlayerRef _player )
		{
			if ( pending.Contains( _player ) || accepted.Contains( _player ) )
				return false;
			pending.Add( _player );
			return true;
		}

		/// <summary>
		/// Works during a pending resolve: that resolve then finds the player gone and drops its
		/// answer.
		/// </summary>
		public void Leave( PlayerRef _player )
		{
			pending.Remove( _player );
			accepted.Remove( _player );
		}

		public async Task Resolve( PlayerRef _player, byte[] _token, string _session, IProgressionResolver _resolver,
			Action< PlayerRef, ProgressionJoinData, MatchPlayerData > _accept, Action< PlayerRef > _reject )
		{
			if ( !pending.Contains( _player ) )
				return;

			if ( !ProgressionJoinWire.TryDecode( CustomizableCatalog.Default, _token, out ProgressionJoinData join ) )
			{
				RejectIfPending( _player, _reject );
				return;
			}

			ApiResult< MatchPlayerData > answer;
			// A null resolver gives a null answer, which ends in a refusal.
			try { answer = _resolver == null ? null : await _resolver.Resolve( join.userId, join.ticket, _session ); }
			catch ( Exception _e )
			{
				//An exception from the resolver is a refusal like any other, never a join that stays silent.
				UnityEngine.Debug.LogWarning( $"Progression admission for player { _player.PlayerId }: " +
					$"resolving the match player threw - { _e.GetBaseException( ).Message }" );
				answer = null;
			}

			// Checked again after the await, because Leave may have removed the player meanwhile.
			// Neither handler then runs.
			if ( !pending.Remove( _player ) )
				return;

			MatchPlayerData data = answer?.Ok == true ? answer.Data : null;
			// Admission needs an Ok answer with data, a progression block, and a userId matching
			// the ticket's, ignoring case.
			if ( data == null || data.progression == null || !string.Equals( data.userId, join.userId, StringComparison.OrdinalIgnoreCase ) )
			{
				// The code is kept only from an explicit failure; a null answer or a mismatched
				// user clears it.
				LastRefusalCode = answer?.Ok == false ? answer.Code : null;
				_reject?.Invoke( _player );
				return;
			}

			// Added before the handler runs, so a Begin during spawning returns false.
			accepted.Add( _player );
			try
			{
				//No accept handler is a reject too: a held joiner that is left sitting out
				//is the silent join this whole file exists to refuse.
				if ( _accept == null )
					throw new InvalidOperationException( "Progression admission has no accept handler." );
				_accept( _player, join, data );
			}
			catch ( Exception _exception )
			{
				//A throw while spawning rejects the joiner instead of leaving it held in neither set.
				UnityEngine.Debug.LogError( $"Progression admission for player { _player.PlayerId } failed while spawning, rejecting: {_exception}" );
				accepted.Remove( _player );
				LastRefusalCode = null;
				_reject?.Invoke( _player );
			}
		}

		/// <summary>
		/// Only clears the code and rejects when the player was still pending.
		/// </summary>
		void RejectIfPending( PlayerRef _player, Action< PlayerRef > _reject )
		{
			if ( !pending.Remove( _player ) )
				return;
			LastRefusalCode = null;
			_reject?.Invoke( _player );
		}
	}
}
