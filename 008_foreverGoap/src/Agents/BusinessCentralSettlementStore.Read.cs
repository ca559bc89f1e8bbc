/*
 * Loads the persisted world of one world seed from a remote OData-style service, one entity set
 * after another, into a fresh snapshot. Each parsed row is written back and kept in canonical form
 * as a confirmed baseline keyed by id. The receipt archive is rebuilt from a light id and status
 * scan. Baselines and archive replace the shared state under receiptLock only after every read
 * succeeded, so a failed or cancelled load leaves the previous ones in place. saveGate is held
 * throughout, so nothing else holding that gate interleaves with a load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Agents
{
    public sealed partial class BusinessCentralSettlementStore
    {
        public string Description => "Business Central (world seed " + worldSeed.ToString(CultureInfo.InvariantCulture) + ")";

        /// <summary>The world state row is keyed by the world seed.</summary>
        private string WorldStateKey => worldSeed.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Every query is limited to this seed; the extra filter is appended inside the escaped
        /// text and must begin with " and", while select is appended unescaped and must begin with
        /// "&amp;$select=". A filter of " and status eq 1" becomes "worldSeed eq &lt;seed&gt; and
        /// status eq 1".
        /// </summary>
        private Task<List<JObject>> RowsAsync(EntitySet set, string filter, int pageSize, CancellationToken ct, string select = "") =>
            http.GetAllAsync(http.WorldPath + set.Name + "?$filter=" + Uri.EscapeDataString("worldSeed eq " + WorldStateKey + filter) + select, pageSize, ct);

        /// <summary>
        /// Reads every row of this world seed. Terminal receipts only enter the archive index; the
        /// non-terminal ones are the hot receipts handed to the world. The confirmed baselines are
        /// replaced only after everything was read.
        /// </summary>
        public async Task<AgentWorldSnapshot> LoadAsync(CancellationToken ct)
        {
            // The elapsed time is recorded in finally, so failed loads report a duration too.
            var watch = Stopwatch.StartNew();
            // The gate is awaited before try, so cancellation during the wait cannot release a
            // gate that was never taken.
            await saveGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var snapshot = new AgentWorldSnapshot();
                // Baselines gather in this local map first and reach the entity sets only at the
                // end, all at once.
                var confirmed = new Dictionary<EntitySet, Dictionary<string, string>>();
                void Confirm(EntitySet set, string key, JObject row)
                {
                    if (!confirmed.TryGetValue(set, out var map)) confirmed[set] = map = new Dictionary<string, string>(StringComparer.Ordinal);
                    map[key] = Canonical(row);
                }
                foreach (JObject row in await RowsAsync(settlements, "", PageSize, ct).ConfigureAwait(false))
                {
                    SettlementRecord record = ReadSettlement(row);
                    snapshot.Settlements.Add(record);
                    // The baseline is the canonical form of the parsed record written back, not
                    // the raw row, so it has the same shape the write side produces for that
                    // record.
                    Confirm(settlements, record.Id.ToString("D"), WriteSettlement(record));
                }
                foreach (JObject row in await RowsAsync(buildings, "", PageSize, ct).ConfigureAwait(false))
                {
                    BuildingRecord record = ReadBuilding(row);
                    snapshot.Buildings.Add(record);
                    Confirm(buildings, record.Id.ToString("D"), WriteBuilding(record));
                }
                foreach (JObject row in await RowsAsync(residents, "", PageSize, ct).ConfigureAwait(false))
                {
                    ResidentRecord record = ReadResident(row);
                    snapshot.Residents.Add(record);
                    Confirm(residents, record.Id.ToString("D"), WriteResident(record));
                }
                foreach (JObject row in await RowsAsync(actionStates, "", PageSize, ct).ConfigureAwait(false))
                {
                    ResidentActionStateRecord record = ReadActionState(row);
                    snapshot.ActionStates.Add(record);
                    Confirm(actionStates, record.Id.ToString("D"), WriteActionState(record));
                }
                var indexWatch = Stopwatch.StartNew();
                var archived = new HashSet<Guid>();
                // Only id and status are requested, with their own page size, so the terminal
                // receipts are indexed without reading their full rows.
                List<JObject> index = await RowsAsync(commandReceipts, "", ReceiptIndexPageSize, ct, "&$select=id,status").ConfigureAwait(false);
                foreach (JObject row in index)
                {
                    // One malformed index row aborts the whole load before any shared state is
                    // touched.
                    if (!Guid.TryParse(row.Value<string>("id"), out Guid id) || row.Value<int?>("status") is not int status)
                        throw new InvalidDataException("Business Central returned an invalid agent command receipt index row.");
                    // Every status other than Accepted counts as terminal and goes only to the
                    // archive index, without a baseline or a place in the snapshot.
                    if (status != (int)CommandStatus.Accepted) archived.Add(id);
                }
                LastLoadReceiptIndexMs = indexWatch.Elapsed.TotalMilliseconds;
                LastLoadReceiptIndexRows = index.Count;
                // More index rows than archived ids means at least one receipt is not terminal;
                // when all are terminal, the second query is skipped.
                if (index.Count > archived.Count)
                    foreach (JObject row in await RowsAsync(commandReceipts, " and status eq 1", PageSize, ct).ConfigureAwait(false))
                    {
                        WorldCommandReceipt receipt = ReadCommandReceipt(row);
                        snapshot.CommandReceipts.Add(receipt);
                        // Only the hot receipts get confirmed baselines.
                        Confirm(commandReceipts, receipt.CommandId.ToString("D"), WriteCommandReceipt(receipt));
                    }
                foreach (JObject row in await RowsAsync(worldStates, "", PageSize, ct).ConfigureAwait(false))
                {
                    // A missing savedHours reads as 0, and it is set before the scheduler is
                    // parsed because the scheduler parse takes it.
                    snapshot.SavedHours = row.Value<double?>("savedHours") ?? 0;
                    snapshot.Scheduler = ReadSchedulerState(row.Value<string>("schedulerState"), snapshot.SavedHours);
                    ReadExecutionState(row.Value<string>("executionState"), snapshot);
                    // Written after scheduler and execution state are filled, so the baseline
                    // covers them; with several rows the last one wins, since every row shares the
                    // seed key.
                    Confirm(worldStates, WorldStateKey, WriteWorldState(snapshot));
                }
                lock (receiptLock)
                {
                    // Sets that returned no rows end with empty baselines instead of keeping old
                    // ones.
                    foreach (EntitySet set in new[] { settlements, buildings, residents, actionStates, commandReceipts, worldStates })
                    {
                        set.Confirmed.Clear();
                        if (confirmed.TryGetValue(set, out var map)) foreach (var entry in map) set.Confirmed[entry.Key] = entry.Value;
                    }
                    archivedReceipts.Clear();
                    archivedReceipts.UnionWith(archived);
                    // Archived receipts cached before this load are dropped, so later archive
                    // reads go back to the store.
                    archiveCache.Clear();
                    archiveCacheOrder.Clear();
                    receiptIndexLoaded = true;
                    // Goes up once per successful load, marking that the archive index was
                    // replaced.
                    receiptConfirmationVersion++;
                }
                LastLoadHotReceipts = snapshot.CommandReceipts.Count;
                return snapshot;
            }
            finally
            {
                LastLoadDurationMs = watch.Elapsed.TotalMilliseconds;
                saveGate.Release();
            }
        }

        /// <summary>One receipt row by command id; a missing row throws KeyNotFoundException.</summary>
        private async Task<WorldCommandReceipt> FetchReceiptAsync(Guid commandId, CancellationToken ct)
        {
            using HttpResponseMessage response = await http.SendAsync(HttpMethod.Get,
                http.WorldPath + commandReceipts.Name + "(" + commandId.ToString("D") + ")", null, ct).ConfigureAwait(false);
            // A missing row is reported as KeyNotFoundException here; any other response goes to
            // ReadResponseAsync.
            if (response.StatusCode == HttpStatusCode.NotFound) throw new KeyNotFoundException("Business Central holds no command receipt " + commandId.ToString("D") + ".");
            WorldCommandReceipt receipt = ReadCommandReceipt(await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false));
            // Rejects a row whose id differs from the one asked for, instead of returning the
            // wrong receipt.
            if (receipt.CommandId != commandId) throw new InvalidDataException("Business Central returned a different command receipt.");
            return receipt;
        }

        /// <summary>Every receipt row of this world seed, hot and archived.</summary>
        public async Task<IReadOnlyList<WorldCommandReceipt>> LoadReceiptLedgerAsync(CancellationToken ct) =>
            (await RowsAsync(commandReceipts, "", PageSize, ct).ConfigureAwait(false)).Select(ReadCommandReceipt).ToList();

        /// <summary>Checks many reappeared receipts against one ledger read instead of one fetch each.</summary>
        private async Task VerifyArchivedByLedgerScanAsync(Dictionary<Guid, string> reappeared, CancellationToken ct)
        {
            // Keyed by command id; if the ledger holds one id twice, the later row wins.
            var ledger = new Dictionary<Guid, string>();
            foreach (WorldCommandReceipt receipt in await LoadReceiptLedgerAsync(ct).ConfigureAwait(false))
                ledger[receipt.CommandId] = Canonical(WriteCommandReceipt(receipt));
            foreach (KeyValuePair<Guid, string> entry in reappeared)
                if (!ledger.TryGetValue(entry.Key, out string stored) || stored != entry.Value) throw ArchivedConflict(entry.Key);
        }
    }
}
