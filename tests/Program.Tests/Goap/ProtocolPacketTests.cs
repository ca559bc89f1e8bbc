/*
 * Tests the protocol layer's formats by round-tripping them. Settlement view, dashboard and
 * inspect packets are serialized, deserialized and compared field by field, and the speech-key
 * line and the craft recipe are parsed back from what they produce. One test also runs the player
 * chain planner, which simulates the gather, build and craft steps needed to reach a goal building
 * from the blueprint options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using forever.Goap.Protocol;
using Xunit;

namespace Program.Tests.Goap
{
    public class ProtocolPacketTests
    {
        [Fact]
        public void PlayerChainPlannerBuildsTheWorkshopBeforeTheGoal()
        {
            // House costs two Plank; the Sawmill costs three Wood and carries the recipe text
            // Saw:Wood=1>Plank=1@2, which turns Wood into Plank.
            var options = new List<BlueprintOption>
            {
                new BlueprintOption { WorksiteId = "House", Costs = "Plank=2" },
                new BlueprintOption { WorksiteId = "Sawmill", Costs = "Wood=3", Recipes = "Saw:Wood=1>Plank=1@2" },
            };
            // Starting with empty stock and Wood as the only gatherable item, the simulation must
            // build the Sawmill first, since Plank only comes from its recipe.
            var steps = PlayerChainPlanner.Simulate("House", options, new Dictionary<string, int>(), new[] { "Wood" }, new List<string>(), false);
            // Worked: 3 Wood for the Sawmill, then 2 more Wood crafted into 2 Plank at the
            // Sawmill, then the House.
            Assert.Equal(new[] { "Gather Wood 3", "BuildWorksite  0 Sawmill", "Gather Wood 2", "Craft Plank 2 Sawmill Saw", "BuildGoal  0 House" },
                steps.Select(s => s.ToString()));
        }

        [Fact]
        public void SettlementViewDecodesWhatItEncodes()
        {
            var site = Guid.NewGuid();
            // A 64-character hash string fed to both the packet and the building.
            string hash = new string('a', 64);
            var packet = new SettlementViewPacket { BuildingRightsActive = true, ModuleCatalogId = "modules", ModuleCatalogHash = hash };
            packet.Settlements.Add(new SettlementView { Id = Guid.NewGuid(), Name = "Ash", StrategyId = "s", Center = new Vec3(1, 2, 3), ColorRgba = 7, Residents = 4, TerritoryRadius = 150, TerritoryStrength = 1.2f });
            packet.Buildings.Add(new BuildingView { Id = site, SettlementId = packet.Settlements[0].Id, WorksiteId = "House", Position = new Vec3(4, 5, 6), Up = new Vec3(0, 1, 0),
                Yaw = 90, Pitch = 5, Roll = -3, Size = new Vec3(2, 3, 2), ColorRgba = 9, Progress = 0.5f, BuildingId = Guid.NewGuid(), OwnerId = Guid.NewGuid(),
                OwnerPlayer = "ada", CatalogId = "modules", CatalogHash = hash });
            packet.Blueprints.Add(new BlueprintOption { WorksiteId = "House", Size = new Vec3(2, 3, 2), Costs = "Wood=4", Tools = "Axe", Recipes = "" });
            // Deserialize(Serialize()) must restore every field checked below, including the
            // negative Roll and fractional Progress.
            var back = SettlementViewPacket.Deserialize(packet.Serialize());
            var (s, b, x) = (back.Settlements.Single(), back.Buildings.Single(), back.Blueprints.Single());
            // ColorRgba compares as a uint and Center.Z as a double, so the tuple literals use 7u
            // and 3d.
            Assert.Equal(("Ash", 3d, 7u, 4, 1.2f), (s.Name, s.Center.Z, s.ColorRgba, s.Residents, s.TerritoryStrength));
            Assert.Equal((site, "House", 6d, 5f, -3f, 0.5f, "ada"), (b.Id, b.WorksiteId, b.Position.Z, b.Pitch, b.Roll, b.Progress, b.OwnerPlayer));
            Assert.Equal((packet.Buildings[0].BuildingId, packet.Buildings[0].OwnerId, "modules", hash), (b.BuildingId, b.OwnerId, b.CatalogId, b.CatalogHash));
            Assert.Equal(("Wood=4", "Axe", 3d), (x.Costs, x.Tools, x.Size.Y));
            Assert.True(back.BuildingRightsActive);
        }

        [Fact]
        public void DashboardDecodesWhatItEncodes()
        {
            // HostMetrics and Metrics are filled through collection initializers on dictionaries
            // the packets create themselves.
            var packet = new GoapDashboardPacket { Mode = "city", ElapsedHours = 12.5, TimeScale = 2, HostMetrics = { ["tick"] = 3 } };
            packet.Services.Add(new ServiceStatus { ServiceId = "p1", Roles = "town", Connected = true, Units = 2, LastSeenSeconds = 0.5, Metrics = { ["plans"] = 9 } });
            packet.Settlements.Add(new SettlementStatus { Name = "Ash", StrategyId = "s", Owner = "ada", Residents = 4, Buildings = 2, UnderConstruction = 1, Stock = "Wood=3", Goal = "g", Needs = "n" });
            packet.Agents.Add(new AgentStatus { Name = "Bo", Settlement = "Ash", JobId = "builder", Activity = "walk", Goal = "eat", Hunger = 0.3f, Energy = 0.7f, Carry = "Wood", Owner = "" });
            var back = GoapDashboardPacket.Deserialize(packet.Serialize());
            // TimeScale and the tick metric come back as doubles.
            Assert.Equal(("city", 12.5, 2d, 3d), (back.Mode, back.ElapsedHours, back.TimeScale, back.HostMetrics["tick"]));
            var (v, s, a) = (back.Services.Single(), back.Settlements.Single(), back.Agents.Single());
            Assert.Equal(("p1", "town", true, 2, 0.5, 9d), (v.ServiceId, v.Roles, v.Connected, v.Units, v.LastSeenSeconds, v.Metrics["plans"]));
            Assert.Equal(("ada", 4, 2, 1, "Wood=3", "g", "n"), (s.Owner, s.Residents, s.Buildings, s.UnderConstruction, s.Stock, s.Goal, s.Needs));
            Assert.Equal(("Bo", "builder", "walk", "eat", 0.3f, 0.7f, "Wood"), (a.Name, a.JobId, a.Activity, a.Goal, a.Hunger, a.Energy, a.Carry));
        }

        [Fact]
        public void InspectDecodesWhatItEncodes()
        {
            var packet = new GoapInspectPacket();
            packet.Residents.Add(new ResidentInspect { Id = Guid.NewGuid(), Name = "Bo", Settlement = "Ash", JobId = "builder", Activity = "walk", Goal = "eat", Task = "t",
                StepProgress = 0.25f, Hunger = 0.3f, Energy = 0.7f, Carry = "Wood", Sleeping = true, HasPartner = true, PartnerId = Guid.NewGuid(), PartnerName = "Cy", AgeDays = 40, EquivalentAgeYears = 20 });
            packet.Buildings.Add(new BuildingInspect { Id = Guid.NewGuid(), Progress = 0.5f, Completed = true, WorksiteId = "House", Settlement = "Ash", Detail = "storage:Wood=3" });
            var back = GoapInspectPacket.Deserialize(packet.Serialize());
            var (r, b) = (back.Residents.Single(), back.Buildings.Single());
            // IsChild and HasHome were never set and come back false.
            Assert.Equal((packet.Residents[0].Id, "Bo", "t", 0.25f, "Wood", true, false, false, true), (r.Id, r.Name, r.Task, r.StepProgress, r.Carry, r.Sleeping, r.IsChild, r.HasHome, r.HasPartner));
            // AgeDays and EquivalentAgeYears come back as floats.
            Assert.Equal((packet.Residents[0].PartnerId, "Cy", 40f, 20f), (r.PartnerId, r.PartnerName, r.AgeDays, r.EquivalentAgeYears));
            Assert.Equal((0.5f, true, "House", "storage:Wood=3"), (b.Progress, b.Completed, b.WorksiteId, b.Detail));
        }

        [Fact]
        public void NpcSpeechLineParsesBackAndRenders()
        {
            // Format takes a prefix and a field map; the Job field is deliberately empty.
            string line = NpcSpeechKeys.Format("Guard", new Dictionary<string, string> { [NpcSpeechKeys.Rule] = "hello", [NpcSpeechKeys.Name] = "Bo Ash", [NpcSpeechKeys.Job] = "" });
            Assert.True(NpcSpeechKeys.TryParse(line, out string prefix, out var fields));
            Assert.Equal("[Guard] ", prefix);
            // The empty job field is dropped on the way through, and the prefix comes back
            // bracketed with a trailing space.
            Assert.Equal(new Dictionary<string, string> { ["rule"] = "hello", ["name"] = "Bo Ash" }, fields);
            // Lookup supplies template text only for the hello key in the rule section; Render
            // fills {name} from the parsed fields.
            string Lookup(string section, string key) => section == NpcSpeechKeys.RuleSection && key == "hello" ? "I am {name}." : null;
            Assert.Equal("I am Bo Ash.", NpcSpeechKeys.Render(fields, Lookup));
        }

        [Fact]
        public void CraftRecipeParsesWhatItFormats()
        {
            // ToolOptions lists alternatives: either Saw or Axe can fill the first tool slot.
            var recipe = new CraftRecipe { Id = "Saw", Seconds = 2.5f, Inputs = { ["Wood"] = 2 }, Outputs = { ["Plank"] = 3 }, Tools = { "Saw" }, ToolOptions = { new[] { "Saw", "Axe" } } };
            var back = CraftRecipe.Parse(CraftRecipe.Format(new[] { recipe })).Single();
            Assert.Equal(("Saw", 2.5f, 2, 3), (back.Id, back.Seconds, back.Inputs["Wood"], back.Outputs["Plank"]));
            // Accepted(0) returns the tools allowed for slot 0, taken from ToolOptions after the
            // round trip.
            Assert.Equal(new[] { "Saw", "Axe" }, back.Accepted(0));
        }
    }
}
