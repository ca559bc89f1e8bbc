using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

namespace forever.Terrain.Unity
{
    // Physics collider chunks kept loaded around registered owners, with optional
    // vegetation capsules attached under each loaded chunk.
    public sealed class TerrainColliderSet : IDisposable
    {
        /// <summary>
        /// Per-owner state from the last query. Keys and Priorities are filled together, so index i
        /// of one always matches index i of the other.
        /// </summary>
        private sealed class OwnerState
        {
            public Vector3 Position;
            public float Radius;
            public float LastSeen;
            public readonly List<ChunkKey> Keys = new List<ChunkKey>();
            public readonly List<double> Priorities = new List<double>();
        }

        // A chunk's capsule holder, parented under its chunk. Kept apart so
        // RefreshChunk can swap just the capsules without discarding the
        // chunk's ground mesh.
        private sealed class VegetationHolder
        {
            public GameObject Object;
            public List<CapsuleCollider> Colliders;
        }

        /// <summary>
        /// An owner must move more than this (compared squared) before its chunks are queried
        /// again. The query radius is padded by the same amount, so drift below it stays covered.
        /// </summary>
        private const float RequeryDistance = 2f;
        // How often growing cells are rescanned for collider changes.
        private const float GrowthRefreshInterval = 5f;
        private readonly PlanetTerrain terrain;
        private readonly TerrainChunkSet chunks;
        private readonly Dictionary<int, OwnerState> owners = new Dictionary<int, OwnerState>();
        private readonly List<int> staleOwners = new List<int>();

        // Identifies the vegetation instance behind a capsule collider, including
        // the layer it lives on.
        public struct VegetationRef
        {
            public ChunkKey Cell;
            public VegetationLayer Layer;
            public int Index;
            public string Id => VegetationId.Format(Cell, Layer, Index);
        }

        private readonly Dictionary<UnityEngine.Collider, VegetationRef> vegetationColliders =
            new Dictionary<UnityEngine.Collider, VegetationRef>();
        private readonly Dictionary<ChunkKey, VegetationHolder> vegetationHolders =
            new Dictionary<ChunkKey, VegetationHolder>();

        // Cells whose collider layers changed since the last Update drain.
        private readonly ConcurrentQueue<ChunkKey> changedCells = new ConcurrentQueue<ChunkKey>();
        // Reused across refreshes.
        private readonly List<(ChunkKey Cell, VegetationLayer Layer)> growing =
            new List<(ChunkKey Cell, VegetationLayer Layer)>();
        /// <summary>
        /// Reused per refresh. Merges cells from the event queue and the growth scan, so a cell
        /// reported by both is refreshed once.
        /// </summary>
        private readonly HashSet<ChunkKey> refreshCells = new HashSet<ChunkKey>();
        private float lastGrowthRefresh;
        /// <summary>
        /// Set while Dispose runs, so a nested Dispose call throws instead of freeing twice.
        /// </summary>
        private bool disposing;

        public TerrainColliderSet(PlanetTerrain terrain, Transform parent, Material visualMaterial,
            int layer = 0, VegetationScatter vegetation = null)
        {
            this.terrain = terrain;
            Depth = terrain.Parameters.ColliderDepth;
            bool visual = visualMaterial != null;
            chunks = new TerrainChunkSet(terrain, parent, "TerrainCollider_",
                key => new PatchBuildOptions
                {
                    WorldSpace = true, WorldOrigin = ColliderOrigin(key), Normals = visual, Colors = visual
                }, visualMaterial, true, layer);
            Vegetation = vegetation;
            if (vegetation != null)
            {
                chunks.BuildExtra = key =>
                {
                    List<VegetationInstance> instances = new List<VegetationInstance>();
                    vegetation.CollidersInChunk(key, instances);
                    return instances;
                };
                chunks.ChunkLoaded = AttachVegetationColliders;
                chunks.ChunkCleanup = DetachVegetationColliders;
                // Growth isn't here (no event): a growth-only change never fires
                // Changed. GrowingCells covers that, below.
                vegetation.Deltas.Changed += OnDeltasChanged;
            }
        }

        /// <summary>
        /// The queue is concurrent, so this handler may run on any thread. Cells are only drained
        /// in Update.
        /// </summary>
        private void OnDeltasChanged(ChunkKey cell, VegetationLayer layer)
        {
            // Only the layers that carry colliders.
            if (layer == VegetationLayer.Trees || layer == VegetationLayer.Rocks)
                changedCells.Enqueue(cell);
        }

        /// <summary>
        /// Returns false with a default reference for a null collider or one that isn't a
        /// vegetation capsule.
        /// </summary>
        public bool TryGetVegetation(UnityEngine.Collider collider, out VegetationRef reference)
        {
            reference = default(VegetationRef);
            return collider != null && vegetationColliders.TryGetValue(collider, out reference);
        }

