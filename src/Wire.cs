using System;

namespace chronicle
{
    /// <summary>What the dedicated server reads: whose progression, under which joining ticket, in which
    /// character. The ticket rides the Connect request.</summary>
    public sealed class ProgressionJoinData
    {
        public string userId; // lowercase UUID text
        public string ticket;
        public string xpToken; // the ranked game's XP token
        public CharacterAppearance look;
    }

    /// <summary>
    /// The connect token, byte for byte. Version one (74 bytes) ends before the XP token; version two (106 bytes) carries it.
    /// After the version byte: the player's 16 raw id bytes, the 32 ticket bytes, then the 25 appearance bytes.
    /// Every byte comes from the connecting peer, so lengths are exact and bytes raw.
    /// </summary>
    public static class ProgressionJoinWire
    {
        public const byte VERSION_1 = 1;
        public const byte VERSION = 2;
        public const int USER_ID_LENGTH = 16;
        public const int TICKET_LENGTH = 32;
        public const int XP_TOKEN_LENGTH = 32;
        /// <summary>
        /// The header is 1 version byte plus 16 id bytes plus 32 ticket bytes, which is 49.
        /// </summary>
        public const int HEADER_LENGTH = 1 + USER_ID_LENGTH + TICKET_LENGTH;
        private const int LOOK_LENGTH = 25;
        /// <summary>
        /// Version one is 49 + 25 = 74 bytes. Version two adds 32 XP bytes, for 106.
        /// </summary>
        public const int LENGTH_V1 = HEADER_LENGTH + LOOK_LENGTH;
        public const int LENGTH = LENGTH_V1 + XP_TOKEN_LENGTH;

        public static byte[] Encode(CustomizableCatalog _catalog, string _userId, string _ticket,
            CharacterAppearance _look)
        { return Encode(_catalog, _userId, _ticket, _look, null); }

        public static byte[] Encode(CustomizableCatalog _catalog, string _userId, string _ticket,
            CharacterAppearance _look, string _xpToken)
        {
            // Only the hyphenated "D" form is accepted. The empty UUID is refused, and the decoder
            // refuses it too.
            if (!Guid.TryParseExact(_userId, "D", out Guid id) || id == Guid.Empty)
                throw new ArgumentException("A non-empty account UUID is required.", nameof(_userId));
            if (!TryDecodeSecret(_ticket, out byte[] ticket))
                throw new ArgumentException("A 32-byte base64url match ticket is required.", nameof(_ticket));
            // Without an XP token the token is written as version one.
            byte[] xp = null;
            // A null token writes version one, but a present and malformed one throws instead of
            // being dropped.
            if (_xpToken != null && !TryDecodeSecret(_xpToken, out xp))
                throw new ArgumentException("A 32-byte base64url XP token is required.", nameof(_xpToken));
            byte[] data = new byte[xp == null ? LENGTH_V1 : LENGTH];
            data[0] = xp == null ? VERSION_1 : VERSION;
            // The id is written in Guid byte order. The decoder reads it back with new
            // Guid(bytes), which is the matching inverse.
            Buffer.BlockCopy(id.ToByteArray(), 0, data, 1, USER_ID_LENGTH);
            Buffer.BlockCopy(ticket, 0, data, 1 + USER_ID_LENGTH, TICKET_LENGTH);
            Buffer.BlockCopy(LookWire.Encode(_catalog, _look), 0, data, HEADER_LENGTH,
                LOOK_LENGTH);
            if (xp != null)
                Buffer.BlockCopy(xp, 0, data, LENGTH_V1, XP_TOKEN_LENGTH);
            return data;
        }

        /// <summary>True with the decoded credentials and appearance when the bytes are the exact token format; never
        /// throws (hostile bytes are ordinary input here).
        /// </summary>
        public static bool TryDecode(CustomizableCatalog _catalog, byte[] _bytes, out ProgressionJoinData _data)
        {
            _data = null;
            try
            {
                if (_catalog == null || _bytes == null)
                    return false;
                // The sizes pair: 74 reads as version one, 106 as version two, anything else as neither.
                bool v2 = _bytes.Length == LENGTH && _bytes[0] == VERSION;
                if (!((_bytes.Length == LENGTH_V1 && _bytes[0] == VERSION_1) || v2))
                    return false;
                byte[] id = new byte[USER_ID_LENGTH];
                Buffer.BlockCopy(_bytes, 1, id, 0, USER_ID_LENGTH);
                Guid userId = new Guid(id);
                // An all-zero id is refused, so the empty UUID never names a player.
                if (userId == Guid.Empty)
                    return false;
                byte[] ticket = new byte[TICKET_LENGTH];
                Buffer.BlockCopy(_bytes, 1 + USER_ID_LENGTH, ticket, 0, TICKET_LENGTH);
                byte[] look = new byte[LOOK_LENGTH];
                Buffer.BlockCopy(_bytes, HEADER_LENGTH, look, 0, LOOK_LENGTH);
                string xpToken = null;
                if (v2)
                {
                    byte[] xp = new byte[XP_TOKEN_LENGTH];
                    Buffer.BlockCopy(_bytes, LENGTH_V1, xp, 0, XP_TOKEN_LENGTH);
                    xpToken = EncodeSecret(xp);
                }
                _data = new ProgressionJoinData
                {
                    userId = userId.ToString("D"),
                    ticket = EncodeSecret(ticket),
                    xpToken = xpToken,
                    // An invalid look falls back to the default.
                    look = LookWire.DecodeOrDefault(_catalog, look)
                };
                return true;
            }
            catch { _data = null; return false; }
        }

        private static bool TryDecodeSecret(string _secret, out byte[] _bytes)
        {
            _bytes = null;
            // 32 bytes in unpadded base64url is 43 characters: 32 × 4 / 3 rounded up.
            if (string.IsNullOrEmpty(_secret) || _secret.Length != 43)
                return false;
            foreach (char c in _secret)
            {
                if (!char.IsLetterOrDigit(c) && c != '-' && c != '_')
                    return false;
            }

            try
            {
                // The characters are mapped back to the standard alphabet, and the single "=" pad
                // that 32 bytes need is restored.
                byte[] decoded = Convert.FromBase64String(
                    _secret.Replace('-', '+').Replace('_', '/') + "=");
                // Re-encoding must reproduce the input exactly. This refuses a final character
                // with stray low bits that decodes to the same bytes.
                if (decoded.Length != TICKET_LENGTH || EncodeSecret(decoded) != _secret)
                    return false;
                _bytes = decoded;
                return true;
            }
            catch (FormatException) { return false; }
        }

        private static string EncodeSecret(byte[] _bytes)
        {
            // This gives unpadded base64url, the same form that TryDecodeSecret accepts.
            return Convert.ToBase64String(_bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Whether the token bytes carry a valid token format whose user id is non-empty, and the user id itself
        /// when they do; never throws.
        /// </summary>
        public static bool TryReadUserId(byte[] _token, out string _userId)
        {
            // This mirrors TryDecode's format checks but skips the ticket, look and catalog. It
            // reads only the id, and it uses no try block.
            _userId = null;
            if (_token == null)
                return false;
            bool v2 = _token.Length == LENGTH && _token[0] == VERSION;
            if (!((_token.Length == LENGTH_V1 && _token[0] == VERSION_1) || v2))
                return false;
            byte[] id = new byte[USER_ID_LENGTH];
            Buffer.BlockCopy(_token, 1, id, 0, USER_ID_LENGTH);
            Guid userId = new Guid(id);
            if (userId == Guid.Empty)
                return false;
            _userId = userId.ToString("D");
            return true;
        }
    }
}
