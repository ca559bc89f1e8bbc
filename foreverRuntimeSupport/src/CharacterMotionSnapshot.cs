namespace forever.RuntimeSupport;

/// <summary>
/// Motion bits of one packed int: posture in bits 0-2, grounded bit 3, rolling bit 4, jump
/// sequence in bits 5-12 (wraps at 256). The work action rides in bits 16-23 (CharacterWorkAnimation).
/// </summary>
public readonly struct CharacterMotionSnapshot
{
    public readonly CharacterPosture Posture;
    public readonly bool Grounded, Rolling;
    public readonly int JumpSequence;

    public CharacterMotionSnapshot(CharacterPosture posture, bool grounded, bool rolling, int jumpSequence)
    {
        Posture = posture; Grounded = grounded; Rolling = rolling; JumpSequence = jumpSequence & 0xFF;
    }

    public static CharacterMotionSnapshot Unpack(int packed) =>
        new CharacterMotionSnapshot((CharacterPosture)(packed & 7), (packed & 8) != 0, (packed & 16) != 0, packed >> 5);
}

public static class CharacterWorkAnimation
{
    public static CharacterWorkAction Unpack(int packed) => (CharacterWorkAction)((packed >> 16) & 0xFF);
}

/// <summary>
/// The posture a replayed snapshot restores: ground shape in bits 0-2, desired posture in bits 3-5,
/// swimming bit 6.
/// </summary>
public static class CharacterReplayPosture
{
    public static int Pack(CharacterPosture ground, CharacterPosture desired, bool swimming) =>
        ((int)ground & 7) | (((int)desired & 7) << 3) | (swimming ? 64 : 0);

    public static void Unpack(int packed, out CharacterPosture ground, out CharacterPosture desired, out bool swimming)
    {
        ground = (CharacterPosture)(packed & 7);
        desired = (CharacterPosture)((packed >> 3) & 7);
        swimming = (packed & 64) != 0;
    }
}
