/*
 * Checks three client settings paths. A synced "controls" document overrides key bindings. Server
 * settings fill in a section that the local player settings file lacks. Server profile helpers
 * parse input and log a refused connect. Each test puts the static state it changed back in a
 * finally block, and the shared collection keeps these tests from running in parallel with the
 * other client tests.
 */
using System;
using System.IO;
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
        /// <summary>
        /// Wraps the content in one document named "controls" and hashes it with the same length
        /// cap the sync uses. The encoded batch goes through UserSettings.OnDocuments as if it had
        /// arrived from the server, so the next KeyBindings.Reload reads it.
        /// </summary>
        static void Controls(string content) => UserSettings.OnDocuments(SettingsSync.Encode(new[]
        { new SettingsDocumentData { Name = "controls", Content = content, Hash = SettingsSync.Hash(content, SettingsSync.MaxContentLength) } }));

        [Fact]
        public void KeyRemapsFromTheControlsDocumentWinOverDefaults()
        {
            // The finally clears the document to "{}" and reloads, so later tests see the default
            // bindings again.
            try
            {
                // By the assertions, "f2" gives F2, so key names are matched regardless of case.
                // The unknown name "Banana" leaves map on its default M rather than failing the
                // whole document.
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
        public void ServerSettingsApplyOverALocalSettingsFileThatLacksASection()
        {
            // Keeps the old path variable and the current server JSON so the finally can restore
            // both. When no server JSON was applied before, previous is null and nothing is
            // reapplied.
            string local = Path.GetTempFileName(), before = Environment.GetEnvironmentVariable("FOREVER_PLAYER_SETTINGS_PATH"), previous = GameSettings.ServerSettingsJson;
            try
            {
                // The local file holds only a Planet section, so the asserted 6.5 can only come
                // from the server's Controller section.
                File.WriteAllText(local, "{\"Planet\":{}}");
                Environment.SetEnvironmentVariable("FOREVER_PLAYER_SETTINGS_PATH", local);
                GameSettings.ApplyServerSettings("{\"Planet\":{},\"Controller\":{\"MaxStableMoveSpeed\":6.5},\"Motor\":{}}");
                Assert.Equal(6.5f, GameSettings.Shared.Controller.MaxStableMoveSpeed);
            }
            finally
            {
                Environment.SetEnvironmentVariable("FOREVER_PLAYER_SETTINGS_PATH", before);
                File.Delete(local);
                if (previous != null) GameSettings.ApplyServerSettings(previous);
            }
        }

        [Fact]
        public void ProfilesParsePortsAndRecordFailedConnects()
        {
            // The assertions expect Find and ParsePort to trim input and Find to ignore case.
            // 65536, one past the largest TCP port, throws ArgumentException, and an IPv4-mapped
            // IPv6 loopback address counts as local.
            Assert.Same(ServerProfiles.Live, ServerProfiles.Find(" LIVE "));
            Assert.Equal(27017, ServerProfiles.ParsePort(" 27017 "));
            Assert.Throws<ArgumentException>(() => ServerProfiles.ParsePort("65536"));
            Assert.True(ServerProfiles.IsLocalAddress(IPAddress.Parse("::ffff:127.0.0.1")));

            // Port 0 lets the OS pick a free port. Stopping the listener at once leaves a port
            // with nothing listening, so the connect is refused.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            // Attempts is a shared static log. Clearing it before and after the connect lets
            // Assert.Single count only this attempt.
            ServerProfiles.ClearAttempts();
            try
            {
                Assert.False(ServerProfiles.TryConnect(new ServerProfile("custom", "Custom", "127.0.0.1", port, "http://127.0.0.1:5080/a/b/")));
                Assert.False(GameClient.IsConnected);
                // The recorded line holds the display name, the host, the resolved address and
                // port, the step and the socket error.
                Assert.StartsWith("Custom: 127.0.0.1 → 127.0.0.1:" + port + " TCP (Spielserver): ConnectionRefused", Assert.Single(ServerProfiles.Attempts));
            }
            finally { ServerProfiles.ClearAttempts(); GameClient.Disconnect(); }
        }
    }
}
