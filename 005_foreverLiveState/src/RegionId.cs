/*
 * Gives regions value identity and a sort order through their chunk keys, and adds the
 * bounds-checked byte reader used when decoding live-state frames.
 */
using System;
using forever.Terrain;

namespace forever.LiveState;

public readonly partial struct RegionId
{
    /// <summary>Canonical chunk key text; empty for the default region.</summary>
    public string Id => IsEmpty ? string.Empty : Key.Id;
    public bool Equals(RegionId other) => Key.Equals(other.Key);
    public override int GetHashCode() => Key.GetHashCode();
    /// <summary>Face, then depth, then path: the order RegionLayout.All yields.</summary>
    public int CompareTo(RegionId other)
    {
        int order = Key.Face.CompareTo(other.Key.Face);
        if (order == 0) order = Key.Depth.CompareTo(other.Key.Depth);
        return order != 0 ? order : Key.Path.CompareTo(other.Key.Path);
    }
}

public static partial class LiveStateCodec
{
    ref partial struct Reader
    {
        ReadOnlySpan<byte> Take(int count)
        {
            // Written as a subtraction so position + count cannot overflow: a length of 10,
            // position 8 and count 4 give 2 < 4 and throw.
            if (count < 0 || data.Length - position < count) throw new FrameFormatException("payload_truncated");
            var span = data.Slice(position, count);
            position += count;
            return span;
        }
        /// <summary>
        /// Called after the last field, so an over-long payload is refused rather than ignored.
        /// </summary>
        public void End() { if (position != data.Length) throw new FrameFormatException("payload_trailing_bytes"); }
    }
}
