/*
 * Routes each packet the client receives to the code that consumes it. HandleNetworkPacketReceived
 * first handles request/response types itself, dropping replies that arrive from a client other
 * than the current connected one or from an earlier building session. It then resets sync and
 * buildable-asset state on INIT, holds back world-state types while state sync is enabled, and
 * dispatches everything else through the packetHandlers table. Most handlers deserialize the
 * payload and raise a static event; others pass the raw bytes to a panel. Buildable assets arrive
 * across several packets and are assembled under BuildableGate, and any failure is published in
 * BuildableAssetsError.
 */
using System;
using System.Collections.Generic;
using System.Text;

using UnityEngine;

using forever.Inventory;
using forever.Networking;
using forever.Networking.Assets;
using forever.Networking.Inventory;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Networking.Types;
using forever.RuntimeSupport;
using forever.RuntimeSupport.Unity;
using forever.Terrain;
using forever.UnityLogger;

public static class NetworkClientPacketHandler
{
    /// <summary>
    /// Dispatch table keyed by packet type; a type missing here is logged as unknown by
    /// HandleNetworkPacketReceived and ignored by ApplySynchronized. The two settings entries first
    /// offer the payload to the designer panels and pass it to UserSettings only when no panel
    /// claims it.
    /// </summary>
    private static readonly Dictionary<PacketType, Action<NetworkPacket>> packetHandlers = new()
    {
        { PacketType.INIT, HandleInitPacket },

        { PacketType.RANDOM_POSITION, HandleRandomPositionPacket },
        { PacketType.CHUNK, HandleChunkPacket },
        { PacketType.CHAT, HandleChatPacket },
        { PacketType.STATE_PAYLOAD, HandleStatePayloadPacket },

        { PacketType.SPAWN_OBJECT, HandleSpawnObjectPacket },
        { PacketType.DE_SPAWN_OBJECT, HandleDeSpawnObjectPacket },

        { PacketType.SPAWN_PLAYER, HandleSpawnPlayerPacket },
        { PacketType.SPAWN_NPC, HandleSpawnNpcPacket },
        { PacketType.ENTITIES, HandleNetEntitiesPacket },

        { PacketType.BUILDABLE_ASSETS, HandleBuildableAssetsPacket },
        { PacketType.ITEM_ASSET_METADATA, packet => ItemAssetMetadataClient.Receive(packet.PacketData) },

        { PacketType.INVENTORY_ITEMS, HandleInventoryItemsPacket },
        { PacketType.INVENTORY_ITEM_CREATED_RESPONSE, HandleInventoryItemCreatedResponsePacket },

        { PacketType.CHUNK_UNLOAD, HandleChunkUnloadPacket },

        { PacketType.WORLD_PARAMETERS, HandleWorldParametersPacket },
        { PacketType.PLAYER_SETTINGS, HandlePlayerSettingsPacket },
        { PacketType.WORLD_TIME, HandleWorldTimePacket },
        { PacketType.RESOURCE_DELTAS, HandleResourceDeltasPacket },

        { PacketType.TELEPORT, HandleTeleportPacket },

        { PacketType.DE_SPAWN_PLAYER, HandleDeSpawnPlayerPacket },
        { PacketType.DE_SPAWN_NPC, HandleDeSpawnNpcPacket },

        { PacketType.GOAP_DASHBOARD, packet => OnGoapDashboard?.Invoke(packet.PacketData) },
        { PacketType.GOAP_INSPECT, packet => OnGoapInspect?.Invoke(packet.PacketData) },
        { PacketType.PERMISSIONS, packet => ClientPermissions.Apply(packet.PacketData) },
        { PacketType.HEADLESS_BOT, packet => HeadlessBotLauncher.Enqueue(packet.PacketData) },
        { PacketType.SERVER_PERF_RESPONSE, packet => ServerPerfPanel.Receive(packet.PacketData) },
        { PacketType.BUILD_ACCEPTED, packet => ClientUpdateCheck.ReportServerMismatch(packet.PacketData) },
        { PacketType.SETTINGS_MANIFEST, packet => UserSettings.OnManifest(packet.PacketData) },
        { PacketType.SETTINGS_DOCUMENTS, packet =>
        { if (!ReceiveDesignerSettings(packet.PacketData)) UserSettings.OnDocuments(packet.PacketData); } },
        { PacketType.SETTINGS_ACK, packet =>
        { if (!ReceiveDesignerSettings(packet.PacketData)) UserSettings.OnAck(packet.PacketData); } },
        { PacketType.EXPLORATION_STATE, packet => ClientExploration.OnState(packet.PacketData) },
        { PacketType.DISCOVERY_REVEAL, packet => ClientExploration.OnReveal(packet.PacketData) },
        { PacketType.FEEDBACK_RESULT, packet => FeedbackPanel.Receive(packet.PacketData) },
        { PacketType.FEEDBACK_HISTORY, packet => FeedbackHistoryPanel.Receive(packet.PacketData) },
        { PacketType.EQUIPMENT_STATUS, packet => EquipmentPanel.Receive(packet.PacketData) },
        { PacketType.GLOBE_CHUNK, packet => GlobeView.Receive(packet.PacketData) },
        { PacketType.SOUND_PLAYBACK, packet => SoundPlayer.Receive(packet.PacketData) },
    };

