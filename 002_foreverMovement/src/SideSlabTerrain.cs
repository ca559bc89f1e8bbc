/*
 * Enumerates five result values, with Supported as the zero default.
 */
using forever.Terrain;

namespace forever.Movement;

public enum SideSlabTerrain
{
    Supported,
    NoGround,
    TerrainAboveTop,
    SupportGap,
    NoContact,
}
