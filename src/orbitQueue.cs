namespace chronicle
{
    /// <summary>
    /// Deterministic oldest-first id queue helpers.
    /// Keeping this pure makes arrival order verifiable without Unity time,
    /// NetworkObject ordering, or a live multi-client run.
    /// </summary>
    public static class OrbitQueue
    {
        public static int IndexOf(uint[] _ring, int _count, uint _id)
        {
            for (int _i = 0; _i < _count; _i++)
            {
                if (_ring[_i] == _id)
					return _i;
			}

            return -1;
        }

        /// <summary>Ignored entries: zero id, a full ring, or an id already present.</summary>
        public static bool TryAdd(uint[] _ring, ref int _count, uint _id)
        {
            // Zero is reserved as the empty marker, so id 0 can never be queued.
            if (_id == 0u || _count >= _ring.Length || IndexOf(_ring, _count, _id) >= 0)
				return false;

            // New ids append at the end, so index 0 is always the oldest.
            _ring[_count] = _id;
            _count++;
            return true;
        }

        /// <summary>Removes and returns the oldest id, or 0 when empty.</summary>
        public static uint TakeOldest(uint[] _ring, ref int _count)
        {
            if (_count <= 0)
				return 0u;

            uint _oldest = _ring[0];
            RemoveAt(_ring, ref _count, 0);
            return _oldest;
        }

        /// <summary>Removes _id while preserving the remaining order.</summary>
        public static bool Remove(uint[] _ring, ref int _count, uint _id)
        {
            int _index = IndexOf(_ring, _count, _id);
            if (_index < 0)
				return false;

            RemoveAt(_ring, ref _count, _index);
            return true;
        }

        private static void RemoveAt(uint[] _ring, ref int _count, int _index)
        {
            // Shifting keeps arrival order at O(n) per removal; entries after _count are cleared
            // to zero.
            for (int _i = _index; _i < _count - 1; _i++)
                _ring[_i] = _ring[_i + 1];

            _count--;
            _ring[_count] = 0u;
        }
    }
}
