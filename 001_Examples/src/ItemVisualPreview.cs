/*
 * Builds an off-screen 3D preview of an item and renders it to a texture for the inventory UI.
 * Load instantiates the cached prefab under a hidden root far from the scene and strips or
 * disables its behaviour components. It adds a private camera and light that see only layer 31,
 * then scales and centres the model so it fits a unit sphere. Rotate and Draw move the camera
 * around that sphere in response to mouse drags. LateUpdate must run each frame so that other
 * cameras keep ignoring the preview layer, and Dispose tears everything down.
 */
using System;
using UnityEngine;
using forever.Networking.Equipment;
using forever.RuntimeSupport;

/// <summary>
/// Off-screen 3D preview of an item KEY, for the inventory UI.
///
/// Pure presentation: the model is parked far below the scene (an isolated
/// stage), scripts/animators/colliders/lights are stripped or disabled, and a
/// private <see cref="Camera"/> renders it to a <see cref="RenderTexture"/> the
/// UI draws with GUI.DrawTexture. Drag to rotate. Nothing here ever feeds back
/// into world state.
/// </summary>
public sealed class ItemVisualPreview : IDisposable
{
    public string ItemKey { get; private set; } = "";
    public string AssetKey { get; private set; } = "";
    public RenderTexture Texture { get; private set; }
    public GameObject Model => model;
    /// <summary>
    /// True when the item has no model asset of its own; Apply then ignores any preset.
    /// </summary>
    public bool IsPlaceholder => ItemModelCatalog.ModelAssetKeyOf(ItemKey).Length == 0;

    const int PreviewLayer = 31;
    /// <summary>
    /// The root is put back here every LateUpdate, so the stage stays at this fixed position.
    /// </summary>
    static readonly Vector3 Origin = new Vector3(2000f, -20000f, 0f);

    GameObject root;
    GameObject model;
    Camera camera;
    /// <summary>
    /// Reused by MaskWorldCameras so that up to 32 cameras can be listed without allocating a new
    /// array.
    /// </summary>
    readonly Camera[] cameraBuffer = new Camera[32];
    float yaw = 30f;
    float pitch = 15f;
    float baseScale = 1f;
    Vector3 initialScale = Vector3.one;
    Vector3 centerOffset;
    int dragControl;

