using UnityEngine;
using System;
using System.Collections.Generic;
using System.Threading;
using forever.Networking.Types;
using System.IO;
using forever.Networking;
using forever.Terrain;
using forever.Terrain.Unity;
using forever.UnityLogger;
using UnityEngine.Rendering;

public static class MapManager
{
    public static bool HasSpawnChunk { get; private set; } = false;
    public static bool HasSpawnPoint { get; private set; } = false;
    public static Vector3 SpawnPoint { get; private set; } = Vector3.zero;
    public static NetworkClient NetworkClient;

    private static Dictionary<string, ChunkMeshData> visibleChunks = new Dictionary<string, ChunkMeshData>();
    private static int anonymousChunks = 0;
    private static string hydrologyCache;
    private static VegetationScatter resourceTarget;
    private static VegetationDeltaCodec.ClockDomain resourceClockDomain;
    private static long wallSkewMs;
    private static long appliedSimulationOffsetMs;
    public delegate void ChunkReceive();
    public static event ChunkReceive OnChunkReceived;

    /// <summary>
    /// The deterministic world delivered by the server (mode, depth, seed, optional content id).
    /// </summary>
    public static WorldParameters          WorldParameters { get; private set; }
    /// <summary>
    /// The procedural terrain query model (null in modded mode, where terrain is the server's baked mesh).
    /// It owns the world <em>parameters</em>, not the generated data. It derives the biome catalog and vegetation classifier, so procedural <see cref="ChunkMeshData"/>
    /// colours/materials mean the same thing here as on the server.
    /// </summary>
    public static PlanetTerrain            Terrain         { get; private set; }
    /// <summary>True when the world is procedurally generated locally.</summary>
    public static bool                     IsProcedural    => ( Terrain != null );
    /// <summary>The procedural terrain view (on demand, floating origin, cache).</summary>
    public static ProceduralTerrainView    ProceduralView  { get; private set; }
    public static void Initialize()
    {
        hydrologyCache = Path.Combine( UnityEngine.Application.temporaryCachePath, "hydrology" );

        NetworkClientPacketHandler.OnWorldParametersReceived   += NetworkClientPacketHandler_OnWorldParametersReceived;
        NetworkClientPacketHandler.OnWorldTimeReceived += NetworkClientPacketHandler_OnWorldTimeReceived;
        NetworkClientPacketHandler.OnChunkMeshDataReceived += NetworkClientPacketHandler_OnReceiveChunkMeshData;
        NetworkClientPacketHandler.OnChunksUnloaded += NetworkClientPacketHandler_OnChunksUnloaded;
        NetworkClientPacketHandler.OnResourceDeltasReceived += NetworkClientPacketHandler_OnResourceDeltasReceived;
    }

    /// <summary>
    /// Resets every piece of per-world state so a fresh world can be loaded without
    /// restarting the application. Whether everything has been released can be checked
    /// with <see cref="IsSessionClear"/>.
    /// </summary>
    public static void ResetSession()
    {
        lock ( visibleChunks )
        {
            // The version is bumped on reset so observers of ChunkVersion notice the cleared set.
            // The anonymous counter restarts at zero for the new world.
            visibleChunks.Clear(); anonymousChunks = 0; chunkVersion ++;
        }
        HasSpawnChunk = false;
        HasSpawnPoint = false;
        SpawnPoint = Vector3.zero;
        // Never carry vegetation resources or edits into another world; bind the new
        // target explicitly and replay only that world's newly buffered deltas.
        lock ( resourceLock )
        {
            resourceTarget = null;
            resourceClockDomain = VegetationDeltaCodec.ClockDomain.WallClock;
            pendingResourceDeltas.Clear();
            ResourceDeltaBatches = 0;

        }
        // These are read with Interlocked in UpdateSimulationClock, so they are reset the same
        // way.
        Interlocked.Exchange( ref wallSkewMs, 0 );
        Interlocked.Exchange( ref appliedSimulationOffsetMs, 0 );
        // Clearing the clock also makes PlayerSpeedFactor fall back to 1.
        Volatile.Write( ref latestClock, null );

        WorldParameters = null;
        Terrain         = null;
        ProceduralView  = null;
        Sky             = null;
        TerrainCollider = null;

        ProceduralTerrainView.Preloading = false;
    }

