/*
 * Plain data carriers for one login request and its result, holding password, device key,
 * character choice and selection token on the way in and status, roster and chosen character on
 * the way out.
 */
using System;
using System.Security.Cryptography;
using forever.RuntimeSupport;

namespace forever.Goap.Authority;

public sealed class AccountLoginAttempt
{
    public string Name { get; set; } = "";
    public string Password { get; set; } = "";
    public string DevicePublicKey { get; set; } = "";
    public string DeviceKeyId { get; set; } = "";
    public bool Remember { get; set; }
    public string CharacterAction { get; set; } = "";
    public string CharacterId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public CharacterAppearance Appearance { get; set; } = new();
    public string SelectionToken { get; set; } = "";
    public string SessionContext { get; set; } = "";
}

public sealed class AccountLoginOutcome
{
    public bool Ok { get; set; }
    public bool SelectionRequired { get; set; }
    public bool Registered { get; set; }
    public bool Remembered { get; set; }
    public bool IsBot { get; set; }
    public string SelectionToken { get; set; } = "";
    public int CharacterLimit { get; set; }
    public CharacterSummary[] Characters { get; set; } = Array.Empty<CharacterSummary>();
    public string CharacterId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public CharacterAppearance Appearance { get; set; } = new();
    public string Reason { get; set; } = "";
    /// <summary>
    /// Sets only Reason; Ok stays false and every other field keeps its empty default.
    /// </summary>
    public static AccountLoginOutcome Fail(string reason) => new()
    {
        Reason = reason
    };
    /// <summary>
    /// Defaults to empty and is not set by Fail.
    /// </summary>
    public string Name { get; set; } = "";
}
