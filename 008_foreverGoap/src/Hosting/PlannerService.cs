using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using forever.Goap.Agents;
using forever.Goap.Protocol;
using forever.RuntimeSupport;

namespace forever.Goap.Hosting;

/// <summary>
/// Passive planner service (ADR-008/032). It dials the host — never
/// the reverse — takes ownership of the units the host leases to it,
/// and returns decisions over the same connection. Every lease is
/// dropped when the link is lost, and a hello is sent again on every
/// reconnect. A unit is queued at most once at a time, so decisions
/// for one unit never run concurrently.
/// </summary>
public sealed class PlannerService : IDisposable
{
    /// <summary>
    /// Keyed by the unit key as the host sends it, compared ordinally. A slot removed from here is
    /// always marked Revoked first.
    /// </summary>
    private readonly ConcurrentDictionary<string, UnitSlot> slots = new(StringComparer.Ordinal);
    /// <summary>
    /// Each slot is in this queue at most once at a time, because of the Scheduled flag.
    /// CompleteAdding in Dispose ends every worker's loop.
    /// </summary>
    private readonly BlockingCollection<UnitSlot> ready = new();
    private readonly AgentBrains brains;
    private readonly PlannerServiceOptions options;
    private readonly Action<string> log;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly List<Thread> workers = new();
    private readonly ProcessTelemetry processTelemetry = new();
    private readonly object processGate = new();
    private Thread? connector;
    private volatile AgentChannel? channel;
    private volatile bool running;
    /// <summary>
    /// Clock milliseconds of the last message of any kind from the host. It is reset on each dial.
    /// </summary>
    private long lastSeenMs;
    private long factsReceived;
    private long factsSuperseded;
    private long decideTicks;
    private long decideCount;
    private long connects;
    private int busyWorkers;
    private double nextProcessSample;
    private bool disposed;

    public string Mode { get; private set; } = "";

    public PlannerService(AgentBrains brains, PlannerServiceOptions? options = null, Action<string>? log = null)
    {
        this.brains = brains;
        this.options = options ?? new PlannerServiceOptions();
        this.log = log ?? (_ => { });
    }

    public string ServiceId => options.ServiceId;
    public bool Connected { get; private set; }
    public int LeasedUnits => slots.Count(s => !s.Value.Revoked);
    public IReadOnlyCollection<string> LeasedKeys => slots
        .Where(s => !s.Value.Revoked).Select(s => s.Key).ToList();
    public long Connects => Interlocked.Read(ref connects);
    public BrainMetrics Metrics => brains.Metrics;

    /// <summary>Echo-side telemetry source: local values only.</summary>
    public IReadOnlyDictionary<string, double> Snapshot() => BuildMetrics().Values;

    public void Start()
    {
        if (disposed) throw new ObjectDisposedException(nameof(PlannerService));
        if (running) return;
        running = true;
        // At least one worker, even if the options ask for zero or fewer; the hello and the
        // metrics use the same value.
        int count = Math.Max(1, options.Workers);
        for (int i = 0; i < count; i++)
        {
            var worker = new Thread(WorkerLoop) { IsBackground = true, Name = $"goap-planner-{i}" };
            workers.Add(worker);
            worker.Start();
        }
        connector = new Thread(ConnectLoop) { IsBackground = true, Name = "goap-planner-connect" };
        connector.Start();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (running)
        {
            running = false;
            // Close the link first, then complete the queue so that GetConsumingEnumerable returns
            // and the workers exit. The joins are bounded; the threads are background ones.
            channel?.Close();
            ready.CompleteAdding();
            foreach (var worker in workers) worker.Join(2000);
            connector?.Join(2000);
        }
        // The lock is needed because BuildMetrics may be sampling on the connector thread or
        // through Snapshot.
        lock (processGate) processTelemetry.Dispose();
    }

