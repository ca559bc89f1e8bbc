/*
 * Advances one character per fixed tick on a sphere centred at the origin, so the "up" direction
 * at any point is its normalized position. Step splits velocity into radial and tangential parts
 * and updates the tangential part by swimming, grounded or airborne rules. Flying skips all of
 * these and skips every test. Otherwise it integrates the move, blocks rises steeper than the
 * walkable slope, pushes the point out of obstacles and structure solids, snaps it to the ground
 * and applies water rules last. Ground, obstacle and water queries go through the IMovementWorld.
 * Structure floors and solids are used only when that world also implements IMovementStructures.
 * The obstacle and solid lists are shared between calls, so one solver must not run Step on two
 * threads at once.
 */
using System;
using System.Collections.Generic;
using forever.RuntimeSupport;
using forever.Terrain;

namespace forever.Movement;

/// <summary>
/// A collision-iterating kinematic character solver on a planet with radial gravity. The
/// walkable slope becomes a maximum rise-to-horizontal ratio; vegetation obstacles and structure
/// solids push the actor out and remove the part of its horizontal speed that points into them.
/// </summary>
public sealed class KinematicCharacterSolver
{
    readonly MovementSettings settings;
    readonly IMovementWorld world;
    readonly IMovementStructures? structures;
    /// <summary>
    /// Tangent of the walkable slope angle. A rise blocks when it exceeds this value times the
    /// horizontal distance; at the default 50 degrees it is about 1.19.
    /// </summary>
    readonly double maxSlopeTangent;
    /// <summary>
    /// Scratch buffers that the world queries fill. Each resolve clears them at its start and
    /// reuses them every tick instead of allocating new ones.
    /// </summary>
    readonly List<MovementObstacle> obstacles = new();
    readonly List<MovementSolid> solids = new();

    public KinematicCharacterSolver(MovementSettings settings, IMovementWorld world)
    {
        this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        this.world = world ?? throw new ArgumentNullException(nameof(world));
        // A world without IMovementStructures gets terrain-only ground and no solid collision.
        structures = world as IMovementStructures;
        // The open range excludes 0 and 90, so the tangent is positive and finite.
        if (settings.MaxSlopeDegrees <= 0 || settings.MaxSlopeDegrees >= 90)
            throw new ArgumentOutOfRangeException(nameof(settings), "max_slope_out_of_range");
        maxSlopeTangent = Math.Tan(settings.MaxSlopeDegrees * Math.PI / 180.0);
    }

    public MovementSettings Settings => settings;

