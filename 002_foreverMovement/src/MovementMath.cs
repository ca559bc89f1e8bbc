using System;
using forever.Terrain;

namespace forever.Movement;

/// <summary>
/// Pure geometry shared by the world adapter and tests. The camera forward vector is computed
/// by rotating +Z with a unit quaternion.
/// </summary>
public static class MovementMath
{
    public static Vec3d CameraForward(double x, double y, double z, double w)
    {
        // The squared norm must be within 0.01 of 1.
        double square = x * x + y * y + z * z + w * w;
        // Zero length is the same off-unit failure as a wild magnitude: refuse both rather than
        // dividing by it, and fall back to +Z.
        if (double.IsNaN(square) || double.IsInfinity(square) || Math.Abs(square - 1) >= 0.01)
            return new Vec3d(0, 0, 1);

        var vector = new Vec3d(x, y, z);
        var forward = new Vec3d(0, 0, 1);
        Vec3d t = Vec3d.Cross(vector, forward) * 2;
        // Rotates +Z by the quaternion in cross-product form: the identity (0, 0, 0, 1) returns
        // (0, 0, 1).
        return forward + t * w + Vec3d.Cross(vector, t);
    }

    /// <summary>
    /// Removes the component along up, which must be unit length.
    /// </summary>
    public static Vec3d Tangent(Vec3d v, Vec3d up) => v - up * Vec3d.Dot(v, up);

    public static Vec3d TangentDirection(Vec3d v, Vec3d up)
    {
        Vec3d tangent = Tangent(v, up);
        double length = tangent.Length;
        // Below 1e-9 there is no usable direction.
        return length < 1e-9 ? Vec3d.Zero : tangent / length;
    }

    public static Vec3d AnyTangent(Vec3d up)
    {
        // The seed switches near the Y poles so the cross product stays well away from zero.
        Vec3d seed = Math.Abs(up.Y) < 0.9 ? new Vec3d(0, 1, 0) : new Vec3d(1, 0, 0);
        return Vec3d.Cross(seed, up).Normalized();
    }

    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
}
