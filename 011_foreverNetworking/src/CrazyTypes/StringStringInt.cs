/*
 * Protobuf-net message of two strings and one integer, with the same unknown-field retention as
 * StringIntInt.
 */
using System.ComponentModel;
using ProtoBuf;

namespace forever.Networking.CrazyTypes
{
    [ProtoContract]
    public class StringStringInt : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(3, Name = @"i2")]
        public int I2 { get; set; }
        /// <summary>
        /// DefaultValue matches the initializer, so an empty string is left off the wire, and a
        /// missing field decodes as "", not null.
        /// </summary>
        [ProtoMember(1, Name = @"s1")]
        [DefaultValue("")]
        public string S1 { get; set; } = "";
        [ProtoMember(2, Name = @"s2")]
        [DefaultValue("")]
        public string S2 { get; set; } = "";
    }
}