    /// <summary>
    /// Dial the host, and once connected keep the link alive (heartbeat,
    /// metric report) and notice its loss — then dial again. The service
    /// stays up for the host's whole lifetime, and a host restart is just
    /// another reconnect.
    /// </summary>
    private void ConnectLoop()
    {
        double nextMetrics = 0;
        double nextHeartbeat = 0;
        while (running)
        {
            // The volatile field is read once, so the closed check and Lost act on the same
            // channel.
            var current = channel;
            if (current == null || current.IsClosed)
            {
                if (current != null) Lost();
                if (!TryConnect())
                {
                    Sleep(options.ReconnectSeconds);
                    continue;
                }
            }
            double now = clock.Elapsed.TotalSeconds;
            // Only checked after a welcome was accepted. With HostTimeoutSeconds = 10, more than
            // 10000 ms of silence closes the link.
            if (Connected && clock.ElapsedMilliseconds - Interlocked.Read(ref lastSeenMs)
                > options.HostTimeoutSeconds * 1000.0)
            {
                // Nothing heard from the host for too long: drop the
                // link and take the next dial.
                log($"[GOAP] host {options.Host}:{options.Port} timed out");
                channel?.Close();
            }
            if (now >= nextHeartbeat)
            {
                // Both timers start at 0, so the first pass sends a heartbeat and a report at
                // once. They are not reset on reconnect.
                nextHeartbeat = now + options.HeartbeatSeconds;
                channel?.Send(new HeartbeatMessage { SentAtMs = clock.ElapsedMilliseconds });
            }
            if (now >= nextMetrics)
            {
                nextMetrics = now + options.MetricsIntervalSeconds;
                channel?.Send(BuildMetrics());
            }
            // The 50 ms poll sets the timing precision of heartbeats, reports and the timeout
            // check.
            Thread.Sleep(50);
        }
    }

    private bool TryConnect()
    {
        try
        {
            var tcp = new TcpClient();
            tcp.Connect(options.Host, options.Port);
            var link = new AgentChannel(tcp, OnMessage, (_, err) =>
            {
                if (err != null && running) log($"[GOAP] host connection closed: {err.Message}");
            });
            // Reset before publishing, so that a time left over from the previous link cannot
            // count as silence on this one.
            Interlocked.Exchange(ref lastSeenMs, clock.ElapsedMilliseconds);
            // Published before Start, so that decisions made for the first messages find a link to
            // send on.
            channel = link;
            link.Start("goap-planner");
            link.Send(new HelloMessage
            {
                ServiceId = options.ServiceId,
                Roles = options.Roles.ToList(),
                Workers = Math.Max(1, options.Workers),
                CatalogVersion = brains.Catalog.Version,
            });
            return true;
        }
        catch (Exception ex)
        {
            // Connects counts accepted welcomes. This message is logged only until the first one,
            // not on every failed redial.
            if (Connects == 0) log($"[GOAP] waiting for host {options.Host}:{options.Port} ({ex.Message})");
            return false;
        }
    }

    private void Lost()
    {
        if (Connected) log($"[GOAP] lost host {options.Host}:{options.Port}; dropping {slots.Count} leases and reconnecting");
        Connected = false;
        channel = null;
        // Marked before clearing, so a worker still holding a slot sends nothing and does not
        // queue it again.
        foreach (var slot in slots.Values) slot.Revoked = true;
        slots.Clear();
        brains.ForgetPendingCommands();
    }

