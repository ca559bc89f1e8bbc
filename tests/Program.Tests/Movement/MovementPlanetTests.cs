/*
 * Runs the kinematic movement stack on a generated planet instead of a toy world. SeededPlanet is
 * an xUnit class fixture, so its terrain, hydrology and movement world are built once and shared
 * by every test in MovementPlanetTests. Hydrology must be attached to the terrain before
 * ProceduralMovementWorld is constructed, because that constructor throws without it, as the last
 * test shows. The tests walk, jump and land a character, replay predicted inputs after a corrected
 * state, and read height, water and obstacles back from the world.
 */
using System;
using System.Collections.Generic;
using forever.Movement;
using forever.Terrain;
using Xunit;

namespace Program.Tests.Movement
{
    /// <summary>Seed 7 (radius 2000) with hydrology attached; built once for the class.</summary>
    public sealed class SeededPlanet
    {
        public readonly PlanetTerrain Terrain = new(new WorldParameters { Seed = 7 });
        public readonly ProceduralMovementWorld World;
        public readonly Vec3d Land, Ocean = new Vec3d( // sea floor about 180 m down
            -0.5410596926528644, -0.83798017594963, -0.07101854477398918);

        public SeededPlanet()
        {
            // The hydrology map and the standing water are built from the same terrain and
            // attached together. This has to happen before the movement world is created below.
            HydrologyMap map = HydrologyMap.Build(Terrain);
            Terrain.AttachHydrology(map, StandingWater.Build(Terrain, map));
            World = new ProceduralMovementWorld(new VegetationScatter(Terrain));
            // Land is used as a direction and is scaled by SurfaceRadius to give a position. It is
            // looked up from a fixed guess so that the tests start on ground the terrain reports
            // as land.
            Land = Terrain.FindLandDirection(new Vec3d(1, 0.3, 0.2));
        }
    }

    public class MovementPlanetTests : IClassFixture<SeededPlanet>
    {
        readonly SeededPlanet planet;
        public MovementPlanetTests(SeededPlanet planet) => this.planet = planet;

        /// <summary>
        /// Each call builds a fresh grounded state at the surface, so tests can compare against the
        /// start without sharing a mutable state.
        /// </summary>
        MovementState Start() => MovementState.At(planet.Land * planet.Terrain.SurfaceRadius(planet.Land)) with { Grounded = true };
        MovementInput Walk(long tick) => new() { Tick = tick, Forward = 1, CameraForward = MovementMath.AnyTangent(planet.Land) };

        [Fact]
        public void CharacterWalksJumpsAndLands()
        {
            var solver = new KinematicCharacterSolver(MovementSettings.Default, planet.World);
            MovementState state = Start();
            // 25 ticks of 0.02 s is half a second of walking. The 1 to 5 m window avoids pinning
            // an exact speed on uneven ground.
            for (int tick = 1; tick <= 25; tick++) solver.Step(ref state, Walk(tick), 0.02);
            Assert.True(state.Grounded);
            Assert.InRange((state.Position - Start().Position).Length, 1.0, 5.0);

            solver.Step(ref state, Walk(26) with { Jump = true }, 0.02);
            Assert.False(state.Grounded);
            // A positive dot product with the outward radial direction means the jump carries the
            // character away from the planet centre.
            Assert.True(Vec3d.Dot(state.Velocity, state.Position.Normalized()) > 0);
            int ticks = 0;
            while (!state.Grounded && ticks < 100) solver.Step(ref state, Walk(27 + ticks++), 0.02);
            Assert.True(state.Grounded);
            Assert.InRange(ticks, 20, 60);
            // After landing, the distance from the centre matches the terrain radius to six
            // places, so grounding snaps exactly onto the surface.
            Assert.Equal(planet.Terrain.SurfaceRadius(state.Position.Normalized()), state.Position.Length, 6);
        }

        [Fact]
        public void PredictionReplaysInputsOntoAServerState()
        {
            var prediction = new MovementPrediction(new KinematicCharacterSolver(MovementSettings.Default, planet.World), Start());
            MovementState atFive = default;
            for (int tick = 1; tick <= 10; tick++)
            {
                prediction.Predict(Walk(tick));
                // The state after the fifth input plays the role of the authoritative state that
                // is later sent back for reconciliation.
                if (tick == 5) atFive = prediction.State;
            }
            Assert.Equal(10, prediction.Pending);
            // Crossing the up direction with a tangent gives a second tangent, perpendicular to
            // the walk direction, so the offset stays along the ground.
            var side = Vec3d.Cross(planet.Land, MovementMath.AnyTangent(planet.Land));
            // A 0.5 m sideways shift forces a correction. Reconcile drops the five acknowledged
            // inputs and replays ticks 6 to 10, which leaves LastTick 10, 5 pending and an error
            // near 0.5.
            Assert.True(prediction.Reconcile(atFive with { Position = atFive.Position + side * 0.5 }));
            Assert.Equal(10, prediction.State.LastTick);
            Assert.Equal(5, prediction.AcknowledgedTick);
            Assert.Equal(5, prediction.Pending);
            Assert.False(prediction.HistoryLost);
            Assert.InRange(prediction.LastPositionError, 0.4, 0.6);
        }

        [Fact]
        public void ProceduralWorldReadsTerrainAndWater()
        {
            Vec3d land = planet.Land;
            Assert.Equal(planet.Terrain.SurfaceRadius(land), planet.World.SurfaceRadius(land));
            // NaN is how the world reports that there is no water over this point.
            Assert.True(double.IsNaN(planet.World.WaterSurfaceRadius(land)));
            Assert.Equal(planet.Terrain.Radius + planet.Terrain.Parameters.SeaLevel, planet.World.WaterSurfaceRadius(planet.Ocean));
            // The list starts with one default entry to show that Obstacles appends to the
            // caller's list rather than clearing it.
            var found = new List<MovementObstacle> { default };
            planet.World.Obstacles(land * planet.Terrain.SurfaceRadius(land), 40, found);
            Assert.True(found.Count > 1);
            Assert.Equal(default, found[0]);
        }

        [Fact]
        public void ProceduralWorldRefusesTerrainWithoutHydrology()
        {
            var bare = new VegetationScatter(new PlanetTerrain(new WorldParameters { Seed = 7 }));
            Assert.Equal("terrain_hydrology_missing",
                Assert.Throws<InvalidOperationException>(() => new ProceduralMovementWorld(bare)).Message);
        }
    }
}
