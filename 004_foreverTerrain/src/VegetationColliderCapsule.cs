/*
 * Models one vegetation collider as a segment plus radius, placed along its chunk's outward
 * direction from the species dimensions, and tests a player capsule against it. OverlapsCapsule
 * decides a single pose from the closest distance between the two segments. For movement,
 * TrySweepProjections projects both shapes onto up to nine axes with every bound pushed outward
 * one ulp by Up and Down, so the resulting SweepProjection span can prove separation over any
 * range of movement fractions through the static Separates, while TrySweepSample checks one
 * fraction. A default instance has Radius 0, so only capsules built by TryCreate can be tested.
 */
using System;

namespace forever.Terrain
{
    public readonly struct VegetationColliderCapsule
    {
        const int MaximumSweepIntervals = 8192;
        const int MaximumSweepDepth = 48;

        readonly struct SweepInterval
        {
            public SweepInterval(double start, double end, int depth)
            {
                Start = start;
                End = end;
                Depth = depth;
            }

            public double Start { get; }
            public double End { get; }
            public int Depth { get; }
        }

        /// <summary>
        /// A closed interval; the bounds built below round Lower down and Upper up so the exact
        /// real value lies inside it.
        /// </summary>
        readonly struct DirectedBounds
        {
            public DirectedBounds(double lower, double upper)
            {
                Lower = lower;
                Upper = upper;
            }

            public double Lower { get; }
            public double Upper { get; }
        }

        // A projection of the obstacle capsule and the swept player capsule onto one unit axis.
        // If the projected obstacle envelope separates from the projection swept over the whole
        // translation, no point on that player swept volume may reach that obstacle capsule.
        readonly struct SweepProjection
        {
            public SweepProjection(
                DirectedBounds lower,
                DirectedBounds upper,
                DirectedBounds movement,
                DirectedBounds obstacle,
                double extent)
            {
                Lower = lower;
                Upper = upper;
                Movement = movement;
                Obstacle = obstacle;
                Extent = extent;
            }

            DirectedBounds Lower { get; }
            DirectedBounds Upper { get; }
            DirectedBounds Movement { get; }
            DirectedBounds Obstacle { get; }
            double Extent { get; }

            /// <summary>
            /// Positions are relative to the obstacle's Lower endpoint, so the obstacle spans
            /// [min(0, Obstacle.Lower), max(0, Obstacle.Upper)] here. Movement scales linearly with
            /// the fraction, so its extremes over [start, end] sit at the two ends. Example
            /// ignoring ulps: player ends at 2 and 3, Movement [1, 1], fractions 0 to 1 give player
            /// [2, 4]; obstacle [0, 1] with Extent 0.6 reaches 1.6 &lt; 2, so this axis separates.
            /// </summary>
            public bool Separates(double start, double end)
            {
                double movementLow = Down(Math.Min(Movement.Lower * start, Movement.Lower * end));
                double movementHigh = Up(Math.Max(Movement.Upper * start, Movement.Upper * end));
                double playerLower = Down(Math.Min(Lower.Lower, Upper.Lower) + movementLow);
                double playerHigh = Up(Math.Max(Lower.Upper, Upper.Upper) + movementHigh);
                double obstacleLower = Math.Min(0.0, Obstacle.Lower);
                double obstacleHigh = Math.Max(0.0, Obstacle.Upper);
                return Up(playerHigh + Extent) < obstacleLower || Up(obstacleHigh + Extent) < playerLower;
            }
        }

        VegetationColliderCapsule(Vec3d lower, Vec3d upper, double radius)
        {
            Lower = lower;
            Upper = upper;
            Radius = radius;
        }

        public Vec3d Lower { get; }
        public Vec3d Upper { get; }
        public double Radius { get; }

        /// <summary>
        /// Rejects a null species and any non-finite, non-positive radius or scale or negative
        /// height, then rechecks after scaling because float products can overflow or underflow.
        /// Height is floored at the diameter; for radius 0.25, height 4 and scale 1 the centre
        /// offset is 2 - 0.075 = 1.925.
        /// </summary>
        public static bool TryDimensions(VegetationSpecies species, float scale, out VegetationColliderDimensions dimensions)
        {
            dimensions = default;
            if (species == null || species.ColliderRadius <= 0f
                || float.IsNaN(species.ColliderRadius) || float.IsInfinity(species.ColliderRadius)
                || species.ColliderHeight < 0f
                || float.IsNaN(species.ColliderHeight) || float.IsInfinity(species.ColliderHeight)
                || scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale)) return false;
            float radius = species.ColliderRadius * scale;
            float height = Math.Max(species.ColliderHeight * scale, 2f * radius);
            if (!(radius > 0f) || float.IsInfinity(radius) || !(height > 0f) || float.IsInfinity(height)) return false;
            dimensions = new VegetationColliderDimensions(radius, height, height * 0.5f - radius * 0.3f);
            return true;
        }

