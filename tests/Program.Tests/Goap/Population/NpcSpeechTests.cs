/*
 * Tests a rule table that turns an NPC's speech context into a German sentence: rules are tried in
 * order, and the first match fills its text with terms. The first test builds the context from a
 * real world view. The second feeds handmade contexts to the default table. The third loads a
 * table from a JSON file, where a valid file replaces the rules and a broken one returns the
 * shared Default instance with one warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using forever.Goap.Agents;
using forever.Goap.Protocol;
using forever.Goap.Speech;
using Program.Tests.Goap.Agents;
using Xunit;

namespace Program.Tests.Goap.Population
{
    public class NpcSpeechTests
    {
        [Fact]
        public void ResidentOfTheWorldIntroducesItselfAndSaysWhatItDoes()
        {
            var world = new AgentWorld(AgentSim.Catalog, new TestPlanet(), AgentSim.Options());
            var settlement = world.CreateSettlement(AgentSim.Catalog.CapitalKindAt(0), new Vec3(0, TestPlanet.Radius, 0));
            world.Execute(new IntentMessage { CommandId = Guid.NewGuid(), ActorId = settlement, Kind = IntentKinds.SpawnResident, UnitKey = "towns" });
            var view = world.BuildView();
            // One SpawnResident intent yields exactly one resident, so Single finds it.
            var resident = view.Residents.Single();

            var context = NpcSpeechContext.FromResident(resident, view.Settlements.Single().Name);
            var said = NpcSpeechTable.Default.Say(context);

            Assert.Equal($"Hallo, mein Name ist {resident.Name}. Ich überlege gerade, was ich als Nächstes tue.", said);
            // Phrase returns key-value pairs; the one keyed rule names the matched rule, which is
            // resident_idle for a new resident without a task.
            Assert.Equal("resident_idle", NpcSpeechTable.Default.Phrase(context).First(p => p.Key == "rule").Value);
        }

        [Fact]
        public void FirstMatchingRuleAnswersWithItsTermsFilledIn()
        {
            var table = NpcSpeechTable.Default;
            // The local helper sets an empty Kind to resident before calling Describe, so rows
            // that set no kind are judged as residents; the ghost row keeps its own kind.
            string Say(NpcSpeechContext c) { c.Kind = c.Kind.Length > 0 ? c.Kind : "resident"; return table.Describe(c, out _); }

            Assert.Equal("Ich schlafe gerade zu Hause.", Say(new() { Sleeping = true, HasHome = true, Task = "sleep" }));
            Assert.Equal("Ich habe kein Bett und schlafe unter freiem Himmel.", Say(new() { Sleeping = true, Task = "sleep" }));
            // The sentence draws on both TaskTarget (the item gathered) and the goal text (the
            // building it is for).
            Assert.Equal("Ich hole Holz für den Bau eines Hauses.", Say(new() { Task = "gather", TaskTarget = "Wood", Goal = "do:gather_wood_for_House" }));
            // The carry text "Wood x3" is split into a count and an item, rendered as 3× before
            // the item.
            Assert.Equal("Ich räume 3× Holz ins Lager.", Say(new() { Task = "deposit", Carry = "Wood x3" }));
            Assert.Equal("Ich arbeite als Helfer am Bau eines Sägewerks.", Say(new() { Task = "construct", TaskTarget = "Sawmill" }));
            // With no task, sleep or carry, the needs values alone select the hunger sentence.
            Assert.Equal("Ich habe Hunger.", Say(new() { Hunger = 0.6f, Energy = 0.1f }));
            // A kind no rule matches falls through to the generic idle line.
            Assert.Equal("Ich habe gerade nichts zu tun.", Say(new() { Kind = "ghost" }));
            // Say, unlike Describe, builds a longer kind-specific line; the dragon case uses the
            // name and activity.
            Assert.Equal("Sterblicher! Ich bin Fafnir. Ich bewache meinen Hort. Komm nicht näher.",
                table.Say(new NpcSpeechContext { Kind = "dragon", Name = "Fafnir", Activity = "resting" }));
        }

        [Fact]
        public void TableFileReplacesRulesAndTermsOrFallsBackWhenBroken()
        {
            var path = Path.Combine(Path.GetTempPath(), "speech-" + Guid.NewGuid().ToString("N") + ".json");
            var warnings = new List<string>();
            try
            {
                // One rule matching construct tasks, whose {building} term is filled from
                // TaskTarget.
                File.WriteAllText(path, @"{ ""rules"": [ { ""id"": ""build"", ""task"": ""construct"", ""text"": ""Ich baue {building}."" } ] }");
                var table = NpcSpeechTable.Load(path, warnings.Add);
                // After the first load, the file is overwritten with a rule holding a non-boolean
                // sleeping value, so the table already loaded must stay unaffected.
                File.WriteAllText(path, @"{ ""rules"": [ { ""sleeping"": ""maybe"" } ] }");

                // stone_wall renders as "stone wall", so the term turns underscores into spaces;
                // the out value is the id of the matched rule.
                Assert.Equal("Ich baue stone wall.", table.Describe(new NpcSpeechContext { Task = "construct", TaskTarget = "stone_wall" }, out var rule));
                Assert.Equal("build", rule);
                // Loading the broken file returns the Default instance itself, and the warning
                // callback fires exactly once.
                Assert.Same(NpcSpeechTable.Default, NpcSpeechTable.Load(path, warnings.Add));
                Assert.Single(warnings);
            }
            finally { File.Delete(path); }
        }
    }
}
