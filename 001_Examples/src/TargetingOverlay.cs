/*
 * Every frame this overlay casts a ray from the local character's camera through the builder and
 * sorts the hit into a Focus: vegetation or pickup, NPC, building or world entity. The same ray
 * drives a translucent placement ghost for blueprints, component mode, designer build mode and
 * crafted placement. LateUpdate writes the focus, and the render and GUI callbacks later in the
 * same frame read it. OnRenderObject draws GL line overlays: planned site outlines, the range
 * ring, and the focus box or cylinder. DrawRangeRing also stores ring fields that OnGUI reads to
 * show range text. OnGUI draws the crosshair and a cached target label, which is rebuilt only when
 * its input key changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using forever.RuntimeSupport;
using forever.Terrain;
using forever.Terrain.Unity;
using UnityEngine;

/// <summary>
/// Client-local HUD for the thing under the crosshair and for planned (not yet
/// constructed) construction sites.
/// </summary>
public class TargetingOverlay : MonoBehaviour {
  /// <summary>
  /// Supplies the camera, raycast, reach tests and placement transforms; while it or its camera is
  /// null, Suppressed is true and targeting, ghost and all overlays stay off.
  /// </summary>
  public ClickToBuild Builder;

  /// <summary>
  /// The most recent Awake wins; OnDestroy clears it only if it still points to this instance, so a
  /// newer overlay is not unset.
  /// </summary>
  public static TargetingOverlay Instance { get; private set; }

  /// <summary>What is currently under the crosshair, if anything.</summary>
  public static bool TryGetFocus(out Focus result) {
    // With no instance this returns default(Focus), whose Kind is None (the enum's zero value), so
    // the method then returns false.
    result = Instance != null ? Instance.focus : default(Focus);
    return result.Kind != FocusKind.None;
  }

  /// <summary>
  /// None must stay the first member: default(Focus) relies on it meaning "nothing targeted".
  /// </summary>
  public enum FocusKind {
    None,
    Entity,
    Vegetation,
    Pickup,
    Npc,
    Building,
  }

  /// <summary>
  /// Only the fields of the resolved Kind are filled. LocalBox is the selection box in the space
  /// given by BoxToWorld, and the Physical* fields are already in world space.
  /// </summary>
  public struct Focus {
    public FocusKind Kind;
    public string ResourceId;
    public string Species;
    public WorldEntityComponent Entity;

    public NpcTarget Npc;
    public GoapBuildingTarget Building;
    public Matrix4x4 BoxToWorld;
    public Bounds LocalBox;
    public bool InReach;
    // World-space physical nav/collision volume stored separately from the
    // visual/selection box. PhysicalRadius <= 0 means pass-through/none.
    public Vector3 PhysicalBase;
    public Vector3 PhysicalUp;
    public float PhysicalRadius;
    public float PhysicalHeight;
    public string CollisionProfile;
  }

  void Awake() {
    // Static handle read by TryGetFocus.
    Instance = this;
    // A settings change invalidates the cached label.
    UserSettings.Changed += InvalidateTargetLabel;
  }

  void OnDestroy() {
    // Must mirror the subscription in Awake, or the static event would keep calling a destroyed
    // component.
    UserSettings.Changed -= InvalidateTargetLabel;
    if (Instance == this) Instance = null;
    // Drops the preview object, since it is not parented under this component.
    DestroyGhost();
  }

  void InvalidateTargetLabel() {
    // Forces the next UpdateTargetLabel to rebuild its text even when the key matches, because
    // settings such as showTargetBounds change the text but are not part of TargetLabelKey.
    hasTargetLabel = false;
  }

  // A permanent debug/HUD material.
  internal static Material CreateMaterial(bool overlay) {
    // Alpha-blended and unculled, with no depth write. With overlay set, depth testing is Always,
    // so lines show through geometry; ghost materials keep the default depth test. HideAndDontSave
    // keeps it out of the scene and out of saves.
    var m = new Material(Shader.Find("Hidden/Internal-Colored")) {
      hideFlags = HideFlags.HideAndDontSave
    };
    m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
    m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
    m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
    m.SetInt("_ZWrite", 0);
    if (overlay) m.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
    m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
    return m;
  }

  static Material LineMaterial {
    // Created lazily and rebuilt if Unity has destroyed the cached material, which the Unity null
    // check detects.
    get { return lineMaterial != null ? lineMaterial : (lineMaterial = CreateMaterial(true)); }
  }
  static Material GhostMaterial {
    get { return ghostMaterial != null ? ghostMaterial : (ghostMaterial = CreateMaterial(false)); }
  }

  /// <summary>
  /// Static: every ghost renderer slot shares GhostMaterial, so setting its color tints the whole
  /// preview at once.
  /// </summary>
  static Material lineMaterial;
  static Material ghostMaterial;

  Focus focus;
  GameObject ghost;
  string ghostAsset;
  /// <summary>
  /// Last crosshair hit kept in component mode so PreserveComponentPreview can redraw the ghost
  /// while the pointer is over a window.
  /// </summary>
  RaycastHit componentPreviewHit;
  /// <summary>
  /// World-coordinate copy of componentPreviewHit.point, used to re-project after an origin shift.
  /// </summary>
  Vec3d componentPreviewWorld;
  bool hasComponentPreviewHit;
  Bounds ghostBounds;
  bool hasTargetLabel;
  TargetLabelKey targetLabelKey;
  GUIContent targetLabelContent;
  GUISkin targetLabelSkin;
  GUIStyle targetLabelStyle;
  /// <summary>
  /// Prefixes blueprint worksite ids in ghostAsset, so a blueprint and a build asset with the same
  /// name still count as different ghosts and force a rebuild.
  /// </summary>
  const string BlueprintGhostPrefix = "blueprint:";
  /// <summary>
  /// Authored localScale of the instantiated source, captured once in CreateGhost.
  /// </summary>
  Vector3 ghostBaseScale;

  static readonly Unity.Profiling.ProfilerMarker RaycastMarker = new Unity.Profiling.ProfilerMarker("TargetingOverlay.Raycast");
  static readonly Unity.Profiling.ProfilerMarker ResolveHitMarker = new Unity.Profiling.ProfilerMarker("TargetingOverlay.ResolveHit");
  static readonly Unity.Profiling.ProfilerMarker VegetationPickMarker = new Unity.Profiling.ProfilerMarker("TargetingOverlay.VegetationPick");
  static readonly Unity.Profiling.ProfilerMarker GhostMarker = new Unity.Profiling.ProfilerMarker("TargetingOverlay.Ghost");

  /// <summary>
  /// True while UI input blocks gameplay or no builder camera exists; every update and draw path
  /// returns early on it.
  /// </summary>
  bool Suppressed {
    get {
      return ClientInputFocus.BlocksGameplay || Builder == null
        || Builder.LocalUserCharacterCamera == null;
    }
  }

  // Build ghost is driven from the same camera ray as targeting (see UpdateGhost).
  void LateUpdate() {
    // The trace timing wraps UpdateTarget in try/finally, so an exception still closes the
    // Targeting span.
    long traceStart = FrameTrace.Begin();
    try {
      UpdateTarget();
    } finally {
      FrameTrace.End(FrameTrace.Targeting, traceStart);
    }
  }

  void UpdateTarget() {
    // Reset every frame so a miss, or suppression, leaves Kind None and the render and GUI code
    // draw no stale target.
    focus = default(Focus);
    if (Suppressed) {
      // While the pointer is over a window (or the component pose was just adjusted),
      // component mode keeps its last preview.
      bool ownerWindowActive = ClientWindowLayout.PointerOverWindow || ClientWindowLayout.IsInteracting;
      // When the preview cannot be kept, the ghost is hidden but not destroyed, so it reappears
      // without being rebuilt once suppression ends.
      if (!PreserveComponentPreview(ClickToBuild.ComponentAdjustedThisFrame || ownerWindowActive)) {
        hasComponentPreviewHit = false;
        SetGhostVisible(false);
      }
      return;
    }

    RaycastHit hit;
    bool has;
    using (RaycastMarker.Auto()) {
      // `hit` is only meaningful when `has` is true; UpdateGhost still receives it either way and
      // checks hasHit itself.
      has = Builder.TryRaycastFromCamera(out hit);
    }
    if (has) {
      using (ResolveHitMarker.Auto()) {
        ResolveHit(hit);
      }
    }
    // Component mode remembers the last crosshair hit for PreserveComponentPreview.
    if (!ClickToBuild.ComponentModeEnabled) hasComponentPreviewHit = false;
    else if (has) {
      hasComponentPreviewHit = true;
      componentPreviewHit = hit;
      // Stored in world coordinates so it survives a floating-origin shift.
      componentPreviewWorld = FloatingOrigin.ToWorld(hit.point);
    }

    // Runs even on a miss so UpdateGhost can hide the ghost and set the no-ground status.
    using (GhostMarker.Auto()) {
      UpdateGhost(has, hit);
    }
  }

  bool PreserveComponentPreview(bool overWindow) {
    // Keeps the preview only in component mode, over a window or during a component adjustment,
    // with a camera present and no keyboard modal, inventory or world map open.
    bool componentModal = overWindow && ClickToBuild.ComponentModeEnabled
      && Builder != null && Builder.LocalUserCharacterCamera != null
      && !ClientInputFocus.HasKeyboardModal && !UnityUI.ShowInventory && !WorldMap.IsOpen;
    // A retained hit whose collider has since been destroyed (Unity null) is dropped rather than
    // reused.
    if (!(componentModal && hasComponentPreviewHit) || componentPreviewHit.collider == null) return false;
    // The retained hit may come from a previous floating origin: re-project its world point.
    var h = componentPreviewHit;
    // The struct copy keeps the stored hit unchanged; only the copy gets the point converted to
    // current local coordinates.
    h.point = FloatingOrigin.ToLocal(componentPreviewWorld);
    // Focus was reset at the top of UpdateTarget, so the Npc and Building checks in UpdateGhost
    // see Kind None here.
    UpdateGhost(true, h);
    return true;
  }

  void ResolveHit(RaycastHit hit) {
    // Base reach test on the hit point. Vegetation with a trunk collider replaces it with a trunk
    // test, and buildings AND it with the work-reach test.
    bool inReach = Builder.InReach(hit.point);
    string resourceId = null, species = null;
    VegetationInstance vi = default(VegetationInstance); Bounds localBox = default(Bounds);
    Matrix4x4 boxToWorld = default(Matrix4x4);
    // Searches parents, so a hit on any child collider of a building, NPC or entity counts.
    bool isServerEntity = hit.collider != null
      && (hit.collider.GetComponentInParent<GoapBuildingTarget>() != null
        || hit.collider.GetComponentInParent<NpcTarget>() != null
        || hit.transform.GetComponentInParent<WorldEntityComponent>() != null);
    bool isVegetation;
    using (VegetationPickMarker.Auto()) {
      // A Building / NPC / WorldEntity collider always outranks vegetation.
      isVegetation = !isServerEntity
        && ClickToBuild.TryPickVegetation(hit, out resourceId, out species, out vi)
        && VegetationPicking.TryRenderedBounds(resourceId, in vi, out localBox, out boxToWorld);
    }
    if (isVegetation) {
      // The instance's species enum indexes the catalog directly.
      var vegetation = MapManager.ProceduralView; var speciesDefinition = vegetation.Vegetation.Catalog[(int)vi.Species];
      Vector3 trunkBase = vegetation.Vegetation.BaseUnityPosition(vi);
      // Up is the world up at the trunk base, independent of the floating origin.
      Vector3 up = FloatingOrigin.Up(trunkBase);
      // Physical radius scales with the instance; for example, ColliderRadius 0.3 at Scale 2 gives
      // 0.6 m. A radius of 0 keeps the plain hit-point reach result.
      float pr = speciesDefinition.ColliderRadius * vi.Scale;
      // The reach check uses at least NavClearance.DefaultHeight as cylinder height, so very short
      // plants still get a full-height reach volume.
      if (pr > 0f) inReach = Builder.InTrunkReach(trunkBase, up, pr,
        Mathf.Max(speciesDefinition.ColliderHeight * vi.Scale, NavClearance.DefaultHeight),
        out float unusedTrunkEdge);
      // PhysicalHeight is at least the diameter: ColliderHeight 0.5, ColliderRadius 0.4, Scale 1
      // gives max(0.5, 0.8) = 0.8 m. Pickable species become Pickup rather than Vegetation.
      focus = new Focus {
        Kind = speciesDefinition.Pickable ? FocusKind.Pickup : FocusKind.Vegetation,
        ResourceId = resourceId, Species = species, InReach = inReach,
        BoxToWorld = boxToWorld, LocalBox = localBox,
        PhysicalBase = trunkBase, PhysicalUp = up, PhysicalRadius = pr,
        PhysicalHeight = Mathf.Max(speciesDefinition.ColliderHeight, 2f * speciesDefinition.ColliderRadius) * vi.Scale,
        CollisionProfile = speciesDefinition.CollisionProfile
      };
      return;
    }
    // NPC is tested before building and entity, so an NPC collider nested under a building
    // resolves as the NPC.
    var npc = hit.collider.GetComponentInParent<NpcTarget>();
    if (npc != null) {
      focus = new Focus { Kind = FocusKind.Npc, Npc = npc, ResourceId = npc.Id, InReach = inReach };
      npc.Box(out focus.BoxToWorld, out focus.LocalBox);
      return;
    }
    var building = hit.collider.GetComponentInParent<GoapBuildingTarget>();
    if (building != null) {
      // Buildings also require the work-reach test from the character's position.
      Transform c = Builder.Character;
      // With no character transform the work-reach test is skipped and counts as passed.
      bool inWorkReach = c == null || building.InWorkReach(c.position, out float _);
      // A unit box at the origin, so the outline follows the building transform's own scale and
      // rotation.
      focus = new Focus { Kind = FocusKind.Building, Building = building,
        ResourceId = building.RequestId, InReach = inReach && inWorkReach,
        BoxToWorld = building.transform.localToWorldMatrix,
        LocalBox = new Bounds(Vector3.zero, Vector3.one) };
      return;
    }
    var entity = hit.transform.GetComponentInParent<WorldEntityComponent>();
    if (entity != null) {
      focus = new Focus { Kind = FocusKind.Entity, Entity = entity, ResourceId = entity.Id.ToString(), InReach = inReach };
      // The entity box encloses every child mesh, not just the collider that was hit.
      EntityBox(entity.transform, out focus.BoxToWorld, out focus.LocalBox);
    }
  }

  /// <summary>Apply the same resolver used by LateUpdate to an externally produced hit.</summary>
  public void Resolve(RaycastHit hit) {
    // Clearing first means a hit that matches no category leaves Kind None instead of the previous
    // focus.
    focus = default(Focus);
    ResolveHit(hit);
  }

  /// <summary>
  /// Encloses every child MeshFilter's mesh bounds in the root's local space by transforming all 8
  /// corners, so rotated children still fit. With no meshes the result is a unit box at the origin.
  /// </summary>
  static void EntityBox(Transform root, out Matrix4x4 toWorld, out Bounds local) {
    toWorld = root.localToWorldMatrix;
    Matrix4x4 toLocal = root.worldToLocalMatrix;
    bool any = false;
    local = default(Bounds);
    foreach (var mf in root.GetComponentsInChildren<MeshFilter>()) {
      if (mf.sharedMesh == null) continue;
      Bounds b = mf.sharedMesh.bounds;
      // Maps mesh-local points into the root's local space (child to world, then world to root).
      Matrix4x4 m = toLocal * mf.transform.localToWorldMatrix;
      for (int i = 0; i < 8; i++) {
        // Bits 0, 1 and 2 of i choose the sign on x, y and z; for example, i = 5 (binary 101)
        // gives (+x, -y, +z).
        var p = b.center + Vector3.Scale(b.extents,
          new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        var q = m.MultiplyPoint3x4(p);
        if (!any) { local = new Bounds(q, Vector3.zero); any = true; }
        else local.Encapsulate(q);
      }
    }
    // No mesh with a sharedMesh was found.
    if (!any) local = new Bounds(Vector3.zero, Vector3.one);
  }

  void UpdateGhost(bool hasHit, RaycastHit hit) {
    // A selected blueprint takes priority over designer build mode and crafted placement.
    var blueprint = ClickToBuild.SelectedBlueprint;
    if (blueprint == null) ClickToBuild.BlueprintAimStatus = "";
    // Null asset means no ghost is wanted at all, which later destroys any existing one.
    string asset = blueprint != null ? BlueprintGhostPrefix + blueprint.WorksiteId
      : ((ClickToBuild.buildModeEnabled || ClickToBuild.CraftedPlacementActive) ? Builder.SelectedAssetName : null);
    if (blueprint != null) {
      // Component mode poses the ghost from the aimed surface instead of yawing it from the
      // camera.
      if (ClickToBuild.ComponentModeEnabled) {
        if (!hasHit) {
          ClickToBuild.BlueprintAimStatus = "building_aim_no_ground";
          SetGhostVisible(false);
          return;
        }
        // Components take their pose from the aimed surface via TryComponentPlacement.
        if (!Builder.TryComponentPlacement(hit, out Vec3d plannedBase, out Quaternion plannedRotation)) {
          ClickToBuild.BlueprintAimStatus = "building_request_invalid";
          SetGhostVisible(false);
          return;
        }
        // Rebuilds only when the asset key changes; otherwise the existing ghost object is reused.
        if (asset != ghostAsset) CreateBlueprintGhost(asset, blueprint);
        // Fallback cube: centered half its height above the base.
        if (!ghostIsModel) ghost.transform.localScale = new Vector3((float)blueprint.Size.X, (float)blueprint.Size.Y, (float)blueprint.Size.Z);
        // The planned base is in world coordinates and is converted to the current floating-origin
        // local frame before positioning.
        var lp = FloatingOrigin.ToLocal(plannedBase);
        // Model ghosts have their origin at the base. The unit cube is offset along the planned
        // rotation's up by half the blueprint height, so it sits on the base.
        ghost.transform.SetPositionAndRotation(ghostIsModel ? lp
          : lp + plannedRotation * Vector3.up * ((float)blueprint.Size.Y * 0.5f), plannedRotation);
        bool preview = ClickToBuild.ComponentSocketKind != 0;
        string problem = ClickToBuild.ComponentAimProblem;
        // Red when there is an aim problem, green when snapping to a socket, blue for free
        // placement; the status key mirrors the same three-way choice.
        GhostMaterial.color = problem != "" ? new Color(1f, 0.3f, 0.25f, 0.45f)
          : preview ? new Color(0.3f, 1f, 0.4f, 0.45f)
          : new Color(0.3f, 0.8f, 1f, 0.4f);
        ClickToBuild.BlueprintAimStatus = problem != "" ? problem
          : preview ? "building_aim_socket" : "building_aim_free";
        SetGhostVisible(true);
        return;
      }
      if (!hasHit) {
        ClickToBuild.BlueprintAimStatus = "building_aim_no_ground";
        SetGhostVisible(false);
        return;
      }
      ClickToBuild.BlueprintAimStatus = "";
      // Aiming at an NPC hides the ghost but keeps it, so it reappears without rebuilding.
      if (focus.Kind == FocusKind.Npc) {
        SetGhostVisible(false);
        return;
      }
      if (asset != ghostAsset) CreateBlueprintGhost(asset, blueprint);
      // Preview pose: the hit point, yawed from the camera forward
      // (ClickToBuild.BlueprintYaw / BlueprintRotation).
      float yaw = ClickToBuild.BlueprintYaw(hit.point, Builder.LocalUserCharacterCamera.transform.forward);
      var poseRot = ClickToBuild.BlueprintRotation(hit.point, yaw);
      // Module mesh: origin at the hit point. Fallback cube: centered half its height above it.
      ghost.transform.SetPositionAndRotation(ghostIsModel ? hit.point
        : hit.point + FloatingOrigin.Up(hit.point) * ((float)blueprint.Size.Y * 0.5f), poseRot);
      // A blueprint cannot be placed onto an existing building; otherwise it only needs the hit
      // point in reach.
      bool usable = focus.Kind != FocusKind.Building && Builder.InReach(hit.point);
      GhostMaterial.color = usable
        ? new Color(0.3f, 0.8f, 1f, 0.4f) : new Color(1f, 0.3f, 0.25f, 0.45f);
      SetGhostVisible(true);
      return;
    }
    // Holding LeftControl over an entity or building hides the ghost, leaving the target box and
    // label unobstructed.
    bool wantGhost = asset != null && hasHit
      && !((focus.Kind == FocusKind.Entity || focus.Kind == FocusKind.Building)
        && Input.GetKey(KeyCode.LeftControl));
    if (!wantGhost || focus.Kind == FocusKind.Npc) {
      SetGhostVisible(false);
      // Destroyed only when no build or placement mode wants a ghost; otherwise it is just hidden
      // for reuse.
      if (asset == null) DestroyGhost();
      return;
    }
    if (asset != ghostAsset) CreateGhost(asset);
    // CreateGhost leaves ghost null when the asset is not cached, but ghostAsset is still set, so
    // no new attempt is made until the selected asset changes.
    if (ghost == null) return;
    Builder.PlacementTransform(hit.point, out Vector3 pos, out Quaternion rot);
    ghost.transform.SetPositionAndRotation(pos, rot);
    // Crafted placement uses the authored scale; designer mode multiplies it by the panel's
    // current scale.
    ghost.transform.localScale = ghostBaseScale
      * (ClickToBuild.CraftedPlacementActive ? 1f : DesignerBuildPanel.Current.Scale);
    // Designer mode also needs a valid draft; crafted placement needs only the reach test at the
    // placement position.
    bool canPlace = (ClickToBuild.CraftedPlacementActive || DesignerBuildPanel.ValidDraft)
      && Builder.InReach(pos);
    GhostMaterial.color = canPlace
      ? new Color(0.3f, 1f, 0.4f, 0.45f) : new Color(1f, 0.3f, 0.25f, 0.45f);
    SetGhostVisible(true);
  }

  // Whether the ghost is the module's own mesh rather than the fallback cube.
  bool ghostIsModel;

  /// <summary>
  /// Tries the module's own mesh from the asset cache first and falls back to a unit cube scaled to
  /// the blueprint size. ghostIsModel records which one was built, for positioning.
  /// </summary>
  void CreateBlueprintGhost(string asset, forever.Goap.Protocol.BlueprintOption blueprint) {
    DestroyGhost();
    ghostAsset = asset;
    if (ConstructionModuleVisuals.TryCreateFromAssetCache(blueprint.WorksiteId,
        GoapClientView.ModuleCatalogId, GoapClientView.ModuleCatalogHash, out ghost)) {
      ghostIsModel = true;
      ghost.name = "BlueprintPreview (model)";
      var renderer = ghost.GetComponent<MeshRenderer>();
      // Every material slot is replaced, so the preview keeps its submesh count but renders with
      // the shared translucent material.
      var ghostMaterials = new Material[renderer.sharedMaterials.Length];
      for (int i = 0; i < ghostMaterials.Length; i++) ghostMaterials[i] = GhostMaterial;
      renderer.sharedMaterials = ghostMaterials;
      renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      renderer.receiveShadows = false;
      // The mesh's local bounds, kept alongside the ghost.
      ghostBounds = ghost.GetComponent<MeshFilter>().sharedMesh.bounds;
      return;
    }
    ghost = GameObject.CreatePrimitive(PrimitiveType.Cube);
    ghost.name = "BlueprintPreview-fallback-cube";
    // The cube's collider is removed at once, so physics queries such as the range-ring raycasts
    // cannot hit the preview.
    UnityEngine.Object.DestroyImmediate(ghost.GetComponent<Collider>());
    // Unit cube scaled to the blueprint size.
    ghost.transform.localScale = new Vector3((float)blueprint.Size.X, (float)blueprint.Size.Y, (float)blueprint.Size.Z);
    var cubeRenderer = ghost.GetComponent<Renderer>();
    cubeRenderer.sharedMaterial = GhostMaterial;
    cubeRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    cubeRenderer.receiveShadows = false;
    ghostBounds = new Bounds(Vector3.zero, Vector3.one);
  }

  void CreateGhost(string asset) {
    DestroyGhost();
    ghostAsset = asset;
    // Only a GameObject stored in the in-memory cache under the asset name can be previewed.
    if (!AssetCache.Memory.TryGetValue(asset, out object value) || !(value is GameObject source))
      return;
    ghost = UnityEngine.Object.Instantiate(source);
    // The source's authored scale; the designer panel's scale multiplies it.
    ghostBaseScale = ghost.transform.localScale;
    ghost.name = "BuildPreview";
    // Only transforms, mesh filters and renderers stay active; behaviours and colliders are
    // disabled and rigidbodies made kinematic, so the copy is purely visual and does not move.
    foreach (var c in ghost.GetComponentsInChildren<Component>(true)) {
      if (c is Transform || c is MeshFilter || c is Renderer) continue;
      if (c is Behaviour b) b.enabled = false;
      if (c is Collider col) col.enabled = false;
      if (c is Rigidbody rb) rb.isKinematic = true;
    }
    // Includes inactive children, so renderers enabled later also use the ghost material.
    foreach (var r in ghost.GetComponentsInChildren<Renderer>(true)) {
      var mats = new Material[r.sharedMaterials.Length];
      for (int i = 0; i < mats.Length; i++) mats[i] = GhostMaterial;
      r.sharedMaterials = mats;
      r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      r.receiveShadows = false;
    }
    // Reuses EntityBox to get the preview's local bounds; the matrix output is discarded.
    EntityBox(ghost.transform, out _, out ghostBounds);
  }

  void SetGhostVisible(bool visible) {
    // Calls SetActive only when the state actually changes.
    if (ghost != null && ghost.activeSelf != visible) ghost.SetActive(visible);
  }

  void DestroyGhost() {
    // Destroy is deferred by Unity, so the reference is nulled right away to stop further use this
    // frame.
    if (ghost != null) UnityEngine.Object.Destroy(ghost);
    ghost = null;
    ghostAsset = null;
    ghostIsModel = false;
  }

/// <summary>
/// Called once per camera render; each draw helper returns unless Camera.current is the local
/// character camera.
/// </summary>
void OnRenderObject() {
    DrawPlannedSiteOutlines();
    DrawRangeRing();
    // Site outlines and the range ring draw before this check, so they show even with nothing
    // targeted.
    if (Suppressed || focus.Kind == FocusKind.None || Builder == null
        || Camera.current != Builder.LocalUserCharacterCamera) return;
    // Target boxes are opt-in via the settings value ui/showTargetBounds.
    if (UserSettings.Get("ui", "showTargetBounds") != "true") {
      // Default path: only the physical cylinder of a vegetation target.
      if (focus.PhysicalRadius > 0f && (focus.Kind == FocusKind.Vegetation || focus.Kind == FocusKind.Pickup)) {
        // Default mode draws only the physical cylinder of vegetation or pickups, green in reach
        // and orange otherwise.
        LineMaterial.SetPass(0);
        GL.PushMatrix();
        GL.Begin(GL.LINES);
        GL.Color(focus.InReach
          ? new Color(0.4f, 1f, 0.5f, 0.9f) : new Color(1f, 0.55f, 0.35f, 0.7f));
        DrawCylinder(focus.PhysicalBase, focus.PhysicalUp, focus.PhysicalRadius, focus.PhysicalHeight);
        GL.End(); GL.PopMatrix();
      }
      return;
    }
    Color color;
    switch (focus.Kind) {
      case FocusKind.Pickup:     color = new Color(0.4f, 1f, 0.5f, 0.9f); break;
      case FocusKind.Entity:   color = new Color(0.4f, 0.8f, 1f, 0.9f); break;
      case FocusKind.Npc:        color = new Color(1f, 0.55f, 1f, 0.9f); break;
      case FocusKind.Building:   color = new Color(1f, 0.45f, 0.35f, 0.9f); break;
      default:                     color = new Color(1f, 0.8f, 0.3f, 0.9f); break;
    }
    // Out of reach dims RGB to 60% and sets alpha to 0.45; for example, Pickup (0.4, 1, 0.5, 0.9)
    // becomes (0.24, 0.6, 0.3, 0.45).
    if (!focus.InReach) color = new Color(color.r * 0.6f, color.g * 0.6f, color.b * 0.6f, 0.45f);
    LineMaterial.SetPass(0);
    GL.PushMatrix();
    // The boxes are drawn in the focus box's local space; the cylinder below uses world
    // coordinates and pushes no matrix.
    GL.MultMatrix(focus.BoxToWorld);
    GL.Begin(GL.LINES);
    GL.Color(color);
    // Two nested outlines, grown 4% and 10% about the center, the outer one at 35% of the alpha.
    DrawBox(focus.LocalBox, 1.04f);
    GL.Color(new Color(color.r, color.g, color.b, color.a * 0.35f));
    DrawBox(focus.LocalBox, 1.10f);
    GL.End();
    GL.PopMatrix();
    // Diagnostic nav shape in a high-contrast color.
    if (focus.PhysicalRadius > 0f) {
      // Reuses the pass set above because the GL state is still active.
      GL.PushMatrix();
      GL.Begin(GL.LINES);
      GL.Color(new Color(0.2f, 1f, 1f, focus.InReach ? 0.95f : 0.5f));
      DrawCylinder(focus.PhysicalBase, focus.PhysicalUp, focus.PhysicalRadius,
        focus.PhysicalHeight);
      GL.End();
      GL.PopMatrix();
    }
  }

  /// <summary>
  /// The ring fields are written during rendering by DrawRangeRing and read by OnGUI to show the
  /// range label.
  /// </summary>
  const int RingSegments = 48;
  bool ringVisible;
  float ringRadius;
  bool ringOutOfRange;
  /// <summary>
  /// Selects which localized range message OnGUI shows.
  /// </summary>
  bool ringIsSite;         // site WORK intention (not a component INSTALL target)
  readonly Vector3[] ringPoints = new Vector3[RingSegments];

  const float PlannedOutlineRange = 80f;
  const float PlannedPostHeight = 0.9f;

  // Work/build range ring around the current anchor, draped onto the ground.
  void DrawRangeRing() {
    // Cleared first so the GUI label disappears whenever the ring is not drawn this frame.
    ringVisible = false;
    if (Suppressed || Builder == null || Camera.current != Builder.LocalUserCharacterCamera) return;
    if (!ClickToBuild.TryRangeRing(out Vector3 anchor, out float radius, out float t)) return;
    ringVisible = true;
    ringIsSite = !ClickToBuild.ComponentModeEnabled;
    ringRadius = radius;
    // The out-of-range state turns both the ring and its label red.
    ringOutOfRange = WorkRangeRing.OutOfRange(radius, t);
    Vector3 up = FloatingOrigin.Up(anchor);
    // Any vector not parallel to up gives a perpendicular: forward normally, right when up is
    // within about 26° of the z axis.
    Vector3 side = Vector3.Cross(up, Mathf.Abs(up.z) < 0.9f ? Vector3.forward : Vector3.right).normalized;
    Vector3 fwd = Vector3.Cross(side, up);
    for (int i = 0; i < RingSegments; i++) {
      float angle = i * Mathf.PI * 2f / RingSegments;
      // Rim points lie in the plane perpendicular to the anchor's up, at the given radius.
      Vector3 rim = anchor + (side * Mathf.Cos(angle) + fwd * Mathf.Sin(angle)) * radius;
      Vector3 rimUp = FloatingOrigin.Up(rim);
      // Each rim point is draped onto the ground with a 40 m ray cast down from 20 m above, lifted
      // 0.08 m to avoid z-fighting; on a miss the flat rim point is used.
      ringPoints[i] = Physics.Raycast(rim + rimUp * 20f, -rimUp, out RaycastHit g, 40f,
        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
        ? g.point + rimUp * 0.08f : rim;
    }
    LineMaterial.SetPass(0);
    GL.PushMatrix();
    GL.Begin(GL.LINES);
    GL.Color(ringOutOfRange
      ? new Color(1f, 0.35f, 0.25f, 0.95f) : new Color(1f, 0.85f, 0.3f, 0.85f));
    // The modulo joins the last point back to the first, closing the loop.
    for (int i = 0; i < RingSegments; i++) {
      GL.Vertex(ringPoints[i]);
      GL.Vertex(ringPoints[(i + 1) % RingSegments]);
    }
    GL.End();
    GL.PopMatrix();
  }

  /// <summary>
  /// Sixteen segments form the bottom and top circles, and every fourth segment adds a vertical
  /// strut, for four struts. The basis is built the same way as in DrawRangeRing.
  /// </summary>
  static void DrawCylinder(Vector3 bottom, Vector3 up, float radius, float height) {
    Vector3 axis = Vector3.Cross(up, Mathf.Abs(up.z) < 0.9f ? Vector3.forward : Vector3.right).normalized;
    Vector3 side = Vector3.Cross(axis, up);
    Vector3 top = bottom + up * height;
    const int sides = 16;
    for (int i = 0; i < sides; i++) {
      float a = i * Mathf.PI * 2f / sides;
      float b = (i + 1) * Mathf.PI * 2f / sides;
      Vector3 r0 = (axis * Mathf.Cos(a) + side * Mathf.Sin(a)) * radius;
      Vector3 r1 = (axis * Mathf.Cos(b) + side * Mathf.Sin(b)) * radius;
      GL.Vertex(bottom + r0); GL.Vertex(bottom + r1);
      GL.Vertex(top + r0); GL.Vertex(top + r1);
      if (i % 4 == 0) { GL.Vertex(bottom + r0); GL.Vertex(top + r0); }
    }
  }

  /// <summary>
  /// Outlines planned sites within 80 m of the camera as the top face of their unit box, plus short
  /// posts at the corners.
  /// </summary>
  void DrawPlannedSiteOutlines() {
    if (Suppressed || Builder == null || Camera.current != Builder.LocalUserCharacterCamera) return;
    var sites = GoapClientView.PlannedSites;
    if (sites.Count == 0) return;
    Vector3 camPos = Camera.current.transform.position;
    // Squared distance avoids a square root per site; 80 * 80 = 6400.
    const float maxDistSq = 80f * 80f;
    LineMaterial.SetPass(0);
    GL.PushMatrix();
    GL.Begin(GL.LINES);
    GL.Color(new Color(1f, 0.7f, 0.2f, 0.85f));
    for (int i = 0; i < sites.Count; i++) {
      var site = sites[i];
      if (site == null) continue;
      var t = site.transform;
      if ((t.position - camPos).sqrMagnitude > maxDistSq) continue;
      // Top-face outline of the site's unit box, with corner posts.
Vector3 surfaceUp = t.up;
      // The four corners of the unit box's top face (local y = 0.5), taken through the site
      // transform, so scale and rotation apply.
      Vector3 origin = t.TransformPoint(new Vector3(-0.5f, 0.5f, -0.5f));
      Vector3 e1 = t.TransformPoint(new Vector3(0.5f, 0.5f, -0.5f));
      Vector3 e2 = t.TransformPoint(new Vector3(0.5f, 0.5f, 0.5f));
      Vector3 e3 = t.TransformPoint(new Vector3(-0.5f, 0.5f, 0.5f));
      // Lifts the top outline 3 cm along the site's up so it does not z-fight with the surface.
      Vector3 eps = surfaceUp * 0.03f;
      Vector3 post = surfaceUp * PlannedPostHeight;
      GL.Vertex(origin + eps); GL.Vertex(e1 + eps);
      GL.Vertex(e1 + eps); GL.Vertex(e2 + eps);
      GL.Vertex(e2 + eps); GL.Vertex(e3 + eps);
      GL.Vertex(e3 + eps); GL.Vertex(origin + eps);
      // Posts rise 0.9 m from each corner without the lift.
      GL.Vertex(origin); GL.Vertex(origin + post);
      GL.Vertex(e1); GL.Vertex(e1 + post);
      GL.Vertex(e2); GL.Vertex(e2 + post);
      GL.Vertex(e3); GL.Vertex(e3 + post);
    }
    GL.End();
    GL.PopMatrix();
  }

  /// <summary>
  /// Draws the box's 12 edges: each corner with a given bit clear is joined to the corner with that
  /// bit set, 8 corners times 3 bits halved.
  /// </summary>
  static void DrawBox(Bounds b, float grow) {
    foreach (var c in new int[] { 0, 1, 2, 3, 4, 5, 6, 7 })
      foreach (var bit in new int[] { 1, 2, 4 }) {
        if ((c & bit) != 0) continue;
        GL.Vertex(Corner(c, b, grow)); GL.Vertex(Corner(c | bit, b, grow));
      }
  }

  /// <summary>
  /// Same bit-to-sign mapping as EntityBox. Grow scales extents about the center; extents of 1 with
  /// grow 1.04 gives 1.04.
  /// </summary>
  static Vector3 Corner(int i, Bounds b, float grow) {
    return b.center + new Vector3((i & 1) == 0 ? -b.extents.x : b.extents.x,
      (i & 2) == 0 ? -b.extents.y : b.extents.y,
      (i & 4) == 0 ? -b.extents.z : b.extents.z) * grow;
  }

  /// <summary>
  /// Decides per frame whether OnGUI should draw, given the frame count and whether this is a
  /// repaint event.
  /// </summary>
  readonly MapRenderWorkBudget drawBudget = new MapRenderWorkBudget();

  void OnGUI() {
    // Non-repaint events and skipped frames return before any trace or draw work.
    if (!drawBudget.TryRepaint(Time.frameCount, Event.current.type == EventType.Repaint)) return;
    long traceStart = FrameTrace.Begin();
    try {
      DrawTarget();
    } finally {
      FrameTrace.End(FrameTrace.TargetGui, traceStart);
    }
  }

  /// <summary>
  /// Draws only with gameplay active, and reads focus and the ring fields set earlier in the frame.
  /// </summary>
  void DrawTarget() {
    if (Suppressed) return;
    // Crosshair (only while the cursor is locked)
    bool locked = Cursor.lockState == CursorLockMode.Locked;
    // GUI space has y downward, so the mouse y is flipped; a locked cursor uses the screen center.
    Vector2 mp = locked
      ? new Vector2(Screen.width * 0.5f, Screen.height * 0.5f)
      : new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
    Color prev = GUI.color;
    // White with nothing targeted, green in reach, orange out of reach.
    GUI.color = focus.Kind == FocusKind.None
      ? new Color(1, 1, 1, 0.75f) : focus.InReach ? new Color(0.5f, 1f, 0.6f, 0.95f) : new Color(1f, 0.6f, 0.4f, 0.9f);
    if (locked) {
      // Four 7×2 and 2×7 bars, leaving a 4-pixel gap at the center.
      GUI.DrawTexture(new Rect(mp.x - 9, mp.y - 1, 7, 2), Texture2D.whiteTexture);
      GUI.DrawTexture(new Rect(mp.x + 2, mp.y - 1, 7, 2), Texture2D.whiteTexture);
      GUI.DrawTexture(new Rect(mp.x - 1, mp.y - 9, 2, 7), Texture2D.whiteTexture);
      GUI.DrawTexture(new Rect(mp.x - 1, mp.y + 2, 2, 7), Texture2D.whiteTexture);
    }
    if (ringVisible) {
      GUI.color = ringOutOfRange ? new Color(1f, 0.6f, 0.45f) : new Color(1f, 0.9f, 0.55f);
      // The localized format receives the ring radius as argument {0}.
      GUI.Label(new Rect(Screen.width * 0.5f - 280, 160, 560, 24),
        string.Format(CultureInfo.CurrentCulture,
          Localization.Ui(ringIsSite ? "work_stay_in_range" : "build_stay_in_range"), ringRadius),
        new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter,
          fontStyle = FontStyle.Bold });
      GUI.color = prev;
    }
    if (focus.Kind != FocusKind.None) {
      UpdateTargetLabel();
      // The style is rebuilt only when the active GUI skin changes.
      if (targetLabelStyle == null || targetLabelSkin != GUI.skin) {
        targetLabelSkin = GUI.skin;
        targetLabelStyle = new GUIStyle(targetLabelSkin.label) {
          alignment = TextAnchor.UpperCenter, fontSize = 13, wordWrap = true
        };
      }
      // Wrapped text is measured at a width of 400, with at least 40 pixels of height.
      float height = Mathf.Max(40, targetLabelStyle.CalcHeight(targetLabelContent, 400));
      // A black copy offset by one pixel acts as a drop shadow under the colored text.
      GUI.color = Color.black;
      GUI.Label(new Rect(mp.x - 199, mp.y + 15, 400, height), targetLabelContent, targetLabelStyle);
      GUI.color = focus.InReach ? Color.white : new Color(1f, 0.75f, 0.6f);
      GUI.Label(new Rect(mp.x - 200, mp.y + 14, 400, height), targetLabelContent, targetLabelStyle);
    }
    GUI.color = prev;
  }

  void UpdateTargetLabel() {
    // Collects every input the label text depends on. Progress is rounded to a whole percent, for
    // example 0.456 gives floor(46.1) = 46, so small progress steps do not rebuild the text.
    var key = new TargetLabelKey {
      Kind = focus.Kind,
      ResourceId = focus.ResourceId,
      Species = focus.Species,
      Entity = focus.Entity,
      EntityName = focus.Entity != null ? focus.Entity.name : null,
      EntityIsStorage = focus.Entity != null && focus.Entity.IsStorage,
      Npc = focus.Npc,
      NpcName = focus.Npc != null ? focus.Npc.DisplayName : null,
      NpcIsPlayer = focus.Npc != null && focus.Npc.IsPlayer,
      Building = focus.Building,
      WorksiteId = focus.Building != null ? focus.Building.WorksiteId : null,
      BuildingCompleted = focus.Building != null && focus.Building.Completed,
      BuildingProgressPercent = focus.Building != null
        ? Mathf.FloorToInt(focus.Building.Progress * 100f + 0.5f) : 0,
      BuildingIsPlayerSite = focus.Building != null && focus.Building.IsPlayerSite,
      BuildingRightsActive = GoapClientView.BuildingRightsActive,
      BuildingId = focus.Building != null ? focus.Building.BuildingId : Guid.Empty,
      InReach = focus.InReach,
      Language = Localization.Language,
      InteractionKey = KeyBindings.Get("interact"),
      CanRemove = (focus.Entity != null && ClientPermissions.Has("world.design"))
        || (focus.Building != null && ClientPermissions.Has("world.building.remove")),
      SiteNeed = ClickToBuild.SiteNeedText(focus.Building)
    };
    // Skips the rebuild when nothing in the key changed and the label was not invalidated.
    if (hasTargetLabel && targetLabelKey.Matches(key)) return;
    targetLabelKey = key;
    if (targetLabelContent == null) targetLabelContent = new GUIContent();
    targetLabelContent.text = Describe(focus);
    // Any site-need line is appended below the main description.
    if (!string.IsNullOrEmpty(key.SiteNeed)) targetLabelContent.text += "\n" + key.SiteNeed;
    // Debug overlay: the building's identifiers.
    if (focus.Building != null && UserSettings.Get("ui", "showTargetBounds") == "true")
      targetLabelContent.text += string.Format("\n[debug] target={0} site={1} building={2:D}",
        focus.Building.Completed ? "module" : (focus.Building.HasPose ? "site_proxy" : "worksite"),
        focus.Building.RequestId, focus.Building.BuildingId);
    // With the debug setting on, vegetation labels state whether a physical cylinder exists, plus
    // its profile and radius.
    if ((focus.Kind == FocusKind.Vegetation || focus.Kind == FocusKind.Pickup)
        && UserSettings.Get("ui", "showTargetBounds") == "true")
      targetLabelContent.text += focus.PhysicalRadius > 0f
        ? string.Format("\n[debug] box=Render/Selection (non-blocking) cylinder=Physical/Nav profile={0} r={1:0.00}m",
          focus.CollisionProfile, focus.PhysicalRadius)
        : "\n[debug] box=Render/Selection (non-blocking) Physical/Nav=none profile=" + focus.CollisionProfile;
    // Marks the cached label valid until the key differs or settings change.
    hasTargetLabel = true;
  }

  /// <summary>
  /// A snapshot of the label inputs; Matches compares every field, so any new input to the text
  /// must be added both here and in Matches.
  /// </summary>
  struct TargetLabelKey {
    public FocusKind Kind;
public string ResourceId;
    public string Species;
    public WorldEntityComponent Entity;
    public string EntityName;
    public bool EntityIsStorage;
    public NpcTarget Npc;
    public string NpcName;
    public bool NpcIsPlayer;
    public GoapBuildingTarget Building;
    public string WorksiteId;
    public bool BuildingCompleted;
    public int BuildingProgressPercent;
    public bool BuildingIsPlayerSite;
    public bool BuildingRightsActive;
    public Guid BuildingId;
    public bool InReach;
    public string Language;
    public KeyCode InteractionKey;
    public bool CanRemove;
    public string SiteNeed;
    public bool Matches(TargetLabelKey other) {
      return Kind == other.Kind && ResourceId == other.ResourceId
        && Species == other.Species && Entity == other.Entity
        && EntityName == other.EntityName
        && EntityIsStorage == other.EntityIsStorage
        && Npc == other.Npc
        && NpcName == other.NpcName && NpcIsPlayer == other.NpcIsPlayer
        && Building == other.Building
        && WorksiteId == other.WorksiteId
        && BuildingCompleted == other.BuildingCompleted
        && BuildingProgressPercent == other.BuildingProgressPercent
        && BuildingIsPlayerSite == other.BuildingIsPlayerSite
        && BuildingRightsActive == other.BuildingRightsActive
        && BuildingId == other.BuildingId
        && InReach == other.InReach
        && Language == other.Language
        && InteractionKey == other.InteractionKey
        && CanRemove == other.CanRemove
        && SiteNeed == other.SiteNeed;

    }
  }

  /// <summary>
  /// Vegetation and pickups show their species; a missing NPC, building or entity reference shows
  /// the localized unknown text.
  /// </summary>
  public static string DisplayName(Focus f) {
    switch (f.Kind) {
      case FocusKind.Vegetation: return f.Species;
      case FocusKind.Pickup: return f.Species;
      case FocusKind.Npc: return f.Npc != null ? f.Npc.DisplayName : Localization.Ui("unknown");
      case FocusKind.Building: return f.Building != null ? f.Building.Describe() : Localization.Ui("unknown");
      case FocusKind.Entity:
        return f.Entity != null && f.Entity.IsStorage ? Localization.Ui("storage")
          : (f.Entity != null
            ? forever.RuntimeSupport.DesignerPlacement.Label(f.Entity.name.Replace("(Clone)", "")) : Localization.Ui("unknown"));
      default: return "";
    }
  }

  /// <summary>
  /// Only vegetation with a parseable resource id has a tool; the first accepted tool is returned,
  /// or null if the list is empty.
  /// </summary>
  public static string RequiredTool(Focus f) {
    VegetationLayer layer;
    if (f.Kind != FocusKind.Vegetation
        || !VegetationId.TryParse(f.ResourceId, out _, out layer, out _)) return null;
    var accepted = forever.RuntimeSupport.HarvestTools.AcceptedFor(layer.ToString(), f.Species);
    return accepted.Count > 0 ? accepted[0] : null;
  }

  /// <summary>Every allowed tool id (for `interaction_gather_with_any`); empty
  /// when the plant is pick only or has no valid harvest tool.</summary>
  public static IReadOnlyList<string> AcceptedTools(Focus f) {
    // Empty for anything that is not vegetation or whose id cannot be parsed.
    VegetationLayer layer;
    return f.Kind != FocusKind.Vegetation
        || !VegetationId.TryParse(f.ResourceId, out _, out layer, out _)
      ? Array.Empty<string>()
      : forever.RuntimeSupport.HarvestTools.AcceptedFor(layer.ToString(), f.Species);
  }

  /// <summary>
  /// Harvest becomes "gather by hand", "harvest with" plus the localized tools joined by " / ", or
  /// plain harvest; any other action maps to the key interaction_ plus the action name.
  /// </summary>
  static string ActionLabel(Focus f, string action) {
    if (action == "harvest")
      return GatheredByHand(f)
        ? Localization.Ui("interaction_gather_by_hand")
        : AcceptedTools(f) is { Count: > 0 } tools
          ? string.Format(Localization.Ui("interaction_harvest_with"),
            string.Join(" / ", tools.Select(Localization.Item))) : Localization.Ui("interaction_harvest");
    return Localization.Ui("interaction_" + action);
  }

  /// <summary>
  /// True only for parseable vegetation ids whose layer and species the harvest tools table marks
  /// as by hand.
  /// </summary>
  static bool GatheredByHand(Focus f) {
    VegetationLayer layer;
    return f.Kind == FocusKind.Vegetation
      && VegetationId.TryParse(f.ResourceId, out _, out layer, out _)
      && forever.RuntimeSupport.HarvestTools.ByHand(layer.ToString(), f.Species);
  }

  /// <summary>
  /// Gives the name, then " - key: action" when a default action exists, then the out-of-reach note
  /// in parentheses when not in reach.
  /// </summary>
  static string Describe(Focus f) {
    string action = ObjectInteractionMenu.DefaultAction(f);
    string key = KeyBindings.Get("interact").ToString();
    return DisplayName(f) + (action == null ? "" : " - " + key + ": " + ActionLabel(f, action))
      + (f.InReach ? "" : " (" + Localization.Ui("interaction_out_of_reach") + ")");
  }

}
