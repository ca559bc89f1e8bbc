/*
 * Protobuf-net message for a movement state at one tick. Position, rotation and velocity are
 * nested messages that stay null unless set or received, and posture and workAction are plain
 * ints. movementState is carried as raw bytes.
 */
using ProtoBuf;

namespace forever.Networking.Types
{
	[ProtoContract]
	public class SStatePayload : IExtensible
	{
		private IExtension __pbn__extensionData;

		[ProtoMember(1, Name = @"tick")]
		public int Tick { get; set; }

		[ProtoMember(2, Name = @"position")]
		public SVector3 Position { get; set; }

		[ProtoMember(3, Name = @"rotation")]
		public SQuaternion Rotation { get; set; }

		[ProtoMember(4, Name = @"velocity")]
		public SVector3 Velocity { get; set; }

		[ProtoMember(5, Name = @"flying")]
		public bool Flying { get; set; }

		[ProtoMember(6, Name = @"posture")]
		public int Posture { get; set; }

		[ProtoMember(7)]
		public float rollRemaining { get; set; }

		[ProtoMember(8)]
		public float rollCooldown { get; set; }

		[ProtoMember(9)]
		public bool crouchHeld { get; set; }

		[ProtoMember(10)]
		public int workAction { get; set; }

		[ProtoMember(11)]
		public byte[] movementState { get; set; }

		IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
	}
}
