using System;

namespace forever.RuntimeSupport;

/// <summary>
/// The asset bundles the login screen's character preview needs: those built from the body
/// prefab folder (CharacterBodyAssets, ".../curatedb6/generated/"), named "curatedb6" or "curatedb6_&lt;part&gt;".
/// </summary>
public static class CharacterPreviewBundles
{
    const string Prefix = "curatedb6";

    public static bool Contains(string bundle)
    {
        var name = (bundle ?? "").Trim().ToLowerInvariant();
        return name == Prefix || name.StartsWith(Prefix + "_", StringComparison.Ordinal);
    }
}
