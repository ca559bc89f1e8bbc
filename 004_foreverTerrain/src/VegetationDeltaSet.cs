using System;
using System.Collections.Generic;
using System.IO;

namespace forever.Terrain;

/// <summary>
/// Server-owned authoritative difference from generated vegetation. Rendering copies immutable
/// snapshots without holding this lock; simulation and network threads use the same semantic API.
/// </summary>
public sealed class VegetationDeltaSet
{
    /// <summary>
    /// Guards cells, every CellDeltas inside it and versionClock; the clock fields use clockSync
    /// instead, so time reads never wait on delta work.
    /// </summary>
    private readonly object sync = new object();
    /// <summary>
    /// Keyed by (cell, layer). Remove and SetSuppressed drop an entry once both of its maps are
    /// empty, so walks over cells skip dead shells.
    /// </summary>
    private readonly Dictionary<(ChunkKey, VegetationLayer), CellDeltas> cells =
        new Dictionary<(ChunkKey, VegetationLayer), CellDeltas>();

    /// <summary>
    /// ByIndex holds authoritative edits. Suppressed holds display-only masks that win over ByIndex
    /// at the same index in IsRemoved, TryGetCell and Snapshot.
    /// </summary>
    private sealed class CellDeltas
    {
        public readonly Dictionary<int, VegetationDelta> ByIndex =
            new Dictionary<int, VegetationDelta>();
        public readonly Dictionary<int, VegetationDelta> Suppressed =
            new Dictionary<int, VegetationDelta>();
        /// <summary>
        /// Merged array cached by TryGetCell. Null means stale; Touch nulls it on every change.
        /// </summary>
        public VegetationDelta[] Snapshot;
        /// <summary>
        /// Stamped from the shared versionClock, so it is unique across cells and rises with each
        /// change. TryGetCell reports 0 only when no entry exists.
        /// </summary>
        public int Version;
    }

    private int versionClock;

    /// <summary>
    /// Local millisecond clock domain. While extrapolating it is anchored to wall-clock
    /// milliseconds so local shrub movement is smooth despite a slow update rate. A network client
    /// can instead step immediately to an authoritative timestamp, preserving full server
    /// resolution without changing plant state or requiring the two computers' clocks to agree.
    /// Reads are lock-held because several threads may poll.
    /// </summary>
    private readonly object clockSync = new object();
    /// <summary>
    /// When true, clockValue is an offset added to wall-clock milliseconds. When false, clockValue
    /// is the domain time itself and stays fixed until the next SynchronizeClock.
    /// </summary>
    private bool clockExtrapolates = true;
    private long clockValue;
    /// <summary>
    /// Domain milliseconds per real millisecond. Zero is allowed and means a stopped clock.
    /// </summary>
    private double clockRate = 1d;

    /// <summary>Raised when the authoritative or suppressed state of a cell changes.</summary>
    public event Action<ChunkKey, VegetationLayer> Changed;

    /// <summary>Current synchronized domain time (epoch milliseconds in the current world).</summary>
    public long Now
    {
        get
        {
            lock (clockSync)
            {
                // Example: syncing to 1,000,000 when the wall clock reads 400,000 stores an offset
                // of 600,000. A later wall reading of 400,250 gives 1,000,250.
                return clockExtrapolates
                    ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockValue
                    : clockValue;
            }
        }
    }

    /// <summary>Steps a locally extrapolated clock immediately to an authoritative time.</summary>
    public void SynchronizeClock(long serverNow)
    {
        SynchronizeClock(serverNow, true, 1d);
    }

    /// <summary>Selects transport anchoring or direct timing of a supplied domain clock.</summary>
    public void SynchronizeClock(long now, bool extrapolateWallTime)
    {
        SynchronizeClock(now, extrapolateWallTime, 1d);
    }

    /// <summary>
    /// Selects the clock anchoring and the number of domain milliseconds that pass per real
    /// millisecond, used to scale growth sampling intervals.
    /// </summary>
    public void SynchronizeClock(long now, bool extrapolateWallTime, double millisecondsPerRealMillisecond)
    {
        // The rate check runs before the lock, so a rejected call leaves the previous anchoring
        // untouched.
        if (double.IsNaN(millisecondsPerRealMillisecond) || double.IsInfinity(millisecondsPerRealMillisecond) ||
            millisecondsPerRealMillisecond < 0d)
            throw new ArgumentOutOfRangeException(nameof(millisecondsPerRealMillisecond),
                millisecondsPerRealMillisecond, "Clock rate must be finite and non-negative.");
        lock (clockSync)
        {
            clockExtrapolates = extrapolateWallTime;
            // Read the wall clock once so the anchor and the stored value share one sample.
            clockValue = extrapolateWallTime
                ? now - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                : now;
            clockRate = millisecondsPerRealMillisecond;
        }
    }

