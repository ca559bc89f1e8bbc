using System.Collections.Generic;
using forever.Terrain;

namespace forever.Movement;

/// <summary>
/// Movement reads a terrain/obstacle snapshot while generation or structure ownership update elsewhere.
/// </summary>
public interface IMovementWorld
{
    /// <summary>
    /// Directions are passed through unchanged by StructureMovementWorld.
    /// </summary>
    double SurfaceRadius(Vec3d direction);
    double WaterSurfaceRadius(Vec3d direction);
    /// <summary>
    /// Results go into a caller-owned list so queries can reuse storage instead of allocating.
    /// </summary>
    void Obstacles(Vec3d position, double radius, List<MovementObstacle> result);
}

/// <summary>Optional adaptation to finished structure solids.</summary>
public interface IMovementStructures
{
    /// <summary>
    /// The out radius is a distance from the world origin along the position's direction.
    /// </summary>
    bool TrySupport(Vec3d position, double reach, out double radius);
    void Solids(Vec3d position, double radius, List<MovementSolid> result);
}
