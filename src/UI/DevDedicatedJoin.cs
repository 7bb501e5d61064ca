using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// Convenience. Join a known session by id, skipping the public matchmaking
    /// list, through <see cref="NetworkManager.JoinDedicated"/>.
    /// </summary>
    [UxmlElement]
    public partial class DevDedicatedJoin : VisualElement
    {
        public static readonly IReadOnlyList<MatchRulesetType> RULESETS = new[]
        {
            MatchRulesetType.Progression,
            MatchRulesetType.Season,
        };

        private const string FAILED_KEY = "general.multiplayer.devJoin.failed";

        private readonly FormField  session;
        private readonly FormField  region;
        private readonly SelectBox  ruleset;
        private readonly Button     join;

        private bool joining;

        /// <summary>
        /// Static so the failed id survives the scene change back to the lobby, where
        /// TellFailedJoin shows it.
        /// </summary>
        private static string failedAway;

        /// <summary>
        /// Whether the panel is offered. Always false.
        /// </summary>
        public static bool Available => false;

        /// <summary>
        /// Pop the session id left by a failed join away from the lobby and clear
        /// it. Returns false if nothing is pending, so the caller falls back to its
        /// own notice; the string is still cleared.
        /// </summary>
        public static bool TellFailedJoin(Action<string, string> _notify)
        {
            string missed = failedAway;
            // Cleared before the check so a notice is shown at most once.
            failedAway = null;

            if (missed == null)
            {
                return false;
            }

            (_notify ?? Toast).Invoke(LabelManager.Translate(FAILED_KEY, FAILED_KEY), missed);
            return true;
        }

        /// <summary>
        /// Static state outlives instances, so tests must clear it between runs.
        /// </summary>
        public static void ResetForTests() => failedAway = null;

        /// <summary>
        /// Clears the static on play start, so a pending id does not carry over when domain reload
        /// is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => failedAway = null;

        public string Session
        {
            // Trimmed so stray spaces from pasting do not become part of the id.
            get => session.Value.Trim();
            set => session.Value = value;
        }

        public string Region
        {
            get => region.Value.Trim();
            set => region.Value = value;
        }

        public MatchRulesetType Ruleset
        {
            // Clamped so an unset dropdown index of -1 still yields the first ruleset.
            get => RULESETS[Mathf.Clamp(ruleset.Index, 0, RULESETS.Count - 1)];
            // Unknown rulesets select the first entry instead of leaving the dropdown blank.
            set => ruleset.Index = Math.Max(0, IndexOf(value));
        }

        /// <summary>
        /// The join to run. Replaced by tests; defaults to the real dedicated join.
        /// </summary>
        public Func<string, string, MatchRulesetType, Task<bool>> JoinWith { get; set; }
            = NetworkManager.JoinDedicated;

        /// <summary>
        /// Where failures show. Replaced by tests.
        /// </summary>
        public Action<string, string> NotifyWith { get; set; } = Toast;

        /// <summary>
        /// True when the active scene is not the lobby. Replaced by tests.
        /// </summary>
        public Func<bool> AwayFromLobby { get; set; } = () => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "Start";

        /// <summary>
        /// Back to the lobby. Replaced by tests.
        /// </summary>
        public Action BackWith { get; set; } = MatchmakingLobby.BackToLobby;

        public DevDedicatedJoin()
        {
            var visualTree = UnityEngine.Resources.Load<VisualTreeAsset>("2D/UI/Components/DevDedicatedJoin/DevDedicatedJoin");
            visualTree.CloneTree(this);

            session = this.Q<FormField>("Session");
            region  = this.Q<FormField>("Region");
            ruleset = this.Q<SelectBox>("Ruleset");
            join    = this.Q<Button>("Join");

            var choices = new List<string>();
            foreach (var type in RULESETS)
            {
                // Falls back to the enum name when a ruleset has no description; order follows
                // RULESETS so indexes map back.
                choices.Add(MatchRulesetDescription.rulesets.TryGetValue(type, out MatchRulesetDescription description)
                    ? description.name
                    : type.ToString());
            }
            ruleset.Choices = choices;
            ruleset.Index = 0;
            region.Value = "eu";
            session.MaxLength = 64;

            join.clicked += OnJoinClicked;
        }

        /// <summary>
        /// Join the typed session. True only when it worked. Success leaves the lobby;
        /// a failure leaves the id behind for when we're back.
        /// </summary>
        public async Task<bool> Join()
        {
            // Guards double clicks while a join is in flight; the button is also disabled below.
            if (joining)
            {
                return false;
            }

            string name   = Session;
            // A blank region joins "eu", the same default the field starts with.
            string where  = string.IsNullOrEmpty(Region) ? "eu" : Region;
            bool   ok      = false;

            joining = true;
            join.SetEnabled(false);
            try
            {
                // An empty id skips the join and is reported as a failure.
                if (!string.IsNullOrEmpty(name) && JoinWith != null)
                {
                    // A delegate returning a null task counts as failure instead of throwing.
                    ok = await (JoinWith(name, where, Ruleset) ?? Task.FromResult(false));
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and treated as a failed join, so the notice below still
                // runs.
                Debug.LogException(ex);
            }
            finally
            {
                // Released in finally so a thrown join cannot leave the button disabled.
                joining = false;
                join.SetEnabled(true);
            }

            if (ok)
            {
                return true;
            }

            if (AwayFromLobby != null && AwayFromLobby() && BackWith != null)
            {
                // The join left us somewhere to come back from, so the notice can
                // wait. The id survives the trip back through the gameplay scene.
                failedAway = name;
                BackWith();
            }
            else
            {
                NotifyWith?.Invoke(LabelManager.Translate(FAILED_KEY, FAILED_KEY), name);
            }

            return false;
        }

        /// <summary>
        /// The task is handed to an observer instead of being awaited, since click handlers cannot
        /// await.
        /// </summary>
        private void OnJoinClicked() => TaskObserver.Observe(Join(), "JoinDedicated");

        private static void Toast(string _title, string _text) =>
            NotificationList.QueueNotification(null, _title, _text);

        private static int IndexOf(MatchRulesetType _type)
        {
            for (int i = 0; i < RULESETS.Count; i++)
            {
                if (RULESETS[i] == _type) return i;
            }

            return -1;
        }
    }
}
