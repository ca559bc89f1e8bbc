/*
 * A single menu component lists the actions possible on a targeted object, picks a default action
 * for the plain interaction key, and draws a context menu near the mouse. Available builds the
 * action list from the target's category, building rights and permissions, and DefaultAction,
 * Open, Update, OnGUI and Execute all read it. Open stores the target and an action list in the
 * one live instance. OnGUI records which button the mouse is over, and the next Update uses that
 * to save a default after the interact key is held on it for three seconds. Every run goes through
 * Execute, which checks reach and availability again before it hands the action on.
 */
using System;
using System.Collections.Generic;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using forever.Terrain.Unity;
using UnityEngine;
using DataReceivedEventArgs = forever.Networking.DataReceivedEventArgs;

public sealed class ObjectInteractionMenu : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points here; while it is null, Open
    /// does nothing and IsOpen is false.
    /// </summary>
    private static ObjectInteractionMenu instance;
    private TargetingOverlay.Focus target;
    /// <summary>
    /// Filled once by Open, while Update and OnGUI call Available again each frame to enable or
    /// reject entries that have become invalid since.
    /// </summary>
    private readonly List<string> actions = new();
    private Rect rect;
    private string category;
    /// <summary>
    /// OnGUI sets hovered on every pass; holding and heldSince track the current three-second hold,
    /// and any interruption resets holding to null.
    /// </summary>
    private string hovered, holding;
    private float heldSince;
    private bool open;

    public static bool IsOpen => instance != null && instance.open;
    public static string DiagnosticSnapshot => !IsOpen
        ? "closed"
        : "target=" + instance.target.ResourceId + ";category=" + instance.category +
          ";default=" + DefaultAction(instance.target) + ";actions=" + string.Join(",", instance.actions);

    private void Awake() { instance = this; FloatingOrigin.Shifted += OnOriginShift; }
    private void OnDestroy() { FloatingOrigin.Shifted -= OnOriginShift; Close(); if (instance == this) instance = null; }
    /// <summary>
    /// Any floating-origin shift closes the menu; the delta itself is not used.
    /// </summary>
    private void OnOriginShift(Vector3 delta) => Close();

    /// <summary>
    /// The returned key selects the category actions in Available and is also the key under which
    /// UserSettings stores a default. An empty string means no category: player NPCs, a missing
    /// entity or building, or an unlisted kind. For example, an unfinished building gives "site"
    /// and a finished one gives "worksite".
    /// </summary>
    public static string Category(TargetingOverlay.Focus focus)
    {
        switch (focus.Kind)
        {
            case TargetingOverlay.FocusKind.Npc:
                return focus.Npc != null && !focus.Npc.IsPlayer ? "npc" : "";
            case TargetingOverlay.FocusKind.Pickup:
                return "pickup";
            case TargetingOverlay.FocusKind.Vegetation:
                return "vegetation";
            case TargetingOverlay.FocusKind.Entity:
                return focus.Entity == null ? "" : focus.Entity.IsStorage ? "storage" : "entity";
            case TargetingOverlay.FocusKind.Building:
                return focus.Building == null ? "" : !focus.Building.Completed ? "site" : "worksite";
            default:
                return "";
        }
    }

    /// <summary>
    /// Order matters, because DefaultAction falls back to the first entry: category actions come
    /// first, then SettlementPanel additions, then extend, remove and building_access.
    /// </summary>
    private static List<string> Available(TargetingOverlay.Focus focus)
    {
        var actions = new List<string>();
        switch (Category(focus))
        {
            case "npc": actions.Add("talk"); break;
            case "storage": actions.Add("open"); break;
            // With building rights active, a site needs a non-empty BuildingId; without them, it
            // must be a player site, and cancel is offered only under rights.
            case "site":
                if (GoapClientView.BuildingRightsActive
                    ? focus.Building.BuildingId != Guid.Empty
                    : focus.Building.IsPlayerSite)
                { actions.Add("deliver");
                  if (GoapClientView.BuildingRightsActive) actions.Add("cancel"); }
                break;
            case "worksite":
                // Only an answer of false hides craft; any other answer offers it.
                if (CraftingPanel.HasRecipeFor(focus.Building.WorksiteId) != false) actions.Add("craft");
                break;
            case "pickup": actions.Add("pickup"); break;
            case "vegetation": actions.Add("harvest"); break;
        }
        SettlementPanel.AddActions(focus, actions);
        // A building focus with rights active and a real id gets extend, remove and
        // building_access together.
        var building = focus.Kind == TargetingOverlay.FocusKind.Building && focus.Building != null
                       && GoapClientView.BuildingRightsActive
                       && focus.Building.BuildingId != Guid.Empty;
        if (building) actions.Add("extend");
        // The two remove checks exclude each other (rights on versus off, entity versus building),
        // so remove is added at most once.
        if (focus.Kind == TargetingOverlay.FocusKind.Entity && ClientPermissions.Has("world.design")
            || (building))
            actions.Add("remove");
        if (focus.Kind == TargetingOverlay.FocusKind.Building && !GoapClientView.BuildingRightsActive &&
            ClientPermissions.Has("world.building.remove"))
            actions.Add("remove");
        if (building) actions.Add("building_access");
        return actions;
    }

    /// <summary>
    /// A stored choice wins only while it is still available. Otherwise the first action is used,
    /// unless it is remove or explicit-only, and null means no default. For example, a storage
    /// target with nothing stored yields "open", and an entity whose only action is remove yields
    /// null.
    /// </summary>
    public static string DefaultAction(TargetingOverlay.Focus focus)
    {
        var actions = Available(focus);
        var stored = UserSettings.Get("interactions", Category(focus));
        if (stored != null && actions.Contains(stored)) return stored;
        return actions.Count > 0 && actions[0] != "remove" && !SettlementPanel.IsExplicitOnly(actions[0]) ? actions[0] : null;
    }

    // Direct path for the plain interaction key. The default changes only through the hold menu.
    public static bool UseDefault(TargetingOverlay.Focus focus)
    {
        // False only when there is no default; true means Execute was called, although it may
        // still refuse with a chat warning.
        var action = DefaultAction(focus);
        if (action == null) return false;
        Execute(focus, action);
        return true;
    }

    public static void Open(TargetingOverlay.Focus focus)
    {
        if (instance == null) return;
        instance.actions.Clear();
        instance.actions.AddRange(Available(focus));
        // An empty list never opens the menu, so open states always have at least one button.
        if (instance.actions.Count == 0) { SimpleChatHandler.AddWarning(Localization.Ui("interaction_none")); return; }
        ClientInputFocus.PrepareModalSwitch(true);
        instance.target = focus;
        instance.category = Category(focus);
        instance.open = true;
        instance.hovered = instance.holding = null;
        // The y coordinate is flipped from screen space (origin at bottom) to GUI space (origin at
        // top), and both coordinates are clamped so a 300-by-300 menu stays on screen. Max(0, …)
        // keeps the clamp range valid on screens smaller than 300.
        instance.rect = new Rect(
            Mathf.Clamp(Input.mousePosition.x, 0, Mathf.Max(0, Screen.width - 300)),
            Mathf.Clamp(Screen.height - Input.mousePosition.y, 0, Mathf.Max(0, Screen.height - 300)),
            300, 300);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    public static void Close()
    {
        // Returns early when already closed, so OnDestroy and origin shifts can call it at any
        // time. The target is left set, which lets OnGUI call Execute right after Close.
        if (!IsOpen) return;
        instance.open = false;
        instance.holding = instance.hovered = null;
        ClientWindowLayout.Release("object_context");
        ClientInputFocus.ConsumeGameplayFrame();
        ClientInputFocus.RestoreCursor(CursorLockMode.Locked, false);
    }

    private void Update()
    {
        if (!open) return;
        var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        // The click test uses GUI coordinates, matching rect.
        if (Input.GetKeyDown(KeyCode.Escape) || ((Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) && !rect.Contains(mouse))) { Close(); return; }
        var actions = Available(target);
        // hovered comes from the previous OnGUI pass; releasing the key, leaving a button, or
        // hovering an action that is no longer available or not allowed as a default cancels the
        // hold.
        if (!Input.GetKey(KeyBindings.Get("interact")) || hovered == null || !actions.Contains(hovered) || !InteractionPreferences.Allows(category, hovered))
        { holding = null; return; }
        // Moving to another button restarts the timer. Holding from unscaled time 10.0 saves at
        // 13.0 or later.
        if (holding != hovered) { holding = hovered; heldSince = Time.unscaledTime; }
        if (Time.unscaledTime - heldSince < 3f) return;
        // The menu closes whether or not the save succeeded; a failure reason is shown as a
        // localized error.
        if (!UserSettings.Set("interactions", category, holding, out var reason)) SimpleChatHandler.AddError(Localization.Ui(reason));
        else SimpleChatHandler.AddMessage(Localization.Ui("interaction_default_saved"));
        Close();
    }

    private void OnGUI()
    {
        if (!open) return;
        // ClientWindowLayout may move or resize the menu, with a minimum size of 260 by 220.
        rect = ClientWindowLayout.Apply("object_context", rect, new Vector2(260, 220));
        GUI.Box(rect, TargetingOverlay.DisplayName(target));
        GUILayout.BeginArea(new Rect(rect.x + 10, rect.y + 28, rect.width - 20, rect.height - 38));
        hovered = null;
        var defaultAction = DefaultAction(target);
        foreach (var action in actions)
        {
            // The outer GUI.enabled state is saved and restored, so a disabled parent keeps every
            // button disabled. Each button is also disabled when its action is no longer available
            // or the target is out of reach.
            bool enabled = GUI.enabled, allowed = enabled && Available(target).Contains(action) && InReach(target);
            GUI.enabled = allowed;
            // The default action's label gets the interact key binding appended.
            if (GUILayout.Button(Localization.Ui("interaction_" + action) + (action == defaultAction ? " [" + KeyBindings.Get("interact") + "]" : ""), GUILayout.Height(28))) { Close(); Execute(target, action); }
            GUI.enabled = enabled;
            var last = GUILayoutUtility.GetLastRect();
            if (last.Contains(Event.current.mousePosition)) hovered = action;
        }
        GUILayout.Label(Localization.Ui(hovered == null || InteractionPreferences.Allows(category, hovered) ? "interaction_default_hold" : "interaction_default_unavailable"));
        // Shows how much of the three-second hold has passed; 1.5 s shows as 50 percent.
        if (holding != null) GUILayout.Label(Mathf.Clamp01((Time.unscaledTime - heldSince) / 3f).ToString("P0"));
        if (!InReach(target)) GUILayout.Label(Localization.Ui("interaction_out_of_reach"));
        if (GUILayout.Button(Localization.Ui("close"))) Close();
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(rect);
    }

    /// <summary>
    /// Returns false when there is no active builder or character, which lets Execute call
    /// ClickToBuild.Active safely afterwards. A building focus without an entity uses the
    /// building's own work-reach test.
    /// </summary>
    internal static bool InReach(TargetingOverlay.Focus focus)
    {
        if (ClickToBuild.Active == null || ClickToBuild.Active.Character == null) return false;
        if (focus.Entity == null && focus.Building != null)
            return focus.Building.InWorkReach(ClickToBuild.Active.Character.position, out _);
        Matrix4x4 localToWorld;
        // Chosen in this order: entity, building, NPC capsule, then the pickup or vegetation box;
        // any other focus is out of reach.
        if (focus.Entity != null) localToWorld = focus.Entity.transform.localToWorldMatrix;
        else if (focus.Building != null) localToWorld = focus.Building.transform.localToWorldMatrix;
        else if (focus.Npc != null && focus.Npc.Capsule != null) localToWorld = focus.Npc.Capsule.transform.localToWorldMatrix;
        else if (focus.Kind == TargetingOverlay.FocusKind.Pickup || focus.Kind == TargetingOverlay.FocusKind.Vegetation)
            localToWorld = focus.BoxToWorld;
        else return false;
        // The character is moved into the box's local space, clamped to the nearest point of
        // LocalBox, and moved back. Reach is therefore measured to the box surface, not to its
        // centre.
        var localPoint = localToWorld.inverse.MultiplyPoint3x4(ClickToBuild.Active.Character.position);
        return ClickToBuild.Active.InReach(localToWorld.MultiplyPoint3x4(focus.LocalBox.ClosestPoint(localPoint)));
    }

    /// <summary>
    /// Uses the same checks as Execute, reach first, but returns "out_of_reach" or "unavailable" in
    /// why instead of posting chat messages. why is empty on success.
    /// </summary>
    internal static bool AutomationExecute(TargetingOverlay.Focus focus, string action, out string why)
    {
        why = !InReach(focus) ? "out_of_reach"
            : !Available(focus).Contains(action) ? "unavailable" : "";
        if (why.Length > 0) return false;
        Execute(focus, action);
        return true;
    }

    /// <summary>
    /// Both checks run again here because keys, buttons and automation can act on a target that
    /// changed after the list was built. SettlementPanel gets the first chance to handle the
    /// action.
    /// </summary>
    private static void Execute(TargetingOverlay.Focus focus, string action)
    {
        if (!InReach(focus))
        {
            SimpleChatHandler.AddWarning(Localization.Ui("interaction_out_of_reach"));
            return;
        }
        if (!Available(focus).Contains(action))
        {
            SimpleChatHandler.AddError(Localization.Ui("interaction_unavailable"));
            return;
        }
        if (SettlementPanel.TryExecute(focus, action)) return;
        ClickToBuild.Active.Interact(focus, action);
    }
}
