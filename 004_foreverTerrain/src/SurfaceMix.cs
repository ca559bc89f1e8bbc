namespace forever.Terrain;

/// <summary>
/// Material mix of a surface point: tint, tag weights (soil, sand, stone,
/// snow) and vegetation densities. Mixes are weighted sums of biome
/// definitions and blend linearly, so a point between regions gets the
/// region-weighted material.
/// </summary>
internal struct SurfaceMix
{
    public double R, G, B;
    public double Soil, Sand, Stone, Snow;
    public double Trees, Bushes, Grass;

    /// <summary>
    /// Weights are used as given and not normalized, so the result is only a weighted average when
    /// the caller's weights sum to 1.
    /// </summary>
    public void Add(BiomeDefinition biome, double weight)
    {
        R += biome.R * weight;
        G += biome.G * weight;
        B += biome.B * weight;
        Soil += biome.Soil * weight;
        Sand += biome.Sand * weight;
        Stone += biome.Stone * weight;
        Snow += biome.Snow * weight;
        Trees += biome.TreeDensity * weight;
        Bushes += biome.BushDensity * weight;
        Grass += biome.GrassDensity * weight;
    }

    public static SurfaceMix Of(BiomeDefinition biome)
    {
        SurfaceMix mix = default; // default = no contribution
        mix.Add(biome, 1.0);
        return mix;
    }

    /// <summary>
    /// t is not clamped. 0 gives a, 1 gives b, and values outside [0, 1] extrapolate every field.
    /// </summary>
    public static SurfaceMix Lerp(in SurfaceMix a, in SurfaceMix b, double t)
    {
        double u = 1.0 - t;
        return new SurfaceMix
        {
            R = a.R * u + b.R * t,
            G = a.G * u + b.G * t,
            B = a.B * u + b.B * t,
            Soil = a.Soil * u + b.Soil * t,
            Sand = a.Sand * u + b.Sand * t,
            Stone = a.Stone * u + b.Stone * t,
            Snow = a.Snow * u + b.Snow * t,
            Trees = a.Trees * u + b.Trees * t,
            Bushes = a.Bushes * u + b.Bushes * t,
            Grass = a.Grass * u + b.Grass * t,
        };
    }

    /// <summary>
    /// Writes the mix into a sample. Tag weights are scaled so that they sum
    /// to at most 1; tint and densities are written as they are.
    /// </summary>
    public void WriteTo(ref TerrainSample sample)
    {
        sample.R = (float) R;
        sample.G = (float) G;
        sample.B = (float) B;
        double sum = Soil + Sand + Stone + Snow;
        // Example: Soil 0.6, Sand 0.6, Stone 0.2 sum to 1.4, so each is scaled by 1/1.4, giving
        // about 0.43, 0.43 and 0.14. Sums at or below 1 are left short.
        double scale = sum > 1.0 ? 1.0 / sum : 1.0;
        sample.Soil = (float) (Soil * scale);
        sample.Sand = (float) (Sand * scale);
        sample.Stone = (float) (Stone * scale);
        sample.Snow = (float) (Snow * scale);
        sample.TreeDensity = (float) Trees;
        sample.BushDensity = (float) Bushes;
        sample.GrassDensity = (float) Grass;
    }
}
