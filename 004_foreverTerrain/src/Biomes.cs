/*
 * Holds biome definitions and a catalog that turns climate inputs into a biome index. Each
 * BiomeDefinition carries half-open ranges on temperature, moisture, continentalness and landform,
 * plus relief, layer, colour and vegetation parameters; the chainable With methods fill the last
 * two after construction. BiomeCatalog copies a definition list and records the indices of five
 * required special entries by id. It keeps the other non-water entries, in list order, as the land
 * order that ClassifyLand scans. Water is chosen separately by depth tiers, and
 * CreateWithClimateBiomes extends the stock content from CreateDefault with further definitions.
 */
using System;
using System.Collections.Generic;

namespace forever.Terrain;

/// <summary>Data-driven biome entry (design.md Sections 3 and 11).</summary>
public sealed class BiomeDefinition
{
    /// <summary>
    /// Id is the key the catalog's constructor switches on to find the special entries, and the
    /// value IndexOf compares by exact string equality.
    /// </summary>
    public string Id = "", Name = "";
    /// <summary>
    /// Each axis is a half-open interval [Min, Max) tested in Matches; the infinite defaults leave
    /// an axis unconstrained, so a definition that sets no bounds accepts every finite input.
    /// </summary>
    public double MinTemperature = double.NegativeInfinity, MaxTemperature = double.PositiveInfinity;
    public double MinMoisture = double.NegativeInfinity, MaxMoisture = double.PositiveInfinity;
    public double MinContinental = double.NegativeInfinity, MaxContinental = double.PositiveInfinity;
    /// <summary>Valley/plateau position: negative favours low terrain, positive upland.</summary>
    public double MinLandform = double.NegativeInfinity, MaxLandform = double.PositiveInfinity;
    /// <summary>
    /// A water entry whose id is not one of the five special ids is left out of the land order, so
    /// ClassifyLand never returns it.
    /// </summary>
    public bool IsWater;
    /// <summary>
    /// Uplift plus Amplitude is the per-biome sum that MaxLandRelief maximises; Uplift may be
    /// negative, as in the marsh and swamp entries.
    /// </summary>
    public double Uplift;
    /// <summary>
    /// The field default is 0, which Special keeps; the Land helper defaults it to 3 instead.
    /// </summary>
    public double Amplitude;
    public double Wavelength = 200;
    public int Octaves = 5;
    public ReliefKind Relief = ReliefKind.Rolling;
    /// <summary>
    /// Soil, Sand, Stone and Snow stay 0 until WithLayers sets them, while R, G and B start at a
    /// green that both helpers overwrite.
    /// </summary>
    public float Soil, Sand, Stone, Snow;
    public float R = 0.4f, G = 0.6f, B = 0.3f;
    /// <summary>Relative weight of trees.</summary>
    public float TreeDensity;
    /// <summary>Relative weight of understory shrubs and grass carpets.</summary>
    public float BushDensity = 0.3f, GrassDensity = 0.6f;

    /// <summary>
    /// Overwrites all four layer weights and returns the same instance, so it can be chained onto a
    /// freshly built definition. Calling it on a definition already held by a catalog changes that
    /// catalog's entry as well, because the catalog keeps references.
    /// </summary>
    public BiomeDefinition WithLayers(float soil, float sand, float stone, float snow)
    {
        Soil = soil; Sand = sand; Stone = stone; Snow = snow;
        return this;
    }

    /// <summary>
    /// Same chaining pattern as WithLayers; the bush and grass defaults of 0.3 and 0.6 are replaced
    /// along with the tree density.
    /// </summary>
    public BiomeDefinition WithVegetation(float trees, float bushes, float grass)
    {
        TreeDensity = trees; BushDensity = bushes; GrassDensity = grass;
        return this;
    }

    /// <summary>
    /// Lower bounds are inclusive and upper bounds exclusive, so two entries that share a boundary
    /// value never both claim it. For example, a temperature of exactly -16 fails ice (maxT -16)
    /// but passes the minT -16 of frost_hills. A NaN argument makes its comparisons false, so the
    /// entry does not match. Landform defaults to 0 for callers without one.
    /// </summary>
    public bool Matches(double temperature, double moisture, double continental, double landform = 0.0)
        => landform >= MinLandform && landform < MaxLandform
        && temperature >= MinTemperature && temperature < MaxTemperature
        && moisture >= MinMoisture && moisture < MaxMoisture
        && continental >= MinContinental && continental < MaxContinental;
}

