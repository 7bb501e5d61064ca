using UnityEngine;

namespace chronicle
{
	/// <summary>
	/// Resolves a joiner through the progression endpoint.
	/// </summary>
	public sealed class ApiProgressionResolver : IProgressionResolver
	{
		/// <summary>
		/// Same call as the season resolver, sent to the "progression" endpoint.
		/// </summary>
		public Awaitable< ApiResult< MatchPlayerData > > Resolve( string _userId, string _ticket, string _session )
		{
			return API.ResolveMatchPlayer( _userId, _ticket, _session, "progression" );
		}
	}
}
