/*
 * Groups one collision record: the collisionSphere and superCollisionType fields plus the hit
 * gameObject, point and normal.
 */
using Fusion;
using System.Runtime.CompilerServices;
using UnityEngine;

public unsafe struct SuperCollision
{
    public CollisionSphere collisionSphere;
    public SuperCollisionType superCollisionType;

    public GameObject gameObject;
    public Vector3    point;
    public Vector3    normal;
}
