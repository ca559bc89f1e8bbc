/*
 * Keeps placements per window id and the areas drawn each frame in static dictionaries. Each
 * window calls Apply while drawing. A left press on the grip or the title strip makes that window
 * the single active one, drags move or resize it, and release ends the action; the size and
 * position are then clamped to the screen. An area counts for the frame it was drawn and the next,
 * which is what WindowAt, PointerOverWindow and VisibleBoundsValid rely on. Release forgets a
 * window.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Movable, resizable IMGUI windows: Apply returns a window's rect (the player's placement once
/// dragged by its title strip or resized by its bottom-right grip, kept on screen), and every
/// drawn window is remembered for the frame so pointer checks know what it covers.
/// </summary>
public static class ClientWindowLayout
{
    private const float TitleHeight = 22f, Grip = 16f;
    private static readonly Dictionary<string, Rect> placed = new Dictionary<string, Rect>();
    private static readonly Dictionary<string, (Rect Rect, int Frame)> areas = new Dictionary<string, (Rect, int)>();
    private static string active;
    private static bool resizing;
    private static Vector2 grabOffset;

    public static bool IsInteracting => active != null;

    /// <summary>
    /// Input measures from the bottom-left and IMGUI from the top-left, hence the flipped y.
    /// </summary>
    public static bool PointerOverWindow
        => WindowAt(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y)) != null;

    /// <summary>True when every window drawn lately lies fully on screen.</summary>
    public static bool VisibleBoundsValid
    {
        get
        {
            foreach (var area in areas.Values)
                if (Recent(area.Frame) && (area.Rect.xMin < 0 || area.Rect.yMin < 0 || area.Rect.xMax > Screen.width || area.Rect.yMax > Screen.height))
                    return false;
            return true;
        }
    }

    /// <summary>
    /// Covers the current and the previous frame, so a window drawn last frame still blocks the
    /// pointer.
    /// </summary>
    private static bool Recent(int frame) => Time.frameCount - frame <= 1;

    public static string WindowAt(Vector2 guiPoint)
    {
        foreach (var area in areas)
            if (Recent(area.Value.Frame) && area.Value.Rect.Contains(guiPoint)) return area.Key;
        return null;
    }

    public static void MarkArea(string id, Rect rect) => areas[id] = (rect, Time.frameCount);

    public static void Release(string id)
    {
        if (active == id) active = null;
        areas.Remove(id);
    }

    public static Rect Apply(string id, Rect requested, Vector2 min)
    {
        // Once a placement is stored, it wins over the requested rect.
        var rect = placed.TryGetValue(id, out var stored) ? stored : requested;
        var e = Event.current;
        if (e != null)
        {
            if (e.type == EventType.MouseDown && e.button == 0 && active == null)
            {
                var grip = new Rect(rect.xMax - Grip, rect.yMax - Grip, Grip, Grip);
                // The grip is tested first. The grab offset keeps the pointer's distance to the
                // corner or the origin, so the window does not jump to the pointer.
                if (grip.Contains(e.mousePosition)) { active = id; resizing = true; grabOffset = new Vector2(rect.xMax, rect.yMax) - e.mousePosition; }
                else if (new Rect(rect.x, rect.y, rect.width, TitleHeight).Contains(e.mousePosition)) { active = id; resizing = false; grabOffset = rect.position - e.mousePosition; }
            }
            else if (e.type == EventType.MouseDrag && active == id)
            {
                var to = e.mousePosition + grabOffset;
                if (resizing) { rect.width = to.x - rect.x; rect.height = to.y - rect.y; }
                else rect.position = to;
                // Consuming the drag stops other controls from also reacting to it.
                e.Use();
            }
            else if (e.type == EventType.MouseUp && active == id) active = null;
        }
        // The minimum is capped at the screen size; for example, a minimum width of 600 on a
        // 500-pixel screen gives width 500.
        rect.width = Mathf.Clamp(rect.width, Mathf.Min(min.x, Screen.width), Screen.width);
        rect.height = Mathf.Clamp(rect.height, Mathf.Min(min.y, Screen.height), Screen.height);
        rect.x = Mathf.Clamp(rect.x, 0f, Screen.width - rect.width);
        rect.y = Mathf.Clamp(rect.y, 0f, Screen.height - rect.height);
        // A placement is stored only once the window has been grabbed; untouched windows keep
        // following the requested rect.
        if (active == id || placed.ContainsKey(id)) placed[id] = rect;
        MarkArea(id, rect);
        return rect;
    }

    public static void DrawGrip(Rect rect)
    {
        var color = GUI.contentColor;
        GUI.contentColor = UiTheme.DimGreen;
        GUI.Label(new Rect(rect.xMax - Grip, rect.yMax - Grip, Grip, Grip), "◢");
        GUI.contentColor = color;
    }
}
