/*
 * Splits a byte stream into length-prefixed frames. Frame prepends the length to a payload, and
 * ReadFrame reads one frame back, distinguishing a clean end of stream from a cut-off one. Fill
 * loops because Stream.Read may return fewer bytes than requested.
 */
using System.Buffers.Binary;
using System.IO;

namespace forever.Networking.NetworkPacket
{
    /// <summary>A frame on a stream is a 4-byte little-endian length followed by that many bytes.</summary>
    public static class PacketFraming
    {
        public const int MaxFrameLength = 64 * 1024 * 1024;

        public static byte[] Frame(byte[] payload)
        {
            // A 3-byte payload gives a 7-byte frame: 03 00 00 00 followed by the payload.
            var frame = new byte[payload.Length + 4];
            BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
            payload.CopyTo(frame, 4);
            return frame;
        }

        /// <summary>Null when the stream ends cleanly before a frame; EndOfStreamException inside one.</summary>
        public static byte[] ReadFrame(Stream stream)
        {
            var header = new byte[4];
            int read = Fill(stream, header);
            // Zero bytes before the header means the stream ended between frames; 1 to 3 bytes
            // means it ended inside a header.
            if (read == 0) return null;
            if (read < 4) throw new EndOfStreamException("stream ended inside a frame header");
            int length = BinaryPrimitives.ReadInt32LittleEndian(header);
            // A header with the high bit set reads as negative. Lengths above 64 MiB are refused
            // before the buffer is allocated, which bounds the memory one frame can take.
            if (length < 0 || length > MaxFrameLength) throw new InvalidDataException("invalid frame length " + length);
            var payload = new byte[length];
            if (Fill(stream, payload) < length) throw new EndOfStreamException("stream ended inside a frame");
            return payload;
        }

        private static int Fill(Stream stream, byte[] buffer)
        {
            int total = 0, n;
            while (total < buffer.Length && (n = stream.Read(buffer, total, buffer.Length - total)) > 0) total += n;
            return total;
        }
    }
}
