using System;
using System.Collections.Generic;
using forever.Terrain;

namespace forever.Movement;

public sealed class ProceduralMovementWorld : IMovementWorld
{
    readonly VegetationScatter scatter;
    readonly List<VegetationObstacle> buffer = new();

    public ProceduralMovementWorld(VegetationScatter scatter)
    {
        this.scatter = scatter ?? throw new ArgumentNullException(nameof(scatter));
        // Prediction must see the same water as the host, so a terrain assembled without
        // hydrology is refused at construction.
        if (scatter.Terrain.Hydrology is null || scatter.Terrain.StandingWater is null)
            throw new InvalidOperationException("terrain_hydrology_missing");
    }

    public PlanetTerrain Terrain => scatter.Terrain;
    public double SurfaceRadius(Vec3d direction) => Terrain.SurfaceRadius(direction);

    public double WaterSurfaceRadius(Vec3d direction)
    {
        // Only columns whose ground lies below the water level hold standing water.
        double waterLevel = StandingWater.WaterLevelAt(Terrain, direction);
        // NaN signals no water, which callers test with double.IsNaN. The level is a height, so
        // Terrain.Radius is added to make a radius.
        return Terrain.Height(direction) >= waterLevel ? double.NaN : Terrain.Radius + waterLevel;
    }

    public void Obstacles(Vec3d position, double radius, List<MovementObstacle> result)
    {
        buffer.Clear();
        // The query is widened by the largest collider, so obstacles centred outside the radius
        // but reaching into it are found.
        scatter.Obstacles(position, radius + scatter.MaxColliderRadius, buffer);
        // Appends to result without clearing it; the solver clears the list before each call.
        foreach (VegetationObstacle item in buffer) result.Add(new MovementObstacle { Position = item.Position, Radius = item.Radius });
    }
}
