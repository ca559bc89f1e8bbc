/*
 * Serves per-account settings documents and shared game documents to connected peers, backed by a
 * settings store that may be absent. Incoming payloads are decoded and routed either to a
 * game-document policy, chosen by document name, or to the per-account user-document path. User
 * work runs on background tasks, one at a time per account, under a 15-second timeout.
 * Game-document work queues on each policy's gate with a 20-second timeout and a cap on queued
 * requests. A cache holds each account's canonical user documents and is dropped whenever a
 * manifest is rebuilt, defaults are applied or a job fails, so the next read reloads from the
 * store.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using forever.RuntimeSupport;
using System.Threading;
using System.Threading.Tasks;

namespace forever.Goap.Authority;

/// <summary>
/// Owns the store and every policy gate, and releases both in Dispose.
/// </summary>
public sealed class SettingsAuthority : IDisposable
{
    /// <summary>
    /// Counts per user job from the moment it holds the account lock, not from when it was queued.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// The token source is created before the gate wait, so waiting behind other requests uses up
    /// this budget too.
    /// </summary>
    private static readonly TimeSpan GameDocumentTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Shared by uploads and "defaults_offer" requests, since both call AllowUpload; the 21st call
    /// inside one window is refused.
    /// </summary>
    public const int MaxUploadsPerMinute = 20;
    /// <summary>
    /// The counter lives on each policy, so every game document has its own limit, covering both
    /// running and waiting requests.
    /// </summary>
    private const int MaxQueuedGameDocuments = 8;
    /// <summary>
    /// May be null; each public entry point checks it before doing any work.
    /// </summary>
    private readonly BusinessCentralSettingsStore store;
    private readonly Func<string, string, bool> hasPermission;
    private readonly Action<string> info;
    private readonly Action<string
      > warn;
    /// <summary>
    /// Keyed by exact document name and filled only in the constructor; a duplicate policy name
    /// makes Dictionary.Add throw there.
    /// </summary>
    private readonly Dictionary<string, GameDocumentPolicy> gameDocuments = new(StringComparer.Ordinal);
    /// <summary>
    /// Account keys ignore case, but the inner dictionaries are plain, so every read or write of
    /// one locks that dictionary itself.
    /// </summary>
    private readonly ConcurrentDictionary<string, Dictionary<string, SettingsDocumentData>> cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One single-slot semaphore per account, created on first use and kept afterwards.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> accountLocks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per session id: the start of the current one-minute window and the number of calls made
    /// inside it.
    /// </summary>
    private readonly ConcurrentDictionary<int, (DateTime Minute, int Count)> uploadRate = new();
    /// <summary>
    /// Remembers each account's parsed distance together with the hash of the graphics document it
    /// came from.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Hash, float Distance)> objectDistances = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The store may be null, which makes Available false, but the callbacks and the policy list
    /// may not be.
    /// </summary>
    public SettingsAuthority(BusinessCentralSettingsStore store, Func<string, string, bool> hasPermission,
        IEnumerable<GameDocumentPolicy> gameDocumentPolicies, Action<string> info, Action<string> warn)
    {
        this.store = store;
        this.hasPermission = hasPermission ?? throw new ArgumentNullException(nameof(hasPermission));
        this.info = info ?? throw new ArgumentNullException(nameof(info));
        this.warn = warn ?? throw new ArgumentNullException(nameof(warn));
        foreach (var policy in gameDocumentPolicies ?? throw new ArgumentNullException(nameof(gameDocumentPolicies))) gameDocuments.Add(policy.Document, policy);
    }

    public bool Available => store != null;

    /// <summary>
    /// Sends one document as a Documents reply without touching the store, the cache or the peer's
    /// account.
    /// </summary>
    public static void SendTransient(ISettingsPeer peer, SettingsDocumentData document)
        => peer.Send(SettingsReply.Documents, SettingsSync.Encode([document]));

    /// <summary>
    /// Drops the cached documents first, so the manifest is rebuilt from the store.
    /// </summary>
    public void SendManifest(ISettingsPeer peer)
    {
        var account = peer.Account;
        // Peers without an account get no reply at all.
        if (string.IsNullOrEmpty(account)) return;
        if (store == null)
        {
            Result(peer, "defaults_authority_unavailable");
            return;
        }
        Run(peer, async ct =>
        {
            cache.TryRemove(account, out _);
            await SendCurrentManifest(store, peer, ct).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Replies with current copies of the requested user documents. Unknown names are skipped, and
    /// nothing is sent when none match.
    /// </summary>
    public void HandleRequest(ISettingsPeer peer, byte[] payload)
    {
        var account = peer.Account;
        if (string.IsNullOrEmpty(account)) return;
        if (store == null)
        {
            Result(peer, "defaults_authority_unavailable");
            return;
        }

        List<SettingsDocumentData> requested;
        try { requested = SettingsSync.Decode(payload); }
        catch (Exception e)
        {
            warn($"[UserSettings] invalid request from {account}: {e.Message}");
            return;
        }
        // Game documents leave here for their own policy path as a read (save is false) and never
        // take the account lock.
        if (TryGameDocument(peer, requested, false)) return;
        Run(peer, async ct =>
        {
            // A "defaults_offer" entry turns the whole request into a manifest refresh, charged
            // against the upload limit; other names in it are ignored.
            if (requested.Exists(d => d.Name == "defaults_offer"))
            {
                if (!AllowUpload(peer.SessionId))
                {
                    Result(peer, "settings_rate_limited_retry");
                    return;
                }
                await SendCurrentManifest(store, peer, ct).ConfigureAwait(false);
                return;
            }
            var documents = await Documents(store, account, ct).ConfigureAwait(false);
            var response = new List<SettingsDocumentData>();
            // The cached dictionary is shared with other threads, such as ObjectDistance, so it is
            // read under its own lock.
            lock (documents) foreach (var item in requested)
                    if (documents.TryGetValue(item.Name, out var current)) response.Add(current);
            if (response.Count > 0) peer.Send(SettingsReply.Documents, SettingsSync.Encode(response));
        });
    }

    /// <summary>
    /// The rate limit is checked before decoding, so malformed payloads also count against it.
    /// </summary>
    public void HandleUpload(ISettingsPeer peer, byte[] payload)
    {
        var account = peer.Account;
        if (string.IsNullOrEmpty(account)) return;
        if (store == null)
        {
            Result(peer, "defaults_authority_unavailable");
            return;
        }
        if (!AllowUpload(peer.SessionId))
        {
            warn($"[UserSettings] upload rate limit for {account}; ignored.");
            Result(peer, "settings_rate_limited_retry");
            return;
        }

        List<SettingsDocumentData> uploads;
        try { uploads = SettingsSync.Decode(payload); }
        catch (Exception e)
        {
            warn($"[UserSettings] invalid upload from {account}: {e.Message}");
            Result(peer, "settings_invalid_request");
            return;
        }
        // Game documents go to their policy as a save.
        if (TryGameDocument(peer, uploads, true)) return;
        // Publishing is refused before any work is queued; HandleDefaults checks the permission
        // again inside the job.
        if (uploads.Exists(d => d.Name == "defaults_publish") && !hasPermission(account, "cmd.movement"))
        {
            Result(peer, "defaults_permission_denied");
            return;
        }

        Run(peer, async ct =>
        {
            // A defaults command must be the only entry; otherwise the FormatException reaches
            // Run, which replies with the generic not-saved status.
            if (uploads.Exists(d => d.Name is "defaults_publish" or "defaults_decision"))
            {
                if (uploads.Count != 1)
                    throw new FormatException("Defaults commands must be sent separately.");
                await HandleDefaults(store, peer, uploads[0], ct).ConfigureAwait(false);
                return;
            }
            var current = await Documents(store, account, ct).ConfigureAwait(false);
            // The raw stored records are listed as well, because SaveExactAsync takes the stored
            // record while the cache holds only canonical content.
            var records = await store.ListAsync("USER", account, ct).ConfigureAwait(false);
            var acknowledged = new List<SettingsDocumentData>();
            var changed = new List<SettingsDocumentData>();
            foreach (var upload in uploads)
            {
                // For a rejected document, the peer gets an invalid-document status, and if the
                // account already has that document, the server copy is sent back.
                if (!SettingsSync.IsUserDocument(upload.Name) || upload.Content == null || !TryUserCanonical(upload.Name, upload.Content, out var canonical))
                {
                    warn($"[UserSettings] rejected document '{upload.Name}' from {account}.");
                    Result(peer, "settings_invalid_document");
                    lock (current) if (current.TryGetValue(upload.Name, out var existing)) changed.Add(existing);
                    continue;
                }
                var baseHash = SettingsSync.Hash(canonical);
                var storedRecord = records.FirstOrDefault(r => r.Name == upload.Name);
                // Compares the hash of the raw stored content with the hash of the canonical
                // upload. If the stored text is not canonical, an identical setting is written
                // again.
                var unchanged = storedRecord != null && SettingsSync.Hash(storedRecord.Content) == baseHash;
                if (!unchanged)
                    await store.SaveExactAsync(storedRecord, "USER", account, upload.Name, canonical, baseHash, account, ct).ConfigureAwait(false);
                // Updating the cache after the save lets later requests skip a reload; if the save
                // throws, Run drops the whole cache entry instead.
                lock (current) current[upload.Name] = new SettingsDocumentData { Name = upload.Name, Content = canonical, Hash = baseHash };
                // Acknowledgements carry only name and hash, no content.
                acknowledged.Add(new SettingsDocumentData { Name = upload.Name, Hash = baseHash });
                info($"[UserSettings] {account}/{upload.Name} {(unchanged ? "unchanged" : "stored")} ({baseHash.Substring(0, 12)}).");
            }
            if (acknowledged.Count > 0) peer.Send(SettingsReply.Ack, SettingsSync.Encode(acknowledged));
            if (changed.Count > 0) peer.Send(SettingsReply.Documents, SettingsSync.Encode(changed));
        });
    }

    /// <summary>
    /// Drops the session's rate window, so a later upload with the same id starts a fresh count of
    /// one.
    /// </summary>
    public void Forget(int sessionId) => uploadRate.TryRemove(sessionId, out _);

    /// <summary>
    /// Reads only the cache, never the store, and returns 380 when the account has no cached
    /// graphics document. When the cached hash equals the remembered one, the stored distance is
    /// returned without parsing; after an upload changes the hash, the document is parsed again.
    /// </summary>
    public float ObjectDistance(string? account)
    {
        string? raw = null, key = null;
        if (!string.IsNullOrEmpty(account) && cache.TryGetValue(account!, out var documents))
        {
            lock (documents) if (documents.TryGetValue("graphics", out var graphics)) { raw = graphics.Content; key = graphics.Hash; }
        }
        if (raw == null) return 380f;
        if (objectDistances.TryGetValue(account!, out var cached) && cached.Hash == key) return cached.Distance;
        var distance = GraphicsDistances.ResolveFromDocument("objectDistance", raw);
        // Stores the hash alongside the distance; a null hash is stored as "".
        objectDistances[account!] = (key ?? "", distance);
        return distance;
    }

    /// <summary>
    /// An unknown document name throws KeyNotFoundException from the indexer. The read runs under
    /// the policy gate, so the content is validated and passed to Confirmed; the result itself is
    /// discarded.
    /// </summary>
    public async Task LoadGameDocumentAsync(string document, CancellationToken ct)
    {
        if (store == null) throw new InvalidOperationException("defaults_authority_unavailable");
        var policy = gameDocuments[document];
        await policy.Gate.WaitAsync(ct).ConfigureAwait(false);
        try { await ReadGameDocument(store, policy, ct).ConfigureAwait(false); }
        finally { policy.Gate.Release(); }
    }

    public void Dispose()
    {
        store?.Dispose();
        foreach (var policy in gameDocuments.Values) policy.Gate.Dispose();
    }

    /// <summary>
    /// The first entry whose name has a policy claims the whole message. More than one entry is
    /// refused with invalid_request rather than handed to the user path. Returns true whenever a
    /// policy matched.
    /// </summary>
    private bool TryGameDocument(ISettingsPeer peer, List<SettingsDocumentData> documents, bool save)
    {
        GameDocumentPolicy? policy = null;
        foreach (var document in documents)
            if (gameDocuments.TryGetValue(document.Name, out var found)) { policy = found; break; }
        if (policy == null) return false;
        if (documents.Count != 1) Result(peer, "settings_invalid_request");
        else HandleGameDocument(peer, policy, documents[0], save);
        return true;
    }

    /// <summary>
    /// Checks, in order, authentication, permission (always for saves, and for reads only when the
    /// policy demands it), the store and the queue cap. Any failure replies at once with a
    /// policy-keyed error.
    /// </summary>
    private void HandleGameDocument(ISettingsPeer peer, GameDocumentPolicy policy,
        SettingsDocumentData request, bool save)
    {
        var bc = store;
        if (!peer.Authenticated || string.IsNullOrEmpty(peer.Account)) GameReply(peer, policy, null, policy.Key("authentication_required"));
        else if ((save || policy.ReadRequiresPermission) && !hasPermission(peer.Account, policy.Permission)) GameReply(peer, policy, null, policy.Key("permission_denied"));
        else if (bc == null) GameReply(peer, policy, null, policy.Key("authority_unavailable"));
        else if (Interlocked.Increment(ref policy.Queued) > MaxQueuedGameDocuments)
        {
            Interlocked.Decrement(ref policy.Queued);
            GameReply(peer, policy, null, policy.Key("busy"));
        }
        else _ = Task.Run(async () =>
        {
            try
            {
                using var timeout = new CancellationTokenSource(GameDocumentTimeout);
                await policy.Gate.WaitAsync(timeout.Token).ConfigureAwait(false);
                try
                {
                    var (current, content) = await ReadGameDocument(bc, policy, timeout.Token).ConfigureAwait(false);
                    if (save)
                    {
                        // The permission is checked again after the gate wait, because it may have
                        // been withdrawn while the request was queued.
                        if (!peer.Authenticated || !hasPermission(peer.Account!, policy.Permission))
                            throw new InvalidOperationException(policy.Key("permission_denied"));
                        // The client must send the hash of the content it edited. If another save
                        // landed first, the hashes differ and the peer is told the document
                        // changed.
                        if (request.Hash != policy.Hash(content)) throw new InvalidOperationException(policy.Changed);
                        // The merged result is validated before saving, and the content the store
                        // returns is validated again before Confirmed sees it.
                        var next = policy.Merge(content, request.Content ?? "");
                        policy.Validate(next);
                        var saved = await bc.SaveExactAsync(current, "GAME", "", policy.Document, next,
                            policy.Hash(next), peer.Account!, timeout.Token).ConfigureAwait(false);
                        content = saved.Content;
                        policy.Validate(content);
                        policy.Confirmed?.Invoke(content);
                        info($"[{policy.Document}] {peer.Account}: BC revision {saved.Revision}.");
                    }
                    // A read whose hash already matches, under a policy with OmitUnchangedContent,
                    // is answered without content; saves always send content.
                    GameReply(peer, policy, content, null, !save && policy.OmitUnchangedContent
                        && request.Hash == policy.Hash(content));
                }
                finally { policy.Gate.Release(); }
            }
            catch (Exception error)
            {
                warn($"[{policy.Document}] {peer.Account}: request failed ({error.GetType().Name}).");
                // Store conflicts with status 412 or 409 map to the policy's changed message.
                // Format and invalid-operation errors pass through Bounded. Everything else,
                // including timeouts, becomes authority_unavailable.
                GameReply(peer, policy, null, error is BusinessCentralApiException api && (int)api.Status is 412 or 409
                    ? policy.Changed : error is FormatException or InvalidOperationException
                        ? Bounded(policy, error.Message) : policy.Key("authority_unavailable"));
            }
            finally { Interlocked.Decrement(ref policy.Queued); }
        });
    }

    /// <summary>
    /// A missing record yields policy.Empty(); SingleOrDefault throws if two records share the
    /// name. Every read is validated and handed to Confirmed.
    /// </summary>
    private static async Task<(SettingDocumentRecord? Document, string Content)> ReadGameDocument(
        BusinessCentralSettingsStore bc, GameDocumentPolicy policy, CancellationToken ct)
    {
        var records = await bc.ListAsync("GAME", "", ct).ConfigureAwait(false);
        var current = records.SingleOrDefault(r => r.Name == policy.Document);
        var content = current == null ? policy.Empty() : current.Content;
        policy.Validate(content);
        policy.Confirmed?.Invoke(content);
        return (current, content);
    }

    /// <summary>
    /// Only messages that start with the policy prefix plus "_" and are at most 64 characters reach
    /// the peer. For prefix "p", "p_limit" passes, while any longer or unprefixed text becomes
    /// invalid_document.
    /// </summary>
    private static string Bounded(GameDocumentPolicy policy, string? message)
        => message != null && message.StartsWith(policy.Prefix + "_", StringComparison.Ordinal) && message.Length <= 64
            ? message : policy.Key("invalid_document");

    /// <summary>
    /// Errors go out as an Ack whose content is {"error": …} with an empty hash. Success goes out
    /// as Documents. An unchanged reply has null content but still carries the hash of the real
    /// content.
    /// </summary>
    private static void GameReply(ISettingsPeer peer, GameDocumentPolicy policy, string? content,
        string? error, bool unchanged = false)
    {
        var document = new SettingsDocumentData
        {
            Name = policy.Document,
            Content = error != null ? new Newtonsoft.Json.Linq.JObject { ["error"] = error }.ToString()
                : unchanged ? null : content,
            Hash = error == null ? policy.Hash(content ?? "") : ""
        };
        peer.Send(error == null ? SettingsReply.Documents : SettingsReply.Ack, SettingsSync.Encode([document]));
    }

    /// <summary>
    /// Needs a "user_defaults" record with a positive revision and content that parses. When the
    /// record stores a hash, it must equal the computed one. These InvalidOperationException
    /// messages reach the peer through Run as status strings.
    /// </summary>
    private static async Task<SettingDocumentRecord> Defaults(BusinessCentralSettingsStore bc, CancellationToken ct)
    {
        var records = await bc.ListAsync("GAME", "", ct).ConfigureAwait(false);
        var defaults = records.FirstOrDefault(r => r.Name == "user_defaults");
        if (defaults == null || defaults.Revision <= 0) throw new InvalidOperationException("defaults_authority_unavailable");
        UserDefaults.Parse(defaults.Content);
        var hash = SettingsSync.Hash(defaults.Content);
        if (!string.IsNullOrEmpty(defaults.ContentHash) && defaults.ContentHash != hash)
            throw new InvalidOperationException("defaults_authority_hash_mismatch");
        return defaults;
    }

    /// <summary>
    /// An account with no acknowledgement and no graphics or ui document gets the defaults accepted
    /// automatically, then is listed again. The manifest holds name and hash of each user document,
    /// plus a "defaults_offer" with revision, hash and a pending flag.
    /// </summary>
    private async Task SendCurrentManifest(BusinessCentralSettingsStore bc, ISettingsPeer peer, CancellationToken ct)
    {
        var account = peer.Account!;
        var defaults = await Defaults(bc, ct).ConfigureAwait(false);
        var users = await bc.ListAsync("USER", account, ct).ConfigureAwait(false);
        var ack = users.FirstOrDefault(r => r.Name == "defaults_ack");
        if (ack == null && !users.Any(r => r.Name is "graphics" or "ui"))
        {
            await DecideDefaults(bc, account, defaults, users, "accept", ct).ConfigureAwait(false);
            users = await bc.ListAsync("USER", account, ct).ConfigureAwait(false);
            ack = users.FirstOrDefault(r => r.Name == "defaults_ack");
        }
        // Reloads the user documents so the manifest reflects any defaults just applied.
        cache.TryRemove(account, out _);
        var docs = await Documents(bc, account, ct).ConfigureAwait(false);
        var hash = SettingsSync.Hash(defaults.Content);
        var offer = new Newtonsoft.Json.Linq.JObject { ["revision"] = defaults.Revision,
            ["hash"] = hash, ["pending"] = !UserDefaults.IsAcknowledged(ack?.Content, defaults.Revision, hash) };
        var manifest = new List<SettingsDocumentData>();
        lock (docs) foreach (var d in docs.Values) manifest.Add(new SettingsDocumentData { Name = d.Name, Hash = d.Hash });
        manifest.Add(new SettingsDocumentData { Name = "defaults_offer", Content = offer.ToString(), Hash = hash });
        peer.Send(SettingsReply.Manifest, SettingsSync.Encode(manifest));
    }

    /// <summary>
    /// RequireVersion ties the command to the current defaults revision and hash. Publishing
    /// replaces the defaults. A decision is written only if this revision and hash are not yet
    /// acknowledged, so repeating it changes nothing but still gets a status. Both branches end
    /// with a fresh manifest.
    /// </summary>
    private async Task HandleDefaults(BusinessCentralSettingsStore bc, ISettingsPeer peer,
        SettingsDocumentData command, CancellationToken ct)
    {
        var account = peer.Account!;
        if (command.Content == null) throw new FormatException("Missing defaults command.");
        var request = Newtonsoft.Json.Linq.JObject.Parse(SettingsSync.Canonicalize(command.Content));
        var defaults = await Defaults(bc, ct).ConfigureAwait(false);
        UserDefaults.RequireVersion(request, defaults.Revision, SettingsSync.Hash(defaults.Content));
        if (command.Name == "defaults_publish")
        {
            // Checked again here because the job runs later than the upload-time check.
            if (!hasPermission(account, "cmd.movement"))
                throw new UnauthorizedAccessException("defaults_permission_denied");
            var bundle = UserDefaults.Parse(request["defaults"]?.ToString() ?? "");
            var canonical = SettingsSync.Canonicalize(bundle.ToString());
            await bc.ReplaceAsync(defaults, canonical, SettingsSync.Hash(canonical), account, ct).ConfigureAwait(false);
            Result(peer, "defaults_published");
        }
        else
        {
            var decision = request.Value<string>("decision");
            if (decision != "accept" && decision != "decline") throw new FormatException("Invalid defaults decision.");
            var users = await bc.ListAsync("USER", account, ct).ConfigureAwait(false);
            var acknowledgement = users.FirstOrDefault(r => r.Name == "defaults_ack");
            if (!UserDefaults.IsAcknowledged(acknowledgement?.Content, defaults.Revision, SettingsSync.Hash(defaults.Content)))
                await DecideDefaults(bc, account, defaults, users, decision!, ct).ConfigureAwait(false);
            Result(peer, decision == "accept" ? "defaults_accepted" : "defaults_declined");
        }
        await SendCurrentManifest(bc, peer, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds one request holding the current revisions of graphics, ui and defaults_ack (0 when
    /// missing), the new contents with their hashes, and an acknowledgement recording revision,
    /// hash and decision; the store applies it in a single call.
    /// </summary>
    private async Task DecideDefaults(BusinessCentralSettingsStore bc, string account,
        SettingDocumentRecord defaults, IReadOnlyList<SettingDocumentRecord> users, string decision, CancellationToken ct)
    {
        var bundle = UserDefaults.Parse(defaults.Content);
        var graphics = UserDefaults.Apply(users.FirstOrDefault(r => r.Name == "graphics")?.Content, (Newtonsoft.Json.Linq.JObject)bundle["graphics"]!);
        var ui = UserDefaults.Apply(users.FirstOrDefault(r => r.Name == "ui")?.Content, (Newtonsoft.Json.Linq.JObject)bundle["ui"]!);
        var acknowledgement = SettingsSync.Canonicalize(new Newtonsoft.Json.Linq.JObject { ["revision"] = defaults.Revision,
            ["hash"] = SettingsSync.Hash(defaults.Content), ["decision"] = decision }.ToString());
        var request = new Newtonsoft.Json.Linq.JObject
        {
            ["decision"] = decision,
            ["hash"] = SettingsSync.Hash(defaults.Content),
            ["graphicsRevision"] = users.FirstOrDefault(r => r.Name == "graphics")?.Revision ?? 0,
            ["uiRevision"] = users.FirstOrDefault(r => r.Name == "ui")?.Revision ?? 0,
            ["ackRevision"] = users.FirstOrDefault(r => r.Name == "defaults_ack")?.Revision ?? 0,
            ["graphicsContent"] = graphics,
            ["graphicsHash"] = SettingsSync.Hash(graphics),
            ["uiContent"] = ui,
            ["uiHash"] = SettingsSync.Hash(ui),
            ["ackContent"] = acknowledgement,
            ["ackHash"] = SettingsSync.Hash(acknowledgement)
        };
        await bc.ApplyUserDefaultsAsync(defaults, account, request, ct).ConfigureAwait(false);
        // The designer's wheel steps come with the defaults as a document of their own.
        if (decision == "accept" && bundle["designer"] is Newtonsoft.Json.Linq.JObject steps)
        {
            var current = users.FirstOrDefault(r => r.Name == "designer");
            var designer = UserDefaults.Apply(current?.Content, steps);
            // The designer document is saved after the combined call, so if this save fails, the
            // other documents are already written.
            await bc.SaveExactAsync(current, "USER", account, "designer", designer, SettingsSync.Hash(designer), account, ct).ConfigureAwait(false);
        }
        // The account's cache is stale after these writes.
        cache.TryRemove(account, out _);
    }

    /// <summary>
    /// Wraps a status string in a "defaults_result" document sent as an Ack, without a hash.
    /// </summary>
    private static void Result(ISettingsPeer peer, string status)
        => peer.Send(SettingsReply.Ack, SettingsSync.Encode([new SettingsDocumentData
        { Name = "defaults_result", Content = new Newtonsoft.Json.Linq.JObject { ["status"] = status }.ToString() }]));

    /// <summary>
    /// Canonicalizes any user document and validates graphics, ui, designer and interactions by
    /// their own rules. Any exception yields false with an empty canonical string.
    /// </summary>
    private static bool TryUserCanonical(string name, string content, out string canonical)
    {
        try
        {
            canonical = SettingsSync.Canonicalize(content);
            if (name is "graphics" or "ui") UserDefaults.Validate(name, Newtonsoft.Json.Linq.JObject.Parse(canonical));
            if (name == "designer") DesignerWorkflow.Validate(Newtonsoft.Json.Linq.JObject.Parse(canonical));
            if (name == "interactions") InteractionPreferences.Validate(Newtonsoft.Json.Linq.JObject.Parse(canonical));
            return true;
        }
        catch (Exception) { canonical = ""; return false; }
    }

    /// <summary>
    /// Fixed window that starts at the first call after expiry, and refused calls still raise the
    /// count. Calls 1–20 at 0–30 s pass and the 21st at 40 s fails; a call at 61 s resets the
    /// window to (61 s, 1).
    /// </summary>
    private bool AllowUpload(int sessionId)
    {
        var now = DateTime.UtcNow;
        return uploadRate.AddOrUpdate(sessionId,
            _ => (now, 1),
            (_, old) => now - old.Minute > TimeSpan.FromMinutes(1) ? (now, 1) : (old.Minute, old.Count + 1)).Count <= MaxUploadsPerMinute;
    }

    /// <summary>
    /// Returns the cached dictionary when present; otherwise loads the account's records, skipping
    /// server-owned and non-user names. A stored document that fails canonicalization throws
    /// FormatException and fails the whole job. GetOrAdd keeps whichever dictionary was stored
    /// first.
    /// </summary>
    private async Task<Dictionary<string, SettingsDocumentData>> Documents(BusinessCentralSettingsStore bc,
        string account, CancellationToken ct)
    {
        if (cache.TryGetValue(account, out var cached)) return cached;
        var docs = new Dictionary<string, SettingsDocumentData>(StringComparer.Ordinal);
        foreach (var record in await bc.ListAsync("USER", account, ct).ConfigureAwait(false))
        {
            if (SettingsSync.IsServerOwnedUserDocument(record.Name)) continue;
            if (!SettingsSync.IsUserDocument(record.Name)) continue;
            if (!TryUserCanonical(record.Name, record.Content, out var canonical))
                throw new FormatException($"Invalid authoritative BC document {account}/{record.Name}.");
            docs[record.Name] = new SettingsDocumentData { Name = record.Name, Content = canonical, Hash = SettingsSync.Hash(canonical) };
        }
        return cache.GetOrAdd(account, docs);
    }

    /// <summary>
    /// Queues the work on the thread pool behind the account's semaphore, so jobs for one account
    /// never overlap. On any exception, the cache is dropped and the peer gets the exception
    /// message when it is an InvalidOperationException, otherwise the generic not-saved status.
    /// </summary>
    private void Run(ISettingsPeer peer, Func<CancellationToken, Task> work)
    {
        var account = peer.Account!;
        var accountLock = accountLocks.GetOrAdd(account, _ => new SemaphoreSlim(1, 1));
        _ = Task.Run(async () =>
        {
            // This wait has no timeout; the 15-second limit starts only once the lock is held.
            await accountLock.WaitAsync().ConfigureAwait(false);
            try
            {
                using var cts = new CancellationTokenSource(Timeout);
                await work(cts.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                cache.TryRemove(account, out _);
                Result(peer, e is InvalidOperationException ? e.Message : "settings_not_saved_or_synchronized");
                warn($"[UserSettings] {account} (session {peer.SessionId}): {e.GetBaseException().Message}");
            }
            finally { accountLock.Release(); }
        });
    }
}
