// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUILayout, GUIUtility, GUILayoutUtility, GUIStyle, GUISkin,
// GUIContent, Event): controls keep their state and draw nothing; no pointer exists, so no button is ever
// clicked and every field gives back the value it was handed. FrameLoop runs OnGUI with a Layout and a
// Repaint event each frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum TextClipping { Overflow, Clip }

    public sealed class Event
    {
        EventType eventType;
        public Event() { }
        internal Event(EventType type) { eventType = type; rawType = type; }
        public static Event current { get; set; }
        public EventType type { get => eventType; set => eventType = value; }
        public EventType rawType { get; private set; }
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public bool shift { get; set; }
        public bool isMouse => rawType is EventType.MouseDown or EventType.MouseUp or EventType.MouseDrag;
        public void Use() => eventType = EventType.Used;
    }

    public sealed class Font : Object { }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            padding = Copy(other.padding); margin = Copy(other.margin);
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused); onNormal = Copy(other.onNormal);
        }
        static RectOffset Copy(RectOffset o) => new(o.left, o.right, o.top, o.bottom);
        static GUIStyleState Copy(GUIStyleState s) => new() { textColor = s.textColor, background = s.background };
        public string name { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new();
        public RectOffset margin { get; set; } = new();
        public GUIStyleState normal { get; set; } = new();
        public GUIStyleState hover { get; set; } = new();
        public GUIStyleState active { get; set; } = new();
        public GUIStyleState focused { get; set; } = new();
        public GUIStyleState onNormal { get; set; } = new();
        /// <summary>
        /// Line height is estimated here from the font size, with 13 when the size is unset, while
        /// Unity takes it from the font itself.
        /// </summary>
        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.15f;
        // Text is measured at the engine's default font's average advance (about 0.55 of the size per character).
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content?.text ?? "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * (fontSize > 0 ? fontSize : 13) * 0.55f + padding.horizontal, lines.Length * lineHeight + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            float w = Mathf.Max(1f, width - padding.horizontal), perLine = CalcSize(new GUIContent("x")).x - padding.horizontal;
            int lines = (content?.text ?? "").Split('\n').Sum(l => wordWrap ? Math.Max(1, (int)Math.Ceiling(l.Length * perLine / w)) : 1);
            return lines * lineHeight + padding.vertical;
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new() { name = "label", wordWrap = true, padding = new(2, 2, 1, 2), normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle button { get; set; } = new() { name = "button", alignment = TextAnchor.MiddleCenter, padding = new(6, 6, 3, 3), normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle box { get; set; } = new() { name = "box", alignment = TextAnchor.UpperCenter, padding = new(4, 4, 4, 4), normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle textField { get; set; } = new() { name = "textfield", padding = new(3, 3, 3, 3), normal = { textColor = new Color(0.8f, 0.8f, 0.8f) } };
        public GUIStyle textArea { get; set; } = new() { name = "textarea", wordWrap = true, padding = new(3, 3, 3, 3), normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle toggle { get; set; } = new() { name = "toggle", padding = new(15, 0, 3, 0), normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
    }

    public sealed class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) => this.text = text;
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) => this.image = image;
        public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
        public static GUIContent none => new("");
        public string text { get; set; } = "";
        public string tooltip { get; set; } = "";
        public Texture image { get; set; }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind; internal readonly float Value;
        internal GUILayoutOption(string kind, float value) { Kind = kind; Value = value; }
    }

    public static class GUI
    {
        static readonly GUISkin DefaultSkin = new();
        static readonly Stack<Vector2> Groups = new();
        static string nextControlName, focusedControl = "";
        public static GUISkin skin { get; set; } = DefaultSkin;
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        internal static Vector2 Offset => Groups.Count == 0 ? Vector2.zero : Groups.Peek();

        // The state each OnGUI call begins with, as in the engine.
        internal static void BeginOnGUI(Event e)
        {
            // Only the event type and key code are copied into the new current event, so mouse
            // position, delta, button and shift are always zero or false in every OnGUI call,
            // unlike Unity, which fills them from input.
            Event.current = new Event(e.type) { keyCode = e.keyCode };
            skin = DefaultSkin; enabled = true; matrix = Matrix4x4.identity;
            color = contentColor = backgroundColor = Color.white;
            Groups.Clear(); GUILayout.Reset();
        }

        static void Control() => nextControlName = null;
        public static void Label(Rect position, string text) => Control();
        public static void Label(Rect position, string text, GUIStyle style) => Control();
        public static void Label(Rect position, GUIContent content) => Control();
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Control();
        public static void Label(Rect position, Texture image) => Control();
        public static void Box(Rect position, string text) => Control();
        public static void Box(Rect position, string text, GUIStyle style) => Control();
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Control();
        public static bool Button(Rect position, string text) { Control(); return false; }
        public static bool Button(Rect position, string text, GUIStyle style) { Control(); return false; }
        public static bool Button(Rect position, GUIContent content) { Control(); return false; }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { Control(); return false; }
        public static bool Toggle(Rect position, bool value, string text) { Control(); return value; }
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) { Control(); return value; }
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) { Control(); return text; }
        public static string TextField(Rect position, string text) { Control(); return text; }
        public static string TextField(Rect position, string text, int maxLength) { Control(); return text; }
        public static string TextField(Rect position, string text, GUIStyle style) { Control(); return text; }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
        public static void BeginGroup(Rect position) => Groups.Push(Offset + new Vector2(position.x, position.y));
        public static void EndGroup() { if (Groups.Count > 0) Groups.Pop(); }
        /// <summary>
        /// The view rect and scroll position do not shift anything here: children are offset only
        /// by the position's corner, while Unity moves a scroll view's content by the negative
        /// scroll position and clips it.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { BeginGroup(position); return scrollPosition; }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) => BeginScrollView(position, scrollPosition, viewRect);
        public static void EndScrollView() => EndGroup();
        public static void SetNextControlName(string name) => nextControlName = name;
        public static void FocusControl(string name) => focusedControl = name ?? "";
        /// <summary>
        /// Returns whatever name FocusControl last received, whether or not any control carried
        /// that name, while Unity reports the name of the control that actually holds keyboard
        /// focus.
        /// </summary>
        public static string GetNameOfFocusedControl() => focusedControl;
        public static void Repaint() { }
    }

    public static class GUILayout
    {
        static readonly Stack<Rect> Areas = new();
        internal static void Reset() => Areas.Clear();
        /// <summary>
        /// Controls that are not measured here (a texture label, a slider, a toolbar, flexible
        /// space) leave a 1-by-1 rect as the last rect, unlike Unity, where each control gets the
        /// rect its layout gives it.
        /// </summary>
        static T Control<T>(T result, Rect rect = default) { GUILayoutUtility.Last = rect.width > 0 ? rect : new Rect(0, 0, 1, 1); GUI.SetNextControlName(null); return result; }
        public static GUILayoutOption Width(float width) => new("width", width);
        public static GUILayoutOption Height(float height) => new("height", height);
        public static GUILayoutOption MinWidth(float minWidth) => new("minWidth", minWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new("minHeight", minHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new("expandWidth", expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new("expandHeight", expand ? 1 : 0);
        public static void Label(string text, params GUILayoutOption[] options) => Control(0, GUILayoutUtility.GetRect(new GUIContent(text), GUI.skin.label, options));
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Control(0, GUILayoutUtility.GetRect(new GUIContent(text), style, options));
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Control(0, GUILayoutUtility.GetRect(content, GUI.skin.label, options));
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Control(0, GUILayoutUtility.GetRect(content, style, options));
        public static void Label(Texture image, params GUILayoutOption[] options) => Control(0);
        public static void Box(string text, params GUILayoutOption[] options) => Control(0, GUILayoutUtility.GetRect(new GUIContent(text), GUI.skin.box, options));
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => Control(0, GUILayoutUtility.GetRect(new GUIContent(text), style, options));
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Control(0, GUILayoutUtility.GetRect(content, style, options));
        public static bool Button(string text, params GUILayoutOption[] options) => Control(false, GUILayoutUtility.GetRect(new GUIContent(text), GUI.skin.button, options));
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Control(false, GUILayoutUtility.GetRect(new GUIContent(text), style, options));
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Control(false, GUILayoutUtility.GetRect(content, GUI.skin.button, options));
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Control(false, GUILayoutUtility.GetRect(content, style, options));
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Control(value, GUILayoutUtility.GetRect(new GUIContent(text), GUI.skin.toggle, options));
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Control(value, GUILayoutUtility.GetRect(new GUIContent(text), style, options));
        public static string TextField(string text, params GUILayoutOption[] options) => Control(text, GUILayoutUtility.GetRect(new GUIContent(text), GUI.skin.textField, options));
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => Control(text, GUILayoutUtility.GetRect(new GUIContent(text), GUI.skin.textField, options));
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => Control(text, GUILayoutUtility.GetRect(new GUIContent(text), style, options));
        public static string TextArea(string text, params GUILayoutOption[] options) => Control(text, GUILayoutUtility.GetRect(new GUIContent(text), GUI.skin.textArea, options));
        public static string TextArea(string text, int maxLength, params GUILayoutOption[] options) => Control(text, GUILayoutUtility.GetRect(new GUIContent(text), GUI.skin.textArea, options));
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => Control(text, GUILayoutUtility.GetRect(new GUIContent(text), style, options));
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => Control(value);
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => Control(selected);
        public static void Space(float pixels) => Control(0, new Rect(0, 0, pixels, pixels));
        public static void FlexibleSpace() => Control(0);
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { Areas.Push(screenRect); GUI.BeginGroup(screenRect); }
        public static void BeginArea(Rect screenRect, GUIStyle style) => BeginArea(screenRect);
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) => BeginArea(screenRect);
        public static void EndArea() { if (Areas.Count > 0) { Areas.Pop(); GUI.EndGroup(); } }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }

    public static class GUILayoutUtility
    {
        internal static Rect Last = new(0, 0, 1, 1);
        // The rect a control asks for: its options' sizes, else the measured content, else the minimum asked.
        static Rect Sized(float w, float h, GUILayoutOption[] options)
        {
            // Expand options are read but ignored here, while in Unity they let a control stretch
            // to fill its group.
            foreach (GUILayoutOption o in options ?? Array.Empty<GUILayoutOption>())
                switch (o.Kind)
                {
                    case "width": w = o.Value; break;
                    case "height": h = o.Value; break;
                    case "minWidth": w = Math.Max(w, o.Value); break;
                    case "minHeight": h = Math.Max(h, o.Value); break;
                }
            // Every rect starts at (0,0) because the horizontal and vertical groups do nothing
            // here, while Unity places controls one after another, so its GetLastRect also gives a
            // position.
            return Last = new Rect(0, 0, w, h);
        }
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            Vector2 size = style.CalcSize(content);
            return Sized(size.x, size.y, options);
        }
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => Sized(width, height, options);
        /// <summary>
        /// The max sizes are ignored, so the rect always takes the minimum sizes, while Unity's
        /// layout may grow it up to the maximums.
        /// </summary>
        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, params GUILayoutOption[] options) => Sized(minWidth, minHeight, options);
        public static Rect GetLastRect() => Last;
    }

    public static class GUIUtility
    {
        static int lastControlId;
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        /// <summary>
        /// IDs keep rising across events and frames here, so one control gets a new ID on every
        /// call, while Unity counts afresh in each OnGUI event, so a control keeps the same ID from
        /// Layout to Repaint.
        /// </summary>
        public static int GetControlID(FocusType focus) => ++lastControlId;
        public static int GetControlID(int hint, FocusType focus, Rect rect) => ++lastControlId;
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint)
        {
            Vector3 p = GUI.matrix.MultiplyPoint3x4(new Vector3(guiPoint.x + GUI.Offset.x, guiPoint.y + GUI.Offset.y, 0));
            return new Vector2(p.x, p.y);
        }
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 pivot = new(pivotPoint.x + GUI.Offset.x, pivotPoint.y + GUI.Offset.y, 0);
            GUI.matrix = Matrix4x4.Translate(pivot) * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.Translate(-pivot) * GUI.matrix;
        }
    }
}
