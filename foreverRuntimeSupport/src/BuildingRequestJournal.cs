/*
 * Keeps per-identity outboxes of building and craft requests on disk until each result is
 * acknowledged. BuildingRequestIdentity hashes account, host, port and character into a Scope that
 * names the file. RequestJournalFile loads or creates that JSON document under an exclusive lock
 * file, and every change rewrites the whole document through a temporary file. The two journal
 * classes decode requests and results, and match a result to its entry by Id and by the SHA-256 of
 * the stored request. They then store the result, ignore it or mark the entry conflicted.
 * Acknowledge removes an entry and remembers its id, so a late repeat of its result is still
 * recognised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace forever.RuntimeSupport;

/// <summary>Who a durable outbox belongs to; Scope names the journal file.</summary>
public sealed class BuildingRequestIdentity
{
    public BuildingRequestIdentity(string account, string host, int port, Guid character)
    {
        // Account and host are trimmed before the checks, so whitespace-only values count as empty
        // and throw.
        Account = (account ?? "").Trim(); Host = (host ?? "").Trim(); Port = port; Character = character;
        if (Account.Length == 0 || Host.Length == 0 || port <= 0 || port > 65535 || character == Guid.Empty) throw new ArgumentException("identity");
        // Scope is the first 32 hex characters of SHA-256 over the lower-cased account, the
        // lower-cased host, the port and the hyphenated character Guid, joined by newlines.
        // Account or host values that differ only in case therefore map to the same file.
        Scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Account.ToLowerInvariant() + "\n" + Host.ToLowerInvariant() + "\n" + port + "\n" + character.ToString("D")))).Substring(0, 32).ToLowerInvariant();
    }
    public string Scope { get; }
    public string Account { get; }
    public string Host { get; }
    public int Port { get; }
    public Guid Character { get; }
}

public sealed class BuildingRequestCapacityException : Exception
{
    public BuildingRequestCapacityException(string message) : base(message) { }
}

public sealed class BuildingRequestRecord
{
    public Guid Id { get; internal set; }
    public bool IsTerminal { get; internal set; }
    public bool IsConflicted { get; internal set; }
    public byte[] RequestBytes { get; internal set; }
    public byte[] ResponseBytes { get; internal set; }
}

/// <summary>
/// Durable outbox of building requests for one identity: the request waits on disk until its result
/// is acknowledged. One process holds a journal at a time; a second open reports "busy".
/// </summary>
public sealed class BuildingRequestJournal : IDisposable
{
    /// <summary>
    /// A final result carrying one of these reasons is still not terminal. Matching is ordinal and
    /// case-sensitive, so "Busy" is not ambiguous.
    /// </summary>
    static readonly HashSet<string> ambiguous = new HashSet<string>(StringComparer.Ordinal)
    { "pending", "busy", "occupied", "timeout", "authority_unavailable", "unknown" };
    readonly RequestJournalFile file;

    /// <summary>
    /// Opening takes the lock and loads or creates the document. It can fail with journal_in_use,
    /// journal_identity_mismatch, journal_full or journal_corrupt.
    /// </summary>
    public BuildingRequestJournal(string directory, BuildingRequestIdentity identity, int capacity)
    { file = new RequestJournalFile(directory, identity, capacity, ".journal"); }

    public static string DefaultDirectory() => RequestJournalFile.Folder("building-requests");
    /// <summary>
    /// Only files with the building extension count, so craft and lock files alone give false.
    /// </summary>
    public static bool HasAnyIdentity(string directory) => Directory.Exists(directory) && Directory.EnumerateFiles(directory, "*.journal").Any();
    public static bool HasIdentity(string directory, BuildingRequestIdentity identity) => File.Exists(RequestJournalFile.PathOf(directory, identity, ".journal"));
    public static BuildingClientResult DecodeResponse(byte[] payload) => BuildingClientResult.Decode(payload);
    /// <summary>Reasons that say nothing final about the request; it stays open and is resent.</summary>
    public static bool IsAmbiguousReason(string reason) => reason != null && ambiguous.Contains(reason);

    /// <summary>
    /// A snapshot of the open entries in file order; a conflicted entry reports terminal whatever
    /// its stored response says. The byte arrays handed out are the journal's own arrays.
    /// </summary>
    public IReadOnlyList<BuildingRequestRecord> ReadAll() => file.Entries.Select(e => new BuildingRequestRecord
    { Id = e.Id, IsTerminal = e.Conflicted || Terminal(e.Response), IsConflicted = e.Conflicted, RequestBytes = e.Request, ResponseBytes = e.Response }).ToList();

    /// <summary>
    /// Decoding validates the request and supplies its Id. Adding the same bytes again under an Id
    /// already present does nothing, and different bytes under that Id throw.
    /// </summary>
    public void Add(byte[] request) => file.Add(BuildingClientRequest.Decode(request).Id, request);

    /// <summary>Stores a result; true when its request was already acknowledged. A second final answer that differs marks a conflict.</summary>
    public bool RecordResult(byte[] response)
    {
        var result = BuildingClientResult.Decode(response);
        var entry = file.Find(result.Id);
        // A result with no open entry is accepted, returning true, only while its Id is still in
        // the acknowledged list; otherwise it throws.
        if (entry == null)
        {
            if (file.WasAcknowledged(result.Id)) return true;
            throw new InvalidOperationException("building_request_unmatched_result");
        }
        // The result is bound to the stored request by comparing the SHA-256 of the stored bytes
        // with the hash the result carries.
        bool sameRequest = RequestResultWire.Hash(entry.Request).AsSpan().SequenceEqual(result.RequestHash);
        // While the entry is neither conflicted nor terminal, any answer with a matching hash
        // replaces the stored one. For example, "pending" is stored, then a final "built"
        // overwrites it.
        if (sameRequest && !entry.Conflicted && !Terminal(entry.Response)) { file.SetResponse(entry, response); return false; }
        // Once the entry is terminal or conflicted, a matching answer is dropped if the entry is
        // conflicted, if the new answer is not terminal, or if its reason equals the stored
        // reason. The stored response is non-null whenever its reason is read here.
        if (sameRequest && (entry.Conflicted || !Terminal(response) || DecodeResponse(entry.Response).Reason == result.Reason)) return false;
        // Reaching this point means either a hash mismatch, or a second terminal answer with
        // another reason, for example a stored "built" followed by a final "refused". The conflict
        // is saved before the exception, so ReadAll then shows the entry as terminal and
        // conflicted.
        file.MarkConflicted(entry);
        throw new InvalidOperationException("building_request_result_conflict");
    }

    public void Acknowledge(Guid id) => file.Acknowledge(id);
    public void Verify() => file.Verify();
    public void Dispose() => file.Dispose();

    /// <summary>
    /// A null response means no answer yet and is not terminal. Otherwise the response must be
    /// final and carry a reason outside the ambiguous set.
    /// </summary>
    static bool Terminal(byte[] response)
    {
        if (response == null) return false;
        var result = DecodeResponse(response);
        return result.Final && !IsAmbiguousReason(result.Reason);
    }
}

public sealed class CraftRequestRecord
{
    public Guid Id { get; internal set; }
    public bool IsTerminal { get; internal set; }
    public bool IsConflicted { get; internal set; }
    public byte[] RequestBytes { get; internal set; }
    public byte[] ResponseBytes { get; internal set; }
}

/// <summary>Durable outbox of craft intents for one identity; a final result ends a record, a different second one conflicts it.</summary>
public sealed class CraftRequestJournal : IDisposable
{
    readonly RequestJournalFile file;

    public CraftRequestJournal(string directory, BuildingRequestIdentity identity, int capacity)
    { file = new RequestJournalFile(directory, identity, capacity, ".craft"); }

    public static string DefaultDirectory() => RequestJournalFile.Folder("craft-requests");

    /// <summary>
    /// Unlike building records, any final craft result is terminal; no reason is treated as
    /// ambiguous.
    /// </summary>
    public IReadOnlyList<CraftRequestRecord> ReadAll() => file.Entries.Select(e => new CraftRequestRecord
    { Id = e.Id, IsTerminal = e.Conflicted || e.Response != null && CraftClientIntentResult.Decode(e.Response).Final, IsConflicted = e.Conflicted, RequestBytes = e.Request, ResponseBytes = e.Response }).ToList();

    public void Add(byte[] request) => file.Add(CraftClientIntent.Decode(request).Id, request);

    /// <summary>
    /// Returns nothing and never throws on a conflict. A result with no open entry throws even when
    /// its Id was acknowledged earlier.
    /// </summary>
    public void RecordResult(byte[] response)
    {
        var result = CraftClientIntentResult.Decode(response);
        var entry = file.Find(result.Id) ?? throw new InvalidOperationException("craft_request_unmatched_result");
        var stored = entry.Response == null ? null : CraftClientIntentResult.Decode(entry.Response);
        // A conflict is a hash mismatch, or a stored final answer meeting a final answer with
        // another reason. Otherwise a response is stored only while none is final, so a later
        // non-final or same-reason final answer is dropped.
        if (!RequestResultWire.Hash(entry.Request).AsSpan().SequenceEqual(result.RequestHash)
            || stored != null && stored.Final && result.Final && stored.Reason != result.Reason) file.MarkConflicted(entry);
        else if (stored == null || !stored.Final) file.SetResponse(entry, response);
    }

    public void Acknowledge(Guid id) => file.Acknowledge(id);
    public void Dispose() => file.Dispose();
}

/// <summary>The file behind both journals: one JSON document per identity, replaced atomically, guarded by a lock file.</summary>
internal sealed class RequestJournalFile : IDisposable
{
    internal sealed class Entry
    {
        public Guid Id;
        public byte[] Request;
        public byte[] Response;
        public bool Conflicted;
    }

    /// <summary>
    /// The serialized shape of the file. The identity fields are checked on load, Records holds the
    /// open entries, and Acknowledged holds recent acknowledged ids, oldest first.
    /// </summary>
    sealed class Document
    {
        public string Scope = "", Account = "", Host = "";
        public int Port;
        public Guid Character;
        public List<Entry> Records = new List<Entry>();
        public List<Guid> Acknowledged = new List<Guid>();
    }

    readonly string path;
    readonly int capacity;
    FileStream lockStream;
    Document document;
    /// <summary>
    /// The exact JSON text last read or saved. Verify and Dispose compare the file on disk with it
    /// to detect outside changes.
    /// </summary>
    string written;

    public RequestJournalFile(string directory, BuildingRequestIdentity identity, int capacity, string extension)
    {
        if (identity == null || capacity <= 0) throw new ArgumentException("journal");
        this.capacity = capacity;
        Directory.CreateDirectory(directory);
        path = PathOf(directory, identity, extension);
        // The lock file stays open with FileShare.None until Dispose, so a second opener fails.
        // For building journals that failure becomes journal_in_use; for craft journals the
        // IOException itself propagates.
        try { lockStream = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) when (extension == ".journal") { throw new BuildingRequestCapacityException("journal_in_use"); }
        // Any failure after the lock is taken disposes this object, releasing the lock. Because
        // document is still null at that point, Dispose does not delete the file.
        try
        {
            if (File.Exists(path))
            {
                written = File.ReadAllText(path);
                var stored = Parse(written);
                // A stored file must name exactly this identity; a file with a different scope or
                // different fields is refused rather than reused.
                if (stored.Scope != identity.Scope || stored.Character != identity.Character || stored.Port != identity.Port
                    || !string.Equals(stored.Account, identity.Account, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(stored.Host, identity.Host, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("journal_identity_mismatch");
                // A backlog larger than the given capacity refuses the open, so lowering capacity
                // below the number of open records blocks the journal.
                if (stored.Records.Count > capacity) throw new BuildingRequestCapacityException("journal_full");
                document = stored;
            }
            else document = new Document { Scope = identity.Scope, Account = identity.Account, Host = identity.Host, Port = identity.Port, Character = identity.Character };
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// The location is under the user's local application data, in forever/&lt;name&gt;. The
    /// special folder is created if missing; the leaf folder is created by the constructor.
    /// </summary>
    public static string Folder(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "forever", name);
    public static string PathOf(string directory, BuildingRequestIdentity identity, string extension) => Path.Combine(directory, identity.Scope + extension);

    /// <summary>
    /// Every accessor goes through Open, so use after Dispose throws ObjectDisposedException.
    /// </summary>
    public IEnumerable<Entry> Entries => Open().Records;
    public Entry Find(Guid id) => Open().Records.Find(e => e.Id == id);
    public bool WasAcknowledged(Guid id) => Open().Acknowledged.Contains(id);

    public void Add(Guid id, byte[] request)
    {
        var existing = Find(id);
        if (existing != null)
        {
            if (!existing.Request.AsSpan().SequenceEqual(request)) throw new InvalidOperationException("request_id_reused");
            return;
        }
        // Capacity counts only open records; re-adding an existing Id is allowed even when the
        // journal is full.
        if (document.Records.Count >= capacity) throw new BuildingRequestCapacityException("journal_full");
        // The request is cloned, so later changes to the caller's array do not alter the journal.
        document.Records.Add(new Entry { Id = id, Request = (byte[])request.Clone() });
        Save();
    }

    /// <summary>
    /// Both mutators change the live entry inside the document and save at once. The entry must
    /// come from Find or Entries for the change to be saved.
    /// </summary>
    public void SetResponse(Entry entry, byte[] response) { entry.Response = (byte[])response.Clone(); Save(); }
    public void MarkConflicted(Entry entry) { entry.Conflicted = true; Save(); }

    public void Acknowledge(Guid id)
    {
        // An unknown or already removed id returns without writing the file.
        if (Open().Records.RemoveAll(e => e.Id == id) == 0) return;
        document.Acknowledged.Add(id);
        // The list is capped at capacity by dropping the oldest id. With capacity 2 and ids a and
        // b acknowledged, acknowledging c leaves b and c, and a late result for a then counts as
        // unmatched.
        if (document.Acknowledged.Count > capacity) document.Acknowledged.RemoveAt(0);
        Save();
    }

    /// <summary>Throws InvalidDataException when the file no longer holds what this journal last wrote.</summary>
    public void Verify()
    {
        Open();
        // A missing file reads as null. A journal that has never saved therefore passes, while a
        // deleted or rewritten file fails.
        string current = File.Exists(path) ? File.ReadAllText(path) : null;
        if (current != written) throw new InvalidDataException("journal_changed");
    }

    public void Dispose()
    {
        // An emptied journal leaves no file behind, so no identity stays on disk without work.
        if (document != null && lockStream != null && document.Records.Count == 0 && File.Exists(path) && File.ReadAllText(path) == written) File.Delete(path);
        // Clearing document makes later calls throw and lets a second Dispose skip the deletion.
        // The lock file is released but left on disk.
        document = null;
        lockStream?.Dispose();
        lockStream = null;
    }

    Document Open() => document ?? throw new ObjectDisposedException(nameof(RequestJournalFile));

    void Save()
    {
        // The whole document is serialized on each change, with byte arrays as base64. Writing a
        // temporary file and moving it over the journal means the journal path holds either the
        // old or the new full text.
        string json = JsonConvert.SerializeObject(document);
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, json);
        File.Move(temporary, path, true);
        // written changes only after the move has succeeded.
        written = json;
    }

    static Document Parse(string json)
    {
        try
        {
            // Unknown members are errors, and records without an Id or request bytes are rejected.
            // Every parse problem surfaces as InvalidDataException "journal_corrupt".
            var parsed = JsonConvert.DeserializeObject<Document>(json, new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error });
            if (parsed?.Records == null || parsed.Acknowledged == null || parsed.Records.Exists(e => e == null || e.Id == Guid.Empty || e.Request == null))
                throw new InvalidDataException("journal_corrupt");
            return parsed;
        }
        catch (JsonException e) { throw new InvalidDataException("journal_corrupt", e); }
    }
}