    /// <summary>Domain milliseconds per real millisecond.</summary>
    public double ClockRate
    {
        get
        {
            lock (clockSync)
            {
                return clockRate;
            }
        }
    }

    /// <summary>
    /// Same as the overload below, but it discards the sampled domain time.
    /// </summary>
    public long GrowthStamp(long realIntervalMs)
    {
        return GrowthStamp(realIntervalMs, out long _);
    }

    /// <summary>
    /// Non-decreasing epoch interval, derived from the same sample basis as gameplay time.
    /// This state is local and transient; the deterministic instances and authoritative deltas
    /// remain the persisted geography.
    /// </summary>
    public long GrowthStamp(long realIntervalMs, out long now)
    {
        if (realIntervalMs <= 0L)
            throw new ArgumentOutOfRangeException(nameof(realIntervalMs), realIntervalMs,
                "Interval must be positive.");
        // Time and rate are read under one lock, so the stamp never mixes a new anchor with an old
        // rate.
        double rate;
        lock (clockSync)
        {
            now = clockExtrapolates
                ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockValue
                : clockValue;
            rate = clockRate;
        }

        return GrowthStampAt(now, rate, realIntervalMs);
    }

    /// <summary>
    /// Rounds a domain time down to a multiple of the real interval scaled by the clock rate.
    /// A stopped clock returns the time unchanged.
    /// </summary>
    public static long GrowthStampAt(long now, double rate, long realIntervalMs)
    {
        if (realIntervalMs <= 0L)
            throw new ArgumentOutOfRangeException(nameof(realIntervalMs), realIntervalMs,
                "Interval must be positive.");
        if (double.IsNaN(rate) || double.IsInfinity(rate) || rate < 0d)
            throw new ArgumentOutOfRangeException(nameof(rate), rate,
                "Clock rate must be finite and non-negative.");
        // A stopped clock has no interval to round to, so the time passes through unquantized.
        if (rate == 0d) return now;
        // Ceiling keeps the step from dropping below the scaled interval. Example: 1000 ms at rate
        // 1.5 gives 1500; 10 ms at rate 0.01 gives 1.
        double scaled = Math.Ceiling(realIntervalMs * rate);
        // The cap at 2^52 keeps the double-to-long cast in range. The floor of 1 stops a tiny
        // product from yielding a zero divisor.
        long step = scaled >= 4503599627370496d ? 4503599627370496L : Math.Max(1L, (long)scaled);
        // Floor division, so negative times also round down. Example with step 1000: 2500 gives
        // 2000, and -1 gives -1000 rather than 0.
        long quotient = now / step;
        if (now % step < 0L) quotient--;
        return quotient * step;
    }

    /// <summary>
    /// Number of deltas currently held as server-authoritative overrides.
    /// Acquires <c>sync</c> and walks every cell's per-instance map,
    /// so cost grows with world progress: O(live cells). Never call it from a
    /// per-frame loop or a flat hot path.
    /// </summary>
    public int Count
    {
        get
        {
            lock (sync)
            {
                int count = 0;
                foreach (CellDeltas cell in cells.Values) count += cell.ByIndex.Count;
                return count;
            }
        }
    }

    /// <summary>Inserts or replaces one authoritative vegetation state.</summary>
    public void Apply(VegetationDelta delta)
    {
        lock (sync)
        {
            var key = (delta.Cell, delta.Layer);
            if (!cells.TryGetValue(key, out CellDeltas entry))
            {
                entry = new CellDeltas();
                cells.Add(key, entry);
            }

            // Replaces any delta at the same index. A suppression mask at that index is kept and
            // still wins.
            entry.ByIndex[delta.Index] = delta;
            Touch(entry);
        }

        // Raised after sync is released, so handlers never run while holding it.
        Changed?.Invoke(delta.Cell, delta.Layer);
    }

