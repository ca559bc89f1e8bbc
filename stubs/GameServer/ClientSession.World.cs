// Stand-in game server: world edits. Harvests (12, veg: ids) checked against 004's scatter, booked by 008's harvest
// command and sent as RESOURCE_DELTAS; placed objects (7) and ground items kept in the server's object list and
// despawned (12); player sites (27/28, goap: ids) in 008's AgentWorld; plants (23), GM items (17), chunks (4),
// random object positions (11), building access pages (29) and v2 craft intents (56/57). The host's part: reach,
// rights and the object list; every item moves through the Business Central inventory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using forever.Networking.CrazyTypes;
using forever.Networking.Equipment;
using forever.Networking.Inventory;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Networking.Types;
using forever.RuntimeSupport;
using forever.Terrain;

namespace GameServer
{
    /// <summary>One placed object: what every session was sent, who placed it and where it stands.</summary>
    sealed class WorldObject
    {
        public SpawnObjectData Data;
        public string Owner = "";
        public Vec3d At;
        public string AssetKey => Path.GetFileNameWithoutExtension(Data.AssetName ?? "").ToLowerInvariant();
        public Vec3 Position => new() { X = At.X, Y = At.Y, Z = At.Z };
    }

    sealed partial class ClientSession
    {
        const string BuildRefusal = "[Bauen] Abgelehnt: ", HarvestRefusal = "[Ernte] Abgelehnt: ";
        static readonly ConcurrentDictionary<Guid, byte[]> craftResults = new();

        /// <summary>The player's name as the client knows it (the character's display name); player sites carry it as owner.</summary>
        string Owner => displayName;
        internal Guid Character => character;

        double DistanceTo(Vec3d point) => movement == null ? double.PositiveInfinity : (movement.Position - point).Length;

        /// <summary>After the spawn: the objects placed so far and the vegetation taken or planted.</summary>
        void SendWorldState()
        {
            server.Owners[Owner] = character;
            foreach (var placed in server.Objects.Values) Send(PacketType.SPAWN_OBJECT, UnitySerializer.Serialize(placed.Data));
            var deltas = server.Vegetation.Deltas.Snapshot(false).Select(d => new VegetationDeltaCodec.Entry { Operation = VegetationDeltaCodec.Operation.Upsert, Delta = d }).ToList();
            Send(PacketType.RESOURCE_DELTAS, VegetationDeltaCodec.Encode(server.Vegetation.Deltas.Now, true, deltas));
        }

        /// <summary>What each species yields: 008's shipped resource rules.</summary>
        static readonly ResourceCatalog HarvestRules = ResourceCatalog.LoadOrDefault(null);

        /// <summary>CS_RequestDestroyWorldEntity: a vegetation id is a harvest, goap:&lt;site&gt; a dismantle, any other id a placed object.</summary>
        async Task DestroyAsync(string id)
        {
            try
            {
                if (VegetationId.TryParse(id, out var cell, out var layer, out var index)) await HarvestAsync(cell, layer, index).ConfigureAwait(false);
                else if (id != null && id.StartsWith("goap:", StringComparison.Ordinal) && Guid.TryParse(id.Substring(5), out var site))
                {
                    string reason = await RemoveSiteAsync(site, false).ConfigureAwait(false);
                    Reply(reason == "ok" ? "[Bauen] Baustelle entfernt." : BuildRefusal + Describe(reason));
                }
                else if (Guid.TryParse(id, out var entity) && server.Objects.TryGetValue(entity, out var placed)
                    && (placed.Owner == account || server.Permissions.Has(account, ForeverPermissions.WorldDesign)) && server.Objects.TryRemove(entity, out _))
                    server.Broadcast(PacketType.DE_SPAWN_OBJECT, UnitySerializer.Serialize(entity));
                else Reply(BuildRefusal + "Dieses Objekt kannst du nicht entfernen.");
            }
            catch (Exception e) when (e is HttpRequestException or BusinessCentralApiException or InvalidDataException or ArgumentException)
            {
                server.Log($"[UGS] session {SessionId}: destroy {id} failed: {e.Message}");
                Reply(HarvestRefusal + Describe("authority_unavailable"));
            }
        }

