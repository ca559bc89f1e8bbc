/*
 * Runs a modal window in which a connected player in the Play state browses animation clips, plays
 * them on a character model preview and switches between available bodies. Update toggles the
 * window with a rebindable key, closes it on Escape or when the client disconnects or leaves Play,
 * and advances playback with unscaled time. Open saves the cursor state, lists the cached bodies,
 * loads the catalog into per-library clip dictionaries and then builds the preview; Close reverses
 * this. OnGUI refilters the lists, handles arrow and Enter keys, and draws three columns: clips,
 * the model view with playback controls, and bodies.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using forever.RuntimeSupport;

public sealed class AnimationPreviewPanel : MonoBehaviour
{
    public const string WindowId = "animationPreview";
    public const string BindingAction = "animationPreview";
    public const KeyCode DefaultKey = KeyCode.F5;
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still refers to this component, so
    /// ClosePanel acts on the most recently awoken panel.
    /// </summary>
    static AnimationPreviewPanel instance;

    public static bool IsOpen { get; private set; }
    /// <summary>
    /// Falls back to F5 whenever the binding for the action is KeyCode.None.
    /// </summary>
    public static KeyCode Key => KeyBindings.Get(BindingAction) == KeyCode.None ? DefaultKey : KeyBindings.Get(BindingAction);

    /// <summary>
    /// The clip list offered for the current body: the catalog list, or a source-local body's own
    /// clips after SelectModelClips.
    /// </summary>
    IReadOnlyList<AnimationPreviewEntry> entries = Array.Empty<AnimationPreviewEntry>();
    /// <summary>
    /// Full catalog list, kept so SelectModelClips can restore it when switching away from a
    /// source-local body.
    /// </summary>
    IReadOnlyList<AnimationPreviewEntry> humanoidEntries = Array.Empty<AnimationPreviewEntry>();
    /// <summary>
    /// entries after the text filter; selected, arrow keys and Play all index into this list.
    /// </summary>
    IReadOnlyList<AnimationPreviewEntry> visible = Array.Empty<AnimationPreviewEntry>();
    /// <summary>
    /// Library key to clip name to clip, with ordinal keys; holds catalog libraries plus
    /// "source_local_" plus body entries added by SelectModelClips.
    /// </summary>
    readonly Dictionary<string, Dictionary<string, AnimationClip>> clipsByLibrary
        = new Dictionary<string, Dictionary<string, AnimationClip>>(StringComparer.Ordinal);
    string filter = "";
    string appearanceJson;
    string bodyAsset;
    /// <summary>
    /// Filter text that visible was last built from; null forces OnGUI to rebuild the list.
    /// </summary>
    string appliedFilter;
    /// <summary>
    /// -1 means nothing is selected, which happens whenever visible is empty.
    /// </summary>
    int selected = -1;
    bool loop = true;
    readonly CharacterModelPreview preview = new CharacterModelPreview();
    string[] bodies = Array.Empty<string>();
    string[] visibleBodies = Array.Empty<string>();
    string bodyFilter = "";
    CursorLockMode previousLock;
    bool previousVisible;
    string catalogError;
    string status;
    Vector2 scroll, bodyScroll;
    Rect scrollViewport, bodyViewport;
    /// <summary>
    /// Null means stopped; playTime is the position in seconds passed to the preview.
    /// </summary>
    AnimationPreviewEntry? playing;
    float playTime;
    bool paused;
    string appliedBodyFilter;
    string selectedBody;

    /// <summary>
    /// Values are read on the next Open; the appearance JSON is used only for the body whose key
    /// matches the configured body asset.
    /// </summary>
    public void Configure(string appearance, string body)
    {
        appearanceJson = appearance;
        bodyAsset = body;
    }

    public static void ClosePanel() { if (instance != null) instance.Close(); }
    void Awake() { instance = this; }
    /// <summary>
    /// Close returns at once when the panel is not open, so destroying a closed panel only clears
    /// the static reference.
    /// </summary>
    void OnDestroy() { Close(); if (instance == this) instance = null; }

    void Update()
    {
        // Forces the panel shut as soon as the client disconnects or the game leaves the Play
        // state.
        if (IsOpen && (!GameClient.IsConnected || UnitySceneManager.GameState != ForeverGameState.Play)) { Close(); return; }
        var konamiKey = Key;
        // Opening also needs both feedback panels closed; the return keeps the toggle frame from
        // also handling Escape or advancing playback.
        if (ClientFunctionKeys.GetKeyDown(konamiKey) && ClientInputFocus.CanUseShortcut(konamiKey))
        { if (IsOpen) Close(); else if (!FeedbackPanel.IsOpen && !FeedbackHistoryPanel.IsOpen && GameClient.IsConnected && UnitySceneManager.GameState == ForeverGameState.Play) Open(); return; }
        if (!IsOpen) return;
        if (!FeedbackPanel.IsOpen && !FeedbackHistoryPanel.IsOpen && Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
        // Unscaled time keeps clips playing when Time.timeScale is zero.
        Advance(Time.unscaledDeltaTime);
    }

    void LateUpdate() { if (IsOpen) preview.LateUpdate(); }

    void Open()
    {
        ClientInputFocus.PrepareModalSwitch(true);
        IsOpen = true;
        // Saved so Close can give the cursor back exactly as gameplay had it.
        previousLock = Cursor.lockState; previousVisible = Cursor.visible;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        status = null; paused = false; playing = null;
        // Null applied filters make the first OnGUI rebuild both the clip and the body lists.
        appliedFilter = null; appliedBodyFilter = null;
        // Only bodies whose asset is already in the memory cache as a GameObject are listed.
        bodies = CharacterPreviewCatalog.AvailableBodies(path => AssetCache.Memory.TryGetValue(path, out var v) && v is GameObject);
        selectedBody = CharacterBodyAssets.KeyOrDefault(bodyAsset);
        // LoadCatalog must run first: CreatePreview reaches SelectModelClips, which copies
        // humanoidEntries into entries.
        LoadCatalog();
        CreatePreview();
    }

    void Close()
    {
        if (!IsOpen) return;
        IsOpen = false; StopPlayback(); DestroyPreview();
        ClientWindowLayout.Release(WindowId);
        ClientInputFocus.ConsumeGameplayFrame();
        GUIUtility.keyboardControl = 0;
        ClientInputFocus.RestoreCursor(previousLock, previousVisible);
    }

    void LoadCatalog()
    {
        catalogError = null;
        entries = Array.Empty<AnimationPreviewEntry>();
        humanoidEntries = Array.Empty<AnimationPreviewEntry>();
        clipsByLibrary.Clear();
        // The catalog JSON must already sit in the memory cache as a TextAsset; otherwise an error
        // naming the bundle is shown and every list stays empty.
        if (!AssetCache.Memory.TryGetValue("assets/thirdparty/quaternius/animationcatalog.json", out var data)
            || !(data is TextAsset catalog))
        { catalogError = string.Format(Localization.Ui("animation_preview_missing_bundle"), "animations_ual"); return; }
        AnimationPreviewCatalog parsed;
        // Only FormatException is turned into the invalid-catalog message; other exceptions
        // propagate.
        try { parsed = AnimationPreviewCatalog.Parse(catalog.text); }
        catch (FormatException invalid)
        {
            Debug.LogWarning("[AnimationPreview] invalid catalog: " + invalid.Message);
            catalogError = string.Format(Localization.Ui("animation_preview_invalid_catalog"), "animations_ual");
            return;
        }
        foreach (var library in parsed.Libraries)
        {
            var clips = new Dictionary<string, AnimationClip>(StringComparer.Ordinal);
            // A library whose controller is not cached still gets an empty dictionary, so its
            // entries show the warning marker and Play reports the clip as missing.
            if (AssetCache.Memory.TryGetValue(library.Controller, out var controllerData)
                && controllerData is RuntimeAnimatorController controller)
            {
                foreach (var clip in controller.animationClips)
                    if (clip != null && !clips.ContainsKey(clip.name)) clips.Add(clip.name, clip);
            }
            clipsByLibrary[library.Key] = clips;
        }
        entries = parsed.Entries();
        humanoidEntries = entries;
        // visible is not rebuilt here; SelectModelClips does that when the body loads.
        selected = entries.Count > 0 ? 0 : -1;
    }

    bool TryClip(AnimationPreviewEntry entry, out AnimationClip clip)
    {
        clip = null;
        // Returns true only when both the library and the clip name resolve.
        return clipsByLibrary.TryGetValue(entry.Library, out var clips) && clips.TryGetValue(entry.Clip, out clip);
    }

    void CreatePreview()
    {
        // Falls back to the mannequin when the chosen body fails to load; the status message then
        // reflects the fallback's own result.
        if (!LoadBody(selectedBody)) { selectedBody = "ual_mannequin"; LoadBody(selectedBody); }
    }

    bool LoadBody(string body)
    {
        // The player's configured appearance applies only to their own body; any other body gets
        // DefaultAppearance.
        bool ok = preview.Load(body, body == CharacterBodyAssets.KeyOrDefault(bodyAsset)
            ? appearanceJson : DefaultAppearance(body));
        SelectModelClips(body);
        preview.Stop();
        // A failed load wins over a missing idle; a body that loads and can animate clears any
        // earlier status.
        status = !ok ? Localization.Ui("character_preview_unavailable")
            : !preview.CanAnimate ? Localization.Ui("character_preview_no_idle") : null;
        return ok;
    }

    void SelectModelClips(string body)
    {
        entries = humanoidEntries;
        // For a source-local body, the catalog list is replaced by the model's non-humanoid clips,
        // gathered from every Animator in its children, inactive ones included, sorted by name
        // ordinally and stored under a per-body library key.
        if (CharacterBodyAssets.IsSourceLocalBody(body))
        {
            string library = "source_local_" + body;
            var clips = new Dictionary<string, AnimationClip>(StringComparer.Ordinal);
            if (AssetCache.Memory.TryGetValue(CharacterBodyAssets.AssetPath(body), out var data)
                && data is GameObject model)
                foreach (var animator in model.GetComponentsInChildren<Animator>(true))
                    if (animator.runtimeAnimatorController != null)
                        foreach (var clip in animator.runtimeAnimatorController.animationClips)
                            if (clip != null && !clip.humanMotion && !clips.ContainsKey(clip.name)) clips.Add(clip.name, clip);
            clipsByLibrary[library] = clips;
            entries = System.Linq.Enumerable.OrderBy(clips.Values, clip => clip.name, StringComparer.Ordinal)
                .Select(clip => new AnimationPreviewEntry(library, body, "", new AnimationPreviewClip
                {
                    Name = clip.name, Length = clip.length, Loop = clip.isLooping
                })).ToArray();
        }
        // Refilters with the current text and resets the selection to the first row, marking the
        // filter as applied so OnGUI does not redo it.
        visible = AnimationPreviewCatalog.Filter(entries, filter);
        selected = visible.Count == 0 ? -1 : 0;
        appliedFilter = filter;
    }

    /// <summary>
    /// Builds compact JSON with Body set, then gives every other appearance field that has options
    /// its first listed value.
    /// </summary>
    static string DefaultAppearance(string body)
    {
        var json = Newtonsoft.Json.Linq.JObject.FromObject(new CharacterAppearance { Body = body });
        foreach (var option in CharacterAppearanceCatalog.Options(body))
            if (option.Field != nameof(CharacterAppearance.Body) && option.Values.Length > 0) json[option.Field] = option.Values[0];
        return json.ToString(Newtonsoft.Json.Formatting.None);
    }

    void DestroyPreview() => preview.Dispose();

    void Play(int index)
    {
        // Ignores -1 and any index past the list, so Enter or Play with nothing selected does
        // nothing.
        if (index < 0 || index >= visible.Count) return;
        selected = index;
        var entry = visible[index];
        // On failure only the status changes; any clip already playing keeps its state.
        if (!TryClip(entry, out var clip)) { status = string.Format(Localization.Ui("animation_preview_clip_missing"), entry.Label, "animations_ual"); return; }
        if (!preview.Play(clip)) { status = Localization.Ui("character_preview_no_idle"); return; }
        // Restarts from zero and evaluates at once so the first frame shows without waiting for
        // Update.
        playing = entry; playTime = 0f; paused = false; status = null; Evaluate();
    }

    void StopPlayback()
    {
        playing = null; paused = false; playTime = 0f;
        preview.Stop();
    }

    // One-shots hold the final frame once they reach the end.
    void Advance(float delta)
    {
        if (!playing.HasValue || paused) return;
        // AnimationPreviewCatalog.Advance returns the new time for the clip length and loop flag
        // and sets holding when a one-shot reaches its end.
        bool holding = false; playTime = AnimationPreviewCatalog.Advance(playTime, delta, playing.Value.Length, loop, ref holding);
        Evaluate();
        // Once the held frame is evaluated, pausing stops further advances until Play restarts the
        // clip.
        if (holding) paused = true;
    }

    void Evaluate()
    {
        preview.Evaluate(playTime);
    }

    void OnGUI()
    {
        if (!IsOpen) return;
        // The body list is refiltered only when its text has changed since the last pass.
        if (appliedBodyFilter != bodyFilter) { visibleBodies = CharacterPreviewCatalog.Filter(bodies, bodyFilter); appliedBodyFilter = bodyFilter; }
        // A cleared or changed filter can leave the held index out of range, which would break ↑↓
        // and stale Play. Re-resolve the previously held entry into the new list instead.
        if (appliedFilter != filter)
        {
            var held = selected >= 0 && selected < visible.Count ? (AnimationPreviewEntry?)visible[selected] : null;
            visible = AnimationPreviewCatalog.Filter(entries, filter);
            appliedFilter = filter;
            selected = visible.Count == 0 ? -1 : 0;
            for (int i = 0; held.HasValue && i < visible.Count; i++)
                if (visible[i].Library == held.Value.Library && visible[i].Clip == held.Value.Clip) { selected = i; break; }
        }
        HandleKeys();
        // Caps the window at 1040 by 560 with a 24 pixel margin; on an 800 by 600 screen that
        // gives 776 by 560, centred at 12, 20.
        float width = Mathf.Min(1040f, Screen.width - 24), height = Mathf.Min(560f, Screen.height - 24);
        var rect = ClientWindowLayout.Apply(WindowId,
            new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height),
            new Vector2(660f, 340f));
        UiTheme.DrawPanel(rect, UiTheme.PanelBackground, true);
        GUI.Label(new Rect(rect.x + 8f, rect.y + 2f, rect.width - 16f, 22f),
            Localization.Ui("animation_preview_title"));
        GUILayout.BeginArea(new Rect(rect.x + 8f, rect.y + 22f, rect.width - 16f, rect.height - 22f - 18f));
        // Hidden for source-local bodies, whose clips do not come from the catalog.
        if (catalogError != null && !CharacterBodyAssets.IsSourceLocalBody(selectedBody)) GUILayout.Label(UiTheme.Colorize(catalogError, UiSeverity.Warning));
        GUILayout.BeginHorizontal();
        GUILayout.Label(Localization.Ui("animation_preview_filter"), GUILayout.ExpandWidth(false));
        GUI.SetNextControlName("AnimationPreviewFilter");
        filter = GUILayout.TextField(filter ?? "", 64);
        GUILayout.Label(string.Format(Localization.Ui("animation_preview_count"), visible.Count, entries.Count), GUILayout.ExpandWidth(false));
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(GUILayout.Width(Mathf.Max(170f, rect.width * 0.29f)));
        // Uses the viewport rectangle stored on the previous repaint, so clicks on rows scrolled
        // out of view are ignored.
        bool overScroll = scrollViewport.Contains(Event.current.mousePosition);
        scroll = GUILayout.BeginScrollView(scroll);
        var labels = new string[visible.Count];
        // A warning prefix marks clips that do not resolve; known poses get " [pose]", and other
        // looping clips get a loop marker.
        for (int i = 0; i < labels.Length; i++) labels[i] = (TryClip(visible[i], out _) ? "" : "⚠ ")
            + visible[i].Label + (AnimationPreviewCatalog.IsKnownPose(visible[i].Clip) ? " [pose]" : visible[i].Loop ? " ↻" : "");
        int played = ClipList(labels, overScroll);
        if (played >= 0) Play(played);
        GUILayout.EndScrollView();
        if (Event.current.type == EventType.Repaint) scrollViewport = GUILayoutUtility.GetLastRect();
        GUILayout.EndVertical();
        GUILayout.BeginVertical(GUILayout.Width(Mathf.Max(160f, rect.width * 0.44f - 32f)));
        var viewport = GUILayoutUtility.GetRect(160f, 4000f, 160f, 4000f, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        preview.Draw(viewport);
        GUILayout.Label(Localization.Ui("character_preview_rotate"), new GUIStyle(GUI.skin.label) { wordWrap = true });
        string playingLabel = playing.HasValue ? string.Format(Localization.Ui("animation_preview_playing"), playing.Value.Label, playTime, playing.Value.Length)
            : Localization.Ui("animation_preview_stopped");
        GUILayout.Label(playingLabel, new GUIStyle(GUI.skin.label) { wordWrap = true });
        GUILayout.BeginHorizontal();
        loop = GUILayout.Toggle(loop, Localization.Ui("animation_preview_loop"));
        if (GUILayout.Button(Localization.Ui("animation_preview_play"))) Play(selected);
        if (GUILayout.Button(Localization.Ui("animation_preview_stop"))) StopPlayback();
        GUILayout.EndHorizontal();
        if (GUILayout.Button(Localization.Ui("animation_preview_resume"))) Close();
        GUILayout.EndVertical();
        GUILayout.BeginVertical(GUILayout.Width(Mathf.Max(150f, rect.width * 0.23f)));
        GUILayout.Label(Localization.Ui("animation_preview_models") + " (" + visibleBodies.Length + "/" + bodies.Length + ")");
        GUI.SetNextControlName("AnimationPreviewBodyFilter");
        bodyFilter = GUILayout.TextField(bodyFilter, 64);
        bool overBodyScroll = bodyViewport.Contains(Event.current.mousePosition);
        bodyScroll = GUILayout.BeginScrollView(bodyScroll);
        // Body buttons react only while the pointer is inside the body list's last repainted
        // viewport.
        for (int i = 0; i < visibleBodies.Length; i++) if (GUILayout.Button((visibleBodies[i] == selectedBody ? "> " : "") + visibleBodies[i]) && overBodyScroll)
        {
            // Switching body restarts the clip from zero on the new model if it still resolves
            // there; otherwise playback stays stopped.
            var previous = playing; selectedBody = visibleBodies[i]; playing = null; paused = false; playTime = 0f;
            if (LoadBody(selectedBody) && previous.HasValue && TryClip(previous.Value, out var replay) && preview.Play(replay))
            { playing = previous; Evaluate(); }
        }
        GUILayout.EndScrollView();
        if (Event.current.type == EventType.Repaint) bodyViewport = GUILayoutUtility.GetLastRect();
        if (visibleBodies.Length == 0) GUILayout.Label(Localization.Ui("character_preview_no_matches"));
        GUILayout.Label(selectedBody);
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        if (status != null) GUILayout.Label(UiTheme.Colorize(status, UiSeverity.Warning), new GUIStyle(GUI.skin.label) { wordWrap = true });
        // Shows the current key, so a rebinding appears here at once.
        GUILayout.Label(string.Format(Localization.Ui("animation_preview_hint"), Key));
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(rect);
    }

    /// <summary>
    /// Draws each row by hand so the selected row can use the button's on-state look; returns the
    /// index of the clicked row, or -1.
    /// </summary>
    int ClipList(string[] labels, bool pointerInsideViewport)
    {
        int clicked = -1;
        for (int i = 0; i < labels.Length; i++)
        {
            var style = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleLeft };
            var content = new GUIContent(labels[i]);
            var rect = GUILayoutUtility.GetRect(content, style, GUILayout.ExpandWidth(true));
            bool hover = pointerInsideViewport && rect.Contains(Event.current.mousePosition);
            // Setting hover to the chosen look turns off Unity's own hover highlight, so rows only
            // light up while the pointer is inside the viewport.
            style.normal = i == selected ? style.onNormal : hover ? style.hover : style.normal;
            style.hover = style.normal;
            if (GUI.Button(rect, content, style) && pointerInsideViewport) clicked = i;
        }
        return clicked;
    }

    // Handled before the controls so the filter field never eats the arrows or Play's Enter.
    void HandleKeys()
    {
        var current = Event.current;
        if (current.type != EventType.KeyDown) return;
        // While the body filter has focus, keys go to its text field and not to clip navigation.
        if (GUI.GetNameOfFocusedControl() == "AnimationPreviewBodyFilter") return;
        if (current.keyCode == KeyCode.UpArrow || current.keyCode == KeyCode.DownArrow)
        { selected = AnimationPreviewCatalog.MoveSelection(selected, current.keyCode == KeyCode.UpArrow ? -1 : 1, visible.Count); current.Use(); }
        else if (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter) { Play(selected); current.Use(); }
    }
}
