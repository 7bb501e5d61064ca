namespace Fusion.Addons.KCC
{
	/// <summary>
	/// Provides interface for KCC callback before <c>Stage</c> execution.
	/// </summary>
	public interface IBeforeStage
	{
		/// <summary>
		/// Called before <c>Stage</c> accessible via <paramref name="data"/> argument.
		/// </summary>
		void BeforeStage(KCC kcc, KCCData data);
	}

	/// <summary>
	/// Provides interface for KCC callback after <c>Stage</c> execution.
	/// </summary>
	public interface IAfterStage
	{
		/// <summary>
		/// Called after <c>Stage</c> and all of its <see cref="KCCProcessor"/> instances are executed. Resulting <paramref name="data"/> can be modified or overwritten here.
		/// </summary>
		void AfterStage(KCC kcc, KCCData data);
	}
}
