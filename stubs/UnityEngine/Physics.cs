// Stand-in for UnityEngine's physics types: colliders hold their shape data (their bounds are the shape's box
// in world space); nothing is simulated. Ray and box queries are answered from the enabled colliders of the
// scenes (box, sphere, capsule, mesh triangles) through each collider's transform, as the engine answers them:
// a sphere's radius grows with the largest scale, a capsule's with the larger scale across its axis; a ray
// that starts inside a box, sphere or capsule does not hit it, and meshes are hit on the front of their
// triangles (Cross(b - a, c - a) points out) only. Triggers are hit unless the query ignores them (the
// engine's default for QueryTriggerInteraction.UseGlobal).
using System;
using System.Collections.Generic;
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
        // The colliders of objects in the loaded scenes, which the queries search; destroyed ones are dropped there.
        internal static readonly List<Collider> Live = new();
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual Bounds LocalBounds => default;
        int placedAt = -1;
        Bounds placedLocal, placedBox;
        // The local box placed by toWorld, the collider's placement; kept while no transform moves and the box stays.
        internal Bounds Placed(Bounds local, Matrix4x4 toWorld)
        {
            if (placedAt != Transform.Moves || placedLocal.center != local.center || placedLocal.extents != local.extents)
            {
                placedAt = Transform.Moves; placedLocal = local; placedBox = local.TransformedBy(toWorld);
            }
            return placedBox;
        }
        public Bounds bounds
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy) return default;
                return LocalBounds.TransformedBy(transform.localToWorldMatrix);
            }
        }
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy || ray.direction == Vector3.zero) return false;
            return Physics.Hit(this, transform.localToWorldMatrix, ray.origin, ray.direction, maxDistance, out hitInfo);
        }
        // Where a ray (unit direction) first enters the shape placed by toWorld, and the outward normal there; a shape
        // whose box the ray does not reach within maxDistance is passed by.
        internal virtual bool Enter(Matrix4x4 toWorld, Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0; normal = default;
            return false;
        }
        // Whether the shape placed by toWorld touches a box given in its own frame: local(p) maps a world point
        // into the frame where the box spans -half..half.
        internal virtual bool Touches(Matrix4x4 toWorld, Func<Vector3, Vector3> local, Vector3 half) => false;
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
        internal override bool Enter(Matrix4x4 toWorld, Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            Bounds box = LocalBounds;
            normal = default;
            if (!Physics.Reaches(Placed(box, toWorld), origin, direction, maxDistance)) { distance = 0; return false; }
            Matrix4x4 toLocal = toWorld.inverse;
            // The box is entered in front of the origin: a ray starting inside misses it.
            if (!Physics.Slab(toLocal.MultiplyPoint3x4(origin), toLocal.MultiplyVector(direction), box.min, box.max, out distance, out _, out Vector3 face) || distance < 0) return false;
            normal = Physics.NormalToWorld(toLocal, face);
            return true;
        }
        internal override bool Touches(Matrix4x4 toWorld, Func<Vector3, Vector3> local, Vector3 half) => Physics.BoxTouchesBox(half, LocalBounds, toWorld, local);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new(center, Vector3.one * radius * 2);
        float WorldRadius(Matrix4x4 toWorld) => radius * Math.Max(Physics.Column(toWorld, 0).magnitude, Math.Max(Physics.Column(toWorld, 1).magnitude, Physics.Column(toWorld, 2).magnitude));
        internal override bool Enter(Matrix4x4 toWorld, Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            Vector3 c = toWorld.MultiplyPoint3x4(center);
            return Physics.EnterCapsule(origin, direction, c, c, WorldRadius(toWorld), out distance, out normal);
        }
        internal override bool Touches(Matrix4x4 toWorld, Func<Vector3, Vector3> local, Vector3 half)
        {
            Vector3 c = local(toWorld.MultiplyPoint3x4(center));
            return Physics.SqrDistanceToBox(c, half) <= WorldRadius(toWorld) * WorldRadius(toWorld);
        }
    }

    public class CharacterController : Collider { }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; }
        internal override Bounds LocalBounds => sharedMesh == null ? default : sharedMesh.bounds;
        internal override bool Enter(Matrix4x4 toWorld, Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity; normal = default;
            Mesh mesh = sharedMesh;
            if (mesh == null || !Physics.Reaches(Placed(mesh.bounds, toWorld), origin, direction, maxDistance)) return false;
            Matrix4x4 toLocal = toWorld.inverse;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(direction);
            // The local direction keeps the world's ray parameter, so a local distance is the world distance.
            Vector3[] v = mesh.VertexArray;
            Vector3 face = default;
            foreach (int[] t in mesh.SubMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]], n = Vector3.Cross(b - a, c - a);
                    float facing = Vector3.Dot(n, d);
                    if (facing >= 0) continue;
                    float hit = Vector3.Dot(n, a - o) / facing;
                    if (hit < 0 || hit >= distance) continue;
                    Vector3 p = o + d * hit;
                    if (Vector3.Dot(Vector3.Cross(b - a, p - a), n) < 0 || Vector3.Dot(Vector3.Cross(c - b, p - b), n) < 0 || Vector3.Dot(Vector3.Cross(a - c, p - c), n) < 0) continue;
                    distance = hit; face = n;
                }
            if (float.IsPositiveInfinity(distance)) return false;
            normal = Physics.NormalToWorld(toLocal, face);
            return true;
        }
        internal override bool Touches(Matrix4x4 toWorld, Func<Vector3, Vector3> local, Vector3 half)
        {
            Mesh mesh = sharedMesh;
            if (mesh == null) return false;
            if (!Physics.BoxTouchesBox(half, mesh.bounds, toWorld, local)) return false;
            Vector3[] v = mesh.VertexArray.Select(p => local(toWorld.MultiplyPoint3x4(p))).ToArray();
            foreach (int[] t in mesh.SubMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                    if (Math.Min(a.x, Math.Min(b.x, c.x)) > half.x || Math.Max(a.x, Math.Max(b.x, c.x)) < -half.x
                        || Math.Min(a.y, Math.Min(b.y, c.y)) > half.y || Math.Max(a.y, Math.Max(b.y, c.y)) < -half.y
                        || Math.Min(a.z, Math.Min(b.z, c.z)) > half.z || Math.Max(a.z, Math.Max(b.z, c.z)) < -half.z) continue;
                    if (Physics.BoxTouchesHull(half, new[] { a, b, c }, new[] { b - a, c - b, a - c })) return true;
                }
            return false;
        }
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
        // The segment between the centres of the end spheres and the radius, in world space.
        void Segment(Matrix4x4 toWorld, out Vector3 p0, out Vector3 p1, out float r)
        {
            Vector3 axis = Physics.Column(toWorld, direction);
            float length = axis.magnitude;
            r = radius * Math.Max(Physics.Column(toWorld, (direction + 1) % 3).magnitude, Physics.Column(toWorld, (direction + 2) % 3).magnitude);
            Vector3 c = toWorld.MultiplyPoint3x4(center), along = length > 0 ? axis / length * Math.Max(0f, height * length * 0.5f - r) : Vector3.zero;
            p0 = c - along; p1 = c + along;
        }
        internal override bool Enter(Matrix4x4 toWorld, Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            Segment(toWorld, out Vector3 p0, out Vector3 p1, out float r);
            return Physics.EnterCapsule(origin, direction, p0, p1, r, out distance, out normal);
        }
        // The distance from the segment to the box is convex along the segment; its least value is searched.
        internal override bool Touches(Matrix4x4 toWorld, Func<Vector3, Vector3> local, Vector3 half)
        {
            Segment(toWorld, out Vector3 p0, out Vector3 p1, out float r);
            Vector3 a = local(p0), b = local(p1);
            float lo = 0, hi = 1;
            for (int i = 0; i < 80 && hi - lo > 1e-7f; i++)
            {
                float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (Physics.SqrDistanceToBox(a + (b - a) * m1, half) <= Physics.SqrDistanceToBox(a + (b - a) * m2, half)) hi = m2; else lo = m1;
            }
            return Physics.SqrDistanceToBox(a + (b - a) * ((lo + hi) / 2), half) <= r * r;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public static void BakeMesh(int meshID, bool convex, MeshColliderCookingOptions cookingOptions) { }
        public static void SyncTransforms() { }
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Hits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        // The nearest hits that fit into results.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, count);
            return count;
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Quaternion toBox = Quaternion.Inverse(orientation);
            Vector3 Local(Vector3 p) => toBox * (p - center);
            return Candidates(layerMask, queryTriggerInteraction).Where(c => c.collider.Touches(c.toWorld, Local, halfExtents)).Select(c => c.collider).ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] found = OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction);
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }

        // The enabled colliders of active objects in the layers of the mask, each with its object's placement.
        static IEnumerable<(Collider collider, Matrix4x4 toWorld)> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            if (placedAt != Transform.Moves) { placed.Clear(); placedAt = Transform.Moves; }
            Collider.Live.RemoveAll(c => c.destroyed);
            foreach (Collider collider in Collider.Live.ToArray())
            {
                GameObject g = collider.gameObject;
                if ((layerMask & (1 << g.layer)) == 0 || !collider.enabled || (collider.isTrigger && triggers == QueryTriggerInteraction.Ignore) || !g.activeInHierarchy) continue;
                yield return (collider, ToWorld(g.transform));
            }
        }

        // The placements worked out since the last move of a transform.
        static readonly Dictionary<Transform, Matrix4x4> placed = new();
        static int placedAt = -1;

        // A transform's localToWorldMatrix, its parents' taken from (and kept in) placed.
        static Matrix4x4 ToWorld(Transform t)
        {
            if (placed.TryGetValue(t, out Matrix4x4 m)) return m;
            m = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale);
            if (t.parent is not null) m = ToWorld(t.parent) * m;
            return placed[t] = m;
        }

        // Whether the ray meets the world box within maxDistance.
        internal static bool Reaches(Bounds box, Vector3 origin, Vector3 direction, float maxDistance) =>
            Slab(origin, direction, box.min, box.max, out float near, out float far, out _) && far >= 0 && near <= maxDistance;

        // One hit per collider the ray enters within maxDistance, nearest first.
        static RaycastHit[] Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            direction = direction.normalized;
            if (direction == Vector3.zero) return Array.Empty<RaycastHit>();
            var hits = new List<RaycastHit>();
            foreach ((Collider collider, Matrix4x4 toWorld) in Candidates(layerMask, triggers))
                if (Hit(collider, toWorld, origin, direction, maxDistance, out RaycastHit hit)) hits.Add(hit);
            return hits.OrderBy(h => h.distance).ToArray();
        }

        internal static bool Hit(Collider collider, Matrix4x4 toWorld, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!collider.Enter(toWorld, origin, direction, maxDistance, out float distance, out Vector3 normal) || distance > maxDistance) return false;
            hit = new RaycastHit { point = origin + direction * distance, normal = normal, distance = distance, collider = collider };
            return true;
        }

        static float At(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        internal static Vector3 Column(Matrix4x4 m, int i) => new(m[0, i], m[1, i], m[2, i]);
        // A local normal carried into world space (by the transpose of the world-to-local matrix).
        internal static Vector3 NormalToWorld(Matrix4x4 toLocal, Vector3 n) =>
            new Vector3(toLocal.m00 * n.x + toLocal.m10 * n.y + toLocal.m20 * n.z, toLocal.m01 * n.x + toLocal.m11 * n.y + toLocal.m21 * n.z,
                toLocal.m02 * n.x + toLocal.m12 * n.y + toLocal.m22 * n.z).normalized;

        // Where the line o + t d enters (near) and leaves (far) the box lo..hi, and the outward normal of the face it
        // enters through; false when the line passes the box by.
        internal static bool Slab(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, out float near, out float far, out Vector3 face)
        {
            near = float.NegativeInfinity; far = float.PositiveInfinity; face = default;
            for (int i = 0; i < 3; i++)
            {
                float oi = At(o, i), di = At(d, i), l = At(lo, i), h = At(hi, i);
                if (di == 0) { if (oi < l || oi > h) return false; continue; }
                float t1 = (l - oi) / di, t2 = (h - oi) / di;
                if (Math.Min(t1, t2) > near)
                {
                    near = Math.Min(t1, t2);
                    face = i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
                    if (di > 0) face = -face;
                }
                far = Math.Min(far, Math.Max(t1, t2));
            }
            return near <= far;
        }

        // Where a ray (unit direction) from outside first enters the capsule around the segment p0..p1 (a sphere
        // when they coincide): the nearest entry into its cylinder's side or either end sphere.
        internal static bool EnterCapsule(Vector3 o, Vector3 d, Vector3 p0, Vector3 p1, float r, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity; normal = default;
            Vector3 axis = p1 - p0;
            float length = axis.magnitude;
            Vector3 u = length > 0 ? axis / length : Vector3.zero;
            float along = Mathf.Clamp(Vector3.Dot(o - p0, u), 0, length);
            if ((o - (p0 + u * along)).sqrMagnitude < r * r) return false;
            foreach (Vector3 c in new[] { p0, p1 })
            {
                Vector3 m = o - c;
                float b = Vector3.Dot(m, d), disc = b * b - (Vector3.Dot(m, m) - r * r);
                if (disc < 0) continue;
                float t = -b - (float)Math.Sqrt(disc);
                if (t >= 0 && t < distance) { distance = t; normal = (o + d * t - c) / r; }
            }
            if (length > 0)
            {
                Vector3 m = o - p0, mp = m - u * Vector3.Dot(m, u), dp = d - u * Vector3.Dot(d, u);
                float a = Vector3.Dot(dp, dp), b = Vector3.Dot(mp, dp), disc = b * b - a * (Vector3.Dot(mp, mp) - r * r);
                if (a > 0 && disc >= 0)
                {
                    float t = (-b - (float)Math.Sqrt(disc)) / a, s = Vector3.Dot(m + d * t, u);
                    if (t >= 0 && t < distance && s >= 0 && s <= length) { distance = t; normal = (mp + dp * t) / r; }
                }
            }
            return !float.IsPositiveInfinity(distance);
        }

        internal static float SqrDistanceToBox(Vector3 p, Vector3 half) => new Bounds(Vector3.zero, half * 2).SqrDistance(p);

        // Whether the box -half..half touches the local box placed by toWorld (local maps world points into its frame).
        internal static bool BoxTouchesBox(Vector3 half, Bounds box, Matrix4x4 toWorld, Func<Vector3, Vector3> local)
        {
            Vector3 origin = local(Vector3.zero);
            Vector3[] corners = Enumerable.Range(0, 8).Select(i => local(toWorld.MultiplyPoint3x4(box.Corner(i)))).ToArray();
            Vector3[] edges = { local(Column(toWorld, 0)) - origin, local(Column(toWorld, 1)) - origin, local(Column(toWorld, 2)) - origin };
            return BoxTouchesHull(half, corners, edges);
        }

        // Separating-axis test of the box -half..half against the convex hull of points whose edges run along edges
        // (a triangle, or a box's eight corners): the box's axes, the hull's faces and their crossings.
        internal static bool BoxTouchesHull(Vector3 half, Vector3[] points, Vector3[] edges)
        {
            var axes = new List<Vector3> { Vector3.right, Vector3.up, Vector3.forward };
            for (int i = 0; i < edges.Length; i++)
            {
                for (int j = i + 1; j < edges.Length; j++) axes.Add(Vector3.Cross(edges[i], edges[j]));
                axes.Add(Vector3.Cross(Vector3.right, edges[i])); axes.Add(Vector3.Cross(Vector3.up, edges[i])); axes.Add(Vector3.Cross(Vector3.forward, edges[i]));
            }
            foreach (Vector3 axis in axes)
            {
                float reach = half.x * Math.Abs(axis.x) + half.y * Math.Abs(axis.y) + half.z * Math.Abs(axis.z);
                float lo = float.PositiveInfinity, hi = float.NegativeInfinity;
                foreach (Vector3 p in points) { float x = Vector3.Dot(p, axis); lo = Math.Min(lo, x); hi = Math.Max(hi, x); }
                if (lo > reach || hi < -reach) return false;
            }
            return true;
        }
    }
}
