/*
 * Each Update selects patches at most once every RefreshInterval seconds. Select walks the 20
 * icosahedron faces and recurses down the quadtree, splitting a patch while its estimated distance
 * to the camera is under LodFactor edge lengths. Each patch it keeps is stored with that distance.
 * UpdateShown then builds the shown set from the new selection and the patches shown before,
 * asking LodCoverage which old patches may be released. Every frame, selected and shown keys are
 * required from the shared TerrainChunkSet with their distance as priority, the set loads within
 * the time budget, and visibility is applied again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace forever.Terrain.Unity
{
    // Renders the planet as distance-selected patches of an icosphere quadtree.
    // A previously shown patch stays visible until the selected patches covering
    // it are loaded, and a patch is not drawn while a shown ancestor covers it.
    public sealed class TerrainLodRenderer : IDisposable
    {
        private readonly PlanetTerrain terrain;
        private readonly TerrainChunkSet chunks;
        private readonly int maxDepth;
        /// <summary>
        /// Bound once to chunks.IsLoaded, so each coverage rebuild reuses this one delegate instead
        /// of converting the method group again.
        /// </summary>
        private readonly Func<ChunkKey, bool> isLoaded;
        /// <summary>
        /// Time of the next allowed selection; it starts at zero, so the first Update with a usable
        /// camera selects at once.
        /// </summary>
        private float nextRefresh;
        // Set once per selection and read by every node of the recursion.
        private double groundHeight;
        /// <summary>
        /// Camera height above the terrain directly below it, not above the sphere radius.
        /// </summary>
        private double cameraAltitude;

        public TerrainLodRenderer(PlanetTerrain terrain, Transform parent, Material material, int maxDepth)
            : this(terrain, parent, material, maxDepth, "TerrainLod_", null) { }

        // namePrefix names the chunk objects; optionsFor replaces the default
        // render options per chunk.
        public TerrainLodRenderer(PlanetTerrain terrain, Transform parent, Material material, int maxDepth,
            string namePrefix, Func<ChunkKey, PatchBuildOptions> optionsFor)
        {
            this.terrain = terrain;
            // A negative maxDepth is clamped to 0, which selects only the 20 root faces.
            this.maxDepth = Math.Max(0, maxDepth);
            int segments = terrain.Parameters.PatchSegments;
            chunks = new TerrainChunkSet(terrain, parent, namePrefix,
                optionsFor ?? (key => PatchBuildOptions.Render(SkirtDepth(key, segments))), material, false);
            chunks.UnloadDelay = 1f;
            // Chunks start hidden and only UpdateShown turns them on, so a newly loaded patch
            // stays hidden until it is chosen to be shown.
            chunks.DefaultVisible = false;
            isLoaded = chunks.IsLoaded;
        }

        public int SelectedCount => selected.Count;
        public int ShownCount => shown.Count;
        public double LastSelectionMs { get; private set; }
        public double LastChunkUpdateMs { get; private set; }
        public double LastVisibilityMs { get; private set; }
        public TerrainChunkSet Chunks => chunks;

        /// <summary>
        /// Walks the whole selection on every read.
        /// </summary>
        public int SelectedLoadedCount
        {
            get
            {
                int count = 0;
                foreach (ChunkKey key in selected) if (chunks.IsLoaded(key)) count++;
                return count;
            }
        }
        // Skirt depth grows with the patch edge, clamped to 1..80 metres.
        private double SkirtDepth(ChunkKey key, int segments)
        {
            double edge = IcoSphere.EdgeLength(key.Depth, terrain.Radius);
            // For a 1000 m edge and 32 segments: 50 + 62.5 = 112.5, clamped to 80; for a 100 m
            // edge: 5 + 6.25 = 11.25.
            return Math.Max(1, Math.Min(80, edge * 0.05 + 2 * edge / segments));
        }
        private readonly HashSet<ChunkKey> selected = new HashSet<ChunkKey>();
        private readonly HashSet<ChunkKey> shown = new HashSet<ChunkKey>();
        private readonly HashSet<ChunkKey> nextShown = new HashSet<ChunkKey>();
        private readonly List<ChunkKey> selectedList = new List<ChunkKey>();
        private readonly LodCoverage coverage = new LodCoverage();
        private readonly Dictionary<ChunkKey, double> distances = new Dictionary<ChunkKey, double>();

        /// <summary>
        /// A larger factor splits patches farther from the camera, giving more and finer patches;
        /// for a 2000 m edge at 1.6 the split threshold is 3200 m.
        /// </summary>
        public double LodFactor = 1.6;
        /// <summary>
        /// Seconds between selections; frames in between only require, load and reapply visibility.
        /// </summary>
        public float RefreshInterval = 0.15f;

        // Horizon distance from the viewer plus that of the highest peak, with
        // a 10% margin.
        public static float ViewDistance(PlanetTerrain terrain, Vector3 viewer)
        {
            double r = terrain.Radius;
            double distance = Math.Max(2.0, FloatingOrigin.ToWorld(viewer).Length - r);
            // Each term is a tangent length sqrt((r + h)^2 - r^2); for r = 1000 and h = 100 that
            // is sqrt(210000) ≈ 458.3. The altitude is floored at 2, so a viewer at or below the
            // surface still gets a nonzero horizon.
            double spherical = Math.Sqrt((r + distance) * (r + distance) - r * r);
            double relief = Math.Sqrt((r + terrain.PeakHeight) * (r + terrain.PeakHeight) - r * r);
            return (float)((spherical + relief) * 1.1);
        }

        public void Update(Vector3 camera, float now, double budgetMs)
        {
            long start = Stopwatch.GetTimestamp();
            // Reset so that frames which skip selection report zero selection time.
            LastSelectionMs = 0;
            Vec3d cameraWorld = FloatingOrigin.ToWorld(camera);
            // A camera within 1 unit of the world origin counts as unset and triggers no
            // selection.
            if (now >= nextRefresh && cameraWorld.LengthSquared > 1.0)
            {
                nextRefresh = now + RefreshInterval;
                Select(cameraWorld);
                UpdateShown();
                LastSelectionMs = ElapsedMs(start);
            }
            start = Stopwatch.GetTimestamp();
            foreach (ChunkKey key in selected)
                chunks.Require(key, now, distances.TryGetValue(key, out double d) ? d : 0);
            // Shown patches are required too, so held patches that have left the selection stay
            // loaded; they have no distance entry and pass 0.
            foreach (ChunkKey key in shown)
                chunks.Require(key, now, distances.TryGetValue(key, out double d) ? d : 0);
            TerrainMaterials.Update();
            chunks.Update(now, budgetMs);
            LastChunkUpdateMs = ElapsedMs(start);
            start = Stopwatch.GetTimestamp();
            // Applied again every frame after chunks.Update, so a selected patch is visible
            // exactly when it is in shown.
            foreach (ChunkKey key in selected) chunks.SetVisible(key, shown.Contains(key));
            LastVisibilityMs = ElapsedMs(start);
        }
        private static double ElapsedMs(long started) =>
            (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;

        // Angular distance split; the horizon includes mountains.
        private void Select(Vec3d camera)
        {
            selected.Clear();
            selectedList.Clear();
            distances.Clear();
            double radius = terrain.Radius;
            double eye = Math.Max(2.0, camera.Length - radius);
            // The horizon is an angle from the camera direction: the camera's own horizon angle
            // plus the angle past which the highest peak no longer rises into view.
            double horizon = Math.Acos(radius / (radius + eye)) + Math.Acos(radius / (radius + terrain.PeakHeight));
            Vec3d direction = camera.Normalized();
            groundHeight = terrain.Height(direction);
            cameraAltitude = camera.Length - radius - groundHeight;
            Vec3d a = default(Vec3d), b = default(Vec3d), c = default(Vec3d);
            for (int face = 0; face < 20; face++)
            {
                IcoSphere.FaceCorners(face, out a, out b, out c);
                // Each root face starts at depth 0 with its icosahedron corners; the recursion
                // passes corners down to the children.
                SelectNode(new ChunkKey(face, 0, 0), a, b, c, camera, direction, horizon);
            }
            foreach (ChunkKey key in selectedList) selected.Add(key);
        }

        // Splits a node while its distance is below LodFactor edge lengths,
        // otherwise selects it.
        private void SelectNode(ChunkKey key, Vec3d a, Vec3d b, Vec3d c, Vec3d camera,
            Vec3d direction, double horizon)
        {
            Vec3d center = (a + b + c).Normalized();
            double radius = terrain.Radius;
            double halfSubtended = Math.Max(Vec3d.Angle(center, a),
                Math.Max(Vec3d.Angle(center, b), Vec3d.Angle(center, c)));
            // halfSubtended is the widest angle from the patch centre to a corner, so cameraAngle
            // - halfSubtended approximates the angle to the nearest part of the patch; a patch
            // lying wholly past the horizon is dropped unselected.
            double cameraAngle = Vec3d.Angle(direction, center);
            if (cameraAngle - halfSubtended > horizon) return;
            double distance = Math.Max(0, (cameraAngle - halfSubtended) * radius);
            // Relief lowers the vertical term by up to the peak height plus the ground height's
            // magnitude, but never by more than the horizontal distance. With altitude 500, peak
            // 300 and ground 50: at distance 1000, relief is 350, height 150 and metres ≈ 1011.2;
            // at distance 100, relief is 100, height 400 and metres ≈ 412.3.
            double relief = Math.Min(terrain.PeakHeight + Math.Abs(groundHeight), distance);
            double height = Math.Max(0, cameraAltitude - relief);
            double metres = Math.Sqrt(distance * distance + height * height);
            if (key.Depth < maxDepth &&
                metres < LodFactor * IcoSphere.EdgeLength(key.Depth, radius))
            {
                Vec3d ca = default(Vec3d), cb = default(Vec3d), cc = default(Vec3d);
                for (int i = 0; i < 4; i++)
                {
                    IcoSphere.ChildCorners(i, a, b, c, out ca, out cb, out cc);
                    SelectNode(key.Child(i), ca, cb, cc, camera, direction, horizon);
                }
                return;
            }
            // Not split further, so the patch is selected, and metres becomes its load priority.
            selectedList.Add(key);
            distances[key] = metres;
        }

        private void UpdateShown()
        {
            coverage.Rebuild(selected, isLoaded);
            nextShown.Clear();
            // hold: previously shown levels release only when ALL selected
            // surfaces covering them are loaded (held chunks outlive deselection).
            foreach (ChunkKey key in shown)
            {
                // Keys that are still selected are handled by the next loop, which shows them only
                // once loaded.
                if (selected.Contains(key)) continue;
                if (coverage.CanRelease(key)) continue;
                // A held patch is kept only while its chunk is still in the set.
                if (chunks.Contains(key)) nextShown.Add(key);
            }
            // Loaded selected patches are shown unless a shown ancestor already
            // covers them.
            foreach (ChunkKey key in selected)
            {
                if (!chunks.IsLoaded(key)) continue;
                // Held patches were added first, so this check sees them; selected patches are
                // leaves of one recursion, so none is an ancestor of another.
                if (HasShownAncestor(key)) continue;
                nextShown.Add(key);
            }
            // Held patches beneath another shown patch are dropped, so no ground
            // is drawn twice.
            nextShown.RemoveWhere(key => !selected.Contains(key)
                && HasShownAncestorIn(key, nextShown));
            // Patches leaving the set are hidden first, then every kept or new patch is turned on.
            foreach (ChunkKey key in shown)
                if (!nextShown.Contains(key)) chunks.SetVisible(key, false);
            shown.Clear();
            foreach (ChunkKey key in nextShown)
            {
                shown.Add(key);
                chunks.SetVisible(key, true);
            }
        }

        private bool HasShownAncestor(ChunkKey key) => HasShownAncestorIn(key, nextShown);
        private static bool HasShownAncestorIn(ChunkKey key, HashSet<ChunkKey> set)
        {
            // Starts at the parent, so the key itself never counts; the walk ends after checking
            // the depth-0 face.
            var cursor = key;
            while (cursor.Depth > 0)
            {
                cursor = cursor.Parent;
                if (set.Contains(cursor)) return true;
            }
            return false;
        }

        /// <summary>
        /// Releases the patches through the chunk set, which owns them.
        /// </summary>
        public void Dispose() => chunks.Dispose();
    }
}
