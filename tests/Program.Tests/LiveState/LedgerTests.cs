/*
 * Covers the command ledger, which records every admitted command by id and keeps one receipt for
 * each. Admit sorts a command into new, duplicate replay, id conflict or a session-sequence
 * refusal. Complete stores a final receipt, and the durability of that receipt can later be raised
 * by event cuts, checkpoint cuts or receipt bindings. Prune removes old receipts and moves an
 * expiry watermark forward. Export, Import and MergeMigration move ledger state between instances,
 * and UndoMerge rolls a merge back. The helpers here build envelopes through CodecTests.Command
 * and executed receipts with a single event.
 */
using System;
using System.Collections.Generic;
using forever.LiveState;
using Xunit;

namespace Program.Tests.LiveState;

public class LedgerTests
{
    static CommandEnvelope Command(EntityId actor = default, long sequence = 0, long issued = 1000)
    {
        var command = CodecTests.Command(actor, sequence);
        command.IssuedUtcTicks = issued;
        return command;
    }

    /// <summary>
    /// Copies every field except Payload into a new envelope with the same id, so a caller can make
    /// either an exact replay or a same-id command with another body. Dependencies are not copied;
    /// the commands used here have none.
    /// </summary>
    static CommandEnvelope WithPayload(CommandEnvelope c, byte[] payload) => new CommandEnvelope
    {
        CommandId = c.CommandId, CorrelationId = c.CorrelationId, Actor = c.Actor, Target = c.Target, Region = c.Region,
        SourceShard = c.SourceShard, TargetShard = c.TargetShard, Epoch = c.Epoch, ExpectedRevision = c.ExpectedRevision,
        TypeKey = c.TypeKey, Payload = payload, SessionSequence = c.SessionSequence, IssuedUtcTicks = c.IssuedUtcTicks,
    };

    /// <summary>
    /// Builds an Executed receipt whose first and last event are both lastEvent, on shard eu-1 by
    /// default.
    /// </summary>
    static Receipt Executed(CommandEnvelope command, long lastEvent, string shard = "eu-1", Durability durability = Durability.None)
    {
        var receipt = Receipt.For(command.CommandId, CommandOutcome.Executed);
        receipt.Shard = new ShardId(shard); receipt.FirstEvent = new EventSequence(lastEvent); receipt.LastEvent = new EventSequence(lastEvent);
        receipt.Durability = durability;
        return receipt;
    }

    /// <summary>
    /// The TryGet result is ignored, so this is only used for commands already in the ledger.
    /// </summary>
    static Durability DurabilityOf(CommandLedger ledger, CommandEnvelope command) { ledger.TryGet(command.CommandId, out var r); return r.Durability; }

    [Fact]
    public void Ledger_answers_a_replay_and_refuses_a_duplicate_id_with_another_body()
    {
        var ledger = new CommandLedger();
        var command = Command();
        Assert.Equal(AdmissionKind.New, ledger.Admit(command).Kind);

        // The payload equals the factory default, so this is an exact replay and gets the stored
        // Accepted receipt back.
        var replay = ledger.Admit(WithPayload(command, new byte[] { 1, 2, 3 }));
        Assert.Equal(AdmissionKind.Duplicate, replay.Kind);
        Assert.Equal(CommandOutcome.Accepted, replay.Receipt.Outcome);
        // The ledger hands back a copy: changing it here leaves the stored outcome at Accepted, as
        // the last assertion shows.
        replay.Receipt.Outcome = CommandOutcome.Rejected;

        // Same id with a different payload is an IdConflict; no receipt is returned and nothing
        // new is stored.
        var conflict = ledger.Admit(WithPayload(command, new byte[] { 9 }));
        Assert.Equal(AdmissionKind.IdConflict, conflict.Kind);
        Assert.Null(conflict.Receipt);
        Assert.Equal(1, ledger.Count);
        Assert.True(ledger.TryGet(command.CommandId, out var stored));
        Assert.Equal(CommandOutcome.Accepted, stored.Outcome);
    }

