/*
 * Tests three things: the NPC kind catalog loaded from JSON files, the species settings document
 * that holds both NPC kinds and local mob kinds, and the migration that plans and checks changes
 * to that stored document. Kind files are written to unique temp paths and deleted in finally
 * blocks. The catalog splits a spawn count among kinds by weight, and a kind file that breaks any
 * rule yields the shared Default with one warning. The migration tests call Plan, then
 * ValidateCurrent, which must refuse a changed ETag or an altered plan; Plan itself rejects
 * conflicting additions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using forever.Goap.Authority;
using forever.Goap.Population;
using forever.RuntimeSupport;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.Goap.Population
{
    public class PopulationTests
    {
        /// <summary>
        /// Weights 50, 0, 10 and 5 sum to 65. ghost weighs zero and uses the trigger brain, bat
        /// flies and has a name format, and carp is aquatic.
        /// </summary>
        const string Kinds = @"{ ""kinds"": [
            { ""id"": ""wanderer"", ""weight"": 50 },
            { ""id"": ""ghost"", ""weight"": 0, ""brain"": ""trigger"" },
            { ""id"": ""bat"", ""weight"": 10, ""movement"": ""Fly"", ""nameFormat"": ""{name} die Fledermaus"" },
            { ""id"": ""carp"", ""weight"": 5, ""habitat"": ""Aquatic"" } ] }";

        /// <summary>
        /// Writes the text to a temp file with a Guid in its name, so parallel tests don't collide,
        /// and returns the path; callers delete it.
        /// </summary>
        static string Temp(string text)
        {
            var path = Path.Combine(Path.GetTempPath(), "npc-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void KindCatalogFromFileSplitsASpawnByWeight()
        {
            var path = Temp(Kinds);
            try
            {
                // The warning callback throws, so any warning fails the test: this file must load
                // cleanly.
                var catalog = NpcKindCatalog.Load(path, _ => throw new Exception("warned"));
                // Spawn order for 10 NPCs with seed 42; the same seed must give the same order
                // again below.
                var order = catalog.SpawnOrder(10, 42);

                // 7.69, 1.54 and 0.77: the floors give 8 seats, the two leftovers go to the largest remainders.
                Assert.Equal(new Dictionary<string, int> { ["wanderer"] = 8, ["ghost"] = 0, ["bat"] = 1, ["carp"] = 1 }, catalog.Distribute(10));
                Assert.Equal(order.Select(k => k.Id), catalog.SpawnOrder(10, 42).Select(k => k.Id));
                // SpawnOrder agrees with Distribute on the count per kind.
                Assert.Equal(8, order.Count(k => k.Id == "wanderer"));
                // Find matches ids case-insensitively, so "BAT" finds bat.
                var bat = catalog.Find("BAT");
                Assert.True(bat.Flies);
                // The name format replaces {name} with the given name.
                Assert.Equal("Flora die Fledermaus", bat.FormatName("Flora"));
                // The habitat comes back lowercased, and SpawnHabitat takes the habitat's value
                // when the file sets none.
                Assert.Equal(("aquatic", "aquatic"), (catalog.Find("carp").Habitat, catalog.Find("carp").SpawnHabitat));
                // ghost, with zero weight and the trigger brain, reports itself as not visible.
                Assert.False(catalog.Find("ghost").Visible);
            }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// Each row breaks one rule: every weight zero, a movement value the loader rejects, a land
        /// spawn habitat on an aquatic kind, or a body asset key with a space and capitals.
        /// </summary>
        [Theory]
        [InlineData(@"{ ""kinds"": [ { ""id"": ""a"", ""weight"": 0 } ] }")]
        [InlineData(@"{ ""kinds"": [ { ""id"": ""a"", ""weight"": 1, ""movement"": ""swim"" } ] }")]
        [InlineData(@"{ ""kinds"": [ { ""id"": ""a"", ""weight"": 1, ""habitat"": ""aquatic"", ""spawnHabitat"": ""land"" } ] }")]
        [InlineData(@"{ ""kinds"": [ { ""id"": ""a"", ""weight"": 1, ""bodyAsset"": ""Bad Key"" } ] }")]
        public void UnusableKindFileFallsBackToTheDefaultWithAWarning(string json)
        {
            var path = Temp(json);
            var warnings = new List<string>();
            try
            {
                Assert.Same(NpcKindCatalog.Default, NpcKindCatalog.Load(path, warnings.Add));
                Assert.Single(warnings);
                // Distribute(100) on Default returns exactly each kind's weight, which holds when
                // the default weights sum to 100.
                Assert.Equal(NpcKindCatalog.Default.Kinds.ToDictionary(k => k.Id, k => (int)k.Weight), NpcKindCatalog.Default.Distribute(100));
            }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// Wraps content in a settings record with server scope, the NPC-Species name, revision 3
        /// and a matching weak ETag.
        /// </summary>
        static SettingDocumentRecord Document(string content) => new()
        {
            Id = Guid.NewGuid().ToString(), Scope = "SERVER", Owner = "", Name = "NPC-Species", Revision = 3, ETag = "W/\"3\"", Content = content
        };

        [Fact]
        public async System.Threading.Tasks.Task StoredSpeciesDocumentIsParsedWithoutWritingDefaults()
        {
            var documents = new[] { Document("{}"), Document(NpcSpeciesSettings.InitialJson()) };
            // Renaming the first document leaves only the second, which holds the initial species
            // JSON, with the NPC-Species name.
            documents[0].Name = "graphics";

            var settings = await NpcSpeciesSettings.LoadOrInitializeAsync(null, documents, CancellationToken.None);

            Assert.Equal("land", settings.LocalMobKinds.Find("skeleton").Habitat);
            Assert.NotNull(settings.NpcKinds.Find("wanderer"));
            // Every local mob kind parsed from the initial JSON uses the bt brain.
            Assert.All(settings.LocalMobKinds.Kinds, k => Assert.Equal("bt", k.Brain));
        }

        /// <summary>
        /// Each row changes one token of the initial JSON: the root version set to 2, fly movement
        /// on the first mob kind, a capitalized mob id, or the npc kind id WANDERER in upper case.
        /// </summary>
        [Theory]
        [InlineData("$", "version", "2")]
        [InlineData("localMobKinds.kinds[0]", "movement", "\"fly\"")]
        [InlineData("localMobKinds.kinds[0]", "id", "\"Ram\"")]
        [InlineData("npcKinds.kinds[1]", "id", "\"WANDERER\"")]
        public void SpeciesDocumentBreakingARuleIsRefused(string kind, string field, string value)
        {
            var document = JObject.Parse(NpcSpeciesSettings.InitialJson());
            // SelectToken finds the object by JSON path, and the field is replaced with the parsed
            // value before Parse is expected to throw.
            document.SelectToken(kind)[field] = JToken.Parse(value);

            Assert.Throws<FormatException>(() => NpcSpeciesSettings.Parse(document.ToString()));
        }

        static readonly string[] Fish = { "dolphin", "fish1", "fish2", "fish3", "manta_ray", "shark", "whale" };

        /// <summary>
        /// Builds handoff JSON with one animated asset per fish, all with the same values. Only the
        /// whale's horizontal envelope radius can be varied, so one argument decides whether the
        /// whole handoff passes.
        /// </summary>
        static string Handoff(double whaleEnvelope = 1) => new JObject
        {
            ["assets"] = new JArray(Fish.Select(fish =>
            {
                var key = "quaternius_fish_" + fish;
                return new JObject
                {
                    ["key"] = key, ["animated"] = true, ["bundle"] = "characters_b6_fish", ["assetId"] = Guid.NewGuid().ToString(),
                    ["runtimePrefab"] = "assets/thirdparty/curatedb6/generated/" + key + ".prefab", ["gpuErrorPixels"] = 0, ["gpuForegroundPixels"] = 40,
                    ["ownClipProofs"] = JArray.Parse(@"[{ ""name"": ""Armature|Swim"", ""pose"": false, ""curves"": 3, ""deformedVertices"": 9, ""length"": 1.5 }]"),
                    ["minimumRootDepthToSubmerge"] = 0, ["minimumRootHeightAboveBed"] = 0,
                    ["horizontalEnvelopeRadius"] = fish == "whale" ? whaleEnvelope : 1, ["rootScale"] = JObject.Parse(@"{ ""x"": 1, ""y"": 1, ""z"": 1 }")
                };
            }))
        }.ToString();

        [Fact]
        public void VerifiedFishAreAppendedByAReviewedMigration()
        {
            var existing = Document(NpcSpeciesSettings.InitialJson());
            // Hash of the current content, later handed to ValidateCurrent along with the ETag.
            var hash = SettingsSync.Hash(existing.Content, 16384);

            // Plan returns a JObject that carries changes, addedIds, beforeContent and
            // afterContent for the fish additions.
            var plan = NpcSpeciesMigration.Plan(existing, NpcSpeciesSettings.VerifiedFishAdditions(Handoff()), "prod", "sha");
            // With the unchanged ETag and hash, ValidateCurrent must not throw.
            NpcSpeciesMigration.ValidateCurrent(plan, existing, "prod", existing.ETag, hash);

            Assert.True(plan.Value<bool>("changes"));
            Assert.Equal(Fish.Select(f => "quaternius_fish_" + f), plan["addedIds"].Values<string>());
            var after = NpcSpeciesSettings.Parse(plan.Value<string>("afterContent"));
            // The added whale gets a 22 agent radius and an aquatic spawn habitat once parsed.
            Assert.Equal((22.0, "aquatic"), (after.NpcKinds.Find("quaternius_fish_whale").AgentRadius, after.NpcKinds.Find("quaternius_fish_whale").SpawnHabitat));
            // Planning again on the migrated content finds nothing to add, so running the
            // migration twice changes nothing.
            var again = NpcSpeciesMigration.Plan(Document(plan.Value<string>("afterContent")), NpcSpeciesSettings.VerifiedFishAdditions(Handoff()), "prod", "sha");
            Assert.False(again.Value<bool>("changes"));
        }

        [Fact]
        public void MigrationRefusesChangedTargetsTamperedPlansAndForeignBodies()
        {
            var existing = Document(NpcSpeciesSettings.InitialJson());
            var hash = SettingsSync.Hash(existing.Content, 16384);
            var plan = NpcSpeciesMigration.Plan(existing, JObject.Parse(@"{ ""kinds"": [ { ""id"": ""owl"", ""weight"": 1, ""movement"": ""fly"" } ] }"), "prod", "sha");

            // A different ETag means the stored document changed after planning, so validation
            // throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => NpcSpeciesMigration.ValidateCurrent(plan, existing, "prod", "W/\"4\"", hash));
            var tampered = (JObject)plan.DeepClone();
            // With afterContent replaced by beforeContent, the plan no longer agrees with itself,
            // which shows up as FormatException.
            tampered["afterContent"] = tampered.Value<string>("beforeContent");
            Assert.Throws<FormatException>(() => NpcSpeciesMigration.ValidateCurrent(tampered, existing, "prod", existing.ETag, hash));
            // An addition with id Zombie and bodyAsset other_body is refused by Plan itself.
            Assert.Throws<InvalidOperationException>(() => NpcSpeciesMigration.Plan(existing,
                JObject.Parse(@"{ ""kinds"": [ { ""id"": ""Zombie"", ""bodyAsset"": ""other_body"", ""weight"": 1 } ] }"), "prod", "sha"));
            // A whale envelope radius of 30 makes VerifiedFishAdditions reject the whole handoff.
            Assert.Throws<FormatException>(() => NpcSpeciesSettings.VerifiedFishAdditions(Handoff(whaleEnvelope: 30)));
        }
    }
}
