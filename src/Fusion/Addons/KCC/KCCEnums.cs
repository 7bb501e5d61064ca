namespace Fusion.Addons.KCC
{
	using System;
	using UnityEngine;

  /// <summary>
  /// Supported collider types.
  /// </summary>
  public enum EColliderType
  {
    None    = 0,
    Sphere  = 1,
    Capsule = 2,
    Box     = 3,
    Mesh    = 4,
    Terrain = 5,
  }

  /// <summary>
  /// Types of collision that occurred during slide or move iteration.
  /// </summary>
  public enum ECollisionType
  {
    /// <summary>
    /// Values are distinct powers of two, so several collision types can be held in one value with
    /// bitwise OR.
    /// </summary>
    None    = 0,
    Ground  = 1,
    Slope   = 2,
    Wall    = 4,
    Hang    = 8,
    Top     = 16,
    Trigger = 32,
  }

  /// <summary>
  /// Features that can be enabled or disabled on <see cref="KCC"/> instance.
  /// </summary>
  public enum EKCCFeature
  {
    /// <summary>
    /// EKCCFeatures shifts 1 by these values. Renumbering a member changes the matching flag bit.
    /// </summary>
    None                 = 0,
    CCD                  = 1,
    AntiJitter           = 2,
    PredictionCorrection = 3,
  }

  /// <summary>
  /// Flags version of <see cref="EKCCFeature"/>.
  /// </summary>
  [Flags]
  public enum EKCCFeatures
  {
    None                 = 0,
    /// <summary>
    /// 1 &lt;&lt; 1 = 2, AntiJitter is 1 &lt;&lt; 2 = 4 and PredictionCorrection is 1 &lt;&lt; 3 =
    /// 8. Bit 0 stays unused because None is 0.
    /// </summary>
    CCD                  = 1 << (int)EKCCFeature.CCD,
    AntiJitter           = 1 << (int)EKCCFeature.AntiJitter,
    PredictionCorrection = 1 << (int)EKCCFeature.PredictionCorrection,
    /// <summary>
    /// -1 sets every bit, including bits no feature uses, so All also passes tests for flags added
    /// later.
    /// </summary>
    All                  = -1,
  }

  /// <summary>
  /// The type of the KCC collision shape (KCC does not support mesh shapes).
  /// </summary>
  public enum EKCCShape
  {
    None    = 0,
    Capsule = 1,
  }

  /// <summary>
  /// Query behavior for overlap results.
  /// </summary>
  public enum EKCCHitsOverlapQuery
  {
    Default = 0,
    /// <summary>
    /// <see cref="KCCHits"/> buffer will be reused if the query is called in the same <c>Stage</c>.
    /// </summary>
    Reuse   = 1,
    /// <summary>
    /// <see cref="KCCHits"/> buffer will always be reinitialized in subsequent calls.
    /// </summary>
    New     = 2,
  }

  /// <summary>
  /// Log type when the KCC exceeds maximum number of iterations.
  /// </summary>
  public enum EKCCLogType
  {
    Info    = 0,
    Warning = 1,
    Error   = 2,
  }

  public enum EKCCTrace
  {
    None      = 0,
    Stage     = 1,
    Processor = 2,
  }

  /// <summary>
  /// Behavior of KCC when <see cref="KCC.IsInFixedUpdate"/> is <b>false</b>.
  /// </summary>
  public enum EKCCAuthorityBehavior
  {
    PredictFixed_InterpolateRender = 0,
    PredictFixed_PredictRender     = 1,
  }

  /// <summary>
  /// Defines how interpolation will be performed.
  /// </summary>
  public enum EKCCInterpolationMode
  {
    Full      = 0,
    Transform = 1,
  }

  /// <summary>
  /// Used for net recording.
  /// </summary>
  public enum ERecorderType
  {
    None,
    Frame,
    EngineTime,
    MonitorTime,
    SimulationTick,
  }
}
