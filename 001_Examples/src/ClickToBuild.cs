using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using forever.Movement;
using forever.Networking.Assets;
using forever.Networking.Serializers;
using forever.RuntimeSupport;
using forever.Terrain;
using forever.Terrain.Unity;
using forever.UnityLogger;
using NumericsVector3 = System.Numerics.Vector3;
using UnityEngine;

/// <summary>
/// Most mode and draft fields are static, so every instance reads and writes the same placement
/// state; the static entry points such as ToggleMode, StartCraftedPlacement and TryRangeRing reach
/// instance data through Active.
/// </summary>
public class ClickToBuild : MonoBehaviour {
    public Camera LocalUserCharacterCamera;
    /// <summary>
    /// Designer mode flag. Entering either mode through ToggleMode or ToggleBlueprintMode turns the
    /// other off, and StartCraftedPlacement leaves Designer mode through ToggleMode.
    /// </summary>
    public static bool buildModeEnabled;

    // Non-null while a player-crafted object is being placed; holds the
    // Designer asset path the client should instantiate.
    private static string craftedAsset;
    /// <summary>
    /// Cleared by ToggleMode, ToggleBlueprintMode, Escape in Update, OnDestroy and each
    /// RequestBuild that reaches the spawn request; while set, Update routes left clicks to
    /// RequestBuild and OnGUI shows only the crafted usage label.
    /// </summary>
    public static bool CraftedPlacementActive => craftedAsset != null;

    public static ClickToBuild Active { get; private set; }

    /// <summary>
    /// Backed by a static field, so the chosen catalogue entry outlives this instance;
    /// ApplyBuildables resets it to 0 when it falls past the end of a new catalogue, and
    /// SelectAsset ignores out-of-range indexes.
    /// </summary>
    public int SelectedIndex => selectedObjectIndexToBuild;
    private static int selectedObjectIndexToBuild = 0;

    // Catalogue of placeable models, delivered by the server.
    private NetAssetDataSet _buildable;
    /// <summary>
    /// Null until the first catalogue is applied on the main thread; HasAssetData tests the same
    /// field.
    /// </summary>
    public IReadOnlyList<NetAssetData> Buildable => _buildable?.Assets;
    /// <summary>
    /// A ConcurrentQueue lets the network event enqueue from whatever thread raises it; Update
    /// drains every pending set each frame in arrival order, so when several arrive together the
    /// last one applied is the one kept.
    /// </summary>
    private readonly ConcurrentQueue<NetAssetDataSet> receivedBuildables = new ConcurrentQueue<NetAssetDataSet>();
    /// <summary>
    /// Display names in catalogue order, rebuilt together with _buildable in ApplyBuildables.
    /// </summary>
    private string[] buildRows = new string[0];
    /// <summary>
    /// Starts empty so an empty error string from the packet handler reports nothing; Update
    /// reports each change of the error once rather than every frame it persists.
    /// </summary>
    private string lastBuildableError = "";

    /// <summary>
    /// Straight-line reach in metres for InReach, InTrunkReach and the out-of-reach warning; it is
    /// also the upper bound of the three offset sliders in the advanced panel.
    /// </summary>
    public const float BuildReach = 12f;
    /// <summary>
    /// Length of the camera ray in TryRaycastFromCamera; surfaces farther than 52 m from the camera
    /// give no hit.
    /// </summary>
    private const float CameraRayDistance = 52f;
    // Every layer but Ignore Raycast.
    private const int PlacementMask = ~(1 << 2);
    /// <summary>
    /// Cached on first successful access to LocalCharacter; while no InputClient exists the scene
    /// search repeats on every access.
    /// </summary>
    private InputClient _input;

    /// <summary>
    /// Search radius around the feet for TryFindPickup, and the number quoted in the "nothing near"
    /// warning.
    /// </summary>
    public const double PickupRadius = 3d;
    /// <summary>
    /// TryFindPickup searches only the Details vegetation layer; other layers are not offered by
    /// it.
    /// </summary>
    private static readonly VegetationLayer[] PickupLayers = { VegetationLayer.Details };
    /// <summary>
    /// Shared hit buffer for IsInSight; RaycastNonAlloc stores at most 16 hits, so obstacles beyond
    /// the sixteenth are not examined.
    /// </summary>
    private static readonly RaycastHit[] sightHits = new RaycastHit[16];
    /// <summary>
    /// IsInSight casts from this height above the feet, measured along the local up direction.
    /// </summary>
    private const float BuildRequestEyeHeight = 1.6f;
    /// <summary>
    /// Index into the list built by SelectableBlueprints, -1 for none. SelectedBlueprint checks
    /// bounds on every read, so an index left over from a longer list yields null rather than
    /// throwing.
    /// </summary>
    private static int selectedBlueprint = -1;
    /// <summary>
    /// True when the next blueprint or free component should start a new building.
    /// newBuildingExplicit marks that the player chose this (key 1 or the "new" button) rather than
    /// getting the default set when Blueprint mode opens; extensionBuilding holds a building to
    /// extend, Guid.Empty for none.
    /// </summary>
    private static bool newBuildingSelected;
    private static bool newBuildingExplicit;
    private static Guid extensionBuilding;

    // Free component construction is a separate, explicitly selected family mode.
    // Snap above belongs to modular facilities and always remains module-only.
    private static bool componentMode;
    /// <summary>
    /// Blueprint mode flag; component mode counts as on only while this is also true (see
    /// ComponentModeEnabled).
    /// </summary>
    public static bool BlueprintModeEnabled { get; private set; }
    /// <summary>
    /// Completed building directly under the aim ray, recomputed on each TryComponentPlacement; it
    /// stays empty while a foundation is selected, so a foundation is not offered to the building
    /// it was aimed at.
    /// </summary>
    private static Guid componentAimBuilding;
    /// <summary>
    /// Result of BuildPlacementControls.Assign for the latest aim, read by EffectiveExtension,
    /// PlaceBlueprint, AssignmentText and the candidate buttons; the socket path sets it directly
    /// to the socket host's building.
    /// </summary>
    public static BuildAssignment ComponentAssignment { get; private set; }
    /// <summary>
    /// Feeds the placement mode, whether the cursor is locked and whether the pointer is over a
    /// window or a held IMGUI control into BuildPlacementControls.Resolve; Update asks
    /// AllowsPlacementClick about the result before a left click may place anything.
    /// </summary>
    public static BuildCursorState CursorState =>
        BuildPlacementControls.Resolve(BlueprintModeEnabled || CraftedPlacementActive,
            Cursor.lockState == CursorLockMode.Locked, ClientWindowLayout.PointerOverWindow || GUIUtility.hotControl != 0);
    /// <summary>
    /// Supporting part chosen with key 3 (SelectComponentHost). Cleared by key 5, the "clear
    /// support" button, SelectNewBuilding, SelectExtension, SelectAutomaticBuilding and every
    /// component mode change; a non-empty host is sent with free component requests.
    /// </summary>
    private static Guid componentHost;
    /// <summary>
    /// False until the first aim sets the draft yaw from the camera. Sliders, rotation keys, flip
    /// and reset set it true so the camera default is not applied again; SetComponentMode(true)
    /// clears it.
    /// </summary>
    private static bool componentYawInitialized;
    /// <summary>
    /// Session generation captured when component mode is turned on; once ClientLogin reports a
    /// different generation, Update drops component mode and placement keys stop responding.
    /// </summary>
    private static long componentGeneration;
    /// <summary>
    /// Frame number of the last pose adjustment, -1 for none; ComponentAdjustedThisFrame compares
    /// it with Time.frameCount.
    /// </summary>
    private static int componentAdjustedFrame = -1;
    /// <summary>
    /// Set when holding Alt turned an active grid off, so UpdateGridSuspension can turn it back on
    /// at release; GridEnabled still reports the grid as on during the suspension.
    /// </summary>
    private static bool gridSuspendedByModifier;
    /// <summary>
    /// Records a half-turn flip. FlipComponent applies it to the free draft yaw at once, while
    /// TrySocketPlacement applies it on each aim to the yaw the socket chose.
    /// </summary>
    private static bool componentFlipped;
    /// <summary>
    /// One pose draft shared by every aim: offsets along the ground frame, yaw, pitch, roll and the
    /// Snap flag. Free component requests send this object as it stands.
    /// </summary>
    private static readonly BuildingComponentDraft componentDraft = new BuildingComponentDraft();
    /// <summary>
    /// Per-aim buffers cleared at the start of every TryComponentPlacement; touchedBuildings may
    /// repeat an id, while assignmentCandidates keeps one target per building for the choice
    /// buttons.
    /// </summary>
    private static readonly List<Guid> touchedBuildings = new List<Guid>();
    private static readonly List<GoapBuildingTarget> assignmentCandidates = new List<GoapBuildingTarget>();
    /// <summary>
    /// Overlap results in CollectTouchedBuildings are capped at 32 colliders by this buffer.
    /// </summary>
    private static readonly Collider[] touchedColliders = new Collider[32];
    /// <summary>
    /// Rebuilt on each rotation key so the key map can leave out whatever keys are currently bound
    /// to actions.
    /// </summary>
    private static readonly HashSet<string> boundKeyNames = new HashSet<string>();
    private static Vector2 componentScroll;
    /// <summary>
    /// Unscaled time before which blueprint and site requests are ignored; each sent request pushes
    /// it 0.5 s ahead, and AutomationClick zeroes it to send at once.
    /// </summary>
    private float _nextSiteRequest;
    /// <summary>
    /// Player toggle for socket snapping (key 6 or the bar button); holding Ctrl can suspend it
    /// without changing this value, see SocketSnapActive.
    /// </summary>
    private static bool socketSnap = true;
    /// <summary>
    /// Host and yaw from the last successful TrySocketPlacement; PlaceBlueprint sends the yaw in a
    /// fresh draft and the host's ids with the request.
    /// </summary>
    private static GoapBuildingTarget componentSocketHost;
    public static HostedSocketKind ComponentSocketKind { get; private set; }
    private static double componentSocketYaw;
    /// <summary>
    /// Key shown localized in the status box by OnGUI; it is assigned from outside this class.
    /// </summary>
    public static string BlueprintAimStatus { get; set; } = "";
    /// <summary>
    /// Localization key for why the current aim cannot be placed, "" when it can. Later checks in
    /// TryComponentPlacement only set it while it is still empty, so the first problem found
    /// stands; ComponentAimDetail adds a formatted sentence only for uneven terrain.
    /// </summary>
    public static string ComponentAimProblem { get; private set; } = "";
    public static string ComponentAimDetail { get; private set; } = "";
    /// <summary>
    /// Starts at -10 so TryRangeRing's "aimed within the last two frames" test fails before any
    /// component aim; placementSite holds the last snapped local point.
    /// </summary>
    private static int placementSiteFrame = -10;
    private static Vector3 placementSite;
    /// <summary>
    /// Work reach for component parts: ReachProblem refuses sites farther than 8 m, and
    /// TryRangeRing draws this radius while placing.
    /// </summary>
    private static readonly float ComponentWorkReach = 8f;
    // Capsule height: PreviewModuleBody uses the same numbers, so the aim
    // check and the outline agree on what the placed part will encroach.
    private const float ComponentBodyRadius = 0.5f;
    private const float ComponentBodyHeight = 2f;
    /// <summary>
    /// Data module kind that TrySocketPlacement routes to the foundation entry-edge socket.
    /// </summary>
    private const string EntryStepsKind = "entry-steps";

    /// <summary>
    /// Returns whether a work-reach ring should be drawn and where. While a component was aimed
    /// within the last two frames the ring centres on that placement site with the 8 m reach;
    /// otherwise it uses the site from RangeRingSite with that site's own reach. Example: an aim at
    /// frame 100 still counts at frame 102 (difference 2) and falls back at frame 103. Without a
    /// local character it returns false.
    /// </summary>
    public static bool TryRangeRing(out Vector3 center, out float radius, out float distance)
    {
        // Out values are filled first so callers get the placement site and 8 m even when false is
        // returned.
        center = placementSite;
        radius = ComponentWorkReach;
        distance = 0f;
        var me = Active != null ? Active.LocalCharacter : null;
        if (me == null)
            return false;
        // While placing, the ring is FOR placing: shown even past 8 m, where
        // the range crosshair is deliberately hidden -- it means "work reach".
        if (ComponentModeEnabled && Time.frameCount - placementSiteFrame <= 2)
        {
            distance = Vector3.Distance(me.position, placementSite);
            return WorkRangeRing.ShouldShow(true, radius, distance);
        }
        // The frame being walked in: while you are deciding whether to put a
        // piece on this one you need to see where its reach ends.
        var site = RangeRingSite();
        if (site == null)
            return false;
        center = site.LocalOrigin;
        radius = site.WorkReach;
        // Only the distance out of InWorkReach is used; WorkRangeRing.ShouldShow makes the
        // visibility decision from radius and distance.
        site.InWorkReach(me.position, out distance);
        return WorkRangeRing.ShouldShow(true, radius, distance);
    }

    /// <summary>
    /// The crafting panel's active worksite takes priority over whatever building the aim focuses;
    /// a focused building counts only when IsDeliverableSite accepts it.
    /// </summary>
    private static GoapBuildingTarget RangeRingSite()
    {
        if (CraftingPanel.ActiveWorksite != null)
            return CraftingPanel.ActiveWorksite;
        TargetingOverlay.Focus focus;
        return TargetingOverlay.TryGetFocus(out focus)
            && focus.Kind == TargetingOverlay.FocusKind.Building && IsDeliverableSite(focus.Building)
            ? focus.Building : null;
    }

    /// <summary>
    /// A site qualifies only while unfinished; with building rights it also needs a server building
    /// id, without them it must be a player site.
    /// </summary>
    private static bool IsDeliverableSite(GoapBuildingTarget building)
    {
        return building != null && !building.Completed
            && (GoapClientView.BuildingRightsActive ? building.BuildingId != Guid.Empty : building.IsPlayerSite);
    }

