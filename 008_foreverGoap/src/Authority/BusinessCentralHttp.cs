/*
 * Wraps HTTP access to a Business Central OData API: it builds request paths for one company,
 * sends requests with Basic authentication, and retries responses with status 429, 503 or 504.
 * SendAsync is the core: GetAllAsync pages through collections with it, and BatchAsync packs
 * operations into $batch posts sent through it. The semaphores are static, so they limit
 * concurrent requests across every instance, not per client. Each instance counts its own $batch
 * calls, bytes and elapsed time with Interlocked, so these totals can be read while requests run.
 * ReadResponseAsync turns a reply into a JObject, or throws on a non-success status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority
{
    internal sealed class BusinessCentralHttp : IDisposable
    {
        /// <summary>
        /// Gives three concurrent non-interactive sends, shared through the AppDomain slot set up
        /// by SharedGate.
        /// </summary>
        private static readonly SemaphoreSlim ConcurrencyGate = SharedGate();
        private readonly HttpClient client;
        private readonly string authentication;
        private readonly bool interactiveRequests;
        /// <summary>
        /// Interactive sends use this separate two-slot gate, so they never wait behind slots held
        /// by the shared gate.
        /// </summary>
        private static readonly SemaphoreSlim InteractiveGate = new SemaphoreSlim(2, 2);
        private long batchRequestCount;
        private long batchRequestBytes;
        private long batchRequestTicks;
        /// <summary>
        /// MaxAttempts counts the first try as well; RetryBaseDelay is the starting delay that
        /// RetryDelay doubles.
        /// </summary>
        internal static int MaxAttempts = 6;
        internal static TimeSpan RetryBaseDelay = TimeSpan.FromSeconds(1);
        public const int MaxBatchOperations = 50;
        internal const string SharedGateKey = "forever.BusinessCentral.ConcurrencyGate";

        public BusinessCentralHttp(BusinessCentralOptions options,
                                   HttpMessageHandler handler,
                                   bool interactiveRequests = false)
        {
            this.interactiveRequests = interactiveRequests;
            // With no handler given, redirects are not followed, so a 3xx reply is returned to the
            // caller as it is.
            if (handler == null) handler = new HttpClientHandler { AllowAutoRedirect = false };
            client = new HttpClient(handler);
            client.BaseAddress = options.ApiBase;
            // The 30-second timeout applies to each attempt separately, not to the whole retry
            // loop in SendAsync.
            client.Timeout = TimeSpan.FromSeconds(30);
            // This is the Base64 of "username:password" in UTF-8, as Basic authentication expects,
            // encoded once here and reused on every request.
            authentication = Convert.ToBase64String(Encoding.UTF8.GetBytes(options.Username + ":" + options.Password));
            WorldGroupPath = "forever/world/v2.0/";
            // The "D" format gives the hyphenated form with no braces inside companies(...).
            CompanySegment = "companies(" + options.CompanyId.ToString("D") + ")/";
            WorldPath = WorldGroupPath + CompanySegment;
        }

        public string WorldPath { get; }
        public string WorldGroupPath { get; }
        public string CompanySegment { get; }
        public long BatchRequestCount => Interlocked.Read(ref batchRequestCount);
        public long BatchRequestBytes => Interlocked.Read(ref batchRequestBytes);
        /// <summary>
        /// Stopwatch ticks are converted to milliseconds; for example, 5,000,000 ticks at a
        /// frequency of 10,000,000 is 500 ms.
        /// </summary>
        public double BatchRequestMs =>
            Interlocked.Read(ref batchRequestTicks) * 1000.0 / Stopwatch.Frequency;

        public async Task<List<JObject>> GetAllAsync(string path, int pageSize, CancellationToken ct)
        {
            var result = new List<JObject>();
            string next = path;
            while (next != null)
            {
                using (HttpResponseMessage response = await SendAsync(HttpMethod.Get, next, null, ct, pageSize).ConfigureAwait(false))
                {
                    JObject page = await ReadResponseAsync(response).ConfigureAwait(false);
                    var rows = page["value"] as JArray;
                    // A reply without a "value" array, or any row that is not an object, stops the
                    // whole read with InvalidDataException.
                    if (rows == null) throw new InvalidDataException("Expected an OData collection.");
                    foreach (JToken row in rows) result.Add(row as JObject ?? throw new InvalidDataException("Invalid OData row."));
                    next = NextLink(page);
                }
            }
            return result;
        }

        /// <summary>
        /// Turns a next link into a path that client.BaseAddress can resolve, or returns null when
        /// the link is missing or empty.
        /// </summary>
        public string NextLink(JObject page)
        {
            string link = page.Value<string>("@odata.nextLink");
            if (string.IsNullOrEmpty(link)) return null;
            Uri uri;
            // A link that is not an absolute URI is returned unchanged and is then treated as
            // relative to the base address.
            if (!Uri.TryCreate(link, UriKind.Absolute, out uri)) return link;
            Uri service = client.BaseAddress;
            if (uri.Scheme != service.Scheme || uri.Host != service.Host || uri.Port != service.Port)
                throw new InvalidDataException("OData next link leaves the configured service.");
            if (!uri.PathAndQuery.StartsWith(service.AbsolutePath, StringComparison.Ordinal))
                throw new InvalidDataException("Unexpected OData next link.");
            // Removes the base path prefix; for example, base path "/api/" with path and query
            // "/api/items?$skiptoken=5" gives "items?$skiptoken=5".
            return uri.PathAndQuery.Substring(service.AbsolutePath.Length);
        }

        /// <summary>
        /// Reuses any SemaphoreSlim already stored under SharedGateKey in this AppDomain, or else
        /// creates one with three slots and stores it. Locking on the domain makes the check and
        /// the store one step, so two initialisers cannot each store their own gate.
        /// </summary>
        private static SemaphoreSlim SharedGate()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            lock (domain)
            {
                if (domain.GetData(SharedGateKey) is SemaphoreSlim existing) return existing;
                var shared = new SemaphoreSlim(3, 3);
                domain.SetData(SharedGateKey, shared);
                return shared;
            }
        }

        public async Task<HttpResponseMessage> SendAsync(HttpMethod method,
                                                         string path,
                                                         JObject body,
                                                         CancellationToken ct,
                                                         int maxPageSize = 0,
                                                         bool ifMatchAny = false,
                                                         bool continueOnError = false,
                                                         bool interactive = false,
                                                         string ifMatch = null)
        {
            // A per-call interactive flag or an interactive instance picks the two-slot gate.
            SemaphoreSlim gate = interactive || interactiveRequests ? InteractiveGate : ConcurrencyGate;
            // The body is serialised once; each attempt wraps that string in fresh content.
            string content = body?.ToString(Formatting.None);
            for (int attempt = 1; ; attempt++)
            {
                // A new HttpRequestMessage is built on every attempt, because HttpClient refuses
                // to send the same message twice.
                using (var message = new HttpRequestMessage(method, path))
                {
                    message.Headers.Authorization =
                        new AuthenticationHeaderValue("Basic", authentication);
                    message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // An explicit ifMatch value takes precedence over ifMatchAny's "*".
                    if (ifMatch != null) message.Headers.TryAddWithoutValidation("If-Match", ifMatch);
                    else if (ifMatchAny) message.Headers.TryAddWithoutValidation("If-Match", "*");
                    if (maxPageSize > 0)
                        message.Headers.TryAddWithoutValidation("Prefer", "odata.maxpagesize=" + maxPageSize.ToString(CultureInfo.InvariantCulture));
                    if (continueOnError) message.Headers.TryAddWithoutValidation("Prefer", "odata.continue-on-error");
                    if (content != null) message.Content = new StringContent(content, Encoding.UTF8, "application/json");

                    // The gate is held only during client.SendAsync and is released in finally, so
                    // a send that fails or is cancelled still frees its slot, and the retry delay
                    // holds no slot.
                    await gate.WaitAsync(ct).ConfigureAwait(false);
                    bool isBatch = method == HttpMethod.Post && path.EndsWith("$batch", StringComparison.Ordinal);
                    Stopwatch batchWatch = isBatch ? Stopwatch.StartNew() : null;
                    HttpResponseMessage response;
                    try { response = await client.SendAsync(message, ct).ConfigureAwait(false); }
                    finally
                    {
                        // $batch statistics are recorded in finally, so failed and cancelled batch
                        // posts are counted too. The byte count is the UTF-8 size of the request
                        // body.
                        if (batchWatch != null)
                        {
                            batchWatch.Stop();
                            Interlocked.Increment(ref batchRequestCount);
                            Interlocked.Add(ref batchRequestTicks, batchWatch.ElapsedTicks);
                            Interlocked.Add(ref batchRequestBytes, Encoding.UTF8.GetByteCount(content ?? ""));
                        }
                        gate.Release();
                    }
                    // Non-transient replies, and the reply to the last attempt even if transient,
                    // go back undisposed, and the caller must dispose them.
                    if (!IsTransient(response.StatusCode) || attempt >= MaxAttempts) return response;
                    TimeSpan delay = RetryDelay(response.Headers.RetryAfter, attempt, DateTimeOffset.UtcNow);
                    response.Dispose();
                    await Task.Delay(delay, ct).ConfigureAwait(false);
                }
            }
        }

        internal static bool IsTransient(HttpStatusCode status) =>
            (int)status == 429 || status == HttpStatusCode.ServiceUnavailable || status == HttpStatusCode.GatewayTimeout;

        internal static TimeSpan RetryDelay(RetryConditionHeaderValue retryAfter, int attempt, DateTimeOffset now)
        {
            // The delay doubles per attempt, with the shift capped at 5: with a 1 s base, attempt
            // 1 waits 1 s, attempt 3 waits 4 s, and attempt 6 or later waits 32 s.
            TimeSpan delay = TimeSpan.FromTicks(RetryBaseDelay.Ticks << Math.Min(attempt - 1, 5));
            // A Retry-After delta replaces the computed backoff; otherwise a Retry-After date is
            // turned into the time left from now.
            if (retryAfter?.Delta is TimeSpan seconds) delay = seconds;
            else if (retryAfter?.Date is DateTimeOffset instant) delay = instant - now;
            // A date already in the past gives zero, and every delay is capped at two minutes.
            if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
            return delay > TimeSpan.FromMinutes(2) ? TimeSpan.FromMinutes(2) : delay;
        }


        /// <summary>
        /// Sends operations as $batch posts of up to 50 requests, all chunks at once, and retries
        /// only items whose own status is transient. Results keep the order of the operations
        /// passed in.
        /// </summary>
        public async Task<IReadOnlyList<BatchResult>> BatchAsync(
            string groupPath, IReadOnlyList<BatchOperation> operations, CancellationToken ct)
        {
            var results = new BatchResult[operations.Count];
            var pending = new List<int>(operations.Count);
            for (int i = 0; i < operations.Count; i++) pending.Add(i);
            // Each round handles only the operation indexes still pending; retryAfter is reset
            // every round.
            for (int attempt = 1; pending.Count > 0; attempt++)
            {
                var nextPending = new List<int>();
                RetryConditionHeaderValue retryAfter = null;
                var chunks = new List<(int Start, int Count, JObject Body)>();
                for (int offset = 0; offset < pending.Count; offset += MaxBatchOperations)
                {
                    // For example, 120 pending operations make chunks (0,50), (50,50) and
                    // (100,20).
                    int count = Math.Min(MaxBatchOperations, pending.Count - offset);
                    var requests = new JArray();
                    for (int requestIndex = 0; requestIndex < count; requestIndex++)
                    {
                        BatchOperation operation = operations[pending[offset + requestIndex]];
                        var request = new JObject
                        {
                            ["method"] = operation.Method,
                            ["id"] = (offset + requestIndex).ToString(CultureInfo.InvariantCulture),
                            ["url"] = operation.Url,
                        };
                        var requestHeaders = new JObject();
                        if (operation.IfMatchAny) requestHeaders["If-Match"] = "*";
                        if (operation.Body != null)
                        {
                            requestHeaders["Content-Type"] = "application/json";
                            request["body"] = operation.Body;
                        }
                        if (requestHeaders.Count > 0) request["headers"] = requestHeaders;
                        requests.Add(request);
                    }
                    chunks.Add((offset, count,
                        new JObject { ["requests"] = requests }));
                }

                IEnumerable<Task<(int Start, int Count, JObject Response)>> sends =
                    chunks.Select(async chunk =>
                    {
                        using HttpResponseMessage httpResponse = await SendAsync(
                            HttpMethod.Post, groupPath + "$batch", chunk.Body, ct,
                            continueOnError: true).ConfigureAwait(false);
                        JObject responseBody = await ReadResponseAsync(httpResponse)
                            .ConfigureAwait(false);
                        return (chunk.Start, chunk.Count, Response: responseBody);
                    });
                (int Start, int Count, JObject Response)[] completed = await Task.WhenAll(sends)
                    .ConfigureAwait(false);
                foreach ((int start, int count, JObject response) in completed)
                {
                    if (!(response["responses"] is JArray responses))
                        throw new InvalidDataException("Expected a $batch response.");
                    foreach (JToken rawResponse in responses)
                    {
                        if (!(rawResponse is JObject item) ||
                            !int.TryParse(item.Value<string>("id"), NumberStyles.Integer,
                                          CultureInfo.InvariantCulture, out int position) ||
                            position < start || position >= start + count)
                            throw new InvalidDataException("Unexpected $batch response id.");
                        int original = pending[position];
                        var status = (HttpStatusCode)(item.Value<int?>("status") ?? 0);
                        var body = item["body"] as JObject;
                        // Once attempts run out, a transient status is stored as the final result.
                        if (IsTransient(status) && attempt < MaxAttempts)
                        {
                            nextPending.Add(original);
                            string retryHeader = (item["headers"] as JObject)?.Properties()
                                .FirstOrDefault(p => string.Equals(p.Name, "retry-after", StringComparison.OrdinalIgnoreCase))
                                ?.Value.ToString();
                            if (retryHeader != null &&
                                RetryConditionHeaderValue.TryParse(retryHeader, out RetryConditionHeaderValue parsed))
                                retryAfter = parsed;
                            continue;
                        }
                        results[original] = new BatchResult(status, body);
                    }
                    // Operations in the chunk that got no reply and are not being retried get
                    // status 0 and a null body, so no slot is left null.
                    for (int offset = 0; offset < count; offset++)
                    {
                        int original = pending[start + offset];
                        if (results[original] == null && !nextPending.Contains(original))
                            results[original] = new BatchResult(0, null);
                    }
                }
                pending = nextPending;
                if (pending.Count > 0)
                    await Task.Delay(RetryDelay(retryAfter, attempt, DateTimeOffset.UtcNow), ct).ConfigureAwait(false);
            }
            return results;
        }
        /// <summary>
        /// On failure, takes the error code from a JSON body's error.code when it has one, and
        /// otherwise uses "http_failure". A success reply with an empty body gives an empty
        /// JObject.
        /// </summary>
        public static async Task<JObject> ReadResponseAsync(HttpResponseMessage response)
        {
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                string code = "http_failure";
                if (response.Content.Headers.ContentType?.MediaType == "application/json")
                {
                    // A JSON body that does not parse keeps the default code instead of hiding the
                    // HTTP error.
                    try { code = JObject.Parse(text)["error"]?.Value<string>("code") ?? code; }
                    catch (JsonException) { }
                }
                throw new BusinessCentralApiException(response.StatusCode, code);
            }
            return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
        }

        public void Dispose() => client.Dispose();
    }

    internal sealed class BatchOperation
    {
        /// <summary>
        /// IfMatchAny adds If-Match "*" to this item's headers in the batch. A body also adds a
        /// JSON Content-Type.
        /// </summary>
        public BatchOperation(string method, string url, JObject body = null, bool ifMatchAny = false)
        {
            Method = method;
            Url = url;
            Body = body;
            IfMatchAny = ifMatchAny;
        }

        public string Method { get; }
        public string Url { get; }
        public JObject Body { get; }
        public bool IfMatchAny { get; }
    }

    internal sealed class BatchResult
    {
        public BatchResult(HttpStatusCode status, JObject body)
        {
            Status = status;
            Body = body;
        }

        public HttpStatusCode Status { get; }
        public JObject Body { get; }
        /// <summary>
        /// Status 0, used for a missing batch reply, counts as not succeeded.
        /// </summary>
        public bool Succeeded => (int)Status >= 200 && (int)Status < 300;

        public string ErrorCode
        {
            get
            {
                string code = Body?["error"]?.Value<string>("code");
                // Without a body error code, the status number is used, for example "http_404", or
                // "http_0" for an item that got no reply.
                return code ?? "http_" + ((int)Status).ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
