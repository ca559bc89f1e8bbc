/*
 * Builds a deterministic planet surface from a seed and world parameters. The constructor creates
 * independent noise streams, plates, volcanoes and regions, and classifies each region's biome. It
 * also calibrates a continental bias so that the plates' target ocean fraction falls below zero,
 * and fixes the height bounds. Height and Sample both run Evaluate, which stacks the continental
 * field (with plate-boundary carving and uplift), region-weighted biome relief, sea-floor noise,
 * volcanoes and canyon carving. Sample then picks a biome and blends surface materials, tinting
 * water from an attached hydrology map. Hydrology and standing water share one lock and volatile
 * access, and the peak height is cached lazily.
 */
namespace forever.Terrain;

/// <summary>
/// Deterministic analytic terrain.
///
/// height = continental base + relief_scale * (biome relief + micro) + sea-floor relief
///          + tectonic uplift + volcanoes - canyon carve
/// </summary>
public sealed class PlanetTerrain
{
    public const int GeneratorVersion = 2;

    /// <summary>
    /// Also the equator base of Temperature, so changing it shifts climate as well as land height.
    /// </summary>
    private const double LandRise = 30.0;
    /// <summary>
    /// Scales negative continental values: a field of -1 gives -250, while +1 gives only +30 on
    /// land.
    /// </summary>
    private const double OceanDepth = 250.0;
    private const double SeaFloorAmplitude = 8.0;
    private const double MicroAmplitude = 0.15;

    // Canyon carve: traces of |fbm| over its own mask field, kept above the sea.
    private const double CanyonDepth = 35.0;

    // Tectonic boundary field (in relief units).
    private const double CrustWeight = 0.45;
    private const double FoldMountainHeight = 220.0;
    private const double CoastalRangeHeight = 140.0;
    private const double IslandArcHeight = 60.0;
    private const double TransformRoughness = 25.0;
    /// <summary>
    /// Number of spiral samples in CalibrateBias; it sets how finely the water fraction can be hit.
    /// </summary>
    private const int BiasSamples = 4096;

    private readonly SimplexNoise continental;
    private readonly SimplexNoise continentalDetail;
    private readonly SimplexNoise temperature;
    private readonly SimplexNoise moisture;
    private readonly SimplexNoise seaFloor;
    private readonly SimplexNoise micro;
    private readonly SimplexNoise canyon;
    private readonly SimplexNoise canyonMask;
    private readonly SimplexNoise tectonicRidges;
    private readonly SimplexNoise tectonicVariation;
    /// <summary>
    /// Added to RawContinental before clamping; computed once in the constructor, after Plates and
    /// the noise fields exist.
    /// </summary>
    private readonly double continentalBias;
    private readonly SimplexNoise landform;

    /// <summary>
    /// Per-biome detail fields. Each biome has its own seed stream, so the
    /// reliefs of different biomes are independent.
    /// </summary>
    private readonly SimplexNoise[] biomeNoise;

    /// <summary>
    /// Biome index for each region, classified once at the region's site with height 0, so altitude
    /// cooling never changes it.
    /// </summary>
    private readonly int[] regionBiome;

    /// <summary>
    /// Both fields are written only under standingWaterLock and through Volatile, and readers
    /// outside the lock use Volatile.Read.
    /// </summary>
    private HydrologyMap hydrology;
    private StandingWater standingWater;
    private readonly object standingWaterLock = new object();

    /// <summary>Attaches the hydrology map and its standing water together.</summary>
    public void AttachHydrology(HydrologyMap map, StandingWater standing)
    {
        // When both are null, the exception names map.
        if (map == null || standing == null)
            throw new System.ArgumentNullException(map == null ? nameof(map) : nameof(standing));
        lock (standingWaterLock)
        {
            // Standing water is written before the map, so a lock-free reader that sees the new
            // map through Volatile.Read also sees standing water at least that new.
            System.Threading.Volatile.Write(ref standingWater, standing);
            System.Threading.Volatile.Write(ref hydrology, map);
        }
    }

    /// <summary>The attached hydrology map, or null before attachment.</summary>
    public HydrologyMap Hydrology
    {
        get => System.Threading.Volatile.Read(ref hydrology);
        // This setter drops the cached standing water, so it is built again for the new map.
        // AttachHydrology replaces both together.
        set
        {
            lock (standingWaterLock)
            {
                // Clearing the cache before publishing the map keeps lock-free readers that see
                // the new map from returning standing water built for the old one.
                System.Threading.Volatile.Write(ref standingWater, null);
                System.Threading.Volatile.Write(ref hydrology, value);
            }
        }
    }

