/*
 * Keeps accounts, devices and characters in two case-insensitive dictionaries, each guarded by
 * locking that dictionary, and implements the same account and character operations without any
 * I/O. Results are returned as completed tasks. Account reads return copies, while character
 * summaries are stored and handed out as the same objects. Block, ClearPassword, RegistrationOpen
 * and the character limit properties let the owner set up state directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using forever.RuntimeSupport;

namespace forever.Goap.Authority;

public sealed class InMemoryAccountStore : IPlayerAccountStore, IPlayerCharacterStore
{
    /// <summary>
    /// Keyed case-insensitively, so "Alice" and "alice" are one account.
    /// </summary>
    private readonly Dictionary<string, PlayerAccountRecord> accounts = new(StringComparer.OrdinalIgnoreCase);
    public bool RegistrationOpen { get; set; } = true;

    public Task<PlayerAccountRecord?> FindAsync(string name, CancellationToken ct)
    {
        lock (accounts)
        {
            // A copy is returned so callers cannot change stored account fields or the device list
            // outside the lock.
            if (!accounts.TryGetValue(name, out var account)) return Task.FromResult<PlayerAccountRecord?>(null);
            var copy = new PlayerAccountRecord
            {
                Name = account.Name, PasswordHash = account.PasswordHash, Blocked = account.Blocked, IsBot = account.IsBot,
                BotCharacterId = account.BotCharacterId, FailedLogins = account.FailedLogins
            };
            copy.Devices.AddRange(account.Devices.Select(d => new PlayerDeviceRecord { KeyId = d.KeyId, PublicKey = d.PublicKey }));
            return Task.FromResult<PlayerAccountRecord?>(copy);
        }
    }

    public Task<bool> RegistrationOpenAsync(CancellationToken ct) => Task.FromResult(RegistrationOpen);

    public Task<bool> CreateAsync(string name, string passwordHash, CancellationToken ct)
    {
        lock (accounts)
        {
            // The check and insert happen under one lock, so of two concurrent creates of one name
            // exactly one returns true.
            if (accounts.ContainsKey(name)) return Task.FromResult(false);
            accounts[name] = new PlayerAccountRecord { Name = name, PasswordHash = passwordHash };
            return Task.FromResult(true);
        }
    }

    public Task SetPasswordHashAsync(string name, string passwordHash, CancellationToken ct)
    {
        lock (accounts) if (accounts.TryGetValue(name, out var a)) a.PasswordHash = passwordHash;
        return Task.CompletedTask;
    }

    public Task RecordLoginAsync(string name, bool success, int failedLogins, CancellationToken ct)
    {
        // Only the counter is kept; login timestamps are not tracked here.
        lock (accounts) if (accounts.TryGetValue(name, out var a)) a.FailedLogins = success ? 0 : failedLogins;
        return Task.CompletedTask;
    }

    public Task RememberDeviceAsync(string name, string keyId, string publicKey, CancellationToken ct)
    {
        // A key id already present keeps its first public key; a later key for the same id is
        // ignored.
        lock (accounts)
            if (accounts.TryGetValue(name, out var a) && a.Devices.All(d => d.KeyId != keyId))
                a.Devices.Add(new PlayerDeviceRecord { KeyId = keyId, PublicKey = publicKey });
        return Task.CompletedTask;
    }

    public void Block(string name) { lock (accounts) if (accounts.TryGetValue(name, out var a)) a.Blocked = true; }
    public void ClearPassword(string name) { lock (accounts) if (accounts.TryGetValue(name, out var a)) a.PasswordHash = ""; }

    private readonly Dictionary<string, List<CharacterSummary>> characters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used when an account has no entry in CharacterLimitOverrides; with an override of 2 for
    /// "alice", her third ordinary creation returns null.
    /// </summary>
    public int DefaultCharacterLimit { get; set; } = 5;
    public Dictionary<string, int> CharacterLimitOverrides { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Task<CharacterRoster> ListCharactersAsync(string account, CancellationToken ct)
    {
        lock (characters)
            return Task.FromResult(new CharacterRoster
            {
                Limit = CharacterLimitOverrides.TryGetValue(account, out var limit) ? limit : DefaultCharacterLimit,
                Characters = characters.TryGetValue(account, out var list) ? list.ToArray() : Array.Empty<CharacterSummary>()
            });
    }

    public Task<CharacterSummary?> CreateCharacterAsync(string account, string displayName, CharacterAppearance appearance, Guid legacyId, CancellationToken ct)
    {
        lock (characters)
        {
            // The list is created on first use, so an empty list can exist after a refused
            // creation.
            if (!characters.TryGetValue(account, out var list)) characters[account] = list = new List<CharacterSummary>();
            var limit = CharacterLimitOverrides.TryGetValue(account, out var value) ? value : DefaultCharacterLimit;
            if (legacyId == Guid.Empty && list.Count >= limit) return Task.FromResult<CharacterSummary?>(null);
            // A legacy character may only be the account's first; ordinary ones are limited by
            // count, and legacy creation ignores the limit.
            if (legacyId != Guid.Empty && list.Count > 0) return Task.FromResult<CharacterSummary?>(null);
            var created = new CharacterSummary
            {
                Id = (legacyId == Guid.Empty ? Guid.NewGuid() : legacyId).ToString(), DisplayName = displayName,
                CreatedAt = DateTime.UtcNow, LegacyDefault = legacyId != Guid.Empty, Appearance = appearance
            };
            list.Add(created);
            return Task.FromResult<CharacterSummary?>(created);
        }
    }

    public Task<CharacterSummary?> RenameAccountNamedCharacterAsync(string account, string id,
        string displayName, CancellationToken ct)
    {
        lock (characters)
        {
            // The id is looked up only within the given account's list, so one account cannot
            // rename another's character.
            var character = characters.TryGetValue(account, out var list)
                ? list.FirstOrDefault(c => c.Id == id) : null;
            if (character == null || !string.Equals(character.DisplayName, account, StringComparison.Ordinal) ||
                string.Equals(displayName, account, StringComparison.Ordinal)) return Task.FromResult<CharacterSummary?>(null);
            // The stored summary is changed in place, so arrays from earlier ListCharactersAsync
            // calls show the new name.
            character.DisplayName = displayName;
            return Task.FromResult<CharacterSummary?>(character);
        }
    }
}
