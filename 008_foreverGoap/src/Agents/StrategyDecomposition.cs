/*
 * Defines the JSON shape of strategy goals and the actions under them, and keeps a fixed table of
 * which action kinds each controller accepts. Each goal carries its actions. Each action names a
 * controller and a kind, which IsKnown can check against the table to find the low-level intents
 * that kind expands to.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace forever.Goap.Agents
{
    public sealed class StrategyGoalDef
    {
        /// <summary>
        /// Required.Always makes Newtonsoft deserialization throw if "id" is missing or null; the
        /// empty-string initializer only matters for objects built in code.
        /// </summary>
        [JsonProperty("id", Required = Required.Always)] public string Id = "";
        [JsonProperty("kind")] public string Kind = "";
        [JsonProperty("controller")] public string Controller = "";
        [JsonProperty("priority")] public int Priority;
        [JsonProperty("sequenceOrder")] public int SequenceOrder;
        /// <summary>
        /// Not required, so a goal whose JSON omits "relevance" keeps this empty group.
        /// </summary>
        [JsonProperty("relevance")] public ConditionGroup Relevance = new ConditionGroup();

        [JsonProperty("actions", Required = Required.Always)]
        public List<StrategyActionDef> Actions = new List<StrategyActionDef>();
    }

    public sealed class StrategyActionDef
    {
        [JsonProperty("id", Required = Required.Always)] public string Id = "";
        [JsonProperty("kind")] public string Kind = "";
        [JsonProperty("controller")] public string Controller = "";
        [JsonProperty("reason")] public string Reason = "";
        [JsonProperty("priority")] public int Priority;
        /// <summary>
        /// Unlike a goal's Relevance, availability must appear in the JSON.
        /// </summary>
        [JsonProperty("availability", Required = Required.Always)] public ConditionGroup Availability = new ConditionGroup();
        [JsonProperty("targetWorksiteIds", Required = Required.Always)]
        public List<string> TargetWorksiteIds = new List<string>();

        [JsonProperty("conditionalTargets", Required = Required.Always)]
        public List<(string SourceFact, string TargetFact)> ConditionalTargets = new List<(string SourceFact, string TargetFact)>();

        [JsonProperty("workerJobId", Required = Required.Always)] public string WorkerJobId = "";
        [JsonProperty("desiredRolePolicyId", Required = Required.Always)] public string DesiredRolePolicyId = "";
        [JsonProperty("resourceTargetId", Required = Required.Always)] public string ResourceTargetId = "";
    }

    public static class StrategyActionKinds
    {
        public const string TownCenter = "TownCenter";
        public const string TownGhost = "TownGhost";

        /// <summary>
        /// The outer lookup ignores case and the inner one is ordinal. So controller "towncenter"
        /// finds TownCenter, but kind "Build_worksite" does not match "build_worksite".
        /// </summary>
        public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string[]>> Intents =
            new Dictionary<string, IReadOnlyDictionary<string, string[]>>(System.StringComparer.OrdinalIgnoreCase)
            {
                [TownCenter] = new Dictionary<string, string[]>(System.StringComparer.Ordinal)
                {
                    ["initialize_settlement"] = new[] { "spawn_resident" },
                    ["assign_worker_job"] = new[] { "assign_job", "release_job" },
                    ["build_worksite"] = new[] { "place_building" },
                    ["build_storage"] = new[] { "place_building" },
                    ["ensure_resource_target"] = new[] { "set_order", "place_building", "assign_job" },
                    ["trigger_growth_check"] = new[] { "reproduce" }
                },
                [TownGhost] = new Dictionary<string, string[]>(System.StringComparer.Ordinal)
                {
                    ["CreateCityCenter"] = new[] { "found_settlement" }
                }
            };

        /// <summary>
        /// IsKnown("townghost", "CreateCityCenter") is true. IsKnown("TownCenter", "reproduce") is
        /// false, because "reproduce" is an intent, not a kind. A null controller throws from
        /// TryGetValue.
        /// </summary>
        public static bool IsKnown(string controller, string kind)
            => Intents.TryGetValue(controller, out var intents) && intents.ContainsKey(kind);
    }
}
