/*
 * Protobuf-net contracts for entity samples, mesh chunks and single entity properties, plus
 * NetEntitySegments, which serializes one entity at a time into a segment that can be appended to
 * a growing payload. Each segment is written as field 1 with a varint length prefix, the same
 * encoding NetEntityDataSet uses for its Entities list. A run of appended segments therefore reads
 * back as one NetEntityDataSet.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using ProtoBuf;

namespace forever.Networking.Types
{
    public static class NetEntitySegments
    {
        /// <summary>
        /// 96 is only the stream's starting capacity; larger entities grow it.
        /// </summary>
        public static byte[] Encode(NetEntityData entity)
        {
            using (var segment = new MemoryStream(96))
            {
                Serializer.SerializeWithLengthPrefix(segment, entity, PrefixStyle.Base128, 1);
                return segment.ToArray();
            }
        }

        /// <summary>
        /// Writes at the stream's current position; segments written back to back become
        /// consecutive Entities entries.
        /// </summary>
        public static void Append(MemoryStream payload, byte[] segment)
        {
            payload.Write(segment, 0, segment.Length);
        }
    }

	/// <summary>
	/// Mesh data for one chunk with per-vertex lists. Triangles uses packed encoding, one
	/// length-delimited block of varints, and stays null unless set or received.
	/// </summary>
	[ProtoContract]
	public class ChunkMeshData : IExtensible {
		private IExtension __pbn__extensionData;

		[ProtoMember(1, Name = @"vertices")]
		public List<SVector3> Vertices { get; } = new List<SVector3>();

		[ProtoMember(2, IsPacked = true, Name = @"triangles")]
		public int[] Triangles { get; set; }

		[ProtoMember(3, Name = @"uv")]
		public List<SVector2> Uvs { get; } = new List<SVector2>();

		[ProtoMember(4, Name = @"colors")]
		public List<SColor> Colors { get; } = new List<SColor>();

		[ProtoMember(5, Name = @"id")]
		[DefaultValue("")]
		public string Id { get; set; } = "";

		IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
	}

	/// <summary>
	/// One entity sample, with position, rotation, scale and velocity stored as separate float
	/// fields rather than nested vectors. String fields start as "" and carry DefaultValue(""), so
	/// protobuf-net skips them when empty and an absent field reads back as "".
	/// </summary>
	[ProtoContract]
	public class NetEntityData : IExtensible {
		private IExtension __pbn__extensionData;

		[ProtoMember(1, Name = @"tick")]
		public int Tick { get; set; }

		[ProtoMember(2, Name = @"type")]
		public int Type { get; set; }

		[ProtoMember(3)]
		[DefaultValue("")]
		public string worldEntityId { get; set; } = "";

		[ProtoMember(4)]
		[DefaultValue("")]
		public string worldEntityType { get; set; } = "";

		[ProtoMember(5)]
		public float positionX { get; set; }

		[ProtoMember(6)]
		public float positionY { get; set; }

		[ProtoMember(7)]
		public float positionZ { get; set; }

		[ProtoMember(8)]
		public float rotationX { get; set; }

		[ProtoMember(9)]
		public float rotationY { get; set; }

		[ProtoMember(10)]
		public float rotationZ { get; set; }

		[ProtoMember(11)]
		public float rotationW { get; set; }

		[ProtoMember(12)]
		public float scaleX { get; set; }

		[ProtoMember(13)]
		public float scaleY { get; set; }

		[ProtoMember(14)]
		public float scaleZ { get; set; }

		[ProtoMember(15)]
		public float velocityX { get; set; }

		[ProtoMember(16)]
		public float velocityY { get; set; }

		[ProtoMember(17)]
		public float velocityZ { get; set; }

		[ProtoMember(18)]
		[DefaultValue("")]
		public string displayName { get; set; } = "";

		[ProtoMember(19)]
		[DefaultValue("")]
		public string bodyAsset { get; set; } = "";

		[ProtoMember(20)]
		[DefaultValue("")]
		public string appearanceJson { get; set; } = "";

		[ProtoMember(21)]
		public double sampleTime { get; set; }

		[ProtoMember(22)]
		public int motionState { get; set; }

		IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
	}

	/// <summary>
	/// Field 1 matches the segments NetEntitySegments produces, so appended segments deserialize
	/// into this list.
	/// </summary>
	[ProtoContract]
	public class NetEntityDataSet : IExtensible {
		private IExtension __pbn__extensionData;

		[ProtoMember(1, Name = @"entities")]
		public List<NetEntityData> Entities { get; } = new List<NetEntityData>();

		IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
	}

	/// <summary>
	/// A numbered property entry for a tick, holding both a float slot and a string slot.
	/// </summary>
	[ProtoContract]
	public class NetEntityProperty : IExtensible {
		private IExtension __pbn__extensionData;

		[ProtoMember(1, Name = @"tick")]
		public int Tick { get; set; }

		[ProtoMember(2, Name = @"type")]
		public int Type { get; set; }

		[ProtoMember(3, Name = @"id")]
		public int Id { get; set; }

		[ProtoMember(4, Name = @"fvalue")]
		public float Fvalue { get; set; }

		[ProtoMember(5, Name = @"svalue")]
		[DefaultValue("")]
		public string Svalue { get; set; } = "";

		IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
	}
}
