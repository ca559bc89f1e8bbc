/*
 * Checks two chunked transfer protocols for asset metadata sets. Buildable assets must arrive in
 * order, and an error frame can end them. Item model metadata may arrive in any order and is
 * checked against a hash on completion. Assets builds sets with seeded random ids and
 * incompressible provenance, so each payload spans several chunks. Each test feeds chunks to an
 * assembler under a fixed clock and reads back the status and reason it reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using forever.Networking.Assets;
using Xunit;

namespace Program.Tests.Networking
{
    public class AssetTransferTests
    {
        /// <summary>
        /// A fixed clock makes the assemblers' timeout checks deterministic.
        /// </summary>
        static readonly DateTime Now = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        // Random provenance text keeps the content from compressing below one chunk.
        static NetAssetDataSet Assets(IEnumerable<string> names, bool buildable, int seed)
        {
            var random = new Random(seed);
            var set = new NetAssetDataSet();
            foreach (string name in names)
            {
                // Drawing from a seeded Random makes each test's ids and provenance reproducible.
                byte[] id = new byte[16], noise = new byte[600];
                random.NextBytes(id); random.NextBytes(noise);
                set.Assets.Add(new NetAssetData { Id = new Guid(id).ToString("D"), Name = name, assetBundleName = "bundle", isBuildable = buildable, provenanceJson = Convert.ToBase64String(noise) });
            }
            return set;
        }

        [Fact]
        public void BuildableAssetSetIsChunkedAndReassembledInOrder()
        {
            NetAssetDataSet set = Assets(Enumerable.Range(0, 300).Select(i => "Asset " + i), true, 1);
            Guid transfer = Guid.NewGuid();
            IReadOnlyList<byte[]> chunks = BuildableAssetsProtocol.EncodeAssets(transfer, set);
            Assert.True(chunks.Count > 1);

            var assembler = new BuildableAssetsAssembler();
            for (int i = 0; i < chunks.Count - 1; i++)
                Assert.Equal(ItemAssetMetadataStatus.Incomplete, assembler.Accept(chunks[i], Now).Status);
            ItemAssetMetadataResult done = assembler.Accept(chunks[chunks.Count - 1], Now);
            Assert.Equal(ItemAssetMetadataStatus.Complete, done.Status);
            Assert.Equal(transfer, done.TransferId);
            Assert.Equal(set.Assets.Select(a => (a.Id, a.Name, a.provenanceJson)), done.Assets.Assets.Select(a => (a.Id, a.Name, a.provenanceJson)));
            // Once complete, the assembler is idle, so a replayed first chunk of the finished
            // transfer is reported as stale.
            Assert.False(assembler.InProgress);

            ItemAssetMetadataResult late = assembler.Accept(chunks[0], Now);
            Assert.Equal((ItemAssetMetadataStatus.Failed, "stale_transfer"), (late.Status, late.Reason));
        }

        [Fact]
        public void BuildableTransfersRefuseDisorderErrorsAndBadSets()
        {
            IReadOnlyList<byte[]> chunks = BuildableAssetsProtocol.EncodeAssets(Guid.NewGuid(), Assets(Enumerable.Range(0, 300).Select(i => "A" + i), true, 2));
            // A fresh assembler given the second chunk before the first fails with chunk_order.
            Assert.Equal("chunk_order", new BuildableAssetsAssembler().Accept(chunks[1], Now).Reason);

            Guid transfer = Guid.NewGuid();
            // An encoded error frame ends the transfer as Failed and carries the sender's reason
            // and transfer id.
            ItemAssetMetadataResult error = new BuildableAssetsAssembler().Accept(BuildableAssetsProtocol.EncodeError(transfer, "asset_limit"), Now);
            Assert.Equal((ItemAssetMetadataStatus.Failed, transfer, "asset_limit"), (error.Status, error.TransferId, error.Reason));

            // Non-buildable assets are refused when encoding with InvalidDataException, while
            // Validate returns a reason string instead.
            Assert.Equal("asset_invalid", Assert.Throws<InvalidDataException>(() => BuildableAssetsProtocol.EncodeAssets(transfer, Assets(new[] { "Chest" }, false, 3))).Message);
            // "Chest" and "chest" count as duplicates, so the name comparison ignores case.
            Assert.Equal("asset_duplicate", BuildableAssetsProtocol.Validate(Assets(new[] { "Chest", "chest" }, true, 4)));
        }

        [Fact]
        public void ItemMetadataAssemblesChunksInAnyOrder()
        {
            NetAssetDataSet set = Assets(ItemAssetMetadataProtocol.ModelAssetNames, false, 5);
            // Decoding a freshly encoded request must not throw.
            ItemAssetMetadataProtocol.DecodeRequest(ItemAssetMetadataProtocol.EncodeRequest());
            IReadOnlyList<byte[]> chunks = ItemAssetMetadataProtocol.EncodeAssets(Guid.NewGuid(), set);
            Assert.True(chunks.Count > 1);

            var assembler = new ItemAssetMetadataAssembler();
            ItemAssetMetadataResult result = null;
            // Chunks are fed in reverse, and the result still lists the names in ModelAssetNames
            // order.
            foreach (byte[] chunk in chunks.Reverse()) result = assembler.Accept(chunk, Now);
            Assert.Equal(ItemAssetMetadataStatus.Complete, result.Status);
            Assert.Equal(ItemAssetMetadataProtocol.ModelAssetNames, result.Assets.Assets.Select(a => a.Name));
        }

        [Fact]
        public void ItemMetadataRefusesIncompleteTamperedRepeatedAndLateTransfers()
        {
            NetAssetDataSet set = Assets(ItemAssetMetadataProtocol.ModelAssetNames, false, 6);
            set.Assets.RemoveAt(0);
            // The set must contain every model name. Removing one gives asset_missing, and adding
            // a name outside the list gives asset_invalid.
            Assert.Equal("asset_missing", ItemAssetMetadataProtocol.Validate(set));
            set.Assets.Add(new NetAssetData { Id = Guid.NewGuid().ToString("D"), Name = "Assets/elsewhere.prefab", assetBundleName = "b" });
            Assert.Equal("asset_invalid", ItemAssetMetadataProtocol.Validate(set));

            IReadOnlyList<byte[]> chunks = ItemAssetMetadataProtocol.EncodeAssets(Guid.NewGuid(), Assets(ItemAssetMetadataProtocol.ModelAssetNames, false, 7));
            var assembler = new ItemAssetMetadataAssembler();
            byte[] tampered = (byte[])chunks[chunks.Count - 1].Clone();
            // Flipping one bit in the last chunk lets every chunk arrive but fails the hash check
            // on completion.
            tampered[tampered.Length - 1] ^= 1;
            for (int i = 0; i < chunks.Count - 1; i++) assembler.Accept(chunks[i], Now);
            Assert.Equal("hash_mismatch", assembler.Accept(tampered, Now).Reason);

            chunks = ItemAssetMetadataProtocol.EncodeAssets(Guid.NewGuid(), Assets(ItemAssetMetadataProtocol.ModelAssetNames, false, 8));
            // After the hash failure the same assembler accepts a new transfer. Sending its first
            // chunk twice is reported as a duplicate.
            Assert.Equal(ItemAssetMetadataStatus.Incomplete, assembler.Accept(chunks[0], Now).Status);
            Assert.Equal("duplicate_chunk", assembler.Accept(chunks[0], Now).Reason);

            chunks = ItemAssetMetadataProtocol.EncodeAssets(Guid.NewGuid(), Assets(ItemAssetMetadataProtocol.ModelAssetNames, false, 9));
            assembler.Accept(chunks[0], Now);
            Assert.Null(assembler.CheckTimeout(Now.AddSeconds(59)));
            // The transfer expires between 59 and 61 seconds after its last chunk, and expiry
            // clears InProgress.
            Assert.Equal("expired", assembler.CheckTimeout(Now.AddSeconds(61)).Reason);
            Assert.False(assembler.InProgress);
        }
    }
}