    /// <summary>
    /// Advance one fixed tick.
    /// </summary>
    public void Step(ref MovementState state, in MovementInput input, double deltaTime)
    {
        if (deltaTime <= 0 || double.IsInfinity(deltaTime))
            throw new ArgumentOutOfRangeException(nameof(deltaTime));
        // Positions must be at least one unit from the centre so that Normalized gives a usable up
        // vector.
        if (state.Position.LengthSquared < 1)
            throw new InvalidOperationException("movement_position_invalid");
        // Float copy of the step for the CharacterMotionRules helpers. The integration itself uses
        // the double value.
        float dt = (float)deltaTime;
        Vec3d up = state.Position.Normalized();
        float forward = Sanitize(input.Forward), right = Sanitize(input.Right);
        // The camera forward is flattened into the tangent plane. A non-finite camera becomes
        // zero, and a zero or vertical one gives no direction, which the next line replaces with
        // an arbitrary tangent.
        Vec3d reference = MovementMath.TangentDirection(
            IsFinite(input.CameraForward) ? input.CameraForward : Vec3d.Zero, up);
        if (reference.LengthSquared == 0) reference = MovementMath.AnyTangent(up);
        // Right axis of the local frame, perpendicular to both up and reference; the Right input
        // scales it.
        Vec3d side = Vec3d.Cross(up, reference);

        if (state.Posture == CharacterPosture.Flying)
        {
            // Free flight: camera-relative movement at air speed, with no ground or collision tests.
            Vec3d flightForward = IsFinite(input.CameraForward) && input.CameraForward.LengthSquared > 1e-12
                ? input.CameraForward.Normalized() : reference;
            Vec3d flightMove = flightForward * forward + side * right
                + up * ((input.Jump ? 1 : 0) - (input.CrouchPressed ? 1 : 0));
            if (flightMove.LengthSquared > 1) flightMove = flightMove.Normalized();
            state.Velocity = flightMove * settings.MaxAirSpeed;
            state.Position += state.Velocity * deltaTime;
            state.Grounded = false;
            state.LastTick = input.Tick;
            return;
        }

        // Input is clamped to unit length so diagonal input is no faster: forward 1 and right 1
        // give length 1.41, which is scaled to 0.71 on each axis.
        Vec3d desired = reference * forward + side * right;
        double axisLength = desired.Length;
        if (axisLength > 1) { desired /= axisLength; axisLength = 1; }
        // Ground posture changes are skipped in water, where UpdateSwimming sets the posture.
        if (!state.Swimming)
            state.Posture = CharacterMotionRules.NextGroundPosture(
                state.Posture, input.CrouchPressed, input.CrouchReleased, input.Prone, input.Jump, state.Grounded);
        // Both roll timers count down every tick, whether or not a roll is active.
        state.RollCooldown = CharacterMotionRules.Countdown(state.RollCooldown, dt);
        state.RollRemaining = CharacterMotionRules.Countdown(state.RollRemaining, dt);
        if (input.Roll && CharacterMotionRules.CanStartRoll(
                state.Posture, state.Grounded, state.RollRemaining, state.RollCooldown, (float)axisLength))
        {
            state.RollRemaining = settings.RollDuration;
            state.RollCooldown = settings.RollCooldown;
            // The direction is fixed when the roll starts and reused each tick while the roll
            // propels.
            state.RollDirection = desired / axisLength;
        }
        double verticalInput = 0;
        if (state.Swimming)
        {
            // In water the camera pitch steers. The 3D direction plus the jump and crouch vertical
            // input is split into a horizontal desire and a vertical input along up.
            Vec3d swimForward = IsFinite(input.CameraForward) && input.CameraForward.LengthSquared > 1e-12
                ? input.CameraForward.Normalized() : reference;
            Vec3d swim = swimForward * forward + side * right
                + up * ((input.Jump ? 1 : 0) - (input.CrouchPressed ? 1 : 0));
            if (swim.LengthSquared > 1) swim = swim.Normalized();
            desired = MovementMath.Tangent(swim, up);
            verticalInput = Vec3d.Dot(swim, up);
        }
        // Velocity is split into a part along up and a tangential remainder, and the rules below
        // update the two separately.
        Vec3d radial = up * Vec3d.Dot(state.Velocity, up);
        Vec3d tangential = state.Velocity - radial;

        if (state.Swimming)
        {
            Vec3d target = desired * settings.SwimSpeed;
            tangential += (target - tangential) * CharacterMotionRules.Blend(settings.SwimSharpness, dt);
        }
        else if (state.Grounded)
        {
            // While the roll propels, the target is RollSpeed along the stored direction,
            // re-projected onto the current tangent plane. Otherwise the target is the input
            // scaled by ground speed and the posture factor, for example 10 × 0.35 = 3.5 m/s when
            // crouched.
            Vec3d target = CharacterMotionRules.RollPropelling(state.RollRemaining, settings.RollRecoveryDuration)
                ? MovementMath.TangentDirection(state.RollDirection, up) * settings.RollSpeed
                : desired * (settings.MaxGroundSpeed *
                    (state.Posture == CharacterPosture.Crouching ? settings.CrouchSpeedFactor
                    : state.Posture == CharacterPosture.Prone ? settings.ProneSpeedFactor : 1f));
            // Exponential approach to the target. With sharpness 15 and a 0.02 s tick, each step
            // closes 1 − e^−0.3, about 26% of the gap.
            tangential += (target - tangential) * (1 - Math.Exp(-settings.GroundSharpness * deltaTime));
            // Grounded motion carries no radial speed, so any leftover fall speed is discarded. A
            // jump replaces it with JumpSpeed and leaves the ground.
            radial = Vec3d.Zero;
            if (input.Jump && CharacterMotionRules.JumpAllowed(state.Posture) && state.RollRemaining <= 0)
            {
                radial = up * settings.JumpSpeed;
                state.Grounded = false;
            }
        }
        else
        {
            // Air control adds acceleration, caps the speed at MaxAirSpeed, then applies drag as a
            // divisor: drag 0.1 over 0.02 s divides the speed by 1.002.
            tangential += desired * (settings.AirAcceleration * deltaTime);
            double speed = tangential.Length;
            if (speed > settings.MaxAirSpeed) tangential *= settings.MaxAirSpeed / speed;
            tangential *= 1.0 / (1.0 + settings.AirDrag * deltaTime);
        }

        double radialSpeed = Vec3d.Dot(radial, up);
        // Gravity pulls only while airborne and out of water. The defaults, 30 × 1 × 0.02, remove
        // 0.6 m/s of radial speed per tick.
        if (!state.Grounded && !state.Swimming) radialSpeed -= settings.Gravity * settings.JumpGravityFactor * deltaTime;
        if (state.Swimming)
            radialSpeed = SwimRadialSpeed(in state, up, radialSpeed, dt, verticalInput, input.Jump != input.CrouchPressed);
        Vec3d position = state.Position;
        Vec3d next = position + (tangential + up * radialSpeed) * deltaTime;
        // Ground radius under the start and end of the unconstrained move, taken from the terrain
        // or from a higher structure floor.
        double groundBefore = Ground(position, out bool beforeOnStructure);
        double groundAfter = Ground(next, out bool afterOnStructure);
        double horizontal = MovementMath.Tangent(next - position, up).Length;

        // A rise steeper than the walkable slope that is not a step onto a structure blocks the
        // horizontal part of the move.
        if (state.Grounded && horizontal > 1e-9)
        {
            double rise = groundAfter - groundBefore;
            // `|` binds tighter than `&&`, so this reads as "either end is on a structure, and the
            // rise is no more than StepHeight".
            bool steps = beforeOnStructure | afterOnStructure
                         && rise <= settings.StepHeight;
            // Example: a 0.5 m horizontal move at the default slope allows about 0.6 m of rise,
            // and more blocks unless it is a structure step. A rise of 0.0001 or less never
            // blocks.
            if (!steps && rise > 0.0001 && rise > maxSlopeTangent * horizontal)
            {
                // When blocked, only the vertical part of the move is kept and horizontal speed is
                // zeroed, so the actor stops at the foot of the rise.
                next = position + up * (radialSpeed * deltaTime);
                tangential = Vec3d.Zero;
                groundAfter = groundBefore;
            }
        }
        // Each push-out also removes the tangential speed that points into the contact.
        next = ResolveObstacles(next, ref tangential);
        Vec3d moved = next.Normalized();
        // Ground is sampled again because push-out may have moved the point sideways.
        groundAfter = Ground(next, out _);
        double surfaceOffset = next.Length - groundAfter;
        bool grounded = state.Grounded;
        // Parsed as "offset ≤ 0, or (was grounded, not rising and within snap plus step)". The
        // defaults give 0.3 + 0.5 = 0.8 m, so a grounded actor stays attached over a 0.7 m drop,
        // while an airborne one lands only on reaching or passing the surface.
        if (surfaceOffset <= 0 || grounded && radialSpeed <= 0
            && surfaceOffset <= settings.GroundSnapDistance + settings.StepHeight)
        {
            // Snaps to the ground along the radial line through the new position.
            next = moved * groundAfter;
            state.Grounded = true;
            radialSpeed = 0;
        }
        else state.Grounded = false;
        // Runs last so that water can override the grounded flag, posture and radial speed chosen
        // above.
        UpdateSwimming(ref state, ref next, ref radialSpeed, moved, groundAfter);
        state.Position = next;
        // Re-express the velocity in the local frame at the new position.
        Vec3d normal = next.Normalized();
        // Up differs between the start and end of a step on a sphere, so the tangential speed is
        // projected onto the new tangent plane to keep it horizontal.
        state.Velocity = MovementMath.Tangent(tangential, normal) + normal * radialSpeed;
        state.LastTick = input.Tick;
    }

