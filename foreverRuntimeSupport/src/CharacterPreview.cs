using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport;

/// <summary>Bodies and idle clips the character previews offer.</summary>
public static class CharacterPreviewCatalog
{
    /// <summary>The appearance catalog's bodies and the animation mannequin.</summary>
    static readonly string[] Bodies = CharacterAppearanceCatalog.Options("").First(o => o.Field == "Body").Values
        .Append("ual_mannequin").Distinct().OrderBy(k => k, StringComparer.Ordinal).ToArray();

    /// <summary>The known bodies whose prefab path the caller reports as loaded.</summary>
    public static string[] AvailableBodies(Func<string, bool> loaded) =>
        Bodies.Where(key => loaded(CharacterBodyAssets.AssetPath(key))).ToArray();

    /// <summary>Case-insensitive substring match; an empty filter keeps every key.</summary>
    public static string[] Filter(string[] keys, string filter) =>
        string.IsNullOrWhiteSpace(filter) ? keys : keys.Where(k => k.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>"Idle_Loop" when present, else the first name holding "idle" in ordinal order, else null.</summary>
    public static string IdleClip(IEnumerable<string> names)
    {
        var list = names.ToList();
        return list.Contains("Idle_Loop") ? "Idle_Loop"
            : list.Where(n => n.Contains("idle", StringComparison.OrdinalIgnoreCase)).OrderBy(n => n, StringComparer.Ordinal).FirstOrDefault();
    }
}

/// <summary>Camera framing of the body preview: zoom 0 is near, 1 is the full body.</summary>
public static class CharacterPreviewFraming
{
    public const float NearFieldOfView = 10f, FarFieldOfView = 30f;

    /// <summary>In front of the camera and within the middle half of the viewport.</summary>
    public static bool IsCentralViewport(float x, float y, float z) => z > 0 && x >= 0.25f && x <= 0.75f && y >= 0.25f && y <= 0.75f;

    public static float ClampZoom(float zoom) => float.IsNaN(zoom) ? 1f : Math.Clamp(zoom, 0f, 1f);

    public static float FieldOfView(float zoom) => NearFieldOfView + (FarFieldOfView - NearFieldOfView) * ClampZoom(zoom);

    /// <summary>Scrolling down (positive delta) zooms out, 5 % per wheel step.</summary>
    public static float ScrollZoom(float zoom, float deltaY) => ClampZoom(zoom + deltaY * 0.05f);
}

public sealed class AnimationPreviewClip
{
    public string Name;
    public float Length;
    public bool Loop;
}

public readonly struct AnimationPreviewEntry
{
    public readonly string Library, Body, Group;
    readonly AnimationPreviewClip clip;

    public AnimationPreviewEntry(string library, string body, string group, AnimationPreviewClip clip)
    {
        Library = library; Body = body; Group = group ?? ""; this.clip = clip;
    }

    public string Clip => clip.Name;
    public float Length => clip.Length;
    public bool Loop => clip.Loop;
    public string Label => Group.Length == 0 ? clip.Name : Group + " / " + clip.Name;
}

/// <summary>
/// The animation catalogue: {"Libraries":[{"Key","Controller","Body","Group","Clips":[{"Name","Length","Loop"}]}]}.
/// </summary>
public sealed class AnimationPreviewCatalog
{
    public sealed class Library
    {
        public string Key, Controller, Body, Group;
        public AnimationPreviewClip[] Clips;
    }

    public Library[] Libraries { get; private set; }

    /// <summary>Throws FormatException for malformed JSON or a library without Key or Controller.</summary>
    public static AnimationPreviewCatalog Parse(string json)
    {
        Library[] libraries;
        try { libraries = JObject.Parse(json)["Libraries"]?.ToObject<Library[]>(); }
        catch (JsonException e) { throw new FormatException("animation catalog: " + e.Message, e); }
        if (libraries == null || libraries.Any(l => l == null || string.IsNullOrEmpty(l.Key) || string.IsNullOrEmpty(l.Controller)))
            throw new FormatException("animation catalog: library without key or controller");
        return new AnimationPreviewCatalog { Libraries = libraries };
    }

    public IReadOnlyList<AnimationPreviewEntry> Entries() =>
        Libraries.SelectMany(l => (l.Clips ?? Array.Empty<AnimationPreviewClip>()).Where(c => !string.IsNullOrEmpty(c?.Name))
            .Select(c => new AnimationPreviewEntry(l.Key, l.Body, l.Group, c))).ToArray();

