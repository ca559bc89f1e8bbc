using forever.Networking.Equipment;

/// <summary>Asset-cache keys: bundle asset paths are lowercase full paths.</summary>
public static class UnityAssetPaths
{
    /// <summary>A bare asset name lives in the generated designer folder; a path is kept (with .prefab).</summary>
    public static string PrefabPath(string assetName)
    {
        var name = (assetName ?? "").Trim().Replace('\\', '/').ToLowerInvariant();
        if (name.IndexOf('/') < 0) return ItemModelCatalog.PrefabPathOf(name);
        return name.EndsWith(".prefab") ? name : name + ".prefab";
    }
}
