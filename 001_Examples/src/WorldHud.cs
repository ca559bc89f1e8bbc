/*
 * Three screen overlays. WorldHud rebuilds a status string in Update on a quarter-second timer,
 * covering clock, weather, position, territory and server figures, and OnGUI only draws the cached
 * text. WorldMap handles opening, closing, zoom and pan in Update, starts a background task to
 * sample a fog-masked ground texture whenever the view drifts from the last sampled Frame, and
 * adopts finished results in FinishSampling. Its OnGUI then offsets and scales that texture to the
 * live view and draws settlements, players and a heading arrow on it. The static WorldMap.IsOpen
 * mirrors the instance's Visible flag for other code. UnityMouseCapture flips cursor lock on
 * Escape.
 */
using System;
using System.Text;
using UnityEngine;
using KinematicCharacterController.Examples;
using forever.Terrain;
using forever.Goap.Protocol;
using forever.Terrain.Unity;

/// <summary>
/// Keyboard-toggled information display: date, local time and season, local biome and weather, optionally latitude and longitude,
/// height, the territory at the character's position and server status. The text is refreshed four times per second.
/// </summary>
public class WorldHud : MonoBehaviour
{
    /// <summary>
    /// Read from KeyBindings on every access instead of being stored in a field.
    /// </summary>
    public static KeyCode ToggleKey => KeyBindings.Get("worldHud");
    public string Text => text;

    public ExampleCharacterController Character;
    public bool Visible = true;
    const float RefreshSeconds = 0.25f;
    /// <summary>
    /// Unscaled time after which the text may be rebuilt. It starts at 0, so the first visible
    /// Update builds at once.
    /// </summary>
    float nextRefresh;
    string text = "";
    /// <summary>
    /// Gates OnGUI. It is given the frame count and whether the current event is a repaint.
    /// </summary>
    private readonly MapRenderWorkBudget drawBudget = new MapRenderWorkBudget();
    PlanetTerrain weatherTerrain;
    WeatherModel weather;
    GUIStyle style;

    void Update()
    {
        // The toggle is checked before the refresh gate, so hiding responds at once. While hidden,
        // the old text is kept but not drawn.
        if (ClientFunctionKeys.GetKeyDown(ToggleKey)) Visible = !Visible;
        if (!Visible || Time.unscaledTime < nextRefresh) return;
        // Unscaled time keeps the refresh rate independent of Time.timeScale.
        nextRefresh = Time.unscaledTime + RefreshSeconds;
        // Positions are converted through FloatingOrigin so terrain and clock see world
        // coordinates. Without a character or motor the text becomes empty, and OnGUI then draws
        // nothing.
        text = Character != null && Character.Motor != null ? Describe(FloatingOrigin.ToWorldVector3(Character.Motor.TransientPosition)) : "";
    }

