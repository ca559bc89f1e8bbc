/*
 * Collects the state and predicates an automated test client uses while it plays, then seals the
 * run into a JSON report and exits. Harvest replies arrive as chat-typed packets. An "ok" advances
 * the live stage, a non-harvestable refusal sends target selection back to pick another species,
 * and any other system reply fails the run. Finish drains pending command replies first, then
 * downgrades a passing verdict for an unconfirmed command, expectation or missing NPC trace. It
 * then writes the report file, logs a summary and requests exit with code 0 or 1. FrameCapture
 * starts one ProfilerRecorder per counter when constructed and can redirect the Unity Profiler to
 * a binary raw file. Each Record call adds per-frame counters, trace sections, pointer statistics
 * and FrameTimingManager timings into bounded arrays, which TimingDistribution turns into
 * percentiles.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using forever.LiveState;
using forever.Networking;
using forever.Networking.Assets;
using forever.Networking.Serializers;
using forever.RuntimeSupport;
using forever.Terrain;
using forever.Terrain.Unity;
using Newtonsoft.Json;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;
public sealed partial class ClientTestAutomation : MonoBehaviour
{
    private readonly System.Collections.Generic.List<NpcPoseSample> npcPoseSamples =
        new System.Collections.Generic.List<NpcPoseSample>();
    // Automated play entry is the server's EnterPlay reply, measured on the
    // client: the server owns landing and deliberately delays sending the
    // play anchor until the selected client is online, so wall time since
    // this observer launched includes server-side readiness orchestration
    // that a manual player never waits on.
    private float playEnteredAt = -1f;
    /// <summary>
    /// Rolling NPC update window whose Seconds and Packets values are copied into the report as
    /// NpcRateSeconds and NpcRatePackets.
    /// </summary>
    private readonly NpcUpdateRateWindow npcRate =
        new NpcUpdateRateWindow();
    // Set once Play is entered: the next landing Correction must confirm
    // within LandingTimeoutSeconds or the QA fails — the server's landing drain is a
    // request-to-first-landing measurement, never a payload-sized bound.
    private float landingDeadline = -1f;
    /// <summary>
    /// Compares player names ordinally while ignoring case, so "Tester1" and "tester1" count as the
    /// same entry.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> moderationSeenPlayers =
        new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly object logLock = new object();
    /// <summary>
    /// Like playEnteredAt, these timers use -1 to mean the stage has not started. The report tests
    /// playEnteredAt &gt;= 0 to set PlayEntered.
    /// </summary>
    private float observerStageAt = -1f;
    private float retryPlaceAt = -1f;
    private readonly System.Collections.Generic.Queue<Guid> staleSites =
        new System.Collections.Generic.Queue<Guid>();
    private string playerSiteReply = "";
    private float npcWaitStarted = -1f;
    private float stepStartedAt = -1f;
    private int fruitDrops = 1;
    /// <summary>
    /// Fruit occurrences already refused. isCandidate scans this list so that a refused occurrence
    /// is not chosen again.
    /// </summary>
    private readonly System.Collections.Generic.List<VegetationInstance> rejectedFruit =
        new System.Collections.Generic.List<VegetationInstance>();
    // Which permitted worksite the crafting fixture uses: WoodWorkbench from a
    // passive or explorer presence, CookingSurface from a resident (its own
    // Fire action premise), matching the server's role-conditional grant.
    private string craftFixtureWorksite = "WoodWorkbench";
    // Every workstation assembler deserialized so far: the shared model
    // builds a finished composite at materialization, so the newly added
    // worksite is recognized by its identity rather than a geometry delta.
    private readonly System.Collections.Generic.HashSet<Guid> craftFixtureKnownSites =
        new System.Collections.Generic.HashSet<Guid>();
    private float craftWaitStarted = -1f;
    private float equipmentWaitStarted = -1f;
    /// <summary>
    /// Copied in order into the report's Interactions array when the run finishes.
    /// </summary>
    private readonly System.Collections.Generic.List<string> interactionResults =
        new System.Collections.Generic.List<string>();
    /// <summary>
    /// A concurrent queue, so packets can be enqueued on one thread and drained on another without
    /// an extra lock.
    /// </summary>
    private readonly ConcurrentQueue<forever.Networking.NetworkPacket.NetworkPacket>
        observedPackets = new ConcurrentQueue<forever.Networking.NetworkPacket.NetworkPacket>();
    float spawnSeenAt = -1f;
    string spawnRotationNote = "";
    // Bot play: finish shortly after the profile's production portion
    // completes, so the report reflects played time rather than scripted
    // land-and-idle.
    float botFinishAt = -1f;
    string botCompletion = "";
    /// <summary>
    /// -1 marks that no teardown count has been recorded yet.
    /// </summary>
    int sessionLeaveTeardowns = -1;
    float sessionVerifiedAt = -1f;
    string password = "";

    #region Play-stage measurement (AUTOMATED_GAME_OBSERVER §8)

    /// <summary>
    /// Preallocated for 8192 entries, so the list does not reallocate until a session exceeds that
    /// many frames.
    /// </summary>
    readonly List<float> playFrameMs = new List<float>(8192);

    // Every completed frame interval: the post-session latency probes
    // against a WAN authority, where transport jitter — not camera scripts
    // or streaming work — dominates the worst frames.
    readonly List<float> probeFrameMs = new List<float>(8192);

    /// <summary>
    /// Counts frames per character posture. A posture has a key only once it has been counted.
    /// </summary>
    readonly Dictionary<CharacterPosture, int> motionFrames =
        new Dictionary<CharacterPosture, int>();

    #endregion

    /// <summary>
    /// Handles only the server's reply to a harvest request. The outcome is a string carried in a
    /// chat-typed packet, so every other packet type returns at once.
    /// </summary>
    void ReceiveLiveHarvest(forever.Networking.NetworkPacket.NetworkPacket packet, InputClient current)
    {
        if (packet.PacketType != (int)forever.Networking.NetworkPacket.PacketType.ChatMessage)
        {
            return;
        }

        // The payload is deserialized as a plain string and compared with exact, case-sensitive
        // literals such as "ok" and "not_harvestable".
        var reply = forever.Networking.Serializers.UnitySerializer.Deserialize<string>(
            packet.PacketData);
        if (reply == "ok")
        {
            // A confirmed harvest moves the live stage on to its next step.
            LiveAdvance();
        }
        else if (reply == "not_harvestable" && unharvestableSpecies.Count < 8)
        {
            // The server refuses a species whose fruit drops no cores (most
            // plate trees); retry once per such species, presently observed
            // candidates of another mature species first.
            unharvestableSpecies.Add(harvestSpecies);
            UnityEngine.Debug.Log(Tag + "harvest_species_rejected species="
                + harvestSpecies);
            // Clearing liveStarted lets the live stage pick a new target that avoids the refused
            // species. Past eight refused species, this reply fails the run.
            liveStarted = false;
        }
        else if (reply.Length > 0 && IsAutomationSystemReply(reply))
        {
            // Any other reply of the server (not a player's chat line or a presence notice) is a
            // refusal and fails the run.
            Finish(false, "Harvest rejected: " + reply, current);
        }
    }

    /// <summary>
    /// Strict match: both the expected Id and the campfire asset key must agree.
    /// </summary>
    bool craftedEntity(WorldEntityComponent entity)
        => entity.Id == craftedId && entity.AssetKey == "designer_campfire";

    /// <summary>
    /// Position fallback: any campfire within 0.2 world units of the expected point matches. It
    /// matches nothing until craftedPoint is set.
    /// </summary>
    bool craftedSite(WorldEntityComponent entity)
        => craftedPoint != null && entity.AssetKey == "designer_campfire"
            && Vector3.Distance(
                entity.transform.position.ToWorldVector3(), craftedPoint.Value) < 0.2f;

    /// <summary>
    /// Matches by Id alone, whatever the asset key.
    /// </summary>
    bool craftedById(WorldEntityComponent entity)
        => entity.Id == craftedId;

    /// <summary>
    /// Matches any entity, storage or not, within 0.2 units of the expected chest point. It is
    /// false while no point is known.
    /// </summary>
    bool equipmentChest(WorldEntityComponent entity)
        => equipmentChestPoint != null
        && Vector3.Distance(
            entity.transform.position.ToWorldVector3(),
            equipmentChestPoint.Value) < 0.2f;

    // The equipment exchange's owned chest, resolved by its Guid (never by
    // publication order); the expected point stays a bounded fallback.
    bool chestById(WorldEntityComponent entity)
        => entity.Id == equipmentChestId;

    /// <summary>
    /// Same 0.2-unit radius as equipmentChest, but the entity must also report IsStorage.
    /// </summary>
    bool observedChest(WorldEntityComponent entity)
        => entity.IsStorage && equipmentChestPoint != null
        && Vector3.Distance(
            entity.transform.position.ToWorldVector3(),
            equipmentChestPoint.Value) < 0.2f;

    /// <summary>
    /// Matches solely on equipmentChestId, exactly as chestById does.
    /// </summary>
    bool chestEntity(WorldEntityComponent entity)
        => entity.Id == equipmentChestId;

    /// <summary>
    /// The prefix test is ordinal and case-sensitive. With playerName "tester2", "tester7" is true,
    /// while "tester2" and "Tester7" are false.
    /// </summary>
    bool otherTester(string observer)
    {
        return observer != playerName && observer.StartsWith("tester", StringComparison.Ordinal);
    }

    /// <summary>
    /// A vegetation occurrence is identified by its position and index together. This is a
    /// linear scan of every rejected entry.
    /// </summary>
    bool isCandidate(VegetationInstance candidate)
    {
        foreach (var tried in rejectedFruit)
        {
            // Both fields must agree. An entry at the same position with index 3 does not block a
            // candidate with index 4. An empty rejection list makes every candidate eligible.
            if (tried.Position.Equals(candidate.Position)
                && tried.Index == candidate.Index)
            {
                return false;
            }
        }

        return true;
    }

    // The occurrence's signed delta, whichever layer it belongs to.
    bool deltaForIdentity(VegetationDeltaCodec.Entry e)
        => e.Delta.Cell == harvestCell && e.Delta.Layer == harvestLayer && e.Delta.Index == harvestIndex;

    /// <summary>
    /// Marked Serializable with public fields so JsonUtility can write these replies into the
    /// report's CommandReplies array.
    /// </summary>
    [Serializable] sealed class AutomationReply
    {
        public int CommandId;
        public string Command;
        public string ReplyKey;
        public string Timestamp;
        public string Text;
        public bool SystemReply;
        public bool Correlated;
        public bool Rejected;
        public bool ExpectedRejection;
    }

    /// <summary>
    /// One command that is waiting for its reply. If an instance is still pending when Finish runs,
    /// a passing verdict becomes a failure.
    /// </summary>
    sealed class PendingAutomationCommand
    {
        public string Command;
        public string ExpectedRejection;
        public int Id;
        public int TeleportsBefore;
        public float Deadline;
        public bool ReplyAccepted;
        public bool VerifyTeleport;
        public Vector3? Target;
    }

    /// <summary>
    /// Lock objects for the reply and sync state. The replies themselves arrive through a
    /// concurrent queue and are copied into automationReplies for the report.
    /// </summary>
    readonly object commandReplyGate = new object();
    readonly ConcurrentQueue<AutomationReply> receivedAutomationReplies =
        new ConcurrentQueue<AutomationReply>();
    /// <summary>
    /// Becomes the report's CommandReplies array when the run finishes.
    /// </summary>
    readonly List<AutomationReply> automationReplies = new List<AutomationReply>();
    string lastAutomationChat = "";
    readonly BuildableAssetsAssembler automationBuildables =
        new BuildableAssetsAssembler();
    readonly StateSyncCursor automationCursor = new StateSyncCursor();
    readonly object automationSyncGate = new object();
    readonly Dictionary<string, int> liveBuildingCosts =
        new Dictionary<string, int>();
    readonly Dictionary<string, int> liveBuildBefore =
        new Dictionary<string, int>();
    readonly Queue<PlayerCraftItem> liveIngredients = new Queue<PlayerCraftItem>();
    readonly Dictionary<string, int> liveCraftBefore = new Dictionary<string, int>();
    // Species refused as non-harvestable during the harvest stage — mature
    // but cost-free; bounded so an unexpected refusal cannot retry forever.
    readonly HashSet<string> unharvestableSpecies = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// -1 until the wait for the first authoritative state begins.
    /// </summary>
    float initialAuthoritativeStateWaitStarted = -1f;

    /// <summary>
    /// Decides whether the bot actually did the work its profile implies. A null bot, a null
    /// profile or an unrecognized profile yields false. For example, "travel" needs 400 units
    /// moved, while "gather" and "walk" need only 20. "observe" needs at least four observations,
    /// four replies and one inventory reply. The result becomes BotWorkloadStatus: "observed",
    /// "not_reached", or empty when no profile is set.
    /// </summary>
    bool BotWorkloadObserved()
    {
        if (bot == null)
        {
            return false;
        }

        switch (botProfile)
        {
            case "chat":
                return bot.ChatsSent > 0;
            case "observe":
                return bot.Observations >= 4 && bot.RepliesReceived >= 4
                    && bot.InventoryReplies > 0;
            case "wood":
                return bot.Harvested > 0;
            case "house":
                return bot.GoalsBuilt > 0;
            case "qabuild":
            case "qainspect":
            case "qawalk":
            case "qasettle":
                return bot.QaPassed;
            case "travel":
                return bot.DistanceMoved >= 400f;
            case "gather":
                return bot.DistanceMoved >= 20f;
            case "walk":
                return bot.DistanceMoved >= 20f;
        }

        return false;
    }

    /// <summary>
    /// Runs once per session. Every later call returns at the guard, so the first verdict and
    /// reason are the ones reported and the exit code is requested only once.
    /// </summary>
    void Finish(bool passed, string reason, InputClient input = null)
    {
        if (finished)
        {
            return;
        }

        // Countersign commands answered just before this stage completes.
        DrainAutomationReplies();

        // Only a passing run is downgraded here. A run that is already failing keeps its own
        // reason.
        if (passed && commandConfirmationFailure != null)
        {
            passed = false;
            reason = commandConfirmationFailure;
        }

        // Any one of the three leftovers is enough to fail. For example, a pending command with no
        // reply turns passed=true into the unconfirmed-command reason.
        if (passed
            && (pendingAutomationCommand != null
                || expectedPosition != null
                || expectedCommandRejection != null))
        {
            passed = false;
            reason = "Automation ended with an unconfirmed command or expectation.";
        }

        // Set before the trace and report are written, so a call to Finish made during that work
        // returns at the guard.
        finished = true;

        // Serve automation artifact (AUTOMATED_GAME_OBSERVER §9.3.1): dump
        // every regional NPC update the client ingested while live, BEFORE
        // the passed verdict is sealed — a missing or unreadable artifact is
        // a QA failure, never tolerated as optional (PLANNING.md §NPC-
        // derivation state machine item 1).
        var traceError = "";
        if (!WriteNpcTrace(out traceError))
        {
            UnityEngine.Debug.LogWarning(Tag + traceError);
            // Writing the trace always logs a warning when it fails, but it replaces the reason
            // only on a passing run. An earlier failure keeps its original reason.
            if (passed)
            {
                passed = false;
                reason = traceError;
            }
        }

        // The input client is optional. If the scene lookup also finds none, the input-derived
        // report fields fall back to 0, to -1 for LastServerTick, or to Vector3.zero.
        if (input == null)
        {
            input = UnityEngine.Object.FindObjectOfType<InputClient>();
        }

        // A passing run always reports an empty reason, even when one was passed in.
        if (passed)
        {
            reason = "";
        }

        // The second argument turns on pretty printing. Bot counters default to 0 without a bot.
        // SkyLightLevel is -1 without a sky. TerrainBiome is filled only on procedural terrain
        // with a live character. Fog distances are reported only when horizon fog is on.
        var report = JsonUtility.ToJson(
            new Report
            {
                CommandReplies = automationReplies.ToArray(),
                Passed = passed,
                Reason = reason,
                Player = playerName,
                PlayEntered = playEnteredAt >= 0f,
                LiveStateStage = LiveStageName,
                LiveStateCompleted = liveInteractionsDone,
                BotProfile = botProfile ?? "",
                BotPlaySeconds = botPlayedSeconds,
                BotCompletion = botCompletion,
                BotDistanceMoved = bot?.DistanceMoved ?? 0f,
                BotHarvested = bot?.Harvested ?? 0,
                BotSitesPlaced = bot?.SitesPlaced ?? 0,
                BotDeliveries = bot?.Deliveries ?? 0,
                BotCrafted = bot?.Crafted ?? 0,
                BotTrades = bot?.Trades ?? 0,
                BotChatsSent = bot?.ChatsSent ?? 0,
                BotObservations = bot?.Observations ?? 0,
                BotRepliesReceived = bot?.RepliesReceived ?? 0,
                BotGoalsBuilt = bot?.GoalsBuilt ?? 0,
                BotInventoryReplies = bot?.InventoryReplies ?? 0,
                BotWorkloadStatus = BotWorkloadObserved()
                    ? "observed"
                    : (botProfile == null ? "" : "not_reached"),
                BotQaResult = bot?.QaResult ?? "",
                BotQaSteps = bot != null
                    ? bot.QaStepLog.ToArray()
                    : new string[0],
                MovedDistance = movedDistance,
                Errors = errors,
                Warnings = warnings,
                FirstError = firstError ?? "",
                StatesReceived = input != null ? input.StatesReceived : 0,
                Corrections = input != null ? input.Corrections : 0,
                Snaps = input != null ? input.Snaps : 0,
                Teleports = input != null ? input.Teleports : 0,
                MovingFrames = input != null ? input.MovingFrames : 0,
                RenderStallFrames = input != null ? input.RenderStallFrames : 0,
                MaxRenderStepRatio = input != null ? input.MaxRenderStepRatio : 0f,
                VerticalResidualRms = input != null ? input.VerticalResidualRms : 0f,
                MaxVerticalResidual = input != null ? input.MaxVerticalResidual : 0f,
                RenderStepRatioStdDev = input != null ? input.RenderStepRatioStdDev : 0f,
                FrameMsP50 = FramePercentile(0.50f),
                FrameMsP99 = FramePercentile(0.99f),
                FrameMsMax = FramePercentile(1.00f),
                LastServerTick = input != null ? input.LastServerTick : -1,
                FinalPosition = input != null && input.Character != null
                    ? input.Character.Motor.TransientPosition.ToWorldVector3()
                    : Vector3.zero,
                MaxSpawnRotationStep = maxSpawnRotationStep,
                MaxSpawnUpDeviation = maxSpawnUpDeviation,
                Interactions = interactionResults.ToArray(),
                ChunksReceived = chunksReceived,
                ChunkUnloadPackets = chunkUnloads,
                ChunksLoaded = MapManager.ChunkCount,
                NpcProxies = NetEntityUpdateHandler.NpcCount,
                RemotePlayers = NetEntityUpdateHandler.RemotePlayerCount,
                Hud = UnityEngine.Object.FindObjectOfType<WorldHud>()?.Text
                    ?? "",
                NpcUpdatePackets = Volatile.Read(ref npcUpdates),
                ServerPerfSamples = ServerPerfPanel.SamplesReceived,
                KpiReportsSent = ClientPerfMonitor.KpiSent,
                ClientVersion = ClientVersionInfo.ClientVersion,
                NetcodeVersion = ClientVersionInfo.NetcodeVersion,
                UpdateState = ClientUpdateCheck.State.ToString(),
                ServerRejected = ClientUpdateCheck.ServerRejected,
                NpcUpdatesPerSecond = NpcUpdatesPerSecond,
                NpcRateSeconds = (float)npcRate.Seconds,
                NpcRatePackets = npcRate.Packets,
                NpcMaxFrameStep = NetEntityUpdateHandler.MaxFrameStep,
                NpcMaxSnapshotStep = NetEntityUpdateHandler.MaxSnapshotStep,
                NpcSourceTimedSnapshots = NetEntityUpdateHandler.SourceTimedSnapshots,
                NpcLegacyTimedSnapshots = NetEntityUpdateHandler.LegacyTimedSnapshots,
                NpcMaxQueueAgeMs = NetEntityUpdateHandler.MaxQueueAgeMs,
                Terrain = MapManager.WorldParameters?.ToString() ?? "",
                FinalSurfaceOffset = input != null && input.Character != null
                    ? SurfaceOffset(input.Character.Motor.TransientPosition
                        .ToWorldVector3())
                    : 0f,
                TerrainBiome = input != null && input.Character != null && MapManager.IsProcedural
                    ? MapManager.Terrain.Catalog[
                        MapManager.Terrain.Sample(input.Character.Motor.TransientPosition.ToWorld())
                            .Biome].Name
                    : "",
                TerrainColliderChunks = TerrainColliders != null
                    ? TerrainColliders.Chunks.LoadedCount : 0,
                TerrainCollidersBuilt = TerrainColliders != null
                    ? TerrainColliders.Chunks.TotalBuilt : 0,
                TerrainColliderMaxIntegrationMs = TerrainColliders != null
                    ? (float)TerrainColliders.Chunks.MaxIntegrationMs : 0f,
                TerrainGroundFallbacks = MapManager.ProceduralView != null
                    ? MapManager.ProceduralView.GroundFallbacks : 0,
                TerrainLodShown = MapManager.ProceduralView != null
                    ? MapManager.ProceduralView.Lod.ShownCount : 0,
                TerrainLodBuilt = MapManager.ProceduralView != null
                    ? MapManager.ProceduralView.Lod.Chunks.TotalBuilt : 0,
                TerrainLodMaxIntegrationMs = MapManager.ProceduralView != null
                    ? (float)MapManager.ProceduralView.Lod.Chunks.MaxIntegrationMs : 0f,
                FarClipPlane = Camera.main != null ? Camera.main.farClipPlane : 0f,
                HorizonFog = MapManager.Sky != null && MapManager.Sky.HorizonFog,
                FogStart = MapManager.Sky != null && MapManager.Sky.HorizonFog ? MapManager.Sky.FogStart : 0f,
                FogEnd = MapManager.Sky != null && MapManager.Sky.HorizonFog ? MapManager.Sky.FogEnd : 0f,
                ExploredCells = ClientExploration.ExploredCount,
                ExplorationCells = ClientExploration.CellCount,
                WorldMapTexture = WorldMapOpen != null && WorldMapOpen.HasTexture,
                WorldTime = MapManager.Clock != null ? MapManager.Clock.ToString() : "",
                LocalTimeOfDay = MapManager.Clock != null && input != null && input.Character != null
                    ? MapManager.Clock.LocalTimeText(
                        input.Character.Motor.TransientPosition.ToWorld())
                    : "",
                SkyLightLevel = MapManager.Sky != null ? MapManager.Sky.LightLevel : -1f,
                GoapSettlements = GoapClientView.Settlements.Count,
                GoapBuildings = GoapClientView.BuildingCount,
                GoapDashboard = GoapClientView.Dashboard != null,
                GoapAgents = GoapClientView.Dashboard != null
                    ? GoapClientView.Dashboard.Agents.Count : 0,
                GoapTeleportNpc = goapNpc ?? "",
                GoapInspectResidents = inspectResidents,
                GoapInspectBuildings = inspectBuildings,
                NpcTalkReply = npcTalkReply,
                // Provenance + locality of the player's own governed decision
                // (§8.6 card 5) — read by the GOAP automation directly
                // instead of the GOAP client's display-only mailbox.
                PlayerSiteReply = playerSiteReply,
            },
            true);
        // With no report path, the verdict is only logged and no file is written.
        if (!string.IsNullOrEmpty(reportPath))
        {
            // GetFullPath resolves a relative path against the process's current directory before
            // its parent folder is created, so the write below does not fail on a missing folder.
            Directory.CreateDirectory(
                Path.GetDirectoryName(Path.GetFullPath(reportPath)));
            File.WriteAllText(reportPath, report);
        }

        UnityEngine.Debug.Log(Tag + string.Format(
                "finished passed={0};reason={1};errors={2};warnings={3}",
                passed,
                reason,
                errors,
                warnings));
        // Exit code 0 means passed and 1 means failed. It follows the verdict after every
        // downgrade above.
        GameClient.RequestExit(passed ? 0 : 1);
    }

    sealed partial class FrameCapture : IDisposable
    {
        /// <summary>
        /// Per-series limit on stored raw timings. Past 20000 valid frames, counts and sums keep
        /// growing but values are no longer stored, and TimingDistribution reports the excess as
        /// omitted.
        /// </summary>
        const int TimingDistributionCapacity = 20000;
        readonly string directory;
        readonly string rawPath;
        readonly ProceduralTerrainView terrainView;
        /// <summary>
        /// Snapshots taken in the constructor, before the capture directory exists or any recorder
        /// starts.
        /// </summary>
        readonly object vegetationAtStart;
        readonly object cameraAtStart;
        /// <summary>
        /// Also names the raw profiler file, for example frame-1200.raw when capture begins at
        /// frame 1200.
        /// </summary>
        readonly int firstFrame;
        int frames;
        /// <summary>
        /// Valid-sample counters. They keep counting beyond the array capacity, so they can exceed
        /// the number of stored values.
        /// </summary>
        int cpuTimingSamples;
        int cpuRenderTimingSamples;
        int gpuTimingSamples;
        /// <summary>
        /// Counts only nonzero timings that failed ValidTiming. Zero readings count as neither
        /// valid nor invalid.
        /// </summary>
        int invalidCpuTimingSamples;
        int invalidCpuRenderTimingSamples;
        int invalidGpuTimingSamples;
        /// <summary>
        /// Start timestamp of the last accepted FrameTiming. A repeat of this value is skipped so
        /// the same frame is never counted twice.
        /// </summary>
        ulong lastTiming;
        /// <summary>
        /// Running sums of valid milliseconds. Dividing by the matching valid-sample count gives
        /// the mean.
        /// </summary>
        double cpuMainMs;
        double cpuRenderMs;
        double gpuMs;
        /// <summary>
        /// Totals of the per-frame pointer event statistics across the capture.
        /// </summary>
        long pointerDrags;
        long pointerDragsDropped;
        long pointerDragLeaks;
        double pointerCycleMs;
        double pointerDispatchMs;
        bool profileStopped;
        readonly bool profile;
        /// <summary>
        /// Profiler settings read before the capture redirected logging. They are assigned only
        /// when profiling is requested.
        /// </summary>
        readonly bool savedEnabled;
        readonly bool savedBinary;
        readonly string savedLog;
        /// <summary>
        /// Parallel arrays that share each counter's index: recorder, summed value, maximum, frames
        /// with data, and total occurrences.
        /// </summary>
        readonly ProfilerRecorder[] recorders = new ProfilerRecorder[Counters.Length];
        readonly double[] totals = new double[Counters.Length];
        readonly double[] maxima = new double[Counters.Length];
        readonly int[] samples = new int[Counters.Length];
        readonly long[] occurrences = new long[Counters.Length];
        /// <summary>
        /// Running total for each of the 15 FrameTrace sections. Record adds FrameTrace.Last to it
        /// every frame.
        /// </summary>
        readonly double[] sections = new double[15];
        /// <summary>
        /// One-element buffer, so GetLatestTimings returns at most the most recent frame.
        /// </summary>
        readonly FrameTiming[] timings = new FrameTiming[1];
        readonly DateTime startedUtc = DateTime.UtcNow;
        /// <summary>
        /// Baseline collection counts for GC generations 0, 1 and 2, read when the capture is
        /// constructed.
        /// </summary>
        readonly int[] collections =
        {
            GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2),
        };
        // Bounded raw timing evidence avoids retaining one sample per frame
        // for an unbounded manual play session.
        readonly double[] cpuMainTimings = new double[TimingDistributionCapacity];
        readonly double[] cpuRenderTimings = new double[TimingDistributionCapacity];
        readonly double[] gpuTimings = new double[TimingDistributionCapacity];
        /// <summary>
        /// Each recorder keeps a capacity of one sample, so only the latest frame's value is read.
        /// </summary>
        public FrameCapture(string directory, int firstFrame, bool profile)
        {
            this.directory = Path.GetFullPath(directory);
            this.firstFrame = firstFrame;
            this.profile = profile;
            terrainView = UnityEngine.Object.FindObjectOfType<ProceduralTerrainView>();
            vegetationAtStart = CaptureVegetationWork();
            cameraAtStart = CaptureCamera();
            Directory.CreateDirectory(this.directory);
            for (int index = 0; index < Counters.Length; index++)
            {
                recorders[index] = ProfilerRecorder.StartNew(Counters[index].Category, Counters[index].Name, 1);
            }

            if (profile)
            {
                savedEnabled = Profiler.enabled;
                savedBinary = Profiler.enableBinaryLog;
                savedLog = Profiler.logFile;
                rawPath = Path.Combine(
                    this.directory,
                    string.Format(
                        "frame-{0}.raw",
                        firstFrame));
                // The profiler is turned off before its log file and binary mode change, then
                // turned back on, so recording restarts into the new raw file.
                Profiler.enabled = false;
                Profiler.logFile = rawPath;
                Profiler.enableBinaryLog = true;
                Profiler.enabled = true;
            }
        }

        /// <summary>
        /// Call once per frame. Recorder totals, trace sections and pointer statistics accumulate
        /// every call, but frame timings are added only when a new, valid measurement is available.
        /// </summary>
        public void Record()
        {
            frames++;
            for (int index = 0; index < recorders.Length; index++)
            {
                var recorder = recorders[index];
                // A recorder that is invalid or holds no sample this frame is skipped, so its
                // samples count can be lower than frames.
                if (!recorder.Valid || recorder.Count == 0)
                {
                    continue;
                }

                samples[index]++;
                // Occurrences add the sample's Count, which is how many times the marker fired.
                // The totals and maxima use LastValue.
                occurrences[index] += recorder.GetSample(0).Count;
                var value = recorder.LastValue;
                totals[index] += value;
                maxima[index] = Math.Max(maxima[index], value);
            }

            for (int section = 0; section < sections.Length; section++)
            {
                sections[section] += FrameTrace.Last[section];
            }

            // Reads pointer statistics for the previous frame number, not the frame that is
            // currently running.
            var pointer = ClientPointerEventGate.ForFrame(Time.frameCount - 1);
            pointerDrags += pointer.Drags;
            pointerDragsDropped += pointer.Dropped;
            pointerDragLeaks += pointer.Leaks;
            pointerCycleMs += pointer.CycleMs;
            pointerDispatchMs += pointer.DispatchMs;
            FrameTimingManager.CaptureFrameTimings();
            // A return of zero means no timing has been published yet, so this frame adds nothing
            // to the timing statistics.
            if (FrameTimingManager.GetLatestTimings((uint)timings.Length, timings) == 0)
            {
                return;
            }

            var timing = timings[0];
            // The first post-capture callback can return the most recently
            // published 0/0 snapshot, not a failed frame measurement.
            if (timing.frameStartTimestamp == lastTiming)
            {
                return;
            }

            lastTiming = timing.frameStartTimestamp;
            // Realtime since startup in milliseconds. ValidTiming rejects any frame time longer
            // than the process has been running.
            var uptime = Time.realtimeSinceStartupAsDouble * 1000.0;
            if (ValidTiming(timing.cpuMainThreadFrameTime, uptime))
            {
                // The value is stored only while space remains, but it is always counted and
                // summed. Sample 20001 raises the count and the sum without being stored.
                if (cpuTimingSamples < cpuMainTimings.Length)
                {
                    cpuMainTimings[cpuTimingSamples] = timing.cpuMainThreadFrameTime;
                }

                cpuTimingSamples++;
                cpuMainMs += timing.cpuMainThreadFrameTime;
            }
            else if (timing.cpuMainThreadFrameTime != 0.0)
            {
                invalidCpuTimingSamples++;
            }

            if (ValidTiming(timing.cpuRenderThreadFrameTime, uptime))
            {
                if (cpuRenderTimingSamples < cpuRenderTimings.Length)
                {
                    cpuRenderTimings[cpuRenderTimingSamples] =
                        timing.cpuRenderThreadFrameTime;
                }

                cpuRenderTimingSamples++;
                cpuRenderMs += timing.cpuRenderThreadFrameTime;
            }
            else if (timing.cpuRenderThreadFrameTime != 0.0)
            {
                invalidCpuRenderTimingSamples++;
            }

            if (ValidTiming(timing.gpuFrameTime, uptime))
            {
                if (gpuTimingSamples < gpuTimings.Length)
                {
                    gpuTimings[gpuTimingSamples] = timing.gpuFrameTime;
                }

                gpuTimingSamples++;
                gpuMs += timing.gpuFrameTime;
            }
            else if (timing.gpuFrameTime != 0.0)
            {
                invalidGpuTimingSamples++;
            }
        }

        /// <summary>
        /// A timing is valid only when it is positive, finite and no larger than uptime. For
        /// example, 16.7 ms at 60000 ms uptime passes, 0 fails, and NaN fails because the
        /// comparison with 0 is false.
        /// </summary>
        static bool ValidTiming(double milliseconds, double uptimeMs) =>
            milliseconds > 0.0 && !double.IsInfinity(milliseconds)
            && milliseconds <= uptimeMs;

        /// <summary>
        /// Sorts the first observed entries of the array in place, so stored values lose their
        /// frame order. With no samples, every percentile and the maximum stay null. For example,
        /// 25000 total samples give 20000 observed and 5000 omitted.
        /// </summary>
        static object TimingDistribution(double[] values, int totalSamples)
        {
            int observed = Math.Min(totalSamples, values.Length);
            double? median = null, p95 = null, p99 = null, maximum = null;
            if (observed > 0)
            {
                Array.Sort(values, 0, observed);
                median = values[PercentileIndex(observed, 0.50)];
                p95 = values[PercentileIndex(observed, 0.95)];
                p99 = values[PercentileIndex(observed, 0.99)];
                maximum = values[observed - 1];
            }
            return new
            {
                samples = observed,
                totalSamples = totalSamples,
                omittedSamples = Math.Max(0, totalSamples - observed),
                p50Ms = median,
                p95Ms = p95,
                p99Ms = p99,
                maximumMs = maximum,
            };
        }

        /// <summary>
        /// Nearest-rank index, clamped to the range 0 to count-1. With count 200, p50 gives
        /// ceil(100)-1=99, p95 gives 189 and p99 gives 197. A percentile of 0 would give -1 and
        /// clamps to 0.
        /// </summary>
        static int PercentileIndex(int count, double percentile) =>
            Math.Max(0, Math.Min(count - 1,
                (int)Math.Ceiling(percentile * count) - 1));
    }
}
