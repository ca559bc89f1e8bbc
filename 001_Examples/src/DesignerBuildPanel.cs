/*
 * Runs the in-game designer panel, where a player with the "world.design" permission picks
 * buildable assets, edits a placement transform and keeps named per-asset presets in one document
 * stored on the server. Every static member works on the single live instance set in Awake; Draw
 * renders it each GUI pass, and HandleWheel and HandleRotationKey change the selection or the
 * transform when CanAdjust allows. The editable text fields hold the real values: ReadDraft parses
 * them into draft, and SyncFields writes draft back into them. Request sends a reload or a save,
 * Receive queues the matching reply, and Update applies it only when its hash checks out. RunProbe
 * drives the same paths from text commands, and ProbeWorkflow runs a self-test that restores all
 * panel state afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using forever.Networking.Assets;
using forever.RuntimeSupport;
using forever.RuntimeSupport.Unity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public sealed class DesignerBuildPanel : MonoBehaviour
{
    /// <summary>
    /// The most recent Awake sets this; OnDestroy clears it only when the destroyed component is
    /// still the registered one.
    /// </summary>
    static DesignerBuildPanel instance;
    /// <summary>
    /// Receive fills this queue and Update drains it; Receive caps it at 8 entries and drops
    /// anything beyond that.
    /// </summary>
    readonly ConcurrentQueue<SettingsDocumentData> received = new ConcurrentQueue<SettingsDocumentData>();
    /// <summary>
    /// Holds the whole preset document for every asset; the window and the load/delete probes
    /// filter it by draft.Asset.
    /// </summary>
    List<PlacementPreset> presets = new List<PlacementPreset>();
    PlacementPreset draft = new PlacementPreset();
    /// <summary>
    /// A null hash means no confirmed document, and saving or deleting presets needs one. status
    /// holds a localization key or a raw error message that the window shows.
    /// </summary>
    string hash, query = "", category = "", presetName = "", status = "";
    /// <summary>
    /// Request sets pending and sentAt; a reply in Update, the 25-second timeout or ResetSession
    /// clears pending.
    /// </summary>
    bool pending;
    float sentAt;
    /// <summary>
    /// These strings are what the user edits; draft only gets their values once ReadDraft parses
    /// them.
    /// </summary>
    string scaleText = "1", heightText = "0", yawText = "0", pitchText = "0", rollText = "0";
    /// <summary>
    /// Set from the focused control's name at the end of each DrawWindow pass; while true,
    /// CanAdjust blocks the wheel and key shortcuts.
    /// </summary>
    public static bool IsEditingText { get; private set; }
    Vector2 scroll, presetScroll;
    /// <summary>
    /// Cached visible rows (catalog index, asset name, label) for the current query and category,
    /// rebuilt by RefreshRows.
    /// </summary>
    readonly List<(int Index, string Name, string Label)> rows = new List<(int, string, string)>();
    ClickToBuild builder;
    IReadOnlyList<NetAssetData> cachedCatalog;
    /// <summary>
    /// Cache keys that RefreshRows compares so it can skip rebuilding rows.
    /// </summary>
    string cachedQuery, cachedCategory;
    /// <summary>
    /// Returns a copy, so callers cannot change the live draft through it.
    /// </summary>
    public static PlacementPreset Current => instance != null ? instance.draft.Copy() : new PlacementPreset();
    /// <summary>
    /// Calls ReadDraft, so a successful check also writes the parsed text values into draft.
    /// </summary>
    public static bool ValidDraft => instance != null && instance.ReadDraft();
    public static bool HasPendingRequest => instance != null && instance.pending;
    public static string DiagnosticSnapshot => instance == null ? "unavailable" : $"pending={instance.pending};status={instance.status};hash={instance.hash};presets={instance.presets.Count};asset={instance.draft.Asset};scale={instance.scaleText};height={instance.heightText};storage={instance.draft.Storage}";

    /// <summary>
    /// Runs one text command against the panel and returns false with a message in error when the
    /// command is unknown, malformed or rejected. "open" and "close" are handled before the pending
    /// check so they still work while a request is in flight; every later command is refused while
    /// one is pending.
    /// </summary>
    public static bool RunProbe(string[] args, out string error)
    {
        error = "";
        if (instance == null || !ClientPermissions.Has("world.design"))
        {
            error = "Designer permission/panel unavailable.";
            return false;
        }

        var panel = instance;
        // Toggles only when build mode is off, so a repeated "open" changes nothing.
        if (args.Length == 1 && args[0] == "open")
        {
            if (!ClickToBuild.buildModeEnabled) ClickToBuild.ToggleMode();
            return true;
        }

        if (args.Length == 1 && args[0] == "close")
        {
            if (ClickToBuild.buildModeEnabled) ClickToBuild.ToggleMode();
            return true;
        }

        if (panel.pending)
        {
            error = "Designer request pending.";
            return false;
        }

        if (args.Length == 1 && args[0] == "workflow") return panel.ProbeWorkflow(out error);
        if (args.Length == 1 && args[0] == "reload") { panel.Request(false); return true; }
        // Succeeds only after Update has accepted a server document and nothing has changed status
        // since then.
        if (args.Length == 1 && args[0] == "confirmed")
        {
            if (panel.hash != null && panel.status == "designer_presets_confirmed") return true;
            error = "No confirmed preset document: " + DiagnosticSnapshot;
            return false;
        }

        // Matches catalog names ending in "/<name>.prefab", ignoring case; zero or several
        // matches, or a null catalog, fall through to the error at the end.
        if (args.Length == 2 && args[0] == "select" && panel.builder.Buildable != null)
        {
            var matches = Enumerable.Range(0, panel.builder.Buildable.Count)
                .Where(i => panel.builder.Buildable[i].Name.EndsWith("/" + args[1] + ".prefab", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length == 1)
            {
                panel.builder.SelectAsset(matches[0]);
                return true;
            }
        }

        // Expects "transform scale height yaw pitch roll storage", for example "transform 1.5 0 90
        // 0 0 true". When ReadDraft rejects the values, the text fields keep them anyway and the
        // command falls through to the error.
        if (args.Length == 7 && args[0] == "transform" && bool.TryParse(args[6], out var storage))
        {
            panel.scaleText = args[1];
            panel.heightText = args[2];
            panel.yawText = args[3];
            panel.pitchText = args[4];
            panel.rollText = args[5];
            panel.draft.Storage = storage;
            if (panel.ReadDraft()) return true;
        }

        if (args.Length == 2 && args[0] == "save")
        {
            panel.presetName = args[1];
            return panel.SavePreset(out error);
        }

        // Looks up a preset for the asset currently in the draft by exact, case-sensitive name. A
        // delete removes it locally and then sends the shortened list as a save, which needs a
        // confirmed hash.
        if (args.Length == 2 && (args[0] == "load" || args[0] == "delete"))
        {
            var preset = panel.presets.SingleOrDefault(p => p.Asset == panel.draft.Asset && p.Name == args[1]);
            if (preset != null)
            {
                if (args[0] == "load")
                {
                    panel.draft = preset.Copy();
                    panel.SyncFields();
                    return true;
                }
                if (panel.hash != null)
                {
                    panel.presets.Remove(preset);
                    panel.Request(true);
                    return true;
                }
            }
        }

        // Every command that did not return above ends here, with the snapshot added to help with
        // diagnosis.
        error = "Invalid designer probe or draft: " + String.Join(" ", args) + "; " + DiagnosticSnapshot;
        return false;
    }

    /// <summary>
    /// Self-test of filtering, row order, wheel navigation, step application and the rotation keys
    /// against the real catalog. It records every field it touches and restores them in finally,
    /// whether it passes or fails. It sends no requests, so presets and hash stay as they were.
    /// </summary>
    bool ProbeWorkflow(out string error)
    {
        error = "";
        // At least two catalog entries are needed to test wrapping; catalogs above 20,000 entries
        // are refused.
        if (!CanAdjust || builder.Buildable == null || builder.Buildable.Count < 2 || builder.Buildable.Count > 20_000)
        {
            error = "Workflow probe blocked: mode=" + ClickToBuild.buildModeEnabled + ";builder=" + (builder != null) + ";catalog=" + (builder?.Buildable?.Count.ToString() ?? "null") +
                ";crafted=" + ClickToBuild.CraftedPlacementActive + ";blueprint=" + ClickToBuild.BlueprintModeEnabled + ";text=" + IsEditingText + ";gameplayBlocked=" +
                ClientInputFocus.BlocksGameplay + ";pointerOverWindow=" + ClientWindowLayout.PointerOverWindow +
                ". Keep designer mode open; move pointer outside UI windows, release text/modal focus, then retry after a frame.";
            return false;
        }

        var oldQuery = query;
        var oldCategory = category;
        var oldPresetName = presetName;
        var oldIndex = builder.SelectedIndex;
        var oldDraft = draft.Copy();
        // Array order matters: the finally block restores these values by position.
        var oldFields = new[] { scaleText, heightText, yawText, pitchText, rollText, yawStepText, heightStepText, loadedYawStep, loadedHeightStep, stepStatus };
        var oldCatalog = cachedCatalog;
        var oldCachedQuery = cachedQuery;
        var oldCachedCategory = cachedCategory;
        var oldRows = rows.ToArray();
        var oldScroll = scroll;
        var oldPresetScroll = presetScroll;
        float yawStep = 0f, heightStep = 0f;
        // Throwing sends a failed check straight to the catch block, which turns the message into
        // the probe error.
        void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
        try
        {
            var all = builder.Buildable.Select((asset, index) => (Index: index, Asset: asset.Name, Label: DesignerPlacement.Label(asset.Name), Category: DesignerPlacement.Category(asset.Name))).ToArray();
            // Picks the biggest category. OrderByDescending is stable, so on a tie the group met
            // first in the catalog wins.
            var categoryGroup = all.GroupBy(asset => asset.Category).OrderByDescending(items => items.Count()).First();
            Require(categoryGroup.Count() >= 2, "No category with at least two visible assets.");
            category = categoryGroup.Key;
            // Uses the first letter of a label in that group that also occurs in at least one
            // other label of the group. For labels "Oak" and "Pine", "O" is only in "Oak" and "P"
            // only in "Pine", so the query stays "" and, since IndexOf("") is 0, every label
            // matches.
            query = categoryGroup.Where(asset => asset.Label.Length > 0).Select(asset => asset.Label.Substring(0, 1))
                .FirstOrDefault(term => categoryGroup.Count(asset => asset.Label.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) >= 2) ?? "";
            // Builds the expected order independently (category ordinal, label ignoring case,
            // asset name ordinal, then index) so it can be checked against what
            // DesignerWorkflow.VisibleRows produced.
            var expected = all.Where(asset => asset.Category == category &&
                asset.Label.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(asset => asset.Category, StringComparer.Ordinal).ThenBy(asset => asset.Label, StringComparer.OrdinalIgnoreCase)
                .ThenBy(asset => asset.Asset, StringComparer.Ordinal).ThenBy(asset => asset.Index).Select(asset => asset.Index).ToArray();
            RefreshRows();
            Require(rows.Select(row => row.Index).SequenceEqual(expected), "Visible filtered/sorted row order differs.");
            Require(expected.Length >= 2, "Filtered list has fewer than two rows.");
            builder.SelectAsset(expected[0]);
            // Four steps: forward to the second row, back to the first, back again wrapping to the
            // last row, forward again wrapping to the first.
            Require(HandleWheel(1f, false, false) && builder.SelectedIndex == expected[1], "Forward wheel ignored visible order.");
            Require(HandleWheel(-1f, false, false) && builder.SelectedIndex == expected[0], "Backward wheel ignored visible order.");
            Require(HandleWheel(-1f, false, false) && builder.SelectedIndex == expected[expected.Length - 1], "Backward list wrap failed.");
            Require(HandleWheel(1f, false, false) && builder.SelectedIndex == expected[0], "Forward list wrap failed.");
            Require(DesignerWorkflow.TryStep("yawStep", UserSettings.Get("designer", "yawStep"), out yawStep), "Invalid account yaw step.");
            Require(DesignerWorkflow.TryStep("heightStep", UserSettings.Get("designer", "heightStep"), out heightStep), "Invalid account height step.");
            // Uses a fresh draft at zero yaw and height, so each wheel step can be compared with
            // the raw step value. The Selected call inside HandleWheel does nothing because the
            // asset already matches.
            draft = new PlacementPreset { Asset = builder.SelectedAssetName };
            SyncFields();
            // A wheel delta of 1 with control should add exactly one yaw step and leave height and
            // selection alone; the test expects a 180 step to end at -180.
            Require(HandleWheel(1f, true, false) && Mathf.Abs(draft.Yaw - (yawStep == 180f ? -180f : yawStep)) < .001f && draft.Height == 0f && builder.SelectedIndex == expected[0],
                "Ctrl wheel did not apply account yaw step only.");
            Require(HandleWheel(1f, false, true) && Mathf.Abs(draft.Height - heightStep) < .001f && builder.SelectedIndex == expected[0],
                "Alt wheel did not apply account height step only.");
            // Even positions turn +90 and odd positions -90; the pairs drive yaw, pitch and roll
            // in that order.
            var keys = new[] { KeyCode.Insert, KeyCode.Delete, KeyCode.Home, KeyCode.End, KeyCode.PageUp, KeyCode.PageDown };
            for (var index = 0; index < keys.Length; index++)
            {
                draft.Yaw = draft.Pitch = draft.Roll = 0f;
                SyncFields();
                var expectedStep = index % 2 == 0 ? 90 : -90f;
                Require(HandleRotationKey(keys[index]), "Rotation key was not consumed: " + keys[index]);
                Require((draft.Yaw == (index < 2 ? expectedStep : 0f)) &&
                    (draft.Pitch == (index >= 2 && index < 4 ? expectedStep : 0f)) &&
                    (draft.Roll == (index >= 4 ? expectedStep : 0f)), "Wrong axis/sign for " + keys[index]);

                // Checks wrap-around: 179 + 90 = 269 should become -91, and -179 - 90 = -269
                // should become 91.
                draft.Yaw = draft.Pitch = draft.Roll = index % 2 == 0 ? 179f : -179f;
                SyncFields();
                Require(HandleRotationKey(keys[index]), "Wrap key was not consumed: " + keys[index]);
                var expectedWrap = index % 2 == 0 ? -91f : 91f;
                Require((index < 2 ? draft.Yaw : index < 4 ? draft.Pitch : draft.Roll) == expectedWrap,
                    "Angle wrap failed for " + keys[index]);
                // Makes sure SyncFields wrote text that ReadDraft still accepts.
                Require(ReadDraft(), "Key operation left invalid transform fields.");
            }
            return true;
        }
        catch (Exception ex)
        {
            error = "Designer workflow probe failed: " + ex.Message;
            return false;
        }
        finally
        {
            // Selection is restored first, so the draft and text fields assigned afterwards win
            // over anything the selection change touches.
            builder.SelectAsset(oldIndex);
            query = oldQuery;
            category = oldCategory;
            presetName = oldPresetName;
            draft = oldDraft;
            scaleText = oldFields[0]; heightText = oldFields[1]; yawText = oldFields[2]; pitchText = oldFields[3]; rollText = oldFields[4];
            yawStepText = oldFields[5]; heightStepText = oldFields[6]; loadedYawStep = oldFields[7]; loadedHeightStep = oldFields[8]; stepStatus = oldFields[9];
            cachedCatalog = oldCatalog; cachedQuery = oldCachedQuery; cachedCategory = oldCachedCategory;
            rows.Clear(); rows.AddRange(oldRows);
            scroll = oldScroll; presetScroll = oldPresetScroll;
        }
    }

    /// <summary>
    /// Needs no request in flight, a confirmed hash, a valid draft and a non-blank name. A new
    /// preset replaces any preset of the same asset whose name matches ignoring case, so saving
    /// "Tall" replaces "tall".
    /// </summary>
    bool SavePreset(out string error)
    {
        error = "";
        if (pending || hash == null || !ReadDraft() || string.IsNullOrWhiteSpace(presetName))
        {
            error = "designer_invalid_preset";
            return false;
        }

        var saved = draft.Copy();
        saved.Name = presetName.Trim();
        var next = presets.Where(p => p.Asset != saved.Asset || !string.Equals(p.Name, saved.Name, StringComparison.OrdinalIgnoreCase)).ToList();
        next.Add(saved);
        try
        {
            // Encoding here is a trial run: if it throws FormatException, presets stay unchanged
            // and only the message is shown. Request then encodes the list again to send it.
            DesignerPlacement.Encode(next);
            presets = next;
            Request(true);
            return true;
        }
        catch (FormatException ex)
        {
            error = status = ex.Message;
            SimpleChatHandler.AddError(Localization.Ui(status));
            return false;
        }
    }

    /// <summary>
    /// Subscribes to settings changes so the step fields follow account updates.
    /// </summary>
    void Awake()
    {
        instance = this;
        builder = GetComponent<ClickToBuild>();
        UserSettings.Changed += LoadStepSettings;
        LoadStepSettings();
    }
    void OnDestroy()
    {
        UserSettings.Changed -= LoadStepSettings;
        if (instance == this) { instance = null; IsEditingText = false; }
    }

    /// <summary>
    /// Drops everything tied to the server session. Setting the step texts to null makes the next
    /// LoadStepSettings take the account values again, and draining the queue stops old replies
    /// from being applied.
    /// </summary>
    public static void ResetSession()
    {
        if (instance == null) return;
        instance.presets.Clear(); instance.hash = null; instance.pending = false; instance.status = "";
        instance.loadedYawStep = instance.loadedHeightStep = instance.yawStepText = instance.heightStepText = null; instance.stepStatus = "";
        while (instance.received.TryDequeue(out _)) { }
    }

    /// <summary>
    /// Returns false unless the payload holds exactly one "designer_presets" document, so other
    /// documents go elsewhere. Once matched, it counts as handled even when no panel exists or the
    /// queue is full; a dropped reply leaves pending set until the 25-second timeout.
    /// </summary>
    public static bool Receive(byte[] payload)
    {
        var documents = SettingsSync.Decode(payload);
        if (documents.Count != 1 || documents[0].Name != "designer_presets") return false;
        if (instance != null)
        {
            if (instance.received.Count >= 8) Debug.LogError("[Designer] Response queue full.");
            else instance.received.Enqueue(documents[0]);
        }
        return true;
    }
    /// <summary>
    /// Does nothing when the asset is unchanged; otherwise it drops the current transform and
    /// preset name and starts a default draft, turning null into "".
    /// </summary>
    public static void Selected(string asset)
    {
        if (instance == null || instance.draft.Asset == asset) return;
        instance.draft = new PlacementPreset { Asset = asset ?? "" };
        instance.presetName = "";
        instance.SyncFields();
    }

    /// <summary>
    /// Text versions of the step settings being edited, plus the account values last seen, which
    /// tell apart an unsaved edit from an account change.
    /// </summary>
    string yawStepText, heightStepText, loadedYawStep, loadedHeightStep, stepStatus = "";
    /// <summary>
    /// Runs on every draw, so it only overwrites an edited field when the account value changed or
    /// the field is null. If the user types "15" while the setting stays "45", the "15" is kept.
    /// </summary>
    void LoadStepSettings()
    {
        var yaw = UserSettings.Get("designer", "yawStep");
        var height = UserSettings.Get("designer", "heightStep");
        if (yaw != loadedYawStep || yawStepText == null) yawStepText = yaw;
        if (height != loadedHeightStep || heightStepText == null) heightStepText = height;
        loadedYawStep = yaw;
        loadedHeightStep = height;
    }

    /// <summary>
    /// Compares the catalog by reference, so changes made inside the same list are not noticed
    /// until the query or category changes.
    /// </summary>
    void RefreshRows()
    {
        if (ReferenceEquals(cachedCatalog, builder.Buildable) && cachedQuery == query && cachedCategory == category) return;
        cachedCatalog = builder.Buildable;
        cachedQuery = query;
        cachedCategory = category;
        rows.Clear();
        if (cachedCatalog != null) rows.AddRange(DesignerWorkflow.VisibleRows(cachedCatalog.Select(a => a.Name).ToArray(), query, category));
    }

    /// <summary>
    /// Shortcuts only work in plain build mode (not crafted or blueprint placement), with the
    /// permission, and with no text or input focus holding them.
    /// </summary>
    static bool CanAdjust => instance != null && instance.builder != null && ClickToBuild.buildModeEnabled && !ClickToBuild.CraftedPlacementActive && !ClickToBuild.BlueprintModeEnabled &&
        ClientPermissions.Has("world.design") && !IsEditingText && !ClientInputFocus.BlocksGameplay;

    /// <summary>
    /// A true result means the wheel event was used; false leaves it to other handlers, as for
    /// zero, NaN or infinite deltas. Control wins over alt when both are held.
    /// </summary>
    public static bool HandleWheel(float delta, bool control, bool alt)
    {
        if (!CanAdjust || delta == 0f || float.IsNaN(delta) || float.IsInfinity(delta)) return false;
        var panel = instance;
        // Makes sure the draft belongs to the asset that is selected now before anything changes.
        Selected(panel.builder.SelectedAssetName);
        if (control || alt)
        {
            // An invalid draft or step setting still uses the event but changes nothing.
            if (!panel.ReadDraft()) return true;
            var stepKey = control ? "yawStep" : "heightStep";
            if (!DesignerWorkflow.TryStep(stepKey, UserSettings.Get("designer", stepKey), out var step)) return true; // Never guess a replicated account setting.
            // The step is scaled by the delta: a yaw step of 15 with delta 2 asks Rotate for 30.
            if (control) panel.draft.Yaw = DesignerWorkflow.Rotate(panel.draft.Yaw, step * delta);
            else panel.draft.Height = DesignerWorkflow.OffsetHeight(panel.draft.Height, step * delta);
            panel.SyncFields();
        }
        else
        {
            panel.RefreshRows();
            // Only the sign of the delta counts here; a negative result means there is no row to
            // move to.
            var next = DesignerWorkflow.NextIndex(panel.rows, panel.builder.SelectedIndex, delta > 0 ? 1 : -1);
            if (next >= 0) panel.builder.SelectAsset(next);
        }
        return true;
    }

    /// <summary>
    /// Insert/Delete turn yaw, Home/End pitch and PageUp/PageDown roll, by +90 or -90 degrees;
    /// other keys are not used.
    /// </summary>
    public static bool HandleRotationKey(KeyCode key)
    {
        if (!CanAdjust) return false;
        float delta;
        switch (key)
        {
            case KeyCode.Insert:
            case KeyCode.Home:
            case KeyCode.PageUp:
                delta = 90f; break;
            case KeyCode.Delete:
            case KeyCode.End:
            case KeyCode.PageDown:
                delta = -90f; break;
            default:
                return false;
        }

        var panel = instance;
        Selected(panel.builder.SelectedAssetName);
        if (!panel.ReadDraft()) return true; // Consume the key even while the draft is invalid.
        if (key == KeyCode.Insert || key == KeyCode.Delete) panel.draft.Yaw = DesignerWorkflow.Rotate(panel.draft.Yaw, delta);
        else if (key == KeyCode.Home || key == KeyCode.End) panel.draft.Pitch = DesignerWorkflow.Rotate(panel.draft.Pitch, delta);
        else panel.draft.Roll = DesignerWorkflow.Rotate(panel.draft.Roll, delta);
        panel.SyncFields();
        return true;
    }

    void Update()
    {
        // Leaving build mode drops text focus. While editing, Escape or a click outside any window
        // clears focus and calls ClientInputFocus.ConsumeGameplayFrame.
        if (!ClickToBuild.buildModeEnabled) IsEditingText = false;
        else if (IsEditingText && (Input.GetKeyDown(KeyCode.Escape) || ((Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) && !ClientWindowLayout.PointerOverWindow)))
        {
            GUI.FocusControl(null);
            IsEditingText = false;
            ClientInputFocus.ConsumeGameplayFrame();
        }

        // Every reply clears pending. An error reply only sets status, so the previous presets and
        // hash stay in place.
        while (received.TryDequeue(out var data))
        {
            pending = false;
            try
            {
                // Null content parses as "" and throws a JsonException, which is reported as an
                // invalid document.
                var response = JObject.Parse(data.Content ?? "");
                if (response["error"] != null)
                {
                    status = response.Value<string>("error");
                    SimpleChatHandler.AddError(Localization.Ui(status));
                    continue;
                }
                // Presets and hash are replaced only after both decoding and the hash check pass;
                // otherwise the previous ones stay.
                var decoded = DesignerPlacement.Decode(data.Content);
                if (data.Hash != SettingsSync.Hash(data.Content, 16384)) throw new FormatException("designer_invalid_document");
                presets = decoded;
                hash = data.Hash;
                status = "designer_presets_confirmed";
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException)
            {
                status = "designer_invalid_document";
                Debug.LogError("[Designer] " + ex.Message);
            }
        }
        // Uses unscaled time, so the 25-second limit ignores Time.timeScale. Clearing hash
        // disables saving, and because status is no longer "", DrawWindow does not reload by
        // itself; the user has to press reload.
        if (pending && Time.unscaledTime - sentAt > 25)
        {
            pending = false;
            hash = null;
            status = "designer_confirmation_timeout";
            SimpleChatHandler.AddError(Localization.Ui(status));
        }
    }

    /// <summary>
    /// A save sends type 43 with the whole preset list; a reload sends type 41 with null content.
    /// Both send the current hash, or "" when there is none.
    /// </summary>
    void Request(bool save)
    {
        pending = true;
        sentAt = Time.unscaledTime;
        status = "equipment_pending";
        var client = GameClient.NetworkClient;
        client.Send(new forever.Networking.NetworkPacket.NetworkPacket
        {
            PacketType = save ? 43 : 41,
            PacketData = SettingsSync.Encode(new[]
            {
                new SettingsDocumentData { Name = "designer_presets", Hash = hash ?? "", Content = save ? DesignerPlacement.Encode(presets) : null }
            })
        });
    }

    void SyncFields()
    {
        scaleText = Number(draft.Scale);
        heightText = Number(draft.Height);
        yawText = Number(draft.Yaw);
        pitchText = Number(draft.Pitch);
        rollText = Number(draft.Roll);
    }
    /// <summary>
    /// Invariant culture with at most three decimals, so 1.23456 becomes "1.235" and 90 becomes
    /// "90".
    /// </summary>
    static string Number(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// All five fields must parse and pass their range checks, or draft is left completely
    /// unchanged. Asset and Storage are never touched here.
    /// </summary>
    bool ReadDraft()
    {
        if (!(float.TryParse(scaleText, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) && DesignerPlacement.ValidScale(scale) &&
            float.TryParse(heightText, NumberStyles.Float, CultureInfo.InvariantCulture, out var height) && DesignerPlacement.ValidHeight(height) &&
            float.TryParse(yawText, NumberStyles.Float, CultureInfo.InvariantCulture, out var yaw) && DesignerPlacement.ValidAngle(yaw) &&
            float.TryParse(pitchText, NumberStyles.Float, CultureInfo.InvariantCulture, out var pitch) && DesignerPlacement.ValidAngle(pitch) &&
            float.TryParse(rollText, NumberStyles.Float, CultureInfo.InvariantCulture, out var roll) && DesignerPlacement.ValidAngle(roll))) return false;
        draft.Scale = scale; draft.Height = height; draft.Yaw = yaw; draft.Pitch = pitch; draft.Roll = roll;
        return true;
    }

    public static void Draw() { if (instance != null) instance.DrawWindow(); }
    /// <summary>
    /// Without permission it turns build mode and the build menu off and shows an error instead of
    /// drawing.
    /// </summary>
    void DrawWindow()
    {
        if (!ClientPermissions.Has("world.design"))
        {
            ClickToBuild.buildModeEnabled = false;
            UnityUI.ShowBuildMenu = false;
            SimpleChatHandler.AddError(Localization.Ui("designer_permission_denied"));
            return;
        }
        Selected(builder.SelectedAssetName);
        LoadStepSettings();
        // Loads the document once per session: only while there is no hash, no request in flight
        // and no status.
        if (hash == null && !pending && status == "") Request(false);
        var area = ClientWindowLayout.Apply("build", new Rect(12, 90, 710, 650), new Vector2(620, 450));
        GUI.Box(area, Localization.Ui("designer_title"));
        GUILayout.BeginArea(new Rect(area.x + 10, area.y + 26, area.width - 20, area.height - 36));
        GUILayout.BeginHorizontal();
        GUILayout.Label(Localization.Ui("designer_search"), GUILayout.Width(65));
        GUI.SetNextControlName("designer_search");
        query = GUILayout.TextField(query, 80);
        // Also clears focus so the cleared field does not keep IsEditingText on.
        if (GUILayout.Button("×", GUILayout.Width(30))) { query = ""; GUI.FocusControl(null); }
        if (GUILayout.Button(Localization.Ui("close"), GUILayout.Width(65))) ClickToBuild.ToggleMode();
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(Localization.Ui("equipment_fitting_title"))) { ClickToBuild.ToggleMode(); EquipmentFittingPanel.Open(); }
        if (GUILayout.Button(Localization.Ui("item_browser_title"))) { ClickToBuild.ToggleMode(); ItemBrowserPanel.Open(); }
        GUILayout.EndHorizontal();
        var categories = new[] { "", "vegetation", "rocks", "mushrooms", "equipment", "interior", "props", "characters" };
        GUILayout.BeginHorizontal();
        // The toggle for the current category reads true, so clicking it again leaves the category
        // as it is.
        foreach (var value in categories) if (GUILayout.Toggle(category == value, Localization.Ui("designer_category_" + (value == "" ? "all" : value)), GUI.skin.button)) category = value;
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(GUILayout.Width(area.width * .45f));
        scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(Mathf.Max(150, area.height - 260)));
        if (builder.Buildable == null) GUILayout.Label(Localization.Ui("loading"));
        else
        {
            RefreshRows();
            // Row indexes point into builder.Buildable; clicking a row selects that catalog entry.
            foreach (var row in rows) if (AssetPreviewResolver.Toggle(builder.SelectedIndex == row.Index,
                AssetPreviewResolver.Asset(builder.Buildable[row.Index].Name, row.Label))) builder.SelectAsset(row.Index);
        }
        GUILayout.EndScrollView();
        GUILayout.EndVertical();
        GUILayout.BeginVertical();
        GUILayout.Label(DesignerPlacement.Label(draft.Asset));
        DrawModelInfo();
        // The min and max here only decide whether a slider is shown; ReadDraft does its own
        // checks through DesignerPlacement.
        Numeric("designer_scale", ref scaleText, .05f, 10f);
        Numeric("designer_height", ref heightText, -12f, 12f, "heightStep");
        Numeric("designer_yaw", ref yawText, -180f, 180f, "yawStep");
        Numeric("designer_pitch", ref pitchText, -180f, 180f);
        Numeric("designer_roll", ref rollText, -180f, 180f);
        var stepsValid = DesignerWorkflow.TryStep("yawStep", yawStepText, out _) && DesignerWorkflow.TryStep("heightStep", heightStepText, out _);
        // Saving the steps needs both step texts valid and settings synchronized with no defaults
        // request pending.
        GUI.enabled = stepsValid && UserSettings.Synchronized && !UserSettings.DefaultsRequestPending;
        if (GUILayout.Button(Localization.Ui("designer_steps_save")))
        {
            if (UserSettings.SetMany(new[] { ("designer", "yawStep", yawStepText), ("designer", "heightStep", heightStepText) }, out var stepError))
                stepStatus = "designer_steps_submitted";
            else stepStatus = stepError;
        }
        GUI.enabled = true;
        if (!stepsValid) GUILayout.Label(Localization.Ui("designer_steps_invalid"), new GUIStyle(GUI.skin.label) { wordWrap = true });
        if (stepStatus != "") GUILayout.Label(Localization.Ui(stepStatus), new GUIStyle(GUI.skin.label) { wordWrap = true });
        draft.Storage = GUILayout.Toggle(draft.Storage, Localization.Ui("designer_storage"));
        if (GUILayout.Button(Localization.Ui("designer_reset"))) { draft = new PlacementPreset { Asset = draft.Asset }; SyncFields(); }
        // Runs every frame, so valid typed values reach draft right away, and the result decides
        // whether Save is enabled.
        var valid = ReadDraft();
        if (!valid) GUILayout.Label(Localization.Ui("designer_invalid_preset"));
        GUILayout.Label(Localization.Ui("designer_presets"));
        GUI.SetNextControlName("designer_name");
        presetName = GUILayout.TextField(presetName, 50);
        GUILayout.BeginHorizontal();
        GUI.enabled = !pending;
        if (GUILayout.Button(Localization.Ui("designer_reload"))) Request(false);
        GUI.enabled = !pending && hash != null && valid && !string.IsNullOrWhiteSpace(presetName);
        if (GUILayout.Button(Localization.Ui("designer_save"))) SavePreset(out _);
        GUI.enabled = true;
        GUILayout.EndHorizontal();
        presetScroll = GUILayout.BeginScrollView(presetScroll, GUILayout.Height(90));
        // Lists only the presets of the asset currently in the draft.
        foreach (var preset in presets.Where(p => p.Asset == draft.Asset).ToArray())
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(preset.Name)) { draft = preset.Copy(); presetName = draft.Name; SyncFields(); }
            GUI.enabled = !pending && hash != null;
            // Removes by reference and sends the remaining list as a save.
            if (GUILayout.Button("×", GUILayout.Width(30))) { presets = presets.Where(p => p != preset).ToList(); Request(true); }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }
        GUILayout.EndScrollView();
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        GUILayout.Label(Localization.Ui("designer_usage"));
        if (status != "") GUILayout.Label(Localization.Ui(status));
        // Every text field in this window has a name starting with "designer_", so this is true
        // exactly while one of them has focus.
        IsEditingText = GUI.GetNameOfFocusedControl().StartsWith("designer_", StringComparison.Ordinal);
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(area);
    }

    /// <summary>
    /// Cached inspection of the model last shown, so it is captured again only when the loaded
    /// object changes.
    /// </summary>
    ModelInspection modelInfo;
    GameObject inspectedModel;
    Vector2 modelInfoScroll;
    bool showModelInfo;

    /// <summary>
    /// Finds the catalog entry for the draft asset ignoring case and shows nothing if there is
    /// none. Geometry and rig details appear only once the asset is loaded in memory as a
    /// GameObject.
    /// </summary>
    void DrawModelInfo()
    {
        showModelInfo = GUILayout.Toggle(showModelInfo, Localization.Ui("designer_model_info"), GUI.skin.button);
        if (!showModelInfo) return;
        var asset = builder.Buildable?.FirstOrDefault(row => string.Equals(row.Name, draft.Asset, StringComparison.OrdinalIgnoreCase));
        if (asset == null) return;
        var wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };
        modelInfoScroll = GUILayout.BeginScrollView(modelInfoScroll, GUILayout.Height(150));
        GUILayout.Label(string.Format(Localization.Ui("designer_model_identity"), asset.Id, asset.assetBundleName, asset.Name), wrap);
        DrawProvenance(asset.provenanceJson, wrap);
        GUILayout.Label(AssetPreviewResolver.Details(asset.Name), wrap);
        if (AssetCache.Memory.TryGetValue(asset.Name, out var loaded) && loaded is GameObject go)
        {
            if (inspectedModel != go || modelInfo == null)
            {
                inspectedModel = go;
                modelInfo = ModelInspection.Capture(go);
            }
            GUILayout.Label(string.Format(CultureInfo.CurrentCulture, Localization.Ui("designer_model_geometry"), modelInfo.boundsSize.x, modelInfo.boundsSize.y, modelInfo.boundsSize.z,
                modelInfo.renderers, modelInfo.meshes, modelInfo.vertices, modelInfo.skins, modelInfo.bones, modelInfo.rootScale.x, modelInfo.rootScale.y, modelInfo.rootScale.z), wrap);
            GUILayout.Label(string.Format(Localization.Ui("designer_model_rig"), modelInfo.animators, modelInfo.humanoidAnimators, modelInfo.genericAnimators,
                modelInfo.invalidAvatars), wrap);
            GUILayout.Label(string.Format(Localization.Ui("designer_model_clips"), modelInfo.clips.Length, string.Join(", ", modelInfo.clips.Select(
                clip => clip.name + " (" + Number(clip.length) + "s; hasCurves=" + clip.hasCurves + "; pose=" + clip.pose + ")"))), wrap);
            GUILayout.Label(Localization.Ui("designer_model_runtime_only"), wrap);
        }
        else GUILayout.Label(Localization.Ui("loading"));
        GUILayout.EndScrollView();
    }

    /// <summary>
    /// A missing or blank document shows the "missing" label; JSON, format, cast or data errors
    /// show the "invalid" label instead of throwing.
    /// </summary>
    static void DrawProvenance(string json, GUIStyle style)
    {
        GUILayout.Label(Localization.Ui("designer_model_provenance"), style);
        if (string.IsNullOrWhiteSpace(json)) { GUILayout.Label(Localization.Ui("designer_model_provenance_missing"), style); return; }
        try
        {
            var sources = AssetProvenanceDocument.Parse(json).CurrentSources();
            if (sources.Count == 0) GUILayout.Label(Localization.Ui("designer_model_provenance_missing"), style);
            foreach (var source in sources)
            {
                // An empty basis counts as "publisher-license"; two specific custom-license
                // package keys get an extra notice.
                var reviewBasis = string.IsNullOrEmpty(source.PackageReviewBasis) ? "publisher-license" : source.PackageReviewBasis;
                if (reviewBasis == "legacy-owner-attested") GUILayout.Label(Localization.Ui("designer_model_review_legacy_owner"), style);
                else if (source.LicenseId == "custom" && (source.PackageKey == "brokenvector_low_poly_tree_pack" || source.PackageKey == "almighty_assets_rocks_natural_3d_low_poly_props"))
                    GUILayout.Label(Localization.Ui("designer_model_terms_owner_separate"), style);
                foreach (var row in new (string Key, string Value)[] {
                    ("packageKey", source.PackageKey), ("packageName", source.PackageName), ("packageVersion", source.PackageVersion), ("creator", source.Creator), ("publisher", source.Publisher),
                    ("firstRepositoryImportAtUtc", source.FirstRepositoryImportAtUtc?.ToString("O") ?? "unknown"), ("packageReviewBasis", reviewBasis),
                    ("sourceAssetKey", source.SourceAssetKey), ("componentRole", source.ComponentRole), ("sourceCommit", source.SourceCommit), ("sourceFormat", source.SourceFormat), ("sourceUrl", source.SourceUrl),
                    ("originalPath", source.OriginalPath), ("originalFileSha256", source.OriginalFileSha256),
                    ("runtimePath", source.RuntimePath), ("runtimeFileSha256", source.RuntimeFileSha256),
                    ("licenseId", source.LicenseId), ("licenseVersion", source.LicenseVersion), ("licenseUrl", source.LicenseUrl),
                    ("licenseEvidenceUri", source.LicenseEvidenceUri), ("licenseEvidenceSha256", source.LicenseEvidenceSha256),
                    ("requiredAttribution", source.RequiredAttribution), ("modificationNotice", source.ModificationNotice),
                    ("conditions", source.Conditions), ("rightsStatus", source.RightsStatus), ("packageRightsStatus", source.PackageRightsStatus),
                    ("reviewedBy", source.ReviewedBy), ("reviewedAtUtc", source.ReviewedAtUtc?.ToString("O")), ("importVersion", source.ImportVersion) })
                    if (!string.IsNullOrWhiteSpace(row.Value)) GUILayout.Label(row.Key + ": " + (row.Value.Equals("unknown", StringComparison.OrdinalIgnoreCase) ? Localization.Ui("unknown") : row.Value), style);
                GUILayout.Label("allowGameUse: " + source.AllowGameUse + " · allowRuntimeDistribution: " + source.AllowRuntimeDistribution + "\nallowSourceRedistribution: " +
                    source.AllowSourceRedistribution + " · allowModdingDistribution: " + source.AllowModdingDistribution, style);
                GUILayout.Space(4);
            }
        }
        catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is InvalidCastException || ex is InvalidDataException) { GUILayout.Label(Localization.Ui("designer_model_provenance_invalid"), style); }
    }
    /// <summary>
    /// Draws one labelled numeric field, plus a slider when the text parses inside [min, max]. The
    /// slider only writes back when it moves by more than .0001, so typed text such as "1.50" is
    /// not rewritten to "1.5". Rows with a stepKey also show the matching step field.
    /// </summary>
    void Numeric(string key, ref string text, float min, float max, string stepKey = null)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(Localization.Ui(key), GUILayout.Width(85));
        GUI.SetNextControlName(key);
        text = GUILayout.TextField(text, 12, GUILayout.Width(65));
        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed >= min && parsed <= max)
        {
            var slider = GUILayout.HorizontalSlider(parsed, min, max);
            if (Mathf.Abs(slider - parsed) > .0001f) text = Number(slider);
        }
        if (stepKey != null)
        {
            GUILayout.Label(new GUIContent(Localization.Ui("designer_steps_short"), Localization.Ui("designer_steps_help")), GUILayout.Width(38));
            GUI.SetNextControlName("designer_step_" + stepKey);
            if (stepKey == "yawStep") yawStepText = GUILayout.TextField(yawStepText, 12, GUILayout.Width(48));
            else heightStepText = GUILayout.TextField(heightStepText, 12, GUILayout.Width(48));
        }
        GUILayout.EndHorizontal();
    }
}
