/*
 * Binary wire helpers shared by both ends of the live-state protocol. PayloadWriter appends
 * little-endian fields to a growable buffer, and PayloadReader consumes the same layout in the
 * same order, throwing FrameFormatException on truncated, out-of-range or trailing data. RegionId
 * and RegionLayout name regions as a face (0..19), a depth (1..12) and a path of 2 bits per depth
 * level. StateSyncBatch has its own versioned BinaryWriter layout. StateSyncCursor decides whether
 * a decoded batch applies in order, is ignored, or forces a resync.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using forever.Terrain;

namespace forever.LiveState;

public enum FrameKind : byte
{
    Command = 1,
    Event = 2,
    Receipt = 3,
}

public enum Durability : byte
{
    None = 0,
    LocalJournal = 1,
    Mirror = 2,
    Checkpoint = 3,
}

public enum AdmissionKind : byte
{
    New = 1,
    Duplicate = 2,
    SequenceGap = 3,
    SequenceStale = 4,
    IdConflict = 5,
}

public enum CommandOutcome : byte
{
    Accepted = 1,
    Executed = 2,
    Rejected = 3,
    Conflict = 4,
    StaleEpoch = 5,
    Duplicate = 6,
    DependencyFailed = 7,
    Pending = 8,
    Unknown = 9,
    DuplicateConflict = 10,
}

public sealed class PayloadWriter
{
    /// <summary>
    /// Strict UTF-8 with no BOM: encoding a string that is not valid UTF-16, such as a lone
    /// surrogate, throws instead of substituting characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private byte[] buffer;
    public PayloadWriter(int capacity = 64) { buffer = new byte[Math.Max(16, capacity)]; }
    public int Length { get; private set; }
    /// <summary>
    /// Doubles capacity until the request fits, so a 16-byte buffer holding 14 bytes grows to 32
    /// for an 8-byte write; checked arithmetic throws on overflow instead of wrapping. The returned
    /// span starts at the old end, and Length is already advanced, so the caller must fill every
    /// byte.
    /// </summary>
    private Span<byte> Reserve(int count)
    {
        if (Length + count > buffer.Length)
        {
            int size = buffer.Length;
            while (size < Length + count) checked { size *= 2; }
            Array.Resize(ref buffer, size);
        }
        var span = buffer.AsSpan(Length, count);
        Length += count;
        return span;
    }
    /// <summary>
    /// Copies only the written bytes, never the spare capacity.
    /// </summary>
    public byte[] ToArray() => buffer.AsSpan(0, Length).ToArray();
    public void CopyTo(Span<byte> destination) => buffer.AsSpan(0, Length).CopyTo(destination);
    public PayloadWriter U8(byte value) { Reserve(1)[0] = value; return this; }
    public PayloadWriter Bool(bool value) => U8(value ? (byte)1 : (byte)0);
    public PayloadWriter I32(int value) { BinaryPrimitives.WriteInt32LittleEndian(Reserve(4), value); return this; }
    public PayloadWriter I64(long value) { BinaryPrimitives.WriteInt64LittleEndian(Reserve(8), value); return this; }
    public PayloadWriter F64(double value)
    {
        // Non-finite values are refused here so that PayloadReader.F64 never rejects this writer's
        // own output.
        if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException("value_not_finite", nameof(value));
        return I64(BitConverter.DoubleToInt64Bits(value));
    }
    /// <summary>
    /// Writes the 16 bytes in the same order that PayloadReader.Guid reads them back through the
    /// Guid span constructor.
    /// </summary>
    public PayloadWriter Guid(Guid value) { if (!value.TryWriteBytes(Reserve(16))) throw new InvalidOperationException("guid_write_failed"); return this; }
    public PayloadWriter Entity(EntityId value) => Guid(value.Value);
    /// <summary>
    /// Null is written as an empty string. The 16-bit prefix counts UTF-8 bytes, not characters, so
    /// the limit is 65535 bytes; "héllo" gets prefix 6.
    /// </summary>
    public PayloadWriter String(string value)
    {
        value ??= string.Empty;
        int bytes = Utf8.GetByteCount(value);
        if (bytes > UInt16.MaxValue) throw new ArgumentException("string_too_long", nameof(value));
        BinaryPrimitives.WriteUInt16LittleEndian(Reserve(2), (ushort)bytes);
        Utf8.GetBytes(value, Reserve(bytes));
        return this;
    }
    /// <summary>
    /// A 32-bit length prefix followed by the raw bytes; no size cap is applied here, and
    /// PayloadReader.Bytes enforces one when reading.
    /// </summary>
    public PayloadWriter Bytes(ReadOnlySpan<byte> value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(Reserve(4), value.Length);
        value.CopyTo(Reserve(value.Length));
        return this;
    }
    /// <summary>
    /// An empty region costs one zero byte; any other region takes 11 bytes: flag 1, face, depth,
    /// then the path as an unsigned 64-bit value.
    /// </summary>
    public PayloadWriter Region(RegionId region)
    {
        if (region.IsEmpty) return U8(0);
        U8(1).U8(region.Key.Face).U8(region.Key.Depth);
        BinaryPrimitives.WriteUInt64LittleEndian(Reserve(8), region.Key.Path);
        return this;
    }
}

public sealed class PayloadReader
{
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private readonly byte[] data;
    private int position;
    public PayloadReader(byte[] data) { this.data = data ?? throw new ArgumentNullException(nameof(data)); }
    public int Remaining => data.Length - position;
    /// <summary>
    /// Bounds are checked before slicing, and position advances only on success, so a failed read
    /// never skips bytes.
    /// </summary>
    private ReadOnlySpan<byte> Take(int count)
    {
        if (count < 0 || data.Length - position < count) throw new FrameFormatException("payload_truncated");
        var span = data.AsSpan(position, count);
        position += count;
        return span;
    }
    /// <summary>
    /// Call after the last field; without it, extra bytes appended to a valid payload go unnoticed.
    /// </summary>
    public void End() { if (position != data.Length) throw new FrameFormatException("payload_trailing_bytes"); }
    public byte U8() => Take(1)[0];
    /// <summary>
    /// Only 0 and 1 are accepted, so each bool has exactly one encoding.
    /// </summary>
    public bool Bool() { byte value = U8(); if (value > 1) throw new FrameFormatException("bool_invalid"); return value == 1; }
    public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public int NonNegativeI32() { int value = I32(); if (value < 0) throw new FrameFormatException("negative_value"); return value; }
    public long I64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
    public long NonNegativeI64() { long value = I64(); if (value < 0) throw new FrameFormatException("negative_value"); return value; }
    public double F64()
    {
        double value = BitConverter.Int64BitsToDouble(I64());
        if (double.IsNaN(value) || double.IsInfinity(value)) throw new FrameFormatException("value_not_finite");
        return value;
    }
    public Guid Guid() => new(Take(16));
    /// <summary>
    /// An all-zero Guid is read as the empty EntityId rather than an error; use RequiredEntity
    /// where an id must be present.
    /// </summary>
    public EntityId Entity() { Guid id = Guid(); return id == System.Guid.Empty ? default : new EntityId(id); }
    public EntityId RequiredEntity() { EntityId id = Entity(); if (id.IsEmpty) throw new FrameFormatException("id_missing"); return id; }
    /// <summary>
    /// The prefix bounds the bytes decoded, at most 65535, while maxChars is compared with the
    /// decoded UTF-16 length. Malformed UTF-8 surfaces as FrameFormatException because the encoder
    /// is strict.
    /// </summary>
    public string String(int maxChars)
    {
        int byteCount = BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        string value;
        try { value = Utf8.GetString(Take(byteCount)); }
        catch (DecoderFallbackException) { throw new FrameFormatException("string_invalid_utf8"); }
        if (value.Length > maxChars) throw new FrameFormatException("string_too_long");
        return value;
    }
    /// <summary>
    /// The length is validated against maxLength and the remaining data before anything is copied
    /// into a new array.
    /// </summary>
    public byte[] Bytes(int maxLength)
    {
        int count = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        if (count < 0 || count > maxLength) throw new FrameFormatException("payload_too_large");
        return Take(count).ToArray();
    }
    /// <summary>
    /// Reads a 32-bit element count and rejects it outside 0..max before the caller loops over it.
    /// </summary>
    public int Count(int max)
    {
        int value = I32();
        if (value < 0 || value > max) throw new FrameFormatException("count_out_of_range");
        return value;
    }
    /// <summary>
    /// Mirrors PayloadWriter.Region and checks that the path fits in 2×depth bits: at depth 2,
    /// paths 0..15 pass, while 16 &gt;&gt; 4 = 1 is rejected.
    /// </summary>
    public RegionId Region()
    {
        byte flag = U8();
        if (flag == 0) return default;
        if (flag != 1) throw new FrameFormatException("region_flag_invalid");
        int face = U8(), depth = U8();
        ulong path = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        if (face >= 20 || depth is < 1 or > RegionLayout.MaxDepth || (path >> (2 * depth)) != 0) throw new FrameFormatException("region_invalid");
        return new RegionId(new ChunkKey(face, depth, path));
    }
}

public readonly partial struct RegionId : IEquatable<RegionId>, IComparable<RegionId>
{
    public readonly ChunkKey Key;
    /// <summary>
    /// Depths outside 1..12 throw, so an all-zero key, which IsEmpty detects, only comes from
    /// default.
    /// </summary>
    public RegionId(ChunkKey key)
    {
        if (key.Depth is < 1 or > 12) throw new ArgumentOutOfRangeException(nameof(key), "region_depth_invalid");
        Key = key;
    }
    public bool IsEmpty => Key.Depth == 0 && Key.Face == 0 && Key.Path == 0;
    public int Depth => Key.Depth;
    /// <summary>
    /// Besides a valid depth, the parsed key's Id must equal the input ordinally, so only the
    /// canonical spelling round-trips.
    /// </summary>
    public static bool TryParse(string id, out RegionId region)
    {
        region = default;
        if (!ChunkKey.TryParse(id, out ChunkKey key)) return false;
        if (key.Depth is < 1 or > 12) return false;
        if (!string.Equals(key.Id, id, StringComparison.Ordinal)) return false;
        region = new RegionId(key);
        return true;
    }
    public static RegionId Parse(string id)
    {
        if (!TryParse(id, out RegionId region)) throw new FormatException("region_id_invalid");
        return region;
    }
    public override bool Equals(object? obj) => obj is RegionId r && Equals(r);
    public static bool operator ==(RegionId a, RegionId b) => a.Equals(b);
    public static bool operator !=(RegionId a, RegionId b) => !a.Equals(b);
    public override string ToString() => Id;
}

public sealed class RegionLayout
{
    public const int MinDepth = 1, MaxDepth = 12, DefaultDepth = 4;
    public RegionLayout(int depth)
    {
        if (depth is < MinDepth or > MaxDepth) throw new ArgumentOutOfRangeException(nameof(depth));
        Depth = depth;
    }
    public int Depth { get; }
    /// <summary>
    /// Twenty faces times 4^Depth regions: depth 4 gives 20 × 256 = 5120.
    /// </summary>
    public long RegionCount => 20L << (2 * Depth);
    public RegionId Locate(Vec3d position)
    {
        // The origin is refused before IcoSphere.Locate is called.
        if (position.X == 0 && position.Y == 0 && position.Z == 0) throw new ArgumentException("position_at_planet_center", nameof(position));
        return new RegionId(IcoSphere.Locate(position, Depth));
    }
    /// <summary>
    /// Only the depth is compared; any region at this layout's depth belongs to it.
    /// </summary>
    public bool Contains(RegionId region) => region.Depth == Depth;
    /// <summary>
    /// Lazily yields regions face by face with paths ascending; at depth 12 that is 20 × 16,777,216
    /// regions, so avoid materializing the sequence.
    /// </summary>
    public System.Collections.Generic.IEnumerable<RegionId> All()
    {
        ulong perFace = 1UL << (2 * Depth);
        for (int face = 0; face < 20; face++)
            for (ulong path = 0; path < perFace; path++)
                yield return new RegionId(new ChunkKey(face, Depth, path));
    }
}

public sealed class StateSyncBatch
{
    public const int MaxOperations = 4096;
    public const int MaxBytes = 8 * 1024 * 1024;
    public long Generation;
    public long Revision;
    public bool Snapshot;
    public readonly System.Collections.Generic.List<StateSyncOperation> Operations = [];

    public byte[] Encode()
    {
        // Generation and Revision must be positive, matching what Decode requires.
        if (Generation <= 0 || Revision <= 0 || Operations.Count > MaxOperations) throw new FormatException("state_sync_invalid");
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // Format version byte; Decode rejects anything other than 1.
        writer.Write((byte)1);
        writer.Write(Generation);
        writer.Write(Revision);
        writer.Write(Snapshot);
        writer.Write(Operations.Count);
        foreach (var operation in Operations)
        {
            // 28 is the per-operation overhead: a 16-byte id plus three 32-bit ints. The check
            // runs before writing, so the finished stream stays within MaxBytes.
            if (operation.Payload is null || operation.Payload.Length > MaxBytes
                || stream.Length + operation.Payload.Length + 28 > MaxBytes) throw new FormatException("state_sync_overflow");
            // Guid.ToByteArray pairs with the Guid(byte[]) constructor used in Decode.
            writer.Write(operation.Entity.ToByteArray());
            writer.Write(operation.PacketType);
            writer.Write(operation.DespawnType);
            writer.Write(operation.Payload.Length);
            writer.Write(operation.Payload);
        }
        return stream.ToArray();
    }

    public static StateSyncBatch Decode(byte[] payload)
    {
        // The size cap is applied before any parsing.
        if (payload is null || payload.Length > MaxBytes) throw new FormatException("state_sync_invalid");
        try
        {
            using var stream = new MemoryStream(payload, false);
            using var reader = new BinaryReader(stream);
            if (reader.ReadByte() != 1) throw new FormatException("state_sync_version");
            var batch = new StateSyncBatch { Generation = reader.ReadInt64(), Revision = reader.ReadInt64(), Snapshot = reader.ReadBoolean() };
            int count = reader.ReadInt32();
            // Values are validated before the loop, so a hostile count cannot drive more than
            // MaxOperations iterations.
            if (batch.Generation <= 0 || batch.Revision <= 0 || count < 0 || count > MaxOperations) throw new FormatException("state_sync_invalid");
            for (int i = 0; i < count; i++)
            {
                byte[] idBytes = reader.ReadBytes(16);
                // BinaryReader.ReadBytes returns a short array at end of stream instead of
                // throwing, hence the explicit length check.
                if (idBytes.Length != 16) throw new FormatException("state_sync_truncated");
                var operation = new StateSyncOperation
                {
                    Entity = new Guid(idBytes),
                    PacketType = reader.ReadInt32(),
                    DespawnType = reader.ReadInt32(),
                };
                int length = reader.ReadInt32();
                // Bounding the length by the bytes left catches truncation before ReadBytes could
                // quietly return fewer bytes.
                if (length < 0 || length > stream.Length - stream.Position) throw new FormatException("state_sync_truncated");
                operation.Payload = reader.ReadBytes(length);
                batch.Operations.Add(operation);
            }
            if (stream.Position != stream.Length) throw new FormatException("state_sync_trailing");
            return batch;
        }
        catch (IOException ex)
        {
            throw new FormatException("state_sync_truncated", ex);
        }
    }
}

public sealed class StateSyncOperation
{
    public Guid Entity;
    public int PacketType;
    public int DespawnType;
    public byte[] Payload = Array.Empty<byte>();
}

public enum StateSyncResult
{
    Applied,
    Ignored,
    ResyncRequired
}

/// <summary>
/// Tracks the last applied generation and revision. It starts stale, so deltas are refused until a
/// snapshot arrives, and ResyncPending ensures only one resync is requested per gap.
/// </summary>
public sealed class StateSyncCursor
{
    public long Generation { get; private set; }
    public long Revision { get; private set; }
    public bool Stale { get; private set; } = true;
    public bool ResyncPending { get; private set; }

    public void Reset() { Generation = Revision = 0; Stale = true; ResyncPending = false; }
    /// <summary>
    /// Clearing ResyncPending lets the next out-of-order delta request a fresh resync.
    /// </summary>
    public void MarkStale() { Stale = true; ResyncPending = false; }
    /// <summary>
    /// Returns true only on the first call after a snapshot, Reset or MarkStale, so the caller
    /// sends a single resync request.
    /// </summary>
    public bool Invalidate() { Stale = true; if (ResyncPending) return false; ResyncPending = true; return true; }

    public StateSyncResult Accept(StateSyncBatch batch)
    {
        // Anything not newer than the current position is dropped, including exact replays.
        if (batch.Generation < Generation || (batch.Generation == Generation && batch.Revision <= Revision))
            return StateSyncResult.Ignored;
        if (batch.Snapshot)
        {
            // A snapshot must start a strictly newer generation: with the cursor at (3,10),
            // snapshot (3,12) is ignored and (4,1) is applied.
            if (batch.Generation <= Generation) return StateSyncResult.Ignored;
            Generation = batch.Generation;
            Revision = batch.Revision;
            Stale = ResyncPending = false;
            return StateSyncResult.Applied;
        }
        // A delta applies only when the cursor is fresh, in the same generation, and exactly one
        // revision ahead: at (3,10), (3,11) applies, while (3,12) returns ResyncRequired once and
        // is then ignored until a snapshot.
        if (Stale || batch.Generation != Generation || batch.Revision != Revision + 1)
        {
            Stale = true;
            if (ResyncPending) return StateSyncResult.Ignored;
            ResyncPending = true;
            return StateSyncResult.ResyncRequired;
        }
        Revision = batch.Revision;
        return StateSyncResult.Applied;
    }
}

public static class WorkReach
{
    public const double Placement = 8, SiteBase = 8;
    /// <summary>
    /// Reach to a site is the base 8 plus the footprint radius, which is half the footprint's
    /// diagonal: a 6 × 8 footprint has diagonal 10, radius 5 and site reach 13.
    /// </summary>
    public static double Site(double footprintRadius) => SiteBase + footprintRadius;
    public static double FootprintRadius(double sizeX, double sizeZ) => Math.Sqrt(sizeX * sizeX + sizeZ * sizeZ) * 0.5;
    public static double SiteFromSize(double sizeX, double sizeZ) => Site(FootprintRadius(sizeX, sizeZ));
}
