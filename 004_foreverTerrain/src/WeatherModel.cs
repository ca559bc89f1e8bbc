/*
 * Derives a weather sample at a surface point from terrain climate, two drifting noise fields, the
 * wind field and the world clock. Sample rotates the point about Y by elapsed hours so noise
 * patterns drift. It builds cloudiness from the noise and moisture and adds seasonal and day-night
 * temperature terms. Precipitation then comes from cloudiness, wind speed gains a rain boost, and
 * threshold tests pick a kind. A clock override can finally replace kind, cloudiness and
 * precipitation. Preset and the two Name methods are static lookups, and Name returns German
 * display text.
 */
using System;

namespace forever.Terrain
{
    /// <summary>
    /// Weather at a surface point, derived from noise, climate and the time of day.
    /// </summary>
    public struct WeatherSample
    {
        public WeatherKind Kind;
        public double TemperatureC;   // display °C
        public double Cloudiness;     // [0,1]
        public double Precipitation;  // active liquid/solid precipitation amount in [0,1]
        public Vec3d WindDirection;   // unit tangent at the queried point
        public double WindMetersPerSecond;
        public WorldSeason Season;

        public string KindText => WeatherModel.Name(Kind);
    }

    public sealed class WeatherModel
    {
        private readonly PlanetTerrain terrain;
        /// <summary>
        /// Salts 901 and 902 keep these independent of the wind field's 904 to 907 on the same
        /// seed.
        /// </summary>
        private readonly SimplexNoise systems, detail;
        private readonly WindField wind;
        /// <summary>
        /// The rotation is computed from total elapsed hours, so changing this moves the whole
        /// pattern at once; WindField has its own separate drift field.
        /// </summary>
        public double DriftDegreesPerHour = 0.6;
        /// <summary>
        /// Must stay below 1, or the precipitation formula divides by zero.
        /// </summary>
        public double PrecipitationThreshold = 0.7;

        public WeatherModel(PlanetTerrain terrain)
        {
            this.terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
            int seed = terrain.Parameters.Seed;
            systems = new SimplexNoise(seed, 901);
            detail = new SimplexNoise(seed, 902);
            wind = new WindField(terrain);
        }

