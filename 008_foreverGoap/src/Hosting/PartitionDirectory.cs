using forever.Goap.Agents;
using forever.Goap.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.Goap.Hosting;

/// <summary>
/// The partitioner's index: which planner service owns which unit, and the per-partition epoch
/// counter that keeps ownership races safe. Pure state and decisions — no sockets — so it is
/// unit-tested directly.
///
/// Each partition mode is a <i>derivation</i> from the mirrored world shape
/// (see <see cref="PartitionDirectory.Update"/>): units are derived, never stored in worlds. What
/// only the directory remembers is <b>ownership</b>, deliberately <b>sticky</b>: a unit that
/// survives a re-derivation keeps its owner and its epoch, so ordinary world change moves nothing
/// and costs no handoff. Ownership moves only when its unit vanishes, a service fails the unit's
/// <see cref="PartitionUnit.Group"/> co-location rule, a service departs with work, or the balancer intervenes.
///
/// The model is <i>groups of units</i>. Every unit belongs to a group, and a group is the smallest
/// piece of work that may be handed off: all of a city's units live together, so changing who
/// owns the city means one consistent <c>assign</c> rather than a partial handoff no unit could
/// tolerate. See <see cref="PartitionUnit.Group"/> for how each mode assigns them.
/// </summary>
public sealed class PartitionDirectory
{
    private readonly Dictionary<string, PartitionUnit> units = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PartitionService> services = new(StringComparer.Ordinal);
    /// <summary>
    /// One counter shared by all units that only ever grows, so every new grant carries a higher
    /// epoch than any earlier lease on that unit.
    /// </summary>
    private long epoch;

    // Dynamic-mode state: the resident → bucket assignment, persistent across derivations, so
    // repartitioning reuses surviving buckets and hands only residents of dissolved ones over.
    private readonly Dictionary<Guid, int> bucketOf = new();
    /// <summary>
    /// Bucket indices are never reused for anything else: an emptied bucket keeps its slot and is
    /// refilled first, because it is the emptiest.
    /// </summary>
    private readonly List<HashSet<Guid>> buckets = new();

    public PartitionMode Mode { get; }
    public int BucketSize { get; }
    public IReadOnlyCollection<PartitionUnit> Units => units.Values;
    public IReadOnlyCollection<PartitionService> Services => services.Values;

    /// <summary>Cumulative ownership changes (grants), for the <c>partition_reassignments</c> metric.</summary>
    public long Reassignments { get; private set; }

    public PartitionDirectory(PartitionMode mode, int bucketSize = 25)
    {
        Mode = mode;
        // With a size below 1 no bucket would ever have room, and every resident would open a
        // bucket of its own.
        BucketSize = Math.Max(1, bucketSize);
    }

    public bool TryGetUnit(string key, out PartitionUnit unit) => units.TryGetValue(key, out unit);

    public void AddService(string id, IEnumerable<string> roles, int workers)
    {
        // Workers divides the load when balancing, so it must stay at least 1.
        var service = new PartitionService { Id = id, Workers = Math.Max(1, workers) };
        foreach (var role in roles.Where(r => !string.IsNullOrWhiteSpace(r))) service.Roles.Add(role.Trim());
        // Adding an existing id replaces its record, and units owned under that id keep their
        // owner.
        services[id] = service;
    }

    /// <summary>
    /// Remove a service. Its units become unowning but keep their epoch — the new owner's leases
    /// use a strictly higher one, and the next <see cref="Update"/> hands them to another service.
    /// </summary>
    public void RemoveService(string id)
    {
        services.Remove(id);
        // The epoch is left as it is here; the next Assign raises it when the unit gets a new
        // owner.
        foreach (var unit in units.Values.Where(u => u.Owner == id)) unit.Owner = null;
    }

    /// <summary>Total weight owned by a service — its entities, for authoritative planning.</summary>
    public double LoadOf(string serviceId) => units.Values.Where(u => u.Owner == serviceId).Sum(u => u.Weight);

