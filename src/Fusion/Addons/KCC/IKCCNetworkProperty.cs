namespace Fusion.Addons.KCC
{
	/// <summary>
	/// WordCount must equal the number of ints Read and Write touch at ptr, since it sizes the
	/// memory layout.
	/// </summary>
	public unsafe interface IKCCNetworkProperty
	{
		/// <summary>
		/// Total word count of the property, this is used for memory layout calculations.
		/// </summary>
		int WordCount { get; }

		/// <summary>
		/// Reads the property from pointer.
		/// </summary>
		void Read(int* ptr);
		/// <summary>
		/// Writes the property to pointer.
		/// </summary>
		void Write(int* ptr);
		/// <summary>
		/// Provides interpolated value between two snapshots.
		/// </summary>
		void Interpolate(KCCInterpolationInfo interpolationInfo);
	}
}
