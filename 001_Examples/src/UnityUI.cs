/*
 * Gives IMGUI and uGUI code a green-on-black look. Before the first scene loads, UiTheme
 * subscribes to scene loading, and pre-game scenes then get solid black cameras and restyled
 * controls, inputs, texts, toggles and slider fills. For IMGUI it tints a shared 1×1 white texture
 * to draw framed panels, and it wraps dialogs so the caller can put back the GUI colours it
 * changed. It also turns severities into rich-text colour tags and escapes the text inside them.
 * UnityUI draws a scrollable, wrapped list in a window placed by ClientWindowLayout. The list
 * scrolls to the selected row only when the selection changes, and it reports clicked rows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public static class UiTheme
{
    public static readonly Color Background = Color.black;                                   // #000000
    /// <summary>
    /// Near-black panel fill with slight transparency.
    /// </summary>
    public static readonly Color PanelBackground = new Color(0.015f, 0.025f, 0.02f, 0.97f);
    public static readonly Color ControlBackground = new Color(0.02f, 0.09f, 0.03f, 1);
    public static readonly Color NeonGreen = new Color(0.22f, 1f, 0.08f, 1);
    /// <summary>
    /// Same hue as NeonGreen at 45% alpha, used for frames, outlines and placeholders.
    /// </summary>
    public static readonly Color DimGreen = new Color(0.22f, 1f, 0.08f, 0.45f);
    public static readonly Color Info = Color.white;
    public static readonly Color Warning = new Color(1f, 0.86f, 0.10f, 1);
    public static readonly Color Error = new Color(1f, 0.27f, 0.22f, 1);

    static Texture2D panelTexture;
    /// <summary>
    /// Only scenes named here are restyled when they load.
    /// </summary>
    static readonly string[] PreGameScenes = { "AskForServerIP", "PreLoading", "Login", "Loading" };
    /// <summary>
    /// Limits the input trace to 24 log lines per run.
    /// </summary>
    static int pointerTraceCount;

    /// <summary>
    /// Only mouse and scroll events pass the first check, and only mouse-down events are logged,
    /// when launched with -guiInputTrace. The pointer is flipped into GUI space: on a
    /// 1080-pixel-high screen, mouse y 100 becomes 980.
    /// </summary>
    public static void TracePointer()
    {
        Event current = Event.current;
        if (current == null || (!current.isMouse && current.type != EventType.ScrollWheel)) return;
        Vector2 guiPosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        if (pointerTraceCount < 24 && current.type == EventType.MouseDown &&
            Array.IndexOf(Environment.GetCommandLineArgs(), "-guiInputTrace") >= 0)
        {
            pointerTraceCount++;
            Debug.Log($"[GuiInput] event={current.type} raw={current.mousePosition} pointer={guiPosition} size={Screen.width}x{Screen.height} mode={Screen.fullScreenMode}");
        }
    }

    /// <summary>
    /// Runs before the first scene loads, so that scene is handled too. Removing the handler before
    /// adding it stops a second run from subscribing twice.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Install()
    {
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
    }

    public static bool IsPreGameScene(string sceneName) { return Array.IndexOf(PreGameScenes, sceneName) >= 0; }

    static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        if (IsPreGameScene(scene.name)) ApplyPreGame(scene);
    }

    /// <summary>
    /// Any severity other than Warning or Error maps to white.
    /// </summary>
    public static Color For(UiSeverity severity)
    {
        switch (severity)
        {
            case UiSeverity.Warning: return Warning;
            case UiSeverity.Error: return Error;
            default: return Info;
        }
    }

    public static string Hex(Color color)
    {
        // Includes alpha, so Color.white gives "#FFFFFFFF".
        return "#" + ColorUtility.ToHtmlStringRGBA(color);
    }

    public static string Colorize(string text, UiSeverity severity)
    {
        // Escapes the text before wrapping it, so user text cannot close or nest the tag.
        return "<color=" + Hex(For(severity)) + ">" + Escape(text) + "</color>";
    }

    // Chat is rich text; user text must never be able to open another colour tag.
    public static string Escape(string text)
    {
        // Puts a zero-width space after each '<', so "<b>" is no longer read as a tag. Null or
        // empty text gives "".
        return string.IsNullOrEmpty(text) ? "" : text.Replace("<", "<\u200B");
    }

    public static void ApplyPreGame(UnityEngine.SceneManagement.Scene scene)
    {
        foreach (var root in scene.GetRootGameObjects())
        {
            foreach (var camera in root.GetComponentsInChildren<Camera>(true))
            {
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = Background;
                // Depth 10 makes these cameras render after any with a lower depth.
                camera.depth = 10;
            }
            ApplyPreGame(root.transform);
        }
    }

    /// <summary>
    /// Selectables get the generic style first. Texts then turn neon, except input placeholders,
    /// which keep DimGreen. Toggles are restyled afterwards, which runs StyleSelectable on them a
    /// second time.
    /// </summary>
    public static void ApplyPreGame(Transform root)
    {
        foreach (var selectable in root.GetComponentsInChildren<Selectable>(true)) StyleSelectable(selectable);
        foreach (var input in root.GetComponentsInChildren<InputField>(true))
        {
            input.selectionColor = new Color(0.22f, 1f, 0.08f, 0.35f);
            input.caretColor = NeonGreen;
            input.customCaretColor = true;
            if (input.placeholder is Text p) p.color = DimGreen;
        }
        foreach (var text in root.GetComponentsInChildren<Text>(true))
        {
            var input = text.GetComponentInParent<InputField>();
            if (input != null && input.placeholder == text) continue;
            text.color = NeonGreen;
        }
        foreach (var toggle in root.GetComponentsInChildren<Toggle>(true)) StyleToggle(toggle);
        foreach (var slider in root.GetComponentsInChildren<Slider>(true))
            if (slider.fillRect != null && slider.fillRect.GetComponent<Image>() is Image f)
                f.color = NeonGreen;
    }

    static void StyleSelectable(Selectable selectable)
    {
        // A white image lets the ColorBlock tints below show their true colours.
        if (selectable.targetGraphic is Image target) target.color = Color.white;
        var colors = selectable.colors;
        colors.normalColor = ControlBackground;
        colors.highlightedColor = new Color(0.06f, 0.28f, 0.06f, 1);
        colors.selectedColor = new Color(0.04f, 0.20f, 0.05f, 1);
        colors.pressedColor = new Color(0.12f, 0.50f, 0.10f, 1);
        colors.disabledColor = new Color(0.1f, 0.1f, 0.1f, 0.6f);
        colors.colorMultiplier = 1;
        selectable.colors = colors;
        // Neon outline for depth without clutter.
        if (selectable.targetGraphic is Image img && img.GetComponent<Outline>() == null)
        {
            var outline = img.gameObject.AddComponent<Outline>();
            outline.effectColor = DimGreen;
            outline.effectDistance = new Vector2(1, -1);
        }
    }

    public static void StyleToggle(Toggle toggle)
    {
        StyleSelectable(toggle);
        if (toggle.graphic != null) toggle.graphic.color = NeonGreen;
        // Without a sprite, the check graphic becomes a filled box inset in the toggle.
        if (toggle.graphic is Image image && image.sprite == null)
        {
            var rect = image.rectTransform;
            rect.anchorMin = new Vector2(.2f, .2f);
            rect.anchorMax = new Vector2(.8f, .8f);
            // With zero offsets the check box fills the anchors exactly, 60% of the toggle in each
            // direction.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
        // The check shows and hides at once, with no fade.
        toggle.toggleTransition = Toggle.ToggleTransition.None;
    }

    // Dark background rectangle placed behind the target.
    public static Image AddPanelBehind(RectTransform target, Vector2 padding)
    {
        // Taking the target's sibling index moves the target one place later, so the background
        // draws beneath it. It copies the anchors and position and grows sizeDelta by twice the
        // padding: padding (8,4) adds 16 and 8. It ignores raycasts, so clicks reach the target.
        var panel = new GameObject(target.name + "Background", typeof(RectTransform), typeof(Image));
        panel.transform.SetParent(target.parent, false);
        panel.transform.SetSiblingIndex(target.GetSiblingIndex());
        var rect = (RectTransform)panel.transform;
        rect.anchorMin = target.anchorMin;
        rect.anchorMax = target.anchorMax;
        rect.pivot = target.pivot;
        rect.anchoredPosition = target.anchoredPosition;
        rect.sizeDelta = target.sizeDelta + 2 * padding;
        var image = panel.GetComponent<Image>();
        image.color = PanelBackground;
        image.raycastTarget = false;
        return image;
    }

    /// <summary>
    /// Made once and hidden from scenes and saving; it is made again if it is ever destroyed.
    /// </summary>
    public static Texture2D PanelTexture
    {
        get
        {
            if (panelTexture == null)
            {
                panelTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                panelTexture.SetPixel(0, 0, Color.white);
                panelTexture.Apply();
            }
            return panelTexture;
        }
    }

    /// <summary>
    /// The frame is drawn one pixel larger on every side, and the fill over it leaves a 1-pixel
    /// border. GUI.color is put back afterwards.
    /// </summary>
    public static void DrawPanel(Rect rect, Color fill, bool frame = true)
    {
        Color previous = GUI.color;
        if (frame)
        {
            GUI.color = DimGreen;
            GUI.DrawTexture(new Rect(rect.x - 1, rect.y - 1, rect.width + 2, rect.height + 2), PanelTexture);
        }
        GUI.color = fill;
        GUI.DrawTexture(rect, PanelTexture);
        GUI.color = previous;
    }

    /// <summary>
    /// The caller must close this with GUILayout.EndArea.
    /// </summary>
    public static void BeginPanel(Rect rect)
    {
        TracePointer();
        DrawPanel(rect, PanelBackground, true);
        GUILayout.BeginArea(rect, GUI.skin.box);
    }

    /// <summary>
    /// Draws a bold neon title strip, then sets the body text to the severity colour and buttons to
    /// green. The caller must pass the returned colours to EndDialog.
    /// </summary>
    public static void BeginDialog(Rect rect, string title, UiSeverity severity,
        out Color previousContent, out Color previousBackground)
    {
        TracePointer();
        previousContent = GUI.contentColor;
        previousBackground = GUI.backgroundColor;
        DrawPanel(rect, Background, true);
        GUI.contentColor = NeonGreen;
        if (!string.IsNullOrEmpty(title))
            GUI.Label(new Rect(rect.x + 12f, rect.y + 6f, rect.width - 24f, 22f), title,
                new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold });
        GUI.contentColor = For(severity);
        GUI.backgroundColor = new Color(0.10f, 0.60f, 0.10f, 1);
    }

    /// <summary>
    /// Switches content back to neon between the dialog body and its buttons.
    /// </summary>
    public static void DialogButtons()
    {
        GUI.contentColor = NeonGreen;
    }

    public static void EndDialog(Color previousContent, Color previousBackground)
    {
        GUI.contentColor = previousContent;
        GUI.backgroundColor = previousBackground;
    }
}

public static class UnityUI
{
    public static bool ShowInventory { get; set; }
    public static bool ShowBuildMenu { get; set; }

    public static void Update(bool screenSizeChanged) { } // layout is recomputed each OnGUI

    public static void DrawList(string title, string[] rows, int selected, ref Vector2 scroll, bool left)
    {
        DrawList(title, rows, selected, ref scroll, left, false);
    }

    /// <summary>
    /// Window name to the selection index at its last draw.
    /// </summary>
    static readonly Dictionary<string, int> followed = new Dictionary<string, int>();

    // Returns the clicked row, or -1 when no row was clicked.
    public static int DrawList(string title, string[] rows, int selected, ref Vector2 scroll, bool left, bool clickable)
    {
        int clicked = -1;
        // Width is at most 390 or 45% of the screen, and height at most 460 or the screen height
        // minus 150. An 800×600 screen gives 360 by 450.
        float width = Mathf.Min(390f, Screen.width * .45f), height = Mathf.Min(460, Screen.height - 150);
        string window = left ? "inventory" : "build";
        // The left list uses the "inventory" layout and the right one "build", with a minimum size
        // of 240×160; the returned rect may differ from the default.
        var rect = ClientWindowLayout.Apply(window,
            new Rect(left ? 16 : Screen.width - width - 16, 130, width, height),
            new Vector2(240, 160));
        width = rect.width; height = rect.height;
        UiTheme.DrawPanel(rect, UiTheme.PanelBackground, true);
        GUI.BeginGroup(rect);
        var wrapStyle = new GUIStyle(GUI.skin.label) { richText = false, wordWrap = true };
        float titleHeight = wrapStyle.CalcHeight(new GUIContent(title), width - 16);
        GUI.Label(new Rect(8, 8, width - 16, titleHeight), title, wrapStyle);
        // The title area counts as at least 22 pixels high for the layout below.
        titleHeight = Mathf.Max(22, titleHeight);
        // The list starts 16 pixels below the title and keeps at least 1 pixel of height.
        Rect listRect = new Rect(8, titleHeight + 16, width - 16, Mathf.Max(1, height - titleHeight - 34));
        float rowWidth = listRect.width - 20;
        float[] heights = new float[rows.Length];
        float contentHeight = 0;
        // True on the first draw of a window and whenever the selection has changed. Otherwise the
        // user's own scrolling is left alone.
        bool followSelection = !followed.TryGetValue(window, out int lastSelection) || lastSelection != selected;
        followed[window] = selected;
        for (int i = 0; i < rows.Length; i++)
        {
            // Heights are measured with the "> " prefix, with a minimum of 24 pixels.
            heights[i] = Mathf.Max(24, wrapStyle.CalcHeight(new GUIContent("> " + rows[i]), rowWidth) + 4);
            if (i == selected && followSelection)
            {
                // With 24-pixel rows, selected row 5 starts at 120. If scroll.y is 200 it becomes
                // 120. If scroll.y is 0 and the list is 100 pixels high, then 144 > 100 and
                // scroll.y becomes 44.
                if (contentHeight < scroll.y) scroll.y = contentHeight;
                else if (contentHeight + heights[i] > scroll.y + listRect.height) scroll.y = contentHeight + heights[i] - listRect.height;
            }
            contentHeight += heights[i];
        }
        scroll = GUI.BeginScrollView(listRect, scroll, new Rect(0, 0, rowWidth, contentHeight));
        float y = 0;
        for (int i = 0; i < rows.Length; i++)
        {
            Rect rowRect = new Rect(0, y, rowWidth, heights[i]);
            if (i == selected) UiTheme.DrawPanel(rowRect, new Color(0.05f, 0.25f, 0.09f, 1f), false);
            // The hover shade applies only to clickable rows that are not selected.
            if (clickable && i != selected && rowRect.Contains(Event.current.mousePosition))
                UiTheme.DrawPanel(rowRect, new Color(0.12f, 0.16f, 0.20f, 1f), false);
            string rowText = (i == selected ? "> " : "  ") + rows[i];
            if (!clickable) GUI.Label(rowRect, rowText, wrapStyle);
            else if (GUI.Button(rowRect, rowText, wrapStyle)) clicked = i;
            y += heights[i];
        }
        GUI.EndScrollView();
        GUI.EndGroup();
        ClientWindowLayout.DrawGrip(rect);
        return clicked;
    }
}