        /// <summary>The source must stand in the scatter (not yet taken) within reach, and a listed tool be at hand; 008's harvest books the yield.</summary>
        async Task HarvestAsync(ChunkKey cell, VegetationLayer layer, int index)
        {
            if (!server.Vegetation.TryGetInstance(cell, layer, index, out var source)) { Reply(BuildRefusal + "Diese Ressource gibt es hier nicht."); return; }
            if (DistanceTo(source.Position) > CraftReach) { Reply(BuildRefusal + Describe("out_of_range")); return; }
            var species = server.Vegetation.Catalog[source.Species];
            if (!HarvestRules.TryGet(species.Id, out var rule) || !rule.Harvestable) { Reply(BuildRefusal + Describe("not_harvestable")); return; }
            var tools = HarvestTools.AcceptedFor(species.Layer.ToString(), species.Id);
            var (_, held) = await CountsAsync().ConfigureAwait(false);
            if (held == null) { Reply(HarvestRefusal + Describe("authority_unavailable")); return; }
            if (tools.Count > 0 && !tools.Any(t => Count(held, t) > 0)) { Reply(HarvestRefusal + Describe("missing_tool") + " (" + string.Join(", ", tools) + ")"); return; }
            var result = await server.Resources.HarvestAsync(new ResourceHarvestRequest
            {
                ContractVersion = 2, WorldSeed = server.Parameters.Seed, CellKey = cell.Id, Layer = (int)layer, InstanceIndex = index, Species = species.Id,
                PositionX = source.Position.X, PositionY = source.Position.Y, PositionZ = source.Position.Z, ContainerId = character, ActorId = character,
                ItemName = rule.ItemName, ItemCategory = rule.ItemCategory, ItemSubcategory = rule.ItemSubcategory, Quantity = rule.Quantity,
                InteractionId = "harvest", RecipeId = "harvest." + species.Id,
            }, CancellationToken.None).ConfigureAwait(false);
            if (!result.Succeeded) { Reply(HarvestRefusal + Describe(result.ReasonCode)); return; }
            var delta = new VegetationDelta
            {
                Id = result.DeltaId, Cell = cell, Layer = layer, Index = index, State = VegetationDeltaState.Removed,
                Species = source.Species, Position = source.Position, Scale = source.Scale,
            };
            server.Vegetation.Deltas.Apply(delta);
            server.Broadcast(PacketType.RESOURCE_DELTAS, VegetationDeltaCodec.Encode(server.Vegetation.Deltas.Now, false,
                new[] { new VegetationDeltaCodec.Entry { Operation = VegetationDeltaCodec.Operation.Upsert, Delta = delta } }));
            // The plain acknowledgement the harvest request waits for, then the booked yield.
            Reply("ok");
            Reply($"[Ernte] +{result.Quantity} {result.ItemName} geerntet.");
        }

