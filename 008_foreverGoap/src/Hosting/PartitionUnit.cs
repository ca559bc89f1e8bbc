using forever.Goap.Agents;

namespace forever.Goap.Hosting;

/// <summary>
/// One schedulable piece of work (charter §6.5): the shared <see cref="UnitScope"/> vocabulary
/// — the same keys appear in the protocol and the planner's logs — plus the
/// partitioner's bookkeeping: its unit <see cref="Weight"/> and the <see cref="Group"/> it
/// co-locates with. The ownership fields (<c>Owner</c>, <c>Scope.Epoch</c>) are written by the directory.
/// </summary>
public sealed class PartitionUnit
{
    public UnitScope Scope = new();

    /// <summary>
    /// City partitions: e.g. <c>city:7f3e…</c> — the town unit and its residents move together, so
    /// changing ownership of a city is one consistent index update, never a partial handoff.
    /// Dynamic buckets: <c>bucket:N</c>, mirroring the city rule — a bucket's residents live on one
    /// service together. Thematic: the unit is its own group.
    /// </summary>
    public string Group = "";

    /// <summary>
    /// Units built by Derive weigh at least 1: one per resident or independent, 5 for a town, 2 for
    /// strategy.
    /// </summary>
    public int Weight;

    /// <summary>
    /// Null means unowned. Validate then rejects every intent for the unit as not_owner.
    /// </summary>
    public string? Owner;

    public string Key => Scope.Key;
    public string Role => Scope.Role;
    /// <summary>
    /// The epoch lives on Scope, so leases and validation read the same value.
    /// </summary>
    public long Epoch => Scope.Epoch;
}
