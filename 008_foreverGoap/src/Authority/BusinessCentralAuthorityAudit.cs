/*
 * Validates a run-log snapshot, turns its three JSON configurations into canonical text and hashes
 * them, then posts one row to the service and accepts the result only when the stored row matches
 * every field. CreateAsync calls Normalize first, which does all validation, canonicalization,
 * hashing and timestamp truncation, and produces one NormalizedSnapshot. That snapshot is used
 * both to build the request body and to check the row the service returns, so what is sent and
 * what is verified cannot drift apart. When the service rejects the post with a conflict or bad
 * request, the existing row is fetched by run id, and a matching row still counts as success. The
 * caller receives a receipt holding the run id and a settings version derived from hashes of the
 * configuration identity.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap;
using forever.RuntimeSupport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority
{
    /// <summary>
    /// Input supplied by the caller. Every schema id, schema version, configuration and checkpoint
    /// defaults to empty, and Normalize rejects empty values, so each must be set before
    /// CreateAsync.
    /// </summary>
    public sealed class AuthorityRunLogSnapshot
    {
        public Guid RunId { get; set; }
        public DateTime StartedAtUtc { get; set; }
        /// <summary>
        /// This default already passes the 1 to 20 character check in Normalize.
        /// </summary>
        public string WorldSettingsCode { get; set; } = "DEFAULT";
        public int WorldSeed { get; set; }
        public int WipeGeneration { get; set; }
        public string WorldSchemaId { get; set; } = "";
        public string WorldSchemaVersion { get; set; } = "";
        /// <summary>
        /// Must be the text of a JSON object. Key order, whitespace and comments are removed before
        /// hashing, so two texts with the same content give the same hash.
        /// </summary>
        public string WorldConfigurationJson { get; set; } = "";
        public string GenerationSchemaId { get; set; } = "";
        public string GenerationSchemaVersion { get; set; } = "";
        public string GenerationConfigurationJson { get; set; } = "";
        public string SimulationSchemaId { get; set; } = "";
        public string SimulationSchemaVersion { get; set; } = "";
        public string SimulationConfigurationJson { get; set; } = "";
        /// <summary>Canonical base64 checkpoint of the restored world clock.</summary>
        public string WorldClockCheckpoint { get; set; } = "";
    }

    /// <summary>
    /// Returned by CreateAsync after the stored row has been confirmed to match the snapshot.
    /// </summary>
    public sealed class AuthorityRunLogReceipt
    {
        public Guid ServerRunId { get; set; }
        public string SettingsVersion { get; set; } = "";
        /// <summary>
        /// True only for exactly 64 lowercase hex characters, which is the shape Hash produces.
        /// Null gives false because null?.Length is not 64, and uppercase hex is also rejected.
        /// </summary>
        public static bool IsSettingsVersion(string value)
            => value?.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>Creates one immutable run log and verifies the service's stored identity and all configuration hashes.</summary>
    public sealed class BusinessCentralRunLogStore : IDisposable
    {
        /// <summary>
        /// Owned by this store and released in Dispose.
        /// </summary>
        private readonly BusinessCentralHttp http;
        private const int MaxConfigurationCharacters = 65_536;
        /// <summary>
        /// Generation configuration may reach 2,097,152 characters, while world and simulation
        /// configurations are limited to the default 65,536.
        /// </summary>
        private const int MaxGenerationConfigurationCharacters = 2_097_152;
        private const int MaxClockCheckpointCharacters = 2_048;
        /// <summary>
        /// Matched as substrings of a property name after non-alphanumerics are removed and letters
        /// are lowercased. For example, "API_Key" becomes "apikey" and "accessToken" contains
        /// "token".
        /// </summary>
        private static readonly string[] ForbiddenPropertyNameParts =
            { "password", "secret", "credential", "token", "apikey", "authorization", "connectionstring", "privatekey" };
        /// <summary>
        /// Used only when startedAt comes back as a string. Two formats end in a literal Z and two
        /// carry an offset. The F digits allow zero to seven fractional digits.
        /// </summary>
        private static readonly string[] TimestampFormats =
            { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
              "yyyy-MM-dd'T'HH:mm:sszzz", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz" };
        public BusinessCentralRunLogStore(BusinessCentralOptions options, HttpMessageHandler handler = null)
            => http = new BusinessCentralHttp(options, handler, false);

        public async Task<AuthorityRunLogReceipt> CreateAsync(AuthorityRunLogSnapshot snapshot, CancellationToken ct)
        {
            // Validation runs before any request is made, so an invalid snapshot sends nothing.
            var normalized = Normalize(snapshot);
            // The body carries each canonical configuration together with its hash, so every value
            // can be compared against the stored row.
            var body = new JObject
            {
                ["runId"] = normalized.RunId.ToString("D"),
                ["startedAt"] = normalized.StartedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                ["settingsVersion"] = normalized.SettingsVersion,
                ["worldSettingsCode"] = normalized.WorldSettingsCode,
                ["worldSeed"] = normalized.WorldSeed,
                ["wipeGeneration"] = normalized.WipeGeneration,
                ["worldSchemaId"] = normalized.WorldSchemaId,
                ["worldSchemaVersion"] = normalized.WorldSchemaVersion,
                ["worldConfigurationHash"] = normalized.WorldConfigurationHash,
                ["worldConfiguration"] = normalized.WorldConfiguration,
                ["generationSchemaId"] = normalized.GenerationSchemaId,
                ["generationSchemaVersion"] = normalized.GenerationSchemaVersion,
                ["generationConfigurationHash"] = normalized.GenerationConfigurationHash,
                ["generationConfiguration"] = normalized.GenerationConfiguration,
                ["simulationSchemaId"] = normalized.SimulationSchemaId,
                ["simulationSchemaVersion"] = normalized.SimulationSchemaVersion,
                ["simulationConfigurationHash"] = normalized.SimulationConfigurationHash,
                ["simulationConfiguration"] = normalized.SimulationConfiguration,
                ["worldClockCheckpoint"] = normalized.WorldClockCheckpoint
            };
            var response = await http.SendAsync(HttpMethod.Post, http.WorldPath + "authorityRunLogs",
                body, ct)
                .ConfigureAwait(false);
            try
            {
                // Any other failure status falls through to the same read and match used for a
                // created response. Only these two statuses trigger a lookup of the existing row.
                if (response.StatusCode is System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.BadRequest)
                {
                    // The service may reject a row that already exists under the same key.
                    // Probe the exact run by its stable identity.
                    using var existingResponse = await http.SendAsync(HttpMethod.Get, http.WorldPath + "authorityRunLogs(" + normalized.RunId.ToString("D") + ")", null, ct).ConfigureAwait(false);
                    // A retry with an identical snapshot returns the same receipt. A row with the
                    // same id but any differing field throws.
                    if (existingResponse.IsSuccessStatusCode)
                    {
                        var existing = await BusinessCentralHttp.ReadResponseAsync(existingResponse).ConfigureAwait(false);
                        if (Matches(existing, normalized)) return normalized.Receipt;
                        throw new InvalidDataException("The server-run id already belongs to a different immutable snapshot.");
                    }
                }
                // Success is not taken from the status code alone. The returned row must echo
                // every normalized field.
                var created = await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
                if (!Matches(created, normalized))
                    throw new InvalidDataException("Business Central did not confirm the complete server-run identity.");
                return normalized.Receipt;
            }
            finally { response?.Dispose(); }
        }

        /// <summary>
        /// Collects all checks and derived values in one place. It throws ArgumentException or
        /// ArgumentOutOfRangeException on the first invalid field, before any hashing.
        /// </summary>
        private static NormalizedSnapshot Normalize(AuthorityRunLogSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (snapshot.RunId == Guid.Empty) throw new ArgumentException("A unique server-run id is required.", nameof(snapshot));
            // A Local or Unspecified DateTime is rejected even when its clock value happens to be
            // UTC.
            if (snapshot.StartedAtUtc.Kind != DateTimeKind.Utc) throw new ArgumentException("The run start time must be UTC.", nameof(snapshot));
            if (string.IsNullOrWhiteSpace(snapshot.WorldSettingsCode) || snapshot.WorldSettingsCode.Length > 20)
                throw new ArgumentException("A world settings code of 1 to 20 characters is required.", nameof(snapshot));
            // WorldSeed accepts any int, including negative values. Only the wipe generation is
            // bounded.
            if (snapshot.WipeGeneration < 0) throw new ArgumentOutOfRangeException(nameof(snapshot), "Wipe generation cannot be negative.");
            string worldSchemaId = Required(snapshot.WorldSchemaId, 100, nameof(snapshot.WorldSchemaId));
            string worldSchemaVersion = Required(snapshot.WorldSchemaVersion, 50, nameof(snapshot.WorldSchemaVersion));
            string generatorSchemaId = Required(snapshot.GenerationSchemaId, 100, nameof(snapshot.GenerationSchemaId));
            string generatorSchemaVersion = Required(snapshot.GenerationSchemaVersion, 50, nameof(snapshot.GenerationSchemaVersion));
            string simulationSchemaId = Required(snapshot.SimulationSchemaId, 100, nameof(snapshot.SimulationSchemaId));
            string simulationSchemaVersion = Required(snapshot.SimulationSchemaVersion, 50, nameof(snapshot.SimulationSchemaVersion));
            string worldConfiguration = CanonicalConfiguration(snapshot.WorldConfigurationJson, nameof(snapshot.WorldConfigurationJson));
            string generatorConfiguration = CanonicalConfiguration(snapshot.GenerationConfigurationJson, nameof(snapshot.GenerationConfigurationJson), MaxGenerationConfigurationCharacters);
            string simulationConfiguration = CanonicalConfiguration(snapshot.SimulationConfigurationJson, nameof(snapshot.SimulationConfigurationJson));
            // The length limit is checked before decoding, so an oversized checkpoint is never
            // decoded.
            if (string.IsNullOrWhiteSpace(snapshot.WorldClockCheckpoint) || snapshot.WorldClockCheckpoint.Length > MaxClockCheckpointCharacters)
                throw new ArgumentException("A bounded checkpoint of the restored world clock is required.", nameof(snapshot.WorldClockCheckpoint));
            ValidateCheckpoint(snapshot.WorldClockCheckpoint);
            string worldHash = Hash(worldConfiguration), generationHash = Hash(generatorConfiguration), simulationHash = Hash(simulationConfiguration);
            // The identity leaves out the run id, start time, checkpoint and raw configuration
            // text. Two runs with equal settings and equal configuration hashes therefore get the
            // same settings version.
            var identity = new JObject
            {
                ["worldSettingsCode"] = snapshot.WorldSettingsCode,
                ["worldSeed"] = snapshot.WorldSeed,
                ["wipeGeneration"] = snapshot.WipeGeneration,
                ["worldSchemaId"] = worldSchemaId,
                ["worldSchemaVersion"] = worldSchemaVersion,
                ["worldConfigurationHash"] = worldHash,
                ["generationSchemaId"] = generatorSchemaId,
                ["generationSchemaVersion"] = generatorSchemaVersion,
                ["generationConfigurationHash"] = generationHash,
                ["simulationSchemaId"] = simulationSchemaId,
                ["simulationSchemaVersion"] = simulationSchemaVersion,
                ["simulationConfigurationHash"] = simulationHash
            };
            // The identity is canonicalized before hashing, so the order in which properties were
            // added does not affect the 64-hex-character result.
            string settingsVersion = Hash(Canonicalize(identity).ToString(Formatting.None));
            // Truncated here so the body and the later comparison use the same instant.
            var boundStartedAt = ToBusinessCentralInstant(snapshot.StartedAtUtc);
            return new NormalizedSnapshot
            {
                RunId = snapshot.RunId,
                StartedAtUtc = boundStartedAt,
                SettingsVersion = settingsVersion,
                WorldSettingsCode = snapshot.WorldSettingsCode,
                WorldSeed = snapshot.WorldSeed,
                WipeGeneration = snapshot.WipeGeneration,
                WorldSchemaId = worldSchemaId,
                WorldSchemaVersion = worldSchemaVersion,
                WorldConfigurationHash = worldHash,
                WorldConfiguration = worldConfiguration,
                GenerationSchemaId = generatorSchemaId,
                GenerationSchemaVersion = generatorSchemaVersion,
                GenerationConfigurationHash = generationHash,
                GenerationConfiguration = generatorConfiguration,
                SimulationSchemaId = simulationSchemaId,
                SimulationSchemaVersion = simulationSchemaVersion,
                SimulationConfigurationHash = simulationHash,
                SimulationConfiguration = simulationConfiguration,
                WorldClockCheckpoint = snapshot.WorldClockCheckpoint,
                Receipt = new AuthorityRunLogReceipt { ServerRunId = snapshot.RunId, SettingsVersion = settingsVersion }
            };
        }

        /// <summary>
        /// Returns compact JSON with sorted keys. Empty, whitespace-only or oversized input is
        /// rejected before parsing.
        /// </summary>
        private static string CanonicalConfiguration(string value, string name, int maxCharacters = MaxConfigurationCharacters)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > maxCharacters)
                throw new ArgumentException($"Configuration must be a nonempty JSON object of at most {maxCharacters} characters.", name);
            JObject configuration;
            try
            {
                // A duplicate key raises an error instead of silently keeping one value. Comments
                // are skipped, so they never reach the canonical text or the hash.
                configuration = JObject.Parse(value, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error, CommentHandling = CommentHandling.Ignore });
            }
            catch (JsonException exception)
            {
                throw new ArgumentException("Configuration must be valid JSON.", name, exception);
            }
            // Checks the parsed tree before canonicalization, so no configuration containing a
            // forbidden name is hashed or sent.
            RejectCredentialProperties(configuration, name);
            return Canonicalize(configuration).ToString(Formatting.None);
        }

        /// <summary>
        /// Requires input that decodes to at least one byte and re-encodes to exactly the same
        /// string. For example, "AAE=" passes, but "AA E=" decodes to the same bytes and fails the
        /// re-encoding comparison.
        /// </summary>
        private static void ValidateCheckpoint(string value)
        {
            try
            {
                var decoded = Convert.FromBase64String(value);
                if (decoded.Length == 0 || Convert.ToBase64String(decoded) != value) throw new FormatException();
            }
            catch (FormatException exception)
            {
                throw new ArgumentException("The restored world-clock checkpoint must be nonempty canonical base64.", nameof(value), exception);
            }
        }

        /// <summary>
        /// Walks objects and arrays recursively. Only property names are inspected, never values,
        /// so a forbidden word inside a string value is allowed.
        /// </summary>
        private static void RejectCredentialProperties(JToken token, string name)
        {
            if (token is JObject objectValue)
            {
                foreach (var property in objectValue.Properties())
                {
                    // For example, "Client_Secret" becomes "clientsecret", which contains
                    // "secret".
                    string comparable = new string(property.Name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
                    if (ForbiddenPropertyNameParts.Any(comparable.Contains))
                        throw new ArgumentException("Run-log configuration cannot contain credentials or secret material.", name);
                    RejectCredentialProperties(property.Value, name);
                }
                return;
            }
            if (token is JArray arrayValue)
            {
                foreach (var item in arrayValue) RejectCredentialProperties(item, name);
            }
        }

        /// <summary>
        /// Returns a new tree with object properties sorted by ordinal name at every depth. Array
        /// element order is kept, and scalars are deep-cloned, so the input tree is never modified.
        /// </summary>
        private static JToken Canonicalize(JToken token)
        {
            if (token is JObject objectValue)
                return new JObject(objectValue.Properties()
                    .OrderBy(property => property.Name, StringComparer.Ordinal)
                    .Select(property => new JProperty(property.Name, Canonicalize(property.Value))));
            if (token is JArray arrayValue)
                return new JArray(arrayValue.Select(Canonicalize));
            return token.DeepClone();
        }

        private static string Required(string value, int maxLength, string name)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > maxLength)
                throw new ArgumentException($"Value must contain 1 to {maxLength} characters.", name);
            return value;
        }

        /// <summary>
        /// SHA-256 over the UTF-8 bytes, written as 64 lowercase hex characters. This is the format
        /// IsSettingsVersion accepts.
        /// </summary>
        private static string Hash(string value)
        {
            using var sha = SHA256.Create();
            return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Every field must be present with the expected JSON type. A missing field, a number
        /// stored as a string, or a string stored as a number makes the match fail. The run id is
        /// parsed with Guid.TryParse, so differences in letter case or GUID formatting are
        /// tolerated.
        /// </summary>
        private static bool Matches(JObject row, NormalizedSnapshot expected)
            => row["runId"] is JValue runId && runId.Type == JTokenType.String && Guid.TryParse((string)runId.Value, out var actualRunId)
               && actualRunId == expected.RunId && MatchesStartedAt(row["startedAt"], expected.StartedAtUtc) && SameText(row, "settingsVersion", expected.SettingsVersion)
               && SameText(row, "worldSettingsCode", expected.WorldSettingsCode) && SameInt(row, "worldSeed", expected.WorldSeed)
               && SameInt(row, "wipeGeneration", expected.WipeGeneration) && SameText(row, "worldSchemaId", expected.WorldSchemaId)
               && SameText(row, "worldSchemaVersion", expected.WorldSchemaVersion) && SameText(row, "worldConfigurationHash", expected.WorldConfigurationHash)
               && SameText(row, "worldConfiguration", expected.WorldConfiguration) && SameText(row, "generationSchemaId", expected.GenerationSchemaId)
               && SameText(row, "generationSchemaVersion", expected.GenerationSchemaVersion) && SameText(row, "generationConfigurationHash", expected.GenerationConfigurationHash)
               && SameText(row, "generationConfiguration", expected.GenerationConfiguration) && SameText(row, "simulationSchemaId", expected.SimulationSchemaId)
               && SameText(row, "simulationSchemaVersion", expected.SimulationSchemaVersion) && SameText(row, "simulationConfigurationHash", expected.SimulationConfigurationHash)
               && SameText(row, "simulationConfiguration", expected.SimulationConfiguration) && SameText(row, "worldClockCheckpoint", expected.WorldClockCheckpoint);

        /// <summary>
        /// Requires a string token and compares it ordinally, so letter case and whitespace must
        /// match exactly.
        /// </summary>
        private static bool SameText(JObject row, string name, string expected)
            => row[name] is JValue value && value.Type == JTokenType.String && string.Equals((string)value.Value, expected, StringComparison.Ordinal);

        /// <summary>
        /// Only an Integer token counts. The value is parsed as a long before comparing, so a
        /// stored number outside the int range is a mismatch rather than a conversion error.
        /// </summary>
        private static bool SameInt(JObject row, string name, int expected)
            => row[name] is JValue value && value.Type == JTokenType.Integer
               && long.TryParse(Convert.ToString(value.Value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var actual) && actual == expected;

        /// <summary>
        /// 10 ms is 100,000 ticks, so the remainder modulo 100,000 is removed. For example,
        /// 12:00:00.1234567 becomes 12:00:00.1200000.
        /// </summary>
        private static DateTime ToBusinessCentralInstant(DateTime utc)
        {
            long ticks = utc.Ticks - utc.Ticks % (TimeSpan.TicksPerMillisecond * 10);
            return new DateTime(ticks, DateTimeKind.Utc);
        }
        /// <summary>
        /// Accepts the returned instant as a DateTime with a known kind, a DateTimeOffset, or a
        /// string in one of the TimestampFormats. Anything else is a mismatch.
        /// </summary>
        private static bool MatchesStartedAt(JToken token, DateTime expected)
        {
            if (!(token is JValue value))
                return false;
            DateTimeOffset actual;
            switch (value.Value)
            {
                // An Unspecified DateTime fails this guard and every later case, so it reaches the
                // default branch and returns false.
                case DateTime date when date.Kind != DateTimeKind.Unspecified:
                    actual = new DateTimeOffset(date);
                    break;
                case DateTimeOffset offset:
                    actual = offset;
                    break;
                // The quoted Z formats carry no offset once parsed, so AssumeUniversal makes them
                // UTC. AdjustToUniversal normalizes the offset formats to UTC.
                case string text when DateTimeOffset.TryParseExact(text, TimestampFormats,
                        CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed):
                    actual = parsed;
                    break;
                default:
                    return false;
            }
            // The stored instant may come back in any local representation,
            // but the represented UTC instant must match to the millisecond.
            var expectedTicks = expected.Ticks - expected.Ticks % TimeSpan.TicksPerMillisecond;
            // The expected value is already a whole 10 ms step, so truncating it to the
            // millisecond leaves it unchanged. A returned instant that has any sub-millisecond
            // ticks fails to match.
            return actual.UtcDateTime.Ticks == expectedTicks;
        }

        /// <summary>
        /// Releases the HTTP helper created in the constructor.
        /// </summary>
        public void Dispose() => http.Dispose();

        /// <summary>
        /// Validated and canonical values shared by the request body, the match check and the
        /// receipt.
        /// </summary>
        private sealed class NormalizedSnapshot
        {
            public Guid RunId { get; set; }
            public DateTime StartedAtUtc { get; set; }
            public string SettingsVersion { get; set; } = "";
            public string WorldSettingsCode { get; set; } = "";
            public int WorldSeed { get; set; }
            public int WipeGeneration { get; set; }
            public string WorldSchemaId { get; set; } = "";
            public string WorldSchemaVersion { get; set; } = "";
            public string WorldConfigurationHash { get; set; } = "";
            public string WorldConfiguration { get; set; } = "";
            public string GenerationSchemaId { get; set; } = "";
            public string GenerationSchemaVersion { get; set; } = "";
            public string GenerationConfigurationHash { get; set; } = "";
            public string GenerationConfiguration { get; set; } = "";
            public string SimulationSchemaId { get; set; } = "";
            public string SimulationSchemaVersion { get; set; } = "";
            public string SimulationConfigurationHash { get; set; } = "";
            public string SimulationConfiguration { get; set; } = "";
            public string WorldClockCheckpoint { get; set; } = "";
            /// <summary>
            /// Built by Normalize from the same run id and settings version that are sent in the
            /// body.
            /// </summary>
            public AuthorityRunLogReceipt Receipt { get; set; } = new AuthorityRunLogReceipt();
        }
    }

    /// <summary>
    /// Plain data holder; it has no behavior of its own and is not used by the run-log store.
    /// </summary>
    public sealed class SettingDocumentRecord
    {
        public string Id { get; set; } = "";
        public string Scope { get; set; } = "";
        public string Owner { get; set; } = "";
        public string Name { get; set; } = "";
        public int Revision { get; set; }
        public string Content { get; set; } = "";
        public string ContentHash { get; set; } = "";
        public string ChangedBy { get; set; } = "";
        public string ETag { get; set; } = "";
    }

}
