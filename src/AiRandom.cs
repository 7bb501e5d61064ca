namespace chronicle {

/**
 * <summary>
 * Stateless deterministic noise for enemy AI - no RNG struct, no seed storage.
 * Hash of (unit, tick, salt) through the MurmurHash3 integer finalizer; same inputs give the
 * same value in prediction, rollback resimulation and on every peer.
 * </summary>
 */
public static class AiRandom {
	/** <summary>0..1 noise deterministic in (unit, tick, salt)</summary> */
	public static float Value01(uint _unitId, int _tick, uint _salt) {
		// Integer multiplies wrap, and the same overflow happens on every peer.
		int _h = (int)_unitId * unchecked((int)HASH_SEED)
			^ _tick * unchecked((int)HASH_MIX_TICK)
			^ (int)_salt * unchecked((int)HASH_MIX_SALT);
		// Two xor-shift-multiply rounds spread each input bit across the whole word.
		_h = (_h ^ (int)((uint)_h >> HASH_SHIFT_A)) * unchecked((int)HASH_MIX_TICK);
		_h = (_h ^ (int)((uint)_h >> HASH_SHIFT_B)) * unchecked((int)HASH_MIX_SALT);
		_h ^= (int)((uint)_h >> HASH_SHIFT_A);
		// The top 24 bits scaled by 2^-24, so the result lies in [0, 1) and never reaches 1.
		return ((uint)_h >> HASH_OUTPUT_SHIFT) * HASH_NORMALIZE;
	}

	const uint HASH_SEED = 0x9E3779B1u;
	const uint HASH_MIX_TICK = 0x85EBCA6Bu;
	const uint HASH_MIX_SALT = 0xC2B2AE35u;

	const int HASH_SHIFT_A = 16;
	const int HASH_SHIFT_B = 13;
	const int HASH_OUTPUT_SHIFT = 8;

	//24 random bits into [0,1): exact, float has a 24-bit mantissa.
	const float HASH_NORMALIZE = 1f / (1 << 24);
}

}
