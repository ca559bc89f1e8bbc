using System;
using System.Collections.Generic;
using System.Linq;
using forever.RuntimeSupport;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

/// <summary>
/// A viewport of the account's editable body on its own render layer.
///
/// The instance is stripped of every gameplay contributor before it is
/// enabled: scripts, joints, colliders, rigidbodies, cloth, audio, cameras,
/// lights and legacy animations are destroyed and particle systems are
/// deactivated. What remains is geometry, materials, the prefab bone
/// transforms, and at most one idle AnimationClipPlayable evaluated manually.
/// The normal gameplay avatar is untouched in every path.
/// </summary>
public sealed class CharacterModelPreview : IDisposable {
  /// <summary>
  /// Layer 31 is the highest Unity layer. The preview camera and light cull to it alone, and
  /// MaskWorldCameras removes it from every other camera.
  /// </summary>
  const int PreviewLayer = 31;
  /// <summary>
  /// LateUpdate pins the root back to this point every frame.
  /// </summary>
  static readonly Vector3 Origin = new Vector3(0, -20000, 0);
  GameObject root, model;

  /// <summary>
  /// Clips of a sourceLocal body's own controller. While any are recorded, only
  /// these clips may be played on the preview.
  /// </summary>
  readonly HashSet<AnimationClip> sourceLocalClips = new HashSet<AnimationClip>();

  /// <summary>Reused buffer for enumerating scene cameras without allocating.</summary>
  readonly Camera[] cameraBuffer = new Camera[32];
  Camera camera;
  float zoom = 1f;
/// <summary>Viewport fraction between the minimum and maximum framing distances.</summary>
  public float Zoom => zoom;
  Animator animator;
  PlayableGraph graph;
  AnimationClipPlayable playable;
  Vector3 modelPosition;
  float yaw;
  int dragControl;

  /// <summary>
  /// Bone transform the camera is framed on, or null for the default body view.
  /// Followed on every framing update, so the framing keeps tracking the hand.
  /// </summary>
  Transform focus;
  Vector3 cameraFramePosition;

  /// <summary>Viewport position of the focused bone, or (-1, -1, -1) without one.</summary>
  public Vector3 FocusViewport => camera != null && focus != null
    ? camera.WorldToViewportPoint(focus.position) : new Vector3(-1, -1, -1);

  /// <summary>True when a focused bone lies in the central part of the viewport.</summary>
  public bool FocusCentered => focus != null
    && CharacterPreviewFraming.IsCentralViewport(FocusViewport.x, FocusViewport.y, FocusViewport.z);

  /// <summary>
  /// Keeps the preview at its origin, world cameras masked off its layer and
  /// the camera framing current.
  /// </summary>
  public void LateUpdate() {
    // Does nothing until a Load has succeeded.
    if (root == null) return;
    // This runs every frame so cameras created after Load also lose the preview layer.
    MaskWorldCameras();
    root.transform.position = Origin;
    model.transform.localPosition = modelPosition;
    model.transform.localRotation = Quaternion.Euler(0, yaw, 0);
    UpdateFraming();
  }
  /// <summary>The composited rendering, or null when no body could be previewed.</summary>
  public RenderTexture Texture { get; private set; }
  public bool CanAnimate => animator != null;
  public Animator ModelAnimator => animator;

  /// <summary>
  /// Composites a delivered appearance visual onto the existing preview layer.
  /// No gameplay state is accepted beyond the transform hierarchy.
  /// </summary>
  public void IncludeVisual(GameObject visual) { if (visual != null) SetLayer(visual.transform); }

  public bool HasIdle { get; private set; }
  public float Length { get; private set; }

