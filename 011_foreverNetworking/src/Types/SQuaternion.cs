/*
 * Protobuf-net contract for four float components x, y, z and w; the field numbers, not the
 * property names, define the wire layout.
 */
using ProtoBuf;

namespace forever.Networking.Types
{
	[ProtoContract]
	public class SQuaternion : IExtensible
	{
		private IExtension __pbn__extensionData;

		[ProtoMember(1, Name = @"x")]
		public float X { get; set; }

		[ProtoMember(2, Name = @"y")]
		public float Y { get; set; }

		[ProtoMember(3, Name = @"z")]
		public float Z { get; set; }

		[ProtoMember(4, Name = @"w")]
		public float W { get; set; }

		IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
	}
}
