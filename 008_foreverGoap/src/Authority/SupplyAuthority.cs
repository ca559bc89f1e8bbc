/*
 * Defines a food-supply domain and an authority that checks planner actions against stored state
 * and commits them. SupplyDefinition checks that every action in the planning domain is exactly
 * one of the Move, Pickup or Consume primitives, with the effects this code expects.
 * SupplyAuthority.CaptureAsync rebuilds planning facts from the store and cross-checks them
 * against the definition. ExecuteAsync and BeginMealAsync share one semaphore per actor, return an
 * existing receipt for a repeated command id, and commit a PersistentAction. An empty
 * ValidationFailure on that action means it passed every check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Execution;
using forever.Goap.Planning;

namespace forever.Goap.Authority;

/// <summary>
/// Planning-side description of one supply site. LocationIndex must be at least 1 because 0 is the
/// starting value of the "location" fact. Positions are not range-checked, and CaptureAsync later
/// compares them exactly against the stored site.
/// </summary>
public sealed class SupplySiteDefinition
{
    public SupplySiteDefinition(
        string targetId, string quantityFactId, int locationIndex,
        decimal positionX, decimal positionZ, int initialAmount)
    {
        if (string.IsNullOrWhiteSpace(targetId) || string.IsNullOrWhiteSpace(quantityFactId) ||
            locationIndex < 1 || initialAmount < 0)
        {
            throw new ArgumentException("Invalid supply site definition.");
        }
        TargetId = targetId; QuantityFactId = quantityFactId; LocationIndex = locationIndex;
        PositionX = positionX; PositionZ = positionZ; InitialAmount = initialAmount;
    }

    public string TargetId { get; }
    public string QuantityFactId { get; }
    public int LocationIndex { get; }
    public decimal PositionX { get; }
    public decimal PositionZ { get; }
    public int InitialAmount { get; }
}

public sealed class SupplyDefinition
{
    private readonly Dictionary<string, SupplySiteDefinition> sitesById =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Sites are indexed before the actions are checked, because the action checks call GetSite and
    /// need sitesById to be filled.
    /// </summary>
    public SupplyDefinition(
        GoapDomain domain, IEnumerable<SupplySiteDefinition> sites,
        int inventoryCapacity, double speed)
    {
        Domain = domain ?? throw new ArgumentNullException(nameof(domain));
        if (inventoryCapacity < 1 || double.IsNaN(speed) || double.IsInfinity(speed) || speed <= 0)
            throw new ArgumentException("Invalid inventory capacity or movement speed.");
        InventoryCapacity = inventoryCapacity; MovementSpeed = speed;

        var accepted = new List<SupplySiteDefinition>();
        var locations = new HashSet<int>();
        foreach (var site in sites ?? throw new ArgumentNullException(nameof(sites)))
        {
            // TryAdd rejects a repeated TargetId, and the HashSet rejects a second site sharing a
            // LocationIndex. Either case throws ArgumentException.
            if (!sitesById.TryAdd(site.TargetId, site) || !locations.Add(site.LocationIndex))
                throw new ArgumentException("Duplicate site or location.");
            accepted.Add(site);
        }
        if (accepted.Count == 0) throw new ArgumentException("Supply requires at least one site.");
        Sites = accepted.AsReadOnly();

        // Seeds the planning facts. Dictionary.Add throws if a QuantityFactId repeats or equals
        // "location", "food" or "fed", so every site needs its own fact name. The result of
        // CreateState is not kept.
        var facts = new Dictionary<string, int>(StringComparer.Ordinal) {
            ["location"] = 0, ["food"] = 0, ["fed"] = 0 };
        foreach (var site in Sites) facts.Add(site.QuantityFactId, site.InitialAmount);
        Domain.CreateState(facts);

        // Each action must resolve to a primitive other than BeginMeal. Non-Consume actions must
        // name a known site. Move must carry Amount 0, while Pickup and Consume need a positive
        // Amount.
        foreach (var action in Domain.Actions)
        {
            var operation = ResolveOperation(action);
            if (operation == SupplyOperation.BeginMeal)
                throw new ArgumentException("Meal demand is a server-side observation, not a planner action.");
            if (operation != SupplyOperation.Consume) GetSite(action.TargetId);
            if ((operation == SupplyOperation.Move && action.Amount != 0) ||
                (operation != SupplyOperation.Move && action.Amount <= 0))
                throw new ArgumentException("Action amount does not match the primitive.");
            ValidateEffects(action, operation);
        }
    }

    public GoapDomain Domain { get; }
    public IReadOnlyList<SupplySiteDefinition> Sites { get; }
    public int InventoryCapacity { get; }
    public double MovementSpeed { get; }

    /// <summary>
    /// Throws ArgumentException for an unknown target; FindSite throws InvalidOperationException
    /// for the same condition on stored sites.
    /// </summary>
    public SupplySiteDefinition GetSite(string targetId)
    {
        if (!sitesById.TryGetValue(targetId, out var site))
            throw new ArgumentException("Unknown supply target: " + targetId);
        return site;
    }

    /// <summary>
    /// Parsing is case-sensitive. Enum.TryParse also accepts numeric strings, so IsDefined rejects
    /// a number that matches no declared member.
    /// </summary>
    public static SupplyOperation ResolveOperation(ActionDefinition action)
    {
        if (!Enum.TryParse(action.ExecutorKey, false, out SupplyOperation operation) ||
            !Enum.IsDefined(typeof(SupplyOperation), operation))
        {
            throw new ArgumentException("Unsupported supply primitive: " + action.ExecutorKey);
        }
        return operation;
    }

    /// <summary>
    /// Builds the exact effect set the primitive must have and compares it with the action's
    /// effects. For example, Pickup of 3 at a site whose QuantityFactId is q expects food Add +3
    /// and q Add −3. Anything that is not Move or Pickup is treated as Consume: food Add −Amount
    /// and fed Set 1.
    /// </summary>
    private void ValidateEffects(ActionDefinition action, SupplyOperation operation)
    {
        var expected = new Dictionary<string, (EffectKind Kind, int Value)>(StringComparer.Ordinal);
        if (operation == SupplyOperation.Move)
        {
            expected.Add("location", (EffectKind.Set, GetSite(action.TargetId).LocationIndex));
        }
        else if (operation == SupplyOperation.Pickup)
        {
            expected.Add("food", (EffectKind.Add, action.Amount));
            expected.Add(GetSite(action.TargetId).QuantityFactId, (EffectKind.Add, -action.Amount));
        }
        else
        {
            expected.Add("food", (EffectKind.Add, -action.Amount));
            expected.Add("fed", (EffectKind.Set, 1));
        }
        // The count check plus the per-effect lookup reject actions that have extra or missing
        // effects, as well as mismatched kinds or values.
        if (action.Effects.Count != expected.Count) throw new ArgumentException("Primitive effects differ from the authority: " + action.Id);
        foreach (var effect in action.Effects)
        {
            if (!expected.TryGetValue(effect.FactId, out var expectedEffect) ||
                expectedEffect.Kind != effect.Kind || expectedEffect.Value != effect.Value)
            {
                throw new ArgumentException("Primitive effects differ from the authority: " + action.Id);
            }
        }
    }
}

/// <summary>
/// Immutable copy of the stored actor. Version is compared with ActionRequest.ExpectedActorVersion
/// before any movement runs. Location 0 is allowed as the start position.
/// </summary>
public sealed class ActorState
{
    public ActorState(
        Guid actorId, Guid scenarioId, int location, decimal x, decimal z,
        bool fed, long version, int capacity, bool requiresPhysicalArrival = false,
        SupplyPosition worldPosition = null, int mealsCompleted = 0)
    {
        if (actorId == Guid.Empty || scenarioId == Guid.Empty || location < 0 ||
            version < 0 || capacity < 1 || mealsCompleted < 0)
        {
            throw new ArgumentException("Invalid authoritative actor state.");
        }
        ActorId = actorId; ScenarioId = scenarioId; Location = location;
        PositionX = x; PositionZ = z; Fed = fed; Version = version;
        InventoryCapacity = capacity;
        RequiresPhysicalArrival = requiresPhysicalArrival;
        WorldPosition = worldPosition;
        MealsCompleted = mealsCompleted;
    }
    public Guid ActorId { get; }
    public Guid ScenarioId { get; }
    public int Location { get; }
    public decimal PositionX { get; }
    public decimal PositionZ { get; }
    public bool Fed { get; }
    public long Version { get; }
    public int InventoryCapacity { get; }
    public bool RequiresPhysicalArrival { get; }
    public SupplyPosition WorldPosition { get; }
    public int MealsCompleted { get; }
}

/// <summary>
/// Store-side counterpart of SupplySiteDefinition. It adds the stored site id and the item held at
/// that site.
/// </summary>
public sealed class SupplySite
{
    public SupplySite(
        Guid siteId, string targetId, Guid scenarioId, Guid itemId,
        int locationIndex, decimal positionX, decimal positionZ)
    {
        if (siteId == Guid.Empty || string.IsNullOrWhiteSpace(targetId) ||
            scenarioId == Guid.Empty || itemId == Guid.Empty || locationIndex < 1)
        {
            throw new ArgumentException("Invalid authoritative site.");
        }
        SiteId = siteId; TargetId = targetId; ScenarioId = scenarioId; ItemId = itemId;
        LocationIndex = locationIndex; PositionX = positionX; PositionZ = positionZ;
    }
    public Guid SiteId { get; }
    public string TargetId { get; }
    public Guid ScenarioId { get; }
    public Guid ItemId { get; }
    public int LocationIndex { get; }
    public decimal PositionX { get; }
    public decimal PositionZ { get; }
}

public sealed class SupplySnapshot
{
    public SupplySnapshot(ActorState actor, PlanningState facts)
    { Actor = actor; Facts = facts; }
    public ActorState Actor { get; }
    public PlanningState Facts { get; }
}

/// <summary>
/// The record handed to the store for commit. SiteId is Guid.Empty for Consume and BeginMeal.
/// ValidationFailure is an empty string when the action passed, or otherwise a reason code.
/// </summary>
public sealed class PersistentAction
{
    public PersistentAction(
        ActionRequest request, SupplyOperation operation, Guid siteId,
        Guid itemId, int amount, string validationFailure,
        SupplyMovementProof movementProof = null)
    {
        Request = request; Operation = operation; SiteId = siteId; ItemId = itemId;
        Amount = amount; ValidationFailure = validationFailure;
        MovementProof = movementProof;
    }
    public ActionRequest Request { get; }
    public SupplyOperation Operation { get; }
    public Guid SiteId { get; }
    public Guid ItemId { get; }
    public int Amount { get; }
    public string ValidationFailure { get; }
    public SupplyMovementProof MovementProof { get; }
}

/// <summary>
/// Real-time delay; cancelling the token ends the wait with a TaskCanceledException.
/// </summary>
public sealed class RealtimeMovementDelay : IMovementDelay
{
    public Task WaitAsync(TimeSpan duration, CancellationToken cancellationToken)
        => Task.Delay(duration, cancellationToken);
}

/// <summary>
/// Outcome of a movement or range check. Failure is "" on success. Rejected refuses a blank reason,
/// so Succeeded cannot report success for a rejection.
/// </summary>
public sealed class SupplyMovementResult
{
    private SupplyMovementResult(string failure, SupplyMovementProof proof)
    {
        Failure = failure;
        Proof = proof;
    }

    public string Failure { get; }
    public SupplyMovementProof Proof { get; }
    public bool Succeeded => Failure.Length == 0;

    public static SupplyMovementResult Arrived(SupplyMovementProof proof)
        => new("", proof);
    public static SupplyMovementResult Rejected(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("Movement rejection requires a reason.", nameof(reason));
        return new(reason, null);
    }
}

public sealed class SupplyAuthority : IResidentSupplyPort, IAuthoritativeActionPort
{
    public const string BeginMealActionId = "begin_meal";
    private readonly SupplyDefinition definition;
    /// <summary>
    /// One single-slot semaphore per actor id, shared by ExecuteAsync and BeginMealAsync. Entries
    /// are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> actorGates = new();
    private readonly IInventoryAuthorityStore store;
    private readonly ISupplyMovementAuthority movement;

    /// <summary>
    /// Without a physical movement authority, movement is simulated by waiting for the travel time.
    /// </summary>
    public SupplyAuthority(
        SupplyDefinition definition, IInventoryAuthorityStore store, IMovementDelay delay)
        : this(definition, store, new TimedMovementAuthority(delay)) { }

    public SupplyAuthority(
        SupplyDefinition definition, IInventoryAuthorityStore store,
        ISupplyMovementAuthority movement)
    {
        this.definition = definition ?? throw new ArgumentNullException(nameof(definition));
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.movement = movement ?? throw new ArgumentNullException(nameof(movement));
    }

    /// <summary>
    /// Reads the actor and its scenario's sites, then checks that each definition site has a stored
    /// match with the same scenario, location and exact positions. All sites must hold the same
    /// item, which becomes the food item. Each site's stock becomes its quantity fact. Because the
    /// definition requires at least one site, foodItem is always set before the actor's own stock
    /// is read.
    /// </summary>
    public async Task<SupplySnapshot> CaptureAsync(Guid actorId, CancellationToken cancellationToken)
    {
        var actor = await store.ReadActorAsync(actorId, cancellationToken).ConfigureAwait(false);
        var sites = await store.ReadSitesAsync(actor.ScenarioId, cancellationToken).ConfigureAwait(false);
        if (sites.Count != definition.Sites.Count)
            throw new InvalidOperationException("Scenario site count differs from its definition.");
        var facts = new Dictionary<string, int>(StringComparer.Ordinal) {
            ["location"] = actor.Location, ["fed"] = actor.Fed ? 1 : 0, ["food"] = 0 };
        Guid foodItem = Guid.Empty;
        foreach (var site in definition.Sites)
        {
            var actual = FindSite(sites, site.TargetId);
            if (actual.ScenarioId != actor.ScenarioId || actual.LocationIndex != site.LocationIndex ||
                actual.PositionX != site.PositionX || actual.PositionZ != site.PositionZ)
                throw new InvalidOperationException("Authoritative site differs from its planning definition.");
            if (foodItem != Guid.Empty && foodItem != actual.ItemId)
                throw new InvalidOperationException("The supply vertical requires one canonical food item.");
            foodItem = actual.ItemId;
            facts.Add(site.QuantityFactId,
                await store.ReadQuantityAsync(actual.SiteId, actual.ItemId, cancellationToken)
                    .ConfigureAwait(false));
        }
        // The actor id serves as the holder id, so "food" is the actor's own stock of the shared
        // item.
        facts["food"] = await store.ReadQuantityAsync(actorId, foodItem, cancellationToken).ConfigureAwait(false);
        if (actor.InventoryCapacity != definition.InventoryCapacity)
            throw new InvalidOperationException("Actor inventory capacity differs from the definition.");
        return new SupplySnapshot(actor, definition.Domain.CreateState(facts));
    }

    public Task<ActionReceipt> FindReceiptAsync(
        Guid actorId, Guid commandId, CancellationToken cancellationToken)
        => store.FindReceiptAsync(actorId, commandId, cancellationToken);

    /// <summary>
    /// The gate serializes commands for one actor, so the receipt lookup, snapshot and commit
    /// cannot interleave with another command for the same actor. If WaitAsync is cancelled it
    /// throws before the try block, so no Release happens for a slot that was never taken.
    /// </summary>
    public async Task<ActionReceipt> ExecuteAsync(
        ActionRequest request, CancellationToken cancellationToken)
    {
        var gate = actorGates.GetOrAdd(request.ActorId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await ExecuteLockedAsync(request, cancellationToken).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    private async Task<ActionReceipt> ExecuteLockedAsync(
        ActionRequest request, CancellationToken cancellationToken)
    {
        // A repeated CommandId returns the stored receipt unchanged, even if state or definition
        // changed since. The same id with a different request throws instead.
        var existing = await FindReceiptAsync(request.ActorId, request.CommandId, cancellationToken)
            .ConfigureAwait(false);
        if (existing is not null)
        {
            if (!existing.Request.Matches(request)) throw new InvalidOperationException("Command identifier reused for a different request.");
            return existing;
        }
        if (request.DefinitionVersion != definition.Domain.Version) throw new ArgumentException("Definition version mismatch.");
        var action = definition.Domain.GetAction(request.ActionId);
        var operation = SupplyDefinition.ResolveOperation(action);
        var snapshot = await CaptureAsync(request.ActorId, cancellationToken).ConfigureAwait(false);
        var sites = await store.ReadSitesAsync(snapshot.Actor.ScenarioId, cancellationToken).ConfigureAwait(false);
        // Consume records no site, so sites[0] serves only to supply the item id; CaptureAsync has
        // already required every site to share one item.
        var site = operation == SupplyOperation.Consume ? sites[0] : FindSite(sites, action.TargetId);
        // Preconditions are checked against facts just read from the store, not against the
        // planner's view.
        var validationFailure = CheckPreconditions(action, snapshot.Facts);
        SupplyMovementProof movementProof = null;
        // An actor that must physically arrive cannot Move or Pickup through an authority that
        // gives no arrival proof; Consume is unaffected.
        if (snapshot.Actor.RequiresPhysicalArrival && !movement.ProvidesPhysicalArrival &&
            (operation == SupplyOperation.Move || operation == SupplyOperation.Pickup))
        {
            validationFailure = "physical_authority_required";
        }
        // Movement or the range check runs only if no check has failed and the expected version
        // matches the stored one. With a stale version, nothing moves, but the request still goes
        // to CommitAsync.
        if (validationFailure.Length == 0 && request.ExpectedActorVersion == snapshot.Actor.Version)
        {
            // Move waits for or performs travel to the target, and Pickup only checks range.
            // Consume yields null, so its failure reason comes from preconditions alone.
            var result = operation == SupplyOperation.Move
                ? await movement.MoveAsync(
                    request, snapshot.Actor, definition.GetSite(action.TargetId),
                    definition.MovementSpeed, cancellationToken).ConfigureAwait(false)
                : operation == SupplyOperation.Pickup
                    ? await movement.CheckPickupRangeAsync(
                        snapshot.Actor, definition.GetSite(action.TargetId), cancellationToken).ConfigureAwait(false)
                    : null;
            if (result is not null)
            {
                validationFailure = result.Failure;
                movementProof = result.Proof;
                // For actors requiring physical arrival, a success without proof is treated as an
                // error rather than committed.
                if (result.Succeeded && snapshot.Actor.RequiresPhysicalArrival && movementProof is null)
                    throw new InvalidOperationException("Physical movement authority supplied no arrival proof.");
            }
        }
        // Failed actions are committed too, carrying their reason. This lets a replayed command id
        // get the same receipt back.
        return await store.CommitAsync(new PersistentAction(
            request, operation, operation == SupplyOperation.Consume ? Guid.Empty : site.SiteId,
            site.ItemId, action.Amount, validationFailure, movementProof),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a meal observation from the server side. There are no preconditions, no movement and
    /// no effects to check here. It uses the same per-actor gate and command-id replay rules as
    /// ExecuteAsync.
    /// </summary>
    public async Task<ActionReceipt> BeginMealAsync(
        ActionRequest request, CancellationToken cancellationToken)
    {
        if (request.ActionId != BeginMealActionId || request.DefinitionVersion != definition.Domain.Version)
            throw new ArgumentException("Invalid server-side meal observation.");
        var gate = actorGates.GetOrAdd(request.ActorId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var existing = await FindReceiptAsync(request.ActorId, request.CommandId, cancellationToken)
                .ConfigureAwait(false);
            if (existing is not null)
            {
                if (!existing.Request.Matches(request))
                    throw new InvalidOperationException("Meal observation identifier collision.");
                return existing;
            }
            return await store.CommitAsync(new PersistentAction(request,
                SupplyOperation.BeginMeal, Guid.Empty, Guid.Empty, 0, "", null),
                cancellationToken).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Linear ordinal search over the stored sites; throws if the target is absent.
    /// </summary>
    private static SupplySite FindSite(IReadOnlyList<SupplySite> sites, string targetId)
    {
        foreach (var site in sites)
            if (site.TargetId == targetId) return site;
        throw new InvalidOperationException("Missing authoritative site: " + targetId);
    }

    /// <summary>
    /// Returns the reason for the first failing precondition, or an empty string if all pass. Any
    /// comparison other than Equal or AtLeast is treated as at-most. For example, a location Equal
    /// 2 condition with location 1 gives "out_of_range", and "source_x" AtLeast 3 with value 1
    /// gives "source_empty".
    /// </summary>
    private static string CheckPreconditions(ActionDefinition action, PlanningState state)
    {
        foreach (var condition in action.Preconditions)
        {
            int value = state.Get(condition.FactId);
            bool ok = condition.Comparison switch {
                Comparison.Equal => value == condition.Value,
                Comparison.AtLeast => value >= condition.Value,
                _ => value <= condition.Value,
            };
            if (!ok) return condition.FactId == "location" ? "out_of_range" :
                condition.FactId.StartsWith("source_", StringComparison.Ordinal) ? "source_empty" :
                "precondition_failed";
        }
        return string.Empty;
    }

    /// <summary>
    /// Simulated movement that gives no arrival proof, so actors requiring physical arrival are
    /// stopped before Move or Pickup reaches it.
    /// </summary>
    private sealed class TimedMovementAuthority : ISupplyMovementAuthority
    {
        private readonly IMovementDelay delay;
        public TimedMovementAuthority(IMovementDelay delay)
        {
            this.delay = delay ?? throw new ArgumentNullException(nameof(delay));
        }
        public bool ProvidesPhysicalArrival => false;
        public async Task<SupplyMovementResult> MoveAsync(
            ActionRequest request, ActorState actor, SupplySiteDefinition target,
            double speed, CancellationToken ct)
        {
            // Travel time is straight-line distance divided by speed. Moving from (0,0) to (3,4)
            // at speed 2 covers distance 5 and waits 2.5 seconds. The subtraction happens in
            // decimal before the cast to double.
            double dx = (double)(target.PositionX - actor.PositionX);
            double dz = (double)(target.PositionZ - actor.PositionZ);
            await delay.WaitAsync(TimeSpan.FromSeconds(Math.Sqrt(dx*dx + dz*dz)/speed), ct).ConfigureAwait(false);
            return SupplyMovementResult.Arrived(null);
        }
        /// <summary>
        /// Every pickup counts as in range unless the token is already cancelled.
        /// </summary>
        public Task<SupplyMovementResult> CheckPickupRangeAsync(
            ActorState actor, SupplySiteDefinition target, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(SupplyMovementResult.Arrived(null));
        }
    }
}