    /// <summary>
    /// Serializes reset, timeout checks and packet acceptance on the assembler, so a reset cannot
    /// interleave with a half-accepted packet and the error string always matches the assembler's
    /// state.
    /// </summary>
    private static readonly object BuildableGate = new();
    private static readonly BuildableAssetsAssembler BuildableAssembler = new();
    /// <summary>
    /// Volatile so that BuildableAssetsError, which reads it without taking the lock, sees the
    /// latest write. An empty string means there is no current error.
    /// </summary>
    private static volatile string buildableAssetsError = "";
    public static string BuildableAssetsError => buildableAssetsError;

    /// <summary>
    /// Drops any partial assembly and clears the error. It runs before each request and whenever an
    /// INIT packet arrives.
    /// </summary>
    public static void ResetBuildableAssets()
    {
        lock (BuildableGate) { BuildableAssembler.Reset(); buildableAssetsError = ""; }
    }

    public static void RequestBuildableAssets()
    {
        // Resetting before the send keeps packets left over from an earlier request from being
        // merged into the answer to this one.
        ResetBuildableAssets();
        GameClient.NetworkClient.Send(new NetworkPacket { PacketType = (int)PacketType.BUILDABLE_ASSETS,
            PacketData = BuildableAssetsProtocol.EncodeRequest() });
    }

    /// <summary>
    /// Meant to be polled. A non-null timeout result replaces the error with its reason, and a null
    /// result leaves the error as it was.
    /// </summary>
    public static void CheckBuildableAssetsTimeout()
    {
        lock (BuildableGate)
        {
            var timeout = BuildableAssembler.CheckTimeout(DateTime.UtcNow);
            if (timeout != null) buildableAssetsError = timeout.Reason;
        }
    }

    private static void HandleBuildableAssetsPacket(NetworkPacket packet)
    {
        lock (BuildableGate)
        {
            // Accept adds this packet to the assembly. Failed records the reason, any other status
            // short of Complete means more packets are needed, and Complete clears the error,
            // replaces the "buildables" preview catalog and then raises the event.
            var result = BuildableAssembler.Accept(packet.PacketData, DateTime.UtcNow);
            if (result.Status == ItemAssetMetadataStatus.Failed)
            {
                buildableAssetsError = result.Reason;
                return;
            }
            if (result.Status != ItemAssetMetadataStatus.Complete) return;
            buildableAssetsError = "";
            var data = result.Assets;
            AssetPreviewResolver.ReplaceCatalog("buildables", data.Assets);
            // Subscribers run while the lock is held. Monitor locks are reentrant, so a subscriber
            // that calls ResetBuildableAssets on the same thread does not deadlock.
            OnBuildableAssetsReceived?.Invoke(data);
        }
    }