    // Would the placed body sit inside your own collider? The point moves to
    // the module's edge, or the only contact becomes an impossible one.
    private static string ReachProblem(Vector3 actor, Vector3 site, forever.Goap.Protocol.BlueprintOption option,
        bool hosted, Quaternion rotation)
    {
        // Checks in a fixed order and returns the first localization key that applies, or "". A
        // full 3D distance over 8 m is out of range; a hosted part whose box clears the body
        // passes; otherwise the horizontal distance is compared with the plan's half-diagonal plus
        // the body radius. Example: a 4 × 3 plan gives sqrt(16 + 9) · 0.5 = 2.5, plus 0.5 = 3, so
        // standing 2.8 m away across the ground is "too close".
        if ((actor - site).magnitude > ComponentWorkReach)
            return "building_aim_out_of_range";
        // Hosted parts use the exact box test against the body instead of the horizontal circle,
        // which lets a player stand beside or under a raised part.
        if (hosted && BodyClearOfModule(actor - site, rotation, option))
            return "";
        var up = FloatingOrigin.Up(site);
        // Dropping the height component means a player above or below the site is judged by the
        // horizontal gap only.
        var flattened = Vector3.ProjectOnPlane(actor - site, up);
        // The plan's own square half-diagonal, without the 0.5 margin (the
        // server's PlanRadius only rounds this up: whole centimetres).
        float planRadius = Mathf.Sqrt((float)(option.Size.X * option.Size.X + option.Size.Z * option.Size.Z)) * 0.5f;
        return flattened.magnitude <= planRadius + ComponentBodyRadius ? "building_aim_too_close" : "";
    }

    // Is the body's vertical extent clear of the module's own height? The
    // footprint overlap test cannot see this: the player's feet sit exactly
    // where this box's own corner is, so a one-story module was ruled
    // unusable standing right next to it -- the ground plane did the work.
    private static bool BodyClearOfModule(Vector3 offset, Quaternion rotation, forever.Goap.Protocol.BlueprintOption option)
    {
        // Works in the module's own frame: the offset is rotated back by the inverse pose, the
        // module box spans local y from 0 to Size.Y and x, z within half its size, and the body is
        // a 2 m tall box of half-width 0.5 rising from the actor's feet. The body collides only
        // when both extents overlap. Example: Size.Y = 3 and local.y = 3.2 puts the feet above the
        // top, so vertical is false and the body is clear; local.y = -2.5 gives a head at -0.5,
        // also clear.
        var local = Quaternion.Inverse(rotation) * offset;
        // The body spans local.y to local.y + 2 and the module 0 to Size.Y; the two overlap when
        // the feet are below the top and the head above the base.
        bool vertical = local.y < option.Size.Y && local.y + ComponentBodyHeight > 0f;
        bool horizontal = Mathf.Abs(local.x) < option.Size.X * 0.5f + ComponentBodyRadius
            && Mathf.Abs(local.z) < option.Size.Z * 0.5f + ComponentBodyRadius;
        return !(vertical && horizontal);
    }
    /// <summary>
    /// Requires both flags, so closing Blueprint mode also disables component behaviour.
    /// </summary>
    public static bool ComponentModeEnabled => componentMode && BlueprintModeEnabled;
    public static bool ComponentAdjustedThisFrame => ComponentModeEnabled && componentAdjustedFrame == Time.frameCount;
    /// <summary>
    /// A module is a blueprint whose worksite id is one of the reserved module ids; a null option
    /// is not a module.
    /// </summary>
    private static bool IsModule(forever.Goap.Protocol.BlueprintOption option) =>
        option != null && ConstructionModuleVisuals.IsReservedModuleId(option.WorksiteId);
    /// <summary>
    /// GridActive is the draft's real snap state; GridEnabled also counts a grid that Alt has only
    /// suspended, and ToggleGrid inverts that user-facing value.
    /// </summary>
    public static bool GridActive => componentDraft.Snap;
    public static bool GridEnabled => componentDraft.Snap || gridSuspendedByModifier;
    /// <summary>
    /// Suspension is on unless the UI setting is stored as the string "false", and is ignored while
    /// a keyboard modal or chat input is open. Whether the modifier counts as held is left to
    /// BuildPlacementControls.ModifierHeld, which is also told whether each key is bound to a
    /// gameplay action.
    /// </summary>
    private static bool ModifierSuspends(string setting, KeyCode left, KeyCode right) =>
        UserSettings.Get("ui", setting) != "false"
        && !ClientInputFocus.HasKeyboardModal && !SimpleChatHandler.IsTyping
        && BuildPlacementControls.ModifierHeld(Input.GetKey(left), Input.GetKey(right),
            BoundWhilePlacing(left), BoundWhilePlacing(right));
    public static bool SnapSuspended => ModifierSuspends("buildCtrlSuspendsSnap", KeyCode.LeftControl, KeyCode.RightControl);
    /// <summary>
    /// Any default action other than "roll" currently bound to this key makes it count as bound
    /// while placing.
    /// </summary>
    private static bool BoundWhilePlacing(KeyCode key)
    {
        foreach (var name in KeyBindings.Defaults.Keys)
            if (name != "roll" && KeyBindings.Get(name) == key) return true;
        return false;
    }
    public static bool GridSuspended => ModifierSuspends("buildAltSuspendsGrid", KeyCode.LeftAlt, KeyCode.RightAlt);
    /// <summary>
    /// Combines the player's socket toggle with the Ctrl suspension through
    /// BuildPlacementControls.Effective.
    /// </summary>
    public static bool SocketSnapActive => BuildPlacementControls.Effective(socketSnap, true, SnapSuspended);
    /// <summary>
    /// Runs every Update. It turns snap off only when it was on, and remembers doing so; on release
    /// only a grid it suspended is restored. Example: if snap is already off when Alt is pressed
    /// nothing changes, so the release leaves it off too.
    /// </summary>
    private static void UpdateGridSuspension()
    {
        bool suspended = ComponentModeEnabled && GridSuspended;
        if (suspended && !gridSuspendedByModifier && componentDraft.Snap)
        {
            componentDraft.Snap = false;
            gridSuspendedByModifier = true;
        }
        else if (!suspended && gridSuspendedByModifier)
        {
            componentDraft.Snap = true;
            gridSuspendedByModifier = false;
        }
    }
    /// <summary>
    /// Inverts the user-facing GridEnabled rather than Snap. Example: snap on and Alt held gives
    /// Snap false and suspended true; pressing the toggle then turns the grid off for good, and
    /// clearing the flag stops the Alt release from turning it back on.
    /// </summary>
    private static void ToggleGrid()
    {
        bool enabled = !GridEnabled;
        gridSuspendedByModifier = false;
        componentDraft.Snap = enabled;
        ClientInputFocus.ConsumeGameplayFrame();
    }