    double SwimRadialSpeed(in MovementState state, Vec3d up, double radialSpeed, float dt, double verticalInput,
        bool verticalControl)
    {
        // A NaN surface means this column holds no standing water, and the radial speed passes
        // through unchanged.
        double surface = world.WaterSurfaceRadius(up);
        if (double.IsNaN(surface)) return radialSpeed;
        float depth = (float)(surface - state.Position.Length);
        float standing = (float)settings.StandHeight;
        // The vertical target is the input times SwimSpeed. An upward 0.35 is added when jump and
        // crouch are both pressed or both released and the depth exceeds half the stand height,
        // which is 1 m by default.
        float vertical = (float)verticalInput * settings.SwimSpeed
            + (!verticalControl && depth > 0.5f * standing ? 0.35f : 0f);
        // Radial speed blends toward that target at SwimSharpness and is then passed to
        // ClampSwimRise with the depth and stand height.
        float medium = (float)radialSpeed + (vertical - (float)radialSpeed) * CharacterMotionRules.Blend(settings.SwimSharpness, dt);
        return CharacterMotionRules.ClampSwimRise(medium, depth, standing, dt);
    }

    void UpdateSwimming(ref MovementState state, ref Vec3d next, ref double radialSpeed, Vec3d up, double ground)
    {
        double surface = world.WaterSurfaceRadius(up);
        bool swimming = false;
        if (!double.IsNaN(surface))
        {
            // Submersion is the water depth above the body position, and footImmersion is the
            // water depth above the ground.
            float submersion = (float)(surface - next.Length);
            float footImmersion = (float)(surface - ground);
            swimming = CharacterMotionRules.ShouldSwim(
                state.Swimming, submersion, (float)settings.StandHeight, footImmersion);
        }
        if (swimming)
        {
            // Only entering the water cancels an in-flight roll.
            if (!state.Swimming) state.RollRemaining = 0;
            state.Posture = CharacterPosture.Swimming;
            state.Grounded = false;
            // While rising, the body is capped half a stand height below the surface, 1 m by
            // default, and its rise stops. It is also never allowed below the ground.
            double maxReachable = surface - 0.5 * settings.StandHeight;
            if (next.Length > maxReachable && radialSpeed > 0) { next = up * maxReachable; radialSpeed = 0; }
            if (next.Length < ground) next = up * ground;
        }
        else if (state.Swimming) state.Posture = CharacterPosture.Standing;
    }