    /// <summary>Deletes the selected delta, permitting regenerated vegetation to reappear.</summary>
    public bool Remove(ChunkKey cell, VegetationLayer layer, int index)
    {
        lock (sync)
        {
            // Nothing was removed, so no event is raised.
            if (!cells.TryGetValue((cell, layer), out CellDeltas entry) ||
                !entry.ByIndex.Remove(index)) return false;
            // Drop an emptied entry. Otherwise invalidate its cached snapshot.
            if (entry.ByIndex.Count == 0 && entry.Suppressed.Count == 0)
                cells.Remove((cell, layer));
            else Touch(entry);
        }

        Changed?.Invoke(cell, layer);
        return true;
    }

    /// <summary>
    /// Replaces the whole authority state, emitting changes only for cells whose effective state
    /// moved. A full snapshot reconciles intermediate ticks whose upserts and later delete were
    /// coalesced into one snapshot: those tick roots must re-place the plant. Re-seeding an equal
    /// cell would discard growth transforms and prevent the correction from converging.
    /// </summary>
    public void ReplaceAll(IEnumerable<VegetationDelta> deltas)
    {
        var affected = new HashSet<(ChunkKey, VegetationLayer)>();
        lock (sync)
        {
            var staged = new Dictionary<(ChunkKey, VegetationLayer), CellDeltas>();
            // If an index appears twice in the input, the last delta wins.
            foreach (VegetationDelta delta in deltas)
            {
                var key = (delta.Cell, delta.Layer);
                if (!staged.TryGetValue(key, out CellDeltas entry))
                {
                    entry = new CellDeltas();
                    staged.Add(key, entry);
                }

                entry.ByIndex[delta.Index] = delta;
            }

            // Cells absent from the new state are dropped, suppression masks included, and
            // reported as changed.
            foreach ((ChunkKey, VegetationLayer) key in cells.Keys)
                if (!staged.ContainsKey(key)) affected.Add(key);

            // Equal cells keep their existing immutable instance. It still contains identical
            // deltas, but preserving identity also preserves its cached authority snapshot.
            var suppressionCleared = new List<(ChunkKey, VegetationLayer)>();
            // A cell with any suppression always counts as changed, because its staged replacement
            // carries no masks.
            foreach (KeyValuePair<(ChunkKey, VegetationLayer), CellDeltas> pair in staged)
            {
                if (cells.TryGetValue(pair.Key, out CellDeltas existing) &&
                    existing.Suppressed.Count == 0 &&
                    SameDeltas(existing.ByIndex, pair.Value.ByIndex))
                    suppressionCleared.Add(pair.Key);
                else affected.Add(pair.Key);
            }

            // Unchanged cells keep their old entry, so Snapshot and Version survive and no event
            // fires for them.
            foreach ((ChunkKey, VegetationLayer) key in suppressionCleared)
                staged[key] = cells[key];

            // Suppression ownership is held by local chunk collections. Once a delta disappears,
            // its collection must attempt to place the regenerated instance instead of retaining
            // the cached stump. Rebinding the same instance still bumps Version, which is the
            // existing build/dirty lifecycle's invalidation signal.
            foreach ((ChunkKey, VegetationLayer) key in affected)
                if (staged.TryGetValue(key, out CellDeltas entry)) Touch(entry);

            // The dictionary is refilled in place because the field is readonly.
            cells.Clear();
            foreach (KeyValuePair<(ChunkKey, VegetationLayer), CellDeltas> pair in staged)
                cells.Add(pair.Key, pair.Value);
        }

        // Events fire after the lock is released, including for cells that no longer exist.
        foreach ((ChunkKey, VegetationLayer) change in affected)
            Changed?.Invoke(change.Item1, change.Item2);
    }

    /// <summary>
    /// Order-independent comparison: same keys and field-equal deltas.
    /// </summary>
    private static bool SameDeltas(
        Dictionary<int, VegetationDelta> current,
        Dictionary<int, VegetationDelta> replacement)
    {
        if (current.Count != replacement.Count) return false;
        foreach (KeyValuePair<int, VegetationDelta> pair in replacement)
        {
            if (!current.TryGetValue(pair.Key, out VegetationDelta value) ||
                !SameDelta(value, pair.Value)) return false;
        }

        return true;
    }

