/*
 * Builds a PNG path in a screenshots folder under the configuration directory, named by UTC time
 * to the millisecond plus the frame count. Asks Unity to capture the screen to that path and logs
 * it.
 */
using System;
using System.Globalization;
using System.IO;
using forever.RuntimeSupport;
using UnityEngine;

/// <summary>Screenshot evidence for automation: one PNG per call under the configuration directory.</summary>
public static class ClientScreenshotter
{
    public static void CaptureNow()
    {
        string directory = Path.Combine(RuntimePaths.ConfigurationDirectory(), "screenshots");
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "forever-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)
            + "-f" + Time.frameCount.ToString(CultureInfo.InvariantCulture) + ".png");
        ScreenCapture.CaptureScreenshot(path);
        Debug.Log("[Screenshot] " + path);
    }
}
