/*
 * Checks the legacy construction JSON files against a fixed shape and throws ArgumentException
 * with a short code at the first mismatch. Validate runs ValidateFile over the worksite file, the
 * blueprint file and, if present, the extension file. The same two case-insensitive sets are
 * passed through every call, so worksite ids and blueprint worksiteKind values must be unique
 * across files, not only within one. Each file is first scanned for repeated names in its raw
 * tokens, then parsed and checked by helpers that accept absent fields but reject unknown names or
 * wrong types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Agents;

internal static class ConstructionLegacySchema
{
    /// <summary>
    /// Both core files must be keys in the dictionary, because the indexer throws
    /// KeyNotFoundException when a key is missing; only the extension file is optional.
    /// </summary>
    internal static void Validate(IReadOnlyDictionary<string, string> files)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var blueprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        ValidateFile(files["worksite_definitions.json"], "worksites", ids, blueprints);
        ValidateFile(files["blueprint_recipes.json"], "blueprints", ids, blueprints);
        // The empty section name lets the extension file hold any of the eight top-level arrays
        // listed in ValidateFile instead of just one.
        if (files.TryGetValue("server_catalog_extensions.json", out var extensionText)) ValidateFile(extensionText, "", ids, blueprints);
    }

    private static void ValidateFile(string text, string expectedSection, HashSet<string> ids, HashSet<string> blueprints)
    {
        // Runs on the raw text first, so a repeated name is reported as
        // construction_legacy_duplicate_field before the parsed object is examined.
        CheckDuplicates(text);
        var expectedNames = expectedSection.Length == 0 ? new[] { "resources", "worksites", "blueprints", "recipes", "jobs", "actions", "strategyGoals", "strategies" } : new[] { expectedSection };
        var document = JObject.Parse(text);
        Allowed(document, expectedNames);
        // The named section must exist and be an array, so a worksite file without a worksites
        // array fails; the extension file has no required section.
        if (expectedSection.Length != 0 && document[expectedSection] is not JArray) throw new ArgumentException("construction_legacy_field_invalid");
        // Sections other than worksites and blueprints, such as recipes or jobs, are only checked
        // to be arrays; their items are not inspected.
        foreach (var property in document.Properties()) if (property.Value is not JArray) throw new ArgumentException("construction_legacy_field_invalid");
        foreach (var worksite in Objects(document["worksites"]))
        {
            Allowed(worksite, "id", "displayName", "placementMode", "placementGroup", "primitiveType", "footprintPrimitiveType", "completedObjectName", "scale", "surfaceOffset", "color", "tags", "isStorageContainer", "acceptedStorageFilters", "childWorksites", "harvestedResourceKey", "fruitSpawner", "harvestableResource", "resourceNodeSpawn", "privateHouseholdStorage", "recipeIds", "variantOf", "tier", "upgradeTo", "housingCapacity");
            Strings(worksite, "id", "displayName", "placementMode", "placementGroup", "primitiveType", "footprintPrimitiveType", "completedObjectName", "harvestedResourceKey", "variantOf", "upgradeTo");
            Booleans(worksite, "isStorageContainer", "privateHouseholdStorage");
            Numbers(worksite, "surfaceOffset", "tier", "housingCapacity");
            StringArray(worksite["tags"]);
            StringArray(worksite["recipeIds"]);
            NestedNumbers(worksite["scale"], "x", "y", "z");
            NestedNumbers(worksite["color"], "r", "g", "b", "a");
            foreach (var filter in Objects(worksite["acceptedStorageFilters"])) Selector(filter);
            foreach (var child in Objects(worksite["childWorksites"]))
            {
                Allowed(child, "worksiteId", "localOffset");
                Strings(child, "worksiteId");
                NestedNumbers(child["localOffset"], "x", "y", "z");
            }
            if (worksite["fruitSpawner"] is JToken fruit)
            {
                var obj = Object(fruit);
                Allowed(obj, "decayChance", "decayCheckIntervalSeconds", "fruitClearance", "fruitLifetimeSeconds", "fruitWorksiteId", "heightOffset", "maxActiveFruits", "maxRadialOffset", "minRadialOffset", "regrowthTreeWorksiteId", "spawnAttempts", "spawnIntervalSeconds");
                Strings(obj, "fruitWorksiteId", "regrowthTreeWorksiteId");
                Numbers(obj, "decayChance", "decayCheckIntervalSeconds", "fruitClearance", "fruitLifetimeSeconds", "heightOffset", "maxActiveFruits", "maxRadialOffset", "minRadialOffset", "spawnAttempts", "spawnIntervalSeconds");
            }
            if (worksite["harvestableResource"] is JToken harvestable)
            {
                var obj = Object(harvestable);
                Allowed(obj, "depleteOnHarvest", "initialResourceYield");
                Booleans(obj, "depleteOnHarvest");
                Numbers(obj, "initialResourceYield");
            }
            if (worksite["resourceNodeSpawn"] is JToken spawn)
            {
                var obj = Object(spawn);
                Allowed(obj, "clearanceMultiplier", "depleteOnHarvest", "enabled", "initialResourceYield", "maxWorldCount", "minimumClearance", "minimumFootprintRadius", "placementAttempts");
                Booleans(obj, "depleteOnHarvest", "enabled");
                Numbers(obj, "clearanceMultiplier", "initialResourceYield", "maxWorldCount", "minimumClearance", "minimumFootprintRadius", "placementAttempts");
            }
            // A missing id reads as null and becomes empty, so it fails the non-empty rule; a
            // non-string id was already rejected by the type checks above.
            string id = worksite.Value<string>("id") ?? "";
            if (id.Length == 0 || !ids.Add(id)) throw new ArgumentException("construction_legacy_id_invalid");
        }
        foreach (var blueprint in Objects(document["blueprints"]))
        {
            Allowed(blueprint, "blueprintLabel", "costs", "secondsPerResourceUnit", "worksiteKind", "requiredToolSelectors");
            Strings(blueprint, "blueprintLabel", "worksiteKind");
            Numbers(blueprint, "secondsPerResourceUnit");
            foreach (var cost in Objects(blueprint["costs"])) Selector(cost);
            foreach (var tool in Objects(blueprint["requiredToolSelectors"])) Selector(tool);
            string support = blueprint.Value<string>("worksiteKind") ?? "";
            // A blueprint without worksiteKind, or with an empty one, passes and is not recorded;
            // two blueprints with the same kind, ignoring case and across files, are rejected.
            if (support.Length != 0 && !blueprints.Add(support)) throw new ArgumentException("construction_legacy_id_invalid");
        }
    }

    /// <summary>
    /// Keeps one name set per open object on a stack, so a name may repeat in sibling or nested
    /// objects but not within one object. Names compare case-sensitively, unlike the id sets, and
    /// arrays push nothing.
    /// </summary>
    private static void CheckDuplicates(string text)
    {
        using var reader = new JsonTextReader(new StringReader(text));
        var stack = new Stack<HashSet<string>>();
        while (reader.Read())
        {
            if (reader.TokenType == JsonToken.StartObject) stack.Push(new HashSet<string>(StringComparer.Ordinal));
            else if (reader.TokenType == JsonToken.EndObject) stack.Pop();
            else if (reader.TokenType == JsonToken.PropertyName && !stack.Peek().Add((string)reader.Value!))
            {
                // A repeated blueprintLabel directly in an element of the top-level blueprints
                // array is tolerated: for blueprints[3].blueprintLabel the text after the first ]
                // is .blueprintLabel and matches, while blueprints[3].costs[0].blueprintLabel
                // leaves .costs[0].blueprintLabel and is rejected.
                string path = reader.Path;
                int index = path.IndexOf(']');
                if (!((string)reader.Value == "blueprintLabel" && path.StartsWith("blueprints[", StringComparison.Ordinal) && index >= 0 && path[(index + 1)..] == ".blueprintLabel")) throw new ArgumentException("construction_legacy_duplicate_field");
            }
        }
    }

    /// <summary>
    /// Shared shape for storage filters, costs and tool selectors; none of the three fields is
    /// required.
    /// </summary>
    private static void Selector(JObject selector)
    {
        Allowed(selector, "resourceKey", "tags", "amount");
        Strings(selector, "resourceKey");
        StringArray(selector["tags"]);
        Numbers(selector, "amount");
    }

    private static JObject Object(JToken token) => token as JObject ?? throw new ArgumentException("construction_legacy_field_invalid");
    /// <summary>
    /// A missing token yields nothing, so absent lists pass; as an iterator it only throws on a bad
    /// item once the caller enumerates that far.
    /// </summary>
    private static IEnumerable<JObject> Objects(JToken? token)
    {
        if (token == null) yield break;
        if (token is not JArray array) throw new ArgumentException("construction_legacy_field_invalid");
        foreach (var item in array) yield return Object(item);
    }
    private static void Allowed(JObject obj, params string[] names) { if (obj.Properties().Any(p => !names.Contains(p.Name, StringComparer.Ordinal))) throw new ArgumentException("construction_legacy_field_invalid"); }
    /// <summary>
    /// A property written as JSON null is a token of type Null rather than a C# null, so it is
    /// rejected here and in the other type checks.
    /// </summary>
    private static void Strings(JObject obj, params string[] names) { foreach (string name in names) { JToken? value = obj[name]; if (value != null && value.Type != JTokenType.String) throw new ArgumentException("construction_legacy_field_invalid"); } }
    private static void Booleans(JObject obj, params string[] names) { foreach (string name in names) { JToken? value = obj[name]; if (value != null && value.Type != JTokenType.Boolean) throw new ArgumentException("construction_legacy_field_invalid"); } }
    private static void Numbers(JObject obj, params string[] names)
    {
        // Float tokens can hold NaN or Infinity, so the type test alone is not enough; no range is
        // enforced, so negative or zero values pass.
        foreach (string name in names) { JToken? value = obj[name]; if (value != null && ((value.Type != JTokenType.Integer && value.Type != JTokenType.Float) || double.IsNaN(value.Value<double>()) || double.IsInfinity(value.Value<double>()))) throw new ArgumentException("construction_legacy_field_invalid"); }
    }
    /// <summary>
    /// For example scale must be an object whose keys are among x, y and z, each numeric if
    /// present; a missing component is allowed.
    /// </summary>
    private static void NestedNumbers(JToken? token, params string[] names) { if (token == null) return; var obj = Object(token); Allowed(obj, names); Numbers(obj, names); }
    /// <summary>
    /// An empty array passes; JSON null in place of the array is rejected.
    /// </summary>
    private static void StringArray(JToken? token) { if (token == null) return; if (token is not JArray array || array.Any(value => value.Type != JTokenType.String)) throw new ArgumentException("construction_legacy_field_invalid"); }
}
