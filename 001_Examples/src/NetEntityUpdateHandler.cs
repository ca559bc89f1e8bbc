using KinematicCharacterController.Examples;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using forever.Networking.Types;
using forever.Networking.UdpServer;
using forever.RuntimeSupport;
using forever.Terrain.Unity;
using forever.UnityLogger;
using UnityEngine;

/// <summary>
///  Queues incoming network entity updates and applies them on the Unity main thread,
///  creating proxies for NPCs and remote players and interpolating their poses.
/// </summary>
public static class NetEntityUpdateHandler
{
    /// <summary>Nominal snapshot cadence.</summary>
    public const float SendInterval = 0.1f;
    /// <summary>Playback trails the newest snapshot by this much.</summary>
    public const float InterpolationDelay = 0.4f;
    /// <summary>Longest gap between legacy-timed snapshots before the trail is restarted.</summary>
    private const float MaxSnapshotGap = 0.5f;
    /// <summary>
    /// A step of 25 m or more between snapshots is treated as a teleport.
    /// </summary>
    const float TeleportDistance = 25f;
    const int MaxSnapshots = 16;
    /// <summary>The <c>worldEntityType</c> the server gives background NPCs.</summary>
    public const string GoapResidentType = "GoapResident";
    static Material residentMaterial;

    // Every replicated moving entity that isn't a player, keyed by worldEntityId.
    static readonly Dictionary<string, NpcProxy> npcs = new();

    // Every OTHER player, keyed by worldEntityId. The local player is skipped in
    // AddSnapshots.
    static readonly Dictionary<string, NpcProxy> players = new();

    public static int NpcCount => npcs.Count;
    /// <summary>
    /// A null id is reported as absent.
    /// </summary>
    public static bool HasNpc(string? worldEntityId) => worldEntityId != null && npcs.ContainsKey(worldEntityId);

    public static int RemotePlayerCount => players.Count;

    /// <summary>One position-only entity record.</summary>
    public struct RemoteEntity
    {
        public string Id;
        public string Name;          // display name
        public Vector3 Position;
        public Quaternion Rotation;
    }

    /// <summary>
    /// Every NPC, for other code that needs to find one. Reports the body's current
    /// rendered pose.
    /// </summary>
    public static IEnumerable<RemoteEntity> Npcs() => Enumerate(npcs);
    public static IEnumerable<RemoteEntity> RemotePlayers() => Enumerate(players);

    static IEnumerable<RemoteEntity> Enumerate(Dictionary<string, NpcProxy> proxies)
    {
        foreach (var entry in proxies)
            if (entry.Value.Body != null)
                yield return new RemoteEntity { Id = entry.Key, Name = entry.Value.Name,
                    Position = entry.Value.Body.position, Rotation = entry.Value.Body.rotation };
    }

    public static float MaxFrameStep { get; private set; }
    public static float MaxSnapshotStep { get; private set; }
    public static int SourceTimedSnapshots { get; private set; }
    public static int LegacyTimedSnapshots { get; private set; }
    public static double MaxQueueAgeMs { get; private set; }
    public static long MovingPoseEvaluations { get; private set; }
    public static long BufferUnderrunEvaluations { get; private set; }
    public static double MaxMovingSourceGapMs { get; private set; }
    public static double MaxPlaybackLagMs { get; private set; }
    public static long RenderedMovingFrames { get; private set; }
    public static long StalledMovingFrames { get; private set; }
    public static long BufferOverrunEvaluations { get; private set; }

    /// <summary>Reset the playback counters for one session.</summary>
    public static void ResetPlaybackMetrics()
    {
        MaxFrameStep = 0f;
        MaxSnapshotStep = 0f;
        SourceTimedSnapshots = 0;
        LegacyTimedSnapshots = 0;
        MaxQueueAgeMs = 0;
        BufferUnderrunEvaluations = MovingPoseEvaluations = 0;
        MaxMovingSourceGapMs = MaxPlaybackLagMs = 0;
        RenderedMovingFrames = StalledMovingFrames = BufferOverrunEvaluations = 0;
        largeStepLogs = 0;
    }

    public static string? LocalCharacterId;

    const float LargeStepLogDistance = 5f;
    const int MaxLargeStepLogs = 20;
    static int largeStepLogs;

