/*
 * Models water-surface motion: how much each water-body class responds to wind, a sum of sine
 * waves tangent to the sphere, near-shore surf, foam and camera immersion. BodyResponse and
 * FoamResponse turn a body's class and fetch into factors, which Agitation or Foam then combine
 * with wind. Height and RenderedHeight both go through WaveHeight. The rendered path uses only the
 * first two layers, drops surf and wraps time to one day.
 */
namespace forever.Terrain
{
    public static class WaterSurface
    {
        public const int LayerCount = 4;
        public const double MaxAmplitude = 1.6,
            FullWind = 15,
            Gravity = 9.81,
            SurfDepth = 8,
            SurfWavelength = 14;
        /// <summary>
        /// Parallel per-layer tables; each needs at least LayerCount entries.
        /// </summary>
        public static readonly double[] Wavelength = { 58, 23, 9, 3.5 },
            Share = { 1, 0.45, 0.2, 0.08 },
            AngleDegrees = { 0, 22, -31, 57 };
        public static void BodyResponse(WaterBodyClass bodyClass, double fetch, double radius, out float floor, out float response)
        {
            // Fetch as a fraction of the planet's circumference, with the radius floored at 1.
            double reach = fetch / (2 * System.Math.PI * System.Math.Max(radius, 1));
            switch (bodyClass)
            {
                case WaterBodyClass.Ocean: floor = 0.45f; response = 1; break;
                case WaterBodyClass.MarginalSea: floor = 0.30f; response = 1; break;
                case WaterBodyClass.InlandSea: floor = 0.15f; response = 0.9f; break;
                case WaterBodyClass.LargeLake: floor = 0.05f; response = 0.8f; break;
                case WaterBodyClass.MediumLake: floor = 0f; response = 0.6f; break;
                case WaterBodyClass.SmallLake: floor = 0f; response = 0.4f; break;
                default: floor = 0f; response = 0.2f; break;
            }

            // Applies to LargeLake and every class after it in the enum. For example, a reach of
            // 1/12 gives a factor of 0.35 + 0.5 = 0.85.
            if (bodyClass >= WaterBodyClass.LargeLake) response *= (float)System.Math.Min(1, 0.35 + 6 * reach);
        }
        public static double Agitation(double windSpeed, double floor, double response)
        {
            // Wind is normalised to full at 15 m/s, so 7.5 m/s gives 0.5; the floor keeps seas
            // moving in calm air.
            double wind = System.Math.Min(1, System.Math.Max(0, windSpeed / FullWind));
            return System.Math.Max(floor, wind * response);
        }
        public static double Height(Vec3d position, double time, Vec3d windDirection, double windSpeed, double floor, double response, double depth)
        {
            return WaveHeight(position, time, windDirection, windSpeed, floor, response, depth, false);
        }

        public static double RenderedHeight(Vec3d position, double seconds, Vec3d windDirection, double windSpeed, double floor, double response, double depth)
        {
            // Time wraps every 86400 seconds before narrowing to float, which bounds the loss of
            // phase precision.
            return WaveHeight(position, (float)(seconds % 86400), windDirection, windSpeed, floor, response, depth, true);
        }

        public static double CameraImmersionDepth(double signedDepth, double lowestNearPlaneOffset, bool submerged)
        {
            // Every non-finite input throws, and the exception is reported under signedDepth.
            if (double.IsNaN(signedDepth) || double.IsInfinity(signedDepth) || double.IsNaN(lowestNearPlaneOffset) || double.IsInfinity(lowestNearPlaneOffset)) throw new System.ArgumentOutOfRangeException(nameof(signedDepth));
            // Only a negative near-plane offset deepens the immersion; a positive offset is
            // ignored.
            double effective = signedDepth - System.Math.Min(0, lowestNearPlaneOffset);
            if (effective > 0) return effective;
            // Within 0.08 above the surface, a camera already flagged submerged reports a tiny
            // positive depth, which keeps the state from flickering.
            return submerged && effective >= -0.08 ? 0.001 : 0;
        }

