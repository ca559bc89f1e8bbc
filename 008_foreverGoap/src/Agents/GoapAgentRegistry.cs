/*
 * Holds a capacity-bounded event queue for simulation time, a per-thread timer for nested stages,
 * rule and scoring classes for settlements, migration and diplomacy, and a generator of
 * deterministic operation IDs. The queue keeps events in a binary min-heap plus an ID dictionary.
 * Each schedule or replacement takes the next number from one revision watermark, and callers must
 * quote that revision to replace or cancel. Draining moves the queue clock forward, never
 * backward, and dispatches due events in order. Snapshots turn the queue into plain rows, and
 * Restore checks those rows before rebuilding a queue with the same revisions, watermark and
 * clock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using forever.Goap;
using Newtonsoft.Json;

namespace forever.Goap.Agents
{
    /// <summary>
    /// Plain-data form of a queue's state. Snapshot produces it, and Restore and TryValidate
    /// consume it.
    /// </summary>
    public sealed class SimulationEventQueueSnapshot
    {
        /// <summary>
        /// Validate accepts only schema 1.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public long LastRevision { get; set; }
        public double SimulationTimeHours { get; set; }
        public List<SimulationEventSnapshot> Events { get; set; } = new();
        /// <summary>
        /// Copies the list and clones each row. A null row stays a null entry, and a null Events
        /// list stays null.
        /// </summary>
        public SimulationEventQueueSnapshot Clone()
        {
            var copy = new SimulationEventQueueSnapshot
            {
                SchemaVersion = SchemaVersion,
                LastRevision = LastRevision,
                SimulationTimeHours = SimulationTimeHours,
                Events = Events == null ? null : new List<SimulationEventSnapshot>(Events.Count)
            };
            if (Events != null)
                foreach (var row in Events) copy.Events.Add(row?.Clone());
            return copy;
        }
    }

    /// <summary>
    /// Read-only view built from the pending count, the earliest due time and the queue clock.
    /// </summary>
    public sealed class SimulationEventQueueMetrics
    {
        public int PendingCount { get; }
        public double? NextDueTimeHours { get; }
        public bool HasDueBacklog { get; }
        public double OldestDueLatenessHours { get; }

        internal SimulationEventQueueMetrics(int count, double? nextDue, double now)
        {
            PendingCount = count;
            NextDueTimeHours = nextDue;
            // Example: next due 5.0 with clock 7.5 gives a backlog with lateness 2.5. An empty
            // queue (null next due) gives no backlog and 0.
            HasDueBacklog = nextDue.HasValue && nextDue.Value <= now;
            OldestDueLatenessHours = HasDueBacklog ? now - nextDue.Value : 0.0;
        }
    }

    /// <summary>
    /// Heap order is earliest due time first, then higher priority, then ordinal ID. Each entry
    /// stores its own HeapIndex, so it can be removed or replaced without a search. A HeapIndex of
    /// -1 means the entry is no longer queued.
    /// </summary>
    public sealed class SimulationEventQueue
    {
        public int Capacity { get; }
        public int Count => _count;
        public double SimulationTimeHours => _simulationTimeHours;
        public long LastRevision => _lastRevision;

        /// <summary>
        /// Only the first _count slots are live, and freed slots are set to null. Add grows the
        /// array toward Capacity.
        /// </summary>
        ScheduledSimulationEvent[] _heap = new ScheduledSimulationEvent[16];
        readonly Dictionary<string, ScheduledSimulationEvent> _byId =
            new(StringComparer.Ordinal);
        int _count;
        /// <summary>
        /// Revision watermark. NextRevision only moves it up, ReserveRevisionsThrough can raise it,
        /// and Restore sets it.
        /// </summary>
        long _lastRevision;
        /// <summary>
        /// Queue clock. Only DrainUntil advances it, and DrainUntil rejects any earlier time.
        /// </summary>
        double _simulationTimeHours;
        /// <summary>
        /// Set while DrainUntil runs, so a dispatch callback cannot start a nested drain.
        /// </summary>
        bool _draining;
        /// <summary>
        /// Restore compares against this message to choose ArgumentOutOfRangeException over
        /// ArgumentException.
        /// </summary>
        const string InvalidTimeError = "Simulation time must be finite and non-negative.";

        public SimulationEventQueue(int capacity)
        {
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            Capacity = capacity;
        }

        /// <summary>
        /// All checks run before NextRevision, so a rejected call uses no revision. An ID that is
        /// already queued throws instead of being overwritten, so existing events change only
        /// through TryReplace.
        /// </summary>
        public ScheduledSimulationEvent Schedule(
            string id,
            double dueTimeHours,
            int priority,
            SimulationEventContext context)
        {
            ValidateEvent(id, dueTimeHours, context);
            if (_byId.ContainsKey(id))
                throw new ArgumentException(
                    "ID is already scheduled; use revision-checked replacement.", nameof(id));
            if (Count == Capacity) throw new InvalidOperationException(
                "Event queue capacity reached.");

            var entry = new ScheduledSimulationEvent(
                id, dueTimeHours, priority, NextRevision(), context);
            Add(entry);
            return entry;
        }

        /// <summary>
        /// Optimistic replacement: returns false if the ID is absent or its current revision
        /// differs from the caller's. Invalid arguments still throw first. The count does not
        /// change, so no capacity check is needed.
        /// </summary>
        public bool TryReplace(
            string id,
            long expectedRevision,
            double dueTimeHours,
            int priority,
            SimulationEventContext context,
            out ScheduledSimulationEvent replacement)
        {
            ValidateEvent(id, dueTimeHours, context);
            replacement = null;
            if (!_byId.TryGetValue(id, out var old) ||
                old.Revision != expectedRevision) return false;

            replacement = new ScheduledSimulationEvent(
                id, dueTimeHours, priority, NextRevision(), context);
            int index = old.HeapIndex;
            // Detaching the old entry matters during a drain. If a dispatch callback replaces the
            // event being dispatched, DrainUntil sees -1 and leaves the new entry queued.
            old.HeapIndex = -1;
            _byId[id] = replacement;
            replacement.HeapIndex = index;
            _heap[index] = replacement;
            // The new due time or priority may belong above or below the old slot.
            Reposition(index);
            return true;
        }

        /// <summary>
        /// Needs the current revision, the same as TryReplace. A stale or unknown revision returns
        /// false and leaves the queue as it was.
        /// </summary>
        public bool TryCancel(string id, long expectedRevision)
        {
            ValidateId(id);
            if (!_byId.TryGetValue(id, out var entry) ||
                entry.Revision != expectedRevision) return false;
            Remove(entry);
            return true;
        }

        public bool TryGet(string id, out ScheduledSimulationEvent entry)
        {
            ValidateId(id);
            return _byId.TryGetValue(id, out entry);
        }

        /// <summary>
        /// Wraps DrainUntil with a callback that always continues, so draining stops only at
        /// maxEvents or at the first event not yet due.
        /// </summary>
        public int Drain(
            double simulationTimeHours,
            int maxEvents,
            Action<ScheduledSimulationEvent> dispatch)
        {
            if (dispatch == null) throw new ArgumentNullException(nameof(dispatch));
            return DrainUntil(simulationTimeHours, maxEvents, entry =>
            {
                dispatch(entry);
                return true;
            });
        }

        /// <summary>
        /// When the callback returns false, draining stops after that event. The event is still
        /// removed and counted. The clock advances even when nothing is due.
        /// </summary>
        public int DrainUntil(
            double simulationTimeHours,
            int maxEvents,
            Func<ScheduledSimulationEvent, bool> dispatch)
        {
            ValidateTime(simulationTimeHours, nameof(simulationTimeHours));
            // An equal time is allowed. With the clock at 10, a call with 9.5 throws and a call
            // with 10 proceeds.
            if (simulationTimeHours < _simulationTimeHours)
                throw new ArgumentOutOfRangeException(nameof(simulationTimeHours),
                    "Simulation time cannot move backwards.");
            if (maxEvents <= 0) throw new ArgumentOutOfRangeException(nameof(maxEvents));
            if (dispatch == null) throw new ArgumentNullException(nameof(dispatch));
            if (_draining) throw new InvalidOperationException(
                "Recursive drain is not supported.");

            // The clock is set before dispatching. The loop reads the heap top each time, so
            // events the callback schedules at or before this time run in the same drain if
            // maxEvents allows.
            _simulationTimeHours = simulationTimeHours;
            _draining = true;
            int processed = 0;
            try
            {
                while (processed < maxEvents && _count > 0)
                {
                    var entry = _heap[0];
                    // The top is the earliest event. If it is not yet due, nothing behind it is
                    // either.
                    if (entry.DueTimeHours > simulationTimeHours) break;
                    // If dispatch throws, the event stays queued because Remove has not run yet.
                    // The clock has already advanced.
                    bool cancel = dispatch(entry);
                    // The callback may have cancelled or replaced this entry itself. Either way
                    // its HeapIndex is already -1, so it is not removed twice.
                    if (entry.HeapIndex >= 0) Remove(entry);
                    processed++;
                    if (!cancel) break;
                }
            }
            finally
            {
                // Reset in finally so a throwing callback does not lock the queue against later
                // drains.
                _draining = false;
            }
            return processed;
        }

        /// <summary>
        /// Raises the watermark and never lowers it. Example: watermark 7, reserve 12, and the next
        /// Schedule gets 13. Reserving 5 then changes nothing.
        /// </summary>
        public void ReserveRevisionsThrough(long revision)
        {
            if (revision < 0) throw new ArgumentOutOfRangeException(nameof(revision));
            if (revision > _lastRevision) _lastRevision = revision;
        }

        public SimulationEventQueueMetrics GetMetrics()
        {
            int count = Count;
            double? next = _count == 0 ? null : _heap[0].DueTimeHours;
            return new SimulationEventQueueMetrics(count, next, _simulationTimeHours);
        }

        /// <summary>
        /// Returns new rows sorted by Compare.
        /// </summary>
        public SimulationEventQueueSnapshot Snapshot() => Snapshot(false);

        /// <summary>
        /// With shareCheckpointEntries, the heap is read in storage order and each entry caches its
        /// row in CheckpointEntry. Later checkpoints then reuse the same row object for an
        /// unchanged entry, while a replacement entry is a new object and gets a new row.
        /// minimumCapacity only pre-sizes the list.
        /// </summary>
        internal SimulationEventQueueSnapshot Snapshot(bool shareCheckpointEntries, int minimumCapacity = 0)
        {
            var snapshot = new SimulationEventQueueSnapshot
            {
                LastRevision = _lastRevision,
                SimulationTimeHours = _simulationTimeHours,
                Events = new List<SimulationEventSnapshot>(Math.Max(_count, minimumCapacity))
            };
            var entries = _heap;
            // Heap layout depends on the order of inserts and removals. Sorting a copy by the
            // total order in Compare makes the public snapshot depend only on the queued events.
            if (!shareCheckpointEntries)
            {
                entries = new ScheduledSimulationEvent[_count];
                Array.Copy(_heap, entries, _count);
                Array.Sort(entries, Compare);
            }
            for (int i = 0; i < _count; i++)
            {
                var e = entries[i];
                var record = !shareCheckpointEntries || e.CheckpointEntry == null
                    ? new SimulationEventSnapshot
                    {
                        Id = e.Id,
                        DueTimeHours = e.DueTimeHours,
                        Priority = e.Priority,
                        Revision = e.Revision,
                        OwnerId = e.Context.OwnerId,
                        RegionId = e.Context.RegionId,
                        AuthorityEpoch = e.Context.AuthorityEpoch
                    } : e.CheckpointEntry;
                if (shareCheckpointEntries) e.CheckpointEntry = record;
                snapshot.Events.Add(record);
            }
            return snapshot;
        }

        /// <summary>
        /// Capacity is both the new queue's limit and the maximum row count accepted. Rows keep
        /// their stored revisions instead of taking new ones.
        /// </summary>
        public static SimulationEventQueue Restore(
            SimulationEventQueueSnapshot snapshot,
            int capacity)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            string error = Validate(snapshot, capacity);
            if (error == InvalidTimeError) throw new ArgumentOutOfRangeException(
                nameof(snapshot), error);
            if (error != null) throw new ArgumentException(error, nameof(snapshot));

            var queue = new SimulationEventQueue(capacity);
            foreach (var row in snapshot.Events)
            {
                // Add is called directly so stored revisions survive. Validate has already ruled
                // out duplicate IDs, so the dictionary insert cannot fail.
                queue.Add(new ScheduledSimulationEvent(
                    row.Id, row.DueTimeHours, row.Priority, row.Revision,
                    new SimulationEventContext(
                        row.OwnerId, row.RegionId, row.AuthorityEpoch)));
            }
            // Preserve the snapshot's revision watermark across restore, even when
            // the snapshot is empty or cancellation removed the newest queued event.
            queue._lastRevision = snapshot.LastRevision;
            // The clock is restored as-is; no dispatches are replayed here.
            queue._simulationTimeHours = snapshot.SimulationTimeHours;
            return queue;
        }

        /// <summary>
        /// Runs the same checks as Restore without throwing. maxEvents plays the role of the
        /// capacity.
        /// </summary>
        public static bool TryValidate(
            SimulationEventQueueSnapshot snapshot,
            int maxEvents,
            out string error)
        {
            error = snapshot == null ? "Missing event queue snapshot." :
                    maxEvents <= 0 ? "Invalid event limit." :
                    Validate(snapshot, maxEvents);
            return error == null;
        }

        /// <summary>
        /// Returns the first problem found as a message, or null when the snapshot can be restored.
        /// </summary>
        static string Validate(SimulationEventQueueSnapshot snapshot, int capacity)
        {
            if (snapshot.SchemaVersion != 1) return "Unsupported event queue schema.";
            if (!IsValidTime(snapshot.SimulationTimeHours)) return InvalidTimeError;
            if (snapshot.LastRevision < 0) return "Invalid revision watermark.";
            if (snapshot.Events == null || snapshot.Events.Count > capacity)
                return "Invalid event list or queue capacity exceeded.";
            var revisions = new HashSet<long>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in snapshot.Events)
            {
                // Snapshot rows have not passed the queue's normal construction path, so
                // IDs, context, revisions and times are checked before anything is restored.
                if (row == null) return "Null event.";
                if (string.IsNullOrWhiteSpace(row.Id)) return "Stable event ID is required.";
                if (!IsValidTime(row.DueTimeHours)) return InvalidTimeError;
                if (string.IsNullOrWhiteSpace(row.OwnerId) ||
                    string.IsNullOrWhiteSpace(row.RegionId) ||
                    row.AuthorityEpoch < 0) return "Invalid event context.";
                // Every revision must be unique and between 1 and the watermark. After restore
                // NextRevision starts above the watermark, so new events never reuse a restored
                // revision. Example: watermark 5 accepts rows 3 and 5 and rejects a row with 6.
                if (row.Revision <= 0 || row.Revision > snapshot.LastRevision ||
                    !revisions.Add(row.Revision)) return "Invalid or duplicate event revision.";
                if (row.ActionRevision < 0) return "Invalid action revision.";
                if (!ids.Add(row.Id)) return "Duplicate event ID.";
            }
            return null;
        }

        static bool IsValidTime(double time) =>
            !double.IsNaN(time) && !double.IsInfinity(time) && time >= 0;

        /// <summary>
        /// Total order used by the heap and snapshots. Example: two events due at 4.0 with
        /// priorities 1 and 5 put priority 5 first. Equal priorities then compare IDs ordinally, so
        /// "a10" sorts before "a9".
        /// </summary>
        static int Compare(ScheduledSimulationEvent x, ScheduledSimulationEvent y)
        {
            if (ReferenceEquals(x, y)) return 0;
            int result = x.DueTimeHours.CompareTo(y.DueTimeHours);
            if (result != 0) return result;
            result = y.Priority.CompareTo(x.Priority);
            return result != 0 ? result : string.CompareOrdinal(x.Id, y.Id);
        }
        /// <summary>
        /// Throws at long.MaxValue instead of wrapping to a negative revision.
        /// </summary>
        long NextRevision()
        {
            if (_lastRevision == long.MaxValue) throw new InvalidOperationException(
                "Event revision space exhausted.");
            return ++_lastRevision;
        }

        /// <summary>
        /// The dictionary insert runs first, so a duplicate ID throws before the heap changes. The
        /// array doubles from 16, capped at max(Capacity, 16). For capacity 40 the sizes go 16, 32,
        /// 40.
        /// </summary>
        void Add(ScheduledSimulationEvent entry)
        {
            _byId.Add(entry.Id, entry);
            if (_count == _heap.Length)
                Array.Resize(ref _heap,
                    Math.Min(Math.Max(16, _heap.Length * 2), Math.Max(Capacity, 16)));
            entry.HeapIndex = _count;
            _heap[_count++] = entry;
            SiftUp(entry.HeapIndex);
        }

        /// <summary>
        /// Moves the last element into the freed slot and nulls the old last slot. The moved
        /// element can then sit out of order either way.
        /// </summary>
        void Remove(ScheduledSimulationEvent entry)
        {
            _byId.Remove(entry.Id);
            int index = entry.HeapIndex;
            entry.HeapIndex = -1;
            int last = --_count;
            if (index != last)
            {
                var moved = _heap[last];
                _heap[index] = moved;
                moved.HeapIndex = index;
                _heap[last] = null;
                Reposition(index);
            }
            else _heap[last] = null;
        }

        /// <summary>
        /// A moved or replaced element may be smaller than its parent, which calls for sifting up,
        /// or larger than a child, which calls for sifting down. Only one direction can apply.
        /// </summary>
        void Reposition(int index)
        {
            if (index > 0 && Compare(_heap[index], _heap[(index - 1) >> 1]) < 0) SiftUp(index);
            else SiftDown(index);
        }

        /// <summary>
        /// Moves parents down into the hole and writes the item once at the end. Every element
        /// moved updates its HeapIndex.
        /// </summary>
        void SiftUp(int index)
        {
            var item = _heap[index];
            while (index > 0)
            {
                int parentIndex = (index - 1) >> 1;
                var parent = _heap[parentIndex];
                if (Compare(item, parent) >= 0) break;
                _heap[index] = parent;
                parent.HeapIndex = index;
                index = parentIndex;
            }
            _heap[index] = item;
            item.HeapIndex = index;
        }

        /// <summary>
        /// Follows the smaller child. It stops at a child that is not smaller, so ties stay where
        /// they are.
        /// </summary>
        void SiftDown(int index)
        {
            var item = _heap[index];
            while (true)
            {
                int left = (index << 1) + 1;
                if (left >= _count) break;
                int child = left + 1 < _count && Compare(_heap[left + 1], _heap[left]) < 0
                    ? left + 1 : left;
                var candidate = _heap[child];
                if (Compare(candidate, item) >= 0) break;
                _heap[index] = candidate;
                candidate.HeapIndex = index;
                index = child;
            }
            _heap[index] = item;
            item.HeapIndex = index;
        }

        /// <summary>
        /// Shared argument checks for Schedule and TryReplace. Each failure throws before the queue
        /// changes.
        /// </summary>
        static void ValidateEvent(
            string id,
            double dueTimeHours,
            SimulationEventContext context)
        {
            ValidateId(id);
            ValidateTime(dueTimeHours, nameof(dueTimeHours));
            if (context == null) throw new ArgumentNullException(nameof(context));
        }

        static void ValidateId(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("Stable event ID is required.", nameof(id));
        }

        static void ValidateTime(double time, string parameter)
        {
            if (double.IsNaN(time) || double.IsInfinity(time) || time < 0)
                throw new ArgumentOutOfRangeException(parameter, InvalidTimeError);
        }
    }

    /// <summary>
    /// Per-stage totals. Inclusive values count nested measurements. Exclusive values subtract what
    /// was recorded by directly nested measurements.
    /// </summary>
    public sealed class SimulationStageMeasurement
    {
        public SimulationStage Stage { get; set; }
        public long Calls { get; set; }
        public double InclusiveMilliseconds { get; set; }
        public double ExclusiveMilliseconds { get; set; }
        public long InclusiveAllocatedBytes { get; set; }
        public long ExclusiveAllocatedBytes { get; set; }
    }

    /// <summary>Low-allocation measurement that yields inclusive and exclusive stage totals.</summary>
    public sealed class SimulationPerformance
    {
        /// <summary>
        /// Set by the constructor's probe. When false, Snapshot reports -1 for allocation values.
        /// </summary>
        public bool AllocationCountersAvailable { get; }

        /// <summary>
        /// One record per stage, indexed by the stage's integer value.
        /// </summary>
        readonly SimulationStageMeasurement[] totals;
        /// <summary>
        /// Each thread has its own stack of open frames, so pushes and pops need no lock.
        /// </summary>
        readonly ThreadLocal<List<Frame>> frames =
            new(() => new List<Frame>(16));
        /// <summary>
        /// Guards totals, which every thread's End updates.
        /// </summary>
        readonly object gate = new();

        public SimulationPerformance()
        {
            // Probe once before the hot path. If the runtime lacks the counter, measurement and
            // snapshot output remain total and explicitly mark each allocation value unavailable.
            long before = GC.GetAllocatedBytesForCurrentThread();
            // A 1024-byte allocation must raise the per-thread counter, or the counter is treated
            // as unavailable. KeepAlive keeps the array reachable until after the second reading.
            byte[] probe = new byte[1024];
            AllocationCountersAvailable =
                GC.GetAllocatedBytesForCurrentThread() > before;
            GC.KeepAlive(probe);
            int count = Enum.GetValues(typeof(SimulationStage)).Length;
            totals = new SimulationStageMeasurement[count];
            for (int i = 0; i < count; i++) totals[i] = new SimulationStageMeasurement
            {
                Stage = (SimulationStage)i
            };
        }

        /// <summary>Begins an exact nested measurement for the current thread.</summary>
        public Measurement Measure(SimulationStage stage)
        {
            // Reject stage values outside the totals array.
            if ((uint)stage >= (uint)totals.Length)
                throw new ArgumentOutOfRangeException(nameof(stage));
            // The stack count after the push is stored in the handle as its depth, so End can
            // check that it closes the innermost frame.
            var stack = frames.Value;
            stack.Add(new Frame
            {
                Stage = stage,
                Allocated = GC.GetAllocatedBytesForCurrentThread(),
                Started = Stopwatch.GetTimestamp()
            });
            // Measurement must be disposed on this thread, innermost first, which a using block
            // gives.
            return new Measurement(this, stack.Count, Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>
        /// Copies under the lock, so callers get consistent values that later updates do not
        /// change.
        /// </summary>
        public IReadOnlyList<SimulationStageMeasurement> Snapshot()
        {
            lock (gate) return totals.Select(t => new SimulationStageMeasurement
            {
                Stage = t.Stage,
                Calls = t.Calls,
                InclusiveMilliseconds = t.InclusiveMilliseconds,
                ExclusiveMilliseconds = t.ExclusiveMilliseconds,
                InclusiveAllocatedBytes =
                    AllocationCountersAvailable ? t.InclusiveAllocatedBytes : -1,
                ExclusiveAllocatedBytes =
                    AllocationCountersAvailable ? t.ExclusiveAllocatedBytes : -1
            }).ToList();
        }

        /// <summary>
        /// Example: an outer stage of 10 ms around an inner stage of 4 ms records the inner as 4/4
        /// and the outer as 10 inclusive, 6 exclusive. The same applies to bytes.
        /// </summary>
        void End(int depth, int threadId)
        {
            if (threadId != Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException(
                "A simulation measurement cannot cross threads.");
            var stack = frames.Value;
            // Closing an outer measurement before its inner one throws here, before the stack or
            // totals change.
            if (stack.Count != depth) throw new InvalidOperationException(
                "Simulation measurements must close in nesting order.");
            var frame = stack[depth - 1];
            long ticks = Stopwatch.GetTimestamp() - frame.Started;
            long bytes = GC.GetAllocatedBytesForCurrentThread() - frame.Allocated;
            stack.RemoveAt(depth - 1);
            if (stack.Count > 0)
            {
                // Frame is a struct, so the parent is copied out, updated and written back.
                var parent = stack[^1];
                parent.ChildTicks += ticks;
                parent.ChildBytes += bytes;
                stack[^1] = parent;
            }
            lock (gate)
            {
                var total = totals[(int)frame.Stage];
                total.Calls++;
                // Timestamp ticks become milliseconds. Example: 25,000 ticks at a frequency of
                // 10,000,000 is 2.5 ms.
                total.InclusiveMilliseconds += ticks * 1000.0 / Stopwatch.Frequency;
                total.ExclusiveMilliseconds +=
                    (ticks - frame.ChildTicks) * 1000.0 / Stopwatch.Frequency;
                total.InclusiveAllocatedBytes += bytes;
                total.ExclusiveAllocatedBytes += bytes - frame.ChildBytes;
            }
        }

        /// <summary>
        /// A struct handle, so starting a measurement allocates nothing. A default instance has no
        /// owner, and disposing it does nothing.
        /// </summary>
        public readonly struct Measurement : IDisposable
        {
            readonly SimulationPerformance owner;
            readonly int depth;
            readonly int threadId;
            internal Measurement(
                SimulationPerformance owner,
                int depth,
                int threadId)
            { this.owner = owner; this.depth = depth; this.threadId = threadId; }
            public void Dispose() => owner?.End(depth, threadId);
        }
        /// <summary>
        /// Kept by value in the per-thread list, so each change to it must be stored back into the
        /// list.
        /// </summary>
        struct Frame
        {
            public SimulationStage Stage;
            public long Started;
            public long Allocated;
            public long ChildTicks;
            public long ChildBytes;
        }
    }

    /// <summary>
    /// Culture names compare case-insensitively. An empty Accepts set or a "*" entry admits every
    /// culture.
    /// </summary>
    public sealed class CultureDef
    {
        public string Id = "";
        public HashSet<string> Accepts = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Allies = new(StringComparer.OrdinalIgnoreCase);
        public int MinFreeBeds;
        public int MaxPerDay;
        public bool AcceptsAll => Accepts.Count == 0 || Accepts.Contains("*");
    }
    public sealed class ImmigrationRule
    {
        public int MaxPerDay;
        public int MaxResidents;
    }
    /// <summary>
    /// Coefficients for SocietyDef. Overlap uses the influence values. NextConflict uses
    /// ConflictPerDay, DecayPerDay and MaxConflict.
    /// </summary>
    public sealed class DiplomacyDef
    {
        public double InfluenceBase = 1, InfluencePerResident = 0.05, ConflictPerDay = 2,
            DecayPerDay = 0.5, RefuseAbove = 5, MaxConflict = 10,
            TiePerUnit = 0.1, TieDecayPerDay = 0.5, MaxTie = 10, AllianceAbove = 5;
    }
    public sealed class SocietyDef
    {
        public Dictionary<string, CultureDef> Cultures = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, ImmigrationRule> Immigration = new(StringComparer.OrdinalIgnoreCase);
        public int DefaultMaxPerDay = 4;
        public DiplomacyDef Diplomacy = new();
        /// <summary>A house is recognised by id, or by a `housing`/`house` tag so reskinned stock still counts.</summary>
        public static bool IsHouse(WorksiteDef def) =>
            string.Equals(def.Id, "House", StringComparison.OrdinalIgnoreCase) ||
            def.Tags.Contains("housing") || def.Tags.Contains("house");

        /// <summary>
        /// A null id is looked up as "".
        /// </summary>
        public CultureDef Culture(string id) { return Cultures.TryGetValue(id ?? "", out var c) ? c : null; }
        /// <summary>
        /// Symmetric: the same culture, or either side listing the other as an ally, is enough.
        /// </summary>
        public bool Friendly(string a, string b)
        {
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
            return Culture(a)?.Allies.Contains(b) == true || Culture(b)?.Allies.Contains(a) == true;
        }
        /// <summary>
        /// Priority order is a positive strategy rule, then a positive culture limit, then
        /// DefaultMaxPerDay. Example: rule 0 and culture 3 gives 3, and neither gives 4.
        /// </summary>
        public int MaxPerDay(string culture, string strategyId)
        {
            if (Immigration.TryGetValue(strategyId ?? "", out var rule) && rule.MaxPerDay > 0) return rule.MaxPerDay;
            var c = Culture(culture);
            return c != null && c.MaxPerDay > 0 ? c.MaxPerDay : DefaultMaxPerDay;
        }
        /// <summary>The first acceptance check a migrant must pass, before any settler is approached. "" admits.</summary>
        public string StaticRefusal(string targetCulture, string targetStrategyId, int targetResidents,
            int freeBeds, string immigrantCulture)
        {
            // Friendly cultures skip every later check, including free beds.
            if (Friendly(targetCulture, immigrantCulture)) return "";
            var c = Culture(targetCulture);
            // Example: a target that accepts only "x" refuses a non-allied "y" even with beds
            // free.
            if (c != null && !c.AcceptsAll && !c.Accepts.Contains(immigrantCulture)) return "culture_refused";
            if (Immigration.TryGetValue(targetStrategyId ?? "", out var rule) && rule.MaxResidents > 0
                && targetResidents >= rule.MaxResidents) return "immigration_closed";
            if (c != null && freeBeds < c.MinFreeBeds) return "no_free_beds";
            return "";
        }
        /// <summary>
        /// Each influence radius grows with residents. Example: radius 10 with 20 residents each
        /// gives 20 + 20 = 40, and distance 30 gives (40 - 30) / 40 = 0.25. The result is 0 once
        /// distance reaches the sum.
        /// </summary>
        public double Overlap(double distance, double settlementRadius, int residentsA, int residentsB)
        {
            double ra = settlementRadius * (Diplomacy.InfluenceBase + Diplomacy.InfluencePerResident * Math.Max(0, residentsA));
            double rb = settlementRadius * (Diplomacy.InfluenceBase + Diplomacy.InfluencePerResident * Math.Max(0, residentsB));
            return ra + rb <= 0 ? 0 : Math.Max(0, ra + rb - distance) / (ra + rb);
        }
        /// <summary>
        /// Clamped to 0..MaxConflict. Example with defaults: current 3, overlap 1 and one day gives
        /// 3 + (2 - 0.5) = 4.5. Overlap 0.25 gives 0.5 - 0.5 = 0, so the value stays at 3.
        /// </summary>
        public double NextConflict(double current, double overlap, double days) =>
            Math.Max(0, Math.Min(Diplomacy.MaxConflict, current + (overlap * Diplomacy.ConflictPerDay - Diplomacy.DecayPerDay) * days));
        /// <summary>
        /// Every culture id named in Accepts or Allies except the wildcard. The same id may appear
        /// more than once.
        /// </summary>
        public IEnumerable<string> ReferencedCultures() =>
            Cultures.Values.SelectMany(c => c.Accepts.Concat(c.Allies)).Where(id => id != "*");
    }

    public sealed class TravelDef
    {
        public double LegDistance = 1.0, SearchRadius = 1.5, JoinThreshold = 0.5;
        public int MaxLegs;
        public double WeightBeds = 1, WeightJobs = 0.5, WeightMarket = 0.5, WeightCrowding = 1, WeightDistance = 0.5;
        /// <summary>
        /// Beds and jobs count up to 4 each. Example with defaults: 2 beds, 6 jobs, a market, 15 of
        /// 20 residents and distance 0.3 of 0.6 gives 0.5 + 0.5 + 0.5 - 0.75 - 0.25 = 0.5.
        /// </summary>
        public double Score(int freeBeds, int openJobs, bool hasMarket, int residents, int cap, double distance, double radius) =>
            WeightBeds * Math.Min(Math.Max(0, freeBeds), 4) / 4.0 +
            WeightJobs * Math.Min(Math.Max(0, openJobs), 4) / 4.0 +
            (hasMarket ? WeightMarket : 0) -
            WeightCrowding * (cap > 0 ? (double)residents / cap : 0) -
            WeightDistance * (radius > 0 ? distance / radius : 0);
    }
    public sealed class EmigrationDef
    {
        public double Threshold = 1.0;
        public double CrowdingFrom = 0.75, WeightCrowding = 1, WeightHomeless = 0.4, WeightJobless = 0.3;
        public double MinTownAgeDays = 3;
        public double IntervalHours = 12.0;
        public int MaxTravellingGroups = 8;
        public int MinLegsBeforeFounding = 1;
        public double FoundChance = 0.25, FoundChancePerLeg = 0.15;
        public double Drift = 0.35;
        public int Provisions = 6;
        /// <summary>
        /// Overrides TravelDef's own defaults for migrating groups.
        /// </summary>
        public TravelDef Travel = new() { MaxLegs = 4, LegDistance = 0.8, SearchRadius = 0.6, JoinThreshold = 0.3 };
        /// <summary>
        /// The ratio is capped at 1, and no adults gives 0.
        /// </summary>
        static double Share(int n, int adults) => adults > 0 ? Math.Min(1.0, (double)n / adults) : 0;
        public double Pressure(int residents, int cap, int adults, int homelessAdults, int joblessAdults)
        {
            // Crowding counts only above CrowdingFrom and reaches 1 at full capacity. The 1e-6
            // floor avoids dividing by zero when CrowdingFrom is 1.
            double crowd = cap > 0 ? Math.Max(0, ((double)residents / cap - CrowdingFrom) / Math.Max(1e-6, 1 - CrowdingFrom)) : 0;
            // Example with defaults: 18 of 20 gives (0.9 - 0.75) / 0.25 = 0.6. Adding 2 homeless
            // and 5 jobless of 10 adults gives 0.6 + 0.08 + 0.15 = 0.83, below the default
            // Threshold of 1.0.
            return WeightCrowding * Math.Min(1, crowd) + WeightHomeless * Share(homelessAdults, adults) + WeightJobless * Share(joblessAdults, adults);
        }
        /// <summary>
        /// Example with defaults and maxLegs 4: legs 0 gives 0, legs 1 gives 0.25, legs 3 gives
        /// 0.55, and legs 4 or more gives 1.
        /// </summary>
        public double FoundingChance(int legs, int maxLegs) =>
            legs < MinLegsBeforeFounding ? 0 : legs >= maxLegs ? 1 : Math.Min(1, FoundChance + FoundChancePerLeg * (legs - MinLegsBeforeFounding));
    }

    /// <summary>
    /// Reconstructs external operation IDs from durable domain tuples.
    /// </summary>
    public static class StableOperationId
    {
        /// <summary>
        /// Fixed namespace for all IDs made here. Changing it changes every derived ID.
        /// </summary>
        static readonly Guid ReservationNamespace = new("c4c41774-0138-4cf4-bfa1-705bfed74211");

        /// <summary>
        /// The same inputs always give the same GUID. The seed is formatted with the invariant
        /// culture, so the local culture cannot change the name.
        /// </summary>
        public static Guid ResourceHarvest(
            int worldSeed,
            Guid actorId,
            Guid commandId,
            string sourceId)
        {
            if (actorId == Guid.Empty) throw new ArgumentException(
                "Actor ID is required.", nameof(actorId));
            if (commandId == Guid.Empty) throw new ArgumentException(
                "Command ID is required.", nameof(commandId));
            if (string.IsNullOrWhiteSpace(sourceId)) throw new ArgumentException(
                "Source ID is required.", nameof(sourceId));
            return CreateV5(ReservationNamespace, string.Join("|",
                "resource-harvest:v2",
                worldSeed.ToString(CultureInfo.InvariantCulture),
                actorId.ToString("N"), commandId.ToString("N"), sourceId));
        }
        /// <summary>
        /// Scopes retries of one accepted harvest command independently;
        /// 0 returns the same identifier as the overload without a sequence.
        /// </summary>
        public static Guid ResourceHarvest(
            int worldSeed,
            Guid actorId,
            Guid commandId,
            string sourceId,
            long operationSequence)
        {
            if (operationSequence < 0) throw new ArgumentOutOfRangeException(nameof(operationSequence));
            var root = ResourceHarvest(worldSeed, actorId, commandId, sourceId);
            // The root GUID serves as the namespace, so each sequence gets its own ID under one
            // command.
            return operationSequence == 0 ? root : CreateV5(root,
                "resource-harvest-sequence:v1|" +
                operationSequence.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The "construction-reservation" prefix keeps these names apart from harvest names.
        /// </summary>
        public static Guid ConstructionReservation(
            int worldSeed,
            Guid actorId,
            Guid commandId,
            Guid worksiteId,
            int costIndex,
            long pickupSequence)
        {
            if (actorId == Guid.Empty) throw new ArgumentException(
                "Actor ID is required.", nameof(actorId));
            if (commandId == Guid.Empty) throw new ArgumentException(
                "Command ID is required.", nameof(commandId));
            if (worksiteId == Guid.Empty) throw new ArgumentException(
                "Worksite ID is required.", nameof(worksiteId));
            if (costIndex < 0) throw new ArgumentOutOfRangeException(nameof(costIndex));
            if (pickupSequence < 0) throw new ArgumentOutOfRangeException(nameof(pickupSequence));
            // The pickup sequence gives each retried pickup its own reservation ID.
            string name = string.Join("|", "construction-reservation:v1",
                worldSeed.ToString(CultureInfo.InvariantCulture),
                actorId.ToString("N"), commandId.ToString("N"),
                worksiteId.ToString("N"),
                costIndex.ToString(CultureInfo.InvariantCulture),
                pickupSequence.ToString(CultureInfo.InvariantCulture));
            return CreateV5(ReservationNamespace, name);
        }

        /// <summary>
        /// Name-based version-5 UUID: SHA-1 over the namespace bytes followed by the UTF-8 name,
        /// truncated to 16 bytes.
        /// </summary>
        static Guid CreateV5(Guid namespaceId, string name)
        {
            byte[] namespaceBytes = namespaceId.ToByteArray();
            // ToByteArray stores the first three fields little-endian. Swapping before hashing and
            // again before construction keeps the hashed and resulting layouts in big-endian field
            // order.
            SwapGuidByteOrder(namespaceBytes);
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            byte[] combined = new byte[namespaceBytes.Length + nameBytes.Length];
            Buffer.BlockCopy(namespaceBytes, 0, combined, 0,
                namespaceBytes.Length);
            Buffer.BlockCopy(nameBytes, 0, combined, namespaceBytes.Length,
                nameBytes.Length);
            byte[] hash;
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
                hash = sha1.ComputeHash(combined);
            var guid = new byte[16];
            Buffer.BlockCopy(hash, 0, guid, 0, guid.Length);
            // The high nibble of byte 6 becomes 5, the version.
            guid[6] = (byte)((guid[6] & 0x0f) | 0x50);
            // The top two bits of byte 8 become binary 10, the variant.
            guid[8] = (byte)((guid[8] & 0x3f) | 0x80);
            SwapGuidByteOrder(guid);
            return new Guid(guid);
        }

        /// <summary>
        /// Reverses the 4-, 2- and 2-byte leading fields in place. Applying it twice restores the
        /// original order.
        /// </summary>
        static void SwapGuidByteOrder(byte[] bytes)
        {
            (bytes[0], bytes[3]) = (bytes[3], bytes[0]);
            (bytes[1], bytes[2]) = (bytes[2], bytes[1]);
            (bytes[4], bytes[5]) = (bytes[5], bytes[4]);
            (bytes[6], bytes[7]) = (bytes[7], bytes[6]);
        }
    }
}
