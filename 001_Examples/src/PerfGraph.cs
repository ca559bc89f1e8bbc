/*
 * Per-section frame timings are kept for the last 240 samples, and the stacked bars are drawn as a
 * cached texture with a legend and optional text. Add writes into a circular buffer and marks the
 * texture dirty. Draw renders the texture again only when needed, scaled to the largest stored
 * total. Time in the total that no section covers is drawn and listed as "other". Join formats
 * label and value pairs for the extra text block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>Bounded history and immediate-mode drawing shared by both diagnostic surfaces.</summary>
public sealed class PerfGraph
{
    /// <summary>
    /// This is both the history length and the texture width, one pixel column per sample.
    /// </summary>
    public const int Columns = 240;
    private const int Height = 120;
    private readonly string[] sections;
    /// <summary>
    /// One row per slot, each sized to the section count by the constructor.
    /// </summary>
    private readonly float[][] values = new float[Columns][];
    private readonly float[] totals = new float[Columns];
    /// <summary>
    /// head is the next slot to write; count rises to Columns and then stays there, so the oldest
    /// sample sits at head minus count.
    /// </summary>
    private int count, head;
    private Texture2D texture;
    private Color32[] pixels;
    private bool dirty;
    private GUIStyle textStyle;
    private Texture2D swatch;

    public PerfGraph(params string[] sections)
    {
        this.sections = sections;
        for (var i = 0; i < Columns; i++) values[i] = new float[sections.Length];
    }
    public IReadOnlyList<string> Sections => sections;
    public int Count => count;
    public static Color SectionColor(int index) => Palette[index % Palette.Length];

    public void Add(float[] sectionMs, float totalMs)
    {
        // Copies only the first sections.Length entries; after 240 calls head wraps to 0 and
        // overwrites the oldest sample.
        Array.Copy(sectionMs, values[head], sections.Length);
        totals[head] = totalMs;
        head = (head + 1) % Columns;
        count = Math.Min(count + 1, Columns);
        dirty = true;
    }
    /// <summary>
    /// Steps back one slot with wraparound: when head is 0, the latest sample is in slot 239.
    /// </summary>
    public float Latest(int section) => count == 0 ? 0 : values[(head - 1 + Columns) % Columns][section];
    public float LatestTotal => count == 0 ? 0 : totals[(head - 1 + Columns) % Columns];
    public float AverageTotal()
    {
        if (count == 0) return 0;
        float sum = 0;
        // Adding Columns twice keeps the index non-negative: with head 0 and i 239, (−240 + 480) %
        // 240 gives slot 0.
        for (int i = 0; i < count; i++) sum += totals[(head - 1 - i + Columns * 2) % Columns];
        return sum / count;
    }

    /// <summary>Draws graph, legend and an optional detail block; returns its height.</summary>
    public float Draw(Rect area, string title, string extra)
    {
        textStyle ??= new GUIStyle(GUI.skin.label) {fontSize = 12, richText = false, wordWrap = false,
            normal = {textColor = new Color(.93f, .95f, .98f)}};
        if (swatch == null) { swatch = new Texture2D(1, 1); swatch.SetPixel(0, 0, Color.white); swatch.Apply(); }
        // The scale is the peak total plus 10 percent, never below 40 ms; a 50 ms peak gives 55
        // ms.
        var scale = Mathf.Max(40, MaxTotal() * 1.1f);
        if (dirty || texture == null) Render(scale);
        UiTheme.DrawPanel(area, UiTheme.PanelBackground, true);
        float y = area.y + 4;
        GUI.Label(new Rect(area.x + 8, y, area.width - 16, 18), title, textStyle); y += 20;
        var plot = new Rect(area.x + 8, y, area.width - 16, Height);
        GUI.DrawTexture(plot, texture);
        GUI.Label(new Rect(plot.xMax - 70, plot.y, 70, 16), scale.ToString("0", CultureInfo.InvariantCulture) + " ms", textStyle);
        y += Height + 4;
        // Legend, wrapped to the panel width.
        float x = area.x + 8;
        // Runs one step past the last section to add the "other" entry, which is the latest total
        // minus the section sum, clamped at zero.
        for (int s = 0; s <= sections.Length; s++)
        {
            bool other = s == sections.Length;
            float value = other ? Mathf.Max(0, LatestTotal - SumLatest()) : Latest(s);
            string text = (other ? "other" : sections[s]) + " " + value.ToString("0.0", CultureInfo.InvariantCulture);
            float width = textStyle.CalcSize(new GUIContent(text)).x + 18;
            // Wraps to a new 16-pixel row when the next entry would cross the right padding.
            if (x + width > area.xMax - 8) { x = area.x + 8; y += 16; }
            var saved = GUI.color; GUI.color = other ? OtherColor : SectionColor(s);
            GUI.DrawTexture(new Rect(x, y + 3, 10, 10), swatch); GUI.color = saved;
            GUI.Label(new Rect(x + 13, y, width, 16), text, textStyle);
            x += width;
        }
        y += 18;
        if (!string.IsNullOrEmpty(extra))
        {
            var height = textStyle.CalcHeight(new GUIContent(extra), area.width - 16);
            GUI.Label(new Rect(area.x + 8, y, area.width - 16, height), extra, textStyle);
            y += height;
        }
        // The returned height includes 4 pixels of bottom padding.
        return y - area.y + 4;
    }

    private float SumLatest() { float s = 0; for (int i = 0; i < sections.Length; i++) s += Latest(i); return s; }
    /// <summary>
    /// Scans raw slots 0 to count−1. Before the buffer fills these are exactly the written slots,
    /// because head starts at 0.
    /// </summary>
    private float MaxTotal() { float m = 0; for (int i = 0; i < count; i++) m = Mathf.Max(m, totals[i]); return m; }

    /// <summary>
    /// Texture row 0 is drawn at the bottom, so 0 ms is at the base. Grid lines mark every 10 ms
    /// below the scale. Columns are right-aligned, so with 3 samples they fill x 237 to 239.
    /// </summary>
    private void Render(float maxMs)
    {
        if (texture == null)
        {
            texture = new Texture2D(Columns, Height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            pixels = new Color32[Columns * Height];
        }
        for (int i = 0; i < pixels.Length; i++) pixels[i] = Background;
        for (int ms = 10; ms < maxMs; ms += 10) HLine(ToY(ms, maxMs), Grid);
        // Sections are layered in their logical order, so the palette remains stable while timings move.
        for (int c = 0; c < count; c++)
        {
            int column = (head - count + c + Columns * 2) % Columns;
            int x = Columns - count + c;
            int low = 0; float cumulative = 0;
            for (int s = 0; s < sections.Length; s++)
            {
                // Negative section times count as zero, and low never moves down, so the stacks
                // stay in order.
                cumulative += Mathf.Max(0, values[column][s]);
                int high = ToY(cumulative, maxMs);
                for (int y = low; y < high; y++) pixels[y * Columns + x] = Palette[s % Palette.Length];
                low = Math.Max(low, high);
            }
            int totalY = ToY(totals[column], maxMs);
            for (int y = low; y < totalY; y++) pixels[y * Columns + x] = OtherColor;
        }
        // Reference lines at the 60 and 30 frames-per-second frame times are drawn last so the
        // bars cannot cover them.
        HLine(ToY(16.6666666f, maxMs), Line60);
        HLine(ToY(33.3333333f, maxMs), Line30);
        texture.SetPixels32(pixels);
        texture.Apply(false);
        dirty = false;
    }
    /// <summary>
    /// With a 40 ms scale, 20 ms maps to round(0.5 × 119) = 60; results are clamped to rows 0 to
    /// 119.
    /// </summary>
    private static int ToY(float ms, float maxMs) => Mathf.Clamp(Mathf.RoundToInt(ms / maxMs * (Height - 1)), 0, Height - 1);
    private void HLine(int y, Color32 color) { for (int x = 0; x < Columns; x++) pixels[y * Columns + x] = color; }

    /// <summary>Label/value pairs, breaking after <paramref name="perLine"/> entries.</summary>
    public static string Join(IEnumerable<KeyValuePair<string, string>> pairs, int perLine)
    {
        var s = new StringBuilder();
        int n = 0;
        foreach (var p in pairs)
        {
            // Entries are separated by three spaces, with a line break after every perLine
            // entries. With perLine 2, four pairs give "a 1   b 2" and "c 3   d 4" on two lines.
            if (n > 0) s.Append(n % perLine == 0 ? "\n" : "   ");
            s.Append(p.Key).Append(' ').Append(p.Value);
            n++;
        }
        return s.ToString();
    }

    private static readonly Color32 Background = new(20, 27, 36, 255);
    private static readonly Color32 Grid = new(46, 61, 77, 255);
    private static readonly Color32 Line60 = new(87, 219, 128, 255);
    private static readonly Color32 Line30 = new(235, 84, 84, 255);
    private static readonly Color32 OtherColor = new(110, 118, 128, 255);
    /// <summary>
    /// Indexed modulo its length, so an eleventh section reuses the first colour.
    /// </summary>
    private static readonly Color32[] Palette =
    {
        new(79, 163, 255, 255), new(255, 170, 64, 255), new(186, 104, 255, 255), new(64, 214, 200, 255),
        new(255, 105, 180, 255), new(220, 220, 90, 255), new(255, 120, 80, 255), new(140, 230, 110, 255),
        new(170, 150, 255, 255), new(255, 210, 150, 255),
    };
}
