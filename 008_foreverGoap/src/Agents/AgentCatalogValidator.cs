/*
 * Validates agent catalogs and collects every problem as a list of issues on a report, without
 * stopping at the first. ValidateFiles parses the catalog and the optional construction modules,
 * then projects the modules into the catalog; if projection fails, it re-parses the files.
 * Validate then runs the reference checks, the raw JSON amount checks and the S0 reachability
 * pass, adds module reachability warnings, and finally hands the report to CheckProductionGraph.
 * S0 turns harvest rules and inventory recipes into producers, fires them until nothing new
 * appears, and uses Explain to trace each unreachable item back to its first missing requirement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using forever.RuntimeSupport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Agents;

/// <summary>
/// Gate for agent catalogs: reference checks, raw amount checks, the S0 shell benchmark and the
/// construction module check. Pure static; <see cref="ValidateFiles"/> works on JSON text only.
/// </summary>
public static partial class AgentCatalogValidator
{
    /// <summary>
    /// Worksite requirements become item-like strings with this prefix, so one owned set can hold
    /// them and Explain can tell them apart and strip the prefix to look them up in
    /// catalog.Worksites.
    /// </summary>
    private const string WorksitePrefix = "worksite:";

    /// <summary>S0 targets used when none are given.</summary>
    public static readonly string[] DefaultS0Targets = { "Wood" };

    /// <summary>
    /// Full gate over the catalog files and the construction module file. Collects every failure
    /// instead of stopping at the first.
    /// </summary>
    public static CatalogValidationReport ValidateFiles(
        IReadOnlyDictionary<string, string> files,
        string constructionModulesJson,
        IEnumerable<HarvestSource> harvest,
        IEnumerable<string> s0Targets = null,
        IEnumerable<string> externalItems = null)
    {
        // Only ArgumentException from Project is caught below, so an exception from parsing
        // reaches the caller instead of becoming an issue.
        var catalog = AgentCatalog.Parse(files);
        // A null module text leaves modules null, so the projection call is skipped and Validate
        // runs without any module checks.
        var modules = constructionModulesJson == null ? null : ConstructionModuleCatalog.Parse(constructionModulesJson);
        string projectionError = null;
        try
        {
            modules?.Project(catalog);
        }
        catch (ArgumentException ex)
        {
            projectionError = ex.Message;
            // Keep the reference check useful when projection fails: the checks run on a freshly
            // parsed, unprojected catalog.
            catalog = AgentCatalog.Parse(files);
        }
        // modules is still passed after a failed projection, so module reference checks and
        // reachability warnings run against the unprojected catalog.
        var report = Validate(catalog, files, harvest, modules, s0Targets, externalItems);
        if (projectionError != null)
        {
            // modules cannot be null here, because projectionError is only set when Project was
            // called; this issue is added after all others, so it comes last in the list.
            report.Issues.Add(
                new DefinitionIssue(
                    DefinitionIssueSeverity.Error,
                    "construction_projection_failed",
                    modules.Id,
                    $"modules were not projected into the catalog ({projectionError}); fix the referenced errors"));
        }

        return report;
    }

    public static CatalogValidationReport Validate(
        AgentCatalog catalog,
        IReadOnlyDictionary<string, string> files,
        IEnumerable<HarvestSource> harvest,
        ConstructionModuleCatalog modules = null,
        IEnumerable<string> s0Targets = null,
        IEnumerable<string> externalItems = null)
    {
        // External items are compared ordinally, so case matters; with no list, every harvest tool
        // that is not a catalog resource is reported as an error.
        var external = new HashSet<string>(externalItems ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        var report = new CatalogValidationReport { Catalog = catalog, ConstructionModules = modules?.Modules.Count ?? 0 };
        // The harvest sequence is enumerated several times below, so it is materialised once; a
        // null sequence throws here.
        var harvestList = harvest.ToList();

        CheckReferences(catalog, harvestList, modules, external, report.Issues);
        // With no source texts, only the raw JSON checks are skipped, so a catalog built in code
        // can still be validated.
        if (files != null)
        {
            CheckRawAmounts(files, report.Issues);
        }

        // Without targets, only "Wood" is checked for S0 reachability.
        report.S0 = EvaluateS0(catalog, harvestList, s0Targets ?? DefaultS0Targets);
        foreach (var blocked in report.S0.Blocked)
        {
            // The message is the Explain chain joined by " <- ", starting from the target, for
            // example "Plank <- inventory recipe 'p' missing input Log x2 <- Log <- ...".
            report.Issues.Add(new DefinitionIssue(
                DefinitionIssueSeverity.Error,
                "s0_blocked",
                blocked.Key,
                string.Join(" <- ", blocked.Value)));
        }

        if (modules != null)
        {
            // A material or tool unreachable from the shell is reported as a warning naming the gap,
            // not as an error.
            foreach (var module in modules.Modules.Values.OrderBy(m => m.Id, StringComparer.Ordinal))
            {
                // Owned is the S0 closure computed above; the producer list is rebuilt for each
                // unreachable entry, because Explain only reads it.
                foreach (var mat in module.Materials.Where(m => !report.S0.Owned.Contains(m.Key)))
                {
                    report.Issues.Add(new DefinitionIssue(
                        DefinitionIssueSeverity.Warning,
                        "s0_construction_material_unreachable",
                        module.Id,
                        "material " + string.Join(" <- ", Explain(mat.Key, S0Producers(catalog, harvestList), report.S0.Owned, catalog))));
                }

                foreach (var tool in module.Tools.Where(t => !report.S0.Owned.Contains(t.Key)))
                {
                    report.Issues.Add(new DefinitionIssue(
                        DefinitionIssueSeverity.Warning,
                        "s0_construction_tool_unreachable",
                        module.Id,
                        "tool " + string.Join(" <- ", Explain(tool.Key, S0Producers(catalog, harvestList), report.S0.Owned, catalog))));
                }
            }
        }

        // The production graph check runs last and receives the whole report, including the S0
        // result.
        CheckProductionGraph(catalog, harvestList, report);
        return report;
    }

    /// <summary>Closure reached by repeatedly firing every production the shell can perform and every
    /// inventory recipe. Blocked entries explain the first missing requirement recursively.</summary>
    public static S0Result EvaluateS0(AgentCatalog catalog, IEnumerable<HarvestSource> harvest, IEnumerable<string> targets)
    {
        // S0 scope is harvest rules plus inventory-craftable recipes; worksite requirements are
        // left out, so only what can be gathered and crafted in the inventory counts.
        var producers = S0Producers(catalog, harvest.ToList());
        var result = new S0Result();
        // Run fills Owned and Steps in place; Steps lists each firing in order as "label ->
        // outputs".
        Run(producers, result.Owned, result.Steps);
        // Targets are de-duplicated case-insensitively, so "wood" and "Wood" are checked once,
        // under the spelling that appears first.
        foreach (var target in targets.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!result.Owned.Contains(target))
            {
                result.Blocked[target] = Explain(target, producers, result.Owned, catalog);
            }
        }

        return result;
    }

    /// <summary>
    /// One requirement of a producer: owning any single candidate satisfies it. Empty Candidates
    /// can never be satisfied, because Any over an empty array is false.
    /// </summary>
    private sealed class Requirement
    {
        public string Text = "";
        public string[] Candidates = Array.Empty<string>();
    }

    /// <summary>
    /// A producer fires only when every requirement is satisfied, and it then adds all of its
    /// Outputs to the owned set.
    /// </summary>
    private sealed class Producer
    {
        public string Label = "";
        public string[] Outputs = Array.Empty<string>();
        public List<Requirement> Requirements = new();
    }

    private static List<Producer> S0Producers(AgentCatalog catalog, List<HarvestSource> harvest)
    {
        var producers = HarvestProducers(harvest);
        foreach (var recipe in catalog.Recipes.Where(r => r.InventoryCraftable))
        {
            // Player tools count in S0 and worksites do not, so an inventory recipe is blocked
            // only by missing inputs, tools or player tools.
            producers.Add(RecipeProducer(catalog, recipe, "inventory recipe", playerTools: true, worksites: false));
        }

        return producers;
    }

    /// <summary>Harvest rules collapsed to (item, tool alternatives): equivalent rules would add
    /// states but never reachability.</summary>
    private static List<Producer> HarvestProducers(List<HarvestSource> harvest)
    {
        // Rules with an empty item or a quantity of zero or less yield nothing and are dropped.
        return harvest
            .Where(h => h.Item.Length > 0 && h.Quantity > 0)
            .GroupBy(h => h.Item + "\0" + string.Join(",", h.Tools.OrderBy(t => t, StringComparer.Ordinal)), StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Picking the ordinally first species keeps the label stable; three merged rules
                // headed by species "Oak" give "harvest 'Oak' (+2 rules)".
                var first = g.OrderBy(h => h.Species, StringComparer.Ordinal).First();
                var count = g.Count();
                var producer = new Producer
                {
                    Label = "harvest '" + first.Species + "'" + (count > 1 ? $" (+{count - 1} rules)" : "") + (first.Tools.Count == 0 ? " by hand" : ""),
                    Outputs = new[] { first.Item },
                };
                // A rule without tools gets no requirement, so it fires on the first pass of Run.
                if (first.Tools.Count > 0)
                {
                    // Every rule in a group has the same tool set (only order may differ), so the
                    // first rule's tools stand for the whole group.
                    producer.Requirements.Add(new Requirement { Text = "tool one of [" + string.Join(", ", first.Tools) + "]", Candidates = first.Tools.ToArray() });
                }

                return producer;
            })
            .OrderBy(p => p.Requirements.Count)
            .ThenBy(p => p.Label, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Amounts end up only in the requirement text; Run treats owning any candidate as enough,
    /// whatever amount the recipe asks for.
    /// </summary>
    private static Producer RecipeProducer(AgentCatalog catalog, RecipeDef recipe, string kind, bool playerTools, bool worksites)
    {
        var producer = new Producer { Label = kind + " '" + recipe.Id + "'", Outputs = recipe.Outputs.ToArray() };
        foreach (var input in recipe.Inputs)
        {
            producer.Requirements.Add(Selector(catalog, input, "input"));
        }

        foreach (var tool in recipe.Tools)
        {
            producer.Requirements.Add(Selector(catalog, tool, "tool"));
        }

        if (playerTools)
        {
            foreach (var tool in recipe.PlayerTools)
            {
                producer.Requirements.Add(Selector(catalog, tool, "player tool"));
            }
        }

        // All worksite kinds become a single requirement with prefixed candidates, so any one of
        // the listed worksites satisfies it.
        if (worksites && recipe.WorksiteKinds.Count > 0)
        {
            producer.Requirements.Add(new Requirement
            {
                Text = "worksite one of [" + string.Join(", ", recipe.WorksiteKinds) + "]",
                Candidates = recipe.WorksiteKinds.Select(w => WorksitePrefix + w).ToArray(),
            });
        }

        return producer;
    }

    private static Requirement Selector(AgentCatalog catalog, ResourceSelector selector, string role)
    {
        // A keyed selector accepts its key first, then its alternatives in declared order. A tag
        // selector accepts every catalog resource that Matches accepts, in ordinal order, and this
        // list may be empty.
        var candidates = selector.Key.Length > 0
            ? new[] { selector.Key }.Concat(selector.AlternativeKeys).ToArray()
            : catalog.Resources.Keys.Where(k => catalog.Matches(selector, k)).OrderBy(k => k, StringComparer.Ordinal).ToArray();
        // The text reads, for example, "tool Axe (or Hatchet) x1" for a keyed selector, or "input
        // [tags wood] x2" for a tag selector.
        var label = selector.Key.Length > 0
            ? selector.Key + (selector.AlternativeKeys.Length == 0 ? "" : " (or " + string.Join("/", selector.AlternativeKeys) + ")")
            : "[tags " + string.Join(",", selector.Tags) + "]";
        return new Requirement { Text = $"{role} {label} x{selector.Amount}", Candidates = candidates };
    }

    /// <summary>
    /// Computes a fixed point: passes repeat until one adds nothing new. Within a pass, later
    /// producers already see outputs added by earlier ones, and the fired set lets each producer
    /// fire at most once.
    /// </summary>
    private static void Run(List<Producer> producers, HashSet<string> owned, List<string> steps)
    {
        var fired = new HashSet<Producer>();
        bool progress = true;
        while (progress)
        {
            progress = false;
            foreach (var p in producers)
            {
                // A requirement counts as met when any one of its candidates is owned.
                if (fired.Contains(p) || !p.Requirements.All(r => r.Candidates.Any(owned.Contains)))
                {
                    continue;
                }

                fired.Add(p);
                var produced = p.Outputs.Where(o => !owned.Contains(o)).ToArray();
                // A producer whose outputs are all owned already is still marked fired, but it
                // logs no step and does not cause another pass.
                if (produced.Length == 0)
                {
                    continue;
                }

                // Only newly produced items are logged, so each item appears in Steps at most
                // once.
                owned.UnionWith(produced);
                steps?.Add(p.Label + " -> " + string.Join(", ", produced));
                progress = true;
            }
        }
    }

    /// <summary>
    /// Walks backward from an unowned item. At each step it takes the blocked producer of the
    /// current item with the fewest missing requirements, then the first missing requirement, then
    /// one candidate of that requirement. The walk ends at an unknown item, an item with no
    /// producer, a requirement with no candidates, or a cycle.
    /// </summary>
    private static List<string> Explain(string item, List<Producer> producers, HashSet<string> owned, AgentCatalog catalog)
    {
        var chain = new List<string>();
        // Names are compared case-insensitively here, matching how producer outputs are compared
        // below.
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = item;
        while (true)
        {
            chain.Add(current);
            // An item seen a second time means the walk has come back to it.
            if (!visiting.Add(current))
            {
                chain.Add($"cycle: '{current}' is only producible with itself");
                return chain;
            }

            // Worksite names keep their prefix as written; resource names are quoted.
            var qualifiedTo = current.StartsWith(WorksitePrefix, StringComparison.Ordinal) ? current : $"'{current}'";
            // A resource counts as known when the catalog defines it or some producer outputs it;
            // a worksite counts as known only when the catalog defines it.
            var known = current.StartsWith(WorksitePrefix, StringComparison.Ordinal)
                ? catalog.Worksites.ContainsKey(current.Substring(WorksitePrefix.Length))
                : catalog.Resources.ContainsKey(current) || producers.Any(p => p.Outputs.Contains(current, StringComparer.OrdinalIgnoreCase));
            if (!known)
            {
                chain.Add($"unknown {qualifiedTo} (not defined in the catalog)");
                return chain;
            }

            // Only producers with a missing requirement stay in the list. Ties on the missing
            // count prefer producers with fewer candidate-less requirements; for example, if A and
            // B each miss one requirement and only A's has no candidates, B is followed.
            var blocked = producers
                .Where(p => p.Outputs.Contains(current, StringComparer.OrdinalIgnoreCase))
                .Select(p => (Producer: p, Missing: p.Requirements.Where(r => !r.Candidates.Any(owned.Contains)).ToList()))
                .Where(c => c.Missing.Count > 0)
                .OrderBy(c => c.Missing.Count)
                .ThenBy(c => c.Missing.Sum(m => m.Candidates.Length == 0 ? 1 : 0))
                .ToList();
            // Items passed here are unowned, so any producer of the item would still have a
            // missing requirement; an empty list means nothing in scope produces it.
            if (blocked.Count == 0)
            {
                chain.Add($"no producer for {qualifiedTo}" + (current.StartsWith(WorksitePrefix, StringComparison.Ordinal) ? "" : " (no harvest rule and no recipe in scope)"));
                return chain;
            }

            var (best, missing) = blocked[0];
            var alternatives = blocked.Count > 1 ? $" [{blocked.Count - 1} other producer(s) also blocked]" : "";
            var requirement = missing[0];
            chain[chain.Count - 1] = current;
            chain.Add(best.Label + " missing " + requirement.Text + alternatives);
            // A tag selector that matched no catalog resource leaves nothing to follow.
            if (requirement.Candidates.Length == 0)
            {
                chain.Add($"unknown reference: {requirement.Text} matches no catalog resource");
                return chain;
            }

            // Prefer a known candidate that is not part of the chain yet; otherwise take any candidate
            // that is not part of the chain yet.
            var next = requirement.Candidates.FirstOrDefault(c => !visiting.Contains(c) && (catalog.Resources.ContainsKey(c) || c.StartsWith(WorksitePrefix, StringComparison.Ordinal)))
                ?? requirement.Candidates.FirstOrDefault(c => !visiting.Contains(c));
            // Every candidate is already in the chain, so the requirement can only be met through
            // items being traced.
            if (next == null)
            {
                chain.Add($"cycle: {requirement.Text} is only producible with itself");
                return chain;
            }

            current = next;
        }
    }

    /// <summary>References from catalog files to IDs that do not exist, plus ambiguity signals that a
    /// consumer would silently fold into its defaults.</summary>
    private static void CheckReferences(
        AgentCatalog c,
        List<HarvestSource> harvest,
        ConstructionModuleCatalog modules,
        HashSet<string> external,
        List<DefinitionIssue> issues)
    {
        // Every issue raised through this helper is an error.
        void Issue(string code, string subject, string message) => issues.Add(new DefinitionIssue(DefinitionIssueSeverity.Error, code, subject, message));
        // A defined key makes the tags irrelevant. Without a key, a selector with no tags is
        // reported the same way as one whose tags match nothing. Alternatives are checked even
        // when the key itself is defined.
        void Selector(string subject, string role, ResourceSelector s)
        {
            if (s.Key.Length > 0 && !c.Resources.ContainsKey(s.Key))
            {
                Issue("reference_unknown", subject, $"{role} resource '{s.Key}' is not defined");
            }
            else if (s.Key.Length == 0 && (s.Tags.Length == 0 || !c.Resources.Keys.Any(k => c.Matches(s, k))))
            {
                Issue("reference_unknown", subject, $"{role} tag selector [{string.Join(",", s.Tags)}] matches no resource");
            }

            foreach (var alt in s.AlternativeKeys.Where(a => !c.Resources.ContainsKey(a)))
            {
                Issue("reference_unknown", subject, $"{role} alternative '{alt}' is not defined");
            }
        }
        // An empty id means the field is unset and is not checked.
        void Worksite(string subject, string role, string id)
        {
            if (id.Length > 0 && !c.Worksites.ContainsKey(id))
            {
                Issue("reference_unknown", subject, $"{role} worksite '{id}' is not defined");
            }
        }

        foreach (var recipe in c.Recipes)
        {
            var subject = "recipe " + recipe.Id;
            foreach (var input in recipe.Inputs)
            {
                Selector(subject, "input", input);
            }

            foreach (var tool in recipe.Tools)
            {
                Selector(subject, "tool", tool);
            }

            foreach (var tool in recipe.PlayerTools)
            {
                Selector(subject, "player tool", tool);
            }

            foreach (var output in recipe.Outputs.Where(o => !c.Resources.ContainsKey(o)))
            {
                Issue("reference_unknown", subject, $"output '{output}' is not defined");
            }

            foreach (var w in recipe.WorksiteKinds)
            {
                Worksite(subject, "production", w);
            }

            // Reproduction recipes are exempt from the worker job check and the empty output
            // check.
            if (!recipe.IsReproduction && !c.Jobs.ContainsKey(recipe.WorkerJobId))
            {
                Issue("reference_unknown", subject, $"worker job '{recipe.WorkerJobId}' is not defined");
            }

            if (!recipe.IsReproduction && recipe.Outputs.Count == 0)
            {
                Issue("recipe_output_missing", subject, "recipe produces nothing");
            }

            // A recipe must be flagged as harvest, reproduction or consume; any other mode is
            // reported with its raw value.
            if (!recipe.IsHarvest && !recipe.IsReproduction && !recipe.IsConsume)
            {
                Issue("recipe_mode_unknown", subject, $"productionMode '{recipe.Mode}' is not supported");
            }

            // The NaN test is needed because NaN < 0 is false and would pass the range check.
            if (double.IsNaN(recipe.SecondsPerCycle) || double.IsInfinity(recipe.SecondsPerCycle) || recipe.SecondsPerCycle < 0)
            {
                Issue("quantity_invalid", subject, "secondsPerCycle must be finite and not negative");
            }

            if (recipe.SuccessChance <= 0 || recipe.SuccessChance > 1)
            {
                Issue("quantity_invalid", subject, "successChance must be in (0, 1]");
            }

            // Each input selector is matched against each output key, so a tag input that one of
            // the recipe's own outputs carries counts as a cycle.
            if (recipe.Inputs.Any(i => recipe.Outputs.Any(o => c.Matches(i, o))))
            {
                Issue("production_cycle", subject, "an input is also the recipe's own output");
            }

            // Flags tools that could only be obtained by running this same recipe. For example, a
            // recipe that needs Hammer and is the only producer of Hammer, with no harvest rule
            // yielding it, can never run first.
            foreach (var tool in recipe.Tools.Concat(recipe.PlayerTools))
            {
                var toolCandidates = tool.Key.Length > 0
                    ? new[] { tool.Key }.Concat(tool.AlternativeKeys).ToArray()
                    : c.Resources.Keys.Where(k => c.Matches(tool, k)).ToArray();
                if (toolCandidates.Length > 0 && toolCandidates.All(t => recipe.Outputs.Contains(t) && !c.Recipes.Any(r => r != recipe && r.Outputs.Contains(t)) && !harvest.Any(h => h.Item == t)))
                {
                    Issue("production_cycle", subject, $"tool [{string.Join(", ", toolCandidates)}] is only producible by this recipe itself");
                }
            }
        }

        foreach (var b in c.Blueprints.Values)
        {
            var subject = "blueprint " + b.WorksiteId;
            Worksite(subject, "blueprint", b.WorksiteId);
            foreach (var cost in b.Costs)
            {
                Selector(subject, "cost", cost);
            }

            foreach (var tool in b.Tools)
            {
                Selector(subject, "tool", tool);
            }

            // The negated form also rejects NaN, which fails every comparison.
            if (!(b.SecondsPerResourceUnit > 0))
            {
                Issue("quantity_invalid", subject, "secondsPerResourceUnit must be positive");
            }
        }

        foreach (var w in c.Worksites.Values)
        {
            var subject = "worksite " + w.Id;
            if (w.HarvestedResourceKey.Length > 0 && !c.Resources.ContainsKey(w.HarvestedResourceKey))
            {
                Issue("reference_unknown", subject, $"harvested resource '{w.HarvestedResourceKey}' is not defined");
            }

            foreach (var f in w.AcceptedStorage)
            {
                Selector(subject, "storage filter", f);
            }

            foreach (var child in w.ChildWorksites)
            {
                Worksite(subject, "child", child);
            }

            // Empty variantOf or upgradeTo values pass, because Worksite skips empty ids.
            Worksite(subject, "variantOf", w.VariantOf);
            Worksite(subject, "upgradeTo", w.UpgradeTo);
        }

        foreach (var j in c.Jobs.Values)
        {
            foreach (var cover in j.CoversJobs.Where(x => !c.Jobs.ContainsKey(x)))
            {
                Issue("reference_unknown", "job " + j.Id, $"covered job '{cover}' is not defined");
            }
        }

        foreach (var m in c.Modifiers.Values)
        {
            foreach (var cost in m.Cost)
            {
                Selector("modifier " + m.Id, "cost", cost);
            }
        }

        foreach (var s in c.Strategies.Values)
        {
            var subject = "strategy " + s.Id;
            foreach (var resource in s.InitialResources.Where(r => !c.Resources.ContainsKey(r.Key)))
            {
                Issue("reference_unknown", subject, $"bootstrap resource '{resource.Key}' is not defined");
            }

            foreach (var good in s.TradeGoods.Keys.Where(k => !c.Resources.ContainsKey(k)))
            {
                Issue("reference_unknown", subject, $"trade good '{good}' is not defined");
            }

            foreach (var target in s.ResourceTargets.Where(t => !c.Resources.ContainsKey(t.ResourceKey)))
            {
                Issue("reference_unknown", subject, $"resource target '{target.Id}' references unknown resource '{target.ResourceKey}'");
            }

            foreach (var need in s.Needs)
            {
                foreach (var wid in need.RelatedWorksiteIds)
                    Worksite(subject, "need " + need.Id, wid);
                Worksite(subject, "need " + need.Id + " preferred", need.PreferredWorksiteId);
            }

            foreach (var kind in s.CityKinds)
            {
                Worksite(subject, "city kind", kind.WorksiteId);
            }

            if (s.ResidentJobId.Length > 0 && !c.Jobs.ContainsKey(s.ResidentJobId))
            {
                Issue("reference_unknown", subject, $"resident job '{s.ResidentJobId}' is not defined");
            }

            foreach (var action in s.Goals.SelectMany(g => g.Actions))
            {
                foreach (var wid in action.TargetWorksiteIds)
                    Worksite(subject, "action " + action.Id, wid);
                if (action.WorkerJobId.Length > 0 && !c.Jobs.ContainsKey(action.WorkerJobId))
                {
                    Issue("reference_unknown", subject, $"action '{action.Id}' worker job '{action.WorkerJobId}' is not defined");
                }
            }
        }

        foreach (var a in c.Archetypes)
        {
            // A null start kit is treated as empty.
            foreach (var resource in (a.StartKit?.Keys ?? Enumerable.Empty<string>()).Where(k => !c.Resources.ContainsKey(k)))
            {
                Issue("reference_unknown", "archetype " + a.Id, $"start kit resource '{resource}' is not defined");
            }
        }

        // Harvest rules: yields and tools.
        foreach (var h in harvest)
        {
            var subject = "harvest rule " + h.Species;
            if (h.Item.Length > 0 && !c.Resources.ContainsKey(h.Item))
            {
                Issue("reference_unknown", subject, $"yield '{h.Item}' is not a catalog resource");
            }

            // The external item list only excuses harvest tools; every other reference must be a
            // catalog resource.
            foreach (var tool in h.Tools.Where(t => !c.Resources.ContainsKey(t) && !external.Contains(t)))
            {
                Issue("reference_unknown", subject, $"tool '{tool}' is neither a catalog resource nor a known external item");
            }
        }

        // Harvest tools that are known external items, grouped per item.
        foreach (var group in harvest
            .SelectMany(h => h.Tools.Where(t => !c.Resources.ContainsKey(t) && external.Contains(t)).Select(t => (Tool: t, Rule: h)))
            .GroupBy(x => x.Tool, x => x.Rule, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var detail = group.All(h => h.Tools.Any(t => c.Resources.ContainsKey(t)))
                ? "; every such rule also accepts a catalog tool"
                : "; rules without catalog alternative: " + string.Join(", ", group
                    .Where(h => !h.Tools.Any(t => c.Resources.ContainsKey(t)))
                    .Select(h => h.Item)
                    .Distinct()
                    .OrderBy(x => x, StringComparer.Ordinal));
            issues.Add(new DefinitionIssue(
                DefinitionIssueSeverity.Warning,
                "harvest_tool_external",
                group.Key,
                $"{group.Count()} harvest rule(s) accept external item '{group.Key}' (not a GOAP catalog resource, not producible by any catalog recipe)" + detail));
        }

        if (modules != null)
        {
            foreach (var module in modules.Modules.Values)
            {
                foreach (var mat in module.Materials.Where(m => !c.Resources.ContainsKey(m.Key)))
                {
                    Issue("reference_unknown", "construction module " + module.Id, $"material '{mat.Key}' is not defined");
                }

                // Module tools are checked together with their alternatives, and with no allowance
                // for external items.
                foreach (var toolKey in module.Tools.SelectMany(t => new[] { t.Key }.Concat(t.Alternatives)).Where(t => !c.Resources.ContainsKey(t)))
                {
                    Issue("reference_unknown", "construction module " + module.Id, $"tool '{toolKey}' is not defined");
                }
            }
        }
    }

    /// <summary>Rejects amounts that are not positive integers and flags blueprints without a
    /// worksiteKind, which the loader ignores.</summary>
    private static void CheckRawAmounts(IReadOnlyDictionary<string, string> files, List<DefinitionIssue> issues)
    {
        // Arrays with these property names hold selector objects; they are matched at any depth in
        // the document, not only at a fixed path.
        var amountArrays = new[] { "inputCosts", "requiredToolSelectors", "playerRequiredToolSelectors", "costs", "cost", "initialResources", "startKit" };
        foreach (var pair in files.OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            JToken token;
            try
            {
                // A file that does not parse becomes one json_invalid error and is skipped; the
                // other files are still checked.
                token = JToken.Parse(pair.Value);
            }
            catch (JsonException ex)
            {
                issues.Add(new DefinitionIssue(DefinitionIssueSeverity.Error, "json_invalid", pair.Key, ex.Message));
                continue;
            }

            // A scalar root is not a container and so yields no properties; the list is
            // materialised before iterating.
            foreach (var property in ((token as JContainer)?.Descendants() ?? Enumerable.Empty<JToken>())
                .OfType<JProperty>().Where(p => p.Value is JArray && amountArrays.Contains(p.Name)).ToList())
            {
                foreach (var selector in ((JArray)property.Value).OfType<JObject>())
                {
                    var amount = selector["amount"];
                    // A selector without an amount is not checked here.
                    if (amount == null)
                    {
                        continue;
                    }

                    // Only JSON integers above zero pass: 1.5, the string "2" and 0 are all
                    // reported, with the property path such as "recipes[0].inputCosts".
                    if (amount.Type != JTokenType.Integer || (long)amount <= 0)
                    {
                        issues.Add(new DefinitionIssue(DefinitionIssueSeverity.Error, "quantity_invalid", pair.Key, $"{property.Path}: amount {amount} must be a positive integer"));
                    }
                }
            }

            // Only a top-level "blueprints" array is inspected; a missing or blank worksiteKind
            // yields a warning, not an error.
            foreach (var blueprint in ((token as JObject)?["blueprints"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                if (string.IsNullOrWhiteSpace((string)blueprint["worksiteKind"]))
                {
                    issues.Add(new DefinitionIssue(DefinitionIssueSeverity.Warning, "blueprint_ignored", pair.Key, $"{blueprint.Path} ('{(string)blueprint["blueprintLabel"]}') has no worksiteKind and is ignored by the loader"));
                }
            }
        }
    }
}
