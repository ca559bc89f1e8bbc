using System.Collections.Generic;

namespace forever.Networking.Equipment
{
    /// <summary>In-world model assets for items and resources.</summary>
    public static class ItemModelCatalog
    {
        public const string GroundBagAssetKey = "designer_anastasita_bag_01";

        /// <summary>
        /// Uses the default ordinal, case-sensitive comparer, so "wood" does not match "Wood".
        /// </summary>
        private static readonly Dictionary<string, string> resourceModels = new Dictionary<string, string>
        {
            { "Campfire", "designer_campfire" },
            { "Wood", "designer_aletheia_wood" },
            { "Stone", "designer_justcreate_sm_rocks_01" },
            { "Mushroom", "designer_nebula_mushroom" },
            { "Water", "designer_anastasita_bucket_of_water" },
            { "Branch", "designer_anastasita_firewood_01" },
            { "StoneBlade", "designer_nebula_rock_004" },
            { "PlantFiber", "designer_anastasita_haystack_01" }
        };
        /// <summary>Resource item keys mapped to their model asset keys.</summary>
        public static IReadOnlyDictionary<string, string> ResourceModels { get { return resourceModels; } }
        /// <summary>Raw resource key and cataloged item key to its model
        /// asset; empty when the name has no dedicated model.</summary>
        public static string ModelAssetKeyOf(string itemKey)
        {
            EquippableItem equippable;
            // Equippable items take precedence over the resource map when a key appears in both.
            if (EquipmentCatalog.TryGet(itemKey, out equippable)) return equippable.AssetKey;
            string model;
            // Guards null because Dictionary.TryGetValue throws on a null key.
            return itemKey != null && resourceModels.TryGetValue(itemKey, out model) ? model : "";
        }
        /// <summary>Model asset for an item lying on the ground; items without
        /// a dedicated model use the loot bag.</summary>
        public static string GroundAssetKeyOf(string itemKey)
        {
            string model = ModelAssetKeyOf(itemKey);
            // For example, "Wood" gives "designer_aletheia_wood", while an unmapped key gives the
            // loot bag.
            return model.Length > 0 ? model : GroundBagAssetKey;
        }
        /// <summary>Prefab path of a generated model asset.</summary>
        public static string PrefabPathOf(string assetKey) { return "assets/thirdparty/designer/generated/" + assetKey + ".prefab"; }
    }
}
