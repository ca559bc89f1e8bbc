/*
 * Checks the hydrology map built over the shared TerrainWorld fixture, together with its binary
 * cache and key checks. It also checks standing lakes with their submersion queries and basin
 * cache, and the wave, foam and immersion functions of the water surface. Every test reads the
 * same fixture instance, whose cache directory and log are already filled by the fixture build.
 * StandingWaterFillsLakesAndReportsSubmersion rewrites the basin cache file and rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using forever.Terrain;
using Xunit;

namespace Program.Tests.Terrain
{
    [Collection(TerrainWorldCollection.Name)]
    public class HydrologyTests
    {
        private readonly TerrainWorld world;
        public HydrologyTests(TerrainWorld world) { this.world = world; }

        /// <summary>
        /// Serialises a map under a key into memory, so maps can be compared byte for byte or fed
        /// back to Load.
        /// </summary>
        private static byte[] Image(HydrologyMap map, string key)
        {
            using var stream = new MemoryStream();
            map.Save(stream, key);
            return stream.ToArray();
        }

        [Fact]
        public void HydrologyBuildClassifiesCellsAndCacheFileRoundTrips()
        {
            HydrologyMap map = world.Hydrology;
            string key = HydrologyMap.CacheKey(world.Terrain.Parameters);
            // The key is a fixed prefix plus 16 lowercase hex digits taken from the terrain
            // parameters. The fixture build left a file of that name and a log line.
            Assert.Matches(new Regex("^hydrology-v3-g2-[0-9a-f]{16}$"), key);
            Assert.True(File.Exists(Path.Combine(world.CacheDirectory, key + ".bin")));
            Assert.Contains(world.Log, line => line.StartsWith("hydrology cached at", StringComparison.Ordinal));

            // A radius of 6371000 with 1e8 and 10 calls for frequency 715; the fixture map runs at
            // 64.
            Assert.Equal(715, HydrologyMap.FrequencyFor(6371000, 1e8, 10));
            Assert.Equal(64, map.Frequency);
            Assert.Equal(HydrologyMap.CellCountFor(64), map.CellCount);
            Span<int> neighbours = stackalloc int[6];
            for (int c = 0; c < map.CellCount; c++)
            {
                // A cell joins a water body exactly when it is below sea level. The first 12 cells
                // have five neighbours and all others have six.
                Assert.Equal(map.CellHeight(c) < map.SeaLevel, map.CellBody(c) >= 0);
                Assert.Equal(c < 12 ? 5 : 6, map.Neighbours(c, neighbours));
            }
            for (int c = 0; c < map.CellCount; c += 97)
            {
                // Query ignores direction length, so three times a cell's direction lands in that
                // cell. Depth is sea level minus height over water and 0 elsewhere.
                HydrologySample sample = map.Query(map.CellDirection(c) * 3.0);
                Assert.Equal(c, sample.Cell);
                Assert.Equal(sample.IsWater ? map.SeaLevel - map.CellHeight(c) : 0.0, sample.Depth);
            }
            Assert.Equal(0, map.OceanBody);
            Assert.Equal(WaterBodyClass.Ocean, map.Bodies[0].Class);
            // Salt bodies are exactly the classes up to Strait in enum order, and each strait
            // stores its lower body index first.
            Assert.All(map.Bodies, b => Assert.Equal(b.Class <= WaterBodyClass.Strait, b.IsSalt));
            Assert.All(map.Straits, s => Assert.True(s.BodyA < s.BodyB));

            var log = new List<string>();
            // The second LoadOrBuild reads the file, and both maps must serialise to identical
            // bytes.
            HydrologyMap cached = HydrologyMap.LoadOrBuild(world.Terrain, world.CacheDirectory, log: log.Add);
            Assert.Contains(log, line => line.StartsWith("hydrology loaded from cache", StringComparison.Ordinal));
            Assert.Equal(Image(map, key), Image(cached, key));
            Vec3d probe = world.OceanDirection(20);
            Assert.Equal(map.Query(probe).Body, cached.Query(probe).Body);
        }

        [Fact]
        public void HydrologyLoadRefusesMismatchedCache()
        {
            // The key is stored with the data: expecting another key is refused, while Load
            // without a key reads the same stream.
            using var stream = new MemoryStream(Image(world.Hydrology, "world-a"));
            Assert.Throws<InvalidDataException>(() => HydrologyMap.Load(stream, "world-b"));
            stream.Position = 0;
            Assert.Equal(world.Hydrology.CellCount, HydrologyMap.Load(stream).CellCount);

            using var old = new MemoryStream();
            // Writes only a header, the key and then a version one below FormatVersion, so an
            // older format is refused even with a matching key. Passing true keeps the stream open
            // for the load.
            using (var writer = new BinaryWriter(old, System.Text.Encoding.UTF8, true))
            {
                writer.Write("world-a");
                writer.Write(HydrologyMap.FormatVersion - 1);
            }
            old.Position = 0;
            Assert.Throws<InvalidDataException>(() => HydrologyMap.Load(old, "world-a"));
            // A two-byte stream ends inside the header and surfaces as EndOfStreamException, not
            // InvalidDataException.
            Assert.Throws<EndOfStreamException>(() => HydrologyMap.Load(new MemoryStream(new byte[] { 1, 65 })));
        }

        [Fact]
        public void StandingWaterFillsLakesAndReportsSubmersion()
        {
            PlanetTerrain terrain = world.Terrain;
            double radius = terrain.Radius, sea = terrain.Parameters.SeaLevel;
            Assert.Contains(world.Log, line => line.StartsWith("lake basins prepared and cached", StringComparison.Ordinal));
            Assert.NotEmpty(world.Standing.Lakes);
            foreach (Lake each in world.Standing.Lakes)
            {
                Assert.True(each.Level > sea);
                // Only water lakes must reach this radius's PondArea times MinAreaFactor.
                if (each.Kind == LiquidKind.Water) Assert.True(each.Area >= HydrologySettings.ForRadius(radius).PondArea * StandingWater.MinAreaFactor);
            }

            Vec3d lakeDirection = world.LakeDirection(out Lake lake);
            double ground = terrain.Height(lakeDirection);
            Assert.True(world.Standing.MayContainLiquid(world.Hydrology.CellAt(lakeDirection), LiquidKind.Water));
            Assert.Equal(lake.Level, StandingWater.WaterLevelAt(terrain, lakeDirection));
            // At ground level the submersion is lake level minus ground height, and the water is
            // fresh. Two units above the surface it is -2, so a negative value means above.
            Assert.Equal(lake.Level - ground, StandingWater.Submersion(terrain, lakeDirection * (radius + ground), out bool fresh), 6);
            Assert.True(fresh);
            Assert.Equal(-2.0, StandingWater.LiquidSubmersion(terrain, lakeDirection * (radius + lake.Level + 2), out LiquidKind kind, out fresh), 6);
            Assert.Equal(LiquidKind.Water, kind);

            Vec3d ocean = world.OceanDirection(20);
            // Five below sea level in the ocean gives 5 and salt water, and LakeAt finds no lake
            // there.
            Assert.Equal(5.0, StandingWater.Submersion(terrain, ocean * (radius + sea - 5), out fresh), 6);
            Assert.False(fresh);
            Assert.Null(world.Standing.LakeAt(terrain, world.Hydrology, world.Hydrology.CellAt(ocean), ocean, terrain.Height(ocean), LiquidKind.Water));
            var wind = new WindSample { Direction = new Vec3d(1, 0, 0), SpeedMetersPerSecond = 12 };
            // The rendered value adds wave height, so it stays within 1.45 × MaxAmplitude of the
            // still depth of 5.
            Assert.True(StandingWater.TryRenderedLiquidSubmersion(terrain, ocean * (radius + sea - 5), wind, 3.0, out double waved, out kind, out fresh));
            Assert.InRange(waved, 5.0 - 1.45 * WaterSurface.MaxAmplitude, 5.0 + 1.45 * WaterSurface.MaxAmplitude);

            Vec3d land = terrain.FindLandDirection(ocean, 20.0);
            Assert.Equal(0.0, StandingWater.Submersion(terrain, land * radius, out fresh));
            // On land the rendered query returns false and leaves the output at 0.
            Assert.False(StandingWater.TryRenderedLiquidSubmersion(terrain, land * radius, wind, 3.0, out waved, out _, out _));
            Assert.Equal(0.0, waved);
            // Lava 0.5 deep cuts the factor to 0.25; depth 0, or water, leaves it at 1.
            Assert.Equal(0.25, StandingWater.MovementSpeedFactor(0.5, LiquidKind.Lava));
            Assert.Equal(1.0, StandingWater.MovementSpeedFactor(0.0, LiquidKind.Lava));
            Assert.Equal(1.0, StandingWater.MovementSpeedFactor(0.5, LiquidKind.Water));

            // The basin cache is restored on the next load and rebuilt when its header does not match.
            var log = new List<string>();
            StandingWater restored = StandingWater.LoadOrBuild(terrain, world.Hydrology, world.CacheDirectory, log.Add);
            Assert.Contains(log, line => line.StartsWith("lake basins restored", StringComparison.Ordinal));
            int cell = world.Hydrology.CellAt(lakeDirection);
            Assert.Equal(lake.Level, restored.LakeAt(terrain, world.Hydrology, cell, lakeDirection, ground, LiquidKind.Water).Level);
            string path = Path.Combine(world.CacheDirectory, HydrologyMap.CacheKey(terrain.Parameters) + "-basins-v2.bin");
            string header = HydrologyMap.CacheKey(terrain.Parameters) + "-basins-v2";
            // Rewrites the start of the basin file with the right header but a lake count one too
            // high, so the rejection comes from the count.
            using (var writer = new BinaryWriter(File.Open(path, FileMode.Open)))
            {
                writer.Write(header);
                writer.Write(restored.Lakes.Count + 1);
            }
            log.Clear();
            StandingWater rebuilt = StandingWater.LoadOrBuild(terrain, world.Hydrology, world.CacheDirectory, log.Add);
            Assert.Contains(log, line => line.StartsWith("lake basin cache rejected", StringComparison.Ordinal));
            // The rebuilt basins report the same lake level as before.
            Assert.Equal(lake.Level, rebuilt.LakeAt(terrain, world.Hydrology, cell, lakeDirection, ground, LiquidKind.Water).Level);
        }

        [Fact]
        public void WaterSurfaceRespondsToBodyAndWind()
        {
            // An ocean with unbounded fetch gets floor 0.45 and full response 1.
            WaterSurface.BodyResponse(WaterBodyClass.Ocean, double.MaxValue, 1000, out float floor, out float response);
            Assert.Equal((0.45f, 1f), (floor, response));
            // Radius 1000 and fetch 500: reach 0.08 scales a large lake's 0.8 by 0.83.
            WaterSurface.BodyResponse(WaterBodyClass.LargeLake, 500, 1000, out floor, out response);
            Assert.Equal(0.05f, floor);
            // The full sum is 500 / (2π·1000) ≈ 0.0796, then 0.35 + 6 × 0.0796 ≈ 0.827, and 0.8 ×
            // 0.827 ≈ 0.662.
            Assert.Equal(0.8 * (0.35 + 6 * 500 / (2 * Math.PI * 1000)), response, 5);
            // Agitation sits at the floor 0.45 with no wind and reaches 1 at wind 30.
            Assert.Equal(0.45, WaterSurface.Agitation(0, 0.45, 1));
            Assert.Equal(1.0, WaterSurface.Agitation(30, 0.45, 1));

            var position = new Vec3d(0, 2000, 0);
            var wind = new Vec3d(1, 0, 0);
            // With the last argument 0, the height is exactly 0.
            Assert.Equal(0.0, WaterSurface.Height(position, 5, wind, 10, 0.45, 1, 0));
            // The bound is MaxAmplitude times (1 + 0.45 + 0.2 + 0.08 + 0.8), which is 2.53. The
            // loop also requires the height to change over time.
            double bound = WaterSurface.MaxAmplitude * (1 + 0.45 + 0.2 + 0.08 + 0.8);
            bool moved = false;
            for (double t = 0; t < 10; t += 0.5)
            {
                double h = WaterSurface.Height(position, t, wind, 15, 0.45, 1, 20);
                Assert.InRange(h, -bound, bound);
                moved |= h != WaterSurface.Height(position, 0, wind, 15, 0.45, 1, 20);
            }
            Assert.True(moved);
            // Shifting time by 86400 leaves the rendered height unchanged to four decimals.
            Assert.Equal(WaterSurface.RenderedHeight(position, 86403, wind, 15, 0.45, 1, 20), WaterSurface.RenderedHeight(position, 3, wind, 15, 0.45, 1, 20), 4);

            // A marginal sea keeps full foam response at zero fetch, and Foam of all zeros is 1.
            Assert.Equal(1f, WaterSurface.FoamResponse(WaterBodyClass.MarginalSea, 0, 1000));
            Assert.Equal(1.0, WaterSurface.Foam(0, 0, 0, 0));
            // An offset of -0.5 raises depth 1 to 1.5, but +0.5 leaves it at 1. Depth -0.05
            // becomes 0.001 with the flag set and 0 without, and NaN throws.
            Assert.Equal(1.5, WaterSurface.CameraImmersionDepth(1.0, -0.5, false));
            Assert.Equal(1.0, WaterSurface.CameraImmersionDepth(1.0, 0.5, false));
            Assert.Equal(0.001, WaterSurface.CameraImmersionDepth(-0.05, 0, true));
            Assert.Equal(0.0, WaterSurface.CameraImmersionDepth(-0.05, 0, false));
            Assert.Throws<ArgumentOutOfRangeException>(() => WaterSurface.CameraImmersionDepth(double.NaN, 0, true));
        }
    }
}