    string Describe(Vector3 position)
    {
        // Double-precision copy of the position for the clock, terrain and weather sampling calls.
        var p = new Vec3d(position.x, position.y, position.z);
        var sb = new StringBuilder(256);
        var clock = MapManager.Clock;
        if (clock != null)
        {
            sb.Append(clock.DateText).Append(" | ").Append(clock.LocalTimeText(p))
              .Append(" Ortszeit | ").Append(WeatherModel.Name(clock.Season(p)));
            if (clock.IsFastForwarding)
                sb.Append(FormattableString.Invariant($" | Schnellvorlauf ({clock.FastForwardRemainingHours:F1} h)"));
        }
        else sb.Append("Weltzeit: –");
        sb.Append('\n');

        var terrain = MapManager.Terrain;
        if (terrain != null && clock != null)
        {
            // The weather model is rebuilt only when MapManager hands out a different terrain
            // object, not on every refresh.
            if (!ReferenceEquals(weatherTerrain, terrain)) { weatherTerrain = terrain; weather = new WeatherModel(terrain); }
            var ts = terrain.Sample(p);
            var ws = weather.Sample(p, clock);
            // A negative or out-of-range biome index shows "?" instead of indexing the catalog.
            string biome = ts.Biome >= 0 && ts.Biome < terrain.Catalog.Count
                ? Localization.Translate("biome", terrain.Catalog[ts.Biome].Id) : "?";
            sb.Append("Biom: ").Append(biome)
              .Append(FormattableString.Invariant($" | {ws.TemperatureC:F1} °C | {ws.KindText} | Wind {ws.WindMetersPerSecond:F1} m/s"))
              .Append('\n');
            // Latitude and longitude appear only for clients holding the "world.geo" permission.
            if (ClientPermissions.Has("world.geo"))
            {
                sb.Append(FormattableString.Invariant(
                    $"Lat {WorldClock.Latitude(p):F3} Lon {WorldClock.Longitude(p):F3} | "));
            }
            // Height above the terrain sphere is distance from the planet centre minus its radius,
            // e.g. magnitude 1012.5 with radius 1000 gives "Höhe 12.5 m".
            sb.Append(FormattableString.Invariant($"Höhe {position.magnitude - terrain.Radius:F1} m"));
        }
        else
        {
            // Without terrain or clock there is no height. The geo line shows the raw distance
            // from the centre instead.
            sb.Append("Biom: – | Wetter: –\n");
            if (ClientPermissions.Has("world.geo"))
            {
                sb.Append(FormattableString.Invariant(
                    $"Lat {WorldClock.Latitude(p):F3} Lon {WorldClock.Longitude(p):F3} | Radius {position.magnitude:F1} m"));
            }
        }

        // Territory lookup uses the Unity vector, not the double copy p.
        var territorialSettlement = GoapClientView.TerritoryAt(position);
        sb.Append(" | Gebiet: ").Append(territorialSettlement != null ? territorialSettlement.Name : "Wildnis");

        sb.Append(FormattableString.Invariant($" | NPCs {NetEntityUpdateHandler.NpcCount} | {Localization.Ui("Players")} {ServerPerfPanel.StatusValue("players")}"));
        sb.Append(" | " + Localization.Ui("SimulationSpeed") + " " + ServerPerfPanel.SimulationSpeedText);
        // Appended only when the server performance panel reports its status as stale.
        if (ServerPerfPanel.StatusIsStale) sb.Append(" | ").Append(Localization.Ui("ServerStatusStale"));
        return sb.ToString();
    }

    void OnGUI()
    {
        // The budget is consulted before the visibility check, so it sees every OnGUI call even
        // while the HUD is hidden.
        if (!drawBudget.TryRepaint(Time.frameCount, Event.current.type == EventType.Repaint)) return;
        if (!Visible || text.Length == 0) return;
        // Built lazily here because GUI.skin may only be used inside OnGUI.
        if (style == null) style = new GUIStyle(GUI.skin.box)
        {
            alignment = TextAnchor.UpperLeft, fontSize = 13, richText = false, wordWrap = false
        };
        var content = new GUIContent(text);
        var size = style.CalcSize(content);
        // The box sits at a fixed offset of 10, 36 and is sized to the measured text plus a small
        // padding.
        var rect = new Rect(10, 36, size.x + 8, size.y + 4);
        // Registers the drawn rectangle with the window layout under the "world_hud" key.
        ClientWindowLayout.MarkArea("world_hud", rect);
        GUI.Box(rect, content, style);
    }
}

/// <summary>
/// Fog-of-war map window toggled with its key binding: terrain colours only where the ground was explored, explored settlements and
/// remote players, and an arrow for the character's heading. The mouse wheel and Page Up / Page Down zoom, WASD and mouse drag pan the
/// map centre. The ground texture is sampled on a background task.
/// </summary>
public class WorldMap : MonoBehaviour
{
    public KinematicCharacterController.Examples.ExampleCharacterController Character;
    public Camera ViewCamera;
    public Minimap MinimapView;
    public bool Visible;

    /// <summary>
    /// ViewRadius is the map's half-width in metres: the texture spans ±ViewRadius around the
    /// centre. MinViewRadius floors the command-line value.
    /// </summary>
    public const float MinViewRadius = 200f;
    public const float DefaultViewRadius = 1500f;
    public float ViewRadius = 1500f;
    /// <summary>
    /// One wheel notch divides or multiplies the radius by this factor, e.g. zooming in from 1500
    /// gives 1200.
    /// </summary>
    const float ZoomStep = 1.25f;

