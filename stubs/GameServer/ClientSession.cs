// Stand-in game server: one client connection. Reads framed NetworkPackets, hands each kind to the
// authority that owns it and answers the rest plainly from the request, in the formats the client decodes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Authority;
using forever.LiveState;
using forever.Networking.Equipment;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Networking.Types;
using forever.RuntimeSupport;
using forever.Terrain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    sealed partial class ClientSession : ISettingsPeer, IServicePeer
    {
        readonly Server server;
        readonly TcpClient tcp;
        readonly Stream stream;
        readonly object sendLock = new();
        readonly string context = Guid.NewGuid().ToString("N");
        readonly Random random;
        volatile string account;
        Guid character, chest;
        string displayName = "";
        CharacterAppearance appearance = new();
        long syncRevision;
        PlayerMovement movement;
        ExplorationMap explored;
        readonly List<int> revealed = new();
        /// <summary>Surface metres around the player that count as seen (fog of war).</summary>
        const double RevealRadius = 100;

        public int SessionId { get; }
        public string Account => account;
        public bool Authenticated => account != null;

        public ClientSession(Server server, TcpClient tcp, int sessionId)
        {
            this.server = server;
            this.tcp = tcp;
            tcp.NoDelay = true;
            stream = tcp.GetStream();
            SessionId = sessionId;
            random = new Random(server.Parameters.Seed * 7919 + sessionId);
        }

        public void Run()
        {
            try
            {
                SendHello();
                byte[] frame;
                while ((frame = PacketFraming.ReadFrame(stream)) != null)
                {
                    var packet = NetworkPacketSerializer.FromBytes(frame);
                    try { Handle(packet); }
                    catch (Exception e) when (e is InvalidDataException or FormatException or ProtoBuf.ProtoException or JsonException or ArgumentException)
                    { server.Log($"[UGS] session {SessionId}: bad {(PacketType)packet.PacketType} request: {e.Message}"); }
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidDataException) { }
            finally
            {
                if (movement != null) server.LeftAt[character] = movement.Position;
                Close(); server.Remove(this);
            }
        }

        public void Close() { account = null; tcp.Close(); }

        /// <summary>The session hello. No UDP socket is opened: the client sends nothing but keep-alives over UDP, so the TCP port is announced.</summary>
        void SendHello()
        {
            var local = (IPEndPoint)tcp.Client.LocalEndPoint;
            var address = local.Address.IsIPv4MappedToIPv6 ? local.Address.MapToIPv4() : local.Address;
            string host = address.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + address + "]" : address.ToString();
            var hello = new JObject { ["Protocol"] = 1, ["SessionUri"] = $"udp://{host}:{local.Port}/{SessionId}", ["SessionContext"] = context };
            Send(PacketType.Session, UnitySerializer.Serialize(hello.ToString(Formatting.None)));
        }

        public void Send(PacketType type, byte[] data, Action<NetworkPacket> fill = null)
        {
            if (Synchronized(type) && fill == null) { Replicate(new[] { Operation(type, data ?? Array.Empty<byte>()) }); return; }
            var packet = new NetworkPacket { PacketType = (int)type, SessionId = SessionId, PacketData = data ?? Array.Empty<byte>() };
            fill?.Invoke(packet);
            var frame = PacketFraming.Frame(NetworkPacketSerializer.ToBytes(packet));
            try { lock (sendLock) stream.Write(frame, 0, frame.Length); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { Close(); }
        }

        void ISettingsPeer.Send(SettingsReply kind, byte[] payload) => Send(kind switch
        {
            SettingsReply.Manifest => PacketType.SETTINGS_MANIFEST,
            SettingsReply.Documents => PacketType.SETTINGS_DOCUMENTS,
            _ => PacketType.SETTINGS_ACK,
        }, payload);

        void IServicePeer.Send(ServiceReply kind, byte[] payload) => Send(kind switch
        {
            ServiceReply.GlobeSnapshot => PacketType.GLOBE_CHUNK,
            ServiceReply.FeedbackResult => PacketType.FEEDBACK_RESULT,
            _ => PacketType.FEEDBACK_HISTORY,
        }, payload);

        void Handle(NetworkPacket packet)
        {
            var data = packet.PacketData ?? Array.Empty<byte>();
            var type = (PacketType)packet.PacketType;
            if (type == PacketType.LOGIN_RESULT) { _ = LoginAsync(data); return; }
            if (type == PacketType.CS_Logout) { Close(); return; }
            if (type is PacketType.KeepAlive or PacketType.PathMtuReport) return;
            if (!Authenticated) return;
            switch (type)
            {
                case PacketType.PLAYER_INPUT:
                    // The fall guard: a player more than a unit under the ground (a teleport into it) is put back on the surface.
                    if (movement != null && movement.Position.Length < server.Terrain.SurfaceRadius(movement.Position.Normalized()) - 1)
                        Send(PacketType.TELEPORT, movement.Teleport(Surface(movement.Position)));
                    if (movement?.Step(data) is not { } state) break;
                    Send(PacketType.STATE_PAYLOAD, state);
                    revealed.Clear();
                    if (explored.RevealAround(movement.Position, RevealRadius, server.Parameters.Radius, revealed) > 0)
                        Send(PacketType.DISCOVERY_REVEAL, revealed.SelectMany(BitConverter.GetBytes).ToArray());
                    break;
                case PacketType.CS_Broadcast: Chat(data); break;
                case PacketType.CS_NpcTalk: NpcTalk(data); break;
                case PacketType.CS_RequestSpawnPlayer:
                    var spawn = SpawnPoint();
                    // Movement starts where the client places the player: at the spawn as sent, in floats.
                    movement = new PlayerMovement(server, new Vec3d((float)spawn.X, (float)spawn.Y, (float)spawn.Z));
                    var rotation = movement.Rotation();
                    explored = ExplorationMap.For(server.Parameters);
                    explored.RevealAround(movement.Position, RevealRadius, server.Parameters.Radius, null);
                    Send(PacketType.EXPLORATION_STATE, Encoding.UTF8.GetBytes(explored.ToJson()));
                    Send(PacketType.SPAWN_PLAYER, UnitySerializer.Serialize(new SpawnObjectData
                    {
                        WorldEntityId = character.ToString("D"), WorldEntityType = NetEntityDataType.Player.ToString(), AssetName = CharacterBodyAssets.AssetPath(appearance.Body), Scale = 1,
                        NetEntityData = new NetEntityData
                        {
                            Type = (int)EntityType.Player, worldEntityId = character.ToString("D"), worldEntityType = NetEntityDataType.Player.ToString(),
                            positionX = (float)spawn.X, positionY = (float)spawn.Y, positionZ = (float)spawn.Z,
                            rotationX = rotation.x, rotationY = rotation.y, rotationZ = rotation.z, rotationW = rotation.w, scaleX = 1, scaleY = 1, scaleZ = 1,
                            displayName = displayName, bodyAsset = appearance.Body, appearanceJson = JsonConvert.SerializeObject(appearance),
                        },
                    }));
                    Resync(gap: false);
                    SendWorldState();
                    break;
                case PacketType.CS_RP:
                    var point = server.SurfacePoint(random);
                    Send(PacketType.RANDOM_POSITION, UnitySerializer.Serialize(new SVector3 { X = (float)point.X, Y = (float)point.Y, Z = (float)point.Z }));
                    break;
                case PacketType.STATE_SYNC_REQUEST: Resync(gap: true); break;
                case PacketType.SETTINGS_DOCUMENTS: server.Settings.HandleRequest(this, data); break;
                case PacketType.SETTINGS_ACK: server.Settings.HandleUpload(this, data); break;
                case PacketType.GLOBE_CHUNK: server.Globe.Receive(this, server.Permissions.Has(account, ForeverPermissions.WorldGeo), data); break;
                case PacketType.FEEDBACK_RESULT: _ = server.Feedback.Submit(this, data); break;
                case PacketType.FEEDBACK_HISTORY: _ = server.Feedback.History(this, data); break;
                case PacketType.ClientPerformance: server.Kpi.Receive(account, data); break;
                case PacketType.EQUIPMENT_STATUS: _ = EquipmentAsync(EquipmentRequest.Decode(data)); break;
                case PacketType.ITEM_ASSET_METADATA: SendItemMetadata(data); break;
                case PacketType.BUILDABLE_ASSETS: SendBuildables(data); break;
                case PacketType.INVENTORY_ITEMS or PacketType.UpdateInventoryDataReq: _ = InventoryAsync(UnitySerializer.Deserialize<Guid>(data)); break;
                case PacketType.CRAFTING_RESPONSE when data.Length == 0: SendCraftStatus(); break;
                case PacketType.CRAFTING_RESPONSE or PacketType.CRAFT_BUILDING_RESPONSE: _ = CraftAsync(type, PlayerCraftRequest.Decode(data)); break;
                case PacketType.BUILDING_RESPONSE: _ = BuildingAsync(BuildingClientRequest.Decode(data), data); break;
                case (PacketType)77: AcknowledgeBuilding(data); break;
                case PacketType.CS_RequestDestroyWorldEntity: _ = DestroyAsync(data.ToSString()); break;
                case PacketType.CS_RequestSpawnObject: _ = SpawnObjectAsync(UnitySerializer.Deserialize<SpawnObjectData>(data)); break;
                case PacketType.CS_RequestRandomSpawnObjectPosition: SendRandomObjectPosition(); break;
                case PacketType.CS_Chunk: SendChunk(UnitySerializer.Deserialize<SVector3>(data)); break;
                case PacketType.CS_PlantResource: Plant(data); break;
                case PacketType.CS_RequestGmAddItemToInventoryMy: _ = GmAddItemAsync(UnitySerializer.Deserialize<forever.Networking.CrazyTypes.StringStringInt>(data)); break;
                case PacketType.CS_PlaceBlueprint: _ = PlaceBlueprintAsync(data.ToSString()); break;
                case PacketType.CS_DeliverToSite: _ = DeliverToSiteAsync(data.ToSString()); break;
                case PacketType.CS_BuildingAccessQuery: _ = AccessPageAsync(data); break;
                case PacketType.CraftClientIntent: _ = CraftIntentAsync(data); break;
                case PacketType.CraftDeliveryAck: AcknowledgeCraft(data); break;
                default: server.Log($"[UGS] session {SessionId}: {type} ({packet.PacketType}) is not served by the stand-in"); break;
            }
        }

        /// <summary>LOGIN_RESULT carries the client's AccountLoginAttempt as JSON; the reply is the outcome, plus the appearance options while a character is chosen.</summary>
        async Task LoginAsync(byte[] data)
        {
            AccountLoginOutcome outcome;
            try
            {
                var attempt = JsonConvert.DeserializeObject<AccountLoginAttempt>(Encoding.UTF8.GetString(data)) ?? throw new JsonException("empty login");
                // Selection tokens are bound to this connection, whatever context the client names.
                attempt.SessionContext = context;
                outcome = await server.Logins.LoginAsync(attempt, CancellationToken.None).ConfigureAwait(false);
            }
            catch (JsonException) { outcome = AccountLoginOutcome.Fail("malformed"); }
            catch (Exception e) when (e is HttpRequestException or BusinessCentralApiException or InvalidDataException or ArgumentException)
            {
                server.Log($"[UGS] session {SessionId}: login failed: {e.Message}");
                outcome = AccountLoginOutcome.Fail("unavailable");
            }
            var reply = JObject.FromObject(outcome);
            if (outcome.SelectionRequired) reply["AppearanceOptions"] = JArray.FromObject(CharacterAppearanceCatalog.Options(CharacterBodyAssets.DefaultKey));
            Send(PacketType.LOGIN_RESULT, Encoding.UTF8.GetBytes(reply.ToString(Formatting.None)));
            if (!outcome.Ok || outcome.SelectionRequired) return;

            character = Guid.TryParse(outcome.CharacterId, out var id) ? id : Guid.NewGuid();
            displayName = string.IsNullOrWhiteSpace(outcome.DisplayName) ? outcome.Name : outcome.DisplayName;
            appearance = outcome.Appearance ?? new CharacterAppearance();
            account = outcome.Name;
            server.Log($"[UGS] session {SessionId}: {account} plays {displayName} ({character})");
            Send(PacketType.PERMISSIONS, Encoding.UTF8.GetBytes(server.Permissions.Text(account)));
            Send(PacketType.PLAYER_SETTINGS, Encoding.UTF8.GetBytes(server.PlayerSettingsJson));
            string details = TerrainDetailsDocument.LegacyJson;
            Send(PacketType.WORLD_PARAMETERS, server.Parameters.ToBytes(), p =>
            {
                p.TerrainDetailsJson = details;
                p.TerrainDetailsHash = TerrainDetailsDocument.ContentHash(details);
            });
            Send(PacketType.WORLD_TIME, server.TimeBytes());
            Send(PacketType.SETTLEMENT_VIEW_RESPONSE, server.ViewBytes());
            server.Settings.SendManifest(this);
        }

        /// <summary>Equipment snapshots, moves, grants and ground items through the Business Central resource store.</summary>
        async Task EquipmentAsync(EquipmentRequest request)
        {
            // Closing the chest is answered with the inventory without it, as a change the server pushes.
            if (request.Action == EquipmentKeys.Close) { chest = Guid.Empty; request.Action = EquipmentKeys.Changed; }
            var response = new EquipmentResponse { Id = request.Id, Action = request.Action, CharacterId = character, Reason = "ok" };
            try
            {
                if (request.Action == EquipmentKeys.Open) chest = request.ChestId;
                if (request.Action is EquipmentKeys.Grant or EquipmentKeys.Spawn)
                    response.Reason = await GrantAsync(request).ConfigureAwait(false);
                if (request.Action is EquipmentKeys.Equip or EquipmentKeys.Unequip or EquipmentKeys.Transfer or EquipmentKeys.Drop or EquipmentKeys.Pickup
                    || request.Action == EquipmentKeys.Spawn && response.Reason == "ok")
                {
                    var (move, refusal) = await MoveOfAsync(request).ConfigureAwait(false);
                    var moved = move == null ? null : await server.Resources.MoveAsync(move, CancellationToken.None).ConfigureAwait(false);
                    response.Reason = moved == null ? refusal : moved.Succeeded ? "ok" : moved.ReasonCode is { Length: > 0 } reason ? reason : "refused";
                    if (response.Reason == "ok") response.GroundId = await AfterMoveAsync(move).ConfigureAwait(false);
                }
                else if (request.Action == EquipmentKeys.Catalog)
                {
                    foreach (var item in await server.Resources.ReadItemCatalogAsync(EquipmentKeys.MaxCatalogItems, CancellationToken.None).ConfigureAwait(false))
                        if (EquipmentKeys.IsItemKey(item.Key)) response.Catalog.Add(new EquipmentCatalogItem { ItemKey = item.Key, Category = item.Value ?? "" });
                }
                else if (request.Action is not (EquipmentKeys.Snapshot or EquipmentKeys.Open or EquipmentKeys.Grant or EquipmentKeys.Changed)) response.Reason = "unsupported_action";
                if (response.Reason == "ok")
                {
                    var snapshot = await server.Resources.ReadEquipmentAsync(character, chest, CancellationToken.None).ConfigureAwait(false);
                    response.ChestId = chest;
                    response.Containers.Add(Container(snapshot, character, EquipmentKeys.Backpack));
                    if (chest != Guid.Empty) response.Containers.Add(Container(snapshot, chest, EquipmentKeys.Chest));
                    foreach (var hand in snapshot.HandContainers)
                        foreach (var row in snapshot.In(hand.Value).Take(1))
                            response.Hands.Add(new EquipmentHand { ItemId = row.ItemId, Slot = hand.Key, ItemKey = row.ItemKey, AssetKey = EquipmentCatalog.HandAssetKeyOf(row.ItemKey) });
                }
            }
            catch (Exception e) when (e is HttpRequestException or BusinessCentralApiException or InvalidDataException or ArgumentException)
            {
                server.Log($"[UGS] session {SessionId}: equipment {request.Action} failed: {e.Message}");
                response.Reason = "authority_unavailable";
            }
            response.Success = response.Reason == "ok";
            if (!response.Success) { response.Containers.Clear(); response.Hands.Clear(); response.Catalog.Clear(); response.GroundId = Guid.Empty; }
            Send(PacketType.EQUIPMENT_STATUS, response.Encode());
        }

        static EquipmentContainer Container(EquipmentSnapshot snapshot, Guid id, string role) => new()
        {
            ContainerId = id, Role = role,
            Entries = snapshot.In(id).Select(r => new EquipmentEntry { EntryNo = r.EntryNo, ItemId = r.ItemId, Quantity = r.Quantity, ItemKey = r.ItemKey }).ToList(),
        };
    }
}
