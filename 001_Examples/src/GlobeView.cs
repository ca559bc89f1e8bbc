/*
 * Shows a draggable globe map window and keeps it in step with snapshots from the server. Receive
 * decodes a snapshot and publishes it by atomically swapping a static field; Update takes it on
 * its next frame, counts its markers and uploads any raw terrain bytes into a 512x256 RGB texture.
 * While the window is visible, Update polls the server once a second and turns mouse drags and
 * arrow keys into a view latitude and longitude in radians. When the view changes and the work
 * budget allows, it renders the terrain through a projection shader into a cached render texture.
 * Markers are drawn into a 512x512 overlay on the CPU, and OnGUI stacks the projection, overlay,
 * labels, player dot and status text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using forever.RuntimeSupport;
using forever.Terrain;
using forever.Terrain.Unity;
using forever.UnityLogger;
using Newtonsoft.Json;
using UnityEngine;

public class GlobeView : MonoBehaviour
{
    private static readonly Color NeonGreen = new Color(.22f, 1f, .08f, 1f);
    public KinematicCharacterController.Examples.ExampleCharacterController Character;
    public bool Visible;
    private Texture2D ground, pixel;
    private Material projection;
    private RenderTexture projected;
    private RenderTexture interactionProjection, detailProjection;
    /// <summary>
    /// NaN never equals any number, so setting these to NaN makes the lat==projectedLat test in
    /// UpdateProjection fail and forces a fresh blit.
    /// </summary>
    private double projectedLat = double.NaN, projectedLon = double.NaN;
    /// <summary>
    /// Receive and UpdateGlobe share this field. Both use Interlocked.Exchange, so each snapshot is
    /// taken at most once, and a newer one replaces any that has not been read yet.
    /// </summary>
    private static GlobeSnapshot incoming;
    private GlobeSnapshot snapshot = new GlobeSnapshot();
    /// <summary>
    /// nextRequest is the unscaled time of the next poll. lastReply is when the last snapshot
    /// arrived, and DrawGlobe shows the stale status once more than 4 s have passed.
    /// </summary>
    private float nextRequest, lastReply;
    private bool hasTexture;
    /// <summary>
    /// The view centre in radians. UpdateGlobe clamps lat to ±1.5 and wraps lon into [-π, π].
    /// </summary>
    private double lat, lon;
    private CursorLockMode savedLock;
    private bool savedVisible, dragging, autoOpen;
    private Vector2 lastMouse;
    private GUIStyle hintStyle, markerStyle;
    private const string WindowId = "globe-map";
    private Rect window;
    private Texture2D markerOverlay;
    /// <summary>
    /// Reusable CPU copy of markerOverlay, stored row-major at index py*512+px.
    /// </summary>
    private readonly Color32[] overlayPixels = new Color32[512*512];
    private readonly List<MarkerLabel> markerLabels = new List<MarkerLabel>();
    private readonly MapInteractionBudget overlayBudget = new MapInteractionBudget();
    private readonly MapRenderWorkBudget workBudget = new MapRenderWorkBudget();
    private bool showMarkers, overlayDirty = true;
    public static KeyCode ToggleKey => KeyBindings.Get("globe");
    public static bool IsOpen { get; private set; }
    public static int ProjectionDraws { get; private set; }
    public static double LastProjectionSubmitMs { get; private set; }
    public int MarkerOverlayBuilds { get; private set; }
    public double LastMarkerOverlayBuildMs { get; private set; }
    public int VisibleMarkerLabels => showMarkers ? markerLabels.Count : 0;
    public bool HasTerrain => hasTexture;
    public int TerrainUploads { get; private set; }
    public int SnapshotsReceived { get; private set; }
    public int PlayerMarkers { get; private set; }
    public int SettlementMarkers { get; private set; }
    public int ProjectionTextureCreates { get; private set; }
    public double ViewLatitude => lat;
    public double ViewLongitude => lon;

    /// <summary>
    /// Only I/O, JSON and text-decoding failures are caught and logged. In those cases incoming
    /// keeps whatever it held before.
    /// </summary>
    public static void Receive(byte[] bytes)
    {
        try { Interlocked.Exchange(ref incoming, GlobeProtocol.Decode(bytes)); }
        catch (Exception e) when (e is IOException || e is JsonException || e is System.Text.DecoderFallbackException) { UnityLogger.Warn("[Globe] Invalid snapshot: " + e.Message); }
    }
    private void Awake()
    {
        // The static field outlives this component, so a snapshot left by an earlier instance is
        // dropped here.
        Interlocked.Exchange(ref incoming, null);
        if (Application.isBatchMode) { enabled = false; return; }
        // U repeats and V clamps, so bilinear sampling wraps across the left and right edges but
        // not the top and bottom.
        ground = new Texture2D(512, 256, TextureFormat.RGB24, false){wrapModeU=TextureWrapMode.Repeat,wrapModeV=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};
        Shader projectionShader = Resources.Load<Shader>("GlobeProjection");
        if (projectionShader == null || !projectionShader.isSupported) { UnityLogger.Error("[Globe] Projection shader unavailable."); enabled = false; return; }
        projection = new Material(projectionShader);
        // A 1x1 white texture that Dot tints to any colour.
        pixel = new Texture2D(1,1); pixel.SetPixel(0,0,Color.white); pixel.Apply();
        markerOverlay = new Texture2D(512, 512, TextureFormat.RGBA32, false){name="GlobeMarkerOverlay",wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};
        // Passing -globe with open, 1 or true only sets a flag. UpdateGlobe opens the window
        // later, once the character and its motor exist.
        var a=Environment.GetCommandLineArgs(); string open=RuntimePaths.Option(a,"-globe"); autoOpen=open=="open"||open=="1"||open=="true";
    }
    private void OnDisable() { Close(); }
    private void OnDestroy() { Close(); Destroy(ground); Destroy(pixel); Destroy(projection); Destroy(markerOverlay); ReleaseProjection(interactionProjection); ReleaseProjection(detailProjection); Interlocked.Exchange(ref incoming, null); }
    public void Open()
    {
        // Opening needs the world.geo permission and does nothing if the window is already
        // visible.
        if (Visible || !ClientPermissions.Has("world.geo")) return;
        // Saves and unlocks the cursor. Setting nextRequest to 0 makes the first poll happen at
        // once, and overlayDirty forces a marker rebuild.
        ClientInputFocus.RememberCursor(); Visible=IsOpen=true; savedLock=Cursor.lockState; savedVisible=Cursor.visible; Cursor.lockState=CursorLockMode.None; Cursor.visible=true; nextRequest=0; overlayDirty=true;
        // Centres the view on the character. Its floating-origin position becomes a world vector,
        // and the latitude and longitude are multiplied by π/180 to get radians.
        if(Character!=null&&Character.Motor!=null){var p=Character.Motor.TransientPosition;p=FloatingOrigin.ToWorldVector3(p);lat=WorldClock.Latitude(new Vec3d(p.x,p.y,p.z))*Math.PI/180;lon=WorldClock.Longitude(new Vec3d(p.x,p.y,p.z))*Math.PI/180;}
    }
    /// <summary>
    /// Returns early when both flags are already false, so OnDisable and OnDestroy can both call
    /// it.
    /// </summary>
    public void Close() { if(!Visible&&!IsOpen)return; Visible=IsOpen=false; ClientInputFocus.RestoreCursor(savedLock, savedVisible); dragging=false; ClientWindowLayout.Release(WindowId); }
    /// <summary>
    /// Builds an orthonormal view frame with Y as the pole axis. For lat=0, lon=0: center=(0,0,1),
    /// right=(1,0,0), and up = center × right = (0,1,0).
    /// </summary>
    private static void Basis(double lat,double lon,out Vec3d center,out Vec3d right,out Vec3d up)
    {
        center=new Vec3d(Math.Cos(lat)*Math.Sin(lon),Math.Sin(lat),Math.Cos(lat)*Math.Cos(lon));
        right=new Vec3d(Math.Cos(lon),0,-Math.Sin(lon));
        up=new Vec3d(center.Y*right.Z-center.Z*right.Y,center.Z*right.X-center.X*right.Z,center.X*right.Y-center.Y*right.X);
    }
    private void Update()
    {
        long frame=FrameTrace.Begin();
        try { UpdateGlobe(); }
        finally { FrameTrace.End(8, frame); }
    }

    private void UpdateGlobe()
    {
        // Losing the permission closes the window on the next frame.
        if(!ClientPermissions.Has("world.geo")) { Close(); return; }
        if(autoOpen && Character!=null && Character.Motor!=null) { autoOpen=false; Open(); }
        // The toggle and Escape keys only work when menus may switch and neither the radial menu
        // nor the world map is open.
        if(ClientInputFocus.CanSwitchMenus && !RadialMenu.ShowMenu && !WorldMap.IsOpen)
        {
            if(Input.GetKeyDown(ToggleKey)) { if(Visible)Close(); else Open(); }
            else if(Visible && Input.GetKeyDown(KeyCode.Escape)) Close();
        }
        IsOpen=Visible;
        // Snapshots are taken even while hidden, so counters and terrain are current when the
        // window opens.
        var received=Interlocked.Exchange(ref incoming,null);
        if(received!=null)
        {
            SnapshotsReceived++;
            snapshot=received;
            SettlementMarkers=PlayerMarkers=0;
            foreach(var m in snapshot.Markers) if(m.Settlement) SettlementMarkers++; else PlayerMarkers++;
            overlayDirty=true;
            lastReply=Time.unscaledTime;
            // An empty terrain array keeps the previously uploaded texture. Only markers and
            // status are replaced.
            if(received.Terrain.Length!=0)
            {
                // RGB24 at 512x256 needs 512*256*3 = 393216 bytes. Once uploaded, the bytes are
                // dropped from the snapshot, and projectedLat is set to NaN to force a new
                // projection.
                ground.LoadRawTextureData(received.Terrain); ground.Apply(false,false); snapshot.Terrain=Array.Empty<byte>(); hasTexture=true; TerrainUploads++; projectedLat=double.NaN;
            }
        }
        if(!Visible) return;

        if(Time.unscaledTime>=nextRequest && GameClient.IsConnected)
        {
            // Polls at most once a second. The single payload byte is 1 until terrain has been
            // received and 0 afterwards.
            nextRequest=Time.unscaledTime+1f;
            GameClient.NetworkClient.Send(new forever.Networking.NetworkPacket.NetworkPacket{PacketType=(int)forever.Networking.NetworkPacket.PacketType.GLOBE_CHUNK,Flags=1,PacketData=new[]{hasTexture?byte.MinValue:(byte)1}});
        }

        Vector2 mouse=Input.mousePosition;
        // Feedback panels, window drag or resize, and an unfocused app all block input. That
        // cancels any drag and stops arrow-key motion.
        bool inputBlocked=FeedbackPanel.IsOpen||FeedbackHistoryPanel.IsOpen||ClientWindowLayout.IsInteracting||!Application.isFocused;
        if(inputBlocked) dragging=false;
        else if(Input.GetMouseButtonDown(0)&&InsideGlobe(mouse)) { dragging=true; lastMouse=mouse; }
        if(!Input.GetMouseButton(0)) dragging=false;
        double previousLat=lat, previousLon=lon;
        // Dragging the globe's radius in pixels turns the view by 1 radian. With a 400 px globe, a
        // 200 px drag to the right lowers lon by 1.
        float dragRadius=GlobeRect().width*.5f;
        if(dragging)
        {
            Vector2 delta=mouse-lastMouse; lon-=delta.x/dragRadius; lat-=delta.y/dragRadius; lastMouse=mouse;
        }
        // friction is the arrow-key turn rate: 1.2 radians per second of unscaled time, or 0 while
        // input is blocked.
        float friction=inputBlocked ? 0 : Time.unscaledDeltaTime*1.2f;
        if(Input.GetKey(KeyCode.LeftArrow)) lon-=friction;
        if(Input.GetKey(KeyCode.RightArrow)) lon+=friction;
        if(Input.GetKey(KeyCode.UpArrow)) lat+=friction;
        if(Input.GetKey(KeyCode.DownArrow)) lat-=friction;
        // IEEERemainder wraps lon into [-π, π]; for example 3.5 becomes 3.5 - 2π ≈ -2.783.
        lat=Math.Max(-1.5,Math.Min(1.5,lat)); lon=Math.IEEERemainder(lon,Math.PI*2);
        // A right-click on the globe sends a chat command with the picked point in degrees,
        // formatted to four decimals in the invariant culture.
        if(!inputBlocked&&Input.GetMouseButtonDown(1)&&TryPick(mouse,out double tpLat,out double tpLon)) GameClient.SendChatBroadcast(string.Format(CultureInfo.InvariantCulture,"/tp geo {0:0.0000} {1:0.0000}",tpLat*180/Math.PI,tpLon*180/Math.PI));

        // The budget is told whether the view moved this frame, and that drives projection
        // cadence, size and target choice.
        workBudget.ObserveMotion(Time.unscaledTime, previousLat != lat || previousLon != lon);
        UpdateProjection();
        bool previousLabels=showMarkers;
        // The budget decides label visibility, based partly on whether the view is moving. A
        // rebuild is requested when the overlay is dirty or labels have just reappeared.
        showMarkers=overlayBudget.LabelsVisible(Time.unscaledTime, dragging || previousLat != lat || previousLon != lon);
        if(overlayBudget.RefreshOverlay(Time.unscaledTime, showMarkers && hasTexture, overlayDirty||(!previousLabels&&showMarkers))) RebuildMarkerOverlay();
    }

    private void UpdateProjection()
    {
        // Skips the work when there is no terrain yet, no material, or the budget says a
        // projection is not due.
        if(!hasTexture || projection==null || !workBudget.ProjectionDue(Time.unscaledTimeAsDouble)) return;
        int size=workBudget.ProjectionSize(Time.unscaledTime, GlobeRect().width);
        bool interactive=workBudget.IsInteracting(Time.unscaledTime);
        // Two cached targets are kept, one for interactive frames and one for detail. Each is
        // recreated only when the budget asks for a different size.
        RenderTexture target=interactive?interactionProjection:detailProjection;
        if(target==null || target.width!=size)
        {
            ReleaseProjection(target);
            target=new RenderTexture(size,size,0,RenderTextureFormat.ARGB32){name="GlobeProjectionCache",filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};
            target.Create();
            if(interactive) interactionProjection=target; else detailProjection=target;
            ProjectionTextureCreates++;
        }
        // Switching to the other target invalidates the cached view, because that target holds an
        // older image.
        if(projected!=target) { projected=target; projectedLat=double.NaN; }
        // An unchanged view needs no redraw.
        if(lat==projectedLat&&lon==projectedLon) return;
        long gpuBegin=FrameTrace.Begin();
        Basis(lat,lon,out var center,out var right,out var up);
        projection.SetVector("_Center",new Vector4((float)center.X,(float)center.Y,(float)center.Z,0));
        projection.SetVector("_Right",new Vector4((float)right.X,(float)right.Y,(float)right.Z,0));
        projection.SetVector("_Up",new Vector4((float)up.X,(float)up.Y,(float)up.Z,0));
        Graphics.Blit(ground,projected,projection);
        // Measures CPU time spent setting the uniforms and issuing the blit, not GPU execution
        // time.
        LastProjectionSubmitMs=(Stopwatch.GetTimestamp()-gpuBegin)*1000.0/Stopwatch.Frequency;
        ProjectionDraws++;
        projectedLat=lat; projectedLon=lon;
        // Markers must be placed against the newly drawn view.
        overlayDirty=true;
        workBudget.RecordProjection(Time.unscaledTimeAsDouble);
    }
    private static void ReleaseProjection(RenderTexture texture)
    {
        if(texture==null) return;
        texture.Release(); Destroy(texture);
    }
    private Rect GlobeRect()
    {
        // The largest square that fits the window after 16 px of width and 76 px of height are
        // reserved, and at least 1. For a 600x500 window, min(584,424) gives 424.
        float size=Mathf.Max(1,Mathf.Min(window.width-16f,window.height-76f));
        return new Rect(window.center.x-size/2f,window.y+28f,size,size);
    }
    private bool InsideGlobe(Vector2 mouse)
    {
        Rect g=GlobeRect();
        // Input.mousePosition counts y from the bottom and GUI counts from the top, so y is
        // flipped with Screen.height.
        Vector2 p=new Vector2(mouse.x-g.center.x,Screen.height-mouse.y-g.center.y);
        return p.sqrMagnitude<=g.width*g.width/4;
    }
    private bool TryPick(Vector2 mouse,out double pickLat,out double pickLon)
    {
        pickLat=pickLon=0;
        if(!hasTexture) return false;
        Rect g=GlobeRect();
        // Maps the mouse into unit-disc coordinates with x to the right and y up. r is the squared
        // distance from the centre, and r>1 means outside the globe.
        double x=(mouse.x-g.center.x)/(g.width/2),y=(Screen.height-mouse.y-g.center.y)/(-g.height/2),r=x*x+y*y;
        if(r>1) return false;
        // Uses the view the displayed texture was drawn for, so the pick matches the screen even
        // if lat and lon have moved since.
        Basis(projected!=null ? projectedLat : lat, projected != null ? projectedLon : lon,out Vec3d center,out Vec3d right,out Vec3d up);
        // Lifts the disc point onto the front hemisphere: world = center*z + right*x + up*y. A
        // click at the exact centre gives world=center, which returns the view centre.
        double z=Math.Sqrt(1-r);
        double wx=center.X*z+right.X*x+up.X*y,
            wy=center.Y*z+right.Y*x+up.Y*y,
            wz=center.Z*z+right.Z*x+up.Z*y;
        // The clamp keeps rounding error above 1 out of Asin. Atan2(wx,wz) inverts the longitude
        // formula used in Basis.
        pickLat=Math.Asin(Math.Max(-1,Math.Min(1,wy)));
        pickLon=Math.Atan2(wx,wz);
        return true;
    }
    /// <summary>
    /// Orthographically projects a world position's direction into GUI coordinates with y pointing
    /// down. It returns false when the point lies on the far hemisphere.
    /// </summary>
    private static bool Project(double lat,double lon,Vector3 world,Rect g,out Vector2 screen)
    {
        Basis(lat,lon,out Vec3d center,out Vec3d right,out Vec3d up);
        Vector3 n=world.normalized;
        double z=n.x*center.X+n.y*center.Y+n.z*center.Z;
        double x=n.x*right.X+n.y*right.Y+n.z*right.Z;
        double y=n.x*up.X+n.y*up.Y+n.z*up.Z;
        screen=new Vector2((float)(g.center.x+x*g.width/2),(float)(g.center.y-y*g.height/2));
        return z>0;
    }
    private void OnGUI()
    {
        if(!Visible) return;
        // Defaults to 64%x76% of the screen at an offset of 18%,12%, with a minimum size of
        // 360x360.
        window=ClientWindowLayout.Apply(WindowId,new Rect(Screen.width*.18f,Screen.height*.12f,Screen.width*.64f,Screen.height*.76f),new Vector2(360,360));
        UiTheme.DrawPanel(window,UiTheme.PanelBackground,true);
        GUI.Label(new Rect(window.x+8,window.y,window.width-48,22),Localization.Ui("globe_title"));
        if(GUI.Button(new Rect(window.xMax-28,window.y+2,24,20),"×")) { Close(); return; }
        ClientWindowLayout.DrawGrip(window);
        // The work budget may skip drawing the globe for this GUI event, though the frame and
        // title are already drawn.
        if(!workBudget.TryRepaint(Time.frameCount,Event.current.type==EventType.Repaint)) return;
        long frame=FrameTrace.Begin();
        try { DrawGlobe(); }
        finally { FrameTrace.End(9, frame); }
    }

    private void DrawGlobe()
    {
        // Styles are built lazily because GUI.skin is only usable inside OnGUI.
        if(hintStyle==null){hintStyle=new GUIStyle(GUI.skin.label){fontSize=14,wordWrap=true,alignment=TextAnchor.MiddleCenter,normal={textColor=NeonGreen}};markerStyle=new GUIStyle(GUI.skin.label){fontSize=13,richText=false,normal={textColor=Color.white}};}
        Rect g=GlobeRect();
        if(projected!=null&&Event.current.type==EventType.Repaint) GUI.DrawTexture(g,projected,ScaleMode.StretchToFill,true);
        if(showMarkers && hasTexture)
        {
            GUI.DrawTexture(g,markerOverlay,ScaleMode.StretchToFill,true);
            GUI.BeginGroup(g);
            // Label positions are 0..1 fractions of the globe. x is clamped so a 220 px label
            // stays within the globe's width.
            foreach(var label in markerLabels) GUI.Label(new Rect(Mathf.Clamp(label.Position.x*g.width+8,0,Mathf.Max(0,g.width-220)),label.Position.y*g.height-10,220,22),label.Name,markerStyle);
            GUI.EndGroup();
        }
        // The player dot is a black 11 px disc under a green 8 px disc, and it is drawn only when
        // the player is on the visible side.
        if(Character!=null&&Character.Motor!=null) { var p=FloatingOrigin.ToWorldVector3(Character.Motor.TransientPosition); if(Project(projected!=null ? projectedLat : lat,projected!=null ? projectedLon : lon,p,g,out var screen)){ Dot(screen,11,Color.black); Dot(screen,8,NeonGreen);} }
        GUI.Label(new Rect(window.x+8,window.yMax-44,window.width-24,40),string.Format(Localization.Ui("globe_window_hint"),ToggleKey),hintStyle);
        // Status text in order of priority: an error other than "preparing" shows failed, no
        // terrain shows loading, more than 4 s without a reply shows stale, and otherwise nothing
        // is shown.
        string status=!string.IsNullOrEmpty(snapshot.Error)&&snapshot.Error!="preparing"?Localization.Ui("globe_failed"):!hasTexture?Localization.Ui("globe_loading"):Time.unscaledTime-lastReply>4f?Localization.Ui("globe_stale"):"";
        if(status.Length>0) GUI.Label(new Rect(g.x,g.y,g.width,26),status,hintStyle);
    }
    private void RebuildMarkerOverlay()
    {
        long start=Stopwatch.GetTimestamp();
        Array.Clear(overlayPixels, 0, overlayPixels.Length);
        markerLabels.Clear();
        Rect g=new Rect(0,0,512,512);
        // Uses the same view as the projected texture, so dots line up with the terrain under
        // them.
        double viewLat=projected!=null ? projectedLat : lat, viewLon=projected!=null ? projectedLon : lon;
        Basis(viewLat,viewLon,out var center,out var right,out var up);
        foreach(var m in snapshot.Markers)
        {
            Vector3 n=new Vector3((float)m.X,(float)m.Y,(float)m.Z).normalized;
            // A non-positive dot product with center means the marker is on the far side.
            if(n.x*center.X+n.y*center.Y+n.z*center.Z<=0) continue;
            // x and y are 0..1 fractions with y pointing down, matching the GUI label layout.
            float x=(float)(.5+(n.x*right.X+n.y*right.Y+n.z*right.Z)*.5),
                y=(float)(.5-(n.x*up.X+n.y*up.Y+n.z*up.Z)*.5);
            int baseX=Mathf.RoundToInt(x*(g.width-1)),
                baseY=Mathf.RoundToInt((1-y)*(g.height-1));
            int radius=m.Settlement?3:2;
            Color32 color=m.Settlement?Color.yellow:Color.white;
            // Stamps a filled disc: radius 3 in yellow for settlements, radius 2 in white
            // otherwise. Pixels outside the 512 square are skipped.
            for(int dy=-radius;dy<=radius;dy++) for(int dx=-radius;dx<=radius;dx++)
            {
                int px=baseX+dx, py=baseY+dy;
                if(dx*dx+dy*dy<=radius*radius&&px>=0&&px<512&&py>=0&&py<512) overlayPixels[py*512+px]=color;
            }
            // Labels are capped at 64, but every visible marker still gets a dot.
            if(markerLabels.Count<64) markerLabels.Add(new MarkerLabel{Position=new Vector2(x,y),Name=m.Name});
        }
        markerOverlay.SetPixels32(overlayPixels);
        markerOverlay.Apply(false,false);
        overlayDirty = false;
        MarkerOverlayBuilds++;
        LastMarkerOverlayBuildMs=(Stopwatch.GetTimestamp()-start)*1000.0/Stopwatch.Frequency;
    }
    /// <summary>
    /// A corner radius of half the size turns the tinted square into a round dot.
    /// </summary>
    private void Dot(Vector2 p,float size,Color color) => GUI.DrawTexture(new Rect(p.x-size/2,p.y-size/2,size,size),pixel,ScaleMode.StretchToFill,false,0,color,0,size/2);

    private struct MarkerLabel { public Vector2 Position; public string Name; }
}
