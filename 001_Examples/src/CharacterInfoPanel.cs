/*
 * Shows a periodically rebuilt text report about the local character and the closest nearby NPC in
 * a scrollable IMGUI panel. Update toggles the panel on the bound key and, while it is open,
 * rebuilds the text at most every half second of unscaled time. OnGUI only draws the cached
 * string, and only in the Play game state. Describe fills one shared StringBuilder through the
 * Heading, Line and NotImplemented helpers: first the own character, then the nearest resident,
 * enriched from the latest inspect packet when it is fresh enough.
 */
using System;
using System.Globalization;
using System.Text;
using forever.Goap.Protocol;
using KinematicCharacterController.Examples;
using UnityEngine;

// A developer diagnostic listing what the client knows about the player's
// character and the nearest resident. Facts the client has no data for are
// listed as "not implemented" rather than calculated or guessed locally.
// The panel is read-only and writes nothing.
public sealed class CharacterInfoPanel : MonoBehaviour
{
    /// <summary>
    /// Measured in unscaled time, so a zero timeScale does not stop the refreshes.
    /// </summary>
    private const float RefreshSeconds = 0.5f;
    /// <summary>
    /// An inspect packet older than this many seconds is ignored.
    /// </summary>
    private const float InspectStaleSeconds = 5f;
    /// <summary>
    /// Search radius in metres, also inserted into the no_resident message.
    /// </summary>
    private const float NpcRadius = 15f;
    private const string Window = "character_info";

    /// <summary>
    /// When this is null, territory and site counts are skipped and no resident is reported.
    /// </summary>
    public ExampleCharacterController Character;

    // Consulted live, so a rebound key applies on the next frame.
    public static KeyCode ToggleKey => KeyBindings.Get("characterInfo");
    public static bool IsOpen { get; private set; }

    private float nextRefresh;
    private string text = "";
    private Vector2 scroll;
    private readonly StringBuilder sb = new StringBuilder(1024);

