/*
 * Handles intents aimed at settlements and residents: founding and creating settlements, spawning
 * and moving residents, assigning jobs and orders, upgrading buildings, reproduction, migration
 * and pioneering. Most handlers look up the acting settlement from intent.ActorId and return a
 * short status string, either "completed" or a reason code. Complete reports a command's outcome
 * on the acting resident and raises ResultReady. The handlers share the settlement, resident and
 * building dictionaries, the random generators, and the Dirty and homesDirty flags.
 * ResolveSingleCheckpoint keeps a single pending token and snapshot across calls until the
 * persistence callback stops answering Pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using forever.Goap;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    public sealed partial class AgentWorld
    {
        /// <summary>
        /// With no PersistenceCheckpoint callback, the status is Durable and boundary stays null.
        /// Otherwise one token and one snapshot are reused across calls while the callback answers
        /// Pending. For example, the first call allocates token 5 and gets Pending, and the next
        /// call hands over 5 again with the same snapshot. When that call returns Durable, the
        /// pending fields are cleared and LastResolvedCheckpointToken becomes 5.
        /// </summary>
        private PersistenceCheckpointStatus ResolveSingleCheckpoint(Guid residentId, out AgentWorldSnapshot boundary)
        {
            boundary = null;
            if (PersistenceCheckpoint == null)
                return PersistenceCheckpointStatus.Durable;
            // A token of zero means nothing is pending, so a fresh token is drawn and tied to this
            // resident.
            if (pendingCheckpointToken == 0)
            {
                pendingCheckpointToken = ++nextCheckpointToken;
                pendingCheckpointResidentId = residentId;
                // The scheduler is told about this resident as soon as a checkpoint becomes
                // pending on its behalf.
                SchedulerReadinessChanged(residentId);
            }
            var token = pendingCheckpointToken;
            try
            {
                if (pendingCheckpointSnapshot == null)
                {
                    // The snapshot is taken only once per pending token and is timed under the
                    // Snapshot stage when Performance is set.
                    using (Performance?.Measure(SimulationStage.Snapshot))
                        pendingCheckpointSnapshot = CaptureSnapshot(ReuseCheckpointRecords);
                }
                // boundary is assigned before the callback runs, so callers see the snapshot even
                // when the answer is Pending.
                boundary = pendingCheckpointSnapshot;
                var status = PersistenceCheckpoint(token, pendingCheckpointSnapshot);
                // Any answer other than Pending ends this token, and the next call starts a new
                // one.
                if (status != PersistenceCheckpointStatus.Pending)
                {
                    pendingCheckpointToken = 0;
                    pendingCheckpointResidentId = Guid.Empty;
                    pendingCheckpointSnapshot = null;
                    LastResolvedCheckpointToken = token;
                    LastResolvedCheckpointStatus = status;
                }
                // Failed also raises PersistenceFaulted, and this method never clears that flag.
                if (status == PersistenceCheckpointStatus.Failed)
                    PersistenceFaulted = true;
                return status;
            }
            catch (Exception error)
            {
                // An exception from the capture or from the callback is treated like a Failed
                // answer. The same pending fields are reset and the fault is flagged. boundary
                // stays null if the capture threw, and holds the snapshot if the callback threw.
                Diagnostics?.Invoke($"[GOAP] durable construction checkpoint failed: {error.Message}");
                pendingCheckpointToken = 0;
                pendingCheckpointResidentId = Guid.Empty;
                pendingCheckpointSnapshot = null;
                LastResolvedCheckpointToken = token;
                LastResolvedCheckpointStatus = PersistenceCheckpointStatus.Failed;
                PersistenceFaulted = true;
                return PersistenceCheckpointStatus.Failed;
            }
        }

        /// <summary>
        /// The outcome is recorded on the acting resident only if one exists under actorId. The
        /// terminal state is written when this is the resident's active command. It is also written
        /// for a "construct" command (any case) that differs from the last recorded command id,
        /// even when it is no longer active.
        /// </summary>
        private void Complete(Guid commandId, Guid actorId, string unitKey, CommandStatus status, string reason,
            string kind = "", string target = "")
        {
            if (residentById.TryGetValue(actorId, out var resident))
            {
                resident.LastCommand = commandId;
                resident.LastStatus = status;
                resident.LastReason = reason;
                if (resident.Record.SimulationState.ActiveCommandId == commandId ||
                    (resident.Record.SimulationState.LastCommandId != commandId &&
                     string.Equals(kind, "construct", StringComparison.OrdinalIgnoreCase)))
                {
                    SetTerminalState(resident, commandId, unitKey, kind, target, status, reason);
                }
            }
            // ResultReady is raised even when the actor is not a known resident.
            ResultReady?.Invoke(new ResultMessage
            {
                CommandId = commandId, ActorId = actorId, UnitKey = unitKey, Status = status, Reason = reason
            });
        }

        /// <summary>
        /// Founding a settlement uses the same world-placement path as placing a building.
        /// </summary>
        private string FoundSettlement(IntentMessage intent)
        {
            return BeginWorldPlacement(intent);
        }

        /// <summary>
        /// Draws one name plus up to 32 retries, avoiding existing settlement names without regard
        /// to case. If the last draw still clashes, " 2", " 3" and so on are appended. For example,
        /// with "Oakford" and "Oakford 2" taken, the result is "Oakford 3".
        /// </summary>
        private string UniqueTownName()
        {
            var names = new HashSet<string>(settlements.Select(s => s.Record.Name), StringComparer.OrdinalIgnoreCase);
            var name = NameGenerator.Town(random);
            for (int i = 0; i < 32 && names.Contains(name); i++) name = NameGenerator.Town(random);
            var stem = name;
            for (int n = 2; names.Contains(name); n++) name = $"{stem} {n}";
            return name;
        }

        // A settlement with no archetype and no affiliation is a capital;
        // every other settlement counts as a pioneer settlement.
        internal static bool IsCapital(SettlementRecord r) =>
            r.ArchetypeId.Length == 0 && r.AffiliatedSettlementId == Guid.Empty;

        private int CapitalCount() => settlements.Count(s => IsCapital(s.Record));
        /// <summary>
        /// Every settlement that is not a capital is counted as a pioneer.
        /// </summary>
        private int PioneerCount() => settlements.Count - CapitalCount();

        public Guid CreateSettlement(CityKindDef kind, Vec3 site)
            => CreateSettlement(kind, site, null);

        // A settlement founded from a donor takes its starting kit out of the
        // donor's stock; a pioneered settlement without a donor starts with none.
        private Guid CreateSettlement(CityKindDef kind, Vec3 site, Settlement donor,
            ArchetypeDef archetype = null, bool pioneered = false, string culture = "")
        {
            // consumes is true for donor-founded or pioneered settlements. These take no free kit
            // and get no bootstrap residents. Only the public overload (no donor, not pioneered)
            // receives the full kit.
            var consumes = donor != null || pioneered;
            // The archetype's StrategyId wins when it is non-empty; otherwise the kind's strategy
            // is used.
            var baseline = catalog.Strategy(archetype?.StrategyId is { Length: > 0 } strategyId
                ? strategyId
                : kind.StrategyId);
            // A scratch record that only collects Stock and StockQuality through StockLedger; both
            // are copied into the real record below.
            var stock = new SettlementRecord();
            // A non-null StartKit replaces the strategy's resources even if it is empty.
            var kit = archetype?.StartKit ?? baseline.InitialResources;
            foreach (var line in kit)
            {
                var amount = line.Value;
                // The donor gives at most half of what it holds of each line.
                var quality = 0;
                if (donor != null)
                {
                    // Integer halving: the kit asks for 10 and the donor holds 7, so 7/2 = 3 is
                    // taken. A donor holding 1 gives 0 and the line is skipped.
                    amount = Math.Min(amount, StockLedger.Amount(donor.Record, line.Key) / 2);
                    if (amount <= 0) continue;
                    // The new settlement inherits the quality of the donor's goods.
                    quality = StockLedger.Take(donor.Record, line.Key, amount);
                }
                else if (consumes)
                {
                    // A pioneered settlement without a donor skips every line and starts with
                    // empty stock.
                    continue;
                }
                // Without a donor the quality stays 0.
                StockLedger.Add(stock, line.Key, amount, quality);
            }
            // BootstrapSpawned is preset to InitialResidents for consuming settlements, so
            // SpawnBootstrapResident answers "bootstrap_complete" for them at once.
            var record = new SettlementRecord
            {
                Id = Guid.NewGuid(),
                Name = UniqueTownName(),
                StrategyId = baseline.Id,
                CityWorksiteId = kind.WorksiteId,
                Center = adapter.ProjectToSurface(site),
                ColorRgba = kind.ColorRgba,
                FoundedHours = Hours,
                BootstrapSpawned = consumes ? baseline.InitialResidents : 0,
                Stock = stock.Stock,
                StockQuality = stock.StockQuality,
                Treasury = catalog.Economy.Enabled
                    // The starting treasury depends on the founding kind.
                    ? (consumes
                        ? catalog.Economy.SettlementTreasury
                        : catalog.Economy.CapitalTreasury)
                    : 0,
                ArchetypeId = archetype?.Id ?? "",
                // Culture comes from the archetype, then the caller, then the
                // donor, and finally the strategy.
                Culture = archetype is { Culture.Length: > 0 } ? archetype.Culture
                    : culture.Length > 0 ? culture
                    : donor?.Record.Culture is { Length: > 0 } withCulture ? withCulture
                    : baseline.Culture,
                // A settlement stays affiliated with its donor unless its archetype opts out.
                AffiliatedSettlementId = donor != null && !string.Equals(archetype?.Affiliation, "none", StringComparison.OrdinalIgnoreCase)
                    ? donor.Record.Id
                    : Guid.Empty
            };
            var settlement = new Settlement { Record = record, Strategy = baseline };
            settlements.Add(settlement);
            settlementById[record.Id] = settlement;
            // Every settlement starts with a completed hall of its kind's worksite at the
            // projected center. The ground is then cleared two units beyond the hall's radius.
            var hall = AddBuilding(settlement, new BuildingRecord
            {
                Id = Guid.NewGuid(), SettlementId = record.Id, WorksiteId = kind.WorksiteId, Position = record.Center, Completed = true
            });
            adapter.ClearFootprint(record.Center, hall.Radius + 2);
            Dirty = true;
            return record.Id;
        }

        /// <summary>
        /// The counter is incremented before the source is chosen, so a stray taken from elsewhere
        /// and a newly spawned resident both use up the bootstrap quota.
        /// </summary>
        private string SpawnBootstrapResident(IntentMessage intent)
        {
            if (!settlementById.TryGetValue(intent.ActorId, out var settlement))
                return "unknown_settlement";
            if (settlement.Record.BootstrapSpawned >= settlement.Strategy.InitialResidents)
                return "bootstrap_complete";
            settlement.Record.BootstrapSpawned++;
            // A crowded settlement elsewhere may give up a resident instead.
            var wanderer = settlements
                .Where(o => o != settlement && options.PopulationCap > 0 &&
                            o.Residents.Count >= options.PopulationCap * catalog.Emigration.CrowdingFrom)
                .OrderByDescending(o => o.Residents.Count)
                .FirstOrDefault();
            // Emigrant is called with interruptible true, so residents in a committed production
            // cycle are never taken. A resident moved here keeps its own coins and gets no
            // starting coins.
            if (wanderer != null && Emigrant(wanderer, true) is { } stray)
            {
                MoveResident(stray, settlement);
                return "completed";
            }
            // The founding residents are balanced between the genders.
            var gender = settlement.Residents.Count(r => r.Record.Gender == Gender.Male) <=
                         settlement.Residents.Count(r => r.Record.Gender == Gender.Female)
                ? Gender.Male : Gender.Female;
            // The birth time is set 480 hours before now, so the resident starts with that age
            // rather than as a newborn.
            var newId = SpawnResident(settlement, gender, Offset(settlement.Record.Center, 6), Hours - 480);
            if (catalog.Economy.Enabled && residentById.TryGetValue(newId, out var founding))
                founding.Record.Coins = catalog.Economy.ResidentStartCoins;
            return "completed";
        }

        /// <summary>
        /// A null settlement gives an empty SettlementId. Every new resident starts with hunger 0.2
        /// and energy 0.9 at a surface-projected position.
        /// </summary>
        private Guid SpawnResident(Settlement s, Gender gender, Vec3 position, double bornHours)
        {
            var record = new ResidentRecord
            {
                Id = Guid.NewGuid(),
                SettlementId = s?.Record.Id ?? Guid.Empty,
                Name = NameGenerator.Person(random, gender),
                Gender = gender,
                Position = adapter.ProjectToSurface(position),
                BornHours = bornHours,
                Hunger = 0.2f,
                Energy = 0.9f
            };
            AddResident(s, record);
            homesDirty = true;
            Dirty = true;
            return record.Id;
        }

        /// <summary>
        /// Only one resident is given the job per intent. It must be able to work and have no job;
        /// idle residents (no Task) are preferred. OrderBy is stable, so ties keep the settlement's
        /// resident order.
        /// </summary>
        private string AssignJob(IntentMessage intent)
        {
            if (!settlementById.TryGetValue(intent.ActorId, out var settlement))
                return "unknown_settlement";
            if (!catalog.Jobs.ContainsKey(intent.Target))
                return "unknown_job";
            var worker = settlement.Residents.Where(r => CanWork(r) && r.Record.JobId.Length == 0)
                .OrderBy(r => r.Task == null ? 0 : 1).FirstOrDefault();
            if (worker == null) return "no_candidate";
            worker.Record.JobId = intent.Target;
            return "completed";
        }

        /// <summary>
        /// Clears the job of one matching holder (job id compared without regard to case),
        /// preferring an idle one. Any current task is left running.
        /// </summary>
        private string ReleaseJob(IntentMessage intent)
        {
            if (!settlementById.TryGetValue(intent.ActorId, out var settlement))
                return "unknown_settlement";
            var worker = settlement.Residents.Where(r => string.Equals(r.Record.JobId, intent.Target, StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => r.Task == null ? 0 : 1).FirstOrDefault();
            if (worker == null) return "no_worker";
            worker.Record.JobId = "";
            return "completed";
        }

        private string SetOrder(IntentMessage intent)
        {
            if (!settlementById.TryGetValue(intent.ActorId, out var settlement))
                return "unknown_settlement";
            if (intent.Target.Length == 0) return "missing_resource";
            // An amount of zero or less removes the order for that resource; a positive amount
            // sets or replaces it.
            if (intent.Amount <= 0) settlement.Record.Orders.Remove(intent.Target);
            else settlement.Record.Orders[intent.Target] = intent.Amount;
            return "completed";
        }

        private string PlaceBuilding(IntentMessage intent)
        {
            return BeginWorldPlacement(intent);
        }

        // Target "buildingId>key": a modifier key is paid out of the settlement's
        // stock and applied to the building; the building's upgrade key
        // re-blueprints the same structure in place, crediting the materials
        // already delivered for its old blueprint.
        private string Upgrade(IntentMessage intent)
        {
            if (!settlementById.TryGetValue(intent.ActorId, out var settlement))
                return "unknown_settlement";
            // The target must split into exactly two parts, and the first must parse as a building
            // id.
            var parts = intent.Target.Split('>');
            if (parts.Length != 2 || !Guid.TryParse(parts[0], out var id))
                return "bad_target";
            // The building has to belong to the acting settlement, not just exist.
            if (!buildingById.TryGetValue(id, out var building) || !settlement.Buildings.Contains(building))
                return "unknown_building";
            if (!building.Record.Completed)
                return "not_completed";
            var key = parts[1];
            // Modifier keys are checked first, so a key that is both a modifier and the upgrade
            // name acts as a modifier.
            if (catalog.Modifiers.TryGetValue(key, out var modifier))
            {
                if (!modifier.AppliesTo(building.Def))
                    return "not_applicable";
                // Expired modifiers are pruned first so that one which has lapsed can be bought
                // again instead of returning "already_active".
                PruneModifiers(building);
                if (building.Record.Modifiers.ContainsKey(modifier.Id))
                    return "already_active";
                // Each cost line is checked on its own against the summed amount of every stock
                // key the catalog matches to it.
                if (!modifier.Cost.All(c => settlement.Record.Stock
                        .Where(x => catalog.Matches(c, x.Key)).Sum(x => x.Value) >= c.Amount))
                    return "missing_materials";
                // Payment is taken one unit at a time; PickStock chooses which matching stock key
                // pays each unit.
                foreach (var c in modifier.Cost)
                    for (int i = 0; i < c.Amount; i++)
                        TakeStock(settlement, PickStock(settlement, c), 1);
                // The value stored is the expiry hour, with 0 meaning permanent. For example, at
                // Hours 100 with a 24-hour duration it stores 124, and PruneModifiers removes it
                // once Hours reaches 124.
                building.Record.Modifiers[modifier.Id] = modifier.DurationHours > 0
                    ? Hours + modifier.DurationHours
                    : 0;
                Dirty = true;
                return "completed";
            }
            if (!string.Equals(building.Def.UpgradeTo, key, StringComparison.OrdinalIgnoreCase))
                return "unknown_upgrade";
            if (!catalog.Worksites.TryGetValue(building.Def.UpgradeTo, out var target) ||
                !catalog.Blueprints.TryGetValue(target.Id, out var blueprint))
                return "unknown_blueprint";
            // One builder per settlement: no concurrent renovation.
            if (settlement.Buildings.Any(b => !b.Record.Completed))
                return "busy";
            // Credit comes from the old blueprint's costs, summed per key without regard to case;
            // unnamed cost lines give no credit.
            var available = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (building.Blueprint != null)
                foreach (var c in building.Blueprint.Costs.Where(c => c.Key.Length > 0))
                    available[c.Key] = available.TryGetValue(c.Key, out var n) ? n + c.Amount : c.Amount;
            // Credit is spent in order across the new blueprint's lines, so lines sharing a key
            // share it. For example, old stone 10 against new lines stone 6 and stone 8 delivers 6
            // and then 4.
            var delivered = new int[blueprint.Costs.Count];
            for (int i = 0; i < blueprint.Costs.Count; i++)
            {
                var item = blueprint.Costs[i];
                if (item.Key.Length == 0 || !available.TryGetValue(item.Key, out var have)) continue;
                delivered[i] = Math.Min(item.Amount, have);
                available[item.Key] = have - delivered[i];
            }
            building.Record.WorksiteId = target.Id;
            // The upgrade finishes at once only if every line is fully credited; a blueprint with
            // no costs is complete immediately.
            building.Record.Completed = delivered.Select((d, i) => d >= blueprint.Costs[i].Amount).All(x => x);
            building.Record.Delivered = delivered;
            building.Record.Revision++;
            building.Def = target;
            building.Blueprint = blueprint;
            building.Radius = FootprintRadius(target);
            // Modifiers no longer in the catalog, or not applicable to the new worksite, are
            // dropped.
            foreach (var modifierId in building.Record.Modifiers.Keys.ToList())
            {
                if (!catalog.Modifiers.TryGetValue(modifierId, out var def) || !def.AppliesTo(target))
                    building.Record.Modifiers.Remove(modifierId);
            }
            homesDirty = true;
            // The ground is cleared one unit beyond the new footprint radius.
            adapter.ClearFootprint(building.Record.Position, building.Radius + 1);
            Dirty = true;
            return "completed";
        }

        /// <summary>
        /// Returns None without pruning when the building has no modifiers. Otherwise expired
        /// entries are pruned first, which can set Dirty, so lapsed modifiers never count.
        /// </summary>
        private ProductionEffect EffectOf(Building building)
        {
            if (building.Record.Modifiers.Count == 0)
                return ProductionEffect.None;
            PruneModifiers(building);
            return catalog.Effect(building.Def, building.Record.Modifiers.Keys);
        }

        /// <summary>
        /// An entry has expired when its hour is positive and not later than Hours; zero entries
        /// are permanent. Keys are copied to an array before removal so the dictionary is not
        /// changed while being enumerated.
        /// </summary>
        private void PruneModifiers(Building building)
        {
            foreach (var key in building.Record.Modifiers
                         .Where(m => m.Value > 0 && m.Value <= Hours)
                         .Select(m => m.Key)
                         .ToArray())
            {
                building.Record.Modifiers.Remove(key);
                Dirty = true;
            }
        }

        /// <summary>
        /// Returns a copy of the keys, which can include expired modifiers not yet pruned, and an
        /// empty collection for an unknown building.
        /// </summary>
        public IReadOnlyCollection<string> ModifiersOf(Guid buildingId)
            => buildingById.TryGetValue(buildingId, out var b)
                ? b.Record.Modifiers.Keys.ToList()
                : Array.Empty<string>();

        private string Reproduce(IntentMessage intent)
        {
            if (!settlementById.TryGetValue(intent.ActorId, out var settlement))
                return "unknown_settlement";
            // Any adult couple sharing a home may conceive. The reproduction
            // recipe's success chance, if there is one, overrides the
            // strategy's nightly growth chance.
            var couple = settlement.Residents.FirstOrDefault(r =>
                r.Record.Gender == Gender.Male && !IsChild(r) && r.Record.HomeId != Guid.Empty &&
                residentById.TryGetValue(r.Record.PartnerId, out var wife) && !IsChild(wife) &&
                wife.Record.PartnerId == r.Record.Id && wife.Record.Gender != r.Record.Gender &&
                wife.Record.HomeId == r.Record.HomeId);
            if (couple == null) return "no_couple";
            // The population cap is checked only after a couple is found, and a cap of zero or
            // less disables it.
            if (options.PopulationCap > 0 && settlement.Residents.Count >= options.PopulationCap)
                return "population_cap";
            var chance = settlement.Strategy.NightGrowthChance;
            var birth = catalog.Recipes.FirstOrDefault(r => r.IsReproduction);
            if (birth != null) chance = birth.SuccessChance;
            // Succeeds when the roll does not exceed the chance. With chance 0.3, a roll of 0.5
            // fails and 0.2 succeeds.
            if (random.NextDouble() > chance) return "failed:no_luck";
            // LastGrowthHours is updated only on a successful birth.
            settlement.Record.LastGrowthHours = Hours;
            var nestPosition = buildingById.TryGetValue(couple.Record.HomeId, out var nest)
                ? nest.Record.Position : settlement.Record.Center;
            // The newborn's birth time is now, with an even chance of either gender. It appears
            // near the couple's home, or near the center if the home building is unknown.
            SpawnResident(settlement, random.NextDouble() < 0.5 ? Gender.Male : Gender.Female, Offset(nestPosition, 3), Hours);
            return "completed";
        }

        private string Migrate(IntentMessage intent)
        {
            // The target is "fromId>toId"; intent.ActorId is not used here.
            var parts = intent.Target.Split('>');
            if (parts.Length != 2 || !Guid.TryParse(parts[0], out var fromId) || !Guid.TryParse(parts[1], out var toId))
                return "bad_target";
            if (!settlementById.TryGetValue(fromId, out var from) || !settlementById.TryGetValue(toId, out var to) || from == to)
                return "unknown_settlement";
            // Migration only happens from a settlement at or over the cap; a cap of zero or less
            // turns it off.
            if (options.PopulationCap <= 0 || from.Residents.Count < options.PopulationCap)
                return "not_crowded";
            // Integer arithmetic: with cap 10 the limit is 30/4 = 7, so a host with 7 or more
            // residents refuses.
            if (to.Residents.Count >= options.PopulationCap * 3 / 4)
                return "target_crowded";
            var mover = Emigrant(from, true);
            if (mover == null)
                return "no_emigrant";
            // A coupled resident takes their partner along when the partner
            // lives in the same settlement.
            var spouse = mover.Record.PartnerId != Guid.Empty && residentById.TryGetValue(mover.Record.PartnerId, out var partner)
                         && partner.Settlement == from ? partner : null;
            // The host may refuse the arrivals by their culture, origin and number.
            var refusal = ImmigrationRefusal(to, from.Record.Culture, from.Record.Id, spouse != null ? 2 : 1);
            if (refusal.Length > 0)
            {
                ImmigrationsRefused++;
                return refusal;
            }
            // The arrival is recorded before either resident moves. The spouse is not checked
            // against the host's limit or for a committed production cycle.
            RecordArrival(to);
            MoveResident(mover, to);
            if (spouse != null) MoveResident(spouse, to);
            Diagnostics?.Invoke($"[GOAP] {mover.Record.Name}{(spouse != null ? $" and {spouse.Record.Name}" : "")} moved from {from.Record.Name} to {to.Record.Name} (town full)");
            return "completed";
        }

        public int PioneerSettlementsFounded { get; private set; }

        /// <summary>
        /// intent.Target names the settlement to leave from. MaxTravellingGroups of zero or less
        /// blocks pioneering entirely.
        /// </summary>
        private string Pioneer(IntentMessage intent)
        {
            if (!Guid.TryParse(intent.Target, out var centerId) || !settlementById.TryGetValue(centerId, out var center))
                return "unknown_settlement";
            var em = catalog.Emigration;
            if (em.MaxTravellingGroups <= 0 || TravellingGroups() >= em.MaxTravellingGroups)
                return "max_travellers";
            // MinTownAgeDays is converted to hours to compare with the founding time.
            if (Hours - center.Record.FoundedHours < em.MinTownAgeDays * 24)
                return "town_too_young";
            if (EmigrationPressure(center, 0) < em.Threshold)
                return "no_pressure";
            var founder = Emigrant(center, true);
            if (founder == null)
                return "no_emigrant";
            var spouse = founder.Record.PartnerId != Guid.Empty && residentById.TryGetValue(founder.Record.PartnerId, out var partner)
                         && partner.Settlement == center ? partner : null;
            StartJourney(founder, spouse, center, null);
            return "completed";
        }

        // Crowding pressure at the current population ceiling.
        private double EmigrationPressure(Settlement s, int returning)
        {
            // Only adults are counted. returning seeds every counter and is added to the total, so
            // residents away can be included. settled counts adults without a home and jobless
            // counts adults without a job. For example, with returning 0, 10 residents, 8 adults,
            // 2 homeless and 3 jobless, the call is Pressure(10, cap, 8, 2, 3).
            int residents = returning, settled = returning, jobless = returning;
            foreach (var r in s.Residents)
            {
                if (IsChild(r)) continue;
                residents++;
                if (r.Record.HomeId == Guid.Empty) settled++;
                if (r.Record.JobId.Length == 0) jobless++;
            }
            return catalog.Emigration.Pressure(s.Residents.Count + returning, options.PopulationCap, residents, settled, jobless);
        }

        // Weighted roll among the archetypes that fit the donor's size and
        // its number of adults.
        private ArchetypeDef ChooseArchetype(int donorResidents, int adults)
        {
            var fits = catalog.Archetypes.Where(a => a.MinAdults <= adults
                && donorResidents >= a.MinDonorResidents).ToList();
            if (fits.Count == 0) return null;
            // The roll falls in [0, total weight), and weights are subtracted until it drops below
            // zero. With weights 1 and 3, a roll of 2.5 leaves 1.5 after the first and goes
            // negative on the second, so the second is chosen.
            var roll = random.NextDouble() * fits.Sum(a => a.Weight);
            foreach (var a in fits)
            {
                roll -= a.Weight;
                if (roll < 0) return a;
            }
            // Reached when the subtraction never drops below zero, for example when every weight
            // is 0 and the roll is 0.
            return fits[fits.Count - 1];
        }

        private void Interrupt(Resident r, string reason)
        {
            // A harvest whose outcome is not yet applied must be reconciled
            // before the resident can be interrupted.
            if (r.Record.SimulationState.Gather?.Operation != null && !r.Record.SimulationState.Gather.Applied)
            {
                Diagnostics?.Invoke($"[GOAP] interruption deferred until harvest outcome is reconciled: resident={r.Record.Id:D} reason={reason}");
                return;
            }
            // A production cycle whose inputs are already consumed must output
            // first; the interruption reason is kept for later.
            if (r.Task?.Kind == "produce" &&
                r.Record.SimulationState.Produce?.CycleInputsConsumed == true)
            {
                var producing = r.Record.SimulationState.Produce;
                if (string.IsNullOrEmpty(producing.DeferredInterruptReason))
                {
                    producing.DeferredInterruptReason = reason;
                    Dirty = true;
                }
                Diagnostics?.Invoke($"[GOAP] interruption deferred until the committed production cycle is output: resident={r.Record.Id:D} reason={reason}");
                return;
            }
            // Residents approaching this one socially have their approach task failed with the
            // same reason. The list is copied first because finishing a task may change it.
            foreach (var approacher in r.SocialApproaches.ToList())
            {
                if (approacher.Task is { } approach)
                {
                    approach.FailReason = reason;
                    FinishTask(approacher, approach);
                }
            }
            // The resident is woken even when there is no task to fail.
            r.Sleeping = false;
            if (r.Task == null) return;
            r.Task.FailReason = reason;
            // Current is cleared before FinishTask so the failed task ends without an active step.
            r.Task.Current = null;
            FinishTask(r, r.Task);
        }

        /// <summary>
        /// Candidates must be able to work. With interruptible set, residents in a committed
        /// production cycle are skipped. A candidate must be jobless, homeless, or share its job
        /// with another resident, so the sole holder of a job is kept. Idle, jobless, homeless and
        /// unpartnered residents are ranked first, and remaining ties are broken randomly with
        /// voyageRng.
        /// </summary>
        private Resident Emigrant(Settlement from, bool interruptible = false)
        {
            var roles = from.Residents.Where(r => r.Record.JobId.Length > 0)
                .GroupBy(r => r.Record.JobId).ToDictionary(g => g.Key, g => g.Count());
            return from.Residents.Where(r => CanWork(r) &&
                        (!interruptible || r.Task == null || !InCommittedProduceCycle(r)) &&
                        (r.Record.JobId.Length == 0 ||
                         r.Record.HomeId == Guid.Empty ||
                         (roles.TryGetValue(r.Record.JobId, out var c) && c > 1)))
                .OrderBy(r => r.Task == null ? 0 : 1)
                .ThenBy(r => r.Record.JobId.Length == 0 ? 0 : 1)
                .ThenBy(r => r.Record.HomeId == Guid.Empty ? 0 : 1)
                .ThenBy(r => r.Record.PartnerId == Guid.Empty ? 0 : 1)
                .ThenByDescending(r => voyageRng.NextDouble())
                .FirstOrDefault();
        }

        private static bool InCommittedProduceCycle(Resident resident)
        {
            // The same condition under which Interrupt defers and keeps the reason for later.
            return resident.Task?.Kind == "produce" &&
                resident.Record.SimulationState.Produce?.CycleInputsConsumed == true;
        }

        private void MoveResident(Resident r, Settlement to)
        {
            // If Interrupt defers because the cycle is committed, the move still goes ahead.
            if (r.Task?.Kind == "produce" && r.Settlement != to)
                Interrupt(r, "emigrated");
            r.Settlement?.Residents.Remove(r);
            r.Settlement = to;
            to.Residents.Add(r);
            r.Record.SettlementId = to.Record.Id;
            // Home and job are cleared and the goal names the new settlement. The scheduler is
            // told the resident's decision changed, and housing is flagged through homesDirty.
            r.Record.HomeId = Guid.Empty;
            r.Record.JobId = "";
            r.Goal = "migrate:" + to.Record.Name;
            SchedulerDecisionChanged(r);
            homesDirty = true;
            Dirty = true;
        }
    }
}
