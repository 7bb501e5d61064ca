using System.Collections.Generic;

namespace chronicle
{
	/// <summary>
	/// The detection signal for inferred category cooldowns: after the predicted state arrives,
	/// every CooldownCategory whose _cooldownUntil advanced is newly blocked, in enum order. No
	/// unit/skill/input state - the same diff serves the weapon block now and is a ready class
	/// for any future inferred kind.
	/// </summary>
	public static class CategoryBlockDiff
	{
		public static List<int> Started( float[] _before, float[] _now )
		{
			var started = new List<int>();

			// Null on either side reports nothing started rather than throwing.
			if ( _before == null || _now == null ) return started;

			// Arrays of different lengths compare only the shared prefix.
			for ( int category = 0; category < _now.Length && category < _before.Length; category++ )
			{
				// Strictly greater: an unchanged or shortened cooldown is not a new block.
				if ( _now[category] > _before[category] ) started.Add( category );
			}

			return started;
		}

		/// List-filling form for the 60Hz poll path, so the common everything-still tick runs no allocation
		public static void Started( float[] _before, float[] _now, List<int> _output )
		{
			// Cleared first, so the output never carries categories from an earlier tick.
			_output.Clear();

			if ( _before == null || _now == null ) return;

			for ( int category = 0; category < _now.Length && category < _before.Length; category++ )
			{
				if ( _now[category] > _before[category] ) _output.Add( category );
			}
		}
	}
}
