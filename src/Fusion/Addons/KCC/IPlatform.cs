namespace Fusion.Addons.KCC
{
  using UnityEngine;

  /// <summary>
  /// Interface for objects that can be marked as platforms.
  /// </summary>
  public interface IPlatform
  {
    NetworkObject Object { get; }
  }

  /// <summary>
  /// Callback for applying platform transform deltas.
  /// </summary>
  public interface IPlatformListener
  {
    /// <summary>
    /// Receives the platform's change in position and rotation, not its absolute pose.
    /// </summary>
    void OnTransform(KCC kcc, KCCData data, Vector3 positionDelta, Quaternion rotationDelta);
  }

}
