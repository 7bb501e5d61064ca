namespace Fusion.Addons.KCC
{
	/// <summary>
  /// Provides processors.
  /// </summary>
  public interface IKCCProcessorProvider : IKCCInteractionProvider
  {
    /// <summary>
    /// Required method for <see cref="IKCCProcessorProvider"/> to provide processors that can be used within KCC.
    /// </summary>
    /// <returns>KCCProcessor instance.</returns>
    IKCCProcessor GetProcessor();
  }
}
