/*
 * Holds the uploaded instances of one published aggregate, keyed by cell, layer and instance
 * index, plus a set of prototype keys marked visible. TryGetUploaded answers only when the index
 * is present, its prototype is visible, and species, variant, exact position and yaw all match.
 * Contains also requires an equal scale.
 */
using System.Collections.Generic;

namespace forever.Terrain;

/// <summary>
/// Immutable membership of one published chunk aggregate. Occlusion queries compare identity
/// against this snapshot, so stale actor collections cannot nominate a mesh being replaced.
/// </summary>
public sealed class VegetationRenderSnapshot
{
    private readonly Dictionary<(ChunkKey, VegetationLayer, int), VegetationInstance> instances =
        new Dictionary<(ChunkKey, VegetationLayer, int), VegetationInstance>();
    private readonly HashSet<int> visiblePrototypes = new HashSet<int>();

    public void Clear()
    {
        instances.Clear();
        visiblePrototypes.Clear();
    }

    public void AddCell(ChunkKey cell, VegetationLayer layer, IEnumerable<VegetationInstance> uploaded)
    {
        foreach (VegetationInstance instance in uploaded)
            instances.Add((cell, layer, instance.Index), instance);
    }

    public void AddVisiblePrototype(int species, int variant)
        => visiblePrototypes.Add(species * 256 + variant);

    public bool Contains(ChunkKey cell, VegetationLayer layer, in VegetationInstance instance)
    {
        return TryGetUploaded(cell, layer, in instance, out VegetationInstance uploaded) &&
               uploaded.Scale == instance.Scale;
    }

    public bool TryGetUploaded(ChunkKey cell, VegetationLayer layer,
        in VegetationInstance instance, out VegetationInstance uploaded)
    {
        return instances.TryGetValue((cell, layer, instance.Index), out uploaded) &&
               visiblePrototypes.Contains(instance.Species * 256 + instance.Variant) &&
               uploaded.Species == instance.Species && uploaded.Variant == instance.Variant &&
               uploaded.Position.Equals(instance.Position) && uploaded.Yaw == instance.Yaw;
    }
}