    /// <summary>
    /// The fallback body put on a remote player whose chosen body is not available.
    /// </summary>
    public static readonly string RemotePlayerAsset = CharacterBodyAssets.AssetPath("polytope_peasant_male");

    /// <summary>
    /// This is a Stopwatch reading in seconds. It is monotonic and unaffected by Unity's time scale
    /// or pauses.
    /// </summary>
    static double MonotonicTime => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

    /// <summary>
    /// Wipe every trace of the session that just ended, so the next server can populate a clean
    /// world instead of inheriting the NPCs and players this one spawned.
    /// </summary>
    /// <remarks>
    /// LocalCharacterId is cleared too, so the next session assigns the local character afresh.
    /// </remarks>
    public static void ResetSession()
    {
        foreach (var proxy in npcs.Values)
        {
            if (proxy.Root != null)
                UnityEngine.Object.Destroy(proxy.Root.gameObject);
        }
        foreach (var proxy in players.Values)
        {
            if (proxy.Root != null)
                UnityEngine.Object.Destroy(proxy.Root.gameObject);
        }
        npcs.Clear();
        players.Clear();

        // Updates and despawns still queued from the ended session are discarded unapplied.
        while (replicationQueue.TryDequeue(out _)) { }
        removed.Clear();

        LocalCharacterId = null;
        ResetPlaybackMetrics();
        largeStepLogs = 0;
        playbackClock.Reset();

        // This material was created at runtime, so it is destroyed explicitly.
        if (residentMaterial != null) UnityEngine.Object.Destroy(residentMaterial);
        residentMaterial = null;
    }

    /// <summary>True once nothing from the last session is still around.</summary>
    public static bool IsSessionClear =>
        npcs.Count == 0 && players.Count == 0 && replicationQueue.IsEmpty && LocalCharacterId == null;

