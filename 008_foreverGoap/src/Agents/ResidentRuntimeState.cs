/*
 * Holds the mutable per-resident action data for social sessions, travel, market trades, command
 * receipts, pending world actions and migration arrivals, each with a Copy for snapshots.
 * MemberwiseClone copies are shallow, which is enough where fields are values, strings or nullable
 * structs. SocialActionState and MigrationArrivalRecord copy their lists into new ones, so
 * changing a copy's list leaves the source unchanged.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    public sealed class SocialActionState
    {
        public Guid SessionId;
        public Guid TargetId;
        public List<Guid> Participants = new List<Guid>();
        public double DurationSeconds;
        public bool Applied;
        /// <summary>
        /// Participants gets a new list so the copy and the source do not share one.
        /// </summary>
        public SocialActionState Copy() => new SocialActionState { SessionId=SessionId, TargetId=TargetId, Participants=new List<Guid>(Participants), DurationSeconds=DurationSeconds, Applied=Applied };
    }
    public sealed class TravelActionState
    {
        public Vec3 Start;
        public Vec3? Destination;
        public bool Founding, SearchCompleted;
        public Vec3? FoundingSite;
        public TravelActionState Copy() => (TravelActionState)MemberwiseClone();
    }
    public sealed class MarketActionState
    {
        public string Sell = "", Buy = "", Failure = "";
        public Guid VenueId; public int Amount;
        public MarketActionState Copy() => (MarketActionState)MemberwiseClone();
    }
    public sealed class WorldCommandReceipt
    {
        public Guid CommandId, ActorId;
        public string UnitKey = "", Kind = "", Target = "";
        public int Amount;
        public CommandStatus Status;
        public string Reason = "";
        public WorldCommandReceipt Copy() => (WorldCommandReceipt)MemberwiseClone();
        /// <summary>
        /// Compares all eight fields with ==, so strings compare by value; other must be non-null.
        /// </summary>
        internal bool SameContent(WorldCommandReceipt other) => CommandId==other.CommandId && ActorId==other.ActorId && UnitKey==other.UnitKey && Kind==other.Kind && Target==other.Target && Amount==other.Amount && Status==other.Status && Reason==other.Reason;
    }
    public sealed class PendingWorldAction
    {
        public Guid CommandId; public Vec3? Site; public float Yaw;
        public Guid EntityId;
        /// <summary>
        /// New pending actions start in the "search" phase.
        /// </summary>
        public string Phase = "search";
        public PendingWorldAction Copy() => (PendingWorldAction)MemberwiseClone();
    }
    public sealed class MigrationArrivalRecord
    {
        public Guid SettlementId;
        public List<double> Hours = new List<double>();
        /// <summary>
        /// Hours is copied into a new list, so appending to the copy leaves the source untouched.
        /// </summary>
        public MigrationArrivalRecord Copy() => new MigrationArrivalRecord { SettlementId=SettlementId, Hours=new List<double>(Hours) };
    }
}
