/*
 * Exercises the authority and dependency checks that sit in front of command execution, along with
 * the clocks they rely on. The first test builds a guard for one shard at epoch 2 and asks it to
 * judge command envelopes, reading each refusal back as "Outcome:ReasonKey" text. The second parks
 * commands in a dependency gate whose receipt lookup is a local dictionary, then drives a manual
 * clock to trigger timeouts. The last test pins how the manual and system clocks behave.
 */
using System;
using System.Collections.Generic;
using forever.LiveState;
using Xunit;

namespace Program.Tests.LiveState;

public class AuthorityTests
{
    [Fact]
    public void Authority_guard_admits_only_its_shard_at_the_current_epoch_while_unfenced()
    {
        var shard = new ShardId("eu-west-2");
        var guard = new AuthorityGuard(shard, new AuthorityEpoch(2));
        // Every command built here expects revision 5, so a check against current revision 5 fails
        // only on shard or epoch; a null target gives the default ShardId, meaning no target
        // shard.
        CommandEnvelope Command(long epoch, string target = "eu-west-2")
        {
            var c = CodecTests.Command();
            c.Epoch = new AuthorityEpoch(epoch); c.TargetShard = target == null ? default : new ShardId(target); c.ExpectedRevision = new Revision(5);
            return c;
        }
        // A null result from Check means the command is admitted; any refusal is flattened so one
        // string assertion covers both outcome and reason.
        string Refusal(CommandEnvelope c, long revision = 5) { var r = guard.Check(c, new Revision(revision)); return r == null ? null : r.Outcome + ":" + r.ReasonKey; }

        Assert.Null(Refusal(Command(2)));
        // A command that names no target shard passes, just like one aimed at this guard's own
        // shard.
        Assert.Null(Refusal(Command(2, null)));
        Assert.Equal("StaleEpoch:wrong_shard", Refusal(Command(2, "us-1")));
        // Epoch 0 is treated as absent and is Rejected outright, while 1 (older) and 3 (newer) are
        // reported as StaleEpoch.
        Assert.Equal("Rejected:epoch_missing", Refusal(Command(0)));
        Assert.Equal("StaleEpoch:epoch_stale", Refusal(Command(1)));
        Assert.Equal("StaleEpoch:epoch_ahead", Refusal(Command(3)));
        // The command expects revision 5 but the shard is at 4, so the guard returns a Conflict
        // that reports the shard's current revision, 4, not the expected 5.
        var conflict = guard.Check(Command(2), new Revision(4));
        Assert.Equal((CommandOutcome.Conflict, "revision_mismatch", shard, 2L, 4L),
            (conflict.Outcome, conflict.ReasonKey, conflict.Shard, conflict.Epoch.Value, conflict.Revision.Value));

        // Once fenced, the guard refuses even a command at its current epoch, and advancing to the
        // same epoch 2 neither succeeds nor lifts the fence.
        guard.Fence();
        Assert.Equal("StaleEpoch:authority_fenced", Refusal(Command(2)));
        Assert.False(guard.Advance(new AuthorityEpoch(2)));
        Assert.False(guard.IsWritable);
        // Only a strictly newer epoch lifts the fence; after that, 3 is admitted and 2 is stale.
        Assert.True(guard.Advance(new AuthorityEpoch(3)));
        Assert.Null(Refusal(Command(3)));
        Assert.Equal("StaleEpoch:epoch_stale", Refusal(Command(2)));
    }

