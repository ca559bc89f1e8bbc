namespace forever.RuntimeSupport;

/// <summary>The work a character is doing, as carried in state payloads (0 = none).</summary>
public enum CharacterWorkAction
{
    None = 0,
}
