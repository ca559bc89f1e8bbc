/*
 * Builds a canonical byte encoding of a command envelope that includes a separate hash of its
 * payload, and hashes that encoding with SHA-256 to fingerprint the command. Fingerprints are
 * compared with a fixed-time equality check.
 */
using System;
using System.Security.Cryptography;

namespace forever.LiveState
{
    public static class CommandBinding
    {
        public const string Version = "forever.command-binding.v2";
        public const int HashBytes = 32;
        public static byte[] Canonical(CommandEnvelope command, ReadOnlySpan<byte> contentHash)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            if (contentHash.Length != HashBytes) throw new ArgumentException("content_hash_length", nameof(contentHash));
            var writer = new PayloadWriter(256 + 16 * command.Dependencies.Count);
            writer.String(Version);
            writer.I32(command.SchemaVersion);
            writer.Guid(command.CommandId.Value);
            writer.String(command.TypeKey);
            writer.Guid(command.CorrelationId);
            writer.Guid(command.CausationId);
            writer.I32(command.Dependencies.Count);
            var dependencies = new Guid[command.Dependencies.Count];
            for (int index = 0; index < dependencies.Length; index++) dependencies[index] = command.Dependencies[index].Value;
            // Dependency ids are sorted before writing, so two envelopes that list the same
            // dependencies in different orders encode identically.
            Array.Sort(dependencies, (left, right) => left.CompareTo(right));
            foreach (var dependency in dependencies) writer.Guid(dependency);
            writer.Entity(command.Actor);
            writer.Entity(command.Target);
            writer.Region(command.Region);
            // A null shard value is written as the empty string.
            writer.String(command.SourceShard.Value ?? string.Empty);
            writer.String(command.TargetShard.Value ?? string.Empty);
            writer.I64(command.Epoch.Value);
            // A presence flag precedes the value, so an absent expected revision, written as 0,
            // stays distinct from a revision of 0.
            writer.Bool(command.ExpectedRevision.HasValue);
            writer.I64(command.ExpectedRevision.HasValue ? command.ExpectedRevision.Value.Value : 0L);
            writer.I64(command.SessionSequence);
            writer.I64(command.IssuedUtcTicks);
            writer.Bytes(contentHash);
            return writer.ToArray();
        }

        public static byte[] Fingerprint(CommandEnvelope command)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            using (var sha = SHA256.Create())
            {
                // The payload is hashed first, with null treated as empty, and that 32-byte hash
                // is bound into the canonical bytes, which are then hashed again.
                byte[] payloadHash = sha.ComputeHash(command.Payload ?? Array.Empty<byte>());
                return sha.ComputeHash(Canonical(command, payloadHash));
            }
        }

        public static bool SameFingerprint(byte[] a, byte[] b)
        {
            // Null arrays or differing lengths give false before the fixed-time comparison runs.
            return a != null && b != null && a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
        }
    }
}
