using System;
using System.Text;
using forever.Terrain;
using UnityEngine;

/// <summary>
/// The player's fog of war as the server reports it. EXPLORATION_STATE carries the whole map as
/// ExplorationMap JSON (UTF-8); DISCOVERY_REVEAL carries newly explored cells as little-endian
/// int32 indices. Without data nothing is fogged.
/// </summary>
public static class ClientExploration
{
    static volatile ExplorationMap map;
    static int version;

    /// <summary>A fixed copy of the explored cells for background samplers.</summary>
    public sealed class Snapshot
    {
        readonly ExplorationMap lattice;
        readonly byte[] bits;
        internal Snapshot(ExplorationMap source) { lattice = source; bits = source.Snapshot(); }
        public bool IsExplored(Vec3d direction) => ExplorationMap.IsExplored(bits, lattice.CellIndex(direction));
    }

    /// <summary>Changes whenever the explored set does.</summary>
    public static int Version => version;
    public static bool HasData => map != null;
    public static int ExploredCount => map?.ExploredCount ?? 0;
    public static int CellCount => map?.CellCount ?? 0;

    /// <summary>Null while no map has arrived, which samplers treat as all explored.</summary>
    public static Snapshot Capture() { var current = map; return current == null ? null : new Snapshot(current); }

    public static bool IsExplored(Vector3 world)
    {
        var current = map;
        return current == null || current.IsExplored(new Vec3d(world.x, world.y, world.z));
    }

    public static void OnState(byte[] data)
    {
        var parameters = MapManager.WorldParameters;
        if (parameters == null || data == null) return;
        var loaded = ExplorationMap.FromJson(Encoding.UTF8.GetString(data), ExplorationMap.DepthFor(parameters.Radius), ExplorationMap.WorldKeyFor(parameters));
        if (loaded == null) { Debug.LogWarning("[ClientExploration] exploration state for another world or malformed; ignored."); return; }
        map = loaded;
        version++;
    }

    public static void OnReveal(byte[] data)
    {
        var parameters = MapManager.WorldParameters;
        if (parameters == null || data == null) return;
        var current = map;
        if (current == null || current.WorldKey != ExplorationMap.WorldKeyFor(parameters)) map = current = ExplorationMap.For(parameters);
        bool changed = false;
        for (int i = 0; i + 4 <= data.Length; i += 4) changed |= current.Reveal(BitConverter.ToInt32(data, i));
        if (changed) version++;
    }
}
