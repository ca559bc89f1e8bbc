/*
 * Validates and serializes three designer documents: placement presets, equipment hand-slot
 * visuals and item visuals. Each is a single-member JSON object {"presets":[...]}. Encode checks
 * the count, per-preset ranges and duplicate keys before writing. Decode reads the array with
 * unknown members refused and then runs the same Encode checks, so any decoded list would also
 * encode. The Copy methods clone arrays and tint lists so edits to a copy leave the original
 * intact, and Merge updates a list by key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport;

/// <summary>A named designer transform for one asset.</summary>
public sealed class PlacementPreset
{
    public string Asset { get; set; } = "";
    public string Name { get; set; } = "";
    public float Scale { get; set; } = 1f;
    public float Height { get; set; }
    public float Yaw { get; set; }
    public float Pitch { get; set; }
    public float Roll { get; set; }
    public bool Storage { get; set; }
    /// <summary>
    /// A shallow clone is enough because every member is a value or a string.
    /// </summary>
    public PlacementPreset Copy() => (PlacementPreset)MemberwiseClone();
}

/// <summary>Game document "designer_presets": {"presets":[...]}, at most 16384 characters.</summary>
public static class DesignerPlacement
{
    public const float MaxHeight = 10f;
    public const int MaxPresets = 200, MaxLength = 16384;

    public static bool ValidScale(float value) => value >= 0.1f && value <= 10f;
    public static bool ValidHeight(float value) => value >= -MaxHeight && value <= MaxHeight;
    public static bool ValidAngle(float value) => value >= -180f && value <= 180f;

    /// <summary>File name without extension and "designer_" prefix, underscores as spaces.</summary>
    public static string Label(string asset)
    {
        string name = Path.GetFileNameWithoutExtension(asset ?? "");
        // For example, "props/designer_oak_chair.prefab" gives "oak chair"; the prefix match
        // ignores case.
        if (name.StartsWith("designer_", StringComparison.OrdinalIgnoreCase)) name = name.Substring(9);
        return name.Replace('_', ' ');
    }

    /// <summary>The asset pack: "assets/thirdparty/designer/generated/x.prefab" gives "designer".</summary>
    public static string Category(string asset)
    {
        var parts = (asset ?? "").Split('/');
        // The path needs more than three segments and exact lower-case "assets" and "thirdparty"
        // segments; otherwise the result is empty.
        return parts.Length > 3 && parts[0] == "assets" && parts[1] == "thirdparty" ? parts[2] : "";
    }

    public static string Encode(IEnumerable<PlacementPreset> presets)
    {
        var list = presets.ToList();
        if (list.Count > MaxPresets) throw new FormatException("designer_too_many_presets");
        // Names must have no surrounding whitespace and at most 40 characters. NaN fails every
        // range check because comparisons with NaN are false.
        foreach (var p in list)
            if (string.IsNullOrWhiteSpace(p.Asset) || p.Asset.Length > 256 || string.IsNullOrWhiteSpace(p.Name) || p.Name.Length > 40 || p.Name != p.Name.Trim()
                || !ValidScale(p.Scale) || !ValidHeight(p.Height) || !ValidAngle(p.Yaw) || !ValidAngle(p.Pitch) || !ValidAngle(p.Roll))
                throw new FormatException("designer_invalid_preset");
        // Duplicates are keyed by asset, compared case-sensitively, and by name ignoring case.
        // "Low" and "low" on one asset therefore clash.
        if (list.GroupBy(p => (p.Asset, p.Name.ToLowerInvariant())).Any(g => g.Count() > 1)) throw new FormatException("designer_duplicate_preset");
        var text = PresetJson.Write(list);
        // The size limit counts characters of the compact JSON and is checked only after all other
        // checks pass.
        if (text.Length > MaxLength) throw new FormatException("designer_presets_too_large");
        return text;
    }

    public static List<PlacementPreset> Decode(string content)
    {
        var presets = PresetJson.Read<PlacementPreset>(content);
        // The Encode result is discarded; the call only runs the validation.
        Encode(presets);
        return presets;
    }
}

public sealed class EquipmentMaterialTint
{
    public string Path { get; set; } = "";
    public int Material { get; set; }
    /// <summary>RGBA, four values from 0 to 1.</summary>
    public float[] Color { get; set; }
    public EquipmentMaterialTint Copy() => new() { Path = Path, Material = Material, Color = (float[])Color?.Clone() };
}

/// <summary>How an item sits in one hand slot of one body.</summary>
public sealed class EquipmentVisualPreset
{
    public string Body { get; set; } = "";
    public string Item { get; set; } = "";
    public string Slot { get; set; } = "";
    /// <summary>
    /// A preset without explicit vectors sits at the slot origin with no rotation and unit scale.
    /// </summary>
    public float[] Position { get; set; } = { 0f, 0f, 0f };
    public float[] Rotation { get; set; } = { 0f, 0f, 0f };
    public float[] Scale { get; set; } = { 1f, 1f, 1f };
    public float[] Tint { get; set; }
    public List<EquipmentMaterialTint> Materials { get; set; } = new();
    public bool TorchPose { get; set; }

    public EquipmentVisualPreset Copy() => new()
    {
        Body = Body, Item = Item, Slot = Slot, Position = (float[])Position?.Clone(), Rotation = (float[])Rotation?.Clone(),
        Scale = (float[])Scale?.Clone(), Tint = (float[])Tint?.Clone(), Materials = Materials?.Select(m => m.Copy()).ToList(), TorchPose = TorchPose
    };
}

/// <summary>Game document "equipment_visual_presets", one preset per body, item and slot.</summary>
public static class EquipmentVisualPresets
{
    public const int MaxPresets = 256;
    const string Invalid = "equipment_visual_invalid_document";

    /// <summary>
    /// This key drives both duplicate detection and Merge. For example, body b, item torch and slot
    /// off_hand give "b|torch|off_hand".
    /// </summary>
    public static string Key(EquipmentVisualPreset preset) => preset.Body + "|" + preset.Item + "|" + preset.Slot;

    public static void Validate(EquipmentVisualPreset p)
    {
        // Position, rotation and scale must each have exactly three values: position within ±2,
        // rotation within ±360, scale from 0.01 to 10. The slot must be main_hand or off_hand.
        if (p == null || !CharacterBodyAssets.IsValidKey(p.Body) || string.IsNullOrWhiteSpace(p.Item) || p.Item.Length > 64
            || p.Slot is not ("main_hand" or "off_hand") || !PresetJson.Vector(p.Position, 3, -2f, 2f)
            || !PresetJson.Vector(p.Rotation, 3, -360f, 360f) || !PresetJson.Vector(p.Scale, 3, 0.01f, 10f)
            || !PresetJson.Tints(p.Tint, p.Materials))
            throw new FormatException(Invalid);
    }

    public static string Encode(IEnumerable<EquipmentVisualPreset> presets)
    {
        var list = presets.ToList();
        if (list.Count > MaxPresets) throw new FormatException(Invalid);
        list.ForEach(Validate);
        if (list.GroupBy(Key).Any(g => g.Count() > 1)) throw new FormatException(Invalid);
        return PresetJson.Write(list);
    }

    public static List<EquipmentVisualPreset> Decode(string content)
    {
        var presets = PresetJson.Read<EquipmentVisualPreset>(content);
        // Validation only; the encoded text is dropped.
        Encode(presets);
        return presets;
    }

    public static string Hash(string content) => SettingsSync.Hash(content, SettingsSync.MaxContentLength);

    /// <summary>The current presets with each updated key replaced in place and new keys appended.</summary>
    public static List<EquipmentVisualPreset> Merge(List<EquipmentVisualPreset> current, List<EquipmentVisualPreset> update)
        => PresetJson.Merge(current, update, Key);
}

/// <summary>Scale and tint of an item's world and hand models.</summary>
public sealed class ItemVisualPreset
{
    public string Item { get; set; } = "";
    public float Scale { get; set; } = 1f;
    public float[] Tint { get; set; }
    public List<EquipmentMaterialTint> Materials { get; set; } = new();

    /// <summary>The material's own tint, else the item tint.</summary>
    public float[] ColorOf(string path, int material)
        => Materials?.FirstOrDefault(t => t.Path == path && t.Material == material)?.Color ?? Tint;

    public ItemVisualPreset Copy() => new() { Item = Item, Scale = Scale, Tint = (float[])Tint?.Clone(), Materials = Materials?.Select(m => m.Copy()).ToList() };
}

/// <summary>Game document "item_visual_presets", one preset per item.</summary>
public static class ItemVisualPresets
{
    public const int MaxPresets = 512;
    const string Invalid = "item_visual_invalid_document";
    /// <summary>
    /// Precomputed text for an empty list: {"presets":[]}.
    /// </summary>
    public static readonly string Empty = PresetJson.Write(new List<ItemVisualPreset>());

    public static string Encode(IEnumerable<ItemVisualPreset> presets)
    {
        var list = presets.ToList();
        // Duplicates are grouped before the null check, so two null entries already count as
        // duplicates. The negated range test makes a NaN scale fail.
        if (list.Count > MaxPresets || list.GroupBy(p => p?.Item).Any(g => g.Count() > 1)) throw new FormatException(Invalid);
        foreach (var p in list)
            if (p == null || string.IsNullOrWhiteSpace(p.Item) || p.Item.Length > 64 || !(p.Scale >= 0.1f && p.Scale <= 10f) || !PresetJson.Tints(p.Tint, p.Materials))
                throw new FormatException(Invalid);
        return PresetJson.Write(list);
    }

    public static List<ItemVisualPreset> Decode(string content)
    {
        var presets = PresetJson.Read<ItemVisualPreset>(content);
        Encode(presets);
        return presets;
    }

    public static string Hash(string content) => SettingsSync.Hash(content, SettingsSync.MaxContentLength);

    public static List<ItemVisualPreset> Merge(List<ItemVisualPreset> current, List<ItemVisualPreset> update) => PresetJson.Merge(current, update, p => p.Item);
}

static class PresetJson
{
    /// <summary>
    /// Unknown members inside a preset are errors.
    /// </summary>
    static readonly JsonSerializer Strict = JsonSerializer.Create(new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error });

    /// <summary>
    /// The output is compact JSON with the list wrapped in the single presets member.
    /// </summary>
    internal static string Write<T>(List<T> presets) => new JObject { ["presets"] = JArray.FromObject(presets) }.ToString(Formatting.None);

    internal static List<T> Read<T>(string content)
    {
        var root = SettingsSync.ParseObject(content);
        // The root must have exactly one member, and it must be an array named presets.
        if (root.Count != 1 || root["presets"] is not JArray presets) throw new FormatException("A presets document is required.");
        return presets.ToObject<List<T>>(Strict);
    }

    internal static bool Vector(float[] values, int length, float min, float max) => values != null && values.Length == length && values.All(v => v >= min && v <= max);

    /// <summary>
    /// The item tint is optional. The materials list is required but may be empty, with at most 32
    /// entries. Each entry needs a non-null path of up to 256 characters, an index from 0 to 63,
    /// and an optional RGBA color within 0 to 1.
    /// </summary>
    internal static bool Tints(float[] tint, List<EquipmentMaterialTint> materials)
        => (tint == null || Vector(tint, 4, 0f, 1f)) && materials != null && materials.Count <= 32
           && materials.All(m => m != null && m.Path != null && m.Path.Length <= 256 && m.Material is >= 0 and < 64 && (m.Color == null || Vector(m.Color, 4, 0f, 1f)));

    internal static List<T> Merge<T>(List<T> current, List<T> update, Func<T, string> key)
    {
        // Works on a copy of current, so the caller's list is unchanged. A key appended by one
        // update is found and replaced by a later update with the same key, so the last one wins.
        var merged = current.ToList();
        foreach (var preset in update)
        {
            int index = merged.FindIndex(p => key(p) == key(preset));
            if (index >= 0) merged[index] = preset; else merged.Add(preset);
        }
        return merged;
    }
}