    Vec3d ResolveObstacles(Vec3d position, ref Vec3d tangential)
    {
        obstacles.Clear();
        world.Obstacles(position, settings.BodyRadius, obstacles);
        // Up is taken once from the position before any push, so every push stays in that tangent
        // plane.
        Vec3d up = position.Normalized();
        for (int i = 0; i < obstacles.Count; i++)
        {
            MovementObstacle obstacle = obstacles[i];
            Vec3d delta = MovementMath.Tangent(position - obstacle.Position, up);
            double needed = obstacle.Radius + settings.BodyRadius, distance = delta.Length;
            // Overlap is judged in the tangent plane only, so obstacles act as vertical cylinders.
            // For example, obstacle radius 0.3 plus body radius 0.5 needs 0.8, so at distance 0.5
            // the actor is pushed 0.3 out.
            if (distance >= needed) continue;
            // When exactly centred on an obstacle there is no direction, so an arbitrary tangent
            // is used.
            Vec3d outward = distance < 1e-9 ? MovementMath.AnyTangent(up) : delta / distance;
            position += outward * (needed - distance);
            // Only the speed into the obstacle is removed; speed along it or away from it is kept.
            double inward = Vec3d.Dot(tangential, outward);
            if (inward < 0) tangential -= outward * inward;
        }
        if (structures is not null) position = ResolveSolids(position, ref tangential);
        return position;
    }

