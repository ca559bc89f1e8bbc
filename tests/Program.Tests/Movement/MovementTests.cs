/*
 * Checks the character solver and its helpers against a small analytic world, then the prediction
 * buffer, input latch, state codec, building-socket placement, steering, camera math and settings
 * parser. Ball is a 1000 m sphere. Characters start at its +Y pole and walk toward +Z, where the
 * ground can be made to rise. Run drives one solver from the state's next tick at 0.02 s per step,
 * so chained runs keep tick numbers increasing. The rule, codec and placement tests call static
 * helpers directly with hand-picked numbers.
 */
using System;
using System.Collections.Generic;
using forever.Movement;
using forever.RuntimeSupport;
using forever.Terrain;
using Xunit;

namespace Program.Tests.Movement
{
    /// <summary>A 1000 m sphere whose ground may rise past z = 0 by Slope metres a metre.</summary>
    sealed class Ball : IMovementWorld
    {
        /// <summary>
        /// Slope defaults to 0, which gives a flat sphere. Water defaults to NaN, which means no
        /// water anywhere.
        /// </summary>
        public double Slope, Water = double.NaN;
        public readonly List<MovementObstacle> Items = new();
        /// <summary>
        /// Height rises only where the direction's Z is positive. For example, at d.Z = 0.003 with
        /// Slope 0.5 the radius is 1000 + 3 × 0.5 = 1001.5.
        /// </summary>
        public double SurfaceRadius(Vec3d d) => 1000 + Math.Max(0, d.Z * 1000) * Slope;
        public double WaterSurfaceRadius(Vec3d d) => Water;
        /// <summary>
        /// Every item is returned whatever the query position and radius, so obstacle tests do not
        /// depend on the search range.
        /// </summary>
        public void Obstacles(Vec3d position, double radius, List<MovementObstacle> result) => result.AddRange(Items);
    }

    public class MovementTests
    {
        static readonly Vec3d Up = new(0, 1, 0), North = new(0, 0, 1);
        /// <summary>
        /// Normalising before scaling keeps the distance from the centre equal to height. At(0,
        /// 1010) is therefore 10 m above flat ground at the pole.
        /// </summary>
        static MovementState At(double z, double height = 1000) =>
            MovementState.At(new Vec3d(0, 1000, z).Normalized() * height) with { Grounded = true };
        static MovementInput Walk(long tick) => new() { Tick = tick, Forward = 1, CameraForward = North };

        static MovementState Run(IMovementWorld world, MovementState state, int ticks, Func<long, MovementInput> input)
        {
            var solver = new KinematicCharacterSolver(MovementSettings.Default, world);
            // Ticks start one past the state's LastTick, which lets a second Run continue the same
            // sequence. The post-decrement runs the body exactly ticks times.
            for (long tick = state.LastTick + 1; ticks-- > 0; tick++) solver.Step(ref state, input(tick), 0.02);
            return state;
        }

        [Fact]
        public void SolverRefusesBadSlopeTickAndPosition()
        {
            var ball = new Ball();
            Assert.Throws<ArgumentOutOfRangeException>(() =>
                new KinematicCharacterSolver(new MovementSettings { MaxSlopeDegrees = 90 }, ball));
            var solver = new KinematicCharacterSolver(MovementSettings.Default, ball);
            MovementState state = At(0);
            Assert.Throws<ArgumentOutOfRangeException>(() => solver.Step(ref state, Walk(1), 0));
            // A position at the centre has no up direction, so Step refuses it with a named
            // message instead of producing NaN.
            state.Position = Vec3d.Zero;
            Assert.Equal("movement_position_invalid",
                Assert.Throws<InvalidOperationException>(() => solver.Step(ref state, Walk(1), 0.02)).Message);
        }

        [Theory]
        [InlineData(0.5, true)]
        [InlineData(3, false)]
        public void SlopeSteeperThanTheLimitBlocks(double slope, bool passes)
        {
            // The character starts 1 m before the ramp and walks for 1.2 s. Slope 0.5 rises about
            // 27 degrees and slope 3 about 72 degrees, so only the gentler ramp lets it pass z =
            // 2. In both cases it stays grounded.
            MovementState state = Run(new Ball { Slope = slope }, At(-1), 60, Walk);
            Assert.Equal(passes, state.Position.Z > 2);
            Assert.True(state.Grounded);
        }

