using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport;

/// <summary>
/// The posture, roll and swim tuning values of a settings document's Controller section.
/// </summary>
public static class MotionTuning
{
    static readonly string[] Keys =
    {
        "RollSpeed", "RollDuration", "RollCooldown", "RollRecoveryDuration", "ProneSpeedFactor",
        "SwimSpeed", "SwimSharpness", "JumpGravityFactor",
    };

    /// <summary>
    /// Only numeric values present are returned, so indexing an absent or non-numeric key throws.
    /// </summary>
    public static Dictionary<string, float> Read(string json)
    {
        var values = new Dictionary<string, float>();
        if (JObject.Parse(json)["Controller"] is not JObject controller) return values;
        foreach (string key in Keys)
            if (controller[key] is JValue { Type: JTokenType.Float or JTokenType.Integer } value)
                values[key] = (float)value;
        return values;
    }
}
