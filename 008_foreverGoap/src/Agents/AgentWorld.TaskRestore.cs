/*
 * Rebuilds each resident's unfinished task after a load and assigns homes to settlement residents.
 * The restore step checks every saved task against its kind's rules and either rebuilds a TaskRun
 * with a fresh routine or records a persistence fault and stops. Home assignment counts how many
 * residents each completed house holds, clears homes that no longer count, brings couples together
 * and then places the homeless. The rest answers persistence and admin queries and builds
 * FactsMessage snapshots for unit scopes, where a batch shares settlement and market facts across
 * its scopes.
 */
using System;
using System.Collections.Generic;
using forever.Goap.Agents;
using System.Linq;
using forever.Goap.Protocol;

namespace forever.Goap.Agents;

public sealed partial class AgentWorld
{
    /// <summary>
    /// Checks residents in dictionary order. The first invalid resident records a fault and returns
    /// at once, so later residents keep no task and RestoreConversations is skipped. Kinds that
    /// RestoreAdditionalTask does not claim go through the checks below; only the construct kind
    /// reaches the end of the loop body.
    /// </summary>
    private void RestorePersistentTasks()
    {
        foreach (var resident in residentById.Values)
        {
            var state = resident.Record.SimulationState;
            // Invalid work credit fails the whole restore, whatever the task kind, even for
            // residents that have no active command.
            if (!state.HasValidWorkCredit)
            {
                FaultUnrecoverableAction(resident, "restore_invalid_work_credit");
                return;
            }
            // RestoreAdditionalTask runs first; when it returns true the resident is handled there
            // and none of the checks below apply.
            if (RestoreAdditionalTask(resident)) continue;
            bool construct = string.Equals(
                state.TaskKind, "construct", StringComparison.Ordinal);
            bool sleep = string.Equals(
                state.TaskKind, "sleep", StringComparison.Ordinal);
            bool eat = string.Equals(
                state.TaskKind, "eat", StringComparison.Ordinal);
            bool withdraw = string.Equals(
                state.TaskKind, "withdraw", StringComparison.Ordinal);
            bool deposit = string.Equals(
                state.TaskKind, "deposit", StringComparison.Ordinal);
            bool wander = string.Equals(
                state.TaskKind, "wander", StringComparison.Ordinal);
            bool gather = string.Equals(
                state.TaskKind, "gather", StringComparison.Ordinal);
            bool produce = string.Equals(
                state.TaskKind, "produce", StringComparison.Ordinal);
            // && binds tighter than ||, so a resident is skipped when its kind is none of the
            // eight names or when it has no active command. It keeps whatever state it has and
            // gets no fault.
            if (!construct && !sleep && !eat && !withdraw && !deposit && !wander
                && !gather && !produce
                || state.ActiveCommandId == Guid.Empty) continue;
            // Saved work progress must be finite. The pair (-1, 0) is accepted as it stands. Any
            // other pair needs 0 <= remaining <= total and total > 0. Examples: remaining 5 and
            // total 10 pass; -1 with 0 passes; -1 with 3 faults; 0 with 0 faults; 12 with 10
            // faults.
            if (double.IsNaN(state.WorkRemainingSeconds)
                || double.IsInfinity(state.WorkRemainingSeconds)
                || double.IsNaN(state.WorkTotalSeconds)
                || double.IsInfinity(state.WorkTotalSeconds)
                || state.WorkRemainingSeconds < 0
                    && state.WorkRemainingSeconds != -1
                || state.WorkTotalSeconds < 0
                || state.WorkRemainingSeconds == -1
                    && state.WorkTotalSeconds != 0
                || state.WorkRemainingSeconds >= 0
                    && (state.WorkTotalSeconds <= 0
                        || state.WorkRemainingSeconds > state.WorkTotalSeconds))
            {
                FaultUnrecoverableAction(resident, "restore_invalid_work_progress");
                return;
            }
            // A stored action state that disagrees with the resident is always a fault. A missing
            // one is judged per kind below: gather, produce, wander, sleep, eat, withdraw and
            // deposit require one, while construct does not.
            if (loadedActionStates.TryGetValue(state.ActiveCommandId, out var actionStateForCommand)
                && !MatchesResidentActionState(resident, state, actionStateForCommand))
            {
                FaultUnrecoverableAction(resident, "restore_action_state_mismatch");
                return;
            }
            if (gather)
            {
                var gatherState = state.Gather;
                string phase = state.CurrentAction;
                // These two phases come after a harvest operation was issued, so both need a
                // stored operation.
                bool operationPhase = phase is "harvest_pending"
                    or "harvest_receipt";
                // In one expression: the adapter must support resource interaction, an action
                // state must exist and the phase must be one of the seven listed. Every phase
                // except searching needs a source with an id and a finite position, positive work
                // time and an output key. Hands must be empty before gather_applied. local_harvest
                // needs a worksite, no operation and a quantity from 1 to the stack size.
                // gather_applied needs Applied and a positive carry. If it also has an operation,
                // it needs a successful receipt whose item, quantity and quality match the carried
                // goods and whose command id matches the last resource operation.
                bool invalidGatherState =
                    adapter is not IResourceInteractionAdapter
                    || !loadedActionStates.ContainsKey(state.ActiveCommandId)
                    || gatherState is null
                    || !new[]
                    {
                        "searching", "approach_source", "gather_work",
                        "local_harvest",
                        "harvest_pending", "harvest_receipt", "gather_applied"
                    }.Contains(phase)
                    || gatherState.SearchAttempt < 0
                    || phase != "searching" && (
                        gatherState.Source is null
                        || gatherState.Source.Id.Length == 0
                        || !IsFinitePositive(gatherState.WorkSeconds)
                        || gatherState.OutputKey.Length == 0
                        || double.IsNaN(gatherState.Source.Position.X)
                        || double.IsInfinity(gatherState.Source.Position.X)
                        || double.IsNaN(gatherState.Source.Position.Y)
                        || double.IsInfinity(gatherState.Source.Position.Y)
                        || double.IsNaN(gatherState.Source.Position.Z)
                        || double.IsInfinity(gatherState.Source.Position.Z))
                    || phase != "gather_applied"
                        && resident.Record.CarryAmount != 0
                    || operationPhase
                        && gatherState.Operation is null
                    || phase == "harvest_receipt"
                        && (gatherState.Receipt is null
                            || gatherState.Receipt.Unknown)
                    || phase == "local_harvest"
                        && (gatherState.Operation is not null
                            || state.WorksiteId == Guid.Empty
                            || gatherState.LocalQuantity <= 0
                            || gatherState.LocalQuantity
                                > catalog.StackSize(
                                    gatherState.OutputKey))
                    || phase == "gather_applied"
                        && (!gatherState.Applied
                            || resident.Record.CarryAmount <= 0
                            || gatherState.Operation is not null
                            && (gatherState.Receipt is null
                                || !gatherState.Receipt.Succeeded
                                || gatherState.Receipt.ItemName
                                    != resident.Record.CarryKey
                                || resident.Record.CarryAmount
                                    != gatherState.Receipt.Quantity
                                || resident.Record.CarryQuality
                                    != gatherState.Receipt.Quality
                                || state.LastResourceOperationId
                                    != gatherState.Operation.CommandId));
                if (invalidGatherState)
                {
                    FaultUnrecoverableAction(
                        resident, "restore_invalid_gather_state");
                    return;
                }
                // ValidateContract reports a broken operation by throwing ArgumentException. That
                // is turned into the same fault reason as the field checks that follow.
                if (gatherState.Operation is not null)
                {
                    try
                    {
                        gatherState.Operation.ValidateContract();
                    }
                    catch (ArgumentException)
                    {
                        FaultUnrecoverableAction(
                            resident, "restore_invalid_harvest_operation");
                        return;
                    }
                }
                // The operation must belong to this resident and command. Its contract version
                // must be 2 or 3, and version 2 requires sequence and expected revision 0. Its
                // quantity must be from 1 to the stack size. Its CommandId must equal the id
                // recomputed from seed, resident, command, source and sequence. A known receipt
                // must carry the same command id and request fingerprint and pass
                // ValidHarvestReceipt.
                if (gatherState.Operation is { } operation
                    && (operation.ActorId != resident.Record.Id
                        || operation.GoapCommandId
                            != state.ActiveCommandId
                        || (operation.ContractVersion
                            is not (2 or 3))
                        || operation.OperationSequence < 0
                        || operation.ExpectedSourceRevision < 0
                        || operation.ContractVersion == 2
                            && (operation.OperationSequence != 0
                                || operation.ExpectedSourceRevision != 0)
                        || operation.Quantity <= 0
                        || operation.Quantity
                            > catalog.StackSize(operation.ItemName)
                        || operation.CommandId
                            != StableOperationId.ResourceHarvest(
                                operation.WorldSeed, resident.Record.Id,
                                state.ActiveCommandId,
                                gatherState.Source.Id,
                                operation.OperationSequence)
                        || gatherState.Receipt is not null
                        && !gatherState.Receipt.Unknown
                        && (gatherState.Receipt.CommandId
                                != operation.CommandId
                            || gatherState.Receipt.RequestFingerprint
                                != operation.Fingerprint()
                            || !ValidHarvestReceipt(
                                operation, gatherState.Receipt))))
                {
                    FaultUnrecoverableAction(
                        resident, "restore_invalid_harvest_operation");
                    return;
                }
                var harvestRun = new TaskRun
                {
                    CommandId = state.ActiveCommandId,
                    UnitKey = state.UnitKey,
                    Kind = "gather",
                    Target = state.TaskTarget,
                    SiteId = state.WorksiteId
                };
                // Only a source with a pending harvest request re-claims its node. Add returns
                // false when another resident restored earlier already holds that node, and that
                // case faults rather than letting two gatherers share it.
                if (gatherState.Source?.HarvestRequest is not null)
                {
                    if (!reservedNodes.Add(gatherState.Source.Id))
                    {
                        FaultUnrecoverableAction(
                            resident,
                            "restore_duplicate_resource_reservation");
                        return;
                    }
                    harvestRun.ReservedNode = gatherState.Source.Id;
                }
                // The routine is rebuilt from the current harvest sources for the target, and the
                // restored phase is shown as the activity as it stands.
                harvestRun.Routine = GatherRoutine(
                    resident, harvestRun, state.TaskTarget,
                    HarvestSources(state.TaskTarget));
                resident.Task = harvestRun;
                resident.Activity = phase;
                continue;
            }
            if (produce)
            {
                // Produce requires the loaded action state before its own checks run.
                if (!loadedActionStates.ContainsKey(state.ActiveCommandId))
                {
                    FaultUnrecoverableAction(
                        resident, "restore_action_state_missing");
                    return;
                }
                // InvalidProduceRestore returns null on success or a short reason appended to the
                // fault code. The ! on the out values below relies on both being set whenever the
                // reason is null.
                var produceFault = InvalidProduceRestore(
                    resident, state, out var restoredRecipe,
                    out var restoredSite);
                if (produceFault != null)
                {
                    FaultUnrecoverableAction(resident,
                        "restore_invalid_produce_state:" + produceFault);
                    return;
                }
                var productionRun = new TaskRun
                {
                    CommandId = state.ActiveCommandId,
                    UnitKey = state.UnitKey,
                    Kind = "produce",
                    Target = state.TaskTarget,
                    SiteId = state.WorksiteId
                };
                productionRun.Routine = ProduceRoutine(
                    resident, productionRun,
                    restoredRecipe!, restoredSite!);
                resident.Task = productionRun;
                // Only approach_worksite counts as walking; any other phase accepted above is
                // shown as producing.
                resident.Activity = state.CurrentAction
                    == "approach_worksite" ? "walking" : "producing";
                continue;
            }
            if (wander)
            {
                Vec3? destination = state.MovementTarget;
                if (!loadedActionStates.ContainsKey(state.ActiveCommandId))
                {
                    FaultUnrecoverableAction(
                        resident, "restore_action_state_missing");
                    return;
                }
                // The phase must be wandering or loitering, and the saved destination must exist
                // with all three coordinates finite. The destination is copied into the run's
                // MovementTarget.
                bool valid = state.CurrentAction is "wandering" or "loitering"
                    && destination.HasValue
                    && !double.IsNaN(destination.Value.X)
                    && !double.IsInfinity(destination.Value.X)
                    && !double.IsNaN(destination.Value.Y)
                    && !double.IsInfinity(destination.Value.Y)
                    && !double.IsNaN(destination.Value.Z)
                    && !double.IsInfinity(destination.Value.Z);
                if (!valid)
                {
                    FaultUnrecoverableAction(resident,
                        "restore_invalid_wander_state");
                    return;
                }
                var wanderRun = new TaskRun
                {
                    CommandId = state.ActiveCommandId,
                    UnitKey = state.UnitKey,
                    Kind = "wander",
                    Target = state.TaskTarget,
                    MovementTarget = destination
                };
                wanderRun.Routine = WanderRoutine(resident);
                resident.Task = wanderRun;
                // Loitering is shown as resting; wandering is shown as walking.
                resident.Activity = state.CurrentAction == "wandering" ? "walking" : "resting";
                continue;
            }
            if (sleep)
            {
                if (!loadedActionStates.ContainsKey(state.ActiveCommandId))
                {
                    FaultUnrecoverableAction(
                        resident, "restore_action_state_missing");
                    return;
                }
                // Only the approach and resting phases can be resumed.
                if (state.CurrentAction != "approach"
                    && state.CurrentAction != "resting")
                {
                    FaultUnrecoverableAction(resident,
                        "restore_invalid_sleep_phase");
                    return;
                }
                // An empty worksite id is allowed, meaning sleep with no building. A set id must
                // name a completed building in the resident's own settlement.
                if (state.WorksiteId != Guid.Empty
                    && (!buildingById.TryGetValue(state.WorksiteId, out var home)
                        || !home.Record.Completed
                        || home.Record.SettlementId != resident.Record.SettlementId))
                {
                    FaultUnrecoverableAction(resident,
                        "restore_invalid_sleep_target");
                    return;
                }
                var run = new TaskRun
                {
                    CommandId = state.ActiveCommandId,
                    UnitKey = state.UnitKey,
                    Kind = "sleep",
                    Target = state.TaskTarget,
                    SiteId = state.WorksiteId
                };
                run.Routine = SleepRoutine(resident);
                resident.Task = run;
                // Sleeping follows the phase, so a resident restored while still approaching stays
                // awake.
                resident.Sleeping = state.CurrentAction == "resting";
                resident.Activity = resident.Sleeping ? "sleeping" : "walking";
                continue;
            }
            if (eat)
            {
                if (!loadedActionStates.ContainsKey(state.ActiveCommandId))
                {
                    FaultUnrecoverableAction(
                        resident, "restore_action_state_missing");
                    return;
                }
                // Both eating phases need food already in hand: a positive amount whose key the
                // catalog reports as food.
                if ((state.CurrentAction != "eating" && state.CurrentAction != "consume")
                    || resident.Record.CarryAmount <= 0
                    || !catalog.IsFood(resident.Record.CarryKey))
                {
                    FaultUnrecoverableAction(resident,
                        "restore_invalid_eat_state");
                    return;
                }
                var run = new TaskRun
                {
                    CommandId = state.ActiveCommandId,
                    UnitKey = state.UnitKey,
                    Kind = "eat",
                    Target = state.TaskTarget
                };
                run.Routine = EatRoutine(resident);
                resident.Task = run;
                resident.Activity = "eating";
                continue;
            }
            if (withdraw)
            {
                if (!loadedActionStates.ContainsKey(state.ActiveCommandId))
                {
                    FaultUnrecoverableAction(
                        resident, "restore_action_state_missing");
                    return;
                }
                // A withdrawal needs a settlement, one of two phases, a positive amount to take
                // and empty hands, so the routine can load the goods.
                if (resident.Settlement is null
                    || state.CurrentAction != "approach_storage"
                        && state.CurrentAction != "take"
                    || state.TaskAmount <= 0
                    || resident.Record.CarryAmount > 0)
                {
                    FaultUnrecoverableAction(resident,
                        "restore_invalid_withdraw_state");
                    return;
                }
                var run = new TaskRun
                {
                    CommandId = state.ActiveCommandId,
                    UnitKey = state.UnitKey,
                    Kind = "withdraw",
                    Target = state.TaskTarget
                };
                // The target and amount come from the saved state, so the resumed withdrawal asks
                // for the same quantity.
                run.Routine = WithdrawRoutine(
                    resident, state.TaskTarget, state.TaskAmount);
                resident.Task = run;
                resident.Activity = state.CurrentAction == "take"
                    ? "withdrawing" : "walking";
                continue;
            }
            if (deposit)
            {
                if (!loadedActionStates.ContainsKey(state.ActiveCommandId))
                {
                    FaultUnrecoverableAction(
                        resident, "restore_action_state_missing");
                    return;
                }
                // A deposit needs a settlement, one of two phases, and something to store: a
                // positive amount under a non-empty key.
                if (resident.Settlement is null
                    || state.CurrentAction != "approach_storage"
                        && state.CurrentAction != "deposit"
                    || resident.Record.CarryAmount <= 0
                    || resident.Record.CarryKey.Length == 0)
                {
                    FaultUnrecoverableAction(resident,
                        "restore_invalid_deposit_state");
                    return;
                }
                var run = new TaskRun
                {
                    CommandId = state.ActiveCommandId,
                    UnitKey = state.UnitKey,
                    Kind = "deposit",
                    Target = state.TaskTarget
                };
                run.Routine = DepositRoutine(resident);
                resident.Task = run;
                resident.Activity = state.CurrentAction == "deposit"
                    ? "storing" : "walking";
                continue;
            }
            // Every other kind has continued by this point, so only construct gets here. If the
            // building finished while the task was saved, the command is closed as succeeded
            // instead of resuming, and Dirty marks the change to be saved.
            if (buildingById.TryGetValue(state.WorksiteId, out var finishedBuilding)
                && finishedBuilding.Record.Completed)
            {
                SetTerminalState(resident, state.ActiveCommandId, state.UnitKey,
                    "construct", state.TaskTarget, CommandStatus.Succeeded);
                Dirty = true;
                continue;
            }
            // The worksite must still exist, have a blueprint and belong to the resident's current
            // settlement.
            if (resident.Settlement is null
                || !buildingById.TryGetValue(state.WorksiteId, out var building)
                || building.Blueprint is null
                || building.Record.SettlementId != resident.Settlement.Record.Id)
            {
                FaultUnrecoverableAction(resident, "restore_invalid_worksite");
                return;
            }
            var constructPhase = state.CurrentAction;
            // Construction resumes only from these three phases; any other saved phase faults.
            if (constructPhase != "to_storage" && constructPhase != "to_worksite" && constructPhase != "delivering")
            {
                FaultUnrecoverableAction(resident, "restore_invalid_action");
                return;
            }
            var construction = new TaskRun
            {
                CommandId = state.ActiveCommandId,
                UnitKey = state.UnitKey,
                Kind = "construct",
                Target = state.TaskTarget,
                SiteId = state.WorksiteId
            };
            // The routine receives the building looked up above, not just its id.
            construction.Routine = ConstructRoutine(
                resident, construction, building);
            resident.Task = construction;
            // A restored reservation keeps only the amount the resident is carrying.
            if (state.ReservationId != Guid.Empty)
                state.ReservationAmount = Math.Max(0, resident.Record.CarryAmount);
            // Only delivering is shown as building; both travel phases are shown as walking.
            resident.Activity = constructPhase == "delivering" ? "building" : "walking";
        }
        // Reached only when no resident faulted, since every fault above returns from the method.
        RestoreConversations();
    }