    public int UnitCount(string serviceId) => units.Values.Count(u => u.Owner == serviceId);

    /// <summary>The service currently owning a unit — who the directory would route an intent to; empty when none.</summary>
    public string OwnerOf(string unitKey) => units.TryGetValue(unitKey, out var unit) ? unit.Owner ?? "" : "";

    /// <summary>
    /// Recompute the partition from a (possibly new) world shape: re-derive units from the mode
    /// ruleset, reassign whole <see cref="PartitionUnit.Group"/>s to less-loaded accepting services, then spend
    /// at most one group move toward balance. Returns one <c>assign</c> per service whose
    /// ownership changed (grants and revocations, batched per service).
    /// </summary>
    public Dictionary<string, AssignMessage> Update(WorldShape shape)
    {
        // One batch per service, created on first use, so each service gets at most one assign per
        // update.
        var changes = new Dictionary<string, AssignMessage>(StringComparer.Ordinal);
        AssignMessage Change(string service)
        {
            if (!changes.TryGetValue(service, out var batch)) changes[service] = batch = new AssignMessage();
            return batch;
        }

        // Freshly derived units have no owner and no epoch; only surviving keys take over state
        // from the units already held.
        var desired = Derive(shape);

        // Vanished and recreated units must look new to their ex-owner.
        foreach (var unit in units.Values.Where(u => !desired.ContainsKey(u.Key)).ToList())
        {
            // A departed service gets no message, and the unit is dropped, so if it reappears it
            // takes a fresh, higher epoch through Assign.
            if (unit.Owner != null && services.ContainsKey(unit.Owner)) Change(unit.Owner).Revoked.Add(unit.Key);
            units.Remove(unit.Key);
        }

        // Surviving units keep their owner and their epoch: that is the stickiness that lets the
        // world change underneath without constant handoffs.
        foreach (var desiredUnit in desired.Values)
        {
            if (units.TryGetValue(desiredUnit.Key, out var kept))
            {
                // Fields are copied into the kept unit instead of replacing it, so Owner and
                // Scope.Epoch survive the re-derivation.
                kept.Scope.ActorIds = desiredUnit.Scope.ActorIds;
                kept.Scope.SettlementIds = desiredUnit.Scope.SettlementIds;
                kept.Weight = desiredUnit.Weight;
                kept.Group = desiredUnit.Group;
            }
            else units[desiredUnit.Key] = desiredUnit;
        }

        // Group rule first: a whole group moves (or stays) as one.
        foreach (var group in units.Values.GroupBy(u => u.Group).ToList())
        {
            var members = group.ToList();
            // Prefer an existing owner that is still registered and accepts every member's role,
            // so a partly scattered group gathers onto it.
            var owner = members.Select(u => u.Owner).FirstOrDefault(o =>
                o != null && services.TryGetValue(o, out var svc) && members.All(m => svc.Accepts(m.Role)));
            var coLocated = owner != null && members.All(u => u.Owner == owner);
            if (coLocated) continue; // the owner keeps the whole group: no handoff

            // If no service accepts the whole group, the owner stays null and Assign revokes the
            // group and leaves it unowned.
            owner ??= LeastLoaded(members, exclude: null);
            Assign(members, owner, Change);
        }

        // Then at most one move of a whole group toward balance.
        Rebalance(Change);
        return changes;
    }

