/*
 * Builds the local player's character from a prefab and the server's spawn data, then wires the
 * camera, input, HUD and panels to it. SpawnPlayer creates a LocalUser root that holds a kinematic
 * body carrying the character controller and motor, with the mesh chain Root, then Meshes, then
 * Model. The camera, the ExamplePlayer and the UI components hang off the LocalUser root, and each
 * is handed the same character and camera references. Movement values come from GameSettings,
 * partly passed through MotionTuning, and then from the server JSON when the settings came from
 * the server. OnAfterSpawnPlayer fires last, once everything is attached.
 */
using forever.Networking.Types;
using forever.Terrain.Unity;
using KinematicCharacterController;
using KinematicCharacterController.Examples;
using Newtonsoft.Json;
using UnityEngine;

public static class PlayerSpawner
{
    public delegate void OnSpawnPlayer(ExampleCharacterController cc);

    public static event OnSpawnPlayer OnAfterSpawnPlayer;

    /// <summary>
    /// The caller gets the new root through localUser; localPlayerIndex is used only to suffix the
    /// names of the created objects.
    /// </summary>
    public static void SpawnPlayer(
        GameObject model,
        SpawnObjectData spawnObjectData,
        out GameObject localUser,
        int localPlayerIndex = 1)
    {
        localUser = new GameObject("LocalUser-" + localPlayerIndex);

        GameObject body = new GameObject("Character-" + localPlayerIndex);

        // The body is moved by the kinematic motor rather than by physics, and gravity is carried
        // by character.Gravity set below, so the Rigidbody's own gravity is off.
        Rigidbody rb = body.AddComponent<Rigidbody>();
        rb.useGravity = false;
        rb.isKinematic = true;

        ExampleCharacterController character = body.AddComponent<ExampleCharacterController>();
        GameObject characterRoot = new GameObject("Root-" + localPlayerIndex);
        GameObject meshes = new GameObject("Meshes-" + localPlayerIndex);

        // Instantiate the prefab.
        model = Object.Instantiate(model);
        model.name = "Model-" + localPlayerIndex;

        NetEntityData netEntityData = spawnObjectData?.NetEntityData;
        // The last argument is null here, so no world entity id reaches the appearance renderer
        // for the local player.
        CharacterAppearanceRenderer.Apply(
            model,
            netEntityData?.appearanceJson,
            netEntityData?.bodyAsset,
            null);
        CharacterAnimationDriver.AttachIfAnimated(model);
        CharacterEquipmentRenderer.Attach(
            model,
            spawnObjectData.WorldEntityId,
            netEntityData?.bodyAsset);

        model.transform.parent = meshes.transform;
        meshes.transform.parent = characterRoot.transform;
        characterRoot.transform.parent = body.transform;

        // Camera look-at target: a little above the pelvis, so the virtual camera frames the
        // top of the head instead of the navel.
        GameObject cameraTarget = new GameObject("CameraTarget-" + localPlayerIndex);
        cameraTarget.transform.parent = body.transform;
        cameraTarget.transform.localPosition = Vector3.up * 0.75f;

        character.Motor = body.AddComponent<KinematicCharacterMotor>();
        // The capsule has radius 0.5, height 2 and a zero vertical offset; the mesh root is not
        // raised here, so the model sits at the body origin.
        character.Motor.SetCapsuleDimensions(0.5f, 2f, 0f);

        // Body entities are on the surface of a spherical planet: gravity points from the
        // spawn position toward the planet's center. The server's movement tuning is
        // applied below when the settings came from the server.
        Vector3 position = new Vector3(
            spawnObjectData.NetEntityData.positionX,
            spawnObjectData.NetEntityData.positionY,
            spawnObjectData.NetEntityData.positionZ);

        Quaternion rotation = new Quaternion(
            spawnObjectData.NetEntityData.rotationX,
            spawnObjectData.NetEntityData.rotationY,
            spawnObjectData.NetEntityData.rotationZ,
            spawnObjectData.NetEntityData.rotationW);

        GameSettings gameSettings = GameSettings.LoadFromJSON(null);
        // The motor is placed in floating-origin local space, while the gravity below uses the
        // unconverted world position, whose direction from the world origin gives the planet's
        // down.
        character.Motor.SetPositionAndRotation(FloatingOrigin.ToLocal(position), rotation, true);
        // For example, a spawn at (0, 1000, 0) with GravityStrength 9.81 gives gravity (0, -9.81,
        // 0). Within 0.01 units of the origin (squared length 0.0001) the direction is undefined,
        // so the default controller gravity from settings is used instead.
        character.Gravity = position.sqrMagnitude > 0.0001f
            ? -position.normalized * gameSettings.Planet.GravityStrength
            : new Vector3(
                gameSettings.Controller.DefaultCharacterControllerGravityX,
                gameSettings.Controller.DefaultCharacterControllerGravityY,
                gameSettings.Controller.DefaultCharacterControllerGravityZ);
        character.BonusOrientationMethod = BonusOrientationMethod.TowardsGravity;
        character.MaxStableMoveSpeed = gameSettings.Controller.MaxStableMoveSpeed;
        // Only a positive factor replaces the controller's own value; zero or a negative value
        // leaves it unchanged.
        if (gameSettings.Controller.CrouchedSpeedFactor > 0f)
            character.CrouchedSpeedFactor = gameSettings.Controller.CrouchedSpeedFactor;

        GameSettings.ControllerSettings ctrl = gameSettings.Controller;
        // Each roll, prone and swim value goes through MotionTuning.Resolve with its name and the
        // settings value.
        character.RollSpeed = forever.RuntimeSupport.MotionTuning.Resolve("RollSpeed", ctrl.RollSpeed);
        character.RollDuration = forever.RuntimeSupport.MotionTuning.Resolve("RollDuration", ctrl.RollDuration);
        character.RollCooldown = forever.RuntimeSupport.MotionTuning.Resolve("RollCooldown", ctrl.RollCooldown);
        character.ProneCapsuleHeight = forever.RuntimeSupport.MotionTuning.Resolve("ProneCapsuleHeight", ctrl.ProneCapsuleHeight);
        character.ProneSpeedFactor = forever.RuntimeSupport.MotionTuning.Resolve("ProneSpeedFactor", ctrl.ProneSpeedFactor);
        character.SwimSpeed = forever.RuntimeSupport.MotionTuning.Resolve("SwimSpeed", ctrl.SwimSpeed);
        character.SwimSharpness = forever.RuntimeSupport.MotionTuning.Resolve("SwimSharpness", ctrl.SwimSharpness);
        character.MaxAirMoveSpeed = gameSettings.Controller.MaxAirMoveSpeed;
        character.JumpUpSpeed = gameSettings.Controller.JumpUpSpeed;
        // This runs after every movement value above has been assigned, so anything
        // ApplyMovementTuning sets from the server JSON is applied last.
        if (GameSettings.FromServer)
            character.ApplyMovementTuning(GameSettings.ServerSettingsJson);
        character.MeshRoot = meshes.transform;
        character.CameraFollowPoint = cameraTarget.transform;

        body.transform.parent = localUser.transform;

        GameObject camera = new GameObject("Camera-" + localPlayerIndex);

        // Only one camera may carry MainCamera at a time, otherwise Camera.main is
        // ambiguous. Demote and disable every other tagged camera.
        foreach (Camera stale in Camera.allCameras)
        {
            if (stale.CompareTag("MainCamera"))
            {
                stale.tag = "Untagged";
                stale.enabled = false;
            }
        }
        // The new camera object has no Camera component yet, so it is absent from
        // Camera.allCameras and the loop above cannot demote it; it is tagged before the component
        // is added.
        camera.tag = "MainCamera";

        ExampleCharacterCamera characterCamera = camera.AddComponent<ExampleCharacterCamera>();
        // Set before `Camera` below, so the camera starts out with this distance.
        characterCamera.MaxDistance = 40f;
        characterCamera.Camera = camera.AddComponent<Camera>();
        characterCamera.Camera.clearFlags = CameraClearFlags.SolidColor;
        characterCamera.Camera.backgroundColor = Color.black;

        ExamplePlayer player = localUser.AddComponent<ExamplePlayer>();
        player.Character = character;
        player.CharacterCamera = characterCamera;
        player.ExternalInput = true;

        camera.transform.parent = localUser.transform;

        GameObject goap = new GameObject("Player-" + localPlayerIndex);
        goap.transform.parent = localUser.transform;

        InputClient inputClient = body.AddComponent<InputClient>();
        inputClient.Character = character;
        inputClient.CharacterCamera = characterCamera;

        // First-person visibility for the character's meshes, relative to the view camera
        // and the eye point.
        FirstPersonVisibility firstPerson = meshes.AddComponent<FirstPersonVisibility>();
        // The eye point is the camera target, 0.75 above the body origin, so first-person
        // visibility is judged from the same point the camera follows.
        firstPerson.ViewCamera = characterCamera.Camera;
        firstPerson.Eye = cameraTarget.transform;

        body.AddComponent<SoundPlayer>();

        if (characterCamera.GetComponent<AudioListener>() == null)
            characterCamera.gameObject.AddComponent<AudioListener>();

        ClickToBuild clickToBuild = localUser.AddComponent<ClickToBuild>();
        clickToBuild.LocalUserCharacterCamera = characterCamera.Camera;

        InventoryComponent equipmentComponent = localUser.AddComponent<InventoryComponent>();
        // Guid.Parse throws if WorldEntityId is null or not a valid GUID, which stops the spawn
        // before the remaining components are added.
        equipmentComponent.Id = System.Guid.Parse(spawnObjectData.WorldEntityId);
        equipmentComponent.IsPlayer = true;

        localUser.AddComponent<EquipmentPanel>();
        // Receives the same appearance JSON and body asset as the model, or null for both when no
        // entity data came with the spawn.
        localUser.AddComponent<EquipmentFittingPanel>()
            .Configure(netEntityData?.appearanceJson, netEntityData?.bodyAsset);
        localUser.AddComponent<ItemBrowserPanel>();
        WorldHud worldHud = localUser.AddComponent<WorldHud>();
        worldHud.Character = character;

        Minimap minimap = localUser.AddComponent<Minimap>();
        minimap.Character = character;
        minimap.ViewCamera = characterCamera.Camera;

        WorldMap worldMap = localUser.AddComponent<WorldMap>();
        worldMap.Character = character;
        worldMap.ViewCamera = characterCamera.Camera;
        // The world map takes the Minimap added just above, so the Minimap must be created first.
        worldMap.MinimapView = minimap;

        GlobeView globeView = localUser.AddComponent<GlobeView>();
        globeView.Character = character;

        localUser.AddComponent<GoapDashboardPanel>();
        localUser.AddComponent<GoapFloatingLabels>();
        localUser.AddComponent<CharacterInfoPanel>().Character = character;
        localUser.AddComponent<ServerPerfPanel>();
        localUser.AddComponent<CameraSettingsPanel>();
        localUser.AddComponent<AnimationPreviewPanel>()
            .Configure(netEntityData?.appearanceJson, netEntityData?.bodyAsset);
        localUser.AddComponent<PlayerCraftPanel>();
        localUser.AddComponent<CraftingPanel>();
        localUser.AddComponent<ClientToast>();

        // Subscribers receive the character controller, not the LocalUser root, and only after
        // every component has been attached.
        OnAfterSpawnPlayer?.Invoke(character);
    }
}
