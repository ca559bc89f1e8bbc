using System;

namespace forever.Terrain;

/// <summary>
/// Sphere-ray broad phase for an already-selected (species, variant) model. It gates before copying
/// triangles into the shared narrow phase. It never trusts maximum authored
/// sample height and never tests world Y: the rendered base may lie far below its origin on crowns.
/// </summary>
public static class VegetationPickBroadPhase
{
    /// <summary>
    /// Fixed slack plus slack proportional to coordinate size, covering rounding error far from the
    /// origin.
    /// </summary>
    public const double AbsoluteMargin = 0.05;
    public const double RelativeMargin = 0.0001;
    public const double MinimumScale = 0.01;

    /// <summary>
    /// Example: scale 2, sink -0.5, center length 1 and extents length 3 give 2 × 4.5 = 9.
    /// </summary>
    public static double PlacedRadius(double scale, double maximumSink, double localCenterLength,
        double localExtentsLength)
    {
        return scale * (Math.Abs(maximumSink) + localCenterLength + localExtentsLength);
    }

    /// <summary>
    /// Conservatively skips only when the closest ray point is outside the sphere. A true result
    /// means no triangle of that placed model can intersect; otherwise the caller must run the
    /// exact test.
    /// </summary>
    public static bool CanSkip(Vec3d rayOrigin, Vec3d rayDirection, Vec3d center, double scale,
        double radius, double maximumDistance)
    {
        // Bad input never skips, which keeps the phase conservative. An infinite maximumDistance
        // is allowed.
        if (scale < MinimumScale || !Finite(scale) || !Finite(radius) || radius < 0.0 ||
            !Finite(rayOrigin) || !Finite(rayDirection) || !Finite(center) ||
            double.IsNaN(maximumDistance)) return false;
        double directionLength = rayDirection.Length;
        // Only near-unit directions (within 0.001) are accepted; the rest fall through to the
        // exact test.
        if (directionLength <= 0.5 || Math.Abs(directionLength - 1.0) > 0.001) return false;
        Vec3d direction = rayDirection / directionLength;
        Vec3d toCenter = center - rayOrigin;
        // Example: origin and center each 10000 from the world center, with radius 5, give 0.05 +
        // 0.0001 × 20005 ≈ 2.05.
        double arithmeticMargin = AbsoluteMargin +
            RelativeMargin * (rayOrigin.Length + center.Length + radius);
        double padded = radius + arithmeticMargin;
        double projection = Vec3d.Dot(toCenter, direction);
        // The whole padded sphere lies behind the ray origin.
        if (projection + padded < 0.0) return true;
        // The padded sphere starts at or beyond the ray's reach.
        if (projection - padded >= maximumDistance) return true;
        // Squared perpendicular distance from the center to the ray line, compared against the
        // padded radius.
        return (toCenter - direction * projection).LengthSquared > padded * padded;
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    private static bool Finite(Vec3d value)
        => Finite(value.X) && Finite(value.Y) && Finite(value.Z);
}