  public bool Load(string body, string appearance) {
    // Any previous preview is torn down first, so a failed lookup returns false with nothing left
    // loaded.
    Dispose();
    if (!AssetCache.Memory.TryGetValue(
            CharacterBodyAssets.AssetPath(body), out var assetValue)
      || !(assetValue is GameObject asset)) return false;
    root = new GameObject("CharacterPreview (visual only)");
    // Children instantiated under an inactive root get no Awake or OnEnable, so the components
    // stripped below never run.
    root.SetActive(false);
    root.transform.position = Origin;
    model = UnityEngine.Object.Instantiate(asset, root.transform, false);
    modelPosition = model.transform.localPosition;

    // DestroyImmediate removes the components before the root is activated later in this call; a
    // deferred Destroy would still let them enable.
    foreach (var behaviour in model.GetComponentsInChildren<MonoBehaviour>(true))
      UnityEngine.Object.DestroyImmediate(behaviour);
    foreach (var joint in model.GetComponentsInChildren<Joint>(true))
      UnityEngine.Object.DestroyImmediate(joint);
    foreach (var collider in model.GetComponentsInChildren<Collider>(true))
      UnityEngine.Object.DestroyImmediate(collider);
    foreach (var rigidBody in model.GetComponentsInChildren<Rigidbody>(true))
      UnityEngine.Object.DestroyImmediate(rigidBody);
    // Cloth is matched by its full type name. Null entries, such as missing scripts, are skipped.
    foreach (var cloth in model.GetComponentsInChildren<Component>(true))
      if (cloth != null && cloth.GetType().FullName == "UnityEngine.Cloth")
        UnityEngine.Object.DestroyImmediate(cloth);
    foreach (var source in model.GetComponentsInChildren<AudioSource>(true))
      UnityEngine.Object.DestroyImmediate(source);
    foreach (var listener in model.GetComponentsInChildren<AudioListener>(true))
      UnityEngine.Object.DestroyImmediate(listener);
    foreach (var childCamera in model.GetComponentsInChildren<Camera>(true))
      UnityEngine.Object.DestroyImmediate(childCamera);
    foreach (var childLight in model.GetComponentsInChildren<Light>(true))
      UnityEngine.Object.DestroyImmediate(childLight);
    foreach (var legacy in model.GetComponentsInChildren<Animation>(true))
      UnityEngine.Object.DestroyImmediate(legacy);
    // The whole particle GameObject is deactivated, so its renderers also drop out of FrameModel's
    // bounds, which count only active renderers.
    foreach (var particles in model.GetComponentsInChildren<ParticleSystem>(true))
      particles.gameObject.SetActive(false);

    // Animators are driven by the preview graph and their controllers are
    // cleared. The first humanoid animator, or on a sourceLocal body the first
    // animator whose controller holds only non-humanoid clips, is the one
    // driven; its controller's idle is kept, and a sourceLocal body also
    // records its own clips as the only ones it may play.
    AnimationClip enclosedIdle = null;
    sourceLocalClips.Clear();
    foreach (var animatorComponent in model.GetComponentsInChildren<Animator>(true)) {
      var humanoid = animatorComponent.avatar != null
        && animatorComponent.avatar.isValid && animatorComponent.avatar.isHuman;
      // A controller with no clips also passes All, but then records no clips, and Play stays
      // unrestricted.
      var sourceLocal = CharacterBodyAssets.IsSourceLocalBody(body)
        && animatorComponent.runtimeAnimatorController != null
        && animatorComponent.runtimeAnimatorController.animationClips.All(
             clip => clip != null && !clip.humanMotion);
      // Only the first qualifying animator is driven. The rest are still cleared and disabled
      // below.
      if (animator == null && (humanoid || sourceLocal)) {
        animator = animatorComponent;
        if (animatorComponent.runtimeAnimatorController != null) {
          enclosedIdle = FindIdle(animatorComponent.runtimeAnimatorController);
          if (sourceLocal)
            foreach (var clip in animatorComponent.runtimeAnimatorController.animationClips) sourceLocalClips.Add(clip);
        }
      }
      // Cleared only after the idle and the sourceLocal clips were read above, so the order
      // matters. From here on only the preview graph poses the body.
      animatorComponent.runtimeAnimatorController = null;
      animatorComponent.applyRootMotion = false;
      animatorComponent.fireEvents = false;
      animatorComponent.enabled = animatorComponent == animator;
      animatorComponent.cullingMode = AnimatorCullingMode.AlwaysAnimate;
    }
    // A sourceLocal body keeps its own materials, so the appearance is applied only to other
    // bodies.
    if (!CharacterBodyAssets.IsSourceLocalBody(body))
      CharacterAppearanceRenderer.Apply(model, appearance, body, null);
    foreach (var renderer in model.GetComponentsInChildren<Renderer>(true)) {
      renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      renderer.receiveShadows = false;
      // Skinned bounds then follow the evaluated pose instead of staying at their stored bounds.
      if (renderer is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
    }

    Texture = new RenderTexture(512, 512, 24) {name = "CharacterPreview"};
    var cameraObject = new GameObject("PreviewCamera");
    cameraObject.transform.SetParent(root.transform, false);
    // Turned 180 degrees, the camera looks along -Z at the model from the +Z position that
    // FrameModel gives it.
    cameraObject.transform.localRotation = Quaternion.Euler(0, 180, 0);
    camera = cameraObject.AddComponent<Camera>();
    camera.cullingMask = 1 << PreviewLayer;
    camera.clearFlags = CameraClearFlags.SolidColor;
    camera.backgroundColor = UiTheme.ControlBackground;
    camera.fieldOfView = 30;
    camera.nearClipPlane = 0.01f;
    camera.targetTexture = Texture;
    camera.depth = -100;
    var lightObject = new GameObject("PreviewLight");
    lightObject.transform.SetParent(root.transform, false);
    lightObject.transform.localRotation = Quaternion.Euler(35, 160, 0);
    var preview = lightObject.AddComponent<Light>();
    preview.type = LightType.Directional;
    preview.cullingMask = 1 << PreviewLayer;
    preview.shadows = LightShadows.None;
    preview.intensity = 1.1f;
    // The camera and light exist before this call, so they land on the preview layer too. Later
    // visuals need IncludeVisual.
    SetLayer(root.transform);
    // World cameras are masked before activation, so none draws the first active frame.
    MaskWorldCameras();
    root.SetActive(true);

    if (animator != null) {
      graph = PlayableGraph.Create("CharacterPreview");
      // In manual mode the graph never advances by itself; poses change only through Evaluate.
      graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
      AnimationPlayableOutput.Create(graph, "Preview", animator);
      // The borrowed catalogue idle is tried only for humanoid animators. If sourceLocal clips
      // were recorded, Play rejects it and HasIdle stays false.
      if (enclosedIdle == null && animator.isHuman) enclosedIdle = CachedIdle();
      HasIdle = enclosedIdle != null && Play(enclosedIdle);
      // The body is posed at the idle's first frame before FrameModel measures its bounds.
      if (HasIdle) Evaluate(0);
    }
    FrameModel();
    return true;
  }

  const string IdleLibrary = "assets/thirdparty/quaternius/animationcatalog.json";

  /// <summary>
  /// Picks the controller's idle clip by name through the preview catalogue,
  /// or null when none of its clips is an idle.
  /// </summary>
  static AnimationClip FindIdle(RuntimeAnimatorController controller) {
    // The first clip carrying the catalogue's chosen name wins. If the catalogue picks no name,
    // nothing matches.
    var name = CharacterPreviewCatalog.IdleClip(controller.animationClips
      .Where(clip => clip != null).Select(clip => clip.name));
    return controller.animationClips.FirstOrDefault(
      clip => clip != null && clip.name == name);
  }

  /// <summary>
  /// Borrows the first idle found among the cached controllers of the
  /// animation catalogue; null when the catalogue is missing or malformed.
  /// </summary>
  static AnimationClip CachedIdle() {
    if (!AssetCache.Memory.TryGetValue(IdleLibrary, out var value)
      || !(value is TextAsset catalogAsset)) return null;
    try {
      // Libraries are tried in catalogue order. A library whose controller is not cached is
      // skipped.
      foreach (var library in AnimationPreviewCatalog.Parse(catalogAsset.text).Libraries)
        if (AssetCache.Memory.TryGetValue(library.Controller, out var controllerValue)
          && controllerValue is RuntimeAnimatorController source) {
          var idle = FindIdle(source);
          if (idle != null) return idle;
        }
    } catch (System.FormatException) {}
    return null;
  }

  void FrameModel() {
    var renderers = model.GetComponentsInChildren<Renderer>(true);
    var found = false;
    // If no renderer is enabled and active, this unit box at the model's pivot is used, and the
    // centring below puts the pivot on the root.
    var bounds = new Bounds(model.transform.position, Vector3.one);
    foreach (var renderer in renderers)
      if (renderer.enabled && renderer.gameObject.activeInHierarchy) {
        if (!found) bounds = renderer.bounds; else bounds.Encapsulate(renderer.bounds);
        found = true;
      }
    // Moves the model so the combined bounds centre sits on the root. For example, a centre 0.9
    // above the root moves the model down by 0.9.
    model.transform.position -= bounds.center - root.transform.position;
    modelPosition = model.transform.localPosition;
    var radius = Mathf.Max(0.5f, bounds.extents.magnitude);
    // This fits a sphere of this radius inside half of the 30 degree field of view, with a 15%
    // margin. For a radius of 1: 1 / sin 15° ≈ 3.86, times 1.15 ≈ 4.44, and the far plane becomes
    // 7.44.
    var distance = radius / Mathf.Sin(15 * Mathf.Deg2Rad) * 1.15f;
    camera.transform.localPosition = new Vector3(0, 0, distance);
    cameraFramePosition = camera.transform.localPosition;
    camera.farClipPlane = distance + radius * 3;
  }

  /// <summary>
  /// Begins evaluation of one library clip from time 0. A sourceLocal body
  /// accepts only the clips of its own controller.
  /// </summary>
  public bool Play(AnimationClip clip) {
    if (!CanAnimate || clip == null || !graph.IsValid()) return false;
    // Any recorded sourceLocal clips form an allow-list; an empty set allows every clip.
    if (sourceLocalClips.Count > 0 && !sourceLocalClips.Contains(clip))
      return false;
    // At most one clip playable exists at a time.
    if (playable.IsValid()) playable.Destroy();
    playable = AnimationClipPlayable.Create(graph, clip);
    playable.SetApplyFootIK(false);
    // The playable is paused, so its time changes only through SetTime in Evaluate.
    playable.Pause();
    graph.GetOutput(0).SetSourcePlayable(playable);
    // Length keeps the last played clip's length; Stop does not reset it.
    Length = clip.length;
    return true;
  }

  public void Stop() {
    if (playable.IsValid()) playable.Destroy();
    // Rebind returns the body to its unanimated pose once the playable is gone.
    if (animator != null) animator.Rebind();
  }

  /// <summary>Evaluates the loaded clip at an absolute time; call repeatedly to replay.</summary>
  public void Evaluate(float time) {
    if (!playable.IsValid()) return;
    playable.SetTime(time);
    // A zero delta means the pose comes only from the time set above.
    graph.Evaluate(0);
    // The clip may write the model's own transform, so the preview's position and yaw are
    // reapplied.
    model.transform.localPosition = modelPosition;
    model.transform.localRotation = Quaternion.Euler(0, yaw, 0);
  }

  /// <summary>
  /// Keeps yaw in [0, 360): for example, 350 + 20 gives 10.
  /// </summary>
  public void Rotate(float degrees) { yaw = Mathf.Repeat(yaw + degrees, 360); }

  /// <summary>
  /// Applies a normalized zoom (0 near ... 1 far) to the existing preview camera.
  /// Only the viewport FOV changes; avatar, bones and animator are untouched.
  /// </summary>
  public void SetZoom(float value) {
    zoom = CharacterPreviewFraming.ClampZoom(value);
    // After Dispose there is no camera; the zoom is still stored.
    if (camera != null) camera.fieldOfView = CharacterPreviewFraming.FieldOfView(zoom);
  }

  /// <summary>
  /// Frames the camera on the humanoid hand bone; the plain body view is
  /// restored by <see cref="ResetFraming"/>.
  /// </summary>
  public void FocusHand(bool mainHand) {
    // A non-humanoid body, or no animator at all, falls back to the plain body view.
    focus = animator != null && animator.isHuman
      ? animator.GetBoneTransform(mainHand ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand)
      : null;
    UpdateFraming();
  }

  /// <summary>Restores the default full-body, default-distance framing.</summary>
  public void ResetFraming() {
    focus = null;
    SetZoom(1f);
    if (camera != null) camera.transform.localPosition = cameraFramePosition;
  }

  /// <summary>
  /// Aims the viewport camera. Without a focus the camera sits at its framed
  /// position; with one it keeps the framed distance along its forward ray
  /// and looks at the bone.
  /// </summary>
  public void UpdateFraming() {
    if (camera == null || root == null) return;
    if (focus == null) {
      camera.transform.localPosition = cameraFramePosition;
      return;
    }
    // Stays the framed Z distance back from the bone along the current forward, then turns to face
    // it.
    camera.transform.position = focus.position
      - camera.transform.forward * cameraFramePosition.z;
    camera.transform.LookAt(focus.position, root.transform.up);
  }

  /// <summary>
  /// Draws the render texture, lets the left mouse button spin the body,
  /// and magnifies the camera with the scroll wheel.
  ///
  /// The drag is claimed through the GUIUtility hot control. That is what makes
  /// the rotation deterministic rather than an artefact of event ordering: a
  /// press only starts the drag on the frame the press arrives while nothing
  /// else holds the pointer, and every subsequent move and the release are
  /// delivered while the preview owns it.
  /// </summary>
  public void Draw(Rect rect) {
    var e = Event.current;
    var control = GUIUtility.GetControlID("CharacterModelPreviewRotation".GetHashCode(),
      FocusType.Passive, rect);
    // The matching mouse-up can be consumed elsewhere. Release when this control
    // no longer owns the hot control, IMGUI is disabled, or a repaint finds the
    // left button no longer held.
    if (dragControl != 0 && (!(GUIUtility.hotControl == dragControl && GUI.enabled)
      || e.type == EventType.Repaint && !Input.GetMouseButton(0)))
      ReleaseDrag();
    if (Texture != null) GUI.DrawTexture(rect, Texture, ScaleMode.ScaleToFit, false);
    else GUI.Label(rect, Localization.Ui("character_preview_unavailable"));
    // Scroll zooms only over the rect, and only while no other control owns the pointer.
    if (e.type == EventType.ScrollWheel && rect.Contains(e.mousePosition) && GUI.enabled
      && (GUIUtility.hotControl == 0 || GUIUtility.hotControl == dragControl)) {
      SetZoom(CharacterPreviewFraming.ScrollZoom(zoom, e.delta.y));
      e.Use();
    }
    // A press claims the drag only when no control holds the pointer.
    if (e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition) && GUI.enabled
      && GUIUtility.hotControl == 0) {
      dragControl = control;
      GUIUtility.hotControl = control;
      // Cancel keyboard editing at the reported down point before IMGUI activates
      // another control from the release.
      GUIUtility.keyboardControl = 0;
      e.Use();
    } else if (dragControl != 0 && GUIUtility.hotControl == dragControl
      && e.type == EventType.MouseDrag) {
      // 0.6 degrees per pixel, so a 100 px horizontal drag turns the body 60 degrees.
      Rotate(e.delta.x * 0.6f);
      e.Use();
    } else if (dragControl != 0 && e.rawType == EventType.MouseUp && e.button == 0) {
      ReleaseDrag();
      focus = null;
      SetZoom(1f);
      if (e.type != EventType.Used) e.Use();
    }
  }

