using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport;

/// <summary>
/// The posture, roll, swim and air tuning values of a settings document's Controller section.
/// </summary>
public static class MotionTuning
{
    public sealed class Field
    {
        public string Name;
        public float Min, Max, Default;
        public bool Boolean;
    }

    static Field F(string name, float min, float max, float def, bool boolean = false) =>
        new Field { Name = name, Min = min, Max = max, Default = def, Boolean = boolean };

    /// <summary>The tuning fields with their allowed ranges and the controller's defaults.</summary>
    public static readonly IReadOnlyList<Field> Fields = new[]
    {
        F("RollSpeed", 0.1f, 50f, 7f), F("RollDuration", 0.05f, 5f, 0.6f), F("RollRecoveryDuration", 0f, 5f, 0.45f),
        F("RollCooldown", 0f, 30f, 1f), F("ProneCapsuleHeight", 0.2f, 2f, 0.7f), F("ProneSpeedFactor", 0.01f, 1f, 0.15f),
        F("SwimSpeed", 0.1f, 20f, 2.5f), F("SwimSharpness", 0.1f, 50f, 1.5f), F("StableMovementSharpness", 0.1f, 100f, 15f),
        F("MaxAirMoveSpeed", 0f, 50f, 15f), F("AirAccelerationSpeed", 0f, 100f, 15f), F("Drag", 0f, 10f, 0.1f),
        F("AllowJumpingWhenSliding", 0f, 1f, 0f, true), F("JumpScaleableForwardSpeed", 0f, 50f, 10f),
        F("JumpPreGroundingGraceTime", 0f, 2f, 0f), F("JumpPostGroundingGraceTime", 0f, 2f, 0f),
        F("JumpGravityFactor", 0.1f, 10f, 1f), F("CrouchedCapsuleHeight", 0.2f, 2f, 1f),
    };

    /// <summary>
    /// Only numeric (or, for switches, boolean) values present are returned, so indexing an absent
    /// or non-numeric key throws.
    /// </summary>
    public static Dictionary<string, float> Read(string json)
    {
        var values = new Dictionary<string, float>();
        if (JObject.Parse(json)["Controller"] is not JObject controller) return values;
        foreach (Field field in Fields)
            if (controller[field.Name] is JValue { Type: JTokenType.Float or JTokenType.Integer or JTokenType.Boolean } value)
                values[field.Name] = value.Type == JTokenType.Boolean ? ((bool)value ? 1f : 0f) : (float)value;
        return values;
    }

    /// <summary>Throws FormatException unless every field is present and within its range.</summary>
    public static void Validate(string json)
    {
        var values = Read(json);
        foreach (Field field in Fields)
        {
            if (!values.TryGetValue(field.Name, out float value)) throw new FormatException("movement_value_missing Controller." + field.Name);
            if (!(value >= field.Min && value <= field.Max)) throw new FormatException("movement_value_invalid Controller." + field.Name);
        }
    }

    /// <summary>The value when it lies within the field's range, else the field's default.</summary>
    public static float Resolve(string name, float value)
    {
        Field field = Fields.First(f => f.Name == name);
        return value >= field.Min && value <= field.Max ? value : field.Default;
    }
}
