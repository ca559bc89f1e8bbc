/*
 * Drives a scripted client test run. It turns automation directives and slash commands into chat
 * or blueprint requests, then matches the server's chat replies back to the command that is
 * waiting for them. ObserveAutomationPacket and ObserveAutomationChat classify incoming packets
 * and queue reply records under commandReplyGate, sharing counters with the frame loop through
 * Interlocked. DrainAutomationReplies later marks rejections and records the first confirmation
 * failure. UpdateCommandConfirmation acts on that failure, on the pending command's reply and
 * optional teleport check, or on an @expect-pos target, and ends the run through Finish on failure
 * or timeout. Live-state stages advance one index at a time through LiveStageNames, and OnDisable
 * undoes the targeting overlay override and any frame capture.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using forever.Goap.Protocol;
using forever.LiveState;
using forever.Networking;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Networking.Equipment;
using forever.RuntimeSupport;
using forever.Terrain;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Starts a dedicated test server and logs in through the normal game UI.
/// The GameObject is disabled unless the client command line contains
/// -autoClientTest.
/// </summary>
public sealed partial class ClientTestAutomation : MonoBehaviour
{
#pragma warning disable CS0414
    const string Tag = "[ClientAutomation] ";
    /// <summary>
    /// Seconds ObserveInitialAuthoritativeState keeps answering Waiting after its first call that
    /// sees no authoritative state; after that it answers TimedOut.
    /// </summary>
    const float InitialAuthoritativeStateWaitSeconds = 15f;
    /// <summary>
    /// Seconds a slash command has, counted from BeginCommandConfirmation, to get a correlated
    /// system reply. A verified teleport gets a fresh CommandPositionTimeout deadline once its
    /// reply is accepted.
    /// </summary>
    const float CommandReplyTimeout = 40f;
    const float CommandPositionTimeout = 15f;
    /// <summary>
    /// World-unit distance allowed between the command's target, the client's last received
    /// teleport target and the authoritative position when a teleport is verified.
    /// </summary>
    const float TeleportPositionTolerance = 3f;
    /// <summary>
    /// Keys that pass IsAutomationKey but still count as success in IsAutomationRejection. Any
    /// other lowercase key counts as a rejection unless it ends in _committed, _status or _info.
    /// Matching is ordinal, so case matters.
    /// </summary>
    static readonly HashSet<string> AffirmativeAutomationReplyKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "visible_state",
        "perspective_state",
        "time_changed",
        "time_scales_reset",
        "hurtworld_traced",
        "hurtworld_traced_all",
        "hurtworld_manual_only",
        "teleported",
        "chat_command",
        "fruit_given",
        "pair_cute_started",
        "status_question",
        "merchant",
        "game_rules",
        "moved_steps",
        "moved",
        "fallen",
        "ok",
    };
    static ClientTestAutomation instance;
    string playerName;
    float moveSeconds;
    int expectedNpcs;
    /// <summary>
    /// Incremented with Interlocked by the packet observer for each NPCUpdate, including those
    /// replayed out of state-sync batches.
    /// </summary>
    int npcUpdates;
    float quitSeconds;
    string reportPath;
    bool loginSubmitted;
    Vector3? moveStart;
    float movedDistance;
    bool moveFinished;
    const float LandingSeconds = 3f;
    float lastProbeAt;
    bool finished;
    string moderationProbe;
    float moderationProbeStarted;
    float moderationAscentUntil;
    Vector3 moderationAscentStart;
    int moderationAscentTick;
    Vector3? moderationReturnPosition;
    int errors;
    int warnings;
    string firstError;
    const float FastForwardHours = 3f;
    const float FallGuardDepth = 25f;
    double timeBefore;
    int teleportsBefore;
    Vector3 teleportGoal;
    Vector3 adminStart;
    const string ServerReplyPrefix = "[Server] ";
    string teleportToPlayer;
    string observePlayer;
    ObserverStage observerStage;
    const float RemotePlayerReach = 6f;
    const float VisitSeconds = 2f;
    ChunkKey harvestCell;
    VegetationLayer harvestLayer;
    int harvestIndex;
    string harvestSpecies;
    const double HarvestSearchRadius = 9d;
    const string HarvestPrefix = "[Ernte] ";
    const float StepTimeout = 15f;
    const float GoapViewTimeout = 90f;
    const float BusinessCentralStepTimeout = 35f;
    bool expectGoap;
    bool expectVersionMismatch;
    string goapNpc;
    string goapNpcId;
    float inspectRequestedAt;
    int inspectResidents;
    int inspectBuildings;
    const string BuildReplyPrefix = "[Bauen] ";
    const string BuildRejectPrefix = "[Bauen] Abgelehnt: ";
    const int MaxPlaceAttempts = 6;
    int placeAttempts;
    bool cleaningSites;
    const float StaleSiteRadius = 15f;
    Guid playerSiteId;
    string playerSiteWorksite;
    bool deliverSent;
    const float NpcWaitSeconds = 60f;
    bool interactionsEnabled;
    Step step;
    float stepRetryNotBefore;
    int adminRateRetries;
    int buildRetries;
    VegetationInstance? fruitTarget;
    string chatToken;
    string npcTalkReply;
    /// <summary>
    /// Id that SendAutomationChat gave the latest chat. Any later system reply that is not a
    /// placement reply is tagged with it.
    /// </summary>
    int lastAutomationCommandId;
    /// <summary>
    /// Shared counter for chat and blueprint commands. It is pre-incremented, so the first id is 1
    /// and 0 on a reply means uncorrelated.
    /// </summary>
    int nextAutomationCommandId;
    int pendingAutomationPlacementId;
    /// <summary>
    /// Holds "PlaceBlueprint &lt;worksite&gt;" while a placement waits for its site_placed or
    /// rejection reply. ObserveAutomationChat clears it on the first such reply, so one placement
    /// matches at most one reply.
    /// </summary>
    string pendingAutomationPlacement;
    /// <summary>
    /// Slash command under confirmation. Its Id stays 0 until SendAutomationChat stamps it, so
    /// BeginCommandConfirmation has to run before the chat is sent.
    /// </summary>
    PendingAutomationCommand pendingAutomationCommand;
    string expectedCommandRejection;
    /// <summary>
    /// Set while replies are drained. A non-null value makes the next UpdateCommandConfirmation end
    /// the run as a failure.
    /// </summary>
    string commandConfirmationFailure;
    Vector3? expectedPosition;
    float expectedPositionTolerance;
    float expectedPositionDeadline;
    int expectedPositionTick;
    int expectedPositionTeleports;
    const int MaxTalkAttempts = 3;
    int talkAttempts;
    /// <summary>
    /// True after a slash chat is sent, so the next system reply counts as correlated even if no
    /// pending command exists; that reply clears it.
    /// </summary>
    bool awaitingAutomationChatReply;
    bool talkRetryRequested;
    bool talkTeleportPending;
    float talkSentAt;
    const float TalkResendSeconds = 5f;
    const float VisitedNpcReach = 30f;
    /// <summary>
    /// Uses initialAuthoritativeStateWaitStarted as a start time, and a negative value means no
    /// wait has begun. It must be set negative again before a new wait. Once a state has arrived,
    /// the start time is neither read nor changed.
    /// </summary>
    InitialAuthorityState ObserveInitialAuthoritativeState(int statesReceived, float now)
    {
        if (statesReceived > 0)
        {
            return InitialAuthorityState.Received;
        }
        if (initialAuthoritativeStateWaitStarted < 0f)
        {
            initialAuthoritativeStateWaitStarted = now;
        }
        // Example: the first call with no states at now=100 starts the wait. A call at 114.9
        // returns Waiting, and a call at 115 returns TimedOut, because the comparison is strict.
        return now - initialAuthoritativeStateWaitStarted < InitialAuthoritativeStateWaitSeconds
            ? InitialAuthorityState.Waiting
            : InitialAuthorityState.TimedOut;
    }
    string buildAsset;
    Vector3 buildPoint;
    Guid builtEntityId;
    Vector3? equipmentChestPoint;
    Guid equipmentChestId;
    Quaternion designerExpectedRotation;
    Vector3 designerExpectedScale;
    Vector3? craftedPoint;
    Guid craftedId;
    const float CraftFixtureTimeout = 90f;
    const float CraftFixtureReach = 12f;
    Guid craftFixtureSite;
    int craftFixturePlacementId;
    bool craftFixturePlaced;
    const int MaxUnharvestableSpecies = 8;
    static bool jumpRequested;
    string tracedNpc;
    bool npcTraceTruncated;
    Guid craftJobBeforeStart;
    NetworkClient observedClient;
    int chunksReceived, chunkUnloads;
    const float SpawnObservationSeconds = 6f;
    const float MaxSpawnRotationStep = 45f;
    const float MaxSpawnUpDeviation = 30f;
    Quaternion? lastRenderedRotation;
    float maxSpawnRotationStep, maxSpawnUpDeviation;
    Vector3? mapMovementStart;
    Vector3 mapAuthorityStart, mapCenterStart;
    int mapAuthorityTick;
    float mapProbeStarted;
    int globeDrawBaseline;
    float globeDrawStarted;
    string botProfile;
    float botPlaySeconds;
    string botStopFile;
    bool botPassed;
    string botReason;
    bool botHadPlay;
    float botPlayedSeconds;
    string[] autoCommands;
    int commandsSent;
    float nextCommandAt;
    float? graphicsGrassBefore, graphicsObjectBefore;
    float sessionLeaveAt;
    float sessionProbeTimeout;
    const float SessionLeaveTimeout = 20f;
    const float SessionAwaitDisconnectTimeout = 90f;
    const float SessionEvidenceSeconds = 2f;
    const float CommandIntervalSeconds = 2f;
    ClientBotDriver bot;
    string autoBots;
    bool botsRequested;
    int botsRequestedCount;
    float nextBotsRequestAt;
    bool recordingFrames;
    bool recordingMotion;
    bool targetingOverrideActive;
    bool targetingWasEnabled;
    TargetingOverlay targetingOverrideOverlay;
    int probeLookFrames, probeLeftDown, probeRightDown, probeMiddleDown;
    int probeLeftHeld, probeRightHeld, probeMiddleHeld;
    int probeLockedFrames, probeFirstFrame, probeMovingFrames;
    float probeDistance;
    double probeFrameTotalMs;
    Vector3 probePosition;
    InputClient probeInput;
    double globeLatitudeStart, globeLongitudeStart;
    int globeTextureBaseline;
    const int MaxPlayFrames = 200000;
    int motionRollFrames, motionAirFrames;
    Vector3 motionStart;
    float motionDistance;
    /// <summary>
    /// Allows only one capture at a time. Without -autoFrameDirectory on the command line it
    /// returns without capturing anything. The capture starts counting from probeFirstFrame, so
    /// that field must already be set.
    /// </summary>
    void BeginFrameCapture()
    {
        if (frameCapture != null)
        {
            throw new InvalidOperationException("A frame capture is already active.");
        }
        string[] cli = Environment.GetCommandLineArgs();
        string directory = RuntimePaths.Option(cli, "-autoFrameDirectory");
        if (directory == null)
        {
            return;
        }
        // Binary profiling is switched on only when the option value is exactly "true", and it is
        // refused outside a Development player.
        bool profile = RuntimePaths.Option(cli, "-autoFrameProfile") == "true";
        if (profile && !Debug.isDebugBuild)
        {
            throw new InvalidOperationException("Binary frame captures require a Development player.");
        }
        frameCapture = new FrameCapture(directory, probeFirstFrame, profile);
    }

    void RecordFrameCapture()
    {
        frameCapture?.Record();
    }

    /// <summary>
    /// Clears the field before writing. If Write throws, no capture stays active, and the finally
    /// block still disposes it.
    /// </summary>
    void EndFrameCapture(string label)
    {
        FrameCapture capture = frameCapture;
        frameCapture = null;
        if (capture == null)
        {
            return;
        }
        try
        {
            capture.Write(label);
        }
        finally
        {
            capture.Dispose();
        }
    }
    /// <summary>
    /// Restores the overlay override before teardown. If the remembered overlay has been destroyed,
    /// the override state is dropped without a warning. Any other failed restore only logs a
    /// warning. An active frame capture is disposed without being written.
    /// </summary>
    void OnDisable()
    {
        // Read before the restore, because a successful restore clears both fields.
        bool active = targetingOverrideActive;
        TargetingOverlay overlay = targetingOverrideOverlay;
        bool restored = RestoreTargetingOverride();
        if (active && overlay == null)
        {
            targetingOverrideActive = false;
            targetingOverrideOverlay = null;
        }
        else if (active && !restored)
        {
            Debug.LogWarning(Tag + "targeting_probe restore failed during automation teardown");
        }
        frameCapture?.Dispose();
        frameCapture = null;
    }
    /// <summary>
    /// The first call remembers the current overlay and its original enabled state. Later calls
    /// keep changing that same remembered overlay even if TargetingOverlay.Instance has changed. It
    /// returns false when there is no overlay or the remembered one is destroyed, and otherwise
    /// reports whether the new enabled state took effect.
    /// </summary>
    bool SetTargetingOverride(bool enabled)
    {
        TargetingOverlay overlay = TargetingOverlay.Instance;
        if (overlay == null)
        {
            return false;
        }
        if (!targetingOverrideActive)
        {
            targetingOverrideOverlay = overlay;
            targetingWasEnabled = overlay.enabled;
            targetingOverrideActive = true;
        }
        else if (targetingOverrideOverlay == null)
        {
            return false;
        }
        overlay = targetingOverrideOverlay;
        overlay.enabled = enabled;
        return overlay.enabled == enabled;
    }
    /// <summary>
    /// Returns true when no override is active. On failure it keeps the override active, so a later
    /// call can retry with the saved original state.
    /// </summary>
    bool RestoreTargetingOverride()
    {
        if (!targetingOverrideActive)
        {
            return true;
        }
        TargetingOverlay overlay = targetingOverrideOverlay;
        if (overlay == null)
        {
            return false;
        }
        overlay.enabled = targetingWasEnabled;
        if (overlay.enabled != targetingWasEnabled)
        {
            return false;
        }
        targetingOverrideActive = false;
        targetingOverrideOverlay = null;
        return true;
    }
    FrameCapture frameCapture;
    /// <summary>
    /// Turns one chat packet into a reply record. The record is tied either to the pending
    /// blueprint placement or to the latest sent chat; a reply that is not a system reply gets id 0
    /// and an empty command and key.
    /// </summary>
    void ObserveAutomationChat(NetworkPacket packet)
    {
        string text = UnitySerializer.Deserialize<string>(packet.PacketData);
        string body = AutomationReplyBody(text);
        string key = AutomationReplyKey(body);
        bool system = IsAutomationSystemReply(text);
        lock (commandReplyGate)
        {
            // A non-slash body equal to the last chat sent is the echo of the automation player's
            // own chat, not a server answer.
            if (body == lastAutomationChat && !lastAutomationChat.StartsWith("/", StringComparison.Ordinal))
            {
                system = false;
            }
            // A system site_placed reply, or a rejection while a placement is pending, belongs to
            // the placement id rather than the chat id. A site_placed reply with no pending
            // placement is still treated this way, but gets id 0 and is not correlated.
            bool exactPlacement = system && (key == "site_placed"
                || pendingAutomationPlacement != null && IsAutomationRejection(key, text));
            receivedAutomationReplies.Enqueue(new AutomationReply
            {
                CommandId = exactPlacement ? pendingAutomationPlacement != null
                    ? pendingAutomationPlacementId
                    : 0
                    : system ? lastAutomationCommandId : 0,
                Command = exactPlacement
                    ? pendingAutomationPlacement ?? ""
                    : system ? lastAutomationChat : "",
                ReplyKey = system ? key : "",
                Timestamp = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                Text = text,
                SystemReply = system,
                Correlated = exactPlacement
                    ? pendingAutomationPlacement != null
                    : system && (awaitingAutomationChatReply || (pendingAutomationCommand != null
                        && pendingAutomationCommand.Id == lastAutomationCommandId)),
            });
            if (exactPlacement)
            {
                pendingAutomationPlacement = null;
            }
            else if (system)
            {
                awaitingAutomationChatReply = false;
            }
        }
    }
    static string AutomationReplyBody(string text)
    {
        return text.StartsWith(ServerReplyPrefix, StringComparison.Ordinal)
            ? text.Substring(ServerReplyPrefix.Length)
            : text;
    }
    /// <summary>
    /// Counts as a system reply unless it is a presence or shutdown notice. Server-prefixed text
    /// counts. Unprefixed text counts only when it lacks ": ", the "name: text" form of player
    /// chat, or starts with "usage:". So "[Server] a: b" counts, while "name: hi" does not.
    /// </summary>
    static bool IsAutomationSystemReply(string text)
    {
        string body = AutomationReplyBody(text);
        // Server presence notices are broadcast to every connected player and
        // do not answer the automation player.
        return !IsPresenceNotice(body)
            && !IsShutdownNotice(body)
            && (!(!text.StartsWith(ServerReplyPrefix, StringComparison.Ordinal)
                && body.IndexOf(": ", StringComparison.Ordinal) >= 0)
            || body.StartsWith("usage:", StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Recognises the structured join and leave keys, or a legacy "&lt;name&gt; connected" body.
    /// The legacy form needs exactly one word before "connected": "a b connected" fails because its
    /// first space is not the one before "connected".
    /// </summary>
    static bool IsPresenceNotice(string body)
    {
        string key;
        Dictionary<string, string> fields;
        if (ServerReplyKeys.TryParse(body, out key, out fields))
        {
            return key == "player_joined" || key == "player_left"
                || key == "player_left_connection_lost"
                || key == "player_left_server_closed";
        }
        return body.EndsWith(" connected", StringComparison.Ordinal)
            && body.Length > " connected".Length
            && body.IndexOf(' ') == body.Length - " connected".Length;
    }
    /// <summary>
    /// Needs the server_stopping key with exactly one field, seconds, holding a nonnegative
    /// integer. NumberStyles.None rejects signs, whitespace and separators, so "-1" and " 5" both
    /// fail.
    /// </summary>
    static bool IsShutdownNotice(string body)
    {
        string key;
        Dictionary<string, string> fields;
        string seconds;
        int value;
        return ServerReplyKeys.TryParse(body, out key, out fields)
            && key == "server_stopping" && fields.Count == 1
            && fields.TryGetValue("seconds", out seconds)
            && int.TryParse(seconds, NumberStyles.None, CultureInfo.InvariantCulture, out value)
            && value >= 0;
    }
    /// <summary>
    /// The key is everything before the first space, colon, CR or LF. For example, "site_placed
    /// &lt;guid&gt;" gives "site_placed"; text with no separator is returned whole, and an empty
    /// body gives "".
    /// </summary>
    static string AutomationReplyKey(string body)
    {
        int separator = body.IndexOfAny(new[] { ' ', ':', '\r', '\n' });
        return separator < 0 ? body : body.Substring(0, separator);
    }
    /// <summary>
    /// Accepts only lowercase snake case whose first character is a letter. For example,
    /// "rate_limited" passes, while "Rate" or "9x" fail.
    /// </summary>
    static bool IsAutomationKey(string key)
    {
        if (string.IsNullOrEmpty(key) || key[0] < 'a' || key[0] > 'z')
        {
            return false;
        }
        foreach (char value in key)
        {
            if ((value < 'a' || value > 'z') && (value < '0' || value > '9') && value != '_')
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Checks run in this order: a site_placed reply without a valid GUID; a fixed list of keys; a
    /// failure word appearing as a whole underscore-separated part; German error text; and finally
    /// any other well-formed key not listed as affirmative. For example, "craft_failed" and
    /// "job_not_found_x" are rejections, and "errors" does not match "error". "job_committed"
    /// passes, and so does the unlisted "foo_bar".
    /// </summary>
    static bool IsAutomationRejection(string key, string text)
    {
        if (key == "site_placed")
        {
            Guid site;
            return !TryAutomationPlacedSite(text, out site);
        }
        if (key == "usage" || key == "command_unknown"
            || key == "permission_denied" || key == "rate_limited"
            || key == "invalid_request" || key == "not_permitted"
            || key == "out_of_range" || key == "occupied"
            || key == "unknown_item" || key == "not_harvestable"
            || key == "goap_inactive")
        {
            return true;
        }
        foreach (string word in new[] {"denied", "required", "paused", "invalid", "rejected",
            "failed", "unavailable", "missing", "unknown", "not_found", "not_allowed",
            "not_permitted", "out_of_range", "busy", "pending", "usage", "conflict", "stale",
            "insufficient", "unauthorized", "forbidden", "error" })
        {
            if (key == word || key.StartsWith(word + "_", StringComparison.Ordinal)
                || key.EndsWith("_" + word, StringComparison.Ordinal)
                || key.Contains("_" + word + "_"))
            {
                return true;
            }
        }
        if (IsUnknownCommand(text) || text.StartsWith("[Server] Fehler", StringComparison.Ordinal)
            || text.Contains("nicht gefunden"))
        {
            return true;
        }
        // Every mutating command must have an explicit correlated acknowledgement.
        // A broad non-prefixed chat command is not mistaken for one of those replies.
        if (!IsAutomationKey(key))
        {
            return false;
        }
        return !AffirmativeAutomationReplyKeys.Contains(key)
            && !key.EndsWith("_committed", StringComparison.Ordinal)
            && !key.EndsWith("_status", StringComparison.Ordinal)
            && !key.EndsWith("_info", StringComparison.Ordinal);
    }
    /// <summary>
    /// The "D" format needs the 36-character hyphenated GUID right after "site_placed ", and an
    /// all-zero GUID is refused.
    /// </summary>
    static bool TryAutomationPlacedSite(string text, out Guid site)
    {
        string body = AutomationReplyBody(text);
        site = Guid.Empty;
        return body.StartsWith("site_placed ", StringComparison.Ordinal)
            && Guid.TryParseExact(body.Substring("site_placed ".Length), "D", out site)
            && site != Guid.Empty;
    }
    /// <summary>
    /// A null site or an empty id never matches. When completed is true, the site must also be
    /// finished.
    /// </summary>
    static bool MatchesAutomationSite(GoapBuildingTarget site, Guid id,
        string worksite, bool completed)
    {
        return site != null && id != Guid.Empty && site.Id == id && site.WorksiteId == worksite
            && (!completed || site.Completed);
    }
    /// <summary>
    /// Sends at most one delivery per sent flag, and only to a matching site that is not yet
    /// finished. The caller owns the flag and must keep it between calls.
    /// </summary>
    static bool TrySendAutomationSiteDelivery(GoapBuildingTarget site, Guid id, string worksite,
        ref bool sent)
    {
        if (sent || !MatchesAutomationSite(site, id, worksite, false) || site.Completed)
        {
            return false;
        }
        GameClient.RequestDeliverToSite(id.ToString("D"));
        sent = true;
        return true;
    }
    /// <summary>
    /// Strips a leading "playerName: " so the recorded body matches the echo that
    /// ObserveAutomationChat compares against. It then gives the chat a new id and waits for a
    /// reply only when the body is a slash command.
    /// </summary>
    void SendAutomationChat(string text)
    {
        string chatPrefix = playerName + ": ";
        string expectedBody = text.StartsWith(chatPrefix, StringComparison.Ordinal)
            ? text.Substring(chatPrefix.Length) : text;
        lock (commandReplyGate)
        {
            lastAutomationChat = expectedBody;
            lastAutomationCommandId = ++nextAutomationCommandId;
            awaitingAutomationChatReply = expectedBody.StartsWith("/", StringComparison.Ordinal);
            // Stamps the pending command that BeginCommandConfirmation created, so its reply can
            // be matched by id.
            if (pendingAutomationCommand != null && pendingAutomationCommand.Id == 0)
            {
                pendingAutomationCommand.Id = lastAutomationCommandId;
            }
        }
        // Sent only after the correlation state is set under the lock, so a fast reply still finds
        // it.
        GameClient.SendChatBroadcast(text);
    }
    /// <summary>
    /// Uses the counter shared with chat. The returned id is the one a later site_placed or
    /// rejection reply carries in DrainAutomationReplies.
    /// </summary>
    int SendAutomationBlueprint(string worksite, Vector3 position, float yaw)
    {
        int commandId;
        lock (commandReplyGate)
        {
            pendingAutomationPlacementId = commandId = ++nextAutomationCommandId;
            pendingAutomationPlacement = "PlaceBlueprint " + worksite;
        }
        GameClient.RequestPlaceBlueprint(worksite, position, yaw);
        return commandId;
    }
    /// <summary>
    /// Runs on the frame loop. It empties the concurrent queue, marks rejections, checks the
    /// crafting-fixture and pending-command expectations, and keeps every reply in
    /// automationReplies.
    /// </summary>
    void DrainAutomationReplies()
    {
        AutomationReply reply;
        while (receivedAutomationReplies.TryDequeue(out reply))
        {
            reply.Rejected = reply.SystemReply && IsAutomationRejection(reply.ReplyKey, reply.Text);
            // A fixture placement acknowledgement must name a new site that is not already in
            // craftFixtureKnownSites. Anything else becomes a confirmation failure.
            if (craftFixturePlacementId > 0 && reply.Correlated
                && reply.CommandId == craftFixturePlacementId && reply.ReplyKey == "site_placed")
            {
                Guid site;
                if (!TryAutomationPlacedSite(reply.Text, out site) || craftFixtureKnownSites.Contains(site))
                {
                    commandConfirmationFailure = "Crafting fixture invalid placement acknowledgement: " + reply.Text;
                }
                else
                {
                    craftFixtureSite = site;
                }
            }
            PendingAutomationCommand pending = pendingAutomationCommand;
            if (reply.Correlated && pending != null && reply.CommandId == pending.Id)
            {
                // An expected rejection must match the reply key exactly. Any other reply,
                // including success, fails the command.
                reply.ExpectedRejection = reply.Rejected && pending.ExpectedRejection == reply.ReplyKey;
                if (pending.ExpectedRejection != null)
                {
                    if (!reply.ExpectedRejection)
                        commandConfirmationFailure = "Expected rejection " + pending.ExpectedRejection
                            + " for " + pending.Command + ", received " + reply.ReplyKey + ".";
                    else
                        pending.ReplyAccepted = true;
                }
                else if (reply.Rejected)
                {
                    commandConfirmationFailure = "Command " + pending.Command + " rejected: " + reply.ReplyKey + ".";
                }
                else
                {
                    // The first accepted teleport reply restarts the deadline, so the position
                    // check gets its own CommandPositionTimeout.
                    if (!pending.ReplyAccepted && pending.VerifyTeleport)
                        pending.Deadline = Time.realtimeSinceStartup + CommandPositionTimeout;
                    pending.ReplyAccepted = true;
                }
            }
            // In command-script mode, any unexpected system rejection fails the run, even one not
            // tied to the pending command, but it does not overwrite an earlier failure.
            if (autoCommands != null && reply.Rejected && !reply.ExpectedRejection
                && commandConfirmationFailure == null)
                commandConfirmationFailure = "Unexpected system rejection: " + reply.ReplyKey
                    + ";command=" + reply.Command;
            automationReplies.Add(reply);
            Debug.Log(Tag + "command_reply " + JsonUtility.ToJson(reply));
        }
    }

    /// <summary>
    /// Any @ directive that reaches this method fails the run. Text without a leading slash needs
    /// no acknowledgement. A slash command becomes the pending command, and the method returns true
    /// whenever the caller may send it.
    /// </summary>
    bool BeginCommandConfirmation(string command, InputClient input, float now)
    {
        if (command.StartsWith("@", StringComparison.Ordinal))
        {
            Finish(false, "Unknown automation directive: " + command, input);
            return false;
        }
        if (!command.StartsWith("/", StringComparison.Ordinal))
        {
            // Ordinary chat is a distinct interaction, not a slash command acknowledgement.
            return true;
        }
        string[] parts = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        bool teleport = parts[0].Equals("/tp", StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals("/teleport", StringComparison.OrdinalIgnoreCase);
        // "/tp move <name>" with a name other than "me" moves someone else, so no check is made on
        // this player's position.
        bool teammateTeleport = parts.Length > 2 && parts[1].Equals("move", StringComparison.OrdinalIgnoreCase)
            && !parts[2].Equals("me", StringComparison.OrdinalIgnoreCase);
        PendingAutomationCommand pending = new PendingAutomationCommand
        {
            Command = command,
            Deadline = now + CommandReplyTimeout,
            ExpectedRejection = expectedCommandRejection,
            VerifyTeleport = teleport && !teammateTeleport && expectedCommandRejection == null,
            TeleportsBefore = input.Teleports
        };
        Vector3 target;
        // Only the "/tp X Y Z" form gives an explicit target. Other teleports are compared against
        // the client's last received teleport target.
        if (teleport && parts.Length == 4 && TryAutomationPosition(parts, 1, out target))
        {
            pending.Target = target;
        }
        // An expectation applies to one command only.
        expectedCommandRejection = null;
        lock (commandReplyGate)
        {
            pendingAutomationCommand = pending;
        }
        return true;
    }
    bool TryCommandExpectation(string command, InputClient input, float now)
    {
        if (command.StartsWith("@expect-reject", StringComparison.Ordinal))
        {
            string[] parts = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || parts[0] != "@expect-reject" || !IsAutomationKey(parts[1])
                || expectedCommandRejection != null)
            {
                Finish(false, "Usage: @expect-reject <reply_key> (one expectation per slash command).", input);
            }
            else
            {
                expectedCommandRejection = parts[1];
            }
            return true;
        }
        if (!command.StartsWith("@expect-pos", StringComparison.Ordinal))
        {
            return false;
        }
        string[] args = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        Vector3 target;
        float tolerance;
        if (args.Length != 5 || args[0] != "@expect-pos" || !TryAutomationPosition(args, 1, out target)
            || !TryAutomationFloat(args[4], out tolerance) || tolerance < 0f)
        {
            Finish(false, "Usage: @expect-pos X Y Z TOL (finite world coordinates, nonnegative tolerance).", input);
        }
        else
        {
            // Example: "@expect-pos 10 2 -5 1.5" waits for an authoritative position within 1.5
            // units of (10, 2, -5), with a deadline CommandPositionTimeout seconds from now.
            expectedPosition = target;
            expectedPositionTolerance = tolerance;
            expectedPositionDeadline = now + CommandPositionTimeout;
            expectedPositionTick = input.LastServerTick;
            expectedPositionTeleports = input.Teleports;
        }
        return true;
    }
    /// <summary>
    /// Invariant culture makes "1.5" parse the same under any locale. NaN and infinity parse
    /// successfully but are rejected here.
    /// </summary>
    static bool TryAutomationFloat(string text, out float value)
    {
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && !float.IsNaN(value) && !float.IsInfinity(value);
    }
    /// <summary>
    /// Reads three entries starting at start, so the caller must check the array length first.
    /// </summary>
    static bool TryAutomationPosition(string[] parts, int start, out Vector3 target)
    {
        target = Vector3.zero;
        float x, y, z;
        if (!TryAutomationFloat(parts[start], out x)
            || !TryAutomationFloat(parts[start + 1], out y)
            || !TryAutomationFloat(parts[start + 2], out z))
        {
            return false;
        }
        target = new Vector3(x, y, z);
        return true;
    }
    /// <summary>
    /// Returns true while a failure is reported or a command or position check is in progress, and
    /// false only when nothing is waiting.
    /// </summary>
    bool UpdateCommandConfirmation(InputClient input, float now)
    {
        if (commandConfirmationFailure != null)
        {
            Finish(false, commandConfirmationFailure, input);
            return true;
        }
        PendingAutomationCommand pending = pendingAutomationCommand;
        if (pending != null)
        {
            // With a target of (0, 10, 0) and an authoritative position of (0, 12, 0), the
            // distance is 2, which is within the 3-unit tolerance. With no explicit target, the
            // received-target distance is zero and the check uses that target.
            if (pending.ReplyAccepted && (!pending.VerifyTeleport
                || (input.Teleports > pending.TeleportsBefore
                    && Vector3.Distance(input.LastTeleportTarget, pending.Target ?? input.LastTeleportTarget) <= TeleportPositionTolerance
                    && Vector3.Distance(input.LastAuthoritativePosition, pending.Target ?? input.LastTeleportTarget) <= TeleportPositionTolerance)))
            {
                string verification = "command_verified " + pending.Command + (pending.ExpectedRejection == null
                    ? ""
                    : " expected_rejection=" + pending.ExpectedRejection);
                if (pending.VerifyTeleport)
                {
                    verification += " authority=" + input.LastAuthoritativePosition.ToString()
                        + ";target=" + (pending.Target ?? input.LastTeleportTarget).ToString();
                }
                interactionResults.Add(verification);
                Debug.Log(Tag + verification);
                lock (commandReplyGate)
                {
                    pendingAutomationCommand = null;
                }
                // Spaces the next scripted command by CommandIntervalSeconds after a verification.
                nextCommandAt = now + CommandIntervalSeconds;
            }
            else if (now > pending.Deadline)
            {
                string failure = "Command " + pending.Command + (pending.ReplyAccepted
                    ? " has no verified authoritative teleport position."
                    : " has no system reply within " + CommandReplyTimeout.ToString("0") + " seconds.");
                if (pending.VerifyTeleport)
                {
                    failure += string.Format(CultureInfo.InvariantCulture,
                        " teleports={0}->{1};target={2};receivedTarget={3};authority={4};serverTick={5};tolerance={6}",
                        pending.TeleportsBefore, input.Teleports,
                        pending.Target ?? input.LastTeleportTarget, input.LastTeleportTarget,
                        input.LastAuthoritativePosition, input.LastServerTick, TeleportPositionTolerance);
                }
                Finish(false, failure, input);
            }
            return true;
        }
        if (!expectedPosition.HasValue)
        {
            return false;
        }
        // The tick or teleport count must have advanced since the directive, so a position that
        // was already close cannot pass on stale data.
        bool fresh = input.LastServerTick > expectedPositionTick
            || input.Teleports > expectedPositionTeleports;
        if (fresh && Vector3.Distance(input.LastAuthoritativePosition, expectedPosition.Value) <= expectedPositionTolerance)
        {
            string verification = "position_verified target=" + expectedPosition.Value.ToString()
                + ";authority=" + input.LastAuthoritativePosition.ToString()
                + ";tolerance=" + expectedPositionTolerance.ToString();
            interactionResults.Add(verification);
            Debug.Log(Tag + verification);
            expectedPosition = null;
            nextCommandAt = now + CommandIntervalSeconds;
        }
        else if (now > expectedPositionDeadline)
        {
            Finish(false, "Authoritative position verification timed out: target=" + expectedPosition.Value.ToString()
                + ";actual=" + input.LastAuthoritativePosition.ToString()
                + ";fresh=" + fresh.ToString() + ";tolerance=" + expectedPositionTolerance.ToString(), input);
        }
        return true;
    }
    const float MaxFixtureReach = 7.5f;
    const float MaxRadialDelta = 3f;
    const float MinDistanceForUnload = 150f;
    const float MinNpcUpdatesPerSecond = 3f;
    /// <summary>
    /// Returns "complete" once liveStage has passed the last of the thirteen stage names.
    /// </summary>
    string LiveStageName
    {
        get { return liveStage < LiveStageNames.Length ? LiveStageNames[liveStage] : "complete"; }
    }
    /// <summary>
    /// Replays each operation of an applied state-sync batch as its own packet, so chats and
    /// counters also see batched data. Batches the cursor does not apply are ignored, and malformed
    /// ones are dropped silently.
    /// </summary>
    void ObserveAutomationPacket(NetworkPacket packet)
    {
        if (packet.PacketType == (int)PacketType.Chat)
        {
            // Preserve the existing unsequenced observer evidence for compatibility.
            ObserveAutomationChat(packet);
        }
        if (packet.PacketType == (int)PacketType.StateSyncGap)
        {
            lock (automationSyncGate)
            {
                // A sync gap makes the cursor stale, so later batches are judged against that
                // state.
                automationCursor.MarkStale();
            }
        }
        if (packet.PacketType == (int)PacketType.StateSync)
        {
            StateSyncBatch batch;
            lock (automationSyncGate)
            {
                try
                {
                    batch = StateSyncBatch.Decode(packet.PacketData);
                    if (automationCursor.Accept(batch) != StateSyncResult.Applied)
                    {
                        return;
                    }
                    if (batch.Snapshot)
                    {
                        // A snapshot batch is kept whole, in addition to the replay of its
                        // operations.
                        observedPackets.Enqueue(packet);
                    }
                    foreach (StateSyncOperation operation in batch.Operations)
                    {
                        ObserveAutomationPacket(new NetworkPacket
                        {
                            PacketType = operation.PacketType,
                            PacketData = operation.Payload
                        });
                    }
                }
                catch (FormatException)
                {
                }
            }
        }
        else
        {
            // Interlocked keeps these counters exact while the frame loop reads them.
            if (packet.PacketType == (int)PacketType.ChunkTransfer) Interlocked.Increment(ref chunksReceived);
            if (packet.PacketType == (int)PacketType.ChunkUnload) Interlocked.Increment(ref chunkUnloads);
            if (packet.PacketType == (int)PacketType.NPCUpdate) Interlocked.Increment(ref npcUpdates);
            // Keep each legacy packet type as bounded evidence instead of one
            // common queue whose foreground drain could lose state-sync records.
            if (packet.PacketType != (int)PacketType.PlayerUpdate
                && packet.PacketType != (int)PacketType.NPCUpdate
                && packet.PacketType != (int)PacketType.ChunkTransfer
                && observedPackets.Count < 4096)
            {
                observedPackets.Enqueue(packet);
            }
        }
    }
    /// <summary>
    /// Acts only when a reconnect was requested and the game is back at the server-address prompt.
    /// The flag is cleared before connecting, so a failed transport ends the run instead of
    /// retrying, and the cursor reset makes the new session start fresh.
    /// </summary>
    void UpdateLiveReconnect()
    {
        if (!liveReconnectRequested || UnitySceneManager.GameState != ForeverGameState.AskForServerIP)
            return;
        liveReconnectRequested = false;
        lock (automationSyncGate) automationCursor.Reset();
        if (!GameClient.Connect(liveEndpoint, 0, true))
            Finish(false, "Live-State reconnect transport failed.", null);
    }
    void LiveSend(PacketType type, byte[] bytes = null)
    {
        // A null body is sent as an empty payload.
        GameClient.NetworkClient.Send(new NetworkPacket { PacketType = (int)type,
            PacketData = bytes ?? Array.Empty<byte>() });
    }
    /// <summary>
    /// Logs the finished stage, moves to the next one, drops the per-stage callbacks and waits half
    /// a second before the next stage starts.
    /// </summary>
    void LiveAdvance()
    {
        interactionResults.Add("live_state_verified stage=" + LiveStageName);
        Debug.Log(Tag + "live_state_verified stage=" + LiveStageName);
        ++liveStage;
        liveStarted = false;
        liveReceive = null;
        livePoll = null;
        liveNext = Time.realtimeSinceStartup + 0.5f;
    }
    void LiveRequire(bool condition, string reason, InputClient input)
    {
        if (!condition) Finish(false, "Live-State stage " + LiveStageName + ": " + reason, input);
    }

    /// <summary>
    /// Stage order follows this array; liveStage indexes it, and LiveAdvance moves one entry at a
    /// time.
    /// </summary>
    static readonly string[] LiveStageNames =
    {
        "connect-initial",
        "authoritative-input",
        "client-reconnect",
        "permissioned-tools",
        "subscribed-inventory",
        "server-recipes",
        "server-jobs",
        "server-blueprints",
        "server-fixture",
        "hand-craft",
        "fixture-craft",
        "online-after-restart",
        "server-abandon-restart",
    };
    int liveStage;
    bool liveStarted, liveInteractionsDone, liveReconnectRequested;
    float liveDeadline, liveNext;
    /// <summary>
    /// Per-stage poll and receive callbacks, cleared by LiveAdvance so one stage's handlers never
    /// run in the next.
    /// </summary>
    Func<InputClient, bool> livePoll;
    Action<NetworkPacket, InputClient> liveReceive;
    Guid liveRequest, liveCharacter, liveGround, liveChest, liveJobBefore;
    EquipmentResponse liveInventory;
    PlayerCraftRecipeView liveRecipe;
    BlueprintOption liveBlueprint;
    Guid liveSite;
    int liveAxeBefore, liveHarvestBefore, liveHandClears;
    string liveClearSlot;
    long liveGeneration;
    IPEndPoint liveEndpoint;
    HashSet<Guid> liveExisting;
    Vector3 liveChestPoint;
    bool liveSeeking;
    float liveSeekForward;
    Quaternion liveSeekRotation;
    const int MaxLiveSiteAttempts = 6;
    /// <summary>
    /// Placement reply keys for an occupied or out-of-range site, compared ordinally.
    /// </summary>
    static readonly HashSet<string> RetryableSiteReplies = new HashSet<string>(StringComparer.Ordinal)
    {
        ServerReplyKeys.Occupied,
        ServerReplyKeys.OutOfRange
    };
    int liveSiteAttempts;
    #pragma warning restore CS0414
}