    /// <summary>True once every per-world resource has been released.</summary>
    public static bool IsSessionClear
    {
        get
        {
            lock ( visibleChunks ) { if ( visibleChunks.Count > 0 ) return false; }

            lock ( resourceLock ) { if ( resourceTarget != null || pendingResourceDeltas.Count > 0 ) return false; }

            // The spawn flags and world properties are read without a lock. This check reflects
            // their state at the time of reading.
            return WorldParameters == null && Terrain == null && ProceduralView == null && Sky == null && TerrainCollider == null && ! HasSpawnChunk && ! HasSpawnPoint && Volatile.Read( ref latestClock ) == null;
        }
    }

    /// <summary>Authoritative resource records retained only until a procedural world creates its exact target.</summary>
    public  static int ResourceDeltaBatches { get; private set; }

    private static readonly object resourceLock = new object();
    private static readonly List<( long server, bool replace, List<VegetationDeltaCodec.Entry> entries, VegetationDeltaCodec.ClockDomain domain )> pendingResourceDeltas = new List<( long, bool, List<VegetationDeltaCodec.Entry>, VegetationDeltaCodec.ClockDomain )>();

    private static void NetworkClientPacketHandler_OnResourceDeltasReceived( long serverNow, bool replaceAll, List<VegetationDeltaCodec.Entry> entries,
                                                                              VegetationDeltaCodec.ClockDomain clockDomain )
    {
        lock ( resourceLock )
        {
            ResourceDeltaBatches ++;
            // With no scatter bound yet, batches are only buffered. They are replayed in arrival
            // order by GetOrCreateVegetation or AttachVegetation.
            if ( resourceTarget == null )
            {
                // A replace-all batch supersedes everything buffered before it, so older batches
                // are dropped rather than replayed only to be overwritten.
                if ( replaceAll ) pendingResourceDeltas.Clear();
                pendingResourceDeltas.Add( ( serverNow, replaceAll, entries, clockDomain ) );
                return;
            }
            ApplyResourceDeltas( resourceTarget, serverNow, replaceAll, entries, clockDomain );
        }
    }

    private static void ApplyResourceDeltas( VegetationScatter scatter, long serverNow, bool replaceAll, List<VegetationDeltaCodec.Entry> entries,
                                              VegetationDeltaCodec.ClockDomain clockDomain )
    {
        // The domain of the most recent batch decides how UpdateSimulationClock advances the
        // scatter afterwards.
        resourceClockDomain = clockDomain;
        if ( clockDomain == VegetationDeltaCodec.ClockDomain.WorldClock )
        {
            var live = Volatile.Read( ref latestClock );
            // The rate is taken from Clock only once a server clock has been published. Until then
            // it stays zero, even if a sky exists with its own clock.
            var clock = live != null ? Clock : null;
            scatter.Deltas.SynchronizeClock( serverNow, false,
                clock != null ? clock.EffectiveHoursPerSecond * 3600.0 : 0 );
            VegetationDeltaCodec.Apply( scatter.Deltas, replaceAll, entries );
            return;
        }
        // Deltas are absolute Unix expiries. The wall skew against the server is learned
        // here, net of the current simulation offset.
        var clk = Clock;
        var offset = clk != null ? clk.SimulationOffsetMs : 0;
        // The skew is server time minus local wall time minus the simulation offset. For example,
        // server 1,000,500 ms, local 1,000,000 ms and offset 200 ms give a skew of 300 ms.
        // UpdateSimulationClock can then rebuild server time as local + skew + offset without a
        // new packet.
        Interlocked.Exchange( ref wallSkewMs, serverNow - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - offset );
        Interlocked.Exchange( ref appliedSimulationOffsetMs, offset );
        scatter.Deltas.SynchronizeClock( serverNow );
        VegetationDeltaCodec.Apply( scatter.Deltas, replaceAll, entries );
    }

