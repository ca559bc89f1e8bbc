/*
 * Protobuf-net message grouping inventory entries under one container id, with the entries as
 * repeated field 2.
 */
using System.Collections.Generic;
using System.ComponentModel;
using ProtoBuf;

namespace forever.Networking.Inventory
{
    [global::ProtoBuf.ProtoContract]
    public class NetInventoryItems : IExtensible
    {
        [global::ProtoBuf.ProtoMember(1)]
        [global::System.ComponentModel.DefaultValue("")]
        public string containerId { get; set; } = "";

        /// <summary>
        /// Getter-only and never null; protobuf-net appends decoded entries, so merging into a
        /// filled object adds to its items rather than replacing them.
        /// </summary>
        [global::ProtoBuf.ProtoMember(2, Name = @"items")]
        public System.Collections.Generic.List<NetInventoryItem> Items { get; } = new System.Collections.Generic.List<NetInventoryItem>();
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }
}
