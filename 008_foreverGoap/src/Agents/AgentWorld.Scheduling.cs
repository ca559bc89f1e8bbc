/*
 * Keeps one queued simulation event per loaded resident, with each event's due time and priority
 * derived from that resident's readiness and next decision time. A tick first activates any
 * checkpoint residents, then drains due events into a prepared list, updates needs for every
 * prepared resident, and then activates them in order. Readiness notifications that arrive while
 * the queue is draining are deferred and replayed after the tick. A monotonic change counter is
 * stamped globally, per resident slot and per settlement, and these stamps let callers decide
 * whether facts for a scope must be rebuilt. Export and import check that events, residents,
 * owners, regions, authority epochs and action revisions all line up one to one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.Goap.Agents
{
    public sealed partial class AgentWorld
    {
        #region Simulation event scheduler

        /// <summary>
        /// Stamps the resident's slot and settlement with a fresh version but leaves the global
        /// version alone, so only scopes that include this resident or its settlement see a change,
        /// and then recomputes the resident's event.
        /// </summary>
        internal void SchedulerReadinessChanged(Resident resident)
        {
            SchedulerMarkChanged(resident, false);
            SchedulerResync(resident.Record.Id);
        }

        /// <summary>
        /// An empty id is ignored. If the resident is no longer loaded, no version is stamped, but
        /// the resync still runs, and that resync cancels the leftover event and forgets the
        /// resident's slot.
        /// </summary>
        internal void SchedulerReadinessChanged(Guid residentId)
        {
            if (residentId == Guid.Empty) return;
            if (residentById.TryGetValue(residentId, out Resident resident)) SchedulerMarkChanged(resident, false);
            SchedulerResync(residentId);
        }

        internal void SchedulerNoteExternalChange()
        {
            // Advancing the global version raises the floor that FactsChangeVersion returns for
            // every partial scope. This does nothing while no queue exists.
            if (residentQueue != null) residentSchedulerGlobalChangeVersion = ++residentSchedulerChangeVersion;
        }

        internal void SchedulerAdvanceWorldCommands()
        {
            // Measured before AdvanceWorldCommands runs, so any pending action or receipt awaiting
            // durability counts as a world-wide change afterward.
            bool changed = pendingWorldActions.Count > 0 || worldReceiptsAwaitingDurability.Count > 0;
            AdvanceWorldCommands();
            if (changed) SchedulerNoteExternalChange();
        }

        /// <summary>
        /// Returns null when no queue is active, which makes ShouldBuildFacts always rebuild.
        /// Otherwise it returns the highest version that is relevant to the scope. Example: global
        /// 5, an actor's slot 9, that actor's settlement 7 gives 9.
        /// </summary>
        public long? FactsChangeVersion(UnitScope scope)
        {
            if (scope == null) throw new ArgumentNullException(nameof(scope));
            if (residentQueue == null) return null;
            // A scope covering all settlements must see every stamp, and the latest counter value
            // is at least as high as any of them.
            if (scope.AllSettlements) return residentSchedulerChangeVersion;
            long version = residentSchedulerGlobalChangeVersion;
            foreach (Guid actorId in scope.ActorIds)
            {
                // Each stamp takes a fresh increment of the same counter, so comparing by maximum
                // is enough to detect any later change.
                if (residentSchedulerSlots.TryGetValue(actorId, out SchedulerSlot slot) && slot.ChangeVersion > version) version = slot.ChangeVersion;
                if (residentById.TryGetValue(actorId, out Resident resident) && resident.Settlement != null
                    && residentSchedulerSettlementVersions.TryGetValue(resident.Settlement.Record.Id, out long settlement) && settlement > version) version = settlement;
            }
            foreach (Guid settlementId in scope.SettlementIds)
                if (residentSchedulerSettlementVersions.TryGetValue(settlementId, out long settlement) && settlement > version) version = settlement;
            return version;
        }

        /// <summary>
        /// Rebuilds when any piece of history is missing, when the version moved, when the data is
        /// at least maxStaleHours old, or when the clock went backwards. Example: sent at 10 h, now
        /// 12.5 h, max 2 h gives 2.5 ≥ 2, so it rebuilds even at an equal version.
        /// </summary>
        public bool ShouldBuildFacts(UnitScope scope, long? lastSentVersion, double lastSentHours, double maxStaleHours)
        {
            long? version = FactsChangeVersion(scope);
            if (!version.HasValue || !lastSentVersion.HasValue || double.IsNaN(lastSentHours)) return true;
            return version.Value != lastSentVersion.Value || Hours - lastSentHours >= maxStaleHours || Hours < lastSentHours;
        }

        internal SimulationEventQueueSnapshot SchedulerExport(bool shareCheckpointEntries = false)
        {
            // Performance may be null, in which case the using statement holds null and no
            // measurement is taken.
            using var _ = Performance?.Measure(SimulationStage.SchedulerExport);
            return CaptureScheduler(shareCheckpointEntries);
        }

        /// <summary>
        /// Throws while an import has left the scheduler faulted, and returns null when no queue
        /// exists. Otherwise it snapshots the queue and patches each entry's owner, region and
        /// action revision to the current domain values, because those values can drift without a
        /// resync.
        /// </summary>
        private SimulationEventQueueSnapshot CaptureScheduler(bool shareCheckpointEntries)
        {
            if (residentSchedulerFaulted) throw new InvalidOperationException("Resident scheduler has no valid queue to export (load pending or scheduler state rejected).");
            if (residentQueue == null) return null;
            SimulationEventQueueSnapshot snapshot;
            using (Performance?.Measure(SimulationStage.QueueSnapshot))
                snapshot = residentQueue.Snapshot(shareCheckpointEntries, residentById.Count);
            for (int index = 0; index < snapshot.Events.Count; index++)
            {
                SimulationEventSnapshot entry = snapshot.Events[index];
                // Every queued event must resolve through the event id map to a slot and a loaded
                // resident. Anything else is treated as corrupt state rather than skipped.
                if (!residentSchedulerEventIds.TryGetValue(entry.Id, out SchedulerSlot slot)
                    || !residentById.TryGetValue(slot.ResidentId, out Resident resident))
                    throw new InvalidOperationException($"Resident scheduler holds an orphan event '{entry.Id}'.");
                string owner = slot.OwnerId;
                string region = SchedulerContextOf(resident, slot).RegionId;
                long actionRevision = resident.Record.SimulationState.StateVersion;
                if (entry.OwnerId != owner || entry.RegionId != region || entry.ActionRevision != actionRevision)
                {
                    // In shared mode the entry is not patched in place. A clone is patched instead
                    // and cached on the slot together with a reference to its source entry, so a
                    // later export that receives the same source object and finds the cached clone
                    // still matching reuses it.
                    if (shareCheckpointEntries)
                    {
                        SimulationEventSnapshot buffered = slot.CheckpointExport;
                        if (ReferenceEquals(slot.ExportSource, entry) && buffered != null && buffered.OwnerId == owner && buffered.RegionId == region && buffered.ActionRevision == actionRevision)
                        {
                            snapshot.Events[index] = buffered;
                            continue;
                        }
                        slot.ExportSource = entry;
                        snapshot.Events[index] = entry = entry.Clone();
                        slot.CheckpointExport = entry;
                    }
                    entry.OwnerId = owner;
                    entry.RegionId = region;
                    entry.ActionRevision = actionRevision;
                }
            }
            // A count mismatch is tolerated only during a tick. At that point residents whose
            // events were drained may be waiting in the deferred list, so an entry is synthesized
            // for each of them that has no queued event.
            if (snapshot.Events.Count != residentById.Count)
            {
                if (!residentSchedulerDraining)
                    throw new InvalidOperationException($"Resident scheduler covers {snapshot.Events.Count} events for {residentById.Count} residents.");
                long lastRevision = snapshot.LastRevision;
                foreach (Guid residentId in residentSchedulerDeferred)
                {
                    if (!residentById.TryGetValue(residentId, out Resident resident)) continue;
                    SchedulerSlot slot = SchedulerSlotOf(resident);
                    if (residentQueue.TryGet(slot.EventId, out _)) continue;
                    double dueTime = SchedulerDesiredDue(resident, out int priority);
                    SimulationEventContext context = SchedulerContextOf(resident, slot);
                    SimulationEventSnapshot deferred = slot.DeferredCheckpoint;
                    // The cached deferred entry is reused only when due time, priority, owner,
                    // region, epoch and action revision all still match. Otherwise a new entry
                    // takes the next revision after the snapshot's last one.
                    if (deferred == null || deferred.DueTimeHours != dueTime || deferred.Priority != priority
                        || deferred.OwnerId != context.OwnerId || deferred.RegionId != context.RegionId
                        || deferred.AuthorityEpoch != context.AuthorityEpoch
                        || deferred.ActionRevision != resident.Record.SimulationState.StateVersion)
                        slot.DeferredCheckpoint = deferred = SchedulerEventSnapshot(resident, ++lastRevision);
                    // In unshared mode the caller receives a clone, so the entry cached on the
                    // slot cannot be altered through the snapshot.
                    snapshot.Events.Add(shareCheckpointEntries ? deferred : deferred.Clone());
                }
                snapshot.LastRevision = lastRevision;
                // Makes the live queue account for the revisions just given to synthesized
                // entries, so the queue and the exported LastRevision agree.
                residentQueue.ReserveRevisionsThrough(lastRevision);
                // Even after synthesis, every loaded resident must be covered exactly once.
                if (snapshot.Events.Count != residentById.Count)
                    throw new InvalidOperationException($"Resident scheduler covers {snapshot.Events.Count} events for {residentById.Count} residents.");
            }
            return snapshot;
        }

        /// <summary>
        /// In Events mode the scheduler stays faulted from here until the import succeeds. If
        /// restore or validation throws, exports and ticks refuse to run because the queue stays
        /// null.
        /// </summary>
        internal void SchedulerImport(SimulationEventQueueSnapshot snapshot)
        {
            SchedulerResetCaches();
            residentQueue = null;
            residentSchedulerFaulted = residentSchedulerOptions.Mode == ResidentSchedulingMode.Events;
            if (snapshot == null)
            {
                // With no saved state, all events are built fresh from revision 0 at the current
                // time clamped to be non-negative.
                if (residentSchedulerOptions.Mode == ResidentSchedulingMode.Events)
                    SchedulerRebuild(0, Math.Max(0, Hours));
                residentSchedulerFaulted = false;
                return;
            }
            SimulationEventQueue restored;
            try
            {
                // Restore is used first to validate the snapshot, and its ArgumentException is
                // rethrown as InvalidOperationException with the same message.
                restored = SimulationEventQueue.Restore(snapshot, residentSchedulerOptions.Capacity);
            }
            catch (ArgumentException ex)
            {
                throw new InvalidOperationException("Resident scheduler state is invalid: " + ex.Message, ex);
            }
            // Requires exactly one restored event per loaded resident.
            if (restored.Count != residentById.Count)
                throw new InvalidOperationException($"Resident scheduler state covers {restored.Count} events for {residentById.Count} residents.");
            var seen = new Dictionary<Guid, long>(restored.Count);
            foreach (SimulationEventSnapshot entry in snapshot.Events)
            {
                // Each event must name a loaded resident, be owned by that resident's id in "N"
                // format, and match its current region and action revision. In Events mode its
                // epoch must be either the current epoch or the epoch being taken over from.
                if (!SchedulerTryParseResidentId(entry.Id, out Guid residentId))
                    throw new InvalidOperationException($"Resident scheduler event '{entry.Id}' has no resident identity.");
                if (!string.Equals(entry.OwnerId, residentId.ToString("N"), StringComparison.Ordinal))
                    throw new InvalidOperationException($"Resident scheduler event '{entry.Id}' has a foreign owner.");
                if (!residentById.TryGetValue(residentId, out Resident resident))
                    throw new InvalidOperationException($"Resident scheduler event '{entry.Id}' has no loaded resident.");
                long expectedEpoch = residentSchedulerOptions.AuthorityEpoch;
                if (residentSchedulerOptions.Mode == ResidentSchedulingMode.Events
                    && entry.AuthorityEpoch != expectedEpoch
                    && entry.AuthorityEpoch != residentSchedulerOptions.TakeoverFromAuthorityEpoch)
                    throw new InvalidOperationException($"Resident scheduler event '{entry.Id}' belongs to authority epoch {entry.AuthorityEpoch}, scheduler owns {expectedEpoch}.");
                if (!string.Equals(entry.RegionId, SchedulerRegion(resident), StringComparison.Ordinal))
                    throw new InvalidOperationException($"Resident scheduler event '{entry.Id}' is routed to region '{entry.RegionId}', domain has '{SchedulerRegion(resident)}'.");
                if (entry.ActionRevision != resident.Record.SimulationState.StateVersion)
                    throw new InvalidOperationException($"Resident scheduler event '{entry.Id}' is bound to action revision {entry.ActionRevision}, domain has {resident.Record.SimulationState.StateVersion}.");
                // Dictionary.Add throws ArgumentException when a second event names the same
                // resident.
                seen.Add(residentId, entry.Revision);
            }
            // Outside Events mode the snapshot is only validated. The queue stays null, and the
            // fault flag was already cleared because the mode is not Events.
            if (residentSchedulerOptions.Mode != ResidentSchedulingMode.Events) return;

            // Every event is rebuilt from live domain state, so events taken over from the prior
            // epoch are restamped with the current epoch and get fresh due times, while each keeps
            // its saved revision. The queue clock is never allowed ahead of Hours: for example,
            // saved 30 h with Hours at 24 gives 24.
            var rebased = new SimulationEventQueueSnapshot
            {
                LastRevision = restored.LastRevision,
                SimulationTimeHours = Math.Min(restored.SimulationTimeHours, Math.Max(0, Hours)),
                Events = new List<SimulationEventSnapshot>(seen.Count)
            };
            foreach (KeyValuePair<Guid, long> item in seen)
                rebased.Events.Add(SchedulerEventSnapshot(residentById[item.Key], item.Value));
            residentQueue = SimulationEventQueue.Restore(rebased, residentSchedulerOptions.Capacity);
            // A mark of zero means the next needs update subtracts the whole accumulated
            // discontinuity total from that resident's elapsed time.
            foreach (Resident resident in residentById.Values) SchedulerSlotOf(resident).DiscontinuityAt = 0;
            residentSchedulerFaulted = false;
        }

        internal bool SchedulerTickResidents(
            double dHours,
            double rawDeltaHours,
            Guid checkpointResumeResidentId,
            bool initialCheckpointResumed)
        {
            using var _ = Performance?.Measure(SimulationStage.ResidentScheduling);
            return TickScheduledResidents(dHours, rawDeltaHours, checkpointResumeResidentId, initialCheckpointResumed);
        }

        /// <summary>
        /// Returns false when activation must stop because a checkpoint is pending or persistence
        /// failed. Residents that were prepared but not activated still have their events
        /// recomputed by the flush in the finally block.
        /// </summary>
        private bool TickScheduledResidents(
            double dHours,
            double rawDeltaHours,
            Guid checkpointResumeResidentId,
            bool initialCheckpointResumed)
        {
            SimulationEventQueue queue = residentQueue
                ?? throw new InvalidOperationException("Resident scheduler has no valid queue (load pending or scheduler state rejected).");
            ResidentSchedulerMetrics metrics = residentSchedulerMetrics;
            metrics.Ticks++;
            // Since NaN never equals NaN, the second test stops a pair of NaN values from counting
            // as a change. Any real change bumps the global version.
            if (lastConflictHours != residentSchedulerSeenConflictHours
                && (!double.IsNaN(lastConflictHours) || !double.IsNaN(residentSchedulerSeenConflictHours)))
            {
                residentSchedulerSeenConflictHours = lastConflictHours;
                residentSchedulerGlobalChangeVersion = ++residentSchedulerChangeVersion;
            }
            metrics.LastTickActivations = 0;
            metrics.LastTickResidentVisits = residentSchedulerSweepVisitsThisTick;
            residentSchedulerSweepVisitsThisTick = 0;
            // Records time that the caller clamped away. Example: raw 3 h with dHours 1 h adds 2
            // h, which later shrinks each resident's catch-up.
            double discontinuityDelta = Math.Max(0, rawDeltaHours - dHours);
            residentSchedulerDiscontinuityHours += discontinuityDelta;
            metrics.ClockDiscontinuityHours += discontinuityDelta;
            int remainingActivations = residentSchedulerOptions.MaxActivationsPerTick;
            bool shouldContinue = true;
            residentSchedulerPrepared.Clear();
            // While this flag is set, ResyncResident defers work instead of touching the queue,
            // and an export may synthesize missing events.
            residentSchedulerDraining = true;
            try
            {
                // Checkpoint residents are forced in ahead of the queue, whether or not they are
                // due. Each one costs one unit of the activation budget, and empty ids are
                // skipped.
                var emergencyIds = new[]
                {
                    pendingCheckpointToken != 0 ? pendingCheckpointResidentId : Guid.Empty,
                    initialCheckpointResumed ? checkpointResumeResidentId : Guid.Empty
                };
                foreach (Guid checkpointId in emergencyIds)
                {
                    if (!shouldContinue || remainingActivations <= 0 || checkpointId == Guid.Empty) continue;
                    if (!residentById.TryGetValue(checkpointId, out Resident checkpoint)) continue;
                    SchedulerSlot checkpointSlot = SchedulerSlotOf(checkpoint);
                    // ActivatedTick stops the same resident from being prepared twice in one tick,
                    // for example when both checkpoint ids are the same.
                    if (checkpointSlot.ActivatedTick == metrics.Ticks) continue;
                    // The diagnostic is emitted once per checkpoint token.
                    if (pendingCheckpointToken != 0
                        && lastCheckpointEligibilityDiagnosticToken != pendingCheckpointToken)
                    {
                        lastCheckpointEligibilityDiagnosticToken = pendingCheckpointToken;
                        Diagnostics?.Invoke(
                            $"[GOAP] checkpoint resume eligibility token={pendingCheckpointToken} owner_tick=True owner_due=True state={PendingCheckpointResumeState} scheduler=queue");
                    }
                    remainingActivations--;
                    checkpointSlot.ActivatedTick = metrics.Ticks;
                    residentSchedulerPrepared.Add((checkpoint, checkpointSlot, 0));
                    SchedulerDefer(checkpointId);
                }
                if (shouldContinue && remainingActivations > 0)
                {
                    // The horizon never falls behind the queue's own clock or the current time
                    // clamped to be non-negative, and the remaining budget caps how many events
                    // drain.
                    double releaseHorizon = Math.Max(queue.SimulationTimeHours, Math.Max(0, Hours));
                    queue.DrainUntil(releaseHorizon, remainingActivations, entry =>
                    {
                        Guid residentId;
                        // The slot map is checked first, and the id is parsed only when the map
                        // has no entry. Events that resolve to no loaded resident are counted as
                        // orphans and not activated.
                        if (residentSchedulerEventIds.TryGetValue(entry.Id, out SchedulerSlot residentSlot))
                            residentId = residentSlot.ResidentId;
                        else if (!SchedulerTryParseResidentId(entry.Id, out residentId))
                            residentId = Guid.Empty;
                        if (residentId == Guid.Empty || !residentById.TryGetValue(residentId, out Resident resident))
                        {
                            metrics.OrphanEvents++;
                            return true;
                        }
                        if (residentSlot == null) residentSlot = SchedulerSlotOf(resident);
                        SimulationEventContext expected = SchedulerContextOf(resident, residentSlot);
                        // A different owner or epoch is fatal. A difference in region alone comes
                        // from a settlement change, so the event is requeued with its current
                        // revision, due time and priority under the fresh context, and that
                        // resident is not activated on this pass.
                        if (!ReferenceEquals(entry.Context, expected) && !SchedulerSameContext(entry.Context, expected))
                        {
                            if (entry.Context.AuthorityEpoch != expected.AuthorityEpoch
                                || !string.Equals(entry.Context.OwnerId, expected.OwnerId, StringComparison.Ordinal))
                                throw new InvalidOperationException(
                                    $"Resident scheduler event '{entry.Id}' carries owner '{entry.Context.OwnerId}' epoch {entry.Context.AuthorityEpoch}; domain expects '{expected.OwnerId}' epoch {expected.AuthorityEpoch}.");
                            metrics.StaleContextEvents++;
                            queue.TryReplace(entry.Id, entry.Revision, entry.DueTimeHours, entry.Priority, expected, out _);
                            return true;
                        }
                        // The deferral happens before the duplicate check, so every drained
                        // resident gets a recomputed event after the tick even if it was already
                        // activated.
                        SchedulerDefer(residentId);
                        if (residentSlot.ActivatedTick == metrics.Ticks)
                        {
                            return true;
                        }
                        residentSlot.ActivatedTick = metrics.Ticks;
                        residentSchedulerPrepared.Add((resident, residentSlot, 0));
                        return true;
                    });
                }
                // Needs are updated for every prepared resident before any activation runs, and
                // each resident's elapsed hours are kept in the tuple.
                for (int index = 0; index < residentSchedulerPrepared.Count; index++)
                {
                    (Resident resident, SchedulerSlot slot, _) = residentSchedulerPrepared[index];
                    residentSchedulerPrepared[index] = (resident, slot, SchedulerUpdateNeeds(resident, slot, dHours));
                }
                // If persistence failed during the needs updates, nobody is activated. The finally
                // block still flushes deferred resyncs.
                if (PersistenceFaulted)
                {
                    return false;
                }
                foreach ((Resident resident, SchedulerSlot slot, double elapsed) in residentSchedulerPrepared)
                {
                    // The first activation that reports a pending checkpoint or a fault stops the
                    // loop, and later residents wait for a future tick.
                    if (!SchedulerActivate(resident, slot, elapsed))
                    {
                        shouldContinue = false;
                        break;
                    }
                }
            }
            finally
            {
                residentSchedulerDraining = false;
                // Backlog metrics are read before the deferred resyncs requeue residents, while
                // the pending count is read after them.
                SimulationEventQueueMetrics queueMetrics = queue.GetMetrics();
                metrics.HasDueBacklog = queueMetrics.HasDueBacklog;
                metrics.OldestDueLatenessHours = queueMetrics.OldestDueLatenessHours;
                SchedulerFlushDeferred();
                metrics.Pending = queue.Count;
                residentSchedulerPrepared.Clear();
            }
            return shouldContinue;
        }

        /// <summary>
        /// Without a queue, the repair runs on every call. With a queue, it runs only when the
        /// dirty flag is set, when the clock went backwards, or when the audit interval has
        /// elapsed. Example: with a 6 h interval and the last sweep at 10 h, 15 h skips and 16 h
        /// sweeps.
        /// </summary>
        internal void SchedulerRepairJuvenileState()
        {
            if (residentQueue == null)
            {
                RepairJuvenileState();
                return;
            }
            bool wentBefore = !double.IsNaN(residentSchedulerJuvenileSeenHours) && Hours < residentSchedulerJuvenileSeenHours;
            residentSchedulerJuvenileSeenHours = Hours;
            bool sweepDue = double.IsNaN(residentSchedulerJuvenileSweepHours)
                || Hours - residentSchedulerJuvenileSweepHours >= residentSchedulerOptions.JuvenileAuditIntervalHours;
            if (!residentSchedulerJuvenileDirty && !wentBefore && !sweepDue) return;
            residentSchedulerJuvenileDirty = false;
            residentSchedulerJuvenileSweepHours = Hours;
            RepairJuvenileState();
            // The repair may touch any resident, so it counts as a global change and as a visit to
            // every loaded resident.
            residentSchedulerGlobalChangeVersion = ++residentSchedulerChangeVersion;
            residentSchedulerMetrics.JuvenileRepairSweeps++;
            residentSchedulerMetrics.GlobalResidentVisits += residentById.Count;
            residentSchedulerSweepVisitsThisTick += residentById.Count;
        }

        /// <summary>
        /// Each call takes a new counter value, which is stamped on the slot and the settlement,
        /// and also made global only when requested. This does nothing without a queue.
        /// </summary>
        private void SchedulerMarkChanged(Resident r, bool global = true)
        {
            if (residentQueue == null) return;
            long version = ++residentSchedulerChangeVersion;
            SchedulerSlotOf(r).ChangeVersion = version;
            if (r.Settlement != null) residentSchedulerSettlementVersions[r.Settlement.Record.Id] = version;
            if (global) residentSchedulerGlobalChangeVersion = version;
        }

        /// <summary>
        /// Elapsed time is the larger of the tick delta and the time since the resident's last
        /// update, minus any discontinuity accrued since its mark, capped at the catch-up limit.
        /// Example: Hours 20, last update 14, total 5, mark 3 gives 20-14-2 = 4. With a 2 h cap,
        /// elapsed is 2 and 2 h are dropped.
        /// </summary>
        private double SchedulerUpdateNeeds(Resident r, SchedulerSlot slot, double dHours)
        {
            ResidentSchedulerMetrics metrics = residentSchedulerMetrics;
            metrics.LastTickResidentVisits++;
            ResidentSimulationState simulation = r.Record.SimulationState;
            double catchUpLimit = SchedulerCatchUpHours();
            double dueElapsed = Math.Max(0, Hours - simulation.LastTierUpdateHours
                - Math.Max(0, residentSchedulerDiscontinuityHours - slot.DiscontinuityAt));
            double elapsed = Math.Max(dHours, dueElapsed);
            if (elapsed > catchUpLimit)
            {
                metrics.DroppedCatchUpHours += elapsed - catchUpLimit;
                elapsed = catchUpLimit;
            }
            // Needs update only for positive elapsed time, but task work is always prepared, even
            // with zero elapsed.
            if (elapsed > 0) UpdateNeeds(r, elapsed);
            PrepareTaskWork(r, elapsed);
            // Stamping the update time and the discontinuity mark makes the next catch-up measure
            // from this tick.
            simulation.LastTierUpdateHours = Hours;
            slot.DiscontinuityAt = residentSchedulerDiscontinuityHours;
            return elapsed;
        }

        /// <summary>
        /// Returns false when a checkpoint is now pending or persistence faulted, which ends the
        /// tick's activation loop.
        /// </summary>
        private bool SchedulerActivate(Resident r, SchedulerSlot slot, double elapsedHours)
        {
            ResidentSchedulerMetrics metrics = residentSchedulerMetrics;
            metrics.Activations++;
            metrics.LastTickActivations++;
            // The absent participants are collected into a list before any interrupt runs, so the
            // participant collection is not being enumerated while interrupts are made.
            if (r.Conversation != null)
                foreach (Resident participant in r.Conversation.Participants.Where(p => !Present(p)).ToList())
                    Interrupt(participant, "conversation_unavailable");
            ResidentSimulationState simulation = r.Record.SimulationState;
            double interval = SimulationInterval(simulation.SimulationTier);
            if (pendingCheckpointToken != 0 && r.Record.Id == pendingCheckpointResidentId
                && lastCheckpointTaskRunDiagnosticToken != pendingCheckpointToken)
            {
                lastCheckpointTaskRunDiagnosticToken = pendingCheckpointToken;
                Diagnostics?.Invoke($"[GOAP] checkpoint owner entered due loop token={pendingCheckpointToken} task_present={r.Task != null} state={PendingCheckpointResumeState} scheduler=queue");
            }
            bool ranTask = r.Task != null;
            if (ranTask)
            {
                metrics.TaskRuns++;
                RunTask(r);
            }
            // A resident that ran a task bumps the global version. A resident without a task
            // stamps only its slot and settlement.
            SchedulerMarkChanged(r, ranTask);
            simulation.NextDecisionTimeHours = Hours + interval;
            // For a timed work step with no stored work credit and no other readiness, the wake is
            // moved to when the work should finish. Example: 600 s at 0.001 h/s gives 0.6 h, which
            // beats a 0.25 h interval, so the wake is at Hours+0.6 unless the catch-up cap is
            // lower.
            if (residentSchedulerOptions.CoalesceTimedWork && interval > 0
                && adapter.NormalHoursPerSecond > 0 && simulation.WorkCreditSeconds == 0
                && r.Task?.Current is WorkStep work && !SchedulerReady(r))
            {
                double exactDue = work.Seconds * adapter.NormalHoursPerSecond;
                if (exactDue > interval)
                {
                    simulation.NextDecisionTimeHours = Hours + Math.Min(exactDue, SchedulerCatchUpHours());
                    metrics.CoalescedWakes++;
                }
            }
            return !PersistenceCheckpointPending && !PersistenceFaulted;
        }

        /// <summary>
        /// The scheduler's own catch-up cap takes precedence, and when it is null the general
        /// maximum tick length is used.
        /// </summary>
        private double SchedulerCatchUpHours() => residentSchedulerOptions.MaxCatchUpHours ?? options.MaxTickHours;

        /// <summary>
        /// Needs a task, and during a pending checkpoint batch that task must not be finalizing. It
        /// also needs one trigger: abort, a finished await, banked work credit, a ready checkpoint
        /// phase, or ownership of the pending checkpoint.
        /// </summary>
        private bool SchedulerReady(Resident r) => r.Task != null
            && (!pendingCheckpointBatch || !r.Task.Finalizing)
            && (r.Task.Abort
                || (r.Task.Current is AwaitStep await && await.Done)
                || r.Record.SimulationState.WorkCreditSeconds > 0
                || CheckpointPhaseReady(r.Record.Id)
                || (r.Record.Id == pendingCheckpointResidentId && pendingCheckpointToken != 0));

        /// <summary>
        /// Priority is 1 for a ready resident and 0 otherwise. A non-finite decision time means
        /// now. A ready resident, or one whose tier interval is zero or less, is due no later than
        /// now. Example: next at 12 h with Hours 10 is due at 10 when ready and at 12 when not. The
        /// result is never negative.
        /// </summary>
        private double SchedulerDesiredDue(Resident r, out int priority)
        {
            ResidentSimulationState simulation = r.Record.SimulationState;
            bool checkpointReady = SchedulerReady(r);
            priority = checkpointReady ? 1 : 0;
            double wakeAt = double.IsNaN(simulation.NextDecisionTimeHours) || double.IsInfinity(simulation.NextDecisionTimeHours)
                ? Hours : simulation.NextDecisionTimeHours;
            double now = Math.Max(0, Hours);
            double due = checkpointReady || SimulationInterval(simulation.SimulationTier) <= 0 ? Math.Min(wakeAt, now) : wakeAt;
            return Math.Max(0, due);
        }

        /// <summary>
        /// Builds an entry from current live values. The revision is the only value supplied by the
        /// caller.
        /// </summary>
        private SimulationEventSnapshot SchedulerEventSnapshot(Resident r, long revision)
        {
            double dueTime = SchedulerDesiredDue(r, out int priority);
            SchedulerSlot slot = SchedulerSlotOf(r);
            return new SimulationEventSnapshot
            {
                Id = slot.EventId,
                DueTimeHours = dueTime,
                Priority = priority,
                Revision = revision,
                OwnerId = slot.OwnerId,
                RegionId = SchedulerContextOf(r, slot).RegionId,
                AuthorityEpoch = residentSchedulerOptions.AuthorityEpoch,
                ActionRevision = r.Record.SimulationState.StateVersion
            };
        }

        /// <summary>
        /// Revisions run from lastRevision+1 to lastRevision+count, and LastRevision is set to
        /// match. Example: 0 with three residents gives 1, 2, 3 and a LastRevision of 3. The
        /// juvenile flag forces the next repair to sweep.
        /// </summary>
        private void SchedulerRebuild(long lastRevision, double simulationTimeHours)
        {
            residentSchedulerJuvenileDirty = true;
            if (residentById.Count > residentSchedulerOptions.Capacity)
                throw new InvalidOperationException($"Resident scheduler capacity {residentSchedulerOptions.Capacity} is below the {residentById.Count} loaded residents.");
            var snapshot = new SimulationEventQueueSnapshot
            {
                LastRevision = lastRevision + residentById.Count,
                SimulationTimeHours = simulationTimeHours,
                Events = new List<SimulationEventSnapshot>(residentById.Count)
            };
            var revision = lastRevision;
            foreach (Resident r in residentById.Values)
                snapshot.Events.Add(SchedulerEventSnapshot(r, ++revision));
            residentQueue = SimulationEventQueue.Restore(snapshot, residentSchedulerOptions.Capacity);
            // Marks start at the current total, so discontinuity accrued before the rebuild is not
            // subtracted later.
            foreach (Resident resident in residentById.Values)
                SchedulerSlotOf(resident).DiscontinuityAt = residentSchedulerDiscontinuityHours;
        }

        private void SchedulerResync(Guid residentId)
        {
            using var _ = Performance?.Measure(SimulationStage.Rescheduling);
            ResyncResident(residentId);
        }

        /// <summary>
        /// Recomputes one resident's event. During a drain the resident is only deferred. An
        /// unloaded resident's event is cancelled and its slot forgotten. An unchanged event is
        /// left alone and not counted as a reschedule.
        /// </summary>
        private void ResyncResident(Guid residentId)
        {
            SimulationEventQueue queue = residentQueue;
            if (queue == null) return;
            residentSchedulerMetrics.Notifications++;
            if (residentSchedulerDraining)
            {
                residentSchedulerMetrics.DeferredNotifications++;
                SchedulerDefer(residentId);
                return;
            }
            if (!residentById.TryGetValue(residentId, out Resident resident))
            {
                // When there is no slot, removedSlot stays null and the event id is rebuilt from
                // the prefix.
                string eventId = residentSchedulerSlots.TryGetValue(residentId, out SchedulerSlot removedSlot)
                    ? removedSlot.EventId : ResidentEventPrefix + residentId.ToString("N");
                if (queue.TryGet(eventId, out ScheduledSimulationEvent obsolete) && obsolete != null)
                    queue.TryCancel(eventId, obsolete.Revision);
                if (removedSlot != null)
                {
                    residentSchedulerSlots.Remove(residentId);
                    residentSchedulerEventIds.Remove(removedSlot.EventId);
                }
                return;
            }
            SchedulerSlot slot = SchedulerSlotOf(resident);
            // Clearing this cache forces any later export during a drain to build a fresh
            // synthesized entry.
            slot.DeferredCheckpoint = null;
            string id = slot.EventId;
            double due = SchedulerDesiredDue(resident, out int priority);
            SimulationEventContext context = SchedulerContextOf(resident, slot);
            if (queue.TryGet(id, out ScheduledSimulationEvent current) && current != null)
            {
                // An unchanged due time, priority and context, compared by reference or by epoch,
                // region and owner, means the queue already holds the right event.
                if (current.DueTimeHours == due && current.Priority == priority
                    && (ReferenceEquals(current.Context, context)
                        || (current.Context.AuthorityEpoch == context.AuthorityEpoch
                            && string.Equals(current.Context.RegionId, context.RegionId, StringComparison.Ordinal)
                            && string.Equals(current.Context.OwnerId, context.OwnerId, StringComparison.Ordinal))))
                    return;
                queue.TryReplace(id, current.Revision, due, priority, context, out _);
            }
            else
            {
                // Scheduling a new event when the queue is full throws instead of exceeding
                // capacity.
                if (queue.Count >= queue.Capacity) throw new InvalidOperationException("Resident scheduler capacity reached.");
                queue.Schedule(id, due, priority, context);
            }
            residentSchedulerMetrics.Reschedules++;
        }

        /// <summary>
        /// Creates the slot on first use and registers it under both the resident id and the event
        /// id. A new slot's discontinuity mark is the current total.
        /// </summary>
        private SchedulerSlot SchedulerSlotOf(Resident resident)
        {
            Guid residentId = resident.Record.Id;
            if (!residentSchedulerSlots.TryGetValue(residentId, out SchedulerSlot slot))
            {
                string owner = residentId.ToString("N");
                slot = new SchedulerSlot { ResidentId = residentId, OwnerId = owner, EventId = ResidentEventPrefix + owner, DiscontinuityAt = residentSchedulerDiscontinuityHours };
                residentSchedulerSlots[residentId] = slot;
                residentSchedulerEventIds[slot.EventId] = slot;
            }
            return slot;
        }

        /// <summary>
        /// The context is cached on the slot and rebuilt only when the settlement object or the
        /// authority epoch changes. A stable reference lets the reference comparisons elsewhere
        /// skip string checks.
        /// </summary>
        private SimulationEventContext SchedulerContextOf(Resident resident, SchedulerSlot slot)
        {
            long epoch = residentSchedulerOptions.AuthorityEpoch;
            if (slot.Context == null || !ReferenceEquals(slot.Region, resident.Settlement) || slot.Context.AuthorityEpoch != epoch)
            {
                slot.Region = resident.Settlement;
                slot.Context = new SimulationEventContext(slot.OwnerId, SchedulerRegion(resident), epoch);
            }
            return slot.Context;
        }

        private static bool SchedulerSameContext(SimulationEventContext a, SimulationEventContext b)
            => a.AuthorityEpoch == b.AuthorityEpoch && string.Equals(a.RegionId, b.RegionId, StringComparison.Ordinal)
               && string.Equals(a.OwnerId, b.OwnerId, StringComparison.Ordinal);

        /// <summary>
        /// The set removes duplicates, while the list keeps residents in the order they were first
        /// deferred.
        /// </summary>
        private void SchedulerDefer(Guid residentId)
        {
            if (residentSchedulerDeferredSet.Add(residentId)) residentSchedulerDeferred.Add(residentId);
        }

        /// <summary>
        /// The pending ids are moved to a separate buffer and the pending collections are cleared
        /// before resyncing, so the list being iterated is not the one that SchedulerDefer appends
        /// to.
        /// </summary>
        private void SchedulerFlushDeferred()
        {
            if (residentSchedulerDeferred.Count == 0) return;
            residentSchedulerFlushing.Clear();
            residentSchedulerFlushing.AddRange(residentSchedulerDeferred);
            residentSchedulerDeferred.Clear();
            residentSchedulerDeferredSet.Clear();
            foreach (Guid residentId in residentSchedulerFlushing) SchedulerResync(residentId);
            residentSchedulerFlushing.Clear();
        }

        /// <summary>
        /// Every resident without a settlement shares a single region id.
        /// </summary>
        private static string SchedulerRegion(Resident r)
            => r.Settlement != null ? r.Settlement.Record.Id.ToString("N") : "independent";

        /// <summary>
        /// Accepts only the resident prefix followed by a non-empty Guid written as 32 hex digits
        /// with no separators.
        /// </summary>
        private static bool SchedulerTryParseResidentId(string eventId, out Guid residentId)
        {
            residentId = Guid.Empty;
            return eventId.StartsWith(ResidentEventPrefix, StringComparison.Ordinal)
                && Guid.TryParseExact(eventId.Substring(ResidentEventPrefix.Length), "N", out residentId)
                && residentId != Guid.Empty;
        }

        #endregion

        public IWorldCommandReceiptArchive ReceiptArchive { get; set; }

        /// <summary>
        /// Count of entries currently held in worldCommandReceipts.
        /// </summary>
        public int HotCommandReceiptCount => worldCommandReceipts.Count;

        /// <summary>
        /// Settable only from inside this class.
        /// </summary>
        public long ArchivedCommandReceiptsEvicted { get; private set; }

        public long ArchivedCommandReplays { get; private set; }
    }
}
