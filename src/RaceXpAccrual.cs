using System;
using System.Collections.Generic;

namespace chronicle {
    public static class RaceXp {
        // Bounds of the leaderboard-rank multiplier applied to accrued match minutes.
        public const float BASE_RANK_MULTIPLIER = 1f;
        public const float TOP_RANK_MULTIPLIER = 1.5f;

        /// <summary>
        /// Nominal cadence of a credit pass; RaceXpClock counts in ticks, so callers must convert
        /// this to an interval in ticks.
        /// </summary>
        public const float CREDIT_INTERVAL_SECONDS = 60f;

        // Only progression and season rulesets accrue XP.
        public static bool Accrues(MatchRulesetType? _ruleset) {
            // A null ruleset matches neither value, so it never accrues.
            if (_ruleset != MatchRulesetType.Progression) {
                return _ruleset == MatchRulesetType.Season;
            }
            return true;
        }

        // NaN collapses to BASE_RANK_MULTIPLIER; otherwise the value is bounded into
        // [BASE_RANK_MULTIPLIER, TOP_RANK_MULTIPLIER].
        public static float ClampRank(float _rankMultiplier) {
            if (float.IsNaN(_rankMultiplier)) {
                return BASE_RANK_MULTIPLIER;
            }
            // Example: 2.0 becomes 1.5, 0.4 becomes 1.0, 1.2 is unchanged.
            return Math.Min(TOP_RANK_MULTIPLIER, Math.Max(BASE_RANK_MULTIPLIER, _rankMultiplier));
        }

        // XP for a stretch of match minutes. Only races that are their own root accrue;
        // the rank multiplier is applied on top.
        public static double ForMatch(CustomizableRace _race, double _minutes, float _rankMultiplier, MatchRulesetType _ruleset) {
            if (!Accrues(_ruleset)) {
                return 0.0;
            }
            // A race whose root resolves to a different race earns nothing here, so XP is never
            // counted twice for one lineage.
            if (RaceRules.RaceOfId(RaceRules.RootOf(_race)) != _race) {
                return 0.0;
            }
            // Non-finite or non-positive minutes yield zero rather than propagating NaN or
            // negative XP.
            if (double.IsNaN(_minutes) || double.IsInfinity(_minutes) || _minutes <= 0.0) {
                return 0.0;
            }
            // Example: 10 minutes at a rank multiplier of 1.3 gives 13 XP.
            return _minutes * ClampRank(_rankMultiplier);
        }

        // Perks that belong to no race always allow XP; race perks only under an accruing ruleset.
        public static bool AllowsXp(int _perkID, MatchRulesetType? _ruleset) {
            return RaceRules.RaceOfId(_perkID) == null || Accrues(_ruleset);
        }

        /// <summary>
        /// A null dictionary or an unknown perk ID is silently ignored.
        /// </summary>
        public static void GrantOnDictionary(Dictionary<int, PerkState> _perks, int _perkID, float _xp) {
            PerkState _state;
            if (_perks != null && _perks.TryGetValue(_perkID, out _state)) {
                _state.GrantXP(_xp, _perks, _state.revision);
            }
        }

        // Grants _xp to the root of _race, then runs the race gating pass. Demoted perks
        // not yet in _gated are added to it. Returns true when the gating pass demoted anything.
        public static bool Credit(Dictionary<int, PerkState> _perks, Action<int, float> _grantXP, CustomizableRace _race, double _xp, bool _isExcludedRuleset, Dictionary<int, PerkSave> _gated) {
            if (_perks == null || _grantXP == null) {
                return false;
            }
            if (double.IsNaN(_xp) || double.IsInfinity(_xp) || _xp <= 0.0) {
                return false;
            }
            // XP is narrowed to float here, so very large totals lose precision.
            _grantXP(RaceRules.RootOf(_race), (float)_xp);
            // Levels are snapshotted after the grant, so gating sees the post-credit state.
            Dictionary<int, PerkSave> _demoted = RaceGating.Enforce(_perks, _race, RaceGating.LevelSnapshot(_perks), _isExcludedRuleset);
            if (_gated != null) {
                foreach (KeyValuePair<int, PerkSave> _entry in _demoted) {
                    // The first demotion recorded for a perk is kept; later passes never overwrite
                    // it.
                    if (!_gated.ContainsKey(_entry.Key)) {
                        _gated[_entry.Key] = _entry.Value;
                    }
                }
            }
            return _demoted.Count > 0;
        }
    }

    // Per-player credit interval: the race being tracked and the tick it was last anchored at.
    public sealed class RaceXpClock {
        private readonly Dictionary<int, (CustomizableRace race, int anchorTick)> running = new Dictionary<int, (CustomizableRace, int)>();

        public void Start(int _playerId, CustomizableRace _race, int _tick) {
            running[_playerId] = (_race, _tick);
        }

        public bool IsRunning(int _playerId) {
            return running.ContainsKey(_playerId);
        }

        public bool IsDue(int _playerId, int _nowTick, int _intervalTicks) {
            // A zero or negative interval is never due, and an untracked player is never due.
            return _intervalTicks > 0 && running.TryGetValue(_playerId, out (CustomizableRace race, int anchorTick) _anchor) && _nowTick - _anchor.anchorTick >= _intervalTicks;
        }

        // Drains [anchor, _nowTick] at _deltaTime seconds per tick and moves the anchor
        // forward to _nowTick. Returns true only when a positive number of minutes was
        // drained; false for untracked players.
        public bool Take(int _playerId, int _nowTick, float _deltaTime, out CustomizableRace _race, out double _minutes) {
            _race = CustomizableRace.Human;
            _minutes = 0.0;
            if (!running.TryGetValue(_playerId, out (CustomizableRace race, int anchorTick) _anchor)) {
                return false;
            }
            _race = _anchor.race;
            // A tick earlier than the anchor drains nothing instead of giving negative minutes.
            int _ticks = Math.Max(0, _nowTick - _anchor.anchorTick);
            // The anchor never moves backwards, so a stale tick cannot cause the same span to be
            // credited twice.
            running[_playerId] = (_anchor.race, Math.Max(_anchor.anchorTick, _nowTick));
            // Example: 3000 ticks at 0.02 s per tick is 60 s, which is 1 minute.
            _minutes = (double)_ticks * _deltaTime / 60.0;
            return _minutes > 0.0;
        }

        // Ends tracking without crediting.
        public void Stop(int _playerId) {
            running.Remove(_playerId);
        }

        /// <summary>
        /// Re-anchors every tracked player to _tick and keeps their race; time before _tick is
        /// discarded without crediting.
        /// </summary>
        public void Rebase(int _tick) {
            // The keys are copied first because assigning into the dictionary while enumerating
            // Keys would invalidate the enumerator.
            List<int> _players = new List<int>(running.Keys);
            foreach (int _player in _players) {
                CustomizableRace _race = running[_player].race;
                running[_player] = (_race, _tick);
            }
        }

        public void Clear() {
            running.Clear();
        }
    }
}
