/*
 * Turns a physical temperature and moisture into weights over a 3×4 grid of twelve surface
 * entries, and uses those weights for ground colour, vegetation density and catalog surface
 * blending. Interval finds the span holding each value and a smooth fraction within it. Weight and
 * Mix multiply the two fractions bilinearly, so at most four grid corners carry weight.
 * ConfigureVegetation gives a vegetation catalog ecology tags and climate envelopes, and
 * Suitability turns those tags into ramps over temperature and moisture. CreatureHabitatProfile
 * validates an animal's water and land limits and places it on a sphere from height and
 * water-level samples.
 */
namespace forever.Terrain
{
    using System;
    using System.Collections.Generic;
    using System.IO.Compression;

    /// <summary>
    /// Continuous climate model: three temperature and four water anchors over the 12 ecotone surfaces.
    /// Surface blend, flora and fauna share this one 12-weight definition. Adjacent anchors are exact
    /// complements, so every grid contribution is zero at its neighbouring shared boundary.
    /// </summary>
    public static class ClimateBiomes
    {
        public const string Model = "climate-ecotones-v1";
        public const string TemperaturePalette = "temperature-colors-v1";

        /// <summary>
        /// The order is fixed: entry k sits in temperature row k / 4 (coldest first) and moisture
        /// column k % 4 (driest first). Weight, Mix, Definitions and ValidateSelection all depend
        /// on this layout.
        /// </summary>
        private static readonly string[] ids =
        {
            "polar_semidesert", "cold_grass_steppe", "boreal_tundra_ecotone", "boreal_woodland",
            "temperate_semidesert", "dry_grass_steppe", "forest_steppe_ecotone", "mesic_woodland",
            "hot_semidesert", "desert_savanna_ecotone", "savanna_woodland_ecotone", "humid_tropical_woodland",
        };
        /// <summary>
        /// Row anchors in the units of the temperature argument. Values beyond the outer anchors
        /// still fall in the first or last span.
        /// </summary>
        private static readonly double[] temperatures = { -8.0, 10.0, 28.0 };
        /// <summary>
        /// Column anchors for moisture. With four knots, Interval returns a column of 0, 1 or 2, so
        /// wetness + 1 always stays inside the grid.
        /// </summary>
        private static readonly double[] moistures = { 0.08, 0.32, 0.55, 0.85 };
        /// <summary>
        /// Per-entry densities indexed like ids. TreeDensity blends trees with the model weights,
        /// and Definitions copies all three arrays onto each definition.
        /// </summary>
        private static readonly float[] trees = { .000f, .015f, .080f, .400f, .002f, .030f, .250f, .800f,
                                                  .001f, .040f, .300f, .930f };
        private static readonly float[] bushes = { .020f, .120f, .250f, .300f, .050f, .240f, .400f, .450f,
                                                   .040f, .300f, .480f, .600f };
        private static readonly float[] grasses = { .020f, .320f, .420f, .350f, .050f, .820f, .880f, .600f,
                                                    .030f, .720f, .900f, .650f };

        /// <summary>
        /// Ground RGB per entry, used only when Definitions is asked for the temperature palette.
        /// </summary>
        private static readonly float[,] groundColors =
        {
            {.680f,.660f,.600f}, {.550f,.600f,.500f}, {.380f,.540f,.490f}, {.240f,.430f,.400f},
            {.730f,.630f,.430f}, {.590f,.650f,.350f}, {.360f,.580f,.290f}, {.200f,.440f,.250f},
            {.860f,.660f,.360f}, {.730f,.670f,.300f}, {.470f,.600f,.230f}, {.160f,.390f,.200f},
        };

        /// <summary>
        /// Returns a copy, so callers cannot reorder the shared id array.
        /// </summary>
        public static string[] Selection { get { return (string[])ids.Clone(); } }
        public static int Count { get { return ids.Length; } }

        /// <summary>Requires the exact complete model tuple.</summary>
        public static void ValidateSelection(string[] selection)
        {
            // Requires the exact length and exact ordinal string order. For example, a selection
            // with two ids swapped fails the loop below.
            if (selection == null || selection.Length != ids.Length)
                throw new FormatException("The explicit " + Model + " selection must include its complete climate grid.");
            for (int i = 0; i < ids.Length; i++) if (selection[i] != ids[i])
                throw new FormatException("Unknown, reordered or incomplete biome selection.");
        }

