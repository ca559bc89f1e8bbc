/*
 * A test client on one TCP connection that logs in with a JSON attempt and, by default, spawns. A
 * background thread reads framed packets into a blocking inbox and unpacks state sync batches into
 * separate packets in order. Next takes packets of the asked kind from the inbox and parks the
 * others in held for later calls. Send writes frames straight to the stream from the calling
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using forever.Goap.Authority;
using forever.LiveState;
using forever.Networking;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using GameServer;
using Newtonsoft.Json;

namespace Program.Tests.Client
{
    // One logged-in connection speaking the client's packets.
    sealed class Player : IDisposable
    {
        readonly TcpClient tcp;
        readonly NetworkStream stream;
        /// <summary>
        /// Filled only by the reader thread. BlockingCollection lets Next wait on it from the test
        /// thread.
        /// </summary>
        readonly BlockingCollection<NetworkPacket> inbox = new();
        /// <summary>
        /// Packets of other kinds that Next skipped, touched only by the thread calling Next, and
        /// searched first on every call.
        /// </summary>
        readonly List<NetworkPacket> held = new();
        public readonly AccountLoginOutcome Login;
        /// <summary>
        /// Raised before each Walk, so the first input carries tick 1 and each later input a new
        /// tick.
        /// </summary>
        int tick;

        public Player(Server server, string name, string password = "geheimPasswort1", bool spawn = true)
        {
            tcp = new TcpClient("127.0.0.1", server.Port);
            stream = tcp.GetStream();
            new Thread(() =>
            {
                try
                {
                    byte[] frame;
                    // ReadFrame returns null at the end of the stream, which ends the loop. The
                    // listed exceptions, for example after Dispose closes the socket, end the
                    // thread quietly.
                    while ((frame = PacketFraming.ReadFrame(stream)) != null)
                    {
                        var packet = NetworkPacketSerializer.FromBytes(frame);
                        // After the spawn the synchronised kinds come in state sync batches, applied in order as the client does.
                        if (packet.PacketType != (int)PacketType.STATE_SYNC) inbox.Add(packet);
                        else foreach (var operation in StateSyncBatch.Decode(packet.PacketData).Operations) inbox.Add(new NetworkPacket { PacketType = operation.PacketType, PacketData = operation.Payload });
                    }
                }
                catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidDataException) { }
            }) { IsBackground = true }.Start();
            // The login attempt is sent under LOGIN_RESULT, the same kind the reply is read from.
            Send(PacketType.LOGIN_RESULT, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new AccountLoginAttempt { Name = name, Password = password })));
            Login = JsonConvert.DeserializeObject<AccountLoginOutcome>(Encoding.UTF8.GetString(Next(PacketType.LOGIN_RESULT).PacketData));
            // Without spawn, or when the login fails, the constructor stops here, and callers read
            // Login.Ok.
            if (!spawn || !Login.Ok) return;
            Send(PacketType.CS_RequestSpawnPlayer, Array.Empty<byte>());
            // Waiting for SPAWN_PLAYER means later Next calls start after the spawn. Any packets
            // that arrive before it are parked in held.
            Next(PacketType.SPAWN_PLAYER);
        }

        public void Send(PacketType type, byte[] data)
        {
            var frame = PacketFraming.Frame(NetworkPacketSerializer.ToBytes(new NetworkPacket { PacketType = (int)type, PacketData = data }));
            stream.Write(frame, 0, frame.Length);
        }

        // The next packet of a kind; packets of other kinds are kept for later.
        public NetworkPacket Next(PacketType type, Func<NetworkPacket, bool> match = null)
        {
            bool Wanted(NetworkPacket p) => p.PacketType == (int)type && (match == null || match(p));
            var kept = held.FirstOrDefault(Wanted);
            if (kept != null) { held.Remove(kept); return kept; }
            // One 20 s deadline covers the whole wait. Each TryTake waits only for the time left,
            // clamped to zero, and once the deadline passes TryTake returns false and the method
            // throws.
            var until = DateTime.UtcNow.AddSeconds(20);
            while (inbox.TryTake(out var packet, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
            {
                if (Wanted(packet)) return packet;
                // A packet of the wanted kind that fails match is dropped, not held, so later Next
                // calls never see it.
                if (packet.PacketType != (int)type) held.Add(packet);
            }
            throw new TimeoutException("no " + type);
        }

        // The raw reply line to a chat line sent as the client sends it ("name: /command").
        public string Raw(string line)
        {
            // Sends the line as the client does, "name: line", and takes the next CHAT packet as
            // the answer. That packet is then consumed even when the caller ignores the result.
            Send(PacketType.CS_Broadcast, UnitySerializer.Serialize(Login.Name + ": " + line));
            return Next(PacketType.CHAT).PacketData.ToSString();
        }

        public string Say(string line) => Localization.ServerMessage(Raw(line));

        /// <summary>
        /// Each call sends one forward input with an identity camera rotation.
        /// </summary>
        public void Walk() => Send(PacketType.PLAYER_INPUT, new InputPayload { tick = ++tick, MoveAxisForward = 1, CameraRotation = UnityEngine.Quaternion.identity }.Serialize());

        public void Dispose() => tcp.Dispose();
    }
}
