/*
 * Computes surface wind direction and speed at a point from four seeded noise fields that drift
 * with elapsed hours. Sample rotates the point about Y, builds a local east and north frame, and
 * mixes two noises into a direction biased eastward. Two further noises give the speed, which
 * SurfaceExposure scales for shelter; anything below the calm threshold then becomes zero.
 * SurfaceExposure reads the terrain sample and, when a hydrology map exists, the water body at the
 * point.
 */
using System;

namespace forever.Terrain
{
    /// <summary>Analytic surface wind sampled from coherent 3D noise that drifts over time.</summary>
    public sealed class WindField
    {
        private readonly PlanetTerrain terrain;
        private readonly SimplexNoise eastNoise, northNoise, speedNoise, gustNoise;
        /// <summary>
        /// Separate from the same-named field on WeatherModel, so the two drifts can differ.
        /// </summary>
        public double DriftDegreesPerHour = 0.6;
        /// <summary>
        /// Speeds below this become exactly 0, which also sets IsCalm.
        /// </summary>
        public double CalmThreshold = 1.5;
        public double StormThreshold = 20;

        public WindField(PlanetTerrain terrain)
        {
            this.terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
            int seed = terrain.Parameters.Seed;
            eastNoise = new SimplexNoise(seed, 904);
            northNoise = new SimplexNoise(seed, 905);
            speedNoise = new SimplexNoise(seed, 906);
            gustNoise = new SimplexNoise(seed, 907);
        }

        public WindSample Sample(Vec3d position, WorldClock clock)
        {
            if (clock == null) throw new ArgumentNullException(nameof(clock));
            Vec3d d = position.Normalized();
            double hours = clock.ElapsedHours;
            double a = -hours * DriftDegreesPerHour * Math.PI / 180;
            double cos = Math.Cos(a), sin = Math.Sin(a);
            Vec3d sample = new Vec3d(d.X * cos + d.Z * sin, d.Y, -d.X * sin + d.Z * cos);

            // East is Y × d; at the poles, where this vanishes, the X axis takes over.
            Vec3d east = Vec3d.Cross(Vec3d.UnitY, d);
            if (east.LengthSquared < 1e-8) east = Vec3d.Cross(new Vec3d(1, 0, 0), d);
            east = east.Normalized();
            // North completes the right-handed tangent frame.
            Vec3d north = Vec3d.Cross(d, east).Normalized();

            // The constant 4 biases wind eastward; the +19 offset decorrelates the north noise
            // from the east noise.
            double eastComponent = 4 + 6 * eastNoise.Sample(sample.X * 2.5, sample.Y * 2.5, sample.Z * 2.5);
            double northComponent = 5 * northNoise.Sample(sample.X * 2.5 + 19, sample.Y * 2.5, sample.Z * 2.5);
            // Only the direction is kept; speed comes from separate noise below.
            Vec3d wind = (east * eastComponent + north * northComponent).Normalized();

            double speed = speedNoise.Sample(sample.X * 2, sample.Y * 2 + hours * 0.002, sample.Z * 2);
            double gust = gustNoise.Sample(sample.X * 7, sample.Y * 7, sample.Z * 7 + hours * 0.01);
            // With both noises at 0 this is 10 m/s; the clamp keeps it between 0 and 32.
            double metersPerSecond = Clamp(10 + 8 * speed + 6 * gust, 0, 32);
            // Exposure scales the clamped speed before the calm test, so sheltered points fall
            // calm more easily.
            metersPerSecond *= SurfaceExposure(d);
            if (metersPerSecond < CalmThreshold) metersPerSecond = 0;

            return new WindSample
            {
                Direction = wind,
                SpeedMetersPerSecond = metersPerSecond,
                IsCalm = metersPerSecond == 0,
                IsStorm = metersPerSecond >= StormThreshold,
            };
        }

        /// <summary>Shelter from height and vegetation; over water, exposure follows the body's class and fetch.</summary>
        private double SurfaceExposure(Vec3d direction)
        {
            TerrainSample sample = terrain.Sample(direction);
            // Drops by half per 1200 of height and hits its 0.55 floor at 1080.
            double altitude = Clamp(1 - Math.Max(0, sample.Height) / 1200 * 0.5, 0.55, 1);
            double cover = Clamp(1 - 0.22 * sample.TreeDensity - 0.12 * sample.BushDensity - 0.05 * sample.GrassDensity, 0.55, 1);
            // Altitude and cover floors together allow exposure as low as about 0.30.
            double exposure = altitude * cover;
            HydrologyMap hydrology = terrain.Hydrology;
            if (hydrology == null) return exposure;
            HydrologySample water = hydrology.Query(direction);
            // A body index outside the list falls back to land exposure.
            if (!water.IsWater || water.Body < 0 || water.Body >= hydrology.Bodies.Count) return exposure;
            WaterBody body = hydrology.Bodies[water.Body];
            if (body.Class == WaterBodyClass.Ocean || body.Class == WaterBodyClass.MarginalSea ||
                body.Class == WaterBodyClass.InlandSea) return 1;
            // Lakes get 0.72 to 1 from fetch relative to radius; fetch of half the radius gives
            // 0.86.
            double reach = Clamp(body.Fetch / Math.Max(1, terrain.Radius), 0, 1);
            return 0.72 + 0.28 * reach;
        }

        private static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));
    }
}
