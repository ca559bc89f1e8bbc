/*
 * Holds the world's species rules, keyed by exact species name, and converts them to and from JSON
 * with a top-level species array. Parse and LoadOrDefault deserialize that array and pass it to
 * the constructor. The constructor validates each entry's harvest yield, then checks that every
 * fruit and grows-into reference names a loaded species. DefaultJson is used when no config path
 * is given or the file does not exist, and ToJson writes the current rules back in the same shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority
{
    /// <summary>One world species with its harvest and reproduction rules.</summary>
    public sealed class ResourceSpeciesRule
    {
        /// <summary>
        /// Used as the dictionary key in ResourceCatalog and must be non-blank.
        /// </summary>
        public string Species { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string ItemCategory { get; set; } = "";
        public string ItemSubcategory { get; set; } = "";
        public bool Harvestable { get; set; }
        public int Quantity { get; set; }
        public double RespawnHours { get; set; }
        public double SeedIntervalMinutes { get; set; }
        public double GerminationChance { get; set; }
        public double SeedRotMinutes { get; set; }
        public double SeedRadius { get; set; }
        public double MatureHours { get; set; }
        public int MaxPlantedPerCell { get; set; }
        public int MaxWorldCount { get; set; }
        public string FruitSpecies { get; set; } = "";
        public string GrowsInto { get; set; } = "";
        /// <summary>
        /// True when a fruit species is named; in the default config deciduous bears apple.
        /// </summary>
        public bool BearsFruit => !string.IsNullOrEmpty(FruitSpecies);
        /// <summary>
        /// All three of seed interval, germination chance and maturity time must be positive. In
        /// the default config deciduous (20, 0.2, 6) spreads, while apple has a germination chance
        /// but no seed interval or maturity time, so it does not.
        /// </summary>
        public bool Spreads => SeedIntervalMinutes > 0 && GerminationChance > 0 && MatureHours > 0;
    }

    /// <summary>
    /// The rule dictionary is filled only in the constructor and never changed afterwards.
    /// </summary>
    public sealed class ResourceCatalog
    {
        // The shipped config.
        public const string DefaultJson = "{\n  \"species\": [\n    { \"Species\": \"deciduous\",  \"Harvestable\": true, \"ItemName\": \"Wood\",  \"ItemCategory\": \"Material\", \"ItemSubcategory\": \"Wood\",  \"Quantity\": 4,\n      \"SeedIntervalMinutes\": 20, \"GerminationChance\": 0.2, \"SeedRotMinutes\": 10, \"SeedRadius\": 14, \"MatureHours\": 6, \"MaxPlantedPerCell\": 6,\n      \"FruitSpecies\": \"apple\" },\n    { \"Species\": \"autumn\",     \"Harvestable\": true, \"ItemName\": \"Wood\",  \"ItemCategory\": \"Material\", \"ItemSubcategory\": \"Wood\",  \"Quantity\": 4,\n      \"SeedIntervalMinutes\": 20, \"GerminationChance\": 0.2, \"SeedRotMinutes\": 10, \"SeedRadius\": 14, \"MatureHours\": 6, \"MaxPlantedPerCell\": 6,\n      \"FruitSpecies\": \"cherry\" },\n    { \"Species\": \"dry_autumn\", \"Harvestable\": true, \"ItemName\": \"Wood\",  \"ItemCategory\": \"Material\", \"ItemSubcategory\": \"Wood\",  \"Quantity\": 3,\n      \"SeedIntervalMinutes\": 40, \"GerminationChance\": 0.1, \"SeedRotMinutes\": 10, \"SeedRadius\": 12, \"MatureHours\": 8, \"MaxPlantedPerCell\": 4 },\n    { \"Species\": \"winter\",     \"Harvestable\": true, \"ItemName\": \"Wood\",  \"ItemCategory\": \"Material\", \"ItemSubcategory\": \"Wood\",  \"Quantity\": 3,\n      \"SeedIntervalMinutes\": 40, \"GerminationChance\": 0.1, \"SeedRotMinutes\": 15, \"SeedRadius\": 12, \"MatureHours\": 10, \"MaxPlantedPerCell\": 4 },\n    { \"Species\": \"bamboo\",     \"Harvestable\": true, \"ItemName\": \"Bamboo\", \"ItemCategory\": \"Material\", \"ItemSubcategory\": \"Wood\", \"Quantity\": 2,\n      \"SeedIntervalMinutes\": 15, \"GerminationChance\": 0.3, \"SeedRotMinutes\": 5, \"SeedRadius\": 6, \"MatureHours\": 3, \"MaxPlantedPerCell\": 8 },\n    { \"Species\": \"bush\",       \"Harvestable\": true, \"ItemName\": \"PlantFiber\", \"ItemCategory\": \"Material\", \"ItemSubcategory\": \"Fiber\", \"Quantity\": 2,\n      \"SeedIntervalMinutes\": 30, \"GerminationChance\": 0.15, \"SeedRotMinutes\": 10, \"SeedRadius\": 8, \"MatureHours\": 2, \"MaxPlantedPerCell\": 6, \"RespawnHours\": 3 },\n    { \"Species\": \"boulder\",    \"Harvestable\": true, \"ItemName\": \"Stone\", \"ItemCategory\": \"Material\", \"ItemSubcategory\": \"Stone\", \"Quantity\": 6, \"RespawnHours\": 12 },\n    { \"Species\": \"stone\",      \"Harvestable\": true, \"ItemName\": \"Stone\", \"ItemCategory\": \"Material\", \"ItemSubcategory\": \"Stone\", \"Quantity\": 1, \"RespawnHours\": 2 },\n    { \"Species\": \"river_stone\", \"Harvestable\": true, \"ItemName\": \"Stone\", \"ItemCategory\": \"Material\", \"ItemSubcategory\": \"Stone\", \"Quantity\": 1, \"RespawnHours\": 2 },\n    { \"Species\": \"mushroom\",   \"Harvestable\": true, \"ItemName\": \"Mushroom\",  \"ItemCategory\": \"Food\",  \"ItemSubcategory\": \"Mushroom\",  \"Quantity\": 1, \"RespawnHours\": 1 },\n    { \"Species\": \"branch\",     \"Harvestable\": true, \"ItemName\": \"Branch\",   \"ItemCategory\": \"Material\", \"ItemSubcategory\": \"Wood\",  \"Quantity\": 1, \"RespawnHours\": 0.5 },\n    { \"Species\": \"grass\",      \"Harvestable\": false },\n    { \"Species\": \"apple\",      \"Harvestable\": true, \"ItemName\": \"Apple\",   \"ItemCategory\": \"Food\", \"ItemSubcategory\": \"Fruit\", \"Quantity\": 1,\n      \"SeedRotMinutes\": 45, \"GerminationChance\": 0.25, \"GrowsInto\": \"deciduous\", \"MaxPlantedPerCell\": 12, \"MaxWorldCount\": 300 },\n    { \"Species\": \"cherry\",     \"Harvestable\": true, \"ItemName\": \"Cherry\", \"ItemCategory\": \"Food\", \"ItemSubcategory\": \"Fruit\", \"Quantity\": 1,\n      \"SeedRotMinutes\": 30, \"GerminationChance\": 0.25, \"GrowsInto\": \"autumn\", \"MaxPlantedPerCell\": 12, \"MaxWorldCount\": 300 }\n  ]\n}";

        /// <summary>
        /// Ordinal comparison makes lookups case-sensitive, so "Apple" and "apple" are different
        /// species.
        /// </summary>
        private readonly Dictionary<string, ResourceSpeciesRule> rules = new Dictionary<string, ResourceSpeciesRule>(StringComparer.Ordinal);

        public ResourceCatalog(IEnumerable<ResourceSpeciesRule> entries)
        {
            foreach (var entry in entries)
            {
                // Entries are validated in input order; the first invalid one throws, and no
                // catalog is built.
                if (string.IsNullOrWhiteSpace(entry.Species))
                    throw new InvalidDataException("Resource rule without species.");
                // Only harvestable species are checked for a non-blank item name of at most 80
                // characters, a category and subcategory of at most 10, and a positive quantity;
                // grass in the default config is not harvestable and skips these checks.
                if (entry.Harvestable && (string.IsNullOrWhiteSpace(entry.ItemName) ||
                    entry.ItemName.Length > 80 ||
                    entry.ItemCategory.Length > 10 ||
                    entry.ItemSubcategory.Length > 10 || entry.Quantity <= 0))
                    throw new InvalidDataException($"Invalid harvest yield for species {entry.Species}.");
                // A repeated species name replaces the earlier entry without error, so the last
                // occurrence wins.
                rules[entry.Species] = entry;
            }
            // Cross-references are checked only after every entry is stored, so a species may name
            // a fruit listed later, as deciduous names apple in the default config.
            foreach (var rule in rules.Values)
            {
                if (rule.BearsFruit && !rules.ContainsKey(rule.FruitSpecies))
                    throw new InvalidDataException($"Species {rule.Species} drops unknown fruit {rule.FruitSpecies}.");
                if (!string.IsNullOrEmpty(rule.GrowsInto) && !rules.ContainsKey(rule.GrowsInto))
                    throw new InvalidDataException($"Fruit {rule.Species} grows into unknown species {rule.GrowsInto}.");
            }
        }

        public IEnumerable<ResourceSpeciesRule> Rules => rules.Values;
        /// <summary>
        /// A null name is looked up as the empty string, which never matches because blank species
        /// are rejected.
        /// </summary>
        public bool TryGet(string species, out ResourceSpeciesRule rule) => rules.TryGetValue(species ?? "", out rule);

        /// <summary>Parses JSON with a top-level "species" array.</summary>
        public static ResourceCatalog Parse(string json)
        {
            // JObject.Parse throws when the root is not a JSON object; a missing or null species
            // array becomes InvalidDataException.
            var root = JObject.Parse(json);
            var list = root["species"]?.ToObject<List<ResourceSpeciesRule>>()
                ?? throw new InvalidDataException("Missing 'species' array.");
            return new ResourceCatalog(list);
        }

        /// <summary>Loads from <paramref name="path"/>, falling back to <see cref="DefaultJson"/> if absent.</summary>
        public static ResourceCatalog LoadOrDefault(string path) =>
            !string.IsNullOrEmpty(path) && File.Exists(path) ? Parse(File.ReadAllText(path)) : Parse(DefaultJson);

        /// <summary>
        /// Serializes every stored rule, including the computed BearsFruit and Spreads properties;
        /// these have no setters, so Parse ignores them when the output is read back.
        /// </summary>
        public string ToJson()
        {
            var root = new JObject { ["species"] = JArray.FromObject(rules.Values) };
            return root.ToString(Formatting.Indented);
        }
    }
}
