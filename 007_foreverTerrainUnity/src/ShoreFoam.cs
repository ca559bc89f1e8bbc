using System;

namespace forever.Terrain.Unity
{
    /// <summary>
    /// Deterministic shoreline foam from a sampled probe's own height and gradient slope.
    /// No physics, propagation, history, or wall-clock dependencies.
    /// </summary>
    public static class ShoreFoam
    {
        /// <summary>Minimum slope denominator; keeps the horizontal distance finite on flat beds.</summary>
        public const double MinSlope = 0.03;

        /// <summary>Foam band width in metres for the given agitation.</summary>
        public static double Width(double agitation) => 1.2 + 1.8 * Clamp01(agitation);

        public static double MaxVerticalDepth(double agitation) => 0.6 + 0.4 * Clamp01(agitation);

        /// <summary>
        /// For example, a depth of 0.3 on slope 0.1 gives 3 m. On a flat bed the slope floor of
        /// 0.03 gives 10 m.
        /// </summary>
        public static double HorizontalDistance(
            double verticalDepth,
            double bedSlope) => Math.Max(0, verticalDepth) / Math.Max(Math.Abs(bedSlope), MinSlope);

        /// <param name="verticalDepth">Metres between wave level and the bed with positive sea water.</param>
        /// <param name="bedSlope">Bed slope magnitude.</param>
        /// <param name="agitation">0..1 local shoreline agitation.</param>
        /// <param name="pixelFootprint">The view's metre-to-pixel scale; foam needs at least one pixel.</param>
        public static double Edge(
            double verticalDepth,
            double bedSlope,
            double agitation,
            double pixelFootprint)
        {
            double band = Width(agitation);
            // Foam is full within 40% of the band and gone at the band edge. At zero agitation it
            // fades between 0.48 and 1.2 m.
            double horizontal = 1 - Smooth(0.4 * band, band,
                HorizontalDistance(verticalDepth, bedSlope));
            // Foam fades out between 0.15 m of water and 0.6–1.0 m, depending on agitation.
            double vertical = 1 - Smooth(0.15, MaxVerticalDepth(agitation), verticalDepth);
            // A band narrower than a pixel is dimmed: a 1.2 m band at 2.4 m per pixel gives 0.5.
            // The 0.001 floor avoids dividing by zero.
            double bandCoverage = Clamp01(band / Math.Max(pixelFootprint, 0.001));
            return horizontal * vertical * bandCoverage;
        }

        /// <summary>
        /// Requires to != from. Both callers keep them apart, since the band is at least 1.2 and
        /// the depth limit at least 0.6.
        /// </summary>
        private static double Smooth(double from, double to, double value)
        {
            double scaled = Clamp01((value - from) / (to - from));
            return scaled * scaled * (3 - 2 * scaled);
        }

        private static double Clamp01(double value) => Math.Max(0, Math.Min(1, value));
    }
}
