/*
 * Posts client KPI reports to the world's clientKpis entity in Business Central and lists a
 * player's reports, using one BusinessCentralHttp instance that Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority
{
    public sealed class BusinessCentralClientKpiStore : IClientKpiStorage, IDisposable
    {
        private readonly BusinessCentralHttp http;
        public BusinessCentralClientKpiStore(BusinessCentralOptions options, HttpMessageHandler handler = null)
        { http = new BusinessCentralHttp(options, handler, false); }
        public async Task CreateAsync(ClientKpiReport report, CancellationToken ct)
        {
            // A 409 Conflict response is never passed to ReadResponseAsync, so posting a report
            // that already exists completes without reading the response.
            using (HttpResponseMessage response = await http.SendAsync(HttpMethod.Post, http.WorldPath + "clientKpis", report.ToJson(), ct).ConfigureAwait(false))
            { if (response.StatusCode != HttpStatusCode.Conflict) await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false); }
        }
        public async Task<List<JObject>> ListAsync(string playerName, CancellationToken ct)
        {
            // Single quotes are doubled to keep the name inside the OData string literal, e.g.
            // O'Neil becomes 'O''Neil'; a null name throws NullReferenceException.
            string filter = Uri.EscapeDataString("playerName eq '" + playerName.Replace("'", "''") + "'");
            return await http.GetAllAsync(http.WorldPath + "clientKpis?$filter=" + filter, 200, ct).ConfigureAwait(false);
        }
        public void Dispose() => http.Dispose();
    }
}