    public bool Load(string itemKey, out string reason)
    {
        // Each Load starts from an empty stage, and the previous texture is released first.
        Dispose();
        ItemKey = itemKey ?? "";
        AssetKey = ItemModelCatalog.GroundAssetKeyOf(itemKey);
        reason = "";
        // Loads nothing itself: when the prefab is not already in the memory cache, it returns
        // false and sets reason.
        if (!AssetCache.Memory.TryGetValue(ItemModelCatalog.PrefabPathOf(AssetKey), out var v)
            || !(v is GameObject prefab))
        {
            reason = "item_model_not_loaded";
            return false;
        }

        root = new GameObject("ItemPreview (visual only)");
        root.SetActive(false); // built inactive so awake scripts cannot run preview behaviour
        root.transform.position = Origin;
        model = UnityEngine.Object.Instantiate(prefab, root.transform, false);
        baseScale = 1f;

        // Components are removed while the root is still inactive. Scripts, physics, audio,
        // cameras and lights on the prefab cannot act in the world or light other objects.
        foreach (var m in model.GetComponentsInChildren<MonoBehaviour>(true))
            UnityEngine.Object.DestroyImmediate(m);
        foreach (var j in model.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
        foreach (var c in model.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
        foreach (var b in model.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(b);
        foreach (var a in model.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(a);
        foreach (var c in model.GetComponentsInChildren<Camera>(true)) UnityEngine.Object.DestroyImmediate(c);
        foreach (var l in model.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(l);
        // Animators and particle systems are only turned off rather than destroyed.
        foreach (var an in model.GetComponentsInChildren<Animator>(true)) an.enabled = false;
        foreach (var p in model.GetComponentsInChildren<ParticleSystem>(true)) p.gameObject.SetActive(false);
        foreach (var r in model.GetComponentsInChildren<Renderer>(true))
        {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        Texture = new RenderTexture(384, 384, 24) { name = "ItemPreview" };

        var cameraObject = new GameObject("ItemPreviewCamera");
        cameraObject.transform.SetParent(root.transform, false);
        camera = cameraObject.AddComponent<Camera>();
        // Bit 31 is the same bit as 1 << PreviewLayer, so this camera renders only the preview
        // layer.
        camera.cullingMask = unchecked((int)0x80000000);
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = UiTheme.ControlBackground;
        camera.fieldOfView = 30f;
        camera.nearClipPlane = 0.01f;
        camera.targetTexture = Texture;
        camera.depth = -100f; // never composited onto the game view

        var lightObject = new GameObject("ItemPreviewLight");
        lightObject.transform.SetParent(root.transform, false);
        lightObject.transform.localRotation = Quaternion.Euler(40f, 150f, 0f);
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Directional;
        light.cullingMask = unchecked((int)0x80000000);
        light.shadows = LightShadows.None;
        light.intensity = 1.15f;

        // Every object under the root, including the camera and light, is moved to the preview
        // layer.
        SetLayer(root.transform);
        MaskWorldCameras();
        // Activation must come before Frame, because Frame skips renderers that are not
        // activeInHierarchy.
        root.SetActive(true);
        Frame();
        return true;
    }

    public void Apply(ItemVisualPreset preset)
    {
        if (model == null) return;
        if (IsPlaceholder) preset = null;
        // The preset scale multiplies the fit scale, so a preset Scale of 2 doubles the normalised
        // size.
        float scale = baseScale * (preset == null ? 1f : preset.Scale);
        model.transform.localScale = initialScale * scale;
        // The same centre offset, scaled, keeps the bounds centre on the root after rescaling.
        model.transform.position = root.transform.position - model.transform.rotation * (centerOffset * scale);
        ItemVisualRuntime.Apply(model, preset, true);
    }

    void Frame()
    {
        // Fallback bounds are used when no renderer is enabled and active. They give a radius of
        // about 0.087, so the model is enlarged roughly elevenfold.
        var bounds = new Bounds(model.transform.position, Vector3.one * 0.1f);
        bool any = false;
        foreach (var r in model.GetComponentsInChildren<Renderer>(true))
        {
            if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
            if (!any) bounds = r.bounds; else bounds.Encapsulate(r.bounds);
            any = true;
        }
        // The prefab's own scale is recorded before normalising, and Apply scales relative to it.
        initialScale = model.transform.localScale;
        float radius = Mathf.Max(0.05f, bounds.extents.magnitude);
        // This scale makes the bounding sphere radius 1. Extents (0.3, 0.4, 0) give a radius of
        // 0.5 and a scale of 2.
        baseScale = 1f / radius;
        // Stored in the model's rotation frame so that it can be rescaled and rotated back in
        // Apply.
        centerOffset = Quaternion.Inverse(model.transform.rotation) * (bounds.center - model.transform.position);
        model.transform.localScale = initialScale * baseScale;
        model.transform.position = root.transform.position - model.transform.rotation * (centerOffset * baseScale);
        Place();
    }

    void Place()
    {
        if (camera == null) return;
        float distance = 1f / Mathf.Sin(15f * Mathf.Deg2Rad) * 1.2f; // bounding sphere after the normalising scale
        var rotation = Quaternion.Euler(pitch, yaw, 0f);
        camera.transform.localPosition = rotation * new Vector3(0f, 0f, -distance);
        camera.transform.localRotation = rotation;
        // With the distance of about 4.64, the far plane sits at about 34.6.
        camera.farClipPlane = distance + 30f;
    }

    public void Rotate(float yawDegrees, float pitchDegrees = 0f)
    {
        // Yaw wraps around, so 350 plus 20 gives 10. Pitch stops at 80 degrees either way so the
        // camera never flips over the pole.
        yaw = Mathf.Repeat(yaw + yawDegrees, 360f);
        pitch = Mathf.Clamp(pitch + pitchDegrees, -80f, 80f);
        Place();
    }

    // Keeps the world cameras from rendering the preview layer and pins the stage to its origin.
    public void LateUpdate()
    {
        if (root == null) return;
        // Repeated each frame so that cameras created after Load are masked as well.
        MaskWorldCameras();
        root.transform.position = Origin;
    }

    /// <summary>Draw and rotate the preview inside <paramref name="rect"/>.</summary>
    public void Draw(Rect rect, string missingReason)
    {
        var e = Event.current;
        int control = GUIUtility.GetControlID("ItemVisualPreviewRotation".GetHashCode(), FocusType.Passive, rect);
        // A drag ends if another control took the mouse or the GUI became disabled. It also ends
        // on a repaint with the left button up, which covers a release that was never delivered.
        if (dragControl != 0 && (GUIUtility.hotControl != dragControl || !GUI.enabled
            || e.type == EventType.Repaint && !Input.GetMouseButton(0)))
            ReleaseDrag();
        // Without a texture, a panel shows the reason text (or item_no_model) and no dragging is
        // possible.
        if (Texture != null)
            GUI.DrawTexture(rect, Texture, ScaleMode.ScaleToFit, false);
        else
        {
            UiTheme.DrawPanel(rect, UiTheme.ControlBackground, true);
            GUI.Label(rect, Localization.Ui(string.IsNullOrEmpty(missingReason) ? "item_no_model" : missingReason),
                new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true });
            return;
        }
        if (e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition) && GUI.enabled
            && GUIUtility.hotControl == 0)
        {
            dragControl = control;
            GUIUtility.hotControl = control;
            // Clearing keyboard focus stops a text field from keeping input during the drag.
            GUIUtility.keyboardControl = 0;
            e.Use();
        }
        else if (dragControl != 0 && GUIUtility.hotControl == dragControl && e.type == EventType.MouseDrag)
        {
            // Horizontal drag turns yaw by 0.6 degrees per pixel, and vertical drag turns pitch by
            // 0.4 degrees per pixel.
            Rotate(e.delta.x * 0.6f, e.delta.y * 0.4f);
            e.Use();
        }
        else if (dragControl != 0 && e.rawType == EventType.MouseUp && e.button == 0)
        {
            ReleaseDrag();
            if (e.type != EventType.Used) e.Use();
        }
    }

    void ReleaseDrag()
    {
        // The hot control is cleared only if this preview still owns it, so another control's
        // capture is left alone.
        if (dragControl != 0 && GUIUtility.hotControl == dragControl) GUIUtility.hotControl = 0;
        dragControl = 0;
    }

    void MaskWorldCameras()
    {
        var cameras = Camera.allCamerasCount <= cameraBuffer.Length ? cameraBuffer : Camera.allCameras;
        int count = cameras == cameraBuffer ? Camera.GetAllCameras(cameraBuffer) : cameras.Length;
        for (int i = 0; i < count; i++)
            if (cameras[i] != camera) cameras[i].cullingMask &= ~(1 << PreviewLayer);
    }

    static void SetLayer(Transform transform)
    {
        transform.gameObject.layer = PreviewLayer;
        foreach (Transform child in transform) SetLayer(child);
    }

    public void Dispose()
    {
        ReleaseDrag();
        if (camera != null)
        {
            // The camera is detached from the texture before the texture is released below.
            camera.enabled = false;
            camera.targetTexture = null;
        }
        if (root != null)
        {
            // Destroy is deferred, so deactivating the root hides it straight away within the
            // current frame.
            root.SetActive(false);
            UnityEngine.Object.Destroy(root);
        }
        if (Texture != null)
        {
            Texture.Release();
            UnityEngine.Object.Destroy(Texture);
        }
        root = model = null;
        camera = null;
        Texture = null;
        ItemKey = AssetKey = "";
    }
}