    /// <summary>
    /// Leaves the resident's saved action state untouched and only raises PersistenceFaulted. The
    /// reason ends with resident and command ids in hyphenated form. Diagnostics is optional; with
    /// no handler the fault is only recorded. A later fault would overwrite the reason.
    /// </summary>
    private void FaultUnrecoverableAction(Resident resident, string reason)
    {
        var state = resident.Record.SimulationState;
        PersistenceFaulted = true;
        PersistenceFaultReason = $"{reason} resident={resident.Record.Id:D} " +
            $"command={state.ActiveCommandId:D}";
        Diagnostics?.Invoke("[GOAP] unrecoverable persisted action; authority " +
            "paused without changing the action state: " +
            PersistenceFaultReason);
    }

    private void AssignHomes()
    {
        // The flag is cleared before any work, so a change made during this pass must set it again
        // to cause another pass.
        homesDirty = false;
        foreach (var settlement in settlements)
        {
            // Only completed houses count. The occupancy table starts with the number of residents
            // already pointing at each house.
            var houses = settlement.Buildings.Where(b =>
                b.Record.Completed && IsHouse(b.Def)).ToList();
            var occupancy = houses.ToDictionary(h => h.Record.Id, h =>
                settlement.Residents.Count(r => r.Record.HomeId == h.Record.Id));
            // Homes that are missing from the table (unfinished, not a house, or gone) are
            // cleared. ConsolidateCouples indexes occupancy by HomeId, so this has to come first.
            foreach (var stale in settlement.Residents.Where(r =>
                r.Record.HomeId != Guid.Empty && !occupancy.ContainsKey(r.Record.HomeId)))
                stale.Record.HomeId = Guid.Empty;
            ConsolidateCouples(settlement, occupancy);
            // Residents with a partner come first (sort key 0), so they can join a partner's house
            // before single residents fill the free beds.
            foreach (var resident in settlement.Residents.Where(r => r.Record.HomeId == Guid.Empty)
                .OrderBy(r => r.Record.PartnerId == Guid.Empty ? 1 : 0).ToList())
            {
                // Joining a partner needs the partner housed in a counted house with a free place.
                // Capacity falls back to the default when the house is not in the list.
                if (residentById.TryGetValue(resident.Record.PartnerId, out var partner)
                    && partner.Record.HomeId != Guid.Empty
                    && occupancy.TryGetValue(partner.Record.HomeId, out var count)
                    && count < Capacity(partner.Record.HomeId, houses))
                {
                    resident.Record.HomeId = partner.Record.HomeId;
                    occupancy[partner.Record.HomeId]++;
                    continue;
                }
                // Housed residents are never displaced: if no bed is available, the
                // newcomer waits rather than a sitting owner losing their home.
                var house = houses.Where(h => occupancy[h.Record.Id] < Capacity(h))
                    .OrderBy(h => occupancy[h.Record.Id]).FirstOrDefault();
                // When no house has room, none will for anyone later, because occupancy only grows
                // in this loop, so the rest stay homeless.
                if (house is null) break;
                resident.Record.HomeId = house.Record.Id;
                occupancy[house.Record.Id]++;
            }
        }
    }

