/*
 * Streams scattered vegetation around the camera and draws it as GPU-instanced meshes. Each Update
 * does several things in order: it re-queries the needed (chunk, layer) cells when the camera
 * moved or the detail scale changed, turns change notifications into rebuild requests, and
 * collects finished background cell builds before starting new ones. It then advances at most one
 * group upload and draws. Cells are built on thread-pool tasks into CellData whose matrices are
 * relative to the cell origin. Cells are then merged per RenderGroup (grandparent chunk plus
 * layer) by a background PrepareUpload. The result is staged into DrawBatches on the main thread
 * under a time budget and swapped in only if the group's Revision is unchanged. Draw submits each
 * batch directly, or in coalesced mode packs compatible batches into shared SubmissionBuckets;
 * floating-origin shifts rewrite the uploaded matrices in place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace forever.Terrain.Unity {
    public sealed class VegetationRenderer : IDisposable {
        /// <summary>
        /// Prefix that ResourcePathFor puts before bare mesh names; names that already contain '/'
        /// are used as complete Resources paths.
        /// </summary>
        public const string MeshResourcePath = "LowpolyNatureBundle/Prefab/";
        /// <summary>
        /// Read once in the constructor; ParseSubmissionMode accepts unset, empty, "legacy" or
        /// "coalesced" and throws on anything else.
        /// </summary>
        public const string SubmissionModeEnvironment = "FOREVER_VEGETATION_SUBMISSION";
        /// <summary>
        /// Cached shader property ID of the per-instance tint array written into every
        /// MaterialPropertyBlock.
        /// </summary>
        static readonly int TintId = Shader.PropertyToID("_Tint");
        /// <summary>
        /// Instances per DrawMeshInstanced call, which is Unity's per-call matrix limit; for
        /// example 2500 instances of one key become batches of 1023, 1023 and 454.
        /// </summary>
        const int BatchSize = 1023;
        /// <summary>
        /// Indexed by (byte)layer: the distance along the instance's up axis, times its scale, that
        /// procedural meshes are pushed into the ground; imported bundle meshes use 0. With 0.1 and
        /// scale 2 the mesh sits 0.2 units lower.
        /// </summary>
        static readonly float[] Sink = { 0.15f, 0.1f, 0.2f, 0.02f, 0.05f };
        /// <summary>
        /// One view distance per layer, multiplied by DetailScale and reduced by camera height in
        /// Requery; SetRanges only accepts an array of exactly this length.
        /// </summary>
        public readonly float[] Ranges = { 380f, 150f, 180f, 60f, 55f };
        public float DetailScale { get; set; } = 1f;
        /// <summary>
        /// A -1 sentinel never equals a real DetailScale, so the first Update and any Update after
        /// SetRanges changed a value always re-query.
        /// </summary>
        float queriedDetailScale = -1f;
        /// <summary>
        /// Upper bound on background cell builds in flight; StartJobs stops launching at this
        /// count.
        /// </summary>
        public int MaxConcurrentJobs = 2;
        /// <summary>
        /// The camera must move farther than this from the last query position (compared squared)
        /// before Requery runs again.
        /// </summary>
        public float RequeryDistance = 8f;
        /// <summary>
        /// Minimum seconds between Rebuild calls while uploads are pending; the default 0 allows
        /// one Rebuild per Update.
        /// </summary>
        public float RebuildInterval;
        /// <summary>
        /// Seconds between passes that re-request every growing cell; changed-cell notifications
        /// are handled every Update regardless.
        /// </summary>
        public float GrowthRefreshInterval = 2f;
        /// <summary>
        /// Render layer given to every DrawMeshInstanced call and used as the layer argument when
        /// listing local lights.
        /// </summary>
        public int Layer;
        private readonly VegetationScatter scatter;
        /// <summary>
        /// False when there is no graphics device; the constructor then returns before subscribing
        /// to events and Update returns immediately.
        /// </summary>
        private readonly bool enabled;
        /// <summary>
        /// The single group upload in progress, spanning several Rebuild calls; null when no upload
        /// is active.
        /// </summary>
        private UploadWork activeUpload;
        /// <summary>
        /// Maps a prefab path to a GameObject for imported keys; when null, imported keys never
        /// resolve and are warned about once.
        /// </summary>
        private readonly Func<string, GameObject> bundlePrefabResolver;
        /// <summary>
        /// Set whenever a group is queued for upload; Rebuild recomputes it so it stays true until
        /// the queue and the active upload are both empty.
        /// </summary>
        private bool dirty;
        private Shader shader;
        private Material grassMaterial;
        private Material fruitMaterial;
        private Mesh grassMesh;
        /// <summary>
        /// Output of one background Build. Matrices and Tints are parallel lists under the same
        /// species*256+variant key, and their translations are relative to Origin, the cell centre
        /// on the terrain sphere.
        /// </summary>
        sealed class CellData { public int Count; public Vec3d Origin; public readonly Dictionary<int, List<Matrix4x4>> Matrices = new(); public readonly Dictionary<int, List<Vector4>> Tints = new(); public readonly List<VegetationInstance> Instances = new(); }
        /// <summary>
        /// Task and Cancellation are non-null only while a build runs; Data keeps the last
        /// successful build; Requeue records a refresh request that arrived during a build.
        /// </summary>
        sealed class CellEntry { public Task<CellData> Task; public CancellationTokenSource Cancellation; public CellData Data; public double Priority; public bool Requeue; public RenderGroup Group; public (ChunkKey Cell, VegetationLayer Layer) Key; }
        /// <summary>
        /// Revision rises on every MarkUpload and lets an in-flight upload detect it is stale;
        /// Queued prevents duplicate queue entries; Batches and Uploaded are what Draw and the
        /// snapshot queries see; Count is the instance total of those Batches.
        /// </summary>
        sealed class RenderGroup { public bool Queued; public int Revision; public int Count; public readonly HashSet<CellEntry> Cells = new(); public List<DrawBatch> Batches = new(); public VegetationRenderSnapshot Uploaded = new(); }
        /// <summary>
        /// Shift is the cell origin converted to the floating-origin frame when the upload starts;
        /// the worker adds it to each cell-relative translation.
        /// </summary>
        sealed class UploadCell { public (ChunkKey Cell, VegetationLayer Layer) Key; public CellData Data; public Vector3 Shift; }
        /// <summary>
        /// MeshBounds is read on the main thread in StartUpload so that the worker in PrepareUpload
        /// works only on plain values.
        /// </summary>
        sealed class UploadPrototype { public Prototype Prototype; public Bounds MeshBounds; }
        sealed class PreparedDrawBatch { public Prototype Prototype; public Matrix4x4[] Matrices; public Vector4[] Tints; public Bounds Bounds; }
        sealed class PreparedUpload { public int Count; public double PreparationMilliseconds; public readonly List<PreparedDrawBatch> Batches = new(); public readonly VegetationRenderSnapshot Uploaded = new(); }
        /// <summary>
        /// Carries one group's upload across frames: Revision is the group's value at start,
        /// StagedBatches grows in budgeted steps, and NextBatch is the next prepared batch to
        /// stage.
        /// </summary>
        sealed class UploadWork { public RenderGroup Group; public Task<PreparedUpload> Task; public PreparedUpload Prepared;
            public List<DrawBatch> StagedBatches; public int NextBatch;
            public int Revision; }
        /// <summary>
        /// Up to BatchSize instances of one prototype; Bounds encloses all of them in the
        /// floating-origin frame and drives frustum and light tests, and Block carries their tints.
        /// </summary>
        sealed class DrawBatch { public Prototype Prototype; public Matrix4x4[] Matrices; public MaterialPropertyBlock Block; public Vector4[] Tints; public Bounds Bounds; }
        /// <summary>
        /// One mesh and material pair to draw per instance key; SubMesh -1 draws every submesh,
        /// LocalTransform is applied before each instance matrix, and Bucket caches the coalescing
        /// bucket.
        /// </summary>
        sealed class Prototype {
            public Mesh Mesh; public Material Material; public ShadowCastingMode Shadows; public bool ClimateColor;
            public SubmissionBucket Bucket;
            public int SubMesh = -1;
            public Matrix4x4 LocalTransform = Matrix4x4.identity;
            public bool ReceiveShadows = true;
        }
        /// <summary>
        /// The species*256+variant key whose Resolve took longest during the last StartUpload, or
        /// -1 when none was resolved.
        /// </summary>
        public int LastUploadResolveWorstKey { get; private set; } = -1;
        /// <summary>
        /// Groups batches that share mesh, material, submesh and shadow settings within one frame.
        /// Members holds this frame's batches and Packed the list last copied into the reusable
        /// Matrices, Tints, Blocks and Counts arrays, of which the first Targets are valid.
        /// </summary>
        sealed class SubmissionBucket {
            public Mesh Mesh; public Material Material; public int SubMesh; public ShadowCastingMode Shadows; public bool ReceiveShadows;
            public bool Active; public int Targets;
            public readonly List<DrawBatch> Members = new();
            public readonly List<DrawBatch> Packed = new();
            /// <summary>
            /// Compared with submissionEpoch; an origin shift makes the packed copies hold old
            /// translations, so a mismatch forces Pack even when the member list is the same.
            /// </summary>
            public int PackedEpoch = -1;
            public readonly List<Matrix4x4[]> Matrices = new();
            public readonly List<Vector4[]> Tints = new();
            public readonly List<MaterialPropertyBlock> Blocks = new();
            public readonly List<int> Counts = new();
        }
        /// <summary>
        /// Every cell and layer pair the last Requery asked for, whether built, queued or building.
        /// </summary>
        private readonly Dictionary<(ChunkKey Cell, VegetationLayer Layer), CellEntry> cells = new();
        /// <summary>
        /// Keyed by GroupKey, so each entry collects the cells of one grandparent chunk on one
        /// layer.
        /// </summary>
        private readonly Dictionary<(ChunkKey Cell, VegetationLayer Layer), RenderGroup> groups = new();
        /// <summary>
        /// FIFO of groups waiting for upload; a group appears at most once because of
        /// RenderGroup.Queued.
        /// </summary>
        private readonly Queue<RenderGroup> uploads = new();
        private readonly List<CellEntry> jobs = new();
        /// <summary>
        /// Cells waiting to build, sorted so the smallest priority value sits last, where StartJobs
        /// takes from; keys appended by Refresh land last and therefore build next.
        /// </summary>
        private readonly List<(ChunkKey Cell, VegetationLayer Layer)> queue = new();
        /// <summary>
        /// Resolve results by species*256+variant; a cached null marks a missing Resources mesh so
        /// it is not looked up again.
        /// </summary>
        private readonly Dictionary<int, Prototype[]> prototypes = new();
        private readonly Dictionary<int, Bounds> localBounds = new();
        /// <summary>
        /// Instancing-enabled copies of bundle materials, keyed by source material so every prefab
        /// using one source shares one copy.
        /// </summary>
        private readonly Dictionary<Material, Material> bundleMaterials = new();
        private readonly Dictionary<Texture, Material> materials = new();
        private readonly Dictionary<Texture, Material> cutoutGrassMaterials = new();
        /// <summary>
        /// Mesh keys already warned about, so each missing mesh logs a single warning.
        /// </summary>
        private readonly HashSet<string> missing = new();
        private readonly List<ChunkKey> query = new();
        /// <summary>
        /// Starts far from any camera so the first Update's distance check already triggers
        /// Requery.
        /// </summary>
        private Vector3 lastQuery = new(float.MaxValue, 0, 0);
        private float lastRebuild = float.NegativeInfinity;
        private readonly List<Mesh> fruitMeshes = new();
        /// <summary>
        /// Filled by OnDeltasChanged, which only enqueues; RefreshChanged drains it on the Update
        /// path.
        /// </summary>
        private readonly ConcurrentQueue<(ChunkKey Cell, VegetationLayer Layer)> changed = new();
        private readonly List<(ChunkKey Cell, VegetationLayer Layer)> growing = new();
        private readonly Plane[] frustum = new Plane[6];
        /// <summary>
        /// Buckets are keyed by every setting that must match for batches to share one instanced
        /// draw.
        /// </summary>
        private readonly Dictionary<(Mesh Mesh, Material Material, int SubMesh, ShadowCastingMode Shadows, bool ReceiveShadows), SubmissionBucket> buckets = new();
        private readonly List<SubmissionBucket> activeBuckets = new();
        /// <summary>
        /// One entry per active point or spot light: xyz is its position and w its range.
        /// </summary>
        private readonly List<Vector4> localLights = new();
        /// <summary>
        /// Scratch lists reused by every Pack call to avoid per-frame allocation.
        /// </summary>
        private readonly List<VegetationSubmissionPacking.Segment> segments = new();
        private readonly List<int> sourceCounts = new();
        private readonly List<int> targetCounts = new();
        private readonly List<Matrix4x4[]> sourceMatrices = new();
        private readonly List<Vector4[]> sourceTints = new();
        /// <summary>
        /// Active reflection probes, seeded at construction and kept current by
        /// OnReflectionProbeChanged.
        /// </summary>
        private readonly HashSet<ReflectionProbe> reflectionProbes = new();
        /// <summary>
        /// Loads the instanced shader, subscribes to delta, origin and probe events, and fixes the
        /// submission mode; with no graphics device only the fields are set.
        /// </summary>
        public VegetationRenderer(VegetationScatter scatter, int layer = 0,
            Func<string, GameObject> bundlePrefabResolver = null) {
            this.scatter = scatter;
            this.bundlePrefabResolver = bundlePrefabResolver;
            this.Layer = layer;
            enabled = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
            if (!enabled) return;
            shader = Resources.Load<Shader>("ForeverVegetationInstanced");
            // Falls back to the built-in Standard shader when the custom shader is missing or
            // unsupported.
            if (shader == null || !shader.isSupported) shader = Shader.Find("Standard");
            scatter.Deltas.Changed += OnDeltasChanged;
            FloatingOrigin.Shifted += OnOriginShifted;
            ReflectionProbe.reflectionProbeChanged += OnReflectionProbeChanged;
            // Existing probes are collected once here; later additions and removals arrive through
            // the reflectionProbeChanged event.
            foreach (var probe in UnityEngine.Object.FindObjectsByType<ReflectionProbe>(FindObjectsInactive.Exclude,
                FindObjectsSortMode.None))
                if (probe.isActiveAndEnabled) reflectionProbes.Add(probe);
            // An unrecognised value in the environment variable throws ArgumentException from
            // ParseSubmissionMode.
            SubmissionMode = ParseSubmissionMode(Environment.GetEnvironmentVariable(SubmissionModeEnvironment));
            // A/B must be visibly different; this default is otherwise opaque.
            if (SubmissionMode != VegetationSubmissionMode.Legacy)
                Debug.Log($"[Vegetation] submission mode {SubmissionMode}");
        }

        /// <summary>
        /// Matching is exact and case-sensitive: null or "" gives Legacy, "coalesced" gives
        /// CoalescedVisible, and "Coalesced" throws.
        /// </summary>
        public static VegetationSubmissionMode ParseSubmissionMode(string value) {
            if (string.IsNullOrEmpty(value) || value == "legacy") return VegetationSubmissionMode.Legacy;
            if (value == "coalesced") return VegetationSubmissionMode.CoalescedVisible;
            throw new ArgumentException(
                $"{SubmissionModeEnvironment} must be 'legacy' or 'coalesced'", nameof(value));
        }

        /// <summary>
        /// Moves every uploaded matrix translation and bounds centre by -delta, so a batch at m03 =
        /// 105 ends at 5 after a delta of (100, 0, 0); lastQuery moves too, so the next distance
        /// check compares positions in the same frame.
        /// </summary>
        void OnOriginShifted(Vector3 delta) {
            lastQuery -= delta;
            // Advancing the epoch makes SubmitBuckets repack every bucket, because packed copies
            // were taken before this shift.
            submissionEpoch++;
            foreach (var group in groups.Values) foreach (var batch in group.Batches) {
                for (var i = 0; i < batch.Matrices.Length; i++) {
                    batch.Matrices[i].m03 -= delta.x; batch.Matrices[i].m13 -= delta.y;
                    batch.Matrices[i].m23 -= delta.z;
                }
                batch.Bounds.center -= delta;
            }
            // Positions are authoritative; uploaded render matrices follow them.
            if (activeUpload != null) MarkUpload(activeUpload.Group);
        }

        /// <summary>
        /// Only counts and enqueues, leaving all dictionary changes to RefreshChanged during
        /// Update.
        /// </summary>
        void OnDeltasChanged(ChunkKey cell, VegetationLayer layer) {
            Interlocked.Increment(ref changedCellNotifications);
            changed.Enqueue((cell, layer));
        }

        /// <summary>
        /// Returns false for cells that are no longer tracked. A cell that is building is flagged
        /// with Requeue and re-added by CollectJobs; otherwise it is appended once to the queue
        /// without re-sorting, so it builds before older entries.
        /// </summary>
        private bool Refresh((ChunkKey Cell, VegetationLayer Layer) key) {
            if (!cells.TryGetValue(key, out var entry)) return false;
            if (entry.Task != null) { entry.Requeue = true; return true; }
            if (!queue.Contains(key)) queue.Add(key);
            return true;
        }

        /// <summary>
        /// Drains every pending change notification each call, but polls growing cells only every
        /// GrowthRefreshInterval seconds.
        /// </summary>
        void RefreshChanged(float now) {
            using (new ProfilerSample("Vegetation.RefreshChanged.Queue"))
                while (changed.TryDequeue(out var key)) Refresh(key);

            // lastGrowthRefresh starts at 0, so the first growth pass waits until now reaches
            // GrowthRefreshInterval.
            if (now - lastGrowthRefresh < GrowthRefreshInterval) return;
            lastGrowthRefresh = now;

            using var growthSample = new ProfilerSample("Vegetation.RefreshChanged.Growth");
            growing.Clear();
            // Fills the list for the current scatter time; the counter below counts only cells
            // this renderer still tracks.
            scatter.Deltas.GrowingCells(growing, scatter.Deltas.Now);
            foreach (var key in growing)
                if (Refresh(key)) Interlocked.Increment(ref refreshedGrowingCells);
        }

        /// <summary>
        /// Validates all values before returning but writes each value as soon as it passes, and
        /// forces a re-query only when at least one range differs.
        /// </summary>
        public void SetRanges(float[] ranges) {
            if (ranges == null || ranges.Length != Ranges.Length)
                throw new ArgumentException("one range per vegetation layer expected", nameof(ranges));
            var changed = false;
            for (var i = 0; i < Ranges.Length; i++) {
                if (float.IsNaN(ranges[i]) || float.IsInfinity(ranges[i]) || ranges[i] < 0f)
                    throw new ArgumentOutOfRangeException(nameof(ranges), "ranges must be finite and non-negative");
                if (Ranges[i] == ranges[i]) continue;
                Ranges[i] = ranges[i];
                changed = true;
            }
            if (changed) queriedDetailScale = -1f;
        }

        public int CellCount => cells.Count;
        public int PendingCount => queue.Count + jobs.Count;
        public int ActiveJobs => jobs.Count;
        /// <summary>
        /// Counts queued groups plus the one in progress.
        /// </summary>
        public int PendingUploads => uploads.Count + (activeUpload == null ? 0 : 1);
        public int SpatialGroups => groups.Count;
        public int InstanceCount { get; private set; }
        public int SubmittedBatches { get; private set; }
        public int FrustumCulledBatches { get; private set; }
        public VegetationSubmissionMode SubmissionMode { get; set; }
        public int InstancedDrawCalls { get; private set; }
        public int CoalescedSourceBatches { get; private set; }
        public int CoalescedBatches { get; private set; }
        public int CoalesceSkippedClimate { get; private set; }
        public int CoalesceSkippedTransparent { get; private set; }
        public int CoalesceSkippedShadowOutsideView { get; private set; }
        public int CoalesceSkippedLocalLight { get; private set; }
        public int CoalesceSkippedSingle { get; private set; }
        public bool CoalesceBlockedByProbes => probesPresent;
        public int RepackedBuckets { get; private set; }
        public int LocalLightsSeen { get; private set; }
        /// <summary>
        /// Totals accumulated over every Draw since construction, unaffected by the per-frame
        /// counters being reset.
        /// </summary>
        public VegetationSubmissionCounters CaptureSubmissionCounters() => new() {
            DrawFrames = totalDrawFrames, CoalescedFrames = totalCoalescedFrames,
            ProbeBlockedFrames = totalProbeBlockedFrames,
            SubmittedBatches = totalSubmittedBatches,
            FrustumCulledBatches = totalFrustumCulledBatches,
            InstancedDrawCalls = totalInstancedDrawCalls,
            CoalescedSourceBatches = totalCoalescedSourceBatches,
            CoalescedBatches = totalCoalescedBatches,
            SkippedClimate = totalSkippedClimate, SkippedTransparent = totalSkippedTransparent,
            SkippedShadowOutsideView = totalSkippedShadowOutsideView,
            SkippedLocalLight = totalSkippedLocalLight, SkippedSingle = totalSkippedSingle,
            RepackedBuckets = totalRepackedBuckets,
            LocalLightQueries = totalLocalLightQueries, LocalLightsSeen = totalLocalLightsSeen
        };
        public long CompletedCellJobs => Interlocked.Read(ref completedCellJobs);
        public long ChangedCellNotifications => Interlocked.Read(ref changedCellNotifications);
        public long RefreshedGrowingCells => Interlocked.Read(ref refreshedGrowingCells);
        /// <summary>
        /// Uses Interlocked reads so each 64-bit counter is read whole even while Build threads
        /// update completedCellJobs.
        /// </summary>
        public VegetationWorkCounters CaptureWorkCounters() =>
            new(Interlocked.Read(ref completedCellJobs), Interlocked.Read(ref changedCellNotifications),
                Interlocked.Read(ref refreshedGrowingCells));
        public double LastUploadMilliseconds { get; private set; }
        public double LastUploadPreparationMilliseconds { get; private set; }
        public double LastUploadResolveMilliseconds { get; private set; }
        public double LastUploadResolveMaxItemMilliseconds { get; private set; }
        public double LastUploadApplyMilliseconds { get; private set; }
        public double LastQueryMilliseconds { get; private set; }
        public double LastDrawMilliseconds { get; private set; }
        float lastGrowthRefresh;
        long completedCellJobs;
        long changedCellNotifications;
        long refreshedGrowingCells;
        /// <summary>
        /// Advanced on every origin shift; SubmissionBucket.PackedEpoch is compared with it.
        /// </summary>
        int submissionEpoch;
        /// <summary>
        /// Result of the last Draw's probe check; only set true when coalesced mode was requested
        /// and a camera existed.
        /// </summary>
        bool probesPresent;
        long totalDrawFrames, totalCoalescedFrames, totalProbeBlockedFrames;
        long totalSubmittedBatches, totalFrustumCulledBatches, totalInstancedDrawCalls;
        long totalCoalescedSourceBatches, totalCoalescedBatches;
        long totalSkippedClimate, totalSkippedTransparent, totalSkippedShadowOutsideView;
        long totalSkippedLocalLight, totalSkippedSingle;
        long totalRepackedBuckets;
        long totalLocalLightQueries, totalLocalLightsSeen;
        /// <summary>
        /// Order matters. Requery runs before RefreshChanged, so notifications for cells it just
        /// dropped are ignored, and CollectJobs runs before StartJobs so finished builds free their
        /// slots. The whole update is skipped while the camera's world position is within 0.001 of
        /// the world origin.
        /// </summary>
        public void Update(Vector3 camera, float now) {
            if (!enabled || FloatingOrigin.ToWorld(camera).LengthSquared < 1e-6) return;
            // The radius follows the quality preset while remaining a distance presentation cap.
            if (queriedDetailScale != DetailScale || (camera - lastQuery).sqrMagnitude > RequeryDistance * RequeryDistance) {
                queriedDetailScale = DetailScale;
                lastQuery = camera;
                using var requerySample = new ProfilerSample("Vegetation.Update.Requery");
                Requery(camera);
            }
            using (new ProfilerSample("Vegetation.Update.RefreshChanged"))
                RefreshChanged(now);
            using (new ProfilerSample("Vegetation.Update.CollectJobs"))
                CollectJobs();
            using (new ProfilerSample("Vegetation.Update.StartJobs"))
                StartJobs();
            // Timings reset each frame so frames without a Rebuild report zero upload cost.
            LastUploadMilliseconds = LastUploadResolveMilliseconds = LastUploadResolveMaxItemMilliseconds =
                LastUploadApplyMilliseconds = LastUploadPreparationMilliseconds = 0;
            LastUploadResolveWorstKey = -1;
            // Rebuild runs only while work is pending and at most once per RebuildInterval; it
            // recomputes dirty itself.
            if (dirty && now - lastRebuild >= RebuildInterval) {
                lastRebuild = now; dirty = false;
                using (new ProfilerSample("Vegetation.Update.Rebuild"))
                    Rebuild();
            }
            using (new ProfilerSample("Vegetation.Update.Draw"))
                Draw();
        }

        /// <summary>
        /// Records whether the profiler was on when the sample began, so EndSample is called
        /// exactly when BeginSample was, even if profiling is toggled in between.
        /// </summary>
        struct ProfilerSample : IDisposable {
            readonly bool enabled;
            public ProfilerSample(string name) {
                enabled = UnityEngine.Profiling.Profiler.enabled;
                if (enabled) UnityEngine.Profiling.Profiler.BeginSample(name);
            }
            public void Dispose() {
                if (enabled) UnityEngine.Profiling.Profiler.EndSample();
            }
        }
        /// <summary>
        /// Works out the camera height above the terrain surface and, for each layer, the ground
        /// distance still inside its range; it then asks IcoSphere for cells within that angle of
        /// the view direction and reconciles the result with the tracked cells.
        /// </summary>
        void Requery(Vector3 camera) {
            var stopwatch = Stopwatch.StartNew();
            var c = FloatingOrigin.ToWorld(camera); var groundHeight = scatter.Terrain.Height(c); double r = scatter.Terrain.Radius + groundHeight;
            double height = Math.Max(0, c.Length - r);
            HashSet<(ChunkKey, VegetationLayer)> needed = new();
            Dictionary<(ChunkKey, VegetationLayer), double> priority = new();
            var view = c.Normalized();
            using (new ProfilerSample("Vegetation.Requery.CellQuery")) {
                for (var i = 0; i < Ranges.Length; i++) {
                    // With range 150, DetailScale 1 and a camera 30 above ground the horizon is
                    // 120; a camera 150 or more above ground queries no cells for this layer.
                    double horizon = Ranges[i] * DetailScale - height; if (horizon <= 0) continue;
                    query.Clear();
                    // Converts the ground distance to an angle on the sphere; for example 120 over
                    // a terrain radius of 1000 gives 0.12 radians.
                    IcoSphere.Query(view, horizon / scatter.Terrain.Radius, scatter.CellDepth, query);
                    foreach (var cell in query) {
                        var key = (cell, (VegetationLayer)(byte)i);
                        needed.Add(key);
                        // Priority is the arc distance from the view direction to the cell centre
                        // plus 20 per layer index; a cell 0.05 rad away on a radius of 1000 in
                        // layer 2 scores 50 + 40 = 90.
                        priority[key] = (Vec3d.Angle(view, IcoSphere.Center(cell)) * scatter.Terrain.Radius + (i == 0 ? 0 : 20 * i));
                    }
                }
            }
            using (new ProfilerSample("Vegetation.Requery.ReconcileCells")) {
                // Stale cells are collected first because the loop cannot remove from cells while
                // enumerating it.
                var stale = new List<(ChunkKey Cell, VegetationLayer Layer)>();
                foreach (var entry in cells)
                    if (!needed.Contains(entry.Key)) stale.Add(entry.Key);
                foreach (var key in stale) {
                    var entry = cells[key];
                    // Cancels a running build; CollectJobs later finds the entry outside its group
                    // and discards the result.
                    entry.Cancellation?.Cancel();
                    entry.Group.Cells.Remove(entry);
                    // The last cell of a group takes the whole group with it and removes its
                    // instances from InstanceCount; otherwise the survivors are re-uploaded
                    // without this cell.
                    if (entry.Group.Cells.Count == 0) {
                        groups.Remove(GroupKey(key));
                        InstanceCount -= entry.Group.Count;
                        entry.Group.Count = 0;
                        entry.Group.Batches.Clear();
                        entry.Group.Uploaded.Clear();
                    } else MarkUpload(entry.Group);
                    cells.Remove(key);
                }
                // Drops pending builds for cells no longer needed, keeping the queue consistent
                // with cells.
                queue.RemoveAll(k => !needed.Contains(k));
                foreach (var key in needed) {
                    // Already tracked cells keep their data and only take the new priority.
                    if (cells.TryGetValue(key, out var entry)) { entry.Priority = priority[key]; continue; }
                    var groupKey = GroupKey(key);
                    if (!groups.TryGetValue(groupKey, out var group)) groups.Add(groupKey, group = new RenderGroup());
                    var added = new CellEntry { Priority = priority[key], Group = group, Key = key };
                    group.Cells.Add(added); cells.Add(key, added); queue.Add(key);
                }
                // Sorts by descending priority, so [90, 10, 50] becomes [90, 50, 10] and StartJobs
                // takes the 10 from the end first.
                queue.Sort((a, b) => cells[b].Priority.CompareTo(cells[a].Priority));
            }
            LastQueryMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
        }
        /// <summary>
        /// Cells that share a grandparent chunk and layer are uploaded and drawn as one group.
        /// </summary>
        static (ChunkKey Cell, VegetationLayer Layer) GroupKey((ChunkKey Cell, VegetationLayer Layer) key) =>
            (key.Cell.Parent.Parent, key.Layer);

        /// <summary>
        /// The revision rises even when the group is already queued, so an upload already started
        /// for it is recognised as stale.
        /// </summary>
        void MarkUpload(RenderGroup group) {
            group.Revision++;
            if (group.Queued) return;
            EnqueueUpload(group);
        }

        /// <summary>
        /// Queues without touching Revision, which lets AdvanceUpload retry a stale upload without
        /// invalidating anything else.
        /// </summary>
        void EnqueueUpload(RenderGroup group) {
            if (group.Queued) return;
            group.Queued = true; uploads.Enqueue(group); dirty = true;
        }

        /// <summary>
        /// Takes keys from the end of the sorted queue (nearest first) until the job limit; keys
        /// whose cell is gone or already building are dropped.
        /// </summary>
        void StartJobs() {
            while (jobs.Count < MaxConcurrentJobs && queue.Count > 0) {
                var key = queue[queue.Count - 1]; queue.RemoveAt(queue.Count - 1);
                if (!cells.TryGetValue(key, out var entry) || entry.Task != null) continue;
                entry.Cancellation = new CancellationTokenSource();
                var cancellation = entry.Cancellation.Token;
                // The token is captured into a local so the task never reads entry.Cancellation
                // after CollectJobs nulls it; passing it to Task.Run also cancels a task that has
                // not started yet.
                entry.Task = Task.Run(() => Build(key.Cell, key.Layer, cancellation), cancellation);
                jobs.Add(entry);
            }
        }
        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries still to be visited.
        /// </summary>
        void CollectJobs() {
            for (var i = jobs.Count - 1; i >= 0; i--) {
                var entry = jobs[i]; if (!entry.Task.IsCompleted) continue;
                jobs.RemoveAt(i); Interlocked.Increment(ref completedCellJobs);
                var active = entry.Group.Cells.Contains(entry);
                // A failed build only logs; the cell keeps any earlier Data and is not marked for
                // upload.
                if (entry.Task.IsFaulted) Debug.LogWarning($"[Vegetation] cell generation failed: {entry.Task.Exception?.GetBaseException().Message}");
                else if (!entry.Task.IsCanceled && active) { entry.Data = entry.Task.Result; MarkUpload(entry.Group); }
                // The token source is disposed only here, once its task has finished.
                entry.Task = null; entry.Cancellation.Dispose(); entry.Cancellation = null;
                // A refresh that arrived during the build queues the cell again, unless the cell
                // was dropped meanwhile.
                if (entry.Requeue && active) { entry.Requeue = false; if (!queue.Contains(entry.Key)) queue.Add(entry.Key); }
            }
        }

        /// <summary>
        /// Runs on a pool thread and checks the token before each instance. It groups placements by
        /// species*256+variant, so species 3, variant 2 gives 770; the key can only be split back
        /// exactly when the variant is below 256.
        /// </summary>
        CellData Build(ChunkKey cell, VegetationLayer layer, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            var data = new CellData { Origin = IcoSphere.Center(cell) * scatter.Terrain.Radius };
            var sink = Sink[(byte)layer];
            foreach (var instance in scatter.GetCell(cell, layer)) {
                token.ThrowIfCancellationRequested();
                data.Instances.Add(instance);
                var key = instance.Species * 256 + instance.Variant;
                if (!data.Matrices.TryGetValue(key, out var matrices)) {
                    data.Matrices.Add(key, matrices = new List<Matrix4x4>());
                    data.Tints.Add(key, new List<Vector4>());
                }
                // Imported models carry their original base. Additional sink is only for the procedural stand-ins.
                var imported = scatter.Catalog[instance.Species].Meshes[instance.Variant] is { } meshKey &&
                               TerrainDetailsDocument.IsImportedNatureKey(meshKey);
                matrices.Add(Placement(instance, imported ? 0f : sink, data.Origin));
                data.Tints[key].Add(new Vector4(instance.TintR, instance.TintG, instance.TintB, 1f));
                data.Count++;
            }
            return data;
        }

        /// <summary>
        /// Places the instance in absolute world coordinates by using a zero origin.
        /// </summary>
        public static Matrix4x4 Placement(in VegetationInstance instance, float sink) =>
            Placement(instance, sink, Vec3d.Zero);

        /// <summary>
        /// Builds an orthonormal basis with up along the position from the planet centre, turns it
        /// by Yaw degrees about up, scales every axis by Scale and puts the translation at the sunk
        /// position minus origin. For position (0, 0, 10) the helper becomes X, right = (0, 1, 0),
        /// forward = (1, 0, 0), and with sink 0.1 and scale 2 the translation is (0, 0, 9.8).
        /// </summary>
        public static Matrix4x4 Placement(in VegetationInstance instance, float sink, Vec3d origin) {
            var up = instance.Position.Normalized();
            // Near the Z poles, crossing with Z would give a near-zero vector, so X is used
            // instead.
            var helper = Math.Abs(up.Z) < 0.9 ? new Vec3d(0, 0, 1) : new Vec3d(1, 0, 0);
            var right = Vec3d.Cross(up, helper).Normalized();
            var forward = Vec3d.Cross(right, up);
            var yaw = instance.Yaw * (Math.PI / 180.0);
            var rightYaw = right * Math.Cos(yaw) + forward * Math.Sin(yaw);
            var forwardYaw = Vec3d.Cross(rightYaw, up);
            var s = instance.Scale;
            var position = instance.Position - up * (sink * s) - origin;
            // Each Vector4 argument is a matrix column: the x, y and z axes scaled by s, then the
            // translation with w = 1.
            return new Matrix4x4(new Vector4((float)rightYaw.X * s, (float)rightYaw.Y * s, (float)rightYaw.Z * s, 0),
                new Vector4((float)up.X * s, (float)up.Y * s, (float)up.Z * s, 0),
                new Vector4((float)forwardYaw.X * s, (float)forwardYaw.Y * s, (float)forwardYaw.Z * s, 0),
                new Vector4((float)position.X, (float)position.Y, (float)position.Z, 1));
        }

        /// <summary>
        /// Does one step of upload work: either advances the active upload under a 4 ms budget
        /// counted from the start of this call, or starts the next queued group.
        /// </summary>
        void Rebuild() {
            var preparation = Stopwatch.StartNew();
            LastUploadMilliseconds = LastUploadResolveMilliseconds = LastUploadResolveMaxItemMilliseconds = LastUploadApplyMilliseconds = 0;
            LastUploadResolveWorstKey = -1;
            using (new ProfilerSample("Vegetation.Rebuild.UploadGroups")) {
                if (activeUpload != null) AdvanceUpload(activeUpload, preparation, 4);
                else StartUpload();
            }

            // Stays dirty while anything remains so the next eligible Update calls Rebuild again.
            dirty = uploads.Count > 0 || activeUpload != null;
            LastUploadMilliseconds = preparation.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Takes groups off the queue until one has cells and starts its upload. Cells without
        /// built data are skipped, and each distinct key is resolved on the main thread with the
        /// slowest resolution recorded. The merge is then handed to PrepareUpload on a worker, and
        /// only one group starts per call.
        /// </summary>
        void StartUpload() {
            while (uploads.Count > 0) {
                var group = uploads.Dequeue(); group.Queued = false; if (group.Cells.Count == 0) continue;
                var stopwatch = Stopwatch.StartNew();
                var cellsToUpload = new List<UploadCell>(group.Cells.Count);
                foreach (var cell in group.Cells) {
                    if (cell.Data == null) continue;
                    cellsToUpload.Add(new UploadCell { Key = cell.Key, Data = cell.Data,
                        Shift = FloatingOrigin.ToLocal(cell.Data.Origin) });
                }
                var byKey = new Dictionary<int, UploadPrototype[]>();
                foreach (var cell in cellsToUpload) foreach (var key in cell.Data.Matrices.Keys) {
                    if (byKey.ContainsKey(key)) continue;
                    var itemMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                    var prototypes = Resolve(key);
                    var itemElapsed = stopwatch.Elapsed.TotalMilliseconds - itemMilliseconds;
                    if (itemElapsed > LastUploadResolveMaxItemMilliseconds) {
                        LastUploadResolveMaxItemMilliseconds = itemElapsed; LastUploadResolveWorstKey = key;
                    }
                    // Unresolved keys map to an empty array, which makes PrepareUpload skip their
                    // instances.
                    if (prototypes == null || prototypes.Length == 0) byKey.Add(key, Array.Empty<UploadPrototype>());
                    else {
                        var uploadPrototypes = new UploadPrototype[prototypes.Length];
                        for (var p = 0; p < prototypes.Length; p++)
                            uploadPrototypes[p] = new UploadPrototype { Prototype = prototypes[p], MeshBounds = prototypes[p].Mesh.bounds };
                        byKey.Add(key, uploadPrototypes);
                    }
                }
                var work = new UploadWork { Group = group, Revision = group.Revision };
                // The worker receives its own array, so later changes to the group's cell set
                // cannot reach it.
                var cellSnapshot = cellsToUpload.ToArray();
                work.Task = Task.Run(() => PrepareUpload(cellSnapshot, byKey));
                activeUpload = work; LastUploadResolveMilliseconds = stopwatch.Elapsed.TotalMilliseconds; break;
            }
        }

        /// <summary>
        /// Waits for the prepared data, rethrows worker failures, and drops the work when the group
        /// emptied or its revision moved on. It then creates one property block per batch until the
        /// budget runs out, resuming at NextBatch on a later call. Only a complete, still-current
        /// staging replaces the group's Batches and Uploaded, so Draw never sees half a group.
        /// </summary>
        void AdvanceUpload(UploadWork work, Stopwatch watch, double budgetMs) {
            var group = work.Group;
            if (work.Task != null && !work.Task.IsCompleted) return;
            if (work.Task != null && work.Task.IsFaulted)
                throw new InvalidOperationException("Vegetation group upload preparation failed.",
                    work.Task.Exception.GetBaseException());
            if (work.Task != null && work.Task.IsCanceled)
                throw new InvalidOperationException("Vegetation group upload preparation was canceled.");
            if (group.Cells.Count == 0) { activeUpload = null; return; }
            // A stale revision means the prepared data no longer matches the group; it is
            // discarded and the group is queued once more.
            if (group.Revision != work.Revision) { activeUpload = null; EnqueueUpload(group); return; }
            if (work.Prepared == null) {
                work.Prepared = work.Task.GetAwaiter().GetResult();
                work.StagedBatches = new List<DrawBatch>(work.Prepared.Batches.Count);
                LastUploadPreparationMilliseconds = work.Prepared.PreparationMilliseconds;
            }
            var apply = Stopwatch.StartNew();
            while (work.NextBatch < work.Prepared.Batches.Count) {
                var source = work.Prepared.Batches[work.NextBatch++];
                var block = new MaterialPropertyBlock(); block.SetVectorArray(TintId, source.Tints);
                // Climate-coloured bundle materials also get an averaged colour in the same block.
                if (source.Prototype.ClimateColor) ApplyBundleClimateColor(source.Prototype.Material, source.Tints, block);
                work.StagedBatches.Add(new DrawBatch {
                    Prototype = source.Prototype, Matrices = source.Matrices, Block = block,
                    Tints = source.Tints, Bounds = source.Bounds });
                // The budget is checked after each batch, so every call stages at least one batch.
                if (watch.Elapsed.TotalMilliseconds >= budgetMs) {
                    LastUploadApplyMilliseconds += apply.Elapsed.TotalMilliseconds;
                    return; // rendering only the frame-local scratch; the previous group remains correct
                }
            }
            LastUploadApplyMilliseconds += apply.Elapsed.TotalMilliseconds;

            // A move or cell boundary changed membership while this group was being staged.
            // Keep the last complete upload and rebuild the current relation once.
            if (group.Revision != work.Revision || group.Cells.Count == 0) {
                activeUpload = null; if (group.Cells.Count > 0) EnqueueUpload(group); return;
            }
            // Adjusts the total by the difference: a group that held 500 instances and now uploads
            // 620 adds 120.
            InstanceCount += work.Prepared.Count - group.Count; group.Count = work.Prepared.Count;
            group.Batches = work.StagedBatches; group.Uploaded = work.Prepared.Uploaded; activeUpload = null;
        }

        /// <summary>
        /// Runs on a worker. It concatenates every cell's matrices and tints per key, moves each
        /// translation from cell-relative into the floating-origin frame, and cuts each key into
        /// BatchSize chunks for every prototype with per-chunk bounds.
        /// </summary>
        private static PreparedUpload PrepareUpload(UploadCell[] cells,
            Dictionary<int, UploadPrototype[]> prototypesByKey) {
            var stopwatch = Stopwatch.StartNew();
            var work = new PreparedUpload();
            var matricesByKey = new Dictionary<int, List<Matrix4x4>>();
            var tintsByKey = new Dictionary<int, List<Vector4>>();
            foreach (var cell in cells) {
                work.Uploaded.AddCell(cell.Key.Cell, cell.Key.Layer, cell.Data.Instances);
                foreach (var kv in cell.Data.Matrices) {
                    if (!matricesByKey.TryGetValue(kv.Key, out var destination)) {
                        matricesByKey.Add(kv.Key, destination = new List<Matrix4x4>());
                        tintsByKey.Add(kv.Key, new List<Vector4>());
                    }
                    foreach (var matrix in kv.Value) {
                        // Adds the cell's shift to the translation column only; rotation and scale
                        // stay as Build produced them.
                        var shifted = matrix; shifted.m03 += cell.Shift.x; shifted.m13 += cell.Shift.y;
                        shifted.m23 += cell.Shift.z; destination.Add(shifted);
                    }
                    tintsByKey[kv.Key].AddRange(cell.Data.Tints[kv.Key]);
                }
            }
            foreach (var kv in matricesByKey) {
                if (!prototypesByKey.TryGetValue(kv.Key, out var prototypes) || prototypes.Length == 0) continue;
                // A key is recorded as visible when at least one of its prototypes draws more than
                // shadows only.
                foreach (var prototype in prototypes) if (prototype.Prototype.Shadows != ShadowCastingMode.ShadowsOnly) {
                    // Splits the key back into species and variant, the reverse of
                    // species*256+variant.
                    work.Uploaded.AddVisiblePrototype(kv.Key / 256, kv.Key % 256); break;
                }
                work.Count += kv.Value.Count;
                var tints = tintsByKey[kv.Key];
                // Every prototype gets its own batches over the same instances; 2500 instances
                // with 2 prototypes give 3 chunks each, 6 batches in total.
                foreach (var prototype in prototypes) for (var i = 0; i < kv.Value.Count; i += BatchSize) {
                    var count = Math.Min(BatchSize, kv.Value.Count - i);
                    var batchMatrices = new Matrix4x4[count]; kv.Value.CopyTo(i, batchMatrices, 0, count);
                    // Right-multiplying applies the prototype's prefab-local transform first and
                    // the instance placement second.
                    for (var j = 0; j < count; j++) batchMatrices[j] = batchMatrices[j] * prototype.Prototype.LocalTransform;
                    var bounds = default(Bounds);
                    for (var j = 0; j < count; j++) {
                        // Each instance contributes its transformed mesh box, and their union
                        // becomes the batch bounds.
                        var transformed = TransformBounds(prototype.MeshBounds, batchMatrices[j]);
                        if (j == 0) bounds = transformed; else bounds.Encapsulate(transformed);
                    }
                    // Expand enlarges the size by 2 on each axis, adding one unit of margin per
                    // side.
                    bounds.Expand(2f);
                    var batchTints = new Vector4[count]; tints.CopyTo(i, batchTints, 0, count);
                    work.Batches.Add(new PreparedDrawBatch { Prototype = prototype.Prototype,
                        Matrices = batchMatrices, Tints = batchTints, Bounds = bounds });
                }
            }
            work.PreparationMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
            return work;
        }

        /// <summary>
        /// Gets frustum planes from the main camera, resets the per-frame counters and sends each
        /// uploaded batch either straight to Submit or into a bucket. It then flushes the buckets
        /// and adds this frame's counters to the running totals.
        /// </summary>
        void Draw() {
            var stopwatch = Stopwatch.StartNew();
            var camera = Camera.main;
            if (camera != null) GeometryUtility.CalculateFrustumPlanes(camera, frustum);
            SubmittedBatches = 0;
            FrustumCulledBatches = 0;
            InstancedDrawCalls = CoalescedSourceBatches = CoalescedBatches = 0;
            RepackedBuckets = 0;
            CoalesceSkippedShadowOutsideView = CoalesceSkippedTransparent = 0;
            CoalesceSkippedClimate = 0;
            CoalesceSkippedSingle = CoalesceSkippedLocalLight = 0;
            LocalLightsSeen = 0;
            // Coalescing needs the coalesced mode and a camera, and is switched off for any frame
            // in which probes are present.
            var isCoalesced = SubmissionMode == VegetationSubmissionMode.CoalescedVisible && camera != null;
            probesPresent = isCoalesced && ProbesPresent();
            var coalesced = isCoalesced && !probesPresent;
            if (coalesced) using (new ProfilerSample("Vegetation.Draw.LocalLights")) CollectLocalLights();
            using (new ProfilerSample("Vegetation.Draw.FrustumAndSubmission")) {
                foreach (var group in groups.Values) foreach (var batch in group.Batches) {
                    var prototype = batch.Prototype;
                    // Only non-shadow-casting batches are frustum-culled, because a caster outside
                    // the view can still throw a shadow into it; without a camera nothing is
                    // culled.
                    if (camera != null && prototype.Shadows == ShadowCastingMode.Off && !GeometryUtility.TestPlanesAABB(frustum, batch.Bounds)) {
                        FrustumCulledBatches++; continue;
                    }
                    SubmittedBatches++;
                    // Batches that fail CanCoalesce are drawn immediately in their own calls.
                    if (coalesced && CanCoalesce(batch)) {
                        var bucket = BucketFor(prototype);
                        if (!bucket.Active) { bucket.Active = true; activeBuckets.Add(bucket); }
                        bucket.Members.Add(batch);
                    } else Submit(batch);
                }
                if (coalesced) SubmitBuckets();
            }
            // Frame counters survive the one-second benchmark sample reset.
            totalDrawFrames++;
            if (coalesced) totalCoalescedFrames++;
            if (probesPresent) totalProbeBlockedFrames++;
            totalSubmittedBatches += SubmittedBatches; totalFrustumCulledBatches += FrustumCulledBatches;
            totalInstancedDrawCalls += InstancedDrawCalls;
            totalCoalescedSourceBatches += CoalescedSourceBatches; totalCoalescedBatches += CoalescedBatches;
            totalSkippedClimate += CoalesceSkippedClimate;
            totalSkippedTransparent += CoalesceSkippedTransparent;
            totalSkippedShadowOutsideView += CoalesceSkippedShadowOutsideView;
            totalSkippedLocalLight += CoalesceSkippedLocalLight; totalSkippedSingle += CoalesceSkippedSingle;
            totalRepackedBuckets += RepackedBuckets; totalLocalLightsSeen += LocalLightsSeen;
            LastDrawMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Issues one instanced call per submesh drawn: SubMesh -1 covers every submesh of the
        /// mesh, so a mesh with 3 submeshes costs 3 calls.
        /// </summary>
        void Submit(DrawBatch batch) {
            var prototype = batch.Prototype;
            var first = prototype.SubMesh >= 0 ? prototype.SubMesh : 0;
            var last = prototype.SubMesh >= 0 ? prototype.SubMesh + 1 : prototype.Mesh.subMeshCount;
            for (var subMesh = first; subMesh < last; subMesh++) {
                Graphics.DrawMeshInstanced(prototype.Mesh, subMesh, prototype.Material,
                    batch.Matrices, batch.Matrices.Length, batch.Block, prototype.Shadows,
                    prototype.ReceiveShadows, Layer);
                InstancedDrawCalls++;
            }
        }

        /// <summary>
        /// Rejects climate-coloured, transparent, out-of-view shadow casting and light-touching
        /// batches, checked in that order; only the first failing reason is counted.
        /// </summary>
        bool CanCoalesce(DrawBatch batch) {
            var prototype = batch.Prototype;
            if (prototype.ClimateColor) { CoalesceSkippedClimate++; return false; }
            // Render queues above 2500 count as transparent; the cutout grass material at 2450
            // still qualifies.
            if (prototype.Material.renderQueue > 2500) { CoalesceSkippedTransparent++; return false; }
            if (prototype.Shadows != ShadowCastingMode.Off && !GeometryUtility.TestPlanesAABB(frustum, batch.Bounds)) {
                // Keep the caster's outside-view contribution exactly as Unity reports it.
                CoalesceSkippedShadowOutsideView++; return false;
            }
            // Touching a local light keeps the batch separate, so lights are applied to it as for
            // an uncoalesced batch.
            if (TouchesLocalLight(batch.Bounds)) { CoalesceSkippedLocalLight++; return false; }
            return true;
        }

        /// <summary>
        /// The bucket is found once per prototype and cached on it, so later frames skip the
        /// dictionary lookup.
        /// </summary>
        SubmissionBucket BucketFor(Prototype prototype) {
            if (prototype.Bucket != null) return prototype.Bucket;
            var key = (prototype.Mesh, prototype.Material, prototype.SubMesh,
                prototype.Shadows, prototype.ReceiveShadows);
            if (!buckets.TryGetValue(key, out var bucket)) buckets.Add(key, bucket = new SubmissionBucket {
                Mesh = prototype.Mesh, Material = prototype.Material, SubMesh = prototype.SubMesh,
                Shadows = prototype.Shadows, ReceiveShadows = prototype.ReceiveShadows });
            return prototype.Bucket = bucket;
        }

        /// <summary>
        /// Flushes every bucket used this frame. A single member is submitted on its own, and
        /// buckets whose merged bounds touch a local light fall back to per-member submission.
        /// Everything else is repacked only when the epoch or the member sequence changed, then
        /// drawn from the packed arrays.
        /// </summary>
        void SubmitBuckets() {
            foreach (var bucket in activeBuckets) {
                bucket.Active = false;
                if (bucket.Members.Count == 1) { CoalesceSkippedSingle++; Submit(bucket.Members[0]); bucket.Members.Clear(); continue; }
                var bounds = bucket.Members[0].Bounds;
                for (var i = 1; i < bucket.Members.Count; i++) bounds.Encapsulate(bucket.Members[i].Bounds);
                // The merged bounds can reach a light that no single member touched, so the test
                // is repeated on the union.
                if (TouchesLocalLight(bounds)) {
                    CoalesceSkippedLocalLight += bucket.Members.Count;
                    foreach (var member in bucket.Members) Submit(member);
                    bucket.Members.Clear(); continue;
                }
                if (bucket.PackedEpoch != submissionEpoch ||
                    !VegetationSubmissionPacking.SameSequence(bucket.Members, bucket.Packed)) Pack(bucket);
                CoalescedSourceBatches += bucket.Members.Count; CoalescedBatches += bucket.Targets;
                var first = bucket.SubMesh >= 0 ? bucket.SubMesh : 0;
                var last = bucket.SubMesh >= 0 ? bucket.SubMesh + 1 : bucket.Mesh.subMeshCount;
                // Each target array holds Counts[i] valid instances, drawn once for every submesh
                // in range.
                for (var i = 0; i < bucket.Targets; i++)
                    for (var subMesh = first; subMesh < last; subMesh++) {
                        Graphics.DrawMeshInstanced(bucket.Mesh, subMesh, bucket.Material,
                            bucket.Matrices[i], bucket.Counts[i], bucket.Blocks[i], bucket.Shadows,
                            bucket.ReceiveShadows, Layer);
                        InstancedDrawCalls++;
                    }
                bucket.Members.Clear();
            }
            activeBuckets.Clear();
        }

        /// <summary>
        /// Asks VegetationSubmissionPacking to plan how the members' instances spread over targets
        /// of at most BatchSize. It then copies matrices and tints into the bucket's reusable
        /// arrays and records the member list and epoch that this packing reflects.
        /// </summary>
        void Pack(SubmissionBucket bucket) {
            RepackedBuckets++;
            sourceCounts.Clear(); sourceMatrices.Clear(); sourceTints.Clear();
            foreach (var member in bucket.Members) {
                sourceCounts.Add(member.Matrices.Length);
                sourceMatrices.Add(member.Matrices); sourceTints.Add(member.Tints);
            }
            var targets = VegetationSubmissionPacking.Plan(sourceCounts, BatchSize, segments, targetCounts);
            // Target arrays are allocated at full BatchSize and only ever added, so Counts tells
            // the draw call how many leading entries are valid.
            while (bucket.Matrices.Count < targets) {
                bucket.Matrices.Add(new Matrix4x4[BatchSize]);
                bucket.Tints.Add(new Vector4[BatchSize]);
                bucket.Blocks.Add(new MaterialPropertyBlock());
                bucket.Counts.Add(0);
            }
            VegetationSubmissionPacking.Copy(sourceMatrices, segments, bucket.Matrices);
            VegetationSubmissionPacking.Copy(sourceTints, segments, bucket.Tints);
            for (var i = 0; i < targets; i++) {
                bucket.Counts[i] = targetCounts[i];
                // The tint array is pushed whole into the block after the copy, so the block holds
                // this packing's tints.
                bucket.Blocks[i].SetVectorArray(TintId, bucket.Tints[i]);
            }
            bucket.Targets = targets; bucket.Packed.Clear(); bucket.Packed.AddRange(bucket.Members);
            // Clearing the scratch lists keeps them from holding the members' arrays after
            // packing.
            bucket.PackedEpoch = submissionEpoch; sourceMatrices.Clear(); sourceTints.Clear();
        }

        /// <summary>
        /// Lists point and spot lights each coalesced frame; directional lights are never checked.
        /// </summary>
        void CollectLocalLights() {
            localLights.Clear();
            AddLights(LightType.Point);
            AddLights(LightType.Spot);
        }

        void AddLights(LightType type) {
            totalLocalLightQueries++;
            // Disabled or destroyed lights are skipped, and each kept light is stored as position
            // plus range.
            foreach (var light in Light.GetLights(type, Layer)) {
                if (light == null || !light.isActiveAndEnabled) continue;
                var position = light.transform.position;
                localLights.Add(new Vector4(position.x, position.y, position.z, light.range));
                LocalLightsSeen++;
            }
        }

        /// <summary>
        /// A box touches a light when its nearest point is within the light's range: a distance of
        /// 5 with range 6 compares 25 &lt;= 36 and touches.
        /// </summary>
        bool TouchesLocalLight(Bounds bounds) {
            foreach (var light in localLights) if (bounds.SqrDistance(new Vector3(light.x, light.y, light.z)) <= light.w * light.w) return true;
            return false;
        }

        /// <summary>
        /// Any tracked reflection probe or any baked light probe disables coalescing for the frame.
        /// </summary>
        bool ProbesPresent() {
            if (reflectionProbes.Count > 0) return true;
            var probes = LightmapSettings.lightProbes;
            return probes != null && probes.count > 0;
        }

        /// <summary>
        /// Every event other than an addition is treated as removing the probe.
        /// </summary>
        void OnReflectionProbeChanged(ReflectionProbe probe, ReflectionProbe.ReflectionProbeEvent change) {
            if (change == ReflectionProbe.ReflectionProbeEvent.ReflectionProbeAdded) reflectionProbes.Add(probe);
            else reflectionProbes.Remove(probe);
        }

        /// <summary>
        /// Averages the batch's tints and multiplies the material's _Color by them, keeping its
        /// alpha, so one colour covers the whole batch; tints (0.8, 1, 1) and (1, 0.6, 1) average
        /// to (0.9, 0.8, 1).
        /// </summary>
        private static void ApplyBundleClimateColor(Material material, Vector4[] tints,
            MaterialPropertyBlock block) {
            var tintSum = Vector4.zero; foreach (var tint in tints) tintSum += tint; tintSum /= tints.Length;
            var source = material.GetColor("_Color");
            block.SetColor("_Color", new Color(source.r * tintSum.x, source.g * tintSum.y,
                source.b * tintSum.z, source.a));
        }
        /// <summary>
        /// Gives a conservative axis-aligned box by projecting the extents through the absolute
        /// values of the 3x3 part; a 90 degree turn about Y swaps the x and z extents.
        /// </summary>
        private static Bounds TransformBounds(Bounds bounds, Matrix4x4 matrix) {
            var e = bounds.extents;
            var r = new Vector3(Mathf.Abs(matrix.m00) * e.x + Mathf.Abs(matrix.m01) * e.y + Mathf.Abs(matrix.m02) * e.z,
                Mathf.Abs(matrix.m10) * e.x + Mathf.Abs(matrix.m11) * e.y + Mathf.Abs(matrix.m12) * e.z,
                Mathf.Abs(matrix.m20) * e.x + Mathf.Abs(matrix.m21) * e.y + Mathf.Abs(matrix.m22) * e.z);
            return new Bounds(matrix.MultiplyPoint3x4(bounds.center), r * 2);
        }

        /// <summary>Returns render evidence only when the uploaded snapshot carries this instance.</summary>
        public bool TryGetRenderedBounds(ChunkKey cell, VegetationLayer layer,
            in VegetationInstance instance, out Bounds bounds, out Matrix4x4 placement) {
            // Out values are cleared first so every false return leaves them at default.
            bounds = default; placement = default;
            // Answers from the group's last completed upload rather than from freshly built cell
            // data.
            var snapshot = UploadedSnapshot(cell, layer);
            if (snapshot == null || !snapshot.TryGetUploaded(cell, layer, instance, out var uploaded) ||
                !TryGetLocalBounds(uploaded.Species, uploaded.Variant, out bounds)) return false;
            // Returns false when the instance is missing from the upload or its prototypes are not
            // yet resolved; the placement is computed only after both succeed.
            placement = RenderedPlacement(layer, uploaded); return true;
        }

        /// <summary>The immutable source of the currently uploaded cell snapshot, or null if no upload exists.</summary>
        public VegetationRenderSnapshot UploadedSnapshot(ChunkKey cell, VegetationLayer layer) =>
            groups.TryGetValue(GroupKey((cell, layer)), out var group) ? group.Uploaded : null;

        /// <summary>Largest procedural placement offset, exposed for diagnostic sink-allowance checks.</summary>
        public static float MaximumSink(VegetationLayer layer) => Sink[(byte)layer];

        /// <summary>Reconstructs the exact uploaded placement from an uploaded snapshot.</summary>
        public Matrix4x4 RenderedPlacement(VegetationLayer layer, in VegetationInstance uploaded) {
            var meshKey = scatter.Catalog[uploaded.Species].Meshes[uploaded.Variant];
            var sink = TerrainDetailsDocument.IsImportedNatureKey(meshKey) ? 0 : Sink[(byte)layer];
            return Placement(uploaded, sink, FloatingOrigin.Offset);
        }
        /// <summary>
        /// Depends on Resolve having cached the key's prototypes; before that it returns false. The
        /// union of the non-shadow-only prototype bounds is cached on success.
        /// </summary>
        public bool TryGetLocalBounds(int species, int variant, out Bounds bounds) {
            var key = species * 256 + variant;
            if (localBounds.TryGetValue(key, out bounds)) return true;
            if (!prototypes.TryGetValue(key, out var meshes) || meshes == null || meshes.Length == 0) return false;
            bool any = false;
            foreach (var prototype in meshes) {
                if (prototype.Shadows == ShadowCastingMode.ShadowsOnly) continue; // no gameplay surface
                var transformed = TransformBounds(prototype.Mesh.bounds, prototype.LocalTransform);
                if (!any) { bounds = transformed; any = true; }
                else bounds.Encapsulate(transformed);
            }
            if (any) localBounds[key] = bounds;
            return any;
            // Unresolved meshes and shadow-proxy-only prototypes have no gameplay surface.
        }

        Prototype[] Resolve(int key) {
            if (prototypes.TryGetValue(key, out var existing)) return existing;
            var species = scatter.Catalog[key / 256]; string meshKey = species.Meshes[key % 256];
            Prototype prototype;
            if (TerrainDetailsDocument.IsImportedNatureKey(meshKey)) {
                var path = TerrainDetailsDocument.PrefabPath(meshKey);
                var prefab = bundlePrefabResolver?.Invoke(path);
                // A failed imported key is not cached, so the resolver is asked again on later
                // uploads; the warning still appears only once.
                if (prefab == null) { if (missing.Add(meshKey)) Debug.LogWarning($"[Vegetation] approved bundle prefab unavailable: {path}"); return null; }
                var resolved = BundlePrototypes(prefab);
                // Climate colouring applies only when the terrain has a temperature palette and
                // the species has a positive tint strength.
                if (scatter.Terrain.Parameters.TerrainDetails?.HasTemperaturePalette == true &&
                    species.TintStrength > 0) {
                    // Runtime reapplication multiplies the original source colour by the uploaded tint.
                    foreach (var resolvedPrototype in resolved) {
                        // A climate prototype without _Color stops resolution with an exception
                        // instead of drawing uncoloured.
                        if (!resolvedPrototype.Material.HasProperty("_Color"))
                            throw new InvalidOperationException(
                                $"Climate vegetation requires a source material colour: {meshKey}");
                        resolvedPrototype.ClimateColor = true;
                    }
                }
                prototypes[key] = resolved;
                return resolved;
            }
            if (meshKey == "@grass") prototype = new Prototype { Mesh = GrassMesh(), Material = GrassMaterial(), Shadows = ShadowCastingMode.Off };
            else if (meshKey == "@fruit") { var fruitMesh = FruitMesh(species); fruitMeshes.Add(fruitMesh); prototype = new Prototype { Mesh = fruitMesh, Material = FruitMaterial(), Shadows = ShadowCastingMode.Off }; }
            else {
                var resource = ResourcePathFor(meshKey);
                var prefab = Resources.Load<GameObject>(resource);
                var filter = prefab != null ? HighestDetailFilter(prefab) : null;
                var meshRenderer = filter != null ? filter.GetComponent<MeshRenderer>() : null;
                if (filter == null || filter.sharedMesh == null || meshRenderer == null) {
                    if (missing.Add(meshKey)) Debug.LogWarning($"[Vegetation] mesh '{meshKey}' not found under Resources/{resource}");
                    // Caching null stops repeated Resources loads for a missing mesh.
                    prototypes[key] = null;
                    return null;
                }
                var texture = meshRenderer.sharedMaterial != null ? meshRenderer.sharedMaterial.mainTexture : null;
                // Without a material texture, a texture at the resource path plus "_Albedo" is
                // tried.
                if (texture == null) texture = Resources.Load<Texture2D>(resource + "_Albedo");
                // The grass layer uses the cutout material and casts no shadows. The detail layer
                // also casts none.
                var cutout = species.Layer == VegetationLayer.Grass;
                prototype = new Prototype { Mesh = filter.sharedMesh,
                    Material = cutout ? CutoutGrassMaterialFor(texture) : MaterialFor(texture),
                    Shadows = (cutout || species.Layer == VegetationLayer.Details) ? ShadowCastingMode.Off : ShadowCastingMode.On };
            }
            // Generated and Resources meshes always give exactly one prototype.
            var result = new[] { prototype }; prototypes[key] = result; return result;
        }
        /// <summary>
        /// Maps a catalog key to a prefab path after checking the required prefix and that every
        /// character is a lowercase letter, digit or underscore; "abc" and keys with '-' or '.'
        /// throw.
        /// </summary>
        public static string CraftpixPrefabPath(string key) {
            if (string.IsNullOrEmpty(key) || !key.StartsWith("craftpix_", StringComparison.Ordinal))
                throw new ArgumentException("Expected an exact Craftpix catalog key.", nameof(key));
            foreach (var ch in key)
                if ((ch < 'a' || ch > 'z') && (ch < '0' || ch > '9') && ch != '_')
                    throw new ArgumentException("Invalid Craftpix catalog key.", nameof(key));
            return "assets/thirdparty/craftpix/generated/" + key + ".prefab";
        }
        /// <summary>
        /// Makes one prototype per submesh of every enabled MeshRenderer under an active chain
        /// below the prefab root. Each prototype keeps the child's transform relative to the root
        /// and shares one instancing copy of each source material.
        /// </summary>
        Prototype[] BundlePrototypes(GameObject prefab) {
            var result = new List<Prototype>();
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true)) {
                var renderer = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh == null || renderer == null || !renderer.enabled) continue;
                var active = true;
                // The walk stops at the root, so only the root's own active flag is not checked.
                for (var t = filter.transform; t != prefab.transform && t != null; t = t.parent)
                    if (!t.gameObject.activeSelf) { active = false; break; }
                if (!active) continue;
                var materials = renderer.sharedMaterials;
                // Materials are paired with submeshes by index, so a count mismatch is rejected
                // rather than drawn misaligned.
                if (materials.Length != filter.sharedMesh.subMeshCount)
                    throw new InvalidOperationException($"Vegetation bundle mesh/material slots differ: {filter.name}");
                var local = prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                for (var i = 0; i < materials.Length; i++) {
                    var source = materials[i];
                    if (source == null || source.shader == null || !source.shader.isSupported)
                        throw new InvalidOperationException($"Vegetation bundle material is unavailable: {filter.name}");
                    if (!bundleMaterials.TryGetValue(source, out var material)) {
                        material = new Material(source) { enableInstancing = true };
                        bundleMaterials.Add(source, material);
                    }
                    result.Add(new Prototype { Mesh = filter.sharedMesh, Material = material,
                        SubMesh = i, LocalTransform = local,
                        Shadows = renderer.shadowCastingMode, ReceiveShadows = renderer.receiveShadows });
                }
            }
            if (result.Count == 0)
                throw new InvalidOperationException($"Vegetation bundle contains no static renderable parts: {prefab.name}");
            return result.ToArray();
        }
        /// <summary>
        /// "Pine" becomes the prefix plus "Pine", while "Trees/Pine" is returned unchanged.
        /// </summary>
        public static string ResourcePathFor(string meshName) => meshName.IndexOf('/') >= 0 ? meshName : MeshResourcePath + meshName;

        // Procedural LODs are sibling meshes; choose the finest block so one prototype remains at old distance.
        public static MeshFilter HighestDetailFilter(GameObject prefab) {
            // Inactive children are included; the first filter named with a "_LOD0" suffix wins,
            // else the first filter found, else null.
            var filters = prefab.GetComponentsInChildren<MeshFilter>(true);
            foreach (var filter in filters) if (filter.name.EndsWith("_LOD0", StringComparison.Ordinal)) return filter;
            return filters.Length > 0 ? filters[0] : null;
        }

        /// <summary>
        /// One alpha-tested, double-sided, wind-enabled material per texture, with a missing
        /// texture keyed as white; the 2450 queue keeps it below the transparent limit CanCoalesce
        /// uses.
        /// </summary>
        private Material CutoutGrassMaterialFor(Texture texture) {
            // Craftpix grass is alpha transparency, not vertex colour. Shared material per source sheet.
            var key = texture != null ? texture : Texture2D.whiteTexture;
            if (cutoutGrassMaterials.TryGetValue(key, out var existing)) return existing;
            cutoutGrassMaterials.Add(key, existing = new Material(shader) {
                name = "ForeverVegetationGrassCutout_" + key.name, enableInstancing = true, mainTexture = key });
            existing.SetFloat("_VertexColorWeight", 0f); existing.SetFloat("_Wind", 1f); existing.SetFloat("_Cull", 0f);
            // The sheet is deliberately flat; the adopted tufts provide the silhouette.
            existing.SetFloat("_Glossiness", 0.05f);
            existing.SetFloat("_Cutoff", 0.5f); existing.EnableKeyword("_ALPHATEST_ON");
            existing.renderQueue = 2450;
            return existing;
        }

        /// <summary>
        /// One opaque instanced material per texture, with a missing texture mapped to white so it
        /// still gets a single cached material.
        /// </summary>
        Material MaterialFor(Texture texture) {
            var key = texture != null ? texture : Texture2D.whiteTexture;
            if (materials.TryGetValue(key, out var existing)) return existing;
            materials.Add(key, existing = new Material(shader) { name = "ForeverVegetation_" + key.name, enableInstancing = true, mainTexture = key });
            return existing;
        }

        /// <summary>
        /// Lazily created once: vertex colours fully weighted, wind on, culling off.
        /// </summary>
        Material GrassMaterial() {
            if (grassMaterial != null) return grassMaterial;
            grassMaterial = new Material(shader) { name = "ForeverVegetationGrass", enableInstancing = true };
            grassMaterial.SetFloat("_VertexColorWeight", 1f); grassMaterial.SetFloat("_Wind", 1f);
            grassMaterial.SetFloat("_Cull", 0f); grassMaterial.SetFloat("_Glossiness", 0.05f);
            return grassMaterial;
        }

        /// <summary>
        /// Lazily created once: vertex colours fully weighted, no wind, glossier than grass.
        /// </summary>
        Material FruitMaterial() {
            if (fruitMaterial != null) return fruitMaterial;
            fruitMaterial = new Material(shader) { name = "ForeverVegetationFruit", enableInstancing = true };
            fruitMaterial.SetFloat("_VertexColorWeight", 1f); fruitMaterial.SetFloat("_Wind", 0f); fruitMaterial.SetFloat("_Glossiness", 0.45f);
            return fruitMaterial;
        }

        /// <summary>
        /// Builds a UV sphere of 7 by 9 vertices (63) and 6*8*2 = 96 triangles. It is raised by 0.9
        /// radius so it sits almost on its pivot, and its colour runs from 60% brightness at the
        /// bottom to the species colour at the top.
        /// </summary>
        private static Mesh FruitMesh(VegetationSpecies species) {
            var radius = species.FruitRadius; var colour = new Color(species.ColorR, species.ColorG, species.ColorB);
            var dark = colour * 0.6f; dark.a = 1f;
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var colours = new List<Color>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
            const int rows = 6, columns = 8;
            for (var row = 0; row <= rows; row++) { var v = Mathf.PI * row / rows;
                for (var column = 0; column <= columns; column++) { var u = 2 * Mathf.PI * column / columns;
                    var n = new Vector3(Mathf.Sin(v) * Mathf.Cos(u), Mathf.Cos(v), Mathf.Sin(v) * Mathf.Sin(u));
                    vertices.Add(n * radius + Vector3.up * (radius * 0.9f)); normals.Add(n);
                    colours.Add(Color.Lerp(dark, colour, n.y * 0.5f + 0.5f)); uvs.Add(new Vector2((float)column / columns, (float)row / rows)); } }
            for (var row = 0; row < rows; row++) for (var column = 0; column < columns; column++) { int a = row * (columns + 1) + column, b = a + columns + 1;
                triangles.Add(a); triangles.Add(a + 1); triangles.Add(b); triangles.Add(a + 1); triangles.Add(b + 1); triangles.Add(b); }
            var mesh = new Mesh { name = "ForeverFruit_" + species.Id }; mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetColors(colours); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds(); return mesh;
        }

        /// <summary>
        /// Built once: three quads 60 degrees apart, each 0.9 wide at the base, tapering to 0.54 at
        /// a height of 0.55, dark at the base and light at the tip, with all normals pointing up.
        /// </summary>
        private Mesh GrassMesh() {
            if (grassMesh != null) return grassMesh;
            var vertices = new List<Vector3>(); var colors = new List<Color>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
            var dark = new Color(0.42f, 0.48f, 0.3f); var light = new Color(0.95f, 1f, 0.78f);
            for (var i = 0; i < 3; i++) {
                var angle = i * Mathf.PI / 3; var side = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)); var start = vertices.Count;
                vertices.Add(-side * 0.45f); vertices.Add(side * 0.45f); vertices.Add(side * 0.45f * 0.6f + Vector3.up * 0.55f); vertices.Add(-side * 0.45f * 0.6f + Vector3.up * 0.55f);
                colors.Add(dark); colors.Add(dark); colors.Add(light); colors.Add(light);
                for (var j = 0; j < 4; j++) normals.Add(Vector3.up);
                uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
                triangles.AddRange(new []{start,start+2,start+1, start,start+3,start+2});
            }
            grassMesh = new Mesh { name = "ForeverGrassClump" }; grassMesh.SetVertices(vertices); grassMesh.SetColors(colors); grassMesh.SetNormals(normals); grassMesh.SetUVs(0, uvs); grassMesh.SetTriangles(triangles, 0); grassMesh.RecalculateBounds();
            return grassMesh;
        }
        /// <summary>
        /// Unsubscribes first so no callbacks arrive during teardown, cancels running builds and
        /// disposes their token sources only once each task ends. It then clears all tracking and
        /// destroys the materials and meshes this renderer created.
        /// </summary>
        public void Dispose() {
            scatter.Deltas.Changed -= OnDeltasChanged;
            FloatingOrigin.Shifted -= OnOriginShifted;
            ReflectionProbe.reflectionProbeChanged -= OnReflectionProbeChanged;
            reflectionProbes.Clear();
            foreach (var entry in jobs) {
                entry.Cancellation.Cancel(); var cancellation = entry.Cancellation;
                entry.Task.ContinueWith(completed => {
                    if (completed.IsFaulted) Debug.LogWarning($"[Vegetation] disposed cell generation failed: {completed.Exception?.GetBaseException().Message}");
                    cancellation.Dispose();
                }, TaskScheduler.Default);
            }
            jobs.Clear(); cells.Clear(); queue.Clear(); groups.Clear(); uploads.Clear();
            // The upload task is left to finish on its own; a failure is still logged.
            if (activeUpload?.Task != null) activeUpload.Task.ContinueWith(completed => {
                if (completed.IsFaulted) Debug.LogError($"[Vegetation] disposed group upload failed: {completed.Exception?.GetBaseException()}");
            }, TaskScheduler.Default);
            activeUpload = null;
            // Only materials and meshes created here are destroyed; meshes and source materials
            // from prefabs are left alone.
            foreach (var m in materials.Values) UnityEngine.Object.Destroy(m);
            materials.Clear();
            foreach (var material in bundleMaterials.Values) UnityEngine.Object.Destroy(material);
            bundleMaterials.Clear();
            foreach (var m in cutoutGrassMaterials.Values) UnityEngine.Object.Destroy(m);
            cutoutGrassMaterials.Clear();
            if (grassMaterial != null) UnityEngine.Object.Destroy(grassMaterial);
            if (grassMesh != null) UnityEngine.Object.Destroy(grassMesh);
            if (fruitMaterial != null) UnityEngine.Object.Destroy(fruitMaterial);
            foreach (var m in fruitMeshes) if (m != null) UnityEngine.Object.Destroy(m);
            fruitMeshes.Clear(); prototypes.Clear(); localBounds.Clear();
            buckets.Clear(); activeBuckets.Clear();
        }
    }
}
