namespace forever.RuntimeSupport;

/// <summary>
/// Turns observed F1-F15 key events (slots 0..14) into one delivery per press: a press is taken
/// by the first Consume in its own or the next frame, and every Consume of that frame sees it.
/// Key repeats while held are no new press.
/// </summary>
public sealed class FunctionKeyPressRouter
{
    const int Slots = 15;
    readonly bool[] held = new bool[Slots];
    readonly int[] pressedFrame = new int[Slots], deliveredFrame = new int[Slots];

    public FunctionKeyPressRouter() => Reset();

    public void Reset()
    {
        for (int i = 0; i < Slots; i++) { held[i] = false; pressedFrame[i] = deliveredFrame[i] = -1; }
    }

    public void Observe(int slot, bool down, int frame)
    {
        if (!down) held[slot] = false;
        else if (!held[slot]) { held[slot] = true; pressedFrame[slot] = frame; }
    }

    public bool Consume(int slot, int frame)
    {
        if (deliveredFrame[slot] == frame) return true;
        int pressed = pressedFrame[slot];
        if (pressed < 0) return false;
        pressedFrame[slot] = -1;
        // A press nobody asked for within a frame expires.
        if (frame - pressed > 1) return false;
        deliveredFrame[slot] = frame;
        return true;
    }
}
