/*
 * Holds the settings for one roamer kind as public fields with defaults. It adds two flags derived
 * from the Movement and Roam strings and a formatter for display names.
 */
using System;
using System.Collections.Generic;

namespace forever.Goap.Population;

/// <summary>A roamer kind with its own model, brain and settings.</summary>
public sealed class NpcKind
{
    public string Id = "";
    public string EntityType = "";
    public string BodyAsset = "";
    public string Brain = "bt";
    public string NameFormat = "{name}";
    public float Scale = 1f;
    public float SpeedFactor = 1f;
    /// <summary>
    /// True only when Movement is exactly "fly". The == comparison is ordinal and case-sensitive,
    /// so "Fly" leaves it false.
    /// </summary>
    public bool Flies { get => Movement == "fly"; }
    public string Movement = "walk";
    public string Habitat = "land";
    public string SpawnHabitat = "land";
    public double MinWaterDepth = 0.5;
    public double MaxWaterDepth = double.PositiveInfinity;
    public double WaterSurfaceOffset = -0.3;
    public double ShoreClearance = 0.5;
    public double LandClearance = 0.2;
    public double AgentRadius = 0.5;
    public float FlightAltitude = 60f;
    /// <summary>
    /// True only when Roam is exactly "world", with the same case-sensitive comparison as Flies.
    /// </summary>
    public bool RoamsWorld { get => Roam == "world"; }
    public string Roam = "local";
    public double Weight = 0;
    public bool Visible = true;
    public float TriggerRadius = 20f;
    public float TriggerCooldownSeconds = 300f;
    public List<string> TriggerMessages = new();
    public float WanderDistance = 0;

    /// <summary>
    /// Replaces every {name} token with the person's name, and a null name inserts nothing. A
    /// format without the token comes back unchanged.
    /// </summary>
    public string FormatName(string personName) => NameFormat.Replace("{name}", personName ?? "");
}
