using System.Collections.Generic;

namespace chronicle {

/**
 * <summary>
 * The enemy roster: how many bots a match plays, which archetype each roster
 * index spawns as and when dead bots are due to respawn.
 * </summary>
 */
public sealed class BotRoster {
	public const int MAX_COUNT = 3;

	public int Count { get; private set; }

	readonly Dictionary<int, int> pending = new Dictionary<int, int>();

	public BotRoster(int _count) {
		// Clamped to 0..3, so a negative or oversized count never fails.
		Count = _count < 0 ? 0 : (_count > MAX_COUNT ? MAX_COUNT : _count);
	}

	/**
	 * <summary>
	 * Unit type for roster index n: the mix cycles through archetype ids 1..3.
	 * </summary>
	 */
	public static EnemyArchetypeId ArchetypeFor(int _index) {
		//non-negative modulo over archetype ids 1..3
		return (EnemyArchetypeId)(byte)((_index % 3 + 3) % 3 + 1);
	}

	/**
	 * <summary>
	 * Call once when the director observes unit index <paramref name="_index"/>
	 * flip alive to dead: it respawns at _tick + _delayTicks.
	 * </summary>
	 */
	public void OnDied(int _index, int _tick, int _delayTicks) {
		// A second death before respawn overwrites the earlier deadline instead of adding another.
		pending[_index] = _tick + _delayTicks;
	}

	/**
	 * <summary>
	 * Indices whose death delay elapsed, ordered ascending, removed from the
	 * pending set. Empty once _matchEnded - the caller owns spawning, this owns
	 * when.
	 * </summary>
	 */
	public List<int> Due(int _tick, bool _matchEnded) {
		List<int> _due = new List<int>();
		if (_matchEnded) {
			return _due;
		}
		foreach (KeyValuePair<int, int> _entry in pending) {
			// Inclusive, so a zero delay is due on the very tick of death.
			if (_tick >= _entry.Value) {
				_due.Add(_entry.Key);
			}
		}
		// Keys are collected first because removing inside the dictionary loop would throw.
		_due.Sort();
		// With a match ended nothing is removed; pending entries wait for a later call.
		_due.ForEach(i => pending.Remove(i));
		return _due;
	}

	/**
	 * <summary>
	 * Add _ticks to every pending respawn deadline.
	 * </summary>
	 */
	public void Shift(int _ticks) {
		// Keys are copied because writing values while enumerating the dictionary throws.
		List<int> _indices = new List<int>(pending.Keys);
		foreach (int _i in _indices) {
			pending[_i] += _ticks;
		}
	}

	/** <summary>Allocate the next roster index for an extra bot</summary> */
	public int AddExtra() {
		// Returns the old count, so extras continue the index sequence and may exceed MAX_COUNT.
		return Count++;
	}
}

}
