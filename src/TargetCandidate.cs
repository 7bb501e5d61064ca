namespace chronicle {

/**
 * <summary>One candidate for target selection</summary>
 */
public readonly struct TargetCandidate {
	public readonly int id;
	public readonly float distance;

	/**
	 * <summary>Whether the candidate is alive</summary>
	 */
	public readonly bool alive;

	/// <summary>
	/// Plain data; callers choose how to rank candidates by distance and alive.
	/// </summary>
	public TargetCandidate(int _id, float _distance, bool _alive) {
		id = _id;
		distance = _distance;
		alive = _alive;
	}
}

}
