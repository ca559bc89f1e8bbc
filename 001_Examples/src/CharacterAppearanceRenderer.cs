using System;
using System.Collections.Generic;
using UnityEngine;
using forever.RuntimeSupport;
using Newtonsoft.Json;

/// <summary>
/// Applies presentation from authoritative appearance JSON: shows the selected
/// body parts, hides the other known parts and applies the resolved tints.
/// When no usable appearance is available nothing is changed and false is
/// returned.
/// </summary>
public static class CharacterAppearanceRenderer
{
    /// <summary>Applies an authoritative appearance to the given model. Without
    /// appearance JSON, a resident id supplies its derived default when that
    /// default matches the body asset.</summary>
    public static bool Apply(GameObject model, string appearanceJson, string bodyAsset = null,
                             string residentId = null)
    {
        if (model == null) return false;
        CharacterAppearance appearance = Parse(appearanceJson);
        // The derived default is used only when no appearance could be parsed, and only if its
        // Body equals bodyAsset exactly.
        if (appearance == null && residentId != null)
        {
            CharacterAppearance derived = CharacterAppearanceParts.ResidentAppearance(residentId);
            if (derived.Body == bodyAsset) appearance = derived;
        }
        // When bodyAsset is null, any body is accepted. Otherwise an appearance for a different
        // body is rejected.
        if (appearance == null || (bodyAsset != null && appearance.Body != bodyAsset)) return false;
        if (!CharacterAppearanceParts.TryResolve(appearance, out string[] active, out AppearanceColor[] tints))
            return false;

        ModularBody body = CharacterAppearanceParts.Find(appearance.Body);
        HashSet<string> known = new HashSet<string>(body.AllParts());
        HashSet<string> selected = new HashSet<string>(active);
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        // Only renderers named as parts of this body are touched; selected
        // parts are shown and every tint is set through a property block.
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            // Renderers are matched by GameObject name. Renderers that are not parts of this body,
            // such as held items, are left untouched.
            if (!known.Contains(renderer.gameObject.name)) continue;
            renderer.enabled = selected.Contains(renderer.gameObject.name);
            // With no tints, only visibility changes and existing property blocks are not touched.
            if (tints.Length == 0) continue;
            // The shared block is refilled from each renderer, so overrides the renderer already
            // had are kept. Alpha is always written as 1.
            renderer.GetPropertyBlock(block);
            foreach (AppearanceColor tint in tints)
                block.SetColor(tint.Property,
                    new Color(tint.R, tint.G, tint.B, 1f));
            renderer.SetPropertyBlock(block);
        }
        return true;
    }

    /// <summary>Returns null for empty or malformed JSON.</summary>
    private static CharacterAppearance Parse(string json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            return JsonConvert.DeserializeObject<CharacterAppearance>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
