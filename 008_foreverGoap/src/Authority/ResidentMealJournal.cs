/*
 * Persists one actor's meal-demand state as a JSON journal and also serves as the execution
 * checkpoint store for plan execution. Every change copies the in-memory state, edits the copy,
 * writes it with AtomicCheckpointFile and only then swaps it in, all under one lock, so memory
 * never runs ahead of what was written. A cycle is opened by BeginCycle, advanced through
 * SetPendingNeed, SaveAsync and ClearPlan, and closed by CompleteCycle, which throws while a
 * command is unresolved. SaveAsync also infers a confirmed meal when a consume action's checkpoint
 * advances, and derives the post-meal hunger from the last value given to ObserveHunger.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Execution;
using forever.Goap.Planning;
using Newtonsoft.Json;

namespace forever.Goap.Authority
{
    /// <summary>Durable local journal for repeated resident meal demands.</summary>
    public sealed class ResidentMealJournal : IExecutionCheckpointStore
    {
        /// <summary>
        /// Serialized journal shape: properties marked Required.Always must appear in the file or
        /// loading fails, while Plan, PendingNeed, LastConsumptionId and HungerAfterConsumption may
        /// be absent and keep their defaults.
        /// </summary>
        private sealed class JournalData
        {
            /// <summary>
            /// New journals are written as format 2, and the constructor rejects any other value on
            /// load.
            /// </summary>
            [JsonProperty(Required = Required.Always)]
            public int FormatVersion { get; set; } = 2;
            [JsonProperty(Required = Required.Always)]
            public Guid ActorId { get; set; }
            [JsonProperty(Required = Required.Always)]
            public string DefinitionVersion { get; set; } = "";
            [JsonProperty(Required = Required.Always)]
            public bool Active { get; set; }
            public ExecutionCheckpoint Plan { get; set; }
            public ActionRequest PendingNeed { get; set; }
            /// <summary>
            /// Incremented once per BeginCycle; 0 means no cycle has started yet.
            /// </summary>
            [JsonProperty(Required = Required.Always)]
            public long CycleId { get; set; }
            /// <summary>
            /// Cycle in which the last consumption was recorded; it must lie between 0 and CycleId
            /// and is compared with CycleId to tell whether a confirmed hunger belongs to the
            /// current cycle.
            /// </summary>
            [JsonProperty(Required = Required.Always)]
            public long LastConsumptionCycleId { get; set; }
            public Guid LastConsumptionId { get; set; }
            /// <summary>
            /// Set together with LastConsumptionId, so both are present or both are empty.
            /// </summary>
            public float? HungerAfterConsumption { get; set; }

            /// <summary>
            /// Field-by-field copy that every change edits, so a failed write leaves the live state
            /// untouched.
            /// </summary>
            public JournalData Copy() => new JournalData
            {
                FormatVersion = FormatVersion,
                ActorId = ActorId,
                DefinitionVersion = DefinitionVersion,
                Active = Active,
                Plan = Plan,
                PendingNeed = PendingNeed,
                CycleId = CycleId,
                LastConsumptionCycleId = LastConsumptionCycleId,
                LastConsumptionId = LastConsumptionId,
                HungerAfterConsumption = HungerAfterConsumption
            };
        }

        private readonly string path;
        private readonly GoapDomain domain;
        private readonly object gate = new object();
        private JournalData state;
        /// <summary>
        /// Latest value from ObserveHunger; held only in memory, so after construction it is 0
        /// until the first observation.
        /// </summary>
        private float observedHunger;
        private readonly float hungerRestore;

        public ResidentMealJournal(string path, GoapDomain domain, Guid actorId, float hungerRestore = 50f)
        {
            // Rejects Guid.Empty actors and restore amounts that are NaN, infinite, zero or
            // negative, or above 100.
            if (actorId == Guid.Empty || float.IsNaN(hungerRestore) || float.IsInfinity(hungerRestore) ||
                hungerRestore <= 0f || hungerRestore > 100f)
                throw new ArgumentException("A valid actor and hunger restore amount are required.");
            // Resolved once to an absolute path so later writes do not depend on the current
            // directory.
            this.path = Path.GetFullPath(path);
            this.domain = domain;
            this.hungerRestore = hungerRestore;
            // An existing file is loaded strictly: unknown members raise an error and a JSON null
            // body becomes InvalidDataException. With no file, a fresh inactive journal exists
            // only in memory until the first commit.
            state = File.Exists(this.path)
                ? (JsonConvert.DeserializeObject<JournalData>(File.ReadAllText(this.path), new JsonSerializerSettings
                {
                    MissingMemberHandling = MissingMemberHandling.Error
                }) ?? throw new InvalidDataException("Resident meal journal is empty."))
                : new JournalData { ActorId = actorId, DefinitionVersion = domain.Version };
            // Rejects journals for another actor, format or domain version, negative or inverted
            // cycle counters (for example LastConsumptionCycleId 5 with CycleId 4), and an
            // inactive journal that still holds an outstanding command.
            if (state.FormatVersion != 2 || state.ActorId != actorId || state.DefinitionVersion != domain.Version ||
                state.CycleId < 0 || state.LastConsumptionCycleId < 0 || state.LastConsumptionCycleId > state.CycleId ||
                (!state.Active && (state.PendingNeed != null || state.Plan?.PendingRequest != null)))
                throw new InvalidDataException("Resident meal journal is incompatible with this actor or definition.");
            if (state.Plan != null)
            {
                if (state.Plan.DefinitionVersion != domain.Version ||
                    (state.Plan.PendingRequest != null && state.Plan.PendingRequest.ActorId != actorId))
                    throw new InvalidDataException("Resident plan checkpoint belongs to a different actor or definition.");
                // Every planned action id is looked up in the current domain at load time; the
                // results are unused.
                foreach (string id in state.Plan.ActionIds) domain.GetAction(id);
            }
            // The only pending need accepted on load is a begin_meal request for this actor and
            // domain version.
            if (state.PendingNeed != null &&
                (state.PendingNeed.ActorId != actorId || state.PendingNeed.DefinitionVersion != domain.Version ||
                 state.PendingNeed.ActionId != "begin_meal"))
                throw new InvalidDataException("Invalid pending meal observation.");
            if (state.HungerAfterConsumption.HasValue) RequireHunger(state.HungerAfterConsumption.Value);
            if (state.HungerAfterConsumption.HasValue != (state.LastConsumptionId != Guid.Empty))
                throw new InvalidDataException("Incomplete confirmed hunger checkpoint.");
        }

        public bool Active { get { lock (gate) return state.Active; } }
        public ExecutionCheckpoint Plan { get { lock (gate) return state.Plan; } }
        public ActionRequest PendingNeed { get { lock (gate) return state.PendingNeed; } }
        public Guid ActorId => state.ActorId;

        public void ObserveHunger(float hunger)
        {
            RequireHunger(hunger);
            lock (gate) observedHunger = hunger;
        }

        /// <summary>
        /// Both outputs are always filled, with hunger 0 when none is recorded, but the result is
        /// true only for a consumption recorded in the current cycle. Example: a consumption in
        /// cycle 3 followed by BeginCycle moves CycleId to 4, so this returns false until a new
        /// consumption is saved.
        /// </summary>
        public bool TryGetConfirmedHunger(out Guid consumptionId, out float hunger)
        {
            lock (gate) { consumptionId = state.LastConsumptionId; hunger = state.HungerAfterConsumption ?? 0; return state.HungerAfterConsumption.HasValue && state.LastConsumptionCycleId == state.CycleId; }
        }

        /// <summary>
        /// The hunger is recorded even when a cycle is already active, in which case nothing else
        /// changes. Otherwise a new cycle starts with no plan or pending need, and checked
        /// arithmetic makes CycleId overflow throw instead of wrapping negative.
        /// </summary>
        public void BeginCycle(float hunger, CancellationToken ct)
        {
            ObserveHunger(hunger);
            lock (gate)
            {
                if (state.Active) return;
                var next = state.Copy();
                next.Active = true;
                next.CycleId = checked(next.CycleId + 1);
                next.Plan = null;
                next.PendingNeed = null;
                Commit(next, ct);
            }
        }

        /// <summary>
        /// Stores the outstanding begin_meal request, or clears it when given null; no validation
        /// happens here.
        /// </summary>
        public void SetPendingNeed(ActionRequest request, CancellationToken ct)
        {
            lock (gate)
            {
                var next = state.Copy();
                next.PendingNeed = request;
                Commit(next, ct);
            }
        }

        public void ClearPlan(CancellationToken ct)
        {
            lock (gate)
            {
                var next = state.Copy();
                next.Plan = null;
                Commit(next, ct);
            }
        }

        /// <summary>
        /// Refuses while a begin_meal request or a plan action is outstanding; the finished plan
        /// itself stays in the journal.
        /// </summary>
        public void CompleteCycle(CancellationToken ct)
        {
            lock (gate)
            {
                if (state.PendingNeed != null || state.Plan?.PendingRequest != null)
                    throw new InvalidOperationException("Cannot finish a meal with an unresolved command.");
                var next = state.Copy();
                next.Active = false;
                Commit(next, ct);
            }
        }

        /// <summary>
        /// Called by the plan executor with each new checkpoint; it persists synchronously under
        /// the lock and returns an already completed task.
        /// </summary>
        public Task SaveAsync(ExecutionCheckpoint checkpoint, CancellationToken ct)
        {
            lock (gate)
            {
                if (checkpoint.DefinitionVersion != domain.Version)
                    throw new ArgumentException("Checkpoint definition mismatch.");
                var next = state.Copy();
                var previous = state.Plan;
                // A consumption is inferred when the stored checkpoint had an outstanding request,
                // the new cursor is exactly one past it, and that action resolves to Consume.
                // Example: observed hunger 70 with restore 50 gives 20, and observed 30 gives 0
                // because of the clamp.
                if (previous?.PendingRequest != null && checkpoint.Cursor == previous.Cursor + 1 &&
                    SupplyDefinition.ResolveOperation(domain.GetAction(previous.PendingRequest.ActionId)) == SupplyOperation.Consume)
                {
                    next.LastConsumptionId = previous.PendingRequest.CommandId;
                    next.LastConsumptionCycleId = state.CycleId;
                    next.HungerAfterConsumption = Math.Max(0f, observedHunger - hungerRestore);
                }
                next.Plan = checkpoint;
                Commit(next, ct);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes first and swaps second: if the atomic write throws, the in-memory state stays at
        /// the last persisted version.
        /// </summary>
        private void Commit(JournalData next, CancellationToken ct)
        {
            AtomicCheckpointFile.Write(path, next, ct);
            state = next;
        }

        /// <summary>
        /// Hunger must be a finite value in [0, 100].
        /// </summary>
        private static void RequireHunger(float hunger)
        {
            if (float.IsNaN(hunger) || float.IsInfinity(hunger) || hunger < 0f || hunger > 100f)
                throw new ArgumentOutOfRangeException(nameof(hunger));
        }
    }
}
