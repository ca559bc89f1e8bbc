/*
 * MovementSettings holds solver tuning as public mutable fields with built-in defaults.
 * MovementSettingsCodec builds one from JSON. It reads most values from the Controller, Planet and
 * Motor sections through Number, and the roll, prone, swim and jump-gravity values from
 * MotionTuning.Read. GroundSnapDistance is not read and keeps its default.
 */
using System;
using System.Collections.Generic;
using forever.RuntimeSupport;
using Newtonsoft.Json.Linq;

namespace forever.Movement;

public sealed class MovementSettings
{
    /// <summary>
    /// Returns a fresh instance on each access, so changing one does not affect the others.
    /// </summary>
    public static MovementSettings Default => new();

    public double MaxGroundSpeed = 10;
    public double GroundSharpness = 15;
    public double MaxAirSpeed = 15;
    public double AirAcceleration = 15;
    public double AirDrag = 0.1;
    public double JumpSpeed = 10;
    public double Gravity = 30;
    public double StandHeight = 2;
    public double BodyRadius = 0.5;
    public double StepHeight = 0.5;
    /// <summary>
    /// KinematicCharacterSolver rejects any value outside the open range 0 to 90.
    /// </summary>
    public double MaxSlopeDegrees = 50;
    public double GroundSnapDistance = 0.3;
    public float RollSpeed = 7;
    public float RollDuration = 0.6f;
    public float RollCooldown = 1;
    public float RollRecoveryDuration = 0.45f;
    public float ProneSpeedFactor = 0.15f;
    public float CrouchSpeedFactor = 0.35f;
    public float SwimSpeed = 2.5f;
    public float SwimSharpness = 1.5f;
    /// <summary>
    /// Multiplies Gravity while the actor is airborne and not swimming.
    /// </summary>
    public float JumpGravityFactor = 1;
}

/// <summary>
/// Parse movement tuning from a JSON document with Controller, Planet and Motor sections.
/// Every required value must be present and valid.
/// </summary>
public static class MovementSettingsCodec
{
    public static MovementSettings Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new FormatException("movement_document_empty");
        // JObject.Parse throws on malformed JSON or on a root that is not an object.
        JObject root = JObject.Parse(json);

        // Fields marked positive must be above zero; the others may be zero but not negative.
        var settings = new MovementSettings
        {
            MaxGroundSpeed = Number(root, "Controller", "MaxStableMoveSpeed", positive: true),
            GroundSharpness = Number(root, "Controller", "StableMovementSharpness", positive: true),
            MaxAirSpeed = Number(root, "Controller", "MaxAirMoveSpeed"),
            AirAcceleration = Number(root, "Controller", "AirAccelerationSpeed"),
            AirDrag = Number(root, "Controller", "Drag"),
            JumpSpeed = Number(root, "Controller", "JumpUpSpeed"),
            CrouchSpeedFactor = (float)Number(root, "Controller", "CrouchedSpeedFactor", positive: true),
            Gravity = Number(root, "Planet", "GravityStrength", positive: true),
            BodyRadius = Number(root, "Motor", "CapsuleRadius", positive: true),
            StandHeight = Number(root, "Motor", "CapsuleHeight", positive: true),
            StepHeight = Number(root, "Motor", "MaxStepHeight"),
            MaxSlopeDegrees = Number(root, "Motor", "MaxStableSlopeAngle", positive: true)
        };
        // A solver that cannot stand on its own walk is a tuning error, not a clampable preference.
        if (settings.MaxSlopeDegrees >= 90 || settings.StandHeight < 2 * settings.BodyRadius)
            throw new FormatException("movement_capsule_or_slope_invalid");
        // The dictionary indexer throws KeyNotFoundException if any of these keys is absent.
        Dictionary<string, float> tuning = MotionTuning.Read(json);
        settings.RollSpeed = tuning["RollSpeed"];
        settings.RollDuration = tuning["RollDuration"];
        settings.RollCooldown = tuning["RollCooldown"];
        settings.RollRecoveryDuration = tuning["RollRecoveryDuration"];
        settings.ProneSpeedFactor = tuning["ProneSpeedFactor"];
        settings.SwimSpeed = tuning["SwimSpeed"];
        settings.SwimSharpness = tuning["SwimSharpness"];
        settings.JumpGravityFactor = tuning["JumpGravityFactor"];
        return settings;
    }

    static double Number(JObject root, string section, string key, bool positive = false)
    {
        // A missing section, or one that is not an object, fails with the section name in the
        // message.
        if (root[section] is not JObject body) throw new FormatException("movement_section_missing " + section);
        JToken? token = body[key];
        // Only JSON numbers are accepted, so a numeric string such as "10" is rejected.
        if (token is null || (token.Type is not JTokenType.Float and not JTokenType.Integer))
            throw new FormatException("movement_value_missing " + section + "." + key);
        // Integer tokens convert to double here as well.
        double value = (double)token;
        if (double.IsNaN(value) || double.IsInfinity(value) || (positive ? value <= 0 : value < 0))
            throw new FormatException("movement_value_invalid " + section + "." + key);
        return value;
    }

}