        // Null unless a scatter was supplied.
        public VegetationScatter Vegetation { get; }

        // Capsule colliders currently attached under loaded chunks.
        public int VegetationColliderCount { get; private set; }

        // A capsule per vegetation instance, gathered under one holder per chunk.
        private void AttachVegetationColliders(ChunkKey key, GameObject chunk, object extra)
        {
            List<VegetationInstance> instances = extra as List<VegetationInstance>;
            // The vegetation cell may be coarser than the chunk. VegetationRef records this cell,
            // not the chunk key.
            ChunkKey cell = Vegetation.CellOf(key);
            // Same as: no extra was supplied, or either collider layer has deltas for this cell.
            if (!(instances != null && !Vegetation.Deltas.TryGetCell(cell, VegetationLayer.Trees, out _, out _)) ||
                Vegetation.Deltas.TryGetCell(cell, VegetationLayer.Rocks, out _, out _))
            {
                // Never computed, or the cell's deltas diverged since: recompute
                // fresh rather than trust an extra from BuildExtra's own,
                // possibly-stale, snapshot.
                instances = new List<VegetationInstance>();
                Vegetation.CollidersInChunk(key, instances);
            }
            // No holder is registered for an empty chunk, so a later detach finds nothing and
            // returns.
            if (instances.Count == 0) return;
            // Validate every size before any Unity object exists: a bad size is
            // an invariant failure, not recoverable per cell.
            VegetationColliderDimensions[] dimensions = new VegetationColliderDimensions[instances.Count];
            for (int i = 0; i < instances.Count; i++)
            {
                if (!VegetationColliderCapsule.TryDimensions(
                        Vegetation.Catalog[(int)instances[i].Species],
                        instances[i].Scale, out dimensions[i]))
                {
                    Debug.LogError(
                        $"[Terrain] vegetation_collider_invalid: chunk {key}, species {instances[i].Species}, " +
                        $"instance {instances[i].Index}");
                    throw new InvalidOperationException("vegetation_collider_invalid");
                }
            }
            // The instance offset is taken in double world space before narrowing to float, so it
            // stays precise far from the origin.
            Vector3 origin = chunk.transform.position;
            Vec3d chunkOriginWorld = FloatingOrigin.ToWorld(origin);
            // Capsules point along the chunk's radial axis, not world up.
            Vector3 radialWorld = TerrainConvert.ToVector3(IcoSphere.Center(key));
            GameObject holder = new GameObject("Vegetation") { layer = chunk.layer };
            List<CapsuleCollider> added = new List<CapsuleCollider>(instances.Count);
            bool complete = false;
            try
            {
                holder.transform.SetParent(chunk.transform, false);
                // The holder's local up is the radial direction, and direction 1 is the capsule's
                // Y axis, so every capsule stands radially.
                holder.transform.SetPositionAndRotation(origin,
                    Quaternion.FromToRotation(Vector3.up, radialWorld));
                Quaternion inverseRotation = Quaternion.Inverse(holder.transform.rotation);
                for (int i = 0; i < instances.Count; i++)
                {
                    VegetationInstance instance = instances[i];
                    VegetationSpecies species = Vegetation.Catalog[(int)instance.Species];
                    CapsuleCollider capsule = holder.AddComponent<CapsuleCollider>();
                    added.Add(capsule);
                    capsule.radius = dimensions[i].Radius;
                    capsule.height = dimensions[i].Height;
                    capsule.direction = 1;
                    // The world offset from the chunk origin is rotated into the holder's frame,
                    // then lifted along local up by CenterOffset.
                    capsule.center = inverseRotation
                        * TerrainConvert.ToVector3(instance.Position - chunkOriginWorld)
                        + Vector3.up * dimensions[i].CenterOffset;
                    // Keyed by the capsule itself, so physics hits can be mapped back through
                    // TryGetVegetation.
                    vegetationColliders[capsule] = new VegetationRef
                        { Cell = cell, Layer = species.Layer, Index = instance.Index };
                }
                // Overwrites any previous entry, which is why RefreshChunk detaches first.
                vegetationHolders[key] = new VegetationHolder { Object = holder, Colliders = added };
                VegetationColliderCount += added.Count;
                // Committed only once every capsule above exists: a half-attached
                // holder is otherwise left behind under the chunk.
                complete = true;
            }
            finally
            {
                if (!complete)
                {
                    // Destroy is deferred to the end of the frame. Deactivating first removes the
                    // capsules from physics at once.
                    holder.SetActive(false);
                    foreach (CapsuleCollider capsule in added)
                        vegetationColliders.Remove(capsule);
                    UnityEngine.Object.Destroy(holder);
                }
            }
        }

