/*
 * Keeps the session's confirmed visual preset for each item key and paints it onto spawned objects
 * through per-slot MaterialPropertyBlocks, leaving shared materials untouched. Install hooks the
 * spawner so each newly spawned ground item gets its tint. SetConfirmed replaces the whole store,
 * bumps Revision, repaints objects already spawned and then raises Changed. Readers get Copy()
 * results or a cloned tint array, not the stored instances. MaterialPath and TintTargets both use
 * a sibling-index path, which is the key Apply passes to preset.ColorOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using forever.RuntimeSupport;
using UnityEngine;

public static class ItemVisualRuntime
{
    static bool installed;
    public static string Hash { get; private set; }
    public static int Count => confirmed.Count;
    public static int Revision { get; private set; }
    public static event Action Changed;
    public static void Install()
    {
        // Repeated Install calls return here, so the spawn handler is subscribed only once.
        if (installed) return; installed = true;
        UnityQueuedObjectSpawner.OnAfterObjectSpawned += (id, transform) => ApplyGround(transform);
    }
    public static void SetConfirmed(IReadOnlyList<ItemVisualPreset> presets, string hash)
    {
        // Presets sharing an Item overwrite each other, so the last one in the list wins. Revision
        // rises on every call, even when the hash is unchanged.
        confirmed.Clear(); foreach (var p in presets) confirmed[p.Item] = p.Copy(); Hash = hash; Revision++;
        // Objects spawned before confirmation would keep their old colours without this pass. It
        // runs before Notify, so Changed handlers already see repainted objects.
        if (UnityQueuedObjectSpawner.Objects != null) foreach (var transform in UnityQueuedObjectSpawner.Objects.Values) ApplyGround(transform);
        Notify();
    }
    public static void ResetSession()
    {
        confirmed.Clear();
        Hash = null;
        Revision++;
        Notify();
    }
    static void Notify()
    {
        // An exception from a handler is logged by type name only and does not reach SetConfirmed
        // or ResetSession. Handlers later in the invocation list are skipped for that raise.
        try { Changed?.Invoke(); } catch (Exception error) { Debug.LogError("[ItemVisualRuntime] Changed handler failed: " + error.GetType().Name); }
    }
    /// <summary>
    /// Returns null for a null or unknown key and for a preset without a tint. The clone lets
    /// callers edit the array without touching stored state.
    /// </summary>
    public static float[] TintOf(string itemKey) => itemKey != null && confirmed.TryGetValue(itemKey, out var p) && p.Tint != null ? (float[])p.Tint.Clone() : null;
    public static float ScaleOf(string itemKey) => itemKey != null && confirmed.TryGetValue(itemKey, out var p) ? p.Scale : 1f;
    public static bool TryGet(string itemKey, out ItemVisualPreset preset)
    {
        preset = null; if (itemKey == null || !confirmed.TryGetValue(itemKey, out var p)) return false; preset = p.Copy(); return true;
    }
    public static void ApplyTint(GameObject root, string itemKey, bool materialSlots)
    {
        if (root == null) return;
        // When no preset matches, preset stays null and Apply clears each slot's block, removing
        // any earlier tint rather than keeping it.
        confirmed.TryGetValue(itemKey ?? "", out var preset); Apply(root, preset, materialSlots);
    }
    static void ApplyGround(Transform transform)
    {
        if (transform == null) return; var we = transform.GetComponent<WorldEntityComponent>(); if (we == null) return;
        // An empty ground key marks a non-item, and one asset key is excluded outright.
        var key = we.GroundItemKey; if (key.Length == 0 || we.AssetKey == "designer_corvella_bag_01") return;
        ApplyTint(transform.gameObject, key, true);
    }
    public static void Apply(GameObject root, ItemVisualPreset preset, bool materialSlots)
    {
        if (root == null) return;
        var block = new MaterialPropertyBlock();
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is ParticleSystemRenderer) continue;
            var materials = renderer.sharedMaterials;
            var path = MaterialPath(root.transform, renderer.transform);
            for (var i = 0; i < materials.Length; i++)
            {
                var material = materials[i]; if (material == null || !Tintable(material)) continue;
                // With materialSlots set, each renderer path and slot gets its own colour.
                // Otherwise every slot gets the single preset Tint.
                var tint = preset == null ? null : materialSlots ? preset.ColorOf(path, i) : preset.Tint;
                // The block is cleared after fetching, so an untinted slot is reset to its
                // material colour instead of keeping a stale one.
                renderer.GetPropertyBlock(block, i); block.Clear();
                if (tint != null)
                {
                    // Tint holds red, green, blue and alpha in that order, so it needs at least
                    // four elements.
                    var color = new Color(tint[0], tint[1], tint[2], tint[3]);
                    if (material.HasProperty("_BaseColor")) block.SetColor("_BaseColor", color);
                    if (material.HasProperty("_Color")) block.SetColor("_Color", color);
                }
                renderer.SetPropertyBlock(block, i);
            }
        }
    }
    static bool Tintable(Material material) => material.HasProperty("_BaseColor") || material.HasProperty("_Color");
    public static string MaterialPath(Transform root, Transform child)
    {
        var segments = new Stack<int>();
        // The stack reverses the upward walk, so the path reads from the root down. A grandchild
        // at index 2 under the root's child 0 yields "0/2", and the root itself yields "".
        for (; child != null && child != root; child = child.parent) segments.Push(child.GetSiblingIndex());
        return string.Join("/", segments);
    }
    public static List<(string Label, string RendererPath, int Slot)> TintTargets(GameObject root)
    {
        var targets = new List<(string, string, int)>();
        if (root == null) return targets;
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is ParticleSystemRenderer) continue;
            var path = MaterialPath(root.transform, renderer.transform);
            var materials = renderer.sharedMaterials;
            // Targets are limited to the first 32 slots, paths of at most 48 characters and
            // segments of at most three characters. Labels read "renderer / material [slot]".
            for (var i = 0; i < materials.Length && i < 32; i++) if (materials[i] != null && Tintable(materials[i]) && path.Length <= 48 && path.Split('/').All(s => s.Length <= 3)) targets.Add((renderer.name + " / " + materials[i].name + " [" + i + "]", path, i));
        }
        return targets;
    }
    static readonly Dictionary<string, ItemVisualPreset> confirmed = new Dictionary<string, ItemVisualPreset>(StringComparer.Ordinal);
}
