/*
 * Supplies the client's connection defaults and turns host names into IP endpoints. The server
 * host and port are read from ServerProfiles.Active on every access, so the endpoint always
 * follows whichever profile is active at that moment. Resolve returns a single address and tries
 * IPv6 before IPv4 when the machine can open an IPv6 socket. ResolveAll returns every distinct
 * address, with IPv4 first. Both skip DNS for IP literals and "localhost", and both throw
 * InvalidOperationException when nothing resolves. IsIPv6Supported gates the IPv6 path in both.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using forever.RuntimeSupport;

public static class NetworkingDefaults
{
    public const string PRIMARY_TCP_CONNECT_SERVER_HOSTNAME = "test-server.example";

    public const uint AssetBundleRootCRC = 2267330794;

    /// <summary>
    /// Rebuilt from RuntimePaths on each read and never cached, so it reflects any asset URL change
    /// made later in the session.
    /// </summary>
    public static string ASSET_BUNDLE_BASEURL => RuntimePaths.AssetBaseUri().ToString();

    public static string ServerHostname => ServerProfiles.Active.Host;
    public static int ServerPort => ServerProfiles.Active.Port;

    /// <summary>
    /// Runs a DNS lookup on every read, so each access can block and can throw when the active host
    /// does not resolve.
    /// </summary>
    public static IPEndPoint PrimaryTcpConnectServerIPEndPoint => Resolve(ServerHostname, ServerPort);

    public const int TCP_SERVER_PORT = 27017;
    public const int UDP_CLIENT_PORT = 0;

    // Returns an IPEndPoint for the given hostname. Prefers IPv6 when available.
    public static IPEndPoint Resolve(string hostname, int port)
    {
        // Fast-path for literal IPs
        if (IPAddress.TryParse(hostname, out var literal))
            return new IPEndPoint(literal, port);

        // Here "localhost" becomes only the IPv4 loopback, whereas ResolveAll yields both the IPv4
        // and the IPv6 loopback.
        if (hostname.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return new IPEndPoint(IPAddress.Loopback, port);

        // IPv4 is looked up only when no IPv6 address was found. A host with both AAAA and A
        // records therefore yields its IPv6 address when IPv6 works. A host with only A records
        // costs two separate DNS queries, one per helper.
        var ipv6 = IsIPv6Supported() ? ResolveIPv6(hostname) : null;
        var ipv4 = ipv6 == null ? ResolveIPv4(hostname) : null;
        var ip = ipv6 ?? ipv4;

        if (ip == null)
            throw new InvalidOperationException("Unable to resolve hostname for either IPv6 or IPv4.");

        return new IPEndPoint(ip, port);
    }

    // Every resolved address: IPv4 first, then IPv6.
    public static System.Collections.Generic.List<IPEndPoint> ResolveAll(string hostname, int port)
    {
        var endpoints = new System.Collections.Generic.List<IPEndPoint>();

        if (IPAddress.TryParse(hostname, out var literal))
        {
            endpoints.Add(new IPEndPoint(literal, port));
            return endpoints;
        }

        // Dns.GetHostAddresses may throw SocketException; the callers in ServerProfiles catch that
        // type.
        var addresses = hostname.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            ? new[] { IPAddress.Loopback, IPAddress.IPv6Loopback }
            : Dns.GetHostAddresses(hostname);

        // The fixed family order puts IPv4 endpoints ahead of IPv6 ones whatever order DNS
        // returns. For example, DNS answering [v6, v4] produces [v4, v6].
        foreach (AddressFamily family in new[] { AddressFamily.InterNetwork, AddressFamily.InterNetworkV6 })
        {
            if (family == AddressFamily.InterNetworkV6 && !IsIPv6Supported())
                continue;

            foreach (var address in addresses)
            {
                // Duplicate addresses in the DNS answer collapse into one endpoint.
                if (address.AddressFamily == family && !endpoints.Exists(e => e.Address.Equals(address)))
                    endpoints.Add(new IPEndPoint(address, port));
            }
        }

        // Also reached when IPv6 is unavailable and the host has only IPv6 records.
        if (endpoints.Count == 0)
            throw new InvalidOperationException("Unable to resolve hostname for either IPv6 or IPv4.");

        return endpoints;
    }

    // Resolve preferring IPv6. Returns null if no IPv6 address is available.
    public static IPAddress ResolveIPv6(string hostname)
    {
        var addresses = Dns.GetHostAddresses(hostname);
        foreach (var addr in addresses)
        {
            if (addr.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return addr;
            }
        }
        return null;
    }

    // Resolve preferring IPv4. Returns null if no IPv4 address is available.
    public static IPAddress ResolveIPv4(string hostname)
    {
        var addresses = Dns.GetHostAddresses(hostname);
        foreach (var addr in addresses)
        {
            if (addr.AddressFamily == AddressFamily.InterNetwork)
            {
                return addr;
            }
        }
        return null;
    }

    // Find a local IPv6 address of the first active IPv6-capable interface.
    // Returns the loopback address if none found.
    public static string GetLocalIPv6Address()
    {
        try
        {
            // Only the first interface that is up and IPv6-capable is examined. If that interface
            // has no IPv6 unicast address, no other interface is tried and the result is "::1".
            var host = System.Net.NetworkInformation.NetworkInterface
                .GetAllNetworkInterfaces()
                .FirstOrDefault(ni => ni.Supports(System.Net.NetworkInformation.NetworkInterfaceComponent.IPv6)
                                     && ni.OperationalStatus == OperationalStatus.Up);
            if (host != null)
            {
                var addr = host.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(addr => addr.Address.AddressFamily == AddressFamily.InterNetworkV6);
                if (addr != null)
                    return addr.Address.ToString();
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged to the console and falls through to the loopback result.
            Console.WriteLine($"Error getting local IPv6 address: {ex.Message}");
        }

        return "::1";
    }

    // Quick check if the system can create an IPv6 socket.
    public static bool IsIPv6Supported()
    {
        try
        {
            var socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket sends nothing. It only asks the OS to route to ::1, so an
            // exception here means IPv6 is unusable.
            socket.Connect("::1", 1);
            socket.Close();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