    [Fact]
    public void Dependency_gate_releases_ready_commands_and_fails_refused_or_timed_out_ones()
    {
        var receipts = new Dictionary<CommandId, Receipt>();
        // Returns null for an id with no stored receipt, which the gate treats as a dependency
        // that has not finished yet.
        Receipt Lookup(CommandId id) => receipts.TryGetValue(id, out var r) ? r : null;
        CommandId Done(CommandOutcome outcome) { var id = CommandId.New(); receipts[id] = Receipt.For(id, outcome); return id; }
        CommandEnvelope Waiting(params CommandId[] dependencies) { var c = CodecTests.Command(); c.Dependencies.AddRange(dependencies); return c; }
        var clock = new ManualTechnicalClock(new DateTime(2030, 1, 1));
        // The gate gets a deadline of 10 seconds; Done registers a finished command with the given
        // outcome so it can be used as a dependency.
        var gate = new DependencyGate(Lookup, clock, 2, TimeSpan.FromSeconds(10));

        CommandId missing = CommandId.New(), executed = Done(CommandOutcome.Executed);
        Assert.Equal(DependencyState.Ready, gate.Evaluate(Waiting(executed), out _));
        // A single refused dependency fails the command at once, even though another dependency is
        // still missing.
        Assert.Equal(DependencyState.Failed, gate.Evaluate(Waiting(missing, Done(CommandOutcome.Conflict)), out string reason));
        Assert.Equal("dependency_conflict", reason);

        var pending = Waiting(missing, executed);
        var refused = Waiting(executed, Done(CommandOutcome.Rejected));
        // Both commands are parked, but a third, dependency-free command is then refused.
        Assert.True(gate.TryPark(pending) && gate.TryPark(refused));
        Assert.False(gate.TryPark(Waiting()));
        var ready = new List<CommandEnvelope>(); var failed = new List<Receipt>();
        // Release leaves pending parked because it still waits on missing, and fails refused with
        // DependencyFailed, since one of its dependencies was Rejected.
        gate.Release(ready, failed);
        Assert.Empty(ready);
        Assert.Equal((refused.CommandId, CommandOutcome.DependencyFailed, "dependency_rejected"), (failed[0].CommandId, failed[0].Outcome, failed[0].ReasonKey));
        Assert.Equal(1, gate.Count);

        // A wall-clock jump does not move the deadline; only the monotonic clock does.
        clock.SetWallClock(clock.UtcNow.AddDays(1));
        // After 9 monotonic seconds the deadline has not passed, even though the wall clock has
        // jumped a whole day.
        clock.Advance(TimeSpan.FromSeconds(9));
        failed.Clear(); gate.Release(ready, failed);
        Assert.Equal((0, 1), (failed.Count, gate.Count));
        // At exactly 10 seconds the deadline is reached, so pending fails with dependency_timeout
        // and the gate is empty; failed was not cleared, so it holds only this receipt.
        clock.Advance(TimeSpan.FromSeconds(1));
        gate.Release(ready, failed);
        Assert.Equal((pending.CommandId, "dependency_timeout", 0), (failed[0].CommandId, failed[0].ReasonKey, gate.Count));

        // Dependencies that finish after the deadline still release the command as ready.
        var late = Waiting(missing);
        gate.TryPark(late);
        // The deadline passed 10 seconds ago, yet readiness is checked first, so a dependency that
        // completes now releases the command rather than timing it out.
        clock.Advance(TimeSpan.FromSeconds(20));
        receipts[missing] = Receipt.For(missing, CommandOutcome.Executed);
        gate.Release(ready, failed);
        Assert.Equal(new[] { late }, ready);
    }

    [Fact]
    public void Manual_clock_moves_both_clocks_together_and_never_backwards()
    {
        // The clock is started from a local-kind time, yet it reports UtcNow with kind Utc.
        var clock = new ManualTechnicalClock(new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Local));
        Assert.Equal(DateTimeKind.Utc, clock.UtcNow.Kind);
        clock.Advance(TimeSpan.FromMinutes(2));
        // DateTime equality ignores Kind, so this pins the ticks: the given wall time is kept and
        // moved forward by exactly two minutes.
        Assert.Equal((TimeSpan.FromMinutes(2), new DateTime(2030, 1, 1, 0, 2, 0)), (clock.Monotonic, clock.UtcNow));
        // Moving the wall clock backwards leaves the monotonic reading at two minutes, and a
        // negative Advance is refused.
        clock.SetWallClock(new DateTime(2020, 1, 1));
        Assert.Equal(TimeSpan.FromMinutes(2), clock.Monotonic);
        Assert.Throws<ArgumentOutOfRangeException>(() => clock.Advance(TimeSpan.FromTicks(-1)));

        var system = SystemTechnicalClock.Instance;
        TimeSpan before = system.Monotonic;
        Assert.True(system.Monotonic >= before);
        Assert.Equal(DateTimeKind.Utc, system.UtcNow.Kind);
    }
}
