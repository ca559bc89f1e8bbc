/*
 * Parses a comma-separated soak plan into parallel arrays of profile names and minutes, rejecting
 * the whole plan if any entry is bad. Profile and Minutes read the current entry, and Advance
 * steps through the entries in a loop. BotName builds the account name for each bot slot from the
 * player's name.
 */
using System;
using System.Globalization;
using forever.RuntimeSupport;

/// <summary>Cyclic soak plan: entries "profile" or "profile:minutes", taken in turn.</summary>
public sealed class BotSoakPlan
{
    public static readonly string[] DefaultProfiles = { "walk:15", "chat:15", "wood:20", "gather:20", "travel:20", "house:30", "observe:15" };
    const int DefaultMinutes = 15;
    readonly string[] profiles;
    readonly int[] minutes;
    int index;

    public BotSoakPlan(string csv)
    {
        // A null plan counts as empty, and empty pieces are dropped, so "walk,,chat" gives two
        // entries and a plan of only commas throws.
        string[] entries = (csv ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (entries.Length == 0) throw new ArgumentException("Bot soak plan is empty.");
        profiles = new string[entries.Length];
        minutes = new int[entries.Length];
        for (int i = 0; i < entries.Length; i++)
        {
            string[] parts = entries[i].Trim().Split(':');
            profiles[i] = parts[0];
            minutes[i] = DefaultMinutes;
            // Minutes start at 15 so that a bare "wood" is kept, while "wood:20" overwrites them.
            // NumberStyles.None rejects signs and inner spaces, so "wood: 20" fails. Three or more
            // parts, an unknown profile, or minutes outside 1..1440 all throw.
            if (!BotCommand.IsProfile(parts[0]) || parts.Length > 2 || parts.Length == 2
                && (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minutes[i]) || minutes[i] < 1 || minutes[i] > 1440))
                throw new ArgumentException("Bad bot soak entry '" + entries[i] + "'.");
        }
    }

    public string Profile => profiles[index];
    public int Minutes => minutes[index];

    /// <summary>
    /// Wraps to the first entry after the last; with the seven default entries, index 6 goes to 0.
    /// </summary>
    public void Advance() => index = (index + 1) % profiles.Length;

    /// <summary>The account name of the bot in a slot, e.g. "anna-bot3"; throws if it is no valid account name.</summary>
    public static string BotName(string player, int slot)
    {
        // Example: player "anna" and slot 3 give "anna-bot3"; the whole name must pass the
        // account-name check.
        string name = player + "-bot" + slot.ToString(CultureInfo.InvariantCulture);
        if (string.IsNullOrEmpty(player) || slot < 1 || !AccountNames.IsValid(name))
            throw new ArgumentException("-autoPlayerName must be a valid account name for bot names.");
        return name;
    }
}
