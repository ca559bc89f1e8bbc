using System;
using System.Globalization;
using System.Linq;
using System.Text;
using forever.UnityLogger;

public enum ClientUpdateState { Unknown, Accepted, Rejected }

/// <summary>
/// Compares this client's netcode version with the versions the server accepts (BUILD_ACCEPTED:
/// UTF-8, comma-separated numbers). A rejected client may not log in until another server is chosen.
/// </summary>
public static class ClientUpdateCheck
{
    public static ClientUpdateState State { get; private set; }
    public static bool ServerRejected => State == ClientUpdateState.Rejected;
    public static bool LoginBlocked => ServerRejected;

    public static void ReportServerMismatch(byte[] payload)
    {
        var accepted = Encoding.UTF8.GetString(payload ?? Array.Empty<byte>())
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(v => int.TryParse(v.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : -1);
        State = accepted.Contains(ClientVersionInfo.NetcodeVersion) ? ClientUpdateState.Accepted : ClientUpdateState.Rejected;
        if (ServerRejected)
            UnityLogger.Error("[ClientUpdateCheck] Server does not accept netcode " + ClientVersionInfo.NetcodeVersion + "; client update required.");
    }

    /// <summary>A newly chosen server is checked afresh.</summary>
    public static void Recheck() => State = ClientUpdateState.Unknown;
}
