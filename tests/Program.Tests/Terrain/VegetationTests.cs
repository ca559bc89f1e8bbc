/*
 * Tests vegetation in three parts: seeded scatter generation, the delta set that records removals
 * and plantings on top of it, and the binary and text formats around them. The scatter test runs
 * on the shared seeded world: it generates a rock cell twice to show the output is repeatable,
 * then removes one instance and plants another through the delta set and reads back the merged
 * view. The delta tests work on a hand-built cell and check authority against display masks,
 * respawn and expiry deadlines, growth, clock stamps and the codec's wire format. The last two
 * tests cover the vegetation id string and the hash-checked JSON document that adds species to the
 * catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using forever.Terrain;
using Newtonsoft.Json.Linq;
using Xunit;
using Codec = forever.Terrain.VegetationDeltaCodec;

namespace Program.Tests.Terrain
{
    [Collection(TerrainWorldCollection.Name)]
    public class VegetationScatterTests
    {
        private readonly TerrainWorld world;
        public VegetationScatterTests(TerrainWorld world) { this.world = world; }

        [Fact]
        public void ScatterIsDeterministicAndMergesDeltas()
        {
            PlanetTerrain terrain = world.Terrain;
            var scatter = new VegetationScatter(terrain);
            // The scatter works on icosphere cells of depth 5, and every cell query below uses
            // that depth.
            Assert.Equal(5, scatter.CellDepth);
            const VegetationLayer layer = VegetationLayer.Rocks;
            var cells = new List<ChunkKey>();
            // Collects the depth-5 cells within 0.2 of a land direction, so the chosen cell is on
            // land and can hold rocks.
            IcoSphere.Query(terrain.FindLandDirection(new Vec3d(0.3, 0.2, 1)), 0.2, scatter.CellDepth, cells);
            // A cell with at least two rocks is needed so that one can be removed while others
            // stay to check ordering.
            ChunkKey cell = cells.Find(c => scatter.GetGeneratedCell(c, layer).Length >= 2);
            VegetationInstance[] generated = scatter.GetGeneratedCell(cell, layer);
            Assert.NotEmpty(generated);

            // A second scatter on the same terrain must yield the same instances, so generation
            // depends only on terrain and cell, not on scatter state.
            VegetationInstance[] again = new VegetationScatter(terrain).GetGeneratedCell(cell, layer);
            Assert.Equal(generated.Length, again.Length);
            for (int i = 0; i < generated.Length; i++)
            {
                VegetationInstance v = generated[i];
                Assert.Equal((v.Position, v.Species, v.Index, v.Scale, v.Yaw), (again[i].Position, again[i].Species, again[i].Index, again[i].Scale, again[i].Yaw));
                Assert.Equal(layer, scatter.Catalog[v.Species].Layer);
                // Each instance sits on the ground: its distance from the centre is the planet
                // radius plus the terrain height in its direction.
                Assert.Equal(terrain.Radius + terrain.Height(v.Position), v.Position.Length, 6);
                Assert.Equal(cell, IcoSphere.Locate(v.Position, scatter.CellDepth));
                Assert.False(v.IsPlanted);
                // Generated indices rise strictly, which lets deltas address an instance by index
                // alone.
                if (i > 0) Assert.True(v.Index > generated[i - 1].Index);
            }

            VegetationInstance first = generated[0];
            scatter.Deltas.Apply(new VegetationDelta { Id = Guid.NewGuid(), Cell = cell, Layer = layer, Index = first.Index, State = VegetationDeltaState.Removed });
            // With no planting yet in this cell and layer, the next planted index is the base
            // value that keeps planted indices apart from generated ones.
            int index = scatter.Deltas.NextPlantedIndex(cell, layer);
            Assert.Equal(VegetationDelta.PlantedIndexBase, index);
            var planted = new VegetationDelta
            {
                Id = Guid.NewGuid(), Cell = cell, Layer = layer, Index = index, State = VegetationDeltaState.Planted,
                Species = first.Species, Position = first.Position, Scale = 2f
            };
            scatter.Deltas.Apply(planted);
            VegetationInstance[] merged = scatter.GetCell(cell, layer);
            // One removal and one planting cancel out, so the merged cell has the generated count
            // again.
            Assert.Equal(generated.Length, merged.Length);
            Assert.DoesNotContain(merged, v => v.Index == first.Index);
            Assert.False(scatter.TryGetInstance(cell, layer, first.Index, out _));
            Assert.True(scatter.TryGetInstance(cell, layer, index, out VegetationInstance sapling));
            Assert.True(sapling.IsPlanted);
            Assert.Equal((first.Position, 2f), (sapling.Position, sapling.Scale));
            // CreatePlanted with the same delta reproduces the sapling's yaw, so a planted
            // instance looks the same every time it is built.
            Assert.Equal(sapling.Yaw, scatter.CreatePlanted(planted, 0).Yaw);

            // Removing the removal delta restores the generated instance in the merged view.
            Assert.True(scatter.Deltas.Remove(cell, layer, first.Index));
            Assert.Contains(scatter.GetCell(cell, layer), v => v.Index == first.Index);
            // A cell at another depth is refused by GetCell with an exception, while
            // TryGetInstance just reports false for it.
            Assert.Throws<ArgumentException>(() => scatter.GetCell(cell.Parent, layer));
            Assert.False(scatter.TryGetInstance(cell.Parent, layer, first.Index, out _));
        }
    }

    public class VegetationDeltaTests
    {
        private static readonly ChunkKey Cell = new ChunkKey(2, 3, 13);

        /// <summary>
        /// Builds a delta in the fixed bushes cell whose Guid is derived from its index, so two
        /// calls with the same arguments compare equal. PlantedAt 0 and MatureAt 100 are the growth
        /// window used below.
        /// </summary>
        private static VegetationDelta Delta(int index, VegetationDeltaState state, long respawnAt = 0) => new VegetationDelta
        {
            Id = new Guid(index, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10), Cell = Cell, Layer = VegetationLayer.Bushes, Index = index,
            State = state, Species = 5, Position = new Vec3d(1, 2, 3), Scale = 1.25f, PlantedAt = 0, MatureAt = 100, RespawnAt = respawnAt
        };

        [Fact]
        public void DeltaSetKeepsAuthorityMasksAndDeadlines()
        {
            var set = new VegetationDeltaSet();
            var changed = new List<(ChunkKey, VegetationLayer)>();
            // Changed fires once per cell and layer that actually changed, so the list counts real
            // updates.
            set.Changed += (c, l) => changed.Add((c, l));
            VegetationDelta removed = Delta(5, VegetationDeltaState.Removed, 1000);
            VegetationDelta planted = Delta(1048576, VegetationDeltaState.Planted, 5000);
            set.Apply(removed);
            set.Apply(planted);
            set.Apply(Delta(1048580, VegetationDeltaState.Planted));
            Assert.Equal(3, set.Count);
            Assert.Equal(3, changed.Count);
            // The next planted index is one past the highest planted one: 1048580 gives 1048581,
            // and the gap at 1048577 to 1048579 is not reused.
            Assert.Equal(1048581, set.NextPlantedIndex(Cell, VegetationLayer.Bushes));
            Assert.Equal(2, set.PlantedCount(Cell, VegetationLayer.Bushes));
            Assert.True(set.IsRemoved(Cell, VegetationLayer.Bushes, 5));

            // The version is positive once the cell holds deltas; an unknown cell and layer gives
            // false and version 0.
            Assert.True(set.TryGetCell(Cell, VegetationLayer.Bushes, out VegetationDelta[] snapshot, out int version));
            Assert.True(version > 0);
            set.TryGetCell(Cell, VegetationLayer.Bushes, out VegetationDelta[] cached, out _);
            // While the cell is unchanged, TryGetCell hands back the same cached array instead of
            // building a new one.
            Assert.Same(snapshot, cached);
            Assert.False(set.TryGetCell(Cell, VegetationLayer.Trees, out _, out int none));
            Assert.Equal(0, none);

            // A display mask wins over the authoritative delta at its index until it is cleared.
            set.SetSuppressed(new[] { Delta(1048580, VegetationDeltaState.Removed) });
            Assert.True(set.IsRemoved(Cell, VegetationLayer.Bushes, 1048580));
            // The mask leaves the authoritative deltas in place: the snapshot still holds all
            // three.
            Assert.Equal(3, set.Snapshot().Count);
            // The masked planting drops out of the planted snapshot, leaving one of the two
            // plantings of species 5.
            Assert.Single(set.SnapshotPlanted(new HashSet<short> { 5 }));
            set.SetSuppressed(Array.Empty<VegetationDelta>());
            Assert.False(set.IsRemoved(Cell, VegetationLayer.Bushes, 1048580));

            var due = new List<VegetationDelta>();
            // A respawn is due once now reaches RespawnAt: 999 is too early, 1000 returns the
            // removal whose deadline is 1000.
            set.DueRespawns(due, 999);
            Assert.Empty(due);
            set.DueRespawns(due, 1000);
            Assert.Equal(new[] { removed }, due);
            due.Clear();
            // For a planting, RespawnAt serves as the expiry, so only the planting stamped 5000 is
            // due at 5000.
            set.DueExpiries(due, 5000);
            Assert.Equal(new[] { planted }, due);
            var growing = new List<(ChunkKey, VegetationLayer)>();
            // At time 50 the plantings with MatureAt 100 are still growing, so their cell and
            // layer are listed once.
            set.GrowingCells(growing, 50);
            Assert.Equal(new[] { (Cell, VegetationLayer.Bushes) }, growing);

            // Re-sending the same state changes nothing; an empty snapshot drops the cell.
            changed.Clear();
            set.ReplaceAll(set.Snapshot());
            Assert.Empty(changed);
            set.ReplaceAll(Array.Empty<VegetationDelta>());
            Assert.Equal(new[] { (Cell, VegetationLayer.Bushes) }, changed);
            Assert.Equal(0, set.Count);
            Assert.False(set.Remove(Cell, VegetationLayer.Bushes, 5));
        }

        [Fact]
        public void GrowthAndClockStampsFollowTheirWorkedExamples()
        {
            VegetationDelta planted = Delta(1048576, VegetationDeltaState.Planted);
            // Halfway through the window from 0 to 100 the growth is 0.575; before planting it
            // stays at SeedlingScale and from MatureAt on it is 1.
            Assert.Equal(0.575f, planted.Growth(50), 5);
            Assert.Equal(VegetationDelta.SeedlingScale, planted.Growth(-10));
            Assert.Equal(1f, planted.Growth(100));
            // A removal delta does not grow, so it reports full size.
            Assert.Equal(1f, Delta(5, VegetationDeltaState.Removed).Growth(50));
            Assert.True(planted.IsGrowing(99));
            Assert.False(planted.IsGrowing(100));

            // Each stamp is the time floored to a grid of rate times step: 2500 on the 1000 grid
            // gives 2000, and -1 gives -1000 because flooring goes down, not toward zero.
            Assert.Equal(2000, VegetationDeltaSet.GrowthStampAt(2500, 1.0, 1000));
            Assert.Equal(-1000, VegetationDeltaSet.GrowthStampAt(-1, 1.0, 1000));
            // Rate 1.5 with step 1000 makes a 1500 grid, so 2600 floors to 1500; rate 0 returns
            // the time unchanged.
            Assert.Equal(1500, VegetationDeltaSet.GrowthStampAt(2600, 1.5, 1000));
            Assert.Equal(7, VegetationDeltaSet.GrowthStampAt(7, 0.0, 1000));
            Assert.Throws<ArgumentOutOfRangeException>(() => VegetationDeltaSet.GrowthStampAt(7, -1.0, 1000));
            Assert.Throws<ArgumentOutOfRangeException>(() => VegetationDeltaSet.GrowthStampAt(7, 1.0, 0));

            var set = new VegetationDeltaSet();
            set.SynchronizeClock(1_000_000, false, 2.0);
            Assert.Equal(1_000_000, set.Now);
            // A NaN rate is refused and leaves the clock exactly as the previous call set it.
            Assert.Throws<ArgumentOutOfRangeException>(() => set.SynchronizeClock(5, false, double.NaN));
            Assert.Equal((1_000_000L, 2.0), (set.Now, set.ClockRate));
            // Now 1,000,000 already lies on the 2000 grid of rate 2 times step 1000, so the stamp
            // equals now.
            Assert.Equal(1_000_000, set.GrowthStamp(1000));
            // World hours convert to milliseconds: 1.5 hours times 3,600,000 gives 5,400,000.
            Assert.Equal(5_400_000, Codec.WorldMilliseconds(1.5));
            Assert.Throws<ArgumentOutOfRangeException>(() => Codec.WorldMilliseconds(-1));
            Assert.Throws<ArgumentOutOfRangeException>(() => Codec.WorldMilliseconds(double.NaN));
        }

        [Fact]
        public void CodecRoundTripsEntriesAndAppliesThem()
        {
            var entries = new List<Codec.Entry>
            {
                new Codec.Entry { Operation = Codec.Operation.Upsert, Delta = Delta(1048576, VegetationDeltaState.Planted, 5000) },
                new Codec.Entry { Operation = Codec.Operation.Delete, Delta = Delta(5, VegetationDeltaState.Removed) },
            };
            // Passing the world-clock domain selects format 2, which carries a domain byte.
            byte[] world = Codec.Encode(123456, false, entries, Codec.ClockDomain.WorldClock);
            Assert.Equal(2, world[0]);
            // Format 2 is a 15-byte header followed by 87 bytes per entry, so two entries make 189
            // bytes.
            Assert.Equal(15 + 2 * 87, world.Length);
            var decoded = new List<Codec.Entry>();
            Codec.Decode(world, out long now, out bool replaceAll, decoded, out Codec.ClockDomain domain);
            Assert.Equal((123456L, false, Codec.ClockDomain.WorldClock), (now, replaceAll, domain));
            // Decoding gives back entries equal to the ones encoded, in the same order.
            Assert.Equal(entries, decoded);

            // Wall-clock payloads keep the legacy format 1 without a domain byte.
            byte[] wall = Codec.Encode(7, true, entries);
            Assert.Equal(1, wall[0]);
            Assert.Equal(world.Length - 1, wall.Length);
            decoded.Clear();
            Codec.Decode(wall, out now, out replaceAll, decoded, out domain);
            Assert.Equal((7L, true, Codec.ClockDomain.WallClock), (now, replaceAll, domain));

            var set = new VegetationDeltaSet();
            set.Apply(entries[1].Delta);
            // An incremental apply adds the upsert and carries out the delete, leaving only the
            // planting.
            Codec.Apply(set, false, decoded);
            Assert.Equal(new[] { entries[0].Delta }, set.Snapshot());
            set.Apply(Delta(9, VegetationDeltaState.Removed));
            // A full snapshot ignores deletes and drops whatever it does not name.
            Codec.Apply(set, true, decoded);
            Assert.Equal(new[] { entries[0].Delta }, set.Snapshot());
        }

        [Fact]
        public void CodecRefusesBadInput()
        {
            var entries = new List<Codec.Entry> { new Codec.Entry { Delta = Delta(3, VegetationDeltaState.Removed) } };
            var sink = new List<Codec.Entry>();
            // An unknown format byte, and a format-2 payload made of these bytes, are both refused
            // as invalid data.
            Assert.Throws<InvalidDataException>(() => Codec.Decode(new byte[] { 3, 0 }, out _, out _, sink));
            Assert.Throws<InvalidDataException>(() => Codec.Decode(new byte[] { 2, 7, 0 }, out _, out _, sink));
            byte[] negative = Codec.Encode(0, false, new List<Codec.Entry>());
            // Overwrites the trailing four bytes of an entry-less payload with -1; that negative
            // value must be refused.
            BitConverter.GetBytes(-1).CopyTo(negative, negative.Length - 4);
            Assert.Throws<InvalidDataException>(() => Codec.Decode(negative, out _, out _, sink));
            byte[] good = Codec.Encode(0, false, entries);
            // Cutting one byte off a valid payload ends the stream early.
            Assert.Throws<EndOfStreamException>(() => Codec.Decode(good[..^1], out _, out _, sink));
            good[14 + 1 + 16] = 20; // cell face
            // Out-of-range content inside an entry is refused with ArgumentOutOfRangeException,
            // not InvalidDataException.
            Assert.Throws<ArgumentOutOfRangeException>(() => Codec.Decode(good, out _, out _, new List<Codec.Entry>()));
            // Only defined clock domains can be encoded.
            Assert.Throws<ArgumentOutOfRangeException>(() => Codec.Encode(0, false, entries, (Codec.ClockDomain)9));
        }

        [Fact]
        public void VegetationIdsFormatParseAndRefuseBadIds()
        {
            ChunkKey.TryParse("3-012", out var cell);
            string id = VegetationId.Format(cell, VegetationLayer.Rocks, 17);
            // The id is the prefix veg, the cell id, the layer as a number (Rocks is 2) and the
            // index, joined by colons.
            Assert.Equal("veg:3-012:2:17", id);
            Assert.True(VegetationId.IsVegetation(id));
            Assert.True(VegetationId.TryParse(id, out var parsed, out var layer, out int index));
            Assert.Equal((cell, VegetationLayer.Rocks, 17), (parsed, layer, index));

            // Refused forms: null, another prefix, a missing part, a malformed cell, a layer
            // number out of range, a negative or non-numeric index, and an index too long to fit.
            foreach (string bad in new[] { null, "tree:3-0:1:2", "veg:3-0:1", "veg:3-9:1:2", "veg:3-0:5:2", "veg:3-0:1:-1", "veg:3-0:1:x", "veg:3-0:1:2" + new string('0', 60) })
            {
                Assert.False(VegetationId.TryParse(bad, out _, out layer, out _), bad);
                // A failed parse leaves the layer at its default, Trees.
                Assert.Equal(VegetationLayer.Trees, layer);
            }
            // The prefix check is case-sensitive.
            Assert.False(VegetationId.IsVegetation("VEG:3-0:1:2"));
        }

        /// <summary>
        /// Builds a minimal details document with one rock entry at the given index; extra is
        /// spliced in before the details array.
        /// </summary>
        private static string Document(int version, int index, string extra = "")
        {
            return "{\"schema\":\"forever.terrain-details\",\"version\":" + version + ",\"baseCatalog\":\"legacy-v1\"" + extra +
                ",\"details\":[{\"index\":" + index + ",\"Key\":\"craftpix_stone_stone_01\",\"Category\":\"rock\",\"Climate\":\"temperate\"," +
                "\"CenterX\":0.3,\"CenterZ\":0,\"SizeX\":2,\"SizeY\":1,\"SizeZ\":2,\"GroundMinY\":0}]}";
        }

        [Fact]
        public void TerrainDetailsDocumentParsesOnlyVerifiedJsonIntoCatalog()
        {
            int first = VegetationCatalog.CreateDefault().Count;
            string json = Document(1, first);
            // The content hash is 64 lowercase hex characters, and Parse accepts a document only
            // with the hash of its exact text.
            string hash = TerrainDetailsDocument.ContentHash(json);
            Assert.Matches("^[0-9a-f]{64}$", hash);
            TerrainDetailsDocument document = TerrainDetailsDocument.Parse(json, hash);
            Assert.Equal((json, hash, false), (document.Json, document.Hash, document.HasClimateBiomes));
            // The new entry takes the slot right after the default species, so the catalog grows
            // by one.
            Assert.Equal(first + 1, document.Catalog.Count);
            VegetationSpecies rock = document.Catalog[first];
            Assert.Equal(("craftpix_stone_stone_01", VegetationLayer.Rocks, VegetationCollisionProfiles.RockFootprint), (rock.Id, rock.Layer, rock.CollisionProfile));
            // SizeX 2 with CenterX 0.3 and SizeZ 2: the inscribed radius is 0.7, the height max(1, 1.4).
            Assert.Equal((0.7f, 1.4f), (rock.ColliderRadius, rock.ColliderHeight));
            Assert.Contains(first, document.Catalog.SpeciesOf(VegetationLayer.Rocks));
            Assert.Equal("assets/thirdparty/craftpix/generated/craftpix_stone_stone_01.prefab", TerrainDetailsDocument.PrefabPath(rock.Id));

            string climate = TerrainDetailsDocument.SelectClimateBiomes(document, "climate-ecotones-v1");
            // Selecting climate biomes rewrites the document as version 2, and parsing that
            // rewrite reports climate biomes.
            TerrainDetailsDocument upgraded = TerrainDetailsDocument.Parse(climate, TerrainDetailsDocument.ContentHash(climate));
            Assert.True(upgraded.HasClimateBiomes);
            Assert.Equal(2, JObject.Parse(climate).Value<int>("version"));
            string legacy = TerrainDetailsDocument.LegacyJson;
            // The legacy document adds no species to the default catalog.
            Assert.Equal(first, TerrainDetailsDocument.Parse(legacy, TerrainDetailsDocument.ContentHash(legacy)).Catalog.Count);

            // An uppercase hash or a single added space fails the check, so the text must match
            // byte for byte.
            Assert.Throws<FormatException>(() => TerrainDetailsDocument.Parse(json, TerrainDetailsDocument.ContentHash(json).ToUpperInvariant()));
            Assert.Throws<FormatException>(() => TerrainDetailsDocument.Parse(json + " ", TerrainDetailsDocument.ContentHash(json)));
            // Also refused: an index that skips the next free slot, version 4, and a version-1
            // document that names a biome model.
            foreach (string bad in new[] { Document(1, first + 1), Document(4, first), Document(1, first, ",\"biomeModel\":\"climate-ecotones-v1\"") })
                Assert.Throws<FormatException>(() => TerrainDetailsDocument.Parse(bad, TerrainDetailsDocument.ContentHash(bad)));
            string badKey = Document(1, first).Replace("craftpix_stone_stone_01", "craftpix_Stone");
            // Keys that break the expected pattern, here by an uppercase letter, fail with
            // ArgumentException, and PrefabPath refuses keys that contain a parent-folder step.
            Assert.Throws<ArgumentException>(() => TerrainDetailsDocument.Parse(badKey, TerrainDetailsDocument.ContentHash(badKey)));
            Assert.Throws<ArgumentException>(() => TerrainDetailsDocument.PrefabPath("craftpix_../x"));
        }
    }
}
