/*
 * Loads, validates and seeds a versioned species document that holds two drawing catalogs,
 * npcKinds and localMobKinds. LoadOrInitializeAsync looks for the stored document by name, and if
 * none exists it saves the built-in InitialJson and then parses the stored copy. Parse checks the
 * version and builds each catalog through Catalog, which rejects missing or duplicate entries and
 * fills in a default speed for local mobs. It then requires Goat, Sheep and Skeleton to be
 * non-flying "bt" land creatures. VerifiedFishAdditions separately turns a handoff JSON into an
 * aquatic kinds object, and every check it makes throws FormatException on failure.
 */
using forever.Goap.Authority;
using forever.RuntimeSupport;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Population;

/// <summary>Server NPC kind and local creature document model.</summary>
public sealed class NpcSpeciesSettings
{
    /// <summary>The shared mutable document name.</summary>
    public const string DocumentName = "npc-species";

    /// <summary>The current document schema version.</summary>
    public const int CurrentVersion = 1;

    /// <summary>The imported creature kinds document.</summary>
    public const string ImportedCreatureJson =
        "{\n            \"kinds\": [\n                { \"id\": \"m2m_fox\", \"entityType\": \"Fox\", \"bodyAsset\": \"m2m_fox\", \"weight\": 2,\n                  \"brain\": \"bt\", \"habitat\": \"land\", \"speedFactor\": 0.24, \"wanderDistance\": 120, \"shoreClearance\": 2, \"agentRadius\": 2 },\n                { \"id\": \"m2m_spider\", \"entityType\": \"Spider\", \"bodyAsset\": \"m2m_spider\", \"weight\": 2,\n                  \"brain\": \"bt\", \"habitat\": \"land\", \"speedFactor\": 0.15, \"wanderDistance\": 80, \"shoreClearance\": 2, \"agentRadius\": 2 },\n                { \"id\": \"m2m_snake\", \"entityType\": \"Snake\", \"bodyAsset\": \"m2m_snake\", \"weight\": 2,\n                  \"brain\": \"bt\", \"habitat\": \"land\", \"speedFactor\": 0.12, \"wanderDistance\": 80, \"shoreClearance\": 2, \"agentRadius\": 2 },\n                { \"id\": \"m2m_shark\", \"entityType\": \"Shark\", \"bodyAsset\": \"m2m_shark\", \"weight\": 2,\n                  \"brain\": \"bt\", \"habitat\": \"aquatic\", \"spawnHabitat\": \"aquatic\",\n                  \"speedFactor\": 0.35, \"wanderDistance\": 200,\n                  \"minWaterDepth\": 5, \"waterSurfaceOffset\": -2.2, \"shoreClearance\": 4, \"agentRadius\": 4 },\n                { \"id\": \"m2m_horse\", \"entityType\": \"Horse\", \"bodyAsset\": \"m2m_horse\", \"weight\": 2,\n                  \"brain\": \"bt\", \"habitat\": \"land\", \"speedFactor\": 0.30, \"wanderDistance\": 150, \"shoreClearance\": 2, \"agentRadius\": 2 }\n            ]}";

    /// <summary>Gets the complete validated shared species drawing list.</summary>
    public NpcKindCatalog NpcKinds { get; }

    /// <summary>Gets the complete validated shared land-creature drawing list.</summary>
    public NpcKindCatalog LocalMobKinds { get; }

    /// <summary>
    /// The constructor is private, so instances only come out of Parse, after both catalogs have
    /// passed validation.
    /// </summary>
    private NpcSpeciesSettings(NpcKindCatalog npcKinds, NpcKindCatalog localMobKinds)
    {
        NpcKinds = npcKinds;
        LocalMobKinds = localMobKinds;
    }

    /// <summary>Returns the first server-authored species document.</summary>
    public static string InitialJson() => new JObject
    {
        ["version"] = 1,
        ["npcKinds"] = InitialNpcKinds(),
        ["localMobKinds"] = InitialLocalMobKinds(),
    }.ToString(Newtonsoft.Json.Formatting.None);