    /// <summary>Standing water of the attached hydrology, built on first use;
    /// null while no hydrology is attached.</summary>
    public StandingWater StandingWater
    {
        get
        {
            HydrologyMap map = Hydrology;
            if (map == null)
            {
                return null;
            }

            // Fast path without the lock once standing water has been built.
            StandingWater cached = System.Threading.Volatile.Read(ref standingWater);
            if (cached != null)
            {
                return cached;
            }

            lock (standingWaterLock)
            {
                // Re-read under the lock, because the map may have been replaced or cleared
                // between the unlocked check and taking the lock.
                map = hydrology;
                if (map == null)
                {
                    return null;
                }
                if (standingWater == null)
                {
                    // Built while holding the lock, so concurrent first readers build it once per
                    // attached map.
                    System.Threading.Volatile.Write(ref standingWater, forever.Terrain.StandingWater.Build(this, map));
                }
                return standingWater;
            }
        }
    }

    // Lazy: computed on the first read of PeakHeight.
    private double peakHeight = double.NaN;

    public PlanetTerrain(WorldParameters parameters, BiomeCatalog catalog = null)
    {
        // Validation runs before any parameter is read.
        parameters.Validate();
        Parameters = parameters;
        // An explicit catalog wins; otherwise climate details choose the climate catalog and its
        // palette flag, and everything else uses the default catalog.
        BiomeCatalog resolvedCatalog = catalog ?? (parameters.TerrainDetails?.HasClimateBiomes == true
            ? BiomeCatalog.CreateWithClimateBiomes(parameters.TerrainDetails.HasTemperaturePalette)
            : BiomeCatalog.CreateDefault());
        Catalog = resolvedCatalog;
        // With climate biomes on, the first climate biome must sit exactly ClimateBiomes.Count
        // entries before the end of the catalog, and a passed-in catalog is checked too.
        if (parameters.TerrainDetails?.HasClimateBiomes == true && Catalog.IndexOf(ClimateBiomes.Selection[0]) != Catalog.Count - ClimateBiomes.Count)
            throw new System.ArgumentException("Explicit ecology requires the matching appended biome catalog.", nameof(catalog));
        Radius = parameters.Radius;

        int seed = parameters.Seed;
        // Every field uses the same seed with its own stream number, so the fields are independent
        // but reproducible; renumbering a stream changes every generated world.
        continental = new SimplexNoise(seed, 1);
        continentalDetail = new SimplexNoise(seed, 2);
        temperature = new SimplexNoise(seed, 3);
        moisture = new SimplexNoise(seed, 4);
        seaFloor = new SimplexNoise(seed, 5);
        micro = new SimplexNoise(seed, 6);
        canyon = new SimplexNoise(seed, 7);
        canyonMask = new SimplexNoise(seed, 8);
        landform = new SimplexNoise(seed, 9);
        tectonicRidges = new SimplexNoise(seed, 200);
        tectonicVariation = new SimplexNoise(seed, 201);
        Plates = new TectonicPlates(seed, Radius, parameters.PlateCount, parameters.OceanFraction, parameters.BoundaryWidth);
        // Must follow Plates, whose target fraction it reads, and the continental noise fields it
        // samples.
        continentalBias = CalibrateBias(Plates.TargetOceanFraction);
        Volcanoes = new VolcanoField(seed, Radius, Plates, parameters.TectonicStrength, parameters.ReliefScale);
        // One detail field per catalog entry, indexed by biome index, with streams 100 + i.
        biomeNoise = new SimplexNoise[Catalog.Count];
        for (int i = 0; i < Catalog.Count; i++)
        {
            biomeNoise[i] = new SimplexNoise(seed, 100 + i);
        }

        Regions = new SphereRegions(seed, Radius, parameters.RegionSize, parameters.RegionBlend);
        regionBiome = new int[Regions.Count];
        for (int i = 0; i < Regions.Count; i++)
        {
            Vec3d site = Regions.Site(i);
            // Continental here is already biased, so this loop needs continentalBias set first.
            regionBiome[i] = Catalog.ClassifyLand(Temperature(site, 0.0), Moisture(site), Continental(site), Landform(site));
        }

        double strength = parameters.ReliefScale;
        // Mirrors the clamp on build in RawContinental; ridge is left out because it is at most 1.
        double tectonicPeak = parameters.TectonicStrength * strength
            * (FoldMountainHeight + TransformRoughness)
            + Volcanoes.MaxHeight;
        // LandRise is the height at continental 1, and the trailing 1.0 is a margin.
        MaxHeight = LandRise + strength * (Catalog.MaxLandRelief() + MicroAmplitude) + tectonicPeak + 1.0;
        double maxDeepRelief = 0.0;
        for (int i = 0; i < Catalog.Count; i++)
        {
            maxDeepRelief = System.Math.Max(maxDeepRelief, Catalog[i].Amplitude);
        }

        // With ReliefScale 1 and a largest amplitude of 10, this gives -(8 + 250 + 12) - 1 = -271.
        MinHeight = -(SeaFloorAmplitude + OceanDepth + strength * (maxDeepRelief + 2.0)) - 1.0;
    }

