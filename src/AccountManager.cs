/*
 * Keeps the single signed-in account for the game: it logs in or resumes a remembered token,
 * stores that token through a SessionFile, and after each login downloads the profile and loadouts
 * in the background. Every session change goes through SetSession or ClearSession, which bump
 * sessionGeneration. Each async call copies that number before awaiting and drops its result if it
 * changed, so a late reply never lands on another account. Loadout edits go through a LoadoutSaver
 * that is ticked every frame, flushed before a user log-out and closed when the session ends.
 * API.onUnauthorized ends the session from outside, either quietly during a log-out or with a
 * notification. Initialize must run first, because it sets the instance, the session file and the
 * lifetime token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using chronicle.UI;

namespace chronicle
{
    public class AccountManager : MonoBehaviour
    {
        /// <summary>
        /// Set by Initialize and cleared by Release; a second component that wakes while it is set
        /// destroys its own GameObject.
        /// </summary>
        private static AccountManager _instance;

        public static AccountManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Needs both a user and a non-empty token; SetSession sets both and ClearSession nulls
        /// both, so the two change together.
        /// </summary>
        public bool IsLoggedIn
        {
            get { return User != null && !string.IsNullOrEmpty(token); }
        }

        public PublicUser User { get; private set; }

        public bool Remember { get; private set; }

        /// <summary>
        /// True while a remembered token is held, either read from the session file in Initialize
        /// or written by a remembered login; ResumeStored relies on it.
        /// </summary>
        public bool HasStoredToken { get { return storedToken != null; } }

        public ProfileData Profile { get; private set; }

        public AccountLoadouts Loadouts { get; private set; }
        /// <summary>
        /// Optional replacement for the ten-second WaitForApiTimeout that caps how long Logout
        /// waits for the loadout flush; it is called once per such log-out.
        /// </summary>
        public Func<Awaitable> LogoutWaitLimit { get; set; }

        public event Action onLoggedIn;
        public event Action<LogoutReason> onLoggedOut;
        public event Action onProfileLoaded;
        public event Action onProfileLoadFailed;
        public event Action onProgressionRefreshed;
        public event Action onLoadoutsLoaded;
        public event Action onLoadoutsLoadFailed;

        private SessionFile sessionFile;
        private string token;
        private string storedToken;
        /// <summary>
        /// Raised by every SetSession and ClearSession; async work compares a copy taken before its
        /// await against it to know whether its session is still current.
        /// </summary>
        private int sessionGeneration;
        private LookSelection committedSelection; // null = unknown server-side
        private bool downloading;
        private bool downloadingLoadouts;
        private LoadoutSaver loadoutSaver;
        /// <summary>
        /// True only from the start of a flushing Logout until the next session change, so a 401 in
        /// that window counts as the user's own log-out.
        /// </summary>
        private bool loggingOut;
        /// <summary>
        /// Replaced on each Initialize and cancelled by Release; its token cancels
        /// WaitForApiTimeout and tells Logout that the app is going away.
        /// </summary>
        private CancellationTokenSource lifetime = new CancellationTokenSource();

        // Clock for the loadout timestamps
        public Func<double> LoadoutClock { get; set; } = () => Time.realtimeSinceStartupAsDouble;

        private void Awake()
        {
            Debug.Log("- " + EvraRex.Debug.Colorize("[AccountManager]", EvraRex.Debug.blue) + " loaded");

            // Only the first instance survives; the duplicate's OnDestroy then returns early
            // because it is not _instance, so it never releases the live instance's state.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Initialize(SessionFile.CreateLocal());
        }

        private void OnDestroy()
        {
            if (_instance != this)
                return;

            Release();
        }

        private void Update()
        {
            TickLoadouts();
        }

        // Forced exit kills the process and skips OnDestroy - the one accepted total-loss case
        private void OnApplicationQuit()
        {
            if (_instance != this)
                return;

            SaveLoadoutsOnQuit();
        }

        /* Void */

        public void Initialize(SessionFile _sessionFile)
        {
            _instance = this;
            lifetime = new CancellationTokenSource();
            sessionFile = _sessionFile;
            storedToken = sessionFile.Read();

            // Removing before adding keeps a single subscription when Initialize is called again
            // on the same component.
            API.onUnauthorized -= OnUnauthorized;
            API.onUnauthorized += OnUnauthorized;
        }

        public void Release()
        {
            lifetime.Cancel(); // kills this session's waiters only - a fresh one on the next Initialize
            loadoutSaver?.Close();
            API.onUnauthorized -= OnUnauthorized;
            if (_instance == this)
                _instance = null;
        }

        /* Task */

        public async Awaitable<ApiResult<LoginData>> Login(string _login, string _password, bool _remember)
        {
            var result = await API.Login(_login, _password, _remember);

            // A failed login leaves the current session untouched and only returns the result.
            if (result.Ok)
                SetSession(result.Data.sessionToken, result.Data, _remember);

            return result;
        }

        public async Awaitable<ApiResult<PublicUser>> ResumeStored()
        {
            string stored = storedToken;

            if (stored == null)
                return ApiResult<PublicUser>.Fail(401, "No stored session");

            // API.Me needs the token set on the API first; it is cleared again below if the check
            // fails, so a bad token is not left in place.
            API.SessionToken = stored;

            var result = await API.Me();

            if (result.Ok)
            {
                SetSession(stored, result.Data, true);
                return result;
            }

            API.SessionToken = null;

            // Only a definite rejection deletes the file; a network failure keeps the stored token
            // so a later ResumeStored can try again.
            if (IsRejectedToken(result))
                ForgetStoredToken();

            return result;
        }

        // Only an answer about THIS token. Network trouble is not one.
        public static bool IsRejectedToken<T>(ApiResult<T> _me)
        {
            // A failure without a Code counts as network trouble. Example: Code USER_NOT_FOUND
            // returns true, while a timeout with no Code returns false.
            if (_me.Ok || _me.Code == null)
                return false;

            return ApiEnvelope.EndsSession(_me) || _me.Code == "USER_NOT_FOUND";
        }

        public async Awaitable Logout()
        {
            // When not logged in, nothing is sent and no event fires.
            if (IsLoggedIn)
            {
                // Dirty loadouts are saved first - only then is the session given up
                if (loadoutSaver != null && loadoutSaver.HasUnsaved)
                {
                    // Generation and lifetime token are copied before the wait, so the checks
                    // after it can tell whether the session or the app ended during the flush.
                    int generation = sessionGeneration;
                    var token = lifetime.Token;

                    loggingOut = true;

                    // Waits for the flush or the limit, whichever settles first, so a stuck save
                    // cannot hold the log-out; with no LogoutWaitLimit the limit is ten seconds.
                    await FirstOf(loadoutSaver.Flush(), LogoutWaitLimit ?? WaitForApiTimeout);

                    if (token.IsCancellationRequested)
                        return; // the app is going away - no parting word

                    if (generation != sessionGeneration || !IsLoggedIn)
                        return; // already dropped by something else - do not log out twice
                }

                // The request is started while API.SessionToken still holds the token and is
                // awaited only after ClearSession, so onLoggedOut fires without waiting for the
                // server.
                var logout = API.Logout(); // one parting word - then the token is gone for good
                ClearSession(LogoutReason.User);
                await logout;
            }
        }

        public async Awaitable<ApiResult<ProfileData>> RefreshProfile()
        {
            int generation = sessionGeneration;
            var result = await API.GetProfile();

            // A reply from an older session, or one arriving after log-out, is returned to the
            // caller but not stored.
            if (result.Ok && generation == sessionGeneration && IsLoggedIn)
                Profile = result.Data;

            return result;
        }

        // A match start refresh - hands the new progression to the menu through an event
        public async Awaitable<ApiResult<ProfileData>> RefreshProgression()
        {
            // Returns null rather than a failed result when there is no profile to merge into, so
            // callers must check for null.
            if (!IsLoggedIn || Profile == null)
                return null;

            int generation = sessionGeneration;
            var result = await API.GetProfile();

            if (!result.Ok || generation != sessionGeneration || !IsLoggedIn || Profile == null)
                return result;

            ProgressBlockData fresh;

            // Merge updates the held Profile from the new data; the event fires only when Merge
            // returns true.
            if (ProfileProgress.Merge(Profile, result.Data, out fresh))
                onProgressionRefreshed?.Invoke();

            return result;
        }

        /// <summary>
        /// Fire-and-forget wrapper; being async void, no caller can await it, so it logs any
        /// exception itself.
        /// </summary>
        public async void RefreshProgressionInBackground()
        {
            try
            {
                await RefreshProgression();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        // Coming back to the menu - re-reads the profile if it never arrived. The gate sits HERE, not at the call site
        public void EnsureProfile()
        {
            // The downloading flag blocks a second request while one is still in flight.
            if (IsLoggedIn && Profile == null && !downloading)
                DownloadProfile();
        }

        public void EnsureLoadouts()
        {
            // Loadouts is null while logged out; only a set that is not yet Loaded is fetched
            // again.
            if (IsLoggedIn && Loadouts != null && !Loadouts.Loaded && !downloadingLoadouts)
                DownloadLoadouts();
        }

        public async Awaitable<ApiResult<SelectionData>> CommitSelection()
        {
            if (!IsLoggedIn || Profile == null)
                return null;

            // ChangesFrom compares against the last committed selection; when it returns null
            // nothing is sent and the method returns null.
            var selection = LookSelection.Of(Profile);
            var changed = selection.ChangesFrom(committedSelection);

            if (changed == null)
                return null;

            int generation = sessionGeneration;
            var result = await API.SaveSelection(changed);

            // If the session changed during the request, committedSelection belongs to the new
            // session and must not be overwritten.
            if (generation != sessionGeneration)
                return result;

            if (result.Ok)
                committedSelection = selection;
            else if (IsFinalRefusal(result))
            {
                // A final refusal repeats identically - it is not sent again for this choice
                committedSelection = selection;
                Debug.LogWarning(EvraRex.Debug.Api + " the look choice was refused (" + result.Code + ") - it is not sent again until the choice changes");
            }
            else
            {
                // Transient (network, 5xx, 429) - committedSelection is untouched, the next start sends it again
                Debug.LogWarning(EvraRex.Debug.Api + " the look choice was not saved (" + (result.Code ?? result.Status.ToString()) + ") - it is sent again at the next match start");
            }

            return result;
        }

        // 4xx except auth and throttle is final
        public static bool IsFinalRefusal<T>(ApiResult<T> _result)
        {
            // Example: Status 404 with a Code is final; 401, 429 and 500 are not, nor is any
            // failure without a Code.
            if (_result == null || _result.Ok || _result.Code == null)
                return false;

            return _result.Status >= 400 && _result.Status < 500 && _result.Status != 429 && _result.Status != 401;
        }

        public async void CommitSelectionInBackground()
        {
            try
            {
                await CommitSelection();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        /* Loadouts */

        public void TickLoadouts()
        {
            // The saver is ticked every frame from Update, but only while logged in.
            if (IsLoggedIn)
                loadoutSaver?.Tick();
        }

        public async Awaitable SaveLoadoutsNow()
        {
            // Does nothing when logged out or before a saver exists; otherwise awaits the saver's
            // immediate save.
            if (IsLoggedIn && loadoutSaver != null)
                await loadoutSaver.SaveNow();
        }

        public async void SaveLoadoutsInBackground()
        {
            try
            {
                await SaveLoadoutsNow();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        // One fire-and-forget attempt on quit
        public void SaveLoadoutsOnQuit()
        {
            // Not awaited: the call returns at its first await, and the save only gets as far as
            // it does before the process ends.
            SaveLoadoutsInBackground();
        }

        /* Void */

        private void ForgetStoredToken()
        {
            // The file and the cached copy are cleared together, so HasStoredToken matches the
            // disk.
            sessionFile.Delete();
            storedToken = null;
        }

        private void SetSession(string _token, PublicUser _user, bool _remember)
        {
            // Bumped first, so any request still running from the previous session fails its
            // generation check.
            sessionGeneration++;
            Profile = null;
            committedSelection = null;
            downloading = false;
            Loadouts = new AccountLoadouts(LoadoutClock);
            loadoutSaver?.Close(); // stops a still-running save of the PREVIOUS account - its result is dropped by the generation gate
            loadoutSaver = new LoadoutSaver(Loadouts);
            downloadingLoadouts = false;
            loggingOut = false;
            token = _token;
            // A new object holding only id, name and email, so later changes to the passed-in user
            // do not reach User.
            User = new PublicUser { id = _user.id, name = _user.name, email = _user.email };
            Remember = _remember;
            API.SessionToken = _token;

            // A login without remember deletes any older stored token, so the next start has
            // nothing to resume.
            if (_remember)
            {
                sessionFile.Write(_token);
                storedToken = _token;
            }
            else
            {
                ForgetStoredToken();
            }

            // onLoggedIn fires before the downloads start, so listeners still see a null Profile.
            onLoggedIn?.Invoke();
            DownloadProfile();
            DownloadLoadouts();
        }

        private void ClearSession(LogoutReason _reason)
        {
            // Read before the fields are cleared, so onLoggedOut fires only when a session
            // actually ended, not on a repeated clear.
            bool wasLoggedIn = IsLoggedIn;

            sessionGeneration++;
            token = null;
            User = null;
            Remember = false;
            Profile = null;
            committedSelection = null;
            downloading = false;
            Loadouts = null;
            loadoutSaver?.Close(); // the log-out flow flushed first - an already-running save still may not write onto gone credentials
            loadoutSaver = null;
            downloadingLoadouts = false;
            loggingOut = false;
            API.SessionToken = null;
            // Every clear, whether by log-out or by a rejected token, also deletes the remembered
            // token.
            ForgetStoredToken();

            if (wasLoggedIn)
                onLoggedOut?.Invoke(_reason);
        }

        private void OnUnauthorized()
        {
            if (!IsLoggedIn)
                return;

            if (loggingOut)
            {
                // The user asked to log out - there is no session left to "end"
                ClearSession(LogoutReason.User);
                return;
            }

            // Any other 401 ends the session and queues a notification with the translated title
            // and text.
            ClearSession(LogoutReason.SessionEnded);

            NotificationList.QueueNotification(
                null,
                LabelManager.Translate("menu.multiplayer.account.loggedOut.title", "menu.multiplayer.account.loggedOut.title"),
                LabelManager.Translate("menu.multiplayer.account.loggedOut.text", "menu.multiplayer.account.loggedOut.text"),
                10,
                "notification_icon--user"
            );
        }

        /* Async */

        private async void DownloadProfile()
        {
            // Copied before the flag is set, so the finally block clears downloading only for the
            // session that set it; SetSession already reset it for a new one.
            int generation = sessionGeneration;

            downloading = true;

            try
            {
                var result = await RefreshProfile();

                if (generation != sessionGeneration)
                    return; // switched account in the meantime

                if (result.Ok && Profile != null)
                {
                    // The loaded look becomes the committed baseline that CommitSelection compares
                    // against.
                    committedSelection = LookSelection.Of(Profile);
                    onProfileLoaded?.Invoke();
                }
                else
                {
                    // A transient drop (DNS, timeout, 5xx, 429) is not "no look" - the cosmetic preview must be able to retry
                    if (IsLoggedIn)
                        onProfileLoadFailed?.Invoke();
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);

                if (generation == sessionGeneration && IsLoggedIn)
                    onProfileLoadFailed?.Invoke();
            }
            finally
            {
                if (generation == sessionGeneration)
                    downloading = false;
            }
        }

        // Whichever of the two settles first - without relying on either one actually finishing
        private static async Awaitable FirstOf(Awaitable _work, Func<Awaitable> _limit)
        {
            // The completion source is settled by whichever callback runs first; the settled flag
            // keeps the second one from setting it again.
            var first = new AwaitableCompletionSource();
            bool settled = false;

            CompleteWhenDone(_work, () => { if (!settled) { settled = true; first.SetResult(); } });
            // CompleteWhenDone runs synchronously up to its first await, so an already finished
            // _work settles here and the limit is never started.
            if (!settled)
                CompleteWhenDone(_limit(), () => { if (!settled) { settled = true; first.SetResult(); } });

            await first.Awaitable;
        }

        // Failure and success settle the awaiter waiting on it; cancellation does not
        private static async void CompleteWhenDone(Awaitable _awaitable, Action _then)
        {
            try
            {
                await _awaitable;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { Debug.LogException(ex); }

            _then();
        }

        /// <summary>
        /// Release cancels lifetime.Token, which ends the delay with a cancellation that
        /// CompleteWhenDone swallows without settling.
        /// </summary>
        private async Awaitable WaitForApiTimeout()
        {
            // A cancellable clock - a dead generation must not sit on its own ten seconds
            await Task.Delay(TimeSpan.FromSeconds(10), lifetime.Token);
        }

        private async void DownloadLoadouts()
        {
            int generation = sessionGeneration;

            downloadingLoadouts = true;

            try
            {
                var result = await API.GetLoadouts();

                // IsLoggedIn is checked too, because a clear sets Loadouts to null and Load must
                // not be called on it.
                if (generation != sessionGeneration || !IsLoggedIn)
                    return; // switched account in the meantime

                if (result.Ok)
                {
                    Loadouts.Load(result.Data);
                    onLoadoutsLoaded?.Invoke();
                }
                else if (result.Status != 401)
                {
                    Debug.LogWarning(EvraRex.Debug.Api + " the loadouts were not downloaded (" + (result.Code ?? result.Status.ToString()) + ") - they are tried again at the next match start");
                    onLoadoutsLoadFailed?.Invoke();
                }
                // 401 already ended and cleared the session - there is nothing left worth saying
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);

                if (generation == sessionGeneration && IsLoggedIn)
                    onLoadoutsLoadFailed?.Invoke();
            }
            finally
            {
                // Same rule as in DownloadProfile: a newer session already reset the flag, so only
                // the session that set it clears it.
                if (generation == sessionGeneration)
                    downloadingLoadouts = false;
            }
        }
    }
}
