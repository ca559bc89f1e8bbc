/*
 * Draws a square minimap in the top-right corner of the screen with IMGUI, centred on the
 * controlled character of a spherical world. Update samples terrain map colours on a background
 * task into a ground texture laid out on the local east/north tangent plane, then copies the
 * finished pixels and the frame they were sampled in into the texture fields. At most one sampling
 * task runs at a time, and the pending fields hold its inputs until it completes. A rebuild starts
 * when there is no texture yet, the player has moved far enough, exploration changed (at most once
 * per second), or terrain or hydrology became available or went away. OnGUI crops the texture to
 * the view radius around the current position. It then overlays territory border dots, building
 * rectangles, NPC and remote-player dots, and a rotated facing arrow.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using forever.Goap.Protocol;
using forever.Terrain;
using forever.Terrain.Unity;
using KinematicCharacterController.Examples;
using UnityEngine;

public class Minimap : MonoBehaviour {
    public static KeyCode ToggleKey {
        get { return KeyBindings.Get("minimap"); }
    }

    /// <summary>
    /// The texture spans 1200 units per side against a 1000-unit view, which leaves a 100-unit
    /// margin for the crop; a rebuild is requested after 50 units of movement.
    /// </summary>
    public const float ViewRadius = 500f;
    const float TextureRadius = 600f;
    const float RebuildDistance = 50f;
    /// <summary>
    /// Each texel covers 1200 / 160 = 7.5 world units.
    /// </summary>
    const int TextureSize = 160;
    const float ScreenSize = 220f;
    const float Margin = 10f;
    const float FogRebuildSeconds = 1f;

    public ExampleCharacterController Character;
    public Camera ViewCamera;
    public bool Visible = true;
    public Vector3 MapNorth => mapNorth;
    public bool HasGroundTexture => hasTexture;
    public bool IsProceduralGround => hasTexture && !legacyTexture;

    Texture2D ground;
    Texture2D pixel;
    Texture2D arrow;
    /// <summary>
    /// Inputs of the running sampling task are held in the pending fields and become the texture
    /// fields only when the task has run to completion.
    /// </summary>
    Task<Color32[]> pending;
    Vector3 pendingCenter, textureCenter;
    Vector3 pendingEast, pendingNorth, textureEast, textureNorth, mapNorth;
    int textureFogVersion = -1, pendingFogVersion;
    /// <summary>
    /// Starting far in the past means the first fog-driven rebuild is not held back by the
    /// one-second throttle.
    /// </summary>
    float lastBuild = -999f;
    bool hasTexture, pendingHydrology, textureHydrology, legacyTexture;
    const int TerritoryRays = 120;
    /// <summary>
    /// Measured bounds size and colour per spawned transform, so renderers are only scanned once;
    /// entries for destroyed objects are purged in DrawBuildings.
    /// </summary>
    readonly Dictionary<Transform, (Vector3 size, Color color)> objectLooks = new();
    readonly List<Transform> staleLooks = new();
    readonly List<(Vector3 position, Color color)> borderPoints = new();
    /// <summary>
    /// Per border point: 0 means not yet checked, 1 explored, 2 unexplored; cleared whenever the
    /// exploration version changes.
    /// </summary>
    byte[] borderFog = Array.Empty<byte>();
    IReadOnlyList<SettlementView> borderSource;
    int borderFogVersion = -1;
    readonly MapRenderWorkBudget drawBudget = new();
    static readonly Color32 LegacyGround = new Color32(92, 120, 84, 255);
    static readonly Color NpcColor = new Color(0.6f, 0.6f, 0.6f, 1f);
    static readonly Color PlayerColor = Color.white;
    static readonly Color DefaultBuildingColor = new Color(0.75f, 0.6f, 0.45f, 1f);
    public static readonly Color32 FogColor = new Color32(14, 18, 22, 255);
    /// <summary>
    /// Static registry of building markers, drawn as rotated rectangles independent of spawned
    /// objects.
    /// </summary>
    public static readonly Dictionary<string, MinimapMarker> Buildings = new Dictionary<string, MinimapMarker>();

    void Awake() {
        ground = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false);
        ground.wrapMode = TextureWrapMode.Clamp;
        ground.filterMode = FilterMode.Bilinear;
        // A 1x1 white texture that each draw call tints to the wanted colour.
        pixel = new Texture2D(1, 1);
        pixel.SetPixel(0, 0, Color.white);
        pixel.Apply();
        arrow = CreateArrow(32);
    }
    void OnDestroy() {
        Destroy(ground); Destroy(pixel); Destroy(arrow);
    }

    void Update() {
        if (ClientFunctionKeys.GetKeyDown(ToggleKey) && ClientInputFocus.CanUseShortcut(ToggleKey)) Visible = !Visible;
        if (Character == null || Character.Motor == null) return;
        Vector3 position = FloatingOrigin.ToWorldVector3(Character.Motor.TransientPosition);
        // A faulted task is only logged; the old texture stays in use, and clearing pending lets a
        // new build start on a later frame.
        if (pending != null && pending.IsCompleted) {
            if (pending.Status == TaskStatus.RanToCompletion) {
                ground.SetPixels32(pending.Result); ground.Apply(false);
                textureCenter = pendingCenter; textureEast = pendingEast; textureNorth = pendingNorth;
                textureFogVersion = pendingFogVersion; hasTexture = true; textureHydrology = pendingHydrology;
            } else Debug.LogError("[Minimap] Surface sampling failed: " + pending.Exception?.GetBaseException().Message);
            pending = null;
        }
        UpdateFrame(position);
        PlanetTerrain terrain = MapManager.Terrain;
        // Exploration changes trigger a rebuild only once a second has passed since the last build
        // started, so rapid fog updates do not resample the texture every frame.
        bool fogChanged = textureFogVersion != ClientExploration.Version && Time.unscaledTime - lastBuild >= FogRebuildSeconds;
        bool refresh = !hasTexture || fogChanged || Vector3.Distance(position, textureCenter) > RebuildDistance ||
            legacyTexture != (terrain == null) || textureHydrology != (terrain?.Hydrology != null);
        if (Visible && pending == null && refresh) {
            lastBuild = Time.unscaledTime;
            pendingFogVersion = ClientExploration.Version;
            pendingHydrology = terrain?.Hydrology != null;
            // The fog snapshot is taken on the main thread so the worker reads a fixed exploration
            // state.
            var fog = ClientExploration.Capture();
            pendingCenter = position; legacyTexture = terrain == null;
            Vector3 center = pendingCenter;
            Frame(position, out pendingEast, out pendingNorth);
            // The lambda captures these locals rather than the instance fields, so the task keeps
            // the values it started with.
            Vector3 east = pendingEast, north = pendingNorth;
            pending = Task.Run(() => SampleGround(terrain, fog, center, east, north));
        }
    }

    /// <summary>
    /// Samples terrain map colors on the local horizontal plane around the center.
    /// </summary>
    static Color32[] SampleGround(PlanetTerrain terrain, ClientExploration.Snapshot fog, Vector3 center,
        Vector3 east, Vector3 north) {
        // Row index maps to north and column to east; because Texture2D pixel arrays start at the
        // bottom row, north ends up toward the top of the texture.
        var pixels = new Color32[TextureSize * TextureSize];
        // Without planet terrain the whole texture is one flat legacy colour and no fog is
        // applied.
        if (terrain == null) { for (int i = 0; i < pixels.Length; i++) pixels[i] = LegacyGround; return pixels; }
        Vector3 up = center.normalized; double centerRadius = center.magnitude;
        for (int row = 0; row < TextureSize; row++) {
            // Texel centres run from ((0.5 / 160) * 2 - 1) * 600 = -596.25 to +596.25 units.
            float northOffset = ((row + 0.5f) / TextureSize * 2f - 1f) * TextureRadius;
            for (int column = 0; column < TextureSize; column++) {
                float eastOffset = ((column + 0.5f) / TextureSize * 2f - 1f) * TextureRadius;
                // Sample points lie on the flat tangent plane at the centre's radius, not on the
                // curved surface.
                Vector3 world = up * (float)centerRadius + east * eastOffset + north * northOffset;
                Vec3d sample = new Vec3d(world.x, world.y, world.z);
                if (fog != null && !fog.IsExplored(sample)) { pixels[row * TextureSize + column] = FogColor; continue; }
                var raw = TerrainMapColor.Sample(terrain, sample);
                pixels[row * TextureSize + column] = new Color32(ToByte(raw.R), ToByte(raw.G), ToByte(raw.B), 255);
            }
        }
        return pixels;
    }

    /// <summary>
    /// Converts a 0..1 channel to a byte with clamping, for example 1.2 gives 306, which is stored
    /// as 255.
    /// </summary>
    static byte ToByte(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);

    void UpdateFrame(Vector3 position) {
        mapNorth = NorthAt(position);
    }

    public static Vector3 NorthAt(Vector3 position) {
        // A zero position has no defined up, so world up is used instead.
        Vector3 up = position.sqrMagnitude > 1e-6f ? position.normalized : Vector3.up;
        Vector3 projectedNorth = Vector3.up - up * Vector3.Dot(Vector3.up, up);
        // Near the poles world up is almost parallel to local up and its projection vanishes, so
        // world forward is projected instead.
        if (projectedNorth.sqrMagnitude < 1e-4f) projectedNorth = Vector3.forward - up * Vector3.Dot(Vector3.forward, up);
        return projectedNorth.normalized;
    }

    void Frame(Vector3 position, out Vector3 east, out Vector3 north) {
        Vector3 up = position.sqrMagnitude > 1e-6f ? position.normalized : Vector3.up;
        north = NorthAt(position);
        // East is perpendicular to both local up and north, which completes the tangent frame used
        // for sampling and drawing.
        east = Vector3.Cross(up, north).normalized;
    }

    void OnGUI() {
        // The work budget decides whether this OnGUI call draws; the try/finally ends the trace
        // even if drawing throws.
        if (!drawBudget.TryRepaint(Time.frameCount, Event.current.type == EventType.Repaint)) return;
        long traceToken = FrameTrace.Begin();
        try { DrawMap(); }
        finally { FrameTrace.End(FrameTrace.MinimapGui, traceToken); }
    }

    void DrawMap() {
        if (!Visible || Character == null || Character.Motor == null || !hasTexture) return;
        Vector3 position = FloatingOrigin.ToWorldVector3(Character.Motor.TransientPosition);
        Rect map = new Rect(Screen.width - ScreenSize - Margin, Margin, ScreenSize, ScreenSize);
        ClientWindowLayout.MarkArea("minimap", map);
        Vector3 east = textureEast, north = textureNorth;
        Vector3 relative = position - textureCenter;
        // Fraction of the texture shown: 500 / 600 = 0.833.
        float sourceSize = ViewRadius / TextureRadius;
        // With the player at the texture centre, u = 0.5 - 0.4167 = 0.083; moving 60 units east
        // adds 60 / 1200 = 0.05, sliding the crop window.
        float u = 0.5f + Vector3.Dot(relative, east) / (TextureRadius * 2f) - sourceSize * 0.5f;
        float v = 0.5f + Vector3.Dot(relative, north) / (TextureRadius * 2f) - sourceSize * 0.5f;
        GUI.DrawTexture(new Rect(map.x - 2f, map.y - 2f, map.width + 4f, map.height + 4f), pixel, ScaleMode.StretchToFill,
            false, 0f, new Color(0f, 0f, 0f, 0.6f), 0f, 0f);
        GUI.DrawTextureWithTexCoords(map, ground, new Rect(u, v, sourceSize, sourceSize));
        // The ground crop uses the frame the texture was sampled in, while the overlays use the
        // frame at the current position.
        Frame(position, out east, out north);
        // 220 pixels over 1000 units gives 0.22 pixels per unit.
        float scale = map.width / (ViewRadius * 2f);

        Vector2 P(Vector3 world) {
            Vector3 offset = world - position;
            // GUI y grows downward, so the north component is subtracted.
            return new Vector2(map.center.x + Vector3.Dot(offset, east) * scale, map.center.y - Vector3.Dot(offset, north) * scale);
        }

        DrawTerritoryBorders(map, position, P);
        DrawBuildings(map, position, east, north, scale, P);

        foreach (var npc in NetEntityUpdateHandler.Npcs()) {
            Vector3 world = FloatingOrigin.ToWorldVector3(npc.Position);
            if (ClientExploration.IsExplored(world)) DrawDot(map, P(world), 3f, NpcColor);
        }
        foreach (var players in NetEntityUpdateHandler.RemotePlayers()) {
            Vector3 world = FloatingOrigin.ToWorldVector3(players.Position);
            if (ClientExploration.IsExplored(world)) DrawDot(map, P(world), 4f, PlayerColor);
        }

        Vector3 facing = ViewCamera != null ? ViewCamera.transform.forward : Character.Motor.CharacterForward;
        // Heading is measured clockwise from north, so facing east gives 90 degrees and the arrow,
        // which points up in its texture, turns toward east.
        float angle = Mathf.Atan2(Vector3.Dot(facing, east), Vector3.Dot(facing, north)) * Mathf.Rad2Deg;
        var matrix = GUI.matrix; GUIUtility.RotateAroundPivot(angle, map.center);
        GUI.DrawTexture(new Rect(map.center.x - 8f, map.center.y - 8f, 16f, 16f), arrow);
        GUI.matrix = matrix;
    }

    /// <summary>Marks spawned objects and registered building markers within view range.</summary>
    void DrawBuildings(Rect map, Vector3 position, Vector3 east, Vector3 north, float scale, Func<Vector3, Vector2> project) {
        const float range = ViewRadius * ViewRadius;
        staleLooks.Clear();
        // Destroyed transforms compare equal to null in Unity; they are collected first because
        // removing keys while enumerating the dictionary would throw.
        foreach (var cached in objectLooks.Keys) if (cached == null) staleLooks.Add(cached);
        for (int i = 0; i < staleLooks.Count; i++) objectLooks.Remove(staleLooks[i]);
        if (UnityQueuedObjectSpawner.Objects != null) foreach (var item in UnityQueuedObjectSpawner.Objects) {
            var t = item.Value; if (t == null) continue;
            Vector3 world = FloatingOrigin.ToWorldVector3(t.position); if ((world - position).sqrMagnitude > range || !ClientExploration.IsExplored(world)) continue;
            if (!objectLooks.TryGetValue(t, out var look)) objectLooks[t] = look = Measure(t);
            // Width of the world-axis-aligned bounds along the east axis, taken as the sum of each
            // size component times the absolute east component.
            float localWidth = Mathf.Abs(east.x) * look.size.x + Mathf.Abs(east.y) * look.size.y + Mathf.Abs(east.z) * look.size.z;
            float localLength = Mathf.Abs(north.x) * look.size.x + Mathf.Abs(north.y) * look.size.y + Mathf.Abs(north.z) * look.size.z;
            DrawRect(map, project(world), localWidth * scale, localLength * scale, 0f, look.color);
        }
        foreach (var marker in Buildings.Values) {
            if ((marker.Position - position).sqrMagnitude > range || !ClientExploration.IsExplored(marker.Position)) continue;
            Vector3 heading = marker.Rotation * Vector3.right;
            // Angle of the marker's right vector counter-clockwise from east; it is negated
            // because GUI rotation turns the other way on screen.
            float angle = Mathf.Atan2(Vector3.Dot(heading, north), Vector3.Dot(heading, east)) * Mathf.Rad2Deg;
            DrawRect(map, project(marker.Position), marker.Size.x * scale, marker.Size.y * scale, -angle, marker.Color);
        }
    }

    /// <summary>Draws the cached, explored territory border points within view range.</summary>
    void DrawTerritoryBorders(Rect map, Vector3 position, Func<Vector3, Vector2> project) {
        var sites = GoapClientView.Settlements;
        // Border points are rebuilt only when the settlement list instance changes; setting the
        // version to -1 forces the explored cache to be reset.
        if (!ReferenceEquals(sites, borderSource)) { borderSource = sites; RebuildBorders(sites, borderPoints); borderFogVersion = -1; }
        if (borderFogVersion != ClientExploration.Version || borderFog.Length != borderPoints.Count) {
            borderFogVersion = ClientExploration.Version;
            if (borderFog.Length != borderPoints.Count) borderFog = new byte[borderPoints.Count]; else Array.Clear(borderFog, 0, borderFog.Length);
        }
        const float range = ViewRadius * ViewRadius;
        for (int i = 0; i < borderPoints.Count; i++) {
            var item = borderPoints[i];
            if ((item.position - position).sqrMagnitude > range) continue;
            // Exploration is looked up at most once per point until the version changes.
            if (borderFog[i] == 0) borderFog[i] = ClientExploration.IsExplored(item.position) ? (byte)1 : (byte)2;
            if (borderFog[i] == 1) DrawDot(map, project(item.position), 2f, item.color);
        }
    }

    /// <summary>
    /// Locates the ownership boundary along rays around each settlement by bisection and caches
    /// the resulting surface points with the settlement's color.
    /// </summary>
    static void RebuildBorders(IReadOnlyList<SettlementView> sites, List<(Vector3 position, Color color)> points) {
        points.Clear();
        for (int owner = 0; owner < sites.Count; owner++) {
            var site = sites[owner]; if (site.TerritoryRadius <= 0f) continue;
            var center = new Vector3((float)site.Center.X, (float)site.Center.Y, (float)site.Center.Z);
            var up = center.normalized;
            // The helper axis is switched when up is close to world Y, so the cross product never
            // degenerates.
            var east = Vector3.Cross(up, Mathf.Abs(up.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            var north = Vector3.Cross(up, east);
            uint rgba = site.ColorRgba;
            // Red is in the highest byte; the packed low byte is ignored and alpha is fixed at
            // 0.9.
            var color = new Color((rgba >> 24 & 255u) / 255f, (rgba >> 16 & 255u) / 255f, (rgba >> 8 & 255u) / 255f, 0.9f);
            float radius = center.magnitude;
            for (int ray = 0; ray < TerritoryRays; ray++) {
                // 120 rays spaced 3 degrees apart.
                float angle = ray * Mathf.PI * 2f / TerritoryRays;
                var direction = east * Mathf.Cos(angle) + north * Mathf.Sin(angle);
                float low = 0f, high = site.TerritoryRadius;
                // Fourteen halvings shrink the search interval to TerritoryRadius / 16384; an
                // owned midpoint moves the lower bound outward.
                for (int iteration = 0; iteration < 14; iteration++) {
                    float mid = (low + high) * 0.5f;
                    // Each candidate is pushed back onto the sphere through the settlement centre.
                    var candidate = (center + direction * mid).normalized * radius;
                    if (SettlementTerritory.OwnerIndex(sites, new Vec3(candidate.x, candidate.y, candidate.z)) == owner) low = mid;
                    else high = mid;
                }
                // A ray where no owned point was found leaves low near zero and adds no point.
                if (low > 1f) points.Add(((center + direction * low).normalized * radius, color));
            }
        }
    }

    static (Vector3 size, Color color) Measure(Transform t) {
        var renderers = t.GetComponentsInChildren<Renderer>();
        // Objects without renderers are drawn as a unit-sized box in the default colour.
        if (renderers.Length == 0) return (Vector3.one, DefaultBuildingColor);
        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
        var color = DefaultBuildingColor;
        var material = renderers[0].sharedMaterial;
        if (material != null) {
            // _BaseColor is tried before _Color; only the first renderer's material sets the
            // colour.
            if (material.HasProperty("_BaseColor")) color = material.GetColor("_BaseColor");
            else if (material.HasProperty("_Color")) color = material.color;
        }
        color.a = 1f; return (bounds.size, color);
    }

    void DrawDot(Rect map, Vector2 p, float size, Color color) {
        // Dots whose centre falls outside the map are skipped; a corner radius of half the size
        // makes them round.
        if (!map.Contains(p)) return;
        GUI.DrawTexture(new Rect(p.x - size * 0.5f, p.y - size * 0.5f, size, size), pixel, ScaleMode.StretchToFill, false, 0f, color, 0f, size * 0.5f);
    }

    void DrawRect(Rect map, Vector2 center, float width, float height, float angle, Color color) {
        if (!map.Contains(center)) return;
        // Rectangles are at least 3 pixels on each side so that small buildings stay visible.
        width = Mathf.Max(3f, width); height = Mathf.Max(3f, height);
        var matrix = GUI.matrix;
        // Rotation happens around the rectangle centre, and the saved matrix is restored so later
        // GUI calls are not rotated.
        if (angle != 0f) GUIUtility.RotateAroundPivot(angle, center);
        GUI.DrawTexture(new Rect(center.x - width * 0.5f, center.y - height * 0.5f, width, height), pixel, ScaleMode.StretchToFill, false, 0f, color, 0f, 0f);
        GUI.matrix = matrix;
    }

    public static Texture2D CreateArrow(int size) {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false); tex.filterMode = FilterMode.Bilinear;
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++) {
            // Half-width shrinks linearly from 0.45 * size at the bottom row to zero at the top
            // row, for example 14.4 pixels at row 0 when size is 32, which gives an
            // upward-pointing triangle.
            float half = (1f - y / (float)(size - 1)) * size * 0.45f;
            for (int x = 0; x < size; x++) {
                float dx = Mathf.Abs(x + 0.5f - size * 0.5f);
                Color32 p = new Color32(0, 0, 0, 0);
                // Pixels more than 1.5 pixels inside the edge, and above the bottom two rows, are
                // yellow fill; the rest of the triangle is a dark outline and everything outside
                // is transparent.
                if (dx <= half) p = dx < half - 1.5f && y >= 2 ? new Color32(255, 220, 60, 255) : new Color32(20, 20, 20, 255);
                pixels[y * size + x] = p;
            }
        }
        tex.SetPixels32(pixels); tex.Apply(false, true); return tex;
    }
}