    public WorldParameters Parameters { get; }
    public VolcanoField Volcanoes { get; }
    public BiomeCatalog Catalog { get; }
    public SphereRegions Regions { get; }
    public TectonicPlates Plates { get; }
    public double Radius { get; }

    // Upper height bound for meshing and physics.
    public double MaxHeight { get; }
    public double MinHeight { get; }

    /// <summary>
    /// Estimated tallest terrain: a Fibonacci-spiral probe plus each volcano's
    /// centre and crater rim, with headroom, capped at MaxHeight. Computed
    /// on first use.
    /// </summary>
    public double PeakHeight
    {
        get
        {
            // NaN marks the value as not yet computed. Two threads may both compute it on first
            // use, but the estimate is deterministic, so both write the same value.
            double cached = System.Threading.Volatile.Read(ref peakHeight);
            if (double.IsNaN(cached))
            {
                cached = EstimatePeakHeight();
                System.Threading.Volatile.Write(ref peakHeight, cached);
            }
            return cached;
        }
    }

    private double EstimatePeakHeight()
    {
        // 16384 directions spread evenly over the sphere on a Fibonacci spiral.
        const int samples = 16384;
        double goldenAngle = System.Math.PI * (3.0 - System.Math.Sqrt(5.0));
        double peak = 0.0;
        for (int i = 0; i < samples; i++)
        {
            // y runs through equal-area bands from just under 1 to just over -1; for i = 0 it is 1
            // - 1/16384.
            double y = 1.0 - (i + 0.5) * 2.0 / samples;
            // Max guards against a tiny negative value from rounding near the poles.
            double ring = System.Math.Sqrt(System.Math.Max(0.0, 1.0 - y * y));
            double theta = i * goldenAngle;
            peak = System.Math.Max(peak, Height(new Vec3d(
                System.Math.Cos(theta) * ring,
                y,
                System.Math.Sin(theta) * ring)));
        }
        for (int i = 0; i < Volcanoes.Count; i++)
        {
            Volcano volcano = Volcanoes[i];
            Vec3d direction = volcano.Direction;
            // Probe the centre and one point on the crater rim.
            Vec3d axis = System.Math.Abs(direction.Y) < 0.9 ? new Vec3d(0.0, 1.0, 0.0) : new Vec3d(1.0, 0.0, 0.0);
            Vec3d perpendicular = Vec3d.Cross(direction, axis).Normalized();
            peak = System.Math.Max(peak, Height(direction));
            // The crater radius is divided by Radius to turn it into an angle, applied as a
            // tangent step and then renormalized.
            peak = System.Math.Max(peak, Height((direction
                + perpendicular * (volcano.CraterRadius / Radius)).Normalized()));
        }

        // 10% plus 5 units of headroom over the probed peak.
        return System.Math.Min(MaxHeight, peak * 1.1 + 5.0);
    }

    public int RegionBiome(int region) => regionBiome[region];

    /// <summary>Signed continental field. Positive land, negative sea.
    /// Allocation-free.</summary>
    public double Continental(Vec3d dir)
    {
        // Room for 16 plate edges on the stack, so nothing is allocated.
        System.Span<PlateEdge> edges = stackalloc PlateEdge[16];
        return Continental(dir.Normalized(), edges, out _, out _, out _);
    }

    /// <summary>The biased continental field for an already normalized
    /// direction, with the plate incidence written into the caller's buffer.</summary>
    private double Continental(Vec3d dir, System.Span<PlateEdge> edges, out int edgeCount,
        out PlateSample plate, out double uplift) =>
        Clamp(RawContinental(dir, edges, out edgeCount, out plate, out uplift)
            + continentalBias, -1.0, 1.0);

