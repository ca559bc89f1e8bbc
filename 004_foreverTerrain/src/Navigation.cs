/*
 * Two plain data holders: tuning values with defaults (cell size 2, at most 192 cells per axis,
 * 40-degree slope limit, 40000 expansions) and a result carrying status, length, expansion count
 * and waypoints.
 */
using System.Collections.Generic;

namespace forever.Terrain {
    public sealed class NavigationPath { public NavigationStatus Status; public double Length; public double CellSize; public int Expanded; public readonly List<Vec3d> Waypoints=new List<Vec3d>(); }
    public sealed class NavigationSettings { public double CellSize=2; public int MaxCellsPerAxis=192; public double MaxRange=300; public double Margin=40; public double MaxSlopeDegrees=40; public double SlopeCost=3; public double AgentRadius=.5; public double WaterMargin=.2; public int MaxExpansions=40000; }
}
