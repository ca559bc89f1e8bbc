/*
 * Drives the loading screen until the world is usable, then raises OnLoadingCompleted once. Update
 * walks a chain of flags, some set by static event handlers: assets downloaded, a spawn request,
 * the player's spawn position, a terrain chunk (or procedural terrain built locally), ground below
 * the spawn point, and finally an optional wait for the procedural LOD view to load its selected
 * chunks. The slider is cosmetic, cycling from 0 to 100, except during that view wait, when it
 * shows the loaded fraction. An asset download failure freezes Update, and OnGUI shows an error
 * dialog whose Retry restarts the download.
 */
using System;
using System.Globalization;
using forever.Networking.Types;
using forever.UnityLogger;
using forever.Terrain;
using forever.Terrain.Unity;
using forever.RuntimeSupport;
using UnityEngine;
using UnityEngine.UI;
using Application = UnityEngine.Application;

/// <summary>
/// Provides loading fractions to simple_loop.
/// </summary>
public class Loading: MonoBehaviour
{
    // Event to notify loading has been completed
    public delegate void OnLoading();
    /// <summary>
    /// Raised from Update once every condition in IsLoadingComplete holds; the completed flag
    /// prevents a second raise.
    /// </summary>
    public static event OnLoading OnLoadingCompleted;

    [SerializeField]
    public Slider slider;

    private float tickTime;
    private float terrainCreatedAt;
    private const float SurfaceWaitSeconds = 15f;
    /// <summary>
    /// Chunk counts copied from the LOD renderer during the view preload; they feed the slider and
    /// the OnGUI label.
    /// </summary>
    private int viewLoaded;
    private int viewSelected;
    /// <summary>
    /// Non-null while an asset download failure is unresolved; it halts Update and shows the error
    /// dialog.
    /// </summary>
    private string assetError;
    private bool completed;

    private bool HasRequestedSpawnPlayer = false;
    private bool HasSpawnPosition = false;
    private bool HasSpawnChunk = false;
    private bool IsMapReady = false;
    private bool IsTerrainCreated = false;
    private bool IsViewReady = false;
    private bool HasAssets = false;

    /// <summary>
    /// IsTerrainCreated is not listed because IsMapReady cannot become true without it.
    /// </summary>
    private bool IsLoadingComplete =>
        HasSpawnPosition &&
        HasSpawnChunk &&
        IsMapReady &&
        IsViewReady &&
        HasAssets;

    /// <summary>
    /// Handlers are attached in Awake, before Start begins the download, and OnDestroy detaches
    /// them from these static events.
    /// </summary>
    private void Awake()
    {
        NetworkClientPacketHandler.OnSpawnPlayerPositionReceived +=
            NetworkClientPacketHandler_OnSpawnPlayerPositionReceived;
        MapManager.OnChunkReceived += MapManager_OnChunkReceived;
        AssetCache.OnLoadingCompleted += AssetCache_OnLoadingCompleted;
        AssetCache.OnLoadingFailed += AssetCache_OnLoadingFailed;
    }

    /// <summary>
    /// Resets the slider to 0. The error stays until a completed download or Retry clears it.
    /// </summary>
    private void AssetCache_OnLoadingFailed(string message)
    {
        assetError = message;
        slider.value = 0f;
        SimpleChatHandler.AddMessage("Asset download failed; loading is blocked: " + message);
    }