        [Fact]
        public void ObstaclePushesOutAndStopsInwardSpeed()
        {
            var ball = new Ball();
            ball.Items.Add(new MovementObstacle { Position = new Vec3d(0, 1000, 0), Radius = 0.5 });
            // The character starts 0.3 m from the obstacle centre along Z, moving at 5 m/s with no
            // input. One tick later it sits 1.0 m away and has no remaining +Z speed toward the
            // obstacle.
            MovementState state = At(-0.3) with { Velocity = North * 5 };
            state = Run(ball, state, 1, tick => new MovementInput { Tick = tick, CameraForward = North });
            Assert.Equal(1.0, Math.Abs(state.Position.Z), 3);
            Assert.True(state.Velocity.Z < 1e-6);
        }

        [Fact]
        public void StructureWorldCarriesAndBlocksTheCharacter()
        {
            var world = new StructureMovementWorld(new Ball());
            // TryUpright builds a box from a ground point, up vector, yaw, local offset and size.
            // The deck's offset 0.2 and height 0.4 put its top 0.4 m above the ground, which
            // line-level checks confirm as 1000.4.
            Assert.True(MovementSolid.TryUpright(new Vec3d(0, 1000, 2), Up, 0, new Vec3d(0, 0.2, 0), new Vec3d(4, 0.4, 4), out var deck));
            Assert.True(MovementSolid.TryUpright(new Vec3d(0, 1000, 4), Up, 0, new Vec3d(0, 1.5, 0), new Vec3d(4, 3, 1), out var wall));
            world.Replace(new[] { deck, wall });
            // TrySupport finds a solid top under a point within the given radius. At z = -1 there
            // is no solid, so it fails.
            Assert.True(world.TrySupport(new Vec3d(0, 1000.1, 2), 0.5, out double top));
            Assert.Equal(1000.4, top, 2);
            Assert.False(world.TrySupport(new Vec3d(0, 1000, -1), 0.5, out _));

            // Walking from z = -3 for 2 s, the character steps onto the deck, is stopped by the
            // wall short of z = 3.01, and ends grounded at the deck's 1000.4.
            MovementState state = Run(world, At(-3), 100, Walk);
            Assert.True(state.Grounded);
            Assert.InRange(state.Position.Z, 2.9, 3.01);
            Assert.True(state.Velocity.Z < 1e-6);
            Assert.Equal(1000.4, state.Position.Length, 2);
        }

        [Fact]
        public void RollNeedsInputAndWaitsForTheCooldown()
        {
            var solver = new KinematicCharacterSolver(MovementSettings.Default, new Ball());
            MovementState state = At(0);
            // A roll request without movement input starts nothing.
            solver.Step(ref state, new MovementInput { Tick = 1, Roll = true, CameraForward = North }, 0.02);
            Assert.Equal(0, state.RollRemaining);
            solver.Step(ref state, Walk(2) with { Roll = true }, 0.02);
            // With Forward set, the roll starts with 0.6 s remaining, heading in the walk
            // direction.
            Assert.Equal(0.6f, state.RollRemaining);
            Assert.Equal(North, state.RollDirection);
            for (long tick = 3; tick < 40; tick++) solver.Step(ref state, Walk(tick), 0.02);
            // By tick 40 the first roll has ended but its cooldown still runs, so this request is
            // ignored.
            solver.Step(ref state, Walk(40) with { Roll = true }, 0.02);
            Assert.Equal(0, state.RollRemaining);
            Assert.True(state.RollCooldown > 0);
        }

        [Theory]
        [InlineData(false, 0.35)]
        [InlineData(true, 0.15)]
        public void CrouchAndProneSlowTheWalk(bool prone, double factor)
        {
            MovementState state = Run(new Ball(), At(0), 100,
                tick => Walk(tick) with { CrouchPressed = !prone && tick == 1, Prone = prone && tick == 1 });
            Assert.Equal(prone ? CharacterPosture.Prone : CharacterPosture.Crouching, state.Posture);
            // After 2 s the speed has settled at 10 m/s times the factor: 3.5 m/s crouched and 1.5
            // m/s prone.
            Assert.Equal(10 * factor, state.Velocity.Length, 3);
        }

