/*
 * Mutable value-type snapshot of one character's simulation. Copies are independent, which lets
 * MovementPrediction replay from an authority copy without touching its own state.
 */
using forever.RuntimeSupport;
using forever.Terrain;

namespace forever.Movement;

public struct MovementState
{
    public Vec3d Position;
    public Vec3d Velocity;
    public CharacterPosture Posture;
    public bool Grounded;
    public float RollRemaining;
    public float RollCooldown;
    public Vec3d RollDirection;
    public long LastTick;

    public static MovementState At(Vec3d position) => new() { Position = position, Posture = CharacterPosture.Standing };
    public bool Swimming => Posture == CharacterPosture.Swimming;
}
