/*
 * Holds a world entity's server id, type and asset key, derives a ground-item key and storage flag
 * from them, and asks the client to destroy the entity by id.
 */
using forever.Networking.Equipment;
using System;
using UnityEngine;

/// <summary>
/// The server-authoritative world entity identity required by client actions.
/// </summary>
public class WorldEntityComponent : MonoBehaviour
{
    private Guid _id;

    public Guid Id
    {
        get { return _id; }
        set { _id = value; }
    }

    public string EntityType { get; set; } = "";
    public string AssetKey { get; set; }
    public string GroundItemKey => EquipmentKeys.GroundItemKeyOf(EntityType);
    public bool DeclaredStorage;
    /// <summary>
    /// Storage when declared, or when the asset key is a chest asset.
    /// </summary>
    public bool IsStorage => DeclaredStorage || EquipmentCatalog.IsChestAsset(AssetKey);

    public void Delete()
    {
        GameClient.RequestDestroyWorldEntity(_id.ToString());
    }
}
