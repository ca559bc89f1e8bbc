/*
 * Defines the agent protocol messages exchanged between a planner service and its host, plus the
 * enums they carry. Each concrete message reports its Type, and its Write method emits only its
 * body fields in a fixed order with BinaryWriter. A static Read method reads those fields back in
 * exactly that order, so the two must change together. Lists of strings go through
 * AgentProtocol.WriteStrings and ReadStrings, and list counts are read back with
 * AgentProtocol.ReadCount.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace forever.Goap.Protocol
{
    // Sent as the frame's type byte; 0 is no kind, so an empty frame is refused.
    public enum MessageType : byte { Hello = 1, Welcome, Assign, Facts, Intent, Result, Metrics, Heartbeat, PartitionTick }

    public enum Gender : byte { Male, Female }

    // 1 is the only status that is not final (Business Central receipts hold 1..5).
    public enum CommandStatus : byte { Accepted = 1, Completed, Succeeded, Failed, Rejected, TimedOut, CapacityFull }

    public enum PlayerChainAction { Gather, Buy, Craft, BuildWorksite, BuildGoal }

    /// <summary>
    /// Write emits only the body; the Type value travels separately as the frame's type byte.
    /// </summary>
    public abstract class AgentMessage
    {
        public abstract MessageType Type { get; }
        internal abstract void Write(BinaryWriter w);
    }

    // Planner service -> host, first frame after connecting.
    public sealed class HelloMessage : AgentMessage
    {
        /// <summary>
        /// Defaults to this build's AgentProtocol.Version, so the receiver can compare the peer's
        /// protocol version with its own.
        /// </summary>
        public int ProtocolVersion = AgentProtocol.Version;
        /// <summary>
        /// String fields default to "" because BinaryWriter.Write(string) throws on null.
        /// </summary>
        public string ServiceId = "";
        public List<string> Roles = new List<string>();
        public int Workers;
        public string CatalogVersion = "";
        public override MessageType Type => MessageType.Hello;

        internal override void Write(BinaryWriter w)
        {
            // BinaryWriter writes an int as 4 little-endian bytes and a string as a 7-bit-encoded
            // length followed by UTF-8 bytes; Read must follow the same sequence.
            w.Write(ProtocolVersion);
            w.Write(ServiceId);
            AgentProtocol.WriteStrings(w, Roles);
            w.Write(Workers);
            w.Write(CatalogVersion);
        }

        /// <summary>
        /// Object initializers run in textual order, so the fields are read in the same order Write
        /// emitted them.
        /// </summary>
        internal static HelloMessage Read(BinaryReader r) => new HelloMessage
        {
            ProtocolVersion = r.ReadInt32(),
            ServiceId = r.ReadString(),
            Roles = AgentProtocol.ReadStrings(r),
            Workers = r.ReadInt32(),
            CatalogVersion = r.ReadString(),
        };
    }

    // Host -> planner service, the answer to Hello.
    public sealed class WelcomeMessage : AgentMessage
    {
        public bool Accepted;
        public string Reason = "";
        public string Mode = "";
        public string HostId = "";
        public string CatalogVersion = "";
        public override MessageType Type => MessageType.Welcome;

        internal override void Write(BinaryWriter w)
        {
            // The same order as Read below: a one-byte bool, then four length-prefixed strings.
            w.Write(Accepted);
            w.Write(Reason);
            w.Write(Mode);
            w.Write(HostId);
            w.Write(CatalogVersion);
        }

        internal static WelcomeMessage Read(BinaryReader r) => new WelcomeMessage
        {
            Accepted = r.ReadBoolean(),
            Reason = r.ReadString(),
            Mode = r.ReadString(),
            HostId = r.ReadString(),
            CatalogVersion = r.ReadString(),
        };
    }

    /// <summary>
    /// One granted unit; Epoch is written as a 64-bit value and read back with ReadInt64.
    /// </summary>
    public sealed class UnitLease
    {
        public string Key = "";
        public string Role = "";
        public long Epoch;
    }

    // Host -> planner service: units leased to it and unit keys taken away.
    public sealed class AssignMessage : AgentMessage
    {
        public List<UnitLease> Granted = new List<UnitLease>();
        public List<string> Revoked = new List<string>();
        public override MessageType Type => MessageType.Assign;

        internal override void Write(BinaryWriter w)
        {
            // Written as an int count, then Key, Role and Epoch for each lease; a null Key or Role
            // throws inside Write.
            w.Write(Granted.Count);
            foreach (UnitLease lease in Granted)
            {
                w.Write(lease.Key);
                w.Write(lease.Role);
                w.Write(lease.Epoch);
            }
            AgentProtocol.WriteStrings(w, Revoked);
        }

        internal static AssignMessage Read(BinaryReader r)
        {
            var message = new AssignMessage();
            // The count written by Write(int) is read back through ReadCount, then each lease is
            // read inline in the order Write used.
            int n = AgentProtocol.ReadCount(r);
            for (int i = 0; i < n; i++)
                message.Granted.Add(new UnitLease { Key = r.ReadString(), Role = r.ReadString(), Epoch = r.ReadInt64() });
            message.Revoked = AgentProtocol.ReadStrings(r);
            return message;
        }
    }

    // The unit roles the partition directory hands out; compared without regard to case.
    public static class UnitRoles
    {
        /// <summary>
        /// Lookups ignore case, so Contains("Town") is true. The set is exposed only as
        /// IReadOnlySet, so callers cannot add roles through it.
        /// </summary>
        public static readonly IReadOnlySet<string> All =
            new HashSet<string>(new[] { "strategy", "independents", "town", "residents" }, StringComparer.OrdinalIgnoreCase);
    }
}
