/*
 * Translates protocol tokens and UI keys by loading one JSON file per language from Resources into
 * section and key tables on first use. Translate falls back to the key itself, while Lookup
 * returns null when an entry is missing. ServerMessage checks a chat line against the NPC speech
 * format, then the server reply format, and then a "[Grant] " prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
public static class Localization
{
    public const string DefaultLanguage = "de";
    static string language = DefaultLanguage;
    /// <summary>
    /// A null value means the tables are not loaded yet. Section names are matched case-sensitively
    /// and keys case-insensitively.
    /// </summary>
    static Dictionary<string, Dictionary<string, string>> tables;

    /// <summary>The active language code, e.g. "de".</summary>
    public static string Language
    {
        get => language;
        // A value such as " EN " becomes "en", and a blank value becomes "de". Clearing the tables
        // makes the next call reload them.
        set { language = string.IsNullOrWhiteSpace(value) ? DefaultLanguage : value.Trim().ToLowerInvariant(); tables = null; }
    }

    /// <summary>Translate a key from table <paramref name="section"/>.</summary>
    public static string Translate(string section, string key)
    {
        // A null key returns an empty string, and an empty key returns without loading anything.
        if (string.IsNullOrEmpty(key)) return key ?? "";
        EnsureLoaded();
        if (tables.TryGetValue(section, out var table) && table.TryGetValue(key, out var text))
            return text;
        return key;
    }

    // The protocol carries a language-independent token - an entity identifier, snake_case KEY
    // or job id - so the client translates it for the active language; an unknown one is shown
    // raw, so new content degrades visibly rather than crashing.
    public static string Item(string key) => Translate("item", key);
    public static string Building(string worksiteId) => Translate("building", worksiteId);
    public static string Job(string jobId) => Translate("job", jobId);
    public static string Activity(string activity) => Translate("activity", activity);
    public static string Task(string kind) => Translate("task", kind);
    public static string Ui(string key) => Translate("ui", key);

    /// <summary>
    /// A server chat line. Current servers send a number-keyed NPC speech line
    /// and locale keys; only map/context-specific lines reach the fallback.
    /// </summary>
    public static string ServerMessage(string message)
    {
        if (forever.Goap.Protocol.NpcSpeechKeys.TryParse(message, out string numberKey, out var npcPlaceholders))
            return numberKey
                 + forever.Goap.Protocol.NpcSpeechKeys.Render(npcPlaceholders, Lookup);
        if (forever.Goap.Protocol.ServerReplyKeys.TryParse(message, out string replyKey, out var placeholders)
            && forever.Goap.Protocol.ServerReplyKeys.Render(replyKey, placeholders, Lookup) is { } reply)
            return "[Server] " + reply;
        if (message == null || !message.StartsWith("[Grant] ", StringComparison.Ordinal)) return message ?? "";
        string rest = message.Substring("[Grant] ".Length);
        // In "[Grant] give sword 3", only "give" is translated from the grant section, and " sword
        // 3" is appended unchanged.
        int space = rest.IndexOf(' ');
        string command = space < 0 ? rest : rest.Substring(0, space);
        return "[Grant] " + Translate("grant", command) + (space < 0 ? "" : rest.Substring(space));
    }

    /// <summary>One locale table entry, or <c>null</c>.</summary>
    public static string Lookup(string section, string key)
    {
        // Unlike Translate, this returns null so that callers can tell a missing entry apart from
        // a translation.
        if (string.IsNullOrEmpty(key)) return null;
        EnsureLoaded();
        return tables.TryGetValue(section, out var table) && table.TryGetValue(key, out var text) ? text : null;
    }

    /// <summary>Localise a building status detail.</summary>
    public static string BuildingDetail(string detail)
    {
        if (!forever.Goap.Protocol.BuildingDetailKeys.TryParse(detail, out string key, out var suffix))
            return detail ?? "";
        var text = new System.Text.StringBuilder(Translate("detail", key)).Append(": ");
        for (int i = 0; i < suffix.Count; i++)
        {
            if (i > 0) text.Append(", ");
            // A pair with an empty key prints only its value, giving output such as "<detail>:
            // <item> 3, 5".
            if (suffix[i].Key.Length > 0) text.Append(Item(suffix[i].Key)).Append(' ');
            text.Append(suffix[i].Value);
        }
        return text.ToString();
    }

    static void EnsureLoaded()
    {
        if (tables != null) return;
        // The tables are assigned before reading. A missing asset or bad JSON leaves them empty,
        // and no retry happens until Language is set again.
        tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        var asset = Resources.Load<TextAsset>("Localization/" + language);
        if (asset == null) return;
        try
        {
            var root = Newtonsoft.Json.Linq.JObject.Parse(asset.text);
            foreach (var section in root)
            {
                // Top-level values that are not objects are ignored, and a later duplicate key
                // overwrites an earlier one.
                if (!(section.Value is Newtonsoft.Json.Linq.JObject body)) continue;
                var sectionTable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in body)
                    sectionTable[entry.Key] = Convert.ToString(entry.Value, CultureInfo.InvariantCulture);
                tables[section.Key] = sectionTable;
            }
        }
        catch (Exception e)
        {
            // Sections stored before the exception are kept, so the tables may be only partly
            // filled.
            UnityEngine.Debug.LogWarning($"[Localization] '{language}' could not be read: {e.Message}");
        }
    }
}
