/*
 * Offers settlement actions for the current targeting focus, sends them as chat commands, and
 * tracks the server's settlement replies. Recruit goes to non-player NPCs whose id is a Guid;
 * found, fuel, status and add-centre go to campfire entities. Static tables of known settlements
 * and campfires already used as centres sit behind one lock. They are cleared whenever the
 * building session generation changes. One lazily created component drains queued recruit replies
 * in Update and shows an IMGUI list, either to pick the settlement that gets a centre or to pick
 * where a resident is recruited to.
 */
using Newtonsoft.Json.Linq;
using forever.Goap.Protocol;
using System;
using System.Collections.Generic;
using UnityEngine;
using forever.UnityLogger;

public sealed class SettlementPanel : MonoBehaviour
{
    /// <summary>
    /// Asset key that marks a focused entity as a campfire for the settlement actions.
    /// </summary>
    public const string CampfireAsset = "designer_campfire";
    /// <summary>
    /// Within this many unscaled seconds, a repeated command for the same target reuses its request
    /// id.
    /// </summary>
    private const float RepeatSeconds = 5f;

    /// <summary>
    /// Guards incoming, settlements, centres, knownGeneration and lastCentreTarget.
    /// </summary>
    private static readonly object gate = new object();
    /// <summary>
    /// Reply dictionaries queued by Observe and emptied by Update on each frame.
    /// </summary>
    private static readonly List<Dictionary<string, string>> incoming = new List<Dictionary<string, string>>();
    /// <summary>
    /// Maps a request target string to the id issued for it and the unscaled time it was issued.
    /// </summary>
    private static readonly Dictionary<string, KeyValuePair<Guid, float>> recent = new Dictionary<string, KeyValuePair<Guid, float>>();
    /// <summary>
    /// Settlement id to display name; the raw id is stored when the reply carries no name.
    /// </summary>
    private static readonly Dictionary<Guid, string> settlements = new Dictionary<Guid, string>();
    /// <summary>
    /// Campfires already recorded as a centre; add-centre is not offered for these.
    /// </summary>
    private static readonly HashSet<Guid> centres = new HashSet<Guid>();
    /// <summary>
    /// Starts at -1, so the first ResetIfNewSession clears the tables unless the generation is also
    /// -1.
    /// </summary>
    private static long knownGeneration = -1L;
    /// <summary>
    /// Campfire from the last found or add-centre command; the next founded or centre reply adds it
    /// to centres.
    /// </summary>
    private static Guid lastCentreTarget;
    private static SettlementPanel instance;

    private readonly List<Dictionary<string, string>> choices = new List<Dictionary<string, string>>();
    /// <summary>
    /// Recruit-choice rows held here until a recruit-choose reply moves them into choices.
    /// </summary>
    private readonly List<Dictionary<string, string>> pending = new List<Dictionary<string, string>>();
    private Rect rect = new Rect(80f, 80f, 420f, 320f);
    /// <summary>
    /// Non-empty only while the window is picking a settlement for this campfire.
    /// </summary>
    private Guid centreCampfire;
    private string resident;
    private string request;
    private bool open;

    public static bool IsOpen => instance != null && instance.open;

    /// <summary>
    /// True for the five action names that TryExecute handles.
    /// </summary>
    public static bool IsExplicitOnly(string action) =>
        action == "found_settlement" || action == "settlement_fuel" ||
        action == "settlement_status" || action == "recruit" ||
        action == "settlement_add_centre";

    public static void AddActions(TargetingOverlay.Focus focus, List<string> result)
    {
        Guid npcId;
        if (focus.Kind == TargetingOverlay.FocusKind.Npc && focus.Npc != null &&
            !focus.Npc.IsPlayer && Guid.TryParse(focus.Npc.Id, out npcId))
            result.Add("recruit");
        if (focus.Kind == TargetingOverlay.FocusKind.Entity && focus.Entity != null &&
            focus.Entity.AssetKey == CampfireAsset)
        {
            result.Add("found_settlement");
            result.Add("settlement_fuel");
            result.Add("settlement_status");
            if (CanAddCentre(focus.Entity.Id)) result.Add("settlement_add_centre");
        }
    }

