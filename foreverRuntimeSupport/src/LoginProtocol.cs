using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport;

/// <summary>
/// The server's session hello. Structured form: a JSON object
/// {"Protocol": n, "SessionUri": "udp://host:port/id", "SessionContext": "..."}; the context binds
/// login selection tokens to this session.
/// </summary>
public static class LoginProtocol
{
    public static bool TryParseServerHello(string hello, out string sessionUri, out string sessionContext, out int protocol)
    {
        sessionUri = sessionContext = null; protocol = 0;
        if (string.IsNullOrWhiteSpace(hello) || hello.TrimStart()[0] != '{') return false;
        try
        {
            var json = JObject.Parse(hello);
            sessionUri = (string)json["SessionUri"];
            sessionContext = (string)json["SessionContext"] ?? "";
            protocol = (int?)json["Protocol"] ?? 0;
        }
        catch (Exception e) when (e is JsonException || e is FormatException || e is ArgumentException || e is InvalidCastException)
        {
            sessionUri = sessionContext = null; protocol = 0;
            return false;
        }
        return !string.IsNullOrWhiteSpace(sessionUri);
    }
}