    /// <summary>
    /// Order matters. Response types are checked first and always return, so they never reach the
    /// table. Each one is accepted only when sender is the current GameClient.NetworkClient and it
    /// is connected, so packets raised by a replaced or disconnected client are dropped.
    /// </summary>
    public static void HandleNetworkPacketReceived(object sender, NetworkPacketReceivedEventArgs e)
    {
        NetworkPacket packet = e.Packet;
        if (packet.PacketType == (int)PacketType.CRAFT_RESPONSE)
        {
            if (ReferenceEquals(sender, GameClient.NetworkClient) && GameClient.IsConnected)
                CraftRequestClient.Receive(packet.PacketData);
            return;
        }
        if (packet.PacketType == (int)PacketType.CRAFTING_RESPONSE
            || packet.PacketType == (int)PacketType.CRAFT_BUILDING_RESPONSE)
        {
            BuildingRequestIdentity identity;
            long sessionGeneration;
            // Crafting replies are dropped outright when no building identity is available.
            if (!ClientLogin.TryGetBuildingIdentity(out identity, out sessionGeneration)) return;
            // The session id comes from whichever panel matches the reply type: PlayerCraftPanel
            // for CRAFTING_RESPONSE, CraftingPanel for CRAFT_BUILDING_RESPONSE.
            int sessionId = packet.PacketType == (int)PacketType.CRAFTING_RESPONSE
                ? PlayerCraftPanel.SessionGeneration : CraftingPanel.SessionGeneration;
            // The generation returned with the identity must still equal the current
            // BuildingSessionGeneration, so a reply that arrives after the session has changed is
            // discarded.
            if (ReferenceEquals(sender, GameClient.NetworkClient) && GameClient.IsConnected
                && sessionGeneration == ClientLogin.BuildingSessionGeneration)
            {
                if (packet.PacketType == (int)PacketType.CRAFTING_RESPONSE) PlayerCraftPanel.Receive(packet.PacketData, sessionId, sessionGeneration);
                else CraftingPanel.Receive(packet.PacketData, sessionId, sessionGeneration);
            }
            return;
        }
        if (packet.PacketType == (int)PacketType.BUILDING_ACCESS_RESPONSE)
        {
            if (ReferenceEquals(sender, GameClient.NetworkClient) && GameClient.IsConnected)
                BuildingAccessPanel.Receive(packet.PacketData);
            return;
        }
        if (packet.PacketType == (int)PacketType.BUILDING_RESPONSE)
        {
            if (ReferenceEquals(sender, GameClient.NetworkClient) && GameClient.IsConnected)
                BuildingRequestClient.Receive(packet.PacketData);
            return;
        }
        if (packet.PacketType == (int)PacketType.BUILDING_DETAIL_RESPONSE)
        {
            if (ReferenceEquals(sender, GameClient.NetworkClient) && GameClient.IsConnected)
                BuildingRequestClient.ReceiveDetail(packet.PacketData);
            return;
        }
        if (packet.PacketType == (int)PacketType.SETTLEMENT_VIEW_RESPONSE)
        {
            // The generation is read at receipt and handed to subscribers along with the bytes, so
            // they can ignore a view that belongs to an older session.
            long generation = ClientLogin.BuildingSessionGeneration;
            if (ReferenceEquals(sender, GameClient.NetworkClient) && GameClient.IsConnected)
                OnSettlementView?.Invoke(packet.PacketData, generation);
            return;
        }
        if (packet.PacketType == (int)PacketType.LOGIN_RESULT)
        {
            if (ReferenceEquals(sender, GameClient.NetworkClient) && GameClient.IsConnected)
                ClientLogin.OnResult(packet.PacketData);
            return;
        }

        // INIT does not return here. After the resets it falls through to the table, where
        // HandleInitPacket does nothing.
        if (packet.PacketType == (int)PacketType.INIT)
        {
            ClientStateSync.Reset();
            ResetBuildableAssets();
        }

        // Only marks sync state stale; ShardStateIndicator shows a label while
        // ClientStateSync.IsStale is set.
        if (packet.PacketType == (int)PacketType.SERVER_IDENTITY)
        { ClientStateSync.MarkStale(); return; }
        if (packet.PacketType == (int)PacketType.STATE_SYNC)
        {
            // Captured now, before Receive runs, so every packet delivered through the callback is
            // tagged with the generation in force when the sync packet arrived.
            long synchronizedGeneration = ClientLogin.BuildingSessionGeneration;
            if (ReferenceEquals(sender, GameClient.NetworkClient) && GameClient.IsConnected)
                ClientStateSync.Receive(packet.PacketData, synchronized => ApplySynchronized(synchronized, synchronizedGeneration));
            return;
        }
        // With state sync enabled these types are dropped when they arrive on their own. The only
        // route left to their handlers in this class is ApplySynchronized. TELEPORT and the
        // SPAWN_PLAYER packet are not in this list and still pass through.
        if (ClientStateSync.Enabled && (packet.PacketType == (int)PacketType.STATE_PAYLOAD
            || packet.PacketType == (int)PacketType.ENTITIES
            || packet.PacketType == (int)PacketType.SPAWN_NPC
            || packet.PacketType == (int)PacketType.SPAWN_OBJECT
            || packet.PacketType == (int)PacketType.DE_SPAWN_OBJECT
            || packet.PacketType == (int)PacketType.DE_SPAWN_NPC
            || packet.PacketType == (int)PacketType.DE_SPAWN_PLAYER
            || packet.PacketType == (int)PacketType.RESOURCE_DELTAS))
            return;
        // An undefined numeric type casts to an enum whose ToString is just the number, so the
        // warning still identifies it.
        if (packetHandlers.ContainsKey((PacketType)packet.PacketType))
        {
            packetHandlers[(PacketType)packet.PacketType].Invoke(packet);
        }
        else
        {
            UnityLogger.Warn("[NetworkClientPacketHandler] HandleNetworkPacketReceived() received unknown packet type: " + ((PacketType)packet.PacketType).ToString());
        }
    }

