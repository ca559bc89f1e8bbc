/*
 * Protobuf-net contracts for the item asset metadata, where NetAssetDataSet wraps the NetAssetData
 * list that ItemAssetMetadataProtocol serializes, chunks and validates. The ProtoMember numbers
 * fix the wire layout, and the extension data keeps fields these classes do not declare.
 */
using System.Collections.Generic;
using System.ComponentModel;
using ProtoBuf;

namespace forever.Networking.Assets {
	[ProtoContract]
	public class NetAssetData : IExtensible {
		private IExtension __pbn__extensionData;

		/// <summary>
		/// Validate requires a hyphenated, non-zero GUID here, unique within the set.
		/// </summary>
		[ProtoMember(1, Name = @"id")]
		[DefaultValue("")]
		public string Id { get; set; } = "";

		[ProtoMember(2, Name = @"name")]
		[DefaultValue("")]
		public string Name { get; set; } = "";

		[ProtoMember(3)]
		[DefaultValue("")]
		public string assetBundleName { get; set; } = "";

		[ProtoMember(4)]
		public bool isPlayer { get; set; }

		[ProtoMember(5)]
		public bool isNpc { get; set; }

		[ProtoMember(6)]
		public bool isBuildable { get; set; }

		[ProtoMember(7)]
		[DefaultValue("")]
		public string provenanceJson { get; set; } = "";

		IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
	}

	[ProtoContract]
	public class NetAssetDataSet : IExtensible {
		private IExtension __pbn__extensionData;

		[ProtoMember(1, Name = @"assets")]
		public List<NetAssetData> Assets { get; } = new List<NetAssetData>();

		IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
	}
}
