/*
 * Tracks construction demand and settlement stock, and runs the player-site ledger for blueprints
 * that players build. Outstanding works out what each blueprint cost slot still needs once
 * resident carries and held player loads are subtracted. PlayerSiteNeeds builds on Outstanding,
 * and HoldPlayerDelivery reserves against those needs in playerLoads, so two holds on one site
 * cannot claim the same units. A hold must then be passed to CompletePlayerDelivery, which hands
 * the amounts to DeliverToPlayerSite, or to ReleasePlayerDelivery. Shared state is buildingById,
 * playerSites, playerLoads, residentById and each settlement's Stock and Orders, and mutations set
 * Dirty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using forever.Goap.Protocol;
using Newtonsoft.Json;

namespace forever.Goap.Agents;

public sealed partial class AgentWorld
{
    /// <summary>
    /// True only when the registry knows the kind and it is both resident-scoped and durable;
    /// unknown kinds give false.
    /// </summary>
    private static bool IsPersistedTask(string kind)
    {
        ActionDescriptor descriptor;
        return ActionRegistry.TryGet(kind, out descriptor) && descriptor.Scope == ActionScope.Resident && descriptor.Durable;
    }

    /// <summary>
    /// Restores the last command, status, reason and goal from persisted state, and sets the timing
    /// fields to the current Hours so a loaded resident decides at once. A null settlement files
    /// the resident as independent.
    /// </summary>
    private void AddResident(Settlement s, ResidentRecord record)
    {
        var r = new Resident { Record = record, Settlement = s };
        if (record.SimulationState == null) record.SimulationState = new ResidentSimulationState();
        record.SimulationState.LastTierUpdateHours = Hours;
        record.SimulationState.NextDecisionTimeHours = Hours;
        r.LastCommand = record.SimulationState.LastCommandId;
        r.LastStatus = record.SimulationState.LastCommandStatus;
        r.LastReason = record.SimulationState.LastCommandReason;
        r.Goal = record.SimulationState.Goal;
        residentById[record.Id] = r;
        if (s != null) s.Residents.Add(r); else independents.Add(r);
        // Tier refresh waits until tier assignments have been initialized, but scheduler tracking
        // happens for every added resident.
        if (tierAssignmentsInitialized) RefreshSimulationTier(r);
        SchedulerTrack(r);
    }

    // Cost-slot aware reservations keep identical ingredients independent
    // and prevent a contested final unit from stalling several residents.
    internal int Outstanding(Settlement s, Building site, int costIndex)
    {
        // An invalid slot or a site without a blueprint reports nothing outstanding.
        if (site.Blueprint == null || costIndex < 0 || costIndex >= site.Blueprint.Costs.Count) return 0;
        // Example: cost 10 with 4 delivered gives 6. A resident on a construct task carrying 3 of
        // that slot's resource and a held player load of 2 leave 1.
        int needed = site.Blueprint.Costs[costIndex].Amount - site.Record.Delivered[costIndex];
        if (needed <= 0) return 0;
        // Resident carries only count when a settlement is given, but player loads for the site
        // always count.
        if (s != null) foreach (var resident in s.Residents)
        {
            if (resident.Task?.Kind != "construct" || resident.Task.SiteId != site.Record.Id || resident.Record.CarryAmount <= 0
                || resident.Record.CarryKey.Length == 0) continue;
            // A carry is charged to the first unfilled slot its key matches, the same order in
            // which DeliverToPlayerSite fills slots.
            if (FirstOpenCost(site, resident.Record.CarryKey) == costIndex) needed -= resident.Record.CarryAmount;
        }
        foreach (var load in playerLoads.Values) if (load.Site == site.Record.Id)
        {
            foreach (var item in load.Items) if (FirstOpenCost(site, item.Key) == costIndex) needed -= item.Value;
        }
        // Over-reservation is clamped, so the result is never negative.
        return Math.Max(0, needed);
    }

    private int FirstOpenCost(Building site, string key)
    {
        // Returns -1 when no unfilled slot accepts the key, so such carries reduce no slot.
        for (int i = 0; i < site.Blueprint.Costs.Count; i++)
            if (site.Record.Delivered[i] < site.Blueprint.Costs[i].Amount && catalog.Matches(site.Blueprint.Costs[i], key)) return i;
        return -1;
    }

    /// <summary>
    /// Floors the per-unit time at 2 seconds and then doubles it: 1.5 gives 4.0 and 3 gives 6.0.
    /// </summary>
    public static double ConstructionSecondsPerUnit(BlueprintDef blueprint) => Math.Max(2.0, blueprint.SecondsPerResourceUnit) * 2.0;

    // The API uses this to schedule timed construction packages; the values are
    // the same material-specific parallel rates used by the resident simulator.
    public double PlayerSiteSecondsPerUnit(Guid siteId)
    {
        Building site;
        // An unknown site or one without a blueprint yields 0.0.
        return buildingById.TryGetValue(siteId, out site) && site.Blueprint != null ? ConstructionSecondsPerUnit(site.Blueprint) : 0.0;
    }

    // Reserve a player handoff in the player-site ledger. Held items are no
    // longer settlement stock and are therefore immune to resident crafting or
    // hauling while the overlay's local carrier walks to the site.
    public bool HoldPlayerDelivery(Guid loadId, Guid siteId, IReadOnlyDictionary<string, int> items, out Dictionary<string, int> held)
    {
        held = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // An empty id, an id already held or null items is refused, and held is left empty.
        if (loadId == Guid.Empty || playerLoads.ContainsKey(loadId) || items == null) return false;
        var needs = PlayerSiteNeeds(siteId);
        foreach (var kv in items)
        {
            // Entries that are non-positive or not currently needed are skipped.
            if (kv.Value <= 0 || !needs.TryGetValue(kv.Key, out int needed) || needed <= 0) continue;
            int amount = Math.Min(kv.Value, needed);
            // held and needs ignore case, so keys that differ only by case merge and share one
            // allowance. Example: needs wood=5, items wood=3 and Wood=4, held wood=5.
            held[kv.Key] = held.TryGetValue(kv.Key, out int prior) ? prior + amount : amount;
            needs[kv.Key] = needed - amount;
        }
        // A hold that reserves nothing is not recorded.
        if (held.Count == 0) return false;
        // The ledger keeps its own copy, so later changes to the returned held dictionary do not
        // alter the reservation.
        playerLoads[loadId] = (siteId, new Dictionary<string, int>(held, StringComparer.OrdinalIgnoreCase));
        return true;
    }

    public bool HoldPlayerDelivery(Guid loadId, Guid siteId, IReadOnlyDictionary<string, int> items)
        => HoldPlayerDelivery(loadId, siteId, items, out _);

    /// <summary>
    /// Drops the reservation without delivering anything; false if the load is unknown.
    /// </summary>
    public bool ReleasePlayerDelivery(Guid loadId) => playerLoads.Remove(loadId);

    public bool CompletePlayerDelivery(Guid loadId, IReadOnlyDictionary<string, int> consumed, out bool completed)
    {
        completed = false;
        if (!playerLoads.TryGetValue(loadId, out var load)) return false;
        // The hold is removed before delivery, so Outstanding stops subtracting it just as the
        // amounts move into Delivered.
        playerLoads.Remove(loadId);
        var actual = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in load.Items)
        {
            // With consumed null the full held amount is used. Otherwise it is the smaller of the
            // held and consumed amounts, matched ignoring case, and a missing key yields 0 and
            // drops the item. Example: held wood=5 and consumed wood=3 deliver 3.
            int amount = consumed == null ? item.Value : Math.Min(item.Value, consumed.FirstOrDefault(c => string.Equals(c.Key, item.Key, StringComparison.OrdinalIgnoreCase)).Value);
            if (amount > 0) actual[item.Key] = amount;
        }
        // Empty actual is a successful no-op; a drive failure merely releases.
        return DeliverToPlayerSite(load.Site, actual, out completed);
    }

    /// <summary>
    /// Delivers everything that was held.
    /// </summary>
    public bool CompletePlayerDelivery(Guid loadId, out bool completed)
        => CompletePlayerDelivery(loadId, null, out completed);
    public int HeldPlayerLoads => playerLoads.Count;

    /// <summary>
    /// Each tool needs total matching stock of at least max(1, Amount), so a zero-amount tool still
    /// needs one unit. An empty tool list passes.
    /// </summary>
    private bool HasTools(Settlement s, BlueprintDef blueprint) => blueprint.Tools.All(tool => s.Record.Stock.Where(x => catalog.Matches(tool, x.Key)).Sum(x => x.Value) >= Math.Max(1, tool.Amount));

    private string PickStock(Settlement s, string target) => PickStock(s.Record.Stock, target);

    private string PickStock(IDictionary<string, int> stock, string target)
    {
        // The generic "food" target picks the food key with the largest positive count. Any other
        // target must exist with a positive count, or the result is null.
        if (string.Equals(target, "food", StringComparison.OrdinalIgnoreCase))
            return stock.Where(x => x.Value > 0 && catalog.IsFood(x.Key)).OrderByDescending(x => x.Value).Select(x => x.Key).FirstOrDefault();
        return stock.TryGetValue(target, out int amount) && amount > 0 ? target : null;
    }

    /// <summary>
    /// Picks the matching key with the most stock, or null when none is positive.
    /// </summary>
    private string PickStock(Settlement s, ResourceSelector selector) => s.Record.Stock.Where(x => x.Value > 0 && catalog.Matches(selector, x.Key)).OrderByDescending(x => x.Value).Select(x => x.Key).FirstOrDefault();

    private static int TakeStock(Settlement s, string key, int amount) => StockLedger.Take(s.Record, key, amount);

    private bool StillWanted(Settlement s, RecipeDef recipe)
    {
        // An output is wanted if it has a positive order, if it is food and a "food" order is
        // open, or if unfinished buildings still need more of it than is in stock. Example: sites
        // needing 4 and 3 planks against a stock of 5 give 7 > 5, so the recipe is wanted.
        foreach (string output in recipe.Outputs)
        {
            if (s.Record.Orders.TryGetValue(output, out int order) && order > 0) return true;
            if (catalog.IsFood(output) && s.Record.Orders.TryGetValue("food", out int food) && food > 0) return true;
            s.Record.Stock.TryGetValue(output, out int stock);
            int needed = 0;
            foreach (var b in s.Buildings)
            {
                if (b.Record.Completed || b.Blueprint == null) continue;
                for (int i = 0; i < b.Blueprint.Costs.Count; i++)
                    if (catalog.Matches(b.Blueprint.Costs[i], output)) needed += Math.Max(0, b.Blueprint.Costs[i].Amount - (i < b.Record.Delivered.Length ? b.Record.Delivered[i] : 0));
            }
            if (needed > stock) return true;
        }
        return false;
    }

    private void ReduceOrder(Settlement s, string key, int amount)
    {
        // Reduces the exact key's order and, for food, the generic "food" order too. An order that
        // reaches zero or less is removed. Example: bread=3 and food=2 with amount 2 leave bread=1
        // and remove food.
        foreach (string candidate in new[] { key, catalog.IsFood(key) ? "food" : "" })
        {
            if (candidate.Length == 0 || !s.Record.Orders.TryGetValue(candidate, out int current)) continue;
            if (current - amount > 0) s.Record.Orders[candidate] = current - amount; else s.Record.Orders.Remove(candidate);
        }
    }

    /// <summary>
    /// Chooses the nearest completed storage building, or falls back to the settlement's first
    /// building.
    /// </summary>
    private Building StorageFor(Settlement s, Vec3 from) => s.Buildings.Where(b => b.Record.Completed && b.Def.IsStorage).OrderBy(b => Vec3.Distance(b.Record.Position, from)).FirstOrDefault() ?? s.Buildings[0];
    /// <summary>
    /// Returns null when there are no candidates.
    /// </summary>
    private Building Nearest(Resident r, IEnumerable<Building> candidates) => candidates.OrderBy(b => Vec3.Distance(b.Record.Position, r.Record.Position)).FirstOrDefault();

    private Vec3 Offset(Vec3 center, double radius)
    {
        var up = center.Normalized();
        // The helper axis switches to X when up is close to Y, so the cross product does not
        // collapse toward zero.
        var axis = Vec3.Cross(up, Math.Abs(up.Y) < 0.9 ? new Vec3(0, 1, 0) : new Vec3(1, 0, 0)).Normalized();
        var third = Vec3.Cross(up, axis);
        double a = random.NextDouble() * Math.PI * 2.0;
        // The square root spreads points evenly over the disk's area instead of bunching them at
        // the center.
        double r = radius * Math.Sqrt(random.NextDouble());
        return adapter.ProjectToSurface(center + axis * (Math.Cos(a) * r) + third * (Math.Sin(a) * r));
    }

    /// <summary>
    /// Half the X-Z diagonal times the placement scale: a 6 by 8 footprint gives 5 before scaling.
    /// </summary>
    private double FootprintRadius(WorksiteDef def) => 0.5 * Math.Sqrt(def.ScaleX * def.ScaleX + def.ScaleZ * def.ScaleZ) * Scale(def);
    // A construction module (a component worksite) is sized in metres by its catalog; BuildingScale scales the others.
    private double Scale(WorksiteDef def) => def.PlacementMode == "Component" ? 1 : options.BuildingScale;
    private bool IsChild(Resident r) => (Hours - r.Record.BornHours) / 24.0 < options.ChildDays;
    /// <summary>
    /// Work age is 14/18 of ChildDays. With ChildDays 18, work starts on day 14 while IsChild still
    /// holds until day 18.
    /// </summary>
    private bool CanWork(Resident r) => AgeDays(r) >= options.ChildDays * 14.0 / 18.0;
    private double AgeDays(Resident r) => Math.Max(0, (Hours - r.Record.BornHours) / 24.0);
    // Durable children are ordinary residents with an age-delimited action
    // policy: they may explore/find their own care, but not perform work,
    // marriage, reproduction, trade, or other adult-only actions.
    private static bool IsWorkTask(string kind) => kind == "gather" || kind == "produce" || kind == "construct"
        || kind == "trade" || kind == "attend_market";
    /// <summary>
    /// Strips jobs and work tasks from residents below work age. It dissolves any partnership
    /// unless both sides are past child age and point at each other, so a self-partner is also
    /// cleared.
    /// </summary>
    private void RepairJuvenileState()
    {
        foreach (var r in residentById.Values)
        {
            if (!CanWork(r))
            {
                if (r.Record.JobId.Length > 0) { r.Record.JobId = ""; r.Goal = ""; Dirty = true; }
                if (r.Task != null && IsWorkTask(r.Task.Kind))
                {
                    r.Task.FailReason = "too_young_to_work";
                    FinishTask(r, r.Task);
                    r.Goal = "";
                }
            }
            if (r.Record.PartnerId == Guid.Empty) continue;
            residentById.TryGetValue(r.Record.PartnerId, out var partner);
            if (!IsChild(r) && partner != null && !ReferenceEquals(partner, r) && !IsChild(partner) && partner.Record.PartnerId == r.Record.Id) continue;
            // The partner's link is cleared only if it points back here, so a partner linked to
            // someone else keeps that link.
            if (partner != null && partner.Record.PartnerId == r.Record.Id) partner.Record.PartnerId = Guid.Empty;
            r.Record.PartnerId = Guid.Empty;
            r.Goal = "";
            homesDirty = true;
            Dirty = true;
        }
    }

    private Building AddBuilding(Settlement s, BuildingRecord record)
    {
        catalog.Worksites.TryGetValue(record.WorksiteId, out var def);
        catalog.Blueprints.TryGetValue(record.WorksiteId, out BlueprintDef blueprint);
        // Array.Resize keeps existing counts and pads with zeros or truncates, so Delivered lines
        // up index by index with the blueprint's Costs.
        if (blueprint != null && record.Delivered.Length != blueprint.Costs.Count) Array.Resize(ref record.Delivered, blueprint.Costs.Count);
        // A missing worksite definition gets a placeholder carrying only the Id, and the radius is
        // computed from it.
        var building = new Building { Record = record, Def = def ?? new WorksiteDef { Id = record.WorksiteId }, Blueprint = blueprint };
        building.Radius = FootprintRadius(building.Def);
        s.Buildings.Add(building);
        buildingById[record.Id] = building;
        return building;
    }

    /// <summary>
    /// Same setup as AddBuilding, but the site goes into playerSites rather than a settlement's
    /// list; both register it in buildingById.
    /// </summary>
    private Building AddPlayerSite(BuildingRecord record)
    {
        catalog.Worksites.TryGetValue(record.WorksiteId, out var def);
        catalog.Blueprints.TryGetValue(record.WorksiteId, out BlueprintDef blueprint);
        if (blueprint != null && record.Delivered.Length != blueprint.Costs.Count) Array.Resize(ref record.Delivered, blueprint.Costs.Count);
        var building = new Building { Record = record, Def = def ?? new WorksiteDef { Id = record.WorksiteId }, Blueprint = blueprint };
        building.Radius = FootprintRadius(building.Def);
        playerSites.Add(building);
        buildingById[record.Id] = building;
        return building;
    }

    /// <summary>
    /// Returns a snapshot list of records, not a live view.
    /// </summary>
    public IReadOnlyList<BuildingRecord> PlayerSites => playerSites.Select(b => b.Record).ToList();

    public bool PlacePlayerSite(string ownerPlayer, string worksiteId, Vec3 position, float yaw, out Guid siteId, out string error)
    {
        siteId = Guid.Empty; error = "";
        if (string.IsNullOrWhiteSpace(ownerPlayer)) { error = "unknown_player"; return false; }
        // The id must exist both as a blueprint and as a worksite.
        if (!catalog.Blueprints.ContainsKey(worksiteId) || !catalog.Worksites.TryGetValue(worksiteId, out var def)) { error = "unknown_blueprint"; return false; }
        double radius = FootprintRadius(def);
        // A module stands where it was fitted (on the ground or on its host), beside and on other modules.
        bool module = def.PlacementMode == "Component";
        Vec3 surface = module ? position : adapter.ProjectToSurface(position);
        // Every known building, player sites included, blocks placement within both radii plus one
        // unit of clearance; modules do not block one another.
        if (buildingById.Values.Any(b => !(module && b.Def.PlacementMode == "Component") && Vec3.Distance(b.Record.Position, surface) < b.Radius + radius + 1.0)) { error = "occupied"; return false; }
        // The settlement is whichever territory owns the spot, or Guid.Empty when no settlement
        // claims it.
        var record = new BuildingRecord { Id = Guid.NewGuid(), SettlementId = TerritoryOwner(surface) ?? Guid.Empty, WorksiteId = def.Id, Position = surface, Yaw = yaw, OwnerPlayer = ownerPlayer };
        var building = AddPlayerSite(record);
        // Clears the terrain over the footprint plus one unit of clearance, matching the spacing
        // used in the occupancy check.
        adapter.ClearFootprint(building.Record.Position, building.Radius + 1.0);
        Dirty = true; siteId = building.Record.Id;
        return true;
    }

    // Unlike team T5 frontier projects, player blueprints are never pooled as
    // ordinary settlement orders. Their ledger is exact and asymmetric per slot.
    public Dictionary<string, int> PlayerSiteNeeds(Guid siteId)
    {
        var needs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Unknown, non-player, completed or blueprint-less sites report no needs.
        if (!buildingById.TryGetValue(siteId, out Building site) || !playerSites.Contains(site) || site.Record.Completed
            || site.Blueprint == null) return needs;
        // If no settlement is found, Outstanding skips resident carries and subtracts only player
        // loads.
        settlementById.TryGetValue(site.Record.SettlementId, out Settlement settlement);
        for (int i = 0; i < site.Blueprint.Costs.Count; i++)
        {
            int outstanding = Outstanding(settlement, site, i);
            // Slots that resolve to the same key are summed, and slots with no resolvable key are
            // left out.
            string key = CostKey(site.Blueprint.Costs[i]);
            if (outstanding > 0 && key != null) needs[key] = (needs.TryGetValue(key, out int prior) ? prior : 0) + outstanding;
        }
        return needs;
    }

    /// <summary>
    /// Lists tool keys for any known building with a blueprint, dropping selectors that resolve to
    /// no key.
    /// </summary>
    public List<string> PlayerSiteTools(Guid siteId) => buildingById.TryGetValue(siteId, out Building site) && site.Blueprint != null
        ? site.Blueprint.Tools.Select(CostKey).Where(k => k != null).Select(k => k).ToList() : new List<string>();

    public bool DeliverToPlayerSite(Guid siteId, IReadOnlyDictionary<string, int> items, out bool completed)
    {
        completed = false;
        if (!buildingById.TryGetValue(siteId, out Building site) || !playerSites.Contains(site) || site.Blueprint == null) return false;
        // A completed site accepts nothing further and reports completion.
        if (site.Record.Completed) { completed = true; return true; }
        bool changed = false;
        foreach (var item in items)
        {
            int remaining = item.Value;
            // Each item fills matching slots in cost order, and anything beyond their remaining
            // room is discarded. Example: slot 0 wood 4 with 3 delivered and slot 1 wood 5;
            // delivering 4 wood puts 1 into slot 0 and 3 into slot 1.
            for (int i = 0; i < site.Blueprint.Costs.Count && remaining > 0; i++)
            {
                if (!catalog.Matches(site.Blueprint.Costs[i], item.Key)) continue;
                int amount = Math.Min(remaining, site.Blueprint.Costs[i].Amount - site.Record.Delivered[i]);
                if (amount <= 0) continue;
                site.Record.Delivered[i] += amount;
                changed = true;
                remaining -= amount;
            }
        }
        // The site completes once every slot is full; a blueprint with no costs completes on its
        // first delivery.
        if (site.Blueprint.Costs.Select((c, i) => site.Record.Delivered[i] >= c.Amount).All(x => x))
        {
            site.Record.Completed = true;
            adapter.ClearFootprint(site.Record.Position, site.Radius + 1.0);
        }
        // Revision only increases when a slot actually changed, although Dirty is set in either
        // case.
        if (changed) site.Record.Revision++;
        Dirty = true;
        completed = site.Record.Completed;
        return true;
    }

    public List<BlueprintOption> BlueprintOptions()
    {
        var options = new List<BlueprintOption>();
        // Options are sorted by worksite id using ordinal comparison, and blueprints without a
        // worksite definition are skipped.
        foreach (var definition in catalog.Blueprints.Values.OrderBy(b => b.WorksiteId, StringComparer.Ordinal))
        {
            if (!catalog.Worksites.TryGetValue(definition.WorksiteId, out var def)) continue;
            options.Add(new BlueprintOption {
                WorksiteId = def.Id, Size = new Vec3(def.ScaleX, def.ScaleY, def.ScaleZ) * Scale(def),
                // Keep the costs=/tools= columns as the site ledger.
                Costs = string.Join(";", definition.Costs.Select(c => { var key = CostKey(c); return key == null ? null : key + "=" + c.Amount.ToString(CultureInfo.InvariantCulture); }).Where(x => x != null)),
                Tools = string.Join(";", definition.Tools.Select(CostKey).Where(k => k != null)),
                Recipes = CraftRecipe.Format(PlayerRecipes(def.Id).Select(CraftView))
            });
        }
        return options;
    }

    /// <summary>
    /// An explicit key wins. Otherwise the first catalog resource the selector matches is used, or
    /// null if none matches.
    /// </summary>
    private string CostKey(ResourceSelector selector) => selector.Key.Length > 0 ? selector.Key
        : catalog.Resources.Keys.FirstOrDefault(k => catalog.Matches(selector, k));
    // Refresh only an unfinished player site's territory summary when a
    // different settlement has grown geometrically closer than its recorded
    // provenance.  Resident settlement claims and production are untouched.
    private void RefreshPlayerSiteTerritories()
    {
        // Skips the territory computation entirely when every player site is finished.
        if (!playerSites.Any(b => !b.Record.Completed)) return;
        var views = settlements.Select(TerritoryView).ToList();
        // Every unfinished site is reassigned, falling back to Guid.Empty when no territory owns
        // its position.
        foreach (var site in playerSites) if (!site.Record.Completed)
            site.Record.SettlementId = SettlementTerritory.Owner(views, site.Record.Position)?.Id ?? Guid.Empty;
    }

    public bool RemoveBuilding(Guid id, out string worksiteId)
    {
        worksiteId = "";
        if (!buildingById.TryGetValue(id, out Building building)) return false;
        worksiteId = building.Record.WorksiteId;
        buildingById.Remove(id);
        // A building is removed from whichever collection holds it, its settlement's list or
        // playerSites.
        if (settlementById.TryGetValue(building.Record.SettlementId, out Settlement settlement)) settlement.Buildings.Remove(building);
        playerSites.Remove(building);
        foreach (var resident in residentById.Values.ToList())
        {
            bool housed = resident.Record.HomeId == id;
            // Residents housed here lose their home, wake and go idle.
            if (housed) { resident.Record.HomeId = Guid.Empty; resident.Sleeping = false; resident.Goal = ""; resident.Activity = "idle"; }
            // Tasks aimed at this site, and sleep tasks of residents who lived here, fail with
            // building_removed after their current step is cleared.
            if (resident.Task != null && (resident.Task.SiteId == id || (housed && resident.Task.Kind == "sleep")))
            { resident.Task.FailReason = "building_removed"; resident.Task.Current = null; FinishTask(resident, resident.Task); }
        }
        homesDirty = true;
        Dirty = true;
        return true;
    }
}
