/*
 * Records the outcome of one command with the shard, epoch, revision and event range it produced,
 * and can be copied so callers hold an instance separate from the stored one.
 */
namespace forever.LiveState
{
    /// <summary>Reply and replay record for one command. Payload bytes are excluded.</summary>
    public sealed class Receipt
    {
        public const ushort CurrentSchemaVersion = 1;
        public const int MaxReasonKeyLength = 128;

        public ushort SchemaVersion { get; set; } = CurrentSchemaVersion;
        public CommandId CommandId { get; set; }
        public CommandOutcome Outcome { get; set; }
        public ShardId Shard { get; set; }
        public AuthorityEpoch Epoch { get; set; }
        public Revision Revision { get; set; }
        public EventSequence FirstEvent { get; set; }
        public EventSequence LastEvent { get; set; }
        public string ReasonKey { get; set; } = string.Empty;
        public Durability Durability { get; set; }
        /// <summary>
        /// Accepted, Pending and Unknown count as not final; every other outcome is final.
        /// </summary>
        public bool IsFinal => Outcome != CommandOutcome.Accepted && Outcome != CommandOutcome.Pending && Outcome != CommandOutcome.Unknown;
        public Receipt Clone() => (Receipt)MemberwiseClone();

        /// <summary>
        /// A null reason key is stored as an empty string, so ReasonKey is never null when built
        /// here.
        /// </summary>
        public static Receipt For(CommandId id, CommandOutcome outcome, string reasonKey = "") => new Receipt
        {
            CommandId = id,
            Outcome = outcome,
            ReasonKey = reasonKey ?? string.Empty
        };
    }
}
