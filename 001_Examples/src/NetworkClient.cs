/*
 * Keeps one TCP connection to a game server and, once the server announces a session, a UDP socket
 * that exchanges datagrams with that server. Start connects and spawns a background thread that
 * reads framed packets. Each packet, from TCP or from the UDP callback, is decoded, filtered by
 * transport and handled under a lock. Session packets are acted on here and then forwarded,
 * path-MTU probes are answered here and not forwarded, and every other packet is raised through
 * NetworkPacketReceived. Send stamps the session ID and a rising sequence number, and losing the
 * TCP link tears down UDP, raises ConnectionLost and returns the scene to server-address entry.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using forever.Networking;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Networking.UdpServer;
using forever.RuntimeSupport;
using forever.UnityLogger;
using UnityEngine;

public class NetworkClient
{
    /// <summary>
    /// The sockets and both server endpoints are static, so they are shared by all NetworkClient
    /// instances, and the constructor overwrites tcpServerEndPoint for all of them.
    /// </summary>
    private static TcpClient tcpClient;
    private static UdpServer udpClient;
    private static IPEndPoint tcpServerEndPoint;
    private static IPEndPoint udpServerEndPoint;

    private int udpClientPort = 27019;
    private readonly object processLock = new object();
    private readonly object tcpSendLock = new object();
    /// <summary>
    /// Volatile because the TCP receive thread, the UDP callback and callers of Send and Stop all
    /// read these flags.
    /// </summary>
    private volatile bool stopping, logoutRequested, hasSession;
    /// <summary>
    /// Starts at 0 and is incremented once for each packet sent through Send and for each MTU
    /// report.
    /// </summary>
    private int sequenceNo;
    /// <summary>
    /// Largest path MTU already reported; only a larger probe value triggers a new report.
    /// </summary>
    private int reportedPathMtu;

    public event EventHandler<NetworkPacketReceivedEventArgs> NetworkPacketReceived;
    public event Action ConnectionLost;
    public bool HasSession => hasSession && !stopping;
    public int SessionID { get; private set; }
    public IPEndPoint ServerEndpoint => tcpServerEndPoint;

    public NetworkClient(IPEndPoint tcpServerEndpoint, int udpClientPort)
    {
        NetworkClient.tcpServerEndPoint = tcpServerEndpoint;
        this.udpClientPort = udpClientPort;
    }
    public string LastError { get; private set; }

    /// <summary>
    /// Returns false with LastError set when the connect fails. The receive thread starts only
    /// after the connection exists, so TcpReceiveLoop can read the stream at once.
    /// </summary>
    public bool Start()
    {
        LastError = null;
        tcpClient = new TcpClient(tcpServerEndPoint.AddressFamily);
        try
        {
            tcpClient.Connect(tcpServerEndPoint);
            tcpClient.NoDelay = true;
            new System.Threading.Thread(TcpReceiveLoop) { IsBackground = true, Name = "NetworkClient TCP receive" }.Start();
            UnityLogger.Verbose("[NETCLIENT] [TCP] connected to server " + tcpServerEndPoint);
        }
        catch (SocketException e)
        {
            LastError = $"{e.SocketErrorCode}: {e.Message}";
            UnityLogger.Warn($"[NETCLIENT] [TCP] Server {tcpServerEndPoint} not reachable ({e.SocketErrorCode}). " +
                             "Check that the server is running and reports '[UGS] Network ready', and that TCP/UDP ports are open.");
            return false;
        }
        catch (Exception e)
        {
            LastError = e.GetType().Name + ": " + e.Message;
            UnityLogger.Exception(e);
            return false;
        }

        return true;
    }

    public void Stop()
    {
        // stopping is set before the socket is closed. The receive loop, which fails when the
        // socket closes, then returns quietly instead of raising ConnectionLost and changing the
        // scene.
        stopping = true;
        hasSession = false;
        tcpClient?.Close();
        StopUdp();
    }

    private static void StopUdp()
    {
        // The endpoint is cleared first so OnUdpDataReceived drops any datagram that arrives while
        // the socket is stopping.
        udpServerEndPoint = null;
        udpClient?.Stop();
        udpClient = null;
    }

    private void TcpReceiveLoop()
    {
        try
        {
            var stream = tcpClient.GetStream();
            byte[] data;
            // ReadFrame returns null when the stream ends cleanly, which ends the loop without an
            // exception.
            while ((data = PacketFraming.ReadFrame(stream)) != null)
                HandleIncomingBytes(data, "TCP");
            UnityLogger.Info("[NETCLIENT] [TCP] Server disconnected (clean).");
        }
        catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException || e is System.IO.InvalidDataException)
        {
            if (stopping) return;
            UnityLogger.Warn("[NETCLIENT] [TCP] connection to server " + tcpServerEndPoint + " lost: " + e.Message);
        }

        // Both a clean end and a caught I/O failure reach this teardown unless Stop was called.
        if (stopping) return;
        hasSession = false;
        StopUdp();
        try { tcpClient.Close(); } catch (Exception) { }
        ConnectionLost?.Invoke();
        UnitySceneManager.EnterState(ForeverGameState.AskForServerIP);
    }

    private void OnUdpDataReceived(object sender, forever.Networking.DataReceivedEventArgs e)
    {
        // Datagrams are accepted only when both address and port equal the endpoint set by
        // ConnectUdp.
        if (udpServerEndPoint == null || !e.EndPoint.Address.Equals(udpServerEndPoint.Address) ||
            e.EndPoint.Port != udpServerEndPoint.Port)
            return; // ignored: not the session's server
        HandleIncomingBytes(e.Data, "UDP");
    }

    private void HandleIncomingBytes(byte[] data, string transport)
    {
        NetworkPacket packet;
        try { packet = NetworkPacketSerializer.FromBytes(data); }
        catch (Exception e)
        {
            UnityLogger.Warn($"[NETCLIENT] [{transport}] dropped undecodable packet ({data.Length} bytes): {e.Message}");
            return;
        }
        // Session setup, login, logout and topology control packets count only over TCP, and a UDP
        // datagram of those types is dropped.
        if ((packet.PacketType == (int)PacketType.SessionEstablished ||
             packet.PacketType == (int)PacketType.Disconnected ||
             packet.PacketType == (int)PacketType.LoginSucceeded ||
             packet.PacketType == (int)PacketType.PlayerSpawnRequest ||
             packet.PacketType == (int)PacketType.LogoutConfirmed ||
             packet.PacketType == (int)PacketType.TopologyCommit ||
             packet.PacketType == (int)PacketType.TopologyDeployComplete) && transport != "TCP")
            return;

        try
        {
            // The lock keeps the TCP thread and the UDP callback from processing packets at the
            // same time. A handler exception is logged and does not end the receive loop.
            lock (processLock) { ProcessNetworkPacket(packet); }
        }
        catch (Exception e)
        {
            UnityLogger.Error($"[NETCLIENT] [{transport}] handling of {(PacketType)packet.PacketType} failed: {e}");
        }
    }

    private void ProcessNetworkPacket(NetworkPacket packet)
    {
        if (packet.IsPacketTypeOf(PacketType.Session))
        {
            var payload = UnitySerializer.ToSString(packet.PacketData);
            string sessionUri;
            // The session URI comes from the parsed server hello or, if that parse fails, from the
            // first line of the payload. ClientLogin still gets the whole payload.
            if (!LoginProtocol.TryParseServerHello(payload, out sessionUri, out _, out _))
            {
            sessionUri = payload.Split('\n')[0].Trim();
            }
            ClientLogin.OnHello(payload);
            // UDP is opened before hasSession is set, so by the time keep-alives are allowed the
            // UDP endpoint is already in place.
            if (TryParseSessionUri(sessionUri, out var _, out var sessionServerIpEndpoint, out var sessionId))
            {
                ConnectUdp(sessionServerIpEndpoint);
                SessionID = sessionId;
                hasSession = true;
            }
            else
            {
                UnityLogger.Error($"[NETCLIENT] Failed to parse session uri '{sessionUri}'!");
            }
        }

        // A Session packet is not a PathMtuProbe, so it also reaches the else branch and is raised
        // to subscribers after being handled above. Probes are consumed here.
        if (packet.IsPacketTypeOf(PacketType.PathMtuProbe))
        {
            var mtu = PathMtu.Read(packet.PacketData);
            // Example: probes of 1400, 1400 and then 1500 send reports for 1400 and 1500 only.
            if (mtu > reportedPathMtu && !stopping && hasSession)
            {
                reportedPathMtu = mtu;
                SendTcp(new NetworkPacket { PacketType = (int)PacketType.PathMtuReport,
                    SessionId = SessionID, SequenceNumber = sequenceNo++, Flags = 1, PacketData = PathMtu.Report(mtu) });
            }
        }
        else NetworkPacketReceived?.Invoke(this, new NetworkPacketReceivedEventArgs(packet));
    }

    private bool TryParseSessionUri(string input, out bool tcp, out IPEndPoint endPoint, out int sessionId)
    {
        UnityLogger.Info("[NETCLIENT] received sessionUri: " + input);
        tcp = false;
        endPoint = null;
        sessionId = 0;
        bool isTcp = input.StartsWith("tcp://");
        string ipAddressPattern = @"(?<ipAddress>(\d{1,3}\.){3}\d{1,3}|\[[^\]]+\])";
        string udpPortPattern = @":(\d+)(?=/|$)";
        string sessionIdPattern = @"/(\d+)$";
        Match ipMatch = Regex.Match(input, ipAddressPattern);
        Match udpPortMatch = Regex.Match(input, udpPortPattern);
        Match sessionIdMatch = Regex.Match(input, sessionIdPattern);
        if (ipMatch.Success && udpPortMatch.Success && sessionIdMatch.Success)
        {
            string parsedIpAddressString = ipMatch.Groups["ipAddress"].Value;
            parsedIpAddressString = parsedIpAddressString.TrimStart('[').TrimEnd(']');
            if (!IPAddress.TryParse(parsedIpAddressString, out IPAddress ip))
            {
                UnityLogger.Error($"[NETCLIENT] Failed to parse session server ip (value: {ipMatch.Groups["ipAddress"].Value})!");
                return false;
            }
            if (!int.TryParse(udpPortMatch.Groups[1].Value, out int udpPort))
            {
                UnityLogger.Error($"[NETCLIENT] Failed to parse session server port (value: {udpPortMatch.Groups[1].Value})!");
                return false;
            }
            if (!int.TryParse(sessionIdMatch.Groups[1].Value, out sessionId))
            {
                UnityLogger.Error($"[NETCLIENT] Failed to parse session id (value: {sessionIdMatch.Groups[1].Value})!");
                return false;
            }
            endPoint = new IPEndPoint(ip, udpPort);
            tcp = isTcp;
            return true;
        }
        else
        {
            UnityLogger.Error($"[NETCLIENT] Failed to parse server session uri (value: {input})!");
            return false;
        }
    }

    private void ConnectUdp(IPEndPoint announcedEndPoint)
    {
        // Only the announced port is used; the address is the TCP server's. An IPv4-mapped IPv6
        // address is unwrapped, so the socket family and the filter in OnUdpDataReceived use plain
        // IPv4.
        var target = tcpServerEndPoint.Address.IsIPv4MappedToIPv6 ? tcpServerEndPoint.Address.MapToIPv4() : tcpServerEndPoint.Address;
        var endpoint = new IPEndPoint(target, announcedEndPoint.Port);
        UnityLogger.Info("[NETCLIENT] UDP server " + endpoint + " (announced " + announcedEndPoint + ")");
        // Any previous UDP socket is stopped before a new one binds udpClientPort. The endpoint is
        // set before Start so the filter is ready for the first datagram.
        udpClient?.Stop();
        udpClient = new UdpServer(target.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? System.Net.IPAddress.IPv6Any : System.Net.IPAddress.Any, udpClientPort);
        udpClient.UdpDataReceived += OnUdpDataReceived;
        udpServerEndPoint = endpoint;
        udpClient.Start();
    }

    public void Send(NetworkPacket packet)
    {
        // While client state is stale, only resync, logout and MTU report packets go out.
        if (ClientStateSync.IsStale && packet.PacketType != (int)PacketType.StateResyncRequest
            && packet.PacketType != (int)PacketType.LogoutRequest && packet.PacketType != (int)PacketType.PathMtuReport)
            return;
        // The logout request passes this check because logoutRequested is set only afterwards, and
        // every later send is dropped.
        if (stopping || logoutRequested || (packet.PacketType == (int)PacketType.KeepAlive && !hasSession)) return;
        if (packet.PacketType == (int)PacketType.LogoutRequest) logoutRequested = true;
        if (packet.PacketType != (int)PacketType.KeepAlive)
            UnityLogger.Info("[NETCLIENT] send NetworkPacket of type " + ((PacketType)packet.PacketType) + " from session " + SessionID);
        packet.SessionId = SessionID;
        packet.SequenceNumber = sequenceNo++;
        // Local copies are taken because StopUdp can null the static fields from the receive
        // thread between the check and the send.
        var udp = udpClient; var target = udpServerEndPoint;
        // Keep-alives go by UDP once it is set up. All other packets, and keep-alives sent before
        // that, go by TCP.
        if (packet.PacketType == (int)PacketType.KeepAlive && udp != null && target != null) SendUdp(packet, udp, target);
        else SendTcp(packet);
    }

    private void SendTcp(NetworkPacket packet)
    {
        var frame = PacketFraming.Frame(NetworkPacketSerializer.ToBytes(packet));
        // The lock keeps frames written by Send on caller threads and MTU reports on the receive
        // thread from interleaving in the stream.
        lock (tcpSendLock) tcpClient.GetStream().Write(frame, 0, frame.Length);
    }

    private void SendUdp(NetworkPacket packet, UdpServer udp, IPEndPoint target)
    {
        byte[] data = NetworkPacketSerializer.ToBytes(packet);
        int byteSize = data.Length;
        // Example: a 130000-byte packet splits into ceil(130000/60000) = 3 pieces of 60000, 60000
        // and 10000 bytes.
        if (byteSize > 60000)
        {
            UnityLogger.Verbose($"[NETCLIENT] [UDP] SplitNetworkPacket(NetworkPacket, {byteSize.ToString()}, 60.000");
            NetworkPacket[] packets = SplitNetworkPacket(packet, byteSize, 60000);
            for (int i = 0; i < packets.Length; i++)
            {
                NetworkPacket pkt = packets[i];
                // The first piece gets 2 ORed into Flags and the last gets 3, which is bits 1 and
                // 2, so bit 1 marks only the last piece. A split always has at least two pieces.
                pkt.Flags |= (i == 0) ? 2 : 0;
                pkt.Flags |= (i == packets.Length - 1) ? 3 : 0;
                byte[] dataPkt = NetworkPacketSerializer.ToBytes(pkt);
                udp.Send(dataPkt, target);
            }
        }
        else
        {
            udp.Send(data, target);
        }
    }

    /// <summary>
    /// Each piece carries a slice of the whole serialized packet, header included, as its
    /// PacketData, along with the original type and flags.
    /// </summary>
    private NetworkPacket[] SplitNetworkPacket(NetworkPacket packet, int packetByteSize, int maxDatagramLength)
    {
        int pieceCount = (int)Math.Ceiling((double)packetByteSize / (double)maxDatagramLength);
        NetworkPacket[] pieces = new NetworkPacket[pieceCount];
        byte[] bytes = NetworkPacketSerializer.ToBytes(packet);
        int offset = 0;
        for (int i = 0; i < pieceCount; i++)
        {
            int pieceLength = Math.Min(maxDatagramLength, packetByteSize - offset);
            pieces[i] = new NetworkPacket
            {
                PacketType = packet.PacketType,
                PacketData = new byte[pieceLength],
                Flags = packet.Flags
            };
            Buffer.BlockCopy(bytes, offset, pieces[i].PacketData, 0, pieceLength);
            offset += pieceLength;
        }

        return pieces;
    }
}
