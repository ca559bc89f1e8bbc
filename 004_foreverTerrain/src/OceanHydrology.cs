/*
 * Holds plain records for water bodies and the straits between them, plus the thresholds used to
 * classify water. Their setters are internal, so only code in this assembly fills them in.
 * HydrologySettings.ForRadius scales the area thresholds by the planet's surface relative to a
 * reference radius.
 */
namespace forever.Terrain
{
    using System;
    using SIO = System.IO;

    public sealed class WaterBody
    {
        public int Id { get; internal set; }
        public WaterBodyClass Class { get; internal set; }
        /// <summary>
        /// Compares enum order, so every class declared up to and including Strait counts as salt
        /// water.
        /// </summary>
        public bool IsSalt { get { return Class <= WaterBodyClass.Strait; } }
        public int CellCount { get; internal set; }
        public double Area { get; internal set; }
        public double MeanDepth { get; internal set; }
        public double MaxDepth { get; internal set; }
        public Vec3d Centroid { get; internal set; }
        public double ShoreLength { get; internal set; }
        public double MaxShoreDistance { get; internal set; }
        /// <summary>
        /// Diameter of a circle with the same area: an Area of π × 10^6 gives a fetch of 2000.
        /// </summary>
        public double Fetch { get { return 2 * Math.Sqrt(Area / Math.PI); } }
        public double OceanicShare { get; internal set; }
        /// <summary>
        /// Defaults to -1 until a parent is assigned.
        /// </summary>
        public int Parent { get; internal set; } = -1;
    }

    public sealed class Strait
    {
        public int BodyA { get; internal set; }
        public int BodyB { get; internal set; }
        public double Width { get; internal set; }
        public Vec3d Position { get; internal set; }
    }

    /// <summary>All thresholds are planetary areas/fractions except StraitCells, interpreted
    /// on the hydrology grid.</summary>
    public sealed class HydrologySettings
    {
        public const double ReferenceRadius = 97000.0;
        public static HydrologySettings ForRadius(double radius)
        {
            if (radius <= 0 || double.IsNaN(radius) || double.IsInfinity(radius))
                throw new ArgumentOutOfRangeException("radius", radius, "must be finite and positive");
            // Area thresholds scale with the planet's surface relative to the reference radius.
            double k = radius / ReferenceRadius; k *= k;
            // Only the six area fields are scaled; the share, depth, ray, factor and strait fields
            // keep their defaults. Radius 48500 gives k = 0.25, so InlandSeaArea becomes 1.25e8.
            return new HydrologySettings
            {
                InlandSeaArea = 5e8 * k, LargeLakeArea = 2.5e7 * k, MediumLakeArea = 1e6 * k,
                PondArea = 5e4 * k, MarginalSeaArea = 5e8 * k, OceanicInlandSeaArea = 2.5e7 * k
            };
        }

        /// <summary>
        /// These defaults equal ForRadius(ReferenceRadius), where k is 1.
        /// </summary>
        public double InlandSeaArea = 5e8, LargeLakeArea = 2.5e7, MediumLakeArea = 1e6;
        public double PondArea = 5e4, MarginalSeaArea = 5e8, MarginalSeaOceanShare = 0.05, StraitCells = 3.0;
        public double StraitRadiusFactor = 0.05;
        public double OceanicInlandSeaArea = 2.5e7, OceanicInlandSeaMinDepth = 20.0;
        public double EnclosureRadiusFactor = 0.5;
        public int EnclosureRays = 16;
        public double EnclosureThreshold = 0.6, EnclosureGrowThreshold = 0.45;
    }
}
