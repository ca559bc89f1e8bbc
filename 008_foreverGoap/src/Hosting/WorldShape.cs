using forever.Goap.Agents;
using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.Goap.Hosting;

/// <summary>
/// Shape-only world mirror for the partitioner (charter §2.1): which settlements exist, which
/// residents belong to each, who the independents are. No resources, storage or personality —
/// the partitioner derives home units from this and never plans.
/// </summary>
public sealed class WorldShape
{
    public List<(Guid Settlement, List<Guid> Residents)> Settlements = [];
    public List<Guid> Independents = [];

    public static WorldShape Of(AgentWorld world)
    {
        var shape = new WorldShape();
        // Only the settlement ids are used here; the load value is discarded.
        foreach (var (id, _) in world.SettlementLoad())
            shape.Settlements.Add((id, world.ResidentIds(id).ToList()));
        shape.Independents.AddRange(world.IndependentIds());
        return shape;
    }
}
