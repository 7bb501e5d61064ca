namespace chronicle
{
	/// <summary>
	/// Fixed-capacity FIFO with zero steady-state allocation. Interactions arrive render-frame
	/// rate, not 60Hz, but the predicted record path still has no reason to allocate.
	/// </summary>
	public sealed class CombatLogBuffer<T>
	{
		private readonly T[] items;
		private int start;
		private int count;

		public CombatLogBuffer( int _capacity )
		{
			items = new T[_capacity];
		}

		public int Capacity => items.Length;

		public int Count => count;

		/// index zero is the oldest visible entry
		public T this[int _index] => items[(start + _index) % items.Length];

		public void Add( T _item )
		{
			// A zero capacity silently drops every item instead of failing on the modulo.
			if ( items.Length == 0 ) return;

			if ( count < items.Length )
			{
				items[(start + count) % items.Length] = _item;
				count++;
				return;
			}

			// Full buffer overwrites the oldest slot and advances start, keeping count at
			// capacity.
			items[start] = _item;
			start = (start + 1) % items.Length;
		}

		public void Clear()
		{
			// Slots are reset so the buffer holds no references to cleared entries.
			for ( int i = 0; i < items.Length; i++ ) items[i] = default;
			start = 0;
			count = 0;
		}
	}
}
