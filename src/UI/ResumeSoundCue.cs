namespace chronicle.UI {
    /// <summary>
    /// Sound for the pause's resume count: a tick down the seconds, and a chime
    /// when play comes back. Pure - the caller plays what it returns.
    /// </summary>
    public sealed class ResumeSoundCue {
        private int shownSecond;
        private bool resuming;

        /// <summary>What to play this poll, given the model and the replicated state.</summary>
        public ResumeSound Step(PauseOverlayModel _pause, MatchPhase _phase) {
            if (_pause.visible && _pause.resuming) {
                resuming = true;
                // A tick plays once per new whole second of the resume count, not on every poll.
                if (_pause.resumeSecondsLeft == shownSecond) return ResumeSound.None;
                shownSecond = _pause.resumeSecondsLeft;
                return ResumeSound.Tick;
            }
            // Only a count that ends in play gets the chime.
            bool chime = resuming && !_pause.visible && _phase == MatchPhase.Playing;
            resuming = false;
            shownSecond = 0;
            return chime ? ResumeSound.Chime : ResumeSound.None;
        }

        /// <summary>Forget an in-progress count, for when the match ends under us.</summary>
        public void Reset() {
            resuming = false;
            shownSecond = 0;
        }
    }
}
