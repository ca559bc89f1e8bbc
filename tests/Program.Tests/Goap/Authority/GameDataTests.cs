/*
 * Tests the authority's data rules: the document policies validate and merge encoded preset lists,
 * the resource catalog parses, round-trips and rejects incomplete species, harvest requests are
 * checked and fingerprinted per contract version, and the run-log store gives equal settings one
 * settings version. The run-log test routes the store's HTTP calls to an in-process handler, so no
 * network is used and its request count shows which calls reached the transport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Authority;
using forever.RuntimeSupport;
using Xunit;

namespace Program.Tests.Goap.Authority
{
    public class GameDataTests
    {
        [Fact]
        public void GameDocumentPoliciesValidateAndMergeTheirPresets()
        {
            // The empty designer document decodes to no presets, and merging one preset into it
            // returns that preset's encoding unchanged.
            var designer = GameDocumentPolicy.Designer();
            Assert.Empty(DesignerPlacement.Decode(designer.Empty()));
            var preset = DesignerPlacement.Encode(new[] { new PlacementPreset { Asset = "assets/thirdparty/designer/generated/designer_chest.prefab", Name = "Truhe", Yaw = 90f } });
            Assert.Equal(preset, designer.Merge(designer.Empty(), preset));
            // The bad preset is made by replacing the "[]" of an encoded empty list with an entry
            // whose Scale is 50; the merge refuses it with the policy's error code as the message.
            Assert.Equal("designer_invalid_preset", Assert.Throws<FormatException>(() =>
                designer.Merge("", DesignerPlacement.Encode(new List<PlacementPreset>()).Replace("[]", "[{\"Asset\":\"a\",\"Name\":\"n\",\"Scale\":50}]"))).Message);

            // The predicate decides which item and slot pairs are allowed: Torch passes only in
            // off_hand, so the main_hand preset below is refused.
            var equipment = GameDocumentPolicy.EquipmentVisuals((item, slot) => item == "Torch" && slot == "off_hand");
            EquipmentVisualPreset Torch(string slot) => new EquipmentVisualPreset { Body = CharacterBodyAssets.DefaultKey, Item = "Torch", Slot = slot };
            var merged = EquipmentVisualPresets.Decode(equipment.Merge(equipment.Empty(), EquipmentVisualPresets.Encode(new[] { Torch("off_hand") })));
            Assert.Equal("Torch", Assert.Single(merged).Item);
            Assert.Equal("equipment_visual_invalid_item_slot", Assert.Throws<FormatException>(() =>
                equipment.Merge(equipment.Empty(), EquipmentVisualPresets.Encode(new[] { Torch("main_hand") }))).Message);

            // The callback receives the decoded list once Confirmed is called, which lets the test
            // read back the merged scale of 2.
            List<ItemVisualPreset> confirmed = null;
            var items = GameDocumentPolicy.ItemVisuals(list => confirmed = list);
            var apple = ItemVisualPresets.Encode(new[] { new ItemVisualPreset { Item = "Apple", Scale = 2f, Tint = new[] { 1f, 0f, 0f, 1f } } });
            items.Confirmed(items.Merge(items.Empty(), apple));
            Assert.Equal(2f, Assert.Single(confirmed).Scale);
            // Merging the empty document onto the stored apple preset is refused.
            Assert.Throws<FormatException>(() => items.Merge(apple, items.Empty()));
            Assert.Equal(64, items.Hash(apple).Length);
        }

        [Fact]
        public void TheResourceCatalogHoldsTheShippedSpeciesRules()
        {
            // With null the shipped catalog is loaded; species lookup is case-sensitive, so
            // "Deciduous" misses where "deciduous" hits.
            var catalog = ResourceCatalog.LoadOrDefault(null);
            Assert.True(catalog.TryGet("deciduous", out var tree));
            Assert.Equal(("Wood", 4, true, true), (tree.ItemName, tree.Quantity, tree.BearsFruit, tree.Spreads));
            Assert.False(catalog.TryGet("Deciduous", out _));
            Assert.Equal(catalog.ToJson(), ResourceCatalog.Parse(catalog.ToJson()).ToJson());

            // Each of these three documents is refused as invalid data: a species with only a
            // fruit species, a harvestable one with only an item name, and a document without a
            // species list.
            Assert.Throws<InvalidDataException>(() => ResourceCatalog.Parse("{\"species\":[{\"Species\":\"oak\",\"FruitSpecies\":\"acorn\"}]}"));
            Assert.Throws<InvalidDataException>(() => ResourceCatalog.Parse("{\"species\":[{\"Species\":\"oak\",\"Harvestable\":true,\"ItemName\":\"Wood\"}]}"));
            Assert.Throws<InvalidDataException>(() => ResourceCatalog.Parse("{}"));
        }

        /// <summary>
        /// PositionX is 1.00004 so that a copy at 1.0 can show the fingerprint ignores so small a
        /// difference.
        /// </summary>
        static ResourceHarvestRequest Harvest(int version) => new ResourceHarvestRequest
        {
            ContractVersion = version, ActorId = Guid.NewGuid(), ContainerId = Guid.NewGuid(), InteractionId = "harvest", RecipeId = "wood",
            Quantity = 4, CellKey = "c1", Species = "deciduous", ItemName = "Wood", PositionX = 1.00004
        };

        [Fact]
        public void TheHarvestContractIsCheckedPerVersion()
        {
            // A request with Quantity 0 passes at the default contract version, yet in version 3
            // Quantity 0 is refused below, so the checks depend on ContractVersion.
            new ResourceHarvestRequest { Quantity = 0 }.ValidateContract();
            var v2 = Harvest(2);
            v2.ValidateContract();
            var rounded = v2.Copy(); rounded.PositionX = 1.0;
            Assert.Equal(v2.Fingerprint(), rounded.Fingerprint());
            // Version 2 refuses an expected source revision; version 3 accepts one and includes it
            // in the fingerprint, so revisions 7 and 8 differ.
            v2.ExpectedSourceRevision = 7;
            Assert.Throws<ArgumentException>(() => v2.ValidateContract());

            var v3 = Harvest(3); v3.ExpectedSourceRevision = 7;
            v3.ValidateContract();
            var next = v3.Copy(); next.ExpectedSourceRevision = 8;
            Assert.NotEqual(v3.Fingerprint(), next.Fingerprint());
            // Each change alone breaks an otherwise valid version 3 request, including raising the
            // version to 4.
            foreach (var broken in new Action<ResourceHarvestRequest>[] { r => r.ActorId = Guid.Empty, r => r.Quantity = 0, r => r.Layer = 5, r => r.PositionZ = double.NaN, r => r.ContractVersion = 4 })
            {
                var request = Harvest(3); broken(request);
                Assert.Throws<ArgumentException>(() => request.ValidateContract());
            }
            // One command harvesting two sources books two operations.
            var command = Guid.NewGuid();
            Assert.NotEqual(forever.Goap.Agents.StableOperationId.ResourceHarvest(7, v3.ActorId, command, "node:1"),
                forever.Goap.Agents.StableOperationId.ResourceHarvest(7, v3.ActorId, command, "node:2"));
        }

        sealed class Echo : HttpMessageHandler
        {
            /// <summary>
            /// Counts the calls that reached the transport.
            /// </summary>
            public int Requests;
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                Requests++;
                // Answers 201 Created with the request body as the response body, so the store
                // reads back the payload it sent.
                return new HttpResponseMessage(HttpStatusCode.Created) { Content = new StringContent(await request.Content.ReadAsStringAsync(ct), System.Text.Encoding.UTF8, "application/json") };
            }
        }

        /// <summary>
        /// Only the world settings JSON varies between calls; the rest is fixed so the settings
        /// versions can be compared.
        /// </summary>
        static AuthorityRunLogSnapshot RunLog(string world) => new AuthorityRunLogSnapshot
        {
            RunId = Guid.NewGuid(), StartedAtUtc = new DateTime(2025, 1, 1, 12, 0, 0, 123, DateTimeKind.Utc), WorldSeed = -5,
            WorldSchemaId = "world", WorldSchemaVersion = "1", WorldConfigurationJson = world,
            GenerationSchemaId = "gen", GenerationSchemaVersion = "1", GenerationConfigurationJson = "{\"seaLevel\":0.5}",
            SimulationSchemaId = "sim", SimulationSchemaVersion = "1", SimulationConfigurationJson = "{}", WorldClockCheckpoint = "AQID"
        };

        [Fact]
        public async Task RunLogsShareOneSettingsVersionForTheSameCanonicalSettings()
        {
            var echo = new Echo();
            using var store = new BusinessCentralRunLogStore(new BusinessCentralOptions(new Uri("https://bc.test/bc/api/"), Guid.NewGuid(), "user", "pass"), echo);
            var first = await store.CreateAsync(RunLog("{\"b\":1,\"a\":{\"y\":2,\"x\":[3]}}"), CancellationToken.None);
            // The same settings with keys in another order and extra whitespace get the same
            // settings version as the first.
            var second = await store.CreateAsync(RunLog("{ \"a\": { \"x\": [3], \"y\": 2 }, \"b\": 1 }"), CancellationToken.None);
            Assert.True(AuthorityRunLogReceipt.IsSettingsVersion(first.SettingsVersion));
            Assert.Equal(first.SettingsVersion, second.SettingsVersion);
            // Writing 1.0 instead of 1 gives a different version, so number text counts in the
            // canonical form.
            Assert.NotEqual(first.SettingsVersion, (await store.CreateAsync(RunLog("{\"b\":1.0,\"a\":{\"x\":[3],\"y\":2}}"), CancellationToken.None)).SettingsVersion);

            // Credential-like keys and non-canonical checkpoints are refused before anything is sent.
            await Assert.ThrowsAsync<ArgumentException>(() => store.CreateAsync(RunLog("{\"nested\":[{\"Api_Key\":\"x\"}]}"), CancellationToken.None));
            var badClock = RunLog("{}"); badClock.WorldClockCheckpoint = "QR==";
            await Assert.ThrowsAsync<ArgumentException>(() => store.CreateAsync(badClock, CancellationToken.None));
            // Three requests: the two refused calls never reached the handler.
            Assert.Equal(3, echo.Requests);
        }
    }
}