/// <summary>
/// Ordered biome definitions with named sea, beach and rock entries.
/// </summary>
public sealed class BiomeCatalog
{
    /// <summary>
    /// Definitions in the order given; positions in this list are the biome indices the catalog
    /// hands out.
    /// </summary>
    private readonly List<BiomeDefinition> biomes;
    /// <summary>
    /// Indices into biomes of the land entries, in definition order; ClassifyLand's first-match
    /// rule depends on this order.
    /// </summary>
    private readonly int[] landOrder;

    /// <summary>
    /// Each special index stays -1 until the constructor finds its id, and the constructor throws
    /// if any is still -1, so a constructed catalog has all five.
    /// </summary>
    public int CoastalSea { get; } = -1;
    public int Ocean { get; } = -1;
    public int DeepOcean { get; } = -1;
    public int Beach { get; } = -1;
    public int Rock { get; } = -1;

    public BiomeCatalog(IEnumerable<BiomeDefinition> definitions)
    {
        // Copies the sequence into a new list, so later changes to the caller's collection do not
        // reach the catalog, though the definition objects are shared.
        biomes = new List<BiomeDefinition>(definitions);
        var land = new List<int>();
        for (int i = 0; i < biomes.Count; i++)
        {
            // If a special id appears twice, the later index overwrites the earlier one; duplicate
            // land ids are all kept in the land order.
            switch (biomes[i].Id)
            {
                case "coastal_sea": CoastalSea = i; break;
                case "ocean": Ocean = i; break;
                case "deep_ocean": DeepOcean = i; break;
                case "beach": Beach = i; break;
                case "rock": Rock = i; break;
                // Beach and rock are not water, but their own cases catch them first, so they
                // never join the land order.
                default: if (!biomes[i].IsWater) land.Add(i); break;
            }
        }
        // Validation runs after the full scan, so special entries may sit anywhere in the list;
        // CreateDefault places them last.
        if (CoastalSea < 0 || Ocean < 0 || DeepOcean < 0 || Beach < 0 || Rock < 0 || land.Count == 0)
            throw new ArgumentException(
                "Catalog requires coastal_sea, ocean, deep_ocean, beach, rock and at least one land biome.");
        landOrder = land.ToArray();
    }

    public int Count => biomes.Count;
    public BiomeDefinition this[int index] => biomes[index];

    /// <summary>
    /// Returns the first index with that id, or -1 when none has it; for a duplicated special id
    /// this differs from the property, which holds the last.
    /// </summary>
    public int IndexOf(string id) => biomes.FindIndex(b => b.Id == id);

    /// <summary>First match wins; the last land definition is the fallback.</summary>
    public int ClassifyLand(double temperature, double moisture, double continental, double landform = 0.0)
    {
        // First pass returns the first land entry whose ranges contain the inputs. With the
        // default catalog, temperature 15, moisture 0.3, continental 0.9 and landform 0.6 fail ice
        // (below -16 only) and then pass mesa (minT 12, maxM 0.4, minF 0.55). Mesa wins even
        // though mountains, later in the order, would also match.
        for (int i = 0; i < landOrder.Length; i++)
            if (biomes[landOrder[i]].Matches(temperature, moisture, continental, landform)) return landOrder[i];
        // Fallback scan from the end, returning the last land entry whose MinLandform is not
        // positive infinity; for entries built by Land that is simply the last land entry. In the
        // default catalog temperate_forest sets no bounds, so this scan runs only when an argument
        // is NaN or positive infinity.
        for (int i = landOrder.Length - 1; i >= 0; i--)
            if (!double.IsPositiveInfinity(biomes[landOrder[i]].MinLandform)) return landOrder[i];
        // Reached only when every land entry has a MinLandform of positive infinity.
        return landOrder[0];
    }

    /// <summary>Depth tiers by distance under sea level: coastal, ocean, deep.</summary>
    public int ClassifyWater(double depthBelowSeaLevel) =>
        depthBelowSeaLevel < 20 ? CoastalSea : depthBelowSeaLevel < 150 ? Ocean : DeepOcean;

