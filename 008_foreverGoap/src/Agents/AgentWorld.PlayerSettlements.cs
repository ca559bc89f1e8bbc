using System;
using System.Linq;
using forever.Goap.Protocol;

namespace forever.Goap.Agents;

public sealed partial class AgentWorld
{
    /// <summary>
    /// A player founds a settlement at a site: a capital kind's town with its hall, unless the site lies
    /// in another settlement's territory ("occupied"). Returns the new id, or Guid.Empty with the reason.
    /// </summary>
    public Guid FoundPlayerSettlement(Vec3 site, out string error)
    {
        error = "";
        var kind = catalog.CapitalCityKinds().FirstOrDefault();
        if (kind == null) { error = "unknown_city_kind"; return Guid.Empty; }
        if (TerritoryOwner(adapter.ProjectToSurface(site)) != null) { error = "occupied"; return Guid.Empty; }
        return CreateSettlement(kind, site);
    }

    /// <summary>
    /// A player recruits a resident or wanderer into a settlement: "" when it moves in, else why not
    /// (unknown_resident, unknown_settlement, already_resident, busy while a production cycle is committed).
    /// </summary>
    public string RecruitResident(Guid residentId, Guid settlementId)
    {
        var resident = residentById.TryGetValue(residentId, out var known) ? known : independents.FirstOrDefault(r => r.Record.Id == residentId);
        if (resident == null) return "unknown_resident";
        if (!settlementById.TryGetValue(settlementId, out var settlement)) return "unknown_settlement";
        if (resident.Settlement == settlement) return "already_resident";
        if (InCommittedProduceCycle(resident)) return "busy";
        Settle(resident, settlement);
        return "";
    }

    /// <summary>The hours the settlement's food stock feeds its residents: a unit a meal, a meal each time hunger fills (1 / HungerPerHour hours).</summary>
    public double SettlementFoodHours(Guid settlementId)
    {
        if (!settlementById.TryGetValue(settlementId, out var settlement)) return 0;
        int food = settlement.Record.Stock.Where(p => catalog.IsFood(p.Key)).Sum(p => p.Value);
        return food / (double)Math.Max(1, settlement.Residents.Count) / options.HungerPerHour;
    }
}