        [Theory]
        [InlineData(CharacterPosture.Crouching, true)]
        [InlineData(CharacterPosture.Prone, false)]
        public void JumpStandsACrouchUpButNotAProne(CharacterPosture posture, bool jumps)
        {
            MovementState state = Run(new Ball(), At(0) with { Posture = posture }, 1,
                tick => new MovementInput { Tick = tick, Jump = true, CameraForward = North });
            Assert.Equal(jumps, !state.Grounded);
            Assert.Equal(jumps ? CharacterPosture.Standing : posture, state.Posture);
        }

        [Fact]
        public void SwimmerFloatsHalfAStandBelowTheSurfaceAndStandsWhenTheWaterGoes()
        {
            // The water surface sits at radius 1003, 3 m above the flat ground everywhere.
            var ball = new Ball { Water = 1003 };
            // 600 ticks (12 s) without input let the swimmer settle between 1001.9 and 1002 from
            // the centre.
            MovementState state = Run(ball, At(0), 600, tick => new MovementInput { Tick = tick, CameraForward = North });
            Assert.Equal(CharacterPosture.Swimming, state.Posture);
            Assert.InRange(state.Position.Length, 1001.9, 1002 + 1e-9);
            // Removing the water makes the very next tick return the character to standing.
            ball.Water = double.NaN;
            state = Run(ball, state, 1, tick => new MovementInput { Tick = tick, CameraForward = North });
            Assert.Equal(CharacterPosture.Standing, state.Posture);
        }

        [Fact]
        public void FlyingFollowsTheCameraAtAirSpeedWithoutGravity()
        {
            // With Jump held while flying north, 10 ticks at 15 m/s cover 3 m. Z ends at sqrt(0.5)
            // × 3 ≈ 2.12, which fits a direction halfway between north and up.
            MovementState state = Run(new Ball(), At(0, 1010) with { Posture = CharacterPosture.Flying }, 10,
                tick => Walk(tick) with { Jump = true });
            Assert.Equal(CharacterPosture.Flying, state.Posture);
            Assert.False(state.Grounded);
            Assert.Equal(15, state.Velocity.Length, 9);
            Assert.Equal(Math.Sqrt(0.5) * 3, state.Position.Z, 2);
        }

        [Theory]
        [InlineData(CharacterPosture.Standing, "prone", true, CharacterPosture.Prone)]
        [InlineData(CharacterPosture.Standing, "prone", false, CharacterPosture.Standing)]
        [InlineData(CharacterPosture.Prone, "prone", true, CharacterPosture.Standing)]
        [InlineData(CharacterPosture.Prone, "press", true, CharacterPosture.Crouching)]
        [InlineData(CharacterPosture.Crouching, "release", true, CharacterPosture.Standing)]
        [InlineData(CharacterPosture.Prone, "release", true, CharacterPosture.Prone)]
        [InlineData(CharacterPosture.Crouching, "jump", false, CharacterPosture.Crouching)]
        [InlineData(CharacterPosture.Swimming, "press", true, CharacterPosture.Swimming)]
        public void GroundPostureFollowsTheEdges(CharacterPosture from, string edge, bool grounded, CharacterPosture to) =>
            Assert.Equal(to, CharacterMotionRules.NextGroundPosture(from, edge == "press", edge == "release",
                edge == "prone", edge == "jump", grounded));

        [Fact]
        public void SwimRulesKeepHysteresisAndCapTheRise()
        {
            // The same depths do not start swimming when the first flag is false but keep it going
            // when it is true; this is the hysteresis. A zero last argument ends swimming.
            Assert.False(CharacterMotionRules.ShouldSwim(false, 1.0f, 2, 1.0f));
            Assert.True(CharacterMotionRules.ShouldSwim(true, 1.0f, 2, 1.0f));
            Assert.False(CharacterMotionRules.ShouldSwim(true, 1.0f, 2, 0f));
            // A rise of 5 is capped to 2.5 with these arguments. A downward value of -3 passes
            // through unchanged.
            Assert.Equal(2.5f, CharacterMotionRules.ClampSwimRise(5, 1.05f, 2, 0.02f), 3);
            Assert.Equal(-3f, CharacterMotionRules.ClampSwimRise(-3, 0.5f, 2, 0.02f));
        }

