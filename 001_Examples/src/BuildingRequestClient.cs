/*
 * Queues building requests in a per-identity durable journal, resends them until the server
 * answers, records those answers and shows a modal dialog for outcomes that need the player's
 * decision. Submit and PermitLegacyWrite gate new writes so only one request is open at a time.
 * Receive and ReceiveDetail stash server payloads in thread-safe collections, and Process later
 * drains them into the journal and resends open requests every five seconds. DrawResultDialog
 * reads the same journal each GUI pass. All journal-backed state is keyed to the current identity
 * scope and login generation; when either changes, the journal and its bookkeeping are reset.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.IO;
using System.Threading;
using forever.RuntimeSupport;
using forever.UnityLogger;
using UnityEngine;

public static class BuildingRequestClient
{
    /// <summary>
    /// Cap on results waiting in the queue; Receive reserves a slot before enqueueing and sets
    /// overflowResults when none is left.
    /// </summary>
    private const int MaxQueuedResults = 128;
    /// <summary>
    /// Cap on cached result details; the journal constructor receives it too.
    /// </summary>
    private const int MaxDetails = 64;

    /// <summary>
    /// One received result payload, tagged with the identity scope and login generation current
    /// when it arrived, so Process can drop results that belong to an earlier session.
    /// </summary>
    private sealed class Incoming
    {
        public byte[] Payload;
        public string Scope;
        public long Generation;
    }

    private static readonly ConcurrentQueue<Incoming> results = new ConcurrentQueue<Incoming>();
    private static BuildingRequestJournal journal;
    private static string currentScope;
    private static long currentGeneration;
    /// <summary>
    /// Realtime before which Process will not reopen the journal after a failure; Submit and
    /// PermitLegacyWrite pass force and ignore it.
    /// </summary>
    private static float nextOpenAttempt;
    /// <summary>
    /// Per request id, the realtime of the next resend; 0 makes Process send on its next pass.
    /// </summary>
    private static readonly Dictionary<Guid, float> nextRetry = new Dictionary<Guid, float>();
    private static readonly HashSet<Guid> warned = new HashSet<Guid>();
    /// <summary>
    /// Ids the player put off with the Later button; ShowTerminalIfPossible skips them until they
    /// are removed here.
    /// </summary>
    private static readonly HashSet<Guid> deferred = new HashSet<Guid>();
    /// <summary>
    /// Last pending reason announced per request id, used to keep a repeated identical reason
    /// silent.
    /// </summary>
    private static readonly Dictionary<Guid, string> pendingReasons = new Dictionary<Guid, string>();
    /// <summary>
    /// Concurrent because ReceiveDetail writes it while the dialog reads it; entries are matched to
    /// a result by Id and Reason before use.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, BuildingClientResultDetail> details = new ConcurrentDictionary<Guid, BuildingClientResultDetail>();
    /// <summary>
    /// Counts queued plus reserved slots and is changed only through Interlocked, so it matches the
    /// queue length once DequeueResult has run.
    /// </summary>
    private static int queuedResults;
    /// <summary>
    /// Flags set by Receive and read and cleared by Process, so one warning covers many bad
    /// payloads between two Process calls.
    /// </summary>
    private static int invalidResults;
    private static int overflowResults;
    private static string lastStorageError;
    private static bool inactiveWarning;
    public static bool HasPendingRequest { get; private set; }

    private static bool dialogOpen;
    private static Guid dialogId;

    private const int MaxAutoConfirmed = 16;
    /// <summary>
    /// Confirmed results already acknowledged automatically, kept for AutomationAcknowledge; capped
    /// at MaxAutoConfirmed by dropping the oldest.
    /// </summary>
    private static readonly Queue<ValueTuple<BuildingClientRequest, string>> autoConfirmed =
        new Queue<ValueTuple<BuildingClientRequest, string>>();

    public static bool IsResultDialogOpen { get { return dialogOpen; } }

    /// <summary>
    /// Returns true when the request is stored in the journal and will be sent by Process; every
    /// refusal path posts a chat message first.
    /// </summary>
    public static bool Submit(BuildingClientRequest request)
    {
        if (!GameClient.IsConnected || GameClient.NetworkClient == null)
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_disconnected"));
            return false;
        }
        if (!GoapClientView.BuildingRightsActive)
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_not_active"));
            return false;
        }
        BuildingRequestIdentity identity;
        long generation;
        if (!TryCurrentIdentity(out identity, out generation))
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_character_required"));
            return false;
        }
        if (request == null)
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_invalid"));
            return false;
        }
        // Zero ticks means unstamped, so the time is set before encoding and the stored bytes
        // carry it.
        if (request.IssuedUtcTicks == 0) request.IssuedUtcTicks = DateTime.UtcNow.Ticks;
        byte[] requestBytes;
        try { requestBytes = request.Encode(); }
        catch (FormatException)
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_invalid"));
            return false;
        }
        // create and force are both true: a submit may create the identity's journal and ignores
        // the reopen backoff.
        if (!EnsureJournal(identity, generation, true, true)) return false;
        try
        {
            IReadOnlyList<BuildingRequestRecord> records = journal.ReadAll();
            foreach (BuildingRequestRecord record in records)
            {
                if (record.Id != request.Id) continue;
                // The bytes are added again under the existing id, and what happens next depends
                // on whether that record already has a result.
                journal.Add(requestBytes);
                if (record.IsTerminal)
                {
                    // A terminal result for the same id must be reviewed first, so a deferred mark
                    // is cleared to let the dialog reopen.
                    deferred.Remove(record.Id);
                    ShowTerminalIfPossible(records);
                    SimpleChatHandler.AddWarning(Localization.Ui("building_request_review_result"));
                    return false;
                }
                // Still open: resetting the retry time makes Process resend on its next pass.
                nextRetry[record.Id] = 0;
                return true;
            }
            // Any other record, open or unacknowledged, blocks a new request until it is settled.
            if (records.Count != 0)
            {
                foreach (BuildingRequestRecord record in records) if (record.IsTerminal) deferred.Remove(record.Id);
                ShowTerminalIfPossible(records);
                WaitHint();
                return false;
            }
            journal.Add(requestBytes);
            nextRetry[request.Id] = 0;
            HasPendingRequest = true;
            UnityLogger.Info("[BuildingRequestClient] submitted request=" +
                request.Id.ToString("D") + " action=" + request.Action +
                " worksite=" + request.Worksite + " building=" + request.Building.ToString("D"));
            return true;
        }
        catch (BuildingRequestCapacityException)
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_busy"));
            return false;
        }
        catch (InvalidOperationException) { SimpleChatHandler.AddError(Localization.Ui("building_request_conflict")); return false; }
        catch (Exception e) when (IsStorageError(e)) { StorageFailed(e); return false; }
    }

    /// <summary>
    /// Returns true when a write outside this journal may proceed: with no identity, only if
    /// connected with a session, rights inactive and no journal identity on disk; with an identity,
    /// only if its journal is absent or empty.
    /// </summary>
    public static bool PermitLegacyWrite()
    {
        BuildingRequestIdentity identity;
        long generation;
        if (!TryCurrentIdentity(out identity, out generation))
        {
            if (!GameClient.IsConnected || GameClient.NetworkClient == null || !GameClient.NetworkClient.HasSession)
            {
                SimpleChatHandler.AddError(Localization.Ui("building_request_disconnected"));
                return false;
            }
            try
            {
                if (!GoapClientView.BuildingRightsActive &&
                    !BuildingRequestJournal.HasAnyIdentity(BuildingRequestJournal.DefaultDirectory()))
                    return true;
            }
            catch (Exception e) when (IsStorageError(e))
            {
                StorageFailed(e);
                return false;
            }
            SimpleChatHandler.AddError(Localization.Ui("building_request_character_required"));
            return false;
        }
        // create is false, so a missing journal for this identity is not created; EnsureJournal
        // then returns true with journal null, which means nothing can block the write.
        if (!EnsureJournal(identity, generation, false, true)) return false;
        if (journal == null) return true;
        try
        {
            // Verify runs before the read, so a storage failure denies the write instead of
            // letting it through.
            journal.Verify();
            IReadOnlyList<BuildingRequestRecord> records = journal.ReadAll();
            if (records.Count == 0) return true;
            foreach (BuildingRequestRecord record in records) if (record.IsTerminal) deferred.Remove(record.Id);
            ShowTerminalIfPossible(records);
            WaitHint();
            return false;
        }
        catch (Exception e) when (IsStorageError(e)) { StorageFailed(e); return false; }
    }

    private static float nextWaitHint;
    /// <summary>
    /// Throttles the wait warning to at most one every four seconds of real time.
    /// </summary>
    private static void WaitHint()
    {
        if (Time.realtimeSinceStartup < nextWaitHint) return;
        nextWaitHint = Time.realtimeSinceStartup + 4f;
        SimpleChatHandler.AddWarning(Localization.Ui("building_request_wait_existing"));
    }

    /// <summary>
    /// Uses a ConcurrentQueue and Interlocked counters so it can run concurrently with Process, and
    /// results are discarded when no building identity is available.
    /// </summary>
    public static void Receive(byte[] payload)
    {
        BuildingRequestIdentity identity;
        long generation;
        if (!ClientLogin.TryGetBuildingIdentity(out identity, out generation)) return;
        // Sizes outside 52 to 180 bytes are only flagged here; Process turns the flag into one
        // warning.
        if (payload == null || payload.Length < 52 || payload.Length > 180)
            Interlocked.Exchange(ref invalidResults, 1);
        else if (Interlocked.Increment(ref queuedResults) > MaxQueuedResults)
        {
            Interlocked.Decrement(ref queuedResults);
            Interlocked.Exchange(ref overflowResults, 1);
        }
        else results.Enqueue(new Incoming { Payload = (byte[])payload.Clone(), Scope = identity.Scope, Generation = generation });
    }

    public static void ReceiveDetail(byte[] payload)
    {
        BuildingClientResultDetail detail;
        BuildingRequestIdentity identity;
        long generation;
        if (!ClientLogin.TryGetBuildingIdentity(out identity, out generation)) return;
        try { detail = BuildingClientResultDetail.Decode(payload); }
        catch (FormatException) { UnityLogger.Warn("[BuildingRequestClient] ignored malformed result detail"); return; }
        // At the cap the whole cache is emptied, not just one entry; a detail with a known Id
        // replaces the older one.
        if (details.Count >= MaxDetails) details.Clear();
        details[detail.Id] = detail;
    }

    /// <summary>
    /// Returns an empty string for a null detail or category None; otherwise joins the refusal
    /// text, a hint and one line per missing need, each part only when it has a translation.
    /// </summary>
    internal static string DescribeDetail(BuildingClientResultDetail detail)
    {
        if (detail == null || detail.Category == BuildingRefusalCategory.None) return "";
        string key = "building_refusal_" + detail.Category.ToString().ToLowerInvariant();
        string result = Localization.Ui(key);
        // Localization.Ui returning the key itself is treated as a missing translation.
        if (result == key) result = "";
        // Substring(17) removes the "building_refusal_" prefix: category Blocked gives key
        // "building_refusal_blocked" and hint key "building_hint_blocked"; a non-empty blocker
        // uses its own key instead.
        string hintKey = detail.Blocker.Length > 0 ? "building_blocker_" + detail.Blocker
            : "building_hint_" + key.Substring(17);
        string hint = Localization.Ui(hintKey);
        if (hint != hintKey) result = result.Length == 0 ? hint : result + ": " + hint;
        foreach (BuildingResultNeed need in detail.Missing)
        {
            string line;
            // Tool needs list alternative items joined by a localized separator; material needs
            // show the count and only the first item.
            if (need.Tool)
            {
                List<string> names = new List<string>();
                foreach (string item in need.Items) names.Add(Localization.Item(item));
                line = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Localization.Ui("building_missing_tool"),
                    string.Join(Localization.Ui("building_missing_tool_separator"), names.ToArray()));
            }
            else
            {
                line = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Localization.Ui("building_missing_material"), need.Count,
                    Localization.Item(need.Items[0]));
            }
            result = result.Length == 0 ? line : result + "\n" + line;
        }
        return result;
    }

    /// <summary>
    /// Runs the main-thread side: drops journal state when the identity is gone, drains received
    /// results into the journal, auto-acknowledges confirmed results and resends open requests.
    /// </summary>
    public static void Process()
    {
        BuildingRequestIdentity identity;
        long generation;
        if (!TryCurrentIdentity(out identity, out generation))
        {
            CloseJournal();
            ClearResults();
            return;
        }
        // A journal is created here only while building rights are active, and the reopen backoff
        // is respected.
        if (!EnsureJournal(identity, generation, GoapClientView.BuildingRightsActive, false)) return;
        if (Interlocked.Exchange(ref invalidResults, 0) != 0)
            SimpleChatHandler.AddWarning(Localization.Ui("building_request_bad_result"));
        if (Interlocked.Exchange(ref overflowResults, 0) != 0)
            SimpleChatHandler.AddError(Localization.Ui("building_request_result_overflow"));
        Incoming incoming;
        // Peek before dequeue keeps a result queued until it is handled; on a storage error
        // Process returns with it still queued, so the next pass retries it.
        while (results.TryPeek(out incoming))
        {
            // Results from another scope or generation, or arriving while no journal is open, are
            // dropped.
            if (incoming.Generation != generation || incoming.Scope != identity.Scope || journal == null)
            {
                DequeueResult();
                continue;
            }
            BuildingClientResult result;
            try { result = BuildingRequestJournal.DecodeResponse(incoming.Payload); }
            catch (FormatException)
            {
                SimpleChatHandler.AddWarning(Localization.Ui("building_request_bad_result"));
                DequeueResult();
                continue;
            }
            try
            {
                // A true return means the result arrived for a record already acknowledged, which
                // ends its pending tracking.
                bool acknowledgedLate = journal.RecordResult(incoming.Payload);
                // Ambiguous reasons and non-final results keep the durable banner and
                // re-prod the authority; message deduplication must never erase either.
                if (!acknowledgedLate && (!result.Final || BuildingRequestJournal.IsAmbiguousReason(result.Reason)) && ResultIsPending(result.Id))
                {
                    string lastReason;
                    if (!pendingReasons.TryGetValue(result.Id, out lastReason) || lastReason != result.Reason)
                    {
                        // First sighting (or a different reason): tell the player. The same
                        // reason again (our five-second re-prod answered "still occupied") stays
                        // silent — negative results need no confirmation.
                        pendingReasons[result.Id] = result.Reason;
                        UnityLogger.Info("[BuildingRequestClient] pending request=" + result.Id.ToString("D") +
                            " reason=" + result.Reason + " final=" + result.Final.ToString());
                        if (result.Reason != "ok")
                            SimpleChatHandler.AddWarning(Localization.Ui("building_request_pending") + " " + DescribeReason(result.Reason));
                    }
                }
                else if (acknowledgedLate) pendingReasons.Remove(result.Id);
                DequeueResult();
            }
            catch (InvalidOperationException error)
            {
                // The exception message chooses the chat text: only
                // "building_request_result_conflict" keeps its own message, every other
                // InvalidOperationException reads as an unmatched result.
                SimpleChatHandler.AddError(Localization.Ui(
                    error.Message == "building_request_result_conflict"
                        ? "building_request_result_conflict" : "building_request_unmatched_result"));
                DequeueResult();
            }
            catch (Exception e) when (IsStorageError(e)) { StorageFailed(e); return; }
        }
        if (journal == null) return;
        try
        {
            // Results are recorded first, so this read already includes them.
            IReadOnlyList<BuildingRequestRecord> records = journal.ReadAll();
            ShowTerminalIfPossible(records);
            bool active = false;
            foreach (BuildingRequestRecord record in records)
            {
                // Terminal records are not resent; a confirmed one is acknowledged here and the
                // rest wait for the dialog.
                if (record.IsTerminal) { AutoConfirm(record); continue; }
                active = true;
                // Without building rights, open records are kept but not sent.
                if (!GoapClientView.BuildingRightsActive) continue;
                float retryAt;
                if (nextRetry.TryGetValue(record.Id, out retryAt) && Time.realtimeSinceStartup < retryAt)
                    continue;
                BuildingRequestIdentity current;
                long currentGeneration;
                // Identity is checked again before each send; if it changed mid-loop, Process
                // stops without sending stale requests.
                if (!TryCurrentIdentity(out current, out currentGeneration) || current.Scope != identity.Scope ||
                    currentGeneration != generation) return;
                journal.Verify();
                // The retry time is set before sending, so a failed send is also retried only
                // after five seconds.
                nextRetry[record.Id] = Time.realtimeSinceStartup + 5f;
                try { GameClient.NetworkClient.Send(new forever.Networking.NetworkPacket.NetworkPacket { PacketType = (int)forever.Networking.NetworkPacket.PacketType.BUILDING_RESPONSE, Flags = 1, PacketData = record.RequestBytes }); }
                catch (Exception e) when (e is IOException || e is System.Net.Sockets.SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                { UnityLogger.Warn("[BuildingRequestClient] send interrupted: " + e.GetType().Name); }
            }
            // Warns once while requests are open and rights are inactive; the flag is rearmed when
            // rights return.
            if (active && !GoapClientView.BuildingRightsActive && !inactiveWarning)
            {
                inactiveWarning = true;
                SimpleChatHandler.AddWarning(Localization.Ui("building_request_wait_server"));
            }
            if (GoapClientView.BuildingRightsActive) inactiveWarning = false;
            HasPendingRequest = active;
        }
        catch (Exception e) when (IsStorageError(e)) { StorageFailed(e); }
    }

    /// <summary>
    /// Hands automation one settled request and its reason: first the queued auto-confirmed ones,
    /// then the first terminal, unconflicted record, which is acknowledged locally and to the
    /// server as it is returned.
    /// </summary>
    internal static bool AutomationAcknowledge(
        out BuildingClientRequest request, out string reason)
    {
        request = null; reason = null;
        if (autoConfirmed.Count > 0)
        {
            ValueTuple<BuildingClientRequest, string> c = autoConfirmed.Dequeue();
            request = c.Item1; reason = c.Item2; return true;
        }
        if (journal == null) return false;
        try
        {
            foreach (BuildingRequestRecord record in journal.ReadAll())
            {
                if (!record.IsTerminal || record.IsConflicted) continue;
                request = BuildingClientRequest.Decode(record.RequestBytes);
                reason = BuildingRequestJournal.DecodeResponse(record.ResponseBytes).Reason;
                journal.Acknowledge(record.Id);
                SendServerAck(record.Id);
                deferred.Remove(record.Id);
                if (dialogId == record.Id) CloseDialog();
                return true;
            }
        }
        catch (Exception e) when (IsStorageError(e)) { StorageFailed(e); }
        return false;
    }

    internal static bool HasOpenRecords
    { get {
        // Returns true on a storage error, so callers treat an unreadable journal as still having
        // open records.
        try { return autoConfirmed.Count > 0 || (journal != null && journal.ReadAll().Count > 0); }
        catch (Exception e) when (IsStorageError(e)) { StorageFailed(e); return true; }
    } }

    /// <summary>
    /// Succeeds only when the login's building identity matches the live session: the same
    /// character id, the account name after trimming and ignoring case, the server host, and the
    /// port.
    /// </summary>
    internal static bool TryCurrentIdentity(out BuildingRequestIdentity identity, out long generation)
    {
        identity = null; generation = 0;
        Guid character;
        if (!GameClient.IsConnected || GameClient.NetworkClient == null ||
            !GameClient.NetworkClient.HasSession ||
            !ClientLogin.TryGetBuildingIdentity(out identity, out generation) ||
            !Guid.TryParse(NetEntityUpdateHandler.LocalCharacterId, out character) ||
            character != identity.Character ||
            GameClient.LocalPlayer == null || string.IsNullOrWhiteSpace(GameClient.LocalPlayer.Name) ||
            !string.Equals(GameClient.LocalPlayer.Name.Trim(), identity.Account, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(NetworkingDefaults.ServerHostname.Trim(), identity.Host, StringComparison.OrdinalIgnoreCase) ||
            NetworkingDefaults.ServerPort != identity.Port) return false;
        return true;
    }

    /// <summary>
    /// Returns true when usable, including with journal null when create is false and no journal
    /// exists for the identity; callers must check journal afterward.
    /// </summary>
    private static bool EnsureJournal(BuildingRequestIdentity identity, long generation, bool create, bool force)
    {
        // A new scope or generation closes the old journal and clears the backoff and last error,
        // so the new identity starts fresh.
        if (currentScope != identity.Scope || currentGeneration != generation)
        {
            CloseJournal();
            currentScope = identity.Scope;
            currentGeneration = generation;
            nextOpenAttempt = 0;
            lastStorageError = null;
        }
        if (journal != null) return true;
        // Without force, a recent failure blocks reopening for five seconds.
        if (!force && Time.realtimeSinceStartup < nextOpenAttempt) return false;
        try
        {
            string directory = BuildingRequestJournal.DefaultDirectory();
            if (!create && !BuildingRequestJournal.HasIdentity(directory, identity)) return true;
            journal = new BuildingRequestJournal(directory, identity, MaxDetails);
            nextOpenAttempt = 0;
            lastStorageError = null;
            // On open, each open record already in the journal warns once; warned is cleared
            // whenever the journal closes.
            foreach (BuildingRequestRecord record in journal.ReadAll())
                if (!record.IsTerminal && warned.Add(record.Id))
                    SimpleChatHandler.AddWarning(Localization.Ui("building_request_restored"));
            return true;
        }
        catch (BuildingRequestCapacityException)
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_busy"));
            nextOpenAttempt = Time.realtimeSinceStartup + 5f;
            return false;
        }
        catch (Exception e) when (IsStorageError(e)) { StorageFailed(e); return false; }
    }

    /// <summary>
    /// Opens the dialog for the first terminal record that is neither deferred nor confirmed, and
    /// only while no dialog is open and the build UI is active.
    /// </summary>
    private static void ShowTerminalIfPossible(IReadOnlyList<BuildingRequestRecord> records)
    {
        if (dialogOpen || ClickToBuild.Active == null) return;
        foreach (BuildingRequestRecord record in records)
        {
            if (!record.IsTerminal || deferred.Contains(record.Id)) continue;
            if (IsConfirmed(record)) continue;  // confirmed: auto-acknowledged, never prompts
            // The modal flag and a free, visible cursor let the player click the dialog buttons.
            ClientInputFocus.PrepareModalSwitch(true);
            dialogId = record.Id;
            dialogOpen = true;
            ClientInputFocus.BuildingRequestModalOpen = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            break;
        }
    }

    // A confirmed terminal result costs the player nothing and needs no
    // decision: acknowledge it automatically and keep the modal for
    // refusals and the ambiguous outcomes that genuinely wait for a click.
    // The same rule decides both paths, or a confirmation would open the
    // modal for an instant on reconnect replay.
    private static bool IsConfirmed(BuildingRequestRecord record)
    {
        if (!record.IsTerminal || record.IsConflicted) return false;
        BuildingClientResult result = BuildingRequestJournal.DecodeResponse(record.ResponseBytes);
        return result.Final && result.Reason == "ok";
    }

    /// <summary>
    /// Acknowledges the record in the journal and to the server, then queues it for
    /// AutomationAcknowledge.
    /// </summary>
    private static void AutoConfirm(BuildingRequestRecord record)
    {
        if (!IsConfirmed(record)) return;
        BuildingClientRequest request = BuildingClientRequest.Decode(record.RequestBytes);
        journal.Acknowledge(record.Id);
        SendServerAck(record.Id);
        deferred.Remove(record.Id);
        if (dialogId == record.Id) CloseDialog();
        UnityLogger.Info("[BuildingRequestClient] confirmed request=" + record.Id.ToString("D") +
            " action=" + request.Action + " worksite=" + request.Worksite +
            " building=" + request.Building.ToString("D") + " reason=ok" +
            " acknowledged=auto");
        if (autoConfirmed.Count >= MaxAutoConfirmed) autoConfirmed.Dequeue();
        autoConfirmed.Enqueue(new ValueTuple<BuildingClientRequest, string>(request,
            "ok"));
    }

    /// <summary>
    /// Returns true while the result dialog is drawn; a small "running" label is drawn only on
    /// Repaint events while a request is pending and no dialog is open.
    /// </summary>
    public static bool DrawResultDialog()
    {
        if (!dialogOpen && HasPendingRequest && journal != null && Event.current.type == EventType.Repaint)
        {
            GUIStyle style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
            style.normal.textColor = new Color(1f, 1f, 1f, 0.75f);
            GUI.Label(new Rect(Screen.width * 0.5f - 160f, Screen.height - 58f, 320f, 20f),
                Localization.Ui("building_request_running"), style);
        }
        if (!dialogOpen || journal == null) return false;
        try
        {
            BuildingRequestRecord current = null;
            foreach (BuildingRequestRecord record in journal.ReadAll())
                if (record.Id == dialogId && record.IsTerminal) { current = record; break; }
            // The record may have been acknowledged elsewhere, in which case the dialog closes
            // itself.
            if (current == null) { CloseDialog(); return false; }
            BuildingClientResult result = BuildingRequestJournal.DecodeResponse(current.ResponseBytes);
            BuildingClientRequest request = BuildingClientRequest.Decode(current.RequestBytes);
            string actionKey = "building_action_" + request.Action.ToString().ToLowerInvariant();
            string action = Localization.Ui(actionKey);
            // Falls back to the enum name when the action has no translation.
            if (action == actionKey) action = request.Action.ToString();
            float width = Mathf.Min(460f, Screen.width - 30f);
            float height = 220f;
            string text = action + "\n" + DescribeOutcome(result, current.IsConflicted);
            if (!current.IsConflicted && result.Final && result.Reason != "ok")
            {
                BuildingClientResultDetail detail;
                // The detail is used only if its reason matches the stored result, so a stale
                // detail for the same id is ignored.
                if (details.TryGetValue(current.Id, out detail) && detail.Reason == result.Reason)
                {
                    string description = DescribeDetail(detail);
                    if (description.Length > 0)
                    {
                        text += "\n" + description;
                        // Legible help is useless off the bottom of the screen on a
                        // laptop; grow the panel with what it has to say.
                        height += 58f + 18f * detail.Missing.Count;
                    }
                }
            }
            if (UserSettings.Get("ui", "showTargetBounds") == "true") text += "\n" + current.Id.ToString("D");
            Rect rect = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
            GUI.Box(rect, Localization.Ui("building_request_result_title"));
            GUIStyle body = new GUIStyle(GUI.skin.label) { wordWrap = true };
            GUI.Label(new Rect(rect.x + 14f, rect.y + 32f, rect.width - 28f, height - 110f), text, body);
            // Conflicted records get no acknowledge button, only Later.
            if (!current.IsConflicted && GUI.Button(new Rect(rect.x + 14f, rect.yMax - 64f, rect.width - 28f, 25f),
                Localization.Ui("building_request_acknowledge")))
            {
                journal.Acknowledge(current.Id);
                SendServerAck(current.Id);
                BuildingClientResultDetail forgotten;
                // The cached detail is dropped once the result is acknowledged.
                details.TryRemove(current.Id, out forgotten);
                CloseDialog();
                ClientInputFocus.ConsumeGameplayFrame();
            }
            if (GUI.Button(new Rect(rect.x + 14f, rect.yMax - 34f, rect.width - 28f, 25f),
                Localization.Ui("building_request_later")))
            {
                // Later defers without acknowledging; the record stays in the journal and keeps
                // blocking new requests.
                deferred.Add(current.Id);
                CloseDialog();
                ClientInputFocus.ConsumeGameplayFrame();
            }
            return true;
        }
        catch (Exception e) when (IsStorageError(e)) { StorageFailed(e); return false; }
    }

    private static string DescribeOutcome(BuildingClientResult result, bool conflicted)
    {
        if (conflicted) return Localization.Ui("building_request_result_conflict");
        // A non-final result or an ambiguous reason is shown as pending even on a terminal record.
        if (!result.Final || BuildingRequestJournal.IsAmbiguousReason(result.Reason)) return Localization.Ui("building_request_pending");
        return Localization.Ui(result.Reason == "ok" ? "building_request_confirmed" : "building_request_rejected") + "\n" +
            DescribeReason(result.Reason);
    }

    /// <summary>
    /// Looks up "building_result_" plus the reason, then the reason itself as a key, and otherwise
    /// shows the raw reason.
    /// </summary>
    private static string DescribeReason(string reason)
    {
        string key = "building_result_" + reason;
        string mapped = Localization.Ui(key);
        if (mapped != key) return mapped;
        string legacy = Localization.Ui(reason);
        return legacy == reason ? reason : legacy;
    }

    /// <summary>
    /// Returns false when the id is not in the journal, so unknown results never count as pending.
    /// </summary>
    private static bool ResultIsPending(Guid id)
    {
        foreach (BuildingRequestRecord record in journal.ReadAll()) if (record.Id == id) return !record.IsTerminal;
        return false;
    }

    /// <summary>
    /// Skips the ack when disconnected; send failures are only logged.
    /// </summary>
    private static void SendServerAck(Guid id)
    {
        if (!GameClient.IsConnected || GameClient.NetworkClient == null) return;
        try { GameClient.NetworkClient.Send(new forever.Networking.NetworkPacket.NetworkPacket { PacketType = 77, Flags = 1, PacketData = BuildingClientAck.Encode(new[] { id }) }); }
        catch (Exception e) when (e is IOException || e is System.Net.Sockets.SocketException || e is ObjectDisposedException || e is InvalidOperationException)
        { UnityLogger.Warn("[BuildingRequestClient] ack interrupted: " + e.GetType().Name); }
    }

    /// <summary>
    /// Clearing the scope and generation makes the next EnsureJournal treat any identity as new.
    /// </summary>
    public static void ResetSession()
    {
        CloseJournal();
        ClearResults();
        Interlocked.Exchange(ref invalidResults, 0);
        Interlocked.Exchange(ref overflowResults, 0);
        lastStorageError = null;
        currentScope = null;
        currentGeneration = 0;
    }
    public static void OnBuildUiDestroyed() { CloseDialog(); }
    private static void CloseDialog()
    {
        // Safe to call repeatedly; the cursor is restored only when a dialog was open.
        if (!dialogOpen) return;
        dialogOpen = false;
        ClientInputFocus.BuildingRequestModalOpen = false;
        dialogId = Guid.Empty;
        ClientInputFocus.RestoreCursor(CursorLockMode.Locked, false);
    }

    /// <summary>
    /// Also closes the dialog and clears every per-journal set, since their ids belong to the
    /// closed journal.
    /// </summary>
    private static void CloseJournal()
    {
        CloseDialog();
        if (journal != null) journal.Dispose();
        journal = null;
        nextRetry.Clear(); warned.Clear(); deferred.Clear(); pendingReasons.Clear();
        autoConfirmed.Clear();
        HasPendingRequest = false;
        inactiveWarning = false;
    }

    private static void StorageFailed(Exception error)
    {
        // InvalidDataException is reported as corruption and any other storage error as a failure;
        // each message is shown once until the code changes.
        string code = error is InvalidDataException ? "building_request_storage_corrupt" : "building_request_storage_failed";
        if (lastStorageError != code)
        {
            lastStorageError = code;
            SimpleChatHandler.AddError(Localization.Ui(code));
            UnityLogger.Warn("[BuildingRequestClient] durable outbox unavailable: " + error.GetType().Name);
        }
        CloseJournal();
        // Starts the five-second backoff that EnsureJournal honours unless forced.
        nextOpenAttempt = Time.realtimeSinceStartup + 5f;
    }

    /// <summary>
    /// Exceptions listed here are handled as storage failures by every caller.
    /// </summary>
    private static bool IsStorageError(Exception error)
    { return error is InvalidDataException || error is IOException || error is UnauthorizedAccessException || error is SecurityException ||
        error is CryptographicException || error is NotSupportedException || error is ArgumentException ||
        error is DllNotFoundException || error is EntryPointNotFoundException || error is BadImageFormatException; }

    /// <summary>
    /// The counter drops only when an item was actually removed, which keeps it equal to the queue
    /// length.
    /// </summary>
    private static void DequeueResult() { Incoming ignored; if (results.TryDequeue(out ignored)) Interlocked.Decrement(ref queuedResults); }
    /// <summary>
    /// Also empties the detail cache, since details belong to the results being discarded.
    /// </summary>
    private static void ClearResults() { Incoming ignored; while (results.TryDequeue(out ignored)) Interlocked.Decrement(ref queuedResults); details.Clear(); }
}
