/*
 * Checks that a serialized packet survives framing and a read back from a stream, and that the
 * frame reader tells a clean end of stream, returned as null, from a truncated frame, thrown as an
 * exception.
 */
using System.IO;
using forever.Networking.NetworkPacket;
using Xunit;

namespace Program.Tests.Networking
{
    public class PacketFramingTests
    {
        [Fact]
        public void FramedPacketsRoundTripAndStreamEndsAreTold()
        {
            var packet = new NetworkPacket { PacketType = (int)PacketType.CHAT, SessionId = 7, SequenceNumber = 3, Flags = 1, Tick = 42, PacketData = new byte[] { 1, 2, 3 } };
            var bytes = PacketFraming.Frame(NetworkPacketSerializer.ToBytes(packet));
            var stream = new MemoryStream();
            // The same frame is written twice with the second one missing its last byte, so the
            // first read succeeds and the second must fail.
            stream.Write(bytes, 0, bytes.Length); stream.Write(bytes, 0, bytes.Length - 1);
            stream.Position = 0;
            var back = NetworkPacketSerializer.FromBytes(PacketFraming.ReadFrame(stream));
            // The packet is written with the CHAT kind but must still match ChatMessage.
            Assert.True(back.IsPacketTypeOf(PacketType.ChatMessage));
            Assert.Equal((7, 3, 1, 42), (back.SessionId, back.SequenceNumber, back.Flags, back.Tick));
            Assert.Equal(new byte[] { 1, 2, 3 }, back.PacketData);
            // The second frame is cut short: broken, not a clean end.
            Assert.Throws<EndOfStreamException>(() => PacketFraming.ReadFrame(stream));
            Assert.Null(PacketFraming.ReadFrame(new MemoryStream()));
            // Three 0xFF bytes are not a valid packet body, so FromBytes refuses them instead of
            // returning a packet.
            Assert.Throws<InvalidDataException>(() => NetworkPacketSerializer.FromBytes(new byte[] { 0xFF, 0xFF, 0xFF }));
        }
    }
}