    /// <summary>
    /// The three default local mobs are the ones Parse requires, and they are land kinds with brain
    /// omitted, so they satisfy its habitat and brain checks as long as NpcKindCatalog defaults the
    /// brain to "bt".
    /// </summary>
    private static JObject InitialLocalMobKinds() =>
        JObject.Parse(
            "{\n                \"kinds\": [\n                    { \"id\": \"Goat\", \"bodyAsset\": \"ursa_goat\", \"weight\": 3, \"habitat\": \"land\", \"speedFactor\": 0.12857143 },\n                    { \"id\": \"Sheep\", \"bodyAsset\": \"ursa_sheep\", \"weight\": 3, \"habitat\": \"land\", \"speedFactor\": 0.12857143 },\n                    { \"id\": \"Skeleton\", \"bodyAsset\": \"polytope_skeleton\", \"weight\": 2, \"habitat\": \"land\", \"speedFactor\": 0.12857143 }\n                ]}");

    /// <summary>
    /// The default npcKinds include a flying kind and a "trigger" brain kind; Parse restricts
    /// flight and brain only for localMobKinds, so these are accepted here.
    /// </summary>
    private static JObject InitialNpcKinds() =>
        JObject.Parse(
            "{\n  \"kinds\": [\n    { \"id\": \"wanderer\", \"entityType\": \"Wanderer\", \"weight\": 50, \"brain\": \"bt\", \"speedFactor\": 0.22, \"wanderDistance\": 250 },\n    { \"id\": \"zombie\", \"entityType\": \"Zombie\", \"bodyAsset\": \"polytope_zombie\", \"weight\": 10, \"brain\": \"bt\", \"speedFactor\": 0.16, \"wanderDistance\": 150 },\n    { \"id\": \"plague_doctor\", \"entityType\": \"PlagueDoctor\", \"bodyAsset\": \"polytope_plague_doctor\", \"weight\": 5, \"brain\": \"bt\", \"speedFactor\": 0.20, \"wanderDistance\": 200 },\n    { \"id\": \"priest\", \"entityType\": \"Priest\", \"bodyAsset\": \"polytope_priest\", \"weight\": 5, \"brain\": \"bt\", \"speedFactor\": 0.20, \"wanderDistance\": 200 },\n    { \"id\": \"named\", \"entityType\": \"Named\", \"weight\": 12, \"brain\": \"bt\", \"nameFormat\": \"{name} aus der Ferne\", \"speedFactor\": 0.28, \"wanderDistance\": 400 },\n    { \"id\": \"giant\", \"entityType\": \"Giant\", \"weight\": 4, \"brain\": \"bt\", \"nameFormat\": \"{name} der Riese\", \"scale\": 4.5, \"speedFactor\": 0.28, \"wanderDistance\": 350, \"roam\": \"world\" },\n    { \"id\": \"dragon\", \"entityType\": \"Dragon\", \"weight\": 2, \"brain\": \"bt\", \"nameFormat\": \"{name} der Drache\", \"scale\": 4.5, \"speedFactor\": 1.0, \"wanderDistance\": 900, \"movement\": \"fly\", \"flightAltitude\": 60, \"roam\": \"world\" },\n    { \"id\": \"trigger\", \"entityType\": \"EventTrigger\", \"weight\": 12, \"brain\": \"trigger\", \"triggerRadius\": 20, \"triggerCooldownSeconds\": 600,\n      \"triggerMessages\": [\n        \"Ein kalter Windhauch streift dich, obwohl sich kein Blatt bewegt.\",\n        \"Irgendwo in der Nähe knackt ein Ast. Du bist nicht allein.\",\n        \"Du findest alte Fußspuren, viel größer als deine eigenen.\",\n        \"Ein fernes Grollen rollt über das Land.\",\n        \"Für einen Moment glaubst du, leise Stimmen zu hören.\"\n      ] }\n  ]\n}");

