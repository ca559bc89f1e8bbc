/*
 * Tests the resource, inventory, supply and settlement stores over a service seeded with an item
 * catalogue and one character. That character holds one Sword in entry 1 and five Wood in entry 2,
 * and the quantity checks below count down from those five. Most operations are sent twice with
 * the same request. The second call must report success or Replay without applying again, then
 * changed requests must fail with a specific reason code. The supply tests drive SupplyAuthority
 * both directly and over HTTP through SupplyServer and HttpSupplyPort, with movement delays
 * skipped. The last test saves an AgentWorld snapshot, then reads it back through a second
 * settlement store keyed by world seed.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BusinessCentral;
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Goap.Execution;
using forever.Goap.Protocol;
using Program.Tests.Goap.Agents;
using Xunit;
using static Program.Tests.BusinessCentral.AuthorityStoreTests;

namespace Program.Tests.BusinessCentral
{
    public class InventoryStoreTests
    {
        /// <summary>
        /// A new instance per test, as xUnit builds the class anew, so every test starts from the
        /// rows seeded in the constructor.
        /// </summary>
        readonly BusinessCentralService bc = new BusinessCentralService();
        /// <summary>
        /// The chest id has no row in the seeds. The first transfer to it is what puts items under
        /// that id.
        /// </summary>
        readonly Guid character = Guid.NewGuid(), chest = Guid.NewGuid(), wood = Guid.NewGuid(), sword = Guid.NewGuid(), coin = Guid.NewGuid();

        public InventoryStoreTests()
        {
            // Plank is seeded only as an item so an exchange can hand one out. Gold is never
            // seeded, which yields unknown_item.
            bc.Seed("items", new { id = wood, name = "Wood", category = "Res" }, new { id = sword, name = "Sword", category = "Tool" },
                new { id = coin, name = "Coin", category = "Money" }, new { id = Guid.NewGuid(), name = "Plank", category = "Res" });
            bc.Seed("playerCharacters", new { id = character, accountName = "alice", displayName = "Erika" });
            bc.Seed("inventory", Row(character, 1, sword, "Sword", 1), Row(character, 2, wood, "Wood", 5));
        }

        /// <summary>
        /// Builds an inventory row. The last member takes its name, quantity, from the parameter.
        /// </summary>
        static object Row(Guid container, int entry, Guid item, string name, int quantity)
            => new { containerId = container, entryNo = entry, entityId = item, entityType = "Item", itemName = name, quantity };

        /// <summary>
        /// Sums the held quantity of one item in a single container. Other being Guid.Empty means
        /// the owner's own container, otherwise only the other container counts. So Held(store,
        /// character, chest, "Wood") counts chest rows only.
        /// </summary>
        static async Task<int> Held(BusinessCentralResourceStore store, Guid owner, Guid other, string item)
            => (await store.ReadEquipmentAsync(owner, other, None)).Rows.Where(r => r.ItemKey == item && r.ContainerId == (other == Guid.Empty ? owner : other)).Sum(r => r.Quantity);

        [Fact]
        public async Task ResourceDeltasAreLoadedPageByPageWrittenAndBatched()
        {
            using var resources = new BusinessCentralResourceStore(Options, bc);
            // PageSize + 1 deltas force the load to fetch a second page. The asserted count of
            // 1001 means PageSize is 1000.
            var writes = Enumerable.Range(0, BusinessCentralResourceStore.PageSize + 1).Select(i => (Guid.Empty, new ResourceDeltaRecord
            { Id = Guid.NewGuid(), WorldSeed = 7, CellKey = "c", InstanceIndex = i, State = "Planted", Species = "oak", PositionX = 1.234567 })).ToList();
            // Each write returns an error string, and an empty string means that write succeeded.
            Assert.All(await resources.WriteDeltasAsync(writes, None), error => Assert.Equal("", error));
            // Seed 8 is a different world, so this delta never appears in the load for seed 7.
            await resources.CreateDeltaAsync(new ResourceDeltaRecord { Id = Guid.NewGuid(), WorldSeed = 8, CellKey = "d" }, None);

            var loaded = await resources.LoadDeltasAsync(7, None);
            // The stored PositionX comes back as 1.2346, four decimal places of 1.234567.
            Assert.Equal((1001, 1.2346, "oak"), (loaded.Count, loaded[1000].PositionX, loaded[1000].Species));
            await resources.DeleteDeltaAsync(loaded[0].Id, None);
            // A null record with an id deletes that delta. Deleting loaded[0] a second time still
            // returns "". Re-posting writes[2], whose Id already exists, returns
            // Internal_EntityWithSameKeyExists.
            var errors = await resources.WriteDeltasAsync(new[] { (loaded[0].Id, (ResourceDeltaRecord)null), (loaded[1].Id, null), (Guid.Empty, writes[2].Item2) }, None);
            Assert.Equal(new[] { "", "", "Internal_EntityWithSameKeyExists" }, errors);
            // 1001 minus the two deleted deltas leaves 999.
            Assert.Equal(999, (await resources.LoadDeltasAsync(7, None)).Count);
        }

        [Fact]
        public async Task AHarvestTakesItsSourceOnceAndIsReplayedByCommandId()
        {
            using var resources = new BusinessCentralResourceStore(Options, bc);
            var harvest = new ResourceHarvestRequest
            {
                ContractVersion = 3, WorldSeed = 7, CellKey = "c", Layer = 1, InstanceIndex = 5, Species = "oak", PositionX = 3, ContainerId = character,
                ItemName = "Log", ItemCategory = "Res", Quantity = 3, ActorId = character, InteractionId = "chop", RecipeId = "log", RespawnAt = 100
            };
            var first = await resources.HarvestAsync(harvest, None);
            // The source revision moves from 0 to 1 on the first harvest.
            Assert.Equal((true, 0L, 1L), (first.Succeeded, first.SourceRevisionBefore, first.SourceRevisionAfter));
            // The identical request is answered with the first delta instead of harvesting again.
            Assert.Equal(first.DeltaId, (await resources.HarvestAsync(harvest, None)).DeltaId);
            // Three logs, not six, so the repeat added nothing.
            Assert.Equal(3, await Held(resources, character, Guid.Empty, "Log"));
            Assert.Equal(1L, await resources.GetSourceRevisionAsync(7, "c", 1, 5, None));
            Assert.Equal("Removed", (await resources.LoadDeltasAsync(7, None)).Single(d => d.Id == first.DeltaId).State);

            // Copy keeps every other field. The new command expects the current revision 1 but
            // finds the source already removed.
            var again = harvest.Copy(); again.CommandId = Guid.NewGuid(); again.ExpectedSourceRevision = 1;
            // Expecting revision 0 after it became 1 is reported as a changed source, not a
            // depleted one.
            var stale = again.Copy(); stale.CommandId = Guid.NewGuid(); stale.ExpectedSourceRevision = 0;
            Assert.Equal("source_depleted", (await resources.HarvestAsync(again, None)).ReasonCode);
            Assert.Equal("source_revision_changed", (await resources.HarvestAsync(stale, None)).ReasonCode);
        }

        [Fact]
        public async Task ItemsAreConsumedAndExchangedOncePerCommandId()
        {
            using var resources = new BusinessCentralResourceStore(Options, bc);
            var consume = new ItemConsumeRequest { ContainerId = character, Items = { ["wood"] = 2 }, Tools = { "Sword" } };
            var consumed = await resources.ConsumeAsync(consume, None);
            // The item is asked for as "wood" but reported as "Wood", so names are matched without
            // case.
            Assert.Equal((true, 2), (consumed.Succeeded, consumed.Consumed["Wood"]));
            Assert.True((await resources.ConsumeAsync(consume, None)).Succeeded);
            // 5 minus 2 leaves 3, so the repeated consume took nothing.
            Assert.Equal(3, await Held(resources, character, Guid.Empty, "Wood"));
            // A Saw is not held, so the consume is refused before any wood is taken.
            Assert.Equal("missing_tool", (await resources.ConsumeAsync(new ItemConsumeRequest { ContainerId = character, Items = { ["Wood"] = 1 }, Tools = { "Saw" } }, None)).ReasonCode);

            var exchange = new ItemExchangeRequest { ContainerId = character, Give = { ["Wood"] = 3 }, Take = { ["Plank"] = 1 } };
            Assert.True((await resources.ExchangeAsync(exchange, None)).Succeeded);
            Assert.True((await resources.ExchangeAsync(exchange, None)).Succeeded);
            // Giving all three remaining wood for one plank, then repeating the request, leaves 0
            // wood and 1 plank.
            Assert.Equal((0, 1), (await Held(resources, character, Guid.Empty, "Wood"), await Held(resources, character, Guid.Empty, "Plank")));
            // With no wood left, giving one is refused.
            Assert.Equal("insufficient_items", (await resources.ExchangeAsync(new ItemExchangeRequest { ContainerId = character, Give = { ["Wood"] = 1 } }, None)).ReasonCode);
            Assert.Equal("unknown_item", (await resources.ExchangeAsync(new ItemExchangeRequest { ContainerId = character, Take = { ["Gold"] = 1 } }, None)).ReasonCode);
        }

        [Fact]
        public async Task InventoryMovesRunOncePerCommandId()
        {
            using var resources = new BusinessCentralResourceStore(Options, bc);
            // Moves entry 1, the sword, from the backpack into the main hand, with the expected
            // key guarding against a different item in that entry.
            var equip = new InventoryMoveRequest { CommandId = Guid.NewGuid(), CharacterId = character, Action = "equip", SourceRole = "backpack", TargetRole = "main_hand", Slot = "main_hand", EntryNo = 1, Quantity = 1, ExpectedItemKey = "Sword" };
            var equipped = await resources.MoveAsync(equip, None);
            Assert.Equal((true, false, "Sword"), (equipped.Succeeded, equipped.Replay, equipped.ItemKey));
            Assert.True((await resources.MoveAsync(equip, None)).Replay);
            var snapshot = await resources.ReadEquipmentAsync(character, Guid.Empty, None);
            // HandContainers maps the slot to its container id, and In lists that container's
            // rows.
            Assert.Equal("Sword", snapshot.In(snapshot.HandContainers["main_hand"]).Single().ItemKey);

            // Each call makes a new command id. The quantity is moved from entry 2, the wood, into
            // the chest.
            InventoryMoveRequest Store(int quantity) => new InventoryMoveRequest
            {
                CommandId = Guid.NewGuid(), CharacterId = character, ChestId = chest, Action = "transfer", SourceRole = "backpack", TargetRole = "chest",
                EntryNo = 2, Quantity = quantity, ChestAssetKey = "chest", ChestPosition = new Vec3(3, 0, 4), InteractionRange = 5
            };
            Assert.True((await resources.MoveAsync(Store(3), None)).Succeeded);
            Assert.Equal(3, await Held(resources, character, chest, "Wood"));
            // Only 2 wood remain after moving 3, so a second move of 3 is refused.
            Assert.Equal("insufficient_quantity", (await resources.MoveAsync(Store(3), None)).ReasonCode);
        }

        [Fact]
        public async Task GrantsAndTransfersReachCharactersAndResidentsOncePerCommandId()
        {
            var resident = Guid.NewGuid();
            // The resident starts with 5 coins and carries nothing.
            bc.Seed("agentResidents", new { id = resident, worldSeed = 7, name = "Tom", coins = 5, carryKey = "", carryAmount = 0 });
            using var resources = new BusinessCentralResourceStore(Options, bc);
            var grant = new ItemGrantRequest { CommandId = Guid.NewGuid(), GranterAccount = "root", GranterCharacterId = Guid.NewGuid(), RecipientId = character, ItemKey = "Coin", Quantity = 10 };
            var granted = await resources.GrantAsync(grant, None);
            // The character had no coins, so granting 10 leaves it with 10.
            Assert.Equal((true, true, 10), (granted.Succeeded, granted.Submitted, granted.RecipientCoins));
            // The replayed grant adds nothing, and the held coins stay at 10.
            Assert.Equal((true, 10), ((await resources.GrantAsync(grant, None)).Replay, await Held(resources, character, Guid.Empty, "Coin")));
            var toResident = new ItemGrantRequest { CommandId = Guid.NewGuid(), GranterAccount = "root", GranterCharacterId = Guid.NewGuid(), RecipientId = resident, RecipientIsResident = true, ItemKey = "Coin", Quantity = 10 };
            // The resident's 5 coins plus the grant of 10 give 15.
            Assert.Equal(15, (await resources.GrantAsync(toResident, None)).RecipientCoins);

            ItemTransferRequest Gift(int quantity) => new ItemTransferRequest
            { CommandId = Guid.NewGuid(), SenderId = character, RecipientId = resident, RecipientIsResident = true, ItemKey = "Wood", Quantity = quantity, RecipientPosition = new Vec3(1, 0, 0), InteractionRange = 3 };
            var gift = Gift(4);
            var given = await resources.TransferAsync(gift, None);
            // The gift becomes the resident's carried item and amount.
            Assert.Equal((true, "Wood", 4), (given.Succeeded, given.RecipientCarryKey, given.RecipientCarryAmount));
            Assert.True((await resources.TransferAsync(gift, None)).Replay);
            // 5 wood minus the gift of 4 leaves 1 after the replay.
            Assert.Equal(1, await Held(resources, character, Guid.Empty, "Wood"));
            // Asking to give 2 when 1 remains is refused.
            Assert.Equal("insufficient_items", (await resources.TransferAsync(Gift(2), None)).ReasonCode);
        }

        // The supply test definition with the well half a metre further out.
        static readonly string Supply = Program.Tests.Goap.Authority.SupplyTests.Json.Replace(@"""PositionZ"":4,", @"""PositionZ"":4.5,");

        /// <summary>
        /// Completes at once, so supply moves take no real time in tests.
        /// </summary>
        sealed class NoWait : IMovementDelay
        {
            public Task WaitAsync(TimeSpan duration, CancellationToken ct) => Task.CompletedTask;
        }

        [Fact]
        public async Task SupplyCommandsRunAgainstATestScenarioUntilItIsCleanedUp()
        {
            var definition = SupplyJson.Parse(Supply);
            using var inventory = new BusinessCentralInventoryStore(Options, bc);
            var actor = (await inventory.CreateTestScenarioAsync(definition, None))[0];
            var authority = new SupplyAuthority(definition, inventory, new NoWait());
            // Each request has a new command id and states the actor version it expects.
            ActionRequest Request(string action, long version) => new ActionRequest(Guid.NewGuid(), actor, definition.Domain.Version, action, version);

            var move = Request("go_well", 0);
            Assert.True((await authority.ExecuteAsync(move, None)).Succeeded);
            // The move raised the actor version to 1, so a request still expecting 0 is refused.
            Assert.Equal("stale_actor_version", (await authority.ExecuteAsync(Request("pick", 0), None)).ReasonCode);
            Assert.True((await authority.ExecuteAsync(Request("pick", 1), None)).Succeeded);
            var eaten = await authority.ExecuteAsync(Request("eat", 2), None);
            // Three successful actions leave the actor at version 3.
            Assert.Equal((true, 3L), (eaten.Succeeded, eaten.ActorVersion));
            var snapshot = await authority.CaptureAsync(actor, None);
            // The well went from 2 to 1 after the pick, and the food is gone after eating. The fed
            // fact and the meal count are now 1.
            Assert.Equal((1, 0, 1, 1), (snapshot.Facts.Get("source_well"), snapshot.Facts.Get("food"), snapshot.Facts.Get("fed"), snapshot.Actor.MealsCompleted));
            // A repeated command is answered from its stored receipt, also when it is posted again.
            var persisted = new PersistentAction(move, SupplyOperation.Move, Guid.Empty, Guid.Empty, 0, "");
            // The stored receipt's version 1 comes back instead of the move running a second time.
            Assert.Equal(1L, (await inventory.CommitAsync(persisted, None)).ActorVersion);

            await inventory.CleanupTestScenarioAsync(actor, None);
            // Cleanup removes the scenario's receipts as well as the actor, whose read then
            // throws.
            Assert.Null(await inventory.FindReceiptAsync(actor, move.CommandId, None));
            await Assert.ThrowsAsync<BusinessCentralApiException>(() => inventory.ReadActorAsync(actor, None));
        }

        [Fact]
        public async Task TheSupplyPortTalksToTheSupplyServer()
        {
            var definition = SupplyJson.Parse(Supply);
            using var inventory = new BusinessCentralInventoryStore(Options, bc);
            var actor = (await inventory.CreateTestScenarioAsync(definition, None))[0];
            // Server and port share the token "token", so their requests are accepted.
            using var server = new SupplyServer(Supply, inventory, new NoWait(), "token");
            using var port = new HttpSupplyPort(server.BaseAddress, actor, "token");

            // The definition comes back over HTTP exactly as it was given to the server.
            Assert.Equal(Supply, await port.ReadDefinitionAsync(None));
            var snapshot = await port.CaptureAsync(definition, None);
            // Before any action the actor is at location 0 and the well holds 2.
            Assert.Equal((0, 2), (snapshot.Facts.Get("location"), snapshot.Facts.Get("source_well")));
            var move = new ActionRequest(Guid.NewGuid(), actor, definition.Domain.Version, "go_well", snapshot.Actor.Version);
            Assert.True((await port.ExecuteAsync(move, None)).Succeeded);
            Assert.True((await port.FindReceiptAsync(actor, move.CommandId, None)).Request.Matches(move));
            Assert.Null(await port.FindReceiptAsync(actor, Guid.NewGuid(), None));
            // After go_well the actor stands at the moved well's PositionZ of 4.5, so the changed
            // definition is the one in use.
            Assert.Equal(4.5m, (await port.CaptureAsync(definition, None)).Actor.PositionZ);
            using var stranger = new HttpSupplyPort(server.BaseAddress, actor, "other");
            // A port with a different token is refused by the server, which surfaces as
            // HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => stranger.ReadDefinitionAsync(None));
        }

        [Fact]
        public void SettlementsSavedThenLoadedGiveTheSameWorldAndReceiptLedger()
        {
            var world = new AgentWorld(AgentSim.Catalog, new TestPlanet(), AgentSim.Options());
            // The capital sits on the planet surface, straight up the y axis.
            var settlement = world.CreateSettlement(AgentSim.Catalog.CapitalKindAt(0), new Vec3(0, TestPlanet.Radius, 0));
            IntentMessage Town(string kind, string target, int amount = 0) => new IntentMessage
            { CommandId = Guid.NewGuid(), ActorId = settlement, Kind = kind, Target = target, Amount = amount, UnitKey = "towns", ExpectedActorStateVersion = -1 };
            // Three residents are spawned before the order, so the snapshot holds several
            // residents and receipts.
            for (int i = 0; i < 3; i++) world.Execute(Town(IntentKinds.SpawnResident, ""));
            var order = Town(IntentKinds.SetOrder, "Boards", 5);
            world.Execute(order);
            var saved = world.Snapshot();
            using (var store = new BusinessCentralSettlementStore(Options, 7, bc))
            {
                store.Load();
                store.Save(saved);
            }

            // A second store reads the rows back from the service rather than from the first
            // store's state.
            using var reopened = new BusinessCentralSettlementStore(Options, 7, bc);
            var loaded = reopened.Load();
            Assert.Equal(saved.Settlements.Select(s => (s.Id, s.Name, s.Orders["Boards"])), loaded.Settlements.Select(s => (s.Id, s.Name, s.Orders["Boards"])));
            Assert.Equal(saved.Buildings.Select(b => (b.Id, b.WorksiteId)), loaded.Buildings.Select(b => (b.Id, b.WorksiteId)));
            Assert.Equal(saved.Residents.Select(r => (r.Id, r.Name, r.JobId)), loaded.Residents.Select(r => (r.Id, r.Name, r.JobId)));
            // Positions are compared within 1e-3 rather than exactly, as stored values come back
            // slightly altered.
            Assert.All(saved.Residents.Zip(loaded.Residents), p => Assert.True(Vec3.Distance(p.First.Position, p.Second.Position) < 1e-3));
            Assert.Equal(saved.CommandReceipts.Select(r => r.CommandId).OrderBy(id => id), reopened.LoadReceiptLedger().Select(r => r.CommandId).OrderBy(id => id));
            Assert.True(reopened.Contains(order.CommandId));
            // Seed 8 shares the same service but sees no settlements, so rows are kept per world
            // seed.
            Assert.Empty(new BusinessCentralSettlementStore(Options, 8, bc).Load().Settlements);
        }
    }
}
