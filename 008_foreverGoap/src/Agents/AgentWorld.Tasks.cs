/*
 * Turns a resident's intent into a running task, then moves that task forward each tick until it
 * finishes. StartResidentTask checks the intent against the resident and settlement, picks an
 * iterator routine for the intent kind and installs it as the resident's TaskRun. For persisted
 * kinds it also seeds the resident's SimulationState. PrepareTaskWork turns elapsed game hours
 * into stored work credit. AdvanceTask spends that credit through Advance on the steps the routine
 * yields (work, wait, condition, checkpoint, move). FinishTask and FinalizeTask then publish the
 * result, but a persisted task is held in a finalizing state until a durable checkpoint exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using forever.Goap;
using forever.Goap.Protocol;

namespace forever.Goap.Agents;

public sealed partial class AgentWorld
{
    /// <summary>
    /// Returns a refusal code, or "accepted" once the task is installed. The checks run in order
    /// and the first one that fails is returned, so a refusal names only the first unmet condition.
    /// </summary>
    private string StartResidentTask(forever.Goap.Protocol.IntentMessage intent)
    {
        if (!residentById.TryGetValue(intent.ActorId, out var resident)) return "unknown_actor";
        if (!CanWork(resident) && IsWorkTask(intent.Kind)) return "too_young_to_work";
        // A resident that other residents are walking toward to socialize counts as busy, as does
        // one that already has a task.
        if (resident.Task != null || resident.SocialApproaches.Count > 0) return "busy";
        var task = new TaskRun
        {
            CommandId = intent.CommandId,
            UnitKey = intent.UnitKey,
            Kind = intent.Kind,
            Target = intent.Target
        };
        IEnumerator<Step> routine;
        switch (intent.Kind)
        {
            case "eat":
                if (resident.Record.CarryAmount <= 0 || !catalog.IsFood(resident.Record.CarryKey)) return "nothing_to_eat";
                routine = EatRoutine(resident); break;
            case "withdraw":
                if (resident.Settlement == null) return "no_settlement";
                if (resident.Record.CarryAmount > 0) return "hands_full";
                if (PickStock(resident.Settlement, intent.Target) == null) return "out_of_stock";
                // Math.Max makes a zero or negative requested amount withdraw at least one unit.
                routine = WithdrawRoutine(resident, intent.Target, Math.Max(1, intent.Amount)); break;
            case "deposit":
                if (resident.Settlement == null) return "no_settlement";
                if (resident.Record.CarryAmount <= 0) return "nothing_to_store";
                routine = DepositRoutine(resident); break;
            case "gather":
                if (adapter is not IResourceInteractionAdapter) return "resource_recovery_unsupported";
                if (resident.Record.CarryAmount > 0) return "hands_full";
                var sources = HarvestSources(intent.Target);
                if (sources.Count == 0) return "not_harvestable";
                routine = GatherRoutine(resident, task, intent.Target, sources); break;
            case "produce":
                if (resident.Settlement == null) return "no_settlement";
                // Only recipes flagged IsConsume can be started here, and the resident's job must
                // cover the recipe's worker job.
                var recipe = catalog.Recipes.FirstOrDefault(x => x.Id == intent.Target && x.IsConsume);
                if (recipe == null) return "unknown_recipe";
                if (!catalog.Covers(resident.Record.JobId, recipe.WorkerJobId)) return "wrong_job";
                // Picks the nearest settlement building whose blueprint workshop lists this
                // recipe. A building with no blueprint or no workshop drops out through the
                // null-conditional comparison.
                var workshop = Nearest(resident, resident.Settlement.Buildings.Where(x =>
                    x.Blueprint?.Workshop?.Recipes.Any(r => r.RecipeId == recipe.Id) == true));
                if (workshop == null) return "no_worksite";
                if (!HasInputs(resident.Settlement, recipe)) return "missing_inputs";
                task.SiteId = workshop.Record.Id;
                routine = ProduceRoutine(resident, task, recipe, workshop);
                break;
            case "construct":
                if (resident.Settlement == null) return "no_settlement";
                if (resident.Record.CarryAmount > 0) return "hands_full";
                // A target that parses as a Guid of a known building is used exactly. Otherwise,
                // including a valid Guid with no matching building, the incomplete settlement
                // building with the highest Progress is chosen.
                var target = Guid.TryParse(intent.Target, out var requestedSite)
                    && buildingById.TryGetValue(requestedSite, out var exact)
                    ? exact
                    : resident.Settlement.Buildings.Where(x => !x.Record.Completed)
                        .OrderByDescending(x => x.Progress).FirstOrDefault();
                if (target == null || target.Record.Completed || target.Blueprint == null) return "no_construction_site";
                // A building from another settlement is refused even when it was named explicitly.
                if (target.Record.SettlementId != resident.Settlement.Record.Id) return "no_construction_site";
                // A site with an owning player gets extra checks. The strategy must accept foreign
                // builds, the helper's job must suit it, and the helper must be awake with hunger
                // under 0.55 and energy at least 0.15. The helper must also be within 60 units,
                // the site must have fewer than two assigned helpers, and a player construction
                // cost must be available.
                if (target.Record.OwnerPlayer.Length > 0)
                {
                    if (!catalog.Strategy(resident.Settlement.Record.StrategyId).AcceptsForeignBuilds
                        || !AgentBrains.SuitablePlayerHelper(resident.Record.JobId)
                        || resident.Sleeping || resident.Record.Hunger >= 0.55f || resident.Record.Energy < 0.15f)
                        return "unsuitable_helper";
                    if (Vec3.Distance(resident.Record.Position, target.Record.Position) > 60) return "site_too_far";
                    if (resident.Settlement.Residents.Count(x => x.Record.AssignedBuildId == target.Record.Id) >= 2)
                        return "enough_helpers";
                    if (NextPlayerConstructionCost(resident.Settlement, target) < 0) return "missing_surplus";
                }
                if (!HasTools(resident.Settlement, target.Blueprint)) return "missing_tool";
                if (NextConstructionCost(resident.Settlement, target) < 0) return "missing_materials";
                task.SiteId = target.Record.Id;
                // Records the site revision seen at acceptance in the resident's persisted state.
                resident.Record.SimulationState.ExpectedWorksiteRevision = target.Record.Revision;
                routine = ConstructRoutine(resident, task, target); break;
            case "sleep":
                task.SiteId = resident.Record.HomeId;
                routine = SleepRoutine(resident); break;
            case "socialize":
                if (resident.Settlement == null) return "no_settlement";
                if (!ConversationReady(resident)) return "not_ready_to_socialize";
                Resident selectedPeer;
                // An explicit target that fails to parse, or names no known resident, leaves the
                // peer null and ends as "nobody_available". With no target, the nearest eligible
                // resident is chosen, and ties go to the lower Id.
                if (intent.Target.Length > 0)
                    selectedPeer = Guid.TryParse(intent.Target, out var wanted)
                        && residentById.TryGetValue(wanted, out var requested) ? requested : null;
                else
                    selectedPeer = resident.Settlement.Residents.Where(x => SocialCandidate(resident, x))
                        .OrderBy(x => Vec3.Distance(x.Record.Position, resident.Record.Position))
                        .ThenBy(x => x.Record.Id).FirstOrDefault();
                // The explicit peer is checked again with SocialCandidate, because the Guid lookup
                // alone does not test eligibility.
                if (selectedPeer == null || !SocialCandidate(resident, selectedPeer)) return "nobody_available";
                task.Target = selectedPeer.Record.Id.ToString("N");
                task.SocialTarget = selectedPeer;
                // Adding this resident to the peer's approach list makes the peer refuse new tasks
                // as "busy" until FinishTask removes the entry.
                selectedPeer.SocialApproaches.Add(resident);
                routine = SocializeRoutine(resident, selectedPeer); break;
            case "wander":
                var center = resident.Settlement?.Record.Center ?? resident.Record.Position;
                // Wander goals are offset from the settlement centre by 0.4 of SettlementRadius,
                // or by 40 around the resident's own position when it has no settlement.
                task.MovementTarget = Offset(center, resident.Settlement != null
                    ? options.SettlementRadius * 0.4 : 40);
                routine = WanderRoutine(resident); break;
            case "travel":
                // Travel and market tasks build their routine through helpers that return an empty
                // string on success, or a refusal code otherwise.
                var refusal = StartTravelTask(resident, out routine);
                if (refusal.Length > 0) return refusal;
                break;
            case "attend_market":
            case "trade":
                var marketRefusal = StartMarketTask(resident, intent, task, out routine);
                if (marketRefusal.Length > 0) return marketRefusal;
                break;
            default: return "unknown_intent";
        }
        // Installing the task also wakes the resident.
        task.Routine = routine;
        resident.Task = task;
        resident.Sleeping = false;
        if (IsPersistedTask(task.Kind))
        {
            // Every persisted kind must have at least one registered restore phase. The first
            // phase is the initial one, and its absence is treated as a programming error rather
            // than a refusal.
            if (!ActionRegistry.TryGet(task.Kind, out var restorePhase)
                || restorePhase.RestorePhases.Count == 0) throw new InvalidOperationException(
                "Persisted action has no registered initial phase.");
            var initialPhase = restorePhase.RestorePhases[0];
            SetCurrentTaskState(resident, task, initialPhase, intent.Goal);
            resident.Record.SimulationState.MovementTarget = task.MovementTarget;
            // Gather, produce, socialize and travel get fresh per-action state, so nothing left
            // over from an earlier action of the same kind is carried into this one.
            if (task.Kind == "gather") resident.Record.SimulationState.Gather = new GatherActionState();
            if (task.Kind == "produce") resident.Record.SimulationState.Produce = new ProduceActionState
            {
                RecipeId = task.Target,
                SettlementId = resident.Settlement!.Record.Id
            };
            if (task.Kind == "socialize") resident.Record.SimulationState.Social = new SocialActionState
            {
                TargetId = task.SocialTarget!.Record.Id
            };
            if (task.Kind == "travel") resident.Record.SimulationState.TravelAction = new TravelActionState();
            // The same at-least-one rule as the withdraw routine argument is stored so a restored
            // task sees the same amount.
            if (task.Kind == "withdraw") resident.Record.SimulationState.TaskAmount = Math.Max(1, intent.Amount);
            if (task.Kind == "trade")
                resident.Record.SimulationState.TaskAmount = Math.Max(1, intent.Amount);
        }
        return "accepted";
    }

    /// <summary>
    /// Banks elapsed game time as work seconds by dividing by NormalHoursPerSecond. For example,
    /// 0.5 elapsed hours at 0.01 hours per second adds 50 seconds to WorkCreditSeconds. Finalizing
    /// tasks, non-positive elapsed time and a non-positive rate add nothing.
    /// </summary>
    private void PrepareTaskWork(Resident resident, double elapsedHours)
    {
        if (resident.Task == null || resident.Task.Finalizing || elapsedHours <= 0
            || adapter.NormalHoursPerSecond <= 0) return;
        var state = resident.Record.SimulationState;
        double credit = state.WorkCreditSeconds + elapsedHours / adapter.NormalHoursPerSecond;
        // Invalid stored credit, or a NaN or infinite sum, faults the action as unrecoverable
        // instead of storing the bad value.
        if (!state.HasValidWorkCredit || double.IsNaN(credit) || double.IsInfinity(credit))
        {
            FaultUnrecoverableAction(resident, "invalid_work_credit");
            return;
        }
        state.FormatVersion = 2;
        state.WorkCreditSeconds = credit;
    }

    private void RunTask(Resident resident)
    {
        // The measurement is optional: with no Performance instance the default value is disposed.
        using var measurement = Performance?.Measure(SimulationStage.DomainTransition) ?? default;
        AdvanceTask(resident);
    }

    private void AdvanceTask(Resident resident)
    {
        var task = resident.Task!;
        // Emits the diagnostic once per checkpoint token, and only for the resident that owns the
        // pending checkpoint.
        if (CheckpointTrace && pendingCheckpointToken != 0 && resident.Record.Id == pendingCheckpointResidentId
            && lastCheckpointTaskRunDiagnosticToken != pendingCheckpointToken)
        {
            lastCheckpointTaskRunDiagnosticToken = pendingCheckpointToken;
            Diagnostics?.Invoke(string.Format("[GOAP] checkpoint owner task running token={0} kind={1} step={2} finalizing={3}", pendingCheckpointToken, task.Kind, task.Current?.GetType().Name ?? "unstarted", task.Finalizing));
        }
        // A finalizing task only retries the checkpoint. It completes once the snapshot is
        // durable, and until then the resident shows "saving_state".
        if (task.Finalizing)
        {
            if (CheckpointSnapshot(resident.Record.Id) == PersistenceCheckpointStatus.Durable)
                FinalizeTask(resident, task);
            else
                resident.Activity = "saving_state";
            return;
        }
        // Before the conversation effect has been applied, a socialize task that is no longer
        // valid fails as "conversation_unavailable". After it has been applied the task is left to
        // finish.
        if (task.Kind == "socialize" && resident.Record.SimulationState.Social?.Applied != true
            && !ValidSocialTask(resident, task))
        {
            task.FailReason = "conversation_unavailable";
            FinishTask(resident, task);
            return;
        }
        var state = resident.Record.SimulationState;
        // The per-tick ceiling in work seconds comes from the scheduler catch-up hours when the
        // resident scheduler is active, and from MaxTickHours otherwise. The budget is the smaller
        // of this ceiling and the stored credit, and it is removed from the credit up front.
        double budgetHours = adapter.NormalHoursPerSecond <= 0 ? 0
            : (ResidentSchedulerActive ? SchedulerCatchUpHours() : options.MaxTickHours) / adapter.NormalHoursPerSecond;
        double budget = Math.Min(state.WorkCreditSeconds, budgetHours);
        state.WorkCreditSeconds -= budget;
        try
        {
            // Caps one tick at 32 steps so that steps which finish without using budget cannot
            // loop without bound.
            for (int guard = 0; guard < 32; guard++)
            {
                if (task.Current == null)
                {
                    bool more;
                    // An exception thrown by the routine normally ends the task with an
                    // "exception:" fail reason.
                    try { more = task.Routine.MoveNext(); }
                    catch (Exception exception)
                    {
                        var operation = resident.Record.SimulationState.Gather?.Operation;
                        // A harvest operation that was issued but not applied is faulted as
                        // unrecoverable instead, since ending normally would leave its outcome
                        // unaccounted for.
                        if (operation != null && !resident.Record.SimulationState.Gather!.Applied)
                        {
                            FaultUnrecoverableAction(resident, "harvest_reconciliation_exception:"
                                + exception.GetType().Name);
                            return;
                        }
                        Diagnostics?.Invoke(string.Format("[GOAP] action failed: resident={0:D} kind={1} error={2}",
                            resident.Record.Id, task.Kind, exception.GetType().Name));
                        task.FailReason = "exception:" + exception.GetType().Name;
                        more = false;
                    }
                    if (!more)
                    {
                        FinishTask(resident, task);
                        return;
                    }
                    // The yielded step is kept in Current until Advance reports it done, so a
                    // partly finished step resumes on the next tick.
                    task.Current = task.Routine.Current;
                }
                if (!Advance(resident, task.Current, ref budget)) return;
                task.Current = null;
                // Abort is set by Move after "no_path" or "stuck", and it ends the task even
                // though the move step returned true.
                if (task.Abort)
                {
                    FinishTask(resident, task);
                    return;
                }
            }
        }
        finally { if (resident.Task == task && !task.Finalizing) state.WorkCreditSeconds += budget; }
    }

    /// <summary>
    /// Releases everything the task holds, then publishes the result. For persisted kinds,
    /// publication waits for a durable checkpoint.
    /// </summary>
    private void FinishTask(Resident resident, TaskRun task)
    {
        // Ending a travel task during its "travel_search" phase clears the world's pending
        // founding flag.
        if (task.Kind == "travel" && resident.Record.SimulationState.CurrentAction == "travel_search")
            foundingPending = false;
        if (task.ReservedNode != null) reservedNodes.Remove(task.ReservedNode);
        task.SocialTarget?.SocialApproaches.Remove(resident);
        if (task.Kind == "socialize")
        {
            // Every resident approaching this one fails with "conversation_unavailable". The list
            // is copied because each recursive FinishTask removes that approacher from this
            // resident's SocialApproaches.
            foreach (var approach in resident.SocialApproaches.ToList())
            {
                var waitingTask = approach.Task;
                if (waitingTask != null)
                {
                    waitingTask.FailReason = "conversation_unavailable";
                    FinishTask(approach, waitingTask);
                }
            }
        }
        // Disposing the routine runs any finally blocks inside the iterator.
        task.Routine.Dispose();
        LeaveConversation(resident, task.FailReason);
        if (task.Kind == "sleep") resident.Sleeping = false;
        // A resident still sleeping after a non-sleep task keeps its sleeping activity; everyone
        // else returns to "idle".
        if (!resident.Sleeping) resident.Activity = "idle";
        Dirty = true;
        if (IsPersistedTask(task.Kind))
        {
            if (task.Kind == "produce") RefundProduceCycle(resident, task);
            // Finalizing is set before the checkpoint attempt, so that if the snapshot is not
            // durable, AdvanceTask keeps retrying the checkpoint instead of running the routine
            // again.
            task.Finalizing = true;
            SetTerminalState(resident, task.CommandId, task.UnitKey, task.Kind, task.Target,
                task.FailReason.Length == 0 ? CommandStatus.Completed : CommandStatus.Failed, task.FailReason);
            if (CheckpointSnapshot(resident.Record.Id) != PersistenceCheckpointStatus.Durable)
            {
                // The terminal receipt can publish only from durable state.
                // Keep the committed memory owned until retry proves it.
                resident.Activity = "saving_state";
                return;
            }
        }
        FinalizeTask(resident, task);
    }

    /// <summary>
    /// Clears the resident's task first, then reports completion or failure, depending on whether a
    /// fail reason was recorded.
    /// </summary>
    private void FinalizeTask(Resident resident, TaskRun task)
    {
        resident.Task = null;
        Complete(task.CommandId, resident.Record.Id, task.UnitKey,
            task.FailReason.Length == 0 ? CommandStatus.Completed : CommandStatus.Failed,
            task.FailReason, task.Kind, task.Target);
    }

    /// <summary>
    /// Spends budget on a single step and returns true when the step is finished. A false return
    /// leaves the step current for a later tick.
    /// </summary>
    private bool Advance(Resident resident, Step step, ref double budget)
    {
        switch (step)
        {
            case WorkStep work:
                // After the conversation effect is applied, remaining work steps of a socialize
                // task are skipped.
                if (resident.Task?.Kind == "socialize" && resident.Record.SimulationState.Social?.Applied == true)
                    return true;
                resident.Activity = work.Activity;
                bool accumulative = resident.Task != null && IsPersistedTask(resident.Task.Kind);
                var workState = resident.Record.SimulationState;
                // A step with no Total is being seen for the first time. For persisted tasks with
                // saved remaining time, that saved time replaces the routine's default delay, so
                // work resumes where it stopped.
                if (work.Total <= 0)
                {
                    // Rehydrated tasks may expose their behavior constructor's
                    // first-step delay before Advance observes its Current.
                    if (accumulative && workState.WorkRemainingSeconds >= 0)
                    {
                        work.Seconds = workState.WorkRemainingSeconds;
                        work.Total = workState.WorkTotalSeconds;
                    }
                    else work.Total = work.Seconds;
                }
                // With a budget of 2 and 3 seconds of work, the step keeps 1 second, the budget
                // drops to 0 and Advance returns false.
                double worked = Math.Min(budget, work.Seconds);
                work.Seconds -= worked;
                budget -= worked;
                if (accumulative)
                {
                    // A remaining time of -1 marks the step as finished in the persisted state.
                    // Values within 0.000001 of zero count as done, which absorbs floating-point
                    // residue.
                    workState.WorkRemainingSeconds = work.Seconds <= 0.000001 ? -1 : work.Seconds;
                    workState.WorkTotalSeconds = work.Seconds <= 0.000001 ? 0 : work.Total;
                }
                return work.Seconds <= 0.000001;
            case AwaitStep wait:
                // The wait ends when the step is marked Done or when real time passes its
                // deadline. While it is still waiting, both the budget and the stored credit are
                // zeroed, so waiting time is not banked.
                bool answered = wait.Done || realClock.ElapsedMilliseconds > wait.DeadlineMs;
                if (!answered) { budget = 0; resident.Record.SimulationState.WorkCreditSeconds = 0; }
                return answered;
            case UntilStep until:
                resident.Activity = until.Activity;
                bool ready = until.Condition();
                if (!ready) { budget = 0; resident.Record.SimulationState.WorkCreditSeconds = 0; }
                return ready;
            case CheckpointStep:
                // The unspent budget is added to the stored credit just for the snapshot, so a
                // restored resident keeps it. On success the credit is reset, because the caller's
                // finally block returns the budget. On failure the credit keeps the budget and the
                // budget is zeroed, so it is not counted twice.
                double available = resident.Record.SimulationState.WorkCreditSeconds;
                resident.Record.SimulationState.WorkCreditSeconds = available + budget;
                bool persisted = CheckpointSnapshot(resident.Record.Id)
                    == PersistenceCheckpointStatus.Durable;
                if (persisted)
                {
                    resident.Record.SimulationState.WorkCreditSeconds = available;
                    return true;
                }
                // A commit-unknown answer is not a mutation visibility proof.
                // Retry the same step on a later tick with no new authority.
                budget = 0; resident.Activity = "saving_state"; return false;
            case MoveStep move:
                bool arrived = Move(resident, move, ref budget);
                // Walking time that was not used goes unspent. Credit is zeroed only while a route
                // is still pending.
                if (!arrived) { budget = 0; if (move.Path == null) resident.Record.SimulationState.WorkCreditSeconds = 0; }
                return arrived;
            default: return true;
        }
    }

    /// <summary>
    /// Moves the resident along a path toward the target, spending budget, and returns true when it
    /// arrives or when the move has been failed with Abort set.
    /// </summary>
    private bool Move(Resident resident, MoveStep move, ref double budget)
    {
        if (Vec3.Distance(resident.Record.Position, move.Target) <= move.Tolerance) return true;
        if (move.Path == null)
        {
            if (!move.Requested)
            {
                move.Requested = true;
                move.RequestedMs = realClock.ElapsedMilliseconds;
                var requestedTask = resident.Task;
                // Pathfinding answers through a callback. The callback ignores the answer if the
                // resident has since switched tasks or is no longer present.
                adapter.FindPath(resident.Record.Position, move.Target, Marshal<IReadOnlyList<Vec3>>(path =>
                {
                    if (!ReferenceEquals(resident.Task, requestedTask) || !Present(resident)) return;
                    // A required path that arrives more than 5000 ms after the request is replaced
                    // with an empty path, which leads to "no_path".
                    if (move.RequirePath && realClock.ElapsedMilliseconds - move.RequestedMs > 5000)
                    {
                        move.Path = new();
                        return;
                    }
                    // With no path returned, an optional path falls back to a straight line to the
                    // target and a required path becomes empty. A required path that ends outside
                    // the tolerance is cleared as well.
                    move.Path = path == null || path.Count <= 0
                        ? (move.RequirePath ? new() : new() { move.Target })
                        : path.Select(adapter.ProjectToSurface).ToList();
                    if (move.RequirePath && move.Path.Count > 0
                        && Vec3.Distance(move.Path[move.Path.Count - 1], move.Target) > move.Tolerance) move.Path.Clear();
                }));
            }
            // The same 5000 ms timeout is applied here in case the callback never arrives.
            if (realClock.ElapsedMilliseconds - move.RequestedMs > 5000) move.Path = move.RequirePath ? new() : new() { move.Target };
            if (move.Path == null) { resident.Activity = "planning_route"; return false; }
        }
        if (move.RequirePath && move.Path.Count == 0) { Fail(resident, "no_path"); resident.Task!.Abort = true; return true; }
        resident.Activity = "walking";
        // Budget seconds are converted to distance through WalkSpeed and converted back after
        // walking, so leftover walking time returns to the caller.
        double moveBudget = budget * options.WalkSpeed;
        var position = resident.Record.Position;
        double total = moveBudget;
        while (moveBudget > 0.000001 && move.Index < move.Path.Count)
        {
            // The final waypoint is replaced by the exact target, so surface projection of the
            // path cannot shift the destination.
            var waypoint = move.Index == move.Path.Count - 1 ? move.Target : move.Path[move.Index];
            double distance = Vec3.Distance(position, waypoint);
            // A waypoint within 0.25 units is reached even when less budget remains. For example,
            // 0.1 of budget and a 0.2 gap reaches the waypoint and leaves 0 of budget.
            double step = Math.Max(moveBudget, 0.25);
            if (distance <= step)
            {
                position = waypoint;
                moveBudget = Math.Max(0, moveBudget - distance);
                move.Index++;
                continue;
            }
            position += (waypoint - position) * (moveBudget / distance);
            moveBudget = 0;
        }
        total -= moveBudget;
        budget = moveBudget / options.WalkSpeed;
        var previousPosition = resident.Record.Position;
        resident.Record.Position = adapter.ProjectToSurface(position);
        RefreshSimulationTierIfMoved(resident);
        if (move.Index >= move.Path.Count || Vec3.Distance(resident.Record.Position, move.Target) <= move.Tolerance) return true;
        // If the resident covered less than a tenth of the distance it spent, the spent time is
        // added to StalledSeconds; any real progress resets it. More than 20 stalled seconds fails
        // the move as "stuck".
        move.StalledSeconds = Vec3.Distance(previousPosition, resident.Record.Position) < total * 0.1
            ? move.StalledSeconds + total / options.WalkSpeed : 0;
        if (move.StalledSeconds <= 20) return false;
        Fail(resident, "stuck");
        resident.Task!.Abort = true;
        return true;
    }

    /// <summary>
    /// Tolerance defaults to 1.5 units. Without requirePath a failed route search still walks
    /// straight to the target.
    /// </summary>
    private MoveStep MoveTo(Vec3 target, double tolerance = 1.5, bool requirePath = false) =>
        new() { Target = target, Tolerance = tolerance, RequirePath = requirePath };

    /// <summary>
    /// Awaits give up after 8000 ms of real time.
    /// </summary>
    private AwaitStep Await() => new() { DeadlineMs = realClock.ElapsedMilliseconds + 8000 };

    /// <summary>
    /// The work and checkpoint run only when the "consume" phase has not yet been recorded, so a
    /// task restored after its checkpoint goes straight to eating.
    /// </summary>
    private IEnumerator<Step> EatRoutine(Resident r)
    {
        var state = r.Record.SimulationState;
        if (state.CurrentAction != "consume") { yield return new WorkStep { Seconds = 4, Activity = "eating" };
            SetCurrentTaskState(r, r.Task, "consume", state.Goal); yield return new CheckpointStep(); }
        // Eating stops once hunger reaches 0.1 or below. With hunger 0.5, FoodSatiety 0.3 and
        // three items carried, two are eaten (0.5 to 0.2, then 0), and one stays in hand.
        while (r.Record.CarryAmount > 0 && catalog.IsFood(r.Record.CarryKey) && r.Record.Hunger > 0.1f)
        {
            r.Record.CarryAmount--;
            r.Record.Hunger = Math.Max(0, r.Record.Hunger - options.FoodSatiety);
        }
        if (r.Record.CarryAmount <= 0) { r.Record.CarryKey = ""; r.Record.CarryQuality = 0; }
    }

    /// <summary>
    /// Walks to the nearest storage, works for three seconds and checkpoints the "take" phase,
    /// unless that phase was already recorded by a restored task.
    /// </summary>
    private IEnumerator<Step> WithdrawRoutine(Resident r, string target, int amount)
    {
        var state = r.Record.SimulationState;
        if (state.CurrentAction != "take")
        {
            var store = StorageFor(r.Settlement!, r.Record.Position);
            yield return MoveTo(store.Record.Position, store.Radius + 1.5);
            yield return new WorkStep { Seconds = 3, Activity = "withdrawing" };
            SetCurrentTaskState(r, r.Task, "take", state.Goal); yield return new CheckpointStep();
        }
        // The stock is picked again after the checkpoint, since the earlier acceptance check may
        // no longer hold.
        var key = PickStock(r.Settlement!, target);
        if (key == null) { Fail(r, "out_of_stock"); yield break; }
        // The take is limited by the request, the item's stack size and the ledger amount.
        // Requesting 10 with a stack size of 5 and 3 in stock takes 3.
        int take = Math.Min(Math.Min(amount, catalog.StackSize(key)), StockLedger.Amount(r.Settlement!.Record, key));
        r.Record.CarryQuality = TakeStock(r.Settlement!, key, take);
        r.Record.CarryKey = key;
        r.Record.CarryAmount = take;
    }

    /// <summary>
    /// After the same walk, work and checkpoint pattern under the "deposit" phase, moves the
    /// carried stack into the settlement ledger. Matching orders are reduced by the deposited
    /// amount, and the hands are cleared even when there was nothing to store.
    /// </summary>
    private IEnumerator<Step> DepositRoutine(Resident r)
    {
        var state = r.Record.SimulationState;
        if (state.CurrentAction != "deposit")
        {
            var store = StorageFor(r.Settlement!, r.Record.Position);
            yield return MoveTo(store.Record.Position, store.Radius + 1.5);
            yield return new WorkStep { Seconds = 3, Activity = "storing" };
            SetCurrentTaskState(r, r.Task, "deposit", state.Goal); yield return new CheckpointStep();
        }
        if (r.Record.CarryAmount > 0 && r.Record.CarryKey.Length > 0)
        {
            StockLedger.Add(r.Settlement!.Record, r.Record.CarryKey, r.Record.CarryAmount, r.Record.CarryQuality);
            ReduceOrder(r.Settlement!, r.Record.CarryKey, r.Record.CarryAmount);
        }
        r.Record.CarryAmount = 0;
        r.Record.CarryKey = "";
        r.Record.CarryQuality = 0;
    }

    /// <summary>
    /// Accepts a harvest result only if its outcome is known and its command id and request
    /// fingerprint match the request. A successful result must also return between 1 and the
    /// requested quantity, with exactly the requested quality, which must already be clamped, and
    /// the same item name ignoring case. Contract version 3 also requires a valid source revision
    /// transition.
    /// </summary>
    private bool ValidHarvestReceipt(forever.Goap.Authority.ResourceHarvestRequest operation,
        forever.Goap.Authority.ResourceHarvestResult result) =>
        !result.Unknown && result.CommandId == operation.CommandId
        && result.RequestFingerprint == operation.Fingerprint()
        && (!result.Succeeded || (result.Quantity > 0 && result.Quantity <= operation.Quantity
            && result.Quality >= 0 && result.Quality == operation.Quality
            && result.Quality == catalog.ClampQuality(result.Quality)
            && string.Equals(result.ItemName, operation.ItemName, StringComparison.OrdinalIgnoreCase)))
        && (operation.ContractVersion != 3 || ValidSourceRevisionTransition(operation, result));

    /// <summary>
    /// Both revisions must be non-negative. A success must start at the expected revision and
    /// advance by exactly one, for example from 7 to 8, and the long.MaxValue check keeps the
    /// increment from overflowing. A failure must leave the revision unchanged.
    /// </summary>
    private static bool ValidSourceRevisionTransition(forever.Goap.Authority.ResourceHarvestRequest operation,
        forever.Goap.Authority.ResourceHarvestResult result) =>
        result.SourceRevisionBefore >= 0 && result.SourceRevisionAfter >= 0
        && (result.Succeeded
            ? result.SourceRevisionBefore != long.MaxValue
                && result.SourceRevisionBefore == operation.ExpectedSourceRevision
                && result.SourceRevisionAfter == result.SourceRevisionBefore + 1
            : result.SourceRevisionAfter == result.SourceRevisionBefore);
}
