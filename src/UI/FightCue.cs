namespace chronicle.UI
{
    // Marks the start moment: once the phase goes from filling to playing,
    // the start cue shows for `SHOW_SECONDS`.
    public sealed class FightCue
    {
        public const float SHOW_SECONDS = 1f;

        private bool seen;

        /// <summary>
        /// Compared only once seen is true, so its default before the first call never triggers the
        /// cue.
        /// </summary>
        private MatchPhase last;
        private float startedAt = float.NegativeInfinity;

        // `true` from the moment the phase lands in `Playing` for `SHOW_SECONDS`
        // after that.
        public bool Observe(MatchPhase _phase, float _now)
        {
            // Only a filling -> playing change seen between two calls starts the cue.
            if (seen && last == MatchPhase.Filling && _phase == MatchPhase.Playing)
            {
                startedAt = _now;
            }
            seen = true;
            last = _phase;
            // startedAt at negative infinity keeps this false until a start was seen.
            return _phase == MatchPhase.Playing && _now - startedAt < SHOW_SECONDS;
        }

        // Clears the cue so the next match starts from scratch.
        public void Reset()
        {
            seen = false;
            // last is kept, but seen false already stops it from counting.
            startedAt = float.NegativeInfinity;
        }
    }
}
