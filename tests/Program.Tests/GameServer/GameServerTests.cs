using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.RuntimeSupport;
using forever.Terrain;
using GameServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.GameServer
{
    public class GameServerTests
    {
        [Fact]
        public void ClientGetsHelloLogsInReceivesTheWorldAndHasItsChatEchoed()
        {
            using var server = new Server(new ServerOptions { Port = 0, Bind = "127.0.0.1", Seed = 5, Log = _ => { } });
            server.Start();
            using var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, server.Port);
            var stream = tcp.GetStream();
            var inbox = new BlockingCollection<NetworkPacket>();
            new Thread(() =>
            {
                try { byte[] frame; while ((frame = PacketFraming.ReadFrame(stream)) != null) inbox.Add(NetworkPacketSerializer.FromBytes(frame)); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            var deadline = DateTime.UtcNow.AddSeconds(30);
            NetworkPacket Next(PacketType type)
            {
                while (inbox.TryTake(out var packet, TimeSpan.FromTicks(Math.Max(0, (deadline - DateTime.UtcNow).Ticks))))
                    if (packet.IsPacketTypeOf(type)) return packet;
                throw new TimeoutException("no " + type);
            }
            void Send(PacketType type, byte[] data) { var frame = PacketFraming.Frame(NetworkPacketSerializer.ToBytes(new NetworkPacket { PacketType = (int)type, Flags = 1, PacketData = data })); stream.Write(frame, 0, frame.Length); }

            Assert.True(LoginProtocol.TryParseServerHello(Next(PacketType.Session).PacketData.ToSString(), out var uri, out var context, out _));
            Assert.Matches(new Regex(@"^udp://127\.0\.0\.1:" + server.Port + @"/\d+$"), uri);
            Send(PacketType.LOGIN_RESULT, Encoding.UTF8.GetBytes(new JObject
            {
                ["Name"] = "tester", ["Password"] = "geheim", ["CharacterAction"] = "", ["SessionContext"] = context, ["Appearance"] = new JObject(),
            }.ToString()));
            var login = JObject.Parse(Encoding.UTF8.GetString(Next(PacketType.LOGIN_RESULT).PacketData));
            var parameters = Next(PacketType.WORLD_PARAMETERS);
            var clock = WorldClock.FromBytes(Next(PacketType.WORLD_TIME).PacketData);
            Send(PacketType.CS_Broadcast, UnitySerializer.Serialize("tester: hallo"));

            Assert.True((bool)login["Ok"] && (bool)login["Registered"]);
            Assert.NotEqual(Guid.Empty, Guid.Parse((string)login["CharacterId"]));
            Assert.Equal(5, WorldParameters.FromBytes(parameters.PacketData).Seed);
            Assert.NotNull(TerrainDetailsDocument.Parse(parameters.TerrainDetailsJson, parameters.TerrainDetailsHash));
            Assert.True(clock.ElapsedHours >= 0);
            Assert.Equal("tester: hallo", Next(PacketType.CHAT).PacketData.ToSString());
        }
    }
}
