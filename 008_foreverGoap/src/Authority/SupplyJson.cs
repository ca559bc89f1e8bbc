/*
 * Turns supply definition JSON text into a SupplyDefinition: a GOAP planning domain of facts,
 * actions and one goal, plus supply sites, inventory capacity and movement speed. Parsing is
 * strict. The domain version combines the document's own version with a short hash of the JSON
 * text, so edited content yields a new version string. The private Document classes mirror the
 * JSON shape and are copied field by field into the domain types.
 */
using forever.Goap.Planning;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace forever.Goap.Authority;

public static class SupplyJson
{
    /// <summary>
    /// Unknown JSON properties fail the parse, and enums must be given by name, since numeric enum
    /// values are rejected.
    /// </summary>
    private static readonly JsonSerializerSettings Settings = new()
    {
        MissingMemberHandling = MissingMemberHandling.Error,
        Converters = { new StringEnumConverter { AllowIntegerValues = false } }
    };

    public static SupplyDefinition Parse(string json)
    {
        // JSON null yields no object and throws. Every Required.Always property must be present
        // and non-null, so the loops below never see a null list.
        var value = JsonConvert.DeserializeObject<Document>(json, Settings) ?? throw new ArgumentException("Supply definition is empty.");
        // Reparsing and printing without formatting drops only whitespace. Property order is kept,
        // so reordering keys still changes the hash.
        var canonical = JToken.Parse(json).ToString(Formatting.None);
        using var hash = SHA256.Create();
        var digest = hash.ComputeHash(Encoding.UTF8.GetBytes(canonical));
        // Appends the first 8 digest bytes as 16 lowercase hex digits. For example, Version "v3"
        // gives "v3-" plus 16 digits, 19 characters in all.
        var version = $"{value.Version}-{BitConverter.ToString(digest, 0, 8).Replace("-", "").ToLowerInvariant()}";
        // The dash and hash suffix take 17 characters, so Version itself may be at most 23
        // characters long.
        if (version.Length > 40) throw new ArgumentException("Definition version is too long for the command contract.");
        var facts = new List<FactDefinition>();
        foreach (var fact in value.Facts) facts.Add(new(fact.Id, fact.Kind, fact.Minimum, fact.Maximum));
        var actions = new List<ActionDefinition>();
        foreach (var action in value.Actions)
        {
            var effects = new List<FactEffect>();
            foreach (var effect in action.Effects) effects.Add(new(effect.FactId, effect.Kind, effect.Value));
            // Preconditions and effects keep their JSON order, and Amount and Cost pass through
            // exactly as given.
            actions.Add(new(action.Id, action.ExecutorKey, action.TargetId, action.Amount, action.Cost, Conditions(action.Preconditions), effects));
        }
        var sites = new List<SupplySiteDefinition>();
        foreach (var site in value.Sites) sites.Add(new(site.TargetId, site.QuantityFactId, site.LocationIndex, site.PositionX, site.PositionZ, site.InitialAmount));
        // The single goal's conditions go through the same conversion as action preconditions.
        var planningDomain = new GoapDomain(version, facts, actions, new GoalDefinition(value.Goal.Id, Conditions(value.Goal.Conditions)));
        return new(planningDomain, sites, value.InventoryCapacity, value.MovementSpeed);
    }

    /// <summary>
    /// Copies each condition in order, so an empty input gives an empty list.
    /// </summary>
    private static List<FactCondition> Conditions(IEnumerable<ConditionData> values)
    {
        var conditions = new List<FactCondition>();
        foreach (var value in values) conditions.Add(new(value.FactId, value.Comparison, value.Value));
        return conditions;
    }

    private sealed class Document
    {
        [JsonProperty(Required = Required.Always)] public string Version { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public int InventoryCapacity { get; set; }
        [JsonProperty(Required = Required.Always)] public double MovementSpeed { get; set; }
        [JsonProperty(Required = Required.Always)] public List<FactData> Facts { get; set; } = new();
        [JsonProperty(Required = Required.Always)] public List<ActionData> Actions { get; set; } = new();
        [JsonProperty(Required = Required.Always)] public List<SiteData> Sites { get; set; } = new();
        [JsonProperty(Required = Required.Always)] public GoalData Goal { get; set; } = new();
    }
    private sealed class FactData
    {
        [JsonProperty(Required = Required.Always)] public string Id { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public FactKind Kind { get; set; }
        [JsonProperty(Required = Required.Always)] public int Minimum { get; set; }
        [JsonProperty(Required = Required.Always)] public int Maximum { get; set; }
    }
    private sealed class ConditionData
    {
        [JsonProperty(Required = Required.Always)] public string FactId { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public Comparison Comparison { get; set; }
        [JsonProperty(Required = Required.Always)] public int Value { get; set; }
    }
    private sealed class EffectData
    {
        [JsonProperty(Required = Required.Always)] public string FactId { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public EffectKind Kind { get; set; }
        [JsonProperty(Required = Required.Always)] public int Value { get; set; }
    }
    private sealed class ActionData
    {
        [JsonProperty(Required = Required.Always)] public string Id { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public string ExecutorKey { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public string TargetId { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public int Amount { get; set; }
        [JsonProperty(Required = Required.Always)] public double Cost { get; set; }
        [JsonProperty(Required = Required.Always)] public List<ConditionData> Preconditions { get; set; } = new();
        [JsonProperty(Required = Required.Always)] public List<EffectData> Effects { get; set; } = new();
    }
    private sealed class SiteData
    {
        [JsonProperty(Required = Required.Always)] public string TargetId { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public string QuantityFactId { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public int LocationIndex { get; set; }
        /// <summary>
        /// Site positions are read as decimal, unlike MovementSpeed and Cost, which are double.
        /// </summary>
        [JsonProperty(Required = Required.Always)] public decimal PositionX { get; set; }
        [JsonProperty(Required = Required.Always)] public decimal PositionZ { get; set; }
        [JsonProperty(Required = Required.Always)] public int InitialAmount { get; set; }
    }
    private sealed class GoalData
    {
        [JsonProperty(Required = Required.Always)] public string Id { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public List<ConditionData> Conditions { get; set; } = new();
    }
}
