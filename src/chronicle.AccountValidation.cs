/*
 * Checks account form input and returns the label key of the first problem found, or null when the
 * input passes. Every form checks required fields first. The create and change-password forms then
 * check name, email or password length before checking that the repeated password matches.
 */
using System.Text.RegularExpressions;

namespace chronicle
{
    public static class AccountValidation
    {
        /// <summary>
        /// Names are 3 to 20 letters, digits, underscores or hyphens: "ab" fails on length and "a b
        /// c" fails on the spaces.
        /// </summary>
        static readonly Regex NAME = new Regex(@"^[A-Za-z0-9_-]{3,20}$");
        static readonly Regex EMAIL = new Regex(@"^[^\s@]+@[^\s@]+\.[^\s@]+$");
        public const int PASSWORD_MIN = 6;
        public const int PASSWORD_MAX = 200;

        public static string Login(string _email, string _password)
        {
            // Login requires both fields but does not check email format or password length.
            return Empty(_email) || Empty(_password) ? "menu.multiplayer.account.problem.required" : null;
        }

        public static string Create(string _name, string _email, string _password, string _repeat)
        {
            if (Empty(_name) || Empty(_email) || Empty(_password) || Empty(_repeat))
                return "menu.multiplayer.account.problem.required";
            if (!NAME.IsMatch(_name))
                return "menu.multiplayer.account.problem.name";
            if (!EMAIL.IsMatch(_email))
                return "menu.multiplayer.account.problem.email";
            if (!PasswordFits(_password))
                return "menu.multiplayer.account.problem.password";
            if (_password != _repeat)
                return "menu.multiplayer.account.problem.mismatch";
            return null;
        }

        public static string Forgot(string _email)
        {
            if (Empty(_email))
                return "menu.multiplayer.account.problem.required";
            if (!EMAIL.IsMatch(_email))
                return "menu.multiplayer.account.problem.email";
            return null;
        }

        public static string ChangePassword(string _old, string _new, string _repeat)
        {
            // The old password is only checked for presence; the length rules apply to the new
            // one.
            if (Empty(_old) || Empty(_new) || Empty(_repeat))
                return "menu.multiplayer.account.problem.required";
            if (!PasswordFits(_new))
                return "menu.multiplayer.account.problem.password";
            if (_new != _repeat)
                return "menu.multiplayer.account.problem.mismatch";
            return null;
        }

        static bool Empty(string _value)
        {
            return string.IsNullOrEmpty(_value);
        }

        /// <summary>
        /// Length is counted in UTF-16 code units, from 6 to 200 inclusive.
        /// </summary>
        static bool PasswordFits(string _password) => _password.Length >= PASSWORD_MIN && _password.Length <= PASSWORD_MAX;
    }
}
