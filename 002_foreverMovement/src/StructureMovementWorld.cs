/*
 * Wraps another movement world, passing terrain, water and obstacle queries straight through, and
 * adds a set of structure solids that Replace swaps wholesale. Replace copies the list into a new
 * array and publishes it with a volatile write. Each query takes one volatile read and iterates
 * that array, so it sees either the old set or the new one, never a mix. TrySupport finds the
 * highest upward-facing box top along the position's radial line, and Solids gathers boxes whose
 * bounding sphere meets a query sphere.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using forever.Terrain;

namespace forever.Movement;

/// <summary>
/// Snapshot decorator over the generated terrain world. Rebuilds publish immutable solid
/// arrays; simulation queries never allocate or observe a partly replaced collection.
/// </summary>
public sealed class StructureMovementWorld : IMovementWorld, IMovementStructures
{
    private static readonly MovementSolid[] None = Array.Empty<MovementSolid>();
    private readonly IMovementWorld inner;
    private MovementSolid[] solids = None;

    public StructureMovementWorld(IMovementWorld inner) => this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
    public IMovementWorld Inner => inner;
    public int Count => Volatile.Read(ref solids).Length;

    public void Replace(IReadOnlyList<MovementSolid> next)
    {
        // A null list yields an empty array, and copying keeps later edits to the caller's list
        // away from readers.
        var copy = new MovementSolid[next?.Count ?? 0];
        for (var i = 0; i < copy.Length; i++) copy[i] = next![i];
        Volatile.Write(ref solids, copy);
    }

    public double SurfaceRadius(Vec3d direction) => inner.SurfaceRadius(direction);
    public double WaterSurfaceRadius(Vec3d direction) => inner.WaterSurfaceRadius(direction);

    public void Obstacles(Vec3d position, double radius, List<MovementObstacle> result) => inner.Obstacles(position, radius, result);

    /// <summary>
    /// Highest structure top inside reach over the solid's footprint.
    /// </summary>
    public bool TrySupport(Vec3d position, double reach, out double radius)
    {
        radius = 0;
        var found = false;
        var length = position.Length;
        if (length <= 0) return false;
        var radial = position / length;
        var current = Volatile.Read(ref solids);
        foreach (var solid in current)
        {
            var relative = position - solid.Center;
            // Cheap bounding-sphere rejection before any axis projection.
            if (relative.LengthSquared > Square(solid.BoundingRadius + reach)) continue;
            var localX = Vec3d.Dot(relative, solid.AxisX);
            var localZ = Vec3d.Dot(relative, solid.AxisZ);
            // The point must lie over the box footprint in its local X/Z.
            if (Math.Abs(localX) > solid.HalfExtents.X || Math.Abs(localZ) > solid.HalfExtents.Z) continue;
            var supportDot = Vec3d.Dot(radial, solid.AxisY);
            if (supportDot <= 0.5) continue; // Side/overhang is side support, not lift onto the surface.
            // Distance along the radial line to the top plane; with the axis parallel to the
            // radial the plane offset is used as is, while at dot 0.6 it grows by 1/0.6.
            var top = Vec3d.Dot(solid.Center + solid.AxisY * solid.HalfExtents.Y, solid.AxisY) / supportDot;
            // Keeps only tops within reach above the position that beat the best found so far.
            if (top > length + reach || found && top <= radius) continue;
            radius = top;
            found = true;
        }
        return found;
    }

    public void Solids(Vec3d position, double radius, List<MovementSolid> result)
    {
        foreach (var solid in Volatile.Read(ref solids))
            if ((position - solid.Center).LengthSquared <= Square(solid.BoundingRadius + radius)) result.Add(solid);
    }

    private static double Square(double value) => value * value;
}
