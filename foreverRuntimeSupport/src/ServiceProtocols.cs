/*
 * Defines the payloads of the feedback and globe services and the checks that guard them. Feedback
 * messages are UTF-8 JSON read with strict settings, so unknown properties and invalid UTF-8 both
 * fail. Each field is then held to a length limit, and replies go back as result JSON or as
 * history pages addressed by offset. Globe snapshots use a length-prefixed binary layout written
 * by BinaryWriter and read back in the same order by BinaryReader. Limits are enforced before
 * anything is written and checked again while reading. Both formats use SettingsSync.StrictUtf8
 * for text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace forever.RuntimeSupport;

public enum ServiceReply { GlobeSnapshot, FeedbackResult, FeedbackHistory }

/// <summary>A client session as the globe and feedback services see it.</summary>
public interface IServicePeer
{
    bool Authenticated { get; }
    string Account { get; }
    void Send(ServiceReply kind, byte[] payload);
}

public sealed class FeedbackSubmission
{
    public Guid Id { get; set; }
    public string Category { get; set; } = "";
    public string Subject { get; set; } = "";
    public string SubmittedClientVersion { get; set; } = "";
    public string Description { get; set; } = "";
    public string SystemInfo { get; set; } = "";
    public string ScreenshotBase64 { get; set; } = "";
}

public sealed class FeedbackResult
{
    public Guid Id { get; set; }
    public bool Stored { get; set; }
    public string Error { get; set; } = "";
}

public sealed class FeedbackHistoryRequest
{
    public int RequestId { get; set; }
    public int Offset { get; set; }
}

public sealed class FeedbackHistoryResponse
{
    public int RequestId { get; set; }
    public int Offset { get; set; }
    public bool HasMore { get; set; }
    public List<FeedbackHistoryItem> Items { get; set; } = new();
    public string Error { get; set; } = "";
}

public sealed class FeedbackHistoryItem
{
    public Guid Id { get; set; }
    public string Subject { get; set; } = "";
    public string Category { get; set; } = "";
    public DateTime ReportedAt { get; set; }
    public string Status { get; set; } = "";
    public string ImplementationStatus { get; set; } = "";
    public string PlannedVersion { get; set; } = "";
    public string ReleasedVersion { get; set; } = "";
    public string SubmittedClientVersion { get; set; } = "";
}

/// <summary>Feedback messages as strict UTF-8 JSON, with the size limits of the Business Central fields.</summary>
public static class FeedbackProtocol
{
    public static readonly string[] Statuses = { "New", "Triaged", "Planned", "Done", "Rejected", "Duplicate" };
    /// <summary>
    /// PageSize 20 and MaxOffset 980 allow 50 pages at offsets 0, 20, …, 980. MaxSubmissionBytes is
    /// 3 MiB of raw payload and is checked before parsing.
    /// </summary>
    public const int PageSize = 20, MaxOffset = 980, MaxSubmissionBytes = 3 * 1024 * 1024;
    /// <summary>
    /// MissingMemberHandling.Error makes any JSON property without a matching C# property throw.
    /// DateParseHandling.None keeps date-like strings as plain strings.
    /// </summary>
    static readonly JsonSerializerSettings Strict = new() { MissingMemberHandling = MissingMemberHandling.Error, DateParseHandling = DateParseHandling.None };

    public static void Validate(FeedbackSubmission submission)
    {
        if (submission == null || submission.Id == Guid.Empty) throw new ArgumentException("Feedback id is required.");
        // Text fails on null and on more than max UTF-16 characters. Its min only matters as zero
        // or not: with 1, empty or whitespace-only text fails; with 0, empty text is allowed.
        Text(submission.Category, 1, 30, "category");
        Text(submission.Subject, 1, 120, "subject");
        Text(submission.SubmittedClientVersion, 1, 30, "client version");
        Text(submission.Description, 1, 8000, "description");
        Text(submission.SystemInfo, 0, 8000, "system info");
        Text(submission.ScreenshotBase64, 0, 2 * 1024 * 1024, "screenshot");
        // A buffer as long as the text is always big enough, because base64 decodes to fewer bytes
        // than it has characters. So TryFromBase64String fails here only on malformed base64.
        if (submission.ScreenshotBase64.Length > 0 && !Convert.TryFromBase64String(submission.ScreenshotBase64, new byte[submission.ScreenshotBase64.Length], out _))
            throw new ArgumentException("Invalid feedback screenshot.");
    }

    /// <summary>SHA-256 (lowercase hex) over the submission's JSON, so a resend of the same report is recognised.</summary>
    public static string Hash(FeedbackSubmission submission)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(submission))));

    public static FeedbackSubmission Decode(byte[] data)
    {
        // The byte cap is checked before the UTF-8 and JSON steps, so an oversized payload is
        // refused without being parsed.
        if (data.Length > MaxSubmissionBytes) throw new InvalidDataException("Feedback submission too large.");
        var submission = Read<FeedbackSubmission>(data);
        Validate(submission);
        return submission;
    }

    public static FeedbackHistoryRequest DecodeHistoryRequest(byte[] data)
    {
        // History requests hold only two integers, hence the small 256-byte cap.
        if (data.Length > 256) throw new InvalidDataException("Feedback history request too large.");
        var request = Read<FeedbackHistoryRequest>(data);
        ValidateHistoryRequest(request);
        return request;
    }

    /// <summary>Pages of 20 from offset 0 to 980.</summary>
    public static void ValidateHistoryRequest(FeedbackHistoryRequest request)
    {
        // For example, 0 and 980 pass, 990 fails as not a multiple of 20, 1000 fails as above 980,
        // and -20 fails as negative. RequestId is not checked.
        if (request == null || request.Offset < 0 || request.Offset > MaxOffset || request.Offset % PageSize != 0)
            throw new ArgumentException("Invalid feedback history offset.");
    }

    public static byte[] EncodeHistoryResponse(FeedbackHistoryResponse response)
    {
        // Reuses the request rule through a throwaway request to check the response's offset.
        ValidateHistoryRequest(new FeedbackHistoryRequest { Offset = response.Offset });
        // At most one page of items. A null Error counts as empty.
        if (response.Items.Count > PageSize || (response.Error ?? "").Length > 64) throw new InvalidDataException("Invalid feedback history response.");
        foreach (var item in response.Items)
        {
            if (item.Id == Guid.Empty) throw new InvalidDataException("Invalid feedback history item.");
            // A null text counts as empty; each field must be 120 characters or fewer.
            foreach (var text in new[] { item.Subject, item.Category, item.Status, item.ImplementationStatus, item.PlannedVersion, item.ReleasedVersion, item.SubmittedClientVersion })
                if ((text ?? "").Length > 120) throw new InvalidDataException("Feedback history text too long.");
        }
        return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response));
    }

    public static byte[] EncodeResult(FeedbackResult result) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));

    /// <summary>
    /// StrictUtf8 throws on invalid byte sequences before any JSON is parsed. A JSON literal null
    /// deserializes to null and is turned into InvalidDataException.
    /// </summary>
    static T Read<T>(byte[] data) where T : class
        => JsonConvert.DeserializeObject<T>(SettingsSync.StrictUtf8.GetString(data), Strict) ?? throw new InvalidDataException("Empty feedback message.");

    static void Text(string value, int min, int max, string name)
    {
        // min > 0 makes whitespace-only text count as missing.
        if (value == null || value.Length > max || (min > 0 && string.IsNullOrWhiteSpace(value)))
            throw new ArgumentException("Invalid feedback " + name + ".");
    }
}

public sealed class GlobeMarker
{
    public string Name { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public bool Settlement { get; set; }
}

public sealed class GlobeSnapshot
{
    public string Error { get; set; } = "";
    /// <summary>Empty, or an RGB24 raster of 512 x 256 pixels.</summary>
    public byte[] Terrain { get; set; } = Array.Empty<byte>();
    public List<GlobeMarker> Markers { get; set; } = new();
}

/// <summary>Globe snapshots in BinaryWriter layout: error, terrain bytes, markers.</summary>
public static class GlobeProtocol
{
    /// <summary>
    /// TerrainBytes is 512 × 256 × 3 = 393216 bytes.
    /// </summary>
    public const int TerrainBytes = 512 * 256 * 3, MaxMarkers = 4096, MaxNameLength = 64;

    public static byte[] Encode(GlobeSnapshot snapshot)
    {
        var error = snapshot.Error ?? "";
        var terrain = snapshot.Terrain ?? Array.Empty<byte>();
        // Every limit is checked before a byte is written, so a bad snapshot throws without
        // partial output. Null error, terrain and names are treated as empty. A coordinate that is
        // NaN or infinite is refused.
        if (error.Length > 64 || (terrain.Length != 0 && terrain.Length != TerrainBytes) || snapshot.Markers.Count > MaxMarkers
            || snapshot.Markers.Any(m => (m.Name ?? "").Length > MaxNameLength || !double.IsFinite(m.X) || !double.IsFinite(m.Y) || !double.IsFinite(m.Z)))
            throw new InvalidDataException("Globe snapshot exceeds protocol limits.");
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, SettingsSync.StrictUtf8))
        {
            // Write(string) prefixes the UTF-8 bytes with their length in a 7-bit encoded integer;
            // Decode's ReadString expects the same.
            writer.Write(error);
            // An int32 length, either 0 or TerrainBytes, comes before the raw pixels.
            writer.Write(terrain.Length);
            writer.Write(terrain);
            writer.Write(snapshot.Markers.Count);
            foreach (var marker in snapshot.Markers)
            {
                writer.Write(marker.Name ?? "");
                // Each coordinate takes 8 bytes and Settlement one. Decode must read name, X, Y,
                // Z, Settlement in exactly this order.
                writer.Write(marker.X); writer.Write(marker.Y); writer.Write(marker.Z);
                writer.Write(marker.Settlement);
            }
        }
        // MemoryStream.ToArray still works after the disposed writer has closed the stream.
        return stream.ToArray();
    }

    public static GlobeSnapshot Decode(byte[] data)
    {
        using var reader = new BinaryReader(new MemoryStream(data), SettingsSync.StrictUtf8);
        var snapshot = new GlobeSnapshot { Error = reader.ReadString() };
        int length = reader.ReadInt32();
        // The claimed length is checked before ReadBytes, so a huge value is refused without
        // allocating.
        if (length != 0 && length != TerrainBytes) throw new InvalidDataException("Invalid globe terrain size.");
        snapshot.Terrain = reader.ReadBytes(length);
        int count = reader.ReadInt32();
        // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a short
        // terrain shows up as a length mismatch here.
        if (snapshot.Terrain.Length != length || count < 0 || count > MaxMarkers) throw new InvalidDataException("Invalid globe snapshot.");
        for (int i = 0; i < count; i++)
            snapshot.Markers.Add(new GlobeMarker { Name = reader.ReadString(), X = reader.ReadDouble(), Y = reader.ReadDouble(), Z = reader.ReadDouble(), Settlement = reader.ReadBoolean() });
        // Bytes left after the last marker make the payload invalid, so only an exact encoding
        // decodes.
        if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing globe bytes.");
        return snapshot;
    }
}