        /// <summary>
        /// The instance must use a catalog species, have a finite nonzero position and lie in the
        /// given chunk, whose depth must equal the terrain's collider depth and be at most 30.
        /// halfSegment is half the height less one radius: height 4 and radius 0.25 give 1.75, and
        /// a height of exactly two radii gives a zero-length segment, a sphere.
        /// </summary>
        public static bool TryCreate(
            VegetationScatter scatter,
            in VegetationInstance instance,
            ChunkKey colliderChunk,
            out VegetationColliderCapsule capsule)
        {
            capsule = default;
            if (scatter == null || instance.Species < 0 || instance.Species >= scatter.Catalog.Count
                || colliderChunk.Depth > 30
                || !IsFinite(instance.Position)
                || colliderChunk.Depth != scatter.Terrain.Parameters.ColliderDepth
                || instance.Position.LengthSquared <= 0.0 || double.IsInfinity(instance.Position.LengthSquared)
                || IcoSphere.Locate(instance.Position, colliderChunk.Depth) != colliderChunk
                || !TryDimensions(scatter.Catalog[instance.Species], instance.Scale, out VegetationColliderDimensions dimensions)) return false;

            Vec3d outward = IcoSphere.Center(colliderChunk);
            Vec3d center = instance.Position + outward * dimensions.CenterOffset;
            double halfSegment = dimensions.Height * 0.5f - dimensions.Radius;
            Vec3d lower = center - outward * halfSegment;
            Vec3d upper = center + outward * halfSegment;
            if (!IsFinite(lower) || !IsFinite(upper)) return false;
            capsule = new VegetationColliderCapsule(lower, upper, dimensions.Radius);
            return true;
        }

        /// <summary>
        /// A zero player radius is allowed and tests a bare segment; touching counts as overlap.
        /// Non-finite results surface as ArgumentOutOfRangeException, the only exception
        /// TrySweepSample catches.
        /// </summary>
        public bool OverlapsCapsule(Vec3d lower, Vec3d upper, double radius)
        {
            if (!(Radius > 0.0) || double.IsInfinity(Radius)) throw new InvalidOperationException("vegetation_capsule_uninitialized");
            if (!IsFinite(lower)) throw new ArgumentOutOfRangeException(nameof(lower), "capsule_geometry_invalid");
            if (!IsFinite(upper)) throw new ArgumentOutOfRangeException(nameof(upper), "capsule_geometry_invalid");
            if (!(radius >= 0.0) || double.IsInfinity(radius)) throw new ArgumentOutOfRangeException(nameof(radius), "capsule_geometry_invalid");
            double required = Radius + radius;
            double requiredSquared = required * required;
            double distanceSquared = SegmentDistanceSquared(Lower, Upper, lower, upper);
            if (double.IsInfinity(requiredSquared) || double.IsNaN(distanceSquared) || double.IsInfinity(distanceSquared))
                throw new ArgumentOutOfRangeException(nameof(radius), "capsule_geometry_invalid");
            return distanceSquared <= requiredSquared;
        }

        /// <summary>
        /// One separating axis suffices; an empty span proves nothing and returns false.
        /// </summary>
        static bool Separates(ReadOnlySpan<SweepProjection> projections, double start, double end)
        {
            foreach (SweepProjection projection in projections) if (projection.Separates(start, end)) return true;
            return false;
        }

