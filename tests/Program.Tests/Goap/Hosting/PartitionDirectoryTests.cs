/*
 * Tests a partition directory that splits one settlement's world shape into keyed units, groups
 * them by a parsed partition mode and grants them to registered services as leases with epochs. A
 * shared World helper builds one settlement with four residents and returns the settlement id in N
 * format, which unit keys use as their scope suffix. Each test registers services, calls Update
 * with a WorldShape snapshot and checks granted and revoked leases, per-service load and how
 * Validate judges intents by owner and epoch.
 */
using System;
using System.Linq;
using forever.Goap.Agents;
using forever.Goap.Hosting;
using forever.Goap.Protocol;
using Program.Tests.Goap.Agents;
using Xunit;

namespace Program.Tests.Goap.Hosting
{
    public class PartitionDirectoryTests
    {
        /// <summary>
        /// Places one settlement at the planet's radius on the Y axis and sends four SpawnResident
        /// intents to it. The scope is the settlement Guid in N format (32 hex digits, no hyphens),
        /// the same form the unit keys end with.
        /// </summary>
        static (AgentWorld World, string Scope) World()
        {
            var world = new AgentWorld(AgentSim.Catalog, new TestPlanet(), AgentSim.Options());
            var settlement = world.CreateSettlement(AgentSim.Catalog.CapitalKindAt(0), new Vec3(0, TestPlanet.Radius, 0));
            // Four residents, so the residents unit must list exactly four actor ids in the theory
            // below.
            for (int i = 0; i < 4; i++)
                world.Execute(new IntentMessage { CommandId = Guid.NewGuid(), ActorId = settlement, Kind = IntentKinds.SpawnResident, UnitKey = "towns" });
            return (world, settlement.ToString("N"));
        }

        /// <summary>
        /// Each row gives mode text, the expected residents key (a trailing colon means the scope
        /// gets appended) and whether the town and residents units share a group. The padded,
        /// capitalized " Town " row must still parse, so TryParse accepts surrounding spaces and
        /// mixed case.
        /// </summary>
        [Theory]
        [InlineData(" Town ", "residents:", true)]
        [InlineData("bucket", "bucket:0", false)]
        [InlineData("roles", "residents:", false)]
        public void ModeDerivesItsUnitsAndGroups(string text, string residentsKey, bool cityGroup)
        {
            var (world, scope) = World();
            Assert.True(PartitionModes.TryParse(text, out var mode));
            var directory = new PartitionDirectory(mode);
            // A lone service is registered, so Update has to grant it every unit.
            directory.AddService("a", new string[0], 1);

            var grants = directory.Update(WorldShape.Of(world))["a"].Granted;

            // Example: the town row turns "residents:" into "residents:" plus the scope, while the
            // bucket row keeps "bucket:0" as it is.
            residentsKey = residentsKey.EndsWith(":") ? residentsKey + scope : residentsKey;
            // Keys are sorted ordinally so grant order doesn't matter; every mode yields the same
            // three units: residents, strategy and the town.
            Assert.Equal(new[] { residentsKey, "strategy", "town:" + scope }, grants.Select(l => l.Key).OrderBy(k => k, StringComparer.Ordinal));
            // Three distinct epochs across three grants means no two leases share an epoch.
            Assert.Equal(3, grants.Select(l => l.Epoch).Distinct().Count());
            directory.TryGetUnit("town:" + scope, out var town);
            directory.TryGetUnit(residentsKey, out var residents);
            Assert.Equal(cityGroup, town.Group == residents.Group);
            Assert.Equal(4, residents.Scope.ActorIds.Count);
        }

        [Fact]
        public void UnknownModeTextFallsBackToCity()
        {
            // TryParse reports failure for unknown text but still sets the out value to City, so
            // callers get a usable default.
            Assert.False(PartitionModes.TryParse("galaxy", out var mode));
            Assert.Equal(PartitionMode.City, mode);
        }

        [Fact]
        public void NewServiceTakesOneWholeGroupPerUpdateAndOldLeasesGoStale()
        {
            var (world, scope) = World();
            var directory = new PartitionDirectory(PartitionMode.City);
            directory.AddService("a", new string[0], 1);
            var shape = WorldShape.Of(world);
            // Keeps a's first strategy lease so b's later grant can be checked for a higher epoch.
            var strategy = directory.Update(shape)["a"].Granted.Single(l => l.Key == "strategy");
            directory.AddService("b", new string[0], 1);

            // The first update after b joins moves one group; the second update returns nothing,
            // so the directory settles after a single move.
            var moved = directory.Update(shape);
            var again = directory.Update(shape);

            // a held strategy (2) and the city (5 town + 4 residents); only the lighter group may move without swapping the imbalance.
            Assert.Equal(new[] { "strategy" }, moved["a"].Revoked);
            var lease = moved["b"].Granted.Single();
            Assert.True(lease.Key == "strategy" && lease.Epoch > strategy.Epoch);
            Assert.Empty(again);
            Assert.Equal((2.0, 9.0), (directory.LoadOf("b"), directory.LoadOf("a")));
            // An intent stamped with the old strategy epoch gets a different reason from each
            // service: a no longer owns the unit, and b owns it but the epoch is older than its
            // lease. Null means accepted.
            var order = new IntentMessage { UnitKey = "strategy", Epoch = strategy.Epoch, Kind = IntentKinds.FoundSettlement };
            Assert.Equal("not_owner", directory.Validate(order, "a"));
            Assert.Equal("stale_epoch", directory.Validate(order, "b"));
            order.Epoch = lease.Epoch;
            Assert.Null(directory.Validate(order, "b"));
            // In city mode the town unit's group is "city:" plus the scope.
            Assert.Equal("city:" + scope, directory.Units.Single(u => u.Key == "town:" + scope).Group);
        }
    }
}
