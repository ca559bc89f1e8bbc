namespace forever.RuntimeSupport;

/// <summary>
/// Sent as one byte in the movement state, so the numbering is part of the wire format.
/// </summary>
public enum CharacterPosture : byte
{
    Standing,
    Crouching,
    Prone,
    Swimming,
    Flying,
}