        /// <summary>Renderer definitions for the tuple: landforms interpolate these physical spectra.</summary>
        public static IEnumerable<BiomeDefinition> Definitions(bool temperaturePalette = false)
        {
            // The iterator runs lazily, and each enumeration builds fresh definitions. Every entry
            // has infinite MinLandform and zero Amplitude.
            for (int k = 0; k < ids.Length; k++)
            {
                // k & 3 equals k % 4, the moisture column, so wet is 0, 1/3, 2/3 or 1. For k = 7
                // wet is 1, giving R .19, Soil .35 and Sand 0; k = 4 gives R .74 and Sand .78.
                float wet = (k & 3) / 3f;
                yield return new BiomeDefinition
                {
                    Id = ids[k], Name = ids[k], Amplitude = 0, MinLandform = double.PositiveInfinity,
                    R = temperaturePalette ? groundColors[k,0] : .74f - .55f * wet,
                    G = temperaturePalette ? groundColors[k,1] : .65f - .18f * wet,
                    B = temperaturePalette ? groundColors[k,2] : .38f - .16f * wet,
                    Soil = .10f + .25f * wet, Sand = .78f * (1 - wet) * (1 - wet),
                    Stone = .04f, TreeDensity = trees[k], BushDensity = bushes[k], GrassDensity = grasses[k],
                };
            }
        }

        /// <summary>
        /// Steps forward while value exceeds the next knot, but never past the last span, so index
        /// is at most knots.Length - 2. For moisture 0.4 it stops at index 1 and takes the fraction
        /// from SmoothStep over 0.32..0.55. Any temperature above 10 lands in span 1.
        /// </summary>
        private static void Interval(double value, double[] knots, out int index, out double fraction)
        {
            index = 0;
            while (index < knots.Length - 2 && value > knots[index + 1]) index++;
            fraction = VegetationScatter.SmoothStep(knots[index], knots[index + 1], value);
        }

        /// <summary>Normalised weight of a model entry at finite physical temperature/moisture.</summary>
        public static double Weight(int index, double temperature, double moisture)
        {
            // NaN would make every comparison in Interval false. Both NaN and a bad index are
            // reported as an out-of-range index.
            if (index < 0 || index >= ids.Length || double.IsNaN(temperature) || double.IsNaN(moisture))
                throw new ArgumentOutOfRangeException("index");

            int climate; double climateFraction;
            Interval(temperature, temperatures, out climate, out climateFraction);
            int wetness; double wetFraction;
            Interval(moisture, moistures, out wetness, out wetFraction);

            // The weight is a temperature factor times a moisture factor. Each factor is 1 -
            // fraction at the lower knot, fraction at the upper knot and 0 otherwise. The four
            // corner products sum to 1, because (1-a)(1-b) + (1-a)b + a(1-b) + ab = 1.
            int class_ = index / 4;
            int anchor = index % 4;
            return (class_ == climate ? 1 - climateFraction : class_ == climate + 1 ? climateFraction : 0) *
                (anchor == wetness ? 1 - wetFraction : anchor == wetness + 1 ? wetFraction : 0);
        }

        /// <summary>Resolve the model weights directly into an existing catalog's 12-entry tail.</summary>
        internal static SurfaceMix Mix(BiomeCatalog catalog, double temperature, double moisture, out int dominant)
        {
            SurfaceMix mix = new SurfaceMix();
            // The model's twelve entries must be the last twelve of the catalog in ids order, so
            // catalog index = offset + model index.
            int offset = catalog.Count - Count;
            dominant = offset;
            // Starting below zero makes the first corner dominant even when every weight is zero.
            // Ties keep the earlier corner because the test below is strictly greater.
            double best = -1;
            int climate; double climateFraction;
            Interval(temperature, temperatures, out climate, out climateFraction);
            int wetness; double wetFraction;
            Interval(moisture, moistures, out wetness, out wetFraction);
            // Visits only the four corners around the point, cooler row before warmer and drier
            // column before wetter. It uses the same products as Weight and adds every corner,
            // even one with zero weight.
            for (int class_ = 0; class_ < 2; class_++) for (int anchor = 0; anchor < 2; anchor++)
            {
                int index = (climate + class_) * 4 + wetness + anchor;
                double w = (class_ == 0 ? 1 - climateFraction : climateFraction) *
                    (anchor == 0 ? 1 - wetFraction : wetFraction);
                mix.Add(catalog[offset + index], w);
                if (w > best) { best = w; dominant = offset + index; }
            }
            return mix;
        }

