// Stand-in for the supply server that HttpSupplyPort calls (GET definition, GET actors/{id},
// GET actors/{id}/commands/{command}, POST actors/{id}/commands, bearer token): a loopback HTTP listener that
// hands each call to the project's SupplyAuthority over an inventory authority store.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Authority;
using forever.Goap.Execution;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BusinessCentral
{
    public sealed class SupplyServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string definitionJson, token;
        readonly SupplyDefinition definition;
        readonly SupplyAuthority authority;

        public SupplyServer(string definitionJson, IInventoryAuthorityStore store, IMovementDelay delay, string token)
        {
            this.definitionJson = definitionJson;
            this.token = token;
            definition = SupplyJson.Parse(definitionJson);
            authority = new SupplyAuthority(definition, store, delay);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseAddress = new Uri("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add(BaseAddress.ToString());
            listener.Start();
            _ = Task.Run(Accept);
        }

        public Uri BaseAddress { get; }

        async Task Accept()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(context));
            }
        }

        async Task Serve(HttpListenerContext context)
        {
            int status = 200;
            string text = null;
            try
            {
                text = await Answer(context.Request).ConfigureAwait(false);
                if (text == null) status = 404;
            }
            catch (UnauthorizedAccessException) { status = 401; }
            catch (BusinessCentralApiException e) { status = (int)e.Status; }
            catch (InvalidOperationException) { status = 409; }
            catch (Exception e) when (e is ArgumentException or FormatException or JsonException) { status = 400; }
            catch (Exception) { status = 500; }
            byte[] bytes = Encoding.UTF8.GetBytes(status == 200 ? text : "");
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
            context.Response.Close();
        }

        async Task<string> Answer(HttpListenerRequest request)
        {
            if (request.Headers["Authorization"] != "Bearer " + token) throw new UnauthorizedAccessException();
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            bool get = request.HttpMethod == "GET";
            if (get && path is ["definition"]) return definitionJson;
            if (path.Length < 2 || path[0] != "actors" || !Guid.TryParse(path[1], out Guid actor)) return null;
            var ct = CancellationToken.None;
            if (get && path.Length == 2) return Snapshot(await authority.CaptureAsync(actor, ct).ConfigureAwait(false)).ToString(Formatting.None);
            if (get && path.Length == 4 && path[2] == "commands")
                return await authority.FindReceiptAsync(actor, Guid.Parse(path[3]), ct).ConfigureAwait(false) is { } found ? Receipt(found) : null;
            if (request.HttpMethod != "POST" || path.Length != 3 || path[2] != "commands") return null;
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var body = JObject.Parse(await reader.ReadToEndAsync().ConfigureAwait(false));
            var command = new ActionRequest(Guid.Parse((string)body["commandId"]), actor, (string)body["definitionVersion"], (string)body["actionId"], (long)body["expectedActorVersion"]);
            return Receipt(await authority.ExecuteAsync(command, ct).ConfigureAwait(false));
        }

        JObject Snapshot(SupplySnapshot snapshot)
        {
            var a = snapshot.Actor;
            var actor = new JObject
            {
                ["actorId"] = a.ActorId.ToString("D"), ["scenarioId"] = a.ScenarioId.ToString("D"), ["location"] = a.Location,
                ["positionX"] = a.PositionX, ["positionZ"] = a.PositionZ, ["fed"] = a.Fed, ["version"] = a.Version,
                ["inventoryCapacity"] = a.InventoryCapacity, ["requiresPhysicalArrival"] = a.RequiresPhysicalArrival, ["mealsCompleted"] = a.MealsCompleted
            };
            if (a.WorldPosition != null) actor["worldPosition"] = Position(a.WorldPosition);
            var facts = new JObject();
            foreach (string fact in new[] { "location", "food", "fed" }.Concat(definition.Sites.Select(s => s.QuantityFactId))) facts[fact] = snapshot.Facts.Get(fact);
            return new JObject { ["actor"] = actor, ["facts"] = facts };
        }

        static JObject Position(SupplyPosition p) => new JObject { ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z };

        static string Receipt(ActionReceipt receipt)
        {
            var r = receipt.Request;
            var json = new JObject
            {
                ["commandId"] = r.CommandId.ToString("D"), ["actorId"] = r.ActorId.ToString("D"), ["definitionVersion"] = r.DefinitionVersion,
                ["actionId"] = r.ActionId, ["expectedActorVersion"] = r.ExpectedActorVersion, ["succeeded"] = receipt.Succeeded,
                ["reasonCode"] = receipt.ReasonCode, ["actorVersion"] = receipt.ActorVersion
            };
            if (receipt.MovementProof is { } proof)
                json["movementProof"] = new JObject
                {
                    ["requestedTarget"] = Position(proof.RequestedTarget), ["acceptedTarget"] = Position(proof.AcceptedTarget),
                    ["actualPosition"] = Position(proof.ActualPosition), ["stoppingDistance"] = proof.StoppingDistance
                };
            return json.ToString(Formatting.None);
        }

        public void Dispose() => listener.Close();
    }
}