    /// <summary>
    /// Fields are compared one by one. Scale uses float ==, so a NaN scale never matches and its
    /// cell always counts as changed.
    /// </summary>
    private static bool SameDelta(in VegetationDelta a, in VegetationDelta b)
    {
        return a.Id == b.Id && a.Cell == b.Cell && a.Layer == b.Layer && a.Index == b.Index &&
               a.State == b.State && a.Species == b.Species && a.Position.Equals(b.Position) &&
               a.Scale == b.Scale && a.PlantedAt == b.PlantedAt && a.MatureAt == b.MatureAt &&
               a.RespawnAt == b.RespawnAt;
    }

    /// <summary>Returns one delta without allocating; used by chunk rendering and rules.</summary>
    public bool TryGet(ChunkKey cell, VegetationLayer layer, int index, out VegetationDelta delta)
    {
        lock (sync)
        {
            if (cells.TryGetValue((cell, layer), out CellDeltas entry) &&
                entry.ByIndex.TryGetValue(index, out delta)) return true;
        }

        // Also reached on a miss, after the lock is released.
        delta = default;
        return false;
    }

    /// <summary>
    /// Whether the canonical generated instance must NOT be drawn because it no longer exists
    /// in the live world.
    /// Purely derived: a <see cref="VegetationDeltaState.Removed"/> sentinel or ANY suppression
    /// delta. Reads the inner maps directly, where a per-call defensive copy would be wasted.
    /// Holds <c>sync</c>.
    /// </summary>
    public bool IsRemoved(ChunkKey cell, VegetationLayer layer, int index)
    {
        lock (sync)
        {
            // && binds tighter than ||. A mask hides the instance whatever ByIndex holds; without
            // a mask, only a Removed delta does.
            return cells.TryGetValue((cell, layer), out CellDeltas entry) &&
                   (entry.Suppressed.ContainsKey(index)
                    || entry.ByIndex.TryGetValue(index, out VegetationDelta delta)
                    && delta.State == VegetationDeltaState.Removed);
        }
    }

    /// <summary>
    /// Returns the immutable cell snapshot and the version that invalidated it. Rendering uses
    /// this cache at its build cadence; regeneration and manual placement receive a new snapshot
    /// after Changed and mark only their own chunk. Holds <c>sync</c>.
    /// </summary>
    public bool TryGetCell(ChunkKey cell, VegetationLayer layer,
        out VegetationDelta[] deltas, out int version)
    {
        lock (sync)
        {
            if (cells.TryGetValue((cell, layer), out CellDeltas entry))
            {
                // Built at most once per version and shared by every caller until Touch. Masks
                // overwrite same-index edits. Array order follows dictionary enumeration.
                if (entry.Snapshot == null)
                {
                    var merged = new Dictionary<int, VegetationDelta>(entry.ByIndex);
                    foreach (KeyValuePair<int, VegetationDelta> pair in entry.Suppressed)
                        merged[pair.Key] = pair.Value;
                    entry.Snapshot = new VegetationDelta[merged.Count];
                    merged.Values.CopyTo(entry.Snapshot, 0);
                }

                deltas = entry.Snapshot;
                version = entry.Version;
                return true;
            }
        }

        // A missing cell reports version 0, which no Touch ever assigns.
        deltas = null;
        version = 0;
        return false;
    }

    /// <summary>Captures every delta for authority persistence and remote replication.</summary>
    public List<VegetationDelta> Snapshot(bool includeSuppressed = true)
    {
        var result = new List<VegetationDelta>();
        lock (sync)
        {
            foreach (CellDeltas entry in cells.Values)
            {
                // When masks are included, each masked index contributes its mask and skips the
                // ByIndex delta, so every index appears once.
                foreach (KeyValuePair<int, VegetationDelta> pair in entry.ByIndex)
                    if (!includeSuppressed || !entry.Suppressed.ContainsKey(pair.Key)) result.Add(pair.Value);
                if (includeSuppressed) result.AddRange(entry.Suppressed.Values);
            }
        }

        return result;
    }