        /// <summary>Climate tree density blended by the model weights.</summary>
        public static double TreeDensity(double temperature, double moisture)
        {
            // Sums Weight over all twelve entries, but only the corners around the point
            // contribute. The result is the bilinear blend of trees at those corners.
            double density = 0;
            for (int i = 0; i < Count; i++) density += Weight(i, temperature, moisture) * trees[i];
            return density;
        }

        /// <summary>
        /// With a forest mask of 1 this is treeDensity. At mask 0 it is a sparse scatter 0.025 ×
        /// (0.2 + d) × min(1, 20d): d = 0.4 gives 0.015 and d = 0.01 gives 0.00105. Masks in
        /// between interpolate linearly.
        /// </summary>
        public static double CanopyProbability(double forestMask, double treeDensity)
        {
            return forestMask * treeDensity +
                (1 - forestMask) * 0.025 * (0.2 + treeDensity) * Math.Min(1, treeDensity * 20);
        }

        /// <summary>Convert authored asset habitats into physical numeric envelopes.</summary>
        internal static void ConfigureVegetation(VegetationCatalog catalog, bool temperaturePalette = false)
        {
            // Aquatic species are left untouched. For the rest, the first matching id test sets
            // Ecology, so an id containing both "cactus" and "palm" becomes arid. An id matching
            // no test keeps its existing Ecology.
            for (int i = 0; i < catalog.Count; i++)
            {
                VegetationSpecies species = catalog[i];
                if (species.Aquatic) continue;
                string id = species.Id;
                if (id.Contains("cactus")) species.Ecology = "arid";
                else if (id.Contains("palm") || id == "bamboo") species.Ecology = "warm_moist";
                else if (id.Contains("pinetree") || id == "winter") species.Ecology = "cool_woodland";
                else if (id.Contains("dead") || id == "branch") species.Ecology = "deadwood";
                else if (id.Contains("birch") || id.Contains("willow") || id == "deciduous" || id == "autumn")
                    species.Ecology = "mesic";
                else if (species.Layer == VegetationLayer.Trees) species.Ecology = "woodland";
                else if (id.Contains("mushroom")) species.Ecology = "damp";
                // Tint is raised only under the temperature palette, only for imported nature
                // assets in the tree, bush or grass layers, and never for deadwood.
                if (temperaturePalette && TerrainDetailsDocument.IsImportedNatureKey(id) &&
                    (species.Layer == VegetationLayer.Trees || species.Layer == VegetationLayer.Bushes ||
                     species.Layer == VegetationLayer.Grass) && species.Ecology != "deadwood")
                    species.TintStrength = 0.45f;
                // Runs after the ecology tags and overrides a pine tree's temperature range and
                // minimum moisture. MaxMoisture is left as it was.
                if (id.Contains("pinetree")) { species.MinTemperature = -12; species.MaxTemperature = 20; species.MinMoisture = .25; }
                // Rocks other than snow or winter variants get unbounded envelopes, so climate
                // never excludes them.
                if (species.Layer == VegetationLayer.Rocks && !id.Contains("snow") && !id.Contains("winter"))
                {
                    species.MinTemperature = double.NegativeInfinity; species.MaxTemperature = double.PositiveInfinity;
                    species.MinMoisture = double.NegativeInfinity; species.MaxMoisture = double.PositiveInfinity;
                }
            }

            // Each mesh list is copied into a new array with one mesh appended, and that array
            // replaces the old one on the species.
            VegetationSpecies bamboo = catalog[catalog.IndexOf("bamboo")];
            List<string> bambooMeshes = new List<string>(bamboo.Meshes); bambooMeshes.Add("Bamboo_03"); bamboo.Meshes = bambooMeshes.ToArray();
            VegetationSpecies mushroom = catalog[catalog.IndexOf("mushroom")];
            List<string> mushroomMeshes = new List<string>(mushroom.Meshes); mushroomMeshes.Add("Mushroom_01"); mushroom.Meshes = mushroomMeshes.ToArray();
        }