        [Fact]
        public void PredictionIgnoresStaleStatesAndFallsBackWhenHistoryIsGone()
        {
            var prediction = new MovementPrediction(new KinematicCharacterSolver(MovementSettings.Default, new Ball()), At(0), 8);
            // The state's LastTick is 0, so the first predicted input must be tick 1. Skipping to
            // tick 2 throws.
            Assert.Throws<ArgumentException>(() => prediction.Predict(Walk(2)));
            for (long tick = 1; tick <= 20; tick++) prediction.Predict(Walk(tick));
            // After 20 predictions, a state at tick 0 is older than the acknowledgement and is
            // refused. Accepting it explicitly resets to tick 0, flags HistoryLost because those
            // inputs can no longer be replayed, and leaves nothing pending.
            Assert.False(prediction.Reconcile(At(0)));
            Assert.True(prediction.Reconcile(At(0), acceptCurrentAcknowledgement: true));
            Assert.True(prediction.HistoryLost);
            Assert.Equal(0, prediction.State.LastTick);
            Assert.Equal(0, prediction.Pending);
        }

        [Fact]
        public void LatchKeepsAPressUntilItIsConsumed()
        {
            var latch = new MovementInputLatch();
            latch.Offer(new MovementInput { Jump = true, Roll = true }, false);
            // Jump and Roll from the first offer survive a later offer without them, because
            // presses are kept until consumed.
            latch.Offer(new MovementInput { Forward = 1 }, false);
            MovementInput first = latch.Consume(7);
            // Consume stamps the tick, returns the kept presses, then clears them. Forward is a
            // held axis and carries over to the next consume.
            Assert.True(first.Jump && first.Roll && first.Forward == 1 && first.Tick == 7);
            MovementInput second = latch.Consume(8);
            Assert.False(second.Jump || second.Roll);
            Assert.Equal(1, second.Forward);
        }

        [Fact]
        public void LatchHoldsJumpWhileSwimmingAndDropsItOnRelease()
        {
            var latch = new MovementInputLatch();
            // With the second argument true, Jump stays held across consumes while Roll is still
            // one-shot. Offering input without Jump releases the held jump.
            latch.Offer(new MovementInput { Jump = true, Roll = true }, true);
            latch.Consume(1);
            MovementInput held = latch.Consume(2);
            Assert.True(held.Jump);
            Assert.False(held.Roll);
            latch.Offer(new MovementInput(), true);
            Assert.False(latch.Consume(3).Jump);
        }

        [Fact]
        public void StateCodecRoundTripsNinetyOneBytes()
        {
            var state = new MovementState
            {
                LastTick = 42, Position = new Vec3d(1, 2000, -3), Velocity = new Vec3d(0.5, -1, 2), Posture = CharacterPosture.Prone,
                Grounded = true, RollRemaining = 0.25f, RollCooldown = 1.5f, RollDirection = North
            };
            byte[] bytes = MovementStateCodec.Encode(state);
            // The encoding has a fixed length, and decoding returns an equal state, floats and
            // roll direction included.
            Assert.Equal(91, bytes.Length);
            Assert.Equal(state, MovementStateCodec.Decode(bytes));
        }

        [Theory]
        [InlineData(0, 2, "movement_state_version")]
        [InlineData(57, 9, "movement_state_invalid")]
        [InlineData(62, 0xBF, "movement_state_invalid")]
        [InlineData(-1, 0, "movement_state_length")]
        public void StateCodecRefusesBadBytes(int offset, byte value, string error)
        {
            byte[] bytes = MovementStateCodec.Encode(At(0));
            // Each row either overwrites one byte or, when the offset is -1, truncates the
            // encoding to 90 bytes. Offset 0 fails the version check.
            if (offset < 0) Array.Resize(ref bytes, 90); else bytes[offset] = value;
            Assert.Equal(error, Assert.Throws<FormatException>(() => MovementStateCodec.Decode(bytes)).Message);
        }

