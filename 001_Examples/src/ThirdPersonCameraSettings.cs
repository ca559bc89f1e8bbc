/*
 * Looks up per-key defaults and upper bounds for the camera smoothing settings, with Keys,
 * Defaults and Maximums matched by position.
 */
using System;

/// <summary>The follow/rotation smoothing settings of the third-person camera (UserSettings "ui" keys).</summary>
public static class ThirdPersonCameraSettings
{
    public static readonly string[] Keys =
        { "cameraFollowDeadzone", "cameraFollowDelay", "cameraFollowSmoothTime", "cameraRotationDelay", "cameraRotationSmoothTime" };
    private static readonly float[] Defaults = { 0.1f, 0.05f, 0.1f, 0.05f, 0.1f };
    private static readonly float[] Maximums = { 2f, 1f, 1f, 1f, 1f };

    private static int Index(string key)
    {
        int index = Array.IndexOf(Keys, key);
        if (index < 0) throw new ArgumentException("Unknown camera setting '" + key + "'.");
        return index;
    }

    public static float Default(string key) => Defaults[Index(key)];
    public static float Maximum(string key) => Maximums[Index(key)];
    /// <summary>
    /// Accepts only values from 0 to the key's maximum, so NaN and infinities fail; for example
    /// cameraFollowDeadzone 2.5 is rejected, and an unknown key throws.
    /// </summary>
    public static bool IsValid(string key, float value) => !float.IsNaN(value) && value >= 0f && value <= Maximum(key);
}