        /// <summary>Biological shape inside broad climate plateaux, selected by asset habitat rather than biome ID.</summary>
        public static double Suitability(string ecology, double t, double m)
        {
            // Each case multiplies SmoothStep ramps, using 1 - SmoothStep for upper limits. Arid
            // needs warmth and dryness; mesic rises from -5 to 5 and falls from 26 to 35. Woodland
            // and damp depend on moisture alone, and any other tag, including null, returns 1.
            switch (ecology)
            {
                case "arid": return VegetationScatter.SmoothStep(6, 18, t) *
                    (1 - VegetationScatter.SmoothStep(.22, .45, m));
                case "warm_moist": return VegetationScatter.SmoothStep(12, 23, t) *
                    VegetationScatter.SmoothStep(.30, .60, m);
                case "cool_woodland": return (1 - VegetationScatter.SmoothStep(14, 25, t)) *
                    VegetationScatter.SmoothStep(.22, .55, m);
                case "mesic": return VegetationScatter.SmoothStep(-5, 5, t) *
                    (1 - VegetationScatter.SmoothStep(26, 35, t)) * VegetationScatter.SmoothStep(.25, .55, m);
                case "woodland": return VegetationScatter.SmoothStep(.25, .60, m);
                case "damp": return VegetationScatter.SmoothStep(.45, .75, m);
                default: return 1;
            }
        }
    }

    /// <summary>Authored transferable movement rule for an animal prefab.</summary>
    public sealed class CreatureHabitatProfile
    {
        /// <summary>
        /// Default profile: land movement and land spawning with the constructor's default limits.
        /// </summary>
        public static readonly CreatureHabitatProfile Land = new CreatureHabitatProfile();

        public CreatureHabitatProfile(
            CreatureHabitat habitat = CreatureHabitat.Land,
            CreatureHabitat spawnHabitat = CreatureHabitat.Land,
            double minWaterDepth = 0.5,
            double maxWaterDepth = double.PositiveInfinity,
            double waterSurfaceOffset = -0.3,
            double shoreClearance = 0.5,
            double landClearance = 0.2,
            double agentRadius = 0.5)
        {
            // Rejects undefined enum values and a non-positive minimum depth. It also rejects a
            // maximum below the minimum (infinity is allowed), a surface offset above zero,
            // negative clearances and an agent radius outside (0, 32].
            if (!Enum.IsDefined(typeof(CreatureHabitat), habitat) ||
                !Enum.IsDefined(typeof(CreatureHabitat), spawnHabitat) ||
                minWaterDepth <= 0 || !Finite(minWaterDepth) ||
                double.IsNaN(maxWaterDepth) || maxWaterDepth < minWaterDepth ||
                !Finite(waterSurfaceOffset) || waterSurfaceOffset > 0 ||
                !Finite(shoreClearance) || shoreClearance < 0 ||
                !Finite(landClearance) || landClearance < 0 ||
                !Finite(agentRadius) || agentRadius <= 0 || agentRadius > 32)
                throw new ArgumentOutOfRangeException("habitat", "Invalid creature habitat constraints.");
            // Only an amphibious profile may spawn in a habitat other than its movement habitat.
            if (habitat != CreatureHabitat.Amphibious && spawnHabitat != habitat)
                throw new ArgumentException("Spawn habitat must be supported by the movement habitat.");
            Habitat = habitat;
            SpawnHabitat = spawnHabitat;
            MinWaterDepth = minWaterDepth;
            MaxWaterDepth = maxWaterDepth;
            WaterSurfaceOffset = waterSurfaceOffset;
            ShoreClearance = shoreClearance;
            LandClearance = landClearance;
            AgentRadius = agentRadius;
        }

        public CreatureHabitat Habitat { get; }
        public CreatureHabitat SpawnHabitat { get; }
        public double MinWaterDepth { get; }
        public double MaxWaterDepth { get; }
        public double WaterSurfaceOffset { get; }
        public double ShoreClearance { get; }
        public double LandClearance { get; }
        public double AgentRadius { get; }

        /// <summary>Place a creature by its habitat mode on dry ground or in standing water,
        /// requiring a ring of probes at the shore clearance to fit the same mode.</summary>
        public bool TryResolve(PlanetTerrain terrain, Vec3d direction, bool spawning, out Vec3d position)
        {
            return TryResolveCore(terrain, terrain.Radius, null, null, direction, spawning, out position);
        }