    /// <summary>Conservative land-relief ceiling used to bound chunk heightfields.</summary>
    public double MaxLandRelief()
    {
        // Starting from 0 keeps the result non-negative even if every land sum were negative. Only
        // landOrder is scanned, so special entries are excluded. For the default catalog the
        // largest sum is alpine's 45 + 60 = 105, ahead of mountains (90) and mesa (85).
        double max = 0;
        foreach (int l in landOrder)
            max = Math.Max(max, biomes[l].Uplift + biomes[l].Amplitude);
        return max;
    }

    /// <summary>
    /// The prototype content set. Assignment rules and ranges follow
    /// design.md Sections 3.3-3.4 and 11; the range values themselves
    /// (e.g. the polar boundary) are prototype tuning constants.
    /// </summary>
    public static BiomeCatalog CreateDefault() => new BiomeCatalog(new[]
    {
        // First match wins; the last land definition is the fallback.
        Land("ice",               "Eis",                  maxT: -16, uplift: 12, amp: 10, wl: 260, oct: 5, relief: ReliefKind.Hills, r: .92f, g: .95f, b: .98f)
            .WithLayers(soil: 0f, sand: 0f, stone: .1f, snow: .9f).WithVegetation(0f, 0f, 0f),
        Land("mesa",              "Tafelberge",           minT: 12,    maxM: .4, minF: .55, uplift: 25,  amp: 60, wl: 700, oct: 3, relief: ReliefKind.Mesa,     r: .74f, g: .46f, b: .30f)
            .WithLayers(soil: .03f, sand: .3f, stone: .6f, snow: 0f).WithVegetation(.01f, .08f, .1f),
        Land("alpine",            "Hochgebirge",          maxT: 2,     minC: .85, minF: .4,  uplift: 45,  amp: 60, wl: 520, oct: 7, relief: ReliefKind.Ridged,    r: .62f, g: .60f, b: .60f)
            .WithLayers(soil: .05f, sand: 0f, stone: .55f, snow: .4f).WithVegetation(.02f, .05f, .1f),
        Land("mountains",         "Gebirge",              minC: .88, minF: .45, uplift: 40,  amp: 50, wl: 480, oct: 7, relief: ReliefKind.Ridged,    r: .48f, g: .45f, b: .40f)
            .WithLayers(soil: .15f, sand: 0f, stone: .7f, snow: 0f).WithVegetation(.12f, .2f, .2f),
        Land("badlands",          "Badlands",             minT: 12,    maxM: .35, minF: .25, uplift: 6,   amp: 24, wl: 150, oct: 6, relief: ReliefKind.Ridged,    r: .70f, g: .52f, b: .37f)
            .WithLayers(soil: .02f, sand: .3f, stone: .5f, snow: 0f).WithVegetation(0f, .04f, .04f),
        Land("plateau",           "Hochland",             minT: 0,     minF: .55,   uplift: 30,  amp: 28, wl: 900, oct: 4, relief: ReliefKind.Mesa,     r: .50f, g: .56f, b: .34f)
            .WithLayers(soil: .2f, sand: 0f, stone: .15f, snow: 0f).WithVegetation(.15f, .35f, .8f),
        Land("cloud_forest",      "Nebelwald",            minT: 14,    minM: .6,  minF: .25, uplift: 18, amp: 28, wl: 260, oct: 6, relief: ReliefKind.Hills,      r: .12f, g: .38f, b: .24f)
            .WithLayers(soil: .35f, sand: 0f, stone: .05f, snow: 0f).WithVegetation(.9f, .5f, .6f),
        Land("alpine_meadow",     "Almwiesen",            minT: -3,   maxT: 8,   minF: .25, uplift: 22, amp: 26, wl: 300, oct: 6, relief: ReliefKind.Hills, r: .46f, g: .62f, b: .36f)
            .WithLayers(soil: .1f, sand: 0f, stone: .25f, snow: 0f).WithVegetation(.05f, .25f, .9f),
        Land("montane_forest",    "Bergwald",             minT: 5,     minM: .5,  minF: .25, uplift: 14, amp: 30, wl: 280, oct: 6, relief: ReliefKind.Hills,      r: .18f, g: .44f, b: .22f)
            .WithLayers(soil: .3f, sand: 0f, stone: .15f, snow: 0f).WithVegetation(.85f, .4f, .5f),
        Land("hill_grassland",    "Hügeliges Grasland",   minT: 4,     maxM: .5,  minF: .25, uplift: 6, amp: 20, wl: 260, oct: 6, relief: ReliefKind.Hills,      r: .44f, g: .64f, b: .30f)
            .WithLayers(soil: .1f, sand: 0f, stone: .05f, snow: 0f).WithVegetation(.06f, .2f, 1f),
        Land("dry_hills",         "Trockenhügel",         minT: 14,    maxM: .5,  minF: .25, uplift: 6, amp: 18, wl: 220, oct: 6, relief: ReliefKind.Hills,      r: .68f, g: .60f, b: .38f)
            .WithLayers(soil: .1f, sand: .2f, stone: .25f, snow: 0f).WithVegetation(.04f, .25f, .3f),
        Land("salt_flat",         "Salzpfanne",           minT: 14,    maxM: .18, maxF: -.3, uplift: .5, amp: .4, wl: 300, oct: 3, relief: ReliefKind.Rolling,  r: .92f, g: .90f, b: .84f)
            .WithLayers(soil: 0f, sand: .9f, stone: 0f, snow: 0f).WithVegetation(0f, 0f, 0f),
        Land("cold_desert",       "Kältewüste",           minT: -3,    maxT: 14,  maxM: .2,  uplift: 3, amp: 7,  wl: 200, oct: 5, relief: ReliefKind.Dunes,     r: .64f, g: .60f, b: .52f)
            .WithLayers(soil: .05f, sand: .5f, stone: .45f, snow: 0f).WithVegetation(.005f, .06f, .08f),
        Land("bog",               "Hochmoor",             minT: -3,    maxT: 6,     minM: .55, maxF: -.3, amp: 1.2, wl: 120, oct: 4, relief: ReliefKind.Rolling,  r: .40f, g: .36f, b: .30f)
            .WithLayers(soil: .8f, sand: 0f, stone: 0f, snow: 0f).WithVegetation(.05f, .3f, .6f),
        Land("marsh",             "Marsch",               minT: 6,     minM: .55, maxF: -.35, uplift: -.5, amp: .8, wl: 110, oct: 4, relief: ReliefKind.Rolling, r: .36f, g: .50f, b: .26f)
            .WithLayers(soil: .6f, sand: 0f, stone: 0f, snow: 0f).WithVegetation(.15f, .45f, .9f),
        Land("heath",             "Heide",                minT: 3,     maxT: 18,  maxM: .55, minF: -.3, maxF: 0, uplift: 1.5, amp: 5, wl: 180, oct: 5,  relief: ReliefKind.Rolling,  r: .52f, g: .42f, b: .46f)
            .WithLayers(soil: .2f, sand: .25f, stone: .05f, snow: 0f).WithVegetation(.04f, .5f, .6f),
        Land("scrubland",         "Strauchland",          minT: 18,    minM: .22, maxM: .42, uplift: 2, amp: 5, wl: 200, oct: 5, relief: ReliefKind.Rolling, r: .58f, g: .56f, b: .32f)
            .WithLayers(soil: .2f, sand: .25f, stone: .05f, snow: 0f).WithVegetation(.03f, .7f, .4f),
        Land("seasonal_forest",   "Regenzeitwald",        minT: 20,    minM: .4,  maxM: .6, uplift: 3, amp: 8, wl: 220, oct: 6, relief: ReliefKind.Hills, r: .28f, g: .48f, b: .18f)
            .WithLayers(soil: .3f, sand: .05f, stone: 0f, snow: 0f).WithVegetation(.7f, .4f, .6f),
        Land("plains",            "Flachland",            minT: 6,     maxT: 24,  minM: .25, maxM: .6, maxF: -.35, uplift: .5, amp: .9, wl: 400, oct: 4, relief: ReliefKind.Rolling, r: .46f, g: .68f, b: .30f)
            .WithLayers(soil: .05f, sand: 0f, stone: 0f, snow: 0f).WithVegetation(.08f, .2f, 1f),
        Land("highlands",         "Hügelland",            minC: .62,  minF: .1,  uplift: 8,  amp: 25, wl: 320, oct: 6, relief: ReliefKind.Hills,   r: .42f, g: .55f, b: .30f)
            .WithLayers(soil: .25f, sand: 0f, stone: .1f, snow: 0f).WithVegetation(.3f, .35f, .7f),
        Land("frost_hills",       "Frosthügel",           minT: -16,   maxT: -3,    minF: .25, uplift: 10,  amp: 24, wl: 240, oct: 6, relief: ReliefKind.Hills,     r: .58f, g: .58f, b: .54f)
            .WithLayers(soil: .1f, sand: 0f, stone: .4f, snow: .3f).WithVegetation(0f, .05f, .2f),
        Land("tundra",            "Tundra",               maxT: -3,    uplift: 2,   amp: 4,  wl: 160, oct: 5, relief: ReliefKind.Rolling,    r: .60f, g: .62f, b: .52f)
            .WithLayers(soil: .35f, sand: 0f, stone: .05f, snow: .15f).WithVegetation(.03f, .25f, .5f),
        Land("taiga",             "Taiga",                maxT: 4,     uplift: 3,  amp: 8,  wl: 200, oct: 6, relief: ReliefKind.Rolling,    r: .20f, g: .36f, b: .24f)
            .WithLayers(soil: .45f, sand: 0f, stone: 0f, snow: .05f).WithVegetation(.75f, .3f, .4f),
        Land("cold_steppe",       "Kalte Steppe",         maxT: 10,    maxM: .35, uplift: 2,   amp: 5,  wl: 220, oct: 5, relief: ReliefKind.Rolling, r: .62f, g: .62f, b: .40f)
            .WithLayers(soil: .3f, sand: .1f, stone: .02f, snow: 0f).WithVegetation(.03f, .2f, .8f),
        Land("swamp",             "Sumpf",                minT: 5,     minM: .8,  uplift: -1,  amp: 1.5, wl: 90, oct: 4,  relief: ReliefKind.Rolling, r: .26f, g: .34f, b: .20f)
            .WithLayers(soil: .7f, sand: 0f, stone: 0f, snow: 0f).WithVegetation(.35f, .5f, .7f),
        Land("desert",            "Wüste",                minT: 14,    maxM: .22, uplift: 3, amp: 6,  wl: 80,  oct: 5, relief: ReliefKind.Dunes,      r: .86f, g: .76f, b: .50f)
            .WithLayers(soil: .03f, sand: .95f, stone: .02f, snow: 0f).WithVegetation(.005f, .06f, .05f),
        Land("tropical_rainforest","Tropischer Regenwald", minT: 22,   minM: .6,  uplift: 3, amp: 10, wl: 180, oct: 6, relief: ReliefKind.Hills, r: .08f, g: .40f, b: .12f)
            .WithLayers(soil: .35f, sand: 0f, stone: 0f, snow: 0f).WithVegetation(.95f, .6f, .5f),
        Land("savanna",           "Savanne",              minT: 20,    uplift: 2, amp: 4,  wl: 240, oct: 5, relief: ReliefKind.Rolling,    r: .70f, g: .64f, b: .30f)
            .WithLayers(soil: .25f, sand: .15f, stone: 0f, snow: 0f).WithVegetation(.08f, .3f, .9f),
        Land("mediterranean",     "Mediterran",           minT: 14,    maxM: .5, uplift: 4, amp: 12, wl: 260, oct: 6, relief: ReliefKind.Hills, r: .55f, g: .56f, b: .32f)
            .WithLayers(soil: .35f, sand: .05f, stone: .1f, snow: 0f).WithVegetation(.25f, .5f, .5f),
        Land("temperate_grassland","Grasland",            maxM: .45, uplift: 1, amp: 3,  wl: 150, oct: 6, relief: ReliefKind.Rolling, r: .42f, g: .66f, b: .28f)
            .WithLayers(soil: .05f, sand: 0f, stone: 0f, snow: 0f).WithVegetation(.04f, .15f, 1f),
        Land("temperate_rainforest","Gemäßigter Regenwald", minM: .72, uplift: 3, amp: 9, wl: 200, oct: 6, relief: ReliefKind.Hills, r: .14f, g: .42f, b: .20f)
            .WithLayers(soil: .35f, sand: 0f, stone: 0f, snow: 0f).WithVegetation(.9f, .5f, .6f),
        Land("temperate_forest",  "Laubwald",             uplift: 2, amp: 6, wl: 200, oct: 6, relief: ReliefKind.Rolling, r: .24f, g: .50f, b: .20f)
            .WithLayers(soil: .3f, sand: 0f, stone: 0f, snow: 0f).WithVegetation(.7f, .4f, .6f),

        Special("beach",          "Küste",                false, r: .85f, g: .80f, b: .60f)
            .WithLayers(soil: 0f, sand: 1f, stone: 0f, snow: 0f).WithVegetation(0f, .04f, .05f),
        Special("rock",           "Fels",                 false, r: .45f, g: .43f, b: .40f)
            .WithLayers(soil: .05f, sand: 0f, stone: .95f, snow: 0f).WithVegetation(0f, .05f, 0f),
        Special("coastal_sea",    "Küstenmeer",           water: true, r: .55f, g: .62f, b: .52f)
            .WithLayers(soil: .2f, sand: .8f, stone: 0f, snow: 0f).WithVegetation(0f, 0f, 0f),
        Special("ocean",          "Ozean",                water: true, r: .35f, g: .40f, b: .38f)
            .WithLayers(soil: .5f, sand: .5f, stone: 0f, snow: 0f).WithVegetation(0f, 0f, 0f),
        Special("deep_ocean",     "Tiefsee",              water: true, r: .18f, g: .22f, b: .26f)
            .WithLayers(soil: .8f, sand: 0f, stone: .2f, snow: 0f).WithVegetation(0f, 0f, 0f),
    });

