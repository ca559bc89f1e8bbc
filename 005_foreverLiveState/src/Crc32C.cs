/*
 * Computes a 32-bit cyclic redundancy check over byte spans, one byte per step, using a 256-entry
 * lookup table built once from the reflected polynomial constant.
 */
namespace forever.LiveState
{
    using System;

    public static class Crc32C
    {
        private static readonly uint[] Table = BuildTable();

        private static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint crc = i;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1u) != 0 ? (crc >> 1) ^ 0x82f63b78u : crc >> 1;
                table[i] = crc;
            }
            return table;
        }

        public static uint Compute(ReadOnlySpan<byte> data) => Append(0, data);

        public static uint Append(uint crc, ReadOnlySpan<byte> data)
        {
            // Inverting on entry and exit lets checksums chain, so Append(Compute(a), b) equals
            // Compute over a followed by b.
            uint value = ~crc;
            for (int i = 0; i < data.Length; i++)
                value = Table[(value ^ data[i]) & 0xff] ^ (value >> 8);
            return ~value;
        }
    }
}
