// Stand-in for Unity's Random: global pseudo-random source backed by System.Random (seed with InitState).
using System;

namespace UnityEngine {
    public static class Random {
        private static System.Random generator = new System.Random();

        public static void InitState(int seed) {
            generator = new System.Random(seed);
        }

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
        public static Vector3 onUnitSphere {
            get {
                float z = Range(-1f, 1f);
                float angle = Range(0f, 2f * Mathf.PI);
                float r = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
                return new Vector3(r * Mathf.Cos(angle), r * Mathf.Sin(angle), z);
            }
        }

        // A point uniformly distributed inside the unit sphere.
        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Cbrt(value);

        // A point uniformly distributed inside the unit circle.
        public static Vector2 insideUnitCircle {
            get {
                float angle = Range(0f, 2f * Mathf.PI);
                float r = Mathf.Sqrt(value);
                return new Vector2(r * Mathf.Cos(angle), r * Mathf.Sin(angle));
            }
        }
    }
}
