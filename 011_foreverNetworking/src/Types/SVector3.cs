/*
 * Protobuf-net contract for a three-component float vector, used for mesh vertices and for state
 * position and velocity.
 */
using ProtoBuf;

namespace forever.Networking.Types
{
	[ProtoContract]
	public class SVector3 : IExtensible
	{
		private IExtension __pbn__extensionData;

		[ProtoMember(1, Name = @"x")]
		public float X { get; set; }

		[ProtoMember(2, Name = @"y")]
		public float Y { get; set; }

		[ProtoMember(3, Name = @"z")]
		public float Z { get; set; }

		IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
	}
}
