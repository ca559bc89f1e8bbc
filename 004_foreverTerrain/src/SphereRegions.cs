/*
 * Scatters jittered points over a unit sphere as region sites, then answers for a direction which
 * site is nearest and how strongly nearby sites blend in. The constructor places the sites on a
 * golden-angle spiral with seeded noise. It then buckets them in a uniform 3D grid keyed by one
 * integer: cellSites holds site indices sorted by key, and cells maps each key to its run in that
 * array. Query scans the 27 cells around a direction, and checks all sites if those cells are
 * empty. It then weighs the other nearby sites by how much farther away they are than the nearest.
 */
using System;
using System.Collections.Generic;

namespace forever.Terrain;

public sealed class SphereRegions
{
    public const int MaxBlendRegions = 8;
    private readonly Vec3d[] sites;
    private readonly double radius;
    private readonly double blend;
    private readonly double cellSize;
    private readonly int gridOffset;
    private readonly int gridStride;
    private readonly int[] cellSites;
    private readonly Dictionary<int, (int Offset, int Count)> cells = new();

    public SphereRegions(int seed, double radius, double regionSize, double regionBlend)
    {
        this.radius = radius;
        // The site count is roughly the sphere's area divided by one square region, clamped to
        // 32..20,000. For example, radius 1000 and regionSize 100 give round(4π·10⁶/10⁴) = 1257.
        int count = (int)Math.Round(4.0 * Math.PI * radius * radius / (regionSize * regionSize));
        count = Math.Max(32, Math.Min(20_000, count));
        // spacing is the angular gap between sites on the unit sphere, about 0.1 for 1257 sites.
        // blend is capped at half that gap in world units, which is 50 at radius 1000.
        var spacing = Math.Sqrt(4.0 * Math.PI / count);
        blend = Math.Min(regionBlend, 0.5 * spacing * radius);
        sites = new Vec3d[count];

        // Stepping the angle by the golden angle while y falls evenly gives a spherical Fibonacci
        // spiral. The noise then moves each axis by up to ±0.3·spacing before the point is pushed
        // back onto the sphere, and the same seed gives the same layout.
        var golden = Math.PI * (3d - Math.Sqrt(5d));
        var sites_rng = new SplitMix64(SplitMix64.Mix(seed, 24301));
        for (int i = 0; i < count; i++)
        {
            var y = 1d - (i + .5) * 2d / count;
            var ring = Math.Sqrt(Math.Max(0d, 1d - y * y));
            var angle = i * golden;
            var even = new Vec3d(Math.Cos(angle) * ring, y, Math.Sin(angle) * ring);
            var noise = new Vec3d(
                sites_rng.NextDouble() - .5,
                sites_rng.NextDouble() - .5,
                sites_rng.NextDouble() - .5) * (.6 * spacing);
            sites[i] = (even + noise).Normalized();
        }

        // The cell size includes the blend reach on the unit sphere. With spacing 0.1 and blend 50
        // at radius 1000 it is 0.16 + 0.1 = 0.26. gridOffset = ceil(1/0.26) + 2 = 6 shifts
        // coordinates in [-1,1] to non-negative indices, and stride 13 packs the three indices
        // into one key.
        cellSize = 1.6 * spacing + 2.0 * blend / radius;
        gridOffset = (int)Math.Ceiling(1d / cellSize) + 2;
        gridStride = 2 * gridOffset + 1;
        var keys = new int[count];
        var order = new int[count];
        for (int i = 0; i < count; i++)
        {
            keys[i] = CellKey(sites[i]);
            order[i] = i;
        }
        // Sorting a copy of keys carries order along with it, so order lists site indices grouped
        // by cell key while keys itself stays indexed by site.
        Array.Sort((int[])keys.Clone(), order);
        cellSites = order;

        // Records the start and length of each run of equal keys, so a cell lookup yields a
        // contiguous slice of cellSites.
        int start = 0;
        while (start < count)
        {
            var key = keys[order[start]];
            var end = start;
            while (end < count && keys[order[end]] == key) end++;
            cells[key] = (start, end - start);
            start = end;
        }
    }

