/*
 * Crafting status packets are received and cached for the current game session and connection, and
 * the latest one is shown as a progress panel. Receive decodes each payload and tags it with the
 * session generation and connection. The tagged status goes on a concurrent queue, and the single
 * live instance drains that queue in Update. Stale entries are filtered at Receive, in Update and
 * in Current, so a status from an ended session or a different connection is never shown.
 * ResetSession increments the atomic generation counter and empties the queue.
 */
using System.Collections.Concurrent;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using System;
using System.Threading;
using DataReceivedEventArgs = forever.Networking.DataReceivedEventArgs;
using UnityEngine;

/// <summary>Small client cache and presentation for the player-owned crafting action.</summary>
public sealed class PlayerCraftPanel : MonoBehaviour
{
    /// <summary>
    /// Receive stops adding once 16 entries are waiting; later packets are dropped until Update
    /// drains the queue.
    /// </summary>
    private static readonly ConcurrentQueue<(int Generation, long Connection, PlayerCraftStatus Status)> received = new();
    private static int generation;

    /// <summary>Changes whenever the active game session ends, invalidating queued packets and layout reservations.</summary>
    public static int SessionGeneration => Volatile.Read(ref generation);

    /// <summary>Whether a fresh in-progress snapshot can safely represent a local gathering action.</summary>
    public static bool HasFreshProgress
    {
        get
        {
            var status = Current;
            // Requires an active status with positive duration and elapsed time that was received
            // within the last 3 s. A non-null Current means the instance is present.
            return status != null && status.Active && status.DurationSeconds > 0 && status.ElapsedSeconds > 0 &&
                   Time.unscaledTime - instance.receivedAt <= 3;
        }
    }
    public static bool Completed => Current != null && Current.Phase == PlayerCraftPhase.Completed;
    /// <summary>
    /// Null unless the instance exists, the client is connected, and both the generation and the
    /// connection captured with the status match the current ones.
    /// </summary>
    public static PlayerCraftStatus Current =>
        instance != null && GameClient.IsConnected &&
        ClientLogin.TryGetBuildingIdentity(out _, out var connection) &&
        instance.sessionGeneration == SessionGeneration && instance.statusConnection == connection
            ? instance.status
            : null;
    public static string DiagnosticSnapshot
    {
        get
        {
            var status = Current;
            // Uses invariant formatting, and "R" prints the floats in round-trip form.
            return status != null
                ? FormattableString.Invariant(
                    $"phase={status.Phase};job={status.JobId};elapsed={status.ElapsedSeconds:R};duration={status.DurationSeconds:R};progress={status.Progress:R};age={Time.unscaledTime - instance.receivedAt:F2}")
                : "phase=none";
        }
    }
    private PlayerCraftStatus status;
    private float receivedAt;
    private Vector2 scroll;
    private int sessionGeneration;
    private long statusConnection;
    private static PlayerCraftPanel instance;
    private const string ConstructionRecipePrefix = "construction:";

    private void Awake()
    {
        // The instance fixes its generation and connection here; status stays null until Update
        // accepts a snapshot.
        sessionGeneration = SessionGeneration;
        statusConnection = ClientLogin.BuildingSessionGeneration;
        instance = this;
    }
    private void OnDestroy()
    {
        ClientWindowLayout.Release("craft");
        if (instance == this) instance = null;
    }

    public static void Receive(byte[] payload, int panelGeneration, long connection)
    {
        // Packets tagged with another generation or connection are dropped before decoding. Only a
        // FormatException from decoding is logged and swallowed.
        if (panelGeneration != SessionGeneration || !ClientLogin.TryGetBuildingIdentity(out _, out var current) || connection != current) return;
        try
        {
            var decoded = PlayerCraftStatus.Decode(payload);
            if (received.Count < 16) received.Enqueue((panelGeneration, connection, decoded));
        }
        catch (FormatException exception) { Debug.LogError($"[PlayerCraftPanel] Rejected invalid crafting status: {exception.Message}"); }
    }

