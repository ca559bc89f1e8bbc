/*
 * Steers residents travelling between settlements, ages settlement conflicts and trade ties, and
 * serves player crafting, player market trades and resident scheduler setup. Player crafting
 * filters catalog recipes down to single-participant consume recipes whose costs all resolve to
 * keys, then plans a craft at the nearest owned worksite or from the inventory. Player trades work
 * in two phases: ReservePlayerTrade changes the venue's stock or till at once and records the
 * reservation in playerTrades. CommitPlayerTrade then applies the other side, ReleasePlayerTrade
 * undoes the reserved change, and AbandonPlayerTrade only forgets the reservation. Most state
 * changes set Dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using forever.RuntimeSupport;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    public sealed partial class AgentWorld
    {
        /// <summary>
        /// Builds a tangent frame at the resident's position and picks a random wander direction in
        /// it. After the first leg, the wander is blended with the motion away from the origin
        /// settlement. The result is a point about distance away, kept at the resident's current
        /// radius and then projected onto the surface.
        /// </summary>
        Vec3 NextLeg(Resident r, TravelState travel, double distance)
        {
            var up = r.Record.Position.Normalized();
            // The reference axis switches to X when up is within about 25 degrees of Y. A cross
            // product of nearly parallel vectors is close to zero and would normalize badly.
            var side = Vec3.Cross(up, Math.Abs(up.Y) < 0.9 ? new Vec3(0, 1, 0) : new Vec3(1, 0, 0)).Normalized();
            double theta = random.NextDouble() * Math.PI * 2;
            var wander = side * Math.Cos(theta) + Vec3.Cross(up, side) * Math.Sin(theta);
            var flight = new Vec3(0, 0, 0);
            if (travel.Legs > 1 && settlementById.TryGetValue(travel.FromId, out var from))
                flight = TangentVelocity(r.Record.Position - from.Record.Center, up);
            // The 1e-3 guard avoids normalizing a near-zero flight vector. In that case the step
            // is pure wander.
            var step = flight.Length > 1e-3 ? (flight.Normalized() + wander * catalog.Emigration.Drift).Normalized() : wander;
            // Offsetting along the tangent lifts the point off the sphere. Normalizing and scaling
            // by the original length puts it back at the resident's radius before surface
            // projection.
            var arc = (r.Record.Position + step * distance).Normalized() * r.Record.Position.Length;
            return adapter.ProjectToSurface(arc);
        }

        /// <summary>
        /// Conflict levels are stored as integer tenths and only advance in whole-day steps. For
        /// example, anchor 10 and Hours 30 give 20/24 of a day, so nothing happens. At Hours 50 the
        /// gap is about 1.67 days, so the update runs and the anchor moves to 50.
        /// </summary>
        void UpdateConflicts()
        {
            // A NaN anchor or a clock that has gone backwards only re-anchors, so a negative span
            // is never applied.
            if (double.IsNaN(lastConflictHours) || Hours < lastConflictHours) { lastConflictHours = Hours; return; }
            double days = (Hours - lastConflictHours) / 24;
            if (days < 1) return; // under a day of accrued harm: no whole unit — keep the anchor, tick again
            lastConflictHours = Hours;
            // Caps the span applied in one update at 30 days, however long the gap.
            days = Math.Min(days, 30);
            var society = catalog.Society;
            // The k > i loop visits each unordered settlement pair once, and each result is
            // written to both sides.
            for (int i = 0; i < settlements.Count; i++) for (int k = i + 1; k < settlements.Count; k++)
            {
                var a = settlements[i]; var b = settlements[k];
                // Ledger keys are the other settlement's Guid in "N" format. The cleanup loop
                // below parses them back.
                var keyA = a.Record.Id.ToString("N"); var keyB = b.Record.Id.ToString("N");
                var tradeAdjacent = TradeAllied(a.Record.Id, b.Record.Id);

                DecayTradeTie(a, b, keyA, keyB, days);
                // A missing entry reads as 0. A stored 25 is passed to NextConflict as 2.5.
                a.Record.Conflicts.TryGetValue(keyB, out var current);
                int fresh = 0;
                if (!society.Friendly(a.Record.Culture, b.Record.Culture))
                {
                    // Trade-allied pairs get zero overlap whatever their distance and population.
                    double overlap = tradeAdjacent ? 0 : society.Overlap(Vec3.Distance(a.Record.Center, b.Record.Center), options.SettlementRadius, a.Residents.Count, b.Residents.Count);
                    // Friendly cultures keep fresh at 0, so any stored conflict between them is
                    // removed below.
                    fresh = (int)Math.Round(society.NextConflict(current / 10d, overlap, days) * 10);
                }
                // Skips writing only when the value is unchanged and b's mirror entry exists
                // exactly when fresh is positive. The alliance report still runs either way.
                if (fresh == current && b.Record.Conflicts.ContainsKey(keyA) == fresh > 0)
                {
                    ReportAlliance(a, b, tradeAdjacent);
                    continue;
                }
                if (fresh > 0) { a.Record.Conflicts[keyB] = fresh; b.Record.Conflicts[keyA] = fresh; }
                else { a.Record.Conflicts.Remove(keyB); b.Record.Conflicts.Remove(keyA); }
                // Logs only when the level crosses the refuse threshold, in tenths. With
                // RefuseAbove 3, a move from 28 to 31 logs but 31 to 35 does not.
                if ((current < society.Diplomacy.RefuseAbove * 10) != (fresh < society.Diplomacy.RefuseAbove * 10))
                    Diagnostics?.Invoke($"[GOAP] conflict {a.Record.Name} <> {b.Record.Name}: {fresh / 10d:0.0}");
                Dirty = true;
                ReportAlliance(a, b, tradeAdjacent);
            }
            // Drops conflict and trade-tie keys that do not parse as a Guid or that name a
            // settlement not in settlementById.
            foreach (var s in settlements)
                foreach (var ledger in new[] { s.Record.Conflicts, s.Record.TradeTies })
                    foreach (var key in ledger.Keys.ToList())
                        if (!Guid.TryParse(key, out var other) || !settlementById.ContainsKey(other)) ledger.Remove(key);
        }

        /// <summary>
        /// Decays a trade tie linearly, with a's entry as the source. Example: a tie of 50 (5.0),
        /// TieDecayPerDay 0.5 and 2 days give 4.0, which is stored as 40 on both sides. At 0 or
        /// below, the tie is removed from both.
        /// </summary>
        void DecayTradeTie(Settlement a, Settlement b, string keyA, string keyB, double days)
        {
            // If a has no tie, b's mirror entry is removed so the two sides agree.
            if (!a.Record.TradeTies.TryGetValue(keyB, out var current)) { b.Record.TradeTies.Remove(keyA); return; } // registry repaired
            var fresh = (int)Math.Round(Math.Max(0, a.Record.TradeTies[keyB] / 10d - catalog.Society.Diplomacy.TieDecayPerDay * days) * 10);
            if (fresh == current) return;
            if (fresh > 0) { a.Record.TradeTies[keyB] = fresh; b.Record.TradeTies[keyA] = fresh; }
            else { a.Record.TradeTies.Remove(keyB); b.Record.TradeTies.Remove(keyA); }
            Dirty = true;
        }

        /// <summary>
        /// Worksite kinds match without regard to case.
        /// </summary>
        public IEnumerable<RecipeDef> PlayerRecipes(string worksiteId) =>
            catalog.Recipes.Where(r => r.WorksiteKinds.Contains(worksiteId, StringComparer.OrdinalIgnoreCase) && IsPlayerCraftable(r));
        public IEnumerable<RecipeDef> InventoryRecipes() =>
            catalog.Recipes.Where(r => r.InventoryCraftable && IsPlayerCraftable(r));
        public List<CraftRecipe> InventoryCraftRecipes() =>
            InventoryRecipes().Select(r => CraftView(r, ProductionEffect.None)).ToList();
        /// <summary>
        /// Pairs each inventory recipe view with its unmodified cycle time and passes the full
        /// recipe catalog. PlanPlayerInventoryCraft plans against a fresh snapshot on every call.
        /// </summary>
        public InventoryCraftingCatalog CaptureInventoryCrafting() =>
            new InventoryCraftingCatalog(InventoryRecipes().Select(r =>
                ((CraftRecipe Recipe, double Seconds))(CraftView(r), CycleSeconds(r, ProductionEffect.None))).ToList(), catalog.Recipes);
        public bool PlanPlayerInventoryCraft(string player, string recipeOrOutput, int cycles, out PlayerCraftPlan plan, out string error) =>
            CaptureInventoryCrafting().TryPlan(player, recipeOrOutput, cycles, out plan, out error);
        /// <summary>
        /// A recipe qualifies only if it consumes, has outputs, needs at most one participant, and
        /// every input and tool selector resolves to a cost key.
        /// </summary>
        bool IsPlayerCraftable(RecipeDef r) =>
            r.IsConsume && r.Outputs.Count > 0 && r.RequiredParticipants <= 1
            && r.Inputs.All(i => CostKey(i) != null)
            && PlayerToolSelectors(r).All(t => CostKey(t) != null);
        static IEnumerable<ResourceSelector> PlayerToolSelectors(RecipeDef r) => r.Tools.Concat(r.PlayerTools);
        /// <summary>
        /// Returns tool keys with a parallel options list. Selectors whose primary keys match
        /// ignoring case are merged, and their alternatives are deduplicated ignoring case.
        /// Example: "Hammer" with ["mallet"], then "hammer" with ["Mallet","club"], gives keys
        /// ["Hammer"] and options [["Hammer","mallet","club"]].
        /// </summary>
        List<string> PlayerToolKeys(RecipeDef recipe, out List<string[]> options)
        {
            var keys = new List<string>(); options = new List<string[]>();
            foreach (var tool in PlayerToolSelectors(recipe))
            {
                var key = CostKey(tool); if (key == null) continue;
                var existing = keys.FindIndex(k => k.Equals(key, StringComparison.OrdinalIgnoreCase));
                var all = new[] { key }.Concat(tool.AlternativeKeys);
                if (existing < 0) { keys.Add(key); options.Add(all.ToArray()); } else options[existing] = options[existing].Concat(tool.AlternativeKeys).ToArray();
                existing = existing < 0 ? keys.Count - 1 : existing;
                options[existing] = options[existing].Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
            return keys;
        }
        public CraftRecipe CraftView(RecipeDef recipe) => CraftView(recipe, ProductionEffect.None);
        public CraftRecipe CraftView(RecipeDef recipe, ProductionEffect effect)
        {
            var tools = PlayerToolKeys(recipe, out var toolOptions);
            // Inputs cover one cycle. Each output is listed at OutputAmount, but at least 1.
            return new CraftRecipe {
                Id = recipe.Id, Inputs = Sum(recipe.Inputs, 1),
                Outputs = recipe.Outputs.ToDictionary(o => o, _ => Math.Max(1, recipe.OutputAmount), StringComparer.OrdinalIgnoreCase),
                Tools = tools, ToolOptions = toolOptions, Seconds = (float)CycleSeconds(recipe, effect) };
        }

        /// <summary>
        /// Lists the player's completed sites in reach with the recipe views shaped by each site's
        /// effect. Sites with no recipes are dropped unless includeEmpty is set.
        /// </summary>
        public List<(Guid SiteId, string WorksiteId, List<CraftRecipe> Recipes)> PlayerCraftSitesNear(string player, Vec3 position, double reach, bool includeEmpty = false) =>
            OwnSitesNear(player, position, reach)
                .Select(b => {
                    var effect = EffectOf(b);
                    return (b.Record.Id, b.Record.WorksiteId, PlayerRecipes(b.Record.WorksiteId).Select(r => CraftView(r, effect)).ToList());
                })
                .Where(x => includeEmpty || x.Item3.Count > 0).ToList();
        /// <summary>
        /// Validates the cycle count, then checks candidate sites nearest first. It plans at the
        /// first site offering a match, so a nearer site matching only by output beats a farther
        /// site matching by id. The default siteId, Guid.Empty, allows any site.
        /// </summary>
        public bool PlanPlayerCraft(string player, Vec3 position, double reach, string recipeOrOutput, int cycles,
            out PlayerCraftPlan plan, out string error, Guid siteId = default)
        {
            plan = new PlayerCraftPlan(); error = "";
            if (cycles < 1 || cycles > MaxPlayerCraftCycles) { error = "invalid_amount"; return false; }
            var candidates = OwnSitesNear(player, position, reach).Where(b => siteId == Guid.Empty || b.Record.Id == siteId).ToList();
            if (candidates.Count == 0) { error = "no_site"; return false; }
            foreach (var b in candidates.OrderBy(b => Vec3.Distance(b.Record.Position, position)))
            {
                var recipes = PlayerRecipes(b.Record.WorksiteId);
                // Within one site, an exact id match is preferred over a recipe that merely
                // produces the named output.
                var recipe = recipes.FirstOrDefault(r => string.Equals(r.Id, recipeOrOutput, StringComparison.OrdinalIgnoreCase))
                    ?? recipes.FirstOrDefault(r => r.Outputs.Contains(recipeOrOutput, StringComparer.OrdinalIgnoreCase));
                if (recipe == null) continue;
                plan.SiteId = b.Record.Id; plan.WorksiteId = b.Record.WorksiteId; plan.SitePosition = b.Record.Position;
                return Fill(plan, recipe, cycles, EffectOf(b), out error);
            }
            error = "unknown_recipe"; return false;
        }
        /// <summary>
        /// The base time is at least 2 seconds, then doubled. SecondsPerCycle 1 gives 4 and 5 gives
        /// 10, before the effect's DurationFactor is applied.
        /// </summary>
        static double CycleSeconds(RecipeDef recipe) => Math.Max(2, recipe.SecondsPerCycle) * 2;
        internal static double CycleSeconds(RecipeDef recipe, ProductionEffect effect) => CycleSeconds(recipe) * effect.DurationFactor;
        /// <summary>
        /// Reach is measured from the site's position and extended by the building's radius. A
        /// blank player name matches no site.
        /// </summary>
        IEnumerable<Building> OwnSitesNear(string player, Vec3 position, double reach) =>
            string.IsNullOrWhiteSpace(player) ? Enumerable.Empty<Building>() :
            playerSites.Where(b => b.Record.Completed && string.Equals(b.Record.OwnerPlayer, player, StringComparison.OrdinalIgnoreCase)
                && Vec3.Distance(b.Record.Position, position) <= b.Radius + reach);
        /// <summary>
        /// Adds Amount times cycles per cost key, ignoring case. Selectors without a key are
        /// skipped. Wood 2 and wood 3 over 4 cycles give wood 20.
        /// </summary>
        Dictionary<string, int> Sum(IEnumerable<ResourceSelector> selectors, int cycles)
        {
            var m = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in selectors) if (CostKey(s) is { } k) m[k] = (m.TryGetValue(k, out var n) ? n : 0) + s.Amount * cycles;
            return m;
        }

        // ── Markets ─────────────────────────────────────────────────────────
        public int PendingPlayerTrades => playerTrades.Count;
        /// <summary>
        /// Listed stock is net of the venue's reserve, and entries at or below the reserve are left
        /// out. Results are sorted nearest first.
        /// </summary>
        public List<MarketSummary> MarketsNear(Vec3 position, double radius)
        {
            var result = new List<MarketSummary>();
            foreach (var v in Venues())
            {
                var distance = Vec3.Distance(position, v.Site.Record.Position);
                if (distance > radius) continue;
                var summary = new MarketSummary {
                    Id = v.Id, BuildingId = v.Site.Record.Id, SettlementName = v.Settlement?.Record.Name ?? "",
                    OwnerPlayer = v.OwnerPlayer, Position = v.Site.Record.Position, Distance = distance, Open = VenueOpen(v), Till = v.Till };
                foreach (var e in v.Stock) if (e.Value - Reserve(v) > 0) summary.Stock[e.Key] = e.Value - Reserve(v);
                FillPrices(v, summary.BuyPrices, summary.SellPrices);
                result.Add(summary);
            }
            return result.OrderBy(m => m.Distance).ToList();
        }
        /// <summary>
        /// Derives a stable id from the trimmed, lower-cased name, so differences of case or
        /// surrounding spaces give the same Guid. The 16-byte MD5 digest fills the Guid exactly.
        /// </summary>
        public static Guid PlayerTraderId(string player)
        {
            using var md5 = MD5.Create();
            return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes("player:" + (player ?? "").Trim().ToLowerInvariant())));
        }
        public bool ReservePlayerTrade(string player, Vec3 position, PlayerTradeKind kind, string key, int amount, int priceLimit,
            out PlayerTradeReservation reservation, out string error)
        {
            reservation = null; error = "";
            if (!Economy.Enabled) { error = "economy_disabled"; return false; }
            if (string.IsNullOrWhiteSpace(player)) { error = "unknown_player"; return false; }
            key = (key ?? "").Trim();
            // Collect with an empty key or the currency key means emptying the till rather than
            // taking goods.
            var currency = kind == PlayerTradeKind.Collect && (key.Length == 0 || string.Equals(key, Economy.CurrencyKey, StringComparison.OrdinalIgnoreCase));
            // Other keys are resolved to the catalog's casing. The currency key is refused as an
            // item.
            if (!currency) { var canonical = catalog.Resources.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
                if (canonical == null || string.Equals(canonical, Economy.CurrencyKey, StringComparison.OrdinalIgnoreCase)) { error = "unknown_item"; return false; } key = canonical; }
            // Clamps the request to between 1 and the per-trade maximum.
            amount = Math.Max(1, Math.Min(amount, Economy.MaxUnitsPerPlayerTrade));
            // nearest own site (private rule); buy/sell need only a site in reach.
            var venue = Venues().Where(v => Vec3.Distance(position, v.Site.Record.Position) <= Economy.PlayerReach + v.Site.Radius)
                .Where(v => kind is PlayerTradeKind.Buy or PlayerTradeKind.Sell || string.Equals(v.OwnerPlayer, player, StringComparison.OrdinalIgnoreCase))
                .OrderBy(v => Vec3.Distance(position, v.Site.Record.Position)).FirstOrDefault();
            // Stock and Collect require a venue the player owns, so the error reflects that.
            if (venue == null) { error = kind is PlayerTradeKind.Stock or PlayerTradeKind.Collect ? "not_owner" : "no_market_in_reach"; return false; }
            var own = string.Equals(venue.OwnerPlayer, player, StringComparison.OrdinalIgnoreCase);
            if ((kind is PlayerTradeKind.Buy or PlayerTradeKind.Sell) && own) { error = "own_market"; return false; }
            if (!VenueOpen(venue)) { error = "market_closed"; return false; }
            var r = new PlayerTradeReservation { Id = Guid.NewGuid(), MarketId = venue.Id, Player = player, Kind = kind, Key = currency ? Economy.CurrencyKey : key };
            var traderId = PlayerTraderId(player);
            switch (kind)
            {
                case PlayerTradeKind.Buy:
                {
                    var amountQuality = 0;
                    // Buys one unit at a time, re-reading quality and quote for each. Stock is
                    // removed at once and is never drawn below the venue's reserve.
                    while (r.Amount < amount && StockLedger.Amount(venue.Stock, key) > Reserve(venue))
                    {
                        var quality = StockLedger.AverageQuality(venue.Stock, venue.Quality, key);
                        var q = Quote(venue, TradeSide.Buy, key, quality, traderId);
                        // Stops at the first unit over the limit. A partial fill still succeeds;
                        // the error is set only when nothing was bought.
                        if (priceLimit > 0 && q > priceLimit) { if (r.Amount == 0) error = "price_limit"; break; }
                        amountQuality += StockLedger.Take(venue.Stock, venue.Quality, key, 1);
                        r.Coins += q; r.Amount++;
                    }
                    if (r.Amount == 0) { error = error.Length > 0 ? error : "out_of_stock"; return false; }
                    // Average quality rounds halves away from zero. For example, a total of 7 over
                    // 2 units gives 4.
                    r.Quality = (int)Math.Round(amountQuality / (double)r.Amount, MidpointRounding.AwayFromZero);
                    // Give holds what the player hands over and Take what the player receives.
                    r.Give[Economy.CurrencyKey] = r.Coins; r.Take[key] = r.Amount; break;
                }
                case PlayerTradeKind.Sell:
                    // The key-count limit applies only to venues not tied to a settlement.
                    if (!venue.Stock.ContainsKey(key) && venue.Settlement == null && venue.Stock.Count >= MaxLedgerKeys) { error = "ledger_full"; return false; }
                    while (r.Amount < amount)
                    {
                        var p = Quote(venue, TradeSide.Sell, key, 0, traderId, r.Amount, -r.Amount);
                        if (priceLimit > 0 && p < priceLimit) { if (r.Amount == 0) error = "price_limit"; break; }
                        // Payment leaves the till during reservation, so ReleasePlayerTrade
                        // refunds it.
                        if (venue.Till < p) { if (r.Amount == 0) error = "no_funds"; break; }
                        venue.Till -= p; r.Coins += p; r.Amount++;
                    }
                    if (r.Amount == 0) return false;
                    r.Give[key] = r.Amount; r.Take[Economy.CurrencyKey] = r.Coins; break;
                case PlayerTradeKind.Stock:
                    if (!venue.Stock.ContainsKey(key) && venue.Stock.Count >= MaxLedgerKeys) { error = "ledger_full"; return false; }
                    // Stocking leaves the venue untouched until commit.
                    r.Amount = amount; r.Give[key] = amount; break;
                case PlayerTradeKind.Collect:
                    // Collecting currency takes the whole till whatever amount was asked.
                    if (currency)
                    { r.Coins = venue.Till; if (r.Coins <= 0) { error = "nothing_to_collect"; return false; } venue.Till = 0; r.Take[Economy.CurrencyKey] = r.Coins; }
                    else { r.Amount = Math.Min(amount, StockLedger.Amount(venue.Stock, key));
                        if (r.Amount <= 0) { error = "nothing_to_collect"; return false; }
                        r.Quality = StockLedger.Take(venue.Stock, venue.Quality, key, r.Amount); r.Take[key] = r.Amount; }
                    break;
            }
            // Every successful reservation is kept until it is committed, released or abandoned.
            playerTrades[r.Id] = r; Dirty = true; reservation = r; return true;
        }
        /// <summary>
        /// Completes the side not applied at reservation. A buy credits the till, while a sell or
        /// stock adds goods, and a sell also reduces the settlement's order. Collect needs nothing
        /// more. Only buys and sells count toward TradedUnits.
        /// </summary>
        public bool CommitPlayerTrade(Guid reservationId) { if (!playerTrades.TryGetValue(reservationId, out var r)) return false; playerTrades.Remove(reservationId); var venue = VenueById(r.MarketId); if (venue == null) return false;
            switch (r.Kind) {
                case PlayerTradeKind.Buy: venue.Till += r.Coins; break;
                case PlayerTradeKind.Sell: StockLedger.Add(venue.Stock, venue.Quality, r.Key, r.Amount); if (venue.Settlement != null) ReduceOrder(venue.Settlement, r.Key, r.Amount); break;
                case PlayerTradeKind.Stock: StockLedger.Add(venue.Stock, venue.Quality, r.Key, r.Amount); break;
            }
            if (r.Kind is PlayerTradeKind.Buy or PlayerTradeKind.Sell) TradedUnits += r.Amount;
            Dirty = true; return true; }
        /// <summary>
        /// Undoes what reservation changed: bought or collected goods return with their recorded
        /// quality, and sale payments or collected coins return to the till. Stock has nothing to
        /// undo.
        /// </summary>
        public bool ReleasePlayerTrade(Guid reservationId) { if (!playerTrades.TryGetValue(reservationId, out var r)) return false; playerTrades.Remove(reservationId); var venue = VenueById(r.MarketId); if (venue == null) return false;
            switch (r.Kind) {
                case PlayerTradeKind.Buy: StockLedger.Add(venue.Stock, venue.Quality, r.Key, r.Amount, r.Quality); break;
                case PlayerTradeKind.Sell: venue.Till += r.Coins; break;
                case PlayerTradeKind.Collect: if (string.Equals(r.Key, Economy.CurrencyKey, StringComparison.OrdinalIgnoreCase)) venue.Till += r.Coins; else StockLedger.Add(venue.Stock, venue.Quality, r.Key, r.Amount, r.Quality); break;
            }
            Dirty = true; return true; }
        /// <summary>
        /// Forgets the reservation without touching the venue. Whatever reservation took stays
        /// taken.
        /// </summary>
        public bool AbandonPlayerTrade(Guid reservationId) => playerTrades.Remove(reservationId);

        /// <summary>
        /// True for a player site holding coins, any positive ledger amount, or an outstanding
        /// trade reservation.
        /// </summary>
        public bool HoldsPlayerGoods(Guid buildingId)
        {
            return buildingById.TryGetValue(buildingId, out var b) && playerSites.Contains(b)
                && (b.Record.Coins > 0 || b.Record.Ledger.Values.Any(v => v > 0) || playerTrades.Values.Any(t => t.MarketId == buildingId));
        }

        /// <summary>
        /// Also reports active after a fault, when no queue exists.
        /// </summary>
        public bool ResidentSchedulerActive => residentQueue != null || residentSchedulerFaulted;

        public ResidentSchedulerOptions ResidentSchedulerOptions => residentSchedulerOptions.Clone();

        /// <summary>
        /// Returns a copy, with pending count and next due time filled from the live queue when one
        /// exists.
        /// </summary>
        public ResidentSchedulerMetrics ResidentSchedulerMetrics
        {
            get
            {
                var snapshot = residentSchedulerMetrics.Clone();
                if (residentQueue != null)
                {
                    var q = residentQueue.GetMetrics();
                    snapshot.Pending = q.PendingCount;
                    snapshot.NextDueHours = q.NextDueTimeHours;
                }
                return snapshot;
            }
        }

        /// <summary>
        /// Refuses while dispatching or while a checkpoint is unresolved. It validates a private
        /// copy, and in Events mode requires capacity for every loaded resident. Success clears the
        /// fault flag, then rebuilds the queue or discards it.
        /// </summary>
        public void ConfigureResidentScheduler(ResidentSchedulerOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (residentSchedulerDraining) throw new InvalidOperationException(
                "Cannot reconfigure the scheduler while it is dispatching.");
            if ((PersistenceCheckpointPending || collectingCheckpointBatch || checkpointAcknowledgements.Count != 0))
                throw new InvalidOperationException(
                    "Cannot reconfigure scheduler ownership across an unresolved action checkpoint.");
            var next = options.Clone(); next.Validate();
            if (next.Mode == ResidentSchedulingMode.Events && residentById.Count > next.Capacity)
                throw new InvalidOperationException(
                    $"Resident scheduler capacity {next.Capacity} is below the {residentById.Count} loaded residents.");
            residentSchedulerOptions = next;
            residentSchedulerFaulted = false;
            if (next.Mode == ResidentSchedulingMode.Events)
                SchedulerRebuild(residentQueue?.LastRevision ?? 0L, residentQueue?.SimulationTimeHours ?? Math.Max(0.0, Hours));
            else residentQueue = null;
        }

        /// <summary>
        /// Drops the queue and caches before loading. In Events mode, setting the fault flag keeps
        /// ResidentSchedulerActive true while no queue exists.
        /// </summary>
        internal void SchedulerBeginLoad()
        {
            if (residentSchedulerDraining) throw new InvalidOperationException("Cannot load while the scheduler is dispatching.");
            SchedulerResetCaches();
            residentQueue = null;
            residentSchedulerFaulted = residentSchedulerOptions.Mode == ResidentSchedulingMode.Events;
        }

        /// <summary>
        /// Raising the change version and aligning the global version to it makes every earlier
        /// version stamp stale. The NaN hours mark times as not yet seen.
        /// </summary>
        void SchedulerResetCaches()
        {
            residentSchedulerSettlementVersions.Clear();
            residentSchedulerChangeVersion++;
            residentSchedulerGlobalChangeVersion = residentSchedulerChangeVersion;
            residentSchedulerSeenConflictHours = double.NaN;
            residentSchedulerJuvenileDirty = true;
            residentSchedulerJuvenileSweepHours = double.NaN;
            residentSchedulerJuvenileSeenHours = double.NaN;
            residentSchedulerSweepVisitsThisTick = 0;
            residentSchedulerDeferred.Clear();
            residentSchedulerSlots.Clear();
            residentSchedulerEventIds.Clear();
            residentSchedulerDeferredSet.Clear();
            residentSchedulerFlushing.Clear();
            residentSchedulerDiscontinuityHours = 0;
        }

        /// <summary>
        /// Juvenile state is flagged dirty even with no queue. Slotting and resync happen only when
        /// a queue exists.
        /// </summary>
        internal void SchedulerTrack(Resident resident)
        {
            residentSchedulerJuvenileDirty = true;
            if (residentQueue == null) return;
            SchedulerMarkChanged(resident);
            SchedulerSlotOf(resident);
            SchedulerResync(resident.Record.Id);
        }

        /// <summary>
        /// Marks the resident changed and resyncs its entry after a decision changes.
        /// </summary>
        internal void SchedulerDecisionChanged(Resident resident)
        {
            SchedulerMarkChanged(resident);
            SchedulerResync(resident.Record.Id);
        }
    }
}
