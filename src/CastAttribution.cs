using System.Collections.Generic;

namespace chronicle
{
	/// <summary>
	/// Attributes trigger-pulls to ResolveCast reveals without a network change. Plain C#, so the
	/// queueing rules (the shadow press, the one-second expiry, the failure drain) test straight
	/// without instantiating a prefab.
	/// </summary>
	public sealed class CastAttribution<T>
	{
		/// A press the reveal ignored (out of range, no target) must not be charged to a later cast
		public const float WINDOW = 1f;

		private readonly List<(T Item, float Time)> presses = new List<(T, float)>();

		private float lastUntil;
		private bool hasBaseline;

		public int pending => presses.Count;

		public void Press( T _item, float _time )
		{
			presses.Add( (_item, _time) );
		}

		/// <summary>
		/// Register one reveal-phase observation. The signal is the cooldown PROGRESSING -
		/// strictly greater than the last one seen. The first observation only sets the
		/// baseline: a press made before the log started watching must not invent itself.
		/// </summary>
		public bool Observe( float _cooldownUntil, float _now, out T _item )
		{
			_item = default;

			// Expiry runs before the baseline check, so stale presses drop even on the first
			// observation.
			presses.RemoveAll( (p) => _now - p.Time > WINDOW );

			if ( !hasBaseline )
			{
				hasBaseline = true;
				lastUntil = _cooldownUntil;
				return false;
			}

			// Equal or earlier cooldown means no new cast, including when a press is pending.
			if ( _cooldownUntil <= lastUntil ) return false;

			lastUntil = _cooldownUntil;

			if ( presses.Count == 0 ) return false;

			// Oldest live press is charged first: presses at 0.2 and 0.5 with a cast at 0.9
			// attribute the 0.2 press.
			_item = presses[0].Item;
			presses.RemoveAt( 0 );
			return true;
		}

		public void Reset()
		{
			presses.Clear();
			hasBaseline = false;
			// Next Observe becomes a baseline again, so a reset never attributes a cast.
			lastUntil = 0f;
		}
	}
}
