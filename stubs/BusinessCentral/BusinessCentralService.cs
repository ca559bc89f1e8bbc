// Stand-in for the Business Central OData service (API groups forever/world/v2.0, forever/inventory/v2.0 and
// forever/simulation/v1.0) that the authority and settlement stores call. Handed to a store as its
// HttpMessageHandler; keeps each entity set as in-memory JSON rows and does the service's work on them: keys
// and duplicates, If-Match/ETags, $filter/$orderby/$top/$skip/$select, paging with nextLink, $batch, the bound
// actions and the command tables (BusinessCentralCommands.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BusinessCentral
{
    public sealed partial class BusinessCentralService : HttpMessageHandler
    {
        static readonly Dictionary<string, string[]> Keys = new()
        {
            ["playerAccounts"] = new[] { "playerName" }, ["playerDevices"] = new[] { "playerName", "keyId" },
            ["worldSettings"] = new[] { "code" }, ["botIdentities"] = new[] { "botName" },
            ["permissionGroups"] = new[] { "code" }, ["groupPermissions"] = new[] { "groupCode", "permissionCode" },
            ["playerPermissionGroups"] = new[] { "playerName" }, ["authorityRunLogs"] = new[] { "runId" },
            ["feedbackRelations"] = new[] { "sourceId", "targetId" }, ["agentWorldStates"] = new[] { "worldSeed" },
            ["inventory"] = new[] { "containerId", "entryNo" }, ["itemContainers"] = new[] { "containerId" },
            ["actors"] = new[] { "actorId" }, ["sites"] = new[] { "siteId" }, ["testScenarios"] = new[] { "scenarioId" },
        };
        static readonly string[] CommandTables = { "itemConsumes", "itemExchanges", "inventoryMoves", "itemGrants", "itemTransfers", "resourceHarvests", "commands", "testScenarios" };
        /// <summary>API pages that show one table.</summary>
        static readonly Dictionary<string, string> Views = new()
        {
            ["feedbackWorkItems"] = "feedbackSubmissions", ["feedbackHistoryItems"] = "feedbackSubmissions",
            ["feedbackImplementations"] = "feedbackSubmissions", ["feedbackVersions"] = "feedbackSubmissions",
        };
        /// <summary>Field values a new row of the table starts with.</summary>
        static readonly Dictionary<string, string> Defaults = new()
        {
            ["playerAccounts"] = "{blocked:false,isBot:false,failedLogins:0,effectiveCharacterLimit:5}",
            ["feedbackSubmissions"] = "{status:'New',priority:0,implementationStatus:'NotStarted',qaNotes:'',plannedVersion:'',releasedVersion:'',topicCode:''}",
        };
        readonly Dictionary<string, List<JObject>> tables = new();
        long version;

        sealed class ODataException : Exception
        {
            public ODataException(int status, string code) : base(code) => Status = status;
            public int Status { get; }
        }

        /// <summary>Puts rows (objects serialised as JSON) into a set, as an operator would.</summary>
        public void Seed(string set, params object[] rows)
        {
            lock (tables) foreach (object row in rows) Insert(set, (JObject)Json(JsonConvert.SerializeObject(row)));
        }

        /// <summary>Puts the rows of each &lt;set&gt;.json in a folder (a JSON array) into that set, as an operator would.</summary>
        public BusinessCentralService SeedFolder(string folder)
        {
            lock (tables)
                foreach (string file in Directory.GetFiles(folder, "*.json"))
                    foreach (JObject row in (JArray)Json(File.ReadAllText(file))) Insert(Path.GetFileNameWithoutExtension(file), row);
            return this;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            string text = request.Content == null ? "" : await request.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (request.Headers.Authorization?.Scheme != "Basic") return Respond(401, Error("Unauthorized"));
            string path = request.RequestUri.AbsolutePath;
            string[] parts = path.Substring(path.IndexOf("/api/", StringComparison.Ordinal) + 5).Split('/', 4);
            int page = request.Headers.TryGetValues("Prefer", out var prefer)
                ? prefer.Where(p => p.StartsWith("odata.maxpagesize=")).Select(p => int.Parse(p.Substring(18))).FirstOrDefault() : 0;
            string ifMatch = request.Headers.TryGetValues("If-Match", out var tags) ? tags.First() : null;
            JObject body = text.Length == 0 ? null : (JObject)Json(text);
            lock (tables)
            {
                if (parts.Length == 4 && parts[3] == "$batch" && request.Method == HttpMethod.Post)
                {
                    var responses = new JArray();
                    foreach (JObject item in (JArray)body["requests"])
                    {
                        var (status, result) = Handle(item.Value<string>("method"), item.Value<string>("url"), item["headers"]?.Value<string>("If-Match"), item["body"] as JObject, 0, null);
                        var reply = new JObject { ["id"] = item["id"], ["status"] = status };
                        if (result != null) reply["body"] = result;
                        responses.Add(reply);
                    }
                    return Respond(200, new JObject { ["responses"] = responses });
                }
                // Only the text after the fourth slash past /api/ is handled, so the publisher,
                // group and version in the path are never checked and any of them reaches the same
                // tables; the real service answers 404 for an API route it does not expose.
                var (code, answer) = parts.Length == 4 ? Handle(request.Method.Method, parts[3] + request.RequestUri.Query, ifMatch, body, page, request.RequestUri) : (404, Error("BadRequest_NotFound"));
                return Respond(code, answer);
            }
        }

        static HttpResponseMessage Respond(int status, JObject body)
        {
            var response = new HttpResponseMessage((HttpStatusCode)status);
            if (body != null) response.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            return response;
        }

        /// <summary>
        /// The message only repeats the code, while Business Central sends descriptive text as the
        /// message.
        /// </summary>
        static JObject Error(string code) => new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = code } };

        /// <summary>JSON as the service keeps it: dates stay text, numbers stay decimal.</summary>
        internal static JToken Json(string text)
        {
            using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal };
            return JToken.ReadFrom(reader);
        }

        /// <summary>One request below the API group: companies({id})/set[(key)][/Microsoft.NAV.action][?query].</summary>
        (int, JObject) Handle(string method, string url, string ifMatch, JObject body, int page, Uri self)
        {
            try
            {
                int q = url.IndexOf('?');
                string[] query = q < 0 ? Array.Empty<string>() : url.Substring(q + 1).Split('&', StringSplitOptions.RemoveEmptyEntries);
                var options = query.Select(p => p.Split('=', 2)).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");
                string path = Uri.UnescapeDataString(q < 0 ? url : url.Substring(0, q));
                int company = path.IndexOf(")/", StringComparison.Ordinal);
                // Any company id is accepted and every company shares one set of tables, whereas
                // in Business Central each company holds its own data and an unknown company id
                // gives 404.
                if (!path.StartsWith("companies(", StringComparison.Ordinal) || company < 0) throw new ODataException(404, "BadRequest_NotFound");
                path = path.Substring(company + 2);
                int bound = path.IndexOf("/Microsoft.NAV.", StringComparison.Ordinal);
                string action = bound < 0 ? null : path.Substring(bound + 15);
                if (bound >= 0) path = path.Substring(0, bound);
                int paren = path.IndexOf('(');
                string set = paren < 0 ? path : path.Substring(0, paren);
                string table = Views.GetValueOrDefault(set, set);
                // A set name that no table holds yields an empty collection with 200 here, since T
                // creates the list on first use, whereas Business Central answers 404 for an
                // entity set the API does not define.
                if (paren < 0 && method == "GET") return (200, Collection(table, options, page, self, query));
                if (paren < 0 && method == "POST") return (201, Create(table, body));
                JObject row = paren < 0 ? null : Find(table, ParseKey(path.Substring(paren + 1, path.Length - paren - 2)));
                if (row == null) throw new ODataException(404, "BadRequest_NotFound");
                if (method == "GET") return (200, row);
                // A request with no If-Match header passes this check, while Business Central
                // refuses a PATCH or DELETE through an API page that carries no concurrency token.
                if (ifMatch != null && ifMatch != "*" && ifMatch != (string)row["@odata.etag"]) throw new ODataException(412, "Request_EntityChanged");
                if (action != null) return (200, Act(table, action, row, body));
                if (method == "DELETE") { T(table).Remove(row); return (204, null); }
                foreach (var property in body.Properties().Where(p => !p.Name.StartsWith("@odata") && !KeyOf(table).Contains(p.Name)))
                    row[property.Name] = property.Value;
                if (table == "settingDocuments") row["revision"] = (int)row["revision"] + 1;
                Touch(row);
                return (200, row);
            }
            catch (ODataException e) { return (e.Status, Error(e.Message)); }
            catch (Exception e) when (e is FormatException or InvalidCastException or ArgumentException or NullReferenceException or JsonException) { return (400, Error("BadRequest")); }
        }

        JObject Collection(string table, Dictionary<string, string> options, int page, Uri self, string[] query)
        {
            IEnumerable<JObject> rows = T(table);
            if (options.TryGetValue("$filter", out string filter))
            {
                var test = Or(new Queue<string>(Tokens(filter)));
                rows = rows.Where(test);
            }
            if (options.TryGetValue("$orderby", out string order))
            {
                var sorted = rows.OrderBy(r => 0);
                foreach (string[] clause in order.Split(',').Select(c => c.Trim().Split(' ')))
                    sorted = clause.Length > 1 && clause[1] == "desc" ? sorted.ThenByDescending(r => r[clause[0]], Order) : sorted.ThenBy(r => r[clause[0]], Order);
                rows = sorted;
            }
            rows = rows.Skip(Number(options, "$skip"));
            if (options.ContainsKey("$top")) rows = rows.Take(Number(options, "$top"));
            var list = rows.Skip(Number(options, "$skiptoken")).ToList();
            var result = new JObject();
            if (page > 0 && list.Count > page)
            {
                int next = Number(options, "$skiptoken") + page;
                list = list.Take(page).ToList();
                result["@odata.nextLink"] = self.GetLeftPart(UriPartial.Path) + "?" + string.Join("&", query.Where(p => !p.StartsWith("$skiptoken=")).Append("$skiptoken=" + next));
            }
            if (options.TryGetValue("$select", out string select))
                list = list.Select(r => new JObject(select.Split(',').Append("@odata.etag").Select(f => new JProperty(f, r[f])))).ToList();
            result["value"] = new JArray(list);
            return result;
        }

        static int Number(Dictionary<string, string> options, string name) => options.TryGetValue(name, out string n) ? int.Parse(n, CultureInfo.InvariantCulture) : 0;

        JObject Create(string table, JObject body)
        {
            var row = new JObject(body.Properties().Where(p => !p.Name.StartsWith("@odata")));
            if (Defaults.TryGetValue(table, out string start))
                foreach (var property in JObject.Parse(start).Properties()) if (row[property.Name] == null) row[property.Name] = property.Value;
            if (table == "settingDocuments") { row["id"] ??= Guid.NewGuid().ToString("D"); row["revision"] = 1; }
            if (table == "playerCharacters") row["createdAt"] = Now();
            var key = KeyOf(table);
            if (T(table).Any(r => key.All(k => Eq(r[k], Str(row[k]))))) throw new ODataException(409, "Internal_EntityWithSameKeyExists");
            if (CommandTables.Contains(table)) Execute(table, row);
            Insert(table, row);
            return row;
        }

        static string[] KeyOf(string table) => Keys.TryGetValue(table, out var key) ? key : CommandTables.Contains(table) ? new[] { table == "testScenarios" ? "scenarioId" : "commandId" } : new[] { "id" };

        List<JObject> T(string table) => tables.TryGetValue(table, out var rows) ? rows : tables[table] = new List<JObject>();

        void Insert(string table, JObject row) { Touch(row); T(table).Add(row); }

        void Touch(JObject row) => row["@odata.etag"] = "W/\"JzE" + (++version).ToString(CultureInfo.InvariantCulture) + "Oyc=\"";

        JObject Find(string table, List<(string Name, string Value)> key)
        {
            var names = KeyOf(table);
            return T(table).FirstOrDefault(r => key.Select((k, i) => Eq(r[k.Name ?? names[i]], k.Value)).All(x => x));
        }

        JObject Find(string table, string key) => Find(table, new List<(string, string)> { (null, key) });

        /// <summary>'text' (with '' for a quote), bare GUIDs and numbers, or name=value pairs.</summary>
        static List<(string Name, string Value)> ParseKey(string key)
        {
            var parts = new List<(string, string)>();
            var text = new StringBuilder();
            string name = null;
            bool quoted = false;
            for (int i = 0; i <= key.Length; i++)
            {
                char c = i < key.Length ? key[i] : ',';
                if (c == '\'' && quoted && i + 1 < key.Length && key[i + 1] == '\'') { text.Append(c); i++; }
                else if (c == '\'') quoted = !quoted;
                else if (!quoted && c == '=') { name = text.ToString(); text.Clear(); }
                else if (!quoted && c == ',') { parts.Add((name, text.ToString())); text.Clear(); name = null; }
                else text.Append(c);
            }
            return parts;
        }

        static string Str(JToken token) => token is JValue { Value: not null } value ? Convert.ToString(value.Value, CultureInfo.InvariantCulture) : null;

        /// <summary>Text compares as the database collation does, without case.</summary>
        static bool Eq(JToken token, string value) => string.Equals(Str(token), value, StringComparison.OrdinalIgnoreCase);

        static readonly Comparer<JToken> Order = Comparer<JToken>.Create((a, b) =>
            a is JValue { Type: JTokenType.Integer or JTokenType.Float } x && b is JValue { Type: JTokenType.Integer or JTokenType.Float } y
                ? ((decimal)x).CompareTo((decimal)y) : string.CompareOrdinal(Str(a), Str(b)));

        /// <summary>Filter tokens; a quoted literal keeps its opening quote as a mark.</summary>
        static IEnumerable<string> Tokens(string text)
        {
            for (int i = 0; i < text.Length;)
            {
                char c = text[i];
                if (c == ' ') i++;
                else if (c == '(' || c == ')') { i++; yield return c.ToString(); }
                else if (c == '\'')
                {
                    var literal = new StringBuilder("'");
                    for (i++; i < text.Length; i++)
                    {
                        if (text[i] != '\'') literal.Append(text[i]);
                        else if (i + 1 < text.Length && text[i + 1] == '\'') literal.Append(text[++i]);
                        else { i++; break; }
                    }
                    yield return literal.ToString();
                }
                else
                {
                    int start = i;
                    while (i < text.Length && " ()".IndexOf(text[i]) < 0) i++;
                    yield return text.Substring(start, i - start);
                }
            }
        }

        static Func<JObject, bool> Or(Queue<string> tokens)
        {
            var left = And(tokens);
            while (tokens.Count > 0 && tokens.Peek() == "or") { tokens.Dequeue(); var a = left; var b = And(tokens); left = r => a(r) || b(r); }
            return left;
        }

        static Func<JObject, bool> And(Queue<string> tokens)
        {
            var left = Term(tokens);
            while (tokens.Count > 0 && tokens.Peek() == "and") { tokens.Dequeue(); var a = left; var b = Term(tokens); left = r => a(r) && b(r); }
            return left;
        }

        static Func<JObject, bool> Term(Queue<string> tokens)
        {
            if (tokens.Peek() == "(") { tokens.Dequeue(); var inner = Or(tokens); tokens.Dequeue(); return inner; }
            string field = tokens.Dequeue(), op = tokens.Dequeue(), literal = tokens.Dequeue();
            bool text = literal.StartsWith("'");
            if (text) literal = literal.Substring(1);
            bool number = !text && decimal.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
            Func<JToken, int> compare = v => number && v is JValue { Type: JTokenType.Integer or JTokenType.Float } n
                ? ((decimal)n).CompareTo(decimal.Parse(literal, NumberStyles.Float, CultureInfo.InvariantCulture))
                : string.Compare(Str(v), literal, StringComparison.OrdinalIgnoreCase);
            // Only eq and gt are understood; ne, lt, le and ge, which Business Central supports in
            // $filter, end in a 400 BadRequest_InvalidFilter here.
            return op switch
            {
                "eq" => r => compare(r[field]) == 0,
                "gt" => r => compare(r[field]) > 0,
                _ => throw new ODataException(400, "BadRequest_InvalidFilter")
            };
        }

        static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }
}
