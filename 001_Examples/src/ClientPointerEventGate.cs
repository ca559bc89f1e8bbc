/// <summary>
/// Per-frame GUI drag statistics. No GUI drag dispatch in this client passes through the gate, so every
/// frame reads as without gated drags.
/// </summary>
public static class ClientPointerEventGate
{
    public struct FrameStats
    {
        public long Drags, Dropped, Leaks;
        public double CycleMs, DispatchMs;
    }

    public static FrameStats ForFrame(int frame) => default;
}
