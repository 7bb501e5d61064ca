namespace chronicle
{
    /// <summary>
    /// The client's fallback for a fall or an unpred hazard. These write health on the host and reach the other
    /// clients as replicated health. Ordinary combat remains on the host's settled events.
    /// </summary>
    public static class ClientHealthLog
    {
        private static readonly HealthDropTracker tracker = new HealthDropTracker();

        public static DamageLogRecord Poll()
        {
            var _unit = (GameModeManager.Instance?.gameMode as IGameMode_withSelectedUnit)?.selectedUnit;
            if (_unit == null || _unit.Object == null || !_unit.Object.IsValid)
            {
                tracker.Reset();
                return null;
            }

            // The host preserves ordinary non-predicted writers it did not make. Only an own-input client
            // diffs a predicted unit, where pure prediction would otherwise duplicate its own local action.
            var _skip = _unit.Object.HasStateAuthority || !_unit.Object.HasInputAuthority;
            return tracker.Observe(_unit, _unit.networkCurHealth, _skip);
        }

        public static void Reset() => tracker.Reset();
    }
}
