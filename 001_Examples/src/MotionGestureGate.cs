/// <summary>
/// Turns key input into the prone and roll presses: prone is a double tap of crouch, roll a
/// roll press while moving (a press made standing still fires once movement starts while held).
/// A roll key held through a blocked phase must be released first.
/// </summary>
public sealed class MotionGestureGate
{
    private const double DoubleTapSeconds = 0.35;
    private double lastCrouch = double.NegativeInfinity;
    private bool rollArmed, rollNeedsRelease;

    public void Block(bool held)
    {
        rollArmed = false;
        rollNeedsRelease = held;
        lastCrouch = double.NegativeInfinity;
    }

    public bool Prone(bool blocked, bool crouchDown, double time)
    {
        if (blocked) { lastCrouch = double.NegativeInfinity; return false; }
        if (!crouchDown) return false;
        if (time - lastCrouch <= DoubleTapSeconds) { lastCrouch = double.NegativeInfinity; return true; }
        lastCrouch = time;
        return false;
    }

    public bool Roll(bool blocked, bool down, bool held, bool moving)
    {
        if (!held) rollNeedsRelease = false;
        if (blocked || rollNeedsRelease) { rollArmed = false; return false; }
        if (down) rollArmed = true;
        if (!held && !down) rollArmed = false;
        if (!rollArmed || !moving) return false;
        rollArmed = false;
        return true;
    }
}
