/*
 * Advances an actor's active meal demand by at most one authoritative action per AdvanceAsync
 * call, with each transition recorded in the journal. Each call captures a fresh snapshot and
 * then, in order, resolves a journaled begin_meal request, completes or discards a fully executed
 * plan, starts a new meal demand when the actor reports fed and no plan exists, plans when needed,
 * and executes the next plan step. The PlanExecutor is cached between calls and rebuilt from the
 * journal's checkpoint whenever the plan changes. The journal must already be in an active cycle,
 * or the call throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Execution;
using forever.Goap.Planning;

namespace forever.Goap.Authority
{
    /// <summary>
    /// Outcome of one advance: Receipt is null when no action was sent, and Plan is set only when
    /// this call produced a new plan.
    /// </summary>
    public sealed class ResidentMealStep
    {
        public ResidentMealStep(string status, ActionReceipt receipt, bool completed, PlanResult plan = null)
        { Status = status; Receipt = receipt; Completed = completed; Plan = plan; }
        public string Status { get; }
        public ActionReceipt Receipt { get; }
        public bool Completed { get; }
        public PlanResult Plan { get; }
    }

    /// <summary>Repeatable resident-id supply demand using one authoritative action per step.</summary>
    public sealed class ResidentMealSession
    {
        private readonly SupplyDefinition definition;
        private readonly IResidentSupplyPort port;
        private readonly ResidentMealJournal journal;
        /// <summary>
        /// Serializes AdvanceAsync so the cached executor and the journal are never driven by two
        /// calls at once.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Null means the next call rebuilds the executor from the journal checkpoint.
        /// </summary>
        private PlanExecutor executor;

        public ResidentMealSession(SupplyDefinition definition, IResidentSupplyPort port, ResidentMealJournal journal)
        {
            this.definition = definition;
            this.port = port;
            this.journal = journal;
        }

        public async Task<ResidentMealStep> AdvanceAsync(CancellationToken ct)
        {
            // The wait happens before the try, so a call cancelled while waiting never releases a
            // permit it did not take.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (!journal.Active) throw new InvalidOperationException("No active resident meal demand.");
                var snapshot = await port.CaptureAsync(journal.ActorId, ct).ConfigureAwait(false);
                // A begin_meal request journaled by an earlier call is resolved before anything
                // else, so the same CommandId is retried instead of a new one.
                if (journal.PendingNeed != null)
                    return await ResolveNeedAsync(journal.PendingNeed, ct).ConfigureAwait(false);

                var checkpoint = journal.Plan;
                // All actions are acknowledged and the goal holds in the snapshot, so the cycle
                // closes without sending anything.
                if (checkpoint?.PendingRequest == null && checkpoint != null &&
                    checkpoint.Cursor == checkpoint.ActionIds.Count && definition.Domain.IsGoalSatisfied(snapshot.Facts))
                {
                    journal.CompleteCycle(ct);
                    return new ResidentMealStep("meal_confirmed", null, completed: true);
                }
                // A finished plan whose goal does not hold is discarded, so this call replans.
                if (checkpoint?.PendingRequest == null && checkpoint != null &&
                    checkpoint.Cursor == checkpoint.ActionIds.Count)
                {
                    journal.ClearPlan(ct);
                    executor = null;
                    checkpoint = null;
                }
                // With no plan and the actor reporting fed, the request is journaled before the
                // port is called, so a retry reuses its CommandId.
                if (checkpoint == null && snapshot.Actor.Fed)
                {
                    var request = new ActionRequest(Guid.NewGuid(), journal.ActorId, definition.Domain.Version,
                        "begin_meal", snapshot.Actor.Version);
                    journal.SetPendingNeed(request, ct);
                    return await ResolveNeedAsync(request, ct).ConfigureAwait(false);
                }

                PlanResult selected = null;
                if (checkpoint == null)
                {
                    selected = GoapPlanner.Search(definition.Domain, snapshot.Facts, ct: ct);
                    // A failed search returns a status of the form planning_<status>:<reason> and
                    // leaves the journal unchanged.
                    if (selected.Status != PlanStatus.Found)
                        return new ResidentMealStep("planning_" + selected.Status + ":" + selected.ReasonCode, null, false, selected);
                    var ids = new System.Collections.Generic.List<string>();
                    foreach (ActionDefinition action in selected.Actions) ids.Add(action.Id);
                    // The new plan is saved at cursor 0 before executing, so a restart resumes it
                    // instead of planning again.
                    checkpoint = new ExecutionCheckpoint(definition.Domain.Version, ids, 0);
                    await journal.SaveAsync(checkpoint, ct).ConfigureAwait(false);
                    executor = null;
                }
                if (executor == null)
                    executor = new PlanExecutor(definition.Domain, journal.ActorId, port, journal, checkpoint);
                var receipt = await executor.ExecuteNextAsync(snapshot.Actor.Version, ct).ConfigureAwait(false);
                if (receipt == null) throw new InvalidOperationException("Resident meal plan has no executable action.");
                // A rejected action discards the plan, so the next call replans from a fresh
                // snapshot.
                if (!receipt.Succeeded)
                {
                    journal.ClearPlan(ct);
                    executor = null;
                    return new ResidentMealStep("rejected:" + receipt.ReasonCode, receipt, false, selected);
                }
                bool completed = executor.Status == ExecutionStatus.Completed;
                if (completed)
                {
                    // Completion is confirmed against a new capture taken after the last action,
                    // not against the snapshot from the start of this call.
                    var confirmed = await port.CaptureAsync(journal.ActorId, ct).ConfigureAwait(false);
                    if (!definition.Domain.IsGoalSatisfied(confirmed.Facts))
                    {
                        // The plan is discarded so the next call replans from a fresh snapshot.
                        journal.ClearPlan(ct);
                        executor = null;
                        completed = false;
                    }
                    else
                        journal.CompleteCycle(ct);
                }
                return new ResidentMealStep(completed ? "meal_confirmed" : "acknowledged:" + receipt.Request.ActionId,
                    receipt, completed, selected);
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Asks the port for an existing receipt of this CommandId first and sends begin_meal only
        /// when none is found, so a retried request is not applied twice. The pending need is
        /// cleared whether the receipt succeeded or was rejected.
        /// </summary>
        private async Task<ResidentMealStep> ResolveNeedAsync(ActionRequest request, CancellationToken ct)
        {
            var receipt = await port.FindReceiptAsync(request.ActorId, request.CommandId, ct).ConfigureAwait(false) ??
                await port.BeginMealAsync(request, ct).ConfigureAwait(false);
            if (!receipt.Request.Matches(request)) throw new InvalidOperationException("Meal demand acknowledgement mismatch.");
            journal.SetPendingNeed(null, ct);
            executor = null;
            return new ResidentMealStep(receipt.Succeeded ? "meal_demand_started" : "rejected:" + receipt.ReasonCode,
                receipt, false);
        }
    }
}
