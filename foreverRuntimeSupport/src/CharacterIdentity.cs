using System;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport;

/// <summary>One character of an account's roster.</summary>
public sealed class CharacterSummary
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public bool LegacyDefault { get; set; }
    public int AppearanceVersion { get; set; } = 1;
    public CharacterAppearance Appearance { get; set; } = new();
}

/// <summary>Appearance version 1; the JSON field names are the property names. A new instance is the catalog default.</summary>
public sealed class CharacterAppearance
{
    public string Body { get; set; } = CharacterBodyAssets.DefaultKey;
    public string Hair { get; set; } = "short";
    public string Beard { get; set; } = "none";
    public string SkinColor { get; set; } = "light";
    public string HairColor { get; set; } = "brown";
    public string EyeColor { get; set; } = "brown";
    public string Clothing { get; set; } = "peasant";
    public string Armor { get; set; } = "none";
}

/// <summary>The values one appearance field may take; an empty Bodies list applies to every body.</summary>
public sealed class CharacterAppearanceOption
{
    public string Field { get; set; } = "";
    public string[] Values { get; set; } = Array.Empty<string>();
    public string[] Bodies { get; set; } = Array.Empty<string>();
}

public static class CharacterAppearanceCatalog
{
    static readonly string[] Bodies = { CharacterBodyAssets.DefaultKey };
    static readonly CharacterAppearanceOption[] All =
    {
        new() { Field = "Body", Values = Bodies },
        new() { Field = "Hair", Values = new[] { "short", "long", "bald" } },
        new() { Field = "Beard", Values = new[] { "none", "short", "full" } },
        new() { Field = "SkinColor", Values = new[] { "light", "medium", "dark" } },
        new() { Field = "HairColor", Values = new[] { "brown", "black", "blond", "red", "grey" } },
        new() { Field = "EyeColor", Values = new[] { "brown", "blue", "green" } },
        new() { Field = "Clothing", Values = new[] { "peasant" } },
        new() { Field = "Armor", Values = new[] { "none" } },
    };

    /// <summary>The options that apply to the given body.</summary>
    public static CharacterAppearanceOption[] Options(string body)
        => All.Where(o => o.Bodies.Length == 0 || Array.IndexOf(o.Bodies, body) >= 0).ToArray();

    /// <summary>Every option that applies to the body holds one of its values.</summary>
    public static bool IsValid(CharacterAppearance appearance)
    {
        if (appearance == null || Array.IndexOf(Bodies, appearance.Body) < 0) return false;
        var values = JObject.FromObject(appearance);
        return Options(appearance.Body).All(o => Array.IndexOf(o.Values, values.Value<string>(o.Field)) >= 0);
    }
}

public static class AccountNames
{
    /// <summary>3 to 24 ASCII letters, digits, '_' or '-', the same rule as permission assignments.</summary>
    public static bool IsValid(string name)
        => name is { Length: >= 3 and <= 24 } && name.All(c => c < 128 && (char.IsLetterOrDigit(c) || c == '_' || c == '-'));
}

public static class CharacterBodyAssets
{
    public const string DefaultKey = "polytope_peasant_male";
    const string Folder = "assets/thirdparty/curatedb6/generated/";

    /// <summary>1 to 64 lowercase ASCII letters, digits or '_', starting with a letter.</summary>
    public static bool IsValidKey(string key)
        => key is { Length: >= 1 and <= 64 } && key[0] is >= 'a' and <= 'z'
           && key.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');

    public static string KeyOrDefault(string key) => IsValidKey(key) ? key : DefaultKey;

    /// <summary>Asset path of the body prefab; an invalid key gives the default body's path.</summary>
    public static string AssetPath(string key) => Folder + KeyOrDefault(key) + ".prefab";

    /// <summary>Bodies outside the modular humanoid set keep their own materials and clips.</summary>
    public static bool IsSourceLocalBody(string key) => IsValidKey(key) && !key.StartsWith("polytope_", StringComparison.Ordinal);
}

public static class IdentityKey
{
    /// <summary>Device key id: the first 16 bytes of the key's SHA-256, as 32 lowercase hex characters.</summary>
    public static string KeyIdOf(byte[] publicKey) => Convert.ToHexStringLower(SHA256.HashData(publicKey), 0, 16);
}