    [Fact]
    public void Session_sequence_admits_only_the_next_number_and_refusals_leave_no_trace()
    {
        var ledger = new CommandLedger();
        var actor = EntityId.New();
        for (int i = 1; i <= 7; i++) ledger.Admit(Command(actor, i));
        Assert.Equal(8, ledger.ExpectedSequence(actor));

        // Both a repeat of 7 and a skip to 9 report the expected 8, and neither adds an entry, so
        // the count stays 7.
        var stale = ledger.Admit(Command(actor, 7));
        var gap = ledger.Admit(Command(actor, 9));
        Assert.Equal((AdmissionKind.SequenceStale, 8L), (stale.Kind, stale.ExpectedSequence));
        Assert.Equal((AdmissionKind.SequenceGap, 8L), (gap.Kind, gap.ExpectedSequence));
        Assert.Equal(7, ledger.Count);

        // A command with sequence 0 is admitted without moving the actor's expected sequence,
        // which stays at 8.
        ledger.Admit(Command(actor));
        var next = Command(actor, 8);
        Assert.Equal((AdmissionKind.New, 9L), (ledger.Admit(next).Kind, ledger.ExpectedSequence(actor)));
        // Replaying 8 is a Duplicate rather than SequenceStale, so the id lookup wins over the
        // sequence check. An actor never seen expects 1, and a sequenced command with no actor is
        // refused.
        Assert.Equal(AdmissionKind.Duplicate, ledger.Admit(next).Kind);
        Assert.Equal(1, ledger.ExpectedSequence(EntityId.New()));
        Assert.Throws<ArgumentException>(() => ledger.Admit(Command(default, 1)));
    }

    [Fact]
    public void Final_receipts_keep_their_outcome_and_bindings_track_the_stored_receipt()
    {
        var ledger = new CommandLedger();
        var command = Command();
        // Complete needs the command to be admitted first, and no receipt can be bound until the
        // command is complete.
        Assert.Throws<InvalidOperationException>(() => ledger.Complete(Executed(command, 3)));
        ledger.Admit(command);
        var executed = Executed(command, 3);
        Assert.Null(ledger.BindExecutedReceipt(command, executed));
        ledger.Complete(executed);

        var binding = ledger.BindExecutedReceipt(command, executed);
        Assert.NotNull(binding);
        // A binding is refused for the wrong outcome, or for a same-id command with a different
        // body.
        Assert.Null(ledger.BindRejectedReceipt(command, executed));
        Assert.Null(ledger.BindExecutedReceipt(WithPayload(command, new byte[] { 7 }), executed));
        Assert.True(ledger.MarkLocalJournal(binding));
        Assert.Equal(Durability.LocalJournal, DurabilityOf(ledger, command));

        // Durability only rises: a later Mirror does not lower the stored Checkpoint, while
        // changing the outcome to Rejected is refused.
        ledger.Complete(Executed(command, 3, durability: Durability.Checkpoint));
        ledger.Complete(Executed(command, 3, durability: Durability.Mirror));
        Assert.Equal(Durability.Checkpoint, DurabilityOf(ledger, command));
        Assert.Throws<InvalidOperationException>(() => ledger.Complete(Receipt.For(command.CommandId, CommandOutcome.Rejected, "no")));
        Assert.True(ledger.IsCurrent(binding, command));
        Assert.False(ledger.IsCurrent(binding, WithPayload(command, new byte[] { 7 })));
        // A binding is checked against this ledger's stored receipt, so a fresh ledger does not
        // recognise it.
        Assert.False(new CommandLedger().IsCurrent(binding));
    }

    [Fact]
    public void Checkpoint_durability_covers_local_events_up_to_the_cut_and_only_captured_foreign_receipts()
    {
        var ledger = new CommandLedger();
        CommandEnvelope local = Command(), late = Command(), foreign = Command(), foreignLate = Command(), accepted = Command();
        foreach (var c in new[] { local, late, foreign, foreignLate, accepted }) ledger.Admit(c);
        // local (event 5) and late (event 12) are on eu-1, while foreign (event 50) is on us-1.
        ledger.Complete(Executed(local, 5)); ledger.Complete(Executed(late, 12)); ledger.Complete(Executed(foreign, 50, "us-1"));

        // Only local is at or below event 10 on this shard, so one receipt is raised to Mirror.
        Assert.Equal(1, ledger.MarkDurable(new EventSequence(10), Durability.Mirror));
        Assert.Equal(Durability.Mirror, DurabilityOf(ledger, local));

        // The cut records the one foreign receipt present at capture time; foreignLate finishes
        // after it, so it is not covered.
        var cut = ledger.CaptureCheckpointCut(new EventSequence(10), new ShardId("eu-1"));
        Assert.Equal(1, cut.ForeignReceipts);
        ledger.Complete(Executed(foreignLate, 1, "us-1"));
        // The checkpoint raises local (5 is at or below 10) and the captured foreign receipt, so
        // the count is 2; late, at 12, is past the cut.
        Assert.Equal(2, ledger.MarkCheckpointDurable(cut));
        Assert.Equal((Durability.Checkpoint, Durability.None, Durability.Checkpoint, Durability.None),
            (DurabilityOf(ledger, local), DurabilityOf(ledger, late), DurabilityOf(ledger, foreign), DurabilityOf(ledger, foreignLate)));
        // local is already at Checkpoint and stays there, rather than dropping to Mirror.
        Assert.Equal(2, ledger.MarkDurable(new EventSequence(100), Durability.Mirror));
        Assert.Equal(Durability.Checkpoint, DurabilityOf(ledger, local));
        // A cut is only accepted by the ledger it was captured from.
        Assert.Throws<ArgumentException>(() => new CommandLedger().MarkCheckpointDurable(cut));
    }

