/*
 * Defines the wire formats for building requests and the replies to them. Requests and refusal
 * details are strict, size-capped JSON handled by WireJson, and requests are validated on both
 * encode and decode. Results use the fixed binary layout of RequestResultWire, which carries the
 * SHA-256 of the exact request bytes; the journals compare this hash to bind a result to its
 * request. BuildingClientAck packs between 1 and 64 ids into a small binary frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace forever.RuntimeSupport;

/// <summary>The lower-cased names are the "building_action_*" localization keys.</summary>
public enum BuildingClientAction
{
    /// <summary>
    /// Order matters: Validate treats every value from GrantBuildingAccess onward as an access
    /// action. Values are serialized as their names, so renaming one changes the wire format.
    /// </summary>
    ProposeBuilding, ProposeExtension, PlaceComponent, ContributeMaterials, CancelWithRefund, DismantleForMaterials,
    GrantBuildingAccess, RevokeBuildingAccess, GrantExtensionAccess, RevokeExtensionAccess
}

/// <summary>One durable building-rights request (packet 73). The server answers per Id, so resends are harmless.</summary>
public sealed class BuildingClientRequest
{
    /// <summary>
    /// The cap on the UTF-8 JSON size, checked by both Encode and Decode.
    /// </summary>
    public const int MaxBytes = 2048;
    public Guid Id { get; set; }
    public BuildingClientAction Action { get; set; }
    public string Worksite { get; set; } = "";
    public Guid Building { get; set; }
    public Guid Host { get; set; }
    public Guid Site { get; set; }
    public Guid Principal { get; set; }
    public Guid ExpectedGrant { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public double Yaw { get; set; }
    public double Pitch { get; set; }
    public double Roll { get; set; }
    public long IssuedUtcTicks { get; set; }

    public byte[] Encode() { Validate(); return WireJson.Encode(this, MaxBytes); }

    public static BuildingClientRequest Decode(byte[] payload)
    {
        var request = WireJson.Decode<BuildingClientRequest>(payload, MaxBytes);
        request.Validate();
        return request;
    }

    void Validate()
    {
        // Placing actions need a worksite name, and extensions also need a building. Access
        // actions need a building and a principal, and every other action needs a site.
        bool placing = Action == BuildingClientAction.ProposeBuilding || Action == BuildingClientAction.ProposeExtension || Action == BuildingClientAction.PlaceComponent;
        bool access = Action >= BuildingClientAction.GrantBuildingAccess;
        // Every action also needs an Id, positive issue ticks, a worksite of at most 128
        // characters, and finite coordinates and angles. Enum.IsDefined refuses numeric action
        // values outside the declared names.
        if (Id == Guid.Empty || !Enum.IsDefined(typeof(BuildingClientAction), Action) || IssuedUtcTicks <= 0 || Worksite == null || Worksite.Length > 128
            || !Finite(X) || !Finite(Y) || !Finite(Z) || !Finite(Yaw) || !Finite(Pitch) || !Finite(Roll)
            || placing && Worksite.Length == 0 || Action == BuildingClientAction.ProposeExtension && Building == Guid.Empty
            || !placing && !access && Site == Guid.Empty || access && (Building == Guid.Empty || Principal == Guid.Empty))
            throw new FormatException("building_request_invalid");
    }

    static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}

/// <summary>The authority's answer to one request: 52..180 bytes, bound to the request by its SHA-256.</summary>
public sealed class BuildingClientResult
{
    public Guid Id { get; set; }
    public bool Final { get; set; }
    public string Reason { get; set; } = "";
    public byte[] RequestHash { get; set; } = new byte[32];

    /// <summary>
    /// Encoding uses the shared binary layout. An empty Id, a reason over 128 UTF-8 bytes or a hash
    /// that is not 32 bytes throws FormatException.
    /// </summary>
    public byte[] Encode() => RequestResultWire.Encode(Id, Final, Reason, RequestHash);
    public static BuildingClientResult Decode(byte[] payload)
    {
        var result = new BuildingClientResult();
        RequestResultWire.Decode(payload, out Guid id, out bool final, out string reason, out byte[] hash);
        result.Id = id; result.Final = final; result.Reason = reason; result.RequestHash = hash;
        return result;
    }
}

/// <summary>Lower-cased into "building_refusal_*".</summary>
public enum BuildingRefusalCategory { None, Permission, Materials, Tools, Placement, Occupied, Limit }

public sealed class BuildingResultNeed
{
    public bool Tool { get; set; }
    public List<string> Items { get; set; } = new List<string>();
    public int Count { get; set; }
}

/// <summary>Optional explanation of a refusal (BUILDING_DETAIL_RESPONSE).</summary>
public sealed class BuildingClientResultDetail
{
    public const int MaxBytes = 4096;
    public Guid Id { get; set; }
    public string Reason { get; set; } = "";
    public BuildingRefusalCategory Category { get; set; }
    public string Blocker { get; set; } = "";
    public List<BuildingResultNeed> Missing { get; set; } = new List<BuildingResultNeed>();

    public byte[] Encode() => WireJson.Encode(this, MaxBytes);
    public static BuildingClientResultDetail Decode(byte[] payload)
    {
        var detail = WireJson.Decode<BuildingClientResultDetail>(payload, MaxBytes);
        // At most 16 needs are allowed. Each must list at least one non-empty item, and a need
        // that is not a tool must have a positive count.
        if (detail.Id == Guid.Empty || detail.Reason == null || detail.Blocker == null || detail.Missing == null || detail.Missing.Count > 16
            || !Enum.IsDefined(typeof(BuildingRefusalCategory), detail.Category)
            || detail.Missing.Exists(need => need == null || need.Items == null || need.Items.Count == 0 || need.Items.Exists(string.IsNullOrEmpty) || !need.Tool && need.Count <= 0))
            throw new FormatException("building_detail_invalid");
        return detail;
    }
}

/// <summary>Acknowledges finished requests so the authority may forget them: version, count, ids.</summary>
public static class BuildingClientAck
{
    public const int MaxIds = 64;
    public static byte[] Encode(Guid[] ids)
    {
        if (ids == null || ids.Length == 0 || ids.Length > MaxIds) throw new ArgumentException("ids");
        // The layout is version byte 1, a count byte, then 16 bytes per Guid in ToByteArray order;
        // 3 ids give 2 + 48 = 50 bytes.
        var bytes = new byte[2 + 16 * ids.Length];
        bytes[0] = 1; bytes[1] = (byte)ids.Length;
        for (int i = 0; i < ids.Length; i++) ids[i].ToByteArray().CopyTo(bytes, 2 + 16 * i);
        return bytes;
    }

    public static Guid[] Decode(byte[] payload)
    {
        // 18 bytes is the size of a one-id frame. The length must match the count exactly, so
        // trailing bytes are refused.
        if (payload == null || payload.Length < 18 || payload[0] != 1 || payload[1] == 0 || payload[1] > MaxIds || payload.Length != 2 + 16 * payload[1])
            throw new FormatException("ack_invalid");
        var ids = new Guid[payload[1]];
        for (int i = 0; i < ids.Length; i++) ids[i] = new Guid(new ReadOnlySpan<byte>(payload, 2 + 16 * i, 16));
        return ids;
    }
}

/// <summary>Result layout shared by building and craft requests: version, id, final, request SHA-256, reason length (u16), UTF-8 reason.</summary>
internal static class RequestResultWire
{
    /// <summary>
    /// 52 = version 1 + id 16 + final 1 + hash 32 + length 2.
    /// </summary>
    public const int MinBytes = 52, MaxReasonBytes = 128;

    public static byte[] Encode(Guid id, bool final, string reason, byte[] requestHash)
    {
        byte[] text = Encoding.UTF8.GetBytes(reason ?? "");
        if (id == Guid.Empty || text.Length > MaxReasonBytes || requestHash == null || requestHash.Length != 32) throw new FormatException("result_invalid");
        var bytes = new byte[MinBytes + text.Length];
        bytes[0] = 1;
        id.ToByteArray().CopyTo(bytes, 1);
        bytes[17] = final ? (byte)1 : (byte)0;
        requestHash.CopyTo(bytes, 18);
        // The reason length is a little-endian u16 at offsets 50 and 51. For example, "busy" gives
        // bytes 4, 0 and a total of 56.
        bytes[50] = (byte)text.Length; bytes[51] = (byte)(text.Length >> 8);
        text.CopyTo(bytes, 52);
        return bytes;
    }

    public static void Decode(byte[] payload, out Guid id, out bool final, out string reason, out byte[] requestHash)
    {
        // The final flag must be exactly 0 or 1.
        if (payload == null || payload.Length < MinBytes || payload[0] != 1 || payload[17] > 1) throw new FormatException("result_invalid");
        int length = payload[50] | payload[51] << 8;
        if (length > MaxReasonBytes || payload.Length != MinBytes + length) throw new FormatException("result_invalid");
        id = new Guid(new ReadOnlySpan<byte>(payload, 1, 16));
        if (id == Guid.Empty) throw new FormatException("result_invalid");
        final = payload[17] == 1;
        requestHash = new byte[32];
        Array.Copy(payload, 18, requestHash, 0, 32);
        // A throwing UTF8Encoding turns invalid byte sequences into result_invalid instead of
        // replacement characters.
        try { reason = new UTF8Encoding(false, true).GetString(payload, 52, length); }
        catch (ArgumentException) { throw new FormatException("result_invalid"); }
    }

    /// <summary>
    /// The hash covers the exact request bytes, so only the bytes stored in the journal match the
    /// hash a result carries.
    /// </summary>
    public static byte[] Hash(byte[] request) => SHA256.HashData(request);
}

/// <summary>Strict JSON for the request and catalogue messages: enums as names, unknown members refused, size capped.</summary>
internal static class WireJson
{
    /// <summary>
    /// MaxDepth 8 caps nesting, and DateParseHandling.None keeps date-like strings as plain
    /// strings.
    /// </summary>
    static readonly JsonSerializerSettings settings = new JsonSerializerSettings
    {
        MissingMemberHandling = MissingMemberHandling.Error, MaxDepth = 8, DateParseHandling = DateParseHandling.None,
        Converters = { new StringEnumConverter() }
    };

    public static byte[] Encode(object value, int maxBytes)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, settings));
        // The size limit is checked after serialization, on the UTF-8 bytes.
        if (bytes.Length > maxBytes) throw new FormatException("payload_too_large");
        return bytes;
    }

    public static T Decode<T>(byte[] payload, int maxBytes) where T : class
    {
        if (payload == null || payload.Length == 0 || payload.Length > maxBytes) throw new FormatException("payload_size");
        // A literal JSON null throws payload_empty, which the filter does not catch. JSON errors
        // and invalid UTF-8 (a DecoderFallbackException, which is an ArgumentException) become
        // payload_invalid.
        try { return JsonConvert.DeserializeObject<T>(new UTF8Encoding(false, true).GetString(payload), settings) ?? throw new FormatException("payload_empty"); }
        catch (Exception e) when (e is JsonException || e is ArgumentException) { throw new FormatException("payload_invalid", e); }
    }
}