    /// <summary>
    /// Returns false for unknown actions, and for add-centre when no settlement is known. Found,
    /// fuel and recruit append an id from Request, so a repeat within five seconds resends the same
    /// id.
    /// </summary>
    public static bool TryExecute(TargetingOverlay.Focus focus, string action)
    {
        switch (action)
        {
            case "recruit":
                Send("/recruit " + focus.Npc.Id + " " + Request("recruit:" + focus.Npc.Id));
                break;
            case "found_settlement":
                // Set before sending so the founded reply marks this campfire as a centre.
                lock (gate) lastCentreTarget = focus.Entity.Id;
                Send("/settlement found " + focus.Entity.Id.ToString("D") + " " +
                     Request("found:" + focus.Entity.Id));
                break;
            case "settlement_fuel":
                Send("/settlement fuel " + focus.Entity.Id.ToString("D") + " 1 " +
                     Request("fuel:" + focus.Entity.Id));
                break;
            case "settlement_status":
                Send("/settlement status");
                break;
            case "settlement_add_centre":
                List<KeyValuePair<Guid, string>> known = KnownSettlements();
                if (known.Count == 0) return false;
                lock (gate) lastCentreTarget = focus.Entity.Id;
                EnsureInstance();
                // With exactly one known settlement the command goes out at once; with more, the
                // window lists them sorted by name.
                if (known.Count == 1) SendCentre(known[0].Key, focus.Entity.Id);
                else instance.OpenCentreChoice(focus.Entity.Id, known);
                return true;
            default:
                return false;
        }
        // Makes sure a component exists, so Update runs and can show recruit choices the server
        // sends back.
        EnsureInstance();
        return true;
    }

    /// <summary>
    /// The five settlement keys update the tables; the two recruit keys are tagged and queued; all
    /// other replies are ignored.
    /// </summary>
    public static void Observe(string message)
    {
        string key;
        Dictionary<string, string> values;
        if (!ServerReplyKeys.TryParse(message, out key, out values)) return;
        if (key == "settlement_founded" || key == "settlement_status" || key == "settlement_none" ||
            key == "settlement_centre_added" || key == "settlement_centre_taken")
        {
            lock (gate)
            {
                ResetIfNewSession();
                // Clears both tables but leaves lastCentreTarget as it is.
                if (key == "settlement_none") { settlements.Clear(); centres.Clear(); return; }
                string rawId;
                Guid id;
                if (values.TryGetValue("settlement", out rawId) &&
                    Guid.TryParse(rawId, out id) && id != Guid.Empty)
                {
                    string name;
                    settlements[id] = values.TryGetValue("name", out name) ? name : rawId;
                }
                // Founded, centre_added and centre_taken all use up lastCentreTarget; status
                // replies do not.
                if (key != "settlement_status" && lastCentreTarget != Guid.Empty)
                {
                    centres.Add(lastCentreTarget);
                    lastCentreTarget = Guid.Empty;
                }
            }
            return;
        }
        if (key != "settlement_recruit_choice" && key != "settlement_recruit_choose") return;
        // Changes the parsed dictionary in place so Update can tell a choose reply from a choice
        // row.
        values["__key"] = key;
        lock (gate) incoming.Add(values);
    }

    /// <summary>
    /// Callers must hold gate.
    /// </summary>
    private static void ResetIfNewSession()
    {
        long generation = ClientLogin.BuildingSessionGeneration;
        if (generation == knownGeneration) return;
        knownGeneration = generation;
        settlements.Clear();
        centres.Clear();
        lastCentreTarget = Guid.Empty;
    }

    private static bool CanAddCentre(Guid campfire)
    {
        lock (gate)
        {
            ResetIfNewSession();
            return settlements.Count > 0 && !centres.Contains(campfire);
        }
    }

    private static List<KeyValuePair<Guid, string>> KnownSettlements()
    {
        lock (gate)
        {
            ResetIfNewSession();
            var known = new List<KeyValuePair<Guid, string>>(settlements);
            // Ordinal sort by name, so for example "Zeta" comes before "alpha".
            known.Sort(delegate(KeyValuePair<Guid, string> a, KeyValuePair<Guid, string> b) { return string.CompareOrdinal(a.Value, b.Value); });
            return known;
        }
    }

    private static void SendCentre(Guid settlement, Guid campfire)
    {
        // The request target holds both ids, so the same campfire sent to different settlements
        // gets separate ids.
        Send("/settlement centre " + settlement.ToString("D") + " " + campfire.ToString("D") + " " +
             Request("centre:" + settlement + ":" + campfire));
    }

    private void OpenCentreChoice(Guid campfire, List<KeyValuePair<Guid, string>> known)
    {
        // Close comes first because it clears choices and Open does nothing while the window is
        // already open.
        Close();
        choices.Clear();
        foreach (var item in known) choices.Add(new Dictionary<string, string>
        { ["settlement"] = item.Key.ToString("D"), ["name"] = item.Value });
        centreCampfire = campfire;
        Open();
    }

