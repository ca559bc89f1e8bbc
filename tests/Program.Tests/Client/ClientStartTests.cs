using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using forever.Networking.Serializers;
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
        public void StartSceneConnectsLogsInReceivesTheWorldAndMovesUnderServerAuthority()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int assets = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var server = new Server(new ServerOptions { Port = 0, Bind = "127.0.0.1", Seed = 3, AssetsPort = assets, Admins = new[] { "tester" }, Log = _ => { } });
            server.Start();
            Environment.SetEnvironmentVariable("FOREVER_SERVER_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("FOREVER_SERVER_PORT", server.Port.ToString(CultureInfo.InvariantCulture));
            Environment.SetEnvironmentVariable("FOREVER_ASSET_BUNDLE_URL", $"http://127.0.0.1:{assets}/a/b/");
            // The headless run of a player started with -batchmode.
            FrameLoop.BatchMode = true;
            try
            {
                UnityPlayer.Player.Start();
                var watch = Stopwatch.StartNew();
                bool loginSent = false;
                // A warm server can answer the login before the client leaves its login state.
                while (MapManager.WorldParameters == null || UnitySceneManager.GameState == ForeverGameState.Login)
                {
                    Assert.True(watch.Elapsed.TotalSeconds < 20, "no world in state " + UnitySceneManager.GameState + "; login " + ForeverLogin.LastFailure);
                    FrameLoop.Step(UnityPlayer.Player.FrameSeconds);
                    if (!loginSent && UnityEngine.Object.FindObjectOfType<ForeverLogin>() is { } login)
                        loginSent = login.AutomationLogin("tester", "geheim-Passwort1");
                    Thread.Sleep(1);
                }

                Assert.Equal(ForeverGameState.Loading, UnitySceneManager.GameState);
                // The login scene stays as the loading screen's backdrop until play begins.
                int logins = Logins();
                Assert.False(string.IsNullOrWhiteSpace(GameClient.LocalCharacterName));
                Assert.Equal(3, MapManager.WorldParameters.Seed);

                // Assets from the asset host, the player spawned, its inputs answered with the server's movement state.
                InputClient input;
                while ((input = UnityEngine.Object.FindObjectOfType<InputClient>()) == null || input.LastServerTick <= 0)
                {
                    Assert.True(watch.Elapsed.TotalSeconds < 30, "no movement state in state " + UnitySceneManager.GameState + "; assets " + AssetCache.LastError);
                    FrameLoop.Step(UnityPlayer.Player.FrameSeconds);
                    Thread.Sleep(1);
                }
                Assert.Equal(ForeverGameState.Play, UnitySceneManager.GameState);
                Assert.Equal(logins - 1, Logins());
                Assert.Equal(0, input.Snaps);

                // The terrain view hands the clock's weather to the particles and the sky, with the horizon fog on.
                for (int i = 0; i < 120; i++) { MapManager.Clock.WeatherOverride = forever.Terrain.WeatherKind.Rain; FrameLoop.Step(UnityPlayer.Player.FrameSeconds); }
                Assert.True(MapManager.Sky.HorizonFog);
                Assert.InRange(MapManager.ProceduralView.Weather.RainIntensity, 0.1f, 0.5f);
                Assert.InRange(MapManager.Sky.Cloudiness, 0.1f, 0.9f);

                // The item models' metadata, each model with its provenance as the model info reads it.
                while (!AssetPreviewResolver.ItemIconSource("Campfire").Contains("sourceCount=1", StringComparison.Ordinal))
                {
                    Assert.True(watch.Elapsed.TotalSeconds < 40, AssetPreviewResolver.ItemIconSource("Campfire"));
                    FrameLoop.Step(UnityPlayer.Player.FrameSeconds);
                    Thread.Sleep(1);
                }

                // A designer chest placed beside the player reaches the chest spawner with its model's "Collision" mesh collider.
                var motor = input.Character.Motor;
                GameClient.RequestSpawnObject(forever.Networking.Assets.ItemAssetMetadataProtocol.PrefabRoot + "Apfelbox.prefab",
                    forever.Terrain.Unity.FloatingOrigin.ToWorldVector3(motor.TransientPosition + motor.CharacterForward * 2f).ToSVector3(), motor.TransientRotation.ToSQuaternion());
                Transform chest;
                while ((chest = UnityQueuedObjectSpawner.Objects.Values.FirstOrDefault(o => o != null && o.name.EndsWith("-Apfelbox", StringComparison.Ordinal))) == null)
                {
                    Assert.True(watch.Elapsed.TotalSeconds < 40, "no chest spawned");
                    FrameLoop.Step(UnityPlayer.Player.FrameSeconds);
                    Thread.Sleep(1);
                }
                Assert.Contains(chest.GetComponentsInChildren<Collider>(), c => c is MeshCollider && c.name == "Collision");

                // The fitting editor holds the hand model on the body's humanoid rig, plays the animation bundle's idle and saves the preset.
                Assert.True(EquipmentFittingPanel.Open());
                string fittingError = null;
                bool Fitting(params string[] args)
                {
                    while (EquipmentFittingPanel.HasPendingRequest)
                    {
                        Assert.True(watch.Elapsed.TotalSeconds < 40, "fitting request pending");
                        FrameLoop.Step(UnityPlayer.Player.FrameSeconds);
                        Thread.Sleep(1);
                    }
                    return EquipmentFittingPanel.RunProbe(args, out fittingError);
                }
                Assert.True(Fitting("visual") && Fitting("base-clip", "Idle_Loop") && Fitting("save") && Fitting("confirmed"), fittingError);
                EquipmentFittingPanel.ClosePanel();

                // Leaving the session tears down what it made: back at the server prompt with no player rig left.
                int teardowns = ClientWorldSession.TeardownCount;
                GameClient.LeaveSession();
                while (UnitySceneManager.GameState != ForeverGameState.AskForServerIP || ClientWorldSession.TeardownCount == teardowns || !ClientWorldSession.AssetsUnloaded)
                {
                    Assert.True(watch.Elapsed.TotalSeconds < 40, "no teardown in state " + UnitySceneManager.GameState);
                    FrameLoop.Step(UnityPlayer.Player.FrameSeconds);
                    Thread.Sleep(1);
                }
                Assert.Equal("", ClientWorldSession.Leftovers());
            }
            finally
            {
                GameClient.Disconnect();
                foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>(true)) if (t.parent == null) UnityEngine.Object.Destroy(t.gameObject);
                FrameLoop.Step(UnityPlayer.Player.FrameSeconds);
                FrameLoop.BatchMode = false;
                Environment.SetEnvironmentVariable("FOREVER_SERVER_HOST", null);
                Environment.SetEnvironmentVariable("FOREVER_SERVER_PORT", null);
                Environment.SetEnvironmentVariable("FOREVER_ASSET_BUNDLE_URL", null);
            }
        }

        static int Logins() => Enumerable.Range(0, UnityEngine.SceneManagement.SceneManager.sceneCount)
            .Count(i => UnityEngine.SceneManagement.SceneManager.GetSceneAt(i) is { name: "Login", isLoaded: true });
    }
}
