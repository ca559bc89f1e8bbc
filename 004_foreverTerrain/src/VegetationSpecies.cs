using System;

namespace forever.Terrain
{
    /// <summary>One configurable vegetation species; the catalog configures entries in place.</summary>
    public sealed class VegetationSpecies
    {
        // Aquatic species grow from 0.1 m depth down to the fresh-water reach of the scatter.
        const double MinAquaticDepth = 0.1, MaxAquaticDepth = 14.0;

        public string Id;
        public VegetationLayer Layer;
        public string[] Meshes = Array.Empty<string>();
        public double Weight = 1.0;
        public float MinScale = 1f, MaxScale = 1f;
        /// <summary>Zero or less means no slope limit.</summary>
        public double MaxSlope;
        public float TintStrength;
        public bool Pickable;
        public bool Generated = true;
        public bool Aquatic;
        public double MinTemperature = double.NegativeInfinity, MaxTemperature = double.PositiveInfinity;
        public double MinMoisture = double.NegativeInfinity, MaxMoisture = double.PositiveInfinity;
        /// <summary>Weight taken on under full snow cover in place of Weight.</summary>
        public double SnowAffinity;
        public float ColliderRadius, ColliderHeight;
        public float ColorR, ColorG, ColorB, FruitRadius;
        /// <summary>Ecology key for ClimateBiomes.Suitability; null means any.</summary>
        public string Ecology;
        public string CollisionProfile;

        public bool HasCollider => ColliderRadius > 0f;

        /// <summary>Depth of water above the ground: land species need dry ground, aquatic ones a depth window.</summary>
        public bool SupportsWaterDepth(double depth) =>
            Aquatic ? depth >= MinAquaticDepth && depth <= MaxAquaticDepth : depth <= 0.0;

        /// <summary>Placement weight in a climate: the base and snow weights scaled by the climate envelope and ecology.</summary>
        public double ClimateWeight(double temperature, double moisture, float snow)
        {
            double s = Math.Max(0.0, Math.Min(1.0, snow));
            double weight = Weight * (1.0 - s) + SnowAffinity * s;
            return weight * Envelope(temperature, MinTemperature, MaxTemperature, 3.0)
                * Envelope(moisture, MinMoisture, MaxMoisture, 0.08)
                * ClimateBiomes.Suitability(Ecology, temperature, moisture);
        }

        // 1 inside [min, max], easing to 0 over margin outside an open bound.
        static double Envelope(double value, double min, double max, double margin)
        {
            double weight = 1.0;
            if (!double.IsNegativeInfinity(min)) weight *= VegetationScatter.SmoothStep(min - margin, min, value);
            if (!double.IsPositiveInfinity(max)) weight *= 1.0 - VegetationScatter.SmoothStep(max, max + margin, value);
            return weight;
        }
    }
}
