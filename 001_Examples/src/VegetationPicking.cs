/*
 * Finds the nearest vegetation instance along a ray, limited to a small margin past a physics
 * obstruction. TryPick first accepts the instance behind the obstruction's collider if it has
 * rendered bounds, then queries icosphere cells around the ray's midpoint and scans each layer's
 * instances. A broad phase discards candidates by placed radius against the current best distance,
 * and survivors are tested exactly by moving the ray into the bounds' local space. Each closer hit
 * shrinks the limit, and the counts of candidates and exact tests are kept for the most recent
 * call.
 */
using System.Collections.Generic;
using forever.Terrain;
using forever.Terrain.Unity;
using UnityEngine;

public static class VegetationPicking
{
    /// <summary>
    /// Counts from the most recent TryPick, zero after an early return.
    /// </summary>
    public static int LastCandidateChecks { get; private set; }
    public static int LastExactChecks { get; private set; }
    /// <summary>
    /// Reused by every call and cleared before each query.
    /// </summary>
    private static readonly List<ChunkKey> cells = new List<ChunkKey>();
    private static readonly VegetationLayer[] layers = { VegetationLayer.Trees, VegetationLayer.Bushes, VegetationLayer.Rocks, VegetationLayer.Details };
    private static readonly Unity.Profiling.ProfilerMarker CellQueryMarker = new Unity.Profiling.ProfilerMarker("VegetationPicking.CellQuery");
    private static readonly Unity.Profiling.ProfilerMarker GetCellMarker = new Unity.Profiling.ProfilerMarker("VegetationPicking.GetCell");
    private static readonly Unity.Profiling.ProfilerMarker CandidateScanMarker = new Unity.Profiling.ProfilerMarker("VegetationPicking.CandidateScan");
    private static readonly Unity.Profiling.ProfilerMarker RenderedBoundsMarker = new Unity.Profiling.ProfilerMarker("VegetationPicking.RenderedBounds");
    private static readonly Unity.Profiling.ProfilerMarker RayBoundsMarker = new Unity.Profiling.ProfilerMarker("VegetationPicking.RayBounds");

    public static bool TryRenderedBounds(string id, in VegetationInstance instance, out Bounds bounds, out Matrix4x4 placement)
    {
        // Outputs are reset so a false result always carries defaults.
        bounds = default; placement = default;
        var renderer = MapManager.ProceduralView?.VegetationView;
        // The id must parse into a cell and a layer before the renderer is asked for bounds.
        return renderer != null && VegetationId.TryParse(id, out ChunkKey cell, out VegetationLayer layer, out _) &&
            renderer.TryGetRenderedBounds(cell, layer, instance, out bounds, out placement);
    }

    public static bool TryPick(Ray ray, RaycastHit obstruction,
        out string id, out string speciesId, out VegetationInstance picked)
    {
        LastCandidateChecks = 0; LastExactChecks = 0;
        id = null; speciesId = null; picked = default;
        var view = MapManager.ProceduralView;
        if (view?.Vegetation == null || MapManager.Terrain == null) return false;

        // Search limit: a vegetation hit up to 0.03 beyond the obstruction still counts.
        float best = obstruction.distance + 0.03f;
        // A collider that belongs to vegetation preselects that instance but leaves best
        // unchanged, so a closer scanned candidate still replaces it.
        if (view.Colliders != null && view.Colliders.TryGetVegetation(obstruction.collider, out var exact) &&
            view.Vegetation.TryGetInstance(exact.Cell, exact.Layer, exact.Index, out var found) &&
            view.VegetationView != null &&
            view.VegetationView.TryGetRenderedBounds(exact.Cell, exact.Layer, found, out _, out _))
        { id = exact.Id; picked = found; speciesId = view.Vegetation.Catalog[(int)found.Species].Id; }

        var midpoint = ray.GetPoint(best * 0.5f);
        cells.Clear();
        using (CellQueryMarker.Auto())
            IcoSphere.Query(FloatingOrigin.ToWorld(midpoint).Normalized(), (best * 0.5 + 8.0) / MapManager.Terrain.Radius, view.Vegetation.CellDepth, cells);
        var camera = view.VegetationView;
        // Ray in double precision; uploaded positions minus the floating-origin offset are
        // compared against it in the same space.
        var origin = new Vec3d(ray.origin.x, ray.origin.y, ray.origin.z);
        var direction = new Vec3d(ray.direction.x, ray.direction.y, ray.direction.z);
        var originOffset = FloatingOrigin.Offset;
        int candidateChecks = 0, exactChecks = 0;
        using (CandidateScanMarker.Auto()) foreach (var cell in cells) foreach (var layer in layers)
        {
            VegetationInstance[] instances;
            using (GetCellMarker.Auto())
                instances = view.Vegetation.GetCell(cell, layer);
            var snapshot = camera?.UploadedSnapshot(cell, layer);
            // Layers of a cell with no uploaded snapshot are skipped entirely.
            if (snapshot == null) continue;
            float maximumSink = VegetationRenderer.MaximumSink(layer);
            foreach (var candidate in instances)
            {
                var source = candidate;
                var template = view.Vegetation.Catalog[(int)source.Species];
                // Detail-layer species need Pickable. Every other layer is always considered.
                if (template.Layer == VegetationLayer.Details && !template.Pickable) continue;
                // Counts candidates that passed the pickable filter, whether or not they reach the
                // exact test.
                candidateChecks++;
                VegetationInstance uploaded = default;
                Bounds baseBounds = default;
                bool hasBounds;
                // Testing needs both the uploaded copy of the instance and local bounds for its
                // species and variant.
                using (RenderedBoundsMarker.Auto()) hasBounds = snapshot.TryGetUploaded(cell, layer, source, out uploaded) &&
                    camera.TryGetLocalBounds(uploaded.Species, uploaded.Variant, out baseBounds);
                if (!hasBounds) continue;
                double broad = VegetationPickBroadPhase.PlacedRadius(uploaded.Scale, maximumSink,
                    baseBounds.center.magnitude, baseBounds.extents.magnitude);
                // Because best shrinks with each hit, later candidates are skipped more often.
                if (VegetationPickBroadPhase.CanSkip(origin, direction, uploaded.Position - originOffset,
                    uploaded.Scale, broad, best)) continue;

                exactChecks++;
                using (RayBoundsMarker.Auto())
                {
                    var placement = camera.RenderedPlacement(layer, uploaded);
                    var inverse = placement.inverse;
                    // The inverse placement carries the ray into local space, so the bounds test
                    // accounts for rotation and scale.
                    var localRay = new Ray(inverse.MultiplyPoint3x4(ray.origin), inverse.MultiplyVector(ray.direction));
                    if (!baseBounds.IntersectRay(localRay, out float localDistance)) continue;
                    Vector3 worldHit = placement.MultiplyPoint3x4(localRay.GetPoint(localDistance));
                    // Unity normalizes Ray directions, so this projection is a distance in world
                    // units along the ray.
                    float worldDistance = Vector3.Dot(worldHit - ray.origin, ray.direction);
                    // Hits behind the origin or not strictly closer than best are rejected, so the
                    // first instance found wins a tie.
                    if (worldDistance < 0 || worldDistance >= best) continue;
                    best = worldDistance; picked = source; id = VegetationId.Format(cell, layer, source.Index); speciesId = template.Id;
                }
            }
        }
        LastCandidateChecks = candidateChecks; LastExactChecks = exactChecks;
        // True when either the preselected collider or the scan produced an instance.
        return id != null;
    }
}
