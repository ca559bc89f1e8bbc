/*
 * Switches a character between normal and shadow-only rendering based on the distance from camera
 * to eye. Start snapshots each renderer's shadow mode and forceRenderingOff flag, and LateUpdate
 * detects a change of state. SetHidden then writes values derived from those snapshots, and
 * OnDisable restores them.
 */
using UnityEngine;
using UnityEngine.Rendering;

// Hides this character's renderers, keeping their shadows, while the view
// camera is close to the eye.
[DefaultExecutionOrder(1000)]
public sealed class FirstPersonVisibility : MonoBehaviour
{
  public Camera ViewCamera;
  public Transform Eye;
  Renderer[] renderers;
  ShadowCastingMode[] original;
  bool[] originallyOff;
  bool hidden;

  public bool IsHidden => hidden;
  void Start()
  {
    // Renderers are gathered once, inactive ones included, so renderers added later are never
    // hidden.
    renderers = GetComponentsInChildren<Renderer>(true);
    original = new ShadowCastingMode[renderers.Length];
    originallyOff = new bool[renderers.Length];
    for (var i = 0; i < renderers.Length; i++)
    {
      original[i] = renderers[i].shadowCastingMode;
      originallyOff[i] = renderers[i].forceRenderingOff;
    }
  }

  void LateUpdate()
  {
    if (ViewCamera == null || Eye == null || renderers == null) return;
    // The threshold is 0.65 world units from camera to eye.
    var shouldHide = Vector3.Distance(ViewCamera.transform.position, Eye.position) < .65f;
    if (shouldHide == hidden) return;
    SetHidden(shouldHide);
  }
  void SetHidden(bool value)
  {
    hidden = value;
    // A renderer that never cast shadows would start casting one under ShadowsOnly, so it stays
    // Off and is forced off instead.
    for (var i = 0; i < renderers.Length; i++) if (renderers[i] != null)
      renderers[i].shadowCastingMode = value
        ? (original[i] == ShadowCastingMode.Off ? ShadowCastingMode.Off : ShadowCastingMode.ShadowsOnly)
        : original[i];
    for (var i = 0; i < renderers.Length; i++) if (renderers[i] != null)
      renderers[i].forceRenderingOff = originallyOff[i] || (value && original[i] == ShadowCastingMode.Off);
  }
  void OnDisable() { if (hidden && renderers != null) SetHidden(false); }
}
