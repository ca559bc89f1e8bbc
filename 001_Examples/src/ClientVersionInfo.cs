using UnityEngine;

/// <summary>The client build's version and the network protocol revision it speaks.</summary>
public static class ClientVersionInfo
{
    public const int NetcodeVersion = 1;

    public static string ClientVersion => Application.version;
}
