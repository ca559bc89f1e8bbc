using ProtoBuf;

namespace forever.Networking.Types
{
    /// <summary>A spawn order or request: which asset, at which entity pose, with placement extras.</summary>
    [ProtoContract]
    public class SpawnObjectData
    {
        [ProtoMember(1)] public string WorldEntityId { get; set; }
        [ProtoMember(2)] public string WorldEntityType { get; set; }
        [ProtoMember(3)] public string AssetName { get; set; }
        [ProtoMember(4)] public NetEntityData NetEntityData { get; set; }
        /// <summary>0 (absent) keeps the prefab's scale.</summary>
        [ProtoMember(5)] public float Scale { get; set; }
        [ProtoMember(6)] public float PlacementHeight { get; set; }
        [ProtoMember(7)] public bool IsStorage { get; set; }
        [ProtoMember(8)] public bool ConsumeItem { get; set; }
    }

    /// <summary>Entity kind code carried in NetEntityData.Type.</summary>
    public enum EntityType
    {
        WorldEntity = 0,
        Player = 1,
        Npc = 2,
    }

    /// <summary>Same codes as EntityType; its name is the WorldEntityType string of a spawned entity.</summary>
    public enum NetEntityDataType : byte
    {
        WorldEntity = 0,
        Player = 1,
        Npc = 2,
    }
}
