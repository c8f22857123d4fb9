// Stand-in for Unity's navmesh (Unity can't be had here): the level's walkable ground is flat, at height 0.
using System;

namespace UnityEngine.AI;

public struct NavMeshHit
{
    public Vector3 position { get; internal set; }
    public float distance { get; internal set; }
    public bool hit { get; internal set; }
}

public static class NavMesh
{
    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        float distance = Math.Abs(sourcePosition.y);
        hit = distance <= maxDistance
            ? new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z), distance = distance, hit = true }
            : default;
        return hit.hit;
    }
}
