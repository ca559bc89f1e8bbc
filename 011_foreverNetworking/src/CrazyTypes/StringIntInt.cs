/*
 * Protobuf-net message of one string and two integers that keeps unrecognised fields, so they
 * survive a decode and re-encode.
 */
using System.ComponentModel;
using ProtoBuf;

namespace forever.Networking.CrazyTypes
{
    [ProtoContract]
    public class StringIntInt : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Tag numbers, not declaration order, set the wire layout: S is 1, then I1, then I2.
        /// </summary>
        [ProtoMember(2, Name = @"i1")]
        public int I1 { get; set; }
        [ProtoMember(3, Name = @"i2")]
        public int I2 { get; set; }
        [ProtoMember(1, Name = @"s")]
        [DefaultValue("")]
        public string S { get; set; } = "";
    }
}