        private void DetachVegetationColliders(ChunkKey key)
        {
            if (!vegetationHolders.TryGetValue(key, out VegetationHolder holder)) return;
            vegetationHolders.Remove(key);
            foreach (CapsuleCollider capsule in holder.Colliders)
            {
                // The count drops only for capsules still mapped, so it stays in step with
                // vegetationColliders.
                if (vegetationColliders.Remove(capsule))
                    VegetationColliderCount--;
            }
            // Unity reports an already destroyed object as null.
            if (holder.Object == null) return;
            holder.Object.SetActive(false);
            UnityEngine.Object.Destroy(holder.Object);
        }

        // Collider chunks covering a cell: the cell itself at collider depth, else
        // all its descendants at that depth; none for a cell finer than it.
        private List<ChunkKey> ColliderChunksOfCell(ChunkKey cell)
        {
            // Yields 4^extra chunks. For example, a cell two levels above Depth maps to 16 chunks.
            int extra = Depth - cell.Depth;
            if (extra < 0) return new List<ChunkKey>();
            List<ChunkKey> queue = new List<ChunkKey> { cell };
            for (int i = 0; i < extra; i++)
            {
                List<ChunkKey> next = new List<ChunkKey>(queue.Count * 4);
                foreach (ChunkKey parent in queue)
                    for (int k = 0; k < 4; k++)
                        next.Add(parent.Child(k));
                queue = next;
            }
            return queue;
        }

        // Swaps a loaded chunk's vegetation capsules for freshly computed ones;
        // chunks not loaded attach theirs when they load.
        private void RefreshChunk(ChunkKey key)
        {
            // Passing a null extra forces AttachVegetationColliders to recompute the instances.
            if (!chunks.TryGetLoaded(key, out GameObject oldChunk)) return;
            DetachVegetationColliders(key);
            AttachVegetationColliders(key, oldChunk, null);
        }

        public int Depth { get; }

        // Snapped per chunk so meshes stay precise under a floating origin.
        private Vec3d ColliderOrigin(ChunkKey key) => FloatingOrigin.Enabled
            ? FloatingOrigin.Snap(IcoSphere.Center(key) * terrain.Radius) : Vec3d.Zero;

        public TerrainChunkSet Chunks => chunks;

        public float UnloadDelay
        {
            get => chunks.UnloadDelay;
            set => chunks.UnloadDelay = value;
        }

        public ChunkKey KeyAt(Vector3 position) =>
            IcoSphere.Locate(FloatingOrigin.ToWorld(position), Depth);

        public bool IsGroundLoaded(Vector3 position) => IsSet(position) &&
            chunks.IsLoaded(KeyAt(position));

        /// <summary>
        /// A world position within 1e-3 of the planet centre counts as not yet set.
        /// </summary>
        private static bool IsSet(Vector3 position) =>
            FloatingOrigin.ToWorld(position).LengthSquared > 1e-6;

        // Keeps collider chunks loaded around one owner's position. Unset
        // positions (still at origin) are ignored. Re-queries only past
        // RequeryDistance of the last one or on a radius change, replacing this
        // owner's share.
        public void RequireAround(int ownerId, Vector3 position, float radius, float now, double priorityOffset = 0)
        {
            chunks.EnsureUsable();
            if (!IsSet(position)) return;
            if (!owners.TryGetValue(ownerId, out OwnerState state))
            {
                state = new OwnerState();
                owners.Add(ownerId, state);
                // This sentinel is far from any real position, so a new owner always queries on
                // its first call.
                state.Position = new Vector3(float.MaxValue, 0, 0);
            }
            state.LastSeen = now;
            if ((state.Position - position).sqrMagnitude > RequeryDistance * RequeryDistance ||
                !Mathf.Approximately(state.Radius, radius))
            {
                state.Position = position;
                state.Radius = radius;
                state.Keys.Clear();
                state.Priorities.Clear();
                // The angular query radius in radians. For example, radius 100 on a 6000 radius
                // planet gives 102 / 6000 = 0.017.
                double world = (radius + RequeryDistance) / terrain.Radius;
                Vec3d positionWorld = FloatingOrigin.ToWorld(position);
                IcoSphere.Query(positionWorld, world, Depth, state.Keys);
                Vec3d direction = positionWorld.Normalized();
                foreach (ChunkKey key in state.Keys)
                    state.Priorities.Add(Vec3d.Angle(direction, IcoSphere.Center(key)));
            }
            // Re-required on every call, even without a requery, so this owner's chunks stay
            // required.
            for (int i = 0; i < state.Keys.Count; i++)
                chunks.Require(state.Keys[i], now, state.Priorities[i] + priorityOffset);
        }

