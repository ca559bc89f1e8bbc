/*
 * Checks that every catalog resource can be produced from what settlements own at the start. It
 * builds a list of producers, each with requirements and outputs, seeds an owned set, hands both
 * to Run, and afterwards treats membership in the owned set as reachable. Each resource left out
 * becomes a warning that carries an explanation chain. Worksites share the key space with
 * resources under WorksitePrefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.Goap.Agents;

public static partial class AgentCatalogValidator
{
    /// <summary>Closure of the settlement economy: start stock, founding halls and wild sites are
    /// owned; harvest rules, inventory recipes, every harvest and consume recipe at one of its worksites,
    /// every blueprint (yielding its worksite) and every parent building (yielding its children)
    /// fire. Resources left out are warnings; workshop recipes must exist.</summary>
    private static void CheckProductionGraph(AgentCatalog catalog, List<HarvestSource> harvest, CatalogValidationReport report)
    {
        var producers = S0Producers(catalog, harvest);
        // Only harvest and consume recipes tied to at least one worksite kind join here; the flags
        // choose worksite requirements over player tools.
        producers.AddRange(catalog.Recipes.Where(r => (r.IsHarvest || r.IsConsume) && r.WorksiteKinds.Count > 0)
            .Select(r => RecipeProducer(catalog, r, "recipe", playerTools: false, worksites: true)));
        foreach (var blueprint in catalog.Blueprints.Values)
        {
            // A blueprint turns its costs and tools into the prefixed key of its own worksite.
            var producer = new Producer { Label = "blueprint '" + blueprint.WorksiteId + "'", Outputs = new[] { WorksitePrefix + blueprint.WorksiteId } };
            producer.Requirements.AddRange(blueprint.Costs.Select(c => Selector(catalog, c, "cost")).Concat(blueprint.Tools.Select(t => Selector(catalog, t, "tool"))));
            producers.Add(producer);
            foreach (var id in blueprint.Workshop?.Recipes.Select(r => r.RecipeId) ?? Enumerable.Empty<string>())
            {
                // Workshop recipe ids are matched case-insensitively, and an unknown one is an
                // error, not a warning.
                if (!catalog.Recipes.Any(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase)))
                    report.Issues.Add(new DefinitionIssue(DefinitionIssueSeverity.Error, "reference_unknown", "worksite " + blueprint.WorksiteId, $"workshop recipe '{id}' is not defined"));
            }
        }
        foreach (var parent in catalog.Worksites.Values.Where(w => w.ChildWorksites.Count > 0))
        {
            var producer = new Producer { Label = "worksite '" + parent.Id + "'", Outputs = parent.ChildWorksites.Select(c => WorksitePrefix + c).ToArray() };
            producer.Requirements.Add(new Requirement { Text = "worksite " + parent.Id, Candidates = new[] { WorksitePrefix + parent.Id } });
            producers.Add(producer);
        }
        // Child worksites come only from their parent's producer, so they are kept out of the wild
        // sites owned at the start.
        var attached = new HashSet<string>(catalog.Worksites.Values.SelectMany(w => w.ChildWorksites), StringComparer.OrdinalIgnoreCase);
        var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        owned.UnionWith(catalog.Strategies.Values.SelectMany(s => s.InitialResources.Keys));
        owned.UnionWith(catalog.CityKinds.Select(k => WorksitePrefix + k.WorksiteId));
        // Wild sites are worksites that are not settlement buildings, are nobody's child and have
        // no blueprint.
        owned.UnionWith(catalog.Worksites.Values.Where(w => !w.IsSettlementBuilding && !attached.Contains(w.Id) && !catalog.Blueprints.ContainsKey(w.Id)).Select(w => WorksitePrefix + w.Id));
        Run(producers, owned, null);
        // Ordinal key order makes the issue list the same on every run.
        foreach (var key in catalog.Resources.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            if (owned.Contains(key)) { report.ReachableItems++; continue; }
            report.UnreachableItems++;
            report.Issues.Add(new DefinitionIssue(DefinitionIssueSeverity.Warning, "production_unreachable", key, string.Join(" <- ", Explain(key, producers, owned, catalog))));
        }
    }
}
