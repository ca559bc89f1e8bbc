/*
 * Shows the player's submitted feedback reports page by page from server answers. Receive parses
 * each answer into a queue, and Update on the persistent instance drains it, applying only the
 * answer whose RequestId equals the newest request and timing out stale requests. Update also
 * opens the window once Open has been called and the client is connected. OnGUI lists the items,
 * and its paging buttons call Request with a new offset. CloseWindow restores the cursor and
 * clears Pending, so late answers are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using forever.Networking;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;

/// <summary>
/// The player's own feedback reports with their processing state, in pages of 20: a
/// FeedbackHistoryRequest goes out as 54 and the FeedbackHistoryResponse with the same request id
/// fills the list.
/// </summary>
public sealed class FeedbackHistoryPanel : MonoBehaviour
{
    private const string WindowId = "feedbackHistory";
    /// <summary>
    /// The concurrent queue hands parsed answers from Receive to Update, which may run on different
    /// threads.
    /// </summary>
    private static readonly ConcurrentQueue<FeedbackHistoryResponse> responses = new ConcurrentQueue<FeedbackHistoryResponse>();
    private static FeedbackHistoryPanel instance;
    private static bool requested;
    private List<FeedbackHistoryItem> items = new List<FeedbackHistoryItem>();
    /// <summary>
    /// requestId grows with every Request, so only the newest answer matches; offset is the
    /// position of the shown page as echoed back by the server.
    /// </summary>
    private int requestId, offset;
    private bool hasMore;
    private float sentAt;
    private Vector2 scroll;
    private CursorLockMode previousLock;
    private bool previousVisible;

    public static bool IsOpen { get; private set; }
    public static bool Pending { get; private set; }
    /// <summary>A page arrived without error since the panel was opened.</summary>
    public static bool Loaded { get; private set; }
    public static string ErrorCode { get; private set; } = "";
    public static int EntryCount => instance == null ? 0 : instance.items.Count;

    public static void Open() => requested = true;
    public static void Close() { requested = false; if (instance != null) instance.CloseWindow(); }
    public static bool ContainsReport(Guid id) => instance != null && instance.items.Exists(item => item.Id == id);

    public static void Receive(byte[] payload)
    {
        try
        {
            var response = JsonConvert.DeserializeObject<FeedbackHistoryResponse>(Encoding.UTF8.GetString(payload));
            // At most 16 answers wait in the queue, and further ones are dropped until Update
            // drains it; malformed JSON is only logged.
            if (response != null && responses.Count < 16) responses.Enqueue(response);
        }
        catch (JsonException exception) { Debug.LogError("[FeedbackHistory] Invalid response: " + exception.Message); }
    }

    /// <summary>
    /// Runs before the first scene loads, so one instance exists for the whole run and survives
    /// scene changes.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        var owner = new GameObject("FeedbackHistoryPanel");
        DontDestroyOnLoad(owner);
        instance = owner.AddComponent<FeedbackHistoryPanel>();
    }

    private void Update()
    {
        while (responses.TryDequeue(out var response))
        {
            // An answer to an older request is ignored.
            if (!Pending || response.RequestId != requestId) continue;
            Pending = false;
            ErrorCode = response.Error ?? "";
            // An error answer keeps the previous items, offset and hasMore, so the shown page
            // stays as it was and only the status line changes.
            if (ErrorCode.Length > 0) continue;
            items = response.Items ?? new List<FeedbackHistoryItem>();
            offset = response.Offset;
            hasMore = response.HasMore;
            Loaded = true;
        }
        // The server gives up after 30 s.
        if (Pending && Time.unscaledTime - sentAt > 40f) { Pending = false; ErrorCode = "timeout"; }
        // Open only raises a flag, and the window opens here while connected. Because the flag is
        // cleared every frame, an Open call made while disconnected is dropped rather than kept.
        // Opening clears the list, saves the cursor state for CloseWindow and asks for offset 0.
        if (requested && !IsOpen && GameClient.IsConnected)
        {
            IsOpen = true;
            Loaded = false;
            items.Clear();
            ClientInputFocus.RememberCursor();
            previousLock = Cursor.lockState;
            previousVisible = Cursor.visible;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Request(0);
        }
        requested = false;
        // Losing the connection closes the window the same way Escape does.
        if (IsOpen && (!GameClient.IsConnected || Input.GetKeyDown(KeyCode.Escape))) CloseWindow();
    }

    private void CloseWindow()
    {
        if (!IsOpen) return;
        IsOpen = false;
        // Clearing Pending makes Update skip any answer still on its way, since answers are
        // applied only while a request is pending.
        Pending = false;
        ClientWindowLayout.Release(WindowId);
        ClientInputFocus.ConsumeGameplayFrame();
        ClientInputFocus.RestoreCursor(previousLock, previousVisible);
    }

    private void Request(int page)
    {
        // requestId is increased before validation, so even a request that fails to send
        // invalidates answers to earlier ones; the argument is sent as Offset unchanged.
        var request = new FeedbackHistoryRequest { RequestId = ++requestId, Offset = page };
        try
        {
            FeedbackProtocol.ValidateHistoryRequest(request);
            GameClient.NetworkClient.Send(new NetworkPacket
            {
                PacketType = (int)PacketType.FEEDBACK_HISTORY,
                PacketData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request))
            });
        }
        catch (Exception exception) { ErrorCode = "send_failed"; Debug.LogError("[FeedbackHistory] " + exception.GetType().Name); return; }
        // These are set only after a successful send; on failure ErrorCode becomes "send_failed"
        // and the timeout clock is not started.
        Pending = true;
        ErrorCode = "";
        sentAt = Time.unscaledTime;
    }

    private void OnGUI()
    {
        if (!IsOpen) return;
        // The default rect passed to ClientWindowLayout.Apply is at most 720×520 and keeps 12
        // pixels free on each side. An 800×500 screen, for example, gives 720×476 placed at x 40,
        // y 12.
        float width = Mathf.Min(720, Screen.width - 24), height = Mathf.Min(520, Screen.height - 24);
        Rect window = ClientWindowLayout.Apply(WindowId, new Rect((Screen.width - width) / 2, (Screen.height - height) / 2, width, height), new Vector2(420, 300));
        UiTheme.DrawPanel(window, UiTheme.PanelBackground, true);
        GUI.Label(new Rect(window.x + 8, window.y + 2, window.width - 16, 22), Localization.Ui("feedback_history_title"));
        GUILayout.BeginArea(new Rect(window.x + 8, window.y + 22, window.width - 16, window.height - 22 - 18));
        scroll = GUILayout.BeginScrollView(scroll);
        foreach (var item in items)
        {
            // Category and status codes become localisation keys; for example, category "bug"
            // looks up "feedback_category_bug". Optional version fields are appended only when
            // they are non-empty.
            GUILayout.Label(item.ReportedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " · " +
                Localization.Ui("feedback_category_" + item.Category) + " · " + item.Subject, new GUIStyle(GUI.skin.label) { wordWrap = true });
            GUILayout.Label("  " + Localization.Ui("feedback_status_" + item.Status) +
                (string.IsNullOrEmpty(item.ImplementationStatus) ? "" : " · " + item.ImplementationStatus) +
                (string.IsNullOrEmpty(item.PlannedVersion) ? "" : " · " + Localization.Ui("feedback_planned") + " " + item.PlannedVersion) +
                (string.IsNullOrEmpty(item.ReleasedVersion) ? "" : " · " + Localization.Ui("feedback_released") + " " + item.ReleasedVersion));
        }
        // Requiring Loaded keeps the empty message hidden while the first page is still loading or
        // after an error.
        if (Loaded && items.Count == 0) GUILayout.Label(Localization.Ui("feedback_history_empty"));
        GUILayout.EndScrollView();
        // The status line shows the loading text while a request is pending, otherwise the
        // localised error; "timeout", for example, looks up "feedback_error_timeout".
        GUILayout.Label(Pending ? Localization.Ui("loading") : ErrorCode.Length > 0 ? Localization.Ui("feedback_error_" + ErrorCode) : "");
        GUILayout.BeginHorizontal();
        // GUI.enabled is saved and restored, so the close button stays active while a request is
        // pending and later GUI code is left unaffected.
        bool enabled = GUI.enabled;
        GUI.enabled = enabled && !Pending && offset > 0;
        // Paging sends offsets. From offset 40, the previous button requests 40 minus
        // FeedbackProtocol.PageSize and the next button 40 plus it. Next also needs the server's
        // hasMore and an offset below FeedbackProtocol.MaxOffset, and reload asks for the current
        // offset again.
        if (GUILayout.Button("<")) Request(offset - FeedbackProtocol.PageSize);
        GUI.enabled = enabled && !Pending && hasMore && offset < FeedbackProtocol.MaxOffset;
        if (GUILayout.Button(">")) Request(offset + FeedbackProtocol.PageSize);
        GUI.enabled = enabled && !Pending;
        if (GUILayout.Button(Localization.Ui("designer_reload"))) Request(offset);
        GUI.enabled = enabled;
        if (GUILayout.Button(Localization.Ui("close"))) CloseWindow();
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(window);
    }
}
