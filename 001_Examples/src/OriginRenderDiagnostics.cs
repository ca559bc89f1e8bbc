using System.Globalization;
using forever.Terrain.Unity;
using UnityEngine;

/// <summary>Floating-origin render context for spike lines: origin offset and the camera's distance from it.</summary>
public static class OriginRenderDiagnostics
{
    public static string LastContext
    {
        get
        {
            var camera = Camera.main;
            var offset = FloatingOrigin.Offset;
            return string.Format(CultureInfo.InvariantCulture, ";originOffset={0:0},{1:0},{2:0};cameraLocal={3:0.0}",
                offset.X, offset.Y, offset.Z, camera != null ? camera.transform.position.magnitude : -1f);
        }
    }
}
