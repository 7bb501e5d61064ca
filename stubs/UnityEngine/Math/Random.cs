// Stand-in for Unity's Random: global pseudo-random source backed by System.Random (seed with InitState).
using System;

namespace UnityEngine {
    public static class Random {
        private static System.Random generator = new System.Random();


        // A float in [0, 1], both ends inclusive like Unity.
        public static float value => generator.Next(0, (1 << 24) + 1) / (float)(1 << 24);

        // A float in [minInclusive, maxInclusive].
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // An int in [minInclusive, maxExclusive); equal bounds give minInclusive, reversed bounds
        // give (maxExclusive, minInclusive].
        public static int Range(int minInclusive, int maxExclusive) {
            if (minInclusive < maxExclusive) {
                return (int)(minInclusive + (long)(generator.NextDouble() * ((long)maxExclusive - minInclusive)));
            }
            if (minInclusive > maxExclusive) {
                return (int)(minInclusive - (long)(generator.NextDouble() * ((long)minInclusive - maxExclusive)));
            }
            return minInclusive;
        }

        // A point uniformly distributed on the surface of the unit sphere.

        // A point uniformly distributed inside the unit sphere.

        // A point uniformly distributed inside the unit circle.
    }
}
