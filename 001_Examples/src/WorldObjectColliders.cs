using UnityEngine;

/// <summary>
/// Gives world objects that have no blocking collider a BoxCollider sized
/// from the combined bounds of their meshes.
/// </summary>
public static class WorldObjectColliders
{
  /// <summary>Minimum size of the added box on each axis.</summary>
  const float MinSize = 0.2f;

  /// <summary>
  /// Returns an existing solid collider on the mesh hierarchy if there is one,
  /// otherwise adds a local-space BoxCollider covering every mesh filter and
  /// skinned mesh under <paramref name="root"/>. Trigger colliders don't count
  /// as blocking.
  /// </summary>
  public static Collider Ensure(GameObject root)
  {
    // Any non-trigger collider on root or a child is returned first, and then nothing is added.
    foreach (Collider c in root.GetComponentsInChildren<Collider>())
      if (!c.isTrigger)
        return c;

    // Combine local-space bounds (each mesh expressed in root space).
    Matrix4x4 toRoot = root.transform.worldToLocalMatrix;
    // This records whether combined holds a real point yet. Without it, the default Bounds at the
    // origin would be pulled into the box.
    bool any = false;
    Bounds combined = default;
    foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>())
      if (mf.sharedMesh != null)
        Encapsulate(ref combined, ref any, toRoot * mf.transform.localToWorldMatrix,
          mf.sharedMesh.bounds);
    foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>())
      if (smr.sharedMesh != null)
        Encapsulate(ref combined, ref any, toRoot * smr.transform.localToWorldMatrix,
          smr.sharedMesh.bounds);
    // With no mesh at all, this is a unit box whose bottom rests on the root pivot (center y 0.5).
    if (!any)
      combined = new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one);

    BoxCollider box = root.AddComponent<BoxCollider>();
    box.center = combined.center;
    // Flat meshes still get 0.2 on each axis, e.g. size (2, 0, 2) becomes (2, 0.2, 2).
    box.size = Vector3.Max(combined.size, Vector3.one * MinSize);
    return box;
  }

  static void Encapsulate(ref Bounds bounds, ref bool any, Matrix4x4 toRoot,
    Bounds local)
  {
    Vector3 min = local.min, max = local.max;
    // All eight corners are transformed, so rotated meshes stay inside the box. Bits 0, 1 and 2 of
    // i choose min or max on x, y and z.
    for (int i = 0; i < 8; ++i)
    {
      Vector3 p = toRoot.MultiplyPoint3x4(new Vector3(
        (i & 1) == 0 ? min.x : max.x,
        (i & 2) == 0 ? min.y : max.y,
        (i & 4) == 0 ? min.z : max.z));
      if (!any)
      {
        bounds = new Bounds(p, Vector3.zero);
        any = true;
      }
      else
        bounds.Encapsulate(p);
    }
  }
}