    public int Count => sites.Length;
    public Vec3d Site(int region) => sites[region];

    private int Cell(double v) => (int)Math.Floor(v / cellSize) + gridOffset;
    private int CellKey(int x, int y, int z) => (x * gridStride + y) * gridStride + z;
    private int CellKey(Vec3d p) => CellKey(Cell(p.X), Cell(p.Y), Cell(p.Z));

    /// <summary>
    /// Writes the nearest site to slot 0 and other blending sites after it, then returns how many
    /// slots were written. The weights are normalised to sum to 1.
    /// </summary>
    public int Query(Vec3d direction, Span<RegionWeight> result)
    {
        int cx = Cell(direction.X), cy = Cell(direction.Y), cz = Cell(direction.Z);
        double best = double.MaxValue;
        int nearest = -1;
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (!cells.TryGetValue(CellKey(cx + dx, cy + dy, cz + dz), out var cell)) continue;
                    for (int i = cell.Offset; i < cell.Offset + cell.Count; i++)
                    {
                        var distance = (sites[cellSites[i]] - direction).LengthSquared;
                        if (distance < best)
                        {
                            best = distance;
                            nearest = cellSites[i];
                        }
                    }
                }
            }
        }
        // When none of the surrounding cells holds a site, every site is compared by brute force.
        if (nearest < 0)
        {
            for (int i = 0; i < sites.Length; i++)
            {
                var distance = (sites[i] - direction).LengthSquared;
                if (distance < best) { best = distance; nearest = i; }
            }
        }

        // Comparisons use squared distances on the unit sphere; only the final nearest distance is
        // scaled to world units for the blend test.
        var nearestDistance = Math.Sqrt(best) * radius;
        int count = 0;
        result[count++] = new RegionWeight { Region = nearest, Weight = 1, Distance = nearestDistance };
        if (blend <= 0 || result.Length == 1) return 1;

        // A site counts only if it is less than 2·blend farther away than the nearest, and its
        // weight falls off quadratically. For example, with blend 50, an extra distance of 30
        // gives (1 − 30/100)² = 0.49.
        double limit = 2.0 * blend;
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (!cells.TryGetValue(CellKey(cx + dx, cy + dy, cz + dz), out var cell)) continue;
                    for (int i = 0; i < cell.Count; i++)
                    {
                        var region = cellSites[cell.Offset + i];
                        if (region == nearest) continue;
                        var distance = (sites[region] - direction).Length * radius;
                        var extra = distance - nearestDistance;
                        if (extra >= limit) continue;
                        var raw = 1d - extra / limit;
                        var weight = raw * raw;
                        if (count < result.Length)
                        {
                            result[count++] = new RegionWeight { Region = region, Weight = weight, Distance = distance };
                            continue;
                        }
                        // When result is full, the weakest entry from slot 1 onward is replaced if
                        // the new weight is larger. Slot 0 keeps the nearest site.
                        int weakest = 1;
                        for (int slot = 2; slot < count; slot++)
                            if (result[slot].Weight < result[weakest].Weight) weakest = slot;
                        if (result[weakest].Weight >= weight) continue;
                        result[weakest] = new RegionWeight { Region = region, Weight = weight, Distance = distance };
                    }
                }
            }
        }

        // The sum includes the nearest site's weight of 1, so the division never divides by zero.
        double sum = 0;
        for (int i = 0; i < count; i++) sum += result[i].Weight;
        for (int i = 0; i < count; i++) result[i].Weight /= sum;
        return count;
    }

    public int Nearest(Vec3d direction)
    {
        // With a one-slot span, Query returns as soon as it finds the nearest site and does no
        // blending.
        Span<RegionWeight> nearest = stackalloc RegionWeight[1];
        Query(direction, nearest);
        return nearest[0].Region;
    }
}
