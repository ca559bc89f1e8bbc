using System;
using System.Net;
using System.Net.Sockets;
using forever.RuntimeSupport;
using UnityEngine;
using Xunit;

namespace Program.Tests.Client
{
    [Collection(ClientStartCollection.Name)]
    public class ClientSettingsTests
    {
        static void Controls(string content) => UserSettings.OnDocuments(SettingsSync.Encode(new[]
        { new SettingsDocumentData { Name = "controls", Content = content, Hash = SettingsSync.Hash(content, SettingsSync.MaxContentLength) } }));

        [Fact]
        public void KeyRemapsFromTheControlsDocumentWinOverDefaults()
        {
            try
            {
                Controls("{\"build\":\"f2\",\"map\":\"Banana\",\"jump\":\"None\",\"fly\":\"K\"}");
                KeyBindings.Reload();
                Assert.Equal(KeyCode.F2, KeyBindings.Get("build"));
                Assert.Equal(KeyCode.M, KeyBindings.Get("map"));
                Assert.Equal(KeyCode.Space, KeyBindings.Get("jump"));
                Assert.Equal(KeyCode.None, KeyBindings.Get("fly"));
            }
            finally { Controls("{}"); KeyBindings.Reload(); }
        }

        [Fact]
        public void ProfilesParsePortsAndRecordFailedConnects()
        {
            Assert.Same(ServerProfiles.Live, ServerProfiles.Find(" LIVE "));
            Assert.Equal(27017, ServerProfiles.ParsePort(" 27017 "));
            Assert.Throws<ArgumentException>(() => ServerProfiles.ParsePort("65536"));
            Assert.True(ServerProfiles.IsLocalAddress(IPAddress.Parse("::ffff:127.0.0.1")));

            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            ServerProfiles.ClearAttempts();
            try
            {
                Assert.False(ServerProfiles.TryConnect(new ServerProfile("custom", "Custom", "127.0.0.1", port, "http://127.0.0.1:5080/a/b/")));
                Assert.False(GameClient.IsConnected);
                Assert.StartsWith("Custom: 127.0.0.1 → 127.0.0.1:" + port + " TCP (Spielserver): ConnectionRefused", Assert.Single(ServerProfiles.Attempts));
            }
            finally { ServerProfiles.ClearAttempts(); GameClient.Disconnect(); }
        }
    }
}
