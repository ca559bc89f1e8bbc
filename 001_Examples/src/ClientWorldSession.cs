using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The lifetime of one world session (Loading and Play): roots created after Begin belong to
/// the session; Teardown destroys them and resets the session caches, and the next Update
/// unloads the session's asset bundles once the destroyed objects are gone.
/// </summary>
public static class ClientWorldSession
{
    private static readonly HashSet<GameObject> before = new HashSet<GameObject>();
    private static bool unloadPending;

    public static bool Active { get; private set; }
    public static int TeardownCount { get; private set; }
    public static int LastTeardownFrame { get; private set; } = -1;
    public static int LastDestroyedRoots { get; private set; }
    public static bool AssetsUnloaded { get; private set; } = true;

    private static IEnumerable<GameObject> Roots()
        => Object.FindObjectsOfType<GameObject>(true).Where(o => o != null && o.transform.parent == null);

    public static void Begin()
    {
        before.Clear();
        foreach (var root in Roots()) before.Add(root);
        Active = true;
        AssetsUnloaded = false;
        unloadPending = false;
    }

    public static void Teardown()
    {
        if (!Active) return;
        Active = false;
        int destroyed = 0;
        foreach (var root in Roots().ToArray())
            if (!before.Contains(root)) { Object.Destroy(root); destroyed++; }
        before.Clear();
        UnityQueuedObjectSpawner.ResetSession();
        NetEntityUpdateHandler.ResetSession();
        GoapClientView.ResetSession();
        MapManager.ResetSession();
        SimpleChatHandler.ResetSession();
        CraftingPanel.ResetSession();
        PlayerCraftPanel.ResetSession();
        DesignerBuildPanel.ResetSession();
        EquipmentFittingPanel.ResetSession();
        EquipmentPanel.ResetSession();
        ItemVisualRuntime.ResetSession();
        LastDestroyedRoots = destroyed;
        LastTeardownFrame = Time.frameCount;
        TeardownCount++;
        unloadPending = true;
    }

    public static void Update()
    {
        // Destroy takes effect at the end of the teardown frame; bundles are unloaded after it.
        if (!unloadPending || Time.frameCount <= LastTeardownFrame) return;
        unloadPending = false;
        AssetCache.UnloadAllBundles(true);
        AssetsUnloaded = true;
    }

    /// <summary>Names of session objects still alive after a teardown; "" when none.</summary>
    public static string Leftovers()
    {
        var names = new List<string>();
        if (Object.FindObjectOfType<InputClient>() != null) names.Add("InputClient");
        if (!NetEntityUpdateHandler.IsSessionClear) names.Add("entities");
        if (!UnityQueuedObjectSpawner.IsSessionClear) names.Add("spawner");
        if (AssetCache.Memory.Count > 0) names.Add("assets=" + AssetCache.Memory.Count);
        return string.Join(",", names);
    }
}
