using System;

namespace forever.RuntimeSupport;

/// <summary>Input and overlay pacing shared by the world map and the globe.</summary>
public sealed class MapInteractionBudget
{
    /// <summary>Labels and overlays wait this long after the last motion.</summary>
    public const float SettleSeconds = 0.25f;
    public const float OverlayInterval = 0.5f;
    float lastMotion = float.NegativeInfinity, nextOverlay;
    bool overlayPending;

    /// <summary>Diagonal key panning is no faster than straight panning.</summary>
    public static void NormalizePan(ref float east, ref float north)
    {
        float length = MathF.Sqrt(east * east + north * north);
        if (length > 1f) { east /= length; north /= length; }
    }

    /// <summary>The displayed size rounded up to a multiple of 64, at least 64.</summary>
    public static int ProjectionSize(float displayed) => Math.Max(64, (int)MathF.Ceiling(displayed / 64f) * 64);

    /// <summary>Labels hide while the view moves and come back once it has settled.</summary>
    public bool LabelsVisible(float now, bool moving)
    {
        if (moving) lastMotion = now;
        return now - lastMotion >= SettleSeconds;
    }

    /// <summary>A dirty overlay is rebuilt while enabled, at most every OverlayInterval; the request is kept until then.</summary>
    public bool RefreshOverlay(float now, bool enabled, bool dirty)
    {
        overlayPending |= dirty;
        if (!enabled || !overlayPending || now < nextOverlay) return false;
        overlayPending = false;
        nextOverlay = now + OverlayInterval;
        return true;
    }

    /// <summary>
    /// An open map blocks movement: the character and its authority stay within 0.25 m for at least
    /// a second with fresh server ticks, and a pan moves the map centre (a plain open does not).
    /// </summary>
    public static bool VerifyStationary(bool open, bool blocked, bool autorun, float elapsed, bool fresh,
        float moved, float authorityMoved, bool panned, float centerMoved) =>
        open && blocked && !autorun && elapsed >= 1f && fresh && moved < 0.25f && authorityMoved < 0.25f
        && (panned ? centerMoved > 1f : centerMoved < 1f);
}

/// <summary>World-map zoom limits.</summary>
public static class MapViewLimits
{
    public const float MinimumRadius = 200f;

    /// <summary>A quarter of the circumference: the map stays on the near hemisphere.</summary>
    public static float MaximumRadius(double sphereRadius) => Math.Max(MinimumRadius, (float)(sphereRadius * Math.PI / 2));

    public static float Clamp(float radius, float sphereRadius) => Math.Clamp(radius, MinimumRadius, MaximumRadius(sphereRadius));
}

public static class NavClearance
{
    /// <summary>Standing height a path needs, the stand capsule's height.</summary>
    public const float DefaultHeight = 2f;
}
