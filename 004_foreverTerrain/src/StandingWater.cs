/*
 * Finds lakes and lava pools in depressions of the hydrology cell map, then answers level and
 * depth queries for points on the terrain. Build runs a priority flood from the sea to give each
 * cell a spill surface. Add turns each connected group of cells sharing that surface into a body,
 * and IndexCandidates maps nearby cells to body ids. A body's id is also its index in lakes and
 * lakeMembers. LoadOrBuild fills the per-body LakeBasin table from a binary cache or builds it in
 * parallel. LakeAt and the static submersion helpers check the candidate ids first, then the
 * basins.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace forever.Terrain;

public sealed class Lake
{
    public int Id { get; internal set; }
    public LiquidKind Kind { get; internal set; }
    public WaterBodyClass Class { get; internal set; }
    public double Level { get; internal set; }
    public double Area { get; internal set; }
    public double MaxDepth { get; internal set; }
    public int CellCount { get; internal set; }
    /// <summary>
    /// The diameter of a circle with the lake's area; an area of π·100² gives a fetch of 200.
    /// </summary>
    public double Fetch => 2d * Math.Sqrt(Area / Math.PI);
}

public sealed class StandingWater
{
    public const double MinDepth = 5;
    public const double MinAreaFactor = 8;
    public const double LavaFill = .35;
    /// <summary>
    /// Holds a lake id for each cell, or -1 for none; a cell is marked only where it lies more than
    /// 0.05 below the body's level.
    /// </summary>
    private readonly int[] lakeOfCell;
    private readonly List<Lake> lakes = new();
    private readonly List<List<int>> lakeMembers = new();
    /// <summary>
    /// Filled concurrently by LoadOrBuild and on demand by ConsiderBasin. Wrapping each basin in a
    /// Lazy means it is built at most once per id, even when callers race.
    /// </summary>
    private readonly ConcurrentDictionary<int, Lazy<LakeBasin>> basins = new();
    /// <summary>
    /// Maps each cell to the ids of bodies whose member cells lie within three neighbour steps of
    /// it.
    /// </summary>
    private readonly Dictionary<int, int[]> candidatesByCell = new();

    private StandingWater(int cells)
    {
        lakeOfCell = new int[cells];
        for (int i = 0; i < cells; i++) lakeOfCell[i] = -1;
    }

    public IReadOnlyList<Lake> Lakes => lakes;

    /// <summary>Build standing water, then load the versioned basin cache or prepare the basins in parallel by lake.</summary>
    public static StandingWater LoadOrBuild(PlanetTerrain terrain, HydrologyMap map,
        string cacheDirectory, Action<string>? log = null)
    {
        var timer = Stopwatch.StartNew();
        // Lakes are always rebuilt from the terrain and only basins come from the cache. That is
        // why the lake count, and each basin's id and kind, are checked against the fresh build.
        var result = Build(terrain, map);
        var version = HydrologyMap.CacheKey(terrain.Parameters) + "-basins-v2";
        var cachePath = Path.Combine(cacheDirectory, version + ".bin");
        if (File.Exists(cachePath))
        {
            try
            {
                using var input = new BinaryReader(File.OpenRead(cachePath));
                // The cache holds the version string, the lake count, and then one serialised
                // basin per lake in lake order, the same layout the write loop below produces.
                if (input.ReadString() != version || input.ReadInt32() != result.lakes.Count)
                    throw new InvalidDataException("Lake basin cache version mismatch.");
                foreach (var lake in result.lakes)
                {
                    var basin = new LakeBasin(input);
                    if (basin.Lake != null && (basin.Lake.Id != lake.Id || basin.Lake.Kind != lake.Kind))
                        throw new InvalidDataException("Lake basin cache id/kind mismatch.");
                    // The basin has already been read, so this Lazy just returns it, matching the
                    // type of the entries ConsiderBasin creates on demand.
                    result.basins[lake.Id] = new Lazy<LakeBasin>(() => basin);
                }
                log?.Invoke($"lake basins restored ({timer.ElapsedMilliseconds} ms)");
                return result;
            }
            catch (Exception exception) when
                (exception is IOException || exception is InvalidDataException || exception is ArgumentException)
            {
                // A partial read may already have stored some basins; clearing them lets the
                // rebuild start from an empty table.
                result.basins.Clear();
                log?.Invoke("lake basin cache rejected; rebuilding: " + exception.Message);
            }
        }

        log?.Invoke($"preparing {result.lakes.Count} lake basins, workers<=" +
            HydrologyMap.DefaultMaxParallelism);
        Parallel.ForEach(result.lakes, new ParallelOptions
        {
            MaxDegreeOfParallelism = HydrologyMap.DefaultMaxParallelism
        }, source =>
        {
            // Each worker only reads terrain, map and its member list, and writes only its own
            // key, so the concurrent dictionary is the only shared state it changes.
            var basin = new LakeBasin(terrain, map, source, result.lakeMembers[source.Id]);
            result.basins[source.Id] = new Lazy<LakeBasin>(() => basin);
        });
        // The cache is written to a uniquely named temp file and then moved into place, so the
        // final path never holds a half-written cache. The finally block removes the temp file if
        // the move did not happen.
        var temp = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(cacheDirectory);
            using (var output = new BinaryWriter(File.Create(temp)))
            {
                output.Write(version);
                output.Write(result.lakes.Count);
                foreach (var lake in result.lakes) result.basins[lake.Id].Value.Write(output);
            }
            if (File.Exists(cachePath)) File.Delete(cachePath);
            File.Move(temp, cachePath);
            log?.Invoke($"lake basins prepared and cached ({timer.ElapsedMilliseconds} ms)");
        }
        catch (Exception exception) when
            (exception is IOException || exception is UnauthorizedAccessException)
        {
            log?.Invoke("lake basins prepared, but cache could not be saved: " + exception.Message);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
        return result;
    }

    public Lake? AtCell(int cell)
    {
        var id = lakeOfCell[cell];
        return id >= 0 ? lakes[id] : null;
    }

    /// <summary>
    /// Conservative rejection for fluid samples: a cell away from candidate bodies of this kind
    /// cannot contain that liquid.
    /// </summary>
    public bool MayContainLiquid(int cell, LiquidKind kind)
    {
        if (candidatesByCell.TryGetValue(cell, out var ids))
            foreach (var id in ids) if (lakes[id].Kind == kind) return true;
        return false;
    }

    public Lake? LakeAt(PlanetTerrain terrain, HydrologyMap map, int cell, Vec3d direction, double height,
        LiquidKind kind)
    {
        var source = AtCell(cell);
        // Water below sea level belongs to the sea, and a cell owned by a lava body cannot hold a
        // water lake, so both cases return no lake.
        if (kind == LiquidKind.Water && (height < map.SeaLevel || source?.Kind == LiquidKind.Lava))
            return null;
        // Among the candidate bodies of the requested kind whose basin contains the point, the one
        // with the lowest level wins.
        Lake? best = null;
        if (candidatesByCell.TryGetValue(cell, out var ids))
            foreach (var id in ids) if (lakes[id].Kind == kind)
                ConsiderBasin(terrain, map, lakes[id], direction, height, ref best);
        return best;
    }

    private void ConsiderBasin(PlanetTerrain terrain, HydrologyMap map, Lake? source, Vec3d direction,
        double height, ref Lake? best)
    {
        // Points 6 or more above the level are rejected before any basin is loaded or built.
        if (source == null || height >= source.Level + 6d) return;
        // Trying TryGetValue first avoids allocating the factory closure on the common path.
        // GetOrAdd may run its factory more than once, but only the stored Lazy is ever evaluated.
        if (!basins.TryGetValue(source.Id, out var cached))
            cached = basins.GetOrAdd(source.Id, id => new Lazy<LakeBasin>(() =>
                new LakeBasin(terrain, map, lakes[id], lakeMembers[id]),
                LazyThreadSafetyMode.ExecutionAndPublication));
        var basin = cached.Value;
        if (!basin.Contains(terrain, direction, height)) return;
        var lake = basin.Lake;
        if (best == null || lake!.Level < best.Level) best = lake;
    }

    /// <summary>Water surface level at this terrain point: sea level, or a higher lake level.</summary>
    public static double WaterLevelAt(PlanetTerrain terrain, Vec3d direction)
    {
        var level = terrain.Parameters.SeaLevel;
        var map = terrain.Hydrology;
        var standingWater = map != null ? terrain.StandingWater : null;
        // Without hydrology or standing water, only sea level applies.
        if (standingWater == null) return level;
        int cell = map.CellAt(direction);
        var lake = standingWater.LakeAt(terrain, map, cell, direction, terrain.Height(direction),
            LiquidKind.Water);
        if (lake != null) level = Math.Max(level, lake.Level);
        return level;
    }

    /// <summary>
    /// Liquid depth at an exact world-space point. Inside a basin the static lake level is used; outside
    /// it falls back to sea level.
    /// </summary>
    public static double Submersion(PlanetTerrain terrain, Vec3d position, out bool fresh)
    {
        fresh = false;
        var map = terrain.Hydrology;
        var distance = position.Length;
        // A point closer than 1 to the centre is treated as not submerged, which also keeps the
        // division below from dividing by zero.
        if (map == null || distance < 1) return 0;
        var direction = position / distance;
        double radial = distance - terrain.Radius;
        var level = terrain.Parameters.SeaLevel;
        var standingWater = terrain.StandingWater;
        var lake = standingWater?.LakeAt(terrain, map, map.CellAt(direction), direction,
            terrain.Height(direction), LiquidKind.Water);
        if (lake != null)
        {
            if (lake.Kind == LiquidKind.Lava) return 0;
            level = lake.Level;
            fresh = true;
        }
        // Terrain at or above the level means dry ground and returns 0. Otherwise the result is
        // the depth below the surface; for example, level 0 and a point 5 below the radius give 5.
        if (terrain.Height(direction) >= level) return 0;
        return level - radial;
    }

    /// <summary>Submersion in a stable, potentially hotter liquid plus its movement/buoyancy class.</summary>
    public static double LiquidSubmersion(PlanetTerrain terrain, Vec3d position,
        out LiquidKind kind, out bool fresh)
    {
        kind = LiquidKind.Water;
        fresh = false;
        if (terrain == null || position.Length < 1) return 0;
        var map = terrain.Hydrology;
        if (map != null && terrain.StandingWater != null)
        {
            var direction = position.Normalized();
            int cell = map.CellAt(direction);
            // MayContainLiquid only reads a cached array, so points far from any lava body never
            // reach a basin.
            var lava = terrain.StandingWater.MayContainLiquid(cell, LiquidKind.Lava)
                ? terrain.StandingWater.LakeAt(
                    terrain, map, cell, direction,
                    terrain.Height(direction), LiquidKind.Lava)
                : null;
            if (lava != null)
            {
                kind = LiquidKind.Lava;
                // Lava depth is measured from the lava level and skips the terrain-height check
                // that Submersion makes.
                return lava.Level - (position.Length - terrain.Radius);
            }
        }
        return Submersion(terrain, position, out fresh);
    }

    /// <summary>
    /// Liquid depth at the rendered wave surface.
    /// </summary>
    public static double RenderedLiquidSubmersion(PlanetTerrain terrain, Vec3d position, WindSample wind,
        double seconds, out LiquidKind kind, out bool fresh)
    {
        TryRenderedLiquidSubmersion(terrain, position, wind, seconds, out var submersion, out kind, out fresh);
        return submersion;
    }

    /// <summary>True only when this rendered water body legitimately changes the submerged volume.</summary>
    public static bool TryRenderedLiquidSubmersion(PlanetTerrain terrain, Vec3d position, WindSample wind,
        double seconds, out double submersion, out LiquidKind kind, out bool fresh)
    {
        submersion = LiquidSubmersion(terrain, position, out kind, out fresh);
        // Returns false when there is no hydrology, or when the terrain stands at or above the
        // still-water level; in those cases submersion keeps its still-water value. Lava returns
        // true with no waves added.
        if (terrain?.Hydrology == null || position.Length < 1d) return false;
        if (kind != LiquidKind.Water) return true;
        var direction = position.Normalized();
        double terrainHeight = terrain.Height(direction);
        var map = terrain.Hydrology;
        // The lake is looked up again only when Submersion reported fresh water; otherwise the sea
        // level and the hydrology body at the point set the wave response.
        var lake = fresh ? terrain.StandingWater?.LakeAt(terrain, map, map.CellAt(direction), direction,
            terrainHeight, LiquidKind.Water) : null;
        double baseHeight = lake?.Level ?? terrain.Parameters.SeaLevel;
        if (terrainHeight >= baseHeight) return false;
        var body = lake == null ? map.BodyAt(direction) : null;
        // With neither a lake nor a body, the ocean class and an unbounded fetch are used.
        WaterSurface.BodyResponse(lake?.Class ?? body?.Class ?? WaterBodyClass.Ocean,
            lake?.Fetch ?? body?.Fetch ?? double.MaxValue,
            terrain.Radius, out float response, out float crestWidth);
        // Adds the rendered wave height at the still surface point to the still-water depth; the
        // last argument passes the water depth above the terrain.
        double rendered = WaterSurface.RenderedHeight(direction * (terrain.Radius + baseHeight), seconds,
            wind.Direction, wind.SpeedMetersPerSecond, response, crestWidth, baseHeight - terrainHeight);
        submersion += rendered;
        return true;
    }

    public static double MovementSpeedFactor(double depth, LiquidKind kind) =>
        depth > 0f && kind == LiquidKind.Lava ? .25f : 1f;

    /// <summary>
    /// Fill local sill-bounded depressions above sea level. Water and lava are separate bodies and lava
    /// is only used in a compatible volcanic containing crater.
    /// </summary>
    public static StandingWater Build(PlanetTerrain terrain, HydrologyMap map)
    {
        int cells = map.CellCount;
        double sea = map.SeaLevel;
        var settings = HydrologySettings.ForRadius(terrain.Radius);
        var result = new StandingWater(cells);
        // surface will hold each cell's spill level. belowSea starts as "under sea level" and,
        // after the flood, marks every cell the flood reached.
        var surface = new float[cells];
        var belowSea = new bool[cells];
        for (int i = 0; i < cells; i++)
            if (map.CellHeight(i) < sea) { belowSea[i] = true; surface[i] = (float)sea; }

        var heap = new MinHeap(1024);
        var scratch = new int[6];
        // Seeds the heap at sea level with each sea cell that borders a cell above sea level.
        for (int i = 0; i < cells; i++)
        {
            if (!belowSea[i] || map.CellHeight(i) >= sea) continue;
            int neighbours = map.Neighbours(i, scratch);
            for (int n = 0; n < neighbours; n++)
                if (!belowSea[scratch[n]]) { heap.Push((float)sea, i); break; }
        }
        // Cells leave the heap lowest level first, and each unreached neighbour is raised to
        // max(its own height, the level that reached it). A depression therefore fills to its
        // lowest rim: a floor at 20 whose lowest way out crosses a rim at 30 gets a surface of 30.
        while (heap.Count > 0)
        {
            heap.Pop(out float level, out int cell);
            int neighbours = map.Neighbours(cell, scratch);
            for (int n = 0; n < neighbours; n++)
            {
                int other = scratch[n];
                if (belowSea[other]) continue;
                belowSea[other] = true;
                surface[other] = Math.Max((float)map.CellHeight(other), level);
                heap.Push(surface[other], other);
            }
        }

        var visited = new bool[cells];
        var members = new List<int>();
        var stack = new Stack<int>();
        for (int start = 0; start < cells; start++)
        {
            // A body starts only at an unvisited land cell at least MinDepth (5) below its spill
            // surface; the floor in the example above, with a depth of 10, qualifies.
            if (visited[start] || surface[start] - map.CellHeight(start) < MinDepth ||
                map.CellHeight(start) < sea) continue;
            float level = surface[start];
            members.Clear();
            stack.Push(start);
            visited[start] = true;
            while (stack.Count > 0)
            {
                int cell = stack.Pop();
                members.Add(cell);
                int neighbours = map.Neighbours(cell, scratch);
                for (int n = 0; n < neighbours; n++)
                {
                    int other = scratch[n];
                    if (visited[other] || map.CellHeight(other) < sea) continue;
                    // A neighbour joins only if its surface matches the level within 0.01 and lies
                    // at least 0.05 below it, so basins with different spill levels stay separate.
                    if (Math.Abs(surface[other] - level) > .01f ||
                        surface[other] - map.CellHeight(other) < .05) continue;
                    visited[other] = true;
                    stack.Push(other);
                }
            }
            result.Add(terrain, map, settings, members, level);
        }
        // Runs once after every body has been added, because it needs all of them.
        result.IndexCandidates(map);
        return result;
    }

    /// <summary>
    /// Bind every nearby cell to the lakes it could possibly reach. Invalid samples are rejected with
    /// cached array reads and never open/deserialise a body cache.
    /// </summary>
    private void IndexCandidates(HydrologyMap map)
    {
        var sets = new Dictionary<int, List<int>>();
        var neighbours = new int[6];
        foreach (var lake in lakes)
        {
            var region = new HashSet<int>(lakeMembers[lake.Id]);
            var frontier = new List<int>(region);
            // Grows three breadth-first rings out from the member set; HashSet.Add returns true
            // only for new cells, so each cell enters the next ring once.
            for (int ring = 0; ring < 3; ring++)
            {
                var next = new List<int>();
                foreach (var cell in frontier)
                {
                    int count = map.Neighbours(cell, neighbours);
                    for (int i = 0; i < count; i++)
                        if (region.Add(neighbours[i])) next.Add(neighbours[i]);
                }
                frontier = next;
            }
            foreach (var cell in region)
            {
                if (!sets.TryGetValue(cell, out var candidates))
                    sets.Add(cell, candidates = new List<int>());
                candidates.Add(lake.Id);
            }
        }
        foreach (var pair in sets) candidatesByCell.Add(pair.Key, pair.Value.ToArray());
    }

    private void Add(PlanetTerrain terrain, HydrologyMap map, HydrologySettings settings,
        List<int> members, double surface)
    {
        // Finds the lowest member height and sums the member directions, unnormalised, for the
        // volcano lookup.
        double sillHeight = double.MaxValue;
        Vec3d direction = default;
        foreach (var cell in members)
        {
            sillHeight = Math.Min(sillHeight, map.CellHeight(cell));
            direction += map.CellDirection(cell);
        }
        var kind = LiquidKind.Water;
        var level = surface;
        int volcano = terrain.Volcanoes.Nearest(direction, out var distance);
        // A body becomes lava only when it lies within 1.3 crater radii of a volcano with an even
        // index. Lava fills 35% of the way from that lowest height to the spill surface; for
        // example, 100 and 140 give a level of 114.
        if (volcano >= 0 && distance <= terrain.Volcanoes[volcano].CraterRadius * 1.3 && (volcano & 1) == 0)
        {
            kind = LiquidKind.Lava;
            level = sillHeight + LavaFill * (surface - sillHeight);
        }

        // Only cells more than 0.05 below the level count toward area, maximum depth and cell
        // count.
        double area = 0, maxDepth = 0;
        int wetCells = 0;
        foreach (var cell in members)
        {
            double depth = level - map.CellHeight(cell);
            if (depth <= .05) continue;
            area += map.CellArea(cell);
            maxDepth = Math.Max(maxDepth, depth);
            wetCells++;
        }
        // Bodies with no wet cells are dropped, and so are water bodies smaller than eight pond
        // areas; lava bodies are kept at any size.
        if (wetCells == 0 || kind == LiquidKind.Water && area < settings.PondArea * MinAreaFactor) return;
        // The id equals the body's position in the list, which keeps lakes, lakeMembers and
        // lakeOfCell aligned.
        var lake = new Lake
        {
            Id = lakes.Count, Kind = kind, Level = level, Area = area, MaxDepth = maxDepth,
            CellCount = wetCells, Class = area >= settings.LargeLakeArea ? WaterBodyClass.LargeLake :
                area >= settings.MediumLakeArea ? WaterBodyClass.MediumLake :
                area >= settings.PondArea ? WaterBodyClass.SmallLake : WaterBodyClass.Pond
        };
        lakes.Add(lake);
        // Stores every member, shallow ones included, because basin building and candidate
        // indexing use the full set.
        lakeMembers.Add(new List<int>(members));
        foreach (var cell in members)
            if (level - map.CellHeight(cell) > .05) lakeOfCell[cell] = lake.Id;
    }

    /// <summary>
    /// A binary min-heap of float keys with int payloads, stored as parallel arrays that double in
    /// size when full.
    /// </summary>
    internal sealed class MinHeap
    {
        private float[] keys;
        private int[] values;
        public MinHeap(int capacity) { keys = new float[capacity]; values = new int[capacity]; }
        public int Count { get; private set; }

        public void Push(float key, int value)
        {
            if (Count == keys.Length)
            {
                Array.Resize(ref keys, Count * 2);
                Array.Resize(ref values, Count * 2);
            }
            // Sift-up moves larger parents down into the hole instead of swapping, then writes the
            // new entry once.
            int child = Count++;
            while (child > 0)
            {
                int parent = (child - 1) >> 1;
                if (keys[parent] <= key) break;
                keys[child] = keys[parent]; values[child] = values[parent]; child = parent;
            }
            keys[child] = key; values[child] = value;
        }

        public void Pop(out float key, out int value)
        {
            key = keys[0]; value = values[0];
            Count--;
            if (Count == 0) return;
            // The last entry is sifted down from the root: the smaller child moves up until that
            // child is no smaller than the entry.
            float lastKey = keys[Count]; int lastValue = values[Count];
            int parent = 0;
            while (true)
            {
                int child = parent * 2 + 1;
                if (child >= Count) break;
                if (child + 1 < Count && keys[child + 1] < keys[child]) child++;
                if (keys[child] >= lastKey) break;
                keys[parent] = keys[child]; values[parent] = values[child]; parent = child;
            }
            keys[parent] = lastKey; values[parent] = lastValue;
        }
    }
}
