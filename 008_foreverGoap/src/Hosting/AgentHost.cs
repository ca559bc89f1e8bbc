/*
 * Runs an authoritative simulation on one dedicated thread and talks to planner services over TCP.
 * Connection threads only turn received frames into closures on a concurrent inbox, and the
 * simulation thread drains that inbox between world ticks. After each tick it refreshes unit
 * assignments, facts, periodic saves, heartbeats and the published view and dashboard. Store
 * writes run on thread-pool tasks chained into ordered lanes, and their completions come back
 * through a second queue. When the world opens a durable checkpoint, intake and regular ticks
 * pause until the write is confirmed, so callers construct the host, call Start, optionally
 * WaitLoaded, and finish with Stop or Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Agents;
using forever.Goap.Protocol;

namespace forever.Goap.Hosting
{
	/// <summary>
	/// The authoritative settlement server. Owns the world and its store, runs the on-line
	/// simulation clock, and serves planner services over TCP. Planner services reason about units
	/// and send orders only; all simulation state changes are made here.
	///
	/// Simulation-owned state is mutated exclusively by the simulation thread. Connection threads
	/// read frames here and hand them over as closures processed inside the next tick.
	/// </summary>
	public sealed class AgentHost : IDisposable
	{
		/// <summary>
		/// Hello rejects any service whose protocol version differs from this exact value; no range
		/// of versions is accepted.
		/// </summary>
		private const int SupportedProtocolVersion = 13;

		/// <summary>
		/// Set from the listener's bound endpoint in Start, so a configured port of 0 reports the
		/// port the OS picked; it reads 0 before Start.
		/// </summary>
		public int Port { get; private set; }
		public PartitionMode Mode => options.Mode;
		/// <summary>
		/// Turns true after the first successful LoadStore and stays true.
		/// </summary>
		public bool Loaded => loaded.IsSet;
		/// <summary>
		/// Both are replaced by the simulation thread through volatile fields, so other threads
		/// read the latest reference; they are null until the first publish.
		/// </summary>
		public AgentWorldView LatestView => latestView;
		public GoapDashboardPacket LatestDashboard => latestDashboard;

		/// <summary>
		/// Adds the Stopwatch ticks since the last mark into one counter and moves the mark, so
		/// successive calls split a loop iteration into contiguous segments. Example: mark 100, now
		/// 160 gives total += 60 and mark = 160.
		/// </summary>
		private static void Stage(ref long total, ref long stage)
		{
			long now = Stopwatch.GetTimestamp();
			total += now - stage;
			stage = now;
		}

		/// <summary>
		/// Converts cumulative Stopwatch ticks to milliseconds rounded to 0.1; with Frequency
		/// 10,000,000 a total of 25,000,000 gives 2500.0. The totals are never reset, so they grow
		/// for the life of the host.
		/// </summary>
		private static double StageMs(long total)
		{
			return Math.Round(total * 1000.0 / Stopwatch.Frequency, 1);
		}

		private readonly AgentWorld world;
		private readonly ISettlementStore store;
		private readonly AgentHostOptions options;
		private readonly Action<string> log;
		private readonly PartitionDirectory directory;
		/// <summary>
		/// Filled by Post, PostPersistentMutation and the connection callbacks; drained only on the
		/// simulation thread, which is what keeps world and session state single-threaded.
		/// </summary>
		private readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
		/// <summary>
		/// Persistence tasks post their world-touching follow-ups here so flags like Dirty and
		/// persistenceMutationPreparing change only on the simulation thread, or in Stop after that
		/// thread has exited.
		/// </summary>
		private readonly ConcurrentQueue<Action> persistenceCompletions = new ConcurrentQueue<Action>();
		/// <summary>
		/// Holds only sessions whose Hello was accepted, keyed by their unique id.
		/// </summary>
		private readonly Dictionary<string, ServiceSession> sessions = new Dictionary<string, ServiceSession>(StringComparer.Ordinal);
		/// <summary>
		/// Maps an accepted command to the session that sent it so later results raised by the
		/// world reach that session; RouteResult drops the entry once a non-accepted result
		/// arrives.
		/// </summary>
		private readonly Dictionary<Guid, string> commandOwner = new Dictionary<Guid, string>();
		/// <summary>
		/// Accepted intent results withheld while a checkpoint is pending, keyed by the checkpoint
		/// token they wait on.
		/// </summary>
		private readonly Dictionary<long, DeferredCommandResponse> deferredCheckpointResponses = new Dictionary<long, DeferredCommandResponse>();
		/// <summary>
		/// Count per rejection reason, published as "reject:" dashboard metrics.
		/// </summary>
		private readonly Dictionary<string, long> rejectReasons = new Dictionary<string, long>(StringComparer.Ordinal);
		/// <summary>
		/// Per unit key, what was last sent: owner, partition epoch, facts change version and world
		/// hours. SendFacts uses it to skip unchanged units, and UpdatePartition prunes keys whose
		/// units are gone.
		/// </summary>
		private readonly Dictionary<string, (string Owner, long Epoch, long? Version, double Hours)> sentFacts = new Dictionary<string, (string Owner, long Epoch, long? Version, double Hours)>(StringComparer.Ordinal);
		/// <summary>
		/// Guards swapping the two lane tails and the queue-wait statistics written from pool
		/// threads.
		/// </summary>
		private readonly object persistenceQueueGate = new object();
		/// <summary>
		/// Set when a checkpoint write finishes or Stop runs, so the simulation loop's idle wait
		/// during a pending checkpoint ends early.
		/// </summary>
		private readonly AutoResetEvent checkpointCompletedWake = new AutoResetEvent(false);
		private readonly Stopwatch clock = Stopwatch.StartNew();
		/// <summary>
		/// Signalled once by a successful LoadStore; WaitLoaded blocks on it.
		/// </summary>
		private readonly ManualResetEventSlim loaded = new ManualResetEventSlim(false);
		/// <summary>
		/// Ring of the latest 2048 loop durations in milliseconds, used for dashboard percentiles.
		/// </summary>
		private readonly double[] tickLatencySamples = new double[2048];
		/// <summary>
		/// Each persistence operation is chained after the current tail of its lane, so operations
		/// in one lane run one at a time in enqueue order.
		/// </summary>
		private Task persistenceTail = Task.CompletedTask;
		private Task checkpointPersistenceTail = Task.CompletedTask;
		private TcpListener listener;
		private Thread simThread;
		private Thread acceptThread;
		private volatile bool running;
		/// <summary>
		/// Last facts sequence number handed out; the next batch starts at sequence + 1.
		/// </summary>
		private long sequence;
		/// <summary>
		/// Token of the checkpoint write in flight, or 0 when none. completedCheckpointId and
		/// completedCheckpointStatus record the last finished write and its status as an int.
		/// </summary>
		private long activeCheckpointId;
		private long completedCheckpointId;
		private int completedCheckpointStatus;
		/// <summary>
		/// Persistence operations enqueued but not yet finished; SaveAsync does nothing while it is
		/// nonzero.
		/// </summary>
		private int persistenceBacklog;
		private int persistenceBacklogHighWater;
		private double lastPersistenceQueueWaitMs;
		private double maxPersistenceQueueWaitMs;
		private double lastCheckpointMs;
		private long checkpointsCompleted;
		private long savesSuperseded;
		private long regularTicks;
		private long checkpointResumeTicks;
		private int tickLatencyCount;
		private int tickLatencyIndex;
		/// <summary>
		/// True from the pre-mutation save being queued until its completion runs; while set, the
		/// inbox is not drained and the world is not ticked.
		/// </summary>
		private bool persistenceMutationPreparing;
		/// <summary>
		/// Once set, nothing in this class clears it; intake, saves and final snapshots stop until
		/// restart.
		/// </summary>
		private bool persistenceFaulted;
		private bool loadSucceeded;
		/// <summary>
		/// A mutation admitted after its pre-save succeeded; retried every 3 seconds until it
		/// returns true, and while set no regular tick runs.
		/// </summary>
		private Func<AgentWorld, bool> persistentMutation;
		private double nextMutationAttempt;
		/// <summary>
		/// Exponential moving average of loop time in milliseconds; tickMsMax is the maximum since
		/// the previous dashboard.
		/// </summary>
		private double tickMsAverage;
		private double tickMsMax;
		private double lastSaveMs;
		private double storeLoadMs;
		private double worldRehydrateMs;
		/// <summary>
		/// World hours at the last full view, reported as ElapsedHours on dashboards built from
		/// that view.
		/// </summary>
		private double lastPublishedViewHours;
		private long stageInbox, stageWorld, stagePartition, stageFacts, stageSave, stageView;
		private long ticks, factsSent, factsSkipped, intentsAccepted, intentsRejected, intentsDroppedClosedSession, resultsRouted, saves, saveErrors;
		private volatile AgentWorldView latestView;
		private volatile GoapDashboardPacket latestDashboard;

		/// <summary>
		/// Validates options, wraps the logger and registers the host's callbacks on the world, so
		/// the world reports results, diagnostics and checkpoint requests back here.
		/// </summary>
		public AgentHost(AgentWorld world, ISettlementStore store, AgentHostOptions options = null, Action<string> log = null)
		{
			this.world = world;
			this.store = store;
			this.options = options ?? new AgentHostOptions();
			// NaN, infinity, zero or a negative FactsMaxStaleHours throws; null options are
			// replaced by defaults before this check runs.
			if (double.IsNaN(this.options.FactsMaxStaleHours) || double.IsInfinity(this.options.FactsMaxStaleHours) || this.options.FactsMaxStaleHours <= 0)
				throw new ArgumentOutOfRangeException(nameof(options), "FactsMaxStaleHours must be finite and positive.");
			// A null logger becomes a no-op. Otherwise each message is timed under the
			// DiagnosticOutput stage when world.Performance is non-null; a using over null does
			// nothing.
			this.log = log == null
				? (Action<string>)(_ => { })
				: message =>
				{
					using (world.Performance?.Measure(SimulationStage.DiagnosticOutput))
						log(message);
				};
			// Splits the world into units and assigns them to services according to Mode and
			// BucketSize.
			directory = new PartitionDirectory(this.options.Mode, this.options.BucketSize);
			// Results the world raises after a command was accepted are routed through
			// RouteResult.
			world.ResultReady += RouteResult;
			world.Diagnostics = this.log;
			world.CheckpointTrace = this.options.CheckpointTrace;
			world.ConfigureCheckpointBatching(true);
			// The world asks the host to make a snapshot durable through this callback and keeps
			// its checkpoint pending until the callback returns a final status.
			world.PersistenceCheckpoint = CheckpointDomainTransition;
			if (store is JournaledSettlementStore journaledStore) journaledStore.Performance = world.Performance;
		}

		/// <summary>
		/// A second call returns at once. The listener is bound before the threads start, so Port
		/// is valid when Start returns; an invalid BindAddress makes IPAddress.Parse throw.
		/// </summary>
		public void Start()
		{
			if (running) return;
			running = true;
			listener = new TcpListener(IPAddress.Parse(options.BindAddress), options.Port);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			simThread = new Thread(SimulationLoop) { IsBackground = true, Name = "goap-host-sim" };
			acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "goap-host-accept" };
			simThread.Start();
			acceptThread.Start();
			log($"[GOAP] host '{options.HostId}' listening on {options.BindAddress}:{Port} (mode {options.Mode.ToString().ToLowerInvariant()})");
		}

		/// <summary>
		/// Returns false on timeout; if the store keeps failing, the simulation retries every 30
		/// seconds and this keeps returning false.
		/// </summary>
		public bool WaitLoaded(TimeSpan timeout)
		{
			return loaded.Wait(timeout);
		}

		/// <summary>Run a closure against the world inside the next tick.</summary>
		public void Post(Action<AgentWorld> action)
		{
			inbox.Enqueue(() => action(world));
		}

		/// <summary>
		/// Apply a public mutation only after the current state is durable.
		/// </summary>
		public void PostPersistentMutation(Func<AgentWorld, bool> mutation, Action<string> refused)
		{
			inbox.Enqueue(() =>
			{
				if (!loadSucceeded || store == null || persistenceFaulted)
				{
					refused("authority_unavailable");
					return;
				}
				// Pauses inbox drains and ticks, so nothing changes the world between the snapshot
				// and the decision to admit the mutation.
				persistenceMutationPreparing = true;
				AgentWorldSnapshot snapshot = world.Snapshot();
				// Cleared so a periodic save does not rewrite this snapshot; restored below if the
				// save fails.
				world.Dirty = false;
				// The completion is posted back to persistenceCompletions, so the flag and field
				// changes happen on the simulation thread at the start of a later iteration.
				EnqueuePersistence(() => store.Save(snapshot), error => persistenceCompletions.Enqueue(() =>
				{
					persistenceMutationPreparing = false;
					if (error != null)
					{
						world.Dirty = true;
						refused("authority_unavailable");
						return;
					}
					persistentMutation = mutation;
					// An attempt time of 0 lets the first attempt run on the next iteration.
					nextMutationAttempt = 0;
				}), false);
			});
		}

		/// <summary>
		/// The preparing flag is set only when the queued closure runs, so this can read false
		/// right after PostPersistentMutation returns.
		/// </summary>
		public bool HasPendingPersistentMutation => persistentMutation != null || persistenceMutationPreparing;

		public void Dispose()
		{
			Stop(true);
		}

		/// <summary>
		/// Polled by the world with a checkpoint token. The first call for a free slot claims
		/// activeCheckpointId, queues the write and returns Pending, and later calls keep returning
		/// Pending until the write records its result. Example: token 7 with nothing active is
		/// claimed and queued. After the write sets completedCheckpointId to 7 with Durable, the
		/// next call returns Durable and resets active to 0.
		/// </summary>
		private PersistenceCheckpointStatus CheckpointDomainTransition(long checkpointId, AgentWorldSnapshot snapshot)
		{
			if (!loadSucceeded || store == null || persistenceFaulted)
				return PersistenceCheckpointStatus.Failed;
			long completedId = Interlocked.Read(ref completedCheckpointId);
			if (completedId == checkpointId)
			{
				PersistenceCheckpointStatus status = (PersistenceCheckpointStatus)Volatile.Read(ref completedCheckpointStatus);
				// Clears the active slot only if it still holds this token, letting the next token
				// claim it.
				Interlocked.CompareExchange(ref activeCheckpointId, 0, checkpointId);
				if (options.CheckpointTrace) log($"[GOAP] consuming durable checkpoint token={checkpointId} status={status}");
				return status;
			}
			long activeId = Interlocked.Read(ref activeCheckpointId);
			if (activeId == checkpointId) return PersistenceCheckpointStatus.Pending;
			// A different token already in flight waits until that one is consumed above.
			if (activeId != 0) return PersistenceCheckpointStatus.Pending;
			if (Interlocked.CompareExchange(ref activeCheckpointId, checkpointId, 0) != 0)
				return PersistenceCheckpointStatus.Pending;
			Stopwatch durabilityWatch = Stopwatch.StartNew();

			EnqueuePersistence(
				() =>
				{
					if (store is JournaledSettlementStore journaledStore) journaledStore.Checkpoint(snapshot);
					else store.Save(snapshot);
				},
				error =>
				{
					// The status is stored before the id, so a reader that sees the new id through
					// Interlocked.Read also sees its status.
					lastCheckpointMs = durabilityWatch.Elapsed.TotalMilliseconds;
					Interlocked.Increment(ref checkpointsCompleted);
					PersistenceCheckpointStatus result = error == null ? PersistenceCheckpointStatus.Durable : PersistenceCheckpointStatus.Failed;
					Volatile.Write(ref completedCheckpointStatus, (int)result);
					Interlocked.Exchange(ref completedCheckpointId, checkpointId);
					// Ends the simulation loop's idle wait so the checkpoint resumes without
					// waiting out the tick budget.
					checkpointCompletedWake.Set();
					if (error != null) log($"[GOAP] durable construction checkpoint failed: {error.Message}");
				},
				(store as JournaledSettlementStore)?.SupportsConcurrentCheckpoints == true);
			return PersistenceCheckpointStatus.Pending;
		}

		/// <summary>
		/// Stops the listener and the simulation thread, waits for persistence to drain, then runs
		/// leftover completions and decides on a final save. With saveFinal false, timeouts throw
		/// instead of being logged.
		/// </summary>
		public void Stop(bool saveFinal)
		{
			if (!running) return;
			running = false;
			checkpointCompletedWake.Set();
			// Stopping the listener makes the blocking accept throw, and AcceptLoop exits once it
			// sees running is false.
			try { listener?.Stop(); } catch { }
			bool simulationStopped = simThread == null || simThread.Join(5000);
			foreach (ServiceSession session in sessions.Values.ToList()) session.Channel.Close(null);
			// If the simulation thread is still inside an operation, the world may still change,
			// so no final snapshot is written.
			if (!simulationStopped)
			{
				if (!saveFinal) throw new TimeoutException("A persistent host operation is still running; refusing a world wipe.");
				log("[GOAP] host operation still running: final snapshot deliberately suppressed.");
				return;
			}
			Task persistence;
			// Captures both lane tails under the gate so no operation enqueued before this point
			// is missed.
			lock (persistenceQueueGate) persistence = Task.WhenAll(persistenceTail, checkpointPersistenceTail);
			if (!persistence.Wait(TimeSpan.FromMinutes(2)))
			{
				if (!saveFinal) throw new TimeoutException("A settlement persistence operation is still running.");
				log("[GOAP] persistence operation still running: final snapshot deliberately suppressed.");
				return;
			}
			// The simulation thread has stopped, so completions it never applied run here.
			while (persistenceCompletions.TryDequeue(out Action completion)) completion();
			if (!saveFinal)
			{
				log("[GOAP] host stopped without saving (state discarded).");
			}
			else if (persistentMutation != null || persistenceMutationPreparing || persistenceFaulted || world.PersistenceCheckpointPending)
			{
				log("[GOAP] unresolved persistence mutation: final snapshot deliberately suppressed.");
			}
			else if (loadSucceeded && store != null && world.Dirty)
			{
				try
				{
					store.Save(world.Snapshot());
					log($"[GOAP] final snapshot saved to {store.Description}");
				}
				catch (Exception ex)
				{
					log($"[GOAP] final save failed: {ex.Message}");
				}
			}
		}

		// ------------------------------------------------------------------
		// Threads
		// ------------------------------------------------------------------

		private void AcceptLoop()
		{
			// Accepts clients until Stop. Accept errors sleep 100 ms while still running, which
			// covers the listener being stopped by TripPersistenceFault.
			while (running)
			{
				TcpClient client;
				try
				{
					client = listener.AcceptTcpClient();
				}
				catch
				{
					if (running) Thread.Sleep(100);
					continue;
				}
				// Each connection gets a session that stays unregistered until an accepted Hello.
				var session = new ServiceSession { LastSeenMs = clock.ElapsedMilliseconds };
				var channel = new AgentChannel(
					client,
					(c, m) =>
					{
						// LastSeenMs is refreshed when a frame arrives, not when the simulation
						// handles it, so a slow loop does not make an active service look idle to
						// Heartbeat.
						Interlocked.Exchange(ref ((ServiceSession)c.Tag).LastSeenMs, clock.ElapsedMilliseconds);
						inbox.Enqueue(() => Handle((ServiceSession)c.Tag, m));
					},
					(c, ex) => inbox.Enqueue(() => Disconnected((ServiceSession)c.Tag, ex)));
				// The tag is set before channel.Start so callbacks can find the session.
				channel.Tag = session;
				session.Channel = channel;
				channel.Start("goap-host-" + channel.Remote);
			}
		}

		/// <summary>
		/// Each iteration applies persistence completions, then either resumes a confirmed
		/// checkpoint, or drains the inbox and does one of three things: attempts a persistent
		/// mutation, retries the load, or ticks. After a tick that leaves no checkpoint pending or
		/// fault, it runs due interval work, then heartbeat and view publishing. It then sleeps out
		/// the rest of the tick budget.
		/// </summary>
		private void SimulationLoop()
		{
			// The store is read first so the world runs with its saved state.
			LoadStore();
			// Everything but saves is due on the first iteration; the first periodic save waits
			// SaveIntervalSeconds.
			double nextFacts = 0, nextPartition = 0, nextView = 0, nextDashboard = 0, nextSave = options.SaveIntervalSeconds, nextHeartbeat = 0;
			double nextStoreRetry = 30, nextCheckpointDiagnostic = 0;
			long loggedCheckpointToken = 0, loggedResumeFailureToken = 0;
			// TickHz is clamped to at least 1; 20 Hz gives a 0.05 second budget.
			double tickBudget = 1.0 / Math.Max(1, options.TickHz);
			while (running)
			{
				double now = clock.Elapsed.TotalSeconds;
				try
				{
				// Completions are applied first so the flags tested below reflect finished
				// persistence work.
				long stageClock = Stopwatch.GetTimestamp();
				while (persistenceCompletions.TryDequeue(out Action completion)) completion();
				// An open durable-admission token owns the world exclusively. No queued mutation,
				// schedule, status update, view or save may interleave.
				if (world.PersistenceCheckpointPending && now >= nextCheckpointDiagnostic)
				{
					// While the world waits on a checkpoint, this diagnostic is logged at most
					// every 30 seconds.
					nextCheckpointDiagnostic = now + 30;
					log($"[GOAP] simulation waiting for durable checkpoint token={world.PendingCheckpointToken} owner={world.PendingCheckpointResidentId} completed={Interlocked.Read(ref completedCheckpointId)} active={Interlocked.Read(ref activeCheckpointId)} persistence_backlog={Volatile.Read(ref persistenceBacklog)}");
				}
				bool resumedCheckpoint = false;
				bool ticked = false;
				// Resume path, taken only once the write for the pending token has finished.
				// Ticking with processInbox false lets the world consume the result through
				// CheckpointDomainTransition. Setting ticked keeps the inbox drain and the regular
				// tick out of this iteration.
				if (world.PersistenceCheckpointPending)
				{
					long checkpointId = world.PendingCheckpointToken;
					if (Interlocked.Read(ref completedCheckpointId) == checkpointId)
					{
						// The normal view publish is blocked while a checkpoint is pending, so a
						// confirmed checkpoint publishes here.
						if ((PersistenceCheckpointStatus)Volatile.Read(ref completedCheckpointStatus) == PersistenceCheckpointStatus.Durable && now >= nextView)
						{
							nextView = now + options.ViewIntervalSeconds;
							nextDashboard = nextView;
							PublishView();
						}
						if (options.CheckpointTrace && loggedCheckpointToken != checkpointId)
						{
							loggedCheckpointToken = checkpointId;
							log($"[GOAP] resuming durable checkpoint token={checkpointId} status={(PersistenceCheckpointStatus)Volatile.Read(ref completedCheckpointStatus)}");
						}
						Stage(ref stageInbox, ref stageClock);
						world.Tick(processInbox: false);
						Stage(ref stageWorld, ref stageClock);
						checkpointResumeTicks++;
						ticks++;
						ticked = true;
						resumedCheckpoint = true;
						// Once the world reports this token resolved, the withheld intent result
						// is sent or rejected, and a failed checkpoint trips the host fault.
						if (world.LastResolvedCheckpointToken == checkpointId)
						{
							if (options.CheckpointTrace) log($"[GOAP] durable checkpoint resumed token={checkpointId} pending={world.PendingCheckpointToken}");
							loggedCheckpointToken = 0;
							loggedResumeFailureToken = 0;
							if (world.LastResolvedCheckpointStatus == PersistenceCheckpointStatus.Durable)
								ResolveDeferredCheckpointResponse(checkpointId, true);
							else
							{
								ResolveDeferredCheckpointResponse(checkpointId, false);
								TripPersistenceFault("construction checkpoint failed");
							}
						}
						else if (loggedResumeFailureToken != checkpointId)
						{
							loggedResumeFailureToken = checkpointId;
							log($"[GOAP] durable checkpoint resume did not resolve token={checkpointId} pending={world.PendingCheckpointToken} owner={world.PendingCheckpointResidentId} initial={world.InitialCommandCheckpointPending} state={world.PendingCheckpointResumeState}");
						}
					}
				}
				// Closures run one by one. The loop stops when a persistent mutation is waiting,
				// and the break below stops it when a closure opens a checkpoint, starts a
				// persistent mutation or faults, so later closures wait behind it.
				if (!ticked && !world.PersistenceCheckpointPending &&
					!persistenceFaulted && !persistenceMutationPreparing) while (persistentMutation == null && inbox.TryDequeue(out Action action))
				{
					action();
					// Each closure is reported to the world's scheduler as an external change.
					world.SchedulerNoteExternalChange();
					if (world.PersistenceCheckpointPending || persistenceMutationPreparing || persistenceFaulted) break;
				}
				Stage(ref stageInbox, ref stageClock);
				// Only one of these three branches runs per iteration: a waiting mutation first,
				// then load retries, then the regular tick.
				if (!ticked && !world.PersistenceCheckpointPending &&
					!persistenceFaulted && !persistenceMutationPreparing && persistentMutation != null)
				{
					// A rejected precondition is not an authority failure; retry against the
					// then-current state.
					if (now >= nextMutationAttempt)
					{
						// A mutation returning false is retried 3 seconds later; for example, a
						// refusal at 10 s is tried again at 13 s.
						nextMutationAttempt = now + 3;
						if (persistentMutation(world))
						{
							persistentMutation = null;
							world.SchedulerNoteExternalChange();
						}
					}
				}
				else if (!ticked && !world.PersistenceCheckpointPending &&
					!persistenceFaulted && !persistenceMutationPreparing && !loadSucceeded)
				{
					if (now >= nextStoreRetry)
					{
						// A failed load is retried every 30 seconds, and the world is not ticked
						// meanwhile.
						nextStoreRetry = now + 30;
						LoadStore();
					}
				}
				else if (!ticked && !world.PersistenceCheckpointPending &&
					!persistenceFaulted && !persistenceMutationPreparing && persistentMutation == null && loadSucceeded)
				{
					// Never tick until the saved state is loaded -- a fresh world would replace it.
					world.Tick();
					regularTicks++;
					ticks++;
					ticked = true;
					Stage(ref stageWorld, ref stageClock);
				}
				// Interval work runs only after a tick that left no checkpoint pending or fault.
				// Partition comes before facts so facts go to current owners.
				if (ticked && !world.PersistenceCheckpointPending && !world.PersistenceFaulted)
				{
					if (now >= nextPartition)
					{
						nextPartition = now + options.PartitionIntervalSeconds;
						UpdatePartition();
					}
					Stage(ref stagePartition, ref stageClock);
					if (now >= nextFacts)
					{
						nextFacts = now + options.FactsIntervalSeconds;
						SendFacts();
					}
					Stage(ref stageFacts, ref stageClock);
					if (now >= nextSave)
					{
						nextSave = now + options.SaveIntervalSeconds;
						SaveAsync();
					}
					Stage(ref stageSave, ref stageClock);
				}
				// Mirrors a world-reported fault into the host fault exactly once; an empty reason
				// is replaced with a generic one.
				if (world.PersistenceFaulted && !persistenceFaulted)
					TripPersistenceFault(world.PersistenceFaultReason.Length > 0 ? world.PersistenceFaultReason : "domain checkpoint could not be confirmed");
				// Heartbeats run even while paused, so services still time out during a long
				// checkpoint wait.
				if (now >= nextHeartbeat)
				{
					nextHeartbeat = now + options.HeartbeatSeconds;
					Heartbeat();
				}
				// A full view is skipped while a checkpoint is pending or persistence is faulted.
				// The else branch then refreshes the dashboard from the previously published view,
				// because nextDashboard equals nextView.
				if (now >= nextView && !world.PersistenceCheckpointPending && !persistenceFaulted)
				{
					nextView = now + options.ViewIntervalSeconds;
					nextDashboard = nextView;
					PublishView();
				}
				else if (now >= nextDashboard)
				{
					nextDashboard = now + options.ViewIntervalSeconds;
					// Host metrics are current while the settlement and agent tables and
					// ElapsedHours come from the last full view.
					PublishDashboard(latestView, diagnosticsOnly: true);
				}
				Stage(ref stageView, ref stageClock);
				}
				catch (Exception ex)
				{
					// A tick failure must not end the simulation.
					log($"[GOAP] simulation tick failed: {ex}");
				}
				// Timing covers the whole iteration, including one that failed.
				double elapsed = clock.Elapsed.TotalSeconds - now;
				tickLatencySamples[tickLatencyIndex] = elapsed * 1000.0;
				tickLatencyIndex = (tickLatencyIndex + 1) % tickLatencySamples.Length;
				tickLatencyCount = Math.Min(tickLatencySamples.Length, tickLatencyCount + 1);
				// Weight 0.1 per sample: an average of 10 ms and a sample of 20 ms gives 11 ms.
				tickMsAverage = tickMsAverage * 0.9 + elapsed * 1000.0 * 0.1;
				if (elapsed * 1000.0 > tickMsMax) tickMsMax = elapsed * 1000.0;
				// Budget 50 ms with 12 ms used waits 38 ms; an overrun gives a non-positive wait
				// and no pause.
				int wait = (int)((tickBudget - elapsed) * 1000);
				if (wait > 0)
				{
					// The event wait lets a finished checkpoint wake the loop before the budget
					// ends.
					if (world.PersistenceCheckpointPending) checkpointCompletedWake.WaitOne(wait);
					else Thread.Sleep(wait);
				}
			}
		}

		/// <summary>
		/// A null store loads nothing and still counts as loaded, leaving the world as constructed.
		/// Any exception leaves loadSucceeded false, which keeps the loop from ticking and makes it
		/// retry.
		/// </summary>
		private void LoadStore()
		{
			try
			{
				var watch = Stopwatch.StartNew();
				if (store is JournaledSettlementStore journaledStore) journaledStore.Diagnostics = log;
				AgentWorldSnapshot snapshot = store?.Load();
				double loadElapsed = watch.Elapsed.TotalMilliseconds;
				watch.Restart();
				// The receipt archive is attached before Load, and is null when the store does not
				// provide one.
				world.ReceiptArchive = (store as IWorldCommandReceiptArchiveProvider)?.ReceiptArchive;
				if (snapshot != null) world.Load(snapshot);
				worldRehydrateMs = watch.Elapsed.TotalMilliseconds;
				storeLoadMs = loadElapsed;
				loadSucceeded = true;
				// Repairs made while loading mark the world dirty so the next periodic save writes
				// the repaired layout.
				world.Dirty |= world.LoadRepairs > 0;
				if (world.LoadRepairs > 0)
					log($"[GOAP] layout repaired on load: {world.SettlementsMovedOnLoad} settlement moves, {world.BuildingsQueuedOnLoad} overlapping buildings queued for a new site");
				log(FormattableString.Invariant($"[GOAP] world loaded from {store?.Description ?? "nothing (no store)"}: {world.SettlementCount} settlements, {world.ResidentCount} residents; storeLoad={storeLoadMs:0.00}ms rehydrate={worldRehydrateMs:0.00}ms"));
				loaded.Set();
			}
			catch (Exception ex)
			{
				log($"[GOAP] loading the settlement store failed; simulation paused until it succeeds: {ex.Message}");
			}
		}

		/// <summary>Snapshots only when something changed; writing a quiet world is wasted I/O.</summary>
		private void SaveAsync()
		{
			// Skips when another persistence operation in either lane is outstanding, or while a
			// checkpoint, a mutation pre-save or a fault holds the world.
			if (store == null || !world.Dirty || persistenceBacklog != 0 ||
				world.PersistenceCheckpointPending || persistenceMutationPreparing || persistenceFaulted) return;
			// The capture happens on the tick; IO is handed to the persistence writer so the
			// clock keeps ticking.
			AgentWorldSnapshot snapshot = world.Snapshot();
			// Cleared at capture so changes after the snapshot mark the world dirty again; failed
			// or superseded saves restore it through the completion queue.
			world.Dirty = false;
			var watch = Stopwatch.StartNew();
			// Written on the persistence thread before the completion reads it; both run in the
			// same task.
			bool superseded = false;
			EnqueuePersistence(() =>
			{
				if (store is JournaledSettlementStore journaledStore)
					superseded = !journaledStore.TrySaveLatest(snapshot);
				else store.Save(snapshot);
			}, error =>
			{
				lastSaveMs = watch.Elapsed.TotalMilliseconds;
				// A superseded save is counted separately, not as a save, and the world is
				// re-marked dirty so a later snapshot is written.
				if (error == null && superseded)
				{
					Interlocked.Increment(ref savesSuperseded);
					persistenceCompletions.Enqueue(() => world.Dirty = true);
					log($"[GOAP] periodic save superseded by a newer durable journal boundary: snapshot_revision={snapshot.SnapshotRevision}");
					return;
				}
				if (store is JournaledSettlementStore journaled)
				{
					// Store-local time is total save time minus batch wall time, floored at 0; 120
					// ms minus 80 ms logs 40 ms.
					double localMs = Math.Max(0, journaled.LastSaveDurationMs - journaled.LastSaveBatchMs);
					log($"[GOAP] persistence save: elapsed_ms={lastSaveMs:F1} writes={journaled.LastSaveWrites} failures={journaled.LastSaveFailures} " +
						$"batch_requests={journaled.LastSaveBatchRequests} batch_body_bytes={journaled.LastSaveBatchBytes} " +
						$"batch_wall_ms={journaled.LastSaveBatchMs:F1} batch_request_ms_sum={journaled.LastSaveBatchRequestMs:F1} " +
						$"store_local_ms={localMs:F1} journal_ms={journaled.LastJournalWriteMs:F1} journal_bytes={journaled.LastJournalBytes} " +
						$"status={(error == null ? "confirmed" : "failed")}");
				}
				if (error == null) Interlocked.Increment(ref saves);
				else
				{
					Interlocked.Increment(ref saveErrors);
					log("[GOAP] saving the settlement snapshot failed: " + error.Message);
					persistenceCompletions.Enqueue(() => world.Dirty = true);
				}
			}, false);
		}

		/// <summary>Preserve operation order for the store while removing its latency from the
		/// world tick. Checkpoints use an independent lane when the store supports concurrent
		/// checkpoints.</summary>
		private void EnqueuePersistence(
			Action operation,
			Action<Exception> completed,
			bool checkpointLane = false)
		{
			long enqueued = Stopwatch.GetTimestamp();
			int depth = Interlocked.Increment(ref persistenceBacklog);
			int highWater;
			// Raises the high-water mark only when depth exceeds it; the loop repeats when another
			// thread changed the mark first. Depth 3 over a mark of 2 stores 3.
			do
			{
				highWater = Volatile.Read(ref persistenceBacklogHighWater);
			} while (depth > highWater && Interlocked.CompareExchange(
				ref persistenceBacklogHighWater, depth, highWater) != highWater);
			lock (persistenceQueueGate)
			{
				Task tail = checkpointLane ? checkpointPersistenceTail : persistenceTail;
				// The continuation runs whatever the previous task's outcome was, and operation
				// and completion exceptions are caught, so one failure does not stall later
				// operations in the lane.
				Task next = tail.ContinueWith(_ =>
				{
					lock (persistenceQueueGate)
					{
						// Queue wait is the time from enqueue to this operation starting on a pool
						// thread.
						lastPersistenceQueueWaitMs = (Stopwatch.GetTimestamp() - enqueued) * 1000.0 / Stopwatch.Frequency;
						maxPersistenceQueueWaitMs = Math.Max(maxPersistenceQueueWaitMs, lastPersistenceQueueWaitMs);
					}
					Exception failure = null;
					try { operation(); } catch (Exception ex) { failure = ex; }
					finally { Interlocked.Decrement(ref persistenceBacklog); }
					try { completed(failure); }
					catch (Exception ex) { log($"[GOAP] persistence completion callback failed: {ex.Message}"); }
				}, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
				if (checkpointLane) checkpointPersistenceTail = next;
				else persistenceTail = next;
			}
		}

		/// <summary>
		/// Does nothing when no result was withheld for the token. A durable checkpoint sends the
		/// withheld Accepted result. Otherwise the command is forgotten for routing and the service
		/// receives a Rejected result with reason "persistence_unavailable" and the same ids.
		/// </summary>
		private void ResolveDeferredCheckpointResponse(long checkpointId, bool durable)
		{
			if (!deferredCheckpointResponses.TryGetValue(checkpointId, out DeferredCommandResponse response)) return;
			deferredCheckpointResponses.Remove(checkpointId);
			if (durable)
			{
				intentsAccepted++;
				response.Session.Channel.Send(response.Result);
				return;
			}
			commandOwner.Remove(response.Result.CommandId);
			intentsRejected++;
			rejectReasons.TryGetValue("persistence_unavailable", out long rejectCount);
			rejectReasons["persistence_unavailable"] = rejectCount + 1;
			response.Session.Channel.Send(new ResultMessage
			{
				CommandId = response.Result.CommandId,
				ActorId = response.Result.ActorId,
				UnitKey = response.Result.UnitKey,
				Status = CommandStatus.Rejected,
				Reason = "persistence_unavailable"
			});
		}

		/// <summary>
		/// Puts the host in a permanent paused state. It stops accepting connections, closes every
		/// session and forgets them, so later Disconnected closures for them return early.
		/// </summary>
		private void TripPersistenceFault(string reason)
		{
			persistenceFaulted = true;
			log($"[GOAP] authority paused fail-closed: {reason}; restart required to reload durable state.");
			try { listener?.Stop(); } catch { }
			foreach (ServiceSession session in sessions.Values.ToList()) session.Channel.Close(null);
			sessions.Clear();
		}

		// ------------------------------------------------------------------
		// Planner services
		// ------------------------------------------------------------------

		private void Handle(ServiceSession session, AgentMessage message)
		{
			switch (message)
			{
				case HelloMessage hello:
					Hello(session, hello);
					break;
				case IntentMessage intent:
					if (!session.Channel.IsClosed)
					{
						if (session.Ready) Intent(session, intent);
					}
					else intentsDroppedClosedSession++;
					break;
				case MetricsMessage metrics:
					session.Metrics = metrics.Values;
					session.MetricsReceivedMs = clock.ElapsedMilliseconds;
					break;
				case HeartbeatMessage _:
					break;
			}
		}

		/// <summary>
		/// Checks in order: protocol version, then catalog version (skipped when the service sends
		/// an empty one), then roles. A Welcome is sent either way, and a rejected session stays
		/// unregistered with its channel open.
		/// </summary>
		private void Hello(ServiceSession session, HelloMessage hello)
		{
			string rejection = hello.ProtocolVersion != SupportedProtocolVersion
				? $"protocol {hello.ProtocolVersion} != {SupportedProtocolVersion}"
				: hello.CatalogVersion.Length > 0 && hello.CatalogVersion != world.Catalog.Version
				? "catalog_mismatch"
				: hello.Roles.Any(r => !UnitRoles.All.Contains(r))
				? "unknown_role"
				: null;
			// Ids are made unique by suffix: if "p" and "p#2" are taken the session becomes "p#3";
			// a blank id starts from "service".
			string baseId = string.IsNullOrWhiteSpace(hello.ServiceId) ? "service" : hello.ServiceId.Trim(), id = baseId;
			for (int suffix = 2; sessions.ContainsKey(id); suffix++) id = baseId + "#" + suffix;
			session.Channel.Send(new WelcomeMessage
			{
				Accepted = rejection == null,
				Reason = rejection ?? "",
				Mode = options.Mode.ToString().ToLowerInvariant(),
				HostId = options.HostId,
				CatalogVersion = world.Catalog.Version
			});
			if (rejection != null)
			{
				log($"[GOAP] rejected planner service '{hello.ServiceId}' from {session.Channel.Remote}: {rejection}");
				return;
			}
			session.Id = id;
			// An empty role list is shown as "all" on the dashboard.
			session.Roles = hello.Roles.Count == 0 ? "all" : string.Join(",", hello.Roles);
			session.Ready = true;
			sessions[id] = session;
			directory.AddService(id, hello.Roles, hello.Workers);
			log($"[GOAP] planner service '{id}' connected from {session.Channel.Remote} (roles {session.Roles}, {hello.Workers} workers)");
			// Units are reassigned at once, but only after the store has loaded.
			if (loadSucceeded) UpdatePartition();
		}

		/// <summary>
		/// Ignores sessions never accepted, and stale sessions whose id now maps to another session
		/// object. A channel error arriving after a heartbeat timeout already removed the session
		/// is therefore a no-op.
		/// </summary>
		private void Disconnected(ServiceSession session, Exception error)
		{
			if (!session.Ready || !sessions.TryGetValue(session.Id, out ServiceSession current) || !ReferenceEquals(current, session)) return;
			sessions.Remove(session.Id);
			directory.RemoveService(session.Id);
			log($"[GOAP] planner service '{session.Id}' disconnected" + (error != null ? $": {error.Message}" : "") + "; reassigning its units");
			if (loadSucceeded) UpdatePartition();
		}

		/// <summary>
		/// Rejects at once when persistence is faulted, otherwise checks ownership through the
		/// directory before executing on the world. Failed results count as rejections, and only
		/// accepted commands are recorded for later routing.
		/// </summary>
		private void Intent(ServiceSession session, IntentMessage intent)
		{
			if (persistenceFaulted)
			{
				session.Channel.Send(new ResultMessage
				{
					CommandId = intent.CommandId,
					ActorId = intent.ActorId,
					UnitKey = intent.UnitKey,
					Status = CommandStatus.Rejected,
					Reason = "persistence_unavailable"
				});
				return;
			}
			string rejection = directory.Validate(intent, session.Id);
			ResultMessage result = rejection != null
				? new ResultMessage
				{
					CommandId = intent.CommandId,
					ActorId = intent.ActorId,
					UnitKey = intent.UnitKey,
					Status = CommandStatus.Rejected,
					Reason = rejection
				}
				: world.Execute(intent);
			// An accept that opened a checkpoint is withheld and answered by
			// ResolveDeferredCheckpointResponse, where its counters are updated.
			if (result.Status == CommandStatus.Accepted && world.PersistenceCheckpointPending)
			{
				long checkpointId = world.PendingCheckpointToken;
				commandOwner[intent.CommandId] = session.Id;
				deferredCheckpointResponses[checkpointId] = new DeferredCommandResponse { Session = session, Result = result };
				return;
			}
			if (result.Status == CommandStatus.Rejected || result.Status == CommandStatus.Failed)
			{
				intentsRejected++;
				rejectReasons.TryGetValue(result.Reason, out long v);
				rejectReasons[result.Reason] = v + 1;
			}
			else
			{
				intentsAccepted++;
			}
			if (result.Status == CommandStatus.Accepted) commandOwner[intent.CommandId] = session.Id;
			session.Channel.Send(result);
		}

		/// <summary>
		/// Routes to the session that issued the command, or else to the unit's current owner. A
		/// non-accepted result ends routing for that command, and a result whose owner has no
		/// session is dropped.
		/// </summary>
		private void RouteResult(ResultMessage result)
		{
			if (!commandOwner.TryGetValue(result.CommandId, out string ownerId))
				ownerId = directory.OwnerOf(result.UnitKey);
			if (result.Status != CommandStatus.Accepted) commandOwner.Remove(result.CommandId);
			if (ownerId == null || !sessions.TryGetValue(ownerId, out ServiceSession session)) return;
			session.Channel.Send(result);
			resultsRouted++;
		}

		/// <summary>
		/// Sends each assignment the directory produces to its session if still connected. Facts
		/// records of units that no longer exist are pruned; SendFacts compares owner and epoch, so
		/// reassigned units still get fresh facts.
		/// </summary>
		private void UpdatePartition()
		{
			foreach (KeyValuePair<string, AssignMessage> assign in directory.Update(WorldShape.Of(world)))
				if (sessions.TryGetValue(assign.Key, out ServiceSession session)) session.Channel.Send(assign.Value);
			var currentKeys = new HashSet<string>(directory.Units.Select(unit => unit.Key), StringComparer.Ordinal);
			foreach (string key in sentFacts.Keys.Where(key => !currentKeys.Contains(key)).ToList()) sentFacts.Remove(key);
		}

		/// <summary>
		/// Send facts to each assigned unit whose facts changed or went stale since they were last sent.
		/// </summary>
		private void SendFacts()
		{
			var eligibleSessions = new List<ServiceSession>();
			var eligibleScopes = new List<UnitScope>();
			foreach (PartitionUnit unit in directory.Units)
			{
				if (unit.Owner == null || !sessions.TryGetValue(unit.Owner, out ServiceSession session)) continue;
				if (sentFacts.TryGetValue(unit.Key, out var previous) &&
					previous.Owner == unit.Owner && previous.Epoch == unit.Epoch &&
					!world.ShouldBuildFacts(unit.Scope, previous.Version, previous.Hours, options.FactsMaxStaleHours))
				{
					factsSkipped++;
					continue;
				}
				eligibleSessions.Add(session);
				eligibleScopes.Add(unit.Scope);
			}
			// Passes sequence + 1 as the starting value and advances sequence by the batch size;
			// with sequence 40 and three messages it becomes 43. Batch entry i is sent to eligible
			// session i.
			IReadOnlyList<FactsMessage> batch = world.BuildFactsBatch(eligibleScopes, sequence + 1);
			sequence += batch.Count;
			for (int i = 0; i < batch.Count; i++)
			{
				eligibleSessions[i].Channel.Send(batch[i]);
				UnitScope scope = eligibleScopes[i];
				sentFacts[scope.Key] = (eligibleSessions[i].Id, scope.Epoch, world.FactsChangeVersion(scope), world.Hours);
				factsSent++;
			}
		}

		/// <summary>
		/// Iterates a copy because a timeout removes the session. A session idle longer than
		/// ServiceTimeoutSeconds, for example 15000 ms at 15 seconds, is closed and unregistered;
		/// every other session gets a heartbeat.
		/// </summary>
		private void Heartbeat()
		{
			long now = clock.ElapsedMilliseconds;
			foreach (ServiceSession session in sessions.Values.ToList())
			{
				if (now - Interlocked.Read(ref session.LastSeenMs) > options.ServiceTimeoutSeconds * 1000)
				{
					log($"[GOAP] planner service '{session.Id}' timed out");
					session.Channel.Close(null);
					Disconnected(session, null);
				}
				else
				{
					session.Channel.Send(new HeartbeatMessage { SentAtMs = now });
				}
			}
		}

		/// <summary>
		/// Builds and stores a new view, records its world hours and publishes a full dashboard
		/// from it.
		/// </summary>
		private void PublishView()
		{
			AgentWorldView view = world.BuildView();
			latestView = view;
			lastPublishedViewHours = world.Hours;
			PublishDashboard(view, diagnosticsOnly: false);
		}

		/// <summary>
		/// Builds host and service metrics, plus settlement and agent tables when a view is given.
		/// Reading the maximum resets it, so tick_ms_max covers the time since the previous
		/// dashboard.
		/// </summary>
		private void PublishDashboard(AgentWorldView view, bool diagnosticsOnly)
		{
			var dashboard = new GoapDashboardPacket
			{
				Mode = options.Mode.ToString().ToLowerInvariant(),
				ElapsedHours = view == null ? world.Hours : lastPublishedViewHours,
				TimeScale = world.TimeScale
			};
			dashboard.HostMetrics["diagnostics_only"] = diagnosticsOnly ? 1 : 0;
			dashboard.HostMetrics["tick_ms"] = Math.Round(tickMsAverage, 3);
			dashboard.HostMetrics["tick_ms_max"] = Math.Round(tickMsMax, 3);
			tickMsMax = 0;
			dashboard.HostMetrics["tick_hz"] = options.TickHz;
			// Nearest-rank percentiles over the filled part of the ring: with 2048 samples p50,
			// p95 and p99 read sorted indexes 1023, 1945 and 2027; a single sample supplies all
			// three.
			if (tickLatencyCount > 0)
			{
				double[] samples = new double[tickLatencyCount];
				Array.Copy(tickLatencySamples, samples, tickLatencyCount);
				Array.Sort(samples);
				dashboard.HostMetrics["tick_ms_p50"] = samples[(int)Math.Ceiling(tickLatencyCount * 0.50) - 1];
				dashboard.HostMetrics["tick_ms_p95"] = samples[(int)Math.Ceiling(tickLatencyCount * 0.95) - 1];
				dashboard.HostMetrics["tick_ms_p99"] = samples[(int)Math.Ceiling(tickLatencyCount * 0.99) - 1];
				dashboard.HostMetrics["tick_latency_samples"] = tickLatencyCount;
			}
			dashboard.HostMetrics["stage_inbox_ms"] = StageMs(stageInbox);
			dashboard.HostMetrics["stage_world_ms"] = StageMs(stageWorld);
			dashboard.HostMetrics["stage_partition_ms"] = StageMs(stagePartition);
			dashboard.HostMetrics["stage_facts_ms"] = StageMs(stageFacts);
			dashboard.HostMetrics["stage_save_ms"] = StageMs(stageSave);
			dashboard.HostMetrics["stage_view_ms"] = StageMs(stageView);
			dashboard.HostMetrics["ticks"] = ticks;
			dashboard.HostMetrics["regular_ticks"] = regularTicks;
			dashboard.HostMetrics["checkpoint_resume_ticks"] = checkpointResumeTicks;
			dashboard.HostMetrics["settlements"] = world.SettlementCount;
			dashboard.HostMetrics["residents"] = world.ResidentCount;
			(int full, int reduced, int abstractCount, int creditResidents, double creditSeconds, double creditMax) = world.GetPopulationMetrics();
			dashboard.HostMetrics["residents_tier_full"] = full;
			dashboard.HostMetrics["residents_tier_reduced"] = reduced;
			dashboard.HostMetrics["residents_tier_abstract"] = abstractCount;
			dashboard.HostMetrics["work_credit_residents"] = creditResidents;
			dashboard.HostMetrics["work_credit_seconds"] = creditSeconds;
			dashboard.HostMetrics["work_credit_max_seconds"] = creditMax;
			dashboard.HostMetrics["checkpoint_batches"] = world.CheckpointBatches;
			dashboard.HostMetrics["checkpoint_batching"] = world.ResidentCheckpointBatchingEnabled ? 1 : 0;
			dashboard.HostMetrics["checkpoint_batch_participants"] = world.CheckpointBatchParticipants;
			dashboard.HostMetrics["checkpoint_pending_owners"] = world.PendingCheckpointOwners;
			dashboard.HostMetrics["units"] = directory.Units.Count;
			dashboard.HostMetrics["units_unassigned"] = directory.Units.Count(u => u.Owner == null);
			dashboard.HostMetrics["facts_sent"] = factsSent;
			dashboard.HostMetrics["facts_skipped_unchanged"] = factsSkipped;
			ResidentSchedulerMetrics scheduler = world.ResidentSchedulerMetrics;
			dashboard.HostMetrics["scheduler_queue_active"] = world.ResidentSchedulerActive ? 1 : 0;
			dashboard.HostMetrics["scheduler_activations"] = scheduler.Activations;
			dashboard.HostMetrics["scheduler_task_runs"] = scheduler.TaskRuns;
			dashboard.HostMetrics["scheduler_pending"] = scheduler.Pending;
			dashboard.HostMetrics["scheduler_last_tick_activations"] = scheduler.LastTickActivations;
			dashboard.HostMetrics["scheduler_global_resident_visits"] = scheduler.GlobalResidentVisits;
			dashboard.HostMetrics["scheduler_last_tick_resident_visits"] = scheduler.LastTickResidentVisits;
			dashboard.HostMetrics["scheduler_reschedules"] = scheduler.Reschedules;
			dashboard.HostMetrics["scheduler_stale_context_events"] = scheduler.StaleContextEvents;
			dashboard.HostMetrics["scheduler_coalesced_wakes"] = scheduler.CoalescedWakes;
			dashboard.HostMetrics["scheduler_due_backlog"] = scheduler.HasDueBacklog ? 1 : 0;
			dashboard.HostMetrics["scheduler_oldest_due_lateness_hours"] = scheduler.OldestDueLatenessHours;
			dashboard.HostMetrics["scheduler_dropped_catchup_hours"] = scheduler.DroppedCatchUpHours;
			dashboard.HostMetrics["scheduler_clock_discontinuity_hours"] = scheduler.ClockDiscontinuityHours;
			dashboard.HostMetrics["intents_accepted"] = intentsAccepted;
			dashboard.HostMetrics["intents_rejected"] = intentsRejected;
			dashboard.HostMetrics["intents_dropped_closed_session"] = intentsDroppedClosedSession;
			dashboard.HostMetrics["results_routed"] = resultsRouted;
			dashboard.HostMetrics["reassignments"] = directory.Reassignments;
			dashboard.HostMetrics["saves"] = Interlocked.Read(ref saves);
			dashboard.HostMetrics["save_errors"] = Interlocked.Read(ref saveErrors);
			dashboard.HostMetrics["save_ms"] = Math.Round(lastSaveMs, 1);
			dashboard.HostMetrics["persistence_backlog"] = Volatile.Read(ref persistenceBacklog);
			dashboard.HostMetrics["persistence_backlog_high_water"] = Volatile.Read(ref persistenceBacklogHighWater);
			dashboard.HostMetrics["persistence_queue_wait_ms"] = lastPersistenceQueueWaitMs;
			dashboard.HostMetrics["persistence_queue_wait_max_ms"] = maxPersistenceQueueWaitMs;
			dashboard.HostMetrics["checkpoint_durable_ms"] = lastCheckpointMs;
			dashboard.HostMetrics["checkpoints_completed"] = Interlocked.Read(ref checkpointsCompleted);
			dashboard.HostMetrics["saves_superseded"] = Interlocked.Read(ref savesSuperseded);
			if (world.Performance != null)
			{
				dashboard.HostMetrics["profile_allocation_counters_available"] = world.Performance.AllocationCountersAvailable ? 1 : 0;
				foreach (SimulationStageMeasurement stage in world.Performance.Snapshot())
				{
					string prefix = "profile_" + stage.Stage.ToString().ToLowerInvariant();
					dashboard.HostMetrics[prefix + "_calls"] = stage.Calls;
					dashboard.HostMetrics[prefix + "_inclusive_ms"] = stage.InclusiveMilliseconds;
					dashboard.HostMetrics[prefix + "_exclusive_ms"] = stage.ExclusiveMilliseconds;
					dashboard.HostMetrics[prefix + "_inclusive_bytes"] = stage.InclusiveAllocatedBytes;
					dashboard.HostMetrics[prefix + "_exclusive_bytes"] = stage.ExclusiveAllocatedBytes;
				}
			}
			if (store is JournaledSettlementStore journalStore)
			{
				dashboard.HostMetrics["save_writes"] = journalStore.LastSaveWrites;
				dashboard.HostMetrics["save_failures"] = journalStore.LastSaveFailures;
				dashboard.HostMetrics["save_batch_requests"] = journalStore.LastSaveBatchRequests;
				dashboard.HostMetrics["save_batch_bytes"] = journalStore.LastSaveBatchBytes;
				dashboard.HostMetrics["save_batch_ms"] = Math.Round(journalStore.LastSaveBatchMs, 1);
				dashboard.HostMetrics["save_batch_request_ms_sum"] = Math.Round(journalStore.LastSaveBatchRequestMs, 1);
				dashboard.HostMetrics["save_store_ms"] = Math.Round(journalStore.LastSaveDurationMs, 1);
				dashboard.HostMetrics["save_journal_ms"] = Math.Round(journalStore.LastJournalWriteMs, 1);
				dashboard.HostMetrics["save_journal_bytes"] = journalStore.LastJournalBytes;
			}
			dashboard.HostMetrics["checkpoint_pending"] = world.PersistenceCheckpointPending ? 1 : 0;
			dashboard.HostMetrics["persistence_faulted"] = persistenceFaulted ? 1 : 0;
			dashboard.HostMetrics["store_loaded"] = loadSucceeded ? 1 : 0;
			dashboard.HostMetrics["store_load_ms"] = storeLoadMs;
			dashboard.HostMetrics["world_rehydrate_ms"] = worldRehydrateMs;
			dashboard.HostMetrics["persistent_mutation_pending"] = persistentMutation != null ? 1 : 0;
			dashboard.HostMetrics["persistent_mutation_preparing"] = persistenceMutationPreparing ? 1 : 0;
			foreach (KeyValuePair<string, long> reason in rejectReasons) dashboard.HostMetrics["reject:" + reason.Key] = reason.Value;

			long nowMs = clock.ElapsedMilliseconds;
			foreach (ServiceSession session in sessions.Values)
			{
				var service = new ServiceStatus
				{
					ServiceId = session.Id,
					Roles = session.Roles,
					Connected = !session.Channel.IsClosed,
					Units = directory.UnitCount(session.Id),
					LastSeenSeconds = (nowMs - Interlocked.Read(ref session.LastSeenMs)) / 1000.0,
					Metrics = new Dictionary<string, double>(session.Metrics)
				};
				service.Metrics["load"] = directory.LoadOf(session.Id);
				// Total sample age adds the time since the metrics frame arrived to the age the
				// service reported: 2000 ms plus 1.5 s gives 3.5 s.
				service.Metrics["process_sample_age_s"] = (nowMs - session.MetricsReceivedMs) / 1000.0 +
					(session.Metrics.TryGetValue("process_sample_age_s", out double reportedAge) ? reportedAge : 0);
				service.Metrics["queued_frames"] = session.Channel.QueuedFrames;
				service.Metrics["dropped_frames"] = session.Channel.DroppedFrames;
				dashboard.Services.Add(service);
			}
			// Without any published view, the dashboard carries only host and service rows.
			if (view == null)
			{
				latestDashboard = dashboard;
				return;
			}
			// Owners come from partition units by role; units without an owner are shown as "-".
			var settlementOwners = new Dictionary<Guid, string>();
			foreach (PartitionUnit unit in directory.Units.Where(u => u.Role == "town"))
				foreach (Guid settlementId in unit.Scope.SettlementIds) settlementOwners[settlementId] = unit.Owner ?? "-";
			var actorOwners = new Dictionary<Guid, string>();
			foreach (PartitionUnit unit in directory.Units.Where(u => u.Role == "residents" || u.Role == "independents"))
				foreach (Guid actorId in unit.Scope.ActorIds) actorOwners[actorId] = unit.Owner ?? "-";
			Dictionary<Guid, string> settlementNames = view.Settlements.ToDictionary(s => s.Id, s => s.Name);
			// Status rows are paired with settlements by position, up to the shorter list.
			for (int i = 0; i < view.SettlementStatus.Count && i < view.Settlements.Count; i++)
			{
				SettlementStatus settlement = view.SettlementStatus[i];
				settlementOwners.TryGetValue(view.Settlements[i].Id, out string settlementOwner);
				settlement.Owner = settlementOwner ?? "-";
				dashboard.Settlements.Add(settlement);
			}
			// At most DashboardAgents residents are listed; a negative setting lists none.
			foreach (ResidentView resident in view.Residents.Take(Math.Max(0, options.DashboardAgents)))
			{
				actorOwners.TryGetValue(resident.Id, out string residentOwner);
				settlementNames.TryGetValue(resident.SettlementId, out string settlementName);
				dashboard.Agents.Add(new AgentStatus
				{
					Name = resident.Name,
					Settlement = settlementName ?? "-",
					JobId = resident.JobId,
					Activity = resident.Activity,
					Goal = resident.Goal,
					Hunger = resident.Hunger,
					Energy = resident.Energy,
					Carry = resident.Carry,
					Owner = residentOwner ?? "-"
				});
			}

			latestDashboard = dashboard;
		}

		/// <summary>
		/// Per-connection state. LastSeenMs is written by channel threads through Interlocked and
		/// every other field only on the simulation thread. Id stays empty until an accepted Hello.
		/// </summary>
		private sealed class ServiceSession
		{
			public AgentChannel Channel;
			public string Id = "";
			public string Roles = "";
			public bool Ready;
			public long LastSeenMs;
			public long MetricsReceivedMs;
			public Dictionary<string, double> Metrics = new Dictionary<string, double>();
		}

		/// <summary>
		/// An accepted intent result withheld until its checkpoint token resolves, with the session
		/// to answer.
		/// </summary>
		private sealed class DeferredCommandResponse
		{
			public ServiceSession Session;
			public ResultMessage Result;
		}
	}
}
