/*
 * Places a seeded set of volcanoes along convergent plate boundaries, then answers cone-height and
 * nearest-volcano queries for directions on the sphere. The constructor scores 30000 points spread
 * over the sphere by their strongest qualifying plate edge. It keeps points scoring at least 0.5,
 * randomly damps their scores, and accepts the best-scoring points that are far enough apart until
 * the target count is reached. All random draws come from one SplitMix64 stream in a fixed order,
 * so reordering any NextInt or NextDouble call changes every volcano for a given seed. HeightAt
 * and Nearest read only the accepted array and the cached base cosines.
 */
namespace forever.Terrain
{
    public sealed class VolcanoField
    {
        /// <summary>
        /// Bounds for TargetCount; fewer volcanoes are placed when too few candidates pass the
        /// score and spacing tests.
        /// </summary>
        public const int MinTarget = 12, MaxTarget = 40;
        private const int Candidates = 30000;
        /// <summary>
        /// The cap is applied before the island-arc factor, so island arcs can end up 1.2 times
        /// above it.
        /// </summary>
        private const double MaxSummitSlope = 0.9;
        private readonly Volcano[] volcanoes;
        /// <summary>
        /// Cosine of each base radius taken as an angle (BaseRadius / radius), so HeightAt can
        /// reject a point with one dot product instead of an acos.
        /// </summary>
        private readonly double[] cosBase;
        private readonly double radius;
        public int TargetCount
        {
            get;
        }

        public int Count => volcanoes.Length;
        public Volcano this[int index] => volcanoes[index];
        /// <summary>
        /// Largest accepted Height; it stays 0 when the field is empty.
        /// </summary>
        public double MaxHeight
        {
            get;
        }

        public VolcanoField(int seed, double radius, TectonicPlates plates, double strength, double reliefScale)
        {
            this.radius = radius;
            var budget = new SplitMix64(SplitMix64.Mix(seed, 28700));
            // TargetCount is drawn before the strength check, so it depends only on the seed.
            TargetCount = MinTarget + budget.NextInt(MaxTarget - MinTarget + 1);
            // With no strength or relief the field is empty: HeightAt returns 0, and Nearest
            // returns -1 with infinite distance.
            if (strength <= 0 || reliefScale <= 0)
            {
                volcanoes = System.Array.Empty<Volcano>();
                cosBase = System.Array.Empty<double>();
                return;
            }

            // Zone is at least 30 units; base radii are 0.75 to 1.25 zone and centres must be 4
            // zone apart, so no two bases can overlap.
            double zone = System.Math.Max(30, 0.3 * plates.BoundaryWidth);
            // Dividing edge.Across by this makes across ±1 equal half the boundary width.
            double falloff = 0.5 * plates.BoundaryWidth;
            var found = new System.Collections.Generic.List<(double potential, Vec3d direction, VolcanoKind kind, int plate)>();
            var scratch = new PlateEdge[16];
            // Golden angle: z steps evenly from just below 1 to just above -1 while longitude
            // advances by this angle, giving near-uniform coverage.
            double golden = System.Math.PI * (3 - System.Math.Sqrt(5));
            for (int i = 0; i < Candidates; i++)
            {
                double z = 1 - (i + 0.5) * 2 / Candidates;
                double r = System.Math.Sqrt(System.Math.Max(0, 1 - z * z));
                var direction = new Vec3d(System.Math.Cos(i * golden) * r, z, System.Math.Sin(i * golden) * r);
                PlateSample sample = plates.Sample(direction, scratch, out int count);
                double best = 0;
                var kind = VolcanoKind.ContinentalArc;
                for (int e = 0; e < count; e++)
                {
                    PlateEdge edge = scratch[e];
                    // Zero at convergence 0.1, rising to 1 at 0.4 and scaled by the edge envelope;
                    // any edge converging at 0.1 or less contributes nothing.
                    double profile = PlanetTerrain.SmoothStep(0.1, 0.4, edge.Convergence) * edge.Envelope;
                    // Skips edges with zero profile and edges where both sides are continental.
                    if (profile <= 0 || (edge.OceanicA == edge.OceanicB && !edge.OceanicA)) continue;
                    double across = edge.Across / falloff;
                    double potential;
                    VolcanoKind candidate;
                    if (edge.OceanicA && edge.OceanicB)
                    {
                        // Island arcs peak on the boundary itself and vanish once |across| reaches
                        // 0.2.
                        potential = profile * Peak(across / 0.2);
                        candidate = VolcanoKind.IslandArc;
                    }
                    else
                    {
                        // The sign flip ties the offset to whichever side is oceanic; the peak is
                        // at side 0.45 and is zero outside 0.30 to 0.60.
                        double side = edge.OceanicA ? -across : across;
                        potential = profile * Peak((side - 0.45) / 0.15);
                        candidate = VolcanoKind.ContinentalArc;
                    }

                    if (potential > best)
                    {
                        best = potential;
                        kind = candidate;
                    }
                }

                // A direction with no qualifying edge keeps best 0 and is dropped here, so its
                // default kind is never used.
                if (best < 0.5) continue;
                // A random factor of 0.25 to 1 reshuffles the order of similar sites; it is drawn
                // only for passing points, so the stream depends on the plate layout.
                found.Add((best * (0.25 + 0.75 * budget.NextDouble()), direction, kind, sample.Plate));
            }

            found.Sort((a, b) => b.potential.CompareTo(a.potential));
            // Minimum centre angle in radians; for example, zone 30 on radius 6000 gives 0.02.
            // Clamping at π makes the cosine -1, which then lets at most one volcano in.
            double separation = 4 * zone / radius;
            double cosSeparation = System.Math.Cos(System.Math.Min(System.Math.PI, separation));
            var accepted = new System.Collections.Generic.List<Volcano>();
            foreach (var candidate in found)
            {
                if (accepted.Count >= TargetCount) break;
                bool overlaps = false;
                foreach (Volcano v in accepted)
                    if (Vec3d.Dot(v.Direction, candidate.direction) > cosSeparation)
                    {
                        overlaps = true;
                        break;
                    }

                if (overlaps) continue;
                // Draws happen only for accepted sites, always in the order base, height, crater,
                // depth.
                double baseRadius = zone * (0.75 + 0.5 * budget.NextDouble());
                double height = strength * reliefScale * (120.0 + 200.0 * budget.NextDouble());
                // For example, base radius 30 caps height at 0.9 × 30 / 1.5 = 18.
                height = System.Math.Min(height, MaxSummitSlope * baseRadius / 1.5);
                if (candidate.kind == VolcanoKind.IslandArc) height *= 1.2;
                double crater = baseRadius * (0.1 + 0.06 * budget.NextDouble());
                // Depth is 15 to 30 percent of height but never more than half the crater radius.
                double depth = System.Math.Min(height * (0.15 + 0.15 * budget.NextDouble()), 0.5 * crater);
                accepted.Add(new Volcano(candidate.direction, candidate.kind, candidate.plate, height, baseRadius, crater, depth));
            }

            volcanoes = accepted.ToArray();
            cosBase = new double[volcanoes.Length];
            for (int i = 0; i < volcanoes.Length; i++)
            {
                cosBase[i] = System.Math.Cos(System.Math.Min(System.Math.PI, volcanoes[i].BaseRadius / radius));
                MaxHeight = System.Math.Max(MaxHeight, volcanoes[i].Height);
            }
        }