    /// <summary>
    /// For each housed resident whose partner lives in this settlement in another counted house, it
    /// tries three moves in order. First it moves the resident into the partner's house. If that is
    /// full, it moves the partner into the resident's house. If both are full, it swaps the
    /// resident with an occupant of the partner's house who does not live there with a partner.
    /// </summary>
    private void ConsolidateCouples(Settlement s, Dictionary<Guid, int> occupancy)
    {
        foreach (var resident in s.Residents)
        {
            if (resident.Record.HomeId == Guid.Empty
                || !residentById.TryGetValue(resident.Record.PartnerId, out var partner)
                || !ReferenceEquals(partner.Settlement, s)
                || partner.Record.HomeId == Guid.Empty
                || partner.Record.HomeId == resident.Record.HomeId) continue;
            var mine = resident.Record.HomeId;
            var theirs = partner.Record.HomeId;
            // The house list is rebuilt for each couple, so capacity lookups go by completed
            // houses at this moment.
            var houses = s.Buildings.Where(b => b.Record.Completed && IsHouse(b.Def)).ToList();
            if (occupancy[theirs] < Capacity(theirs, houses))
            {
                occupancy[mine]--;
                occupancy[theirs]++;
                resident.Record.HomeId = theirs;
            }
            else if (occupancy[mine] < Capacity(mine, houses))
            {
                occupancy[theirs]--;
                occupancy[mine]++;
                partner.Record.HomeId = mine;
            }
            else
            {
                // The swap is one for one, so occupancy counts stay correct without changes. When
                // no occupant can be swapped, the couple stays apart and nothing is marked dirty.
                var other = s.Residents.FirstOrDefault(x => !ReferenceEquals(x, partner)
                    && x.Record.HomeId == theirs
                    && (!residentById.TryGetValue(x.Record.PartnerId, out var px)
                        || px.Record.HomeId != theirs));
                if (other is null) continue;
                other.Record.HomeId = mine;
                resident.Record.HomeId = theirs;
            }
            // Set after each move, so any consolidation gets saved.
            Dirty = true;
        }
    }

