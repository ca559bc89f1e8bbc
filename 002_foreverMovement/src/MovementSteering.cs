using System;
using forever.Terrain;

namespace forever.Movement;

/// <summary>
/// Steer the character toward a point on the sphere surface by producing the input that walks
/// it there.
/// </summary>
public static class MovementSteering
{
    /// <param name="position">Where the character is now.</param>
    /// <param name="target">The surface point it is being walked toward.</param>
    /// <param name="arriveRadius">Horizontal distance within which the walk is considered done, in metres.
    /// Zero disables the slow-down on approach.</param>
    /// <param name="tick">The application tick this input is for.</param>
    /// <param name="arrived">True when the character is already there (stop, no direction).</param>
    public static MovementInput Toward(Vec3d position, Vec3d target, double arriveRadius, long tick,
        out bool arrived)
    {
        Vec3d up = position.Normalized();
        Vec3d tangential = MovementMath.Tangent(target - position, up);
        double remaining = tangential.Length;
        // Distance is measured in the tangent plane only, so a height difference never prevents
        // arrival.
        arrived = remaining <= arriveRadius;
        // On arrival both axes are zero, and the camera is set to an arbitrary tangent so it is
        // non-zero.
        if (arrived) return new MovementInput { Tick = tick, CameraForward = MovementMath.AnyTangent(up) };
        // Slow down within four arrive radii of the target, but never below a quarter of full input.
        double speedNormaliser = arriveRadius > 0 ? Math.Min(1, remaining / (arriveRadius * 4)) : 1;
        // Example: a radius of 1 with 2 m left gives forward 0.5. Here remaining exceeds
        // arriveRadius, so it is non-zero for a non-negative radius.
        return new MovementInput
        {
            Tick = tick,
            Forward = (float)Math.Max(0.25, speedNormaliser),
            CameraForward = tangential / remaining
        };
    }
}