        /// <summary>
        /// Because bases never overlap, the first containing volcano is the only one; volcano is -1
        /// and influence 0 outside all of them.
        /// </summary>
        public double HeightAt(Vec3d dir, out int volcano, out double influence)
        {
            volcano = -1;
            influence = 0;
            for (int i = 0; i < volcanoes.Length; i++)
            {
                double d = Vec3d.Dot(dir, volcanoes[i].Direction);
                if (d <= cosBase[i]) continue;
                Volcano v = volcanoes[i];
                double distance = System.Math.Acos(System.Math.Min(1, d)) * radius;
                // Inside the crater the distance is held at the crater radius, so the rim height
                // carries inward before the bowl is cut. For example, base 30, height 18 and
                // distance 15 give t 0.5 and h ≈ 6.36.
                double t = 1 - System.Math.Max(distance, v.CraterRadius) / v.BaseRadius;
                double h = v.Height * t * System.Math.Sqrt(t);
                if (distance < v.CraterRadius)
                {
                    double x = distance / v.CraterRadius;
                    // (1 - x²)² takes the full depth at the centre and reaches zero with a flat
                    // slope at the rim.
                    double bowl = 1 - x * x;
                    h -= v.CraterDepth * bowl * bowl;
                }

                // Influence uses the raw distance, so it reaches 1 at the centre, unlike the
                // crater-flattened t.
                t = 1 - distance / v.BaseRadius;
                volcano = i;
                influence = t;
                return h;
            }

            return 0;
        }

        public int Nearest(Vec3d direction, out double distance)
        {
            Vec3d d = direction.Normalized();
            int best = -1;
            double bestDot = -2;
            for (int i = 0; i < volcanoes.Length; i++)
            {
                double dot = Vec3d.Dot(d, volcanoes[i].Direction);
                // The negated comparison also skips NaN dot products.
                if (!(dot > bestDot)) continue;
                bestDot = dot;
                best = i;
            }

            distance = best < 0 ? double.PositiveInfinity : System.Math.Acos(System.Math.Max(-1, System.Math.Min(1, bestDot))) * radius;
            return best;
        }

        /// <summary>
        /// Returns 1 at x = 0 and falls smoothly to 0 at |x| ≥ 1.
        /// </summary>
        private static double Peak(double x)
        {
            double v = 1 - PlanetTerrain.SmoothStep(0, 1, System.Math.Abs(x));
            return v;
        }
    }
}
