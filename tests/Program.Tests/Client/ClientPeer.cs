using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using forever.Networking.NetworkPacket;
using UnityEngine;
using Xunit;

namespace Program.Tests.Client
{
    // The server end of one client connection: the client connects through GameClient.Connect and gets
    // framed packets over TCP; what the client sends is read back. Dispose leaves the static client clean.
    sealed class ClientPeer : IDisposable
    {
        readonly TcpListener listener = new(IPAddress.Loopback, 0);
        readonly TcpClient socket;
        readonly NetworkStream stream;

        public ClientPeer()
        {
            ClientStateSync.Reset();
            GameClient.Initialize();
            listener.Start();
            Assert.True(GameClient.Connect(new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port), 0, false));
            socket = listener.AcceptTcpClient();
            stream = socket.GetStream();
            stream.ReadTimeout = 5000;
        }

        public void Send(PacketType type, byte[] data)
        {
            byte[] frame = PacketFraming.Frame(NetworkPacketSerializer.ToBytes(new NetworkPacket { PacketType = (int)type, PacketData = data }));
            stream.Write(frame, 0, frame.Length);
        }

        // The next packet of this kind the client sent (others are skipped).
        public NetworkPacket Next(PacketType type)
        {
            for (;;)
            {
                NetworkPacket packet = NetworkPacketSerializer.FromBytes(PacketFraming.ReadFrame(stream));
                if (packet.PacketType == (int)type) return packet;
            }
        }

        // True when the client sends nothing more of this kind within a short wait.
        public bool Silent(PacketType type)
        {
            stream.ReadTimeout = 300;
            try { Next(type); return false; }
            catch (System.IO.IOException) { return true; }
            finally { stream.ReadTimeout = 5000; }
        }

        public static void Until(Func<bool> done, Action step = null)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed.TotalSeconds < 5, "timed out");
                step?.Invoke();
                Thread.Sleep(1);
            }
        }

        public void Dispose()
        {
            GameClient.Disconnect();
            GameClient.ResetSession();
            ClientStateSync.Reset();
            socket.Dispose();
            listener.Stop();
            UnitySceneManager.ProcessPendingStates();
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>(true)) if (t.parent == null) UnityEngine.Object.Destroy(t.gameObject);
            FrameLoop.Step(1f / 60f);
        }
    }
}
