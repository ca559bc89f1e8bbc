/*
 * Shows a ten-line chat history and a single-line input box with immediate-mode GUI, and hides the
 * older widget references it is given. Messages go into a static, locked list whose revision
 * counter tells the drawing code when to rebuild the cached rich-text history; a language change
 * also forces a rebuild. Update opens input on Enter when no listed panel is open, saving the
 * cursor state, and DrawChat either submits on a later Enter, raising OnBroadcastMessage with the
 * player's name in front, or cancels on Escape. CloseInput then restores the cursor and releases
 * the window. Classify picks an error, warning or info tint from German and English keywords.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;

/// <summary>
/// World chat. OnGUI replaces the development UI references, which remain inactive,
/// per-message allocation and the old panel being hidden behind later OnGUI panels.
/// The first keystroke still arrives on the frame Enter is pressed.
/// </summary>
public class SimpleChatHandler : MonoBehaviour
{
    public static bool IsTyping => showChatInput;
    /// <summary>
    /// Takes the same lock as AddMessage, so the count matches the list at that moment.
    /// </summary>
    public static int MessageCount { get { lock (messages) return messages.Count; } }
    [SerializeField] public InputField input;
    [SerializeField] public Button sendButton;
    [SerializeField] public Text chatMessagesText;

    /// <summary>
    /// Capacity of the history; appending beyond it drops the oldest line.
    /// </summary>
    private const int MaxMessages = 10;
    private const float InputHeight = 22f;
    private const float Margin = 10f;

    public delegate void OnSendBroadcastMessage(string message);
    public delegate void OnReceiveBroadcastMessage(string message);
    public static event OnSendBroadcastMessage OnBroadcastMessage;

    /// <summary>
    /// Starts at -1 so the first draw rebuilds, since messageRevision starts at 0.
    /// </summary>
    private long cachedHistoryRevision = -1;
    /// <summary>
    /// -1 forces the first height measurement; a rebuild resets it to force another.
    /// </summary>
    private float cachedContentWidth = -1f;
    private Vector2 historyScroll;
    /// <summary>
    /// Text last placed into the GUI content, compared after a rebuild to decide whether to scroll
    /// to the bottom.
    /// </summary>
    private string lastHistoryText;
    private string cachedHistoryText, cachedHistoryLanguage;
    private GUIContent cachedHistoryContent;
    private float cachedContentHeight;

    // ChatLine.Severity holds the chosen tint.
    private struct ChatLine { public string Time, Text; public UiSeverity Severity; }

    private static readonly List<ChatLine> messages = new List<ChatLine>(MaxMessages);
    private static long messageRevision = 0;
    private static GUIStyle lineStyle, inputStyle;
    /// <summary>
    /// Set by the most recent Awake, so ResetSession can clear that instance's input and scroll
    /// state.
    /// </summary>
    private static SimpleChatHandler instance;
    /// <summary>
    /// Cursor state captured when input opens and handed back by CloseInput.
    /// </summary>
    private static CursorLockMode previousLock;
    private static bool previousVisible;

    private static bool showChatInput = false;
    private const string InputControl = "ChatInput";
    private string message = "";
    private bool focusInput;
    /// <summary>
    /// Frame on which Enter opened the input; DrawChat ignores Enter on that frame so the same key
    /// press does not submit.
    /// </summary>
    private int openedFrame = -1;

    private void Awake()
    {
        instance = this;
        // Turning off GUI layout skips the layout pass, since drawing here uses explicit
        // rectangles only.
        useGUILayout = false;
    }

    private void Start()
    {
        HideLegacyWidget(input != null ? input.gameObject : null);
        HideLegacyWidget(sendButton != null ? sendButton.gameObject : null);
        HideLegacyWidget(chatMessagesText != null ? chatMessagesText.gameObject : null);
    }

    private void HideLegacyWidget(GameObject widget)
    {
        // The handler's own object is never deactivated, even when a field points at it.
        if (widget != null && widget != gameObject) widget.SetActive(false);
    }

    private void Update()
    {
        // Opens only when input is closed and none of the listed panels is open.
        if (!showChatInput && !BuildingRequestClient.IsResultDialogOpen && !AnimationPreviewPanel.IsOpen && !ConsoleController.IsOpen &&
            !FeedbackPanel.IsOpen && !FeedbackHistoryPanel.IsOpen &&
            (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
        {
            ClientInputFocus.PrepareModalSwitch(true);
            previousLock = Cursor.lockState;
            previousVisible = Cursor.visible;
            // The cursor is unlocked and shown so the text field can be used; the previous state
            // was saved first.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            showChatInput = true;
            focusInput = true;
            openedFrame = Time.frameCount;
        }
    }

    /// <summary>Append a line tinted by its System.Messages severity prefix.</summary>
    public static void AddMessage(string message) => AddMessage(message, Classify(message));

    /// <summary>Append a warning or error tinted, never green.</summary>
    public static void AddWarning(string message) => AddMessage(message, UiSeverity.Warning);
    /// <summary>
    /// Always tinted as an error, whatever the text says.
    /// </summary>
    public static void AddError(string message) => AddMessage(message, UiSeverity.Error);

    public static void AddMessage(string message, UiSeverity severity)
    {
        // Null or empty messages are ignored and do not bump the revision.
        if (string.IsNullOrEmpty(message)) return;
        lock (messages)
        {
            // Example: with ten lines stored, an eleventh removes the first before being added.
            if (messages.Count == MaxMessages) messages.RemoveAt(0);
            messages.Add(new ChatLine { Time = System.DateTime.Now.ToString("HH:mm:ss"), Text = message, Severity = severity });
            // The bump makes the next DrawHistory rebuild its cached text.
            messageRevision++;
        }
    }

    /// <summary>Server bracket prefixes stay neutral by policy, the word alone shows error or warning.</summary>
    public static UiSeverity Classify(string message)
    {
        if (string.IsNullOrEmpty(message)) return UiSeverity.Info;
        // Errors are checked before warnings, so "Fehler: nicht geladen" is an error; the matches
        // are case-insensitive substring tests.
        if (Contains(message, "Abgelehnt") || Contains(message, "Fehler") ||
            Contains(message, "Keine Berechtigung") || Contains(message, "nicht gefunden") ||
            Contains(message, "Unbekannt") || Contains(message, "failed"))
            return UiSeverity.Error;
        // " muss " and " müssen " carry spaces so they match only as separate words.
        if (Contains(message, "zu weit entfernt") || Contains(message, "Bitte kurz warten") ||
            Contains(message, "Verwendung:") || Contains(message, "läuft bereits") ||
            Contains(message, " muss ") || Contains(message, " müssen ") ||
            Contains(message, "nicht geladen") || StartsWithDenial(message))
            return UiSeverity.Warning;
        return UiSeverity.Info;
    }

    /// <summary>German denial words behind the optional "[structure:...] " bracket prefix.</summary>
    private static bool StartsWithDenial(string message)
    {
        int index = 0;
        // Skips every leading group that ends in "] "; "[a] [b] Nichts da" leaves index at
        // "Nichts", and a bracket with no "] " stops the skipping there.
        while (index < message.Length && message[index] == '[')
        {
            int close = message.IndexOf("] ", index, StringComparison.Ordinal);
            if (close < 0) break;
            index = close + 2;
        }
        foreach (string prefix in new[] { "Kein ", "Keine ", "Nichts ", "Nicht " })
            if (string.CompareOrdinal(message, index, prefix, 0, prefix.Length) == 0) return true;
        return false;
    }

    private static bool Contains(string text, string value) => text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Empty the session history (Reset System flow: a fresh world reads as a clean chat).</summary>
    public static void ResetSession()
    {
        // The revision bump makes the next draw rebuild an empty history.
        lock (messages) { messages.Clear(); messageRevision++; }
        CloseInput();
        if (instance != null)
        {
            instance.message = "";
            instance.historyScroll = Vector2.zero;
            // Clearing this makes the next rebuilt text count as changed, so the scroll is reset.
            instance.lastHistoryText = null;
        }
    }

    public static void CloseInput()
    {
        // Only the first call after opening restores the cursor; later calls return here.
        if (!showChatInput) return;
        showChatInput = false;
        // Takes keyboard focus off the text field.
        GUIUtility.keyboardControl = 0;
        ClientWindowLayout.Release("chat");
        ClientInputFocus.RestoreCursor(previousLock, previousVisible);
        ClientInputFocus.ConsumeGameplayFrame();
    }

    private void OnDestroy()
    {
        // Closing on destroy restores the cursor if input was still open.
        CloseInput();
        if (instance == this) instance = null;
    }

    private void OnGUI()
    {
        long token = FrameTrace.Begin();
        // DrawChat runs between FrameTrace.Begin and End, and End still runs if drawing throws.
        try { DrawChat(); }
        finally { FrameTrace.End(14, token); }
    }

    private void DrawChat()
    {
        // Nothing is drawn outside Play or when there is no history and input is closed.
        if (UnitySceneManager.GameState != ForeverGameState.Play || (MessageCount == 0 && !showChatInput)) return;
        EnsureStyles();

        // Width is capped at 620 and shrinks on narrow screens to keep a 10 pixel margin on both
        // sides.
        float width = Mathf.Min(620f, Screen.width - Margin * 2);
        // The "chat" entry of ClientWindowLayout may replace this default bottom-left rectangle,
        // 260 pixels tall.
        Rect rect = ClientWindowLayout.Apply("chat", new Rect(Margin, Screen.height - 260f - Margin, width, 260f), new Vector2(260f, 130f));
        // The input row sits 4 pixels above the panel's bottom edge, and the history ends 4 pixels
        // above it.
        float inputTop = rect.yMax - InputHeight - 4f;
        DrawHistory(rect, inputTop - 4f);
        if (!showChatInput) return;

        Event input = Event.current;
        bool submit = input.type == EventType.KeyDown &&
                      (input.keyCode == KeyCode.Return || input.keyCode == KeyCode.KeypadEnter) &&
                      Time.frameCount != openedFrame;
        bool cancel = input.type == EventType.KeyDown && input.keyCode == KeyCode.Escape;
        if (submit || cancel)
        {
            // Consuming the event stops other GUI code from also acting on this key.
            input.Use();
            // Text is captured and cleared before closing, so cancel and submit both leave an
            // empty field.
            string text = message;
            message = "";
            CloseInput();
            if (submit && !string.IsNullOrWhiteSpace(text))
                OnBroadcastMessage?.Invoke(GameClient.LocalPlayer.Name + ": " + text);
            return;
        }

        var inputRect = new Rect(rect.x + 6, inputTop, rect.width - 30, InputHeight);
        UiTheme.DrawPanel(inputRect, new Color(0, 0, 0, 0.85f), true);
        GUI.SetNextControlName(InputControl);
        // Input is limited to 160 characters.
        message = GUI.TextField(inputRect, message, 160, inputStyle);
        // Focus is requested once, after the control name has been assigned for this frame.
        if (focusInput) { GUI.FocusControl(InputControl); focusInput = false; }
    }

    private void DrawHistory(Rect rect, float bottom)
    {
        if (MessageCount == 0 && !showChatInput) return;

        UiTheme.DrawPanel(rect, UiTheme.PanelBackground, showChatInput);
        GUI.Label(new Rect(rect.x + 6, rect.y + 2, rect.width - 12, InputHeight), Localization.Ui("chat"));

        ChatLine[] snapshot = null;
        long revision;
        bool rebuilt;
        bool changed;
        // The lock covers only the revision check and the copy; the string is built outside it.
        lock (messages)
        {
            revision = messageRevision;
            // Language change invalidates the cached, already rendered string.
            string language = Localization.Language;
            if (cachedHistoryRevision != revision || cachedHistoryLanguage != language)
            {
                snapshot = messages.ToArray();
                cachedHistoryLanguage = language;
            }
        }

        // A rebuild happens only when a snapshot was copied under the lock.
        rebuilt = snapshot != null;
        changed = false;
        if (rebuilt)
        {
            // Severity tints before each non-Default line (the base label stays green),
            // a gap-fill history line shows its explicit translation.
            string timeHex = UiTheme.Hex(UiTheme.DimGreen);
            var builder = new System.Text.StringBuilder();
            for (int i = 0; i < snapshot.Length; i++)
            {
                ChatLine entry = snapshot[i];
                if (i > 0) builder.Append('\n');
                builder.Append("<color=" + timeHex + ">" + entry.Time + "</color> " +
                    UiTheme.Colorize(Localization.ServerMessage(entry.Text), entry.Severity));
            }
            cachedHistoryText = builder.ToString();
            // Scroll jumps only when the text really differs, not on every revision bump.
            changed = !string.Equals(cachedHistoryText, lastHistoryText, StringComparison.Ordinal);
            cachedHistoryRevision = revision;
            // Forces the height to be measured again for the new text.
            cachedContentWidth = -1f;
        }

        var viewport = new Rect(rect.x + 6, rect.y + InputHeight, rect.width - 12, Mathf.Max(1f, bottom - rect.y - InputHeight));
        // Content is 20 pixels narrower than the viewport and never below 1.
        float contentWidth = Mathf.Max(1f, viewport.width - 20f);
        if (cachedHistoryContent == null) cachedHistoryContent = new GUIContent();
        // Also refreshes the content when the cached text differs from it without a rebuild.
        if (rebuilt || cachedHistoryContent.text != cachedHistoryText)
        {
            cachedHistoryContent.text = cachedHistoryText;
            lastHistoryText = cachedHistoryText;
        }
        // Measuring is done only when the content width changes or after a rebuild.
        if (cachedContentWidth != contentWidth)
        {
            cachedContentHeight = lineStyle.CalcHeight(cachedHistoryContent, contentWidth);
            cachedContentWidth = contentWidth;
        }
        // Scrolls to the bottom; example: content 300 high in a 200-high viewport gives a scroll
        // of 100.
        if (changed) historyScroll.y = Mathf.Max(0, cachedContentHeight - viewport.height);
        historyScroll = GUI.BeginScrollView(viewport, historyScroll, new Rect(0, 0, contentWidth, cachedContentHeight));
        GUI.Label(new Rect(0, 0, contentWidth, cachedContentHeight), cachedHistoryContent, lineStyle);
        GUI.EndScrollView();
        ClientWindowLayout.DrawGrip(rect);
    }

    private static void EnsureStyles()
    {
        // Styles are built once, on the first draw with content, and shared by every instance.
        if (lineStyle != null) return;
        lineStyle = new GUIStyle(GUI.skin.label)
        {
            richText = true,
            wordWrap = true,
            clipping = TextClipping.Clip,
            fontSize = 13
        };
        // Default tint; Colorize wraps severity tints outside the label style.
        lineStyle.normal.textColor = UiTheme.Info;
        inputStyle = new GUIStyle(GUI.skin.textField) { fontSize = 13 };
        // Backgrounds are removed so the panel drawn beneath the field shows through.
        inputStyle.normal.background = inputStyle.focused.background =
            inputStyle.hover.background = null;
        inputStyle.normal.textColor = inputStyle.focused.textColor =
            inputStyle.hover.textColor = UiTheme.NeonGreen;
        inputStyle.padding = new RectOffset(6, 6, 3, 3);
    }
}