  void ReleaseDrag() {
    // The hot control is cleared only while it is still ours, so another control's claim is kept.
    if (dragControl != 0 && GUIUtility.hotControl == dragControl) GUIUtility.hotControl = 0;
    dragControl = 0;
  }

  /// <summary>
  /// Keeps every world scene camera away from the isolated preview layer so
  /// no world camera draws the preview.
  /// </summary>
  void MaskWorldCameras() {
    // The reused buffer serves while every camera fits. Beyond 32 cameras, Camera.allCameras
    // allocates a new array.
    var cameras = Camera.allCamerasCount <= cameraBuffer.Length
      ? cameraBuffer : Camera.allCameras;
    var count = cameras == cameraBuffer ? Camera.GetAllCameras(cameraBuffer) : cameras.Length;
    for (var index = 0; index < count; index++)
      if (cameras[index] != camera) cameras[index].cullingMask &= ~(1 << PreviewLayer);
  }

  static void SetLayer(Transform transform) {
    transform.gameObject.layer = PreviewLayer;
    // Recurses through inactive children too.
    foreach (Transform child in transform) SetLayer(child);
  }

  public void Dispose() {
    sourceLocalClips.Clear();
    ReleaseDrag();
    // The validity checks make repeated Dispose calls harmless.
    if (graph.IsValid()) graph.Destroy();
    // The texture is detached from the camera before it is released below.
    if (camera != null) { camera.enabled = false; camera.targetTexture = null; }
    if (root != null) {
      root.SetActive(false);
      // Destroy is deferred, so the root is deactivated first to stop it rendering this frame.
      // Yaw, zoom and focus are not reset.
      UnityEngine.Object.Destroy(root);
    }
    if (Texture != null) {
      Texture.Release();
      UnityEngine.Object.Destroy(Texture);
    }
    root = model = null;
    camera = null;
    Texture = null;
    animator = null;
    HasIdle = false;
    Length = 0;
  }
}
