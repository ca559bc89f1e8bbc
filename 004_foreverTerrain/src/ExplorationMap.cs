/*
 * Tracks which cells of a fixed icosphere lattice have been explored, one bit per cell behind a
 * lock. It saves or loads that bitset as JSON holding Deflate-compressed Base64. A map is tied to
 * a depth and a world key built from seed and radius. Merge and FromJson refuse maps for another
 * depth or world, and DecodeCells refuses data of the wrong size. Callers reveal cells by index,
 * by direction or by a disc around a position, and can read a Snapshot copy afterwards.
 */
namespace forever.Terrain
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;

    /// <summary>
    /// Fog-of-war bitset on the chunk lattice: cell index = face·4^depth + path, fixed per
    /// world parameters and stored as Deflate-packed Base64. Cells cover
    /// roughly fifty metres, independent of the renderer's LOD, so exploration granularity
    /// does not depend on graphics settings.
    /// </summary>
    public sealed class ExplorationMap
    {
        public const int FormatVersion = 1;
        public const double TargetCellSize = 50.0;
        public const int MinDepth = 2, MaxDepth = 8;

        /// <summary>
        /// One bit per cell, low bit first within each byte. explored caches the count of set bits,
        /// and gate guards both fields.
        /// </summary>
        private readonly byte[] bits;
        private int explored;

        public int Depth { get; private set; }
        public int CellCount { get; private set; }
        public string WorldKey { get; private set; }
        private readonly object gate = new object();

        public ExplorationMap(int depth, string worldKey)
        {
            if (depth < MinDepth || depth > MaxDepth) throw new ArgumentOutOfRangeException("depth");
            Depth = depth;
            WorldKey = worldKey ?? "";
            // 20 × 4^depth cells: 320 at depth 2, 1,310,720 at depth 8.
            CellCount = 20 << (2 * depth);
            bits = new byte[(CellCount + 7) / 8];
        }

        /// <summary>Lattice depth whose cells are closest to the target cell size.</summary>
        public static int DepthFor(double radius)
        {
            // Rounds log2 of the scaled ratio and clamps it to [2, 8]. Radius 1000 gives about
            // 4.39, so depth 4, while radius 97000 gives about 11 and is clamped to 8.
            double raw = Math.Log(1.0514622242382672 * radius / TargetCellSize, 2.0);
            return Math.Max(MinDepth, Math.Min(MaxDepth, (int)Math.Round(raw)));
        }

        public static string WorldKeyFor(WorldParameters parameters)
        {
            // Joins seed and radius with a colon, writing the radius in round-trip form so equal
            // radii give equal keys. A null parameters object gives the empty key.
            return parameters == null ? "" : parameters.Seed.ToString(CultureInfo.InvariantCulture) +
                ":" + parameters.Radius.ToString("R", CultureInfo.InvariantCulture);
        }

        public static ExplorationMap For(WorldParameters parameters)
        {
            return new ExplorationMap(DepthFor(parameters.Radius), WorldKeyFor(parameters));
        }

        public int ExploredCount { get { lock (gate) return explored; } }

        public int CellIndex(Vec3d direction)
        {
            ChunkKey key = IcoSphere.Locate(direction, Depth);
            // The face number sits above the 2·Depth path bits. At depth 2, face 3 and path 5 give
            // 3 × 16 + 5 = 53.
            return (key.Face << (2 * Depth)) | (int)key.Path;
        }

        public bool IsExplored(int cell)
        {
            // The unsigned comparison rejects negative cells and cells at or past CellCount in one
            // test.
            if (!((uint)cell < (uint)CellCount)) return false;
            lock (gate) return (bits[cell >> 3] & (1 << (cell & 7))) != 0;
        }

        public bool IsExplored(Vec3d direction) { return IsExplored(CellIndex(direction)); }

        /// <summary>Mark one cell; returns whether it was previously unexplored.</summary>
        public bool Reveal(int cell)
        {
            if (!((uint)cell < (uint)CellCount)) return false;
            lock (gate)
            {
                int mask = 1 << (cell & 7);
                // An already set bit leaves the count unchanged, so explored stays equal to the
                // number of set bits.
                if ((bits[cell >> 3] & mask) != 0) return false;
                bits[cell >> 3] |= (byte)mask;
                explored++;
                return true;
            }
        }

        /// <summary>
        /// Reveal every cell hit by a sample within revealRadius (surface metres) on the
        /// position's tangent disc, sampled on a square grid whose spacing is about half a cell.
        /// Returns the number of newly explored cells; added receives their indices when given.
        /// </summary>
        public int RevealAround(Vec3d position, double revealRadius, double sphereRadius, List<int> added)
        {
            double length = position.Length;
            if (length <= 1e-6 || revealRadius < 0 || sphereRadius <= 0) return 0;
            Vec3d center = position / length;
            // Tangent frame at the centre; the fallback axis avoids a degenerate cross product
            // near the Y poles.
            Vec3d east = Vec3d.Cross(center, Math.Abs(center.Y) < 0.9 ? new Vec3d(0, 1, 0) : new Vec3d(1, 0, 0)).Normalized();
            Vec3d north = Vec3d.Cross(center, east);
            // Spacing is half the lattice edge length, but at least one metre. revealRadius 100
            // with step 25 gives span 4, a 9×9 grid trimmed to the disc; revealRadius 0 samples
            // only the centre.
            double step = Math.Max(1.0, IcoSphere.EdgeLength(Depth, sphereRadius) * 0.5);
            int span = (int)Math.Ceiling(revealRadius / step);
            int count = 0;
            for (int i = -span; i <= span; i++) for (int j = -span; j <= span; j++)
            {
                double eastOffset = i * step, northOffset = j * step;
                if (eastOffset * eastOffset + northOffset * northOffset > revealRadius * revealRadius) continue;
                // Sample points lie on the tangent plane, not on the sphere, and are passed to
                // CellIndex as directions. Each Reveal takes the lock separately.
                int cell = CellIndex(center * sphereRadius + east * eastOffset + north * northOffset);
                if (Reveal(cell))
                {
                    if (added != null) added.Add(cell);
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// The copy is taken under the lock, and later reveals do not change it.
        /// </summary>
        public byte[] Snapshot() { lock (gate) return (byte[])bits.Clone(); }

        public static bool IsExplored(byte[] snapshot, int cell)
        {
            return snapshot != null && (uint)cell < (uint)(snapshot.Length * 8) &&
                (snapshot[cell >> 3] & (1 << (cell & 7))) != 0;
        }

        public void Merge(ExplorationMap other)
        {
            if (other == null || other.Depth != Depth || other.WorldKey != WorldKey) return;
            // The other map's snapshot is taken before this map's lock, so the two locks are never
            // held together.
            byte[] incoming = other.Snapshot();
            lock (gate)
            {
                // OR-ing keeps every cell explored in either map. The count is recomputed rather
                // than added, because cells explored in both maps would otherwise count twice.
                for (int i = 0; i < bits.Length; i++) bits[i] |= incoming[i];
                explored = CountBits(bits);
            }
        }

        public string EncodeCells()
        {
            byte[] raw = Snapshot();
            using (MemoryStream stream = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the DeflateStream is disposed.
                // Disposing the DeflateStream first flushes the last compressed block before
                // ToArray.
                using (DeflateStream deflate = new DeflateStream(stream, CompressionLevel.Optimal, true))
                    deflate.Write(raw, 0, raw.Length);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>Decode cells in place; returns false for malformed or wrongly sized data.</summary>
        public bool DecodeCells(string encoded)
        {
            if (string.IsNullOrEmpty(encoded)) return false;
            // Decodes into a scratch buffer, so invalid Base64, a corrupt Deflate stream or a
            // wrong length all leave the current bits unchanged.
            byte[] raw = new byte[bits.Length];
            try
            {
                using (DeflateStream deflate = new DeflateStream(new MemoryStream(Convert.FromBase64String(encoded)), CompressionMode.Decompress))
                {
                    int read = 0, count;
                    while (read < raw.Length && (count = deflate.Read(raw, read, raw.Length - read)) > 0) read += count;
                    // The stream must yield exactly bits.Length bytes; fewer bytes, or any
                    // trailing byte, rejects the data.
                    if (read != raw.Length || deflate.ReadByte() != -1) return false;
                }
            }
            catch (FormatException) { return false; }
            catch (InvalidDataException) { return false; }
            // When CellCount is not a multiple of eight, the unused high bits of the last byte
            // must be clear.
            int spare = (bits.Length * 8) - CellCount;
            if (spare > 0 && (raw[raw.Length - 1] >> (8 - spare)) != 0) return false;
            lock (gate)
            {
                Buffer.BlockCopy(raw, 0, bits, 0, raw.Length);
                explored = CountBits(bits);
            }
            return true;
        }

        private static int CountBits(byte[] data)
        {
            int sum = 0;
            // Each pass clears the lowest set bit, so the inner loop runs once per set bit.
            foreach (byte b in data) { int v = b; while (v != 0) { v &= v - 1; sum++; } }
            return sum;
        }

        public string ToJson()
        {
            // Base64 contains no quotes or backslashes, so only the world key needs escaping.
            // Field relies on this fixed shape when reading it back.
            return "{\"cells\":\"" + EncodeCells() + "\",\"depth\":" + Depth.ToString(CultureInfo.InvariantCulture) +
                ",\"v\":" + FormatVersion.ToString(CultureInfo.InvariantCulture) +
                ",\"world\":\"" + Escape(WorldKey) + "\"}";
        }

        public static ExplorationMap FromJson(string json, int expectedDepth, string expectedWorld)
        {
            if (string.IsNullOrEmpty(json)) return null;
            string cells = Field(json, "cells");
            string depthText = Field(json, "depth");
            string versionText = Field(json, "v");
            string worldText = Field(json, "world");
            // Every field is compared as text: the version, the expected depth and the expected
            // world key must all match, or the result is null.
            if (versionText != FormatVersion.ToString(CultureInfo.InvariantCulture)) return null;
            if (depthText != expectedDepth.ToString(CultureInfo.InvariantCulture) ||
                worldText != (expectedWorld ?? "")) return null;
            ExplorationMap map = new ExplorationMap(expectedDepth, expectedWorld);
            return map.DecodeCells(cells) ? map : null;
        }

        private static string Escape(string value) { return value.Replace("\\", "\\\\").Replace("\"", "\\\""); }

        private static string Field(string json, string name)
        {
            // Finds the first "name": occurrence. A quoted value ends at the next quote; an
            // unquoted one ends at the next comma or closing brace and is trimmed. A missing field
            // returns null.
            string marker = "\"" + name + "\":";
            int at = json.IndexOf(marker, StringComparison.Ordinal);
            if (at < 0) return null;
            at += marker.Length;
            if (at < json.Length && json[at] == '"')
            {
                int end = json.IndexOf('"', at + 1);
                return end < 0 ? null : json.Substring(at + 1, end - at - 1);
            }
            int stop = at;
            while (stop < json.Length && json[stop] != ',' && json[stop] != '}') stop++;
            return json.Substring(at, stop - at).Trim();
        }
    }
}