    public static void ResetSession()
    {
        // The counter is incremented before the drain, so a Receive that passes its check just
        // before the increment still enqueues an entry with an old generation, and Update rejects
        // it.
        Interlocked.Increment(ref generation);
        while (received.TryDequeue(out _)) {}
        ClientWindowLayout.Release("craft");
    }

    private void Start()
    {
        GameClient.NetworkClient?.Send(new NetworkPacket { PacketType = (int)PacketType.CRAFTING_RESPONSE, PacketData = Array.Empty<byte>() });
    }

    private void Update()
    {
        // Once the generation moves past the value captured in Awake, this instance clears its
        // status every frame and no longer drains the queue.
        if (sessionGeneration != SessionGeneration) { status = null; return; }
        var connection = ClientLogin.BuildingSessionGeneration;
        if (statusConnection != connection) status = null;
        // Every queued snapshot is consumed; the last matching one wins and its arrival time is
        // recorded.
        while (received.TryDequeue(out var snapshot))
        {
            if (snapshot.Generation == sessionGeneration && snapshot.Connection == connection && snapshot.Connection == ClientLogin.BuildingSessionGeneration)
            {
                status = snapshot.Status;
                statusConnection = snapshot.Connection;
                receivedAt = Time.unscaledTime;
            }
        }
    }

    private void OnGUI()
    {
        // The panel is hidden outside Play, without a current status, or when the status is Idle.
        // A finished status stays visible for 12 s after it was received.
        if (UnitySceneManager.GameState != ForeverGameState.Play || Current == null || status.Phase == PlayerCraftPhase.Idle) return;
        if (!status.Active && Time.unscaledTime - receivedAt > 12) return;
        // The default rectangle is 380 by 190 at (16, 85), with a minimum size of 260 by 150.
        var rect = ClientWindowLayout.Apply("craft", new Rect(16, 85, 380, 190), new Vector2(260, 150));
        UiTheme.DrawPanel(rect, UiTheme.PanelBackground, true);
        GUI.Label(new Rect(rect.x + 8, rect.y + 2, rect.width - 16, 22), Localization.Ui("crafting"));
        GUILayout.BeginArea(new Rect(rect.x + 8, rect.y + 26, rect.width - 16, rect.height - 44));
        scroll = GUILayout.BeginScrollView(scroll);
        GUILayout.Label(Heading(status));
        GUILayout.Label(Localization.Ui("craft_" + status.Phase.ToString().ToLowerInvariant()));
        var bar = GUILayoutUtility.GetRect(10, 18, GUILayout.ExpandWidth(true));
        UiTheme.DrawPanel(bar, new Color(0.05f, 0.1f, 0.06f), false);
        UiTheme.DrawPanel(new Rect(bar.x, bar.y, bar.width * status.Progress, bar.height), UiTheme.DimGreen, false);
        GUI.Label(bar, $"{status.Progress:P0}  ({status.ElapsedSeconds:0.0}/{status.DurationSeconds:0.0} s)");
        var style = new GUIStyle(GUI.skin.label) { wordWrap = true };
        GUILayout.Label(Localization.Ui("materials") + ": " + status.Inputs + " → " + status.Outputs, style);
        // An active status shows a stale note once no update has arrived for 3 s.
        if (status.Active && Time.unscaledTime - receivedAt > 3f)
            GUILayout.Label(Localization.Ui("craft_stale"));
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(rect);
    }
    /// <summary>
    /// A null recipe is treated as empty. For a "construction:" recipe, the text after the prefix
    /// is localized as a building name with a construction-site label. Otherwise the heading shows
    /// the item with its cycle count and the worksite, or the inventory label when there is no
    /// worksite.
    /// </summary>
    private static string Heading(PlayerCraftStatus status)
    {
        var recipe = status.Recipe ?? "";
        if (recipe.StartsWith(ConstructionRecipePrefix, StringComparison.Ordinal))
            return Localization.Building(recipe.Substring(ConstructionRecipePrefix.Length)) + " | " + Localization.Ui("construction_site");
        return Localization.Item(recipe) + " ×" + status.Cycles +
               " | " + (string.IsNullOrEmpty(status.Worksite) ? Localization.Ui("craft_context_inventory") : Localization.Item(status.Worksite));
    }
}
