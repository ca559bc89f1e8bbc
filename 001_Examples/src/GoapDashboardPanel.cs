/*
 * Toggles a GOAP counters window with its key binding. While the window is visible, the text is
 * rebuilt from GoapClientView.Dashboard at most every half second. The text is left empty when
 * there is no dashboard, the ui.goap permission is missing, or the last dashboard is at least ten
 * seconds old. OnGUI draws nothing while the text is empty.
 */
using System;
using System.Globalization;
using System.Linq;
using forever.Goap.Protocol;
using UnityEngine;

/// <summary>Dashboard for GOAP host/server/world counters.</summary>
public partial class GoapDashboardPanel : MonoBehaviour
{
    public bool Visible;
    private const float StaleSeconds = 10f;
    private const float RefreshSeconds = 0.5f;
    private string text = "";
    private Vector2 scroll;
    private GUIStyle style;
    private float nextRefresh;
    private static readonly string[] HostKeys=new[]{"tick_ms","settlements","residents","units","units_unassigned","intents_accepted","intents_rejected","reassignments","saves","save_errors","save_ms","store_loaded","world:path_requests","world:path_failures","world:resource_requests","world:resource_misses","world:harvests","world:harvest_failures","world:footprints_cleared","server:resident_proxies","server:building_objects"};
    public static KeyCode ToggleKey=>KeyBindings.Get("goapDashboard");
    private void Update()
    {
        if(ClientFunctionKeys.GetKeyDown(ToggleKey)) Visible=!Visible;
        if(!Visible||Time.unscaledTime<nextRefresh)return;
        nextRefresh=Time.unscaledTime+RefreshSeconds;
        var d=GoapClientView.Dashboard;
        // The age is measured against DashboardReceivedAt, so a dashboard that stops updating
        // clears the panel after StaleSeconds.
        text=d!=null&&ClientPermissions.Has("ui.goap")&&Time.unscaledTime-GoapClientView.DashboardReceivedAt<StaleSeconds?Describe(d):"";
    }
    /// <summary>
    /// Values within 1e-9 of a whole number print with no decimals, and others print with up to
    /// two. For example, 3.0 gives "3" and 2.456 gives "2.46", in the invariant culture.
    /// </summary>
    private static string F(double v)=>v.ToString(Math.Abs(v-Math.Round(v))<1e-9?"0":"0.##",CultureInfo.InvariantCulture);
    private void OnGUI()
    {
        if(!Visible||text.Length==0)return;
        if(style==null)style=new GUIStyle(GUI.skin.box){alignment=TextAnchor.UpperLeft,fontSize=12,richText=false,wordWrap=false};
        var rect=ClientWindowLayout.Apply("goapDashboard",new Rect(10,120,Mathf.Min(760,Screen.width-260),Mathf.Max(160,Screen.height-140)),new Vector2(280,180));
        var full=new GUIContent(text);var size=style.CalcSize(full);
        UiTheme.DrawPanel(rect,UiTheme.PanelBackground,true);
        GUI.Label(new Rect(rect.x+6,rect.y+2,rect.width-12,22),"GOAP");
        GUILayout.BeginArea(new Rect(rect.x,rect.y+24,rect.width,rect.height-42));
        // The scroll view is only as tall as the content plus 24 px, up to the area height. The
        // box is at least the content width plus 8 px, so long lines scroll sideways instead of
        // wrapping.
        scroll=GUILayout.BeginScrollView(scroll,GUILayout.Width(rect.width),GUILayout.Height(Mathf.Min(rect.height-42,size.y+24)));
        GUILayout.Box(full,style,GUILayout.Width(Mathf.Max(size.x+8,rect.width-24)));
        GUILayout.EndScrollView();GUILayout.EndArea();ClientWindowLayout.DrawGrip(rect);
    }
}