    /// <summary>Builds the proven fish-only NPC document from a repeatable handoff decision.</summary>
    public static JObject VerifiedFishAdditions(string handoffJson)
    {
        var handoff = JObject.Parse(handoffJson);
        // Only assets flagged animated are kept, so an asset with a matching key but a false or
        // missing "animated" flag is treated as absent.
        var assets = handoff["assets"]!.OfType<JObject>()
            .Where(asset => asset.Value<bool>("animated"))
            .ToArray();
        // These four arrays are parallel and indexed by i, so they must keep the same length and
        // order as entities.
        string[] entities = { "dolphin", "fish1", "fish2", "fish3", "manta_ray", "shark", "whale" };
        double[] waterSurface = { -3, -1, -1, -0.8, -2.8, -4.2, -5.2 };
        double[] minimumHalfDepth = { 5, 2, 2.2, 1.6, 6, 7, 15 };
        double[] shoreClearance = { 6, 3, 2, 1.5, 10, 10, 22 };
        var kinds = new JArray();
        for (int i = 0; i < entities.Length; i++)
        {
            string key = "quaternius_fish_" + entities[i];
            // Single throws InvalidOperationException, not FormatException, when no animated asset
            // or more than one animated asset has this key.
            var asset = assets.Single(item => item.Value<string>("key") == key);
            // A missing field fails the check because a null comparison is false, and
            // gpuErrorPixels must be exactly 0. The ownClipProofs array must hold at least one
            // "Armature|Swim" clip with non-pose data and positive curves, vertices and length; a
            // missing array yields null, which is not true, so it also throws.
            if (asset.Value<string>("bundle") != "characters_b6_fish"
                || asset.Value<string>("runtimePrefab") != "assets/thirdparty/curatedb6/generated/" + key + ".prefab"
                || !Guid.TryParse(asset.Value<string>("assetId"), out _)
                || asset.Value<int?>("gpuErrorPixels") != 0
                || !(asset.Value<int?>("gpuForegroundPixels") > 0)
                || (asset["ownClipProofs"] as JArray)?.OfType<JObject>().Any(clip =>
                    clip.Value<string>("name") == "Armature|Swim"
                    && clip.Value<bool?>("pose") == false
                    && clip.Value<int?>("curves") > 0
                    && clip.Value<int?>("deformedVertices") > 0
                    && clip.Value<double?>("length") > 0) != true)
                throw new FormatException("Verified source-local swimming proof missing for " + key);
            // Missing measurements become NaN, and every comparison with NaN is false, so the
            // geometry check below rejects them.
            double rootDepth = asset.Value<double?>("minimumRootDepthToSubmerge") ?? double.NaN;
            double rootHeightAboveBed = asset.Value<double?>("minimumRootHeightAboveBed") ?? double.NaN;
            double horizontalEnvelope = asset.Value<double?>("horizontalEnvelopeRadius") ?? double.NaN;
            // Worked example for dolphin, with surface -3, half depth 5 and clearance 6: rootDepth
            // must lie in [0, 2.75], rootHeightAboveBed in [0, 1.6] (5 - 3 - 0.4), and
            // horizontalEnvelope in (0, 5.5].
            if (!(rootDepth >= 0 && -waterSurface[i] - rootDepth >= 0.25
                && rootHeightAboveBed >= 0 && minimumHalfDepth[i] + waterSurface[i] - rootHeightAboveBed >= 0.4
                && horizontalEnvelope > 0)
                || !(shoreClearance[i] - horizontalEnvelope >= 0.5))
                throw new FormatException("Fish geometry exceeds reviewed profile margins for " + key);
            // Each of x, y and z must be present and exactly 1; a missing rootScale gives null and
            // throws.
            foreach (string axis in new[] { "x", "y", "z" })
                if (asset["rootScale"]?.Value<double?>(axis) != 1)
                    throw new FormatException("Fish root must preserve proven unit-scale geometry.");
            // Weight and speed are the same for every fish, agentRadius reuses the shore
            // clearance, and minWaterDepth takes the half-depth value.
            kinds.Add(new JObject
            {
                ["id"] = key,
                ["bodyAsset"] = key,
                ["entityType"] = entities[i],
                ["weight"] = 1,
                ["brain"] = "bt",
                ["habitat"] = "aquatic",
                ["spawnHabitat"] = "aquatic",
                ["speedFactor"] = 0.2,
                ["minWaterDepth"] = minimumHalfDepth[i],
                ["waterSurfaceOffset"] = waterSurface[i],
                ["shoreClearance"] = shoreClearance[i],
                ["agentRadius"] = shoreClearance[i],
            });
        }
        // The result has the same {"kinds": [...]} shape that Catalog expects under a catalog
        // name.
        return new JObject { ["kinds"] = kinds };
    }