    /// <summary>
    /// Authority-side gate (charter §6.7): an intent is valid only from the unit's current owner,
    /// at the unit's current epoch, for an actor the unit scopes, and of a kind its role may
    /// submit. Returns the reason string on failure, else <c>null</c>.
    /// </summary>
    public string? Validate(IntentMessage intent, string serviceId)
    {
        // Checks run in this order, so an intent from a non-owner reports not_owner even when its
        // epoch is also stale.
        if (!units.TryGetValue(intent.UnitKey, out var unit)) return "unknown_unit";
        if (unit.Owner != serviceId) return "not_owner";
        if (unit.Epoch != intent.Epoch) return "stale_epoch";
        switch (unit.Role)
        {
            case "strategy":
                // Settlement founding is the strategy service's — and the player's — alone: a
                // settlement only comes into being once the strategy unit has accepted the
                // intent, so the partitioner can never see one it has no unit for.
                return intent.Kind is "found_settlement" or "migrate" or "pioneer" && intent.ActorId == Guid.Empty
                    ? null
                    : "kind_not_allowed";
            case "town":
                // For town units the ActorId is a settlement id and is checked against the unit's
                // settlements.
                return IntentKinds.IsTownKind(intent.Kind) && unit.Scope.SettlementIds.Contains(intent.ActorId)
                    ? null
                    : (!IntentKinds.IsTownKind(intent.Kind) ? "kind_not_allowed" : "actor_not_in_unit");
            default:
                // Residents, independents and bucket units all check the actor against ActorIds.
                return IntentKinds.IsResidentKind(intent.Kind) && unit.Scope.ActorIds.Contains(intent.ActorId)
                    ? null
                    : (!IntentKinds.IsResidentKind(intent.Kind) ? "kind_not_allowed" : "actor_not_in_unit");
        }
    }

    private void Assign(List<PartitionUnit> members, string? owner, Func<string, AssignMessage> changes)
    {
        foreach (var unit in members)
        {
            // Members already held by the target keep their epoch and get no new grant.
            if (unit.Owner == owner) continue;
            if (unit.Owner != null && services.ContainsKey(unit.Owner)) changes(unit.Owner).Revoked.Add(unit.Key);
            unit.Owner = owner;
            // The epoch rises even when the unit becomes unowned, so any lease issued later is
            // newer than every earlier one.
            unit.Scope.Epoch = ++epoch;
            if (owner == null) continue;
            Reassignments++;
            changes(owner).Granted.Add(new UnitLease { Key = unit.Key, Role = unit.Role, Epoch = unit.Epoch });
        }
    }

    /// <summary>
    /// The accepting service with the smallest weighted load — load ÷ Workers (charter §2.1) — that
    /// accepts every member; ties break on service id for deterministic states. Null when none accepts.
    /// </summary>
    private string? LeastLoaded(List<PartitionUnit> members, string? exclude) =>
        services.Values
            .Where(s => s.Id != exclude && members.All(m => s.Accepts(m.Role)))
            .OrderBy(s => (LoadOf(s.Id) + 1) / s.Workers)
            .ThenBy(s => s.Id, StringComparer.Ordinal)
            .Select(s => s.Id)
            .FirstOrDefault();

    /// <summary>
    /// At most one move per update: the heaviest whole group of the busiest service whose move to
    /// the least-loaded accepting service still leaves the busiest service at least as loaded as
    /// the target (charter §6.4). A move that would merely swap which of the two is heavier is skipped.
    /// </summary>
    private void Rebalance(Func<string, AssignMessage> changes)
    {
        // With fewer than two services there is nowhere to move work.
        if (services.Count < 2) return;
        double Weighted(PartitionService s, double delta = 0) => (LoadOf(s.Id) + delta) / s.Workers;
        // On a tie the first service in dictionary order counts as the busiest.
        var busiest = services.Values.OrderByDescending(s => Weighted(s)).First();
        foreach (var groupUnits in units.Values
                     .Where(u => u.Owner == busiest.Id)
                     .GroupBy(u => u.Group)
                     .OrderByDescending(g => g.Sum(u => u.Weight)))
        {
            var members = groupUnits.ToList();
            var weight = members.Sum(u => u.Weight);
            var target = services.Values
                .Where(s => s != busiest && members.All(m => s.Accepts(m.Role)))
                .OrderBy(s => Weighted(s))
                .FirstOrDefault();
            // When no other service accepts this group, try the next lighter group.
            if (target == null) continue;
            // Example with 1 worker each: busiest 10, target 2. A group of 5 gives 5 against 7 and
            // is skipped; a group of 3 gives 7 against 5 and moves.
            if (Weighted(busiest, -weight) < Weighted(target, weight)) continue;
            Assign(members, target.Id, changes);
            // Only one move is allowed per update, so later updates continue the balancing.
            return;
        }
    }

