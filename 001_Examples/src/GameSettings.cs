/*
 * Holds the client's planet, character-controller and motor tuning, parsed from JSON with three
 * required sections. Shared is resolved lazily: JSON applied from the server takes precedence,
 * otherwise the local player settings file is read, and a missing file or section throws.
 * ApplyServerSettings replaces the cached instance, keeps the raw JSON for hashing and logs
 * whether the local file matches.
 */
using System;
using System.IO;

using UnityEngine;
using forever.Movement;
using forever.RuntimeSupport;
using forever.UnityLogger;

[System.Serializable]
public class GameSettings
{
    public const float InputClientMaxPositionError = 0.1f;
    public const float InputClientMaxRotationError = 0.1f;

    #region Substructure Options
    [System.Serializable]
    public class PlanetSettings
    {
        public float GravityStrength;
        public float OrbitAxisX;
        public float OrbitAxisY;
        public float OrbitAxisZ;
        public float OrbitSpeed;
    }

    [System.Serializable]
    public class ControllerSettings
    {
        public float MaxStableMoveSpeed;
        public float StableMovementSharpness;
        public float OrientationSharpness;
        public string OrientationMethod;
        public float MaxAirMoveSpeed;
        public float AirAccelerationSpeed;
        public float Drag;
        public bool AllowJumpingWhenSliding;
        public float JumpUpSpeed;
        public float JumpScaleableForwardSpeed;
        public float JumpPreGroundingGraceTime;
        public float JumpPostGroundingGraceTime;
        public float DefaultCharacterControllerGravityX;
        public float DefaultCharacterControllerGravityY;
        public float DefaultCharacterControllerGravityZ;
        // Crouch, roll, slide, and swim tuning fields kept here as a complete client
        // mirror of the authoritative server settings file.
        public string BonusOrientationMethod;
        public float BonusOrientationSharpness;
        public float CrouchedCapsuleHeight;
        public float CrouchedSpeedFactor;
        public float RollSpeed;
        public float RollDuration;
        public float RollRecoveryDuration;
        public float JumpGravityFactor;
        public float RollCooldown;
        public float ProneCapsuleHeight;
        public float ProneSpeedFactor;
        public float SwimSpeed;
        public float SwimSharpness;
    }

    [System.Serializable]
    public class MotorSettings
    {
        public float CapsuleRadius;
        public float CapsuleHeight;
        public float CapsuleYOffset;
        public float GroundDetectionExtraDistance;
        public float MaxStableSlopeAngle;
        public bool DiscreteCollisionEvents;
        public string StepHandling;
        public float MaxStepHeight;
        public bool AllowSteppingWithoutStableGrounding;
        public float MinRequiredStepDepth;
        public bool LedgeAndDenivelationHandling;
        public string RigidbodyInteractionType;
        public float SimulatedCharacterMass;
        public bool PreserveAttachedRigidbodyMomentum;
        public bool HasPlanarConstraint;
        public float PlanarConstraintAxisX;
        public float PlanarConstraintAxisY;
        public float PlanarConstraintAxisZ;
        public int MaxMovementIterations;
        public int MaxDecollisionIterations;
        public bool CheckMovementInitialOverlaps;
        public bool KillVelocityWhenExceedMaxMovementIterations;
        public bool KillRemainingMovementWhenExceedMaxMovementIterations;
    }
    #endregion

    public PlanetSettings Planet;
    public ControllerSettings Controller;
    public MotorSettings Motor;

    private static GameSettings shared;
    /// <summary>
    /// If LoadFromJSON throws, nothing is cached and the next read tries again; ApplyServerSettings
    /// replaces the cached value.
    /// </summary>
    public static GameSettings Shared => shared ?? (shared = LoadFromJSON());

    // Settings received from the server win over the local player settings file,
    // which is only a fallback for running the client without a server.
    private static string serverJson;
    public static bool FromServer => serverJson != null;
    /// <summary>
    /// The hash is computed from the raw server JSON on every read, and is null until server
    /// settings are applied.
    /// </summary>
    public static string ServerSettingsHash =>
        serverJson == null ? null : SettingsSync.Hash(serverJson, 16384);
    public static string ServerSettingsJson => serverJson;

    public static void ApplyServerSettings(string json)
    {
        // Parsing comes first, so invalid server JSON throws before any state changes and the
        // previous settings stay in use.
        GameSettings settings = Parse(json);
        string localJson = null;
        bool localFileDiffers;
        try
        {
            // The local file is read only for the log line; a read failure leaves localJson null,
            // and the file is reported as missing.
            string path = RuntimePaths.PlayerSettingsPath();
            if (File.Exists(path)) localJson = File.ReadAllText(path);
        }
        catch (Exception) { }
        try
        {
            // Both sides are re-serialized through JsonUtility, so formatting and key order do not
            // count as differences. A local file that fails to parse counts as different.
            localFileDiffers = localJson == null
                || JsonUtility.ToJson(Parse(localJson)) != JsonUtility.ToJson(settings);
        }
        catch (Exception) { localFileDiffers = true; }
        // From here on, Shared and LoadFromJSON without a path use the server settings.
        serverJson = json;
        shared = settings;
        UnityLogger.Info(string.Format(
            "[GameSettings] using server settings (MaxStableMoveSpeed={0}, gravity={1}; local file {2})",
            settings.Controller.MaxStableMoveSpeed, settings.Planet.GravityStrength,
            localJson == null ? "missing" : localFileDiffers ? "differs and is ignored" : "identical"));
    }

    public static GameSettings LoadFromJSON(string filePath = null)
    {
        // An explicit path always wins over the settings received from the server.
        if (filePath == null && serverJson != null)
            return Parse(serverJson);

        // Each call parses afresh without caching; with server JSON present and no path given, it
        // returns a new instance built from that JSON.
        filePath = filePath ?? RuntimePaths.PlayerSettingsPath();
        if (!File.Exists(filePath))
            throw new FileNotFoundException(
                "Player settings missing. Run SetupLocalhostForDev.ps1 or set FOREVER_PLAYER_SETTINGS_PATH/-playerSettingsPath.",
                filePath);
        return Parse(File.ReadAllText(filePath));
    }

    private static GameSettings Parse(string json)
    {
        GameSettings settings = JsonUtility.FromJson<GameSettings>(json);
        // A null result or any missing section is rejected, so callers can use Planet, Controller
        // and Motor without null checks.
        if (settings == null || settings.Planet == null || settings.Controller == null ||
            settings.Motor == null)
            throw new InvalidDataException("Player settings must contain Planet, Controller and Motor.");
        return settings;
    }
}
