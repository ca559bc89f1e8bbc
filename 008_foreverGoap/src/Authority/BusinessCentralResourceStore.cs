/*
 * Maps resource and inventory commands onto a remote OData-style REST API through one shared HTTP
 * helper, sending JSON bodies and checking stored receipts against the request they answer.
 * Resource deltas are listed, created, deleted or sent as a $batch, and source revisions,
 * equipment snapshots and the item catalog are read with $filter queries. Harvests, consumes,
 * exchanges, moves, grants and transfers are keyed by a command id. When a POST fails or is
 * interrupted, the stored receipt is fetched by that id so a committed outcome is not lost. When
 * neither settles the outcome, the caller gets a result flagged Unknown instead of a guessed
 * success or failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority
{
    /// <summary>
    /// Owns the HTTP helper it creates in the constructor and releases it in Dispose; every
    /// endpoint path is built from the world path read at construction or from InventoryPath, which
    /// is derived from it.
    /// </summary>
    public sealed class BusinessCentralResourceStore : IDisposable
    {
        /// <summary>
        /// Passed as the page size argument to every GetAllAsync call in this class, whether the
        /// query is for deltas, revisions, containers, inventory rows or catalog items.
        /// </summary>
        public const int PageSize = 1000;

        /// <summary>
        /// Created by the constructor and disposed in Dispose, so the store owns it; every request
        /// here goes through it, directly or via the private SendAsync wrapper.
        /// </summary>
        private readonly BusinessCentralHttp http;
        /// <summary>
        /// Base path that the per-world endpoints are appended to; it is read once from the helper
        /// and also rewritten into InventoryPath for the inventory endpoints.
        /// </summary>
        private readonly string worldPath;
        /// <summary>
        /// Upper bound on the item rows an equipment snapshot keeps: ReadEquipmentAsync throws when
        /// the 1025th kept row is added, while rows it skips do not count.
        /// </summary>
        public const int MaxSnapshotRows = 1024;

        /// <summary>
        /// The options and the optional message handler are handed unchanged to the helper.
        /// </summary>
        public BusinessCentralResourceStore(BusinessCentralOptions options, HttpMessageHandler handler = null)
        {
            http = new BusinessCentralHttp(options, handler, false);
            worldPath = http.WorldPath;
        }

        /// <summary>
        /// Returns every stored delta row for one world seed, in the order the helper returns them,
        /// each converted by ReadDelta with missing fields defaulted; an empty list means the world
        /// has no deltas. The seed is formatted with the invariant culture, so a negative seed is
        /// sent as, for example, eq -5.
        /// </summary>
        public async Task<List<ResourceDeltaRecord>> LoadDeltasAsync(int worldSeed, CancellationToken ct)
        {
            List<ResourceDeltaRecord> result = new List<ResourceDeltaRecord>();
            List<JObject> rows = await http.GetAllAsync(
                worldPath + "resourceDeltas?$filter=worldSeed eq " + worldSeed.ToString(System.Globalization.CultureInfo.InvariantCulture),
                PageSize, ct).ConfigureAwait(false);
            foreach (JObject row in rows)
            {
                result.Add(ReadDelta(row));
            }
            return result;
        }

        /// <summary>
        /// Reads the current revision of one resource source. It returns 0 when no row comes back
        /// and the row's revision when exactly one matching row comes back. It throws
        /// InvalidDataException for a second row, for a row whose identity fields differ from the
        /// request, or for a revision that is missing, zero or negative.
        /// </summary>
        public async Task<long> GetSourceRevisionAsync(
            int worldSeed, string cellKey, int layer, int instanceIndex, CancellationToken ct)
        {
            // Cell keys must be non-blank and at most 40 characters, layer must lie in 0 to 4, and
            // the instance index must not be negative; all of this is checked before any request
            // is sent.
            if (string.IsNullOrWhiteSpace(cellKey) || cellKey.Length > 40)
            {
                throw new ArgumentException("A valid resource cell key is required.", nameof(cellKey));
            }
            if (layer < 0 || layer > 4 || instanceIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(layer), "Invalid resource identity.");
            }
            // Single quotes are doubled as OData string literals require, so a key a'b is sent as
            // 'a''b'; the whole filter is then percent-escaped with Uri.EscapeDataString before it
            // joins the URL.
            string filter =
                "worldSeed eq " + worldSeed.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " and cellKey eq '" + cellKey.Replace("'", "''") + "' and layer eq " +
                layer.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " and instanceIndex eq " +
                instanceIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
            List<JObject> rows = await http.GetAllAsync(
                worldPath + "resourceRevisions?$filter=" + Uri.EscapeDataString(filter), PageSize, ct)
                .ConfigureAwait(false);
            long revision = 0;
            bool found = false;
            // The found flag makes any second row fail, so duplicate revision rows are reported as
            // bad data rather than one being picked; the pattern match both unwraps the nullable
            // revision and rejects a missing one.
            foreach (JObject row in rows)
            {
                if (found || row.Value<int?>("worldSeed") != worldSeed
                    || row.Value<string>("cellKey") != cellKey
                    || row.Value<int?>("layer") != layer
                    || row.Value<int?>("instanceIndex") != instanceIndex
                    || row.Value<long?>("revision") is not long value || value <= 0)
                {
                    throw new InvalidDataException("Resource revision response does not match the requested source.");
                }
                revision = value;
                found = true;
            }
            return revision;
        }

        /// <summary>
        /// Posts one serialized delta; the response body is read through the shared helper and
        /// discarded, so nothing from the created row is returned.
        /// </summary>
        public async Task CreateDeltaAsync(ResourceDeltaRecord delta, CancellationToken ct)
        {
            using (HttpResponseMessage response = await SendAsync(
                HttpMethod.Post, worldPath + "resourceDeltas", WriteDelta(delta), ct).ConfigureAwait(false))
            {
                await ReadResponseAsync(response).ConfigureAwait(false);
            }
        }

        public async Task DeleteDeltaAsync(Guid id, CancellationToken ct)
        {
            using (HttpResponseMessage response = await SendAsync(
                HttpMethod.Delete, worldPath + "resourceDeltas(" + id.ToString("D") + ")", null, ct).ConfigureAwait(false))
            {
                // A 404 is accepted like a success, as in WriteDeltasAsync, because the delta is
                // gone either way; only other non-success statuses have their body passed to the
                // shared reader.
                if (response.StatusCode != System.Net.HttpStatusCode.NotFound && !response.IsSuccessStatusCode)
                {
                    await ReadResponseAsync(response).ConfigureAwait(false);
                }
            }
        }

        // Writes and removals in one $batch. Returns one error code per operation, index-aligned
        // with `writes`: empty when the operation succeeded or a removal found the delta already gone.
        public async Task<IReadOnlyList<string>> WriteDeltasAsync(IReadOnlyList<(Guid id, ResourceDeltaRecord create)> writes, CancellationToken ct)
        {
            // A record in create means POST it; a null create means DELETE the delta with that id.
            // For a create, the tuple's id is not used, and the record's own Id goes into the
            // body. Paths are built from the company segment rather than worldPath, and the whole
            // batch is sent to WorldGroupPath.
            List<BatchOperation> operations = new List<BatchOperation>(writes.Count);
            foreach ((Guid id, ResourceDeltaRecord create) in writes)
            {
                operations.Add(create != null
                    ? new BatchOperation("POST", http.CompanySegment + "resourceDeltas", WriteDelta(create), false)
                    : new BatchOperation("DELETE", http.CompanySegment + "resourceDeltas(" + id.ToString("D") + ")", null, true));
            }

            // Results are matched to writes by index, so they are expected in operation order.
            // Example: writes [create A, delete B] with results [success, 404] give ["", ""]. A
            // create answered with 404 keeps its error code, because only removals may count as
            // already gone.
            IReadOnlyList<BatchResult> results = await http.BatchAsync(http.WorldGroupPath, operations, ct).ConfigureAwait(false);
            string[] errors = new string[results.Count];
            for (int i = 0; i < results.Count; i++)
            {
                // A removal that fails with 404 counts as done; the delta is gone either way.
                bool alreadyGone = !results[i].Succeeded && writes[i].create == null &&
                    results[i].Status == HttpStatusCode.NotFound;
                errors[i] = results[i].Succeeded || alreadyGone ? "" : results[i].ErrorCode;
            }
            return errors;
        }

        public async Task<ResourceHarvestResult> LookupHarvestAsync(ResourceHarvestRequest request, CancellationToken ct)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // The command id used in the path and the request passed to ReadHarvest both come from
            // request.Copy() rather than from the caller's object.
            ResourceHarvestRequest command = request.Copy();
            using (HttpResponseMessage stored = await SendAsync(
                HttpMethod.Get, worldPath + "resourceHarvests(" + command.CommandId.ToString("D") + ")", null, ct).ConfigureAwait(false))
            {
                // A missing receipt returns null, meaning nothing was stored under the command id;
                // HarvestAsync turns that into an Unknown result. Any other status goes through
                // the shared reader and then ReadHarvest, which throws when the receipt belongs to
                // another command or fingerprint.
                if (stored.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
                JObject json = await ReadResponseAsync(stored).ConfigureAwait(false);
                return ReadHarvest(json, command);
            }
        }

        /// <summary>
        /// Validates the contract before anything is sent, then posts with the interactive flag
        /// set. A successful POST is parsed and checked by ReadHarvest. A non-success status or a
        /// transport failure falls through to the receipt lookup. An InvalidDataException from
        /// checking a successful response is not caught and reaches the caller.
        /// </summary>
        public async Task<ResourceHarvestResult> HarvestAsync(ResourceHarvestRequest request, CancellationToken ct)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            ResourceHarvestRequest command = request.Copy();
            command.ValidateContract();
            try
            {
                using (HttpResponseMessage response = await SendAsync(
                    HttpMethod.Post, worldPath + "resourceHarvests", WriteHarvest(command), ct, true).ConfigureAwait(false))
                    if (response.IsSuccessStatusCode) return ReadHarvest(await ReadResponseAsync(response).ConfigureAwait(false), command);
            }
            catch (Exception ex) when (IsTransport(ex, ct)) { }
            // A refused or interrupted POST may still have been committed, so the stored receipt decides.
            try { return await LookupHarvestAsync(command, ct).ConfigureAwait(false) ?? Unknown(command); }
            catch (Exception ex) when (IsUnavailable(ex, ct)) { return Unknown(command); }
        }

        /// <summary>
        /// Counts HttpRequestException, and cancellations the caller did not request such as
        /// timeouts, as transport failures; since &amp;&amp; binds tighter than ||, a cancellation
        /// requested through ct is never swallowed and reaches the caller.
        /// </summary>
        private static bool IsTransport(Exception exception, CancellationToken ct) =>
            exception is HttpRequestException || exception is OperationCanceledException && !ct.IsCancellationRequested;

        /// <summary>
        /// Adds the API exception type to the transport cases, so that exception thrown during the
        /// receipt lookup yields an Unknown result instead of propagating.
        /// </summary>
        private static bool IsUnavailable(Exception exception, CancellationToken ct) =>
            IsTransport(exception, ct) || exception is BusinessCentralApiException;

        /// <summary>
        /// The fingerprint is filled only from contract version 2, matching WriteHarvest, which
        /// sends requestFingerprint only from that version; for version 1 it stays empty.
        /// </summary>
        private static ResourceHarvestResult Unknown(ResourceHarvestRequest command) => new ResourceHarvestResult
        {
            Succeeded = false,
            Unknown = true,
            ReasonCode = "harvest_outcome_unknown",
            CommandId = command.CommandId,
            RequestFingerprint = command.ContractVersion >= 2
                ? command.Fingerprint() : ""
        };

        /// <summary>
        /// Builds the POST body in layers by contract version. Version 1 sends only the base
        /// fields. Version 2 adds the actor and command ids, recipe data and the fingerprint.
        /// Version 3 also adds the expected source revision and operation sequence. Example: a
        /// version 2 body has requestFingerprint but no expectedSourceRevision.
        /// </summary>
        private static JObject WriteHarvest(ResourceHarvestRequest request)
        {
            JObject body = new JObject
            {
                ["commandId"] = request.CommandId.ToString("D"),
                ["worldSeed"] = request.WorldSeed,
                ["cellKey"] = request.CellKey,
                ["layer"] = request.Layer,
                ["instanceIndex"] = request.InstanceIndex,
                ["species"] = request.Species,
                ["positionX"] = Round(request.PositionX),
                ["positionY"] = Round(request.PositionY),
                ["positionZ"] = Round(request.PositionZ),
                ["respawnAt"] = request.RespawnAt,
                ["containerId"] = request.ContainerId.ToString("D"),
                ["itemName"] = request.ItemName,
                ["itemCategory"] = request.ItemCategory,
                ["itemSubcategory"] = request.ItemSubcategory,
                ["quantity"] = request.Quantity
            };
            if (request.ContractVersion < 2) return body;
            body["contractVersion"] = request.ContractVersion;
            body["actorId"] = request.ActorId.ToString("D");
            body["goapCommandId"] = request.GoapCommandId.ToString("D");
            body["expectedDeltaId"] = request.ExpectedDeltaId.ToString("D");
            body["interactionId"] = request.InteractionId;
            body["recipeId"] = request.RecipeId;
            body["definitionVersion"] = request.DefinitionVersion;
            body["quality"] = request.Quality;
            body["requestFingerprint"] = request.Fingerprint();
            if (request.ContractVersion >= 3)
            {
                body["expectedSourceRevision"] = request.ExpectedSourceRevision;
                body["operationSequence"] = request.OperationSequence;
            }
            return body;
        }

        // A receipt whose fingerprint belongs to a different command is not an outcome for
        // this request.
        private static ResourceHarvestResult ReadHarvest(JObject json, ResourceHarvestRequest request)
        {
            // A missing or empty commandId reads as Guid.Empty, and a malformed one throws inside
            // ReceiptGuid.
            Guid receiptCommand = ReceiptGuid(json, "commandId");
            bool identityRequired = request.ContractVersion >= 2;
            // From contract version 2 the receipt must carry the same command id. For version 1
            // the id is compared only when the receipt includes one, so a receipt without it is
            // accepted.
            if ((identityRequired || json["commandId"] != null) && receiptCommand != request.CommandId)
            {
                throw new InvalidDataException("Harvest receipt belongs to a different command id.");
            }
            // A missing fingerprint becomes an empty string. For version 2 and above, that fails
            // the ordinal comparison unless the request's own fingerprint is also empty.
            string fingerprint = (string)json["requestFingerprint"] ?? "";
            if (identityRequired && !string.Equals(
                fingerprint, request.Fingerprint(), StringComparison.Ordinal))
            {
                throw new InvalidDataException("Harvest receipt fingerprint does not match the request.");
            }
            // succeeded is true only when the receipt holds an explicit true, so a missing or null
            // value reads as failure; missing amounts read as 0 and negative amounts are rejected
            // below.
            bool succeeded = json.Value<bool?>("succeeded") == true;
            int quantity = json.Value<int?>("quantity") ?? 0;
            int quality = json.Value<int?>("quality") ?? 0;
            if (quantity < 0 || quality < 0) throw new InvalidDataException(
                "Harvest receipt contains negative amounts.");
            long before = json.Value<long?>("sourceRevisionBefore") ?? 0;
            long after = json.Value<long?>("sourceRevisionAfter") ?? 0;
            // Version 3 receipts must report a consistent revision step: both fields present,
            // before not negative, after not below before. A success must start at the expected
            // revision and advance by exactly one, and before may not be long.MaxValue so before +
            // 1 cannot overflow. A failure must leave after equal to before. Example: expected 7
            // accepts success 7 to 8 or failure 9 to 9, and rejects success 7 to 9.
            if (request.ContractVersion >= 3
                && !(json["sourceRevisionBefore"] != null && json["sourceRevisionAfter"] != null
                    && before >= 0
                    && after >= before
                    && (!succeeded || (before != long.MaxValue
                        && before == request.ExpectedSourceRevision
                        && after == before + 1))
                    && (succeeded || after == before)))
            {
                throw new InvalidDataException("Harvest receipt contains an invalid source revision transition.");
            }
            // Quantity is forced to 0 for a failed harvest whatever the receipt says, while
            // quality is passed through; a receipt accepted without a command id reports the
            // request's id instead.
            return new ResourceHarvestResult
            {
                Succeeded = succeeded,
                ReasonCode = (string)json["reasonCode"] ?? "",
                ItemId = ReceiptGuid(json, "itemId"),
                DeltaId = ReceiptGuid(json, "deltaId"),
                CommandId = receiptCommand == Guid.Empty ? request.CommandId : receiptCommand,
                RequestFingerprint = fingerprint,
                ItemName = (string)json["itemName"] ?? "",
                Quantity = succeeded ? quantity : 0,
                Quality = quality,
                SourceRevisionBefore = before,
                SourceRevisionAfter = after
            };
        }

        /// <summary>
        /// Empty or missing values map to Guid.Empty, so optional ids such as itemId and deltaId
        /// may be absent; only text that is present but not a GUID throws.
        /// </summary>
        private static Guid ReceiptGuid(JObject json, string name)
        {
            string text = (string)json[name];
            if (string.IsNullOrEmpty(text)) return Guid.Empty;
            if (!Guid.TryParse(text, out Guid result)) throw new InvalidDataException(
                "Harvest receipt contains a malformed " + name + ".");
            return result;
        }

        /// <summary>
        /// Posts a consume command and, when the POST returns a non-success status, fetches the
        /// stored receipt by command id. Exceptions thrown while sending are not caught here,
        /// unlike in HarvestAsync and ExchangeAsync. Tools are joined with semicolons; the consumed
        /// list is read back with ItemConsumeResult.Decode, where a missing value is decoded from
        /// an empty string.
        /// </summary>
        public async Task<ItemConsumeResult> ConsumeAsync(ItemConsumeRequest request, CancellationToken ct)
        {
            JObject body = new JObject
            {
                ["commandId"] = request.CommandId.ToString("D"),
                ["containerId"] = request.ContainerId.ToString("D"),
                ["requiredItems"] = ItemConsumeResult.Encode(request.Items),
                ["requiredTools"] = string.Join(";", request.Tools)
            };
            using (HttpResponseMessage response = await SendAsync(
                HttpMethod.Post, worldPath + "itemConsumes", body, ct, true).ConfigureAwait(false))
            {
                JObject json;
                if (response.IsSuccessStatusCode) json = await ReadResponseAsync(response).ConfigureAwait(false);
                else using (HttpResponseMessage stored = await SendAsync(
                    HttpMethod.Get, worldPath + "itemConsumes(" + request.CommandId.ToString("D") + ")",
                    null, ct, true).ConfigureAwait(false))
                {
                    // When the lookup also fails, the original POST response is read first, so the
                    // shared reader meets the POST's status before the lookup's; the stored
                    // response is read only after that.
                    if (!stored.IsSuccessStatusCode) await ReadResponseAsync(response).ConfigureAwait(false);
                    json = await ReadResponseAsync(stored).ConfigureAwait(false);
                }
                return new ItemConsumeResult
                {
                    Succeeded = json.Value<bool?>("succeeded") == true,
                    ReasonCode = (string)json["reasonCode"] ?? "",
                    Consumed = ItemConsumeResult.Decode((string)json["consumed"] ?? "")
                };
            }
        }

        /// <summary>
        /// Sends an exchange with command-id recovery: only a successful POST is parsed directly,
        /// and every other path is settled by LookupExchangeAsync. Any 4xx status marks the POST as
        /// rejected, while a 5xx leaves it unmarked.
        /// </summary>
        public async Task<ItemExchangeResult> ExchangeAsync(ItemExchangeRequest request, CancellationToken ct)
        {
            JObject body = new JObject
            {
                ["commandId"] = request.CommandId.ToString("D"),
                ["containerId"] = request.ContainerId.ToString("D"),
                ["giveItems"] = ItemConsumeResult.Encode(request.Give),
                ["takeItems"] = ItemConsumeResult.Encode(request.Take)
            };
            bool rejected = false;
            try
            {
                using (HttpResponseMessage response = await SendAsync(
                    HttpMethod.Post, worldPath + "itemExchanges", body, ct, true).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode) return ReadExchange(await ReadResponseAsync(response).ConfigureAwait(false));
                    int status = (int)response.StatusCode;
                    rejected = status >= 400 && status < 500;
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !ct.IsCancellationRequested)
            {
                // A transport failure can occur after the service committed; the lookup by
                // command id below recovers that outcome.
            }
            // A stored receipt wins whatever the POST did. No receipt after a 4xx returns
            // invalid_request. No receipt after a 5xx, a transport failure or an unreadable
            // success response returns Unknown. A lookup that itself failed already returns
            // Unknown and is passed on.
            ItemExchangeResult lookup = await LookupExchangeAsync(request.CommandId, ct).ConfigureAwait(false);
            if (rejected && lookup.NotFound) return new ItemExchangeResult
            {
                Succeeded = false, ReasonCode = "invalid_request"
            };
            return lookup.NotFound ? Unknown() : lookup;
        }

        /// <summary>
        /// Maps the receipt lookup to three cases: a success status returns the parsed receipt, 404
        /// returns a failure flagged NotFound, and any other status or caught exception returns
        /// Unknown. Only a cancellation requested through ct escapes the catch.
        /// </summary>
        public async Task<ItemExchangeResult> LookupExchangeAsync(Guid commandId, CancellationToken ct)
        {
            try
            {
                using (HttpResponseMessage stored = await SendAsync(
                    HttpMethod.Get, worldPath + "itemExchanges(" + commandId.ToString("D") + ")", null, ct, true).ConfigureAwait(false))
                {
                    if (stored.IsSuccessStatusCode) return ReadExchange(await ReadResponseAsync(stored).ConfigureAwait(false));
                    if (stored.StatusCode == System.Net.HttpStatusCode.NotFound)
                        return new ItemExchangeResult { Succeeded = false, ReasonCode = "not_found", NotFound = true };
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !ct.IsCancellationRequested)
            {
                // An unreachable lookup is reported as unknown, never as a success or failure.
            }
            return Unknown();
        }

        /// <summary>
        /// Unknown differs from NotFound: it means the outcome could not be read, not that no
        /// receipt exists.
        /// </summary>
        private static ItemExchangeResult Unknown() => new ItemExchangeResult
        {
            Succeeded = false, ReasonCode = "unknown", Unknown = true
        };

        /// <summary>
        /// Only succeeded and reasonCode are read, and succeeded counts only when the receipt holds
        /// an explicit true.
        /// </summary>
        private static ItemExchangeResult ReadExchange(JObject json) => new ItemExchangeResult
        {
            Succeeded = json.Value<bool?>("succeeded") == true,
            ReasonCode = (string)json["reasonCode"] ?? ""
        };

        /// <summary>
        /// Reads one delta row leniently: an unparseable id becomes Guid.Empty, a missing state
        /// defaults to Removed, missing strings become empty and missing numbers 0, so an absent
        /// field never throws.
        /// </summary>
        internal static ResourceDeltaRecord ReadDelta(JObject row) => new ResourceDeltaRecord
        {
            Id = ParseGuid(row.Value<string>("id")),
            WorldSeed = row.Value<int?>("worldSeed") ?? 0,
            CellKey = row.Value<string>("cellKey") ?? "",
            Layer = row.Value<int?>("layer") ?? 0,
            InstanceIndex = row.Value<int?>("instanceIndex") ?? 0,
            State = row.Value<string>("state") ?? "Removed",
            Species = row.Value<string>("species") ?? "",
            PositionX = row.Value<double?>("positionX") ?? 0.0,
            PositionY = row.Value<double?>("positionY") ?? 0.0,
            PositionZ = row.Value<double?>("positionZ") ?? 0.0,
            Scale = row.Value<double?>("scale") ?? 0.0,
            PlantedAt = row.Value<long?>("plantedAt") ?? 0L,
            MatureAt = row.Value<long?>("matureAt") ?? 0L,
            RespawnAt = row.Value<long?>("respawnAt") ?? 0L
        };

        /// <summary>
        /// Field names mirror ReadDelta so a written delta reads back under the same keys;
        /// positions and scale pass through Round, and the remaining values are sent as they are.
        /// </summary>
        private static JObject WriteDelta(ResourceDeltaRecord delta) => new JObject
        {
            ["id"] = delta.Id.ToString("D"),
            ["worldSeed"] = delta.WorldSeed,
            ["cellKey"] = delta.CellKey,
            ["layer"] = delta.Layer,
            ["instanceIndex"] = delta.InstanceIndex,
            ["state"] = delta.State,
            ["species"] = delta.Species,
            ["positionX"] = Round(delta.PositionX),
            ["positionY"] = Round(delta.PositionY),
            ["positionZ"] = Round(delta.PositionZ),
            ["scale"] = Round(delta.Scale),
            ["plantedAt"] = delta.PlantedAt,
            ["matureAt"] = delta.MatureAt,
            ["respawnAt"] = delta.RespawnAt
        };

        /// <summary>
        /// Converts to decimal and keeps four places using decimal rounding's default
        /// midpoint-to-even rule, so 1.23456 becomes 1.2346 and 0.00005 becomes 0.0000. The
        /// conversion throws OverflowException for NaN, infinities or values outside the decimal
        /// range.
        /// </summary>
        private static decimal Round(double value) => Math.Round((decimal)value, 4);

        /// <summary>
        /// Returns Guid.Empty for null or malformed text instead of throwing, unlike GuidOf.
        /// </summary>
        private static Guid ParseGuid(string text) => Guid.TryParse(text, out Guid result) ? result : Guid.Empty;

        /// <summary>
        /// Every single request except the GetAllAsync and BatchAsync calls goes through here with
        /// the same fixed extra arguments. Only interactive varies: it is true for harvest POSTs,
        /// consumes, exchanges and moves including their lookups, and false for deltas, harvest
        /// lookups, grants and transfers.
        /// </summary>
        private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, JObject body, CancellationToken ct, bool interactive = false)
        {
            return http.SendAsync(method, path, body, ct, 0, false, false, interactive);
        }

        private static Task<JObject> ReadResponseAsync(HttpResponseMessage response)
        {
            return BusinessCentralHttp.ReadResponseAsync(response);
        }

        public void Dispose() { http.Dispose(); }

        /// <summary>
        /// Moves an inventory entry lookup-first: an existing receipt for the command id is
        /// returned before validation or posting, so a repeated command replays its stored result.
        /// A lookup that could not be read also returns early, as Unknown, without posting. Only a
        /// NotFound lookup leads to Validate and then the POST.
        /// </summary>
        public async Task<InventoryMoveResult> MoveAsync(InventoryMoveRequest request, CancellationToken ct)
        {
            InventoryMoveResult previous = await LookupMoveAsync(request, ct).ConfigureAwait(false);
            if (!previous.NotFound) return previous;
            string invalid = request.Validate();
            if (invalid.Length > 0) return new InventoryMoveResult { ReasonCode = invalid };
            try
            {
                using (HttpResponseMessage response = await SendAsync(
                    HttpMethod.Post, worldPath + "inventoryMoves", WriteMove(request), ct, true).ConfigureAwait(false))
                {
                    // The receipt in the POST response is parsed with replay false, because it
                    // answers this submission.
                    if (response.IsSuccessStatusCode)
                        return ReadMove(await ReadResponseAsync(response).ConfigureAwait(false), request, false);
                    int status = (int)response.StatusCode;
                    // Authorization failures return authority_denied at once, without a receipt
                    // lookup.
                    if (status == 401 || status == 403) return new InventoryMoveResult { ReasonCode = "authority_denied" };
                    // Other failure statuses check for a receipt first, because the move may have
                    // been stored despite the error. A recovered receipt has Replay cleared, as it
                    // answers this submission rather than an earlier one.
                    InventoryMoveResult recovered = await LookupMoveAsync(request, ct).ConfigureAwait(false);
                    if (!recovered.NotFound)
                    {
                        recovered.Replay = false;
                        return recovered;
                    }
                    // With no receipt, a 4xx other than 408 or 429 is final and returns
                    // authority_rejected. 408, 429 and 5xx statuses fall through to
                    // confirmation_pending. Example: 400 gives authority_rejected, 503 gives
                    // confirmation_pending.
                    if (status >= 400 && status < 500 && status != 408 && status != 429)
                        return new InventoryMoveResult { ReasonCode = "authority_rejected" };
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException ||
                ex is BusinessCentralApiException || ex is JsonException || ex is FormatException ||
                ex is InvalidCastException || ex is OverflowException)
            {
                // After an exception the receipt lookup decides. A lookup that itself fails
                // returns its Unknown result here too, because only NotFound falls through.
                InventoryMoveResult recovered = await LookupMoveAsync(request, ct).ConfigureAwait(false);
                if (!recovered.NotFound)
                {
                    recovered.Replay = false;
                    return recovered;
                }
            }
            // Reached after a 408, 429 or 5xx, or after a caught exception, when no receipt was
            // found; the outcome can be confirmed later through LookupMoveAsync.
            return new InventoryMoveResult { Unknown = true, ReasonCode = "confirmation_pending" };
        }

        /// <summary>
        /// Any response other than 404 is treated as a receipt and checked by ReadMove with replay
        /// true. Errors from sending, reading or parsing become an Unknown confirmation_pending
        /// result instead of an exception, and a TaskCanceledException is caught even when ct was
        /// cancelled.
        /// </summary>
        public async Task<InventoryMoveResult> LookupMoveAsync(InventoryMoveRequest request, CancellationToken ct)
        {
            try
            {
                using (HttpResponseMessage response = await SendAsync(
                    HttpMethod.Get, worldPath + "inventoryMoves(" + request.CommandId.ToString("D") + ")", null, ct, true).ConfigureAwait(false))
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        return new InventoryMoveResult { NotFound = true, ReasonCode = "not_found" };
                    return ReadMove(await ReadResponseAsync(response).ConfigureAwait(false), request, true);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException ||
                ex is BusinessCentralApiException || ex is JsonException || ex is FormatException ||
                ex is InvalidCastException || ex is OverflowException)
            {
                return new InventoryMoveResult { Unknown = true, ReasonCode = "confirmation_pending" };
            }
        }

        /// <summary>
        /// Builds a snapshot of what a character holds: its hand containers are read first, then
        /// item rows from the character, its hand containers and an optional chest in one query. An
        /// empty chest id means no chest. The character id must be set and must differ from the
        /// chest id.
        /// </summary>
        public async Task<EquipmentSnapshot> ReadEquipmentAsync(Guid characterId, Guid chestId, CancellationToken ct)
        {
            if (characterId == Guid.Empty || chestId == characterId) throw new ArgumentException("Invalid snapshot owner.");
            EquipmentSnapshot snapshot = new EquipmentSnapshot { CharacterId = characterId, ChestId = chestId };
            foreach (JObject row in await http.GetAllAsync(worldPath + "itemContainers?$filter=ownerId eq " +
                characterId.ToString("D") + " and kind eq 'Hand'", PageSize, ct).ConfigureAwait(false))
            {
                string wire = (string)row["slot"];
                // Only RightHand and LeftHand map to slots. Any other slot value, a row owned by
                // another character, or a second container for the same slot throws, so a snapshot
                // is produced only from a consistent registry.
                string slot = wire == "RightHand" ? "main_hand" : wire == "LeftHand" ? "off_hand" : "";
                Guid container = GuidOf(row, "containerId");
                if (slot.Length == 0 || GuidOf(row, "ownerId") != characterId ||
                    !snapshot.HandContainers.TryAdd(slot, container)) throw new InvalidDataException(
                    "Inconsistent hand container registry.");
            }
            List<Guid> containers = new List<Guid> { characterId };
            containers.AddRange(snapshot.HandContainers.Values);
            if (chestId != Guid.Empty) containers.Add(chestId);
            // The containers are OR-ed into one filter. With one hand and a chest it reads
            // (containerId eq C or containerId eq H or containerId eq K) and quantity gt 0, where
            // C, H and K are the formatted ids.
            string filter = string.Join(" or ", containers.Select(id => "containerId eq " + id.ToString("D")));
            foreach (JObject row in await http.GetAllAsync(
                InventoryPath + "inventory?$filter=(" + filter + ") and quantity gt 0", PageSize, ct).ConfigureAwait(false))
            {
                InventoryRow item = new InventoryRow
                {
                    ContainerId = GuidOf(row, "containerId"),
                    EntryNo = row.Value<int>("entryNo"),
                    ItemId = GuidOf(row, "entityId"),
                    ItemKey = (string)row["itemName"] ?? "",
                    Quantity = row.Value<int>("quantity")
                };
                // A row from a container outside the filter, or with a non-positive quantity or
                // negative entry number, is treated as bad data and throws. Rows that are not
                // items, or lack an item key or item id, are skipped without error.
                if (!containers.Contains(item.ContainerId) || item.Quantity <= 0 || item.EntryNo < 0)
                    throw new InvalidDataException("Unexpected inventory row.");
                if (item.ItemKey.Length == 0 || item.ItemId == Guid.Empty || (string)row["entityType"] != "Item")
                    continue;
                snapshot.Rows.Add(item);
                if (snapshot.Rows.Count > MaxSnapshotRows)
                    throw new InvalidDataException("Inventory snapshot too large.");
            }
            return snapshot;
        }

        // The full item catalog as name and category, sorted by name.
        public async Task<List<KeyValuePair<string, string>>> ReadItemCatalogAsync(int maxItems, CancellationToken ct)
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (JObject row in await http.GetAllAsync(InventoryPath + "items", PageSize, ct).ConfigureAwait(false))
            {
                string name = (string)row["name"] ?? "";
                string category = (string)row["category"] ?? "";
                if (name.Length == 0 || !seen.Add(name)) continue;
                result.Add(new KeyValuePair<string, string>(name, category));
                if (result.Count > maxItems) throw new InvalidDataException("Item catalog too large.");
            }
            result.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            return result;
        }

        /// <summary>
        /// Derived by swapping the world API segment for the inventory one, so forever/world/v2.0/
        /// becomes forever/inventory/v2.0/; a worldPath without that segment is returned unchanged.
        /// </summary>
        private string InventoryPath => worldPath.Replace("forever/world/v2.0/", "forever/inventory/v2.0/");

        /// <summary>
        /// Strict counterpart of ParseGuid: a missing or malformed value throws
        /// InvalidDataException naming the key.
        /// </summary>
        private static Guid GuidOf(JObject row, string key)
        {
            return !Guid.TryParse((string)row[key], out Guid result)
                ? throw new InvalidDataException("Missing " + key + ".") : result;
        }

        internal static JObject WriteMove(InventoryMoveRequest r)
        {
            // `spawnData` is only sent when provided.
            JObject json = WriteMoveFields(r);
            if (r.SpawnData.Length > 0) json["spawnData"] = r.SpawnData;
            return json;
        }

        /// <summary>
        /// Positions and range are sent as given, without the four-place Round applied to harvest
        /// and delta positions.
        /// </summary>
        private static JObject WriteMoveFields(InventoryMoveRequest r) => new JObject
        {
            ["commandId"] = r.CommandId.ToString("D"), ["action"] = r.Action,
            ["characterId"] = r.CharacterId.ToString("D"), ["chestId"] = r.ChestId.ToString("D"),
            ["sourceRole"] = r.SourceRole, ["targetRole"] = r.TargetRole, ["entryNo"] = r.EntryNo,
            ["quantity"] = r.Quantity, ["slot"] = r.Slot, ["expectedItemKey"] = r.ExpectedItemKey,
            ["chestAssetKey"] = r.ChestAssetKey, ["characterX"] = r.CharacterPosition.X,
            ["characterY"] = r.CharacterPosition.Y, ["characterZ"] = r.CharacterPosition.Z,
            ["chestX"] = r.ChestPosition.X, ["chestY"] = r.ChestPosition.Y,
            ["chestZ"] = r.ChestPosition.Z, ["interactionRange"] = r.InteractionRange,
            ["worldSeed"] = r.WorldSeed
        };

        /// <summary>
        /// A receipt under the same command id whose stored fields differ from this request is
        /// reported as request_id_conflict. entryNo is not compared for unequip actions, and
        /// positions, chest asset key, range and spawn data are never compared.
        /// </summary>
        private static InventoryMoveResult ReadMove(JObject row, InventoryMoveRequest r, bool replay)
        {
            if (!Guid.TryParse((string)row["commandId"], out Guid rowCommand) ||
                !Guid.TryParse((string)row["characterId"], out Guid rowCharacter) ||
                !Guid.TryParse((string)row["chestId"], out Guid rowChest) || rowCommand != r.CommandId ||
                rowCharacter != r.CharacterId || rowChest != r.ChestId ||
                (string)row["action"] != r.Action ||
                (string)row["sourceRole"] != r.SourceRole || (string)row["targetRole"] != r.TargetRole ||
                (string)row["slot"] != r.Slot ||
                row.Value<int?>("quantity") != r.Quantity || row.Value<int?>("worldSeed") != r.WorldSeed ||
                (r.Action != "unequip" && row.Value<int?>("entryNo") != r.EntryNo) ||
                (string)row["expectedItemKey"] != r.ExpectedItemKey)
                return new InventoryMoveResult { ReasonCode = "request_id_conflict" };
            // A receipt missing succeeded, reasonCode or completedAt is treated as still pending.
            if (!row.Value<bool?>("succeeded").HasValue || string.IsNullOrEmpty((string)row["reasonCode"]) ||
                (string)row["completedAt"] == null)
                return new InventoryMoveResult { Unknown = true, ReasonCode = "confirmation_pending" };
            bool succeeded = row.Value<bool>("succeeded");
            string reason = (string)row["reasonCode"];
            // succeeded must agree with reasonCode being exactly ok: true with ok is a success,
            // and false with any other code is a failure. A disagreement such as false with ok is
            // reported as not yet confirmed.
            if (succeeded != (reason == "ok")) return new InventoryMoveResult
            {
                Unknown = true, ReasonCode = "confirmation_pending"
            };
            return new InventoryMoveResult
            {
                Succeeded = succeeded, ReasonCode = reason, Replay = replay,
                ItemKey = (string)row["itemKey"] ?? ""
            };
        }

        /// <summary>
        /// Follows the same lookup-first flow as MoveAsync. Submitted marks results produced after
        /// a POST was attempted, so early returns from the first lookup or from Validate leave it
        /// false. This POST is sent without the interactive flag.
        /// </summary>
        public async Task<ItemGrantResult> GrantAsync(ItemGrantRequest request, CancellationToken ct)
        {
            ItemGrantResult previous = await LookupGrantAsync(request, ct).ConfigureAwait(false);
            if (!previous.NotFound) return previous;
            string invalid = request.Validate();
            if (invalid.Length > 0) return new ItemGrantResult { ReasonCode = invalid };
            try
            {
                using (HttpResponseMessage response = await SendAsync(
                    HttpMethod.Post, worldPath + "itemGrants", WriteGrant(request), ct).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        ItemGrantResult confirmed = ReadGrant(await ReadResponseAsync(response).ConfigureAwait(false), request, false);
                        confirmed.Submitted = true;
                        return confirmed;
                    }
                    int status = (int)response.StatusCode;
                    if (status == 401 || status == 403) return new ItemGrantResult { ReasonCode = "authority_denied" };
                    ItemGrantResult recovered = await LookupGrantAsync(request, ct).ConfigureAwait(false);
                    if (!recovered.NotFound)
                    {
                        recovered.Replay = false;
                        recovered.Submitted = true;
                        return recovered;
                    }
                    if (status >= 400 && status < 500 && status != 408 && status != 429)
                        return new ItemGrantResult { ReasonCode = "authority_rejected" };
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException ||
                ex is BusinessCentralApiException || ex is JsonException || ex is FormatException ||
                ex is InvalidCastException || ex is OverflowException)
            {
                ItemGrantResult recovered = await LookupGrantAsync(request, ct).ConfigureAwait(false);
                if (!recovered.NotFound)
                {
                    recovered.Replay = false;
                    recovered.Submitted = true;
                    return recovered;
                }
            }
            // Submitted stays true here because the POST may have reached the service even though
            // its outcome is unknown.
            return new ItemGrantResult { Unknown = true, Submitted = true, ReasonCode = "confirmation_pending" };
        }

        /// <summary>
        /// Maps responses the same way LookupMoveAsync does: 404 is NotFound, any other response is
        /// checked by ReadGrant with replay true, and caught errors become Unknown.
        /// </summary>
        public async Task<ItemGrantResult> LookupGrantAsync(ItemGrantRequest request, CancellationToken ct)
        {
            try
            {
                using (HttpResponseMessage response = await SendAsync(
                    HttpMethod.Get, worldPath + "itemGrants(" + request.CommandId.ToString("D") + ")", null, ct).ConfigureAwait(false))
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        return new ItemGrantResult { NotFound = true, ReasonCode = "not_found" };
                    return ReadGrant(await ReadResponseAsync(response).ConfigureAwait(false), request, true);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException ||
                ex is BusinessCentralApiException || ex is JsonException || ex is FormatException ||
                ex is InvalidCastException || ex is OverflowException)
            {
                return new ItemGrantResult { Unknown = true, ReasonCode = "confirmation_pending" };
            }
        }

        internal static JObject WriteGrant(ItemGrantRequest r) => new JObject
        {
            ["commandId"] = r.CommandId.ToString("D"), ["granterAccount"] = r.GranterAccount,
            ["granterCharacterId"] = r.GranterCharacterId.ToString("D"),
            ["recipientId"] = r.RecipientId.ToString("D"), ["recipientIsResident"] = r.RecipientIsResident,
            ["itemKey"] = r.ItemKey, ["quantity"] = r.Quantity, ["currencyKey"] = r.CurrencyKey,
            ["worldSeed"] = r.WorldSeed
        };

        /// <summary>
        /// granterAccount is compared case-insensitively while the other strings are compared
        /// ordinally; any mismatch against the request gives request_id_conflict.
        /// </summary>
        private static ItemGrantResult ReadGrant(JObject row, ItemGrantRequest r, bool replay)
        {
            bool identical = Guid.TryParse((string)row["commandId"], out Guid rowCommand) &&
                Guid.TryParse((string)row["granterCharacterId"], out Guid rowGranter) &&
                Guid.TryParse((string)row["recipientId"], out Guid rowRecipient) &&
                rowCommand == r.CommandId && rowGranter == r.GranterCharacterId &&
                rowRecipient == r.RecipientId && string.Equals((string)row["granterAccount"], r.GranterAccount,
                    StringComparison.OrdinalIgnoreCase) &&
                row.Value<bool?>("recipientIsResident") == r.RecipientIsResident &&
                (string)row["itemKey"] == r.ItemKey && row.Value<int?>("quantity") == r.Quantity &&
                (string)row["currencyKey"] == r.CurrencyKey &&
                row.Value<int?>("worldSeed") == r.WorldSeed;
            if (!identical) return new ItemGrantResult { ReasonCode = "request_id_conflict" };
            // For a resident recipient, the receipt must also carry recipientCoins,
            // recipientCarryKey and recipientCarryAmount to count as complete. Otherwise only
            // succeeded, reasonCode and completedAt are required.
            bool resultComplete = row.Value<bool?>("succeeded").HasValue &&
                !string.IsNullOrEmpty((string)row["reasonCode"]) && (string)row["completedAt"] != null &&
                (!r.RecipientIsResident || (row.Value<int?>("recipientCoins").HasValue &&
                    (string)row["recipientCarryKey"] != null && row.Value<int?>("recipientCarryAmount").HasValue));
            if (!resultComplete) return new ItemGrantResult { Unknown = true, ReasonCode = "confirmation_pending" };
            return new ItemGrantResult
            {
                Succeeded = row.Value<bool>("succeeded"),
                ReasonCode = (string)row["reasonCode"],
                Replay = replay,
                RecipientCoins = row.Value<int?>("recipientCoins") ?? 0,
                RecipientCarryKey = (string)row["recipientCarryKey"] ?? "",
                RecipientCarryAmount = row.Value<int?>("recipientCarryAmount") ?? 0
            };
        }

        /// <summary>
        /// Mirrors GrantAsync for sender-to-recipient transfers, including the lookup-first check,
        /// the Submitted flag, the 401 and 403 handling, and the split between final 4xx statuses
        /// and open ones.
        /// </summary>
        public async Task<ItemTransferResult> TransferAsync(ItemTransferRequest request, CancellationToken ct)
        {
            ItemTransferResult previous = await LookupTransferAsync(request, ct).ConfigureAwait(false);
            if (!previous.NotFound) return previous;
            string invalid = request.Validate();
            if (invalid.Length > 0) return new ItemTransferResult { ReasonCode = invalid };
            try
            {
                using (HttpResponseMessage response = await SendAsync(
                    HttpMethod.Post, worldPath + "itemTransfers", WriteTransfer(request), ct).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        ItemTransferResult confirmed = ReadTransfer(await ReadResponseAsync(response).ConfigureAwait(false), request, false);
                        confirmed.Submitted = true;
                        return confirmed;
                    }
                    int status = (int)response.StatusCode;
                    if (status == 401 || status == 403) return new ItemTransferResult { ReasonCode = "authority_denied" };
                    ItemTransferResult recovered = await LookupTransferAsync(request, ct).ConfigureAwait(false);
                    if (!recovered.NotFound)
                    {
                        recovered.Replay = false;
                        recovered.Submitted = true;
                        return recovered;
                    }
                    if (status >= 400 && status < 500 && status != 408 && status != 429)
                        return new ItemTransferResult { ReasonCode = "authority_rejected" };
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException ||
                ex is BusinessCentralApiException || ex is JsonException || ex is FormatException ||
                ex is InvalidCastException || ex is OverflowException)
            {
                ItemTransferResult recovered = await LookupTransferAsync(request, ct).ConfigureAwait(false);
                if (!recovered.NotFound)
                {
                    recovered.Replay = false;
                    recovered.Submitted = true;
                    return recovered;
                }
            }
            return new ItemTransferResult { Unknown = true, Submitted = true, ReasonCode = "confirmation_pending" };
        }

        /// <summary>
        /// Uses the same three-way mapping as LookupGrantAsync: 404 is NotFound, any other response
        /// is checked by ReadTransfer with replay true, and caught errors give Unknown.
        /// </summary>
        public async Task<ItemTransferResult> LookupTransferAsync(ItemTransferRequest request, CancellationToken ct)
        {
            try
            {
                using (HttpResponseMessage response = await SendAsync(
                    HttpMethod.Get, worldPath + "itemTransfers(" + request.CommandId.ToString("D") + ")", null, ct).ConfigureAwait(false))
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        return new ItemTransferResult { NotFound = true, ReasonCode = "not_found" };
                    return ReadTransfer(await ReadResponseAsync(response).ConfigureAwait(false), request, true);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException ||
                ex is BusinessCentralApiException || ex is JsonException || ex is FormatException ||
                ex is InvalidCastException || ex is OverflowException)
            {
                return new ItemTransferResult { Unknown = true, ReasonCode = "confirmation_pending" };
            }
        }

        internal static JObject WriteTransfer(ItemTransferRequest r) => new JObject
        {
            ["commandId"] = r.CommandId.ToString("D"), ["senderId"] = r.SenderId.ToString("D"),
            ["recipientId"] = r.RecipientId.ToString("D"), ["recipientIsResident"] = r.RecipientIsResident,
            ["itemKey"] = r.ItemKey, ["quantity"] = r.Quantity, ["currencyKey"] = r.CurrencyKey,
            ["senderX"] = r.SenderPosition.X, ["senderY"] = r.SenderPosition.Y, ["senderZ"] = r.SenderPosition.Z,
            ["recipientX"] = r.RecipientPosition.X, ["recipientY"] = r.RecipientPosition.Y,
            ["recipientZ"] = r.RecipientPosition.Z, ["interactionRange"] = r.InteractionRange,
            ["worldSeed"] = r.WorldSeed
        };

        /// <summary>
        /// The identity check covers the command, sender, recipient, item, quantity, currency and
        /// seed, but not positions or interaction range, so a retry sent from another position
        /// still matches the stored receipt.
        /// </summary>
        private static ItemTransferResult ReadTransfer(JObject row, ItemTransferRequest r, bool replay)
        {
            bool identical = Guid.TryParse((string)row["commandId"], out Guid rowCommand) &&
                Guid.TryParse((string)row["senderId"], out Guid rowSender) &&
                Guid.TryParse((string)row["recipientId"], out Guid rowRecipient) &&
                rowCommand == r.CommandId && rowSender == r.SenderId && rowRecipient == r.RecipientId &&
                row.Value<bool?>("recipientIsResident") == r.RecipientIsResident &&
                (string)row["itemKey"] == r.ItemKey && row.Value<int?>("quantity") == r.Quantity &&
                (string)row["currencyKey"] == r.CurrencyKey &&
                row.Value<int?>("worldSeed") == r.WorldSeed;
            if (!identical) return new ItemTransferResult { ReasonCode = "request_id_conflict" };
            // The completeness rule is the same as in ReadGrant: resident recipients also need the
            // coin and carry fields before the receipt is final.
            bool resultComplete = row.Value<bool?>("succeeded").HasValue &&
                !string.IsNullOrEmpty((string)row["reasonCode"]) && (string)row["completedAt"] != null &&
                (!r.RecipientIsResident || (row.Value<int?>("recipientCoins").HasValue &&
                    (string)row["recipientCarryKey"] != null && row.Value<int?>("recipientCarryAmount").HasValue));
            if (!resultComplete) return new ItemTransferResult { Unknown = true, ReasonCode = "confirmation_pending" };
            return new ItemTransferResult
            {
                Succeeded = row.Value<bool>("succeeded"),
                ReasonCode = (string)row["reasonCode"],
                Replay = replay,
                RecipientCoins = row.Value<int?>("recipientCoins") ?? 0,
                RecipientCarryKey = (string)row["recipientCarryKey"] ?? "",
                RecipientCarryAmount = row.Value<int?>("recipientCarryAmount") ?? 0
            };
        }

    }
}
