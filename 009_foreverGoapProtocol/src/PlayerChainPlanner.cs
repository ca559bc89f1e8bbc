/*
 * Works out, from worksite blueprints whose costs, tools and recipes are stored as delimited
 * strings, the single next thing a player must gather, buy, craft or build to reach a goal
 * worksite. Next does one planning pass: a fresh Context recurses from the goal's own tools and
 * costs down through recipes and the worksites that host them. Simulate then calls Next and Apply
 * in turn on a private copy of inventory and owned sites until the goal can be built. The same
 * file also holds the text format for server reply keys and the rules for settlement territory
 * radius, strength and ownership.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.Goap.Protocol
{
    // Pure dependency/inventory planner for one locally executable separate-site step.
    public static class PlayerChainPlanner
    {
        /// <summary>
        /// Caps recursion in Item and Obtainable. Usable passes depth+1 and Obtainable adds one
        /// more, so the feasibility check uses up this budget about twice as fast per recipe level
        /// as step search does.
        /// </summary>
        private const int MaxDepth = 6;
        /// <summary>
        /// Parses "wood=3;stone=2" into a case-insensitive map. Entries without exactly one '=', or
        /// with an amount that does not parse or is not positive, are dropped; a repeated item
        /// keeps the last amount.
        /// </summary>
        public static Dictionary<string, int> Costs(BlueprintOption option)
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in (option.Costs ?? "").Split(';'))
            {
                var pair = entry.Split('=');
                int amount;
                if (pair.Length == 2 && int.TryParse(pair[1], out amount) && amount > 0) result[pair[0]] = amount;
            }
            return result;
        }
        public static List<string> Tools(BlueprintOption option)
        {
            // Empty segments are removed, so a null or empty Tools string gives an empty list.
            return (option.Tools ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        // Return the first missing atomic task for this player, or null when it cannot currently progress.
        public static PlayerChainStep Next(string goal, IReadOnlyList<BlueprintOption> options, IReadOnlyDictionary<string,int> inventory,
            ICollection<string> harvestable, ICollection<string> ownWorksites, bool canBuy)
        {
            // The first blueprint whose WorksiteId matches the goal, ignoring case, is used; an
            // unknown goal yields null.
            var blueprint = options.FirstOrDefault(o => string.Equals(o.WorksiteId, goal, StringComparison.OrdinalIgnoreCase));
            if (blueprint == null) return null;
            var context = new Context(options, inventory, harvestable, ownWorksites, canBuy);
            PlayerChainStep step;
            // False means some requirement has no way forward. True with a null step means every
            // tool and cost is already in stock, so the goal itself can be built.
            if (!context.Building(blueprint, 0, out step)) return null;
            return step ?? new PlayerChainStep { Action = PlayerChainAction.BuildGoal, WorksiteId = blueprint.WorksiteId };
        }

        /// <summary>
        /// Starts from an empty inventory with buying turned off, so the goal counts as reachable
        /// only through gathering, crafting and building within 64 steps.
        /// </summary>
        public static bool Reachable(string goal, IReadOnlyList<BlueprintOption> options, ICollection<string> harvestable, ICollection<string> ownWorksites)
            => Simulate(goal, options, new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase), harvestable, ownWorksites, false, 64) != null;

        public static List<PlayerChainStep> Simulate(string goal, IReadOnlyList<BlueprintOption> options, IReadOnlyDictionary<string, int> inventory,
            ICollection<string> harvestable, ICollection<string> ownWorksites, bool canBuy, int maxSteps = 64)
        {
            var stock = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Inventory and owned sites are copied so that Apply changes only this simulation and
            // never the caller's collections.
            foreach (var item in inventory) stock[item.Key] = item.Value;
            var owned = new HashSet<string>(ownWorksites, StringComparer.OrdinalIgnoreCase);
            var steps = new List<PlayerChainStep>();
            for (int i = 0; i < maxSteps; i++)
            {
                var step = Next(goal, options, stock, harvestable, owned, canBuy);
                // Null is returned both when the planner gets stuck and, after the loop, when
                // maxSteps runs out before BuildGoal.
                if (step == null) return null;
                steps.Add(step);
                if (step.Action == PlayerChainAction.BuildGoal) return steps;
                // Projecting each step lets the next call to Next see what the earlier steps
                // produced and consumed.
                Apply(step, options, stock, owned);
            }
            return null;
        }

        // Project the result of a step onto the inventory and owned worksites.
        public static void Apply(PlayerChainStep step, IReadOnlyList<BlueprintOption> options, Dictionary<string,int> inventory, ICollection<string> ownWorksites)
        {
            // Adds a delta and clamps at zero, so consuming more than is held leaves 0 rather than
            // a negative count.
            Action<string,int> add = (item,amount) => { int old; inventory[item]=Math.Max(0,(inventory.TryGetValue(item,out old)?old:0)+amount); };
            var site = options.FirstOrDefault(o => string.Equals(o.WorksiteId, step.WorksiteId, StringComparison.OrdinalIgnoreCase));
            switch (step.Action)
            {
                case PlayerChainAction.Gather:
                case PlayerChainAction.Buy: add(step.Item, step.Amount); break;
                case PlayerChainAction.BuildGoal:
                case PlayerChainAction.BuildWorksite:
                    if (site == null) return;
                    // Building spends the site's costs and adds the site to the owned set; its
                    // tools are checked during planning but never consumed here.
                    foreach (var pair in Costs(site)) add(pair.Key, -pair.Value);
                    ownWorksites.Add(site.WorksiteId);
                    break;
                case PlayerChainAction.Craft:
                    // Recipe ids are compared by exact string equality. Inputs and outputs are
                    // scaled by step.Amount, the number of runs, so 2 runs of a 3-plank recipe add
                    // 6.
                    var recipe = site == null ? null : CraftRecipe.Parse(site.Recipes).FirstOrDefault(r => r.Id == step.RecipeId);
                    if (recipe == null) return;
                    foreach (var pair in recipe.Inputs) add(pair.Key, -pair.Value * step.Amount);
                    foreach (var pair in recipe.Outputs) add(pair.Key, pair.Value * step.Amount);
                    break;
            }
        }

        /// <summary>
        /// Holds the state of one planning pass. It is built fresh on each call to Next, so the
        /// visiting set and the canBuy toggle never leak between calls.
        /// </summary>
        private sealed class Context
        {
            private readonly IReadOnlyList<BlueprintOption> options;
            private readonly IReadOnlyDictionary<string,int> inventory;
            private readonly ICollection<string> harvestable;
            private readonly ICollection<string> own;

            /// <summary>
            /// Items currently on the recursion stack; a second Add fails, which stops cycles such
            /// as two items that are each crafted from the other.
            /// </summary>
            private readonly HashSet<string> visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Mutable because Item switches it off while it explores recipes and then restores it.
            /// </summary>
            private bool canBuy;
            public Context(IReadOnlyList<BlueprintOption> options, IReadOnlyDictionary<string,int> inventory, ICollection<string> harvestable, ICollection<string> own, bool canBuy) {
                this.options=options; this.inventory=inventory; this.harvestable=harvestable; this.own=own; this.canBuy=canBuy;
            }
            private int Have(string item) { int n; return inventory.TryGetValue(item,out n)?n:0; }

            public bool Building(BlueprintOption option, int depth, out PlayerChainStep step)
            {
                step = null;
                // Each tool needs one unit and is checked before any cost. The first item lacking
                // stock returns its step, and an item with no way forward aborts the whole
                // blueprint.
                foreach (var tool in Tools(option)) { if (!Item(tool,1,depth+1,out step)) return false; if (step != null) return true; }
                foreach (var pair in Costs(option)) { if (!Item(pair.Key,pair.Value,depth+1,out step)) return false; if (step != null) return true; }
                return true;
            }

            public bool Item(string item, int amount, int depth, out PlayerChainStep step)
            {
                // Only the shortfall is requested: needing 5 while holding 2 asks for 3.
                // Harvestable items are always gathered before any recipe is considered.
                step=null; int missing=amount-Have(item); if(missing<=0)return true;
                if(harvestable.Contains(item)){step=new PlayerChainStep{Action=PlayerChainAction.Gather,Item=item,Amount=missing};return true;}
                if (depth < MaxDepth && visiting.Add(item))
                {
                    try
                    {
                        // Candidate recipes at owned worksites come first; among the rest,
                        // worksites with a lower total build cost come first, summed over amounts
                        // regardless of item.
                        var recipes = options.SelectMany(o => CraftRecipe.Parse(o.Recipes).Where(r => r.Outputs.ContainsKey(item)).Select(r => (o, r)))
                            .OrderBy(c => own.Contains(c.o.WorksiteId) ? 0 : 1)
                            .ThenBy(c => Costs(c.o).Values.Sum());
                        // While recipes are tried, nested items cannot be bought. This means Buy
                        // steps can only come from the goal blueprint's own tools and costs.
                        bool oldCanBuy = canBuy; canBuy = false;
                        try
                        {
                            foreach (var candidate in recipes)
                            {
                                var option = candidate.o; var recipe = candidate.r;
                                PlayerChainStep found;
                                if (!Craft(option, recipe, item, missing, depth, out found)) continue;
                                step = found;
                                return true;
                            }
                        }
                        finally { canBuy = oldCanBuy; }
                    }
                    finally { visiting.Remove(item); }
                }
                // Buying is the fallback when no recipe works, when the depth cap is reached, or
                // when the item is already on the recursion stack.
                if(!canBuy)return false; step=new PlayerChainStep{Action=PlayerChainAction.Buy,Item=item,Amount=missing};return true;
            }
            /// <summary>
            /// A yes-or-no feasibility test that builds no steps. An item passes if any is held, it
            /// is harvestable, buying is enabled, or some recipe that makes it is usable.
            /// </summary>
            private bool Obtainable(string item, int depth)
            {
                if (Have(item)>0 || harvestable.Contains(item) || canBuy) return true;
                if (depth>=MaxDepth || !visiting.Add(item)) return false;
                try { return options.Any(o => CraftRecipe.Parse(o.Recipes).Any(r => r.Outputs.ContainsKey(item) && Usable(o,r,depth+1))); }
                finally { visiting.Remove(item); }
            }
            private bool Usable(BlueprintOption site, CraftRecipe recipe, int depth)
            {
                // A recipe is usable when its worksite is owned or every tool and cost of that
                // worksite is obtainable, each tool slot accepts at least one obtainable item, and
                // every input is obtainable.
                return (own.Contains(site.WorksiteId) || Tools(site).Concat(Costs(site).Keys).All(k => Obtainable(k, depth+1)))
                    && Enumerable.Range(0,recipe.Tools.Count).All(i=>recipe.Accepted(i).Any(k=>Obtainable(k,depth+1)))
                    && recipe.Inputs.Keys.All(k=>Obtainable(k,depth+1));
            }
            private bool Craft(BlueprintOption site, CraftRecipe recipe, string item, int missing, int depth, out PlayerChainStep step)
            {
                step=null;
                if(!Usable(site,recipe,depth))return false;
                // An unowned worksite must be built first: its own missing requirement is
                // returned, or BuildWorksite when nothing is missing.
                if(!own.Contains(site.WorksiteId)){if(!Building(site,depth,out step))return false;
                    if(step==null)step=new PlayerChainStep{Action=PlayerChainAction.BuildWorksite,WorksiteId=site.WorksiteId};return true;}
                // The number of runs rounds up and is capped at 10: 7 missing with 3 made per run
                // gives (7+2)/3 = 3 runs. Outputs is raised to at least 1 so the division cannot
                // fail.
                int outputs=Math.Max(1,recipe.Outputs[item]); int runs=Math.Min(10,(missing+outputs-1)/outputs); int enough;
                // A tool slot is met by holding any accepted item. Otherwise the accepted items
                // are tried in order and the first one that can be obtained supplies the next
                // step.
                for(int i=0;i<recipe.Tools.Count;i++){if(recipe.Accepted(i).Any(k=>Have(k)>0))continue;bool got=false;
                    foreach(string key in recipe.Accepted(i))if(Item(key,1,depth+1,out step)){got=true;break;} if(!got)return false; if(step!=null)return true;}
                // Runs the current stock can afford, limited by the scarcest input: 5 held with 2
                // needed per run gives 2.
                enough=recipe.Inputs.Count==0?runs:recipe.Inputs.Min(i=>Have(i.Key)/i.Value);
                // When not even one run is affordable, the full runs' worth of the first short
                // input is requested instead.
                if(enough<1)foreach(var input in recipe.Inputs){if(!Item(input.Key,input.Value*runs,depth+1,out step))return false;if(step!=null)return true;}
                step=new PlayerChainStep{Action=PlayerChainAction.Craft,Item=item,WorksiteId=site.WorksiteId,
                    RecipeId=recipe.Id,Amount=Math.Max(1,Math.Min(runs,enough))};return true;
            }
        }
    }

    /// <summary>
    /// Reply lines have the form "key name=value;name=value", and keys select templates from the
    /// "server" section of a two-level lookup.
    /// </summary>
    public static class ServerReplyKeys
    {
        public const string Section="server";
        public const string CommandUnknown="command_unknown", NpcNotFound="npc_not_found", NpcTeleported="npc_teleported",
            NpcTeleportFailed="npc_teleport_failed", GoapInactive="goap_inactive", GoapStatus="goap_status",
            GoapSettlements="goap_settlements", GoapAgents="goap_agents", PlayerJoined="player_joined", PlayerLeft="player_left",
            PlayerLeftConnectionLost="player_left_connection_lost", PlayerLeftServerClosed="player_left_server_closed", Occupied="occupied", OutOfRange="out_of_range";

        /// <summary>
        /// Empty values are skipped and the fields are sorted by name, so the output is fixed
        /// whatever order the fields come in: ("b","x y"),("a","1") gives "occupied a=1;b=x%20y".
        /// Escaping encodes spaces and ';', which keeps TryParse able to split the line.
        /// </summary>
        public static string Format(string key, params (string name,string value)[] fields)
        {
            var output=new System.Text.StringBuilder(key); bool first=true;
            foreach(var field in fields.Where(f=>!string.IsNullOrEmpty(f.value)).OrderBy(f=>f.name,StringComparer.Ordinal))
            {
                output.Append(first?' ':';');first=false;
                output.Append(field.name).Append('=').Append(Uri.EscapeDataString(field.value));
            }
            return output.ToString();
        }

        /// <summary>
        /// Reverses Format. The key and every field name must pass IsKey, the payload after the
        /// first space must be non-empty with no further space, and a repeated field name keeps its
        /// last value. A value is taken after the first '=', so it may itself contain '='.
        /// </summary>
        public static bool TryParse(string line, out string key, out Dictionary<string,string> fields)
        {
            fields=new Dictionary<string,string>(StringComparer.Ordinal); key="";
            if(string.IsNullOrEmpty(line))return false;
            int split=line.IndexOf(' '); string k=split<0?line:line.Substring(0,split);
            if(!IsKey(k))return false;
            if(split>=0)
            {
                string payload=line.Substring(split+1); if(payload.Length==0||payload.IndexOf(' ')>=0)return false;
                foreach(string part in payload.Split(';'))
                {
                    int equals=part.IndexOf('=');
                    if(equals<=0||!IsKey(part.Substring(0,equals)))return false;
                    fields[part.Substring(0,equals)]=Uri.UnescapeDataString(part.Substring(equals+1));
                }
            }
            key=k; return true;
        }

        public static string Render(string key, IReadOnlyDictionary<string,string> fields, Func<string,string,string> lookup)
        {
            // Returns null when there is no template for the key. Each "{name}" placeholder is
            // replaced with the field's value, and some fields are first looked up as localized
            // item, reason or task names, falling back to the raw text.
            string template=lookup(Section,key); if(template==null)return null;
            foreach(var field in fields)
            {
                string value=field.Value;
                if(field.Key=="agents")value=AgentList(value,lookup);
                else if(field.Key=="item"||field.Key=="currency")value=lookup("item",value)??value;
                else if(field.Key=="reason")value=lookup(Section,value)??value;
                else if(field.Key=="action")value=lookup("task",value)??value;
                template=template.Replace("{"+field.Key+"}",value);
            }
            return template;
        }

        /// <summary>
        /// Entries are split on " | " and each must look like "who: goal (task)". For example,
        /// "npc1: work:miner:rest (walk)" becomes the work label, the job name and the goal name
        /// joined by ": ", followed by the translated task. Other goals are translated part by part
        /// across '/', and an entry that does not match the pattern is left unchanged.
        /// </summary>
        private static string AgentList(string value, Func<string,string,string> lookup)
        {
            return string.Join(" | ",value.Split(new[]{" | "},StringSplitOptions.None).Select(entry=>
            {
                int open=entry.IndexOf(": ",StringComparison.Ordinal),close=entry.LastIndexOf(" (",StringComparison.Ordinal);
                if(open<0||close<open||!entry.EndsWith(")",StringComparison.Ordinal))return entry;
                string[] work=entry.Substring(open+2,close-open-2).Split(':');
                string goal=work.Length==3&&work[0]=="work"?(lookup("goal","work")??"work")+": "+(lookup("job",work[1])??work[1])+": "+(lookup("goal",work[2])??work[2])
                    :string.Join("/",entry.Substring(open+2,close-open-2).Split('/').Select(part=>lookup("goal",part)??lookup("task",part)??part));
                return entry.Substring(0,open+2)+goal+" ("+(lookup("task",entry.Substring(close+2,entry.Length-close-3))??entry.Substring(close+2,entry.Length-close-3))+")";
            }));
        }
        /// <summary>
        /// Accepts a lowercase ASCII letter followed by lowercase letters, digits or underscores,
        /// for example "npc_not_found".
        /// </summary>
        private static bool IsKey(string s) { return s.Length > 0 && s[0] >= 'a' && s[0] <= 'z' && s.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_'); }
    }
    public static class SettlementTerritory
    {
        public static double Radius(TerritoryParameters p, int residents)
        {
            // The first resident adds nothing and each further resident adds RadiusPerResident,
            // clamped to the range BaseRadius to MaxRadius. With the defaults, 10 residents give
            // 150+9*8 = 222, and 39 or more give 450.
            double r=p.BaseRadius+Math.Max(0,residents-1)*p.RadiusPerResident;
            return Math.Max(p.BaseRadius,Math.Min(p.MaxRadius,r));
        }
        public static double Strength(TerritoryParameters p, double radius)
        {
            // Strength is radius/BaseRadius raised to StrengthExponent, then clamped. With the
            // defaults, radius 222 gives 1.48^0.45 ≈ 1.19, and radius 450 gives about 1.64, which
            // is clamped to 1.45.
            double ratio=Math.Max(0.0001,radius)/Math.Max(1d,p.BaseRadius);
            return Math.Max(p.MinStrength,Math.Min(p.MaxStrength,Math.Pow(ratio,p.StrengthExponent)));
        }
        // Equal weighted distance resolves overlaps by strength, then by deterministic ordering at equal ratios.
        public static int OwnerIndex(IReadOnlyList<SettlementView> sites, Vec3 position)
        {
            // Only sites with a positive radius that contain the position compete, and the lowest
            // distance/strength wins. The strict < keeps the earlier index on ties, and -1 means
            // no site covers the position.
            int owner=-1; double score=double.MaxValue;
            for(int i=0;i<sites.Count;i++)
            {
                var site=sites[i];
                if(site.TerritoryRadius<=0f)continue;
                double distance=Vec3.Distance(site.Center,position);
                if(distance>site.TerritoryRadius)continue;
                double value=distance/Math.Max(0.0001,site.TerritoryStrength);
                if(value<score){score=value;owner=i;}
            }
            return owner;
        }
        public static SettlementView Owner(IReadOnlyList<SettlementView> sites, Vec3 position)
        {
            int i=OwnerIndex(sites,position); return i<0?null:sites[i];
        }
    }
    /// <summary>
    /// Public fields with default values that Radius and Strength read.
    /// </summary>
    public sealed class TerritoryParameters
    {
        public double BaseRadius=150d,RadiusPerResident=8d,MaxRadius=450d,MinStrength=.8,MaxStrength=1.45,StrengthExponent=.45;
    }
}
