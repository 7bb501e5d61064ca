// FwdDirection.cs

using UnityEngine;

/// <summary>
/// Six axis choices, the three positive axes then their negatives, valued 0 to 5.
/// </summary>
public enum FwdDirection {
    X_AXIS,
    Y_AXIS,
    Z_AXIS,
    MINUS_X_AXIS,
    MINUS_Y_AXIS,
    MINUS_Z_AXIS,
}
