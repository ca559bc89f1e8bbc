/*
 * Tests AgentHost over real loopback TCP. Planner services connect and say hello, receive unit
 * leases and facts, and send intents. The host checks each intent for ownership, epoch, actor and
 * kind. HostRig builds a four-resident settlement, saves it to a store and starts the host on an
 * OS-chosen port. RawService plays a service by hand at the message level. Because the host works
 * on its own threads, tests poll with Until and read host metrics from the latest dashboard.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BusinessCentral;
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Goap.Hosting;
using forever.Goap.Protocol;
using Program.Tests.BusinessCentral;
using Program.Tests.Goap.Agents;
using Xunit;

namespace Program.Tests.Goap.Hosting
{
    /// <summary>A settlement of four residents saved in a memory store (or the given one), behind a host started on port 0.</summary>
    sealed class HostRig : IDisposable
    {
        /// <summary>
        /// Store always holds the seeded snapshot. Saved is the store the host actually uses, which
        /// is either this one or the store passed in.
        /// </summary>
        public readonly MemoryStore Store = new();
        public readonly ISettlementStore Saved;
        public readonly AgentWorld World = new(AgentSim.Catalog, new TestPlanet(), AgentSim.Options());
        public readonly ConcurrentQueue<string> Log = new();
        public readonly Guid Settlement;
        public readonly AgentHost Host;

        /// <summary>
        /// A given store is loaded and then seeded with the same snapshot, so the host starts from
        /// the same world either way.
        /// </summary>
        public HostRig(AgentHostOptions options = null, ISettlementStore store = null)
        {
            Saved = store ?? Store;
            Settlement = World.CreateSettlement(AgentSim.Catalog.CapitalKindAt(0), new Vec3(0, TestPlanet.Radius, 0));
            for (int i = 0; i < 4; i++)
                World.Execute(new IntentMessage { CommandId = Guid.NewGuid(), ActorId = Settlement, Kind = IntentKinds.SpawnResident, UnitKey = "towns" });
            Store.Stored = World.Snapshot();
            if (store != null) { store.Load(); store.Save(Store.Stored); }
            options ??= new AgentHostOptions();
            // Port 0 lets the OS pick a free port, and Host.Port reports it. The fast tick and
            // facts interval keep the tests short.
            options.Port = 0;
            options.TickHz = 50;
            options.FactsIntervalSeconds = 0.1;
            Host = new AgentHost(World, Saved, options, Log.Enqueue);
            Host.Start();
            // Fails unless the host finishes loading within 10 s.
            Assert.True(Host.WaitLoaded(TimeSpan.FromSeconds(10)));
        }

        public string Town => "town:" + Settlement.ToString("N");
        public string Residents => "residents:" + Settlement.ToString("N");
        /// <summary>
        /// Returns 0 while there is no dashboard yet or the key is absent.
        /// </summary>
        public double Metric(string key) => Host.LatestDashboard?.HostMetrics.GetValueOrDefault(key) ?? 0;
        public void Dispose() => Host.Stop(false);

        /// <summary>
        /// Polls every 20 ms and fails with the given description once 15 s have passed.
        /// </summary>
        public static void Until(Func<bool> condition, string what)
        {
            for (var watch = System.Diagnostics.Stopwatch.StartNew(); !condition(); Thread.Sleep(20))
                Assert.True(watch.ElapsedMilliseconds < 15000, "timed out waiting for " + what);
        }
    }

    /// <summary>A planner service played by hand: it says hello and keeps what the host sends.</summary>
    sealed class RawService : IDisposable
    {
        public readonly AgentChannel Channel;
        public readonly BlockingCollection<AgentMessage> Inbox = new();

        public RawService(int port, HelloMessage hello)
        {
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            // Every received message goes to the inbox, and the close callback is ignored.
            Channel = new AgentChannel(tcp, (_, m) => Inbox.Add(m), (_, _) => { });
            Channel.Start("test-service");
            Channel.Send(hello);
        }

        /// <summary>
        /// Messages that do not match are taken from the inbox and lost. Each wait lasts up to 10 s
        /// before a TimeoutException.
        /// </summary>
        public T Next<T>(Func<T, bool> match = null) where T : AgentMessage
        {
            while (Inbox.TryTake(out var message, 10000))
                if (message is T wanted && (match == null || match(wanted))) return wanted;
            throw new TimeoutException("no " + typeof(T).Name);
        }

        /// <summary>
        /// Sends an intent with a fresh command id and waits for the result carrying that id.
        /// Target and amount are fixed.
        /// </summary>
        public ResultMessage Ask(string unit, long epoch, Guid actor, string kind)
        {
            var command = Guid.NewGuid();
            Channel.Send(new IntentMessage { CommandId = command, UnitKey = unit, Epoch = epoch, ActorId = actor, Kind = kind, Target = "Boards", Amount = 5 });
            return Next<ResultMessage>(r => r.CommandId == command);
        }

        public void Dispose() => Channel.Close();
    }

    public class AgentHostTests
    {
        static PlannerService Planner(HostRig rig, string id, double heartbeat = 2) => new(new AgentBrains(AgentSim.Catalog),
            new PlannerServiceOptions { ServiceId = id, Port = rig.Host.Port, Workers = 2, HeartbeatSeconds = heartbeat });

        [Fact]
        public void PlannerServiceLeasesUnitsGetsFactsAndItsIntentsRunAndPersist()
        {
            var bc = new BusinessCentralService();
            // The store and its later reopened copy share one backing service and the same id, so
            // the reopened copy sees whatever the host saved.
            using var store = new BusinessCentralSettlementStore(AuthorityStoreTests.Options, 7, bc);
            using var rig = new HostRig(new AgentHostOptions { SaveIntervalSeconds = 0.2 }, store);
            long initial = rig.Store.Stored.SnapshotRevision;
            using var planner = Planner(rig, "planner");
            planner.Start();

            // Three units are leased: residents, strategy and town.
            HostRig.Until(() => planner.LeasedUnits == 3, "leases");
            HostRig.Until(() => rig.Metric("intents_accepted") > 0 && rig.Metric("checkpoints_completed") > 0, "accepted intents");

            Assert.Equal(new[] { rig.Residents, "strategy", rig.Town }, planner.LeasedKeys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal("city", planner.Mode);
            Assert.True(rig.Metric("facts_sent") >= 3 && planner.Snapshot()["facts"] >= 3);
            Assert.True(planner.Metrics.Intents > 0);
            using var reopened = new BusinessCentralSettlementStore(AuthorityStoreTests.Options, 7, bc);
            // A higher revision after reopening shows that the 0.2 s save interval wrote fresh
            // snapshots.
            Assert.True(reopened.Load().SnapshotRevision > initial);
            Assert.Equal(1, rig.Metric("store_loaded"));
            Assert.Equal(0, rig.Metric("persistence_faulted"));
        }

        [Fact]
        public void HelloIsCheckedInOrderAndDuplicateIdsAreNumbered()
        {
            using var rig = new HostRig();
            // The hello checks run in a fixed order. A wrong protocol version is reported even
            // when the catalog and role are also wrong, and a wrong catalog is reported before an
            // unknown role.
            foreach (var (hello, reason) in new[]
            {
                (new HelloMessage { ProtocolVersion = 12, CatalogVersion = "other", Roles = { "mayor" } }, "protocol 12 != 13"),
                (new HelloMessage { CatalogVersion = "other", Roles = { "mayor" } }, "catalog_mismatch"),
                (new HelloMessage { Roles = { "town", "mayor" } }, "unknown_role"),
            })
            {
                using var refused = new RawService(rig.Host.Port, hello);
                var welcome = refused.Next<WelcomeMessage>();
                Assert.Equal((false, reason, "city"), (welcome.Accepted, welcome.Reason, welcome.Mode));
            }

            // Blank and empty service ids both become service. The duplicate is numbered
            // service#2.
            using var first = new RawService(rig.Host.Port, new HelloMessage { ServiceId = " " });
            Assert.True(first.Next<WelcomeMessage>().Accepted);
            using var second = new RawService(rig.Host.Port, new HelloMessage { ServiceId = "" });
            Assert.True(second.Next<WelcomeMessage>().Accepted);

            HostRig.Until(() => rig.Host.LatestDashboard?.Services.Count == 2, "two services");
            Assert.Equal(new[] { "service", "service#2" }, rig.Host.LatestDashboard.Services.Select(s => s.ServiceId).OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public void HostRefusesForeignUnitsStaleEpochsAndActorsOutsideTheUnit()
        {
            using var rig = new HostRig();
            // Each role lease is granted with an epoch that later intents must carry.
            using var strategist = new RawService(rig.Host.Port, new HelloMessage { ServiceId = "strategist", Roles = { "strategy" } });
            Assert.Equal("strategy", strategist.Next<AssignMessage>().Granted.Single().Key);
            using var mayor = new RawService(rig.Host.Port, new HelloMessage { ServiceId = "mayor", Roles = { "town", "residents" } });
            var town = mayor.Next<AssignMessage>().Granted.Single(l => l.Key == rig.Town);

            // The six asks trace each check: owner, epoch, actor in the unit, allowed kind and
            // known unit, then one valid intent. That leaves exactly five rejections, counted per
            // reason.
            Assert.Equal("not_owner", strategist.Ask(rig.Town, town.Epoch, rig.Settlement, IntentKinds.SetOrder).Reason);
            Assert.Equal("stale_epoch", mayor.Ask(rig.Town, town.Epoch - 1, rig.Settlement, IntentKinds.SetOrder).Reason);
            Assert.Equal("actor_not_in_unit", mayor.Ask(rig.Town, town.Epoch, Guid.NewGuid(), IntentKinds.SetOrder).Reason);
            Assert.Equal("kind_not_allowed", mayor.Ask(rig.Town, town.Epoch, rig.Settlement, IntentKinds.Gather).Reason);
            Assert.Equal("unknown_unit", mayor.Ask("town:none", town.Epoch, rig.Settlement, IntentKinds.SetOrder).Reason);
            var done = mayor.Ask(rig.Town, town.Epoch, rig.Settlement, IntentKinds.SetOrder);

            Assert.Equal((CommandStatus.Completed, ""), (done.Status, done.Reason));
            HostRig.Until(() => rig.Metric("intents_rejected") == 5, "reject count");
            Assert.Equal(1, rig.Metric("reject:stale_epoch"));
        }

        [Fact]
        public void SilentServiceIsDroppedAndItsUnitsGoToTheOneThatKeepsBeating()
        {
            // The 0.6 s timeout with 0.1 s heartbeats drops a service that never answers. Its
            // three units move to the live planner, which needed only one connection.
            using var rig = new HostRig(new AgentHostOptions { ServiceTimeoutSeconds = 0.6, HeartbeatSeconds = 0.1 });
            using var silent = new RawService(rig.Host.Port, new HelloMessage { ServiceId = "silent" });
            var leases = silent.Next<AssignMessage>().Granted;
            Assert.Equal(3, leases.Count);
            using var live = Planner(rig, "live", heartbeat: 0.1);
            live.Start();

            HostRig.Until(() => silent.Channel.IsClosed, "the silent service to be dropped");
            HostRig.Until(() => live.LeasedUnits == 3, "the live service to take every unit");

            Assert.Contains(silent.Inbox, m => m is HeartbeatMessage);
            Assert.Contains(rig.Log, l => l.Contains("'silent' timed out"));
            Assert.Equal(1, live.Connects);
        }

        [Fact]
        public void PersistentMutationWaitsForTheSaveAndIsRefusedWhenItFails()
        {
            using var rig = new HostRig();
            var initial = rig.Store.Stored;
            var refusals = new ConcurrentQueue<string>();
            bool ranAfterCrash = false, savedFirst = false;
            // While saving fails, the mutation is refused with authority_unavailable and never
            // runs.
            rig.Store.Crash = true;
            rig.Host.PostPersistentMutation(_ => ranAfterCrash = true, refusals.Enqueue);
            HostRig.Until(() => refusals.Count == 1, "the refusal");
            rig.Store.Crash = false;
            var ran = new ManualResetEventSlim();
            // After recovery, the save completes before the mutation runs, so the store already
            // holds a snapshot other than the initial one.
            rig.Host.PostPersistentMutation(_ => { savedFirst = !ReferenceEquals(rig.Store.Stored, initial); ran.Set(); return true; }, refusals.Enqueue);

            Assert.True(ran.Wait(10000));
            Assert.True(savedFirst);
            Assert.False(ranAfterCrash);
            Assert.Equal(new[] { "authority_unavailable" }, refusals);
        }

        [Fact]
        public void CheckpointTheStoreCannotSaveHaltsTheHostFailClosed()
        {
            using var rig = new HostRig();
            // A failed checkpoint save pauses the host. It logs the pause, counts the fault and
            // stops accepting connections.
            rig.Store.Crash = true;
            using var planner = Planner(rig, "planner");
            planner.Start();

            HostRig.Until(() => rig.Metric("persistence_faulted") == 1, "the fault");

            Assert.Contains(rig.Log, l => l.Contains("authority paused fail-closed"));
            using var late = new TcpClient();
            Assert.Throws<SocketException>(() => late.Connect(IPAddress.Loopback, rig.Host.Port));
        }

        [Fact]
        public void ChannelDeliversGoodFramesAndClosesOnABadOne()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using var client = new TcpClient();
                client.Connect((IPEndPoint)listener.LocalEndpoint);
                var received = new BlockingCollection<AgentMessage>();
                Exception reason = null;
                var closed = new ManualResetEventSlim();
                using var channel = new AgentChannel(listener.AcceptTcpClient(), (_, m) => received.Add(m), (_, e) => { reason = e; closed.Set(); });
                channel.Start("test-channel");
                var stream = client.GetStream();
                stream.Write(AgentProtocol.Encode(new HeartbeatMessage { SentAtMs = 5 }));
                // After one valid heartbeat frame, a malformed frame follows. The good frame is
                // delivered first, and then the channel closes with InvalidDataException as the
                // reason.
                stream.Write(new byte[] { 1, 0, 0, 0, 99 });

                Assert.True(closed.Wait(10000));
                Assert.IsType<InvalidDataException>(reason);
                Assert.Equal(5, ((HeartbeatMessage)received.Single()).SentAtMs);
                Assert.True(channel.IsClosed);
            }
            finally { listener.Stop(); }
        }
    }
}
