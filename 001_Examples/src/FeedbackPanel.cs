/*
 * Collects a feedback report in a window, sends it to the server and waits for the matching
 * result. Update on the persistent instance toggles the window with the bound key, opens it only
 * while connected, and drains the results that Receive queued. It accepts only a result whose Id
 * equals the pending submission. Submit builds, validates and sends a submission and records its
 * Id, and SubmitAutomation reaches the same Submit without the window. OnGUI edits the draft and
 * offers send, history and close buttons.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using forever.Networking;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;

/// <summary>
/// Player feedback (F10): category, subject and description go to the server (53) as a
/// FeedbackSubmission, which stores them in Business Central and answers with a FeedbackResult.
/// </summary>
public sealed class FeedbackPanel : MonoBehaviour
{
    private const string WindowId = "feedback";
    /// <summary>
    /// The toolbar index in category selects one of these codes, which is sent as the category and
    /// also used to build localisation keys.
    /// </summary>
    private static readonly string[] Categories = { "bug", "idea", "other" };
    private static readonly ConcurrentQueue<FeedbackResult> results = new ConcurrentQueue<FeedbackResult>();
    private static FeedbackPanel instance;
    private static bool requested;
    /// <summary>
    /// status holds a localisation key rather than display text; OnGUI passes it through
    /// Localization.Ui.
    /// </summary>
    private string subject = "", body = "", status = "";
    private int category;
    private bool includeSystemInfo = true;
    /// <summary>
    /// Id of the submission awaiting its result; Guid.Empty means nothing is in flight, which
    /// enables the send button and lets Submit send again.
    /// </summary>
    private Guid pending;
    private float sentAt;
    private Vector2 scroll;
    private CursorLockMode previousLock;
    private bool previousVisible;

    public static bool IsOpen { get; private set; }
    public static bool LastStored { get; private set; }
    public static Guid LastId { get; private set; }

    public static void Open() => requested = true;

    /// <summary>True when the open panel holds exactly this draft and the cursor is free for it.</summary>
    public static bool DraftMatches(string subjectText, string bodyText)
        => instance != null && IsOpen && instance.subject == subjectText && instance.body == bodyText &&
           Cursor.visible && Cursor.lockState == CursorLockMode.None;

    /// <summary>Sends the text as subject and description without the window.</summary>
    public static void SubmitAutomation(string text)
    {
        // Without the bootstrapped instance there is no Submit to call, so nothing is sent.
        if (instance == null) return;
        text = text ?? "";
        // The subject is cut to the 120 characters the subject field allows, while the body keeps
        // the whole text: a 300-character text gives a 120-character subject and a 300-character
        // description. The window need not be open.
        instance.Submit(text.Length > 120 ? text.Substring(0, 120) : text, text);
    }

    public static void Receive(byte[] payload)
    {
        try
        {
            var result = JsonConvert.DeserializeObject<FeedbackResult>(Encoding.UTF8.GetString(payload));
            // Up to 16 results wait in the queue; more are dropped until Update drains it, and
            // malformed JSON is only logged.
            if (result != null && results.Count < 16) results.Enqueue(result);
        }
        catch (JsonException exception) { Debug.LogError("[Feedback] Invalid result: " + exception.Message); }
    }

    /// <summary>
    /// Runs before the first scene loads, so one instance lives for the whole run and survives
    /// scene changes.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        var owner = new GameObject("FeedbackPanel");
        DontDestroyOnLoad(owner);
        instance = owner.AddComponent<FeedbackPanel>();
    }

    private void Update()
    {
        while (results.TryDequeue(out var result))
        {
            // Only the answer to the report in flight counts.
            if (pending == Guid.Empty || result.Id != pending) continue;
            pending = Guid.Empty;
            LastStored = result.Stored;
            LastId = result.Id;
            // A stored report clears the draft, while a failed one keeps it for another try and
            // turns the server's error code E into the key "feedback_error_E".
            status = result.Stored ? "feedback_stored" : "feedback_error_" + result.Error;
            if (result.Stored) subject = body = "";
        }
        // The server gives up after 60 s.
        if (pending != Guid.Empty && Time.unscaledTime - sentAt > 75f) { pending = Guid.Empty; status = "feedback_error_timeout"; }
        // The bound key closes an open window or requests opening, and opening happens only while
        // connected because requested is cleared every frame. The draft, status and any pending
        // submission survive closing, so reopening shows them again.
        if (ClientFunctionKeys.GetKeyDown(KeyBindings.Get("feedback"))) { if (IsOpen) Close(); else requested = true; }
        if (requested && !IsOpen && GameClient.IsConnected)
        {
            IsOpen = true;
            // The cursor state is saved for Close, and the cursor is freed so the fields and
            // buttons can be clicked.
            ClientInputFocus.RememberCursor();
            previousLock = Cursor.lockState;
            previousVisible = Cursor.visible;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        requested = false;
        if (IsOpen && (!GameClient.IsConnected || Input.GetKeyDown(KeyCode.Escape))) Close();
    }

    private void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        ClientWindowLayout.Release(WindowId);
        // Dropping keyboard control takes focus away from the subject and description fields, so
        // later keystrokes stop going into them.
        GUIUtility.keyboardControl = 0;
        ClientInputFocus.ConsumeGameplayFrame();
        ClientInputFocus.RestoreCursor(previousLock, previousVisible);
    }

    private void Submit(string subjectText, string bodyText)
    {
        // Only one submission can be in flight; a second call shows the pending status instead of
        // sending.
        if (pending != Guid.Empty) { status = "feedback_pending"; return; }
        // Each submission gets a fresh Id, which the result must echo. The subject and description
        // are trimmed, and system details are attached only while the checkbox is ticked.
        var submission = new FeedbackSubmission
        {
            Id = Guid.NewGuid(), Category = Categories[category], Subject = subjectText.Trim(), Description = bodyText.Trim(),
            SubmittedClientVersion = ClientVersionInfo.ClientVersion,
            SystemInfo = includeSystemInfo ? SystemInfo.operatingSystem + " · " + SystemInfo.processorType + " · " +
                SystemInfo.systemMemorySize + " MB RAM · " + SystemInfo.graphicsDeviceName : ""
        };
        // An ArgumentException from validation shows the invalid status. Any other failure, such
        // as a send error, shows the send error and is logged by type name. In both cases nothing
        // becomes pending.
        try
        {
            FeedbackProtocol.Validate(submission);
            GameClient.NetworkClient.Send(new NetworkPacket
            {
                PacketType = (int)PacketType.FEEDBACK_RESULT,
                PacketData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(submission))
            });
        }
        catch (ArgumentException) { status = "feedback_invalid"; return; }
        catch (Exception exception) { status = "feedback_error_send"; Debug.LogError("[Feedback] " + exception.GetType().Name); return; }
        // Only after a successful send are the Id, the send time and the sending status recorded;
        // LastStored stays false until a stored result arrives.
        pending = submission.Id;
        sentAt = Time.unscaledTime;
        LastStored = false;
        status = "feedback_sending";
    }

    private void OnGUI()
    {
        if (!IsOpen) return;
        float width = Mathf.Min(560, Screen.width - 24), height = Mathf.Min(520, Screen.height - 24);
        Rect window = ClientWindowLayout.Apply(WindowId, new Rect((Screen.width - width) / 2, (Screen.height - height) / 2, width, height), new Vector2(360, 320));
        UiTheme.DrawPanel(window, UiTheme.PanelBackground, true);
        GUI.Label(new Rect(window.x + 8, window.y + 2, window.width - 16, 22), Localization.Ui("feedback_title") + " (F10)");
        GUILayout.BeginArea(new Rect(window.x + 8, window.y + 22, window.width - 16, window.height - 22 - 18));
        GUILayout.Label(Localization.Ui("feedback_category"));
        // The toolbar returns an index within Categories, so Categories[category] in Submit stays
        // in range.
        category = GUILayout.Toolbar(category, Array.ConvertAll(Categories, key => Localization.Ui("feedback_category_" + key)));
        GUILayout.Label(Localization.Ui("feedback_subject"));
        // The fields cap input at 120 characters for the subject and 8000 for the description.
        subject = GUILayout.TextField(subject, 120);
        GUILayout.Label(Localization.Ui("feedback_description"));
        scroll = GUILayout.BeginScrollView(scroll);
        body = GUILayout.TextArea(body, 8000, GUILayout.ExpandHeight(true));
        GUILayout.EndScrollView();
        includeSystemInfo = GUILayout.Toggle(includeSystemInfo, Localization.Ui("feedback_include_system_info"));
        if (!string.IsNullOrEmpty(status)) GUILayout.Label(Localization.Ui(status), new GUIStyle(GUI.skin.label) { wordWrap = true });
        GUILayout.BeginHorizontal();
        bool enabled = GUI.enabled;
        // Send is enabled only when nothing is pending and the subject and description are both
        // non-blank after the trimming Submit applies.
        GUI.enabled = enabled && pending == Guid.Empty && subject.Trim().Length > 0 && body.Trim().Length > 0;
        if (GUILayout.Button(Localization.Ui("feedback_send"))) Submit(subject, body);
        GUI.enabled = enabled;
        // Closes this window and raises the history panel's open flag; that panel opens in its own
        // next Update if the client is connected.
        if (GUILayout.Button(Localization.Ui("feedback_history"))) { Close(); FeedbackHistoryPanel.Open(); }
        if (GUILayout.Button(Localization.Ui("close"))) Close();
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(window);
    }
}
