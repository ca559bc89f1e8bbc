/*
 * Splits a run of per-source instance counts into submission calls of at most a given capacity.
 * Plan records segments that map each source range to a slot in a target call. Copy then replays
 * those segments with Array.Copy, so it must receive the segments from the matching Plan and
 * target arrays at least as long as each targetCounts entry. SameSequence compares two lists by
 * reference identity.
 */
using System;
using System.Collections.Generic;

namespace forever.Terrain;

/// <summary>
/// Conserves instances across the hardware instanced-paint call limit. Gathering never changes
/// their order, which keeps identical vegetation bit-identical across backends and regroupings.
/// </summary>
public static class VegetationSubmissionPacking
{
    public const int MaxInstancesPerCall = 1023;

    /// <summary>Builds reusable logical segments and their exact submission calls.</summary>
    public static int Plan(IReadOnlyList<int> counts, int capacity,
        List<Segment> segments, List<int> targetCounts)
    {
        if (capacity <= 0 || capacity > MaxInstancesPerCall)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        segments.Clear();
        targetCounts.Clear();
        // Target starts at -1 with a full count, so the first instance opens target 0. An empty
        // list or all-zero counts opens no call and returns 0.
        int target = -1;
        int targetCount = capacity;
        for (int source = 0; source < counts.Count; source++)
        {
            int remaining = counts[source];
            if (remaining < 0) throw new ArgumentOutOfRangeException(nameof(counts));
            int copied = 0;
            while (copied < remaining)
            {
                if (targetCount == capacity)
                {
                    target++;
                    targetCount = 0;
                    targetCounts.Add(0);
                }

                // With counts [1500, 600] and capacity 1023, the segments fill targets 0 and 1
                // with 1023 each and target 2 with 54, and the method returns 3.
                int count = Math.Min(capacity - targetCount, remaining - copied);
                segments.Add(new Segment(source, copied, target, targetCount, count));
                copied += count;
                targetCount += count;
                // Written on every step, so a partly filled last call still reports its exact
                // count.
                targetCounts[target] = targetCount;
            }
        }

        return targetCounts.Count;
    }

    public static void Copy<T>(IReadOnlyList<T[]> sources, List<Segment> segments,
        IReadOnlyList<T[]> targets)
    {
        foreach (Segment segment in segments) Array.Copy(
            sources[segment.Source], segment.SourceStart,
            targets[segment.Target], segment.TargetStart, segment.Count);
    }

    public static bool SameSequence<T>(List<T> a, List<T> b) where T : class
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++) if (!ReferenceEquals(a[i], b[i])) return false;
        return true;
    }

    public readonly struct Segment
    {
        public readonly int Source;
        public readonly int SourceStart;
        public readonly int Target;
        public readonly int TargetStart;
        public readonly int Count;

        public Segment(int source, int sourceStart, int target, int targetStart, int count)
        {
            Source = source;
            SourceStart = sourceStart;
            Target = target;
            TargetStart = targetStart;
            Count = count;
        }
    }
}