    /// <summary>
    /// Effective planted deltas of the given species (authoritative override OR suppressed
    /// mask). Cold path: walks every cell.
    /// </summary>
    public List<VegetationDelta> SnapshotPlanted(ISet<short> species)
    {
        var result = new List<VegetationDelta>();
        lock (sync)
        {
            foreach (CellDeltas entry in cells.Values)
            {
                // Same override rule: a masked index is judged by its mask, never by its
                // authoritative delta.
                foreach (KeyValuePair<int, VegetationDelta> pair in entry.ByIndex)
                    if (!entry.Suppressed.ContainsKey(pair.Key) &&
                        pair.Value.State == VegetationDeltaState.Planted &&
                        species.Contains(pair.Value.Species)) result.Add(pair.Value);
                foreach (VegetationDelta mask in entry.Suppressed.Values)
                    if (mask.State == VegetationDeltaState.Planted &&
                        species.Contains(mask.Species)) result.Add(mask);
            }
        }

        return result;
    }

    /// <summary>
    /// Replaces display-only suppressions. They intentionally survive world regeneration without
    /// becoming authoritative, deletable edits.
    /// </summary>
    public void SetSuppressed(IEnumerable<VegetationDelta> masks)
    {
        var affected = new HashSet<(ChunkKey, VegetationLayer)>();
        lock (sync)
        {
            // Every existing mask is cleared first, and its cell is marked, so the final state
            // holds only the new set.
            foreach (KeyValuePair<(ChunkKey, VegetationLayer), CellDeltas> pair in cells)
                if (pair.Value.Suppressed.Count > 0)
                {
                    pair.Value.Suppressed.Clear();
                    affected.Add(pair.Key);
                }

            // May create a mask-only entry. If an index appears twice, the last mask wins.
            foreach (VegetationDelta mask in masks)
            {
                var key = (mask.Cell, mask.Layer);
                if (!cells.TryGetValue(key, out CellDeltas entry))
                {
                    entry = new CellDeltas();
                    cells.Add(key, entry);
                }

                entry.Suppressed[mask.Index] = mask;
                affected.Add(key);
            }

            // Remove cells left empty by the clear pass: without this empty shells accumulate,
            // iterated by Count, Snapshot, and SetSuppressed's clear pass.
            foreach ((ChunkKey, VegetationLayer) empty in affected)
                if (cells[empty].ByIndex.Count == 0 && cells[empty].Suppressed.Count == 0)
                    cells.Remove(empty);
                else Touch(cells[empty]);
        }

        // Events are raised outside the lock, once per affected cell.
        foreach ((ChunkKey cell, VegetationLayer layer) in affected) Changed?.Invoke(cell, layer);
    }

    /// <summary>Allocates an index above generated instances for a newly planted delta.</summary>
    public int NextPlantedIndex(ChunkKey cell, VegetationLayer layer)
    {
        lock (sync)
        {
            // Planted indexes start at 1 << 20 = 1048576; after that, one above the highest key in
            // either map. Example: keys {5, 1048576, 1048580} give 1048581. Nothing is reserved,
            // so two calls before an Apply return the same index.
            int next = 1 << 20;
            if (cells.TryGetValue((cell, layer), out CellDeltas entry))
            {
                foreach (int index in entry.ByIndex.Keys)
                    if (index >= next) next = index + 1;
                foreach (int index in entry.Suppressed.Keys)
                    if (index >= next) next = index + 1;
            }

            return next;
        }
    }

    /// <summary>Current number of server-planted plants in a cell, before crowding is checked.</summary>
    public int PlantedCount(ChunkKey cell, VegetationLayer layer)
    {
        lock (sync)
        {
            // Counts authoritative Planted deltas only; suppression masks are ignored.
            int count = 0;
            if (cells.TryGetValue((cell, layer), out CellDeltas entry))
            {
                foreach (VegetationDelta delta in entry.ByIndex.Values)
                    if (delta.State == VegetationDeltaState.Planted) count++;
            }

            return count;
        }
    }

    /// <summary>
    /// Collects cells holding at least one plant that is still growing at the given time.
    /// </summary>
    public void GrowingCells(List<(ChunkKey, VegetationLayer)> result, long now)
    {
        // Appends without clearing result. Each cell is added at most once because of the break.
        lock (sync)
        {
            foreach (KeyValuePair<(ChunkKey, VegetationLayer), CellDeltas> pair in cells)
                foreach (VegetationDelta delta in pair.Value.ByIndex.Values)
                    if (delta.IsGrowing(now))
                    {
                        result.Add(pair.Key);
                        break;
                    }
        }
    }