        /// <summary>
        /// Tests the exact overlap at translation times fraction, returning false instead of
        /// throwing on non-finite moved geometry; an uninitialized obstacle still throws.
        /// </summary>
        bool TrySweepSample(
            Vec3d lower,
            Vec3d upper,
            Vec3d translation,
            double radius,
            double fraction,
            out bool overlap)
        {
            overlap = false;
            Vec3d displacement = translation * fraction;
            Vec3d sampledLower = lower + displacement;
            Vec3d sampledUpper = upper + displacement;
            if (!IsFinite(sampledLower) || !IsFinite(sampledUpper)) return false;
            try
            {
                overlap = OverlapsCapsule(sampledLower, sampledUpper, radius);
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The span must hold nine entries. Axes are projected in order and the loop stops at the
        /// first one that separates the whole move, fractions 0 to 1. Returning false means some
        /// bound was non-finite, not that contact exists.
        /// </summary>
        bool TrySweepProjections(
            Vec3d lower,
            Vec3d upper,
            Vec3d translation,
            double radius,
            Span<SweepProjection> projections,
            out int projectionCount,
            out bool separated)
        {
            projectionCount = 0;
            separated = false;

            Vec3d relativeEnd = Upper - Lower;
            Vec3d translatedEnd = upper - lower;
            if (!IsFinite(relativeEnd) || !IsFinite(translatedEnd)) return false;

            // Zero-length directions and parallel pairs fail TryNormalize and are skipped, so
            // axisCount ranges from 3 to 9.
            Span<Vec3d> axes = stackalloc Vec3d[9];
            axes[0] = new Vec3d(1.0, 0.0, 0.0);
            axes[1] = new Vec3d(0.0, 1.0, 0.0);
            axes[2] = new Vec3d(0.0, 0.0, 1.0);
            int axisCount = 3;
            bool relativeAxisReady = TryNormalize(relativeEnd, out Vec3d relativeAxis);
            bool translatedAxisReady = TryNormalize(translatedEnd, out Vec3d translatedAxis);
            bool movementReady = TryNormalize(translation, out Vec3d movement);
            if (relativeAxisReady) axes[axisCount++] = relativeAxis;
            if (translatedAxisReady) axes[axisCount++] = translatedAxis;
            if (movementReady) axes[axisCount++] = movement;
            if (relativeAxisReady && translatedAxisReady && TryNormalize(Vec3d.Cross(relativeAxis, translatedAxis), out Vec3d relativeTranslatedCross))
                axes[axisCount++] = relativeTranslatedCross;
            if (relativeAxisReady && movementReady && TryNormalize(Vec3d.Cross(relativeAxis, movement), out Vec3d relativeMovementCross))
                axes[axisCount++] = relativeMovementCross;
            if (translatedAxisReady && movementReady && TryNormalize(Vec3d.Cross(translatedAxis, movement), out Vec3d translatedMovementCross))
                axes[axisCount++] = translatedMovementCross;

            // Inflate the obstacle extent by the combined radii plus the coordinate roundoffs so every
            // rejection is a proof.
            double obstacleRadius = Up(Radius + radius);
            if (!IsFinite(obstacleRadius) ||
                !TryCoordinateRoundoff(lower.X, upper.X, translation.X, out double xRoundoff) ||
                !TryCoordinateRoundoff(lower.Y, upper.Y, translation.Y, out double yRoundoff) ||
                !TryCoordinateRoundoff(lower.Z, upper.Z, translation.Z, out double zRoundoff)) return false;

            for (int axisIndex = 0; axisIndex < axisCount; axisIndex++)
            {
                Vec3d axis = axes[axisIndex];
                if (!TryProjectDifference(lower, Lower, axis, out DirectedBounds playerLower) ||
                    !TryProjectDifference(upper, Lower, axis, out DirectedBounds playerUpper) ||
                    !TryProjectDifference(Upper, Lower, axis, out DirectedBounds obstacle) ||
                    !TryProject(translation, axis, out DirectedBounds movementProjection)) return false;
                // Squared axis length rounded up; scaling the radii by its root keeps the extent
                // valid when a normalized axis is slightly off unit length.
                double axisNorm = Up(Up(Up(axis.X * axis.X) + Up(axis.Y * axis.Y)) + Up(axis.Z * axis.Z));
                double affineRoundoff = Up(obstacleRadius * Up(Math.Sqrt(axisNorm)));
                // Each coordinate's roundoff bound, weighted by that coordinate's share of the
                // axis.
                double movementRoundoff = Up(Up(Up(Math.Abs(axis.X) * xRoundoff)
                    + Up(Math.Abs(axis.Y) * yRoundoff)) + Up(Math.Abs(axis.Z) * zRoundoff));
                affineRoundoff = Up(affineRoundoff + movementRoundoff);
                if (!IsFinite(affineRoundoff)) return false;

                projections[projectionCount++] = new SweepProjection(
                    playerLower, playerUpper, movementProjection, obstacle, affineRoundoff);
                if (projections[projectionCount - 1].Separates(0.0, 1.0))
                {
                    separated = true;
                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// After dividing by the largest magnitude, the scaled length lies between 1 and the square
        /// root of 3, so squaring cannot overflow; zero or non-finite input returns false with
        /// Vec3d.Zero.
        /// </summary>
        static bool TryNormalize(Vec3d value, out Vec3d direction)
        {
            direction = Vec3d.Zero;
            double scale = Math.Max(Math.Abs(value.X), Math.Max(Math.Abs(value.Y), Math.Abs(value.Z)));
            if (scale <= 0.0 || !IsFinite(scale)) return false;
            // Dividing by the exact largest coordinate first keeps tiny-but-normal movement axes usable.
            Vec3d scaled = value / scale;
            double length = scaled.Length;
            if (length <= 0.0 || !IsFinite(length)) return false;
            direction = scaled / length;
            return IsFinite(direction);
        }

        /// <summary>
        /// lowCandidate and highCandidate span both endpoints across the move; the error adds one
        /// ulp of the largest magnitude reached to one ulp of the translation. Example: a
        /// coordinate reaching 1024 contributes 2^-42, the spacing of doubles between 1024 and
        /// 2048.
        /// </summary>
        static bool TryCoordinateRoundoff(double lower, double upper, double translation, out double error)
        {
            double lowCandidate = Down(Math.Min(lower, upper) + Math.Min(0.0, translation));
            double highCandidate = Up(Math.Max(lower, upper) + Math.Max(0.0, translation));
            double reference = Math.Max(Math.Abs(lowCandidate), Math.Abs(highCandidate));
            double movement = Math.Abs(translation);
            error = Up(Up(Up(reference) - reference) + Up(Up(movement) - movement));
            return IsFinite(lowCandidate) && IsFinite(highCandidate) && IsFinite(error);
        }

        static bool TryProjectDifference(
            Vec3d value,
            Vec3d origin,
            Vec3d axis,
            out DirectedBounds result)
        {
            // Subtraction rounds to nearest, erring by at most half an ulp, so widening each
            // coordinate one ulp each way encloses the exact difference.
            Vec3d difference = value - origin;
            if (!IsFinite(difference))
            {
                result = default;
                return false;
            }

            return TryProject(
                new DirectedBounds(Down(difference.X), Up(difference.X)),
                new DirectedBounds(Down(difference.Y), Up(difference.Y)),
                new DirectedBounds(Down(difference.Z), Up(difference.Z)),
                axis,
                out result);
        }

        static bool TryProject(Vec3d value, Vec3d axis, out DirectedBounds result) =>
            TryProject(
                new DirectedBounds(value.X, value.X),
                new DirectedBounds(value.Y, value.Y),
                new DirectedBounds(value.Z, value.Z),
                axis,
                out result);

        static bool TryProject(
            DirectedBounds x,
            DirectedBounds y,
            DirectedBounds z,
            Vec3d axis,
            out DirectedBounds result)
        {
            // Each bias rounds toward its own proof direction. The monotone partial sums preserve
            // interval containment instead of widening both terms by the same roundoff twice.
            DirectedBounds xTerm = Multiply(x, axis.X);
            DirectedBounds yTerm = Multiply(y, axis.Y);
            DirectedBounds zTerm = Multiply(z, axis.Z);
            double lower = Down(Down(xTerm.Lower + yTerm.Lower) + zTerm.Lower);
            double upper = Up(Up(xTerm.Upper + yTerm.Upper) + zTerm.Upper);
            result = new DirectedBounds(lower, upper);
            return IsFinite(lower) && IsFinite(upper);
        }

        /// <summary>
        /// A negative factor reverses order, so the ends swap: [1, 2] times -3 gives [-6, -3]
        /// before the outward rounding.
        /// </summary>
        static DirectedBounds Multiply(DirectedBounds value, double factor) => factor >= 0.0
            ? new DirectedBounds(Down(value.Lower * factor), Up(value.Upper * factor))
            : new DirectedBounds(Down(value.Upper * factor), Up(value.Lower * factor));

        /// <summary>
        /// Steps to the next double toward positive infinity through the raw bits: a larger pattern
        /// is larger for positive values, a smaller one nearer zero for negative values. Zero of
        /// either sign maps to the smallest subnormal, negative infinity to -double.MaxValue, and
        /// double.MaxValue steps to positive infinity, which the finiteness checks reject.
        /// </summary>
        static double Up(double value)
        {
            if (double.IsNaN(value) || value == double.PositiveInfinity) return value;
            if (value == 0.0) return double.Epsilon;
            long bits = BitConverter.DoubleToInt64Bits(value);
            return BitConverter.Int64BitsToDouble(value > 0.0 ? bits + 1 : bits - 1);
        }

        static double Down(double value) => -Up(-value);

        /// <summary>
        /// Returns the squared distance between closest points a + u·s and c + v·t with s and t in
        /// [0, 1]; point segments reduce to point-to-segment projections. Otherwise s solves the
        /// infinite lines and is clamped: crossProduct equals ab·bc - bb·ac and denominator equals
        /// aa·bb - ab² by the Lagrange identity, so parallel segments use s = 0. t is the best
        /// point for that s, and when it leaves [0, 1] it is clamped and s recomputed for that
        /// endpoint.
        /// </summary>
        static double SegmentDistanceSquared(Vec3d a, Vec3d b, Vec3d c, Vec3d d)
        {
            Vec3d u = b - a;
            Vec3d v = d - c;
            Vec3d w0 = a - c;
            double aa = Vec3d.Dot(u, u);
            double bb = Vec3d.Dot(v, v);
            double ab = Vec3d.Dot(u, v);
            double ac = Vec3d.Dot(u, w0);
            double bc = Vec3d.Dot(v, w0);
            if (!IsFinite(aa) || !IsFinite(bb) || !IsFinite(ab) || !IsFinite(ac) || !IsFinite(bc))
                throw new ArgumentOutOfRangeException(nameof(c), "capsule_geometry_invalid");
            if (aa == 0.0 && bb == 0.0) return w0.LengthSquared;
            if (aa == 0.0)
            {
                double tPointOnly = Clamp(bc / bb);
                return (w0 - v * tPointOnly).LengthSquared;
            }

            if (bb == 0.0)
            {
                double sPointOnly = Clamp(-ac / aa);
                return (w0 + u * sPointOnly).LengthSquared;
            }

            Vec3d cross = Vec3d.Cross(u, v);
            double denominator = Vec3d.Dot(cross, cross);
            double crossProduct = Vec3d.Dot(Vec3d.Cross(v, w0), cross);
            if (!IsFinite(denominator) || !IsFinite(crossProduct)) throw new ArgumentOutOfRangeException(nameof(c), "capsule_geometry_invalid");
            double s = denominator > 0.0 ? Clamp(crossProduct / denominator) : 0.0;
            double t = (ab * s + bc) / bb;
            if (!IsFinite(t)) throw new ArgumentOutOfRangeException(nameof(c), "capsule_geometry_invalid");
            if (t < 0.0)
            {
                t = 0.0;
                s = Clamp(-ac / aa);
            }
            else if (t > 1.0)
            {
                t = 1.0;
                s = Clamp((ab - ac) / aa);
            }

            return (w0 + u * s - v * t).LengthSquared;
        }

        static double Clamp(double value) => Math.Max(0.0, Math.Min(1.0, value));
        static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        static bool IsFinite(Vec3d value) => IsFinite(value.X) && IsFinite(value.Y) && IsFinite(value.Z);
    }
}
