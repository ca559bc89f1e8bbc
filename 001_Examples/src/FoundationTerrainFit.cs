using System;
using System.Globalization;
using UnityEngine;

public static class FoundationTerrainFit
{
    public const string FoundationModuleId = "construction.module.foundation.v1";
    // The slab sinks this deep below the lowest ground and stays level.
    public const float SlabSink = 0.10f;
    // Stay level only where the ground is nearly level; bigger spread is
    // terrain it cannot match at all.
    public const float MaxSpread = 0.30f;
    public const float SampleStep = 0.35f;
    public const float RimMargin = 0.12f;

    public static bool IsTerrainCollider(Collider collider)
    {
        return collider != null
               && MapManager.ProceduralView != null
               && collider.transform.parent == MapManager.ProceduralView.transform
               && collider.name.StartsWith("TerrainCollider_", StringComparison.Ordinal);
    }

    public static float SampleRadius(float sizeX, float sizeZ)
    {
        return Mathf.Sqrt(sizeX * sizeX + sizeZ * sizeZ) * 0.5f + RimMargin;
    }

    // Grid-sample the ground under the footprint and level it: one root
    // height that stands the slab at least at its deepest point. Fails
    // when the ground there is too uneven to sit it level.
    public static bool TryFit(Vector3 center, Vector3 up, float sampleRadius,
                              out Vector3 root, out float spread,
                              out string why, out string detail)
    {
        root = default(Vector3);
        why = "";
        detail = "";
        spread = float.PositiveInfinity;
        // Builds two axes perpendicular to up for the sampling grid. The helper axis is right
        // unless up is within about 25 degrees of it (|dot| ≥ 0.9), where the cross product would
        // shrink toward zero. The grid's turn about up does not matter because only a circle is
        // kept.
        Vector3 forward = Vector3.Cross(up,
            Mathf.Abs(Vector3.Dot(up, Vector3.right)) < 0.9f ? Vector3.right : Vector3.forward).normalized;
        Vector3 right = Vector3.Cross(forward, up).normalized;
        float minH = float.PositiveInfinity;
        float maxH = float.NegativeInfinity;
        bool haveCenter = false;
        Vector3 centerHit = default(Vector3);
        // n grid steps per half-axis, so the real step is at most SampleStep. For example, a 2 by
        // 2 slab gives radius 1.534, n = ceil(4.38) = 5, and step 0.307 on an 11 by 11 grid before
        // the circle cull.
        int n = Mathf.Max(1, Mathf.CeilToInt(sampleRadius / SampleStep));
        float step = sampleRadius / n;
        for (int i = -n; i <= n; i++)
        {
            for (int j = -n; j <= n; j++)
            {
                float x = i * step;
                float z = j * step;
                // Drops grid points outside the circle. The small epsilon keeps points that lie
                // exactly on the rim, such as i = n, j = 0. The centre point is never dropped.
                if (x * x + z * z > sampleRadius * sampleRadius + 0.0001f)
                {
                    continue;
                }
                // Rays start 20 units above the centre along up and run 40, so the ground must lie
                // within ±20 of the centre along up or the sample reports no_hit.
                Vector3 origin = center + forward * x + right * z + up * 20f;
                // A single failed sample aborts the whole fit. The first collider hit decides, so
                // a non-terrain object above the ground blocks the fit.
                if (!Physics.Raycast(origin, -up, out RaycastHit hit, 40f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                {
                    why = "no_hit";
                    return false;
                }
                if (!IsTerrainCollider(hit.collider))
                {
                    why = "not_terrain";
                    detail = "collider=" + hit.collider.name + ";parent="
                             + (hit.collider.transform.parent != null ? hit.collider.transform.parent.name : "-");
                    return false; // a boulder or a wall is in the way
                }
                // Signed height of the ground along up, relative to the centre. Negative means
                // below it.
                float h = Vector3.Dot(hit.point - center, up);
                minH = Mathf.Min(minH, h);
                maxH = Mathf.Max(maxH, h);
                // Keeps the ground point under the centre, which is the lateral anchor for root.
                if (i == 0 && j == 0)
                {
                    centerHit = hit.point;
                    haveCenter = true;
                }
            }
        }
        spread = maxH - minH;
        detail = "spread=" + spread.ToString("F2", CultureInfo.InvariantCulture);
        // Written negated, so a spread equal to MaxSpread fails, and so would a NaN spread.
        if (!(spread < MaxSpread))
        {
            why = "uneven";
            return false;
        }
        if (!haveCenter)
        {
            why = "no_center_hit";
            return false;
        }
        // Moves the centre hit down so its height along up becomes minH - SlabSink. For example, a
        // centre hit at 0.05 with minH -0.08 gives root at -0.18.
        root = centerHit - up * (Vector3.Dot(centerHit - center, up) - minH + SlabSink);
        return true;
    }

    public static float MaxRectangleSpread(float thickness)
    {
        // Thickness minus both face margins plus the allowed gap. For example, thickness 0.4 gives
        // 0.4 - 0.12 + 0.7 = 0.98.
        return thickness - RectangleFaceMargin + MaximumSupportGap - RectangleFaceMargin;
    }

    public const float RectangleFaceMargin = 0.06f;
    public const float RectangleRimMargin = 0.05f;
    public const float MaximumSupportGap = 0.7f;
    public const float MinimumContactFraction = 0.30f;

    public static bool TryFitRectangle(Vector3 center, Vector3 up, Vector3 axisX,
        Vector3 axisZ, float sizeX, float sizeZ, float thickness, out Vector3 root,
        out float spread, out string why, out string detail)
    {
        root = default(Vector3);
        why = "";
        detail = "";
        spread = float.PositiveInfinity;
        // Half-extents grow by the rim margin so the outer samples land just past the slab's
        // edges.
        float halfX = sizeX * 0.5f + RectangleRimMargin;
        float halfZ = sizeZ * 0.5f + RectangleRimMargin;
        // Samples are spaced halfX / nx apart, so the outer ones fall exactly on the enlarged
        // edge. There is no circle cull here. For example, sizeX 2 gives halfX 1.05, nx 3 and
        // spacing 0.35.
        int nx = Mathf.Max(1, Mathf.CeilToInt(halfX / SampleStep));
        int nz = Mathf.Max(1, Mathf.CeilToInt(halfZ / SampleStep));
        // Sized to hold every grid point, so count fills it exactly when the loops finish.
        float[] heights = new float[(2 * nx + 1) * (2 * nz + 1)];
        float minH = float.PositiveInfinity;
        float maxH = float.NegativeInfinity;
        int count = 0;
        for (int i = -nx; i <= nx; i++)
        {
            for (int j = -nz; j <= nz; j++)
            {
                Vector3 origin = center + axisX * (halfX * i / nx) + axisZ * (halfZ * j / nz) + up * 20f;
                if (!Physics.Raycast(origin, -up, out RaycastHit hit, 40f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                {
                    why = "no_hit";
                    return false;
                }
                if (!IsTerrainCollider(hit.collider))
                {
                    why = "not_terrain";
                    detail = "collider=" + hit.collider.name + ";parent="
                                         + (hit.collider.transform.parent != null ? hit.collider.transform.parent.name : "-");
                    return false;
                }
                float height = Vector3.Dot(hit.point - center, up);
                heights[count++] = height;
                minH = Mathf.Min(minH, height);
                maxH = Mathf.Max(maxH, height);
            }
        }
        spread = maxH - minH;
        // The top face sits a face margin above the highest ground, and the bottom lies one
        // thickness below that.
        float surface = maxH + RectangleFaceMargin;
        float bottom = surface - thickness;
        int support = 0;
        foreach (float height in heights)
        {
            // A sample supports the slab when the ground reaches at least a face margin above the
            // bottom. For example, maxH 0.2 with thickness 0.4 gives surface 0.26, bottom -0.14
            // and threshold -0.08.
            if (height >= bottom + RectangleFaceMargin) support++;
        }
        // The fraction is taken over all grid points, rim samples included.
        float contact = (float)support / heights.Length;
        detail = "spread=" + spread.ToString("F2", CultureInfo.InvariantCulture)
                 + ";contact=" + contact.ToString("F2", CultureInfo.InvariantCulture);
        // Spread is checked before contact, but detail already carries both values for either
        // failure.
        if (!(spread < MaxRectangleSpread(thickness)))
        {
            why = "uneven";
            return false;
        }
        if (!(contact >= MinimumContactFraction))
        {
            why = "no_contact";
            return false;
        }
        // Root stays laterally at the centre, lowered or raised to the slab's bottom, and is not
        // snapped to a hit point.
        root = center + up * bottom;
        return true;
    }

    // Samples the ground heights under a placed slab, skipping buildings
    // and characters.
    public static bool TrySampleFixedSlab(Vector3 root, Vector3 up, Vector3 axisX,
        Vector3 axisZ, float sizeX, float sizeZ, Transform ignore,
        out double[] heights, out string why, out string detail)
    {
        why = "";
        detail = "";
        heights = null;
        // Insets the footprint by 0.02 so samples stay just inside the placed slab's edges. The
        // minimum is 0.01 for tiny sizes.
        float halfX = Mathf.Max(0.01f, sizeX * 0.5f - 0.02f);
        float halfZ = Mathf.Max(0.01f, sizeZ * 0.5f - 0.02f);
        int nx = Mathf.Max(1, Mathf.CeilToInt(halfX / SampleStep));
        int nz = Mathf.Max(1, Mathf.CeilToInt(halfZ / SampleStep));
        double[] samples = new double[(2 * nx + 1) * (2 * nz + 1)];
        int count = 0;
        for (int i = -nx; i <= nx; i++)
        {
            for (int j = -nz; j <= nz; j++)
            {
                Vector3 origin = root + axisX * (halfX * i / nx) + axisZ * (halfZ * j / nz) + up * 20f;
                // RaycastAll does not order its hits, so the nearest one is chosen by distance
                // after skipping buildings, characters and anything under ignore.
                RaycastHit[] hits = Physics.RaycastAll(origin, -up, 40f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                RaycastHit? best = null;
                foreach (RaycastHit hit in hits)
                {
                    if (IsBuildingOrCharacter(hit.collider, ignore))
                    {
                        continue;
                    }
                    if (!best.HasValue || hit.distance < best.Value.distance) best = hit;
                }
                if (!best.HasValue)
                {
                    why = "no_hit";
                    return false;
                }
                // The nearest remaining hit must be terrain. Any other scenery aborts the
                // sampling.
                if (!IsTerrainCollider(best.Value.collider))
                {
                    why = "not_terrain";
                    detail = "collider=" + best.Value.collider.name + ";parent="
                                         + (best.Value.collider.transform.parent != null ? best.Value.collider.transform.parent.name : "-");
                    return false;
                }
                // Heights are measured along up from root. Because i is the outer loop, a sample's
                // index is (i + nx) * (2nz + 1) + (j + nz).
                samples[count++] = Vector3.Dot(best.Value.point - root, up);
            }
        }
        // Heights is only set on success and stays null on any failure.
        heights = samples;
        return true;
    }

    public static bool OverlapsBuilding(Vector3 root, Vector3 up, Quaternion rotation,
        float sizeX, float sizeY, float sizeZ, out string blocker)
    {
        blocker = "";
        // The box is shrunk by 0.02 per half-extent, with a floor of 0.001, so it does not catch
        // colliders that only touch its faces.
        Vector3 half = new Vector3(Mathf.Max(0.001f, sizeX * 0.5f - 0.02f),
            Mathf.Max(0.001f, sizeY * 0.5f - 0.02f),
            Mathf.Max(0.001f, sizeZ * 0.5f - 0.02f));
        // The box is centred half a height above root, so it spans from root upward. Trigger
        // colliders are included.
        foreach (Collider collider in Physics.OverlapBox(root + up * (sizeY * 0.5f), half, rotation, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide))
        {
            GoapBuildingTarget existing = collider.GetComponentInParent<GoapBuildingTarget>();
            if (existing == null)
            {
                continue;
            }
            // Reports the first overlapping collider that has a GoapBuildingTarget in its parent
            // chain, as "WorksiteId:Id".
            blocker = existing.WorksiteId + ":" + existing.Id;
            return true;
        }
        return false;
    }

    static bool IsBuildingOrCharacter(Collider collider, Transform ignore)
    {
        // Null colliders, CharacterControllers and anything under ignore are treated as skippable,
        // just like buildings.
        if (collider == null || collider is CharacterController
            || (ignore != null && collider.transform.IsChildOf(ignore)))
        {
            return true;
        }
        return collider.GetComponentInParent<GoapBuildingTarget>() != null;
    }
}

public class NpcTarget : MonoBehaviour
{
    public string Id;
    public bool IsPlayer;
    public CapsuleCollider Capsule;

    // Every NPC and player carries this layer; it collides with no other layer.
    public const int Layer = 8;
    public const float Radius = 0.45f;
    public const float Height = 2f;

    /// <summary>
    /// Static, so layer isolation runs once, on the first Attach call.
    /// </summary>
    static bool layerIsolated;

    public static NpcTarget Attach(Transform root, string id, bool isPlayer = false)
    {
        if (!layerIsolated)
        {
            // Disables collisions between Layer and all 32 layers, itself included, so the
            // capsules only take part in queries.
            for (int layer = 0; layer < 32; layer++) Physics.IgnoreLayerCollision(Layer, layer, true);
            layerIsolated = true;
        }
        // The capsule lives on its own child, so the root keeps its layer.
        GameObject target = new GameObject("NpcClickTarget") { layer = Layer };
        target.transform.SetParent(root, false);
        CapsuleCollider capsule = target.AddComponent<CapsuleCollider>();
        capsule.isTrigger = true;
        capsule.radius = Radius;
        capsule.height = Height;
        // A non-player capsule is lifted so it spans 0 to 2 above the root, while a player capsule
        // is centred on it.
        capsule.center = isPlayer ? Vector3.zero : new Vector3(0f, Height * 0.5f, 0f);
        // The component goes on the root, not the child. Calling Attach again on the same root
        // adds another child and another component.
        NpcTarget npc = root.gameObject.AddComponent<NpcTarget>();
        npc.Id = id;
        npc.IsPlayer = isPlayer;
        npc.Capsule = capsule;
        return npc;
    }

    // Box shape in the target's space, for drawing the highlight.
    public void Box(out Matrix4x4 toWorld, out Bounds local)
    {
        // Uses the capsule child's matrix so the box follows its offset, and falls back to the
        // root when Capsule is null.
        toWorld = Capsule != null ? Capsule.transform.localToWorldMatrix : transform.localToWorldMatrix;
        // The box is 0.9 by 2 by 0.9, enclosing the capsule. The fallback centre (0, 1, 0) matches
        // the non-player capsule offset.
        local = new Bounds(Capsule != null ? Capsule.center : Vector3.up,
            new Vector3(Radius * 2f, Height, Radius * 2f));
    }

    public string DisplayName
    {
        get
        {
            string name;
            // The lookup is chosen by IsPlayer. A failed lookup or an empty name gives the
            // localised "unknown".
            return (IsPlayer
                    ? NetEntityUpdateHandler.TryGetPlayerName(Id, out name)
                    : NetEntityUpdateHandler.TryGetNpcName(Id, out name))
                   && !string.IsNullOrEmpty(name)
                ? name
                : Localization.Ui("unknown");
        }
    }
}
