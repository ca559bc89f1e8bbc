using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace forever.Goap.Hosting;

/// <summary>
/// A bounded-memory view of command rejections, read off cumulative
/// metrics reports. For a reason that was also present in the previous
/// report, its cost is latest minus previous; a reason seen for the
/// first time, or whose counter went down, counts its whole value. A
/// reason that stops arriving is forgotten. Only reasons with a
/// positive cost make up the window, and cost is per report.
/// </summary>
public sealed class RejectReasonWindow
{
    public const string MetricPrefix = "reject:";

    private readonly int top;
    /// <summary>
    /// The last cumulative value per reason, kept only for reasons present in the latest report.
    /// </summary>
    private readonly Dictionary<string, double> previous = new(StringComparer.Ordinal);
    private readonly HashSet<string> seen = new(StringComparer.Ordinal);
    /// <summary>
    /// Reused across reports; it is needed because previous cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private readonly List<string> stale = new();
    private readonly List<KeyValuePair<string, long>> window = new();

    /// <param name="top">Reasons named on the line; the rest are <see cref="Other"/>.</param>
    public RejectReasonWindow(int top = 5) => this.top = Math.Max(1, top);

    /// <summary>Commands the bounded reasons account for.</summary>
    public long WindowTotal { get; private set; }
    /// <summary>Commands in the reasons not named on the line.</summary>
    public long Other { get; private set; }
    /// <summary>Distinct reasons present this window, named or not.</summary>
    public int Reasons => window.Count;
    /// <summary>The biggest reasons by cost, at most <c>top</c> of them.</summary>
    public IReadOnlyList<KeyValuePair<string, long>> Top =>
        window.Count <= top ? window : window.GetRange(0, top);

    /// <summary>
    /// Read one metrics report whole; its window replaces the previous one.
    /// </summary>
    public void Update(IReadOnlyDictionary<string, double> hostMetrics)
    {
        // Only previous carries over between reports; everything else is rebuilt.
        window.Clear();
        seen.Clear();
        WindowTotal = 0;
        foreach (var metric in hostMetrics)
        {
            if (!metric.Key.StartsWith(MetricPrefix, StringComparison.Ordinal)) continue;
            string reason = metric.Key.Substring(MetricPrefix.Length);
            seen.Add(reason);
            double value = metric.Value;
            // Previous 40 and now 55 gives 15. A counter that fell to 7 counts 7, and a new reason
            // at 12 counts 12.
            double delta = previous.TryGetValue(reason, out double last) && value >= last
                ? value - last
                : value;
            previous[reason] = value;
            // A delta that rounds to zero leaves the reason out of the window, out of Reasons and
            // out of the total.
            long count = (long)Math.Round(delta);
            if (count <= 0) continue;
            window.Add(new KeyValuePair<string, long>(reason, count));
            WindowTotal += count;
        }
        stale.Clear();
        foreach (var seenBefore in previous.Keys)
            if (!seen.Contains(seenBefore)) stale.Add(seenBefore);
        // A reason missing from one report is forgotten, so when it returns its whole value counts
        // again.
        foreach (string noLonger in stale) previous.Remove(noLonger);

        // Cost descending, ties broken by the reason, so one input is
        // always one line — and the cut between Top and Other is one
        // value, never an order the comparer was free to choose on a tie.
        window.Sort((a, b) => b.Value != a.Value
            ? b.Value.CompareTo(a.Value)
            : string.CompareOrdinal(a.Key, b.Key));
        // With costs 9, 5 and 3 and top 2, named is 14 and Other is 3.
        long namedTotal = 0;
        for (int i = 0; i < window.Count && i < top; i++) namedTotal += window[i].Value;
        Other = WindowTotal - namedTotal;
    }

    /// <summary>
    /// Appends <c>rejectReasons=window:</c> with the total, then the
    /// named reasons and the rest as <c>other</c>, each with its rate
    /// per second over <paramref name="seconds"/>.
    /// </summary>
    public void AppendTo(StringBuilder text, double seconds)
    {
        text.Append("rejectReasons=window:").Append(WindowTotal.ToString(CultureInfo.InvariantCulture));
        int named = Math.Min(top, window.Count);
        for (int i = 0; i < named; i++)
        {
            // The total is followed by ',' before the first named reason and by ';' between the
            // rest.
            text.Append(i == 0 ? ',' : ';');
            AppendKey(text, window[i].Key);
            AppendCount(text.Append('='), window[i].Value, seconds);
        }
        // other is always written, even when it is zero.
        AppendCount(text.Append(",other:"), Other, seconds);
    }

    private static void AppendCount(StringBuilder text, long count, double seconds)
    {
        // 30 over 10 seconds reads 30(3.00/s); a non-positive span gives a rate of 0.
        text.Append(count.ToString(CultureInfo.InvariantCulture))
            .Append('(')
            .Append((seconds > 0 ? count / seconds : 0).ToString("0.00", CultureInfo.InvariantCulture))
            .Append("/s)");
    }

    /// <summary>
    /// ASCII letters, digits and <c>_ : . -</c> pass through unchanged;
    /// any other character is replaced by an underscore, so no character
    /// of a report becomes terminal control noise.
    /// </summary>
    private static void AppendKey(StringBuilder text, string key)
    {
        // A metric named exactly by the prefix leaves an empty reason.
        if (key.Length == 0)
        {
            text.Append("unspecified");
            return;
        }
        // The check below 128 keeps non-ASCII letters and digits, which IsLetterOrDigit accepts,
        // out of the output.
        foreach (char symbol in key)
            text.Append(symbol < 128 && (char.IsLetterOrDigit(symbol)
                || symbol == '_' || symbol == ':' || symbol == '.' || symbol == '-')
                ? symbol : '_');
    }
}
