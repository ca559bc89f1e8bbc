/*
 * Tests the persistent world state: round trips of the parameter and clock bodies, the exploration
 * map, local mobs and their aggro, and boat buoyancy. Each binary body must rebuild byte for byte,
 * and truncated, padded, wrong-version or out-of-range bodies must be refused as invalid data. The
 * exploration map is checked from reveal through JSON to merge, and mobs are checked for
 * repeatable creation from seed and cell, habitat choice, cell queries and the aggro state
 * machine. The buoyancy test steps a rectangular hull until it settles on a sloped surface.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using forever.Terrain;
using Xunit;

namespace Program.Tests.Terrain
{
    public class WorldStateTests
    {
        [Fact]
        public void WorldParametersBodyRoundTripsAndRefusesBadBodies()
        {
            var parameters = new WorldParameters
            {
                Seed = -7, Radius = 3500.5, SeaLevel = 1.25, ReliefScale = 0.8, TectonicStrength = 1.5, PlateCount = 9,
                OceanFraction = 0.55, BoundaryWidth = 300, RegionSize = 420, RegionBlend = 30, ColliderDepth = 9,
                PatchSegments = 12, RenderDepth = 8, HydrologyCellArea = 900, HydrologyMaxDepth = 7, Mode = TerrainMode.Modded
            };
            byte[] body = parameters.ToBytes();
            WorldParameters back = WorldParameters.FromBytes(body);
            // Equal bytes after decoding and encoding again show that every field survives the
            // round trip.
            Assert.Equal(body, back.ToBytes());
            Assert.Equal((-7, 3500.5, TerrainMode.Modded, 7), (back.Seed, back.Radius, back.Mode, back.HydrologyMaxDepth));
            // The hydrology cache key follows the parameters, so changing only the seed selects a
            // different cache.
            Assert.Equal(HydrologyMap.CacheKey(parameters), HydrologyMap.CacheKey(back));
            back.Seed++;
            Assert.NotEqual(HydrologyMap.CacheKey(parameters), HydrologyMap.CacheKey(back));

            Assert.Throws<ArgumentNullException>(() => WorldParameters.FromBytes(null));
            // The body length is fixed: one byte short or one extra byte is refused.
            Assert.Throws<InvalidDataException>(() => WorldParameters.FromBytes(body[..^1]));
            Assert.Throws<InvalidDataException>(() => WorldParameters.FromBytes(body.Append((byte)0).ToArray()));
            byte[] version = (byte[])body.Clone();
            // The first byte is the format version; 2 is not accepted.
            version[0] = 2;
            Assert.Throws<InvalidDataException>(() => WorldParameters.FromBytes(version));
            byte[] mode = (byte[])body.Clone();
            // The last byte holds the mode; 9 is not a valid mode.
            mode[^1] = 9;
            Assert.Throws<InvalidDataException>(() => WorldParameters.FromBytes(mode));
            // A body that encodes cleanly is still refused on read when its values are invalid,
            // here a negative radius.
            Assert.Throws<InvalidDataException>(() => WorldParameters.FromBytes(new WorldParameters { Radius = -1 }.ToBytes()));
            // PlanetTerrain refuses zero patch segments when it is built.
            Assert.Throws<ArgumentOutOfRangeException>(() => new PlanetTerrain(new WorldParameters { PatchSegments = 0 }));
        }

        [Fact]
        public void WorldClockBodyRoundTripsAndRefusesBadBodies()
        {
            var clock = new WorldClock
            {
                ElapsedHours = 1234.5, HoursPerSecond = 0.02, FastForwardRemainingHours = 3, FastForwardHoursPerSecond = 2,
                SimulationOffsetMs = -42, PlayerSpeedFactor = 1.5, AxialTiltDegrees = 10, WeatherOverride = WeatherKind.Rain
            };
            byte[] body = clock.ToBytes();
            WorldClock back = WorldClock.FromBytes(body);
            Assert.Equal(body, back.ToBytes());
            // ToString matching as well confirms that no field is lost on decode.
            Assert.Equal(clock.ToString(), back.ToString());
            Assert.True(back.TryGetWeatherOverride(out WeatherKind kind));
            Assert.Equal(WeatherKind.Rain, kind);
            // Fast-forward is still pending (3 hours), so the effective rate is the fast-forward
            // rate 2.
            Assert.Equal((-42L, 2.0), (back.SimulationOffsetMs, back.EffectiveHoursPerSecond));
            // A default clock carries no weather override.
            Assert.False(WorldClock.FromBytes(new WorldClock().ToBytes()).TryGetWeatherOverride(out _));

            Assert.Throws<ArgumentNullException>(() => WorldClock.FromBytes(null));
            Assert.Throws<InvalidDataException>(() => WorldClock.FromBytes(body[..^1]));
            Assert.Throws<InvalidDataException>(() => WorldClock.FromBytes(body.Append((byte)0).ToArray()));
            byte[] weather = (byte[])body.Clone();
            // The last byte holds the weather override; 40 is not a weather kind.
            weather[^1] = 40;
            Assert.Throws<InvalidDataException>(() => WorldClock.FromBytes(weather));
            byte[] version = (byte[])body.Clone();
            version[0] = 0;
            Assert.Throws<InvalidDataException>(() => WorldClock.FromBytes(version));
            // NaN elapsed hours encode but are refused on read.
            Assert.Throws<InvalidDataException>(() => WorldClock.FromBytes(new WorldClock { ElapsedHours = double.NaN }.ToBytes()));
        }

        [Fact]
        public void ExplorationMapRevealsSerializesAndMerges()
        {
            // Larger worlds get a finer map: radius 97000 gives depth 8, radius 1000 gives depth
            // 4.
            Assert.Equal(8, ExplorationMap.DepthFor(97000));
            Assert.Equal(4, ExplorationMap.DepthFor(1000));
            var parameters = new WorldParameters { Seed = 3 };
            ExplorationMap map = ExplorationMap.For(parameters);
            // For this world the map has depth 5 and 20 × 4^5 = 20 << 10 = 20480 cells; the world
            // key ties saved maps to this world.
            Assert.Equal((5, "3:2000", 20 << 10), (map.Depth, map.WorldKey, map.CellCount));

            Vec3d here = new Vec3d(0.3, 0.6, -0.7).Normalized();
            var added = new List<int>();
            // RevealAround returns how many cells were newly revealed and appends their indices to
            // the list.
            int revealed = map.RevealAround(here * 2000, 100, 2000, added);
            Assert.True(revealed > 1);
            Assert.Equal(revealed, added.Count);
            Assert.Equal(revealed, map.ExploredCount);
            Assert.True(map.IsExplored(here));
            Assert.False(map.IsExplored(-here));
            // Revealing the same area again reveals nothing new, and a null list is allowed.
            Assert.Equal(0, map.RevealAround(here * 2000, 100, 2000, null));
            // CellCount is one past the last index, so revealing it returns false.
            Assert.False(map.Reveal(map.CellCount));
            Assert.True(ExplorationMap.IsExplored(map.Snapshot(), added[0]));

            string json = map.ToJson();
            ExplorationMap loaded = ExplorationMap.FromJson(json, map.Depth, map.WorldKey);
            Assert.Equal(map.Snapshot(), loaded.Snapshot());
            Assert.Equal(revealed, loaded.ExploredCount);
            // A snapshot saved for another world key or another depth loads as null.
            Assert.Null(ExplorationMap.FromJson(json, map.Depth, "4:2000"));
            Assert.Null(ExplorationMap.FromJson(json, map.Depth + 1, map.WorldKey));
            Assert.False(loaded.DecodeCells("not base64!"));
            // Bad base64 and cells encoded at another depth are refused, and the loaded map keeps
            // its explored set.
            Assert.False(loaded.DecodeCells(new ExplorationMap(4, map.WorldKey).EncodeCells()));
            Assert.Equal(revealed, loaded.ExploredCount);

            var other = new ExplorationMap(map.Depth, map.WorldKey);
            other.Reveal(other.CellIndex(-here));
            other.Reveal(added[0]);
            map.Merge(other);
            // The other map adds one new cell; added[0] was already explored, so the count rises
            // by exactly one.
            Assert.Equal(revealed + 1, map.ExploredCount);
            Assert.True(map.IsExplored(-here));
            var foreign = new ExplorationMap(map.Depth, "9:2000");
            foreign.Reveal(5);
            // A map with another world key is ignored on merge.
            map.Merge(foreign);
            Assert.Equal(revealed + 1, map.ExploredCount);
            Assert.Throws<ArgumentOutOfRangeException>(() => new ExplorationMap(1, ""));
        }

        [Fact]
        public void LocalMobsAreDeterministicRoamNearHomeAndLeash()
        {
            const double radius = 2000;
            // The mob cell lies at the depth whose spacing matches CellSpacing on a 2000-radius
            // world.
            ChunkKey cell = IcoSphere.Locate(new Vec3d(0.2, 0.5, 0.8), IcoSphere.DepthForSpacing(radius, 1, LocalMobPopulation.CellSpacing));
            // Seed, radius, cell and slot decide the whole mob, so two calls agree and another
            // slot gives another id.
            LocalMob mob = LocalMobPopulation.Create(7, radius, cell, 3), again = LocalMobPopulation.Create(7, radius, cell, 3);
            Assert.Equal((mob.Id, mob.Kind, mob.Home, mob.Phase), (again.Id, again.Kind, again.Home, again.Phase));
            Assert.NotEqual(mob.Id, LocalMobPopulation.Create(7, radius, cell, 4).Id);
            Assert.Equal(cell, IcoSphere.Locate(mob.Home, cell.Depth));
            Assert.Contains(mob.Kind, new[] { "Skeleton", "Goat", "Sheep" });
            Assert.Equal(mob.Kind == "Skeleton", mob.Hostile);
            for (double t = 0; t < 144; t += 3)
            {
                Vec3d direction = mob.DirectionAt(t, out Vec3d facing);
                // The walk stays within 8 units of arc from home, measured as angle times radius.
                Assert.InRange(Vec3d.Angle(direction, mob.Home) * radius, 0.0, 8.0 + 1e-6);
                Assert.Equal(1.0, facing.Length, 9);
                // The roaming path repeats every 72 time units.
                Assert.Equal(0.0, (direction - mob.DirectionAt(t + 72, out _)).Length, 9);
            }
            Assert.Throws<ArgumentOutOfRangeException>(() => mob.DirectionAt(-1, out _));
            // Slot 16 and a 50-unit radius are both out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => LocalMobPopulation.Create(7, radius, cell, 16));
            Assert.Throws<ArgumentOutOfRangeException>(() => LocalMobPopulation.Create(7, 50, cell, 0));

            var fish = new LocalMobSpecies { Id = "Fish", Body = "fish", Habitat = new CreatureHabitatProfile(CreatureHabitat.Aquatic, CreatureHabitat.Aquatic) };
            var goat = new LocalMobSpecies { Id = "Goat", Body = "ursa_goat" };
            var species = new[] { fish, goat };
            // The second lambda below the first makes the spot dry, so the aquatic fish cannot be
            // placed and the land goat is chosen at the same home.
            Assert.True(LocalMobPopulation.TryCreate(7, radius, cell, 3, species, d => 10, d => 0, out LocalMob dry, out int checks));
            // A successful placement makes one more habitat check than the
            // MaximumHabitatCandidates that a failed search uses.
            Assert.Equal(LocalMobPopulation.MaximumHabitatCandidates + 1, checks);
            Assert.Equal(("Goat", CreatureHabitat.Land, mob.Home), (dry.Kind, dry.Habitat.Habitat, dry.Home));
            // The ids match only when the plain Create call also rolled a goat.
            Assert.Equal(mob.Kind == "Goat", dry.Id == mob.Id);
            Assert.True(LocalMobPopulation.TryCreate(7, radius, cell, 3, species, d => 10, d => 50, out LocalMob wet, out _));
            Assert.Equal("Fish", wet.Kind);
            // With the second lambda just above the first the spot counts as water, so a land-only
            // list fails after all candidates are checked.
            Assert.False(LocalMobPopulation.TryCreate(7, radius, cell, 3, new[] { goat }, d => 10, d => 10.1, out _, out checks));
            Assert.Equal(LocalMobPopulation.MaximumHabitatCandidates, checks);

            var cells = new List<ChunkKey>();
            LocalMobPopulation.QueryCells(radius, new[] { new MobObserver(mob.Home * radius, 30), new MobObserver(mob.Home * radius, 20, 1) }, cells);
            Assert.Contains(cell, cells);
            // Query results come back sorted by id in ordinal order and without duplicates, even
            // when observers overlap.
            Assert.Equal(cells.Select(c => c.Id).OrderBy(id => id, StringComparer.Ordinal), cells.Select(c => c.Id));
            Assert.Equal(cells.Count, cells.Distinct().Count());
            Assert.Throws<ArgumentOutOfRangeException>(() => LocalMobPopulation.QueryCells(radius, new[] { new MobObserver(mob.Home, 0) }, cells));

            // Aggro: the nearest observer within 10 is pulled, dropped beyond 30, and the mob walks home first.
            var home = new Vec3d(0, 2000, 0);
            var aggro = new LocalMobAggro();
            var observers = new List<MobObserver> { new MobObserver(home + new Vec3d(12, 0, 0), 1, 1), new MobObserver(home + new Vec3d(5, 0, 0), 1, 2) };
            // The observer at 12 is out of reach; the one at 5 is within 10 and becomes the
            // target.
            Assert.True(aggro.Update(home, home, observers, out Vec3d target));
            Assert.Equal((2, observers[1].Position), (aggro.TargetId.Value, target));

            observers[1] = new MobObserver(home + new Vec3d(40, 0, 0), 1, 2);
            // At 40 the target is past 30, so aggro drops, the mob returns and home becomes the
            // target.
            Assert.False(aggro.Update(home, home, observers, out target));
            Assert.True(aggro.Returning);
            Assert.Null(aggro.TargetId);
            Assert.Equal(home, target);
            observers[1] = new MobObserver(home + new Vec3d(3, 0, 0), 1, 2);
            // While returning and still 20 from home, even an observer 3 away is ignored.
            Assert.False(aggro.Update(home + new Vec3d(20, 0, 0), home, observers, out _));
            // Reaching home clears Returning but does not pull yet; only the next update takes the
            // observer again.
            Assert.False(aggro.Update(home, home, observers, out _));
            Assert.False(aggro.Returning);
            Assert.True(aggro.Update(home, home, observers, out _));
        }

        [Fact]
        public void BuoyancySettlesOnTheSurfaceAndFollowsItsSlope()
        {
            // The hull is a centre point plus four corners of a 4 by 10 rectangle.
            BuoyancyModel.RectangularHull(4, 10, out double[] x, out double[] z);
            Assert.Equal(new[] { 0.0, -2, 2, -2, 2 }, x);
            Assert.Equal(new[] { 0.0, -5, -5, 5, 5 }, z);
            // The water surface rises 0.1 per unit of z, a slope along the hull's length.
            double[] surface = z.Select(v => 0.1 * v).ToArray();
            double[] ground = new double[5] { -10, -10, -10, -10, -10 };
            var state = new BuoyancyState();
            // 400 steps of 0.05 s give 20 s, enough for the heave and pitch to settle.
            for (int i = 0; i < 400; i++) state = BuoyancyModel.Step(state, 0.05, x, z, surface, ground, 0.5);
            Assert.False(state.Grounded);
            // The hull settles at -0.5, the surface height at the centre (0) less the 0.5 passed
            // last, pitched to the slope angle atan(0.1) and with no roll.
            Assert.Equal(-0.5, state.Height, 4);
            Assert.Equal(Math.Atan(0.1), state.Pitch, 4);
            Assert.Equal(0.0, state.Roll, 9);
            // A step longer than 0.1 s counts as 0.1 s.
            var moving = new BuoyancyState { Height = 1, VerticalVelocity = -2 };
            Assert.Equal(BuoyancyModel.Step(moving, 0.1, x, z, surface, ground, 0.5), BuoyancyModel.Step(moving, 5, x, z, surface, ground, 0.5));

            double[] shoal = new double[5] { 1, 1, 1, 1, 1 };
            // Ground at 1 is above the starting height, so the hull is set on the ground with no
            // vertical speed.
            BuoyancyState grounded = BuoyancyModel.Step(moving, 0.05, x, z, surface, shoal, 0.5);
            Assert.True(grounded.Grounded);
            Assert.Equal((1.0, 0.0), (grounded.Height, grounded.VerticalVelocity));
            // Every per-point array must match the hull's five points; four ground heights are
            // refused.
            Assert.Throws<ArgumentException>(() => BuoyancyModel.Step(state, 0.05, x, z, surface, new double[4], 0.5));
        }
    }
}
