/*
 * Each repaint, the component checks visibility, blocking UI and permission, and ignores an
 * inspect packet older than StaleSeconds. It rebuilds two Guid lookups only when a new packet
 * object arrives. It then draws one box per NPC found in the packet and one per indexed building
 * present in the scene. Both Describe overloads compose text in one shared builder, and Draw
 * positions, fades and optionally underlines it with a progress bar. The style and its background
 * texture are created on first draw, and the texture is destroyed with the component.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using forever.Goap.Protocol;
using forever.Terrain.Unity;
using UnityEngine;

/// <summary>
/// World-space labels above residents and buildings, drawn with immediate-mode GUI from the latest
/// inspect packet. Residents and buildings are looked up through one index over the cached packet.
/// </summary>
public class GoapFloatingLabels : MonoBehaviour
{
    /// <summary>
    /// MaxDistance is used both to cull labels and to fade them.
    /// </summary>
    const float StaleSeconds = 5f, MaxDistance = 60f, ResidentHeight = 2.3f, LabelWidth = 230f;
    public bool Visible = true;
    GUIStyle style;
    readonly Dictionary<Guid, ResidentInspect> residents = new();
    readonly Dictionary<Guid, BuildingInspect> buildings = new();
    /// <summary>
    /// Both Describe overloads clear and reuse this builder, so each result is copied out with
    /// ToString before the next call.
    /// </summary>
    readonly StringBuilder sb = new(256);
    Texture2D background;
    /// <summary>
    /// This holds the last packet indexed, which lets Index skip the rebuild while the same packet
    /// object is cached.
    /// </summary>
    GoapInspectPacket indexed;
    public static KeyCode ToggleKey => KeyBindings.Get("goapLabels");

    void Update() { if (ClientFunctionKeys.GetKeyDown(ToggleKey) && ClientInputFocus.CanUseShortcut(ToggleKey)) Visible = !Visible; }
    void OnDestroy() { if (background != null) Destroy(background); }

    void OnGUI()
    {
        // OnGUI runs for several event types per frame, and drawing only on Repaint avoids
        // repeated work.
        if (!Visible || Event.current.type != EventType.Repaint) return;
        if (ClientInputFocus.HasKeyboardModal || UnityUI.ShowInventory || WorldMap.IsOpen) return;
        GoapInspectPacket inspect = GoapClientView.Inspect; Camera camera = Camera.main;
        // A packet received at 10.0 s is hidden from 15.0 s onward, unless a newer one has
        // replaced it.
        if (inspect == null || camera == null || !ClientPermissions.Has("ui.goap") || Time.unscaledTime - GoapClientView.InspectReceivedAt > StaleSeconds) return;
        Index(inspect); EnsureStyle(); Vector3 eye = camera.transform.position;
        foreach (NetEntityUpdateHandler.RemoteEntity npc in NetEntityUpdateHandler.Npcs())
        {
            // NPC ids arrive as strings, and ids that fail to parse or are absent from the packet
            // get no label.
            if (!Guid.TryParse(npc.Id, out Guid id) || !residents.TryGetValue(id, out ResidentInspect resident)) continue;
            Vector3 up = FloatingOrigin.Up(npc.Position);
            Draw(camera, eye, npc.Position + up * ResidentHeight, Describe(resident), resident.StepProgress);
        }
        foreach (KeyValuePair<Guid, BuildingInspect> pair in buildings)
        {
            if (!GoapClientView.TryGetBuilding(pair.Key, out GameObject building)) continue;
            // The label sits along the building's up axis at half its local y scale plus 0.8, so a
            // scale y of 4 gives 2.8 units above its position.
            Vector3 up = building.transform.up, world = building.transform.position + up * (building.transform.localScale.y * .5f + .8f);
            // Completed buildings pass -1, which makes Draw leave out the bar.
            Draw(camera, eye, world, Describe(pair.Value), pair.Value.Completed ? -1f : pair.Value.Progress);
        }
    }
    void Index(GoapInspectPacket packet)
    {
        if (ReferenceEquals(packet, indexed)) return;
        indexed = packet; residents.Clear(); buildings.Clear();
        // A repeated id keeps the later entry.
        foreach (ResidentInspect resident in packet.Residents) residents[resident.Id] = resident;
        foreach (BuildingInspect building in packet.Buildings) buildings[building.Id] = building;
    }
    void Draw(Camera camera, Vector3 eye, Vector3 world, string text, float progress)
    {
        float distance = Vector3.Distance(eye, world); if (distance > MaxDistance) return;
        // A non-positive z means the point is behind the camera.
        Vector3 point = camera.WorldToScreenPoint(world); if (point.z <= 0f) return;
        GUIContent content = new(text); float height = style.CalcHeight(content, LabelWidth);
        // GUI y runs downward while screen y runs upward, so y is flipped and lifted by the box
        // and bar heights to keep the bottom edge at the projected point.
        float bar = progress >= 0f ? 5f : 0f; Rect rect = new(point.x - LabelWidth * .5f, Screen.height - point.y - height - bar, LabelWidth, height);
        // Alpha is 1.5 minus distance over 60, clamped, so labels stay opaque up to 30 units,
        // reach 0.75 at 45 and 0.5 at 60.
        GUI.color = new Color(1f,1f,1f,Mathf.Clamp01(1.5f - distance / MaxDistance)); GUI.Box(rect, content, style);
        // The green fill reuses the fade alpha, and its width is the clamped progress times the
        // track width.
        if (progress >= 0f) { Rect track = new(rect.x, rect.yMax, LabelWidth, bar); GUI.DrawTexture(track, Texture2D.blackTexture); GUI.color = new Color(.3f,.9f,.3f,GUI.color.a); GUI.DrawTexture(new Rect(track.x, track.y, track.width * Mathf.Clamp01(progress), track.height), Texture2D.whiteTexture); }
        // The colour is reset so later GUI drawing is not tinted.
        GUI.color = Color.white;
    }
    string Describe(ResidentInspect resident)
    {
        sb.Clear().Append("<b>").Append(resident.Name).Append("</b>");
        // A negative age is skipped, and floor turns 34.9 into "34".
        if (resident.EquivalentAgeYears >= 0f) sb.Append(" (").Append(Math.Floor(resident.EquivalentAgeYears).ToString("0", CultureInfo.InvariantCulture)).Append(')');
        if (resident.IsChild) sb.Append(" (").Append(Localization.Ui("child")).Append(')');
        if (!string.IsNullOrEmpty(resident.JobId)) sb.Append(" · ").Append(Localization.Job(resident.JobId));
        if (!string.IsNullOrEmpty(resident.Settlement)) sb.Append(" · ").Append(resident.Settlement);
        sb.Append('\n').Append(resident.Sleeping ? Localization.Ui("sleeps") : Localization.Activity(resident.Activity));
        if (!string.IsNullOrEmpty(resident.Task)) sb.Append(" [").Append(Localization.Task(resident.Task)).Append(']');
        if (!string.IsNullOrEmpty(resident.Goal)) sb.Append('\n').Append(Localization.Ui("goal")).Append(": ").Append(resident.Goal);
        sb.Append('\n').Append(Localization.Ui("hunger")).Append(' ').Append(Pct(resident.Hunger)).Append("  ").Append(Localization.Ui("energy")).Append(' ').Append(Pct(resident.Energy));
        if (!string.IsNullOrEmpty(resident.Carry)) sb.Append('\n').Append(Localization.Ui("carries")).Append(": ").Append(Carry(resident.Carry));
        // This line appears only when the resident is homeless or has a partner, and a blank
        // partner name falls back to the id as 32 hex digits.
        if (!resident.HasHome || resident.HasPartner) sb.Append('\n').Append(resident.HasHome ? "" : Localization.Ui("no_home") + " ").Append(resident.HasPartner ? "♥ " + Localization.Ui("partner") + ": " + (!string.IsNullOrWhiteSpace(resident.PartnerName) ? resident.PartnerName : "ID " + resident.PartnerId.ToString("N")) : "");
        return sb.ToString();
    }
    /// <summary>
    /// "wood x3" localizes "wood" and keeps " x3", while a split at index 0 or none localizes the
    /// whole string.
    /// </summary>
    static string Carry(string carry) { int split = carry.LastIndexOf(" x", StringComparison.Ordinal); return split > 0 ? Localization.Item(carry[..split]) + carry[split..] : Localization.Item(carry); }
    string Describe(BuildingInspect building)
    {
        sb.Clear().Append("<b>").Append(Localization.Building(building.WorksiteId)).Append("</b>");
        if (!string.IsNullOrEmpty(building.Settlement)) sb.Append(" · ").Append(building.Settlement);
        if (!building.Completed) sb.Append('\n').Append(Localization.Ui("under_construction")).Append(' ').Append(Pct(building.Progress));
        if (!string.IsNullOrEmpty(building.Detail)) sb.Append('\n').Append(Localization.BuildingDetail(building.Detail));
        return sb.ToString();
    }
    /// <summary>
    /// 0.456 becomes "46%", and out-of-range values are clamped to 0–100%.
    /// </summary>
    static string Pct(float v) => (Mathf.RoundToInt(Mathf.Clamp01(v) * 100f)).ToString(CultureInfo.InvariantCulture) + "%";
    void EnsureStyle()
    {
        // The style is built inside OnGUI because GUI.skin is only available there.
        if (style != null) return;
        // The 1x1 semi-transparent black texture is owned here and freed in OnDestroy.
        background = new Texture2D(1, 1); background.SetPixel(0, 0, new Color(0, 0, 0, .6f)); background.Apply();
        style = new GUIStyle(GUI.skin.box) { richText = true, wordWrap = true, fontSize = 11, alignment = TextAnchor.UpperLeft, padding = new RectOffset(5, 5, 3, 3) };
        style.normal.background = background; style.normal.textColor = Color.white;
    }
}
