using System;
using System.Collections.Generic;
using System.Numerics;

namespace forever.RuntimeSupport;

/// <summary>Which tools harvest a vegetation layer (the VegetationLayer name); everything else is gathered by hand.</summary>
public static class HarvestTools
{
    static readonly string[] axes = { "Axe", "PrimitiveStoneAxe" }, picks = { "Pickaxe", "PrimitiveStoneHammer" };
    // Loose stones lie on the rock layer but are picked up like any small item.
    static readonly HashSet<string> handPicked = new HashSet<string>(StringComparer.Ordinal) { "stone", "river_stone", "branch", "mushroom" };

    public static IReadOnlyList<string> AcceptedFor(string layer, string species) =>
        handPicked.Contains(species ?? "") ? Array.Empty<string>() : layer == "Trees" ? axes : layer == "Rocks" ? picks : Array.Empty<string>();

    public static bool ByHand(string layer, string species) => AcceptedFor(layer, species).Count == 0;

    /// <summary>The tool whose animation the layer plays (Chop for the axe, Mine otherwise); null by hand.</summary>
    public static string RequiredFor(string layer) => layer == "Trees" ? axes[0] : layer == "Rocks" ? picks[0] : null;

    /// <summary>An accepted, known tool in hand first, then one in the backpack; null when there is none.</summary>
    public static string UsableTool(string layer, string species, Func<string, bool> equipped, Func<string, bool> inBackpack, Func<string, bool> known)
    {
        var accepted = AcceptedFor(layer, species);
        foreach (string tool in accepted) if (known(tool) && equipped(tool)) return tool;
        foreach (string tool in accepted) if (known(tool) && inBackpack(tool)) return tool;
        return null;
    }
}

public static class TrunkReach
{
    /// <summary>Horizontal gap (across the actor's up) between the actor and the trunk capsule's surface, never negative.</summary>
    public static double Distance(Vector3 position, Vector3 up, Vector3 trunkBase, Vector3 trunkUp, float radius, float height)
    {
        Vector3 axis = trunkUp.LengthSquared() > 0f ? Vector3.Normalize(trunkUp) : Vector3.Zero;
        float along = Math.Clamp(Vector3.Dot(position - trunkBase, axis), 0f, Math.Max(0f, height));
        Vector3 offset = position - (trunkBase + axis * along);
        if (up.LengthSquared() > 0f) { Vector3 u = Vector3.Normalize(up); offset -= u * Vector3.Dot(offset, u); }
        return Math.Max(0.0, offset.Length() - Math.Max(0f, radius));
    }
}

/// <summary>The work-reach ring: drawn out to twice its radius, flagged beyond it.</summary>
public static class WorkRangeRing
{
    public static bool OutOfRange(float radius, float distance) => !(distance <= radius);
    public static bool ShouldShow(bool enabled, float radius, float distance) =>
        enabled && radius > 0f && !float.IsInfinity(radius) && distance >= 0f && distance <= radius * 2f;
}
