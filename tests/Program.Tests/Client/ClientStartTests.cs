using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using GameServer;
using UnityEngine;
using Xunit;

namespace Program.Tests.Client
{
    // The client is static engine state: this runs alone, after the parallel tests.
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class ClientStartCollection { public const string Name = "Client start"; }

    [Collection(ClientStartCollection.Name)]
    public class ClientStartTests
    {
        [Fact]
        public void StartSceneConnectsLogsInAndReceivesTheWorld()
        {
            using var server = new Server(new ServerOptions { Port = 0, Bind = "127.0.0.1", Seed = 3, Log = _ => { } });
            server.Start();
            Environment.SetEnvironmentVariable("FOREVER_SERVER_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("FOREVER_SERVER_PORT", server.Port.ToString(CultureInfo.InvariantCulture));
            try
            {
                UnityPlayer.Player.Start();
                var watch = Stopwatch.StartNew();
                bool loginSent = false;
                while (MapManager.WorldParameters == null)
                {
                    Assert.True(watch.Elapsed.TotalSeconds < 20, "no world in state " + UnitySceneManager.GameState + "; login " + ForeverLogin.LastFailure);
                    FrameLoop.Step(UnityPlayer.Player.FrameSeconds);
                    if (!loginSent && UnityEngine.Object.FindObjectOfType<ForeverLogin>() is { } login)
                        loginSent = login.AutomationLogin("tester", "geheim-Passwort1");
                    Thread.Sleep(1);
                }

                Assert.Equal(ForeverGameState.Loading, UnitySceneManager.GameState);
                Assert.False(string.IsNullOrWhiteSpace(GameClient.LocalCharacterName));
                Assert.Equal(3, MapManager.WorldParameters.Seed);
            }
            finally
            {
                GameClient.Disconnect();
                foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>(true)) if (t.parent == null) UnityEngine.Object.Destroy(t.gameObject);
                FrameLoop.Step(UnityPlayer.Player.FrameSeconds);
                Environment.SetEnvironmentVariable("FOREVER_SERVER_HOST", null);
                Environment.SetEnvironmentVariable("FOREVER_SERVER_PORT", null);
            }
        }
    }
}
