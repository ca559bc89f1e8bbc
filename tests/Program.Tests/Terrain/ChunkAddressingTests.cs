/*
 * Covers chunk addressing on the subdivided sphere: parsing and building keys, parent and child
 * links, and ancestry. It also covers locating and querying chunks by direction, with their input
 * checks, and the LOD coverage that decides when a chunk may be released while its selected
 * children load.
 */
using System;
using System.Collections.Generic;
using forever.Terrain;
using Xunit;

namespace Program.Tests.Terrain
{
    public class ChunkAddressingTests
    {
        [Fact]
        public void ChunkKeysAndIcoSphereLookupAgree()
        {
            // Digit k after the dash sits at bit 2k, so digits 0, 1 and 2 give 0 + 4 + 32 = 36.
            // The parent, without the last digit, has path 4.
            Assert.True(ChunkKey.TryParse("3-012", out var key));
            Assert.Equal(36UL, key.Path);
            Assert.Equal("3-012", key.Id);
            Assert.Equal("3-01", key.Parent.Id);
            Assert.Equal(4UL, key.Parent.Path);
            // Child(2) of that depth-2 parent adds 2 shifted by 4 bits, restoring 36.
            Assert.Equal(key, key.Parent.Child(2));
            Assert.True(key.Parent.IsAncestorOf(key));
            // Ancestry is strict, and a root-4 key is not an ancestor of this root-3 key.
            Assert.False(key.IsAncestorOf(key));
            Assert.False(new ChunkKey(4, 0, 0).IsAncestorOf(key));

            Vec3d center = IcoSphere.Center(key);
            // Locate ignores direction length, so the centre scaled by 6000 finds the same chunk.
            // One depth shallower finds its parent.
            Assert.Equal(key, IcoSphere.Locate(center * 6000.0, key.Depth));
            Assert.Equal(key.Parent, IcoSphere.Locate(center, key.Depth - 1));
            var hits = new List<ChunkKey>();
            IcoSphere.Query(center, 0.0, key.Depth, hits);
            Assert.Contains(key, hits);
            Assert.All(hits, k => Assert.Equal(key.Depth, k.Depth));
            var nearest = IcoSphere.QueryNearest(center * 100.0, IcoSphere.CapRadius(key), key.Depth);
            Assert.Equal(0.0, nearest[0].distanceSquared);
            Assert.Contains(nearest, n => n.key == key && n.distanceSquared == 0.0);
            Assert.Equal(9, IcoSphere.DepthForSpacing(6000, 16, 1));
            // Each depth halves edge length, so depth 3 is one eighth of depth 0.
            Assert.Equal(IcoSphere.EdgeLength(0, 2000) / 8, IcoSphere.EdgeLength(3, 2000), 9);
        }

        [Fact]
        public void BadKeysAndQueriesAreRefused()
        {
            // These are refused: null, empty, no root, a non-numeric root, root 20, digit 4, and
            // 31 digits, which is past MaxDepth. Failure leaves the out value at default.
            foreach (string id in new[] { null, "", "-01", "x-0", "20-0", "3-014", "3-" + new string('0', 31) })
            {
                Assert.False(ChunkKey.TryParse(id, out var parsed), id);
                Assert.Equal(default(ChunkKey), parsed);
            }
            Assert.True(ChunkKey.TryParse("5-", out var root));
            Assert.Equal(0, root.Depth);
            Assert.Throws<ArgumentOutOfRangeException>(() => new ChunkKey(20, 0, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => new ChunkKey(0, ChunkKey.MaxDepth + 1, 0));

            var result = new List<ChunkKey> { root };
            // A NaN radius, a zero direction and a depth past MaxDepth throw rather than returning
            // an empty result.
            Assert.Throws<ArgumentOutOfRangeException>(() => IcoSphere.Query(new Vec3d(0, 1, 0), double.NaN, 2, result));
            Assert.Throws<ArgumentOutOfRangeException>(() => IcoSphere.Query(Vec3d.Zero, 0.1, 2, result));
            Assert.Throws<ArgumentOutOfRangeException>(() => IcoSphere.Query(new Vec3d(0, 1, 0), 0.1, ChunkKey.MaxDepth + 1, result));
            // An exhausted budget reports failure and leaves the caller's list as it was.
            Assert.False(IcoSphere.TryQuery(new Vec3d(0, 1, 0), 0.5, 3, 1, 1000, result));
            Assert.Equal(new[] { root }, result);
            // Either limit set too small, 1 in the fourth argument or 0 in the fifth, makes
            // TryQuery fail.
            Assert.False(IcoSphere.TryQuery(new Vec3d(0, 1, 0), 0.5, 3, 1000, 0, result));
            Assert.True(IcoSphere.TryQuery(new Vec3d(0, 1, 0), 0.5, 3, 1000, 1000, result));
            Assert.True(result.Count > 2);
        }

        [Fact]
        public void LodCoverageKeepsAncestorUntilSelectedDescendantsAreReady()
        {
            // All four children of 7-2 are selected, but child 2 is not loaded.
            ChunkKey.TryParse("7-2", out var parent);
            var children = new[] { parent.Child(0), parent.Child(1), parent.Child(2), parent.Child(3) };
            var loaded = new HashSet<ChunkKey>(children);
            loaded.Remove(children[2]);
            var coverage = new LodCoverage();
            coverage.Rebuild(children, loaded.Contains);

            // While child 2 is missing, the parent stays, and so does a grandchild under child 2.
            // A grandchild under ready child 0 and a key elsewhere may go.
            Assert.False(coverage.CanRelease(parent));
            Assert.False(coverage.CanRelease(children[2].Child(1)));
            Assert.True(coverage.CanRelease(children[0].Child(1)));
            Assert.True(coverage.CanRelease(new ChunkKey(8, 1, 0)));

            loaded.Add(children[2]);
            coverage.Rebuild(children, loaded.Contains);
            // Once child 2 is ready, a rebuild frees the parent; a null selection throws.
            Assert.True(coverage.CanRelease(parent));
            Assert.Throws<ArgumentNullException>(() => coverage.Rebuild(null, loaded.Contains));
        }
    }
}
