using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using forever.Networking;
using forever.Networking.Equipment;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using forever.Terrain.Unity;

/// <summary>
/// Item catalogue browser: preview of each item, grant into the backpack or spawn in front of the
/// player (cmd.grant, equipment requests 62), and the item visual presets (scale and tints) kept in
/// the game document "item_visual_presets" (read by every client, written with world.design).
/// </summary>
public sealed class ItemBrowserPanel : MonoBehaviour
{
    public const string WindowId = "itemBrowser";
    private static readonly object gate = new object();
    private static readonly ConcurrentQueue<EquipmentResponse> equipmentReplies = new ConcurrentQueue<EquipmentResponse>();
    private static readonly ConcurrentQueue<SettingsDocumentData> documents = new ConcurrentQueue<SettingsDocumentData>();
    private static Guid equipmentPending;
    private static ItemBrowserPanel instance;
    private readonly ItemVisualPreview preview = new ItemVisualPreview();
    private List<EquipmentCatalogItem> catalog = new List<EquipmentCatalogItem>();
    private List<ItemVisualPreset> confirmedPresets = new List<ItemVisualPreset>();
    private List<(string Label, string RendererPath, int Slot)> tintTargets = new List<(string, string, int)>();
    private ItemVisualPreset draft, submitted;
    private string item = "", filter = "", quantityText = "1", status = "", hash, previewReason = "";
    private int tintTarget;
    private bool pending, saving, sessionRequested;
    private float sentAt, equipmentSentAt, nextSync;
    private Vector2 listScroll, editorScroll;
    private CursorLockMode previousLock;
    private bool previousVisible;

    public static bool IsOpen { get; private set; }
    public static bool CanOpen => instance != null && GameClient.IsConnected &&
        (ClientPermissions.Has("cmd.grant") || ClientPermissions.Has("world.design"));
    public static bool HasPendingRequest { get { lock (gate) return instance != null && (instance.pending || equipmentPending != Guid.Empty); } }
    public static string DiagnosticSnapshot => instance == null ? "unavailable" :
        "open=" + IsOpen + ";catalog=" + instance.catalog.Count + ";item=" + instance.item + ";pending=" + HasPendingRequest +
        ";confirmed=" + (instance.hash != null) + ";presets=" + instance.confirmedPresets.Count + ";preview=" + (instance.preview.Model != null) +
        ";material=" + instance.tintTarget + "/" + instance.tintTargets.Count + ";status=" + instance.status +
        ";draft=" + (instance.draft == null ? "none" : ItemVisualPresets.Encode(new[] { instance.draft }));

    public static void Open()
    {
        if (!CanOpen || IsOpen) return;
        ClientInputFocus.PrepareModalSwitch(true);
        instance.previousLock = Cursor.lockState;
        instance.previousVisible = Cursor.visible;
        IsOpen = true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        instance.SendEquipment(new EquipmentRequest { Action = EquipmentKeys.Catalog });
        if (!instance.pending) instance.Request(false);
    }

    public static void ClosePanel() { if (instance != null) instance.Close(); }

    /// <summary>Takes the answers to this panel's own equipment requests (socket thread).</summary>
    public static bool ReceiveEquipment(EquipmentResponse response)
    {
        lock (gate)
        {
            if (response == null || equipmentPending == Guid.Empty || response.Id != equipmentPending) return false;
            equipmentPending = Guid.Empty;
        }
        equipmentReplies.Enqueue(response);
        return true;
    }

    /// <summary>Takes settings payloads holding the item visual presets (socket thread).</summary>
    public static bool Receive(byte[] payload)
    {
        try
        {
            bool found = false;
            foreach (var document in SettingsSync.Decode(payload))
                if (document.Name == "item_visual_presets")
                {
                    if (documents.Count < 8) documents.Enqueue(document);
                    found = true;
                }
            return found;
        }
        catch (Exception exception) when (exception is FormatException or System.IO.IOException or ArgumentException) { return false; }
    }