        private static double WaveHeight(Vec3d position, double time, Vec3d windDirection, double windSpeed, double floor, double response, double depth, bool rendered)
        {
            double amplitude = Agitation(windSpeed, floor, response);
            if (amplitude <= 0 || depth <= 0) return 0;
            Vec3d normal = position.Normalized();
            // A frame aligned with the wind projected onto the tangent plane; the orthogonal axis
            // completes it for the layer angles.
            Vec3d tangent = Tangent(windDirection, normal);
            Vec3d orthogonal = Vec3d.Cross(normal, tangent);
            double waveHeight = 0;
            int layers = rendered ? 2 : LayerCount;
            for (int i = 0; i < layers; i++)
            {
                double angle = AngleDegrees[i] * System.Math.PI / 180;
                Vec3d direction = tangent * System.Math.Cos(angle) + orthogonal * System.Math.Sin(angle);
                // Deep-water dispersion ω = √(g k); for the 58 unit layer, k ≈ 0.108 and ω ≈ 1.03.
                double wave = 2 * System.Math.PI / Wavelength[i], speed = System.Math.Sqrt(Gravity * wave);
                // Full amplitude once depth reaches half a wavelength, else linear in depth, but
                // never below 0.35 × min(1, depth). At depth 1 the 58 layer gets 0.35, not 0.034.
                double shallow = System.Math.Max(
                    System.Math.Min(1, depth / (0.5 * Wavelength[i])),
                    0.35 * System.Math.Min(1, depth));
                waveHeight += MaxAmplitude * amplitude * Share[i] * shallow
                    * System.Math.Sin(wave * Vec3d.Dot(direction, position) - speed * time + i * 1.7);
            }

            // One at depth 0.3, fading to zero at SurfDepth and ramping in over the shallowest
            // 0.3; depth 4 gives 0.5.
            double surf = rendered ? 0 : (1 - System.Math.Min(1, depth / SurfDepth)) * System.Math.Min(1, depth / 0.3);
            double surfWave = 2 * System.Math.PI / SurfWavelength;
            // The phase runs on depth, so surf crests form bands along depth contours.
            waveHeight += MaxAmplitude * 0.8 * amplitude * surf * System.Math.Sin(surfWave * depth + 2.2 * time);
            return waveHeight;
        }
        public static double Foam(double depth, double waveHeight, double windSpeed, double agitation, double bodyFoam = 1)
        {
            double shore = 1 - Smooth(0.1, 0.9 + 1.5 * agitation, depth + 0.6 * waveHeight);
            // The divisor is always 0.8, so breaking grows as wave height goes from 0.48 to 0.8,
            // with wind between 10 and 20.
            double breaking = Smooth(10, 20, windSpeed) * Smooth(0.6, 1, waveHeight / System.Math.Max(0.8, 1e-3));
            return System.Math.Min(1, (shore + 0.7 * breaking) * bodyFoam);
        }

        public static float FoamResponse(WaterBodyClass kind, double fetch, double radius)
        {
            if (kind == WaterBodyClass.Ocean || kind == WaterBodyClass.MarginalSea) return 1;
            double response = kind == WaterBodyClass.InlandSea ? 0.75 : kind == WaterBodyClass.LargeLake ? 0.4 : kind == WaterBodyClass.MediumLake ? 0.15 : kind == WaterBodyClass.SmallLake ? 0.03 : 0.005;
            // Fetch raises the factor from 0.2 up to 1 at a reach of about 0.133 of the
            // circumference.
            return (float)(response * System.Math.Min(1, 0.2 + 6 * System.Math.Max(0, fetch) / (2 * System.Math.PI * System.Math.Max(1, radius))));
        }
        private static Vec3d Tangent(Vec3d wind, Vec3d normal)
        {
            Vec3d t = wind - normal * Vec3d.Dot(wind, normal);
            double length = t.Length;
            // Falls back to a fixed axis when the wind is zero or points along the normal.
            if (length < 1e-9)
            {
                Vec3d fallback = System.Math.Abs(normal.Y) < 0.9 ? Vec3d.UnitY : new Vec3d(1, 0, 0);
                t = Vec3d.Cross(fallback, normal);
                length = t.Length;
            }

            return t / length;
        }

        private static double Smooth(double a, double b, double x)
        {
            // Smoothstep; a and b must differ.
            double v = System.Math.Min(1, System.Math.Max(0, (x - a) / (b - a)));
            return v * v * (3 - 2 * v);
        }
    }
}
