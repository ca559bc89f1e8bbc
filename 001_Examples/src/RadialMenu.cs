/*
 * Keeps a static list of item rings and one persistent host object that reads input and draws the
 * active ring as buttons on a circle. Callers build rings with CreateRing and AddMenuItem, and the
 * index CreateRing returns is what AddMenuItem, SetActiveRing and a child ring's parent refer to.
 * An item's action may call SetActiveRing to descend, which keeps the menu open; any other click
 * closes it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The radial quick menu: the radialMenu key opens ring 0, items sit on a circle around the
/// screen centre, a click runs the item (items without action are shown disabled), Escape or
/// the key closes it, right click returns from a sub-ring to its parent.
/// </summary>
public static class RadialMenu
{
    /// <summary>
    /// Parent is the ring index a right click returns to; ring 0 is where the menu always opens.
    /// </summary>
    private sealed class Ring
    {
        public int Parent;
        public float Radius;
        public readonly List<(string Key, Action Action)> Items = new List<(string, Action)>();
    }

    private static readonly List<Ring> rings = new List<Ring>();
    private static int active;

    public static bool ShowMenu { get; private set; }

    public static int CreateRing(int parent, float radius)
    {
        // The first ring creation spawns the host once, and it survives scene loads, so later
        // rings reuse it.
        if (rings.Count == 0)
        {
            var host = new GameObject("RadialMenu");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<Host>();
        }
        rings.Add(new Ring { Parent = parent, Radius = radius });
        return rings.Count - 1;
    }

    public static void AddMenuItem(int ring, string key, Action action) => rings[ring].Items.Add((key, action));

    public static void SetActiveRing(int ring)
    {
        if (ring < 0 || ring >= rings.Count) throw new ArgumentOutOfRangeException(nameof(ring));
        active = ring;
    }

    public static void Close()
    {
        ShowMenu = false;
        active = 0;
    }

    private sealed class Host : MonoBehaviour
    {
        private void Update()
        {
            if (UnitySceneManager.GameState != ForeverGameState.Play) { if (ShowMenu) Close(); return; }
            // Closing returns before the open check, so the same key press cannot reopen the menu
            // in that frame.
            if (ShowMenu && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyBindings.Get("radialMenu")))) { Close(); return; }
            if (!ShowMenu && rings.Count > 0 && Input.GetKeyDown(KeyBindings.Get("radialMenu")) && ClientInputFocus.CanSwitchMenus)
            {
                ClientInputFocus.PrepareModalSwitch();
                active = 0;
                ShowMenu = true;
            }
            // Moves to the stored parent; a ring created with itself as parent makes this a no-op.
            if (ShowMenu && Input.GetMouseButtonDown(1)) active = rings[active].Parent;
        }

        private void OnGUI()
        {
            if (!ShowMenu || active >= rings.Count) return;
            var ring = rings[active];
            var centre = new Vector2(Screen.width / 2f, Screen.height / 2f);
            bool enabled = GUI.enabled;
            for (int i = 0; i < ring.Items.Count; i++)
            {
                // Item 0 sits straight above the centre because GUI y grows downward; with four
                // items they fall at top, right, bottom and left.
                float angle = Mathf.PI * 2f * i / ring.Items.Count - Mathf.PI / 2f;
                // Each 120×32 button is centred on a point 1.6 times the ring radius from the
                // screen centre.
                var at = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * ring.Radius * 1.6f;
                var item = ring.Items[i];
                GUI.enabled = enabled && item.Action != null;
                if (GUI.Button(new Rect(at.x - 60f, at.y - 16f, 120f, 32f), Localization.Ui(item.Key)))
                {
                    int before = active;
                    item.Action();
                    // An item that opens a sub-ring keeps the menu open.
                    if (active == before && ShowMenu) Close();
                }
            }
            GUI.enabled = enabled;
        }
    }
}
