using Fusion;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// Host-driven next match: the Host stamps a new matchNo and map into
    /// the session and loads the scene; every peer waits for the new match
    /// and leaves the session if it never arrives.
    /// </summary>
    public static class MatchContinuation
    {
        /// <summary>
        /// True from the moment a new match is expected until it arrives.
        /// </summary>
        public static bool Awaiting => awaiting;
        static bool awaiting;
        static int generation;

        /// <summary>How long a player waits for the new match before
        /// leaving to the menu.</summary>
        public const float LOAD_TIMEOUT_SECONDS = 30f;

        /// <summary>
        /// Stamps the next match into the session, despawns the previous
        /// match's network objects and loads the winner scene. Returns false
        /// when the scene isn't found (logged) or the runner isn't running.
        /// </summary>
        public static bool Begin(NetworkRunner _runner, string _winnerScene)
        {
            int sceneIndex = FusionBootstrap.SceneIndexOf(_winnerScene);
            if (sceneIndex < 0)
            {
                Debug.LogError($"[MatchContinuation] Scene not found in Build Settings: {_winnerScene}");
                return false;
            }

            if (_runner == null || !_runner.IsRunning)
                return false;

            // The expectation is armed before the session properties change and before anything is
            // despawned, which also finishes a recording match.
            ExpectNewMatch(_winnerScene);

            // The new match's identity: the next number and its map.
            var sessionProperties = _runner.SessionInfo?.Properties;
            // The remembered number wins over a stale session property for this runner, so
            // repeated continuations keep counting up even when a property update was lost.
            int nextMatchNo = MatchNoFor(_runner, SessionFilter.MatchNoOf(sessionProperties)) + 1;
            RememberNextMatch(_runner, nextMatchNo, _winnerScene);
            _runner.SessionInfo?.UpdateCustomProperties(NextMatchProperties(sessionProperties, _winnerScene, nextMatchNo));

            // Despawn every non-scene NetworkObject that survived; GameMode
            // objects go last.
            var survivors = new List<NetworkObject>();
            // GameMode objects are set aside and despawned after all other objects.
            _runner.GetAllNetworkObjects(survivors);
            var toDespawn = new List<NetworkObject>();
            foreach (NetworkObject obj in survivors)
            {
                // Scene objects, invalid objects and destroyed objects are left alone.
                if (obj == null || !obj.IsValid || obj.NetworkTypeId.IsSceneObject)
                    continue;
                if (obj.GetComponent<GameMode>() != null)
                {
                    toDespawn.Add(obj);
                    continue;
                }
                var service = obj.GetComponent<ChronicleObject>();
                if (service != null)
                {
                    // Objects carrying a ChronicleObject go through its own destroy path instead
                    // of a plain Despawn.
                    ChronicleObject.DestroyChronicleObject(service);
                    continue;
                }
                _runner.Despawn(obj);
            }
            foreach (NetworkObject obj in toDespawn)
            {
                // The object is checked again because earlier despawns may already have removed
                // it.
                if (obj != null && obj.IsValid)
                    _runner.Despawn(obj);
            }

            _runner.LoadScene(SceneRef.FromIndex(sceneIndex), LoadSceneMode.Single);
            return true;
        }

        /// <summary>
        /// Arms the "expecting a new match" state for a given map: per-match
        /// reset, the timeout watchdog and the loading overlay.
        /// </summary>
        public static void ExpectNewMatch(string _map)
        {
            // A second call while already awaiting changes nothing: the watchdog, runner and reset
            // all stay as they are.
            if (awaiting)
                return;

            awaiting = true;
            // The generation stamp lets a watchdog from an earlier expectation see that it is
            // stale.
            int id = ++generation;

            expectRunner = NetworkManager.ActiveRunner();
            // The per-match reset runs here, before the scene loads.
            ResetForNextMatch();

            var host = GlobalManager.Instance;
            if (host != null)
                watchdog = host.StartCoroutine(Watchdog(id));

            // Only with a map name to show.
            try
            {
                if (LoadScreenManager.Instance != null && !string.IsNullOrEmpty(_map))
                    LoadScreenManager.ShowOverlay(_map);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// The session properties for the next match: a copy of the current
        /// ones with map and matchNo overwritten.
        /// </summary>
        public static Dictionary<string, SessionProperty> NextMatchProperties(IReadOnlyDictionary<string, SessionProperty> _current, string _map, int _matchNo)
        {
            var properties = new Dictionary<string, SessionProperty>();
            if (_current != null)
                foreach (var kv in _current)
                    properties[kv.Key] = kv.Value;
            // Map and matchNo always overwrite any values copied from the current properties.
            properties["map"] = _map;
            properties["matchNo"] = _matchNo;
            return properties;
        }

        /// <summary>
        /// Cancels the "expecting a new match" state. Normal arrival clears
        /// this through Arrived.
        /// </summary>
        public static void Cancel()
        {
            awaiting = false;
            // Raising the generation makes any watchdog still running stale, even if StopCoroutine
            // cannot reach it because the host is gone.
            generation++;
            expectRunner = null;
            var host = GlobalManager.Instance;
            if (watchdog != null && host != null)
                host.StopCoroutine(watchdog);
            watchdog = null;
        }

        /// <summary>
        /// Per-match state that must not leak into the next match. A match
        /// still recording is finished first.
        /// </summary>
        public static void ResetForNextMatch()
        {
            MatchResultHandoff.Clear();
            MatchLoadouts.NextMatch();
            PlayerNameBook.Clear();
            if (HostMatchRecorder.Active)
                HostMatchRecorder.Finish();
        }

        /// <summary>
        /// Pure form of the watchdog's rule: leave only when the same
        /// expectation is still awaited and no other runner has become the
        /// active one.
        /// </summary>
        public static bool WatchdogLeaves(bool _awaiting, bool _sameGeneration, object _expectedRunner, object _activeRunner)
        {
            return _awaiting && _sameGeneration
                && (_activeRunner == null || _activeRunner == _expectedRunner);
        }

        /// <summary>
        /// The next match remembered for its runner, so a lost session
        /// property update still yields the right number and map.
        /// </summary>
        static object pendingRunner;
        static int pendingMatchNo;
        static string pendingMap;

        /// <summary>
        /// The match number for a runner: the remembered one when it is
        /// higher and belongs to the same runner, otherwise the property.
        /// </summary>
        public static int MatchNoFor(object _runner, int _propertyMatchNo)
        {
            if (!PendingBelongsTo(_runner))
                return _propertyMatchNo;
            // Max keeps the count from going backwards when either the property or the remembered
            // number is behind.
            return Math.Max(pendingMatchNo, _propertyMatchNo);
        }

        /// <summary>The map, with the same runner binding.</summary>
        public static string MapFor(object _runner, string _propertyMap)
        {
            if (!PendingBelongsTo(_runner))
                return _propertyMap;
            return string.IsNullOrEmpty(pendingMap) ? _propertyMap : pendingMap;
        }

        static bool PendingBelongsTo(object _runner)
        {
            return _runner != null && _runner == pendingRunner;
        }

        static object expectRunner;

        /// <summary>
        /// Remembers the next match's number and map for the given runner.
        /// </summary>
        public static void RememberNextMatch(object _runner, int _matchNo, string _map)
        {
            pendingRunner = _runner;
            pendingMatchNo = _matchNo;
            pendingMap = _map;
        }

        /// <summary>
        /// Whether an arrival that was not expected still resets the previous
        /// match's state: only in the same session after an earlier arrival.
        /// </summary>
        public static bool ShouldFallbackReset(bool _awaiting, bool _sameSession, int _earlierArrivals)
        {
            // A first arrival in a session never resets. An unexpected later arrival does, so the
            // previous match's state is still cleared when no expectation was armed.
            return !_awaiting && _sameSession && _earlierArrivals > 0;
        }

        /// <summary>
        /// The session and runner the arrival count belongs to.
        /// </summary>
        static string arrivalSession;
        static int arrivalsInSession;
        static NetworkRunner arrivalRunner;

        /// <summary>
        /// Called once the new match is up: counts the arrival, clears the
        /// expectation and stops the watchdog.
        /// </summary>
        public static void Arrived()
        {
            var current = NetworkManager.ActiveRunner();
            string session = current != null ? current.SessionInfo?.Name : null;
            // A session counts as the same only when both the name and the runner instance match.
            // An unnamed session never counts as the same.
            bool sameSession = !string.IsNullOrEmpty(session) && session == arrivalSession
                && (object)current == (object)arrivalRunner;
            if (!sameSession)
            {
                arrivalSession = session;
                arrivalRunner = current;
                arrivalsInSession = 0;
            }
            // The reset is decided before arrivalsInSession is raised, so only earlier arrivals
            // count.
            if (ShouldFallbackReset(awaiting, sameSession, arrivalsInSession))
                ResetForNextMatch();
            arrivalsInSession++;
            awaiting = false;
            generation++;
            expectRunner = null;
            var host = GlobalManager.Instance;
            if (watchdog != null && host != null)
                host.StopCoroutine(watchdog);
            watchdog = null;

            CursorManager.SetMenuActive(false);
        }

        static Coroutine watchdog;

        static IEnumerator Watchdog(int _id)
        {
            yield return new WaitForSecondsRealtime(LOAD_TIMEOUT_SECONDS);
            // The rule is checked again after the timeout, because Arrived or Cancel may have
            // resolved the expectation in the meantime.
            if (!WatchdogLeaves(awaiting, _id == generation, expectRunner, NetworkManager.ActiveRunner()))
                yield break;

            // The expectation is cleared before leaving, so a later Arrived or ExpectNewMatch
            // starts from a fresh state.
            awaiting = false;
            watchdog = null;
            Debug.LogWarning($"[MatchContinuation] The next match did not arrive within {LOAD_TIMEOUT_SECONDS} s: leaving the session.");
            if (LoadScreenManager.Instance != null)
                LoadScreenManager.HideLoadingScreen();
            MenuReturn.LeaveGame(GlobalManager.Instance, null);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            awaiting = false;
            generation = 0;
            watchdog = null;
            arrivalSession = null;
            arrivalsInSession = 0;
            arrivalRunner = null;
            expectRunner = null;
            pendingRunner = null;
            pendingMatchNo = 0;
            pendingMap = null;
        }
    }
}
