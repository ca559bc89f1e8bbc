/*
 * Tests the supply domain from end to end. A JSON document is parsed into a versioned GOAP domain,
 * SupplyAuthority validates and commits actions against an in-memory inventory, a resident meal
 * runs through a journal file, and execution checkpoints round-trip through a file. The fake
 * Inventory serves both as the authority store and as the movement delay. The authority therefore
 * reads state, computes travel waits and commits, all through the same object. Actor versions
 * count the commits, so each request must carry the version reached by the previous one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Authority;
using forever.Goap.Execution;
using Xunit;

namespace Program.Tests.Goap.Authority
{
    public class SupplyTests
    {
        /// <summary>
        /// One actor and one well site at (3, 4) that starts with 2 food. go_well sets location to
        /// 1. pick needs location 1 and food left at the well, and it moves one unit from the well
        /// to the actor. eat spends one unit and sets fed, which is the goal.
        /// </summary>
        internal const string Json = @"{""Version"":""v1"",""InventoryCapacity"":2,""MovementSpeed"":2,
 ""Facts"":[{""Id"":""location"",""Kind"":""Count"",""Minimum"":0,""Maximum"":1},{""Id"":""food"",""Kind"":""Count"",""Minimum"":0,""Maximum"":2},
  {""Id"":""fed"",""Kind"":""Flag"",""Minimum"":0,""Maximum"":1},{""Id"":""source_well"",""Kind"":""Count"",""Minimum"":0,""Maximum"":5}],
 ""Actions"":[
  {""Id"":""go_well"",""ExecutorKey"":""Move"",""TargetId"":""well"",""Amount"":0,""Cost"":1,""Preconditions"":[],""Effects"":[{""FactId"":""location"",""Kind"":""Set"",""Value"":1}]},
  {""Id"":""pick"",""ExecutorKey"":""Pickup"",""TargetId"":""well"",""Amount"":1,""Cost"":1,
   ""Preconditions"":[{""FactId"":""location"",""Comparison"":""Equal"",""Value"":1},{""FactId"":""source_well"",""Comparison"":""AtLeast"",""Value"":1}],
   ""Effects"":[{""FactId"":""food"",""Kind"":""Add"",""Value"":1},{""FactId"":""source_well"",""Kind"":""Add"",""Value"":-1}]},
  {""Id"":""eat"",""ExecutorKey"":""Consume"",""TargetId"":"""",""Amount"":1,""Cost"":1,""Preconditions"":[{""FactId"":""food"",""Comparison"":""AtLeast"",""Value"":1}],
   ""Effects"":[{""FactId"":""food"",""Kind"":""Add"",""Value"":-1},{""FactId"":""fed"",""Kind"":""Set"",""Value"":1}]}],
 ""Sites"":[{""TargetId"":""well"",""QuantityFactId"":""source_well"",""LocationIndex"":1,""PositionX"":3,""PositionZ"":4,""InitialAmount"":2}],
 ""Goal"":{""Id"":""fed"",""Conditions"":[{""FactId"":""fed"",""Comparison"":""Equal"",""Value"":1}]}}";

        /// <summary>Inventory authority kept in memory: one actor, one site at (3, 4) holding food.</summary>
        sealed class Inventory : IInventoryAuthorityStore, IMovementDelay
        {
            /// <summary>
            /// These ids are fresh for each instance, so no two tests share a scenario, item or
            /// site.
            /// </summary>
            public readonly Guid Scenario = Guid.NewGuid(), Item = Guid.NewGuid(), Site = Guid.NewGuid();
            /// <summary>
            /// Version counts successful commits. A request is stale unless its expected version
            /// equals this value.
            /// </summary>
            public int Location, SiteFood = 2, Carried; public bool Fed; public long Version;
            public readonly List<TimeSpan> Waits = new List<TimeSpan>();
            readonly Dictionary<Guid, ActionReceipt> receipts = new Dictionary<Guid, ActionReceipt>();
            /// <summary>
            /// Position is location times (3, 4). Location 0 is the origin and location 1 is the
            /// well, which is 5 units away.
            /// </summary>
            public Task<ActorState> ReadActorAsync(Guid actorId, CancellationToken ct)
                => Task.FromResult(new ActorState(actorId, Scenario, Location, Location * 3m, Location * 4m, Fed, Version, 2));
            public Task<IReadOnlyList<SupplySite>> ReadSitesAsync(Guid scenarioId, CancellationToken ct)
                => Task.FromResult<IReadOnlyList<SupplySite>>(new[] { new SupplySite(Site, "well", Scenario, Item, 1, 3m, 4m) });
            /// <summary>
            /// The site container answers with the well's food, and any other container answers
            /// with the carried food.
            /// </summary>
            public Task<int> ReadQuantityAsync(Guid containerId, Guid itemId, CancellationToken ct) => Task.FromResult(containerId == Site ? SiteFood : Carried);
            public Task<ActionReceipt> FindReceiptAsync(Guid actorId, Guid commandId, CancellationToken ct)
                => Task.FromResult(receipts.TryGetValue(commandId, out var receipt) ? receipt : null);
            /// <summary>
            /// A validation failure found by the authority takes priority over the stale-version
            /// check. Only when both pass is the operation applied and Version incremented. Every
            /// receipt, failed or not, is stored under its command id, so a replay can find it
            /// again.
            /// </summary>
            public Task<ActionReceipt> CommitAsync(PersistentAction action, CancellationToken ct)
            {
                string failure = action.ValidationFailure.Length > 0 ? action.ValidationFailure : action.Request.ExpectedActorVersion != Version ? "stale_actor_version" : "";
                if (failure.Length == 0)
                {
                    if (action.Operation == SupplyOperation.Move) Location = 1;
                    if (action.Operation == SupplyOperation.Pickup) { SiteFood -= action.Amount; Carried += action.Amount; }
                    if (action.Operation == SupplyOperation.Consume) { Carried -= action.Amount; Fed = true; }
                    if (action.Operation == SupplyOperation.BeginMeal) Fed = false;
                    Version++;
                }
                return Task.FromResult(receipts[action.Request.CommandId] = new ActionReceipt(action.Request, failure.Length == 0, failure, Version, action.MovementProof));
            }
            /// <summary>
            /// Records the requested wait and returns at once, so a test can check the travel time
            /// without real delay.
            /// </summary>
            public Task WaitAsync(TimeSpan duration, CancellationToken ct) { Waits.Add(duration); return Task.CompletedTask; }
        }

        static readonly CancellationToken None = CancellationToken.None;

        [Fact]
        public void ASupplyDocumentBecomesAVersionedDomain()
        {
            // The version is v1- followed by 16 hex digits. Indenting the lines changes nothing,
            // so whitespace does not alter the version.
            var definition = SupplyJson.Parse(Json);
            Assert.Matches("^v1-[0-9a-f]{16}$", definition.Domain.Version);
            Assert.Equal(definition.Domain.Version, SupplyJson.Parse(Json.Replace("\n", "\n   ")).Domain.Version);
            Assert.Equal(("source_well", 1, 2), (definition.GetSite("well").QuantityFactId, definition.GetSite("well").LocationIndex, definition.InventoryCapacity));

            // Three refusals follow. The first makes pick add 2 food while the well loses only 1.
            // The second replaces the Consume executor with BeginMeal. The third gives a numeric
            // fact kind, which fails as a JSON error.
            Assert.Throws<ArgumentException>(() => SupplyJson.Parse(Json.Replace(@"""Kind"":""Add"",""Value"":1}", @"""Kind"":""Add"",""Value"":2}")));
            Assert.Throws<ArgumentException>(() => SupplyJson.Parse(Json.Replace(@"""ExecutorKey"":""Consume""", @"""ExecutorKey"":""BeginMeal""")));
            Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => SupplyJson.Parse(Json.Replace(@"""Kind"":""Flag""", @"""Kind"":0")));
        }

        [Fact]
        public async Task TheSupplyAuthorityCommitsOnlyValidatedActions()
        {
            var definition = SupplyJson.Parse(Json);
            var inventory = new Inventory();
            var authority = new SupplyAuthority(definition, inventory, inventory);
            var actor = Guid.NewGuid();
            ActionRequest Request(string action, long version) => new ActionRequest(Guid.NewGuid(), actor, definition.Domain.Version, action, version);

            // At the origin the well is out of range. The move covers sqrt(3² + 4²) = 5 units at
            // speed 2, so the single recorded wait is 2.5 s.
            Assert.Equal("out_of_range", (await authority.ExecuteAsync(Request("pick", 0), None)).ReasonCode);
            var move = Request("go_well", 0);
            Assert.True((await authority.ExecuteAsync(move, None)).Succeeded);
            Assert.Equal(TimeSpan.FromSeconds(2.5), Assert.Single(inventory.Waits));
            // The move raised the version to 1. A pick that still expects 0 is stale, and
            // expecting 1 succeeds.
            Assert.Equal("stale_actor_version", (await authority.ExecuteAsync(Request("pick", 0), None)).ReasonCode);
            Assert.True((await authority.ExecuteAsync(Request("pick", 1), None)).Succeeded);
            // Capture reads the well's quantity into source_well, which is now 2 - 1 = 1, while
            // the actor carries 1.
            Assert.Equal((1, 1), ((await authority.CaptureAsync(actor, None)).Facts.Get("source_well"), inventory.Carried));

            // Replaying a command id returns the stored receipt object without committing again.
            // Reusing that id for a different action throws InvalidOperationException.
            Assert.Same(await inventory.FindReceiptAsync(actor, move.CommandId, None), await authority.ExecuteAsync(move, None));
            await Assert.ThrowsAsync<InvalidOperationException>(() => authority.ExecuteAsync(new ActionRequest(move.CommandId, actor, move.DefinitionVersion, "eat", 2), None));
            // A request for a definition version the authority does not hold throws
            // ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => authority.ExecuteAsync(new ActionRequest(Guid.NewGuid(), actor, "v0", "eat", 2), None));
        }

        [Fact]
        public async Task AResidentMealRunsOneAuthoritativeActionPerStep()
        {
            var definition = SupplyJson.Parse(Json);
            var inventory = new Inventory();
            var authority = new SupplyAuthority(definition, inventory, inventory);
            var actor = Guid.NewGuid();
            var path = Path.Combine(Path.GetTempPath(), "meal-" + Guid.NewGuid().ToString("N"), "journal.json");
            try
            {
                // The journal lives at a file path in a fresh temporary directory. It holds the
                // meal cycle for one actor, and BeginCycle starts that cycle with a hunger value.
                var journal = new ResidentMealJournal(path, definition.Domain, actor);
                journal.BeginCycle(70f, None);
                var session = new ResidentMealSession(definition, authority, journal);
                var steps = new List<string>();
                // Each AdvanceAsync commits at most one action. The move and the pickup are
                // acknowledged, and the eat step reports meal_confirmed, which ends the cycle.
                for (int i = 0; i < 3; i++) steps.Add((await session.AdvanceAsync(None)).Status);
                Assert.Equal(new[] { "acknowledged:go_well", "acknowledged:pick", "meal_confirmed" }, steps);
                Assert.True(journal.TryGetConfirmedHunger(out _, out var hunger));
                Assert.Equal(20f, hunger);
                Assert.False(journal.Active);

                // The next cycle first turns the fed actor hungry again, and the journal reloads from its file.
                journal.BeginCycle(80f, None);
                // A second journal on the same path sees the active cycle. Its first step commits
                // BeginMeal, and CommitAsync then sets Fed back to false.
                var reloaded = new ResidentMealJournal(path, definition.Domain, actor);
                Assert.True(reloaded.Active);
                Assert.Equal("meal_demand_started", (await new ResidentMealSession(definition, authority, reloaded).AdvanceAsync(None)).Status);
                Assert.False(inventory.Fed);
                Assert.Null(reloaded.PendingNeed);
            }
            finally { Directory.Delete(Path.GetDirectoryName(path), true); }
        }

        [Fact]
        public async Task FileCheckpointsRoundTripTheirPendingRequest()
        {
            // The file sits in a unique temporary directory that the test does not create. Save
            // must create it, and the finally block removes it.
            var path = Path.Combine(Path.GetTempPath(), "checkpoint-" + Guid.NewGuid().ToString("N"), "plan.json");
            try
            {
                var store = new FileExecutionCheckpointStore(path);
                // Load on a missing file returns null rather than throwing.
                Assert.Null(store.Load());
                var pending = new ActionRequest(Guid.NewGuid(), Guid.NewGuid(), "v1-x", "pick", 3);
                await store.SaveAsync(new ExecutionCheckpoint("v1-x", new List<string> { "go_well", "pick" }, 1, pending), None);
                var loaded = store.Load();
                Assert.Equal(("v1-x", 2, 1), (loaded.DefinitionVersion, loaded.ActionIds.Count, loaded.Cursor));
                // The loaded request is a new object, so Matches compares its fields instead of
                // references.
                Assert.True(pending.Matches(loaded.PendingRequest));
                // A file holding the JSON value null raises InvalidDataException. Required fields
                // missing from an object raise a JSON error.
                File.WriteAllText(path, "null");
                Assert.Throws<InvalidDataException>(() => store.Load());
                File.WriteAllText(path, "{\"ActionIds\":[],\"Cursor\":0}");
                Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => store.Load());
            }
            finally { Directory.Delete(Path.GetDirectoryName(path), true); }
        }
    }
}
