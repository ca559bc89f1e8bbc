/*
 * Parses server status messages on the receive thread, publishes the latest values to any caller
 * and feeds privileged tick costs into a graph on the main thread. Receive swaps in a new
 * dictionary and queues it. Update handles the toggle key and drains the queue into Add, which
 * refreshes the process list and appends a graph sample. OnGUI draws the graph with player count,
 * speed, staleness and process rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;

/// <summary>
/// Server status and tick costs (F8, permission ui.perf.server). A SERVER_PERF_RESPONSE is UTF-8
/// text with one key=value per line: every client gets "players" and "simSpeed"; privileged clients
/// also get "tickMs", one "ms.&lt;section&gt;" per cost section and "processes" (rows
/// "name,cpu%,MB,..." joined by ';').
/// </summary>
public sealed class ServerPerfPanel : MonoBehaviour
{
    public sealed class Processes { public List<string[]> Rows = new List<string[]>(); }

    /// <summary>
    /// Replaced as a whole by Receive and never edited in place, so readers on other threads see
    /// one complete message.
    /// </summary>
    private static volatile Dictionary<string, string> status = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>Filled by Receive on the socket thread, drained by Update.</summary>
    private static readonly ConcurrentQueue<Dictionary<string, string>> samples = new ConcurrentQueue<Dictionary<string, string>>();
    /// <summary>
    /// UTC ticks of the last message; because it starts at 0, the status reads as stale until the
    /// first message arrives.
    /// </summary>
    private static long lastTicks;
    private static int samplesReceived;
    private PerfGraph graph = new PerfGraph();
    private bool visible;

    public static bool IsVisible { get; private set; }
    public static int SamplesReceived => Volatile.Read(ref samplesReceived);
    /// <summary>All values of the latest message.</summary>
    public static IReadOnlyDictionary<string, string> Status => status;
    /// <summary>True while no message arrived within the last 10 s.</summary>
    public static bool StatusIsStale => DateTime.UtcNow.Ticks - Interlocked.Read(ref lastTicks) > TimeSpan.TicksPerSecond * 10;
    public static string StatusValue(string key) => status.TryGetValue(key, out var value) ? value : "?";
    public static string SimulationSpeedText => status.TryGetValue("simSpeed", out var value) ? value + "x" : "?";
    public Processes ProcessSnapshot { get; private set; }

    public static void Receive(byte[] payload)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in Encoding.UTF8.GetString(payload ?? Array.Empty<byte>()).Split('\n'))
        {
            int split = line.IndexOf('=');
            // Lines without '=' or starting with it are skipped, a value may itself contain '=',
            // Trim removes a trailing \r, and a repeated key keeps its last value; for example
            // "ms.physics= 1.25" gives key ms.physics and value 1.25.
            if (split > 0) values[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
        }
        status = values;
        Interlocked.Exchange(ref lastTicks, DateTime.UtcNow.Ticks);
        Interlocked.Increment(ref samplesReceived);
        // The status and the counter always update, but at most 64 samples wait for Update, and
        // any extra ones are never graphed.
        if (samples.Count < 64) samples.Enqueue(values);
    }

    public void SetVisible(bool value) => IsVisible = visible = value;

    private void Update()
    {
        bool allowed = ClientPermissions.Has(ClientPermissions.ServerPerfUi) && UnitySceneManager.GameState == ForeverGameState.Play;
        if (allowed && ClientFunctionKeys.GetKeyDown(KeyBindings.Get("serverPerf"))) visible = !visible;
        // Losing the permission or leaving Play hides the panel even if it was toggled on.
        if (!allowed) visible = false;
        IsVisible = visible;
        while (samples.TryDequeue(out var values)) Add(values);
    }

    private void OnDestroy() => IsVisible = false;

    private void Add(Dictionary<string, string> values)
    {
        // The process list is replaced only by a message that carries it; otherwise the previous
        // rows stay.
        if (values.TryGetValue("processes", out var rows))
            ProcessSnapshot = new Processes { Rows = rows.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(row => row.Split(',')).ToList() };
        if (!values.TryGetValue("tickMs", out var total)) return;
        // Ordinal sorting gives the same section order in every message, which the graph
        // comparison below relies on; names drop the "ms." prefix, so "ms.ai" becomes "ai".
        var sections = values.Keys.Where(key => key.StartsWith("ms.", StringComparison.Ordinal)).OrderBy(key => key, StringComparer.Ordinal).ToArray();
        var names = sections.Select(key => key.Substring(3)).ToArray();
        // A new section set starts a new history.
        if (!graph.Sections.SequenceEqual(names)) graph = new PerfGraph(names);
        graph.Add(sections.Select(key => Number(values[key])).ToArray(), Number(total));
    }

    /// <summary>
    /// Unparsable, NaN or infinite text counts as 0, so one bad value cannot break the graph;
    /// "1.5e1" parses to 15.
    /// </summary>
    private static float Number(string text)
        => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && float.IsFinite(value) ? value : 0f;

    private void OnGUI()
    {
        if (!visible || UnitySceneManager.GameState != ForeverGameState.Play) return;
        // Bottom-right corner; the client graph stacks above it.
        var rect = new Rect(Screen.width - 560f - 12f, Screen.height - 330f, 560f, 300f);
        // The area is registered on every GUI event, while the text and graph are built only on
        // Repaint.
        ClientWindowLayout.MarkArea("server_perf", rect);
        if (Event.current.type != EventType.Repaint) return;
        var extra = new StringBuilder(Localization.Ui("Players") + " " + StatusValue("players") + " · " +
            Localization.Ui("SimulationSpeed") + " " + SimulationSpeedText);
        if (StatusIsStale) extra.Append(" · ").Append(Localization.Ui("ServerStatusStale"));
        if (ProcessSnapshot != null) foreach (var row in ProcessSnapshot.Rows) extra.Append('\n').Append(string.Join(" · ", row));
        graph.Draw(rect, "Server-Tick-Kosten (F8) · ms pro Tick", extra.ToString());
    }
}