    /// <summary>
    /// Toggles Designer mode. Without Active only a warning is shown; the permission check applies
    /// to entering only, so leaving is never blocked by it.
    /// </summary>
    public static void ToggleMode()
    {
        if (Active == null)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("build_unavailable"));
            return;
        }
        if (!buildModeEnabled && !ClientPermissions.Has("world.design"))
        {
            SimpleChatHandler.AddError(Localization.Ui("designer_permission_denied"));
            return;
        }

        // A pending crafted placement is dropped whichever way the mode flips.
        craftedAsset = null;
        buildModeEnabled = !buildModeEnabled;
        if (buildModeEnabled)
        {
            // Entering Designer mode closes Blueprint and component modes and frees the cursor
            // after remembering its previous state for the restore on exit.
            SetComponentMode(false);
            BlueprintModeEnabled = false;
            ClientInputFocus.RememberCursor();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        else
        {
            ClientInputFocus.RestoreCursor(CursorLockMode.Locked, false);
        }
        UnityUI.ShowBuildMenu = buildModeEnabled;
        if (!buildModeEnabled)
            ClientWindowLayout.Release("build");
        // The menu starts empty until the server delivers the placeable
        // models, so ask once when entering the mode without any.
        if (buildModeEnabled && !Active.HasAssetData)
            NetworkClientPacketHandler.RequestBuildableAssets();
    }

    /// <summary>
    /// The newest instance becomes Active. Helper components are added only when missing, and a
    /// pre-existing TargetingOverlay keeps its own Builder.
    /// </summary>
    private void Awake()
    {
        Active = this;
        if (GetComponent<DesignerBuildPanel>() == null)
            gameObject.AddComponent<DesignerBuildPanel>();
        if (GetComponent<TargetingOverlay>() == null)
            gameObject.AddComponent<TargetingOverlay>().Builder = this;
        if (GetComponent<ObjectInteractionMenu>() == null)
            gameObject.AddComponent<ObjectInteractionMenu>();
        // Paired with the unsubscribe in OnDestroy.
        NetworkClientPacketHandler.OnBuildableAssetsReceived += NetworkClientPacketHandler_OnBuildableAssetsReceived;
    }

    /// <summary>
    /// Unsubscribes in every case, but resets the shared static state only while this instance is
    /// still Active, so destroying an older instance leaves a newer one's modes intact.
    /// </summary>
    private void OnDestroy()
    {
        NetworkClientPacketHandler.OnBuildableAssetsReceived -= NetworkClientPacketHandler_OnBuildableAssetsReceived;
        if (Active == this)
        {
            BuildingAccessPanel.ResetSession();
            BuildingRequestClient.OnBuildUiDestroyed();
            SetComponentMode(false);
            Active = null;
            craftedAsset = null;
            buildModeEnabled = false;
            BlueprintModeEnabled = false;
            selectedBlueprint = -1;
            newBuildingSelected = false;
            extensionBuilding = Guid.Empty;
            ClientWindowLayout.Release("building_bar");
            // The overlay shares this GameObject: leaving it behind kept
            // every pre-login build control on screen.
            UnityUI.ShowBuildMenu = false;
        }
    }

    private void NetworkClientPacketHandler_OnBuildableAssetsReceived(NetAssetDataSet data)
    {
        // Parsing, the cache and object creation must stay on Unity's main
        // thread: hand the catalogue over rather than applying it in place.
        receivedBuildables.Enqueue(data);
    }

    /// <summary>
    /// Runs on the main thread from Update. The selection index falls back to 0 when it is past the
    /// end of the new catalogue; an empty catalogue is kept but announced in chat.
    /// </summary>
    private void ApplyBuildables(NetAssetDataSet data)
    {
        _buildable = data;
        buildRows = data.Assets.Select(asset => asset.Name).ToArray();
        if (selectedObjectIndexToBuild >= data.Assets.Count)
            selectedObjectIndexToBuild = 0;
        if (data.Assets.Count == 0)
            SimpleChatHandler.AddWarning(Localization.Ui("build_empty"));

        UnityLogger.Info("[ClickToBuild] NetworkClientPacketHandler_OnAssetsDataReceived");
    }

    public bool HasAssetData => _buildable != null;
    /// <summary>
    /// Out-of-range indexes and a missing catalogue are ignored without a message; a valid pick is
    /// reported to the Designer panel by name.
    /// </summary>
    public void SelectAsset(int index)
    {
        if (_buildable == null || index < 0 || index >= _buildable.Assets.Count)
            return;
        selectedObjectIndexToBuild = index;
        DesignerBuildPanel.Selected(SelectedAssetName);
    }

    // The submitted transform, computed on BOTH ends from this same function so
    // the server's anchor check and the confirmed spawn agree exactly.
    public void PlacementTransform(Vector3 anchor, out Vector3 position, out Quaternion rotation)
    {
        // Crafted placement uses a default PlacementPreset instead of the Designer panel's. The
        // position is the anchor lifted along the local up by the preset height. The rotation
        // aligns to the local up with the camera's compass yaw, then applies the preset pitch, yaw
        // and roll in that local frame, because the preset rotation stands on the right of the
        // product.
        var preset = CraftedPlacementActive ? new PlacementPreset() : DesignerBuildPanel.Current;
        position = anchor + FloatingOrigin.Up(anchor) * preset.Height;
        // Facing follows the camera. Asset forward varies, so later Designer
        // iterations can replace this reference without changing the wire format.
        rotation = BlueprintRotation(anchor, BlueprintYaw(anchor, LocalUserCharacterCamera.transform.forward)) * Quaternion.Euler(preset.Pitch, preset.Yaw, preset.Roll);
    }

    public static string UsageHint => Localization.Ui("build_usage");
    /// <summary>
    /// Alt on either side.
    /// </summary>
    public static bool DesignerModifierHeld => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
    /// <summary>
    /// Alt plus the build key opens Designer mode; the plain key toggles Blueprint mode.
    /// </summary>
    public static void ToggleBuildMenu()
    {
        if (DesignerModifierHeld) ToggleMode(); else ToggleBlueprintMode();
    }
    /// <summary>
    /// A crafted path takes precedence; otherwise the catalogue name at the clamped index,
    /// lowercased, or null while the catalogue is missing or empty. RequestBuild looks this string
    /// up in AssetCache.Memory.
    /// </summary>
    public string SelectedAssetName => craftedAsset ?? (HasAssetData && _buildable.Assets.Count > 0
        ? _buildable.Assets[Mathf.Clamp(selectedObjectIndexToBuild, 0, _buildable.Assets.Count - 1)].Name.ToLower()
        : null);

    // Placing a player-crafted object: the asset path the Designer recorded
    // in the crafted-objects manifest, keyed by the item's designer_key.
    public static bool StartCraftedPlacement(string itemKey)
    {
        // Looks the item key up in reverse through CraftedPlacement.ItemByAsset (asset key to item
        // key), taking the first asset whose value matches, and builds the prefab path from it.
        // Placement starts only when that prefab is already in AssetCache.Memory; Designer,
        // Blueprint and component modes are closed before craftedAsset is set.
        if (Active == null)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("build_unavailable"));
            return false;
        }
        string assetKey = null;
        foreach (var entry in forever.Goap.Authority.CraftedPlacement.ItemByAsset)
        {
            if (entry.Value == itemKey) { assetKey = entry.Key; break; }
        }
        if (assetKey == null)
        {
            SimpleChatHandler.AddError(Localization.Ui("crafted_not_placeable"));
            return false;
        }
        string decoratedPath = "assets/thirdparty/designer/generated/" + assetKey + ".prefab";
        if (!AssetCache.Memory.ContainsKey(decoratedPath))
        {
            SimpleChatHandler.AddError(Localization.Ui("crafted_asset_missing"));
            return false;
        }
        // ToggleMode here turns Designer mode off and restores the locked cursor.
        if (buildModeEnabled) ToggleMode();
        SetComponentMode(false);
        BlueprintModeEnabled = false;
        craftedAsset = decoratedPath;
        // Consumes the current frame's gameplay input, as the panel sliders do, so the same input
        // does not also act in the world.
        ClientInputFocus.ConsumeGameplayFrame();
        return true;
    }

    public Transform Character => LocalCharacter;
    /// <summary>
    /// Distance to a trunk comes from TrunkReach.Distance on System.Numerics vectors, given the
    /// character's position and local up and the trunk's base, axis, radius and height; without a
    /// character it reports reachable at distance 0.
    /// </summary>
    public bool InTrunkReach(Vector3 trunkBase, Vector3 trunkUp, float radius, float height, out float distance)
    {
        var me = LocalCharacter;
        distance = 0f;
        if (me == null) return true;
        var up = FloatingOrigin.Up(me.position);
        distance = (float)TrunkReach.Distance(ToNumerics(me.position), ToNumerics(up),
            ToNumerics(trunkBase), ToNumerics(trunkUp), radius, height);
        return distance <= BuildReach;
    }
    private static NumericsVector3 ToNumerics(Vector3 v) { return new NumericsVector3(v.x, v.y, v.z); }

    /// <summary>
    /// Plain straight-line distance up to 12 m; no local character counts as in reach.
    /// </summary>
    public bool InReach(Vector3 point)
    {
        var me = LocalCharacter;
        return me == null || Vector3.Distance(me.position, point) <= BuildReach;
    }

    // The camera is where the player looks, so building follows the same
    // aim as targeting instead of a separate mouse ray or third-person need.
    private Transform LocalCharacter
    {
        get
        {
            // Once found, the InputClient is reused; until then each access searches the scene
            // again, and the property returns null while no InputClient or no Character exists.
            if (_input == null) _input = FindObjectOfType<InputClient>();
            return _input != null && _input.Character != null ? _input.Character.transform : null;
        }
    }
    /// <summary>
    /// Returns the nearest qualifying hit along the aim ray. Colliders are gathered with triggers
    /// included, sorted, and the first hit that is neither part of the local character nor an
    /// unrelated trigger wins; without a camera or a qualifying hit it returns false with a default
    /// result.
    /// </summary>
    public bool TryRaycastFromCamera(out RaycastHit result)
    {
        result = default;
        if (LocalUserCharacterCamera == null)
            return false;
        // An automation driver may pin the screen point the cursor stands on,
        // making the preview one-to-one repeatable AND the aim assertion a test
        // of the camera's own (the pin replaces the input, not the target).
        // Locked cursor (third-person) aims at the screen centre.
        var aim = AutomationAimScreen
            ?? (Cursor.lockState == CursorLockMode.Locked
                ? new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f) : (Vector3)Input.mousePosition);
        var ray = LocalUserCharacterCamera.ScreenPointToRay(aim);
        // The nearest hit that is not the player wins.
        var everything = Physics.RaycastAll(ray, CameraRayDistance, PlacementMask, QueryTriggerInteraction.Collide);
        // RaycastAll returns hits in no guaranteed order, so they are sorted by distance before
        // the first acceptable one is taken.
        Array.Sort(everything, (a, b) => a.distance.CompareTo(b.distance));
        var me = LocalCharacter;
        foreach (var hit in everything)
        {
            // Only YOUR body is not something you build on: the broad layer
            // holds every player's, and your neighbour is a real target.
            if (me != null && hit.transform.IsChildOf(me))
                continue;
            // Triggers are normally not wanted (working zones, dynamic NPCs)
            // but two client-side roots are -- both are pointed at in
            // Blueprint mode, so the ray may return them:
            //  - NpcTarget: the focus ring targets NPCs to gather from;
            //  - GoapBuildingTarget: a site under construction is a trigger,
            //    which is what lets a part stand inside walls that are not
            //    yet built -- other bodies still pass through the trigger.
            // These add no collider LAYER; the raycast mask is untouched.
            if (hit.collider.isTrigger
                && hit.collider.GetComponentInParent<NpcTarget>() == null
                && hit.collider.GetComponentInParent<GoapBuildingTarget>() == null)
                continue;
            result = hit;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only InReach decides; the warning quotes the 12 m limit formatted in the player's culture.
    /// </summary>
    private bool IsWithinReach(Vector3 point)
    {
        var me = LocalCharacter;
        if (InReach(point))
            return true;
        SimpleChatHandler.AddWarning(string.Format(CultureInfo.CurrentCulture,
            Localization.Ui("build_out_of_reach"), BuildReach));
        return false;
    }

    /// <summary>
    /// Designer and crafted spawn. Checks run in order and each failure stops with a message: a
    /// trigger hit is refused, then reach to the hit point, then the asset cache, then the Designer
    /// preset, then reach to the final position after the height lift. Example: a hit 11 m away
    /// with a 2 m preset height can put the spawn beyond 12 m and be refused at the second reach
    /// check.
    /// </summary>
    public void RequestBuild(RaycastHit hit)
    {
        if (hit.collider.isTrigger)
        {
            SimpleChatHandler.AddWarning(hit.collider.GetComponentInParent<GoapBuildingTarget>() != null
                ? Localization.Ui("building_aim_planned_site") : Localization.Ui("build_blocked_by_someone"));
            return;
        }
        if (!IsWithinReach(hit.point))
            return;

        var assetName = SelectedAssetName;
        if (!AssetCache.Memory.TryGetValue(assetName, out _))
        {
            UnityLogger.Error($"[ClickToBuild] Asset '{assetName}' is not in the asset cache.");
            SimpleChatHandler.AddWarning(Localization.Ui("build_asset_not_loaded"));
            return;
        }
        if (!CraftedPlacementActive && !DesignerBuildPanel.ValidDraft)
        {
            SimpleChatHandler.AddError(Localization.Ui("designer_invalid_preset"));
            return;
        }
        PlacementTransform(hit.point, out var position, out var rotation);
        if (!IsWithinReach(position))
            return;

        // The preset read again here supplies the scale, height and storage sent with the request;
        // crafted placement sends default preset values and sets the crafted flag.
        var draft = CraftedPlacementActive ? new PlacementPreset() : DesignerBuildPanel.Current;
        UnityLogger.Info($"[ClickToBuild] RequestSpawnObject({assetName}) at {position} [{hit.transform.root.name}]");
        // The position is converted from the local floating-origin frame to world coordinates
        // before serialising; the rotation is sent as it is.
        GameClient.RequestSpawnObject(assetName,
            UnitySerializer.ToSVector3(FloatingOrigin.ToWorldVector3(position)),
            UnitySerializer.ToSQuaternion(rotation),
            draft.Scale, draft.Height, draft.Storage, CraftedPlacementActive);
        // Crafted placement ends after one request, while Designer mode stays on for further
        // placements.
        craftedAsset = null;
    }

    /// <summary>
    /// Labels a hit by its root object's name, reporting the root named "Level" as "Terrain".
    /// </summary>
    private static string Describe(RaycastHit hit)
    {
        return hit.transform.root.name == "Level" ? "Terrain" : hit.transform.root.name;
    }

    /// <summary>
    /// Overload for callers that do not need the picked instance.
    /// </summary>
    public static bool TryPickVegetation(RaycastHit hit, out string resourceId, out string species)
    {
        return TryPickVegetation(hit, out resourceId, out species, out _);
    }

    /// <summary>
    /// Rebuilds the aim ray from the cursor rule (screen centre when locked, mouse position
    /// otherwise) and lets VegetationPicking.TryPick match it against the given hit; without Active
    /// or its camera nothing is picked.
    /// </summary>
    public static bool TryPickVegetation(RaycastHit hit, out string resourceId, out string species,
        out VegetationInstance picked)
    {
        resourceId = null;
        species = null;
        picked = default;
        var camera = Active?.LocalUserCharacterCamera;
        if (camera == null)
            return false;
        var screen = Cursor.lockState == CursorLockMode.Locked
            ? new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f)
            : Input.mousePosition;
        return VegetationPicking.TryPick(camera.ScreenPointToRay(screen), hit,
            out resourceId, out species, out picked);
    }

    // The one rule for "what are you reaching for": the identified thing
    // nearest the feet, comfortable rather than enormous. On foot that is a
    // small natural object; every authoritative removal uses this same function.
    public static bool TryFindPickup(Vector3 position, out string resourceId, out string species,
        Func<string, bool> speciesFilter = null)
    {
        // Overload without the picked instance; see the full version below.
        return TryFindPickup(position, out resourceId, out species, out _, speciesFilter);
    }

    /// <summary>
    /// Searches vegetation within 3 m of the position in the Details layer and takes the nearest
    /// candidate passing every filter in turn: pickable species, the optional species-id filter,
    /// the optional instance filter, and a line of sight from the character. The resource id is
    /// formatted from the chunk, layer and instance index that FindNearest returns; without a
    /// procedural view or vegetation nothing is found.
    /// </summary>
    public static bool TryFindPickup(Vector3 position, out string resourceId, out string species,
        out VegetationInstance picked, Func<string, bool> speciesFilter = null,
        Func<VegetationInstance, bool> instanceFilter = null)
    {
        resourceId = null;
        species = null;
        picked = default;
        var view = MapManager.ProceduralView;
        if (view == null || view.Vegetation == null)
            return false;
        var catalog = view.Vegetation.Catalog;
        // The search runs in world coordinates while IsInSight works in the local frame, so each
        // candidate is converted back before the sight test.
        if (!view.Vegetation.FindNearest(FloatingOrigin.ToWorld(position), PickupRadius, PickupLayers,
            candidate => catalog[(int)candidate.Species].Pickable
                && (speciesFilter == null || speciesFilter(catalog[(int)candidate.Species].Id))
                && (instanceFilter == null || instanceFilter(candidate))
                && IsInSight(position, FloatingOrigin.ToLocal(candidate.Position)),
            out var chunk, out var layer, out var instance))
            return false;
        resourceId = VegetationId.Format(chunk, layer, instance.Index);
        species = catalog[(int)instance.Species].Id;
        picked = instance;
        return true;
    }

    // The SERVER's own rule, asked here so identification and action agree.
    // A wall overhead or a prop in between takes the reach away, instead of
    // letting the server refuse an object the player was shown.
    public static bool IsInSight(Vector3 characterPosition, Vector3 point, float tolerance = 1.2f)
    {
        // Casts from a 1.6 m eye to 0.2 m above the target point, ignoring triggers. Hits nearer
        // than 0.5 m are skipped; any other hit more than the tolerance short of the target blocks
        // sight. Example: a target 3 m away with the default 1.2 m tolerance is blocked by a hit
        // at 1.7 m but not by one at 2.0 m. Points within 5 cm of the eye count as visible.
        var up = FloatingOrigin.Up(characterPosition);
        var eye = characterPosition + up * BuildRequestEyeHeight;
        var target = point + FloatingOrigin.Up(point) * 0.2f;
        var toward = target - eye;
        float distance = toward.magnitude;
        if (distance < 0.05f)
            return true;
        int count = Physics.RaycastNonAlloc(eye, toward / distance, sightHits, distance,
            PlacementMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            // Our own body, armour or the vase in hand fill the eye.
            if (sightHits[i].distance < 0.5f)
                continue;
            if (sightHits[i].distance < distance - tolerance)
                return false;
        }
        return true;
    }

    /// <summary>
    /// With no focused pickup in reach, falls back to the nearest pickable object around the feet;
    /// both routes send the same destroy request with a resource id.
    /// </summary>
    private void Pickup()
    {
        var me = LocalCharacter;
        if (me == null)
            return;
        // The highlighted focus IS the request: the same function that
        // produced the prompt names the target. Pointing at empty ground
        // pulls the nearest nut into reach -- the level meaning "within a
        // comfortable arm's length", not nothing at all.
        if (TargetingOverlay.TryGetFocus(out var focus)
            && focus.Kind == TargetingOverlay.FocusKind.Pickup && focus.InReach)
        {
            UnityLogger.Info($"[ClickToBuild] Pickup request {focus.ResourceId} ({focus.Species})");
            GameClient.RequestDestroyWorldEntity(focus.ResourceId);
            return;
        }
        if (!TryFindPickup(me.position, out var resourceId, out var species))
        {
            SimpleChatHandler.AddWarning(string.Format(CultureInfo.CurrentCulture,
                Localization.Ui("pickup_nothing_near"), PickupRadius));
            return;
        }
        UnityLogger.Info($"[ClickToBuild] Pickup request {resourceId} ({species})");
        GameClient.RequestDestroyWorldEntity(resourceId);
    }

    /// <summary>
    /// Removal in priority order: aimed vegetation first, then a building site, then any world
    /// entity. Each route checks reach before sending, and a collider with no entity only gets a
    /// warning.
    /// </summary>
    private void RequestDestroy(RaycastHit hit)
    {
        if (TryPickVegetation(hit, out var resourceId, out var species, out var picked))
        {
            // Vegetation is claimed from the ATTACHMENT POINT (trunk base /
            // branch joint, per species). Distance from the camera's view is
            // deliberately not the rule: a tree filling the screen is close in
            // pixels, and close in pixels is not within reach.
            if (!IsWithinReach(FloatingOrigin.ToLocal(picked.Position)))
                return;
            UnityLogger.Info($"[ClickToBuild] Harvest request {resourceId} ({species}) at {hit.point}");
            GameClient.RequestDestroyWorldEntity(resourceId);
            return;
        }

        var building = hit.collider.GetComponentInParent<GoapBuildingTarget>();
        if (building != null)
        {
            // Without building rights the removal permission is needed; with them the site must
            // carry a server building id instead.
            if (!GoapClientView.BuildingRightsActive && !ClientPermissions.Has("world.building.remove"))
            {
                SimpleChatHandler.AddError(Localization.Ui("build_remove_permission_missing"));
                return;
            }
            if (GoapClientView.BuildingRightsActive && building.BuildingId == Guid.Empty)
            {
                SimpleChatHandler.AddError(Localization.Ui("building_request_identity_missing"));
                return;
            }
            if (!IsWithinReach(hit.point))
                return;
            // The request goes by the site's RequestId, and the log line is written only when
            // RequestDestroyWorldEntity returns true.
            if (GameClient.RequestDestroyWorldEntity(building.RequestId))
            {
                UnityLogger.Info($"[ClickToBuild] Remove building request {building.Id} ({building.WorksiteId})");
            }
            return;
        }

        var component = hit.transform.GetComponentInParent<WorldEntityComponent>();
        if (component == null)
        {
            // Aggregated LOD copies have collision of their own but no entity;
            // naming the target turns "can't be removed" into an answer.
            SimpleChatHandler.AddWarning(Localization.Ui("build_not_removable"));
            UnityLogger.Info($"[ClickToBuild] Destroy target '{hit.collider.name}' (root '{hit.transform.root.name}') at {hit.point} has no WorldEntityComponent.");
            return;
        }
        if (!IsWithinReach(hit.point))
            return;
        UnityLogger.Info($"[ClickToBuild] RequestDestroyWorldEntity({component.Id})");
        // Entity ids are sent in their string form.
        GameClient.RequestDestroyWorldEntity(component.Id.ToString());
    }

    // ---------- Factory building blueprints ----------

    public static forever.Goap.Protocol.BlueprintOption SelectedBlueprint
    {
        // Null outside Blueprint mode. Each read rebuilds the selectable list, so the index always
        // refers to the current list order.
        get
        {
            if (!BlueprintModeEnabled)
                return null;
            var options = SelectableBlueprints();
            return selectedBlueprint >= 0 && selectedBlueprint < options.Count ? options[selectedBlueprint] : null;
        }
    }
    /// <summary>
    /// Reused buffer returned by SelectableBlueprints; a list obtained earlier changes contents on
    /// the next call.
    /// </summary>
    private static readonly List<forever.Goap.Protocol.BlueprintOption> selectableBlueprints = new List<forever.Goap.Protocol.BlueprintOption>();
    // Schema coexistence: module parts are selectable only when they carry a
    // recognised reserved socket id, are bound to the verified catalogue, and
    // an unknown unavailable structure may appear later without changing
    // Blueprint mode.
    // The full catalogue remains in GoapClientView for automation discovery.
    private static IReadOnlyList<forever.Goap.Protocol.BlueprintOption> SelectableBlueprints()
    {
        // Two passes over GoapClientView.Blueprints: pass 0 keeps facilities, pass 1 keeps modules
        // bound to the current module catalogue id and hash; null entries and blank worksite ids
        // are dropped. Example: [module A, facility B, facility C] becomes [B, C, A], so index 2
        // selects A.
        selectableBlueprints.Clear();
        // Facilities are the normal plan choice; PARTS are tagged but not
        // discoverable behind facility-shaped lists. Order is stable inside
        // each family so an already-selected plan keeps its position.
        for (int pass = 0; pass < 2; pass++)
        {
            foreach (var option in GoapClientView.Blueprints)
            {
                if (option == null || string.IsNullOrWhiteSpace(option.WorksiteId)
                    || IsModule(option) != (pass == 0)
                    || (IsModule(option) && !ConstructionModuleVisuals.IsBoundModule(
                        option.WorksiteId, GoapClientView.ModuleCatalogId, GoapClientView.ModuleCatalogHash)))
                    continue;
                selectableBlueprints.Add(option);
            }
        }
        return selectableBlueprints;
    }
    /// <summary>
    /// Picks the message key in order: no view yet, an empty list (worded by whether building
    /// rights are active), at least one module while the catalogue is unbound, and otherwise the
    /// generic "none selectable".
    /// </summary>
    public static string EmptyBlueprintReason()
    {
        if (!GoapClientView.ViewReceived)
            return "building_list_loading";
        bool moduleOnly = false, any = false;
        foreach (var option in GoapClientView.Blueprints) { any = true; moduleOnly |= IsModule(option); }
        if (!any)
            return GoapClientView.BuildingRightsActive ? "building_list_none_known" : "building_list_not_released";
        if (moduleOnly && !ConstructionModuleVisuals.IsBoundCatalog(
            GoapClientView.ModuleCatalogId, GoapClientView.ModuleCatalogHash))
            return "building_list_catalog_mismatch";
        return "building_list_no_selectable";
    }
    /// <summary>
    /// Out-of-range indexes are ignored; a valid selection may switch component mode on or off
    /// through SyncComponentMode.
    /// </summary>
    private static void SelectBlueprint(int index)
    {
        int count = SelectableBlueprints().Count;
        if (index < 0 || index >= count)
            return;
        selectedBlueprint = index;
        SyncComponentMode();
    }

    /// <summary>
    /// With building rights the selected family decides component mode: a module turns it on, a
    /// facility or no selection turns it off. Without rights, or outside Blueprint mode, component
    /// mode is left as it is.
    /// </summary>
    private static void SyncComponentMode()
    {
        if (!BlueprintModeEnabled || !GoapClientView.BuildingRightsActive)
            return;
        bool wantComponent = IsModule(SelectedBlueprint);
        if (wantComponent != componentMode)
            SetComponentMode(wantComponent);
    }

    /// <summary>
    /// Wraps around the list. With no valid selection, forward starts at the first entry and
    /// backward at the last. Example: count 3, selected 0, direction -1 gives (0 - 1 + 3) % 3 = 2.
    /// </summary>
    private static void CycleBlueprint(int direction)
    {
        var options = SelectableBlueprints();
        int count = options.Count;
        if (count == 0)
            return;
        if (selectedBlueprint < 0 || selectedBlueprint >= count)
            selectedBlueprint = direction > 0 ? 0 : count - 1;
        else
            selectedBlueprint = (selectedBlueprint + (direction > 0 ? 1 : -1) + count) % count;
        SyncComponentMode();
    }

    // The blueprint is erected along the camera's compass direction, projected
    // onto the tangent plane so that the part of it above `position` stays
    // there; earths that are already level get a plain compass orientation.
    public static float BlueprintYaw(Vector3 position, Vector3 cameraForward)
    {
        // North is the world forward tilted onto the local tangent plane; the result is the signed
        // angle about up from north to the camera's forward projected onto that plane. A camera
        // looking straight along up leaves almost nothing to project, and the yaw falls back to 0.
        var up = FloatingOrigin.Up(position);
        var north = Quaternion.FromToRotation(Vector3.up, up) * Vector3.forward;
        var facing = Vector3.ProjectOnPlane(cameraForward, up);
        return facing.sqrMagnitude < 1e-6f ? 0f : Vector3.SignedAngle(north, facing, up);
    }

    /// <summary>
    /// First tilts world Y onto the local up, then turns by yaw about that up, so yaw 0 faces the
    /// same north BlueprintYaw measures from.
    /// </summary>
    public static Quaternion BlueprintRotation(Vector3 position, float yaw)
    {
        var up = FloatingOrigin.Up(position);
        return Quaternion.AngleAxis(yaw, up) * Quaternion.FromToRotation(Vector3.up, up);
    }

    // Component poses are orthonormal bases: snapped around the effective
    // climb with yaw, then local pitch, then local roll. `up` is the tangent
    // first axis; every later axis stays perpendicular, unlike a chain of
    // independently signed Euler convenience controls.
    public static Quaternion ComponentRotation(Vector3 up, float yaw, float pitch, float roll)
    {
        // Pitch and roll come first in the part's own frame, then the whole is tilted onto up and
        // turned by yaw, so yaw spins about the local vertical whatever pitch and roll are.
        return Quaternion.AngleAxis(yaw, up)
            * Quaternion.FromToRotation(Vector3.up, up)
            * Quaternion.Euler(pitch, 0f, roll);
    }

    /// <summary>
    /// Costs is a ';'-separated list of item=count pairs; entries without exactly one '=' are
    /// skipped and an empty result reads as "free". Example: "wood=4;stone=2" gives "4×
    /// &lt;wood&gt;, 2× &lt;stone&gt;" with localized item names, followed by "| tools: …" when
    /// tools are listed.
    /// </summary>
    private static string CostText(forever.Goap.Protocol.BlueprintOption option)
    {
        var parts = new List<string>();
        foreach (var pair in (option.Costs ?? "").Split(';'))
        {
            var kv = pair.Split('=');
            if (kv.Length == 2) parts.Add(kv[1] + "× " + Localization.Item(kv[0]));
        }
        var text = parts.Count > 0 ? string.Join(", ", parts) : Localization.Ui("free");
        if (!string.IsNullOrEmpty(option.Tools))
            text += " | " + Localization.Ui("tools") + ": " + string.Join(", ", Array.ConvertAll(option.Tools.Split(';'), Localization.Item));
        return text;
    }

    // Authoritative view of one site, deliberately separate from the plan's
    // shared/total needs above. Nothing is inferred from elapsed time or
    // client prediction; Completed simply makes this claim disappear.
    public static string SiteNeedText(GoapBuildingTarget site)
    {
        // Empty for a finished or unidentified site, without building rights, or when no blueprint
        // matches the site's worksite id. Each cost line shows the plan's count and, when
        // BackpackQuantity is not negative, how many the local backpack holds; the text ends with
        // the next-step hint on its own line.
        if (site == null || site.Completed || !GoapClientView.BuildingRightsActive || site.BuildingId == Guid.Empty)
            return "";
        // View-only access gets the same need display as a builder. Both are
        // derived from the site's authoritative bill plus the local inventory
        // cache (and the equipped vase, already inside BackpackQuantity) --
        // nothing is fetched or sent, and no editing is offered.
        forever.Goap.Protocol.BlueprintOption option = null;
        foreach (var b in GoapClientView.Blueprints)
            if (b != null && b.WorksiteId == site.WorksiteId) { option = b; break; }
        if (option == null) return "";
        var parts = new List<string>();
        foreach (var pair in (option.Costs ?? "").Split(';'))
        {
            var kv = pair.Split('=');
            if (kv.Length != 2) continue;
            // The value from BackpackQuantity is the backpack amount; a negative value leaves the
            // bracketed part out.
            int need = EquipmentPanel.BackpackQuantity(kv[0]);
            parts.Add(kv[1] + "× " + Localization.Item(kv[0])
                + (need >= 0 ? string.Format(" ({0} {1})", Localization.Ui("building_site_in_backpack"), need) : ""));
        }
        var text = Localization.Ui("building_site_total_need") + " " + (parts.Count > 0 ? string.Join(", ", parts) : Localization.Ui("free"));
        if (!string.IsNullOrEmpty(option.Tools))
            text += " · " + Localization.Ui("tools") + ": " + string.Join(", ", Array.ConvertAll(option.Tools.Split(';'), Localization.Item));
        // Demand, not a growing parts bin; say the total is the plan's and what
        // this client can act on (the local backpack), never called "stored".
        return text + "\n" + Localization.Ui("building_site_next_step");
    }

    public static string BlueprintHint(forever.Goap.Protocol.BlueprintOption option) =>
        Localization.Building(option.WorksiteId) + " (" + CostText(option) + ")";

    /// <summary>
    /// Any crafted placement is dropped, and component mode is shut before the flag changes.
    /// </summary>
    public static void ToggleBlueprintMode()
    {
        craftedAsset = null;
        if (BlueprintModeEnabled)
            SetComponentMode(false);
        BlueprintModeEnabled = !BlueprintModeEnabled;
        if (BlueprintModeEnabled)
        {
            // Opening turns Designer mode off, resets the assignment to a default new building,
            // clamps a stale selection to the first entry and syncs component mode.
            buildModeEnabled = false;
            UnityUI.ShowBuildMenu = false;
            // Reopening restarts at building-new. Do not silently restore an
            // earlier extension without a fresh, visible aim/UI confirmation.
            newBuildingSelected = true;
            newBuildingExplicit = false;
            extensionBuilding = Guid.Empty;
            int count = SelectableBlueprints().Count;
            if (selectedBlueprint < 0 || selectedBlueprint >= count)
                selectedBlueprint = 0;
            SyncComponentMode();
            // The cursor is locked only when no keyboard modal, inventory or world map is open and
            // the game is not in batch mode.
            if (!ClientInputFocus.HasKeyboardModal && !UnityUI.ShowInventory && !WorldMap.IsOpen && !Application.isBatchMode)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }
        else
        {
            // Closing clears the assignment and frees the three window slots the mode used.
            newBuildingSelected = false;
            extensionBuilding = Guid.Empty;
            ClientWindowLayout.Release("build");
            ClientWindowLayout.Release("building_bar");
            ClientWindowLayout.Release("building_help");
        }
    }

    /// <summary>
    /// Extensions need building rights and a server building id.
    /// </summary>
    private void SelectExtension(GoapBuildingTarget target)
    {
        if (!GoapClientView.BuildingRightsActive || target == null || target.BuildingId == Guid.Empty)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("building_request_identity_missing"));
            return;
        }
        // Opening Blueprint mode resets extensionBuilding, so the assignment has to be set after
        // this call.
        if (!BlueprintModeEnabled) ToggleBlueprintMode();
        newBuildingSelected = false;
        extensionBuilding = target.BuildingId;
        componentHost = Guid.Empty;
        SimpleChatHandler.AddMessage(Localization.Ui("building_request_extension_selected"));
    }

    /// <summary>
    /// Marks the choice as explicit, which makes EffectiveExtension ignore an automatic assignment
    /// to a touched building.
    /// </summary>
    private static void SelectNewBuilding()
    {
        newBuildingSelected = true;
        newBuildingExplicit = true;
        extensionBuilding = Guid.Empty;
        componentHost = Guid.Empty;
        ClientInputFocus.ConsumeGameplayFrame();
    }

    /// <summary>
    /// Repeated calls with the same value do nothing, so the draft is reset only on a real change.
    /// Turning on resets the draft with snap on, clears the flip and suspension, lets the next aim
    /// face the camera and captures the session generation; both directions clear the host and
    /// consume the frame.
    /// </summary>
    private static void SetComponentMode(bool enabled)
    {
        if (componentMode == enabled) return;
        componentMode = enabled;
        componentHost = Guid.Empty;
        componentAdjustedFrame = -1;
        if (enabled)
        {
            componentDraft.Reset();
            componentFlipped = false;
            gridSuspendedByModifier = false;
            componentDraft.Snap = true;
            componentYawInitialized = false;
            componentGeneration = ClientLogin.BuildingSessionGeneration;
        }
        ClientInputFocus.ConsumeGameplayFrame();
    }

    /// <summary>
    /// Jumps to the first entry of the other family (facilities when a part is selected, parts
    /// otherwise) and warns when that family is empty.
    /// </summary>
    private static void ToggleComponentMode()
    {
        if (!BlueprintModeEnabled || !GoapClientView.BuildingRightsActive) return;
        var options = SelectableBlueprints();
        bool wantModule = !IsModule(SelectedBlueprint);
        for (int i = 0; i < options.Count; i++)
            if (IsModule(options[i]) == wantModule)
            {
                SelectBlueprint(i);
                ClientInputFocus.ConsumeGameplayFrame();
                return;
            }
        SimpleChatHandler.AddWarning(Localization.Ui(wantModule ? "building_list_no_parts" : "building_list_no_facilities"));
    }

    /// <summary>
    /// A valid support is a site with both its own id and a building id; choosing it also pins the
    /// request to that building.
    /// </summary>
    private void SelectComponentHost()
    {
        if (!TryRaycastFromCamera(out var hit))
        {
            SimpleChatHandler.AddWarning(Localization.Ui("building_component_no_host"));
            return;
        }
        var target = hit.collider.GetComponentInParent<GoapBuildingTarget>();
        if (target == null || target.Id == Guid.Empty || target.BuildingId == Guid.Empty)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("building_component_no_host"));
            return;
        }
        newBuildingSelected = false;
        extensionBuilding = target.BuildingId;
        componentHost = target.Id;
        SimpleChatHandler.AddMessage(Localization.Ui("building_component_host_selected"));
    }

    /// <summary>
    /// Builds the pose and diagnostics for the current aim. It returns false only when component
    /// mode, the hit collider or the camera is missing; otherwise it returns true and reports any
    /// reason to refuse through ComponentAimProblem, so the preview can still be drawn. Socket
    /// placement is tried first; a free placement follows the aim point, the draft offsets and the
    /// grid, and a free foundation is fitted to the terrain.
    /// </summary>
    public bool TryComponentPlacement(RaycastHit hit, out Vec3d position, out Quaternion rotation)
    {
        // Every output and per-aim buffer is reset first so nothing from the previous aim leaks
        // into this one.
        position = new Vec3d();
        rotation = Quaternion.identity;
        ComponentSocketKind = HostedSocketKind.None;
        componentSocketHost = null;
        componentAimBuilding = Guid.Empty;
        ComponentAimProblem = "";
        ComponentAimDetail = "";
        touchedBuildings.Clear();
        assignmentCandidates.Clear();
        if (!ComponentModeEnabled || hit.collider == null || LocalUserCharacterCamera == null) return false;
        if (TrySocketPlacement(hit, out position, out rotation))
        {
            // A socket placement belongs to its host's building, so the assignment is set directly
            // instead of through Assign.
            touchedBuildings.Add(componentSocketHost.BuildingId);
            placementSite = FloatingOrigin.ToLocal(position);
            placementSiteFrame = Time.frameCount;
            ComponentAssignment = new BuildAssignment(BuildAssignmentKind.ExistingBuilding, componentSocketHost.BuildingId, true);
            // A part standing where the body is moves to the body's edge at the
            // server, so the aim said yes and the order still failed.
            if (ComponentAimProblem == "" && SelectedBlueprint != null && LocalCharacter != null)
                ComponentAimProblem = ReachProblem(LocalCharacter.position, FloatingOrigin.ToLocal(position),
                    SelectedBlueprint, ComponentSocketKind != HostedSocketKind.FoundationSide, rotation);
            // The hosted flag given to ReachProblem is false only for a foundation side, which
            // gets the ground-plane test.
            return true;
        }
        var target = hit.collider.GetComponentInParent<GoapBuildingTarget>();
        bool hostIncomplete = target != null && !target.Completed;
        // A completed building under the aim becomes a candidate for free parts; it is not
        // recorded while a foundation is selected.
        if (target != null && target.Completed && target.BuildingId != Guid.Empty
            && SelectedBlueprint != null
            && !string.Equals(SelectedBlueprint.WorksiteId, "construction.module.foundation.v1", StringComparison.Ordinal))
            componentAimBuilding = target.BuildingId;
        // Yaw starts facing the viewpoint, but R may make it anywhere.
        if (!componentYawInitialized)
        {
            componentDraft.Yaw = BlueprintYaw(hit.point, LocalUserCharacterCamera.transform.forward);
            componentYawInitialized = true;
        }
        // The offsets are applied in a ground frame with yaw 0, so X, Y and Z follow the local
        // tangent axes rather than the part's facing.
        var ground = BlueprintRotation(hit.point, 0f);
        var worldPoint = FloatingOrigin.ToWorld(hit.point
            + ground * new Vector3((float)componentDraft.OffsetX, (float)componentDraft.OffsetY, (float)componentDraft.OffsetZ));
        // Each world axis goes through componentDraft.Position separately, after the offset has
        // been added.
        position = new Vec3d(componentDraft.Position(worldPoint.X),
            componentDraft.Position(worldPoint.Y), componentDraft.Position(worldPoint.Z));
        var snappedPoint = FloatingOrigin.ToLocal(position);
        var foundation = SelectedBlueprint;
        // Terrain fitting applies only to a free foundation, one with no chosen support.
        if (foundation != null && componentHost == Guid.Empty
            && string.Equals(foundation.WorksiteId, "construction.module.foundation.v1", StringComparison.Ordinal))
        {
            // Anything but exact level uses the terrain's own plane instead of
            // the sampled contact points, so no rotation can be denied or bent.
            // While one angle is applied the foundation still follows the
            // terrain's height and slope along the floor: sampling these four
            // points would undo the tilt again, because they are measured
            // straight down and a slope carries one through its own axis.
            var foundationUp = FloatingOrigin.Up(snappedPoint);
            float riseTowardFront;
            string fitReason;
            string fitDetail;
            Vector3 fitted;
            float effectiveMaximum;
            bool fitOk;
            // The draft's Angle form of each value is what the level test below compares with
            // zero.
            float fitYaw = (float)componentDraft.Angle(componentDraft.Yaw);
            float fitPitch = (float)componentDraft.Angle(componentDraft.Pitch);
            float fitRoll = (float)componentDraft.Angle(componentDraft.Roll);
            // Level: the rectangle fit uses the foundation's height to set the allowed spread.
            // Tilted: a radius sample with a fixed 0.30 maximum, which the detail text then
            // quotes.
            if (fitPitch == 0f && fitRoll == 0f)
            {
                // Level: the local X/Z rectangle (rotated by yaw) against the
                // terrain's own plane.
                var footprint = ComponentRotation(foundationUp, fitYaw, 0f, 0f);
                effectiveMaximum = FoundationTerrainFit.MaxRectangleSpread((float)foundation.Size.Y);
                fitOk = FoundationTerrainFit.TryFitRectangle(snappedPoint, foundationUp,
                    footprint * Vector3.right, footprint * Vector3.forward,
                    (float)foundation.Size.X, (float)foundation.Size.Z, (float)foundation.Size.Y,
                    out fitted, out riseTowardFront, out fitReason, out fitDetail);
            }
            else
            {
                effectiveMaximum = 0.30f;
                fitOk = FoundationTerrainFit.TryFit(snappedPoint, foundationUp,
                    FoundationTerrainFit.SampleRadius((float)foundation.Size.X, (float)foundation.Size.Z), out fitted,
                    out riseTowardFront, out fitReason, out fitDetail);
            }
            if (fitOk)
            {
                // A successful fit replaces the snapped point, then the draft's vertical offset is
                // added along the local up.
                snappedPoint = fitted + foundationUp * (float)componentDraft.OffsetY;
                position = FloatingOrigin.ToWorld(snappedPoint);
            }
            else
            {
                // Fit reasons map to messages: "uneven" and "no_contact" read as uneven ground,
                // "not_terrain" as obstructed, anything else as no ground.
                ComponentAimProblem = fitReason == "uneven" || fitReason == "no_contact"
                    ? "building_aim_uneven"
                    : fitReason == "not_terrain" ? "building_aim_obstructed" : "building_aim_no_ground";
                // The height difference is shown only for uneven ground with a finite rise,
                // formatted with the measured rise and the allowed maximum.
                if (fitReason == "uneven" && !float.IsInfinity(riseTowardFront))
                    ComponentAimDetail = string.Format(CultureInfo.CurrentCulture,
                        Localization.Ui("building_aim_height_difference"),
                        riseTowardFront, effectiveMaximum);
            }
        }
        // An unfinished host is reported only when no terrain problem came first.
        if (ComponentAimProblem == "" && hostIncomplete)
            ComponentAimProblem = "building_aim_host_unfinished";
        // The final rotation uses the up at the fitted point, so a fitted foundation follows the
        // local vertical there rather than at the original hit.
        rotation = ComponentRotation(FloatingOrigin.Up(snappedPoint),
            (float)componentDraft.Angle(componentDraft.Yaw),
            (float)componentDraft.Angle(componentDraft.Pitch),
            (float)componentDraft.Angle(componentDraft.Roll));
        // The body check needs the FINAL transform; doing it before the snap
        // and fit above let a part through the column it snapped onto.
        if (ComponentAimProblem == "" && foundation != null && LocalCharacter != null)
        {
            // Hosted means a chosen support and no pitch or roll; only then may ReachProblem use
            // the exact body box.
            bool hosted = componentHost != Guid.Empty
                && componentDraft.Angle(componentDraft.Pitch) == 0 && componentDraft.Angle(componentDraft.Roll) == 0;
            ComponentAimProblem = ReachProblem(LocalCharacter.position, snappedPoint, foundation, hosted, rotation);
        }
        // Stored on every call, with the frame number, for TryRangeRing's two-frame window.
        placementSite = snappedPoint;
        placementSiteFrame = Time.frameCount;
        if (componentAimBuilding != Guid.Empty)
        {
            touchedBuildings.Add(componentAimBuilding);
            assignmentCandidates.Add(target);
        }
        // Non-foundation parts also collect every building their box touches; foundations are kept
        // out of this.
        if (foundation != null && !string.Equals(foundation.WorksiteId,
            "construction.module.foundation.v1", StringComparison.Ordinal))
            CollectTouchedBuildings(snappedPoint, rotation, foundation);
        // An explicit extension or explicit new choice is handed to Assign together with
        // everything touched.
        ComponentAssignment = BuildPlacementControls.Assign(extensionBuilding, newBuildingExplicit, touchedBuildings);
        // Ambiguity is only reported while nothing more basic is wrong.
        if (ComponentAimProblem == "" && ComponentAssignment.Kind == BuildAssignmentKind.Ambiguous)
            ComponentAimProblem = "building_aim_choose_building";
        return true;
    }

    /// <summary>
    /// The box is the part's size plus 5 cm on every side, centred half its height above the root
    /// along the rotated up. Example: a 2 × 3 × 1 part gives half extents 1.05, 1.55, 0.55.
    /// Triggers are included, so unfinished sites count as touched.
    /// </summary>
    private static void CollectTouchedBuildings(Vector3 root, Quaternion rotation,
        forever.Goap.Protocol.BlueprintOption option)
    {
        var halfExtents = new Vector3((float)option.Size.X, (float)option.Size.Y, (float)option.Size.Z) * 0.5f + Vector3.one * 0.05f;
        var center = root + rotation * Vector3.up * (float)(option.Size.Y * 0.5);
        int count = Physics.OverlapBoxNonAlloc(center, halfExtents, touchedColliders,
            rotation, PlacementMask, QueryTriggerInteraction.Collide);
        for (int i = 0; i < count; i++)
        {
            var target = touchedColliders[i] != null
                ? touchedColliders[i].GetComponentInParent<GoapBuildingTarget>() : null;
            if (target == null || target.BuildingId == Guid.Empty) continue;
            // A building enters the candidate list only the first time it is seen, while
            // touchedBuildings gets every hit, repeats included.
            if (!touchedBuildings.Contains(target.BuildingId)) assignmentCandidates.Add(target);
            touchedBuildings.Add(target.BuildingId);
        }
    }

    /// <summary>
    /// When set, TryRaycastFromCamera aims through this screen point instead of the mouse or the
    /// screen centre; AutomationLeaveBlueprintMode clears it.
    /// </summary>
    public static Vector3? AutomationAimScreen { get; set; }
    /// <summary>
    /// Opens Blueprint mode if needed and selects the entry with this exact worksite id, taking the
    /// last match if the id repeats. Component mode is then switched on directly, and the return
    /// value reports whether it is in effect.
    /// </summary>
    public static bool AutomationSelectComponent(string worksiteId)
    {
        if (!GoapClientView.BuildingRightsActive) return false;
        if (!BlueprintModeEnabled) ToggleBlueprintMode();
        var options = SelectableBlueprints();
        int found = -1;
        for (int i = 0; i < options.Count; i++)
            if (string.Equals(options[i].WorksiteId, worksiteId, StringComparison.Ordinal)) found = i;
        if (found < 0) return false;
        selectedBlueprint = found;
        if (!componentMode) SetComponentMode(true);
        return ComponentModeEnabled;
    }
    /// <summary>
    /// Clears the pinned aim as well, so later play aims by cursor again.
    /// </summary>
    public static void AutomationLeaveBlueprintMode()
    {
        AutomationAimScreen = null;
        if (BlueprintModeEnabled) ToggleBlueprintMode();
    }
    /// <summary>
    /// Result codes in order: "no_ground" without a hit, "invalid" when no pose could be built,
    /// "free" or "&lt;socket kind&gt;:&lt;host id&gt;" for a pose, and the problem key when one was
    /// found. A free placement is refused unless allowFree; the throttle is cleared so
    /// PlaceBlueprint sends at once.
    /// </summary>
    public bool AutomationClick(out string aim, bool allowFree = false)
    {
        aim = "no_ground";
        if (!TryRaycastFromCamera(out var hit))
            return false;
        if (!TryComponentPlacement(hit, out _, out _))
        {
            aim = "invalid";
            return false;
        }
        aim = ComponentSocketKind == HostedSocketKind.None
            ? "free" : ComponentSocketKind + ":" + componentSocketHost.Id.ToString("D");
        if (ComponentSocketKind == HostedSocketKind.None && !allowFree)
            return false;
        if (ComponentAimProblem != "")
        {
            aim = ComponentAimProblem;
            return false;
        }
        _nextSiteRequest = 0f;
        PlaceBlueprint();
        return true;
    }

    /// <summary>
    /// Socket placement needs socket snap in effect and a reserved module selected; a foundation
    /// goes to the side-slab path instead.
    /// </summary>
    private static bool TrySocketPlacement(RaycastHit hit, out Vec3d position, out Quaternion rotation)
    {
        position = new Vec3d();
        rotation = Quaternion.identity;
        var option = SelectedBlueprint;
        if (!SocketSnapActive || option == null || !ConstructionModuleVisuals.IsReservedModuleId(option.WorksiteId))
            return false;
        if (string.Equals(option.WorksiteId, "construction.module.foundation.v1", StringComparison.Ordinal))
            return TryFoundationSidePlacement(hit, option, out position, out rotation);
        var host = hit.collider.GetComponentInParent<GoapBuildingTarget>();
        // The host must carry a pose, a site id and a building id, and must stand level with no
        // pitch or roll.
        if (host == null || !host.HasPose || host.Id == Guid.Empty || host.BuildingId == Guid.Empty
            || host.Pitch != 0 || host.Roll != 0)
            return false;
        // Entry steps may only attach to a foundation's edge. Other parts try a plate side when
        // the hit normal is more than 60° away from the host's up and down axis (|dot| < 0.5),
        // otherwise the socket that HostedSocketPlacement.TryFindSocket finds; the yaw it picks is
        // mirrored while the draft is flipped.
        var part = new Vec3d(option.Size.X, option.Size.Y, option.Size.Z);
        var hostUp = new Vector3((float)host.Up.X, (float)host.Up.Y, (float)host.Up.Z).normalized;
        var world = FloatingOrigin.ToWorld(hit.point);
        double movementYaw;
        if (ConstructionModuleVisuals.IsDataModuleKind(option.WorksiteId, EntryStepsKind))
        {
            // Entry steps attach only to a foundation's outer edge.
            if (!string.Equals(host.WorksiteId, "construction.module.foundation.v1", StringComparison.Ordinal)
                || !HostedSocketPlacement.TryEntryEdge(host.Origin, host.Up, host.Yaw,
                    host.Size, part, world, out position, out movementYaw))
                return false;
            rotation = ComponentRotation(hostUp, (float)movementYaw, 0f, 0f);
            ComponentSocketKind = HostedSocketKind.EntryEdge;
        }
        else
        {
            // A vertical SIDE aim means the side of whatever is hosted: a wall
            // onto the plate's edge, as well as the next plate under a wall.
            if (Mathf.Abs(Vector3.Dot(hit.normal.normalized, hostUp)) < 0.5f
                && HostedSocketPlacement.TryPlateSide(host.Origin, host.Up, host.Yaw, host.Size,
                    part, world, out position, out movementYaw))
                ComponentSocketKind = HostedSocketKind.PlateSide;
            else if (!HostedSocketPlacement.TryFindSocket(host.Origin, host.Up, host.Yaw, host.Size, part,
                world, out position, out movementYaw, out var socketKind))
                return false;
            else
                ComponentSocketKind = socketKind;
            // Mirror what gravity already picked (0 or half a turn), so the
            // aligned body outline shows where the part will face.
            if (componentFlipped)
                movementYaw = BuildPlacementControls.Flip(movementYaw);
            rotation = ComponentRotation(hostUp, (float)movementYaw, 0f, 0f);
        }
        // Host and yaw are stored only on success; the caller then records the host's building for
        // the assignment.
        componentSocketHost = host;
        componentSocketYaw = movementYaw;
        return true;
    }

    // A side face's local size is [along, height, through the wall]: snap the
    // built foundation's own slab there as four of its edges straight down.
    private static bool TryFoundationSidePlacement(RaycastHit hit,
        forever.Goap.Protocol.BlueprintOption option, out Vec3d position, out Quaternion rotation)
    {
        // Places another foundation beside a built one. It returns false when no side lines up,
        // and true with a problem set when the side is found but blocked, so the outline still
        // shows.
        position = new Vec3d();
        rotation = Quaternion.identity;
        var host = hit.collider.GetComponentInParent<GoapBuildingTarget>();
        if (host == null || !host.HasPose || host.Id == Guid.Empty || host.BuildingId == Guid.Empty
            || host.Pitch != 0 || host.Roll != 0
            || !string.Equals(host.WorksiteId, "construction.module.foundation.v1", StringComparison.Ordinal))
            return false;
        var part = new Vec3d(option.Size.X, option.Size.Y, option.Size.Z);
        var world = FloatingOrigin.ToWorld(hit.point);
        // The lift is derived from the host's size, the part's size and the draft's vertical
        // offset, so raising the draft also moves the side slab.
        double lift = HostedSocketPlacement.FoundationSideLift(host.Size, part, componentDraft.OffsetY);
        if (!HostedSocketPlacement.TryFoundationSide(host.Origin, host.Up, host.Yaw, host.Size, part,
            world, lift, out var sideOrigin, out var yaw))
            return false;
        var origin = FloatingOrigin.ToLocal(sideOrigin);
        var up = FloatingOrigin.Up(origin);
        var rot = ComponentRotation(up, (float)yaw, 0f, 0f);
        // The character is passed to the slab sampling; without Active it is null.
        var character = Active != null ? Active.LocalCharacter : null;
        // Wall, foundation and automatic scaffolding already exist in this
        // family, so ANY overlap -- including a scaffold a placed part covers
        // without hitting -- is a real collision.
        if (FoundationTerrainFit.OverlapsBuilding(origin, up, rot, (float)part.X, (float)part.Y, (float)part.Z,
            out var detail))
            ComponentAimProblem = "building_aim_overlap";
        else if (!FoundationTerrainFit.TrySampleFixedSlab(origin, up, rot * Vector3.right,
            rot * Vector3.forward, (float)part.X, (float)part.Z, character, out var heights, out var where, out detail))
            ComponentAimProblem = where == "not_terrain"
                ? "building_aim_obstructed" : "building_aim_no_ground";
        else switch (HostedSocketPlacement.ClassifySideSlabTerrain(heights, part.Y))
        {
            // Ground classification, reached only when there is no overlap and sampling succeeded:
            // supported passes, a gap below the slab means too high, terrain above the top or no
            // contact means unsupported, and any other class reads as no ground.
            case SideSlabTerrain.Supported: break;
            case SideSlabTerrain.SupportGap:
                ComponentAimProblem = "building_aim_side_too_high"; break;
            case SideSlabTerrain.TerrainAboveTop:
            case SideSlabTerrain.NoContact:
                ComponentAimProblem = "building_aim_side_unsupported"; break;
            default:
                ComponentAimProblem = "building_aim_no_ground"; break;
        }
        // The rotation uses the up at the side origin in the local frame, and the socket kind
        // marks the result as a foundation side for PlaceBlueprint.
        position = sideOrigin;
        rotation = ComponentRotation(FloatingOrigin.Up(origin), (float)yaw, 0f, 0f);
        ComponentSocketKind = HostedSocketKind.FoundationSide;
        componentSocketHost = host;
        componentSocketYaw = yaw;
        return true;
    }

    /// <summary>
    /// Entry point for left clicks in Blueprint mode. Nothing happens without a selection or during
    /// the 0.5 s throttle. Components go through TryComponentPlacement; facilities are refused on
    /// triggers and sites, checked for reach and sent with the camera's yaw.
    /// </summary>
    private void PlaceBlueprint()
    {
        var option = SelectedBlueprint;
        if (option == null || Time.unscaledTime < _nextSiteRequest)
            return;
        if (!TryRaycastFromCamera(out var hit))
        {
            SimpleChatHandler.AddWarning(Localization.Ui("building_aim_no_ground"));
            return;
        }
        if (ComponentModeEnabled)
        {
            bool aimed = TryComponentPlacement(hit, out var position, out var rotation);
            // A known problem stops the request with that problem's message.
            if (aimed && ComponentAimProblem != "")
            {
                SimpleChatHandler.AddWarning(Localization.Ui(ComponentAimProblem));
            }
            else if (aimed && ComponentSocketKind != HostedSocketKind.None
                && componentSocketHost != null)
            {
                _nextSiteRequest = Time.unscaledTime + 0.5f;
                // Socket requests send a fresh draft carrying only the socket yaw; a foundation
                // side sends Guid.Empty for the host part and only the building id.
                var socketDraft = new BuildingComponentDraft { Yaw = componentSocketYaw };
                UnityLogger.Info($"[ClickToBuild] RequestBuildingComponent({option.WorksiteId}) socket {ComponentSocketKind} host {componentSocketHost.Id}");
                GameClient.RequestBuildingComponent(option.WorksiteId, position, socketDraft,
                    componentSocketHost.BuildingId,
                    ComponentSocketKind == HostedSocketKind.FoundationSide ? Guid.Empty : componentSocketHost.Id);
                return;
            }
            // Any other surface, completed ungrounded bodies included, remains
            // a free connected placement using the current local grid draft.
            else if (!TryComponentPlacement(hit, out position, out rotation))
            {
                SimpleChatHandler.AddWarning(Localization.Ui("building_request_invalid"));
                return;
            }
            else
            {
                // A free part needs a definite building: ambiguity or no chosen mode stops with a
                // warning, otherwise the request carries the effective extension (Guid.Empty for a
                // new building) and the current support.
                var effectiveExtension = EffectiveExtension;
                if (ComponentAssignment.Kind == BuildAssignmentKind.Ambiguous)
                {
                    SimpleChatHandler.AddWarning(Localization.Ui("building_aim_choose_building"));
                }
                else if (!newBuildingSelected && effectiveExtension == Guid.Empty)
                {
                    SimpleChatHandler.AddWarning(Localization.Ui("building_request_choose_mode"));
                }
                else
                {
                    _nextSiteRequest = Time.unscaledTime + 0.5f;
                    UnityLogger.Info($"[ClickToBuild] RequestBuildingComponent({option.WorksiteId}) free building {(effectiveExtension == Guid.Empty ? "new" : effectiveExtension.ToString("D"))} host {componentHost}");
                    // The shared draft is sent as it stands, offsets and angles included.
                    GameClient.RequestBuildingComponent(option.WorksiteId, position, componentDraft,
                        effectiveExtension, componentHost);
                }
            }
        }
        else if (hit.collider.isTrigger || hit.collider.GetComponentInParent<GoapBuildingTarget>() != null)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("build_no_space"));
            return;
        }
        else
        {
            if (!IsWithinReach(hit.point))
                return;
            _nextSiteRequest = Time.unscaledTime + 0.5f;
            // Facility yaw comes straight from the camera; no draft rotation applies here.
            var yaw = BlueprintYaw(hit.point, LocalUserCharacterCamera.transform.forward);
            UnityLogger.Info($"[ClickToBuild] RequestPlaceBlueprint({option.WorksiteId}) at {hit.point} yaw {yaw:0}");
            // With building rights the request carries the assignment; without them a plain
            // placement request is sent with world coordinates.
            if (GoapClientView.BuildingRightsActive)
            {
                if (!newBuildingSelected && extensionBuilding == Guid.Empty)
                {
                    SimpleChatHandler.AddWarning(Localization.Ui("building_request_choose_mode"));
                    return;
                }
                GameClient.RequestBuildingBlueprint(option.WorksiteId,
                    FloatingOrigin.ToWorld(hit.point), yaw, !newBuildingSelected, extensionBuilding);
            }
            else
                GameClient.RequestPlaceBlueprint(option.WorksiteId, FloatingOrigin.ToWorldVector3(hit.point), yaw);
        }
    }

    /// <summary>
    /// An explicit extension wins; an explicit new building or an assignment that is not an
    /// existing building means a new building (Guid.Empty); otherwise the automatically assigned
    /// building is extended.
    /// </summary>
    private static Guid EffectiveExtension =>
        extensionBuilding != Guid.Empty ? extensionBuilding
            : newBuildingExplicit || ComponentAssignment.Kind != BuildAssignmentKind.ExistingBuilding
                ? Guid.Empty : ComponentAssignment.Building;

    /// <summary>
    /// Returns true whenever the focus is a deliverable site, even when the player is out of reach
    /// or the 0.5 s throttle holds the request back, so callers treat the input as handled.
    /// </summary>
    private bool TryDeliverToFocusedSite()
    {
        if (!TargetingOverlay.TryGetFocus(out var focus)
            || focus.Kind != TargetingOverlay.FocusKind.Building || !IsDeliverableSite(focus.Building))
            return false;
        if (!focus.InReach)
        {
            SimpleChatHandler.AddWarning(string.Format(CultureInfo.CurrentCulture,
                Localization.Ui("work_out_of_reach"), focus.Building.WorkReach));
            return true;
        }
        if (Time.unscaledTime < _nextSiteRequest)
            return true;
        _nextSiteRequest = Time.unscaledTime + 0.5f;
        UnityLogger.Info($"[ClickToBuild] RequestDeliverToSite({focus.Building.Id})");
        GameClient.RequestDeliverToSite(focus.Building.Id.ToString());
        return true;
    }

    /// <summary>
    /// When the result dialog or the access panel draws, the rest of the build UI is skipped this
    /// frame; crafted placement shows only its usage label.
    /// </summary>
    private void OnGUI()
    {
        if (BuildingRequestClient.DrawResultDialog())
            return;
        if (BuildingAccessPanel.Draw())
            return;
        if (CraftedPlacementActive)
        {
            GUI.Label(new Rect(20f, Screen.height - 100f, 650f, 65f), Localization.Ui("crafted_placement_usage"));
            return;
        }
        if (BlueprintModeEnabled)
        {
            var options = SelectableBlueprints();
            var rows = new string[options.Count];
            // Each row is tagged as a part or a facility and shows the plan's name with its cost.
            for (int i = 0; i < rows.Length; i++)
                rows[i] = Localization.Ui(IsModule(options[i]) ? "building_list_part_tag" : "building_list_facility_tag")
                    + " " + BlueprintHint(options[i]);
            // An empty list shows the reason as its single row, and the last DrawList argument is
            // false then.
            if (rows.Length == 0) rows = new[] { Localization.Ui(EmptyBlueprintReason()) };
            int selected = selectedBlueprint >= 0 && selectedBlueprint < options.Count ? selectedBlueprint : -1;
            int clicked = UnityUI.DrawList(BlueprintListTitle(options), rows, selected, ref blueprintScroll, false,
                options.Count > 0);
            // A clicked row goes through SelectBlueprint, which may switch component mode.
            if (clicked >= 0) SelectBlueprint(clicked);
            if (!string.IsNullOrEmpty(BlueprintAimStatus))
            {
                var style = new GUIStyle(GUI.skin.box) { wordWrap = true, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                style.normal.textColor = Color.white;
                string status = Localization.Ui(BlueprintAimStatus);
                // The detail line belongs to the component problem, so it is appended only when
                // the status shown is that problem.
                if (BlueprintAimStatus == ComponentAimProblem && ComponentAimDetail != "")
                    status += "\n" + ComponentAimDetail;
                // The box grows from 44 to 60 px when a detail line is present, and an 85% black
                // backing is painted behind the white text.
                var statusRect = new Rect(Screen.width * 0.5f - 280f, 96f, 560f, ComponentAimDetail != "" ? 60f : 44f);
                GUI.color = new Color(0f, 0f, 0f, 0.85f);
                GUI.DrawTexture(statusRect, Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.Box(statusRect, status, style);
            }
            if (GoapClientView.BuildingRightsActive) DrawBuildBar();
        }
        else if (buildModeEnabled)
        {
            if (!UnityUI.ShowBuildMenu)
                return;
            DesignerBuildPanel.Draw();
        }
    }

    /// <summary>
    /// The panel is 250 px tall in component mode (470 with the advanced panel) and 150 px
    /// otherwise; its width is capped at 620 px and keeps 16 px clear on each side of a narrow
    /// window.
    /// </summary>
    private static void DrawBuildBar()
    {
        bool component = ComponentModeEnabled;
        // Full W/Y/P/R on one 620-wide row overflowed on the right -- the
        // changed-colour button read as a broken edge. Two rows instead,
        // however wide the window is.
        float height = component ? (showBuildAdvancedPanel ? 470 : 250) : 150;
        float width = Mathf.Min(620, Screen.width - 32);
        var panel = ClientWindowLayout.Apply("building_bar",
            new Rect((Screen.width - width) * 0.5f, Screen.height - height - 16f, width, height), new Vector2(420f, 140f));
        GUI.Box(panel, Localization.Ui("building_bar_title"));
        var warningStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold,
            wordWrap = true, richText = false, padding = new RectOffset(8, 8, 2, 2) };
        warningStyle.normal.textColor = Color.black;
        var warningContent = new GUIContent(ComponentProtectionWarning());
        // The warning strip is measured for its text and never shorter than 46 px; the scroll area
        // takes the rest of the panel below it.
        var warning = ComponentWarningBounds(panel, warningStyle.CalcHeight(warningContent, panel.width - 20f));
        // The IMGUI box above owns the panel background. Paint the strong
        // warning surface itself, then neutralize GUI.color before the label.
        var warningColor = GUI.color;
        // The previous GUI colours are restored in finally, so later IMGUI drawing is not tinted
        // even if a draw call throws.
        var warningContentColor = GUI.contentColor;
        try
        {
            GUI.color = UiTheme.Warning;
            GUI.DrawTexture(warning, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.contentColor = Color.white;
            GUI.Label(warning, warningContent, warningStyle);
        }
        finally { GUI.color = warningColor; GUI.contentColor = warningContentColor; }
        var style = new GUIStyle(GUI.skin.label) { wordWrap = true };
        var culture = CultureInfo.CurrentCulture;
        GUILayout.BeginArea(ComponentScrollBounds(panel, warning));
        componentScroll = GUILayout.BeginScrollView(componentScroll);
        GUILayout.Label(AssignmentText(component), style);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(Localization.Ui("building_request_new"))) SelectNewBuilding();
        if (GUILayout.Button(Localization.Ui("building_bar_auto"))) SelectAutomaticBuilding();
        if (GUILayout.Button(Localization.Ui(showBuildHelp ? "building_help_close" : "building_help_open")))
        {
            showBuildHelp = !showBuildHelp;
            ClientInputFocus.ConsumeGameplayFrame();
        }
        if (component && GUILayout.Button(Localization.Ui(showBuildAdvancedPanel ? "building_bar_advanced_close" : "building_bar_advanced")))
        {
            showBuildAdvancedPanel = !showBuildAdvancedPanel;
            ClientInputFocus.ConsumeGameplayFrame();
        }
        GUILayout.EndHorizontal();
        // Candidate buttons appear only for an ambiguous component aim; choosing one pins the
        // extension.
        if (component && ComponentAssignment.Kind == BuildAssignmentKind.Ambiguous && assignmentCandidates.Count > 0)
        {
            GUILayout.BeginHorizontal();
            foreach (var candidate in assignmentCandidates)
            {
                if (candidate == null)
                    continue;
                if (GUILayout.Button(BuildingLabel(candidate))) ChooseCandidate(candidate);
            }
            GUILayout.EndHorizontal();
        }
        if (component)
        {
            GUILayout.BeginHorizontal();
            // Both switches show a "suspended" note while a held modifier overrides them.
            if (GUILayout.Button(SwitchLabel(socketSnap, SnapSuspended && socketSnap, "building_component_socket_on", "building_component_socket_off")))
            {
                socketSnap = !socketSnap;
                ClientInputFocus.ConsumeGameplayFrame();
            }
            if (GUILayout.Button(SwitchLabel(GridEnabled, gridSuspendedByModifier,
                "building_grid_on", "building_grid_off"))) ToggleGrid();
            GUILayout.EndHorizontal();
            // The climb setting and yaw/pitch/roll as one glanceable summary.
            GUILayout.BeginHorizontal();
            GUILayout.Label(string.Format(culture, Localization.Ui("building_bar_pose"),
                componentDraft.OffsetY, componentDraft.Angle(componentDraft.Yaw),
                componentDraft.Angle(componentDraft.Pitch), componentDraft.Angle(componentDraft.Roll))
                + (componentFlipped ? " " + Localization.Ui("building_bar_flipped") : ""), style);
            if (GUILayout.Button(Localization.Ui("building_bar_reset_height"), GUILayout.Width(120f))) ResetComponentHeight();
            if (GUILayout.Button(Localization.Ui("building_component_reset_rotation"), GUILayout.Width(120f))) ResetComponentRotation();
            GUILayout.EndHorizontal();
            GUILayout.Label(Localization.Ui("building_bar_shortcuts"), style);
            if (showBuildAdvancedPanel)
            {
                GUILayout.Label(componentHost == Guid.Empty ? Localization.Ui("building_component_no_support")
                    : Localization.Ui("building_component_support") + " " + componentHost.ToString("D"), style);
                if (GUILayout.Button(Localization.Ui("building_component_clear_support")))
                {
                    componentHost = Guid.Empty;
                    ClientInputFocus.ConsumeGameplayFrame();
                }
                GUILayout.Label(Localization.Ui("building_component_grid_detail"), style);
                bool angleChanged;
                // Offsets range from -12 to 12 (BuildReach) and angles from -180 to 180 with step
                // buttons.
                componentDraft.OffsetX = ComponentSlider("building_component_offset_x",
                    componentDraft.OffsetX, -12f, BuildReach, false, out _);
                componentDraft.OffsetY = ComponentSlider("building_component_offset_y",
                    componentDraft.OffsetY, -12f, BuildReach, false, out _);
                componentDraft.OffsetZ = ComponentSlider("building_component_offset_z",
                    componentDraft.OffsetZ, -12f, BuildReach, false, out _);
                componentDraft.Yaw = ComponentSlider("building_component_yaw",
                    componentDraft.Yaw, -180f, 180f, true, out angleChanged);
                // Manual yaw is an explicit request to face another way, not a
                // reason to bring the camera-facing default back later.
                if (angleChanged) componentYawInitialized = true;
                componentDraft.Pitch = ComponentSlider("building_component_pitch",
                    componentDraft.Pitch, -180f, 180f, true, out _);
                componentDraft.Roll = ComponentSlider("building_component_roll",
                    componentDraft.Roll, -180f, 180f, true, out _);
                GUILayout.Label(Localization.Ui("building_component_rotation_hint"), style);
                GUILayout.Label(Localization.Ui("building_component_preview_notice"), style);
            }
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(panel);
        if (showBuildHelp) DrawBuildHelp(panel);
    }

    private static string SwitchLabel(bool enabled, bool suspended, string onKey, string offKey) =>
        Localization.Ui(enabled ? onKey : offKey)
        + (suspended ? " " + Localization.Ui("building_bar_suspended") : "");

    /// <summary>
    /// Outside component mode: new (explicit or default), extension, or a prompt to choose. In
    /// component mode explicit choices come first, then the automatic assignment.
    /// </summary>
    private static string AssignmentText(bool component)
    {
        if (!component)
            return newBuildingSelected ? Localization.Ui(newBuildingExplicit ? "building_request_new_selected" : "building_request_new_default")
                : extensionBuilding != Guid.Empty ? Localization.Ui("building_request_extension_selected")
                : Localization.Ui("building_request_choose_mode");
        if (extensionBuilding != Guid.Empty) return Localization.Ui("building_bar_assignment_explicit_extension");
        if (newBuildingExplicit) return Localization.Ui("building_bar_assignment_explicit_new");
        switch (ComponentAssignment.Kind)
        {
            case BuildAssignmentKind.ExistingBuilding: return Localization.Ui("building_bar_assignment_extension_auto");
            case BuildAssignmentKind.Ambiguous: return Localization.Ui("building_bar_assignment_ambiguous");
            default: return Localization.Ui("building_bar_assignment_new_auto");
        }
    }

    /// <summary>
    /// Worksite name when known, else the object name, plus the first six hex digits of the
    /// building id; the "N" format has no hyphens, so 3f2a91c4-… shows as 3f2a91.
    /// </summary>
    private static string BuildingLabel(GoapBuildingTarget target)
    {
        string type = !string.IsNullOrEmpty(target.WorksiteId) ? Localization.Building(target.WorksiteId) : target.name;
        string id = target.BuildingId.ToString("N");
        return type + " · " + id.Substring(0, 6);
    }
    /// <summary>
    /// Unlike SelectNewBuilding this is not explicit, so EffectiveExtension may still follow an
    /// automatic assignment to a touched building.
    /// </summary>
    private static void SelectAutomaticBuilding()
    {
        newBuildingSelected = true; newBuildingExplicit = false; extensionBuilding = Guid.Empty;
        componentHost = Guid.Empty; ClientInputFocus.ConsumeGameplayFrame();
    }
    /// <summary>
    /// Pins the extension to the chosen candidate; the chosen support stays as it was.
    /// </summary>
    private static void ChooseCandidate(GoapBuildingTarget target)
    {
        newBuildingSelected = false; newBuildingExplicit = false; extensionBuilding = target.BuildingId;
        ClientInputFocus.ConsumeGameplayFrame();
    }

    private static string ComponentProtectionWarning() =>
        Localization.Ui("building_component_qa1_no_protection");
    /// <summary>
    /// Placed 8 px below the build bar it belongs to, in its own window slot.
    /// </summary>
    private static void DrawBuildHelp(Rect anchor)
    {
        var rect = ClientWindowLayout.Apply("building_help",
            new Rect(anchor.x, anchor.yMax + 8f, 360f, 400f), new Vector2(280f, 220f));
        UiTheme.DrawPanel(rect, UiTheme.PanelBackground, true);
        var style = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = false };
        GUILayout.BeginArea(new Rect(rect.x + 8f, rect.y + 8f, rect.width - 16f, rect.height - 16f));
        GUILayout.Label(Localization.Ui("building_help_title"), new GUIStyle(style) { fontStyle = FontStyle.Bold });
        buildHelpScroll = GUILayout.BeginScrollView(buildHelpScroll);
        GUILayout.Label(Localization.Ui("building_help_steps"), style);
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(rect);
    }

    private static string BlueprintListTitle(IReadOnlyList<forever.Goap.Protocol.BlueprintOption> options)
    {
        // The reserved module category is deliberately visible here; later
        // canonical/version metadata can replace these local socket
        // identifiers without changing the player's facility-or-module choice.
        var title = Localization.Ui("blueprint_list") + "\n" + Localization.Ui("blueprint_usage") + "\n" + Localization.Ui("building_blueprint_qa1_no_protection");
        var selected = SelectedBlueprint;
        if (selected != null)
        {
            var detail = Localization.Translate("building_description", selected.WorksiteId);
            // The client catalogue is an English fallback, so a missing entry
            // echoes the searchable id. Omit that diagnostic text in-world.
            if (detail != selected.WorksiteId)
                title += "\n" + Localization.Building(selected.WorksiteId) + ": " + detail;
            title += "\n" + Localization.Ui("building_list_plan_without_materials");
        }
        bool moduleOnly = false;
        foreach (var option in GoapClientView.Blueprints) moduleOnly |= IsModule(option);
        if (options.Count > 0 && moduleOnly && !ConstructionModuleVisuals.IsBoundCatalog(
            GoapClientView.ModuleCatalogId, GoapClientView.ModuleCatalogHash))
            title += "\n" + Localization.Ui("building_list_catalog_mismatch");
        return title;
    }

    /// <summary>
    /// The warning starts 26 px below the panel top and 10 px in from each side.
    /// </summary>
    private static Rect ComponentWarningBounds(Rect panel, float textHeight) =>
        new Rect(panel.x + 10f, panel.y + 26f, panel.width - 20f, Mathf.Max(46f, textHeight));
    /// <summary>
    /// The height is clamped at 0, so a short panel yields an empty area rather than a negative
    /// one.
    /// </summary>
    private static Rect ComponentScrollBounds(Rect panel, Rect warning) =>
        new Rect(panel.x + 10f, warning.yMax + 8f, panel.width - 20f, Mathf.Max(0f, panel.yMax - warning.yMax - 18f));

    /// <summary>
    /// Returns the new value; changed is true after a step button or a slider move, and the frame
    /// is then consumed. Angle rows show the draft's Angle form of the value.
    /// </summary>
    private static double ComponentSlider(string key, double value, float min, float max, bool angle, out bool changed)
    {
        changed = false;
        GUILayout.BeginHorizontal();
        GUILayout.Label(Localization.Ui(key), GUILayout.Width(86f));
        // Step buttons for angles; Shift takes the coarse step.
        if (angle && GUILayout.Button("−", GUILayout.Width(24f)))
        {
            value = StepComponentAngle(value, -1, Event.current.shift);
            changed = true;
        }
        float optionValue = (float)value, slid = GUILayout.HorizontalSlider(optionValue, min, max);
        // The double is compared through float, so an untouched slider keeps the original double
        // value.
        if (slid != optionValue) { value = slid; changed = true; }
        if (angle && GUILayout.Button("+", GUILayout.Width(24f)))
        {
            value = StepComponentAngle(value, 1, Event.current.shift);
            changed = true;
        }
        GUILayout.Label((angle ? componentDraft.Angle(value) : value).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
            GUILayout.Width(48f));
        GUILayout.EndHorizontal();
        if (changed) ConsumeComponentAdjustment();
        return value;
    }

    // Panel sliders are an input too: consuming the frame keeps the same
    // click from also reaching gameplay behind the window.
    private static void ConsumeComponentAdjustment()
    {
        componentAdjustedFrame = Time.frameCount;
        ClientInputFocus.ConsumeGameplayFrame();
    }

    /// <summary>
    /// The draft's Snap flag and Shift decide the step size inside BuildPlacementControls.Step.
    /// </summary>
    private static double StepComponentAngle(double value, int direction, bool coarse)
    {
        return BuildPlacementControls.Step(value, direction, componentDraft.Snap, coarse);
    }

    /// <summary>
    /// Setting componentYawInitialized keeps the camera-facing default from replacing the reset yaw
    /// of 0.
    /// </summary>
    private static void ResetComponentRotation()
    {
        componentDraft.Roll = componentDraft.Pitch = componentDraft.Yaw = 0;
        // Reset also recovers a flipped object's original heading. A later
        // R/rotation adjustment proceeds from this new zero instead of reusing
        // the pre-reset flip state.
        componentFlipped = false;
        componentYawInitialized = true;
        ConsumeComponentAdjustment();
    }

    /// <summary>
    /// Only the vertical offset is reset; X and Z stay.
    /// </summary>
    private static void ResetComponentHeight()
    {
        componentDraft.OffsetY = 0;
        ConsumeComponentAdjustment();
    }

    // Direct key adjustments belong to component placement only. Menus, visible
    // map, chat and modal surfaces already consumed ambiguous fresh presses.
    private static bool PlacementKeysAvailable => ComponentModeEnabled
        && GoapClientView.BuildingRightsActive
        && componentGeneration == ClientLogin.BuildingSessionGeneration
        && !ClientInputFocus.HasKeyboardModal && !DesignerBuildPanel.IsEditingText
        && !SimpleChatHandler.IsTyping && !ClientWindowLayout.IsInteracting
        && !UnityUI.ShowInventory && !WorldMap.IsOpen;

    // One key always changes one axis (yaw, pitch, roll or the 180-degree
    // flip); keys already bound to other actions are left out of the map.
    public static bool HandleComponentRotationKey(KeyCode key, bool coarse)
    {
        // PlacementKeysAvailable also requires the draft's session generation to match, so keys
        // are ignored after a new login even before Update drops component mode. Keys the map does
        // not recognise return false and leave the frame unconsumed.
        if (!PlacementKeysAvailable) return false;
        boundKeyNames.Clear();
        foreach (var action in KeyBindings.Defaults.Keys) boundKeyNames.Add(KeyBindings.Get(action).ToString());
        var axis = BuildPlacementControls.Map(key.ToString(), out var direction, boundKeyNames);
        switch (axis)
        {
            case BuildRotationAxis.Yaw:
                componentDraft.Yaw = BuildPlacementControls.Step(componentDraft.Yaw, direction, componentDraft.Snap, coarse);
                // Keyboard/gamepad rotation, exactly like the slider,
                // is an explicit choice of facing.
                componentYawInitialized = true;
                break;
            case BuildRotationAxis.Pitch:
                componentDraft.Pitch = BuildPlacementControls.Step(componentDraft.Pitch, direction, componentDraft.Snap, coarse);
                break;
            case BuildRotationAxis.Roll:
                componentDraft.Roll = BuildPlacementControls.Step(componentDraft.Roll, direction, componentDraft.Snap, coarse);
                break;
            case BuildRotationAxis.Flip:
                FlipComponent();
                break;
            default:
                return false;
        }
        ConsumeComponentAdjustment();
        return true;
    }

    /// <summary>
    /// Toggles the flag and flips the draft yaw at once; socket yaws are flipped later, on each
    /// aim, from the flag.
    /// </summary>
    private static void FlipComponent()
    {
        componentFlipped = !componentFlipped;
        componentDraft.Yaw = BuildPlacementControls.Flip(componentDraft.Yaw);
        componentYawInitialized = true;
    }

    /// <summary>
    /// Only NPCs other than the player's own avatar can be talked to; out of reach gives a warning,
    /// and requests are limited to one per 0.5 s through _nextTalk.
    /// </summary>
    private void TalkToFocusedNpc(TargetingOverlay.Focus focus)
    {
        if (focus.Kind != TargetingOverlay.FocusKind.Npc || focus.Npc == null)
            return;
        if (focus.Npc.IsPlayer)
            return; // your own avatar: never "some nearby presence"
        if (!focus.InReach)
        {
            SimpleChatHandler.AddWarning(string.Format(CultureInfo.CurrentCulture,
                Localization.Ui("npc_talk_out_of_reach"), focus.Npc.DisplayName));
            return;
        }
        if (Time.unscaledTime < _nextTalk)
            return;
        _nextTalk = Time.unscaledTime + 0.5f;
        UnityLogger.Info($"[ClickToBuild] RequestNpcTalk({focus.Npc.Id})");
        GameClient.RequestNpcTalk(focus.Npc.Id);
    }

    /// <summary>
    /// Unscaled time before which another talk request is ignored.
    /// </summary>
    private float _nextTalk;
    private Vector2 buildScroll;
    private Vector2 blueprintScroll;
    private static bool showBuildAdvancedPanel;
    private static bool showBuildHelp;
    private static Vector2 buildHelpScroll;
    /// <summary>
    /// Unscaled time before which another tool harvest is ignored; each harvest pushes it 1 s
    /// ahead.
    /// </summary>
    private float nextToolAction;
    /// <summary>
    /// The layer parsed from the resource id selects the tool rules; the object is taken by hand
    /// when the rules allow it, otherwise only with a usable tool. False means no usable tool,
    /// which Interact turns into a warning; during the 1 s throttle it returns true without
    /// sending.
    /// </summary>
    private bool UseFocusedTool(TargetingOverlay.Focus focus)
    {
        if (focus.Kind != TargetingOverlay.FocusKind.Vegetation
            || !VegetationId.TryParse(focus.ResourceId, out _, out var layer, out _))
            return false;
        var toolName = layer.ToString();
        bool byHand = HarvestTools.ByHand(toolName, focus.Species);
        string tool = byHand ? null : UsableHarvestTool(toolName, focus.Species);
        if (!byHand && tool == null)
            return false;
        if (Time.unscaledTime < nextToolAction)
            return true;
        nextToolAction = Time.unscaledTime + 1f;
        GameClient.RequestDestroyWorldEntity(focus.ResourceId);
        var animation = LocalCharacter != null ? LocalCharacter.GetComponentInChildren<CharacterAnimationDriver>() : null;
        if (animation != null)
        {
            // Hand harvesting plays the interact animation, tool harvesting the tool action for
            // the layer's required tool.
            if (byHand) animation.PlayInteract();
            else animation.PlayToolAction(HarvestTools.RequiredFor(toolName));
        }
        return true;
    }
    /// <summary>
    /// A tool counts when it is equipped or in the backpack and known to the equipment catalogue.
    /// </summary>
    private static string UsableHarvestTool(string layer, string species) =>
        HarvestTools.UsableTool(layer, species, EquipmentPanel.HasEquippedItem, EquipmentPanel.HasBackpackItem,
            tool => forever.Networking.Equipment.EquipmentCatalog.TryGet(tool, out _));
    /// <summary>
    /// Species with no accepted tools are always harvestable.
    /// </summary>
    public static bool CanHarvestNow(string layer, string species) =>
        HarvestTools.AcceptedFor(layer, species).Count == 0 || UsableHarvestTool(layer, species) != null;

    /// <summary>
    /// Dispatches one context action. Only "deliver", "cancel" and "pickup" reach the interact
    /// animation at the end, and deliver and cancel do so only when their request was sent; unknown
    /// actions get an error.
    /// </summary>
    public void Interact(TargetingOverlay.Focus focus, string action)
    {
        if (action == "open")
        {
            if (focus.Entity != null) EquipmentPanel.OpenChest(focus.Entity.Id);
            return;
        }
        if (action == "talk")
        {
            TalkToFocusedNpc(focus);
            return;
        }
        if (action == "craft")
        {
            if (focus.Building != null) CraftingPanel.Open(focus.Building);
            return;
        }
        else if (action == "deliver")
        {
            if (focus.Building == null || !GameClient.RequestDeliverToSite(focus.Building.Id.ToString()))
                return;
        }
        else if (action == "cancel")
        {
            if (focus.Building == null || !GameClient.RequestCancelSite(focus.Building.Id.ToString())) return;
        }
        else if (action == "extend")
        {
            SelectExtension(focus.Building);
            return;
        }
        else if (action == "building_access")
        {
            BuildingAccessPanel.Open(focus);
            return;
        }
        else if (action == "harvest")
        {
            if (!UseFocusedTool(focus))
            {
                var accepted = TargetingOverlay.AcceptedTools(focus);
                SimpleChatHandler.AddWarning(accepted.Count == 0 ? Localization.Ui("interaction_tool_required") :
                    string.Format(Localization.Ui("interaction_tool_required_item"), string.Join(" / ", accepted.Select(Localization.Item))));
                return;
            }
            return;
        }
        else if (action == "pickup")
        {
            GameClient.RequestDestroyWorldEntity(focus.ResourceId);
        }
        else if (action == "remove")
        {
            GameClient.RequestDestroyWorldEntity(focus.ResourceId);
            return;
        }
        else
        {
            SimpleChatHandler.AddError(Localization.Ui("interaction_unavailable"));
            return;
        }
        var animation = LocalCharacter != null ? LocalCharacter.GetComponentInChildren<CharacterAnimationDriver>() : null;
        if (animation != null) animation.PlayInteract();
    }

    private void Update()
    {
        // Login gives a building session a fresh generation and permission
        // token. Do not let a mode, directive or action selected for an
        // earlier server/character survive into the new one.
        if (ComponentModeEnabled && (componentGeneration != ClientLogin.BuildingSessionGeneration
            || !GoapClientView.BuildingRightsActive))
        {
            // The reset also returns the assignment to a default new building, matching what
            // opening Blueprint mode sets.
            SetComponentMode(false);
            newBuildingSelected = true;
            newBuildingExplicit = false;
            extensionBuilding = Guid.Empty;
        }
        BuildingAccessPanel.Process();
        // Lets the packet handler time out a pending catalogue transfer; any error it records is
        // picked up just below.
        NetworkClientPacketHandler.CheckBuildableAssetsTimeout();
        var buildableError = NetworkClientPacketHandler.BuildableAssetsError;
        // Reported once per change; a non-empty value becomes a chat error using the key
        // "buildable_assets_" plus the error code.
        if (buildableError != lastBuildableError)
        {
            lastBuildableError = buildableError;
            if (buildableError.Length > 0)
            {
                forever.UnityLogger.UnityLogger.Warn("[ClickToBuild] buildable assets transfer: " + buildableError);
                SimpleChatHandler.AddError(Localization.Ui("buildable_assets_" + buildableError));
            }
        }
        // Catalogues received off the main thread are applied here, one at a time.
        while (receivedBuildables.TryDequeue(out var data))
            ApplyBuildables(data);
        // Mode keys switch modes and end the frame's handling immediately, so the same press does
        // nothing else.
        if (ClientInputFocus.CanSwitchMenus && !WorldMap.IsOpen && !GlobeView.IsOpen)
        {
            if (Input.GetKeyDown(KeyBindings.Get("build")))
            {
                ClientInputFocus.PrepareModalSwitch();
                ToggleBuildMenu();
                return;
            }
            if (Input.GetKeyDown(KeyBindings.Get("nextBlueprint")))
            {
                ClientInputFocus.PrepareModalSwitch();
                ToggleBlueprintMode();
                return;
            }
        }
        // Called every frame so a selection changed elsewhere, such as by a list click or
        // automation, also updates component mode.
        SyncComponentMode();
        UpdateGridSuspension();
        // Yaw/pitch/roll and flip work without holding any mouse button.
        if (ComponentModeEnabled && PlacementKeysAvailable && !ClientInputFocus.SwitchedThisFrame)
        {
            // Shift takes the coarse step.
            bool coarse = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Rotation keys are handled before BlocksGameplay is checked; the first key that
            // changes the pose ends the frame's handling.
            foreach (var key in RotationKeys)
                if (Input.GetKeyDown(key) && HandleComponentRotationKey(key, coarse)) return;
        }
        // Everything below is gameplay input and stops while UI focus blocks gameplay.
        if (ClientInputFocus.BlocksGameplay) return;
        // The number keys form one chain, so at most one of them acts per frame, and a matching
        // one takes precedence over crafted placement and the click handling below.
        if (BlueprintModeEnabled && GoapClientView.BuildingRightsActive && Input.GetKeyDown(KeyCode.Alpha1)) SelectNewBuilding();
        else if (BlueprintModeEnabled && GoapClientView.BuildingRightsActive && Input.GetKeyDown(KeyCode.Alpha2)) ToggleComponentMode();
        else if (ComponentModeEnabled && Input.GetKeyDown(KeyCode.Alpha3)) SelectComponentHost();
        else if (ComponentModeEnabled && Input.GetKeyDown(KeyCode.Alpha4)) ToggleGrid();
        else if (ComponentModeEnabled && Input.GetKeyDown(KeyCode.Alpha5)) componentHost = Guid.Empty;
        else if (ComponentModeEnabled && Input.GetKeyDown(KeyCode.Alpha6)) socketSnap = !socketSnap;
        else if (CraftedPlacementActive)
        {
            // Escape cancels crafted placement; right click still opens the context menu.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                craftedAsset = null;
                ClientInputFocus.ConsumeGameplayFrame();
            }
            else if (Input.GetMouseButtonDown(0) && BuildPlacementControls.AllowsPlacementClick(CursorState)
                && TryRaycastFromCamera(out var hit)) RequestBuild(hit);
            else if (Input.GetMouseButtonDown(1)) OpenContext();
        }
        else
        {
        // The interact key uses the focused target's default action when there is a focus, else
        // the nearest pickup around the feet.
        if (Input.GetKeyDown(KeyBindings.Get("interact")))
        {
            if (TargetingOverlay.TryGetFocus(out var focus))
            {
                if (!ObjectInteractionMenu.UseDefault(focus)) SimpleChatHandler.AddWarning(Localization.Ui("interaction_none"));
                return;
            }
            Pickup();
        }
        // Scroll cycles blueprints in Blueprint mode; in Designer mode the wheel goes to the
        // Designer panel further down.
        if (BlueprintModeEnabled && Input.mouseScrollDelta.y != 0f)
            CycleBlueprint(Input.mouseScrollDelta.y > 0f ? 1 : -1);
        // Left click places only when a blueprint is selected and the cursor state allows it;
        // otherwise right click opens the context menu, and other input falls through to Designer
        // mode handling.
        if (SelectedBlueprint != null && Input.GetMouseButtonDown(0) && BuildPlacementControls.AllowsPlacementClick(CursorState))
        {
            PlaceBlueprint();
        }
        else if (Input.GetMouseButtonDown(1))
        {
            OpenContext();
        }
        else
        {
        if (!buildModeEnabled) return;

        // A Designer left click explains a missing or empty catalogue before aiming.
        if (Input.GetMouseButtonDown(0))
        {
            if (!HasAssetData)
                SimpleChatHandler.AddMessage(Localization.Ui("build_list_loading"));
            else if (_buildable.Assets.Count == 0)
                SimpleChatHandler.AddMessage(Localization.Ui("build_empty"));
            else
                if (TryRaycastFromCamera(out var hit)) RequestBuild(hit);
                else SimpleChatHandler.AddWarning(Localization.Ui("building_aim_no_ground"));
        }

        // The Ctrl and Alt state are passed along with the wheel delta.
        if (Input.mouseScrollDelta.y != 0f)
            DesignerBuildPanel.HandleWheel(Input.mouseScrollDelta.y, Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl), DesignerModifierHeld);
        // F is left out here, so in Designer mode only the six navigation keys reach
        // HandleRotationKey.
        foreach (var key in RotationKeys)
            if (key != KeyCode.F && Input.GetKeyDown(key)) DesignerBuildPanel.HandleRotationKey(key);
        }
        }
    }

    /// <summary>
    /// Shared by component rotation, which maps all seven through BuildPlacementControls.Map, and
    /// Designer mode, which skips F.
    /// </summary>
    private static readonly KeyCode[] RotationKeys =
    {
        KeyCode.Insert, KeyCode.Delete, KeyCode.Home, KeyCode.End,
        KeyCode.PageUp, KeyCode.PageDown, KeyCode.F
    };

    // The scene's single aim rule: the same raycast choice the prompt and both
    // click routes read, so opening the menu while pointing at a vase can
    // never offer the tree behind it.
    private void OpenContext()
    {
        // The focus is resolved from this very hit before it is read, so the menu opens for the
        // aimed target; without a hit or an overlay instance nothing opens.
        if (TryRaycastFromCamera(out var hit) && TargetingOverlay.Instance != null)
        {
            TargetingOverlay.Instance.Resolve(hit);
            if (TargetingOverlay.TryGetFocus(out var focus))
                ObjectInteractionMenu.Open(focus);
        }
    }
}
