using forever.Networking.Types;
using forever.Terrain.Unity;
using KinematicCharacterController;
using KinematicCharacterController.Examples;
using UnityEngine;

public static class NpcSpawner
{
    public delegate void OnSpawnPlayer(ExampleCharacterController cc);

    public static event OnSpawnPlayer OnAfterSpawnNpc;

    // Entities without a body asset are tinted per entity kind so the kinds stay
    // visibly different from one another.
    private static readonly System.Collections.Generic.Dictionary<string, Color> KindTints =
        new System.Collections.Generic.Dictionary<string, Color>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["Wanderer"]   = new Color(0.45f, 0.62f, 0.85f),
            ["Named"]      = new Color(0.62f, 0.38f, 0.78f),
            ["Giant"]      = new Color(0.55f, 0.42f, 0.28f),
            ["Dragon"]     = new Color(0.82f, 0.22f, 0.18f),
        };

    /// <summary>
    /// Keyed by kind plus source material instance ID, so two kinds sharing one source material get
    /// separate copies. Entries are never removed, so each tinted material lives as long as the
    /// process.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Material> tintMaterials =
        new System.Collections.Generic.Dictionary<string, Material>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Applies the kind's color to the materials of every renderer in the model.
    /// Materials are cached per kind and source material so many characters share them
    /// instead of each leaking one.</summary>
    private static void ApplyKindTint(GameObject model, string kind)
    {
        // An empty kind, or one missing from KindTints, leaves the model's materials untouched.
        if (string.IsNullOrEmpty(kind) || !KindTints.TryGetValue(kind, out var color))
            return;
        foreach (var r in model.GetComponentsInChildren<Renderer>())
        {
            if (r.sharedMaterial == null) continue;
            var key = kind + "|" + r.sharedMaterial.GetInstanceID();
            if (!tintMaterials.TryGetValue(key, out var m))
            {
                m = new Material(r.sharedMaterial) { name = r.sharedMaterial.name + "-" + kind };
                // Both color properties are set so shaders exposing either name get the tint.
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
                if (m.HasProperty("_Color")) m.color = color;
                tintMaterials[key] = m;
            }
            r.sharedMaterial = m;
        }
    }

    /// <summary>
    /// Builds an NPC the same way PlayerSpawner builds a player — same prefab, same controller
    /// rig — but without any of the prediction/goal/input wiring (NPCs are server-driven: their
    /// position/rotation arrive as snapshot updates), so this is a strict subset.
    /// </summary>
    public static GameObject SpawnNpc(
        GameObject model,
        SpawnObjectData spawnObjectData,
        int npcId = 1)
    {
        GameObject npcInstance = new GameObject("NpcInstance-" + npcId);
        GameObject body = new GameObject("Character-" + npcId);

        Rigidbody rb = body.AddComponent<Rigidbody>();
        rb.useGravity = false;
        rb.isKinematic = true;

        ExampleCharacterController character = body.AddComponent<ExampleCharacterController>();
        GameObject characterRoot = new GameObject("Root-" + npcId);
        GameObject meshes = new GameObject("Meshes-" + npcId);

        // Only the copy is changed; the prefab passed in keeps its own materials and components.
        model = Object.Instantiate(model);
        model.name = "Model-" + npcId;

        if (string.IsNullOrEmpty(spawnObjectData.NetEntityData.bodyAsset))
        {
            // Without a body asset the appearance/equipment renderers would have nothing
            // to apply, so fall back to a per-kind material tint.
            ApplyKindTint(model, spawnObjectData.NetEntityData.worldEntityType);
        }
        else
        {
            CharacterAppearanceRenderer.Apply(
                model,
                spawnObjectData.NetEntityData.appearanceJson,
                spawnObjectData.NetEntityData.bodyAsset,
                spawnObjectData.WorldEntityId);
            CharacterAnimationDriver.AttachIfAnimated(model);
            CharacterEquipmentRenderer.Attach(
                model,
                spawnObjectData.WorldEntityId,
                spawnObjectData.NetEntityData.bodyAsset);
        }

        model.transform.parent = meshes.transform;
        meshes.transform.parent = characterRoot.transform;

        // The NPC's meshes sit one unit above the root; the player's meshes get no such offset.
        meshes.transform.localPosition = Vector3.up;
        characterRoot.transform.parent = body.transform;

        character.Motor = body.AddComponent<KinematicCharacterMotor>();
        // Radius 0.5, height 2, centre offset 1: the capsule spans from the body origin up to 2
        // units, unlike the player's capsule, which is centred on the origin.
        character.Motor.SetCapsuleDimensions(0.5f, 2f, 1f);

        // Server coordinates are shifted into the floating-origin frame before placement.
        Vector3 position = FloatingOrigin.ToLocal(new Vector3(
            spawnObjectData.NetEntityData.positionX,
            spawnObjectData.NetEntityData.positionY,
            spawnObjectData.NetEntityData.positionZ));

        Quaternion rotation = new Quaternion(
            spawnObjectData.NetEntityData.rotationX,
            spawnObjectData.NetEntityData.rotationY,
            spawnObjectData.NetEntityData.rotationZ,
            spawnObjectData.NetEntityData.rotationW);

        GameSettings gameSettings = GameSettings.Shared;
        character.Motor.SetPositionAndRotation(position, rotation, true);
        // NPC gravity is the fixed default from settings, not pointed at the planet's center as it
        // is for the local player.
        character.Gravity = new Vector3(
            gameSettings.Controller.DefaultCharacterControllerGravityX,
            gameSettings.Controller.DefaultCharacterControllerGravityY,
            gameSettings.Controller.DefaultCharacterControllerGravityZ);
        character.BonusOrientationMethod = BonusOrientationMethod.TowardsGravity;
        character.MaxStableMoveSpeed = gameSettings.Controller.MaxStableMoveSpeed;
        character.MaxAirMoveSpeed = gameSettings.Controller.MaxAirMoveSpeed;
        character.JumpUpSpeed = gameSettings.Controller.JumpUpSpeed;
        character.MeshRoot = meshes.transform;

        body.transform.parent = npcInstance.transform;

        // Subscribers receive the controller only once the whole rig is built and parented under
        // npcInstance.
        OnAfterSpawnNpc?.Invoke(character);

        return npcInstance;
    }
}
