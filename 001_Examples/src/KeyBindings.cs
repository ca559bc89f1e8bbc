/*
 * Maps action names to keys. Get reads a working table that starts as a copy of the defaults, and
 * Reload rebuilds that table from saved control settings. Until Reload runs, Get returns only the
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Key-binding table. Input-reading sites ask here instead of using KeyCode
/// literals; remaps are read through UserSettings("controls", action).
/// </summary>
public static class KeyBindings
{
    /// <summary>Action name -> default key.</summary>
    public static readonly IReadOnlyDictionary<string, KeyCode> Defaults =
        new Dictionary<string, KeyCode>
        {
            ["jump"] = KeyCode.Space,
            ["roll"] = KeyCode.LeftAlt,
            ["crouch"] = KeyCode.C,
            ["cursorLock"] = KeyCode.L,
            ["interact"] = KeyCode.E,
            ["build"] = KeyCode.B,
            ["nextBlueprint"] = KeyCode.N,
            ["inventory"] = KeyCode.I,
            ["perspective"] = KeyCode.P,
            ["radialMenu"] = KeyCode.Q,
            ["worldHud"] = KeyCode.F3,
            ["minimap"] = KeyCode.F4,
            ["animationPreview"] = KeyCode.F5,
            ["map"] = KeyCode.M,
            ["globe"] = KeyCode.G,
            ["goapDashboard"] = KeyCode.F6,
            ["goapLabels"] = KeyCode.F7,
            ["characterInfo"] = KeyCode.K,
            ["serverPerf"] = KeyCode.F8,
            ["clientPerf"] = KeyCode.F9,
            ["feedback"] = KeyCode.F10,
            ["console"] = KeyCode.F12,
        };

    /// <summary>
    /// Copied from Defaults at type load, so lookups work before any Reload.
    /// </summary>
    private static Dictionary<string, KeyCode> current =
        Defaults.ToDictionary(p => p.Key, p => p.Value);

    /// <summary>Current key for an action (user remap or default). Unknown actions → None.</summary>
    public static KeyCode Get(string action) =>
        current.TryGetValue(action, out KeyCode k) ? k : KeyCode.None;

    /// <summary>Re-read remaps from UserSettings.</summary>
    public static void Reload()
    {
        // Built aside and assigned at the end, so Get never reads a half-filled table. Only
        // actions listed in Defaults are looked up, so a saved entry for any other name is
        // ignored.
        var fresh = new Dictionary<string, KeyCode>();
        foreach (KeyValuePair<string, KeyCode> pair in Defaults)
        {
            string saved = UserSettings.Get("controls", pair.Key);
            // The parse ignores case, so "space" gives Space. A missing, unparsable or None value
            // keeps the default.
            fresh[pair.Key] = saved != null
                && Enum.TryParse(saved, true, out KeyCode parsed)
                && parsed != KeyCode.None
                    ? parsed : pair.Value;
        }
        current = fresh;
    }
}
