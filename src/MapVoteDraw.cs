using System;
using System.Collections.Generic;

namespace chronicle {

    // The map vote's winner roll: every peer computes the same distribution from the same vote list, so only the random
    // source needs sharing.
    public static class MapVoteDraw {
        // The winning option index: each valid vote (its option index within the menu) weighs one. No valid vote means an even draw.
        public static int Pick(int _optionCount, IEnumerable<int> _votes, Random _rng) {
            // With no options at all it returns -1, not an index.
            if(_optionCount <= 0) return -1;

            var weight = new int[_optionCount];
            int total = 0;
            if(_votes != null) {
                foreach(var v in _votes) {
                    if(v >= 0 && v < _optionCount) { weight[v]++; total++; }
                }
            }

            // Votes out of range count for nothing; with none left, every option has an even
            // chance.
            if(total == 0) return _rng.Next(_optionCount);

            // Example: weights [2,0,1], total 3; a roll of 0 or 1 picks 0 and a roll of 2 picks 2.
            int roll = _rng.Next(total);
            for(int i = 0; i < _optionCount; i++) {
                roll -= weight[i];
                if(roll < 0) return i;
            }

            return _optionCount - 1;
        }
    }
}