    /// <summary>The unbiased continental field including tectonic carving;
    /// the tectonic uplift is returned separately.</summary>
    private double RawContinental(Vec3d dir, System.Span<PlateEdge> edges, out int edgeCount,
        out PlateSample plate, out double uplift)
    {
        // Plates.Sample fills edges with the boundaries that affect dir and reports how many it
        // wrote.
        plate = Plates.Sample(dir, edges, out edgeCount);

        // The detail frequency grows with Radius, so its features keep a fixed world size.
        double continentalNoise = 0.85 * continental.Fbm(dir * 1.6, 5)
            + MicroAmplitude * continentalDetail.Fbm(dir * (Radius / 500.0), 3);
        // The 1.5 factor can push the field beyond ±1; the clamp comes after the bias is added.
        double continentalField = 1.5 * (0.55 * continentalNoise
            + CrustWeight * plate.Crust);
        uplift = 0.0;
        double strength = Parameters.TectonicStrength;
        // Without tectonics or nearby boundaries, there is no carving and uplift stays 0.
        if (strength <= 0.0 || edgeCount == 0)
        {
            return continentalField;
        }

        double band = 0.5 * Plates.BoundaryWidth;
        // About 0.2 to 1, so ranges vary in strength along a boundary.
        double ridgeVariation = 0.6 + 0.4 * tectonicVariation.Fbm(dir * 6.0, 2);
        // About 0.55 to 1, since Ridged stays within [0, 1].
        double ridge = 0.55 + CrustWeight * tectonicRidges.Ridged(dir * (Radius / 1500.0), 4);
        double carve = 0.0;
        double build = 0.0;
        for (int edge = 0; edge < edgeCount; edge++)
        {
            PlateEdge incidence = edges[edge];
            // Signed distance across the boundary, in half boundary widths.
            double profile = incidence.Across / band;
            // A convergence of 0.05 or less adds nothing, and 0.4 or more adds fully; diverge
            // reads the same ramp on the negated value.
            double converge = SmoothStep(0.05, 0.4, incidence.Convergence);
            double diverge = SmoothStep(0.05, 0.4, -incidence.Convergence);
            // Shear counts only where the boundary neither converges nor diverges.
            double shear = Clamp(2.0 * incidence.Shear, 0.0, 1.0) * (1.0 - System.Math.Max(converge, diverge));
            double scale = incidence.Envelope * ridgeVariation;

            // Here carve is a signed shift of the continental field, not of height: positive
            // values raise the field and negative values lower it.
            if (!incidence.OceanicA && !incidence.OceanicB)
            {
                // Continental collision folds a range; divergence opens a
                // narrow rift.
                build += scale * converge * FoldMountainHeight * Bell(profile / 0.7);
                carve -= scale * diverge * 0.35 * Bell(profile / 0.25);
            }
            else if (incidence.OceanicA && incidence.OceanicB)
            {
                // Ocean-ocean convergence raises the field in a narrow band and builds an island
                // arc.
                carve += scale * converge * 0.6 * Bell(profile / 0.22);
                build += scale * converge * IslandArcHeight * Bell(profile / 0.3);
                carve += scale * diverge * 0.2 * Bell(profile / 0.5);
            }
            else
            {
                // The sign flips with which plate is oceanic, so the range peak at +0.35 and the
                // trench at -0.2 land on consistent sides whatever the plate order.
                double oceanSide = incidence.OceanicA ? -profile : profile;
                build += scale * converge * CoastalRangeHeight * Bell((oceanSide - 0.35) / 0.4);
                carve -= scale * converge * 0.35 * Bell((oceanSide + 0.2) / 0.25);
                carve -= scale * diverge * MicroAmplitude * Bell(profile / 0.3);
            }
            // The factor runs from 0 at ridge 0.55 to 0.9 at ridge 1, so shear only ever adds
            // height.
            build += scale * shear * TransformRoughness * Bell(profile / 0.4)
                * (2.0 * ridge - 1.1);
        }

        // Capping build keeps uplift within the tectonic term of MaxHeight.
        build = Clamp(build, 0.0, FoldMountainHeight + TransformRoughness);
        // Uplift scales with both tectonic strength and relief scale, while the field carve below
        // scales with tectonic strength only.
        uplift = strength * Parameters.ReliefScale * build * ridge;
        return continentalField + strength * carve;
    }

