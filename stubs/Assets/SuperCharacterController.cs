// Stand-in for the SuperCharacterController asset's collision types that SuperCollision holds (no member is called).
using UnityEngine;

[System.Serializable]
public class CollisionSphere
{
}

public class SuperCollisionType : MonoBehaviour
{
}
