/*
 * Bundles one sample of movement, mouse and jump input into a value type.
 */
using UnityEngine;

public struct PlayerInputData
{
    public Vector3 MoveInput;
    public Vector2 MouseInput;
    public bool JumpInput;
}