    private void OnMessage(AgentChannel source, AgentMessage message)
    {
        // Any message, not only a heartbeat, proves the host is alive.
        Interlocked.Exchange(ref lastSeenMs, clock.ElapsedMilliseconds);
        switch (message)
        {
            case WelcomeMessage welcome:
                if (!welcome.Accepted)
                {
                    log($"[GOAP] host rejected service '{options.ServiceId}': {welcome.Reason}");
                    source.Close();
                    break;
                }
                Connected = true;
                Mode = welcome.Mode;
                Interlocked.Increment(ref connects);
                log($"[GOAP] service '{options.ServiceId}' joined host '{welcome.HostId}' (mode {welcome.Mode}, {options.Workers} workers, roles {(options.Roles.Count == 0 ? "all" : string.Join(",", options.Roles))})");
                break;
            case AssignMessage assign:
                // Revokes are applied before grants, so an assign that revokes and re-grants one
                // key ends with the new lease.
                foreach (var key in assign.Revoked)
                    if (slots.TryRemove(key, out var gone)) gone.Revoked = true;
                foreach (var lease in assign.Granted)
                {
                    // A re-grant replaces the slot. The old one is revoked, so its queued work is
                    // dropped, and facts carrying the old epoch no longer match.
                    if (slots.TryRemove(lease.Key, out var old)) old.Revoked = true;
                    slots[lease.Key] = new UnitSlot { Key = lease.Key, Epoch = lease.Epoch };
                }
                break;
            case FactsMessage facts:
                Interlocked.Increment(ref factsReceived);
                // Facts for units not leased here are counted but not decided.
                if (!slots.TryGetValue(facts.UnitKey, out var slot)) break;
                if (slot.Epoch != facts.Epoch) break; // lease moved on; the host re-leased this unit
                // Bounded work per unit: only the freshest snapshot is
                // kept. Deciding an old one would act on a world that is
                // already gone.
                if (Interlocked.Exchange(ref slot.Latest, facts) != null)
                    Interlocked.Increment(ref factsSuperseded);
                Schedule(slot);
                break;
            case ResultMessage result:
                if (!slots.TryGetValue(result.UnitKey, out var owner))
                {
                    // Not ours to decide; still hand the result to the brain.
                    brains.OnResult(result, 0);
                    break;
                }
                // Results are queued on the slot so that the same serial pass folds them in before
                // its next decision.
                owner.Results.Enqueue(result);
                Schedule(owner);
                break;
        }
    }

    /// <summary>Queue an owned unit for its worker, once.</summary>
    private void Schedule(UnitSlot slot)
    {
        // Only the caller that flips Scheduled from 0 to 1 queues the slot; the worker clears it
        // when done.
        if (Interlocked.CompareExchange(ref slot.Scheduled, 1, 0) != 0) return;
        // Add throws InvalidOperationException once CompleteAdding has run.
        try { ready.Add(slot); }
        // Disposal can race a message in flight; the service is
        // shutting down, so dropping the work is the correct outcome.
        catch (InvalidOperationException) { }
    }

    private void WorkerLoop()
    {
        try
        {
            foreach (var slot in ready.GetConsumingEnumerable())
            {
                Interlocked.Increment(ref busyWorkers);
                try { Process(slot); }
                catch (Exception ex) { log($"[GOAP] planning unit {slot.Key} failed: {ex}"); }
                finally
                {
                    Interlocked.Decrement(ref busyWorkers);
                    // The flag is cleared before the re-check. Clearing it after would lose work:
                    // a message arriving in between would see the flag set and skip queuing.
                    Volatile.Write(ref slot.Scheduled, 0);
                    // Work that arrived while this unit was being
                    // decided would otherwise wait for the next
                    // message; pick it up now.
                    if ((Volatile.Read(ref slot.Latest) != null || !slot.Results.IsEmpty)
                        && !slot.Revoked) Schedule(slot);
                }
            }
        }
        catch (ObjectDisposedException) { } // shutdown
    }

