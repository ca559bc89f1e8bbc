/*
 * Starts one Server on loopback for the whole class and drives it through Player connections:
 * slash commands, teleports, fruit, bot launches, NPC talk, and founding a settlement with
 * recruiting. Replies are checked either as raw keys or after Localization.ServerMessage renders
 * them. When world state is needed, tests poll server.Host.LatestView or run a query through
 * server.OnWorld. Only "alice" is an admin, so bob and carla show what non-admins get.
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
using forever.Goap.Protocol;
using forever.LiveState;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Networking.Types;
using forever.Terrain;
using GameServer;
using Newtonsoft.Json;
using Xunit;

namespace Program.Tests.Client
{
    // Slash commands and NPC talk against the game server stand-in, read with the client's own classes
    // (Localization.ServerMessage, the reply and speech keys, the bot plan). Localization is static: not in parallel.
    [Collection(ClientStartCollection.Name)]
    public class ServerCommandTests : IClassFixture<ServerCommandTests.Host>
    {
        /// <summary>
        /// Port 0 and AssetsPort 0 let the OS choose free ports, Seed 1 makes world generation
        /// repeat, and the no-op Log keeps the server quiet. Start runs in the constructor, and
        /// Dispose stops the server after the last test.
        /// </summary>
        public sealed class Host : IDisposable
        {
            public readonly Server Server = new(new ServerOptions { Port = 0, Bind = "127.0.0.1", Seed = 1, AssetsPort = 0, Admins = new[] { "alice" }, Log = _ => { } });
            public Host() => Server.Start();
            public void Dispose() => Server.Dispose();
        }

        readonly Server server;
        public ServerCommandTests(Host host) => server = host.Server;

        [Fact]
        public void CommandsAreCheckedAgainstRightsCarriedOutAndAnsweredInTheClientsReplyLines()
        {
            using var alice = new Player(server, "alice");
            using var bob = new Player(server, "bob");
            // A non-admin calling an admin command gets the same "unknown command" reply as an
            // admin calling a command that does not exist.
            Assert.Equal("[Server] Unbekannter Befehl.", bob.Say("/time +1"));
            Assert.Equal("[Server] Unbekannter Befehl.", alice.Say("/zaubern"));
            // A known command with an unreadable argument answers with its usage line instead.
            Assert.StartsWith("[Server] Aufruf: /time", alice.Say("/time soon"));
            Assert.Equal("[Server] Die Zeit läuft 2 h vor.", alice.Say("/time +2"));
            // Everyone gets the clock running the hours on.
            bob.Next(PacketType.WORLD_TIME, p => WorldClock.FromBytes(p.PacketData).FastForwardRemainingHours > 1.5);

            // Teleported onto the other player, who then sees the visitor.
            Assert.Equal("[Server] " + alice.Login.DisplayName + " wurde teleportiert.", alice.Say("/tp player bob"));
            // Alice's new position comes from her TELEPORT packet. Visitor looks in an entity set
            // for her character within 1 m of that spot, and bob waits until such a set arrives.
            var at = UnitySerializer.Deserialize<SStatePayload>(alice.Next(PacketType.TELEPORT).PacketData).ToStatePayload().position;
            NetEntityData Visitor(NetworkPacket p) => UnitySerializer.Deserialize<NetEntityDataSet>(p.PacketData).Entities
                .FirstOrDefault(e => Guid.Parse(e.worldEntityId) == Guid.Parse(alice.Login.CharacterId) && UnityEngine.Vector3.Distance(new(e.positionX, e.positionY, e.positionZ), at) < 1f);
            Assert.Equal(alice.Login.DisplayName, Visitor(bob.Next(PacketType.ENTITIES, p => Visitor(p) != null)).displayName);
        }

        [Fact]
        public void FruitFallsRipeWithinPickupReachAndAPlayerTeleportedUnderTheGroundIsPutBackOnIt()
        {
            using var alice = new Player(server, "alice");
            alice.Walk();
            // The first input makes the server send a state payload, and its position is taken as
            // her feet.
            var at = UnitySerializer.Deserialize<SStatePayload>(alice.Next(PacketType.STATE_PAYLOAD).PacketData).ToStatePayload().position;
            var feet = new Vec3d(at.x, at.y, at.z);
            Assert.Equal("[Server] 2× Apfel erhalten.", alice.Say("/fruit 2"));
            var entries = new List<VegetationDeltaCodec.Entry>();
            long now = 0;
            // Each RESOURCE_DELTAS packet is decoded into entries, and full snapshots (all set)
            // are skipped. entries is left holding the first partial update, which must hold
            // exactly the two planted apples, fully grown at the packet's time and within pickup
            // reach of her feet.
            alice.Next(PacketType.RESOURCE_DELTAS, p => { entries.Clear(); VegetationDeltaCodec.Decode(p.PacketData, out now, out bool all, entries); return !all; });
            Assert.All(entries, e => Assert.True(e.Delta.State == VegetationDeltaState.Planted && e.Delta.Growth(now) == 1f
                && server.Vegetation.Catalog[e.Delta.Species].Id == "apple" && (e.Delta.Position - feet).Length < ClickToBuild.PickupRadius));
            Assert.Equal(2, entries.Count);

            // The interaction run's fall guard: 25 m into the ground, the next step puts the player back on it.
            var inside = feet - feet.Normalized() * 25;
            alice.Say(FormattableString.Invariant($"/tp {inside.X} {inside.Y} {inside.Z}"));
            alice.Next(PacketType.TELEPORT);
            // The walk step after the teleport makes the server send a second TELEPORT with the
            // corrected position. Its radius must reach at least the terrain surface in that
            // direction.
            alice.Walk();
            var back = UnitySerializer.Deserialize<SStatePayload>(alice.Next(PacketType.TELEPORT).PacketData).ToStatePayload().position;
            var up = new Vec3d(back.x, back.y, back.z);
            Assert.True(up.Length >= server.Terrain.SurfaceRadius(up.Normalized()), up.ToString());
        }

        [Fact]
        public void BotsCycleSendsTheLaunchPacketOfTheSlotsBotWhichLogsInWithIt()
        {
            // Only the login is needed here, so no spawn is requested.
            using var alice = new Player(server, "alice", spawn: false);
            Assert.StartsWith("[Server] 1 Bots gestartet (walk, 1 min)", alice.Say("/bots cycle 2 walk 1"));
            // The launch payload is key=value lines. Splitting at the first '=' only keeps any '='
            // inside a value, such as the password.
            var launch = Encoding.UTF8.GetString(alice.Next(PacketType.HEADLESS_BOT).PacketData).Split('\n').Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
            Assert.Equal((BotSoakPlan.BotName("alice", 2), "walk", "1"), (launch["name"], launch["profile"], launch["minutes"]));
            Assert.True(BotCommand.IsProfile(launch["profile"]));
            // The bot account accepts the password that the launch packet carries.
            using (var bot = new Player(server, launch["name"], launch["password"], spawn: false)) Assert.True(bot.Login.Ok);
            // The next launch of the slot carries the password the bot's account now has.
            alice.Raw("/bots cycle 2 walk 1");
            Assert.Contains("password=" + launch["password"] + "\n", Encoding.UTF8.GetString(alice.Next(PacketType.HEADLESS_BOT).PacketData));
        }

        [Fact]
        public void NpcTalkAnswersWithTheResidentsSpeechNearAndTooFarFromAfar()
        {
            using var alice = new Player(server, "alice");
            // Waits until the world has at least one resident.
            var resident = Resident(r => true);
            // Teleports to latitude 80 on the other hemisphere from the resident, so a resident at
            // latitude 30 sends her to "-80 0". That is far enough for the "too far" answer.
            var far = alice.Say("/tp geo " + (ResidentLatitude(resident) > 0 ? "-80 0" : "80 0"));
            Assert.EndsWith("wurde teleportiert.", far);
            alice.Send(PacketType.CS_NpcTalk, UnitySerializer.Serialize(resident.Id.ToString("D")));
            Assert.Equal("[" + resident.Name + "] Du bist zu weit entfernt.", Localization.ServerMessage(alice.Next(PacketType.CHAT).PacketData.ToSString()));

            // Say also consumes the teleport's CHAT reply, so the next CHAT read below is the
            // answer to the talk.
            alice.Say("/tp npc " + resident.Id.ToString("D"));
            alice.Send(PacketType.CS_NpcTalk, UnitySerializer.Serialize(resident.Id.ToString("D")));
            var line = alice.Next(PacketType.CHAT).PacketData.ToSString();
            // The reply must parse as NPC speech and must not be the too-far rule.
            Assert.True(NpcSpeechKeys.TryParse(line, out _, out var fields) && fields[NpcSpeechKeys.Rule] != NpcSpeechKeys.TooFar, line);
            Assert.StartsWith("[" + resident.Name + "] Hallo, mein Name ist " + resident.Name + ".", Localization.ServerMessage(line));
        }

        [Fact]
        public async System.Threading.Tasks.Task FoundedSettlementRecruitsAResidentThroughTheWorldAndARequestIsAnsweredOnce()
        {
            using var carla = new Player(server, "carla");
            Assert.Equal("[Server] Du gehörst zu keiner Siedlung.", carla.Say("/settlement status"));
            // Somewhere no settlement's territory reaches.
            Resident(r => true);
            var view = server.Host.LatestView;
            // Candidate points sit on a grid of 36: latitudes -60 to 60 in steps of 24 (i % 6) and
            // longitudes -150 to 150 in steps of 60 (i / 6). The first point farther than 700 from
            // every settlement centre is used, and First throws if none is.
            var free = Enumerable.Range(0, 36).Select(i => (Lat: -60 + i % 6 * 24, Lon: -150 + i / 6 * 60))
                .First(g => view.Settlements.All(s => Distance(s.Center, g.Lat, g.Lon) > 700));
            // Players spawn beside the first settlement: an admin moves her there.
            using (var alice = new Player(server, "alice")) Assert.EndsWith("teleportiert.", alice.Say(FormattableString.Invariant($"/tp move carla geo {free.Lat} {free.Lon}")));
            Guid campfire = Guid.NewGuid(), request = Guid.NewGuid();
            // Founding again with the same campfire and request ids returns the identical reply
            // line, so the request is answered once rather than founding a second settlement.
            var founded = carla.Raw("/settlement found " + campfire + " " + request);
            // The reply key's fields give the new settlement's id and name, used below.
            Assert.True(ServerReplyKeys.TryParse(founded, out var key, out var fields) && key == "settlement_founded", founded);
            Assert.Equal(founded, carla.Raw("/settlement found " + campfire + " " + request));
            var settlement = Guid.Parse(fields["settlement"]);

            // Picks a resident that is not yet in the new settlement, so a successful recruit has
            // to change its SettlementId.
            var resident = Resident(r => r.SettlementId != settlement);
            var recruited = carla.Raw("/recruit " + resident.Id + " " + Guid.NewGuid());
            Assert.Equal("[Server] " + resident.Name + " wurde für " + fields["name"] + " angeworben.", Localization.ServerMessage(recruited));
            // OnWorld runs the query against the world and returns the result, confirming the move
            // in the world itself and not only in the reply.
            Assert.Equal(settlement, await server.OnWorld(w => w.BuildView().Residents.Single(r => r.Id == resident.Id).SettlementId));
        }

        // A resident of the running world, once the host has residents.
        forever.Goap.Agents.ResidentView Resident(Func<forever.Goap.Agents.ResidentView, bool> match)
        {
            // Polls every 100 ms for up to 60 s. LatestView is null until the host publishes its
            // first view, and the ?. covers that.
            var until = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < until)
            {
                var found = server.Host.LatestView?.Residents.FirstOrDefault(match);
                if (found != null) return found;
                Thread.Sleep(100);
            }
            throw new TimeoutException("no resident");
        }

        /// <summary>
        /// Latitude in degrees is asin(Y / |P|), with Y as the polar axis: a position straight up
        /// the Y axis gives 90 and one on the XZ plane gives 0.
        /// </summary>
        static double ResidentLatitude(forever.Goap.Agents.ResidentView r) => Math.Asin(r.Position.Y / Math.Sqrt(r.Position.X * r.Position.X + r.Position.Y * r.Position.Y + r.Position.Z * r.Position.Z)) * 180 / Math.PI;

        /// <summary>
        /// Places the latitude and longitude on a sphere of the terrain's radius at (r·cos lat·sin
        /// lon, r·sin lat, r·cos lat·cos lon) and returns the straight-line chord to centre, not
        /// the arc. For example, latitude 0 and longitude 0 give (0, 0, r).
        /// </summary>
        double Distance(Vec3 centre, double lat, double lon)
        {
            double a = lat * Math.PI / 180, b = lon * Math.PI / 180, radius = server.Terrain.Radius;
            return Math.Sqrt(Math.Pow(centre.X - radius * Math.Cos(a) * Math.Sin(b), 2) + Math.Pow(centre.Y - radius * Math.Sin(a), 2) + Math.Pow(centre.Z - radius * Math.Cos(a) * Math.Cos(b), 2));
        }
    }
}
