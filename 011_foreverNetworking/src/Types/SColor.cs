/*
 * Protobuf-net contract for a color as four float channels; field numbers 1 to 4, not property
 * names, fix its wire layout.
 */
using ProtoBuf;

namespace forever.Networking.Types
{
	[ProtoContract]
	public class SColor : IExtensible
	{
		private IExtension __pbn__extensionData;

		[ProtoMember(1, Name = @"r")]
		public float R { get; set; }

		[ProtoMember(2, Name = @"g")]
		public float G { get; set; }

		[ProtoMember(3, Name = @"b")]
		public float B { get; set; }

		[ProtoMember(4, Name = @"a")]
		public float A { get; set; }

		IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
	}
}
