using System;
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// spawns and respawns the match's bots out of the "Prefabs/Models/Units/Enemies/AI/Enemy_Skeleton" prefab
    /// at the spawn point its mode reports as farthest from the players, retrying a slot whenever a spawn fails
    /// </summary>
    public sealed class EnemyDirector
    {
        /// <summary>
        /// Resources.Load resolves this path relative to a Resources folder, with no file
        /// extension.
        /// </summary>
        public const string PREFAB_PATH = "Prefabs/Models/Units/Enemies/AI/Enemy_Skeleton";
        public const float DEBUG_AHEAD = 4f;

        private const float RESPAWN_SECONDS = 5f;
        /// <summary>
        /// a spawn point used within this window is handed to FarthestSpawnFromPlayers as recently
        /// used, so back-to-back spawns can be steered apart.
        /// </summary>
        private const float RECENT_POINT_SECONDS = 2f;
        private const float DEBUG_SAMPLE = 2f;

        private readonly GameMode_Arena_Deathmatch mode;
        private readonly BotRoster roster;
        /// <summary>
        /// maps a live bot's network id to its roster slot. The entry is removed on the first death
        /// report, so a repeated report for the same bot is ignored.
        /// </summary>
        private readonly Dictionary<Fusion.NetworkId, int> indexByBot = new Dictionary<Fusion.NetworkId, int>();
        // debug asks are queued and consumed in Tick
        // an entry is the point to spawn on, or null to take the farthest spawn point
        private readonly Queue<Pose?> debugRequests = new Queue<Pose?>();
        // recently used spawn points, each paired with the tick it was used on, passed to the farthest point pick
        // and pruned once older than RECENT_POINT_SECONDS
        private readonly List<KeyValuePair<int, Transform>> recentPoints = new List<KeyValuePair<int, Transform>>();
        private GameObject prefab;
        private bool started;
        private bool loggedMissingPrefab;

        public EnemyDirector(GameMode_Arena_Deathmatch _mode, int _botCount)
        {
            mode = _mode;
            roster = new BotRoster(_botCount);
        }

        /// <summary>
        /// spawns the initial roster once, then every queued debug request, then each slot whose respawn is due;
        /// nothing spawns once the match has ended
        /// </summary>
        public void Tick(int _tick, bool _matchEnded)
        {
            if (_matchEnded) { return; }

            // the started flag makes the initial roster spawn exactly once, on the first tick
            // before the match ends.
            if (!started) { started = true; for (int i = 0; i < roster.Count; i++) { TrySpawn(i, _tick); } }
            // each debug request gets a new slot from AddExtra, so a debug bot is an extra slot
            // that later respawns like any other.
            while (debugRequests.Count > 0) { TrySpawn(roster.AddExtra(), _tick, debugRequests.Dequeue()); }
            foreach (int i in roster.Due(_tick, _matchEnded))
            {
                TrySpawn(i, _tick);
            }
        }

        /// <summary>pushes the respawn schedule and the recent spawn points later by _ticks</summary>
        public void Shift(int _ticks)
        {
            roster.Shift(_ticks);
            // moving the points by the same window keeps each one's age
            for (int i = 0; i < recentPoints.Count; i++) { recentPoints[i] = new KeyValuePair<int, Transform>(recentPoints[i].Key + _ticks, recentPoints[i].Value); }
        }

        public void OnBotDied(UnitEnemy _bot, int _tick)
        {
            // a bot without a network object has no id to look up, so it cannot be mapped back to
            // a slot.
            if (_bot == null || _bot.Object == null) { return; }
            if (!indexByBot.TryGetValue(_bot.Object.Id, out int index)) { return; }
            indexByBot.Remove(_bot.Object.Id);
            // the slot becomes due again RESPAWN_SECONDS after the death tick, converted to ticks.
            roster.OnDied(index, _tick, GameMode.TimeToTicks(RESPAWN_SECONDS));
        }

        /// <summary>
        /// ask for an extra bot that is spawned on the next Tick
        /// the point is sampled on the navmesh DEBUG_AHEAD in front of the camera and the bot faces back toward it;
        /// with no navmesh there the farthest spawn point is used instead
        /// </summary>
        public void RequestDebugSpawn(Transform _camera)
        {
            Pose? request = null;
            // the search looks within DEBUG_SAMPLE of the point ahead, and area mask -1 accepts
            // every navmesh area.
            if (_camera != null && UnityEngine.AI.NavMesh.SamplePosition(
                AheadOf(_camera.position, _camera.forward, DEBUG_AHEAD),
                out UnityEngine.AI.NavMeshHit hit, DEBUG_SAMPLE, areaMask: -1))
            {
                // AheadOf from the origin at distance 1 is the flat unit forward, and negating it
                // faces the camera. A camera looking straight up or down gives zero, which falls
                // back to identity.
                Vector3 toward = -AheadOf(Vector3.zero, _camera.forward, 1f);
                request = new Pose(hit.position, toward.sqrMagnitude > 0f ? Quaternion.LookRotation(toward) : Quaternion.identity);
            }
            debugRequests.Enqueue(request);
        }

        /// <summary>
        /// a point _distance along the horizontal part of _forward from _from, or _from itself when _forward is vertical
        /// </summary>
        public static Vector3 AheadOf(Vector3 _from, Vector3 _forward, float _distance)
        {
            Vector3 ahead = new Vector3(_forward.x, 0f, _forward.z);
            // the 1e-6 cutoff avoids normalizing a near-zero vector. For example, forward (0.6,
            // 0.8, 0) at distance 4 flattens to (0.6, 0, 0), normalizes to (1, 0, 0) and lands at
            // _from + (4, 0, 0).
            return ahead.sqrMagnitude < 1e-6f ? _from : _from + ahead.normalized * _distance;
        }

        private void TrySpawn(int _index, int _tick, Pose? _at = null)
        {
            // while the prefab is still missing, every attempt retries the load.
            if (prefab == null) { prefab = Resources.Load<GameObject>(PREFAB_PATH); }

            // pruning happens before the pick, so only points used within RECENT_POINT_SECONDS of
            // this tick count as recent.
            recentPoints.RemoveAll(_kv => _tick - _kv.Key > GameMode.TimeToTicks(RECENT_POINT_SECONDS));
            // the farthest-from-players pick is skipped when a position was handed in
            List<Transform> candidates = recentPoints.ConvertAll(_kv => _kv.Value);
            Transform point = (prefab != null && _at == null) ? mode.FarthestSpawnFromPlayers(candidates) : null;

            // a failing slot goes back through OnDied, so Due retries it the same way it handles a
            // death.
            if (prefab == null || (point == null && _at == null))
            {
                // with no prefab or no spawn point the slot is retried after RESPAWN_SECONDS
                if (prefab == null && !loggedMissingPrefab)
                {
                    // logged only once per director, however many slots keep retrying.
                    loggedMissingPrefab = true;
                    Debug.LogError($"EnemyDirector: prefab '{PREFAB_PATH}' not found, retrying in {RESPAWN_SECONDS}s");
                }
                roster.OnDied(_index, _tick, GameMode.TimeToTicks(RESPAWN_SECONDS));
                return;
            }

            // the archetype depends only on the slot index, so a respawned slot keeps its
            // archetype.
            EnemyArchetypeId archetype = BotRoster.ArchetypeFor(_index);
            GameObject spawned = null;
            try
            {
                // the callback passed to Spawn runs InitEnemyByHost with the archetype captured
                // from this slot.
                spawned = NetworkManager.Spawn(prefab, (_at ?? new Pose(point.position, point.rotation)).position, (_at ?? new Pose(point.position, point.rotation)).rotation,
                    null, (r, o) => o.GetComponent<UnitEnemy>().InitEnemyByHost(archetype));
            }
            catch (Exception e)
            {
                // a throwing spawn is logged and retried like a failed one below
                Debug.LogException(e);
            }

            if (spawned == null)
            {
                Debug.LogWarning($"EnemyDirector: spawn of bot {_index} failed, retrying in {RESPAWN_SECONDS}s");
                roster.OnDied(_index, _tick, GameMode.TimeToTicks(RESPAWN_SECONDS));
                return;
            }
            // a requested point has no spawn point to remember
            if (point != null) { recentPoints.Add(new KeyValuePair<int, Transform>(_tick, point)); }

            UnitEnemy spawnedEnemy = spawned.GetComponent<UnitEnemy>();
            // a spawned bot that is not indexed here is never scheduled for respawn by OnDied.
            if (spawnedEnemy != null && spawnedEnemy.Object != null)
            { indexByBot[spawnedEnemy.Object.Id] = _index; }
        }
    }
}