    /// <summary>Harvests whose regrowth deadline has passed and need re-arming.</summary>
    public void DueRespawns(List<VegetationDelta> result, long now)
    {
        // Appends without clearing. A RespawnAt of 0 or below means no regrowth deadline.
        lock (sync)
        {
            foreach (CellDeltas cell in cells.Values)
                foreach (VegetationDelta delta in cell.ByIndex.Values)
                    if (delta.State == VegetationDeltaState.Removed && delta.RespawnAt > 0L &&
                        delta.RespawnAt <= now) result.Add(delta);
        }
    }

    /// <summary>
    /// Planted plants whose lifespan deadline has passed.
    /// </summary>
    public void DueExpiries(List<VegetationDelta> result, long now)
    {
        // RespawnAt doubles as the expiry deadline for Planted deltas. A value of 0 or below means
        // no expiry.
        lock (sync)
        {
            foreach (CellDeltas cell in cells.Values)
                foreach (VegetationDelta delta in cell.ByIndex.Values)
                    if (delta.State == VegetationDeltaState.Planted && delta.RespawnAt > 0L &&
                        delta.RespawnAt <= now) result.Add(delta);
        }
    }

    /// <summary>
    /// Count of planted (not removed) vegetation of one species.
    /// Holds <c>sync</c> and walks every cell, so it is O(live cells): cold path only,
    /// never per tick.
    /// </summary>
    public int CountPlanted(short species)
    {
        int count = 0;
        lock (sync)
        {
            foreach (CellDeltas cell in cells.Values)
                foreach (VegetationDelta delta in cell.ByIndex.Values)
                    if (delta.State == VegetationDeltaState.Planted && delta.Species == species) count++;
        }

        return count;
    }

    /// <summary>
    /// Call only while holding sync, since versionClock is shared by every cell.
    /// </summary>
    private void Touch(CellDeltas cell)
    {
        cell.Snapshot = null;
        cell.Version = ++versionClock;
    }
}

/// <summary>Compact authoritative interest update for a reusable room-owned buffer.</summary>
public static class VegetationDeltaCodec
{
    /// <summary>
    /// These byte values are on the wire; renumbering breaks decoding of existing data.
    /// </summary>
    public enum Operation : byte
    {
        Upsert = 0,
        Delete = 1
    }

    public struct Entry
    {
        public Operation Operation;
        public VegetationDelta Delta;
    }

    /// <summary>
    /// Format 1 carries no clock-domain byte and implies WallClock. Format 2 adds that byte after
    /// the format byte.
    /// </summary>
    private const byte LegacyFormatVersion = 1;
    private const byte FormatVersion = 2;

    public enum ClockDomain : byte
    {
        WallClock = 0,
        WorldClock = 1
    }

    /// <summary>Converts authored calendar hours to elapsed world milliseconds.</summary>
    public static long WorldMilliseconds(double hours)
    {
        // !(hours >= 0) also rejects NaN. The upper bound times 3600000 is about long.MaxValue;
        // the checked cast throws if rounding still overflows. Example: 1.5 hours gives 5,400,000.
        if (!(hours >= 0d) || double.IsInfinity(hours) || hours >= 2562047788015.2153d)
            throw new ArgumentOutOfRangeException(nameof(hours));
        return checked((long)(hours * 3600000d));
    }

    public static byte[] Encode(long serverNow, bool replaceAll, IReadOnlyList<Entry> entries,
        ClockDomain clockDomain = ClockDomain.WallClock)
    {
        if (clockDomain != ClockDomain.WallClock && clockDomain != ClockDomain.WorldClock)
            throw new ArgumentOutOfRangeException(nameof(clockDomain));
        // Decode reads 87 bytes per entry after a 14- or 15-byte header, so 96 per entry plus 32
        // is a roomy starting capacity.
        using var memory = new MemoryStream(32 + entries.Count * 96);
        using var writer = new BinaryWriter(memory);
        // Wall-clock payloads keep format 1 so decoders that know only that format still read
        // them.
        writer.Write(clockDomain == ClockDomain.WallClock ? LegacyFormatVersion : FormatVersion);
        if (clockDomain != ClockDomain.WallClock) writer.Write((byte)clockDomain);
        writer.Write(replaceAll);
        // Field order and widths must match Decode exactly.
        writer.Write(serverNow);
        writer.Write(entries.Count);
        foreach (Entry entryIterated in entries)
        {
            Entry entry = entryIterated;
            VegetationDelta delta = entry.Delta;
            writer.Write((byte)entry.Operation);
            // Exactly 16 bytes, read back with new Guid(ReadBytes(16)).
            writer.Write(delta.Id.ToByteArray());
            writer.Write(delta.Cell.Face);
            writer.Write(delta.Cell.Depth);
            writer.Write(delta.Cell.Path);
            writer.Write((byte)delta.Layer);
            writer.Write(delta.Index);
            writer.Write((byte)delta.State);
            writer.Write(delta.Species);
            writer.Write(delta.Position.X);
            writer.Write(delta.Position.Y);
            writer.Write(delta.Position.Z);
            writer.Write(delta.Scale);
            writer.Write(delta.PlantedAt);
            writer.Write(delta.MatureAt);
            writer.Write(delta.RespawnAt);
        }

        writer.Flush();
        return memory.ToArray();
    }

