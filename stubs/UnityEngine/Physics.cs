// Stand-in for UnityEngine's physics types: colliders hold their shape data; nothing is simulated or hit.
using System;

namespace UnityEngine
{
    [Flags] public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8 }

    public enum QueryTriggerInteraction { Ignore = 1 }

    public struct LayerMask
    {
        public int value;
        public static implicit operator LayerMask(int mask) => new() { value = mask };
    }

    public class Collider : Component { }

    public sealed class Rigidbody : Component { }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
    }

    public static class Physics
    {
        public static void BakeMesh(int meshID, bool convex, MeshColliderCookingOptions cookingOptions) { }
    }
}
