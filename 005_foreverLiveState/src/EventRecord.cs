/*
 * Holds one event's position, ownership, causation, result revision and payload, and validates it
 * by returning the first broken rule as an error key, or null when all checks pass.
 */
using System;

namespace forever.LiveState
{
    /// <summary>One committed event in a shard's total order.</summary>
    public sealed class EventRecord
    {
        public const ushort CurrentSchemaVersion = 1;
        public const int MaxPayloadBytes = 4_194_304;
        public const int MaxTypeKeyLength = 128;

        public ushort SchemaVersion { get; set; } = CurrentSchemaVersion;
        public EventSequence Sequence { get; set; }
        public RegionId Region { get; set; }
        public ShardId Shard { get; set; }
        public AuthorityEpoch Epoch { get; set; }
        public CommandId CausationCommand { get; set; }
        public EntityId Entity { get; set; }
        public Revision ResultRevision { get; set; }
        public string TypeKey { get; set; } = string.Empty;
        public byte[] Payload { get; set; } = Array.Empty<byte>();
        public WorldTime WorldTime { get; set; }

        public string Validate()
        {
            if (SchemaVersion != CurrentSchemaVersion) return "schema_version_unsupported";
            // Sequence numbering starts at 1; zero and negative values are rejected.
            if (Sequence.Value <= 0) return "sequence_invalid";
            if (!Epoch.IsValid) return "epoch_invalid";
            if (Shard.IsEmpty) return "shard_missing";
            if (string.IsNullOrEmpty(TypeKey) || TypeKey.Length > MaxTypeKeyLength) return "type_key_invalid";
            if (Payload == null) return "payload_missing";
            // This payload limit is four times the command payload limit; CausationCommand,
            // Entity, Region, ResultRevision and WorldTime are not checked.
            if (Payload.Length > MaxPayloadBytes) return "payload_too_large";
            return null;
        }
    }
}
