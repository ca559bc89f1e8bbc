/*
 * Builds and queries a precomputed inland-water classification of a sphere, stored per cell of an
 * icosahedral lattice. BuildLattice lays out positions, area weights and a six-slot neighbour
 * table, and every later step indexes those arrays by cell. Build then runs in a fixed order: it
 * samples height and plate fields in parallel blocks, then ComputeShoreDistance, then Classify.
 * Classify needs both earlier passes, and it finds water components, splits marginal seas out of
 * the ocean, computes body statistics, classes bodies by size and finds straits. Queries resolve a
 * direction with CellAt and read the per-cell arrays. LoadOrBuild keys a binary cache on FNV-1a
 * hashes, and Save and Load write and read the same fixed field order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace forever.Terrain
{
    // Inland water, defined once per world and precomputed offline. A query returns what the
    // terrain already decides: a cell is water iff Height < SeaLevel.
    //
    // The map is a plain triangulation of the simulated surface — nothing self-similar.
    // Frequency n subdivides each icosahedron face n times, giving
    //
    //   cells = 12 + 30*(n-1) + 20*(n-1)(n-2)/2 ,  10*n^2 + 2 for every n >= 2
    //   n = ceil(sqrt((4*pi*R^2/cellArea - 2)/10))     raised to at least 1 << min(6, depth)
    //
    // Neighbour lookup is a lattice, not search. Each face's (n+1)(n+2)/2 points are laid on a
    // barycentric grid — (i,j), i+j <= n, p = (v0*(n-i-j) + v1*i + v2*j)/n, renormalised — and its
    // total ordering: corners, then each icosahedron edge interior (in low-corner -> high-corner
    // order; n-1 points per edge), then the face interiors in row-major (i, then j) order —
    // 10*n^2 + 2 in all. A query direction is resolved to a face, and the lattice points in a
    // +1 window around floor(i,j) are compared by dot product; the largest wins.
    //
    // Any two adjacent cells with different classes are separated by a coastline at half the
    // distance between them; shore distances are measured from there along the lattice edges.
    public sealed class HydrologyMap
    {
        /// <summary>
        /// Written by Save, checked by Load and embedded in CacheKey, so changing it makes older
        /// cache files miss by name and fail Load with InvalidDataException.
        /// </summary>
        public const int FormatVersion = 3;

        // Smallest supported lattice frequency is 1 << min(MinDepth, maxDepth).
        public const int MinDepth = 6;

        // Immutable lattice. position[c]/area[c] are per-cell geometry; neighbours[c*6 + k] is a
        // lattice global index or -1.
        private Vec3d[] position;
        /// <summary>
        /// Area weights in square metres, scaled in BuildLattice so that all cells together sum to
        /// 4*pi*R^2; stored as float.
        /// </summary>
        private float[] area;
        /// <summary>
        /// Slots fill front to back in AddNeighbour, so the first -1 ends a cell's list; every
        /// reader breaks on it.
        /// </summary>
        private int[] neighbours;
        private const int MaxNeighbours = 6; // a lattice cell has at most six neighbours

        // Resident per-cell state.
        private float[] height;       // sampled terrain height
        /// <summary>
        /// Cast from PlateSample.Plate; stays 0 for every cell when no plate field is given.
        /// </summary>
        private short[] plate;        // owning plate
        /// <summary>
        /// Stays 0 when no plate field is given.
        /// </summary>
        private byte[] boundaryKind;  // PlateBoundaryKind, stored as a byte
        /// <summary>
        /// Set to positive infinity for every cell when no plate field is given.
        /// </summary>
        private float[] boundaryDistance;  // distance to the nearest plate boundary

        // Classification.
        private int[] body;             // -1 land, else WaterBody index
        /// <summary>
        /// Positive infinity for every cell when the lattice has no land/water class change at all.
        /// </summary>
        private float[] shoreDistance;  // distance to the nearest coastline
        /// <summary>
        /// Length is the largest sampled plate index plus one, and it is indexed by plate.
        /// </summary>
        private bool[] oceanicPlate;    // per plate

        // Lattice geometry — derived from Frequency.
        private int[,] edgeIndex;              // (low corner, high corner) -> icosahedron edge index, -1 if not a corner pair
        /// <summary>
        /// Example: n = 4 gives 3 interior points per face.
        /// </summary>
        private int interiorPerFace;           // (n-1)(n-2)/2
        /// <summary>
        /// Row i holds n-1-i interior points. For n = 4, rowStart[1] = 0, rowStart[2] = 2 and
        /// rowStart[3] = 3, so (1,1), (1,2) and (2,1) map to 0, 1 and 2.
        /// </summary>
        private int[] rowStart;                // per i>=1: face-interior index of (i, 1) = sum_{r=1}^{i-1} (n-1-r); rowStart[0] unused
        /// <summary>
        /// Half the logical processors, clamped to 1..8: 12 processors give 6, and 1 processor
        /// gives 1.
        /// </summary>
        public static int DefaultMaxParallelism { get { return Math.Max(1, Math.Min(8, Environment.ProcessorCount / 2)); } }
        // Policy only: the same lattice and the same blocked reduction order are used whether one
        // block or all of them run concurrently.
        private int maxParallelism = DefaultMaxParallelism;

        /// <summary>
        /// After Classify, each body's Id equals its index here and body[c] indexes this list. The
        /// ocean comes first, then marginal seas, then the remaining bodies.
        /// </summary>
        private readonly List<WaterBody> bodies = new List<WaterBody>();
        /// <summary>
        /// Filled in ascending (BodyA, BodyB) order by FindStraits.
        /// </summary>
        private readonly List<Strait> straits = new List<Strait>();
        /// <summary>
        /// Only lattice geometry is built here. The per-cell fields stay null until Build or Load
        /// fills them, and Enclosure relies on this to make a geometry-only coarse lattice.
        /// </summary>
        private HydrologyMap(double radius, int frequency, double seaLevel)
        {
            Radius = radius;
            Frequency = frequency;
            SeaLevel = seaLevel;
            BuildLattice();
        }

        public double Radius { get; }
        public int Frequency { get; }
        public double SeaLevel { get; }
        public int CellCount { get { return position.Length; } }
        /// <summary>
        /// Mean unit-sphere chord of one edge per upward lattice triangle, multiplied by Radius in
        /// BuildLattice.
        /// </summary>
        public double CellSpacing { get; private set; }
        public IReadOnlyList<WaterBody> Bodies { get { return bodies; } }
        public IReadOnlyList<Strait> Straits { get { return straits; } }
        // -1 when the world has no water at all.
        public int OceanBody { get; private set; } = -1;
        // 10*n^2 + 2.
        public static int CellCountFor(int frequency) { return 10 * frequency * frequency + 2; }
        // ceil(sqrt((4*pi*R^2/cellArea - 2) / 10)) — the smallest n whose equilateral spacing is
        // at most sqrt(cellArea) — raised to 1 << min(6, maxDepth) and capped at 1 << maxDepth.
        public static int FrequencyFor(double radius, double cellArea, int maxDepth)
        {
            // Number of cells of the requested area that would cover the sphere. Example: radius
            // 1000 and cellArea 1000 give about 12566.4, then (12564.4/10) = 1256.44, sqrt gives
            // 35.45 and ceil gives 36; with maxDepth 10 the floor 1 << 6 = 64 wins.
            double exact = 4d * Math.PI * radius * radius / cellArea;
            // The clamp keeps the square root's argument non-negative when cellArea exceeds the
            // sphere's area.
            double n = Math.Ceiling(Math.Sqrt(Math.Max(0d, exact - 2d) / 10d));
            int max = 1 << maxDepth;
            // When maxDepth is below MinDepth, floor equals max, so the result is pinned to 1 <<
            // maxDepth (maxDepth 3 gives 8).
            int floor = 1 << Math.Min(HydrologyMap.MinDepth, maxDepth);
            // The floor is applied after the cap; the double result is then truncated to int.
            return (int)Math.Max(floor, Math.Min(max, n));
        }

        // ---------------- accessors ----------------

        // Sphere direction of a cell (magnitude 1) and spherical area.
        public Vec3d CellDirection(int cell) { return position[cell]; }
        public double CellArea(int cell) { return area[cell]; }
        public double CellHeight(int cell) { return height[cell]; }
        public int CellBody(int cell) { return body[cell]; }
        /// <summary>
        /// Widened from the stored float; it is infinity when the map has no coastline.
        /// </summary>
        public double CellShoreDistance(int cell) { return shoreDistance[cell]; }
        // The existing neighbours, in lattice order.
        public int Neighbours(int cell, Span<int> result)
        {
            // result must have room for up to six entries. Neighbours come out in the order
            // AddNeighbour inserted them during the triangle walk.
            int count = 0;
            for (int k = 0; k < MaxNeighbours; k++)
            {
                int other = neighbours[cell * MaxNeighbours + k];
                // Slots fill from the front, so the first empty slot ends the list.
                if (other < 0) break;
                result[count++] = other;
            }
            return count;
        }

        // direction need not be normalized. Samples the nearest cell.
        public HydrologySample Query(Vec3d direction)
        {
            // The direction is normalised inside CellAt, so any non-zero length works.
            int cell = CellAt(direction);
            int b = body[cell];
            double h = height[cell];
            // Land cells report Body -1, Depth 0 and Class Ocean, so IsWater is the field that
            // tells land from water. Depth is clamped at zero.
            return new HydrologySample
            {
                Cell = cell,
                IsWater = b >= 0,
                Body = b,
                Class = b >= 0 ? bodies[b].Class : WaterBodyClass.Ocean,
                Height = h,
                Depth = b >= 0 ? Math.Max(0d, SeaLevel - h) : 0d,
                ShoreDistance = shoreDistance[cell],
                Plate = plate[cell],
                BoundaryKind = (PlateBoundaryKind)boundaryKind[cell],
                BoundaryDistance = boundaryDistance[cell]
            };
        }

        // Water body of the nearest cell, or null on land.
        public WaterBody BodyAt(Vec3d direction)
        {
            // Same nearest-cell resolution as Query; -1 marks land.
            int b = body[CellAt(direction)];
            return b >= 0 ? bodies[b] : null;
        }

        // Nearest lattice cell: the face whose triangle the direction falls in, then the
        // dot-product window; the first largest dot product wins.
        public int CellAt(Vec3d direction)
        {
            // Normalising makes every later dot product a cosine, so the largest one is the
            // angularly nearest point.
            Vec3d query = direction.Normalized();
            // The face containing the query is the one whose smallest barycentric coordinate is
            // largest; faces the query points away from are skipped.
            int hit = 0; double u = 0d, v = 0d, worst = double.NegativeInfinity;
            // All 20 faces are tested with no early exit. If every face is skipped, hit, u and v
            // keep their defaults and the window starts at face 0's first corner.
            for (int face = 0; face < 20; face++)
            {
                // a, b and c are the face's corner directions. The face's lattice coordinates
                // measure along e1 = b - a and e2 = c - a.
                IcoSphere.FaceCorners(face, out var a, out var b, out var c);
                var e1 = b - a; var e2 = c - a;
                var normal = Vec3d.Cross(e1, e2);
                double denominator = Vec3d.Dot(normal, query);
                // Skipping these faces also avoids dividing by a zero or negative denominator in
                // the projection below.
                if (denominator <= 0d) continue; // query points away from this plane
                // Central projection: t scales the unit query so that query*t lies on the face's
                // plane.
                double t = Vec3d.Dot(normal, a) / denominator;
                var local = query * t - a;
                double l11 = Vec3d.Dot(e1, e1); double l12 = Vec3d.Dot(e1, e2); double l22 = Vec3d.Dot(e2, e2);
                // Right-hand side of the 2x2 normal equations for local = ci*e1 + cj*e2.
                double r1 = Vec3d.Dot(local, e1); double r2 = Vec3d.Dot(local, e2);
                // Gram determinant of e1 and e2; it is non-zero for a non-degenerate face.
                double det = l11 * l22 - l12 * l12;
                // Cramer's rule gives ci, the coordinate along e1 (toward b), and cj, the
                // coordinate along e2 (toward c).
                double ci = (l22 * r1 - l12 * r2) / det;
                double cj = (l11 * r2 - l12 * r1) / det;
                // All three barycentric coordinates are positive only inside the triangle. Taking
                // the face with the largest minimum still picks one face when rounding puts the
                // query slightly outside every face near an edge.
                double inside = Math.Min(Math.Min(ci, cj), 1d - ci - cj);
                if (inside > worst) { worst = inside; hit = face; u = ci; v = cj; }
            }
            // Scales barycentrics to lattice units. Example: n = 64 and u = 0.3 give gi = 19.2, so
            // i0 = 19 and the window tests i = 19 and 20.
            int n = Frequency; double gi = u * n; double gj = v * n;
            int i0 = (int)Math.Floor(gi); int j0 = (int)Math.Floor(gj);
            int best = -1; double bestDot = double.NegativeInfinity;
            for (int di = 0; di <= 1; di++)
            {
                for (int dj = 0; dj <= 1; dj++)
                {
                    // Clamping i first and then j against n - i keeps every tested (i, j) inside
                    // the triangle, where i + j <= n. Near edges this can test the same cell
                    // twice, which cannot change the result.
                    int i = Math.Max(0, Math.Min(n, i0 + di));
                    int j = Math.Max(0, Math.Min(n - i, j0 + dj));
                    int cell = Index(hit, i, j);
                    double dot = Vec3d.Dot(position[cell], query);
                    // Strict comparison keeps the first maximum in (di, dj) order.
                    if (dot > bestDot) { bestDot = dot; best = cell; }
                }
            }
            // At least one window cell is always compared, so best is never -1 here.
            return best;
        }

        // ---------------- construction ----------------

        // Heights and plates come from the world's own terrain; the frequency from its parameters.
        public static HydrologyMap Build(PlanetTerrain terrain, HydrologySettings settings = null, CancellationToken cancellation = default, Action<string> log = null, int maxParallelism = 0)
        {
            // Frequency comes from the terrain's hydrology cell area and depth limit; missing
            // settings default to HydrologySettings.ForRadius.
            var w = terrain.Parameters;
            int frequency = HydrologyMap.FrequencyFor(terrain.Radius, w.HydrologyCellArea, w.HydrologyMaxDepth);
            var plates = terrain.Plates;
            // plates.IsOceanic is passed as a method group and is called once per plate index
            // after sampling.
            return Build(terrain.Radius, frequency, w.SeaLevel,
                terrain.Height,
                d => plates.Sample(d),
                plates.IsOceanic,
                settings ?? HydrologySettings.ForRadius(terrain.Radius),
                cancellation, log, maxParallelism);
        }

        public static HydrologyMap Build(
            double radius, int frequency, double seaLevel,
            Func<Vec3d, double> heightField,
            Func<Vec3d, PlateSample> plateField = null,
            Func<int, bool> isOceanicPlate = null,
            HydrologySettings settings = null,
            CancellationToken cancellation = default, Action<string> log = null,
            int maxParallelism = 0)
        {
            // Frequency 1 is accepted and gives the bare icosahedron with 12 cells.
            if (frequency < 1) throw new ArgumentOutOfRangeException(nameof(frequency));
            // 0 means use DefaultMaxParallelism; negative values are rejected.
            if (maxParallelism < 0) throw new ArgumentOutOfRangeException(nameof(maxParallelism));
            settings ??= HydrologySettings.ForRadius(radius);
            var started = Stopwatch.StartNew();
            var map = new HydrologyMap(radius, frequency, seaLevel);
            // This value is also reused by Enclosure's parallel loops.
            map.maxParallelism = maxParallelism == 0 ? DefaultMaxParallelism : maxParallelism;
            int cellCount = map.CellCount;
            // Timing is cumulative from the Stopwatch started above, and later log lines use the
            // same Stopwatch.
            log?.Invoke($"hydrology lattice n={frequency}, {cellCount} cells, spacing {map.CellSpacing:F0} m, workers<={map.maxParallelism} ({started.ElapsedMilliseconds} ms)");

            // Pass 1 — resident terrain fields, per cell.
            map.height = new float[cellCount];
            map.plate = new short[cellCount];
            map.boundaryKind = new byte[cellCount];
            map.boundaryDistance = new float[cellCount];
            int ownerCount = 0;
            var parallel = new ParallelOptions { CancellationToken = cancellation, MaxDegreeOfParallelism = map.maxParallelism };
            // Ceiling division into 4096-cell blocks. n = 64 gives 40962 cells and 11 blocks, and
            // the last block holds 2 cells.
            int blockCount = (cellCount + 4095) / 4096;
            // The cancellation token in ParallelOptions makes Parallel.For throw
            // OperationCanceledException once cancellation is requested.
            Parallel.For(0, blockCount, parallel, block =>
            {
                // Every block owns disjoint cells; no result depends on worker completion order.
                int limit = Math.Min(cellCount, (block + 1) * 4096);
                for (int c = block * 4096; c < limit; c++)
                {
                    var direction = map.position[c];
                    // heightField and plateField are called from several workers at once, so they
                    // must tolerate concurrent calls.
                    map.height[c] = (float)heightField(direction);
                    if (plateField != null)
                    {
                        var sample = plateField(direction);
                        // Plate indices are stored as short, and sample.BoundaryKind as a byte.
                        map.plate[c] = (short)sample.Plate;
                        map.boundaryKind[c] = (byte)sample.BoundaryKind;
                        map.boundaryDistance[c] = (float)sample.BoundaryDistance;
                    }
                    else map.boundaryDistance[c] = float.PositiveInfinity;
                }
            });
            // Runs sequentially after the parallel pass. Without a plate field every plate is 0,
            // so ownerCount is 1.
            for (int c = 0; c < cellCount; c++) ownerCount = Math.Max(ownerCount, map.plate[c] + 1);
            map.oceanicPlate = new bool[ownerCount];
            // With no oceanic predicate every plate counts as non-oceanic, which makes
            // OceanicShare 0 for every body.
            for (int p = 0; p < ownerCount; p++) map.oceanicPlate[p] = isOceanicPlate != null && isOceanicPlate(p);
            log?.Invoke($"hydrology sampled ({started.ElapsedMilliseconds} ms)");

            // Pass 2 — distance from every cell to the nearest coastline, via multi-source
            // relaxation along the lattice edges. The sources are the cells bordering a class change.
            cancellation.ThrowIfCancellationRequested();
            // Needs height for IsWaterCell. Classify below reads shoreDistance, so this call must
            // come first.
            map.ComputeShoreDistance();
            log?.Invoke($"hydrology shore distance ({started.ElapsedMilliseconds} ms)");

            // Pass 3+4 — components, seas, lakes and straits.
            cancellation.ThrowIfCancellationRequested();
            // Fills body, bodies and straits and sets OceanBody.
            map.Classify(settings);
            log?.Invoke($"hydrology classified: {map.bodies.Count} bodies, {map.straits.Count} straits ({started.ElapsedMilliseconds} ms)");
            return map;
        }

        // ---------------- lattice ----------------

        private int Index(int face, int i, int j)
        {
            // Global numbering is the 12 icosahedron corners first, then 30 edges of n-1 points
            // each, then 20 face interiors. For n = 4: edges occupy 12..101, interiors start at
            // 102 and face f starts at 102 + 3f, giving 162 = 10*16 + 2 cells.
            int n = Frequency;
            IcoSphere.FaceCornerIndices(face, out int a, out int b, out int c);
            // j = 0 lies on edge a-b, parameterised by i from a.
            if (j == 0) return i == 0 ? a : i == n ? b : EdgePoint(a, b, i);
            // i = 0 lies on edge a-c, parameterised by j from a.
            if (i == 0) return j == n ? c : EdgePoint(a, c, j);
            // On i + j = n the point is b*(n-j)/n + c*j/n, so j is the parameter measured from b
            // toward c.
            if (i + j == n) return EdgePoint(b, c, j);
            // Interior point (i, j) with i, j >= 1 and i + j <= n - 1.
            return 12 + 30 * (n - 1) + face * interiorPerFace + rowStart[i] + (j - 1);
        }

        // Edge point at parameter t (1..n-1) from `from` toward `to`; the edge's interior is
        // shared by the two faces the edge bounds.
        private int EdgePoint(int from, int to, int t)
        {
            int n = Frequency;
            int low = Math.Min(from, to), high = Math.Max(from, to);
            // Flipping the parameter to run from the lower corner index lets both faces that share
            // an edge name the same point. Example: n = 4, from 7 to 3 at t = 1 becomes tLow = 3
            // from corner 3.
            int tLow = from == low ? t : n - t;
            // Requires edgeIndex[low, high] to be a valid edge; a non-adjacent corner pair would
            // give -1 here.
            return 12 + edgeIndex[low, high] * (n - 1) + (tLow - 1);
        }

        private void BuildLattice()
        {
            int n = Frequency;
            // Edge numbers are handed out in first-seen order over faces and over each face's
            // three corner pairs.
            edgeIndex = new int[12, 12];
            for (int i = 0; i < 12; i++) for (int j = 0; j < 12; j++) edgeIndex[i, j] = -1;
            int edges = 0;
            for (int face = 0; face < 20; face++)
            {
                IcoSphere.FaceCornerIndices(face, out int a, out int b, out int c);
                foreach (var pair in new[] { (a, b), (b, c), (a, c) })
                {
                    int low = Math.Min(pair.Item1, pair.Item2), high = Math.Max(pair.Item1, pair.Item2);
                    if (edgeIndex[low, high] < 0) edgeIndex[low, high] = edges++;
                }
            }
            // Twenty faces with three pairs each must collapse to exactly 30 distinct corner
            // pairs.
            if (edges != 30) throw new InvalidOperationException("icosahedron must have 30 edges");
            interiorPerFace = (n - 1) * (n - 2) / 2;
            // The array has at least one slot so that n = 1, which has no interior rows, still
            // allocates.
            rowStart = new int[Math.Max(1, n)];
            int running = 0;
            for (int i = 1; i < n; i++) { rowStart[i] = running; running += Math.Max(0, n - 1 - i); }
            int count = CellCountFor(n);
            position = new Vec3d[count];
            area = new float[count];
            neighbours = new int[count * MaxNeighbours];
            // Every slot starts at -1 so that AddNeighbour can find the first free slot.
            for (int i = 0; i < neighbours.Length; i++) neighbours[i] = -1;
            var areaSum = new double[count];
            double chordSum = 0d; long chordCount = 0;
            for (int face = 0; face < 20; face++)
            {
                IcoSphere.FaceCorners(face, out var a, out var b, out var c);
                // Lattice steps on the flat face. Points are placed on the chord triangle and then
                // pushed onto the unit sphere.
                var eA = (b - a) * (1d / n);
                var eB = (c - a) * (1d / n);
                for (int i = 0; i <= n; i++)
                    for (int j = 0; j <= n - i; j++)
                        position[Index(face, i, j)] = (a + eA * i + eB * j).Normalized();
                // Each face has n^2 triangles: n(n+1)/2 upward ones at (i,j),(i+1,j),(i,j+1), plus
                // n(n-1)/2 downward ones added when i + j < n - 1.
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < n - i; j++)
                    {
                        int c00 = Index(face, i, j), c10 = Index(face, i + 1, j), c01 = Index(face, i, j + 1);
                        AddTriangle(c00, c10, c01, areaSum);
                        // One edge per upward triangle, measured on the unit sphere, feeds the
                        // mean spacing.
                        chordSum += (position[c00] - position[c10]).Length; chordCount++;
                        if (i + j < n - 1)
                        {
                            int c11 = Index(face, i + 1, j + 1);
                            AddTriangle(c10, c11, c01, areaSum);
                        }
                    }
                }
            }
            // The stored weights are renormalized so their sum is the sphere's 4*pi*R^2.
            double sum = 0d;
            for (int c = 0; c < count; c++) sum += areaSum[c];
            // Scales the flat chord-triangle shares so their total equals the sphere's true area.
            double scale = 4d * Math.PI * Radius * Radius / sum;
            for (int c = 0; c < count; c++) area[c] = (float)(areaSum[c] * scale);
            // Converts the mean unit-sphere chord into metres.
            CellSpacing = chordSum / chordCount * Radius;
        }

        // A third of a lattice triangle's flat area goes to each corner.
        private void AddTriangle(int a, int b, int c, double[] areaSum)
        {
            // Half the cross-product length is the flat area of the chord triangle; each of its
            // three corners gets one third, which is rescaled later in BuildLattice.
            double cornerShare = 0.5 * Vec3d.Cross(position[b] - position[a], position[c] - position[a]).Length / 3d;
            areaSum[a] += cornerShare; areaSum[b] += cornerShare; areaSum[c] += cornerShare;
            // Adjacency is built from triangle edges, so an edge shared by two triangles is linked
            // twice; AddNeighbour ignores the repeat.
            Link(a, b); Link(b, c); Link(c, a);
        }

        private void Link(int a, int b) { AddNeighbour(a, b); AddNeighbour(b, a); }

        /// <summary>
        /// Appends other to cell's list unless it is already there. Insertion order becomes the
        /// lattice order that Neighbours reports.
        /// </summary>
        private void AddNeighbour(int cell, int other)
        {
            int o = cell * MaxNeighbours;
            for (int k = 0; k < MaxNeighbours; k++)
            {
                int existing = neighbours[o + k];
                if (existing == other) return;
                if (existing < 0) { neighbours[o + k] = other; return; }
            }
            // A seventh distinct neighbour means the triangle walk produced a lattice with more
            // than six neighbours for one cell.
            throw new InvalidOperationException("lattice cell with more than six neighbours");
        }

        // ---------------- classification ----------------

        // Chord distance between lattice points, in metres.
        private double Distance(int a, int b) { return (position[a] - position[b]).Length * Radius; }
        /// <summary>
        /// Strict comparison: a height exactly at SeaLevel counts as land.
        /// </summary>
        private bool IsWaterCell(int cell) { return height[cell] < SeaLevel; }

        /// <summary>
        /// A multi-source shortest-path relaxation. Each cell bordering the other class is seeded
        /// with half the chord to its nearest opposite-class neighbour, and distances then spread
        /// only along same-class edges. Water distances are therefore measured through water and
        /// land distances through land. Example: a water cell 2000 m from a land neighbour starts
        /// at 1000 m, and the next water cell 2000 m further gets 3000 m unless a nearer seed
        /// reaches it.
        /// </summary>
        private void ComputeShoreDistance()
        {
            int count = CellCount;
            shoreDistance = new float[count];
            var queue = new Queue<int>();
            var queued = new bool[count];
            for (int c = 0; c < count; c++)
            {
                bool water = IsWaterCell(c);
                double nearest = double.PositiveInfinity;
                for (int k = 0; k < MaxNeighbours; k++)
                {
                    int other = neighbours[c * MaxNeighbours + k];
                    if (other < 0) break;
                    if (IsWaterCell(other) != water) nearest = Math.Min(nearest, 0.5 * Distance(c, other));
                }
                shoreDistance[c] = (float)nearest;
                // queued keeps each cell in the queue at most once at a time; a cell can re-enter
                // later if it improves again.
                if (!double.IsInfinity(nearest)) { queue.Enqueue(c); queued[c] = true; }
            }
            while (queue.Count > 0)
            {
                int c = queue.Dequeue();
                queued[c] = false;
                bool water = IsWaterCell(c);
                for (int k = 0; k < MaxNeighbours; k++)
                {
                    int other = neighbours[c * MaxNeighbours + k];
                    if (other < 0) break;
                    // Crossing to the other class is never followed, so each class's distances
                    // stay within that class.
                    if (IsWaterCell(other) != water) continue;
                    float candidate = (float)(shoreDistance[c] + Distance(c, other));
                    // The 0.001 m margin stops float rounding from requeueing cells endlessly over
                    // negligible gains.
                    if (candidate < shoreDistance[other] - 0.001f)
                    {
                        shoreDistance[other] = candidate;
                        if (!queued[other]) { queue.Enqueue(other); queued[other] = true; }
                    }
                }
            }
        }

        /// <summary>
        /// Steps run in a fixed order: water components, then ocean and placeholder ids, then the
        /// two marginal-sea splits, then statistics, then size classes, then straits. Later steps
        /// read the ids and areas that earlier ones leave.
        /// </summary>
        private void Classify(HydrologySettings settings)
        {
            int count = CellCount;
            body = new int[count];
            // -1 marks land; any cell no step assigns stays land.
            for (int c = 0; c < count; c++) body[c] = -1;
            bodies.Clear();
            straits.Clear();

            // Connected components of water. The ocean is the component with the largest area.
            int[] raw = new int[count];
            for (int c = 0; c < count; c++) raw[c] = -1;
            var rawArea = new List<double>();
            var stack = new Stack<int>();
            // Depth-first flood fill over water cells. Components are numbered in order of their
            // lowest cell index, and the sort's tie-break below relies on that.
            for (int start = 0; start < count; start++)
            {
                if (raw[start] >= 0 || !IsWaterCell(start)) continue;
                int component = rawArea.Count;
                double total = 0d;
                raw[start] = component;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int c = stack.Pop();
                    total += area[c];
                    for (int k = 0; k < MaxNeighbours; k++)
                    {
                        int other = neighbours[c * MaxNeighbours + k];
                        if (other < 0) break;
                        if (raw[other] < 0 && IsWaterCell(other)) { raw[other] = component; stack.Push(other); }
                    }
                }
                rawArea.Add(total);
            }
            // With no water, bodies and straits stay empty and OceanBody stays -1.
            if (rawArea.Count == 0) return; // no water at all

            int ocean = 0;
            // Strict comparison: among equal largest areas, the lowest-numbered component becomes
            // the ocean.
            for (int k = 1; k < rawArea.Count; k++) if (rawArea[k] > rawArea[ocean]) ocean = k;
            var others = new List<int>();
            for (int k = 0; k < rawArea.Count; k++) if (k != ocean) others.Add(k);
            // Area descending, ties by the component holding the lowest-indexed cell.
            var componentArea = rawArea;
            // Sort keys: area descending, then raw component number ascending.
            others.Sort((x, y) => componentArea[x] != componentArea[y]
                ? componentArea[y].CompareTo(componentArea[x]) : x.CompareTo(y));
            var remap = new int[rawArea.Count];
            // The ocean always takes body id 0 when any water exists.
            OceanBody = 0;
            bodies.Add(new WaterBody { Id = 0, Class = WaterBodyClass.Ocean });
            remap[ocean] = 0;
            foreach (int rawComponent in others)
            {
                remap[rawComponent] = bodies.Count;
                // Pond is a placeholder; the size loop below assigns the real class.
                bodies.Add(new WaterBody { Id = bodies.Count, Class = WaterBodyClass.Pond });
            }
            // Land cells keep -1; water cells get their final component body id.
            for (int c = 0; c < count; c++) if (raw[c] >= 0) body[c] = remap[raw[c]];
            // Both splits take the ocean's original area, so each computes the same minimum sea
            // area from MarginalSeaOceanShare. Each split inserts seas right after the ocean and
            // shifts the other bodies' ids.
            SplitMarginalSeas(settings, rawArea[ocean]);
            SplitEnclosedSeas(settings, rawArea[ocean]);

            // Must run after both splits and before the size loop, which reads Area, OceanicShare
            // and MeanDepth.
            ComputeBodyStatistics();
            // Class by area. Marginal seas are assigned before this loop and are never
            // reclassified by size.
            foreach (var body in bodies)
            {
                if (body.Id == OceanBody || body.Class == WaterBodyClass.MarginalSea) continue;
                // A body becomes an inland sea by sheer area, or when it is mostly on oceanic
                // plates, large enough and deep enough on average. Otherwise it falls through
                // descending area thresholds to Pond.
                if (body.Area >= settings.InlandSeaArea ||
                    (body.OceanicShare >= 0.5 && body.Area >= settings.OceanicInlandSeaArea && body.MeanDepth >= settings.OceanicInlandSeaMinDepth)) body.Class = WaterBodyClass.InlandSea;
                else if (body.Area >= settings.LargeLakeArea) body.Class = WaterBodyClass.LargeLake;
                else if (body.Area >= settings.MediumLakeArea) body.Class = WaterBodyClass.MediumLake;
                else if (body.Area >= settings.PondArea) body.Class = WaterBodyClass.SmallLake;
                else body.Class = WaterBodyClass.Pond;
            }
            // Runs last, so strait body ids refer to the final body list.
            FindStraits();
        }

        // Ocean water far enough from every shore falls apart into components; the largest stays
        // ocean, every other one large enough becomes a marginal sea and grows back over the
        // nearby ocean cells. The minimum area is also bounded by a share of the ocean's own area.
        private void SplitMarginalSeas(HydrologySettings settings, double oceanArea)
        {
            // Marginal-sea split: cells of body 0 whose shore distance is at least half the
            // separation form cores. A channel narrower than the separation has no qualifying
            // cells, so it cuts the ocean into separate cores. Example: with separation 40 km, a
            // 30 km channel's middle is about 15 km from each shore, below the 20 km minimum.
            int count = CellCount;
            double separation = Math.Max(settings.StraitCells * CellSpacing, settings.StraitRadiusFactor * Radius);
            double minSeparator = 0.5 * separation;
            // Seas must exceed the smaller of the absolute minimum and the given share of the
            // ocean's area.
            double minArea = Math.Min(settings.MarginalSeaArea, settings.MarginalSeaOceanShare * oceanArea);
            var raw = new int[count]; for (int i = 0; i < count; i++) raw[i] = -1;
            var rawArea = new List<double>(); var rawStart = new List<int>(); var stack = new Stack<int>();
            for (int start = 0; start < count; start++)
            {
                // Only cells of body 0 are considered; lakes and land never join a core.
                if (body[start] != 0 || raw[start] >= 0 || shoreDistance[start] < minSeparator) continue;
                int component = rawArea.Count; double total = 0d; raw[start] = component; stack.Push(start);
                while (stack.Count > 0)
                {
                    int c = stack.Pop(); total += area[c];
                    for (int k = 0; k < MaxNeighbours; k++)
                    {
                        int other = neighbours[c * MaxNeighbours + k]; if (other < 0) break;
                        if (raw[other] < 0 && body[other] == 0 && shoreDistance[other] >= minSeparator)
                        { raw[other] = component; stack.Push(other); }
                    }
                }
                rawArea.Add(total); rawStart.Add(start);
            }
            // One core or none means nothing is cut off.
            if (rawArea.Count < 2) return;

            // The largest core, first one on ties, stays ocean as group 0.
            int ocean = 0; for (int i = 1; i < rawArea.Count; i++) if (rawArea[i] > rawArea[ocean]) ocean = i;
            var retained = new int[rawArea.Count];
            int seas = 0;
            for (int i = 0; i < rawArea.Count; i++)
            {
                // Cores below minArea get -1. They seed nothing and their cells are claimed by
                // whichever growth reaches them.
                if (i == ocean) retained[i] = 0;
                else if (rawArea[i] >= minArea) retained[i] = ++seas;
                else retained[i] = -1;
            }
            // Without a qualifying sea the ocean is left unchanged.
            if (seas == 0) return;

            var owner = new int[count]; for (int i = 0; i < count; i++) owner[i] = -1;
            var queue = new Queue<int>();
            // Seeds are enqueued in cell-index order, the ocean core included, so the ocean
            // competes with the seas for the shallow cells between them.
            for (int c = 0; c < count; c++)
            {
                if (raw[c] < 0 || retained[raw[c]] < 0) continue;
                owner[c] = retained[raw[c]]; queue.Enqueue(c);
            }
            while (queue.Count > 0)
            {
                int c = queue.Dequeue();
                for (int k = 0; k < MaxNeighbours; k++)
                {
                    int other = neighbours[c * MaxNeighbours + k]; if (other < 0) break;
                    // Breadth-first growth over body-0 cells: each cell goes to the seed whose
                    // wave reaches it first in hop order. Cells left at -1 or given owner 0 remain
                    // ocean.
                    if (owner[other] < 0 && body[other] == 0) { owner[other] = owner[c]; queue.Enqueue(other); }
                }
            }
            // Only cells with owner > 0 change body.
            InsertMarginalSeas(owner, seas);
        }

        // Ocean cells enclosed on enough rays form seed regions; each seed region large enough
        // becomes a marginal sea and grows over adjoining ocean that is still enclosed enough.
        private void SplitEnclosedSeas(HydrologySettings settings, double oceanArea)
        {
            // A zero ray count or zero radius factor turns this split off.
            if (settings.EnclosureRays <= 0 || settings.EnclosureRadiusFactor <= 0d) return;
            int count = CellCount;
            double minArea = Math.Min(settings.MarginalSeaArea, settings.MarginalSeaOceanShare * oceanArea);
            // Computed after SplitMarginalSeas, so seas inserted there count as non-open and block
            // rays.
            var enclosure = Enclosure(settings);
            var owner = new int[count];
            for (int i = 0; i < count; i++) owner[i] = -1;
            var stack = new Stack<int>();
            var component = new List<int>();
            int components = 0;
            for (int start = 0; start < count; start++)
            {
                // Sentinels in owner: -1 means not visited, -2 means in the current flood, -3
                // means a seed region too small, and positive values number the accepted seas.
                if (body[start] != 0 || owner[start] != -1 || enclosure[start] < settings.EnclosureThreshold) continue;
                component.Clear(); double total = 0d;
                owner[start] = -2; stack.Push(start);
                while (stack.Count > 0)
                {
                    int c = stack.Pop(); component.Add(c); total += area[c];
                    for (int k = 0; k < MaxNeighbours; k++)
                    {
                        int other = neighbours[c * MaxNeighbours + k]; if (other < 0) break;
                        if (owner[other] == -1 && body[other] == 0 && enclosure[other] >= settings.EnclosureThreshold)
                        { owner[other] = -2; stack.Push(other); }
                    }
                }
                // Every cell of the finished region is stamped at once with its sea number or -3.
                int assigned = total >= minArea ? ++components : -3;
                foreach (int c in component) owner[c] = assigned;
            }
            // Rejected regions return to -1 so the growth below can claim them.
            for (int i = 0; i < count; i++) if (owner[i] < 0) owner[i] = -1;
            if (components == 0) return;

            // Grow the seas over adjoining ocean that still meets the growth threshold.
            var queue = new Queue<int>();
            // All sea cells seed one breadth-first growth; growth only enters cells meeting the
            // lower EnclosureGrowThreshold.
            for (int c = 0; c < count; c++) if (owner[c] > 0) queue.Enqueue(c);
            while (queue.Count > 0)
            {
                int c = queue.Dequeue();
                for (int k = 0; k < MaxNeighbours; k++)
                {
                    int other = neighbours[c * MaxNeighbours + k]; if (other < 0) break;
                    if (owner[other] < 0 && body[other] == 0 && enclosure[other] >= settings.EnclosureGrowThreshold)
                    { owner[other] = owner[c]; queue.Enqueue(other); }
                }
            }

            // The largest component of unclaimed ocean stays ocean; the remaining unclaimed water
            // goes to the nearest sea, and whatever no sea reaches stays ocean too.
            var componentSeed = new int[count]; for (int i = 0; i < count; i++) componentSeed[i] = -1;
            var componentArea = new List<double>();
            // Components of body-0 cells still unclaimed after growth, flooded without any
            // enclosure limit.
            for (int start = 0; start < count; start++)
            {
                if (body[start] != 0 || owner[start] > 0 || componentSeed[start] >= 0) continue;
                int id = componentArea.Count; double total = 0d;
                componentSeed[start] = id; stack.Push(start);
                while (stack.Count > 0)
                {
                    int c = stack.Pop(); total += area[c];
                    for (int k = 0; k < MaxNeighbours; k++)
                    {
                        int other = neighbours[c * MaxNeighbours + k]; if (other < 0) break;
                        if (componentSeed[other] < 0 && body[other] == 0 && owner[other] < 0)
                        { componentSeed[other] = id; stack.Push(other); }
                    }
                }
                componentArea.Add(total);
            }
            // Strict comparison: the first largest unclaimed component is kept as ocean.
            int keep = 0;
            for (int i = 1; i < componentArea.Count; i++) if (componentArea[i] > componentArea[keep]) keep = i;
            for (int c = 0; c < count; c++)
            {
                // Marking the kept component owner 0 stops the next growth from entering it.
                if (componentSeed[c] == keep) owner[c] = 0;
                else if (owner[c] > 0) queue.Enqueue(c);
            }
            // Unrestricted growth: seas absorb the remaining unclaimed ocean they touch, nearest
            // sea first by hop order.
            while (queue.Count > 0)
            {
                int c = queue.Dequeue();
                for (int k = 0; k < MaxNeighbours; k++)
                {
                    int other = neighbours[c * MaxNeighbours + k]; if (other < 0) break;
                    if (owner[other] < 0 && body[other] == 0) { owner[other] = owner[c]; queue.Enqueue(other); }
                }
            }
            // Unclaimed cells no sea reached go back to owner 0 and stay ocean.
            for (int c = 0; c < count; c++) if (body[c] == 0 && owner[c] < 0) owner[c] = 0;
            InsertMarginalSeas(owner, components);
        }

        // Per ocean cell, the share of rays that meet land or other water within the enclosure
        // angle. Evaluated on a coarser lattice and read back at every fine ocean cell.
        private float[] Enclosure(HydrologySettings settings)
        {
            double angle = settings.EnclosureRadiusFactor;
            // The coarse frequency is at least 4 and at most this map's own frequency, and it
            // rises as the enclosure angle shrinks.
            int coarseFrequency = Math.Max(4, Math.Min(Frequency, (int)Math.Ceiling(17.712 / angle)));
            // Geometry-only lattice; its per-cell arrays are never filled, and only positions and
            // CellAt are used.
            var coarse = new HydrologyMap(Radius, coarseFrequency, SeaLevel);
            int coarseCount = coarse.CellCount;
            var open = new bool[coarseCount];
            // A coarse cell is open only if its nearest fine cell belongs to body 0. Land, lakes
            // and seas already split off all count as closed.
            for (int i = 0; i < coarseCount; i++) open[i] = body[CellAt(coarse.position[i])] == 0;
            int rays = settings.EnclosureRays;
            var coarseEnclosure = new float[coarseCount];
            var parallel = new ParallelOptions { MaxDegreeOfParallelism = maxParallelism };
            Parallel.For(0, coarseCount, parallel, c =>
            {
                // Closed coarse cells keep enclosure 0.
                if (!open[c]) return;
                var center = coarse.position[c];
                // The helper axis is Y unless the centre is nearly parallel to it, so the cross
                // product never degenerates. tangent and bitangent are then unit vectors
                // orthogonal to the centre and to each other.
                var tangent = Vec3d.Cross(center, Math.Abs(center.Y) < 0.9
                    ? new Vec3d(0, 1, 0) : new Vec3d(1, 0, 0)).Normalized();
                var bitangent = Vec3d.Cross(center, tangent);
                // blockedRays counts rays that reach a non-open cell within the angle.
                int blockedRays = 0;
                for (int k = 0; k < rays; k++)
                {
                    // Rays are evenly spaced in bearing; 8 rays at 45 degrees apart, with 6
                    // blocked, give enclosure 0.75.
                    double a = 2d * Math.PI * k / rays;
                    var direction = tangent * Math.Cos(a) + bitangent * Math.Sin(a);
                    for (int s = 1; s <= 16; s++)
                    {
                        double u = angle * s / 16d;
                        // Because centre and direction are orthonormal, this is the point at
                        // angular distance u along the great circle. The 16 samples reach the full
                        // angle at s = 16.
                        var source = center * Math.Cos(u) + direction * Math.Sin(u);
                        // The first closed sample ends the ray, so each ray counts at most once.
                        if (!open[coarse.CellAt(source)]) { blockedRays++; break; }
                    }
                }
                coarseEnclosure[c] = (float)blockedRays / rays;
            });
            var enclosure = new float[CellCount];
            // Every block owns a disjoint range of cells.
            Parallel.For(0, (CellCount + 4095) / 4096, parallel, block =>
            {
                int limit = Math.Min(CellCount, (block + 1) * 4096);
                for (int i = block * 4096; i < limit; i++)
                    if (body[i] == 0) enclosure[i] = coarseEnclosure[coarse.CellAt(position[i])];
            });
            return enclosure;
        }

        /// <summary>
        /// Inserts seas new sea bodies right after the ocean and any marginal seas already present,
        /// then shifts later ids. Example: with bodies [ocean, lake, lake] and seas = 2, first is
        /// 1, the lakes become 3 and 4, and owners 1 and 2 map to bodies 1 and 2. On the second
        /// call, first skips the seas from the first call.
        /// </summary>
        private void InsertMarginalSeas(int[] owner, int seas)
        {
            int first = 1; while (first < bodies.Count && bodies[first].Class == WaterBodyClass.MarginalSea) first++;
            // Keeps each body's Id equal to its new list index after the insert below.
            for (int i = first; i < bodies.Count; i++) bodies[i].Id += seas;
            var added = new List<WaterBody>();
            // Parent 0 ties each new sea to the ocean body.
            for (int i = 0; i < seas; i++) added.Add(new WaterBody { Id = first + i, Class = WaterBodyClass.MarginalSea, Parent = 0 });
            bodies.InsertRange(first, added);
            int count = CellCount;
            for (int c = 0; c < count; c++)
            {
                // Cells of shifted bodies move with them. Ocean cells with a sea owner move to
                // that sea, owner k going to body first + k - 1.
                if (body[c] >= first) body[c] += seas;
                else if (body[c] == 0 && owner[c] > 0) body[c] = first + owner[c] - 1;
            }
        }

        /// <summary>
        /// One pass over all cells accumulates per-body sums: area, area-weighted depth, maximum
        /// depth, oceanic area, shore length, maximum shore distance and an area-weighted direction
        /// sum. A second pass writes them into the bodies.
        /// </summary>
        private void ComputeBodyStatistics()
        {
            int bodyCount = bodies.Count;
            var area = new double[bodyCount]; var depth = new double[bodyCount]; var max = new double[bodyCount]; var ocean = new double[bodyCount];
            var shore = new double[bodyCount]; var shoreMax = new double[bodyCount]; var cells = new int[bodyCount]; var center = new Vec3d[bodyCount];
            // Fixed factor applied to each shore edge's chord length in metres.
            double toRadians = Math.PI / (4 * Math.Sqrt(3));
            for (int c = 0; c < CellCount; c++)
            {
                int id = body[c]; if (id < 0) continue;
                // SeaLevel - height is positive for every water cell, because water means height <
                // SeaLevel.
                double a = this.area[c], d = SeaLevel - height[c];
                cells[id]++; area[id] += a; depth[id] += a * d; max[id] = Math.Max(max[id], d);
                shoreMax[id] = Math.Max(shoreMax[id], shoreDistance[c]);
                // Plates at or beyond the oceanicPlate table's length add no oceanic area.
                if (plate[c] < oceanicPlate.Length && oceanicPlate[plate[c]]) ocean[id] += a;
                // Area-weighted sum of unit directions; it is normalised into the centroid below.
                center[id] += position[c] * a;
                for (int k = 0; k < MaxNeighbours; k++)
                {
                    int other = neighbours[c * MaxNeighbours + k];
                    if (other < 0) break; // corner cells have fewer lattice neighbours, never six
                    // Only edges from water to land add shore length. Edges to another water body
                    // add nothing.
                    if (body[other] < 0) shore[id] += Distance(c, other) * toRadians;
                }
            }
            for (int b = 0; b < bodyCount; b++)
            {
                var body = bodies[b]; body.CellCount = cells[b]; body.Area = area[b];
                // Bodies with zero area report zero means instead of dividing by zero.
                body.MeanDepth = area[b] > 0 ? depth[b] / area[b] : 0;
                body.MaxDepth = max[b]; body.OceanicShare = area[b] > 0 ? ocean[b] / area[b] : 0;
                body.ShoreLength = shore[b];
                body.MaxShoreDistance = shoreMax[b];
                // A zero direction sum falls back to cell 0's direction.
                body.Centroid = center[b].LengthSquared > 0 ? center[b].Normalized() : position[0];
            }
        }

        /// <summary>
        /// Each lattice edge between two different water bodies is seen only from its lower-id
        /// side, because b &lt;= a skips both land and the reverse direction. Each body pair keeps
        /// its widest crossing and that crossing's midpoint direction.
        /// </summary>
        private void FindStraits()
        {
            var features = new Dictionary<long, Strait>();
            for (int c = 0; c < CellCount; c++)
            {
                int a = body[c]; if (a < 0) continue;
                for (int k = 0; k < MaxNeighbours; k++)
                {
                    int other = neighbours[c * MaxNeighbours + k]; if (other < 0) break;
                    int b = body[other]; if (b <= a) continue;
                    // Packs the ids into a long key, a in the high 32 bits and b in the low, so
                    // sorting keys orders straits by BodyA then BodyB.
                    long key = ((long)a << 32) | (uint)b;
                    // Twice the smaller shore distance of the two cells. Example: 1500 m and 2500
                    // m give a width of 3000 m.
                    double width = 2d * Math.Min(shoreDistance[c], shoreDistance[other]);
                    // The starting Width of -1 guarantees that the first crossing seen is
                    // recorded.
                    if (!features.TryGetValue(key, out var strait)) { strait = new Strait { BodyA = a, BodyB = b, Width = -1 }; features.Add(key, strait); }
                    if (width > strait.Width) { strait.Width = width; strait.Position = (position[c] + position[other]).Normalized(); }
                }
            }
            // Sorting makes the output order independent of dictionary enumeration order.
            var keys = new List<long>(features.Keys); keys.Sort();
            foreach (long key in keys) straits.Add(features[key]);
        }

        // ---------------- cache ----------------

        // FNV-1a over the world parameters, tagged with the format version.
        public static string CacheKey(WorldParameters parameters)
        {
            // The hash prints as 16 zero-padded hex digits. Both the format version and the fixed
            // "g2" tag are part of the name.
            return $"hydrology-v{FormatVersion}-g2-{Fnv1a(parameters.ToBytes()):x16}";
        }

        private static ulong Fnv1a(byte[] bytes)
        {
            // The standard 64-bit FNV-1a offset basis and prime; each byte is XORed in and then
            // multiplied.
            ulong hash = 14695981039346656037UL;
            foreach (byte value in bytes)
            {
                hash ^= value;
                hash *= 1099511628211UL;
            }
            return hash;
        }

        // FNV-1a over the classification settings that shape bodies, seas and straits.
        private static string SettingsHash(HydrologySettings s)
        {
            // Invariant formatting keeps the text, and therefore the hash, independent of the
            // current culture. Reordering, adding or removing fields changes every key.
            string text = FormattableString.Invariant(
                $"{s.StraitCells}|{s.StraitRadiusFactor}|{s.MarginalSeaArea}|{s.MarginalSeaOceanShare}|{s.EnclosureRays}|{s.EnclosureRadiusFactor}|{s.EnclosureThreshold}|{s.EnclosureGrowThreshold}|{s.InlandSeaArea}|{s.OceanicInlandSeaArea}|{s.OceanicInlandSeaMinDepth}|{s.LargeLakeArea}|{s.MediumLakeArea}|{s.PondArea}");
            return Fnv1a(Encoding.UTF8.GetBytes(text)).ToString("x16");
        }

        /// <summary>
        /// Null settings give a key with no settings suffix, while Build falls back to ForRadius
        /// defaults. A null or empty cacheDirectory disables both reading and writing.
        /// </summary>
        public static HydrologyMap LoadOrBuild(PlanetTerrain terrain, string cacheDirectory, HydrologySettings settings = null, CancellationToken cancellation = default, Action<string> log = null)
        {
            string key = CacheKey(terrain.Parameters);
            if (settings != null) key += "-s" + SettingsHash(settings);
            string path = string.IsNullOrEmpty(cacheDirectory) ? null : Path.Combine(cacheDirectory, key + ".bin");
            if (path != null && File.Exists(path))
            {
                try
                {
                    using (var stream = File.OpenRead(path))
                    {
                        // A key mismatch or version mismatch throws InvalidDataException, and a
                        // truncated file throws EndOfStreamException, an IOException. Both are
                        // caught below and trigger a rebuild.
                        var cached = Load(stream, key);
                        log?.Invoke("hydrology loaded from cache " + path);
                        return cached;
                    }
                }
                catch (Exception e) when (e is IOException || e is InvalidDataException)
                {
                    log?.Invoke("hydrology cache " + path + " unusable (" + e.Message + "); rebuilding");
                }
            }
            // Cancellation is not caught here; OperationCanceledException from Build reaches the
            // caller and nothing is written.
            var map = Build(terrain, settings, cancellation, log, 0);
            if (path != null)
            {
                // Writing to a uniquely named temporary file means a partial write never appears
                // under the final cache name.
                string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    Directory.CreateDirectory(cacheDirectory);
                    using (var stream = File.Create(temporary)) map.Save(stream, key);
                    // File.Move in its two-argument form fails when the destination exists, so any
                    // existing file is removed first.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(temporary, path);
                    log?.Invoke("hydrology cached at " + path);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    log?.Invoke("hydrology cache " + path + " not written (" + e.Message + ")");
                    // Cleanup failures are swallowed; a leftover temporary file never matches a
                    // cache name.
                    try { if (File.Exists(temporary)) File.Delete(temporary); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            return map;
        }

        /// <summary>
        /// leaveOpen keeps the caller's stream open. The key goes first so Load can reject a
        /// mismatched file before reading anything else. Body ids are not stored; Load rebuilds
        /// them from list order.
        /// </summary>
        public void Save(Stream stream, string key)
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // A null key is written as an empty string.
                writer.Write(key ?? string.Empty);
                writer.Write(FormatVersion);
                writer.Write(Radius);
                writer.Write(Frequency);
                writer.Write(SeaLevel);
                writer.Write(oceanicPlate.Length);
                foreach (bool oceanic in oceanicPlate) writer.Write(oceanic);
                int count = CellCount;
                // Six per-cell fields are interleaved cell by cell, in the order Load reads them
                // back.
                for (int c = 0; c < count; c++)
                {
                    writer.Write(height[c]);
                    writer.Write(plate[c]);
                    writer.Write(boundaryKind[c]);
                    writer.Write(boundaryDistance[c]);
                    writer.Write(body[c]);
                    writer.Write(shoreDistance[c]);
                }
                writer.Write(OceanBody);
                writer.Write(bodies.Count);
                foreach (var water in bodies)
                {
                    writer.Write((byte)water.Class);
                    writer.Write(water.Parent);
                    writer.Write(water.CellCount);
                    writer.Write(water.Area);
                    writer.Write(water.MeanDepth);
                    writer.Write(water.MaxDepth);
                    writer.Write(water.Centroid.X);
                    writer.Write(water.Centroid.Y);
                    writer.Write(water.Centroid.Z);
                    writer.Write(water.ShoreLength);
                    writer.Write(water.MaxShoreDistance);
                    writer.Write(water.OceanicShare);
                }
                writer.Write(straits.Count);
                foreach (var strait in straits)
                {
                    writer.Write(strait.BodyA);
                    writer.Write(strait.BodyB);
                    writer.Write(strait.Width);
                    writer.Write(strait.Position.X);
                    writer.Write(strait.Position.Y);
                    writer.Write(strait.Position.Z);
                }
            }
        }

        /// <summary>
        /// Lattice geometry is not stored; the constructor rebuilds it from frequency and radius,
        /// so cell numbering must come out the same as when the file was saved. A null expectedKey
        /// skips the key check.
        /// </summary>
        public static HydrologyMap Load(Stream stream, string expectedKey = null)
        {
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                string key = reader.ReadString();
                // The key is compared before the version, so a file for another world or other
                // settings is rejected first.
                if (expectedKey != null && key != expectedKey) throw new InvalidDataException("cache key " + key + " != " + expectedKey);
                int version = reader.ReadInt32();
                if (version != FormatVersion) throw new InvalidDataException($"hydrology format {version} != {FormatVersion}");
                double radius = reader.ReadDouble();
                int frequency = reader.ReadInt32();
                double seaLevel = reader.ReadDouble();
                // The body and per-cell arrays are filled below, after the lattice exists, because
                // CellCount comes from it.
                var map = new HydrologyMap(radius, frequency, seaLevel);
                int plateCount = reader.ReadInt32();
                map.oceanicPlate = new bool[plateCount];
                for (int p = 0; p < plateCount; p++) map.oceanicPlate[p] = reader.ReadBoolean();
                int count = map.CellCount;
                map.height = new float[count];
                map.plate = new short[count];
                map.boundaryKind = new byte[count];
                map.boundaryDistance = new float[count];
                map.body = new int[count];
                map.shoreDistance = new float[count];
                for (int c = 0; c < count; c++)
                {
                    map.height[c] = reader.ReadSingle();
                    map.plate[c] = reader.ReadInt16();
                    map.boundaryKind[c] = reader.ReadByte();
                    map.boundaryDistance[c] = reader.ReadSingle();
                    map.body[c] = reader.ReadInt32();
                    map.shoreDistance[c] = reader.ReadSingle();
                }
                map.OceanBody = reader.ReadInt32();
                int bodyCount = reader.ReadInt32();
                // Each body's Id is its position in the file, matching the Id == index rule that
                // Classify and InsertMarginalSeas keep.
                for (int b = 0; b < bodyCount; b++)
                {
                    map.bodies.Add(new WaterBody
                    {
                        Id = b,
                        Class = (WaterBodyClass)reader.ReadByte(),
                        Parent = reader.ReadInt32(),
                        CellCount = reader.ReadInt32(),
                        Area = reader.ReadDouble(),
                        MeanDepth = reader.ReadDouble(),
                        MaxDepth = reader.ReadDouble(),
                        Centroid = new Vec3d(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()),
                        ShoreLength = reader.ReadDouble(),
                        MaxShoreDistance = reader.ReadDouble(),
                        OceanicShare = reader.ReadDouble()
                    });
                }
                int straitCount = reader.ReadInt32();
                for (int s = 0; s < straitCount; s++)
                {
                    map.straits.Add(new Strait
                    {
                        BodyA = reader.ReadInt32(),
                        BodyB = reader.ReadInt32(),
                        Width = reader.ReadDouble(),
                        Position = new Vec3d(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble())
                    });
                }
                // Straits come back in saved order, which is the sorted order FindStraits
                // produced.
                return map;
            }
        }
    }
}
