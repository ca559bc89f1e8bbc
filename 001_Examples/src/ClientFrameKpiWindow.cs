/*
 * Gathers frame-time statistics for one report window. SampleRunningFrame stores bitmasks of held
 * buttons and active states, and RecordCompletedFrame credits them to the frame time it is handed.
 * Valid times go into a ring buffer capped at maxFrames for Percentile, while totals, spike counts
 * and the worst frame accumulate over every valid frame until Reset. WorstCounters is filled by
 * the caller. The Format methods render the data as semicolon-separated key=value text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// One KPI report window: valid frame times (the newest maxFrames kept for percentiles), the worst frame's
/// counters, and per-state and per-button frame counts, overall and for frames at or above spikeMs.
/// </summary>
public sealed class ClientFrameKpiWindow
{
    static readonly string[] ButtonNames = { "left", "right", "middle" };
    readonly string[] stateNames, counterNames;
    readonly int maxFrames;
    readonly float spikeMs;
    readonly List<float> window = new List<float>();
    /// <summary>
    /// State counts are indexed by bit position in the state mask; the button arrays cover bits 0
    /// to 2, matching ButtonNames.
    /// </summary>
    readonly int[] stateFrames, stateSpikes, buttonFrames = new int[3], buttonSpikes = new int[3];
    /// <summary>
    /// next is the ring slot to overwrite once the window is full; worstFrameId stays -1 until a
    /// valid frame is recorded.
    /// </summary>
    int next, runningButtons, runningStates, worstButtons, worstStates, worstFrameId = -1, spikes;

    public ClientFrameKpiWindow(string[] stateNames, string[] counterNames, int maxFrames, float spikeMs)
    {
        this.stateNames = stateNames;
        this.counterNames = counterNames;
        this.maxFrames = maxFrames;
        this.spikeMs = spikeMs;
        stateFrames = new int[stateNames.Length];
        stateSpikes = new int[stateNames.Length];
        WorstCounters = new double[counterNames.Length];
    }

    public double[] WorstCounters { get; }
    public int Frames { get; private set; }
    public int InvalidFrames { get; private set; }
    public double SumMs { get; private set; }
    public double MaxMs { get; private set; }

    public static bool IsValidFrameMs(float ms) => !float.IsNaN(ms) && !float.IsInfinity(ms) && ms > 0f;

    /// <summary>The held buttons and state flags of the frame now running; they belong to the next completed frame.</summary>
    public void SampleRunningFrame(int buttons, int states)
    {
        runningButtons = buttons;
        runningStates = states;
    }

    /// <summary>Adds a completed frame; true when it is the window's new worst frame.</summary>
    public bool RecordCompletedFrame(int frameId, float ms)
    {
        // Invalid times are only counted; they leave the window, totals and worst frame untouched.
        if (!IsValidFrameMs(ms)) { InvalidFrames++; return false; }
        // Ring buffer example with maxFrames 3: after a, b and c, frame d overwrites a (next 0→1)
        // and e overwrites b, so Percentile always sees the newest three.
        if (window.Count < maxFrames) window.Add(ms);
        else { window[next] = ms; next = (next + 1) % maxFrames; }
        Frames++;
        SumMs += ms;
        bool spike = ms >= spikeMs;
        if (spike) spikes++;
        // Bit i counts for stateNames[i]; set bits beyond the names are ignored.
        for (int i = 0; i < stateNames.Length; i++)
            if ((runningStates & (1 << i)) != 0) { stateFrames[i]++; if (spike) stateSpikes[i]++; }
        for (int i = 0; i < 3; i++)
            if ((runningButtons & (1 << i)) != 0) { buttonFrames[i]++; if (spike) buttonSpikes[i]++; }
        // The comparison is strict, so a tie keeps the earlier worst frame. MaxMs starts at 0 and
        // valid times are positive, so the first valid frame always becomes the worst.
        if (ms <= MaxMs) return false;
        MaxMs = ms;
        worstFrameId = frameId;
        worstButtons = runningButtons;
        worstStates = runningStates;
        return true;
    }

    /// <summary>Nearest-rank percentile of the kept frames; 0 when empty.</summary>
    public double Percentile(double percentile)
    {
        if (window.Count == 0) return 0;
        var sorted = window.ToArray();
        Array.Sort(sorted);
        // The percentile is a fraction. With 10 frames, 0.95 gives ceil(9.5)-1 = index 9, the
        // largest, and 0.5 gives index 4. Values outside 0..1 are clamped to the first or last
        // element.
        return sorted[Math.Max(0, Math.Min(sorted.Length - 1, (int)Math.Ceiling(percentile * sorted.Length) - 1))];
    }

    public void Reset()
    {
        window.Clear();
        Array.Clear(WorstCounters, 0, WorstCounters.Length);
        Array.Clear(stateFrames, 0, stateFrames.Length);
        Array.Clear(stateSpikes, 0, stateSpikes.Length);
        Array.Clear(buttonFrames, 0, 3);
        Array.Clear(buttonSpikes, 0, 3);
        // The running button and state masks are not cleared, so they still apply to the next
        // completed frame.
        next = Frames = InvalidFrames = spikes = worstButtons = worstStates = 0;
        worstFrameId = -1;
        SumMs = MaxMs = 0;
    }

    public string FormatInputSummary()
    {
        var text = new StringBuilder(FormattableString.Invariant($"frames={Frames};spikes={spikes};invalid={InvalidFrames}"));
        for (int i = 0; i < 3; i++)
            if (buttonFrames[i] > 0) text.Append(';').Append(ButtonNames[i]).Append('=').Append(buttonFrames[i]).Append('/').Append(buttonSpikes[i]);
        for (int i = 0; i < stateNames.Length; i++)
            if (stateFrames[i] > 0) text.Append(';').Append(stateNames[i]).Append('=').Append(stateFrames[i]).Append('/').Append(stateSpikes[i]);
        return text.ToString();
    }

    public string FormatSpikeContext(string extra)
    {
        // "none" until a valid frame has been recorded since construction or Reset.
        if (worstFrameId < 0) return "none";
        var text = new StringBuilder(FormattableString.Invariant($"frameId={worstFrameId};ms={MaxMs:0.00};states={Names(stateNames, worstStates)};buttons={Names(ButtonNames, worstButtons)}"));
        for (int i = 0; i < counterNames.Length; i++)
            if (WorstCounters[i] != 0) text.Append(';').Append(counterNames[i]).Append('=').Append(WorstCounters[i].ToString("0.##", CultureInfo.InvariantCulture));
        if (!string.IsNullOrEmpty(extra)) text.Append(';').Append(extra);
        return text.ToString();
    }

    static string Names(string[] names, int mask)
    {
        var set = new List<string>();
        for (int i = 0; i < names.Length; i++) if ((mask & (1 << i)) != 0) set.Add(names[i]);
        // For example, mask 0b101 over the button names gives "left|middle", and an empty mask
        // gives "-".
        return set.Count == 0 ? "-" : string.Join("|", set);
    }

    /// <summary>Appends "key=value" lines while the payload stays within maxBytes (UTF-8); a value that does not
    /// fit becomes "key=omitted". Returns how many were replaced.</summary>
    public static int AppendOptionalLines(StringBuilder payload, int maxBytes, string[] keys, string[] values)
    {
        int omitted = 0;
        for (int i = 0; i < keys.Length; i++)
        {
            string line = keys[i] + "=" + (values[i] ?? "").Replace('\n', ' ') + "\n";
            // The whole payload is measured again for every line. Newlines in values become spaces
            // so that each value stays on one line. The replacement "omitted" line is appended
            // without a size check.
            if (Encoding.UTF8.GetByteCount(payload.ToString()) + Encoding.UTF8.GetByteCount(line) > maxBytes)
            {
                line = keys[i] + "=omitted\n";
                omitted++;
            }
            payload.Append(line);
        }
        return omitted;
    }
}
