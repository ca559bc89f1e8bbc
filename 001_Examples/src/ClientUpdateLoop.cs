/*
 * Boots the client and runs its per-frame loop. Awake initializes GameClient, gives it the local
 * player and routes quit requests through it. Start switches the character controller to manual
 * simulation, then tries the active server profile and, if that fails, the automatic fallback,
 * entering the server-IP screen only when both fail. Update processes pending state changes, the
 * session exit and the world session each frame. In Play it also advances the simulation clock and
 * drains the entity, GOAP view, spawn and UI queues in that order, timing each step with
 * FrameTrace. On quit it unhooks the quit handler and disconnects.
 */
using forever.Networking.Types;
using forever.UnityLogger;
using KinematicCharacterController;
using System;
using UnityEngine;

public class ClientUpdateLoop : MonoBehaviour
{
    public PlayerStateData LocalPlayer;
    /// <summary>
    /// Last seen screen size, compared with the current size each frame to detect a resize.
    /// </summary>
    private Vector2 _screenResolution;

    void Awake()
    {
        UnityLogger.LogVerbose = true;

        GameClient.Initialize();
        GameClient.LocalPlayer = LocalPlayer;
        Application.wantsToQuit += GameClient.RequestQuit;
        _screenResolution = new Vector2(Screen.width, Screen.height);
    }

    void Start()
    {
        KinematicCharacterSystem.EnsureCreation();
        KinematicCharacterSystem.Settings.AutoSimulation = false;
        // With auto-simulation and interpolation off, the character system no longer steps or
        // smooths motion on its own.
        KinematicCharacterSystem.Settings.Interpolate = false;

        // Auto-connect to the previously selected server, then to the automatic
        // fallback. Only when both fail is the connection screen shown.
        ServerProfiles.ClearAttempts();
        if (!ServerProfiles.TryConnect(ServerProfiles.Active))
        {
            var fallback = ServerProfiles.AutomaticFallback;
            var connected = false;
            if (fallback != null)
            {
                UnityLogger.Warn($"[SERVER] {ServerProfiles.Active} not reachable; trying {fallback}.");
                // Selects the fallback before connecting so it becomes the active profile.
                ServerProfiles.Select(fallback, false);
                connected = ServerProfiles.TryConnect(fallback);
            }

            if (!connected)
                UnitySceneManager.EnterState(ForeverGameState.AskForServerIP);
        }
    }

    void Update()
    {
        UnitySceneManager.ProcessPendingStates();
        GameClient.UpdateSessionExit();
        ClientWorldSession.Update();
        // Computed before the switch and stored only after it, so the UI receives true for exactly
        // one frame per resize.
        var isResolutionChanged = _screenResolution.x != Screen.width || _screenResolution.y != Screen.height;
        switch (UnitySceneManager.GameState)
        {
            case ForeverGameState.AskForServerIP:
                break;
            case ForeverGameState.PreLoading:
                break;
            case ForeverGameState.Login:
                break;
            case ForeverGameState.Loading:
                break;
            case ForeverGameState.Play:
                MapManager.UpdateSimulationClock();
                {
                    var t = FrameTrace.Begin();
                    NetEntityUpdateHandler.ProcessQueues();
                    FrameTrace.End(FrameTrace.NetEntities, t);
                }
                {
                    var t = FrameTrace.Begin();
                    GoapClientView.ProcessQueues();
                    FrameTrace.End(FrameTrace.GoapView, t);
                }
                {
                    var t = FrameTrace.Begin();
                    UnityQueuedObjectSpawner.ProcessQueues();
                    FrameTrace.End(FrameTrace.Spawn, t);
                }
                {
                    var t = FrameTrace.Begin();
                    UnityUI.Update(isResolutionChanged);
                    FrameTrace.End(FrameTrace.Ui, t);
                }
                break;
            case ForeverGameState.Pause:
                break;
            default:
                // Any game state not listed above throws rather than being skipped silently.
                throw new NotImplementedException();
        }

        if (isResolutionChanged)
            _screenResolution = new Vector2(Screen.width, Screen.height);
    }

    void OnApplicationQuit()
    {
        // Unsubscribes the handler added in Awake before disconnecting.
        Application.wantsToQuit -= GameClient.RequestQuit;
        GameClient.Disconnect();
    }
}
