/*
 * Decides whether two resident snapshots hold the same content by comparing every field one by
 * one. Same covers identity, needs, carried goods, travel and the full simulation state.
 * SameCheckpointPhase runs the same state comparison but ignores work credit, last tier update
 * time and next decision time. Doubles are compared with Equals, so NaN matches NaN where == would
 * not, and action payloads are compared by their Json.NET text.
 */
using System;
using Newtonsoft.Json;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    internal static class ResidentCheckpointEquality
    {
        internal static bool Same(ResidentRecord a, ResidentRecord b) =>
            a.Id==b.Id && a.SettlementId==b.SettlementId && a.Name==b.Name && a.Gender==b.Gender && a.JobId==b.JobId &&
            SamePosition(a.Position,b.Position) && a.Hunger.Equals(b.Hunger) && a.Energy.Equals(b.Energy) && a.Social.Equals(b.Social) &&
            a.CarryKey==b.CarryKey && a.CarryAmount==b.CarryAmount && a.HomeId==b.HomeId && a.PartnerId==b.PartnerId &&
            a.BornHours.Equals(b.BornHours) && a.Coins==b.Coins && a.CarryQuality==b.CarryQuality && SameTravel(a.Travel,b.Travel) && SameState(a.SimulationState,b.SimulationState);
        /// <summary>
        /// The same instance or two nulls match; exactly one null does not.
        /// </summary>
        private static bool SameTravel(TravelState a, TravelState b) => ReferenceEquals(a,b)
            || (a!=null && b!=null && a.ArchetypeId==b.ArchetypeId && a.Legs==b.Legs && a.FromId==b.FromId && a.Culture==b.Culture && a.Leader==b.Leader);
        internal static bool SameState(ResidentSimulationState a, ResidentSimulationState b) => SameState(a,b,false);
        internal static bool SameCheckpointPhase(ResidentSimulationState a, ResidentSimulationState b) => SameState(a,b,true);
        private static bool SameState(ResidentSimulationState a, ResidentSimulationState b, bool checkpointPhase)
        {
            // Covers two nulls as well as the same instance.
            if (ReferenceEquals(a,b)) return true;
            if (a==null || b==null) return false;
            return a.FormatVersion==b.FormatVersion && a.StateVersion==b.StateVersion &&
                a.SimulationTimeHours.Equals(b.SimulationTimeHours) && a.Goal==b.Goal && a.CurrentAction==b.CurrentAction &&
                a.TaskKind==b.TaskKind && a.TaskTarget==b.TaskTarget && a.UnitKey==b.UnitKey && a.ActiveCommandId==b.ActiveCommandId &&
                a.WorksiteId==b.WorksiteId && a.ReservationId==b.ReservationId && a.ReservationResourceKey==b.ReservationResourceKey &&
                a.ReservationAmount==b.ReservationAmount && a.TaskAmount==b.TaskAmount && SamePosition(a.MovementTarget,b.MovementTarget) &&
                a.WorkRemainingSeconds.Equals(b.WorkRemainingSeconds) && a.WorkTotalSeconds.Equals(b.WorkTotalSeconds) &&
                (checkpointPhase || a.WorkCreditSeconds.Equals(b.WorkCreditSeconds)) && a.LastResourceOperationId==b.LastResourceOperationId &&
                a.PickupSequence==b.PickupSequence && a.ExpectedWorksiteRevision==b.ExpectedWorksiteRevision && a.SimulationTier==b.SimulationTier &&
                (checkpointPhase || (a.LastTierUpdateHours.Equals(b.LastTierUpdateHours) && a.NextDecisionTimeHours.Equals(b.NextDecisionTimeHours))) &&
                a.LastCommandId==b.LastCommandId && a.LastCommandKind==b.LastCommandKind && a.LastCommandTarget==b.LastCommandTarget &&
                a.LastCommandAmount==b.LastCommandAmount && a.LastCommandUnitKey==b.LastCommandUnitKey && a.LastCommandStatus==b.LastCommandStatus &&
                a.LastCommandReason==b.LastCommandReason && SamePayload(a.Gather,b.Gather) && SamePayload(a.Produce,b.Produce) &&
                SamePayload(a.Social,b.Social) && SamePayload(a.TravelAction,b.TravelAction) && SamePayload(a.Market,b.Market);
        }
        /// <summary>
        /// Payloads match when their serialized JSON strings are identical, so only what Json.NET
        /// writes counts, and any difference in that text, including member order, counts as a
        /// mismatch.
        /// </summary>
        private static bool SamePayload<T>(T a, T b) where T : class =>
            ReferenceEquals(a,b) || (a!=null && b!=null && JsonConvert.SerializeObject(a)==JsonConvert.SerializeObject(b));
        private static bool SamePosition(Vec3 a, Vec3 b) => a.X.Equals(b.X) && a.Y.Equals(b.Y) && a.Z.Equals(b.Z);
        /// <summary>
        /// Two absent positions match; one absent and one present do not.
        /// </summary>
        private static bool SamePosition(Vec3? a, Vec3? b) => a.HasValue==b.HasValue && (!a.HasValue || SamePosition(a.Value,b.Value));
    }
}
