using System;

namespace forever.Terrain
{
    public sealed partial class TectonicPlates
    {
        /// <summary>
        /// Owning plate, blended crust and nearest boundary of a direction. Boundaries closer than
        /// BoundaryWidth are written into edges strongest first; each edge pairs the lower plate
        /// index as A, so Across (angular distance to the warped bisector, in metres) changes sign
        /// continuously across the boundary.
        /// </summary>
        public PlateSample Sample(Vec3d direction, Span<PlateEdge> edges, out int count)
        {
            count = 0;
            Vec3d d = Warp(direction.Normalized());
            int owner = PlateAt(direction);
            double ownerAngle = Acos(Vec3d.Dot(d, sites[owner]));
            double ownerCrust = oceanic[owner] ? -1.0 : 1.0;
            double crust = ownerCrust;
            double nearest = double.PositiveInfinity;
            int nearestPlate = -1;
            for (int other = 0; other < sites.Length; other++)
            {
                if (other == owner) continue;
                // Distance to the bisector of the two sites, approximated by half the difference
                // of the angular distances; zero on the boundary.
                double distance = 0.5 * (Acos(Vec3d.Dot(d, sites[other])) - ownerAngle) * Radius;
                if (distance < nearest)
                {
                    nearest = distance;
                    nearestPlate = other;
                }
                if (distance >= BoundaryWidth) continue;
                double t = 1.0 - distance / BoundaryWidth;
                double envelope = t * t * (3.0 - 2.0 * t);
                // Crust meets the mean of the two plates on the boundary.
                crust += 0.5 * ((oceanic[other] ? -1.0 : 1.0) - ownerCrust) * envelope;
                int a = Math.Min(owner, other), b = Math.Max(owner, other);
                InsertByStrength(edges, ref count, Edge(a, b, d, a == owner ? distance : -distance, envelope), BoundaryWidth);
            }
            return new PlateSample
            {
                Plate = owner,
                Crust = Math.Max(-1.0, Math.Min(1.0, crust)),
                BoundaryKind = nearest < BoundaryWidth ? Edge(owner, nearestPlate, d, nearest, 1.0).Kind : PlateBoundaryKind.None,
                BoundaryDistance = nearest
            };
        }
    }
}