    /// <summary>
    /// One bounded unit of work: fold any finished commands into the
    /// brain, decide for the freshest snapshot, send the intents back.
    /// </summary>
    private void Process(UnitSlot slot)
    {
        // Results are folded with the hours of the last decided snapshot, before the new one is
        // taken.
        while (slot.Results.TryDequeue(out var result))
            brains.OnResult(result, slot.LastHours);
        // Take and clear in one step; a snapshot arriving after this stays for the next pass.
        var facts = Interlocked.Exchange(ref slot.Latest, null);
        // On a revoked slot, pending results are still folded in, but no decision is made.
        if (facts == null || slot.Revoked) return;
        slot.LastHours = facts.ElapsedHours;

        long started = Stopwatch.GetTimestamp();
        var intents = brains.Decide(facts);
        // Stopwatch ticks; BuildMetrics converts them to milliseconds.
        Interlocked.Add(ref decideTicks, Stopwatch.GetTimestamp() - started);
        Interlocked.Increment(ref decideCount);

        var link = channel;
        // Checked again, because the lease or the link may have been dropped while Decide ran.
        if (link == null || slot.Revoked) return;
        foreach (var intent in intents) link.Send(intent);
    }

    // ------------------------------------------------------- reporting

    private MetricsMessage BuildMetrics()
    {
        var message = new MetricsMessage { ServiceId = options.ServiceId };
        lock (processGate)
        {
            // Process counters are sampled at most once per second, however often metrics are
            // built.
            if (clock.Elapsed.TotalSeconds >= nextProcessSample)
            {
                processTelemetry.Sample();
                nextProcessSample = clock.Elapsed.TotalSeconds + 1.0;
            }
            foreach (var pair in processTelemetry.Metrics()) message.Values[pair.Key] = pair.Value;
            // Seconds since the last sample. Sampled at 12.0 with next at 13.0, a report at 12.4
            // gives 0.4.
            message.Values["process_sample_age_s"] = Math.Max(0, clock.Elapsed.TotalSeconds - (nextProcessSample - 1.0));
        }
        var brainMetrics = brains.Metrics;
        long calls = Interlocked.Read(ref decideCount);
        message.Values["workers"] = Math.Max(1, options.Workers);
        message.Values["busy_workers"] = Volatile.Read(ref busyWorkers);
        message.Values["units"] = LeasedUnits;
        message.Values["queue"] = ready.Count;
        message.Values["facts"] = Interlocked.Read(ref factsReceived);
        message.Values["facts_superseded"] = Interlocked.Read(ref factsSuperseded);
        message.Values["decide_calls"] = calls;
        // ticks × 1000 / Frequency / calls. At 10,000,000 ticks per second, 50,000,000 ticks over
        // 100 calls gives 50 ms.
        message.Values["decide_ms_avg"] = calls == 0
            ? 0
            : Math.Round(Interlocked.Read(ref decideTicks) * 1000.0 / Stopwatch.Frequency / calls, 3);
        message.Values["plans"] = brainMetrics.Plans;
        message.Values["plan_ms_total"] = Math.Round(brainMetrics.PlanMilliseconds, 1);
        message.Values["expanded_nodes"] = brainMetrics.ExpandedNodes;
        message.Values["intents"] = brainMetrics.Intents;
        message.Values["plan_failures"] = brainMetrics.Failures;
        message.Values["intents_held_unprocessed"] = brainMetrics.HeldUnprocessedIntents;
        return message;
    }

    private void Sleep(double seconds)
    {
        // Sleeps in chunks of up to 100 ms so that Dispose is noticed quickly; 0.25 s sleeps 100,
        // 100, then 50. Zero or less does not sleep.
        int remaining = (int)(seconds * 1000);
        while (running && remaining > 0)
        {
            Thread.Sleep(Math.Min(remaining, 100));
            remaining -= 100;
        }
    }

    private sealed class UnitSlot
    {
        public string Key = "";
        /// <summary>
        /// Facts carrying any other epoch are ignored.
        /// </summary>
        public long Epoch;
        public FactsMessage? Latest;
        public double LastHours;
        /// <summary>
        /// 0 or 1; it is an int so that Interlocked can flip it.
        /// </summary>
        public int Scheduled;
        public volatile bool Revoked;
        public readonly ConcurrentQueue<ResultMessage> Results = new();
    }
}
