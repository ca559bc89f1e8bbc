/*
 * Accepts feedback submissions and history queries from authenticated peers, runs the storage work
 * on the thread pool, and queues encoded replies that Pump later sends on the caller's thread.
 * Start installs a storage factory, run id and settings version under one lock, and Stop clears
 * them and increments an epoch counter, so jobs and replies begun before the latest Stop are
 * ignored. Every request is throttled per account and by one shared cap on concurrent storage
 * jobs, counted in active. At most 64 replies wait in the queue, and each Pump delivers at most
 * 16.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using forever.RuntimeSupport;
using Newtonsoft.Json;

namespace forever.Goap.Authority;

/// <summary>Asynchronous, account-owned service-feedback storage under the ordinary service ceilings.</summary>
public sealed class FeedbackAuthority
{
    /// <summary>
    /// Submissions from one account must be at least 30 seconds apart and history queries one
    /// second apart, both measured with the injected clock.
    /// </summary>
    public const double SubmitIntervalSeconds = 30, HistoryIntervalSeconds = 1;
    /// <summary>
    /// Submit and History jobs count against MaxActive together; a reply that finds MaxReplies
    /// already queued is dropped instead of waiting.
    /// </summary>
    public const int MaxActive = 4, MaxReplies = 64, RepliesPerPump = 16;
    public static readonly TimeSpan SubmitTimeout = TimeSpan.FromSeconds(60), HistoryTimeout = TimeSpan.FromSeconds(30);
    private readonly Action<string> info, warn;
    private readonly Func<DateTime> now;
    /// <summary>
    /// Keys compare ordinally ignoring case, so accounts that differ only in case share one
    /// rate-limit entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> lastRequest = new(StringComparer.OrdinalIgnoreCase), lastHistory = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentQueue<PendingReply> replies = new();
    private readonly object gate = new();
    private Func<IFeedbackStorage> storage;
    private CancellationTokenSource lifetime;
    private Guid serverRunId;
    private string settingsVersion = "";
    /// <summary>
    /// Each job captures epoch when it is accepted; Release and Queue compare against it to ignore
    /// work from before a Stop.
    /// </summary>
    private int active, epoch;
    public FeedbackAuthority(Action<string> info, Action<string> warn, Func<DateTime> now = null) { this.info = info ?? throw new ArgumentNullException(nameof(info)); this.warn = warn ?? throw new ArgumentNullException(nameof(warn)); this.now = now ?? (() => DateTime.UtcNow); }
    /// <summary>
    /// Reads under gate so storage and lifetime are seen as one consistent pair.
    /// </summary>
    public bool Available { get { lock (gate) return storage is not null && lifetime is not null && !lifetime.IsCancellationRequested; } }
    public void Start(Func<IFeedbackStorage> storageFactory, Guid currentServerRunId, string currentSettingsVersion)
    {
        // Start always stops first, so a Start that fails its checks leaves the service
        // unavailable rather than keeping the previous storage.
        Stop();
        if (storageFactory is null) { warn("[Feedback] Unavailable: Business Central is not configured."); return; }
        if (currentServerRunId == Guid.Empty || !AuthorityRunLogReceipt.IsSettingsVersion(currentSettingsVersion))
        { warn("[Feedback] Unavailable: no immutable Business Central run metadata was supplied."); return; }
        lock (gate) { storage = storageFactory; serverRunId = currentServerRunId; settingsVersion = currentSettingsVersion; lifetime = new CancellationTokenSource(); }
    }
    /// <summary>
    /// Sets active to zero; jobs still running from the old epoch later skip their decrement in
    /// Release, so the count cannot drop below the new run's jobs.
    /// </summary>
    public void Stop()
    { lock (gate) { epoch++; lifetime?.Cancel(); lifetime = null; storage = null; serverRunId = Guid.Empty; settingsVersion = ""; active = 0; lastRequest.Clear(); lastHistory.Clear(); while (replies.TryDequeue(out _)) ; } }
    public void Pump()
    {
        // Replies from an older epoch, or for a peer that has logged out or now holds another
        // account, are discarded but still count toward the 16 per call.
        for (var count = 0; count < RepliesPerPump && replies.TryDequeue(out var reply); count++)
            if (reply.Epoch == Volatile.Read(ref epoch) && reply.Peer.Authenticated && string.Equals(reply.Peer.Account, reply.Account, StringComparison.Ordinal)) reply.Peer.Send(reply.Kind, reply.Payload);
    }
    public Task Submit(IServicePeer peer, byte[] data)
    {
        // Unauthenticated peers get no reply at all; null means no background job was started.
        if (peer is null || !peer.Authenticated || string.IsNullOrEmpty(peer.Account)) return null;
        var account = peer.Account; FeedbackSubmission submission;
        // A decode failure still queues an "invalid" result, with an empty id because the
        // submission id is unknown.
        try { submission = FeedbackProtocol.Decode(data ?? []); }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or System.Text.DecoderFallbackException or ArgumentException) { warn("[Feedback] Invalid submission (" + ex.GetType().Name + ")."); Result(peer, account, Volatile.Read(ref epoch), Guid.Empty, false, "invalid"); return null; }
        CancellationToken token; Func<IFeedbackStorage> factory; Guid run; string version; int current;
        lock (gate)
        {
            current = epoch;
            if (storage is null || lifetime is null || lifetime.IsCancellationRequested) { Result(peer, account, current, submission.Id, false, "unavailable"); return null; }
            var time = now();
            // Example: a submission stored at 10:00:00 makes one at 10:00:20 fail with
            // "rate_limit", while one at 10:00:30 passes. Only accepted submissions update the
            // timestamp, so rejected attempts do not extend the wait.
            if (lastRequest.TryGetValue(account, out var previous) && (time - previous).TotalSeconds < SubmitIntervalSeconds) { Result(peer, account, current, submission.Id, false, "rate_limit"); return null; }
            if (active >= MaxActive) { Result(peer, account, current, submission.Id, false, "busy"); return null; }
            // Everything the job needs is copied inside the lock, so a concurrent Stop or Start
            // cannot change it while the job runs.
            active++; lastRequest[account] = time; token = lifetime.Token; factory = storage; run = serverRunId; version = settingsVersion;
        }
        return Task.Run(async () =>
        {
            // Only the listed exception types become a "storage_failed" reply; any other exception
            // faults the returned task with no reply, and finally still frees the slot.
            try
            {
                // The linked source cancels on Stop or after the timeout, whichever comes first;
                // each job creates and disposes its own store.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); using var store = factory();
                timeout.CancelAfter(SubmitTimeout); await store.CreateAsync(account, submission, now(), run, version, timeout.Token).ConfigureAwait(false); Result(peer, account, current, submission.Id, true, "");
                info("[Feedback] Stored report " + submission.Id.ToString("D") + ".");
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or BusinessCentralApiException or IOException or JsonException or OperationCanceledException or InvalidOperationException)
            { warn("[Feedback] Storage failed for " + submission.Id.ToString("D") + " (" + ex.GetType().Name + ")."); Result(peer, account, current, submission.Id, false, "storage_failed"); }
            finally { Release(current); }
        });
    }
    public Task History(IServicePeer peer, byte[] data)
    {
        // Unlike Submit, an account that is only whitespace is also refused here.
        if (peer is null || !peer.Authenticated || string.IsNullOrWhiteSpace(peer.Account)) return null;
        var account = peer.Account; FeedbackHistoryRequest request;
        // Malformed history requests get no reply, unlike malformed submissions.
        try { request = FeedbackProtocol.DecodeHistoryRequest(data ?? []); } catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException or System.Text.DecoderFallbackException or ArgumentException) { return null; }
        // The reply echoes the request id and offset, so even a rejection can be matched to its
        // request by the client.
        var reply = new FeedbackHistoryResponse { RequestId = request.RequestId, Offset = request.Offset }; CancellationToken token; Func<IFeedbackStorage> factory; int current;
        lock (gate)
        {
            current = epoch;
            if (storage is null || lifetime is null || lifetime.IsCancellationRequested) { HistoryReply(peer, account, current, reply, "unavailable"); return null; }
            var time = now();
            if (lastHistory.TryGetValue(account, out var previous) && (time - previous).TotalSeconds < HistoryIntervalSeconds) { HistoryReply(peer, account, current, reply, "rate_limit"); return null; }
            if (active >= MaxActive) { HistoryReply(peer, account, current, reply, "busy"); return null; }
            active++; lastHistory[account] = time; token = lifetime.Token; factory = storage;
        }
        return Task.Run(async () =>
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); using var store = factory();
                timeout.CancelAfter(HistoryTimeout);
                var page = await store.ListOwnAsync(account, request, timeout.Token).ConfigureAwait(false);
                // The page's own Error is passed through, and null becomes an empty string.
                HistoryReply(peer, account, current, page, page.Error ?? "");
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or BusinessCentralApiException or IOException or JsonException or OperationCanceledException or InvalidOperationException or ArgumentException or FormatException)
            { warn("[Feedback] History failed (" + ex.GetType().Name + ")."); reply.Items.Clear(); reply.HasMore = false; HistoryReply(peer, account, current, reply, "storage_failed"); }
            finally { Release(current); }
        });
    }
    /// <summary>
    /// Decrements only when the job's epoch is still current, because Stop has already reset active
    /// for a newer run.
    /// </summary>
    private void Release(int run) { lock (gate) if (epoch == run) active--; }
    private void Result(IServicePeer peer, string account, int run, Guid id, bool stored, string error)
        => Queue(peer, account, run, ServiceReply.FeedbackResult, FeedbackProtocol.EncodeResult(new FeedbackResult { Id = id, Stored = stored, Error = error }));
    private void HistoryReply(IServicePeer peer, string account, int run, FeedbackHistoryResponse response, string error)
    { response.Error = error; Queue(peer, account, run, ServiceReply.FeedbackHistory, FeedbackProtocol.EncodeHistoryResponse(response)); }
    /// <summary>
    /// The epoch check runs under gate, so no reply from an old run can be enqueued after Stop has
    /// emptied the queue.
    /// </summary>
    private void Queue(IServicePeer peer, string account, int run, ServiceReply kind, byte[] payload)
    { lock (gate) { if (run != epoch || replies.Count >= MaxReplies) return; replies.Enqueue(new PendingReply(peer, account, run, kind, payload)); } }
    private sealed class PendingReply(IServicePeer peer, string account, int epoch, ServiceReply kind, byte[] payload)
    { public IServicePeer Peer { get; } = peer; public string Account { get; } = account; public int Epoch { get; } = epoch; public ServiceReply Kind { get; } = kind; public byte[] Payload { get; } = payload; }
}
