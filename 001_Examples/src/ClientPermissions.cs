/*
 * Holds the set of permission strings granted to the client, replacing it wholesale from a
 * newline-separated UTF-8 payload; Version rises on every Apply or Clear so readers can detect a
 * change, and lookups ignore case.
 */
using System;
using System.Collections.Generic;
using System.Text;

public static class ClientPermissions
{
    public const string WorldGeo = "world.geo";
    public const string WeatherControl = "cmd.weather";
    public const string WorldWaterInspect = "world.water.inspect";
    public const string GoapUi = "ui.goap";
    public const string ServerPerfUi = "ui.perf.server";
    public const string BuildingRemove = "world.building.remove";
    public const string Bots = "cmd.bots";
    public static int Version { get; private set; }
    public static bool Has(string permission) => granted.Contains(permission);
    public static IReadOnlyCollection<string> All => granted;
    public static void Apply(byte[] payload)
    {
        string text = payload == null ? "" : Encoding.UTF8.GetString(payload);
        // Blank lines are dropped and duplicates collapse, so "cmd.bots\n\nCMD.BOTS" yields one
        // entry; a null payload yields an empty set.
        granted = new HashSet<string>(text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
        Version++;
    }
    public static void Clear()
    {
        granted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Version++;
    }
    /// <summary>
    /// Apply and Clear replace this reference and never mutate a set after creating it, so a reader
    /// sees either the old set or the new one.
    /// </summary>
    private static volatile HashSet<string> granted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