        static readonly Vec3d Host = new(0, 1000, 0);

        [Fact]
        public void FloorSitsOnTopOfItsFoundation()
        {
            Assert.True(HostedSocketPlacement.TryFindSocket(Host, Up, 30, new Vec3d(4, 1, 4), new Vec3d(4, 0.2, 4),
                new Vec3d(1, 1001, 1), out Vec3d origin, out double yaw, out HostedSocketKind kind));
            Assert.Equal(HostedSocketKind.TopCenter, kind);
            Assert.Equal(1001, origin.Y, 9);
            Assert.Equal(30, yaw, 9);
        }

        [Fact]
        public void StairsSnapToTheNearestFaceAndWallsTakeOnlyPanels()
        {
            Assert.True(HostedSocketPlacement.TryFindSocket(Host, Up, 0, new Vec3d(4, 1, 2), new Vec3d(1, 1.2, 1.5),
                new Vec3d(0.8, 1001, 0.9), out Vec3d origin, out double yaw, out HostedSocketKind kind));
            Assert.Equal(HostedSocketKind.StairsEdge, kind);
            Assert.Equal(1.0, origin.X, 9);
            Assert.Equal(0.25, origin.Z, 9);
            Assert.Equal(0, yaw);
            // A host only 0.2 m thick offers no socket for the stair block.
            Assert.False(HostedSocketPlacement.TryFindSocket(Host, Up, 0, new Vec3d(4, 3, 0.2), new Vec3d(1, 1.2, 1.5),
                new Vec3d(0, 1003, 0), out _, out _, out _));
        }

        [Fact]
        public void FoundationSideChildClearsTheHostOnCurvedGround()
        {
            Vec3d host = new(4, 1, 4), child = new(2, 1, 2);
            Assert.True(HostedSocketPlacement.TryFoundationSide(Host, Up, 0, host, child, new Vec3d(3, 1000, 0),
                HostedSocketPlacement.FoundationSideLift(host, child, 0), out Vec3d origin, out double yaw));
            Assert.True(MovementSolid.TryUpright(origin, origin.Normalized(), yaw, new Vec3d(0, 0.5, 0), child, out var box));
            for (int corner = 0; corner < 8; corner++)
            {
                // The eight corners are built from the box axes with the multipliers used here.
                // All of them must clear the host's +X face at x = 2 by LateralClearance, even
                // though the child's up tilts on the sphere.
                Vec3d p = box.Center + box.AxisX * ((corner & 1) == 0 ? -1 : 1) + box.AxisY * ((corner & 2) == 0 ? -0.5 : 0.5)
                    + box.AxisZ * ((corner & 4) == 0 ? -1 : 1);
                Assert.True(p.X >= 2 + HostedSocketPlacement.LateralClearance - 1e-9);
            }
        }

        [Theory]
        [InlineData(new[] { 0.5, -1, 0.1 }, SideSlabTerrain.TerrainAboveTop)]
        [InlineData(new[] { 0.1, -1, 0.1 }, SideSlabTerrain.SupportGap)]
        [InlineData(new[] { 0.1, 0, 0, 0 }, SideSlabTerrain.NoContact)]
        [InlineData(new[] { 0.1, 0.1, 0 }, SideSlabTerrain.Supported)]
        [InlineData(new[] { 0.1, double.NaN }, SideSlabTerrain.NoGround)]
        public void SideSlabTerrainIsRanked(double[] heights, SideSlabTerrain expected) =>
            Assert.Equal(expected, HostedSocketPlacement.ClassifySideSlabTerrain(heights, 0.5));

        [Fact]
        public void SteeringWalksTowardTheTargetAndSlowsOnApproach()
        {
            // A target 10 m north is not reached, so Forward is full and the camera points north.
            MovementInput far = MovementSteering.Toward(Host, new Vec3d(0, 1000, 10), 1, 3, out bool arrived);
            Assert.False(arrived);
            Assert.Equal(1, far.Forward);
            Assert.Equal(North, far.CameraForward);
            Assert.Equal(0.5f, MovementSteering.Toward(Host, new Vec3d(0, 1005, 2), 1, 4, out _).Forward);
            // A target 0.5 m away sideways counts as arrived even 2 m higher. Forward drops to 0,
            // but the camera direction stays a unit vector.
            MovementInput there = MovementSteering.Toward(Host, new Vec3d(0.5, 1002, 0), 1, 5, out arrived);
            Assert.True(arrived);
            Assert.Equal(0, there.Forward);
            Assert.Equal(1, there.CameraForward.Length, 9);
        }

