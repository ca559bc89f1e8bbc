/*
 * Tests AgentWorld in two ways. A shared 48-hour simulation, built once for the class by
 * SimulatedWorld, is used to check founding, work, snapshot round trips and journaled saves.
 * SmallWorld builds a fresh world with one capital and four spawned residents for tests of command
 * idempotency, the receipt archive, the event scheduler and the settlement evaluator. Town builds
 * the town-unit intents these tests execute. Evaluator turns the town facts of the single
 * settlement into a SettlementEvaluator for reading demand, needs, directives and formulas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Agents;
using forever.Goap.Protocol;
using Xunit;

namespace Program.Tests.Goap.Agents
{
    /// <summary>
    /// xUnit creates one instance per test class through IClassFixture. The constructor runs 48
    /// game hours, so every test using sim sees the result of that one run.
    /// </summary>
    public sealed class SimulatedWorld
    {
        internal readonly AgentSim Sim = new();
        public SimulatedWorld() => Sim.Run(48);
    }

    public class AgentWorldTests : IClassFixture<SimulatedWorld>
    {
        readonly AgentSim sim;
        public AgentWorldTests(SimulatedWorld world) => sim = world.Sim;

        /// <summary>
        /// The capital sits at the pole. Each SpawnResident intent gets a new command id, so none
        /// of them is answered as a retry of an earlier one.
        /// </summary>
        static (AgentWorld World, TestPlanet Planet, Guid Settlement) SmallWorld()
        {
            var planet = new TestPlanet();
            var world = new AgentWorld(AgentSim.Catalog, planet, AgentSim.Options());
            var settlement = world.CreateSettlement(AgentSim.Catalog.CapitalKindAt(0), new Vec3(0, TestPlanet.Radius, 0));
            for (int i = 0; i < 4; i++) world.Execute(Town(settlement, IntentKinds.SpawnResident, "", Guid.NewGuid()));
            return (world, planet, settlement);
        }

        static IntentMessage Town(Guid settlement, string kind, string target, Guid command, int amount = 0) =>
            new() { CommandId = command, ActorId = settlement, Kind = kind, Target = target, Amount = amount, UnitKey = "towns", ExpectedActorStateVersion = -1 };

        /// <summary>
        /// Requires equal counts and element-wise sameness in order, so a reordered list fails.
        /// </summary>
        static bool Same<T>(List<T> a, List<T> b, Func<T, T, bool> same) => a.Count == b.Count && a.Zip(b).All(p => same(p.First, p.Second));

        /// <summary>
        /// Single throws unless the facts hold exactly one settlement. AgentSim.Options caps worlds
        /// at one settlement.
        /// </summary>
        static SettlementEvaluator Evaluator(AgentWorld world) =>
            new(AgentSim.Catalog, world.BuildFacts(new UnitScope { Role = "town", AllSettlements = true }, 1).Settlements.Single());

        [Fact]
        public void NewWorldFoundsASettlementWhoseResidentsWork()
        {
            var view = sim.World.BuildView();
            Assert.False(sim.World.PersistenceFaulted, sim.World.PersistenceFaultReason);
            Assert.Equal(1, sim.World.SettlementCount);
            // The resident count must reach at least the initial residents of the settlement's
            // strategy.
            Assert.True(sim.World.ResidentCount >= AgentSim.Catalog.Strategy(view.Settlements[0].StrategyId).InitialResidents);
            // Requires at least one completed Gather and one completed Construct.
            Assert.True(sim.Completed.GetValueOrDefault(IntentKinds.Gather) > 0 && sim.Completed.GetValueOrDefault(IntentKinds.Construct) > 0);
            Assert.True(view.Buildings.Count(b => b.Completed) > 1);
        }

        [Fact]
        public void SnapshotThenLoadGivesAnEqualWorld()
        {
            var before = sim.World.Snapshot();
            // The copy's planet starts at the same game hour, so hour-dependent state is compared
            // under the same clock.
            var copy = new AgentWorld(AgentSim.Catalog, new TestPlanet { GameHours = sim.Planet.GameHours }, AgentSim.Options());
            copy.Load(before);
            var after = copy.Snapshot();

            Assert.False(copy.PersistenceFaulted, copy.PersistenceFaultReason);
            // Zero repairs means the snapshot loaded without the world having to patch anything.
            Assert.Equal(0, copy.LoadRepairs);
            Assert.Equal(before.SavedHours, after.SavedHours);
            Assert.True(Same(before.Settlements, after.Settlements, DomainCheckpointEquality.Same));
            Assert.True(Same(before.Buildings, after.Buildings, DomainCheckpointEquality.Same));
            Assert.True(Same(before.Residents, after.Residents, ResidentCheckpointEquality.Same));
            Assert.True(Same(before.CommandReceipts, after.CommandReceipts, (a, b) => a.SameContent(b)));
            // Action states are compared by id, phase and payload, in order.
            Assert.Equal(before.ActionStates.Select(a => (a.Id, a.Phase, a.Payload)), after.ActionStates.Select(a => (a.Id, a.Phase, a.Payload)));
            // Pending world actions are compared only by count.
            Assert.Equal(before.PendingWorldActions.Count, after.PendingWorldActions.Count);
        }

        [Fact]
        public void WorldCommandRunsOnceAndItsReceiptAnswersRetries()
        {
            var (world, _, settlement) = SmallWorld();
            var command = Guid.NewGuid();
            var order = Town(settlement, IntentKinds.SetOrder, "Boards", command, 5);
            // The first order sets Boards to 5. A second command with a new id then sets it to 9.
            world.Execute(order);
            world.Execute(Town(settlement, IntentKinds.SetOrder, "Boards", Guid.NewGuid(), 9));

            // Repeats the same id with the same content. The receipt answers it as Completed
            // without applying 5 again, so the order stays at 9.
            var retry = world.Execute(order);
            // Reuses the id with a different amount. It is rejected as a conflict and 7 is never
            // applied.
            var conflict = world.Execute(Town(settlement, IntentKinds.SetOrder, "Boards", command, 7));

            Assert.Equal((CommandStatus.Completed, ""), (retry.Status, retry.Reason));
            Assert.Equal((CommandStatus.Rejected, "command_id_conflict"), (conflict.Status, conflict.Reason));
            Assert.Equal(9, Evaluator(world).Settlement.Orders["Boards"]);
        }

        /// <summary>
        /// Confirms every receipt it is asked about by keeping a copy. ConfirmationVersion is the
        /// number of confirmed ids, and LoadAsync returns a copy. An unknown id makes the
        /// dictionary indexer throw.
        /// </summary>
        sealed class Archive : IWorldCommandReceiptArchive
        {
            readonly Dictionary<Guid, WorldCommandReceipt> confirmed = new();
            public bool IsAvailable => true;
            public long ConfirmationVersion => confirmed.Count;
            public bool Contains(Guid commandId) => confirmed.ContainsKey(commandId);
            public bool IsConfirmedTerminal(WorldCommandReceipt receipt) { confirmed[receipt.CommandId] = receipt.Copy(); return true; }
            public Task<WorldCommandReceipt> LoadAsync(Guid commandId, CancellationToken ct) => Task.FromResult(confirmed[commandId].Copy());
        }

        [Fact]
        public void ArchivedReceiptAnswersRetryAfterTheWorldDroppedIt()
        {
            var (world, _, settlement) = SmallWorld();
            world.ReceiptArchive = new Archive();
            var order = Town(settlement, IntentKinds.SetOrder, "Boards", Guid.NewGuid(), 5);
            world.Execute(order);
            // As the assertions show, after this snapshot the world answers the retry from the
            // archive: exactly one archived replay, and no second application of 5.
            world.Snapshot();
            world.Execute(Town(settlement, IntentKinds.SetOrder, "Boards", Guid.NewGuid(), 9));

            var retry = world.Execute(order);

            Assert.Equal(1, world.ArchivedCommandReplays);
            Assert.Equal(CommandStatus.Completed, retry.Status);
            Assert.Equal(9, Evaluator(world).Settlement.Orders["Boards"]);
        }

        [Fact]
        public void JournaledStoreRecoversTheSnapshotAfterACrashMidSave()
        {
            // A new file name per run keeps parallel or repeated runs from sharing a journal.
            var path = Path.Combine(Path.GetTempPath(), "goap-" + Guid.NewGuid().ToString("N") + ".wal");
            var inner = new MemoryStore { Crash = true };
            var snapshot = sim.World.Snapshot();
            using (var store = new JournaledSettlementStore(inner, path, 7))
                Assert.Throws<IOException>(() => store.Save(snapshot));
            Assert.Null(inner.Stored);

            inner.Crash = false;
            // The same path and the same 7 are used again. Load must return the crashed snapshot,
            // with matching revision, residents and buildings, and must leave no journal file
            // behind.
            using var recovered = new JournaledSettlementStore(inner, path, 7);
            var loaded = recovered.Load();

            Assert.False(File.Exists(path));
            Assert.Equal(snapshot.SnapshotRevision, loaded.SnapshotRevision);
            Assert.True(Same(snapshot.Residents, loaded.Residents, ResidentCheckpointEquality.Same));
            Assert.True(Same(snapshot.Buildings, loaded.Buildings, DomainCheckpointEquality.Same));
        }

        [Fact]
        public void EventSchedulerActivatesEveryResidentAndSurvivesALoad()
        {
            var (world, planet, _) = SmallWorld();
            var events = new ResidentSchedulerOptions { Mode = ResidentSchedulingMode.Events };
            world.ConfigureResidentScheduler(events);
            // Three ticks, each 0.05 game hours later.
            for (int i = 0; i < 3; i++) { planet.GameHours += 0.05; world.Tick(); }
            var snapshot = world.Snapshot();
            var copy = new AgentWorld(AgentSim.Catalog, planet, AgentSim.Options());
            copy.ConfigureResidentScheduler(events);
            copy.Load(snapshot);

            // At least one activation per resident per tick.
            Assert.True(world.ResidentSchedulerMetrics.Activations >= 3 * world.ResidentCount);
            // The snapshot holds one scheduler event per resident. The copy, configured for events
            // before Load, reports them all as pending.
            Assert.Equal(world.ResidentCount, snapshot.Scheduler.Events.Count);
            Assert.True(copy.ResidentSchedulerActive);
            Assert.Equal(world.ResidentCount, copy.ResidentSchedulerMetrics.Pending);
        }

        [Fact]
        public void ProductionDemandFollowsTheSettlementsOrders()
        {
            var (world, _, settlement) = SmallWorld();
            world.Execute(Town(settlement, IntentKinds.SetOrder, "Boards", Guid.NewGuid(), 5));

            var demand = Evaluator(world).Demand;

            // In a fresh town, an order of 5 gives a shortage of the full 5.
            Assert.Equal(5, demand.Shortage("Boards"));
            // The first recipe whose outputs include Boards counts as wanted.
            Assert.True(demand.Wants(AgentSim.Catalog.Recipes.First(r => r.Outputs.Contains("Boards"))));
            Assert.False(demand.IsShort("Stone"));
        }

        [Fact]
        public void StrategyGoalsDecomposeIntoKnownTownActions()
        {
            var directives = Evaluator(SmallWorld().World).Directives();

            Assert.NotEmpty(directives);
            Assert.All(directives, d => Assert.True(StrategyActionKinds.IsKnown("towncenter", d.Action.Kind), d.ToString()));
            Assert.False(StrategyActionKinds.IsKnown("TownCenter", "Build_Worksite"));
        }

        [Fact]
        public void TownDirectivesTargetTheNeedAndComeByPriority()
        {
            var directives = Evaluator(SmallWorld().World).Directives();

            Assert.Contains(directives, d => d.GoalId == "housing" && d.TargetWorksiteIds.Contains("House"));
            // The priorities must equal their own descending sort, so they never rise along the
            // list.
            Assert.Equal(directives.Select(d => d.Priority).OrderByDescending(p => p), directives.Select(d => d.Priority));
        }

        [Fact]
        public void FormulaReadsSettlementMetricsAndFunctions()
        {
            var evaluator = Evaluator(SmallWorld().World);

            // Multiplication binds tighter than addition: the result is stored wood plus twice the
            // resident count.
            Assert.Equal(evaluator.Stored("Wood") + 2 * evaluator.ResidentCount, Formula.Parse("stored(Wood) + 2 * residentCount").Evaluate(evaluator));
            // An unknown symbol evaluates to 0 instead of throwing, and its name is recorded in
            // UnknownSymbols.
            Assert.Equal(0, Formula.Parse("noSuchMetric").Evaluate(evaluator));
            Assert.Contains("noSuchMetric", evaluator.UnknownSymbols);
        }

        [Fact]
        public void SettlementEvaluatorCountsTheHousingShortage()
        {
            var (world, _, settlement) = SmallWorld();
            var before = Evaluator(world);
            world.Execute(Town(settlement, IntentKinds.PlaceBuilding, "House", Guid.NewGuid()));
            for (int i = 0; i < 3; i++) world.Tick();
            var after = Evaluator(world);

            // In a fresh town every resident counts as short of housing.
            Assert.Equal(before.ResidentCount, before.NeedShortage("housing"));
            // After the House is placed and three ticks pass, the shortage falls by two. For
            // example, 6 residents go from a shortage of 6 to 4.
            Assert.Equal(before.ResidentCount - 2, after.NeedShortage("housing"));
            Assert.Contains(before.ActiveNeeds(), n => n.Need.Id == "housing");
        }
    }
}
