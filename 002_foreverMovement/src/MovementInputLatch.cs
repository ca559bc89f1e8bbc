namespace forever.Movement;

/// <summary>
/// Latches edge inputs between client ticks so a press that arrives between two fixed steps is
/// still seen by the next one. While swimming, jump and crouch are held intents rather than
/// latched edges.
/// </summary>
public sealed class MovementInputLatch
{
    MovementInput sample;
    bool swimming;

    /// <summary>
    /// Merges with the unread sample, so a press offered before Consume survives later Offers. Jump
    /// and crouch are not carried over while swimming now or before, since the latest value is then
    /// the held intent.
    /// </summary>
    public void Offer(MovementInput input, bool swimming)
    {
        input.Jump = input.Jump || (!swimming && !this.swimming && sample.Jump);
        input.CrouchPressed = input.CrouchPressed || (!swimming && !this.swimming && sample.CrouchPressed);
        input.CrouchReleased = input.CrouchReleased || sample.CrouchReleased;
        input.Roll = input.Roll || sample.Roll;
        input.Prone = input.Prone || sample.Prone;
        sample = input;
        this.swimming = swimming;
    }

    public MovementInput Consume(long tick)
    {
        // Axes and camera stay in the sample, so a Consume without a new Offer repeats them.
        MovementInput result = sample;
        result.Tick = tick;
        // Jump and crouch stay held while swimming; all other edges are dropped once read.
        if (!swimming)
        {
            sample.Jump = false;
            sample.CrouchPressed = false;
        }
        sample.CrouchReleased = false;
        sample.Roll = false;
        sample.Prone = false;
        return result;
    }

    public void Clear()
    {
        sample = default;
        swimming = false;
    }
}
