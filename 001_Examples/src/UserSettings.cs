using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using forever.Networking;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;

/// <summary>
/// Account settings held by the server's settings authority: the flat documents graphics, ui,
/// controls, designer and interactions. The manifest (42) lists the server's hashes; documents
/// whose hash differs are requested (41) and arrive as 41; edits are uploaded whole (43) and
/// acknowledged (43). Replies come on the socket thread; Changed is raised on the main thread.
/// </summary>
public static class UserSettings
{
    private sealed class Document { public JObject Values; public string Content, Hash; }

    private static readonly object gate = new object();
    private static readonly Dictionary<string, Document> documents = new Dictionary<string, Document>(StringComparer.Ordinal);
    private static readonly HashSet<string> awaiting = new HashSet<string>(StringComparer.Ordinal);
    private static bool manifestReceived;
    private static volatile bool changed;
    private static int offerRevision;
    private static string offerHash;

    public static event Action Changed;
    /// <summary>A manifest arrived and every document it listed is held with the server's hash.</summary>
    public static bool Synchronized { get { lock (gate) return manifestReceived && awaiting.Count == 0; } }
    public static bool DefaultsPending { get; private set; }
    public static int DefaultsRevision { get; private set; }
    /// <summary>True from a defaults command (decision, publish, refresh) until its result or the next manifest.</summary>
    public static bool DefaultsRequestPending { get; private set; }
    /// <summary>The last status key the authority reported, e.g. "defaults_accepted".</summary>
    public static string DefaultsStatus { get; private set; } = "";

    /// <summary>The stored value as text (booleans as "true"/"false"); null when absent.</summary>
    public static string Get(string section, string key)
    {
        lock (gate)
            return section != null && key != null && documents.TryGetValue(section, out var document) && document.Values[key] is JValue { Value: not null } value
                ? value.Type == JTokenType.Boolean ? ((bool)value.Value ? "true" : "false") : Convert.ToString(value.Value, CultureInfo.InvariantCulture)
                : null;
    }

    public static float GraphicsNumber(string key, float fallback) => Number("graphics", key, fallback);
    public static float UiNumber(string key, float fallback) => Number("ui", key, fallback);

