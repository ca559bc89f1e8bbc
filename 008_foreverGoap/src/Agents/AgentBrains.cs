/*
 * Turns one facts snapshot into command intents for three roles: a strategy brain that founds
 * capitals or sends pioneers, town brains that work through compiled directives and then economy,
 * staffing, food-order and upgrade fallbacks, and resident brains that choose eating, sleeping,
 * travel, work or leisure. Every decision path goes through Issue, which records at most one
 * pending command per memory. Waiting then suppresses new decisions for that memory until a
 * result, an active command or a timeout clears it. Results arrive through OnResult or through
 * each actor's last-command fields and reach Resolve, which blocks a failed option for half a game
 * hour. Resident eating and work are planned with small GOAP domains searched under one fixed
 * budget, and work domains are cached by a key built from their options.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using forever.Goap.Planning;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    /// <summary>Planner-backed Authority brains. They read a snapshot and return intents; only
    /// the owning authority loop drains those intents into world state.</summary>
    public sealed class AgentBrains
    {
        /// <summary>
        /// Distance, in world units, within which Leisure looks for a resident to socialise with;
        /// anyone further away is never a candidate.
        /// </summary>
        public const double SocialSearchRadius = 25;
        public const double SocialInteractionRadius = 3;
        /// <summary>
        /// Used twice in PlanHelpPlayerSite: the actor must be within this distance of a player
        /// site, and so must every resident ranked as a possible recruit for it.
        /// </summary>
        public const double PlayerHelpRadius = 60;
        /// <summary>
        /// Cap on residents constructing one player site; recruits are taken as this value minus
        /// the helpers already there, so with one helper present only the single nearest suitable
        /// resident qualifies.
        /// </summary>
        public const int MaxPlayerSiteHelpers = 2;
        /// <summary>
        /// Game hours an option stays blocked after a CapacityFull or TimedOut result; a result at
        /// hour 10.2 blocks it until 10.7.
        /// </summary>
        public const double BlockHours = 0.5;
        // Bounds an OBSERVED non-terminal command rather than an abstract lifetime. It covers
        // the thinker polling latency and one normal path/resource stall; beyond it the pending
        // action has been proven dead by the system that produced the command.
        public const long PendingTimeoutMs = 5_000;
        // An enqueued Authority envelope has no proof of delivery, but `expectedActorStateVersion`
        // protects it until the actor either changes state or every retry in that window exhausts.
        // Thus liveness depends on processing latency, never on the simulated walk duration.
        public const long UnprocessedPendingTimeoutMs = 60_000;
        /// <summary>
        /// Authored definitions (jobs, recipes, worksites, blueprints, economy, emigration) that
        /// every decision reads.
        /// </summary>
        private readonly AgentCatalog catalog;
        /// <summary>
        /// One memory per decision owner: actor ids for residents, settlement ids for towns and
        /// Guid.Empty for the strategy brain. Each memory is locked for the whole of a decision or
        /// result, so a decision and a result for the same owner never interleave.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, BrainMemory> memories = new ConcurrentDictionary<Guid, BrainMemory>();
        /// <summary>
        /// Planner domain cache: the single "eat" domain plus one work domain per distinct option
        /// key. PlanWork clears the whole cache once it exceeds 4096 entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, GoapDomain> domains = new ConcurrentDictionary<string, GoapDomain>(StringComparer.Ordinal);
        /// <summary>
        /// Shared limits for every GOAP search: 512 node expansions, plan depth 8, 20 milliseconds.
        /// </summary>
        private readonly SearchBudget budget = new SearchBudget(expansionLimit: 512, depthLimit: 8, timeoutMilliseconds: 20);
        /// <summary>
        /// Wall-clock milliseconds used only for pending-command timeouts, independent of the
        /// simulated game hours carried in facts.
        /// </summary>
        private readonly Func<long> nowMilliseconds;
        /// <summary>
        /// Prefix of per-settlement emigration cooldown keys; the settlement id follows it in "N"
        /// format, in both the filter and the assignment in EmigrationIntent.
        /// </summary>
        private const string EmigrationCooldown = "emigrate:";

        // Wealth transfer is deliberately a small, rare story event; the stock comparison below
        // then returns goods through the ordinary shortage/distance rules.
        public const double TradeCooldownHours = 1;
        /// <summary>
        /// Key of the per-resident trade cooldown in BlockedUntilHours. It is not an Option key, so
        /// no result can clear it; it simply expires.
        /// </summary>
        private const string TradeCooldown = "trade:cooldown";

        // Intake thresholds deliberately sit below the survival threshold: an agent selects food
        // while it retains agency, rather than drifting until eating competes with recovery.
        public const float HungryThreshold = 0.55f;
        /// <summary>
        /// In DecideResident an exhausted agent skips eating and sleeps unless its hunger has
        /// reached this level. Leisure and player-site helping also use HungryThreshold and
        /// TiredThreshold to exclude residents.
        /// </summary>
        public const float StarvingThreshold = 0.8f;
        /// <summary>
        /// Energy below this triggers sleep at any hour and makes an agent ineligible as a social
        /// partner or a player-site helper.
        /// </summary>
        public const float TiredThreshold = 0.15f;

        /// <summary>
        /// Counters updated for each decision, intent, planner search, town evaluation and held
        /// unprocessed wait.
        /// </summary>
        public BrainMetrics Metrics { get; } = new BrainMetrics();

        public AgentCatalog Catalog
        {
            get { return catalog; }
        }

        /// <summary>
        /// Public entry point; the wall clock becomes a stopwatch started at construction.
        /// </summary>
        public AgentBrains(AgentCatalog catalog) : this(catalog, null)
        {
        }

        /// <summary>
        /// Lets tests inject a millisecond clock; with null, a stopwatch started here supplies
        /// times relative to construction.
        /// </summary>
        internal AgentBrains(AgentCatalog catalog, Func<long> nowMilliseconds)
        {
            this.catalog = catalog;
            if (nowMilliseconds == null)
            {
                var clock = Stopwatch.StartNew();
                nowMilliseconds = () => clock.ElapsedMilliseconds;
            }
            this.nowMilliseconds = nowMilliseconds;
        }

        /// <summary>
        /// Dispatches on facts.Role: "strategy" yields at most one intent, "town" at most one per
        /// settlement, and any other role at most one per actor. All returned intents are stamped
        /// with the snapshot's unit key and epoch.
        /// </summary>
        public List<IntentMessage> Decide(FactsMessage facts)
        {
            var intents = new List<IntentMessage>();
            switch (facts.Role)
            {
                case "strategy":
                    DecideStrategy(facts, intents);
                    break;
                case "town":
                    foreach (var settlement in facts.Settlements) DecideTown(facts, settlement, intents);
                    break;
                default:
                    // ToDictionary throws if two settlements share an Id, so the snapshot must
                    // list each settlement once.
                    var settlements = facts.Settlements.ToDictionary(s => s.Id);
                    foreach (var actor in facts.Actors)
                    {
                        SettlementFact settlement;
                        // On a miss the settlement stays null. DecideResident then treats the
                        // actor as outside any town: only eating, sleeping, travel and migrating
                        // wander remain.
                        settlements.TryGetValue(actor.SettlementId, out settlement);
                        var intent = DecideResident(facts, actor, settlement);
                        if (intent != null) intents.Add(intent);
                    }
                    break;
            }

            // Stamping happens after all decisions, so intents from every role carry this
            // snapshot's routing fields and each one counts once in Metrics.
            foreach (var intent in intents)
            {
                intent.UnitKey = facts.UnitKey;
                intent.Epoch = facts.Epoch;
                Metrics.Intent();
            }
            return intents;
        }

        /// <summary>
        /// Applies an asynchronous command result. Ids without a memory are ignored, because a
        /// memory only exists once its owner has been decided for. Strategy results arrive with
        /// ActorId Guid.Empty, which matches the strategy memory's key.
        /// </summary>
        public void OnResult(ResultMessage result, double nowHours)
        {
            BrainMemory memory;
            if (!memories.TryGetValue(result.ActorId, out memory)) return;
            // Takes the same lock as the decision paths, so Resolve never races with Issue or
            // Waiting on this memory.
            lock (memory) Resolve(memory, result.CommandId, result.Status, nowHours);
        }

        /// <summary>Forgets only optimistic pending-command state. Mutation ids and blocked options
        /// survive; this is used when a world delta changes Authority ownership.</summary>
        public void ForgetPendingCommands()
        {
            // Dropping the Issued entry as well means a late result for the forgotten command
            // finds nothing and neither blocks nor unblocks its option. The next decision for this
            // owner is no longer held by Waiting.
            foreach (var memory in memories.Values)
            {
                lock (memory)
                {
                    if (memory.PendingCommand == Guid.Empty) continue;
                    memory.Issued.Remove(memory.PendingCommand);
                    memory.PendingCommand = Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Returns the last goal recorded by Issue or by an idle town, or "" for an id that was
        /// never decided.
        /// </summary>
        public string GoalOf(Guid id)
        {
            BrainMemory memory;
            return memories.TryGetValue(id, out memory) ? memory.Goal : "";
        }

        private BrainMemory Memory(Guid id)
        {
            // Memories are created lazily on first decision and never removed.
            return memories.GetOrAdd(id, _ => new BrainMemory());
        }

        /// <summary>
        /// Reconciles one command result with the memory. Accepted keeps the command pending but
        /// acknowledged. Any other status ends the pending state and turns the option into a timed
        /// block (CapacityFull, TimedOut) or removes its block. Called from OnResult and from
        /// DecideResident's last-command check, so both paths share these rules.
        /// </summary>
        private static void Resolve(BrainMemory memory, Guid commandId, CommandStatus status, double nowHours)
        {
            // Guid.Empty means the actor has not yet reported a command.
            if (commandId == Guid.Empty) return;
            if (memory.PendingCommand == commandId)
            {
                // Acknowledgement matters to Waiting: an accepted command is no longer held
                // through the long unprocessed window, only through the short PendingTimeoutMs.
                if (status == CommandStatus.Accepted) memory.PendingAcknowledged = true;
                else memory.PendingCommand = Guid.Empty;
            }
            string option;
            // Accepted keeps the Issued entry so a later terminal status can still settle the
            // option. Ids already resolved, timed out or forgotten are absent, so a repeated
            // result does nothing here.
            if (status == CommandStatus.Accepted || !memory.Issued.TryGetValue(commandId, out option)) return;
            memory.Issued.Remove(commandId);
            // Example: a TimedOut result for "gather:food" at hour 8.0 blocks that option until
            // 8.5. A Done-style status instead deletes any earlier block, re-enabling the option
            // at once.
            if (status == CommandStatus.CapacityFull || status == CommandStatus.TimedOut)
                memory.BlockedUntilHours[option] = nowHours + BlockHours;
            else memory.BlockedUntilHours.Remove(option);
        }

        /// <summary>
        /// Returns true while this owner must not decide. An active command always holds. A pending
        /// command holds for 5 s after Issue. It can then stay held up to 60 s if the actor never
        /// acknowledged it and its state version is still the one the intent expected. Example:
        /// issued at 1000 ms with version 12; at 7000 ms, unacknowledged and still at version 12,
        /// it is held. A version change or reaching 61000 ms expires it.
        /// </summary>
        private bool Waiting(BrainMemory memory, Guid activeCommand, long observedActorStateVersion = -1)
        {
            if (activeCommand != Guid.Empty) return true;
            if (memory.PendingCommand == Guid.Empty) return false;
            long waitedMilliseconds = nowMilliseconds() - memory.PendingSinceMs;
            if (waitedMilliseconds < PendingTimeoutMs) return true;
            // Only intents issued with a real state version (>= 0) qualify. Strategy and town
            // intents pass -1, and towns call Waiting without a version, so their pending commands
            // always expire after PendingTimeoutMs.
            if (!memory.PendingAcknowledged && memory.PendingActorStateVersion >= 0 &&
                observedActorStateVersion == memory.PendingActorStateVersion &&
                waitedMilliseconds < UnprocessedPendingTimeoutMs)
            {
                Metrics.HeldUnprocessed();
                return true;
            }
            // Expiry also drops the Issued entry, so a late result for this command can no longer
            // block its option.
            memory.Issued.Remove(memory.PendingCommand);
            memory.PendingCommand = Guid.Empty;
            return false;
        }

        /// <summary>
        /// Creates an intent with a fresh command id and makes it the memory's only pending
        /// command, overwriting any earlier one. Issued maps the id to its option key so Resolve
        /// can later block or unblock that option. Every decision path returns through here, so
        /// each intent also resets the timeout clock and the recorded goal.
        /// </summary>
        private IntentMessage Issue(
            BrainMemory memory,
            Guid actorId,
            string kind,
            string target,
            int amount,
            string goal,
            long expectedActorStateVersion = -1)
        {
            var intent = new IntentMessage
            {
                CommandId = Guid.NewGuid(),
                ActorId = actorId,
                Kind = kind,
                Target = target,
                Amount = amount,
                Goal = goal,
                ExpectedActorStateVersion = expectedActorStateVersion,
            };
            memory.PendingCommand = intent.CommandId;
            memory.PendingSinceMs = nowMilliseconds();
            memory.PendingActorStateVersion = expectedActorStateVersion;
            memory.PendingAcknowledged = false;
            // The stored key has the same "kind:target" form that IsBlocked is queried with, so a
            // failure blocks exactly the option that produced it.
            memory.Issued[intent.CommandId] = Option(kind, target);
            memory.Goal = goal;
            return intent;
        }

        /// <summary>
        /// Option key used for both Issued and BlockedUntilHours, e.g. Option("gather", "food") is
        /// "gather:food" and an empty target gives "sleep:".
        /// </summary>
        private static string Option(string kind, string target)
        {
            return kind + ":" + target;
        }

        /// <summary>
        /// Strategy brain for the whole unit, keyed by Guid.Empty. While capitals are below
        /// MaxSettlements and city kinds exist, it founds the next capital kind. Otherwise it
        /// switches to emigration.
        /// </summary>
        private void DecideStrategy(FactsMessage facts, List<IntentMessage> intents)
        {
            Metrics.Decision();
            var memory = Memory(Guid.Empty);
            lock (memory)
            {
                // Only one strategy command may be in flight; the check passes no actor state, so
                // the hold lasts at most PendingTimeoutMs.
                if (Waiting(memory, Guid.Empty)) return;
                int capitals = facts.Settlements.Count(IsCapital);
                // Reaching the settlement limit, or having no city kinds, turns expansion into
                // emigration from existing towns.
                if (capitals >= facts.MaxSettlements || catalog.CityKinds.Count == 0)
                {
                    var emigration = EmigrationIntent(facts, memory);
                    if (emigration != null) intents.Add(emigration);
                    return;
                }
                // Several authored capital rungs provide 2, 3, ... staged cities without
                // teaching this brain individual sizes. The native challenge strategy chooses
                // how many city-sized states exist; war then decides which still exist.
                var city = catalog.CapitalKindAt(capitals);
                // A founding attempt that returned CapacityFull or TimedOut pauses further
                // founding of that kind for BlockHours. Example goal with one capital and a limit
                // of three: "expand:2/3".
                if (memory.IsBlocked(Option("found_settlement", city.WorksiteId), facts.ElapsedHours)) return;
                intents.Add(Issue(memory, Guid.Empty, "found_settlement", city.WorksiteId, 0,
                    "expand:" + (capitals + 1) + "/" + facts.MaxSettlements));
            }
        }

        /// <summary>
        /// A capital has no archetype and no affiliation to another settlement; only these count
        /// toward MaxSettlements.
        /// </summary>
        private static bool IsCapital(SettlementFact settlement)
        {
            return settlement.ArchetypeId.Length == 0 && settlement.AffiliatedSettlementId == Guid.Empty;
        }

        /// <summary>
        /// Picks the settlement with the highest emigration pressure among those old enough, off
        /// cooldown and with a spare adult. It then sets that settlement's cooldown and issues a
        /// "pioneer" command targeting it. Returns null when emigration is disabled or nothing
        /// reaches the threshold.
        /// </summary>
        private IntentMessage EmigrationIntent(FactsMessage facts, BrainMemory memory)
        {
            var def = catalog.Emigration;
            if (def.MaxTravellingGroups <= 0) return null;

            // Scalar carrying capacity made one logistic curve settle every comfortable town at the
            // same level. Richer settlements reach a higher equilibrium; poorer/smaller ones expand
            // sooner. The existing missing-job term remains, capped by `Weight`, for unemployment.
            var source = facts.Settlements
                .Where(s => facts.ElapsedHours - s.FoundedHours >= def.MinTownAgeDays * 24 &&
                             !memory.IsBlocked(EmigrationCooldown + s.Id.ToString("N"), facts.ElapsedHours) &&
                             HasSpareAdult(s))
                .Select(s => new { Settlement = s, Pressure = Pressure(def, s, facts.PopulationCap) })
                .Where(t => t.Pressure >= def.Threshold)
                .OrderByDescending(t => t.Pressure)
                .Select(t => t.Settlement)
                .FirstOrDefault();
            // Ties in pressure keep the first settlement in snapshot order, because
            // OrderByDescending is a stable sort.
            if (source == null) return null;

            // Productive adults are never selected; setting the cooldown before issuing avoids
            // replaying a failed assignment every thinking tick.
            memory.BlockedUntilHours[EmigrationCooldown + source.Id.ToString("N")] = facts.ElapsedHours + def.IntervalHours;
            // The target is the settlement id while the goal uses its name; -1 opts out of the
            // unprocessed hold in Waiting.
            return Issue(memory, Guid.Empty, "pioneer", source.Id.ToString("N"), 0, EmigrationCooldown + source.Name, -1);
        }

        // Internal for deterministic unit tests of the emigration formula.
        internal static double Pressure(EmigrationDef def, SettlementFact s, int cap)
        {
            var adults = s.Residents.Where(r => !r.IsChild).ToList();
            return def.Pressure(s.Residents.Count, cap, adults.Count,
                adults.Count(r => r.HomeId == Guid.Empty), adults.Count(r => r.JobId.Length == 0));
        }

        /// <summary>
        /// True when some adult is jobless or shares a job with at least one other resident.
        /// Example: two residents with the same job id give a count of 2, so either of them is
        /// spare.
        /// </summary>
        private static bool HasSpareAdult(SettlementFact s)
        {
            return s.Residents.Any(r => !r.IsChild && (r.JobId.Length == 0 ||
                s.Residents.Count(o => o.JobId == r.JobId) > 1));
        }

        /// <summary>
        /// Town brain for one settlement. The first non-null intent in this order wins: resident
        /// job, directives in order, market, trader, extra staffing for worker jobs, the food
        /// order, then upgrades. If none applies, the goal records the first directive's goal as
        /// idle.
        /// </summary>
        private void DecideTown(FactsMessage facts, SettlementFact settlement, List<IntentMessage> intents)
        {
            Metrics.Decision();
            var memory = Memory(settlement.Id);
            lock (memory)
            {
                if (Waiting(memory, Guid.Empty)) return;
                // Timing covers evaluator construction and all intent attempts; it is reported
                // with the directive count even when nothing is chosen.
                long start = Stopwatch.GetTimestamp();
                var evaluator = new SettlementEvaluator(catalog, settlement, facts.ResidentsPerExtraWorker);
                var directives = evaluator.Directives("TownCenter");
                // A strategy-wide resident job takes precedence over every directive while a
                // worker is still jobless.
                IntentMessage chosen = ResidentJobIntent(evaluator, memory, facts);
                foreach (var directive in directives)
                {
                    if (chosen != null) break;
                    chosen = TownIntent(facts, evaluator, directive, memory, false);
                }
                // The fallbacks below run only after every directive declined.
                if (chosen == null) chosen = MarketIntent(facts, evaluator, memory);
                if (chosen == null) chosen = TraderIntent(facts, evaluator, memory);
                // Only after the required logistics steps are complete may spare hands
                // increase a productive role. This avoids adding extra labour to an otherwise
                // starved supply tier and distinguishes population power from bootstrap minimums.
                if (chosen == null && evaluator.ResidentsPerExtraWorker > 0)
                    foreach (var directive in directives.Where(d => d.Action.Kind == "assign_worker_job"))
                    {
                        chosen = TownIntent(facts, evaluator, directive, memory, true);
                        if (chosen != null) break;
                    }
                if (chosen == null) chosen = HousingIntent(facts, evaluator, memory);
                if (chosen == null) chosen = UpgradeIntent(facts, evaluator, memory);
                // Recorded before the intent is added, so the metrics include evaluations that end
                // idle.
                Metrics.Evaluate(directives.Count, Stopwatch.GetTimestamp() - start);
                if (chosen != null) intents.Add(chosen);
                else memory.Goal = directives.Count > 0 ? "idle:" + directives[0].GoalId : "idle";
            }
        }

        /// <summary>
        /// Executes one compiled directive as a parameterised action and returns null when it has
        /// nothing to do, letting the caller try the next directive. With extraStaffing set, worker
        /// jobs use the extra-staffing desired count and never evict other roles. An action kind
        /// without a case throws rather than being skipped.
        /// </summary>
        private IntentMessage TownIntent(FactsMessage facts, SettlementEvaluator evaluator, TownDirective directive,
            BrainMemory memory, bool extraStaffing)
        {
            // Build a compiled directive's complete parameterised action rather than discarding
            // its IDs and choosing by generic legacy precedence.
            var settlement = evaluator.Settlement;
            string goal = directive.GoalId + "/" + directive.Action.Id;
            // Local shorthand that checks the kind:target option against this facts snapshot's
            // game hour.
            bool Blocked(string kind, string target) { return memory.IsBlocked(Option(kind, target), facts.ElapsedHours); }
            switch (directive.Action.Kind)
            {
                case "initialize_settlement":
                    // Spawns one resident per command until BootstrapSpawned reaches the
                    // strategy's InitialResidents.
                    return settlement.BootstrapSpawned < evaluator.Strategy.InitialResidents && !Blocked("spawn_resident", "")
                        ? Issue(memory, settlement.Id, "spawn_resident", "", 0, goal) : null;
                case "assign_worker_job":
                    // The directive's role policy gives the role and desired count. Without a
                    // policy, WorkerJobId is the role and one worker is desired.
                    var policy = evaluator.Strategy.RolePolicies.FirstOrDefault(p => p.Id == directive.Action.DesiredRolePolicyId);
                    string role = policy?.Role ?? directive.Action.WorkerJobId;
                    if (role.Length == 0 || Blocked("assign_job", role)) return null;
                    int desired = policy == null ? 1 : evaluator.DesiredRoleCount(policy, extraStaffing);
                    if (evaluator.RoleCount(role) >= desired) return null;
                    // A free worker takes the role directly. Otherwise, in the normal pass, a
                    // surplus worker of some other policy role is released to open a vacancy.
                    bool unstaffed = settlement.Residents.Any(r => r.CanWork && r.JobId.Length == 0);
                    return unstaffed ? Issue(memory, settlement.Id, "assign_job", role, 0, goal)
                        : (extraStaffing ? null : ReleaseSurplusIntent(role, evaluator, memory, goal, Blocked));
                case "build_worksite":
                case "build_storage":
                    // Tries each target in order. It skips targets with no allowed variant, no
                    // blueprint, or a family the evaluator already counts as under construction.
                    foreach (string original in directive.TargetWorksiteIds)
                    {
                        string preferred = PreferredVariant(original, evaluator.Strategy);
                        if (preferred == null || !catalog.Blueprints.ContainsKey(preferred) || evaluator.ConstructionFamily(preferred) > 0) continue;
                        // BuildableWorksite may substitute an upstream supply site when a cost is
                        // not yet obtainable; the goal then gets a ">site" suffix.
                        string wanted = BuildableWorksite(preferred, evaluator, 3);
                        if (wanted == null || Blocked("place_building", wanted)) continue;
                        int unfinished = settlement.Buildings.Count(b => !b.Completed);
                        // Unfinished buildings are limited to the builder count, at least one.
                        // Example: two builders and two unfinished sites return null. The loop
                        // does not try the remaining targets in that case.
                        return unfinished < Math.Max(1, evaluator.RoleCount("builder"))
                            ? Issue(memory, settlement.Id, "place_building", wanted, 0,
                                wanted == preferred ? goal : goal + ">" + wanted) : null;
                    }
                    return null;
                case "ensure_resource_target":
                    var resourceTarget = evaluator.Strategy.ResourceTargets.FirstOrDefault(t => t.Id == directive.Action.ResourceTargetId);
                    if (resourceTarget == null) return null;
                    // The evaluator's shortage is truncated toward zero to an integer order
                    // amount.
                    int shortage = (int)evaluator.ResourceTargetShortage(resourceTarget.Id);
                    int current;
                    settlement.Orders.TryGetValue(resourceTarget.ResourceKey, out current);
                    // The order is synced first, even when it falls to zero or below. Example:
                    // order 0 and shortage 5 issue set_order 5. A later tick finds them equal and
                    // moves on to producer work.
                    if (current != shortage && !Blocked("set_order", resourceTarget.ResourceKey))
                        return Issue(memory, settlement.Id, "set_order", resourceTarget.ResourceKey, shortage, goal);
                    // Once the order matches, a target with no shortage has nothing left to
                    // arrange.
                    if (shortage <= 0) return null;
                    // A logistics producer needs a real worksite first. A worksite without an
                    // assigned worker remains inert, hence worksite before worker staffing.
                    return ProducerWorksiteIntent(resourceTarget.ResourceKey, evaluator, memory, goal, Blocked)
                        ?? ChainWorkerIntent(resourceTarget.ResourceKey, evaluator, memory, goal, Blocked);
                case "trigger_growth_check":
                    // Growth is blocked at the population cap (a cap of 0 means no cap). It also
                    // requires night, at least one ready couple, and 20 game hours since the last
                    // growth.
                    bool atCap = facts.PopulationCap > 0 && settlement.Residents.Count >= facts.PopulationCap;
                    if (atCap || !evaluator.IsNight || evaluator.GrowthReadyCoupleCount == 0 ||
                        facts.ElapsedHours - settlement.LastGrowthHours < 20 || Blocked("reproduce", ""))
                        return null;
                    return Issue(memory, settlement.Id, "reproduce", "", 0, goal);
                default:
                    throw new InvalidOperationException("town directive " + goal + " has no executor for actionKind '" + directive.Action.Kind + "'.");
            }
        }

        /// <summary>
        /// Keeps the settlement's "food" order equal to the reserve deficit, clamped at zero.
        /// Example: reserve target 40 and 25 stored give 15; nothing is issued if the order is
        /// already 15.
        /// </summary>
        private IntentMessage HousingIntent(FactsMessage facts, SettlementEvaluator evaluator, BrainMemory memory)
        {
            var settlement = evaluator.Settlement;
            int wanted = Math.Max(0, evaluator.FoodReserveTarget - evaluator.FoodStored);
            int current;
            settlement.Orders.TryGetValue("food", out current);
            if (current == wanted ||
                memory.IsBlocked(Option("set_order", "food"), facts.ElapsedHours)) return null;
            return Issue(memory, settlement.Id, "set_order", "food", wanted, "household/food_reserve");
        }

        /// <summary>
        /// When the economy is enabled for this settlement scale and enough adults live here, first
        /// places a market building, respecting the builder limit. Once it stands complete and no
        /// merchant exists, it assigns a free worker as merchant.
        /// </summary>
        private IntentMessage MarketIntent(FactsMessage facts, SettlementEvaluator evaluator, BrainMemory memory)
        {
            var economy = catalog.Economy;
            var settlement = evaluator.Settlement;
            if (!economy.Enabled || !economy.MarketScales.Contains(evaluator.Strategy.SettlementScale, StringComparer.OrdinalIgnoreCase)) return null;
            int adults = settlement.Residents.Count(r => !r.IsChild);
            if (adults < economy.MarketMinResidents) return null;
            // Worksite ids compare case-insensitively; the first match is used whether completed
            // or not.
            var market = settlement.Buildings.FirstOrDefault(b => string.Equals(b.WorksiteId, economy.MarketWorksiteId, StringComparison.OrdinalIgnoreCase));
            if (market == null)
            {
                if (settlement.Buildings.Count(b => !b.Completed) >= Math.Max(1, evaluator.RoleCount("builder"))) return null;
                string wanted = BuildableWorksite(economy.MarketWorksiteId, evaluator, 3);
                return wanted == null || memory.IsBlocked(Option("place_building", wanted), facts.ElapsedHours) ? null
                    : Issue(memory, settlement.Id, "place_building", wanted, 0, wanted == economy.MarketWorksiteId ? "economy/market" : "economy/market>" + wanted);
            }
            // An unfinished market, or an existing merchant, leaves nothing to do here.
            if (!market.Completed || evaluator.RoleCount(economy.MerchantJobId) > 0) return null;
            if (!settlement.Residents.Any(r => r.CanWork && r.JobId.Length == 0) ||
                memory.IsBlocked(Option("assign_job", economy.MerchantJobId), facts.ElapsedHours)) return null;
            return Issue(memory, settlement.Id, "assign_job", economy.MerchantJobId, 0, "economy/merchant");
        }

        /// <summary>
        /// Staffs one trader per settlement, only when a jobless worker exists and some other
        /// market within MaxTripDistance belongs to a non-hostile settlement.
        /// </summary>
        private IntentMessage TraderIntent(FactsMessage facts, SettlementEvaluator evaluator, BrainMemory memory)
        {
            var economy = catalog.Economy;
            var settlement = evaluator.Settlement;
            if (!economy.Enabled || economy.TraderJobId.Length == 0 || evaluator.RoleCount(economy.TraderJobId) > 0 ||
                settlement.Residents.Count(r => !r.IsChild) < Math.Max(1, economy.TraderMinResidents)) return null;
            bool destination = facts.Markets.Any(m => m.SettlementId != settlement.Id &&
                !settlement.Hostile.Contains(m.SettlementId) &&
                Vec3.Distance(settlement.Center, m.Position) <= economy.MaxTripDistance);
            if (!destination ||
                !settlement.Residents.Any(r => r.CanWork && r.JobId.Length == 0) ||
                memory.IsBlocked(Option("assign_job", economy.TraderJobId), facts.ElapsedHours)) return null;
            return Issue(memory, settlement.Id, "assign_job", economy.TraderJobId, 0, "economy/trader");
        }

        /// <summary>
        /// Work during work hours for economy roles. A merchant attends its completed market. The
        /// single designated trader scores every reachable market and issues one trade trip to the
        /// best. It returns null for anyone else or when no trip is worth its cost.
        /// </summary>
        private IntentMessage MarketWork(FactsMessage facts, ActorFact actor, SettlementFact settlement, BrainMemory memory)
        {
            var economy = catalog.Economy;
            if (!economy.Enabled) return null;
            if (string.Equals(actor.JobId, economy.MerchantJobId, StringComparison.OrdinalIgnoreCase))
                return settlement.Buildings.Any(b => b.Completed &&
                           string.Equals(b.WorksiteId, economy.MarketWorksiteId, StringComparison.OrdinalIgnoreCase)) &&
                       !memory.IsBlocked(Option("attend_market", ""), facts.ElapsedHours)
                    ? Issue(memory, actor.Id, "attend_market", "", 0, "work/attend_market", actor.StateVersion) : null;
            // Trading needs empty hands, at least one known market and an expired one-hour
            // cooldown.
            if (actor.CarryAmount > 0 || facts.Markets.Count == 0 || memory.IsBlocked(TradeCooldown, facts.ElapsedHours)) return null;
            if (!IsTrader(actor, settlement, economy)) return null;

            var evaluator = new SettlementEvaluator(catalog, settlement, facts.ResidentsPerExtraWorker);
            // Export only configured trade goods; unrelated warehouse stock is not hauled
            // between towns for no reason.
            string exportGood = "";
            int exportStock = 0;
            // Picks the trade good with the largest stock above KeepStock. Example with KeepStock
            // 10: goods holding 25 and 18 give exportable amounts 15 and 8, so the first is chosen
            // with exportStock 15.
            foreach (var good in evaluator.Strategy.TradeGoods.Keys)
            {
                int stock;
                settlement.Stock.TryGetValue(good, out stock);
                if (stock - economy.KeepStock > exportStock)
                {
                    exportStock = stock - economy.KeepStock;
                    exportGood = good;
                }
            }
            // Food import is wanted whenever stored food is below the reserve target, independent
            // of the food order.
            bool importFood = evaluator.FoodStored < evaluator.FoodReserveTarget;
            // Food is handled above; other positive settlement orders become import demand.
            var importWants = settlement.Orders.Where(o => o.Value > 0 && !string.Equals(o.Key, "food", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(o => o.Value).ThenBy(o => o.Key, StringComparer.OrdinalIgnoreCase).ToList();
            if (exportGood.Length == 0 && !importFood && importWants.Count == 0) return null;

            MarketFact best = null;
            // Starting at int.MinValue lets any market that passes WorthTrip become the best, even
            // with negative net value.
            int bestValue = int.MinValue;
            string bestExport = "", bestImport = "";
            foreach (var market in facts.Markets)
            {
                // Closed markets, this settlement's own market and markets of hostile settlements
                // are never destinations.
                if (!market.Open || market.SettlementId == settlement.Id || settlement.Hostile.Contains(market.SettlementId)) continue;
                double distance = Vec3.Distance(settlement.Center, market.Position);
                // Allied markets scale travel by 1 - AllyTravelDiscount inside WorthTrip and
                // TripCost.
                double distanceFactor = settlement.Allies.Contains(market.SettlementId) ? 1 - economy.AllyTravelDiscount : 1;
                int carried = Math.Min(exportStock, economy.MaxCarry);
                int sale;
                // Sale revenue is the buy price times the carried amount, capped by the market's
                // treasury. Example: price 3 and 15 carried give 45, but a treasury of 30 caps it
                // at 30. A market that does not buy the good yields 0.
                sale = exportGood.Length > 0 && market.BuyPrices.TryGetValue(exportGood, out sale) ?
                    Math.Min(sale * carried, market.Treasury) : 0;

                int foodPurchase = 0;
                if (importFood)
                {
                    // Cheapest food the market sells; 0 when it sells none, which then disables
                    // food purchase here.
                    int affordable = market.SellPrices
                        .Where(p => catalog.IsFood(p.Key))
                        .Select(p => p.Value).DefaultIfEmpty(0).Min();
                    // Spending is capped both by coins plus expected sale revenue and by a full
                    // load at that cheapest price.
                    if (affordable > 0) foodPurchase = Math.Min(actor.Coins + sale, affordable * economy.MaxCarry);
                }
                string importGood = foodPurchase > 0 ? "food" : "";
                int purchase = 0;
                // Food takes priority: other imports are considered only when no food purchase was
                // planned. The first wanted good this market actually sells is the one used.
                if (importGood.Length == 0) foreach (var want in importWants)
                {
                    int importPrice;
                    if (!market.SellPrices.TryGetValue(want.Key, out importPrice) || importPrice <= 0) continue;
                    // Price the actual cargo this actor can carry, leaving floating tax headroom
                    // for its outbound sale; then never promise more goods than that sale buys.
                    purchase = (int)Math.Floor(Math.Min(actor.Coins + sale, importPrice * Math.Min(want.Value, economy.MaxCarry)) * economy.SupplyValueFactor);
                    if (purchase > 0) { importGood = want.Key; break; }
                }
                int value = sale + foodPurchase + purchase;
                // Trips that WorthTrip rejects are dropped before the travel cost is subtracted
                // from the value.
                if (!economy.WorthTrip(value, distance, distanceFactor)) continue;
                value -= economy.TripCost(distance, distanceFactor);
                // The selection names market, export (only if something sells) and import, so a
                // failed trade blocks just that combination.
                string selection = market.MarketId.ToString("D") + "|" + (sale > 0 ? exportGood : "") + "|" + importGood;
                // Strictly greater means the first market in snapshot order wins ties.
                if (value <= bestValue || memory.IsBlocked(Option("trade", selection), facts.ElapsedHours)) continue;
                best = market;
                bestValue = value;
                bestExport = sale > 0 ? exportGood : "";
                bestImport = importGood;
            }
            if (best == null) return null;
            // A local cooldown avoids selecting a trade trip every town tick.
            memory.BlockedUntilHours[TradeCooldown] = facts.ElapsedHours + 1;
            string wanted = best.MarketId.ToString("D") + "|" + bestExport + "|" + bestImport;
            // The carried amount is at least 1 even for an import-only trip. The goal shows the
            // first 8 hex digits of the market id.
            return Issue(memory, actor.Id, "trade", wanted, Math.Max(1, Math.Min(exportStock, economy.MaxCarry)),
                "economy/trade>" + best.MarketId.ToString("N").Substring(0, 8), actor.StateVersion);
        }

        /// <summary>
        /// If any resident already holds the trader job, only trader-job holders count as traders.
        /// Otherwise the non-merchant adult with the lowest Guid ordering is the settlement's
        /// implicit trader.
        /// </summary>
        private static bool IsTrader(ActorFact actor, SettlementFact settlement, EconomyDef economy)
        {
            if (economy.TraderJobId.Length > 0 && settlement.Residents.Any(r =>
                string.Equals(r.JobId, economy.TraderJobId, StringComparison.OrdinalIgnoreCase)))
                return string.Equals(actor.JobId, economy.TraderJobId, StringComparison.OrdinalIgnoreCase);
            var chosen = settlement.Residents.Where(r =>
                !r.IsChild && !string.Equals(r.JobId, economy.MerchantJobId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => r.Id).FirstOrDefault();
            return chosen != null && chosen.Id == actor.Id;
        }

        /// <summary>
        /// Resident brain. It first folds the actor's last reported result into memory, then waits
        /// on any active or pending command. Otherwise it tries, in priority order: eating,
        /// sleeping, travelling, economy or production work during work hours, and leisure.
        /// </summary>
        private IntentMessage DecideResident(FactsMessage facts, ActorFact actor, SettlementFact settlement)
        {
            Metrics.Decision();
            var memory = Memory(actor.Id);
            lock (memory)
            {
                // The actor fact repeats its last command and status. LastProcessedResult makes
                // each one resolve once, even when OnResult already applied it.
                if (actor.LastCommand != memory.LastProcessedResult)
                {
                    Resolve(memory, actor.LastCommand, actor.LastStatus, facts.ElapsedHours);
                    memory.LastProcessedResult = actor.LastCommand;
                }
                if (Waiting(memory, actor.ActiveCommand, actor.StateVersion)) return null;

                double hour = actor.LocalHour;
                bool night = SimTime.IsNight(hour);
                bool carryingFood = actor.CarryAmount > 0 && catalog.IsFood(actor.CarryKey);

                // Eating is skipped for an exhausted agent that carries no food and is not
                // starving, so it sleeps instead. Examples: hunger 0.6 with energy 0.1 sleeps;
                // hunger 0.85 with the same energy eats; at night hunger 0.4 eats.
                if (!(actor.Energy < TiredThreshold && !carryingFood && actor.Hunger < StarvingThreshold) &&
                    (actor.Hunger >= HungryThreshold || (night && actor.Hunger >= 0.35f)))
                {
                    var eat = PlanEat(facts, actor, settlement, memory);
                    // A failed eat plan falls through to sleep and the remaining priorities rather
                    // than idling.
                    if (eat != null) return eat;
                }
                // Sleeps at night while energy is below 0.95, or at any hour below TiredThreshold.
                if ((night && actor.Energy < 0.95f) || actor.Energy < TiredThreshold)
                {
                    // Non-food cargo is deposited before sleeping when the actor is in a
                    // settlement; food cargo is kept.
                    if (actor.CarryAmount > 0 && settlement != null && !catalog.IsFood(actor.CarryKey) &&
                        !memory.IsBlocked(Option("deposit", ""), facts.ElapsedHours))
                        return Issue(memory, actor.Id, "deposit", "", actor.CarryAmount, "sleep/store_carry", actor.StateVersion);
                    if (!memory.IsBlocked(Option("sleep", ""), facts.ElapsedHours))
                        return Issue(memory, actor.Id, "sleep", "", 0, "sleep", actor.StateVersion);
                }
                // Only actors outside every settlement continue a journey; the leader and
                // followers get different goal labels.
                if (actor.Traveling && settlement == null && !memory.IsBlocked(Option("travel", ""), facts.ElapsedHours))
                    return Issue(memory, actor.Id, "travel", "", 0,
                        actor.TravelLeader ? "travel/leg" : "travel/follow", actor.StateVersion);

                bool workHour = SimTime.IsWorkHour(hour);
                // Jobless adults who can work still plan work here, under the "helper" goal label
                // in PlanWork.
                if (actor.CanWork && settlement != null && workHour)
                {
                    var marketWork = MarketWork(facts, actor, settlement, memory);
                    if (marketWork != null) return marketWork;
                    var work = PlanWork(facts, actor, settlement, memory);
                    if (work != null) return work;
                }

                // Leisure always ends with a wander intent unless wandering is blocked, in which
                // case nothing is issued.
                return Leisure(facts, actor, settlement, memory);
            }
        }

        /// <summary>
        /// Off-duty behaviour, in order: store any cargo, help a nearby player construction site,
        /// socialise with the nearest eligible resident, or wander.
        /// </summary>
        private IntentMessage Leisure(FactsMessage facts, ActorFact actor, SettlementFact settlement, BrainMemory memory)
        {
            if (actor.CarryAmount > 0 && settlement != null && !memory.IsBlocked(Option("deposit", ""), facts.ElapsedHours))
                return Issue(memory, actor.Id, "deposit", "", actor.CarryAmount, "leisure/store_carry", actor.StateVersion);

            // Only workers whose social need is low (gauge at most 0.5) volunteer for player
            // sites.
            if (actor.CanWork && settlement != null && actor.Social <= 0.5f)
            {
                var helpPlayerBuild = PlanHelpPlayerSite(facts, actor, settlement, memory);
                if (helpPlayerBuild != null) return helpPlayerBuild;
            }

            // Children play/learn with everyone, including other children; every adult may seek
            // a partner.
            bool canSeek = actor.Social > 0.5f || (actor.PartnerId == Guid.Empty && !actor.IsChild);
            // A target must be awake, idle or already conversing, neither hungry nor tired, within
            // SocialSearchRadius, and itself receptive. The nearest wins, ties by id.
            var target = settlement == null ? null : settlement.Residents
                .Where(r => r.Id != actor.Id && !r.Sleeping && (!r.Busy || r.Conversing) &&
                            r.Hunger < HungryThreshold && r.Energy >= TiredThreshold &&
                            // Only the listener requires a high-social send. An already-busy
                            // partner can reply even if its social gauge has fallen below 0.5.
                            (r.Conversing || r.Social > 0.5f || (!r.IsChild && r.PartnerId == Guid.Empty)) &&
                            Vec3.Distance(actor.Position, r.Position) <= SocialSearchRadius)
                .OrderBy(r => Vec3.Distance(actor.Position, r.Position)).ThenBy(r => r.Id)
                .FirstOrDefault();
            string targetId = target == null ? "" : target.Id.ToString("N");
            // Goal labels distinguish children at play, joining a conversation, seeking a partner
            // and time with a partner.
            if (target != null && canSeek && !memory.IsBlocked(Option("socialize", targetId), facts.ElapsedHours))
                return Issue(memory, actor.Id, "socialize", targetId, 0,
                    actor.IsChild ? "leisure/play_learn" : (target.Conversing ? "social/conversation" :
                        actor.PartnerId == Guid.Empty ? "social/find_partner" : "social/partner"), actor.StateVersion);
            if (memory.IsBlocked(Option("wander", ""), facts.ElapsedHours)) return null;
            return Issue(memory, actor.Id, "wander", "", 0,
                settlement == null ? "wander/migrate" : "leisure/stroll", actor.StateVersion);
        }

        /// <summary>
        /// Lets a resident volunteer on a player construction site. The settlement's strategy must
        /// accept foreign builds, and the resident must be a suitable, fed and rested helper among
        /// the nearest free recruits. Only stock left over after the settlement's own unfinished
        /// buildings are covered counts toward the site. Returns null if no site qualifies.
        /// </summary>
        private IntentMessage PlanHelpPlayerSite(FactsMessage facts, ActorFact actor, SettlementFact settlement, BrainMemory memory)
        {
            // Player construction is polite free labour, distinct from clan-owned chores.
            if (settlement.PlayerSites.Count == 0 || !catalog.Strategy(settlement.StrategyId).AcceptsForeignBuilds) return null;
            if (!SuitablePlayerHelper(actor.JobId) || actor.Hunger >= HungryThreshold || actor.Energy < TiredThreshold) return null;
            // Surplus starts as a case-insensitive copy of stock; the settlement's own remaining
            // blueprint costs are then subtracted.
            var surplus = new Dictionary<string, int>(settlement.Stock, StringComparer.OrdinalIgnoreCase);
            foreach (var b in settlement.Buildings)
            {
                BlueprintDef ownPlan;
                if (b.Completed || !catalog.Blueprints.TryGetValue(b.WorksiteId, out ownPlan)) continue;
                for (int i = 0; i < ownPlan.Costs.Count; i++)
                {
                    // Deliveries beyond the recorded list count as zero, so the whole cost is
                    // still owed.
                    int deliveredAmount = i < b.Delivered.Count ? b.Delivered[i] : 0;
                    int remaining = ownPlan.Costs[i].Amount - deliveredAmount;
                    // Example: 10 of a matching resource and an own building still needing 6 leave
                    // a surplus of 4. Keys are copied to a list first because the loop writes back
                    // into the dictionary.
                    foreach (var key in surplus.Keys.Where(k => catalog.Matches(ownPlan.Costs[i], k)).ToList())
                    {
                        if (remaining <= 0) break;
                        int amount = Math.Min(remaining, surplus[key]);
                        surplus[key] -= amount;
                        remaining -= amount;
                    }
                }
            }
            // Sites are considered nearest first, so the actor helps the closest one it qualifies
            // for.
            foreach (var site in settlement.PlayerSites.OrderBy(p => Vec3.Distance(p.Position, actor.Position)))
            {
                if (Vec3.Distance(site.Position, actor.Position) > PlayerHelpRadius) continue;
                // Helpers already on the site count against MaxPlayerSiteHelpers.
                int workers = settlement.Residents.Count(r => r.Task == "construct" && r.SiteId == site.Id);
                if (workers >= MaxPlayerSiteHelpers) continue;
                // The actor must be among the nearest suitable free residents; this keeps several
                // residents deciding in the same tick from all picking the same site.
                var recruits = settlement.Residents.Where(r => r.CanWork && !r.Sleeping && !r.Busy &&
                    SuitablePlayerHelper(r.JobId) && r.Hunger < HungryThreshold &&
                    r.Energy >= TiredThreshold && r.Social <= 0.5f && r.CarryAmount == 0 &&
                    Vec3.Distance(site.Position, r.Position) <= PlayerHelpRadius)
                    .OrderBy(r => Vec3.Distance(site.Position, r.Position)).ThenBy(r => r.Id).Take(MaxPlayerSiteHelpers - workers);
                if (!recruits.Any(r => r.Id == actor.Id)) continue;
                BlueprintDef plan;
                if (!catalog.Blueprints.TryGetValue(site.WorksiteId, out plan)) continue;
                // Every tool the plan lists must be in stock in at least max(1, amount) units,
                // summed across matching keys.
                if (plan.Tools.Any(t => settlement.Stock.Where(x => catalog.Matches(t, x.Key)).Sum(x => x.Value) < Math.Max(1, t.Amount))) continue;
                // Help is only useful if some cost is still undelivered and the surplus holds a
                // matching resource.
                var need = plan.Costs.Select((c, i) => new { Cost = c, Index = i })
                    .FirstOrDefault(x => x.Cost.Amount > (x.Index < site.Delivered.Count ? site.Delivered[x.Index] : 0)
                        && surplus.Any(e => e.Value > 0 && catalog.Matches(x.Cost, e.Key)));
                if (need == null) continue;
                // The target uses Guid.ToString() ("D" format), unlike most other targets in this
                // class, which use "N".
                string target = site.Id.ToString();
                if (!memory.IsBlocked(Option("construct", target), facts.ElapsedHours))
                    return Issue(memory, actor.Id, "construct", target, 0, "help/player_site", actor.StateVersion);
            }
            return null;
        }

        /// <summary>
        /// Jobless residents, builders and haulers may help; the job comparison ignores case.
        /// </summary>
        internal static bool SuitablePlayerHelper(string jobId)
        {
            return jobId.Length == 0 || string.Equals(jobId, "builder", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(jobId, "hauler", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Eat domain built once and cached under "eat". It is rebuilt through GetOrAdd if the
        /// cache is cleared. Its goal is the fed flag; starting facts come from PlanEat.
        /// </summary>
        private GoapDomain EatDomain
        {
            get
            {
                return domains.GetOrAdd("eat", _ =>
                {
                    var facts = new[]
                    {
                        new FactDefinition("carry_food", FactKind.Flag, 0, 1),
                        new FactDefinition("carry_other", FactKind.Flag, 0, 1),
                        new FactDefinition("stock_food", FactKind.Count, 0, 1),
                        new FactDefinition("wild_food", FactKind.Flag, 0, 1),
                        new FactDefinition("has_storage", FactKind.Flag, 0, 1),
                        new FactDefinition("fed", FactKind.Flag, 0, 1),
                    };
                    // Action costs are 1 for eating carried food, 2 each for storing non-food and
                    // withdrawing food, and 6 for foraging. Withdraw and forage both require empty
                    // hands, so non-food cargo must be stored first.
                    var actions = new[]
                    {
                        new ActionDefinition("eat_carried", "eat", "", 1, 1,
                            new[] { new FactCondition("carry_food", Comparison.Equal, 1) },
                            new[] { new FactEffect("fed", EffectKind.Set, 1), new FactEffect("carry_food", EffectKind.Set, 0) }),
                        new ActionDefinition("store_carry", "deposit", "", 0, 2,
                            new[] { new FactCondition("carry_other", Comparison.Equal, 1), new FactCondition("has_storage", Comparison.Equal, 1) },
                            new[] { new FactEffect("carry_other", EffectKind.Set, 0) }),
                        new ActionDefinition("withdraw_food", "withdraw", "food", 1, 2,
                            new[] { new FactCondition("stock_food", Comparison.AtLeast, 1), new FactCondition("carry_food", Comparison.Equal, 0), new FactCondition("carry_other", Comparison.Equal, 0) },
                            new[] { new FactEffect("carry_food", EffectKind.Set, 1), new FactEffect("stock_food", EffectKind.Add, -1) }),
                        new ActionDefinition("forage_food", "gather", "food", 1, 6,
                            new[] { new FactCondition("wild_food", Comparison.Equal, 1), new FactCondition("carry_food", Comparison.Equal, 0), new FactCondition("carry_other", Comparison.Equal, 0) },
                            new[] { new FactEffect("carry_food", EffectKind.Set, 1) }),
                    };
                    return new GoapDomain("resident-eat-1", facts, actions,
                        new GoalDefinition("fed", new[] { new FactCondition("fed", Comparison.Equal, 1) }));
                });
            }
        }

        /// <summary>
        /// Builds the eat planner's start state from the actor and settlement. Any option currently
        /// blocked is set to 0 so the planner routes around it. Example: a blocked food withdrawal
        /// sets stock_food to 0, leaving only foraging, and only for a resident who can work.
        /// </summary>
        private IntentMessage PlanEat(FactsMessage facts, ActorFact actor, SettlementFact settlement, BrainMemory memory)
        {
            bool carryFood = actor.CarryAmount > 0 && catalog.IsFood(actor.CarryKey);
            bool carryOther = actor.CarryAmount > 0 && !carryFood;
            bool storage = settlement != null && !memory.IsBlocked(Option("deposit", ""), facts.ElapsedHours);
            // stock_food is just 0 or 1, reporting whether any food resource is stocked, not how
            // much.
            int stock = settlement == null || memory.IsBlocked(Option("withdraw", "food"), facts.ElapsedHours) ? 0 :
                settlement.Stock.Any(s => s.Value > 0 && catalog.IsFood(s.Key)) ? 1 : 0;
            var values = new Dictionary<string, int>
            {
                ["carry_food"] = carryFood ? 1 : 0,
                ["carry_other"] = carryOther ? 1 : 0,
                ["stock_food"] = stock,
                ["wild_food"] = actor.CanWork && !memory.IsBlocked(Option("gather", "food"), facts.ElapsedHours) ? 1 : 0,
                ["has_storage"] = storage ? 1 : 0,
                ["fed"] = 0,
            };
            return RunPlan(EatDomain, values, actor, memory, "eat");
        }

        /// <summary>
        /// Searches the domain from the given state and issues only the plan's first action. The
        /// whole route is appended to the goal, e.g. "eat:withdraw_food&gt;eat_carried". The
        /// actor's state version is attached so the command can use Waiting's unprocessed hold.
        /// </summary>
        private IntentMessage RunPlan(GoapDomain domain, Dictionary<string, int> values, ActorFact actor, BrainMemory memory, string goal)
        {
            long start = Stopwatch.GetTimestamp();
            var result = GoapPlanner.Search(domain, domain.CreateState(values), budget, CancellationToken.None);
            Metrics.Plan(result, Stopwatch.GetTimestamp() - start);
            // No plan within the budget, or an already-satisfied goal, yields null so the caller
            // falls through.
            if (result.Status != PlanStatus.Found || result.Actions.Count == 0) return null;
            var first = result.Actions[0];
            string route = string.Join(">", result.Actions.Select(a => a.Id));
            return Issue(memory, actor.Id, first.ExecutorKey, first.TargetId, first.Amount, goal + ":" + route, actor.StateVersion);
        }

        /// <summary>
        /// Builds the resident's work options from settlement demand: construction for builders,
        /// production recipes for the job, and cheapest gathering needs. It then plans
        /// deposit/gather/produce steps with a GOAP domain cached by the option set. Returns null
        /// when nothing is possible and the resident carries nothing.
        /// </summary>
        private IntentMessage PlanWork(FactsMessage facts, ActorFact actor, SettlementFact settlement, BrainMemory memory)
        {
            // Residents consume the same compact authored demand as the strategy authority. That
            // prevents a role-shaped bootstrap vector from directing spare adult work after a
            // strategy replaces it and starving the mechanism that remains responsible for jobs.
            var evaluator = new SettlementEvaluator(catalog, settlement, facts.ResidentsPerExtraWorker);
            var demand = evaluator.Demand;
            var gatherKeys = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var gatherPurpose = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Adds a gather need only for short and harvestable resources, keeping the lowest
            // cost. Example: adding a key at 3 then at 2.5 keeps 2.5, and a later 4 is ignored.
            // The purpose travels with the cost that won.
            void AddGather(string resourceKey, double cost, string purpose = "")
            {
                // Several authored paths may want the same local shortage. Keep the cheapest
                // route, preserving its construction/equipment purpose for this decision frame.
                if (!demand.IsShort(resourceKey) || !CanHarvest(resourceKey, settlement)) return;
                double current;
                if (gatherKeys.TryGetValue(resourceKey, out current) && current <= cost) return;
                gatherKeys[resourceKey] = cost; gatherPurpose[resourceKey] = purpose;
            }
            var options = new List<WorkOption>();

            string job = actor.JobId;
            // Builder by id, or any job whose definition can construct; TryGetValue fails
            // harmlessly for an empty or unknown job.
            if (string.Equals(job, "builder", StringComparison.OrdinalIgnoreCase) ||
                (catalog.Jobs.TryGetValue(job, out var jobDefinition) && jobDefinition.CanConstruct))
            {
                // A player's foundation is higher-priority labour than housekeeping. Source-less:
                // if no surplus exists yet, the fallback production behaviour provides material.
                bool ownSiteUnavailable = false;
                // Unfinished sites are visited most advanced first.
                foreach (var site in settlement.Buildings.Where(b => !b.Completed).OrderByDescending(b => b.Progress))
                {
                    BlueprintDef blueprint;
                    if (!catalog.Blueprints.TryGetValue(site.WorksiteId, out blueprint)) continue;
                    // True when some cost still has remaining need and matching stored material.
                    bool ownMaterialAvailable = blueprint.Costs.Where((cost, index) => evaluator.StoredMatching(cost) > 0 &&
                        SettlementEvaluator.RemainingCost(site, blueprint, index) > 0).Any();
                    if (ownMaterialAvailable)
                    {
                        // The same footprint is then cooperatively constructed by its workers.
                        if (!options.Any(o => o.Kind == "construct"))
                            options.Add(new WorkOption { Id = "construct", Kind = "construct", Target = site.Id.ToString("N"), Cost = 1, Produces = true });
                        continue;
                    }
                    // Only the first site without material contributes its shopping list; later
                    // material-less sites are ignored.
                    if (ownSiteUnavailable) continue;
                    ownSiteUnavailable = true;
                    // Construction is the one urgent civic job: once a preferred site is selected
                    // (including blueprint fallback), its authored shopping list has priority over
                    // optional leisure or recipes.
                    foreach (var cost in blueprint.Costs)
                        foreach (var source in RawSources(cost, 2))
                            AddGather(source, 3, site.WorksiteId);
                }
            }

            foreach (var recipe in catalog.RecipesForJob(job))
            {
                if (recipe.IsHarvest)
                {
                    foreach (string output in recipe.Outputs)
                        // Civic shortages harvest first; size alone no longer starves food or supply.
                        AddGather(output, OrderedCost(settlement, output, 2.5));
                    continue;
                }
                // Production recipes need a completed worksite of their kind and a demand that
                // wants them.
                if (!recipe.IsConsume || !recipe.WorksiteKinds.Any(k => evaluator.Completed(k) > 0) || !demand.Wants(recipe)) continue;
                // Pick only possible jobs. A blocked preferred worksite must not starve the
                // producer's equally valid alternate recipe.
                bool possible = recipe.Inputs.All(i => evaluator.StoredMatching(i) >= i.Amount) &&
                    recipe.Tools.All(t => evaluator.StoredMatching(t) >= t.Amount);
                // The fastest completed worksite sets the duration factor; with none the factor is
                // 1.
                double durationFactor = settlement.Buildings
                    .Where(b => b.Completed && recipe.WorksiteKinds.Contains(b.WorksiteId, StringComparer.OrdinalIgnoreCase) &&
                        catalog.Worksites.ContainsKey(b.WorksiteId))
                    .Select(b => catalog.Effect(catalog.Worksites[b.WorksiteId], b.Modifiers).DurationFactor)
                    .DefaultIfEmpty(1).Min();
                if (possible)
                {
                    // Example: an ordered output halves the base cost 2 to 1, and a duration
                    // factor of 0.8 makes the option cost 0.8.
                    options.Add(new WorkOption { Id = "produce_" + recipe.Id, Kind = "produce", Target = recipe.Id,
                        Cost = OrderedCost(settlement, recipe.Outputs.FirstOrDefault() ?? "", 2) * durationFactor, Produces = true });
                    continue;
                }
                // Missing inputs become gathering needs instead of hiding the recipe.
                foreach (var input in recipe.Inputs.Where(i => evaluator.StoredMatching(i) < i.Amount))
                    foreach (string source in RawSources(input, 1))
                        AddGather(source, 4, "make_" + recipe.Id);
            }

            // Fallback only when nothing else was found: a food shortage is gathered at cost 3,
            // and the material for any unfinished site at cost 5.
            if (options.Count == 0 && gatherKeys.Count == 0)
            {
                if (demand.FoodShortage > 0) AddGather("food", 3);
                // A free worker does not leave construction waiting for a scheduled builders gang.
                // If part of a visibly incomplete foundation still needs material, gather one of
                // its still-needed inputs.
                foreach (var site in settlement.Buildings.Where(b => !b.Completed))
                {
                    BlueprintDef blueprint;
                    if (!catalog.Blueprints.TryGetValue(site.WorksiteId, out blueprint)) continue;
                    foreach (var cost in blueprint.Costs)
                        foreach (var source in RawSources(cost, 2)) AddGather(source, 5, site.WorksiteId);
                }
            }
            // Gather needs become options whose ids encode resource and purpose, skipping blocked
            // gathers.
            foreach (var gather in gatherKeys)
                if (!memory.IsBlocked(Option("gather", gather.Key), facts.ElapsedHours))
                {
                    string purpose;
                    options.Add(new WorkOption { Id = PlanIds.Gather(gather.Key, gatherPurpose.TryGetValue(gather.Key, out purpose) ? purpose : ""), Kind = "gather", Target = gather.Key, Cost = gather.Value });
                }
            // Removes every blocked option, including construct and produce choices added earlier.
            options.RemoveAll(o => memory.IsBlocked(Option(o.Kind, o.Target), facts.ElapsedHours));
            // Carried cargo alone is still worth a plan, because the deposit action can satisfy
            // the goal.
            if (options.Count == 0 && actor.CarryAmount == 0) return null;

            // The key lists each option's id, target and cost to one decimal in invariant culture,
            // so identical option sets share one domain.
            string key = "work|" + string.Join("|", options.Select(o => o.Id + ">" + o.Target + "@" + o.Cost.ToString("F1", CultureInfo.InvariantCulture)));
            // Clearing also drops the cached eat domain, which EatDomain rebuilds on its next use.
            if (domains.Count > 4096) domains.Clear();
            var domain = domains.GetOrAdd(key, _ =>
            {
                var factDefinitions = new List<FactDefinition>
                {
                    new FactDefinition("carry", FactKind.Flag, 0, 1),
                    new FactDefinition("contributed", FactKind.Flag, 0, 1),
                };
                // Deposit turns carried goods into a contribution. Gathering sets carry, so a
                // gather plan runs gather then deposit. Produce and construct options set
                // contributed directly.
                var actions = new List<ActionDefinition>
                {
                    new ActionDefinition("deposit", "deposit", "", 0, 1,
                        new[] { new FactCondition("carry", Comparison.Equal, 1) },
                        new[] { new FactEffect("carry", EffectKind.Set, 0), new FactEffect("contributed", EffectKind.Set, 1) }),
                };
                foreach (var option in options)
                    actions.Add(new ActionDefinition(option.Id, option.Kind, option.Target, option.Amount, option.Cost,
                        new[] { new FactCondition("carry", Comparison.Equal, 0) },
                        option.Produces ? new[] { new FactEffect("contributed", EffectKind.Set, 1) } : new[] { new FactEffect("carry", EffectKind.Set, 1) }));
                return new GoapDomain("resident-work-" + Math.Abs(key.GetHashCode()).ToString(CultureInfo.InvariantCulture),
                    factDefinitions, actions, new GoalDefinition("contributed", new[] { new FactCondition("contributed", Comparison.Equal, 1) }));
            });
            // Only the carry flag varies per actor; contributed always starts unmet.
            var values = new Dictionary<string, int> { ["carry"] = actor.CarryAmount > 0 ? 1 : 0, ["contributed"] = 0 };
            return RunPlan(domain, values, actor, memory, "work:" + (job.Length > 0 ? job : "helper"));
        }

        /// <summary>
        /// Halves the base cost when the settlement has a positive order for the resource, or for
        /// "food" when the resource is food. Example: base 2 with such an order gives 1.
        /// </summary>
        private double OrderedCost(SettlementFact settlement, string resourceKey, double baseCost)
        {
            // Work first satisfies the settlement's named need. A food order also covers every
            // food resource.
            int ordered, foodOrdered;
            return (settlement.Orders.TryGetValue(resourceKey, out ordered) && ordered > 0) ||
                   (catalog.IsFood(resourceKey) && settlement.Orders.TryGetValue("food", out foodOrdered) && foodOrdered > 0)
                ? baseCost * 0.5 : baseCost;
        }

        /// <summary>
        /// Collects harvestable resource keys that ultimately supply the selector. Consume recipes
        /// recurse into their inputs while depth remains. Example with depth 2: a consume recipe's
        /// inputs are explored at depth 1, their producers' inputs at depth 0, and at depth 0 only
        /// harvest outputs are added.
        /// </summary>
        private IEnumerable<string> RawSources(ResourceSelector selector, int depth)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Expand(ResourceSelector s, int d)
            {
                foreach (var recipe in catalog.Recipes)
                    if (recipe.Outputs.Any(o => catalog.Matches(s, o)))
                    {
                        if (recipe.IsHarvest)
                            foreach (var output in recipe.Outputs.Where(o => catalog.Matches(s, o))) result.Add(output);
                        else if (recipe.IsConsume && d > 0)
                            foreach (var input in recipe.Inputs) Expand(input, d - 1);
                    }
            }
            Expand(selector, depth);
            return result;
        }

        /// <summary>
        /// True if some harvest recipe yields the resource ("food" matches any food output) at a
        /// worksite kind that is unknown, wild, or provided by a completed building here.
        /// </summary>
        private bool CanHarvest(string resourceKey, SettlementFact settlement)
        {
            foreach (var recipe in catalog.Recipes.Where(r => r.IsHarvest))
            {
                bool outputMatches = string.Equals(resourceKey, "food", StringComparison.OrdinalIgnoreCase) ? recipe.Outputs.Any(catalog.IsFood) :
                    recipe.Outputs.Any(o => string.Equals(o, resourceKey, StringComparison.OrdinalIgnoreCase));
                if (!outputMatches) continue;
                foreach (var kind in recipe.WorksiteKinds)
                {
                    WorksiteDef def;
                    // && binds tighter than ||, so this accepts kinds missing from the catalog, or
                    // kinds that are neither settlement buildings nor attached children of another
                    // worksite.
                    if (!catalog.Worksites.TryGetValue(kind, out def) || !def.IsSettlementBuilding && !IsAttached(kind))
                        return true;
                    if (settlement.Buildings.Any(b => b.Completed && Provides(b.WorksiteId, kind))) return true;
                }
            }
            return false;
        }

        // A worksite is not useful merely because the authored fact is configured. An empty hut,
        // camp or field produces nothing and its role must remain visibly unstaffed for GOAP.
        private IntentMessage ProducerWorksiteIntent(string resourceKey, SettlementEvaluator evaluator, BrainMemory memory,
            string goal, Func<string, string, bool> blocked)
        {
            var settlement = evaluator.Settlement;
            // Respects the same limit of unfinished buildings per builder as other placements.
            if (settlement.Buildings.Count(b => !b.Completed) >= Math.Max(1, evaluator.RoleCount("builder")))
                return null;
            // SupplySite returns "" when a providing building is already under construction, and
            // null when nothing needs building; both issue nothing.
            string site = SupplySite(new ResourceSelector { Key = resourceKey, Amount = 1 }, evaluator, 4);
            if (string.IsNullOrEmpty(site) || blocked("place_building", site)) return null;
            return Issue(memory, settlement.Id, "place_building", site, 0, goal + ">" + site);
        }

        /// <summary>
        /// Staffs the deepest missing worker in the chain producing the resource. With no free
        /// worker, it releases surplus from another policy role instead.
        /// </summary>
        private IntentMessage ChainWorkerIntent(string resourceKey, SettlementEvaluator evaluator, BrainMemory memory,
            string goal, Func<string, string, bool> blocked)
        {
            var settlement = evaluator.Settlement;
            var selector = new ResourceSelector { Key = resourceKey, Amount = 1 };
            // Inputs are explored first, so a missing upstream worker is returned before this
            // recipe's own worker.
            string job = UnstaffedJob(selector, evaluator, 4, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            if (job == null || blocked("assign_job", job)) return null;
            bool freeResident = settlement.Residents.Any(r => r.CanWork && r.JobId.Length == 0);
            if (!freeResident) return ReleaseSurplusIntent(job, evaluator, memory, goal, blocked);
            return Issue(memory, settlement.Id, "assign_job", job, 0, goal + ">" + job);
        }

        /// <summary>
        /// Two passes. First, automatic modifiers for completed buildings once enough adults live
        /// here and the cost reserve is held. Then, with no unfinished buildings, upgrades of
        /// completed worksites to their authored UpgradeTo blueprint. The first affordable,
        /// unblocked candidate is issued.
        /// </summary>
        private IntentMessage UpgradeIntent(FactsMessage facts, SettlementEvaluator evaluator, BrainMemory memory)
        {
            var settlement = evaluator.Settlement;
            int adults = settlement.Residents.Count(r => !r.IsChild);
            // A cost is reserved when stored matching stock reaches ceil(amount × factor); amount
            // 10 with factor 1.5 needs 15.
            Func<IEnumerable<ResourceSelector>, double, bool> reserved = (costs, factor) =>
                costs.All(c => evaluator.StoredMatching(c) >= Math.Ceiling(c.Amount * factor));

            foreach (var building in settlement.Buildings.Where(b => b.Completed))
            {
                WorksiteDef def;
                if (!catalog.Worksites.TryGetValue(building.WorksiteId, out def)) continue;
                foreach (var modifier in catalog.Modifiers.Values)
                {
                    // Skips modifiers without an auto-residents threshold, below it, not
                    // applicable to this worksite, or already applied to the building.
                    if (modifier.AutoMinResidents <= 0 || adults < modifier.AutoMinResidents ||
                        !modifier.AppliesTo(def) ||
                        building.Modifiers.Contains(modifier.Id, StringComparer.OrdinalIgnoreCase)) continue;
                    // The selection pairs the building id ("D" format) with the modifier id, so a
                    // failure blocks only that pairing.
                    string selection = building.Id.ToString("D") + ">" + modifier.Id;
                    if (!reserved(modifier.Cost, modifier.AutoReserveFactor) ||
                        memory.IsBlocked(Option("upgrade", selection), facts.ElapsedHours)) continue;
                    return Issue(memory, settlement.Id, "upgrade", selection, 0, "upgrade>" + modifier.Id);
                }
            }
            int wanted = evaluator.Strategy.UpgradeVariantsAtResidents;
            // Variant upgrades wait for the strategy's adult threshold and for every building to
            // be finished.
            if (wanted <= 0 || adults < wanted || settlement.Buildings.Any(b => !b.Completed)) return null;
            foreach (var building in settlement.Buildings.Where(b => b.Completed))
            {
                WorksiteDef def;
                if (!catalog.Worksites.TryGetValue(building.WorksiteId, out def) || def.UpgradeTo.Length == 0) continue;
                BlueprintDef target;
                if (!catalog.Blueprints.TryGetValue(def.UpgradeTo, out target) || !reserved(target.Costs, 1)) continue;
                string selection = building.Id.ToString("D") + ">" + def.UpgradeTo;
                if (memory.IsBlocked(Option("upgrade", selection), facts.ElapsedHours)) continue;
                return Issue(memory, settlement.Id, "upgrade", selection, 0, "upgrade>" + def.UpgradeTo);
            }
            return null;
        }

        /// <summary>
        /// Assigns the strategy's resident job to a free worker whenever the job exists in the
        /// catalog and the option is not blocked.
        /// </summary>
        private IntentMessage ResidentJobIntent(SettlementEvaluator evaluator, BrainMemory memory, FactsMessage facts)
        {
            string job = evaluator.Strategy.ResidentJobId;
            var settlement = evaluator.Settlement;
            if (job.Length == 0 || !catalog.Jobs.ContainsKey(job) ||
                !settlement.Residents.Any(r => r.CanWork && r.JobId.Length == 0) ||
                memory.IsBlocked(Option("assign_job", job), facts.ElapsedHours)) return null;
            return Issue(memory, settlement.Id, "assign_job", job, 0, "resident_job>" + job);
        }

        /// <summary>
        /// Decides whether a worksite may be built under the strategy's tier cap. Unknown worksites
        /// are always allowed. Variants need a finite cap and a tier within it. A base worksite
        /// within the cap is allowed. Above the cap, a base worksite stays allowed only while no
        /// other buildable family member is.
        /// </summary>
        private bool Allowed(string worksiteId, StrategyDef strategy)
        {
            WorksiteDef definition;
            if (!catalog.Worksites.TryGetValue(worksiteId, out definition)) return true;
            if (definition.VariantOf.Length > 0) return strategy.MaxBuildingTier != int.MaxValue && definition.Tier <= strategy.MaxBuildingTier;
            if (definition.Tier <= strategy.MaxBuildingTier) return true;
            // Above the tier cap, a worksite stays allowed only while no other family member is.
            return !catalog.Family(worksiteId).Any(f => !string.Equals(f, worksiteId, StringComparison.OrdinalIgnoreCase) &&
                catalog.Blueprints.ContainsKey(f) && Allowed(f, strategy));
        }

        /// <summary>
        /// Highest-tier allowed family member with a blueprint; null when none is allowed.
        /// </summary>
        private string PreferredVariant(string worksiteId, StrategyDef strategy)
        {
            return catalog.Family(worksiteId).Where(f => catalog.Blueprints.ContainsKey(f) && Allowed(f, strategy))
                .OrderByDescending(f => catalog.Tier(f)).FirstOrDefault();
        }

        // Evict a surplus worker to create a specialist's vacancy. Only roles with a policy and
        // above their desired count are released.
        private IntentMessage ReleaseSurplusIntent(string wantedJob, SettlementEvaluator evaluator,
            BrainMemory memory, string goal, Func<string, string, bool> blocked)
        {
            // Releases one worker from the first role (in resident order) that has a policy,
            // differs from the wanted job, is not blocked, and exceeds its normal desired count.
            var settlement = evaluator.Settlement;
            foreach (var role in settlement.Residents.Where(r => r.CanWork && r.JobId.Length > 0)
                .Select(r => r.JobId).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (string.Equals(role, wantedJob, StringComparison.OrdinalIgnoreCase) ||
                    blocked("release_job", role)) continue;
                if (!evaluator.Strategy.RolePolicies.Any(p => string.Equals(p.Role, role, StringComparison.OrdinalIgnoreCase))) continue;
                if (evaluator.RoleCount(role) <= evaluator.DesiredRoleCount(role, false)) continue;
                return Issue(memory, settlement.Id, "release_job", role, 0, goal + ">release:" + role);
            }
            return null;
        }

        /// <summary>
        /// Depth-first search for a job whose recipe produces the selector but has no worker yet.
        /// Recipes need a wild worksite or a completed providing building. Missing inputs are
        /// searched before the recipe's own job. The visited set is shared across branches, so each
        /// recipe is examined once per call.
        /// </summary>
        private string UnstaffedJob(ResourceSelector selector, SettlementEvaluator evaluator, int depth, HashSet<string> visited)
        {
            if (depth < 0) return null;
            foreach (var recipe in catalog.Recipes.Where(r => (r.IsHarvest || r.IsConsume) && r.Outputs.Any(o => catalog.Matches(selector, o))))
            {
                if (!visited.Add(recipe.Id)) continue; // Guard authored producer/consumer cycles.
                // Wild means the worksite kind is unknown, or neither a settlement building nor
                // attached to another worksite.
                bool wild = recipe.IsHarvest && recipe.WorksiteKinds.Any(k => {
                    WorksiteDef d; return !catalog.Worksites.TryGetValue(k, out d) || !d.IsSettlementBuilding && !IsAttached(k); });
                // A producer with no usable facility cannot be satisfied by inventing a worker.
                if (!wild && !recipe.WorksiteKinds.Any(k => CompletedProviding(evaluator, k) > 0)) continue;
                foreach (var input in recipe.Inputs.Where(i => evaluator.StoredMatching(i) < i.Amount))
                {
                    string inner = UnstaffedJob(input, evaluator, depth - 1, visited);
                    if (inner != null) return inner;
                }
                // Returns the recipe's job only if no one holds it and the catalog defines it.
                if (recipe.WorkerJobId.Length > 0 && evaluator.RoleCount(recipe.WorkerJobId) == 0 &&
                    catalog.Jobs.ContainsKey(recipe.WorkerJobId)) return recipe.WorkerJobId;
            }
            return null;
        }

        /// <summary>
        /// Returns the blueprint itself when every cost is obtainable. At the first unobtainable
        /// cost it returns that cost's supply site, or null when the depth is exhausted, no site is
        /// found, or the site is the wanted building itself. Example: a building whose second cost
        /// needs an unbuilt producer returns that producer's site.
        /// </summary>
        private string BuildableWorksite(string wanted, SettlementEvaluator evaluator, int depth)
        {
            BlueprintDef plan;
            if (!catalog.Blueprints.TryGetValue(wanted, out plan)) return null;
            foreach (var cost in plan.Costs)
            {
                if (Obtainable(cost, evaluator, 3)) continue;
                if (depth <= 0) return null;
                string supply = SupplySite(cost, evaluator, depth - 1);
                return !string.IsNullOrEmpty(supply) && !string.Equals(supply, wanted, StringComparison.OrdinalIgnoreCase) ? supply : null;
            }
            return wanted; // Already constructible.
        }

        /// <summary>
        /// True if enough matching stock is stored, the resource is harvestable here, or a consume
        /// recipe with a completed worksite has obtainable inputs, recursing up to depth levels.
        /// </summary>
        private bool Obtainable(ResourceSelector selector, SettlementEvaluator evaluator, int depth)
        {
            if (evaluator.StoredMatching(selector) >= selector.Amount) return true;
            var settlement = evaluator.Settlement;
            foreach (var recipe in catalog.Recipes.Where(r => r.Outputs.Any(o => catalog.Matches(selector, o))))
            {
                if (recipe.IsHarvest && recipe.Outputs.Any(o => catalog.Matches(selector, o) && CanHarvest(o, settlement))) return true;
                if (recipe.IsConsume && depth > 0 && recipe.WorksiteKinds.Any(k => evaluator.Completed(k) > 0) &&
                    recipe.Inputs.All(i => Obtainable(i, evaluator, depth - 1))) return true;
            }
            return false;
        }

        /// <summary>
        /// True when any worksite lists this one as a child; such children count as built within
        /// their parent.
        /// </summary>
        private bool IsAttached(string worksiteId)
        {
            return catalog.Worksites.Values.Any(w => w.ChildWorksites.Contains(worksiteId, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A building provides a kind when it is that kind or lists it as a child worksite,
        /// compared case-insensitively.
        /// </summary>
        private bool Provides(string buildingKind, string kind)
        {
            WorksiteDef definition;
            return string.Equals(buildingKind, kind, StringComparison.OrdinalIgnoreCase) ||
                   (catalog.Worksites.TryGetValue(buildingKind, out definition) && definition.ChildWorksites.Contains(kind, StringComparer.OrdinalIgnoreCase));
        }

        private int CompletedProviding(SettlementEvaluator evaluator, string kind)
        {
            return evaluator.Settlement.Buildings.Count(b => b.Completed && Provides(b.WorksiteId, kind));
        }

        private int ConstructionProviding(SettlementEvaluator evaluator, string kind)
        {
            return evaluator.Settlement.Buildings.Count(b => !b.Completed && Provides(b.WorksiteId, kind));
        }

        /// <summary>
        /// Buildable sources of a worksite kind: the kind itself if it has a blueprint and is a
        /// settlement building (or unknown), then every parent worksite with a blueprint that lists
        /// it as a child.
        /// </summary>
        private IEnumerable<string> BuildingsProviding(string kind)
        {
            WorksiteDef self;
            if (catalog.Blueprints.ContainsKey(kind) && (!catalog.Worksites.TryGetValue(kind, out self) || self.IsSettlementBuilding))
                yield return kind;
            foreach (var parent in catalog.Worksites.Values)
                if (parent.ChildWorksites.Contains(kind, StringComparer.OrdinalIgnoreCase) && catalog.Blueprints.ContainsKey(parent.Id))
                    yield return parent.Id;
        }

        /// <summary>
        /// Finds a building to place so the selector can be produced. Returns null when it is
        /// already obtainable or nothing helps, "" when a providing building is under construction,
        /// or the id of a buildable site. Existing completed producers are looked through to the
        /// supply of their inputs and tools before any new building is proposed.
        /// </summary>
        private string SupplySite(ResourceSelector selector, SettlementEvaluator evaluator, int depth, HashSet<string> visited = null)
        {
            if (depth < 0 || Obtainable(selector, evaluator, 3)) return null;
            visited = visited ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // First check for an existing upstream building, recording only its unbuilt site.
            // Returning the first unbuilt HQ/village would block a valid mine, lodge or farm.
            foreach (var recipe in catalog.Recipes.Where(r => (r.IsHarvest || r.IsConsume) && r.Outputs.Any(o => catalog.Matches(selector, o))))
            {
                if (!visited.Add(recipe.Id)) continue;
                foreach (var kind in recipe.WorksiteKinds)
                {
                    WorksiteDef definition;
                    // Wild harvest worksites need no building, so they never produce a site.
                    if (recipe.IsHarvest && catalog.Worksites.TryGetValue(kind, out definition) &&
                        !definition.IsSettlementBuilding && !IsAttached(kind)) continue;
                    // An under-construction provider stops the search with "", which callers treat
                    // as nothing to place yet.
                    if (ConstructionProviding(evaluator, kind) > 0) return "";
                    if (CompletedProviding(evaluator, kind) > 0)
                    {
                        // A completed harvest provider already covers the resource; only consume
                        // producers recurse into their inputs.
                        if (!recipe.IsConsume) continue;
                        foreach (var input in recipe.Inputs.Concat(recipe.Tools))
                        {
                            string supply = SupplySite(input, evaluator, depth - 1, visited);
                            if (supply != null) return supply;
                        }
                        continue;
                    }
                    // Only buildable providers allowed by the strategy's tier rules are tried,
                    // each resolved through BuildableWorksite.
                    foreach (string wanted in BuildingsProviding(kind).Where(b => Allowed(b, evaluator.Strategy)))
                    {
                        string site = BuildableWorksite(wanted, evaluator, depth - 1);
                        if (site != null) return site;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// One candidate work action for the planner. Produces marks options that meet the goal
        /// directly; the others set carry and need a deposit. Amount defaults to 1 for every
        /// option.
        /// </summary>
        private sealed class WorkOption
        {
            public string Id = "", Kind = "", Target = "";
            public int Amount = 1;
            public double Cost;
            public bool Produces;
        }

    }
}
