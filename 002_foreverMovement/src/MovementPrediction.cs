/*
 * Client-side prediction: each input is stepped through the solver at a fixed 0.02 s and stored in
 * a ring buffer indexed by tick modulo capacity. Reconcile starts from an authority state, replays
 * each retained input after its tick to rebuild the present, and records how far the prediction
 * had drifted. If a needed input is gone, it resets to the authority state and flags lost history.
 */
using System;
using forever.Terrain;

namespace forever.Movement;

public sealed class MovementPrediction
{
    /// <summary>
    /// 50 ticks per second.
    /// </summary>
    public const double TickSeconds = 0.02;
    public const int DefaultCapacity = 1024;

    readonly KinematicCharacterSolver solver;
    readonly MovementInput[] inputs;
    long acknowledged;

    public MovementState State { get; private set; }
    public long AcknowledgedTick => acknowledged;
    /// <summary>
    /// Number of unacknowledged ticks, clamped to zero and to the buffer capacity.
    /// </summary>
    public int Pending => (int)Math.Min(inputs.Length, Math.Max(0L, State.LastTick - acknowledged));
    /// <summary>
    /// True when the most recent <see cref="Reconcile"/> could not find a retained input it
    /// needed to replay and fell back to the authority's state.
    /// </summary>
    public bool HistoryLost { get; private set; }
    /// <summary>
    /// The position disagreement, in metres, that the most recent <see cref="Reconcile"/> call
    /// found between this client's prediction and the state replayed from the authority.
    /// </summary>
    public double LastPositionError { get; private set; }

    public MovementPrediction(KinematicCharacterSolver solver, MovementState state, int capacity = DefaultCapacity)
    {
        this.solver = solver ?? throw new ArgumentNullException(nameof(solver));
        if (capacity < 8) throw new ArgumentOutOfRangeException(nameof(capacity));
        inputs = new MovementInput[capacity];
        Reset(state);
    }

    public void Reset(MovementState state)
    {
        if (!Finite(state.Position) || state.Position.LengthSquared < 1 || !Finite(state.Velocity))
            throw new ArgumentException("movement_state_invalid");
        State = state;
        acknowledged = state.LastTick;
        HistoryLost = false;
        LastPositionError = 0;
        Array.Clear(inputs, 0, inputs.Length);
    }

    public void Predict(MovementInput input)
    {
        // Ticks must run without gaps, so each slot holds one tick and replay can walk them in
        // order.
        if (input.Tick != State.LastTick + 1) throw new ArgumentException("movement_tick_not_sequential");
        MovementState next = State;
        solver.Step(ref next, in input, TickSeconds);
        // Overwrites the input stored capacity ticks earlier.
        inputs[input.Tick % inputs.Length] = input;
        State = next;
    }

    public bool TryGetInput(long tick, out MovementInput input)
    {
        input = default!;
        // A valid tick comes after the acknowledgement, is no later than the latest, and lies
        // within capacity of it. With 1024 slots and latest tick 2000, tick 976 has already been
        // overwritten.
        if (tick <= acknowledged || tick > State.LastTick || State.LastTick - tick >= inputs.Length || tick < 0)
            return false;
        input = inputs[tick % inputs.Length];
        // The stored tick must match the requested one, which catches cleared or overwritten
        // slots.
        return input.Tick == tick;
    }

    public bool Reconcile(MovementState authority, bool acceptCurrentAcknowledgement = false)
    {
        // Older acknowledgements are ignored, and a repeat of the current one is ignored unless
        // the flag allows it.
        if (authority.LastTick < acknowledged ||
            (authority.LastTick == acknowledged && !acceptCurrentAcknowledgement)) return false;
        if (!Finite(authority.Position) || !Finite(authority.Velocity) || authority.Position.LengthSquared < 1)
            throw new ArgumentException("movement_state_invalid");
        long latest = State.LastTick;
        MovementState replayed = authority;
        HistoryLost = false;
        for (long tick = authority.LastTick + 1; tick <= latest; tick++)
        {
            if (!TryGetInput(tick, out MovementInput input))
            {
                // The error is measured before Reset, which zeroes it.
                double error = (State.Position - authority.Position).Length;
                Reset(authority);
                LastPositionError = error;
                HistoryLost = true;
                return true;
            }
            solver.Step(ref replayed, in input, TickSeconds);
        }
        // Drift is compared against the fully replayed state, not the raw authority state.
        LastPositionError = (State.Position - replayed.Position).Length;
        State = replayed;
        acknowledged = authority.LastTick;
        return true;
    }

    static bool Finite(Vec3d p) => !double.IsNaN(p.X) && !double.IsNaN(p.Y) && !double.IsNaN(p.Z)
        && !double.IsInfinity(p.X) && !double.IsInfinity(p.Y) && !double.IsInfinity(p.Z);
}
