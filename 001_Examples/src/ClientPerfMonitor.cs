/*
 * Samples the client's per-frame cost once per Update and feeds three consumers. The sources are
 * Unity profiler recorders, the FrameTrace sections and GC allocation. The consumers are a
 * half-second rolling graph drawn in OnGUI, a KPI window that is sent to the server as a key=value
 * packet every kpiInterval seconds, and an optional manual capture. The capture buffers one row
 * per frame and writes a CSV file plus JSON metadata when it stops. Bootstrap creates the single
 * persistent instance. OnEnable starts the recorders that Update reads, and OnDisable disposes
 * them. Entering or leaving play resets every accumulator, and over-budget frames can also write
 * one spike log line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Profiling;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using forever.Terrain.Unity;
using Newtonsoft.Json;
using Unity.Profiling;
using Debug = UnityEngine.Debug;

/// <summary>
/// Measures the per-frame cost in phases of the Unity timeline that matter for the
/// client - even though the simulation itself already lives on the server.
/// Shows the cost per section in a rolling graph (F9), accumulates samples into a
/// configurable report window and sends only the short KPI report to the server
/// for terminal output (optional, interval 0 = local graph only). On Debug
/// builds, F11 temporarily starts a raw high-rate profile capture whose companion frame and metadata
/// files can be correlated with KPI data. Release builds never write raw profiler files.
///
/// GPU frame time is not sampled.
/// </summary>
[DefaultExecutionOrder(-32000)]
public sealed class ClientPerfMonitor : MonoBehaviour
{
    /// <summary>
    /// Graph buckets are averaged and pushed every 0.5 s, which gives the two samples per second
    /// named in the graph title.
    /// </summary>
    const float GraphInterval = 0.5f;
    const int MaxWindowFrames = 20000;
    /// <summary>
    /// 18000 rows is five minutes at 60 FPS. The capture then stops with reason "frame-limit". This
    /// constant also sizes the preallocated Frames and Counters buffers.
    /// </summary>
    const int ManualCaptureFrameLimit = 18000;
    /// <summary>
    /// 512 MiB is 536,870,912 bytes. The raw file is measured at most once per second, and the
    /// capture stops with "raw-size-limit" once the file reaches this size.
    /// </summary>
    const long ManualCaptureRawByteLimit = 512L * 1024 * 1024;
    /// <summary>
    /// Byte budget for the whole KPI payload. Optional diagnostic lines that would exceed it are
    /// counted as omitted.
    /// </summary>
    const int KpiMaxPayloadBytes = 4096;
    /// <summary>
    /// These state bits are published in the metadata JSON, while SampleState sets the same values
    /// as literals, so the two must stay equal. Bit k matches StateNames[k], so 1 is play and 2048
    /// is perfGraph.
    /// </summary>
    const int StatePlay = 1;
    const int StateFocused = 2;
    const int StateCursorLocked = 4;
    const int StateCursorVisible = 8;
    const int StateUiBlocks = 16;
    const int StateInventory = 32;
    const int StateWorldMap = 64;
    const int StateGlobe = 128;
    const int StateBuild = 256;
    const int StateChat = 512;
    const int StateWindowDrag = 1024;
    const int StatePerfGraph = 2048;
    /// <summary>
    /// Counter index layout: 0–14 are FrameTrace sections, 15 is gc0, 16 is gcAllocKb, 17 is npcs,
    /// and from 18 there is one slot per marker. CounterMarkers names that first marker slot.
    /// </summary>
    const int CounterGc0 = 15;
    const int CounterGcAllocKb = 16;
    const int CounterNpcs = 17;
    const int CounterMarkers = 18;

    /// <summary>
    /// Each entry is a built-in Unity profiler marker. Its position sets the recorder index, the
    /// graph series, the "sections" order and the marker CSV column, so reordering shifts all of
    /// them together.
    /// </summary>
    static readonly (string Label, ProfilerCategory Category, string Name)[] Markers =
    {
        ("fixed", ProfilerCategory.Internal, "FixedUpdate.ScriptRunBehaviourFixedUpdate"),
        ("physics", ProfilerCategory.Physics, "Physics.Simulate"),
        ("update", ProfilerCategory.Internal, "Update.ScriptRunBehaviourUpdate"),
        ("late", ProfilerCategory.Internal, "PreLateUpdate.ScriptRunBehaviourLateUpdate"),
        ("anim", ProfilerCategory.Animation, "PreLateUpdate.DirectorUpdateAnimationBegin"),
        ("render", ProfilerCategory.Render, "Camera.Render"),
        ("gui", ProfilerCategory.Gui, "GUI.Repaint"),
        ("present", ProfilerCategory.Render, "Gfx.WaitForPresentOnGfxThread"),
        ("gc", ProfilerCategory.Scripts, "GC.Collect"),
    };

    /// <summary>
    /// Holds one recorder per Markers entry at the same index. OnEnable fills the list and
    /// OnDisable empties it.
    /// </summary>
    readonly List<ProfilerRecorder> recorders = new List<ProfilerRecorder>();
    readonly string[] labels = new string[Markers.Length];
    /// <summary>
    /// Per-marker milliseconds summed over the current graph bucket, including invalid frames. It
    /// is cleared whenever a bucket is pushed.
    /// </summary>
    readonly double[] graphSum = new double[Markers.Length];
    /// <summary>
    /// Per-marker milliseconds summed over the current KPI window, counting only frames that pass
    /// IsValidFrameMs.
    /// </summary>
    readonly double[] windowSum = new double[Markers.Length];
    static readonly string[] StateNames =
    {
        "play", "focused", "cursorLocked", "cursorVisible", "uiBlocksGameplay", "inventory",
        "worldMap", "globe", "build", "chatTyping", "windowDrag", "perfGraph",
    };
    /// <summary>
    /// Collects frame times, input and state samples, and the worst frame's counters between
    /// reports. It is built with the 12 state names and the 27 counter names.
    /// </summary>
    readonly ClientFrameKpiWindow kpiWindow = new ClientFrameKpiWindow(
        StateNames, CounterNames(), MaxWindowFrames, 50f);
    /// <summary>
    /// Shared by both [ClientKpi] warnings. A warning is written only when TryAcquire grants it.
    /// </summary>
    readonly DiagnosticLogBudget kpiBudget = new DiagnosticLogBudget(2, 600);
    /// <summary>
    /// Report period in seconds, overridable with -kpiInterval. A value of 0 or below disables
    /// sending and makes the panel show the disabled text.
    /// </summary>
    float kpiInterval = 60f;
    /// <summary>
    /// Last summary line of the graph. It is rebuilt for every bucket and cleared on a play-state
    /// change.
    /// </summary>
    string summary = "";
    string displayExtra = "";

    static string[] CounterNames()
    {
        // The names follow the counter index layout: 15 "trace." names, three fixed names, then
        // "marker." plus each label, giving 27 with nine markers.
        var names = new string[18 + Markers.Length];
        for (var i = 0; i < 15; i++) names[i] = "trace." + FrameTrace.Names[i];
        names[15] = "gc0"; names[16] = "gcAllocKb"; names[17] = "npcs";
        for (var i = 0; i < Markers.Length; i++) names[18 + i] = "marker." + Markers[i].Label;
        return names;
    }

    /// <summary>Frame time above which one terminal line names the sections of that frame; 0 disables.</summary>
    float spikeLogMs = 50f;
    /// <summary>
    /// LogSpike consults this budget for every qualifying frame. It writes TakeSuppressed into the
    /// next line that passes.
    /// </summary>
    readonly DiagnosticLogBudget spikeBudget = new DiagnosticLogBudget(12, 60d);
    /// <summary>
    /// Keys for the two optional payload lines, in the same order as the values passed to
    /// AppendOptionalLines.
    /// </summary>
    static readonly string[] OptionalKeys = { "inputSummary", "spikeContext" };
    [RuntimeInitializeOnLoadMethod]
    static void Bootstrap()
    {
        // RuntimeInitializeOnLoadMethod runs this once at startup. DontDestroyOnLoad keeps the
        // monitor, its window and any capture alive across scene loads.
        var go = new GameObject("ClientPerfMonitor");
        DontDestroyOnLoad(go);
        var mon = go.AddComponent<ClientPerfMonitor>();
        // Scans for flag/value pairs; stopping at Length - 1 guarantees args[i + 1] exists. A
        // later repeat of the flag overwrites an earlier one, and an unparsable value keeps the 60
        // s default. Parsing is culture-invariant, so "0.5" is read the same under any locale.
        var args = Environment.GetCommandLineArgs();
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i] == "-kpiInterval" &&
                float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                mon.kpiInterval = v;
        // Same scan for the spike threshold. For example, "-clientSpikeLogMs 0" turns spike lines
        // off, because LogSpike returns when spikeLogMs <= 0.
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i] == "-clientSpikeLogMs" &&
                float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var s))
                mon.spikeLogMs = s;
    }

    /// <summary>
    /// One line per over-budget frame with every traced section's cost - the line the
    /// on-screen graph makes visible but cannot record after the fact.
    /// </summary>
    void LogSpike(float frameMs)
    {
        // The cheap checks come first and TryAcquire comes last, so only frames that would really
        // log use up the budget. The first ten frames never log. Example: with a threshold of 50,
        // a 62.3 ms frame at frame 500 is logged if the budget allows.
        if (spikeLogMs <= 0 || frameMs < spikeLogMs || Time.frameCount < 10 ||
            !spikeBudget.TryAcquire(Time.realtimeSinceStartup)) return;
        // frameId is frameCount - 1 because unscaledDeltaTime read in this Update measures the
        // frame that just completed.
        var line = new StringBuilder(string.Create(CultureInfo.InvariantCulture,
            $"[ClientSpike] utc={DateTime.UtcNow:O};frameId={Time.frameCount - 1};frame={frameMs:0.0}ms;" +
            $"suppressed={spikeBudget.TakeSuppressed()};" +
            $"play={UnitySceneManager.GameState};" +
            $"globe={GlobeView.IsOpen};globeDraws={GlobeView.ProjectionDraws};" +
            $"globeSubmitMs={GlobeView.LastProjectionSubmitMs:0.00};" +
            $"originShifts={forever.Terrain.Unity.FloatingOrigin.ShiftCount};" +
            $"originFrame={FloatingOriginScene.LastShiftFrame};" +
            $"originMs={FloatingOriginScene.LastShiftMs:0.00}"));
        // Totals the 15 traced sections so the untraced remainder can be shown. Example: a 62.0 ms
        // frame with 41.5 ms traced prints untraced=20.5. A traced total above the frame time
        // clamps the remainder to 0.
        var traced = 0.0;
        for (var i = 0; i < CounterGc0; i++)
        {
            traced += FrameTrace.Last[i];
            line.Append(';').Append(FrameTrace.Names[i]).Append('=')
                .Append(FrameTrace.Last[i].ToString("0.0", CultureInfo.InvariantCulture));
            line.Append(';').Append(FrameTrace.Names[i]).Append("Calls=").Append(FrameTrace.LastCalls[i]);
        }
        line.Append(string.Create(CultureInfo.InvariantCulture,
            $";untraced={Math.Max(0.0, frameMs - traced):0.0};" +
            $"gc0={FrameTrace.LastGcCollections};npcs={NetEntityUpdateHandler.NpcCount}"));
        // Pointer drag statistics are taken for the same completed frame id that the line reports.
        var pointerStats = ClientPointerEventGate.ForFrame(Time.frameCount - 1);
        line.Append(string.Create(CultureInfo.InvariantCulture,
            $";guiDrags={pointerStats.Drags};guiDragsDropped={pointerStats.Dropped}" +
            $";guiDragLeaks={pointerStats.Leaks};guiDragCycleMs={pointerStats.CycleMs:0.00}" +
            $";guiDragDispatchMs={pointerStats.DispatchMs:0.00}"));
        // ProfilerRecorder time values are nanoseconds, hence the multiplication by 1e-6 to get
        // milliseconds. Recorders with no sample are left out rather than printed as 0.
        for (var i = 0; i < recorders.Count; i++)
            if (recorders[i].Valid && recorders[i].Count > 0)
                line.Append(FormattableString.Invariant(
                    $";marker:{labels[i]}={recorders[i].LastValue * 1e-6:0.00}"));
        // LastContext is appended as-is; no separator is added here.
        line.Append(OriginRenderDiagnostics.LastContext);
        line.Append(string.Create(CultureInfo.InvariantCulture,
            $";npcSource={NetEntityUpdateHandler.SourceTimedSnapshots};npcQueueMaxMs={NetEntityUpdateHandler.MaxQueueAgeMs:0.00};" +
            $"npcMovingGapMaxMs={NetEntityUpdateHandler.MaxMovingSourceGapMs:0.00};" +
            $"npcUnderflows={NetEntityUpdateHandler.BufferUnderrunEvaluations}/{NetEntityUpdateHandler.MovingPoseEvaluations}"));
        // Terrain fields appear only when a procedural view exists. Water, lava and vegetation are
        // each skipped when null, so the set of fields varies from line to line.
        var terrain = MapManager.ProceduralView;
        if (terrain != null)
        {
            AppendLod(line, "land", terrain.Lod);
            AppendLod(line, "water", terrain.Water?.Lod);
            AppendLod(line, "lava", terrain.Lava?.Lod);
            var vegetation = terrain.VegetationView;
            if (vegetation != null)
                line.Append(string.Create(CultureInfo.InvariantCulture,
                    $";vegCells={vegetation.CellCount};vegGroups={vegetation.SpatialGroups};" +
                    $"vegJobs={vegetation.ActiveJobs};vegPending={vegetation.PendingCount};" +
                    $"vegUploads={vegetation.PendingUploads};vegInstances={vegetation.InstanceCount};" +
                    $"vegBatches={vegetation.SubmittedBatches};vegCulled={vegetation.FrustumCulledBatches};" +
                    $"vegQueryMs={vegetation.LastQueryMilliseconds:0.00};" +
                    $"vegUploadMs={vegetation.LastUploadMilliseconds:0.00};" +
                    $"vegUploadResolveMs={vegetation.LastUploadResolveMilliseconds:0.00};" +
                    $"vegUploadResolveMaxItemMs={vegetation.LastUploadResolveMaxItemMilliseconds:0.00};" +
                    $"vegUploadResolveKey={vegetation.LastUploadResolveWorstKey};" +
                    $"vegUploadApplyMs={vegetation.LastUploadApplyMilliseconds:0.00};" +
                    $"vegUploadPrepareMs={vegetation.LastUploadPreparationMilliseconds:0.00};" +
                    $"vegDrawMs={vegetation.LastDrawMilliseconds:0.00}"));
        }
        forever.UnityLogger.UnityLogger.Info(line.ToString());
    }

    static void AppendLod(StringBuilder text, string name, TerrainLodRenderer lod)
    {
        // A null LOD renderer adds nothing. Otherwise seven fields are added, each prefixed with
        // the name, such as landSelectMs or waterShown.
        if (lod == null) return;
        text.Append(string.Create(CultureInfo.InvariantCulture,
            $";{name}SelectMs={lod.LastSelectionMs:0.00};{name}ChunksMs={lod.LastChunkUpdateMs:0.00};" +
            $"{name}VisibleMs={lod.LastVisibilityMs:0.00};{name}Selected={lod.SelectedCount};" +
            $"{name}Shown={lod.ShownCount};{name}Pending={lod.Chunks.PendingCount};" +
            $"{name}Built={lod.Chunks.TotalBuilt}"));
    }

    void OnEnable()
    {
        // labels and recorders are filled in Markers order, so index i means the same marker
        // everywhere. Each recorder has capacity one, so only LastValue, the latest frame, is ever
        // read.
        for (var i = 0; i < Markers.Length; i++)
        {
            labels[i] = Markers[i].Label;
            recorders.Add(ProfilerRecorder.StartNew(Markers[i].Category, Markers[i].Name,
                1, ProfilerRecorderOptions.Default));
        }
        // Managed bytes allocated per frame. Update, the worst-frame snapshot and the capture rows
        // all read it.
        gcAlloc = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame", 1,
            ProfilerRecorderOptions.Default);
        // A fresh graph, with both clocks set to now, keeps time from before enabling out of the
        // first bucket and the first window.
        graph = new PerfGraph(labels);
        graphStart = windowStart = Time.unscaledTime;
        UpdateDisplayText();
    }

    void OnDisable()
    {
        // A running capture is finished and its files written before the recorders it reads are
        // disposed.
        if (manualCapture != null) StopManualProfilerCapture("component-disabled");
        foreach (var r in recorders) r.Dispose();
        recorders.Clear();
        gcAlloc.Dispose();
    }

    ProfilerRecorder gcAlloc;
    PerfGraph graph;
    /// <summary>
    /// These unscaledTime marks start the current graph bucket and KPI window. Each time a bucket
    /// or window is reset they are set to now.
    /// </summary>
    float graphStart, windowStart;
    int graphFrames;
    float graphTime, graphMax;
    double windowGcBytes, graphGcBytes;
    /// <summary>
    /// The F9 toggle. IsVisible mirrors it every Update for other panels to read.
    /// </summary>
    bool visible;
    /// <summary>
    /// Play state from the previous Update, used to detect a transition.
    /// </summary>
    bool wasPlay;
    /// <summary>
    /// Non-null only while a capture runs. StopManualProfilerCapture clears it before any other
    /// step.
    /// </summary>
    ManualCapture manualCapture;
    GUIContent captureStatusContent;
    GUISkin captureStatusSkin;
    GUIStyle captureStatusStyle;
    /// <summary>
    /// Infinity while a persistent status is shown; otherwise 15 s after the last status was set.
    /// </summary>
    float captureStatusExpires;

    /// <summary>
    /// Count of KPI packets sent since load. The panel text shows it after its next rebuild.
    /// </summary>
    public static int KpiSent { get; private set; }
    public static bool IsVisible { get; private set; }

    void Update()
    {
        // Roll is called before anything in this method reads FrameTrace.Last.
        // DefaultExecutionOrder(-32000) makes this Update run ahead of scripts with default order.
        FrameTrace.Roll();

        // Counters from a closed world must not leak into the next one.
        var inPlay = UnitySceneManager.GameState == ForeverGameState.Play;
        // Any switch into or out of play resets the graph, the visibility and the KPI window, so
        // no report or graph bucket spans two sessions.
        if (inPlay != wasPlay)
        {
            wasPlay = inPlay;
            ResetSamples(Time.unscaledTime);
        }

        if (inPlay && ClientFunctionKeys.GetKeyDown(KeyBindings.Get("clientPerf"))) visible = !visible;
        // F11 is accepted in play, and outside play only while a capture runs, so a running
        // capture can always be stopped. Shift+F11 stops it. Plain F11 starts a capture, or
        // re-shows the recording status if one is already running.
        if (ClientFunctionKeys.GetKeyDown(KeyCode.F11) && (inPlay || manualCapture != null))
        {
            var stopManual = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (stopManual) StopManualProfilerCapture("manual");
            else StartManualProfilerCapture();
        }
        IsVisible = visible;

        // Unscaled time, so pausing or a changed timeScale does not distort the measured frame
        // cost.
        var frame = Time.unscaledDeltaTime * 1000f;
        LogSpike(frame);
        graphFrames++;
        graphTime += frame;
        graphMax = Mathf.Max(graphMax, frame);
        // Invalid frames still count in the graph. They are kept out of windowSum and
        // windowGcBytes.
        var validFrame = ClientFrameKpiWindow.IsValidFrameMs(frame);

        // When the window marks this completed frame as its new worst, the counters are
        // snapshotted right away, while FrameTrace and the recorders still hold that frame's
        // values.
        if (kpiWindow.RecordCompletedFrame(Time.frameCount - 1, frame))
            CaptureWorstFrame();
        // Input and state are sampled once and shared by the KPI window and the capture, so both
        // record identical masks.
        var buttons = SampleHeldButtons();
        var states = SampleState(inPlay);
        kpiWindow.SampleRunningFrame(buttons, states);
        RecordManualProfilerFrame(buttons, states, frame);
        // An invalid or empty recorder adds nothing, yet the division still uses graphFrames. A
        // missing marker therefore lowers its average instead of failing.
        for (var i = 0; i < recorders.Count; i++)
        {
            var recorder = recorders[i];
            if (!recorder.Valid || recorder.Count == 0) continue;
            var ms = recorder.LastValue * 1e-6;
            graphSum[i] += ms;
            if (validFrame) windowSum[i] += ms;
        }
        if (gcAlloc.Valid) { graphGcBytes += gcAlloc.LastValue; if (validFrame) windowGcBytes += gcAlloc.LastValue; }

        var now = Time.unscaledTime;
        // Example: 30 frames in 0.5 s with graphTime of 500 ms give an average of 16.67 ms, shown
        // as 60.0 FPS. Every marker sum is divided by the same 30.
        if (now - graphStart >= GraphInterval && graphFrames > 0)
        {
            var samples = new float[labels.Length];
            for (var i = 0; i < samples.Length; i++)
            {
                samples[i] = (float)(graphSum[i] / graphFrames);
                graphSum[i] = 0;
            }
            var avg = graphTime / graphFrames;
            graph.Add(samples, avg);
            // Mathf.Max(0.01f, avg) keeps the FPS value finite when avg is 0. For GC, 3,072,000
            // bytes over 30 frames is shown as 100.0 KB/Frame.
            summary = string.Create(CultureInfo.InvariantCulture,
                $"Client: {1000f / Mathf.Max(0.01f, avg):0.0} FPS · Ø {avg:0.00} ms · max {graphMax:0} ms · " +
                $"GC {graphGcBytes / graphFrames / 1024.0:0.0} KB/Frame · Mono {Profiler.GetMonoUsedSizeLong() / (1024.0 * 1024.0):0} MB");
            UpdateDisplayText();
            graphStart = now;
            graphFrames = 0;
            graphTime = graphMax = 0;
            graphGcBytes = 0;
        }

        // Window report: client section averages plus client machine information.
        if (kpiInterval > 0 && now - windowStart >= kpiInterval)
        {
            // A report needs a live connection. When disconnected, the window is still reset
            // below, so its data is dropped. A window holding only invalid frames logs a warning
            // instead of sending.
            if (GameClient.IsConnected && GameClient.NetworkClient != null)
            {
                if (kpiWindow.Frames > 0) SendKpi(now - windowStart);
                else if (kpiWindow.InvalidFrames > 0 && kpiBudget.TryAcquire(now))
                    forever.UnityLogger.UnityLogger.Warn(FormattableString.Invariant(
                        $"[ClientKpi] Report skipped: no valid frame time in window ({kpiWindow.InvalidFrames} invalid)."));
            }
            // The window resets after every elapsed interval, whether or not anything was sent, so
            // each report covers about kpiInterval seconds.
            ResetWindow(now);
        }
    }

    void ResetSamples(float now)
    {
        // The graph is also hidden, so F9 must be pressed again after re-entering play.
        visible = false;
        graph = new PerfGraph(labels);
        summary = "";
        Array.Clear(graphSum, 0, graphSum.Length);
        graphStart = now;
        graphFrames = 0;
        graphTime = graphMax = 0;
        graphGcBytes = 0;
        ResetWindow(now);
    }

    /// <summary>
    /// Restarts only the KPI window; the graph bucket carries on.
    /// </summary>
    void ResetWindow(float now)
    {
        windowStart = now;
        kpiWindow.Reset();
        Array.Clear(windowSum, 0, windowSum.Length);
        windowGcBytes = 0;
    }

    /// <summary>
    /// Bits 1, 2 and 4 mean left, right and middle held, matching mouseButtonMask in the metadata.
    /// </summary>
    static int SampleHeldButtons()
    {
        var mask = 0;
        if (Input.GetMouseButton(0)) mask |= 1;
        if (Input.GetMouseButton(1)) mask |= 2;
        if (Input.GetMouseButton(2)) mask |= 4;
        return mask;
    }

    /// <summary>
    /// The window-level flags are set first. Outside play the method returns before the gameplay
    /// flags, so those bits are 0 then.
    /// </summary>
    int SampleState(bool inPlay)
    {
        var flags = 0;
        if (Application.isFocused) flags |= 2;
        if (Cursor.lockState == CursorLockMode.Locked) flags |= 4;
        if (Cursor.visible) flags |= 8;
        if (visible) flags |= 2048;
        if (!inPlay) return flags;

        flags |= 1;
        if (ClientInputFocus.BlocksGameplay) flags |= 16;
        if (UnityUI.ShowInventory) flags |= 32;
        if (WorldMap.IsOpen) flags |= 64;
        if (GlobeView.IsOpen) flags |= 128;
        // Any of the three placement modes sets the build bit.
        if (ClickToBuild.buildModeEnabled || ClickToBuild.BlueprintModeEnabled || ClickToBuild.CraftedPlacementActive)
            flags |= 256;
        if (SimpleChatHandler.IsTyping) flags |= 512;
        if (ClientWindowLayout.IsInteracting) flags |= 1024;
        return flags;
    }

    /// <summary>
    /// Uptime of the current worst frame, reported in spikeContext as atUptimeS.
    /// </summary>
    double worstUptime;

    void CaptureWorstFrame()
    {
        // Fills the window's WorstCounters array in CounterNames order. A marker with no sample is
        // stored as 0 here, not left out. The bound on 18 + m guards against an array shorter than
        // the full layout.
        var counters = kpiWindow.WorstCounters;
        int i = 0;
        for (; i < 15; i++) counters[i] = FrameTrace.Last[i];
        counters[15] = FrameTrace.LastGcCollections;
        counters[16] = gcAlloc.Valid ? gcAlloc.LastValue / 1024.0 : 0;
        counters[17] = NetEntityUpdateHandler.NpcCount;
        for (var m = 0; m < recorders.Count && 18 + m < counters.Length; m++)
            counters[18 + m] = recorders[m].Valid && recorders[m].Count > 0
                ? recorders[m].LastValue * 1e-6 : 0;
        worstUptime = Time.realtimeSinceStartupAsDouble;
    }

    /// <summary>
    /// Called only when the window holds frames, which keeps the divisions by frames below defined.
    /// </summary>
    void SendKpi(float seconds)
    {
        var frames = kpiWindow.Frames;
        var sumMs = kpiWindow.SumMs;
        var maxMs = kpiWindow.MaxMs;
        var p95Ms = kpiWindow.Percentile(0.95);

        var sections = new StringBuilder();
        // Builds e.g. "fixed=0.12;physics=0.40;...", the average milliseconds per window frame for
        // each marker in Markers order.
        for (var i = 0; i < labels.Length; i++)
        {
            if (i > 0) sections.Append(';');
            sections.Append(labels[i]).Append('=')
                .Append((windowSum[i] / frames).ToString("0.00", CultureInfo.InvariantCulture));
        }

        const int maxPayloadBytes = KpiMaxPayloadBytes;
        var payload = new StringBuilder();
        // Each line is key=value followed by a newline. Newlines inside a value become spaces so
        // every value stays on one line, and null becomes empty.
        void Add(string key, string value) => payload.Append(key).Append('=')
            .Append((value ?? "").Replace('\n', ' ')).Append('\n');

        Add("clientVersion", Application.version);
        Add("netcode", ClientVersionInfo.NetcodeVersion.ToString(CultureInfo.InvariantCulture));
        Add("platform", Application.platform.ToString());
        Add("window", Fmt(seconds));
        // Computed from summed frame time: 3600 frames with sumMs of 60000 give 60. The 0.001 s
        // floor avoids division by zero.
        Add("fps", Fmt(frames / Math.Max(0.001, sumMs / 1000.0)));
        Add("frameAvgMs", Fmt(sumMs / frames));
        Add("frameP95Ms", Fmt(p95Ms));
        Add("frameMaxMs", Fmt(maxMs));
        Add("gcAllocKb", Fmt(windowGcBytes / frames / 1024.0));
        Add("managedMb", Fmt(Profiler.GetMonoUsedSizeLong() / (1024.0 * 1024.0)));
        Add("processMb", Fmt(Profiler.GetTotalReservedMemoryLong() / (1024.0 * 1024.0)));
        Add("systemMb", SystemInfo.systemMemorySize.ToString(CultureInfo.InvariantCulture));
        Add("cpu", SystemInfo.processorType);
        Add("cores", SystemInfo.processorCount.ToString(CultureInfo.InvariantCulture));
        Add("cpuMhz", SystemInfo.processorFrequency.ToString(CultureInfo.InvariantCulture));
        Add("gpu", SystemInfo.graphicsDeviceName);
        Add("gpuMb", SystemInfo.graphicsMemorySize.ToString(CultureInfo.InvariantCulture));
        Add("os", SystemInfo.operatingSystem);
        Add("resolution", Screen.width + "x" + Screen.height);
        // Guards against an empty quality list before indexing it.
        Add("quality", QualitySettings.names.Length > 0
            ? QualitySettings.names[QualitySettings.GetQualityLevel()] : "");
        Add("sections", sections.ToString());
        Add("frameP50Ms", Fmt(kpiWindow.Percentile(0.5)));
        Add("frameP99Ms", Fmt(kpiWindow.Percentile(0.99)));
        Add("clientUptimeSeconds", Fmt(Time.realtimeSinceStartupAsDouble));

        // The optional lines come last and are checked against the 4096-byte budget. The return
        // value is how many of them did not fit.
        var omitted = ClientFrameKpiWindow.AppendOptionalLines(payload, KpiMaxPayloadBytes, OptionalKeys, new[]
        {
            kpiWindow.FormatInputSummary(),
            kpiWindow.FormatSpikeContext(FormattableString.Invariant(
                $"atUptimeS={worstUptime:0.0};gpuMs=notSampled")),
        });
        if (omitted > 0 && kpiBudget.TryAcquire(Time.realtimeSinceStartup))
            forever.UnityLogger.UnityLogger.Warn(FormattableString.Invariant(
                $"[ClientKpi] {omitted} optional diagnostic value(s) exceeded the {maxPayloadBytes}-byte payload budget and were replaced by a placeholder."));

        // The payload is sent as UTF-8 text in a ClientPerformance packet.
        GameClient.NetworkClient.Send(new NetworkPacket
        {
            PacketType = (int)PacketType.ClientPerformance,
            PacketData = Encoding.UTF8.GetBytes(payload.ToString()),
        });
        KpiSent++;
    }

    /// <summary>
    /// Up to three decimals with trailing zeros dropped, culture-invariant. For example, 16.6667
    /// becomes "16.667" and 60.0 becomes "60".
    /// </summary>
    static string Fmt(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    void OnGUI()
    {
        // The capture status is drawn even when the graph is hidden or the client is out of play.
        DrawManualProfilerStatus();
        if (!visible || graph == null || UnitySceneManager.GameState != ForeverGameState.Play) return;
        var width = 560f;
        // Anchored bottom-right with a 12 px margin. PanelStackOffset lifts the graph above the
        // server panel when that panel is shown.
        var rect = new Rect(Screen.width - width - 12f, Screen.height - 330f - PanelStackOffset(), width, 300f);
        // Called before the Repaint filter, so it runs for every GUI event type. Drawing happens
        // on Repaint only.
        ClientWindowLayout.MarkArea("client_perf", rect);
        if (Event.current.type != EventType.Repaint) return;
        graph.Draw(rect, "Client-Frame-Kosten (F9) · ms pro Frame, 2 Samples/s", displayExtra);
    }

    /// <summary>Vertical stacking of the corner panels: the server panel is anchored to the bottom too.</summary>
    static float PanelStackOffset() => ServerPerfPanel.IsVisible ? 336f : 0f;

    /// <summary>
    /// Rebuilt on enable and after every graph bucket. Changes to KpiSent therefore appear with up
    /// to half a second of delay.
    /// </summary>
    void UpdateDisplayText() => displayExtra = summary
        + "\n" + SystemInfo.processorType
        + " · " + SystemInfo.processorCount + " Kerne"
        + " · " + SystemInfo.systemMemorySize + " MB RAM"
        + " · " + SystemInfo.graphicsDeviceName
        + (kpiInterval > 0 ? FormattableString.Invariant(
            $"\nKPI-Bericht an Server alle {kpiInterval:0} s (gesendet: {KpiSent})")
            : "\nKPI-Bericht deaktiviert")
        + "\n" + Localization.Ui("client_profiler_hint");

    /// <summary>
    /// Starts one high-rate raw Profiler capture controlled with F11. Debug builds,
    /// editors, and Development Players manage Unity's native sampler. Release builds
    /// keep the sampler disabled and drive the ProfilerMarker scope so no editor/debug
    /// state is permanently enabled and no .raw handle is created.
    /// </summary>
    void StartManualProfilerCapture()
    {
        // Only one capture runs at a time. A second start just refreshes the status.
        if (manualCapture != null)
        {
            SetManualProfilerStatus(Localization.Ui("client_profiler_recording"), true);
            return;
        }

        ManualCapture capture = null;
        try
        {
            // Files go into a "profiling" folder under the configuration directory. The stem is a
            // millisecond UTC stamp plus the first 8 hex characters of a new GUID, so captures
            // started in the same millisecond still get distinct names.
            var directory = Path.Combine(RuntimePaths.ConfigurationDirectory(), "profiling");
            Directory.CreateDirectory(directory);
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture);
            var stem = Path.Combine(directory, "forever-client-" + stamp + "-"
                + Guid.NewGuid().ToString("N").Substring(0, 8));
            // RawPath is null outside debug builds. Later code uses that null to skip the raw size
            // check.
            capture = new ManualCapture(stem, Debug.isDebugBuild ? stem + ".raw" : null);
            capture.NextSizeCheck = Time.realtimeSinceStartupAsDouble + 1.0;
            // The previous settings are stored in every build. HasSavedProfilerSettings stays
            // false outside debug builds, so restoring does nothing there.
            capture.PreviousProfilerEnabled = Profiler.enabled;
            capture.PreviousBinaryLog = Profiler.enableBinaryLog;
            capture.PreviousLogFile = Profiler.logFile;
            if (Debug.isDebugBuild)
            {
                // Only Debug builds are allowed to take over Unity Profiler capture
                // state. Release builds record the high-rate frame rows below through
                // ProfilerMarker, so no .raw handle/file is opened or left enabled.
                capture.HasSavedProfilerSettings = true;
                // The profiler is switched off while its log file and binary logging change, then
                // back on so it writes to the new .raw file.
                Profiler.enabled = false;
                Profiler.logFile = capture.RawPath;
                Profiler.enableBinaryLog = true;
                Profiler.enabled = true;
            }
            // Assigned only after all setup succeeds, so a failure leaves no half-started capture.
            // The catch block restores profiler state if setup had already changed it.
            manualCapture = capture;
            SetManualProfilerStatus(Localization.Ui("client_profiler_recording"), true);
            Debug.Log("[ClientProfilerCapture] started; raw=" + capture.RawPath
                + ";framesCsv=" + capture.FileStem + ".frames.csv"
                + ";metadata=" + capture.FileStem + ".metadata.json");
        }
        catch (Exception ex)
        {
            if (capture != null && capture.HasSavedProfilerSettings)
            {
                try { RestoreManualProfilerSettings(capture); }
                catch (Exception restoreEx) { Debug.LogException(restoreEx); }
            }
            Debug.LogException(ex);
            SetManualProfilerStatus(Localization.Ui("client_profiler_failed"), false);
        }
    }

    void StopManualProfilerCapture(string reason)
    {
        var capture = manualCapture;
        if (capture == null)
        {
            SetManualProfilerStatus(Localization.Ui("client_profiler_not_running"), false);
            return;
        }
        // Cleared before the restore and the file I/O, so a throwing step cannot leave the capture
        // running, and a repeated call just reports "not running".
        manualCapture = null;
        var endedUtc = DateTime.UtcNow;
        // Both end stamps are taken before the restore and the writes, so their cost is kept out
        // of durationSeconds.
        var endedTicks = Stopwatch.GetTimestamp();
        Exception restoreException = null;
        try
        {
            // A restore failure is recorded and writing still goes ahead. The status then shows
            // the failure text even though the files may have been saved.
            RestoreManualProfilerSettings(capture);
        }
        catch (Exception ex)
        {
            restoreException = ex;
            Debug.LogException(ex);
        }
        try
        {
            WriteManualProfilerFiles(capture, endedUtc, endedTicks, reason);
            // Frame-limit stops get their own message. {path} in the localized text is replaced by
            // the file stem.
            var statusKey = reason == "frame-limit"
                ? "client_profiler_frame_limit" : "client_profiler_saved";
            var status = Localization.Ui(statusKey).Replace("{path}", capture.FileStem);
            if (restoreException != null) status = Localization.Ui("client_profiler_failed");
            SetManualProfilerStatus(status, false);
            Debug.Log("[ClientProfilerCapture] stopped; reason=" + reason + ";frames=" + capture.FrameCount
                + ";profilerRestored=" + (restoreException == null)
                + ";raw=" + capture.RawPath
                + ";framesCsv=" + capture.FileStem + ".frames.csv"
                + ";metadata=" + capture.FileStem + ".metadata.json");
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            SetManualProfilerStatus(Localization.Ui("client_profiler_failed"), false);
        }
    }

    /// <summary>
    /// Does nothing unless a debug start saved settings. The finally block restores binary logging,
    /// the file and the enabled flag even if disabling throws, then clears the flag so a second
    /// call is a no-op.
    /// </summary>
    static void RestoreManualProfilerSettings(ManualCapture capture)
    {
        if (!capture.HasSavedProfilerSettings) return;
        try { Profiler.enabled = false; }
        finally
        {
            Profiler.enableBinaryLog = capture.PreviousBinaryLog;
            Profiler.logFile = capture.PreviousLogFile;
            Profiler.enabled = capture.PreviousProfilerEnabled;
            capture.HasSavedProfilerSettings = false;
        }
    }

    /// <summary>
    /// Runs once per Update with the shared input and state samples. It stops the capture first if
    /// the buffer is full or the raw file is too large.
    /// </summary>
    void RecordManualProfilerFrame(int heldButtons, int stateFlags, float frameMs)
    {
        var capture = manualCapture;
        if (capture == null) return;
        if (capture.FrameCount >= capture.Frames.Length)
        {
            StopManualProfilerCapture("frame-limit");
            return;
        }
        // The size check runs at most once per second and only when a raw file exists. An
        // IOException while reading the size also stops the capture.
        if (capture.RawPath != null && Time.realtimeSinceStartupAsDouble >= capture.NextSizeCheck)
        {
            capture.NextSizeCheck = Time.realtimeSinceStartupAsDouble + 1.0;
            try
            {
                if (new FileInfo(capture.RawPath).Length >= ManualCaptureRawByteLimit)
                {
                    StopManualProfilerCapture("raw-size-limit");
                    return;
                }
            }
            catch (IOException ex)
            {
                Debug.LogWarning("[ClientProfilerCapture] size-check failed; raw=" + capture.RawPath + ";error=" + ex.Message);
                StopManualProfilerCapture("raw-size-check-failed");
                return;
            }
        }
        // The sampling work is wrapped in ManualCaptureSampleMarker, so its cost and timing show
        // up in the raw profile.
        using (ManualCaptureSampleMarker.Auto())
        {
        var camera = Camera.main;
        var hasPlayer = GameClient.LocalPlayer != null;
        var mousePosition = Input.mousePosition;
        // Holds this frame's input, pose and state, plus durations and traces for completed frame
        // frameCount - 1.
        var pendingFrame = new ManualCaptureFrame
        {
            FrameCount = Time.frameCount,
            CompletedFrame = Time.frameCount - 1,
            StopwatchTicks = Stopwatch.GetTimestamp(),
            UptimeSeconds = Time.realtimeSinceStartupAsDouble,
            FrameMs = frameMs,
            MouseButtons = heldButtons,
            MouseButtonsDown = SampleMouseButtonsDown(),
            MouseButtonsUp = SampleMouseButtonsUp(),
            MovementKeys = SampleMovementKeys(),
            MouseX = mousePosition.x,
            MouseY = mousePosition.y,
            MouseDeltaX = Input.GetAxisRaw("Mouse X"),
            MouseDeltaY = Input.GetAxisRaw("Mouse Y"),
            StateFlags = stateFlags,
            HasPlayerPosition = hasPlayer,
            PlayerPosition = hasPlayer ? GameClient.LocalPlayer.Position : Vector3.zero,
            HasCamera = camera != null,
            CameraPosition = camera != null ? camera.transform.position : Vector3.zero,
            CameraRotation = camera != null ? camera.transform.rotation : Quaternion.identity,
            NpcProxies = NetEntityUpdateHandler.NpcCount,
            GcAllocBytes = gcAlloc.Valid && gcAlloc.Count > 0 ? gcAlloc.LastValue : -1,
            Gc0 = GC.CollectionCount(0),
            Gc1 = GC.CollectionCount(1),
            Gc2 = GC.CollectionCount(2),
            Gc0CollectionsThisFrame = FrameTrace.LastGcCollections,
            NetEntitiesMs = (float)FrameTrace.Last[0],
            UiMs = (float)FrameTrace.Last[3],
            TerrainLodMs = (float)FrameTrace.Last[5],
            VegetationMs = (float)FrameTrace.Last[6],
            TargetingMs = (float)FrameTrace.Last[11],
            TargetGuiMs = (float)FrameTrace.Last[12],
            CameraMs = (float)FrameTrace.Last[13],
            ChatGuiMs = (float)FrameTrace.Last[14],
        };
        // Trace: the Update of frame N stores a pending row with N's start input. At N+1 the
        // metrics for completed frame N are copied into that row and it is saved. The first Update
        // only creates a pending row, and the final pending row is never saved.
        if (capture.HasPendingFrame)
        {
            // Unity's profilers produce the completed frame's metrics after that
            // frame's final frame-boundary input sample. Pair pose/input from one
            // frame with durations/traces from the previous completed frame.
            var row = capture.PendingFrame;
            // row is a copy because ManualCaptureFrame is a struct. Only duration, GC and trace
            // fields are overwritten; input and pose stay from the earlier frame.
            row.CompletedFrame = pendingFrame.CompletedFrame;
            row.FrameMs = pendingFrame.FrameMs;
            row.GcAllocBytes = pendingFrame.GcAllocBytes;
            row.Gc0 = pendingFrame.Gc0;
            row.Gc1 = pendingFrame.Gc1;
            row.Gc2 = pendingFrame.Gc2;
            row.Gc0CollectionsThisFrame = pendingFrame.Gc0CollectionsThisFrame;
            row.NetEntitiesMs = pendingFrame.NetEntitiesMs;
            row.UiMs = pendingFrame.UiMs;
            row.TerrainLodMs = pendingFrame.TerrainLodMs;
            row.VegetationMs = pendingFrame.VegetationMs;
            row.TargetingMs = pendingFrame.TargetingMs;
            row.TargetGuiMs = pendingFrame.TargetGuiMs;
            row.CameraMs = pendingFrame.CameraMs;
            row.ChatGuiMs = pendingFrame.ChatGuiMs;
            var rowIndex = capture.FrameCount;
            capture.Frames[rowIndex] = row;
            // Columns 0–14 take the trace values. Here CounterGc0 (15) is the offset of the first
            // marker column. An unavailable marker is stored as NaN, which the CSV writes as an
            // empty cell.
            for (var i = 0; i < CounterGc0; i++)
                capture.Counters[rowIndex, i] = FrameTrace.Last[i];
            for (var i = 0; i < Markers.Length; i++)
                capture.Counters[rowIndex, CounterGc0 + i] =
                    i < recorders.Count && recorders[i].Valid && recorders[i].Count > 0
                        ? recorders[i].LastValue * 1e-6 : double.NaN;
            capture.FrameCount++;
        }
        capture.PendingFrame = pendingFrame;
        capture.HasPendingFrame = true;
        }
        // Stops in the same frame that fills row 18000, so the buffers are never indexed past
        // their end.
        if (capture.FrameCount >= capture.Frames.Length)
            StopManualProfilerCapture("frame-limit");
    }

    static void WriteManualProfilerFiles(
        ManualCapture capture, DateTime endedUtc, long endedTicks, string reason)
    {
        var framesPath = capture.FileStem + ".frames.csv";
        var metadataPath = capture.FileStem + ".metadata.json";
        // The "final" player and camera values are read here, at stop time.
        var playerPosition = GameClient.LocalPlayer != null ? GameClient.LocalPlayer.Position : Vector3.zero;
        var camera = Camera.main;
        var cameraPosition = camera != null ? camera.transform.position : Vector3.zero;
        var cameraRotation = camera != null ? camera.transform.rotation : Quaternion.identity;
        // Serialized in property order. profilerRestored compares the current profiler settings
        // with the saved ones after the restore attempt.
        var metadata = new
        {
            schemaVersion = 2,
            frameAttribution = "Input and pose sampled at frame start; duration, traces and allocation refer to that same completed frame. Final incomplete frame omitted. Empty marker cells mean unavailable, not zero.",
            developmentBuild = Debug.isDebugBuild,
            clientVersion = Application.version,
            netcodeVersion = ClientVersionInfo.NetcodeVersion,
            startedUtc = capture.StartedUtc,
            endedUtc = endedUtc,
            durationSeconds = (endedTicks - capture.StartedTicks) / (double)Stopwatch.Frequency,
            stopReason = reason,
            frameCount = capture.FrameCount,
            frameLimit = ManualCaptureFrameLimit,
            rawByteLimit = ManualCaptureRawByteLimit,
            profilerRestored = Profiler.enabled == capture.PreviousProfilerEnabled &&
                Profiler.enableBinaryLog == capture.PreviousBinaryLog &&
                Profiler.logFile == capture.PreviousLogFile,
            rawProfilerPath = capture.RawPath,
            framesCsvPath = framesPath,
            sampleProfilerMarker = "Forever.ManualProfilerCapture.Sample",
            account = capture.Account,
            character = capture.Character,
            initialPlayerPosition = capture.HasInitialPlayerPosition
                ? new[] { capture.InitialPlayerPosition.x, capture.InitialPlayerPosition.y, capture.InitialPlayerPosition.z } : null,
            finalPlayerPosition = GameClient.LocalPlayer != null
                ? new[] { playerPosition.x, playerPosition.y, playerPosition.z } : null,
            initialCameraPosition = capture.HasInitialCamera
                ? new[] { capture.InitialCameraPosition.x, capture.InitialCameraPosition.y, capture.InitialCameraPosition.z } : null,
            initialCameraRotation = capture.HasInitialCamera
                ? new[] { capture.InitialCameraRotation.x, capture.InitialCameraRotation.y, capture.InitialCameraRotation.z, capture.InitialCameraRotation.w } : null,
            finalCameraPosition = camera != null
                ? new[] { cameraPosition.x, cameraPosition.y, cameraPosition.z } : null,
            finalCameraRotation = camera != null
                ? new[] { cameraRotation.x, cameraRotation.y, cameraRotation.z, cameraRotation.w } : null,
            gcCollectionsAtStart = capture.StartGcCollections,
            gcCollectionsAtEnd = new[] { GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2) },
            npcProxies = NetEntityUpdateHandler.NpcCount,
            operatingSystem = SystemInfo.operatingSystem,
            processor = SystemInfo.processorType,
            processorCount = SystemInfo.processorCount,
            memoryMb = SystemInfo.systemMemorySize,
            graphicsDevice = SystemInfo.graphicsDeviceName,
            graphicsMemoryMb = SystemInfo.graphicsMemorySize,
            graphicsApi = SystemInfo.graphicsDeviceType.ToString(),
            resolution = Screen.width + "x" + Screen.height,
            quality = QualitySettings.names.Length > 0
                ? QualitySettings.names[QualitySettings.GetQualityLevel()] : "",
            vSyncCount = QualitySettings.vSyncCount,
            targetFrameRate = Application.targetFrameRate,
            stopwatchFrequency = Stopwatch.Frequency,
            mouseButtonMask = new { left = 1, right = 2, middle = 4 },
            movementKeyMask = new { forward = 1, left = 2, backward = 4, right = 8, jump = 16, sprint = 32, crouch = 64 },
            stateFlags = new
            {
                play = StatePlay,
                focused = StateFocused,
                cursorLocked = StateCursorLocked,
                cursorVisible = StateCursorVisible,
                uiBlocksGameplay = StateUiBlocks,
                inventory = StateInventory,
                worldMap = StateWorldMap,
                globe = StateGlobe,
                build = StateBuild,
                chatTyping = StateChat,
                windowDrag = StateWindowDrag,
                perfGraph = StatePerfGraph
            },
            traceColumns = new[]
            {
                "netEntitiesMs", "uiMs", "terrainLodMs", "vegetationMs", "targetingMs", "targetGuiMs", "cameraMs", "chatGuiMs"
            },
        };
        // UTF8Encoding(false) writes the file without a byte-order mark. Metadata is written
        // first, then the frame CSV.
        File.WriteAllText(metadataPath, JsonConvert.SerializeObject(metadata, Formatting.Indented), new UTF8Encoding(false));
        WriteManualProfilerFrames(framesPath, capture);
    }

    static void WriteManualProfilerFrames(string path, ManualCapture capture)
    {
        using (var writer = new StreamWriter(path, false, new UTF8Encoding(false)))
        {
            // The header must match the order of the per-row writes below exactly. The trace and
            // marker names come from the same arrays that lay out Counters.
            writer.Write("frameCount,completedFrame,stopwatchTicks,uptimeSeconds,frameMs,mouseButtons,mouseButtonsDown,mouseButtonsUp,mouseX,mouseY,mouseDeltaX,mouseDeltaY,movementKeys,stateFlags,hasPlayerPosition,playerX,playerY,playerZ,hasCamera,cameraX,cameraY,cameraZ,cameraQx,cameraQy,cameraQz,cameraQw,npcProxies,gcAllocBytes,gc0,gc1,gc2,gc0CollectionsThisFrame,netEntitiesMs,uiMs,terrainLodMs,vegetationMs,targetingMs,targetGuiMs,cameraMs,chatGuiMs");
            foreach (var name in FrameTrace.Names)
                writer.Write(",trace." + name + "Ms");
            foreach (var marker in Markers)
                writer.Write(",marker." + marker.Label + "Ms");
            writer.WriteLine();
            // Only the FrameCount completed rows are written; unused buffer slots are skipped.
            for (var i = 0; i < capture.FrameCount; i++)
            {
                var f = capture.Frames[i];
                writer.Write(f.FrameCount); writer.Write(',');
                writer.Write(f.CompletedFrame); writer.Write(',');
                writer.Write(f.StopwatchTicks); writer.Write(',');
                WriteCsvNumber(writer, f.UptimeSeconds); writer.Write(',');
                WriteCsvNumber(writer, f.FrameMs); writer.Write(',');
                writer.Write(f.MouseButtons); writer.Write(',');
                writer.Write(f.MouseButtonsDown); writer.Write(',');
                writer.Write(f.MouseButtonsUp); writer.Write(',');
                WriteCsvNumber(writer, f.MouseX); writer.Write(',');
                WriteCsvNumber(writer, f.MouseY); writer.Write(',');
                WriteCsvNumber(writer, f.MouseDeltaX); writer.Write(',');
                WriteCsvNumber(writer, f.MouseDeltaY); writer.Write(',');
                writer.Write(f.MovementKeys); writer.Write(',');
                writer.Write(f.StateFlags); writer.Write(',');
                // Booleans are written as True or False.
                writer.Write(f.HasPlayerPosition); writer.Write(',');
                WriteCsvNumber(writer, f.PlayerPosition.x); writer.Write(',');
                WriteCsvNumber(writer, f.PlayerPosition.y); writer.Write(',');
                WriteCsvNumber(writer, f.PlayerPosition.z); writer.Write(',');
                writer.Write(f.HasCamera); writer.Write(',');
                WriteCsvNumber(writer, f.CameraPosition.x); writer.Write(',');
                WriteCsvNumber(writer, f.CameraPosition.y); writer.Write(',');
                WriteCsvNumber(writer, f.CameraPosition.z); writer.Write(',');
                WriteCsvNumber(writer, f.CameraRotation.x); writer.Write(',');
                WriteCsvNumber(writer, f.CameraRotation.y); writer.Write(',');
                WriteCsvNumber(writer, f.CameraRotation.z); writer.Write(',');
                WriteCsvNumber(writer, f.CameraRotation.w); writer.Write(',');
                writer.Write(f.NpcProxies); writer.Write(',');
                writer.Write(f.GcAllocBytes); writer.Write(',');
                writer.Write(f.Gc0); writer.Write(',');
                writer.Write(f.Gc1); writer.Write(',');
                writer.Write(f.Gc2); writer.Write(',');
                writer.Write(f.Gc0CollectionsThisFrame); writer.Write(',');
                WriteCsvNumber(writer, f.NetEntitiesMs); writer.Write(',');
                WriteCsvNumber(writer, f.UiMs); writer.Write(',');
                WriteCsvNumber(writer, f.TerrainLodMs); writer.Write(',');
                WriteCsvNumber(writer, f.VegetationMs); writer.Write(',');
                WriteCsvNumber(writer, f.TargetingMs); writer.Write(',');
                WriteCsvNumber(writer, f.TargetGuiMs); writer.Write(',');
                WriteCsvNumber(writer, f.CameraMs); writer.Write(',');
                WriteCsvNumber(writer, f.ChatGuiMs);
                // 15 + Markers.Length gives 24 columns. A NaN leaves an empty cell, meaning
                // unavailable rather than zero.
                for (var column = 0; column < 15 + Markers.Length; column++)
                {
                    writer.Write(',');
                    var value = capture.Counters[i, column];
                    if (!double.IsNaN(value)) WriteCsvNumber(writer, value);
                }
                writer.WriteLine();
            }
        }
    }

    /// <summary>
    /// The "R" round-trip format lets values reparse to the identical float or double.
    /// </summary>
    static void WriteCsvNumber(StreamWriter writer, float value)
        => writer.Write(value.ToString("R", CultureInfo.InvariantCulture));

    static void WriteCsvNumber(StreamWriter writer, double value)
        => writer.Write(value.ToString("R", CultureInfo.InvariantCulture));

    /// <summary>
    /// Press and release masks for this frame use the same bit layout as the held-button mask.
    /// </summary>
    static int SampleMouseButtonsDown()
    {
        var mask = 0;
        if (Input.GetMouseButtonDown(0)) mask |= 1;
        if (Input.GetMouseButtonDown(1)) mask |= 2;
        if (Input.GetMouseButtonDown(2)) mask |= 4;
        return mask;
    }

    static int SampleMouseButtonsUp()
    {
        var mask = 0;
        if (Input.GetMouseButtonUp(0)) mask |= 1;
        if (Input.GetMouseButtonUp(1)) mask |= 2;
        if (Input.GetMouseButtonUp(2)) mask |= 4;
        return mask;
    }

    /// <summary>
    /// The bits match movementKeyMask in the metadata. Either Shift sets sprint bit 32, so
    /// Shift+F11 also shows as sprint in its row.
    /// </summary>
    static int SampleMovementKeys()
    {
        var mask = 0;
        if (Input.GetKey(KeyCode.W)) mask |= 1;
        if (Input.GetKey(KeyCode.A)) mask |= 2;
        if (Input.GetKey(KeyCode.S)) mask |= 4;
        if (Input.GetKey(KeyCode.D)) mask |= 8;
        if (Input.GetKey(KeyCode.Space)) mask |= 16;
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) mask |= 32;
        if (Input.GetKey(KeyCode.C)) mask |= 64;
        return mask;
    }

    /// <summary>
    /// A persistent status stays up indefinitely; any other status expires 15 s after it is set.
    /// </summary>
    void SetManualProfilerStatus(string text, bool persistent)
    {
        captureStatusExpires = persistent ? float.PositiveInfinity : Time.unscaledTime + 15f;
        if (captureStatusContent == null) captureStatusContent = new GUIContent();
        captureStatusContent.text = text;
    }

    void DrawManualProfilerStatus()
    {
        // While a capture runs, the status stays visible regardless of expiry. It is drawn only on
        // Repaint events.
        if (captureStatusContent == null
            || (manualCapture == null && Time.unscaledTime > captureStatusExpires)
            || Event.current.type != EventType.Repaint)
            return;
        // The style is rebuilt whenever GUI.skin changes, so it always copies the current skin's
        // box style.
        if (captureStatusStyle == null || captureStatusSkin != GUI.skin)
        {
            captureStatusSkin = GUI.skin;
            captureStatusStyle = new GUIStyle(captureStatusSkin.box)
                { alignment = TextAnchor.MiddleLeft, wordWrap = true };
        }
        var originalColor = GUI.color;
        GUI.color = manualCapture != null ? new Color(1f, 0.92f, 0.45f, 1f) : Color.white;
        // Up to 960 px wide and 16 px narrower than the screen, but never below 1.
        var width = Mathf.Max(1f, Mathf.Min(Screen.width - 16f, 960f));
        var height = captureStatusStyle.CalcHeight(captureStatusContent, width);
        GUI.Label(new Rect(8f, 8f, width, height), captureStatusContent, captureStatusStyle);
        GUI.color = originalColor;
    }

    /// <summary>
    /// Quitting writes the files of a running capture with reason "application-quit".
    /// </summary>
    void OnApplicationQuit()
    {
        if (manualCapture != null) StopManualProfilerCapture("application-quit");
    }

    static readonly ProfilerMarker ManualCaptureSampleMarker = new ProfilerMarker("Forever.ManualProfilerCapture.Sample");

    /// <summary>
    /// One buffered CSV row, stored and copied by value.
    /// </summary>
    struct ManualCaptureFrame
    {
        public int FrameCount;
        public int CompletedFrame;
        public int StateFlags;
        public int MouseButtons;
        public int MouseButtonsDown;
        public int MouseButtonsUp;
        public int MovementKeys;
        public int NpcProxies;
        public long StopwatchTicks;
        public long GcAllocBytes;
        public double UptimeSeconds;
        public float FrameMs;
        public float MouseX;
        public float MouseY;
        public float MouseDeltaX;
        public float MouseDeltaY;
        public bool HasPlayerPosition;
        public bool HasCamera;
        public Vector3 PlayerPosition;
        public Vector3 CameraPosition;
        public Quaternion CameraRotation;
        public int Gc0;
        public int Gc1;
        public int Gc2;
        public int Gc0CollectionsThisFrame;
        public float NetEntitiesMs;
        public float UiMs;
        public float TerrainLodMs;
        public float VegetationMs;
        public float TargetingMs;
        public float TargetGuiMs;
        public float CameraMs;
        public float ChatGuiMs;
    }

    /// <summary>
    /// State for one capture. The constructor snapshots start time, stopwatch ticks, GC counts, the
    /// player and the camera.
    /// </summary>
    sealed class ManualCapture
    {
        public ManualCapture(string fileStem, string rawPath)
        {
            FileStem = fileStem;
            RawPath = rawPath;
            StartedUtc = DateTime.UtcNow;
            StartedTicks = Stopwatch.GetTimestamp();
            Account = GameClient.LocalPlayer != null ? GameClient.LocalPlayer.Name : null;
            Character = GameClient.LocalCharacterName;
            HasInitialPlayerPosition = GameClient.LocalPlayer != null;
            InitialPlayerPosition = HasInitialPlayerPosition ? GameClient.LocalPlayer.Position : Vector3.zero;
            var camera = Camera.main;
            HasInitialCamera = camera != null;
            InitialCameraPosition = camera != null ? camera.transform.position : Vector3.zero;
            InitialCameraRotation = camera != null ? camera.transform.rotation : Quaternion.identity;
        }

        public readonly string FileStem;
        public readonly string RawPath;
        public readonly DateTime StartedUtc;
        public ManualCaptureFrame PendingFrame;
        public bool HasPendingFrame;
        public readonly string Account;
        public readonly string Character;
        public readonly Vector3 InitialPlayerPosition;
        public readonly Vector3 InitialCameraPosition;
        public readonly Quaternion InitialCameraRotation;
        public readonly bool HasInitialPlayerPosition;
        public readonly bool HasInitialCamera;
        public bool HasSavedProfilerSettings;
        public bool PreviousProfilerEnabled;
        public bool PreviousBinaryLog;
        public string PreviousLogFile;
        /// <summary>
        /// Preallocated at start so recording does not allocate per frame: 18000 rows plus 18000×24
        /// doubles, which is 3,456,000 bytes.
        /// </summary>
        public readonly ManualCaptureFrame[] Frames =
            new ManualCaptureFrame[ManualCaptureFrameLimit];
        public readonly double[,] Counters = new double[ManualCaptureFrameLimit,
            15 + Markers.Length];
        public readonly int[] StartGcCollections =
            { GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2) };
        public int FrameCount;
        /// <summary>
        /// Stopwatch ticks at start, subtracted from the end ticks for durationSeconds.
        /// </summary>
        public long StartedTicks;
        /// <summary>
        /// Uptime at which the raw file size is next checked.
        /// </summary>
        public double NextSizeCheck;
    }
}