    /// <summary>
    /// The default content set followed by the climate biome definitions.
    /// </summary>
    internal static BiomeCatalog CreateWithClimateBiomes(bool temperaturePalette = false)
    {
        // CreateDefault builds fresh definitions on each call, so the copied entries belong to
        // this catalog alone. The default entries keep indices 0 to 36, and appended ones start at
        // 37. The new catalog's constructor sorts them into land or water like any other entry.
        var defs = new List<BiomeDefinition>(CreateDefault().biomes);
        defs.AddRange(ClimateBiomes.Definitions(temperaturePalette));
        return new BiomeCatalog(defs);
    }

    /// <summary>
    /// Builds a land entry. Every range defaults to unbounded, and uplift 0, amplitude 3,
    /// wavelength 200, five octaves and Rolling relief apply when omitted. IsWater stays false, and
    /// layers and vegetation keep the field defaults until the chained With calls set them.
    /// </summary>
    private static BiomeDefinition Land(string id, string name,
        double minT = double.NegativeInfinity, double maxT = double.PositiveInfinity,
        double minM = double.NegativeInfinity, double maxM = double.PositiveInfinity,
        double minC = double.NegativeInfinity, double maxC = double.PositiveInfinity,
        double minF = double.NegativeInfinity, double maxF = double.PositiveInfinity,
        double uplift = 0, double amp = 3, double wl = 200, int oct = 5,
        ReliefKind relief = ReliefKind.Rolling,
        float r = 0.4f, float g = 0.6f, float b = 0.3f) => new()
        {
            Id = id, Name = name, MinTemperature = minT, MaxTemperature = maxT,
            MinMoisture = minM, MaxMoisture = maxM, MinContinental = minC,
            MaxContinental = maxC, MinLandform = minF, MaxLandform = maxF,
            Uplift = uplift, Amplitude = amp,
            Wavelength = wl, Octaves = oct, Relief = relief, R = r, G = g, B = b,
        };

    /// <summary>
    /// Builds a special entry with unbounded ranges and zero uplift and amplitude. The catalog
    /// finds these entries by id and passes only land entries to Matches, so their ranges are never
    /// tested.
    /// </summary>
    private static BiomeDefinition Special(string id, string name,
        bool water, float r, float g, float b) => new()
        {
            Id = id, Name = name, IsWater = water, Amplitude = 0,
            R = r, G = g, B = b,
        };
}
