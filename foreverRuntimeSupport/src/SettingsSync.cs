/*
 * Carries per-account settings documents between client and authority. Documents travel as a
 * binary list of name, optional content and hash. Content is hashed with SHA-256 and brought to a
 * canonical JSON form, so equal settings give equal text and an equal hash. Every JSON input goes
 * through ParseObject, which demands a single object, keeps numbers as decimals and leaves
 * date-like strings untouched. The defaults bundle is parsed and validated per part, then merged
 * into a user's document and re-canonicalized; an acknowledgement document records which revision
 * and hash were seen. Per-document validators, graphics distance ranges, designer step rules with
 * angle wrapping and asset-list navigation, and allowed interaction defaults bound what may be
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport;

/// <summary>One settings document on the wire; Content is null when only the name or hash travels.</summary>
public sealed class SettingsDocumentData
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Encode's content flag keeps null apart from an empty string on the wire.
    /// </summary>
    public string Content { get; set; }
    public string Hash { get; set; } = "";
}

public enum SettingsReply { Manifest, Documents, Ack }

/// <summary>A client session as the settings authority sees it.</summary>
public interface ISettingsPeer
{
    string Account { get; }
    bool Authenticated { get; }
    int SessionId { get; }
    void Send(SettingsReply kind, byte[] payload);
}

public static class SettingsSync
{
    /// <summary>
    /// A decoded list may hold 64 documents, with names of 1 to 64 characters and content of up to
    /// 65536 characters. DefaultMaxLength, 8192, is only Hash's default cap.
    /// </summary>
    public const int MaxDocuments = 64, MaxNameLength = 64, MaxContentLength = 65536, DefaultMaxLength = 8192;
    /// <summary>
    /// Names match exactly and case-sensitively.
    /// </summary>
    static readonly string[] UserDocuments = { "graphics", "ui", "controls", "designer", "interactions" };
    /// <summary>
    /// Writes no byte-order mark and throws on invalid byte sequences instead of substituting
    /// characters.
    /// </summary>
    internal static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>SHA-256 of the UTF-8 content as 64 lowercase hex characters; longer content than maxLength is refused.</summary>
    public static string Hash(string content, int maxLength = DefaultMaxLength)
    {
        content ??= "";
        // The cap counts UTF-16 characters. Callers hashing larger documents must pass a higher
        // maxLength, such as MaxContentLength.
        if (content.Length > maxLength) throw new FormatException("settings_document_too_large");
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content)));
    }

    /// <summary>Count, then per document name, content flag, content and hash (BinaryWriter layout).</summary>
    public static byte[] Encode(IReadOnlyList<SettingsDocumentData> documents)
    {
        if (documents.Count > MaxDocuments) throw new InvalidDataException("Too many settings documents.");
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, StrictUtf8))
        {
            writer.Write(documents.Count);
            foreach (var document in documents)
            {
                writer.Write(document.Name ?? "");
                // Null content is written as a false flag followed by an empty string, so every
                // entry has the same field sequence.
                writer.Write(document.Content != null);
                writer.Write(document.Content ?? "");
                writer.Write(document.Hash ?? "");
            }
        }
        return stream.ToArray();
    }

    public static List<SettingsDocumentData> Decode(byte[] payload)
    {
        using var reader = new BinaryReader(new MemoryStream(payload), StrictUtf8);
        int count = reader.ReadInt32();
        // A negative or oversized count is refused before the list is allocated.
        if (count < 0 || count > MaxDocuments) throw new InvalidDataException("Invalid settings document count.");
        var documents = new List<SettingsDocumentData>(count);
        for (int i = 0; i < count; i++)
        {
            var document = new SettingsDocumentData { Name = reader.ReadString() };
            bool hasContent = reader.ReadBoolean();
            // The content string is read even when the flag is false, to keep the stream aligned;
            // the flag only decides whether it is kept.
            string content = reader.ReadString();
            document.Content = hasContent ? content : null;
            document.Hash = reader.ReadString();
            // Checked after reading, so content is limited even when discarded. An empty hash is
            // allowed.
            if (document.Name.Length == 0 || document.Name.Length > MaxNameLength || content.Length > MaxContentLength || document.Hash.Length > 128)
                throw new InvalidDataException("Invalid settings document.");
            documents.Add(document);
        }
        // Trailing bytes are refused, so only an exact encoding decodes.
        if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing settings bytes.");
        return documents;
    }

    /// <summary>The JSON object with properties sorted ordinally at every level, without whitespace.</summary>
    public static string Canonicalize(string json) => Sorted(ParseObject(json)).ToString(Formatting.None);

    internal static JObject ParseObject(string json)
    {
        // FloatParseHandling.Decimal keeps a number such as 0.10 as decimal rather than double, so
        // it is written back without binary rounding. DateParseHandling.None keeps date-like
        // strings as written. A null argument is read as an empty string.
        using var reader = new JsonTextReader(new StringReader(json ?? "")) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal };
        var token = JToken.ReadFrom(reader);
        // Any token after the first value counts as trailing content, so "{} {}" fails.
        if (reader.Read()) throw new FormatException("Trailing JSON content.");
        // A top-level array or scalar is refused.
        return token as JObject ?? throw new FormatException("A JSON object is required.");
    }

    /// <summary>
    /// Objects are rebuilt with their properties in ordinal name order at every depth; arrays keep
    /// their element order; scalars are cloned. For example, {"b":1,"a":{"d":2,"c":[3,1]}} becomes
    /// {"a":{"c":[3,1],"d":2},"b":1}.
    /// </summary>
    static JToken Sorted(JToken token) => token switch
    {
        JObject o => new JObject(o.Properties().OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => new JProperty(p.Name, Sorted(p.Value)))),
        JArray a => new JArray(a.Select(Sorted)),
        _ => token.DeepClone()
    };

    /// <summary>Per-account documents a client may read and write.</summary>
    public static bool IsUserDocument(string name) => Array.IndexOf(UserDocuments, name) >= 0;

    /// <summary>Per-account documents only the server writes (the defaults acknowledgement).</summary>
    public static bool IsServerOwnedUserDocument(string name) => name == "defaults_ack";
}

/// <summary>The published defaults bundle: a "graphics" and a "ui" part, each a user document.</summary>
public static class UserDefaults
{
    public static JObject Parse(string json)
    {
        var bundle = SettingsSync.ParseObject(json);
        foreach (var part in new[] { "graphics", "ui" })
            Validate(part, bundle[part] as JObject ?? throw new FormatException("Defaults part '" + part + "' missing."));
        return bundle;
    }

    public static bool IsAcknowledged(string ackContent, int revision, string hash)
    {
        if (string.IsNullOrEmpty(ackContent)) return false;
        // A parse failure counts as not acknowledged rather than an error.
        try
        {
            var ack = SettingsSync.ParseObject(ackContent);
            // Both fields must match. A missing revision gives null, which never equals the given
            // revision, and hashes are compared exactly.
            return ack.Value<int?>("revision") == revision && ack.Value<string>("hash") == hash;
        }
        catch (Exception e) when (e is JsonException or FormatException) { return false; }
    }

    /// <summary>A command built against other defaults than the current ones is refused.</summary>
    public static void RequireVersion(JObject request, int revision, string hash)
    {
        // A missing revision or hash reads as null and fails the comparison.
        if (request.Value<int?>("revision") != revision || request.Value<string>("hash") != hash)
            throw new InvalidOperationException("defaults_changed_reload");
    }

    /// <summary>The current document with every value of the defaults part written over it.</summary>
    public static string Apply(string currentContent, JObject bundlePart)
    {
        // Empty current content starts from an empty object.
        var current = string.IsNullOrEmpty(currentContent) ? new JObject() : SettingsSync.ParseObject(currentContent);
        // Only the keys of the part are overwritten. For example, current {"a":1,"b":2} with part
        // {"b":5,"c":6} gives {"a":1,"b":5,"c":6}.
        foreach (var property in bundlePart.Properties()) current[property.Name] = property.Value.DeepClone();
        // The merge is canonicalized, so the same merge always yields the same text and hash.
        return SettingsSync.Canonicalize(current.ToString(Formatting.None));
    }

    /// <summary>Flat documents of at most 128 short scalar values; graphics distances must lie in their range.</summary>
    public static void Validate(string name, JObject document)
    {
        // At most 128 properties per document.
        if (document.Count > 128) throw new FormatException("Too many settings.");
        foreach (var property in document.Properties())
        {
            // Names must be 1 to 64 characters. Values must be a string, integer, float or
            // boolean, which rules out null, objects and arrays. Each value's invariant text must
            // be at most 256 characters.
            if (property.Name.Length == 0 || property.Name.Length > 64 || property.Value is not JValue value
                || value.Type is not (JTokenType.String or JTokenType.Integer or JTokenType.Float or JTokenType.Boolean)
                || Convert.ToString(value.Value, CultureInfo.InvariantCulture).Length > 256)
                throw new FormatException("Invalid setting '" + property.Name + "'.");
            // Only in graphics documents, each distance key must parse as a float within its
            // range. For example, objectDistance 6000 fails above 5000, a boolean fails to parse,
            // and "NaN" parses but fails both comparisons.
            if (name == "graphics" && GraphicsDistances.IsDistance(property.Name)
                && (!float.TryParse(Convert.ToString(value.Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var distance)
                    || !(distance >= GraphicsDistances.Min(property.Name) && distance <= GraphicsDistances.Max(property.Name))))
                throw new FormatException("Invalid distance '" + property.Name + "'.");
        }
    }
}

public static class GraphicsDistances
{
    /// <summary>
    /// Min, max and default per distance key. The defaults are the base that LayerRanges scales
    /// from.
    /// </summary>
    static readonly Dictionary<string, (float Min, float Max, float Default)> Ranges = new()
    {
        ["objectDistance"] = (100f, 5000f, 380f),
        ["grassDistance"] = (20f, 500f, 55f),
    };
    /// <summary>Default vegetation ranges per layer (trees, bushes, rocks, details, grass).</summary>
    static readonly float[] Layers = { 380f, 150f, 180f, 60f, 55f };

    /// <summary>
    /// Min and Max throw KeyNotFoundException for any other key; Validate calls them only after
    /// this check.
    /// </summary>
    internal static bool IsDistance(string key) => Ranges.ContainsKey(key);
    public static float Min(string key) => Ranges[key].Min;
    public static float Max(string key) => Ranges[key].Max;

    /// <summary>The distance stored in a graphics document, clamped to its range; the default when absent or unreadable.</summary>
    public static float ResolveFromDocument(string key, string json)
    {
        // An unknown key throws here, outside the try, instead of falling back to a default.
        var range = Ranges[key];
        try
        {
            var token = SettingsSync.ParseObject(json)[key];
            // Null values, non-numeric text, booleans and infinities fall through to the default.
            // Readable values are clamped: objectDistance 9000 gives 5000, and 10 gives 100.
            if (token is JValue { Value: not null } value && float.TryParse(Convert.ToString(value.Value, CultureInfo.InvariantCulture),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var distance) && float.IsFinite(distance))
                return Math.Clamp(distance, range.Min, range.Max);
        }
        catch (Exception e) when (e is JsonException or FormatException) { }
        // Also reached when the document does not parse or lacks the key.
        return range.Default;
    }

    /// <summary>Trees, bushes and rocks scale with the object distance, details and grass with the grass distance.</summary>
    public static void LayerRanges(float objectDistance, float grassDistance, float[] ranges)
    {
        // Writes only as many entries as both arrays hold; any further entries in ranges stay
        // unchanged. Example: objectDistance 760, twice its default of 380, gives trees 760,
        // bushes 300 and rocks 360. grassDistance 110, twice 55, gives details 120 and grass 110.
        for (int i = 0; i < ranges.Length && i < Layers.Length; i++)
            ranges[i] = Layers[i] * (i < 3 ? objectDistance / Ranges["objectDistance"].Default : grassDistance / Ranges["grassDistance"].Default);
    }
}

/// <summary>Designer panel rules: step settings, angle wrap, height offset and the asset list.</summary>
public static class DesignerWorkflow
{
    public static bool TryStep(string key, string text, out float step)
    {
        step = 0f;
        // Only yawStep (up to 180) and heightStep (up to DesignerPlacement.MaxHeight) are valid;
        // any other key gets 0 and fails.
        float max = key == "yawStep" ? 180f : key == "heightStep" ? DesignerPlacement.MaxHeight : 0f;
        // A step must be above zero. When the text parses but is out of range, step still holds
        // the parsed value even though the result is false.
        return max > 0f && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out step) && step > 0f && step <= max;
    }

    /// <summary>Wraps into [-180, 180): 179 + 90 gives -91.</summary>
    public static float Rotate(float angle, float delta)
    {
        // C# % keeps the sign of the dividend, so -200 % 360 is -200. That is below -180, so 360
        // is added to give 160. Exactly -180 is kept as it is.
        float result = (angle + delta) % 360f;
        if (result >= 180f) result -= 360f;
        else if (result < -180f) result += 360f;
        return result;
    }

    /// <summary>
    /// Clamped to the symmetric range ±DesignerPlacement.MaxHeight.
    /// </summary>
    public static float OffsetHeight(float height, float delta) => Math.Clamp(height + delta, -DesignerPlacement.MaxHeight, DesignerPlacement.MaxHeight);

    /// <summary>Assets of the category whose label contains the query, by label, path, then index.</summary>
    public static IEnumerable<(int Index, string Name, string Label)> VisibleRows(string[] assets, string query, string category)
        => assets.Select((name, index) => (Index: index, Name: name, Label: DesignerPlacement.Label(name)))
            .Where(row => (string.IsNullOrEmpty(category) || DesignerPlacement.Category(row.Name) == category)
                          && row.Label.IndexOf(query ?? "", StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(row => DesignerPlacement.Category(row.Name), StringComparer.Ordinal).ThenBy(row => row.Label, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.Name, StringComparer.Ordinal).ThenBy(row => row.Index).ToList();

    /// <summary>The catalog index of the next visible row, wrapping at both ends; -1 without rows.</summary>
    public static int NextIndex(IReadOnlyList<(int Index, string Name, string Label)> rows, int selected, int direction)
    {
        if (rows.Count == 0) return -1;
        int position = -1;
        for (int i = 0; i < rows.Count; i++) if (rows[i].Index == selected) position = i;
        // A selection that is not visible, or not set, jumps to the first row when moving forward
        // and to the last row otherwise.
        if (position < 0) return direction > 0 ? rows[0].Index : rows[rows.Count - 1].Index;
        // The double modulo wraps negative steps. For example, position 0, direction -1 and 5 rows
        // give ((−1 % 5) + 5) % 5 = 4, the last row.
        return rows[((position + direction) % rows.Count + rows.Count) % rows.Count].Index;
    }

    public static void Validate(JObject document)
    {
        // Every property must be a step key with a valid value. A non-scalar value becomes null
        // and fails to parse.
        foreach (var property in document.Properties())
            if (!TryStep(property.Name, property.Value is JValue value ? Convert.ToString(value.Value, CultureInfo.InvariantCulture) : null, out _))
                throw new FormatException("Invalid designer setting '" + property.Name + "'.");
    }
}

/// <summary>Which action a hold may store as the default per interaction category.</summary>
public static class InteractionPreferences
{
    /// <summary>
    /// Maps each interaction category to the actions that may be stored as its default; names are
    /// case-sensitive.
    /// </summary>
    static readonly Dictionary<string, string[]> Defaults = new()
    {
        ["npc"] = new[] { "talk" },
        ["storage"] = new[] { "open" },
        ["site"] = new[] { "deliver", "extend", "building_access" },
        ["worksite"] = new[] { "craft", "extend", "building_access" },
        ["pickup"] = new[] { "pickup" },
        ["vegetation"] = new[] { "harvest" },
    };

    /// <summary>
    /// Null or unknown categories and actions are never allowed.
    /// </summary>
    public static bool Allows(string category, string action)
        => category != null && action != null && Defaults.TryGetValue(category, out var actions) && Array.IndexOf(actions, action) >= 0;

    public static void Validate(JObject document)
    {
        // Each property names a category and its value must be a string action. For example,
        // {"site":"deliver"} passes, while {"npc":"open"} or a non-string value fails.
        foreach (var property in document.Properties())
            if (!Allows(property.Name, property.Value.Type == JTokenType.String ? (string)property.Value : null))
                throw new FormatException("Invalid interaction default '" + property.Name + "'.");
    }
}
