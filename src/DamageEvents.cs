using System;

namespace chronicle
{
    /// <summary>
    /// The one settlement point. Client-side source: announced once per damaged unit, by the host for a hit it
    /// settled and by a client only for a prediction. The live feed is a display consumer only and adds no
    /// economy subscriber.
    /// </summary>
    public static class DamageEvents
    {
        /// <summary>(target, what actually landed). Invoked from FusionUnitBase.OnHealthChanged, which keeps
        /// no memory of who did what.</summary>
        public static event Action<UnitBase, DamageResult> Settled;

        /// <summary>
        /// Subscribers run synchronously on the caller's thread. With no subscribers nothing
        /// happens.
        /// </summary>
        public static void RaiseSettled(UnitBase _target, DamageResult _settled) => Settled?.Invoke(_target, _settled);
    }
}
