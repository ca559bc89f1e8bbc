/*
 * Decides which server environment the client uses and records how connecting to it went. The
 * first read of Active or IsExplicit runs EnsureInitialized, which builds the active profile from
 * command-line options and environment variables, defaults to Test, and publishes the profile's
 * asset URL to RuntimePaths. Select later swaps the active profile and asset URL and triggers an
 * update recheck. TryConnect walks the addresses from NetworkingDefaults.ResolveAll and logs each
 * outcome into a shared attempts list. AutomaticFallback and TryLocalAssetFallback redirect to the
 * local server or the local asset host only when the operator made no explicit choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using forever.RuntimeSupport;

// The three server environments the client can talk to.
public sealed class ServerProfile
{
    /// <summary>
    /// Matched case-insensitively and after trimming by Find.
    /// </summary>
    public string Key { get; }
    public string Label { get; }
    public string Host { get; }
    public int Port { get; }
    public string AssetUrl { get; }

    public ServerProfile(string key, string label, string host, int port, string assetUrl)
    {
        Key = key;
        Label = label;
        Host = host;
        Port = port;
        // Stored as the absolute URI string of the Uri returned by RuntimePaths.ValidateAssetUri,
        // not as the raw argument.
        AssetUrl = RuntimePaths.ValidateAssetUri(assetUrl).AbsoluteUri;
    }

    public override string ToString() => $"{Label} ({Host}:{Port}, assets {AssetUrl})";
}

public static class ServerProfiles
{
    private const string LocalAssetUrl = "http://127.0.0.1:5080/a/b/";

    // Localhost server.
    public static readonly ServerProfile Local = new ServerProfile(
        "local", "Localhost", "localhost", 27017, "http://127.0.0.1:5080/a/b/");

    public static readonly ServerProfile Test = new ServerProfile(
        "test", "Dev/Test", "test-server.example", 27017, RuntimePaths.AssetUrlForHost("test-server.example"));

    public static readonly ServerProfile Live = new ServerProfile(
        "live", "Live", "live-server.example", 27017, RuntimePaths.AssetUrlForHost("live-server.example"));

    /// <summary>
    /// Static initializers run in textual order, so Local, Test and Live are already set here.
    /// Moving this line above them would fill the array with nulls.
    /// </summary>
    public static readonly ServerProfile[] All = { Local, Test, Live };

    /// <summary>
    /// Shared by every TryConnect call and kept until ClearAttempts is called.
    /// </summary>
    private static readonly List<string> attempts = new List<string>();

    /// <summary>
    /// A null value means initialization has not run yet; the public properties and Select check it
    /// through EnsureInitialized.
    /// </summary>
    private static ServerProfile active;
    private static bool explicitSelection;
    /// <summary>
    /// Lets the local asset fallback happen at most once per selected profile; Select resets it.
    /// </summary>
    private static bool assetFallbackUsed;

    public static ServerProfile Active { get { EnsureInitialized(); return active; } }

    // True when the operator explicitly chose a profile/host (flag, environment, Select).
    public static bool IsExplicit { get { EnsureInitialized(); return explicitSelection; } }

    /// <summary>
    /// Returns null for a null, blank or unknown key.
    /// </summary>
    public static ServerProfile Find(string key)
        => All.FirstOrDefault(p => string.Equals(p.Key, key?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static void EnsureInitialized()
    {
        if (active != null) return;

        var args = Environment.GetCommandLineArgs();
        // For each setting, the command-line option wins over the environment variable.
        var profileKey = RuntimePaths.Option(args, "-serverProfile") ?? Environment.GetEnvironmentVariable("FOREVER_SERVER_PROFILE");
        var profile = Test;
        if (!string.IsNullOrWhiteSpace(profileKey))
            profile = Find(profileKey) ?? throw new ArgumentException($"Unknown server profile '{profileKey}' (local, test, live).");

        var host = RuntimePaths.Option(args, "-serverHost") ?? Environment.GetEnvironmentVariable("FOREVER_SERVER_HOST");
        var port = RuntimePaths.Option(args, "-serverPort") ?? Environment.GetEnvironmentVariable("FOREVER_SERVER_PORT");
        var assetUrl = RuntimePaths.Option(args, "-assetBundleBaseUrl") ?? Environment.GetEnvironmentVariable("FOREVER_ASSET_BUNDLE_URL");

        // Only null is tested, so even an empty option value counts as an explicit choice.
        explicitSelection = profileKey != null || host != null || port != null || assetUrl != null;

        // Any override replaces the profile with a "custom" one. For example, only -serverPort
        // 4000 on the default gives host test-server.example, port 4000 and Test's asset URL. Only
        // -serverHost other.example keeps port 27017 and derives the asset URL from other.example.
        if (host != null || port != null || assetUrl != null)
        {
            // A blank host keeps the profile's host. Because host is still non-null, the asset URL
            // is then derived from that profile host.
            var h = string.IsNullOrWhiteSpace(host) ? profile.Host : host.Trim();
            var p = port == null ? profile.Port : ParsePort(port);
            profile = new ServerProfile("custom", "Custom", h, p, assetUrl ?? (host != null ? RuntimePaths.AssetUrlForHost(h) : profile.AssetUrl));
        }

        active = profile;
        // Only initialization writes FallbackAssetUrl; Select writes SelectedAssetUrl instead.
        RuntimePaths.FallbackAssetUrl = profile.AssetUrl;
    }

    public static int ParsePort(string value)
    {
        // " 8080 " parses to 8080. "0", "70000", "abc" or null throw.
        if (!int.TryParse(value?.Trim(), out var parsed) || parsed < 1 || parsed > 65535)
            throw new ArgumentException("Server port must be between 1 and 65535.");
        return parsed;
    }

    // Promote another profile's asset URL to the session override. byUser marks
    // an explicit choice so the automatic local fallback stands down.
    public static void Select(ServerProfile profile, bool byUser)
    {
        // Initializing first stops a later lazy initialization from overwriting the profile chosen
        // here.
        EnsureInitialized();
        active = profile ?? throw new ArgumentNullException(nameof(profile));
        RuntimePaths.SelectedAssetUrl = profile.AssetUrl;
        if (byUser) explicitSelection = true;
        // A newly selected profile may use the local asset fallback once again.
        assetFallbackUsed = false;
        forever.UnityLogger.UnityLogger.Info("[SERVER] selected " + profile);
        ClientUpdateCheck.Recheck();
    }

    // Profile to try when the chosen profile is down: the local server of a
    // non-explicit run. An explicit operator choice always fails hard.
    public static ServerProfile AutomaticFallback => !IsExplicit && Active != Local ? Local : null;

    // Log of every endpoint tried and why it was or was not chosen.
    public static IReadOnlyList<string> Attempts => attempts;

    public static void ClearAttempts() => attempts.Clear();

    // Connect to each resolved address of `profile` in turn and record which
    // endpoint answered or why each one failed.
    public static bool TryConnect(ServerProfile profile, bool showServerSelectionOnFailure = false)
    {
        // Only SocketException, ArgumentException and InvalidOperationException are caught; any
        // other exception propagates to the caller.
        List<IPEndPoint> endpoints;
        try
        {
            endpoints = NetworkingDefaults.ResolveAll(profile.Host, profile.Port);
        }
        catch (Exception ex) when (ex is SocketException || ex is ArgumentException || ex is InvalidOperationException)
        {
            Record($"{profile.Label}: {profile.Host} → DNS-Auflösung fehlgeschlagen ({ex.Message})");
            if (showServerSelectionOnFailure) UnitySceneManager.EnterState(ForeverGameState.AskForServerIP);
            return false;
        }

        for (var i = 0; i < endpoints.Count; i++)
        {
            var endpoint = endpoints[i];
            // Only the last endpoint passes the prompt flag on, so the server-selection prompt can
            // appear at most once, after every address has failed.
            var last = i == endpoints.Count - 1;
            if (GameClient.Connect(endpoint, 0, showServerSelectionOnFailure && last))
            {
                Record($"{profile.Label}: {profile.Host} → {endpoint} TCP (Spielserver): verbunden");
                return true;
            }

            // Read right after the failed Connect, so it describes this endpoint's failure when
            // the client exists.
            var error = GameClient.NetworkClient?.LastError ?? "unbekannter Fehler";
            Record($"{profile.Label}: {profile.Host} → {endpoint} TCP (Spielserver): {error}");
        }

        // Reached only after every resolved endpoint has failed.
        return false;
    }

    /// <summary>
    /// Each entry goes both to the Attempts list and to the warning log.
    /// </summary>
    private static void Record(string line)
    {
        attempts.Add(line);
        forever.UnityLogger.UnityLogger.Warn("[SERVER] " + line);
    }

    /// <summary>
    /// Resolves a single address through NetworkingDefaults.Resolve, so IPv6 is preferred. Failures
    /// come back as an error text instead of being written to Attempts.
    /// </summary>
    public static bool TryResolve(ServerProfile profile, out IPEndPoint endpoint, out string error)
    {
        endpoint = null;
        error = null;
        try
        {
            endpoint = NetworkingDefaults.Resolve(profile.Host, profile.Port);
            return true;
        }
        catch (Exception ex) when (ex is SocketException || ex is ArgumentException || ex is InvalidOperationException)
        {
            error = $"{profile.Host} could not be resolved ({ex.Message})";
            return false;
        }
    }

    // Asset host down while the game server answers: when the game server
    // address is this machine, continue with assets from the local asset
    // server. Explicit operator-chosen asset hosts are respected.
    public static bool TryLocalAssetFallback(string failure)
    {
        // Applies only once per selection, only without an explicit asset URL, and only for
        // failures whose message begins with this exact prefix (ordinal comparison).
        if (assetFallbackUsed ||
            IsExplicitAssetUrl() ||
            failure == null || !failure.StartsWith("Asset release index download failed: ", StringComparison.Ordinal))
            return false;

        var asset = RuntimePaths.AssetBaseUri();
        // An asset host that is already loopback leaves no local alternative to switch to.
        if (asset.IsLoopback)
            return false;

        var server = GameClient.NetworkClient?.ServerEndpoint;
        // Requires a known game-server endpoint that belongs to this machine.
        if (server == null || !IsLocalAddress(server.Address))
            return false;

        assetFallbackUsed = true;
        // Overrides only the asset URL; Active keeps reporting the original profile.
        RuntimePaths.SelectedAssetUrl = LocalAssetUrl;
        forever.UnityLogger.UnityLogger.Warn($"[SERVER] asset host {asset} unreachable; the server runs on this machine, using {LocalAssetUrl}.");
        return true;
    }

    /// <summary>
    /// Re-reads the arguments and environment each time rather than using explicitSelection, so
    /// choosing only a profile or host does not block the asset fallback.
    /// </summary>
    private static bool IsExplicitAssetUrl()
        => RuntimePaths.Option(Environment.GetCommandLineArgs(), "-assetBundleBaseUrl") != null ||
           Environment.GetEnvironmentVariable("FOREVER_ASSET_BUNDLE_URL") != null;

    public static bool IsLocalAddress(IPAddress address)
    {
        if (address == null)
            return false;
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address))
            return true;
        try
        {
            // Compares against every unicast address on every interface, with mapped addresses
            // normalized the same way.
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .Any(a => (a.Address.IsIPv4MappedToIPv6 ? a.Address.MapToIPv4() : a.Address).Equals(address));
        }
        catch (NetworkInformationException)
        {
            // If interfaces cannot be enumerated, the address is treated as not local.
            return false;
        }
    }
}
