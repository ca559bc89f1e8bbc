/*
 * Maps player accounts, remembered devices, world settings and characters onto REST resources
 * under the world path, sending each request through one shared BusinessCentralHttp and turning
 * the JSON rows into records. Each lookup treats a 404 as "not found", and string keys and filter
 * values are quoted through Literal before they are put into a URL. Account and character writes
 * are inserts by POST or partial updates by PATCH. Bot logins are accepted only after
 * FindBoundCharacterAsync has matched a binding row against the character row field by field.
 * Character rows from every read or write path pass through ParseCharacter, which throws on data
 * it cannot support.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using forever.RuntimeSupport;

namespace forever.Goap.Authority;

public sealed class BusinessCentralAccountStore : IPlayerAccountStore, IBotCharacterIdentityStore, IPlayerCharacterStore, IDisposable
{
    /// <summary>
    /// Owned by this store and released by Dispose; every method issues its requests through it.
    /// </summary>
    private readonly BusinessCentralHttp http;

    public BusinessCentralAccountStore(BusinessCentralOptions options, HttpMessageHandler? handler = null)
    {
        http = new BusinessCentralHttp(options, handler, true);
    }

    /// <summary>
    /// Doubles single quotes so a value can sit inside a quoted key or filter literal, so O'Neil
    /// becomes O''Neil; null is quoted as an empty string.
    /// </summary>
    private static string Literal(string? value) => (value ?? "").Replace("'", "''");

    private string AccountPath(string name) => $"{http.WorldPath}playerAccounts('{Literal(name)}')";

    /// <summary>
    /// Returns null only when the account row is missing; absent fields fall back to safe defaults,
    /// and an unparsable botCharacterId becomes Guid.Empty.
    /// </summary>
    public async Task<PlayerAccountRecord?> FindAsync(string name, CancellationToken ct)
    {
        JObject row;
        using (var response = await http.SendAsync(HttpMethod.Get, AccountPath(name), null, ct).ConfigureAwait(false))
        {
            if ((int)response.StatusCode == 404) return null;
            row = await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
        }
        var account = new PlayerAccountRecord
        {
            Name = row.Value<string>("playerName") ?? name,
            PasswordHash = row.Value<string>("passwordHash") ?? "",
            Blocked = row.Value<bool?>("blocked") ?? false,
            IsBot = row.Value<bool?>("isBot") ?? false,
            BotCharacterId = Guid.TryParse(row.Value<string>("botCharacterId"), out var botId) ? botId : Guid.Empty,
            FailedLogins = row.Value<int?>("failedLogins") ?? 0
        };
        // Devices are matched on the stored playerName rather than the name passed in, which
        // matters if the service matches the key differently from the filter.
        var devices = await http.GetAllAsync(http.WorldPath + "playerDevices?$filter=playerName eq '" + Literal(account.Name) + "'", 100, ct).ConfigureAwait(false);
        account.Devices.AddRange(devices.Select(d => new PlayerDeviceRecord { KeyId = d.Value<string>("keyId") ?? "", PublicKey = d.Value<string>("publicKey") ?? "" }));
        return account;
    }

    public async Task<bool> RegistrationOpenAsync(CancellationToken ct)
    {
        using var response = await http.SendAsync(HttpMethod.Get, $"{http.WorldPath}worldSettings('DEFAULT')", null, ct).ConfigureAwait(false);
        // A missing settings row leaves registration open; only an explicit registrationClosed of
        // true closes it.
        if ((int)response.StatusCode == 404) return true;
        var row = await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
        return row.Value<bool?>("registrationClosed") != true;
    }

    public async Task<bool> CreateAsync(string name, string passwordHash, CancellationToken ct)
    {
        var body = new JObject { ["playerName"] = name, ["passwordHash"] = passwordHash, ["lastLoginAt"] = DateTime.UtcNow };
        using var response = await http.SendAsync(HttpMethod.Post, $"{http.WorldPath}playerAccounts", body, ct).ConfigureAwait(false);
        // Concurrent create collides on the natural key; that is a normal "taken" outcome.
        if ((int)response.StatusCode == 409 || (int)response.StatusCode == 400)
        {
            // If the clash is not explained by an existing account, control falls through and the
            // error response is handed to ReadResponseAsync like any other reply.
            if (await FindAsync(name, ct).ConfigureAwait(false) is not null) return false;
        }
        await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
        return true;
    }

    public Task SetPasswordHashAsync(string name, string passwordHash, CancellationToken ct) =>
        PatchAsync(name, new JObject { ["passwordHash"] = passwordHash }, ct);

    /// <summary>
    /// The caller computes the new failure count; the store only writes it, and a success resets it
    /// to zero.
    /// </summary>
    public Task RecordLoginAsync(string name, bool success, int failedLogins, CancellationToken ct) => PatchAsync(name,
        success
            ? new JObject { ["lastLoginAt"] = DateTime.UtcNow, ["failedLogins"] = 0 }
            : new JObject { ["lastFailedAt"] = DateTime.UtcNow, ["failedLogins"] = failedLogins },
        ct);

    public async Task RememberDeviceAsync(string name, string keyId, string publicKey, CancellationToken ct)
    {
        var body = new JObject { ["playerName"] = name, ["keyId"] = keyId, ["publicKey"] = publicKey, ["lastUsedAt"] = DateTime.UtcNow };
        using (var response = await http.SendAsync(HttpMethod.Post, $"{http.WorldPath}playerDevices", body, ct).ConfigureAwait(false))
        {
            // Any non-success insert, such as a key that already exists, falls back to updating
            // the row keyed by player name and key id.
            if (response.IsSuccessStatusCode) return;
        }
        var path = $"{http.WorldPath}playerDevices(playerName='{Literal(name)}',keyId='{Literal(keyId)}')";
        using var patched = await http.SendAsync(new HttpMethod("PATCH"), path,
            new JObject { ["publicKey"] = publicKey, ["lastUsedAt"] = DateTime.UtcNow }, ct,
            ifMatchAny: true).ConfigureAwait(false);
        await BusinessCentralHttp.ReadResponseAsync(patched).ConfigureAwait(false);
    }

    private async Task PatchAsync(string name, JObject body, CancellationToken ct)
    {
        using var response = await http.SendAsync(new HttpMethod("PATCH"), AccountPath(name), body, ct,
            ifMatchAny: true).ConfigureAwait(false);
        await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
    }

    public void Dispose() => http.Dispose();

    public async Task<CharacterSummary?> FindBoundCharacterAsync(string account, Guid characterId,
        string publicKey, Func<bool> isStillAuthorised, CancellationToken ct)
    {
        // Cheap local checks come first, so malformed input or a revoked session never reaches the
        // network.
        if (!AccountNames.IsValid(account) || characterId == Guid.Empty || !ValidPublicKey(publicKey) ||
            isStillAuthorised == null || !isStillAuthorised()) return null;
        JObject binding;
        using (var response = await http.SendAsync(HttpMethod.Get, $"{http.WorldPath}botIdentities('{Literal(account)}')", null, ct).ConfigureAwait(false))
        {
            if ((int)response.StatusCode == 404) return null;
            binding = await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
        }
        // The binding must name this exact account (ordinal), this device key and this character
        // id; any mismatch yields null rather than an error.
        if (!string.Equals(binding.Value<string>("botName"), account, StringComparison.Ordinal)
            || binding.Value<string>("devicePublicKey") != publicKey
            || !Guid.TryParse(binding.Value<string>("characterId"), out var boundId) || boundId != characterId) return null;
        var displayName = binding.Value<string>("displayName") ?? "";
        var appearanceJson = binding.Value<string>("appearanceJson") ?? "";
        var appearanceVersion = binding.Value<int?>("appearanceVersion");
        var legacyDefault = binding.Value<bool?>("legacyDefault");
        // A usable binding needs a display name that is not just the account name, appearance
        // version 1 and an explicit legacyDefault flag.
        if (string.IsNullOrWhiteSpace(displayName) || string.Equals(displayName.Trim(), account, StringComparison.Ordinal)
            || appearanceVersion != 1 || legacyDefault == null) return null;
        JObject appearance;
        try { appearance = JObject.Parse(appearanceJson); } catch (JsonException) { return null; }
        CharacterAppearance? parsed;
        try { parsed = appearance.ToObject<CharacterAppearance>(); } catch (JsonException) { return null; }
        if (parsed == null || !CharacterAppearanceCatalog.IsValid(parsed)) return null;
        // The character row must agree with the binding on owner, id, name, version and legacy
        // flag, so a stale or edited binding cannot select another character.
        var row = await ReadBotCharacterAsync(characterId, ct).ConfigureAwait(false);
        if (row == null || !string.Equals(row.Value<string>("accountName"), account, StringComparison.Ordinal)
            || !Guid.TryParse(row.Value<string>("id"), out var storedId) || storedId != characterId
            || row.Value<string>("displayName") != displayName
            || row.Value<int?>("appearanceVersion") != appearanceVersion
            || row.Value<bool?>("legacyDefault") != legacyDefault) return null;
        try
        {
            // Authorisation is checked again after the awaits so a session revoked meanwhile gets
            // null; the appearance is compared as parsed JSON rather than as raw text, and an
            // InvalidDataException from ParseCharacter is not caught here.
            if (!isStillAuthorised() || !JToken.DeepEquals(appearance, JObject.Parse(row.Value<string>("appearanceJson") ?? "")))
                return null;
            return ParseCharacter(row);
        }
        catch (JsonException) { return null; }
    }

    private async Task<JObject?> ReadBotCharacterAsync(Guid id, CancellationToken ct)
    {
        using var response = await http.SendAsync(HttpMethod.Get, $"{http.WorldPath}playerCharacters({id.ToString("D")})", null, ct).ConfigureAwait(false);
        if ((int)response.StatusCode == 404) return null;
        return await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
    }

    private static bool ValidPublicKey(string value)
    {
        try
        {
            var bytes = Convert.FromBase64String(value);
            // A 32-byte key encodes to 44 characters; re-encoding must reproduce the input
            // exactly, which rejects padding or whitespace variants that still decode.
            return bytes.Length == 32 && Convert.ToBase64String(bytes) == value;
        }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Characters are read first, then the account row supplies the limit; the limit is never
    /// defaulted, so a missing or negative value throws.
    /// </summary>
    public async Task<CharacterRoster> ListCharactersAsync(string account, CancellationToken ct)
    {
        var rows = await http.GetAllAsync(http.WorldPath + "playerCharacters?$filter=accountName eq '" + Literal(account) + "'",
            100, ct).ConfigureAwait(false);
        int limit;
        using (var response = await http.SendAsync(HttpMethod.Get, AccountPath(account), null, ct).ConfigureAwait(false))
        {
            var row = await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
            var effective = row.Value<int?>("effectiveCharacterLimit");
            if (effective is not { } value) throw new InvalidDataException("Business Central character limit is unavailable; deploy the matching API.");
            limit = value;
            if (limit < 0) throw new InvalidDataException("Business Central character limit is invalid.");
        }
        return new CharacterRoster
        {
            Limit = limit,
            Characters = rows.Select(ParseCharacter).OrderBy(c => c.CreatedAt).ThenBy(c => c.Id).ToArray()
        };
    }

    public async Task<CharacterSummary?> CreateCharacterAsync(string account, string displayName, CharacterAppearance appearance, Guid legacyId, CancellationToken ct)
    {
        // A non-empty legacyId is reused as the character id and marks the row as the legacy
        // default.
        var id = legacyId == Guid.Empty ? Guid.NewGuid() : legacyId;
        var body = new JObject
        {
            ["id"] = id, ["accountName"] = account, ["displayName"] = displayName,
            ["appearanceJson"] = JObject.FromObject(appearance).ToString(Formatting.None),
            ["appearanceVersion"] = 1, ["legacyDefault"] = legacyId != Guid.Empty
        };
        using var response = await http.SendAsync(HttpMethod.Post, http.WorldPath + "playerCharacters", body, ct).ConfigureAwait(false);
        // No client-side limit check is made; a 400 or 409 from the service is reported as a
        // refused creation (null).
        if ((int)response.StatusCode == 400 || (int)response.StatusCode == 409) return null;
        return ParseCharacter(await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false));
    }

    public async Task<CharacterSummary?> RenameAccountNamedCharacterAsync(string account, string id,
        string displayName, CancellationToken ct)
    {
        if (!Guid.TryParse(id, out var characterId)) return null;
        var existing = await ReadBotCharacterAsync(characterId, ct).ConfigureAwait(false);
        // Only a character that still carries the account name can be renamed, and the new name
        // must differ from it, so each character is renamed this way at most once.
        if (existing == null || !string.Equals(existing.Value<string>("accountName"), account, StringComparison.Ordinal) ||
            !string.Equals(existing.Value<string>("displayName"), account, StringComparison.Ordinal) ||
            string.Equals(displayName, account, StringComparison.Ordinal)) return null;
        using var response = await http.SendAsync(new HttpMethod("PATCH"),
            $"{http.WorldPath}playerCharacters({characterId.ToString("D")})",
            new JObject { ["displayName"] = displayName }, ct,
            ifMatchAny: true).ConfigureAwait(false);
        if ((int)response.StatusCode == 400 || (int)response.StatusCode == 409 ||
            (int)response.StatusCode == 404) return null;
        return ParseCharacter(await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false));
    }

    /// <summary>
    /// Throws InvalidDataException instead of returning a partial summary, so bad rows fail the
    /// whole call.
    /// </summary>
    private static CharacterSummary ParseCharacter(JObject row)
    {
        if (!Guid.TryParse(row.Value<string>("id"), out var characterId) || characterId == Guid.Empty)
            throw new InvalidDataException("Business Central character ID is invalid; login refused.");
        var summary = new CharacterSummary
        {
            Id = characterId.ToString(), DisplayName = row.Value<string>("displayName") ?? "",
            CreatedAt = row.Value<DateTime?>("createdAt") ?? DateTime.MinValue,
            LegacyDefault = row.Value<bool?>("legacyDefault") == true,
            AppearanceVersion = row.Value<int?>("appearanceVersion") ?? 1,
            Appearance = JsonConvert.DeserializeObject<CharacterAppearance>(row.Value<string>("appearanceJson") ?? "{}") ?? new CharacterAppearance()
        };
        // Missing appearance data deserialises from "{}" and must still pass the catalog check.
        if (summary.AppearanceVersion != 1 || !CharacterAppearanceCatalog.IsValid(summary.Appearance))
            throw new InvalidDataException("Business Central character appearance requires an unsupported asset/version.");
        return summary;
    }
}
