using System;
using System.Collections.Generic;

namespace forever.LiveState
{
    /// <summary>
    /// Detached duplicate-suppression and sequence state needed across migration.
    /// It contains immutable receipts and explicitly owned per-actor sequence numbers, not mutable bodies or host objects.
    /// </summary>
    public sealed class CommandLedgerSnapshot
    {
        public List<Receipt> Receipts { get; } = new List<Receipt>();
        public Dictionary<EntityId, long> SessionSequences { get; } = new Dictionary<EntityId, long>();
        public Dictionary<CommandId, byte[]> Fingerprints { get; } = new Dictionary<CommandId, byte[]>();
        public Dictionary<CommandId, long> IssuedUtcTicks { get; } = new Dictionary<CommandId, long>();
        /// <summary>Expiry watermark created by pruning before or with this exact export. -1 means no pruned receipt is represented.</summary>
        public long ExpiredUpToUtcTicks { get; set; } = -1L;
    }

    /// <summary>
    /// Transaction witness for merging a prepared ledger snapshot.
    /// Undo rolls back only this merge, including sequence allocation side effects.
    /// </summary>
    public sealed class LedgerMerge
    {
        internal bool Undone;
        internal readonly List<LinkedListNode<CommandId>> Added = new List<LinkedListNode<CommandId>>();
        /// <summary>
        /// A null value means the actor had no sequence before the merge, so undo removes the entry
        /// instead of writing a number.
        /// </summary>
        internal readonly Dictionary<EntityId, long?> PriorSequences = new Dictionary<EntityId, long?>();
        internal LedgerMerge(long priorHorizon) { PriorHorizon = priorHorizon; }
        internal long PriorHorizon { get; }
        public int AddedReceipts => Added.Count;
        /// <summary>Incoming receipts already covered by this ledger's expiry watermark and safely reconstructible on every shard.</summary>
        public int SkippedCoveredReceipts { get; internal set; }
    }

    /// <summary>
    /// Snapshot of executed, not-yet-checkpointed receipts whose effect shard differs from the locally checkpointed state.
    /// Such receipts are only BackupDurable and must not be hidden behind the local checkpoint high-water mark.
    /// </summary>
    public sealed class LedgerCheckpointCut
    {
        internal readonly CommandLedger Owner;
        /// <summary>
        /// Holds the live receipt objects, not clones. MarkCheckpointDurable matches by reference,
        /// so a receipt replaced after capture is not upgraded.
        /// </summary>
        internal readonly Dictionary<CommandId, Receipt> Foreign;
        internal LedgerCheckpointCut(CommandLedger owner, EventSequence upTo, ShardId localShard,
                                     Dictionary<CommandId, Receipt> foreign)
        {
            Owner = owner; UpTo = upTo; LocalShard = localShard; Foreign = foreign;
        }
        public EventSequence UpTo { get; }
        public ShardId LocalShard { get; }
        /// <summary>Explicit count refers only to remote/foreign receipts excluded from the local high-water upgrade.</summary>
        public int ForeignReceipts => Foreign.Count;
    }

