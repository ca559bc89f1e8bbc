/*
 * Drives a live game server over a local TCP connection as a logged-in client and checks world
 * edits end to end: harvesting scatter sources, equipping, placing and removing designer objects,
 * proposing and building sites, standing on a completed module, listing buildable assets and
 * crafting. One fixture logs in and reads the world parameters, settlement view and spawn. It is
 * shared by every test of the class, so grants, placed buildings and the player's position persist
 * between tests, and each test picks its own spot and items. Requests carry fresh ids, and replies
 * are matched by id or by predicate through Next. Two tests do not use the socket: one drives
 * resident agents on a server of its own, and the other only loads the shipped economy catalogue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using forever.LiveState;
using forever.Networking;
using forever.Networking.Assets;
using forever.Networking.Equipment;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Networking.Types;
using forever.RuntimeSupport;
using forever.Terrain;
using GameServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.Networking
{
    // World edits, building, crafting and equipment of one player, as the client's request and reply classes carry them,
    // with the game server stand-in as the host of 004's scatter and 008's world and inventory authorities.
    public sealed class WorldEditFixture : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which Server.Port reports once started; the
        /// fixture logs in under the name listed in Admins.
        /// </summary>
        public readonly Server Server = new(new ServerOptions { Port = 0, Bind = "127.0.0.1", Seed = 1, Admins = new[] { "tester" }, Log = _ => { } });
        readonly TcpClient tcp;
        readonly NetworkStream stream;
        public WorldParameters World;
        public Vec3d Spawn;
        public SettlementViewPacket View;
        public string Name;

        public WorldEditFixture()
        {
            // Start comes first because the client connects to Server.Port, which with port 0 is
            // only assigned once the server listens.
            Server.Start();
            tcp = new TcpClient("127.0.0.1", Server.Port);
            stream = tcp.GetStream();
            // A read blocks for at most 20 s, so a silent server makes the read throw an
            // IOException instead of hanging the test run.
            stream.ReadTimeout = 20000;
            // Next throws away packets of other kinds, so these waits must follow the order in
            // which the server sends them; waiting for a later kind first would discard the
            // earlier packet.
            var outcome = Login(new JObject { ["Name"] = "tester", ["Password"] = "geheim-Passwort1" });
            Assert.True((bool)outcome["Ok"], outcome.ToString());
            Name = (string)outcome["DisplayName"];
            var parameters = Next(PacketType.WORLD_PARAMETERS);
            World = WorldParameters.FromBytes(parameters.PacketData);
            // The terrain details arrive as JSON next to the binary parameters, together with a
            // hash, and are attached to World so that the scatter the harvest test builds from it
            // uses the same catalogue.
            World.TerrainDetails = TerrainDetailsDocument.Parse(parameters.TerrainDetailsJson, parameters.TerrainDetailsHash);
            View = SettlementViewPacket.Deserialize(Next(PacketType.SETTLEMENT_VIEW_RESPONSE).PacketData);
            Send(PacketType.CS_RequestSpawnPlayer, Array.Empty<byte>());
            // The spawn reply wraps the player's entity; its position becomes Spawn, the point
            // every placement and reach check below is measured from.
            var spawn = UnitySerializer.Deserialize<SpawnObjectData>(Next(PacketType.SPAWN_PLAYER).PacketData).NetEntityData;
            Spawn = new Vec3d(spawn.positionX, spawn.positionY, spawn.positionZ);
        }

        JObject Login(JObject attempt)
        {
            // The attempt goes out under the LOGIN_RESULT kind, which is also the kind of the
            // reply.
            Send(PacketType.LOGIN_RESULT, Encoding.UTF8.GetBytes(attempt.ToString()));
            return JObject.Parse(Encoding.UTF8.GetString(Next(PacketType.LOGIN_RESULT).PacketData));
        }

        public void Send(PacketType type, byte[] data)
        {
            // Only the type and data are set; the session, sequence, flags and tick fields keep
            // their defaults.
            byte[] frame = PacketFraming.Frame(NetworkPacketSerializer.ToBytes(new NetworkPacket { PacketType = (int)type, PacketData = data }));
            stream.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Holds the operations unpacked from a state sync batch; they are handed out before the
        /// stream is read again, which keeps them in order.
        /// </summary>
        readonly Queue<NetworkPacket> batched = new();

        // The next packet of this kind (and matching, when given) the server sends; others are skipped.
        public NetworkPacket Next(PacketType type, Func<NetworkPacket, bool> match = null)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            for (;;)
            {
                // The 20 s limit is checked once per packet, so a steady flow of unrelated packets
                // cannot keep the loop running forever, while a single blocked read is bounded by
                // ReadTimeout.
                Assert.True(watch.Elapsed.TotalSeconds < 20, "no " + type);
                // ReadFrame returns null at a clean end of stream, and that is turned into
                // EndOfStreamException so the wait fails at once.
                var packet = batched.Count > 0 ? batched.Dequeue() : NetworkPacketSerializer.FromBytes(PacketFraming.ReadFrame(stream) ?? throw new EndOfStreamException());
                // After the spawn the synchronised kinds come in state sync batches, applied in order as the client does.
                if (packet.PacketType == (int)PacketType.STATE_SYNC)
                    foreach (var operation in StateSyncBatch.Decode(packet.PacketData).Operations) batched.Enqueue(new NetworkPacket { PacketType = operation.PacketType, PacketData = operation.Payload });
                else if (packet.PacketType == (int)type && (match == null || match(packet))) return packet;
            }
        }

        /// <summary>
        /// Waits for the first chat line that starts with the prefix, compared ordinally, and
        /// returns it decoded.
        /// </summary>
        public string Chat(string prefix) => UnitySerializer.ToSString(Next(PacketType.CHAT, p => UnitySerializer.ToSString(p.PacketData).StartsWith(prefix, StringComparison.Ordinal)).PacketData);

        public EquipmentResponse Equipment(EquipmentRequest request)
        {
            // A fresh id per call lets the reply be picked out by id, so a late reply to an
            // earlier request is skipped instead of being taken.
            request.Id = Guid.NewGuid();
            Send(PacketType.EquipmentRequest, request.Encode());
            return EquipmentResponse.Decode(Next(PacketType.EquipmentResponse, p => EquipmentResponse.Decode(p.PacketData).Id == request.Id).PacketData);
        }

        /// <summary>
        /// Takes a new snapshot and sums the item over every backpack entry, since one item may be
        /// split over several entries; an absent item gives 0, and Single throws unless there is
        /// exactly one backpack.
        /// </summary>
        public int Backpack(string item) => Equipment(new EquipmentRequest { Action = EquipmentKeys.Snapshot })
            .Containers.Single(c => c.Role == EquipmentKeys.Backpack).Entries.Where(e => e.ItemKey == item).Sum(e => e.Quantity);

        public BuildingClientResult Building(BuildingClientRequest request)
        {
            request.Id = Guid.NewGuid();
            // Building requests also carry their issue time as UTC ticks.
            request.IssuedUtcTicks = DateTime.UtcNow.Ticks;
            // The request goes out under BUILDING_RESPONSE, the same kind its result comes back
            // as.
            Send(PacketType.BUILDING_RESPONSE, request.Encode());
            return BuildingClientResult.Decode(Next(PacketType.BUILDING_RESPONSE, p => BuildingClientResult.Decode(p.PacketData).Id == request.Id).PacketData);
        }

        /// <summary>
        /// The client connection is closed before the server is disposed.
        /// </summary>
        public void Dispose() { tcp.Dispose(); Server.Dispose(); }
    }

    public class WorldEditTests : IClassFixture<WorldEditFixture>
    {
        readonly WorldEditFixture peer;
        public WorldEditTests(WorldEditFixture peer) => this.peer = peer;

        [Fact]
        public void HarvestTakesTheSourceFromTheScatterAndBooksItsYieldWhileAnUnknownIndexIsRefused()
        {
            // Builds the terrain and vegetation scatter again from the received parameters, so the
            // source chosen here is named by the same cell, layer and index that the server uses.
            var terrain = new PlanetTerrain(peer.World);
            string cache = Path.Combine(Path.GetTempPath(), "forever-gameserver", "hydrology");
            // The hydrology and standing water maps are loaded from a cache under the temp folder
            // or built there, and they are attached before the scatter is created from the
            // terrain.
            var hydrology = HydrologyMap.LoadOrBuild(terrain, cache);
            terrain.AttachHydrology(hydrology, StandingWater.LoadOrBuild(terrain, hydrology, cache));
            var scatter = new VegetationScatter(terrain, peer.World.TerrainDetails.Catalog);
            var rules = ResourceCatalog.LoadOrDefault(null);
            // Looks for the nearest source within radius 12 of the spawn on the bush, rock or
            // detail layers whose species has a harvestable rule and can be taken by hand, so the
            // harvest needs no tool.
            Assert.True(scatter.FindNearest(peer.Spawn, 12, new[] { VegetationLayer.Bushes, VegetationLayer.Rocks, VegetationLayer.Details },
                c => rules.TryGet(scatter.Catalog[c.Species].Id, out var r) && r.Harvestable && HarvestTools.ByHand(scatter.Catalog[c.Species].Layer.ToString(), scatter.Catalog[c.Species].Id),
                out var cell, out var layer, out var source));
            rules.TryGet(scatter.Catalog[source.Species].Id, out var rule);
            // The count is taken before the harvest, so the check below holds whatever earlier
            // tests granted.
            int before = peer.Backpack(rule.ItemName);

            // Index 999999 is expected to name no source in that cell, so the destroy request is
            // refused with a building chat line.
            peer.Send(PacketType.CS_RequestDestroyWorldEntity, UnitySerializer.Serialize(VegetationId.Format(cell, layer, 999999)));
            Assert.StartsWith("[Bauen] Abgelehnt: ", peer.Chat("[Bauen]"));

            peer.Send(PacketType.CS_RequestDestroyWorldEntity, UnitySerializer.Serialize(VegetationId.Format(cell, layer, source.Index)));
            var entries = new List<VegetationDeltaCodec.Entry>();
            // The reply is a partial delta, with all false, and its first entry marks exactly this
            // source as removed.
            VegetationDeltaCodec.Decode(peer.Next(PacketType.RESOURCE_DELTAS).PacketData, out _, out bool all, entries);
            Assert.False(all);
            Assert.Equal((cell, layer, source.Index, VegetationDeltaState.Removed), (entries[0].Delta.Cell, entries[0].Delta.Layer, entries[0].Delta.Index, entries[0].Delta.State));
            // The harvest books the rule's quantity of its item into the backpack and announces it
            // in chat.
            Assert.Equal($"[Ernte] +{rule.Quantity} {rule.ItemName} geerntet.", peer.Chat("[Ernte]"));
            Assert.Equal(before + rule.Quantity, peer.Backpack(rule.ItemName));

            // Taken once: the same source again is no longer in the scatter.
            peer.Send(PacketType.CS_RequestDestroyWorldEntity, UnitySerializer.Serialize(VegetationId.Format(cell, layer, source.Index)));
            Assert.StartsWith("[Bauen] Abgelehnt: ", peer.Chat("[Bauen]"));
        }

        [Fact]
        public void EquipMovesTheBackpackEntryIntoTheHandAndUnequipBackWhileAnEntryNotOwnedIsRefused()
        {
            // Granting the hammer first keeps the test independent of the starting inventory; the
            // snapshot then gives the hammer's entry number.
            Assert.True(peer.Equipment(new EquipmentRequest { Action = EquipmentKeys.Grant, TargetContainer = EquipmentKeys.Backpack, ItemKey = "PrimitiveStoneHammer", Quantity = 1 }).Success);
            var backpack = peer.Equipment(new EquipmentRequest { Action = EquipmentKeys.Snapshot }).Containers.Single(c => c.Role == EquipmentKeys.Backpack);
            var hammer = backpack.Entries.First(e => e.ItemKey == "PrimitiveStoneHammer");

            // An entry number 7 above the highest in the backpack cannot exist, so the equip is
            // refused with item_missing.
            var missing = peer.Equipment(new EquipmentRequest { Action = EquipmentKeys.Equip, SourceContainer = EquipmentKeys.Backpack, EntryNo = backpack.Entries.Max(e => e.EntryNo) + 7, Quantity = 1, Slot = EquipmentKeys.OffHand });
            Assert.Equal((false, "item_missing"), (missing.Success, missing.Reason));

            var equipped = peer.Equipment(new EquipmentRequest { Action = EquipmentKeys.Equip, SourceContainer = EquipmentKeys.Backpack, EntryNo = hammer.EntryNo, Quantity = 1, Slot = EquipmentKeys.OffHand });
            Assert.True(equipped.Success, equipped.Reason);
            Assert.Equal("PrimitiveStoneHammer", equipped.Hands.Single(h => h.Slot == EquipmentKeys.OffHand).ItemKey);

            var unequipped = peer.Equipment(new EquipmentRequest { Action = EquipmentKeys.Unequip, TargetContainer = EquipmentKeys.Backpack, Slot = EquipmentKeys.OffHand });
            Assert.True(unequipped.Success, unequipped.Reason);
            Assert.DoesNotContain(unequipped.Hands, h => h.Slot == EquipmentKeys.OffHand);
            // After unequipping, the backpack holds the hammer quantity that was read before
            // equipping, so the round trip neither lost nor duplicated the item.
            Assert.Equal(hammer.Quantity, unequipped.Containers.Single(c => c.Role == EquipmentKeys.Backpack).Entries.Where(e => e.ItemKey == "PrimitiveStoneHammer").Sum(e => e.Quantity));
        }

        [Fact]
        public void DesignerPlacementWithinReachIsSpawnedAndDespawnedWhileOneOutOfReachIsRefused()
        {
            // This is the asset path of a placeable designer model; the buildable catalogue test
            // later expects its file name too.
            const string campfire = "assets/thirdparty/designer/generated/designer_campfire.prefab";
            // Builds a spawn request for the campfire at a world point, with identity rotation and
            // unit scale.
            SpawnObjectData At(Vec3d p) => new() { AssetName = campfire, Scale = 1, NetEntityData = new NetEntityData { positionX = (float)p.X, positionY = (float)p.Y, positionZ = (float)p.Z, rotationW = 1 } };
            // Positions are measured from the planet centre, as Beside shows, so scaling the spawn
            // by 1.05 lifts the point by 5 % of its distance from the centre, which is out of
            // reach, and the request is refused.
            peer.Send(PacketType.CS_RequestSpawnObject, UnitySerializer.Serialize(At(peer.Spawn * 1.05)));
            Assert.StartsWith("[Bauen] Abgelehnt: ", peer.Chat("[Bauen]"));

            // At the spawn itself the placement is accepted and sent back as a spawned object with
            // the requested asset and X position.
            peer.Send(PacketType.CS_RequestSpawnObject, UnitySerializer.Serialize(At(peer.Spawn)));
            var spawned = UnitySerializer.Deserialize<SpawnObjectData>(peer.Next(PacketType.SPAWN_OBJECT).PacketData);
            Assert.Equal(campfire, spawned.AssetName);
            Assert.Equal((float)peer.Spawn.X, spawned.NetEntityData.positionX);

            peer.Send(PacketType.CS_RequestDestroyWorldEntity, UnitySerializer.Serialize(spawned.WorldEntityId));
            // The despawn carries the same id that the spawn reported, this time as a Guid.
            Assert.Equal(Guid.Parse(spawned.WorldEntityId), UnitySerializer.Deserialize<Guid>(peer.Next(PacketType.DE_SPAWN_OBJECT).PacketData));
        }

        [Fact]
        public void ViewGrantsBuildingRightsAndAProposedSiteTakesTheDeliveredMaterials()
        {
            // The settlement view sent at login must name the same module catalogue id and hash as
            // the definitions loaded from the shipped directory.
            var modules = VersionedGoapDefinition.LoadDirectoryWithConstructionStability(AgentCatalog.FindDefaultDirectory()).ConstructionModules;
            Assert.True(peer.View.BuildingRightsActive);
            Assert.Equal((modules.Id, modules.Hash), (peer.View.ModuleCatalogId, peer.View.ModuleCatalogHash));

            var proposed = peer.Building(new BuildingClientRequest { Action = BuildingClientAction.ProposeBuilding, Worksite = "House", X = peer.Spawn.X, Y = peer.Spawn.Y, Z = peer.Spawn.Z });
            Assert.Equal("ok", proposed.Reason);
            // Views are awaited until one lists a building owned by the fixture's display name,
            // and that site must have both a building id and an owner id.
            var site = SettlementViewPacket.Deserialize(peer.Next(PacketType.SETTLEMENT_VIEW_RESPONSE,
                p => SettlementViewPacket.Deserialize(p.PacketData).Buildings.Any(b => b.OwnerPlayer == peer.Name)).PacketData).Buildings.Single(b => b.OwnerPlayer == peer.Name);
            Assert.NotEqual(Guid.Empty, site.BuildingId);
            Assert.NotEqual(Guid.Empty, site.OwnerId);

            // Contributing without wood is refused; once two wood are granted, the contribution
            // succeeds and takes all of it, which leaves 0 in the backpack.
            Assert.Equal("missing_materials", peer.Building(new BuildingClientRequest { Action = BuildingClientAction.ContributeMaterials, Site = site.Id }).Reason);
            Assert.True(peer.Equipment(new EquipmentRequest { Action = EquipmentKeys.Grant, TargetContainer = EquipmentKeys.Backpack, ItemKey = "Wood", Quantity = 2 }).Success);
            Assert.Equal("ok", peer.Building(new BuildingClientRequest { Action = BuildingClientAction.ContributeMaterials, Site = site.Id }).Reason);
            Assert.Equal(0, peer.Backpack("Wood"));
        }

        // A module of the player's building, placed within reach beside the spawn (away from the other tests' sites) as the view shows it.
        BuildingView Module(string worksite, Vec3d at, Guid building = default, Guid host = default)
        {
            // With building and host left empty, the module is placed on its own; the floor test
            // passes the foundation's ids so the floor is placed onto it.
            Assert.Equal("ok", peer.Building(new BuildingClientRequest { Action = BuildingClientAction.PlaceComponent, Worksite = worksite, Building = building, Host = host, X = at.X, Y = at.Y, Z = at.Z }).Reason);
            // A later view is recognised by worksite and by X and Z within 1e-3; Y is not
            // compared.
            bool Placed(BuildingView b) => b.WorksiteId == worksite && Math.Abs(b.Position.X - at.X) < 1e-3 && Math.Abs(b.Position.Z - at.Z) < 1e-3;
            return SettlementViewPacket.Deserialize(peer.Next(PacketType.SETTLEMENT_VIEW_RESPONSE, p => SettlementViewPacket.Deserialize(p.PacketData).Buildings.Any(Placed)).PacketData).Buildings.Single(Placed);
        }

        /// <summary>
        /// Returns a point 19 along a tangent from the spawn, on side +1 or -1, raised to 2 above
        /// the terrain surface in that direction. The two sides keep the module tests apart from
        /// each other and from the house proposed at the spawn.
        /// </summary>
        Vec3d Beside(double side)
        {
            var up = peer.Spawn.Normalized();
            var d = (peer.Spawn + forever.Movement.MovementMath.AnyTangent(up).Normalized() * (19 * side)).Normalized();
            return d * (peer.Server.Terrain.SurfaceRadius(d) + 2);
        }

        [Fact]
        public void PartPlacedOntoAFoundationJoinsItsBuildingAndModulesKeepTheirSizeInMetres()
        {
            var at = Beside(1);
            var foundation = Module("construction.module.foundation.v1", at);
            // A foundation measures 4 by 0.5 by 4.
            Assert.Equal((4.0, 0.5, 4.0), (foundation.Size.X, foundation.Size.Y, foundation.Size.Z));
            // The floor goes 0.5 higher along the local up, which is the foundation's height, and
            // names the foundation as its host.
            var floor = Module("construction.module.floor.v1", at + at.Normalized() * 0.5, foundation.BuildingId, foundation.Id);
            Assert.Equal(foundation.BuildingId, floor.BuildingId);
            // Its distance from the centre must equal the foundation point's distance plus 0.5, to
            // 3 decimals.
            Assert.Equal(at.Length + 0.5, new Vec3d(floor.Position.X, floor.Position.Y, floor.Position.Z).Length, 3);
        }

        [Fact]
        public void CompletedModuleCarriesThePlayer()
        {
            var at = Beside(-1);
            var slab = Module("construction.module.foundation.v1", at);
            Assert.True(peer.Equipment(new EquipmentRequest { Action = EquipmentKeys.Grant, TargetContainer = EquipmentKeys.Backpack, ItemKey = "Stone", Quantity = 8 }).Success);
            Assert.True(peer.Equipment(new EquipmentRequest { Action = EquipmentKeys.Grant, TargetContainer = EquipmentKeys.Backpack, ItemKey = "Boards", Quantity = 4 }).Success);
            // The granted eight stone and four boards are contributed, and the views are then
            // awaited until this slab shows as completed.
            Assert.Equal("ok", peer.Building(new BuildingClientRequest { Action = BuildingClientAction.ContributeMaterials, Site = slab.Id }).Reason);
            peer.Next(PacketType.SETTLEMENT_VIEW_RESPONSE, p => SettlementViewPacket.Deserialize(p.PacketData).Buildings.Any(b => b.Id == slab.Id && b.Completed));

            // Dropped onto it from a metre above, the player comes to rest on its top, two metres above the ground.
            void Teleport(Vec3d to) => peer.Send(PacketType.CS_Broadcast, UnitySerializer.Serialize(FormattableString.Invariant($"{peer.Name}: /tp {to.X} {to.Y} {to.Z}")));
            // The slab point plus 1.5 along its up starts the player one metre above the expected
            // resting height of at.Length + 0.5.
            Teleport(at + at.Normalized() * 1.5);
            peer.Next(PacketType.TELEPORT);
            StatePayload state = default;
            // Fifty empty inputs each bring one state reply, which gives the player time to fall
            // and settle; only the last state is checked.
            for (int tick = 1; tick <= 50; tick++)
            {
                peer.Send(PacketType.PLAYER_INPUT, new InputPayload { tick = tick, CameraRotation = UnityEngine.Quaternion.identity }.Serialize());
                state = peer.Next(PacketType.STATE_PAYLOAD).PacketData.DeserializeStatePayload();
            }
            // Comparing the distance from the centre rather than the vector makes the check
            // independent of the tangent direction; precision 1 compares both values rounded to
            // one decimal.
            Assert.Equal(at.Length + 0.5, new Vec3d(state.position.x, state.position.y, state.position.z).Length, 1);
            // The player is returned to the spawn so that later tests, which place things relative
            // to Spawn, start from there.
            Teleport(peer.Spawn);
            peer.Next(PacketType.TELEPORT);
        }

        [Fact]
        public void BuildableCatalogueListsTheDesignerModels()
        {
            peer.Send(PacketType.BUILDABLE_ASSETS, BuildableAssetsProtocol.EncodeRequest());
            var assembler = new BuildableAssetsAssembler();
            ItemAssetMetadataResult result;
            // The catalogue arrives in several packets, and the assembler is fed replies until it
            // yields either the assets or a reason.
            do result = assembler.Accept(peer.Next(PacketType.BUILDABLE_ASSETS).PacketData, DateTime.UtcNow);
            while (result.Assets == null && result.Reason == null);
            var names = result.Assets.Assets.Select(a => Path.GetFileNameWithoutExtension(a.Name)).ToList();
            Assert.Contains("designer_campfire", names);
            Assert.Contains(EquipmentCatalog.ChestAssetKey, names);
            // The list must also hold more names than the fixed model asset list.
            Assert.True(names.Count > ItemAssetMetadataProtocol.ModelAssetNames.Count);
        }

        [Fact]
        public void CraftIntentOfTheListedDefinitionsStartsTheCraft()
        {
            Assert.True(peer.Equipment(new EquipmentRequest { Action = EquipmentKeys.Grant, TargetContainer = EquipmentKeys.Backpack, ItemKey = "Stone", Quantity = 1 }).Success);
            // The listing carries the definition hash that every intent must echo, which is why
            // the intent sent with "stale" is refused with craft_definition_mismatch.
            peer.Send(PacketType.CRAFT_BUILDING_RESPONSE, new PlayerCraftRequest { Action = PlayerCraftAction.List, Context = PlayerCraftContext.Inventory }.Encode());
            var list = PlayerCraftCatalog.Decode(peer.Next(PacketType.CRAFT_BUILDING_RESPONSE).PacketData);
            Assert.True(list.CraftV2Available);

            long issued = CraftClientIntent.IssueTime(DateTime.UtcNow);
            var intent = new CraftClientIntent { Id = CraftClientIntent.NewId(issued), IssuedUtcTicks = issued, Context = PlayerCraftContext.Inventory, Recipe = "stone_blade_by_hand", Cycles = 1, DefinitionHash = "stale" };
            peer.Send(PacketType.CraftClientIntent, intent.Encode());
            Assert.Equal("craft_definition_mismatch", CraftClientIntentResult.Decode(peer.Next(PacketType.CraftClientIntent).PacketData).Reason);

            // The retry takes a new id derived from issued + 1, so it differs from the refused
            // intent, and it carries the listed hash.
            intent.Id = CraftClientIntent.NewId(issued + 1);
            intent.DefinitionHash = list.DefinitionHash;
            peer.Send(PacketType.CraftClientIntent, intent.Encode());
            var result = CraftClientIntentResult.Decode(peer.Next(PacketType.CraftClientIntent).PacketData);
            Assert.Equal((intent.Id, true, "ok"), (result.Id, result.Final, result.Reason));
            // After the final ok, the craft status packets are awaited until one reports
            // Completed.
            peer.Next(PacketType.CRAFTING_RESPONSE, p => PlayerCraftStatus.Decode(p.PacketData).Phase == PlayerCraftPhase.Completed);
        }

        [Fact]
        public void ResidentGatherTakesASourceOfTheScatterThroughTheHarvestCommandAndFoodFromTheFruitATreeDrops()
        {
            // This second server is never started; the agent world uses its catalogue, vegetation
            // and clock directly.
            using var server = new Server(new ServerOptions { Port = 0, Log = _ => { } });
            var world = new AgentWorld(server.Catalog, new PlanetAdapter(server), Goap.Agents.AgentSim.Options());
            var results = new List<ResultMessage>();
            world.ResultReady += results.Add;
            // A town among the trees that bear apples, the only wild food of the shipped recipes.
            var random = new Random(1);
            int bearer = server.Vegetation.Catalog.IndexOf("deciduous");
            Vec3d at;
            do at = server.SurfacePoint(random);
            while (!server.Vegetation.FindNearest(at, 200, new[] { VegetationLayer.Trees }, v => v.Species == bearer, out _, out _, out _));
            var town = world.FoundPlayerSettlement(new Vec3(at.X, at.Y, at.Z), out _);
            // Stone first and food second: each round spawns a resident and orders the last listed
            // resident to gather that target.
            foreach (var target in new[] { "Stone", "food" })
            {
                world.Execute(new IntentMessage { CommandId = Guid.NewGuid(), ActorId = town, Kind = "spawn_resident" });
                var gather = new IntentMessage { CommandId = Guid.NewGuid(), ActorId = world.AllResidentIds().Last(), Kind = "gather", Target = target };
                world.Execute(gather);
                // Each step advances the server clock by 1/120 hour, which is 30 s, and ticks the
                // world, for up to 3000 steps or 25 game hours, stopping once the gather has any
                // status other than Accepted.
                for (int i = 0; i < 3000 && !results.Any(r => r.CommandId == gather.CommandId && r.Status != CommandStatus.Accepted); i++)
                {
                    server.Clock.ElapsedHours += 1 / 120.0;
                    world.Tick();
                    System.Threading.Thread.Sleep(2);
                }
                Assert.Equal(CommandStatus.Completed, results.Last(r => r.CommandId == gather.CommandId).Status);
            }
            // Each carry string starts with the item name, so one resident holds Apple as its food
            // and the other holds Stone, sorted for the comparison.
            Assert.Equal(new[] { "Apple", "Stone" }, world.BuildView().Residents.Select(r => r.Carry.Split(' ')[0]).OrderBy(c => c));
            // The gathering removed at least one scatter source, which shows in the server's delta
            // snapshot.
            Assert.Contains(server.Vegetation.Deltas.Snapshot(false), d => d.State == VegetationDeltaState.Removed);
        }

        [Fact]
        public void ShippedEconomyHasPlayerMarketsAndTraders()
        {
            var economy = AgentCatalog.LoadDirectory(AgentCatalog.FindDefaultDirectory()).Economy;
            Assert.Contains("Marketplace", economy.PlayerMarketWorksites);
            Assert.Equal("trader", economy.TraderJobId);
        }
    }
}
