/*
 * Drives one resident through gathering a single resource as a resumable coroutine. Each block is
 * keyed on `act.CurrentAction`, so after a reload the routine re-enters at the stage it saved.
 * Each stage records the next stage name through `SetCurrentTaskState` and yields a
 * `CheckpointStep` before the next `if` is tested. The stages run in this order: searching,
 * approach_source, gather_work, then either harvest_pending and harvest_receipt or local_harvest,
 * ending at gather_applied. Progress lives in `act.Gather` (source, recipe, output, attempt
 * counter, operation, receipt), and world nodes are claimed through the shared `reservedNodes`
 * set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using Newtonsoft.Json;

namespace forever.Goap.Agents;

public sealed partial class AgentWorld
{
    // A completed settlement building with a matching recipe serves as the
    // source; otherwise a resource node is searched for with a growing radius.
    IEnumerator<Step> GatherRoutine(Resident r, TaskRun task, string target,
        List<(RecipeDef Recipe, string WorksiteId)> sources)
    {
        var act = r.Record.SimulationState;
        var gather = act.Gather;
        if (act.CurrentAction == "searching")
        {
            // A building qualifies if it is completed and some source's worksite id equals its own
            // or is one of its child worksites, compared case-insensitively. A default tuple has a
            // null `Recipe`, which is why `.Recipe != null` means "matched". With no settlement,
            // `source` stays null and the world search runs instead.
            var source = r.Settlement == null ? null : Nearest(r,
                r.Settlement.Buildings.Where(b => b.Record.Completed && sources.FirstOrDefault(s =>
                    string.Equals(s.WorksiteId, b.Record.WorksiteId, StringComparison.OrdinalIgnoreCase) ||
                    b.Def.ChildWorksites.Contains(s.WorksiteId, StringComparer.OrdinalIgnoreCase)).Recipe != null));
            if (source != null)
            {
                // This repeats the filter predicate to recover which entry matched, taking the
                // first in `sources` order. `First` cannot throw here because `source` already
                // passed the same test.
                var source_recipe = sources.First(s =>
                    string.Equals(s.WorksiteId, source.Record.WorksiteId, StringComparison.OrdinalIgnoreCase) ||
                    source.Def.ChildWorksites.Contains(s.WorksiteId, StringComparer.OrdinalIgnoreCase));
                var recipe = source_recipe.Recipe;
                var worksite_id = source_recipe.WorksiteId;
                catalog.Worksites.TryGetValue(worksite_id, out var worksite);
                task.SiteId = source.Record.Id;
                // No `HarvestRequest` is set on this node, so gather_work later takes the
                // local_harvest branch for building sources.
                gather.Source = new ResourceNode
                {
                    Id = source.Record.Id.ToString("N"),
                    WorksiteKind = worksite_id,
                    Position = source.Record.Position
                };
                gather.RecipeId = recipe.Id;
                gather.OutputKey = HarvestOutput(recipe, worksite ?? source.Def, target);
                // The local yield is three cycles' output, at least 1 per cycle, capped at one
                // stack. For example, `OutputAmount` 4 with stack size 10 gives min(10, 12) = 10,
                // and `OutputAmount` 0 gives 3.
                gather.LocalQuantity = Math.Min(catalog.StackSize(gather.OutputKey),
                    Math.Max(1, recipe.OutputAmount) * 3);
                // The work time is three cycles of at least 2 s each: 1.5 s per cycle gives 6 s,
                // and 5 s per cycle gives 15 s.
                gather.WorkSeconds = Math.Max(2.0, recipe.SecondsPerCycle) * 3.0;
            }
            else
            {
                // Only worksites with no catalog entry, or whose def is not a settlement building,
                // can be searched for as world nodes.
                var kinds = sources.Where(s => !catalog.Worksites.TryGetValue(s.WorksiteId, out var def) ||
                        !def.IsSettlementBuilding)
                    .Select(s => s.WorksiteId).Distinct().ToList();
                if (kinds.Count == 0) { Fail(r, "no_source_building"); yield break; }
                // The loop makes `GatherSearchExpansion.Length + 1` attempts at most. Because the
                // counter is stored in `gather`, a resumed routine continues from the saved
                // attempt rather than restarting.
                for (; gather.SearchAttempt <= options.GatherSearchExpansion.Length && gather.Source == null;
                    gather.SearchAttempt++)
                {
                    var attempt = gather.SearchAttempt;
                    // Attempt 0 uses the base radius, and attempt k uses multiplier k-1. With
                    // `GatherRadius` 20 and expansion [2, 4], the radii are 20, 40 and 80.
                    var radius = options.GatherRadius * (attempt == 0 ? 1.0 : options.GatherSearchExpansion[attempt - 1]);
                    var find = Await();
                    adapter.FindResource(kinds, r.Record.Position, radius, reservedNodes.ToList(), Marshal<ResourceNode>(node =>
                    {
                        // Results are dropped if the resident is gone, the task or current step
                        // has changed, or the step has already completed.
                        if (!(Present(r) && r.Task == task && task.Current == find) || find.Done) return;
                        // A failed `Add` means the node is already reserved, so it is treated as
                        // not found and the next radius is tried.
                        if (node != null && !reservedNodes.Add(node.Id)) node = null;
                        if (node != null) task.ReservedNode = node.Id;
                        gather.Source = node?.Copy();
                        find.Done = true;
                        SchedulerReadinessChanged(r);
                    }));
                    yield return find;
                    // Marking the step done after resuming makes any late callback for this
                    // attempt return early.
                    find.Done = true;
                }
                if (gather.Source == null) { Fail(r, "no_resource"); yield break; }
                var found = gather.Source;
                var recipe = sources.FirstOrDefault(s => string.Equals(s.WorksiteId, found.WorksiteKind,
                    StringComparison.OrdinalIgnoreCase)).Recipe;
                if (recipe == null || found.HarvestRequest == null) { Fail(r, "invalid_resource_contract"); yield break; }
                catalog.Worksites.TryGetValue(found.WorksiteKind, out var sourceWorksite);
                gather.OutputKey = HarvestOutput(recipe, sourceWorksite, target);
                if (!string.Equals(gather.OutputKey, found.HarvestRequest.ItemName, StringComparison.OrdinalIgnoreCase))
                { Fail(r, "source_output_mismatch"); yield break; }
                gather.RecipeId = recipe.Id;
                // Recipes whose outputs are all food take a flat 3 s; anything else takes at least
                // 5 s.
                gather.WorkSeconds = recipe.Outputs.Count > 0 && recipe.Outputs.All(catalog.IsFood)
                    ? 3.0
                    : Math.Max(5.0, recipe.SecondsPerCycle);
            }
            SetCurrentTaskState(r, task, "approach_source", act.Goal);
            yield return new CheckpointStep();
        }
        if (act.CurrentAction == "approach_source")
        {
            yield return MoveTo(gather.Source.Position, 2.5, true);
            SetCurrentTaskState(r, task, "gather_work", act.Goal);
            yield return new CheckpointStep();
        }
        if (act.CurrentAction == "gather_work")
        {
            yield return new WorkStep { Seconds = gather.WorkSeconds, Activity = "harvesting" };
            // Only nodes found by the world search carry a request here; building sources skip the
            // authority harvest.
            if (gather.Source.HarvestRequest != null)
            {
                var request = gather.Source.HarvestRequest.Copy();
                // Version 3 is kept, and any other version is sent as 2.
                request.ContractVersion = request.ContractVersion == 3 ? 3 : 2;
                request.ActorId = r.Record.Id;
                request.GoapCommandId = task.CommandId;
                request.CommandId = StableOperationId.ResourceHarvest(request.WorldSeed, r.Record.Id,
                    task.CommandId, gather.Source.Id, request.OperationSequence);
                request.RecipeId = gather.RecipeId;
                request.ValidateContract();
                // The requested quantity must be from 1 up to one stack of the item.
                if (request.Quantity <= 0 || request.Quantity > catalog.StackSize(request.ItemName))
                { Fail(r, "insufficient_carry_capacity"); yield break; }
                gather.Operation = request;
            }
            SetCurrentTaskState(r, task, gather.Operation != null ? "harvest_pending" : "local_harvest",
                act.Goal);
            yield return new CheckpointStep();
        }
        if (act.CurrentAction == "harvest_pending")
        {
            var operation = gather.Operation;
            // The same operation is resent until a definite receipt arrives. An unknown outcome
            // waits about 1000 ms of real time before retrying.
            while (gather.Receipt == null || gather.Receipt.Unknown)
            {
                var wait = new AwaitStep { DeadlineMs = long.MaxValue };
                ((IResourceInteractionAdapter)adapter).Harvest(operation.Copy(), Marshal<ResourceHarvestResult>(receipt =>
                {
                    if (!(Present(r) && r.Task == task && task.Current == wait) || wait.Done) return;
                    gather.Receipt = receipt.Copy();
                    wait.Done = true;
                    SchedulerReadinessChanged(r);
                }));
                yield return wait;
                if (gather.Receipt.Unknown)
                {
                    Diagnostics?.Invoke($"[GOAP] harvest outcome unknown; retaining operation for reconciliation: actor={r.Record.Id:D} operation={operation.CommandId:D}");
                    var retryAt = realClock.ElapsedMilliseconds + 1000;
                    yield return new UntilStep
                    {
                        Activity = "reconciling_harvest",
                        Condition = () => realClock.ElapsedMilliseconds >= retryAt
                    };
                }
            }
            var receipt = gather.Receipt;
            // A receipt that does not match the operation faults the resident and parks it on a
            // condition that never becomes true.
            if (!ValidHarvestReceipt(operation, receipt))
            {
                FaultUnrecoverableAction(r, "harvest_receipt_mismatch");
                yield return new UntilStep { Condition = () => false, Activity = "persistence_fault" };
            }
            SetCurrentTaskState(r, task, "harvest_receipt", act.Goal);
            yield return new CheckpointStep();
        }
        if (act.CurrentAction == "harvest_receipt")
        {
            var receipt = gather.Receipt;
            // `Applied` is set before failing so the failed receipt is not processed again.
            if (!receipt.Succeeded)
            {
                gather.Applied = true;
                Fail(r, receipt.ReasonCode);
                yield break;
            }
            // The receipt overwrites all carry fields, so a non-empty carry is treated as an
            // unrecoverable conflict.
            if (r.Record.CarryAmount != 0) { FaultUnrecoverableAction(r, "harvest_carry_conflict"); yield return new UntilStep { Condition = () => false, Activity = "persistence_fault" }; }
            r.Record.CarryKey = receipt.ItemName;
            r.Record.CarryAmount = receipt.Quantity;
            r.Record.CarryQuality = receipt.Quality;
            act.LastResourceOperationId = receipt.CommandId;
            gather.Applied = true;
            SetCurrentTaskState(r, task, "gather_applied", act.Goal);
            yield return new CheckpointStep();
        }
        if (act.CurrentAction == "local_harvest")
        {
            // The building yield computed during searching is added directly, with no authority
            // round trip.
            Carry(r, gather.OutputKey, gather.LocalQuantity);
            gather.Applied = true;
            SetCurrentTaskState(r, task, "gather_applied", act.Goal);
            yield return new CheckpointStep();
        }
    }
}
