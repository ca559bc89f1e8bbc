/*
 * Describes an obstacle as a centre position and radius, the element that Obstacles queries fill.
 */
using forever.Terrain;

namespace forever.Movement;

public struct MovementObstacle
{
    public Vec3d Position;
    public double Radius;
}
