namespace Fusion.Addons.KCC
{
	/// <summary>
  /// Necessary info for interpolation snapshot pointers.
  /// </summary>
  public unsafe ref struct KCCInterpolationInfo
	{
		/// <summary>
		/// As a ref struct it stays on the stack and cannot be boxed or stored in a class field.
		/// </summary>
		public NetworkBehaviourBuffer FromBuffer;
		public NetworkBehaviourBuffer ToBuffer;
		public int                    Offset;
		public float                  Alpha;
	}
}
