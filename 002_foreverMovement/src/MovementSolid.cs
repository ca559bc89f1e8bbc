/*
 * Holds an oriented box as a centre, three local axes and half extents, and builds one standing on
 * a given up direction. TryUpright checks its inputs, yaws the local frame about +Y, then applies
 * the shortest-arc rotation taking +Y onto the normalised up vector. It returns false rather than
 * a usable solid when inputs are non-finite or degenerate, or when up points straight down.
 */
using System;
using forever.Terrain;

namespace forever.Movement;

/// <summary>
/// Oriented convex surface supplied by gameplay structures. The movement layer owns collision and
/// support queries; ownership and block mutation never cross this boundary.
/// </summary>
public readonly struct MovementSolid
{
    public MovementSolid(Vec3d center, Vec3d axisX, Vec3d axisY, Vec3d axisZ, Vec3d halfExtents)
    {
        Center = center;
        AxisX = axisX;
        AxisY = axisY;
        AxisZ = axisZ;
        HalfExtents = halfExtents;
    }

    public Vec3d Center { get; }
    public Vec3d AxisX { get; }
    public Vec3d AxisY { get; }
    public Vec3d AxisZ { get; }
    public Vec3d HalfExtents { get; }
    /// <summary>
    /// The distance from centre to a corner, so this sphere encloses the box; size (2,2,2) gives
    /// half extents (1,1,1) and radius √3 ≈ 1.73.
    /// </summary>
    public double BoundingRadius => HalfExtents.Length;

    /// <summary>
    /// Builds an orthonormal local basis that stands a box on <paramref name="up"/>.
    /// </summary>
    public static bool TryUpright(Vec3d origin, Vec3d up, double yawDegrees, Vec3d localCenter, Vec3d size, out MovementSolid solid)
    {
        solid = default;
        if (!Finite(origin) || !Finite(up) || !Finite(localCenter) || !Finite(size) ||
            double.IsNaN(yawDegrees) || double.IsInfinity(yawDegrees) || size.X <= 0 || size.Y <= 0 || size.Z <= 0 ||
            up.LengthSquared <= 1.0e-12) return false;
        var u = up.Normalized();
        var denominator = 1.0 + u.Y;
        if (denominator <= 1.0e-9) return false;     // No finite shortest-arc quaternion at -Y.
        // Cross product of +Y with u: the shortest-arc axis scaled by the sine of the tilt.
        var q = new Vec3d(u.Z, 0, -u.X);
        // Half the yaw angle, so 1-2s² and 2sc below are cos and sin of the full yaw; at 90
        // degrees s=c=√½ and (1,0,0) maps to (0,0,-1).
        var radians = yawDegrees * Math.PI / 360.0;
        var s = Math.Sin(radians);
        var c = Math.Cos(radians);
        // Rodrigues form with denominator 1+cos, which maps +Y exactly onto u.
        Vec3d Rotate(Vec3d v)
        {
            var cross = Vec3d.Cross(q, v);
            return v + cross + Vec3d.Cross(q, cross) / denominator;
        }
        Vec3d RotateYaw(Vec3d v) => new(v.X * (1 - 2 * s * s) + v.Z * 2 * s * c, v.Y,
            -v.X * 2 * s * c + v.Z * (1 - 2 * s * s));
        // Yaw comes first while the frame is still upright, so it turns the box about its own up
        // axis.
        var transport = Rotate(RotateYaw(new Vec3d(1, 0, 0)));
        var surface = Rotate(new Vec3d(0, 1, 0));
        var side = Rotate(RotateYaw(new Vec3d(0, 0, 1)));
        var centre = origin + Rotate(RotateYaw(localCenter));
        solid = new(centre, transport, surface, side, size * 0.5);
        return Finite(centre) && Finite(transport) && Finite(side);
    }

    private static bool Finite(Vec3d v) => !double.IsNaN(v.X) && !double.IsNaN(v.Y) && !double.IsNaN(v.Z) &&
                                           !double.IsInfinity(v.X) && !double.IsInfinity(v.Y) && !double.IsInfinity(v.Z);
}
