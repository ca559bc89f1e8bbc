/*
 * Tests the shipped agent catalog found in the default directory. It covers validation of the
 * catalog files together with the construction module source and a harvest table, and refusal of
 * broken references. It also covers bundling into a hashed, versioned definition, pinned hashes
 * for the compiled module catalogs, selector and modifier matching, and inventory craft planning.
 * Files() reads every required and optional catalog file that exists into a name-to-text map. Each
 * test can then edit its own copy in memory before validating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using forever.Goap.Agents;
using Newtonsoft.Json.Linq;
using Program.Tests.Goap.Agents;
using Xunit;

namespace Program.Tests.Goap.Catalog
{
    public class CatalogTests
    {
        /// <summary>
        /// The directory is resolved once when the class is first used and is shared by every test.
        /// </summary>
        static readonly string Dir = AgentCatalog.FindDefaultDirectory();
        /// <summary>
        /// Optional files that are absent are skipped, so the map holds only files that exist.
        /// </summary>
        static Dictionary<string, string> Files() => AgentCatalog.Files.Concat(AgentCatalog.OptionalFiles)
            .Where(f => File.Exists(Path.Combine(Dir, f))).ToDictionary(f => f, f => File.ReadAllText(Path.Combine(Dir, f)));
        static string Modules() => File.ReadAllText(Path.Combine(Dir, ConstructionModuleCatalog.SourceFile));
        // The world's harvest rules as the player shell meets them: only wood needs a tool.
        static readonly HarvestSource[] Harvest =
        {
            new() { Species = "river_stone", Item = "Stone" }, new() { Species = "bush", Item = "PlantFiber" },
            new() { Species = "branch", Item = "Branch" }, new() { Species = "oak", Item = "Wood", Tools = new[] { "PrimitiveStoneAxe" } },
        };

        [Fact]
        public void ShippedCatalogLoadsAndValidates()
        {
            // ValidateFiles reports problems as coded errors instead of throwing. Those errors
            // become the failure message if validation fails.
            var report = AgentCatalogValidator.ValidateFiles(Files(), Modules(), Harvest);
            Assert.True(report.Valid, string.Join("\n", report.Errors));
            Assert.True(report.S0.Reached);
            Assert.Equal(9, report.ConstructionModules);
            var catalog = report.Catalog;
            Assert.Equal("TownCenter", catalog.CapitalKindAt(0).WorksiteId);
            Assert.Contains("saw_boards", catalog.Blueprints["Sawmill"].Workshop.Recipes.Select(r => r.RecipeId));
            Assert.True(catalog.Economy.Enabled);
        }

        [Fact]
        public void BrokenCatalogIsRefusedWithReason()
        {
            var files = Files();
            var recipes = JObject.Parse(files["production_recipes.json"]);
            // Pointing saw_boards at an undefined worker job yields reference_unknown. The null
            // module source shows that validation of the other files still runs without it.
            recipes["recipes"].First(r => (string)r["id"] == "saw_boards")["workerJobId"] = "carpenter";
            files["production_recipes.json"] = recipes.ToString();
            var report = AgentCatalogValidator.ValidateFiles(files, null, Harvest);
            Assert.False(report.Valid);
            Assert.Contains(report.Errors, e => e.Code == "reference_unknown" && e.Message == "worker job 'carpenter' is not defined");

            var goals = JObject.Parse(files["settlement_strategy_goal_definitions.json"]);
            ((JArray)goals["strategyGoals"][0]["actionIds"]).Add("found_moon_base");
            files["settlement_strategy_goal_definitions.json"] = goals.ToString();
            Assert.Contains("found_moon_base", Assert.Throws<InvalidDataException>(() => AgentCatalog.Parse(files)).Message);
        }

        [Fact]
        public void VersionedDefinitionBundlesAndHashes()
        {
            var definition = VersionedGoapDefinition.LoadDirectoryWithConstructionStability(Dir);
            Assert.Equal(3, definition.SchemaVersion);
            // Hash is the lower-case hex SHA-256 of Bytes. Parsing those bytes again reproduces
            // the same hash and policy.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(definition.Bytes)).ToLowerInvariant(), definition.Hash);
            var stored = VersionedGoapDefinition.Parse(definition.Bytes);
            Assert.Equal(definition.Hash, stored.Hash);
            Assert.Equal(0.55, stored.Policy.HungryThreshold);
            Assert.True(stored.StabilityProfiles.TryContact("stone", "wood", out _));
            Assert.True(stored.CreateCatalog().Blueprints.ContainsKey("construction.module.foundation.v1"));
            // A stability file in the directory needs the opt-in.
            Assert.Equal("structural_profile_opt_in_required", Assert.Throws<InvalidOperationException>(() => VersionedGoapDefinition.LoadDirectory(Dir)).Message);
        }

        [Fact]
        public void CompiledFixedCatalogsHashToPinnedValues()
        {
            // Each compiled catalog source must hash to its pinned constant, so any change to
            // either JSON source fails here.
            Assert.Equal(ConstructionModuleCatalog.FixedV3Hash, ConstructionModuleCatalog.FromSource(ConstructionModuleCatalog.ProjectOwnedJson()).Hash);
            Assert.Equal(ConstructionModuleCatalog.FixedV2Hash, ConstructionModuleCatalog.FromSource(ConstructionModuleCatalog.LegacyV2Json()).Hash);
        }

        [Fact]
        public void SelectorsAndModifiersMatch()
        {
            var catalog = AgentCatalog.LoadDirectory(Dir);
            // Key matching ignores case, and an alternative key also matches. The tag pair matches
            // Boards but not Branch.
            Assert.True(catalog.Matches(new ResourceSelector { Key = "wood" }, "Wood"));
            Assert.True(catalog.Matches(new ResourceSelector { Key = "PrimitiveStoneHammer", AlternativeKeys = new[] { "SmithHammer" } }, "SmithHammer"));
            Assert.False(catalog.Matches(new ResourceSelector { Key = "Wood" }, "Boards"));
            Assert.True(catalog.Matches(new ResourceSelector { Tags = new[] { "wood", "building_material" } }, "Boards"));
            Assert.False(catalog.Matches(new ResourceSelector { Tags = new[] { "wood", "building_material" } }, "Branch"));

            var saws = catalog.Modifiers["sharp_saws"];
            Assert.True(saws.AppliesTo(catalog.Worksites["Sawmill"]));
            Assert.False(saws.AppliesTo(catalog.Worksites["House"]));
            Assert.True(new ModifierDef { Tags = { "HOUSING" } }.AppliesTo(catalog.Worksites["House"]));
            // The sharp_saws modifier gives the sawmill a duration factor of 0.8, compared to nine
            // decimal places.
            Assert.Equal(0.8, catalog.Effect(catalog.Worksites["Sawmill"], new[] { "sharp_saws" }).DurationFactor, 9);
        }

        [Fact]
        public void InventoryCraftPlansByRecipeOrOutput()
        {
            var world = new AgentWorld(AgentSim.Catalog, new TestPlanet());
            // Asking for 3 Boards by output name picks the hand recipe. Trace: 3 boards take 6
            // Wood (2 each) and 18 s (6 each), and the stone axe is required.
            Assert.True(world.PlanPlayerInventoryCraft("ada", "Boards", 3, out var plan, out _));
            Assert.Equal("boards_with_axe_by_hand", plan.RecipeId);
            Assert.Equal(6, plan.Give["Wood"]);
            Assert.Equal(3, plan.Take["Boards"]);
            Assert.Equal(new[] { "PrimitiveStoneAxe" }, plan.Tools);
            Assert.True(plan.Inventory);
            Assert.Equal(18, plan.Seconds);

            // saw_boards needs a site, so it fails with no_site. An unknown output gives
            // unknown_recipe, and an amount of 11 gives invalid_amount.
            Assert.False(world.PlanPlayerInventoryCraft("ada", "saw_boards", 1, out _, out var error));
            Assert.Equal("no_site", error);
            Assert.False(world.PlanPlayerInventoryCraft("ada", "Gold", 1, out _, out error));
            Assert.Equal("unknown_recipe", error);
            Assert.False(world.PlanPlayerInventoryCraft("ada", "Boards", 11, out _, out error));
            Assert.Equal("invalid_amount", error);
        }
    }
}
