/*
 * Serializes MovementState into a 91-byte little-endian layout that starts with version byte 1.
 * Decoding accepts only buffers of exactly that length and rejects any other version and any value
 * a valid state never holds.
 */
using System;
using System.IO;
using forever.RuntimeSupport;
using forever.Terrain;

namespace forever.Movement;

public static class MovementStateCodec
{
    /// <summary>
    /// Encode the simulation state in a fixed-length, versioned binary layout.
    /// </summary>
    public static byte[] Encode(in MovementState state)
    {
        // Encode does not validate, so a state with non-finite values encodes but will not decode.
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output);
        writer.Write((byte)1);
        writer.Write(state.LastTick);
        Write(writer, state.Position);
        Write(writer, state.Velocity);
        writer.Write((byte)state.Posture);
        writer.Write(state.Grounded);
        writer.Write(state.RollRemaining);
        writer.Write(state.RollCooldown);
        Write(writer, state.RollDirection);
        return output.ToArray();
    }

    public static MovementState Decode(byte[] bytes)
    {
        // The length is 1 + 8 + 48 + 1 + 1 + 4 + 4 + 24 = 91 bytes: version, tick, position and
        // velocity, posture, grounded flag, two timers and roll direction. The pattern also
        // rejects null.
        if (bytes is not { Length: 1 + 8 + 8 * 3 * 2 + 1 + 1 + 4 + 4 + 8 * 3 }) throw new FormatException("movement_state_length");
        using var input = new MemoryStream(bytes, false);
        using var reader = new BinaryReader(input);
        if (reader.ReadByte() != 1) throw new FormatException("movement_state_version");
        // Fields are read in the order Encode writes them, and each vector is checked as it is
        // read.
        var result = new MovementState
        {
            LastTick = reader.ReadInt64(),
            Position = Read(reader),
            Velocity = Read(reader),
            Posture = (CharacterPosture)reader.ReadByte(),
            Grounded = reader.ReadBoolean(),
            RollRemaining = reader.ReadSingle(),
            RollCooldown = reader.ReadSingle(),
            RollDirection = Read(reader)
        };
        // Reject values a valid state never holds: timers are finite and non-negative.
        if (result.LastTick < 0 || !Enum.IsDefined(typeof(CharacterPosture), result.Posture)
            || result.Position.LengthSquared < 1 || !Finite(result.RollRemaining)
            || !Finite(result.RollCooldown) || result.RollRemaining < 0 || result.RollCooldown < 0)
            throw new FormatException("movement_state_invalid");
        return result;
    }

    static void Write(BinaryWriter w, Vec3d p) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
    static Vec3d Read(BinaryReader r)
    {
        var v = new Vec3d(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
        // A NaN or infinite component fails the whole decode.
        if (!Finite(v.X) || !Finite(v.Y) || !Finite(v.Z)) throw new FormatException("movement_state_invalid");
        return v;
    }
    static bool Finite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
}
