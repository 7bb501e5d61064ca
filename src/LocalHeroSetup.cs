namespace chronicle
{
    // Guards the local hero's setup so that it is begun once until it is ended.
    public sealed class LocalHeroSetup
    {
        public bool Done { get; private set; }

        /// <summary>
        /// Returns true only for the caller that flips Done from false, so a second call before End
        /// is refused.
        /// </summary>
        public bool TryBegin()
        {
            if (Done) return false;
            Done = true;
            return true;
        }

        /// <summary>
        /// Returns false when no setup was begun, so ending twice has no effect.
        /// </summary>
        public bool End()
        {
            if (!Done) return false;
            Done = false;
            return true;
        }
    }
}
