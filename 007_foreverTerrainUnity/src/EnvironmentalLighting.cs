using System;

namespace forever.Terrain.Unity;

/// <summary>Pure mathematics for daylight presence, sun shadows and cloud cover.</summary>
public static class EnvironmentalLighting {
    /// <summary>
    /// C1 cubic daylight presence; sustain high-sun exposure and smooth the horizon so neither
    /// sun occlusion nor ambient bounced light creates a visible boundary.
    /// </summary>
    public static double Daylight(double sunExposure, double twilightBand, double fullDaylightExposure) {
        // Presence is 0 at sunExposure = -twilightBand and 1 at fullDaylightExposure. For example,
        // band .1, full .3 and exposure .1 give x = .5 and daylight .5.
        double x = Clamp01((sunExposure + twilightBand) / Math.Max(.001, fullDaylightExposure + twilightBand));
        return x * x * (3 - 2 * x);
    }

    public static double SunShadowStrength(double daylight) => .85 * Clamp01(daylight);

    /// <summary>Normalized cloudiness converted into a cloud-noise threshold.</summary>
    public static double CloudThreshold(double cloudiness) => .85 - .65 * Clamp01(cloudiness);

    private static double Clamp01(double value) => Math.Max(0, Math.Min(1, value));
}
