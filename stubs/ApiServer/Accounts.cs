// Stand-in for the game's web API: the accounts it keeps in memory - names, e-mails, salted
// password hashes, the bearer tokens issued at login, and each account's profile and loadouts.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ApiServer
{
    public class Account
    {
        public string Id, Name, Email;
        public byte[] Salt, Hash;
        public long CreatedAt, UpdatedAt;
        // The profile as GET /me/profile answers it: selectedRace, unlocked, looks, progression, counters.
        public JsonObject Profile;
        public Dictionary<string, JsonObject> Loadouts = new();

        public object Public => new { id = Id, name = Name, email = Email };

        public void SetPassword(string _password)
        {
            Salt = RandomNumberGenerator.GetBytes(16);
            Hash = Hashed(_password, Salt);
            UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public bool PasswordIs(string _password) => CryptographicOperations.FixedTimeEquals(Hashed(_password ?? "", Salt), Hash);

        static byte[] Hashed(string _password, byte[] _salt) => Rfc2898DeriveBytes.Pbkdf2(_password, _salt, 100_000, HashAlgorithmName.SHA256, 32);
    }

    public class Accounts
    {
        readonly object gate = new();
        readonly List<Account> accounts = new();
        readonly Dictionary<string, Account> tokens = new();

        public Account Create(string _name, string _email, string _password, JsonObject _profile, out string _taken)
        {
            lock (gate)
            {
                _taken = accounts.Exists(a => Same(a.Name, _name)) ? "NAME_TAKEN" : accounts.Exists(a => Same(a.Email, _email)) ? "EMAIL_TAKEN" : null;
                if (_taken != null) return null;
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var account = new Account { Id = Guid.NewGuid().ToString("D"), Name = _name, Email = _email, CreatedAt = now, Profile = _profile };
                account.SetPassword(_password);
                accounts.Add(account);
                return account;
            }
        }

        /// <summary>The account a login (its name or e-mail) and password open, or null.</summary>
        public Account Check(string _login, string _password)
        {
            lock (gate)
            {
                Account account = accounts.Find(a => Same(a.Name, _login) || Same(a.Email, _login));
                return account != null && account.PasswordIs(_password) ? account : null;
            }
        }

        public Account ByName(string _name) { lock (gate) return accounts.Find(a => Same(a.Name, _name)); }

        public Account ByEmail(string _email) { lock (gate) return accounts.Find(a => Same(a.Email, _email)); }

        public string IssueToken(Account _account)
        {
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            lock (gate) tokens[token] = _account;
            return token;
        }

        public Account ByToken(string _token) { lock (gate) return _token != null && tokens.TryGetValue(_token, out Account a) ? a : null; }

        public void DropToken(string _token) { lock (gate) tokens.Remove(_token); }

        static bool Same(string _a, string _b) => string.Equals(_a, _b, StringComparison.OrdinalIgnoreCase);
    }
}
