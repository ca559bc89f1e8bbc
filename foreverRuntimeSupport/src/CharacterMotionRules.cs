using System;

namespace forever.RuntimeSupport;

/// <summary>
/// Posture, roll and swim rules shared by the movement solver and the client character controller.
/// </summary>
public static class CharacterMotionRules
{
    /// <summary>Swimming starts this deep (times the stand height) and ends above the lower value.</summary>
    const float SwimEnterDepth = 0.6f, SwimLeaveDepth = 0.4f;
    const float RollMinInput = 0.1f;

    /// <summary>
    /// Prone toggles on the ground; a crouch press crouches and its release stands; a jump on the
    /// ground stands a crouch up. Prone is left only by prone or crouch. Swimming and flying are kept.
    /// </summary>
    public static CharacterPosture NextGroundPosture(CharacterPosture current, bool crouchPressed, bool crouchReleased,
        bool prone, bool jump, bool grounded)
    {
        if (current is CharacterPosture.Swimming or CharacterPosture.Flying) return current;
        if (prone && grounded) return current == CharacterPosture.Prone ? CharacterPosture.Standing : CharacterPosture.Prone;
        if (crouchPressed) return CharacterPosture.Crouching;
        if (crouchReleased && current == CharacterPosture.Crouching) return CharacterPosture.Standing;
        if (jump && grounded && current == CharacterPosture.Crouching) return CharacterPosture.Standing;
        return current;
    }

    public static float Countdown(float remaining, float deltaTime) => Math.Max(0f, remaining - deltaTime);

    public static bool CanStartRoll(CharacterPosture posture, bool grounded, float rollRemaining, float rollCooldown,
        float inputMagnitude) =>
        posture == CharacterPosture.Standing && grounded && rollRemaining <= 0 && rollCooldown <= 0
        && inputMagnitude > RollMinInput;

    /// <summary>Fraction of the gap an exponential approach closes in deltaTime.</summary>
    public static float Blend(float sharpness, float deltaTime) => 1f - MathF.Exp(-sharpness * deltaTime);

    /// <summary>The roll pushes until only the recovery time is left.</summary>
    public static bool RollPropelling(float rollRemaining, float recoveryDuration) => rollRemaining > recoveryDuration;

    public static bool JumpAllowed(CharacterPosture posture) =>
        posture is CharacterPosture.Standing or CharacterPosture.Crouching;

    /// <summary>
    /// Limits an upward speed so the feet rise no higher than half the stand height below the
    /// surface within deltaTime. Sinking passes unchanged.
    /// </summary>
    public static float ClampSwimRise(float speed, float depth, float standHeight, float deltaTime)
    {
        if (speed <= 0 || !(deltaTime > 0)) return speed;
        return Math.Min(speed, Math.Max(0f, (depth - 0.5f * standHeight) / deltaTime));
    }

    /// <summary>
    /// Any water column will do; the feet depth decides, with a lower bar to stay swimming than to
    /// start.
    /// </summary>
    public static bool ShouldSwim(bool swimming, float submersion, float standHeight, float footImmersion) =>
        footImmersion > 0 && submersion > (swimming ? SwimLeaveDepth : SwimEnterDepth) * standHeight;

    /// <summary>Prone is the smallest shape, then crouching; every other posture uses the full height.</summary>
    public static int ShapeRank(CharacterPosture posture) =>
        posture == CharacterPosture.Prone ? 0 : posture == CharacterPosture.Crouching ? 1 : 2;

    /// <summary>
    /// How far to raise an overlap probe so a capsule grown from oldRadius to newRadius does not
    /// touch the slope it stands on (upDot = ground normal · character up).
    /// </summary>
    public static float GrowthClearance(float oldRadius, float newRadius, float upDot)
    {
        float cos = Math.Clamp(upDot, 0.05f, 1f);
        return Math.Max(0f, newRadius - oldRadius) * (1f - cos) / cos + 0.01f;
    }
}