    private static float Number(string section, string key, float fallback)
        => float.TryParse(Get(section, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && float.IsFinite(value) ? value : fallback;

    /// <summary>The distance clamped to its range, the default when unset.</summary>
    public static float GraphicsDistance(string key)
    {
        string content;
        lock (gate) content = documents.TryGetValue("graphics", out var document) ? document.Content : "{}";
        return GraphicsDistances.ResolveFromDocument(key, content);
    }

    public static bool Set(string section, string key, string value, out string error)
        => SetMany(new[] { (section, key, value) }, out error);

    /// <summary>
    /// Validated like the authority does, applied locally at once and uploaded as whole documents.
    /// Refused before the account's documents are synchronized, so an upload never replaces values
    /// the client has not seen.
    /// </summary>
    public static bool SetMany((string Section, string Key, string Value)[] values, out string error)
    {
        var uploads = new List<SettingsDocumentData>();
        lock (gate)
        {
            if (!manifestReceived || awaiting.Count > 0) { error = "settings_not_saved_or_synchronized"; return false; }
            var edited = new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (var (section, key, value) in values)
            {
                if (!SettingsSync.IsUserDocument(section) || string.IsNullOrEmpty(key) || value == null) { error = "settings_invalid_document"; return false; }
                if (!edited.TryGetValue(section, out var document))
                    edited[section] = document = documents.TryGetValue(section, out var current) ? (JObject)current.Values.DeepClone() : new JObject();
                document[key] = value;
            }
            try
            {
                foreach (var pair in edited)
                {
                    if (pair.Key is "graphics" or "ui") UserDefaults.Validate(pair.Key, pair.Value);
                    else if (pair.Key == "designer") DesignerWorkflow.Validate(pair.Value);
                    else if (pair.Key == "interactions") InteractionPreferences.Validate(pair.Value);
                    var content = SettingsSync.Canonicalize(pair.Value.ToString(Formatting.None));
                    uploads.Add(new SettingsDocumentData { Name = pair.Key, Content = content, Hash = SettingsSync.Hash(content) });
                }
            }
            catch (FormatException) { error = "settings_invalid_document"; return false; }
            if (!Send((int)PacketType.SETTINGS_ACK, uploads, out error)) return false;
            foreach (var upload in uploads) Store(upload);
        }
        changed = true;
        return true;
    }

    public static bool DecideDefaults(bool accept, out string error)
        => Command("defaults_decision", new JObject { ["decision"] = accept ? "accept" : "decline" }, out error);

    /// <summary>Publishes the applied graphics and ui documents as the defaults for every account.</summary>
    public static bool PublishCurrentDefaults(out string error)
    {
        if (!ClientPermissions.Has("cmd.movement")) { error = "defaults_permission_denied"; return false; }
        JObject bundle;
        lock (gate) bundle = new JObject { ["graphics"] = Values("graphics"), ["ui"] = Values("ui") };
        return Command("defaults_publish", new JObject { ["defaults"] = bundle }, out error);
    }

    /// <summary>Asks for the current defaults offer; the authority answers with a full manifest.</summary>
    public static void RefreshDefaults()
    {
        if (DefaultsRequestPending) return;
        if (Send((int)PacketType.SETTINGS_DOCUMENTS, new List<SettingsDocumentData> { new SettingsDocumentData { Name = "defaults_offer" } }, out _)) DefaultsRequestPending = true;
    }

    public static void OnManifest(byte[] payload)
    {
        var listed = SettingsSync.Decode(payload);
        var request = new List<SettingsDocumentData>();
        lock (gate)
        {
            // The manifest is the account's whole state: documents it no longer lists are dropped.
            foreach (var name in documents.Keys.Where(name => !listed.Exists(d => d.Name == name)).ToList()) documents.Remove(name);
            awaiting.Clear();
            foreach (var document in listed)
            {
                if (document.Name == "defaults_offer")
                {
                    var offer = JObject.Parse(document.Content ?? "{}");
                    DefaultsRevision = offerRevision = offer.Value<int?>("revision") ?? 0;
                    offerHash = offer.Value<string>("hash") ?? document.Hash;
                    DefaultsPending = offer.Value<bool?>("pending") ?? false;
                }
                else if (SettingsSync.IsUserDocument(document.Name) && !(documents.TryGetValue(document.Name, out var held) && held.Hash == document.Hash))
                {
                    awaiting.Add(document.Name);
                    request.Add(new SettingsDocumentData { Name = document.Name });
                }
            }
            manifestReceived = true;
            DefaultsRequestPending = false;
        }
        if (request.Count > 0) Send((int)PacketType.SETTINGS_DOCUMENTS, request, out _);
        changed = true;
    }

    public static void OnDocuments(byte[] payload)
    {
        foreach (var document in SettingsSync.Decode(payload))
        {
            if (!SettingsSync.IsUserDocument(document.Name) || document.Content == null) continue;
            // A document whose content does not match its hash stays awaited.
            try { if (SettingsSync.Hash(document.Content, SettingsSync.MaxContentLength) != document.Hash) continue; }
            catch (FormatException) { continue; }
            lock (gate) { Store(document); awaiting.Remove(document.Name); }
            changed = true;
        }
    }

    public static void OnAck(byte[] payload)
    {
        var resync = new List<SettingsDocumentData>();
        lock (gate)
        {
            foreach (var document in SettingsSync.Decode(payload))
            {
                if (document.Name == "defaults_result")
                {
                    DefaultsStatus = JObject.Parse(document.Content ?? "{}").Value<string>("status") ?? "";
                    DefaultsRequestPending = false;
                    // An upload the authority refused or dropped leaves the local copy ahead of it:
                    // every held document is fetched again.
                    if (DefaultsStatus.StartsWith("settings_", StringComparison.Ordinal))
                        foreach (var name in documents.Keys) if (awaiting.Add(name)) resync.Add(new SettingsDocumentData { Name = name });
                }
                else if (documents.TryGetValue(document.Name, out var held) && held.Hash != document.Hash && awaiting.Add(document.Name))
                    resync.Add(new SettingsDocumentData { Name = document.Name });
            }
        }
        if (resync.Count > 0) Send((int)PacketType.SETTINGS_DOCUMENTS, resync, out _);
        changed = true;
    }

    private static JObject Values(string name) => documents.TryGetValue(name, out var document) ? (JObject)document.Values.DeepClone() : new JObject();

    private static void Store(SettingsDocumentData document)
        => documents[document.Name] = new Document { Values = JObject.Parse(document.Content), Content = document.Content, Hash = document.Hash };

    private static bool Command(string name, JObject request, out string error)
    {
        lock (gate)
        {
            if (!manifestReceived || awaiting.Count > 0 || DefaultsRequestPending || offerHash == null) { error = "settings_not_saved_or_synchronized"; return false; }
            // The authority refuses a command built against other defaults than the current ones.
            request["revision"] = offerRevision;
            request["hash"] = offerHash;
        }
        if (!Send((int)PacketType.SETTINGS_ACK, new List<SettingsDocumentData> { new SettingsDocumentData { Name = name, Content = request.ToString(Formatting.None) } }, out error)) return false;
        DefaultsRequestPending = true;
        DefaultsStatus = "";
        return true;
    }

    private static bool Send(int type, List<SettingsDocumentData> documents, out string error)
    {
        error = "";
        try
        {
            if (!GameClient.IsConnected || GameClient.NetworkClient == null) { error = "settings_not_saved_or_synchronized"; return false; }
            GameClient.NetworkClient.Send(new NetworkPacket { PacketType = type, PacketData = SettingsSync.Encode(documents) });
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogError("[UserSettings] Send failed: " + exception.GetType().Name);
            error = "settings_not_saved_or_synchronized";
            return false;
        }
    }

    /// <summary>Graphics values that exist are applied to the main camera, fog, frame pacing and window mode.</summary>
    private static void ApplyGraphics()
    {
        var camera = Camera.main;
        float distance = GraphicsNumber("viewDistance", camera != null ? camera.farClipPlane : RenderSettings.fogEndDistance);
        if (camera != null)
        {
            camera.fieldOfView = GraphicsNumber("fieldOfView", camera.fieldOfView);
            camera.farClipPlane = distance;
        }
        if (Get("graphics", "fogStart") != null)
        {
            RenderSettings.fogStartDistance = GraphicsNumber("fogStart", 0.5f) * distance;
            RenderSettings.fogEndDistance = distance;
        }
        var vSync = Get("graphics", "vSync");
        if (vSync != null) QualitySettings.vSyncCount = vSync == "true" ? 1 : 0;
        Application.targetFrameRate = (int)GraphicsNumber("targetFrameRate", Application.targetFrameRate);
        var mode = Get("graphics", "windowMode");
        if (mode == "fullscreen") Screen.fullScreenMode = FullScreenMode.ExclusiveFullScreen;
        else if (mode == "borderless") Screen.fullScreenMode = FullScreenMode.FullScreenWindow;
        else if (mode == "windowed") Screen.fullScreenMode = FullScreenMode.Windowed;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        var owner = new GameObject("UserSettings");
        UnityEngine.Object.DontDestroyOnLoad(owner);
        owner.AddComponent<ChangePump>();
    }

    /// <summary>Raises Changed on the main thread after any change.</summary>
    private sealed class ChangePump : MonoBehaviour
    {
        private void Update()
        {
            // Without a connection the next account's manifest must arrive before any upload.
            if (!GameClient.IsConnected) lock (gate) { manifestReceived = false; awaiting.Clear(); DefaultsRequestPending = false; }
            if (!changed) return;
            changed = false;
            ApplyGraphics();
            KeyBindings.Reload();
            Changed?.Invoke();
        }
    }
}