        /// <summary>
        /// Unlike RequireAround, this registers no owner and doesn't pad the radius.
        /// </summary>
        public void EnsureLoadedNow(Vector3 position, float radius, float now)
        {
            chunks.EnsureUsable();
            List<ChunkKey> keys = new List<ChunkKey>();
            IcoSphere.Query(FloatingOrigin.ToWorld(position), radius / terrain.Radius, Depth, keys);
            foreach (ChunkKey key in keys) chunks.EnsureLoadedNow(key, now);
        }

        public void Update(float now, double budgetMs)
        {
            chunks.EnsureNoInvalidationBatch();
            chunks.EnsureUsable();
            staleOwners.Clear();
            // Owners unseen for more than 30 time units are dropped, and this set stops requiring
            // their chunks.
            foreach (KeyValuePair<int, OwnerState> pair in owners)
                if (now - pair.Value.LastSeen > 30) staleOwners.Add(pair.Key);
            foreach (int id in staleOwners) owners.Remove(id);
            if (chunks.HasVisuals) TerrainMaterials.Update();
            chunks.Update(now, budgetMs);
            RefreshVegetation(now);
        }

        // Two tracks: changedCells (event-driven, drained every Update) and
        // GrowingCells (a rescan at most every GrowthRefreshInterval, since
        // growth over time has no event).
        private void RefreshVegetation(float now)
        {
            if (Vegetation == null) return;
            refreshCells.Clear();
            while (changedCells.TryDequeue(out ChunkKey cell)) refreshCells.Add(cell);
            if (now - lastGrowthRefresh >= GrowthRefreshInterval)
            {
                lastGrowthRefresh = now;
                growing.Clear();
                Vegetation.Deltas.GrowingCells(growing, Vegetation.Deltas.Now);
                foreach (var pair in growing)
                {
                    if (pair.Layer == VegetationLayer.Trees ||
                        pair.Layer == VegetationLayer.Rocks)
                        refreshCells.Add(pair.Cell);
                }
            }
            if (refreshCells.Count == 0) return;
            List<ChunkKey> keys = new List<ChunkKey>();
            // Dedupes keys, because a cell and its ancestor can map to the same chunks.
            HashSet<ChunkKey> seen = new HashSet<ChunkKey>();
            foreach (ChunkKey cell in refreshCells)
                foreach (ChunkKey key in ColliderChunksOfCell(cell))
                    if (seen.Add(key)) keys.Add(key);
            // A failed refresh cleans up every key (invalidation, capsules); any
            // cleanup faults are aggregated with the original exception, which
            // is otherwise rethrown as is.
            chunks.BeginInvalidationBatch(keys);
            try
            {
                foreach (ChunkKey key in keys) RefreshChunk(key);
            }
            catch (Exception original)
            {
                List<Exception> cleanupErrors = new List<Exception>();
                // Each cleanup step runs over every key, even after failures: prepare
                // invalidation, then drop capsules, then invalidate.
                CleanupChunks(keys, chunks.PrepareInvalidation, cleanupErrors);
                CleanupChunks(keys, DetachVegetationColliders, cleanupErrors);
                CleanupChunks(keys, chunks.Invalidate, cleanupErrors);
                if (cleanupErrors.Count > 0)
                {
                    cleanupErrors.Insert(0, original);
                    throw new AggregateException("terrain_vegetation_refresh_cleanup_failed",
                        cleanupErrors);
                }
                // A bare throw keeps the original stack trace.
                throw;
            }
            finally { chunks.EndInvalidationBatch(keys); }
        }

        private static void CleanupChunks(List<ChunkKey> keys, Action<ChunkKey> cleanup,
            List<Exception> errors)
        {
            foreach (ChunkKey key in keys)
            {
                try { cleanup(key); }
                catch (Exception ex) { errors.Add(ex); }
            }
        }

        public void Dispose()
        {
            chunks.EnsureCanDispose();
            if (disposing)
                throw new InvalidOperationException("terrain_chunk_disposal_in_progress");
            disposing = true;
            List<Exception> errors = new List<Exception>();
            try
            {
                if (Vegetation != null) Vegetation.Deltas.Changed -= OnDeltasChanged;
                // The Changed handler is removed first, so no more cells are queued during
                // teardown.
                try { chunks.Dispose(); }
                catch (Exception ex) { errors.Add(ex); }
                // Iterates over a copy, because detaching removes entries from vegetationHolders.
                foreach (ChunkKey key in new List<ChunkKey>(vegetationHolders.Keys))
                {
                    try { DetachVegetationColliders(key); }
                    catch (Exception ex) { errors.Add(ex); }
                }
            }
            finally { disposing = false; }
            // Runs after disposing is reset, so failures still leave the set able to retry.
            TerrainChunkSet.ThrowCleanupFailures(errors, "terrain_collider_disposal_failed");
        }
    }
}
