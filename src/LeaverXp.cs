#nullable enable

namespace chronicle
{
	using System.Runtime.CompilerServices;


	/// <summary>
	/// What the leaver check takes off a gain: a factor bound to a player's perks, with
	/// which every gain of that match is worked out. Unbound, a gain is left standing.
	/// </summary>
	public static class LeaverXp
	{
		/// <summary>
		/// The floor of the leaver penalty: a factor below it is raised to it, and one
		/// above 1 is read as 1.
		/// </summary>
		public const double MIN_FACTOR = 0.4;

		/// <summary>One gain of a match, with the finish's penalty worked out - the same sum at every gain.</summary>
		public static float Apply(float _xp, double _factor)
		{
			// NaN or anything above 1 means no penalty. Example: 0.25 becomes 0.4, so 100 xp gives
			// 40.
			double factor = double.IsNaN(_factor) || _factor > 1 ? 1 : _factor < MIN_FACTOR ? MIN_FACTOR : _factor;

			// Returns the value unchanged at factor 1, so an unpenalised gain keeps its exact
			// float value.
			return factor == 1 ? _xp : (float)(_xp * factor);
		}

		/// <summary>
		/// Binds a player's leaver standing to its perks: every gain read from them is worked out with it.
		/// No player unbinds them.
		/// </summary>
		public static void Bind(object? _perks, GameMode_Multiplayer.PlayerUnitData? _player)
		{
			if (_perks == null)
			{
				return;
			}

			if (_player != null)
			{
				players.AddOrUpdate(_perks, _player);
			}
			else
			{
				players.Remove(_perks);
			}
		}

		/// <summary>
		/// What the bound player's leaver factor is, 1 where there is none.
		/// </summary>
		public static double FactorOf(object? _perks)
		{
			if (_perks == null || players.TryGetValue(_perks, out GameMode_Multiplayer.PlayerUnitData? data) == false)
			{
				return 1;
			}

			return data.xpFactor;
		}

		/// <summary>
		/// Keys are held weakly, so a binding never keeps a perks object alive and goes away with
		/// it.
		/// </summary>
		private static readonly ConditionalWeakTable<object, GameMode_Multiplayer.PlayerUnitData> players = new ConditionalWeakTable<object, GameMode_Multiplayer.PlayerUnitData>();
	}
}