    /// <summary>Derive the units, weights and groups the mode rules imply for a world shape.</summary>
    private Dictionary<string, PartitionUnit> Derive(WorldShape shape)
    {
        var result = new Dictionary<string, PartitionUnit>(StringComparer.Ordinal);
        void Add(string key, string role, string group, int weight,
            IEnumerable<Guid>? settlements = null, IEnumerable<Guid>? actors = null, bool all = false)
        {
            // Weights are at least 1, so every unit adds to its owner's load.
            var unit = new PartitionUnit { Group = group, Weight = Math.Max(1, weight) };
            unit.Scope.Key = key;
            unit.Scope.Role = role;
            unit.Scope.AllSettlements = all;
            if (settlements != null) unit.Scope.SettlementIds = new HashSet<Guid>(settlements);
            if (actors != null) unit.Scope.ActorIds = new HashSet<Guid>(actors);
            result[key] = unit;
        }

        // Every mode plans economic policy authoritatively across all settlements (charter §2.4)
        // and places independent pioneers — one unit no settlement group can carry.
        Add("strategy", "strategy", "strategy", 2, all: true);
        // The independents unit exists only while there are independents, and it weighs one per
        // independent.
        if (shape.Independents.Count > 0)
            Add("independents", "independents", "independents", shape.Independents.Count, actors: shape.Independents);

        foreach (var (settlement, residents) in shape.Settlements)
        {
            // The "N" format gives 32 hex digits with no hyphens, so keys stay stable for the same
            // settlement.
            var scope = settlement.ToString("N");
            // The group is the city: town unit and residents co-locate, so a city is one handoff.
            var group = $"city:{scope}";
            // Town units weigh 5. They share the city group only in City mode; otherwise each is
            // its own group.
            Add($"town:{scope}", "town", Mode == PartitionMode.City ? group : $"town:{scope}", 5, settlements: [settlement]);

            // Dynamic mode has no per-settlement residents unit, because residents are grouped
            // into buckets instead.
            if (Mode != PartitionMode.Dynamic && residents.Count > 0)
                Add($"residents:{scope}", "residents", Mode == PartitionMode.City ? group : $"residents:{scope}",
                    residents.Count, actors: residents);
        }

        if (Mode == PartitionMode.Dynamic)
        {
            // Buckets mix residents from every settlement.
            UpdateBuckets(shape.Settlements.SelectMany(s => s.Residents));
            for (var b = 0; b < buckets.Count; b++)
                if (buckets[b].Count > 0)
                    Add($"bucket:{b}", "residents", $"bucket:{b}", buckets[b].Count, actors: buckets[b]);
        }
        return result;
    }

    /// <summary>
    /// Keep the persistent resident → bucket assignment current: drop the dead, add the newborn to
    /// the emptiest bucket with room, and open a new bucket only when all are full. Survivors never
    /// move — that is the stickiness that makes dynamic grouping cheap under membership churn.
    /// </summary>
    private void UpdateBuckets(IEnumerable<Guid> residents)
    {
        // Duplicate ids collapse to one entry.
        var alive = new HashSet<Guid>(residents);
        foreach (var gone in bucketOf.Keys.Where(id => !alive.Contains(id)).ToList())
        {
            buckets[bucketOf[gone]].Remove(gone);
            bucketOf.Remove(gone);
        }
        // Newcomers are placed in id order, so the same input always gives the same buckets.
        foreach (var resident in alive.Where(id => !bucketOf.ContainsKey(id)).OrderBy(id => id))
        {
            var target = -1;
            for (var b = 0; b < buckets.Count; b++)
                if (buckets[b].Count < BucketSize && (target < 0 || buckets[b].Count < buckets[target].Count)) target = b;
            if (target < 0)
            {
                buckets.Add(new HashSet<Guid>());
                target = buckets.Count - 1;
            }
            buckets[target].Add(resident);
            bucketOf[resident] = target;
        }
    }
}
