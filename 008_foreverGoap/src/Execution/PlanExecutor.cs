/*
 * Drives a plan through an authoritative action port one step at a time and keeps its progress
 * durable. ExecutionCheckpoint is an immutable record, and PlanExecutor holds the current one and
 * swaps in a new one only after the store has saved it. Each step runs in a fixed order: save the
 * pending command, then look up or send it, then save the advanced cursor with no pending command.
 * Callers keep calling ExecuteNextAsync until it returns null or Status leaves Running.
 */
using forever.Goap.Planning;

namespace forever.Goap.Execution;

public enum ExecutionStatus { Running, Completed, Failed }

// How far a plan got: the next action is ActionIds[Cursor]; PendingRequest is its command once sent.
public sealed class ExecutionCheckpoint
{
    public ExecutionCheckpoint(string definitionVersion, IReadOnlyList<string> actionIds, int cursor, ActionRequest pendingRequest = null)
    {
        DefinitionVersion = definitionVersion;
        // The id list is copied, so later changes to the caller's list cannot move the checkpoint;
        // a null list throws.
        ActionIds = new List<string>(actionIds ?? throw new ArgumentNullException(nameof(actionIds))).AsReadOnly();
        // Cursor may equal Count, meaning every action is done, but a pending command needs a real
        // action at Cursor. With 3 ids, cursors 0..3 are valid and a pending request is allowed
        // only at 0..2.
        if (cursor < 0 || cursor > ActionIds.Count || (pendingRequest != null && cursor == ActionIds.Count))
            throw new ArgumentOutOfRangeException(nameof(cursor));
        Cursor = cursor; PendingRequest = pendingRequest;
    }
    public string DefinitionVersion { get; }
    public IReadOnlyList<string> ActionIds { get; }
    public int Cursor { get; }
    public ActionRequest PendingRequest { get; }
}

public interface IExecutionCheckpointStore
{
    Task SaveAsync(ExecutionCheckpoint checkpoint, CancellationToken cancellationToken);
}

// Runs a plan one action per call. The command is checkpointed before it is sent and the cursor
// after its receipt, so a restart resumes the pending command instead of sending a new one.
public sealed class PlanExecutor
{
    private readonly GoapDomain domain;
    private readonly Guid actorId;
    private readonly IAuthoritativeActionPort port;
    private readonly IExecutionCheckpointStore store;
    /// <summary>
    /// The only mutable state here; SaveAsync replaces it wholesale and never edits it in place.
    /// </summary>
    private ExecutionCheckpoint checkpoint;

    public PlanExecutor(GoapDomain domain, Guid actorId, IAuthoritativeActionPort port, IExecutionCheckpointStore store, ExecutionCheckpoint checkpoint)
    {
        this.domain = domain ?? throw new ArgumentNullException(nameof(domain));
        this.port = port ?? throw new ArgumentNullException(nameof(port));
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.checkpoint = checkpoint ?? throw new ArgumentNullException(nameof(checkpoint));
        this.actorId = actorId;
        var pending = checkpoint.PendingRequest;
        // The checkpoint must come from this domain version, and a pending command must be for
        // this actor and the action at Cursor. The constructor guarantees Cursor < Count whenever
        // a request is pending, so the index is in range.
        if (checkpoint.DefinitionVersion != domain.Version || (pending != null &&
            (pending.ActorId != actorId || pending.ActionId != checkpoint.ActionIds[checkpoint.Cursor])))
            throw new ArgumentException("Checkpoint belongs to another actor or definition.", nameof(checkpoint));
        // GetAction throws ArgumentException for an unknown id, so every stored id is checked
        // against the domain before anything runs.
        foreach (string id in checkpoint.ActionIds) domain.GetAction(id);
        // A checkpoint has no failed state, and a rejected step leaves the cursor in place, so
        // rebuilding from that checkpoint yields Running on the same action.
        Status = checkpoint.Cursor == checkpoint.ActionIds.Count ? ExecutionStatus.Completed : ExecutionStatus.Running;
    }

    public ExecutionStatus Status { get; private set; }

    // Null when nothing is left to run (completed, or stopped by a rejected action).
    public async Task<ActionReceipt> ExecuteNextAsync(long actorVersion, CancellationToken ct)
    {
        if (Status != ExecutionStatus.Running) return null;
        var request = checkpoint.PendingRequest;
        ActionReceipt receipt = null;
        // A fresh command gets a new CommandId and is saved as pending before it is sent, so after
        // a crash the same CommandId is looked up rather than a second command being issued.
        if (request == null)
        {
            request = new ActionRequest(Guid.NewGuid(), actorId, domain.Version, checkpoint.ActionIds[checkpoint.Cursor], actorVersion);
            await SaveAsync(checkpoint.Cursor, request, ct).ConfigureAwait(false);
        }
        else receipt = await port.FindReceiptAsync(actorId, request.CommandId, ct).ConfigureAwait(false);
        receipt ??= await port.ExecuteAsync(request, ct).ConfigureAwait(false);
        // On this throw the checkpoint still holds the pending request, so a later call repeats
        // the lookup for the same CommandId.
        if (receipt == null || !receipt.Request.Matches(request))
            throw new InvalidOperationException("The receipt does not answer the pending command.");
        // Success moves the cursor on by one and failure keeps it; either way the pending command
        // is cleared. With 3 actions, success at cursor 1 gives 2 and Running, and success at
        // cursor 2 gives 3 and Completed.
        await SaveAsync(checkpoint.Cursor + (receipt.Succeeded ? 1 : 0), null, ct).ConfigureAwait(false);
        Status = !receipt.Succeeded ? ExecutionStatus.Failed
            : checkpoint.Cursor == checkpoint.ActionIds.Count ? ExecutionStatus.Completed : ExecutionStatus.Running;
        return receipt;
    }

    /// <summary>
    /// The in-memory checkpoint changes only after store.SaveAsync completes, so if the save
    /// throws, the executor stays on its previous checkpoint. The new checkpoint also passes
    /// through the constructor's cursor checks.
    /// </summary>
    private async Task SaveAsync(int cursor, ActionRequest pending, CancellationToken ct)
    {
        var next = new ExecutionCheckpoint(checkpoint.DefinitionVersion, checkpoint.ActionIds, cursor, pending);
        await store.SaveAsync(next, ct).ConfigureAwait(false);
        checkpoint = next;
    }
}
