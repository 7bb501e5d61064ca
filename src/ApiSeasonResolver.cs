using UnityEngine;

namespace chronicle
{
	/// <summary>
	/// The resolver a season game's lobby is wired with. The wire does not name
	/// the mode, so this resolves through the endpoint the progression resolver
	/// deliberately does not: the same verdict against a season-stamped ticket,
	/// and the seasonId a season game is built to start from.
	/// </summary>
	public sealed class ApiSeasonResolver : IProgressionResolver
	{
		/// <summary>
		/// Other failed or null results are passed through unchanged.
		/// </summary>
		public async Awaitable< ApiResult< MatchPlayerData > > Resolve( string _userId, string _ticket, string _session )
		{
			ApiResult< MatchPlayerData > result = await API.ResolveMatchPlayer( _userId, _ticket, _session, "season" );

			//A successful answer naming no season is no answer this game may start from:
			//it becomes the same refusal a dead answer is, not a season-less game.
			if ( result?.Ok == true && ( result.Data == null || string.IsNullOrEmpty( result.Data.seasonId ) ) )
				return ApiResult< MatchPlayerData >.Fail( result.Status, "Season admission: the answer names no season." );

			return result;
		}
	}
}
