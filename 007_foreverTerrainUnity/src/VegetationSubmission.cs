/*
 * Declares a struct of 64-bit tallies for vegetation submission: frames drawn, coalesced or
 * probe-blocked, batches submitted, culled, coalesced or repacked, skips by reason, and
 * local-light queries. Also declares an enum with two explicitly numbered modes, legacy and
 * coalesced-visible.
 */
namespace forever.Terrain.Unity
{
    public struct VegetationSubmissionCounters
    {
        public long DrawFrames;
        public long CoalescedFrames;
        public long ProbeBlockedFrames;
        public long SubmittedBatches;
        public long FrustumCulledBatches;
        public long InstancedDrawCalls;
        public long CoalescedSourceBatches;
        public long CoalescedBatches;
        public long RepackedBuckets;
        public long SkippedClimate;
        public long SkippedTransparent;
        public long SkippedShadowOutsideView;
        public long SkippedLocalLight;
        public long SkippedSingle;
        public long LocalLightQueries;
        public long LocalLightsSeen;
    }

    public enum VegetationSubmissionMode
    {
        Legacy = 0,
        CoalescedVisible = 1,
    }
}