    /// <summary>Case-insensitive match on the label; an empty filter keeps every entry.</summary>
    public static IReadOnlyList<AnimationPreviewEntry> Filter(IReadOnlyList<AnimationPreviewEntry> entries, string filter) =>
        string.IsNullOrWhiteSpace(filter) ? entries
            : entries.Where(e => e.Label.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>
    /// Moves the play time on by delta. A loop wraps; a one-shot holds its last frame and sets ended.
    /// </summary>
    public static float Advance(float time, float delta, float length, bool loop, ref bool ended)
    {
        if (!(length > 0)) return 0f;
        time += delta;
        if (loop) return time % length;
        if (time < length) return time;
        ended = true;
        return length;
    }

    /// <summary>Single-frame poses, shown as such in the list.</summary>
    public static bool IsKnownPose(string clip) => clip != null && clip.EndsWith("Pose", StringComparison.OrdinalIgnoreCase);

    /// <summary>Steps the selection and stops at either end; -1 for an empty list.</summary>
    public static int MoveSelection(int selected, int delta, int count) => count == 0 ? -1 : Math.Clamp(selected + delta, 0, count - 1);
}

public sealed class AppearanceColor
{
    public string Property;
    public float R, G, B;
}

/// <summary>A body made of named part renderers: "&lt;Field&gt;_&lt;value&gt;" for each shaped option value.</summary>
public sealed class ModularBody
{
    public string Key;
    internal CharacterAppearanceOption[] Options;

    public IEnumerable<string> AllParts() =>
        Options.Where(o => CharacterAppearanceParts.PartFields.Contains(o.Field))
            .SelectMany(o => o.Values.Where(CharacterAppearanceParts.HasShape).Select(v => o.Field + "_" + v));
}

/// <summary>Which part renderers an appearance shows and which colours it tints them with.</summary>
public static class CharacterAppearanceParts
{
    internal static readonly string[] PartFields = { "Hair", "Beard", "Clothing", "Armor" };
    static readonly Dictionary<string, float[]> Colors = new()
    {
        ["light"] = new[] { 0.96f, 0.80f, 0.69f }, ["medium"] = new[] { 0.78f, 0.57f, 0.42f }, ["dark"] = new[] { 0.45f, 0.30f, 0.20f },
        ["brown"] = new[] { 0.40f, 0.26f, 0.13f }, ["black"] = new[] { 0.08f, 0.07f, 0.07f }, ["blond"] = new[] { 0.90f, 0.78f, 0.45f },
        ["red"] = new[] { 0.62f, 0.22f, 0.10f }, ["grey"] = new[] { 0.60f, 0.60f, 0.60f }, ["blue"] = new[] { 0.25f, 0.45f, 0.80f },
        ["green"] = new[] { 0.30f, 0.55f, 0.30f },
    };

    internal static bool HasShape(string value) => value != "none" && value != "bald";

    /// <summary>The modular body with this key, or null when the body has no modular parts.</summary>
    public static ModularBody Find(string body) =>
        body == CharacterBodyAssets.DefaultKey ? new ModularBody { Key = body, Options = CharacterAppearanceCatalog.Options(body) } : null;

    /// <summary>A resident's stable default look: each option picked by a hash of the resident id.</summary>
    public static CharacterAppearance ResidentAppearance(string residentId)
    {
        uint hash = 2166136261;
        foreach (byte b in Encoding.UTF8.GetBytes(residentId ?? "")) hash = (hash ^ b) * 16777619;
        var values = JObject.FromObject(new CharacterAppearance());
        foreach (var option in CharacterAppearanceCatalog.Options(CharacterBodyAssets.DefaultKey))
        {
            if (option.Values.Length > 0) values[option.Field] = option.Values[hash % (uint)option.Values.Length];
            hash = hash * 16777619 + 0x9E3779B9;
        }
        return values.ToObject<CharacterAppearance>();
    }

    /// <summary>False for an invalid appearance or a body without modular parts.</summary>
    public static bool TryResolve(CharacterAppearance appearance, out string[] active, out AppearanceColor[] tints)
    {
        active = Array.Empty<string>(); tints = Array.Empty<AppearanceColor>();
        if (!CharacterAppearanceCatalog.IsValid(appearance) || Find(appearance.Body) == null) return false;
        var values = JObject.FromObject(appearance);
        active = PartFields.Select(f => (f, v: values.Value<string>(f))).Where(p => HasShape(p.v)).Select(p => p.f + "_" + p.v).ToArray();
        tints = new[] { "SkinColor", "HairColor", "EyeColor" }
            .Select(f => (f, c: Colors.TryGetValue(values.Value<string>(f), out var c) ? c : null)).Where(p => p.c != null)
            .Select(p => new AppearanceColor { Property = "_" + p.f, R = p.c[0], G = p.c[1], B = p.c[2] }).ToArray();
        return true;
    }
}
