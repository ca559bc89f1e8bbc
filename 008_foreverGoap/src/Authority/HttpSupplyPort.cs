/*
 * Drives one actor through a remote supply service over HTTP: it reads the definition text,
 * captures the actor's state together with its planning facts, looks up or posts commands, and
 * parses the receipts. All calls share one HttpClient that carries a bearer token, has a 60-second
 * timeout and does not follow redirects; Dispose releases it. Required rejects fields that are
 * missing or JSON null, and every request and receipt is checked against the actor id the port was
 * built with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority
{
    public sealed class HttpSupplyPort : forever.Goap.Execution.IAuthoritativeActionPort, System.IDisposable
    {
        private readonly HttpClient client; private readonly Guid actorId;
        public HttpSupplyPort(Uri baseAddress, Guid actorId, string token)
        {
            // Plain HTTP is allowed only for loopback addresses; user info in the URI, a blank
            // token or an empty actor id are all rejected.
            if (!baseAddress.IsAbsoluteUri||(baseAddress.Scheme!=Uri.UriSchemeHttps&&!(baseAddress.Scheme==Uri.UriSchemeHttp&&baseAddress.IsLoopback))||!string.IsNullOrEmpty(baseAddress.UserInfo)||string.IsNullOrWhiteSpace(token)||actorId==Guid.Empty) throw new ArgumentException("Use HTTPS, or loopback HTTP, with an actor and service token.");
            // With redirects off, a 3xx response is not followed; it counts as unsuccessful and
            // throws in ReadResponseAsync.
            client=new HttpClient(new HttpClientHandler { AllowAutoRedirect=false }){BaseAddress=baseAddress,Timeout=TimeSpan.FromSeconds(60)};
            client.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",token); this.actorId=actorId;
        }
        public Task<string> ReadDefinitionAsync(CancellationToken cancellationToken)=>ReadTextAsync("definition",cancellationToken);
        public async Task<SupplySnapshot> CaptureAsync(SupplyDefinition definition,CancellationToken cancellationToken)
        {
            // The response must contain an "actor" object and a "facts" object.
            var json=JObject.Parse(await ReadTextAsync("actors/"+actorId+"",cancellationToken).ConfigureAwait(false));
            var actor=json["actor"] as JObject; if(actor is null) throw new InvalidDataException("Actor snapshot missing.");
            // requiresPhysicalArrival and mealsCompleted are read with Value, so when absent they
            // become false and 0 instead of throwing; worldPosition is optional, but if present
            // all three coordinates are required. A missing actorId or scenarioId reaches
            // Guid.Parse as an empty string and throws FormatException.
            var id=Guid.Parse(actor.Value<string>("actorId") ?? ""); var reportedScenario=Guid.Parse(actor.Value<string>("scenarioId") ?? ""); var reportedLocation=Required<int>(actor,"location"); var reportedX=Required<decimal>(actor,"positionX"); var reportedZ=Required<decimal>(actor,"positionZ"); var reportedFed=Required<bool>(actor,"fed"); var version=Required<long>(actor,"version"); var reportedInventoryCapacity=Required<int>(actor,"inventoryCapacity"); var reportedRequiresPhysicalArrival=actor.Value<bool>("requiresPhysicalArrival"); var worldPosition=actor["worldPosition"] as JObject; var mealsCompleted=actor.Value<int>("mealsCompleted");
            var state=new ActorState(id,reportedScenario,reportedLocation,reportedX,reportedZ,reportedFed,version,reportedInventoryCapacity,reportedRequiresPhysicalArrival,worldPosition is null?null:new forever.Goap.Execution.SupplyPosition(Required<double>(worldPosition,"x"),Required<double>(worldPosition,"y"),Required<double>(worldPosition,"z")),mealsCompleted);
            // The actor id is checked only after the whole actor object has been parsed, so a
            // malformed snapshot fails on parsing first.
            if (id!=actorId) throw new InvalidDataException("Snapshot belongs to a different actor.");
            // Every fact value must convert to int, and the resulting dictionary is turned into
            // planner state by the definition's domain.
            var values=new Dictionary<string,int>(StringComparer.Ordinal); var factsObject=json["facts"] as JObject ?? throw new InvalidDataException("Planning facts missing."); foreach(var property in factsObject.Properties()) values.Add(property.Name,property.Value.ToObject<int>());
            return new SupplySnapshot(state,definition.Domain.CreateState(values));
        }
        public async Task<forever.Goap.Execution.ActionReceipt> FindReceiptAsync(Guid requestedActorId,Guid commandId,CancellationToken cancellationToken)
        {
            RequireActor(requestedActorId);
            using var response=await client.GetAsync("actors/"+actorId+"/commands/"+commandId,cancellationToken).ConfigureAwait(false);
            // A 404 means the command has no recorded receipt and returns null; any other
            // unsuccessful status throws.
            if(response.StatusCode==System.Net.HttpStatusCode.NotFound) return null;
            return Receipt(JObject.Parse(await ReadResponseAsync(response).ConfigureAwait(false)));
        }
        public async Task<forever.Goap.Execution.ActionReceipt> ExecuteAsync(forever.Goap.Execution.ActionRequest request,CancellationToken cancellationToken)
        {
            RequireActor(request.ActorId);
            var json=new JObject { ["commandId"]=request.CommandId.ToString(), ["definitionVersion"]=request.DefinitionVersion, ["actionId"]=request.ActionId, ["expectedActorVersion"]=request.ExpectedActorVersion };
            using var content=new StringContent(json.ToString(Formatting.None),Encoding.UTF8,"application/json");
            using var response=await client.PostAsync("actors/"+actorId+"/commands",content,cancellationToken).ConfigureAwait(false);
            return Receipt(JObject.Parse(await ReadResponseAsync(response).ConfigureAwait(false)));
        }
        private async Task<string> ReadTextAsync(string path,CancellationToken ct)
        {
            using var response=await client.GetAsync(path,ct).ConfigureAwait(false); return await ReadResponseAsync(response).ConfigureAwait(false);
        }
        private static async Task<string> ReadResponseAsync(HttpResponseMessage response)
        {
            // Only the status code goes into the exception; the body of a failed response is not
            // read.
            if(!response.IsSuccessStatusCode) throw new HttpRequestException("Supply server returned HTTP "+(int)response.StatusCode+".");
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// A field that is present but JSON null counts as missing.
        /// </summary>
        private static T Required<T>(JObject value,string name){if(value[name]==null||value[name].Type==JTokenType.Null) throw new InvalidDataException("Missing supply response field: "+name); return value[name].ToObject<T>();}
        private forever.Goap.Execution.ActionReceipt Receipt(JObject json)
        {
            var request=new forever.Goap.Execution.ActionRequest(Guid.Parse(Required<string>(json,"commandId")),Guid.Parse(Required<string>(json,"actorId")),Required<string>(json,"definitionVersion"),Required<string>(json,"actionId"),
                Required<long>(json,"expectedActorVersion"));
            // A receipt that names another actor is rejected even when the request was sent for
            // this one.
            RequireActor(request.ActorId);
            return new forever.Goap.Execution.ActionReceipt(request,Required<bool>(json,"succeeded"),Required<string>(json,"reasonCode"),Required<long>(json,"actorVersion"),
                SupplyMovementJson.ReadReceipt(json));
        }
        private void RequireActor(Guid id){if(id!=actorId) throw new ArgumentException("This port controls a different actor.",nameof(id));}
        public void Dispose()=>client.Dispose();
    }
}
