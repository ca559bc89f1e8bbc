/*
 * Builds checkpoint snapshots of the world, advances the simulation each tick, picks each
 * resident's simulation tier from player distance, updates needs, and executes intents. Snapshot
 * capture either clones every record or, in shared mode, reuses a per-object cached clone while
 * its content still matches the live record. Tick is gated by persistence: a faulted store stops
 * work, an outstanding batch is only polled, and an initial command checkpoint must resolve before
 * world commands, inbox actions and residents run. Execute answers replayed command ids from
 * stored results, dispatches new intents by kind, and checkpoints accepted persisted resident
 * tasks, rolling the resident back if that checkpoint fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using forever.Goap.Protocol;

namespace forever.Goap.Agents;
public sealed partial class AgentWorld
{
    /// <summary>
    /// With shareCheckpointRecords true, each settlement, building, receipt, resident and action
    /// record comes from a cache that is re-cloned only when the equality helpers report a change,
    /// so unchanged objects cost no clone. The snapshot then holds the cached instances themselves,
    /// so changing an exported record would also change what the next capture compares against.
    /// With false, everything is cloned fresh and no cache is read or written.
    /// </summary>
    AgentWorldSnapshot CaptureSnapshot(bool shareCheckpointRecords)
    {
        // Runs before worldCommandReceipts is enumerated below, so the exported receipt set
        // reflects whatever this archiving step has done.
        ArchiveConfirmedCommandReceipts();
        // Pre-increment stores the new value, so every capture advances the counter even if the
        // snapshot is never written.
        var snapshot = new AgentWorldSnapshot { SnapshotRevision = ++snapshotRevision, SavedHours = Hours };
        using (Performance?.Measure(SimulationStage.DomainClone))
        {
            snapshot.PendingWorldActions = pendingWorldActions.Values.Select(action => action.Copy()).ToList();
            // Keeps only arrival hours less than 24 hours old: at Hours 100, an arrival at 77 is
            // kept and one at 76 is dropped. A settlement with no recent arrivals still gets a
            // record with an empty list.
            snapshot.MigrationArrivals = arrivals.Select(x => new MigrationArrivalRecord { SettlementId = x.Key, Hours = x.Value.Where(hour => Hours - hour < 24.0).ToList() }).ToList();
            // Capacities only presize the lists; they still grow if more items are added.
            snapshot.Settlements.Capacity = settlements.Count;
            snapshot.Buildings.Capacity = buildingById.Count;
            foreach (var settlement in settlements)
            {
                SettlementRecord record;
                if (shareCheckpointRecords)
                {
                    // The cached clone is replaced whenever it is missing or differs from the live
                    // record, so the exported record always equals the current content.
                    if (settlement.CheckpointRecord is null || !DomainCheckpointEquality.Same(settlement.Record, settlement.CheckpointRecord))
                        settlement.CheckpointRecord = AgentWorldSnapshots.CloneSettlement(settlement.Record);
                    record = settlement.CheckpointRecord;
                }
                else
                {
                    record = AgentWorldSnapshots.CloneSettlement(settlement.Record);
                }
                snapshot.Settlements.Add(record);
                // Settlement buildings are exported in settlement order, each right after its
                // settlement's record is added.
                foreach (var building in settlement.Buildings) snapshot.Buildings.Add(CaptureBuilding(building, shareCheckpointRecords));
            }
            // Player sites belong to no settlement, so they are appended after every settlement's
            // buildings.
            foreach (var building in playerSites) snapshot.Buildings.Add(CaptureBuilding(building, shareCheckpointRecords));
        }
        snapshot.Residents.Capacity = residentById.Count;
        // The number of action records is only known after the resident loop, so the previous
        // shared capture's count is used as the guess.
        snapshot.ActionStates.Capacity = checkpointActionCapacity;
        snapshot.CommandReceipts.Capacity = worldCommandReceipts.Count;
        foreach (var receipt in worldCommandReceipts.Values)
        {
            WorldCommandReceipt exported;
            if (shareCheckpointRecords)
            {
                // The receipt cache is keyed by CommandId and refreshed when SameContent fails;
                // entries for receipts no longer present are not removed here.
                if (!checkpointReceipts.TryGetValue(receipt.CommandId, out var cached) || !receipt.SameContent(cached))
                    checkpointReceipts[receipt.CommandId] = cached = CloneCheckpointReceipt(receipt);
                exported = cached;
            }
            else
            {
                exported = CloneCheckpointReceipt(receipt);
            }
            snapshot.CommandReceipts.Add(exported);
        }
        // Residents and receipts are handled outside the DomainClone block above, which is why the
        // clone helpers measure themselves.
        foreach (var resident in residentById.Values)
        {
            var record = resident.Record;
            if (shareCheckpointRecords)
            {
                var cached = resident.CheckpointRecord;
                if (cached is null || !ResidentCheckpointEquality.Same(record, cached))
                    resident.CheckpointRecord = cached = CloneCheckpointResident(record);
                record = cached;
            }
            else
            {
                record = CloneCheckpointResident(record);
            }
            snapshot.Residents.Add(record);
            // State is read from the exported record, which in shared mode is the cached clone
            // rather than the live record.
            var state = record.SimulationState;
            if (state.ActiveCommandId == Guid.Empty)
            {
                // With no active command, no action record is exported, and the action cache is
                // cleared so a later command is never compared with an old state.
                if (shareCheckpointRecords) { resident.CheckpointAction = null; resident.CheckpointActionState = null; }
                continue;
            }
            // An active command with no running task means the action was loaded but not resumed;
            // its loaded record is re-exported field by field as a new object, and nothing is
            // exported if no loaded record exists.
            if (resident.Task is null)
            {
                if (loadedActionStates.TryGetValue(state.ActiveCommandId, out var loaded))
                    snapshot.ActionStates.Add(new ResidentActionStateRecord
                    {
                        FormatVersion = loaded.FormatVersion,
                        Id = loaded.Id,
                        ResidentId = loaded.ResidentId,
                        CommandId = loaded.CommandId,
                        Revision = loaded.Revision,
                        IntentKind = loaded.IntentKind,
                        IntentTarget = loaded.IntentTarget,
                        UnitKey = loaded.UnitKey,
                        Phase = loaded.Phase,
                        Payload = loaded.Payload,
                        SimulationTimeHours = loaded.SimulationTimeHours
                    });
                continue;
            }
            // The cached action record is reused when the exported state has the same content as
            // the state it was built from.
            if (shareCheckpointRecords &&
                resident.CheckpointAction is not null &&
                resident.CheckpointActionState is not null &&
                ResidentCheckpointEquality.SameState(state, resident.CheckpointActionState))
            {
                // When the content matches but the instance differs, the payload cache is told
                // that this new instance maps to the existing payload.
                if (!ReferenceEquals(state, resident.CheckpointActionState))
                    CheckpointActionPayloadCache.Remember(state, resident.CheckpointAction.Payload);
                snapshot.ActionStates.Add(resident.CheckpointAction);
                continue;
            }
            // Id and CommandId are both the active command id, Revision is the state's
            // StateVersion, and Payload is the whole state as JSON.
            var action = new ResidentActionStateRecord
            {
                Id = state.ActiveCommandId, ResidentId = resident.Record.Id, CommandId = state.ActiveCommandId,
                Revision = state.StateVersion,
                IntentKind = state.TaskKind,
                IntentTarget = state.TaskTarget, UnitKey = state.UnitKey,
                Phase = state.CurrentAction, Payload = SerializeActionState(state), SimulationTimeHours = state.SimulationTimeHours
            };
            snapshot.ActionStates.Add(action);
            // Shared mode caches the state instance and its record so the next capture can skip
            // serialization when nothing changed.
            if (shareCheckpointRecords)
            {
                CheckpointActionPayloadCache.Remember(state, action.Payload);
                resident.CheckpointActionState = state;
                resident.CheckpointAction = action;
            }
        }
        // Only shared captures update the presize count.
        if (shareCheckpointRecords)
            checkpointActionCapacity = snapshot.ActionStates.Count;
        // The scheduler export follows the same sharing rule as the domain records.
        snapshot.Scheduler = SchedulerExport(shareCheckpointRecords);
        return snapshot;
    }
    /// <summary>
    /// Follows the same reuse-or-reclone rule as settlements.
    /// </summary>
    static BuildingRecord CaptureBuilding(Building building, bool shareCheckpointRecords)
    {
        if (!shareCheckpointRecords)
            return AgentWorldSnapshots.CloneBuilding(building.Record);
        if (building.CheckpointRecord is null || !DomainCheckpointEquality.Same(building.Record, building.CheckpointRecord))
            building.CheckpointRecord = AgentWorldSnapshots.CloneBuilding(building.Record);
        return building.CheckpointRecord;
    }
    ResidentRecord CloneCheckpointResident(ResidentRecord record)
    {
        // The using declaration keeps the measurement open until the clone returns; a null
        // Performance yields a null resource, which using allows.
        using var measurement = Performance?.Measure(SimulationStage.DomainClone);
        return AgentWorldSnapshots.CloneResident(record);
    }
    WorldCommandReceipt CloneCheckpointReceipt(WorldCommandReceipt receipt)
    {
        using var measurement = Performance?.Measure(SimulationStage.DomainClone);
        return receipt.Copy();
    }
    string SerializeActionState(ResidentSimulationState state)
    {
        using var measurement = Performance?.Measure(SimulationStage.ActionSerialization);
        // Serializes the entire state object with default Newtonsoft settings.
        return Newtonsoft.Json.JsonConvert.SerializeObject(state);
    }
    /// <summary>
    /// Tick returns early at several points, and lastHours is only updated after all of them, so
    /// time missed while blocked is caught up once ticking resumes (capped by MaxTickHours).
    /// </summary>
    public void Tick(bool processInbox = true)
    {
        if (PersistenceFaulted) return;
        // While a checkpoint batch is outstanding, the tick only polls it and does nothing else.
        if (pendingCheckpointBatch) { PollCheckpointBatch(); return; }
        // Read before the initial checkpoint resolves and passed to resident ticking, so the
        // resident whose command was checkpointed can be forced due.
        var resumedResidentId = pendingCheckpointResidentId;
        var initialCheckpointResumed = false;
        if (initialCommandCheckpointPending)
        {
            // Pending leaves the flag set and retries next tick; Failed clears the flag but still
            // skips this tick; success sets the resume flag when a resident was waiting on it.
            var status = CheckpointSnapshot();
            if (status == PersistenceCheckpointStatus.Pending) return;
            initialCommandCheckpointPending = false;
            if (status == PersistenceCheckpointStatus.Failed) return;
            initialCheckpointResumed = resumedResidentId != Guid.Empty;
        }
        // World commands advance before inbox actions and residents, and may themselves leave a
        // checkpoint pending or fault persistence.
        SchedulerAdvanceWorldCommands();
        if (initialCommandCheckpointPending || PersistenceFaulted) return;
        // Inbox actions run one at a time, each reported to the scheduler; a pending checkpoint or
        // fault stops the loop and leaves the rest queued for a later tick.
        if (processInbox)
            while (inbox.TryDequeue(out var action))
            {
                action();
                SchedulerNoteExternalChange();
                if (PersistenceCheckpointPending || PersistenceFaulted) return;
            }
        // Example: lastHours 8, gameHours 10, MaxTickHours 0.5 gives rawDeltaHours 2 and dHours
        // 0.5. The first tick starts from NaN, so both deltas are 0; if game time runs backwards,
        // both clamp to 0.
        double gameHours = adapter.GameHours;
        if (double.IsNaN(lastHours)) lastHours = gameHours;
        double rawDeltaHours = Math.Max(0.0, gameHours - lastHours);
        double dHours = Math.Max(0.0, Math.Min(options.MaxTickHours, gameHours - lastHours));
        lastHours = gameHours;
        Hours = gameHours;
        // Tiers are assigned on the first tick that gets this far.
        if (!tierAssignmentsInitialized) RefreshAllSimulationTiers();
        if (ResidentSchedulerActive) SchedulerRepairJuvenileState(); else RepairJuvenileState();
        // Converts the capped game-time step to real seconds: 0.5 hours at 0.01 hours per second
        // gives 50 seconds; a zero or negative rate gives 0.
        LastTickSimSeconds = adapter.NormalHoursPerSecond > 0 ? dHours / adapter.NormalHoursPerSecond : 0;
        if (homesDirty) AssignHomes();
        UpdateConflicts();
        var residentBatchCompleted = false;
        // The batch is always ended in finally, and the flag tells EndCheckpointBatch whether
        // resident ticking finished or threw.
        BeginCheckpointBatch();
        try
        {
            TickResidents(dHours, rawDeltaHours, resumedResidentId, initialCheckpointResumed);
            residentBatchCompleted = true;
        }
        finally
        {
            EndCheckpointBatch(residentBatchCompleted);
        }
    }
    void TickResidents(double dHours, double rawDeltaHours, Guid checkpointResumeResidentId, bool initialCheckpointResumed)
    {
        // Scheduler mode replaces the whole loop below; Dirty is set only when the scheduler
        // reports success and time advanced.
        if (ResidentSchedulerActive)
        {
            if (!SchedulerTickResidents(dHours, rawDeltaHours, checkpointResumeResidentId, initialCheckpointResumed)) return;
            if (dHours > 0) Dirty = true;
            return;
        }
        var snapshot = residentById.Values.ToList();
        // Each distinct conversation interrupts participants who neither hold nor carry it. Both
        // queries are copied to lists first, so the loops never enumerate live collections while
        // Interrupt runs.
        foreach (var conversation in snapshot.Select(r => r.Conversation).OfType<Conversation>().Distinct().ToList())
            foreach (var participant in conversation.Participants.Where(r => r.CarriedConversation != conversation && r.Conversation != conversation).ToList())
                Interrupt(participant, "conversation_unavailable");
        var resumeSources = new List<(Resident Resident, double ElapsedHours, double NextIntervalHours)>();
        foreach (var resident in snapshot)
        {
            var state = resident.Record.SimulationState;
            double interval = SimulationInterval(state.SimulationTier);
            // Any of these conditions makes a resident with a task due regardless of its tier
            // interval. Otherwise Reduced and Abstract residents are skipped until
            // NextDecisionTimeHours, while Full residents (interval 0) are never skipped.
            bool taskStateRefreshDue = resident.Task is not null &&
                (resident.Task.Abort ||
                 resident.Task.Current is AwaitStep { Done: true } ||
                 state.WorkCreditSeconds > 0.0 ||
                 CheckpointPhaseReady(resident.Record.Id) ||
                 resident.Record.Id == pendingCheckpointResidentId && pendingCheckpointToken != 0 ||
                 resident.Record.Id == checkpointResumeResidentId && initialCheckpointResumed);
            if (!taskStateRefreshDue && interval > 0.0 && Hours < state.NextDecisionTimeHours) continue;
            // Elapsed covers the whole gap since the last update, not just this tick, but is
            // capped. Example: last update at 5, Hours 7, dHours 0.1, MaxTickHours 1 gives elapsed
            // 1.
            var elapsed = Math.Min(options.MaxTickHours, Math.Max(dHours, Math.Max(0.0, Hours - state.LastTierUpdateHours)));
            if (elapsed > 0.0) UpdateNeeds(resident, elapsed);
            PrepareTaskWork(resident, elapsed);
            state.LastTierUpdateHours = Hours;
            resumeSources.Add((resident, elapsed, interval));
        }
        // Needs and task preparation for every due resident happen before any task runs, so all
        // residents see the same pass of updates.
        if (PersistenceFaulted) return;
        // The pending checkpoint's owner is moved to the front so its task runs first; it stays
        // put if it is absent (-1) or already first.
        if (pendingCheckpointToken != 0)
        {
            var pendingIndex = resumeSources.FindIndex(source => source.Resident.Record.Id == pendingCheckpointResidentId);
            if (pendingIndex > 0)
            {
                var pending = resumeSources[pendingIndex];
                resumeSources.RemoveAt(pendingIndex);
                resumeSources.Insert(0, pending);
            }
        }
        // Logs at most once per checkpoint token whether the owner exists and is due.
        if (CheckpointTrace && pendingCheckpointToken != 0 && lastCheckpointEligibilityDiagnosticToken != pendingCheckpointToken)
        {
            lastCheckpointEligibilityDiagnosticToken = pendingCheckpointToken;
            var ownerCataloged = snapshot.Any(resident => resident.Record.Id == pendingCheckpointResidentId);
            var ownerDue = resumeSources.Any(source => source.Resident.Record.Id == pendingCheckpointResidentId);
            Diagnostics?.Invoke($"[GOAP] checkpoint resume eligibility token={pendingCheckpointToken} owner_tick={ownerCataloged} owner_due={ownerDue} state={PendingCheckpointResumeState}");
        }
        foreach (var source in resumeSources)
        {
            var resident = source.Resident;
            var elapsed = source.ElapsedHours;
            var nextInterval = source.NextIntervalHours;
            var state = resident.Record.SimulationState;
            if (CheckpointTrace && pendingCheckpointToken != 0 &&
                resident.Record.Id == pendingCheckpointResidentId &&
                lastCheckpointTaskRunDiagnosticToken != pendingCheckpointToken)
            {
                lastCheckpointTaskRunDiagnosticToken = pendingCheckpointToken;
                Diagnostics?.Invoke($"[GOAP] checkpoint owner entered due loop token={pendingCheckpointToken} task_present={resident.Task is not null} state={PendingCheckpointResumeState}");
            }
            if (resident.Task is not null) RunTask(resident);
            // If the loop stops early below, later residents keep their updated needs and
            // LastTierUpdateHours but do not run their tasks or get a new decision time, so they
            // are still due next tick.
            state.NextDecisionTimeHours = Hours + nextInterval;
            if (PersistenceCheckpointPending || PersistenceFaulted) return;
        }
        // Dirty is only set when game time actually advanced.
        if (dHours > 0) Dirty = true;
    }
    /// <summary>
    /// Hysteresis keeps a resident in its current tier near a boundary. With Full radius 50,
    /// Reduced radius 150 and hysteresis 5: a Full resident at 54 stays Full, a Reduced one at 54
    /// stays Reduced, an Abstract one at 146 stays Abstract, but an Abstract one at 140 falls
    /// through to Reduced. Disabled tiers give Full and no players gives Abstract.
    /// </summary>
    ResidentSimulationTier SelectSimulationTier(Resident resident)
    {
        if (!options.SimulationTiersEnabled) return ResidentSimulationTier.Full;
        if (playerPositions.Count == 0) return ResidentSimulationTier.Abstract;
        double distance = playerPositions.Values.Min(position => Vec3.Distance(position, resident.Record.Position));
        double hysteresis = options.SimulationTierHysteresisMeters;
        return resident.Record.SimulationState.SimulationTier switch
        {
            ResidentSimulationTier.Full when distance <= options.FullSimulationRadius + hysteresis => ResidentSimulationTier.Full,
            ResidentSimulationTier.Reduced when distance >= options.FullSimulationRadius - hysteresis &&
                                                distance <= options.ReducedSimulationRadius + hysteresis => ResidentSimulationTier.Reduced,
            ResidentSimulationTier.Abstract when distance > options.ReducedSimulationRadius - hysteresis => ResidentSimulationTier.Abstract,
            _ when distance <= options.FullSimulationRadius => ResidentSimulationTier.Full,
            _ when distance <= options.ReducedSimulationRadius => ResidentSimulationTier.Reduced,
            _ => ResidentSimulationTier.Abstract
        };
    }
    void RefreshAllSimulationTiers()
    {
        tierAssignmentsInitialized = true;
        foreach (var resident in residentById.Values) RefreshSimulationTier(resident);
    }
    /// <summary>
    /// The check position is updated even when the tier is unchanged, so the movement test measures
    /// from the last check; a change makes a decision due immediately.
    /// </summary>
    void RefreshSimulationTier(Resident resident)
    {
        var state = resident.Record.SimulationState;
        var tier = SelectSimulationTier(resident);
        resident.TierCheckPosition = resident.Record.Position;
        if (state.SimulationTier == tier) return;
        state.SimulationTier = tier;
        state.NextDecisionTimeHours = Hours;
        SchedulerDecisionChanged(resident);
        Dirty = true;
    }
    void RefreshSimulationTierIfMoved(Resident resident)
    {
        // Moves shorter than 5 units since the last check skip reselection.
        if (Vec3.Distance(resident.TierCheckPosition, resident.Record.Position) < 5.0) return;
        RefreshSimulationTier(resident);
    }
    /// <summary>
    /// Full returns 0, which the resident loop treats as due every tick.
    /// </summary>
    double SimulationInterval(ResidentSimulationTier tier) => tier switch
    {
        ResidentSimulationTier.Full => 0.0,
        ResidentSimulationTier.Reduced => options.ReducedSimulationIntervalHours,
        ResidentSimulationTier.Abstract => options.AbstractSimulationIntervalHours,
        _ => throw new ArgumentOutOfRangeException(nameof(tier))
    };
    public void SetTimeScale(double scale) => TimeScale = scale;
    /// <summary>
    /// All three needs are clamped to 0..1. Hunger rises at half rate while sleeping; energy rises
    /// asleep and falls awake. Social drops by 4 per hour while socializing or learning, so 0.5
    /// hours lowers it by 2 and clamps to 0; otherwise it rises by SocialPerHour.
    /// </summary>
    void UpdateNeeds(Resident r, double dHours)
    {
        var rec = r.Record;
        rec.Hunger = Clamp01(rec.Hunger + (float)(dHours * options.HungerPerHour * (r.Sleeping ? 0.5 : 1.0)));
        rec.Energy = Clamp01(rec.Energy + (float)(r.Sleeping ? dHours * options.EnergyPerSleepHour
                                                             : -dHours * options.EnergyPerAwakeHour));
        rec.Social = Clamp01(rec.Social + (float)(r.Activity == "socializing" || r.Activity == "learning"
                                                  ? -dHours * 4.0 : dHours * options.SocialPerHour));
    }
    /// <summary>
    /// Both comparisons are false for NaN, so NaN is returned unchanged.
    /// </summary>
    static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
    public ResultMessage Execute(IntentMessage intent)
    {
        using var measurement = Performance?.Measure(SimulationStage.Intent);
        return ExecuteIntent(intent);
    }
    ResultMessage ExecuteIntent(IntentMessage intent)
    {
        // Rejected is the default, so every early return below reports Rejected unless a replay
        // supplies its own result.
        var result = new ResultMessage { CommandId = intent.CommandId, ActorId = intent.ActorId, UnitKey = intent.UnitKey, Status = CommandStatus.Rejected };
        if (!IntentKinds.IsSupported(intent.Kind)) { result.Reason = "unknown_intent"; Diagnostics?.Invoke($"[GOAP] rejected unregistered intent '{intent.Kind}' for actor {intent.ActorId:D}."); return result; }
        // Null for settlement actors and unknown ids, which skips every resident-specific step
        // below.
        residentById.TryGetValue(intent.ActorId, out var committedResident);
        // Replays are checked before the command id rule, so a repeated command gets its stored
        // result instead of a fresh execution.
        if (TryReplayWorldCommand(intent, out var replayed)) return replayed;
        if (TryReplayArchivedCommand(intent, out var archivedReplay)) return archivedReplay;
        // Only resident intent kinds may arrive without a command id.
        if (!IntentKinds.IsResidentKind(intent.Kind) && intent.CommandId == Guid.Empty) { result.Reason = "missing_command_id"; return result; }
        if (committedResident is not null && TryReplayConstructionCommand(committedResident, intent, out var constructionReplay) && constructionReplay is not null) return constructionReplay;
        // A negative expected version skips the check. Example: expected 4 while the resident is
        // at 5 gives stale_state_version.
        if (committedResident is not null && intent.ExpectedActorStateVersion >= 0 &&
            intent.ExpectedActorStateVersion != committedResident.Record.SimulationState.StateVersion)
        {
            result.Reason = "stale_state_version";
            committedResident.LastCommand = intent.CommandId; committedResident.LastStatus = result.Status; committedResident.LastReason = result.Reason;
            return result;
        }
        ResidentSimulationState? previousState = null;
        try
        {
            // The copy is only taken for persisted tasks, the only case the checkpoint rollback
            // below restores.
            if (committedResident is not null && IsPersistedTask(intent.Kind))
                previousState = committedResident.Record.SimulationState.Copy();
            string status = intent.Kind switch
            {
                "found_settlement" => FoundSettlement(intent),
                "spawn_resident" => SpawnBootstrapResident(intent),
                "assign_job" => AssignJob(intent),
                "release_job" => ReleaseJob(intent),
                "place_building" => PlaceBuilding(intent),
                "set_order" => SetOrder(intent),
                "reproduce" => Reproduce(intent),
                "migrate" => Migrate(intent),
                "pioneer" => Pioneer(intent),
                "upgrade" => Upgrade(intent),
                _ => StartResidentTask(intent)
            };
            // "failed:x" becomes Failed with reason "x", since Substring(7) drops the "failed:"
            // prefix; any other unrecognized string becomes the reason of a Rejected result.
            if (status == "accepted") result.Status = CommandStatus.Accepted;
            else if (status == "completed") result.Status = CommandStatus.Completed;
            else if (status.StartsWith("failed:", StringComparison.Ordinal)) { result.Status = CommandStatus.Failed; result.Reason = status.Substring(7); }
            else result.Reason = status;
        }
        catch (Exception ex)
        {
            // The exception type name becomes the reason; previousState is only restored on
            // checkpoint failure below, not here.
            result.Status = CommandStatus.Failed; result.Reason = "exception:" + ex.GetType().Name;
        }
        // Accepted results are not recorded here; for persisted tasks the failure path below
        // records its own outcome.
        if (committedResident != null && result.Status != CommandStatus.Accepted) { committedResident.LastCommand = intent.CommandId; committedResident.LastStatus = result.Status; committedResident.LastReason = result.Reason; }
        // Accepted persisted tasks get a receipt and a checkpoint for this resident before the
        // result is returned.
        if (committedResident != null && result.Status == CommandStatus.Accepted && IsPersistedTask(intent.Kind))
        {
            if (intent.CommandId != Guid.Empty)
                worldCommandReceipts.Add(intent.CommandId, NewCommandReceipt(intent, result));
            var checkpointStatus = CheckpointSnapshot(committedResident.Record.Id);
            // On failure, the started task is detached and disposed, the resident's state and
            // receipt are rolled back, and the caller sees Rejected with persistence_unavailable.
            if (checkpointStatus == PersistenceCheckpointStatus.Failed)
            {
                if (committedResident.Task?.CommandId == intent.CommandId)
                {
                    committedResident.Task.SocialTarget?.SocialApproaches.Remove(committedResident);
                    committedResident.Task.Routine.Dispose();
                    committedResident.Task = null;
                }
                committedResident.Record.SimulationState = previousState ?? new ResidentSimulationState();
                worldCommandReceipts.Remove(intent.CommandId);
                result.Status = CommandStatus.Rejected; result.Reason = "persistence_unavailable";
                committedResident.LastCommand = intent.CommandId; committedResident.LastStatus = result.Status; committedResident.LastReason = result.Reason;
                return result;
            }
            // A pending checkpoint makes the next Tick resolve it before doing anything else.
            if (checkpointStatus == PersistenceCheckpointStatus.Pending) initialCommandCheckpointPending = true;
        }
        // Failed results also set the goal, not only Accepted and Completed ones.
        if (result.Status is not CommandStatus.Rejected)
        {
            if (committedResident != null) committedResident.Goal = intent.Goal;
            else if (settlementById.TryGetValue(intent.ActorId, out var settlement)) settlement.Goal = intent.Goal;
            Dirty = true;
        }
        // Only non-resident (world) commands are recorded here.
        if (!IntentKinds.IsResidentKind(intent.Kind) && result.Status is not CommandStatus.Rejected) RecordWorldCommand(intent, result);
        return result;
    }
    /// <summary>
    /// Compares against the active command, or else the last finished one; Guid.Empty never
    /// matches. The amount is only compared for withdraw and trade (case-insensitive), with intent
    /// amounts below 1 counted as 1. A match on the active command gives Accepted with an empty
    /// reason, a match on the last command replays its stored status and reason, and any mismatch
    /// gives command_id_conflict.
    /// </summary>
    bool TryReplayConstructionCommand(Resident resident, IntentMessage intent, out ResultMessage? result)
    {
        var state = resident.Record.SimulationState;
        var active = state.ActiveCommandId == intent.CommandId && intent.CommandId != Guid.Empty;
        var archived = state.LastCommandId == intent.CommandId && intent.CommandId != Guid.Empty;
        if (!active && !archived) { result = null; return false; }
        var kind = active ? state.TaskKind : state.LastCommandKind;
        var target = active ? state.TaskTarget : state.LastCommandTarget;
        var unitKey = active ? state.UnitKey : state.LastCommandUnitKey;
        bool sameIntent = string.Equals(kind, intent.Kind, StringComparison.Ordinal) &&
            string.Equals(target, intent.Target, StringComparison.Ordinal) &&
            (!string.Equals(kind, "withdraw", StringComparison.OrdinalIgnoreCase) && !string.Equals(kind, "trade", StringComparison.OrdinalIgnoreCase) ||
             (active ? state.TaskAmount : state.LastCommandAmount) == Math.Max(1, intent.Amount)) &&
            string.Equals(unitKey, intent.UnitKey, StringComparison.Ordinal);
        result = new ResultMessage
        {
            CommandId = intent.CommandId, ActorId = intent.ActorId, UnitKey = intent.UnitKey,
            Status = sameIntent ? active ? CommandStatus.Accepted : state.LastCommandStatus : CommandStatus.Rejected,
            Reason = sameIntent ? active ? "" : state.LastCommandReason : "command_id_conflict"
        };
        return true;
    }
    /// <summary>
    /// Work credit is only reset when the command changes, so re-entering a phase of the same
    /// command keeps it. Bumping StateVersion makes later intents with the old expected version
    /// stale, and the decision is due at once.
    /// </summary>
    void SetCurrentTaskState(Resident resident, TaskRun task, string phase, string goal)
    {
        var state = resident.Record.SimulationState;
        if (state.ActiveCommandId != task.CommandId) state.WorkCreditSeconds = 0.0;
        state.FormatVersion = 2; state.StateVersion++; state.SimulationTimeHours = Hours;
        state.Goal = goal; state.CurrentAction = phase;
        state.TaskKind = task.Kind; state.TaskTarget = task.Target; state.UnitKey = task.UnitKey;
        state.ActiveCommandId = task.CommandId; state.WorksiteId = task.SiteId;
        state.NextDecisionTimeHours = Hours;
        SchedulerDecisionChanged(resident);
    }
    /// <summary>
    /// An Accepted receipt may move to any status, but a terminal one may only be set again to the
    /// same status and reason, otherwise this throws. The amount is read before the state is
    /// cleared, and the last-command fields are filled so replays of this command id return the
    /// stored outcome.
    /// </summary>
    void SetTerminalState(Resident resident, Guid commandId, string unitKey, string kind, string target,
        CommandStatus status, string reason = "")
    {
        var state = resident.Record.SimulationState;
        var amount = state.TaskAmount;
        if (worldCommandReceipts.TryGetValue(commandId, out var existing))
        {
            if (existing.Status != CommandStatus.Accepted && (existing.Status != status || existing.Reason != reason))
                throw new InvalidOperationException("A terminal command receipt cannot be changed.");
            existing.Status = status;
            existing.Reason = reason;
        }
        else if (commandId != Guid.Empty)
            worldCommandReceipts.Add(commandId, new WorldCommandReceipt
            {
                CommandId = commandId, ActorId = resident.Record.Id, UnitKey = unitKey, Kind = kind, Target = target,
                Amount = amount, Status = status, Reason = reason
            });
        state.FormatVersion = 2; state.StateVersion++; state.SimulationTimeHours = Hours; state.CurrentAction = "";
        state.TaskKind = ""; state.TaskTarget = ""; state.UnitKey = "";
        state.ActiveCommandId = Guid.Empty; state.WorksiteId = Guid.Empty; state.ReservationId = Guid.Empty;
        state.ReservationResourceKey = ""; state.ReservationAmount = 0;
        state.TaskAmount = 0; state.MovementTarget = null; state.WorkRemainingSeconds = -1.0;
        state.WorkTotalSeconds = 0.0; state.WorkCreditSeconds = 0.0; state.Gather = null; state.Produce = null;
        state.Social = null;
        state.TravelAction = null;
        state.Market = null; state.LastCommandId = commandId; state.LastCommandKind = kind; state.LastCommandTarget = target;
        state.LastCommandAmount = amount; state.LastCommandUnitKey = unitKey; state.LastCommandStatus = status; state.LastCommandReason = reason;
        state.NextDecisionTimeHours = Hours;
        SchedulerDecisionChanged(resident);
    }
    /// <summary>
    /// The default Guid.Empty checkpoints without naming a resident, as Tick does for the initial
    /// command checkpoint.
    /// </summary>
    PersistenceCheckpointStatus CheckpointSnapshot(Guid residentId = default)
    {
        using var measurement = Performance?.Measure(SimulationStage.Checkpoint);
        return ResolveCheckpoint(residentId);
    }
}
