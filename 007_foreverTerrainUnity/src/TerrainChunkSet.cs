/*
 * Streams terrain chunks into a Unity scene on demand. Callers Require keys with a timestamp and
 * priority. Update then starts background builds in priority order up to a job cap, turns finished
 * builds into meshes and GameObjects within a time budget, optionally cooks colliders in Unity
 * jobs, and unloads chunks not required for UnloadDelay. An entry moves from _waiting to _running
 * and, when colliders are cooked asynchronously, through _baking; _entries holds the current entry
 * per key, and reference checks drop results for entries that were replaced or evicted.
 * Invalidation batches fence keys so Require and Update throw while a batch is open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using forever.Terrain;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace forever.Terrain.Unity
{
    /// <summary>Sparse Unity adapter that materializes policy-selected terrain chunks.</summary>
    public sealed class TerrainChunkSet : IDisposable
    {
        /// <summary>
        /// The same options drive the off-thread BakeMesh job and the MeshCollider, so assigning
        /// the mesh can reuse the baked data instead of cooking again.
        /// </summary>
        public const MeshColliderCookingOptions CookingOptions = MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.EnableMeshCleaning;
        /// <summary>
        /// Compared with the difference between the now passed to Update and the entry's last
        /// Require time, so it shares their units.
        /// </summary>
        public float UnloadDelay = 3.0f;
        public bool DefaultVisible = true;
        public int LoadedCount { get; private set; }
        /// <summary>
        /// A chunk that is baking already has a GameObject but still counts as pending until its
        /// collider is attached.
        /// </summary>
        public int PendingCount { get => _waiting.Count + _running.Count + _baking.Count; }
        public int BakingCount { get => _baking.Count; }
        public bool HasVisuals { get => _material != null; }
        public int TotalBuilt { get; private set; }
        public double TotalIntegrationMs { get; private set; }
        public double MaxIntegrationMs { get; private set; }
        /// <summary>
        /// Leaves one core free and caps at 8: 4 processors give 3 jobs, 16 give 8, and 1 gives
        /// Max(1, 0) = 1.
        /// </summary>
        public int MaxConcurrentJobs = Math.Max(1, Math.Min(8, SystemInfo.processorCount - 1));
        /// <summary>
        /// The object argument is whatever BuildExtra returned for the chunk, or null when
        /// BuildExtra is unset.
        /// </summary>
        public Action<ChunkKey, GameObject, object> ChunkLoaded;
        public Action<ChunkKey, GameObject> ChunkUnloading;
        /// <summary>Internal synchronous cleanup hook for higher-level pickables attached to a chunk.</summary>
        internal Action<ChunkKey> ChunkCleanup;
        /// <summary>
        /// Called from Build, so it normally runs on a worker thread; EnsureLoadedNow can call it
        /// on the calling thread when no job was started.
        /// </summary>
        public Func<ChunkKey, object> BuildExtra;
        private readonly PlanetTerrain _terrain;
        private readonly Transform _parent;
        private readonly string _namePrefix;
        private readonly Func<ChunkKey, PatchBuildOptions> _optionsFor;
        private readonly Material _material;
        private readonly bool _colliders;
        private readonly int _layer;
        private readonly int _segments;
        private readonly Dictionary<ChunkKey, Entry> _entries = new();
        private readonly List<Entry> _waiting = new();
        private readonly List<Entry> _running = new();
        private readonly List<Entry> _baking = new();
        private readonly List<ChunkKey> _removal = new();
        /// <summary>
        /// Keys currently inside an invalidation batch; Require rejects these keys, and Update
        /// refuses to run while the set is non-empty.
        /// </summary>
        private readonly HashSet<ChunkKey> _invalidationFence = new();
        private readonly Stopwatch _watch = new();
        private readonly CancellationTokenSource _cancellation = new();
        private bool _disposing;
        private bool _disposed;

        public TerrainChunkSet(PlanetTerrain terrain, Transform parent, string namePrefix, Func<ChunkKey, PatchBuildOptions> optionsFor, Material material, bool colliders, int layer = 0)
        {
            _terrain = terrain; _parent = parent; _namePrefix = namePrefix; _optionsFor = optionsFor; _material = material; _colliders = colliders; _layer = layer; _segments = terrain.Parameters.PatchSegments;
            // Subscribes to a static event; Dispose unsubscribes, otherwise the event would keep
            // this set alive and keep moving destroyed chunks.
            FloatingOrigin.Shifted += OnOriginShifted;
        }
        /// <summary>Tracks already-built chunks through floating-origin recentering.</summary>
        private void OnOriginShifted(Vector3 _)
        {
            // Only chunks that have a GameObject are moved; Origin is recorded in Integrate, so
            // pending entries need no update.
            foreach (var e in _entries.Values) if (e.GameObject != null) e.GameObject.transform.position = FloatingOrigin.ToLocal(e.Origin);
        }

        /// <summary>
        /// A chunk that is still baking its collider has a GameObject but is not yet Ready, so it
        /// reports false here.
        /// </summary>
        public bool IsLoaded(ChunkKey key) => _entries.TryGetValue(key, out Entry entry) && entry.Loaded;
        public bool Contains(ChunkKey key) => _entries.ContainsKey(key);
        public bool TryGetLoaded(ChunkKey key, out GameObject chunk)
        {
            chunk = _entries.TryGetValue(key, out Entry entry) && entry.Loaded ? entry.GameObject : null;
            return chunk != null;
        }

        public void Require(ChunkKey key, float now, double priority = 0.0)
        {
            EnsureUsable();
            // A fenced key cannot be requested mid-batch, because a new entry could be created and
            // then invalidated by the batch.
            if (_invalidationFence.Contains(key)) throw new InvalidOperationException("terrain_chunk_invalidation_in_progress");
            _entries.TryGetValue(key, out Entry entry);
            // An invalidated entry is unloaded and replaced by a fresh one, so the dictionary is
            // read again after each unload.
            while (entry != null && entry.Invalidated)
            {
                Unload(key);
                _entries.TryGetValue(key, out entry);
            }
            if (entry == null)
            {
                // Only new entries join _waiting; an existing entry keeps its place in whichever
                // list it is in and just takes the new priority, which matters at the next sort.
                entry = new Entry { Key = key, Priority = priority, Visible = DefaultVisible };
                _entries.Add(key, entry); _waiting.Add(entry);
            }
            entry.LastRequired = now; entry.Priority = priority;
        }

        public void SetVisible(ChunkKey key, bool visible)
        {
            EnsureUsable();
            if (_entries.TryGetValue(key, out Entry entry))
            {
                entry.Visible = visible;
                // Renderer exists only when a material was given and the mesh had vertices;
                // otherwise the flag is stored and applied when Integrate creates one.
                if (entry.Renderer != null && entry.Renderer.enabled != visible) entry.Renderer.enabled = visible;
            }
        }

        public bool EnsureLoadedNow(ChunkKey key, float now)
        {
            // double.MinValue sorts the entry ahead of every other waiting entry in case it stays
            // queued.
            Require(key, now, double.MinValue);
            Entry entry = _entries[key];
            if (entry.Loaded) return true;
            if (entry.Baking)
            {
                // Blocks until the collider bake completes, then attaches the collider and
                // publishes the chunk.
                FinishBake(entry);
                return entry.Loaded;
            }
            // Blocks on a running job, or builds on the calling thread when none was started; a
            // faulted job rethrows its exception here.
            Built built = entry.Job != null ? entry.Job.GetAwaiter().GetResult() : Build(key);
            _waiting.Remove(entry); _running.Remove(entry);
            // bakeAsync false makes Integrate attach the collider immediately instead of
            // scheduling a bake.
            entry.Job = null; Integrate(entry, built, bakeAsync: false);
            return entry.Loaded;
        }

        public void Update(float now, double budgetMs)
        {
            EnsureNoInvalidationBatch();
            EnsureUsable();
            _watch.Restart();
            // Iterates backwards because FinishBake and Unload remove the current element from
            // _baking.
            for (int i = _baking.Count - 1; i >= 0; i--)
            {
                Entry entry = _baking[i];
                if (entry.Invalidated) { Unload(entry.Key); continue; }
                if (!entry.Bake.IsCompleted) continue; // Physics cooking never blocks the renderer.
                // Finished bakes are not limited by budgetMs; every completed bake is attached
                // each frame, and its time is still counted in the totals.
                double start = _watch.Elapsed.TotalMilliseconds;
                FinishBake(entry);
                double duration = _watch.Elapsed.TotalMilliseconds - start;
                TotalIntegrationMs += duration; MaxIntegrationMs = Math.Max(MaxIntegrationMs, duration);
            }
            // The budget is checked only before each entry, so one large integration can push the
            // frame past budgetMs.
            for (int i = _running.Count - 1; i >= 0 && _watch.Elapsed.TotalMilliseconds < budgetMs; i--)
            {
                Entry entry = _running[i];
                if (!entry.Job.IsCompleted) continue;
                _running.RemoveAt(i); Task<Built> completed = entry.Job; entry.Job = null;
                // A failed build removes its dictionary entry only if that entry is still current,
                // so the next Require starts a fresh build.
                if (completed.IsFaulted) { Debug.LogError($"[Terrain] Chunk {entry.Key} failed: {completed.Exception?.GetBaseException()}"); if (_entries.TryGetValue(entry.Key, out Entry failed) && ReferenceEquals(failed, entry)) _entries.Remove(entry.Key); continue; }
                if (!(_entries.TryGetValue(entry.Key, out Entry current) && ReferenceEquals(current, entry)) || entry.Invalidated) continue; // Cancelled or evicted work is discarded.
                double start = _watch.Elapsed.TotalMilliseconds;
                Integrate(entry, completed.Result, bakeAsync: true);
                double payloadDuration = _watch.Elapsed.TotalMilliseconds - start;
                TotalIntegrationMs += payloadDuration; MaxIntegrationMs = Math.Max(MaxIntegrationMs, payloadDuration);
            }
            // New jobs are started only after integration, so slots freed this frame can be
            // refilled immediately.
            if (_waiting.Count > 0 && _running.Count < MaxConcurrentJobs)
            {
                // Ascending order, so lower values start first: priorities 5, -1 and 2 start as
                // -1, 2, 5.
                _waiting.Sort((a, b) => a.Priority.CompareTo(b.Priority));
                int started = 0;
                while (started < _waiting.Count && _running.Count < MaxConcurrentJobs)
                {
                    Entry entry = _waiting[started++]; ChunkKey key = entry.Key; var token = _cancellation.Token;
                    // The token is copied into a local first; after Dispose cancels it, a job that
                    // has not started yet returns null instead of building.
                    entry.Job = Task.Run(() => token.IsCancellationRequested ? null : Build(key), token); _running.Add(entry);
                }
                // The started entries are exactly the first ones after sorting, so one RemoveRange
                // takes them all out.
                _waiting.RemoveRange(0, started);
            }
            _removal.Clear();
            // Keys are gathered before unloading because Unload removes from _entries. With
            // UnloadDelay 3, a chunk last required at 10 is unloaded when now is 13.5. A running
            // entry stays in _running and its result is discarded later.
            foreach (var pair in _entries) if (now - pair.Value.LastRequired > UnloadDelay) _removal.Add(pair.Key);
            foreach (ChunkKey key in _removal) Unload(key);
        }

        /// <summary>
        /// Plain arrays that a worker thread can fill; Unity objects are created from them in
        /// Integrate.
        /// </summary>
        private sealed class Built { public Vector3[] Vertices; public Vector3[] Normals; public Color32[] Colors; public Vector4[] Layers; public object Extra; public int[] Triangles; public Vec3d Origin; public double MinRadius, MaxRadius; }
        private Built Build(ChunkKey key)
        {
            PatchMeshData patch = PatchBuilder.Build(_terrain, key, _segments, _optionsFor(key)); int n = patch.VertexCount;
            // Material/colour conversion runs on the worker thread; render objects remain main-thread only.
            var built = new Built { Vertices = new Vector3[n], Triangles = patch.Triangles, Origin = patch.Origin, MinRadius = patch.MinRadius, MaxRadius = patch.MaxRadius };
            // Positions arrive as a flat array of doubles, three per vertex, so vertex 2 reads
            // entries 6, 7 and 8, which are then narrowed to float.
            for (int i = 0; i < n; i++) built.Vertices[i] = new Vector3((float)patch.Vertices[i * 3], (float)patch.Vertices[i * 3 + 1], (float)patch.Vertices[i * 3 + 2]);
            if (patch.Normals != null) { built.Normals = new Vector3[n]; for (int i = 0; i < n; i++) built.Normals[i] = new Vector3((float)patch.Normals[i * 3], (float)patch.Normals[i * 3 + 1], (float)patch.Normals[i * 3 + 2]); }
            // Three float components per vertex pass through Color, with alpha fixed at 1, and are
            // converted to Color32.
            if (patch.Colors != null) { built.Colors = new Color32[n]; for (int i = 0; i < n; i++) built.Colors[i] = new Color(patch.Colors[i * 3], patch.Colors[i * 3 + 1], patch.Colors[i * 3 + 2], 1); }
            // Layer data uses four floats per vertex and is stored in UV channel 2 by Integrate.
            if (patch.Layers != null) { built.Layers = new Vector4[n]; for (int i = 0; i < n; i++) built.Layers[i] = new Vector4(patch.Layers[i * 4], patch.Layers[i * 4 + 1], patch.Layers[i * 4 + 2], patch.Layers[i * 4 + 3]); }
            // Higher layers extend the neutral chunk with provider-owned data on the worker thread.
            if (BuildExtra != null) built.Extra = BuildExtra(key);
            return built;
        }

        private void Integrate(Entry entry, Built built, bool bakeAsync)
        {
            // A null payload comes from a job that saw cancellation; no objects are created and
            // the entry stays unloaded.
            if (built == null) return;
            var mesh = new Mesh { name = _namePrefix + entry.Key.Id };
            // 16-bit indices address at most 65536 vertices, so larger meshes switch to 32-bit
            // indices.
            if (built.Vertices.Length > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(built.Vertices);
            if (built.Normals != null) mesh.SetNormals(built.Normals);
            if (built.Colors != null) mesh.SetColors(built.Colors);
            if (built.Layers != null) mesh.SetUVs(2, built.Layers);
            mesh.SetTriangles(built.Triangles, 0, true);
            GameObject go = new GameObject(_namePrefix + entry.Key.Id) { layer = _layer };
            // The object is parented without keeping world position, then placed from the
            // double-precision origin converted to the current floating-origin frame.
            go.transform.SetParent(_parent, false); entry.Origin = built.Origin;
            go.transform.position = FloatingOrigin.ToLocal(built.Origin);
            // A chunk with no material or no vertices gets no renderer but still gets a GameObject
            // and, when colliders are enabled, a collider.
            if (_material != null && built.Vertices.Length != 0)
            {
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                entry.Renderer = go.AddComponent<MeshRenderer>();
                entry.Renderer.sharedMaterial = _material;
                entry.Renderer.enabled = entry.Visible;
            }
            entry.GameObject = go; entry.Mesh = mesh;
            // The payload is kept until MarkReady so its Extra survives an asynchronous bake.
            entry.Data = built;
            if (!_colliders) MarkReady(entry);
            else if (bakeAsync)
            {
                // Cook off-thread; assign the baked mesh on the main thread.
                entry.Bake = new BakeJob { MeshId = mesh.GetInstanceID(), Options = CookingOptions }.Schedule();
                entry.Baking = true; _baking.Add(entry);
            }
            else AttachCollider(entry);
        }
        /// <summary>
        /// Complete waits for the job; Update calls this only once the bake reports completion,
        /// whereas EnsureLoadedNow may block here.
        /// </summary>
        private void FinishBake(Entry entry) { entry.Bake.Complete(); entry.Baking = false; _baking.Remove(entry); AttachCollider(entry); }

        private void AttachCollider(Entry entry)
        {
            MeshCollider collider = entry.GameObject.AddComponent<MeshCollider>();
            collider.cookingOptions = CookingOptions;
            collider.sharedMesh = entry.Mesh;
            MarkReady(entry);
        }

        /// <summary>
        /// Publishes a chunk to viewport-layer transition observers; a throwing observer invalidates the chunk.
        /// </summary>
        private void MarkReady(Entry entry)
        {
            // Extra is handed out once and the payload is then released, so the vertex arrays are
            // not kept after publishing.
            entry.Ready = true; LoadedCount++; TotalBuilt++;
            object extra = entry.Data?.Extra; entry.Data = null;
            try { ChunkLoaded?.Invoke(entry.Key, entry.GameObject, extra); }
            catch (Exception error)
            {
                // The build count is undone; LoadedCount is undone by PrepareInvalidation because
                // Ready is already set, and Unload then skips a second decrement.
                Debug.LogException(error); TotalBuilt--;
                try { InvalidateEntry(entry); }
                catch (Exception cleanup) { throw new AggregateException("terrain_chunk_attachment_cleanup_failed", error, cleanup); }
                // The observer's exception propagates to the caller, ending the current Update or
                // EnsureLoadedNow call at this point.
                throw;
            }
        }

        /// <summary>
        /// Removes a chunk from ready-state accounting and hides it before synchronous domain cleanup has had a
        /// chance to throw and before the renderer object is destroyed.
        /// </summary>
        internal void PrepareInvalidation(ChunkKey key)
        {
            // Returns at once for unknown or already invalidated keys, so calling it twice changes
            // counts only once.
            if (!_entries.TryGetValue(key, out Entry entry) || entry.Invalidated) return;
            entry.Invalidated = true; _waiting.Remove(entry) ; if (entry.Ready) LoadedCount--;
            if (entry.GameObject != null) entry.GameObject.SetActive(false);
        }
        internal void BeginInvalidationBatch(IReadOnlyList<ChunkKey> keys)
        {
            // Every key is checked before any is added, so a conflict leaves the fence unchanged.
            foreach (ChunkKey key in keys) if (_invalidationFence.Contains(key)) throw new InvalidOperationException("terrain_chunk_invalidation_in_progress");
            foreach (ChunkKey key in keys) _invalidationFence.Add(key);
        }
        internal void EndInvalidationBatch(IReadOnlyList<ChunkKey> keys) { foreach (ChunkKey key in keys) _invalidationFence.Remove(key); }
        internal void EnsureNoInvalidationBatch() { if (_invalidationFence.Count != 0) throw new InvalidOperationException("terrain_chunk_invalidation_in_progress"); }
        internal void EnsureUsable() { if (_disposing) throw new InvalidOperationException("terrain_chunk_disposal_in_progress"); if (_disposed) throw new ObjectDisposedException(nameof(TerrainChunkSet)); }
        internal void EnsureCanDispose() { EnsureNoInvalidationBatch(); if (_disposing) throw new InvalidOperationException("terrain_chunk_disposal_in_progress"); }
        internal static void ThrowCleanupFailures(List<Exception> errors, string message)
        {
            // A single failure is rethrown with its original stack trace, several are wrapped
            // together, and an empty list throws nothing.
            if (errors.Count == 1) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(errors[0]).Throw();
            if (errors.Count > 1) throw new AggregateException(message, errors);
        }

        /// <summary>Invalidates and destroys the chunk currently held under a key.</summary>
        internal void Invalidate(ChunkKey key) { if (_entries.TryGetValue(key, out Entry entry)) InvalidateEntry(entry); }

        /// <summary>Invalidates this exact entry, leaving any replacement under the same key untouched.</summary>
        private void InvalidateEntry(Entry entry)
        {
            // Returns when the key now holds a different entry, which protects a replacement
            // created under the same key.
            if (!_entries.TryGetValue(entry.Key, out Entry current) || !ReferenceEquals(current, entry)) return;
            PrepareInvalidation(entry.Key);
            // Checks identity again before unloading so only this exact entry is removed.
            if (_entries.TryGetValue(entry.Key, out current) && ReferenceEquals(current, entry)) Unload(entry.Key);
        }

        private void Unload(ChunkKey key)
        {
            if (!_entries.TryGetValue(key, out Entry entry)) return;
            _entries.Remove(key); _waiting.Remove(entry);
            // The bake must complete before the mesh it reads is destroyed below.
            if (entry.Baking) { entry.Bake.Complete(); entry.Baking = false; _baking.Remove(entry); }
            try
            {
                if (entry.Ready)
                {
                    // An invalidated entry was already subtracted by PrepareInvalidation.
                    if (!entry.Invalidated) LoadedCount--;
                    // Internal cleanup runs before public observers; if either throws, the finally
                    // block still destroys the objects.
                    ChunkCleanup?.Invoke(key);
                    if (entry.GameObject != null) ChunkUnloading?.Invoke(key, entry.GameObject);
                }
            }
            finally
            {
                // Destroy takes effect later in the frame, so the object is deactivated first to
                // remove it from view immediately.
                if (entry.GameObject != null) { entry.GameObject.SetActive(false); GameObject.Destroy(entry.GameObject); }
                UnityEngine.Object.Destroy(entry.Mesh); entry.GameObject = null;
            }
        }

        /// <summary>
        /// Per-key state shared by the queue lists and the dictionary; list membership and the Job,
        /// Baking and Ready fields show which stage it is in.
        /// </summary>
        private sealed class Entry
        {
            public ChunkKey Key;
            public GameObject GameObject;
            public Mesh Mesh;
            public MeshRenderer Renderer;
            public Vec3d Origin;
            public Task<Built> Job;
            public JobHandle Bake;
            public bool Baking;
            public Built Data;
            public float LastRequired;
            public double Priority;
            public bool Ready;
            public bool Invalidated;
            /// <summary>
            /// Loaded means built, collider attached when required, published and not invalidated.
            /// </summary>
            public bool Loaded { get => GameObject != null && Ready && !Invalidated; }
            public bool Visible = true;
        }

        /// <summary>
        /// Unity job that pre-cooks the collider data for a mesh, identified by instance id, off
        /// the main thread.
        /// </summary>
        private struct BakeJob : IJob { public int MeshId; public MeshColliderCookingOptions Options; public void Execute() => Physics.BakeMesh(MeshId, false, Options); }

        /// <summary>Cancels pending builds and unloads every chunk.</summary>
        public void Dispose()
        {
            // Throws while an invalidation batch is open or while disposal is running; a call
            // after disposal has finished returns without doing anything.
            EnsureCanDispose();
            if (_disposed) return;
            _disposing = true;
            var errors = new List<Exception>();
            try
            {
                FloatingOrigin.Shifted -= OnOriginShifted;
                // Cancellation stops jobs that have not started; jobs already running finish and
                // their results are never integrated because _running is cleared.
                try { _cancellation.Cancel(); } catch (Exception error) { errors.Add(error); }
                // Keys are copied because Unload removes entries from the dictionary during the
                // loop.
                foreach (ChunkKey key in new List<ChunkKey>(_entries.Keys))
                {
                    try { Unload(key); }
                    catch (Exception error) { errors.Add(error); }
                }
            }
            finally { _running.Clear(); _disposed = true; _disposing = false; }
            ThrowCleanupFailures(errors, "terrain_chunk_disposal_failed");
        }
    }
}