    /// <summary>Parses and validates a complete species document.</summary>
    public static NpcSpeciesSettings Parse(string json)
    {
        var root = JObject.Parse(json);
        // A missing version reads as null and is rejected the same way as a wrong number.
        if (root.Value<int?>("version") != CurrentVersion)
            throw new FormatException("Unsupported NPC species settings version.");
        var npcs = Catalog(root, "npcKinds");
        var mobCatalog = Catalog(root, "localMobKinds");
        // Brain is compared ordinally, so "BT" fails just as a flying kind does.
        if (mobCatalog.Kinds.Any(kind => kind.Flies || kind.Brain != "bt"))
            throw new FormatException("Local creatures use the existing surface habitat mover, not GOAP towns or unaccepted flight.");
        // Each required id must resolve through Find, and both its Habitat and its SpawnHabitat
        // must be "land".
        foreach (string required in new[] { "Goat", "Sheep", "Skeleton" })
        {
            var kind = mobCatalog.Find(required)
                ?? throw new FormatException("Missing local mob habitat: " + required);
            if (kind.Habitat != "land" || kind.SpawnHabitat != "land")
                throw new FormatException(required + " must remain a land creature.");
        }
        return new NpcSpeciesSettings(npcs, mobCatalog);
    }

    /// <summary>Loads the document or initializes it from built-in defaults.</summary>
    public static async Task<NpcSpeciesSettings> LoadOrInitializeAsync(
        BusinessCentralSettingsStore store,
        IReadOnlyList<SettingDocumentRecord> documents,
        CancellationToken cancellationToken)
    {
        // The name match ignores case, and the first matching record wins.
        var existing = documents.FirstOrDefault(d => string.Equals(
            d.Name, DocumentName, StringComparison.OrdinalIgnoreCase));
        // Stored content is parsed as it is; a parse failure propagates and does not fall back to
        // the defaults.
        if (existing is not null) return Parse(existing.Content);
        string initial = InitialJson();
        // The document is saved together with a hash computed by SettingsSync.Hash over the
        // initial JSON.
        var saved = await store.SaveExactAsync(
            null, "SERVER", "", DocumentName, initial,
            SettingsSync.Hash(initial, 16384),
            "server-initial-profile-v1", cancellationToken).ConfigureAwait(false);
        // The result is parsed from saved.Content rather than from the local string, so it
        // reflects what the store returned.
        return Parse(saved.Content);
    }

    private static NpcKindCatalog Catalog(JObject root, string name)
    {
        // The catalog must be an object whose "kinds" is a non-empty array; otherwise the name is
        // reported as missing.
        if (root[name] is not JObject catalog || catalog["kinds"] is not JArray kinds || kinds.Count == 0)
            throw new FormatException("Missing NPC species catalog: " + name);
        // The deep clone keeps default-filling from changing the caller's root object.
        var copy = (JObject)catalog.DeepClone();
        if (name == "localMobKinds")
        {
            // The cast throws InvalidCastException if a kinds element is not an object, and only
            // kinds that lack speedFactor get the default.
            foreach (JObject kind in (JArray)copy["kinds"]!)
                if (kind["speedFactor"] is null) kind["speedFactor"] = 0.1285714285714286;
        }
        // The catalog is reserialized so that NpcKindCatalog.Parse applies its own field
        // validation to the adjusted copy.
        var parsed = NpcKindCatalog.Parse(copy.ToString(Newtonsoft.Json.Formatting.None));
        // Ids are compared ignoring case, so for example "Goat" and "goat" in one catalog are
        // rejected as a duplicate.
        if (parsed.Kinds.Select(kind => kind.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != parsed.Kinds.Count)
            throw new FormatException("Duplicate NPC species id in " + name);
        return parsed;
    }
}