    /// <summary>
    /// Given the spawn main thread has finished, there should be a
    /// gameobject under each 'worldEntityId' with an animator,
    /// we dont want it to have a rigidbody, and we want to register it for interpolate.
    /// </summary>
    /// <param name="worldEntityId"></param>
    /// <param name="transform"></param>
    private static void UnityQueuedObjectSpawner_OnAfterNpcSpawned(string worldEntityId, Transform transform)
    {
        var proto = transform.GetComponentInChildren<KinematicCharacterController.KinematicCharacterMotor>();
        var body = proto != null ? proto.transform : transform;

        // Strip the input-driven locomotion: left in place it re-derives the pose from its own
        // (empty) input every frame and fights the server.
        if (proto != null)
        {
            foreach (var controller in body.GetComponents<ExampleCharacterController>())
                UnityEngine.Object.DestroyImmediate(controller);
            UnityEngine.Object.DestroyImmediate(proto);
            // The body's colliders would otherwise collide with the local player.
            foreach (var collider in body.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(collider);
        }

        var proxy = new NpcProxy { Root = transform, Body = body };
        NpcTarget.Attach(body, worldEntityId, isPlayer: false);
        // This seed pose holds the spawned body still. Confirmed stays false, so the first real
        // update replaces it instead of blending from it.
        proxy.Snapshots.Add(new Snapshot
        {
            Time = MonotonicTime,
            Position = body.position,
            Rotation = body.rotation,
            Scale = transform.localScale,
        });
        npcs[worldEntityId] = proxy;
        UnityLogger.Verbose($"[NetEntityUpdateHandler] Registered NPC proxy {worldEntityId}");
    }

    private static void NetworkClientPacketHandler_OnNetEntityUpdate(NetEntityDataSet dataSet)
    {
        replicationQueue.Enqueue((dataSet, null, MonotonicTime));
    }

    /// <summary>
    /// Queue a reset of every proxy's buffered snapshots and of the shared playback clock.
    /// </summary>
    public static void ResetSourceGeneration() => replicationQueue.Enqueue((null, null, MonotonicTime));

    /// <summary>
    /// Subscribe to entity updates, despawns and spawner events.
    /// </summary>
    public static void Initialize()
    {
        NetworkClientPacketHandler.OnNetEntityUpdate += NetworkClientPacketHandler_OnNetEntityUpdate;
        UnityQueuedObjectSpawner.OnAfterNpcSpawned += UnityQueuedObjectSpawner_OnAfterNpcSpawned;
        NetworkClientPacketHandler.OnDeSpawnPlayer += id => replicationQueue.Enqueue((null, id.ToString(), MonotonicTime));
        // Player ids go in bare and NPC ids get an "npc:" prefix, so one string field can tell the
        // two despawns apart. ProcessQueues strips the 4 characters.
        NetworkClientPacketHandler.OnDeSpawnNpc += id => replicationQueue.Enqueue((null, $"npc:{id}", MonotonicTime));
        // The local character id is learned when the spawner creates the local player.
        UnityQueuedObjectSpawner.OnAfterPlayerSpawned += (id, _) => LocalCharacterId = id;
    }

    /// <summary>Apply replicated NPC and player positions on the Unity main thread.</summary>
    public static void ProcessQueues()
    {
        // A queued item is one of three shapes: Data set (an update), both null (a generation
        // reset), or Removed set (a despawn, with "npc:" marking an NPC id). They are applied in
        // arrival order, so a despawn queued after an update wins.
        while (replicationQueue.TryDequeue(out (NetEntityDataSet? Data, string? Removed, double At) queued))
        {
            if (queued.Data != null)
            {
                // Queue age is measured for updates only.
                MaxQueueAgeMs = Math.Max(MaxQueueAgeMs, (MonotonicTime - queued.At) * 1000);
                AddSnapshots(queued.Data, queued.At);
            }
            else if (queued.Removed == null)
            {
                // A new source generation: drop every buffered pose so the next snapshot
                // starts a fresh trail against a reset clock.
                playbackClock.Reset();
                // Clearing Confirmed makes the next snapshot for each proxy start a back-dated
                // trail in AddSnapshot.
                foreach (var proxy in npcs.Values) { proxy.Confirmed = false; proxy.Snapshots.Clear(); }
                foreach (var proxy in players.Values) { proxy.Confirmed = false; proxy.Snapshots.Clear(); }
            }
            else if (queued.Removed.StartsWith("npc:", StringComparison.Ordinal))
                RemoveNpc(queued.Removed[4..]);
            else RemovePlayer(queued.Removed);
        }

        double now = MonotonicTime;
        // Until any sample time has been observed, source-timed proxies fall back to the local
        // clock.
        double sourceRenderTime = playbackClock.IsInitialized
            ? playbackClock.RenderTime(now, InterpolationDelay)
            : now - InterpolationDelay;
        // Arrival-timed proxies are compared with the local clock and source-timed ones with the
        // playback clock. Every proxy uses exactly one of them.
        Interpolate(npcs, sourceRenderTime, now - InterpolationDelay, now);
        Interpolate(players, sourceRenderTime, now - InterpolationDelay, now);
    }

    /// <summary>
    /// Spawns a replicated player, preferring its chosen body, then the fallback body, and
    /// otherwise a placeholder capsule.
    /// </summary>
    private static NpcProxy CreatePlayerProxy(NetEntityData info)
    {
        var position = FloatingOrigin.ToLocal(new Vector3(info.positionX, info.positionY, info.positionZ));
        var rotation = Normalize(new Quaternion(info.rotationX, info.rotationY, info.rotationZ, info.rotationW));

        GameObject root;
        if (TryGetBodyPrefab(info.bodyAsset, out var peasantPrefab))
        {
            root = UnityEngine.Object.Instantiate(peasantPrefab, position, rotation);
        }
        else
        {
            root = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            root.transform.SetPositionAndRotation(position, rotation);
        }
        root.name = $"RemotePlayer-{info.displayName}-{info.worldEntityId}";

        // No input on this machine drives a remote player, and its
        // own colliders would otherwise push the local one around.
        foreach (var collider in root.GetComponentsInChildren<Collider>()) collider.enabled = false;
        foreach (var motor in root.GetComponentsInChildren<KinematicCharacterController.KinematicCharacterMotor>()) motor.enabled = false;
        foreach (var controller in root.GetComponentsInChildren<ExampleCharacterController>()) controller.enabled = false;
        NpcTarget.Attach(root.transform, info.worldEntityId, isPlayer: true);

        // Appearance is applied before the animation driver is attached.
        if (peasantPrefab != null)
            CharacterAppearanceRenderer.Apply(root, info.appearanceJson, info.bodyAsset);
        var driver = CharacterAnimationDriver.AttachIfAnimated(root);
        CharacterEquipmentRenderer.Attach(root, info.worldEntityId, info.bodyAsset);

        var proxy = new NpcProxy { Root = root.transform, Body = root.transform, Name = info.displayName ?? "", Driver = driver };
        UnityLogger.Info($"[NetEntityUpdateHandler] remote player '{proxy.Name}' ({info.worldEntityId}) appeared at {position}");
        return proxy;
    }

    /// <summary>
    /// A background NPC body: the exact body asset the server named, or a gold capsule when that
    /// asset is not available. The npc is kinematic, since the server owns its position.
    /// </summary>
    private static NpcProxy CreateResidentProxy(NetEntityData info)
    {
        var position = FloatingOrigin.ToLocal(new Vector3(info.positionX, info.positionY, info.positionZ));
        var rotation = Normalize(new Quaternion(info.rotationX, info.rotationY, info.rotationZ, info.rotationW));

        if (!string.IsNullOrEmpty(info.bodyAsset) && TryGetBodyPrefab(info.bodyAsset, out var peasantPrefab, exact: true))
        {
            var root = new GameObject($"GoapResident-{info.displayName}-{info.worldEntityId}");
            root.transform.SetPositionAndRotation(position, rotation);

            var body = UnityEngine.Object.Instantiate(peasantPrefab, root.transform, false);
            // The mesh sits 1 m above the proxy's position.
            body.transform.localPosition = Vector3.up;
            foreach (var part in body.GetComponentsInChildren<Collider>())
                UnityEngine.Object.Destroy(part);

            CharacterAppearanceRenderer.Apply(body, info.appearanceJson, info.bodyAsset, info.worldEntityId);
            var driver = CharacterAnimationDriver.AttachIfAnimated(body);
            CharacterEquipmentRenderer.Attach(body, info.worldEntityId, info.bodyAsset);

            NpcTarget.Attach(root.transform, info.worldEntityId, isPlayer: false);
            return new NpcProxy { Root = root.transform, Body = root.transform, Name = info.displayName ?? "", Driver = driver };
        }

        var fallback = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        // Destroy is deferred, so the collider lingers until the end of the frame.
        UnityEngine.Object.Destroy(fallback.GetComponent<Collider>());
        var renderer = fallback.GetComponent<Renderer>();
        // One material is created on first use and shared by every fallback capsule. ResetSession
        // destroys it.
        if (residentMaterial == null)
            residentMaterial = new Material(renderer.sharedMaterial)
            {
                color = new Color(0.85f, 0.7f, 0.35f), // gold: not a player, not placeholder grey
            };
        renderer.sharedMaterial = residentMaterial;

        var fallbackRoot = new GameObject($"GoapResident-{info.displayName}-{info.worldEntityId}");
        fallback.transform.SetParent(fallbackRoot.transform, false);
        fallback.transform.localPosition = Vector3.up;
        fallbackRoot.transform.SetPositionAndRotation(position, rotation);
        NpcTarget.Attach(fallbackRoot.transform, info.worldEntityId, isPlayer: false);
        return new NpcProxy { Root = fallbackRoot.transform, Body = fallbackRoot.transform, Name = info.displayName ?? "" };
    }

    /// <summary>
    /// Looks up a loaded body prefab; unless <paramref name="exact"/>, falls back to <see cref="RemotePlayerAsset"/>.
    /// </summary>
    private static bool TryGetBodyPrefab(string? bodyAsset, out GameObject prefab, bool exact = false)
    {
        prefab = null;
        var path = CharacterBodyAssets.AssetPath(bodyAsset);
        // With exact, only the named asset is tried. Otherwise RemotePlayerAsset is the second
        // choice.
        foreach (var candidate in exact ? new[] { path } : new[] { path, RemotePlayerAsset })
        {
            if (AssetCache.Memory.TryGetValue(candidate, out var raw) &&
                raw is GameObject asGameObject)
            {
                prefab = asGameObject;
                return true;
            }
        }

        return false;
    }

    /// <summary>Display name of the NPC replicated under this id.</summary>
    public static bool TryGetNpcName(string id, out string name)
    {
        name = null;
        if (string.IsNullOrEmpty(id) || !npcs.TryGetValue(id, out var proxy)) return false;
        name = proxy.Name;
        return true;
    }

    /// <summary>Display name of a replicated remote player, for the same consumers as <see cref="TryGetNpcName"/>.</summary>
    public static bool TryGetPlayerName(string id, out string name)
    {
        name = null;
        if (string.IsNullOrEmpty(id) || !players.TryGetValue(id, out var proxy)) return false;
        name = proxy.Name;
        return true;
    }

    /// <summary>
    /// Worldspace id of a replicated NPC with this display name, or <c>false</c> when none is
    /// here.
    /// </summary>
    public static bool TryFindNpcId(string name, out string id) => TryFindNpcId(name, null, out id);

    /// <summary>Current visible pose of a replicated NPC by worldspace id.</summary>
    public static bool TryGetNpcPosition(string id, out Vector3 position)
    {
        position = default;
        if (id == null || !npcs.TryGetValue(id, out var proxy) || proxy.Root == null) return false;
        position = proxy.Body != null ? proxy.Body.position : proxy.Root.position;
        return true;
    }

    /// <summary>
    /// Like <see cref="TryFindNpcId(string, out string)"/>, but with several proxies sharing a display name
    /// the one nearest to <paramref name="near"/> wins.
    /// </summary>
    public static bool TryFindNpcId(string name, Vector3? near, out string id)
    {
        id = null;
        float best = float.MaxValue;
        foreach (var entry in npcs)
        {
            if (entry.Value.Name != name) continue;
            // Without near, the first name match returns. With near, a match whose Root is gone is
            // kept only until a match with a position replaces it.
            if (near == null || entry.Value.Root == null) { id ??= entry.Key; if (near == null) return true; continue; }
            float distance = (entry.Value.Root.position - near.Value).sqrMagnitude;
            // On equal distance the earlier entry is kept.
            if (distance >= best) continue;
            best = distance;
            id = entry.Key;
        }
        return id != null;
    }

    private static void RemoveNpc(string id)
    {
        if (!npcs.TryGetValue(id, out var proxy)) return;
        npcs.Remove(id);
        if (proxy.Root != null) UnityEngine.Object.Destroy(proxy.Root.gameObject);
    }

    private static void RemovePlayer(string id)
    {
        if (!players.TryGetValue(id, out var proxy)) return;
        players.Remove(id);
        if (proxy.Root != null)
        {
            // Destroy only takes effect at the end of the frame, so the body is hidden
            // immediately.
            proxy.Root.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(proxy.Root.gameObject);
        }

        UnityLogger.Info($"[NetEntityUpdateHandler] remote player '{proxy.Name}' ({id}) removed");
    }

    private static void AddSnapshots(NetEntityDataSet data, double receivedAt)
    {
        foreach (NetEntityData info in data.Entities)
        {
            // A sampleTime of 0 means the sender gave no time, so it is timed by arrival.
            // Negative, NaN and infinite times are rejected outright.
            if (double.IsNaN(info.sampleTime) || double.IsInfinity(info.sampleTime) || info.sampleTime < 0)
            {
                UnityLogger.Error($"[NetEntityUpdateHandler] invalid_snapshot_time id={info.worldEntityId}");
                continue;
            }
            // Snapshots with a sample time feed the shared playback clock; those without one
            // are timed by their arrival.
            if (info.sampleTime > 0) playbackClock.Observe(info.sampleTime, receivedAt);

            // Only the local player is skipped entirely.
            if (info.Type == (int)EntityType.Player)
            {
                if (!players.TryGetValue(info.worldEntityId, out var player))
                {
                    bool isLocal = GameClient.LocalPlayer != null && info.worldEntityId == LocalCharacterId;
                    // The local player never gets a proxy. This check runs only while no proxy
                    // exists for the id.
                    if (isLocal) continue;
                    player = CreatePlayerProxy(info);
                    players[info.worldEntityId] = player;
                }
                if (!string.IsNullOrEmpty(info.displayName)) player.Name = info.displayName;
                AddSnapshot(player, info, receivedAt);
                continue;
            }

            // An NPC not registered yet is created here only when it is a GOAP resident or
            // names a body asset.
            if (!npcs.TryGetValue(info.worldEntityId, out var proxy))
            {
                // Other unknown NPCs are left for the spawner to register through
                // UnityQueuedObjectSpawner_OnAfterNpcSpawned. Their updates are lost until then.
                if (info.worldEntityType != GoapResidentType && string.IsNullOrEmpty(info.bodyAsset))
                {
                    UnityLogger.Verbose($"[NetEntityUpdateHandler] Update for unknown entity {info.worldEntityId} ignored (not spawned yet).");
                    continue;
                }

                proxy = CreateResidentProxy(info);
                npcs[info.worldEntityId] = proxy;
            }

            if (!string.IsNullOrEmpty(info.displayName)) proxy.Name = info.displayName;
            AddSnapshot(proxy, info, receivedAt);
        }
    }

    private static void AddSnapshot(NpcProxy proxy, NetEntityData info, double receivedAt)
    {
        // This is raised even for samples that are dropped below as stale.
        DiagnosticSample?.Invoke(info, receivedAt);
        bool timed = info.sampleTime > 0;
        if (timed) SourceTimedSnapshots++; else LegacyTimedSnapshots++;
        // Untimed samples are placed on the local arrival clock.
        double sampleTime = timed ? info.sampleTime : receivedAt;
        proxy.LastReceivedAt = receivedAt;

        var snapshot = new Snapshot
        {
            Time = sampleTime,
            Position = FloatingOrigin.ToLocal(new Vector3(info.positionX, info.positionY, info.positionZ)),
            Rotation = Normalize(new Quaternion(info.rotationX, info.rotationY, info.rotationZ, info.rotationW)),
            Scale = new Vector3(info.scaleX, info.scaleY, info.scaleZ),
            Motion = info.motionState,
        };

        var snapshots = proxy.Snapshots;
        // The first sample after a reset, or a switch between source-timed and arrival-timed,
        // cannot share a timeline with the buffered poses, so the trail restarts.
        if (!proxy.Confirmed || proxy.SourceTimed != timed)
        {
            proxy.Confirmed = true;
            proxy.SourceTimed = timed;
            snapshots.Clear();
            // Start a fresh trail with this pose already due for playback.
            snapshot.Time = sampleTime - InterpolationDelay;
            snapshots.Add(snapshot);
            return;
        }

        var latest = snapshots[snapshots.Count - 1];
        // Out-of-order and duplicate samples are dropped. A sample exactly as old as the newest is
        // dropped too.
        if (sampleTime <= latest.Time) return;

        float step = Vector3.Distance(latest.Position, snapshot.Position);
        // Steps of 2 cm or less count as standing still. Steps beyond TeleportDistance are jumps,
        // not movement.
        proxy.LastSampleMoving = step > 0.02f && step <= TeleportDistance;
        if (proxy.LastSampleMoving)
            MaxMovingSourceGapMs = Math.Max(MaxMovingSourceGapMs, (sampleTime - latest.Time) * 1000);
        if (step <= TeleportDistance) MaxSnapshotStep = Mathf.Max(MaxSnapshotStep, step);
        // The budget of 20 logs is shared with playback_step logs and resets per session.
        if (step > LargeStepLogDistance && largeStepLogs < MaxLargeStepLogs)
        {
            largeStepLogs++;
            UnityLogger.Info($"[NetEntityUpdateHandler] large_npc_step id={info.worldEntityId};step={step:F2};" +
                             $"dt={sampleTime - latest.Time:F2};from={latest.Position};to={snapshot.Position};snapshots={snapshots.Count}");
        }
        if (step > TeleportDistance)
        {
            // Teleport: start a fresh trail so the entity jumps instead of gliding.
            snapshots.Clear();
            snapshot.Time = sampleTime - InterpolationDelay;
        }
        else if (!timed && sampleTime - latest.Time > MaxSnapshotGap)
        {
            // A legacy local-clock gap would otherwise smear a nonexistent move across the stall.
            // Source-timed updates keep their real duration instead.
            latest.Time = sampleTime - SendInterval;
            snapshots.Clear();
            snapshots.Add(latest);
        }

        snapshots.Add(snapshot);
        while (snapshots.Count > MaxSnapshots) snapshots.RemoveAt(0);
    }

    /// <summary>Raised for every received snapshot; no behaviour when unused.</summary>
    public static event Action<NetEntityData, double> DiagnosticSample;
    public static event Action<string, Vector3, double, double> DiagnosticRender;

    static void Interpolate(Dictionary<string, NpcProxy> proxies, double sourceRenderTime, double legacyRenderTime, double now)
    {
        removed.Clear();
        foreach (var entry in proxies)
        {
            var proxy = entry.Value;
            // These proxies' objects were destroyed elsewhere. They are collected and removed
            // after the loop, because the dictionary cannot change while it is being enumerated.
            if (proxy.Root == null || proxy.Body == null)
            {
                removed.Add(entry.Key);
                continue;
            }

            var snapshots = proxy.Snapshots;
            if (snapshots.Count == 0) continue;
            double renderTime = proxy.SourceTimed ? sourceRenderTime : legacyRenderTime;
            // The render time falls before the oldest pose, as it briefly does after a fresh
            // back-dated trail under the shared clock.
            if (proxy.Confirmed && renderTime < snapshots[0].Time) BufferOverrunEvaluations++;
            // Only entities whose last step really moved and that were heard from within
            // MaxSnapshotGap count toward the playback metrics.
            bool fresh = proxy.Confirmed && proxy.LastSampleMoving && now - proxy.LastReceivedAt <= MaxSnapshotGap;
            if (fresh)
            {
                MovingPoseEvaluations++;
                // The render time has passed the newest pose while the entity is moving, so the
                // pose is being held.
                if (renderTime > snapshots[snapshots.Count - 1].Time) BufferUnderrunEvaluations++;
            }

            // Keep the older of any two snapshots bracketing the render time
            // (the newest one always survives), and blend between them.
            while (snapshots.Count > 2 && snapshots[1].Time <= renderTime) snapshots.RemoveAt(0);

            var older = snapshots[0];
            var newer = snapshots.Count > 1 ? snapshots[1] : older;
            // Example: older 9.6, newer 9.7, render 9.65 gives t = 0.5. A render time past the
            // newest clamps to 1, so the pose holds and is never extrapolated. Equal times give t
            // = 1.
            float t = newer.Time > older.Time
                ? Mathf.Clamp01((float)((renderTime - older.Time) / (newer.Time - older.Time)))
                : 1f;

            Vector3 renderedPosition = Vector3.Lerp(older.Position, newer.Position, t);
            float renderStep = Vector3.Distance(proxy.Body.position, renderedPosition);
            if (fresh)
            {
                MaxPlaybackLagMs = Math.Max(MaxPlaybackLagMs,
                    (snapshots[snapshots.Count - 1].Time - renderTime) * 1000);
                RenderedMovingFrames++;
                // The entity counts as moving, yet the body moved less than 0.1 mm this frame.
                if (renderStep < 0.0001f) StalledMovingFrames++;
                if (renderStep > 0.12f && renderStep <= TeleportDistance && largeStepLogs < MaxLargeStepLogs)
                {
                    largeStepLogs++;
                    UnityLogger.Info(FormattableString.Invariant($"[NetEntityUpdateHandler] playback_step id={entry.Key};step={renderStep:F4};t={t:F3};render={renderTime:F3};from={older.Time:F3};to={newer.Time:F3};latest={snapshots[snapshots.Count - 1].Time:F3};count={snapshots.Count}"));
                }
            }
            // Teleport-sized jumps are kept out of the smoothness maximum.
            if (renderStep <= TeleportDistance) MaxFrameStep = Mathf.Max(MaxFrameStep, renderStep);

            proxy.Body.SetPositionAndRotation(
                renderedPosition,
                Quaternion.Slerp(older.Rotation, newer.Rotation, t));
            // Scale goes on Root, while position and rotation go on Body. For spawner-registered
            // NPCs these can be different transforms.
            proxy.Root.localScale = Vector3.Lerp(older.Scale, newer.Scale, t);
            // Which clip to play is a whole sample's reading rather than something to blend.
            if (proxy.Driver != null) proxy.Driver.SetRemoteMotion(t >= 1f ? newer.Motion : older.Motion);
            DiagnosticRender?.Invoke(entry.Key, renderedPosition, now, renderTime);
        }

        foreach (var id in removed) proxies.Remove(id);
    }

    /// <summary>
    /// Keep buffered snapshots continuous when the floating origin snaps.
    /// </summary>
    public static void ShiftOrigin(Vector3 delta)
    {
        ShiftSnapshots(npcs, delta);
        ShiftSnapshots(players, delta);
    }

    private static void ShiftSnapshots(Dictionary<string, NpcProxy> proxies, Vector3 delta)
    {
        foreach (var proxy in proxies.Values)
        {
            var snapshots = proxy.Snapshots;
            // Every buffered position moves by minus delta, so poses stored before the snap and
            // ones converted after it share one local frame.
            for (int i = 0; i < snapshots.Count; i++)
            {
                var snapshot = snapshots[i];
                // Snapshot is a struct, so the modified copy must be written back.
                snapshot.Position -= delta;
                snapshots[i] = snapshot;
            }
        }
    }

    /// <summary>
    /// Normalizes a quaternion, falling back to identity when it is degenerate.
    /// </summary>
    /// <param name="q"></param>
    /// <returns></returns>
    private static Quaternion Normalize(Quaternion q)
    {
        // Dot(q, q) is the squared length. Near-zero quaternions, such as all components 0, become
        // identity instead of dividing by almost nothing.
        float magnitude = Mathf.Sqrt(Quaternion.Dot(q, q));
        return magnitude > 0.0001f
            ? new Quaternion(q.x / magnitude, q.y / magnitude, q.z / magnitude, q.w / magnitude)
            : Quaternion.identity;
    }

    private sealed class NpcProxy
    {
        public Transform Root;
        public Transform Body;
        public bool Confirmed;
        public bool SourceTimed;
        public double LastReceivedAt;
        public bool LastSampleMoving;
        public CharacterAnimationDriver Driver;
        public readonly List<Snapshot> Snapshots = new(MaxSnapshots);
        public string Name = "";
    }

    private struct Snapshot
    {
        public double Time;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
        public int Motion;
    }

    private static readonly ConcurrentQueue<(NetEntityDataSet? Data, string? Removed, double At)> replicationQueue = new();
    private static readonly SnapshotPlaybackClock playbackClock = new();
    private static readonly List<string> removed = new();
}

/// <summary>Monotonic NPC update-rate window that can be frozen.</summary>
public sealed class NpcUpdateRateWindow
{
    public const double MinimumSeconds = 5;
    private double lastTime = -1;
    private int lastPackets;
    private bool hadInterest;

