/*
 * Tests the spatial layer: canonical region ids and the layout that lists and locates every
 * region, then interest rules with hysteresis and the region-backed candidate index. The binary
 * state-sync batch format is also covered, along with the cursor that decides whether an incoming
 * batch is applied, ignored or triggers a resync. The last test pins the work-reach arithmetic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using forever.LiveState;
using forever.Terrain;
using Xunit;

namespace Program.Tests.LiveState;

public class SpatialSyncTests
{
    [Fact]
    public void Region_ids_parse_only_canonical_text_and_the_layout_covers_every_region_once()
    {
        var region = RegionId.Parse("3-012");
        // The tuple pins face, depth, packed path and the round-trip text for a region parsed from
        // its canonical form.
        Assert.Equal((3, 3, 36UL, "3-012"), ((int)region.Key.Face, region.Depth, region.Key.Path, region.ToString()));
        // A leading zero on the face, an empty path and an over-long path are all refused, so each
        // region has only one accepted spelling.
        Assert.False(RegionId.TryParse("03-012", out _));
        Assert.False(RegionId.TryParse("3-", out _));
        Assert.False(RegionId.TryParse("3-0123012301230", out _));
        Assert.Throws<FormatException>(() => RegionId.Parse("x"));
        Assert.Equal(string.Empty, default(RegionId).Id);

        var layout = new RegionLayout(1);
        var all = layout.All().ToList();
        Assert.Equal(layout.RegionCount, all.Count);
        // The region count at the default depth is pinned.
        Assert.Equal(5120, new RegionLayout(RegionLayout.DefaultDepth).RegionCount);
        // Descending then reversed, so a CompareTo that ties everything cannot pass by stable sorting.
        Assert.Equal(all, all.OrderByDescending(r => r).Reverse());
        Assert.Equal(all.Count, new HashSet<RegionId>(all).Count);

        // Any non-zero position maps to a region of this layout, and scaling the point leaves the
        // result unchanged, so only its direction counts. A region of another depth is not part of
        // the layout, and the zero vector cannot be located.
        var at = layout.Locate(new Vec3d(1000, 2000, 3000));
        Assert.True(layout.Contains(at) && all.Contains(at));
        Assert.Equal(at, layout.Locate(new Vec3d(1, 2, 3)));
        Assert.False(layout.Contains(region));
        Assert.Throws<ArgumentException>(() => layout.Locate(new Vec3d(0, 0, 0)));
    }

    [Fact]
    public void Interest_hysteresis_keeps_visible_entities_longer_and_the_index_finds_nearby_candidates()
    {
        Vec3d observer = new Vec3d(0, 6000, 0);
        // At 420 units a player not yet visible is not relevant, while an already visible one is
        // kept, though not at 441; a building is relevant at 590 without being visible first.
        Assert.False(InterestPolicy.Relevant(observer, observer + new Vec3d(420, 0, 0), InterestCategory.Player, false));
        Assert.True(InterestPolicy.Relevant(observer, observer + new Vec3d(420, 0, 0), InterestCategory.Player, true));
        Assert.False(InterestPolicy.Relevant(observer, observer + new Vec3d(441, 0, 0), InterestCategory.Player, true));
        Assert.True(InterestPolicy.Relevant(observer, observer + new Vec3d(0, 0, 590), InterestCategory.Building, false));

        var index = new InterestIndex<string>(new RegionLayout(4));
        // near is about 300 units from the observer and far is on the opposite side, so a 400-unit
        // query returns only near.
        index.Upsert("near", new Vec3d(300, 5992, 0));
        index.Upsert("far", new Vec3d(0, -6000, 0));
        Assert.Equal(new[] { "near" }, index.Candidates(observer, 400));
        // Upserting an existing key moves it: far now lies about 224 units away, and after near is
        // removed, it is the only candidate.
        index.Upsert("far", new Vec3d(-200, 5996, 100));
        index.Remove("near");
        Assert.Equal(new[] { "far" }, index.Candidates(observer, 400));
        Assert.Equal(1, index.Count);
        // A query from the origin returns no candidates rather than throwing, although the layout
        // itself refuses to locate the zero vector.
        Assert.Empty(index.Candidates(new Vec3d(0, 0, 0), 400));
    }

    [Fact]
    public void State_sync_batch_round_trips_and_refuses_malformed_bytes()
    {
        var batch = new StateSyncBatch { Generation = 2, Revision = 5, Snapshot = true };
        batch.Operations.Add(new StateSyncOperation { Entity = Guid.NewGuid(), PacketType = 7, DespawnType = 9, Payload = new byte[] { 1, 2, 3 } });
        byte[] bytes = batch.Encode();
        // The expected length is 22 + 28 + 3 for one operation carrying a three-byte payload.
        Assert.Equal(22 + 28 + 3, bytes.Length);
        var back = StateSyncBatch.Decode(bytes);
        var op = back.Operations.Single();
        Assert.Equal((2L, 5L, true, batch.Operations[0].Entity, 7, 9), (back.Generation, back.Revision, back.Snapshot, op.Entity, op.PacketType, op.DespawnType));
        Assert.Equal(new byte[] { 1, 2, 3 }, op.Payload);

        string Fails(byte[] data) => Assert.Throws<FormatException>(() => StateSyncBatch.Decode(data)).Message;
        // Decode errors are reported through the exception message as a reason key: a wrong first
        // byte, a cut body and a trailing byte each have their own key.
        var version = (byte[])bytes.Clone(); version[0] = 2;
        Assert.Equal("state_sync_version", Fails(version));
        Assert.Equal("state_sync_truncated", Fails(bytes[..^1]));
        Assert.Equal("state_sync_truncated", Fails(bytes[..10]));
        Assert.Equal("state_sync_trailing", Fails([.. bytes, 0]));
        batch.Generation = 0;
        // Encode refuses a batch with Generation 0 rather than writing it.
        Assert.Equal("state_sync_invalid", Assert.Throws<FormatException>(() => batch.Encode()).Message);
    }

    [Fact]
    public void State_sync_cursor_applies_only_the_next_delta_and_asks_once_for_a_resync()
    {
        var cursor = new StateSyncCursor();
        StateSyncResult Accept(long generation, long revision, bool snapshot = false) =>
            cursor.Accept(new StateSyncBatch { Generation = generation, Revision = revision, Snapshot = snapshot });

        // A fresh cursor has no base, so a delta asks for a resync; the next delta is ignored
        // while that resync is pending.
        Assert.Equal(StateSyncResult.ResyncRequired, Accept(1, 1));
        Assert.Equal(StateSyncResult.Ignored, Accept(1, 2));
        // The snapshot sets the cursor to generation 3, revision 10; revision 11 then follows on
        // and is applied, while repeating it is ignored.
        Assert.Equal(StateSyncResult.Applied, Accept(3, 10, true));
        Assert.Equal(StateSyncResult.Applied, Accept(3, 11));
        Assert.Equal(StateSyncResult.Ignored, Accept(3, 11));
        // Skipping from 11 to 13 is a gap and asks once for a resync; the later delta is ignored
        // while it is pending.
        Assert.Equal(StateSyncResult.ResyncRequired, Accept(3, 13));
        Assert.Equal(StateSyncResult.Ignored, Accept(3, 14));
        // A snapshot at the pending generation 3 is ignored; only the snapshot at the newer
        // generation 4 is applied and clears the wait.
        Assert.Equal(StateSyncResult.Ignored, Accept(3, 20, true));
        Assert.Equal(StateSyncResult.Applied, Accept(4, 1, true));
        Assert.Equal(StateSyncResult.Applied, Accept(4, 2));
        Assert.Equal((4L, 2L, false), (cursor.Generation, cursor.Revision, cursor.Stale));

        // The first Invalidate returns true and a repeat returns false, but after MarkStale it
        // returns true again. Reset returns the cursor to generation 0, revision 0, stale, with no
        // resync pending.
        Assert.True(cursor.Invalidate());
        Assert.False(cursor.Invalidate());
        cursor.MarkStale();
        Assert.True(cursor.Invalidate());
        cursor.Reset();
        Assert.Equal((0L, 0L, true, false), (cursor.Generation, cursor.Revision, cursor.Stale, cursor.ResyncPending));
    }

    [Fact]
    public void Work_reach_adds_half_the_footprint_diagonal_to_the_site_base()
    {
        // A 6 by 8 footprint has a diagonal of 10, so its radius is 5; adding the site base, here
        // 8, gives 13. Both are compared to 12 decimal places.
        Assert.Equal(5, WorkReach.FootprintRadius(6, 8), 12);
        Assert.Equal(13, WorkReach.SiteFromSize(6, 8), 12);
    }
}
