using System;

namespace forever.Terrain
{
    public sealed partial class TectonicPlates
    {
        public const int MinPlates = 4;
        public const int MaxPlates = 64;

        // Low-frequency warp so plate outlines are irregular rather than
        // plain Voronoi cells with straight seams.
        const double WarpAmplitude = 0.12;
        const double WarpFrequency = 2.5;

        const int AreaSamples = 8192; // Fibonacci grid over the sphere directions each plate owns

        readonly Vec3d[] sites;
        readonly Vec3d[] poles;
        readonly double[] spins;
        readonly bool[] oceanic;
        readonly double[] areaFraction;
        readonly SimplexNoise warpX, warpY, warpZ;

        public TectonicPlates(int seed, double radius, int plateCount = 0, double oceanFraction = 0.0, double boundaryWidth = 0.0)
        {
            Radius = radius;
            var rng = new SplitMix64(SplitMix64.Mix(seed, 0x7EC7));
            // A plate count of zero or less is drawn from the seed, and any count is then clamped
            // to 4..64.
            int count = plateCount > 0 ? plateCount : 12 + rng.NextInt(9);
            count = Math.Max(MinPlates, Math.Min(MaxPlates, count));
            // An explicit ocean fraction is clamped to 0.05..0.95; zero or less draws one from the
            // seed instead.
            TargetOceanFraction = oceanFraction > 0.0
                ? Math.Min(0.95, Math.Max(0.05, oceanFraction))
                : 0.6 + 0.1 * rng.NextDouble();
            BoundaryWidth = boundaryWidth > 0.0 ? boundaryWidth : DefaultBoundaryWidth(radius);
            warpX = new SimplexNoise(seed, 300);
            warpY = new SimplexNoise(seed, 301);
            warpZ = new SimplexNoise(seed, 302);

            // Sites are kept a minimum angular distance apart; after 20000
            // attempts any candidate is accepted.
            sites = new Vec3d[count];
            // Half the angular side of an equal share of the sphere, e.g. 12 plates give
            // sqrt(4π/12) ≈ 1.023 rad, so sites stay about 0.51 rad (29°) apart.
            double minSeparation = 0.5 * Math.Sqrt(4.0 * Math.PI / count);
            int placed = 0;
            int attempts = 0;
            while (placed < count)
            {
                var candidate = RandomDirection(ref rng);
                // The counter is shared by all sites, not reset per site, so the loop always ends;
                // sites placed after 20000 tries may sit closer than minSeparation.
                bool accept = attempts++ > 20000;
                if (!accept)
                {
                    accept = true;
                    double minCos = Math.Cos(minSeparation);
                    for (int i = 0; i < placed && accept; i++)
                        accept = Vec3d.Dot(sites[i], candidate) < minCos;
                }
                if (accept) sites[placed++] = candidate;
            }

            poles = new Vec3d[count];
            spins = new double[count];
            for (int i = 0; i < count; i++)
            {
                poles[i] = RandomDirection(ref rng);
                // Spin magnitude lies between 0.4 and 1.0, with the sign picked evenly.
                spins[i] = (0.4 + 0.6 * rng.NextDouble()) * (rng.NextDouble() < 0.5 ? -1.0 : 1.0);
            }

            // Fibonacci spiral over the sphere is uniform and deterministic.
            areaFraction = new double[count];
            double goldenAngle = Math.PI * (3.0 - Math.Sqrt(5.0));
            for (int i = 0; i < AreaSamples; i++)
            {
                // Equal steps in y cut equal-area bands on a sphere, so each sample stands for the
                // same area.
                double y = 1.0 - (i + 0.5) * (2.0 / AreaSamples);
                double ring = Math.Sqrt(Math.Max(0.0, 1.0 - y * y));
                double angle = i * goldenAngle;
                var d = new Vec3d(Math.Cos(angle) * ring, y, Math.Sin(angle) * ring);
                // Each sample adds 1/8192, so the fractions sum to 1 up to rounding, and they
                // measure the warped outlines PlateAt returns.
                areaFraction[PlateAt(d)] += 1.0 / AreaSamples;
            }

            // Whole plates are made oceanic in a seeded random order; a plate
            // is admitted while the running total plus half its area stays
            // within the target. The first plate is always admitted and at
            // least one plate stays continental.
            oceanic = new bool[count];
            var order = new int[count];
            for (int i = 0; i < count; i++) order[i] = i;
            for (int i = count - 1; i > 0; i--)
            {
                int j = rng.NextInt(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            double oceanArea = 0.0;
            int assigned = 0;
            foreach (int plate in order)
            {
                if (assigned == count - 1) break;
                // A plate that does not fit is skipped, not the end of the loop, so smaller plates
                // later in the order may still be admitted. The total can overshoot the target by
                // up to half a plate: with a target of 0.6 and 0.5 assigned, a 0.18 plate passes
                // (0.59) and the total becomes 0.68.
                if (assigned > 0 && oceanArea + 0.5 * areaFraction[plate] > TargetOceanFraction) continue;
                oceanic[plate] = true;
                oceanArea += areaFraction[plate];
                assigned++;
            }
            // The area actually made oceanic, which differs from TargetOceanFraction.
            OceanicPlateFraction = oceanArea;
        }

        // Boundary width scales with the body's radius.
        public static double DefaultBoundaryWidth(double radius) => 0.30 * (2.0 * Math.PI / 10.0) * radius;

        public double Radius { get; }
        public int Count => sites.Length;
        public double TargetOceanFraction { get; }
        public double OceanicPlateFraction { get; }
        public double BoundaryWidth { get; }
        public Vec3d Site(int plate) => sites[plate];
        public bool IsOceanic(int plate) => oceanic[plate];
        public double AreaFraction(int plate) => areaFraction[plate];

        // Surface velocity of a plate at a point; the pole/spin pair makes this
        // the velocity of solid rotation on the sphere.
        public Vec3d Velocity(int plate, Vec3d direction) => Vec3d.Cross(poles[plate], direction.Normalized()) * spins[plate];

        /// <summary>
        /// Nearest site by largest dot product after warping; on a tie the lower index wins, and
        /// the result is always a valid plate index.
        /// </summary>
        public int PlateAt(Vec3d direction)
        {
            var d = Warp(direction.Normalized());
            int best = 0;
            double bestDot = double.NegativeInfinity;
            for (int i = 0; i < sites.Length; i++)
            {
                double dot = Vec3d.Dot(d, sites[i]);
                if (dot > bestDot)
                {
                    bestDot = dot;
                    best = i;
                }
            }
            return best;
        }

        public PlateSample Sample(Vec3d direction) => Sample(direction, Span<PlateEdge>.Empty, out _);

        // Inserts an edge keeping the buffer ordered strongest first; edges
        // weaker than a full buffer are dropped.
        static void InsertByStrength(Span<PlateEdge> edges, ref int count, PlateEdge edge, double width)
        {
            // Envelope scaled by 1 at the boundary down to 0 at |Across| = width, and negative
            // beyond it.
            double Strength(in PlateEdge e) => e.Envelope * (1.0 - Math.Abs(e.Across) / width);
            double strength = Strength(edge);
            int pos = count;
            while (pos > 0 && Strength(edges[pos - 1]) < strength) pos--;
            // Reached when the buffer is full and the edge is no stronger than the last one. An
            // empty buffer always returns here, leaving count at 0.
            if (pos >= edges.Length) return;
            // When the buffer is full, the shift overwrites the last, weakest edge.
            int shift = Math.Min(count, edges.Length - 1);
            for (int i = shift; i > pos; i--) edges[i] = edges[i - 1];
            edges[pos] = edge;
            if (count < edges.Length) count++;
        }

        // Splits the relative velocity of two plates at a boundary point into
        // a part along the direction between their sites (convergence) and
        // the remaining part (shear), and classifies the boundary from them.
        PlateEdge Edge(int a, int b, Vec3d dir, double across, double envelope)
        {
            var s = sites[b] - sites[a];
            // The site difference is projected onto the tangent plane at dir. If it is parallel to
            // dir, the normal falls to zero and all relative motion counts as shear.
            var normal = s - dir * Vec3d.Dot(dir, s);
            double length = normal.Length;
            normal = length > 1e-12 ? normal / length : Vec3d.Zero;
            var u = Velocity(a, dir) - Velocity(b, dir);
            // Positive when plate a moves towards b's side relative to b.
            double convergence = 0.5 * Vec3d.Dot(u, normal);
            double shear = 0.5 * (u - normal * (2.0 * convergence)).Length;
            // Below 0.15 a boundary is always Transform. Otherwise it needs |convergence| ≥
            // shear/2, e.g. convergence 0.3 is Convergent with shear 0.5 but Transform with shear
            // 0.7.
            var kind = Math.Abs(convergence) < 0.15
                ? PlateBoundaryKind.Transform
                : (Math.Abs(convergence) >= 0.5 * shear
                    ? (convergence > 0.0 ? PlateBoundaryKind.Convergent : PlateBoundaryKind.Divergent)
                    : PlateBoundaryKind.Transform);
            return new PlateEdge
            {
                PlateA = a,
                PlateB = b,
                OceanicA = oceanic[a],
                OceanicB = oceanic[b],
                Across = across,
                Envelope = envelope,
                Convergence = convergence,
                Shear = shear,
                Kind = kind
            };
        }

        Vec3d Warp(Vec3d dir)
        {
            var p = dir * WarpFrequency;
            var offset = new Vec3d(
                warpX.Fbm(p, 2, 2.0, 0.5),
                warpY.Fbm(p, 2, 2.0, 0.5),
                warpZ.Fbm(p, 2, 2.0, 0.5));
            return (dir + offset * WarpAmplitude).Normalized();
        }

        /// <summary>
        /// The clamp keeps dot products pushed just past ±1 by rounding from giving NaN.
        /// </summary>
        static double Acos(double d) => Math.Acos(d < -1.0 ? -1.0 : (d > 1.0 ? 1.0 : d));

        static Vec3d RandomDirection(ref SplitMix64 rng)
        {
            // A uniform height with a uniform angle gives uniformly spread directions. The height
            // goes into the Y component, so Y is the axis.
            double z = 2.0 * rng.NextDouble() - 1.0;
            double a = 2.0 * Math.PI * rng.NextDouble();
            double r = Math.Sqrt(Math.Max(0.0, 1.0 - z * z));
            return new Vec3d(Math.Cos(a) * r, z, Math.Sin(a) * r);
        }
    }
}
