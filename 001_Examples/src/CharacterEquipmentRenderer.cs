/*
 * Keeps two static maps keyed by character id: the last confirmed hands from Apply, and the
 * renderer registered for that character by Attach. Whichever of the two arrives second triggers
 * Render, so equipment confirmed before its body exists is drawn when the body attaches. Render
 * always clears the previous models and torch pose, then creates one model per valid hand on the
 * matching humanoid hand bone. A torch pose is built once for both hands after the loop and
 * evaluated each LateUpdate. ResetSession drops both maps and the models of every live renderer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using forever.Networking.Equipment;
using forever.RuntimeSupport;

/// <summary>Shows each character's confirmed hand equipment on its humanoid rig.
/// The confirmed hands are kept per character, so a body attached later or a
/// change in item visuals re-renders them. Held torches add a torch pose that
/// is layered over the animated pose; the mount is purely presentational.</summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(200)]
public sealed class CharacterEquipmentRenderer : MonoBehaviour
{
    /// <summary>
    /// Retained copies of the confirmed hands, kept even when no body is registered.
    /// </summary>
    private static readonly Dictionary<Guid, List<EquipmentHand>> states = new Dictionary<Guid, List<EquipmentHand>>();
    private static readonly Dictionary<Guid, CharacterEquipmentRenderer> bodies = new Dictionary<Guid, CharacterEquipmentRenderer>();
    private readonly List<GameObject> models = new List<GameObject>();
    /// <summary>
    /// Slot to item id for the hands actually drawn; HasRenderedHand reads it.
    /// </summary>
    private readonly Dictionary<string, Guid> renderedHands = new Dictionary<string, Guid>();
    private Guid characterId;
    private Animator animator;
    private string bodyKey;
    private EquipmentTorchPose torchPose;
    private bool mainTorch, offTorch;

    private void OnEnable() => ItemVisualRuntime.Changed += RefreshItemVisuals;
    private void OnDisable() => ItemVisualRuntime.Changed -= RefreshItemVisuals;
    /// <summary>
    /// Re-renders from the retained state; a renderer with no stored hands does nothing.
    /// </summary>
    private void RefreshItemVisuals()
    {
        if (states.TryGetValue(characterId, out List<EquipmentHand> hands)) Render(hands);
    }

    /// <summary>True only after the given item has been rendered in this
    /// character's given hand slot.</summary>
    public static bool HasRenderedHand(Guid characterId, string slot, Guid itemId)
    {
        return bodies.TryGetValue(characterId, out CharacterEquipmentRenderer renderer)
            && renderer != null
            && renderer.renderedHands.TryGetValue(slot, out Guid rendered)
            && rendered == itemId;
    }

    public static bool TryTorchPose(Guid characterId, string slot, out string metrics)
    {
        // Set before any check, so every early false leaves this marker in metrics.
        metrics = "equipment_torch_pose_not_rendered";
        if (!EquipmentKeys.IsSlot(slot) || !bodies.TryGetValue(characterId, out var renderer)
            || renderer == null || !(slot == "main_hand"
                ? renderer.mainTorch : renderer.offTorch) || renderer.torchPose == null) return false;
        // Reached only when the slot's hand holds a torch-posed item; metrics is filled even if
        // the pose is not ready.
        metrics = renderer.torchPose.DiagnosticSnapshot;
        return renderer.torchPose.Ready && renderer.torchPose.HasMeasurements;
    }

    public static void Attach(GameObject body, string id, string bodyAsset = null)
    {
        // Malformed ids and the empty Guid are ignored without attaching anything.
        if (body == null || !Guid.TryParse(id, out Guid characterId) || characterId == Guid.Empty) return;
        var renderer = body.GetComponent<CharacterEquipmentRenderer>();
        // Without an explicit body asset, reuse a renderer already present on
        // a child of this body.
        if (renderer == null && bodyAsset == null)
            renderer = body.GetComponentInChildren<CharacterEquipmentRenderer>(true);
        if (renderer == null) renderer = body.AddComponent<CharacterEquipmentRenderer>();
        renderer.characterId = characterId;
        // The animator is searched under the renderer's own object, which may be a child of body
        // when an existing renderer was reused.
        renderer.animator = renderer.GetComponentInChildren<Animator>();
        // A valid explicit asset always wins; otherwise a key set earlier is kept, and only an
        // empty key falls back to name matching.
        if (CharacterBodyAssets.IsValidKey(bodyAsset)) renderer.bodyKey = bodyAsset;
        else if (string.IsNullOrEmpty(renderer.bodyKey)) renderer.bodyKey = IdentifyBody(renderer.gameObject);
        // A later Attach for the same id replaces the registered renderer.
        bodies[characterId] = renderer;
        if (states.TryGetValue(characterId, out List<EquipmentHand> hands)) renderer.Render(hands);
    }

    /// <summary>Identifies the body asset by matching the instance name against
    /// the cached body prefabs, falling back to the default body.</summary>
    private static string IdentifyBody(GameObject body)
    {
        foreach (string key in CharacterPreviewCatalog.AvailableBodies(path => AssetCache.Memory.ContainsKey(path)))
        {
            // A cached entry that is not a GameObject gives null here and is skipped.
            var prefab = AssetCache.Memory[CharacterBodyAssets.AssetPath(key)] as GameObject;
            if ((object)prefab != null && (body.name == prefab.name || body.name == prefab.name + "(Clone)")) return key;
        }
        // Used when no cached prefab name matches, including the "(Clone)" form of an instance
        // name.
        return "polytope_peasant_male";
    }

    /// <summary>
    /// Redraws every registered body that has retained hands, e.g. after visual presets change.
    /// </summary>
    public static void RefreshPresets()
    {
        foreach (var pair in bodies)
        {
            if (pair.Value != null && states.TryGetValue(pair.Key, out var hands)) pair.Value.Render(hands);
        }
    }

    public static void Apply(Guid characterId, List<EquipmentHand> hands)
    {
        // Skip re-rendering when every hand matches the retained state by
        // slot, item id and asset key.
        if (states.TryGetValue(characterId, out List<EquipmentHand> existing)
            && existing.Count == hands.Count)
        {
            // Example: stored [main_hand, Axe, id1] and incoming [main_hand, Axe, id1] match, so
            // nothing is redrawn; a new item id in that slot forces a redraw.
            bool stillAccepted = true;
            foreach (EquipmentHand hand in hands)
            {
                EquipmentHand retained = hand;
                if (!existing.Exists(p => p.Slot == retained.Slot
                    && p.ItemId == retained.ItemId && p.AssetKey == retained.AssetKey))
                { stillAccepted = false; break; }
            }
            if (stillAccepted) return;
        }
        // Copied so later changes to the caller's list do not alter the retained state.
        states[characterId] = new List<EquipmentHand>(hands);
        if (bodies.TryGetValue(characterId, out var renderer) && renderer != null) renderer.Render(hands);
    }

    public static void ResetSession()
    {
        states.Clear();
        foreach (var renderer in bodies.Values)
            if (renderer != null) renderer.Clear();
        bodies.Clear();
    }

    private void Render(List<EquipmentHand> hands)
    {
        // Clearing first means an empty list simply removes all held items.
        Clear();
        if (hands.Count == 0) return;
        // Hand bones come from the humanoid avatar, so a generic rig cannot show equipment.
        if (animator == null || !animator.isHuman)
        {
            Debug.LogError("[CharacterEquipment] Equipped body has no supported humanoid avatar: " + characterId);
            return;
        }
        foreach (EquipmentHand hand in hands)
        {
            // Hands whose asset key disagrees with the catalog item are skipped, not drawn.
            if (!EquipmentCatalog.TryGet(hand.ItemKey, out EquippableItem item) || hand.AssetKey != item.HandAssetKey)
            { Debug.LogError("[CharacterEquipment] Unsupported confirmed hand asset: " + hand.AssetKey); continue; }
            string path = "assets/thirdparty/designer/generated/" + hand.AssetKey.ToLowerInvariant() + ".prefab";
            if (!AssetCache.Memory.TryGetValue(path, out object asset) || !(asset is GameObject prefab))
            { Debug.LogError("[CharacterEquipment] Confirmed equipment asset is missing: " + hand.AssetKey); continue; }
            // Any slot other than main_hand maps to the left hand bone.
            Transform bone = animator.GetBoneTransform(hand.Slot == "main_hand"
                ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
            if (bone == null) { Debug.LogError("[CharacterEquipment] Required hand bone is missing: " + hand.Slot); continue; }
            GameObject model = EquipmentVisuals.Create(animator, hand.ItemKey, hand.Slot);
            if (model == null) continue;
            EquipmentVisualPreset preset = EquipmentVisuals.Resolve(
                animator, bodyKey, hand.ItemKey, hand.Slot, out string basisStatus);
            EquipmentVisuals.Apply(model, preset);
            if (basisStatus == "equipment_visual_basis_unavailable")
                Debug.LogWarning("[CharacterEquipment] No derived palm basis: " + bodyKey + "/" + hand.Slot);
            models.Add(model);
            // Dictionary.Add throws on a repeated key, so each slot must appear at most once in
            // hands.
            renderedHands.Add(hand.Slot, hand.ItemId);
            if (hand.ItemKey == "Torch")
            {
                PropFireEffects.Attach(model, false, characterId.GetHashCode());
                if (preset.TorchPose)
                {
                    // Flags accumulate, so torches in both hands set both; they are set only when
                    // the resolved preset asks for a torch pose.
                    mainTorch |= hand.Slot == "main_hand";
                    offTorch |= hand.Slot == "off_hand";
                }
            }
        }
        // Held torches get a pose layered over the animated one.
        if (mainTorch || offTorch)
        {
            // One pose object covers both hands and is evaluated each LateUpdate with the two
            // flags.
            torchPose = new EquipmentTorchPose(animator, bodyKey);
            if (!torchPose.Ready) Debug.LogError("[CharacterEquipment] " + torchPose.Status + ": " + bodyKey);
        }
    }

    private void LateUpdate()
    {
        torchPose?.Evaluate(mainTorch, offTorch, Time.deltaTime);
    }

    private void Clear()
    {
        // Disposed before the models are destroyed so no stale pose keeps being evaluated.
        torchPose?.Dispose();
        torchPose = null;
        mainTorch = offTorch = false;
        foreach (GameObject model in models)
            if (model != null) Destroy(model);
        models.Clear();
        renderedHands.Clear();
    }

    private void OnDestroy()
    {
        // Unregister only if this instance still owns the character's entry,
        // so a newer renderer for the same character stays registered.
        if (bodies.TryGetValue(characterId, out var renderer) && renderer == this)
        {
            bodies.Remove(characterId);
        }
        Clear();
    }
}
