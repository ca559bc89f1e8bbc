/*
 * Serves as the inventory authority over Business Central OData endpoints: it reads actor state, a
 * scenario's supply sites and summed inventory quantities, and it commits or looks up action
 * commands by command id. Every request goes through one BusinessCentralHttp instance, using
 * relative paths under two company-scoped bases, simulation v1.0 and inventory v2.0.
 * ReadResponseAsync turns any non-success response into BusinessCentralApiException. The field
 * helpers throw InvalidDataException when an authoritative field is missing or null. Commits are
 * idempotent per command id, because a failed post falls back to an existing stored receipt for
 * the same request. The test-scenario methods create and remove fixtures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using forever.Goap.Execution;

namespace forever.Goap.Authority
{
    public sealed class BusinessCentralInventoryStore : IInventoryAuthorityStore, IDisposable
    {
        readonly BusinessCentralHttp http; readonly string simulationPath,inventoryPath;
        public BusinessCentralInventoryStore(BusinessCentralOptions options,HttpMessageHandler handler=null)
        {
            http=new BusinessCentralHttp(options,handler,false);
            // The company segment looks like "/companies(xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx)/",
            // so both base paths end in "/" and entity names are appended directly.
            string company="/companies("+options.CompanyId.ToString("D")+")/";
            simulationPath="forever/simulation/v1.0"+company; inventoryPath="forever/inventory/v2.0"+company;
        }

        public async Task<ActorState> ReadActorAsync(Guid actorId,CancellationToken cancellationToken)
        {
            JObject json=await GetAsync(simulationPath+"actors("+actorId.ToString("D")+")",cancellationToken).ConfigureAwait(false);
            // Every field is required. The world position fields are read only when
            // hasWorldPosition is true; otherwise the position is null.
            return new ActorState(GuidValue(json,"actorId"),GuidValue(json,"scenarioId"),Value<int>(json,"locationIndex"),Value<decimal>(json,"positionX"),Value<decimal>(json,"positionZ"),Value<bool>(json,"fed"),Value<long>(json,"version"),Value<int>(json,"inventoryCapacity"),Value<bool>(json,"requiresPhysicalArrival"),Value<bool>(json,"hasWorldPosition")?new forever.Goap.Execution.SupplyPosition(Value<double>(json,"worldPositionX"),Value<double>(json,"worldPositionY"),Value<double>(json,"worldPositionZ")):null,Value<int>(json,"mealsCompleted"));
        }
        public async Task<IReadOnlyList<SupplySite>> ReadSitesAsync(Guid scenarioId,CancellationToken cancellationToken)
        {
            // Spaces in the OData $filter are written as %20, and the GUID is compared unquoted.
            JObject json=await GetAsync(simulationPath+"sites?$filter=scenarioId%20eq%20"+scenarioId.ToString("D"),cancellationToken).ConfigureAwait(false);
            var sites=new List<SupplySite>();
            // Rows rejects paged results, so all sites must fit in one response.
            foreach(JObject row in Rows(json)) sites.Add(new SupplySite(GuidValue(row,"siteId"),BusinessCentralOptions.RequiredString(row,"targetKey"),GuidValue(row,"scenarioId"),GuidValue(row,"itemId"),Value<int>(row,"locationIndex"),Value<decimal>(row,"positionX"),Value<decimal>(row,"positionZ")));
            return sites.AsReadOnly();
        }
        public async Task<int> ReadQuantityAsync(Guid containerId,Guid itemId,CancellationToken cancellationToken)
        {
            JObject json=await GetAsync(inventoryPath+"inventory?$filter=containerId%20eq%20"+containerId.ToString("D")+"%20and%20entityId%20eq%20"+itemId.ToString("D"),cancellationToken).ConfigureAwait(false);
            // Quantities from all matching rows are summed: rows of 3 and 4 give 7, and no rows
            // gives 0. A negative row throws, and checked arithmetic raises OverflowException past
            // int.MaxValue.
            int quantity=0; foreach(JObject row in Rows(json)){int amount=Value<int>(row,"quantity"); if(amount<0)throw new InvalidDataException("Negative authoritative inventory quantity."); quantity=checked(quantity+amount);}
            return quantity;
        }
        public async Task<ActionReceipt> FindReceiptAsync(Guid actorId,Guid commandId,CancellationToken cancellationToken)
        {
            using HttpResponseMessage response=await SendAsync(HttpMethod.Get,simulationPath+"commands("+commandId.ToString("D")+")",null,cancellationToken).ConfigureAwait(false);
            // A 404 means no command with this id was stored. Any other failure throws inside
            // ReadResponseAsync.
            if(response.StatusCode==HttpStatusCode.NotFound)
            {
                return null;
            }
            JObject json=await ReadResponseAsync(response).ConfigureAwait(false);
            ActionReceipt receipt=Receipt(json);
            // A command id found under another actor is treated as an error rather than as not
            // found.
            if(receipt.Request.ActorId!=actorId) throw new InvalidOperationException("Command belongs to a different actor.");
            return receipt;
        }
        public async Task<ActionReceipt> CommitAsync(PersistentAction action,CancellationToken cancellationToken)
        {
            var request=action.Request;
            // "kind" carries the operation's enum name as text. The request fields are echoed back
            // in the receipt and compared by RequireMatching.
            var body=new JObject{["commandId"]=request.CommandId.ToString("D"),["actorId"]=request.ActorId.ToString("D"),["definitionVersion"]=request.DefinitionVersion,["actionId"]=request.ActionId,["expectedActorVersion"]=request.ExpectedActorVersion,["kind"]=action.Operation.ToString(),["siteId"]=action.SiteId.ToString("D"),["itemId"]=action.ItemId.ToString("D"),["amount"]=action.Amount,["validationFailure"]=action.ValidationFailure};
            SupplyMovementJson.WriteCommand(body,action.MovementProof);
            using HttpResponseMessage response=await SendAsync(HttpMethod.Post,simulationPath+"commands",body,cancellationToken).ConfigureAwait(false);
            // For failures other than 401 and 403, a command with this id may already be stored,
            // for instance from an earlier attempt, so it is looked up. Authorization failures
            // skip the lookup.
            if(!response.IsSuccessStatusCode && response.StatusCode!=HttpStatusCode.Unauthorized && response.StatusCode!=HttpStatusCode.Forbidden)
            {
                ActionReceipt previous=await FindReceiptAsync(request.ActorId,request.CommandId,cancellationToken).ConfigureAwait(false);
                // An existing receipt is returned only if its request matches this one. Otherwise
                // the command id collision throws.
                if(previous!=null){RequireMatching(previous,request);return previous;}
            }
            // If the post failed and no stored receipt was found, this call throws the post's own
            // error.
            ActionReceipt receipt=Receipt(await ReadResponseAsync(response).ConfigureAwait(false));
            RequireMatching(receipt,request);
            return receipt;
        }

        public async Task<Guid[]> CreateTestScenarioAsync(SupplyDefinition definition,CancellationToken cancellationToken,bool requiresPhysicalArrival=false)
        {
            // New random ids make every call create a separate scenario, and all sites share the
            // one item id.
            Guid scenario=Guid.NewGuid(),item=Guid.NewGuid(),npc=Guid.NewGuid(),player=Guid.NewGuid();
            var sites=new JArray();
            // The site list is sent as a compact JSON string in the sitesJson field, not as a
            // nested array.
            foreach(SupplySiteDefinition site in definition.Sites) sites.Add(new JObject{["targetId"]=site.TargetId,["locationIndex"]=site.LocationIndex,["positionX"]=site.PositionX,["positionZ"]=site.PositionZ,["initialAmount"]=site.InitialAmount});
            await PostAsync(simulationPath+"testScenarios",new JObject{["scenarioId"]=scenario.ToString("D"),["npcId"]=npc.ToString("D"),["playerId"]=player.ToString("D"),["itemId"]=item.ToString("D"),["inventoryCapacity"]=definition.InventoryCapacity,["sitesJson"]=sites.ToString(Formatting.None),["requiresPhysicalArrival"]=requiresPhysicalArrival},cancellationToken).ConfigureAwait(false);
            // Only the npc and player ids are returned, in that order. The scenario and item ids
            // are not kept.
            return new[]{npc,player};
        }
        public async Task CleanupTestScenarioAsync(Guid actorId,CancellationToken cancellationToken)
        {
            using HttpResponseMessage response=await SendAsync(HttpMethod.Post,simulationPath+"actors("+actorId.ToString("D")+")/Microsoft.NAV.cleanupTestScenario",new JObject(),cancellationToken).ConfigureAwait(false);
            // A successful response body is ignored. A failure is read only so that it throws
            // BusinessCentralApiException.
            if(!response.IsSuccessStatusCode) await ReadResponseAsync(response).ConfigureAwait(false);
        }
        /// <summary>
        /// GetAsync and PostAsync dispose the response after reading it, so callers get only the
        /// parsed JSON.
        /// </summary>
        async Task<JObject> GetAsync(string path,CancellationToken ct){using HttpResponseMessage response=await SendAsync(HttpMethod.Get,path,null,ct).ConfigureAwait(false);return await ReadResponseAsync(response).ConfigureAwait(false);}
        async Task<JObject> PostAsync(string path,JObject body,CancellationToken ct){using HttpResponseMessage response=await SendAsync(HttpMethod.Post,path,body,ct).ConfigureAwait(false);return await ReadResponseAsync(response).ConfigureAwait(false);}
        Task<HttpResponseMessage> SendAsync(HttpMethod method,string path,JObject body,CancellationToken ct)=>http.SendAsync(method,path,body,ct);
        static async Task<JObject> ReadResponseAsync(HttpResponseMessage response)
        {
            string text=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The error code comes from the body's error.code when the content type is
            // application/json, and falls back to "http_failure" otherwise or when that field is
            // absent.
            if(!response.IsSuccessStatusCode){string code="http_failure";if(response.Content.Headers.ContentType?.MediaType=="application/json")code=JObject.Parse(text)["error"]?.Value<string>("code")??code;throw new BusinessCentralApiException(response.StatusCode,code);}
            return JObject.Parse(text);
        }
        /// <summary>
        /// An iterator, so its checks run as the caller enumerates. A nextLink (more pages), a
        /// missing "value" array, or any non-object row throws.
        /// </summary>
        static IEnumerable<JObject> Rows(JObject json){if(json["@odata.nextLink"]!=null) throw new InvalidDataException("Supply fixture exceeds the supported collection page size."); var rows=json["value"] as JArray; if(rows==null)throw new InvalidDataException("Expected an OData collection."); foreach(JToken row in rows) yield return row as JObject ?? throw new InvalidDataException("Invalid OData row.");}
        /// <summary>
        /// A key that is absent or explicitly JSON null throws. Otherwise the token is converted
        /// with ToObject to the requested type.
        /// </summary>
        static T Value<T>(JObject json,string key){if(json[key]==null || json[key].Type==JTokenType.Null)throw new InvalidDataException("Missing authoritative field: "+key);return json[key].ToObject<T>();}
        static Guid GuidValue(JObject json,string key)=>Guid.Parse(BusinessCentralOptions.RequiredString(json,key));
        /// <summary>
        /// The receipt rebuilds the request from the stored command's fields and adds the outcome,
        /// reason code and resulting actor version.
        /// </summary>
        static ActionReceipt Receipt(JObject json)=>new ActionReceipt(new ActionRequest(GuidValue(json,"commandId"),GuidValue(json,"actorId"),BusinessCentralOptions.RequiredString(json,"definitionVersion"),BusinessCentralOptions.RequiredString(json,"actionId"),Value<long>(json,"expectedActorVersion")),Value<bool>(json,"succeeded"),BusinessCentralOptions.RequiredString(json,"reasonCode"),Value<long>(json,"actorVersion"),SupplyMovementJson.ReadCommand(json));
        static void RequireMatching(ActionReceipt receipt,forever.Goap.Execution.ActionRequest request){if(!receipt.Request.Matches(request))throw new InvalidOperationException("Command identifier collision.");}
        /// <summary>
        /// Disposing the store disposes the shared HTTP wrapper, so no method may be called
        /// afterwards.
        /// </summary>
        public void Dispose()=>http.Dispose();
    }
}
