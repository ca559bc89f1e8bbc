/*
 * Implements a versioned binary exchange for the item asset metadata set: a one-byte request, the
 * answer as a protobuf-serialized NetAssetDataSet cut into chunks tagged with a SHA-256 hash, and
 * a short error frame. The static protocol class builds the expected prefab name list, validates
 * outgoing sets and frames them. ItemAssetMetadataAssembler takes incoming frames one at a time
 * and rebuilds a single transfer from them. It then checks the hash, decodes and validates the
 * content, and reports each step as an ItemAssetMetadataResult. A failure drops the transfer in
 * progress, and recently finished or abandoned transfer ids are remembered so their late chunks
 * are refused as stale.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using forever.Networking.Equipment;
using ProtoBuf;

namespace forever.Networking.Assets
{
    public static class ItemAssetMetadataProtocol
    {
        /// <summary>
        /// The request and every frame start with this byte; decoders reject any other value.
        /// </summary>
        public const byte Version = 1;
        /// <summary>
        /// Second byte of a frame: DataKind marks a content chunk, ErrorKind an error frame
        /// carrying a reason key.
        /// </summary>
        public const byte DataKind = 1;
        public const byte ErrorKind = 2;
        /// <summary>
        /// Content bytes per chunk (49152), not counting the 58-byte header.
        /// </summary>
        public const int MaxChunkBytes = 48 * 1024;
        public const int MaxTotalBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Equals ChunkCount(MaxTotalBytes): (16777216 + 49151) / 49152 rounds down to 342, well
        /// inside the ushort index and count fields.
        /// </summary>
        public const int MaxChunks = 342;
        /// <summary>
        /// Reason keys are ASCII letters and underscores, so characters equal bytes and the length
        /// fits the single length byte of an error frame.
        /// </summary>
        public const int MaxReasonBytes = 64;
        /// <summary>
        /// Version 1 + kind 1 + transfer id 16 + hash 32 + total length 4 + chunk index 2 + chunk
        /// count 2 = 58, putting the hash at offset 18, the total at 50, the index at 54 and the
        /// count at 56.
        /// </summary>
        public const int DataHeaderBytes = 58;
        public const string PrefabRoot = "Assets/ThirdParty/Designer/Generated/";
        /// <summary>
        /// Measured from the first accepted chunk of a transfer, not the latest, so the whole
        /// transfer must finish within 60 seconds.
        /// </summary>
        public static readonly System.TimeSpan TransferTimeout = System.TimeSpan.FromSeconds(60);

        /// <summary>
        /// Built once when the class is initialized; Validate requires exactly this set of names.
        /// </summary>
        public static IReadOnlyList<string> ModelAssetNames { get; } = BuildNames();

        /// <summary>
        /// Gathers the ground bag key, every equippable item's key and every resource model into an
        /// ordinal set, so a key from several sources appears once, then maps each to PrefabRoot +
        /// key + ".prefab" and sorts ordinally.
        /// </summary>
        private static IReadOnlyList<string> BuildNames()
        {
            var names = new HashSet<string>(System.StringComparer.Ordinal)
            {
                ItemModelCatalog.GroundBagAssetKey
            };
            foreach (EquippableItem item in EquipmentCatalog.All)
            {
                names.Add(item.AssetKey);
            }
            foreach (string resource in ItemModelCatalog.ResourceModels.Values)
            {
                names.Add(resource);
            }
            return names
                .Select(key => PrefabRoot + key + ".prefab")
                .OrderBy(name => name, System.StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// The request carries nothing but the version byte.
        /// </summary>
        public static byte[] EncodeRequest()
        {
            return new byte[] { Version };
        }

        /// <summary>
        /// Accepts only a single byte equal to Version; null, empty, longer or other-version
        /// payloads throw FormatException.
        /// </summary>
        public static void DecodeRequest(byte[] payload)
        {
            if (payload == null || payload.Length != 1 || payload[0] != Version)
            {
                throw new System.FormatException("Invalid item asset metadata request.");
            }
        }

        /// <summary>
        /// Rejects an empty transfer id and any set Validate refuses before serializing, so with
        /// default settings the receiver does not fail the content with an asset_* reason.
        /// </summary>
        public static IReadOnlyList<byte[]> EncodeAssets(System.Guid transferId, NetAssetDataSet assets)
        {
            if (transferId == System.Guid.Empty)
            {
                throw new System.ArgumentException("Transfer id required.", "transferId");
            }
            string validation = Validate(assets);
            if (validation.Length > 0)
            {
                throw new InvalidDataException(validation);
            }
            byte[] content;
            using (MemoryStream stream = new MemoryStream())
            {
                Serializer.Serialize(stream, assets);
                content = stream.ToArray();
            }
            return EncodeContent(transferId, content, Version, MaxTotalBytes, MaxChunkBytes);
        }

        /// <summary>
        /// Empty content or content over maxTotalBytes throws. Every chunk repeats the full header,
        /// including the hash of the whole content, so a receiver can open the transfer from
        /// whichever chunk arrives first.
        /// </summary>
        internal static IReadOnlyList<byte[]> EncodeContent(
            System.Guid transferId,
            byte[] content,
            byte version,
            int maxTotalBytes,
            int chunkBytes)
        {
            if (content.Length <= 0 || content.Length > maxTotalBytes)
            {
                throw new InvalidDataException("payload_limit");
            }
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(content);
            }
            // Ceiling division: 100000 bytes with 49152-byte chunks give (100000 + 49151) / 49152
            // = 3 chunks, the last holding 100000 - 2 * 49152 = 1696 bytes.
            int chunkCount = (content.Length + chunkBytes - 1) / chunkBytes;
            var chunks = new List<byte[]>(chunkCount);
            for (int index = 0; index < chunkCount; index++)
            {
                int offset = index * chunkBytes;
                int length = System.Math.Min(chunkBytes, content.Length - offset);
                using (MemoryStream chunk = new MemoryStream(DataHeaderBytes + length))
                using (BinaryWriter writer = new BinaryWriter(chunk))
                {
                    // BinaryWriter writes integers little-endian, the order Accept reads them back
                    // in.
                    writer.Write(version);
                    writer.Write(DataKind);
                    writer.Write(transferId.ToByteArray());
                    // Hash of the whole content, not this chunk; the assembler compares it across
                    // chunks and against the rebuilt bytes.
                    writer.Write(hash);
                    writer.Write(content.Length);
                    writer.Write((ushort)index);
                    writer.Write((ushort)chunkCount);
                    writer.Write(content, offset, length);
                    writer.Flush();
                    chunks.Add(chunk.ToArray());
                }
            }
            return chunks;
        }

        /// <summary>
        /// Layout: version, ErrorKind, 16-byte transfer id, reason length byte at offset 18, ASCII
        /// reason from offset 19; IsReason caps the reason at 64 characters.
        /// </summary>
        public static byte[] EncodeError(System.Guid transferId, string reason)
        {
            if (!IsReason(reason))
            {
                throw new System.ArgumentException("Invalid reason key.", "reason");
            }
            byte[] reasonBytes = Encoding.ASCII.GetBytes(reason);
            byte[] payload = new byte[19 + reasonBytes.Length];
            payload[0] = Version;
            payload[1] = ErrorKind;
            System.Buffer.BlockCopy(transferId.ToByteArray(), 0, payload, 2, 16);
            payload[18] = (byte)reasonBytes.Length;
            System.Buffer.BlockCopy(reasonBytes, 0, payload, 19, reasonBytes.Length);
            return payload;
        }

        /// <summary>
        /// Same ceiling division with the default chunk size, e.g. 49153 bytes need 2 chunks.
        /// </summary>
        public static int ChunkCount(int totalBytes)
        {
            return (totalBytes + MaxChunkBytes - 1) / MaxChunkBytes;
        }

        /// <summary>
        /// A key is 1 to 64 characters, each a lowercase ASCII letter or underscore; null and empty
        /// fail.
        /// </summary>
        public static bool IsReason(string reason)
        {
            return !string.IsNullOrEmpty(reason)
                && reason.Length <= MaxReasonBytes
                && reason.All(ch => (ch >= 'a' && ch <= 'z') || ch == '_');
        }

        /// <summary>
        /// Returns "" when valid, else the first failing key. asset_invalid covers a null set or
        /// entry, an unknown or empty name, a non-hyphenated or all-zero GUID id, or a blank bundle
        /// name. asset_duplicate marks a repeated name or id, and asset_missing means not every
        /// expected name appeared.
        /// </summary>
        public static string Validate(NetAssetDataSet assets)
        {
            if (assets == null)
            {
                return "asset_invalid";
            }
            var expected = new HashSet<string>(ModelAssetNames, System.StringComparer.OrdinalIgnoreCase);
            var names = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var ids = new HashSet<System.Guid>();
            foreach (NetAssetData asset in assets.Assets)
            {
                if (asset == null || string.IsNullOrEmpty(asset.Name) || !expected.Contains(asset.Name))
                {
                    return "asset_invalid";
                }
                System.Guid parsedId;
                if (!System.Guid.TryParseExact(asset.Id, "D", out parsedId)
                    || parsedId == System.Guid.Empty
                    || string.IsNullOrWhiteSpace(asset.assetBundleName))
                {
                    return "asset_invalid";
                }
                if (!names.Add(asset.Name) || !ids.Add(parsedId))
                {
                    return "asset_duplicate";
                }
            }
            // Every counted name is expected and unique, so equal counts mean all names are
            // present; an empty list yields asset_missing because expected holds at least the
            // ground bag prefab.
            return names.Count == expected.Count ? "" : "asset_missing";
        }
    }

    /// <summary>
    /// Immutable outcome of one Accept or CheckTimeout call: Assets is set only for Complete,
    /// Reason is non-empty only for Failed, and TransferId is Guid.Empty for frames too short to
    /// carry one.
    /// </summary>
    public sealed class ItemAssetMetadataResult
    {
        public ItemAssetMetadataStatus Status { get; }

        public System.Guid TransferId { get; }

        public NetAssetDataSet Assets { get; }

        public string Reason { get; }

        internal ItemAssetMetadataResult(
            ItemAssetMetadataStatus status,
            System.Guid transferId,
            NetAssetDataSet assets,
            string reason)
        {
            Status = status;
            TransferId = transferId;
            Assets = assets;
            Reason = reason;
        }
    }

    /// <summary>
    /// Rebuilds one transfer at a time from chunks in any order, or strictly by index when ordered
    /// is set; CheckTimeout lets the owner expire a stalled transfer without waiting for another
    /// chunk.
    /// </summary>
    public sealed class ItemAssetMetadataAssembler
    {
        private readonly byte version;
        private readonly int maxTotalBytes;
        private readonly int chunkBytes;
        /// <summary>
        /// When true, a transfer must start with chunk 0 and continue with each next index.
        /// </summary>
        private readonly bool ordered;
        private readonly System.Func<byte[], NetAssetDataSet> decode;
        private readonly System.Func<NetAssetDataSet, string> validate;
        /// <summary>
        /// State of the active transfer; a non-null buffer is what marks a transfer as in progress.
        /// </summary>
        private System.Guid transferId;
        private byte[] hash;
        private byte[] buffer;
        /// <summary>
        /// Flags per chunk index, used to refuse duplicates; receivedCount counts them up to count.
        /// </summary>
        private bool[] received;
        private int count;
        private int receivedCount;
        private System.DateTime startedUtc;
        /// <summary>
        /// Ids of the last 16 finished or abandoned transfers: the set answers lookups, the queue
        /// keeps insertion order so the oldest is evicted first.
        /// </summary>
        private readonly Queue<System.Guid> retiredOrder = new Queue<System.Guid>();
        private readonly HashSet<System.Guid> retired = new HashSet<System.Guid>();
        private const int RetiredLimit = 16;

        /// <summary>
        /// Protocol limits, unordered arrival, protobuf-net decoding and Validate.
        /// </summary>
        public ItemAssetMetadataAssembler()
            : this(
                ItemAssetMetadataProtocol.Version,
                ItemAssetMetadataProtocol.MaxTotalBytes,
                ItemAssetMetadataProtocol.MaxChunkBytes,
                false,
                DecodeDefault,
                ItemAssetMetadataProtocol.Validate)
        {
        }

        /// <summary>
        /// decode and validate run on the rebuilt bytes; validate returns "" for success, and any
        /// other string becomes the Failed reason.
        /// </summary>
        internal ItemAssetMetadataAssembler(
            byte version,
            int maxTotalBytes,
            int chunkBytes,
            bool ordered,
            System.Func<byte[], NetAssetDataSet> decode,
            System.Func<NetAssetDataSet, string> validate)
        {
            this.version = version;
            this.maxTotalBytes = maxTotalBytes;
            this.chunkBytes = chunkBytes;
            this.ordered = ordered;
            this.decode = decode;
            this.validate = validate;
        }

        private static NetAssetDataSet DecodeDefault(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes, false))
            {
                return Serializer.Deserialize<NetAssetDataSet>(stream);
            }
        }

        /// <summary>
        /// Returns null when idle or within 60 seconds of the start; otherwise fails with expired,
        /// also when the clock reads earlier than the start.
        /// </summary>
        public ItemAssetMetadataResult CheckTimeout(System.DateTime utcNow)
        {
            return buffer != null
                && (utcNow < startedUtc || utcNow - startedUtc > ItemAssetMetadataProtocol.TransferTimeout)
                ? Fail(transferId, "expired")
                : null;
        }

        public bool InProgress
        {
            get { return buffer != null; }
        }

        /// <summary>
        /// Unlike the clearing after each transfer, also forgets retired ids, so chunks of earlier
        /// transfers can start new ones again.
        /// </summary>
        public void Reset()
        {
            transferId = System.Guid.Empty;
            hash = null;
            buffer = null;
            received = null;
            count = receivedCount = 0;
            retired.Clear();
            retiredOrder.Clear();
        }

        /// <summary>
        /// Every Failed result except stale_transfer also drops the transfer in progress, even when
        /// the bad frame carries another id.
        /// </summary>
        public ItemAssetMetadataResult Accept(byte[] payload, System.DateTime utcNow)
        {
            // 19 bytes is the smallest error frame: version, kind, id and the reason length byte.
            if (payload == null || payload.Length < 19 || payload[0] != version)
            {
                return Fail(System.Guid.Empty, "malformed");
            }
            var id = new System.Guid(Slice(payload, 2, 16));
            if (id == System.Guid.Empty)
            {
                return Fail(id, "malformed");
            }
            // Error frames are honoured for any id; a reason whose length byte disagrees with the
            // frame size, or that is not a valid key, becomes malformed.
            if (payload[1] == ItemAssetMetadataProtocol.ErrorKind)
            {
                int reasonBytes = payload[18];
                string reason = payload.Length == 19 + reasonBytes
                    ? Encoding.ASCII.GetString(payload, 19, reasonBytes)
                    : "";
                return Fail(
                    id,
                    ItemAssetMetadataProtocol.IsReason(reason) ? reason : "malformed");
            }
            // A data frame must carry at least one content byte after its 58-byte header.
            if (payload[1] != ItemAssetMetadataProtocol.DataKind || payload.Length <= ItemAssetMetadataProtocol.DataHeaderBytes)
            {
                return Fail(id, "malformed");
            }
            // Built directly instead of through Fail, so the transfer in progress survives late
            // chunks of a retired one.
            if (retired.Contains(id))
            {
                return new ItemAssetMetadataResult(ItemAssetMetadataStatus.Failed, id, null, "stale_transfer");
            }
            // BitConverter reads in host byte order while frames are little-endian, so big-endian
            // hosts refuse every data frame.
            if (!System.BitConverter.IsLittleEndian)
            {
                return Fail(id, "malformed");
            }

            byte[] transferHash = Slice(payload, 18, 32);
            int total = System.BitConverter.ToInt32(payload, 50);
            int index = System.BitConverter.ToUInt16(payload, 54);
            int expectedCount = System.BitConverter.ToUInt16(payload, 56);
            // The count must match the total: a total of 100000 with 49152-byte chunks requires
            // count 3 and index 0 to 2.
            if (total <= 0
                || total > maxTotalBytes
                || expectedCount != (total + chunkBytes - 1) / chunkBytes
                || index >= expectedCount)
            {
                return Fail(id, "chunk_header");
            }
            if (ordered && (id != transferId || buffer == null) && index != 0)
            {
                return Fail(id, "chunk_order");
            }
            // A chunk with a new id replaces the current transfer and retires the old id; later
            // chunks of the same id must repeat the first chunk's total, count and hash.
            if (id != transferId || buffer == null)
            {
                if (buffer != null) Retire(transferId);
                transferId = id;
                hash = transferHash;
                buffer = new byte[total];
                received = new bool[expectedCount];
                count = expectedCount;
                receivedCount = 0;
                startedUtc = utcNow;
            }
            else if (buffer.Length != total || count != expectedCount || !hash.SequenceEqual(transferHash))
            {
                return Fail(id, "header_mismatch");
            }
            // A freshly started transfer just set startedUtc, so only later chunks can expire
            // here.
            if (utcNow - startedUtc > ItemAssetMetadataProtocol.TransferTimeout || utcNow < startedUtc)
            {
                return Fail(id, "expired");
            }
            if (received[index])
            {
                return Fail(id, "duplicate_chunk");
            }
            // In ordered mode receivedCount equals the next expected index, since chunks are only
            // taken as 0, 1, 2 and so on.
            if (ordered && index != receivedCount)
            {
                return Fail(id, "chunk_order");
            }

            // For total 100000, index 2 starts at 98304 and must carry 1696 bytes, so its frame
            // must be 1754 bytes long.
            int offset = index * chunkBytes;
            int length = System.Math.Min(chunkBytes, total - offset);
            if (payload.Length - ItemAssetMetadataProtocol.DataHeaderBytes != length)
            {
                return Fail(id, "chunk_size");
            }
            System.Buffer.BlockCopy(payload, ItemAssetMetadataProtocol.DataHeaderBytes, buffer, offset, length);
            received[index] = true;
            if (++receivedCount < count)
            {
                return new ItemAssetMetadataResult(ItemAssetMetadataStatus.Incomplete, id, null, "");
            }

            // All chunks are in; the content counts only if its SHA-256 equals the hash every
            // chunk carried.
            byte[] completeBytes = buffer;
            byte[] completeHash = hash;
            byte[] actual;
            using (SHA256 sha = SHA256.Create())
            {
                actual = sha.ComputeHash(completeBytes);
            }
            if (!actual.SequenceEqual(completeHash))
            {
                return Fail(id, "hash_mismatch");
            }
            NetAssetDataSet decoded;
            try
            {
                decoded = decode(completeBytes);
            }
            catch (System.Exception exception)
                when (exception is ProtoBuf.ProtoException
                    || exception is IOException
                    || exception is InvalidDataException
                    || exception is System.InvalidOperationException
                    || exception is System.OverflowException
                    || exception is System.ArgumentException)
            {
                return Fail(id, "malformed_content");
            }
            string validation = validate(decoded);
            if (validation.Length > 0)
            {
                return Fail(id, validation);
            }
            // Clearing retires the completed id, so replayed chunks of it are later refused as
            // stale_transfer.
            Clear(id);
            return new ItemAssetMetadataResult(ItemAssetMetadataStatus.Complete, id, decoded, "");
        }

        private ItemAssetMetadataResult Fail(System.Guid id, string reason)
        {
            Clear(id);
            return new ItemAssetMetadataResult(ItemAssetMetadataStatus.Failed, id, null, reason);
        }

        /// <summary>
        /// Retires both the active transfer and the id that ended, which can differ, e.g. when a
        /// frame of another id fails its header check.
        /// </summary>
        private void Clear(System.Guid finished)
        {
            if (buffer != null) Retire(transferId);
            transferId = System.Guid.Empty;
            hash = null;
            buffer = null;
            received = null;
            count = receivedCount = 0;
            Retire(finished);
        }

        /// <summary>
        /// Ignores Guid.Empty and ids already held; past 16 entries the oldest is forgotten, so its
        /// chunks could start a new transfer.
        /// </summary>
        private void Retire(System.Guid id)
        {
            if (id == System.Guid.Empty || !retired.Add(id)) return;
            retiredOrder.Enqueue(id);
            if (retiredOrder.Count > RetiredLimit) retired.Remove(retiredOrder.Dequeue());
        }

        /// <summary>
        /// Callers have already checked the frame is long enough for the requested range.
        /// </summary>
        private static byte[] Slice(byte[] source, int offset, int length)
        {
            byte[] result = new byte[length];
            System.Buffer.BlockCopy(source, offset, result, 0, length);
            return result;
        }
    }
}
