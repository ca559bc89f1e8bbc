using System.Buffers.Binary;
using System.IO;

namespace forever.Networking.NetworkPacket
{
    /// <summary>
    /// Probe and report carry the datagram size in their first 4 bytes (little-endian); a probe
    /// may be padded up to that size.
    /// </summary>
    public static class PathMtu
    {
        public static int Read(byte[] data)
        {
            if (data == null || data.Length < 4) throw new InvalidDataException("short path-MTU payload");
            int size = BinaryPrimitives.ReadInt32LittleEndian(data);
            if (size <= 0) throw new InvalidDataException("invalid path MTU " + size);
            return size;
        }

        public static byte[] Report(int mtu)
        {
            var data = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(data, mtu);
            return data;
        }
    }
}