        /// <summary>CS_PlantResource: a planted source of the species at the surface below the point, growing from a seedling.</summary>
        void Plant(byte[] data)
        {
            using var reader = new BinaryReader(new MemoryStream(data));
            reader.ReadBytes(16);
            string name = reader.ReadString();
            var at = new Vec3d(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            int species = server.Vegetation.Catalog.IndexOf(name);
            if (species < 0 || at.LengthSquared < 1 || DistanceTo(at) > CraftReach) { Reply(BuildRefusal + Describe(species < 0 ? "unknown_species" : "out_of_range")); return; }
            var definition = server.Vegetation.Catalog[species];
            if (!server.Vegetation.CanGrow(species, at.Normalized(), out var surface)) { Reply(BuildRefusal + Describe("occupied")); return; }
            var cell = server.Vegetation.CellOf(IcoSphere.Locate(at.Normalized(), server.Vegetation.CellDepth));
            long now = server.Vegetation.Deltas.Now;
            var delta = new VegetationDelta
            {
                Id = Guid.NewGuid(), Cell = cell, Layer = definition.Layer, Index = server.Vegetation.Deltas.NextPlantedIndex(cell, definition.Layer),
                State = VegetationDeltaState.Planted, Species = (short)species, Position = surface, Scale = definition.MaxScale, PlantedAt = now, MatureAt = now + 600_000,
            };
            server.Vegetation.Deltas.Apply(delta);
            server.Broadcast(PacketType.RESOURCE_DELTAS, VegetationDeltaCodec.Encode(now, false,
                new[] { new VegetationDeltaCodec.Entry { Operation = VegetationDeltaCodec.Operation.Upsert, Delta = delta } }));
        }

        /// <summary>
        /// SPAWN_OBJECT: a designer asset the buildable catalogue lists (world.design), or a crafted placement whose item
        /// the backpack gives up; within reach and not on another object, then sent to every session.
        /// </summary>
        async Task SpawnObjectAsync(SpawnObjectData request)
        {
            var entity = request.NetEntityData ?? new NetEntityData();
            var at = new Vec3d(entity.positionX, entity.positionY, entity.positionZ);
            string refusal = !BuildableAssets().Contains(request.AssetName ?? "") ? "unknown_asset"
                : DistanceTo(at) > CraftReach ? "out_of_range"
                : server.Objects.Values.Any(o => (o.At - at).Length < 0.5) ? "occupied"
                : request.ConsumeItem ? null
                : server.Permissions.Has(account, ForeverPermissions.WorldDesign) ? "" : "permission_denied";
            if (refusal == null)
            {
                if (!CraftedPlacement.TryGetItem(request.AssetName, out var item) || !CraftedPlacement.IsOrdinaryTransform(request.Scale, request.PlacementHeight)) refusal = "unknown_asset";
                else
                {
                    try
                    {
                        var consumed = await server.Resources.ConsumeAsync(new ItemConsumeRequest { ContainerId = character, Items = { [item] = CraftedPlacement.ItemsPerPlacement } }, CancellationToken.None).ConfigureAwait(false);
                        refusal = consumed.Succeeded ? "" : consumed.ReasonCode is { Length: > 0 } r ? r : "missing_materials";
                    }
                    catch (Exception e) when (e is HttpRequestException or BusinessCentralApiException or InvalidDataException or ArgumentException) { refusal = "authority_unavailable"; }
                }
            }
            if (refusal.Length > 0) { Reply(BuildRefusal + Describe(refusal)); return; }
            var id = Guid.NewGuid();
            entity.Type = (int)EntityType.WorldEntity;
            entity.worldEntityId = id.ToString("D");
            entity.worldEntityType = NetEntityDataType.WorldEntity.ToString();
            Place(new WorldObject
            {
                Owner = account, At = at,
                Data = new SpawnObjectData
                {
                    WorldEntityId = id.ToString("D"), WorldEntityType = NetEntityDataType.WorldEntity.ToString(), AssetName = request.AssetName, NetEntityData = entity,
                    Scale = request.Scale, PlacementHeight = request.PlacementHeight, IsStorage = request.IsStorage,
                },
            });
        }

        void Place(WorldObject placed)
        {
            server.Objects[Guid.Parse(placed.Data.WorldEntityId)] = placed;
            server.Broadcast(PacketType.SPAWN_OBJECT, UnitySerializer.Serialize(placed.Data));
        }

        /// <summary>
        /// 008's move for an equipment request: equip names the hand as target and the item the backpack entry holds,
        /// unequip the hand as source; chests and ground items are the placed objects; a drop (and a spawn) goes to a new ground item.
        /// </summary>
        async Task<(InventoryMoveRequest Move, string Refusal)> MoveOfAsync(EquipmentRequest request)
        {
            var move = new InventoryMoveRequest
            {
                CommandId = request.Id, CharacterId = character, Action = request.Action, EntryNo = request.EntryNo, Quantity = request.Quantity,
                WorldSeed = server.Parameters.Seed, CharacterPosition = Here, InteractionRange = EquipmentKeys.MaxDropDistance,
            };
            switch (request.Action)
            {
                case EquipmentKeys.Equip:
                    var snapshot = await server.Resources.ReadEquipmentAsync(character, Guid.Empty, CancellationToken.None).ConfigureAwait(false);
                    var row = snapshot.In(character).FirstOrDefault(r => r.EntryNo == request.EntryNo);
                    if (row == null) return (null, "item_missing");
                    move.SourceRole = EquipmentKeys.Backpack; move.TargetRole = move.Slot = request.Slot; move.ExpectedItemKey = row.ItemKey;
                    break;
                case EquipmentKeys.Unequip:
                    move.SourceRole = move.Slot = request.Slot; move.TargetRole = EquipmentKeys.Backpack; move.Quantity = 1;
                    break;
                case EquipmentKeys.Transfer or EquipmentKeys.Pickup:
                    if (!server.Objects.TryGetValue(request.ChestId, out var container)) return (null, "unknown_container");
                    move.ChestId = request.ChestId; move.ChestAssetKey = container.AssetKey; move.ChestPosition = container.Position;
                    move.SourceRole = request.Action == EquipmentKeys.Pickup ? InventoryMoveRequest.GroundRole : request.SourceContainer;
                    move.TargetRole = request.TargetContainer;
                    break;
                default:
                    var target = new Vec3 { X = request.Target[0], Y = request.Target[1], Z = request.Target[2] };
                    move.Action = EquipmentKeys.Drop;
                    move.ChestId = EquipmentKeys.DerivedId(character, request.Id, "ground");
                    move.ChestAssetKey = ItemModelCatalog.GroundAssetKeyOf(request.ItemKey); move.ChestPosition = target;
                    move.SourceRole = EquipmentKeys.Backpack; move.TargetRole = InventoryMoveRequest.GroundRole; move.ExpectedItemKey = request.ItemKey;
                    move.SpawnData = Convert.ToBase64String(request.Target.SelectMany(BitConverter.GetBytes).ToArray());
                    if (request.Action == EquipmentKeys.Spawn) { move.CommandId = EquipmentKeys.DerivedId(character, request.Id, "spawn"); move.EntryNo = InventoryMoveRequest.AnyEntry; }
                    break;
            }
            return (move, "");
        }

        /// <summary>A drop shows its ground item to everyone; a pickup that empties one takes it away.</summary>
        async Task<Guid> AfterMoveAsync(InventoryMoveRequest move)
        {
            if (move.Action == EquipmentKeys.Drop)
            {
                var at = new Vec3d(move.ChestPosition.X, move.ChestPosition.Y, move.ChestPosition.Z);
                Place(new WorldObject
                {
                    Owner = account, At = at,
                    Data = new SpawnObjectData
                    {
                        WorldEntityId = move.ChestId.ToString("D"), WorldEntityType = EquipmentKeys.GroundItemType(move.ExpectedItemKey),
                        AssetName = ItemModelCatalog.PrefabPathOf(move.ChestAssetKey), Scale = 1,
                        NetEntityData = new NetEntityData
                        {
                            Type = (int)EntityType.WorldEntity, worldEntityId = move.ChestId.ToString("D"), positionX = (float)at.X, positionY = (float)at.Y, positionZ = (float)at.Z,
                            rotationW = 1, scaleX = 1, scaleY = 1, scaleZ = 1,
                        },
                    },
                });
                return move.ChestId;
            }
            if (move.Action == EquipmentKeys.Pickup
                && !(await server.Resources.ReadEquipmentAsync(character, move.ChestId, CancellationToken.None).ConfigureAwait(false)).In(move.ChestId).Any()
                && server.Objects.TryRemove(move.ChestId, out _))
                server.Broadcast(PacketType.DE_SPAWN_OBJECT, UnitySerializer.Serialize(move.ChestId));
            return Guid.Empty;
        }

        /// <summary>Grant and spawn put items into the backpack through 008's grant; they need the grant right.</summary>
        async Task<string> GrantAsync(EquipmentRequest request)
        {
            if (!server.Permissions.Has(account, ForeverPermissions.ItemGrant)) return "permission_denied";
            var grant = await server.Resources.GrantAsync(new ItemGrantRequest
            {
                CommandId = request.Id, GranterCharacterId = character, RecipientId = character, GranterAccount = account,
                ItemKey = request.ItemKey, Quantity = request.Quantity, WorldSeed = server.Parameters.Seed,
            }, CancellationToken.None).ConfigureAwait(false);
            return grant.Succeeded ? "ok" : grant.ReasonCode is { Length: > 0 } reason ? reason : "refused";
        }

        /// <summary>CS_RequestGmAddItemToInventoryMy: a grant into the own backpack, answered with the backpack's rows of that item.</summary>
        async Task GmAddItemAsync(StringStringInt request)
        {
            var answer = new NetInventoryItems { containerId = character.ToString("D") };
            try
            {
                string reason = Guid.TryParse(request.S1, out var container) && container == character
                    ? await GrantAsync(new EquipmentRequest { Id = Guid.NewGuid(), Action = EquipmentKeys.Grant, ItemKey = request.S2 ?? "", Quantity = request.I2 }).ConfigureAwait(false)
                    : "unknown_container";
                if (reason != "ok") { Reply("[Server] " + Describe(reason)); return; }
                var snapshot = await server.Resources.ReadEquipmentAsync(character, Guid.Empty, CancellationToken.None).ConfigureAwait(false);
                foreach (var row in snapshot.In(character).Where(r => string.Equals(r.ItemKey, request.S2, StringComparison.OrdinalIgnoreCase)))
                    answer.Items.Add(new NetInventoryItem { entryNo = row.EntryNo, entityType = "Item", entityId = row.ItemId.ToString("D"), Quantity = row.Quantity, itemName = row.ItemKey });
            }
            catch (Exception e) when (e is HttpRequestException or BusinessCentralApiException or InvalidDataException or ArgumentException)
            { Reply("[Server] " + Describe("authority_unavailable")); return; }
            Send(PacketType.INVENTORY_ITEM_CREATED_RESPONSE, UnitySerializer.Serialize(answer));
        }

        /// <summary>CS_PlaceBlueprint (legacy): "worksite\nx;y;z;yaw" placed as a player site.</summary>
        async Task PlaceBlueprintAsync(string text)
        {
            var lines = (text ?? "").Split('\n');
            var numbers = lines.Length == 2 ? lines[1].Split(';').Select(v => double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : double.NaN).ToArray() : Array.Empty<double>();
            if (numbers.Length != 4 || numbers.Any(double.IsNaN)) { Reply(BuildRefusal + Describe("invalid_request")); return; }
            var at = new Vec3 { X = numbers[0], Y = numbers[1], Z = numbers[2] };
            if (DistanceTo(new Vec3d(at.X, at.Y, at.Z)) > CraftReach * 2) { Reply(ServerReplyKeys.OutOfRange); Reply(BuildRefusal + Describe("out_of_range")); return; }
            server.Owners[Owner] = character;
            var (site, reason) = await server.OnWorld(w => w.PlacePlayerSite(Owner, lines[0], at, (float)numbers[3], out var id, out var error) ? (id, "ok") : (id, error)).ConfigureAwait(false);
            // A refusal, like the acknowledgement, comes as its reply key and as the line the players read.
            if (reason != "ok") { Reply(reason); Reply(BuildRefusal + Describe(reason)); return; }
            // The placement's acknowledgement names the site; the line after it is the one the players read.
            Reply("site_placed " + site.ToString("D"));
            Reply($"[Bauen] {lines[0]} platziert.");
        }

        /// <summary>A player site of the worksite at the point: within reach, placed by 008's AgentWorld, a part of the building given.</summary>
        async Task<string> PlaceSiteAsync(string worksite, Vec3 at, float yaw, Guid building)
        {
            if (DistanceTo(new Vec3d(at.X, at.Y, at.Z)) > CraftReach * 2) return "out_of_range";
            server.Owners[Owner] = character;
            return await server.OnWorld(w =>
            {
                if (!w.PlacePlayerSite(Owner, worksite, at, yaw, out var site, out var error)) return error;
                if (building != Guid.Empty) server.SiteBuildings[site] = building;
                return "ok";
            }).ConfigureAwait(false);
        }

        /// <summary>CS_DeliverToSite (legacy): the site id, or "cancel &lt;id&gt;"; answered in the chat lines the bots read.</summary>
        async Task DeliverToSiteAsync(string text)
        {
            try
            {
                bool cancel = text != null && text.StartsWith("cancel ", StringComparison.Ordinal);
                if (!Guid.TryParse(cancel ? text.Substring(7) : text, out var site)) { Reply(BuildRefusal + Describe("unknown_site")); return; }
                if (cancel)
                {
                    string reason = await RemoveSiteAsync(site, true).ConfigureAwait(false);
                    Reply(reason == "ok" ? "[Bauen] Baustelle abgebrochen." : BuildRefusal + Describe(reason));
                    return;
                }
                var (delivered, needs, completed, refusal) = await DeliverAsync(site, Guid.NewGuid()).ConfigureAwait(false);
                if (refusal == "missing_materials") Reply("[Bauen] Du hast nichts dabei. Benötigt werden " + Items(needs) + ".");
                else if (refusal.Length > 0) Reply(BuildRefusal + Describe(refusal));
                else
                {
                    // The delivery's acknowledgement is its reply key; the line after it is the one the players read.
                    Reply("ok");
                    Reply("[Bauen] Geliefert: " + Items(delivered) + ". " + (completed ? "Das Gebäude ist fertig." : "Es fehlt noch: " + Items(needs)));
                }
            }
            catch (Exception e) when (e is HttpRequestException or BusinessCentralApiException or InvalidDataException or ArgumentException)
            { server.Log($"[UGS] session {SessionId}: delivery failed: {e.Message}"); Reply(BuildRefusal + Describe("authority_unavailable")); }
        }

        static string Items(IReadOnlyDictionary<string, int> items) => string.Join(", ", items.Where(i => i.Value > 0).Select(i => i.Value + "× " + i.Key));

        /// <summary>
        /// What the site still needs and the backpack holds is consumed from the backpack and delivered to 008's site;
        /// returns the delivered items, what is still missing, and a refusal ("" when delivered).
        /// </summary>
        async Task<(Dictionary<string, int> Delivered, Dictionary<string, int> Needs, bool Completed, string Refusal)> DeliverAsync(Guid site, Guid command)
        {
            var needs = await server.OnWorld(w => w.PlayerSiteNeeds(site)).ConfigureAwait(false);
            var (pack, _) = await CountsAsync().ConfigureAwait(false);
            if (pack == null) return (null, needs, false, "authority_unavailable");
            var give = needs.Select(n => (n.Key, Amount: Math.Min(n.Value, Count(pack, n.Key)))).Where(n => n.Amount > 0)
                .ToDictionary(n => n.Key, n => n.Amount, StringComparer.OrdinalIgnoreCase);
            if (give.Count == 0) return (null, needs, false, needs.Count == 0 ? "unknown_site" : "missing_materials");
            var consumed = await server.Resources.ConsumeAsync(new ItemConsumeRequest { ContainerId = character, CommandId = command, Items = give }, CancellationToken.None).ConfigureAwait(false);
            if (!consumed.Succeeded) return (null, needs, false, consumed.ReasonCode is { Length: > 0 } r ? r : "missing_materials");
            var (delivered, completed, left) = await server.OnWorld(w => (w.DeliverToPlayerSite(site, consumed.Consumed, out var done), done, w.PlayerSiteNeeds(site))).ConfigureAwait(false);
            return (consumed.Consumed, left, completed, delivered ? "" : "unknown_site");
        }

        /// <summary>
        /// Takes a player site away (its owner, or whoever may remove buildings); with a refund, what was delivered so far
        /// (the blueprint's costs less what it still needs) goes back into the backpack.
        /// </summary>
        async Task<string> RemoveSiteAsync(Guid site, bool refund)
        {
            var (owner, worksite, needs) = await server.OnWorld(w =>
            {
                var record = w.PlayerSites.FirstOrDefault(s => s.Id == site);
                return (record?.OwnerPlayer, record?.WorksiteId, w.PlayerSiteNeeds(site));
            }).ConfigureAwait(false);
            if (owner == null) return "unknown_site";
            if (!string.Equals(owner, Owner, StringComparison.OrdinalIgnoreCase) && !server.Permissions.Has(account, ForeverPermissions.BuildingRemove)) return "not_owner";
            if (!await server.OnWorld(w => w.RemoveBuilding(site, out _)).ConfigureAwait(false)) return "unknown_site";
            var costs = server.Blueprints.FirstOrDefault(b => b.WorksiteId == worksite)?.Costs ?? "";
            var back = costs.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(c => c.Split('='))
                .Select(c => (Key: c[0], Amount: int.Parse(c[1]) - needs.GetValueOrDefault(c[0]))).Where(c => c.Amount > 0)
                .ToDictionary(c => c.Key, c => c.Amount, StringComparer.OrdinalIgnoreCase);
            if (refund && back.Count > 0)
            {
                var exchange = await server.Resources.ExchangeAsync(new ItemExchangeRequest { ContainerId = character, Take = back }, CancellationToken.None).ConfigureAwait(false);
                if (!exchange.Succeeded) server.Log($"[UGS] session {SessionId}: refund of {site} refused: {exchange.ReasonCode}");
            }
            return "ok";
        }

        /// <summary>The principals each building's owner let build (builders) or work there (workers), with their grant ids.</summary>
        static readonly ConcurrentDictionary<(Guid Building, BuildingAccessList List), ConcurrentDictionary<Guid, BuildingAccessEntry>> accessGrants = new();

        async Task<bool> OwnsBuildingAsync(Guid building)
            => await server.OnWorld(w => w.PlayerSites.Any(s => server.BuildingOf(s.Id) == building && string.Equals(s.OwnerPlayer, Owner, StringComparison.OrdinalIgnoreCase))).ConfigureAwait(false);

        /// <summary>Grants add a principal to the building's list, revokes remove the grant they name; only the owner changes them.</summary>
        async Task<string> ChangeAccessAsync(BuildingClientRequest request)
        {
            if (!await OwnsBuildingAsync(request.Building).ConfigureAwait(false)) return "not_owner";
            bool builders = request.Action is BuildingClientAction.GrantBuildingAccess or BuildingClientAction.RevokeBuildingAccess;
            var list = accessGrants.GetOrAdd((request.Building, builders ? BuildingAccessList.Builders : BuildingAccessList.Workers), _ => new());
            if (request.Action is BuildingClientAction.GrantBuildingAccess or BuildingClientAction.GrantExtensionAccess)
            {
                string name = server.Sessions().FirstOrDefault(s => s.Character == request.Principal)?.DisplayName ?? "";
                list.TryAdd(request.Principal, new BuildingAccessEntry { Principal = request.Principal, Grant = request.Id, Name = name });
                return "ok";
            }
            return list.TryGetValue(request.Principal, out var entry) && entry.Grant == request.ExpectedGrant && list.TryRemove(request.Principal, out _) ? "ok" : "grant_changed";
        }

        /// <summary>CS_BuildingAccessQuery: a page of an own player building's builder or worker list; the owner heads the builders.</summary>
        async Task AccessPageAsync(byte[] data)
        {
            var query = BuildingAccessQuery.Decode(data);
            var owner = await server.OnWorld(w => w.PlayerSites.FirstOrDefault(s => server.BuildingOf(s.Id) == query.Building)?.OwnerPlayer).ConfigureAwait(false);
            var page = new BuildingAccessPage { Query = query, Status = owner == null ? BuildingAccessStatus.NotFound : string.Equals(owner, Owner, StringComparison.OrdinalIgnoreCase) ? BuildingAccessStatus.Ok : BuildingAccessStatus.NotOwner };
            if (page.Status == BuildingAccessStatus.Ok)
            {
                var entries = accessGrants.TryGetValue((query.Building, query.List), out var list) ? list.Values.OrderBy(e => e.Principal).ToList() : new List<BuildingAccessEntry>();
                if (query.List == BuildingAccessList.Builders) entries.Insert(0, new BuildingAccessEntry { Principal = character, Name = Owner });
                var rest = entries.SkipWhile(e => query.After != Guid.Empty && e.Principal != query.After).Skip(query.After == Guid.Empty ? 0 : 1).ToList();
                page.Entries = rest.Take(BuildingAccessPage.MaxEntries).ToList();
                page.HasMore = rest.Count > BuildingAccessPage.MaxEntries;
            }
            Send(PacketType.BUILDING_ACCESS_RESPONSE, page.Encode());
        }

        /// <summary>CHUNK: a 5 x 5 grid of surface points around the asked position, 16 m apart, as a mesh.</summary>
        void SendChunk(SVector3 at)
        {
            var up = new Vec3d(at.X, at.Y, at.Z).Normalized();
            var east = Math.Abs(up.Y) > 0.9 ? new Vec3d(1, 0, 0) : new Vec3d(-up.Z, 0, up.X).Normalized();
            var north = Vec3d.Cross(up, east);
            double radius = server.Terrain.SurfaceRadius(up);
            var mesh = new ChunkMeshData { Id = IcoSphere.Locate(up, server.Vegetation.CellDepth).Id };
            for (int j = 0; j < 5; j++)
                for (int i = 0; i < 5; i++)
                {
                    var dir = (up * radius + east * ((i - 2) * 16.0) + north * ((j - 2) * 16.0)).Normalized();
                    var p = dir * server.Terrain.SurfaceRadius(dir);
                    mesh.Vertices.Add(new SVector3 { X = (float)p.X, Y = (float)p.Y, Z = (float)p.Z });
                    mesh.Uvs.Add(new SVector2 { X = i / 4f, Y = j / 4f });
                }
            mesh.Triangles = Enumerable.Range(0, 16).SelectMany(q => { int a = q / 4 * 5 + q % 4; return new[] { a, a + 5, a + 1, a + 1, a + 5, a + 6 }; }).ToArray();
            Send(PacketType.CHUNK, UnitySerializer.Serialize(mesh));
        }

        /// <summary>CS_RequestRandomSpawnObjectPosition: a surface point 5 to 30 m from the player.</summary>
        void SendRandomObjectPosition()
        {
            var here = movement?.Position ?? server.SurfacePoint(random);
            var up = here.Normalized();
            var side = new Vec3d(random.NextDouble() - 0.5, random.NextDouble() - 0.5, random.NextDouble() - 0.5);
            side = (side - up * Vec3d.Dot(side, up)).Normalized();
            var dir = (here + side * (5 + random.NextDouble() * 25)).Normalized();
            var point = dir * server.Terrain.SurfaceRadius(dir);
            Send(PacketType.RANDOM_POSITION, UnitySerializer.Serialize(new SVector3 { X = (float)point.X, Y = (float)point.Y, Z = (float)point.Z }));
        }

        /// <summary>
        /// CraftClientIntent: a v2 start of the definitions the player saw, started like a v1 start; the result is kept per id
        /// until the delivery ack (57), so a resend gets the same answer. The v1 start answer goes out too, for the panel.
        /// </summary>
        async Task CraftIntentAsync(byte[] data)
        {
            var intent = CraftClientIntent.Decode(data);
            if (!craftResults.TryGetValue(intent.Id, out var result))
            {
                string reason = intent.DefinitionHash != server.DefinitionHash ? "craft_definition_mismatch" : "";
                if (reason.Length == 0)
                {
                    var (pack, held) = await CountsAsync().ConfigureAwait(false);
                    var request = new PlayerCraftRequest { Action = PlayerCraftAction.Start, Context = intent.Context, SiteId = intent.SiteId, Recipe = intent.Recipe, Cycles = intent.Cycles };
                    reason = await StartCraftAsync(request, intent.Context == PlayerCraftContext.Inventory, pack, held).ConfigureAwait(false);
                    Send(PacketType.CRAFT_BUILDING_RESPONSE, new PlayerCraftCatalog { Action = PlayerCraftAction.Start, Context = intent.Context, SiteId = intent.SiteId, Reason = reason, InventoryKnown = pack != null }.Encode());
                }
                result = craftResults.GetOrAdd(intent.Id, new CraftClientIntentResult { Id = intent.Id, Final = true, Reason = reason, RequestHash = SHA256.HashData(data) }.Encode());
            }
            Send(PacketType.CraftClientIntent, result);
        }

        void AcknowledgeCraft(byte[] data)
        {
            foreach (var id in BuildingClientAck.Decode(data)) craftResults.TryRemove(id, out _);
        }

        /// <summary>German chat text of a refusal code; codes without one are shown as they are.</summary>
        static string Describe(string reason) => reason switch
        {
            "out_of_range" => "Zu weit entfernt.",
            "occupied" => "Der Platz ist belegt.",
            "missing_tool" => "Dir fehlt das Werkzeug",
            "permission_denied" or "not_owner" => "Dazu fehlt dir das Recht.",
            "unknown_asset" => "Dieses Objekt kann hier nicht gebaut werden.",
            "unknown_site" => "Diese Baustelle gibt es nicht.",
            "insufficient_items" or "missing_materials" => "Das hast du nicht im Inventar.",
            "source_depleted" => "Hier ist nichts mehr zu holen.",
            "not_harvestable" => "Das lässt sich nicht ernten.",
            "authority_unavailable" => "Das Inventar ist gerade nicht erreichbar.",
            _ => reason,
        };
    }
}