    public static void Decode(
        byte[] data, out long serverNow, out bool replaceAll, List<Entry> entries)
    {
        // Drops the clock domain, so format-2 payloads decode the same as format 1.
        Decode(data, out serverNow, out replaceAll, entries, out ClockDomain ignored);
    }

    public static void Decode(byte[] data, out long serverNow, out bool replaceAll,
        List<Entry> entries, out ClockDomain clockDomain)
    {
        // Truncated input throws partway through. Entries read before the failure stay in the
        // list.
        using var reader = new BinaryReader(new MemoryStream(data));
        byte format = reader.ReadByte();
        if (format != LegacyFormatVersion && format != FormatVersion)
            throw new InvalidDataException("unknown vegetation delta format");
        // A format-1 payload implies WallClock.
        clockDomain = format == LegacyFormatVersion ? ClockDomain.WallClock : (ClockDomain)reader.ReadByte();
        if (clockDomain != ClockDomain.WallClock && clockDomain != ClockDomain.WorldClock)
            throw new InvalidDataException("unknown vegetation clock domain");
        replaceAll = reader.ReadBoolean();
        serverNow = reader.ReadInt64();
        int count = reader.ReadInt32();
        // Bounds the loop against a corrupt count. Entries are appended to the caller's list,
        // never cleared.
        if (count < 0 || count > 1000000) throw new InvalidDataException("invalid vegetation delta count");
        for (int i = 0; i < count; i++)
        {
            // Operation, layer and state are cast without range checks, so unknown values pass
            // through.
            var operation = (Operation)reader.ReadByte();
            var id = new Guid(reader.ReadBytes(16));
            byte face = reader.ReadByte();
            byte depth = reader.ReadByte();
            ulong path = reader.ReadUInt64();
            var cell = new ChunkKey(face, depth, path);
            var layer = (VegetationLayer)reader.ReadByte();
            int index = reader.ReadInt32();
            var state = (VegetationDeltaState)reader.ReadByte();
            short species = reader.ReadInt16();
            var position = new Vec3d(
                reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
            float scale = reader.ReadSingle();
            long plantedAt = reader.ReadInt64();
            long matureAt = reader.ReadInt64();
            long respawnAt = reader.ReadInt64();
            var delta = new VegetationDelta
            {
                Id = id, Cell = cell, Layer = layer, Index = index, State = state,
                Species = species, Position = position, Scale = scale,
                PlantedAt = plantedAt, MatureAt = matureAt, RespawnAt = respawnAt
            };
            entries.Add(new Entry { Operation = operation, Delta = delta });
        }
    }

    /// <summary>
    /// Applies a received snapshot or tick to a deliberately disposable local mirror.
    /// </summary>
    public static void Apply(VegetationDeltaSet set, bool replaceAll, List<Entry> entries)
    {
        // A full snapshot ignores Delete entries: an absent cell or index is already removed by
        // ReplaceAll.
        if (replaceAll)
        {
            var deltas = new List<VegetationDelta>(entries.Count);
            foreach (Entry entry in entries)
                if (entry.Operation == Operation.Upsert) deltas.Add(entry.Delta);
            set.ReplaceAll(deltas);
            return;
        }

        foreach (Entry entryIterated in entries)
        {
            Entry entry = entryIterated;
            // Any operation other than Upsert is treated as a delete.
            if (entry.Operation == Operation.Upsert) set.Apply(entry.Delta);
            else set.Remove(entry.Delta.Cell, entry.Delta.Layer, entry.Delta.Index);
        }
    }
}
