/*
 * Builds and checks the connection settings for a Business Central HTTPS API, and defines the
 * exception raised when one of its requests fails. Load reads the server, instance, port, company
 * and credentials from a JSON file. It assembles an https URI ending in the instance's "/api/"
 * path and passes everything to the constructor, which rejects incomplete or unsafe values before
 * any request can use them.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using forever.Goap.Execution;

namespace forever.Goap.Authority
{
    public sealed class BusinessCentralOptions
    {
        public BusinessCentralOptions(Uri apiBase, Guid companyId, string username, string password)
        {
            // A relative or non-https base, embedded user info or a query string, an empty company
            // id, or blank credentials all fail with the same ArgumentException.
            if (!apiBase.IsAbsoluteUri || apiBase.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(apiBase.UserInfo) || !string.IsNullOrEmpty(apiBase.Query) || companyId==Guid.Empty || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password)) throw new ArgumentException("A complete HTTPS Business Central configuration is required.");
            ApiBase=apiBase; CompanyId=companyId; Username=username; Password=password;
        }
        public Uri ApiBase{get;} public Guid CompanyId{get;}
        /// <summary>
        /// The credentials are internal, so only code in this assembly can read them.
        /// </summary>
        internal string Username{get;} internal string Password{get;}
        public static BusinessCentralOptions Load(string path)
        {
            JObject json=JObject.Parse(File.ReadAllText(path));
            string server=RequiredString(json,"BcServerFqdn");
            string instance=RequiredString(json,"BcServerInstance");
            // The port must parse to 1..65535. The server may not contain "/" or "@", and the
            // instance may not contain "/" or "?", so neither can add path segments, user info or
            // a query to the built URI.
            if(!int.TryParse(RequiredString(json,"BcServerODataPort"),out int port)||port<1||port>65535||server.Contains("/")||server.Contains("@")||instance.Contains("/")||instance.Contains("?")) throw new ArgumentException("Invalid Business Central endpoint.");
            var apiBase=new UriBuilder(Uri.UriSchemeHttps,server,port,instance+"/api/").Uri;
            // Guid.Parse throws FormatException, not ArgumentException, when CompanyId is not a
            // valid GUID.
            return new BusinessCentralOptions(apiBase,Guid.Parse(RequiredString(json,"CompanyId")),RequiredString(json,"Username"),RequiredString(json,"Password"));
        }
        /// <summary>
        /// Value&lt;string&gt; returns null for a missing key, so absent, null and whitespace-only
        /// fields all raise InvalidDataException naming the key.
        /// </summary>
        internal static string RequiredString(JObject json,string key){string value=json.Value<string>(key);if(value==null||string.IsNullOrWhiteSpace(value))throw new InvalidDataException("Missing required field: "+key);return value;}
    }

    public sealed class BusinessCentralApiException : Exception
    {
        /// <summary>
        /// The message carries the numeric status and the server's error code, for example "(409,
        /// some_code)".
        /// </summary>
        public BusinessCentralApiException(HttpStatusCode status,string code):base("Business Central request failed ("+(int)status+", "+code+")."){Status=status;Code=code;}
        public HttpStatusCode Status{get;} public string Code{get;}
    }
}
