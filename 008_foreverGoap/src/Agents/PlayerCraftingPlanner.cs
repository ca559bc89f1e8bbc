/*
 * Supports player crafting and trading. `PlayerToolChoice` expands a recipe's tool list, with
 * per-slot alternatives, into a capped set of concrete tool combinations, removes tools already
 * held, and formats a readable summary. `InventoryCraftingCatalog` finds an inventory recipe by id
 * or output and scales its inputs, outputs and time by a cycle count into a `PlayerCraftPlan`.
 * That plan turns into an `ItemExchangeRequest` with copied dictionaries. `MarketSummary` and
 * `PlayerTradeReservation` are plain data holders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using forever.Goap.Authority;
using forever.Goap.Protocol;

namespace forever.Goap.Agents;

public static class PlayerToolChoice
{
    public const int MaxCombinations = 8;

    public static List<List<string>> Combinations(IReadOnlyList<string> tools, IReadOnlyList<string[]> options,
        int max = MaxCombinations)
    {
        // The list starts with one empty prefix, and each tool slot multiplies the prefixes by
        // that slot's choices. Truncation to `max` happens after every slot, and `max` ≤ 0 acts as
        // 1.
        var combinations = new List<List<string>> { new() };
        for (var i = 0; i < tools.Count; i++)
        {
            // An empty or missing option array means the slot accepts only its listed tool.
            var choices = options != null && i < options.Count && options[i].Length > 0
                ? options[i]
                : new[] { tools[i] };
            // The listed tool is always placed first, so the first combination is the recipe's own
            // tool list. For example, tools [axe, saw] with options [[hatchet], []] give [axe,
            // saw] then [hatchet, saw].
            if (!choices.Contains(tools[i], StringComparer.OrdinalIgnoreCase))
                choices = new[] { tools[i] }.Concat(choices).ToArray();
            combinations = combinations
                .SelectMany(prefix => choices.Select(choice => new List<string>(prefix) { choice }))
                .Take(Math.Max(1, max)).ToList();
        }
        // A name chosen for two slots appears once in the result.
        return combinations.Select(c => c.Distinct(StringComparer.OrdinalIgnoreCase).ToList()).ToList();
    }

    public static List<List<string>> WithoutHeld(IEnumerable<List<string>> combinations, ICollection<string> held)
    {
        var result = new List<List<string>>();
        foreach (var combination in combinations)
        {
            // Membership uses the `held` collection's own comparer. A combination that is fully
            // held leaves an empty list.
            var rest = combination.Where(t => !held.Contains(t)).ToList();
            // Remainders are deduplicated order-sensitively and case-insensitively, so [a, b] and
            // [b, a] both stay.
            if (!result.Any(r => r.SequenceEqual(rest, StringComparer.OrdinalIgnoreCase))) result.Add(rest);
        }
        return result;
    }

    /// <summary>
    /// A slot with more than one alternative shows them joined by " / "; otherwise it shows the
    /// listed tool.
    /// </summary>
    public static string Describe(IReadOnlyList<string> tools, IReadOnlyList<string[]> options) =>
        string.Join(", ", tools.Select((t, i) =>
            options != null && i < options.Count && options[i].Length > 1 ? string.Join(" / ", options[i]) : t));
}

public sealed class PlayerCraftPlan
{
    /// <summary>
    /// `Id` is fresh per plan and becomes the exchange request's `CommandId`.
    /// </summary>
    public Guid SiteId, Id = Guid.NewGuid();
    public string WorksiteId = "", RecipeId = "";
    public Dictionary<string, int> Give = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> Take = new(StringComparer.OrdinalIgnoreCase);
    public int Cycles;
    public double Seconds;
    public Vec3 SitePosition;
    public List<string> Tools = new();
    public List<string[]> ToolOptions = new();
    public bool Inventory;
    /// <summary>
    /// The dictionaries are copied so later edits to the plan do not change the request.
    /// </summary>
    public ItemExchangeRequest ToExchange(Guid containerId) => new()
    {
        CommandId = Id, ContainerId = containerId,
        Give = new(Give, StringComparer.OrdinalIgnoreCase), Take = new(Take, StringComparer.OrdinalIgnoreCase)
    };
}

public sealed class InventoryCraftingCatalog
{
    readonly List<(CraftRecipe Recipe, double Seconds)> recipes;
    /// <summary>
    /// Holds the ids and outputs of every recipe, including ones not craftable from inventory. This
    /// lets `TryPlan` report no_site instead of unknown_recipe.
    /// </summary>
    readonly HashSet<string> known;
    internal InventoryCraftingCatalog(List<(CraftRecipe, double)> recipes, IEnumerable<RecipeDef> all)
    {
        this.recipes = recipes;
        known = new HashSet<string>(all.SelectMany(r =>
            Enumerable.Concat(new[] { r.Id }, r.Outputs)), StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// The result is deep copies, so callers cannot alter the catalog's recipes.
    /// </summary>
    public List<CraftRecipe> Recipes() => recipes.Select(r => new CraftRecipe
    {
        Id = r.Recipe.Id, Seconds = r.Recipe.Seconds,
        Inputs = new(r.Recipe.Inputs, StringComparer.OrdinalIgnoreCase),
        Outputs = new(r.Recipe.Outputs, StringComparer.OrdinalIgnoreCase),
        Tools = new(r.Recipe.Tools),
        ToolOptions = r.Recipe.ToolOptions.Select(o => o.ToArray()).ToList()
    }).ToList();

    /// <summary>
    /// Plans an inventory craft by recipe id, else by output. The player gives the inputs and takes
    /// the outputs, both times cycles. A catalog recipe or output that needs a site fails with
    /// no_site; anything else unknown with unknown_recipe.
    /// </summary>
    public bool TryPlan(string player, string recipeOrOutput, int cycles, out PlayerCraftPlan plan, out string error)
    {
        plan = new PlayerCraftPlan { Inventory = true }; error = "";
        if (cycles < 1 || cycles > AgentWorld.MaxPlayerCraftCycles) { error = "invalid_amount"; return false; }
        var found = recipes.FirstOrDefault(r => string.Equals(r.Recipe.Id, recipeOrOutput, StringComparison.OrdinalIgnoreCase));
        // The `?? ""` guard keeps a null argument from reaching `ContainsKey`. The output lookup
        // uses the recipe dictionary's own comparer.
        if (found.Recipe == null) found = recipes.FirstOrDefault(r => r.Recipe.Outputs.ContainsKey(recipeOrOutput ?? ""));
        if (found.Recipe == null) { error = known.Contains(recipeOrOutput ?? "") ? "no_site" : "unknown_recipe"; return false; }
        var recipe = found.Recipe;
        // Time scales linearly: 4 s per cycle for 3 cycles gives 12 s.
        plan.RecipeId = recipe.Id; plan.Cycles = cycles; plan.Seconds = found.Seconds * cycles;
        // Each input is scaled by cycles: 2 wood per cycle for 3 cycles gives 6.
        foreach (var input in recipe.Inputs) plan.Give[input.Key] = input.Value * cycles;
        foreach (var output in recipe.Outputs) plan.Take[output.Key] = output.Value * cycles;
        plan.Tools = new List<string>(recipe.Tools);
        plan.ToolOptions = recipe.ToolOptions.Select(o => o.ToArray()).ToList();
        return true;
    }
}

public sealed class MarketSummary
{
    public Guid Id, BuildingId;
    public string SettlementName = "", OwnerPlayer = "";
    public Vec3 Position;
    public double Distance;
    public bool Open;
    public int Till;
    public Dictionary<string, int> Stock = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> BuyPrices = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> SellPrices = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class PlayerTradeReservation
{
    public Guid Id;
    public string Player = "", Key = "";
    public PlayerTradeKind Kind;
    public Guid MarketId;
    public int Amount, Coins;
    public int Quality;
    public Dictionary<string, int> Give = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> Take = new(StringComparer.OrdinalIgnoreCase);
}
