/*
 * Sends login and character requests to the server and hands the decoded reply to the UI once. All
 * static state is guarded by one lock: the session context from the server hello, the pending
 * flag, the last result, and the building identity with its generation. Calls run in this order:
 * OnConnecting clears the state, OnHello stores the context sent with every attempt, Begin or
 * CharacterRequest sends a request and marks it pending, OnResult accepts a reply only while one
 * is pending, and TakeResult hands it out. A confirmed character opens a building session.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>The server's answer to a login or character request (LOGIN_RESULT, UTF-8 JSON).</summary>
public sealed class LoginResult
{
    /// <summary>
    /// The defaults keep strings and arrays non-null when the JSON omits them; OnResult also
    /// replaces explicit null arrays.
    /// </summary>
    public bool Ok { get; set; }
    public string Reason { get; set; } = "";
    public bool SelectionRequired { get; set; }
    public bool Registered { get; set; }
    public string Name { get; set; } = "";
    public string SelectionToken { get; set; } = "";
    public int CharacterLimit { get; set; }
    public CharacterSummary[] Characters { get; set; } = Array.Empty<CharacterSummary>();
    public CharacterAppearanceOption[] AppearanceOptions { get; set; } = Array.Empty<CharacterAppearanceOption>();
    public string CharacterId { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

/// <summary>
/// Login and character selection against the connected server. Requests go out as LOGIN_RESULT
/// packets carrying the attempt as UTF-8 JSON; one reply is awaited at a time. A confirmed
/// character opens a new building session (identity + generation).
/// </summary>
public static class ClientLogin
{
    private static readonly object Gate = new object();
    private static string sessionContext = "";
    /// <summary>
    /// Pending runs from Send until a reply arrives, the connection drops, or the send fails;
    /// replies that arrive while nothing is pending are dropped.
    /// </summary>
    private static bool pending;
    private static LoginResult result;
    private static BuildingRequestIdentity buildingIdentity;
    /// <summary>
    /// The generation is bumped both when a new identity is set and when a session ends, so a
    /// holder of an older value can tell that the session changed.
    /// </summary>
    private static long buildingGeneration;

    public static long BuildingSessionGeneration { get { lock (Gate) return buildingGeneration; } }

    public static void OnConnecting()
    {
        lock (Gate) { sessionContext = ""; pending = false; result = null; EndBuildingSession(); }
    }

    public static void OnDisconnected()
    {
        lock (Gate)
        {
            // A request still waiting for its reply fails; the UI picks this up from TakeResult.
            if (pending) result = new LoginResult { Reason = "not_connected" };
            pending = false;
            EndBuildingSession();
        }
    }

    public static void OnHello(string hello)
    {
        // A hello that cannot be parsed leaves an empty context.
        string context = LoginProtocol.TryParseServerHello(hello, out _, out var parsed, out _) ? parsed : "";
        lock (Gate) sessionContext = context;
    }

    /// <summary>chooseCharacter asks for the roster; otherwise the server picks the account's default character.</summary>
    public static void Begin(string name, string password, bool remember, bool chooseCharacter)
        => Send(name, password, remember, chooseCharacter ? "list" : "", "", "", null, "");

    /// <summary>
    /// Only "select" carries a character id, and only "create" carries a draft name and appearance;
    /// every other action sends these fields empty, with no password and remember off.
    /// </summary>
    public static void CharacterRequest(string account, string selectionToken, string action, string characterId,
        string draftName, CharacterAppearance appearance)
        => Send(account, "", false, action, action == "select" ? characterId ?? "" : "",
            action == "create" ? draftName ?? "" : "", action == "create" ? appearance : null, selectionToken ?? "");

    private static void Send(string name, string password, bool remember, string action, string characterId,
        string displayName, CharacterAppearance appearance, string selectionToken)
    {
        var client = GameClient.NetworkClient;
        // When there is no connection, the failure is stored at once without setting pending, so
        // the next TakeResult returns "not_connected".
        if (client == null || !GameClient.IsConnected) { lock (Gate) result = new LoginResult { Reason = "not_connected" }; return; }
        // The key file is read or created before the lock is taken.
        var key = DeviceKey();
        string context;
        // Clears any earlier unread result, so TakeResult returns null until this request's reply
        // arrives.
        lock (Gate) { context = sessionContext; pending = true; result = null; }
        var attempt = new JObject
        {
            ["Name"] = name ?? "", ["Password"] = password ?? "", ["Remember"] = remember,
            ["DevicePublicKey"] = key == null ? "" : Convert.ToBase64String(key),
            ["DeviceKeyId"] = key == null ? "" : IdentityKey.KeyIdOf(key),
            ["CharacterAction"] = action, ["CharacterId"] = characterId, ["DisplayName"] = displayName,
            ["Appearance"] = JObject.FromObject(appearance ?? new CharacterAppearance()),
            ["SelectionToken"] = selectionToken, ["SessionContext"] = context,
        };
        try
        {
            client.Send(new NetworkPacket { PacketType = (int)PacketType.LOGIN_RESULT, Flags = 1,
                PacketData = Encoding.UTF8.GetBytes(attempt.ToString(Formatting.None)) });
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
        {
            // A failed send ends the wait at once and reports the request as not connected.
            lock (Gate) { pending = false; result = new LoginResult { Reason = "not_connected" }; }
        }
    }

    public static void OnResult(byte[] payload)
    {
        LoginResult decoded;
        // A null payload is decoded as empty text. Parse errors, and any payload that decodes to
        // null, become "malformed" below.
        try { decoded = JsonConvert.DeserializeObject<LoginResult>(Encoding.UTF8.GetString(payload ?? Array.Empty<byte>())); }
        catch (Exception e) when (e is JsonException || e is ArgumentException) { decoded = null; }
        decoded ??= new LoginResult { Reason = "malformed" };
        decoded.Characters ??= Array.Empty<CharacterSummary>();
        decoded.AppearanceOptions ??= Array.Empty<CharacterAppearanceOption>();
        lock (Gate)
        {
            // Drops late replies, for example one that arrives after OnDisconnected has already
            // reported "not_connected".
            if (!pending) return;
            pending = false;
            result = decoded;
            // Only a final success that needs no further selection and names a non-empty GUID
            // replaces the building identity; other replies leave the current session as it is.
            if (decoded.Ok && !decoded.SelectionRequired && Guid.TryParse(decoded.CharacterId, out var character) && character != Guid.Empty)
            {
                try
                {
                    buildingIdentity = new BuildingRequestIdentity(decoded.Name, NetworkingDefaults.ServerHostname,
                        NetworkingDefaults.ServerPort, character);
                    buildingGeneration++;
                }
                catch (ArgumentException) { EndBuildingSession(); }
            }
        }
    }

    /// <summary>The reply to the last request, once; null while none has arrived.</summary>
    public static LoginResult TakeResult()
    {
        lock (Gate) { var taken = result; result = null; return taken; }
    }

    public static bool TryGetBuildingIdentity(out BuildingRequestIdentity identity, out long generation)
    {
        lock (Gate) { identity = buildingIdentity; generation = buildingGeneration; return identity != null; }
    }

    private static void EndBuildingSession()
    {
        // Ending a session that does not exist leaves the generation unchanged, so repeated
        // disconnects do not bump it.
        if (buildingIdentity == null) return;
        buildingIdentity = null;
        buildingGeneration++;
    }

    /// <summary>This device's key (32 bytes), made once and kept in the configuration directory; null if it cannot be stored.</summary>
    private static byte[] DeviceKey()
    {
        var path = Path.Combine(RuntimePaths.ConfigurationDirectory(), "device.key");
        try
        {
            if (File.Exists(path))
            {
                // A stored value of the wrong length is replaced by a fresh key, but text that is
                // not base64 throws FormatException, and the method then returns null.
                var stored = Convert.FromBase64String(File.ReadAllText(path).Trim());
                if (stored.Length == 32) return stored;
            }
            var key = RandomNumberGenerator.GetBytes(32);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, Convert.ToBase64String(key));
            return key;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException) { return null; }
    }

    /// <summary>
    /// Maps server reason codes to German messages for the player; unknown codes are shown in
    /// brackets after a generic failure message, and a null or empty code gets the generic message
    /// alone.
    /// </summary>
    public static string Describe(string reason)
    {
        switch (reason)
        {
            case "invalid_name": return "Der Kontoname muss 3–24 Zeichen lang sein (Buchstaben, Ziffern, _ oder -).";
            case "not_connected": return "Keine Verbindung zum Server.";
            case "password_required": return "Bitte Passwort eingeben.";
            case "wrong_password": return "Falsches Passwort.";
            case "registration_closed": return "Neue Konten können derzeit nicht angelegt werden.";
            case "blocked": return "Dieses Konto ist gesperrt.";
            case "unavailable": return "Dieses Konto ist nicht verfügbar.";
            case "selection_expired": return "Die Charakterauswahl ist abgelaufen. Bitte erneut anmelden.";
            case "malformed": return "Ungültige Antwort des Servers.";
            case "character_limit": return "Die maximale Anzahl an Charakteren ist erreicht.";
            case "invalid_character_name": return "Ungültiger Charaktername.";
            case "invalid_appearance": return "Ungültiges Aussehen.";
            case "character_not_owned": return "Dieser Charakter gehört nicht zu diesem Konto.";
            case "invalid_character_action": return "Ungültige Charakteraktion.";
            case "legacy_character_unavailable": return "Der bisherige Charakter ist nicht verfügbar.";
            case "character_rename_failed": return "Der Charakter konnte nicht umbenannt werden.";
            case null: case "": return "Anmeldung fehlgeschlagen.";
            default: return "Anmeldung fehlgeschlagen (" + reason + ").";
        }
    }
}
