/*
 * Holds the settings and counters of the resident scheduler. Options choose Scan, Events or Shadow
 * mode, capacity, a per-tick activation cap, catch-up and juvenile audit intervals and authority
 * epochs. ForServer picks Events when simulation tiers are on and Scan otherwise, capping
 * activations at 4096 per tick. Validate rejects out-of-range settings with
 * ArgumentOutOfRangeException naming the field. Metrics are counters and last-tick readings,
 * copied with Clone.
 */
using System;
using Newtonsoft.Json;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    public enum ResidentSchedulingMode { Scan, Events, Shadow }

    public sealed class ResidentSchedulerOptions
    {
        public ResidentSchedulingMode Mode = ResidentSchedulingMode.Scan;
        public int Capacity = 1000000;
        /// <summary>
        /// Defaults to no practical cap; ForServer lowers it to ServerMaxActivationsPerTick.
        /// </summary>
        public int MaxActivationsPerTick = int.MaxValue;
        public const int ServerMaxActivationsPerTick=4096;
        public double JuvenileAuditIntervalHours=1;
        /// <summary>
        /// Validate accepts null; when set it must be finite and greater than zero.
        /// </summary>
        public double? MaxCatchUpHours;
        public bool CoalesceTimedWork;
        /// <summary>Server simulation-tier availability.</summary>
        public static ResidentSchedulerOptions ForServer(bool simulationTiersEnabled)=>new ResidentSchedulerOptions{Mode=simulationTiersEnabled?ResidentSchedulingMode.Events:ResidentSchedulingMode.Scan,MaxActivationsPerTick=ServerMaxActivationsPerTick};
        public long AuthorityEpoch;
        /// <summary>
        /// When set it must be at least 0 and strictly below AuthorityEpoch, e.g. epoch 5 allows 0
        /// through 4.
        /// </summary>
        public long? TakeoverFromAuthorityEpoch;
        public ResidentSchedulerOptions Clone() => (ResidentSchedulerOptions)MemberwiseClone();
        internal void Validate()
        {
            // Catches integers cast to the enum that match none of the three modes.
            if (!Enum.IsDefined(typeof(ResidentSchedulingMode),Mode)) throw new ArgumentOutOfRangeException(nameof(Mode));
            if (Capacity<=0) throw new ArgumentOutOfRangeException(nameof(Capacity));
            if (MaxActivationsPerTick<=0) throw new ArgumentOutOfRangeException(nameof(MaxActivationsPerTick));
            // NaN and infinity are checked explicitly because NaN <= 0 is false and would pass the
            // range check.
            if (MaxCatchUpHours.HasValue && (double.IsNaN(MaxCatchUpHours.Value)||double.IsInfinity(MaxCatchUpHours.Value)||MaxCatchUpHours.Value<=0)) throw new ArgumentOutOfRangeException(nameof(MaxCatchUpHours));
            if (AuthorityEpoch<0) throw new ArgumentOutOfRangeException(nameof(AuthorityEpoch));
            if (TakeoverFromAuthorityEpoch.HasValue && (TakeoverFromAuthorityEpoch.Value<0 || TakeoverFromAuthorityEpoch.Value>=AuthorityEpoch)) throw new ArgumentOutOfRangeException(nameof(TakeoverFromAuthorityEpoch));
            // Same finite-and-positive rule as MaxCatchUpHours, but this value is not optional.
            if (double.IsNaN(JuvenileAuditIntervalHours)||double.IsInfinity(JuvenileAuditIntervalHours)||JuvenileAuditIntervalHours<=0) throw new ArgumentOutOfRangeException(nameof(JuvenileAuditIntervalHours));
        }
    }

    public sealed class ResidentSchedulerMetrics
    {
        public long Ticks, Activations, TaskRuns;
        public long JuvenileRepairSweeps; public long GlobalResidentVisits; public int LastTickResidentVisits;
        public int LastTickActivations;
        public long Notifications, Reschedules, DeferredNotifications, CoalescedWakes, OrphanEvents, StaleContextEvents;
        public double DroppedCatchUpHours, ClockDiscontinuityHours;
        public bool HasDueBacklog;
        public double OldestDueLatenessHours;
        public int Pending;
        public double? NextDueHours;
        /// <summary>
        /// Every field is a value type, so the shallow clone is fully independent of the source.
        /// </summary>
        public ResidentSchedulerMetrics Clone() => (ResidentSchedulerMetrics)MemberwiseClone();
    }
}
