/*
 * Runs the multiplayer lobby menu. On enable it looks up its UI elements, wires their events and
 * joins the network lobby. It then takes the player through login or a stored-login resume before
 * showing the tabbed lobby. A LobbyViewRouter switches among the Arena, Playground, Customize and
 * Profile panels through ShowView, which also saves the choice, moves the character preview and
 * sets focus. The connectAttempt counter goes up on each connect and on disable, and the connect
 * and account requests check it after awaiting so late answers are dropped. Search, season info,
 * match result, race window and rejoin prompt are overlays that hand focus back to the current
 * panel when they close.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Fusion;
using Fusion.Sockets;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Events;


namespace chronicle.UI
{
    
    public class UI_MultiplayerMenu : MonoBehaviour, INetworkRunnerCallbacks
    {
        /// <summary>
        /// The two text tabs take the first class and the two icon tabs take the second, and
        /// ShowView sets each one for the chosen view.
        /// </summary>
        private const string TAB_SELECTED    = "multiplayerMenu_tab--selected";
        private const string ICON_SELECTED   = "multiplayerMenu_icon--selected";
        /// <summary>
        /// Shown as the name while nobody is logged in, with TranslateLabel switched on so the key
        /// is translated rather than shown raw.
        /// </summary>
        private const string GUEST_KEY       = "menu.multiplayer.profile.guest";
        /// <summary>
        /// FocusOn tries every 16 ms for at most 10 fired attempts, about 160 ms in all, and stops
        /// as soon as the target or one of its children holds focus.
        /// </summary>
        private const long   FOCUS_RETRY_MS  = 16;
        private const int    FOCUS_TRIES     = 10;

        private VisualElement ui;
        private VisualElement multiplayer;
        private Window connect;
        private Button back;
        private Button tabArena;
        private Button tabPlayground;
        private Button tabCustomize;
        private UnityEngine.UIElements.Button tabProfile;
        private Label profileName;
        private LobbyPlay panelArena;
        private LobbyPlay panelPlayground;
        private LobbyCustomize panelCustomize;
        private LobbyProfile panelProfile;
        private LobbyAccount account;
        private MatchStatsWindow matchResult;
        private SearchScreen search;
        private SeasonInfo seasonInfo;
        // Set when the match just shown can be queued again - the Play Again button queues this choice.
        private QueueChoice? playAgain;
        /// <summary>
        /// Generation counter for rejoin reads: each CheckRejoin takes the next value and drops its
        /// answer if a newer read started while it was waiting.
        /// </summary>
        private int rejoinCheck;
        // The rejoin prompt this visit listens to, and its close handler - dropped together.
        private RejoinPrompt rejoinPrompt;
        private System.Action<RejoinStage> rejoinClosed;
        private ResearchWindow raceWindow;
        private DevDedicatedJoin devJoin;
        private StatusDot statusDot;
        // Shared by every menu visit, so a later visit starts from the last reading.
        private static PoolStatusModel poolStatus;
        
        /// <summary>
        /// Created near the end of OnEnable and set to null in OnDisable, so handlers that can fire
        /// late check it for null first.
        /// </summary>
        private LobbyViewRouter router;
        /// <summary>
        /// Keeps the last chosen view between visits, and both Play panels are handed this same
        /// instance.
        /// </summary>
        private LobbyMemory memory;
        // The live character preview the Play panels show - null when the scene has none.
        private ICharacterPreview preview;
        /// <summary>
        /// True from ShowLobby until a logout or disable. It gates focus return, the character
        /// preview, lobby rereads and rejoin answers.
        /// </summary>
        private bool lobbyShown;
        /// <summary>
        /// The single pending focus retry. FocusOn pauses it before scheduling another, so two
        /// targets never compete for focus.
        /// </summary>
        private IVisualElementScheduledItem focusing;
        // How often the open Play tab re-reads the matchmaking lobby.
        private const long            REREAD_TICK_MS  = 5000;
        /// <summary>
        /// Scheduled on the multiplayer element; paused and cleared in OnDisable.
        /// </summary>
        private IVisualElementScheduledItem rereading;
        /// <summary>
        /// Raised by TryConnect and by OnDisable. Requests capture it before awaiting and give up
        /// if it has moved on.
        /// </summary>
        private int connectAttempt;
        // What the account pane's Retry button runs on the current failure - the one that failed, rather than the whole login again.
        private System.Action retry;
        
        /// <summary>Fires when the menu is disabled, so the menu that opened it can take the buttons back.</summary>
        public System.Action onDisable;

        /// <summary>Which panel is showing.</summary>
        public LobbyView View => router == null ? LobbyView.Arena : router.View;

        // A scheduled read or click can land a tick after the visit ended - the menu is left by Close, or on disable.
        private bool Alive => this != null && isActiveAndEnabled;

        private void OnEnable()
        {
            // Each element is looked up by name under the document root, and every one must exist,
            // because the lines below subscribe to or use each of them.
            ui                = GetComponent<UIDocument>().rootVisualElement;
            multiplayer       = ui.Q<VisualElement>("MultiplayerMenu");
            connect           = ui.Q<Window>("Connect");
            back              = ui.Q<Button>("Back");
            tabArena          = ui.Q<Button>("TabArena");
            tabPlayground     = ui.Q<Button>("TabPlayground");
            tabCustomize      = ui.Q<Button>("TabCustomize");
            tabProfile        = ui.Q<UnityEngine.UIElements.Button>("TabProfile");
            profileName       = ui.Q<Label>("ProfileName");
            panelArena        = ui.Q<LobbyPlay>("PanelArena");
            panelPlayground   = ui.Q<LobbyPlay>("PanelPlayground");
            panelCustomize    = ui.Q<LobbyCustomize>("PanelCustomize");
            panelProfile      = ui.Q<LobbyProfile>("PanelProfile");
            account           = ui.Q<LobbyAccount>("Account");
            matchResult       = ui.Q<MatchStatsWindow>("MatchResult");
            search            = ui.Q<SearchScreen>("Search");
            seasonInfo        = ui.Q<SeasonInfo>("SeasonInfo");
            raceWindow        = ui.Q<ResearchWindow>("RaceWindow");
            devJoin           = ui.Q<DevDedicatedJoin>("DevJoin");
            statusDot         = ui.Q<StatusDot>("StatusDot");
            UI_StartMenu.ApplyDevGate(devJoin, DevDedicatedJoin.Available);
            
            // Set before any race is shown, so the window opens in races-only mode from this menu.
            raceWindow.RacesOnly = true;
            raceWindow.onClose += OnRaceWindowClosed;
            matchResult.onClose += OnMatchResultClosed;
            matchResult.onPlayAgain += OnPlayAgain;
            matchResult.onLobby += CloseMatchResult;
            search.onClosed      += OnSearchClosed;
            search.onSessionLost += OnSearchSessionLost;
            search.openChanged   += OnSearchOpenChanged;
            seasonInfo.onClosed  += OnSeasonInfoClosed;
            // The season card loads its data through this delegate when asked to show a season.
            seasonInfo.Fetch      = API.GetSeason;

            // One memory object serves both Play panels, so they read and write the same stored
            // values.
            memory = new LobbyMemory("Lobby_");
            panelArena.Memory = memory;
            panelPlayground.Memory = memory;

            // Every handler added in this method is removed in OnDisable, so a later enable never
            // ends up with the same handler registered twice.
            back.clicked          += OnButtonClicked_back;
            // Closing the connect window behaves like the Back button.
            connect.onClose       += OnButtonClicked_back;
            tabArena.clicked      += OnButtonClicked_arena;
            tabPlayground.clicked += OnButtonClicked_playground;
            tabCustomize.clicked  += OnButtonClicked_customize;
            tabProfile.clicked    += OnButtonClicked_profile;

            account.onLogin          += OnAccountLogin;
            account.onCreate         += OnAccountCreate;
            account.onForgot         += OnAccountForgot;
            account.onRetry          += OnAccountRetry;
            account.onBack           += OnButtonClicked_back;
            account.onOpenPrivacy    += OnOpenPrivacy;

            panelProfile.onLogout         += OnProfileLogout;
            panelProfile.onChangePassword += OnProfileChangePassword;
            panelProfile.onOpenWebsite    += OnProfileOpenWebsite;

            panelArena.onOpenRace      += OnOpenRace;
            panelPlayground.onOpenRace += OnOpenRace;
            panelArena.onSearch      += OnSearch;
            panelPlayground.onSearch += OnSearch;
            panelArena.onSeasonInfo      += OnSeasonInfo;
            panelPlayground.onSeasonInfo += OnSeasonInfo;

            // Cancel navigation at the root is routed to whichever overlay is on top.
            ui.RegisterCallback<NavigationCancelEvent>(OnNavigationCancel);

            // The account module can be absent, and then no logout notifications arrive.
            AccountManager accounts = AccountManager.Instance;
            if (accounts != null)
            {
                accounts.onLoggedOut += OnLoggedOut;
            }

            // The pool reading is created once and kept across visits. Its clock is realtime since
            // startup, which is not affected by timeScale.
            if (poolStatus == null)
            {
                poolStatus = new PoolStatusModel(() => Time.realtimeSinceStartupAsDouble);
            }
            
            statusDot.Bind(poolStatus, API.GetPoolStatus);
            // Grey is reported while no pool model exists, and the Playground panel shares the
            // same delegate.
            panelArena.PoolLightOf = () => poolStatus?.Light ?? PoolLight.Grey;
            panelPlayground.PoolLightOf = panelArena.PoolLightOf;

            // Run once before subscribing, so the status dot shows the current state right away
            // instead of waiting for the next change.
            OnMatchmakingChanged();
            MatchmakingLobby.changed += OnMatchmakingChanged;
            // The open Play tab re-reads the lobby on a timer.
            rereading = multiplayer.schedule.Execute(RereadSwitch).Every(REREAD_TICK_MS);
            UpdateAccountName();

            // Clears the session lists left by the previous visit. 9999 is above any normal
            // refreshTime, so the first FixedUpdate merges at once, and the empty push clears both
            // Play panels.
            sessionList.Clear();
            processedSessionList.Clear();
            passedRefreshTime = 9999;
            PushSessions(new List<SessionInfo>());
            // The menu stays hidden behind the connect overlay until TryConnect and the account
            // step finish.
            multiplayer.style.display = DisplayStyle.None;
            connect.ShowWindow = true;
            connect.style.display = DisplayStyle.Flex;
            account.Show(AccountPane.None);
            retry = null;
            
            // May be null when the scene has no preview, and every user of it checks for that.
            preview = LobbyCharacterPreview.FindInScene();
            lobbyShown = false;
            // The router starts on the view remembered from the last visit. It is given the
            // Customize panel's unsaved-changes check, its save-or-discard prompt, and
            // ShowView(from, to) as the callback that shows a view.
            LobbyView start = memory.LoadPlayView();
            router = new LobbyViewRouter(start, () => panelCustomize.HasUnsavedChanges,
                panelCustomize.AskSaveOrDiscard, ShowView);
            router.Reset(start);
            // Not awaited. A stale or late result is filtered by the attempt number that
            // TryConnect takes.
            TryConnect();
        }

        private void OnDisable()
        {
            back.clicked          -= OnButtonClicked_back;
            connect.onClose       -= OnButtonClicked_back;
            tabArena.clicked      -= OnButtonClicked_arena;
            tabPlayground.clicked -= OnButtonClicked_playground;
            tabCustomize.clicked  -= OnButtonClicked_customize;
            tabProfile.clicked    -= OnButtonClicked_profile;

            account.onLogin          -= OnAccountLogin;
            account.onCreate         -= OnAccountCreate;
            account.onForgot         -= OnAccountForgot;
            account.onRetry          -= OnAccountRetry;
            account.onBack           -= OnButtonClicked_back;
            account.onOpenPrivacy    -= OnOpenPrivacy;

            panelProfile.onLogout         -= OnProfileLogout;
            panelProfile.onChangePassword -= OnProfileChangePassword;
            panelProfile.onOpenWebsite    -= OnProfileOpenWebsite;
            panelArena.onOpenRace      -= OnOpenRace;
            panelPlayground.onOpenRace -= OnOpenRace;
            ui.UnregisterCallback<NavigationCancelEvent>(OnNavigationCancel);
            raceWindow.onClose -= OnRaceWindowClosed;
            matchResult.onClose -= OnMatchResultClosed;
            matchResult.onPlayAgain -= OnPlayAgain;
            matchResult.onLobby -= CloseMatchResult;
            search.onClosed      -= OnSearchClosed;
            search.onSessionLost -= OnSearchSessionLost;
            search.openChanged   -= OnSearchOpenChanged;
            seasonInfo.onClosed  -= OnSeasonInfoClosed;
            panelArena.onSearch      -= OnSearch;
            panelPlayground.onSearch -= OnSearch;
            panelArena.onSeasonInfo      -= OnSeasonInfo;
            panelPlayground.onSeasonInfo -= OnSeasonInfo;

            AccountManager accounts = AccountManager.Instance;
            if (accounts != null)
            {
                accounts.onLoggedOut -= OnLoggedOut;
            }

            MatchmakingLobby.changed -= OnMatchmakingChanged;
            // Stops the five-second lobby reread, so it cannot run while the menu is off.
            rereading?.Pause();
            rereading = null;
            statusDot.SetSwitch(false);

            // ShowView will not run for this exit, so Customize is closed here if it was the open
            // tab.
            if (router != null && router.View == LobbyView.Customize)
            {
                panelCustomize.Close();
            }

            // lobbyShown goes false first, so UpdateLookPreview only hides the preview on both
            // Play panels, and the view it is passed makes no difference.
            lobbyShown = false;
            UpdateLookPreview(LobbyView.Customize);

            focusing?.Pause();
            focusing = null;
            // With the router gone, SelectView, focus return and the other router-checking
            // handlers do nothing until the next enable.
            router = null;

            // No visit is open - hide the menu and the connect overlay at once.
            multiplayer.style.display = DisplayStyle.None;
            connect.style.display     = DisplayStyle.None;
            // Typed passwords are wiped so the next visit does not show them.
            account.ClearPasswords();
            panelProfile.ClearPasswords();
            account.Show(AccountPane.None);
            if (matchResult != null) matchResult.ShowWindow = false;
            seasonInfo.Close();
            search.Unbind();
            HideRaceWindow();
            retry = null;

            // Whatever login or server request this visit left running would otherwise answer into a dead menu.
            connectAttempt++;
            // The callbacks were only added once TryConnect joined, so removal depends on a runner
            // still being there.
            if ((NetworkManager.Instance != null) && (NetworkManager.Instance.runner != null))
            {
                NetworkManager.Instance.runner.RemoveCallbacks(this);
            }
            // Fired last, after the menu has fully torn itself down.
            onDisable?.Invoke();
        }

        private void FixedUpdate() // Onl executes if enabled, so when the lobbies are on screen!
        {
            // Merging runs every refreshTime seconds (5 by default) instead of on every session
            // update.
            passedRefreshTime += Time.fixedDeltaTime;
            if (passedRefreshTime < refreshTime) return;
            
            passedRefreshTime = 0;
            bool needRefresh = false;
            
            // Works on a copy: each match is removed from the copy, so whatever is left after the
            // loop are sessions that are new since the last merge.
            List<SessionInfo> clonedList = new List<SessionInfo>(sessionList);
            for (int i = 0; i < processedSessionList.Count; i++)
            {
                SessionInfo session = processedSessionList[i];
                // Sessions are matched by Name only. With no match, Find returns null and removing
                // null changes nothing.
                SessionInfo newSession = clonedList.Find((s) => CheckEqualSessionInfo(s, session));
                clonedList.Remove(newSession);

                // Example: processed holds A and B, and the update has B with one more player plus
                // a new C. A is removed, B is replaced, C is added at the end, and the panels get
                // the result.
                if (newSession == null)
                {
                    // If the session is gone, delete it
                    processedSessionList.RemoveAt(i);
                    i--; // So we can safely loop through the rest
                    needRefresh = true;
                }
                else
                {
                    if (MeaningfulChange(session, newSession))
                    {
                        // If the session got some meaningful change, update it!
                        processedSessionList[i] = newSession;
                        needRefresh = true;
                    }
                }
            }
            if (clonedList.Count > 0)
            {
                processedSessionList.AddRange(clonedList);
                needRefresh = true;
            }
            
            // Panels are fed again only when something changed, so a quiet lobby is not rebuilt
            // every interval.
            if (!needRefresh) return;
            
            // Only visible, open sessions are shown. Hidden or closed ones stay in
            // processedSessionList, so they come back when they reopen.
            PushSessions(processedSessionList.FindAll((s) => s.IsVisible && s.IsOpen));
        }

        public void SelectView(LobbyView _view)
        {
            // Does nothing while no router exists, which is between OnDisable and the next
            // OnEnable.
            router?.Select(_view);
        }

        private void OnButtonClicked_arena     () => SelectView(LobbyView.Arena);
        private void OnButtonClicked_playground() => SelectView(LobbyView.Playground);
        private void OnButtonClicked_customize () => SelectView(LobbyView.Customize);
        private void OnButtonClicked_profile()
        {
            // Of the four tabs, only the Profile tab plays the select sound here.
            AudioManager.PlayUISound(SfxManager.Instance?.menuSelect, 1f);
            SelectView(LobbyView.Profile);
        }

        private void OnButtonClicked_back()
        {
            // Close is handed to the router's Leave rather than called directly.
            router.Leave(() => Close());
        }

        private async void OnAccountLogin(string _email, string _password, bool _remember)
        {
            try
            {
                // Uses the current connectAttempt, so a login that answers after the menu was
                // disabled or reconnected is ignored.
                await LogIn(_email, _password, _remember, connectAttempt);
            }
            catch (System.Exception _e)
            {
                // Async void has no caller to rethrow to, so any failure is logged and shown as
                // the unreachable pane, whose Retry goes back to the login pane.
                Debug.LogException(_e);
                if (Alive)
                {
                    ShowUnreachable(null);
                }
            }
        }

        private async void OnAccountCreate(string _name, string _email, string _password, bool _remember)
        {
            // Captured before the first await and passed on to LogIn, so a disable between
            // creating the account and signing in stops the chained login too.
            int attempt = connectAttempt;
            try
            {
                account.Show(AccountPane.Busy);
                ApiResult<PublicUser> created = await API.CreateAccount(_name, _email, _password);
                if (attempt != connectAttempt || !Alive)
                {
                    return;
                }
                if (!created.Ok)
                {
                    if (AccountErrors.IsUnreachable(created))
                    {
                        // Retry runs the whole create again with the same values.
                        ShowUnreachable(() => OnAccountCreate(_name, _email, _password, _remember));
                    }
                    else
                    {
                        account.Show(AccountPane.Create);
                        account.SetProblem(AccountPane.Create, AccountErrors.ProblemFor(created, AccountAction.Create));
                    }
                    return;
                }

                // Signing in with the login the player just set up.
                account.SetLoginIdentifier(_email);
                await LogIn(_email, _password, _remember, attempt);
            }
            catch (System.Exception _e)
            {
                Debug.LogException(_e);
                if (Alive)
                {
                    ShowUnreachable(null);
                }
            }
        }

        private async void OnAccountForgot(string _email)
        {
            int attempt = connectAttempt;
            try
            {
                // No busy pane is shown here; the forgot pane stays up while the request runs.
                ApiResult<JToken> sent = await API.RequestPasswordReset(_email);
                if (attempt != connectAttempt || !Alive)
                {
                    return;
                }
                if (AccountErrors.IsUnreachable(sent))
                {
                    // Retry shows the forgot pane again before resending, since the unreachable
                    // pane replaced it.
                    ShowUnreachable(() =>
                    {
                        account.Show(AccountPane.Forgot);
                        OnAccountForgot(_email);
                    });
                }
                else if (sent.Ok)
                {
                    account.ShowForgotSent();
                }
                else
                {
                    account.SetProblem(AccountPane.Forgot, AccountErrors.ProblemFor(sent, AccountAction.Forgot));
                }
            }
            catch (System.Exception _e)
            {
                Debug.LogException(_e);
                if (Alive)
                {
                    ShowUnreachable(null);
                }
            }
        }

        private void OnAccountRetry()
        {
            // Cleared before invoking, so a retry that fails again sets its own retry, and a
            // second click with no new failure does nothing.
            System.Action again = retry;
            retry = null;
            again?.Invoke();
        }

        private void OnOpenPrivacy()
        {
            Application.OpenURL(ApiConfig.Current.PrivacyUrl);
        }

        private async void OnProfileLogout()
        {
            try
            {
                // The matchmaking cancel is observed rather than awaited, so logging out does not
                // wait for it.
                TaskObserver.Observe(MatchmakingLobby.CancelAndReset(), "MatchmakingCancel");
                await AccountManager.Instance.Logout();
            }
            catch (System.Exception _e)
            {
                Debug.LogException(_e);
            }
        }

        private async void OnProfileChangePassword(string _old, string _new)
        {
            int attempt = connectAttempt;
            try
            {
                ApiResult<JToken> changed = await API.ChangePassword(_old, _new);
                AccountManager accounts = AccountManager.Instance;
                // The answer is dropped if the visit ended, a new connect began, or the player is
                // no longer logged in.
                if (attempt != connectAttempt || !Alive || accounts == null || !accounts.IsLoggedIn)
                {
                    return;
                }
                if (changed.Ok)
                {
                    panelProfile.PasswordChanged();
                    NotificationList.QueueNotification(null,
                        LabelManager.Translate("menu.multiplayer.account.passwordChanged.title", "menu.multiplayer.account.passwordChanged.title"),
                        LabelManager.Translate("menu.multiplayer.account.passwordChanged.text", "menu.multiplayer.account.passwordChanged.text"),
                        10, "notification_icon--user");
                }
                else
                {
                    panelProfile.SetPasswordProblem(AccountErrors.ProblemFor(changed, AccountAction.ChangePassword));
                }
            }
            catch (System.Exception _e)
            {
                Debug.LogException(_e);
            }
        }
        
        private void OnOpenRace(CustomizableRace _race, MatchRulesetType? _ruleset)
        {
            // Without race content the window has nothing to show.
            if (!RaceProgressModel.HasRaceContent)
            {
                return;
            }

            // Profile is null when no account module exists, and it is passed on as null.
            ProfileData profile = AccountManager.Instance != null ? AccountManager.Instance.Profile : null;
            Show(raceWindow, true);
            // Visibility rather than display hides the menu, so its layout is kept while the race
            // window is up.
            multiplayer.style.visibility = UnityEngine.UIElements.Visibility.Hidden;
            // Shown from the player's own profile, under the ruleset the panel picked.
            raceWindow.ShowRaceFromProfile(_race, profile, _ruleset, true);
        }

        private void OnRaceWindowClosed()
        {
            // Returns early while the window still reports itself shown, so only a real close
            // brings the menu back.
            if (raceWindow.ShowWindow)
            {
                return;
            }
            Show(raceWindow, false);
            multiplayer.style.visibility = UnityEngine.UIElements.Visibility.Visible;
            if (router != null && lobbyShown)
            {
                // Focus goes back to the tab only when the lobby itself was showing.
                FocusInto(router.View);
            }
        }
        
        private void HideRaceWindow()
        {
            // Forced close for logout and disable: it hides the window and restores the menu
            // without moving focus.
            raceWindow.ShowWindow = false;
            Show(raceWindow, false);
            multiplayer.style.visibility = UnityEngine.UIElements.Visibility.Visible;
        }

        private void OnNavigationCancel(NavigationCancelEvent _evt)
        {
            // Checked topmost first: search, then season info, match result and race window. Only
            // the first open one handles the cancel, and stopping propagation keeps anything else
            // from acting on it. With none open, the event passes on.
            if (search != null && search.IsOpen)
            {
                search.Escape();
                _evt.StopPropagation();
            }
            else if (seasonInfo != null && seasonInfo.IsOpen)
            {
                seasonInfo.Close();
                _evt.StopPropagation();
            }
            else if (matchResult != null && matchResult.ShowWindow)
            {
                CloseMatchResult();
                _evt.StopPropagation();
            }
            else if (raceWindow != null && raceWindow.ShowWindow)
            {
                // Escape may first step back inside the race window; the window closes only when
                // Escape reports Close.
                if (raceWindow.Escape() == ResearchEscapeStep.Close)
                {
                    raceWindow.Close();
                }
                _evt.StopPropagation();
            }
        }
        
        private void RereadSwitch()
        {
            // Runs every five seconds, but only reads while the lobby is showing.
            if (!lobbyShown || router == null)
            {
                return;
            }
            // Only the two Play tabs show the lobby's seats.
            if (router.View != LobbyView.Arena && router.View != LobbyView.Playground)
            {
                return;
            }
            // Whether a read actually happens is left to RereadIfDue, which is given the realtime
            // clock.
            MatchmakingLobby.RereadIfDue(Time.realtimeSinceStartupAsDouble);
        }

        private void OnMatchmakingChanged()
        {
            // The status dot's switch follows MatchmakingLobby.IsServer every time the lobby
            // reports a change.
            statusDot.SetSwitch(MatchmakingLobby.IsServer);
        }

        private void OnProfileOpenWebsite()
        {
            AccountManager accounts = AccountManager.Instance;
            // Without a logged-in user there is no name to build the player page from.
            if (accounts == null || !accounts.IsLoggedIn)
            {
                return;
            }
            Application.OpenURL(ApiConfig.Current.PlayerUrl(accounts.User.name));
        }

        private void OnLoggedOut(LogoutReason _reason)
        {
            // Ignored after disable or before the router exists, since the menu has nothing to
            // reset.
            if (!Alive || router == null)
            {
                return;
            }
            // Goes back to the remembered view and hides the menu; the login pane shown below
            // takes its place.
            router.Reset(memory.LoadPlayView());
            multiplayer.style.display = DisplayStyle.None;
            HideRaceWindow();
            // Cleared before UpdateLookPreview, so the preview is taken away from both Play
            // panels.
            lobbyShown = false;
            UpdateLookPreview(router.View);
            UpdateAccountName();
            panelProfile.ClearPasswords();
            account.ClearPasswords();
            account.Show(AccountPane.Login);
            search.Unbind();
            // Any pending Play Again choice is forgotten, so it cannot be queued under a different
            // identity.
            playAgain = null;
            if (matchResult.ShowWindow)
            {
                matchResult.Close();
            }
            // The rejoin prompt is unsubscribed and hidden.
            DropRejoinPrompt(true);
            // The client and its seats are gone with the identity that owned them.
            TaskObserver.Observe(MatchmakingLobby.CancelAndReset(), "MatchmakingCancel");
        }

        private void OnSearchOpenChanged(bool _open)
        {
            if (multiplayer != null)
            {
                // The lobby is hidden under the search screen without losing its layout.
                multiplayer.style.visibility = _open ? UnityEngine.UIElements.Visibility.Hidden : UnityEngine.UIElements.Visibility.Visible;
            }
        }

        private void OnSearch(QueueChoice _choice)
        {
            // A search without a login is treated like an ended session, which sends the player to
            // the login pane.
            if (!LoggedIn())
            {
                OnLoggedOut(LogoutReason.SessionEnded);
                return;
            }
            MatchmakingClient client = MatchmakingLobby.Client;
            if (client.JoinPending)
            {
                // A transition already in flight owns the client; this click never starts a second one.
                search.Bind(client);
                return;
            }
            // Start begins the search, and ShowSearch binds the screen and watches how it ends.
            ShowSearch(client, client.Start(_choice), _choice);
        }

        private void OnPlayAgain()
        {
            // The result window closes first, whether or not a replay is possible.
            CloseMatchResult();
            if (!playAgain.HasValue)
            {
                return;
            }
            QueueChoice choice = playAgain.Value;
            // Consumed before starting, so a second click cannot queue the same choice twice.
            playAgain = null;
            if (!LoggedIn())
            {
                OnLoggedOut(LogoutReason.SessionEnded);
                return;
            }
            MatchmakingClient client = MatchmakingLobby.Client;
            // Same guard as OnSearch: a pending join is shown rather than started again.
            if (client.JoinPending)
            {
                search.Bind(client);
                return;
            }
            ShowSearch(client, client.Start(choice), choice);
        }

        private void ShowSearch(MatchmakingClient _client, Task _started, QueueChoice _choice)
        {
            // Bound before the start finishes, so the search screen shows progress right away.
            search.Bind(_client);
            // Observed rather than awaited, so the click handler returns at once.
            TaskObserver.Observe(AfterStart(_client, _started, _choice), "MatchmakingStart");
        }

        private async Task AfterStart(MatchmakingClient _client, Task _started, QueueChoice _choice)
        {
            // Waits for the start to finish before looking at the client's state.
            await _started;
            // A search refused because the player still holds a seat offers the rejoin instead.
            if (RejoinLobby.RefusedForHeldSeat(_client.State, _client.FailureCode))
            {
                // The refused choice is passed along, so declining the rejoin starts this same
                // search again.
                await CheckRejoin(RejoinVariant.SeatHeld, _choice);
            }
        }

        /// <summary>Reads what this account has waiting and shows the matching offer.</summary>
        private async Task CheckRejoin(RejoinVariant _variant, QueueChoice? _searchAfterDecline)
        {
            // Rejoin offers belong to an account, so nothing is read while logged out.
            AccountManager accounts = AccountManager.Instance;
            if (accounts == null || !accounts.IsLoggedIn)
            {
                return;
            }
            // Example: a read started on entry (1) is still waiting when a refused search starts
            // another (2). When read 1 answers, 1 no longer equals rejoinCheck and its answer is
            // dropped.
            int check = ++rejoinCheck;
            RejoinDecision decision = await RejoinLobby.Check(new ApiMatchmakingApi(),
                MatchmakingLobby.ClientIfAny);
            // Also dropped if the visit ended, the lobby was hidden, or the player logged out
            // while waiting.
            if (check != rejoinCheck || !Alive || !lobbyShown || !accounts.IsLoggedIn)
            {
                return;
            }
            switch (decision.kind)
            {
                case RejoinDecision.Kind.Prompt:
                    ShowRejoin(decision, _variant, _searchAfterDecline);
                    break;
                case RejoinDecision.Kind.Resume:
                    // A request still waiting on the server is picked up again without asking the
                    // player.
                    ResumeRequest(decision.requestId, decision.choice);
                    break;
                // Anything else may be read once more, ten seconds later.
                default:
                    // TakeRecheck decides whether one more read is allowed. The repeat runs only
                    // if no newer read has started and the lobby is still showing.
                    if (RejoinLobby.TakeRecheck(decision, Time.realtimeSinceStartupAsDouble))
                    {
                        await Task.Delay(System.TimeSpan.FromSeconds(10));
                        if (check == rejoinCheck && Alive && lobbyShown)
                        {
                            await CheckRejoin(_variant, _searchAfterDecline);
                        }
                    }
                    break;
            }
        }

        private void ShowRejoin(RejoinDecision _decision, RejoinVariant _variant,
            QueueChoice? _searchAfterDecline)
        {
            // The prompt lives in a separate overlay; without it the offer is logged and skipped.
            RejoinPrompt prompt = RejoinPrompt.Find();
            if (prompt == null)
            {
                Debug.LogWarning("UI_MultiplayerMenu: no RejoinPrompt in the overlay - the held seat is not offered");
                return;
            }
            // A retry or a second read while the prompt is up must not unbind the search it is deciding on top of.
            if (prompt.IsOpen)
            {
                return;
            }
            // A seat-held offer replaces the search screen it was refused from.
            if (_variant == RejoinVariant.SeatHeld)
            {
                search.Unbind();
            }
            // Captured before the previous prompt's bookkeeping is dropped.
            string queued = _decision.requestId;
            QueueChoice? queuedChoice = _decision.choice;
            string stray = _decision.strayRequestId;
            // Unsubscribes the previous close handler, so the earlier offer's close logic cannot
            // run for this one.
            DropRejoinPrompt(false);
            rejoinPrompt = prompt;
            // Runs once when the prompt closes. It detaches itself, withdraws the stray request
            // unless the player joined, and on decline either runs the search the player asked for
            // or resumes the queued request.
            rejoinClosed = stage =>
            {
                DropRejoinPrompt(false);
                // Anything but a join withdraws the stray request.
                if (stage != RejoinStage.Joined && stray != null)
                {
                    TaskObserver.Observe(RejoinLobby.DeleteRequest(stray), "MatchmakingWithdraw");
                }
                if (!Alive)
                {
                    return;
                }
                // Declining after a refused search retries that search; declining on entry resumes
                // the request that was queued.
                if (stage == RejoinStage.Declined)
                {
                    if (_searchAfterDecline.HasValue)
                    {
                        OnSearch(_searchAfterDecline.Value);
                    }
                    else if (queued != null)
                    {
                        ResumeRequest(queued, queuedChoice);
                    }
                }
                // Focus is only put back when the lobby is still what is showing.
                if (stage != RejoinStage.Joined && router != null && lobbyShown && !search.IsOpen)
                {
                    FocusInto(router.View);
                }
            };
            // Kept in rejoinClosed, so DropRejoinPrompt can remove exactly this handler later.
            prompt.onClosed += rejoinClosed;
            // The withdraw step is passed only when there is a queued or stray request to
            // withdraw; otherwise the model gets null.
            prompt.Show(RejoinLobby.ModelFor(_decision, _variant,
                queued == null && stray == null
                    ? null
                    : () => WithdrawBeforeRejoin(queued, stray)));
        }

        // Withdraws the waiting requests before a rejoin is accepted.
        private static async Task<bool> WithdrawBeforeRejoin(string _queued, string _stray)
        {
            // The stray request is deleted first and awaited, then the queued one is withdrawn,
            // and the withdraw result is what the prompt gets.
            if (_stray != null)
            {
                await RejoinLobby.DeleteRequest(_stray);
            }
            return await RejoinLobby.Withdraw(MatchmakingLobby.ClientIfAny, _queued, null);
        }

        private void DropRejoinPrompt(bool _hide)
        {
            // Removes only the handler this menu added to the prompt it tracked.
            if (rejoinPrompt != null && rejoinClosed != null)
            {
                rejoinPrompt.onClosed -= rejoinClosed;
            }
            // With _hide the prompt is given null to show and forgotten; without it the prompt is
            // kept and only detached.
            if (_hide)
            {
                rejoinPrompt?.Show(null);
                rejoinPrompt = null;
            }
            rejoinClosed = null;
        }

        private void ResumeRequest(string _requestId, QueueChoice? _choice)
        {
            MatchmakingClient client = MatchmakingLobby.Client;
            // A client already searching or joining is left as it is, so a resumed request never
            // runs over it.
            if (client.IsSearching || client.JoinPending)
            {
                return;
            }
            // A missing choice falls back to the default QueueChoice.
            client.Resume(_requestId, _choice ?? default);
            search.Bind(client);
        }

        private static bool LoggedIn()
        {
            AccountManager accounts = AccountManager.Instance;
            // False both when there is no account module and when nobody is logged in.
            return accounts != null && accounts.IsLoggedIn;
        }

        private void OnSearchSessionLost()
        {
            // The session is gone - back to the login pane.
            OnLoggedOut(LogoutReason.SessionEnded);
        }

        private void OnSearchClosed()
        {
            if (router != null && lobbyShown)
            {
                // Focus comes back to the current panel only when the lobby is still showing.
                FocusInto(router.View);
            }
        }

        /// <summary>Shows a season's description card.</summary>
        private void OnSeasonInfo(string _seasonId)
        {
            seasonInfo.Show(_seasonId);
            // Focus moves into the card so a controller can use it and close it.
            FocusOn(seasonInfo.DefaultFocus);
        }

        private void OnSeasonInfoClosed()
        {
            if (router != null && lobbyShown)
            {
                // Same focus return as the other overlays.
                FocusInto(router.View);
            }
        }

        private static void Show(VisualElement _element, bool _show)
        {
            // Display None takes the element out of layout; the overlays use visibility on the
            // multiplayer element instead, which keeps its layout.
            _element.style.display = _show ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>Hands the live character preview to the visible Play panel, and takes it from the other.</summary>
        private void UpdateLookPreview(LobbyView _view)
        {
            // Both panels give up the preview first, so at most one holds it afterwards.
            panelArena.HideLook();
            panelPlayground.HideLook();

            // Outside the shown lobby, or with no preview in the scene, both stay empty.
            if (!lobbyShown || preview == null)
            {
                return;
            }
            if (_view == LobbyView.Arena)
            {
                panelArena.ShowLook(preview);
            }
            else if (_view == LobbyView.Playground)
            {
                panelPlayground.ShowLook(preview);
            }
            // Customize gets the preview from panelCustomize.Open.
        }
        
        private void ShowView(LobbyView _from, LobbyView _to)
        {
            // Exactly one panel is displayed and one tab marked, the one matching _to.
            Show(panelArena,      _to == LobbyView.Arena);
            Show(panelPlayground, _to == LobbyView.Playground);
            Show(panelCustomize,  _to == LobbyView.Customize);
            Show(panelProfile,    _to == LobbyView.Profile);
            tabArena.EnableInClassList(TAB_SELECTED,      _to == LobbyView.Arena);
            tabPlayground.EnableInClassList(TAB_SELECTED, _to == LobbyView.Playground);
            tabCustomize.EnableInClassList(ICON_SELECTED, _to == LobbyView.Customize);
            tabProfile.EnableInClassList(ICON_SELECTED,   _to == LobbyView.Profile);
            // Every view is saved, including Customize and Profile, so the next visit may open on
            // either.
            memory.SavePlayView(_to);
            
            // Leaving the Customize tab closes what it had open.
            if (_from == LobbyView.Customize && _to != LobbyView.Customize)
            {
                panelCustomize.Close();
            }
            // Run after the Customize panel has closed, so the preview is moved only once
            // Customize is done with it.
            UpdateLookPreview(_to);
            // Only the Play tabs need the lobby's seats.
            if (_to == LobbyView.Arena || _to == LobbyView.Playground)
            {
                MatchmakingLobby.RefreshInBackground();
            }
            if (_to == LobbyView.Arena)
            {
                // Season availability is refreshed only for the Arena tab.
                SeasonAvailability.RefreshInBackground();
                panelArena.Open();
            }
            if (_to == LobbyView.Playground)
            {
                panelPlayground.Open();
            }
            if (_to == LobbyView.Customize)
            {
                // The preview may be null here, as it may be everywhere else.
                panelCustomize.Open(preview);
            }
            // Last, after the panel has opened, so its default control exists to be focused.
            FocusInto(_to);
        }

        /// <summary>Puts focus on the panel that just opened, so its controls can be reached with a keyboard.</summary>
        private void FocusInto(LobbyView _view)
        {
            // Profile focuses its own tab button; any other view gives null, which only cancels a
            // pending focus.
            FocusOn(_view == LobbyView.Arena      ? panelArena.DefaultFocus
                  : _view == LobbyView.Playground ? panelPlayground.DefaultFocus
                  : _view == LobbyView.Customize  ? panelCustomize.DefaultFocus
                  : _view == LobbyView.Profile    ? tabProfile
                  : null);
        }

        private void FocusOn(VisualElement _target)
        {
            // Any earlier retry is cancelled, even when the new target is null.
            focusing?.Pause();
            focusing = null;
            if (_target == null) return;
            int tries = 0;
            focusing = _target.schedule
                .Execute(() =>
                {
                    // Example: a target that never accepts focus is tried at 16 ms intervals until
                    // tries reaches 10, then the retry stops.
                    tries++; // count every fired attempt so the until's tries < bound can end the retry even when Focus() is rejected
                    // Focus is attempted only while the element reports it can take focus.
                    if (_target.canGrabFocus) _target.Focus();
                })
                .Every(FOCUS_RETRY_MS)
                .Until(() => HoldsFocus(_target) || tries >= FOCUS_TRIES);
        }

        private static bool HoldsFocus(VisualElement _element)
        {
            // A focused element that is not a VisualElement, or no focused element at all, counts
            // as not holding focus; focus on a descendant counts.
            return _element.focusController?.focusedElement is VisualElement focused &&
                   (focused == _element || _element.Contains(focused));
        }
        
        [SerializeField]
        private float                                refreshTime = 5f;
        /// <summary>
        /// sessionList holds the latest raw list from Fusion; processedSessionList holds the merged
        /// copy that the panels are fed from.
        /// </summary>
        private readonly List<SessionInfo>           sessionList = new List<SessionInfo>();
        private List<SessionInfo>                    processedSessionList = new List<SessionInfo>();
        /// <summary>
        /// Starts above refreshTime, so the first FixedUpdate merges at once.
        /// </summary>
        private float                                passedRefreshTime = 9999f;
        /// <summary>
        /// Two sessions count as the same when their names match; other fields are ignored here.
        /// </summary>
        public bool CheckEqualSessionInfo(SessionInfo s1, SessionInfo s2) { return s1.Name == s2.Name; }
        public bool MeaningfulChange(SessionInfo _old, SessionInfo _new)
        {
            // Only player count, capacity, open and visible changes count; a session that differs
            // in other fields keeps its old entry.
            return (_old.PlayerCount != _new.PlayerCount || _old.MaxPlayers != _new.MaxPlayers ||
                _old.IsOpen != _new.IsOpen || _old.IsVisible != _new.IsVisible);
        }
        
        /// <summary>
        /// Fusion's callback only stores the list; merging waits for the next interval in
        /// FixedUpdate.
        /// </summary>
        public void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> _sessionList)
        {
            // Cleared and refilled in place, so sessionList keeps holding the same list object.
            sessionList.Clear();
            sessionList.AddRange(_sessionList);
        }
        private void PushSessions(List<SessionInfo> _sessions)
        {
            // Both Play panels get the same list.
            panelArena.SetSessions(_sessions);
            panelPlayground.SetSessions(_sessions);
        }

        /// <summary>
        /// The runner callbacks from here to OnConnectedToServer do nothing; of the callbacks
        /// shown, only the session list update stores data.
        /// </summary>
        public void OnPlayerJoined(NetworkRunner runner, PlayerRef player) { }
        public void OnPlayerLeft(NetworkRunner runner, PlayerRef player) { }

        public void OnInput(NetworkRunner runner, NetworkInput input) { }

        public void OnInputMissing(NetworkRunner runner, PlayerRef player, NetworkInput input) { }

        public void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason) { }
        public void OnConnectRequest(NetworkRunner runner, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token) { }

        public void OnConnectFailed(NetworkRunner runner, NetAddress remoteAddress, NetConnectFailedReason reason) { }

        public void OnUserSimulationMessage(NetworkRunner runner, SimulationMessagePtr message) { }

        public void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ReliableKey key, System.ArraySegment<byte> data) { }
        public void OnReliableDataProgress(NetworkRunner runner, PlayerRef player, ReliableKey key, float progress) { }

        public void OnSceneLoadDone(NetworkRunner runner) { }

        public void OnSceneLoadStart(NetworkRunner runner) { }

        public void OnCustomAuthenticationResponse(NetworkRunner runner, Dictionary<string, object> data) { }

        public void OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken) { }

        public void OnObjectExitAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player) { }

        public void OnObjectEnterAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player) { }

        public void OnDisconnectedFromServer(NetworkRunner runner, NetDisconnectReason reason) { }

        public void OnConnectedToServer(NetworkRunner runner) { }
        
        private async Task TryConnect()
        {
            // The new number makes every earlier attempt stale.
            int attempt = ++connectAttempt;
            // The join is awaited before anything is shown past the connect overlay.
            bool joined = await NetworkManager.JoinLobby();
            if (attempt != connectAttempt || !Alive)
            {
                return;
            }
            if (!joined)
            {
                // A failed join leaves the menu entirely.
                await Close();
                return;
            }
            // Session list updates start arriving only from here on.
            NetworkManager.Instance.runner.AddCallbacks(this);
            connect.style.display = DisplayStyle.None;
            // The same attempt number is carried into the account step.
            await EnterAccount(attempt);
        }

        private async Task Close()
        {
            MatchmakingClient client = MatchmakingLobby.ClientIfAny;
            // Only a search still in the queue is cancelled; other client states are left alone.
            if (client != null && client.State == MatchmakingState.Queued)
            {
                TaskObserver.Observe(client.Cancel(), "MatchmakingCancel");
            }
            // Deactivating runs OnDisable, which tears the menu down before the server is left.
            gameObject.SetActive(false);
            await NetworkManager.LeaveServer();
        }

        /// <summary>
        /// Puts the player through their account: a stored login gets resumed, no stored login shows the
        /// login pane, and a player already signed in goes straight to the lobby.
        /// </summary>
        private async Awaitable EnterAccount(int _attempt)
        {
            try
            {
                AccountManager accounts = AccountManager.Instance;
                if (accounts == null)
                {
                    Debug.LogError("UI_MultiplayerMenu: no AccountManager module - is it in GlobalManager's loadOrder?");
                    ShowUnreachable(null);
                    return;
                }

                // Entry decides from two flags: already logged in goes to the lobby, nothing
                // stored goes to the login pane, and any other step falls through to resuming the
                // stored login.
                switch (AccountFlow.Entry(accounts.IsLoggedIn, accounts.HasStoredToken))
                {
                    case AccountStep.Lobby:
                        ShowLobby();
                        return;
                    case AccountStep.Login:
                        account.Show(AccountPane.Login);
                        return;
                }

                account.Show(AccountPane.Busy);
                ApiResult<PublicUser> resumed;
                try
                {
                    // An exception becomes a failed result with code 0, so AfterResume chooses the
                    // next step the same way as for any other failure.
                    resumed = await accounts.ResumeStored();
                }
                catch (System.Exception _e)
                {
                    Debug.LogException(_e);
                    resumed = ApiResult<PublicUser>.Fail(0, _e.Message);
                }
                // Dropped if the menu was disabled or a new connect started while resuming.
                if (_attempt != connectAttempt || !Alive)
                {
                    return;
                }
                switch (AccountFlow.AfterResume(resumed))
                {
                    case AccountStep.Lobby:
                        ShowLobby();
                        break;
                    case AccountStep.Login:
                        account.Show(AccountPane.Login);
                        break;
                    default:
                        // No answer about the attempt itself - the Retry button resumes again.
                        ShowUnreachable(() => EnterAccount(connectAttempt));
                        break;
                }
            }
            catch (System.Exception _e)
            {
                Debug.LogException(_e);
                if (Alive)
                {
                    ShowUnreachable(null);
                }
            }
        }

        private void ShowLobby()
        {
            // Race content is built before the panels can offer to open a race.
            EnsureRaceContent();
            AccountManager accounts = AccountManager.Instance;
            if (accounts != null && accounts.Profile != null)
            {
                accounts.RefreshProgressionInBackground();
            }
            account.Show(AccountPane.None);
            UpdateAccountName();
            multiplayer.style.display = DisplayStyle.Flex;
            // Set before the preview and focus calls, because both check it.
            lobbyShown = true;
            UpdateLookPreview(router.View);
            FocusInto(router.View);

            // Shown after the lobby, so it covers it and takes focus last.
            ShowMatchResult();
                                
            MatchmakingClient client = MatchmakingLobby.ClientIfAny;
            if (client != null && (client.IsSearching || MatchmakingLobby.TakeFailedJoin(client))) // a search that ended while no menu was watching still belongs to the menu that comes back
            {
                search.Bind(client);
            }

            // A failed dedicated join is reported once a menu can show it.
            DevDedicatedJoin.TellFailedJoin(devJoin?.NotifyWith);

            // Runs in the background; its answer is dropped if the lobby is hidden before it
            // returns.
            TaskObserver.Observe(CheckRejoin(RejoinVariant.Entering, null), "RejoinCheck");
        }
        
        /// <summary>Builds the race registry's perk, skill and stat table if nothing registered it yet, so the race screen has content to show.</summary>
        private static void EnsureRaceContent()
        {
            // Built only when nothing has registered race content yet.
            if (RaceProgressModel.HasRaceContent)
            {
                return;
            }
            try
            {
                ChronicleContent.BuildPerksAndStats(out _, out List<PerkDefinition> perks,
                    out _, out List<StatDefinition> levels);
                ChronicleContent.BuildSkills(out _, out List<SkillDefinition> skills);
                ContentRegistry.Register(perks, levels, skills, Act.I,
                    0, TreeVisibility.Next, false, null, null);
            }
            catch (System.Exception _e)
            {
                // A failure is only logged; the race window then stays closed, since OnOpenRace
                // checks for content.
                Debug.LogException(_e);
            }
        }

        /// <summary>Shows the ranked match the player just finished, once, and consumes it.</summary>
        private void ShowMatchResult()
        {
            // Taken before the early returns, so the queued match is consumed even when no result
            // window is shown.
            bool queued = MatchmakingLobby.TakeQueuedMatch(out QueueChoice model);
            // Cleared so a choice from an earlier result can never be replayed.
            playAgain = null;
            
            if (matchResult == null) return;

            // Nothing to show when no result was handed over.
            if (!MatchResultHandoff.TryTake(out MatchResult result, out int awardedStars)) return;
            matchResult.ShowMatchResult(result, awardedStars);

            if (!queued)
            {
                matchResult.HidePlayAgain(); // A friendly match, or a ranked one the server has no offer for - there is nothing to requeue into.
            }
            else if (MatchmakingLobby.CanPlayAgain(model, System.DateTimeOffset.UtcNow))
            {
                playAgain = model;
                matchResult.ShowPlayAgain(MatchmakingLobby.PlayAgainText(model));
            }
            else
            {
                matchResult.ShowLobbyOnly(); // The season the match was played under has ended - the ruleset is frozen with it.
            }

            // Only a result that covers the screen hides the lobby and takes focus.
            if (!matchResult.CoversScreen)
            {
                return;
            }
            multiplayer.style.visibility = UnityEngine.UIElements.Visibility.Hidden;
            FocusMatchResult();
        }
        
        private void FocusMatchResult()
        {
            FocusOn(matchResult.DefaultFocus);
        }
        
        private void CloseMatchResult()
        {
            // Closes the window, then runs the close handler directly so the menu is restored in
            // this same call.
            matchResult.Close();
            OnMatchResultClosed();
        }
        
        /// <summary>Covers both the player picking a button and the player dismissing the window with a controller.</summary>
        private void OnMatchResultClosed()
        {
            // Returns while the window still reports itself shown, so only a real close restores
            // the lobby.
            if (matchResult.ShowWindow)
            {
                return;
            }
            multiplayer.style.visibility = UnityEngine.UIElements.Visibility.Visible;
            if (router != null && lobbyShown)
            {
                FocusInto(router.View);
            }
        }

        private void ShowUnreachable(System.Action _retry)
        {
            // With no retry given, Retry goes back to the login pane.
            retry = _retry ?? (() => account.Show(AccountPane.Login));
            account.Show(AccountPane.Unreachable);
        }

        private void UpdateAccountName()
        {
            AccountManager accounts = AccountManager.Instance;
            // A null user means the guest view: the key is translated and the email is empty.
            PublicUser user = accounts != null && accounts.IsLoggedIn ? accounts.User : null;
            bool guest = user == null;
            profileName.TranslateLabel = guest;
            profileName.LabelText      = guest ? GUEST_KEY : user.name;
            panelProfile.TranslateAccountName = guest;
            panelProfile.AccountName   = guest ? GUEST_KEY : user.name;
            panelProfile.Email         = user?.email ?? "";
        }
        
        private async Awaitable LogIn(string _email, string _password, bool _remember, int _attempt)
        {
            // The busy pane stays up until the login answers.
            account.Show(AccountPane.Busy);
            ApiResult<LoginData> result = await AccountManager.Instance.Login(_email, _password, _remember);
            // Dropped when the menu was disabled or reconnected during the login.
            if (_attempt != connectAttempt || !Alive)
            {
                return;
            }

            if (result.Ok)
            {
                // Passwords are cleared only after a successful login, so a failed one keeps the
                // form filled.
                account.ClearPasswords();
                ShowLobby();
            }
            else if (AccountErrors.IsUnreachable(result))
            {
                // Retry runs OnAccountLogin again, which takes the connectAttempt current at that
                // time.
                ShowUnreachable(() => OnAccountLogin(_email, _password, _remember));
            }
            else
            {
                account.Show(AccountPane.Login);
                account.SetProblem(AccountPane.Login, AccountErrors.ProblemFor(result, AccountAction.Login));
            }
        }
        
        /// <summary>Drops the shared pool read when play starts again, since statics can survive between runs.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetPoolStatus()
        {
            // Runs before the first scene loads, so the next OnEnable creates a fresh model.
            poolStatus = null;
        }
    }
}