        public WeatherSample Sample(Vec3d position, WorldClock clock)
        {
            Vec3d d = position.Normalized();
            double hours = clock.ElapsedHours;

            // Slow drift: rotate the sample frame about the planet's Y axis.
            double a = -hours * DriftDegreesPerHour * Math.PI / 180;
            double cos = Math.Cos(a), sin = Math.Sin(a);
            // Despite its name, this is the rotated sample position, not a wind vector; at 0.6
            // degrees per hour it turns 14.4 degrees a day.
            Vec3d wind = new Vec3d(d.X * cos + d.Z * sin, d.Y, -d.X * sin + d.Z * cos);

            double elevation = terrain.Height(d);
            double moisture = terrain.Moisture(d);
            double baseTemp = terrain.Temperature(d, elevation);

            // The wind field is given the unrotated point because it applies its own drift.
            WindSample cell = this.wind.Sample(d, clock);
            double systemNoise = systems.Sample(wind.X * 3, wind.Y * 3 + hours * 0.004, wind.Z * 3);
            double detailNoise = detail.Sample(wind.X * 9 + hours * 0.03, wind.Y * 9, wind.Z * 9);
            // With both noises at 0 and moisture 0.5 this gives 0.45.
            double cloudiness = Clamp01(0.45 + 0.55 * systemNoise + 0.2 * detailNoise + 0.5 * (moisture - 0.5));

            // Seasonal swing follows the solar declination and fades toward the equator.
            double latitude = WorldClock.Latitude(d);
            // Floored to avoid dividing by zero at zero tilt; declination over tilt then spans -1
            // to 1.
            double scale = Math.Max(0.001, Math.Abs(clock.AxialTiltDegrees));
            // Up to ±14 degrees with the sign of sin(latitude), so the hemispheres swing
            // oppositely; near the equator the factor drops to 0.2. At latitude 30 with
            // declination equal to tilt, the swing is 7.
            double season = 14 * Math.Sin(latitude * Math.PI / 180)
                * (clock.SolarDeclinationDegrees / scale) * Math.Min(1, Math.Abs(latitude) / 30 + 0.2);
            double exposure = clock.SunExposure(d);
            // Night is floored at exposure -0.6, and full cloud cuts the swing to 40 percent.
            double diurnal = 5 * Math.Max(-0.6, exposure) * (1 - 0.6 * cloudiness);
            double temp = baseTemp + season + diurnal;

            // Cloudiness 0.85 with threshold 0.7 gives 0.5; very dry points never precipitate.
            double precipitation = moisture < 0.15 ? 0 :
                Clamp01((cloudiness - PrecipitationThreshold) / (1 - PrecipitationThreshold));
            double windSpeed = cell.SpeedMetersPerSecond + 6 * precipitation;

            WeatherKind kind;
            // Snow is tested first, so cold storms become snow, and thunderstorms also need
            // temperatures above 16.
            if (precipitation > 0.02)
            {
                if (temp < 1) kind = WeatherKind.Snow;
                else if (precipitation > 0.65 && temp > 16) kind = WeatherKind.Thunderstorm;
                else if (precipitation < 0.25) kind = WeatherKind.Drizzle;
                else kind = WeatherKind.Rain;
            }
            else if (moisture > 0.62 && exposure > -0.15 && exposure < 0.25 && windSpeed < 4 && cloudiness < 0.65)
                kind = WeatherKind.Fog;
            else if (cloudiness < 0.25) kind = WeatherKind.Clear;
            else if (cloudiness < 0.45) kind = WeatherKind.Fair;
            else if (cloudiness < 0.62) kind = WeatherKind.Cloudy;
            else kind = WeatherKind.Overcast;

            // The override also recomputes wind speed and nudges temperature: snow stays at or
            // below -1, and precipitating kinds or fog stay at or above 1.
            if (clock.TryGetWeatherOverride(out WeatherKind forced))
            {
                kind = forced;
                Preset(forced, out cloudiness, out precipitation);
                windSpeed = cell.SpeedMetersPerSecond + 6 * precipitation;
                if (forced == WeatherKind.Snow) temp = Math.Min(temp, -1);
                else if (precipitation > 0 || forced == WeatherKind.Fog) temp = Math.Max(temp, 1);
            }

            // Wind direction always comes from the wind field, even under an override.
            return new WeatherSample
            {
                Kind = kind,
                TemperatureC = temp,
                Cloudiness = cloudiness,
                Precipitation = precipitation,
                WindDirection = cell.Direction,
                WindMetersPerSecond = windSpeed,
                Season = clock.Season(d),
            };
        }

        /// <summary>Cloudiness and precipitation for a forced weather kind.</summary>
        public static void Preset(WeatherKind kind, out double cloudiness, out double precipitation)
        {
            switch (kind)
            {
                case WeatherKind.Clear: cloudiness = 0.05; precipitation = 0; break;
                case WeatherKind.Fair: cloudiness = 0.35; precipitation = 0; break;
                case WeatherKind.Cloudy: cloudiness = 0.55; precipitation = 0; break;
                case WeatherKind.Overcast: cloudiness = 0.8; precipitation = 0; break;
                case WeatherKind.Fog: cloudiness = 0.4; precipitation = 0; break;
                case WeatherKind.Drizzle: cloudiness = 0.8; precipitation = 0.15; break;
                case WeatherKind.Rain: cloudiness = 0.9; precipitation = 0.5; break;
                case WeatherKind.Thunderstorm: cloudiness = 0.97; precipitation = 0.9; break;
                // Snow and any other kind take rain-like values.
                default: cloudiness = 0.9; precipitation = 0.5; break;
            }
        }

        /// <summary>
        /// German display names; unknown values fall back to the enum name.
        /// </summary>
        public static string Name(WeatherKind kind)
        {
            switch (kind)
            {
                case WeatherKind.Clear: return "Klar";
                case WeatherKind.Fair: return "Heiter";
                case WeatherKind.Cloudy: return "Bewölkt";
                case WeatherKind.Overcast: return "Bedeckt";
                case WeatherKind.Fog: return "Nebel";
                case WeatherKind.Drizzle: return "Nieselregen";
                case WeatherKind.Rain: return "Regen";
                case WeatherKind.Thunderstorm: return "Gewitter";
                case WeatherKind.Snow: return "Schnee";
                default: return kind.ToString();
            }
        }

        public static string Name(WorldSeason season)
        {
            switch (season)
            {
                case WorldSeason.Spring: return "Frühling";
                case WorldSeason.Summer: return "Sommer";
                case WorldSeason.Autumn: return "Herbst";
                case WorldSeason.Winter: return "Winter";
                default: return season.ToString();
            }
        }

        private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
    }
}
