/*
 * Converts the buildable asset set to and from a chunked binary transfer. A sender checks the
 * request with ValidRequest, then either calls EncodeAssets or sends EncodeError. EncodeAssets
 * runs Validate, serializes the set with protobuf, gzips it and passes the bytes to the shared
 * ItemAssetMetadataProtocol content encoder. A receiver feeds each chunk to
 * BuildableAssetsAssembler, whose inner assembler calls back into Decode and Validate once the
 * content is complete. Every intermediate buffer is a LimitedMemoryStream, so serialization or
 * decompression past the size caps throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using ProtoBuf;

namespace forever.Networking.Assets
{
    /// <summary>
    /// Binary export of the buildable asset set: a one-byte request is
    /// answered with gzip-compressed protobuf content split into chunks.
    /// </summary>
    public static class BuildableAssetsProtocol
    {
        public const byte Version = 2;
        public const int MaxAssets = 2048;
        public const int MaxCompressedBytes = 67108864;
        public const int MaxDecompressedBytes = 67108864;
        public const int MaxPacketBytes = 49152;
        public const int ChunkBytes = 49094;
        public static readonly TimeSpan TransferTimeout = ItemAssetMetadataProtocol.TransferTimeout;

        /// <summary>One-byte request carrying the protocol version.</summary>
        public static byte[] EncodeRequest() { return new byte[] { Version }; }
        /// <summary>
        /// Accepts exactly one byte equal to Version; null, empty, longer payloads or another
        /// version byte are rejected.
        /// </summary>
        public static bool ValidRequest(byte[] payload) { return payload != null && payload.Length == 1 && payload[0] == Version; }

        /// <summary>Validates the minimum contract needed by clients: unique,
        /// non-empty GUID identities and one asset per clean item name.</summary>
        public static string Validate(NetAssetDataSet assets)
        {
            // A null set is reported as asset_limit as well, not as asset_invalid.
            if (assets == null || assets.Assets.Count > MaxAssets) return "asset_limit";
            HashSet<Guid> identities = new HashSet<Guid>();
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (NetAssetData asset in assets.Assets)
            {
                Guid parsed;
                // Id must parse in the hyphenated "D" form without braces and must not be the
                // empty GUID; one non-buildable entry fails the whole set instead of being
                // skipped.
                if (asset == null || !asset.isBuildable || !Guid.TryParseExact(asset.Id, "D", out parsed) || parsed == Guid.Empty || string.IsNullOrWhiteSpace(asset.Name) || string.IsNullOrWhiteSpace(asset.assetBundleName)) return "asset_invalid";
                // Names compare case-insensitively, so "Wall" and "wall" in one set give
                // asset_duplicate; the first failing asset decides the result.
                if (!identities.Add(parsed) || !names.Add(asset.Name)) return "asset_duplicate";
            }
            return "";
        }

        public static IReadOnlyList<byte[]> EncodeAssets(Guid transferId, NetAssetDataSet assets)
        {
            if (transferId == Guid.Empty) throw new ArgumentException("Transfer id required.", "transferId");
            string error = Validate(assets); if (error.Length != 0) throw new InvalidDataException(error);
            using (LimitedMemoryStream serialized = new LimitedMemoryStream(MaxDecompressedBytes))
            {
                Serializer.Serialize(serialized, assets);
                serialized.Position = 0;
                using (LimitedMemoryStream compressed = new LimitedMemoryStream(MaxCompressedBytes))
                {
                    // leaveOpen is true so compressed is still usable after gzip is disposed, and
                    // gzip must be disposed before ToArray so its final block is flushed.
                    using (GZipStream gzip = new GZipStream(compressed, CompressionLevel.Optimal, true)) serialized.CopyTo(gzip);
                    return ItemAssetMetadataProtocol.EncodeContent(transferId, compressed.ToArray(), Version, MaxDecompressedBytes, ChunkBytes);
                }
            }
        }

        public static byte[] EncodeError(Guid transferId, string reason)
        {
            if (transferId == Guid.Empty) throw new ArgumentException("Transfer id required.", "transferId");
            // The shared error payload is reused with its first byte overwritten by this
            // protocol's Version.
            byte[] payload = ItemAssetMetadataProtocol.EncodeError(transferId, reason); payload[0] = Version; return payload;
        }

        /// <summary>
        /// Passed to the assembler as its decode callback; output larger than MaxDecompressedBytes
        /// throws payload_limit before protobuf parsing begins.
        /// </summary>
        internal static NetAssetDataSet Decode(byte[] compressed)
        {
            using (MemoryStream source = new MemoryStream(compressed, false))
            using (GZipStream gzip = new GZipStream(source, CompressionMode.Decompress))
            using (LimitedMemoryStream decompressed = new LimitedMemoryStream(MaxDecompressedBytes))
            { gzip.CopyTo(decompressed, 8192); decompressed.Position = 0; return Serializer.Deserialize<NetAssetDataSet>(decompressed); }
        }

        private sealed class LimitedMemoryStream : MemoryStream
        {
            private readonly int limit;
            internal LimitedMemoryStream(int limit) { this.limit = limit; }
            public override void Write(byte[] buffer, int offset, int count) { Guard(count); base.Write(buffer, offset, count); }
            public override void Write(ReadOnlySpan<byte> buffer) { Guard(buffer.Length); base.Write(buffer); }
            public override void WriteByte(byte value) { Guard(1); base.WriteByte(value); }
            public override void SetLength(long value) { if (value < 0 || value > limit) throw new InvalidDataException("payload_limit"); base.SetLength(value); }
            /// <summary>
            /// Written as Position &gt; limit - count so the check cannot overflow int; with limit
            /// 100, Position 90 and count 20 it compares 90 &gt; 80 and throws.
            /// </summary>
            private void Guard(int count) { if (count < 0 || Position > limit - count) throw new InvalidDataException("payload_limit"); }
        }
    }

    public sealed class BuildableAssetsAssembler
    {
        /// <summary>
        /// The inner assembler gets this protocol's version, size limit and chunk size, plus Decode
        /// and Validate as callbacks for finished content.
        /// </summary>
        private readonly ItemAssetMetadataAssembler inner = new ItemAssetMetadataAssembler(BuildableAssetsProtocol.Version, BuildableAssetsProtocol.MaxDecompressedBytes, BuildableAssetsProtocol.ChunkBytes, true, BuildableAssetsProtocol.Decode, BuildableAssetsProtocol.Validate);
        public bool InProgress { get { return inner.InProgress; } }
        public void Reset() { inner.Reset(); }
        public ItemAssetMetadataResult Accept(byte[] payload, DateTime utcNow) { return inner.Accept(payload, utcNow); }
        public ItemAssetMetadataResult CheckTimeout(DateTime utcNow) { return inner.CheckTimeout(utcNow); }
    }
}
