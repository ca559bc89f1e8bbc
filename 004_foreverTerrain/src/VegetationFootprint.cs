/*
 * Tests whether a circle of the given radius at (x, z) touches an origin-centred rectangle with
 * half-extents halfX and halfZ, rejecting heights beyond 50.
 */
using System;

namespace forever.Terrain
{
    public static class VegetationFootprint
    {
        public static bool Overlaps(double height, double x, double z, double halfX, double halfZ, double radius)
        {
            if (Math.Abs(height) > 50.0) return false;
            double dx = Math.Max(0.0, Math.Abs(x) - halfX);
            double dz = Math.Max(0.0, Math.Abs(z) - halfZ);
            return dx * dx + dz * dz <= radius * radius;
        }
    }
}