    /// <summary>Opaque commit witness for an executed command. It is valid only for the same unmodified ledger receipt.</summary>
    public sealed class LedgerReceiptBinding
    {
        internal readonly CommandLedger Owner;
        internal readonly Receipt Receipt;
        internal readonly byte[] Fingerprint;
        internal readonly Receipt Expected;
        internal LedgerReceiptBinding(CommandLedger owner, Receipt receipt, byte[] fingerprint)
        {
            // Expected is a snapshot taken at bind time. IsCurrent compares it with the live
            // receipt to detect any replacement or pruning since.
            Owner = owner; Receipt = receipt; Fingerprint = fingerprint; Expected = receipt.Clone();
        }
        public CommandId CommandId => Expected.CommandId;
    }
    /// <summary>
    /// Bounded idempotency and per-emitter sequence state. Finalized receipts can be pruned, but any finalized
    /// replay is rejected after its horizon because duplicate execution cannot be proven harmless.
    /// It mints replies and assigns actor sequence.
    /// </summary>
    public sealed class CommandLedger
    {
        private readonly Dictionary<CommandId, Receipt> receipts = new Dictionary<CommandId, Receipt>();
        // Admission order, used for pruning and export.
        private readonly LinkedList<CommandId> order = new LinkedList<CommandId>();
        private readonly Dictionary<EntityId, long> sessionSequences = new Dictionary<EntityId, long>();
        private readonly Dictionary<CommandId, byte[]> fingerprints = new Dictionary<CommandId, byte[]>();
        private readonly Dictionary<CommandId, long> issued = new Dictionary<CommandId, long>();
        /// <summary>
        /// Only Admit fills scopes. Merged or imported receipts have no entry here, so ExportScoped
        /// always keeps them.
        /// </summary>
        private readonly Dictionary<CommandId, KeyValuePair<EntityId, EntityId>> scopes =
            new Dictionary<CommandId, KeyValuePair<EntityId, EntityId>>();

        /// <summary>
        /// Raised by Prune and merges, never lowered except by UndoMerge. Unknown commands issued
        /// at or before it count as expired.
        /// </summary>
        public long ExpiredUpToUtcTicks { get; private set; } = -1L;

        /// <summary>
        /// Zero is allowed and means every eligible receipt may be pruned.
        /// </summary>
        public CommandLedger(int retainedCheckpointedReceipts = 100000)
        {
            if (retainedCheckpointedReceipts < 0) throw new ArgumentOutOfRangeException(nameof(retainedCheckpointedReceipts));
            RetainedCheckpointedReceipts = retainedCheckpointedReceipts;
        }

        public int RetainedCheckpointedReceipts { get; }
        public int Count => receipts.Count;
        /// <summary>
        /// Example: watermark 500, and a command issued at 500 that is no longer held is expired. A
        /// held command is never expired, because its receipt still answers. A null command gives
        /// false.
        /// </summary>
        public bool IsExpired(CommandEnvelope command) =>
            command != null && command.IssuedUtcTicks <= ExpiredUpToUtcTicks &&
            !receipts.ContainsKey(command.CommandId);

        public bool TryGet(CommandId id, out Receipt receipt)
        {
            if (receipts.TryGetValue(id, out Receipt found)) { receipt = found.Clone(); return true; }
            receipt = null; return false;
        }

        /// <summary>Read-only duplicate check.</summary>
        public AdmissionKind Match(CommandEnvelope command, out Receipt receipt)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            receipt = null;
            if (!receipts.TryGetValue(command.CommandId, out Receipt existing))
                return AdmissionKind.New;
            // Every path that inserts a receipt also inserts its fingerprint, so this indexer
            // finds an entry. A mismatch means the same id was sent with different content.
            if (!CommandBinding.SameFingerprint(fingerprints[command.CommandId], CommandBinding.Fingerprint(command)))
                return AdmissionKind.IdConflict;
            receipt = existing.Clone();
            return AdmissionKind.Duplicate;
        }

        public long ExpectedSequence(EntityId actor)
        {
            // Example: last accepted 7 gives 8. An actor never seen gives 1.
            return sessionSequences.TryGetValue(actor, out long last) ? last + 1L : 1L;
        }

