/*
 * Saves and loads an agent world snapshot as rows in Business Central entity sets. The snapshot
 * holds settlements, buildings, residents, resident action states, command receipts and one
 * world-state row, and every row carries the world seed. Each EntitySet keeps the compact JSON
 * that Business Central last confirmed for every key, so SaveAsync sends only rows whose JSON
 * changed and deletes confirmed keys that disappeared. WriteBatchAsync sends those changes in
 * batches and retries a rejected POST as PATCH, or a missing PATCH as POST, once. Terminal command
 * receipts move from the hot confirmed map into an archived-id set, which Contains and LoadAsync
 * read, fetching archived bodies into a bounded cache. saveGate serializes saves and fixture
 * cleanup, while receiptLock guards the maps, sets and counters that readers share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Agents
{
    /// <summary>Business Central persistence for the barter settlements, building stock and resident state.</summary>
    public sealed partial class BusinessCentralSettlementStore : ISettlementStore, ISettlementRecoveryPreparation, IDisposable, IWorldCommandReceiptArchive, IWorldCommandReceiptArchiveProvider
    {
        public const int PageSize = 1000;
        /// <summary>The receipt identity index is intentionally far more compact than durable command rows.</summary>
        public const int ReceiptIndexPageSize = 10_000;

        /// <summary>
        /// Stored in place of any last-growth time below this value, for example double.MinValue,
        /// because such a double cannot be converted to decimal. ReadSettlement maps a stored value
        /// at or below it back to double.MinValue.
        /// </summary>
        private const decimal NoGrowthSentinel = -999_999_999m;
        /// <summary>
        /// These caps are counted in characters and checked both when encoding and when reading. A
        /// value over a cap therefore fails with InvalidDataException instead of being silently
        /// shortened.
        /// </summary>
        internal const int MaxSimulationStateLength = 16_384;
        internal const int MaxActionPayloadLength = 16_384;
        /// <summary>
        /// This cap also bounds the serialized world execution checkpoint, not only the scheduler
        /// JSON.
        /// </summary>
        internal const int MaxSchedulerStateLength = 16_777_216;
        /// <summary>
        /// Every batch request goes through this wrapper, and its batch counters are sampled by
        /// SaveAsync to report per-save request, byte and time totals. Dispose disposes it.
        /// </summary>
        private readonly BusinessCentralHttp http;
        /// <summary>
        /// Written into every row this store produces. DeleteOwnedFixtureReceiptsAsync only runs
        /// when this seed is negative.
        /// </summary>
        private readonly int worldSeed;
        /// <summary>
        /// Holds a single permit, so SaveAsync and DeleteOwnedFixtureReceiptsAsync never overlap;
        /// both reset and write firstFailure and update the Confirmed maps.
        /// </summary>
        private readonly SemaphoreSlim saveGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Sum of Stopwatch ticks spent inside batch calls during the current save. It is reset at
        /// the start of SaveAsync and added to with Interlocked by WriteBatchAsync.
        /// </summary>
        private long batchElapsedTicks;

        /// <summary>
        /// Each Name becomes part of the request path that WriteBatchAsync builds as CompanySegment
        /// plus the name.
        /// </summary>
        private readonly EntitySet settlements = new EntitySet { Name = "agentSettlements" };
        private readonly EntitySet buildings = new EntitySet { Name = "agentBuildings" };
        private readonly EntitySet residents = new EntitySet { Name = "agentResidents" };
        private readonly EntitySet actionStates = new EntitySet { Name = "agentActionStates" };
        private readonly EntitySet worldStates = new EntitySet { Name = "agentWorldStates" };
        private readonly EntitySet commandReceipts = new EntitySet { Name = "agentCommandReceipts" };
        /// <summary>
        /// Guards every Confirmed map, archivedReceipts, archiveCache with its order queue,
        /// receiptConfirmationVersion and receiptIndexLoaded, because readers can call in while a
        /// save is running.
        /// </summary>
        private readonly object receiptLock = new object();
        /// <summary>
        /// Ids of terminal receipts that were taken out of the hot confirmed map. Only the id is
        /// kept, and the body is fetched again on demand by LoadAsync.
        /// </summary>
        private readonly HashSet<Guid> archivedReceipts = new HashSet<Guid>();
        /// <summary>
        /// Bounded cache of archived receipts fetched by LoadAsync. archiveCacheOrder records
        /// insertion order so the oldest entry is evicted first.
        /// </summary>
        private readonly Dictionary<Guid, WorldCommandReceipt> archiveCache = new Dictionary<Guid, WorldCommandReceipt>();
        private readonly Queue<Guid> archiveCacheOrder = new Queue<Guid>();
        /// <summary>
        /// Two permits, so at most two archive fetches from LoadAsync run at the same time.
        /// </summary>
        private readonly SemaphoreSlim archiveFetchGate = new SemaphoreSlim(2, 2);
        internal const int ArchiveCacheLimit = 1024;
        /// <summary>
        /// Up to this many reappearing archived receipts are checked with one fetch each, and
        /// larger sets go through a ledger scan. ReadBuilding also uses it as the upper bound for a
        /// delivered array length.
        /// </summary>
        internal const int ArchiveBulkVerificationThreshold = 64;
        /// <summary>
        /// Incremented after every commandReceipts persist and after fixture deletion, so readers
        /// can see that the receipt confirmation state may have changed.
        /// </summary>
        private long receiptConfirmationVersion;
        /// <summary>
        /// Until this is true, Contains and LoadAsync throw, IsConfirmedTerminal returns false, and
        /// fixture cleanup refuses to run.
        /// </summary>
        private bool receiptIndexLoaded;

        /// <summary>
        /// Confirmed maps a row key (a GUID in "D" form) to the canonical JSON that Business
        /// Central last accepted. It is the baseline SaveAsync diffs against, and it is compared
        /// ordinally.
        /// </summary>
        private sealed class EntitySet
        {
            public string Name = "";
            public readonly Dictionary<string, string> Confirmed = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        private enum WriteKind
        {
            Post = 0,
            Patch = 1,
            Delete = 2
        }

        /// <summary>
        /// One pending operation on one row. A null Canonical marks a delete, so a successful write
        /// either stores the new canonical text or removes the key from Confirmed. Kind can flip
        /// during a retry, and Retried limits that flip to one.
        /// </summary>
        private sealed class RowWrite
        {
            public RowWrite(string key, JObject body, string canonical, WriteKind kind)
            {
                Key = key;
                Body = body;
                Canonical = canonical;
                Kind = kind;
            }

            public string Key { get; }
            public JObject Body { get; }
            public string Canonical { get; }
            public WriteKind Kind { get; set; }
            public bool Done { get; set; }
            public bool Retried { get; set; }
        }

        public BusinessCentralSettlementStore(BusinessCentralOptions options, int worldSeed, HttpMessageHandler handler = null)
        {
            http = new BusinessCentralHttp(options, handler, false);
            this.worldSeed = worldSeed;
        }

        /// <summary>How many rows the most recent save wrote (changes only).</summary>
        public int LastSaveWrites { get; private set; }
        /// <summary>How many rows the most recent save failed to write (they are kept and retried next time).</summary>
        public int LastSaveFailures { get; private set; }
        /// <summary>Performance accounting for the latest save.</summary>
        public long LastSaveBatchRequests { get; private set; }
        public long LastSaveBatchBytes { get; private set; }
        public double LastSaveBatchMs { get; private set; }
        public double LastSaveBatchRequestMs { get; private set; }
        public double LastSaveDurationMs { get; private set; }
        public int LastSaveArchivedVerified { get; private set; }
        public double LastSaveArchiveVerifyMs { get; private set; }
        public int LastSaveReceiptsArchived { get; private set; }
        public double LastLoadDurationMs { get; private set; }
        public double LastLoadReceiptIndexMs { get; private set; }
        public int LastLoadReceiptIndexRows { get; private set; }
        public int LastLoadHotReceipts { get; private set; }

        /// <summary>
        /// Blocks the caller until the asynchronous load finishes.
        /// </summary>
        public AgentWorldSnapshot Load()
        {
            return LoadAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>Every row is confirmed individually, so only changes are sent and one bad row cannot block the rest.</summary>
        public void Save(AgentWorldSnapshot snapshot)
        {
            SaveAsync(snapshot, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>Rejects an older snapshot before the simulation can erase a stale checkpoint gap.</summary>
        public void PrepareRecovery(AgentWorldSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            AgentWorldSnapshot current = Load();
            if (current.SnapshotRevision > snapshot.SnapshotRevision ||
                current.SnapshotRevision == snapshot.SnapshotRevision && Round(current.SavedHours) > Round(snapshot.SavedHours))
                throw new InvalidDataException("Business Central has a newer recovery boundary than the journal.");
        }

        public IWorldCommandReceiptArchive ReceiptArchive => this;
        /// <summary>
        /// Each of these reads takes receiptLock, so it sees a consistent value while a save is
        /// updating the maps.
        /// </summary>
        public bool IsAvailable { get { lock (receiptLock) return receiptIndexLoaded; } }
        public long ConfirmationVersion { get { lock (receiptLock) return receiptConfirmationVersion; } }
        public int ArchivedReceiptCount { get { lock (receiptLock) return archivedReceipts.Count; } }
        public int HotConfirmedReceiptCount { get { lock (receiptLock) return commandReceipts.Confirmed.Count; } }

        /// <summary>
        /// An id counts as present if it is in the archived set, or if its hot confirmed row has a
        /// terminal status. A hot confirmed receipt that is still in status 1 returns false.
        /// </summary>
        public bool Contains(Guid commandId)
        {
            lock (receiptLock)
            {
                if (!receiptIndexLoaded) throw new InvalidOperationException("The command receipt archive is not loaded.");
                return archivedReceipts.Contains(commandId) ||
                       commandReceipts.Confirmed.TryGetValue(commandId.ToString("D"), out string canonical) && IsTerminal(canonical);
            }
        }

        /// <summary>True only when Business Central has confirmed this exact receipt. It still must be verified.</summary>
        public bool IsConfirmedTerminal(WorldCommandReceipt receipt)
        {
            // Rebuilds the row the way a save would and compares canonical text, so a difference
            // in any one field returns false. A receipt that fails WriteCommandReceipt validation
            // also returns false instead of throwing.
            if (receipt == null || receipt.Status == CommandStatus.Accepted) return false;
            string canonical;
            try { canonical = Canonical(WriteCommandReceipt(receipt)); }
            catch (InvalidDataException) { return false; }
            lock (receiptLock)
            {
                return receiptIndexLoaded &&
                       commandReceipts.Confirmed.TryGetValue(receipt.CommandId.ToString("D"), out string confirmed) &&
                       confirmed == canonical;
            }
        }

        public async Task<WorldCommandReceipt> LoadAsync(Guid commandId, CancellationToken ct)
        {
            // Lookups run in this order: the cache, then a hot terminal row, then the archived
            // set. An id found in none of them throws KeyNotFoundException. The lock is released
            // before any await, because C# does not allow await inside a lock.
            lock (receiptLock)
            {
                if (!receiptIndexLoaded) throw new InvalidOperationException("The command receipt archive is not loaded.");
                if (archiveCache.TryGetValue(commandId, out WorldCommandReceipt cached)) return cached.Copy();
                if (commandReceipts.Confirmed.TryGetValue(commandId.ToString("D"), out string canonical) && IsTerminal(canonical))
                    return ReadCommandReceipt(JObject.Parse(canonical));
                if (!archivedReceipts.Contains(commandId)) throw new KeyNotFoundException("The command receipt is not archived.");
            }
            // This is outside the try, so a cancelled wait leaves the gate untouched and nothing
            // is released that was never taken.
            await archiveFetchGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                WorldCommandReceipt receipt = await FetchReceiptAsync(commandId, ct).ConfigureAwait(false);
                // An archived receipt must be terminal, so a fetched status of Accepted is treated
                // as corrupt data.
                if (receipt.Status == CommandStatus.Accepted) throw new InvalidDataException("Business Central returned a non-terminal archived command receipt.");
                lock (receiptLock)
                {
                    // When two fetches of the same id finish, only the first one is cached. This
                    // keeps each id in archiveCacheOrder only once, so eviction stays in step with
                    // the cache.
                    if (!archiveCache.ContainsKey(commandId))
                    {
                        archiveCache[commandId] = receipt.Copy();
                        // Eviction is first in, first out. Inserting the 1025th distinct id
                        // dequeues and removes the earliest cached id, which keeps the cache at
                        // 1024 entries.
                        archiveCacheOrder.Enqueue(commandId);
                        while (archiveCacheOrder.Count > ArchiveCacheLimit) archiveCache.Remove(archiveCacheOrder.Dequeue());
                    }
                }
                return receipt;
            }
            finally { archiveFetchGate.Release(); }
        }

        /// <summary>
        /// Treats any status other than 1 as terminal. For example, {"status":3} is terminal, while
        /// {"status":1} and a row with no status are not.
        /// </summary>
        private static bool IsTerminal(string canonical)
        {
            int? status = ((JObject)JObject.Parse(canonical)).Value<int?>("status");
            return status.HasValue && status.GetValueOrDefault() != 1;
        }

        /// <summary>Removes hot copies now verified in the archive. Returns the locally known archived total.</summary>
        private async Task<int> ReconcileArchivedReceiptsAsync(Dictionary<string, JObject> receiptRows, CancellationToken ct)
        {
            // The per-save archive statistics are reset here so that a save with nothing to verify
            // reports zeros.
            var reappeared = new Dictionary<Guid, string>();
            LastSaveArchivedVerified = 0;
            LastSaveArchiveVerifyMs = 0;
            LastSaveReceiptsArchived = 0;
            lock (receiptLock)
            {
                // Finds snapshot receipts whose ids are already archived. These have to match the
                // archived copy and must not be posted again as new hot rows.
                foreach (KeyValuePair<string, JObject> row in receiptRows)
                    if (archivedReceipts.Contains(Guid.Parse(row.Key))) reappeared[Guid.Parse(row.Key)] = Canonical(row.Value);
            }
            if (reappeared.Count > 0)
            {
                var verifyWatch = Stopwatch.StartNew();
                // For 64 or fewer reappearing receipts, each is fetched and compared by canonical
                // text. Above 64, they are checked through a ledger scan.
                if (reappeared.Count <= ArchiveBulkVerificationThreshold)
                {
                    foreach (KeyValuePair<Guid, string> entry in reappeared)
                    {
                        WorldCommandReceipt archived = await FetchReceiptAsync(entry.Key, ct).ConfigureAwait(false);
                        // A mismatch throws before any row of this save is written, so the whole
                        // save is aborted.
                        if (Canonical(WriteCommandReceipt(archived)) != entry.Value) throw ArchivedConflict(entry.Key);
                    }
                }
                else await VerifyArchivedByLedgerScanAsync(reappeared, ct).ConfigureAwait(false);
                // Once verified, these rows are removed from the snapshot rows, so the
                // commandReceipts persist neither posts nor patches them.
                foreach (Guid id in reappeared.Keys) receiptRows.Remove(id.ToString("D"));
                LastSaveArchivedVerified = reappeared.Count;
                LastSaveArchiveVerifyMs = verifyWatch.Elapsed.TotalMilliseconds;
            }
            lock (receiptLock)
            {
                // Moves every terminal confirmed receipt that the snapshot no longer carries into
                // the archived set. Because it also leaves Confirmed, the later commandReceipts
                // persist with deletes does not delete it in Business Central; only non-terminal
                // rows missing from the snapshot get deleted. ToList is needed because the
                // dictionary is changed during the loop.
                foreach (KeyValuePair<string, string> confirmed in commandReceipts.Confirmed.Where(x => !receiptRows.ContainsKey(x.Key) && IsTerminal(x.Value)).ToList())
                {
                    archivedReceipts.Add(Guid.Parse(confirmed.Key));
                    commandReceipts.Confirmed.Remove(confirmed.Key);
                    LastSaveReceiptsArchived++;
                }
                // SaveAsync keeps the world-state row alive when this count is above zero, even if
                // no other world content exists.
                return archivedReceipts.Count;
            }
        }

        public IReadOnlyList<WorldCommandReceipt> LoadReceiptLedger()
        {
            // Blocks the caller until the asynchronous ledger load finishes.
            return LoadReceiptLedgerAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Manual/test-only cleanup for isolated negative simulation seeds. It deliberately refuses
        /// Business Central's configured world seed and deletes only the supplied unique receipt IDs.
        /// </summary>
        public int DeleteOwnedFixtureReceipts(IReadOnlyCollection<Guid> ownedCommandIds)
        {
            return DeleteOwnedFixtureReceiptsAsync(ownedCommandIds, CancellationToken.None).GetAwaiter().GetResult();
        }

        public async Task<int> DeleteOwnedFixtureReceiptsAsync(IReadOnlyCollection<Guid> ownedCommandIds, CancellationToken ct)
        {
            // A seed of 0 or 42 is refused, while a seed of -7 is allowed.
            if (worldSeed >= 0) throw new InvalidOperationException("Fixture receipt cleanup is only allowed for isolated negative test world seeds.");
            // Guid.Empty is rejected as an entry because it is also what ParseGuid returns for an
            // id it cannot parse.
            if (ownedCommandIds == null || ownedCommandIds.Count == 0 || ownedCommandIds.Contains(Guid.Empty))
                throw new ArgumentException("Owned fixture command ids must be a non-empty list of non-empty GUIDs.", nameof(ownedCommandIds));
            HashSet<Guid> owned = new HashSet<Guid>(ownedCommandIds);
            // Holding saveGate keeps a save from re-posting or re-confirming receipts while they
            // are being deleted.
            await saveGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                lock (receiptLock)
                {
                    if (!receiptIndexLoaded) throw new InvalidOperationException("Load the fixture seed before cleaning up its receipts.");
                    // All hot confirmed rows must already be gone, which is what saving an empty
                    // snapshot leaves behind. The world-state set is not part of this check.
                    if (settlements.Confirmed.Count + buildings.Confirmed.Count + residents.Confirmed.Count +
                        actionStates.Confirmed.Count + commandReceipts.Confirmed.Count > 0)
                        throw new InvalidOperationException("Clear the fixture's world rows (save an empty snapshot) before deleting its receipts.");
                }
                IReadOnlyList<WorldCommandReceipt> ledger = await LoadReceiptLedgerAsync(ct).ConfigureAwait(false);
                // If any ledger receipt of this seed is not in the owned list, the method stops
                // before sending a single delete. Owned ids that are missing from the ledger are
                // ignored, because the work list is built from the ledger.
                int alien = ledger.Count(x => !owned.Contains(x.CommandId));
                if (alien > 0) throw new InvalidOperationException(alien + " command receipts of this seed are not owned by the fixture; nothing was deleted.");
                // Delete rows have no body and no canonical text, and the key is sent unquoted
                // because keyQuote is empty.
                var work = ledger.Select(x => new RowWrite(x.CommandId.ToString("D"), null, null, WriteKind.Delete)).ToList();
                // Cleared so the exception below names only a failure from this cleanup.
                firstFailure = null;
                await WriteBatchAsync(commandReceipts.Name, "", work, ct).ConfigureAwait(false);
                int deleted = 0;
                lock (receiptLock)
                {
                    foreach (RowWrite w in work)
                    {
                        // Only rows whose delete succeeded, or returned 404, are removed from the
                        // archive set and cache. The others stay listed.
                        if (!w.Done) continue;
                        Guid id = Guid.Parse(w.Key);
                        archivedReceipts.Remove(id);
                        archiveCache.Remove(id);
                        deleted++;
                    }
                    // Incremented even after a partial deletion, because the archive set may have
                    // changed.
                    receiptConfirmationVersion++;
                }
                // For example, 5 queued deletes with 3 done produces the message "2 owned fixture
                // receipts could not be deleted."
                if (deleted != work.Count) throw new InvalidOperationException((work.Count - deleted) + " owned fixture receipts could not be deleted." + (firstFailure == null ? "" : " First failure: " + firstFailure));
                return deleted;
            }
            finally { saveGate.Release(); }
        }

        private static InvalidDataException ArchivedConflict(Guid id)
        {
            return new InvalidDataException("Agent command receipt " + id.ToString("D") + " conflicts with its confirmed Business Central ledger entry.");
        }

        /// <summary>The first failure is the useful one: it names the entity set and the reason.</summary>
        private string firstFailure;
        /// <summary>
        /// Keeps the first failure of the operation, except that a failure containing " http_0"
        /// gives way to the next one that does not contain it. For example, "agentBuildings: ...
        /// http_0" is replaced by a later "agentResidents: PATCH ... 409", and after that the text
        /// stays fixed.
        /// </summary>
        private void NoteFailure(string set, string reason)
        {
            if (firstFailure == null || firstFailure.Contains(" http_0") && !reason.Contains(" http_0"))
                firstFailure = set + ": " + reason;
        }

        /// <summary>
        /// Compact JSON is used as the change test, so property order matters. Each Write method
        /// builds its properties in a fixed order, so an unchanged record yields an identical
        /// string.
        /// </summary>
        private static string Canonical(JObject row)
        {
            return row.ToString(Formatting.None);
        }

        /// <summary>
        /// Rounds to four decimals; decimal Math.Round uses banker's rounding. Values that differ
        /// only past the fourth decimal, such as 1.00001 and 1.00002, both give 1.0000 and are not
        /// resent.
        /// </summary>
        private static decimal Round(double value)
        {
            return Math.Round((decimal)value, 4);
        }

        private static decimal RoundHours(double value)
        {
            // Any value below the sentinel, for example double.MinValue, is stored as -999999999.
            // Other values are rounded normally, so 12.34567 becomes 12.3457.
            return value < (double)NoGrowthSentinel ? NoGrowthSentinel : Round(value);
        }

        private static Guid ParseGuid(string text)
        {
            // Unparsable or missing text becomes Guid.Empty instead of throwing.
            return Guid.TryParse(text, out Guid value) ? value : Guid.Empty;
        }

        private static string Clip(string text, int max)
        {
            // Truncates to the field width, so Clip("abcdef", 4) returns "abcd". Values at or
            // under the limit come back unchanged.
            return text.Length <= max ? text : text.Substring(0, max);
        }

        private JObject WriteSettlement(SettlementRecord r)
        {
            // Text and encoded-count fields are cut to their column widths. The color is stored as
            // a long so a uint above int.MaxValue, such as 0xFFFFFFFF, stays positive.
            return new JObject
            {
                ["id"] = r.Id.ToString("D"),
                ["worldSeed"] = worldSeed,
                ["name"] = Clip(r.Name, 80),
                ["strategyId"] = Clip(r.StrategyId, 50),
                ["cityWorksiteId"] = Clip(r.CityWorksiteId, 50),
                ["centerX"] = Round(r.Center.X),
                ["centerY"] = Round(r.Center.Y),
                ["centerZ"] = Round(r.Center.Z),
                ["colorRgba"] = (long)r.ColorRgba,
                ["foundedHours"] = Round(r.FoundedHours),
                ["lastGrowthHours"] = RoundHours(r.LastGrowthHours),
                ["bootstrapSpawned"] = r.BootstrapSpawned,
                ["stock"] = Clip(AgentWorldSnapshots.EncodeCounts(r.Stock), 2048),
                ["orders"] = Clip(AgentWorldSnapshots.EncodeCounts(r.Orders), 2048),
                ["archetypeId"] = Clip(r.ArchetypeId, 50),
                ["culture"] = Clip(r.Culture, 50),
                ["affiliatedSettlementId"] = r.AffiliatedSettlementId.ToString("D"),
                ["treasury"] = r.Treasury,
                ["stockQuality"] = Clip(AgentWorldSnapshots.EncodeCounts(r.StockQuality), 2048),
                ["relations"] = Clip(AgentWorldSnapshots.EncodeRelations(r.Conflicts, r.TradeTies), 2048)
            };
        }

        private static SettlementRecord ReadSettlement(JObject row)
        {
            // A missing lastGrowthHours counts as the sentinel, so the settlement reads back with
            // double.MinValue, as one that never grew.
            decimal lastGrowth = row.Value<decimal?>("lastGrowthHours") ?? NoGrowthSentinel;
            var relations = AgentWorldSnapshots.DecodeRelations(row.Value<string>("relations"));
            return new SettlementRecord
            {
                Id = ParseGuid(row.Value<string>("id")),
                Name = row.Value<string>("name") ?? "",
                StrategyId = row.Value<string>("strategyId") ?? "",
                CityWorksiteId = row.Value<string>("cityWorksiteId") ?? "",
                Center = new Vec3(row.Value<double?>("centerX") ?? 0, row.Value<double?>("centerY") ?? 0, row.Value<double?>("centerZ") ?? 0),
                ColorRgba = (uint)(row.Value<long?>("colorRgba") ?? unchecked((long)0xFFFFFFFFUL)),
                FoundedHours = row.Value<double?>("foundedHours") ?? 0,
                LastGrowthHours = lastGrowth <= NoGrowthSentinel ? double.MinValue : (double)lastGrowth,
                BootstrapSpawned = row.Value<int?>("bootstrapSpawned") ?? 0,
                Stock = AgentWorldSnapshots.DecodeCounts(row.Value<string>("stock")),
                Orders = AgentWorldSnapshots.DecodeCounts(row.Value<string>("orders")),
                ArchetypeId = row.Value<string>("archetypeId") ?? "",
                Culture = row.Value<string>("culture") ?? "",
                AffiliatedSettlementId = ParseGuid(row.Value<string>("affiliatedSettlementId")),
                Treasury = row.Value<int?>("treasury") ?? 0,
                StockQuality = AgentWorldSnapshots.DecodeCounts(row.Value<string>("stockQuality")),
                Conflicts = relations.conflicts,
                TradeTies = relations.ties
            };
        }

        private JObject WriteBuilding(BuildingRecord b)
        {
            // Turns the delivered array into index-keyed counts, so [0,3,0] becomes
            // {"0":0,"1":3,"2":0}. The "n=3" prefix records the length, and an all-zero array is
            // stored as "n=" plus the length alone.
            var delivered = new Dictionary<string, int>();
            for (int i = 0; i < b.Delivered.Length; i++) delivered[i.ToString(CultureInfo.InvariantCulture)] = b.Delivered[i];
            return new JObject
            {
                ["id"] = b.Id.ToString("D"),
                ["worldSeed"] = worldSeed,
                ["settlementId"] = b.SettlementId.ToString("D"),
                ["worksiteId"] = Clip(b.WorksiteId, 50),
                ["positionX"] = Round(b.Position.X),
                ["positionY"] = Round(b.Position.Y),
                ["positionZ"] = Round(b.Position.Z),
                ["yaw"] = Round(b.Yaw),
                ["completed"] = b.Completed,
                ["revision"] = b.Revision,
                ["ownerPlayer"] = Clip(b.OwnerPlayer, 80),
                ["modifiers"] = Clip(AgentWorldSnapshots.EncodeModifiers(b.Modifiers), 1024),
                ["ledger"] = Clip(AgentWorldSnapshots.EncodeCounts(b.Ledger), 2048),
                ["ledgerQuality"] = Clip(AgentWorldSnapshots.EncodeCounts(b.LedgerQuality), 1024),
                ["coins"] = b.Coins,
                // n records the length: a trailing zero is part of a fixed-length array and not recoverable otherwise.
                ["delivered"] = Clip("n=" + b.Delivered.Length.ToString(CultureInfo.InvariantCulture) + (delivered.Values.Any(v => v != 0) ? ";" + AgentWorldSnapshots.EncodeCounts(delivered) : ""), 250)
            };
        }

        private static BuildingRecord ReadBuilding(JObject row)
        {
            var counts = AgentWorldSnapshots.DecodeCounts(row.Value<string>("delivered"));
            // A missing "n" leaves n at 0, which gives an empty delivered array.
            counts.TryGetValue("n", out int n);
            // A hostile row must not be able to demand a huge allocation; real lengths are a tiny handful.
            var delivered = new int[Math.Max(0, Math.Min(n, BusinessCentralSettlementStore.ArchiveBulkVerificationThreshold))];
            foreach (KeyValuePair<string, int> entry in counts)
                if (int.TryParse(entry.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int at) && at >= 0 && at < delivered.Length) delivered[at] = entry.Value;
            return new BuildingRecord
            {
                Id = ParseGuid(row.Value<string>("id")),
                SettlementId = ParseGuid(row.Value<string>("settlementId")),
                WorksiteId = row.Value<string>("worksiteId") ?? "",
                Position = new Vec3(row.Value<double?>("positionX") ?? 0, row.Value<double?>("positionY") ?? 0, row.Value<double?>("positionZ") ?? 0),
                Yaw = row.Value<float?>("yaw") ?? 0,
                Completed = row.Value<bool?>("completed") ?? false,
                Revision = row.Value<long?>("revision") ?? 0,
                Delivered = delivered,
                OwnerPlayer = row.Value<string>("ownerPlayer") ?? "",
                Modifiers = AgentWorldSnapshots.DecodeModifiers(row.Value<string>("modifiers")),
                Ledger = AgentWorldSnapshots.DecodeCounts(row.Value<string>("ledger")),
                LedgerQuality = AgentWorldSnapshots.DecodeCounts(row.Value<string>("ledgerQuality")),
                Coins = Math.Max(0, row.Value<int?>("coins") ?? 0)
            };
        }

        private JObject WriteResident(ResidentRecord r)
        {
            // Text fields are clipped to their widths. EncodeSimulationState can throw, which
            // aborts building the rows, so no write is sent.
            return new JObject
            {
                ["id"] = r.Id.ToString("D"),
                ["worldSeed"] = worldSeed,
                ["settlementId"] = r.SettlementId.ToString("D"),
                ["name"] = Clip(r.Name, 80),
                ["gender"] = (int)r.Gender,
                ["jobId"] = Clip(r.JobId, 50),
                ["positionX"] = Round(r.Position.X),
                ["positionY"] = Round(r.Position.Y),
                ["positionZ"] = Round(r.Position.Z),
                ["hunger"] = Round(r.Hunger),
                ["energy"] = Round(r.Energy),
                ["social"] = Round(r.Social),
                ["carryKey"] = Clip(r.CarryKey, 50),
                ["carryAmount"] = r.CarryAmount,
                ["homeId"] = r.HomeId.ToString("D"),
                ["partnerId"] = r.PartnerId.ToString("D"),
                ["bornHours"] = Round(r.BornHours),
                ["coins"] = r.Coins,
                ["carryQuality"] = r.CarryQuality,
                ["travel"] = Clip(r.Travel?.Encode() ?? "", 200),
                ["simulationState"] = EncodeSimulationState(r.SimulationState)
            };
        }

        private static ResidentRecord ReadResident(JObject row)
        {
            // The length is checked before deserializing, so an oversized state is rejected
            // without being parsed.
            string rawState = row.Value<string>("simulationState") ?? "";
            if (rawState.Length > MaxSimulationStateLength)
                throw new InvalidDataException($"Business Central returned a resident simulation state above {MaxSimulationStateLength} characters.");
            // An empty string gives a default state. JSON that deserializes to null, such as
            // "null", throws instead.
            ResidentSimulationState state = rawState.Length == 0
                ? new ResidentSimulationState()
                : JsonConvert.DeserializeObject<ResidentSimulationState>(rawState)
                  ?? throw new InvalidDataException("Business Central returned an empty resident simulation state.");
            // A row that decodes but fails the work-credit check is rejected with
            // InvalidDataException, the same rule EncodeSimulationState applies on the way out.
            if (!state.HasValidWorkCredit)
                throw new InvalidDataException($"Invalid resident simulation state version or work credit ({state.FormatVersion}).");
            return new ResidentRecord
            {
                Id = ParseGuid(row.Value<string>("id")),
                SettlementId = ParseGuid(row.Value<string>("settlementId")),
                Name = row.Value<string>("name") ?? "",
                Gender = (Gender)(byte)(row.Value<int?>("gender") ?? 0),
                JobId = row.Value<string>("jobId") ?? "",
                Position = new Vec3(row.Value<double?>("positionX") ?? 0, row.Value<double?>("positionY") ?? 0, row.Value<double?>("positionZ") ?? 0),
                Hunger = row.Value<float?>("hunger") ?? 0,
                Energy = row.Value<float?>("energy") ?? 1,
                Social = row.Value<float?>("social") ?? 0,
                CarryKey = row.Value<string>("carryKey") ?? "",
                CarryAmount = row.Value<int?>("carryAmount") ?? 0,
                HomeId = ParseGuid(row.Value<string>("homeId")),
                PartnerId = ParseGuid(row.Value<string>("partnerId")),
                BornHours = row.Value<double?>("bornHours") ?? 0,
                Coins = row.Value<int?>("coins") ?? 0,
                CarryQuality = row.Value<int?>("carryQuality") ?? 0,
                Travel = TravelState.Decode(row.Value<string>("travel")),
                SimulationState = state
            };
        }

        private JObject WriteActionState(ResidentActionStateRecord action)
        {
            // Unlike the other writers, this one throws on oversized metadata instead of clipping
            // it. The Clip calls below therefore never shorten a value that got past these checks.
            if (!ResidentActionStateRecord.IsSupportedFormatVersion(action.FormatVersion))
                throw new InvalidDataException($"Unsupported resident action state version {action.FormatVersion}.");
            if (action.Id == Guid.Empty || action.ResidentId == Guid.Empty || action.CommandId == Guid.Empty)
                throw new InvalidDataException("Resident action state requires non-empty action, resident and command IDs.");
            // The row key is the action Id, and it must equal CommandId, so each command has at
            // most one action-state row.
            if (action.Id != action.CommandId || action.Revision < 0)
                throw new InvalidDataException("Resident action state ID must equal its command ID and revision cannot be negative.");
            if (action.Payload == null || action.IntentKind == null || action.IntentTarget == null || action.UnitKey == null || action.Phase == null)
                throw new InvalidDataException("Resident action state strings cannot be null.");
            if (action.Payload.Length > MaxActionPayloadLength)
                throw new InvalidDataException($"Resident action payload exceeds the Business Central limit of {MaxActionPayloadLength} characters.");
            if (action.IntentKind.Length > 50 || action.IntentTarget.Length > 250 || action.UnitKey.Length > 100 || action.Phase.Length > 50)
                throw new InvalidDataException("Resident action state metadata exceeds its Business Central field limit.");
            return new JObject
            {
                ["id"] = action.Id.ToString("D"),
                ["worldSeed"] = worldSeed,
                ["residentId"] = action.ResidentId.ToString("D"),
                ["commandId"] = action.CommandId.ToString("D"),
                ["formatVersion"] = action.FormatVersion,
                ["revision"] = action.Revision,
                ["intentKind"] = Clip(action.IntentKind, 50),
                ["intentTarget"] = Clip(action.IntentTarget, 250),
                ["unitKey"] = Clip(action.UnitKey, 100),
                ["phase"] = Clip(action.Phase, 50),
                ["payload"] = action.Payload,
                ["simulationTimeHours"] = Round(action.SimulationTimeHours)
            };
        }

        private static ResidentActionStateRecord ReadActionState(JObject row)
        {
            // Missing strings become "", so the null checks that WriteActionState makes are not
            // needed when reading.
            var action = new ResidentActionStateRecord
            {
                FormatVersion = row.Value<int?>("formatVersion") ?? 0,
                Id = ParseGuid(row.Value<string>("id")),
                ResidentId = ParseGuid(row.Value<string>("residentId")),
                CommandId = ParseGuid(row.Value<string>("commandId")),
                Revision = row.Value<long?>("revision") ?? 0,
                IntentKind = row.Value<string>("intentKind") ?? "",
                IntentTarget = row.Value<string>("intentTarget") ?? "",
                UnitKey = row.Value<string>("unitKey") ?? "",
                Phase = row.Value<string>("phase") ?? "",
                Payload = row.Value<string>("payload") ?? "",
                SimulationTimeHours = row.Value<double?>("simulationTimeHours") ?? 0
            };
            // Applies the same version, identity, revision and payload rules as WriteActionState,
            // so a row that loads can also be saved.
            if (!ResidentActionStateRecord.IsSupportedFormatVersion(action.FormatVersion))
                throw new InvalidDataException($"Business Central returned unsupported resident action state version {action.FormatVersion}.");
            if (action.Id == Guid.Empty || action.ResidentId == Guid.Empty || action.CommandId == Guid.Empty || action.Id != action.CommandId || action.Revision < 0 || action.Payload.Length > MaxActionPayloadLength)
                throw new InvalidDataException("Business Central returned invalid resident action-state metadata.");
            return action;
        }

        private static string EncodeSimulationState(ResidentSimulationState state)
        {
            // The work-credit and version check runs before serializing, so an invalid state never
            // reaches Business Central.
            if (!state.HasValidWorkCredit)
                throw new InvalidDataException($"Invalid resident simulation state version or work credit ({state.FormatVersion}).");
            string json = JsonConvert.SerializeObject(state);
            if (json.Length > MaxSimulationStateLength)
                throw new InvalidDataException($"Resident simulation state exceeds the Business Central limit of {MaxSimulationStateLength} characters.");
            return json;
        }

        private JObject WriteWorldState(AgentWorldSnapshot snapshot)
        {
            // This row has no id property. SaveAsync stores it under WorldStateKey as the only row
            // of its set.
            return new JObject
            {
                ["worldSeed"] = worldSeed,
                ["savedHours"] = Round(snapshot.SavedHours),
                // Empty means mixed-version data: never synthesize scheduler history.
                ["schedulerState"] = EncodeSchedulerState(snapshot.Scheduler, snapshot.SavedHours),
                ["executionState"] = EncodeExecutionState(snapshot)
            };
        }

        private JObject WriteCommandReceipt(WorldCommandReceipt receipt)
        {
            // The status must lie between Accepted and Rejected, and the command id must not be
            // empty.
            if (receipt.CommandId == Guid.Empty || receipt.Status < CommandStatus.Accepted || receipt.Status > CommandStatus.Rejected)
                throw new InvalidDataException("Agent command receipt has an invalid identity or status.");
            return new JObject
            {
                ["id"] = receipt.CommandId.ToString("D"),
                ["worldSeed"] = worldSeed,
                ["actorId"] = receipt.ActorId.ToString("D"),
                ["unitKey"] = ExactText(receipt.UnitKey, 100),
                ["kind"] = ExactText(receipt.Kind, 50, required: true),
                ["target"] = ExactText(receipt.Target, 250),
                ["amount"] = receipt.Amount,
                ["status"] = (int)receipt.Status,
                ["reason"] = ExactText(receipt.Reason, 250)
            };
        }

        private WorldCommandReceipt ReadCommandReceipt(JObject row)
        {
            // Rejects rows with unparsable ids, a missing amount, or a status outside 1 to 5.
            if (!Guid.TryParse(row.Value<string>("id"), out Guid id) ||
                !Guid.TryParse(row.Value<string>("actorId"), out Guid actor) ||
                row.Value<int?>("status") is not int status || status < 1 || status > 5 ||
                row.Value<int?>("amount") is not int amount)
                throw new InvalidDataException("Business Central returned an invalid agent command receipt.");
            var receipt = new WorldCommandReceipt
            {
                CommandId = id,
                ActorId = actor,
                UnitKey = row.Value<string>("unitKey"),
                Kind = row.Value<string>("kind"),
                Target = row.Value<string>("target"),
                Amount = amount,
                Status = (CommandStatus)(byte)status,
                Reason = row.Value<string>("reason")
            };
            // The row is built only to validate the strings and the enum range, and the result is
            // discarded. A null unitKey, for example, throws here.
            WriteCommandReceipt(receipt);
            return receipt;
        }

        private static string ExactText(string value, int limit, bool required = false)
        {
            // For example, a kind of "" or "   " with required set throws, and so does a
            // 251-character target against a limit of 250.
            if (value == null || value.Length > limit || required && string.IsNullOrWhiteSpace(value))
                throw new InvalidDataException("Agent command metadata is missing or exceeds its Business Central field limit.");
            return value;
        }

        /// <summary>
        /// The JSON shape of executionState. SchemaVersion must be 1 for the checkpoint to
        /// validate.
        /// </summary>
        private sealed class WorldExecutionCheckpoint
        {
            public int SchemaVersion = 1;
            public long SnapshotRevision;
            public List<PendingWorldAction> PendingWorldActions = new List<PendingWorldAction>();
            public List<MigrationArrivalRecord> MigrationArrivals = new List<MigrationArrivalRecord>();
        }

        private static string EncodeExecutionState(AgentWorldSnapshot snapshot)
        {
            // A first save with nothing pending needs no new durable schema.
            if (snapshot.SnapshotRevision == 0 && snapshot.PendingWorldActions.Count == 0 && snapshot.MigrationArrivals.Count == 0)
                return "";
            var checkpoint = new WorldExecutionCheckpoint
            {
                SnapshotRevision = snapshot.SnapshotRevision,
                PendingWorldActions = snapshot.PendingWorldActions,
                MigrationArrivals = snapshot.MigrationArrivals
            };
            // Validated before serializing, so a duplicate or non-finite entry never gets written.
            ValidateExecutionState(checkpoint);
            string json = JsonConvert.SerializeObject(checkpoint);
            if (json.Length > MaxSchedulerStateLength)
                throw new InvalidDataException("World execution state exceeds the Business Central checkpoint limit.");
            return json;
        }

        private static void ReadExecutionState(string json, AgentWorldSnapshot snapshot)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (json.Length > MaxSchedulerStateLength)
                throw new InvalidDataException("Business Central returned an oversized world execution state.");
            WorldExecutionCheckpoint checkpoint;
            // Malformed JSON becomes InvalidDataException, so callers see a single exception type
            // for bad data.
            try { checkpoint = JsonConvert.DeserializeObject<WorldExecutionCheckpoint>(json) ?? throw new InvalidDataException("Business Central returned a null world execution state."); }
            catch (JsonException e) { throw new InvalidDataException("Business Central returned an invalid world execution state.", e); }
            ValidateExecutionState(checkpoint);
            // The snapshot fields are overwritten only after validation passes, so a bad
            // checkpoint leaves the snapshot unchanged.
            snapshot.SnapshotRevision = checkpoint.SnapshotRevision;
            snapshot.PendingWorldActions = checkpoint.PendingWorldActions;
            snapshot.MigrationArrivals = checkpoint.MigrationArrivals;
        }

        private static void ValidateExecutionState(WorldExecutionCheckpoint checkpoint)
        {
            // Counting distinct nullable ids catches duplicates. For example, two actions with the
            // same CommandId give 1 distinct value against a count of 2. Null entries are rejected
            // by the loops below.
            if (checkpoint.SchemaVersion != 1 || checkpoint.SnapshotRevision < 0 ||
                checkpoint.PendingWorldActions == null || checkpoint.MigrationArrivals == null ||
                checkpoint.PendingWorldActions.Select(p => (Guid?)p?.CommandId).Distinct().Count() != checkpoint.PendingWorldActions.Count ||
                checkpoint.MigrationArrivals.Select(p => (Guid?)p?.SettlementId).Distinct().Count() != checkpoint.MigrationArrivals.Count)
                throw new InvalidDataException("Invalid world execution checkpoint schema or duplicate identities.");
            // Each pending action needs a non-empty id, a phase of 1 to 50 non-blank characters, a
            // finite yaw, and finite site coordinates when a site is present.
            foreach (PendingWorldAction action in checkpoint.PendingWorldActions)
                if (action == null || action.CommandId == Guid.Empty || string.IsNullOrWhiteSpace(action.Phase) || action.Phase.Length > 50 ||
                    float.IsNaN(action.Yaw) || float.IsInfinity(action.Yaw) ||
                    action.Site is Vec3 site && (double.IsNaN(site.X) || double.IsInfinity(site.X) ||
                        double.IsNaN(site.Y) || double.IsInfinity(site.Y) || double.IsNaN(site.Z) || double.IsInfinity(site.Z)))
                    throw new InvalidDataException("Invalid pending world action checkpoint.");
            foreach (MigrationArrivalRecord arrival in checkpoint.MigrationArrivals)
                if (arrival == null || arrival.SettlementId == Guid.Empty || arrival.Hours == null ||
                    arrival.Hours.Any(h => double.IsNaN(h) || double.IsInfinity(h)))
                    throw new InvalidDataException("Invalid migration arrival checkpoint.");
        }

        private static string EncodeSchedulerState(SimulationEventQueueSnapshot scheduler, double savedHours)
        {
            // A null scheduler is stored as "", and it reads back as null.
            if (scheduler == null) return "";
            ValidateSchedulerState(scheduler, savedHours);
            string json = JsonConvert.SerializeObject(scheduler);
            if (json.Length > MaxSchedulerStateLength)
                throw new InvalidDataException($"Scheduler state exceeds the Business Central limit of {MaxSchedulerStateLength} characters.");
            return json;
        }

        private static SimulationEventQueueSnapshot ReadSchedulerState(string json, double savedHours)
        {
            // An empty string means no scheduler was stored, so null is returned without parsing.
            if (string.IsNullOrEmpty(json)) return null;
            if (json.Length > MaxSchedulerStateLength)
                throw new InvalidDataException($"Business Central returned a scheduler state above {MaxSchedulerStateLength} characters.");
            SimulationEventQueueSnapshot scheduler;
            try { scheduler = JsonConvert.DeserializeObject<SimulationEventQueueSnapshot>(json) ?? throw new InvalidDataException("Business Central returned a null scheduler state."); }
            catch (JsonException e) { throw new InvalidDataException("Business Central returned an invalid scheduler state.", e); }
            ValidateSchedulerState(scheduler, savedHours);
            return scheduler;
        }

        private static void ValidateSchedulerState(SimulationEventQueueSnapshot scheduler, double savedHours)
        {
            // The scheduler may be at most 0.0001 hours past savedHours. With savedHours 10, a
            // scheduler time of 10.00005 passes and 10.001 throws.
            if (double.IsNaN(savedHours) || double.IsInfinity(savedHours) || scheduler.SimulationTimeHours > savedHours + 0.0001)
                throw new InvalidDataException("Scheduler time is ahead of its domain checkpoint.");
            // Refuse to silently restore a corrupt or artificially huge schedule.
            if (!SimulationEventQueue.TryValidate(scheduler, Math.Max(1, scheduler.Events?.Count ?? 0), out string reason))
                throw new InvalidDataException("Scheduler checkpoint violates the event queue contract: " + reason);
        }

        public async Task SaveAsync(AgentWorldSnapshot snapshot, CancellationToken ct)
        {
            // The stopwatch starts before the gate wait, so LastSaveDurationMs includes time spent
            // waiting behind another save.
            var watch = Stopwatch.StartNew();
            await saveGate.WaitAsync(ct).ConfigureAwait(false);
            // The HTTP counters are sampled after the gate is taken, so the differences computed
            // in finally belong to this save alone.
            long startRequests = http.BatchRequestCount;
            long startBytes = http.BatchRequestBytes;
            double startRequestMs = http.BatchRequestMs;
            try
            {
                Interlocked.Exchange(ref batchElapsedTicks, 0);
                int writes = 0;
                int failures = 0;
                firstFailure = null;

                // Diffs one set against its Confirmed map and writes the changes. With writeRows
                // false it only queues deletes, and with deletes false it only queues upserts. The
                // results are applied under receiptLock, and writes and failures are counted.
                async Task PersistAsync(EntitySet set, Dictionary<string, JObject> rows, bool deletes, string keyQuote, bool writeRows = true)
                {
                    var work = new List<RowWrite>();
                    if (writeRows)
                    {
                        foreach (KeyValuePair<string, JObject> row in rows)
                        {
                            string canonical = Canonical(row.Value);
                            bool known = set.Confirmed.TryGetValue(row.Key, out string confirmed);
                            // A row whose canonical text equals the confirmed text is skipped, so
                            // a save with no changes sends nothing for it.
                            if (known && confirmed == canonical) continue;
                            // A key already confirmed is patched, and a new key is posted.
                            work.Add(new RowWrite(row.Key, row.Value, canonical, known ? WriteKind.Patch : WriteKind.Post));
                        }
                    }
                    if (deletes)
                    {
                        // Every confirmed key absent from the snapshot is deleted. ToList copies
                        // the keys because Confirmed can change later.
                        foreach (string key in set.Confirmed.Keys.Where(k => !rows.ContainsKey(k)).ToList())
                            work.Add(new RowWrite(key, null, null, WriteKind.Delete));
                    }
                    await WriteBatchAsync(set.Name, keyQuote, work, ct).ConfigureAwait(false);
                    lock (receiptLock)
                    {
                        foreach (RowWrite w in work)
                        {
                            // A failed row keeps its old confirmed text, or stays absent, so the
                            // next save sees a difference and sends it again.
                            if (!w.Done) { failures++; continue; }
                            writes++;
                            if (w.Canonical == null) set.Confirmed.Remove(w.Key);
                            else set.Confirmed[w.Key] = w.Canonical;
                        }
                        if (set == commandReceipts) receiptConfirmationVersion++;
                    }
                }

                // Every row is built before any write. A validation error, or a duplicate id that
                // makes ToDictionary throw, aborts the save before anything is sent.
                var settlementRows = snapshot.Settlements.ToDictionary(s => s.Id.ToString("D"), WriteSettlement);
                var buildingRows = snapshot.Buildings.ToDictionary(b => b.Id.ToString("D"), WriteBuilding);
                var residentRows = snapshot.Residents.ToDictionary(r => r.Id.ToString("D"), WriteResident);
                var actionRows = snapshot.ActionStates.ToDictionary(a => a.Id.ToString("D"), WriteActionState);
                var receiptRows = snapshot.CommandReceipts.ToDictionary(r => r.CommandId.ToString("D"), WriteCommandReceipt);
                // Must run before receipts are persisted, so archived rows are not re-posted and
                // archived receipts are not deleted.
                int archivedCount = await ReconcileArchivedReceiptsAsync(receiptRows, ct).ConfigureAwait(false);
                JObject worldRow = WriteWorldState(snapshot);

                // Upserts run parents first; deletes run children first.
                await PersistAsync(settlements, settlementRows, false, "").ConfigureAwait(false);
                await PersistAsync(buildings, buildingRows, false, "").ConfigureAwait(false);
                await PersistAsync(residents, residentRows, false, "").ConfigureAwait(false);
                // Action states and receipts are both upserted and pruned in a single pass,
                // between the parent upserts and the parent delete passes.
                await PersistAsync(actionStates, actionRows, true, "").ConfigureAwait(false);
                await PersistAsync(commandReceipts, receiptRows, true, "").ConfigureAwait(false);
                // Delete-only passes run in child-to-parent order: residents, then buildings, then
                // settlements.
                await PersistAsync(residents, residentRows, true, "", false).ConfigureAwait(false);
                await PersistAsync(buildings, buildingRows, true, "", false).ConfigureAwait(false);
                await PersistAsync(settlements, settlementRows, true, "", false).ConfigureAwait(false);

                // The world row is kept while any content, receipt, archived receipt, scheduler or
                // pending work exists.
                bool hasWorld = settlementRows.Count > 0 || buildingRows.Count > 0 || residentRows.Count > 0 || actionRows.Count > 0 || snapshot.Scheduler != null;
                hasWorld |= receiptRows.Count > 0 || archivedCount > 0 || snapshot.PendingWorldActions.Count > 0 || snapshot.MigrationArrivals.Count > 0;
                var worldRows = new Dictionary<string, JObject>();
                // With no content, the map stays empty and deletes is true, so a previously
                // confirmed world row is removed.
                if (hasWorld) worldRows[WorldStateKey] = worldRow;
                await PersistAsync(worldStates, worldRows, !hasWorld, "").ConfigureAwait(false);

                LastSaveWrites = writes;
                LastSaveFailures = failures;
                // The exception is raised only after every set has been attempted, so one failing
                // set does not stop the others.
                if (failures > 0)
                    throw new InvalidOperationException(failures.ToString(CultureInfo.InvariantCulture) + " agent world rows could not be written to Business Central; they are retried with the next save." + (firstFailure == null ? "" : " First failure: " + firstFailure));
            }
            finally
            {
                watch.Stop();
                // These figures are recorded in finally, so they are also reported for a save that
                // threw.
                LastSaveBatchRequests = http.BatchRequestCount - startRequests;
                LastSaveBatchBytes = http.BatchRequestBytes - startBytes;
                LastSaveBatchMs = Interlocked.Read(ref batchElapsedTicks) * 1000d / Stopwatch.Frequency;
                LastSaveBatchRequestMs = http.BatchRequestMs - startRequestMs;
                LastSaveDurationMs = watch.Elapsed.TotalMilliseconds;
                saveGate.Release();
            }
        }

        /// <summary>A rejected POST is retried as PATCH and a missing PATCH as POST, once each.</summary>
        private async Task WriteBatchAsync(string set, string keyQuote, List<RowWrite> work, CancellationToken ct)
        {
            // Each round sends one batch for the pending rows and collects the rows eligible for
            // retry. The loop ends when a round leaves nothing to retry.
            List<RowWrite> pending = work;
            while (pending.Count > 0)
            {
                var operations = new List<BatchOperation>(pending.Count);
                foreach (RowWrite w in pending)
                {
                    // The PATCH and DELETE path addresses one row by key, with keyQuote around it.
                    // POST goes to the collection path instead.
                    string path = http.CompanySegment + set + "(" + keyQuote + w.Key + keyQuote + ")";
                    operations.Add(w.Kind switch
                    {
                        WriteKind.Post => new BatchOperation("POST", http.CompanySegment + set, w.Body, false),
                        WriteKind.Patch => new BatchOperation("PATCH", path, w.Body, true),
                        _ => new BatchOperation("DELETE", path, null, true)
                    });
                }

                IReadOnlyList<BatchResult> results;
                var batchWatch = Stopwatch.StartNew();
                try
                {
                    // Results are matched to operations by index, which the loop below relies on.
                    results = await http.BatchAsync(http.WorldGroupPath, operations, ct).ConfigureAwait(false);
                }
                catch (HttpRequestException e) { NoteFailure(set, e.Message); return; }
                catch (BusinessCentralApiException e) { NoteFailure(set, e.Message); return; }
                catch (InvalidDataException e) { NoteFailure(set, e.Message); return; }
                catch (TaskCanceledException) when (!ct.IsCancellationRequested) { NoteFailure(set, "timeout"); return; }
                finally
                {
                    batchWatch.Stop();
                    Interlocked.Add(ref batchElapsedTicks, batchWatch.ElapsedTicks);
                }

                var retry = new List<RowWrite>();
                for (int i = 0; i < pending.Count; i++)
                {
                    RowWrite w = pending[i];
                    BatchResult result = results[i];
                    // A DELETE that gets 404 counts as done, because the row is already gone.
                    if (result.Succeeded || w.Kind == WriteKind.Delete && (int)result.Status == 404)
                    {
                        w.Done = true;
                        continue;
                    }
                    // Only one retry is allowed. PATCH is retried on 404, and POST is retried on
                    // 409 or 400. For example, a POST of a row that already exists gets 409 and is
                    // resent as PATCH in the next round.
                    bool retryable = !w.Retried &&
                                     (w.Kind == WriteKind.Patch && (int)result.Status == 404 ||
                                      w.Kind == WriteKind.Post && ((int)result.Status == 409 || (int)result.Status == 400));
                    if (!retryable)
                    {
                        // A failure that cannot be retried keeps only its first reason, through
                        // NoteFailure, and the row stays not Done.
                        NoteFailure(set, w.Kind + " " + w.Key + " " + result.ErrorCode + " " + result.Body?["error"]?.Value<string>("message"));
                        continue;
                    }
                    w.Kind = w.Kind == WriteKind.Patch ? WriteKind.Post : WriteKind.Patch;
                    w.Retried = true;
                    retry.Add(w);
                }
                // Only the retried rows go into the next round, with their Kind already flipped.
                pending = retry;
            }
        }

        public void Dispose()
        {
            // Disposes the HTTP wrapper and saveGate. No save should be running when this is
            // called.
            http.Dispose();
            saveGate.Dispose();
        }
    }
}
