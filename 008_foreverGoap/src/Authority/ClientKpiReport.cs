/*
 * Turns a client's line-based key=value performance report into a bounded record and back into
 * JSON. Decode limits the raw body, Parse caps the text again, reads known keys into properties,
 * clamps every number into a fixed range and shortens every text field, and ToJson writes the
 * fields out with rounded numbers. Unknown keys and lines without a key are ignored, and a later
 * duplicate key overwrites an earlier one.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Text;

namespace forever.Goap.Authority;

/// One client-submitted performance summary. Text fields are bounded and
/// invalid numbers become 0. Optional diagnostic fields are nullable so an
/// absent measurement never becomes a misleading real zero.
public sealed class ClientKpiReport
{
    /// <summary>
    /// Used as a byte limit in Decode and as a character limit in Parse.
    /// </summary>
    public const int MaxPayloadChars = 4096;
    public const int MaxDiagnosticChars = 1000;
    /// <summary>
    /// Ten 365-day years in seconds, 315,360,000; larger uptimes clamp to it.
    /// </summary>
    public const double MaxUptimeSeconds = 10.0 * 365.0 * 24.0 * 60.0 * 60.0;
    /// <summary>
    /// A new random id per instance; Parse never reads one from the payload.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string PlayerName { get; set; } = "";
    /// <summary>
    /// Defaults to the time of construction; Parse overwrites it with the time it is given.
    /// </summary>
    public DateTime ReportedAtUtc { get; set; } = DateTime.UtcNow;
    public string ClientVersion { get; set; } = "";
    public int NetcodeVersion { get; set; }
    public string Platform { get; set; } = "";
    public string ProcessorType { get; set; } = "";
    public string GraphicsDevice { get; set; } = "";
    public string OperatingSystem { get; set; } = "";
    public string Resolution { get; set; } = "";
    public string QualityLevel { get; set; } = "";
    public string Sections { get; set; } = "";
    public double WindowSeconds { get; set; }
    public double FpsAvg { get; set; }
    public double FrameAvgMs { get; set; }
    public double FrameP95Ms { get; set; }
    public double FrameMaxMs { get; set; }
    public double GcAllocKbPerFrame { get; set; }
    public double ManagedMemoryMb { get; set; }
    public double ProcessMemoryMb { get; set; }
    public int SystemMemoryMb { get; set; }
    public int ProcessorCount { get; set; }
    public int ProcessorMhz { get; set; }
    public int GraphicsMemoryMb { get; set; }
    /// <summary>
    /// Null when the key was missing or its value did not parse.
    /// </summary>
    public double? FrameP50Ms { get; set; }
    public double? FrameP99Ms { get; set; }
    public double? ClientUptimeSeconds { get; set; }
    public string InputSummary { get; set; } = "";
    public string SpikeContext { get; set; } = "";

    /// Client bodies are bounded before every consumer sees them. An
    /// oversized body is cut back to its last complete line.
    public static string Decode(byte[] data)
    {
        // The cut counts bytes: the first 4096 bytes are decoded and everything after the last
        // newline is dropped. An ASCII body of 5000 bytes whose last newline in that window is at
        // index 3999 keeps 4000 characters; with no newline the result is empty.
        if (data.Length <= MaxPayloadChars)
            return Encoding.UTF8.GetString(data);
        string text = Encoding.UTF8.GetString(data, 0, MaxPayloadChars);
        int end = text.LastIndexOf('\n');
        return end < 0 ? "" : text[..(end + 1)];
    }

    public static ClientKpiReport Parse(string playerName, string payload,
        DateTime reportedAtUtc)
    {
        var r = new ClientKpiReport
        {
            PlayerName = Cut(playerName, 50),
            ReportedAtUtc = reportedAtUtc,
        };
        // Applies the same last-complete-line cut to text that did not come through Decode;
        // LastIndexOf searches back from index 4095, so only a newline within the first 4096
        // characters counts.
        if (payload.Length > MaxPayloadChars)
        {
            var end = payload.LastIndexOf('\n', MaxPayloadChars - 1);
            payload = end < 0 ? "" : payload[..(end + 1)];
        }
        foreach (string line in payload.Split('\n'))
        {
            // eq <= 0 skips lines with no '=' and lines starting with '=', which have no key. Trim
            // also removes a trailing '\r', so CRLF bodies parse the same.
            int eq = line.IndexOf('=');
            if (eq <= 0)
                continue;
            string key = line[..eq].Trim();
            string value = line[(eq + 1)..].Trim();
            switch (key)
            {
                case "clientVersion": r.ClientVersion = Cut(value, 30); break;
                // Out-of-range numbers clamp instead of failing: netcode=-5 gives 0, and an
                // unparsable value also gives 0.
                case "netcode": r.NetcodeVersion = (int)Num(value, 0, int.MaxValue); break;
                case "platform": r.Platform = Cut(value, 30); break;
                case "window": r.WindowSeconds = Num(value, 0, 86400); break;
                case "fps": r.FpsAvg = Num(value, 0, 10000); break;
                case "frameAvgMs": r.FrameAvgMs = Num(value, 0, 600000); break;
                case "frameP95Ms": r.FrameP95Ms = Num(value, 0, 600000); break;
                case "frameMaxMs": r.FrameMaxMs = Num(value, 0, 600000); break;
                case "gcAllocKb": r.GcAllocKbPerFrame = Num(value, 0, 1e7); break;
                case "managedMb": r.ManagedMemoryMb = Num(value, 0, 1e7); break;
                case "processMb": r.ProcessMemoryMb = Num(value, 0, 1e7); break;
                case "systemMb": r.SystemMemoryMb = (int)Num(value, 0, int.MaxValue); break;
                case "cpu": r.ProcessorType = Cut(value, 100); break;
                // Integer fields are clamped as doubles and then truncated, so cores=3.9 becomes
                // 3.
                case "cores": r.ProcessorCount = (int)Num(value, 0, 100000); break;
                case "cpuMhz": r.ProcessorMhz = (int)Num(value, 0, 1000000); break;
                case "gpu": r.GraphicsDevice = Cut(value, 100); break;
                case "gpuMb": r.GraphicsMemoryMb = (int)Num(value, 0, int.MaxValue); break;
                case "os": r.OperatingSystem = Cut(value, 100); break;
                case "resolution": r.Resolution = Cut(value, 20); break;
                case "quality": r.QualityLevel = Cut(value, 30); break;
                case "sections": r.Sections = Cut(value, 250); break;
                // Optional fields stay null when the value does not parse, so a bad frameP50Ms is
                // left out of the JSON rather than reported as 0, while a negative one still
                // clamps to 0.
                case "frameP50Ms": r.FrameP50Ms = OptionalNum(value, 0, 600000); break;
                case "frameP99Ms": r.FrameP99Ms = OptionalNum(value, 0, 600000); break;
                case "clientUptimeSeconds":
                    r.ClientUptimeSeconds = OptionalNum(value, 0, MaxUptimeSeconds); break;
                case "inputSummary": r.InputSummary = Cut(value, MaxDiagnosticChars); break;
                case "spikeContext": r.SpikeContext = Cut(value, MaxDiagnosticChars); break;
            }
        }
        return r;
    }

    /// Compact JSON object of the report. Absent optional diagnostics are
    /// omitted instead of substituted with zero or empty text.
    public JObject ToJson()
    {
        var result = BaseJson();
        if (FrameP50Ms.HasValue) result["frameP50Ms"] = Math.Round(FrameP50Ms.Value, 2);
        if (FrameP99Ms.HasValue) result["frameP99Ms"] = Math.Round(FrameP99Ms.Value, 2);
        if (ClientUptimeSeconds.HasValue)
            result["clientUptimeSeconds"] = Math.Round(ClientUptimeSeconds.Value, 1);
        if (InputSummary.Length > 0) result["inputSummary"] = InputSummary;
        if (SpikeContext.Length > 0) result["spikeContext"] = SpikeContext;
        return result;
    }

    /// <summary>
    /// Fields that are always present. Numbers are rounded only for output, and the properties keep
    /// full precision. reportedAt is relabelled as UTC without converting the value and written
    /// with milliseconds and a Z suffix.
    /// </summary>
    private JObject BaseJson() => new()
    {
        ["id"] = Id.ToString("D"),
        ["playerName"] = PlayerName,
        ["reportedAt"] = DateTime.SpecifyKind(ReportedAtUtc, DateTimeKind.Utc)
            .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
        ["clientVersion"] = ClientVersion,
        ["netcodeVersion"] = NetcodeVersion,
        ["platform"] = Platform,
        ["windowSeconds"] = Math.Round(WindowSeconds, 1),
        ["fpsAvg"] = Math.Round(FpsAvg, 1),
        ["frameAvgMs"] = Math.Round(FrameAvgMs, 2),
        ["frameP95Ms"] = Math.Round(FrameP95Ms, 2),
        ["frameMaxMs"] = Math.Round(FrameMaxMs, 2),
        ["gcAllocKbPerFrame"] = Math.Round(GcAllocKbPerFrame, 1),
        ["managedMemoryMb"] = Math.Round(ManagedMemoryMb, 1),
        ["processMemoryMb"] = Math.Round(ProcessMemoryMb, 1),
        ["systemMemoryMb"] = SystemMemoryMb,
        ["processorType"] = ProcessorType,
        ["processorCount"] = ProcessorCount,
        ["processorMhz"] = ProcessorMhz,
        ["graphicsDevice"] = GraphicsDevice,
        ["graphicsMemoryMb"] = GraphicsMemoryMb,
        ["operatingSystem"] = OperatingSystem,
        ["resolution"] = Resolution,
        ["qualityLevel"] = QualityLevel,
        ["sections"] = Sections,
    };

    /// <summary>
    /// Copies at most max characters, turning control characters such as tab, CR or NUL into
    /// spaces, so Cut("a\tbc", 3) returns "a b".
    /// </summary>
    private static string Cut(string value, int max)
    {
        var result = new StringBuilder(Math.Min(value.Length, max));
        foreach (char c in value)
        {
            if (result.Length >= max)
                break;
            result.Append(char.IsControl(c) ? ' ' : c);
        }
        return result.ToString();
    }

    /// <summary>
    /// Parses with the invariant culture, so "12.5" reads as 12.5 and "12,5" fails; NaN, infinities
    /// and parse failures give 0, and anything else is clamped into [min, max], so fps=20000 gives
    /// 10000.
    /// </summary>
    private static double Num(string value, double min, double max)
    {
        if (!double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double result)
            || double.IsNaN(result) || double.IsInfinity(result))
            return 0;
        return Math.Max(min, Math.Min(max, result));
    }

    /// <summary>
    /// Parses and clamps as Num does, but a failure yields null so the caller can tell a missing
    /// measurement from a real zero.
    /// </summary>
    private static double? OptionalNum(string value, double min, double max)
    {
        if (!double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double result)
            || double.IsNaN(result) || double.IsInfinity(result))
            return null;
        return Math.Max(min, Math.Min(max, result));
    }
}
