using System;
using System.Collections.Generic;

namespace forever.Goap.Hosting;

/// <summary>A planner service as the partitioner sees it: what it accepts and how much it owns.</summary>
public sealed class PartitionService
{
    public string Id = "";
    /// <summary>
    /// Roles compare without regard to case, so "Town" accepts the "town" role.
    /// </summary>
    public HashSet<string> Roles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Load is divided by Workers, and AddService keeps it at least 1.
    /// </summary>
    public int Workers = 1;

    /// <summary>Accepted roles; an empty role set accepts anything (charter §6.3).</summary>
    public bool Accepts(string role) => Roles.Count == 0 || Roles.Contains(role);
}
