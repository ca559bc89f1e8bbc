/*
 * Reads a fixed set of JSON definition files into an in-memory catalog of resources, worksites,
 * blueprints, recipes, jobs, settlement strategies, settler archetypes, production modifiers, and
 * society and economy settings, then answers lookups over it. LoadDirectory reads the texts and
 * hands them to Parse, which builds the definitions in dependency order: actions before goals,
 * goals before strategies, strategies and archetypes before culture checks, and resources,
 * worksites and jobs before economy checks. Arrays from the optional extensions file are appended
 * after each base section, so a later id replaces an earlier one. Version is a hash of every input
 * text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Agents;

/// <summary>
/// Holds all parsed definitions as public mutable fields; Parse fills them once, and the instance
/// methods below only read them, apart from OverrideInitialResidents.
/// </summary>
public sealed class AgentCatalog
{
    /// <summary>
    /// FindDefaultDirectory appends this path to each ancestor folder, replacing the forward
    /// slashes with the platform separator first.
    /// </summary>
    public const string DefaultRelativePath = "playgrounds/unity/3D/Assets/Resources/NpcData";
    /// <summary>
    /// Also listed in Files, so it is required; Parse reads its actions separately so that they can
    /// default to the TownGhost controller.
    /// </summary>
    public const string FoundingActionsFile = "settlement_founding_action_definitions.json";
    /// <summary>
    /// Optional; Parse appends each array of this file after the array of the same name in a base
    /// file.
    /// </summary>
    public const string ExtensionsFile = "server_catalog_extensions.json";
    /// <summary>
    /// Required: LoadDirectory lets File.ReadAllText throw when one is absent, and Parse indexes
    /// each by name.
    /// </summary>
    public static readonly string[] Files =
    {
        "resource_definitions.json", "worksite_definitions.json", "blueprint_recipes.json", "production_recipes.json",
        "job_definitions.json", "settlement_strategy_action_definitions.json",
        "settlement_founding_action_definitions.json", "settlement_strategy_goal_definitions.json",
        "town_strategy_definitions.json"
    };
    /// <summary>
    /// Read and parsed only when present; each absent file leaves the matching catalog field at its
    /// initial value.
    /// </summary>
    public static readonly string[] OptionalFiles = { "settler_archetypes.json", ExtensionsFile, "production_modifiers.json", "economy_definitions.json" };

    /// <summary>
    /// Every keyed table ignores case, so "Wood" and "wood" address the same entry and the later
    /// one written wins.
    /// </summary>
    public Dictionary<string, ResourceDef> Resources = new Dictionary<string, ResourceDef>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, WorksiteDef> Worksites = new Dictionary<string, WorksiteDef>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, BlueprintDef> Blueprints = new Dictionary<string, BlueprintDef>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A list rather than a dictionary: Parse removes an earlier recipe with the same id before
    /// adding, so the replacement moves to the end.
    /// </summary>
    public List<RecipeDef> Recipes = new List<RecipeDef>();
    public Dictionary<string, JobDef> Jobs = new Dictionary<string, JobDef>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, StrategyDef> Strategies = new Dictionary<string, StrategyDef>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled from every resolved strategy in turn, so a strategy that inherits its parent's
    /// cityKinds array contributes its own copies tagged with its own id.
    /// </summary>
    public List<CityKindDef> CityKinds = new List<CityKindDef>();
    public List<ArchetypeDef> Archetypes = new List<ArchetypeDef>();
    public Dictionary<string, ModifierDef> Modifiers = new Dictionary<string, ModifierDef>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Upper bound for ClampQuality; replaced by maxQuality from the modifiers file, floored at 0.
    /// </summary>
    public int MaxQuality = 3;
    public EconomyDef Economy = new EconomyDef();
    public SocietyDef Society = new SocietyDef();
    public EmigrationDef Emigration = new EmigrationDef();

    /// <summary>
    /// Stays empty until Parse sets it.
    /// </summary>
    public string Version = "";

    /// <summary>
    /// Only strategies that already start with residents are changed, so strategies authored with
    /// zero residents stay at zero, and a count of zero or less changes nothing.
    /// </summary>
    public void OverrideInitialResidents(int count)
    {
        if (count <= 0) return;
        foreach (var s in Strategies.Values) if (s.InitialResidents > 0) s.InitialResidents = count;
    }

    /// <summary>
    /// Falls back to the first value the dictionary enumerates when no strategy is flagged default;
    /// First throws InvalidOperationException when there are no strategies at all.
    /// </summary>
    public StrategyDef DefaultStrategy => Strategies.Values.FirstOrDefault(s => s.IsDefault) ?? Strategies.Values.First();

    /// <summary>
    /// A null id is treated as empty; any unknown id returns the default strategy instead of null.
    /// </summary>
    public StrategyDef Strategy(string id) => Strategies.TryGetValue(id ?? "", out var s) ? s : DefaultStrategy;

    /// <summary>Settlement kinds whose strategy has a housing need, in authored order;
    /// all kinds when none has one.</summary>
    public List<CityKindDef> CapitalCityKinds()
    {
        // The need id test is an exact, case-sensitive comparison, and a kind whose strategy id is
        // unknown is judged by the default strategy's needs.
        var capitals = CityKinds.Where(k => Strategy(k.StrategyId).Needs.Any(n => n.Id == "housing")).ToList();
        // When no kind qualifies this returns the catalog's own CityKinds list, not a new one.
        return capitals.Count == 0 ? CityKinds : capitals;
    }

    /// <summary>
    /// Cycles through the capital kinds by index: with 3 kinds, capitals = 4 gives 4 % 3 = 1, the
    /// second kind.
    /// </summary>
    public CityKindDef CapitalKindAt(int capitals)
    {
        var kinds = CapitalCityKinds();
        // A negative index or no kinds at all gives null rather than throwing.
        return kinds.Count == 0 || capitals < 0 ? null : kinds[capitals % kinds.Count];
    }

    /// <summary>
    /// Walks from the start folder, or the application base folder, up through each parent to the
    /// root and returns the first existing data folder, or null when none is found.
    /// </summary>
    public static string FindDefaultDirectory(string? start = null)
    {
        var cursor = new DirectoryInfo(start ?? AppContext.BaseDirectory);
        while (cursor is not null)
        {
            var candidate = Path.Combine(cursor.FullName, DefaultRelativePath.Replace('/', Path.DirectorySeparatorChar));
            if (Directory.Exists(candidate)) return candidate;
            cursor = cursor.Parent;
        }
        return null;
    }

    public static AgentCatalog LoadDirectory(string directory)
    {
        // Every required file is read up front; File.ReadAllText throws for the first one that is
        // missing.
        var files = Files.ToDictionary(f => f, f => File.ReadAllText(Path.Combine(directory, f)));
        foreach (var name in OptionalFiles)
        {
            var path = Path.Combine(directory, name);
            // A missing optional file is skipped silently.
            if (File.Exists(path)) files[name] = File.ReadAllText(path);
        }
        return Parse(files);
    }

    /// <summary>
    /// Builds the catalog from the file texts keyed by file name. A missing required file throws
    /// KeyNotFoundException; broken references throw InvalidDataException. Items of the extension
    /// file follow those of the base files, and a later id replaces an earlier one.
    /// </summary>
    public static AgentCatalog Parse(IReadOnlyDictionary<string, string> files)
    {
        var c = new AgentCatalog();
        // Each text must parse as a JSON object; JObject.Parse throws otherwise, and a missing
        // required key throws KeyNotFoundException here.
        var roots = Files.ToDictionary(f => f, f => JObject.Parse(files[f]));
        foreach (var name in OptionalFiles) if (files.TryGetValue(name, out var text)) roots[name] = JObject.Parse(text);
        // Stays null when the extensions file was not supplied, and Section then returns the base
        // items alone.
        roots.TryGetValue(ExtensionsFile, out var extension);
        // Items yields only the object elements of the named array, so the base file's items come
        // first and the extension's same-named array follows.
        IEnumerable<JObject> Section(string file, string name) => Items(roots[file], name).Concat(extension == null ? Enumerable.Empty<JObject>() : Items(extension, name));

        foreach (var o in Section("resource_definitions.json", "resources"))
        {
            // Stack size defaults to 10 and is raised to at least 1, so 0 or a negative value
            // becomes 1.
            var r = new ResourceDef { Key = Str(o, "resourceKey"), StackSize = Math.Max(1, Int(o, "stackSize", 10)), IsFood = Bool(o, "isFood") };
            // Entries whose key is empty after trimming are dropped.
            if (r.Key.Length == 0) continue;
            r.Tags.UnionWith(Strings(o, "tags"));
            c.Resources[r.Key] = r;
        }
        // Recipe ids named by each worksite are kept aside here and attached to blueprints only
        // after all recipes have been read.
        var workshopRecipes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in Section("worksite_definitions.json", "worksites"))
        {
            // Colour defaults to opaque grey; housing capacity is floored at 0 and tier at 1.
            var w = new WorksiteDef
            {
                Id = Str(o, "id"), PlacementMode = Str(o, "placementMode"), ColorRgba = Color(o["color"] as JObject, 0xB0B0B0FF),
                IsStorage = Bool(o, "isStorageContainer"), HarvestedResourceKey = Str(o, "harvestedResourceKey"),
                HousingCapacity = Math.Max(0, Int(o, "housingCapacity", 0)), VariantOf = Str(o, "variantOf"),
                Tier = Math.Max(1, Int(o, "tier", 1)), UpgradeTo = Str(o, "upgradeTo")
            };
            if (w.Id.Length == 0) continue;
            // Each axis missing from a scale object becomes 1; without a scale object the
            // WorksiteDef values are left as they are.
            if (o["scale"] is JObject scale) { w.ScaleX = Dbl(scale, "x", 1); w.ScaleY = Dbl(scale, "y", 1); w.ScaleZ = Dbl(scale, "z", 1); }
            w.Tags.UnionWith(Strings(o, "tags"));
            w.AcceptedStorage.AddRange(Items(o, "acceptedStorageFilters").Select(Selector));
            w.ChildWorksites.AddRange(Items(o, "childWorksites").Select(x => Str(x, "worksiteId")).Where(x => x.Length > 0));
            // Assignment rather than merge, so a later worksite with the same id replaces the
            // earlier recipe list too.
            workshopRecipes[w.Id] = Strings(o, "recipeIds").ToList();
            c.Worksites[w.Id] = w;
        }
        // A blueprint without a worksiteKind is ignored.
        foreach (var o in Section("blueprint_recipes.json", "blueprints"))
        {
            // A blueprint is keyed by the worksite kind it builds, and build time defaults to 2
            // seconds per resource unit.
            var b = new BlueprintDef { WorksiteId = Str(o, "worksiteKind"), SecondsPerResourceUnit = Dbl(o, "secondsPerResourceUnit", 2) };
            if (b.WorksiteId.Length == 0) continue;
            b.Costs.AddRange(Items(o, "costs").Select(Selector));
            b.Tools.AddRange(Items(o, "requiredToolSelectors").Select(Selector));
            c.Blueprints[b.WorksiteId] = b;
        }
        foreach (var o in Section("production_recipes.json", "recipes"))
        {
            var r = new RecipeDef
            {
                Id = Str(o, "id"), WorkerJobId = Str(o, "workerJobId"), Mode = Str(o, "productionMode"), SecondsPerCycle = Dbl(o, "secondsPerCycle", 1),
                OutputAmount = Int(o, "outputAmount", 1), RequiredParticipants = Int(o, "requiredParticipants", 0), SuccessChance = Dbl(o, "successChance", 1),
                SuccessCooldownSeconds = Dbl(o, "successCooldownSeconds", 0), FailureCooldownSeconds = Dbl(o, "failureCooldownSeconds", 0), BaseQuality = Int(o, "baseQuality", 0)
            };
            if (r.Id.Length == 0) continue;
            r.WorksiteKinds.AddRange(Strings(o, "worksiteKinds"));
            r.Inputs.AddRange(Items(o, "inputCosts").Select(Selector));
            r.Tools.AddRange(Items(o, "requiredToolSelectors").Select(Selector));
            r.PlayerTools.AddRange(Items(o, "playerRequiredToolSelectors").Select(Selector));
            r.Outputs.AddRange(Strings(o, "outputResourceKeys"));
            r.PlayerContexts.AddRange(Strings(o, "playerContexts"));
            // Removing before adding keeps a single recipe per id, ignoring case, with the later
            // definition winning.
            c.Recipes.RemoveAll(x => string.Equals(x.Id, r.Id, StringComparison.OrdinalIgnoreCase));
            c.Recipes.Add(r);
        }
        // A workshop runs the recipes its worksite lists and every consume recipe naming it.
        foreach (var b in c.Blueprints.Values)
        {
            // Worksite-listed ids come first, then ids of consume recipes that name this worksite
            // kind, and Distinct keeps each id's first occurrence: a list ["Bread"] plus a consume
            // recipe "Eat" for this kind gives ["Bread", "Eat"].
            var ids = (workshopRecipes.TryGetValue(b.WorksiteId, out var listed) ? listed : new List<string>())
                .Concat(c.Recipes.Where(r => r.IsConsume && r.WorksiteKinds.Contains(b.WorksiteId, StringComparer.OrdinalIgnoreCase)).Select(r => r.Id))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Only worksites that have a blueprint get a workshop, and only when at least one
            // recipe id was found.
            if (ids.Count > 0) b.Workshop = new WorkshopDef { Recipes = ids.Select(id => new WorkshopRecipeDef { RecipeId = id }).ToList() };
        }
        foreach (var o in Section("job_definitions.json", "jobs"))
        {
            // Colour defaults to opaque white.
            var j = new JobDef { Id = Str(o, "id"), DisplayName = Str(o, "displayName"), CanConstruct = Bool(o, "canConstruct"), ColorRgba = Color(o["color"] as JObject, 0xFFFFFFFF) };
            if (j.Id.Length == 0) continue;
            // Each scale axis falls back to the JobDef's current value, so a missing axis keeps
            // its default instead of becoming 1.
            if (o["scale"] is JObject scale) { j.ScaleX = Dbl(scale, "x", j.ScaleX); j.ScaleY = Dbl(scale, "y", j.ScaleY); j.ScaleZ = Dbl(scale, "z", j.ScaleZ); }
            j.CoversJobs.AddRange(Strings(o, "coversJobs"));
            c.Jobs[j.Id] = j;
        }

        // Founding actions default to the TownGhost controller, all others to TownCenter.
        var actions = new Dictionary<string, StrategyActionDef>(StringComparer.OrdinalIgnoreCase);
        // Actions are not read through Section because the default controller depends on the
        // source file: strategy actions and extension actions take TownCenter, founding actions
        // take TownGhost, and extension actions come last so they replace earlier ids.
        foreach (var (o, controller) in Items(roots["settlement_strategy_action_definitions.json"], "actions").Select(o => (o, StrategyActionKinds.TownCenter))
            .Concat(Items(roots[FoundingActionsFile], "actions").Select(o => (o, StrategyActionKinds.TownGhost)))
            .Concat((extension == null ? Enumerable.Empty<JObject>() : Items(extension, "actions")).Select(o => (o, StrategyActionKinds.TownCenter))))
        {
            // A non-empty controller field overrides the file's default controller.
            var a = new StrategyActionDef
            {
                Id = Str(o, "id"), Kind = Str(o, "kind"), Controller = Str(o, "controller").Length > 0 ? Str(o, "controller") : controller, Reason = Str(o, "reason"),
                Priority = Int(o, "priority", 0), Availability = Group(o["availability"] as JObject), TargetWorksiteIds = Strings(o, "targetWorksiteIds").ToList(),
                ConditionalTargets = Items(o, "conditionalTargets").Select(x => (Str(x, "needId"), Str(x, "worksiteId"))).ToList(),
                WorkerJobId = Str(o, "workerJobId"), DesiredRolePolicyId = Str(o, "desiredRolePolicyId"), ResourceTargetId = Str(o, "resourceTargetId")
            };
            if (a.Id.Length == 0) continue;
            // Unknown controller and kind pairs fail the whole load rather than being skipped.
            if (!StrategyActionKinds.IsKnown(a.Controller, a.Kind)) throw new InvalidDataException($"Action '{a.Id}' has unknown kind '{a.Kind}' for controller '{a.Controller}'.");
            actions[a.Id] = a;
        }
        var goals = new Dictionary<string, StrategyGoalDef>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in Section("settlement_strategy_goal_definitions.json", "strategyGoals"))
        {
            var g = new StrategyGoalDef
            {
                Id = Str(o, "id"), Kind = Str(o, "kind"), Controller = Str(o, "controller").Length > 0 ? Str(o, "controller") : StrategyActionKinds.TownCenter,
                Priority = Int(o, "priority", 0), SequenceOrder = Int(o, "sequenceOrder", 0), Relevance = Group(o["relevance"] as JObject)
            };
            if (g.Id.Length == 0) continue;
            // Every action id must already exist; since all actions are read first, goal and
            // action order across files does not matter, and a repeated id adds the action twice.
            foreach (var id in Strings(o, "actionIds")) g.Actions.Add(actions.TryGetValue(id, out var a) ? a : throw new InvalidDataException($"Goal '{g.Id}' references unknown action '{id}'."));
            goals[g.Id] = g;
        }
        // ResolveStrategies applies "extends" inheritance first, so every JObject here is a fully
        // merged strategy.
        foreach (var s in ResolveStrategies(Section("town_strategy_definitions.json", "strategies").ToList()))
        {
            // AcceptsForeignBuilds is true unless the field is the boolean false; a missing field
            // or a string "false" both give true. Other defaults: town center "TownCenter", 4
            // initial residents floored at 0, and no tier cap.
            var d = new StrategyDef
            {
                Id = Str(s, "id"), CityInfluenceRadiusMultiplier = Dbl(s, "cityInfluenceRadiusMultiplier", 5),
                TownCenterWorksiteId = Str(s, "townCenterWorksiteId").Length > 0 ? Str(s, "townCenterWorksiteId") : "TownCenter",
                InitialResidents = Math.Max(0, Int(s, "initialResidents", 4)), InitialResources = Counts(s, "initialResources"),
                GrowthBlockingNeeds = Strings(s, "growthBlockingNeeds").ToList(), NightGrowthChance = Dbl(s, "nightGrowthChance", .25),
                HouseholdFoodReadyFillRatio = Dbl(s, "householdFoodReadyFillRatio", .15),
                AcceptsForeignBuilds = s["acceptsForeignBuilds"]?.Type != JTokenType.Boolean || Bool(s, "acceptsForeignBuilds"), IsDefault = Bool(s, "defaultStrategy"),
                BaseStrategyId = Str(s, "extends"), Culture = Str(s, "culture"), SettlementScale = Str(s, "settlementScale"),
                MaxBuildingTier = Int(s, "maxBuildingTier", int.MaxValue), UpgradeVariantsAtResidents = Int(s, "upgradeVariantsAtResidents", 0),
                ResidentJobId = Str(s, "residentJobId"), TradeGoods = Counts(s, "tradeGoods")
            };
            // Each city kind records the id of the strategy it came from; its colour string goes
            // through Hex.
            foreach (var k in Items(s, "cityKinds"))
                d.CityKinds.Add(new CityKindDef { WorksiteId = Str(k, "worksiteId"), StrategyId = d.Id, Name = Str(k, "name"), ColorRgba = Hex(Str(k, "color")) });
            // A missing or non-formula target, planned supply or shortage becomes Formula.Zero.
            foreach (var n in Items(s, "needs"))
                d.Needs.Add(new NeedDef
                {
                    Id = Str(n, "id"), Target = Expression(n, "target") ?? Formula.Zero, PlannedSupply = Expression(n, "plannedSupply") ?? Formula.Zero,
                    Shortage = Expression(n, "shortage") ?? Formula.Zero, PreferredWorksiteId = Str(n, "preferredWorksiteId"), RelatedWorksiteIds = Strings(n, "relatedWorksiteIds").ToList()
                });
            foreach (var t in Items(s, "resourceTargets"))
                d.ResourceTargets.Add(new ResourceTargetDef { Id = Str(t, "id"), ResourceKey = Str(t, "resourceKey"), DesiredAmount = Expression(t, "desiredAmount") ?? Formula.Zero });
            foreach (var p in Items(s, "rolePolicies"))
            {
                // DesiredCount has no fallback and stays null when absent.
                var policy = new RolePolicyDef { Id = Str(p, "id"), Role = Str(p, "role"), DesiredCount = Expression(p, "desiredCount") };
                // A number caps the count directly; a string is a formula cap.
                if (IsNumber(p["maxDesiredCount"])) policy.MaxDesiredCount = Int(p, "maxDesiredCount", int.MaxValue);
                else policy.MaxDesiredCountFormula = Expression(p, "maxDesiredCount");
                policy.Contributors.AddRange(Items(p, "contributors").Select(Condition));
                policy.MaxRules.AddRange(Items(p, "maxRules").Select(Rule));
                policy.MinimumRules.AddRange(Items(p, "minimumRules").Select(Rule));
                d.RolePolicies.Add(policy);
            }
            // Goal ids must resolve to goals already read; an unknown id throws.
            foreach (var id in Strings(s, "goalIds")) d.Goals.Add(goals.TryGetValue(id, out var g) ? g : throw new InvalidDataException($"Strategy '{d.Id}' references unknown goal '{id}'."));
            c.Strategies[d.Id] = d;
            // City kinds are also collected catalog-wide in strategy resolution order.
            c.CityKinds.AddRange(d.CityKinds);
        }

        if (roots.TryGetValue("production_modifiers.json", out var modifiers))
        {
            // An absent maxQuality keeps the current value of 3.
            c.MaxQuality = Math.Max(0, Int(modifiers, "maxQuality", c.MaxQuality));
            foreach (var o in Items(modifiers, "modifiers"))
            {
                // Percentages are written as whole numbers: 20 means +20%.
                var m = new ModifierDef
                {
                    Id = Str(o, "id"), StackGroup = Str(o, "stackGroup"), DurationPercent = Dbl(o, "durationPercent", 0) / 100, OutputPercent = Dbl(o, "outputPercent", 0) / 100,
                    QualityDelta = Int(o, "qualityDelta", 0), DurationHours = Dbl(o, "durationHours", 0), AutoReserveFactor = Dbl(o, "autoReserveFactor", 2), AutoMinResidents = Int(o, "autoMinResidents", 0)
                };
                if (m.Id.Length == 0) continue;
                // Source is only replaced when non-empty, so ModifierDef's default is kept
                // otherwise.
                if (Str(o, "source").Length > 0) m.Source = Str(o, "source");
                m.WorksiteIds.UnionWith(Strings(o, "worksiteIds"));
                m.Tags.UnionWith(Strings(o, "tags"));
                m.Cost.AddRange(Items(o, "cost").Select(Selector));
                c.Modifiers[m.Id] = m;
            }
        }
        if (roots.TryGetValue("settler_archetypes.json", out var settlers))
        {
            foreach (var o in Items(settlers, "archetypes"))
            {
                // Weight is floored at 0 and minimum adults at 0; StartKit stays null when
                // startKit is not an array, while an empty array gives an empty dictionary.
                var a = new ArchetypeDef
                {
                    Id = Str(o, "id"), StrategyId = Str(o, "strategyId"), SettlementScale = Str(o, "settlementScale"), Weight = Math.Max(0, Dbl(o, "weight", 1)),
                    StartKit = o["startKit"] is JArray ? Counts(o, "startKit") : null, MinAdults = Math.Max(0, Int(o, "minAdults", 1)), MinDonorResidents = Math.Max(0, Int(o, "minDonorResidents", 0)),
                    MaxDonorDistance = Dbl(o, "maxDonorDistance", 3), PreferredSiteTags = Strings(o, "preferredSiteTags").ToList(), Culture = Str(o, "culture"), MaxLegs = Math.Max(0, Int(o, "maxLegs", 0))
                };
                if (a.Id.Length == 0) continue;
                // Affiliation is only replaced when non-empty.
                if (Str(o, "affiliation").Length > 0) a.Affiliation = Str(o, "affiliation");
                if (o["travel"] is JObject travel) ParseTravel(travel, a.Travel);
                // Archetypes are appended without de-duplication, so two entries with one id are
                // both kept.
                c.Archetypes.Add(a);
            }
            // Each emigration field falls back to its current value, so absent keys keep the
            // EmigrationDef defaults.
            if (settlers["emigration"] is JObject em)
            {
                var e = c.Emigration;
                e.Threshold = Dbl(em, "threshold", e.Threshold); e.CrowdingFrom = Dbl(em, "crowdingFrom", e.CrowdingFrom);
                e.WeightCrowding = Dbl(em, "weightCrowding", e.WeightCrowding); e.WeightHomeless = Dbl(em, "weightHomeless", e.WeightHomeless); e.WeightJobless = Dbl(em, "weightJobless", e.WeightJobless);
                e.MinTownAgeDays = Dbl(em, "minTownAgeDays", e.MinTownAgeDays); e.IntervalHours = Dbl(em, "intervalHours", e.IntervalHours);
                e.MaxTravellingGroups = Int(em, "maxTravellingGroups", e.MaxTravellingGroups); e.MinLegsBeforeFounding = Int(em, "minLegsBeforeFounding", e.MinLegsBeforeFounding);
                e.FoundChance = Dbl(em, "foundChance", e.FoundChance); e.FoundChancePerLeg = Dbl(em, "foundChancePerLeg", e.FoundChancePerLeg);
                e.Drift = Dbl(em, "drift", e.Drift); e.Provisions = Int(em, "provisions", e.Provisions);
                if (em["travel"] is JObject travel) ParseTravel(travel, e.Travel);
            }
            // Runs after archetypes and strategies are loaded because the culture check reads the
            // cultures of both.
            c.Society = ParseSociety(settlers, c);
        }
        // Runs last because its checks need resources, worksites and jobs to be loaded already.
        if (roots.TryGetValue("economy_definitions.json", out var economy)) c.Economy = ParseEconomy(economy, c);

        // The version is a content hash, so two hosts agree exactly when their files do.
        using (var sha = System.Security.Cryptography.SHA256.Create())
            c.Version = Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", files.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => f.Key + "\n" + f.Value))))).Substring(0, 16).ToLowerInvariant();
        return c;
    }

    /// <summary>
    /// A keyed selector takes its key or an alternative; a tag selector takes a catalog resource
    /// carrying every one of its tags. Keys compare ignoring case.
    /// </summary>
    public bool Matches(ResourceSelector selector, string key)
    {
        // A null selector or an empty key never matches.
        if (selector == null || string.IsNullOrEmpty(key)) return false;
        // A keyed selector ignores its tags: key "Wood" with alternative "Oak" matches "oak" but
        // not "Stone".
        if (selector.Key.Length > 0) return string.Equals(selector.Key, key, StringComparison.OrdinalIgnoreCase) || selector.AlternativeKeys.Contains(key, StringComparer.OrdinalIgnoreCase);
        // A tag selector only matches keys present in Resources: tags ["food", "raw"] match a
        // resource carrying both, not one carrying only "food".
        return selector.Tags.Length > 0 && Resources.TryGetValue(key, out var r) && selector.Tags.All(r.Tags.Contains);
    }

    /// <summary>
    /// A string is parsed as a formula; a number is written with the invariant culture first, so
    /// 0.5 becomes "0.5" on any locale; any other type gives null.
    /// </summary>
    private static Formula Expression(JObject o, string name) => o[name]?.Type == JTokenType.String ? Formula.Parse((string)o[name])
        : IsNumber(o[name]) ? Formula.Parse(((double)o[name]).ToString(System.Globalization.CultureInfo.InvariantCulture)) : null;
    /// <summary>
    /// Count defaults to 0, and a missing "when" object gives an empty group.
    /// </summary>
    private static RoleRule Rule(JObject o) => new() { Count = Int(o, "count", 0), When = Group(o["when"] as JObject) };
    /// <summary>
    /// Resource lines summed by key: [{"resourceKey":"Wood","amount":4}] gives Wood=4.
    /// </summary>
    private static Dictionary<string, int> Counts(JObject o, string name)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Amounts pass through Selector, so each line counts at least 1, and tag-only lines
        // without a key are dropped: Wood 4 plus wood 3 gives Wood = 7.
        foreach (var line in Items(o, name).Select(Selector).Where(s => s.Key.Length > 0)) result[line.Key] = (result.TryGetValue(line.Key, out var n) ? n : 0) + line.Amount;
        return result;
    }

    /// <summary>
    /// Updates the given TravelDef in place; an absent key keeps its current value, and leg
    /// distance and search radius are raised to at least 0.2.
    /// </summary>
    private static void ParseTravel(JObject travel, TravelDef def)
    {
        def.MaxLegs = Math.Max(0, Int(travel, "maxLegs", def.MaxLegs));
        def.LegDistance = Math.Max(0.2, Dbl(travel, "legDistance", def.LegDistance));
        def.SearchRadius = Math.Max(0.2, Dbl(travel, "searchRadius", def.SearchRadius));
        def.JoinThreshold = Dbl(travel, "joinThreshold", def.JoinThreshold);
        if (travel["weights"] is JObject w)
        {
            def.WeightBeds = Dbl(w, "beds", def.WeightBeds);
            def.WeightJobs = Dbl(w, "jobs", def.WeightJobs);
            def.WeightMarket = Dbl(w, "market", def.WeightMarket);
            def.WeightCrowding = Dbl(w, "crowding", def.WeightCrowding);
            def.WeightDistance = Dbl(w, "distance", def.WeightDistance);
        }
    }

    private static SocietyDef ParseSociety(JObject root, AgentCatalog c)
    {
        var d = new SocietyDef();
        // The per-day default is floored at 0; each rule is keyed by strategy id, so a repeated id
        // replaces the earlier rule.
        if (root["immigration"] is JObject imm)
        {
            d.DefaultMaxPerDay = Math.Max(0, Int(imm, "defaultMaxPerDay", d.DefaultMaxPerDay));
            foreach (var r in Items(imm, "strategies"))
            {
                var id = Str(r, "strategyId");
                if (id.Length == 0) continue;
                // Strategies are already loaded, so an unknown strategy id fails the load.
                if (!c.Strategies.ContainsKey(id)) throw new InvalidDataException($"Immigration rule references unknown strategy '{id}'.");
                d.Immigration[id] = new ImmigrationRule { MaxPerDay = Math.Max(0, Int(r, "maxPerDay", 0)), MaxResidents = Math.Max(0, Int(r, "maxResidents", 0)) };
            }
        }
        foreach (var o in Items(root, "cultures"))
        {
            var x = new CultureDef { Id = Str(o, "id"), MinFreeBeds = Math.Max(0, Int(o, "minFreeBeds", 0)), MaxPerDay = Math.Max(0, Int(o, "maxPerDay", 0)) };
            if (x.Id.Length == 0) continue;
            // Accepts and allies are taken as written; they are checked against known cultures
            // only after every culture is read.
            foreach (var a in Strings(o, "accepts")) x.Accepts.Add(a);
            foreach (var a in Strings(o, "allies")) x.Allies.Add(a);
            d.Cultures[x.Id] = x;
        }
        // Known cultures are the ones defined here plus every strategy culture, including an empty
        // one, and each non-empty archetype culture.
        var known = new HashSet<string>(d.Cultures.Keys, StringComparer.OrdinalIgnoreCase);
        foreach (var s in c.Strategies.Values) known.Add(s.Culture);
        foreach (var a in c.Archetypes) if (a.Culture.Length > 0) known.Add(a.Culture);
        // Every id yielded by ReferencedCultures must be among the known cultures, or the load
        // fails.
        foreach (var id in d.ReferencedCultures()) if (!known.Contains(id)) throw new InvalidDataException($"Culture rule references unknown culture '{id}'.");
        if (root["diplomacy"] is JObject dip)
        {
            var x = d.Diplomacy;
            // Every diplomacy value is floored at 0; the trade tie fields are read from keys
            // prefixed with "trade".
            x.InfluenceBase = Math.Max(0, Dbl(dip, "influenceBase", x.InfluenceBase));
            x.InfluencePerResident = Math.Max(0, Dbl(dip, "influencePerResident", x.InfluencePerResident));
            x.ConflictPerDay = Math.Max(0, Dbl(dip, "conflictPerDay", x.ConflictPerDay));
            x.DecayPerDay = Math.Max(0, Dbl(dip, "decayPerDay", x.DecayPerDay));
            x.MaxConflict = Math.Max(0, Dbl(dip, "maxConflict", x.MaxConflict));
            x.RefuseAbove = Math.Max(0, Dbl(dip, "refuseAbove", x.RefuseAbove));
            x.TiePerUnit = Math.Max(0, Dbl(dip, "tradeTiePerUnit", x.TiePerUnit));
            x.TieDecayPerDay = Math.Max(0, Dbl(dip, "tradeTieDecayPerDay", x.TieDecayPerDay));
            x.AllianceAbove = Math.Max(0, Dbl(dip, "allianceAbove", x.AllianceAbove));
            x.MaxTie = Math.Max(0, Dbl(dip, "maxTradeTie", x.MaxTie));
        }
        return d;
    }

    private static EconomyDef ParseEconomy(JObject root, AgentCatalog c)
    {
        // Enabled is true unless the field is the boolean false.
        var d = new EconomyDef { Enabled = root["enabled"]?.Type != JTokenType.Boolean || Bool(root, "enabled") };
        // The currency key is only replaced when non-empty.
        if (Str(root, "currencyKey").Length > 0) d.CurrencyKey = Str(root, "currencyKey");
        if (root["prices"] is JObject p)
        {
            // The default price is read before the base prices because it is their fallback, and
            // it is floored at 1.
            d.DefaultPrice = Math.Max(1, Int(p, "defaultPrice", d.DefaultPrice));
            foreach (var e in Items(p, "basePrices"))
            {
                var key = Str(e, "resourceKey");
                if (key.Length == 0) continue;
                // Prices may only name resources loaded earlier; an unknown key fails the load.
                if (!c.Resources.ContainsKey(key)) throw new InvalidDataException($"Economy price references unknown resource '{key}'.");
                d.BasePrices[key] = Math.Max(1, Int(e, "price", d.DefaultPrice));
            }
            d.ReferenceStock = Math.Max(1, Dbl(p, "referenceStock", d.ReferenceStock));
            d.MinScarcity = Math.Max(0.01, Dbl(p, "minScarcityFactor", d.MinScarcity));
            // The upper scarcity factor cannot fall below the lower one: min 0.5 and max 0.3 give
            // max 0.5.
            d.MaxScarcity = Math.Max(d.MinScarcity, Dbl(p, "maxScarcityFactor", d.MaxScarcity));
            // Spread is clamped to the range 0 to 0.9.
            d.Spread = Math.Max(0, Math.Min(0.9, Dbl(p, "spread", d.Spread)));
            // Non-numbers are dropped and negatives raised to 0; if nothing is left, the default
            // factors are kept.
            if (p["qualityPriceFactors"] is JArray qf) { var x = qf.Where(IsNumber).Select(t => Math.Max(0.0, (double)t)).ToList(); if (x.Count > 0) d.QualityPriceFactors = x; }
        }
        if (root["market"] is JObject m)
        {
            if (Str(m, "worksiteId").Length > 0) d.MarketWorksiteId = Str(m, "worksiteId");
            if (Str(m, "attendantJobId").Length > 0) d.MerchantJobId = Str(m, "attendantJobId");
            d.AttendantRadius = Math.Max(1, Dbl(m, "attendantRadius", d.AttendantRadius));
            // Non-string entries become empty strings rather than being dropped, so positions in
            // the array are preserved.
            if (m["buildAtScales"] is JArray sc) d.MarketScales = sc.Select(t => t.Type == JTokenType.String ? ((string)t ?? "").Trim() : "").ToList();
            d.MarketMinResidents = Math.Max(0, Int(m, "minResidents", d.MarketMinResidents));
        }
        if (root["trade"] is JObject tr)
        {
            d.TravelCostPerDistance = Math.Max(0, Dbl(tr, "travelCostPerDistance", d.TravelCostPerDistance));
            d.MinProfit = Math.Max(0, Int(tr, "minProfit", d.MinProfit));
            d.MaxTripDistance = Math.Max(0, Dbl(tr, "maxTripDistance", d.MaxTripDistance));
            d.MaxCarry = Math.Max(1, Int(tr, "maxCarry", d.MaxCarry));
            d.KeepStock = Math.Max(0, Int(tr, "keepStock", d.KeepStock));
            // Set unconditionally, so an absent field clears it to empty, which the check below
            // treats as no trader job.
            d.TraderJobId = Str(tr, "traderJobId");
            d.TraderMinResidents = Math.Max(0, Int(tr, "traderMinResidents", d.TraderMinResidents));
            // The ally discount is clamped to the range 0 to 1.
            d.AllyTravelDiscount = Math.Max(0, Math.Min(1, Dbl(tr, "allyTravelDiscount", d.AllyTravelDiscount)));
            d.SupplyValueFactor = Math.Max(0, Dbl(tr, "supplyValueFactor", d.SupplyValueFactor));
        }
        if (root["playerMarkets"] is JObject pm)
        {
            // Unlike market scales, non-string and empty entries are dropped here.
            if (pm["worksiteIds"] is JArray pw) d.PlayerMarketWorksites = pw.Where(t => t.Type == JTokenType.String).Select(t => ((string)t ?? "").Trim()).Where(t => t.Length > 0).ToList();
            d.PlayerReach = Math.Max(1, Dbl(pm, "playerReach", d.PlayerReach));
            d.MaxUnitsPerPlayerTrade = Math.Max(1, Int(pm, "maxUnitsPerTrade", d.MaxUnitsPerPlayerTrade));
        }
        if (root["wallets"] is JObject w)
        {
            d.ResidentStartCoins = Math.Max(0, Int(w, "residentStartCoins", d.ResidentStartCoins));
            d.CapitalTreasury = Math.Max(0, Int(w, "capitalTreasury", d.CapitalTreasury));
            d.SettlementTreasury = Math.Max(0, Int(w, "settlementTreasury", d.SettlementTreasury));
        }
        // References are checked only when the economy is on; the market worksite and attendant
        // job must exist even when they are the defaults.
        if (d.Enabled)
        {
            if (!c.Worksites.ContainsKey(d.MarketWorksiteId)) throw new InvalidDataException($"Economy market worksite '{d.MarketWorksiteId}' is unknown.");
            if (!c.Jobs.ContainsKey(d.MerchantJobId)) throw new InvalidDataException($"Economy attendant job '{d.MerchantJobId}' is unknown.");
            if (d.TraderJobId.Length > 0 && !c.Jobs.ContainsKey(d.TraderJobId)) throw new InvalidDataException($"Economy trader job '{d.TraderJobId}' is unknown.");
            foreach (var site in d.PlayerMarketWorksites) if (!c.Worksites.ContainsKey(site)) throw new InvalidDataException($"Economy player market worksite '{site}' is unknown.");
        }
        return d;
    }
    /// <summary>
    /// Includes recipes whose worker job the given job covers through coversJobs, not just exact
    /// matches.
    /// </summary>
    public IEnumerable<RecipeDef> RecipesForJob(string jobId) => Recipes.Where(r => Covers(jobId, r.WorkerJobId));

    /// <summary>Whether a job covers a recipe's declared role. A job covers its own id and
    /// every id listed in its coversJobs.</summary>
    public bool Covers(string jobId, string role)
    {
        // Equal ids count as covered even when the job is not in the catalog.
        if (string.Equals(jobId, role, StringComparison.OrdinalIgnoreCase)) return true;
        // Coverage is one level only: the listed ids of the job's coversJobs are not followed
        // further.
        return Jobs.TryGetValue(jobId ?? "", out var job)
            && job.CoversJobs.Contains(role ?? "", StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Follows VariantOf a single step; an unknown id or a non-variant returns the id itself, and
    /// null returns an empty string.
    /// </summary>
    public string BaseOf(string worksiteId)
        => Worksites.TryGetValue(worksiteId ?? "", out var w) && w.VariantOf.Length > 0 ? w.VariantOf : (worksiteId ?? "");

    /// <summary>
    /// Yields the base id first, then each worksite whose VariantOf names that base directly; the
    /// scan reruns on every enumeration.
    /// </summary>
    public IEnumerable<string> Family(string worksiteId)
    {
        var root = BaseOf(worksiteId);
        yield return root;
        foreach (var d in Worksites.Values) if (string.Equals(d.VariantOf, root, StringComparison.OrdinalIgnoreCase)) yield return d.Id;
    }

    /// <summary>
    /// Unknown ids and modifiers that do not apply to the site are skipped; a modifier without a
    /// stack group forms its own group, keyed by its id.
    /// </summary>
    public ProductionEffect Effect(WorksiteDef site, IEnumerable<string> modifierIds)
    {
        // percentages combine additively within a stack group, groups multiply, quality deltas add up
        var groups = new Dictionary<string, (double duration, double output)>(StringComparer.OrdinalIgnoreCase);
        var quality = ProductionEffect.None;
        foreach (var id in modifierIds)
        {
            if (!Modifiers.TryGetValue(id, out var m) || !m.AppliesTo(site)) continue;
            var g = m.StackGroup.Length > 0 ? m.StackGroup : m.Id;
            // A new group starts at (0, 0) because TryGetValue leaves the default tuple.
            groups.TryGetValue(g, out var cur);
            groups[g] = (cur.duration + m.DurationPercent, cur.output + m.OutputPercent);
            quality.QualityDelta += m.QualityDelta;
        }
        foreach (var (duration, output) in groups.Values)
        {
            // Output modifiers +20% and +10% in one group and +50% in another multiply the output
            // factor by 1.3 and then 1.5, 1.95 in all; a duration group summing to -95% is held at
            // 0.1.
            quality.DurationFactor *= Math.Max(0.1, 1 + duration);
            quality.OutputFactor *= Math.Max(0, 1 + output);
        }
        return quality;
    }

    /// <summary>
    /// Clamps to the range 0 to MaxQuality.
    /// </summary>
    public int ClampQuality(int quality) => Math.Max(0, Math.Min(MaxQuality, quality));

    /// <summary>
    /// Unknown or null worksite ids count as tier 1.
    /// </summary>
    public int Tier(string worksiteId) => Worksites.TryGetValue(worksiteId ?? "", out var w) ? w.Tier : 1;

    /// <summary>
    /// Output keys are compared ignoring case.
    /// </summary>
    public IEnumerable<RecipeDef> RecipesProducing(string resourceKey)
        => Recipes.Where(r => r.Outputs.Any(o => string.Equals(o, resourceKey, StringComparison.OrdinalIgnoreCase)));

    public bool IsFood(string resourceKey) => Resources.TryGetValue(resourceKey ?? "", out var r) && r.IsFood;

    /// <summary>
    /// Unknown resources use 10, the same default Parse applies.
    /// </summary>
    public int StackSize(string resourceKey) => Resources.TryGetValue(resourceKey ?? "", out var r) ? r.StackSize : 10;

    /// <summary>
    /// Resolves "extends" chains: a child is a deep clone of its resolved parent, stripped of id,
    /// default flag, townGhost and extends, then merged with the child with arrays replaced. A
    /// child with needs [c] over a parent with [a, b] has [c]; without needs it inherits [a, b].
    /// </summary>
    private static IEnumerable<JObject> ResolveStrategies(List<JObject> raw)
    {
        var byId = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        // Entries without an id are dropped, and a repeated id keeps the later entry.
        foreach (var s in raw) if (Str(s, "id").Length > 0) byId[Str(s, "id")] = s;
        var resolved = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        JObject For(string id, int depth)
        {
            if (resolved.TryGetValue(id, out var done)) return done;
            var s = byId[id];
            var parent = Str(s, "extends");
            if (parent.Length == 0) { resolved[id] = s; return s; }
            // A missing parent or self-extension throws at once; a longer cycle such as A to B to
            // A recurses until depth passes 8 and then throws, since an id is marked resolved only
            // after its parent returns.
            if (depth > 8 || !byId.ContainsKey(parent) || string.Equals(parent, id, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Strategy '{id}' extends unknown or cyclic strategy '{parent}'.");
            // Cloning keeps the merge from altering the parent's cached object, which other
            // children may share.
            var basis = (JObject)For(parent, depth + 1).DeepClone();
            basis.Remove("id"); basis.Remove("defaultStrategy"); basis.Remove("townGhost"); basis.Remove("extends");
            basis.Merge(s, new Newtonsoft.Json.Linq.JsonMergeSettings { MergeArrayHandling = Newtonsoft.Json.Linq.MergeArrayHandling.Replace });
            resolved[id] = basis; return basis;
        }
        // The list is built eagerly, so each strategy is resolved once, in dictionary key order.
        return byId.Keys.Select(id => For(id, 0)).ToList();
    }

    /// <summary>
    /// Comparison defaults to GreaterThanOrEqual, and the numeric fields default to 0.
    /// </summary>
    private static ConditionDef Condition(JObject o) => new()
    {
        SensorId = Str(o, "sensorId"), Comparison = Str(o, "comparison").Length > 0 ? Str(o, "comparison") : "GreaterThanOrEqual",
        Threshold = Dbl(o, "threshold", 0), ThresholdMetricKey = Str(o, "thresholdMetricKey"), NeedId = Str(o, "needId"),
        ResourceTargetId = Str(o, "resourceTargetId"), ResourceKey = Str(o, "resourceKey"), CompareResourceKey = Str(o, "compareResourceKey"),
        Role = Str(o, "role"), WorksiteIds = Strings(o, "worksiteIds").ToArray(), WorksiteTagsAll = Strings(o, "worksiteTagsAll").ToArray(),
        FallbackWorksiteIds = Strings(o, "fallbackWorksiteIds").ToArray(),
        Add = Dbl(o, "add", 0), MaxContribution = Dbl(o, "maxContribution", 0)
    };

    /// <summary>
    /// A null object gives an empty group; mode "any" in any case selects any-of, and every other
    /// value, including none, selects all-of. Nested groups recurse.
    /// </summary>
    private static ConditionGroup Group(JObject o)
    {
        var g = new ConditionGroup();
        if (o is null) return g;
        g.All = !string.Equals(Str(o, "mode"), "any", StringComparison.OrdinalIgnoreCase);
        foreach (var c in Items(o, "conditions")) g.Conditions.Add(Condition(c));
        foreach (var nested in Items(o, "groups")) g.Groups.Add(Group(nested));
        return g;
    }

    /// <summary>
    /// Amount defaults to 1 and is raised to at least 1.
    /// </summary>
    private static ResourceSelector Selector(JObject o) => new()
    {
        Key = Str(o, "resourceKey"), Tags = Strings(o, "tags").ToArray(), Amount = Math.Max(1, Int(o, "amount", 1))
    };

    /// <summary>
    /// A missing or non-array field gives no items, and non-object elements are skipped.
    /// </summary>
    private static IEnumerable<JObject> Items(JObject o, string name) => (o[name] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
    /// <summary>
    /// Values are trimmed; non-strings and empty strings are dropped.
    /// </summary>
    private static IEnumerable<string> Strings(JObject o, string name) => ((o[name] as JArray)?.Select(t => t.Type == JTokenType.String ? ((string)t ?? "").Trim() : "") ?? Enumerable.Empty<string>()).Where(s => s.Length > 0);
    /// <summary>
    /// A missing or non-string field reads as an empty string, never null.
    /// </summary>
    private static string Str(JObject o, string name) => o[name]?.Type == JTokenType.String ? ((string)o[name] ?? "").Trim() : "";
    private static bool IsNumber(JToken t) => t is not null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float);
    /// <summary>
    /// Rounds with Math.Round's default to-even rule: 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    private static int Int(JObject o, string name, int fallback) => IsNumber(o[name]) ? (int)Math.Round((double)o[name]) : fallback;
    private static double Dbl(JObject o, string name, double fallback) => IsNumber(o[name]) ? (double)o[name] : fallback;
    /// <summary>
    /// Only a JSON boolean true counts; the string "true" reads as false.
    /// </summary>
    private static bool Bool(JObject o, string name) => o[name]?.Type == JTokenType.Boolean && (bool)o[name];
    /// <summary>
    /// Channels in 0 to 1 are scaled to bytes and packed as RGBA; a missing channel counts as 1. r
    /// = 1, g = 0.5, b = 0 give 0xFF8000FF, since 127.5 rounds to even 128.
    /// </summary>
    private static uint Color(JObject o, uint fallback)
    {
        if (o is null) return fallback;
        static uint Channel(double v) => (uint)Math.Max(0, Math.Min(255, Math.Round(v * 255)));
        return Channel(Dbl(o, "r", 1)) << 24 | Channel(Dbl(o, "g", 1)) << 16 | Channel(Dbl(o, "b", 1)) << 8 | Channel(Dbl(o, "a", 1));
    }
    /// <summary>
    /// Strips whitespace and leading '#', adds opaque alpha to six digits: "#112233" gives
    /// 0x112233FF. Any other length or invalid digits give opaque white.
    /// </summary>
    public static uint Hex(string hex)
    {
        hex = (hex ?? "").Trim().TrimStart('#');
        if (hex.Length == 6) hex += "FF";
        return hex.Length == 8 && uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var v) ? v : 0xFFFFFFFF;
    }
}
