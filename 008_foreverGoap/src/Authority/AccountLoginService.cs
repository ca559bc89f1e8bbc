/*
 * Decides whether a login attempt for a player account succeeds and then steers the player to a
 * character. LoginAsync either resumes a pending character selection by token or runs
 * AuthenticateAsync, which branches on whether the account exists, is a bot, or has a blank
 * password, and sends human successes through SucceedAsync to record the login and optionally
 * remember the device. Short-lived in-memory device authorisations, one per account name, let a
 * device log in without a password; an entry holding a public key is a bot device binding, which a
 * plain authorisation cannot displace while it is unexpired. When no character is picked, a random
 * token keeps the authenticated outcome for ten minutes so a later call can finish the choice
 * without the password. The authorisation and selection maps are each guarded by locking on the
 * map itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Agents;
using forever.Goap.Protocol;
using forever.RuntimeSupport;
using Newtonsoft.Json;

namespace forever.Goap.Authority;

public sealed class AccountLoginService
{
    /// <summary>
    /// Stored in place of a password hash to mark an account that may only log in as a bot; a login
    /// needs both this value and the IsBot flag, and either one alone makes the account
    /// unavailable.
    /// </summary>
    private const string BotVerifierMarker = "!forever-bot-v1!";

    private readonly IPlayerAccountStore store;
    private readonly Func<string, string> hash;
    private readonly Func<string, string, bool> verify;
    private readonly Func<string, string?> validatePassword;
    /// <summary>
    /// Device authorisations keyed case-insensitively, so "Ann" and "ann" share one entry. An empty
    /// PublicKey means a plain authorisation from Preauthorise; a non-empty Base64 key means a bot
    /// device binding. Expired entries are dropped lazily when a lookup finds them.
    /// </summary>
    private readonly Dictionary<string, (string Device, string PublicKey, DateTime Expires)> preauthorised
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Time source for every expiry check and every new expiry; replaceable so expiry can be driven
    /// by a controlled clock.
    /// </summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
    /// <summary>
    /// Pending character selections keyed by the random token handed to the client; keys compare
    /// ordinally because the token is Base64 and case matters.
    /// </summary>
    private readonly Dictionary<string, Selection> selections = new(StringComparer.Ordinal);

    /// <summary>
    /// hash makes a stored hash from a password, verify checks a password against a stored hash,
    /// and validatePassword returns a failure reason, or null when the password is acceptable; that
    /// reason is returned to the client as the login failure.
    /// </summary>
    public AccountLoginService(
        IPlayerAccountStore store,
        Func<string, string> hash,
        Func<string, string, bool> verify,
        Func<string, string?> validatePassword)
    {
        this.store = store;
        this.hash = hash;
        this.verify = verify;
        this.validatePassword = validatePassword;
    }

    /// Authorises a device for a blank-password login of the named account
    /// for the given lifetime, unless a bot device is already bound to it.
    public void Preauthorise(string name, string deviceKeyId, TimeSpan lifetime)
    {
        lock (preauthorised)
        {
            // An unexpired bot binding (non-empty key) wins: the call returns without replacing
            // it, so a plain authorisation cannot take over a name a bot device holds. An expired
            // binding or a plain entry is overwritten.
            if (preauthorised.TryGetValue(name, out var existing)
                && existing.Expires > Clock()
                && existing.PublicKey.Length > 0)
                return;
            preauthorised[name] = (deviceKeyId, "", Clock() + lifetime);
        }
    }

    /// <summary>
    /// Binds a bot device to an account name. The key must be 32 bytes, the key id must be the one
    /// IdentityKey derives from it, and the lifetime must lie in (0, 10 minutes]: exactly ten
    /// minutes is accepted, one tick more is refused.
    /// </summary>
    public bool PreauthoriseBotDevice(string name, string deviceKeyId, byte[] publicKey, TimeSpan lifetime)
    {
        if (!(AccountNames.IsValid(name)
                && publicKey is { Length: 32 }
                && string.Equals(deviceKeyId, IdentityKey.KeyIdOf(publicKey), StringComparison.Ordinal)
                && lifetime > TimeSpan.Zero)
            || lifetime > TimeSpan.FromMinutes(10))
            return false;
        string publicKeyText = Convert.ToBase64String(publicKey);
        lock (preauthorised)
        {
            DateTime now = Clock();
            // Another live binding with a different key blocks the call; the same key may refresh
            // its lifetime, and plain or expired entries are replaced. A binding with key K that
            // has two minutes left can be renewed with K, but a second key is refused until it
            // expires.
            if (preauthorised.TryGetValue(name, out var current)
                && current.Expires > now
                && current.PublicKey.Length > 0
                && current.PublicKey != publicKeyText)
                return false;
            preauthorised[name] = (deviceKeyId, publicKeyText, now + lifetime);
            return true;
        }
    }

    /// <summary>
    /// True only for an unexpired bot binding whose device id and Base64 key text both match; plain
    /// authorisations never count. An expired entry found here is removed, which also clears it for
    /// the other lookups.
    /// </summary>
    public bool IsBotDevicePreauthorised(string name, string deviceKeyId, string publicKey)
    {
        lock (preauthorised)
        {
            if (!preauthorised.TryGetValue(name, out var entry))
                return false;
            if (entry.Expires <= Clock())
            {
                preauthorised.Remove(name);
                return false;
            }
            return entry.PublicKey.Length > 0
                && entry.Device == deviceKeyId
                && entry.PublicKey == publicKey;
        }
    }

    /// <summary>
    /// Resolves credentials to an outcome without touching characters. A missing account may be
    /// admitted through a plain device authorisation or registered with a new password; an existing
    /// account goes through the blocked, bot, device-key, first-password and password checks in
    /// that order.
    /// </summary>
    private async Task<AccountLoginOutcome> AuthenticateAsync(AccountLoginAttempt attempt, CancellationToken ct)
    {
        PlayerAccountRecord? account = await store.FindAsync(attempt.Name, ct).ConfigureAwait(false);
        if (account is null)
        {
            // With a bot-capable store, any unexpired authorisation with a device id refuses a
            // name that has no account yet, and the branch below refuses too, so with such a store
            // an unknown name is never admitted through an authorisation.
            if (store is IBotCharacterIdentityStore && HasBotPreauthorisation(attempt.Name))
                return AccountLoginOutcome.Fail("unavailable");
            // Without a bot-capable store, a blank password from the authorised device succeeds
            // without creating an account record or recording the login.
            if (attempt.Password.Length == 0 && IsPreauthorised(attempt.Name, attempt.DeviceKeyId))
                return store is IBotCharacterIdentityStore
                    ? AccountLoginOutcome.Fail("unavailable")
                    : new AccountLoginOutcome { Ok = true, Name = attempt.Name };
            if (attempt.Password.Length == 0)
                return AccountLoginOutcome.Fail("password_required");
            // Registration runs only for a non-blank password: registration must be open, the
            // password must pass validatePassword, and the account is created with its hash; a
            // false result from CreateAsync is reported as wrong_password.
            if (!await store.RegistrationOpenAsync(ct).ConfigureAwait(false))
                return AccountLoginOutcome.Fail("registration_closed");
            string? invalid = validatePassword(attempt.Password);
            if (invalid is not null)
                return AccountLoginOutcome.Fail(invalid);
            if (!await store.CreateAsync(attempt.Name, hash(attempt.Password), ct).ConfigureAwait(false))
                return AccountLoginOutcome.Fail("wrong_password");
            return await SucceedAsync(attempt, attempt.Name, registered: true, ct).ConfigureAwait(false);
        }

        if (account.Blocked)
            return AccountLoginOutcome.Fail("blocked");
        // Bot status needs both the IsBot flag and the marker hash; an account with only one of
        // them is refused rather than treated as either kind.
        if (account.IsBot || account.PasswordHash == BotVerifierMarker)
        {
            if (!account.IsBot || account.PasswordHash != BotVerifierMarker)
                return AccountLoginOutcome.Fail("unavailable");
            return await AuthenticateBotAsync(attempt, account, ct).ConfigureAwait(false);
        }
        if (attempt.Password.Length == 0)
        {
            // A blank password on a human account must not succeed through a bot device binding,
            // even if the same key is also remembered on the account.
            if (IsBotDevicePreauthorised(attempt.Name, attempt.DeviceKeyId, attempt.DevicePublicKey))
                return AccountLoginOutcome.Fail("unavailable");
            // A remembered device counts only when both its key id and public key match, and an
            // empty key id never matches. Such a login does not store the device again and reports
            // Remembered as true.
            bool knownDevice = attempt.DeviceKeyId.Length > 0
                && account.Devices.Any(d => d.KeyId == attempt.DeviceKeyId
                                            && d.PublicKey == attempt.DevicePublicKey);
            return knownDevice
                ? await SucceedAsync(attempt, account.Name, registered: false, ct, rememberAgain: false).ConfigureAwait(false)
                : AccountLoginOutcome.Fail("password_required");
        }

        // An existing account with no stored hash takes the first password it is given, after
        // validation, and the login reports Registered.
        if (account.PasswordHash.Length == 0)
        {
            string? invalid = validatePassword(attempt.Password);
            if (invalid is not null)
                return AccountLoginOutcome.Fail(invalid);
            await store.SetPasswordHashAsync(account.Name, hash(attempt.Password), ct).ConfigureAwait(false);
            return await SucceedAsync(attempt, account.Name, registered: true, ct).ConfigureAwait(false);
        }
        if (!verify(attempt.Password, account.PasswordHash))
        {
            // A failed password stores the count read above plus one; a successful login resets it
            // to 0 in SucceedAsync.
            await store.RecordLoginAsync(account.Name, false,
                account.FailedLogins + 1, ct).ConfigureAwait(false);
            return AccountLoginOutcome.Fail("wrong_password");
        }
        return await SucceedAsync(attempt, account.Name, registered: false, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a successful login and, when the client asked to be remembered and sent a device key
    /// id, stores the device with its public key. Device-key logins pass rememberAgain false:
    /// nothing is stored and Remembered is reported true because the device is already known.
    /// </summary>
    private async Task<AccountLoginOutcome> SucceedAsync(
        AccountLoginAttempt attempt, string name, bool registered, CancellationToken ct,
        bool rememberAgain = true)
    {
        await store.RecordLoginAsync(name, true, 0, ct).ConfigureAwait(false);
        bool remembered = !rememberAgain;
        if (rememberAgain && attempt.Remember && attempt.DeviceKeyId.Length > 0)
        {
            await store.RememberDeviceAsync(
                name, attempt.DeviceKeyId, attempt.DevicePublicKey, ct).ConfigureAwait(false);
            remembered = true;
        }
        return new AccountLoginOutcome { Ok = true, Name = name, Registered = registered, Remembered = remembered };
    }

    /// <summary>
    /// Matches a plain or bot authorisation by device id only; an empty device id never matches,
    /// and an expired entry is removed.
    /// </summary>
    private bool IsPreauthorised(string name, string deviceKeyId)
    {
        lock (preauthorised)
        {
            if (!preauthorised.TryGetValue(name, out var entry))
                return false;
            if (entry.Expires <= Clock())
            {
                preauthorised.Remove(name);
                return false;
            }
            return deviceKeyId.Length > 0 && entry.Device == deviceKeyId;
        }
    }

    /// <summary>
    /// True for any unexpired authorisation with a non-empty device id, whether or not it carries a
    /// bot key.
    /// </summary>
    private bool HasBotPreauthorisation(string name)
    {
        lock (preauthorised)
        {
            if (!preauthorised.TryGetValue(name, out var entry))
                return false;
            if (entry.Expires <= Clock())
            {
                preauthorised.Remove(name);
                return false;
            }
            return entry.Device.Length > 0;
        }
    }

    /// <summary>
    /// Optional lookup that supplies a character id for an account with no characters; null or
    /// Guid.Empty leaves the roster empty.
    /// </summary>
    public Func<string, Guid?>? LegacyCharacterIdResolver { get; set; }

    /// <summary>
    /// Either resumes a stored selection or authenticates, then renames account-named characters
    /// and applies CharacterAction. A chosen character ends the flow; otherwise the reply lists the
    /// roster with a selection token, and Reason says why the requested action did not finish.
    /// </summary>
    public async Task<AccountLoginOutcome> LoginAsync(AccountLoginAttempt attempt, CancellationToken ct)
    {
        AccountLoginOutcome outcome;
        string token = attempt.SelectionToken ?? "";
        if (token.Length > 0)
        {
            lock (selections)
            {
                // A token is honoured only while unexpired and only for the same account (ignoring
                // case), device public key and session context it was issued for; any mismatch
                // reads as selection_expired.
                if (!selections.TryGetValue(token, out var selection)
                    || selection.Expires < Clock()
                    || !string.Equals(selection.Account, attempt.Name, StringComparison.OrdinalIgnoreCase)
                    || selection.Device != attempt.DevicePublicKey
                    || selection.Context != attempt.SessionContext)
                    return AccountLoginOutcome.Fail("selection_expired");
                outcome = selection.Login;
            }
            // The account is read again because it may have been blocked or turned into a bot
            // since the token was issued.
            PlayerAccountRecord? account = await store.FindAsync(outcome.Name, ct).ConfigureAwait(false);
            if (account is null || account.Blocked)
                return AccountLoginOutcome.Fail("blocked");
            if (account.IsBot || account.PasswordHash == BotVerifierMarker)
                return AccountLoginOutcome.Fail("selection_expired");
        }
        else
        {
            outcome = await AuthenticateAsync(attempt, ct).ConfigureAwait(false);
            if (!outcome.Ok)
                return outcome;
        }
        // Bots, stores without character support, and accounts admitted only by authorisation (no
        // stored record) get the authentication outcome back without a character.
        if (outcome.IsBot)
            return outcome;
        if (store is not IPlayerCharacterStore characters)
            return outcome;
        if (await store.FindAsync(outcome.Name, ct).ConfigureAwait(false) is null)
            return outcome;
        var roster = await characters.ListCharactersAsync(outcome.Name, ct).ConfigureAwait(false);
        // An empty roster is seeded from the legacy resolver with a character that keeps the
        // legacy id; if the roster is still empty after that, the login fails.
        if (roster.Characters.Length == 0)
        {
            var legacy = LegacyCharacterIdResolver?.Invoke(outcome.Name);
            if (legacy is not null && legacy.Value != Guid.Empty)
            {
                await characters.CreateCharacterAsync(outcome.Name,
                    DefaultDisplayName(outcome.Name, legacy.Value), new CharacterAppearance(), legacy.Value, ct).ConfigureAwait(false);
                roster = await characters.ListCharactersAsync(outcome.Name, ct).ConfigureAwait(false);
                if (roster.Characters.Length == 0)
                    return AccountLoginOutcome.Fail("legacy_character_unavailable");
            }
        }
        // The matches are copied to an array because roster is replaced after each rename. The new
        // name is derived from the character's own id, so renaming the same character again yields
        // the same name.
        foreach (var named in roster.Characters.Where(c => IsAccountName(c.DisplayName, outcome.Name)).ToArray())
        {
            // Account-named entries are renamed only when they carry a durable
            // character id; a failed rename fails the login rather than
            // exposing the account-named entry again.
            if (!Guid.TryParse(named.Id, out var namedId))
                continue;
            string replacement = DefaultDisplayName(
                outcome.Name, namedId);
            if (await characters.RenameAccountNamedCharacterAsync(
                    outcome.Name, named.Id, replacement, ct).ConfigureAwait(false) is null)
                return AccountLoginOutcome.Fail("character_rename_failed");
            roster = await characters.ListCharactersAsync(outcome.Name, ct).ConfigureAwait(false);
        }
        CharacterSummary? chosen = null;
        string action = attempt.CharacterAction ?? "";
        string reason = "";
        // create checks the trimmed name, the appearance and the limit, then lists the roster
        // again; it never selects the new character, so the reply is always another selection
        // list, with Reason empty on success.
        if (action == "create")
        {
            string displayName = (attempt.DisplayName ?? "").Trim();
            if (!ValidDisplayName(displayName) || IsAccountName(displayName, outcome.Name))
                reason = "invalid_character_name";
            else if (!CharacterAppearanceCatalog.IsValid(attempt.Appearance))
                reason = "invalid_appearance";
            else if (roster.Characters.Length >= roster.Limit)
                reason = "character_limit";
            else
            {
                CharacterSummary? created = await characters.CreateCharacterAsync(
                    outcome.Name, displayName, attempt.Appearance, Guid.Empty, ct).ConfigureAwait(false);
                if (created is null)
                    reason = "character_limit";
            }
            roster = await characters.ListCharactersAsync(outcome.Name, ct).ConfigureAwait(false);
        }
        else if (action == "select")
        {
            // select compares ids as parsed Guids, so case or format differences in the client's
            // id still match; an unparsable id gives character_not_owned.
            chosen = roster.Characters.FirstOrDefault(c =>
                Guid.TryParse(c.Id, out var a) && Guid.TryParse(attempt.CharacterId, out var b) && a == b);
            if (chosen is null) reason = "character_not_owned";
        }
        else if (action == "")
        {
            // No action picks the legacy default, else the first character, else creates one with
            // a random generated name if the limit allows; a limit of 0 or a failed creation gives
            // character_limit.
            chosen = roster.Characters.FirstOrDefault(c => c.LegacyDefault) ?? roster.Characters.FirstOrDefault();
            if (chosen is null && roster.Limit > 0)
                chosen = await characters.CreateCharacterAsync(outcome.Name,
                    DefaultDisplayName(outcome.Name, Guid.NewGuid()),
                    new CharacterAppearance(), Guid.Empty, ct).ConfigureAwait(false);
            if (chosen is null) reason = "character_limit";
        }
        else if (action != "list") reason = "invalid_character_action";

        // Choosing a character consumes the token so it cannot be replayed to pick a second one.
        if (chosen is not null)
        {
            if (token.Length > 0) lock (selections) selections.Remove(token);
            return new AccountLoginOutcome { Ok = true, Name = outcome.Name, Registered = outcome.Registered,
                Remembered = outcome.Remembered, CharacterId = chosen.Id, DisplayName = chosen.DisplayName,
                Appearance = chosen.Appearance };
        }
        // A resumed token keeps its original expiry; only a fresh authentication mints one from 32
        // random bytes (44 Base64 characters), stores it for ten minutes and purges expired tokens
        // at the same time.
        if (token.Length == 0)
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            token = Convert.ToBase64String(bytes);
            lock (selections)
            {
                foreach (string expired in selections.Where(p => p.Value.Expires < Clock()).Select(p => p.Key).ToArray())
                    selections.Remove(expired);
                selections[token] = new Selection { Account = outcome.Name, Device = attempt.DevicePublicKey,
                    Context = attempt.SessionContext, Expires = Clock().AddMinutes(10), Login = outcome };
            }
        }
        return new AccountLoginOutcome { Ok = true, Name = outcome.Name, Reason = reason,
            SelectionRequired = true, SelectionToken = token, Registered = outcome.Registered,
            Remembered = outcome.Remembered, CharacterLimit = roster.Limit, Characters = roster.Characters };
    }

    /// <summary>
    /// Admits a bot account only with a blank password, no remembered devices, no character action
    /// or id, and a live bot binding for the device. The binding is checked before the character
    /// lookup, passed to it as a callback and checked again at the end, and the account is re-read
    /// and compared field by field, so a change during the awaits fails the login.
    /// </summary>
    private async Task<AccountLoginOutcome> AuthenticateBotAsync(
        AccountLoginAttempt attempt, PlayerAccountRecord account, CancellationToken ct)
    {
        if (!string.Equals(account.Name, attempt.Name, StringComparison.OrdinalIgnoreCase)
            || account.Devices.Count != 0)
            return AccountLoginOutcome.Fail("unavailable");
        if (attempt.Password.Length != 0)
            return AccountLoginOutcome.Fail("wrong_password");
        if (!string.IsNullOrEmpty(attempt.CharacterAction) || !string.IsNullOrEmpty(attempt.CharacterId))
            return AccountLoginOutcome.Fail("invalid_character_action");
        if (!IsBotDevicePreauthorised(account.Name, attempt.DeviceKeyId, attempt.DevicePublicKey))
            return AccountLoginOutcome.Fail("password_required");
        if (store is not IBotCharacterIdentityStore bots || account.BotCharacterId == Guid.Empty)
            return AccountLoginOutcome.Fail("unavailable");
        CharacterSummary? character = await bots.FindBoundCharacterAsync(
            account.Name, account.BotCharacterId, attempt.DevicePublicKey,
            () => IsBotDevicePreauthorised(account.Name, attempt.DeviceKeyId, attempt.DevicePublicKey),
            ct).ConfigureAwait(false);
        // The returned character must have exactly the bound id and a non-blank name that is not
        // the account name.
        if (character is null
            || !Guid.TryParse(character.Id, out var id) || id != account.BotCharacterId
            || string.IsNullOrWhiteSpace(character.DisplayName)
            || IsAccountName(character.DisplayName, account.Name))
            return AccountLoginOutcome.Fail("unavailable");
        PlayerAccountRecord? confirmed =
            await store.FindAsync(account.Name, ct).ConfigureAwait(false);
        if (confirmed is null || confirmed.Blocked || !confirmed.IsBot
            || confirmed.Devices.Count != 0
            || !string.Equals(confirmed.Name, account.Name, StringComparison.OrdinalIgnoreCase)
            || confirmed.PasswordHash != BotVerifierMarker
            || confirmed.BotCharacterId != id)
            return AccountLoginOutcome.Fail("unavailable");
        if (!IsBotDevicePreauthorised(account.Name, attempt.DeviceKeyId, attempt.DevicePublicKey))
            return AccountLoginOutcome.Fail("password_required");
        return new AccountLoginOutcome
        {
            Ok = true, IsBot = true, Name = confirmed.Name,
            CharacterId = character.Id, DisplayName = character.DisplayName,
            Appearance = character.Appearance
        };
    }

    /// <summary>
    /// Compares after trimming and ignoring case, so " ann " matches account "Ann"; a null name
    /// counts as empty.
    /// </summary>
    private static bool IsAccountName(string? displayName, string account)
        => string.Equals((displayName ?? "").Trim(), account, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Seeds Random from the first four bytes of the Guid, so the same account and seed always give
    /// the same name; attempts alternate female and male names, starting with female.
    /// </summary>
    public static string DefaultDisplayName(string account, Guid seed)
    {
        // Retries until the generated name is valid and differs from the
        // account name.
        var r = new Random(BitConverter.ToInt32(seed.ToByteArray(), 0));
        for (int attempt = 0; ; attempt++)
        {
            string name = NameGenerator.Person(r, attempt % 2 == 0 ? Gender.Female : Gender.Male);
            if (ValidDisplayName(name) && !IsAccountName(name, account))
                return name;
        }
    }

    /// <summary>
    /// Accepts 3 to 30 characters of Unicode letters, digits, space, hyphen or underscore: "Jo Ann"
    /// passes, while "Jo" and "Ann!" fail.
    /// </summary>
    private static bool ValidDisplayName(string value)
    {
        if (value.Length < 3 || value.Length > 30)
            return false;
        foreach (char c in value)
            if (!char.IsLetterOrDigit(c) && c != ' ' && c != '-' && c != '_')
                return false;
        return true;
    }

    /// <summary>
    /// State behind one selection token: who may resume it, from which device and session context,
    /// until when, and the authentication outcome reused instead of checking the password again.
    /// </summary>
    private sealed class Selection
    {
        public DateTime Expires;
        public string Account = "";
        public string Device = "";
        public string Context = "";
        public AccountLoginOutcome Login = new();
    }
}
