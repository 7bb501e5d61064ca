using System;
using System.Collections.Generic;

namespace chronicle {

    // The vote menu's four options: the current map first (it keeps its vote index 0), then up to three distinct maps of the session's
    // mode in a shuffled order drawn from the given random source, so peers sharing the seed show — and vote
    // for — the same four.
    public static class MapVoteOptions {
        public const int MAX_OPTIONS = 4;

        public static List<string> Build(IReadOnlyList<string> _modeMaps, string _currentMap, Random _rng) {
            // The current map is always index 0, even when the mode's list does not hold it.
            var options = new List<string> { _currentMap };

            var pool = new List<string>();
            if(_modeMaps != null) {
                for(int i = 0; i < _modeMaps.Count; i++) {
                    var m = _modeMaps[i];
                    // Skips the current map and repeats, so the options are distinct.
                    if(m == _currentMap || pool.Contains(m)) continue; // dedupe
                    pool.Add(m);
                }
            }

            // The random source must be drawn in the same order on every peer; this loop makes
            // pool.Count-1 draws.
            for(int i = pool.Count - 1; i > 0; i--) { // Fisher-Yates
                int j = _rng.Next(i + 1);
                (pool[i], pool[j]) = (pool[j], pool[i]);
            }

            // Fewer than three other maps yield fewer than four options.
            for(int i = 0; i < pool.Count && options.Count < MAX_OPTIONS; i++) options.Add(pool[i]);
            return options;
        }
    }
}
