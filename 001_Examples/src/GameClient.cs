/*
 * Static client front end that wires scene-state events, opens the server connection and turns
 * gameplay actions into outgoing NetworkPackets. Initialize must run first. It chains scene states
 * (pre-loading to the login menu, login to loading, loading to play) and re-raises packet-handler
 * callbacks as this class's own spawn, despawn and update events. Connect creates the
 * NetworkClient, attaches the receive and loss handlers, then raises the connection event that
 * runs the up-to-date check. Leaving happens in two phases: LeaveSession sends a logout and sets a
 * one-second deadline, and UpdateSessionExit, which must be called repeatedly, completes the leave
 * once the server closes or the deadline passes. Building requests go through
 * BuildingRequestClient while building rights are active, and otherwise through legacy packets
 * gated by PermitLegacyWrite.
 */
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Networking.Types;
using forever.Networking.UdpServer;
using forever.RuntimeSupport;
using forever.Terrain;
using forever.Terrain.Unity;
using forever.UnityLogger;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.UI;
using static forever.Networking.Types.SVector3;
using UnityEngine.SceneManagement;

public static class GameClient
{
    #region Variables

    /// <summary>
    /// Replaced on every Connect call and shared with MapManager. It is null until the first
    /// Connect, so the Request methods that call Send directly dereference null if used before
    /// then.
    /// </summary>
    public static NetworkClient NetworkClient;

    //Properties
    public static bool IsConnected { get; private set; }
    public static bool IsGameClientUpToDate { get; private set; }
    public static bool IsLoggedIn { get; private set; }


    //Other temporary variables
    public static PlayerStateData LocalPlayer;
    public static string LocalCharacterName = "";
    private static bool IsInitialized = false;
    public static bool isConnected = false;
    public static bool isGameClientUpToDate = false;
    public static bool isLoggedIn = false;
    private static bool consoleCommandsRegistered;
    /// <summary>
    /// True from the logout send until UpdateSessionExit completes the leave. It is volatile so a
    /// read on another thread sees the latest write.
    /// </summary>
    private static volatile bool leavingSession;
    /// <summary>
    /// Real-time seconds after which UpdateSessionExit stops waiting for the server to close. A
    /// logout sent at 120.0 gives 121.0.
    /// </summary>
    private static float leaveDeadline;
    /// <summary>
    /// Set by RequestQuit and read by UpdateSessionExit, which quits with quitCode once the leave
    /// is done.
    /// </summary>
    private static bool quitAfterLeave;
    private static int quitCode;
    #endregion


    /// <summary>
    /// Events
    /// </summary>
    #region Events
    public delegate void OnSuccessfulConnect();
    /// <summary>
    /// Raised at the end of a successful Connect. Initialize subscribes the up-to-date check to it.
    /// </summary>
    public static event OnSuccessfulConnect OnServerConnectionSuccessfulEstablished;

    public delegate void SpawnObject(SpawnObjectData spawnObjectData);
    /// <summary>
    /// Raised both for spawn-position packets and for net-entity spawns; the latter are converted
    /// to SpawnObjectData first.
    /// </summary>
    public static event SpawnObject OnSpawnObject;

    public delegate void DeSpawnObject(Guid worldEntityId);
    public static event DeSpawnObject OnDeSpawnObject;

    public delegate void EntityDataSet(NetEntityDataSet netObjectDataSet);
    public static event EntityDataSet OnUpdateNetEntity;

    #endregion

