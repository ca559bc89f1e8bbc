/*
 * Keeps world coordinates near zero by shifting the scene when a tracked position drifts too far
 * out. Install enables FloatingOrigin and subscribes OnShifted. Callers pass a position to
 * RebaseIfNeeded, which asks FloatingOrigin to shift. OnShifted then moves motors, character
 * cameras, networked entities and loaded scene roots back by the delta, syncs physics, and records
 * timing and pose error.
 */
using System.Diagnostics;
using forever.Networking.Types;
using forever.Terrain.Unity;
using forever.UnityLogger;
using KinematicCharacterController;
using KinematicCharacterController.Examples;
using UnityEngine;
using UnitySceneManagement = UnityEngine.SceneManagement;

public static class FloatingOriginScene
{
  public const float RebaseDistance = 500f;
  const string TerrainLevelRoot = "Level";
  const int MaxContainerDepth = 4;
  static bool installed;
  public static int LastShiftFrame { get; private set; } = -1;
  public static double LastShiftMs { get; private set; }
  public static float LastShiftPoseError { get; private set; }
  public static void Install()
  {
    FloatingOrigin.Enabled = true;
    // Enabled is set on every call, but the handler is subscribed only once.
    if (installed) return;
    installed = true;
    FloatingOrigin.Shifted += OnShifted;
  }
  public static bool RebaseIfNeeded(Vector3 local)
  {
    // Squared lengths are compared: (400, 0, 400) gives 320000 ≥ 250000 and rebases, while (300,
    // 0, 300) gives 180000 and does not.
    if (!FloatingOrigin.Enabled || local.sqrMagnitude < RebaseDistance * RebaseDistance)
      return false;
    var shift = FloatingOrigin.ShiftTo(local);
    if (shift == Vector3.zero) return false;
    UnityLogger.Info($"[FloatingOrigin] rebase {FloatingOrigin.ShiftCount}: delta={shift} offset={FloatingOrigin.Offset}");
    return true;
  }
  static void OnShifted(Vector3 delta)
  {
    var start = Stopwatch.GetTimestamp();
    LastShiftFrame = Time.frameCount;
    LastShiftPoseError = 0;
    // Character motors and cameras keep their own poses, so the origin shift
    // is applied to them explicitly.
    foreach (var motor in KinematicCharacterSystem.CharacterMotors)
      if (motor != null)
      {
        // before is where the motor should land; LastShiftPoseError keeps the largest gap between
        // that and the actual result across motors and cameras, and is 0 when every shift is
        // exact.
        var before = motor.TransientPosition - delta;
        motor.ShiftOrigin(delta);
        LastShiftPoseError = Mathf.Max(
          LastShiftPoseError,
          Vector3.Distance(before, motor.TransientPosition));
      }
    // Only active cameras are found, and the search runs on every shift.
    foreach (var camera in Object.FindObjectsOfType<ExampleCharacterCamera>())
    {
      var before = camera.transform.position - delta;
      camera.ShiftOrigin(delta);
      LastShiftPoseError = Mathf.Max(
        LastShiftPoseError,
        Vector3.Distance(before, camera.transform.position));
    }
    NetEntityUpdateHandler.ShiftOrigin(delta);
    for (var si = 0; si < UnitySceneManagement.SceneManager.sceneCount; si++)
    {
      var scene = UnitySceneManagement.SceneManager.GetSceneAt(si);
      if (!scene.isLoaded) continue;
      // Roots named "Level" are skipped in every loaded scene.
      foreach (var root in scene.GetRootGameObjects())
        if (root.name != TerrainLevelRoot) Shift(root.transform, delta, 0);
    }
    // Pushes the moved transforms to physics before the next simulation step or query.
    Physics.SyncTransforms();
    LastShiftMs = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
  }
  static void Shift(Transform transform, Vector3 delta, int depth)
  {
    // Motors and cameras were already shifted in OnShifted, so moving them here would apply the
    // delta twice; UI RectTransforms are left alone.
    if (transform is RectTransform) return;
    if (transform.GetComponent<KinematicCharacterMotor>() != null ||
      transform.GetComponent<ExampleCharacterCamera>() != null) return;
    // Grouping containers with identity transforms are descended into, up to a
    // bounded depth; any other transform is shifted as a whole.
    if (transform.localPosition == Vector3.zero &&
      transform.localRotation == Quaternion.identity &&
      transform.localScale == Vector3.one)
    {
      // Containers at depth 4 stop the descent and are shifted as a whole.
      if (depth >= MaxContainerDepth)
      {
        transform.position -= delta;
        return;
      }
      // Descending lets a motor or camera inside an identity container be skipped on its own
      // instead of moving with its parent.
      for (var i = 0; i < transform.childCount; i++)
        Shift(transform.GetChild(i), delta, depth + 1);
    }
    else transform.position -= delta;
  }
}