    /// <summary>
    /// Missing or unparsable values give 45 seconds; others are clamped to 0..300, so '600' becomes
    /// 300 and 0 disables the view preload.
    /// </summary>
    private static float ReadPreloadSeconds()
    {
        string raw = RuntimePaths.Option(Environment.GetCommandLineArgs(), "-terrainPreloadSeconds");
        return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)
            ? Mathf.Clamp(seconds, 0f, 300f) : 45f;
    }
    /// <summary>
    /// Read once, when the class's static fields are initialized.
    /// </summary>
    private static readonly float PreloadMaxSeconds = ReadPreloadSeconds();
    private float viewWaitStartedAt = -1f;

    private void OnDestroy()
    {
        // Clears the static preload flag in case this object is destroyed in the middle of the
        // wait.
        ProceduralTerrainView.Preloading = false;
        NetworkClientPacketHandler.OnSpawnPlayerPositionReceived -=
            NetworkClientPacketHandler_OnSpawnPlayerPositionReceived;
        MapManager.OnChunkReceived -= MapManager_OnChunkReceived;
        AssetCache.OnLoadingCompleted -= AssetCache_OnLoadingCompleted;
        AssetCache.OnLoadingFailed -= AssetCache_OnLoadingFailed;
    }

    private void NetworkClientPacketHandler_OnSpawnPlayerPositionReceived(
        SpawnObjectData spawnObjectData
    )
    {
        UnityLogger.Verbose(
            $"[LOADING] NetworkClientPacketHandler_OnSpawnObjectPositionReceived '{spawnObjectData.AssetName}'"
        );

        // Only a player entity counts. The handler then unsubscribes itself, so a later spawn
        // packet cannot move the local player again.
        if (spawnObjectData.NetEntityData.Type == (int)EntityType.Player)
        {
            GameClient.LocalPlayer.Position = new Vector3(
                spawnObjectData.NetEntityData.positionX,
                spawnObjectData.NetEntityData.positionY,
                spawnObjectData.NetEntityData.positionZ
            );

            HasSpawnPosition = true;
            NetworkClientPacketHandler.OnSpawnPlayerPositionReceived -=
                NetworkClientPacketHandler_OnSpawnPlayerPositionReceived;
        }
    }

    /// <summary>
    /// Any chunk sets the flag; the terrain build in Update needs only one.
    /// </summary>
    private void MapManager_OnChunkReceived()
    {
        HasSpawnChunk = true;
    }

    private void AssetCache_OnLoadingCompleted()
    {
        UnityLogger.Verbose($"[LOADING] AssetCache_OnLoadingCompleted()");
        // HasAssets is what lets Update send the spawn request.
        HasAssets = true;
        assetError = null;
    }

    private void Start()
    {
        slider.minValue = 0f;
        slider.maxValue = 100f;

        StartCoroutine(AssetCache.LoadAssetBundlesFromWeb(false, false));
    }

    private void Update()
    {
        // After an asset failure or after completion, nothing in Update runs.
        if (assetError != null || completed) return;
        tickTime += Time.deltaTime;

        // Terrain completion is a LOD selection threshold, not "every visible
        // chunk mesh is on the GPU".
        if (IsMapReady && !IsViewReady) UpdateViewPreload();
        // During the view preload the slider shows real progress: 120 of 300 chunks gives 40.
        // Otherwise it advances by 1 whenever more than 1/30 second has built up, filling 0..100
        // in about 3.3 seconds.
        if (viewWaitStartedAt >= 0f && viewSelected > 0) slider.value = 100f * viewLoaded / viewSelected;
        else if (slider.value < slider.maxValue)
        {
            if (tickTime > 0.03333f)
            {
                slider.value += 1f;
                tickTime = 0f;
            }
        }

        // The spawn request is sent once, and only after the assets are present.
        if (!HasRequestedSpawnPlayer && HasAssets)
        {
            GameClient.RequestSpawnPlayer();
            HasRequestedSpawnPlayer = true;
        }

        // The procedural branch sets HasSpawnChunk itself because no chunk packets are awaited.
        if (!IsMapReady && HasSpawnPosition && !IsTerrainCreated && MapManager.IsProcedural)
        {
            // Procedural mode owns its entire GameObject and does not wait for
            // or read server chunk packets. Build that object exactly once.
            MapManager.CreateProceduralTerrainInScene();
            MapManager.ProceduralView.EnsureGroundNow(
                GameClient.LocalPlayer.Position, 8f);
            HasSpawnChunk = true;
            IsTerrainCreated = true;
            terrainCreatedAt = Time.realtimeSinceStartup;
        }
        // Server-chunk path: it needs a received chunk and the spawn position, and runs once
        // because it sets IsTerrainCreated.
        if (!IsMapReady && HasSpawnChunk && HasSpawnPosition && !IsTerrainCreated)
        {
            MapManager.CreateTerrainMesh(out Mesh outputMesh);

            MapManager.BuildTerrainMesh(ref outputMesh);

            MapManager.CreateTerrainComponentsInScene(ref outputMesh);
            IsTerrainCreated = true;
            terrainCreatedAt = Time.realtimeSinceStartup;
        }

        if (IsTerrainCreated)
        {
            MapManager.CreateSkyInScene();
        }

        // Waits up to SurfaceWaitSeconds for ground beneath the spawn point, returning here each
        // frame meanwhile. After 15 seconds it warns and marks the map ready anyway; the warning
        // is logged once because IsMapReady is set in the same frame.
        if (!IsMapReady && IsTerrainCreated)
        {
            bool haveGround = MapManager.HasSurfaceBelow(GameClient.LocalPlayer.Position);
            if (!haveGround && Time.realtimeSinceStartup - terrainCreatedAt > SurfaceWaitSeconds)
                UnityLogger.Warn($"[LOADING] No terrain below spawn point {GameClient.LocalPlayer.Position} after {SurfaceWaitSeconds}s (chunks={MapManager.ChunkVersion}); continuing.");
            if (!haveGround && Time.realtimeSinceStartup - terrainCreatedAt <= SurfaceWaitSeconds)
                return;

            UnityLogger.Info($"[LOADING] Map ready: procedural={MapManager.IsProcedural};chunks={MapManager.ChunkVersion};surfaceBelowSpawn={haveGround}");
            IsMapReady = true;

            SimpleChatHandler.AddMessage(ClickToBuild.UsageHint);
            SimpleChatHandler.AddMessage("Hint: Press L to lock / unlock cursor.");
            SimpleChatHandler.AddMessage("Hint: Press P to toggle 1st/3rd person camera"); 
            SimpleChatHandler.AddMessage(Localization.Ui("camera_orbit_hint"));
        }

        // On the frame the map becomes ready, IsViewReady is still false because UpdateViewPreload
        // ran earlier in the frame, so completion comes on a later frame.
        if (IsLoadingComplete)
        {
            UnityLogger.Verbose($"[LOADING] Update() IsLoadingComplete=TRUE - raise event: OnLoadingCompleted()");
            completed = true;
            OnLoadingCompleted();
        }

        // Once the cosmetic sequence is finished, reset the bar back to 0.
        if (viewWaitStartedAt < 0f && slider.value >= slider.maxValue) slider.value = 0f;
    }

    private void UpdateViewPreload()
    {
        // The preload is skipped, and the view counted ready at once, in batch mode, for
        // non-procedural maps, when there is no view or LOD renderer, or when PreloadMaxSeconds is
        // 0.
        bool preloadDisabled = Application.isBatchMode
            || !MapManager.IsProcedural || MapManager.ProceduralView == null
            || MapManager.ProceduralView.Lod == null || PreloadMaxSeconds <= 0f;
        if (preloadDisabled) { IsViewReady = true; return; }

        // The first call starts the timer and sets the static Preloading flag.
        if (viewWaitStartedAt < 0f)
        {
            viewWaitStartedAt = Time.realtimeSinceStartup;
            ProceduralTerrainView.Preloading = true;
        }
        TerrainLodRenderer lod = MapManager.ProceduralView.Lod;
        viewSelected = lod.SelectedCount;
        viewLoaded = lod.SelectedLoadedCount;
        float waitSeconds = Time.realtimeSinceStartup - viewWaitStartedAt;
        // With zero selected chunks the view never counts as complete, so the wait runs to the
        // full timeout. Example: with a 45-second limit and 200 of 250 loaded at 45 s, a warning
        // is logged and loading continues.
        bool complete = viewSelected > 0 && viewLoaded >= viewSelected;
        if (!complete && waitSeconds < PreloadMaxSeconds) return;

        if (complete) UnityLogger.Info($"[LOADING] Terrain view ready: chunks={viewLoaded}/{viewSelected};seconds={waitSeconds:F1}");
        else UnityLogger.Warn($"[LOADING] Terrain view incomplete after {PreloadMaxSeconds:F0}s: chunks={viewLoaded}/{viewSelected}; continuing.");
        IsViewReady = true;
        ProceduralTerrainView.Preloading = false;
    }

    void OnGUI()
    {
        // The terrain label appears only while the preload is running and the chunk count is
        // known.
        if (assetError == null && viewWaitStartedAt >= 0f && !IsViewReady && viewSelected > 0)
        {
            Rect progress = new Rect(0, Screen.height * 0.5f + 40f, Screen.width, 30);
            GUIStyle progressStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 18 };
            progressStyle.normal.textColor = UiTheme.NeonGreen;
            GUI.Label(progress, string.Format(Localization.Ui("loadingTerrain"), viewLoaded, viewSelected), progressStyle);
        }

        if (assetError == null) return;
        // The cursor is unlocked so the dialog's buttons can be clicked.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        Rect dialog = new Rect(Screen.width / 2f - 290f, Screen.height / 2f - 110f, 580f, 220f);
        UiTheme.BeginDialog(dialog, Localization.Ui("assetLoadingFailed"), UiSeverity.Error, out Color background, out Color content);
        GUILayout.BeginArea(new Rect(dialog.x + 15f, dialog.y + 28f, dialog.width - 30f, dialog.height - 40f));
        GUILayout.Label(Localization.Ui("assetLoadingFailedHint"));
        GUILayout.Label(assetError);
        GUILayout.FlexibleSpace();
        UiTheme.DialogButtons();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(Localization.Ui("retry")))
        {
            // Clearing the error resumes Update, and a new download starts.
            assetError = null;
            tickTime = 0f;
            StartCoroutine(AssetCache.LoadAssetBundlesFromWeb(false, false));
        }
        if (GUILayout.Button(Localization.Ui("quit")))
        {
            Application.Quit();
        }
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
        UiTheme.EndDialog(background, content);
    }
}
