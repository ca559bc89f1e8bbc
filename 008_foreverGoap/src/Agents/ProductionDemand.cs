/*
 * Works out, per call to Compute, which resources a settlement lacks and which recipes should run
 * to cover the gap. Compute collects demand from positive player orders, unpaid costs of
 * unfinished buildings, trade-good targets when the economy is enabled, and the food reserve. Each
 * source goes through Short, which marks matching harvest and consume outputs and, for consume
 * recipes, recurses through ShortRecipe into their inputs and tools. MaxDepth and the recipes set
 * bound that recursion; callers then read the result through IsShort, Shortage, Wants and
 * ShortKeys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.Goap.Agents
{
    /// <summary>Tests reserves and unfinished works against bounded recipe depth.</summary>
    public sealed class ProductionDemand
    {
        private const int MaxDepth = 3;
        private readonly AgentCatalog catalog;
        private readonly SettlementEvaluator evaluator;
        /// <summary>
        /// Largest missing amount recorded per output key, ignoring case; repeated demands keep the
        /// maximum instead of summing, so demands of 5 and 8 for one output record 8.
        /// </summary>
        private readonly Dictionary<string, int> shortByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids of recipes already expanded by ShortRecipe; each recipe is expanded at most once per
        /// Compute, which also stops cycles between recipes.
        /// </summary>
        private readonly HashSet<string> recipes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private ProductionDemand(AgentCatalog catalog, SettlementEvaluator evaluator)
        {
            this.catalog = catalog;
            this.evaluator = evaluator;
        }
        public int FoodShortage { get; private set; }
        /// <summary>
        /// "food" is answered only from FoodShortage; any other key is short if it has a recorded
        /// shortage or, while food is short, the catalog counts it as food.
        /// </summary>
        public bool IsShort(string resourceKey) =>
            string.Equals(resourceKey, "food", StringComparison.OrdinalIgnoreCase)
                ? FoodShortage > 0
                : shortByKey.ContainsKey(resourceKey)
                    || (FoodShortage > 0 && catalog.IsFood(resourceKey));
        public int Shortage(string resourceKey) => shortByKey.TryGetValue(resourceKey, out var value) ? value : 0;
        /// <summary>
        /// True for recipes expanded during Compute, or for any recipe with at least one short
        /// output.
        /// </summary>
        public bool Wants(RecipeDef recipe) => recipes.Contains(recipe.Id) || recipe.Outputs.Any(IsShort);
        public IEnumerable<KeyValuePair<string, int>> ShortKeys => shortByKey;
        public static ProductionDemand Compute(AgentCatalog catalog, SettlementEvaluator evaluator)
        {
            var demand = new ProductionDemand(catalog, evaluator);
            var settlement = evaluator.Settlement;
            // Player orders create production demand; food orders are handled
            // with the food reserve below.
            foreach (var order in settlement.Orders)
            {
                // Non-positive orders add nothing, and food orders are folded into FoodShortage
                // below instead of going through Short.
                if (order.Value <= 0 || string.Equals(order.Key, "food", StringComparison.OrdinalIgnoreCase)) continue;
                demand.Short(new ResourceSelector { Key = order.Key }, order.Value, MaxDepth);
            }
            foreach (var building in settlement.Buildings)
            {
                if (building.Completed || !catalog.Blueprints.TryGetValue(building.WorksiteId, out var blueprint)) continue;
                for (var i = 0; i < blueprint.Costs.Count; i++)
                {
                    // Remaining cost of slot i minus matching stock, e.g. 10 still owed with 4
                    // stored gives 6 missing.
                    var missing = SettlementEvaluator.RemainingCost(building, blueprint, i) - evaluator.StoredMatching(blueprint.Costs[i]);
                    if (missing > 0) demand.Short(blueprint.Costs[i], missing, MaxDepth);
                }
            }
            if (catalog.Economy.Enabled)
            {
                foreach (var target in evaluator.Strategy.TradeGoods)
                {
                    var selector = new ResourceSelector { Key = target.Key };
                    // Target minus stock can be zero or negative when enough is stored; Short then
                    // returns without recording anything.
                    demand.Short(selector, target.Value - evaluator.StoredMatching(selector), MaxDepth);
                }
            }
            settlement.Orders.TryGetValue("food", out var directOrder);
            // Takes the larger of a direct food order (0 if absent) and the reserve deficit, e.g.
            // order 3, target 20, stored 12 gives 8.
            demand.FoodShortage = Math.Max(directOrder, evaluator.FoodReserveTarget - evaluator.FoodStored);
            if (demand.FoodShortage > 0)
                foreach (var recipe in catalog.Recipes.Where(r => r.IsConsume && r.Outputs.Any(catalog.IsFood)))
                    demand.ShortRecipe(recipe, demand.FoodShortage, MaxDepth);
            return demand;
        }
        private void Short(ResourceSelector selector, int missing, int depth)
        {
            // A shortage already covered by stock ends the recursion here.
            if (missing <= 0) return;
            foreach (var recipe in catalog.Recipes)
            {
                // Harvest recipes only mark their matching outputs; their inputs are not followed.
                if (recipe.IsHarvest)
                {
                    foreach (var output in recipe.Outputs.Where(o => catalog.Matches(selector, o)))
                        shortByKey[output] = Math.Max(Shortage(output), missing);
                }
                else if (recipe.IsConsume && recipe.Outputs.Any(o => catalog.Matches(selector, o)))
                {
                    foreach (var output in recipe.Outputs.Where(o => catalog.Matches(selector, o)))
                        shortByKey[output] = Math.Max(Shortage(output), missing);
                    ShortRecipe(recipe, missing, depth);
                }
            }
        }
        private void ShortRecipe(RecipeDef recipe, int missingOutput, int depth)
        {
            // Stops when the depth budget is spent or no worksite kind of the recipe has a
            // completed building; such recipes are not added to recipes, so a later call with more
            // depth can still expand them.
            if (depth <= 0 || !recipe.WorksiteKinds.Any(k => evaluator.Completed(k) > 0)) return;
            // Add returns false for a recipe already expanded, so the first shortage that reaches
            // it decides its batches.
            if (!recipes.Add(recipe.Id)) return;
            // Batches are missing output over output per batch, rounded up and at least 1; an
            // OutputAmount of 0 counts as 1. Missing 7 with 3 per batch gives 3 batches.
            var batches = Math.Max(1, (int)Math.Ceiling(missingOutput / (double)Math.Max(1, recipe.OutputAmount)));
            // Each input needs its per-batch amount times batches minus stock, e.g. 2 × 3 with 1
            // stored leaves 5; depth drops by one per recipe level.
            foreach (var input in recipe.Inputs) Short(input, input.Amount * batches - evaluator.StoredMatching(input), depth - 1);
            // Tools are needed once, whatever the batch count.
            foreach (var tool in recipe.Tools) Short(tool, tool.Amount - evaluator.StoredMatching(tool), depth - 1);
        }
    }
}