    public static KeyCode ToggleKey => KeyBindings.Get("map");
    /// <summary>
    /// Mirrors Visible for other code. Update reconciles the two when either is changed from
    /// outside.
    /// </summary>
    public static bool IsOpen { get; private set; }
    public bool HasTexture => hasTexture;
    public Vector3 MapCenter => mapCenter;
    private readonly MapRenderWorkBudget workBudget = new MapRenderWorkBudget();
    /// <summary>
    /// Far in the past, so the first fog-driven rebuild is not held back by FogRebuildSeconds.
    /// </summary>
    float lastBuild = -999f;
    const float FogRebuildSeconds = 1f;
    /// <summary>
    /// The running sample task, its cancellation source and pendingFrame belong together.
    /// textureFrame describes what the ground texture currently holds.
    /// </summary>
    System.Threading.Tasks.Task<Color32[]> pending;
    System.Threading.CancellationTokenSource samplingCancellation;
    WorldMap.Frame pendingFrame;
    WorldMap.Frame textureFrame;
    Texture2D ground;
    bool hasTexture;
    Texture2D pixel;
    Texture2D arrow;
    GUIStyle labelStyle, hintStyle;
    Rect window;
    Vector3 mapCenter;
    bool centerReady;
    bool dragging;
    bool savedVisible; CursorLockMode savedLock;
    Vector2 lastMouse;
    const string WindowId = "world-map";

    void Awake()
    {
        // Initial 256×256 texture without mipmaps. FinishSampling reinitializes it when a frame
        // uses another size.
        ground = new Texture2D(256, 256, TextureFormat.RGBA32, false);
        ground.wrapMode = TextureWrapMode.Clamp;
        ground.filterMode = FilterMode.Bilinear;
        pixel = new Texture2D(1, 1);
        pixel.SetPixel(0, 0, Color.white);
        pixel.Apply();
        arrow = Minimap.CreateArrow(32);
        string auto = forever.RuntimeSupport.RuntimePaths.Option(System.Environment.GetCommandLineArgs(), "-worldMap");
        // "-worldMap open", "1" or "true" opens the map at start-up.
        if (auto == "open" || auto == "1" || auto == "true") Open();
        string radius = forever.RuntimeSupport.RuntimePaths.Option(System.Environment.GetCommandLineArgs(), "-worldMapRadius");
        // The radius option is parsed with the invariant culture and floored, e.g. "50" becomes
        // 200. Update clamps it further against the planet.
        if (float.TryParse(radius, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsed))
            ViewRadius = Mathf.Max(MinViewRadius, parsed);
    }

    public void Open()
    {
        // Open does nothing when already visible, so the saved cursor state is not overwritten by
        // the map's own unlocked cursor.
        if (Visible) return;
        ClientInputFocus.RememberCursor();
        savedLock = Cursor.lockState; savedVisible = Cursor.visible;
        IsOpen = Visible = true;
        ClientInputFocus.ConsumeGameplayFrame();
        // The map centre starts at the character. If there is none yet, Update places it on the
        // first frame with a motor.
        centerReady = Character != null && Character.Motor != null;
        if (centerReady) mapCenter = FloatingOrigin.ToWorldVector3(Character.Motor.TransientPosition);
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
    }

    public void Close()
    {
        // Proceeds if either flag is still set, so a half-open state is also cleaned up.
        if (!Visible && !IsOpen) return;
        IsOpen = Visible = dragging = false;
        // Only requests cancellation. The source is disposed later in FinishSampling once the task
        // has completed.
        samplingCancellation?.Cancel();
        ClientInputFocus.ConsumeGameplayFrame();
        ClientWindowLayout.Release(WindowId);
        ClientInputFocus.RestoreCursor(savedLock, savedVisible);
    }
    /// <summary>
    /// Closing on disable returns the cursor to the state saved in Open.
    /// </summary>
    void OnDisable() => Close();

    void OnDestroy()
    {
        Close();
        samplingCancellation?.Cancel();
        samplingCancellation?.Dispose();
        Destroy(ground);
        Destroy(pixel);
        Destroy(arrow);
    }