    private void Awake()
    {
        if (instance != null && instance != this) { Destroy(this); return; }
        instance = this;
        ItemVisualRuntime.Install();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        Close();
        instance = null;
    }

    private void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        preview.Dispose();
        draft = null;
        item = "";
        ClientWindowLayout.Release(WindowId);
        ClientInputFocus.ConsumeGameplayFrame();
        ClientInputFocus.RestoreCursor(previousLock, previousVisible);
        GUIUtility.keyboardControl = 0;
    }

    private void Update()
    {
        // A world teardown clears the runtime presets, so they are loaded again in full.
        if (hash != null && ItemVisualRuntime.Hash == null && !pending) { hash = null; sessionRequested = false; }
        // Every client loads the presets once per session in Play and again 30 s after each request.
        if ((!sessionRequested || Time.unscaledTime >= nextSync) && !pending && GameClient.IsConnected &&
            UnitySceneManager.GameState == ForeverGameState.Play)
        { sessionRequested = true; Request(false); }
        if (!GameClient.IsConnected) sessionRequested = false;
        while (equipmentReplies.TryDequeue(out var response))
        {
            if (response.Action == EquipmentKeys.Catalog && response.Success)
                catalog = response.Catalog.OrderBy(entry => entry.Category, StringComparer.Ordinal).ThenBy(entry => entry.ItemKey, StringComparer.Ordinal).ToList();
            status = response.Success ? "item_browser_" + response.Action + "_ok" : response.Reason;
        }
        lock (gate) if (equipmentPending != Guid.Empty && Time.unscaledTime - equipmentSentAt > 20f) { equipmentPending = Guid.Empty; status = "equipment_unconfirmed"; }
        while (documents.TryDequeue(out var document)) Accept(document);
        if (pending && Time.unscaledTime - sentAt > 25f) { pending = false; hash = null; status = "item_visual_confirmation_timeout_reload"; }
        if (!IsOpen) return;
        if (!CanOpen || UnitySceneManager.GameState != ForeverGameState.Play || Input.GetKeyDown(KeyCode.Escape)) Close();
    }

    private void LateUpdate() { if (IsOpen) preview.LateUpdate(); }

    private void Accept(SettingsDocumentData document)
    {
        try
        {
            // An empty hash is a refusal whose content names the reason.
            if (string.IsNullOrEmpty(document.Hash))
            {
                status = JObject.Parse(document.Content ?? "{}").Value<string>("error") ?? "item_visual_invalid_response";
                pending = false;
                hash = null;
                return;
            }
            if (document.Content == null && document.Hash == hash && !saving) { pending = false; status = "item_visual_unchanged"; return; }
            var presets = ItemVisualPresets.Decode(document.Content ?? "");
            if (document.Hash != ItemVisualPresets.Hash(document.Content)) throw new FormatException("item_visual_hash_mismatch");
            ItemVisualRuntime.SetConfirmed(presets, document.Hash);
            confirmedPresets = presets;
            hash = document.Hash;
            bool wasSaving = pending && saving;
            pending = saving = false;
            var confirmed = submitted == null ? null : presets.FirstOrDefault(p => p.Item == submitted.Item);
            if (wasSaving && (confirmed == null || ItemVisualPresets.Encode(new[] { confirmed }) != ItemVisualPresets.Encode(new[] { submitted })))
            { status = "item_visual_confirmation_mismatch"; return; }
            if (IsOpen && item.Length > 0) Select(item);
            status = wasSaving ? "item_visual_saved_in_bc" : "item_visual_loaded";
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            pending = false;
            hash = null;
            status = "item_visual_invalid_response";
        }
    }

    private void Request(bool save)
    {
        if (pending || !GameClient.IsConnected) return;
        pending = true; saving = save; sentAt = Time.unscaledTime; nextSync = Time.unscaledTime + 30f;
        status = save ? "item_visual_saving" : "item_visual_loading";
        try
        {
            if (save) submitted = draft.Copy();
            GameClient.NetworkClient.Send(new NetworkPacket
            {
                PacketType = save ? 43 : 41,
                PacketData = SettingsSync.Encode(new[] { new SettingsDocumentData
                {
                    Name = "item_visual_presets", Hash = hash ?? "",
                    Content = save ? ItemVisualPresets.Encode(new[] { draft.Copy() }) : null
                } })
            });
        }
        catch (Exception exception) { pending = false; status = "item_visual_send_failed"; Debug.LogError("[ItemBrowser] " + exception.GetType().Name); }
    }

    private bool Save(out string error)
    {
        error = "";
        if (draft == null || !ClientPermissions.Has("world.design")) { error = "item_visual_permission_denied"; return false; }
        if (pending || hash == null) { error = "item_visual_reload_required"; return false; }
        try { ItemVisualPresets.Encode(new[] { draft }); } catch (FormatException) { error = "item_visual_invalid_document"; return false; }
        Request(true);
        return pending;
    }

    private void SendEquipment(EquipmentRequest request)
    {
        lock (gate)
        {
            if (equipmentPending != Guid.Empty) { status = "equipment_pending"; return; }
            request.Id = Guid.NewGuid();
            try { GameClient.NetworkClient.Send(new NetworkPacket { PacketType = (int)PacketType.EquipmentRequest, PacketData = request.Encode() }); }
            catch (Exception exception) { status = "inventory_unavailable"; Debug.LogError("[ItemBrowser] " + exception.GetType().Name); return; }
            equipmentPending = request.Id;
            equipmentSentAt = Time.unscaledTime;
        }
    }

    /// <summary>Grant puts the items into the backpack; spawn drops them 2 m in front of the player.</summary>
    private bool Give(string action, string itemKey, string quantity, out string error)
    {
        error = "";
        if (!ClientPermissions.Has("cmd.grant")) { error = "item_browser_permission_denied"; return false; }
        if (!EquipmentKeys.IsItemKey(itemKey) || !int.TryParse(quantity, NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount) ||
            amount < 1 || amount > EquipmentKeys.MaxGrantQuantity) { error = "item_browser_invalid_request"; return false; }
        var request = new EquipmentRequest { Action = action, TargetContainer = EquipmentKeys.Backpack, ItemKey = itemKey, Quantity = amount };
        if (action == EquipmentKeys.Spawn)
        {
            var character = FindObjectOfType<InputClient>()?.Character;
            if (character == null) { error = "item_browser_player_missing"; return false; }
            var world = (character.Motor.TransientPosition + character.transform.forward * 2f).ToWorldVector3();
            request.Target = new[] { world.x, world.y, world.z };
        }
        SendEquipment(request);
        lock (gate) return equipmentPending == request.Id;
    }

    private void Select(string itemKey)
    {
        item = itemKey;
        preview.Load(itemKey, out previewReason);
        draft = confirmedPresets.FirstOrDefault(p => p.Item == itemKey)?.Copy() ?? new ItemVisualPreset { Item = itemKey };
        tintTargets = ItemVisualRuntime.TintTargets(preview.Model);
        tintTarget = 0;
        preview.Apply(draft);
    }

    private void OnGUI()
    {
        if (!IsOpen) return;
        float width = Mathf.Min(1100, Screen.width - 24), height = Mathf.Min(720, Screen.height - 24);
        Rect window = ClientWindowLayout.Apply(WindowId, new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height), new Vector2(760f, 480f));
        UiTheme.DrawPanel(window, UiTheme.PanelBackground, true);
        GUI.Label(new Rect(window.x + 8f, window.y + 2f, window.width - 16f, 22f), Localization.Ui("item_browser_title"));
        GUILayout.BeginArea(new Rect(window.x + 8f, window.y + 22f, window.width - 16f, window.height - 22f - 18f));
        GUILayout.BeginHorizontal();
        bool enabled = GUI.enabled;

        GUILayout.BeginVertical(GUILayout.Width(window.width * .3f));
        GUILayout.Label(Localization.Ui("equipment_fitting_items") + " (" + catalog.Count + ")");
        filter = GUILayout.TextField(filter, 64);
        listScroll = GUILayout.BeginScrollView(listScroll);
        foreach (var entry in catalog)
            if ((Localization.Item(entry.ItemKey) + " " + entry.ItemKey + " " + entry.Category).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 &&
                AssetPreviewResolver.Button(AssetPreviewResolver.Item(entry.ItemKey, (entry.ItemKey == item ? "> " : "") + Localization.Item(entry.ItemKey)), null) &&
                entry.ItemKey != item)
                Select(entry.ItemKey);
        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        GUILayout.BeginVertical();
        float size = Mathf.Max(200f, Mathf.Min(window.width * .35f, window.height * .5f));
        preview.Draw(GUILayoutUtility.GetRect(size, size, GUILayout.ExpandWidth(true), GUILayout.Height(size)), Localization.Ui(previewReason));
        if (item.Length > 0)
        {
            GUILayout.Label(Localization.Item(item) + " (" + item + ")");
            GUILayout.BeginHorizontal();
            GUILayout.Label(Localization.Ui("item_browser_quantity"), GUILayout.Width(90f));
            quantityText = GUILayout.TextField(quantityText, 5, GUILayout.Width(60f));
            GUI.enabled = enabled && ClientPermissions.Has("cmd.grant") && !HasPendingRequest;
            if (GUILayout.Button(Localization.Ui("item_browser_grant")) && !Give(EquipmentKeys.Grant, item, quantityText, out var grantError)) status = grantError;
            if (GUILayout.Button(Localization.Ui("item_browser_spawn")) && !Give(EquipmentKeys.Spawn, item, quantityText, out var spawnError)) status = spawnError;
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
        }
        GUILayout.EndVertical();

        GUILayout.BeginVertical(GUILayout.Width(window.width * .3f));
        editorScroll = GUILayout.BeginScrollView(editorScroll);
        if (draft != null && ClientPermissions.Has("world.design"))
        {
            GUI.enabled = enabled && !pending;
            GUILayout.Label(Localization.Ui("equipment_fitting_scale") + ": " + draft.Scale.ToString("0.##", CultureInfo.InvariantCulture));
            float scale = GUILayout.HorizontalSlider(draft.Scale, .1f, 10f);
            if (scale != draft.Scale) { draft.Scale = scale; preview.Apply(draft); }
            if (tintTargets.Count > 0)
            {
                GUILayout.Label(Localization.Ui("equipment_fitting_material_target"));
                GUILayout.BeginHorizontal();
                // Position 0 stands for all materials, 1..Count for one material each.
                if (GUILayout.Button("<", GUILayout.Width(28))) tintTarget = (tintTarget + tintTargets.Count) % (tintTargets.Count + 1);
                GUILayout.Label(tintTarget == 0 ? Localization.Ui("equipment_fitting_all_materials") : tintTargets[tintTarget - 1].Label, new GUIStyle(GUI.skin.label) { wordWrap = true });
                if (GUILayout.Button(">", GUILayout.Width(28))) tintTarget = (tintTarget + 1) % (tintTargets.Count + 1);
                GUILayout.EndHorizontal();
            }
            var material = tintTarget == 0 ? null : draft.Materials.FirstOrDefault(t => t.Path == tintTargets[tintTarget - 1].RendererPath && t.Material == tintTargets[tintTarget - 1].Slot);
            float[] tint = tintTarget == 0 ? draft.Tint : material?.Color;
            if (GUILayout.Toggle(tint != null, Localization.Ui("equipment_fitting_tint")) != (tint != null)) SetTint(tint == null ? new[] { 1f, 1f, 1f, 1f } : null);
            if (tint != null)
                for (int channel = 0; channel < 4; channel++)
                {
                    GUILayout.Label("RGBA"[channel] + ": " + tint[channel].ToString("0.##", CultureInfo.InvariantCulture));
                    float value = GUILayout.HorizontalSlider(tint[channel], 0f, 1f);
                    if (value != tint[channel]) { tint[channel] = value; preview.Apply(draft); }
                }
            GUI.enabled = enabled && !pending && hash != null;
            if (GUILayout.Button(Localization.Ui("equipment_fitting_save_bc")) && !Save(out var error)) status = error;
            GUI.enabled = enabled && !pending;
            if (GUILayout.Button(Localization.Ui("equipment_fitting_reload_bc"))) Request(false);
            GUI.enabled = enabled;
        }
        GUILayout.EndScrollView();
        if (GUILayout.Button(Localization.Ui("close"))) Close();
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
        GUILayout.Label(Localization.Ui(status), new GUIStyle(GUI.skin.label) { wordWrap = true });
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(window);
    }

    /// <summary>Sets or clears the tint of the selected material target (0: the whole item).</summary>
    private void SetTint(float[] tint)
    {
        if (tintTarget == 0) draft.Tint = tint;
        else
        {
            var target = tintTargets[tintTarget - 1];
            draft.Materials.RemoveAll(t => t.Path == target.RendererPath && t.Material == target.Slot);
            if (tint != null) draft.Materials.Add(new EquipmentMaterialTint { Path = target.RendererPath, Material = target.Slot, Color = tint });
        }
        preview.Apply(draft);
    }

    public static bool RunProbe(string[] args, out string error)
    {
        error = "";
        if (instance == null || args == null || args.Length == 0) { error = "item_browser_unavailable"; return false; }
        var panel = instance;
        if (args.Length == 1 && args[0] == "open") { Open(); return IsOpen || (error = "item_browser_not_open") == null; }
        if (args.Length == 1 && args[0] == "close") { ClosePanel(); return true; }
        if (args.Length == 1 && args[0] == "confirmed") return panel.hash != null && !panel.pending ? true : (error = DiagnosticSnapshot) == null;
        if (args.Length == 2 && args[0] == "preset")
            return panel.hash != null && panel.confirmedPresets.Any(p => p.Item == args[1]) ? true : (error = "item_visual_confirmed_preset_missing") == null;
        if (!IsOpen) { error = "item_browser_not_open"; return false; }
        if (HasPendingRequest) { error = "item_browser_request_pending"; return false; }
        if (args.Length == 1 && args[0] == "catalog") return panel.catalog.Count > 0 ? true : (error = "item_browser_catalog_empty") == null;
        if (args.Length == 1 && args[0] == "reload") { panel.Request(false); return panel.pending; }
        if (args.Length == 1 && args[0] == "save") return panel.Save(out error);
        if (args.Length == 2 && args[0] == "item" && panel.catalog.Exists(entry => entry.ItemKey == args[1])) { panel.Select(args[1]); return true; }
        if (args.Length == 3 && (args[0] == EquipmentKeys.Grant || args[0] == EquipmentKeys.Spawn)) return panel.Give(args[0], args[1], args[2], out error);
        if (args.Length == 2 && args[0] == "scale" && panel.draft != null && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) &&
            scale >= .1f && scale <= 10f)
        { panel.draft.Scale = scale; panel.preview.Apply(panel.draft); return true; }
        if (args.Length == 2 && args[0] == "material" && int.TryParse(args[1], out var material) && material >= 0 && material <= panel.tintTargets.Count)
        { panel.tintTarget = material; return true; }
        if (args.Length == 5 && args[0] == "tint" && panel.draft != null)
        {
            var values = new float[4];
            for (int i = 0; i < 4; i++)
                if (!float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]) || !(values[i] >= 0f && values[i] <= 1f))
                { error = "item_visual_invalid_tint"; return false; }
            panel.SetTint(values);
            return true;
        }
        error = "item_browser_probe_failed: " + string.Join(" ", args) + "; " + DiagnosticSnapshot;
        return false;
    }
}
