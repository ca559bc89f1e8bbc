using UnityEngine;

/// <summary>
/// Rebuilds the local terrain mesh and its collider whenever MapManager.ChunkVersion changes,
/// which this component polls each frame, at most once every MinRebuildInterval seconds.
/// </summary>
public class TerrainChunkStreamer : MonoBehaviour
{
    private Mesh terrainMesh;
    private MeshCollider terrainCollider;
    /// <summary>
    /// -1 and negative infinity make the first Update after Initialize build, whatever the version
    /// and time.
    /// </summary>
    private int builtVersion = -1;
    private float lastBuildTime = float.NegativeInfinity;
    private const float MinRebuildInterval = 0.25f;

    public void Initialize(Mesh mesh, MeshCollider meshCollider)
    {
        terrainMesh = mesh;
        terrainCollider = meshCollider;
    }

    private void Update()
    {
        if (terrainMesh == null)
            return;

        int version = MapManager.ChunkVersion;
        // Unscaled time keeps the throttle running while timeScale is zero. Versions bumped at
        // 0.0, 0.1 and 0.2 s give two builds: at 0.0, and at 0.25 with the latest.
        if (version == builtVersion || Time.unscaledTime - lastBuildTime < MinRebuildInterval)
            return;

        lastBuildTime = Time.unscaledTime;
        builtVersion = version;
        long rebuildStart = FrameTrace.Begin();
        MapManager.BuildTerrainMesh(ref terrainMesh);

        if (terrainCollider != null)
        {
            // Clear first so the collider picks up the rebuilt mesh; an empty mesh is
            // left unassigned.
            terrainCollider.sharedMesh = null;
            if (terrainMesh.vertexCount > 0)
                terrainCollider.sharedMesh = terrainMesh;
        }
        FrameTrace.End(FrameTrace.ChunkMesh, rebuildStart);
    }
}