    void Update()
    {
        // Visible or IsOpen changed from outside. Visible is flipped back first so the early
        // returns in Open and Close do not skip the work, e.g. Visible true with IsOpen false sets
        // Visible false, then Open sets both true.
        if (Visible && !IsOpen) { Visible = false; Open(); }
        else if (!Visible && IsOpen) { Visible = true; Close(); }
        // Toggle and Escape are ignored while menus may not switch or while the radial menu or
        // globe view is open.
        if (ClientInputFocus.CanSwitchMenus && !RadialMenu.ShowMenu && !GlobeView.IsOpen)
        {
            if (Input.GetKeyDown(ToggleKey)) { if (Visible) Close(); else Open(); }
            else if (Visible && Input.GetKeyDown(KeyCode.Escape)) Close();
        }
        IsOpen = Visible;
        if (Character == null || Character.Motor == null) return;
        // While hidden, any sample is cancelled and a completed task is collected, which discards
        // its result.
        if (!Visible) { samplingCancellation?.Cancel(); FinishSampling(); return; }
        var terrain = MapManager.Terrain;
        if (terrain == null) return;
        float sphereRadius = (float)terrain.Parameters.Radius;
        float scroll = 0f;
        if (!ClientInputFocus.HasKeyboardModal && !ClientWindowLayout.IsInteracting)
        {
            // Input.mousePosition has its origin at the bottom left, so Y is flipped to GUI space.
            // The wheel counts only over the map.
            if (MapRect().Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y)))
                scroll = Input.mouseScrollDelta.y;
            if (Input.GetKeyDown(KeyCode.PageUp)) scroll += 1;
            if (Input.GetKeyDown(KeyCode.PageDown)) scroll -= 1;
        }
        // Positive scroll zooms in: radius × 1.25^-1.
        if (scroll != 0f) ViewRadius *= Mathf.Pow(ZoomStep, -scroll);
        ViewRadius = forever.RuntimeSupport.MapViewLimits.Clamp(ViewRadius, sphereRadius);
        Vector3 origin = FloatingOrigin.ToWorldVector3(Character.Motor.TransientPosition);
        if (!centerReady) { mapCenter = origin; centerReady = true; }
        var previousCenter = mapCenter;
        Pan(sphereRadius);
        // Zooming counts as interaction motion just like panning.
        workBudget.ObserveMotion(Time.unscaledTime, mapCenter != previousCenter || scroll != 0f);
        // A running full-size (256) sample is cancelled while the budget reports interaction.
        // FinishSampling below then discards it.
        if (pending != null && pendingFrame.Size == 256 && workBudget.IsInteracting(Time.unscaledTime))
            samplingCancellation.Cancel();
        FinishSampling();
        // Rebuild when there is no texture, when hydrology availability changed, when radius
        // differs by over 1% (1500 vs 1520 is 1.3%), when the centre moved over 1% of the radius
        // (15 m at 1500), or when the sample size changed. Because && binds tighter than ||, the
        // one-second throttle applies only to the fog-version change.
        bool needsRebuild = !hasTexture || textureFrame.HydrologyReady != (terrain.Hydrology != null) ||
            Mathf.Abs(textureFrame.Radius / ViewRadius - 1f) > 0.01f ||
            Vector3.Distance(mapCenter, textureFrame.Center) > ViewRadius * 0.01f ||
            textureFrame.Size != workBudget.SampleSize(Time.unscaledTime) ||
            textureFrame.FogVersion != ClientExploration.Version && Time.unscaledTime - lastBuild >= FogRebuildSeconds;
        // The budget decides whether a sample may start now. The current texture size, or 0
        // without one, is passed along.
        if (!workBudget.TryStartSample(Time.unscaledTime, pending != null, needsRebuild, hasTexture ? textureFrame.Size : 0)) return;
        lastBuild = Time.unscaledTime;
        Vector3 up = mapCenter.normalized;
        Vector3 north = Minimap.NorthAt(mapCenter);
        var frame = new Frame
        {
            Center = mapCenter, North = north, East = Vector3.Cross(up, north).normalized,
            Radius = ViewRadius, SphereRadius = sphereRadius, FogVersion = ClientExploration.Version,
            Size = workBudget.SampleSize(Time.unscaledTime), HydrologyReady = terrain.Hydrology != null
        };
        // The fog snapshot is taken here on the main thread and handed to the task with the frame.
        ClientExploration.Snapshot fog = ClientExploration.Capture();
        pendingFrame = frame;
        samplingCancellation = new System.Threading.CancellationTokenSource();
        var token = samplingCancellation.Token;
        // The token is also given to Task.Run, so a cancel before start leaves the task Canceled
        // without running.
        pending = System.Threading.Tasks.Task.Run(() => SampleGround(terrain, fog, frame, token), token);
    }

    void FinishSampling()
    {
        if (pending == null || !pending.IsCompleted) return;
        // A result is adopted only if it ran to completion, was not cancelled and the map is still
        // visible. Otherwise it is dropped, and only faults are logged.
        if (pending.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && !samplingCancellation.IsCancellationRequested && Visible)
        {
            if (ground.width != pendingFrame.Size) ground.Reinitialize(pendingFrame.Size, pendingFrame.Size);
            ground.SetPixels32(pending.Result);
            ground.Apply(false);
            textureFrame = pendingFrame;
            hasTexture = true;
        }
        else if (pending.IsFaulted) Debug.LogError("[WorldMap] Surface sampling failed: " + pending.Exception?.GetBaseException().Message);
        pending = null;
        // The source is disposed on every path, whatever the task's outcome.
        samplingCancellation.Dispose();
        samplingCancellation = null;
    }

    Rect MapRect()
    {
        // The map is square: the smaller of width minus 16 and height minus 76, at least 1. It
        // starts 28 below the window top, leaving room for the title bar and the hint.
        float side = Mathf.Max(1f, Mathf.Min(window.width - 16f, window.height - 76f));
        return new Rect(window.center.x - side * 0.5f, window.y + 28f, side, side);
    }

    void Pan(float sphereRadius)
    {
        // Dragging is cancelled whenever input belongs elsewhere or the application loses focus.
        if (ClientInputFocus.HasKeyboardModal || ClientWindowLayout.IsInteracting || !Application.isFocused)
        { dragging = false; return; }
        var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        var rect = MapRect();
        if (Input.GetMouseButtonDown(0) && rect.Contains(mouse)) { dragging = true; lastMouse = mouse; }
        if (!Input.GetMouseButton(0)) dragging = false;
        float moveEast = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0);
        float moveNorth = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0);
        forever.RuntimeSupport.MapInteractionBudget.NormalizePan(ref moveEast, ref moveNorth);
        // Keyboard pan moves ViewRadius metres per second, e.g. 1500 m/s at a 1.5 km view.
        var pan = new Vector2(moveEast, moveNorth) * (ViewRadius * Time.unscaledDeltaTime);
        if (dragging)
        {
            var d = mouse - lastMouse;
            // Dragging across the full map width moves 2×ViewRadius metres. X is negated so the
            // ground follows the mouse. Screen Y already points down, so dragging down moves the
            // centre north.
            pan += new Vector2(-d.x, d.y) * (2f * ViewRadius / rect.width);
            lastMouse = mouse;
        }
        if (pan.sqrMagnitude == 0f) return;
        Vector3 oldUp = mapCenter.normalized;
        Vector3 north = Minimap.NorthAt(mapCenter);
        Vector3 step = Vector3.Cross(oldUp, north).normalized * pan.x + north * pan.y;
        // The tangent step becomes an arc angle, capped at 0.1 rad per frame. The centre is then
        // rotated along the great circle and put back on the terrain sphere.
        float angle = Mathf.Min(step.magnitude / sphereRadius, 0.1f);
        mapCenter = (oldUp * Mathf.Cos(angle) + step.normalized * Mathf.Sin(angle)) * sphereRadius;
    }

    /// <summary>
    /// Equidistant projection around frame.Center: a pixel's distance from the middle is
    /// proportional to arc length on the sphere. Offsets use pixel centres and run -1..1.
    /// </summary>
    static Color32[] SampleGround(PlanetTerrain terrain, ClientExploration.Snapshot fog, WorldMap.Frame frame, System.Threading.CancellationToken cancellation)
    {
        Vector3 up = frame.Center.normalized;
        return MapRenderWorkBudget.Sample<Color32>(frame.Size, cancellation, (x, y) =>
        {
            float northOffset = (y + 0.5f) / frame.Size * 2f - 1f;
            float eastOffset = (x + 0.5f) / frame.Size * 2f - 1f;
            double distance = System.Math.Sqrt(eastOffset * eastOffset + northOffset * northOffset) * frame.Radius;
            double angle = distance / frame.SphereRadius;
            // Points beyond the antipode fall outside the sphere and are painted black.
            if (angle > System.Math.PI) return Outside;
            // The exact centre has no direction. A zero vector avoids normalizing nothing.
            Vector3 direction = distance > 0.001 ? (frame.East * eastOffset + frame.North * northOffset).normalized : Vector3.zero;
            Vector3 point = up * (float)System.Math.Cos(angle) + direction * (float)System.Math.Sin(angle);
            var sample = new Vec3d(point.x, point.y, point.z);
            // Unexplored points get the fog colour. A null snapshot disables masking.
            if (fog != null && !fog.IsExplored(sample)) return Minimap.FogColor;
            var color = TerrainMapColor.Sample(terrain, sample);
            return new Color32(ToByte(color.R), ToByte(color.G), ToByte(color.B), 255);
        });
    }

    /// <summary>
    /// Rounds and clamps a 0..1 channel, e.g. 0.2 gives 51 and 1.2 gives 255.
    /// </summary>
    static byte ToByte(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);

    /// <summary>
    /// Inverse of the projection, in units where ±1 is the frame edge. E.g. a point 750 m due east
    /// with frame radius 1500 gives (0.5, 0). The centre itself, or a point with no tangent
    /// direction, maps to zero.
    /// </summary>
    static Vector2 MapCoordinates(WorldMap.Frame frame, Vector3 world)
    {
        Vector3 up = frame.Center.normalized, dir = world.normalized;
        float cos = Mathf.Clamp(Vector3.Dot(up, dir), -1f, 1f);
        Vector3 tangent = dir - up * cos;
        if (tangent.sqrMagnitude < 1e-12f) return Vector2.zero;
        tangent.Normalize();
        float angle = Mathf.Acos(cos) * frame.SphereRadius / frame.Radius;
        return new Vector2(Vector3.Dot(tangent, frame.East), Vector3.Dot(tangent, frame.North)) * angle;
    }

    void OnGUI()
    {
        if (!Visible) return;
        // Default window covers 64%×76% of the screen with a 360×360 minimum.
        window = ClientWindowLayout.Apply(WindowId, new Rect(Screen.width * .18f, Screen.height * .12f, Screen.width * .64f, Screen.height * .76f),
            new Vector2(360f, 360f));
        UiTheme.DrawPanel(window, UiTheme.PanelBackground, true);
        GUI.Label(new Rect(window.x + 8f, window.y, window.width - 48f, 22f), Localization.Ui("world_map_title"));
        if (GUI.Button(new Rect(window.xMax - 28f, window.y + 2f, 24f, 20f), "×")) { Close(); return; }
        ClientWindowLayout.DrawGrip(window);
        // The title, close button and grip are drawn before the repaint gate, so they remain even
        // when the map body is skipped.
        if (!workBudget.TryRepaint(Time.frameCount, Event.current.type == EventType.Repaint) || !hasTexture || Character == null || Character.Motor == null) return;
        if (labelStyle == null)
        {
            labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, normal = { textColor = Color.white } };
            hintStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14, wordWrap = true, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = NeonGreen }
            };
        }
        var rect = MapRect();
        GUI.BeginGroup(rect);
        rect = new Rect(0f, 0f, rect.width, rect.height);
        var frame = textureFrame;
        // The texture may have been built for another centre and radius. It is shifted and scaled
        // to match the live view, e.g. built at 1500 and viewed at 1200 gives zoom 1.25, an image
        // larger than the rect.
        var mapOrigin = MapCoordinates(frame, mapCenter);
        float zoom = frame.Radius / ViewRadius;
        var imageCenter = rect.center + new Vector2(-mapOrigin.x, mapOrigin.y) * (rect.width * 0.5f * zoom);
        float imageSize = rect.width * zoom;
        // The fog colour fills the rect first, so areas the shifted image no longer covers look
        // unexplored.
        GUI.DrawTexture(rect, pixel, ScaleMode.StretchToFill, false, 0f, Minimap.FogColor, 0f, 0f);
        var centeredImage = new Rect(imageCenter.x - imageSize * .5f, imageCenter.y - imageSize * .5f,
            imageSize, imageSize);
        GUI.DrawTexture(centeredImage, ground);

        // Same offset and scale as the image, with Y flipped because north is up on screen.
        Vector2 ToScreen(Vector3 world)
        {
            var local = MapCoordinates(frame, world);
            return new Vector2(imageCenter.x + local.x * imageSize * 0.5f, imageCenter.y - local.y * imageSize * 0.5f);
        }

        // Settlements appear only once their position has been explored.
        foreach (var settlement in GoapClientView.Settlements)
        {
            var p = new Vector3((float)settlement.Center.X, (float)settlement.Center.Y, (float)settlement.Center.Z);
            if (!ClientExploration.IsExplored(p)) continue;
            var c = ToScreen(p);
            if (!rect.Contains(c)) continue;
            uint rgba = settlement.ColorRgba;
            // ColorRgba packs red in the top byte. Its alpha byte is ignored.
            var color = new Color((rgba >> 24 & 255) / 255f, (rgba >> 16 & 255) / 255f, (rgba >> 8 & 255) / 255f, 1f);
            // A larger black dot under the coloured one acts as an outline.
            Dot(c, 9f, Color.black);
            Dot(c, 7f, color);
            GUI.Label(new Rect(c.x + 7f, c.y - 9f, 220f, 20f), settlement.Name, labelStyle);
        }
        // Remote players appear only on explored ground.
        foreach (var entity in NetEntityUpdateHandler.RemotePlayers())
        {
            var p = FloatingOrigin.ToWorldVector3(entity.Position);
            if (!ClientExploration.IsExplored(p)) continue;
            var c = ToScreen(p);
            if (rect.Contains(c)) Dot(c, 6f, Color.white);
        }
        var me = FloatingOrigin.ToWorldVector3(Character.Motor.TransientPosition);
        var up = me.normalized;
        var face = ViewCamera != null ? ViewCamera.transform.forward : Character.Motor.CharacterForward;
        // The heading, taken from the camera or else the character, is projected onto the tangent
        // plane at the player.
        face = (face - up * Vector3.Dot(face, up)).normalized;
        var origin = ToScreen(me);
        // A point 1% of the frame radius ahead (at least 1 m) gives the on-screen direction. The
        // angle is measured clockwise from screen up.
        var front = ToScreen(me + face * Mathf.Max(1f, frame.Radius * 0.01f));
        float rotation = Mathf.Atan2(front.x - origin.x, origin.y - front.y) * Mathf.Rad2Deg;
        // The matrix is restored so the rotation affects only the arrow.
        var matrix = GUI.matrix;
        GUIUtility.RotateAroundPivot(rotation, origin);
        GUI.DrawTexture(new Rect(origin.x - 10f, origin.y - 10f, 20f, 20f), arrow);
        GUI.matrix = matrix;
        // E.g. 1500 shows "1.5 km" and 800 shows "800 m".
        string radius = ViewRadius >= 1000f
            ? (ViewRadius / 1000f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " km"
            : Mathf.RoundToInt(ViewRadius) + " m";
        // The group ends before the hint, whose rect is in window coordinates.
        GUI.EndGroup();
        GUI.Label(new Rect(window.x + 8f, window.yMax - 44f, window.width - 24f, 40f),
            string.Format(Localization.Ui("world_map_window_hint"), ToggleKey, radius), hintStyle);
    }

    /// <summary>
    /// A corner radius of half the size draws the square as a circle.
    /// </summary>
    void Dot(Vector2 p, float size, Color color) =>
        GUI.DrawTexture(new Rect(p.x - size * .5f, p.y - size * .5f, size, size), pixel, ScaleMode.StretchToFill, false, 0f, color, 0f, size * .5f);

    /// <summary>
    /// Parameters a texture was sampled with. The rebuild test and the drawing offsets both compare
    /// against it.
    /// </summary>
    struct Frame
    {
        public Vector3 Center, East, North;
        public float Radius, SphereRadius;
        public int FogVersion, Size;
        public bool HydrologyReady;
    }
    static readonly Color32 Outside = new Color32(0, 0, 0, 255);
    static readonly Color NeonGreen = new Color(0.22f, 1f, 0.08f, 1f);
}

/// <summary>
/// Toggles mouse capture with Escape while the chat is not being typed in.
/// </summary>
public class UnityMouseCapture : MonoBehaviour
{
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && !SimpleChatHandler.IsTyping)
        {
            ToggleMouseCapture();
        }
    }

    private void ToggleMouseCapture()
    {
        // The flag starts false regardless of the actual cursor, so the first Escape always locks
        // and hides it.
        isMouseCaptured = !isMouseCaptured;
        Cursor.lockState = isMouseCaptured ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !isMouseCaptured;
    }

    private bool isMouseCaptured = false;
}
