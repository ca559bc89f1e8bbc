/*
 * Plain data definitions for resources, worksites, modifiers, blueprints, recipes, jobs, needs,
 * role policies, strategies and settlement archetypes, filled in as public fields with defaults.
 * Only a few members compute anything: mode flags derived from strings, a tag overlap test, a
 * neutral production effect, a minimum unit count and a display string. Every HashSet and
 * Dictionary created here compares its keys case-insensitively, so "Wood" and "wood" name the same
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.Goap.Agents;

/// <summary>One resource or interchangeable resource family. Key is canonical; Tags name the family.</summary>
public sealed class ResourceDef { public string Key = ""; public HashSet<string> Tags = new(StringComparer.OrdinalIgnoreCase); public int StackSize = 10; public bool IsFood; }

/// <summary>An item or item family with an amount.</summary>
public sealed class ResourceSelector
{
    public string Key = "";
    public string[] Tags = Array.Empty<string>();
    public int Amount = 1;
    public string[] AlternativeKeys = Array.Empty<string>();
    /// <summary>
    /// With a key the text is the key followed by the amount, e.g. Key "stone", Amount 3 gives
    /// "stonex3". With an empty key the tags are listed instead, e.g. Tags {"a","b"} gives
    /// "[a,b]x3". AlternativeKeys never appear in the text.
    /// </summary>
    public override string ToString() => Key.Length > 0 ? $"{Key}x{Amount}" : $"[{string.Join(",", Tags)}]x{Amount}";
}

public sealed class WorksiteDef
{
    public string Id = "";
    public HashSet<string> Tags = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This is a case-insensitive match on "Settlement", and the default empty PlacementMode yields
    /// false.
    /// </summary>
    public bool IsSettlementBuilding => string.Equals(PlacementMode, "Settlement", StringComparison.OrdinalIgnoreCase);
    public string PlacementMode = "";
    public double ScaleX = 1, ScaleY = 1, ScaleZ = 1;
    public uint ColorRgba = 0xB0B0B0FF;
    public List<ResourceSelector> AcceptedStorage = new();
    public bool IsStorage;
    public string HarvestedResourceKey = "";
    public int HousingCapacity;
    public List<string> ChildWorksites = new();
    public string VariantOf = "";
    public int Tier = 1;
    public string UpgradeTo = "";
}

public sealed class ModifierDef
{
    public string Id = "";
    public string Source = "upgrade";
    public HashSet<string> WorksiteIds = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Tags = new(StringComparer.OrdinalIgnoreCase);
    public string StackGroup = "";
    public List<ResourceSelector> Cost = new();
    public double DurationPercent, OutputPercent;
    public int QualityDelta;
    public double DurationHours;
    public double AutoReserveFactor = 2;
    public int AutoMinResidents;
    /// <summary>
    /// Applies to a site named in WorksiteIds or carrying any of Tags.
    /// </summary>
    public bool AppliesTo(WorksiteDef site) => site != null && (WorksiteIds.Contains(site.Id) || Tags.Overlaps(site.Tags));
}

/// <summary>
/// None sets both factors to 1 and QualityDelta to 0. default(ProductionEffect) instead has both
/// factors at zero, so it is not a neutral value.
/// </summary>
public struct ProductionEffect { public double DurationFactor, OutputFactor; public int QualityDelta; public static ProductionEffect None => new() { DurationFactor = 1, OutputFactor = 1 }; }

public sealed class BlueprintDef
{
    public string WorksiteId = "";
    public List<ResourceSelector> Costs = new();
    public List<ResourceSelector> Tools = new();
    public double SecondsPerResourceUnit = 2;
    /// <summary>
    /// Null unless the finished building runs recipes.
    /// </summary>
    public WorkshopDef Workshop;
    /// <summary>
    /// Sums every cost amount but never returns less than 1. For example, costs of 3 and 4 give 7,
    /// while an empty Costs list, or amounts summing to zero or below, give 1.
    /// </summary>
    public int TotalUnits => Math.Max(1, Costs.Sum(c => c.Amount));
}

public sealed class WorkshopDef { public List<WorkshopRecipeDef> Recipes = new(); }
public sealed class WorkshopRecipeDef { public string RecipeId = ""; }

public sealed class RecipeDef
{
    public string Id = "", WorkerJobId = "";
    public List<string> WorksiteKinds = new();
    public string Mode = ""; public double SecondsPerCycle = 1;
    public List<ResourceSelector> Inputs = new(), Tools = new(), PlayerTools = new();
    public List<string> Outputs = new(); public int OutputAmount = 1;
    public int RequiredParticipants;
    public double SuccessChance = 1, SuccessCooldownSeconds, FailureCooldownSeconds;
    public int BaseQuality;
    public List<string> PlayerContexts = new();
    /// <summary>
    /// Membership of the "inventory" context is tested case-insensitively, so "Inventory" also
    /// counts.
    /// </summary>
    public bool InventoryCraftable => PlayerContexts.Contains(InventoryContext, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The three mode flags compare Mode case-insensitively against distinct words, so at most one
    /// is true, and an empty or unknown Mode leaves all three false.
    /// </summary>
    public bool IsHarvest => string.Equals(Mode, "HarvestWorld", StringComparison.OrdinalIgnoreCase);
    public bool IsConsume => string.Equals(Mode, "ConsumeSettlement", StringComparison.OrdinalIgnoreCase);
    public bool IsReproduction => string.Equals(Mode, "SpawnResident", StringComparison.OrdinalIgnoreCase);
    public const string InventoryContext = "inventory";
}

public sealed class JobDef
{
    public string Id = "", DisplayName = "";
    public List<string> CoversJobs = new();
    public bool CanConstruct;
    public double ScaleX = .22, ScaleY = .40, ScaleZ = .22;
    public uint ColorRgba = 0xFFFFFFFF;
}

public sealed class ConditionDef
{
    public string SensorId = "", Comparison = "GreaterThanOrEqual", ThresholdMetricKey = "";
    public double Threshold;
    public string NeedId = "", ResourceTargetId = "", ResourceKey = "", CompareResourceKey = "";
    public double Add, MaxContribution;
    public string[] WorksiteIds = Array.Empty<string>();
    public string Role = "";
    public string[] WorksiteTagsAll = Array.Empty<string>();
    public string[] FallbackWorksiteIds = Array.Empty<string>();
}
public sealed class ConditionGroup
{ public bool All = true; public List<ConditionDef> Conditions = new(); public List<ConditionGroup> Groups = new();
  /// <summary>
  /// Only the two direct lists are checked, so a group holding just an empty child group is not
  /// itself empty.
  /// </summary>
  public bool IsEmpty => Conditions.Count == 0 && Groups.Count == 0; }
public sealed class NeedDef
{
    public string Id = ""; public Formula Target = Formula.Zero, PlannedSupply = Formula.Zero, Shortage = Formula.Zero;
    public string PreferredWorksiteId = "";
    public List<string> RelatedWorksiteIds = new();
}
public sealed class ResourceTargetDef { public string Id = "", ResourceKey = ""; public Formula DesiredAmount = Formula.Zero; }
public sealed class RoleRule { public int Count; public ConditionGroup When = new(); }
public sealed class RolePolicyDef
{
    public string Id = "", Role = "";
    public Formula DesiredCount;
    /// <summary>
    /// Starts at int.MaxValue, while MaxDesiredCountFormula is nullable and stays null unless set.
    /// </summary>
    public int MaxDesiredCount = int.MaxValue;
    public Formula? MaxDesiredCountFormula;
    public List<ConditionDef> Contributors = new();
    public List<RoleRule> MaxRules = new(), MinimumRules = new();
}
public sealed class CityKindDef { public string WorksiteId = "", StrategyId = "", Name = ""; public uint ColorRgba = 0xFFFFFFFF; }
public sealed class StrategyDef
{
    public string Id = ""; public List<CityKindDef> CityKinds = new();
    public double CityInfluenceRadiusMultiplier = 5;
    public string TownCenterWorksiteId = "TownCenter";
    public int InitialResidents = 4;
    /// <summary>
    /// Resource counts are keyed case-insensitively, as are TradeGoods below.
    /// </summary>
    public Dictionary<string, int> InitialResources = new(StringComparer.OrdinalIgnoreCase);
    public List<NeedDef> Needs = new(); public List<ResourceTargetDef> ResourceTargets = new(); public List<RolePolicyDef> RolePolicies = new();
    public List<string> GrowthBlockingNeeds = new(); public double NightGrowthChance = .25, HouseholdFoodReadyFillRatio = .15;
    public bool AcceptsForeignBuilds = true, IsDefault;
    public List<StrategyGoalDef> Goals = new();
    public string BaseStrategyId = "", Culture = "", SettlementScale = "";
    /// <summary>
    /// MaxBuildingTier starts at int.MaxValue and UpgradeVariantsAtResidents starts at zero.
    /// </summary>
    public int MaxBuildingTier = int.MaxValue, UpgradeVariantsAtResidents;
    public string ResidentJobId = "";
    public Dictionary<string, int> TradeGoods = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ArchetypeDef
{
    public string Id = "", StrategyId = "", SettlementScale = "";
    public double Weight = 1;
    /// <summary>
    /// Null unless assigned, unlike the other collections here, which start out empty.
    /// </summary>
    public Dictionary<string, int>? StartKit;
    public int MinAdults = 1, MinDonorResidents;
    public double MaxDonorDistance = 3;
    public List<string> PreferredSiteTags = new();
    public string Affiliation = "donor", Culture = "";
    public TravelDef Travel = new();
    public int MaxLegs;
}