    [Fact]
    public void Prune_drops_oldest_eligible_receipts_and_raises_the_expiry_watermark()
    {
        // open is admitted but never completed, so it has no final receipt and is never pruned
        // here.
        var ledger = new CommandLedger(retainedCheckpointedReceipts: 1);
        CommandEnvelope first = Command(issued: 100), second = Command(issued: 300), open = Command(issued: 200);
        foreach (var c in new[] { first, second, open }) ledger.Admit(c);
        ledger.Complete(Executed(first, 1, durability: Durability.Checkpoint));
        ledger.Complete(Executed(second, 2, durability: Durability.Checkpoint));

        // The predicate matches first, and the call removes second instead; the watermark rises to
        // second's issue time, 300.
        Assert.Equal(1, ledger.Prune(id => id == first.CommandId));
        Assert.False(ledger.TryGet(second.CommandId, out _));
        Assert.Equal(300, ledger.ExpiredUpToUtcTicks);
        // The next call with no predicate removes first, but the watermark stays 300 because first
        // was issued earlier, at 100.
        Assert.Equal(1, ledger.Prune());
        Assert.Equal((1, 300L, 2L), (ledger.Count, ledger.ExpiredUpToUtcTicks, ledger.Removals));

        Assert.True(ledger.IsExpired(first));
        // open was issued before the watermark, but it is still held, so it does not count as
        // expired. The watermark is inclusive: 300 is expired and 301 is not.
        Assert.False(ledger.IsExpired(open));
        Assert.True(ledger.IsExpired(Command(issued: 300)));
        Assert.False(ledger.IsExpired(Command(issued: 301)));
    }

    [Fact]
    public void Migration_merges_without_collisions_and_undo_restores_the_ledger()
    {
        EntityId x = EntityId.New(), z = EntityId.New();
        var source = new CommandLedger();
        CommandEnvelope moved = Command(x, 1), other = Command(z, 1);
        source.Admit(moved); source.Admit(other);
        source.Complete(Executed(moved, 1)); source.Complete(Executed(other, 2));

        // The scope keeps only actor x, so other's receipt is left out and counted in omitted.
        var scoped = source.ExportScoped(e => e == x, null, out int omitted);
        Assert.Equal((1, 1), (omitted, scoped.Receipts.Count));
        var snapshot = source.Export();
        snapshot.ExpiredUpToUtcTicks = 700;
        var imported = CommandLedger.Import(snapshot);
        Assert.Equal(AdmissionKind.Duplicate, imported.Match(moved, out _));
        // Import rebuilds session state from the receipts, so z, having used sequence 1, now
        // expects 2.
        Assert.Equal(2, imported.ExpectedSequence(z));

        var clash = new CommandLedger();
        clash.Admit(WithPayload(moved, new byte[] { 4 }));
        // A same-id, different-body command in the target makes the merge throw, and the target is
        // left as it was, with its watermark at the fresh ledger's -1.
        Assert.Throws<InvalidOperationException>(() => clash.MergeMigration(snapshot, new[] { z }));
        Assert.Equal((1, -1L, 1L), (clash.Count, clash.ExpiredUpToUtcTicks, clash.ExpectedSequence(z)));

        var target = new CommandLedger();
        // Both receipts are added, but only x, the actor listed, gets its session sequence carried
        // over; z still expects 1 while the watermark takes the snapshot's 700.
        var merge = target.MergeMigration(snapshot, new[] { x });
        Assert.Equal(2, merge.AddedReceipts);
        Assert.Equal((2L, 1L, 700L), (target.ExpectedSequence(x), target.ExpectedSequence(z), target.ExpiredUpToUtcTicks));
        target.UndoMerge(merge);
        // UndoMerge restores the empty ledger, and a second undo of the same merge is refused.
        Assert.Equal((0, 1L, -1L), (target.Count, target.ExpectedSequence(x), target.ExpiredUpToUtcTicks));
        Assert.Throws<InvalidOperationException>(() => target.UndoMerge(merge));

        // A snapshot that holds the same receipt twice cannot be imported.
        snapshot.Receipts.Add(snapshot.Receipts[0]);
        Assert.Throws<InvalidOperationException>(() => CommandLedger.Import(snapshot));
    }
}
