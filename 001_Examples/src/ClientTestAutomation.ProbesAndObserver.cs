/*
 * Scripted client-side checks for an automated play session, each advanced or evaluated from
 * per-frame calls and ending the run through Finish with a pass or a failure message.
 * ProbeGraphics exercises graphics distance settings, UpdateSessionProbe checks world teardown
 * after leaving, UpdateMovement and EvaluateMovement measure a timed walk, and
 * ObserveSpawnRotation records rotation jumps after spawn. UpdateObserver and UpdateInteractions
 * are stage machines that send chat commands and consume server packets queued in observedPackets
 * by the handler ObservePackets attaches. FinishWithChecks runs last and turns the collected state
 * into one verdict.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using KinematicCharacterController;
using forever.Networking;
using forever.Networking.Serializers;
using forever.Goap.Authority;
using forever.Networking.Types;
using Newtonsoft.Json;
using forever.Networking.NetworkPacket;
using forever.Terrain;
using forever.Terrain.Unity;
using forever.Goap;
using forever.Goap.Protocol;
using forever.RuntimeSupport.Unity;
using forever.RuntimeSupport;
using GoapSettlementView = forever.Goap.Protocol.SettlementView;
using UnityEngine;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Scene = UnityEngine.SceneManagement.Scene;
using forever.Networking.Assets;
using forever.LiveState;
using forever.Movement;
using forever.Networking.UdpServer;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

public sealed partial class ClientTestAutomation : MonoBehaviour
{
    /// <summary>
    /// Returns null when the probe passes and a failure message otherwise; "max" must run before
    /// "verify", because it saves the settings that "verify" restores.
    /// </summary>
    string ProbeGraphics(string probe)
    {
        const string grass = "grassDistance", objects = "objectDistance";
        if (probe == "max")
        {
            // The settings in force before the probe are kept so that "verify" can put them back.
            graphicsGrassBefore = UserSettings.GraphicsDistance(grass);
            graphicsObjectBefore = UserSettings.GraphicsDistance(objects);
            foreach (var key in new[] { grass, objects })
            {
                var minimum = GraphicsDistances.Min(key);
                var maximum = GraphicsDistances.Max(key);
                // A value 0.1 beyond either bound must be refused; if the setter accepts it, the
                // probe fails with that value.
                foreach (var outside in new[] { minimum - .1f, maximum + .1f })
                {
                    if (UserSettings.Set("graphics", key, outside.ToString(CultureInfo.InvariantCulture), out var rejected)) return $"{key}={outside} accepted outside {minimum}..{maximum}";
                }
                // Minimum and then maximum are written and read back with exact equality, so each
                // key ends at its maximum when this loop completes.
                if (!UserSettings.Set("graphics", key, minimum.ToString(CultureInfo.InvariantCulture), out var error)) return error;
                if (UserSettings.GraphicsDistance(key) != minimum) return key + " minimum not stored";
                if (!UserSettings.Set("graphics", key, maximum.ToString(CultureInfo.InvariantCulture), out error)) return error;
                if (UserSettings.GraphicsDistance(key) != maximum) return key + " maximum not stored";
            }
            Debug.Log(Tag + $"graphics_max grass={UserSettings.GraphicsDistance(grass)};objects={UserSettings.GraphicsDistance(objects)}");
            return null;
        }
        if (probe == "verify")
        {
            // Without saved values there is nothing to restore, so "verify" refuses to run.
            if (graphicsGrassBefore == null || graphicsObjectBefore == null) return "'@graphics max' must run first";
            if (MapManager.ProceduralView == null) return "procedural terrain view missing";
            var actual = MapManager.ProceduralView.VegetationView.Ranges;
            var expected = new float[actual.Length];
            // The expected per-layer ranges come from the same helper with fixed arguments, and
            // each live range may differ from them by at most 0.01.
            GraphicsDistances.LayerRanges(5000, 500, expected);
            for (var id = 0; id < expected.Length; id++) if (Mathf.Abs(actual[id] - expected[id]) > .01f) return $"vegetation layer {id} range {actual[id]} != {expected[id]}";
            if (GoapClientView.VisibilityDistance != 5000) return $"building visibility {GoapClientView.VisibilityDistance} != 5000";
            var result = $"graphics_verified trees={actual[0]};grass={actual[4]};buildings={GoapClientView.VisibilityDistance};visibleBuildings={GoapClientView.VisibleBuildingCount}/{GoapClientView.BuildingCount}";
            // The saved settings are restored before the result is recorded; if a restore fails,
            // its error is returned and no result is added.
            if (!UserSettings.Set("graphics", grass, graphicsGrassBefore.Value.ToString(CultureInfo.InvariantCulture), out var restoreGrass)) return restoreGrass;
            if (!UserSettings.Set("graphics", objects, graphicsObjectBefore.Value.ToString(CultureInfo.InvariantCulture), out var restoreObjects)) return restoreObjects;
            interactionResults.Add(result);
            Debug.Log(Tag + result);
            return null;
        }
        return "unknown probe '" + probe + "' (max|verify)";
    }

    /// <summary>
    /// Runs only while sessionLeaveTeardowns is zero or more and the run has not finished;
    /// sessionLeaveTeardowns holds the teardown count from before the leave.
    /// </summary>
    void UpdateSessionProbe()
    {
        if (sessionLeaveTeardowns < 0 || finished) return;
        if (sessionVerifiedAt >= 0)
        {
            // After a successful check the run stays open for two more real-time seconds following
            // the screenshot request, then passes.
            if (Time.realtimeSinceStartup - sessionVerifiedAt >= 2) Finish(true, "");
            return;
        }
        // The timeout counts from sessionLeaveAt and applies until every check has passed.
        if (Time.realtimeSinceStartup - sessionLeaveAt > sessionProbeTimeout)
        {
            Finish(false, $"Session leave probe timed out: state={UnitySceneManager.GameState};teardowns={ClientWorldSession.TeardownCount};left={ClientWorldSession.Leftovers()};assetsUnloaded={ClientWorldSession.AssetsUnloaded}.");
            return;
        }
        if (UnitySceneManager.GameState != ForeverGameState.AskForServerIP) return;
        // While fewer than three frames have passed since a new teardown, checks wait, so objects
        // destroyed during that teardown have time to disappear.
        if (ClientWorldSession.TeardownCount > sessionLeaveTeardowns && Time.frameCount < ClientWorldSession.LastTeardownFrame + 3) return;
        // Exactly one teardown must have happened. With a baseline of 4, a count of 5 passes, 6
        // fails as "got 2", and still 4 on reaching the menu state fails as "got 0".
        if (ClientWorldSession.TeardownCount != sessionLeaveTeardowns + 1)
        {
            Finish(false, $"Expected one teardown, got {ClientWorldSession.TeardownCount - sessionLeaveTeardowns}.");
            return;
        }
        // Asset unloading may take several frames, so this waits rather than failing.
        if (!ClientWorldSession.AssetsUnloaded) return;
        var leftovers = ClientWorldSession.Leftovers();
        if (leftovers.Length > 0)
        {
            Finish(false, "World state left after leaving: " + leftovers + ".");
            return;
        }
        if (!UnitySceneManager.MenuBackdropVisible)
        {
            Finish(false, "Menu backdrop is not visible after leaving.");
            return;
        }
        if (Cursor.lockState != CursorLockMode.None || !Cursor.visible)
        {
            Finish(false, "Menu cursor is not released after leaving.");
            return;
        }
        // FindObjectsOfType returns only active objects, so the button with this label must be
        // active in the menu.
        if (!Array.Exists(UnityEngine.Object.FindObjectsOfType<Button>(), button => button.GetComponentInChildren<Text>()?.text == "Runden verlassen"))
        {
            Finish(false, "Menu quit button is unavailable after leaving.");
            return;
        }
        if (GameClient.IsConnected)
        {
            Finish(false, "Still connected after leaving.");
            return;
        }
        if (FindObjectOfType<InputClient>() != null)
        {
            Finish(false, "Local character still exists after leaving.");
            return;
        }
        var result = $"session_left teardowns={ClientWorldSession.TeardownCount};destroyedRoots={ClientWorldSession.LastDestroyedRoots};state={UnitySceneManager.GameState}";
        interactionResults.Add(result);
        Debug.Log(Tag + result);
        sessionVerifiedAt = Time.realtimeSinceStartup;
        ClientScreenshotter.CaptureNow();
    }

    /// <summary>
    /// Reports whether a moderation probe's condition holds in the current frame; the caller
    /// decides how often to ask.
    /// </summary>
    bool ModerationProbeComplete(InputClient input, string probe)
    {
        // The local character state and the last server-confirmed state must agree.
        if (probe == "verifyfly on") return input.Character.Flying && input.LastAuthoritativeFlying;
        if (probe == "verifyfly off") return !input.Character.Flying && !input.LastAuthoritativeFlying && input.Character.Motor.GroundingStatus.IsStableOnGround;
        if (probe == "verifyascent")
        {
            var position = input.LastAuthoritativePosition;
            // Needs at least two server ticks after moderationAscentTick, and the authoritative
            // position's distance from the origin must exceed the start's by more than 2, for
            // example 100 then 102.5.
            return input.Character.Flying && input.LastAuthoritativeFlying && input.LastServerTick > moderationAscentTick + 1 && position.magnitude - moderationAscentStart.magnitude > 2;
        }
        // The local motor position is converted to world space before it is compared with the
        // saved return point, which must lie within 3 units.
        if (probe == "verifyreturn") return moderationReturnPosition != null && !input.Character.Flying && input.Character.Motor.GroundingStatus.IsStableOnGround && Vector3.Distance(moderationReturnPosition.Value, FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition)) < 3;
        if (probe == "verifyown") return input.Character.gameObject.activeInHierarchy && input.CharacterCamera.Camera != null && input.CharacterCamera.Camera.isActiveAndEnabled && input.Character.CameraFollowPoint != null;
        // Any other probe is read as a prefix followed by a player name, 14 characters long for
        // "verifyvisible " and 13 for the rest, so "verifyvisible Bob" gives "Bob".
        var hasVisual = probe.StartsWith("verifyvisible ", StringComparison.Ordinal);
        var name = probe.Substring(hasVisual ? 14 : 13);
        var visible = NetEntityUpdateHandler.RemotePlayers().Any(player => string.Equals(player.Name, name, StringComparison.OrdinalIgnoreCase));
        if (hasVisual && visible) moderationSeenPlayers.Add(name);
        // A disappearance probe passes only for a name that an earlier visible probe has seen; a
        // player never seen does not count as gone.
        return hasVisual ? visible : moderationSeenPlayers.Contains(name) && !visible;
    }

    void UpdateMovement(InputClient input)
    {
        // The motor transform is converted with FloatingOrigin so that positions stay comparable
        // across origin shifts.
        var position = FloatingOrigin.ToWorldVector3(input.Character.Motor.transform.position);
        if (moveStart == null)
        {
            // The first two seconds after entering play are skipped, and the start point is taken
            // at the first frame after that.
            if (Time.realtimeSinceStartup - playEnteredAt < 2) return;
            moveStart = position;
            Debug.Log("[ClientAutomation] move_started position=" + position);
            return;
        }
        // Mid-run diagnostics for the local character.
        if (Time.realtimeSinceStartup - lastProbeAt >= 0.5f)
        {
            lastProbeAt = Time.realtimeSinceStartup;
            var m = input.Character.Motor;
            Debug.Log(Tag + $"move_probe position={position};velocity={m.BaseVelocity};grounded={m.GroundingStatus.IsStableOnGround};" +
                $"up={m.CharacterUp};rotation={m.TransientRotation.eulerAngles};states={input.StatesReceived};serverTick={input.LastServerTick};corrections={input.Corrections}");
        }
        // The walk lasts moveSeconds counted from the end of that settle time: with moveSeconds 10
        // it ends 12 s after playEnteredAt.
        if (Time.realtimeSinceStartup - playEnteredAt - 2 < moveSeconds) return;

        moveFinished = true;
        landingDeadline = Time.realtimeSinceStartup + 3; // Alles fertig: Landung abschließen, dann auswerten.
        EvaluateMovement(input);
    }

    // Abbruch erst, falls der Charakter dauerhaft nicht am Boden landet (Timeout in UpdateMovement).
    void EvaluateMovement(InputClient input)
    {
        // Called first from UpdateMovement and returns early until the character is grounded or
        // landingDeadline has passed.
        var position = FloatingOrigin.ToWorldVector3(input.Character.Motor.transform.position);
        // Swimming counts as landed, since a character in water may never stand stably on ground.
        var grounded = input.Character.Motor.GroundingStatus.IsStableOnGround || input.Character.Swimming;
        if (!grounded && Time.realtimeSinceStartup < landingDeadline) return;
        // A deadline of -1 marks the landing wait as over.
        landingDeadline = -1;

        movedDistance = Vector3.Distance(moveStart.Value, position);
        // The change in SurfaceOffset between the end and the start must stay within 3 units in
        // either direction.
        var radialDelta = SurfaceOffset(position) - SurfaceOffset(moveStart.Value);
        var result = $"move_finished position={position};distance={movedDistance:F2};radialDelta={radialDelta:F2};grounded={grounded}";
        Debug.Log(Tag + result);

        // The first failing check wins: a 0.4-unit move reports too little movement even when the
        // surface checks pass. An empty message finishes nothing here, so a passing walk leaves
        // the verdict to later checks.
        var errorMessage =
            movedDistance <= 0.5f ? "Movement below threshold." :
            Mathf.Abs(radialDelta) > 3 ? $"Character left the surface (radial delta {radialDelta:F2})." :
            !grounded ? "Character not grounded after movement." : "";

        if (errorMessage.Length > 0) Finish(false, errorMessage, input);
    }

    void ObserveSpawnRotation()
    {
        // Samples only from the first frame a character exists until 6 s after it.
        if (spawnSeenAt >= 0 && Time.realtimeSinceStartup - spawnSeenAt > 6) return;
        var input = FindObjectOfType<InputClient>();
        if (input == null || input.Character == null || input.Character.Motor == null) return;
        if (spawnSeenAt < 0) spawnSeenAt = Time.realtimeSinceStartup;
        // The mesh root is preferred because it carries the rendered rotation; the character
        // transform is the fallback.
        var mesh = input.Character.MeshRoot != null ? input.Character.MeshRoot : input.Character.transform;
        // The per-frame step is the angle between the previous and current rotation, and is 0 on
        // the first sample.
        var step = lastRenderedRotation.HasValue ? Quaternion.Angle(lastRenderedRotation.Value, mesh.rotation) : 0;
        var up = Vector3.Angle(mesh.up, FloatingOrigin.Up(mesh.position));
        lastRenderedRotation = mesh.rotation;
        // A frame is suspicious only when it beats the old maximum by more than one degree, so
        // with a maximum of 5, a step of 6.5 logs and raises it, and a following 7 does not log.
        var suspicious = step > maxSpawnRotationStep + 1 || up > maxSpawnUpDeviation + 1;
        maxSpawnRotationStep = Mathf.Max(maxSpawnRotationStep, step);
        maxSpawnUpDeviation = Mathf.Max(maxSpawnUpDeviation, up);
        if (!suspicious) return;
        // Only the latest note is kept, and the spawn checks in FinishWithChecks quote it.
        spawnRotationNote = $"t={Time.realtimeSinceStartup - spawnSeenAt:F2}s state={UnitySceneManager.GameState} step={step:F1} up={up:F1} " +
            $"gravity={input.Character.Gravity} motorUp={input.Character.Motor.CharacterUp}";
        Debug.Log("[ClientAutomation] spawn_rotation " + spawnRotationNote);
    }

    void FinishWithChecks(InputClient input)
    {
        // Bots are requested in chat batches of at most 20, at least 3 s apart, and only with the
        // cmd.bots permission. With 45 expected, that is 20, 20 and then 5.
        if (autoBots != null && botsRequestedCount < ExpectedBots && Time.realtimeSinceStartup >= nextBotsRequestAt && ClientPermissions.Has("cmd.bots"))
        {
            var parts = autoBots.Split(' ', StringSplitOptions.None); var count = Math.Min(20, ExpectedBots - botsRequestedCount);
            // The role is taken from the second and third space-separated words of autoBots; with
            // one extra word the count " 2" is appended, and with none the default is used.
            var role = parts.Length >= 3 ? parts[1] + " " + parts[2] : parts.Length == 2 ? parts[1] + " 2" : "wood 2";
            SendAutomationChat(playerName + $": /bots {count} " + role); botsRequestedCount += count; nextBotsRequestAt = Time.realtimeSinceStartup + 3; botsRequested = botsRequestedCount >= ExpectedBots;
            Debug.Log(Tag + $"bots_requested {count} {role} ({botsRequestedCount}/{ExpectedBots})");
        }
        // With bots configured, checks wait until all bots are requested, at least one launcher
        // has started and none is still alive.
        if (autoBots != null && (!botsRequested || HeadlessBotLauncher.Started == 0 || HeadlessBotLauncher.Alive > 0)) return;
        // Once enough NPCs are tracked, this waits until the NPC update rate measurement is ready
        // or frozen; with too few NPCs it does not wait, and the count check below fails.
        if (expectedNpcs > 0 && NetEntityUpdateHandler.NpcCount >= expectedNpcs && !npcRate.Ready && !npcRate.Frozen) return;
        var initial = ObserveInitialAuthoritativeState(input.StatesReceived, Time.realtimeSinceStartup);
        if (initial == InitialAuthorityState.Waiting) return;
        int errorCount; string firstLogError;
        // The error counter and first error are read together under the log lock, so they belong
        // to the same state.
        lock (logLock) { errorCount = errors; firstLogError = firstError; }
        // The conditional chain stops at the first true condition and its message becomes the
        // verdict; an empty string passes. Later conditions, including HudReady, are evaluated
        // only if all earlier ones were false.
        var result = errorCount > 0 ? $"{errorCount} errors in the client log (also from network threads); first: {firstLogError}" :
            initial == InitialAuthorityState.TimedOut ? "No authoritative server state received." :
            input.Snaps > 0 ? $"{input.Snaps} prediction snaps (client and server diverged)." :
            maxSpawnRotationStep > MaxSpawnRotationStep ? $"Character rotated {maxSpawnRotationStep:F0} degrees in one frame after spawn ({spawnRotationNote})." :
            maxSpawnUpDeviation > 30 ? $"Character up axis deviated {maxSpawnUpDeviation:F0} degrees from the surface normal after spawn ({spawnRotationNote})." :
            expectedNpcs > 0 && NetEntityUpdateHandler.NpcCount < expectedNpcs ? $"Only {NetEntityUpdateHandler.NpcCount} of {expectedNpcs} NPCs are tracked by the client." :
            expectedNpcs > 0 && !npcRate.Ready ? $"NPC update observation lasted only {npcRate.Seconds:F1}s (expected >= 5)." :
            expectedNpcs > 0 && NpcUpdatesPerSecond < 3 ? $"Only {NpcUpdatesPerSecond:F1} NPC update packets/s (expected >= 3)." :
            !MapManager.IsProcedural && movedDistance > MinDistanceForUnload && Interlocked.CompareExchange(ref chunkUnloads, 0, 0) == 0 ?
                $"Moved {movedDistance:F0} units but the server unloaded no terrain chunks." :
            MapManager.IsProcedural && movedDistance > MinDistanceForUnload && TerrainColliders != null && TerrainColliders.Chunks.TotalBuilt <= TerrainColliders.Chunks.LoadedCount ?
                $"Moved {movedDistance:F0} units but no terrain collider chunk was unloaded." :
            MapManager.IsProcedural && MapManager.ProceduralView.Lod.ShownCount == 0 ? "No procedural terrain LOD chunk is visible." :
            MapManager.Sky == null || MapManager.Clock == null ? "No sky lighting or world time from the server." :
            !HudReady(out var hudError) ? hudError :
            MapManager.IsProcedural && (!ClientExploration.HasData || ClientExploration.ExploredCount == 0) ? "No explored area received from the server (fog of war)." :
            WorldMapOpen != null && !WorldMapOpen.HasTexture ? "World map (-worldMap open) built no texture." :
            expectGoap && !string.IsNullOrEmpty(observePlayer) && GoapClientView.Dashboard != null ? "Observer (no admin) received the GOAP dashboard." :
            expectGoap && !string.IsNullOrEmpty(observePlayer) && GoapClientView.Inspect != null ? "Observer (no admin) received GOAP floating-label details." :
            autoBots != null && HeadlessBotLauncher.Started < ExpectedBots ? $"Only {HeadlessBotLauncher.Started} of {ExpectedBots} bots started." :
            ClientPermissions.Has("ui.perf.server") && ServerPerfPanel.SamplesReceived == 0 ? "Admin client received no server performance samples." :
            !ClientPermissions.Has("ui.perf.server") && ServerPerfPanel.Status.ContainsKey("processes") ? "Client without ui.perf.server received process details." : "";

        Finish(result.Length == 0, result, input);
    }

    /// <summary>
    /// One handler is attached per distinct NetworkClient instance; a new client object gets its
    /// own subscription, and the handler only enqueues packets for the update methods to consume.
    /// </summary>
    void ObservePackets()
    {
        var client = GameClient.NetworkClient;
        if (client == null || client == observedClient) return;
        observedClient = client;
        client.NetworkPacketReceived += (_, e) => ObserveAutomationPacket(e.Packet);
    }

    void UpdateObserver(InputClient input)
    {
        // A negative observerStageAt marks a stage not yet started, so elapsed always counts from
        // the start of the current stage.
        if (observerStageAt < 0) observerStageAt = Time.realtimeSinceStartup;
        var elapsed = Time.realtimeSinceStartup - observerStageAt;
        var complete = false;
        switch (observerStage)
        {
            case ObserverStage.SendCommand:
                // Packets queued earlier are discarded before the command is sent, so only replies
                // to it are examined.
                while (observedPackets.TryDequeue(out _)) { }
                SendAutomationChat(playerName + ": /time +1");
                complete = true;
                break;
            case ObserverStage.AwaitRejection:
                // Packets are consumed until a relevant chat reply appears; other packet types and
                // unrelated chat lines are dropped.
                while (!complete && observedPackets.TryDequeue(out var response))
                {
                    if (response.PacketType != (byte)PacketType.ChatMessage) continue;
                    var text = UnitySerializer.ToSString(response.PacketData);
                    if (!text.StartsWith(ServerReplyPrefix) && !IsUnknownCommand(text)) continue;
                    Debug.Log("[ClientAutomation] observer_reply text=" + text);
                    // Any server reply other than an unknown-command message means the command was
                    // accepted, which fails the observer.
                    if (!IsUnknownCommand(text)) { Finish(false, "Observer: admin command was not rejected: " + text, input); return; }
                    if (ClientPermissions.Has("world.geo") || ClientPermissions.Has("ui.goap")) { Finish(false, "Observer (no admin) holds privileged permissions: " + string.Join(",", ClientPermissions.All), input); return; }
                    complete = true;
                }
                // Only the two rejection stages have a timeout, 15 s per stage; the player stages
                // wait with no limit.
                if (!complete && elapsed > 15) { Finish(false, "Observer: no admin rejection from the server.", input); return; }
                break;
            case ObserverStage.SendWaterCommand:
                while (observedPackets.TryDequeue(out _)) { }
                SendAutomationChat(playerName + ": /water");
                complete = true;
                break;
            case ObserverStage.AwaitWaterRejection:
                while (!complete && observedPackets.TryDequeue(out var response))
                {
                    if (response.PacketType != (byte)PacketType.ChatMessage) continue;
                    var text = UnitySerializer.ToSString(response.PacketData);
                    if (!text.StartsWith(ServerReplyPrefix) && !IsUnknownCommand(text)) continue;
                    Debug.Log("[ClientAutomation] observer_water_reply text=" + text);
                    if (!IsUnknownCommand(text)) { Finish(false, "Observer: /water was not rejected: " + text, input); return; }
                    if (ClientPermissions.Has("world.water.inspect")) { Finish(false, "Observer (no admin) holds world.water.inspect.", input); return; }
                    complete = true;
                }
                if (!complete && elapsed > 15) { Finish(false, "Observer: no /water rejection from the server.", input); return; }
                break;
            case ObserverStage.AwaitRemotePlayer:
                foreach (var p in NetEntityUpdateHandler.RemotePlayers())
                    if (p.Name == observePlayer) { Debug.Log(Tag + $"observer_remote_player name={p.Name};distance={Vector3.Distance(p.Position, input.Character.Motor.TransientPosition):F1}"); complete = true; }
                break;
            case ObserverStage.AwaitDeparture:
                // A distance of float.MaxValue reduces the check to whether the player is tracked
                // at all.
                complete = !RemotePlayerVisible(observePlayer, float.MaxValue, input); break;
            case ObserverStage.AwaitVisit:
                // A visit counts once the observed player is closer than 6 units.
                complete = RemotePlayerVisible(observePlayer, 6, input); break;
            case ObserverStage.AwaitRemoval:
                complete = !RemotePlayerVisible(observePlayer, float.MaxValue, input); break;
            case ObserverStage.Done:
                // The final stage hands every frame to FinishWithChecks, which may still wait
                // before giving a verdict.
                FinishWithChecks(input);
                return;
        }
        if (!complete) return;
        interactionResults.Add($"Observer{observerStage}:ok:{elapsed:F2}s");
        Debug.Log(Tag + $"observer_ok stage={observerStage};seconds={elapsed:F2}");
        // Incrementing the enum moves to the next declared stage, so the order of ObserverStage
        // members is the order of the test.
        observerStage++;
        observerStageAt = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Names must match exactly, including case, and the distance must be strictly below
    /// maxDistance.
    /// </summary>
    static bool RemotePlayerVisible(string name, float maxDistance, InputClient input)
    {
        foreach (var p in NetEntityUpdateHandler.RemotePlayers())
            if (p.Name == name && Vector3.Distance(p.Position, input.Character.Motor.TransientPosition) < maxDistance) return true;
        return false;
    }

    void UpdateInteractions(InputClient input)
    {
        ItemAssetMetadataResult error = null;
        // The metadata timeout is checked only while the BuildableAssets step is active; other
        // steps leave error null.
        if (step == Step.BuildableAssets) error = automationBuildables.CheckTimeout(DateTime.UtcNow);
        if (error != null)
        {
            Finish(false, "Buildable metadata: " + error.Reason, input);
            return;
        }
        // A negative stepStartedAt means the current step has not started; it starts only after
        // stepRetryNotBefore, and is retried on a later frame when StartStep returns false.
        if (stepStartedAt < 0)
        {
            if (Time.realtimeSinceStartup < stepRetryNotBefore) return;
            // The two booked steps keep queued packets, so responses that arrived earlier can
            // still complete them.
            if (step != Step.HarvestBooked && step != Step.FruitBooked)
                while (observedPackets.TryDequeue(out _)) { } // Ignore old responses during the next check.
            if (!StartStep(input)) return;
            stepStartedAt = Time.realtimeSinceStartup;
        }
        // BuildVisible completes when the spawned object has a MeshCollider named "Collision"
        // among its children, without waiting for a packet.
        var done = step == Step.BuildVisible && UnityQueuedObjectSpawner.Objects.TryGetValue(builtEntityId, out var built) && built != null && Array.Exists(built.GetComponentsInChildren<Collider>(), c => c is MeshCollider && c.name == "Collision");
        if (!done) done = IsAdminStepComplete(input);
        // Packets are consumed only until one completes the step; later packets stay queued for
        // the next step.
        while (!done && observedPackets.TryDequeue(out var packet))
            done = IsExpectedResponse(packet);
        // The checks above may have finished the run or reset the step, so nothing more happens in
        // this frame.
        if (finished) return;
        if (stepStartedAt < 0) return;

        if (done)
        {
            interactionResults.Add($"{step}:ok:{(Time.realtimeSinceStartup - stepStartedAt):F2}s");
            Debug.Log(Tag + $"interaction_ok step={step};seconds={(Time.realtimeSinceStartup - stepStartedAt):F2}");
            // Advancing the enum selects the next step, and the reset start time makes the next
            // call start it.
            step++;
            stepStartedAt = -1;
            return;
        }

        // Timeouts are 90 s for BuildableAssets and GoapView, BusinessCentralStepTimeout for steps
        // IsBusinessCentralStep selects, and 15 s for all others.
        var timeout = step == Step.BuildableAssets ? 90 : step == Step.GoapView ? 90 : IsBusinessCentralStep(step) ? BusinessCentralStepTimeout : 15f;
        if (Time.realtimeSinceStartup - stepStartedAt > timeout)
        {
            interactionResults.Add($"{step}:timeout");
            // A GoapView timeout reports settlement, building, dashboard and NPC counts instead of
            // the generic message.
            Finish(false, step == Step.GoapView ? $"Interaction GoapView: settlements={GoapClientView.Settlements.Count} buildings={GoapClientView.BuildingCount} dashboard={GoapClientView.Dashboard != null} npcs={NetEntityUpdateHandler.NpcCount} after {timeout}s." : $"Interaction {step}: no server response within {timeout}s.{TimeoutDetail(input)}", input);
        }
    }
}
