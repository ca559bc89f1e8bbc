/*
 * Defines the types nested inside ClientTestAutomation. FrameCapture turns the profiler-counter
 * statistics, timing samples, GC counts and the start and end snapshots held in its fields into
 * one indented JSON file per label. It also restores the profiler settings it saved. The remaining
 * types are plain records and enums: NPC pose traces and their samples, a flat report struct, and
 * stage and step enums.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;

public sealed partial class ClientTestAutomation : MonoBehaviour
{
    sealed partial class FrameCapture : IDisposable
    {
        /// <summary>
        /// Each entry's index is shared with samples, occurrences, totals and maxima in Write, so
        /// adding, removing or reordering an entry must keep those arrays aligned by index. Unit is
        /// copied into the JSON as-is and is not used for any conversion.
        /// </summary>
        static readonly (string Name, ProfilerCategory Category, string Unit)[] Counters =
        {
            ("Main Thread", ProfilerCategory.Internal, "ns"),
            ("Render Thread", ProfilerCategory.Internal, "ns"),
            ("Update.ScriptRunBehaviourUpdate", ProfilerCategory.Internal, "ns"),
            ("PreLateUpdate.ScriptRunBehaviourLateUpdate", ProfilerCategory.Internal, "ns"),
            ("FixedUpdate.ScriptRunBehaviourFixedUpdate", ProfilerCategory.Internal, "ns"),
            ("Camera.Render", ProfilerCategory.Render, "ns"),
            ("GC Allocated In Frame", ProfilerCategory.Memory, "bytes"),
            ("GC.Collect", ProfilerCategory.Scripts, "ns"),
            ("Draw Calls Count", ProfilerCategory.Render, "count"),
            ("SetPass Calls Count", ProfilerCategory.Render, "count"),
            ("Physics.Raycast", ProfilerCategory.Physics, "ns"),
            ("Physics.SphereCast", ProfilerCategory.Physics, "ns"),
        };

        /// <summary>
        /// The label becomes the file name, so it is rejected when it is null or empty, contains a
        /// character Path.GetInvalidFileNameChars reports, or is "." or "..". That keeps the file
        /// directly inside directory: for example "warmup" is written to directory/warmup.json, and
        /// File.WriteAllText replaces any existing file of that name.
        /// </summary>
        public void Write(string label)
        {
            // Runs before the label check, so the profiler settings are restored even when Write
            // throws ArgumentException.
            StopProfiling();
            if (string.IsNullOrEmpty(label) || label.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || label == "." || label == "..")
                throw new ArgumentException("Invalid frame capture label.", nameof(label));
            // One entry per counter. mean is totals divided by samples (a total of 30 over 3
            // samples gives 10). mean and maximum stay null when a counter has no samples, which
            // also avoids a division by zero.
            var countersPayload = new object[Counters.Length];
            for (var i = 0; i < countersPayload.Length; i++)
                countersPayload[i] = new
                {
                    name = Counters[i].Name,
                    unit = Counters[i].Unit,
                    availableSamples = samples[i],
                    occurrences = occurrences[i],
                    mean = samples[i] > 0 ? totals[i] / samples[i] : (double?)null,
                    maximum = samples[i] > 0 ? maxima[i] : (double?)null,
                };
            var path = Path.Combine(directory, label + ".json");
            // The gcCollections entries for generations 0 to 2 are the current GC.CollectionCount
            // minus the counts stored in collections, so they cover only the capture. Each mean is
            // null when its sample count is zero or less. Values ending in AtEnd and endedUtc are
            // read at this moment, next to the stored start values. quality maps the current
            // quality level index to its name.
            File.WriteAllText(path, JsonConvert.SerializeObject(new
            {
                formatVersion = 2,
                label,
                version = Application.version,
                startedUtc,
                endedUtc = DateTime.UtcNow,
                firstFrame,
                lastFrame = Time.frameCount,
                frames,
                rawPath,
                width = Screen.width,
                height = Screen.height,
                quality = QualitySettings.names[QualitySettings.GetQualityLevel()],
                vSyncCount = QualitySettings.vSyncCount,
                targetFrameRate = Application.targetFrameRate,
                gpu = SystemInfo.graphicsDeviceName,
                graphicsApi = SystemInfo.graphicsDeviceType.ToString(),
                npcProxies = NetEntityUpdateHandler.NpcCount,
                cursor = Cursor.lockState.ToString(),
                keyboardModal = ClientInputFocus.HasKeyboardModal, contextOpen = ObjectInteractionMenu.IsOpen,
                cameraPanelOpen = CameraSettingsPanel.IsOpen, inventoryOpen = UnityUI.ShowInventory,
                vegetationAtStart, vegetationAtEnd = CaptureVegetationWork(),
                cameraAtStart,
                cameraAtEnd = CaptureCamera(),
                pointerDrags,
                pointerDragsDropped,
                pointerDragLeaks,
                pointerCycleMs,
                pointerDispatchMs,
                counters = countersPayload,
                sectionNames = FrameTrace.Names, sectionTotalMs = sections,
                gcCollections = new[]
                {
                    GC.CollectionCount(0) - collections[0], GC.CollectionCount(1) - collections[1],
                    GC.CollectionCount(2) - collections[2],
                },
                cpuTimingSamples,
                cpuMainMeanMs = cpuTimingSamples <= 0 ? (double?)null : cpuMainMs / cpuTimingSamples,
                cpuMainTiming = TimingDistribution(cpuMainTimings, cpuTimingSamples),
                cpuRenderTimingSamples = cpuRenderTimingSamples,
                cpuRenderMeanMs = cpuRenderTimingSamples <= 0 ? (double?)null : cpuRenderMs / cpuRenderTimingSamples,
                cpuRenderTiming = TimingDistribution(cpuRenderTimings, cpuRenderTimingSamples),
                invalidCpuTimingSamples, invalidCpuRenderTimingSamples,
                invalidGpuTimingSamples,
                gpuTimingSamples, gpuMeanMs = gpuTimingSamples <= 0 ? (double?)null : gpuMs / gpuTimingSamples,
                gpuTiming = TimingDistribution(gpuTimings, gpuTimingSamples) }, Formatting.Indented));
        }

        /// <summary>
        /// Returns null when there is no terrainView or its VegetationView is null, so the JSON
        /// field becomes null. Otherwise it reads the renderer's job, pending and upload counts
        /// along with its work and submission counters.
        /// </summary>
        object CaptureVegetationWork()
        {
            var renderer = terrainView ? terrainView.VegetationView : null;
            return renderer is null ? null : (object)new
            {
                renderer.ActiveJobs,
                renderer.PendingCount,
                renderer.PendingUploads,
                work = renderer.CaptureWorkCounters(),
                renderer.SubmissionMode,
                submission = renderer.CaptureSubmissionCounters(),
            };
        }

        /// <summary>
        /// Returns null when Camera.main finds no camera. Position is written as [x, y, z] and
        /// rotation as the quaternion components [x, y, z, w], not as Euler angles.
        /// </summary>
        static object CaptureCamera()
        {
            var camera = Camera.main;
            if (camera == null) return null;
            var position = camera.transform.position;
            var rotation = camera.transform.rotation;
            return new
            {
                position = new[] { position.x, position.y, position.z },
                rotation = new[] { rotation.x, rotation.y, rotation.z, rotation.w },
                fieldOfView = camera.fieldOfView, nearClipPlane = camera.nearClipPlane, farClipPlane = camera.farClipPlane,
            };
        }

        /// <summary>
        /// Only acts when profiling was requested and has not been stopped yet, so Write and
        /// Dispose can both call it without restoring twice.
        /// </summary>
        void StopProfiling()
        {
            if (!profile || profileStopped) return;
            profileStopped = true;
            // The profiler is switched off before the binary-log flag and log file are put back.
            // The last line then reapplies the enabled state saved earlier, which can switch the
            // profiler on again.
            Profiler.enabled = false;
            Profiler.enableBinaryLog = savedBinary;
            Profiler.logFile = savedLog;
            Profiler.enabled = savedEnabled;
        }

        /// <summary>
        /// Disposes every recorder and then restores the profiler settings. The profileStopped flag
        /// makes the second step a no-op when Write already ran.
        /// </summary>
        public void Dispose()
        {
            foreach (var recorder in recorders) recorder.Dispose();
            StopProfiling();
        }
    }

    [Serializable]
    sealed class NpcPoseTrace
    {
        /// <summary>
        /// This default is stored with each serialized trace, so a reader can identify the format
        /// of the file.
        /// </summary>
        public string schema = "forever.client-npc-trace/1";
        public string npc;
        public string recordedUtc;
        public double recordedLocalMonotonicSeconds;
        /// <summary>
        /// Written alongside samples so a consumer can tell whether samples is a complete trace.
        /// </summary>
        public bool truncated;
        public NpcPoseSample[] samples;
    }

    /// <summary>
    /// States of the wait for the first authority message, ending either in Received or in
    /// TimedOut.
    /// </summary>
    enum InitialAuthorityState
    {
        Waiting,
        Received,
        TimedOut,
    }

    /// <summary>
    /// Each sample carries two times: localMonotonicSeconds on this client's clock and
    /// sourceSeconds as supplied with the pose. Both are kept so the two timelines can be compared.
    /// </summary>
    [Serializable]
    struct NpcPoseSample
    {
        public string kind;
        public string id;
        public double localMonotonicSeconds;
        public double sourceSeconds;
        public double x;
        public double y;
        public double z;
    }

    /// <summary>
    /// Values take default numbering from 0 in declaration order, so inserting a member changes the
    /// numeric value of every later stage.
    /// </summary>
    enum ObserverStage
    {
        SendCommand, AwaitRejection, SendWaterCommand, AwaitWaterRejection,
        AwaitRemotePlayer, AwaitDeparture, AwaitVisit, AwaitRemoval, Done,
    }

    /// <summary>
    /// Every member is a public field of a [Serializable] struct. Each new field therefore appears
    /// in any serialized report under its own name, and renaming a field changes that output.
    /// </summary>
    [Serializable]
    struct Report
    {
        public AutomationReply[] CommandReplies;
        public bool Passed;
        public string LiveStateStage;
        public bool LiveStateCompleted;
        public string BotProfile;
        public string BotWorkloadStatus;
        public string BotQaResult;
        public string[] BotQaSteps;
        public string BotCompletion;
        public float BotPlaySeconds;
        public float BotDistanceMoved;
        public int BotHarvested;
        public int BotSitesPlaced;
        public int BotDeliveries;
        public int BotCrafted;
        public int BotTrades;
        public int BotChatsSent;
        public int BotObservations;
        public int BotRepliesReceived;
        public int BotGoalsBuilt;
        public int BotInventoryReplies;
        public string Reason;
        public string Player;
        public bool PlayEntered;
        public float MovedDistance;
        public int Errors;
        public int Warnings;
        public string FirstError;
        public int StatesReceived;
        public int Corrections;
        public int Snaps;
        public int Teleports;
        public int MovingFrames;
        public int RenderStallFrames;
        public float MaxRenderStepRatio;
        public float VerticalResidualRms;
        public float MaxVerticalResidual;
        public float RenderStepRatioStdDev;
        public float FrameMsP50;
        public float FrameMsP99;
        public float FrameMsMax;
        public int LastServerTick;
        /// <summary>
        /// Kept as a Vector3, unlike the float arrays CaptureCamera produces for the frame-capture
        /// JSON.
        /// </summary>
        public Vector3 FinalPosition;
        public float MaxSpawnRotationStep;
        public float MaxSpawnUpDeviation;
        public string[] Interactions;
        public int ChunksReceived;
        public int ChunkUnloadPackets;
        public int ChunksLoaded;
        public int NpcProxies;
        public int RemotePlayers;
        public string Hud;
        public int NpcUpdatePackets;
        public float NpcUpdatesPerSecond;
        public float NpcRateSeconds;
        public int NpcRatePackets;
        public float NpcMaxFrameStep;
        public float NpcMaxSnapshotStep;
        public int NpcSourceTimedSnapshots;
        public int NpcLegacyTimedSnapshots;
        public double NpcMaxQueueAgeMs;
        public string Terrain;
        public float FinalSurfaceOffset;
        public string TerrainBiome;
        public int ServerPerfSamples;
        public string ClientVersion;
        public int NetcodeVersion;
        public string UpdateState;
        public bool ServerRejected;
        public int KpiReportsSent;
        public string WorldTime;
        public string LocalTimeOfDay;
        public float SkyLightLevel;
        public int GoapSettlements;
        public int GoapBuildings;
        public bool GoapDashboard;
        public int GoapAgents;
        public string GoapTeleportNpc;
        public int GoapInspectResidents;
        public int GoapInspectBuildings;
        public string NpcTalkReply;
        public string PlayerSiteReply;
        public int TerrainColliderChunks;
        public int TerrainCollidersBuilt;
        public float TerrainColliderMaxIntegrationMs;
        public int TerrainGroundFallbacks;
        public int TerrainLodShown;
        public int TerrainLodBuilt;
        public float TerrainLodMaxIntegrationMs;
        public float FarClipPlane;
        public bool HorizonFog;
        public float FogStart;
        public float FogEnd;
        public int ExploredCells;
        public int ExplorationCells;
        public bool WorldMapTexture;
    }

    /// <summary>
    /// Done is declared last. Any code that compares or advances Step values numerically depends on
    /// this declaration order.
    /// </summary>
    enum Step
    {
        Chat, BuildableAssets, Inventory,
        BuildRejected, Build, BuildVisible, DestroyRejected, Destroy, HarvestRejected, Harvest, HarvestBooked,
        AdminTime, AdminTeleport, FallGuard, AdminReturn, WaterInfo, FruitDrop, FruitPickup, FruitBooked,
        GoapView, PlayerBlueprint, PlayerDeliver, PlayerSiteRemove, GoapStatus, GoapTeleportCity,
        GoapTeleportNpc, GoapInspect, GoapTalk, AdminTeleportPlayer,
        Done
    }
}