    /// <summary>Offset that puts the target water fraction of a
    /// Fibonacci-spiral sample of the raw continental field below zero.</summary>
    private double CalibrateBias(double targetWater)
    {
        double[] sorted = new double[BiasSamples];
        System.Span<PlateEdge> edges = stackalloc PlateEdge[16];
        double goldenAngle = System.Math.PI * (3.0 - System.Math.Sqrt(5.0));
        for (int i = 0; i < BiasSamples; i++)
        {
            double y = 1.0 - (i + 0.5) * 2.0 / BiasSamples;
            double ring = System.Math.Sqrt(System.Math.Max(0.0, 1.0 - y * y));
            double theta = i * goldenAngle;
            sorted[i] = RawContinental(new Vec3d(System.Math.Cos(theta) * ring, y,
                System.Math.Sin(theta) * ring), edges, out _, out _, out _);
        }
        System.Array.Sort(sorted);
        // For a target of 0.7, Round(2866.5) gives 2866 under the default to-even rounding, so the
        // level is the mean of sorted[2866] and sorted[2867].
        int cut = (int) System.Math.Round(targetWater * (BiasSamples - 1));
        // A target of 1 puts cut on the last index, which has no neighbour to average with.
        double level = cut + 1 < BiasSamples
            ? 0.5 * (sorted[cut] + sorted[cut + 1])
            : sorted[cut];
        // Adding this level's negation moves the chosen quantile to zero.
        return -level;
    }

    /// <summary>
    /// Equals 1 at x = 0 and 0 for |x| of 1 or more; x = 0.5 gives (1 - 0.5)^2 = 0.25.
    /// </summary>
    private static double Bell(double x)
    {
        double t = 1.0 - SmoothStep(0.0, 1.0, System.Math.Abs(x));
        return t * t;
    }

    // Higher temperature = warmer. Latitude sets the base, noise varies it,
    // and height above zero cools it.
    public double Temperature(Vec3d dir, double height)
    {
        // 30 at the equator, falling to 30 - 58 = -28 at the poles.
        double latitude = LandRise - 58.0 * System.Math.Pow(System.Math.Abs(dir.Y), 1.25);
        double variation = 5.0 * temperature.Fbm(dir * 3.0, 3)
            + 6.0 * temperature.Fbm(dir * 9.0 + new Vec3d(11.3, 5.1, 7.7), 2);
        // Cools 0.0065 per unit of height above zero, so 1000 units is 6.5 colder.
        return latitude + variation - 0.0065 * System.Math.Max(0.0, height);
    }

    public double Landform(Vec3d dir) => Clamp(1.7 * landform.Fbm(dir * 5.0, 3)
            + 0.5 * landform.Fbm(dir * 17.0 + new Vec3d(2.1, 8.3, 4.9), 2), -1.0, 1.0);

    public double Moisture(Vec3d dir) => Clamp(0.5 + 0.6 * moisture.Fbm(dir * 2.3, 4)
            + 0.55 * moisture.Fbm(dir * 8.0 + new Vec3d(3.7, 9.2, 1.4), 3), 0.0, 1.0);

    /// <summary>Terrain height above the base radius. Allocation-free.</summary>
    public double Height(Vec3d direction)
    {
        // Evaluate expects a unit direction.
        Vec3d dir = direction.Normalized();
        System.Span<RegionWeight> regions = stackalloc RegionWeight[8];
        return Evaluate(dir, regions, out _, out _, out _, out _, out _, out _, out _);
    }

    /// <summary>World-space surface point along a direction.</summary>
    public Vec3d SurfacePoint(Vec3d direction)
    {
        Vec3d dir = direction.Normalized();
        // Height normalizes again, which leaves a unit vector unchanged.
        return dir * (Radius + Height(dir));
    }

    /// <summary>Distance from the planet's centre to the surface along a direction.</summary>
    public double SurfaceRadius(Vec3d direction) => Radius + Height(direction);