    /// <summary>
    /// Raised once a complete buildable asset set has been assembled.
    /// </summary>
    public delegate void AssetDataSet(NetAssetDataSet data);
    public static event AssetDataSet OnBuildableAssetsReceived;

    /// <summary>
    /// Short-circuits: the first panel that returns true claims the payload, and the later panels
    /// are not called.
    /// </summary>
    private static bool ReceiveDesignerSettings(byte[] payload)
        => DesignerBuildPanel.Receive(payload) || EquipmentFittingPanel.Receive(payload) || ItemBrowserPanel.Receive(payload);

    /// <summary>
    /// The long argument is the building session generation captured when the view arrived.
    /// </summary>
    public static event Action<byte[], long> OnSettlementView;
    public static event Action<byte[]> OnGoapDashboard;
    public static event Action<byte[]> OnGoapInspect;


    public static event Action<Guid> OnDeSpawnNpc;
    private static void HandleDeSpawnNpcPacket(NetworkPacket packet)
    {
        // The payload is a serialized Guid identifying the NPC to remove.
        OnDeSpawnNpc?.Invoke(UnitySerializer.Deserialize<Guid>(packet.PacketData));
    }


    /// <summary>
    /// Replays one packet unpacked from a STATE_SYNC payload. SETTLEMENT_VIEW_RESPONSE has no table
    /// entry, so it is handled here with the generation captured for the sync packet. Unknown types
    /// are silently skipped, and the sender and connection checks are not repeated.
    /// </summary>
    private static void ApplySynchronized(NetworkPacket packet, long generation)
    {
        if (packet.PacketType == (int)PacketType.SETTLEMENT_VIEW_RESPONSE)
        {
            OnSettlementView?.Invoke(packet.PacketData, generation);
            return;
        }
        if (packetHandlers.TryGetValue((PacketType)packet.PacketType, out Action<NetworkPacket> handler)) handler(packet);
    }

