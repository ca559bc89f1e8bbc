// Stand-in game server: item model metadata (66), the buildable asset set (18) and the legacy
// inventory lists (15/16), answered from the shipped catalogs and the Business Central inventory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Networking.Assets;
using forever.Networking.Equipment;
using forever.Networking.Inventory;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    sealed partial class ClientSession
    {
        /// <summary>The designer models the item catalog names: the equippable items, resources and the ground bag.</summary>
        static readonly Lazy<NetAssetDataSet> ItemModels = new(() => Set(ItemAssetMetadataProtocol.ModelAssetNames, false));

        static NetAssetDataSet Set(IEnumerable<string> prefabs, bool buildable)
        {
            var set = new NetAssetDataSet();
            foreach (var name in prefabs)
                set.Assets.Add(new NetAssetData { Id = AssetId(name).ToString("D"), Name = name, assetBundleName = "designer", isBuildable = buildable, provenanceJson = Provenance(AssetId(name), name) });
            return set;
        }

        /// <summary>
        /// The one source of a model: the asset host's blank placeholder at the model's own path, cleared for
        /// game use and runtime distribution (what AssetProvenanceDocument.RequireDistribution asks); no preview.
        /// </summary>
        static string Provenance(Guid id, string name)
            => new JObject
            {
                ["assetId"] = id.ToString("D"),
                ["sources"] = new JArray(new JObject { ["runtimePath"] = name, ["allowGameUse"] = true, ["allowRuntimeDistribution"] = true }),
            }.ToString(Newtonsoft.Json.Formatting.None);

        /// <summary>A stable id per prefab path, so every session names a model alike.</summary>
        static Guid AssetId(string name)
            => new(SHA256.HashData(Encoding.UTF8.GetBytes("forever.asset:" + name.ToLowerInvariant())).AsSpan(0, 16));

        void SendItemMetadata(byte[] data)
        {
            ItemAssetMetadataProtocol.DecodeRequest(data);
            foreach (var chunk in ItemAssetMetadataProtocol.EncodeAssets(Guid.NewGuid(), ItemModels.Value)) Send(PacketType.ITEM_ASSET_METADATA, chunk);
        }

        /// <summary>The placeable prefabs: the construction catalog's module visuals, the designer models the item metadata names, the storage chest and the crafted placements' models.</summary>
        void SendBuildables(byte[] data)
        {
            var id = Guid.NewGuid();
            if (!BuildableAssetsProtocol.ValidRequest(data)) { Send(PacketType.BUILDABLE_ASSETS, BuildableAssetsProtocol.EncodeError(id, "malformed")); return; }
            foreach (var chunk in BuildableAssetsProtocol.EncodeAssets(id, Set(BuildableAssets().OrderBy(p => p, StringComparer.Ordinal), true))) Send(PacketType.BUILDABLE_ASSETS, chunk);
        }

        HashSet<string> BuildableAssets()
        {
            var prefabs = new HashSet<string>(ItemAssetMetadataProtocol.ModelAssetNames, StringComparer.OrdinalIgnoreCase);
            if (server.Modules != null) prefabs.UnionWith(server.Modules.Modules.Values.Select(m => m.Visual?.Prefab).Where(p => !string.IsNullOrEmpty(p)));
            prefabs.UnionWith(CraftedPlacement.ItemByAsset.Keys.Append(EquipmentCatalog.ChestAssetKey).Select(k => ItemAssetMetadataProtocol.PrefabRoot + k + ".prefab"));
            return prefabs;
        }

        /// <summary>A container's rows: the character's own id is its backpack, any other id is read as a chest.</summary>
        async Task InventoryAsync(Guid container)
        {
            var list = new NetInventoryItems { containerId = container.ToString("D") };
            try
            {
                var snapshot = await server.Resources.ReadEquipmentAsync(character, container == character ? Guid.Empty : container, CancellationToken.None).ConfigureAwait(false);
                foreach (var row in snapshot.In(container))
                    list.Items.Add(new NetInventoryItem { entryNo = row.EntryNo, entityType = "Item", entityId = row.ItemId.ToString("D"), Quantity = row.Quantity, itemName = row.ItemKey });
            }
            catch (Exception e) when (e is HttpRequestException or BusinessCentralApiException or InvalidDataException or ArgumentException)
            { server.Log($"[UGS] session {SessionId}: inventory {container} failed: {e.Message}"); }
            Send(PacketType.INVENTORY_ITEMS, UnitySerializer.Serialize(list));
        }
    }
}