    /// <summary>Full surface sample at a direction. Allocation-free.</summary>
    public TerrainSample Sample(Vec3d direction)
    {
        Vec3d dir = direction.Normalized();
        System.Span<RegionWeight> regions = stackalloc RegionWeight[8];
        double height = Evaluate(dir, regions, out int regionCount,
            out double continental, out double carve, out int plate, out double uplift,
            out int volcano, out double volcanic);

        TerrainSample sample = new TerrainSample
        {
            Height = height,
            Region = regions[0].Region,
            RegionBiome = regionBiome[regions[0].Region],
            Continental = continental,
            Canyon = carve,
            Plate = plate,
            TectonicUplift = uplift,
            Volcano = volcano,
            Volcanic = volcanic,
            Temperature = Temperature(dir, height),
            Moisture = Moisture(dir),
        };

        // Biome choice: water by depth below sea level, beach within 2.5 above it, otherwise the
        // region biome, replaced by rock for deep canyons, strong uplift or volcanic ground.
        double sea = Parameters.SeaLevel;
        if (height < sea)
        {
            sample.Biome = Catalog.ClassifyWater(sea - height);
        }
        else if (height < sea + 2.5)
        {
            sample.Biome = Catalog.Beach;
        }
        else
        {
            sample.Biome = sample.RegionBiome;
            if (carve >= 3.0 || uplift >= 120.0 || volcanic >= 0.4)
            {
                sample.Biome = Catalog.Rock;
            }
        }

        // Tint, density and tags are the region-weighted biome mix, with rock,
        // lava and snow blended over it (sample.Biome stays a single pick).
        SurfaceMix surface = default;
        // Points lower than this keep an empty mix, which the final blend ignores anyway, since
        // land only counts from sea + 1.5.
        if (height > sea + 0.5)
        {
            for (int i = 0; i < regionCount; i++)
            {
                surface.Add(Catalog[regionBiome[regions[i].Region]], regions[i].Weight);
            }
            if (Parameters.TerrainDetails?.HasClimateBiomes == true)
            {
                // Replaces the region mix entirely; the family replaces the biome unless it is
                // rock or the point lies in the beach band.
                surface = ClimateBiomes.Mix(Catalog, sample.Temperature, sample.Moisture, out int family);
                if (sample.Biome != Catalog.Rock && height >= sea + 2.5)
                    sample.Biome = family;
            }
            // Bare rock in canyons and on strong tectonic uplift, blended over
            // the neighbouring biomes' tint and mix.
            SurfaceMix rock = SurfaceMix.Of(Catalog[Catalog.Rock]);
            // The rock weight is the larger of carve/6 and 0.85 of an uplift ramp; uplift 100
            // gives 0.85 × 0.5 = 0.425.
            surface = SurfaceMix.Lerp(in surface, in rock,
                System.Math.Max(Clamp(carve / 6.0, 0.0, 1.0), 0.85 * SmoothStep(40.0, 160.0, uplift)));
            if (volcanic > 0.0)
            {
                // Lava keeps the rock tag weights but takes a dark tint and no vegetation.
                SurfaceMix lava = SurfaceMix.Of(Catalog[Catalog.Rock]);
                lava.R = 0.27; lava.G = 0.25; lava.B = 0.24;
                lava.Trees = 0; lava.Bushes = 0; lava.Grass = 0;
                surface = SurfaceMix.Lerp(in surface, in lava, SmoothStep(MicroAmplitude, 0.55, volcanic));
            }
            // The edges are reversed, so snow grows as temperature falls from -1 to -9; at -5 it
            // is 0.5.
            double snow = SmoothStep(-1.0, -9.0, sample.Temperature);
            if (snow > 0.0)
            {
                // The snow cap keeps the current vegetation and tags, and only raises snow and
                // whitens the tint.
                SurfaceMix snowCap = surface;
                snowCap.Snow = System.Math.Max(surface.Snow, 0.95);
                snowCap.R = 0.92; snowCap.G = 0.94; snowCap.B = 0.97;
                surface = SurfaceMix.Lerp(in surface, in snowCap, snow);
            }
        }

        double depth = sea - height;
        SurfaceMix coast = SurfaceMix.Of(Catalog[Catalog.CoastalSea]);
        // Coast turns to ocean between depths 8 and 40, and then to deep ocean between 100 and
        // 200.
        SurfaceMix seafloor = SurfaceMix.Lerp(in coast, SurfaceMix.Of(Catalog[Catalog.Ocean]), SmoothStep(8.0, 40.0, depth));
        SurfaceMix deep = SurfaceMix.Of(Catalog[Catalog.DeepOcean]);
        SurfaceMix water = SurfaceMix.Lerp(seafloor, deep, SmoothStep(100.0, 200.0, depth));
        HydrologyMap hydrologyMap = Hydrology;
        if (hydrologyMap != null && height < sea + 0.5)
        {
            TintWater(ref water, hydrologyMap.Query(dir).Class);
        }

        SurfaceMix beach = SurfaceMix.Of(Catalog[Catalog.Beach]);
        // Water fades to beach between sea - 3 and sea + 0.5, and the land mix takes over between
        // sea + 1.5 and sea + 4.
        SurfaceMix shore = SurfaceMix.Lerp(in water, in beach, SmoothStep(sea - 3.0, sea + 0.5, height));
        SurfaceMix final = SurfaceMix.Lerp(shore, surface, SmoothStep(sea + 1.5, sea + 4.0, height));
        // Underwater points can still carry beach vegetation from the shore blend, so it is zeroed
        // here.
        if (height < sea)
        {
            final.Trees = 0;
            final.Bushes = 0;
            final.Grass = 0;
        }
        final.WriteTo(ref sample);
        return sample;
    }

