/*
 * A non-negative, finite count of world hours; NaN, infinity and negative values are refused at
 * construction. Equality, hashing and ordering all follow the underlying double, so two values are
 * equal only when their hours match exactly.
 */
using System;

namespace forever.LiveState
{
    public readonly struct WorldTime : IEquatable<WorldTime>, IComparable<WorldTime>
    {
        public readonly double Hours;
        public WorldTime(double hours)
        {
            if (double.IsNaN(hours) || double.IsInfinity(hours) || hours < 0d) throw new ArgumentOutOfRangeException(nameof(hours));
            Hours = hours;
        }
        public bool Equals(WorldTime other) => Hours.Equals(other.Hours);
        public override bool Equals(object obj) => obj is WorldTime value && Equals(value);
        public override int GetHashCode() => Hours.GetHashCode();
        public int CompareTo(WorldTime other) => Hours.CompareTo(other.Hours);
    }
}
