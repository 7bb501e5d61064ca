using UnityEngine;

namespace chronicle
{
	// How much each unit of use earns toward the ledger.
	//
	// From zero up to the practice point, the factor ramps up as a square and
	// reaches practiceFactor at the practice point.
	//
	// Between that and the edge, it rises linearly to edgeFactor.
	//
	// Beyond the edge it keeps rising linearly to capFactor at the ceiling.
	public readonly struct XpCurve
	{
		public readonly float practiceStart;
		public readonly float practiceFactor;
		public readonly float edgeStart;
		public readonly float edgeFactor;
		public readonly float capFactor;

		public XpCurve(float _practiceStart, float _practiceFactor, float _edgeStart, float _edgeFactor, float _capFactor)
		{
			practiceStart = _practiceStart;
			practiceFactor = _practiceFactor;
			edgeStart = _edgeStart;
			edgeFactor = _edgeFactor;
			capFactor = _capFactor;
		}

		public static XpCurve Default => new XpCurve(
			0.5f,			// practice point, as a fraction of the ceiling
			0.25f,			// factor at the practice point
			3f * 0.25f,		// edge point, as a fraction of the ceiling
			1f,				// factor at the edge
			1.5f);			// factor at the ceiling

		public float Factor(float _use)
		{
			// Use is clamped to 0 to 1, and NaN counts as zero.
			float _u = float.IsNaN(_use) ? 0f : Mathf.Clamp01(_use);

			if (_u <= practiceStart)
			{
				// Ramps up as a square, so the derivative starts at zero as well.
				float _t = practiceStart > 0f ? _u / practiceStart : 1f;
				// With the defaults, use 0.25 gives 0.25 * 0.5 * 0.5 = 0.0625.
				return practiceFactor * _t * _t;
			}

			if (_u <= edgeStart)
				return Mathf.Lerp(practiceFactor, edgeFactor, (_u - practiceStart) / (edgeStart - practiceStart));

			// With the defaults, use 0.875 gives 1.25 and use 1 gives 1.5.
			return Mathf.Lerp(edgeFactor, capFactor, (_u - edgeStart) / (1f - edgeStart));
		}
	}
}