    /// <summary>
    /// Present so that INIT is not reported as unknown; the reset work happens in
    /// HandleNetworkPacketReceived.
    /// </summary>
    private static void HandleInitPacket(NetworkPacket packet) { }

    public delegate void ReceiveStatePayload(StatePayload statePayload);
    public static event ReceiveStatePayload OnStatePayloadReceived;
    /// <summary>
    /// Deserializes into the serializable form, then converts it to StatePayload before raising the
    /// event.
    /// </summary>
    private static void HandleStatePayloadPacket(NetworkPacket packet)
    {
        SStatePayload sStatePayload = UnitySerializer.Deserialize<SStatePayload>(packet.PacketData);
        StatePayload statePayload = UnitySerializer.ToStatePayload(sStatePayload);
        OnStatePayloadReceived?.Invoke(statePayload);
    }

    public static event ReceiveStatePayload OnTeleportReceived;
    /// <summary>
    /// Uses the same payload format as STATE_PAYLOAD but raises a separate event. TELEPORT is not
    /// held back while state sync is enabled.
    /// </summary>
    private static void HandleTeleportPacket(NetworkPacket packet)
    {
        SStatePayload sStatePayload = UnitySerializer.Deserialize<SStatePayload>(packet.PacketData);
        StatePayload statePayload = UnitySerializer.ToStatePayload(sStatePayload);
        OnTeleportReceived?.Invoke(statePayload);
    }

    public delegate void ReceiveRandomPosition(UnityEngine.Vector3 position);
    public static event ReceiveRandomPosition OnRandomPositionReceived;
    private static void HandleRandomPositionPacket(NetworkPacket packet)
    {
        // The payload bytes are converted straight to a Vector3 rather than passing through
        // Deserialize.
        Vector3 randomPosition = UnitySerializer.ToVector3(packet.PacketData);
        OnRandomPositionReceived?.Invoke(randomPosition);
    }

    public delegate void ReceiveSpawnObject(SpawnObjectData spawnObjectData);
    /// <summary>
    /// Raised for both object and player spawns; OnSpawnPlayerPositionReceived fires only for
    /// players.
    /// </summary>
    public static event ReceiveSpawnObject OnSpawnObjectPositionReceived;
    public static event ReceiveSpawnObject OnSpawnPlayerPositionReceived;
    public delegate void ReceiveDeSpawnObject(Guid worldEntityId);
    public static event ReceiveDeSpawnObject OnDeSpawnObject;

    public delegate void EntityData(NetEntityData data);
    public static event EntityData OnNetEntitySpawn;

    public delegate void EntityDataSet(NetEntityDataSet data);
    public static event EntityDataSet OnNetEntityUpdate;

    public delegate void InventoryData(NetInventoryItems items);
    public static event InventoryData OnInventoryDataReceived;

    public delegate void InventoryItemData(InventoryItem item);
    public static event InventoryItemData OnInventoryItemDataReceived;

    private static void HandleSpawnObjectPacket(NetworkPacket packet)
    {
        SpawnObjectData spawnObjectData = UnitySerializer.Deserialize<SpawnObjectData>(packet.PacketData);
        OnSpawnObjectPositionReceived?.Invoke(spawnObjectData);
    }

    private static void HandleDeSpawnObjectPacket(NetworkPacket packet)
    {
        Guid worldEntityId = UnitySerializer.Deserialize<Guid>(packet.PacketData);
        OnDeSpawnObject?.Invoke(worldEntityId);
    }

    private static void HandleSpawnPlayerPacket(NetworkPacket packet)
    {
        SpawnObjectData spawnObjectData = UnitySerializer.Deserialize<SpawnObjectData>(packet.PacketData);

        // For a player, both events fire in this order, object first and then player, so generic
        // spawn handling runs before player-specific handling.
        OnSpawnObjectPositionReceived?.Invoke(spawnObjectData);
        OnSpawnPlayerPositionReceived?.Invoke(spawnObjectData);
    }

