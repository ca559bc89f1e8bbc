/*
 * Holds commands whose dependencies are not yet settled, each with a deadline taken from the
 * monotonic clock, and releases them once a lookup reports final receipts for their dependencies.
 * TryPark adds commands up to Capacity. Release sorts every parked command into ready, failed with
 * a DependencyFailed receipt, or still waiting. Evaluate judges a single command from the lookup
 * alone.
 */
using System;
using System.Collections.Generic;

namespace forever.LiveState
{
    public sealed class DependencyGate
    {
        private readonly Func<CommandId, Receipt> lookup;
        private readonly ITechnicalClock clock;
        private readonly List<Waiting> waiting = new List<Waiting>();

        public DependencyGate(Func<CommandId, Receipt> lookup, ITechnicalClock clock, int capacity, TimeSpan timeout)
        {
            this.lookup = lookup ?? throw new ArgumentNullException(nameof(lookup));
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            if (timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));
            Capacity = capacity;
            Timeout = timeout;
        }

        public int Capacity { get; }
        public TimeSpan Timeout { get; }
        public int Count => waiting.Count;

        /// <summary>
        /// Walks backwards so RemoveAt never shifts an unvisited entry, then reverses the result to
        /// return the removed commands in parked order.
        /// </summary>
        public List<CommandEnvelope> RemoveWhere(Func<CommandEnvelope, bool> predicate)
        {
            var removed = new List<CommandEnvelope>();
            for (int index = waiting.Count - 1; index >= 0; index--)
                if (predicate(waiting[index].Command))
                {
                    removed.Add(waiting[index].Command);
                    waiting.RemoveAt(index);
                }
            removed.Reverse();
            return removed;
        }

        /// <summary>
        /// A command with no dependencies is Ready. A missing or non-final receipt only marks the
        /// command Pending and the loop continues, while the first final receipt that is not
        /// Executed returns Failed at once. With dependencies that are executed, missing and
        /// rejected, the result is Failed with dependency_rejected.
        /// </summary>
        public DependencyState Evaluate(CommandEnvelope command, out string reasonKey)
        {
            reasonKey = string.Empty;
            var state = DependencyState.Ready;
            foreach (var dependency in command.Dependencies)
            {
                var receipt = lookup(dependency);
                if (receipt == null || !receipt.IsFinal) state = DependencyState.Pending;
                else if (receipt.Outcome != CommandOutcome.Executed)
                {
                    reasonKey = FailureReason(receipt.Outcome);
                    return DependencyState.Failed;
                }
            }
            return state;
        }

        private static string FailureReason(CommandOutcome outcome)
        {
            switch (outcome)
            {
                case CommandOutcome.Rejected: return "dependency_rejected";
                case CommandOutcome.Conflict: return "dependency_conflict";
                case CommandOutcome.StaleEpoch: return "dependency_stale_epoch";
                case CommandOutcome.DependencyFailed: return "dependency_failed";
                default: return "dependency_not_executed";
            }
        }

        public void CopyParked(List<CommandEnvelope> target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            foreach (var element in waiting) target.Add(element.Command);
        }

        public bool TryPark(CommandEnvelope command)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            if (waiting.Count >= Capacity) return false;
            // The deadline is fixed at park time: a command parked at monotonic 10s with a 30s
            // timeout fails from 40s on.
            waiting.Add(new Waiting(command, clock.Monotonic + Timeout));
            return true;
        }

        public void Release(List<CommandEnvelope> ready, List<Receipt> failed)
        {
            if (ready == null) throw new ArgumentNullException(nameof(ready));
            if (failed == null) throw new ArgumentNullException(nameof(failed));
            // One reading of the clock judges every entry. Kept entries are compacted forward in
            // place so their relative order survives, and the trailing slots are trimmed after the
            // loop.
            TimeSpan now = clock.Monotonic;
            int retained = 0;
            for (int index = 0; index < waiting.Count; index++)
            {
                var item = waiting[index];
                var state = Evaluate(item.Command, out var reason);
                // Only a Pending command times out; one whose dependencies are all executed is
                // released as ready even past its deadline.
                if (state == DependencyState.Pending && now >= item.Deadline)
                {
                    state = DependencyState.Failed;
                    reason = "dependency_timeout";
                }
                if (state == DependencyState.Ready) ready.Add(item.Command);
                else if (state == DependencyState.Failed)
                    failed.Add(Receipt.For(item.Command.CommandId, CommandOutcome.DependencyFailed, reason));
                else waiting[retained++] = item;
            }
            waiting.RemoveRange(retained, waiting.Count - retained);
        }

        private readonly struct Waiting
        {
            public Waiting(CommandEnvelope command, TimeSpan deadline) { Command = command; Deadline = deadline; }
            public CommandEnvelope Command { get; }
            public TimeSpan Deadline { get; }
        }
    }
}
