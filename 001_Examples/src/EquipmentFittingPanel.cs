/*
 * Runs an in-game fitting window where a user with the "world.design" permission picks a character
 * body, an item and a hand slot, previews the item on an animated model, and edits its position,
 * rotation, scale, tint and torch arm pose before saving it to the server as a preset. Server
 * replies come in through the static Receive overloads, which only touch a ConcurrentQueue and
 * Interlocked counters; Update drains that queue on Unity's main thread, checks each hash,
 * installs confirmed presets and settles the single request in flight. One live instance,
 * registered in Awake, backs every static member. Opening fills the catalogs and loads clips and
 * the body, and loading the body in turn reselects the item to rebuild the draft, visual and torch
 * pose. OnGUI draws a three-column editor, and RunProbe offers the same operations as text
 * commands for scripted checks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using forever.RuntimeSupport;
using forever.Networking;
using forever.Networking.NetworkPacket;
using forever.Networking.Equipment;

/// <summary>
/// Unity runs this component's Update and LateUpdate after those of scripts with a lower execution
/// order value.
/// </summary>
[DefaultExecutionOrder(210)]
public sealed class EquipmentFittingPanel : MonoBehaviour
{
    /// <summary>
    /// Key under which ClientWindowLayout stores this window's placement; Close releases it.
    /// </summary>
    public const string WindowId = "equipmentFitting";
    /// <summary>
    /// Holds preset documents passed to Receive until Update dequeues them; the counter "queued"
    /// caps how many may wait here.
    /// </summary>
    private static readonly ConcurrentQueue<SettingsDocumentData> received = new ConcurrentQueue<SettingsDocumentData>();
    /// <summary>
    /// The single registered panel; static members fall back to defaults while it is null.
    /// </summary>
    private static EquipmentFittingPanel instance;
    private readonly CharacterModelPreview preview = new CharacterModelPreview();
    private readonly List<(string Name, AnimationClip Clip)> clips = new List<(string, AnimationClip)>();
    /// <summary>
    /// Replaced as a whole by every accepted server response and never edited in place by this
    /// class.
    /// </summary>
    private List<EquipmentVisualPreset> confirmedPresets = new List<EquipmentVisualPreset>();
    /// <summary>
    /// draft is the editable preset for the current body, item and slot; submitted is a copy taken
    /// when a save is sent and compared against the confirmed list when the reply arrives.
    /// </summary>
    private EquipmentVisualPreset draft, submitted;
    private GameObject visual;
    private EquipmentTorchPose pose;
    private string[] bodies = Array.Empty<string>(), items = Array.Empty<string>();
    /// <summary>
    /// hash is the hash of the last confirmed document, and null means a reload is needed before
    /// saving; basis is a localization key produced by EquipmentVisuals.Resolve and shown under the
    /// editor.
    /// </summary>
    private string body, item, slot = "main_hand", ownBody, appearance, hash, bodyFilter = "",
        itemFilter = "", animationFilter = "", status = "", basis = "";
    private Vector2 bodyScroll, itemScroll, animationScroll, editorScroll;
    /// <summary>
    /// Text of the nine transform fields: indices 0-2 are Position X/Y/Z, 3-5 Rotation, 6-8 Scale,
    /// so fields[4] is Rotation Y.
    /// </summary>
    private string[] fields = new string[9];
    /// <summary>
    /// Tint target 0 means the whole-item Tint, and a value n greater than 0 means tintTargets[n -
    /// 1].
    /// </summary>
    private List<(string Label, string Path, int Material)> tintTargets = new List<(string, string, int)>();
    /// <summary>
    /// queued counts documents sitting in the queue; overflow is set when Receive drops a document
    /// and is cleared by Update, which reports it.
    /// </summary>
    private static int queued, overflow;
    private int tintTarget;
    private Rect previewRect;
    /// <summary>
    /// pending marks the one request in flight, saving records whether that request is a save, and
    /// dirty marks edits not yet confirmed.
    /// </summary>
    private bool pending, saving, dirty, paused, loop = true, sessionRequested, showBodyInfo, showItemInfo;
    /// <summary>
    /// sentAt feeds the 25 second reply timeout; nextSync is the time after which Update sends the
    /// next background reload.
    /// </summary>
    private float sentAt, playTime, nextSync;
    private AnimationClip currentClip;
    /// <summary>
    /// Cursor state captured on the first open so Close can restore it.
    /// </summary>
    private CursorLockMode previousLock;
    private bool previousVisible;

    public static bool IsOpen { get; private set; }

    public static bool HasPendingRequest => instance != null && instance.pending;

    /// <summary>
    /// One line of semicolon-separated key=value pairs that RunProbe puts into its error messages.
    /// shaftUp is the dot product of the visual's up axis with world up: 1 when upright, 0 when
    /// level, -1 when upside down.
    /// </summary>
    public static string DiagnosticSnapshot => instance == null ? "unavailable" :
        "baseClip=" + (instance.currentClip?.name ?? "none") + ";" +
        "baseTime=" + Number(instance.playTime) + ";" +
        "handViewport=" + instance.preview.FocusViewport + ";" +
        "handCentered=" + instance.preview.FocusCentered + ";" +
        "open=" + IsOpen + ";" +
        "body=" + instance.body + ";item=" + instance.item + ";slot=" + instance.slot +
        ";pending=" + instance.pending + ";dirty=" + instance.dirty + ";confirmed=" + (instance.hash != null) +
        ";presets=" + instance.confirmedPresets.Count + ";visual=" + (instance.visual != null) +
        ";tint=" + EquipmentVisuals.SupportsTint(instance.visual) + ";material=" +
        instance.tintTarget + "/" + instance.tintTargets.Count + ";basis=" + instance.basis +
        ";pose=" + (instance.pose?.DiagnosticSnapshot ?? "none") + ";" +
        "shaftUp=" + (instance.visual == null ? "none" : Number(Vector3.Dot(instance.visual.transform.up, Vector3.up))) +
        ";status=" + instance.status + ";draft=" + (instance.draft == null ? "none" :
            EquipmentVisualPresets.Encode(new[] { instance.draft }));

    /// <summary>
    /// Reuses any panel already on the host. A second panel on a different object removes itself in
    /// Awake.
    /// </summary>
    public static EquipmentFittingPanel EnsureComponent(GameObject host)
    {
        if (host == null) throw new ArgumentNullException(nameof(host));
        var existing = host.GetComponent<EquipmentFittingPanel>();
        return existing != null ? existing : host.AddComponent<EquipmentFittingPanel>();
    }

    /// <summary>
    /// The stored appearance JSON is used only when the chosen body equals bodyAsset; other bodies
    /// get DefaultAppearance.
    /// </summary>
    public void Configure(string appearanceJson, string bodyAsset)
    {
        appearance = appearanceJson;
        ownBody = bodyAsset;
    }

    /// <summary>
    /// Accepts only the presets document. Content over 1048576 UTF-8 bytes (1 MiB) is dropped with
    /// the overflow flag set. The counter is incremented before it is checked, so the ninth waiting
    /// document raises it to 9, is undone and sets overflow too. Accepted documents are queued as a
    /// new object holding the same name, content and hash.
    /// </summary>
    public static void Receive(SettingsDocumentData document)
    {
        if (document == null || document.Name != "equipment_visual_presets") return;
        if (document.Content != null && System.Text.Encoding.UTF8.GetByteCount(document.Content) >
            1048576)
        {
            // Never drop a server response silently as a no-op: the panel must
            // eventually reach loaded or timeout instead of spinning forever.
            Interlocked.Exchange(ref overflow, 1);
            return;
        }
        if (Interlocked.Increment(ref queued) > 8) { Interlocked.Decrement(ref queued); Interlocked.Exchange(ref overflow, 1); return; }
        received.Enqueue(new SettingsDocumentData { Name = document.Name, Content = document.Content, Hash = document.Hash });
    }

    /// <summary>
    /// Returns true when the payload held any presets document, even if the other overload then
    /// dropped it; decode failures of the caught kinds return false rather than throwing.
    /// </summary>
    public static bool Receive(byte[] payload)
    {
        try
        {
            bool changed = false;
            foreach (var document in SettingsSync.Decode(payload))
                if (document.Name == "equipment_visual_presets")
                {
                    Receive(document);
                    changed = true;
                }
            return changed;
        }
        catch (Exception exception) when (exception is FormatException or JsonException ||
            exception is ArgumentException) { return false; }
    }

    /// <summary>
    /// Closes the window, empties the queue while decrementing the counter once per item, and
    /// clears the confirmed state, so the next Update sends a fresh load because sessionRequested
    /// is false again.
    /// </summary>
    public static void ResetSession()
    {
        ClosePanel();
        while (received.TryDequeue(out _)) Interlocked.Decrement(ref queued);
        Interlocked.Exchange(ref overflow, 0);
        EquipmentVisuals.ResetSession();
        if (instance != null)
        {
            instance.hash = null;
            instance.pending = false;
            instance.draft = instance.submitted = null;
            instance.confirmedPresets.Clear();
            instance.dirty = false;
            instance.sessionRequested = false;
            instance.nextSync = 0f;
        }
    }

    /// <summary>
    /// Returns false without an instance, a connection or the design permission, or when OpenWindow
    /// finds an empty catalog.
    /// </summary>
    public static bool Open(string bodyKey = null, string itemKey = null, string hand = "main_hand")
    {
        if (instance == null || !GameClient.IsConnected || !ClientPermissions.Has("world.design"))
            return false;
        return instance.OpenWindow(bodyKey, itemKey, hand);
    }

    public static void ClosePanel() { if (instance != null) instance.Close(); }

    #region lifecycle
    /// <summary>
    /// Keeps the first panel; a later one destroys itself so the static members always point at the
    /// same object.
    /// </summary>
    private void Awake()
    {
        if (instance != null && instance != this) { Destroy(this); return; }
        instance = this;
    }

    /// <summary>
    /// Item visual changes call RefreshItemTint while the component is enabled.
    /// </summary>
    private void OnEnable() => ItemVisualRuntime.Changed += RefreshItemTint;

    private void OnDisable() => ItemVisualRuntime.Changed -= RefreshItemTint;

    /// <summary>
    /// Reapplies the draft so the open preview matches after item visuals change.
    /// </summary>
    private void RefreshItemTint()
    {
        if (IsOpen && draft != null && visual != null) EquipmentVisuals.Apply(visual, draft);
    }

    /// <summary>
    /// A duplicate destroyed in Awake is not the instance and returns here without touching the
    /// shared state.
    /// </summary>
    private void OnDestroy()
    {
        if (instance != this) return;
        Close();
        instance = null;
    }

    /// <summary>
    /// Lists only bodies whose asset is already in the memory cache as a GameObject, and sorts item
    /// keys ordinally. Cursor and input setup happens only on the first open; calling it again
    /// while open just reselects body, item and slot.
    /// </summary>
    private bool OpenWindow(string bodyKey, string itemKey, string hand)
    {
        bodies = CharacterPreviewCatalog.AvailableBodies(path => AssetCache.Memory.TryGetValue(path, out var asset) &&
            asset is GameObject);
        items = EquipmentCatalog.All.Select(entry => entry.ItemKey).OrderBy(key => key, StringComparer.Ordinal).ToArray();
        if (bodies.Length == 0 || items.Length == 0)
        {
            status = "equipment_fitting_catalog_unavailable";
            return false;
        }
        if (!IsOpen)
        {
            if (ClickToBuild.buildModeEnabled) ClickToBuild.ToggleMode();
            ClientInputFocus.PrepareModalSwitch(true);
            previousLock = Cursor.lockState;
            previousVisible = Cursor.visible;
            IsOpen = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        // Falls back from the requested body to the player's own body, then to the first listed
        // body; the item falls back to "Torch" and the slot to "main_hand".
        body = bodies.Contains(bodyKey) ? bodyKey : bodies.Contains(ownBody) ? ownBody : bodies[0];
        item = items.Contains(itemKey) ? itemKey : "Torch";
        slot = EquipmentKeys.IsSlot(hand) ? hand : "main_hand";
        LoadClips();
        LoadBody();
        // The load is sent only when no other request is in flight.
        if (!pending) Request(false);
        return true;
    }

    /// <summary>
    /// Destroys the visual before disposing the preview that shows it, drops unsaved edits, and
    /// restores the cursor saved on open; clearing keyboardControl takes focus off any text field.
    /// </summary>
    private void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        DestroyVisual();
        preview.Dispose();
        currentClip = null;
        draft = null;
        dirty = false;
        tintTargets = EquipmentVisuals.TintTargets(visual);
        tintTarget = 0;
        ClientWindowLayout.Release(WindowId);
        ClientInputFocus.ConsumeGameplayFrame();
        ClientInputFocus.RestoreCursor(previousLock, previousVisible);
        GUIUtility.keyboardControl = 0;
    }

    /// <summary>
    /// Reads the clip catalog from the memory cache. For each library whose controller is cached as
    /// a RuntimeAnimatorController, it adds its distinct non-null clips under
    /// "libraryKey/clipName", then sorts ordinally so the list order is stable.
    /// </summary>
    private void LoadClips()
    {
        clips.Clear();
        TextAsset asset = AssetCache.Memory.TryGetValue("assets/thirdparty/quaternius/animationcatalog.json", out var value)
            ? value as TextAsset : null;
        if (asset == null) { status = "equipment_fitting_animation_catalog_missing"; return; }
        try
        {
            foreach (var library in AnimationPreviewCatalog.Parse(asset.text).Libraries)
            {
                if (!AssetCache.Memory.TryGetValue(library.Controller, out var controllerValue) ||
                    !(controllerValue is RuntimeAnimatorController controller)) continue;
                foreach (AnimationClip clip in controller.animationClips.Where(c => c != null).Distinct())
                    clips.Add((library.Key + "/" + clip.name, clip));
            }
            clips.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        }
        catch (FormatException) { status = "equipment_fitting_animation_catalog_invalid"; }
    }

    /// <summary>
    /// Keeps the current clip, time and pause state across a body change. The time is clamped to
    /// the clip length, so 3.2 s on a 2.5 s clip becomes 2.5 s. With no kept clip it takes the
    /// first clip named "Idle_Loop". If the body fails to load, it returns before SelectItem and no
    /// visual is created.
    /// </summary>
    private void LoadBody()
    {
        var keepClip = currentClip;
        var keepTime = playTime;
        var keepPaused = paused;
        DestroyVisual();
        if (!preview.Load(body, body == ownBody ? appearance : DefaultAppearance(body)))
        {
            status = "equipment_fitting_body_missing";
            return;
        }
        currentClip = keepClip != null ? keepClip :
            clips.Select(c => c.Clip).FirstOrDefault(c => c.name == "Idle_Loop");
        if (currentClip != null)
        {
            if (!preview.Play(currentClip)) status = "equipment_fitting_animation_unavailable";
            else
            {
                playTime = Mathf.Clamp(keepTime, 0f, currentClip.length);
                paused = keepPaused;
                preview.Evaluate(playTime);
            }
        }
        SelectItem();
    }

    /// <summary>
    /// Serializes an appearance with only Body set, then sets each other option field to its first
    /// listed value, and returns compact JSON.
    /// </summary>
    private static string DefaultAppearance(string bodyKey)
    {
        var values = JObject.FromObject(new CharacterAppearance { Body = bodyKey });
        foreach (var option in CharacterAppearanceCatalog.Options(bodyKey))
            if (option.Field != nameof(CharacterAppearance.Body) && option.Values.Length > 0)
                values[option.Field] = option.Values[0];
        return values.ToString(Formatting.None);
    }

    /// <summary>
    /// Resolve produces the draft and the basis key, and Create attaches a new visual to the
    /// preview's animator. dirty is cleared because the draft now holds the resolved preset, which
    /// throws away unsaved edits. The fields, the tint target list and the pose are then rebuilt to
    /// match.
    /// </summary>
    private void SelectItem()
    {
        DestroyVisual();
        draft = EquipmentVisuals.Resolve(preview.ModelAnimator, body, item, slot, out basis);
        visual = EquipmentVisuals.Create(preview.ModelAnimator, item, slot);
        if (visual == null) status = "equipment_fitting_item_or_humanoid_unavailable";
        else
        {
            EquipmentVisuals.Apply(visual, draft);
            if (item == "Torch") PropFireEffects.Attach(visual, false, 0);
            preview.IncludeVisual(visual);
        }
        dirty = false;
        SyncFields();
        tintTargets = EquipmentVisuals.TintTargets(visual);
        tintTarget = 0;
        RebuildPose();
    }

    /// <summary>
    /// A pose exists only for the Torch with TorchPose enabled and a visual present; otherwise it
    /// stays null.
    /// </summary>
    private void RebuildPose()
    {
        pose?.Dispose();
        pose = null;
        if (item == "Torch" && draft != null && draft.TorchPose && visual != null)
            pose = new EquipmentTorchPose(preview.ModelAnimator, body);
    }

    /// <summary>
    /// The pose is disposed first because it is built for the model the visual belongs to.
    /// Deactivating hides the object at once, since Unity's Destroy takes effect only at the end of
    /// the frame.
    /// </summary>
    private void DestroyVisual()
    {
        pose?.Dispose();
        pose = null;
        if (visual != null) { visual.SetActive(false); Destroy(visual); }
        visual = null;
    }
    #endregion

    /// <summary>
    /// Each frame handles networking first (background sync, queue drain, timeout), then, only
    /// while the window is open, checks whether to close and advances playback.
    /// </summary>
    private void Update()
    {
        // The first load of a session fires as soon as the game is connected and in Play; after
        // that, a reload follows 30 seconds after each request.
        if ((!sessionRequested || Time.unscaledTime >= nextSync) && !pending &&
            GameClient.IsConnected && UnitySceneManager.GameState == ForeverGameState.Play)
        { sessionRequested = true; Request(false); }
        // Exchange reads and clears the flag in one step; a dropped reply also ends the pending
        // request and clears the hash so a reload is needed.
        if (Interlocked.Exchange(ref overflow, 0) != 0) { status = "equipment_visual_response_queue_full"; pending = false; hash = null; }
        while (received.TryDequeue(out var document))
        {
            Interlocked.Decrement(ref queued);
            try
            {
                // A document without a hash is a refusal whose content is a JSON object with an
                // optional "error" key.
                if (string.IsNullOrEmpty(document.Hash))
                {
                    var refusal = JObject.Parse(document.Content ?? "{}");
                    status = refusal.Value<string>("error") ?? "equipment_visual_invalid_response";
                    pending = false;
                    hash = null;
                    continue;
                }
                // No content with a matching hash means the server's list has not changed. A save
                // is not settled this way, because its confirmation needs the content.
                if (document.Content == null && document.Hash == hash && !saving)
                {
                    pending = false;
                    status = "equipment_visual_unchanged";
                    continue;
                }
                var presets = EquipmentVisualPresets.Decode(document.Content ?? "");
                // Decodes first, then checks that the content's own hash equals the stated one; a
                // mismatch goes to the catch below as an invalid response.
                if (document.Hash != EquipmentVisualPresets.Hash(document.Content))
                    throw new FormatException("equipment_visual_hash_mismatch");
                EquipmentVisuals.SetConfirmed(presets);
                confirmedPresets = presets;
                hash = document.Hash;
                // Read before pending is cleared, since both flags are reset just below.
                bool wasSaving = pending && saving;
                pending = false;
                saving = false;
                // The save counts as confirmed only if the confirmed list holds the submitted
                // preset unchanged.
                if (wasSaving && !SubmittedConfirmed())
                {
                    // Another valid catalog may have been confirmed while this
                    // save was in flight.
                    status = "equipment_visual_confirmation_mismatch";
                    continue;
                }
                // The draft is refreshed from the confirmed list only if there are no unsaved
                // edits, or right after this panel's own save.
                if (IsOpen && draft != null && (!dirty || wasSaving)) SelectItem();
                status = wasSaving ? "equipment_visual_saved_in_bc" : "equipment_visual_loaded";
            }
            catch (Exception exception) when (exception is FormatException or JsonException)
            {
                pending = false;
                hash = null;
                status = "equipment_visual_invalid_response";
            }
        }
        // With no reply 25 seconds after sending, the request is given up and the hash cleared, so
        // the user must reload.
        if (pending && Time.unscaledTime - sentAt > 25f)
        {
            pending = false;
            hash = null;
            status = "equipment_visual_confirmation_timeout_reload";
        }
        if (!IsOpen) return;
        // Closes if the connection, the Play state or the design permission goes away.
        if (!GameClient.IsConnected || UnitySceneManager.GameState != ForeverGameState.Play ||
            !ClientPermissions.Has("world.design")) { Close(); return; } // world may change; no stale tool
        if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
        // Advances the time only when not paused, but evaluates every frame so that slider
        // scrubbing shows even while paused.
        if (currentClip != null)
        {
            bool ended = false;
            if (!paused) playTime = AnimationPreviewCatalog.Advance(playTime, Time.unscaledDeltaTime,
                currentClip.length, loop, ref ended);
            preview.Evaluate(playTime);
        }
    }

    /// <summary>
    /// Runs after the animation is sampled in Update: the preview's own late step comes first, then
    /// the torch arm pose, which gets zero delta while paused, and framing comes last so it sees
    /// the final pose.
    /// </summary>
    private void LateUpdate()
    {
        if (!IsOpen) return;
        preview.LateUpdate();
        pose?.Evaluate(slot == "main_hand", slot == "off_hand",
            paused ? 0f : Time.unscaledDeltaTime);
        preview.UpdateFraming();
    }

    #region editor operations
    /// <summary>
    /// Resets to the clip's start and unpauses; if the preview cannot play the clip, the current
    /// clip stays.
    /// </summary>
    private void Play(AnimationClip clip)
    {
        if (!preview.Play(clip)) { status = "equipment_fitting_animation_unavailable"; return; }
        currentClip = clip;
        playTime = 0f;
        paused = false;
        preview.Evaluate(0f);
    }

    /// <summary>
    /// Allows one request at a time. A save sends a copy of the draft with the current hash, and a
    /// load sends null content with the same hash. submitted is copied before sending so the reply
    /// can be compared with what was sent. If sending throws, pending is cleared and only the
    /// exception type name is logged.
    /// </summary>
    private void Request(bool save)
    {
        if (pending || !GameClient.IsConnected) return;
        pending = true; saving = save; sentAt = Time.unscaledTime; nextSync = Time.unscaledTime + 30f;
        status = save ? "equipment_visual_saving" : "equipment_visual_loading";
        try
        {
            if (save) submitted = draft!.Copy();
            GameClient.NetworkClient.Send(new NetworkPacket
            {
                PacketType = save ? (int)PacketType.SETTINGS_ACK : (int)PacketType.SETTINGS_DOCUMENTS,
                PacketData = SettingsSync.Encode(new[] { new SettingsDocumentData
                {
                    Name = "equipment_visual_presets", Hash = hash ?? "",
                    Content = save ? EquipmentVisualPresets.Encode(new[] { draft!.Copy() }) : null
                } })
            });
        }
        catch (Exception exception) { pending = false; status = "equipment_visual_send_failed"; Debug.LogError("[EquipmentFitting] " + exception.GetType().Name); }
    }

    /// <summary>
    /// True when nothing was submitted. Otherwise it finds the confirmed preset with the submitted
    /// key and compares the encoded forms, so every field must match.
    /// </summary>
    private bool SubmittedConfirmed()
    {
        if (submitted == null) return true;
        var confirmed = confirmedPresets.SingleOrDefault(p => EquipmentVisualPresets.Key(p) ==
            EquipmentVisualPresets.Key(submitted));
        return confirmed != null && EquipmentVisualPresets.Encode(new[] { confirmed }) ==
            EquipmentVisualPresets.Encode(new[] { submitted });
    }

    /// <summary>
    /// Needs a draft, a visual, the permission, a confirmed hash and no request in flight; the
    /// fields are applied before sending. Returns pending, which is false if the send failed.
    /// </summary>
    private bool Save(out string error)
    {
        error = "";
        if (draft == null || visual == null || !ClientPermissions.Has("world.design"))
        { error = "equipment_visual_permission_or_visual_missing"; return false; }
        if (pending || hash == null) { error = "equipment_visual_reload_required"; return false; }
        if (!ReadFields()) { error = "equipment_visual_invalid_preset"; return false; }
        Request(true);
        return pending;
    }

    /// <summary>
    /// Writes the draft into the nine text fields; for example i = 7 reads Scale[1].
    /// </summary>
    private void SyncFields()
    {
        if (draft == null) return;
        for (int i = 0; i < 9; i++) fields[i] = Number(i < 3 ? draft.Position[i] : i < 6 ?
            draft.Rotation[i - 3] : draft.Scale[i - 6]);
    }

    /// <summary>
    /// Invariant culture, up to four decimals: 0.123456 becomes "0.1235" and 2 becomes "2".
    /// </summary>
    private static string Number(float value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses all nine fields into a copy and validates it, and only then replaces the draft and
    /// applies it. Any unparseable field or validation failure leaves the draft as it was.
    /// </summary>
    private bool ReadFields()
    {
        if (draft == null) return false;
        var next = draft.Copy();
        for (int i = 0; i < 9; i++)
        {
            if (!float.TryParse(fields[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return false;
            if (i < 3) next.Position[i] = value;
            else if (i < 6) next.Rotation[i - 3] = value;
            else next.Scale[i - 6] = value;
        }
        try { EquipmentVisualPresets.Validate(next); } catch (FormatException) { return false; }
        draft = next;
        EquipmentVisuals.Apply(visual, draft);
        return true;
    }
    #endregion

    /// <summary>
    /// The window is at most 1360 by 820, keeping 12 px from each screen edge, and
    /// ClientWindowLayout is given a minimum of 1080 by 680. Lists and editor controls are disabled
    /// while a request is in flight.
    /// </summary>
    private void OnGUI()
    {
        if (!IsOpen) return;
        float width = Mathf.Min(1360, Screen.width - 24), height = Mathf.Min(820, Screen.height - 24);
        Rect window = ClientWindowLayout.Apply(WindowId,
            new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height),
            new Vector2(1080f, 680f));
        UiTheme.DrawPanel(window, UiTheme.PanelBackground, true);
        GUI.Label(new Rect(window.x + 8f, window.y + 2f, window.width - 16f, 22f),
            Localization.Ui("equipment_fitting_title"));
        GUILayout.BeginArea(new Rect(window.x + 8f, window.y + 22f,
            window.width - 16f, window.height - 22f - 18f));
        GUILayout.BeginHorizontal();
        bool enabled = GUI.enabled;
        GUI.enabled = enabled && !pending;

        GUILayout.BeginVertical(GUILayout.Width(window.width * .22f));
        GUILayout.Label(Localization.Ui("equipment_fitting_bodies") + " (" + bodies.Length + ")");
        bodyFilter = GUILayout.TextField(bodyFilter, 64);
        bodyScroll = GUILayout.BeginScrollView(bodyScroll, GUILayout.Height(height * .25f));
        // Clicking a different body reloads the model; clicking the current one does nothing.
        foreach (string key in CharacterPreviewCatalog.Filter(bodies, bodyFilter))
            if (AssetPreviewResolver.Button(AssetPreviewResolver.Asset(CharacterBodyAssets.AssetPath(key),
                (key == body ? "> " : "") + key), null) && key != body) { body = key; LoadBody(); }
        GUILayout.EndScrollView();
        showBodyInfo = GUILayout.Toggle(showBodyInfo, Localization.Ui("designer_model_info") + " · " + body,
            GUI.skin.button);
        if (showBodyInfo) GUILayout.TextArea(AssetPreviewResolver.Details(CharacterBodyAssets.AssetPath(body)),
            GUILayout.Height(100f));
        GUILayout.Label(Localization.Ui("equipment_fitting_items") + " (" + items.Length + ")");
        itemFilter = GUILayout.TextField(itemFilter, 64);
        itemScroll = GUILayout.BeginScrollView(itemScroll);
        foreach (string key in items.Where(key => key.IndexOf(itemFilter,
            StringComparison.OrdinalIgnoreCase) >= 0))
            if (AssetPreviewResolver.Button(AssetPreviewResolver.Item(key,
                (key == item ? "> " : "") + key), null) && key != item)
            { item = key; SelectItem(); }
        GUILayout.EndScrollView();
        showItemInfo = GUILayout.Toggle(showItemInfo, Localization.Ui("designer_model_info") + " · " +
            Localization.Item(item), GUI.skin.button);
        if (showItemInfo) GUILayout.TextArea(AssetPreviewResolver.ItemDetails(item), GUILayout.Height(100f));
        GUILayout.EndVertical();

        GUILayout.BeginVertical(GUILayout.Width(window.width * .43f));
        // Square preview of at least 240 px, otherwise the smaller of the column width minus 28
        // and 57% of the window height. For a 1360 by 820 window this gives min(556.8, 467.4) =
        // 467.4.
        float size = Mathf.Max(240f, Mathf.Min(window.width * .43f - 28f, window.height * .57f));
        previewRect = GUILayoutUtility.GetRect(size, size, GUILayout.ExpandWidth(true), GUILayout.Height(size));
        preview.Draw(previewRect);
        GUILayout.Label(Localization.Ui("character_preview_rotate"));
        GUILayout.Label(Localization.Ui("equipment_fitting_zoom_hint"));
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(Localization.Ui("equipment_fitting_focus_hand")))
        {
            // Centers the hand for the current slot and sets a fixed 3x zoom.
            preview.FocusHand(slot == "main_hand");
            preview.SetZoom(3.0f);
        }
        if (GUILayout.Button(Localization.Ui("equipment_fitting_frame_body"))) preview.ResetFraming();
        GUILayout.EndHorizontal();
        // Same 0.6-10 range as the probe's zoom command.
        preview.SetZoom(GUILayout.HorizontalSlider(preview.Zoom, .6f, 10f));
        GUILayout.BeginHorizontal();
        paused = GUILayout.Toggle(paused, Localization.Ui("equipment_fitting_pause"));
        loop = GUILayout.Toggle(loop, Localization.Ui("animation_preview_loop"));
        if (GUILayout.Button(Localization.Ui("equipment_fitting_restart")) && currentClip != null) Play(currentClip);
        GUILayout.EndHorizontal();
        if (currentClip != null)
        {
            GUILayout.Label(currentClip.name + " " + Number(playTime) + "/" + Number(currentClip.length));
            // Scrubbing sets the time, and Update samples it next frame.
            playTime = GUILayout.HorizontalSlider(playTime, 0f, currentClip.length);
        }
        animationFilter = GUILayout.TextField(animationFilter, 64);
        animationScroll = GUILayout.BeginScrollView(animationScroll);
        foreach ((string name, AnimationClip clip) in clips)
            if (name.IndexOf(animationFilter, StringComparison.OrdinalIgnoreCase) >= 0 &&
                GUILayout.Button(name))
                Play(clip);
        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        GUILayout.BeginVertical();
        editorScroll = GUILayout.BeginScrollView(editorScroll);
        if (draft != null)
        {
            // The toolbar shows index 0 only for "main_hand"; any other slot shows as "off_hand",
            // and a change rebuilds the item through SelectItem.
            int selected = GUILayout.Toolbar(slot == "main_hand" ? 0 : 1,
                new[] { "main_hand", "off_hand" });
            string nextSlot = selected == 0 ? "main_hand" : "off_hand";
            if (slot != nextSlot) { slot = nextSlot; SelectItem(); }
            bool changed = false;
            string[] groups = { "position", "rotation", "scale" };
            for (int group = 0; group < 3; group++)
            {
                GUILayout.Label(Localization.Ui("equipment_fitting_" + groups[group]));
                for (int axis = 0; axis < 3; axis++)
                {
                    int index = group * 3 + axis;
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("XYZ"[axis].ToString(), GUILayout.Width(18));
                    string next = GUILayout.TextField(fields[index], 16, GUILayout.Width(65));
                    if (next != fields[index]) { fields[index] = next; changed = true; }
                    // Slider ranges are position -2..2, rotation -180..180 and scale 0.01..10;
                    // unparseable text reads as 0.
                    float min = group == 0 ? -2f : group == 1 ? -180f : .01f;
                    float max = group == 0 ? 2f : group == 1 ? 180f : 10f;
                    float.TryParse(fields[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var value);
                    float slider = GUILayout.HorizontalSlider(value, min, max);
                    // The text is overwritten only when the slider moved, not just because the
                    // typed value is out of range: typing "250" for rotation clamps to 180, the
                    // slider also returns 180, and the text stays "250".
                    if (Mathf.Abs(slider - Mathf.Clamp(value, min, max)) > 0.00001f)
                    { fields[index] = Number(slider); changed = true; }
                    GUILayout.EndHorizontal();
                }
            }
            // Any edit marks the draft dirty and applies it through ReadFields; invalid text keeps
            // the last valid draft and shows an error.
            if (changed)
            {
                dirty = true;
                if (!ReadFields()) status = "equipment_visual_invalid_preset";
            }
            GUILayout.Label(Localization.Ui("equipment_fitting_material_target"));
            if (tintTargets.Count > 0)
            {
                GUILayout.BeginHorizontal();
                // Cycles through count + 1 positions, where 0 is all materials. With 3 targets,
                // "<" from 0 gives (0 + 3) % 4 = 3 and ">" from 3 gives 4 % 4 = 0.
                if (GUILayout.Button("<", GUILayout.Width(28))) tintTarget = (tintTarget + tintTargets.Count) %
                    (tintTargets.Count + 1);
                GUILayout.Label(tintTarget == 0 ? Localization.Ui("equipment_fitting_all_materials") :
                    tintTargets[tintTarget - 1].Label, new GUIStyle(GUI.skin.label) { wordWrap = true });
                if (GUILayout.Button(">", GUILayout.Width(28))) tintTarget = (tintTarget + 1) %
                    (tintTargets.Count + 1);
                GUILayout.EndHorizontal();
            }
            var selectedMaterial = tintTarget == 0 ? null : draft.Materials.FirstOrDefault(t =>
                t.Path == tintTargets[tintTarget - 1].Path && t.Material == tintTargets[tintTarget - 1].Material);
            // tint points at the array stored in the draft, so the channel sliders below edit the
            // draft in place.
            float[] tint = tintTarget == 0 ? draft.Tint : selectedMaterial?.Color;
            bool enabledTint = GUILayout.Toggle(tint != null, Localization.Ui("equipment_fitting_tint"));
            // Enabling starts from opaque white. For the whole item this sets draft.Tint; for one
            // material it removes any existing entry and adds a new one when enabling.
            if (enabledTint != (tint != null) && EquipmentVisuals.SupportsTint(visual))
            {
                tint = enabledTint ? new[] { 1f, 1f, 1f, 1f } : null;
                if (tintTarget == 0) draft.Tint = tint;
                else if (selectedMaterial != null) draft.Materials.Remove(selectedMaterial);
                if (tintTarget > 0 && tint != null)
                    draft.Materials.Add(new EquipmentMaterialTint
                        { Path = tintTargets[tintTarget - 1].Path,
                          Material = tintTargets[tintTarget - 1].Material, Color = tint });
                dirty = true;
                EquipmentVisuals.Apply(visual, draft);
            }
            if (!EquipmentVisuals.SupportsTint(visual)) GUILayout.Label(Localization.Ui(
                "equipment_fitting_tint_unavailable"));
            if (tint != null)
                for (int channel = 0; channel < 4; channel++)
                {
                    GUILayout.Label("RGBA"[channel] + ": " + Number(tint[channel]));
                    float value = GUILayout.HorizontalSlider(tint[channel], 0f, 1f);
                    if (value != tint[channel]) { tint[channel] = value; dirty = true; EquipmentVisuals.Apply(visual, draft); }
                }
            if (item == "Torch")
            {
                bool enabledPose = GUILayout.Toggle(draft.TorchPose,
                    Localization.Ui("equipment_fitting_torch_arm_pose"));
                if (enabledPose != draft.TorchPose)
                {
                    draft.TorchPose = enabledPose;
                    dirty = true;
                    RebuildPose();
                }
                // Shows the pose's own status key, or a disabled key when no pose exists.
                GUILayout.Label(Localization.Ui(pose == null ? "equipment_torch_pose_disabled" :
                    pose.Status));
            }
            GUILayout.Label(Localization.Ui(basis), new GUIStyle(GUI.skin.label) { wordWrap = true });
        }
        GUILayout.EndScrollView();
        // Save needs a confirmed hash, no request in flight and a visual; reload needs only no
        // request in flight.
        GUI.enabled = enabled && !pending && hash != null && visual != null;
        if (GUILayout.Button(Localization.Ui("equipment_fitting_save_bc")) && !Save(out string error))
            status = error;
        GUI.enabled = enabled && !pending;
        if (GUILayout.Button(Localization.Ui("equipment_fitting_reload_bc"))) Request(false);
        GUI.enabled = enabled;
        if (GUILayout.Button(Localization.Ui("close"))) Close();
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
        // A leading "* " marks unsaved edits.
        GUILayout.Label((dirty ? "* " : "") + Localization.Ui(status), new GUIStyle(GUI.skin.label) { wordWrap = true });
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(window);
    }

    #region command harness
    /// <summary>
    /// Returns true on success and otherwise fills error. "select a b" is rewritten to "a b". The
    /// form (error = message) == null stores the message and evaluates to false, since the message
    /// is never null. open, close, confirmed and preset work while the window is closed; every
    /// later command needs it open, permitted and idle.
    /// </summary>
    public static bool RunProbe(string[] args, out string error)
    {
        error = "";
        if (instance == null || args == null) { error = "equipment_fitting_unavailable"; return false; }
        var panel = instance;
        if (args.Length == 3 && args[0] == "select") args = new[] { args[1], args[2] };
        if (args.Length == 1 && args[0] == "open") return Open(null, null);
        if (args.Length == 1 && args[0] == "close") { ClosePanel(); return true; }
        // Passes when a hash is confirmed, nothing is in flight and the last submitted preset
        // matches the confirmed one.
        if (args.Length == 1 && args[0] == "confirmed") return panel.hash != null && !panel.pending &&
            panel.SubmittedConfirmed() ? true : (error = DiagnosticSnapshot) == null;
        // Passes when a confirmed preset exists for the given body, item and slot.
        if (args.Length == 4 && args[0] == "preset")
            return panel.hash != null && panel.confirmedPresets.Any(p =>
                p.Body == args[1] && p.Item == args[2] && p.Slot == args[3]) ? true :
                (error = "equipment_visual_confirmed_preset_missing") == null;
        if (!IsOpen || !ClientPermissions.Has("world.design"))
        { error = "equipment_fitting_not_open"; return false; }
        if (panel.pending) { error = "equipment_visual_request_pending"; return false; }
        if (args.Length == 1 && args[0] == "reload") { panel.Request(false); return panel.pending; }
        if (args.Length == 1 && args[0] == "save") return panel.Save(out error);
        // Body, item and slot commands accept only listed values and report whether the preview or
        // visual exists afterward.
        if (args.Length == 2 && args[0] == "body" && panel.bodies.Contains(args[1]))
        { panel.body = args[1]; panel.LoadBody(); return panel.preview.Texture != null; }
        if (args.Length == 2 && args[0] == "item" && panel.items.Contains(args[1]))
        { panel.item = args[1]; panel.SelectItem(); return panel.visual != null; }
        if (args.Length == 2 && args[0] == "slot" && EquipmentKeys.IsSlot(args[1]))
        { panel.slot = args[1]; panel.SelectItem(); return panel.visual != null; }
        // An unknown clip name falls through to the generic failure message at the end.
        if (args.Length == 2 && args[0] == "clip")
        {
            var clip = panel.clips.FirstOrDefault(c => c.Name == args[1]).Clip;
            if (clip != null)
            {
                panel.Play(clip);
                return panel.currentClip == clip;
            }
        }
        if (args.Length == 2 && args[0] == "pause" && bool.TryParse(args[1], out var pause))
        { panel.paused = pause; return true; }
        if (args.Length == 2 && args[0] == "loop" && bool.TryParse(args[1], out var loop))
        { panel.loop = loop; return true; }
        // Zoom must be a number in 0.6-10, and NaN is rejected.
        if (args.Length == 2 && args[0] == "zoom" && float.TryParse(args[1], NumberStyles.Float,
            CultureInfo.InvariantCulture, out var zoom) && !float.IsNaN(zoom) && zoom >= 0.6f && zoom <= 10f)
        { panel.preview.SetZoom(zoom); return true; }
        if (args.Length == 1 && args[0] == "focus-hand")
        {
            panel.preview.FocusHand(panel.slot == "main_hand");
            panel.preview.SetZoom(3f);
            return panel.preview.FocusCentered ? true : (error =
                "equipment_fitting_hand_not_centered:" + panel.preview.FocusViewport) == null;
        }
        if (args.Length == 1 && args[0] == "hand-centered")
            return panel.preview.FocusCentered ? true : (error =
                "equipment_fitting_hand_not_centered:" + panel.preview.FocusViewport) == null;
        if (args.Length == 2 && args[0] == "base-clip")
            return panel.currentClip != null && panel.currentClip.name == args[1] ? true :
                (error = "equipment_fitting_base_clip:" + (panel.currentClip?.name ?? "none")) == null;
        if (args.Length == 1 && args[0] == "frame-body") { panel.preview.ResetFraming(); return true; }
        if (args.Length == 1 && args[0] == "preview-size")
            return panel.previewRect.width >= 240f && panel.previewRect.height >= 240f ? true :
                ((error = "equipment_fitting_preview_too_small:" + panel.previewRect.width + "x" +
                    panel.previewRect.height) == null);
        // Seeks only within 0 to the current clip's length and samples that time at once.
        if (args.Length == 2 && args[0] == "seek" && panel.currentClip != null && float.TryParse(args[1],
            NumberStyles.Float, CultureInfo.InvariantCulture, out var seek) && !float.IsNaN(seek) &&
            seek >= 0f && seek <= panel.currentClip.length)
        { panel.playTime = seek; panel.preview.Evaluate(seek); return true; }
        // Index 0 selects all materials, and 1 to count selects one target.
        if (args.Length == 2 && args[0] == "material" && int.TryParse(args[1], out var material) &&
            material >= 0 && material <= panel.tintTargets.Count)
        { panel.tintTarget = material; return true; }
        if (args.Length == 2 && args[0] == "pose" && bool.TryParse(args[1], out var pose) && panel.draft != null)
        { panel.draft.TorchPose = pose; panel.dirty = true; panel.RebuildPose(); return true; }
        // Takes nine values in field order (position, rotation, scale); if they fail to read, it
        // reaches the generic failure message.
        if (args.Length == 10 && args[0] == "transform")
        {
            Array.Copy(args, 1, panel.fields, 0, 9);
            panel.dirty = true;
            if (panel.ReadFields()) return true;
        }
        // Each of the four channels must parse and lie in 0..1. A single-material tint replaces
        // any existing entry for that path and material.
        if (args.Length == 5 && args[0] == "tint" && panel.draft != null &&
            EquipmentVisuals.SupportsTint(panel.visual))
        {
            var values = new float[4];
            for (int i = 0; i < 4; i++)
            {
                if (!float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]) ||
                    float.IsNaN(values[i]) || values[i] < 0f || values[i] > 1f)
                { error = "equipment_visual_invalid_tint"; return false; }
            }
            if (panel.tintTarget == 0) panel.draft.Tint = values;
            else
            {
                var selected = panel.tintTargets[panel.tintTarget - 1];
                panel.draft.Materials.RemoveAll(t => t.Path == selected.Path && t.Material == selected.Material);
                panel.draft.Materials.Add(new EquipmentMaterialTint
                    { Path = selected.Path, Material = selected.Material, Color = values });
            }
            panel.dirty = true;
            EquipmentVisuals.Apply(panel.visual, panel.draft);
            return true;
        }
        if (args.Length == 1 && args[0] == "visual" && panel.visual != null) return true;
        // Passes only when the pose exists, is ready and has measurements.
        if (args.Length == 1 && args[0] == "torch-pose" && panel.pose != null && panel.pose.Ready &&
            panel.pose.HasMeasurements) return true;
        // Checks a torch pose on another player's rendered equipment, identified by a GUID.
        if (args.Length == 3 && args[0] == "runtime-torch" && Guid.TryParse(args[1], out var player))
            return CharacterEquipmentRenderer.TryTorchPose(player, args[2], out error);
        // No command matched or a check failed; the message repeats the arguments and the
        // diagnostic snapshot.
        error = "equipment_fitting_probe_failed: " + string.Join(" ", args) + "; " + DiagnosticSnapshot;
        return false;
    }
    #endregion
}