    double Ground(Vec3d position, out bool onStructure)
    {
        double terrain = world.SurfaceRadius(position.Normalized());
        double floor = 0;
        // The structure floor counts only when TrySupport succeeds, given StepHeight, and the
        // floor lies above the terrain; otherwise the terrain radius is used.
        onStructure = structures is not null && structures.TrySupport(position, settings.StepHeight, out floor) && floor > terrain;
        return onStructure ? floor : terrain;
    }

    Vec3d ResolveSolids(Vec3d position, ref Vec3d tangential)
    {
        solids.Clear();
        // The query radius is BodyRadius + StandHeight, 2.5 m by default.
        structures!.Solids(position, settings.BodyRadius + settings.StandHeight, solids);
        for (int i = 0; i < solids.Count; i++)
        {
            MovementSolid solid = solids[i];
            // Up is recomputed for each solid because earlier pushes move the position.
            Vec3d up = position.Normalized();
            Vec3d relative = position - solid.Center;
            double height = Vec3d.Dot(relative, solid.AxisY);
            Vec3d half = solid.HalfExtents;
            // Height is the offset from the solid's centre along AxisY. A solid is skipped when
            // its top is no more than StepHeight above the feet, or when its bottom is above the
            // head at StandHeight. The negated comparisons also skip a NaN height.
            if (!(height + settings.StepHeight < half.Y) || !(height + settings.StandHeight > -half.Y)) continue;
            double localX = Vec3d.Dot(relative, solid.AxisX), localZ = Vec3d.Dot(relative, solid.AxisZ);
            // dx and dz are the offsets from the nearest point of the box footprint in local X and
            // Z. Both are zero when the position is inside the footprint.
            double dx = localX - Math.Max(-half.X, Math.Min(half.X, localX));
            double dz = localZ - Math.Max(-half.Z, Math.Min(half.Z, localZ));
            double distance = Math.Sqrt(dx * dx + dz * dz);
            if (distance >= settings.BodyRadius) continue;
            double nx, nz, depth;
            // Inside the footprint the push goes out through the nearer X or Z face, by that gap
            // plus the body radius. For example, half.X 1 and localX 0.8 give a gap of 0.2, and
            // half.Z 2 and localZ 0.5 give 1.5, so nx = 1 and depth = 0.7.
            if (distance > 1e-9) { nx = dx / distance; nz = dz / distance; depth = settings.BodyRadius - distance; }
            else if (half.X - Math.Abs(localX) <= half.Z - Math.Abs(localZ)) { nx = localX < 0 ? -1 : 1; nz = 0; depth = half.X - Math.Abs(localX) + settings.BodyRadius; }
            else { nx = 0; nz = localZ < 0 ? -1 : 1; depth = half.Z - Math.Abs(localZ) + settings.BodyRadius; }
            // The box normal is flattened onto the tangent plane. A normal parallel to up gives
            // zero, and the solid is skipped.
            Vec3d outward = MovementMath.TangentDirection(solid.AxisX * nx + solid.AxisZ * nz, up);
            if (outward.LengthSquared == 0) continue;
            position += outward * depth;
            double inward = Vec3d.Dot(tangential, outward);
            if (inward < 0) tangential -= outward * inward;
        }
        return position;
    }

    /// <summary>
    /// A NaN axis becomes 0, and every other value is clamped to [-1, 1].
    /// </summary>
    static float Sanitize(float axis) => float.IsNaN(axis) ? 0 : Math.Max(-1, Math.Min(1, axis));
    static bool IsFinite(Vec3d v) => !double.IsNaN(v.X) && !double.IsNaN(v.Y) && !double.IsNaN(v.Z)
        && !double.IsInfinity(v.X) && !double.IsInfinity(v.Y) && !double.IsInfinity(v.Z);
}