    public static event Action<Guid> OnDeSpawnPlayer;
    private static void HandleDeSpawnPlayerPacket(NetworkPacket packet)
    {
        Guid worldEntityId = UnitySerializer.Deserialize<Guid>(packet.PacketData);
        OnDeSpawnPlayer?.Invoke(worldEntityId);
    }

    private static void HandleSpawnNpcPacket(NetworkPacket packet)
    {
        // Despite the name, this carries NetEntityData and raises OnNetEntitySpawn, not the
        // spawn-object events.
        NetEntityData data = UnitySerializer.Deserialize<NetEntityData>(packet.PacketData);
        UnityLogger.Verbose("[NetworkClientPacketHandler] HandleSpawnNpcPacket(): Spawning NPC with WorldEntityId " +
                     data.worldEntityId);
        OnNetEntitySpawn?.Invoke(data);
    }

    private static void HandleNetEntitiesPacket(NetworkPacket packet)
    {
        // One packet carries a set of entity updates, delivered to subscribers as a single event.
        NetEntityDataSet dataSet = UnitySerializer.Deserialize<NetEntityDataSet>(packet.PacketData);

        OnNetEntityUpdate?.Invoke(dataSet);
    }

    private static void HandleInventoryItemsPacket(NetworkPacket packet)
    {
        // The whole container listing is passed on as received, with no conversion.
        NetInventoryItems items = UnitySerializer.Deserialize<NetInventoryItems>(packet.PacketData);
        OnInventoryDataReceived?.Invoke(items);
    }

    private static void HandleInventoryItemCreatedResponsePacket(NetworkPacket packet)
    {
        NetInventoryItems items = UnitySerializer.Deserialize<NetInventoryItems>(packet.PacketData);

        UnityLogger.Info($"[NetworkClientPacketHandler] HandleInventoryItemCreatedResponsePacket(containerId:{items.containerId}, items.Count:{items.Items.Count})");

        // Each entry becomes a separate InventoryItem event. Guid.Parse throws on a malformed id,
        // which stops the loop; events already raised for earlier entries are not undone.
        for (int i = 0; i < items.Items.Count; i++)
        {
            UnityLogger.Info($"[NetworkClientPacketHandler] Fire OnInventoryItemDataReceived (containerId:{items.containerId}, entryNo:{items.Items[i].entryNo})");

            OnInventoryItemDataReceived?.Invoke(new InventoryItem()
            {
                ContainerId = Guid.Parse(items.containerId),
                EntryNo = items.Items[i].entryNo,
                EntityType = items.Items[i].entityType,
                EntityId = Guid.Parse(items.Items[i].entityId),
                ItemName = items.Items[i].itemName,
                Quantity = items.Items[i].Quantity,
                ETag = items.Items[i].Etag
            });
        }
    }

    public delegate void ReceiveChunkMeshData(ChunkMeshData chunkMeshData);
    public static event ReceiveChunkMeshData OnChunkMeshDataReceived;
    private static void HandleChunkPacket(NetworkPacket packet)
    {
        ChunkMeshData chunkMeshData = null;
        bool success = false;

        forever.UnityLogger.UnityLogger.Verbose("[NetworkClientPacketHandler] ChunkMeshDataSerializer.Deserialize(data) received " + packet.PacketData.Length.ToString() + " bytes.");

        // A failed deserialize is logged and swallowed, so the event fires only on success and
        // subscribers never receive the null placeholder.
        try
        {
            chunkMeshData = UnitySerializer.Deserialize<ChunkMeshData>(packet.PacketData);
            success = true;
        }
        catch (Exception ex)
        {
            UnityLogger.Error("[NetworkClientPacketHandler] ChunkMeshDataSerializer.Deserialize(data) FAILED");
            UnityLogger.Exception(ex);
        }

        if(success)
            OnChunkMeshDataReceived?.Invoke(chunkMeshData);
    }

