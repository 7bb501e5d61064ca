namespace chronicle
{
    /// <summary>The local player at the moment a source is polled.</summary>
    public readonly struct CombatLogContext
    {
        /// <summary>
        /// Player may be null; each source checks it before use.
        /// </summary>
        public readonly UnitPlayer player;
        public readonly CombatLog log;
        public readonly float now;

        public CombatLogContext(UnitPlayer _player, CombatLog _log, float _now)
        {
            player = _player;
            log = _log;
            now = _now;
        }
    }
}
