using System;
using System.Threading;
using System.Threading.Tasks;
using forever.RuntimeSupport;

namespace forever.Goap.Authority;

/// <summary>Player accounts and their remembered devices (InMemoryAccountStore, BusinessCentralAccountStore).</summary>
public interface IPlayerAccountStore
{
    Task<PlayerAccountRecord?> FindAsync(string name, CancellationToken ct);
    Task<bool> RegistrationOpenAsync(CancellationToken ct);
    /// <summary>False when the name is already taken.</summary>
    Task<bool> CreateAsync(string name, string passwordHash, CancellationToken ct);
    Task SetPasswordHashAsync(string name, string passwordHash, CancellationToken ct);
    Task RecordLoginAsync(string name, bool success, int failedLogins, CancellationToken ct);
    Task RememberDeviceAsync(string name, string keyId, string publicKey, CancellationToken ct);
}

/// <summary>An account's character roster.</summary>
public interface IPlayerCharacterStore
{
    Task<CharacterRoster> ListCharactersAsync(string account, CancellationToken ct);
    /// <summary>Null when refused; a non-empty legacyId becomes the id of the account's legacy default character.</summary>
    Task<CharacterSummary?> CreateCharacterAsync(string account, string displayName, CharacterAppearance appearance, Guid legacyId, CancellationToken ct);
    Task<CharacterSummary?> RenameAccountNamedCharacterAsync(string account, string id, string displayName, CancellationToken ct);
}

/// <summary>Resolves the character a bot account is bound to, for a device key that is still authorised.</summary>
public interface IBotCharacterIdentityStore
{
    Task<CharacterSummary?> FindBoundCharacterAsync(string account, Guid characterId, string publicKey, Func<bool> isStillAuthorised, CancellationToken ct);
}

/// <summary>Where FeedbackAuthority stores reports and reads an account's history; one instance per request.</summary>
public interface IFeedbackStorage : IDisposable
{
    Task CreateAsync(string account, FeedbackSubmission submission, DateTime receivedAt, Guid serverRunId, string settingsVersion, CancellationToken ct);
    Task<FeedbackHistoryResponse> ListOwnAsync(string account, FeedbackHistoryRequest request, CancellationToken ct);
}
