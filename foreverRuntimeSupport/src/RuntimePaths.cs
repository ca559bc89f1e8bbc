using System;
using System.IO;

namespace forever.RuntimeSupport;

/// <summary>Command-line options, the client's configuration files and the asset host in use.</summary>
public static class RuntimePaths
{
    /// <summary>The asset URL of the profile chosen at startup.</summary>
    public static string FallbackAssetUrl { get; set; }
    /// <summary>The asset URL chosen later in the session; wins over FallbackAssetUrl.</summary>
    public static string SelectedAssetUrl { get; set; }

    /// <summary>The argument after <paramref name="name"/> (case-insensitive); "" for a trailing flag, null when absent.</summary>
    public static string Option(string[] args, string name)
    {
        if (args == null) return null;
        for (int i = 0; i < args.Length; i++)
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return i + 1 < args.Length ? args[i + 1] : "";
        return null;
    }

    public static Uri AssetBaseUri()
    {
        var url = SelectedAssetUrl ?? FallbackAssetUrl;
        if (url == null) throw new InvalidOperationException("No asset URL selected.");
        return ValidateAssetUri(url);
    }

    /// <summary>The asset server that runs beside a game server host.</summary>
    public static string AssetUrlForHost(string host)
        => new UriBuilder(Uri.UriSchemeHttp, host.Trim(), 5080, "/a/b/").Uri.AbsoluteUri;

    /// <summary>An absolute http(s) URL, as a base (trailing slash); ArgumentException otherwise.</summary>
    public static Uri ValidateAssetUri(string url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException($"Asset URL '{url}' is not an absolute http(s) URL.");
        return uri.AbsolutePath.EndsWith("/") ? uri : new Uri(uri.AbsoluteUri + "/");
    }

    public static string ConfigurationDirectory()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "forever");

    public static string PlayerSettingsPath()
        => Option(Environment.GetCommandLineArgs(), "-playerSettingsPath")
           ?? Environment.GetEnvironmentVariable("FOREVER_PLAYER_SETTINGS_PATH")
           ?? Path.Combine(ConfigurationDirectory(), "player-settings.json");
}