    /// <summary>Shifts the water tint by the kind of water body; open ocean
    /// keeps its tint.</summary>
    private static void TintWater(ref SurfaceMix water, WaterBodyClass waterClass)
    {
        double r, g, b;
        switch (waterClass)
        {
            // Open ocean keeps the depth tint; every other class not listed falls to the default
            // green shift.
            case WaterBodyClass.Ocean:
                return;
            case WaterBodyClass.MarginalSea:
                r = 0.95; g = 1.0; b = 1.06;
                break;
            case WaterBodyClass.InlandSea:
                r = 1.12; g = 1.05; b = 0.92;
                break;
            default:
                r = 1.0; g = 1.22; b = 0.86;
                break;
        }

        // Each channel is scaled and then clamped to [0, 1].
        water.R = Clamp(water.R * r, 0.0, 1.0);
        water.G = Clamp(water.G * g, 0.0, 1.0);
        water.B = Clamp(water.B * b, 0.0, 1.0);
    }

    /// <summary>Core evaluation. Region weights are written into a caller-supplied
    /// stack buffer so nothing allocates.</summary>
    private double Evaluate(Vec3d dir, System.Span<RegionWeight> regions, out int count,
        out double continentalValue, out double carve, out int plate, out double uplift,
        out int volcano, out double volcanic)
    {
        System.Span<PlateEdge> edges = stackalloc PlateEdge[16];
        // The biased field and uplift come from one plate sample, and the edge count is not needed
        // here.
        continentalValue = Continental(dir, edges, out _, out PlateSample siteInfo, out uplift);
        plate = siteInfo.Plate;
        // Land relief ramps in over continental 0 to 0.12.
        double seaMix = SmoothStep(0.0, 0.12, continentalValue);
        // A field of 0.5 gives 15, while -0.5 gives -125.
        double terrain = continentalValue >= 0.0
            ? continentalValue * LandRise
            : continentalValue * OceanDepth;

        // Land relief: gated on the continental field and ramped across the
        // coast so depth stays smooth.
        count = Regions.Query(dir, regions);
        double landRelief = 0.0;
        if (seaMix > 0.0)
        {
            for (int i = 0; i < count; i++)
            {
                int index = regionBiome[regions[i].Region];
                BiomeDefinition biome = Catalog[index];
                // Each region adds its biome's uplift plus amplitude times relief, weighted by its
                // share.
                landRelief += regions[i].Weight * (biome.Uplift + biome.Amplitude * Relief(index, biome, dir));
            }
            landRelief += MicroAmplitude * micro.Fbm(dir * (Radius / 4.0), 3);
            landRelief *= seaMix;
        }
        if (seaMix < 1.0)
        {
            // Sea-floor noise fades out as seaMix reaches 1, overlapping land relief across the
            // coast.
            terrain += (1.0 - seaMix) * SeaFloorAmplitude * seaFloor.Fbm(dir * (Radius / 600.0), 4);
        }

        // ReliefScale scales the biome relief and the micro detail together.
        terrain += Parameters.ReliefScale * landRelief;
        // Uplift fades in over continental -0.08 to 0.1, so boundaries just offshore keep part of
        // it.
        uplift = uplift * SmoothStep(-0.08, 0.1, continentalValue);
        terrain += uplift;

        // Volcano height is added on land and sea alike.
        terrain += Volcanoes.HeightAt(dir, out volcano, out volcanic);

        carve = 0.0;
        if (seaMix > 0.0)
        {
            // Canyons follow the zero-crossing lines of |fbm|; the mask
            // confines them to patches.
            double mask = SmoothStep(0.35, 0.55, canyonMask.Fbm(dir * (Radius / 2500.0), 3));
            if (mask > 0.0)
            {
                double ridge = System.Math.Abs(canyon.Fbm(dir * (Radius / 700.0), 3));
                // 1 on the zero line of the fbm, falling to 0 once |fbm| reaches 0.06.
                double trace = 1.0 - SmoothStep(0.0, 0.06, ridge);
                carve = CanyonDepth * Parameters.ReliefScale * mask * seaMix * trace;
                // Never carve to within 3 units of sea level.
                carve = System.Math.Min(carve, System.Math.Max(0.0, terrain - Parameters.SeaLevel - 3.0));
                terrain -= carve;
            }
        }
        return terrain;
    }

