/*
 * Converts NetworkPacket values to and from bytes with protobuf-net's Serializer. FromBytes turns
 * every decoding failure it recognises into InvalidDataException, so callers handle a single
 * exception type for bad input.
 */
using System;
using System.IO;
using ProtoBuf;

namespace forever.Networking.NetworkPacket
{
    public static class NetworkPacketSerializer
    {
        public static byte[] ToBytes(NetworkPacket packet)
        {
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, packet);
                return stream.ToArray();
            }
        }

        /// <summary>Throws InvalidDataException for bytes that are no packet.</summary>
        public static NetworkPacket FromBytes(byte[] data)
        {
            // Zero bytes are refused up front, because protobuf decodes an empty input as a
            // message with every field at its default.
            if (data == null || data.Length == 0) throw new InvalidDataException("empty packet");
            try
            {
                // The stream wraps the caller's array without copying and is opened read-only.
                using (var stream = new MemoryStream(data, false))
                    return Serializer.Deserialize<NetworkPacket>(stream);
            }
            catch (Exception e) when (e is ProtoException || e is EndOfStreamException || e is OverflowException)
            {
                throw new InvalidDataException("malformed packet: " + e.Message, e);
            }
        }
    }
}
