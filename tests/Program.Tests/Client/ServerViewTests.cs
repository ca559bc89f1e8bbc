using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using forever.RuntimeSupport;
using GameServer;
using UnityEngine;
using Xunit;

namespace Program.Tests.Client
{
    // The client's own classes logged in at the game server stand-in as an admin, its player spawned:
    // the views the server pushes (performance, GOAP inspect and dashboard, globe) and the settings it holds.
    public sealed class ServerViewSession : IDisposable
    {
        public readonly Server Server = new(new ServerOptions { Port = 0, Bind = "127.0.0.1", Seed = 3, AssetsPort = 0, Admins = new[] { "viewer" }, Log = _ => { } });

        public ServerViewSession()
        {
            Server.Start();
            GameClient.Initialize();
            Assert.True(GameClient.Connect(new IPEndPoint(IPAddress.Loopback, Server.Port), 0, false));
            GameClient.Login("viewer", "geheim-Passwort1", false);
            // The world is taken in on the socket thread; it is done before the session is left.
            Until(() => ClientPermissions.Has("ui.perf.server") && MapManager.Terrain != null, 20);
            GameClient.RequestSpawnPlayer();
        }

        public static void Until(Func<bool> done, double seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                GoapClientView.ProcessQueues();
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            GameClient.Disconnect();
            GameClient.ResetSession();
            // The world session's caches, as ClientWorldSession.Teardown clears them.
            MapManager.ResetSession();
            GoapClientView.ResetSession();
            NetEntityUpdateHandler.ResetSession();
            UnityQueuedObjectSpawner.ResetSession();
            ClientStateSync.Reset();
            UnitySceneManager.ProcessPendingStates();
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>(true)) if (t.parent == null) UnityEngine.Object.Destroy(t.gameObject);
            FrameLoop.Step(1f / 60f);
            // The login's building identity made ServerProfiles read its profile, once per process: the next client start reads it anew.
            typeof(ServerProfiles).GetField("active", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Server.Dispose();
        }
    }

    [Collection(ClientStartCollection.Name)]
    public class ServerViewTests : IClassFixture<ServerViewSession>
    {
        [Fact]
        public void AdminReadsTheServersPerformance()
        {
            ServerViewSession.Until(() => ServerPerfPanel.Status.ContainsKey("processes") && ServerPerfPanel.Status.ContainsKey("ms.world"));
            var status = ServerPerfPanel.Status;
            Assert.Equal("1", status["players"]);
            Assert.Equal(1, double.Parse(status["simSpeed"], CultureInfo.InvariantCulture), 2);
            Assert.True(double.Parse(status["tickMs"], CultureInfo.InvariantCulture) >= 0);
            Assert.StartsWith(Process.GetCurrentProcess().ProcessName + ",", status["processes"]);
        }

        [Fact]
        public void InspectDescribesTheWorldsResidents()
        {
            ServerViewSession.Until(() => GoapClientView.Inspect?.Residents.Count > 0 && GoapClientView.Dashboard?.Agents.Count > 0);
            var dashboard = GoapClientView.Dashboard;
            var agent = dashboard.Agents[0];
            var resident = GoapClientView.Inspect.Residents.First(r => r.Name == agent.Name && r.Settlement == agent.Settlement);
            Assert.Equal(agent.JobId, resident.JobId);
            Assert.Contains(GoapClientView.Inspect.Buildings, b => b.Settlement == agent.Settlement);
        }

        [Fact]
        public void GlobeShowsThePlayerBesideTheSettlements()
        {
            var globe = new GameObject("Globe").AddComponent<GlobeView>();
            try
            {
                FrameLoop.Step(1f / 60f);
                globe.Open();
                ServerViewSession.Until(() => { FrameLoop.Step(0.25f); return globe.PlayerMarkers == 1 && globe.SettlementMarkers > 0; });
            }
            finally { UnityEngine.Object.Destroy(globe.gameObject); }
        }

        [Fact]
        public void ResidentTiersSeeThePlayer()
        {
            // Without a player every resident is simulated abstractly; the spawned player brings the settlements near it to full or reduced detail.
            ServerViewSession.Until(() => GoapClientView.Dashboard is { } d && d.HostMetrics.TryGetValue("residents_tier_full", out var full)
                && d.HostMetrics.TryGetValue("residents_tier_reduced", out var reduced) && full + reduced > 0);
        }

        [Fact]
        public void SettingSavesGoThroughAndComeBackFromTheServer()
        {
            ServerViewSession.Until(() => UserSettings.Synchronized);
            Assert.True(UserSettings.Set("ui", "allowBots", "false", out string error), error);
            // A fresh manifest from the authority lists the stored document; a lost save would bring back the old one.
            UserSettings.RefreshDefaults();
            ServerViewSession.Until(() => !UserSettings.DefaultsRequestPending && UserSettings.Synchronized);
            Assert.Equal("false", UserSettings.Get("ui", "allowBots"));
        }

        [Fact]
        public void ANewAccountTakesTheDesignersWheelStepsFromTheDefaults()
        {
            ServerViewSession.Until(() => UserSettings.Synchronized && UserSettings.Get("designer", "yawStep") != null);
            Assert.True(DesignerWorkflow.TryStep("yawStep", UserSettings.Get("designer", "yawStep"), out _));
            Assert.True(DesignerWorkflow.TryStep("heightStep", UserSettings.Get("designer", "heightStep"), out _));
        }
    }
}
