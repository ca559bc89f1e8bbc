/*
 * Tests a plan executor that walks a checkpointed list of action ids, sending each step through an
 * authoritative action port and saving a checkpoint before and after the step. Port is an
 * in-memory fake: it records executed action ids, keeps one receipt per command id so
 * FindReceiptAsync can answer for a command already sent, and rejects the single action named in
 * Reject. Store only appends every saved checkpoint, so tests can check the save order. Plan
 * builds a two-step plan from the planner's eat domain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Execution;
using forever.Goap.Planning;
using Xunit;

namespace Program.Tests.Goap
{
    public class PlanExecutorTests
    {
        sealed class Port : IAuthoritativeActionPort
        {
            public readonly Dictionary<Guid, ActionReceipt> Receipts = new Dictionary<Guid, ActionReceipt>();
            public readonly List<string> Executed = new List<string>();
            /// <summary>
            /// Empty by default, so no real action id matches it and every step succeeds.
            /// </summary>
            public string Reject = "";
            public Task<ActionReceipt> FindReceiptAsync(Guid actorId, Guid commandId, CancellationToken ct)
                => Task.FromResult(Receipts.TryGetValue(commandId, out var receipt) ? receipt : null);
            public Task<ActionReceipt> ExecuteAsync(ActionRequest request, CancellationToken ct)
            {
                Executed.Add(request.ActionId);
                // A success reports the expected actor version plus one, so ExpectedActorVersion 5
                // gives 6. The rejected action fails with precondition_failed.
                var receipt = new ActionReceipt(request, request.ActionId != Reject, request.ActionId == Reject ? "precondition_failed" : "", request.ExpectedActorVersion + 1, null);
                // Keying by command id lets a resumed executor find this receipt instead of
                // sending the command again.
                Receipts[request.CommandId] = receipt;
                return Task.FromResult(receipt);
            }
        }

        sealed class Store : IExecutionCheckpointStore
        {
            public readonly List<ExecutionCheckpoint> Saved = new List<ExecutionCheckpoint>();
            public Task SaveAsync(ExecutionCheckpoint checkpoint, CancellationToken ct) { Saved.Add(checkpoint); return Task.CompletedTask; }
        }

        /// <summary>
        /// One actor id shared by every test in the class.
        /// </summary>
        static readonly Guid Actor = Guid.NewGuid();

        static (GoapDomain, ExecutionCheckpoint) Plan()
        {
            var domain = GoapPlannerTests.EatDomain();
            var plan = GoapPlanner.Search(domain, GoapPlannerTests.State(domain, 2, 0));
            // The planner's action ids become a fresh checkpoint at cursor 0 under the domain's
            // version.
            return (domain, new ExecutionCheckpoint(domain.Version, plan.Actions.Select(a => a.Id).ToList(), 0));
        }

        [Fact]
        public async Task RunsAPlanToCompletionThroughThePort()
        {
            var (domain, checkpoint) = Plan();
            var port = new Port(); var store = new Store();
            var executor = new PlanExecutor(domain, Actor, port, store, checkpoint);
            while (await executor.ExecuteNextAsync(5, CancellationToken.None) is ActionReceipt receipt) Assert.True(receipt.Succeeded);
            Assert.Equal(ExecutionStatus.Completed, executor.Status);
            Assert.Equal(new[] { "withdraw", "eat" }, port.Executed);
            // Each step is saved as pending before it is sent and as done after its receipt.
            Assert.Equal(new[] { "0:withdraw", "1:", "1:eat", "2:" }, store.Saved.Select(c => c.Cursor + ":" + c.PendingRequest?.ActionId));
        }

        [Fact]
        public async Task ResumesACheckpointWithoutRepeatingACommittedStep()
        {
            var (domain, checkpoint) = Plan();
            var port = new Port();
            // The restart came after withdraw was committed but before its receipt was checkpointed.
            var pending = new ActionRequest(Guid.NewGuid(), Actor, domain.Version, "withdraw", 5);
            await port.ExecuteAsync(pending, CancellationToken.None);
            // Clearing the log means any later entry must come from the executor.
            port.Executed.Clear();
            // Cursor 0 with the pending request attached, as it would be saved just before
            // sending.
            var resumed = new ExecutionCheckpoint(domain.Version, checkpoint.ActionIds, 0, pending);
            var executor = new PlanExecutor(domain, Actor, port, new Store(), resumed);
            // The first call hands back the stored receipt for the pending command id rather than
            // issuing a new command.
            Assert.Equal(pending.CommandId, (await executor.ExecuteNextAsync(6, CancellationToken.None)).Request.CommandId);
            await executor.ExecuteNextAsync(6, CancellationToken.None);
            // Only eat reaches the port, so withdraw ran exactly once overall.
            Assert.Equal(new[] { "eat" }, port.Executed);
            Assert.Equal(ExecutionStatus.Completed, executor.Status);
        }

        [Fact]
        public async Task ARejectedStepStopsThePlanAtItsCursor()
        {
            var (domain, checkpoint) = Plan();
            var port = new Port { Reject = "withdraw" }; var store = new Store();
            var executor = new PlanExecutor(domain, Actor, port, store, checkpoint);
            // The rejected first step returns a failed receipt and sets the status to Failed.
            Assert.False((await executor.ExecuteNextAsync(5, CancellationToken.None)).Succeeded);
            Assert.Equal(ExecutionStatus.Failed, executor.Status);
            // Once failed, further calls return null and send nothing.
            Assert.Null(await executor.ExecuteNextAsync(5, CancellationToken.None));
            // The last checkpoint keeps cursor 0 with no pending request, so the failed step is
            // not counted as done.
            Assert.Equal((0, null), (store.Saved[^1].Cursor, store.Saved[^1].PendingRequest));
        }
    }
}
