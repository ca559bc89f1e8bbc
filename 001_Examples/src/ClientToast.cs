/*
 * Shows one message at a time: Show replaces any current text and restarts a 2.5-second timer on
 * unscaled time. OnGUI draws the message in a 420-pixel panel centred horizontally, 120 pixels
 * above the bottom edge, until the time passes.
 */
using UnityEngine;

/// <summary>A short notice shown for a few seconds above the bottom edge of the screen.</summary>
public sealed class ClientToast : MonoBehaviour
{
    private const float Seconds = 2.5f;
    private static string message;
    private static float until;

    public static void Show(string text)
    {
        message = text;
        until = Time.unscaledTime + Seconds;
    }

    private void OnGUI()
    {
        if (string.IsNullOrEmpty(message) || Time.unscaledTime > until) return;
        var rect = new Rect((Screen.width - 420f) / 2f, Screen.height - 120f, 420f, 32f);
        UiTheme.DrawPanel(rect, UiTheme.PanelBackground);
        var color = GUI.contentColor;
        GUI.contentColor = UiTheme.NeonGreen;
        GUI.Label(new Rect(rect.x + 10f, rect.y + 6f, rect.width - 20f, rect.height - 12f), message);
        GUI.contentColor = color;
    }
}