    public static void Initialize()
    {
        // Without this guard a second call would add every handler again, and each event would
        // then run its work twice.
        if (IsInitialized) return;
        // setup events
        OnServerConnectionSuccessfulEstablished += () =>
        {
            CheckGameClientUpToDate();
        };

        UnityLogger.Verbose("[GameClient] Register Events");
        // Scene chain: pre-loading ends in the login menu, a completed login starts loading, and
        // finished loading builds the radial menu and enters Play.
        UnitySceneManager.OnAfterPreLoading += () => TryLoginMenu();
        UnitySceneManager.OnAfterForeverLogin += () => LoadGameWorld();
        UnitySceneManager.OnAfterLoading += () =>
        {
            UnityLogger.Verbose("[GameClient] UnitySceneManager.OnAfterLoading => UnitySceneManager.EnterState(State.Play)");
            CreateMainRing();
            UnitySceneManager.EnterState(ForeverGameState.Play);
        };
        UnitySceneManager.Initialize();
        UnityQueuedObjectSpawner.Initialize();
        NetEntityUpdateHandler.Initialize();
        // Once the player has spawned, RequestIfNeeded decides whether item metadata still has to
        // be fetched.
        UnityQueuedObjectSpawner.OnAfterPlayerSpawned +=
            (_, __) => ItemAssetMetadataClient.RequestIfNeeded();
        GoapClientView.Initialize();
        MapManager.Initialize();
        NetworkClientPacketHandler.OnSpawnObjectPositionReceived += NetworkClientPacketHandler_OnSpawnObjectPositionReceived;
        NetworkClientPacketHandler.OnDeSpawnObject += NetworkClientPacketHandler_OnDeSpawnObject;
        NetworkClientPacketHandler.OnNetEntitySpawn += NetworkClientPacketHandler_OnNetEntitySpawn;
        NetworkClientPacketHandler.OnNetEntityUpdate += NetworkClientPacketHandler_OnNetEntityUpdate;

        // Set only after every subscription above is in place.
        IsInitialized = true;
    }

    public static bool Connect(IPEndPoint tcpServerEndpoint, int udpClientPort, bool showServerSelectionOnFailure = true)
    {
        // A repeated call leaves the existing connection and its handlers untouched and still
        // reports success.
        if (IsConnected)
        {
            Debug.LogWarning("Connect() called but we are already connected!");
            return true;
        }

        UnityLogger.Verbose("Connect to: " + tcpServerEndpoint?.ToString() + "[TCP]: " + udpClientPort + "[UDP]");
        ClientLogin.OnConnecting();

        // MapManager gets the same instance, so its traffic uses this connection.
        NetworkClient = new NetworkClient(tcpServerEndpoint, udpClientPort);
        MapManager.NetworkClient = NetworkClient;


        // On failure the new NetworkClient stays assigned, but no handlers are attached and
        // IsConnected stays false.
        if (!NetworkClient.Start())
        {
            if (showServerSelectionOnFailure)
                UnitySceneManager.EnterState(ForeverGameState.AskForServerIP);
            return false;
        }

        // Handlers are attached only after Start succeeds, so a failed attempt leaves nothing
        // subscribed.
        NetworkClient.NetworkPacketReceived += NetworkClientPacketHandler.HandleNetworkPacketReceived;
        NetworkClient.ConnectionLost += OnConnectionLost;
        // Removing before adding keeps exactly one chat subscription across repeated Connect
        // calls; removing a handler that was never added has no effect.
        SimpleChatHandler.OnBroadcastMessage -= SendChatBroadcast;
        SimpleChatHandler.OnBroadcastMessage += SendChatBroadcast;

        // The console command is registered only the first time Connect gets this far, even if the
        // client reconnects.
        if (!consoleCommandsRegistered)
        {
            consoleCommandsRegistered = true;
            // spawn_npc only writes a message to the Unity log and the console log; it sends no
            // packet.
            ConsoleController.AddCommand(new ConsoleCommand<int, int>("spawn_npc", "Spawns <amount> NPCs of <type>.", "spawn_npc <type, amount>",
           (type, amount) =>
           {
               var msg = $"Spawn {amount} NPCs of type {type}";
               Debug.Log(msg);
               ConsoleController.consoleLog.Add(msg);
           }
           ));
        }

        // Indicate that we successfully established a connection
        // At this point we should be able to receive packets
        IsConnected = true;
        // Through the subscription made in Initialize, this runs CheckGameClientUpToDate.
        OnServerConnectionSuccessfulEstablished?.Invoke();
        return true;
    }

    private static void OnConnectionLost()
    {
        // A close while leavingSession is set is the expected answer to CS_Logout. Clearing
        // IsConnected lets UpdateSessionExit finish before its deadline.
        if (leavingSession) UnityLogger.Info("[GameClient] Logout confirmed by server close.");
        else UnityLogger.Warn("[GameClient] Server connection lost; a new connection gets a new session.");
        IsConnected = false;
        ClientLogin.OnDisconnected();
    }

