/*
 * Coordinates resident checkpoint batching. BeginCheckpointBatch opens a collection window,
 * ResolveCheckpoint records each resident on a persisted task as a batch owner, and
 * EndCheckpointBatch gives all owners one shared token. PollCheckpointBatch then resolves that
 * token through a single representative resident and hands each owner its durable state. The file
 * also checks and applies confirmed item receipts, rebuilds trade, market, travel and social tasks
 * from saved simulation state (faulting any resident whose state is inconsistent), and derives
 * market venues, prices and facts from settlements, player sites and reported player positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using forever.Goap;
using forever.Goap.Authority;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    public sealed partial class AgentWorld
    {
        /// <summary>
        /// True only between BeginCheckpointBatch and EndCheckpointBatch, and only when batching is
        /// enabled and PersistenceCheckpoint is set; while true, ResolveCheckpoint records owners
        /// instead of resolving each resident alone.
        /// </summary>
        bool collectingCheckpointBatch;
        /// <summary>
        /// Set by EndCheckpointBatch once a non-empty batch has taken a token; cleared by
        /// PollCheckpointBatch as soon as the status stops being Pending.
        /// </summary>
        bool pendingCheckpointBatch;
        public const int MaxPlayerCraftCycles = 10;
        public const int MaxLedgerKeys = 40;
        private const string ResidentEventPrefix = "resident:";
        private const int NormalResidentPriority = 0;
        private const int ReadyResidentPriority = 1;
        SimulationEventQueue residentQueue;
        bool residentSchedulerDraining;
        double residentSchedulerDiscontinuityHours;
        int residentSchedulerSweepVisitsThisTick;
        long residentSchedulerChangeVersion;
        long residentSchedulerGlobalChangeVersion;
        bool residentSchedulerFaulted;
        bool worldContinuationPosted;
        /// <summary>
        /// A nonzero pendingCheckpointToken marks an outstanding boundary, and EndCheckpointBatch
        /// refuses to overwrite it; nextCheckpointToken only ever increments, so each boundary gets
        /// a fresh number.
        /// </summary>
        long worldCheckpointToken;
        internal const int MaxArchivedReplays = 64;

        private readonly AgentCatalog catalog;
        private readonly IWorldAdapter adapter;
        private readonly AgentWorldOptions options;
        private readonly System.Random random;
        long snapshotRevision;
        bool foundingPending;
        bool tierAssignmentsInitialized;
        long viewVersion;
        long nextCheckpointToken;
        long pendingCheckpointToken;
        AgentWorldSnapshot pendingCheckpointSnapshot;
        int checkpointActionCapacity;
        long lastCheckpointEligibilityDiagnosticToken;
        long lastCheckpointTaskRunDiagnosticToken;
        /// <summary>
        /// For a batch, this holds the smallest owner id by Guid.CompareTo; that resident stands in
        /// for the whole batch when ResolveSingleCheckpoint is called.
        /// </summary>
        Guid pendingCheckpointResidentId;
        bool initialCommandCheckpointPending;
        public bool ResidentCheckpointBatchingEnabled { get; private set; }
        public long CheckpointBatches { get; private set; }
        public long CheckpointBatchParticipants { get; private set; }
        /// <summary>
        /// Reports the owner count of a batch boundary, 1 for a single pending checkpoint, and 0
        /// otherwise.
        /// </summary>
        public int PendingCheckpointOwners => pendingCheckpointBatch ? checkpointBatchOwners.Count : PersistenceCheckpointPending ? 1 : 0;

        /// <summary>
        /// Unchanged settings return at once. A switch is refused while a checkpoint is pending, a
        /// batch is collecting, or acknowledgements are unconsumed, so no owner can be resolved
        /// under one mode's rules and consumed under the other's.
        /// </summary>
        public void ConfigureCheckpointBatching(bool enabled)
        {
            if (enabled == ResidentCheckpointBatchingEnabled) return;
            if (PersistenceCheckpointPending || collectingCheckpointBatch || checkpointAcknowledgements.Count != 0)
                throw new System.InvalidOperationException("Checkpoint batching cannot change across an unresolved action boundary.");
            ResidentCheckpointBatchingEnabled = enabled;
        }

        /// <summary>
        /// A resident is ready when it holds a durable acknowledgement or is an owner of the
        /// pending batch.
        /// </summary>
        bool CheckpointPhaseReady(Guid id) =>
            checkpointAcknowledgements.ContainsKey(id) || (pendingCheckpointBatch && checkpointBatchOwners.ContainsKey(id));

        /// <summary>
        /// Acknowledgements whose resident is gone, or whose task differs from the resident's
        /// current task, are collected first and removed afterwards, because removing entries while
        /// enumerating the dictionary would throw.
        /// </summary>
        void BeginCheckpointBatch()
        {
            staleCheckpointAcknowledgements.Clear();
            foreach (var entry in checkpointAcknowledgements)
                if (!residentById.TryGetValue(entry.Key, out var resident) ||
                    resident.Task != entry.Value.Task) staleCheckpointAcknowledgements.Add(entry.Key);
            foreach (var stale in staleCheckpointAcknowledgements) checkpointAcknowledgements.Remove(stale);
            staleCheckpointAcknowledgements.Clear();
            // When batching is off or no persistence checkpoint exists, collection stays off and
            // ResolveCheckpoint resolves every resident individually.
            collectingCheckpointBatch = ResidentCheckpointBatchingEnabled && PersistenceCheckpoint != null;
        }

        void EndCheckpointBatch(bool completed)
        {
            collectingCheckpointBatch = false;
            // An empty batch publishes nothing and consumes no token.
            if (checkpointBatchOwners.Count == 0) return;
            // If the batch was interrupted, or persistence had already faulted, the world is
            // marked faulted and the owners are dropped without acknowledgements, so their
            // transitions stay unconfirmed.
            if (!completed || PersistenceFaulted)
            {
                PersistenceFaulted = true;
                PersistenceFaultReason = "checkpoint_batch_interrupted";
                Diagnostics?.Invoke("[GOAP] resident checkpoint batch interrupted; unconfirmed transitions remain paused.");
                checkpointBatchOwners.Clear();
                return;
            }
            if (pendingCheckpointToken != 0) throw new System.InvalidOperationException("A resident checkpoint batch cannot replace another pending boundary.");
            pendingCheckpointBatch = true;
            // One deterministic boundary can represent many barrier-complete
            // owners. Its token remains scalar (numbers, not identifiers),
            // while every owner's readiness edge is published independently.
            pendingCheckpointToken = ++nextCheckpointToken;
            // The loop keeps the smallest id, so the representative does not depend on dictionary
            // order; owners {B, A} with A < B always pick A.
            var first = Guid.Empty;
            foreach (var id in checkpointBatchOwners.Keys)
            {
                if (first == Guid.Empty || id.CompareTo(first) < 0) first = id;
                // Each owner's readiness is signalled separately, even though all of them share
                // one token.
                SchedulerReadinessChanged(id);
            }
            pendingCheckpointResidentId = first;
            CheckpointBatches++;
            CheckpointBatchParticipants += checkpointBatchOwners.Count;
            // The measurement scope lasts until the method returns, so the immediate poll below is
            // timed as checkpoint work.
            using var performance = Performance?.Measure(SimulationStage.Checkpoint);
            // Polling right away lets a boundary that is already durable resolve in the same call.
            PollCheckpointBatch();
        }

        /// <summary>
        /// Resolves the representative's checkpoint. Pending returns unchanged. Durable copies each
        /// owner's state out of the prepared snapshot into checkpointAcknowledgements. Any other
        /// status clears the owners without acknowledging them.
        /// </summary>
        PersistenceCheckpointStatus PollCheckpointBatch()
        {
            var status = ResolveSingleCheckpoint(pendingCheckpointResidentId, out var preparedSnapshot);
            if (status == PersistenceCheckpointStatus.Pending) return status;
            // Publish exactly the prepared snapshot revision; activation may
            // already have replaced the live resident phase with the next one.
            List<(Resident Resident, CheckpointOwner Owner)> background = null;
            if (status == PersistenceCheckpointStatus.Durable)
            {
                int advanced = 0;
                // A durable status with no captured snapshot cannot be matched to owners, so it
                // faults persistence and throws.
                if (preparedSnapshot == null)
                {
                    PersistenceFaulted = true;
                    PersistenceFaultReason = "checkpoint_batch_boundary_missing";
                    throw new System.InvalidOperationException("A durable checkpoint batch has no captured boundary.");
                }
                // States are taken from the snapshot rather than from live residents, because a
                // live resident may already have moved on to its next phase.
                foreach (var resident in preparedSnapshot.Residents)
                    if (checkpointBatchOwners.TryGetValue(resident.Id, out var owner))
                    {
                        owner.State = resident.SimulationState;
                        checkpointAcknowledgements[resident.Id] = owner;
                        advanced++;
                        // Owners whose task is finalizing are put aside and finalized only after
                        // the batch flags are cleared.
                        if (owner.Task.Finalizing && residentById.TryGetValue(resident.Id, out var liveOwner))
                            (background ??= new List<(Resident Resident, CheckpointOwner Owner)>()).Add((liveOwner, owner));
                    }
                // Every owner must appear in the snapshot; for example, 3 owners with only 2
                // matched residents faults persistence and throws.
                if (advanced != checkpointBatchOwners.Count)
                {
                    PersistenceFaulted = true;
                    PersistenceFaultReason = "checkpoint_batch_owner_missing";
                    throw new System.InvalidOperationException("A durable checkpoint batch is missing a resident owner.");
                }
            }
            // Batch state is reset before finalization, so FinalizeTask runs with no batch
            // pending.
            checkpointBatchOwners.Clear();
            pendingCheckpointBatch = false;
            // In shadow mode, a finalizing owner is published after the
            // pre-final continuation is persisted; continuation failure is
            // recoverable while finalization failure remains fail-closed.
            if (background != null)
                foreach (var item in background)
                    if (item.Resident.Task == item.Owner.Task &&
                        item.Owner.State != null &&
                        ResidentCheckpointEquality.SameCheckpointPhase(item.Resident.Record.SimulationState, item.Owner.State))
                    {
                        checkpointAcknowledgements.Remove(item.Resident.Record.Id);
                        FinalizeTask(item.Resident, item.Owner.Task);
                    }
            return status;
        }

        /// <summary>
        /// Checks for a stored acknowledgement first, then for a single boundary that is already
        /// outstanding, then whether to join the batch being collected, and only then resolves the
        /// resident individually.
        /// </summary>
        PersistenceCheckpointStatus ResolveCheckpoint(Guid residentId)
        {
            residentById.TryGetValue(residentId, out var resident);
            if (checkpointAcknowledgements.TryGetValue(residentId, out var acknowledged))
            {
                // The acknowledgement is removed whether or not it matches, so each one is
                // consumed at most once.
                checkpointAcknowledgements.Remove(residentId);
                var durable = acknowledged.State ??
                    throw new System.InvalidOperationException("A checkpoint acknowledgement has no durable phase.");
                // If the live state version is older than the durable one, the resident is faulted
                // as unrecoverable.
                if (resident != null && resident.Record.SimulationState.StateVersion < durable.StateVersion)
                {
                    FaultUnrecoverableAction(resident, "checkpoint_phase_revision_regressed");
                    return PersistenceCheckpointStatus.Failed;
                }
                if (resident != null && resident.Task == acknowledged.Task &&
                    ResidentCheckpointEquality.SameCheckpointPhase(resident.Record.SimulationState, durable))
                    return PersistenceCheckpointStatus.Durable;
            }
            // While collecting, a single-resident boundary may already hold the token; only its
            // own resident resolves it, and every other resident waits as Pending.
            if (collectingCheckpointBatch && pendingCheckpointToken != 0 && !pendingCheckpointBatch)
                return residentId != pendingCheckpointResidentId
                    ? PersistenceCheckpointStatus.Pending
                    : ResolveSingleCheckpoint(residentId, out _);
            // Only residents on persisted task kinds join the batch; every other resident falls
            // through to single resolution.
            var task = collectingCheckpointBatch ? resident?.Task : null;
            if (task != null && IsPersistedTask(task.Kind))
            {
                // A new entry replaces any earlier owner entry for the same resident, which then
                // reports Pending until the batch resolves.
                checkpointBatchOwners[residentId] = new CheckpointOwner { Task = task };
                return PersistenceCheckpointStatus.Pending;
            }
            return ResolveSingleCheckpoint(residentId, out _);
        }

        /// <summary>
        /// The currency key matches ignoring case. Any other key maps to the first catalog resource
        /// key equal to it ignoring case, or to "" when none matches; with a catalog key "wood",
        /// the input "WOOD" becomes "wood".
        /// </summary>
        public string CanonicalGiftKey(string key) =>
            string.Equals(key, Economy.CurrencyKey, StringComparison.OrdinalIgnoreCase)
                ? Economy.CurrencyKey
                : catalog.Resources.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) ?? "";

        public string ValidateResidentGift(ItemTransferRequest request) =>
            ValidateResidentReceipt(request.RecipientId, request.ItemKey, request.Quantity);

        /// <summary>
        /// Grants require the key to be spelled exactly as canonicalized, so "Wood" fails as
        /// unknown_item when the catalog key is "wood". Gifts skip this check.
        /// </summary>
        public string ValidateResidentGrant(ItemGrantRequest request) =>
            CanonicalGiftKey(request.ItemKey) != request.ItemKey
                ? "unknown_item"
                : ValidateResidentReceipt(request.RecipientId, request.ItemKey, request.Quantity);

        /// <summary>
        /// Returns "" when the receipt is accepted, otherwise a reason code. For currency only coin
        /// overflow is checked; for items the resident must be idle, carry nothing or the same key,
        /// and have room left in the stack.
        /// </summary>
        string ValidateResidentReceipt(Guid recipient, string itemKey, int quantity)
        {
            if (!residentById.TryGetValue(recipient, out var resident)) return "recipient_missing";
            var record = resident.Record;
            if (itemKey == Economy.CurrencyKey)
                return record.Coins >= 0 && record.Coins <= int.MaxValue - quantity ? "" : "quantity_overflow";
            if (resident.Task != null) return "recipient_busy";
            if (record.CarryAmount > 0 && record.CarryKey != itemKey) return "recipient_carry_conflict";
            // With a stack size of 20 and 15 already carried, a quantity of 6 fails as
            // inventory_full.
            if (quantity > catalog.StackSize(itemKey) - record.CarryAmount) return "inventory_full";
            return record.CarryAmount >= 0 && record.CarryAmount <= int.MaxValue - quantity ? "" : "quantity_overflow";
        }

        /// <summary>
        /// Accepts only a succeeded, non-replay, known result for an existing resident. It
        /// overwrites coins and carry with the result's values instead of adding to them, then
        /// marks the world dirty.
        /// </summary>
        public void ApplyConfirmedResidentGift(Guid recipient, ItemTransferResult result)
        {
            if (!result.Succeeded || result.Replay || result.Unknown || result.NotFound ||
                !residentById.TryGetValue(recipient, out var resident))
                throw new System.InvalidOperationException("Cannot apply an unconfirmed resident gift.");
            resident.Record.Coins = result.RecipientCoins;
            resident.Record.CarryKey = result.RecipientCarryKey;
            resident.Record.CarryAmount = result.RecipientCarryAmount;
            Dirty = true;
        }

        /// <summary>
        /// Follows the same rules as the gift path: only a confirmed, non-replay result is applied,
        /// and the recipient's coins and carry are replaced by the result's values.
        /// </summary>
        public void ApplyConfirmedResidentGrant(Guid recipient, ItemGrantResult result)
        {
            if (!result.Succeeded || result.Replay || result.Unknown || result.NotFound ||
                !residentById.TryGetValue(recipient, out var resident))
                throw new System.InvalidOperationException("Cannot apply an unconfirmed resident grant.");
            resident.Record.Coins = result.RecipientCoins;
            resident.Record.CarryKey = result.RecipientCarryKey;
            resident.Record.CarryAmount = result.RecipientCarryAmount;
            Dirty = true;
        }

        public long TradedUnits { get; private set; }

        bool relocationRunning;

        internal const double OverlapClearanceMetres = 1.0;
        private const double ReprojectToleranceMetres = 25.0;
        const int MaxProduceCycles = 4;

        /// <summary>
        /// A null point, or a NaN or infinite value in any component, returns false.
        /// </summary>
        static bool Finite(Vec3? point) => point.HasValue
            && !double.IsNaN(point.Value.X) && !double.IsInfinity(point.Value.X)
            && !double.IsNaN(point.Value.Y) && !double.IsInfinity(point.Value.Y)
            && !double.IsNaN(point.Value.Z) && !double.IsInfinity(point.Value.Z);
        /// <summary>
        /// Returns false when no command is active or the task kind is not handled here, so the
        /// caller can deal with it. Returns true once the kind is handled, including when the
        /// resident was faulted.
        /// </summary>
        bool RestoreAdditionalTask(Resident resident)
        {
            var state = resident.Record.SimulationState;
            if (state.ActiveCommandId == Guid.Empty) return false;
            if (state.TaskKind == "socialize")
            {
                RestoreSocialTask(resident);
                return true;
            }
            if (state.TaskKind == "travel")
            {
                RestoreTravelTask(resident);
                return true;
            }
            if (state.TaskKind != "trade" && state.TaskKind != "attend_market") return false;
            if (!ValidAdditionalState(resident) || resident.Settlement == null)
            {
                FaultUnrecoverableAction(resident, "restore_invalid_market_state");
                return true;
            }
            var restored = RestoredTask(state);
            // An attendant must be a merchant at a completed building in its own settlement and
            // must be in market_approach or attending.
            if (state.TaskKind == "attend_market")
            {
                if (!IsMerchant(resident) || !buildingById.TryGetValue(state.WorksiteId, out var attendedSite) ||
                    !attendedSite.Record.Completed || attendedSite.Record.SettlementId != resident.Record.SettlementId ||
                    (state.CurrentAction != "market_approach" && state.CurrentAction != "attending"))
                {
                    FaultUnrecoverableAction(resident, "restore_invalid_attendant");
                    return true;
                }
                restored.Routine = AttendMarketRoutine(resident, attendedSite);
            }
            else
            {
                var market = state.Market;
                // A trade must carry a positive amount equal to TaskAmount and be in a listed
                // phase. Its venue must be another settlement or a player market that still
                // resolves to the saved worksite, and market_stored requires an empty carry.
                string[] phases = { "market_prepare", "market_withdrawn", "market_dealing", "market_return", "market_storing", "market_stored" };
                if (market == null || market.Amount <= 0 || market.Amount != state.TaskAmount ||
                    !phases.Contains(state.CurrentAction) ||
                    market.VenueId == resident.Record.SettlementId ||
                    VenueById(market.VenueId) is not MarketVenue venue ||
                    venue.Site.Record.Id != state.WorksiteId ||
                    (state.CurrentAction == "market_stored" && resident.Record.CarryAmount != 0))
                {
                    FaultUnrecoverableAction(resident, "restore_invalid_trade");
                    return true;
                }
                restored.Routine = TradeRoutine(
                    resident, venue, market.Sell, market.Buy, market.Amount);
            }
            resident.Task = restored;
            return true;
        }
        /// <summary>
        /// Copies only the task's identity fields; each caller assigns the Routine afterwards.
        /// </summary>
        static TaskRun RestoredTask(ResidentSimulationState state) => new()
        {
            CommandId = state.ActiveCommandId, UnitKey = state.UnitKey, Kind = state.TaskKind,
            Target = state.TaskTarget, SiteId = state.WorksiteId,
        };
        /// <summary>
        /// Requires a loaded action state that matches the resident. Work timers must be finite and
        /// either exactly remaining -1 with total 0, or 0 ≤ remaining ≤ total with total &gt; 0;
        /// remaining 5 with total 3 fails.
        /// </summary>
        private bool ValidAdditionalState(Resident resident)
        {
            var state = resident.Record.SimulationState;
            if (!loadedActionStates.TryGetValue(state.ActiveCommandId, out var action)) return false;
            if (!MatchesResidentActionState(resident, state, action)) return false;
            return !double.IsNaN(state.WorkRemainingSeconds) && !double.IsInfinity(state.WorkRemainingSeconds) &&
                !double.IsNaN(state.WorkTotalSeconds) && !double.IsInfinity(state.WorkTotalSeconds) &&
                ((state.WorkRemainingSeconds == -1 && state.WorkTotalSeconds == 0) ||
                    (state.WorkRemainingSeconds >= 0 && state.WorkTotalSeconds > 0 &&
                     state.WorkRemainingSeconds <= state.WorkTotalSeconds));
        }
        void RestoreTravelTask(Resident resident)
        {
            var state = resident.Record.SimulationState;
            var travel = state.TravelAction;
            string[] phases = { "travel_prepare", "travel_moving", "travel_search", "travel_site", "travel_arrived", "travel_following" };
            // Destination and start must be finite except in travel_prepare, and travel_site needs
            // a completed search. A leader may never be in travel_following; a non-leader may only
            // be in prepare, moving or following.
            bool valid = travel != null && phases.Contains(state.CurrentAction) &&
                ValidAdditionalState(resident) &&
                (state.CurrentAction == "travel_prepare" || Finite(travel.Destination)) &&
                (state.CurrentAction == "travel_prepare" || Finite(travel.Start)) &&
                (state.CurrentAction != "travel_site" || travel.SearchCompleted) &&
                (travel.FoundingSite == null || Finite(travel.FoundingSite)) &&
                (resident.Record.Travel == null ||
                    (resident.Record.Travel.Legs >= 0 &&
                     (!resident.Record.Travel.Leader || state.CurrentAction != "travel_following") &&
                     (resident.Record.Travel.Leader ||
                      state.CurrentAction == "travel_prepare" || state.CurrentAction == "travel_moving" ||
                      state.CurrentAction == "travel_following")));
            // A resident with no travel group must belong to a settlement.
            if (!valid || (resident.Record.Travel == null && resident.Settlement == null))
            {
                FaultUnrecoverableAction(resident, "restore_invalid_travel");
                return;
            }
            var restored = RestoredTask(state);
            // Without a travel record the routine is an empty enumerator; otherwise the resident
            // gets the leader or follower routine, chosen by the Leader flag.
            restored.Routine = resident.Record.Travel == null
                ? Enumerable.Empty<Step>().GetEnumerator()
                : resident.Record.Travel.Leader
                    ? TravelLeaderRoutine(resident)
                    : TravelFollowerRoutine(resident);
            resident.Task = restored;
            // A resident restored mid-search sets foundingPending again from the loaded state.
            if (state.CurrentAction == "travel_search") foundingPending = true;
        }
        void RestoreSocialTask(Resident resident)
        {
            var state = resident.Record.SimulationState;
            var session = state.Social;
            // social_approach needs no session id and no participants. Later phases need a session
            // id, at least 2 distinct participants including this resident, and a finite positive
            // duration; the Applied flag must agree with social_applied.
            if (session is null || !ValidAdditionalState(resident) || resident.Settlement == null ||
                !new[] { "social_approach", "social_participating", "social_applied" }.Contains(state.CurrentAction) ||
                (state.CurrentAction == "social_applied") != session.Applied ||
                (state.CurrentAction == "social_approach" && (session.SessionId != default || session.Participants.Count != 0)) ||
                (state.CurrentAction != "social_approach" &&
                 ((session.SessionId == default || session.Participants.Count < 2 || session.Participants.Distinct().Count() != session.Participants.Count ||
                   !session.Participants.Contains(resident.Record.Id)) ||
                  !IsFinitePositive(session.DurationSeconds))))
            {
                FaultUnrecoverableAction(resident, "restore_invalid_social_state");
                return;
            }
            var restored = RestoredTask(state);
            if (state.CurrentAction == "social_approach")
            {
                // The approach target must exist in the same settlement; the approacher is added
                // to that target's SocialApproaches again.
                if (!residentById.TryGetValue(session.TargetId, out var target) || !ReferenceEquals(target.Settlement, resident.Settlement))
                {
                    FaultUnrecoverableAction(resident, "restore_missing_social_target");
                    return;
                }
                restored.SocialTarget = target;
                target.SocialApproaches.Add(resident);
                restored.Routine = SocializeRoutine(resident, target);
            }
            else restored.Routine = ConversationRoutine(resident);
            resident.Task = restored;
        }
        /// <summary>
        /// Runs after the tasks are restored. It groups socializing residents by session id into
        /// shared Conversation objects, then checks every session that is not fully applied. It
        /// stops at the first faulted participant, so later sessions go unchecked.
        /// </summary>
        void RestoreConversations()
        {
            var sessions = new Dictionary<Guid, Conversation>(); foreach (var r in residentById.Values)
            {
                var s = r.Record.SimulationState.Social;
                if (r.Task?.Kind != "socialize" || s is null || s.SessionId == default) continue;
                if (!sessions.TryGetValue(s.SessionId, out var c)) sessions[s.SessionId] = c =  new() { Id = s.SessionId };
                c.Participants.Add(r); r.Conversation = c;
            }
            foreach (var c in sessions.Values)
            {
                // Sessions in which every participant has already applied are not validated.
                if (c.Participants.All(x => x.Record.SimulationState.Social.Applied)) continue;
                var ids = c.Participants.Select(x => x.Record.Id).OrderBy(x => x).ToArray();
                foreach (var r in c.Participants)
                {
                    var s = r.Record.SimulationState.Social;
                    // Each participant's saved list must equal the gathered set, and every pair
                    // must share a settlement and stand no more than 3.0 apart.
                    if (c.Participants.Count < 2 || !s.Participants.OrderBy(x => x).SequenceEqual(ids) ||
                        c.Participants.Any(o => !ReferenceEquals(o.Settlement, r.Settlement) ||
                            Vec3.Distance(o.Record.Position, r.Record.Position) > 3.0))
                    {
                        FaultUnrecoverableAction(r, "restore_invalid_social_session");
                        return;
                    }
                }
            }
        }

        private EconomyDef Economy => catalog.Economy;
        /// <summary>
        /// Picks the first completed building whose worksite matches the market worksite ignoring
        /// case; returns null when the economy is disabled.
        /// </summary>
        private Building MarketOf(Settlement s) => Economy.Enabled
            ? s.Buildings.FirstOrDefault(b => b.Record.Completed &&
                string.Equals(b.Record.WorksiteId, Economy.MarketWorksiteId, StringComparison.OrdinalIgnoreCase))
            : null;
        private bool IsMerchant(Resident r) => string.Equals(r.Record.JobId, Economy.MerchantJobId,
            StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The market is open if any awake merchant stands within AttendantRadius plus the site
        /// radius; an attendant radius of 5 and a site radius of 2 give 7.
        /// </summary>
        private bool MarketOpen(Settlement s, Building site) => s.Residents.Any(r =>
            !r.Sleeping && IsMerchant(r) &&
            Vec3.Distance(r.Record.Position, site.Record.Position) <= Economy.AttendantRadius + site.Radius);

        public void SetPlayerPositions(IReadOnlyDictionary<string, Vec3> positions)
        {
            // Canonicalize before comparison. A bare count followed by a
            // mutating replacement lets duplicate/case-variant reports hide
            // real tier movement, and reentrant callers can still race the read.
            var canonical = new Dictionary<string, Vec3>(StringComparer.OrdinalIgnoreCase);
            // Blank keys are dropped, and keys that differ only by case collapse into one entry
            // holding the last value enumerated.
            foreach (var entry in positions) if (!string.IsNullOrWhiteSpace(entry.Key)) canonical[entry.Key] = entry.Value;
            // A change is a different count, or any key that is new or whose position moved at
            // all.
            bool changed = canonical.Count != playerPositions.Count ||
                canonical.Any(entry => !playerPositions.TryGetValue(entry.Key, out var old) ||
                    Vec3.Distance(old, entry.Value) > 0);
            playerPositions.Clear(); foreach (var entry in canonical) playerPositions[entry.Key] = entry.Value;
            // The first call always refreshes every tier, even when nothing has moved.
            if (!changed && tierAssignmentsInitialized) return;
            if (!tierAssignmentsInitialized) RefreshAllSimulationTiers();
            else foreach (var r in residentById.Values) RefreshSimulationTier(r);
        }

        bool IsPlayerMarket(Building b) => Economy.Enabled && b.Record.Completed &&
            b.Record.OwnerPlayer.Length > 0 && playerSites.Contains(b) &&
            Economy.PlayerMarketWorksites.Contains(b.Record.WorksiteId, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Yields settlement markets first, then player markets; yields nothing when the economy is
        /// disabled.
        /// </summary>
        IEnumerable<MarketVenue> Venues()
        {
            if (!Economy.Enabled) yield break;
            foreach (var s in settlements)
            {
                var site = MarketOf(s);
                if (site != null) yield return new() { Settlement = s, Site = site };
            }
            foreach (var b in playerSites)
                if (IsPlayerMarket(b)) yield return new() { Site = b };
        }
        MarketVenue VenueById(Guid id)
        {
            if (!Economy.Enabled) return null;
            // The id is looked up as a settlement first and as a player market building second.
            if (settlementById.TryGetValue(id, out var s)) return MarketOf(s) is { } site ? new() { Settlement = s, Site = site } : null;
            return buildingById.TryGetValue(id, out var pm) && IsPlayerMarket(pm) ? new() { Site = pm } : null;
        }
        /// <summary>
        /// Settlement venues are open while a merchant attends. Player venues are open only while
        /// the owning player's reported position is within the attendant radius plus the site
        /// radius.
        /// </summary>
        bool VenueOpen(MarketVenue v)
        {
            if (v.Settlement != null) return MarketOpen(v.Settlement, v.Site);
            return playerPositions.TryGetValue(v.OwnerPlayer, out var p) &&
                Vec3.Distance(p, v.Site.Record.Position) <= Economy.AttendantRadius + v.Site.Radius;
        }
        /// <summary>
        /// Settlement venues hold KeepStock units back from sale; player markets hold nothing back.
        /// </summary>
        int Reserve(MarketVenue v) => v.Settlement != null ? Economy.KeepStock : 0;
        /// <summary>
        /// Demand is the exact order plus, for food items, the generic "food" order, clamped at
        /// zero; an exact order of 3 with a food order of -5 gives 0.
        /// </summary>
        int MarketDemand(MarketVenue v, string key)
        {
            if (v.Settlement == null) return 0;
            var record = v.Settlement.Record;
            int demand = record.Orders.TryGetValue(key, out var exact) ? exact : 0;
            if (catalog.IsFood(key) && record.Orders.TryGetValue("food", out var generic)) demand += generic;
            return Math.Max(0, demand);
        }
        /// <summary>
        /// The shifts let a caller price stock and demand as they would be after a trade; both are
        /// clamped at zero before Economy.Price is called.
        /// </summary>
        int Quote(MarketVenue v, TradeSide side, string key, int quality, Guid traderId,
            int supplyShift = 0, int demandShift = 0) => Economy.Price(side, key, quality,
            Math.Max(0, StockLedger.Amount(v.Stock, key) + supplyShift), Math.Max(0, MarketDemand(v, key) + demandShift),
            traderId, v.Id);
        void AddMarketFacts(FactsMessage facts)
        {
            // Open status remains attendance-backed and buyer-specific; only
            // deterministic public prices/stock/reserve are summarized here.
            foreach (var v in Venues())
            {
                var fact = new MarketFact
                {
                    SettlementId = v.Settlement?.Record.Id ?? Guid.Empty,
                    BuildingId = v.Site.Record.Id,
                    Position = v.Site.Record.Position,
                    Open = VenueOpen(v),
                    Treasury = v.Till,
                };
                FillPrices(v, fact.BuyPrices, fact.SellPrices);
                facts.Markets.Add(fact);
            }
        }
        void FillPrices(MarketVenue v, Dictionary<string, int> buyPrices, Dictionary<string, int> sellPrices)
        {
            // Known universe = config plus its own till's goods.
            foreach (var key in Economy.BasePrices.Keys.Concat(v.Stock.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // buyPrices takes the Sell-side quote and sellPrices the Buy-side quote, both at
                // quality 0 with the default trader id. A sell price is listed only when stock
                // exceeds the reserve, so a stock of 5 against a reserve of 5 is left out.
                buyPrices[key] = Quote(v, TradeSide.Sell, key, 0, default);
                if (StockLedger.Amount(v.Stock, key) > Reserve(v)) sellPrices[key] = Quote(v, TradeSide.Buy, key, 0, default);
            }
        }
        (Vec3 Point, double StandoffMetres) StoragePoint(Settlement s, Vec3 from)
        {
            // Picks the nearest completed storage building, or else the settlement's first
            // building of any kind; the standoff is that building's radius plus 1.5. A settlement
            // with no buildings falls back to its center with a standoff of 3.0.
            var target = s.Buildings.Where(b => b.Record.Completed && b.Def.IsStorage)
                .OrderBy(b => Vec3.Distance(b.Record.Position, from)).FirstOrDefault() ?? s.Buildings.FirstOrDefault();
            return target != null ? (target.Record.Position, target.Radius + 1.5) : (s.Record.Center, 3.0);
        }
    }
}
