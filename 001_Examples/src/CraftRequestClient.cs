/*
 * Stores craft requests in a journal tied to the current building identity, sends pending ones to
 * the server, and applies the server's results. Submit allows only one request that is not yet
 * terminal. Receive only copies the payload, tags it with the identity current at arrival and puts
 * it in a concurrent queue. Process, run repeatedly, drains that queue into the journal, publishes
 * each new reason to the crafting panel, acks each terminal record once and resends the others
 * every two seconds. Both start with Open, which resets all shared state whenever the session or
 * identity changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using UnityEngine;

/// <summary>
/// Durable client persistence and flow control for building craft requests.
/// The Unity thread owns storage and UI publication.
/// </summary>
public static class CraftRequestClient
{
    /// <summary>
    /// Null while closed; Open creates it for the current identity and Close disposes it.
    /// </summary>
    private static CraftRequestJournal journal;
    /// <summary>
    /// Scope and generation the journal was opened for; queued results tagged with other values are
    /// dropped.
    /// </summary>
    private static string scope;
    private static long generation;
    /// <summary>
    /// Unscaled time before which Open will not try to recreate the journal after a failure.
    /// </summary>
    private static float reopenAt;
    /// <summary>
    /// Items are (scope, generation, payload copy), filled by Receive and drained by Process.
    /// </summary>
    private static readonly ConcurrentQueue<(string, long, byte[])> incoming =
        new ConcurrentQueue<(string, long, byte[])>();
    /// <summary>
    /// Next unscaled time a pending record may be resent; 0 means send on the next Process.
    /// </summary>
    private static readonly Dictionary<Guid, float> retryAt = new Dictionary<Guid, float>();
    /// <summary>
    /// Last reason published per request id, so an unchanged reason is not published twice.
    /// </summary>
    private static readonly Dictionary<Guid, string> reported = new Dictionary<Guid, string>();
    /// <summary>
    /// Ids whose delivery ack has been sent since the last Close; HashSet.Add keeps it to one ack
    /// each.
    /// </summary>
    private static readonly HashSet<Guid> serverAcknowledged = new HashSet<Guid>();

    /// <summary>Durably stores and schedules a manual craft request.</summary>
    public static bool Submit(CraftClientIntent intent)
    {
        if (!Open()) return false;
        try
        {
            // A FormatException here is caught below, so Failed closes the journal and the call
            // returns false.
            if (intent == null || string.IsNullOrEmpty(intent.DefinitionHash))
                throw new FormatException("craft_definition_mismatch");
            // A zero issue time is filled in first because a new Id is derived from it on the next
            // line.
            if (intent.IssuedUtcTicks == 0)
                intent.IssuedUtcTicks = CraftClientIntent.IssueTime(DateTime.UtcNow);
            if (intent.Id == Guid.Empty)
                intent.Id = CraftClientIntent.NewId(intent.IssuedUtcTicks);
            // Encoding runs before the journal is read, so a bad intent fails without changing
            // storage.
            var bytes = intent.Encode();
            var records = journal.ReadAll();
            // Any pending record blocks the new request, and a conflicted record aborts through
            // the catch below.
            foreach (var record in records)
            {
                if (record.IsConflicted) throw new InvalidOperationException("craft_request_result_conflict");
                if (!record.IsTerminal)
                {
                    // Zeroing the retry time makes the next Process resend the request already
                    // waiting, not the new one.
                    retryAt[record.Id] = 0;
                    SimpleChatHandler.AddWarning(Localization.Ui("craft_reason_wait_existing"));
                    return false;
                }
            }
            // At this point every record is terminal, and each is acknowledged before the new
            // request is added.
            foreach (var record in records) journal.Acknowledge(record.Id);
            journal.Add(bytes);
            retryAt[intent.Id] = 0;
            return true;
        }
        catch (Exception error) when (IsRequestError(error))
        {
            Failed(error);
            return false;
        }
    }

    /// <summary>Queues an authoritative result without storage file I/O.</summary>
    public static void Receive(byte[] payload)
    {
        if (!ClientLogin.TryGetBuildingIdentity(out var identity, out var senderGeneration)) return;
        // Payloads over 180 bytes, null ones, or any that arrive once 128 are queued, are logged
        // and dropped; accepted ones are cloned so later changes to the caller's array do not
        // reach the queue.
        if (payload == null || payload.Length > 180 || incoming.Count >= 128)
            Debug.LogError("[CraftRequestClient] Invalid or excessive result.");
        else
            incoming.Enqueue((identity.Scope, senderGeneration, (byte[])payload.Clone()));
    }

    /// <summary>Reconciles logout, session, journal, retry, and results on the main thread.</summary>
    public static void Process()
    {
        // Open may have reset state for a new identity before the queue is read.
        if (!Open()) return;
        try
        {
            while (incoming.TryDequeue(out var item))
            {
                // Entries from an earlier scope or generation are discarded, since they are
                // already dequeued.
                if (item.Item1 != scope || item.Item2 != generation) continue;
                var result = CraftClientIntentResult.Decode(item.Item3);
                CraftRequestRecord match = null;
                foreach (var record in journal.ReadAll())
                    if (record.Id == result.Id) { match = record; break; }
                if (match == null) { Debug.LogError("[CraftRequestClient] Unknown result id."); continue; }
                // A result for a finished record is stored only when marked final; a pending
                // record stores any result.
                if (match.IsTerminal)
                {
                    if (!result.Final) continue;
                    journal.RecordResult(item.Item3);
                }
                else
                    journal.RecordResult(item.Item3);
                // Publishes only on a new or changed reason; two results with the same reason
                // publish once.
                if (!reported.TryGetValue(result.Id, out var previousReason) ||
                    previousReason != result.Reason)
                {
                    reported[result.Id] = result.Reason;
                    Publish(CraftClientIntent.Decode(match.RequestBytes), result.Reason);
                }
            }
            // The journal is read again, so records that became terminal in the loop above are
            // handled here.
            foreach (var record in journal.ReadAll())
            {
                if (record.IsConflicted) throw new InvalidOperationException("craft_request_result_conflict");
                if (record.IsTerminal)
                {
                    // After Close clears reported, terminal results are read back from the journal
                    // and published again.
                    if (!reported.ContainsKey(record.Id))
                    {
                        var replay = CraftClientIntentResult.Decode(record.ResponseBytes);
                        reported[record.Id] = replay.Reason;
                        Publish(CraftClientIntent.Decode(record.RequestBytes), replay.Reason);
                    }
                    if (serverAcknowledged.Add(record.Id))
                        GameClient.NetworkClient.Send(new NetworkPacket
                        {
                            PacketType = (byte)PacketType.CraftDeliveryAck,
                            PacketData = BuildingClientAck.Encode(new[] { record.Id })
                        });
                    // Terminal records are never resent.
                    continue;
                }
                if (retryAt.TryGetValue(record.Id, out var nextAttempt) && Time.unscaledTime < nextAttempt)
                    continue;
                GameClient.NetworkClient.Send(new NetworkPacket
                {
                    PacketType = (byte)PacketType.CraftClientIntent,
                    PacketData = record.RequestBytes
                });
                // Resent every two seconds until terminal; a send at 10.0 allows the next at 12.0.
                retryAt[record.Id] = Time.unscaledTime + 2f;
            }
        }
        catch (Exception error) when (IsRequestError(error)) { Failed(error); }
    }

    /// <summary>
    /// Passes the panel's current session generation together with this client's identity
    /// generation.
    /// </summary>
    private static void Publish(CraftClientIntent intent, string reason)
    {
        CraftingPanel.Receive(new PlayerCraftCatalog
        {
            Action = PlayerCraftAction.Result,
            Context = intent.Context,
            SiteId = intent.SiteId,
            Reason = reason
        }.Encode(), CraftingPanel.SessionGeneration, generation);
    }

    private static bool Open()
    {
        // Losing the connection, the session or the identity closes the journal and clears all
        // tracking.
        if (!GameClient.IsConnected || GameClient.NetworkClient == null ||
            !GameClient.NetworkClient.HasSession ||
            !ClientLogin.TryGetBuildingIdentity(out var identity, out var identityGeneration)) { Close(); return false; }
        // A new identity closes the old journal and clears reopenAt so the new scope opens at
        // once.
        if (scope != identity.Scope || generation != identityGeneration) { Close(); scope = identity.Scope; generation = identityGeneration; reopenAt = 0; }
        if (journal != null) return true;
        if (Time.unscaledTime < reopenAt) return false;
        // Only exception types accepted by IsRequestError are handled; any others reach the
        // caller.
        try { journal = new CraftRequestJournal(CraftRequestJournal.DefaultDirectory(), identity, 64); return true; }
        catch (Exception error) when (IsRequestError(error)) { Failed(error); return false; }
    }

    private static bool IsRequestError(Exception error)
    {
        return error is IOException || error is UnauthorizedAccessException || error is Win32Exception || error is InvalidOperationException ||
            error is FormatException || error is ArgumentException;
    }

    /// <summary>
    /// Logs the error, shows a storage error in chat, closes, and delays reopening by two seconds.
    /// </summary>
    private static void Failed(Exception error)
    {
        Debug.LogError($"[CraftRequestClient] {error.GetType().Name}: {error.Message}");
        SimpleChatHandler.AddError(Localization.Ui("craft_reason_storage_failed"));
        Close();
        reopenAt = Time.unscaledTime + 2f;
    }

    private static void Close()
    {
        journal?.Dispose();
        journal = null;
        retryAt.Clear();
        // Clearing reported and serverAcknowledged makes Process publish and ack terminal records
        // again after reopening.
        reported.Clear();
        serverAcknowledged.Clear();
    }
}
