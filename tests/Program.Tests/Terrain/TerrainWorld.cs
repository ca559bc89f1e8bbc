/*
 * Builds one seeded planet with hydrology and standing water, shares it with every test class in
 * the terrain collection, and deletes its cache folder when the collection ends. The constructor
 * fills a fresh temporary cache: hydrology is loaded or built first, standing water is derived
 * from it, and both are then attached to the terrain. The two direction helpers scan the hydrology
 * lattice in cell order, so they return the same cell every time for seed 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using forever.Terrain;
using Xunit;

namespace Program.Tests.Terrain
{
    /// <summary>One seeded world with hydrology and standing water, built once for the whole collection.</summary>
    public sealed class TerrainWorld : IDisposable
    {
        /// <summary>
        /// The GUID suffix gives each fixture its own empty cache folder, so a build never reads
        /// files left by another run.
        /// </summary>
        public readonly string CacheDirectory = Path.Combine(Path.GetTempPath(), "terrain-tests-" + Guid.NewGuid().ToString("N"));
        public readonly PlanetTerrain Terrain = new PlanetTerrain(new WorldParameters { Seed = 1 });
        public readonly HydrologyMap Hydrology;
        public readonly StandingWater Standing;
        public readonly List<string> Log = new List<string>();

        public TerrainWorld()
        {
            // Build messages from both LoadOrBuild calls are collected in Log rather than printed.
            Hydrology = HydrologyMap.LoadOrBuild(Terrain, CacheDirectory, log: Log.Add);
            // Standing water needs the finished hydrology map, so this line must come after the
            // hydrology build and before the attach.
            Standing = StandingWater.LoadOrBuild(Terrain, Hydrology, CacheDirectory, Log.Add);
            Terrain.AttachHydrology(Hydrology, Standing);
        }

        /// <summary>Direction of the first lattice cell of the ocean body at least the given depth below sea level.</summary>
        public Vec3d OceanDirection(double depth)
        {
            // Linear scan in lattice order; the first ocean cell lower than sea level minus depth
            // wins, so a larger depth finds a deeper cell or throws.
            for (int c = 0; c < Hydrology.CellCount; c++)
                if (Hydrology.CellBody(c) == Hydrology.OceanBody && Hydrology.CellHeight(c) < Hydrology.SeaLevel - depth)
                    return Hydrology.CellDirection(c);
            throw new InvalidOperationException("no ocean");
        }

        /// <summary>A lattice cell direction inside a standing-water lake basin.</summary>
        public Vec3d LakeDirection(out Lake lake)
        {
            for (int c = 0; c < Hydrology.CellCount; c++)
            {
                // Cells with no standing-water entry are skipped cheaply before the costlier lake
                // lookup.
                if (Standing.AtCell(c) == null) continue;
                Vec3d direction = Hydrology.CellDirection(c);
                // LakeAt can still return null for a marked cell, so the loop keeps going until a
                // real lake is found.
                lake = Standing.LakeAt(Terrain, Hydrology, c, direction, Terrain.Height(direction), LiquidKind.Water);
                if (lake != null) return direction;
            }
            throw new InvalidOperationException("no lake");
        }

        public void Dispose()
        {
            // The cache folder may never have been created if the build failed, hence the
            // existence check.
            if (Directory.Exists(CacheDirectory)) Directory.Delete(CacheDirectory, true);
        }
    }

    [CollectionDefinition(Name)]
    public sealed class TerrainWorldCollection : ICollectionFixture<TerrainWorld>
    {
        public const string Name = "terrain world";
    }
}
