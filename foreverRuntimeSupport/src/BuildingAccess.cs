/*
 * Encodes and decodes the binary messages for paging through a building's builder or worker list.
 * A query is a fixed 66-byte block. A page repeats the query bytes, adds a 3-byte header and then
 * variable-length entries. Both Decode methods check every length, enum byte and required id, and
 * throw FormatException with a fixed code. Names pass through SafeName on encode and decode alike.
 * BuildingAccessListedPrincipals collects the principals from successful pages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace forever.RuntimeSupport;

/// <summary>
/// Builders is 0 and Workers 1; Workers serves as the upper bound when validating list bytes.
/// </summary>
public enum BuildingAccessList : byte { Builders, Workers }

/// <summary>
/// Unavailable is the highest value and serves as the bound when a status byte is decoded.
/// </summary>
public enum BuildingAccessStatus : byte { Ok, NotOwner, TooManyRequests, NotFound, Unavailable }

public sealed class BuildingAccessEntry
{
    public Guid Principal { get; set; }
    public Guid Grant { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>One page request of a building's builder or worker list: version, id, building, site, list, cursor (66 bytes).</summary>
public sealed class BuildingAccessQuery
{
    /// <summary>
    /// 1 version byte + 16 Id + 16 Building + 16 Site + 1 list byte + 16 After = 66.
    /// </summary>
    public const int Size = 66;
    public BuildingAccessQuery(Guid id, Guid building, Guid site, BuildingAccessList list, Guid after, byte version)
    { Id = id; Building = building; Site = site; List = list; After = after; Version = version; }
    public Guid Id { get; }
    public Guid Building { get; }
    public Guid Site { get; }
    public BuildingAccessList List { get; }
    /// <summary>The page starts after this principal; empty for the first page.</summary>
    public Guid After { get; }
    public byte Version { get; }

    public byte[] Encode()
    {
        // Id and Building must be set, while Site and After may be empty. The List check catches
        // values cast from out-of-range bytes.
        if (Id == Guid.Empty || Building == Guid.Empty || List > BuildingAccessList.Workers) throw new FormatException("building_access_query_invalid");
        var bytes = new byte[Size];
        bytes[0] = Version;
        // Layout: Id at 1–16, Building at 17–32, Site at 33–48, list byte at 49, After at 50–65.
        Id.ToByteArray().CopyTo(bytes, 1); Building.ToByteArray().CopyTo(bytes, 17); Site.ToByteArray().CopyTo(bytes, 33);
        bytes[49] = (byte)List;
        After.ToByteArray().CopyTo(bytes, 50);
        return bytes;
    }

    public static BuildingAccessQuery Decode(byte[] payload, int offset = 0)
    {
        // Bytes after the 66-byte query are allowed, which is what lets page decoding reuse this
        // method on a longer payload.
        if (payload == null || payload.Length - offset < Size || payload[offset + 49] > (byte)BuildingAccessList.Workers) throw new FormatException("building_access_query_invalid");
        var query = new BuildingAccessQuery(Read(payload, offset + 1), Read(payload, offset + 17), Read(payload, offset + 33),
            (BuildingAccessList)payload[offset + 49], Read(payload, offset + 50), payload[offset]);
        // The same rule Encode enforces, so a decoded query can be encoded again.
        if (query.Id == Guid.Empty || query.Building == Guid.Empty) throw new FormatException("building_access_query_invalid");
        return query;
    }

    /// <summary>
    /// Rebuilds a Guid from 16 bytes in the layout Guid.ToByteArray produced.
    /// </summary>
    internal static Guid Read(byte[] bytes, int offset) => new Guid(new ReadOnlySpan<byte>(bytes, offset, 16));
}

/// <summary>
/// The answer to a query (69..4197 bytes): the query echoed, status, more-flag, count, then per entry
/// principal, grant, name length and UTF-8 name (at most 32 entries, 96 name bytes).
/// </summary>
public sealed class BuildingAccessPage
{
    public const int MaxEntries = 32, MaxNameBytes = 96;
    public BuildingAccessQuery Query { get; set; }
    public BuildingAccessStatus Status { get; set; }
    public List<BuildingAccessEntry> Entries { get; set; } = new List<BuildingAccessEntry>();
    public bool HasMore { get; set; }

    public bool Lists(Guid principal) => Entries.Exists(entry => entry.Principal == principal);

    public byte[] Encode()
    {
        // && binds tighter than ||, so the last test is "status not Ok and at least one entry"; a
        // non-Ok page must be empty.
        if (Query == null || Entries.Count > MaxEntries || Status != BuildingAccessStatus.Ok && Entries.Count > 0) throw new FormatException("building_access_page_invalid");
        // The header follows the query: status at 66, the more-flag at 67, the entry count at 68.
        var bytes = new List<byte>(Query.Encode()) { (byte)Status, HasMore ? (byte)1 : (byte)0, (byte)Entries.Count };
        foreach (var entry in Entries)
        {
            // SafeName drops surrogates and caps a name at 32 chars; each remaining char is at
            // most 3 UTF-8 bytes, so at most 96 bytes.
            byte[] name = Encoding.UTF8.GetBytes(SafeName(entry.Name));
            if (entry.Principal == Guid.Empty || name.Length > MaxNameBytes) throw new FormatException("building_access_page_invalid");
            // Each entry takes 16 + 16 + 1 + name bytes, that is 33 plus the name length.
            bytes.AddRange(entry.Principal.ToByteArray()); bytes.AddRange(entry.Grant.ToByteArray());
            bytes.Add((byte)name.Length); bytes.AddRange(name);
        }
        return bytes.ToArray();
    }

    public static BuildingAccessPage Decode(byte[] payload)
    {
        // Query.Decode checks the first 66 bytes and throws FormatException for a null payload,
        // before payload.Length is read here.
        var page = new BuildingAccessPage { Query = BuildingAccessQuery.Decode(payload) };
        int at = BuildingAccessQuery.Size;
        // The status byte must be at most 4, the more-flag 0 or 1, and the count at most 32.
        if (payload.Length < at + 3 || payload[at] > (byte)BuildingAccessStatus.Unavailable || payload[at + 1] > 1 || payload[at + 2] > MaxEntries)
            throw new FormatException("building_access_page_invalid");
        page.Status = (BuildingAccessStatus)payload[at]; page.HasMore = payload[at + 1] == 1;
        int count = payload[at + 2];
        at += 3;
        // throwOnInvalidBytes is true, so malformed UTF-8 throws an ArgumentException subtype
        // instead of becoming replacement characters.
        var strict = new UTF8Encoding(false, true);
        for (int i = 0; i < count; i++)
        {
            // Principal, grant and the length byte need 33 bytes, then the name needs its length.
            // A 5-byte name moves the position forward by 38.
            if (payload.Length < at + 33 || payload[at + 32] > MaxNameBytes || payload.Length < at + 33 + payload[at + 32]) throw new FormatException("building_access_page_invalid");
            var entry = new BuildingAccessEntry { Principal = BuildingAccessQuery.Read(payload, at), Grant = BuildingAccessQuery.Read(payload, at + 16) };
            try { entry.Name = SafeName(strict.GetString(payload, at + 33, payload[at + 32])); }
            catch (ArgumentException) { throw new FormatException("building_access_page_invalid"); }
            if (entry.Principal == Guid.Empty) throw new FormatException("building_access_page_invalid");
            page.Entries.Add(entry);
            at += 33 + payload[at + 32];
        }
        // The entries must end exactly at the end of the payload, so trailing bytes are rejected.
        if (at != payload.Length || page.Status != BuildingAccessStatus.Ok && count > 0) throw new FormatException("building_access_page_invalid");
        return page;
    }

    /// <summary>A display name without control or format characters, whitespace collapsed, at most 32 characters.</summary>
    public static string SafeName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        var builder = new StringBuilder();
        foreach (char c in name)
        {
            var category = char.GetUnicodeCategory(c);
            // A whitespace run becomes a single space, and the length check keeps a leading run
            // from adding one; "  Ann\t\tLee\n" becomes "Ann Lee".
            if (char.IsWhiteSpace(c)) { if (builder.Length > 0 && builder[builder.Length - 1] != ' ') builder.Append(' '); }
            else if (!char.IsControl(c) && category != UnicodeCategory.Format && category != UnicodeCategory.Surrogate) builder.Append(c);
        }
        // Trim removes the single trailing space a final whitespace run can leave.
        string result = builder.ToString().Trim();
        // Cutting at 32 can leave a trailing space, which TrimEnd removes.
        return result.Length > 32 ? result.Substring(0, 32).TrimEnd() : result;
    }
}

/// <summary>Principals seen on any page since the panel opened, so they are not offered again.</summary>
public sealed class BuildingAccessListedPrincipals
{
    /// <summary>
    /// Once 1024 principals are held, further ones are not recorded, and Contains returns false for
    /// them.
    /// </summary>
    const int Limit = 1024;
    readonly HashSet<Guid> seen = new HashSet<Guid>();
    public void Observe(BuildingAccessPage page)
    {
        // Null pages and pages with a non-Ok status are ignored.
        if (page == null || page.Status != BuildingAccessStatus.Ok) return;
        // The HashSet ignores duplicates, and the limit is checked before each entry is added.
        foreach (var entry in page.Entries) if (seen.Count < Limit) seen.Add(entry.Principal);
    }
    public bool Contains(Guid principal) => seen.Contains(principal);
    public void Clear() => seen.Clear();
}
