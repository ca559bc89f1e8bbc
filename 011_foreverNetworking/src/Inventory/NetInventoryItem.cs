/*
 * Protobuf-net message for one inventory entry: entry number, entity type and id, quantity, etag
 * and item name under tags 1 to 6.
 */
using System.ComponentModel;
using ProtoBuf;

namespace forever.Networking.Inventory
{
    [global::ProtoBuf.ProtoContract]
    public class NetInventoryItem : IExtensible
    {
        [global::ProtoBuf.ProtoMember(1)]
        public int entryNo { get; set; }

        [global::ProtoBuf.ProtoMember(2)]
        [global::System.ComponentModel.DefaultValue("")]
        public string entityType { get; set; } = "";

        [global::ProtoBuf.ProtoMember(3)]
        [global::System.ComponentModel.DefaultValue("")]
        public string entityId { get; set; } = "";

        /// <summary>
        /// A quantity of 0 is the int default, so protobuf-net leaves it off the wire.
        /// </summary>
        [global::ProtoBuf.ProtoMember(4, Name = @"quantity")]
        public int Quantity { get; set; }

        [global::ProtoBuf.ProtoMember(5, Name = @"etag")]
        [global::System.ComponentModel.DefaultValue("")]
        public string Etag { get; set; } = "";

        [global::ProtoBuf.ProtoMember(6)]
        [global::System.ComponentModel.DefaultValue("")]
        public string itemName { get; set; } = "";
        /// <summary>
        /// Holds fields whose tags this class does not declare, so re-encoding passes them on; it
        /// is allocated only when createIfMissing is true.
        /// </summary>
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }
}