    /// <summary>
    /// The issue time is not refreshed on reuse. An id made at t=10 is returned at t=13, and a new
    /// one is made at t=16.
    /// </summary>
    private static string Request(string target)
    {
        float now = Time.unscaledTime;
        KeyValuePair<Guid, float> old;
        if (recent.TryGetValue(target, out old) && now - old.Value < RepeatSeconds) return old.Key.ToString("D");
        var id = Guid.NewGuid();
        recent[target] = new KeyValuePair<Guid, float>(id, now);
        return id.ToString("D");
    }

    /// <summary>
    /// Returns the latest id for the target whatever its age, or "" if none was issued.
    /// </summary>
    internal static string AutomationRequestId(string target)
    {
        KeyValuePair<Guid, float> old;
        return recent.TryGetValue(target, out old) ? old.Key.ToString("D") : "";
    }

    private static void Send(string command) => GameClient.SendChatBroadcast(command);

    private static void EnsureInstance()
    {
        if (instance != null) return;
        var console = new GameObject("SettlementPanel");
        // AddComponent runs Awake, which stores the new component as instance.
        instance = console.AddComponent<SettlementPanel>();
    }

    /// <summary>
    /// Only the first component becomes instance.
    /// </summary>
    private void Awake() { if (instance == null) instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Each recruit-choice row goes into pending. A choose reply moves pending into choices,
    /// records resident and request, leaves centre mode and opens the window. Rows that arrive
    /// after it in the same batch start a new pending list.
    /// </summary>
    private void Update()
    {
        lock (gate)
        {
            foreach (var values in incoming)
            {
                if (values["__key"] != "settlement_recruit_choose") { pending.Add(values); continue; }
                choices.Clear();
                choices.AddRange(pending);
                pending.Clear();
                centreCampfire = Guid.Empty;
                values.TryGetValue("resident", out resident);
                values.TryGetValue("request", out request);
                Open();
            }
            incoming.Clear();
        }
        if (open && Input.GetKeyDown(KeyCode.Escape)) Close();
    }

    private void Open()
    {
        // A choose reply with no preceding choice rows does not open the window.
        if (open || choices.Count == 0) return;
        ClientInputFocus.PrepareModalSwitch(true);
        open = true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>
    /// Resets every choice field, so a later Open needs fresh rows.
    /// </summary>
    private void Close()
    {
        if (!open) return;
        open = false;
        choices.Clear();
        resident = request = null;
        centreCampfire = Guid.Empty;
        ClientWindowLayout.Release("settlement_choice");
        ClientInputFocus.ConsumeGameplayFrame();
        ClientInputFocus.RestoreCursor(CursorLockMode.Locked, false);
    }

    private void OnGUI()
    {
        if (!open) return;
        rect = ClientWindowLayout.Apply("settlement_choice", rect,
            new UnityEngine.Vector2(320f, 200f));
        GUI.Box(rect, Localization.Ui("settlement_choose_title"));
        GUILayout.BeginArea(new Rect(rect.x + 10, rect.y + 28, rect.width - 20, rect.height - 38));
        bool centre = centreCampfire != Guid.Empty;
        GUILayout.Label(Localization.Ui(centre ? "settlement_choose_centre_hint" : "settlement_choose_hint"));
        // Iterates a copy because Close clears choices during the loop; each branch breaks right
        // after closing.
        foreach (var choice in choices.ToArray())
        {
            string settlement; choice.TryGetValue("settlement", out settlement);
            // Copies the row without the internal tag before it is rendered.
            var labels = new Dictionary<string, string>(choice); labels.Remove("__key");
            string name;
            string label = centre
                ? (labels.TryGetValue("name", out name) ? name : settlement)
                : ServerReplyKeys.Render("settlement_recruit_choice", labels, Localization.Lookup) ?? settlement;
            if (centre && GUILayout.Button(label, GUILayout.MinHeight(28)))
            {
                Guid selected;
                if (Guid.TryParse(settlement, out selected)) SendCentre(selected, centreCampfire);
                Close();
                break;
            }
            // Sends only when resident, request and settlement are all set; otherwise the click
            // does nothing and the window stays open.
            if (!centre && GUILayout.Button(label, GUILayout.MinHeight(28)) &&
                resident != null && request != null && settlement != null)
            {
                Send("/recruit " + resident + " " + request + " " + settlement);
                Close();
                break;
            }
        }
        if (GUILayout.Button(Localization.Ui("settlement_choose_close"))) Close();
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(rect);
    }
}
