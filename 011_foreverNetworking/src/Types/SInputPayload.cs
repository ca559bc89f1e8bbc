/*
 * Protobuf-net message with one tick of input: two movement axes, the camera rotation as a nested
 * SQuaternion and button flags. cameraRotation has no initializer, so it stays null unless set or
 * received.
 */
using ProtoBuf;

namespace forever.Networking.Types
{
	[ProtoContract]
	public class SInputPayload : IExtensible
	{
		private IExtension __pbn__extensionData;

		[ProtoMember(1, Name = @"tick")]
		public int Tick { get; set; }

		[ProtoMember(2)]
		public float moveAxisForward { get; set; }

		[ProtoMember(3)]
		public float moveAxisRight { get; set; }

		[ProtoMember(4)]
		public SQuaternion cameraRotation { get; set; }

		[ProtoMember(5)]
		public bool jumpDown { get; set; }

		[ProtoMember(6)]
		public bool crouchDown { get; set; }

		[ProtoMember(7)]
		public bool crouchUp { get; set; }

		[ProtoMember(8)]
		public bool rollDown { get; set; }

		[ProtoMember(9)]
		public bool proneDown { get; set; }

		IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
	}
}
