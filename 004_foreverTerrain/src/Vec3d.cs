/*
 * Value-type 3-vector of doubles with the arithmetic the terrain code uses: length, normalisation,
 * dot and cross products, an angle between vectors, component-wise operators and value equality.
 * Every operation returns a new vector and never changes an existing one.
 */
using System;

namespace forever.Terrain
{
    /// <summary>Immutable double-precision 3-vector.</summary>
    public readonly struct Vec3d : IEquatable<Vec3d>
    {
        public readonly double X, Y, Z;

        public Vec3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vec3d Zero => default;
        public static Vec3d UnitY => new Vec3d(0.0, 1.0, 0.0);

        /// <summary>
        /// Squared length skips the square root, so comparing distances by it is cheaper; (3, 4, 0)
        /// gives 25 here and 5 from Length.
        /// </summary>
        public double LengthSquared => X * X + Y * Y + Z * Z;
        public double Length => Math.Sqrt(LengthSquared);

        /// <summary>Unit vector in the same direction; the zero vector stays zero.</summary>
        public Vec3d Normalized()
        {
            double length = Length;
            // The check keeps a zero vector from being divided by zero, which would give NaN
            // components.
            return length > 0.0 ? this / length : Zero;
        }

        public static double Dot(Vec3d a, Vec3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>
        /// Right-handed: Cross((1,0,0), (0,1,0)) is (0,0,1), and swapping the arguments flips the
        /// sign.
        /// </summary>
        public static Vec3d Cross(Vec3d a, Vec3d b) =>
            new Vec3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        /// <summary>Angle in radians; atan2 keeps it exact near 0 and π, where acos loses precision.</summary>
        public static double Angle(Vec3d a, Vec3d b) => Math.Atan2(Cross(a, b).Length, Dot(a, b));

        public static Vec3d operator +(Vec3d a, Vec3d b) => new Vec3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3d operator -(Vec3d a, Vec3d b) => new Vec3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3d operator -(Vec3d v) => new Vec3d(-v.X, -v.Y, -v.Z);
        public static Vec3d operator *(Vec3d v, double s) => new Vec3d(v.X * s, v.Y * s, v.Z * s);
        public static Vec3d operator /(Vec3d v, double s) => new Vec3d(v.X / s, v.Y / s, v.Z / s);

        /// <summary>
        /// double.Equals counts NaN equal to NaN, unlike ==, so Equals stays consistent with
        /// GetHashCode for any components.
        /// </summary>
        public bool Equals(Vec3d other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        public override bool Equals(object obj) => obj is Vec3d other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        /// <summary>
        /// Invariant formatting writes a dot as the decimal separator whatever the current culture.
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z})");
    }
}
