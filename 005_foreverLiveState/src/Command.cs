/*
 * Defines the command identity and the envelope that carries a command across boundaries, with a
 * validation pass that bounds its size and checks its identity and dependency list. CommandId
 * wraps a Guid with value equality, ordering and a compact string form. CommandEnvelope holds
 * routing, epoch, sequence and payload fields and reports the first rule it breaks as an error
 * key.
 */
using System;
using System.Collections.Generic;

namespace forever.LiveState
{
    /// <summary>Stable command identity for duplicate suppression and replay.</summary>
    public readonly struct CommandId : IEquatable<CommandId>, IComparable<CommandId>
    {
        public readonly Guid Value;
        public CommandId(Guid value)
        {
            // Explicit construction rejects the empty Guid, but default(CommandId) still holds it,
            // so callers check IsEmpty rather than relying on this constructor.
            if (value == Guid.Empty) throw new ArgumentException("command_id_empty", nameof(value));
            Value = value;
        }
        public static CommandId New() => new CommandId(Guid.NewGuid());
        public bool IsEmpty => Value == Guid.Empty;
        public bool Equals(CommandId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is CommandId other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(CommandId other) => Value.CompareTo(other.Value);
        public static bool operator ==(CommandId a, CommandId b) => a.Equals(b);
        public static bool operator !=(CommandId a, CommandId b) => !a.Equals(b);
        public override string ToString() => Value.ToString("N");
    }

    /// <summary>Input command crossing the network, persistence, or migration boundary.</summary>
    public sealed class CommandEnvelope
    {
        public const ushort CurrentSchemaVersion = 1;
        public const int MaxDependencies = 16;
        public const int MaxPayloadBytes = 1_048_576;
        public const int MaxTypeKeyLength = 128;
        public const long MaxIssuedUtcTicks = 3_155_378_975_999_999_999L;

        public CommandId CommandId { get; set; }
        public ushort SchemaVersion { get; set; } = CurrentSchemaVersion;
        public Guid CorrelationId { get; set; }
        public Guid CausationId { get; set; }
        public EntityId Actor { get; set; }
        public EntityId Target { get; set; }
        public RegionId Region { get; set; }
        public ShardId SourceShard { get; set; }
        public ShardId TargetShard { get; set; }
        public AuthorityEpoch Epoch { get; set; }
        public Revision? ExpectedRevision { get; set; }
        public List<CommandId> Dependencies { get; } = new List<CommandId>();
        public string TypeKey { get; set; } = string.Empty;
        public byte[] Payload { get; set; } = Array.Empty<byte>();
        /// <summary>Per-session event sequence for ingress replay protection. Zero for unsequenced commands.</summary>
        public long SessionSequence { get; set; }
        /// <summary>Command creation time, independent of local ledger expiry timers.</summary>
        public long IssuedUtcTicks { get; set; }

        /// <summary>
        /// Returns null when every check passes, otherwise the key of the first failed check;
        /// checks run in source order, so a command with both a bad schema version and an empty id
        /// reports only schema_version_unsupported.
        /// </summary>
        public string Validate()
        {
            if (SchemaVersion != CurrentSchemaVersion) return "schema_version_unsupported";
            if (CommandId.IsEmpty) return "command_id_missing";
            if (string.IsNullOrEmpty(TypeKey) || TypeKey.Length > MaxTypeKeyLength) return "type_key_invalid";
            if (Payload == null) return "payload_missing";
            if (Payload.Length > MaxPayloadBytes) return "payload_too_large";
            if (Dependencies.Count > MaxDependencies) return "too_many_dependencies";
            // With at most 16 entries, the pairwise duplicate scan costs at most 120 comparisons;
            // for example, dependencies A, B, A pass at i = 0 and 1, then at i = 2 the inner loop
            // finds A at j = 0 and returns dependency_duplicate.
            for (int i = 0; i < Dependencies.Count; i++)
            {
                if (Dependencies[i].IsEmpty) return "dependency_id_missing";
                if (Dependencies[i] == CommandId) return "dependency_self";
                for (int j = 0; j < i; j++) if (Dependencies[j] == Dependencies[i]) return "dependency_duplicate";
            }
            if (SessionSequence < 0) return "session_sequence_negative";
            // IssuedUtcTicks must lie between zero and MaxIssuedUtcTicks inclusive;
            // ExpectedRevision, Epoch, Actor, Target and the shard ids are not checked here.
            if (IssuedUtcTicks < 0 || IssuedUtcTicks > MaxIssuedUtcTicks) return "issued_time_invalid";
            return null;
        }
    }
}
