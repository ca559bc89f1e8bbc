/*
 * Decides whether a command may write under this guard's shard and authority epoch. It returns a
 * stamped final receipt when the command may not write, and null when it may. Fence closes writes
 * until Advance grants a strictly newer epoch.
 */
using System;

namespace forever.LiveState
{
    public sealed class AuthorityGuard
    {
        public AuthorityGuard(ShardId shard, AuthorityEpoch epoch)
        {
            if (shard.IsEmpty) throw new ArgumentException("shard_missing", nameof(shard));
            if (!epoch.IsValid) throw new ArgumentException("epoch_invalid", nameof(epoch));
            Shard = shard;
            Epoch = epoch;
        }

        public ShardId Shard { get; }
        public AuthorityEpoch Epoch { get; private set; }
        public bool IsWritable { get; private set; } = true;

        /// <summary>
        /// Only a strictly greater epoch is accepted; an equal or older grant returns false and
        /// leaves both the epoch and any fence in place.
        /// </summary>
        public bool Advance(AuthorityEpoch granted)
        {
            if (granted <= Epoch) return false;
            Epoch = granted;
            IsWritable = true;
            return true;
        }

        public void Fence() => IsWritable = false;

        /// <summary>
        /// Checks run in a fixed order, so a fenced guard reports authority_fenced even for a wrong
        /// shard, and a command with an empty target shard skips the shard test. With guard epoch
        /// 5, a command at 4 is epoch_stale, one at 6 is epoch_ahead, and only 5 reaches the
        /// revision test.
        /// </summary>
        public Receipt Check(CommandEnvelope command, Revision currentTargetRevision)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            if (!IsWritable) return Final(command, CommandOutcome.StaleEpoch, "authority_fenced", currentTargetRevision);
            if (!command.TargetShard.IsEmpty && command.TargetShard != Shard)
                return Final(command, CommandOutcome.StaleEpoch, "wrong_shard", currentTargetRevision);
            if (!command.Epoch.IsValid) return Final(command, CommandOutcome.Rejected, "epoch_missing", currentTargetRevision);
            if (command.Epoch < Epoch) return Final(command, CommandOutcome.StaleEpoch, "epoch_stale", currentTargetRevision);
            if (command.Epoch > Epoch) return Final(command, CommandOutcome.StaleEpoch, "epoch_ahead", currentTargetRevision);
            if (command.ExpectedRevision.HasValue && command.ExpectedRevision.Value != currentTargetRevision)
                return Final(command, CommandOutcome.Conflict, "revision_mismatch", currentTargetRevision);
            return null;
        }

        private Receipt Final(CommandEnvelope command, CommandOutcome outcome, string reason, Revision revision)
        {
            Receipt receipt = Receipt.For(command.CommandId, outcome, reason);
            receipt.Shard = Shard;
            receipt.Epoch = Epoch;
            receipt.Revision = revision;
            return receipt;
        }
    }
}
