/*
 * Exercises the on-disk journals that keep building and craft requests until their final result is
 * acknowledged, along with several wire encodings and small helpers. Each test gets its own temp
 * directory, deleted in Dispose, and one identity whose Scope names the journal file. Results
 * carry the SHA-256 of the request bytes they answer. The journals report finals that contradict
 * each other, refuse a second open journal or an overflow with a capacity exception, and reject a
 * rewritten file on Verify.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using forever.RuntimeSupport;
using Xunit;

namespace Program.Tests.RuntimeSupport
{
    public class BuildingCraftRequestTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh folder and no
        /// journal files are shared.
        /// </summary>
        readonly string directory = Path.Combine(Path.GetTempPath(), "forever-journal-" + Guid.NewGuid().ToString("N"));
        readonly BuildingRequestIdentity identity = new BuildingRequestIdentity("Anna", "localhost", 7777, Guid.NewGuid());

        public void Dispose() { if (Directory.Exists(directory)) Directory.Delete(directory, true); }

        static byte[] Request(Guid id) => new BuildingClientRequest
        { Id = id, Action = BuildingClientAction.ContributeMaterials, Site = Guid.NewGuid(), IssuedUtcTicks = DateTime.UtcNow.Ticks }.Encode();

        /// <summary>
        /// Builds a result for the given id that carries the SHA-256 of the request bytes.
        /// </summary>
        static byte[] Result(Guid id, byte[] request, bool final, string reason) =>
            new BuildingClientResult { Id = id, Final = final, Reason = reason, RequestHash = SHA256.HashData(request) }.Encode();

        [Fact]
        public void Building_request_waits_on_disk_until_its_final_result_is_acknowledged()
        {
            var id = Guid.NewGuid();
            byte[] request = Request(id);
            using (var journal = new BuildingRequestJournal(directory, identity, 4))
            {
                journal.Add(request);
                // A non-final result makes RecordResult return false and leaves the entry open.
                Assert.False(journal.RecordResult(Result(id, request, false, "ok")));
                Assert.False(journal.ReadAll().Single().IsTerminal);
            }
            // After disposal the entry stays on disk under this identity, and a new journal
            // reopens it with the exact request bytes.
            Assert.True(BuildingRequestJournal.HasIdentity(directory, identity));
            using (var journal = new BuildingRequestJournal(directory, identity, 4))
            {
                Assert.Equal(request, journal.ReadAll().Single().RequestBytes);
                journal.RecordResult(Result(id, request, true, "ok"));
                Assert.True(journal.ReadAll().Single().IsTerminal);
                // Acknowledging the final result removes the entry, and once the journal is empty
                // and disposed, no identity remains in the directory.
                journal.Acknowledge(id);
                Assert.Empty(journal.ReadAll());
                // Repeating the final result for an acknowledged id returns true instead of
                // throwing.
                Assert.True(journal.RecordResult(Result(id, request, true, "ok")));
            }
            Assert.False(BuildingRequestJournal.HasAnyIdentity(directory));
        }

        [Fact]
        public void Building_results_that_contradict_the_record_conflict_and_ambiguous_ones_keep_it_open()
        {
            var id = Guid.NewGuid();
            byte[] request = Request(id);
            using var journal = new BuildingRequestJournal(directory, identity, 4);
            journal.Add(request);
            // The occupied final and the no_materials final after it both leave the entry open;
            // the ok that follows contradicts the record, so it throws and marks the entry as
            // conflicted.
            journal.RecordResult(Result(id, request, true, "occupied"));
            Assert.False(journal.ReadAll().Single().IsTerminal);
            journal.RecordResult(Result(id, request, true, "no_materials"));
            var error = Assert.Throws<InvalidOperationException>(() => journal.RecordResult(Result(id, request, true, "ok")));
            Assert.Equal("building_request_result_conflict", error.Message);
            Assert.True(journal.ReadAll().Single().IsConflicted);
            Assert.Equal("building_request_unmatched_result",
                Assert.Throws<InvalidOperationException>(() => journal.RecordResult(Result(Guid.NewGuid(), request, true, "ok"))).Message);
            // A request that reuses an id already held is refused, even though its bytes differ
            // because Request picks a new site.
            Assert.Throws<InvalidOperationException>(() => journal.Add(Request(id)));
        }

        [Fact]
        public void A_second_open_journal_or_a_full_one_reports_busy()
        {
            using var journal = new BuildingRequestJournal(directory, identity, 1);
            // The open journal holds the directory, so a second journal for the same identity
            // reports busy.
            Assert.Throws<BuildingRequestCapacityException>(() => new BuildingRequestJournal(directory, identity, 1));
            journal.Add(Request(Guid.NewGuid()));
            // With capacity 1, a single open request fills the journal.
            Assert.Throws<BuildingRequestCapacityException>(() => journal.Add(Request(Guid.NewGuid())));
            // Overwriting the journal file under the open journal makes Verify report invalid
            // data.
            File.WriteAllText(Path.Combine(directory, identity.Scope + ".journal"), "{}");
            Assert.Throws<InvalidDataException>(() => journal.Verify());
        }

        [Fact]
        public void Craft_journal_marks_a_second_different_final_result_as_conflict()
        {
            var intent = new CraftClientIntent { Context = PlayerCraftContext.Inventory, Recipe = "Rope", Cycles = 2, DefinitionHash = "h1", IssuedUtcTicks = CraftClientIntent.IssueTime(DateTime.UtcNow) };
            intent.Id = CraftClientIntent.NewId(intent.IssuedUtcTicks);
            byte[] request = intent.Encode();
            using var journal = new CraftRequestJournal(directory, identity, 4);
            journal.Add(request);
            // A final ok makes the craft entry terminal; a different final afterwards marks it as
            // conflicted, and here RecordResult does not throw.
            journal.RecordResult(new CraftClientIntentResult { Id = intent.Id, Final = true, Reason = "ok", RequestHash = SHA256.HashData(request) }.Encode());
            Assert.True(journal.ReadAll().Single().IsTerminal);
            journal.RecordResult(new CraftClientIntentResult { Id = intent.Id, Final = true, Reason = "missing_materials", RequestHash = SHA256.HashData(request) }.Encode());
            Assert.True(journal.ReadAll().Single().IsConflicted);
        }

        [Fact]
        public void Access_page_round_trips_within_its_size_bounds()
        {
            var query = new BuildingAccessQuery(Guid.NewGuid(), Guid.NewGuid(), Guid.Empty, BuildingAccessList.Builders, Guid.Empty, 2);
            var page = new BuildingAccessPage { Query = query, HasMore = true };
            // An empty page encodes to 69 bytes; the full page below adds 65 bytes for each of 32
            // entries.
            Assert.Equal(69, page.Encode().Length);
            for (int i = 0; i < BuildingAccessPage.MaxEntries; i++)
                page.Entries.Add(new BuildingAccessEntry { Principal = Guid.NewGuid(), Grant = Guid.NewGuid(), Name = new string('ä', 16) + "\u0007" });
            byte[] bytes = page.Encode();
            Assert.Equal(69 + 32 * 65, bytes.Length);
            var back = BuildingAccessPage.Decode(bytes);
            Assert.Equal((query.Id, BuildingAccessList.Builders, true), (back.Query.Id, back.Query.List, back.HasMore));
            // Lists finds the principal of the last entry in the decoded page.
            Assert.True(back.Lists(page.Entries[31].Principal));
            Assert.Equal(new string('ä', 16), back.Entries[0].Name);
            // A single trailing byte beyond the encoded length makes Decode refuse the page.
            Assert.Throws<FormatException>(() => BuildingAccessPage.Decode(bytes.Concat(new byte[1]).ToArray()));
        }

        [Fact]
        public void Requests_and_results_refuse_malformed_wire_data()
        {
            // This access grant is refused by Encode itself, before anything could be sent.
            Assert.Throws<FormatException>(() => new BuildingClientRequest
            { Id = Guid.NewGuid(), Action = BuildingClientAction.GrantBuildingAccess, Building = Guid.NewGuid(), IssuedUtcTicks = 1 }.Encode());
            // JSON with the unknown Extra property is refused instead of being ignored.
            Assert.Throws<FormatException>(() => BuildingClientRequest.Decode(System.Text.Encoding.UTF8.GetBytes("{\"Id\":\"" + Guid.NewGuid() + "\",\"Extra\":1}")));
            byte[] result = Result(Guid.NewGuid(), new byte[1], true, "ok");
            // With a one-byte request the encoded result is 54 bytes, and the result cut to 53
            // bytes is refused by DecodeResponse.
            Assert.Equal(54, result.Length);
            Assert.Throws<FormatException>(() => BuildingRequestJournal.DecodeResponse(result.Take(53).ToArray()));
            // A status that is both Completed and Active encodes but does not decode.
            Assert.Throws<FormatException>(() => PlayerCraftStatus.Decode(new PlayerCraftStatus { Phase = PlayerCraftPhase.Completed, Active = true }.Encode()));
        }

        [Fact]
        public void Craft_recipe_counts_tools_once_and_unknown_stock_as_missing()
        {
            var recipe = new PlayerCraftRecipeView
            {
                Inputs = { new PlayerCraftItem { Key = "Fiber", Amount = 3, Owned = 6 } },
                Tools = { new PlayerCraftItem { Key = "StoneBlade", Amount = 1, Owned = 1 } }
            };
            // Three fiber per cycle with six owned covers two cycles but not three, while the
            // single blade counts once rather than once per cycle.
            Assert.True(recipe.HasAll(2));
            Assert.False(recipe.HasAll(3));
            recipe.Tools[0].Owned = -1;
            // An Owned of -1 is treated as unknown stock, so even a single cycle fails.
            Assert.False(recipe.HasAll(1));
            // A result catalogue with reason ok reads back as succeeded.
            var catalog = PlayerCraftCatalog.Decode(new PlayerCraftCatalog { Action = PlayerCraftAction.Result, Reason = "ok" }.Encode());
            Assert.True(catalog.Succeeded);
        }

        [Fact]
        public void Harvest_prefers_the_tool_in_hand_and_picks_loose_stones_by_hand()
        {
            Assert.True(HarvestTools.ByHand("Rocks", "river_stone"));
            Assert.False(HarvestTools.ByHand("Trees", "deciduous"));
            // When the first predicate accepts PrimitiveStoneAxe, that axe is returned; when it
            // accepts nothing, Axe comes from the second. If the third predicate refuses
            // everything, no tool is found for the boulder, even though the first two accept all.
            Assert.Equal("PrimitiveStoneAxe", HarvestTools.UsableTool("Trees", "deciduous", t => t == "PrimitiveStoneAxe", t => t == "Axe", _ => true));
            Assert.Equal("Axe", HarvestTools.UsableTool("Trees", "deciduous", _ => false, t => t == "Axe", _ => true));
            Assert.Null(HarvestTools.UsableTool("Rocks", "boulder", _ => true, _ => true, _ => false));
            // The expected 1.5, to 5 decimals, equals the point's horizontal distance of 2 from
            // the vertical axis through the origin minus the 0.5 argument.
            Assert.Equal(1.5, TrunkReach.Distance(new Vector3(2, 5, 0), Vector3.UnitY, Vector3.Zero, Vector3.UnitY, 0.5f, 3f), 5);
        }
    }
}
