using UnityEngine;

public static class ClientCameraPreferences
{
    /// <summary>
    /// The perspective key: from third person (distance above 0) to first person (0), keeping the
    /// distance; back to the kept distance (at most max), or the default when none was kept.
    /// </summary>
    public static float ToggleDistance(float current, ref float previous, float defaultDistance, float max)
    {
        if (current > 0f) { previous = current; return 0f; }
        return previous > 0f ? Mathf.Min(previous, max) : defaultDistance;
    }
}
