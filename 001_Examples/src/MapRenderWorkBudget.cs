using System;
using System.Threading;
using forever.RuntimeSupport;

/// <summary>The cancellable world-map render state owned by MapTerrainPanel.</summary>
public sealed class MapRenderWorkBudget
{
    /// <summary>Persistent biome/height textures settle here after pan and zoom stops.</summary>
    public const int DetailSize = 256;
    /// <summary>Explicit low-cost preview used only while panning or zooming.</summary>
    public const int InteractionSize = 64;
    /// <summary>A fast drag may refresh the preview briefly; this bounds retained-pixel work.</summary>
    public const float InteractionInterval = 0.25f;
    public const float SettleSeconds = 0.15f;

    /// <summary>
    /// Negative infinity means nothing counts as interacting before the first motion.
    /// </summary>
    float lastMotion = float.NegativeInfinity;
    float nextSample;
    int lastSampleSize;
    int lastRepaint = -1;
    double lastProjection = double.NegativeInfinity;
    double nextProjection;

    /// <summary>At most 30 Hz projection scheduling.</summary>
    public bool ProjectionDue(double now) => now > lastProjection && now >= nextProjection;

    public void RecordProjection(double now)
    {
        // Advances from the previous deadline to keep a steady 30 Hz. If it has fallen 1/15 s
        // behind, it restarts from now instead of bursting. For example, a deadline of 1.000 at
        // now 1.010 gives 1.033, while now 1.2 gives 1.233.
        nextProjection = (now - nextProjection >= 1.0 / 15.0 ? now : nextProjection) + 1.0 / 30.0;
        lastProjection = now;
    }

    public void ObserveMotion(float now, bool moving)
    {
        if (moving) lastMotion = now;
    }

    public bool IsInteracting(float now) => now - lastMotion < SettleSeconds;

    public int SampleSize(float now) => IsInteracting(now) ? InteractionSize : DetailSize;

    /// <summary>
    /// Returns true and updates timing when a new caller-owned task can start.
    /// Samples are throttled to <see cref="InteractionInterval"/>, except the first settled
    /// sample after an interaction preview, which starts at once.
    /// </summary>
    public bool TryStartSample(float now, bool pending, bool dirty, int displayedSize)
    {
        if (pending || !dirty) return false;
        // The throttle is skipped only for the first detail sample after an interaction-size
        // preview. Every other start waits for nextSample.
        if (IsInteracting(now) || displayedSize != InteractionSize
            || lastSampleSize != InteractionSize)
        {
            if (now < nextSample) return false;
        }
        lastSampleSize = SampleSize(now);
        nextSample = now + InteractionInterval;
        return true;
    }

    /// <returns>True at most once for a frame.</returns>
    public bool TryRepaint(int frame, bool repaint)
    {
        if (!repaint || frame == lastRepaint) return false;
        lastRepaint = frame;
        return true;
    }

    /// <summary>The projection texture size, capped lower while interacting.</summary>
    public int ProjectionSize(float now, float displayedSize)
    {
        int limit = IsInteracting(now) ? 384 : 768;
        return Math.Min(limit, MapInteractionBudget.ProjectionSize(displayedSize));
    }

    /// <summary>Pure sample, cancellable on every row, executed by a caller-owned task.</summary>
    public static T[] Sample<T>(int size, CancellationToken cancellation, Func<int, int, T> sample)
    {
        var output = new T[size * size];
        for (int v = 0; v < size; v++)
        {
            // Cancellation is checked once per row, so at most one row of calls (256 at detail
            // size) runs after a cancel. The output is row-major, v * size + u.
            cancellation.ThrowIfCancellationRequested();
            for (int u = 0; u < size; u++) output[v * size + u] = sample(u, v);
        }
        return output;
    }
}
