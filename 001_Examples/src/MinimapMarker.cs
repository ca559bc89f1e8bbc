using UnityEngine;

/// <summary>A footprint drawn on the minimap: world position, east/north size, heading and colour.</summary>
public struct MinimapMarker
{
    public Vector3 Position;
    public Vector2 Size;
    public Quaternion Rotation;
    public Color Color;
}
