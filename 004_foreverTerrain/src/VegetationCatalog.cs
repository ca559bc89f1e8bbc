/*
 * Holds an ordered table of vegetation species, built either from a fixed default list or from
 * that list extended with validated imported nature assets, and groups generated species indices
 * by layer. CreateDefault passes its entries through WithBuiltInProfiles, which assigns and checks
 * collision profiles before the table is built. CreateWithImportedDetails starts from a fresh
 * default table, validates every imported detail and rejects duplicate keys, then splits a shared
 * weight across each category/climate group before appending. Species are addressed by list
 * position, so the combined count is capped to fit the short that VegetationInstance stores.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace forever.Terrain
{
    // Configurable species table for generated vegetation.
    public sealed class VegetationCatalog
    {
        /// <summary>
        /// Five values, the same count as the layer buckets built in the constructor; readonly
        /// fixes only the array reference, so callers can still overwrite its elements.
        /// </summary>
        public readonly double[] Spacing = { 6.0, 4.0, 8.0, 6.0, 1.6 };
        readonly List<VegetationSpecies> species;
        /// <summary>
        /// One array per layer value 0 to 4, each holding species positions in list order; species
        /// whose Generated flag is false are left out.
        /// </summary>
        readonly int[][] byLayer;

        public const string PolytopeGrassMesh = "PolytopeNature/PT_Grass_02";

        /// <summary>
        /// Copies the entries so later changes to the caller's collection cannot shift indices. A
        /// Layer whose integer value falls outside 0 to 4 makes the bucket lookup throw. In the
        /// default table the Trees bucket receives 0 to 4 (deciduous through bamboo); apple and
        /// cherry set Generated to false, so they stay reachable by index but land in no bucket.
        /// </summary>
        public VegetationCatalog(IEnumerable<VegetationSpecies> entries)
        {
            species = new List<VegetationSpecies>(entries);
            var lists = new List<int>[5];
            for (int i = 0; i < lists.Length; i++) lists[i] = new List<int>();
            for (int i = 0; i < species.Count; i++)
                if (species[i].Generated) lists[(int)species[i].Layer].Add(i);
            // Each caller of SpeciesOf receives this same array instance, not a copy.
            byLayer = Array.ConvertAll(lists, l => l.ToArray());
        }

        public int Count => species.Count;
        /// <summary>
        /// Out-of-range indices throw from the underlying list rather than returning null.
        /// </summary>
        public VegetationSpecies this[int index] => species[index];

        // Indices of the generated species that belong to a layer.
        public int[] SpeciesOf(VegetationLayer layer) => byLayer[(int)layer];

        /// <summary>
        /// Returns -1 when no id matches and the first position when several do; the string
        /// comparison is ordinal and case-sensitive.
        /// </summary>
        public int IndexOf(string id) => species.FindIndex(s => s.Id == id);

        public sealed class ImportedNatureDetail
        {
            public string Key;
            public string Category;
            public string Climate;
            public double CenterX, CenterZ, SizeX, SizeY, SizeZ, GroundMinY;
            public string CollisionProfile;

            /// <summary>
            /// Every failed check throws ArgumentException, so a detail that returns normally has
            /// passed all of them.
            /// </summary>
            public void Validate()
            {
                if (!TerrainDetailsDocument.IsImportedNatureKey(Key))
                    throw new ArgumentException("Expected a verified imported nature key.");
                // Beyond IsImportedNatureKey, the key is narrowed to lowercase ASCII letters,
                // digits and underscore.
                foreach (char c in Key) if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_')
                        throw new ArgumentException("Invalid nature key.");
                // Eight categories are accepted, compared case-sensitively; a null category
                // matches none and is rejected.
                if (Category != "tree" && Category != "palm" && Category != "rock" &&
                    Category != "shrub" && Category != "grass" && Category != "flower" &&
                    Category != "mushroom" && Category != "deadwood")
                    throw new ArgumentException("Designer-only or unknown nature category.");
                if (Climate != "temperate" && Climate != "desert" && Climate != "winter" && Climate != "tropical")
                    throw new ArgumentException("Unknown nature climate.");
                // Non-finite values are rejected first because NaN fails every comparison and
                // would otherwise slip past the bounds checks below.
                foreach (double v in new[] { CenterX, CenterZ, SizeX, SizeY, SizeZ, GroundMinY })
                    if (double.IsNaN(v) || double.IsInfinity(v)) throw new ArgumentException("Non-finite nature geometry.");
                // Sizes must lie in (0, 100] and the centre and ground offsets within ±100; a size
                // of exactly 100 passes.
                if (SizeX <= 0 || SizeY <= 0 || SizeZ <= 0 ||
                    SizeX > 100 || SizeY > 100 || SizeZ > 100 ||
                    Math.Abs(CenterX) > 100 || Math.Abs(CenterZ) > 100 || Math.Abs(GroundMinY) > 100)
                    throw new ArgumentException("Nature geometry is outside the bounded metre contract.");
            }
        }

        // The default catalog extended with validated imported nature details.
        public static VegetationCatalog CreateWithImportedDetails(IEnumerable<ImportedNatureDetail> approvedDetails)
        {
            // A new default table is built on every call, so the built-in species objects are not
            // shared with other catalogs.
            var baseCatalog = CreateDefault();
            var combined = new List<VegetationSpecies>(baseCatalog.species);
            var details = new List<ImportedNatureDetail>(approvedDetails
                ?? throw new ArgumentNullException(nameof(approvedDetails)));
            // Counts are gathered in a first pass because each weight needs its group's full size
            // before any species is built.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            var keys = new HashSet<string>(StringComparer.Ordinal);
            // Seeding with built-in ids means an import reusing a name such as "bush" counts as a
            // duplicate.
            foreach (VegetationSpecies s in combined) keys.Add(s.Id);
            foreach (ImportedNatureDetail d in details)
            {
                // Validation and duplicate checks run before any species is created, so one bad
                // detail aborts the whole import.
                d.Validate();
                if (!keys.Add(d.Key)) throw new ArgumentException("Duplicate imported nature key: " + d.Key);
                string group = d.Category + "/" + d.Climate;
                counts.TryGetValue(group, out int c);
                counts[group] = c + 1;
            }
            foreach (ImportedNatureDetail d in details)
            {
                // tree and palm map to Trees, rock to Rocks, shrub to Bushes and grass to Grass;
                // flower, mushroom and deadwood fall through to Details.
                VegetationLayer layer = d.Category is "tree" or "palm" ? VegetationLayer.Trees
                    : d.Category == "rock" ? VegetationLayer.Rocks
                    : d.Category == "shrub" ? VegetationLayer.Bushes
                    : d.Category == "grass" ? VegetationLayer.Grass : VegetationLayer.Details;
                // The group's total weight of 0.35 is divided among its members: three
                // grass/desert details each get about 0.1167. Imported meshes are never rescaled,
                // since MinScale and MaxScale are both 1, and Trees allow a 30 degree slope while
                // every other layer allows 40.
                VegetationSpecies species = new VegetationSpecies
                {
                    Id = d.Key,
                    Meshes = new[] { d.Key },
                    Layer = layer,
                    Weight = 0.35 / counts[d.Category + "/" + d.Climate],
                    MinScale = 1f, MaxScale = 1f,
                    MaxSlope = layer == VegetationLayer.Trees ? 30 : 40,
                    TintStrength = 0f,
                    Pickable = false
                };
                // Each climate sets only the bounds named here; all other bounds keep whatever
                // VegetationSpecies holds by default. A winter species' SnowAffinity equals its
                // split weight.
                switch (d.Climate)
                {
                    case "temperate": species.MinTemperature = 3; species.MaxTemperature = 26; species.MinMoisture = 0.2; break;
                    case "desert": species.MinTemperature = 16; species.MaxMoisture = 0.3; break;
                    case "winter": species.MaxTemperature = 3; species.SnowAffinity = species.Weight; break;
                    case "tropical": species.MinTemperature = 20; species.MinMoisture = 0.5; break;
                }
                // An explicit CollisionProfile wins; otherwise a profile is derived from the key
                // and category.
                VegetationCollisionProfiles.ApplyImported(species, d, d.CollisionProfile
                    ?? VegetationCollisionProfiles.LegacyAssignment(d.Key, d.Category));
                combined.Add(species);
            }
            // 32767 is short.MaxValue, the largest species index VegetationInstance.Species can
            // hold.
            if (combined.Count > 32767)
                throw new ArgumentException("Vegetation species index exceeds the persisted short address.");
            return new VegetationCatalog(combined);
        }

        /// <summary>
        /// Builds zero-padded names from the inclusive range: Range("Mushroom", 2, 16) gives 15
        /// names, "Mushroom_02" to "Mushroom_16". Numbers of 100 or more print with three digits.
        /// </summary>
        static string[] Range(string prefix, int from, int to)
        {
            var meshes = new string[to - from + 1];
            for (int n = from; n <= to; n++) meshes[n - from] = $"{prefix}_{n:00}";
            return meshes;
        }

        // The built-in default table.
        public static VegetationCatalog CreateDefault() => WithBuiltInProfiles(new[]
        {
            new VegetationSpecies
            {
                Id = "deciduous", Layer = VegetationLayer.Trees, Meshes = Range("SpringTree", 1, 7),
                MinTemperature = 6, MaxTemperature = 27, MinMoisture = 0.25,
                MinScale = 0.75f, MaxScale = 1.3f, MaxSlope = 35,
                ColliderRadius = 0.35f, ColliderHeight = 4f, TintStrength = 0.6f
            },
            new VegetationSpecies
            {
                Id = "autumn", Layer = VegetationLayer.Trees, Meshes = Range("AutumnTree", 1, 6),
                MinTemperature = -1, MaxTemperature = 12, Weight = 0.9,
                MinScale = 0.75f, MaxScale = 1.25f, MaxSlope = 35,
                ColliderRadius = 0.35f, ColliderHeight = 4f, TintStrength = 0.25f
            },
            new VegetationSpecies
            {
                Id = "dry_autumn", Layer = VegetationLayer.Trees, Meshes = Range("AutumnTree", 1, 6),
                MinTemperature = 12, MaxTemperature = 30, MaxMoisture = 0.4, Weight = 0.6,
                MinScale = 0.6f, MaxScale = 1f, MaxSlope = 35,
                ColliderRadius = 0.3f, ColliderHeight = 3.5f, TintStrength = 0.35f
            },
            new VegetationSpecies
            {
                Id = "winter", Layer = VegetationLayer.Trees, Meshes = Range("WinterTree", 1, 6),
                MaxTemperature = 2, SnowAffinity = 3,
                MinScale = 0.7f, MaxScale = 1.2f, MaxSlope = 38,
                ColliderRadius = 0.35f, ColliderHeight = 4f, TintStrength = 0.1f
            },
            new VegetationSpecies
            {
                Id = "bamboo", Layer = VegetationLayer.Trees,
                Meshes = new[] { "Bamboos_01", "Bamboos_02", "Bamboo_01", "Bamboo_02" },
                MinTemperature = 19, MinMoisture = 0.55, Weight = 0.7,
                MinScale = 0.9f, MaxScale = 1.6f, MaxSlope = 30,
                ColliderRadius = 0.45f, ColliderHeight = 3.5f, TintStrength = 0.4f
            },
            new VegetationSpecies
            {
                Id = "bush", Layer = VegetationLayer.Bushes, Meshes = Range("Bush", 1, 4),
                MinTemperature = -6,
                MinScale = 0.6f, MaxScale = 1.3f, MaxSlope = 40, TintStrength = 0.7f
            },
            new VegetationSpecies
            {
                Id = "boulder", Layer = VegetationLayer.Rocks, Meshes = new[] { "Rock_01", "Rock_06" },
                Weight = 0.35, MinScale = 0.8f, MaxScale = 2.0f, MaxSlope = 50,
                ColliderRadius = 0.85f, ColliderHeight = 1.4f, TintStrength = 0.2f
            },
            new VegetationSpecies
            {
                Id = "stone", Layer = VegetationLayer.Rocks,
                Meshes = new[] { "Rock_02", "Rock_04", "Rock_05" },
                MinScale = 0.4f, MaxScale = 1.0f, MaxSlope = 55, TintStrength = 0.2f
            },
            new VegetationSpecies
            {
                Id = "mushroom", Layer = VegetationLayer.Details, Meshes = Range("Mushroom", 2, 16),
                MinTemperature = 2, MaxTemperature = 28, MinMoisture = 0.45,
                MinScale = 0.5f, MaxScale = 1.0f, TintStrength = 0, Pickable = true
            },
            new VegetationSpecies
            {
                Id = "branch", Layer = VegetationLayer.Details,
                Meshes = new[] { "Branch_01", "Branch_02" },
                MinScale = 0.7f, MaxScale = 1.3f, TintStrength = 0, Pickable = true
            },
            new VegetationSpecies
            {
                Id = "grass", Layer = VegetationLayer.Grass, Meshes = new[] { PolytopeGrassMesh },
                MinTemperature = -8, MinScale = 0.6f, MaxScale = 1.3f, TintStrength = 1
            },
            new VegetationSpecies
            {
                Id = "apple", Layer = VegetationLayer.Details, Meshes = new[] { "@fruit" }, Generated = false,
                Pickable = true, MinScale = 0.85f, MaxScale = 1.15f, TintStrength = 0,
                ColorR = 0.82f, ColorG = 0.18f, ColorB = 0.16f, FruitRadius = 0.05f
            },
            new VegetationSpecies
            {
                Id = "cherry", Layer = VegetationLayer.Details, Meshes = new[] { "@fruit" }, Generated = false,
                Pickable = true, MinScale = 0.85f, MaxScale = 1.15f, TintStrength = 0,
                ColorR = 0.62f, ColorG = 0.08f, ColorB = 0.16f, FruitRadius = 0.03f
            },
            new VegetationSpecies
            {
                Id = "river_stone", Layer = VegetationLayer.Rocks,
                Meshes = new[] { "Rock_02", "Rock_04", "Rock_05" }, Aquatic = true,
                MinScale = 0.3f, MaxScale = 0.9f, MaxSlope = 55, TintStrength = 0.1f
            },
            new VegetationSpecies
            {
                Id = "water_weed", Layer = VegetationLayer.Grass, Meshes = new[] { "@grass" },
                Aquatic = true,
                MinScale = 0.7f, MaxScale = 1.5f, TintStrength = 0
            }
        });

        /// <summary>
        /// Mutates the given species in place. Those reporting a collider get the capsule profile
        /// and the rest get "none", and each one is validated before the table is built.
        /// </summary>
        static VegetationCatalog WithBuiltInProfiles(VegetationSpecies[] entries)
        {
            foreach (VegetationSpecies s in entries)
            {
                s.CollisionProfile = s.HasCollider ? "legacy-v1.species-capsule" : "none";
                VegetationCollisionProfiles.Validate(s);
            }
            return new VegetationCatalog(entries);
        }
    }

    // One placed vegetation instance.
    public struct VegetationInstance
    {
        public Vec3d Position;
        public float Yaw;
        public float Scale;
        /// <summary>
        /// Position in VegetationCatalog; the catalog refuses to grow past what this short can
        /// address.
        /// </summary>
        public short Species;
        public byte Variant;
        public float TintR, TintG, TintB;
        public int Index;
        /// <summary>
        /// Index values at or above 1048576 (2^20) count as planted; lower values, including the
        /// default 0, do not.
        /// </summary>
        public bool IsPlanted { get => Index >= 1048576; }
    }
}