    /// <summary>
    /// A house type's own capacity wins when it is positive; zero or less falls back to the
    /// configured default.
    /// </summary>
    private int Capacity(Building house) =>
        house.Def.HousingCapacity > 0 ? house.Def.HousingCapacity : options.HouseCapacity;

    /// <summary>
    /// An id not found in the given list gets the default capacity, not zero.
    /// </summary>
    private int Capacity(Guid houseId, List<Building> houses) =>
        houses.FirstOrDefault(h => h.Record.Id == houseId) is { } h ? Capacity(h) : options.HouseCapacity;

    private static bool IsHouse(WorksiteDef def) => SocietyDef.IsHouse(def);

    // ── persistence surface ──────────────────────────────────────────────
    /// <summary>(settlement id, population) for every settlement.</summary>
    public IEnumerable<(Guid Id, int Population)> SettlementLoad() =>
        settlements.Select(s => (s.Record.Id, s.Residents.Count));

    /// <summary>
    /// An unknown settlement gives an empty sequence instead of throwing.
    /// </summary>
    public IEnumerable<Guid> ResidentIds(Guid settlementId) =>
        settlementById.TryGetValue(settlementId, out var s)
            ? s.Residents.Select(r => r.Record.Id) : Enumerable.Empty<Guid>();

    /// <summary>All known residents.</summary>
    public IEnumerable<Guid> AllResidentIds() => residentById.Keys;