    /// <summary>Keeps the vegetation scatter's clock in step with the current world clock.</summary>
    public static void UpdateSimulationClock()
    {
        var clk = Clock; VegetationScatter scatter;
        lock ( resourceLock )
        {
            scatter = resourceTarget;
            if ( clk == null || scatter == null ) return;
            // In the world domain the scatter clock follows elapsed world time and rate directly,
            // so the wall skew and offset are not used.
            if ( resourceClockDomain == VegetationDeltaCodec.ClockDomain.WorldClock )
            {
                var live = Volatile.Read( ref latestClock );
                if ( live == null ) return;
                scatter.Deltas.SynchronizeClock(
                    VegetationDeltaCodec.WorldMilliseconds( clk.ElapsedHours ),
                    false, clk.EffectiveHoursPerSecond * 3600.0 );
                return;
            }
            var offset = clk.SimulationOffsetMs;
            // The wall-domain scatter clock is only re-synchronised when the simulation offset has
            // changed since it was last applied. Repeated calls with an unchanged offset do nothing.
            if ( offset == Interlocked.Read( ref appliedSimulationOffsetMs ) ) return;
            Interlocked.Exchange( ref appliedSimulationOffsetMs, offset );
            scatter.Deltas.SynchronizeClock(
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() +
                Interlocked.Read( ref wallSkewMs ) + offset );
        }
    }

    /// <summary>
    /// The one shared scatter for this world plus the exact catalog from confirmed world data.
    /// A missing catalog fails immediately rather than falling back to defaults.
    /// </summary>
    public static VegetationScatter GetOrCreateVegetation( PlanetTerrain terrain )
    {
        lock ( resourceLock )
        {
            if ( resourceTarget == null )
            {
                var catalog = terrain.Parameters.TerrainDetails?.Catalog;
                if ( catalog == null ) throw new InvalidOperationException(
                    "Missing confirmed terrain details in world packet." );
                resourceTarget = new VegetationScatter( terrain, catalog );
                // The replay runs under resourceLock, so no newly arriving batch can interleave
                // with it. The buffer is then emptied, so no batch is applied twice.
                foreach ( var p in pendingResourceDeltas )
                    ApplyResourceDeltas( resourceTarget, p.server, p.replace, p.entries, p.domain );
                pendingResourceDeltas.Clear();
            }
            else if ( ! ReferenceEquals( resourceTarget.Terrain, terrain ) )
                throw new InvalidOperationException( "vegetation_terrain_mismatch" );
            return resourceTarget;
        }
    }

    /// <summary>Shares the exact structure StaticChunkLoader created, or fails on an A/B attempt.</summary>
    public static void AttachVegetation( VegetationScatter scatter )
    {
        lock ( resourceLock )
        {
            // Attaching the same scatter again is allowed. Only a second, different scatter
            // throws.
            if ( resourceTarget != null && ! ReferenceEquals( resourceTarget, scatter ) )
                throw new InvalidOperationException( "vegetation_scatter_conflict" );
            resourceTarget = scatter;
            foreach ( var p in pendingResourceDeltas )
                ApplyResourceDeltas( scatter, p.server, p.replace, p.entries, p.domain );
            pendingResourceDeltas.Clear();
        }
    }

    private static void NetworkClientPacketHandler_OnWorldParametersReceived( WorldParameters parameters )
    {
        WorldParameters = parameters;
        // Managed: static procedural terrain. Modded (content id): the server streams its
        // baked mesh instead, and no local terrain exists.
        var terrain = parameters.Mode == TerrainMode.Managed ? new PlanetTerrain( parameters ) : null;
        // Before Initialize has set the cache path, hydrology is skipped and the terrain has plain
        // water.
        if ( terrain != null && hydrologyCache != null ) AttachHydrology( terrain );
        // Terrain is published only after hydrology is attached, so readers never see a managed
        // terrain that is still gaining rivers.
        Terrain = terrain;
    }

