/*
 * A base class supplies helpers that drive the lobby UI by element name through TextConsole and
 * wait on it with Until, and LobbyTests uses them to test the account side. The helpers build on
 * each other: Account opens Multiplayer, creates an account and logs out, LoggedIn then logs back
 * in with the login kept, and Hosted goes on to click the tab, the map and Host. Post and
 * ApiAccount talk to the API directly over HTTP, which lets tests create other accounts without
 * the UI. The account tests cover creation, login, keeping the login across Restart, password
 * reset and change, links, tabs and remembered settings.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using chronicle;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;
using Xunit;

namespace Chronicle.Tests
{
    /// <summary>The multiplayer lobby against the web API stand-in, driven as a player drives it.</summary>
    public abstract class LobbyTest : GameTest
    {
        /// <summary>
        /// This is the whole screen as text. Tests search it for lines such as #Name "text" or
        /// #Name &lt;value&gt;.
        /// </summary>
        protected static string Screen => TextConsole.Screen();

        /// <summary>The text the named element shows (its own, or its first text's).</summary>
        protected static string Text(string _name)
        {
            VisualElement e = TextConsole.Find(_name);
            // The element's own text is used when it is a TextElement; otherwise the first
            // TextElement below it is used. The result is null when either is missing.
            return e is TextElement t ? t.text : e?.Q<TextElement>()?.text;
        }

        /// <summary>
        /// Returns Until's result instead of asserting, so callers wrap it in Assert.True.
        /// </summary>
        protected static bool Shows(string _text) => Until(() => Screen.Contains(_text));

        protected static bool InLobby() => Until(() => TextConsole.Find("MultiplayerMenu") != null);

        protected static void OpenMultiplayer()
        {
            // The test waits for the button to be enabled in the hierarchy, not merely present,
            // before clicking it.
            Assert.True(Until(() => TextConsole.Find("Multiplayer")?.enabledInHierarchy == true));
            TextConsole.Click("Multiplayer");
            // A resumed search opens its screen over the lobby, which hides the lobby meanwhile.
            Assert.True(Until(() => TextConsole.Find("LoginPane") != null || TextConsole.Find("MultiplayerMenu") != null || TextConsole.Find("SearchWindow") != null));
        }

        /// <summary>
        /// Types the password twice to match the repeat field; the default "secret1" is the
        /// password the other helpers log in with. It does not wait for a result, so callers check
        /// InLobby or the problem text.
        /// </summary>
        protected static void Create(string _name, string _email, string _password = "secret1")
        {
            TextConsole.Click("LoginCreate");
            TextConsole.Type("CreateName", _name);
            TextConsole.Type("CreateEmail", _email);
            TextConsole.Type("CreatePassword", _password);
            TextConsole.Type("CreateRepeat", _password);
            TextConsole.Click("CreateSubmit");
        }

        protected static void LogIn(string _login, string _password, bool _remember = false)
        {
            TextConsole.Type("LoginIdentifier", _login);
            TextConsole.Type("LoginPassword", _password);
            // The remember box is clicked only when asked for, before submitting; like Create,
            // this method does not wait.
            if (_remember) TextConsole.Click("LoginRemember");
            TextConsole.Click("LoginSubmit");
        }

        protected static void LogOut()
        {
            // Logout sits on the Profile tab, so that tab is opened first. Waiting for the login
            // pane lets the next LogIn type into it.
            TextConsole.Click("TabProfile");
            TextConsole.Click("Logout");
            Assert.True(Until(() => TextConsole.Find("LoginPane") != null));
        }

        /// <summary>An account made through the create pane, logged out again.</summary>
        protected static void Account(string _name)
        {
            OpenMultiplayer();
            // The e-mail is made from the name, so later logins can use either one.
            Create(_name, _name + "@example.org");
            Assert.True(InLobby());
            LogOut();
        }

        /// <summary>A new account, logged in and kept ("Stay logged in").</summary>
        protected static void LoggedIn(string _name)
        {
            Account(_name);
            LogIn(_name, "secret1", _remember: true);
            Assert.True(InLobby());
            // Waits for AccountManager's Profile as well as the lobby, so the steps that follow
            // find the account loaded.
            Assert.True(Until(() => chronicle.AccountManager.Instance.Profile != null));
        }

        protected static JObject Post(HttpClient _http, string _path, JObject _body)
        {
            // Blocks on .Result and parses the reply body as JSON without checking the status
            // code, so a failed call shows up as whatever body the API sends back.
            var sent = _http.PostAsync("http://127.0.0.1:3001/api/v1" + _path, new StringContent(_body.ToString(), Encoding.UTF8, "application/json")).Result;
            return JObject.Parse(sent.Content.ReadAsStringAsync().Result);
        }

        /// <summary>Another account, created and logged in over HTTP: a client sending its token.</summary>
        protected static HttpClient ApiAccount(string _name, out string _userId)
        {
            var http = new HttpClient();
            // The client key goes on every request. The user is created and then logged in by
            // name; the id and sessionToken are read from the login's data, and the token is sent
            // as Bearer from then on. The caller owns the returned HttpClient.
            http.DefaultRequestHeaders.Add("X-Client-Key", "local-client-key");
            Post(http, "/user/create", new JObject { ["name"] = _name, ["email"] = _name + "@example.org", ["password"] = "secret1" });
            JToken login = Post(http, "/user/login", new JObject { ["login"] = _name, ["password"] = "secret1" })["data"];
            _userId = (string)login["id"];
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)login["sessionToken"]);
            return http;
        }

        /// <summary>
        /// This is the name of the active scene, such as "Arena_Crypt" once Crypt is hosted.
        /// </summary>
        protected static string ActiveScene => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

        /// <summary>Logged in, the tab chosen, the map clicked, Host clicked: true once the map runs with the player in it.</summary>
        protected static bool Hosted(string _name, string _tab, string _map, string _scene)
        {
            LoggedIn(_name);
            TextConsole.Click(_tab);
            TextConsole.Click(_map);
            TextConsole.Click("Host");
            // Returns Until's result instead of asserting. It is true only when the scene has
            // loaded and exactly one UnitPlayer, the host's, is in it.
            return Until(() => ActiveScene == _scene && Object.FindObjectsByType<UnitPlayer>(FindObjectsSortMode.None).Length == 1);
        }
    }

    /// <summary>The lobby's account side.</summary>
    public class LobbyTests : LobbyTest
    {
        public LobbyTests() { StartApi(Application.version); }

        [Fact]
        public void CreatingAnAccountChecksTheNameInTheFormThenOnTheServer()
        {
            Account("amy");
            // "ab" has two characters, below the minimum of 3, so the form rejects it on screen
            // right away without Shows' wait. The taken-name case below needs the server's answer,
            // so it waits.
            Create("ab", "ab@example.org");
            Assert.Contains("#CreateProblem \"Names have 3 to 20", TextConsole.Screen());
            Create("amy", "other@example.org");
            Assert.True(Shows("#CreateProblem \"This name is already taken.\""));
        }

        [Fact]
        public void AWrongPasswordShowsTheProblemAndTheRightOneOpensTheLobby()
        {
            Account("ben");
            LogIn("ben", "wrong11");
            Assert.True(Shows("#LoginProblem \"Wrong name, e-mail or password.\""));
            // Logging in by e-mail after the failed name attempt shows that either form is
            // accepted.
            LogIn("ben@example.org", "secret1");
            Assert.True(InLobby());
            Assert.Contains("#ProfileName \"ben\"", TextConsole.Screen());
        }

        [Fact]
        public void StayLoggedInKeepsTheLoginAcrossARestartAndWithoutItTheLoginIsAskedAgain()
        {
            Account("cat");
            LogIn("cat", "secret1", _remember: true);
            Assert.True(InLobby());
            // With the remember box ticked, OpenMultiplayer after Restart lands straight in the
            // lobby. The second round leaves it unticked and must show the login pane.
            Restart();
            OpenMultiplayer();
            Assert.True(InLobby());

            LogOut();
            LogIn("cat", "secret1");
            Assert.True(InLobby());
            Restart();
            OpenMultiplayer();
            Assert.NotNull(TextConsole.Find("LoginPane"));
        }

        [Fact]
        public void ForgotPasswordShowsTheSentPane()
        {
            Account("dan");
            // The e-mail is typed into the login field before Forgot is opened.
            TextConsole.Type("LoginIdentifier", "dan@example.org");
            TextConsole.Click("LoginForgot");
            TextConsole.Click("ForgotSubmit");
            Assert.True(Until(() => TextConsole.Find("ForgotSent") != null));
        }

        [Fact]
        public void TheProfileShowsTheAccountAndChangesThePassword()
        {
            Account("eve");
            LogIn("eve", "secret1");
            Assert.True(InLobby());
            TextConsole.Click("TabProfile");
            Assert.Contains("#AccountName \"eve\"", TextConsole.Screen());
            Assert.Contains("#AccountEmail \"eve@example.org\"", TextConsole.Screen());

            void Change(string _old)
            {
                TextConsole.Type("PasswordOld", _old);
                TextConsole.Type("PasswordNew", "newpass1");
                TextConsole.Type("PasswordRepeat", "newpass1");
                TextConsole.Click("PasswordSubmit");
            }
            // The wrong current password must be refused first; the real one then changes it, and
            // logging in with newpass1 proves the change.
            Change("nope123");
            Assert.True(Shows("#PasswordProblem \"The current password is wrong.\""));
            Change("secret1");
            Assert.True(Shows("#PasswordProblem \"Your password has been changed.\""));

            LogOut();
            LogIn("eve", "newpass1");
            Assert.True(InLobby());
        }

        [Fact]
        public void ThePrivacyAndWebsiteLinksOpenTheConfiguredAddresses()
        {
            Account("gus");
            TextConsole.Click("LoginCreate");
            TextConsole.Click("CreatePrivacy");
            // Application.openedUrls must hold the configured WebsiteUrl with /privacy appended.
            // The profile link later appends /players/ and the name.
            Assert.Contains(ApiConfig.Current.WebsiteUrl + "/privacy", Application.openedUrls);
            TextConsole.Click("CreateBack");
            LogIn("gus", "secret1");
            Assert.True(InLobby());
            TextConsole.Click("TabProfile");
            TextConsole.Click("OpenWebsite");
            Assert.Contains(ApiConfig.Current.WebsiteUrl + "/players/gus", Application.openedUrls);
        }

        [Fact]
        public void TheTabsSwitchThePanels()
        {
            Account("hal");
            LogIn("hal", "secret1");
            Assert.True(InLobby());
            foreach (var (tab, panel) in new[] { ("TabPlayground", "PanelPlayground"), ("TabCustomize", "PanelCustomize"), ("TabProfile", "PanelProfile"), ("TabArena", "PanelArena") })
            {
                TextConsole.Click(tab);
                Assert.NotNull(TextConsole.Find(panel));
                // After each click, exactly one of the four panels may exist.
                Assert.Single(new[] { "PanelArena", "PanelPlayground", "PanelCustomize", "PanelProfile" }, _p => TextConsole.Find(_p) != null);
            }
        }

        [Fact]
        public void ThePlayTabAndItsSettingsAreRememberedAcrossARestart()
        {
            Account("ivy");
            LogIn("ivy", "secret1", _remember: true);
            Assert.True(InLobby());
            // The settings are typed on the Arena panel and the Playground tab is left open. After
            // Restart, that tab and both values must come back, and one bot yields exactly one
            // UnitEnemy once the match is hosted.
            TextConsole.Type("Setting_startTier_Select", "Adept");
            TextConsole.Type("Setting_botCount_Select", "1");
            TextConsole.Click("TabPlayground");
            Restart();
            OpenMultiplayer();
            Assert.True(InLobby());
            Assert.NotNull(TextConsole.Find("PanelPlayground"));
            TextConsole.Click("TabArena");
            Assert.Contains("#Setting_startTier_Select <Adept>", TextConsole.Screen());
            Assert.Contains("#Setting_botCount_Select <1>", TextConsole.Screen());
            TextConsole.Click("Crypt");
            TextConsole.Click("Host");
            Assert.True(Until(() => Object.FindObjectsByType<UnitEnemy>(FindObjectsSortMode.None).Length == 1));
        }

        [Fact]
        public void BackLeavesTheLobbyForTheStartMenu()
        {
            Account("jon");
            LogIn("jon", "secret1");
            Assert.True(InLobby());
            TextConsole.Click("Back");
            // Back must bring the start menu's Multiplayer button back and leave no lobby behind.
            Assert.True(Until(() => TextConsole.Find("Multiplayer") != null));
            Assert.Null(TextConsole.Find("MultiplayerMenu"));
        }
    }
}
