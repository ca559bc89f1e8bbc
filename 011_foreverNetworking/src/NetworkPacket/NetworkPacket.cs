using ProtoBuf;

namespace forever.Networking.NetworkPacket
{
    /// <summary>
    /// The envelope of every client/server message. PacketType holds a PacketType value as int;
    /// PacketData is the kind's own encoding.
    /// </summary>
    [ProtoContract]
    public class NetworkPacket
    {
        [ProtoMember(1)] public int PacketType { get; set; }
        [ProtoMember(2)] public int SessionId { get; set; }
        [ProtoMember(3)] public int SequenceNumber { get; set; }
        /// <summary>Bit 1: reliable/request; bit 2: first piece of a split packet.</summary>
        [ProtoMember(4)] public int Flags { get; set; }
        [ProtoMember(5)] public byte[] PacketData { get; set; }
        [ProtoMember(6)] public int Tick { get; set; }
        [ProtoMember(7)] public string TerrainDetailsJson { get; set; }
        [ProtoMember(8)] public string TerrainDetailsHash { get; set; }

        public bool IsPacketTypeOf(PacketType type) => PacketType == (int)type;
    }
}