    /// <summary>
    /// Deterministic rivers are derived from the seed and attached to the terrain, so a
    /// reconnect to the same world reloads them from the cache instead of rebuilding.
    /// </summary>
    private static void AttachHydrology( PlanetTerrain terrain )
    {
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var map = HydrologyMap.LoadOrBuild( terrain, hydrologyCache,
                log: m => UnityEngine.Debug.Log( "[Hydrology] " + m ) );
            var standing = StandingWater.LoadOrBuild( terrain, map, hydrologyCache,
                m => UnityEngine.Debug.Log( "[Hydrology] " + m ) );
            terrain.AttachHydrology( map, standing );
            UnityEngine.Debug.Log( $"[Hydrology] {terrain.Hydrology.Bodies.Count} water bodies, {sw.ElapsedMilliseconds} ms" );
        }
        catch ( System.Exception e )
        {
            // A failed build is logged and the terrain is still used, only without hydrology.
            UnityEngine.Debug.LogError( "[Hydrology] build failed, plain water colours: " + e.Message );
        }
    }

    // The day/night sky, and the clock that drives it. The sky exists once per world; the
    // clock is independent of it, so it still counts when no sky has been created.
    public static PlanetSkyLighting Sky { get; private set; }
    /// <summary>
    /// The sky's own clock is preferred once a sky exists. Otherwise the last published server
    /// clock is used, which is null before any time packet arrives.
    /// </summary>
    public static WorldClock Clock => Sky != null ? Sky.Clock : latestClock;
    /// <summary>Authoritative movement scale; defaults to one before time arrives.</summary>
    public static float PlayerSpeedFactor { get { var c = Volatile.Read( ref latestClock );
        return c != null ? ( float )c.PlayerSpeedFactor : 1f; } }

    // Replaced atomically by publication, so unsynchronised readers always see a complete clock.
    private static WorldClock latestClock;

    private static void NetworkClientPacketHandler_OnWorldTimeReceived( WorldClock clock )
    {
        // The clock is published first so Clock and PlayerSpeedFactor see it even when no sky
        // exists yet.
        Volatile.Write( ref latestClock, clock );
        var sky = Sky;
        if ( sky != null ) sky.Synchronize( clock );
    }

    /// <summary>
    /// Creates the sky once the world is here. Called after the player and terrain exist,
    /// since the sky follows the local player's position.
    /// </summary>
    public static void CreateSkyInScene()
    {
        // One sky per world. ResetSession clears it so the next world can create its own.
        if ( Sky != null ) return;
        var c = Volatile.Read( ref latestClock );
        // The sky gets a clone, not the published instance, and later packets reach it through
        // Synchronize. The position callback yields null while there is no local player.
        Sky = PlanetSkyLighting.Create( c != null ? c.Clone() : null, () =>
            GameClient.LocalPlayer != null ? ( Vector3? )FloatingOrigin.ToLocal( GameClient.LocalPlayer.Position ) : null );
        UnityLogger.Info( "[MapManager] Sky created (" + ( c != null ? c.ToString() : "no server clock yet" ) + ")" );
    }
    
    public static void CreateProceduralTerrainInScene()
    {
        FloatingOriginScene.Install();

        GameObject levelParent = new GameObject( "Level" );

        GameObject planetParent = new GameObject( "Planet-1" );
        var planetManager = planetParent.AddComponent<forever.KinematicCharacterController.Planet.PlanetManager>();
        // The scene must already contain these two objects. Otherwise Find returns null and
        // GetComponent throws.
        planetManager.OnPlanetTeleportingZone = GameObject.Find( "CubeTPSphereToFloor" ).GetComponent<KinematicCharacterController.Examples.Teleporter>();
        planetManager.OnPlaygroundTeleportingZone = GameObject.Find( "CubeTPFloorToSphere" ).GetComponent<KinematicCharacterController.Examples.Teleporter>();

        planetParent.transform.parent = levelParent.transform;

        GameObject planet = new GameObject( "Sphere-1" );
        planet.transform.SetParent( levelParent.transform );

        planetManager.PhysicsMover = planet.AddComponent<KinematicCharacterController.PhysicsMover>();

        // No mesh filter or renderer here: the view owns realisation of the ground.
        GameObject terrainView = new GameObject( "ProceduralTerrain" );
        terrainView.transform.SetParent( levelParent.transform );
        ProceduralView = terrainView.AddComponent<ProceduralTerrainView>();
        // This needs a managed world. In modded mode Terrain is null.
        ProceduralView.Initialize( Terrain );
    }

    private static void NetworkClientPacketHandler_OnChunksUnloaded( string[] chunkIds )
    {
        int removed = 0;
        lock ( visibleChunks )
        {
            for ( int i = 0; i < chunkIds.Length; i++ )
                if ( visibleChunks.Remove( chunkIds[ i ] ) ) removed++;
            // The version only changes if at least one id was actually held. Unknown ids are
            // ignored.
            if ( removed > 0 ) chunkVersion ++;
        }
        forever.UnityLogger.UnityLogger.Verbose( $"[MapManager] Unloaded {removed}/{chunkIds.Length} chunks" );
    }

    /// <summary>
    /// Number of distinct chunks currently held visible.
    /// </summary>
    public static int ChunkCount { get { lock ( visibleChunks ) { return visibleChunks.Count; } } }

    private static void NetworkClientPacketHandler_OnReceiveChunkMeshData(ChunkMeshData chunkMeshData)
    {
        AddVisibleChunk( chunkMeshData );

        // The event is raised after the lock has been released.
        if ( OnChunkReceived != null ) OnChunkReceived();
    }

    private static void AddVisibleChunk(ChunkMeshData chunkMeshData)
    {
        lock (visibleChunks)
        {
            // A chunk with a null or empty id gets a unique key such as anonymous-0 or
            // anonymous-1, so id-less chunks never overwrite each other. They also can never be
            // unloaded by id.
            string id = string.IsNullOrEmpty( chunkMeshData.Id ) ? $"anonymous-{anonymousChunks++}" : chunkMeshData.Id;
            visibleChunks[id] = chunkMeshData;
            chunkVersion ++; // Count unchanged when an existing chunk changes.
        }
        // This stays true until ResetSession, even if every chunk is later unloaded.
        HasSpawnChunk = true;
    }

    /// <summary>Changes when content changes even if <see cref="ChunkCount"/> does not.</summary>
    public static int ChunkVersion { get { lock ( visibleChunks ) { return chunkVersion; } } }
    private static int chunkVersion;
    public static MeshCollider TerrainCollider { get; private set; }

    /// <summary>
    /// Makes ground exist at a position immediately instead of waiting for the streamer.
    /// Without a procedural view the call does nothing.
    /// </summary>
    public static void EnsureGroundNow( Vector3 position )
    {
        if ( ProceduralView != null ) ProceduralView.EnsureGroundNow( position, 4f );
    }

    // Whether there is ground under a position: the procedural view answers when it exists,
    // otherwise a raycast along the local up against the streamed terrain collider.
    public static bool HasSurfaceBelow( Vector3 position )
    {
        if ( ProceduralView != null ) return ProceduralView.IsGroundLoaded( position );
        // Near the centre the local up direction is undefined, so no raycast is attempted there.
        if ( TerrainCollider == null || FloatingOrigin.IsNearCenter( position, 0.001 ) ) return false;
        var up = FloatingOrigin.Up( position );
        // The ray starts 50 units above the position and runs 150 units, covering 50 above to 100
        // below.
        return TerrainCollider.Raycast( new Ray( position + up * 50.0f, -up ), out _, 150.0f );
    }

    // Builds a combined mesh of all visible chunks
    public static void BuildTerrainMesh(ref Mesh terrainMesh)
    {
        List<ChunkMeshData> snapshot;
        // The values are copied under the lock so the mesh is built without holding it while
        // chunks keep arriving.
        lock ( visibleChunks ) { snapshot = new List<ChunkMeshData>( visibleChunks.Values ); }

        var vertices = new List<Vector3>();
        var indices = new List<int>();
        var uvs = new List<Vector2>();
        var colors = new List<Color>();

        foreach (ChunkMeshData chunk in snapshot)
        {
            if (chunk == null) continue;

            // Triangle indices are shifted by the vertices already added. For example, if the
            // first chunk has 4 vertices, index 0 of the second chunk becomes 4.
            int baseIndex = vertices.Count;
            vertices.AddRange(ConvertToVector3List(chunk.Vertices));

            foreach (int t in chunk.Triangles)
                indices.Add(t + baseIndex);

            uvs.AddRange(ConvertToVector2List(chunk.Uvs));
            colors.AddRange(ConvertToColorArray(chunk.Colors));
        }

        terrainMesh.Clear();
        terrainMesh.SetVertices(vertices);
        terrainMesh.SetTriangles(indices, 0);
        // Unity requires one UV and one colour per vertex. If any chunk lacks them, the counts
        // differ and the whole channel is left out.
        if (uvs.Count == vertices.Count) terrainMesh.SetUVs(0, uvs);
        if (colors.Count == vertices.Count) terrainMesh.SetColors(colors);

        terrainMesh.RecalculateNormals();
        terrainMesh.RecalculateBounds();
    }

    public static void CreateTerrainComponentsInScene(ref Mesh terrainMesh)
    {
        GameObject levelParent = new GameObject("Level");

        GameObject planetParent = new GameObject("Planet-1");
        var planetManager = planetParent.AddComponent<forever.KinematicCharacterController.Planet.PlanetManager>();
        planetManager.OnPlanetTeleportingZone = GameObject.Find("CubeTPSphereToFloor").GetComponent<KinematicCharacterController.Examples.Teleporter>();
        planetManager.OnPlaygroundTeleportingZone = GameObject.Find("CubeTPFloorToSphere").GetComponent<KinematicCharacterController.Examples.Teleporter>();

        planetParent.transform.parent = levelParent.transform;

        GameObject planet = new GameObject("Sphere-1");
        planet.transform.localScale = Vector3.one;
        planet.transform.parent = planetParent.transform;

        MeshFilter filter = planet.AddComponent<MeshFilter>();
        MeshRenderer renderer = planet.AddComponent<MeshRenderer>();

        filter.sharedMesh = terrainMesh;

        var terrainMaterial = Resources.Load<Material>("TerrainMaterial");
        renderer.sharedMaterial = terrainMaterial;

        MeshCollider meshCollider = planet.AddComponent<MeshCollider>();
        meshCollider.cookingOptions = MeshColliderCookingOptions.None;
        // The collider and the renderer share one mesh, so the streamer updates both through it.
        meshCollider.sharedMesh = terrainMesh; // Required for the collider to work
        TerrainCollider = meshCollider;
        TerrainChunkStreamer streamer = planet.AddComponent<TerrainChunkStreamer>();
        streamer.Initialize( terrainMesh, meshCollider );
        planetManager.PhysicsMover = planet.AddComponent<KinematicCharacterController.PhysicsMover>();

        // The planet ends up a direct child of Level, as in the procedural path.
        planet.transform.SetParent(levelParent.transform);
    }

    /// <summary>Creates an empty mesh with 32-bit indices.</summary>
    public static void CreateTerrainMesh(out Mesh terrainMesh)
    {
        terrainMesh = new Mesh();
        // UInt16 indices would cap the combined mesh at 65,535 vertices.
        terrainMesh.indexFormat = IndexFormat.UInt32; // Or UInt16 if you want max compatibility
    }

    /// <summary>
    /// A null chunk leaves the mesh untouched. Otherwise its previous contents are replaced, not
    /// merged.
    /// </summary>
    public static void InitializeTerrainMesh(ref Mesh terrainMesh, ChunkMeshData chunkMeshData)
    {
        if ( chunkMeshData == null ) return;
        terrainMesh.Clear();
        terrainMesh.SetVertices( ConvertToVector3List( chunkMeshData.Vertices ) );
        terrainMesh.SetTriangles( chunkMeshData.Triangles, 0 );
        terrainMesh.SetUVs( 0, ConvertToVector2List( chunkMeshData.Uvs ) );
        terrainMesh.colors = ConvertToColorArray( chunkMeshData.Colors );

        terrainMesh.Optimize();
        terrainMesh.RecalculateNormals();
    }

    private static void AddChunkToTerrainMesh(ref Mesh terrainMesh, ChunkMeshData chunkMeshData)
    {
        CreateTerrainMesh(out var newChunk);
        InitializeTerrainMesh(ref newChunk, chunkMeshData);

        CombineInstance[] combine = new CombineInstance[2];
        combine[0].mesh = terrainMesh;
        combine[1].mesh = newChunk;
        terrainMesh.CombineMeshes(combine);
        forever.UnityLogger.UnityLogger.Verbose( "[MapManager] AddChunkToTerrainMesh: terrainMesh vertex count = " + terrainMesh.vertexCount );
    }

    private static List<Vector3> ConvertToVector3List(List<SVector3> sVector3List)
    {
        List<Vector3> vector3List = new List<Vector3>(sVector3List.Count);
        for (int i = 0; i < sVector3List.Count; i++)
        {
            var sVector3 = sVector3List[i];
            var vector3 = new Vector3(sVector3.X, sVector3.Y, sVector3.Z);
            vector3List.Add(vector3);
        }
        return vector3List;
    }

    private static List<Vector2> ConvertToVector2List(List<SVector2> sVector2List)
    {
        List<Vector2> vector2List = new List<Vector2>(sVector2List.Count);

        for (int i = 0; i < sVector2List.Count; i++)
        {
            var sVector2 = sVector2List[i];
            var vector2 = new Vector2(sVector2.X, sVector2.Y);
            vector2List.Add(vector2);
        }

        return vector2List;
    }

    private static Color[] ConvertToColorArray(List<SColor> sColorList)
    {
        Color[] colorArray = new Color[sColorList.Count];

        for (int i = 0; i < sColorList.Count; i++)
        {
            var sColor = sColorList[i];
            var color = new Color(sColor.R, sColor.G, sColor.B, sColor.A);
            colorArray[i] = color;
        }

        return colorArray;
    }
}
