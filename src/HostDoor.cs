using System;

namespace chronicle
{
    /// <summary>What the host's door decides about a Connect, given what this process knows about who may be here.</summary>
    public enum ConnectVerdict : byte
    {
        /// <summary>A Connect from a player reserved or known here: admitted. </summary>
        Accept,
        /// <summary>A Connect from anyone else. </summary>
        RefuseNotReserved,
        /// <summary>A Connect whose token does not yield a user id. </summary>
        RefuseUnreadable
    }

    /// <summary>
    /// The host's door, answered from the reservation inbox and the match view.
    /// </summary>
    public static class ConnectGate
    {
        /// <summary>The log vocabulary: one line per refused join, nothing for an admission.</summary>
        private const string PREFIX = "[Server] refused ";
        private const string UNREADABLE = "unreadable";
        private const string NOT_RESERVED = "not_reserved";

        /// <summary>The verdict for a Connect token: reserved in the inbox, or known to the match view, is admitted.</summary>
        public static ConnectVerdict Decide(byte[] _token, ReservationInbox _inbox, IDedicatedMatchView _view, double _now)
        {
            // An unreadable token is refused before the inbox or view is consulted.
            if (!ProgressionJoinWire.TryReadUserId(_token, out string userId)) return ConnectVerdict.RefuseUnreadable;
            // A live reservation admits first; otherwise a player the match already knows, such as
            // one rejoining, is admitted.
            if (_inbox != null && _inbox.IsReserved(userId, _now)) return ConnectVerdict.Accept;
            if (_view != null && _view.Knows(userId)) return ConnectVerdict.Accept;
            return ConnectVerdict.RefuseNotReserved;
        }

        /// <summary>The refusal line, or null for an admission. An id that is not a canonical UUID is written as the unreadable word.</summary>
        public static string Line(ConnectVerdict _v, string _userId)
        {
            if (_v == ConnectVerdict.Accept) return null;
            // An id is only echoed when it is a canonical UUID, so raw peer text never reaches the
            // log line.
            string id = _userId != null && Guid.TryParseExact(_userId, "D", out _) ? _userId : UNREADABLE;
            return PREFIX + id + " " + (_v == ConnectVerdict.RefuseUnreadable ? UNREADABLE : NOT_RESERVED);
        }
    }
}
