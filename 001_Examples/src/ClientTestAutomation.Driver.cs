/*
 * Drives an automated client session from command-line options. Awake reads the settings and hooks
 * the log and NPC-sample handlers. Update then moves the run one stage per frame: connect, log in,
 * enter play, and finally exactly one scenario, chosen by priority. LateUpdate records frame times
 * plus probe and motion counts once play has begun. The static override members let input code
 * substitute the bot's or the test's movement and look while a scenario is running. WriteNpcTrace
 * saves the buffered samples of the traced NPC beside the report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using forever.Networking.Types;
using forever.RuntimeSupport;
using UnityEngine;

public sealed partial class ClientTestAutomation : MonoBehaviour
{
    /// <summary>
    /// Cap on buffered trace samples; later samples are dropped and the trace is marked truncated.
    /// </summary>
    const int MaxNpcTraceSamples = 20000;
    bool liveStateRun, connectRequested;
    string tracedNpcId;

    /// <summary>
    /// Arg returns the value of a command-line option. ArgFloat turns a missing or unparsable value
    /// into 0, which the time checks below treat as no limit.
    /// </summary>
    static string Arg(string name) => RuntimePaths.Option(Environment.GetCommandLineArgs(), name);
    static float ArgFloat(string name) =>
        float.TryParse(Arg(name), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 0f;

    // Automation is driven by the command line only; without -autoClientTest the object stays off.
    void Awake()
    {
        // Only an exact "-autoClientTest" argument enables the object.
        if (!Environment.GetCommandLineArgs().Contains("-autoClientTest")) { gameObject.SetActive(false); return; }
        instance = this;
        // Keeps the object alive across scene loads, so counters and state span the whole run.
        DontDestroyOnLoad(gameObject);
        playerName = Arg("-autoPlayerName") ?? "tester";
        password = Arg("-autoPassword") ?? "";
        reportPath = Arg("-autoReport");
        moveSeconds = ArgFloat("-autoMoveSeconds");
        quitSeconds = ArgFloat("-autoQuitSeconds");
        // The NPC count is read as a float and truncated, so "3.9" expects 3.
        expectedNpcs = (int)ArgFloat("-autoExpectNpcs");
        expectGoap = Arg("-autoExpectGoap") == "true";
        expectVersionMismatch = Arg("-autoExpectVersionMismatch") == "true";
        interactionsEnabled = Arg("-autoInteractions") == "true";
        liveStateRun = Arg("-autoLiveState") == "true";
        teleportToPlayer = Arg("-autoTeleportToPlayer");
        observePlayer = Arg("-autoObservePlayer");
        tracedNpc = Arg("-autoTraceNpc");
        autoBots = Arg("-autoBots");
        string script = Arg("-autoCommands");
        // Blank and whitespace-only lines of the command script are dropped.
        if (script != null) autoCommands = File.ReadAllLines(script).Where(line => line.Trim().Length > 0).ToArray();
        // Hooked before the profile is parsed, so an invalid -botProfile counts as an error.
        Application.logMessageReceivedThreaded += OnLogMessage;
        botProfile = ClientBotDriver.ProfileFromArguments();
        botPlaySeconds = ArgFloat("-botPlaySeconds");
        botStopFile = Arg("-botStopFile");
        NetEntityUpdateHandler.DiagnosticSample += OnNpcSample;
        Debug.Log(Tag + "started player=" + playerName + ";bot=" + (botProfile ?? "-"));
    }

    void OnDestroy()
    {
        // Only the instance currently registered detaches the static handlers and clears the
        // reference.
        if (instance != this) return;
        instance = null;
        Application.logMessageReceivedThreaded -= OnLogMessage;
        NetEntityUpdateHandler.DiagnosticSample -= OnNpcSample;
    }

    void OnLogMessage(string condition, string stackTrace, LogType type)
    {
        // The handler is registered through the threaded log event, so counts are updated under a
        // lock. Errors, exceptions and asserts all count as errors, and only the first message is
        // kept.
        lock (logLock)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
            {
                errors++;
                if (firstError == null) firstError = condition;
            }
            else if (type == LogType.Warning) warnings++;
        }
    }

    void OnNpcSample(NetEntityData data, double receivedAt)
    {
        // Matches the traced NPC by entity id or by display name, and remembers the id so that the
        // trace can name it.
        if (tracedNpc == null || data.worldEntityId != tracedNpc && data.displayName != tracedNpc) return;
        tracedNpcId = data.worldEntityId;
        lock (npcPoseSamples)
        {
            if (npcPoseSamples.Count >= MaxNpcTraceSamples) { npcTraceTruncated = true; return; }
            npcPoseSamples.Add(new NpcPoseSample { kind = "sample", id = data.worldEntityId, localMonotonicSeconds = receivedAt,
                sourceSeconds = data.sampleTime, x = data.positionX, y = data.positionY, z = data.positionZ });
        }
    }

    void Update()
    {
        if (finished) return;
        float now = Time.realtimeSinceStartup;
        // The quit limit counts from application start. An unfinished bot run without a play
        // budget is judged on whether its workload was seen; any other run fails on timeout.
        if (quitSeconds > 0f && now > quitSeconds)
        {
            if (botProfile != null && bot != null && !bot.QaFinished && botPlaySeconds <= 0f) { botCompletion = "quit_time"; Finish(BotWorkloadObserved(), "Bot workload not observed within " + quitSeconds + "s."); }
            else Finish(false, "Automation did not finish within " + quitSeconds.ToString("0", CultureInfo.InvariantCulture) + "s.");
            return;
        }
        // These observers run every frame before the state-specific steps below.
        ObservePackets();
        DrainAutomationReplies();
        UpdateLiveReconnect();
        UpdateSessionProbe();
        ObserveSpawnRotation();
        ForeverGameState state = UnitySceneManager.GameState;
        // A version-mismatch run passes only if the server rejects the client, and fails as soon
        // as play is reached.
        if (expectVersionMismatch)
        {
            if (ClientUpdateCheck.ServerRejected) Finish(true, "");
            else if (state == ForeverGameState.Play) Finish(false, "Server accepted a mismatched client version.");
            return;
        }
        if (state == ForeverGameState.AskForServerIP && !GameClient.IsConnected && !connectRequested && sessionLeaveTeardowns < 0)
        {
            // The flag is set before trying, so the run makes only one connection attempt.
            connectRequested = true;
            if (!ServerProfiles.TryConnect(ServerProfiles.Active, false)) Finish(false, "Server " + ServerProfiles.Active.Host + " is not reachable.");
            return;
        }
        if (state == ForeverGameState.Login && !loginSubmitted)
        {
            ForeverLogin login = FindObjectOfType<ForeverLogin>();
            // loginSubmitted stays false when no login object exists or the login call declines,
            // so the attempt repeats on the next frame.
            loginSubmitted = login != null && login.AutomationLogin(playerName, password);
            return;
        }
        // Once the session is verified, nothing further runs here.
        if (state != ForeverGameState.Play || sessionVerifiedAt >= 0f) return;
        InputClient input = FindObjectOfType<InputClient>();
        if (input == null || input.Character == null) return;
        // The first frame with a character marks play entry; LateUpdate records nothing until
        // then.
        if (playEnteredAt < 0f)
        {
            playEnteredAt = now;
            Debug.Log(Tag + "play_entered seconds=" + now.ToString("0.00", CultureInfo.InvariantCulture));
        }
        // The NPC update rate is frozen while disconnected, so a dropped connection does not count
        // as stalled updates.
        if (GameClient.IsConnected) npcRate.Observe(now, Volatile.Read(ref npcUpdates), NetEntityUpdateHandler.NpcCount > 0);
        else npcRate.Freeze();
        // The order sets priority: only the first scenario that applies runs in a given frame.
        if (botProfile != null) { UpdateBot(input, now); return; }
        if (moveSeconds > 0f && !moveFinished) { UpdateMovement(input); return; }
        if (landingDeadline >= 0f) { EvaluateMovement(input); return; }
        if (!string.IsNullOrEmpty(observePlayer)) { UpdateObserver(input); return; }
        if (liveStateRun && !liveInteractionsDone) { UpdateLiveInteractions(input); return; }
        if (interactionsEnabled && step < Step.Done) { UpdateInteractions(input); return; }
        if (autoCommands != null) { UpdateCommands(input); return; }
        // The final checks judge the spawn observation, so they wait until its window has passed.
        if (spawnSeenAt < 0f || now - spawnSeenAt < SpawnObservationSeconds) return;
        FinishWithChecks(input);
    }

    void UpdateBot(InputClient input, float now)
    {
        if (bot == null)
        {
            // The bot component is created on the first play frame and keeps the profile and
            // player name for all later ticks.
            bot = gameObject.AddComponent<ClientBotDriver>();
            bot.Profile = botProfile;
            bot.PlayerName = playerName;
        }
        botHadPlay = true;
        botPlayedSeconds = now - playEnteredAt;
        bot.Tick(input);
        if (finished) return;
        // Completion is checked in this order: the bot's own QA verdict, the stop file, the play
        // budget, and then observed workload.
        if (bot.QaFinished) { botPassed = bot.QaPassed; botReason = bot.QaResult; botCompletion = "qa"; }
        else if (botStopFile != null && File.Exists(botStopFile)) { botPassed = true; botReason = ""; botCompletion = "stop_file"; }
        else if (botPlaySeconds > 0f && botPlayedSeconds >= botPlaySeconds)
        { botPassed = BotWorkloadObserved(); botReason = "Bot workload " + botProfile + " not observed."; botCompletion = "play_time"; }
        else
        {
            // Without a play budget the run ends a few seconds after the profile's work is seen.
            if (botPlaySeconds <= 0f && botFinishAt < 0f && !botProfile.StartsWith("qa", StringComparison.Ordinal) && BotWorkloadObserved()) botFinishAt = now + 5f;
            // Example: workload first seen at 40 s gives botFinishAt 45 s, so the run passes at 45
            // s; qa profiles never take this path.
            if (botFinishAt < 0f || now < botFinishAt) return;
            botPassed = true; botReason = ""; botCompletion = "workload";
        }
        Finish(botPassed, botReason, input);
    }

    void LateUpdate()
    {
        if (finished || playEnteredAt < 0f) return;
        // The unscaled frame time is converted to milliseconds, so 0.0167 s gives 16.7 ms; once
        // MaxPlayFrames entries are stored, later frames are not kept for percentiles.
        float ms = Time.unscaledDeltaTime * 1000f;
        if (playFrameMs.Count < MaxPlayFrames) playFrameMs.Add(ms);
        RecordFrameCapture();
        // The probe's input is preferred, falling back to a search of the scene.
        InputClient input = probeInput != null ? probeInput : FindObjectOfType<InputClient>();
        if (input == null || input.Character == null) return;
        Vector3 position = input.Character.Motor.TransientPosition;
        if (recordingFrames)
        {
            probeFrameMs.Add(ms);
            probeFrameTotalMs += ms;
            if (Input.GetAxisRaw("Mouse X") != 0f || Input.GetAxisRaw("Mouse Y") != 0f) probeLookFrames++;
            if (Input.GetMouseButtonDown(0)) probeLeftDown++;
            if (Input.GetMouseButtonDown(1)) probeRightDown++;
            if (Input.GetMouseButtonDown(2)) probeMiddleDown++;
            if (Input.GetMouseButton(0)) probeLeftHeld++;
            if (Input.GetMouseButton(1)) probeRightHeld++;
            if (Input.GetMouseButton(2)) probeMiddleHeld++;
            if (Cursor.lockState == CursorLockMode.Locked) probeLockedFrames++;
            // The distance since the previous frame is both summed and used to count moving
            // frames, which need more than 1 mm.
            float step = Vector3.Distance(probePosition, position);
            if (step > 0.001f) probeMovingFrames++;
            probeDistance += step;
            probePosition = position;
        }
        if (recordingMotion)
        {
            var character = input.Character;
            motionFrames.TryGetValue(character.Posture, out int frames);
            motionFrames[character.Posture] = frames + 1;
            if (character.Rolling) motionRollFrames++;
            if (!character.Motor.GroundingStatus.IsStableOnGround && !character.Swimming) motionAirFrames++;
            // The path is summed frame by frame, so winding motion counts in full and not just as
            // the straight-line displacement.
            motionDistance += Vector3.Distance(motionStart, position);
            motionStart = position;
        }
    }

    /// <summary>
    /// Returns null once the run is finished, so the bot's overrides stop at the end.
    /// </summary>
    static ClientBotDriver ActiveBot => instance != null && instance.bot != null && !instance.finished ? instance.bot : null;
    // The movement test walks straight ahead for its window.
    static bool Walking => instance != null && instance.moveSeconds > 0f && instance.moveStart != null && !instance.moveFinished;

    // The live-state proof walks while it seeks ground or a harvest target.
    static bool LiveSeeking => instance != null && instance.liveSeeking && !instance.finished;

    /// <summary>
    /// Priority is bot, then walk test, then live seeking, then the player's own input; walk and
    /// seek clear sideways movement.
    /// </summary>
    public static float OverrideForward(float forward) => ActiveBot != null ? ActiveBot.Forward : Walking ? 1f : LiveSeeking ? instance.liveSeekForward : forward;
    public static float OverrideRight(float right) => ActiveBot != null ? ActiveBot.Right : Walking || LiveSeeking ? 0f : right;
    public static Quaternion OverrideCameraRotation(Quaternion rotation) => ActiveBot?.LookRotation ?? (LiveSeeking ? instance.liveSeekRotation : rotation);
    /// <summary>
    /// Ascent is requested while real time is before moderationAscentUntil.
    /// </summary>
    public static bool FlightAscentRequested => instance != null && Time.realtimeSinceStartup < instance.moderationAscentUntil;

    /// <summary>
    /// The flag is cleared when read, so a single request produces one jump.
    /// </summary>
    public static bool ConsumeJump()
    {
        bool requested = jumpRequested;
        jumpRequested = false;
        return requested;
    }

    float FramePercentile(float percentile) => FramePercentile(playFrameMs, percentile);

    // Nearest rank over a sorted copy; 0 when nothing was recorded.
    static float FramePercentile(List<float> frames, float percentile)
    {
        if (frames.Count == 0) return 0f;
        var sorted = frames.ToArray();
        Array.Sort(sorted);
        // Example: with 200 frames and 0.5, ceil(100)-1 gives index 99.
        int index = Mathf.Clamp((int)Math.Ceiling(percentile * sorted.Length) - 1, 0, sorted.Length - 1);
        return sorted[index];
    }

    int ExpectedBots =>
        autoBots != null && int.TryParse(autoBots.Split(' ')[0], NumberStyles.None, CultureInfo.InvariantCulture, out int count) ? count : 0;

    static bool IsBusinessCentralStep(Step value) => value == Step.HarvestBooked || value == Step.FruitBooked;

    // Sites left by this player's earlier sessions; FindPlayerSites hands in the owner name.
    bool IsStaleSiteWorksite(string owner) => string.Equals(owner, playerName, StringComparison.OrdinalIgnoreCase);

    // The trace is written beside the report; without a traced NPC or report there is nothing to write.
    bool WriteNpcTrace(out string error)
    {
        error = "";
        // True means nothing failed, including the case where no trace was asked for.
        if (tracedNpc == null || string.IsNullOrEmpty(reportPath)) return true;
        // Example: a report at "run/report.json" gives "run/report.npc-trace.json" as a full path.
        string path = Path.ChangeExtension(Path.GetFullPath(reportPath), ".npc-trace.json");
        try
        {
            NpcPoseSample[] samples;
            // The samples are copied under the lock because OnNpcSample keeps adding to the list.
            lock (npcPoseSamples) samples = npcPoseSamples.ToArray();
            // A traced NPC that never produced a sample counts as a failure.
            if (samples.Length == 0) { error = "NPC trace: no samples for '" + tracedNpc + "'."; return false; }
            File.WriteAllText(path, JsonUtility.ToJson(new NpcPoseTrace
            {
                npc = tracedNpcId ?? tracedNpc,
                recordedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                recordedLocalMonotonicSeconds = Time.realtimeSinceStartup,
                truncated = npcTraceTruncated,
                samples = samples,
            }, true));
            // Success is confirmed by checking that the file exists after the write.
            return File.Exists(path);
        }
        catch (Exception exception)
        {
            // Any exception while writing becomes an error message instead of propagating.
            error = "NPC trace not written: " + exception.Message;
            return false;
        }
    }
}
