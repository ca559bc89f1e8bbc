/*
 * Wraps another ISettlementStore so that each snapshot is written durably to a local journal file
 * before the inner store sees it, and replays a leftover journal into the inner store on Load.
 * Save journals the whole snapshot, hands a clone to the inner store outside the state lock, then
 * deletes the journal only if no Checkpoint replaced it meanwhile; Checkpoint writes only the
 * journal and may append component delta frames after the base. The journal is either a legacy
 * single JSON document, used for revision 0, or a binary write-ahead log of checksummed,
 * commit-marked frames, and both are read through strict character and token filters. Two locks
 * split the work: saveGate serializes Load, Save, Discard and Dispose, while gate guards the
 * journal fields and is the only lock Checkpoint takes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace forever.Goap.Agents;

/// <summary>
/// Adds a durable replay boundary before an already complete save starts. Reads may recover a
/// pending journal; old or incompatible journals are neither accepted nor deleted here.
/// </summary>
public sealed class JournaledSettlementStore :
    ISettlementStore, IWorldCommandReceiptArchiveProvider, IDisposable
{
    /// <summary>Legacy whole-snapshot journal.</summary>
    private sealed class Journal
    {
        /// <summary>
        /// Must be present and equal to FormatVersion; the converter accepts only an integer token
        /// in 32-bit range, so 1.0 or "1" fails instead of being coerced.
        /// </summary>
        [JsonProperty(Required = Required.Always), JsonConverter(typeof(HeaderIntegerConverter))]
        public int Version;
        /// <summary>
        /// Compared with the store's worldSeed by Load and EnsureInitialized; a mismatch throws and
        /// leaves the file where it is.
        /// </summary>
        [JsonProperty(Required = Required.Always), JsonConverter(typeof(HeaderIntegerConverter))]
        public int WorldSeed;
        /// <summary>
        /// Required.Always makes a missing or null snapshot a deserialization error; ReadLegacy
        /// also rejects a negative revision.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public AgentWorldSnapshot Snapshot = new();
    }

    /// <summary>Reads legacy journal header fields only as 32-bit JSON integers.</summary>
    private sealed class HeaderIntegerConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(int);
        public override bool CanWrite => false;
        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) =>
            throw new NotSupportedException();
        public override object? ReadJson(JsonReader reader,
            Type objectType, object? existingValue, JsonSerializer serializer)
        {
            // Integers that fit a long arrive as long; floats, strings, nulls and values beyond
            // long fail the pattern match. Example: 4294967296 is a long above int.MaxValue and is
            // rejected rather than wrapped.
            if (reader.TokenType != Newtonsoft.Json.JsonToken.Integer || reader.Value is not long value ||
                value < int.MinValue || value > int.MaxValue)
                throw new JsonSerializationException("Journal header requires a 32-bit JSON integer.");
            return (int)value;
        }
    }

    /// <summary>Legacy delta frame payload.</summary>
    private sealed class Delta
    {
        /// <summary>
        /// Must equal the revision of the snapshot rebuilt so far; ApplyDelta rejects the frame
        /// otherwise.
        /// </summary>
        public long PreviousRevision;
        public double SavedHours;
        /// <summary>
        /// In legacy frames settlements and buildings are whole lists that replace the previous
        /// ones outright.
        /// </summary>
        public List<SettlementRecord> Settlements = null!;
        public List<BuildingRecord> Buildings = null!;
        public List<PendingWorldAction> PendingWorldActions = null!;
        public List<MigrationArrivalRecord> MigrationArrivals = null!;
        /// <summary>
        /// Patched against the prior list by identity through Apply; a null Changes object makes
        /// replay fail as incomplete.
        /// </summary>
        public Changes<ResidentRecord, Guid> Residents = null!;
        public Changes<ResidentActionStateRecord, Guid> Actions = null!;
        public Changes<WorldCommandReceipt, Guid> Receipts = null!;
        /// <summary>
        /// When null, the rebuilt snapshot gets no scheduler from the previous state.
        /// </summary>
        public QueueDelta? Scheduler;
    }

    /// <summary>
    /// Scheduler scalars are copied as they are; only the events are patched by identity.
    /// </summary>
    private sealed class QueueDelta
    {
        public int SchemaVersion;
        public long LastRevision;
        public double SimulationTimeHours;
        public Changes<SimulationEventSnapshot, string> Events = null!;
    }

    /// <summary>unchanged old order, per-id deletes, and uniquely identified record upserts.</summary>
    private sealed class Changes<T, TKey>
    {
        /// <summary>
        /// When set, the full list of surviving identities in their new order; when null the old
        /// order is kept and no identity may be added or deleted.
        /// </summary>
        public List<TKey>? Order;
        public List<TKey> Deletes = [];
        public List<T> Upserts = [];
    }

    /// <summary>Component-scoped delta frame payload.</summary>
    private sealed class DeltaV2
    {
        public long PreviousRevision;
        public double SavedHours;
        /// <summary>
        /// Unlike legacy frames, settlements and buildings are diffed per identity here.
        /// </summary>
        public ChangesV2<SettlementRecord, Guid> Settlements = null!;
        public ChangesV2<BuildingRecord, Guid> Buildings = null!;
        /// <summary>
        /// Pending world actions and migration arrivals are still written whole in every frame.
        /// </summary>
        public List<PendingWorldAction> PendingWorldActions = null!;
        public List<MigrationArrivalRecord> MigrationArrivals = null!;
        public ChangesV2<ResidentRecord, Guid> Residents = null!;
        public ChangesV2<ResidentActionStateRecord, Guid> Actions = null!;
        public ChangesV2<WorldCommandReceipt, Guid> Receipts = null!;
        /// <summary>
        /// Null when the newer snapshot had no scheduler.
        /// </summary>
        public QueueDeltaV2? Scheduler;
    }

    private sealed class QueueDeltaV2
    {
        public int SchemaVersion;
        public long LastRevision;
        public double SimulationTimeHours;
        public ChangesV2<SimulationEventSnapshot, string> Events = null!;
    }

    /// <summary>
    /// Append adds new identities after the surviving rows; Order otherwise replaces the whole order.
    /// </summary>
    private sealed class ChangesV2<T, TKey>
    {
        /// <summary>
        /// Replaces the whole order and may place new identities anywhere; Apply rejects it when
        /// Append is also set.
        /// </summary>
        public List<TKey>? Order;
        /// <summary>
        /// True when upserts for new identities follow the surviving rows; Apply requires such a
        /// change to delete or add at least one identity.
        /// </summary>
        public bool Append;
        public List<TKey> Deletes = [];
        public List<T> Upserts = [];
    }

    /// <summary>Read-only view limited to a byte count of the underlying stream.</summary>
    private sealed class SegmentStream : Stream
    {
        private readonly Stream innerStream;
        private long remaining;
        /// <summary>
        /// remaining starts at the byte budget and counts down; reading starts at the inner
        /// stream's current position, and disposing this wrapper leaves the inner stream open.
        /// </summary>
        public SegmentStream(Stream stream, long length) { innerStream = stream; remaining = length; }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Caps each request at what is left, so once remaining is 0 the inner Read is asked
            // for 0 bytes and callers see end of stream. Example: a 29-byte header plus a 100-byte
            // payload gives 129, and hashing stops at the payload's last byte.
            var read = innerStream.Read(buffer, offset, (int)Math.Min(count, remaining));
            remaining -= read;
            return read;
        }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>Rejects non-strict JSON characters and numbers as they are read.</summary>
    private sealed class StrictJournalTextReader(TextReader source) : TextReader
    {
        private readonly TextReader source = source;
        /// <summary>
        /// True between an opening and closing double quote; inside a string only control
        /// characters and escapes are checked.
        /// </summary>
        private bool quoted;
        /// <summary>
        /// Set after a backslash so the next character, including a quote, is consumed as escaped.
        /// </summary>
        private bool escaped;
        /// <summary>
        /// Last non-whitespace character seen outside strings, used to spot a comma directly before
        /// a closing bracket.
        /// </summary>
        private char previous;
        /// <summary>
        /// Number scanner state: 0 outside a number, 1 after a minus, 2 after a leading zero, 3 in
        /// integer digits, 4 right after the decimal point, 5 in fraction digits, 6 right after e
        /// or E, 7 after the exponent sign, 8 in exponent digits. States 1, 4, 6 and 7 still need a
        /// digit, so a number may not end there.
        /// </summary>
        private int numberState;
        public override int Peek() => source.Peek();
        public override int Read()
        {
            // End of input (-1) still closes an open number, so text ending in "1." fails here.
            var value = source.Read();
            if (value < 0) EndNumber(); else Validate((char)value);
            return value;
        }
        public override int Read(char[] buffer, int index, int count)
        {
            // Peek passes through unchecked; characters are validated only when actually consumed
            // through one of the Read overloads.
            var read = source.Read(buffer, index, count);
            for (var i = index; i < index + read; i++) Validate(buffer[i]);
            if (read == 0) EndNumber();
            return read;
        }
        private void Validate(char value)
        {
            if (quoted)
            {
                // JSON forbids raw characters below U+0020 inside strings.
                if (value < 0x20)
                    throw new Newtonsoft.Json.JsonReaderException("Unescaped control character in journal string.");
                if (escaped) escaped = false;
                else if (value == '\\') escaped = true;
                else if (value == '"') quoted = false;
            }
            else
            {
                if (numberState != 0)
                {
                    var digit = value is >= '0' and <= '9';
                    switch (numberState)
                    {
                        // A minus must be followed by a digit; a leading 0 moves to state 2, where
                        // another digit is an error, so "-01" and "007" fail.
                        case 1: if (!digit) InvalidNumber(); numberState = value == '0' ? 2 : 3; return;
                        case 2 or 3:
                            // After integer digits a dot starts a fraction and e or E an exponent;
                            // any other character ends the number.
                            if (digit) { if (numberState == 2) InvalidNumber(); return; }
                            if (value == '.') { numberState = 4; return; }
                            if (value is 'e' or 'E') { numberState = 6; return; }
                            break;
                        // Both the fraction and the exponent need at least one digit: "1."
                        // followed by "e", or "1e+" followed by "]", fails.
                        case 4 or 7: if (!digit) InvalidNumber(); numberState = numberState == 4 ? 5 : 8; return;
                        case 5: if (digit) return; if (value is 'e' or 'E') { numberState = 6; return; } break;
                        // The exponent may carry one sign; "1e5", "1e+5" and "1e-5" pass, while
                        // "1e" followed by "," does not.
                        case 6: if (value is '+' or '-') { numberState = 7; return; } if (!digit) InvalidNumber(); numberState = 8; return;
                        case 8: if (digit) return; break;
                    }
                    // Reached only when the character cannot extend the number; it must then be a
                    // comma, a closing bracket or JSON whitespace, so "12x" or "1-" fails. The
                    // same character then falls through to the checks below.
                    EndNumber();
                    if (value is not ',' and not ']' and not '}' and not (' ' or '\t' or '\r' or '\n')) InvalidNumber();
                }
                if (value == '"') quoted = true;
                else if (value is '\'' or '/' or '+' or '.' or 'N' or 'I') throw new Newtonsoft.Json.JsonReaderException("Non-JSON syntax in journal.");
                else if (value == '-' || value is >= '0' and <= '9') numberState = value == '-' ? 1 : value == '0' ? 2 : 3;
                else if ((value is '}' or ']') && previous == ',') throw new Newtonsoft.Json.JsonReaderException("Trailing comma in journal.");
                else if (char.IsWhiteSpace(value) && value is not (' ' or '\t' or '\r' or '\n'))
                    throw new Newtonsoft.Json.JsonReaderException("Non-JSON whitespace in journal.");
                // Whitespace is not recorded, which is what lets the trailing comma check see
                // through it.
                if (value is not (' ' or '\t' or '\r' or '\n')) previous = value;
            }
        }
        private void EndNumber()
        {
            // Called at end of input and when a terminator closes a number; a number cut off in a
            // state that still needs a digit throws.
            if (numberState is 1 or 4 or 6 or 7) InvalidNumber();
            numberState = 0;
        }
        private static void InvalidNumber() =>
            throw new Newtonsoft.Json.JsonReaderException("Invalid JSON number in journal.");
    }

    /// <summary>
    /// Adds structural checks on top of the character filter: truncation of the root value,
    /// duplicate or non-double-quoted property names, non-finite floats and Json.NET-only tokens.
    /// </summary>
    private sealed class JournalJsonReader : JsonTextReader
    {
        private bool started;
        private bool complete;
        /// <summary>
        /// Property names seen per nesting depth; a fresh set is installed each time an object
        /// starts, so sibling objects at the same depth don't share names.
        /// </summary>
        private readonly Dictionary<int, HashSet<string>> properties = new();
        public JournalJsonReader(TextReader reader)
            : base(new StrictJournalTextReader(reader)) { }
        public override bool Read()
        {
            if (!base.Read())
            {
                // An end of input after the root value opened but before it closed is treated as
                // truncation rather than a clean end.
                if (started && !complete) throw new Newtonsoft.Json.JsonReaderException("Truncated journal JSON.");
                return false;
            }
            switch (TokenType)
            {
                case Newtonsoft.Json.JsonToken.StartObject:
                    // Properties of an object opened at Depth d are reported at Depth d + 1, so
                    // the set is stored under that key.
                    properties[Depth + 1] = new(StringComparer.OrdinalIgnoreCase);
                    if (Depth == 0) started = true; break;
                case Newtonsoft.Json.JsonToken.StartArray:
                    if (Depth == 0) started = true; break;
                case Newtonsoft.Json.JsonToken.EndObject:
                case Newtonsoft.Json.JsonToken.EndArray:
                    // Closing a container at depth 0 marks the root value complete.
                    if (Depth == 0) complete = true; break;
                case Newtonsoft.Json.JsonToken.PropertyName:
                    if (QuoteChar != '"')
                        throw new Newtonsoft.Json.JsonReaderException("Journal properties must be JSON strings.");
                    // Names are compared ignoring case, so "Id" and "id" in one object count as a
                    // duplicate.
                    if (!properties[Depth].Add((string)Value!))
                        throw new Newtonsoft.Json.JsonReaderException("Duplicate journal property.");
                    break;
                // Non-finite doubles are rejected at token level as well as at character level.
                case Newtonsoft.Json.JsonToken.Float:
                    if (Value is double number && (double.IsNaN(number) || double.IsInfinity(number)))
                        throw new Newtonsoft.Json.JsonReaderException("Non-JSON numeric literal in journal.");
                    break;
                // Constructors, comments and undefined are Json.NET extensions that standard JSON
                // does not have.
                case Newtonsoft.Json.JsonToken.StartConstructor or Newtonsoft.Json.JsonToken.Comment or Newtonsoft.Json.JsonToken.Undefined:
                    throw new Newtonsoft.Json.JsonReaderException("Non-JSON content in journal.");
            }
            return true;
        }
    }

    /// <summary>
    /// Legacy journal documents must carry exactly this version; the WAL path also stamps it on the
    /// Journal records it returns.
    /// </summary>
    private const int FormatVersion = 1;
    /// <summary>
    /// Marks a WAL file; Read picks the WAL reader when the first byte matches this magic's first
    /// byte, otherwise the legacy JSON reader.
    /// </summary>
    private static readonly byte[] WalMagic = Encoding.ASCII.GetBytes("FGWAL002");
    /// <summary>
    /// Header layout: sequence (8 bytes), world seed (4), revision (8), frame kind (1), payload
    /// length (8), 29 bytes in total. Each frame then holds the JSON payload, a 32-byte SHA-256
    /// over header and payload, and the 4-byte commit marker.
    /// </summary>
    private const int FrameHeaderBytes = 8 + 4 + 8 + 1 + 8;
    /// <summary>
    /// Only the first frame may be a base, and every later frame must be a delta of kind 1 or 2.
    /// Only kind 2 is written; kind 1 frames are still replayed.
    /// </summary>
    private const byte BaseFrame = 0, LegacyDeltaFrame = 1, ComponentDeltaFrame = 2;
    private const uint FrameCommit = 0x324C4157; // "WAL2"
    /// <summary>
    /// After this many delta frames, or once the file reaches MaxWalBytes, Stage writes a fresh
    /// base instead of appending. Example: with 128 deltas present, the next Checkpoint rewrites
    /// the file as one base frame.
    /// </summary>
    private const int MaxDeltaFrames = 128;
    private const long MaxWalBytes = 64L * 1024L * 1024L;
    /// <summary>
    /// SHA-256 of each frame this writer wrote or last fully read, in file order; a validate-only
    /// reread requires the file's frames to match them one for one.
    /// </summary>
    private List<byte[]> validatedFrameHashes = [];
    /// <summary>
    /// One shared resolver instance, so contracts are built once per type and reused by every WAL
    /// serializer.
    /// </summary>
    private static readonly IContractResolver WalContracts = new RequiredWalContracts();
    /// <summary>Rejects JSON nulls on required value fields without mutating shared contract cache.</summary>
    private sealed class RequiredWalContracts : DefaultContractResolver
    {
        /// <summary>
        /// Makes every member required to be present: non-nullable value types may not be null
        /// either, everything else may be null. Example: a WAL object missing SnapshotRevision, or
        /// holding "SnapshotRevision": null, fails to deserialize. WorkCreditSeconds on
        /// ResidentSimulationState is the single member allowed to be absent.
        /// </summary>
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var properties = base.CreateProperties(type, memberSerialization);
            foreach (var property in properties)
                property.Required = property.PropertyType.IsValueType &&
                                    Nullable.GetUnderlyingType(property.PropertyType) is null
                    ? Required.Always : Required.AllowNull;
            foreach (var property in properties)
                if (type == typeof(ResidentSimulationState) && property.UnderlyingName == "WorkCreditSeconds")
                    property.Required = Required.Default;
            return properties;
        }
    }
    /// <summary>Reads WAL booleans without Json.NET's string conversion.</summary>
    private sealed class WalBooleanConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(bool);
        public override bool CanWrite => false;
        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) =>
            throw new NotSupportedException();
        public override object? ReadJson(JsonReader reader,
            Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType != Newtonsoft.Json.JsonToken.Boolean || reader.Value is not bool value)
                throw new JsonSerializationException("WAL requires a JSON boolean.");
            return value;
        }
    }
    /// <summary>
    /// Writes a cached raw payload for a resident state when one is available; otherwise
    /// serializes the state through the fallback serializer.
    /// </summary>
    private sealed class CachedStateConverter : JsonConverter
    {
        /// <summary>
        /// Returns prepared JSON for a state, or null to serialize it normally.
        /// </summary>
        private readonly Func<ResidentSimulationState, string?> cachedPayload;
        private readonly JsonSerializer fallback;
        public CachedStateConverter(Func<ResidentSimulationState, string?> cachedPayload,
            JsonSerializer fallback)
        { this.cachedPayload = cachedPayload; this.fallback = fallback; }
        public override bool CanConvert(Type objectType) => objectType == typeof(ResidentSimulationState);
        public override bool CanRead => false;
        public override object? ReadJson(JsonReader reader,
            Type objectType, object? existingValue, JsonSerializer serializer) => throw new NotSupportedException();
        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            var state = (ResidentSimulationState)value!;
            // The cache is consulted only when no global JsonConvert.DefaultSettings is installed.
            // The fallback is a separate WalSerializer without this converter, so serializing
            // through it does not re-enter this method.
            var payload = JsonConvert.DefaultSettings is null ? cachedPayload(state) : null;
            if (payload is not null) writer.WriteRawValue(payload);
            else fallback.Serialize(writer, state);
        }
    }
    /// <summary>Prevents WAL revisions or seeds from changing kind through nominal JSON numerics.</summary>
    private sealed class WalIntegerConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) =>
            objectType == typeof(int) || objectType == typeof(long) || objectType == typeof(uint) ||
            objectType == typeof(byte);
        public override bool CanWrite => false;
        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) =>
            throw new NotSupportedException();
        public override object? ReadJson(JsonReader reader,
            Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType != Newtonsoft.Json.JsonToken.Integer || reader.Value is not long value)
                throw new JsonSerializationException("WAL requires a JSON integer.");
            // Narrowing is checked, so an out-of-range value throws OverflowException instead of
            // wrapping. Example: 300 read into a byte field, or -1 into a uint, fails.
            return objectType == typeof(long) ? value :
                objectType == typeof(int) ? checked((int)value) :
                objectType == typeof(uint) ? (object)checked((uint)value) : checked((byte)value);
        }
    }
    /// <summary>Rejects unknown members and non-boolean flags in component deltas.</summary>
    private static JsonSerializer ComponentDeltaSerializer()
    {
        var serializer = WalSerializer();
        // Unknown JSON members anywhere in a component delta, nested records included, fail
        // instead of being ignored.
        serializer.MissingMemberHandling = MissingMemberHandling.Error;
        // Added only here, so base frames and legacy delta frames don't get this boolean rule.
        serializer.Converters.Add(new WalBooleanConverter());
        return serializer;
    }
    /// <summary>Creates a strict serializer for WAL payloads.</summary>
    private static JsonSerializer WalSerializer() => JsonSerializer.Create(new JsonSerializerSettings
    {
        CheckAdditionalContent = true,
        ContractResolver = WalContracts,
        TypeNameHandling = TypeNameHandling.None,
        Converters = { new WalIntegerConverter() }
    });
    /// <summary>WAL serializer that may reuse cached resident state payloads.</summary>
    private static JsonSerializer WalWriteSerializer(Func<ResidentSimulationState, string?> cachedPayload)
    {
        var serializer = WalSerializer();
        // The fallback is another plain WalSerializer, so CachedStateConverter can serialize a
        // state without recursing into itself.
        serializer.Converters.Add(new CachedStateConverter(cachedPayload, WalSerializer()));
        return serializer;
    }
    /// <summary>
    /// Null unless the cache holds an entry for this exact state object.
    /// </summary>
    private static string? CachedStatePayload(ResidentSimulationState state) =>
        CheckpointActionPayloadCache.TryGetValue(state, out var exact) ? exact : null;
    private static void ValidateResidentContracts(AgentWorldSnapshot snapshot)
    {
        // Null lists and null entries are skipped here; ValidateSnapshot rejects them separately
        // for nonzero revisions.
        if (snapshot.Residents is not null)
            foreach (var resident in snapshot.Residents)
            {
                var state = resident?.SimulationState;
                // Accepted resident state versions are 1 and 2, and work credit must pass the
                // state's own check.
                if (state is not null && (state.FormatVersion is < 1 or > 2 ||
                    !state.HasValidWorkCredit))
                    throw new InvalidDataException($"Unsupported resident simulation state version {state.FormatVersion} or invalid work credit.");
            }
        if (snapshot.ActionStates is not null)
            foreach (var action in snapshot.ActionStates)
                if (action is not null && !ResidentActionStateRecord.IsSupportedFormatVersion(action.FormatVersion))
                    throw new InvalidDataException($"Unsupported resident action state version {action.FormatVersion}.");
    }
    /// <summary>
    /// Guards the journal state: boundary, sequence, walLength, deltaFrames, generation, frame
    /// hashes and the fault flag. Checkpoint takes only this lock, so it can run while a Save waits
    /// on the inner store.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Serializes whole loads, saves, discards and disposal; every path that takes both locks takes
    /// this one first, which keeps the lock order fixed.
    /// </summary>
    private readonly object saveGate = new();
    private readonly ISettlementStore inner;
    private readonly string path;
    /// <summary>
    /// Written into every WAL frame and legacy journal and checked on every read.
    /// </summary>
    private readonly int worldSeed;
    /// <summary>The previous complete snapshot whose files match the physical replay boundary.</summary>
    private AgentWorldSnapshot? boundary;
    /// <summary>
    /// Set once an existing journal has been adopted, or found absent, so later stages don't reread
    /// the disk.
    /// </summary>
    private bool initialized;
    private bool disposed;
    /// <summary>
    /// Set when a journal write throws; Stage and SaveCore refuse to go on until Load replays a
    /// journal or Discard deletes it.
    /// </summary>
    private bool writeFaulted;
    /// <summary>
    /// Sequence number of the last frame written or read; each new frame takes the next value, also
    /// across base rewrites.
    /// </summary>
    private long sequence;
    /// <summary>
    /// Length in bytes of the WAL as this writer last left it; 0 means there is no WAL to append to
    /// or verify, as after a delete or a legacy write.
    /// </summary>
    private long walLength;
    /// <summary>Changes whenever the journal is rewritten, so Save only deletes the journal it wrote.</summary>
    private long boundaryGeneration;
    /// <summary>
    /// Delta frames after the current base, compared with MaxDeltaFrames.
    /// </summary>
    private int deltaFrames;
    public JournaledSettlementStore(ISettlementStore inner, string path, int worldSeed)
    {
        this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Journal path is empty.", nameof(path));
        // Resolved to an absolute path once, so later file operations and the ".tmp" sibling don't
        // follow changes of the current directory.
        this.path = Path.GetFullPath(path);
        this.worldSeed = worldSeed;
    }
    public string JournalPath => path;
    /// <summary>
    /// Checkpoint may run while a Save is waiting on the inner store, because that wait happens
    /// outside gate.
    /// </summary>
    public bool SupportsConcurrentCheckpoints => true;
    public SimulationPerformance? Performance { get; set; }
    /// <summary>
    /// Looks through stacked journaled stores: true when the chain of inner journaled stores ends
    /// in a BusinessCentralSettlementStore.
    /// </summary>
    public bool HasBusinessCentralAuthority =>
        inner is BusinessCentralSettlementStore or JournaledSettlementStore { HasBusinessCentralAuthority: true };
    /// <summary>
    /// Counts journals that Load replayed into the inner store during this instance's lifetime.
    /// </summary>
    public int Replays { get; private set; }
    public string Description => inner.Description + " + journal " + path;
    public double LastJournalWriteMs { get; private set; }
    public long LastJournalBytes { get; private set; }
    public double LastSaveElapsedMs { get; private set; }
    /// <summary>
    /// These metrics come from the inner store when it is a BusinessCentralSettlementStore and read
    /// 0 otherwise; a nested journaled store does not pass them on.
    /// </summary>
    public int LastSaveWrites => (inner as BusinessCentralSettlementStore)?.LastSaveWrites ?? 0;
    public int LastSaveFailures => (inner as BusinessCentralSettlementStore)?.LastSaveFailures ?? 0;
    public long LastSaveBatchRequests => (inner as BusinessCentralSettlementStore)?.LastSaveBatchRequests ?? 0;
    public long LastSaveBatchBytes => (inner as BusinessCentralSettlementStore)?.LastSaveBatchBytes ?? 0;
    public double LastSaveBatchMs => (inner as BusinessCentralSettlementStore)?.LastSaveBatchMs ?? 0;
    public double LastSaveBatchRequestMs =>
        (inner as BusinessCentralSettlementStore)?.LastSaveBatchRequestMs ?? 0;
    public double LastSaveDurationMs => (inner as BusinessCentralSettlementStore)?.LastSaveDurationMs ?? 0;
    /// <summary>
    /// Null unless the inner store provides an archive.
    /// </summary>
    public IWorldCommandReceiptArchive? ReceiptArchive =>
        (inner as IWorldCommandReceiptArchiveProvider)?.ReceiptArchive;
    /// <summary>Progress sink for recovery or transfer work hidden behind a normal settlement save.</summary>
    public Action<string>? Diagnostics { get; set; }
    public double LastRecoveryReadMs { get; private set; }
    public double LastRecoveryPrepareMs { get; private set; }
    public double LastRecoverySaveMs { get; private set; }
    public double LastLoadAuthorityMs { get; private set; }
    public int LastRecoveryReceipts { get; private set; }
    /// <summary>
    /// Recovers before loading: a journal left on disk is decoded, checked against the world seed,
    /// saved through the inner store and only then deleted. The recovery timings and receipt count
    /// are reset on every call and stay 0 when there is no journal.
    /// </summary>
    public AgentWorldSnapshot Load()
    {
        lock (saveGate)
        lock (gate)
        {
            ThrowIfDisposed();
            LastRecoveryPrepareMs = LastRecoverySaveMs = LastRecoveryReadMs = 0;
            LastRecoveryReceipts = 0;
            var stopwatch = Stopwatch.StartNew();
            // For a WAL file this also refreshes sequence, walLength, deltaFrames and the frame
            // hashes.
            var journal = Read();
            LastRecoveryReadMs = stopwatch.Elapsed.TotalMilliseconds;
            if (journal is not null)
            {
                // A journal from another world is never replayed; the exception leaves the file
                // untouched.
                if (journal.WorldSeed != worldSeed)
                    throw new InvalidOperationException(
                        $"Journal {path} belongs to world seed {journal.WorldSeed}, not {worldSeed}; move it away after checking.");
                // Replay a deep clone so the boundary keeps the decoded snapshot unchanged.
                var replay = AgentWorldSnapshots.Clone(journal.Snapshot);
                LastRecoveryReceipts = replay.CommandReceipts.Count;
                Report($"journal read {LastRecoveryReadMs:F0} ms (revision {replay.SnapshotRevision}, {replay.Residents.Count} residents, {replay.CommandReceipts.Count} receipts)");
                // Recovery-only preparation and publication inside the inner store.
                using (Performance?.Measure(SimulationStage.AuthoritySave))
                {
                    stopwatch.Restart();
                    // Only inner stores implementing ISettlementRecoveryPreparation get a
                    // preparation step before the recovery save.
                    if (inner is ISettlementRecoveryPreparation preparation) preparation.PrepareRecovery(replay);
                    LastRecoveryPrepareMs = stopwatch.Elapsed.TotalMilliseconds;
                    Report($"recovery prepare {LastRecoveryPrepareMs:F0} ms{AuthorityLoadDetail()}");
                    stopwatch.Restart();
                    // If this throws, the journal stays on disk for the next Load and the boundary
                    // is unchanged.
                    inner.Save(replay);
                    LastRecoverySaveMs = stopwatch.Elapsed.TotalMilliseconds;
                    Report($"recovery save {LastRecoverySaveMs:F0} ms{AuthoritySaveDetail()}");
                }
                // Deleted only after the inner store accepted the replay.
                File.Delete(path);
                // The decoded snapshot, not the replayed clone, becomes the boundary; walLength 0
                // makes the next Checkpoint write a base rather than a delta.
                boundary = journal.Snapshot;
                initialized = true;
                walLength = 0;
                // Any earlier write fault concerned the journal just replayed and deleted, so
                // writing may resume.
                writeFaulted = false;
                Replays++;
            }
            stopwatch.Restart();
            var loaded = inner.Load();
            LastLoadAuthorityMs = stopwatch.Elapsed.TotalMilliseconds;
            Report($"authority load {LastLoadAuthorityMs:F0} ms ({loaded.CommandReceipts.Count} hot receipts)" + AuthorityLoadDetail());
            // The boundary follows the inner store when it is newer, or when it reports the
            // revision just replayed. Example: after replaying revision 12, an inner revision of
            // 12 makes the boundary a clone of the loaded snapshot; with no replay, an inner
            // revision of 9 leaves a boundary of 12 in place.
            if (boundary is null || loaded.SnapshotRevision > boundary.SnapshotRevision ||
                (journal is not null && loaded.SnapshotRevision == boundary.SnapshotRevision))
                boundary = AgentWorldSnapshots.Clone(loaded);
            // Later saves then skip EnsureInitialized's disk read.
            initialized = true;
            return loaded;
        }
    }
    private void Report(string message) => Diagnostics?.Invoke("[GOAP] store " + message);
    /// <summary>
    /// Extra diagnostics text only when the inner store is a BusinessCentralSettlementStore.
    /// </summary>
    private string AuthorityLoadDetail() => inner is BusinessCentralSettlementStore business
        ? $"; receipt index {business.LastLoadReceiptIndexRows} rows in {business.LastLoadReceiptIndexMs:F0} ms, {business.LastLoadHotReceipts} hot, {business.ArchivedReceiptCount} archived"
        : "";
    private string AuthoritySaveDetail() => inner is BusinessCentralSettlementStore business
        ? $"; {business.LastSaveWrites} writes, {business.LastSaveFailures} failures, {business.LastSaveArchivedVerified} archived receipts verified in {business.LastSaveArchiveVerifyMs:F0} ms, {business.LastSaveReceiptsArchived} archived"
        : "";
    /// <summary>Journals the snapshot, saves it to the inner store, then drops the journal it wrote.</summary>
    public void Save(AgentWorldSnapshot snapshot) => SaveCore(snapshot, false);
    /// <summary>
    /// Skips a frame only when known older than the journaled boundary while holding the same
    /// lock as replacement, ensuring a superseded unpublished frame is not synchronously stored.
    /// </summary>
    public bool TrySaveLatest(AgentWorldSnapshot snapshot) => SaveCore(snapshot, true);
    /// <summary>
    /// Three phases: under gate the snapshot is journaled and the boundary generation captured;
    /// outside gate a clone goes to the inner store; under gate again the journal is deleted only
    /// if no later stage replaced it. Returns false only when skipSuperseded drops an older
    /// revision.
    /// </summary>
    private bool SaveCore(AgentWorldSnapshot snapshot, bool skipSuperseded)
    {
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
        lock (saveGate)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                long generation;
                lock (gate)
                {
                    ThrowIfDisposed();
                    EnsureInitialized();
                    // Negative revisions are not skipped here; Stage rejects them. Example: with
                    // boundary 20, revision 19 returns false while 20 or 21 continues.
                    if (skipSuperseded && snapshot.SnapshotRevision >= 0 && boundary is not null &&
                        snapshot.SnapshotRevision < boundary.SnapshotRevision)
                        return false;
                    LastJournalWriteMs = 0;
                    LastJournalBytes = 0;
                    var journalWriteWatch = Stopwatch.StartNew();
                    // compact=true: revision 0 writes the legacy document and any other revision
                    // writes a WAL holding one base frame, never a delta.
                    Stage(snapshot, true);
                    // Kept so the cleanup below can tell whether a Checkpoint staged a newer
                    // journal while the inner save ran.
                    generation = boundaryGeneration;
                    journalWriteWatch.Stop();
                    LastJournalWriteMs = journalWriteWatch.Elapsed.TotalMilliseconds;
                    LastJournalBytes = new FileInfo(path).Length;
                }
                // Runs outside gate so Checkpoint can keep journaling during a slow inner save;
                // the inner store gets a clone, not the object that became the boundary.
                using (Performance?.Measure(SimulationStage.AuthoritySave))
                    inner.Save(AgentWorldSnapshots.Clone(snapshot));
                lock (gate)
                {
                    // A Checkpoint that failed during the inner save leaves a journal in an
                    // unknown state, so the save is not reported as done.
                    if (writeFaulted)
                        throw new InvalidOperationException("Concurrent journal write failed; recover it before acknowledging the save.");
                    // Example: Save stages revision 10 at generation 5; while inner.Save runs,
                    // Checkpoint stages 11 and moves the generation to 6. Since 6 differs from 5,
                    // the journal holding 11 is kept for replay.
                    if (boundaryGeneration == generation)
                    {
                        // The journal now only repeats what the inner store holds; the boundary
                        // stays so the next stage still diffs against it.
                        File.Delete(path);
                        walLength = 0;
                    }
                }
                return true;
            }
            finally
            {
                // Recorded for skipped, failed and successful saves alike.
                stopwatch.Stop();
                LastSaveElapsedMs = stopwatch.Elapsed.TotalMilliseconds;
            }
        }
    }
    /// <summary>Replay-boundary persistence without calling inner in this component.</summary>
    public void Checkpoint(AgentWorldSnapshot snapshot) { lock (gate) { ThrowIfDisposed(); Stage(snapshot, false); } }
    /// <summary>
    /// Deletes the journal without replaying it and clears the fault flag; the boundary is left as
    /// it was. Returns false when no file exists.
    /// </summary>
    public bool Discard() { lock (saveGate) lock (gate) { ThrowIfDisposed(); if (!File.Exists(path)) return false; File.Delete(path); walLength = 0; writeFaulted = false; return true; } }
    /// <summary>Disposes the inner store; the journal stays on disk for replay.</summary>
    public void Dispose()
    {
        // Taking both locks makes disposal wait for a running save or checkpoint; Load, Save,
        // TrySaveLatest, Checkpoint and Discard throw ObjectDisposedException afterwards.
        lock (saveGate)
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            (inner as IDisposable)?.Dispose();
        }
    }
    private void ThrowIfDisposed()
    {
        if (disposed) throw new ObjectDisposedException(nameof(JournaledSettlementStore));
    }
    /// <summary>
    /// Validates the snapshot against the boundary, writes it as a legacy document, a delta frame
    /// or a new base, and then makes it the boundary. compact=true (Save) never appends;
    /// compact=false (Checkpoint) appends while the WAL stays under its caps, and for a repeated
    /// revision only rereads the journal to verify it.
    /// </summary>
    private void Stage(AgentWorldSnapshot snapshot, bool compact)
    {
        using var serialization = Performance?.Measure(SimulationStage.JournalSerialization);
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
        // After a failed write the file may hold a partial frame, so nothing more is written until
        // the fault is cleared.
        if (writeFaulted)
            throw new InvalidOperationException("Journal write failed; recover and validate it before writing again.");
        EnsureInitialized();
        // Example: with boundary 7, revisions 6 and -1 throw while 7 and 8 continue.
        if (snapshot.SnapshotRevision < 0 || boundary is not null &&
            (snapshot.SnapshotRevision < boundary.SnapshotRevision ||
            boundary.SnapshotRevision > 0 && snapshot.SnapshotRevision == 0))
            throw new InvalidOperationException("Snapshot revision is older than the journal boundary.");
        // Revision 0 gets only the resident contract check; nonzero revisions must pass full
        // ValidateSnapshot.
        if (snapshot.SnapshotRevision == 0)
        {
            using (Performance?.Measure(SimulationStage.JournalValidation)) ValidateResidentContracts(snapshot);
        }
        else
        {
            using (Performance?.Measure(SimulationStage.JournalValidation)) ValidateSnapshot(snapshot);
            // Reusing a revision is allowed only when the SHA-256 of both WAL serializations is
            // equal.
            if (boundary is not null && snapshot.SnapshotRevision == boundary.SnapshotRevision)
            {
                bool same;
                using (Performance?.Measure(SimulationStage.JournalValidation)) same = SameSnapshot(boundary, snapshot);
                if (!same)
                    throw new InvalidOperationException("Snapshot revision was reused with a different payload.");
                if (!compact)
                {
                    // A Checkpoint repeating the boundary writes nothing, but checks that the WAL
                    // still matches the frames this writer recorded.
                    if (walLength > 0) ReadWal(validateOnly: true);
                    return;
                }
            }
        }
        try
        {
            // Computed before any write, so a generation overflow throws before the file changes.
            var next = checked(boundaryGeneration + 1);
            // Revision 0 is written in the legacy single-document format; walLength 0 afterwards
            // keeps deltas from being appended to it.
            if (snapshot.SnapshotRevision == 0)
            {
                Write(new() { Version = FormatVersion, WorldSeed = worldSeed, Snapshot = snapshot });
                walLength = 0;
            }
            else if (!compact && boundary is not null && walLength != 0 &&
                     deltaFrames < MaxDeltaFrames && walLength < MaxWalBytes)
                AppendDelta(snapshot);
            else WriteBase(snapshot);
            // The boundary is the caller's snapshot object; later deltas are diffed against it.
            boundary = snapshot;
            // Advanced only after a successful write, which is what SaveCore compares against.
            boundaryGeneration = next;
        }
        catch
        {
            // Any failure, including a rejected tail in WriteBase or a length mismatch in
            // AppendDelta, blocks further writes.
            writeFaulted = true;
            throw;
        }
    }
    /// <summary>
    /// Adopts an existing journal as the boundary without replaying it, so Stage's revision checks
    /// apply against it even when a save comes before Load.
    /// </summary>
    private void EnsureInitialized()
    {
        if (initialized) return;
        var record = Read();
        if (record is not null) { CheckSeed(record.WorldSeed); boundary = record.Snapshot; }
        initialized = true;
    }
    private void CheckSeed(int seed)
    {
        if (seed != worldSeed)
            throw new InvalidOperationException(
                $"Journal {path} belongs to world seed {seed}, not {worldSeed}; move it away after checking.");
    }
    /// <summary>
    /// The probe only reads the first byte; the format choice rests on that byte alone.
    /// </summary>
    private Journal? Read()
    {
        if (!File.Exists(path)) return null;
        using (var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            if (probe.ReadByte() == WalMagic[0]) return ReadWal();
        return ReadLegacy();
    }
    /// <summary>
    /// Writes the magic and one base frame to a ".tmp" sibling, flushed to disk inside WriteFrame,
    /// then swaps it over the journal path. The sequence continues rather than restarting, while
    /// the frame hash list restarts with the new base.
    /// </summary>
    private void WriteBase(AgentWorldSnapshot snapshot)
    {
        // Re-read our own tail before atomically discarding it with a full base.
        if (walLength > 0)
        {
            // A verification failure throws before the old file is overwritten, and Stage records
            // it as a write fault.
            var tail = ReadWal(validateOnly: true);
            if (tail.Snapshot.SnapshotRevision != boundary!.SnapshotRevision)
                throw new InvalidDataException("WAL boundary changed outside its writer.");
        }
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var temp = path + ".tmp";
        // Committed to sequence only after the swap succeeds.
        var nextSequence = checked(sequence + 1);
        long length;
        byte[] hash;
        using (var file = new FileStream(temp, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            file.Write(WalMagic, 0, WalMagic.Length);
            hash = WriteFrame(file, nextSequence, snapshot.SnapshotRevision, BaseFrame, snapshot);
            length = file.Length;
        }
        // File.Replace requires the destination to exist, hence Move for the first journal.
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        sequence = nextSequence;
        walLength = length;
        deltaFrames = 0;
        // The new file holds exactly one frame.
        validatedFrameHashes = [hash];
    }
    /// <summary>
    /// Diffs the boundary against the new snapshot and appends one component delta frame at the
    /// recorded end of the WAL.
    /// </summary>
    private void AppendDelta(AgentWorldSnapshot snapshot)
    {
        DeltaV2 delta;
        using (Performance?.Measure(SimulationStage.JournalDeltaBuild)) delta = CreateDelta(boundary!, snapshot);
        var nextSequence = checked(sequence + 1);
        byte[] hash;
        using (var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // A length other than walLength means the file changed since this writer last wrote or
            // read it, so appending could break the chain.
            if (file.Length != walLength) throw new InvalidDataException("Journal length changed outside its writer.");
            file.Position = walLength;
            // The header carries the new revision, while the payload's PreviousRevision names the
            // boundary the delta applies to.
            hash = WriteFrame(file, nextSequence, snapshot.SnapshotRevision, ComponentDeltaFrame, delta);
            walLength = file.Length;
        }
        sequence = nextSequence;
        deltaFrames++;
        validatedFrameHashes.Add(hash);
    }
    /// <summary>Never renames a live file; this fsync'd frame is the durable commit.</summary>
    private byte[] WriteFrame(FileStream stream, long frameSequence, long revision, byte kind, object payload)
    {
        // Writes the header with a zero length placeholder, streams the JSON payload, back-fills
        // the real length, hashes header and payload by rereading them, and appends hash and
        // commit marker before a flush to disk. The frame starts at the stream's current position,
        // and the stream must be readable as well as writable.
        var start = stream.Position;
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(frameSequence);
            writer.Write(worldSeed);
            writer.Write(revision);
            writer.Write(kind);
            // Placeholder for the payload length, patched once the payload size is known.
            writer.Write(0L);
            using (Performance?.Measure(SimulationStage.JournalEncoding))
            {
                using (var text = new StreamWriter(stream, new UTF8Encoding(false, true), 4096, leaveOpen: true))
                using (var jsonWriter = new JsonTextWriter(text) { CloseOutput = false })
                {
                    // A new serializer per frame; resident states may be written as cached raw
                    // JSON.
                    WalWriteSerializer(CachedStatePayload).Serialize(jsonWriter, payload);
                    jsonWriter.Flush();
                }
            }
            var end = stream.Position;
            // Seeks to the length field, 21 bytes into the header. Example: a frame starting at
            // byte 8 and ending at byte 1037 gets a payload length of 1000 (1037 - 8 - 29).
            stream.Position = start + FrameHeaderBytes - 8;
            writer.Write(end - start - FrameHeaderBytes);
            writer.Flush();
            stream.Position = start;
            // The hash is computed from the bytes on the stream, so it covers the patched length.
            var hash = HashSegment(stream, end - start);
            stream.Position = end;
            writer.Write(hash);
            writer.Write(FrameCommit);
            writer.Flush();
            // Flush(true) asks the OS to write through to disk; ReadWal accepts a frame only when
            // both hash and marker are present.
            using (Performance?.Measure(SimulationStage.JournalFlush)) stream.Flush(true);
            return hash;
        }
    }
    /// <summary>
    /// Hashes exactly length bytes from the stream's current position, leaving the stream just
    /// after them.
    /// </summary>
    private byte[] HashSegment(Stream stream, long length)
    {
        using (Performance?.Measure(SimulationStage.JournalChecksum))
        using (var hash = SHA256.Create())
        using (var segment = new SegmentStream(stream, length))
            return hash.ComputeHash(segment);
    }
    /// <summary>Every replayable remnant is physically closed at its durable commit marker.</summary>
    private Journal ReadWal(bool validateOnly = false)
    {
        // Walks the frames from the magic to the end of file, checking each header, hash and
        // commit marker. In normal mode it decodes each payload, rebuilds the snapshot frame by
        // frame and adopts the file's sequence, length and hashes as writer state. With
        // validateOnly it decodes nothing and returns the in-memory boundary, provided the file
        // holds exactly the frames this writer recorded.
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var reader = new BinaryReader(file, Encoding.UTF8, leaveOpen: true))
        {
            if (!reader.ReadBytes(WalMagic.Length).SequenceEqual(WalMagic))
                throw new InvalidDataException("Invalid WAL format.");
            AgentWorldSnapshot? baseSnapshot = null;
            long last = 0, revision = 0;
            var frames = 0;
            var hashes = new List<byte[]>();
            while (file.Position < file.Length)
            {
                var start = file.Position;
                // Header, hash and marker take 65 bytes, so fewer remaining bytes cannot form a
                // frame.
                if (file.Length - start < FrameHeaderBytes + 32 + 4)
                    throw new InvalidDataException("Truncated WAL frame.");
                var frameSequence = reader.ReadInt64();
                var seed = reader.ReadInt32();
                var frameRevision = reader.ReadInt64();
                var kind = reader.ReadByte();
                var payloadBytes = reader.ReadInt64();
                // Sequences must rise by exactly 1 and revisions strictly; the first frame must be
                // a base, needs only a positive sequence, and all later frames must be deltas.
                // Example: sequences 4, 5, 7 fail at 7; revisions 10, 10 fail at the second frame.
                if (frameSequence <= 0 || frameRevision <= 0 || payloadBytes <= 0 ||
                    payloadBytes > file.Length - file.Position - 4 - 32 ||
                    (frames == 0 ? kind != BaseFrame : (kind != LegacyDeltaFrame && kind != ComponentDeltaFrame) || last == long.MaxValue || frameSequence != last + 1) ||
                    frameRevision <= revision)
                    throw new InvalidDataException("Invalid WAL sequence, kind or length.");
                // Checked per frame, so one foreign frame fails the whole file.
                CheckSeed(seed);
                var payloadStart = file.Position;
                var payloadEnd = payloadStart + payloadBytes;
                file.Position = start;
                // Rewinds to hash header and payload together; afterwards the position is at the
                // stored hash.
                var frameHash = HashSegment(file, payloadEnd - start);
                if (!reader.ReadBytes(32).SequenceEqual(frameHash) || reader.ReadUInt32() != FrameCommit)
                    throw new InvalidDataException("WAL checksum or commit marker is invalid.");
                // Example: the writer recorded 3 frame hashes; a file now holding 4 frames, or a
                // different second frame, fails here.
                if (validateOnly &&
                    (frames >= validatedFrameHashes.Count ||
                     !frameHash.SequenceEqual(validatedFrameHashes[frames])))
                    throw new InvalidDataException("WAL frame differs from the validated writer frame.");
                hashes.Add(frameHash);
                var nextFrame = file.Position;
                if (!validateOnly)
                {
                    // Each payload is read through a window of exactly its length, strict UTF-8
                    // decoding and the strict JSON readers, so parsing cannot run into the hash
                    // bytes.
                    file.Position = payloadStart;
                    using (var limit = new SegmentStream(file, payloadBytes))
                    using (var text = new StreamReader(limit, new UTF8Encoding(false, true), false, 4096))
                    using (var jsonReader = new JournalJsonReader(text))
                    {
                        using (Performance?.Measure(SimulationStage.JournalSerialization))
                        using (Performance?.Measure(SimulationStage.JournalEncoding))
                        {
                            // Only the first frame can reach this branch, given the kind check
                            // above.
                            if (kind == BaseFrame)
                                baseSnapshot = WalSerializer().Deserialize<AgentWorldSnapshot>(jsonReader) ??
                                               throw new InvalidDataException("Missing WAL base.");
                            else if (kind == LegacyDeltaFrame)
                            {
                                var delta = WalSerializer().Deserialize<Delta>(jsonReader) ??
                                            throw new InvalidDataException("Missing WAL delta.");
                                baseSnapshot = ApplyDelta(baseSnapshot, delta, frameRevision);
                            }
                            else
                            {
                                var delta = ComponentDeltaSerializer().Deserialize<DeltaV2>(jsonReader) ??
                                            throw new InvalidDataException("Missing WAL delta.");
                                baseSnapshot = ApplyDeltaV2(baseSnapshot, delta, frameRevision);
                            }
                        }
                    }
                    // Apply gives a delta's snapshot the frame revision; for a base frame this
                    // checks that the payload's own revision matches the header.
                    if (baseSnapshot.SnapshotRevision != frameRevision)
                        throw new InvalidDataException("WAL revision mismatch.");
                    // Every intermediate snapshot must pass full validation, not only the last
                    // one.
                    using (Performance?.Measure(SimulationStage.JournalValidation)) ValidateSnapshot(baseSnapshot);
                }
                // Skips past the hash and marker already read.
                file.Position = nextFrame;
                last = frameSequence; revision = frameRevision; frames++;
            }
            if (validateOnly)
            {
                // Requires the same frame count, last revision, last sequence and file length as
                // this writer recorded.
                if (frames == 0 || frames != validatedFrameHashes.Count || boundary is null ||
                    revision != boundary.SnapshotRevision || last != sequence || file.Length != walLength)
                    throw new InvalidDataException("WAL no longer matches the validated writer boundary.");
                return new() { Version = FormatVersion, WorldSeed = worldSeed, Snapshot = boundary };
            }
            if (baseSnapshot is null) throw new InvalidDataException("WAL has no committed base.");
            // One frame means a base with no deltas.
            sequence = last; walLength = file.Length; deltaFrames = frames - 1;
            validatedFrameHashes = hashes;
            return new() { Version = FormatVersion, WorldSeed = worldSeed, Snapshot = baseSnapshot };
        }
    }
    /// <summary>
    /// Uses default Json.NET contracts rather than the WAL ones, so inside the snapshot only the
    /// strict readers apply, while Journal's own members are required and its header integers
    /// strict.
    /// </summary>
    private Journal ReadLegacy()
    {
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var text = new StreamReader(file, new UTF8Encoding(false, true)))
        using (var jsonReader = new JournalJsonReader(text))
        {
            var serializer = JsonSerializer.CreateDefault();
            serializer.CheckAdditionalContent = true;
            Journal journal;
            using (Performance?.Measure(SimulationStage.JournalSerialization))
                journal = serializer.Deserialize<Journal>(jsonReader)!;
            // Example: a document with "Version": 2, or a snapshot revision of -1, throws and
            // leaves the file on disk.
            if (journal?.Version != FormatVersion || journal.Snapshot is null || journal.Snapshot.SnapshotRevision < 0)
                throw new InvalidDataException($"Journal {path} is unreadable (format {journal?.Version}); move it away after checking.");
            // Only resident contract versions are checked; the full snapshot checks don't apply to
            // legacy journals.
            using (Performance?.Measure(SimulationStage.JournalValidation)) ValidateResidentContracts(journal.Snapshot);
            return journal;
        }
    }
    /// <summary>
    /// Writes a legacy journal to a ".tmp" sibling, flushes it to disk and then moves it over the
    /// journal path.
    /// </summary>
    private void Write(Journal journal)
    {
        var directory = Path.GetDirectoryName(path); if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var temp = path + ".tmp";
        using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var text = new StreamWriter(file, new UTF8Encoding(false)))
        using (var jsonWriter = new JsonTextWriter(text) { CloseOutput = false })
        {
            using (Performance?.Measure(SimulationStage.JournalEncoding))
                JsonSerializer.CreateDefault().Serialize(jsonWriter, journal);
            using (Performance?.Measure(SimulationStage.JournalFlush))
            {
                // All three layers are flushed before the swap, so the new document reaches the
                // disk first.
                jsonWriter.Flush(); text.Flush(); file.Flush(true);
            }
        }
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
    }
    /// <summary>
    /// Reference-equal snapshots match without hashing.
    /// </summary>
    private static bool SameSnapshot(AgentWorldSnapshot left, AgentWorldSnapshot right)
    {
        if (ReferenceEquals(left, right)) return true;
        // Equality means identical WAL serializations, so any difference in member values or list
        // order counts.
        return SnapshotHash(left).SequenceEqual(SnapshotHash(right));
    }
    /// <summary>SHA-256 digest of the snapshot's WAL serialization.</summary>
    private static byte[] SnapshotHash(AgentWorldSnapshot snapshot)
    {
        using var hash = SHA256.Create();
        // The digest stream passes bytes to Stream.Null after hashing them, so no serialized copy
        // is kept.
        using var digest = new CryptoStream(Stream.Null, hash, CryptoStreamMode.Write);
        // leaveOpen keeps the digest stream usable for FlushFinalBlock after the writers are
        // disposed and flushed.
        using (var text = new StreamWriter(digest, new UTF8Encoding(false, true), 4096, leaveOpen: true))
        using (var json = new JsonTextWriter(text))
            WalSerializer().Serialize(json, snapshot);
        // Hash is only available once the final block is processed.
        digest.FlushFinalBlock();
        return hash.Hash!;
    }
    /// <summary>
    /// Settlements and buildings compare by DomainCheckpointEquality.Same, action states and
    /// receipts by content, but residents and scheduler events only by reference: such a row counts
    /// as unchanged only when the same object sits in both snapshots.
    /// </summary>
    private static DeltaV2 CreateDelta(AgentWorldSnapshot before, AgentWorldSnapshot after) => new()
    {
        PreviousRevision = before.SnapshotRevision, SavedHours = after.SavedHours,
        Settlements = Diff(before.Settlements, after.Settlements, s => s.Id, DomainCheckpointEquality.Same),
        Buildings = Diff(before.Buildings, after.Buildings, b => b.Id, DomainCheckpointEquality.Same),
        PendingWorldActions = after.PendingWorldActions,
        MigrationArrivals = after.MigrationArrivals,
        Residents = Diff(before.Residents, after.Residents, r => r.Id, ReferenceEquals),
        Actions = Diff(before.ActionStates, after.ActionStates, a => a.Id, SameAction),
        Receipts = Diff(before.CommandReceipts, after.CommandReceipts, r => r.CommandId, SameReceipt),
        Scheduler = after.Scheduler is null ? null : new QueueDeltaV2
        {
            SchemaVersion = after.Scheduler.SchemaVersion,
            LastRevision = after.Scheduler.LastRevision,
            SimulationTimeHours = after.Scheduler.SimulationTimeHours,
            Events = Diff(before.Scheduler?.Events ?? [], after.Scheduler.Events,
                e => e.Id, ReferenceEquals)
        }
    };
    /// <summary>
    /// Takes a fast path when before's identities are an exact prefix of after's, otherwise falls
    /// back to DiffByIdentity.
    /// </summary>
    private static ChangesV2<T, TKey> Diff<T, TKey>(
        List<T> before, List<T> after, Func<T, TKey> key, Func<T, T, bool> same) where TKey : notnull
    {
        // A shorter replacement list cannot keep the old rows as a prefix.
        if (after.Count < before.Count) return DiffByIdentity(before, after, key, same);
        var comparer = EqualityComparer<TKey>.Default;
        // Common path: the old rows are an exact prefix, so list changed rows and appended rows.
        for (var i = 0; i < before.Count; i++)
            if (!comparer.Equals(key(before[i]), key(after[i]))) return DiffByIdentity(before, after, key, same);
        var changes = new ChangesV2<T, TKey>();
        // Rows in place are upserted only when changed, and rows past before.Count are all new.
        // Example: before [A, B], after [A, B', C] gives Upserts [B', C] with Append set; Apply
        // replaces B and appends C.
        for (var i = 0; i < before.Count; i++)
            if (!same(before[i], after[i])) changes.Upserts.Add(after[i]);
        for (var i = before.Count; i < after.Count; i++) changes.Upserts.Add(after[i]);
        // Same count with nothing changed leaves Append false and Order null, which Apply reads as
        // keeping every row.
        changes.Append = after.Count > before.Count;
        return changes;
    }
    /// <summary>Identity fallback: unchanged order, append after survivors, or a full order.</summary>
    private static ChangesV2<T, TKey> DiffByIdentity<T, TKey>(
        List<T> before, List<T> after, Func<T, TKey> key, Func<T, T, bool> same)
        where TKey : notnull
    {
        // Duplicate identities on either side throw, since Apply keys rows by identity.
        var beforeByKey = new Dictionary<TKey, T>(before.Count);
        foreach (var item in before)
            if (!beforeByKey.TryAdd(key(item), item)) throw new InvalidDataException("Duplicate delta identity.");
        var afterKeys = new HashSet<TKey>(after.Count);
        var changes = new ChangesV2<T, TKey>();
        // An identical order can still update rows.
        var identicalOrder = before.Count == after.Count;
        var index = 0;
        foreach (var item in after)
        {
            var id = key(item);
            if (!afterKeys.Add(id)) throw new InvalidDataException("Duplicate delta identity.");
            if (identicalOrder && !EqualityComparer<TKey>.Default.Equals(key(before[index]), id)) identicalOrder = false;
            index++;
            // New and changed rows are upserted in after's order, so in the append form existing
            // rows always precede new ones, as Apply requires.
            if (!beforeByKey.TryGetValue(id, out var old) || !same(old, item)) changes.Upserts.Add(item);
        }
        // Identities absent from after become deletes.
        foreach (var item in before) if (!afterKeys.Contains(key(item))) changes.Deletes.Add(key(item));
        if (identicalOrder) return changes;
        // If the surviving rows keep their old order and every new row follows them, an append
        // is enough and the full order can be omitted.
        index = 0;
        // Match prefix by identity, not by old source position. A mutated snapshot can keep
        // the same survivors while inserting an unrelated row between them.
        var appendOnly = true;
        // Walks before's survivors and checks that after lists them in the same order from its
        // start.
        foreach (var item in before)
        {
            if (!afterKeys.Contains(key(item))) continue;
            // Example: before [A, B, C], after [A, C, D]: survivors A and C are after[0] and
            // after[1], so D can be appended and B deleted. With after [C, A, D] the first
            // survivor A meets C and a full Order is written.
            if (!EqualityComparer<TKey>.Default.Equals(key(after[index]), key(item))) { appendOnly = false; break; }
            index++;
        }
        // Everything past the survivors must be new; an old identity there means the rows were
        // reordered.
        for (var i = index; appendOnly && i < after.Count; i++) if (beforeByKey.ContainsKey(key(after[i]))) appendOnly = false;
        if (appendOnly) changes.Append = true;
        else changes.Order = after.Select(key).ToList();
        return changes;
    }
    /// <summary>
    /// Rebuilds a snapshot from a legacy frame: settlements, buildings, pending actions and
    /// arrivals come whole from the frame, while residents, action states, receipts and scheduler
    /// events are patched from before.
    /// </summary>
    private static AgentWorldSnapshot ApplyDelta(
        AgentWorldSnapshot? before, Delta delta, long revision)
    {
        // Example: before at revision 8, a frame with header revision 9 and PreviousRevision 8
        // passes; PreviousRevision 7 or header revision 8 fails.
        if (before is null || delta.PreviousRevision != before.SnapshotRevision || revision <= before.SnapshotRevision)
            throw new InvalidDataException("WAL delta source revision is invalid.");
        var snapshot = new AgentWorldSnapshot
        {
            SnapshotRevision = revision, SavedHours = delta.SavedHours,
            Settlements = delta.Settlements,
            Buildings = delta.Buildings,
            PendingWorldActions = delta.PendingWorldActions,
            MigrationArrivals = delta.MigrationArrivals,
            Residents = Apply(before.Residents, delta.Residents, r => r.Id),
            ActionStates = Apply(before.ActionStates, delta.Actions, a => a.Id),
            CommandReceipts = Apply(before.CommandReceipts, delta.Receipts, r => r.CommandId)
        };
        if (delta.Scheduler is not null) snapshot.Scheduler = new()
        {
            SchemaVersion = delta.Scheduler.SchemaVersion,
            LastRevision = delta.Scheduler.LastRevision,
            SimulationTimeHours = delta.Scheduler.SimulationTimeHours,
            Events = Apply(before.Scheduler?.Events ?? [], delta.Scheduler.Events, e => e.Id)
        };
        return snapshot;
    }
    /// <summary>
    /// Same as ApplyDelta except that settlements and buildings are also patched by identity.
    /// </summary>
    private static AgentWorldSnapshot ApplyDeltaV2(
        AgentWorldSnapshot? before, DeltaV2 delta, long revision)
    {
        if (before is null || delta.PreviousRevision != before.SnapshotRevision || revision <= before.SnapshotRevision)
            throw new InvalidDataException("WAL delta source revision is invalid.");
        var snapshot = new AgentWorldSnapshot
        {
            SnapshotRevision = revision, SavedHours = delta.SavedHours,
            Settlements = Apply(before.Settlements, delta.Settlements, s => s.Id),
            Buildings = Apply(before.Buildings, delta.Buildings, b => b.Id),
            PendingWorldActions = delta.PendingWorldActions,
            MigrationArrivals = delta.MigrationArrivals,
            Residents = Apply(before.Residents, delta.Residents, r => r.Id),
            ActionStates = Apply(before.ActionStates, delta.Actions, a => a.Id),
            CommandReceipts = Apply(before.CommandReceipts, delta.Receipts, r => r.CommandId)
        };
        // When before had no scheduler, the events are patched onto an empty list, so every event
        // must arrive as a new identity.
        if (delta.Scheduler is not null) snapshot.Scheduler = new()
        {
            SchemaVersion = delta.Scheduler.SchemaVersion,
            LastRevision = delta.Scheduler.LastRevision,
            SimulationTimeHours = delta.Scheduler.SimulationTimeHours,
            Events = Apply(before.Scheduler?.Events ?? [], delta.Scheduler.Events, e => e.Id)
        };
        return snapshot;
    }
    /// <summary>
    /// Legacy changes carry no append flag, so a null order means no identity may be added or
    /// removed.
    /// </summary>
    private static List<T> Apply<T, TKey>(List<T> before, Changes<T, TKey> changes, Func<T, TKey> key)
        where TKey : notnull
    {
        if (changes is null) throw new InvalidDataException("Incomplete WAL changes.");
        return Apply(before, changes.Order, false, changes.Deletes, changes.Upserts, key);
    }
    /// <summary>Append and Order are exclusive; without either the old order is kept.</summary>
    private static List<T> Apply<T, TKey>(List<T> before, ChangesV2<T, TKey> changes, Func<T, TKey> key)
        where TKey : notnull
    {
        if (changes is null) throw new InvalidDataException("Incomplete WAL changes.");
        return Apply(before, changes.Order, changes.Append, changes.Deletes, changes.Upserts, key);
    }
    /// <summary>
    /// Applies deletes, then upserts, then either the given order or the old order followed by
    /// appended rows. Every list must be non-null, and identities must be non-null and unique
    /// throughout.
    /// </summary>
    private static List<T> Apply<T, TKey>(List<T> before, List<TKey>? order, bool append, List<TKey> deletes, List<T> upserts, Func<T, TKey> key)
        where TKey : notnull
    {
        // Order and Append together contradict each other and are rejected.
        if (deletes is null || upserts is null || (append && order is not null))
            throw new InvalidDataException("Incomplete WAL changes.");
        if (before is null) throw new InvalidDataException("Missing WAL source entity list.");
        // Keyed by identity over before's rows; null rows or repeated identities fail.
        var values = new Dictionary<TKey, T>(before.Count);
        foreach (var item in before)
            if (item is null || !values.TryAdd(key(item), item)) throw new InvalidDataException("Invalid WAL source identity.");
        var deleted = new HashSet<TKey>();
        // A delete must name an existing identity, once.
        foreach (var id in deletes)
            if (id is null || !deleted.Add(id) || !values.Remove(id)) throw new InvalidDataException("Invalid WAL delete.");
        var changed = new HashSet<TKey>();
        var appended = new List<T>();
        foreach (var item in upserts)
        {
            if (item is null) throw new InvalidDataException("Null WAL upsert.");
            var id = key(item);
            // An identity may be upserted once and never together with its own delete.
            if (id is null || !changed.Add(id) || deleted.Contains(id)) throw new InvalidDataException("Invalid WAL upsert.");
            var existed = values.ContainsKey(id);
            // Without an order, a new identity can only be appended.
            if (order is null && !existed)
            {
                // Only a new identity is appended; an existing-row update cannot follow an
                // already-new row.
                if (!append) throw new InvalidDataException("WAL unchanged order cannot introduce an identity.");
                appended.Add(item);
            }
            else if (append && appended.Count > 0) throw new InvalidDataException("WAL append must list existing identities before new identities.");
            // Updates replace the old row; new rows are stored here too, so an order can list
            // them.
            values[id] = item;
        }
        if (order is null)
        {
            // Append must change the identity set, and plain keep-order must not delete. Example:
            // Append with no deletes and only updates to existing rows fails.
            if (append ? deletes.Count == 0 && appended.Count == 0 : deletes.Count != 0)
                throw new InvalidDataException(append ? "WAL append changes no identity." : "WAL unchanged order cannot delete an identity.");
            var next = new List<T>(before.Count - deletes.Count + appended.Count);
            // Survivors keep before's order with their upserted values; appended rows follow in
            // upsert order.
            foreach (var item in before) if (!deleted.Contains(key(item))) next.Add(values[key(item)]);
            next.AddRange(appended);
            return next;
        }
        var result = new List<T>(order.Count);
        var seen = new HashSet<TKey>();
        foreach (var id in order)
        {
            // The order may list each identity once and only identities that remain after deletes
            // and upserts.
            if (id is null || !seen.Add(id) || !values.TryGetValue(id, out var item))
                throw new InvalidDataException("Invalid WAL order.");
            result.Add(item);
        }
        // An identity left out of the order fails rather than being dropped.
        if (seen.Count != values.Count) throw new InvalidDataException("Incomplete WAL identity set.");
        return result;
    }
    /// <summary>Whole-value equality of action state records for delta diffing.</summary>
    private static bool SameAction(ResidentActionStateRecord a, ResidentActionStateRecord b) =>
        a.FormatVersion == b.FormatVersion && a.Id == b.Id && a.ResidentId == b.ResidentId &&
        a.CommandId == b.CommandId && a.Revision == b.Revision && a.IntentKind == b.IntentKind &&
        a.IntentTarget == b.IntentTarget && a.UnitKey == b.UnitKey && a.Phase == b.Phase &&
        a.Payload == b.Payload && a.SimulationTimeHours.Equals(b.SimulationTimeHours);
    /// <summary>
    /// Content comparison is delegated to WorldCommandReceipt.SameContent.
    /// </summary>
    private static bool SameReceipt(WorldCommandReceipt a, WorldCommandReceipt b) => a.SameContent(b);
    /// <summary>
    /// Checks for nonzero revisions, run when staging and after every replayed frame.
    /// </summary>
    private static void ValidateSnapshot(AgentWorldSnapshot snapshot)
    {
        // Reject non-positive revisions and non-finite timestamps.
        if (snapshot.SnapshotRevision <= 0 || double.IsNaN(snapshot.SavedHours) || double.IsInfinity(snapshot.SavedHours))
            throw new InvalidDataException("Invalid WAL snapshot boundary.");
        // Every list must exist, and each entry needs a non-empty Guid unique within its list.
        ValidateIds(snapshot.Residents, r => r.Id);
        ValidateIds(snapshot.Settlements, s => s.Id);
        ValidateIds(snapshot.Buildings, b => b.Id);
        ValidateIds(snapshot.ActionStates, a => a.Id);
        ValidateIds(snapshot.CommandReceipts, r => r.CommandId);
        ValidateIds(snapshot.PendingWorldActions, p => p.CommandId);
        // Keyed by SettlementId, so two arrival records for one settlement are rejected.
        ValidateIds(snapshot.MigrationArrivals, m => m.SettlementId);
        // Runs after ValidateIds, so the list and its entries are known to be non-null.
        foreach (var resident in snapshot.Residents)
            if (resident.SimulationState is null) throw new InvalidDataException("Missing resident simulation state.");
        ValidateResidentContracts(snapshot);
        foreach (var arrival in snapshot.MigrationArrivals)
            if (arrival.Hours is null) throw new InvalidDataException("Missing migration history.");
        if (snapshot.Scheduler is not null)
        {
            if (snapshot.Scheduler.Events is null) throw new InvalidDataException("Missing scheduler entries.");
            // The second argument is never below 1, even for an empty event list.
            if (!SimulationEventQueue.TryValidate(
                    snapshot.Scheduler, Math.Max(1, snapshot.Scheduler.Events.Count), out var schedulerError))
                throw new InvalidDataException("Invalid WAL scheduler: " + schedulerError);
        }
    }
    /// <summary>
    /// Null lists, null entries, Guid.Empty ids and repeats all throw the same error.
    /// </summary>
    private static void ValidateIds<T>(List<T> entries, Func<T, Guid> id)
    {
        if (entries is null) throw new InvalidDataException("Missing WAL entity list.");
        var seen = new HashSet<Guid>(entries.Count);
        foreach (var item in entries)
            if (item is null || id(item) == Guid.Empty || !seen.Add(id(item)))
                throw new InvalidDataException("Invalid or duplicate WAL entity identity.");
    }
}