    private void Update()
    {
        KeyCode key = ToggleKey;
        // The key only toggles when no keyboard modal is open, the shortcut is allowed and the
        // designer panel is not editing text, so typing the key into a field does not flip the
        // panel.
        if (ClientFunctionKeys.GetKeyDown(key) &&
            !ClientInputFocus.HasKeyboardModal &&
            ClientInputFocus.CanUseShortcut(key) &&
            !DesignerBuildPanel.IsEditingText)
        {
            IsOpen = !IsOpen;
            // Zeroing the timer makes the next check rebuild at once instead of showing stale
            // text.
            nextRefresh = 0f;
        }
        // A closed panel does no work, and the old text is kept until the next refresh.
        if (!IsOpen || Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + RefreshSeconds;
        text = Describe();
    }

    /// <summary>
    /// Disabling the component clears the static flag, so it never reports an open panel that
    /// nothing is running.
    /// </summary>
    private void OnDisable() => IsOpen = false;

    private void OnGUI()
    {
        // Outside Play nothing is drawn, although Update keeps rebuilding the text while IsOpen is
        // set.
        if (!IsOpen || UnitySceneManager.GameState != ForeverGameState.Play) return;
        float width = Mathf.Min(420f, Screen.width - 24f);
        // On a 1920x1080 screen this places a 420 by 560 panel at x 1488, y 48; on a screen 600
        // pixels tall the height drops to 504.
        Rect area = new Rect(Screen.width - width - 12f, 48f, width, Mathf.Min(560f, Screen.height - 96f));
        ClientWindowLayout.MarkArea(Window, area);
        UiTheme.BeginPanel(area);
        GUILayout.Label(L("title"));
        scroll = GUILayout.BeginScrollView(scroll);
        GUILayout.Label(text);
        GUILayout.EndScrollView();
        GUILayout.Label(string.Format(CultureInfo.InvariantCulture, L("hint"), ToggleKey));
        GUILayout.EndArea();
    }

    private string Describe()
    {
        sb.Clear();
        // A null position flows into both sections and makes each skip its location-based rows.
        Vector3? position = Character != null ? (Vector3?)Character.transform.position : null;
        DescribeOwn(position);
        sb.Append('\n');
        DescribeNearestResident(position);
        return sb.ToString();
    }

    private void DescribeOwn(Vector3? position)
    {
        Heading("own_character");
        Line("name", Known(GameClient.LocalCharacterName));
        Line("character_id", Known(NetEntityUpdateHandler.LocalCharacterId));
        if (position.HasValue)
        {
            SettlementView area = GoapClientView.TerritoryAt(position.Value);
            Line("territory", area != null ? Known(area.Name) : L("no_territory"));
            Line("own_sites", OwnSites(position.Value));
        }
        // Membership is always reported as not implemented, whatever the position.
        NotImplemented("settlement_membership");

        Heading("needs");
        foreach (string key in new[] { "need_food", "need_water", "need_sleep", "need_warmth", "need_social" })
            NotImplemented(key);

        DescribeUnimplementedCapabilities();
    }

    private void DescribeNearestResident(Vector3? position)
    {
        Heading("nearest_resident");
        // Without a character, or with no NPC within the radius, only the no_resident line is
        // written.
        if (!position.HasValue || !TryNearestResident(position.Value, out NetEntityUpdateHandler.RemoteEntity nearest, out float distance))
        {
            sb.Append(string.Format(CultureInfo.InvariantCulture, L("no_resident"), NpcRadius)).Append('\n');
            return;
        }
        Line("name", Known(nearest.Name));
        Line("distance", distance.ToString("0", CultureInfo.InvariantCulture) + " m");

        // Enrichment from the latest resident inspection. A row can be
        // absent when the inspection is older than its freshness window.
        if (!TryInspect(nearest.Id, out ResidentInspect resident))
        {
            sb.Append(L("details_unavailable")).Append('\n');
            return;
        }
        Line("settlement", Known(resident.Settlement));
        // An empty job id shows as none.
        Line("job", string.IsNullOrEmpty(resident.JobId) ? L("none") : Localization.Job(resident.JobId));
        // Sleeping overrides the reported activity.
        Line("activity", resident.Sleeping ? Localization.Ui("sleeps") : Known(Localization.Activity(resident.Activity)));
        // A negative age is treated as unknown and the line is left out; otherwise the age is
        // floored, so 12.9 shows as 12.
        if (resident.EquivalentAgeYears >= 0f)
            Line("age_years", Math.Floor(resident.EquivalentAgeYears).ToString("0", CultureInfo.InvariantCulture));
        if (resident.IsChild) Line("life_stage", Localization.Ui("child"));
        Line("home", resident.HasHome ? L("yes") : L("no"));
        // The partner name is preferred; without one, the id is written as 32 hex digits in the
        // "N" format.
        Line("partner", !resident.HasPartner ? L("none") : (!string.IsNullOrWhiteSpace(resident.PartnerName) ? resident.PartnerName : resident.PartnerId.ToString("N")));
        // Hunger is its own field, energy travels with sleep.
        Heading("needs");
        Line("need_food", L("hunger") + " " + Pct(resident.Hunger));
        NotImplemented("need_water");
        Line("need_sleep", L("energy") + " " + Pct(resident.Energy) + (resident.Sleeping ? " · " + Localization.Ui("sleeps") : ""));
        NotImplemented("need_warmth");
        NotImplemented("need_social");
        DescribeUnimplementedCapabilities();
    }

    private void DescribeUnimplementedCapabilities()
    {
        Heading("capabilities");
        foreach (string key in new[] { "properties", "theory", "theory_queue", "techniques", "practice", "knowledge_sources", "work_effects" })
            NotImplemented(key);
    }

    // A site is the player's own when its owner id matches, or, lacking ids,
    // when its owner name matches; completed and unfinished sites are counted apart.
    private string OwnSites(Vector3 position)
    {
        // If the id does not parse, ownId stays Guid.Empty, which forces the name comparison
        // below.
        string own = GameClient.LocalCharacterName;
        System.Guid.TryParse(NetEntityUpdateHandler.LocalCharacterId, out System.Guid ownId);
        int completed = 0, building = 0;
        GoapClientView.TryFindBuilding(position, target =>
        {
            // Ids decide only when both sides have one; otherwise a case-insensitive name match
            // counts, so a site owned by "Ann" matches a player named "ann".
            bool mine = (ownId != System.Guid.Empty && target.OwnerId != System.Guid.Empty)
                ? target.OwnerId == ownId
                : !string.IsNullOrEmpty(own) && string.Equals(target.OwnerPlayer, own, StringComparison.OrdinalIgnoreCase);
            if (mine) { if (target.Completed) completed++; else building++; }
            // The callback only counts; it returns false for every site and the found result is
            // discarded.
            return false;
        }, out _);
        return string.Format(CultureInfo.InvariantCulture, L("own_sites_value"), completed, building);
    }

    private static bool TryNearestResident(Vector3 position, out NetEntityUpdateHandler.RemoteEntity nearest, out float distance)
    {
        nearest = default(NetEntityUpdateHandler.RemoteEntity);
        distance = float.MaxValue;
        foreach (NetEntityUpdateHandler.RemoteEntity e in NetEntityUpdateHandler.Npcs())
        {
            float current = Vector3.Distance(position, e.Position);
            // NaN distances are skipped, and the strict comparison keeps the first of two NPCs at
            // equal distance.
            if (float.IsNaN(current) || current > NpcRadius || current >= distance) continue;
            nearest = e;
            distance = current;
        }
        // distance stays at float.MaxValue when no NPC qualified, which makes the result false.
        return distance <= NpcRadius;
    }

    private static bool TryInspect(string npcId, out ResidentInspect resident)
    {
        resident = null;
        GoapInspectPacket inspect = GoapClientView.Inspect;
        // Fails when there is no packet, when the id is not a Guid, or when the packet is more
        // than five seconds old.
        if (inspect == null || !System.Guid.TryParse(npcId, out System.Guid id) ||
            Time.unscaledTime - GoapClientView.InspectReceivedAt > InspectStaleSeconds) return false;
        foreach (ResidentInspect r in inspect.Residents) if (r.Id == id) { resident = r; return true; }
        return false;
    }

    private void Heading(string key) => sb.Append("— ").Append(L(key)).Append(" —\n");
    private void Line(string key, string value) => sb.Append(L(key)).Append(": ").Append(value).Append('\n');
    private void NotImplemented(string key) => Line(key, L("not_implemented"));
    private static string Known(string value) => string.IsNullOrWhiteSpace(value) ? L("unknown") : value;
    /// <summary>
    /// The value is clamped to 0 to 1 before rounding, so 0.456 shows as 46% and 1.3 as 100%.
    /// </summary>
    private static string Pct(float v) => Mathf.RoundToInt(Mathf.Clamp01(v) * 100f).ToString(CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// Every key gets the "character_info." prefix, so L("title") looks up "character_info.title".
    /// </summary>
    private static string L(string key) => Localization.Ui("character_info." + key);
}
