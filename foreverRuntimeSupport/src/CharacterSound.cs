/*
 * Decodes the fixed 32-byte character sound payload into an immutable struct. It refuses an empty
 * character id and any coordinate that is NaN or infinite.
 */
using System;
using System.Buffers.Binary;

namespace forever.RuntimeSupport;

/// <summary>
/// A character's sound event: character id (16 bytes), sequence (int32) and world position
/// (3 x float32), little-endian, 32 bytes.
/// </summary>
public readonly struct CharacterSound
{
    public readonly Guid CharacterId;
    public readonly int Sequence;
    public readonly float X, Y, Z;

    public CharacterSound(Guid characterId, int sequence, float x, float y, float z)
    {
        CharacterId = characterId; Sequence = sequence; X = x; Y = y; Z = z;
    }

    public static CharacterSound Decode(byte[] payload)
    {
        if (payload == null || payload.Length != 32) throw new FormatException("Character sound needs 32 bytes.");
        var span = payload.AsSpan();
        // Offsets are Guid 0 to 15, sequence 16, X 20, Y 24 and Z 28; each read takes four bytes
        // from its offset. The sequence is not range-checked.
        var sound = new CharacterSound(new Guid(span.Slice(0, 16)), BinaryPrimitives.ReadInt32LittleEndian(span.Slice(16)),
            BinaryPrimitives.ReadSingleLittleEndian(span.Slice(20)), BinaryPrimitives.ReadSingleLittleEndian(span.Slice(24)),
            BinaryPrimitives.ReadSingleLittleEndian(span.Slice(28)));
        if (sound.CharacterId == Guid.Empty || !float.IsFinite(sound.X) || !float.IsFinite(sound.Y) || !float.IsFinite(sound.Z))
            throw new FormatException("Character sound has no character or an invalid position.");
        return sound;
    }
}