        [Fact]
        public void CameraForwardRotatesPlusZAndRefusesOffUnitQuaternions()
        {
            // The quaternion (0, √0.5, 0, √0.5) is a 90-degree turn about Y, which carries +Z onto
            // +X. An all-zero quaternion falls back to North.
            Vec3d turned = MovementMath.CameraForward(0, Math.Sqrt(0.5), 0, Math.Sqrt(0.5));
            Assert.Equal(1, turned.X, 9);
            Assert.Equal(0, turned.Z, 9);
            Assert.Equal(North, MovementMath.CameraForward(0, 0, 0, 0));
            // A purely radial vector has no tangent part, so TangentDirection returns zero.
            Assert.Equal(Vec3d.Zero, MovementMath.TangentDirection(Up * 3, Up));
            Assert.Equal(0, Vec3d.Dot(MovementMath.AnyTangent(Up), Up), 9);
        }

        /// <summary>
        /// The JSON keys follow the Planet, Controller and Motor sections that the codec reads,
        /// including every tuning key it requires.
        /// </summary>
        const string Settings = @"{""Planet"":{""GravityStrength"":20},
 ""Controller"":{""MaxStableMoveSpeed"":8,""StableMovementSharpness"":12,""MaxAirMoveSpeed"":9,""AirAccelerationSpeed"":5,""Drag"":0.1,""JumpUpSpeed"":7,""CrouchedSpeedFactor"":0.6,
  ""RollSpeed"":6,""RollDuration"":0.5,""RollCooldown"":2,""RollRecoveryDuration"":0.3,""ProneSpeedFactor"":0.2,""SwimSpeed"":3,""SwimSharpness"":2,""JumpGravityFactor"":1.5},
 ""Motor"":{""CapsuleRadius"":0.4,""CapsuleHeight"":1.8,""MaxStepHeight"":0.3,""MaxStableSlopeAngle"":45}}";

        [Fact]
        public void SettingsParseFromJsonAndRefuseAMissingTuningKey()
        {
            MovementSettings settings = MovementSettingsCodec.Parse(Settings);
            // The codec maps JSON names onto settings names: MaxStableMoveSpeed becomes
            // MaxGroundSpeed, GravityStrength becomes Gravity, and CapsuleHeight becomes
            // StandHeight.
            Assert.Equal(8, settings.MaxGroundSpeed);
            Assert.Equal(20, settings.Gravity);
            Assert.Equal(1.8, settings.StandHeight);
            Assert.Equal(6f, settings.RollSpeed);
            Assert.Equal(1.5f, settings.JumpGravityFactor);
            Assert.Equal(0.6f, settings.CrouchSpeedFactor);
            // A missing tuning key surfaces as KeyNotFoundException rather than the
            // FormatException used for bad values.
            Assert.Throws<KeyNotFoundException>(() => MovementSettingsCodec.Parse(Settings.Replace(@"""SwimSharpness"":2,", "")));
        }

        [Theory]
        [InlineData(@"""Motor""", @"""Motors""", "movement_section_missing Motor")]
        [InlineData(@"""MaxStableMoveSpeed"":8", @"""MaxStableMoveSpeed"":""8""", "movement_value_missing Controller.MaxStableMoveSpeed")]
        [InlineData(@"""GravityStrength"":20", @"""GravityStrength"":0", "movement_value_invalid Planet.GravityStrength")]
        [InlineData(@"""CapsuleHeight"":1.8", @"""CapsuleHeight"":0.6", "movement_capsule_or_slope_invalid")]
        public void SettingsRefuseBadValues(string from, string to, string error) =>
            Assert.Equal(error, Assert.Throws<FormatException>(() => MovementSettingsCodec.Parse(Settings.Replace(from, to))).Message);
    }
}