    public IEnumerable<Guid> IndependentIds() => independents.Select(r => r.Record.Id);

    public bool HasResident(Guid id) => residentById.ContainsKey(id);

    /// <summary>Admin teleport: instantly place a resident at a world position (projected to ground).</summary>
    public bool TeleportResident(Guid id, Vec3 position)
    {
        // An unknown id returns false and changes nothing. Otherwise the position is projected to
        // the ground, and the resident's current action is interrupted before the move. The
        // simulation tier is refreshed for the new spot, and activity and goal are reset.
        if (!residentById.TryGetValue(id, out var r)) return false;
        var ground = adapter.ProjectToSurface(position);
        Interrupt(r, "admin_teleport");
        r.Record.Position = ground;
        RefreshSimulationTier(r);
        r.Activity = "idle";
        r.Goal = "";
        Dirty = true;
        return true;
    }

    /// <summary>
    /// Unknown residents, and residents without a settlement, both give Guid.Empty.
    /// </summary>
    public Guid SettlementOf(Guid residentId) =>
        residentById.TryGetValue(residentId, out var r) ? r.Record.SettlementId : Guid.Empty;

    /// <summary>
    /// Territories are refreshed first. With no shared caches, this single message builds its own
    /// settlement and market facts.
    /// </summary>
    public FactsMessage BuildFacts(UnitScope scope, long sequence)
    {
        RefreshPlayerSiteTerritories();
        return BuildFacts(
            scope, sequence, settlementFacts: null, marketFacts: null);
    }

