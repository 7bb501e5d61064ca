using UnityEngine;

namespace chronicle
{
    // Where the player lands after leaving a match. It is decided the moment the leave is
    // asked for, while the match still stands, and handed once to the lobby load that follows.
    public static class MenuReturn
    {
        public enum Target
        {
            Start,          // login/start screen - nothing to return to yet
            Multiplayer,    // the multiplayer entry of the start menu
            Singleplayer    // the singleplayer entry of the start menu
        }

        static Target readyTarget = Target.Start;
        static bool ready;

        // True between a finished leave and the lobby load that consumes it.
        public static bool HasPendingTarget => ready;

        // A leave generation, counted up by every new leave and by every Discard: a leave's
        // async tail lands its target only while it is still the latest.
        static int generation;

        // Pure mapping, testable without a network runner: only singleplayer leaves its match
        // alone; every other mode returns to the multiplayer entry.
        public static Target TargetFor(GameModeType _mode)
        {
            return _mode == GameModeType.Singleplayer ? Target.Singleplayer : Target.Multiplayer;
        }

        public static Target TargetFor(bool _isSingleplayer)
        {
            return _isSingleplayer ? Target.Singleplayer : Target.Multiplayer;
        }

        // The lobby load that ended the match: the pending target once, then back to Start.
        public static Target ConsumeTarget()
        {
            // Without a finished leave the lobby opens on Start; a consumed target falls back to
            // Start for the next load.
            if (!ready)
                return Target.Start;

            Target target = readyTarget;
            ready = false;
            readyTarget = Target.Start;
            return target;
        }

        // Drops a pending target; a leave still in flight will not land its own.
        public static void Discard()
        {
            // Bumping the generation makes any leave still awaiting LeaveServer find a mismatched
            // id and land nothing.
            generation++;
            ready = false;
            readyTarget = Target.Start;
        }

        // Leaving the match for the lobby. The scene load runs on the GlobalManager, which
        // outlives the match scene, or else on the given runner.
        public static void LeaveGame(MonoBehaviour _runner, GameMode _mode)
        {
            MatchContinuation.Cancel();

            Target target = TargetFor(_mode is GameMode_Singleplayer);
            // Taken before the async work, so a later leave overtakes this one: ids 3 then 4 mean
            // only 4 lands.
            int id = ++generation;
            GameModeManager.LeaveGame();
            // The coroutine must run on an object that survives the scene change, or it would stop
            // when the match scene unloads.
            MonoBehaviour coroutineHost = GlobalManager.Instance != null ? GlobalManager.Instance : _runner;
            coroutineHost.StartCoroutine(SceneManager.LoadSceneAsync("Start", async () => {
                await NetworkManager.LeaveServer();
                // The target lands only after the server leave finishes, so the lobby load sees no
                // target until then.
                CompleteLeave(id, target);
            }));
        }

        // Lands the target unless a newer leave or a Discard took over.
        static void CompleteLeave(int _id, Target _target)
        {
            if (_id != generation)
                return;

            readyTarget = _target;
            ready = true;
        }

        // Test seams: pin the pending target without a live leave, and step through a leave.
        public static void SetPendingTargetForTests(Target _target)
        {
            readyTarget = _target;
            ready = true;
        }

        public static int BeginLeaveForTests()
        {
            return ++generation;
        }

        public static void CompleteLeaveForTests(int _id, Target _target)
        {
            CompleteLeave(_id, _target);
        }

        // Back to the initial state.
        public static void ResetForTests()
        {
            readyTarget = Target.Start;
            ready = false;
            generation = 0;
        }
    }
}