    public static void Disconnect()
    {
        // ClientLogin is told first, even when no client exists yet.
        ClientLogin.OnDisconnected();
        if (NetworkClient == null) return;
        // Unhooking before Stop keeps OnConnectionLost from running for a stop made here.
        NetworkClient.ConnectionLost -= OnConnectionLost;
        NetworkClient.Stop();
        IsConnected = false;
    }

    /// <summary>
    /// Clears per-session caches and permissions, and forces a fresh up-to-date check and login.
    /// The connection itself is left as it is.
    /// </summary>
    public static void ResetSession()
    {
        BuildingAccessPanel.ResetSession();
        BuildingRequestClient.ResetSession();
        ItemAssetMetadataClient.ResetSession();
        NetworkClientPacketHandler.ResetBuildableAssets();
        AssetPreviewResolver.ResetSession();
        IsGameClientUpToDate = false;
        IsLoggedIn = false;
        ClientPermissions.Clear();
    }

    public static void LeaveSession()
    {
        // A repeated call while a logout is pending does not resend it.
        if (leavingSession) return;
        if (IsConnected && NetworkClient != null)
        {
            leavingSession = true;
            leaveDeadline = Time.realtimeSinceStartup + 1f;
            // CS_Logout carries an empty payload; the disconnect itself is left to
            // UpdateSessionExit.
            try { NetworkClient.Send(new NetworkPacket { PacketType = (int)PacketType.CS_Logout, PacketData = Array.Empty<byte>(), Flags = 1 }); }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or InvalidOperationException)
            {
                // Only the listed I/O errors are caught and logged. leavingSession stays set, so
                // the deadline still ends the session.
                UnityLogger.Warn("[GameClient] Logout send failed: " + e.Message);
            }
        }
        else
        {
            // With nothing to log out from, the leave completes at once.
            Disconnect();
            UnitySceneManager.EnterState(ForeverGameState.AskForServerIP);
        }
    }

    public static bool RequestQuit()
    {
        // Returns true when quitting can happen now. Otherwise it starts or joins a leave and
        // returns false, and UpdateSessionExit later calls Application.Quit.
        if (!IsConnected && !leavingSession) return true;
        quitAfterLeave = true;
        LeaveSession();
        return false;
    }

    public static void RequestExit(int code)
    {
        // Stored so that a later quit from UpdateSessionExit uses the same code.
        quitCode = code;
        Application.Quit(code);
    }

    public static void UpdateSessionExit()
    {
        // If logout is sent at 50.0, the deadline is 51.0. When the server closes at 50.3, the
        // next call finishes; if it never closes, the first call at or after 51.0 finishes.
        if (!leavingSession || (IsConnected && Time.realtimeSinceStartup < leaveDeadline)) return;
        leavingSession = false;
        Disconnect();
        // Avoids re-entering the server prompt state when it is already active.
        if (UnitySceneManager.GameState != ForeverGameState.AskForServerIP)
            UnitySceneManager.EnterState(ForeverGameState.AskForServerIP);
        if (quitAfterLeave) Application.Quit(quitCode);
    }

    public static void SendChatBroadcast(string message)
    {
        // Subscribed to chat broadcasts only in Connect, so NetworkClient exists here. The name
        // falls back to empty when there is no LocalPlayer.
        message = ChatRequestIdentity.PrepareGive(message, LocalPlayer?.Name ?? "");
        NetworkPacket packet = new NetworkPacket
        {
            PacketType = (int)PacketType.CS_Broadcast,
            PacketData = UnitySerializer.Serialize(message),
        };

        // Send it
        NetworkClient.Send(packet);
    }

    public static bool CheckGameClientUpToDate()
    {
        // The flag starts false, so the first check after connecting enters PreLoading, marks the
        // client up to date and returns false. Later checks return true until ResetSession clears
        // the flag.
        if (GameClientUpdateRequired())
        {
            UnitySceneManager.EnterState(ForeverGameState.PreLoading);
            GameClientUpdate();
            return false;
        }
        else
        {
            return true;
        }
    }

    private static bool GameClientUpdateRequired()
    {
        return !IsGameClientUpToDate;
    }

    private static void GameClientUpdate()
    {
        IsGameClientUpToDate = true;
    }

    private static bool TryLoginMenu()
    {
        // The cache load returns false, so this leaves IsLoggedIn false and enters the Login
        // state.
        IsLoggedIn = TryLoadLoginCache();

        if (!IsLoggedIn)
        {
            UnitySceneManager.EnterState(ForeverGameState.Login);
            return false;
        }
        return true;
    }

    private static bool TryLoadLoginCache()
    {
        return false;
    }

    /// <summary>
    /// Entering Loading leads to OnAfterLoading, which builds the main ring and enters Play.
    /// </summary>
    private static void LoadGameWorld()
    {
        UnitySceneManager.EnterState(ForeverGameState.Loading);
    }

    public static void Login(string username, string password, bool remember)
    {
        UnityLogger.Info("[CLIENT] Login " + username);
        // Permissions are cleared before the attempt so that earlier grants do not carry over to
        // this login.
        ClientPermissions.Clear();
        ClientLogin.Begin(username, password, remember, false);
    }

    public static void RequestRandomPosition()
    {
        // The request is carried by the packet type alone, with no payload.
        NetworkPacket packet = new NetworkPacket
        {
            PacketType = (int)PacketType.CS_RP,
            PacketData = null
        };

        // Send it
        NetworkClient.Send(packet);
    }

    public static void RequestRandomSpawnObjectPosition()
    {
        NetworkPacket packet = new NetworkPacket
        {
            PacketType = (int)PacketType.CS_RequestRandomSpawnObjectPosition,
            PacketData = null
        };

        // Send it
        NetworkClient.Send(packet);
    }

    public static void RequestSpawnPlayer()
    {
        NetworkPacket packet = new NetworkPacket
        {
            PacketType = (int)PacketType.CS_RequestSpawnPlayer,
            PacketData = null
        };

        // Send it
        NetworkClient.Send(packet);
    }

    public static void RequestChunk(SVector3 position)
    {
        NetworkPacket packet = new NetworkPacket
        {
            PacketType = (int)PacketType.CS_Chunk,
            PacketData = UnitySerializer.Serialize(position)
        };

        // Send it
        NetworkClient.Send(packet);
    }

    public static void RequestSpawnObject(
        string assetName,
        SVector3 position,
        SQuaternion rotation,
        float scale = 1f,
        float placementHeight = 0f,
        bool storage = false,
        bool consumeItem = false)
    {
        // Position and rotation are copied field by field into a WorldEntity record; the asset
        // name and placement options travel beside it in SpawnObjectData.
        NetEntityData netEntity = new NetEntityData
        {
            Type = (byte)NetEntityDataType.WorldEntity,
            positionX = position.X,
            positionY = position.Y,
            positionZ = position.Z,
            rotationX = rotation.X,
            rotationY = rotation.Y,
            rotationZ = rotation.Z,
            rotationW = rotation.W,
        };
        NetworkPacket packet = new NetworkPacket
        {
            PacketType = (int)PacketType.CS_RequestSpawnObject,
            PacketData = UnitySerializer.Serialize(
                new SpawnObjectData
                {
                    AssetName = assetName,
                    NetEntityData = netEntity,
                    Scale = scale,
                    PlacementHeight = placementHeight,
                    IsStorage = storage,
                    ConsumeItem = consumeItem
                }
            )
        };

        // Send it
        NetworkClient.Send(packet);
    }

    public static bool RequestDestroyWorldEntity(string worldEntityId)
    {
        // Ids starting with goap: name construction sites. Null and any other id go straight to
        // the destroy packet.
        if (worldEntityId != null && worldEntityId.StartsWith("goap:", StringComparison.Ordinal))
        {
            if (GoapClientView.BuildingRightsActive)
            {
                // With building rights, "goap:" followed by a Guid becomes a DismantleForMaterials
                // request for that site. A non-Guid or empty-Guid suffix shows an error and
                // returns false.
                if (!Guid.TryParse(worldEntityId.Substring("goap:".Length), out Guid site)
                    || site == Guid.Empty)
                {
                    SimpleChatHandler.AddError(Localization.Ui("building_request_invalid"));
                    return false;
                }
                return BuildingRequestClient.Submit(new BuildingClientRequest
                {
                    Id = Guid.NewGuid(),
                    Action = BuildingClientAction.DismantleForMaterials,
                    Site = site
                });
            }
            // Without building rights, site ids are sent only if legacy writes are permitted.
            if (!BuildingRequestClient.PermitLegacyWrite()) return false;
        }
        NetworkPacket packet = new NetworkPacket
        {
            PacketType = (int)PacketType.CS_RequestDestroyWorldEntity,
            PacketData = UnitySerializer.Serialize(worldEntityId)
        };
        NetworkClient.Send(packet);
        return true;
    }

    public static void RequestNpcTalk(string npcId)
    {
        // Null or empty ids are dropped without sending.
        if (string.IsNullOrEmpty(npcId)) return;
        NetworkClient.Send(new NetworkPacket
        {
            PacketType = (int)PacketType.CS_NpcTalk,
            PacketData = UnitySerializer.Serialize(npcId)
        });
    }

    public static void RequestPlaceBlueprint(string worksiteId, Vector3 position, float yaw)
    {
        if (string.IsNullOrEmpty(worksiteId)) return;
        // Legacy placement runs only without building rights; with rights active the player is
        // told to choose a mode and nothing is sent.
        if (GoapClientView.BuildingRightsActive)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("building_request_choose_mode"));
            return;
        }
        if (!BuildingRequestClient.PermitLegacyWrite()) return;
        // Values use round-trip invariant formatting. Position (1.5, 2, -3) with yaw 90 gives
        // "1.5;2;-3;90", sent after the worksite id and a newline.
        var payload = string.Join(";", new[] { position.x, position.y, position.z, yaw }
            .Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
        NetworkClient.Send(new NetworkPacket
        {
            PacketType = (int)PacketType.CS_PlaceBlueprint,
            PacketData = UnitySerializer.Serialize(worksiteId + "\n" + payload)
        });
    }

    public static bool RequestBuildingBlueprint(
        string worksiteId, forever.Terrain.Vec3d position, float yaw,
        bool extend, System.Guid building)
    {
        // && binds tighter than ||, so the request is refused without building rights, or when an
        // extension lacks a building Guid. A new building is proposed with Building set to
        // Guid.Empty.
        if (!GoapClientView.BuildingRightsActive || extend && building == System.Guid.Empty)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("building_request_choose_mode"));
            return false;
        }
        return BuildingRequestClient.Submit(new BuildingClientRequest
        {
            Id = System.Guid.NewGuid(),
            Action = extend ? BuildingClientAction.ProposeExtension : BuildingClientAction.ProposeBuilding,
            Building = extend ? building : System.Guid.Empty, Worksite = worksiteId,
            X = position.X, Y = position.Y, Z = position.Z, Yaw = yaw
        });
    }

    public static bool RequestBuildingComponent(
        string worksiteId, forever.Terrain.Vec3d position, BuildingComponentDraft draft,
        System.Guid building, System.Guid host)
    {
        // The draft builds the request itself. A null draft only shows an error.
        if (draft == null)
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_invalid"));
            return false;
        }
        return BuildingRequestClient.Submit(draft.Request(
            System.Guid.NewGuid(), worksiteId, building, host,
            position.X, position.Y, position.Z));
    }

    public static bool RequestBuildingAccessPage(BuildingAccessQuery query)
    {
        // This request bypasses BuildingRequestClient.Submit. It needs building rights, a current
        // identity and a non-null query.
        if (!GoapClientView.BuildingRightsActive
            || !BuildingRequestClient.TryCurrentIdentity(out _, out _) || query == null)
            return false;
        try
        {
            NetworkClient.Send(new NetworkPacket
            {
                PacketType = (int)PacketType.CS_BuildingAccessQuery,
                Flags = 1,
                PacketData = query.Encode()
            });
            // True means only that Send returned without one of the listed errors.
            return true;
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or InvalidOperationException)
        {
            UnityLogger.Warn("[GameClient] building access query interrupted: " + e.GetType().Name);
            return false;
        }
    }

    public static bool RequestBuildingAccessChange(
        BuildingClientAction action, Guid building, Guid site, Guid principal,
        Guid expectedGrant = default)
    {
        // Only the four grant and revoke actions are validated; any other action is submitted as
        // given.
        bool extension = action == BuildingClientAction.GrantExtensionAccess
            || action == BuildingClientAction.RevokeExtensionAccess;
        bool revoke = action == BuildingClientAction.RevokeBuildingAccess
            || action == BuildingClientAction.RevokeExtensionAccess;
        // Building and principal must be set. Extension actions need a site, while building-wide
        // ones must leave it empty. Revokes need the expected grant, while grants must leave it
        // empty. For example, GrantBuildingAccess with a site set is rejected.
        if ((extension || action == BuildingClientAction.GrantBuildingAccess
            || action == BuildingClientAction.RevokeBuildingAccess)
            && (building == Guid.Empty || principal == Guid.Empty
                || (extension ? site == Guid.Empty : site != Guid.Empty)
                || (revoke ? expectedGrant == Guid.Empty : expectedGrant != Guid.Empty)))
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_invalid"));
            return false;
        }
        return BuildingRequestClient.Submit(new BuildingClientRequest
        {
            Id = Guid.NewGuid(), Action = action,
            Building = building, Site = site, Principal = principal,
            ExpectedGrant = expectedGrant
        });
    }

    public static void RequestPlantResource(string species, Vector3 position, Guid requestId)
    {
        // The caller supplies the request id; nothing here validates the species.
        var request = new ResourcePlantRequest
        {
            Id = requestId,
            Species = species,
            X = position.x, Y = position.y, Z = position.z
        };
        NetworkClient.Send(new NetworkPacket
        {
            PacketType = (int)PacketType.CS_PlantResource,
            PacketData = request.Encode()
        });
    }

    /// <summary>
    /// The cancel prefix reuses the delivery path. In legacy mode the whole prefixed string is sent
    /// as the site id.
    /// </summary>
    public static bool RequestCancelSite(string siteId) => RequestDeliverToSite("cancel " + siteId);
    public static bool RequestDeliverToSite(string siteId)
    {
        if (string.IsNullOrEmpty(siteId)) return false;
        if (GoapClientView.BuildingRightsActive)
        {
            // "cancel <guid>" becomes CancelWithRefund, and a bare Guid becomes
            // ContributeMaterials. Both need a non-empty Guid.
            bool cancel = siteId.StartsWith("cancel ", StringComparison.Ordinal);
            var raw = cancel ? siteId.Substring("cancel ".Length) : siteId;
            if (!Guid.TryParse(raw, out Guid site) || site == Guid.Empty)
            {
                SimpleChatHandler.AddError(Localization.Ui("building_request_invalid"));
                return false;
            }
            return BuildingRequestClient.Submit(new BuildingClientRequest
            {
                Id = Guid.NewGuid(),
                Action = cancel ? BuildingClientAction.CancelWithRefund : BuildingClientAction.ContributeMaterials,
                Site = site
            });
        }
        if (!BuildingRequestClient.PermitLegacyWrite()) return false;
        NetworkClient.Send(new NetworkPacket
        {
            PacketType = (int)PacketType.CS_DeliverToSite,
            PacketData = UnitySerializer.Serialize(siteId)
        });
        return true;
    }

    #region Receivers
    private static void NetworkClientPacketHandler_OnSpawnObjectPositionReceived(SpawnObjectData spawnObjectData)
    {
        // just broadcast
        OnSpawnObject?.Invoke(spawnObjectData);
    }

    private static void NetworkClientPacketHandler_OnDeSpawnObject(Guid worldEntityId)
    {
        OnDeSpawnObject?.Invoke(worldEntityId);
    }

    private static void NetworkClientPacketHandler_OnNetEntitySpawn(NetEntityData data)
    {
        // The type name comes from the enum, and an empty bodyAsset falls back to "friendly1".
        OnSpawnObject?.Invoke(new SpawnObjectData
        {
            WorldEntityId = data.worldEntityId,
            WorldEntityType = ((NetEntityDataType)data.Type).ToString(),
            AssetName = string.IsNullOrEmpty(data.bodyAsset) ? "friendly1" : data.bodyAsset,
            NetEntityData = data
        });
    }

    private static void NetworkClientPacketHandler_OnNetEntityUpdate(NetEntityDataSet dataSet)
    {
        OnUpdateNetEntity?.Invoke(dataSet);
    }
    #endregion

    public static void RequestGmAddItemToInventoryMy(string containerId, string itemIdentifier, int quantity)
    {
        NetworkPacket packet = new NetworkPacket
        {
            PacketType = (int)PacketType.CS_RequestGmAddItemToInventoryMy,
            PacketData = UnitySerializer.Serialize(
                new forever.Networking.CrazyTypes.StringStringInt
                {
                    S1 = containerId,
                    S2 = itemIdentifier,
                    I2 = quantity
                })
        };

        // Send it
        NetworkClient.Send(packet);
    }


    #region user interface stuff
    /// <summary>
    /// Ensures the main ring is built once, even though OnAfterLoading can fire again.
    /// </summary>
    private static bool mainRingCreated;
    /// <summary>
    /// -1 means the settings ring has not been created yet.
    /// </summary>
    private static int settingsRing = -1;

    private static void CreateMainRing()
    {
        if (mainRingCreated) return;
        mainRingCreated = true;
        var ring = RadialMenu.CreateRing(0, 100f);
        RadialMenu.AddMenuItem(ring, "settings", OpenSettings);
        RadialMenu.AddMenuItem(ring, "build", EnterBuildMode);
        RadialMenu.AddMenuItem(ring, "craft", null);
        RadialMenu.AddMenuItem(ring, "character", EquipmentPanel.OpenCharacter);
        RadialMenu.AddMenuItem(ring, "open_storage", EquipmentPanel.OpenContextChest);
        RadialMenu.AddMenuItem(ring, "paintball", null);
        RadialMenu.AddMenuItem(ring, "chat", null);
        RadialMenu.AddMenuItem(ring, "leave_session", LeaveFromMenu);
    }
    /// <summary>
    /// The menu is closed before the leave starts.
    /// </summary>
    private static void LeaveFromMenu() { RadialMenu.Close(); LeaveSession(); }

    /// <summary>
    /// The ring is created lazily once, but it is made the active ring on every call.
    /// </summary>
    private static void CreateSettingsMenuRing()
    {
        if (settingsRing < 0)
        {
            settingsRing = RadialMenu.CreateRing(0, 60f);
            RadialMenu.AddMenuItem(settingsRing, "graphics", OpenGraphicsSettings);
            RadialMenu.AddMenuItem(settingsRing, "input", null);
            RadialMenu.AddMenuItem(settingsRing, "audio", null);
        }
        RadialMenu.SetActiveRing(settingsRing);
    }


    private static void OpenSettings()
    {
        UnityLogger.Verbose("[GameClient] Open settings menu");
        CreateSettingsMenuRing();
    }

    private static void OpenDeveloperOptions()
    {
    }

    /// <summary>
    /// Closes the radial menu before opening the panel, and EnterBuildMode does the same.
    /// </summary>
    private static void OpenGraphicsSettings()
    {
        RadialMenu.Close();
        CameraSettingsPanel.Open();
    }

    private static void OpenInputSettings()
    {
    }

    private static void OpenAudioSettings()
    {
    }

    private static void EnterBuildMode()
    {
        RadialMenu.Close();
        ClickToBuild.ToggleBuildMenu();
    }
    private static void OpenCraftingMenu()
    {
    }

    private static void OpenCharacterMenu()
    {

    }

    private static void EnableLaserPointer()
    {
    }

    private static void EquipPaintballGun()
    {
    }

    private static void OpenChat()
    {
    }

    #endregion


}