    /// <summary>
    /// Sequences are consecutive: firstSequence 10 with three scopes gives 10, 11 and 12. A null
    /// list throws. An empty list returns an empty batch and builds no market facts. Territories
    /// are refreshed once per batch.
    /// </summary>
    public IReadOnlyList<FactsMessage> BuildFactsBatch(
        IReadOnlyList<UnitScope> scopes, long firstSequence)
    {
        if (scopes is null) throw new ArgumentNullException(nameof(scopes));
        RefreshPlayerSiteTerritories();
        var settlementFacts = new Dictionary<Guid, SettlementFact>();
        // Market facts are the same for every scope: build them once for the batch.
        var sharedMarkets = new FactsMessage();
        if (scopes.Count > 0) AddMarketFacts(sharedMarkets);
        var batch = new List<FactsMessage>(scopes.Count);
        for (int i = 0; i < scopes.Count; i++)
            batch.Add(BuildFacts(scopes[i], firstSequence + i, settlementFacts,
                sharedMarkets.Markets));
        return batch;
    }

    /// <summary>
    /// The settlement set starts with the scope's ids and adds the settlement of each listed actor.
    /// Actor ids not found are skipped. Settlements are emitted in world order, not scope order.
    /// When a cache is given, each settlement fact is built once and the same object is reused by
    /// every scope in the batch.
    /// </summary>
    private FactsMessage BuildFacts(
        UnitScope scope, long sequence,
        Dictionary<Guid, SettlementFact>? settlementFacts,
        IReadOnlyList<MarketFact>? marketFacts)
    {
        var facts = new FactsMessage
        {
            UnitKey = scope.Key,
            Role = scope.Role,
            Epoch = scope.Epoch,
            Sequence = sequence,
            ElapsedHours = Hours,
            TimeScale = TimeScale,
            MaxSettlements = options.MaxSettlements,
            MaxPioneerSettlements = options.MaxPioneerSettlements,
            PopulationCap = options.PopulationCap,
            ResidentsPerExtraWorker = options.ResidentsPerExtraWorker,
            HouseCapacity = options.HouseCapacity
        };
        var settlementIds = new HashSet<Guid>(scope.SettlementIds);
        foreach (var id in scope.ActorIds)
        {
            if (!residentById.TryGetValue(id, out var r)) continue;
            facts.Actors.Add(ActorFact(r));
            if (r.Settlement is not null) settlementIds.Add(r.Settlement.Record.Id);
        }
        foreach (var settlement in settlements)
            if (scope.AllSettlements || settlementIds.Contains(settlement.Record.Id))
            {
                if (settlementFacts is null) facts.Settlements.Add(SettlementFact(settlement));
                else
                {
                    if (!settlementFacts.TryGetValue(
                            settlement.Record.Id, out var fact))
                        settlementFacts[settlement.Record.Id] = fact =
                            SettlementFact(settlement);
                    facts.Settlements.Add(fact);
                }
            }
        // BuildFactsBatch shares one set of market facts across all scopes.
        if (marketFacts is null) AddMarketFacts(facts);
        else facts.Markets.AddRange(marketFacts);
        return facts;
    }

