/*
 * Defines the JSON equipment messages and the fixed item tables they are checked against.
 * EquipmentRequest and EquipmentResponse validate in Encode before serializing and in Decode after
 * parsing, so a malformed message raises FormatException on both sides. EquipmentJson does the
 * strict UTF-8 JSON conversion and applies the payload size cap. EquipmentKeys supplies the
 * action, container and slot names, the item-key rules, the ground-item type prefix and
 * SHA-256-derived ids. EquipmentCatalog builds its item table once at type initialization, and
 * response validation requires each hand's asset key to match the catalog's hand asset.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace forever.Networking.Equipment
{
    /// <summary>Shared equipment, slot, catalog and ground-item names.</summary>
    public static class EquipmentKeys
    {
        public const string Snapshot = "snapshot";
        public const string Open = "open";
        public const string Transfer = "transfer";
        public const string Equip = "equip";
        public const string Unequip = "unequip";
        public const string Appearance = "appearance";
        public const string Changed = "changed";
        public const string Close = "close";
        public const string Drop = "drop";
        public const string Pickup = "pickup";
        public const string Catalog = "catalog";
        public const string Grant = "grant";
        public const string Spawn = "spawn";
        /// <summary>
        /// A ground item type is this prefix followed by an item key; GroundItemType adds the
        /// prefix and GroundItemKeyOf strips it.
        /// </summary>
        public const string GroundItemTypePrefix = "ground_item:";
        public const int MaxCatalogItems = 512;
        public const int MaxGrantQuantity = 10000;
        public const float MaxDropDistance = 12f;
        public const string Backpack = "backpack";
        public const string Chest = "chest";
        public const string MainHand = "main_hand";
        public const string OffHand = "off_hand";
        /// <summary>
        /// Applied by EquipmentJson to the encoded UTF-8 bytes, both when encoding and when
        /// decoding.
        /// </summary>
        public const int MaxPayloadBytes = 64 * 1024;
        public const int MaxEntries = 256;
        /// <summary>
        /// Length limit for action, reason and item keys inside responses, which is looser than the
        /// 80-character rule in IsItemKey.
        /// </summary>
        public const int MaxKeyLength = 100;

        /// <summary>
        /// Only exact ordinal matches count; null or a value in a different case is not a slot.
        /// </summary>
        public static bool IsSlot(string value) { return value == MainHand || value == OffHand; }
        public static bool IsStorage(string value) { return value == Backpack || value == Chest; }
        public static bool IsItemKey(string value)
        {
            // An item key is 1 to 80 characters with no semicolon, equals sign, colon, space, tab,
            // line break or slash of either kind.
            return !string.IsNullOrEmpty(value) && value.Length <= 80 && value.IndexOfAny(new[] { ';', '=', ':', '\r', '\n', ' ', '\t', '/', '\\' }) < 0;
        }

        public static bool IsGroundItemType(string type) { return type != null && type.StartsWith(GroundItemTypePrefix, StringComparison.Ordinal); }
        /// <summary>
        /// The key is not validated here; "Wood" gives "ground_item:Wood".
        /// </summary>
        public static string GroundItemType(string itemKey) { return GroundItemTypePrefix + itemKey; }
        /// <summary>Deterministic v5-shaped identifier derived from the
        /// character, the request and a purpose string.</summary>
        public static Guid DerivedId(Guid characterId, Guid requestId, string purpose)
        {
            byte[] hash;
            // Equal character, request and purpose inputs always hash to the same bytes, so
            // repeated calls return the same id. Both ids are written in "D" form before UTF-8
            // encoding.
            byte[] source = Encoding.UTF8.GetBytes("forever.equipment:" + characterId.ToString("D") + ":" + requestId.ToString("D") + ":" + purpose);
            using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(source);
            byte[] guid = new byte[16];
            // Only the first 16 of the 32 hash bytes are used.
            Array.Copy(hash, guid, guid.Length);
            // Sets the high nibble of byte 7 to 5. In Guid's byte-array layout this is the high
            // byte of the third group, so the string form shows version 5.
            guid[7] = (byte)((guid[7] & 0x0F) | 0x50);
            // Forces the top two bits of byte 8 to binary 10, the RFC 4122 variant.
            guid[8] = (byte)((guid[8] & 0x3F) | 0x80);
            return new Guid(guid);
        }
        /// <summary>
        /// "ground_item:Wood" gives "Wood"; null or a type without the prefix gives an empty
        /// string.
        /// </summary>
        public static string GroundItemKeyOf(string type) { return IsGroundItemType(type) ? type.Substring(GroundItemTypePrefix.Length) : ""; }
    }

    /// <summary>Equipment action request, validated before encoding and after decoding.</summary>
    public sealed class EquipmentRequest
    {
        [JsonRequired, JsonProperty("id")] public Guid Id;
        [JsonRequired, JsonProperty("action")] public string Action = "";
        [JsonProperty("sourceContainer")] public string SourceContainer = "";
        [JsonProperty("targetContainer")] public string TargetContainer = "";
        [JsonProperty("slot")] public string Slot = "";
        [JsonProperty("chestId")] public Guid ChestId;
        [JsonProperty("entryNo")] public int EntryNo;
        [JsonProperty("quantity")] public int Quantity;
        [JsonProperty("itemKey")] public string ItemKey = "";
        [JsonProperty("target")] public float[] Target;

        /// <summary>Checks the fields each action needs. Returns an empty
        /// string when valid, otherwise the rejection reason.</summary>
        public string Validate()
        {
            // Any null string field or an empty id is rejected first, so the checks below can read
            // Length without null tests.
            if (Id == Guid.Empty || Action == null || SourceContainer == null || TargetContainer == null || Slot == null || ItemKey == null) return "invalid_request";
            // The || binds tighter than ?:, so drop and spawn need a valid Target and every other
            // action must leave Target null.
            if (Action == EquipmentKeys.Drop || Action == EquipmentKeys.Spawn ? !ValidTarget(Target) : Target != null) return "invalid_request";
            // Grant, spawn and drop must carry a well-formed ItemKey; every other action must send
            // an empty one.
            if (Action != EquipmentKeys.Grant && Action != EquipmentKeys.Spawn && Action != EquipmentKeys.Drop ? ItemKey.Length != 0 : !EquipmentKeys.IsItemKey(ItemKey)) return "invalid_request";
            switch (Action)
            {
                // Drop takes a positive quantity from a backpack entry and names no target
                // container or chest.
                case EquipmentKeys.Drop: return ChestId == Guid.Empty && SourceContainer == EquipmentKeys.Backpack && TargetContainer.Length == 0 && EntryNo >= 0 && Quantity > 0 && Slot.Length == 0 ? "" : "invalid_request";
                case EquipmentKeys.Pickup: return ChestId != Guid.Empty && SourceContainer.Length == 0 && TargetContainer == EquipmentKeys.Backpack && EntryNo == 0 && Quantity == 0 && Slot.Length == 0 ? "" : "invalid_request";
                case EquipmentKeys.Catalog: return ChestId == Guid.Empty && SourceContainer.Length == 0 && TargetContainer.Length == 0 && EntryNo == 0 && Quantity == 0 && Slot.Length == 0 ? "" : "invalid_request";
                // Quantity must be 1 to MaxGrantQuantity, so 10001 is rejected.
                case EquipmentKeys.Grant: case EquipmentKeys.Spawn: return ChestId == Guid.Empty && SourceContainer.Length == 0 && TargetContainer == EquipmentKeys.Backpack && EntryNo == 0 && Quantity > 0 && Quantity <= EquipmentKeys.MaxGrantQuantity && Slot.Length == 0 ? "" : "invalid_request";
                case EquipmentKeys.Snapshot: case EquipmentKeys.Close: return ChestId == Guid.Empty && SourceContainer.Length == 0 && TargetContainer.Length == 0 && EntryNo == 0 && Quantity == 0 && Slot.Length == 0 ? "" : "invalid_request";
                case EquipmentKeys.Open: return ChestId != Guid.Empty && SourceContainer.Length == 0 && TargetContainer.Length == 0 && EntryNo == 0 && Quantity == 0 && Slot.Length == 0 ? "" : "invalid_request";
                // Transfer needs a ChestId and moves between backpack and chest in either
                // direction, never within one container.
                case EquipmentKeys.Transfer: return ChestId != Guid.Empty && EquipmentKeys.IsStorage(SourceContainer) && EquipmentKeys.IsStorage(TargetContainer) && SourceContainer != TargetContainer && EntryNo >= 0 && Quantity > 0 && Slot.Length == 0 ? "" : "invalid_request";
                // Equip always moves exactly one item from the backpack into one of the two hand
                // slots.
                case EquipmentKeys.Equip: return ChestId == Guid.Empty && SourceContainer == EquipmentKeys.Backpack && TargetContainer.Length == 0 && EntryNo >= 0 && Quantity == 1 && EquipmentKeys.IsSlot(Slot) ? "" : "invalid_request";
                case EquipmentKeys.Unequip: return ChestId == Guid.Empty && SourceContainer.Length == 0 && TargetContainer == EquipmentKeys.Backpack && EntryNo == 0 && Quantity == 0 && EquipmentKeys.IsSlot(Slot) ? "" : "invalid_request";
                // Unknown actions, including an empty one, are rejected.
                default: return "invalid_request";
            }
        }
        private static bool ValidTarget(float[] target)
        {
            if (target == null || target.Length != 3) return false;
            foreach (float coordinate in target)
                if (float.IsNaN(coordinate) || float.IsInfinity(coordinate) || Math.Abs(coordinate) > 10000000f) return false;
            return true;
        }
        public byte[] Encode() { if (Validate().Length > 0) throw new FormatException("Invalid equipment request."); return EquipmentJson.Encode(this); }
        public static EquipmentRequest Decode(byte[] payload)
        {
            EquipmentRequest request = EquipmentJson.Decode<EquipmentRequest>(payload);
            // Validation runs again after parsing, so well-formed JSON with a wrong field
            // combination for its action still throws.
            if (request.Validate().Length > 0) throw new FormatException("Invalid equipment request.");
            return request;
        }
    }

    public sealed class EquipmentEntry
    {
        [JsonRequired, JsonProperty("entryNo")] public int EntryNo;
        [JsonRequired, JsonProperty("itemId")] public Guid ItemId;
        [JsonRequired, JsonProperty("quantity")] public int Quantity;
        [JsonRequired, JsonProperty("itemKey")] public string ItemKey = "";
    }

    public sealed class EquipmentContainer
    {
        [JsonRequired, JsonProperty("containerId")] public Guid ContainerId;
        [JsonRequired, JsonProperty("role")] public string Role = "";
        [JsonRequired, JsonProperty("entries")] public List<EquipmentEntry> Entries = new List<EquipmentEntry>();
    }

    public sealed class EquipmentHand
    {
        [JsonRequired, JsonProperty("itemId")] public Guid ItemId;
        [JsonRequired, JsonProperty("slot")] public string Slot = "";
        [JsonRequired, JsonProperty("itemKey")] public string ItemKey = "";
        [JsonRequired, JsonProperty("assetKey")] public string AssetKey = "";
    }

    public sealed class EquipmentCatalogItem
    {
        [JsonRequired, JsonProperty("itemKey")] public string ItemKey = "";
        [JsonRequired, JsonProperty("category")] public string Category = "";
    }

    public sealed class EquipmentResponse
    {
        [JsonRequired, JsonProperty("id")] public Guid Id;
        [JsonRequired, JsonProperty("success")] public bool Success;
        [JsonRequired, JsonProperty("action")] public string Action = "";
        [JsonRequired, JsonProperty("reason")] public string Reason = "";
        [JsonRequired, JsonProperty("characterId")] public Guid CharacterId;
        [JsonProperty("chestId")] public Guid ChestId;
        [JsonProperty("groundId")] public Guid GroundId;
        [JsonProperty("containers")] public List<EquipmentContainer> Containers = new List<EquipmentContainer>();
        [JsonProperty("hands")] public List<EquipmentHand> Hands = new List<EquipmentHand>();
        [JsonProperty("catalog")] public List<EquipmentCatalogItem> Catalog = new List<EquipmentCatalogItem>();
        /// <summary>
        /// Validate throws instead of returning a reason, so a broken response fails in Encode
        /// before sending and in Decode after parsing.
        /// </summary>
        public byte[] Encode() { Validate(); return EquipmentJson.Encode(this); }
        public static EquipmentResponse Decode(byte[] payload) { EquipmentResponse response = EquipmentJson.Decode<EquipmentResponse>(payload); response.Validate(); return response; }
        private void Validate()
        {
            // The catalog is checked first. Item keys must be unique by ordinal comparison, and
            // categories may be empty but at most 50 characters.
            if (Catalog == null || Catalog.Count > EquipmentKeys.MaxCatalogItems) throw new FormatException("Invalid equipment catalog.");
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (EquipmentCatalogItem item in Catalog) if (item == null || !EquipmentKeys.IsItemKey(item.ItemKey) || !keys.Add(item.ItemKey) || item.Category == null || item.Category.Length > 50) throw new FormatException("Invalid equipment catalog item.");
            // CharacterId may be empty only on failure, and Reason must be exactly "ok" when
            // Success is true and anything else when it is false.
            if (Id == Guid.Empty || (CharacterId == Guid.Empty && Success) || !Key(Action) || !Key(Reason) || (Success ? Reason != "ok" : Reason == "ok") || Containers == null || Hands == null || Containers.Count > 4 || Hands.Count > 2) throw new FormatException("Invalid equipment response.");
            HashSet<string> slots = new HashSet<string>();
            // Each hand needs a distinct slot, and its AssetKey must equal the catalog hand asset
            // for its item key. For "Axe" that is "designer_axe_hand"; an item key outside the
            // catalog requires an empty AssetKey.
            foreach (EquipmentHand hand in Hands) if (hand == null || !EquipmentKeys.IsSlot(hand.Slot) || !slots.Add(hand.Slot) || !Key(hand.ItemKey) || hand.ItemId == Guid.Empty || hand.AssetKey != EquipmentCatalog.HandAssetKeyOf(hand.ItemKey)) throw new FormatException("Invalid equipment hand.");
            HashSet<string> roles = new HashSet<string>();
            foreach (EquipmentContainer container in Containers)
            {
                // Roles must come from the two storage and two slot names and may not repeat, so
                // each role appears at most once.
                if (container == null || (!EquipmentKeys.IsStorage(container.Role) && !EquipmentKeys.IsSlot(container.Role)) || !roles.Add(container.Role) || container.ContainerId == Guid.Empty || container.Entries == null || container.Entries.Count > EquipmentKeys.MaxEntries) throw new FormatException("Invalid equipment container.");
                // Entry item keys are checked only by Key here, not by IsItemKey.
                foreach (EquipmentEntry entry in container.Entries) if (entry == null || entry.EntryNo < 0 || !Key(entry.ItemKey) || entry.ItemId == Guid.Empty || entry.Quantity <= 0) throw new FormatException("Invalid equipment entry.");
            }
        }
        private static bool Key(string value) { return !string.IsNullOrEmpty(value) && value.Length <= EquipmentKeys.MaxKeyLength; }
    }

    /// <summary>An equippable item, its model asset and the hands it may be
    /// held in.</summary>
    public sealed class EquippableItem
    {
        public EquippableItem(string itemKey, string assetKey, bool mainHand, bool offHand)
        {
            ItemKey = itemKey;
            AssetKey = assetKey;
            MainHand = mainHand;
            OffHand = offHand;
        }
        public string ItemKey { get; private set; }
        public string AssetKey { get; private set; }
        /// <summary>Held-model asset paired with <see cref="AssetKey"/>.</summary>
        public string HandAssetKey { get { return AssetKey + "_hand"; } }
        public bool MainHand { get; private set; }
        public bool OffHand { get; private set; }
        /// <summary>
        /// Main hand reads MainHand, off hand reads OffHand, and any other value gives false.
        /// </summary>
        public bool Allows(string slot) { return slot == EquipmentKeys.MainHand ? MainHand : slot == EquipmentKeys.OffHand && OffHand; }
    }

    /// <summary>Fixed catalog of equippable items.</summary>
    public static class EquipmentCatalog
    {
        public const string MedievalItemPrefix = "Medieval";
        public const string MedievalAssetPrefix = "designer_bek_";
        public const string PrimitiveStoneAxeKey = "PrimitiveStoneAxe";
        public const string PrimitiveStoneHammerKey = "PrimitiveStoneHammer";
        public const string ChestAssetKey = "designer_chest";
        /// <summary>
        /// Each name becomes a "Medieval"-prefixed item key with a lowercased "designer_bek_"
        /// asset, e.g. "Axe2_3" gives MedievalAxe2_3 with asset designer_bek_axe2_3.
        /// </summary>
        private static readonly string[] medievalSources = {
            "Axe","Axe2","Axe2_2","Axe2_3","Axe3","Axe3_2","Axe3_3","Axe4","Axe4_2","Axe4_3","Axe5","Axe5_2","Axe5_3","Axe_2","Axe_3",
            "Dagger","Dagger2","Dagger2_2","Dagger3","Dagger3_2","Dagger4","Dagger4_2","Dagger_2",
            "Hammer","Hammer2","Hammer2_2","Hammer2_3","Hammer3","Hammer3_2","Hammer3_3","Hammer4","Hammer4_2","Hammer4_3","Hammer5","Hammer5_2","Hammer5_3","Hammer_2","Hammer_3",
            "Mace","Mace2","Mace3","Shield","Shield2","Shield2_2","Shield3","Shield3_2","Shield4","Shield4_2","Shield_2","Sword","Sword2","Sword2_2","Sword3","Sword3_2","Sword4","Sword4_2","Sword5","Sword5_2","Sword_2" };
        /// <summary>
        /// Built once during type initialization. Dictionary.Add throws on a repeated key, so a
        /// clash between base and medieval keys would make the type fail to initialize.
        /// </summary>
        private static readonly Dictionary<string, EquippableItem> items = Build();
        private static Dictionary<string, EquippableItem> Build()
        {
            Dictionary<string, EquippableItem> result = new Dictionary<string, EquippableItem>(StringComparer.Ordinal);
            result.Add("Axe", new EquippableItem("Axe", "designer_axe", true, true));
            result.Add("Pickaxe", new EquippableItem("Pickaxe", "designer_pickaxe", true, true));
            result.Add("Torch", new EquippableItem("Torch", "designer_torch", true, true));
            // Shares the asset of "Axe", so both resolve to the hand asset designer_axe_hand.
            result.Add(PrimitiveStoneAxeKey, new EquippableItem(PrimitiveStoneAxeKey, "designer_axe", true, true));
            result.Add(PrimitiveStoneHammerKey, new EquippableItem(PrimitiveStoneHammerKey, "designer_bek_hammer", true, true));
            foreach (string source in medievalSources)
            {
                string key = MedievalItemPrefix + source;
                result.Add(key, new EquippableItem(key, MedievalAssetPrefix + source.ToLowerInvariant(), true, true));
            }
            return result;
        }
        public static IEnumerable<EquippableItem> All { get { return items.Values; } }
        public static bool TryGet(string itemKey, out EquippableItem item)
        { item = null; return itemKey != null && items.TryGetValue(itemKey, out item); }
        public static string HandAssetKeyOf(string itemKey)
        { EquippableItem item; return TryGet(itemKey, out item) ? item.HandAssetKey : ""; }
        public static bool IsChestAsset(string assetName)
        {
            if (string.IsNullOrEmpty(assetName)) return false;
            // "Assets\\Props\\designer_chest.PREFAB" reduces to "designer_chest" and matches. The
            // final comparison is case-sensitive, so "Designer_Chest" does not.
            string leaf = assetName.Replace('\\', '/');
            int slash = leaf.LastIndexOf('/');
            if (slash >= 0) leaf = leaf.Substring(slash + 1);
            // 7 is the length of ".prefab".
            if (leaf.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) leaf = leaf.Substring(0, leaf.Length - 7);
            return string.Equals(leaf, ChestAssetKey, StringComparison.Ordinal);
        }
    }

    internal static class EquipmentJson
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        { MissingMemberHandling = MissingMemberHandling.Error, NullValueHandling = NullValueHandling.Include, MaxDepth = 8, DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal };
        /// <summary>
        /// The size cap applies to the encoded bytes, so an oversized message throws instead of
        /// being returned.
        /// </summary>
        public static byte[] Encode(object value) { byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, Formatting.None, settings)); if (bytes.Length > EquipmentKeys.MaxPayloadBytes) throw new FormatException("Equipment payload too large."); return bytes; }
        public static T Decode<T>(byte[] payload) where T : class
        {
            if (payload == null || payload.Length == 0 || payload.Length > EquipmentKeys.MaxPayloadBytes) throw new FormatException("Invalid equipment payload size.");
            // The strict UTF8Encoding throws on invalid bytes. Its DecoderFallbackException is an
            // ArgumentException and is caught below. A literal JSON null parses to null and is
            // rejected as empty.
            try { T value = JsonConvert.DeserializeObject<T>(new UTF8Encoding(false, true).GetString(payload), settings); if (value == null) throw new FormatException("Empty equipment payload."); return value; }
            catch (JsonException ex) { throw new FormatException("Malformed equipment payload.", ex); }
            catch (ArgumentException ex) { throw new FormatException("Malformed equipment payload.", ex); }
        }
    }
}