    public delegate void ReceiveWorldParameters(WorldParameters parameters);
    public static event ReceiveWorldParameters OnWorldParametersReceived;
    private static void HandleWorldParametersPacket(NetworkPacket packet)
    {
        // The terrain details come from separate packet fields, TerrainDetailsJson and
        // TerrainDetailsHash, not from PacketData.
        WorldParameters parameters = WorldParameters.FromBytes(packet.PacketData);
        parameters.TerrainDetails = TerrainDetailsDocument.Parse(packet.TerrainDetailsJson,
            packet.TerrainDetailsHash);
        UnityLogger.Info($"[NetworkClientPacketHandler] World parameters received: {parameters}");
        OnWorldParametersReceived?.Invoke(parameters);
    }

    private static void HandlePlayerSettingsPacket(NetworkPacket packet)
    {
        // The payload is read as UTF-8 text. Any exception is logged and swallowed; according to
        // the log message, prediction then keeps using the local settings file.
        try { GameSettings.ApplyServerSettings(Encoding.UTF8.GetString(packet.PacketData)); }
        catch (Exception ex)
        {
            UnityLogger.Error("[NetworkClientPacketHandler] server player settings rejected; prediction uses the local file");
            UnityLogger.Exception(ex);
        }
    }

    public delegate void ReceiveWorldTime(WorldClock clock);
    public static event ReceiveWorldTime OnWorldTimeReceived;
    private static void HandleWorldTimePacket(NetworkPacket packet)
    {
        // Decoded with WorldClock's own byte format and forwarded unchanged.
        WorldClock clock = WorldClock.FromBytes(packet.PacketData);
        UnityLogger.Verbose($"[NetworkClientPacketHandler] World time received: {clock}");
        OnWorldTimeReceived?.Invoke(clock);
    }

    public delegate void ReceiveResourceDeltas(long serverNow, bool replaceAll, List<VegetationDeltaCodec.Entry> entries, VegetationDeltaCodec.ClockDomain clockDomain);
    public static event ReceiveResourceDeltas OnResourceDeltasReceived;
    private static void HandleResourceDeltasPacket(NetworkPacket packet)
    {
        var entries = new List<VegetationDeltaCodec.Entry>();
        // Decode fills the list and returns the server time, the replace-all flag and the clock
        // domain. All of them are forwarded so subscribers can decide whether to merge the entries
        // or replace the full set.
        VegetationDeltaCodec.Decode(packet.PacketData, out long serverNow, out bool replaceAll, entries, out VegetationDeltaCodec.ClockDomain clockDomain);
        UnityLogger.Verbose($"[NetworkClientPacketHandler] Resource deltas received: {entries.Count} (replaceAll={replaceAll})");
        OnResourceDeltasReceived?.Invoke(serverNow, replaceAll, entries, clockDomain);
    }

    public delegate void ChunksUnloaded(string[] chunkIds);
    public static event ChunksUnloaded OnChunksUnloaded;
    private static void HandleChunkUnloadPacket(NetworkPacket packet)
    {
        // The ids are separated by newlines. RemoveEmptyEntries drops blank entries from doubled
        // or trailing newlines, and a string with no ids yields an empty array.
        string[] chunkIds = UnitySerializer.ToSString(packet.PacketData).Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
        OnChunksUnloaded?.Invoke(chunkIds);
    }


    private static void HandleChatPacket(NetworkPacket packet)
    {
        string message = UnitySerializer.ToSString(packet.PacketData);
        // The bare server acknowledgement "ok" is only logged. Every other message goes to
        // SettlementPanel first and then to the chat display.
        if (message == "ok")
        {
            forever.UnityLogger.UnityLogger.Info("[Chat] server reply ok (not shown in chat)");
            return;
        }
        SettlementPanel.Observe(message);
        SimpleChatHandler.AddMessage(message);
    }
}
