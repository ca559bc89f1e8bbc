/*
 * Runs the client's real handlers against a Server started on a loopback port. Start launches the
 * server, resets sync, connects and logs in as an admin account, waits for the first settlement,
 * requests a spawn and waits for the first fresh snapshot. Stop disconnects, resets every client
 * session and destroys all root objects so the next test starts empty. Until polls conditions and
 * pumps NetEntityUpdateHandler's queues in between. Two tests point XDG_DATA_HOME at a temporary
 * folder and restore it afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using forever.LiveState;
using forever.Networking;
using forever.Networking.Equipment;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Networking.Types;
using forever.RuntimeSupport;
using GameServer;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace Program.Tests.Client
{
    // The client's handlers (GameClient, ClientStateSync, NetEntityUpdateHandler) logged in and spawned on the
    // game server stand-in; a second player on the same stand-in speaks the client's packets over its own socket.
    [Collection(ClientStartCollection.Name)]
    public class ClientLiveStateTests
    {
        /// <summary>
        /// Polls every 15 ms for up to 20 seconds and fails with the given description. The
        /// optional step runs each round before the queues are processed, so a test can keep
        /// sending input while it waits.
        /// </summary>
        static void Until(Func<bool> done, string what, Action step = null)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed.TotalSeconds < 20, "timed out: " + what);
                step?.Invoke();
                NetEntityUpdateHandler.ProcessQueues();
                Thread.Sleep(15);
            }
        }

        /// <summary>
        /// Written by the SPAWN_PLAYER handler that Start adds; tests use it as the player's spawn
        /// position.
        /// </summary>
        static Vector3 spawn;

        /// <summary>A stand-in whose world has founded its first settlement (players spawn beside it), and the client logged in and spawned there.</summary>
        static Server Start(int seed = 3, bool rights = true, Action loggedIn = null)
        {
            // Port 0 lets the OS pick a free port, which is read back from server.Port. The log
            // sink discards output. The account logged in below is listed in Admins.
            var server = new Server(new ServerOptions { Port = 0, Bind = "127.0.0.1", Seed = seed, Admins = new[] { "anna" }, BuildingRights = rights, Log = _ => { } });
            server.Start();
            ClientStateSync.Reset();
            GameClient.Initialize();
            Assert.True(GameClient.Connect(new IPEndPoint(IPAddress.Loopback, server.Port), 0, false));
            GameClient.NetworkClient.NetworkPacketReceived += (_, e) =>
            {
                if (e.Packet.PacketType != (int)PacketType.SPAWN_PLAYER) return;
                var at = UnitySerializer.Deserialize<SpawnObjectData>(e.Packet.PacketData).NetEntityData;
                spawn = new Vector3(at.positionX, at.positionY, at.positionZ);
            };
            ClientLogin.Begin("anna", "geheim-Passwort1", false, false);
            LoginResult login = null;
            // The ??= keeps the first non-null result, so a taken result is not lost on a later
            // polling round.
            Until(() => (login ??= ClientLogin.TakeResult()) != null, "login");
            Assert.True(login.Ok, login.Reason);
            loggedIn?.Invoke();
            // Settlements only fill when GoapClientView.ProcessQueues runs, so the condition pumps
            // it itself.
            Until(() => { GoapClientView.ProcessQueues(); return GoapClientView.Settlements.Count > 0; }, "first settlement");
            GameClient.RequestSpawnPlayer();
            // The wait ends only after sync is enabled and a snapshot has left it not stale.
            Until(() => ClientStateSync.Enabled && !ClientStateSync.IsStale, "first snapshot");
            return server;
        }

        static void Stop(Server server)
        {
            GameClient.Disconnect();
            GameClient.ResetSession();
            NetEntityUpdateHandler.ResetSession();
            GoapClientView.ResetSession();
            ClientStateSync.Reset();
            server.Dispose();
            UnitySceneManager.ProcessPendingStates();
            // The true argument includes inactive objects. The frame step after it lets Unity's
            // deferred Destroy complete before the next test.
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>(true)) if (t.parent == null) UnityEngine.Object.Destroy(t.gameObject);
            FrameLoop.Step(1f / 60f);
        }

        [Fact]
        public void AnotherPlayerWalksAndLeavesAndTheResidentsNearbyAppear()
        {
            var server = Start();
            try
            {
                Until(() => NetEntityUpdateHandler.NpcCount > 0, "residents near the spawn");
                var resident = NetEntityUpdateHandler.Npcs().First();
                // Its click target carries its id and name; talking to it is answered by the world that holds it.
                var target = UnityEngine.Object.FindObjectsOfType<NpcTarget>().Single(t => t.Id == resident.Id);
                Assert.Equal(resident.Name, target.DisplayName);
                // The floating labels (F7) find its inspect data, which an admin receives, by the same id.
                Until(() => { GoapClientView.ProcessQueues(); return GoapClientView.Inspect?.Residents.Any(r => r.Id.ToString() == resident.Id && r.Name == resident.Name) == true; }, "the resident's inspect data");
                var said = new ConcurrentQueue<string>();
                // Chat lines are collected from the network thread, hence the concurrent queue.
                GameClient.NetworkClient.NetworkPacketReceived += (_, e) => { if (e.Packet.PacketType == (int)PacketType.CHAT) said.Enqueue(UnitySerializer.ToSString(e.Packet.PacketData)); };
                GameClient.RequestNpcTalk(target.Id);
                Until(() => said.Any(line => line.Contains(resident.Name)), "the resident's answer");

                using var bert = new Player(server, "bert", "geheim-Passwort1");
                Vector3? first = null;
                // The first position seen is captured once. The condition holds when a remote
                // player is later more than 1 unit away from it, while bert.Walk runs on every
                // polling round.
                Until(() => NetEntityUpdateHandler.RemotePlayers().Any(p => (first ??= p.Position) != p.Position && Vector3.Distance(first.Value, p.Position) > 1),
                    "bert seen walking", bert.Walk);
                bert.Send(PacketType.CS_Logout, Array.Empty<byte>());
                Until(() => NetEntityUpdateHandler.RemotePlayerCount == 0, "bert gone after logout");
            }
            finally { Stop(server); }
        }
        [Fact]
        public void EachResyncIsAGapThenASnapshotOfANewGenerationAndMovementGoesOnInDeltas()
        {
            var server = Start();
            // Records every packet type in arrival order but decodes only STATE_SYNC payloads, so
            // the gap packet before each snapshot can be located by index.
            var received = new ConcurrentQueue<(int Type, StateSyncBatch Batch)>();
            EventHandler<NetworkPacketReceivedEventArgs> record = (_, e) => received.Enqueue((e.Packet.PacketType,
                e.Packet.PacketType == (int)PacketType.STATE_SYNC ? StateSyncBatch.Decode(e.Packet.PacketData) : null));
            int states = 0;
            // Counts the state payloads the packet handler passes on. The movement check waits on
            // this count, not on the batches.
            NetworkClientPacketHandler.ReceiveStatePayload count = _ => Interlocked.Increment(ref states);
            GameClient.NetworkClient.NetworkPacketReceived += record;
            NetworkClientPacketHandler.OnStatePayloadReceived += count;
            try
            {
                long generation = 0;
                for (int i = 0; i < 2; i++)
                {
                    // Clearing before each request makes FindIndex find this round's snapshot
                    // rather than the previous one.
                    received.Clear();
                    GameClient.NetworkClient.Send(new NetworkPacket { PacketType = (int)PacketType.STATE_SYNC_REQUEST, PacketData = Array.Empty<byte>() });
                    Until(() => received.Any(p => p.Batch?.Snapshot == true), "snapshot " + i);
                    var seen = received.ToList();
                    int at = seen.FindIndex(p => p.Batch?.Snapshot == true);
                    // The packet directly before the snapshot must be StateSyncGap.
                    Assert.Equal((int)PacketType.StateSyncGap, seen[at - 1].Type);
                    var snapshot = seen[at].Batch;
                    // Each resync must raise the generation above the one the previous snapshot
                    // carried.
                    Assert.True(snapshot.Generation > generation);
                    generation = snapshot.Generation;
                }
                received.Clear();
                // Five PLAYER_INPUT ticks with an identity camera rotation. The wait below expects
                // at least five state payloads in return.
                for (int tick = 1; tick <= 5; tick++)
                    GameClient.NetworkClient.Send(new NetworkPacket { PacketType = (int)PacketType.PLAYER_INPUT, PacketData = new InputPayload { tick = tick, CameraRotation = Quaternion.identity }.Serialize() });
                Until(() => Volatile.Read(ref states) >= 5, "movement after two resyncs");
                Assert.False(ClientStateSync.IsStale);
                var deltas = received.Where(p => p.Batch != null).Select(p => p.Batch).ToList();
                Assert.All(deltas, d => Assert.Equal(generation, d.Generation));
                // Revisions must be consecutive from the first delta: if it carries r, the rest
                // carry r+1, r+2 and so on, with none skipped after the two resyncs.
                Assert.Equal(Enumerable.Range(0, deltas.Count).Select(k => deltas[0].Revision + k), deltas.Select(d => d.Revision));
            }
            finally
            {
                NetworkClientPacketHandler.OnStatePayloadReceived -= count;
                Stop(server);
            }
        }
        [Fact]
        public void TheLiveStateProofsHouseIsPlacedBesideTheSpawnWithoutBuildingRightsAndCompletedByItsDelivery()
        {
            // Legacy writes wait while any building-request journal lies in the user's data folder: this run keeps its own.
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // A fresh temporary folder per run. The finally block restores the saved value, and if
            // that was null the variable is removed.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "forever-" + Guid.NewGuid().ToString("N")));
            // Seed 1 is the runs' world, whose first settlement's town centre took in the points beside it.
            var server = Start(seed: 1, rights: false);
            var said = new ConcurrentQueue<string>();
            int answered = 0;
            GameClient.NetworkClient.NetworkPacketReceived += (_, e) =>
            {
                if (e.Packet.PacketType == (int)PacketType.CHAT) said.Enqueue(UnitySerializer.ToSString(e.Packet.PacketData));
                if (e.Packet.PacketType == (int)PacketType.EquipmentResponse) Interlocked.Increment(ref answered);
            };
            try
            {
                Until(() => { GoapClientView.ProcessQueues(); return GoapClientView.ViewReceived; }, "the settlement view");
                Assert.False(GoapClientView.BuildingRightsActive);
                // The proof's farthest probe, 7 m from the player, here towards the settlement.
                var center = GoapClientView.Settlements[0].Center;
                // Moves 7 m from the spawn along the unit direction to the settlement centre. For
                // example, spawn (0,0,0) and centre (10,0,0) give (7,0,0).
                var point = spawn + (new Vector3((float)center.X, (float)center.Y, (float)center.Z) - spawn).normalized * 7;
                GameClient.RequestPlaceBlueprint("House", point, 0);
                Until(() => said.Any(line => line.StartsWith("site_placed ", StringComparison.Ordinal)), "the placement's acknowledgement");
                // Substring(12) skips the 12 characters of the prefix and its space, leaving the
                // site's Guid.
                var site = Guid.Parse(said.First(line => line.StartsWith("site_placed ", StringComparison.Ordinal)).Substring(12));
                // With nothing carried the delivery is refused in a line that the interaction run takes for the server's reply, naming what is missing.
                Assert.True(GameClient.RequestDeliverToSite(site.ToString("D")));
                Until(() => said.Any(line => line.Contains("nichts dabei")), "the refusal");
                var refusal = said.First(line => line.Contains("nichts dabei"));
                Assert.Contains("Wood", refusal);
                // Invokes the private static IsAutomationSystemReply by reflection and asserts
                // that it accepts this refusal line.
                Assert.True((bool)typeof(ClientTestAutomation).GetMethod("IsAutomationSystemReply", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { refusal }));
                foreach (var (item, amount) in new[] { ("Wood", 6), ("Stone", 4) })
                    GameClient.NetworkClient.Send(new NetworkPacket { PacketType = (int)PacketType.EquipmentRequest, PacketData = new EquipmentRequest { Id = Guid.NewGuid(), Action = EquipmentKeys.Grant, ItemKey = item, Quantity = amount, TargetContainer = EquipmentKeys.Backpack }.Encode() });
                Until(() => Volatile.Read(ref answered) == 2, "the grants of the costs");
                Assert.True(GameClient.RequestDeliverToSite(site.ToString("D")));
                Until(() => said.Contains("ok"), "the delivery's acknowledgement");
                // Completion is read from the building object that GoapClientView holds for the
                // site, so the condition pumps its queues.
                Until(() => { GoapClientView.ProcessQueues(); return GoapClientView.TryGetBuilding(site, out var house) && house.GetComponent<GoapBuildingTarget>().Completed; }, "the completed house");
            }
            finally { Stop(server); Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }
        }
        [Fact]
        public void ACraftJournalHeldByAnotherClientOfTheAccountIsReportedOnceAndPlayGoesOn()
        {
            // The other client shares the user's data folder and holds the craft journal from the login on.
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "forever-" + Guid.NewGuid().ToString("N")));
            CraftRequestJournal other = null;
            Server server = null;
            int failed = 0;
            // Counts log messages with this prefix from any thread. The handler is removed in the
            // finally block.
            Application.LogCallback count = (message, _, _) => { if (message.StartsWith("[CraftRequestClient]", StringComparison.Ordinal)) Interlocked.Increment(ref failed); };
            Application.logMessageReceivedThreaded += count;
            try
            {
                // The callback runs right after a successful login, before the settlement wait. It
                // opens a second journal in the same default directory for the same building
                // identity.
                server = Start(loggedIn: () =>
                {
                    Assert.True(ClientLogin.TryGetBuildingIdentity(out var identity, out _));
                    other = new CraftRequestJournal(CraftRequestJournal.DefaultDirectory(), identity, 64);
                });
                // Sixty processing rounds stand for frames. The failure must be logged exactly
                // once, not once per round.
                for (int frame = 0; frame < 60; frame++) GoapClientView.ProcessQueues();
                Assert.Equal(1, Volatile.Read(ref failed));
            }
            finally
            {
                Application.logMessageReceivedThreaded -= count;
                // Null-conditional because Start may fail before the callback has created the
                // journal.
                other?.Dispose();
                if (server != null) Stop(server);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            }
        }
        [Fact]
        public void TheLiveStateProofsFirstRequestIsAnsweredUnderTheNameItWaitsFor()
        {
            var server = Start();
            var buildables = new forever.Networking.Assets.BuildableAssetsAssembler();
            forever.Networking.Assets.ItemAssetMetadataResult result = null;
            EventHandler<NetworkPacketReceivedEventArgs> record = (_, e) =>
            { if (e.Packet.PacketType == (int)PacketType.ItemMetadata) lock (buildables) result = buildables.Accept(e.Packet.PacketData, DateTime.UtcNow); };
            GameClient.NetworkClient.NetworkPacketReceived += record;
            try
            {
                NetworkClientPacketHandler.RequestBuildableAssets();
                // The wait ends only when Accept reports the catalogue Complete.
                Until(() => { lock (buildables) return result?.Status == forever.Networking.Assets.ItemAssetMetadataStatus.Complete; }, "the buildable catalogue");
                Assert.NotEmpty(result.Assets.Assets);
            }
            finally { Stop(server); }
        }
    }
}
