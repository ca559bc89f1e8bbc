/*
 * Batches per-id resource creates and deletes into timed writes, and defines per-document rules
 * for game preset settings. ResourceDeltaWriter keeps one pending change per Guid, with the newest
 * replacing any earlier one. A loop begun by Start wakes on each queued change and waits the
 * interval so later changes join the same batch. It then passes the batch, in queue order, to the
 * write delegate, where a null record means delete, and routes each entry's error string to that
 * change's failure callback. GameDocumentPolicy bundles a document's name, permission, key prefix,
 * hash, validation and merge rules, and offers three ready-made policies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap;
using forever.RuntimeSupport;

namespace forever.Goap.Authority
{
    public sealed class ResourceDeltaWriter : IDisposable
    {
        /// <summary>
        /// One queued change; a null Create means delete. ReplacesDelete marks a create that
        /// overwrote a delete still waiting in the queue.
        /// </summary>
        private sealed class Pending
        {
            public Guid Id;
            public ResourceDeltaRecord Create;
            public Action<string> Failed;
            public long Sequence;
            public bool ReplacesDelete;
        }

        private readonly object gate = new object();
        private readonly Dictionary<Guid, Pending> queued = new Dictionary<Guid, Pending>();
        private readonly SemaphoreSlim signal = new SemaphoreSlim(0);
        private readonly SemaphoreSlim flushGate = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Must return one error string per input entry, in the same order; a null or empty string
        /// means that entry succeeded.
        /// </summary>
        private readonly Func<IReadOnlyList<(Guid Id, ResourceDeltaRecord Record)>, CancellationToken, Task<IReadOnlyList<string>>> write;
        private readonly TimeSpan interval;
        private long sequence;
        private Task loop;
        /// <summary>
        /// Running totals updated with Interlocked; Sent counts every entry handed to the write
        /// delegate, whether it failed or not.
        /// </summary>
        public long Batches, Sent, Cancelled, Failures;

        public ResourceDeltaWriter(BusinessCentralResourceStore store, TimeSpan interval) : this(store.WriteDeltasAsync, interval) { }

        public ResourceDeltaWriter(Func<IReadOnlyList<(Guid Id, ResourceDeltaRecord Record)>, CancellationToken, Task<IReadOnlyList<string>>> write, TimeSpan interval)
        {
            this.write = write ?? throw new ArgumentNullException(nameof(write));
            this.interval = interval;
        }

        public int PendingCount { get { lock (gate) return queued.Count; } }
        public void Start() { lock (gate) if (loop is null) loop = Task.Run(RunAsync); }

        public void Create(ResourceDeltaRecord record, Action<string> failed = null)
        {
            if (record is null) throw new ArgumentNullException(nameof(record));
            lock (gate)
            {
                // Example: Delete(A) then Create(A) leaves one create for A with ReplacesDelete
                // true, because the delete it overwrote never reached the store; a later Delete(A)
                // must then still send a delete.
                bool replacesDelete = queued.TryGetValue(record.Id, out Pending prior) && (prior.Create is null || prior.ReplacesDelete);
                // Overwriting drops the earlier entry and its failure callback; ++sequence keeps
                // the batch order equal to the order of the latest changes.
                queued[record.Id] = new Pending { Id = record.Id, Create = record, Failed = failed, Sequence = ++sequence, ReplacesDelete = replacesDelete };
            }
            // One signal count per change, released outside the lock; RunAsync drains the extra
            // counts before each flush.
            signal.Release();
        }

        public void Delete(Guid id, Action<string> failed = null)
        {
            lock (gate)
            {
                // Only a queued create that did not replace a delete is cancelled this way. Anything
                // else falls through and is re-queued as a delete, and the dropped create's failure
                // callback never runs.
                if (queued.TryGetValue(id, out Pending pending) && pending.Create is not null && !pending.ReplacesDelete)
                {
                    // The insert never reached the store, so dropping it is enough.
                    queued.Remove(id);
                    Interlocked.Increment(ref Cancelled);
                    return;
                }
                // A delete replaces whatever entry was queued for the id, keeping only the new
                // callback.
                queued[id] = new Pending { Id = id, Failed = failed, Sequence = ++sequence };
            }
            signal.Release();
        }

        public async Task FlushAsync(CancellationToken ct)
        {
            // Only one batch flush runs at a time, whether from the loop or from Stop.
            await flushGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                List<Pending> batch;
                lock (gate)
                {
                    // Returning here still releases flushGate in the finally block.
                    if (queued.Count == 0) return;
                    batch = new List<Pending>(queued.Values);
                    queued.Clear();
                }
                // Dictionary order is not insertion order, so Sequence restores the order in which
                // the latest changes were made.
                batch.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
                var writes = new List<(Guid, ResourceDeltaRecord)>(batch.Count);
                foreach (var p in batch) writes.Add((p.Id, p.Create));
                IReadOnlyList<string> errors;
                // When a newer change is a create and the cancelled entry was a delete, or a
                // create that replaced one, the newer create is flagged ReplacesDelete so a later
                // Delete still sends a delete.
                try { errors = await write(writes, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // The cancelled batch goes back on the queue unless a newer change for the same
                    // id is already there.
                    lock (gate)
                        foreach (var p in batch)
                            if (!queued.TryGetValue(p.Id, out Pending newer)) queued[p.Id] = p;
                            else if (newer.Create is not null && (p.Create is null || p.ReplacesDelete)) newer.ReplacesDelete = true;
                    // A cancelled batch updates no counters and runs no callbacks.
                    throw;
                }
                catch (Exception ex)
                {
                    string message = ex.GetBaseException().Message;
                    // Any other failure of the whole call fails every entry with the same base
                    // message.
                    errors = Enumerable.Repeat(message, batch.Count).ToArray();
                }
                Interlocked.Increment(ref Batches);
                Interlocked.Add(ref Sent, batch.Count);
                for (int i = 0; i < batch.Count; i++)
                {
                    // Relies on the delegate returning at least batch.Count entries.
                    string error = errors[i];
                    if (string.IsNullOrEmpty(error)) continue;
                    Interlocked.Increment(ref Failures);
                    // Callback exceptions are swallowed so one callback cannot stop the callbacks
                    // after it.
                    try { batch[i].Failed?.Invoke(error); }
                    catch (Exception) { }
                }
            }
            finally { flushGate.Release(); }
        }

        /// <summary>Writes one queued record immediately.</summary>
        public async Task FlushAsync(Guid id, CancellationToken ct)
        {
            Pending mine;
            // Takes only this id's entry out of the queue; its write does not hold flushGate, so
            // it can run beside a batch flush.
            lock (gate) { queued.TryGetValue(id, out mine); if (mine is not null) queued.Remove(id); }
            // With nothing queued, waiting on flushGate and releasing it at once makes the call
            // return only after any batch flush already in progress, which may carry this id, has
            // finished.
            if (mine is null) { await flushGate.WaitAsync(ct).ConfigureAwait(false); flushGate.Release(); return; }
            IReadOnlyList<string> errors;
            try { errors = await write(new[] { (mine.Id, mine.Create) }, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { errors = new[] { ex.GetBaseException().Message }; }
            Interlocked.Increment(ref Batches);
            Interlocked.Increment(ref Sent);
            // An empty result list counts as success.
            if (errors.Count > 0 && !string.IsNullOrEmpty(errors[0]))
            {
                Interlocked.Increment(ref Failures);
                try { mine.Failed?.Invoke(errors[0]); } catch (Exception) { }
            }
        }

        private async Task RunAsync()
        {
            CancellationToken ct = stop.Token;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    await signal.WaitAsync(ct).ConfigureAwait(false);
                    // Example: five Create calls inside one interval wake the loop once; after the
                    // delay the other four signal counts are drained without waiting, and a single
                    // flush sends all five.
                    await Task.Delay(interval, ct).ConfigureAwait(false);
                    while (signal.CurrentCount > 0) signal.Wait(0);
                    await FlushAsync(ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
        }

        public void Stop(TimeSpan timeout)
        {
            // Cancelling the loop cancels any batch it is writing, which puts that batch back on
            // the queue for the final flush below.
            stop.Cancel();
            try { loop?.Wait(timeout); } catch (AggregateException) { }
            try
            {
                // The final flush gets its own timeout, so Stop can block for up to about twice
                // the timeout.
                using (var cts = new CancellationTokenSource(timeout))
                    FlushAsync(cts.Token).Wait(timeout);
            }
            catch (AggregateException) { }
        }

        public void Dispose()
        {
            // Unlike Stop, no final flush runs here, so still-queued changes are not written.
            stop.Cancel();
            stop.Dispose();
        }
    }
    /// <summary>
    /// Settings for one shared game document: who may change or read it, its store key names, and
    /// how content is hashed, checked and merged.
    /// </summary>
    public sealed class GameDocumentPolicy
    {
        internal readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        internal int Queued;
        public string Document { get; set; } = "";
        public string Permission { get; set; } = "";
        public string Prefix { get; set; } = "";
        public bool ReadRequiresPermission { get; set; }
        public Func<string> Empty { get; set; } = () => "";
        /// <summary>
        /// Default hash of the raw content text, used unless a factory sets its own.
        /// </summary>
        public Func<string, string> Hash { get; set; } = content => SettingsSync.Hash(content, 16384);
        public Action<string> Validate { get; set; } = _ => { };
        public Func<string, string, string> Merge { get; set; } = (_, requested) => requested;
        public bool OmitUnchangedContent { get; set; }
        public string ChangedKey { get; set; } = "";
        /// <summary>
        /// Example: Prefix "designer" with suffix "changed_reload" gives "designer_changed_reload".
        /// </summary>
        public string Key(string suffix) => Prefix + "_" + suffix;
        /// <summary>
        /// Falls back to Key("changed_reload") when ChangedKey is empty.
        /// </summary>
        internal string Changed => string.IsNullOrEmpty(ChangedKey) ? Key("changed_reload") : ChangedKey;
        public Action<string> Confirmed { get; set; }
        /// <summary>
        /// Designer presets require the permission even to read. Merge ignores the current content
        /// and re-encodes the decoded request, so the stored text is always in encoded form.
        /// </summary>
        public static GameDocumentPolicy Designer() => new GameDocumentPolicy
        {
            Document = "designer_presets",
            Permission = "world.design",
            Prefix = "designer",
            ReadRequiresPermission = true,
            ChangedKey = "designer_presets_changed",
            Empty = () => DesignerPlacement.Encode(Array.Empty<PlacementPreset>()),
            Validate = content => DesignerPlacement.Decode(content),
            Merge = (_, requested) => DesignerPlacement.Encode(DesignerPlacement.Decode(requested))
        };

        /// <summary>
        /// Equipment visual updates merge into the current presets instead of replacing them, and
        /// the caller's slotAllowed decides which item and slot pairs are accepted.
        /// </summary>
        public static GameDocumentPolicy EquipmentVisuals(Func<string, string, bool> slotAllowed) => new GameDocumentPolicy
        {
            Document = "equipment_visual_presets",
            Permission = "world.design",
            Prefix = "equipment_visual",
            OmitUnchangedContent = true,
            Empty = () => EquipmentVisualPresets.Encode(Array.Empty<EquipmentVisualPreset>()),
            Hash = EquipmentVisualPresets.Hash,
            Validate = content => EquipmentVisualPresets.Decode(content),
            Merge = (current, requested) => {
                // Every preset in the request is checked before anything is merged; the first
                // disallowed pair rejects the whole update.
                var update = EquipmentVisualPresets.Decode(requested);
                foreach (var preset in update)
                    if (!slotAllowed(preset.Item, preset.Slot))
                        throw new FormatException("equipment_visual_invalid_item_slot");
                return EquipmentVisualPresets.Encode(EquipmentVisualPresets.Merge(EquipmentVisualPresets.Decode(current), update));
            }
        };

        /// <summary>
        /// Item visual updates also merge into the current presets. Confirmed, when set, hands the
        /// caller the decoded list rather than the raw text.
        /// </summary>
        public static GameDocumentPolicy ItemVisuals(Action<List<ItemVisualPreset>> confirmed) => new GameDocumentPolicy
        {
            Document = "item_visual_presets",
            Permission = "world.design",
            Prefix = "item_visual",
            OmitUnchangedContent = true,
            Empty = () => ItemVisualPresets.Empty,
            Hash = ItemVisualPresets.Hash,
            Validate = content => ItemVisualPresets.Decode(content),
            Merge = (current, requested) => {
                var update = ItemVisualPresets.Decode(requested);
                // An update that decodes to no presets is rejected outright instead of being
                // merged as an empty change.
                if (update.Count == 0) throw new FormatException("item_visual_invalid_document");
                return ItemVisualPresets.Encode(ItemVisualPresets.Merge(ItemVisualPresets.Decode(current), update));
            },
            Confirmed = confirmed is null ? null : content => confirmed(ItemVisualPresets.Decode(content))
        };
    }
}