    public bool Frozen { get; private set; }
    public double Seconds { get; private set; }
    public int Packets { get; private set; }
    /// <summary>
    /// Ready means at least 5 s of interested time has accumulated, not 5 s of wall time.
    /// </summary>
    public bool Ready => Seconds >= MinimumSeconds;
    public double PerSecond => Seconds > 0 ? Packets / Seconds : 0;

    public void Observe(double now, int packets, bool hasInterest)
    {
        // Once frozen, samples are ignored without validation, so the totals stay fixed.
        if (Frozen) return;
        // A packet counter that goes backwards is rejected along with bad times.
        if (double.IsNaN(now) || double.IsInfinity(now) || now < 0 || now < lastTime || packets < lastPackets)
            throw new ArgumentOutOfRangeException(nameof(now), "NPC rate samples must have monotonic time and packet counts.");
        // Only intervals with interest at both ends accumulate, and the first sample only sets the
        // baseline. For example, (0 s, 0, on), (2 s, 10, on), (3 s, 15, off), (5 s, 20, on) gives
        // Seconds 2, Packets 10, PerSecond 5.
        if (lastTime >= 0 && hadInterest && hasInterest)
        {
            Seconds += now - lastTime;
            Packets += packets - lastPackets;
        }
        lastTime = now;
        lastPackets = packets;
        hadInterest = hasInterest;
    }

    public void Freeze() => Frozen = true;
}
