/*
 * Parses a text setting into a PartitionMode, trimming and lower-casing it first so several
 * synonyms per mode match regardless of case.
 */
namespace forever.Goap.Hosting;

/// <summary>How the authority splits a world among planner services.</summary>
public static class PartitionModes
{
    public static bool TryParse(string? text, out PartitionMode mode)
    {
        switch ((text ?? "").Trim().ToLowerInvariant())
        {
            case "city" or "settlement" or "town": mode = PartitionMode.City; return true;
            case "dynamic" or "bucket": mode = PartitionMode.Dynamic; return true;
            case "thematic" or "role" or "roles": mode = PartitionMode.Thematic; return true;
            // Null or unknown text returns false but still sets City, the fallback for callers
            // that ignore the result.
            default: mode = PartitionMode.City; return false;
        }
    }
}
