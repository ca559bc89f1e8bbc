/*
 * Carries one tick's movement input as plain fields: two axis floats, a camera direction and
 * action flags.
 */
using forever.Terrain;

namespace forever.Movement;

public struct MovementInput
{
    public long Tick;
    public float Forward;
    public float Right;
    public Vec3d CameraForward;
    public bool Jump;
    public bool CrouchPressed;
    public bool CrouchReleased;
    public bool Prone;
    public bool Roll;
}
