/*
 * Deterministically scatters vegetation instances over icosphere cells at one fixed depth, caches
 * each cell's procedural result per layer with a bounded least-recently-used policy, and merges
 * server deltas (removed and planted instances) on read. Reads go from the public queries through
 * GetCell to GeneratedCell, which either hits the cache or funnels concurrent requests for the
 * same cell into one shared Lazy that runs Generate once. Each generation also records the
 * distinct species of the cell in a separately bounded summary, which lets species-filtered
 * queries skip cells without merging. The shared state is kept consistent with concurrent
 * dictionaries, Interlocked counters, Volatile fields and two locks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace forever.Terrain
{
    /// <summary>Capsule dimensions for a species' collider; callers apply an instance's scale.</summary>
    public readonly struct VegetationColliderDimensions
    {
        /// <summary>
        /// Internal, so only code in this assembly creates values; the three lengths are stored
        /// exactly as passed, unscaled.
        /// </summary>
        internal VegetationColliderDimensions(float radius, float height, float centerOffset)
        {
            Radius = radius;
            Height = height;
            CenterOffset = centerOffset;
        }

        public float Radius { get; }
        public float Height { get; }
        public float CenterOffset { get; }
    }

    /// <summary>Deterministic placement pass with climate-weighted density, cached in one
    /// terrain-wide set of cells of about 64 m.</summary>
    public sealed class VegetationScatter
    {
        /// <summary>Cell edge in metres.</summary>
        public const double CellSize = 64;

        /// <summary>
        /// Procedural entries per cell and layer; cellCount is raised on each successful insert and
        /// lowered on each eviction, and that counter, not the dictionary, drives eviction.
        /// </summary>
        private readonly ConcurrentDictionary<(ChunkKey Key, VegetationLayer Layer), CacheEntry> cache =
            new ConcurrentDictionary<(ChunkKey Key, VegetationLayer Layer), CacheEntry>();
        /// <summary>
        /// In-flight generations per key. An entry lives only while a generation is being requested
        /// and is removed in GenerateMissingCell's finally block.
        /// </summary>
        private readonly ConcurrentDictionary<(ChunkKey Key, VegetationLayer Layer), Lazy<CacheEntry>> generating =
            new ConcurrentDictionary<(ChunkKey, VegetationLayer), Lazy<CacheEntry>>();
        /// <summary>
        /// Per-thread scratch list for Obstacles, so concurrent queries never share one list and no
        /// list is allocated per call.
        /// </summary>
        private readonly ThreadLocal<List<ChunkKey>> obstacleCellBuffers =
            new ThreadLocal<List<ChunkKey>>(() => new List<ChunkKey>());
        /// <summary>
        /// Distinct species per generated cell. It is bounded on its own, first in first out, and
        /// is not touched by cache eviction, so a summary can outlive its cache entry.
        /// </summary>
        private readonly ConcurrentDictionary<(ChunkKey Key, VegetationLayer Layer), short[]> generatedSpecies =
            new ConcurrentDictionary<(ChunkKey, VegetationLayer), short[]>();
        /// <summary>
        /// Insertion order of the summaries, used to drop the oldest once the bound is passed;
        /// guarded by speciesLock because Queue is not thread-safe.
        /// </summary>
        private readonly Queue<(ChunkKey Key, VegetationLayer Layer)> speciesOrder =
            new Queue<(ChunkKey, VegetationLayer)>();
        private readonly object speciesLock = new object();
        private readonly object evictionLock = new object();
        /// <summary>
        /// Monotonic counter; each lookup takes the next value as the entry's LastUse, and eviction
        /// sorts by it.
        /// </summary>
        private long useClock;
        private long generatedCells;
        private long sharedGenerations;
        private long evictedCells;
        private long skippedGeneration;
        private int cellCount;

        public long GeneratedCells => Interlocked.Read(ref generatedCells);
        public long SharedGenerations => Interlocked.Read(ref sharedGenerations);
        public long EvictedCells => Interlocked.Read(ref evictedCells);
        public long SpeciesSkips => Interlocked.Read(ref skippedGeneration);

        /// <summary>
        /// Read under speciesLock because the queue is mutated under that lock.
        /// </summary>
        public int SpeciesSummaryCount
        {
            get
            {
                lock (speciesLock)
                    return speciesOrder.Count;
            }
        }

        public VegetationDeltaSet Deltas { get; } = new VegetationDeltaSet();
        public VegetationCatalog Catalog { get; }
        public PlanetTerrain Terrain { get => terrain; }

        /// <summary>Depth whose mean spacing is about <see cref="CellSize"/>.</summary>
        public int CellDepth { get; }

        private readonly PlanetTerrain terrain;
        /// <summary>
        /// Seeded from the world seed and a fixed second argument, so the forest mask is identical
        /// for every run of the same world.
        /// </summary>
        private readonly SimplexNoise forestNoise;

        public VegetationScatter(
            PlanetTerrain terrain,
            VegetationCatalog catalog = null)
        {
            this.terrain = terrain;
            Catalog = catalog ?? VegetationCatalog.CreateDefault();
            forestNoise = new SimplexNoise(terrain.Parameters.Seed, 901);
            // Capped at the collider depth so cells are never finer than collider chunks;
            // CollidersInChunk relies on this to walk a collider chunk up to its cell with CellOf.
            CellDepth = Math.Min(terrain.Parameters.ColliderDepth,
                IcoSphere.DepthForSpacing(terrain.Radius, 1, CellSize));
        }

        /// <summary>
        /// Clamps the normalised position to 0..1, then applies the cubic 3t² − 2t³. Example: edges
        /// −0.1 and 0.25 with x = 0.075 give t = 0.5 and a result of 0.5.
        /// </summary>
        public static double SmoothStep(double edge0, double edge1, double x)
        {
            double t = Math.Max(0, Math.Min(1, (x - edge0) / (edge1 - edge0)));
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// One noise unit spans about 220 m of surface. Tree density shifts the noise before the
        /// smoothstep: 0.5 adds nothing and 1.0 adds 0.4. Example: noise 0 with density 0.5 gives t
        /// ≈ 0.286, for a mask of about 0.198.
        /// </summary>
        public double ForestMask(Vec3d dir, double treeDensity)
        {
            return SmoothStep(-0.1, 0.25,
                forestNoise.Fbm(dir * (terrain.Radius / 220.0), 3, 2.0, 0.5)
                + (treeDensity - 0.5) * 0.8);
        }

        /// <summary>
        /// The stamp is taken before any generation and written after, so an entry found or freshly
        /// generated is marked as used at request time, which protects it from the next eviction
        /// pass.
        /// </summary>
        private CacheEntry GeneratedCell(ChunkKey cell, VegetationLayer layer)
        {
            if (cell.Depth != CellDepth)
                throw new ArgumentException($"cell depth must be {CellDepth}", nameof(cell));
            long stamp = Interlocked.Increment(ref useClock);
            if (!cache.TryGetValue((cell, layer), out CacheEntry entry))
                entry = GenerateMissingCell(cell, layer);
            Volatile.Write(ref entry.LastUse, stamp);
            return entry;
        }

        /// <summary>
        /// GetOrAdd keeps exactly one Lazy per key; the default Lazy mode runs the factory on one
        /// thread while the others block on Value. The finally block removes only the pair holding
        /// this same Lazy, so a newer generation for the key is not dropped. Removing the pair also
        /// means a factory exception, which Lazy would cache, does not stick to the key for later
        /// callers.
        /// </summary>
        private CacheEntry GenerateMissingCell(ChunkKey cell, VegetationLayer layer)
        {
            // Concurrent requests for the same cell share one generator.
            var request = (cell, layer);
            var created = new Lazy<CacheEntry>(() => GenerateCached(cell, layer));
            Lazy<CacheEntry> active = generating.GetOrAdd(request, created);
            if (!ReferenceEquals(active, created))
                Interlocked.Increment(ref sharedGenerations);
            try
            {
                return active.Value;
            }
            finally
            {
                ((ICollection<KeyValuePair<(ChunkKey, VegetationLayer), Lazy<CacheEntry>>>)generating)
                    .Remove(new KeyValuePair<(ChunkKey, VegetationLayer), Lazy<CacheEntry>>(
                        request, active));
            }
        }

        /// <summary>
        /// Checks the cache again because another generator may have inserted this cell after the
        /// caller's miss. It then generates, records the species summary, evicts if needed and
        /// inserts. If TryAdd loses, the caller still gets its own entry, which is not counted.
        /// </summary>
        private CacheEntry GenerateCached(ChunkKey cell, VegetationLayer layer)
        {
            if (cache.TryGetValue((cell, layer), out CacheEntry cached))
                return cached;
            Interlocked.Increment(ref generatedCells);
            var probe = new List<VegetationInstance>();
            Generate(cell, layer, probe);
            var speciesSet = new HashSet<short>();
            foreach (VegetationInstance instance in probe)
                speciesSet.Add(instance.Species);
            var species = new short[speciesSet.Count];
            speciesSet.CopyTo(species);
            // TryAdd keeps an existing summary and its queue position when an evicted cell is
            // regenerated, so the queue never holds a key twice. Trimming removes the oldest
            // summaries once there are more than MaxSpeciesSummaries.
            lock (speciesLock)
            {
                if (generatedSpecies.TryAdd((cell, layer), species))
                {
                    speciesOrder.Enqueue((cell, layer));
                    while (speciesOrder.Count > MaxSpeciesSummaries)
                        generatedSpecies.TryRemove(speciesOrder.Dequeue(), out _);
                }
            }
            // The bound is read without the lock; EvictOldest checks it again under evictionLock,
            // so threads racing past here evict at most once per crossing.
            if (Volatile.Read(ref cellCount) >= MaxCachedCells)
                EvictOldest();
            var entry = new CacheEntry
            {
                Instances = probe.ToArray(),
                LastUse = Interlocked.Read(ref useClock),
            };
            if (cache.TryAdd((cell, layer), entry))
                Interlocked.Increment(ref cellCount);
            return entry;
        }

        /// <summary>
        /// Returns the cached procedural array itself, without deltas, so every caller shares one
        /// array.
        /// </summary>
        public VegetationInstance[] GetGeneratedCell(ChunkKey cell, VegetationLayer layer)
        {
            return GeneratedCell(cell, layer).Instances;
        }

        /// <summary>One terrain-wide LRU bound, independent of visible chunk count.</summary>
        private const int MaxCachedCells = 65536;
        /// <summary>
        /// Four times the cache bound, so species summaries usually survive well after their cells
        /// are evicted.
        /// </summary>
        private const int MaxSpeciesSummaries = 262144;
        /// <summary>Step that quantizes the visual growth stage of planted instances.</summary>
        public const long GrowthStepMs = 2000;

        /// <summary>Procedural instances for a cell, with server deltas merged and the derived
        /// growth scale applied. Fresh deltas change the returned object without changing the
        /// cached procedural entry, so later edits are not hidden behind stale memoization.</summary>
        public VegetationInstance[] GetCell(ChunkKey cell, VegetationLayer layer)
        {
            // Procedural instances come first; the rest of the method layers deltas on top and
            // memoises the merge on the entry.
            CacheEntry entry = GeneratedCell(cell, layer);
            // With no deltas for the cell, the shared procedural array is returned unchanged.
            if (!Deltas.TryGetCell(cell, layer, out VegetationDelta[] deltas, out int version))
                return entry.Instances;

            // The growth stamp advances once per GrowthStepMs. renderedGrowthStamp stays
            // long.MinValue unless some delta is still growing, so a cell whose saplings have all
            // matured is not rebuilt every step. A growing sapling forces a rebuild each 2 s, so
            // its scale changes in steps.
            long growthStamp = Deltas.GrowthStamp(GrowthStepMs, out long now);
            long renderedGrowthStamp = long.MinValue;
            foreach (VegetationDelta delta in deltas)
            {
                if (!delta.IsGrowing(now))
                    continue;
                renderedGrowthStamp = growthStamp;
                break;
            }

            // The memoised merge is reused only when both the delta version and the growth stamp
            // match.
            Merged merged = Volatile.Read(ref entry.Merged);
            if (merged != null && merged.Version == version
                && merged.GrowthStamp == renderedGrowthStamp)
                return merged.Instances;

            // Removals hide generated instances by their triangle Index; plantings are appended
            // afterwards, and any with a species outside the catalogue are skipped.
            var removed = new HashSet<int>();
            var instances = new List<VegetationInstance>(entry.Instances.Length + deltas.Length);
            foreach (VegetationDelta delta in deltas)
                if (delta.State == VegetationDeltaState.Removed)
                    removed.Add(delta.Index);
            foreach (VegetationInstance instance in entry.Instances)
                if (!removed.Contains(instance.Index))
                    instances.Add(instance);
            foreach (VegetationDelta delta in deltas)
                if (delta.State == VegetationDeltaState.Planted
                    && delta.Species >= 0 && delta.Species < Catalog.Count)
                    instances.Add(CreatePlanted(in delta, now));

            merged = new Merged
            {
                Instances = instances.ToArray(),
                Version = version,
                GrowthStamp = renderedGrowthStamp,
            };
            // Racing threads may each build a merge; the last write wins, and each one is a
            // complete snapshot for its version.
            Volatile.Write(ref entry.Merged, merged);
            // An entry evicted while this thread was merging remains readable through the
            // caller's reference, but must not reinsert itself past the cell's LRU bound.
            return merged.Instances;
        }

        /// <summary>Returns only the selected generated species plus planted saplings, avoiding
        /// a full merged detail/grass array whose colliders are immediately discarded.</summary>
        public VegetationInstance[] GetCellForSpecies(
            ChunkKey cell,
            VegetationLayer layer,
            ISet<short> wanted)
        {
            // With no summary, because the cell was never generated or its summary was trimmed,
            // the full GetCell runs, which also records a summary. If any generated species is
            // wanted, the whole merged cell is returned unfiltered. Only otherwise are generation
            // and merging skipped, returning just the wanted planted saplings.
            if (cell.Depth != CellDepth)
                throw new ArgumentException($"cell depth must be {CellDepth}", nameof(cell));
            if (!generatedSpecies.TryGetValue((cell, layer), out short[] species))
                return GetCell(cell, layer);
            foreach (short value in species)
                if (wanted.Contains(value))
                    return GetCell(cell, layer);
            Interlocked.Increment(ref skippedGeneration);
            // Removal deltas do not matter here, since no generated instances are returned.
            if (!Deltas.TryGetCell(cell, layer, out VegetationDelta[] deltas, out int _))
                return Array.Empty<VegetationInstance>();
            List<VegetationInstance> result = null;
            long now = Deltas.Now;
            foreach (VegetationDelta delta in deltas)
            {
                if (delta.State != VegetationDeltaState.Planted
                    || delta.Species < 0
                    || delta.Species >= Catalog.Count
                    || !wanted.Contains(delta.Species))
                    continue;
                if (result == null) result = new List<VegetationInstance>();
                result.Add(CreatePlanted(in delta, now));
            }
            return result == null ? Array.Empty<VegetationInstance>() : result.ToArray();
        }

        /// <summary>
        /// XORs the id's two 8-byte halves and hashes the result, so a planted instance always gets
        /// the same yaw, shade and variant for its id. Only its scale changes over time, through
        /// delta.Growth(now). Callers check that the species index is in range before calling.
        /// </summary>
        public VegetationInstance CreatePlanted(in VegetationDelta delta, long now)
        {
            VegetationSpecies species = Catalog[delta.Species];
            byte[] idBytes = delta.Id.ToByteArray();
            ulong seed = Hash(BitConverter.ToUInt64(idBytes, 0)
                ^ BitConverter.ToUInt64(idBytes, 8));
            var rng = new SplitMix64(seed);
            // Tint is taken from the terrain under the planted position, as for generated
            // instances.
            TerrainSample sample = terrain.Sample(delta.Position.Normalized());
            float shade = (float)(0.88 + 0.24 * rng.NextDouble());
            Tint(in sample, species.TintStrength, shade, out float r, out float g, out float b);
            return new VegetationInstance
            {
                Position = delta.Position,
                Yaw = (float)(rng.NextDouble() * 360.0),
                Scale = delta.Scale * delta.Growth(now),
                Species = delta.Species,
                Variant = (byte)rng.NextInt(species.Meshes.Length),
                TintR = r,
                TintG = g,
                TintB = b,
                Index = delta.Index,
            };
        }

        /// <summary>
        /// A cell at the wrong depth returns false instead of throwing. Otherwise it scans the
        /// merged cell and returns the first instance whose Index matches.
        /// </summary>
        public bool TryGetInstance(ChunkKey cell, VegetationLayer layer, int index,
                                   out VegetationInstance instance)
        {
            instance = default;
            if (cell.Depth != CellDepth)
                return false;
            foreach (VegetationInstance candidate in GetCell(cell, layer))
                if (candidate.Index == index)
                {
                    instance = candidate;
                    return true;
                }
            return false;
        }

        /// <summary>
        /// radiusSq shrinks to the best squared distance found so far, so later cells and
        /// candidates must beat it. A later candidate at exactly equal distance replaces the
        /// earlier one. A null accept admits every instance. When nothing is found, layer is left
        /// as Trees and the other outputs as defaults.
        /// </summary>
        public bool FindNearest(
            Vec3d position,
            double radius,
            VegetationLayer[] layers,
            Func<VegetationInstance, bool> accept,
            out ChunkKey cell,
            out VegetationLayer layer,
            out VegetationInstance instance)
        {
            cell = default;
            layer = VegetationLayer.Trees;
            instance = default;
            // The metric radius is divided by the planet radius to query the unit icosphere.
            List<(ChunkKey Key, double Distance)> cells = IcoSphere.QueryNearest(
                position, radius / terrain.Radius, CellDepth);
            double radiusSq = radius * radius;
            bool found = false;
            foreach ((ChunkKey candidateKey, double distance) in cells)
            {
                // The break assumes the cells come in increasing distance and that this distance
                // compares with the current squared best.
                if (distance > radiusSq)
                    break;
                foreach (VegetationLayer candidateLayer in layers)
                {
                    foreach (VegetationInstance candidate in GetCell(candidateKey, candidateLayer))
                    {
                        double candidateDistance = (candidate.Position - position).LengthSquared;
                        if (candidateDistance > radiusSq || accept != null && !accept(candidate))
                            continue;
                        radiusSq = candidateDistance;
                        found = true;
                        cell = candidateKey;
                        layer = candidateLayer;
                        instance = candidate;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// surface is set before any check, so the caller gets the ground point even when the
        /// answer is false. Growth needs a supported water depth, a climate weight of at least 5%
        /// of the species' base weight, and a slope within the limit. A MaxSlope of zero or less
        /// disables the slope test.
        /// </summary>
        public bool CanGrow(int speciesIndex, Vec3d direction, out Vec3d surface)
        {
            direction = direction.Normalized();
            TerrainSample sample = terrain.Sample(direction);
            surface = direction * (terrain.Radius + sample.Height);
            if (speciesIndex < 0 || speciesIndex >= Catalog.Count)
                return false;
            VegetationSpecies species = Catalog[speciesIndex];
            // Water level minus ground height: positive where water stands above the ground.
            double depth = StandingWater.WaterLevelAt(terrain, direction) - sample.Height;
            if (!species.SupportsWaterDepth(depth)
                || species.ClimateWeight(sample.Temperature, sample.Moisture, sample.Snow) < 0.05 * species.Weight)
                return false;
            return species.MaxSlope <= 0 || SlopeDegrees(direction, sample.Height) <= species.MaxSlope;
        }

        public int CachedCellCount => Volatile.Read(ref cellCount);

        /// <summary>
        /// Under the lock it checks the bound again, snapshots the cache, sorts by LastUse
        /// ascending and removes the older half of the snapshot. Example: at 65536 cells it removes
        /// 32768. Threads that already hold an evicted entry keep using it, and only successful
        /// removals are counted.
        /// </summary>
        private void EvictOldest()
        {
            lock (evictionLock)
            {
                if (Volatile.Read(ref cellCount) < MaxCachedCells)
                    return;
                var entries = new List<KeyValuePair<(ChunkKey, VegetationLayer), CacheEntry>>(cache);
                entries.Sort((a, b) =>
                    Volatile.Read(ref a.Value.LastUse).CompareTo(Volatile.Read(ref b.Value.LastUse)));
                for (int i = 0; i < entries.Count / 2; i++)
                    if (cache.TryRemove(entries[i].Key, out _))
                    {
                        Interlocked.Decrement(ref cellCount);
                        Interlocked.Increment(ref evictedCells);
                    }
            }
        }

        /// <summary>
        /// Walks up parents until CellDepth is reached; a key already at or above that depth is
        /// returned unchanged.
        /// </summary>
        public ChunkKey CellOf(ChunkKey key)
        {
            while (key.Depth > CellDepth)
                key = key.Parent;
            return key;
        }

        /// <summary>Tree/rock instances belonging to <paramref name="chunk"/>'s collider leaf.</summary>
        public void CollidersInChunk(ChunkKey chunk, List<VegetationInstance> result)
        {
            // At cell depth every collider in the cell is added. For a deeper chunk, each instance
            // is located at the chunk's depth and kept only if it lands in that chunk. Results are
            // appended, not cleared.
            if (chunk.Depth < CellDepth)
                throw new ArgumentException("chunk is coarser than the vegetation cells", nameof(chunk));
            ChunkKey cell = CellOf(chunk);
            foreach (VegetationLayer layer in ColliderLayers)
                foreach (VegetationInstance instance in GetCell(cell, layer))
                    if (Catalog[instance.Species].HasCollider
                        && (chunk.Depth == CellDepth || IcoSphere.Locate(instance.Position, chunk.Depth) == chunk))
                        result.Add(instance);
        }

        public void Obstacles(Vec3d position, double radius, List<VegetationObstacle> result)
        {
            Obstacles(position, radius, result, false);
        }

        /// <summary>
        /// Filters by instance centre only, ignoring collider size, so callers that need overlap
        /// must widen the radius. The buffer is per thread, so the method must not re-enter itself
        /// on the same thread while iterating.
        /// </summary>
        private void Obstacles(Vec3d position, double radius, List<VegetationObstacle> result,
                               bool generatedOnly)
        {
            List<ChunkKey> cells = obstacleCellBuffers.Value;
            cells.Clear();
            IcoSphere.Query(position, radius / terrain.Radius, CellDepth, cells);
            double radiusSq = radius * radius;
            foreach (ChunkKey cell in cells)
                foreach (VegetationLayer layer in ColliderLayers)
                    foreach (VegetationInstance instance in generatedOnly
                        ? GetGeneratedCell(cell, layer) : GetCell(cell, layer))
                    {
                        VegetationSpecies species = Catalog[instance.Species];
                        if (!species.HasCollider
                            || (instance.Position - position).LengthSquared > radiusSq)
                            continue;
                        result.Add(new VegetationObstacle
                        {
                            Position = instance.Position,
                            Radius = species.ColliderRadius * instance.Scale,
                        });
                    }
        }

        /// <summary>
        /// Includes deltas, so planted saplings block and removed generated instances do not.
        /// </summary>
        public bool IsClear(Vec3d position, double clearance)
        {
            return IsClear(position, clearance, false);
        }

        /// <summary>True when no generated tree or rock is within clearance.</summary>
        public bool IsClearOfGenerated(Vec3d position, double clearance)
        {
            // Uses only the procedural cells, so removed generated instances still count as
            // obstacles and planted ones are ignored.
            return IsClear(position, clearance, true);
        }

        /// <summary>
        /// The query is widened by the largest possible collider, so an obstacle whose centre lies
        /// outside the clearance but whose body reaches in is still found. Example: clearance 2 and
        /// an obstacle of radius 0.5 at 2.3 m give a limit of 2.5, so the point is not clear. Exact
        /// touching counts as clear.
        /// </summary>
        private bool IsClear(Vec3d position, double clearance, bool generatedOnly)
        {
            var obstacles = new List<VegetationObstacle>();
            Obstacles(position, clearance + MaxColliderRadius, obstacles, generatedOnly);
            foreach (VegetationObstacle obstacle in obstacles)
            {
                double limit = obstacle.Radius + clearance;
                if ((obstacle.Position - position).LengthSquared < limit * limit)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Recomputed on every read from the catalogue: the largest collider radius times the
        /// maximum scale, or 0 when no species has a collider.
        /// </summary>
        public double MaxColliderRadius
        {
            get
            {
                double value = 0;
                for (int i = 0; i < Catalog.Count; i++)
                    if (Catalog[i].HasCollider)
                        value = Math.Max(value, Catalog[i].ColliderRadius * Catalog[i].MaxScale);
                return value;
            }
        }

        /// <summary>Pure placement pass: appends the cell's instances without touching any cache.</summary>
        public void Generate(ChunkKey cell, VegetationLayer layer,
                             List<VegetationInstance> result)
        {
            // A layer with no candidate species produces nothing.
            int[] candidates = Catalog.SpeciesOf(layer);
            if (candidates.Length == 0)
                return;

            // Subdivide the cell into n^2 triangles about the layer's spacing across; each
            // triangle yields at most one instance.
            IcoSphere.Corners(cell, out Vec3d a, out Vec3d b, out Vec3d c);
            // The longest chord of the unit triangle times the planet radius gives metres.
            // Example: a 64 m edge with 8 m spacing gives n = 8. The loops below then visit
            // n(n+1)/2 down triangles and n(n−1)/2 up triangles, 64 in total.
            double edgeMetres = Math.Max((a - b).Length, Math.Max((b - c).Length, (c - a).Length))
                * terrain.Radius;
            int n = Math.Max(1, (int)Math.Round(edgeMetres / Catalog.Spacing[(int)layer]));
            Vec3d e0 = b - a, e1 = c - a;
            // Mixes the world seed, face, depth, path and layer, so each cell and layer gets its
            // own stream. Using layer + 1 keeps the first layer's term from being zero.
            ulong seed = Hash((ulong)(uint)terrain.Parameters.Seed * 0x9E3779B97F4A7C15UL
                ^ ((ulong)cell.Face << 58) ^ ((ulong)cell.Depth << 52) ^ cell.Path
                ^ (((ulong)layer + 1) * 0xD1B54A32D192ED03UL));
            double sea = terrain.Parameters.SeaLevel;

            var weights = new double[candidates.Length];
            int triangle = 0;
            for (int u = 0; u < n; u++)
                for (int v = 0; v + u < n; v++)
                    for (int orientation = 0; orientation < 2; orientation++)
                    {
                        if (orientation == 1 && u + v > n - 2)
                            continue; // the up-pointing neighbour is outside the triangle
                        // The index is taken before any rejection, so rejected triangles still use
                        // up an index. That keeps each surviving instance's Index stable, and
                        // deltas refer to generated instances by it.
                        int index = triangle++;
                        // Each triangle gets its own generator from the cell seed and its index,
                        // so one triangle's draws never depend on another's outcome. Reordering
                        // the NextDouble calls below would change every instance.
                        var rng = new SplitMix64(Hash(seed + (ulong)index * 0x9E3779B97F4A7C15UL));
                        double r1 = rng.NextDouble();
                        double r2 = rng.NextDouble();
                        // Folding a point of the unit square that falls past the diagonal maps it
                        // into the triangle evenly. Example: 0.7 and 0.6 become 0.3 and 0.4.
                        if (r1 + r2 > 1)
                        {
                            r1 = 1 - r1;
                            r2 = 1 - r2;
                        }
                        // Orientation 0 offsets from the grid corner (u, v). Orientation 1 is the
                        // inverted triangle, mirrored from corner (u+1, v+1). Both are scaled by
                        // 1/n along the two edges, then projected onto the sphere.
                        double alpha = orientation == 0 ? (u + r1) / n : (u + 1 - r1) / n;
                        double beta = orientation == 0 ? (v + r2) / n : (v + 1 - r2) / n;
                        Vec3d dir = (a + e0 * alpha + e1 * beta).Normalized();
                        double treeArrival = rng.NextDouble();
                        TerrainSample sample = terrain.Sample(dir);

                        // Ground under water uses the water depth for aquatic placement;
                        // fresh (above sea level) water allows more growth than the sea.
                        double surface = sample.Height < sea + 0.3
                            ? sea : StandingWater.WaterLevelAt(terrain, dir);
                        // Ground up to 0.3 m above the water surface counts as aquatic. Shoreline
                        // points there get depth below 0.1 and so probability 0. Water more than
                        // 0.01 above sea level is treated as fresh.
                        bool aquatic = sample.Height < surface + 0.3;
                        double p = aquatic
                            ? AquaticProbability(layer, surface - sample.Height,
                                surface > sea + 0.01)
                            : Probability(layer, dir, in sample);
                        if (treeArrival >= p)
                            continue;

                        // A species is weighted only if its aquatic flag matches and it supports
                        // the local water depth. When no species fits, the triangle stays empty.
                        double total = 0;
                        for (int i = 0; i < candidates.Length; i++)
                        {
                            VegetationSpecies species = Catalog[candidates[i]];
                            total += weights[i] = species.Aquatic == aquatic
                                && species.SupportsWaterDepth(surface - sample.Height)
                                ? species.ClimateWeight(
                                    sample.Temperature, sample.Moisture, sample.Snow) : 0;
                        }
                        if (total <= 1e-6)
                            continue;
                        // Roulette selection. The last candidate is the fallback if rounding
                        // leaves pick non-negative. Example: weights 1 and 3 with pick 2.5 go 1.5
                        // and then −1.5, selecting the second.
                        double pick = rng.NextDouble() * total;
                        int selected = candidates.Length - 1;
                        for (int i = 0; i < candidates.Length; i++)
                        {
                            pick -= weights[i];
                            if (pick < 0)
                            {
                                selected = i;
                                break;
                            }
                        }
                        VegetationSpecies selectedSpecies = Catalog[candidates[selected]];
                        // Slope is tested after selection, so steep ground thins out rather than
                        // switching species; the slope is only sampled when the chosen species has
                        // a limit.
                        if (selectedSpecies.MaxSlope > 0 && SlopeDegrees(dir, sample.Height) > selectedSpecies.MaxSlope)
                            continue;

                        // Scale is uniform between the species' minimum and maximum scale; shade
                        // falls between 0.88 and 1.12.
                        float scale = (float)(selectedSpecies.MinScale
                            + (selectedSpecies.MaxScale - selectedSpecies.MinScale) * rng.NextDouble());
                        float shade = (float)(0.88 + 0.24 * rng.NextDouble());
                        Tint(in sample, selectedSpecies.TintStrength, shade,
                            out float r, out float g, out float blue);
                        result.Add(new VegetationInstance
                        {
                            Position = dir * (terrain.Radius + sample.Height),
                            Yaw = (float)(rng.NextDouble() * 360.0),
                            Scale = scale,
                            Species = (short)candidates[selected],
                            Variant = (byte)rng.NextInt(selectedSpecies.Meshes.Length),
                            TintR = r,
                            TintG = g,
                            TintB = blue,
                            Index = index,
                        });
                    }
        }

        /// <summary>
        /// Probability falls linearly from the full value at zero depth to 0 at the reach: 14 m in
        /// fresh water, 6 m in the sea. Depths under 0.1 m give 0. Example: fresh grass at 7 m
        /// gives 0.40 × 0.5 = 0.20. Layers other than Rocks and Grass never grow in water.
        /// </summary>
        private static double AquaticProbability(VegetationLayer layer, double depth, bool fresh)
        {
            double reach = fresh ? 14 : 6;
            if (depth < 0.1 || depth > reach)
                return 0;
            double depthFactor = 1 - depth / reach;
            if (layer == VegetationLayer.Rocks)
                return (fresh ? 0.14 : 0.04) * depthFactor;
            if (layer == VegetationLayer.Grass)
                return (fresh ? 0.40 : 0.07) * depthFactor;
            return 0;
        }

        /// <summary>Per-layer expected-density model. Rocks follow exposed stone and thin under
        /// snow; grass follows the grass channels and yields to snow and canopy; details are a
        /// dense understorey that follows the forest mask.</summary>
        private double Probability(VegetationLayer layer, Vec3d dir, in TerrainSample s)
        {
            // Sand and stone each reduce the factor. Example: Sand 1 with Stone 0 leaves 0.1.
            double barrenness = (1 - s.Sand * 0.9) * (1 - s.Stone * 0.85);
            switch (layer)
            {
                // Example without biomes: mask 1 and density 0.5 give 0.725 × barrenness. Outside
                // the mask the min term fades the sparse trees to zero below a density of 0.05.
                case VegetationLayer.Trees:
                    double forest = ForestMask(dir, s.TreeDensity);
                    // Worlds with climate biomes use the biome canopy rule.
                    if (terrain.Parameters.TerrainDetails?.HasClimateBiomes == true)
                        return ClimateBiomes.CanopyProbability(forest, s.TreeDensity) * barrenness;

                    // Dense trees inside the forest mask, sparse incidental trees outside it.
                    return (forest * (0.45 + 0.55 * s.TreeDensity)
                        + (1 - forest) * 0.025
                            * (0.20 + s.TreeDensity)
                            * Math.Min(1f, s.TreeDensity * 20f)) * barrenness;
                case VegetationLayer.Bushes:
                    // Bushes peak near the forest mask's 0.5 boundary.
                    double boundary = ForestMask(dir, s.TreeDensity);
                    // 4x(1 − x) is 1 at a mask of 0.5 and 0 at 0 or 1.
                    double bushLocation = 4 * boundary * (1 - boundary);
                    return s.BushDensity * (0.5 + 0.5 * bushLocation) * barrenness
                        // Fewer bushes under snow
                        * (1 - s.Snow * 0.7);
                case VegetationLayer.Rocks:
                    // Rocks ignore barrenness and keep a 0.03 floor everywhere except under snow.
                    return (0.03 + 0.45 * s.Stone + 0.05 * s.Sand) * (1 - s.Snow * 0.5);
                case VegetationLayer.Details:
                    return 0.5 * ForestMask(dir, s.TreeDensity) * s.TreeDensity * (1 - s.Snow);
                default:
                    // Undergrowth thins under a tree canopy and under snow.
                    double shade = 1 - 0.5 * ForestMask(dir, s.TreeDensity) * s.TreeDensity;
                    double graminoid = s.GrassDensity;
                    return graminoid * Math.Min(1.0, s.Grass * 1.4)
                        * (1 - s.Snow) * shade;
            }
        }

        /// <summary>
        /// Builds an east/north tangent frame, switching the reference axis near the Y poles so the
        /// cross product does not degenerate. It takes 0.75 m finite differences of height and
        /// converts rise over run to degrees. Example: a 0.75 m rise east and none north give 45°.
        /// The direction must be normalised.
        /// </summary>
        private double SlopeDegrees(Vec3d dir, double height)
        {
            Vec3d reference = Math.Abs(dir.Y) < 0.9 ? Vec3d.UnitY : new Vec3d(1, 0, 0);
            Vec3d east = Vec3d.Cross(dir, reference).Normalized();
            Vec3d north = Vec3d.Cross(dir, east);
            double radius = terrain.Radius;
            double de = terrain.Height(dir * radius + east * 0.75) - height;
            double dn = terrain.Height(dir * radius + north * 0.75) - height;
            double gradient = Math.Sqrt(de * de + dn * dn) / 0.75;
            return Math.Atan(gradient) * 180.0 / Math.PI;
        }

        /// <summary>Local plant colour from the terrain texture's own colour family: green
        /// and olive stay green, bark/rock stay grey, and sandy terrain warms.</summary>
        public static void Tint(in TerrainSample s, float strength, float shade,
                                out float r, out float g, out float b)
        {
            // The 0.05 floor on luma keeps dark textures from blowing up the ratios. Dryness is 0
            // at moisture 0.45 or more and 1 at 0.05 or less. Each channel's ratio to luma is
            // capped at 1.6, and strength blends from 1 towards it. Example: a strength of 0 gives
            // every channel the shade value.
            float luma = Math.Max(0.05f, 0.3f * s.R + 0.59f * s.G + 0.11f * s.B);
            // drier ground shifts towards warmer hues
            float dry = (float)Math.Max(0, Math.Min(1, (0.45 - s.Moisture) * 2.5));
            float boostR = (s.R / luma) * (1 + 0.25f * dry);
            float boostG = (s.G / luma);
            float boostB = (s.B / luma) * (1 - 0.3f * dry);
            r = shade * (1 + strength * (Math.Min(boostR, 1.6f) - 1));
            g = shade * (1 + strength * (Math.Min(boostG, 1.6f) - 1));
            b = shade * (1 + strength * (Math.Min(boostB, 1.6f) - 1));
        }

        /// <summary>
        /// Bit mixer that spreads any input change across all output bits; used for seeding only.
        /// </summary>
        private static ulong Hash(ulong x)
        {
            x ^= x >> 30; x *= 0xBF58476D1CE4E5B9UL;
            x ^= x >> 27; x *= 0x94D049BB133111EBUL;
            return x ^ (x >> 31);
        }

        /// <summary>
        /// Only these layers are scanned for colliders and obstacles, whatever other species
        /// declare.
        /// </summary>
        private static readonly VegetationLayer[] ColliderLayers =
            { VegetationLayer.Trees, VegetationLayer.Rocks };

        /// <summary>
        /// Instances is never reassigned after creation. Merged and LastUse are written by several
        /// threads through Volatile.
        /// </summary>
        private sealed class CacheEntry
        {
            public VegetationInstance[] Instances;
            public Merged Merged;
            public long LastUse;
        }

        /// <summary>
        /// A merged snapshot, valid only for the delta version and growth stamp it was built with.
        /// </summary>
        private sealed class Merged
        {
            public VegetationInstance[] Instances;
            public int Version;
            public long GrowthStamp;
        }
    }
}
