/*
 * Round-trips inventory and equipment messages through their encoders and checks that the
 * equipment contract refuses malformed requests and responses before they are sent. Inventory
 * lists go through UnitySerializer. Equipment requests and responses use their own Encode, Decode
 * and Validate. The last test checks the stable helpers that derive ids and asset keys from item
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using forever.Networking.Equipment;
using forever.Networking.Inventory;
using forever.Networking.Serializers;
using Xunit;

namespace Program.Tests.Networking
{
    public class EquipmentInventoryTests
    {
        [Fact]
        public void InventoryItemsRoundTrip()
        {
            var items = new NetInventoryItems { containerId = Guid.NewGuid().ToString() };
            items.Items.Add(new NetInventoryItem { entryNo = 10000, entityType = "Item", entityId = Guid.NewGuid().ToString(), Quantity = 3, Etag = "W/\"1\"", itemName = "Wood" });
            // This entry leaves most fields at their defaults, so the round trip must keep empty
            // values too.
            items.Items.Add(new NetInventoryItem { entryNo = 10001, itemName = "Stone" });
            NetInventoryItems back = UnitySerializer.Deserialize<NetInventoryItems>(items.Serialize());
            Assert.Equal(items.containerId, back.containerId);
            Assert.Equal(items.Items.Select(i => (i.entryNo, i.entityType, i.entityId, i.Quantity, i.Etag, i.itemName)),
                back.Items.Select(i => (i.entryNo, i.entityType, i.entityId, i.Quantity, i.Etag, i.itemName)));
        }

        [Fact]
        public void EquipmentRequestsAndResponsesRoundTrip()
        {
            var request = new EquipmentRequest { Id = Guid.NewGuid(), Action = EquipmentKeys.Transfer, SourceContainer = EquipmentKeys.Backpack, TargetContainer = EquipmentKeys.Chest, ChestId = Guid.NewGuid(), EntryNo = 3, Quantity = 2 };
            EquipmentRequest back = EquipmentRequest.Decode(request.Encode());
            Assert.Equal((request.Id, request.Action, request.SourceContainer, request.TargetContainer, request.ChestId, request.EntryNo, request.Quantity),
                (back.Id, back.Action, back.SourceContainer, back.TargetContainer, back.ChestId, back.EntryNo, back.Quantity));

            var character = Guid.NewGuid();
            var response = new EquipmentResponse { Id = request.Id, Success = true, Action = EquipmentKeys.Snapshot, Reason = "ok", CharacterId = character };
            response.Containers.Add(new EquipmentContainer { ContainerId = Guid.NewGuid(), Role = EquipmentKeys.Backpack,
                Entries = new List<EquipmentEntry> { new EquipmentEntry { EntryNo = 1, ItemId = Guid.NewGuid(), Quantity = 4, ItemKey = "Wood" } } });
            // The hand's asset key comes from the catalog, and the decoded value is checked
            // against the literal key below.
            response.Hands.Add(new EquipmentHand { ItemId = Guid.NewGuid(), Slot = EquipmentKeys.MainHand, ItemKey = "Torch", AssetKey = EquipmentCatalog.HandAssetKeyOf("Torch") });
            EquipmentResponse decoded = EquipmentResponse.Decode(response.Encode());
            Assert.Equal(character, decoded.CharacterId);
            Assert.Equal("designer_torch_hand", decoded.Hands.Single().AssetKey);
            Assert.Equal(4, decoded.Containers.Single().Entries.Single().Quantity);
        }

        [Fact]
        public void EquipmentContractRefusesWhatTheOtherSideWouldReject()
        {
            // An equip request with quantity 2 is refused when encoding.
            Assert.Throws<FormatException>(() => new EquipmentRequest { Id = Guid.NewGuid(), Action = EquipmentKeys.Equip, SourceContainer = EquipmentKeys.Backpack, Slot = EquipmentKeys.MainHand, Quantity = 2 }.Encode());
            Assert.Throws<FormatException>(() => new EquipmentRequest { Id = Guid.NewGuid(), Action = EquipmentKeys.Drop, SourceContainer = EquipmentKeys.Backpack, ItemKey = "Wood", Quantity = 1 }.Encode());
            // A drop with a three-component Target passes, and an empty string from Validate means
            // valid. The same drop without Target throws on Encode.
            Assert.Equal("", new EquipmentRequest { Id = Guid.NewGuid(), Action = EquipmentKeys.Drop, SourceContainer = EquipmentKeys.Backpack, ItemKey = "Wood", Quantity = 1, Target = new[] { 1f, 2f, 3f } }.Validate());
            string unknownMember = "{\"id\":\"" + Guid.NewGuid() + "\",\"action\":\"snapshot\",\"extra\":1}";
            // Decoding is strict: a JSON member the contract does not know fails the whole
            // request.
            Assert.Throws<FormatException>(() => EquipmentRequest.Decode(Encoding.UTF8.GetBytes(unknownMember)));

            var wrongHand = new EquipmentResponse { Id = Guid.NewGuid(), Success = true, Action = EquipmentKeys.Snapshot, Reason = "ok", CharacterId = Guid.NewGuid() };
            wrongHand.Hands.Add(new EquipmentHand { ItemId = Guid.NewGuid(), Slot = EquipmentKeys.OffHand, ItemKey = "Torch", AssetKey = "designer_torch" });
            // Encoding refuses an off-hand torch whose asset key is not the catalog's hand key.
            Assert.Throws<FormatException>(() => wrongHand.Encode());
            // A successful response whose reason is not "ok" is refused.
            Assert.Throws<FormatException>(() => new EquipmentResponse { Id = Guid.NewGuid(), Success = true, Action = EquipmentKeys.Snapshot, Reason = "busy", CharacterId = Guid.NewGuid() }.Encode());
        }

        [Fact]
        public void DerivedIdsAndGroundItemsAreStable()
        {
            Guid character = Guid.NewGuid(), request = Guid.NewGuid();
            Guid drop = EquipmentKeys.DerivedId(character, request, "drop");
            // DerivedId is deterministic for the same character, request and label, and changes
            // with the label.
            Assert.Equal(drop, EquipmentKeys.DerivedId(character, request, "drop"));
            Assert.NotEqual(drop, EquipmentKeys.DerivedId(character, request, "spawn"));
            // Character 14 of the "D" format is the UUID version digit, so '5' marks a name-based
            // version-5 id.
            Assert.Equal('5', drop.ToString("D")[14]);
            Assert.Equal("MedievalAxe2_3", EquipmentKeys.GroundItemKeyOf(EquipmentKeys.GroundItemType("MedievalAxe2_3")));
            // A known model maps to its own ground asset key, while an unknown item such as
            // "Resin" falls back to the generic bag key.
            Assert.Equal("designer_bek_axe2_3", ItemModelCatalog.GroundAssetKeyOf("MedievalAxe2_3"));
            Assert.Equal(ItemModelCatalog.GroundBagAssetKey, ItemModelCatalog.GroundAssetKeyOf("Resin"));
            // Chest detection accepts backslash paths and an uppercase extension.
            Assert.True(EquipmentCatalog.IsChestAsset("Assets\\x\\designer_chest.PREFAB"));
        }
    }
}
