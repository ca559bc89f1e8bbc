/// <summary>
/// Maps the server's sample times onto the local clock. The offset follows the least delayed
/// sample at once and later, slower arrivals only slowly, so jitter does not shake playback.
/// </summary>
public sealed class SnapshotPlaybackClock
{
    private const double Follow = 0.02;
    private double offset;

    public bool IsInitialized { get; private set; }

    public void Reset() { IsInitialized = false; offset = 0; }

    public void Observe(double sampleTime, double receivedAt)
    {
        double observed = receivedAt - sampleTime;
        if (!IsInitialized || observed < offset) offset = observed;
        else offset += (observed - offset) * Follow;
        IsInitialized = true;
    }

    /// <summary>The source time to show now, <paramref name="delay"/> seconds behind.</summary>
    public double RenderTime(double now, float delay) => now - offset - delay;
}