    /// <summary>
    /// ActiveCommand falls back to Guid.Empty when neither the resident nor a social approacher has
    /// a task.
    /// </summary>
    private ActorFact ActorFact(Resident r) => new()
    {
        Id = r.Record.Id,
        StateVersion = r.Record.SimulationState.StateVersion,
        SettlementId = r.Record.SettlementId,
        Name = r.Record.Name,
        Gender = r.Record.Gender,
        JobId = r.Record.JobId,
        Position = r.Record.Position,
        Hunger = r.Record.Hunger,
        Energy = r.Record.Energy,
        Social = r.Record.Social,
        CarryKey = r.Record.CarryKey,
        CarryAmount = r.Record.CarryAmount,
        Activity = r.Activity,
        ActiveCommand = r.Task?.CommandId
            // Without a task of its own, report the first social approacher's command.
            ?? r.SocialApproaches.FirstOrDefault()?.Task?.CommandId
            ?? Guid.Empty,
        LastCommand = r.LastCommand,
        LastStatus = r.LastStatus,
        LastReason = r.LastReason,
        HomeId = r.Record.HomeId,
        PartnerId = r.Record.PartnerId,
        AgeDays = (float)AgeDays(r),
        IsChild = IsChild(r),
        IsAdolescent = IsChild(r) && CanWork(r),
        LocalHour = adapter.LocalHour(r.Record.Position),
        Coins = r.Record.Coins,
        Traveling = r.Record.Travel is not null && r.Settlement is null,
        TravelLeader = r.Record.Travel is not null && r.Settlement is null
            && r.Record.Travel.Leader
    };
}
