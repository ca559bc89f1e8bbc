/*
 * Places and tints equipment models held in a humanoid's hands. SetConfirmed stores presets keyed
 * by body, item and slot, and Resolve returns a confirmed one or, failing that, tries to derive a
 * rotation from the finger bones. Create parents a cached prefab to the hand bone, and Apply then
 * writes the preset's local transform and colours. Apply matches per-material tints by the path
 * and index that MaterialPath and TintTargets produce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using forever.Networking.Equipment;
using forever.RuntimeSupport;
using UnityEngine;

public static class EquipmentVisuals
{
  /// <summary>
  /// Entries go in and come out through Copy, keyed with ordinal comparison.
  /// </summary>
  static readonly Dictionary<string, EquipmentVisualPreset> confirmed = new(StringComparer.Ordinal);
  /// <summary>
  /// Encode runs before Clear, so if it throws, the previous confirmed presets stay in place.
  /// </summary>
  public static void SetConfirmed(IReadOnlyList<EquipmentVisualPreset> presets)
  {
    EquipmentVisualPresets.Encode(presets);
    confirmed.Clear();
    // Encode has already refused two presets with the same key, so Add cannot throw here.
    foreach (var p in presets) confirmed.Add(EquipmentVisualPresets.Key(p), p.Copy());
    CharacterEquipmentRenderer.RefreshPresets();
  }
  public static void ResetSession() => confirmed.Clear();
  /// <summary>
  /// The basis out-value tells the caller whether the result is confirmed, derived but unverified,
  /// or unavailable; in the last case only the identifying fields set here are filled.
  /// </summary>
  public static EquipmentVisualPreset Resolve(Animator animator, string body, string item, string slot, out string basis)
  {
    var own = new EquipmentVisualPreset { Body = body, Item = item, Slot = slot };
    if (confirmed.TryGetValue(EquipmentVisualPresets.Key(own), out var confirmedPreset))
    { basis = "equipment_visual_bc_confirmed"; return confirmedPreset.Copy(); }
    basis = "equipment_visual_basis_unavailable";
    if (animator == null || !animator.isHuman) return own;
    // Development fallback, never confirmation: derive a hand-local palm basis
    // from the finger roots. The result is reported as unverified.
    bool mainHand = slot is "main_hand";
    var hand = animator.GetBoneTransform(mainHand
      ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
    var indexRoot = animator.GetBoneTransform(mainHand
      ? HumanBodyBones.RightIndexProximal : HumanBodyBones.LeftIndexProximal);
    var littleRoot = animator.GetBoneTransform(mainHand
      ? HumanBodyBones.RightLittleProximal : HumanBodyBones.LeftLittleProximal);
    var middleRoot = animator.GetBoneTransform(mainHand
      ? HumanBodyBones.RightMiddleProximal : HumanBodyBones.LeftMiddleProximal);
    if (hand == null || indexRoot == null ||
      littleRoot == null || middleRoot == null) return own;
    // Axes are taken in hand-local space, so the rotation is relative to the hand bone that Create
    // parents the model to.
    var acrossPalm = hand.InverseTransformVector(
      indexRoot.position - littleRoot.position).normalized;
    var alongFingers = hand.InverseTransformVector(
      middleRoot.position - hand.position).normalized;
    var palmNormal = Vector3.Cross(alongFingers, acrossPalm).normalized;
    // A normalized vector has squared length 1, or 0 when its input collapsed, as when the index
    // and little roots coincide or the fingers run parallel to the across-palm axis.
    const float kDegenerateThreshold = 0.9f;
    Vector3 palmEuler;
    if (acrossPalm.sqrMagnitude < kDegenerateThreshold ||
      palmNormal.sqrMagnitude < kDegenerateThreshold) return own;
    // Forward is the palm normal and up is the across-palm axis, so local z leaves the palm and
    // local y points toward the index finger.
    palmEuler = Quaternion.LookRotation(palmNormal, acrossPalm)
      .eulerAngles;
    own.Rotation = new float[]{Signed(palmEuler.x),
      Signed(palmEuler.y), Signed(palmEuler.z)};
    basis = "equipment_visual_derived_palm_basis_unverified";
    return own;
  }
  /// <summary>
  /// Maps 0..360 to signed degrees: 270 becomes -90, while 180 stays 180.
  /// </summary>
  static float Signed(float angle) => angle > 180f ? angle - 360f : angle;
  /// <summary>
  /// Only looks in AssetCache.Memory under the lower-cased hand asset key; nothing is loaded here,
  /// and a non-GameObject asset at that path counts as missing.
  /// </summary>
  public static bool TryPrefab(string item, out GameObject prefab)
  {
    prefab = null;
    if (!EquipmentCatalog.TryGet(item, out var definition)) return false;
    var path = "assets/thirdparty/designer/generated/" + definition.HandAssetKey.ToLowerInvariant() + ".prefab";
    if (!AssetCache.Memory.TryGetValue(path, out var asset) || !(asset is GameObject found)) return false;
    prefab = found;
    return true;
  }
  public static GameObject Create(Animator animator, string item, string slot)
  {
    if (animator == null || !animator.isHuman || !TryPrefab(item, out var prefab)) return null;
    var bone = animator.GetBoneTransform(slot == "main_hand" ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
    if (bone == null) return null;
    // With worldPositionStays false, the prefab's local pose is kept relative to the bone until
    // Apply overrides it.
    var instance = UnityEngine.Object.Instantiate(prefab, bone, false);
    instance.name = "Equipment-" + slot + "-" + item;
    // Colliders and rigidbodies, inactive ones included, are disabled so the held model stays out
    // of physics.
    foreach (var collider in instance.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
    foreach (var body in instance.GetComponentsInChildren<Rigidbody>(true)) { body.isKinematic = true; body.detectCollisions = false; }
    return instance;
  }
  public static void Apply(GameObject model, EquipmentVisualPreset preset)
  {
    if (model == null) return;
    model.transform.localPosition = Vector(preset.Position);
    model.transform.localRotation = Quaternion.Euler(Vector(preset.Rotation));
    model.transform.localScale = Vector(preset.Scale);
    // Reset every renderer material's property block, then apply the matching
    // per-material tint or, without one, the preset's or item's tint.
    var block = new MaterialPropertyBlock();
    foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
    {
      if (renderer is ParticleSystemRenderer) continue;
      for (var index = 0; index < renderer.sharedMaterials.Length; index++)
      {
        var material = renderer.sharedMaterials[index];
        if (material == null) continue;
        renderer.GetPropertyBlock(block, index);
        // Clearing removes colours left by an earlier Apply, so a material that now gets no tint
        // shows its own colour.
        block.Clear();
        var path = MaterialPath(model.transform, renderer.transform);
        var tint = preset.Materials.FirstOrDefault(t => t.Path == path && t.Material == index);
        // A Materials entry matching both path and index wins, then preset.Tint, then the item's
        // runtime tint; colours are RGBA arrays of four.
        var color = tint != null ? tint.Color : preset.Tint ?? ItemVisualRuntime.TintOf(preset.Item);
        if (color != null)
        {
          var value = new Color(color[0], color[1], color[2], color[3]);
          if (material.HasProperty("_BaseColor")) block.SetColor("_BaseColor", value);
          if (material.HasProperty("_Color")) block.SetColor("_Color", value);
        }
        renderer.SetPropertyBlock(block, index);
      }
    }
  }
  // Addressed by sibling indexes rather than hierarchy object references.
  public static string MaterialPath(Transform root, Transform child)
  {
    // Indexes are pushed while walking up and popped root-first: child 2 of the root's child 0
    // gives "0/2", and the root itself gives an empty path. Reordering siblings changes paths.
    var indexes = new Stack<int>();
    while (child != null && child != root) { indexes.Push(child.GetSiblingIndex()); child = child.parent; }
    return string.Join("/", indexes);
  }
  /// <summary>
  /// Lists exactly the materials Apply can colour, each with a readable label plus the path and
  /// index that a per-material tint must carry.
  /// </summary>
  public static List<(string Label, string Path, int Material)> TintTargets(GameObject model)
  {
    var result = new List<(string, string, int)>();
    if (model == null) return result;
    foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
    {
      if (renderer is ParticleSystemRenderer) continue;
      for (var index = 0; index < renderer.sharedMaterials.Length; index++)
      {
        var material = renderer.sharedMaterials[index];
        if (material != null && (material.HasProperty("_BaseColor") || material.HasProperty("_Color")))
          result.Add((renderer.name + " / " + material.name + " [" + index + "]", MaterialPath(model.transform, renderer.transform), index));
      }
    }
    return result;
  }
  public static bool SupportsTint(GameObject model)
  {
    if (model == null) return false;
    foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
    {
      if (renderer is ParticleSystemRenderer) continue;
      foreach (var material in renderer.sharedMaterials)
        if (material != null && (material.HasProperty("_BaseColor") || material.HasProperty("_Color"))) return true;
    }
    return false;
  }
  /// <summary>
  /// Needs at least three elements; a shorter array throws.
  /// </summary>
  static Vector3 Vector(float[] value) => new(value[0], value[1], value[2]);
}
