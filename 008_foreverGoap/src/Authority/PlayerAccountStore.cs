/*
 * Plain mutable records for a player account and the device keys listed under it; they hold data
 * only and contain no logic.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace forever.Goap.Authority;

public sealed class PlayerDeviceRecord
{
    /// <summary>
    /// Strings start empty rather than null, so a freshly built record never holds null text.
    /// </summary>
    public string KeyId { get; set; } = "";
    public string PublicKey { get; set; } = "";
}

public sealed class PlayerAccountRecord
{
    public const string BotPasswordMarker = "!forever-bot-v1!";

    public string Name { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public bool Blocked { get; set; }
    public bool IsBot { get; set; }
    public Guid BotCharacterId { get; set; }
    public int FailedLogins { get; set; }
    /// <summary>
    /// Get-only, so the list object is fixed, though callers may add or remove devices.
    /// </summary>
    public List<PlayerDeviceRecord> Devices { get; } = new();
}