    private double Relief(int biomeIndex, BiomeDefinition biome, Vec3d dir)
    {
        // A zero amplitude skips sampling the noise altogether.
        if (biome.Amplitude == 0.0)
        {
            return 0.0;
        }

        // Wavelength is in world units, so a larger wavelength gives broader features.
        Vec3d point = dir * (Radius / biome.Wavelength);
        SimplexNoise noise = biomeNoise[biomeIndex];
        switch (biome.Relief)
        {
            case ReliefKind.Hills:
                return noise.Billow(point, biome.Octaves);
            case ReliefKind.Ridged:
                return noise.Ridged(point, biome.Octaves);
            case ReliefKind.Dunes:
                return noise.Warped(point, biome.Octaves, 0.8);
            case ReliefKind.Mesa:
                // Maps fbm to about [0, 1], then to three terraces; a field of 0.5 gives 1.5, then
                // 1 + 1 = 2, then 2/3 × 2 - 1 ≈ 0.33.
                double field = 0.5 + 0.5 * noise.Fbm(point, biome.Octaves);
                // Each step rises across its first 0.22 of the fraction and stays flat after that.
                double terraced = System.Math.Floor(field * 3.0)
                    + SmoothStep(0.0, 0.22, field * 3.0 - System.Math.Floor(field * 3.0));
                return Clamp(terraced / 3.0 * 2.0 - 1.0, -1.0, 1.0) + 0.06 * noise.Fbm(point * 8.0, 2);
            default:
                return noise.Fbm(point, biome.Octaves);
        }
    }

    /// <summary>Walks outward from a preferred direction (radius capped by
    /// <paramref name="maxSearchMetres"/>) to a spot above sea level whose
    /// slope toward two tangent neighbours stays within maxSlope.</summary>
    public Vec3d FindLandDirection(Vec3d preferred, double minAboveSea = 3.0, double maxSlope = 0.6,
        double maxSearchMetres = double.PositiveInfinity)
    {
        Vec3d dir = preferred.Normalized();
        if (IsGoodSpawn(dir, minAboveSea, maxSlope))
        {
            return dir;
        }

        // This builds a tangent basis around dir, using the same guard against a parallel axis as
        // elsewhere.
        Vec3d up = System.Math.Abs(dir.Y) < 0.9 ? Vec3d.UnitY : new Vec3d(1.0, 0.0, 0.0);
        Vec3d e1 = Vec3d.Cross(dir, up).Normalized();
        Vec3d e2 = Vec3d.Cross(dir, e1);

        // The step is max(20, 10% of RegionSize) in world units, turned into radians.
        double step = System.Math.Max(20.0, Parameters.RegionSize * 0.1) / Radius;
        // Capped at π, which is the antipode.
        double maxAngle = System.Math.Min(System.Math.PI, maxSearchMetres / Radius);
        for (double angle = step; angle <= maxAngle; angle += step)
        {
            // Spoke count follows the ring circumference in steps, with at least 8.
            int spokes = System.Math.Max(8, (int) (2.0 * System.Math.PI * System.Math.Sin(angle) / step));
            for (int spoke = 0; spoke < spokes; spoke++)
            {
                double phi = 2.0 * System.Math.PI * spoke / spokes;
                Vec3d outward = e1 * System.Math.Cos(phi) + e2 * System.Math.Sin(phi);
                Vec3d candidate = (dir * System.Math.Cos(angle) + outward * System.Math.Sin(angle)).Normalized();
                if (IsGoodSpawn(candidate, minAboveSea, maxSlope))
                {
                    return candidate;
                }
            }
        }

        // With no candidate found, the normalized preferred direction is returned unchanged.
        return dir;
    }

    private bool IsGoodSpawn(Vec3d dir, double minAboveSea, double maxSlope)
    {
        double height = Height(dir);
        if (height < Parameters.SeaLevel + minAboveSea)
        {
            return false;
        }

        // Slopes are rise over a 2-unit run toward the east and north neighbours.
        double step = 2.0;
        Vec3d up = System.Math.Abs(dir.Y) < 0.9 ? Vec3d.UnitY : new Vec3d(1.0, 0.0, 0.0);
        Vec3d east = Vec3d.Cross(dir, up).Normalized();
        Vec3d north = Vec3d.Cross(dir, east);
        // Height normalizes the offset point, so the neighbours lie about 2 units away on the
        // sphere.
        double eastHeight = Height(dir * Radius + east * step);
        double northHeight = Height(dir * Radius + north * step);

        return System.Math.Abs(eastHeight - height) / step <= maxSlope
            && System.Math.Abs(northHeight - height) / step <= maxSlope;
    }

    public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
    public static double Lerp(double a, double b, double t) => a + (b - a) * t;

    public static double SmoothStep(double edge0, double edge1, double x)
    {
        // Edges may be reversed (edge0 > edge1), which gives a falling ramp.
        double t = Clamp((x - edge0) / (edge1 - edge0), 0.0, 1.0);
        return t * t * (3.0 - 2.0 * t);
    }
}
