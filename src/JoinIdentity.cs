namespace chronicle
{
    using System;
    using System.Threading.Tasks;
    using UnityEngine;

    /// <summary>Decides which proof a joiner brings and how a room reads it: a ruleset that admits through the API needs no proof from the joiner,
    /// a logged-out player brings only a look, anyone else an identity ticket inside the join token that the room resolves through the API.</summary>
    public static class JoinIdentity
    {
        /// <summary>The proof a joiner brings to a room of the given ruleset.</summary>
        public static JoinProof ForJoiner(MatchRulesetType _ruleset, bool _loggedIn) =>
            MatchRulesetDescription.AdmitsThroughApi(_ruleset) ? JoinProof.Match
            : !_loggedIn ? JoinProof.Look
            : JoinProof.Identity;

        /// <summary>The proof a room expects its joiners to bring.</summary>
        public static JoinProof RouteOnHost(MatchRulesetType? _ruleset) =>
            MatchRulesetDescription.AdmitsThroughApi(_ruleset) ? JoinProof.Match : JoinProof.Identity;

        /// <summary>Reads an identity proof out of a join token - the ticket still has to pass the API lookup afterwards.</summary>
        public static bool TryReadProof(CustomizableCatalog _catalog, MatchRulesetType? _ruleset, byte[] _token, out ProgressionJoinData _proof)
        {
            _proof = null;
            // Rooms admitted through the API never read a proof from the token.
            if (RouteOnHost(_ruleset) != JoinProof.Identity)
                return false;

            if (!ProgressionJoinWire.TryDecode(_catalog, _token, out ProgressionJoinData decoded))
                return false;

            // Only these three fields are copied, so nothing else decoded from the token reaches
            // the caller.
            _proof = new ProgressionJoinData { userId = decoded.userId, ticket = decoded.ticket, look = decoded.look };
            return true;
        }

        /// <summary>One lookup decides the joiner's name: a valid ticket gives the stored name, anything else no name at all.
        /// A failed lookup is logged.</summary>
        public static async Task<string> Lookup(ProgressionJoinData _proof, string _session, IIdentityResolver _resolver)
        {
            // An empty name is the "no name" answer everywhere below; this method never returns
            // null from these paths.
            if (_proof == null || _resolver == null)
                return string.Empty;

            ApiResult<IdentityData> resolved;
            try { resolved = await _resolver.Resolve(_proof.userId, _proof.ticket, _session); }
            // A lookup that cannot reach the API leaves this joiner without a name instead of failing the caller.
            catch (Exception _exc)
            {
                Debug.LogWarning($"{EvraRex.Debug.Api} Identity lookup threw - the player shows \"Player N\": {_exc.GetBaseException().Message}");
                return string.Empty;
            }
            IdentityData data = resolved?.Ok == true ? resolved.Data : null;
            if (data == null)
            {
                Debug.LogWarning($"{EvraRex.Debug.Api} Identity lookup refused ({resolved?.Code ?? "no answer"}) - the player shows \"Player N\"");
                return string.Empty;
            }
            // The API resolved someone else's account onto this slot - nothing is copied onto it.
            if (!string.Equals(data.userId, _proof.userId, StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            // The stored name still goes through name validation before it is used.
            return PlayerNames.Valid(data.name);
        }
    }
}
