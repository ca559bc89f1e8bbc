/*
 * Protobuf-net contract for a two-component float vector, used by ChunkMeshData for its uv list.
 */
using ProtoBuf;

namespace forever.Networking.Types
{
	[ProtoContract]
	public class SVector2 : IExtensible
	{
		private IExtension __pbn__extensionData;

		[ProtoMember(1, Name = @"x")]
		public float X { get; set; }

		[ProtoMember(2, Name = @"y")]
		public float Y { get; set; }

		IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
	}
}
