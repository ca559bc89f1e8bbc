/*
 * Builds a weighted catalog of NPC kinds from JSON and turns it into spawn counts and a seeded
 * spawn order. Load falls back to the lazily parsed built-in catalog when no path is given or when
 * reading or parsing fails. Parse fills missing fields with defaults, clamps numeric ranges and
 * rejects invalid kinds with FormatException. Distribute splits a spawn total over the kinds by
 * weight. SpawnOrder expands those counts into a list and shuffles it with a seeded Random, so the
 * same catalog, total and seed give the same sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using forever.RuntimeSupport;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Population;

/// The set of NPC kinds the authority may spawn and which kind each spawn
/// gets. Bodies are referenced by asset key; movement kind, autonomy label
/// and world-roam allowance determine how far a kind may legitimately go
/// from its home.
public sealed class NpcKindCatalog
{
    /// Loads a catalog; a missing or unreadable file yields the built-in
    /// default.
    public static NpcKindCatalog Load(string? path, Action<string>? warn = null)
    {
        if (string.IsNullOrEmpty(path)) return Default;
        // Every exception is caught here, including a missing file, malformed JSON and the
        // FormatException checks in Parse, so a bad file only produces the optional warning and
        // the shared Default instance.
        try
        {
            return Parse(File.ReadAllText(path));
        }
        catch (Exception exception)
        {
            warn?.Invoke($"NPC kind catalog '{path}' not usable ({exception.Message}); using the built-in default.");
            return Default;
        }
    }

    public static NpcKindCatalog Parse(string json)
    {
        var doc = JObject.Parse(json);
        var catalog = new NpcKindCatalog();
        // A missing or non-array kinds entry leaves the list empty, which the weight check at the
        // end then rejects.
        var kinds = doc["kinds"] as JArray;
        if (kinds != null)
        {
            foreach (var item in kinds.OfType<JObject>())
            {
                // Missing fields get defaults and some numbers are clamped: a scale of 0 becomes
                // 0.1, a negative weight becomes 0 and a flightAltitude of 1 becomes 2. String
                // choices are lowercased before the checks below.
                var kind = new NpcKind
                {
                    Id = (string?)item["id"] ?? "",
                    BodyAsset = (string?)item["bodyAsset"] ?? "",
                    Weight = Math.Max(0, (double?)item["weight"] ?? 0),
                    Brain = (string?)item["brain"] ?? "bt",
                    NameFormat = (string?)item["nameFormat"] ?? "{name}",
                    Scale = Math.Max(0.1f, (float?)item["scale"] ?? 1f),
                    SpeedFactor = Math.Max(0.05f, (float?)item["speedFactor"] ?? 1f),
                    WanderDistance = Math.Max(0f, (float?)item["wanderDistance"] ?? 0f),
                    Movement = ((string?)item["movement"] ?? "walk").ToLowerInvariant(),
                    Habitat = ((string?)item["habitat"] ?? "land").ToLowerInvariant(),
                    SpawnHabitat = ((string?)item["spawnHabitat"] ?? ((string?)item["habitat"] == "aquatic" ? "aquatic" : "land")).ToLowerInvariant(),
                    MinWaterDepth = (double?)item["minWaterDepth"] ?? 0.5,
                    MaxWaterDepth = (double?)item["maxWaterDepth"] ?? double.PositiveInfinity,
                    WaterSurfaceOffset = (double?)item["waterSurfaceOffset"] ?? -0.3,
                    ShoreClearance = (double?)item["shoreClearance"] ?? 0.5,
                    LandClearance = (double?)item["landClearance"] ?? 0.2,
                    AgentRadius = (double?)item["agentRadius"] ?? 0.5,
                    FlightAltitude = Math.Max(2f, (float?)item["flightAltitude"] ?? 60f),
                    Roam = ((string?)item["roam"] ?? "local").ToLowerInvariant(),
                    Visible = (bool?)item["visible"] ?? true,
                    TriggerRadius = Math.Max(1f, (float?)item["triggerRadius"] ?? 20f),
                    TriggerCooldownSeconds = Math.Max(0f, (float?)item["triggerCooldownSeconds"] ?? 300f)
                };
                // The default spawnHabitat expression compares the raw habitat case-sensitively,
                // so "Aquatic" would fall back to land. This re-check on the lowercased habitat
                // makes such a kind spawn in water.
                if (item["spawnHabitat"] == null && kind.Habitat == "aquatic")
                    kind.SpawnHabitat = "aquatic";
                if (kind.Id.Length == 0) throw new FormatException("NPC kind without id.");
                // An empty body asset skips the key check, so only a missing id is fatal among
                // these two.
                if (kind.BodyAsset.Length > 0 && !CharacterBodyAssets.IsValidKey(kind.BodyAsset))
                    throw new FormatException($"NPC kind '{kind.Id}': invalid body asset key.");
                if (kind.Movement != "walk" && kind.Movement != "fly")
                    throw new FormatException($"NPC kind '{kind.Id}': unknown movement '{kind.Movement}'.");
                ValidateHabitat(kind);
                if (kind.Roam != "local" && kind.Roam != "world")
                    throw new FormatException($"NPC kind '{kind.Id}': unknown roam '{kind.Roam}'.");
                // Read after validation and defaults to the id, so a kind with id "zombie" and no
                // entityType gets "zombie".
                kind.EntityType = (string?)item["entityType"] ?? kind.Id;
                if (item["triggerMessages"] is JArray msgs)
                    kind.TriggerMessages.AddRange(
                        msgs.Select(m => (string?)m ?? "").Where(m => m.Length > 0));
                // Event triggers are never listed as visible creatures.
                if (kind.Brain == "trigger") kind.Visible = false;
                catalog.Kinds.Add(kind);
            }
        }
        // All is true on an empty list, so a catalog with no kinds fails here just like one whose
        // weights are all zero. Distribute needs a positive weight sum.
        if (catalog.Kinds.All(k => k.Weight <= 0))
            throw new FormatException("NPC kind catalog has no kind with a weight.");
        return catalog;
    }

    /// <summary>
    /// Habitat and spawn habitat must each be land, aquatic or amphibious, and only amphibious
    /// kinds may spawn in another habitat. Minimum depth must be finite and above zero. Maximum
    /// depth must be at least the minimum and may be positive infinity. The surface offset must be
    /// finite and not above zero, and clearances finite and non-negative. The agent radius must lie
    /// in (0, 32].
    /// </summary>
    static void ValidateHabitat(NpcKind kind)
    {
        if (!HabitatValue(kind.Habitat) || !HabitatValue(kind.SpawnHabitat)
            || (kind.Habitat != "amphibious" && kind.SpawnHabitat != kind.Habitat)
            || !Finite(kind.MinWaterDepth) || kind.MinWaterDepth <= 0
            || Double.IsNaN(kind.MaxWaterDepth) || kind.MaxWaterDepth < kind.MinWaterDepth
            || !Finite(kind.WaterSurfaceOffset) || kind.WaterSurfaceOffset > 0
            || !Finite(kind.ShoreClearance) || kind.ShoreClearance < 0
            || !Finite(kind.LandClearance) || kind.LandClearance < 0)
            throw new FormatException($"NPC kind '{kind.Id}': invalid habitat profile.");
        if (!Finite(kind.AgentRadius) || kind.AgentRadius <= 0 || kind.AgentRadius > 32)
            throw new FormatException($"NPC kind '{kind.Id}': invalid agent radius.");
    }

    static bool HabitatValue(string habitat) =>
        habitat == "land" || habitat == "aquatic" || habitat == "amphibious";

    static bool Finite(double value) => !Double.IsNaN(value) && !Double.IsInfinity(value);

    /// How many of each kind a deterministic spawn of `total` NPCs gets,
    /// proportional to weight (hare largest remainder). The composition is
    /// fully determined by the counts.
    public Dictionary<string, int> Distribute(int total)
    {
        // Every kind starts at zero, so zero-weight kinds still appear in the result. Keys compare
        // case-insensitively, so ids must be unique ignoring case for the dictionary to build.
        var counts = Kinds.ToDictionary(k => k.Id, _ => 0, StringComparer.OrdinalIgnoreCase);
        double sum = Kinds.Sum(k => k.Weight);
        if (total <= 0 || sum <= 0) return counts;
        var remainders = new List<(int added, double remainder, string id)>();
        int assigned = 0;
        for (int i = 0; i < Kinds.Count; i++)
        {
            // Each kind gets the floor of its exact share. The fraction is kept only for positive
            // weights, and the leftover seats go to the largest fractions, with ties going to the
            // lower catalog index held in added.
            double exact = total * Kinds[i].Weight / sum;
            int whole = (int)Math.Floor(exact);
            counts[Kinds[i].Id] = whole;
            assigned += whole;
            if (Kinds[i].Weight > 0) remainders.Add((i, exact - whole, Kinds[i].Id));
        }
        // With the default weights (sum 100) and a total of 7, the floors give wanderer 3 and 0
        // elsewhere, leaving 4 seats. Named and trigger have remainders of 0.84 (named first by
        // index), then zombie 0.7 and wanderer 0.5. The result is wanderer 4, zombie 1, named 1,
        // trigger 1.
        foreach (var (_, _, id) in remainders
                     .OrderByDescending(r => r.remainder)
                     .ThenBy(r => r.added)
                     .Take(total - assigned))
            counts[id]++;
        return counts;
    }

    /// Deterministic interleaved spawn order (Fisher-Yates with a seeded RNG).
    public List<NpcKind> SpawnOrder(int total, int seed)
    {
        // Kinds are appended in catalog order, each repeated by its Distribute count. Math.Max
        // keeps the capacity non-negative when the total is negative.
        var order = new List<NpcKind>(Math.Max(0, total));
        foreach (var kind in Kinds)
            for (int i = 0, n = Distribute(total)[kind.Id]; i < n; i++) order.Add(kind);
        var rng = new Random(seed);
        // Backward Fisher-Yates: position i swaps with a random index from 0 to i inclusive, so
        // the same seed over the same grouped list yields the same permutation.
        for (int i = order.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (order[i], order[j]) = (order[j], order[i]);
        }
        return order;
    }

    public NpcKind? Find(string id) =>
        Kinds.FirstOrDefault(k => string.Equals(k.Id, id, StringComparison.OrdinalIgnoreCase));

    // Default catalog: plain wanderers stay the baseline mass; the zombie,
    // plague doctor and priest use their own bodies; named, giant, dragon and
    // trigger kinds carry the remaining behaviors.
    public const string DefaultJson =
    "{\n  \"kinds\": [\n" +
    "    { \"id\": \"wanderer\", \"entityType\": \"Wanderer\", \"weight\": 50, \"brain\": \"bt\", \"speedFactor\": 0.22, \"wanderDistance\": 250 },\n" +
    "    { \"id\": \"zombie\", \"entityType\": \"Zombie\", \"bodyAsset\": \"polytope_zombie\", \"weight\": 10, \"brain\": \"bt\", \"speedFactor\": 0.16, \"wanderDistance\": 150 },\n" +
    "    { \"id\": \"plague_doctor\", \"entityType\": \"PlagueDoctor\", \"bodyAsset\": \"polytope_plague_doctor\", \"weight\": 5, \"brain\": \"bt\", \"speedFactor\": 0.20, \"wanderDistance\": 200 },\n" +
    "    { \"id\": \"priest\", \"entityType\": \"Priest\", \"bodyAsset\": \"polytope_priest\", \"weight\": 5, \"brain\": \"bt\", \"speedFactor\": 0.20, \"wanderDistance\": 200 },\n" +
    "    { \"id\": \"named\", \"entityType\": \"Named\", \"weight\": 12, \"brain\": \"bt\", \"nameFormat\": \"{name} aus der Ferne\", \"speedFactor\": 0.28, \"wanderDistance\": 400 },\n" +
    "    { \"id\": \"giant\", \"entityType\": \"Giant\", \"weight\": 4, \"brain\": \"bt\", \"nameFormat\": \"{name} der Riese\", \"scale\": 4.5, \"speedFactor\": 0.28, \"wanderDistance\": 350, \"roam\": \"world\" },\n" +
    "    { \"id\": \"dragon\", \"entityType\": \"Dragon\", \"weight\": 2, \"brain\": \"bt\", \"nameFormat\": \"{name} der Drache\", \"scale\": 4.5, \"speedFactor\": 1.0, \"wanderDistance\": 900, \"movement\": \"fly\", \"flightAltitude\": 60, \"roam\": \"world\" },\n" +
    "    { \"id\": \"trigger\", \"entityType\": \"EventTrigger\", \"weight\": 12, \"brain\": \"trigger\", \"triggerRadius\": 20, \"triggerCooldownSeconds\": 600,\n" +
    "      \"triggerMessages\": [\n" +
    "        \"Ein kalter Windhauch streift dich, obwohl sich kein Blatt bewegt.\",\n" +
    "        \"Irgendwo in der Nähe knackt ein Ast. Du bist nicht allein.\",\n" +
    "        \"Du findest alte Fußspuren, viel größer als deine eigenen.\",\n" +
    "        \"Ein fernes Grollen rollt über das Land.\",\n" +
    "        \"Für einen Moment glaubst du, leise Stimmen zu hören.\"\n" +
    "      ] }\n" +
    "  ]\n}";

    /// <summary>
    /// Parsed on first access and cached, so every fallback shares one instance and sees any change
    /// made to its Kinds list.
    /// </summary>
    static NpcKindCatalog? defaultCatalog;
    public static NpcKindCatalog Default => defaultCatalog ??= Parse(DefaultJson);

    /// <summary>
    /// A public mutable list that Distribute, SpawnOrder and Find read live, in insertion order.
    /// </summary>
    public List<NpcKind> Kinds = new();
}
