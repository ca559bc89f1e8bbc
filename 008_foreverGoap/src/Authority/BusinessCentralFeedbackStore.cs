/*
 * Stores and reads player feedback in Business Central through a single BusinessCentralHttp
 * instance: creating submissions, triage lists, a player's own paged history, relations and
 * workflow, version and topic updates. Every workflow write goes through ExactPatchAsync, which
 * sends one PATCH inside a $batch request with an exact If-Match ETag, so a row changed since it
 * was read is not overwritten. Reviewed writes first re-read the work item and require its ETag to
 * equal the one the reviewer saw, and the QA-note append also reads the implementation row back
 * after writing. Arguments are validated before any request is sent.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using forever.RuntimeSupport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority
{
    public sealed class BusinessCentralFeedbackStore : IFeedbackStorage, IDisposable
    {
        private readonly BusinessCentralHttp http;
        public BusinessCentralFeedbackStore(BusinessCentralOptions options, HttpMessageHandler handler = null) => http = new BusinessCentralHttp(options, handler, false);

        /// <summary>
        /// Records the submission under the caller-supplied account and receive time rather than
        /// client values. The submission hash is stored with the row so a repeated post can later
        /// be told apart from a different submission reusing the same id.
        /// </summary>
        public async Task CreateAsync(string account, FeedbackSubmission submission, DateTime receivedAt, Guid serverRunId, string settingsVersion, CancellationToken ct)
        {
            FeedbackProtocol.Validate(submission);
            if (serverRunId == Guid.Empty) throw new ArgumentException("A Business Central server-run identity is required.", nameof(serverRunId));
            if (!AuthorityRunLogReceipt.IsSettingsVersion(settingsVersion)) throw new ArgumentException("The settings version must be the run log's SHA-256 value.", nameof(settingsVersion));
            string hash = FeedbackProtocol.Hash(submission);
            JObject body = new JObject
            {
                ["id"] = submission.Id.ToString("D"),
                ["playerName"] = account,
                ["reportedAt"] = receivedAt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
                ["category"] = submission.Category,
                ["subject"] = submission.Subject,
                ["submittedClientVersion"] = submission.SubmittedClientVersion,
                ["serverRunId"] = serverRunId.ToString("D"),
                ["settingsVersion"] = settingsVersion,
                ["description"] = submission.Description,
                ["systemInfo"] = submission.SystemInfo,
                ["screenshotBase64"] = submission.ScreenshotBase64,
                ["submissionHash"] = hash,
            };
            // When the post is refused with 409 or 400, the existing row is fetched from
            // feedbackWorkItems by the same id to decide whether this is a retry.
            using (HttpResponseMessage response = await http.SendAsync(HttpMethod.Post, http.WorldPath + "feedbackSubmissions", body, ct, 0, false, false, true).ConfigureAwait(false))
            {
                // On 409 or 400, only an identical same-account submission
                // counts as a retry; a different submission never succeeds.
                if (response.StatusCode == HttpStatusCode.Conflict || response.StatusCode == HttpStatusCode.BadRequest)
                using (HttpResponseMessage existingResponse = await http.SendAsync(
                    HttpMethod.Get,
                    http.WorldPath + "feedbackWorkItems(" + submission.Id.ToString("D") + ")",
                    null,
                    ct,
                    0,
                    false,
                    false,
                    true).ConfigureAwait(false))
                {
                    // If the lookup itself fails, control falls through and the original post
                    // response is read below instead.
                    if (existingResponse.IsSuccessStatusCode)
                    {
                        JObject existing = await BusinessCentralHttp.ReadResponseAsync(existingResponse).ConfigureAwait(false);
                        // Both the account (ordinal, case-sensitive) and the hash must match;
                        // either mismatch throws, so one player's id can never be claimed by
                        // another submission.
                        if (string.Equals(existing.Value<string>("playerName"), account, StringComparison.Ordinal) &&
                            existing.Value<string>("submissionHash") == hash) return;
                        throw new InvalidDataException("Feedback id belongs to a different submission.");
                    }
                }
                // Reached for every response other than a matched retry, including a 409 or 400
                // whose existing row could not be fetched.
                await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The status must be one of FeedbackProtocol.Statuses, which is why it goes into the
        /// filter literal without quote escaping. Rows come highest priority first and oldest first
        /// within equal priority.
        /// </summary>
        public Task<System.Collections.Generic.List<JObject>> ListAsync(string status, CancellationToken ct)
        {
            if (Array.IndexOf(FeedbackProtocol.Statuses, status) < 0) throw new ArgumentException("Invalid triage status.", nameof(status));
            string filter = Uri.EscapeDataString("status eq '" + status + "'");
            return http.GetAllAsync(http.WorldPath + "feedbackWorkItems?$filter=" + filter + "&$orderby=priority desc,reportedAt asc", 100, ct);
        }

        /// <summary>
        /// includeEvidence reads the feedbackSubmissions entity, the one CreateAsync writes with
        /// description, system info and screenshot. Otherwise it reads the feedbackWorkItems view,
        /// which is also what GetReviewedAsync compares ETags against.
        /// </summary>
        public async Task<JObject> GetAsync(Guid id, bool includeEvidence, CancellationToken ct)
        {
            if (id == Guid.Empty) throw new ArgumentException("Feedback id is required.", nameof(id));
            string entity = includeEvidence ? "feedbackSubmissions" : "feedbackWorkItems";
            using (HttpResponseMessage response = await http.SendAsync(
                HttpMethod.Get,
                http.WorldPath + entity + "(" + id.ToString("D") + ")",
                null,
                ct).ConfigureAwait(false))
                return await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns one page of at most 20 of the account's own items, newest first with id as the
        /// tiebreaker so paging order is stable.
        /// </summary>
        public async Task<FeedbackHistoryResponse> ListOwnAsync(
            string account,
            FeedbackHistoryRequest request,
            CancellationToken ct)
        {
            FeedbackProtocol.ValidateHistoryRequest(request);
            if (string.IsNullOrWhiteSpace(account) || account.Length > 50)
                throw new ArgumentException("An authenticated account is required.", nameof(account));
            // One extra row determines HasMore without another query.
            string filter = "playerName eq '" +
                account.Replace("'", "''") + "'";
            // Asks for 21 rows from the given offset. Example: at offset 40 a reply of 21 rows
            // keeps 20 items and sets HasMore, while a reply of 15 rows keeps all 15 and clears
            // it.
            string path = http.WorldPath + "feedbackHistoryItems?$filter=" +
                Uri.EscapeDataString(filter) +
                "&$orderby=reportedAt desc,id asc&$top=" + 21 +
                "&$skip=" + request.Offset;
            using (HttpResponseMessage response = await http.SendAsync(
                HttpMethod.Get,
                path,
                null,
                ct,
                0,
                false,
                false,
                true).ConfigureAwait(false))
            {
                JObject body = await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
                JArray rows = body["value"] as JArray;
                // A missing value array or more than 21 rows means the server ignored $top, so the
                // response is rejected rather than trimmed.
                if (rows == null || rows.Count > 21)
                    throw new InvalidDataException("Invalid bounded feedback history response.");
                var result = new FeedbackHistoryResponse
                {
                    RequestId = request.RequestId,
                    Offset = request.Offset,
                    HasMore = rows.Count > 20 && request.Offset < 980,
                };
                foreach (JToken item in rows)
                {
                    // Ownership is checked on every row, including the extra 21st row that is not
                    // returned, before anything is added.
                    if (!string.Equals(item.Value<string>("playerName"), account, StringComparison.Ordinal))
                        throw new InvalidDataException("Feedback history ownership mismatch.");
                    // The 21st row only signals HasMore and is skipped once 20 items are held.
                    if (result.Items.Count == 20) continue;
                    Guid id;
                    if (!Guid.TryParse(item.Value<string>("id"), out id) || id == Guid.Empty)
                        throw new InvalidDataException("Invalid feedback history identity.");
                    result.Items.Add(new FeedbackHistoryItem
                    {
                        Id = id,
                        Subject = item.Value<string>("subject") ?? "",
                        Category = item.Value<string>("category") ?? "",
                        ReportedAt = item.Value<DateTime>("reportedAt"),
                        Status = item.Value<string>("status") ?? "",
                        ImplementationStatus = item.Value<string>("implementationStatus") ?? "",
                        PlannedVersion = item.Value<string>("plannedVersion") ?? "",
                        ReleasedVersion = item.Value<string>("releasedVersion") ?? "",
                        SubmittedClientVersion = item.Value<string>("submittedClientVersion") ?? "",
                    });
                }
                FeedbackProtocol.EncodeHistoryResponse(result);
                return result;
            }
        }

        /// <summary>
        /// Reads the implementation row and checks that its id is the one asked for, that its ETag
        /// is exact and not the wildcard, and that its status is one of five known values. The
        /// returned ETag is what MarkReadyForTestAsync and AppendReviewedQANoteAsync must be given.
        /// </summary>
        public async Task<JObject> GetImplementationAsync(Guid id, CancellationToken ct)
        {
            if (id == Guid.Empty) throw new ArgumentException("Feedback id is required.", nameof(id));
            using (HttpResponseMessage response = await http.SendAsync(
                HttpMethod.Get,
                http.WorldPath + "feedbackImplementations(" + id.ToString("D") + ")",
                null,
                ct).ConfigureAwait(false))
            {
                JObject row = await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
                Guid returned;
                if (!Guid.TryParse(row.Value<string>("id"), out returned) || returned != id)
                    throw new InvalidDataException("BC returned a different feedback implementation row.");
                EntityTagHeaderValue tag;
                if (!EntityTagHeaderValue.TryParse(row.Value<string>("@odata.etag"), out tag) || tag.Tag == "*")
                    throw new InvalidDataException("BC did not return an exact implementation ETag.");
                string status = row.Value<string>("implementationStatus");
                if (status != "NotStarted" && status != "InDevelopment" && status != "ReadyForTest" &&
                    status != "Returned" && status != "Completed")
                    throw new InvalidDataException("BC returned an unknown implementation status.");
                return row;
            }
        }

        /// <summary>
        /// Rejects empty ids, a relation from an item to itself, and any relation type outside the
        /// five listed before posting to feedbackRelations.
        /// </summary>
        public async Task CreateRelationAsync(Guid sourceId, Guid targetId, string relation, CancellationToken ct)
        {
            if (sourceId == Guid.Empty || targetId == Guid.Empty || sourceId == targetId)
                throw new ArgumentException("Distinct source and target feedback ids are required.");
            if (relation != "Duplicate" && relation != "Supplements" && relation != "Related" &&
                relation != "Supersedes" && relation != "DependsOn")
                throw new ArgumentException("Invalid feedback relation.", nameof(relation));
            using (HttpResponseMessage response = await http.SendAsync(
                HttpMethod.Post,
                http.WorldPath + "feedbackRelations",
                new JObject { ["sourceId"] = sourceId.ToString("D"), ["targetId"] = targetId.ToString("D"), ["relationType"] = relation },
                ct).ConfigureAwait(false))
                await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
        }

        /// <summary>
        /// Same as the five-argument overload with releasedVersion null, so the PATCH body carries
        /// only the status and, if given, the planned version.
        /// </summary>
        public async Task MarkReadyForTestAsync(Guid id, string etag, string plannedVersion, CancellationToken ct)
        {
            await MarkReadyForTestAsync(id, etag, plannedVersion, null, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses two ETags: workItemEtag proves the work item is still the snapshot the reviewer
        /// saw, and implementationEtag guards the implementation row being patched. All arguments
        /// are validated first, so a bad version or ETag sends no request at all.
        /// </summary>
        public async Task MarkReviewedReadyForTestAsync(
            Guid id,
            string implementationEtag,
            string workItemEtag,
            string plannedVersion,
            string releasedVersion,
            CancellationToken ct)
        {
            ValidateReadyForTest(id, implementationEtag, plannedVersion, releasedVersion);
            await GetReviewedAsync(id, workItemEtag, ct).ConfigureAwait(false);
            await MarkReadyForTestAsync(
                id,
                implementationEtag,
                plannedVersion,
                releasedVersion,
                ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the current work item only when its id matches and its ETag equals the reviewed
        /// one; any change since review throws before a write is attempted.
        /// </summary>
        private async Task<JObject> GetReviewedAsync(Guid id, string workItemEtag, CancellationToken ct)
        {
            // Passing null versions makes the shared validator check only the id and ETag.
            EntityTagHeaderValue reviewed = ValidateReadyForTest(id, workItemEtag, null, null);
            JObject current = await GetAsync(id, false, ct).ConfigureAwait(false);
            Guid returned;
            if (!Guid.TryParse(current.Value<string>("id"), out returned) || returned != id)
                throw new InvalidDataException("BC returned a different feedback work item.");
            EntityTagHeaderValue tag;
            if (!EntityTagHeaderValue.TryParse(current.Value<string>("@odata.etag"), out tag) ||
                tag.ToString() != reviewed.ToString())
                throw new InvalidOperationException(
                    "Feedback work item changed since the reviewed snapshot; no update sent.");
            return current;
        }

        /// <summary>
        /// Appends a QA note after checking that both the work item and the implementation row
        /// still carry the reviewed ETags. The implementation ETag is validated before the note
        /// length, and nothing is written unless both checks pass.
        /// </summary>
        public async Task AppendReviewedQANoteAsync(
            Guid id,
            string implementationEtag,
            string workItemEtag,
            string note,
            CancellationToken ct)
        {
            EntityTagHeaderValue exact = ValidateReadyForTest(
                id,
                implementationEtag,
                null,
                null);
            if (string.IsNullOrWhiteSpace(note) || note.Length > 16000)
                throw new ArgumentException(
                    "A QA note must contain 1 to 16000 characters.",
                    nameof(note));
            await GetReviewedAsync(id, workItemEtag, ct).ConfigureAwait(false);
            JObject before = await GetImplementationAsync(id, ct).ConfigureAwait(false);
            if (before.Value<string>("@odata.etag") != exact.ToString())
                throw new InvalidOperationException(
                    "Feedback implementation changed since the reviewed snapshot; no update sent.");
            // A null qaNotes field is treated as a bad response, unlike an empty string, which
            // means no notes yet.
            string previous = before.Value<string>("qaNotes") ??
                throw new InvalidDataException("BC did not return the existing QA notes.");
            // Notes are joined with one blank line. Example: existing "A" and new note "B" give
            // "A\n\nB", four characters, which must stay within 16000.
            string combined = previous.Length == 0 ? note : previous + "\n\n" + note;
            if (combined.Length > 16000)
                throw new InvalidOperationException(
                    "Appending would exceed BC's 16000-character QA-note limit; history was not changed.");
            await ExactPatchAsync(
                "feedbackImplementations",
                id,
                exact,
                new JObject { ["qaNotes"] = combined },
                ct).ConfigureAwait(false);
            // After the PATCH succeeds, the row is read again: the workflow status and both
            // versions must be unchanged and the notes must equal exactly what was sent.
            JObject after = await GetImplementationAsync(id, ct).ConfigureAwait(false);
            // A readback mismatch is surfaced as an error rather than retried
            // into an append loop.
            foreach (string field in new[] { "implementationStatus", "plannedVersion", "releasedVersion" })
                if (!JToken.DeepEquals(before[field], after[field]))
                    throw new InvalidDataException(
                        "QA-note write acknowledged but workflow/version readback changed; review before retrying.");
            if (after.Value<string>("qaNotes") != combined)
                throw new InvalidDataException(
                    "QA-note write acknowledged but notes readback differs; review before retrying.");
        }

        /// <summary>
        /// Shared argument check for every workflow write. It requires a non-empty id and a
        /// parseable ETag that is not "*", because a wildcard would match any row version. A null
        /// version means "not supplied" and is skipped; a supplied version must be 1 to 30
        /// characters and not whitespace only. Returns the parsed ETag for the If-Match header.
        /// </summary>
        private static EntityTagHeaderValue ValidateReadyForTest(
            Guid id,
            string etag,
            string plannedVersion,
            string releasedVersion)
        {
            if (id == Guid.Empty) throw new ArgumentException("Feedback id is required.", nameof(id));
            EntityTagHeaderValue parsed;
            if (!EntityTagHeaderValue.TryParse(etag, out parsed) || parsed.Tag == "*")
                throw new ArgumentException("An exact BC ETag is required; wildcard overwrites are forbidden.", nameof(etag));
            if (plannedVersion != null && (string.IsNullOrWhiteSpace(plannedVersion) || plannedVersion.Length > 30))
                throw new ArgumentException("Planned version must contain 1 to 30 characters.", nameof(plannedVersion));
            if (releasedVersion != null && (string.IsNullOrWhiteSpace(releasedVersion) || releasedVersion.Length > 30))
                throw new ArgumentException("Released version must contain 1 to 30 characters.", nameof(releasedVersion));
            return parsed;
        }

        /// <summary>
        /// The body always sets ReadyForTest; a null plannedVersion or releasedVersion is omitted
        /// from the body.
        /// </summary>
        public async Task MarkReadyForTestAsync(Guid id, string etag, string plannedVersion, string releasedVersion, CancellationToken ct)
        {
            EntityTagHeaderValue parsed = ValidateReadyForTest(id, etag, plannedVersion, releasedVersion);
            JObject body = new JObject { ["implementationStatus"] = "ReadyForTest" };
            if (plannedVersion != null) body["plannedVersion"] = plannedVersion;
            if (releasedVersion != null) body["releasedVersion"] = releasedVersion;
            await ExactPatchAsync("feedbackImplementations", id, parsed, body, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Performs the same id, exact-ETag and status checks as GetImplementationAsync, but on the
        /// feedbackVersions row. That row's ETag is the one UpdateVersionsAsync and SetTopicAsync
        /// expect.
        /// </summary>
        public async Task<JObject> GetVersionsAsync(Guid id, CancellationToken ct)
        {
            if (id == Guid.Empty) throw new ArgumentException("Feedback id is required.", nameof(id));
            using (HttpResponseMessage response = await http.SendAsync(
                HttpMethod.Get,
                http.WorldPath + "feedbackVersions(" + id.ToString("D") + ")",
                null,
                ct).ConfigureAwait(false))
            {
                JObject row = await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
                Guid returned;
                if (!Guid.TryParse(row.Value<string>("id"), out returned) || returned != id)
                    throw new InvalidDataException("BC returned a different feedback version row.");
                EntityTagHeaderValue tag;
                if (!EntityTagHeaderValue.TryParse(row.Value<string>("@odata.etag"), out tag) || tag.Tag == "*")
                    throw new InvalidDataException("BC did not return an exact version ETag.");
                string status = row.Value<string>("implementationStatus");
                if (status != "NotStarted" && status != "InDevelopment" && status != "ReadyForTest" &&
                    status != "Returned" && status != "Completed")
                    throw new InvalidDataException("BC returned an unknown implementation status.");
                return row;
            }
        }

        public async Task UpdateVersionsAsync(Guid id, string versionEtag, string plannedVersion, string releasedVersion, CancellationToken ct)
        {
            EntityTagHeaderValue parsed = ValidateReadyForTest(id, versionEtag, plannedVersion, releasedVersion);
            // Requiring at least one version keeps the PATCH body from being empty; unlike
            // MarkReadyForTestAsync, the status is not touched.
            if (plannedVersion == null && releasedVersion == null)
                throw new ArgumentException("At least one planned or released version is required.");
            JObject body = new JObject();
            if (plannedVersion != null) body["plannedVersion"] = plannedVersion;
            if (releasedVersion != null) body["releasedVersion"] = releasedVersion;
            await ExactPatchAsync("feedbackVersions", id, parsed, body, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Trims and upper-cases before checking, so " bug-12 " becomes "BUG-12". The 50-character
        /// limit applies after trimming. Letters outside A to Z, such as accented ones, are
        /// rejected even after upper-casing. A blank topic yields an empty code, which the loop
        /// accepts.
        /// </summary>
        public static string NormalizeTopicCode(string topic)
        {
            if (topic == null) throw new ArgumentNullException(nameof(topic));
            string code = topic.Trim().ToUpperInvariant();
            if (code.Length > 50) throw new ArgumentException("Topic code exceeds 50 characters.", nameof(topic));
            foreach (char c in code)
                if ((c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != '-' && c != '_')
                    throw new ArgumentException("Topic codes use English letters, digits, underscores or hyphens.", nameof(topic));
            return code;
        }

        /// <summary>
        /// Writes topicCode to the feedbackVersions row, so metadataEtag must be that row's ETag,
        /// as returned by GetVersionsAsync.
        /// </summary>
        public Task SetTopicAsync(Guid id, string metadataEtag, string topic, CancellationToken ct)
        {
            EntityTagHeaderValue parsed = ValidateReadyForTest(id, metadataEtag, null, null);
            string code = NormalizeTopicCode(topic);
            return ExactPatchAsync("feedbackVersions", id, parsed, new JObject { ["topicCode"] = code }, ct);
        }

        /// <summary>
        /// Sends one PATCH wrapped in a $batch request, so the If-Match header travels inside the
        /// operation. The operation URL is built from CompanySegment, while the batch itself is
        /// posted to WorldGroupPath.
        /// </summary>
        private async Task ExactPatchAsync(
            string entitySet,
            Guid id,
            EntityTagHeaderValue etag,
            JObject body,
            CancellationToken ct)
        {
            // The fixed id "ready" is what the result loop below uses to recognise this
            // operation's response.
            JObject operation = new JObject
            {
                ["id"] = "ready",
                ["method"] = "PATCH",
                ["url"] = http.CompanySegment + entitySet + "(" + id.ToString("D") + ")",
                ["headers"] = new JObject
                {
                    ["If-Match"] = etag.ToString(),
                    ["Content-Type"] = "application/json",
                },
                ["body"] = body,
            };
            using (HttpResponseMessage response = await http.SendAsync(
                HttpMethod.Post,
                http.WorldGroupPath + "$batch",
                new JObject { ["requests"] = new JArray(operation) },
                ct).ConfigureAwait(false))
            {
                JObject result = await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
                JToken responsesToken = result["responses"];
                JArray responses = responsesToken as JArray;
                JObject item = null;
                int status = 0;
                // The batch response must hold exactly one entry with id "ready" and a status from
                // 100 to 599; anything else means the outcome cannot be known.
                if (responses == null || responses.Count != 1 ||
                    (item = responses[0] as JObject) == null ||
                    item.Value<string>("id") != "ready" ||
                    !item.Value<int?>("status").HasValue || (status = item.Value<int?>("status").Value) < 100 ||
                    status > 599) throw new InvalidDataException("Expected one feedback workflow PATCH result.");
                // The outer batch can succeed while the inner PATCH fails, so the inner status
                // decides. Any status other than 200 or 204, such as 412 from a stale If-Match,
                // becomes a BusinessCentralApiException carrying the inner error code or
                // "feedback_workflow_patch_failed".
                if (status != 200 && status != 204)
                    throw new BusinessCentralApiException((HttpStatusCode)status,
                        item["body"]?["error"]?.Value<string>("code") ?? "feedback_workflow_patch_failed");
            }
        }

        public void Dispose() => http.Dispose();
    }
}
