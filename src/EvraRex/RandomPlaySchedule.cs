using System;
using System.Collections.Generic;

namespace EvraRex
{
    /// <summary>
    /// Spaces an exact number of plays per period so a full draw always fits, random start times
    /// that never overlap, and stretches the period when the requested count cannot fit.
    /// </summary>
    public static class RandomPlaySchedule
    {
        private const double Epsilon = 0.000000001;
        private const double StretchFactor = 1.5;
        private struct Span
        {
            public double start;
            public double end;

            public Span(double _start, double _end)
            {
                start = _start;
                end = _end;
            }
        }

        /// <summary>
        /// Heuristic period stretch: when the requested number of plays cannot fit, the interval
        /// is stretched so upcoming releases are not rushed.
        /// </summary>
        public static double EffectivePeriod(double _periodSec, double _clipSec, int _count)
        {
            if (_count * _clipSec > _periodSec)
            {
                // A count of 8 with a 10 s clip gives 1.5 * 80 = 120 s, rounded to whole seconds.
                return Math.Round(StretchFactor * _count * _clipSec, MidpointRounding.AwayFromZero);
            }
            return _periodSec;
        }

        /// <summary>
        /// Sorted, non-overlapping start times within [0, _periodSec], each draw reserving room
        /// so every remaining play still fits.
        /// </summary>
        public static IReadOnlyList<double> Generate(double _periodSec, double _clipSec, int _count, Random _rng)
        {
            List<double> starts = new List<double>();
            // A count of zero or less yields an empty list.
            if (_count <= 0) { return starts; }
            if (_rng == null) { throw new ArgumentNullException(nameof(_rng)); }
            if (_clipSec <= 0.0) { throw new ArgumentOutOfRangeException(nameof(_clipSec), "clip length must be positive"); }
            if (_count * _clipSec > _periodSec + Epsilon)
            {
                throw new ArgumentException("count * clip exceeds the period, pass EffectivePeriod(...)", nameof(_periodSec));
            }
            // Every free span holds room for at least one clip.
            List<Span> spans = new List<Span> { new Span(0.0, _periodSec) };
            for (int i = 0; i < _count; i++)
            {
                int index = _rng.Next(spans.Count);
                Span span = spans[index];
                spans.RemoveAt(index);
                int n = _count - i - 1;
                // The number of remaining plays the other spans cannot hold. They must fit in this
                // span beside the current play.
                int placesLeft = n - Capacity(spans, _clipSec);
                double start;
                if (placesLeft <= 0)
                {
                    start = Uniform(_rng, span.start, span.end - _clipSec);
                }
                else
                {
                    // Leaves room for pick clips before the start and placesLeft - pick clips
                    // after it.
                    int pick = _rng.Next(placesLeft + 1);
                    start = Uniform(_rng, span.start + pick * _clipSec, span.end - (placesLeft - pick + 1) * _clipSec);
                }
                starts.Add(start);
                // Remainders shorter than a clip are dropped, so Capacity counts only usable room.
                AddIfFits(spans, span.start, start, _clipSec);
                AddIfFits(spans, start + _clipSec, span.end, _clipSec);
            }
            // Spans are chosen in random order, so the starts are sorted for UpdateRandom to walk
            // in sequence.
            starts.Sort();
            return starts;
        }

        private static int Capacity(List<Span> _spans, double _clipSec)
        {
            int placesLeft = 0;
            foreach (Span span in _spans)
            {
                // Epsilon keeps a span of exactly k clips from counting as k - 1 after float
                // error.
                placesLeft += (int)Math.Floor((span.end - span.start) / _clipSec + Epsilon);
            }
            return placesLeft;
        }

        private static void AddIfFits(List<Span> _spans, double _start, double _end, double _clipSec)
        {
            if (_end - _start >= _clipSec - Epsilon)
            {
                _spans.Add(new Span(_start, _end));
            }
        }

        private static double Uniform(Random _rng, double _min, double _max)
        {
            if (_max <= _min) { return _min; }
            return _min + _rng.NextDouble() * (_max - _min);
        }
    }
}
