// Stand-in for UnityEngine's physics types: colliders hold their shape data (their bounds are the shape's box
// in world space); nothing is simulated, and no ray or overlap query hits anything.
using System;
using System.Linq;

namespace UnityEngine
{
    [Flags] public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8 }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider == null ? null : collider.transform;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator LayerMask(int mask) => new() { value = mask };
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual Bounds LocalBounds => default;
        public Bounds bounds
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy) return default;
                return LocalBounds.TransformedBy(transform.localToWorldMatrix);
            }
        }
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
    }

    public class Joint : Component { }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new(center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new(center, Vector3.one * radius * 2);
    }

    public class CharacterController : Collider { }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; }
        internal override Bounds LocalBounds => sharedMesh == null ? default : sharedMesh.bounds;
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds
        {
            get
            {
                float d = radius * 2, h = Math.Max(height, d);
                return new(center, direction == 0 ? new Vector3(h, d, d) : direction == 1 ? new Vector3(d, h, d) : new Vector3(d, d, h));
            }
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public static void BakeMesh(int meshID, bool convex, MeshColliderCookingOptions cookingOptions) { }
        public static void SyncTransforms() { }
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) { hitInfo = default; return false; }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) { hitInfo = default; return false; }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Array.Empty<RaycastHit>();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Array.Empty<RaycastHit>();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Array.Empty<Collider>();
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;
    }
}
