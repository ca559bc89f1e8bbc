/*
 * Defines the requests, receipts and ports through which single plan actions are executed against
 * an authority. A request carries the command and actor ids, definition version, action id and the
 * actor version it expects. A receipt records its outcome, a reason code, the resulting actor
 * version and an optional movement proof. The interfaces cover executing a command, looking up an
 * earlier receipt, committing to an inventory store, capturing supply state, waiting and moving
 * actors.
 */
using forever.Goap.Authority;

namespace forever.Goap.Execution;

// One authoritative command for one plan action; JSON round-trips through the constructor.
public sealed class ActionRequest
{
    /// <summary>
    /// No argument is checked, so null strings are stored as given.
    /// </summary>
    public ActionRequest(Guid commandId, Guid actorId, string definitionVersion, string actionId, long expectedActorVersion)
    {
        CommandId = commandId; ActorId = actorId; DefinitionVersion = definitionVersion;
        ActionId = actionId; ExpectedActorVersion = expectedActorVersion;
    }
    public Guid CommandId { get; }
    public Guid ActorId { get; }
    public string DefinitionVersion { get; }
    public string ActionId { get; }
    public long ExpectedActorVersion { get; }

    /// <summary>
    /// All five fields must agree, strings compared with ordinal, case-sensitive equality; the same
    /// CommandId with a different ExpectedActorVersion does not match, and null never does.
    /// </summary>
    public bool Matches(ActionRequest other)
        => other != null && CommandId == other.CommandId && ActorId == other.ActorId &&
           DefinitionVersion == other.DefinitionVersion && ActionId == other.ActionId &&
           ExpectedActorVersion == other.ExpectedActorVersion;
}

public sealed class ActionReceipt
{
    public ActionReceipt(ActionRequest request, bool succeeded, string reasonCode, long actorVersion, SupplyMovementProof movementProof)
    {
        // A request is required, a null reason becomes an empty string, and MovementProof may stay
        // null.
        Request = request ?? throw new ArgumentNullException(nameof(request));
        Succeeded = succeeded; ReasonCode = reasonCode ?? ""; ActorVersion = actorVersion; MovementProof = movementProof;
    }
    public ActionRequest Request { get; }
    public bool Succeeded { get; }
    public string ReasonCode { get; }
    public long ActorVersion { get; }
    public SupplyMovementProof MovementProof { get; }
}

public sealed class SupplyPosition
{
    public SupplyPosition(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}

// What a physical movement authority reports for one arrival.
public sealed class SupplyMovementProof
{
    /// <summary>
    /// Nothing is validated, so any position may be null and the stopping distance may be any
    /// value.
    /// </summary>
    public SupplyMovementProof(SupplyPosition requestedTarget, SupplyPosition acceptedTarget, SupplyPosition actualPosition, double stoppingDistance)
    {
        RequestedTarget = requestedTarget; AcceptedTarget = acceptedTarget; ActualPosition = actualPosition; StoppingDistance = stoppingDistance;
    }
    public SupplyPosition RequestedTarget { get; }
    public SupplyPosition AcceptedTarget { get; }
    public SupplyPosition ActualPosition { get; }
    public double StoppingDistance { get; }
}

// Names are the executor keys of supply actions.
public enum SupplyOperation { Move, Pickup, Consume, BeginMeal }

public interface IAuthoritativeActionPort
{
    // Null when the authority holds no receipt for the command.
    Task<ActionReceipt> FindReceiptAsync(Guid actorId, Guid commandId, CancellationToken cancellationToken);
    Task<ActionReceipt> ExecuteAsync(ActionRequest request, CancellationToken cancellationToken);
}

public interface IResidentSupplyPort : IAuthoritativeActionPort
{
    Task<SupplySnapshot> CaptureAsync(Guid actorId, CancellationToken cancellationToken);
    Task<ActionReceipt> BeginMealAsync(ActionRequest request, CancellationToken cancellationToken);
}

public interface IInventoryAuthorityStore
{
    Task<ActorState> ReadActorAsync(Guid actorId, CancellationToken cancellationToken);
    Task<IReadOnlyList<SupplySite>> ReadSitesAsync(Guid scenarioId, CancellationToken cancellationToken);
    Task<int> ReadQuantityAsync(Guid containerId, Guid itemId, CancellationToken cancellationToken);
    Task<ActionReceipt> FindReceiptAsync(Guid actorId, Guid commandId, CancellationToken cancellationToken);
    /// <summary>
    /// Returns the receipt for the committed action, matching the receipt type FindReceiptAsync
    /// returns for a later lookup.
    /// </summary>
    Task<ActionReceipt> CommitAsync(PersistentAction action, CancellationToken cancellationToken);
}

public interface IMovementDelay
{
    Task WaitAsync(TimeSpan duration, CancellationToken cancellationToken);
}

public interface ISupplyMovementAuthority
{
    /// <summary>
    /// Tells callers whether MoveAsync reports a real physical arrival.
    /// </summary>
    bool ProvidesPhysicalArrival { get; }
    Task<SupplyMovementResult> MoveAsync(ActionRequest request, ActorState actor, SupplySiteDefinition target, double speed, CancellationToken ct);
    Task<SupplyMovementResult> CheckPickupRangeAsync(ActorState actor, SupplySiteDefinition target, CancellationToken ct);
}