        /// <summary>Hydrology-only variant for records without a rendered terrain object.</summary>
        public bool TryResolve(double radius, Func<Vec3d, double> height, Func<Vec3d, double> waterLevel,
            Vec3d direction, bool spawning, out Vec3d position)
        {
            return TryResolveCore(null, radius, height, waterLevel, direction, spawning, out position);
        }

        private bool TryResolveCore(PlanetTerrain terrain, double radius, Func<Vec3d, double> height,
            Func<Vec3d, double> waterLevel, Vec3d direction, bool spawning, out Vec3d position)
        {
            position = default(Vec3d);
            // Rejects non-finite radii and directions shorter than 0.5, so a zero vector is never
            // normalised.
            if (!Finite(radius) || radius <= 0 || !Finite(direction.Length) || direction.Length < 0.5) return false;
            Vec3d unit = direction.Normalized();
            // Spawning checks SpawnHabitat; ordinary movement checks Habitat.
            CreatureHabitat mode = spawning ? SpawnHabitat : Habitat;
            double altitude;
            // Samples come from the rendered terrain when one is given. Otherwise both delegates
            // are called, so they must be non-null.
            if (!ResolveHeight(mode, terrain != null ? terrain.Height(unit) : height(unit),
                terrain != null ? StandingWater.WaterLevelAt(terrain, unit) : waterLevel(unit), out altitude)) return false;
            if (ShoreClearance > 0)
            {
                // Choosing a reference axis away from unit keeps the cross product from collapsing
                // near the Y poles. East and north then span the tangent plane.
                Vec3d reference = Math.Abs(unit.Y) < 0.9 ? Vec3d.UnitY : new Vec3d(1, 0, 0);
                Vec3d east = Vec3d.Cross(unit, reference).Normalized();
                Vec3d north = Vec3d.Cross(unit, east).Normalized();
                const int samples = 8;
                for (int i = 0; i < samples; i++)
                {
                    // Eight probes at 45° steps, each offset by ShoreClearance / radius on the
                    // unit sphere, which is about ShoreClearance metres on the surface. One probe
                    // failing the same mode rejects the spot, and the probe altitudes are
                    // discarded.
                    double angle = i * Math.PI * 0.25;
                    Vec3d probe = (unit + (east * Math.Cos(angle) + north * Math.Sin(angle)) *
                        (ShoreClearance / radius)).Normalized();
                    double probeAltitude;
                    if (!ResolveHeight(mode, terrain != null ? terrain.Height(probe) : height(probe),
                        terrain != null ? StandingWater.WaterLevelAt(terrain, probe) : waterLevel(probe),
                        out probeAltitude)) return false;
                }
            }
            // The final position uses the centre's altitude added to the sphere radius.
            position = unit * (radius + altitude);
            return true;
        }

        public bool ResolveHeight(CreatureHabitat mode, double bed, double water, out double altitude)
        {
            // Altitude is set before any check, so callers see bed + 0.02 even on failure.
            altitude = bed + 0.02;
            if (!Finite(bed) || !Finite(water)) return false;
            double depth = water - bed;
            // Land needs the bed at least LandClearance above the water. With the default 0.2, bed
            // 10 and water 9.7 give depth -0.3 and pass, while water 9.9 fails.
            if (mode == CreatureHabitat.Land) return depth <= -LandClearance;
            // Shallow spots always pass for amphibious creatures. When a spot is partly flooded,
            // the creature is raised to water + WaterSurfaceOffset if that is above the bed.
            if (mode == CreatureHabitat.Amphibious && depth < MinWaterDepth)
            {
                if (depth > 0) altitude = Math.Max(altitude, water + WaterSurfaceOffset);
                return true;
            }
            // Deeper amphibious spots and all remaining modes need depth within [MinWaterDepth,
            // MaxWaterDepth] and a result at or below the surface. With defaults, bed 0 and water
            // 2 give altitude max(0.02, 1.7) = 1.7.
            if (depth < MinWaterDepth || depth > MaxWaterDepth) return false;
            altitude = Math.Max(bed + 0.02, water + WaterSurfaceOffset);
            return altitude <= water;
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
