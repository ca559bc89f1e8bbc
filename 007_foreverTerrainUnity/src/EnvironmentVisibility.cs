/*
 * Turns weather, moisture, sand and lava distance into particle strengths, fog and sand
 * extinction, and light transmission through air, water or lava. It also provides a damped
 * smoother for easing these values over time. Shape picks a clear radius and near rate for each
 * medium, OpticalDistance bends distance through that shape, and the transmission methods feed the
 * result into an exponential falloff. Nothing here keeps state.
 */
using System;

namespace forever.Terrain.Unity;

/// <summary>Pure budget and optical-distance mathematics for bounded volumetric environments.</summary>
public static class EnvironmentVisibility {
    public const int MaxSteamParticles = 160;
    public const int MaxSandParticles = 360;
    public const int LavaProbeCount = 9;
    public const double LavaProbeRadius = 24;
    public const double ContextIntervalSeconds = .5;
    public const double MaxFocusDistance = 60;
    public const double MaxWeatherExtinction = .045;
    public const double SandExtinction = .035;
    public const double MediumSmoothSeconds = 4;
    public const double ParticleSmoothSeconds = 2;

    public const double WeatherClearRadius = 12;
    public const double WeatherNearFraction = .1;
    public const double WaterClearRadius = 4;
    public const double WaterNearFraction = .15;
    public const double LavaClearRadius = .25;
    public const double LavaNearFraction = .35;

    /// <summary>
    /// Sand is zero in clear or cold (below 5 C) weather. Otherwise it multiplies four ramps: sand
    /// from .35 to .8, dryness full at moisture .1 and gone by .35, wind from 5 to 18 m/s, and a
    /// fade as precipitation nears 1.
    /// </summary>
    public static double SandStrength(WeatherSample weather, double moisture, double sand)
        => weather.Kind == WeatherKind.Clear || weather.TemperatureC < 5 ? 0d
            : Unit((sand - LavaNearFraction) / .45) * Unit((LavaNearFraction - moisture) / LavaClearRadius) * Unit((weather.WindMetersPerSecond - 5) / 13) * (1 - Unit(weather.Precipitation));

    /// <summary>
    /// Fog needs moisture above .35 and reaches full water at .75. The .025 cap equals the fog,
    /// rain and cloud terms all at their maxima.
    /// </summary>
    public static double FogDensity(WeatherSample weather, double moisture) {
        double water = Unit((moisture - LavaNearFraction) / .4);
        double fair = weather.Kind == WeatherKind.Fog ? .018 * water : 0;
        double rain = .004 * Unit(weather.Precipitation);
        double cloud = .003 * water * Unit((weather.Cloudiness - .65) / LavaNearFraction);
        return Math.Min(.025, fair + rain + cloud);
    }

    /// <summary>
    /// Example: fog .025 plus full sand .035 gives .06, which the cap cuts to .045.
    /// </summary>
    public static double WeatherExtinction(double fogDensity, double sand)
        => Math.Min(MaxWeatherExtinction, Math.Max(0, fogDensity) + SandExtinction * Unit(sand));

    /// <summary>
    /// Steam falls linearly to zero at 40 units from lava. Dry weather keeps a .4 base, which rises
    /// to 1 with full precipitation.
    /// </summary>
    public static double SteamStrength(WeatherSample weather, double distanceToLava, bool submerged)
        => submerged ? 0d : (.4 + .6 * Unit(weather.Precipitation)) * Unit(1 - Math.Max(0, distanceToLava) / 40);

    // The optical distance grows at the reduced near rate at the focus and ramps up to the
    // full rate at the clear edge.  The two branches meet and have matching
    // derivatives at `clearRadius`: therefore there is no interpolation jump there.
    public static void Shape(bool submerged, bool lava, out double clearRadius, out double nearFraction) {
        if (submerged && lava) { clearRadius = LavaClearRadius; nearFraction = LavaNearFraction; }
        else if (submerged) { clearRadius = WaterClearRadius; nearFraction = WaterNearFraction; }
        else { clearRadius = WeatherClearRadius; nearFraction = WeatherNearFraction; }
    }

    public static double OpticalDistance(double distanceFromFocus, double clearRadius, double nearFraction) {
        double u = Math.Max(0, distanceFromFocus);
        double radius = Math.Max(.001, clearRadius);
        double near = Unit(nearFraction);
        // Example with the weather shape (radius 12, near .1): u = 6 gives .6 + .9*36/24 = 1.95,
        // and u = 20 gives 20 - 5.4 = 14.6.
        return u < radius ? near * u + (1 - near) * u * u / (2 * radius) : u - (1 - near) * radius / 2;
    }

    public static double OpticalDistance(double distanceFromFocus, bool lava) {
        // This overload always uses a submerged shape, so it serves water or lava and never air.
        Shape(true, lava, out double radius, out double near);
        return OpticalDistance(distanceFromFocus, radius, near);
    }

    public static double Transmission(double distanceFromFocus, double absorption, bool lava)
        => Math.Exp(-OpticalDistance(Math.Max(0, distanceFromFocus), lava) * Math.Max(0, absorption));

    public static double WeatherTransmission(double distanceFromFocus, double extinction)
        => Math.Exp(-OpticalDistance(distanceFromFocus, WeatherClearRadius, WeatherNearFraction) * Math.Max(0, extinction));

    public static bool FocusUsable(double cameraToFocusDistance)
        => !double.IsNaN(cameraToFocusDistance) && cameraToFocusDistance <= MaxFocusDistance;

    /// <summary>Critically damped spring towards the target that never overshoots it.</summary>
    public static double SmoothDamp(double current, double target, ref double velocity, double smoothTime, double deltaTime) {
        if (deltaTime <= 0) return current;
        smoothTime = Math.Max(.0001, smoothTime);
        double omega = 2 / smoothTime;
        double x = omega * deltaTime;
        // Polynomial approximation of exp(-x), which keeps the decay independent of frame rate.
        double decay = 1 / (1 + x + .48 * x * x + .235 * x * x * x);
        double change = current - target;
        double step = (velocity + omega * change) * deltaTime;
        velocity = (velocity - omega * step) * decay;
        double next = target + (change + step) * decay;
        // If the step would cross the target in the direction of travel, it lands on the target
        // and velocity resets to zero.
        if (target - current > 0 == next > target) { next = target; velocity = 0; }
        return next;
    }

    private static double Unit(double value) => Math.Max(0, Math.Min(1, value));
}
