/*
 * Holds the live state of the agent simulation and carries world commands through their lifetime.
 * Residents, settlements, buildings and player sites sit in id-keyed maps that Load rebuilds from
 * a cloned snapshot, settlements first so that buildings and residents can find their owners. A
 * command with a non-empty id leaves a receipt, so a retry is answered from it or, once the
 * archive confirms it, from the archive. Founding and placement become pending world actions that
 * move from search to site_ready to applied over later ticks, with adapter replies marshalled back
 * through the inbox. An applied result is published only after a checkpoint reports it durable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using forever.Goap.Protocol;
using Newtonsoft.Json;

namespace forever.Goap.Agents;

public sealed partial class AgentWorld
{
    readonly Dictionary<Guid, Resident> residentById = new();
    readonly List<Settlement> settlements = new();
    readonly Dictionary<Guid, Settlement> settlementById = new();
    readonly Dictionary<Guid, Building> buildingById = new();
    readonly List<Resident> independents = new();
    readonly List<Building> playerSites = new();
    readonly Dictionary<string, Vec3> playerPositions = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<Guid, PlayerTradeReservation> playerTrades = new();
    readonly Dictionary<Guid, (Guid Site, Dictionary<string, int> Items)> playerLoads = new();
    /// <summary>
    /// Migration arrival hours per settlement id, restored from the snapshot's MigrationArrivals.
    /// </summary>
    readonly Dictionary<Guid, List<double>> arrivals = new();
    bool homesDirty;
    /// <summary>
    /// NaN marks that no tick has been seen yet; Load resets both to NaN.
    /// </summary>
    double lastConflictHours = double.NaN, lastHours = double.NaN;
    /// <summary>Work posted from other threads (adapter callbacks); drained by Tick on the simulation thread.</summary>
    readonly ConcurrentQueue<Action> inbox = new();
    readonly Dictionary<Guid, ResidentActionStateRecord> loadedActionStates = new();
    readonly Dictionary<Guid, PendingWorldAction> pendingWorldActions = new();
    /// <summary>
    /// ArchiveConfirmedCommandReceipts removes an id from both maps together.
    /// </summary>
    readonly Dictionary<Guid, WorldCommandReceipt> worldCommandReceipts = new(), checkpointReceipts = new();
    /// <summary>World commands that ended asynchronously; their results are published once a checkpoint holds them.</summary>
    readonly List<Guid> worldReceiptsAwaitingDurability = new();
    readonly Dictionary<Guid, CheckpointOwner> checkpointAcknowledgements = new(), checkpointBatchOwners = new();
    readonly List<Guid> staleCheckpointAcknowledgements = new();
    readonly HashSet<string> reservedNodes = new();
    /// <summary>
    /// Wall-clock timer, not simulation hours; it lets an adapter site search time out after 8000
    /// ms.
    /// </summary>
    readonly Stopwatch realClock = Stopwatch.StartNew();
    /// <summary>
    /// A separate stream from random, so draws from one never shift the other's sequence.
    /// </summary>
    readonly Random voyageRng;
    ResidentSchedulerOptions residentSchedulerOptions = new();
    readonly ResidentSchedulerMetrics residentSchedulerMetrics = new();
    readonly Dictionary<Guid, SchedulerSlot> residentSchedulerSlots = new();
    readonly Dictionary<string, SchedulerSlot> residentSchedulerEventIds = new(StringComparer.Ordinal);
    readonly List<Guid> residentSchedulerDeferred = new(), residentSchedulerFlushing = new();
    readonly HashSet<Guid> residentSchedulerDeferredSet = new();
    readonly List<(Resident, SchedulerSlot, double)> residentSchedulerPrepared = new();
    readonly Dictionary<Guid, long> residentSchedulerSettlementVersions = new();
    double residentSchedulerSeenConflictHours = double.NaN, residentSchedulerJuvenileSweepHours = double.NaN, residentSchedulerJuvenileSeenHours = double.NaN;
    bool residentSchedulerJuvenileDirty = true;
    readonly Dictionary<Guid, WorldCommandReceipt> archivedReplays = new();
    readonly Queue<Guid> archivedReplayOrder = new();
    /// <summary>
    /// Starts at -1 so the first archive sweep runs unless the archive also reports -1.
    /// </summary>
    long archiveVersionSeen = -1;
    long worldSearchStartedMs;

    public AgentWorld(AgentCatalog catalog, IWorldAdapter adapter, AgentWorldOptions options = null)
    {
        this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        this.adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        this.options = options ?? new AgentWorldOptions();
        random = new Random(this.options.Seed);
        // unchecked lets Seed * 31 wrap instead of throwing in a checked context; Seed 5 gives
        // 162.
        voyageRng = new Random(unchecked(this.options.Seed * 31 + 7));
    }

    public AgentCatalog Catalog => catalog;
    public double Hours { get; private set; }
    public double TimeScale { get; set; } = 1;
    /// <summary>Something changed since the host last took a snapshot to save.</summary>
    public bool Dirty { get; set; }
    public Action<string> Diagnostics { get; set; }
    public SimulationPerformance Performance { get; } = new();
    public event Action<ResultMessage> ResultReady;
    public double LastTickSimSeconds { get; private set; }
    public long ProducedUnits { get; private set; }
    public int SettlementCount => settlements.Count;
    public int ResidentCount => residentById.Count;
    public int SettlementsMovedOnLoad { get; private set; }
    public int BuildingsQueuedOnLoad { get; private set; }
    public int LoadRepairs => SettlementsMovedOnLoad + BuildingsQueuedOnLoad;

    /// <summary>Makes a snapshot durable for a token; answers Pending until the write is known.</summary>
    public Func<long, AgentWorldSnapshot, PersistenceCheckpointStatus> PersistenceCheckpoint { get; set; }
    /// <summary>
    /// A non-zero token means a checkpoint was requested and its outcome is not yet known.
    /// </summary>
    public bool PersistenceCheckpointPending => pendingCheckpointToken != 0;
    public bool PersistenceFaulted { get; private set; }
    public string PersistenceFaultReason { get; private set; } = "";
    public long LastResolvedCheckpointToken { get; private set; }
    public PersistenceCheckpointStatus LastResolvedCheckpointStatus { get; private set; }
    /// <summary>Checkpoints reuse unchanged record clones; the snapshots handed out must then not be changed.</summary>
    public bool ReuseCheckpointRecords { get; set; } = true;
    public bool CheckpointTrace { get; set; }
    public long PendingCheckpointToken => pendingCheckpointToken;
    public Guid PendingCheckpointResidentId => pendingCheckpointResidentId;
    public bool InitialCommandCheckpointPending => initialCommandCheckpointPending;
    /// <summary>
    /// Shows the owner's current task only while the owner id still names a resident with a task;
    /// otherwise it prints none.
    /// </summary>
    public string PendingCheckpointResumeState =>
        $"token={pendingCheckpointToken} owner={pendingCheckpointResidentId:N} batch={pendingCheckpointBatch} owners={checkpointBatchOwners.Count} " +
        $"acks={checkpointAcknowledgements.Count} initial={initialCommandCheckpointPending} world={worldCheckpointToken} task=" +
        (residentById.TryGetValue(pendingCheckpointResidentId, out var owner) && owner.Task != null
            ? owner.Task.Kind + "/" + owner.Record.SimulationState.CurrentAction + (owner.Task.Finalizing ? "/finalizing" : "") : "none");

    /// <summary>
    /// Every resident lands in exactly one tier count, and anything other than Full or Reduced
    /// counts as abstract. Work credit is summed only over positive values.
    /// </summary>
    public (int full, int reduced, int @abstract, int creditResidents, double creditSeconds, double creditMax) GetPopulationMetrics()
    {
        int full = 0, reduced = 0, abstractCount = 0, credited = 0;
        double credit = 0, max = 0;
        foreach (var r in residentById.Values)
        {
            var state = r.Record.SimulationState;
            if (state.SimulationTier == ResidentSimulationTier.Full) full++;
            else if (state.SimulationTier == ResidentSimulationTier.Reduced) reduced++;
            else abstractCount++;
            // Example: credits of 3, 0 and 5 seconds give creditResidents 2, creditSeconds 8 and
            // creditMax 5.
            if (state.WorkCreditSeconds <= 0) continue;
            credited++;
            credit += state.WorkCreditSeconds;
            max = Math.Max(max, state.WorkCreditSeconds);
        }
        return (full, reduced, abstractCount, credited, credit, max);
    }

    /// <summary>Wraps an adapter callback so it runs inside the next Tick, on the simulation thread.</summary>
    Action<T> Marshal<T>(Action<T> callback) => value => inbox.Enqueue(() => callback(value));

    /// <summary>
    /// Rejects NaN and both infinities before the sign test.
    /// </summary>
    static bool IsFinitePositive(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;

    public AgentWorldSnapshot Snapshot()
    {
        // The stage measure is disposed when the capture returns, so the timing covers the capture
        // only.
        using (Performance?.Measure(SimulationStage.Snapshot)) return CaptureSnapshot(ReuseCheckpointRecords);
    }

    /// <summary>
    /// Replaces the whole world with the snapshot's. Records are copied, persisted tasks are rebuilt
    /// from their stored phases, and the layout is repaired where the ground moved or buildings overlap.
    /// </summary>
    public void Load(AgentWorldSnapshot snapshot)
    {
        if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
        // From here on the world works on the clone, never on the caller's object.
        snapshot = AgentWorldSnapshots.Clone(snapshot);
        SchedulerBeginLoad();
        // Running task routines are disposed before the maps are cleared, because afterwards
        // nothing would reach them.
        foreach (var r in residentById.Values) r.Task?.Routine.Dispose();
        residentById.Clear(); settlements.Clear(); settlementById.Clear(); buildingById.Clear(); independents.Clear(); playerSites.Clear();
        playerTrades.Clear(); playerLoads.Clear(); arrivals.Clear(); loadedActionStates.Clear(); pendingWorldActions.Clear();
        worldCommandReceipts.Clear(); checkpointReceipts.Clear(); worldReceiptsAwaitingDurability.Clear(); reservedNodes.Clear();
        checkpointAcknowledgements.Clear(); checkpointBatchOwners.Clear(); archivedReplays.Clear(); archivedReplayOrder.Clear();
        // Per-world flags go back to their initial values, so no world command, founding or tier
        // assignment carries over from the old world.
        worldContinuationPosted = false; worldCheckpointToken = 0; foundingPending = false; tierAssignmentsInitialized = false;
        SettlementsMovedOnLoad = BuildingsQueuedOnLoad = 0;
        snapshotRevision = snapshot.SnapshotRevision;
        Hours = snapshot.SavedHours;
        // Resetting to NaN makes the next tick treat time as freshly started after the jump to
        // SavedHours.
        lastHours = lastConflictHours = double.NaN;
        // The world now equals what was saved, so there is nothing new to save.
        Dirty = false;
        // Settlements go in first because the building and resident loops below look their owners
        // up in settlementById.
        foreach (var record in snapshot.Settlements)
        {
            var settlement = new Settlement { Record = record, Strategy = catalog.Strategy(record.StrategyId) };
            settlements.Add(settlement);
            settlementById[record.Id] = settlement;
        }
        foreach (var record in snapshot.Buildings)
        {
            // A non-empty OwnerPlayer marks a player site; other buildings need an existing
            // settlement or are dropped with a diagnostic.
            if (record.OwnerPlayer.Length > 0) AddPlayerSite(record);
            else if (settlementById.TryGetValue(record.SettlementId, out var owner)) AddBuilding(owner, record);
            else Diagnostics?.Invoke($"[GOAP] load dropped building {record.Id:D}: settlement {record.SettlementId:D} is missing.");
        }
        foreach (var record in snapshot.Residents)
        {
            // A missing settlement leaves home null; the resident is still added.
            settlementById.TryGetValue(record.SettlementId, out var home);
            AddResident(home, record);
        }
        foreach (var action in snapshot.ActionStates) loadedActionStates[action.CommandId] = action;
        foreach (var receipt in snapshot.CommandReceipts) worldCommandReceipts[receipt.CommandId] = receipt;
        foreach (var arrival in snapshot.MigrationArrivals) arrivals[arrival.SettlementId] = arrival.Hours;
        // Relocations have no receipt and are restored as they are. A command already applied
        // waits again for a durable checkpoint, and a placement not yet applied marks its
        // settlement busy so that it refuses a second placement.
        foreach (var action in snapshot.PendingWorldActions)
        {
            pendingWorldActions[action.CommandId] = action;
            if (!worldCommandReceipts.TryGetValue(action.CommandId, out var receipt)) continue;
            if (action.Phase == "applied") worldReceiptsAwaitingDurability.Add(action.CommandId);
            else if (receipt.Kind == IntentKinds.PlaceBuilding && settlementById.TryGetValue(receipt.ActorId, out var placing)) placing.PlacementPending = true;
        }
        homesDirty = true;
        SchedulerImport(snapshot.Scheduler);
        RestorePersistentTasks();
        // Loops over a copy of the keys, so changes to residentById during resync cannot break the
        // enumeration.
        foreach (var id in residentById.Keys.ToList()) SchedulerResync(id);
        // Runs after pending actions are loaded, so a building that already has one is not queued
        // a second time.
        RepairLayout();
    }

    /// <summary>
    /// A settlement whose centre no longer lies on the ground (the terrain changed) is projected
    /// back onto it with its buildings and residents. A building overlapping an earlier one of its
    /// settlement is queued for a new site.
    /// </summary>
    void RepairLayout()
    {
        foreach (var s in settlements)
        {
            // Within ReprojectToleranceMetres of its projection the settlement is left alone.
            var center = adapter.ProjectToSurface(s.Record.Center);
            if (Vec3.Distance(center, s.Record.Center) <= ReprojectToleranceMetres) continue;
            s.Record.Center = center;
            // Revision is raised so the moved building's record counts as changed.
            foreach (var b in s.Buildings) { b.Record.Position = adapter.ProjectToSurface(b.Record.Position); b.Record.Revision++; }
            foreach (var r in s.Residents) r.Record.Position = adapter.ProjectToSurface(r.Record.Position);
            SettlementsMovedOnLoad++;
        }
        // Each building is tested only against earlier ones, so the first of an overlapping pair
        // keeps its site: with A, B and C where C overlaps A, only C is queued.
        foreach (var s in settlements)
            for (int i = 1; i < s.Buildings.Count; i++)
            {
                var b = s.Buildings[i];
                if (!s.Buildings.Take(i).Any(o => Overlaps(o, b.Record.Position, b.Radius)) ||
                    pendingWorldActions.Values.Any(p => p.EntityId == b.Record.Id)) continue;
                // No receipt is created, which is how PlacementOf later recognises the action as a
                // relocation.
                var relocation = new PendingWorldAction { CommandId = Guid.NewGuid(), EntityId = b.Record.Id, Yaw = b.Record.Yaw };
                pendingWorldActions[relocation.CommandId] = relocation;
                BuildingsQueuedOnLoad++;
            }
    }

    /// <summary>
    /// The comparison is strict, so centres exactly the radius sum plus OverlapClearanceMetres
    /// apart do not overlap.
    /// </summary>
    static bool Overlaps(Building other, Vec3 position, double radius) =>
        Vec3.Distance(other.Record.Position, position) < other.Radius + radius + OverlapClearanceMetres;

    /// <summary>
    /// A stored action state belongs to the resident's active command when its identity and phase
    /// agree and its payload holds the same checkpoint phase as the resident's state.
    /// </summary>
    bool MatchesResidentActionState(Resident resident, ResidentSimulationState state, ResidentActionStateRecord action)
    {
        // The cheap identity checks run before the payload is parsed; Id must equal CommandId and
        // Revision must equal the state's StateVersion.
        if (!ResidentActionStateRecord.IsSupportedFormatVersion(action.FormatVersion) || action.ResidentId != resident.Record.Id ||
            action.CommandId != state.ActiveCommandId || action.Id != action.CommandId || action.Revision != state.StateVersion ||
            action.IntentKind != state.TaskKind || action.IntentTarget != state.TaskTarget || action.UnitKey != state.UnitKey ||
            action.Phase != state.CurrentAction) return false;
        // A payload that fails to parse just means no match, so a damaged record is skipped
        // instead of failing the caller.
        try
        {
            var stored = JsonConvert.DeserializeObject<ResidentSimulationState>(action.Payload);
            return stored != null && ResidentCheckpointEquality.SameCheckpointPhase(stored, state);
        }
        catch (Exception e) when (e is JsonException || e is InvalidDataException) { return false; }
    }

    /// <summary>Null when a stored production task can resume; otherwise what is inconsistent.</summary>
    string InvalidProduceRestore(Resident resident, ResidentSimulationState state, out RecipeDef recipe, out Building site)
    {
        // site stays null unless a building with the state's WorksiteId exists; recipe is set even
        // when a later check fails.
        site = null;
        // Only a consume recipe whose id equals the task target qualifies.
        var wanted = recipe = catalog.Recipes.FirstOrDefault(x => x.Id == state.TaskTarget && x.IsConsume);
        var produce = state.Produce;
        if (wanted == null) return "recipe";
        if (produce == null || produce.RecipeId != recipe.Id || resident.Settlement == null ||
            produce.SettlementId != resident.Settlement.Record.Id) return "settlement";
        // The null-conditional chain yields null when the building has no blueprint or workshop,
        // and != true counts that as a mismatch.
        if (!buildingById.TryGetValue(state.WorksiteId, out site) || site.Record.SettlementId != produce.SettlementId ||
            site.Blueprint?.Workshop?.Recipes.Any(r => r.RecipeId == wanted.Id) != true) return "worksite";
        // The completed cycle count must lie in 0 to MaxProduceCycles.
        if (produce.CompletedCycles < 0 || produce.CompletedCycles > MaxProduceCycles) return "cycles";
        // Before producing, the cycle's inputs must not yet be taken. While producing they must be
        // taken and the work time must be finite and positive, so "producing" with
        // CycleWorkSeconds 0 gives "cycle". Any other phase gives "phase".
        return state.CurrentAction switch
        {
            "approach_worksite" or "produce_ready" => produce.CycleInputsConsumed ? "cycle" : null,
            "producing" => produce.CycleInputsConsumed && IsFinitePositive(produce.CycleWorkSeconds) ? null : "cycle",
            _ => "phase"
        };
    }

    /// <summary>Fills a plan for cycles of a recipe at a site whose modifiers give effect.</summary>
    bool Fill(PlayerCraftPlan plan, RecipeDef recipe, int cycles, ProductionEffect effect, out string error)
    {
        error = "";
        var view = CraftView(recipe, effect);
        plan.RecipeId = recipe.Id;
        plan.Cycles = cycles;
        // Seconds and outputs use the effect-adjusted values, while Give comes from the recipe's
        // own inputs; outputs of 2 per cycle over 3 cycles put 6 in Take.
        plan.Seconds = CycleSeconds(recipe, effect) * cycles;
        plan.Give = Sum(recipe.Inputs, cycles);
        // Take is keyed case-insensitively.
        plan.Take = view.Outputs.ToDictionary(o => o.Key, o => o.Value * cycles, StringComparer.OrdinalIgnoreCase);
        plan.Tools = view.Tools;
        plan.ToolOptions = view.ToolOptions;
        return true;
    }

    // ── world commands: receipts, replay, placement ─────────────────────

    static int ReceiptAmount(string kind, int amount) =>
        kind is IntentKinds.Withdraw or IntentKinds.Trade ? Math.Max(1, amount) : IntentKinds.IsResidentKind(kind) ? 0 : amount;

    /// <summary>
    /// Amounts go through ReceiptAmount both here and in ReplayResult, so equivalent retries
    /// compare equal: a withdraw or trade of 0 is stored as 1, a resident-kind command as 0, and
    /// others as given.
    /// </summary>
    WorldCommandReceipt NewCommandReceipt(IntentMessage intent, ResultMessage result) => new()
    {
        CommandId = intent.CommandId, ActorId = intent.ActorId, UnitKey = intent.UnitKey, Kind = intent.Kind,
        Target = intent.Target, Amount = ReceiptAmount(intent.Kind, intent.Amount), Status = result.Status, Reason = result.Reason
    };

    void RecordWorldCommand(IntentMessage intent, ResultMessage result)
    {
        // A command without an id leaves no receipt and so can never be replayed.
        if (intent.CommandId != Guid.Empty) worldCommandReceipts[intent.CommandId] = NewCommandReceipt(intent, result);
    }

    /// <summary>A retried command id answers with its receipt; the same id for a different intent is refused.</summary>
    static ResultMessage ReplayResult(IntentMessage intent, WorldCommandReceipt receipt)
    {
        // Every identity field and the normalised amount must match; a reused id with anything
        // different is rejected as command_id_conflict instead of repeating the old answer.
        bool same = receipt.Kind == intent.Kind && receipt.Target == intent.Target && receipt.ActorId == intent.ActorId &&
            receipt.UnitKey == intent.UnitKey && receipt.Amount == ReceiptAmount(intent.Kind, intent.Amount);
        return new ResultMessage
        {
            CommandId = intent.CommandId, ActorId = intent.ActorId, UnitKey = intent.UnitKey,
            Status = same ? receipt.Status : CommandStatus.Rejected, Reason = same ? receipt.Reason : "command_id_conflict"
        };
    }

    bool TryReplayWorldCommand(IntentMessage intent, out ResultMessage result)
    {
        result = null;
        // false means no live receipt holds this id.
        if (intent.CommandId == Guid.Empty || !worldCommandReceipts.TryGetValue(intent.CommandId, out var receipt)) return false;
        result = ReplayResult(intent, receipt);
        return true;
    }

    /// <summary>
    /// Looks the command up in the store's archive. While the archive cannot answer, the command is
    /// refused rather than run a second time. The last MaxArchivedReplays answers are kept.
    /// </summary>
    bool TryReplayArchivedCommand(IntentMessage intent, out ResultMessage result)
    {
        result = null;
        var archive = ReceiptArchive;
        // false here, or when the archive lacks the id, means no archived answer exists.
        if (intent.CommandId == Guid.Empty || archive == null) return false;
        // A cached answer is replayed without asking the archive again, even if the archive has
        // since become unavailable.
        if (!archivedReplays.TryGetValue(intent.CommandId, out var receipt))
        {
            try
            {
                // Thrown here so that an unloaded archive takes the same refusal path as a failed
                // load below.
                if (!archive.IsAvailable) throw new InvalidOperationException("The receipt archive is not loaded.");
                if (!archive.Contains(intent.CommandId)) return false;
                // Blocks the simulation thread until the archive load finishes.
                receipt = archive.LoadAsync(intent.CommandId, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Diagnostics?.Invoke($"[GOAP] command {intent.CommandId:D} refused: receipt archive unavailable ({e.GetType().Name}).");
                result = new ResultMessage { CommandId = intent.CommandId, ActorId = intent.ActorId, UnitKey = intent.UnitKey, Status = CommandStatus.Rejected, Reason = "receipt_archive_unavailable" };
                return true;
            }
            archivedReplays[intent.CommandId] = receipt;
            // Oldest-first eviction keeps at most MaxArchivedReplays answers cached.
            archivedReplayOrder.Enqueue(intent.CommandId);
            while (archivedReplayOrder.Count > MaxArchivedReplays) archivedReplays.Remove(archivedReplayOrder.Dequeue());
        }
        // Counts cached and freshly loaded replays alike.
        ArchivedCommandReplays++;
        result = ReplayResult(intent, receipt);
        return true;
    }

    /// <summary>Drops terminal receipts the archive has confirmed; replays then come from the archive.</summary>
    void ArchiveConfirmedCommandReceipts()
    {
        var archive = ReceiptArchive;
        // Sweeps only when the archive's confirmation version has changed since the last sweep.
        if (archive == null || !archive.IsAvailable || archive.ConfirmationVersion == archiveVersionSeen) return;
        archiveVersionSeen = archive.ConfirmationVersion;
        // Iterates a copy because entries are removed inside the loop.
        foreach (var receipt in worldCommandReceipts.Values.ToList())
        {
            // Accepted receipts are still in flight and receipts awaiting durability are not yet
            // published, so both stay in memory.
            if (receipt.Status == CommandStatus.Accepted || worldReceiptsAwaitingDurability.Contains(receipt.CommandId) ||
                !archive.IsConfirmedTerminal(receipt)) continue;
            worldCommandReceipts.Remove(receipt.CommandId);
            checkpointReceipts.Remove(receipt.CommandId);
            ArchivedCommandReceiptsEvicted++;
        }
    }

    /// <summary>
    /// Accepts found_settlement and place_building: the command waits as a pending world action
    /// that searches a site, applies it and reports its result once durable.
    /// </summary>
    string BeginWorldPlacement(IntentMessage intent)
    {
        Settlement settlement = null;
        if (intent.Kind == IntentKinds.FoundSettlement)
        {
            // The city kind must exist in the catalog, matched case-insensitively.
            if (!catalog.CityKinds.Any(k => string.Equals(k.WorksiteId, intent.Target, StringComparison.OrdinalIgnoreCase))) return "unknown_city_kind";
            // Only one founding may be pending in the whole world at a time.
            if (pendingWorldActions.Keys.Any(id => worldCommandReceipts.TryGetValue(id, out var r) && r.Kind == IntentKinds.FoundSettlement)) return "placement_pending";
            if (CapitalCount() >= options.MaxSettlements) return "max_settlements";
        }
        else
        {
            // For place_building the actor id names the settlement.
            if (!settlementById.TryGetValue(intent.ActorId, out settlement)) return "unknown_settlement";
            // The target must be both a worksite and a blueprint.
            if (!catalog.Worksites.ContainsKey(intent.Target) || !catalog.Blueprints.ContainsKey(intent.Target)) return "unknown_blueprint";
            if (settlement.PlacementPending) return "placement_pending";
            // Set on acceptance; FinishWorldAction clears it when the placement ends.
            settlement.PlacementPending = true;
        }
        // The yaw is drawn only for accepted commands, so rejections do not advance random.
        pendingWorldActions[intent.CommandId] = new PendingWorldAction { CommandId = intent.CommandId, Yaw = (float)(random.NextDouble() * 360.0) };
        return "accepted";
    }

    /// <summary>
    /// Runs at the start of every tick while no checkpoint is open: publishes results a durable
    /// checkpoint now holds, moves pending world actions on, and checkpoints newly ended ones.
    /// </summary>
    void AdvanceWorldCommands()
    {
        // Nothing moves while a checkpoint is open or persistence has faulted.
        if (PersistenceCheckpointPending || PersistenceFaulted) return;
        // The world's own checkpoint has resolved, and its token is cleared whatever the outcome.
        if (worldCheckpointToken != 0 && LastResolvedCheckpointToken == worldCheckpointToken)
        {
            worldCheckpointToken = 0;
            // A non-durable outcome leaves the receipts waiting, so the next tick opens a new
            // checkpoint for them.
            if (LastResolvedCheckpointStatus != PersistenceCheckpointStatus.Durable) return;
            PublishWorldResults();
        }
        // A search whose reply has not come within 8000 ms of wall time no longer blocks new
        // searches.
        if (worldContinuationPosted && realClock.ElapsedMilliseconds - worldSearchStartedMs > 8000) worldContinuationPosted = false;
        // A copy, since applying or finishing an action can remove it from the map.
        foreach (var action in pendingWorldActions.Values.ToList())
        {
            // worldContinuationPosted allows one adapter search at a time; once one is posted, the
            // remaining search actions wait for a later tick.
            if (action.Phase == "search" && !worldContinuationPosted) SearchWorldSite(action);
            else if (action.Phase == "site_ready") ApplyWorldAction(action);
        }
        // Results are checkpointed only when some are waiting and no world checkpoint is already
        // open.
        if (worldReceiptsAwaitingDurability.Count == 0 || worldCheckpointToken != 0) return;
        var status = CheckpointSnapshot();
        // A Durable answer publishes at once; Pending keeps the token, so the branch above
        // publishes once it resolves.
        if (status == PersistenceCheckpointStatus.Durable) PublishWorldResults();
        else if (status == PersistenceCheckpointStatus.Pending)
        {
            // The next tick settles this checkpoint before anything else runs.
            worldCheckpointToken = pendingCheckpointToken;
            initialCommandCheckpointPending = true;
        }
    }

    void PublishWorldResults()
    {
        foreach (var id in worldReceiptsAwaitingDurability.ToList())
        {
            // The pending action is dropped as its result is published.
            pendingWorldActions.Remove(id);
            if (worldCommandReceipts.TryGetValue(id, out var r)) Complete(id, r.ActorId, r.UnitKey, r.Status, r.Reason, r.Kind, r.Target);
        }
        worldReceiptsAwaitingDurability.Clear();
        Dirty = true;
    }

    /// <summary>What a pending action places: its kind, settlement (none for a new settlement) and footprint radius.</summary>
    (string Kind, Settlement Settlement, double Radius, Building Moved) PlacementOf(PendingWorldAction action)
    {
        // An action without a receipt is a relocation; if the building or its settlement is gone,
        // the null settlement makes SearchWorldSite fail it.
        if (!worldCommandReceipts.TryGetValue(action.CommandId, out var receipt))
            return buildingById.TryGetValue(action.EntityId, out var moved) && settlementById.TryGetValue(moved.Record.SettlementId, out var home)
                ? ("relocate", home, moved.Radius, moved) : ("relocate", null, 0, null);
        // A new settlement has no owning settlement and no footprint radius.
        if (receipt.Kind == IntentKinds.FoundSettlement) return (receipt.Kind, null, 0, null);
        settlementById.TryGetValue(receipt.ActorId, out var settlement);
        // The settlement is null when it no longer exists, and the radius is 0 for an unknown
        // worksite.
        return (receipt.Kind, settlement, catalog.Worksites.TryGetValue(receipt.Target, out var def) ? FootprintRadius(def) : 0, null);
    }

    void SearchWorldSite(PendingWorldAction action)
    {
        var (kind, settlement, radius, moved) = PlacementOf(action);
        Vec3 near;
        List<Vec3> centers;
        double spacing, searchRadius;
        if (kind == IntentKinds.FoundSettlement)
        {
            // The first capital starts from the ground below the world's up axis, later ones next to
            // a settlement drawn at random.
            near = settlements.Count == 0 ? adapter.ProjectToSurface(new Vec3(0, 1, 0)) : settlements[random.Next(settlements.Count)].Record.Center;
            // The new site must keep SettlementSpacing away from every existing centre and is
            // searched within twice that spacing.
            centers = settlements.Select(s => s.Record.Center).ToList();
            spacing = options.SettlementSpacing;
            searchRadius = options.SettlementSpacing * 2;
        }
        else if (settlement != null)
        {
            // The moving building is left out, so its old spot does not push it away.
            var others = settlement.Buildings.Where(b => b != moved).ToList();
            near = settlement.Record.Center;
            centers = others.Select(b => b.Record.Position).ToList();
            // Spacing is the new radius plus the largest other radius plus clearance, enough to
            // clear any existing footprint: radii 5 and 8 give 13 m plus OverlapClearanceMetres.
            spacing = radius + others.Select(b => b.Radius).DefaultIfEmpty(0).Max() + OverlapClearanceMetres;
            searchRadius = options.SettlementRadius;
        }
        else
        {
            FinishWorldAction(action, CommandStatus.Failed, "unknown_settlement");
            return;
        }
        var id = action.CommandId;
        // Marks a search as in flight and starts its 8000 ms timer.
        worldContinuationPosted = true;
        worldSearchStartedMs = realClock.ElapsedMilliseconds;
        // The reply is marshalled, so it runs during a later Tick on the simulation thread, not
        // inside the adapter.
        adapter.FindSettlementSiteNear(near, centers, spacing, searchRadius, Marshal<Vec3?>(site =>
        {
            worldContinuationPosted = false;
            // The reply is ignored when the action has ended or left the search phase in the
            // meantime.
            if (!pendingWorldActions.TryGetValue(id, out var current) || current.Phase != "search") return;
            if (!site.HasValue) { FinishWorldAction(current, CommandStatus.Failed, "no_site"); return; }
            // The found site is projected onto the ground before it is stored.
            current.Site = adapter.ProjectToSurface(site.Value);
            current.Phase = "site_ready";
            Dirty = true;
        }));
    }

    /// <summary>A site taken meanwhile sends the action back to search.</summary>
    void ApplyWorldAction(PendingWorldAction action)
    {
        var (kind, settlement, radius, moved) = PlacementOf(action);
        // Only site_ready actions get here, and the search reply set Site before moving to that
        // phase.
        var site = action.Site.Value;
        if (kind == IntentKinds.FoundSettlement)
        {
            // The city kind and the cap are checked again because they may have changed since the
            // command was accepted.
            var cityKind = catalog.CityKinds.FirstOrDefault(k => string.Equals(k.WorksiteId, worldCommandReceipts[action.CommandId].Target, StringComparison.OrdinalIgnoreCase));
            if (cityKind == null) { FinishWorldAction(action, CommandStatus.Failed, "unknown_city_kind"); return; }
            if (CapitalCount() >= options.MaxSettlements) { FinishWorldAction(action, CommandStatus.Failed, "max_settlements"); return; }
            // A settlement founded in the meantime within SettlementSpacing, with 0.5 m of slack,
            // sends the action back to search.
            if (settlements.Any(s => Vec3.Distance(s.Record.Center, site) < options.SettlementSpacing - 0.5)) { action.Phase = "search"; return; }
            action.EntityId = CreateSettlement(cityKind, site);
            Diagnostics?.Invoke($"[GOAP] founded {settlementById[action.EntityId].Record.Name}");
            FinishWorldAction(action, CommandStatus.Completed, "");
            return;
        }
        if (settlement == null) { FinishWorldAction(action, CommandStatus.Failed, "unknown_settlement"); return; }
        // Any building in the world except the one being moved that overlaps the site sends the
        // action back to search.
        if (buildingById.Values.Any(b => b != moved && Overlaps(b, site, radius))) { action.Phase = "search"; return; }
        // A relocation ends here without a receipt or a published result.
        if (moved != null)
        {
            moved.Record.Position = site;
            moved.Record.Yaw = action.Yaw;
            moved.Record.Revision++;
            // Clears the ground over the footprint plus clearance at the new site.
            adapter.ClearFootprint(site, radius + OverlapClearanceMetres);
            pendingWorldActions.Remove(action.CommandId);
            Dirty = true;
            return;
        }
        var receipt = worldCommandReceipts[action.CommandId];
        if (!catalog.Worksites.TryGetValue(receipt.Target, out var def)) { FinishWorldAction(action, CommandStatus.Failed, "unknown_blueprint"); return; }
        catalog.Blueprints.TryGetValue(receipt.Target, out var blueprint);
        // A building without a blueprint, or whose blueprint costs nothing, is created already
        // completed.
        var building = AddBuilding(settlement, new BuildingRecord
        {
            Id = Guid.NewGuid(), SettlementId = settlement.Record.Id, WorksiteId = def.Id,
            Position = site, Yaw = action.Yaw, Completed = blueprint == null || blueprint.Costs.Count == 0
        });
        if (building.Record.Completed) homesDirty = true;
        adapter.ClearFootprint(site, radius + OverlapClearanceMetres);
        action.EntityId = building.Record.Id;
        FinishWorldAction(action, CommandStatus.Completed, "");
    }

    /// <summary>Ends a pending action. A command's result waits in the applied phase until a checkpoint holds it.</summary>
    void FinishWorldAction(PendingWorldAction action, CommandStatus status, string reason)
    {
        // Set first, so even a receiptless removal counts as a change to save.
        Dirty = true;
        // Relocations have no receipt, so they are simply removed.
        if (!worldCommandReceipts.TryGetValue(action.CommandId, out var receipt)) { pendingWorldActions.Remove(action.CommandId); return; }
        receipt.Status = status;
        receipt.Reason = reason;
        action.Phase = "applied";
        // Releases the settlement for its next placement.
        if (receipt.Kind == IntentKinds.PlaceBuilding && settlementById.TryGetValue(receipt.ActorId, out var settlement)) settlement.PlacementPending = false;
        // The result is published by PublishWorldResults once a checkpoint holds this state.
        worldReceiptsAwaitingDurability.Add(action.CommandId);
    }
}
