// Stand-in for UnityEngine's input and window state (Input, KeyCode, Cursor, Screen). No device is attached:
// no key or button is pressed and no axis moves unless a test or automation sets a key with FrameLoop.SetKey.
// Screen size follows the player's -screen-width/-screen-height arguments (1920x1080 by default).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Tab = 9, Return = 13, Escape = 27, Space = 32, Plus = 43, Minus = 45,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Equals = 61,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> Held = new(), Down = new(), Up = new(), NextDown = new(), NextUp = new();

        public static bool GetKey(KeyCode key) { lock (Held) return Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { lock (Held) return Down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { lock (Held) return Up.Contains(key); }
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static bool GetMouseButtonUp(int button) => false;
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);
        // The keyboard axes follow the engine's default bindings; the mouse axes never move.
        public static float GetAxisRaw(string axisName) => axisName switch
        {
            "Horizontal" => (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1 : 0) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1 : 0),
            "Vertical" => (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1 : 0) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1 : 0),
            _ => 0f,
        };
        public static Vector3 mousePosition => Vector3.zero;
        public static Vector2 mouseScrollDelta => Vector2.zero;

        internal static void Set(KeyCode key, bool held)
        {
            lock (Held) { if (held ? Held.Add(key) : Held.Remove(key)) (held ? NextDown : NextUp).Add(key); }
        }

        // Presses set since the last frame show as down (or up) for this frame only.
        internal static void BeginFrame()
        {
            lock (Held)
            {
                Down.Clear(); Up.Clear();
                Down.UnionWith(NextDown); Up.UnionWith(NextUp);
                NextDown.Clear(); NextUp.Clear();
            }
        }

        // The IMGUI events of a frame: each key change, then Layout and Repaint.
        internal static IEnumerable<Event> GuiEvents()
        {
            KeyCode[] down, up;
            lock (Held) { down = Down.ToArray(); up = Up.ToArray(); }
            foreach (KeyCode k in down) { yield return new Event(EventType.Layout); yield return new Event(EventType.KeyDown) { keyCode = k }; }
            foreach (KeyCode k in up) { yield return new Event(EventType.Layout); yield return new Event(EventType.KeyUp) { keyCode = k }; }
            yield return new Event(EventType.Layout);
            yield return new Event(EventType.Repaint);
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        static int Argument(string name, int fallback)
        {
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int v) && v > 0 ? v : fallback;
        }
        public static int width => Argument("-screen-width", 1920);
        public static int height => Argument("-screen-height", 1080);
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
    }
}