        /// <summary>
        /// Admits a command and advances sequence atomically; otherwise leaves ledger state untouched.
        /// </summary>
        public Admission Admit(CommandEnvelope command)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            AdmissionKind match = Match(command, out Receipt duplicate);
            // Duplicates and id conflicts return before any sequence check, so replaying an
            // admitted sequenced command is not reported as stale.
            if (match != AdmissionKind.New) return new Admission(match, duplicate, ExpectedSequence(command.Actor));
            long expected = ExpectedSequence(command.Actor);
            // Unsequenced commands leave the actor's counter untouched.
            if (command.SessionSequence > 0)
            {
                if (command.Actor.IsEmpty) throw new ArgumentException("sequenced_command_without_actor", nameof(command));
                if (command.SessionSequence < expected) return new Admission(AdmissionKind.SequenceStale, null, expected);
                // Example: expected 8. Sequence 7 is stale, 9 is a gap, and 8 is accepted and
                // returns 9 as the next expected value.
                if (command.SessionSequence > expected) return new Admission(AdmissionKind.SequenceGap, null, expected);
                // Writes happen only after every rejection path has returned, so a refused command
                // leaves no trace.
                sessionSequences[command.Actor] = command.SessionSequence;
                expected++;
            }
            var receipt = Receipt.For(command.CommandId, CommandOutcome.Accepted);
            receipts[command.CommandId] = receipt;
            fingerprints[command.CommandId] = CommandBinding.Fingerprint(command);
            issued[command.CommandId] = command.IssuedUtcTicks;
            scopes[command.CommandId] = new KeyValuePair<EntityId, EntityId>(command.Actor, command.Target);
            // Admission order drives oldest-first pruning and the order of exports.
            order.AddLast(command.CommandId);
            return new Admission(AdmissionKind.New, null, expected);
        }

        public void Complete(Receipt receipt)
        {
            if (receipt == null) throw new ArgumentNullException(nameof(receipt));
            if (!receipts.TryGetValue(receipt.CommandId, out Receipt existing))
                throw new InvalidOperationException("command_not_admitted");
            // A final receipt keeps its fields. Only an equal outcome is accepted, and everything
            // but a higher durability is ignored.
            if (existing.IsFinal)
            {
                if (existing.Outcome != receipt.Outcome) throw new InvalidOperationException("final_receipt_immutable");
                // A final receipt may only have its durability strengthened, never regressed or replaced.
                if (receipt.Durability > existing.Durability) existing.Durability = receipt.Durability;
                return;
            }
            // Replacing the object invalidates any binding to the previous receipt, because
            // IsCurrent compares by reference.
            receipts[receipt.CommandId] = receipt.Clone();
        }

        /// <summary>Creates a process-local undo/commit binding for a committed execution receipt.</summary>
        public LedgerReceiptBinding BindExecutedReceipt(CommandEnvelope command, Receipt transactionReceipt)
        {
            // The stored receipt must already equal the transaction receipt, ignoring durability,
            // so Complete must run first. Any mismatch returns null rather than throwing.
            if (command == null || transactionReceipt == null || transactionReceipt.CommandId != command.CommandId ||
                transactionReceipt.Outcome != CommandOutcome.Executed || transactionReceipt.FirstEvent.Value <= 0L ||
                transactionReceipt.LastEvent < transactionReceipt.FirstEvent ||
                !receipts.TryGetValue(command.CommandId, out Receipt stored) || !SameReceipt(stored, transactionReceipt) ||
                !CommandBinding.SameFingerprint(fingerprints[command.CommandId], CommandBinding.Fingerprint(command)))
                return null;
            // The binding keeps its own fingerprint copy to detect a fingerprint entry replaced
            // later.
            return new LedgerReceiptBinding(this, stored, (byte[])fingerprints[command.CommandId].Clone());
        }
        /// <summary>
        /// Creates a binding for a durable definitive rejection. The transaction must record no world event and
        /// provide a compact category key; stale-epoch rejection is correspondingly distinguishable.
        /// </summary>
        public LedgerReceiptBinding BindRejectedReceipt(CommandEnvelope command, Receipt transactionReceipt)
        {
            // Rejections must cover no events (both sequences zero) and carry a reason key of 1 to
            // 128 characters.
            if (command == null || transactionReceipt == null || transactionReceipt.CommandId != command.CommandId ||
                (transactionReceipt.Outcome != CommandOutcome.Rejected && transactionReceipt.Outcome != CommandOutcome.StaleEpoch) ||
                transactionReceipt.FirstEvent.Value != 0L || transactionReceipt.LastEvent.Value != 0L ||
                string.IsNullOrEmpty(transactionReceipt.ReasonKey) ||
                transactionReceipt.ReasonKey.Length > Receipt.MaxReasonKeyLength ||
                !receipts.TryGetValue(command.CommandId, out Receipt stored) ||
                !SameReceipt(stored, transactionReceipt) ||
                !CommandBinding.SameFingerprint(fingerprints[command.CommandId], CommandBinding.Fingerprint(command)))
                return null;
            return new LedgerReceiptBinding(this, stored, (byte[])fingerprints[command.CommandId].Clone());
        }


        /// <summary>
        /// Records that the receipt is protected by a successfully fsynced local journal batch. Memory remains the
        /// label for an execution whose transaction did not commit, so receiver failures are never overstated.
        /// </summary>
        public bool MarkLocalJournal(LedgerReceiptBinding binding)
        {
            if (!IsCurrent(binding)) return false;
            Receipt receipt = binding.Receipt;
            // Only raises durability. A receipt already at Checkpoint stays there.
            if (receipt.Durability < Durability.LocalJournal) receipt.Durability = Durability.LocalJournal;
            return true;
        }
        /// <summary>
        /// Current means the same ledger, the same receipt object, unchanged fields and the same
        /// fingerprint, plus the same command content when one is given.
        /// </summary>
        public bool IsCurrent(LedgerReceiptBinding binding, CommandEnvelope command = null)
        {
            return binding != null && ReferenceEquals(binding.Owner, this) &&
                receipts.TryGetValue(binding.Expected.CommandId, out Receipt current) &&
                ReferenceEquals(current, binding.Receipt) && SameReceipt(current, binding.Expected) &&
                fingerprints.TryGetValue(binding.Expected.CommandId, out byte[] fingerprint) &&
                CommandBinding.SameFingerprint(fingerprint, binding.Fingerprint) &&
                (command == null || (command.CommandId == binding.Expected.CommandId &&
                 CommandBinding.SameFingerprint(binding.Fingerprint, CommandBinding.Fingerprint(command))));
        }
        /// <summary>
        /// Durability is excluded, so durability upgrades do not invalidate existing bindings.
        /// </summary>
        private static bool SameReceipt(Receipt a, Receipt b)
        {
            return a.SchemaVersion == b.SchemaVersion && a.CommandId == b.CommandId && a.Outcome == b.Outcome &&
                string.Equals(a.ReasonKey, b.ReasonKey, StringComparison.Ordinal) &&
                a.Shard == b.Shard && a.Epoch == b.Epoch && a.Revision == b.Revision &&
                a.FirstEvent == b.FirstEvent && a.LastEvent == b.LastEvent;
        }

        /// <summary>
        /// Upgrades (never downgrades) receipts whose complete emitted event range is within an acknowledged checkpoint.
        /// The ledger may be ahead of emitted events, so there is no valid implicit mapping from event sequence to receipt.
        /// </summary>
        public int MarkDurable(EventSequence upTo, Durability durability)
        {
            int count = 0;
            foreach (Receipt receipt in receipts.Values)
            {
                if (receipt.Outcome != CommandOutcome.Executed || receipt.Durability >= durability) continue;
                // A durability watermark must prove the command's complete emitted range. Ledger-execution can lead
                // event durability, so there is no valid implicit mapping from the watermark alone to its receipt.
                if (receipt.LastEvent.Value == 0L || receipt.LastEvent > upTo) continue;
                receipt.Durability = durability;
                count++;
            }
            return count;
        }

        /// <summary>Snapshots executed, not yet checkpointed receipts of other shards for a later checkpoint acknowledgement.</summary>
        public LedgerCheckpointCut CaptureCheckpointCut(EventSequence upTo, ShardId localShard)
        {
            var foreign = new Dictionary<CommandId, Receipt>();
            foreach (KeyValuePair<CommandId, Receipt> entry in receipts)
            {
                Receipt receipt = entry.Value;
                if (receipt.Outcome != CommandOutcome.Executed || receipt.Durability >= Durability.Checkpoint ||
                    receipt.LastEvent.Value == 0L || receipt.Shard == localShard) continue;
                foreign.Add(entry.Key, receipt);
            }
            return new LedgerCheckpointCut(this, upTo, localShard, foreign);
        }

        /// <summary>Marks Checkpoint-durable local receipts within upTo plus an exactly captured foreign cut receipt.</summary>
        public int MarkCheckpointDurable(LedgerCheckpointCut cut)
        {
            if (cut == null) throw new ArgumentNullException(nameof(cut));
            if (!ReferenceEquals(cut.Owner, this)) throw new ArgumentException("ledger_checkpoint_cut_foreign", nameof(cut));
            int count = 0;
            foreach (KeyValuePair<CommandId, Receipt> entry in receipts)
            {
                Receipt receipt = entry.Value;
                if (receipt.Outcome != CommandOutcome.Executed || receipt.Durability >= Durability.Checkpoint ||
                    receipt.LastEvent.Value == 0L) continue;
                // Foreign receipts count as covered only if the exact object captured in the cut
                // is still stored. Receipts admitted or replaced after capture wait for a later
                // cut.
                bool covered = receipt.Shard == cut.LocalShard ? receipt.LastEvent.Value <= cut.UpTo.Value :
                    (cut.Foreign.TryGetValue(entry.Key, out Receipt snapshot) && ReferenceEquals(snapshot, receipt));
                if (!covered) continue;
                receipt.Durability = Durability.Checkpoint;
                count++;
            }
            return count;
        }
        /// <summary>
        /// Removes only historically final, checkpoint-durable replay records beyond the configured bounded
        /// retention. A crash is safe because a restored older ledger still rejects the pruned command id after
        /// its persisted expiry horizon; callers must include their pruned high-water with checkpoint metadata.
        /// </summary>
        public int Prune(Func<CommandId, bool> isPinned = null)
        {
            int removed = 0;
            LinkedListNode<CommandId> node = order.First;
            // Walks oldest-first and stops once the count is within retention. Ineligible receipts
            // are stepped over, not treated as a barrier. Example: retention 3, five held, at most
            // the two oldest eligible are removed.
            while (node != null && receipts.Count > RetainedCheckpointedReceipts)
            {
                LinkedListNode<CommandId> next = node.Next;
                Receipt receipt = receipts[node.Value];
                // Eligible means final and either checkpoint-durable or without emitted events,
                // and not pinned by the caller.
                if (receipt.IsFinal && (receipt.Durability == Durability.Checkpoint ||
                    receipt.LastEvent.Value == 0L) && !(isPinned != null && isPinned(node.Value)))
                {
                    // The watermark becomes the latest issued time among pruned receipts. Issued
                    // times need not follow admission order, so it can also cover retained
                    // commands, which is why IsExpired checks presence.
                    if (issued[node.Value] > ExpiredUpToUtcTicks) ExpiredUpToUtcTicks = issued[node.Value];
                    receipts.Remove(node.Value); fingerprints.Remove(node.Value);
                    issued.Remove(node.Value); scopes.Remove(node.Value); order.Remove(node); removed++;
                }
                node = next;
            }
            // Removals grows by the number removed and never decreases.
            Removals += removed; return removed;
        }
        /// <summary>Monotonic pruning generation. A transaction can exclude a ledger unchanged since baseline.</summary>
        public long Removals { get; private set; }

        /// <summary>
        /// Imports a detached ledger and rejects every conflicting id collision before applying any state.
        /// An id already known with the same fingerprint is skipped; a different fingerprint means a client reused an id.
        /// Each incoming session sequence advances only an id the actor owns here; arbitrary sender ids cannot suppress others.
        /// </summary>
        public LedgerMerge MergeMigration(CommandLedgerSnapshot incoming, IEnumerable<EntityId> sessionEntities)
        {
            return MergeMigration(incoming, sessionEntities, false, null);
        }

        public LedgerMerge MergeMigration(CommandLedgerSnapshot incoming, IEnumerable<EntityId> sessionEntities,
                                          bool skipCovered, Func<CommandId, bool> isPinned)
        {
            if (incoming == null) throw new ArgumentNullException(nameof(incoming));
            if (sessionEntities == null) throw new ArgumentNullException(nameof(sessionEntities));
            // Phase one only validates and stages. Every throw happens before the first write, so
            // a failed merge leaves the ledger unchanged.
            var additions = new List<Receipt>();
            Dictionary<CommandId, byte[]> insertedFingerprints = null;
            int skippedCovered = 0;
            foreach (Receipt receipt in incoming.Receipts)
            {
                if (!incoming.Fingerprints.TryGetValue(receipt.CommandId, out byte[] incomingFingerprint) || incomingFingerprint == null || incomingFingerprint.Length != 32)
                    throw new InvalidOperationException("ledger_snapshot_fingerprint_missing");
                // Checks both the local ledger and earlier entries of this same snapshot, so a
                // duplicate inside the snapshot also collapses or throws.
                if (fingerprints.TryGetValue(receipt.CommandId, out byte[] existing) ||
                    (insertedFingerprints != null && insertedFingerprints.TryGetValue(receipt.CommandId, out existing)))
                {
                    if (!CommandBinding.SameFingerprint(existing, incomingFingerprint))
                        throw new InvalidOperationException("migration_command_collision");
                    // On a matching id the local receipt wins, even if the incoming outcome or
                    // durability differs.
                    continue;
                }
                if (!incoming.IssuedUtcTicks.TryGetValue(receipt.CommandId, out long incomingIssuedTicks) || incomingIssuedTicks < 0L ||
                    incomingIssuedTicks > CommandEnvelope.MaxIssuedUtcTicks)
                    throw new InvalidOperationException("ledger_snapshot_issued_invalid");
                // A failover target may already have pruned this command. Its merged horizon remains conservative:
                // the covered command cannot execute again, while the detached sender can safely drop its expired state.
                if (skipCovered && incomingIssuedTicks <= ExpiredUpToUtcTicks && receipt.IsFinal &&
                    (receipt.Durability == Durability.Checkpoint || receipt.LastEvent.Value == 0L) &&
                    !(isPinned != null && isPinned(receipt.CommandId))) { skippedCovered++; continue; }
                if (insertedFingerprints == null) insertedFingerprints = new Dictionary<CommandId, byte[]>();
                insertedFingerprints.Add(receipt.CommandId, incomingFingerprint);
                additions.Add(receipt);
            }
            var sequenceChanges = new List<KeyValuePair<EntityId, long>>();
            // Only listed entities take a sequence from the snapshot. An incoming value replaces
            // the local one as given, even when lower.
            foreach (EntityId entity in sessionEntities)
            {
                if (incoming.SessionSequences.TryGetValue(entity, out long value))
                {
                    if (value < 0L) throw new InvalidOperationException("ledger_snapshot_sequence_invalid");
                    sequenceChanges.Add(new KeyValuePair<EntityId, long>(entity, value));
                }
            }
            // Example: local 500 and incoming 700 give 700.
            long horizon = Math.Max(ExpiredUpToUtcTicks, incoming.ExpiredUpToUtcTicks);
            if (horizon > CommandEnvelope.MaxIssuedUtcTicks) throw new InvalidOperationException("ledger_snapshot_horizon_invalid");
            var merge = new LedgerMerge(ExpiredUpToUtcTicks) { SkippedCoveredReceipts = skippedCovered };
            foreach (KeyValuePair<EntityId, long> change in sequenceChanges)
            {
                // An entity listed twice keeps its first recorded prior, so undo restores the
                // value from before the merge.
                if (!merge.PriorSequences.ContainsKey(change.Key))
                    merge.PriorSequences.Add(change.Key,
                        sessionSequences.TryGetValue(change.Key, out long prior) ? prior : (long?)null);
                sessionSequences[change.Key] = change.Value;
            }
            // Merged receipts get no scopes entry.
            foreach (Receipt receipt in additions) { receipts[receipt.CommandId] = receipt.Clone();
                fingerprints[receipt.CommandId] = (byte[])insertedFingerprints[receipt.CommandId].Clone();
                issued[receipt.CommandId] = incoming.IssuedUtcTicks[receipt.CommandId];
                merge.Added.Add(order.AddLast(receipt.CommandId)); }
            ExpiredUpToUtcTicks = horizon;
            return merge;
        }

        public void UndoMerge(LedgerMerge merge)
        {
            if (merge == null) throw new ArgumentNullException(nameof(merge));
            if (merge.Undone) throw new InvalidOperationException("ledger_merge_already_undone");
            // Bumping Removals lets a transaction that compares against a baseline see that the
            // ledger changed.
            merge.Undone = true; Removals++;
            for (int i = merge.Added.Count - 1; i >= 0; i--)
            {
                LinkedListNode<CommandId> node = merge.Added[i];
                receipts.Remove(node.Value); fingerprints.Remove(node.Value);
                issued.Remove(node.Value); scopes.Remove(node.Value); order.Remove(node);
            }
            foreach (KeyValuePair<EntityId, long?> entry in merge.PriorSequences)
            {
                if (entry.Value.HasValue) sessionSequences[entry.Key] = entry.Value.Value;
                else sessionSequences.Remove(entry.Key);
            }
            // Restores the watermark captured when the merge began.
            ExpiredUpToUtcTicks = merge.PriorHorizon;
        }

        /// <summary>Exports a detached snapshot; receipts are cloned and fingerprints copied.</summary>
        public CommandLedgerSnapshot Export()
        {
            var snapshot = new CommandLedgerSnapshot();
            // Preserves admission order, so Import rebuilds the same pruning order. Every actor
            // sequence is included.
            foreach (CommandId id in order)
            {
                snapshot.Receipts.Add(receipts[id].Clone());
                snapshot.Fingerprints[id] = (byte[])fingerprints[id].Clone();
                snapshot.IssuedUtcTicks[id] = issued[id];
            }
            snapshot.ExpiredUpToUtcTicks = ExpiredUpToUtcTicks;
            foreach (KeyValuePair<EntityId, long> pair in sessionSequences) snapshot.SessionSequences[pair.Key] = pair.Value;
            return snapshot;
        }

        /// <summary>
        /// Exports retained replay evidence except the receipts the destination already knows. Unlike Export,
        /// this is size-bounded by the transfer delta.
        /// </summary>
        public CommandLedgerSnapshot ExportExcept(HashSet<CommandId> known)
        {
            if (known == null) throw new ArgumentNullException(nameof(known));
            var snapshot = new CommandLedgerSnapshot();
            foreach (CommandId id in order)
            {
                // Known ids are left out, but the watermark and every actor sequence are still
                // sent.
                if (known.Contains(id)) continue;
                snapshot.Receipts.Add(receipts[id].Clone());
                snapshot.Fingerprints[id] = (byte[])fingerprints[id].Clone();
                snapshot.IssuedUtcTicks[id] = issued[id];
            }
            snapshot.ExpiredUpToUtcTicks = ExpiredUpToUtcTicks;
            foreach (KeyValuePair<EntityId, long> pair in sessionSequences) snapshot.SessionSequences[pair.Key] = pair.Value;
            return snapshot;
        }

        /// <summary>Export that leaves out final receipts of commands unrelated to the enrolled sessions, unless retained.</summary>
        public CommandLedgerSnapshot ExportScoped(Func<EntityId, bool> inScope,
                                                  Func<CommandId, bool> retained, out int omitted)
        {
            if (inScope == null) throw new ArgumentNullException(nameof(inScope));
            var snapshot = new CommandLedgerSnapshot(); omitted = 0;
            foreach (CommandId id in order)
            {
                Receipt receipt = receipts[id];
                // Pending and unscoped receipts are always kept; a final receipt is left out only when
                // neither its actor nor its target is in scope.
                bool outOfScope = receipt.IsFinal && scopes.TryGetValue(id, out KeyValuePair<EntityId, EntityId> scope) &&
                    (!scope.Key.IsEmpty || !scope.Value.IsEmpty) &&
                    (scope.Key.IsEmpty || !inScope(scope.Key)) && (scope.Value.IsEmpty || !inScope(scope.Value));
                if (outOfScope && (retained == null || !retained(id))) { omitted++; continue; }
                snapshot.Receipts.Add(receipt.Clone());
                snapshot.Fingerprints[id] = (byte[])fingerprints[id].Clone();
                snapshot.IssuedUtcTicks[id] = issued[id];
            }
            snapshot.ExpiredUpToUtcTicks = ExpiredUpToUtcTicks;
            foreach (KeyValuePair<EntityId, long> pair in sessionSequences) snapshot.SessionSequences[pair.Key] = pair.Value;
            return snapshot;
        }

        /// <summary>Rebuilds a ledger, rejecting duplicate receipt ids rather than overwriting possible conflicting fingerprints.</summary>
        public static CommandLedger Import(CommandLedgerSnapshot snapshot,
                                           int retainedCheckpointedReceipts = 100000)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            var ledger = new CommandLedger(retainedCheckpointedReceipts);
            foreach (Receipt receipt in snapshot.Receipts)
            {
                // A throw discards the partially built ledger, so inserting before the later
                // checks leaves nothing visible.
                if (ledger.receipts.ContainsKey(receipt.CommandId)) throw new InvalidOperationException("ledger_snapshot_duplicate");
                if (!snapshot.Fingerprints.TryGetValue(receipt.CommandId, out byte[] fp) || fp == null || fp.Length != 32)
                    throw new InvalidOperationException("ledger_snapshot_fingerprint_missing");
                ledger.receipts[receipt.CommandId] = receipt.Clone();
                if (!snapshot.IssuedUtcTicks.TryGetValue(receipt.CommandId, out long issuedTicks) || issuedTicks < 0L ||
                    issuedTicks > CommandEnvelope.MaxIssuedUtcTicks)
                    throw new InvalidOperationException("ledger_snapshot_issued_invalid");
                ledger.fingerprints[receipt.CommandId] = (byte[])fp.Clone();
                ledger.issued[receipt.CommandId] = issuedTicks;
                ledger.order.AddLast(receipt.CommandId);
            }
            // -1 is allowed and means nothing has been pruned.
            if (snapshot.ExpiredUpToUtcTicks < -1L || snapshot.ExpiredUpToUtcTicks > CommandEnvelope.MaxIssuedUtcTicks)
                throw new InvalidOperationException("ledger_snapshot_horizon_invalid");
            ledger.ExpiredUpToUtcTicks = snapshot.ExpiredUpToUtcTicks;
            foreach (KeyValuePair<EntityId, long> pair in snapshot.SessionSequences)
            {
                if (pair.Value < 0L) throw new InvalidOperationException("ledger_snapshot_sequence_invalid");
                // Imported receipts get no scopes entry, so ExportScoped keeps them all.
                ledger.sessionSequences[pair.Key] = pair.Value;
            }
            return ledger;
        }
    }
}
