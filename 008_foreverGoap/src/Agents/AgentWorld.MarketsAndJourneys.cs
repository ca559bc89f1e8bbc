/*
 * Runs residents' market trips and their emigration journeys between settlements. StartMarketTask
 * and StartTravelTask check a request and return an empty string on success or a reason code, and
 * hand back a step coroutine. Each routine is a resumable state machine: every phase is guarded by
 * SimulationState.CurrentAction and ends with SetCurrentTaskState plus a CheckpointStep, so a
 * restarted routine skips phases already done. Deal moves goods and coins between a resident's
 * carry slot and a venue's stock and till, and feeds the trade ties that, with conflict scores,
 * decide alliance and hostility. Journeys detach residents into the independents list, move them
 * leg by leg, and end by joining, founding, returning home or wandering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using forever.Goap;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    public sealed partial class AgentWorld
    {
        /// <summary>
        /// An "attend_market" intent sends a merchant to its own settlement's stall. Any other
        /// intent treats Target as three '|'-separated parts: venue id, key to sell, key to buy.
        /// Selling is dropped unless home stock is above KeepStock (with KeepStock 10 and stock 10,
        /// sell becomes ""). Buying is dropped only when nothing is sold and the resident has no
        /// coins.
        /// </summary>
        string StartMarketTask(Resident r, IntentMessage intent, TaskRun task, out IEnumerator<Step> routine)
        {
            routine = null;
            if (!Economy.Enabled) return "economy_disabled";
            if (r.Settlement == null) return "no_settlement";
            if (intent.Kind == "attend_market")
            {
                if (!IsMerchant(r)) return "wrong_job";
                var stall = MarketOf(r.Settlement);
                if (stall == null) return "no_market";
                task.SiteId = stall.Record.Id;
                routine = AttendMarketRoutine(r, stall);
                return "";
            }
            // TradeRoutine fills the single carry slot, so the trip needs empty hands.
            if (r.Record.CarryAmount > 0) return "hands_full";
            var parts = intent.Target.Split('|');
            // The id must parse, and the resident's own settlement cannot be the destination.
            if (parts.Length != 3 || !Guid.TryParse(parts[0], out Guid venueId) || venueId == r.Settlement.Record.Id) return "unknown_market";
            var venue = VenueById(venueId);
            // Distinguishes a known settlement without a venue from an id that matches nothing.
            if (venue == null) return settlementById.ContainsKey(venueId) ? "no_market" : "unknown_market";
            var site = venue.Site;
            if (venue.Settlement != null && Hostile(r.Settlement.Record.Id, venue.Settlement.Record.Id)) return "hostile_market";
            if (Vec3.Distance(r.Settlement.Record.Center, site.Record.Position) > Economy.MaxTripDistance) return "too_far";
            string sell = parts[1].Trim();
            string buy = parts[2].Trim();
            if (sell.Length > 0 && !(StockLedger.Amount(r.Settlement.Record, sell) > Economy.KeepStock)) sell = "";
            // A seller may buy with zero coins, because Deal sells first and the sale proceeds can
            // pay for the purchase.
            if (buy.Length > 0 && sell.Length == 0 && !(r.Record.Coins > 0)) buy = "";
            if (sell.Length == 0 && buy.Length == 0) return "nothing_to_trade";
            task.SiteId = site.Record.Id;
            // Amount is at least 1 and only caps how much is withdrawn for sale.
            int amount = Math.Max(1, intent.Amount);
            // Kept on the record so TradeRoutine can store a deferred failure reason in it.
            r.Record.SimulationState.Market = new MarketActionState { VenueId = venue.Id, Sell = sell, Buy = buy, Amount = amount };
            routine = TradeRoutine(r, venue, sell, buy, amount);
            return "";
        }

        /// <summary>
        /// Skips the walk when already "attending", then trades until it is outside work hours at
        /// the stall, hunger reaches 0.75, or energy falls to 0.15 or below.
        /// </summary>
        IEnumerator<Step> AttendMarketRoutine(Resident r, Building stall)
        {
            if (r.Record.SimulationState.CurrentAction != "attending")
            {
                yield return MoveTo(stall.Record.Position, stall.Radius + 1.5, false);
                SetCurrentTaskState(r, r.Task, "attending", r.Record.SimulationState.Goal);
                yield return new CheckpointStep();
            }
            yield return new UntilStep
            {
                Activity = "trading",
                Condition = () => !(SimTime.IsWorkHour(adapter.LocalHour(stall.Record.Position)) && !(r.Record.Hunger >= 0.75f)) || r.Record.Energy <= 0.15f
            };
        }

        /// <summary>
        /// Phases run in order: market_prepare, market_withdrawn, market_dealing, market_return,
        /// then market_storing or straight to market_stored. Because each block tests
        /// CurrentAction, a resumed routine falls through to its saved phase and continues from
        /// there.
        /// </summary>
        IEnumerator<Step> TradeRoutine(Resident r, MarketVenue market, string sell, string buy, int amount)
        {
            var home = r.Settlement;
            var site = market.Site;
            var state = r.Record.SimulationState;
            var progress = state.Market;
            if (state.CurrentAction == "market_prepare")
            {
                if (sell.Length > 0)
                {
                    var (storePos, storeTol) = StoragePoint(home, r.Record.Position);
                    yield return MoveTo(storePos, storeTol, false);
                    // Takes the smallest of amount, MaxCarry, stack size and stock above
                    // KeepStock. With amount 5, MaxCarry 8, stack 20, stock 13 and KeepStock 10,
                    // that gives 3. The result can be zero or negative if stock dropped during the
                    // walk.
                    int take = Math.Min(Math.Min(amount, Economy.MaxCarry), Math.Min(catalog.StackSize(sell), StockLedger.Amount(home.Record, sell) - Economy.KeepStock));
                    if (take > 0)
                    {
                        r.Record.CarryQuality = TakeStock(home, sell, take);
                        r.Record.CarryKey = sell;
                        r.Record.CarryAmount = take;
                    }
                    else if (buy.Length == 0)
                    {
                        // With a buy key set, the trip continues empty-handed instead of failing.
                        Fail(r, "out_of_stock");
                        yield break;
                    }
                }
                SetCurrentTaskState(r, r.Task, "market_withdrawn", state.Goal);
                yield return new CheckpointStep();
            }
            if (state.CurrentAction == "market_withdrawn")
            {
                if (sell.Length > 0) yield return new WorkStep { Seconds = 3d, Activity = "withdrawing" };
                yield return MoveTo(site.Record.Position, site.Radius + 1.5, false);
                SetCurrentTaskState(r, r.Task, "market_dealing", state.Goal);
                yield return new CheckpointStep();
            }
            if (state.CurrentAction == "market_dealing")
            {
                yield return new WorkStep { Seconds = 10d, Activity = "trading" };
                // Hostility and venue state are checked again on arrival, since they may have
                // changed during the walk.
                bool hostile = market.Settlement != null && Hostile(home.Record.Id, market.Settlement.Record.Id);
                bool open = StillVenue(market) && VenueOpen(market);
                int deals = open && !hostile ? Deal(r, market, sell, buy) : 0;
                // The reason is only recorded here and raised at the end, so anything carried is
                // still taken home first.
                if (deals == 0) progress.Failure = hostile ? "hostile_market" : open ? "no_deal" : "market_closed";
                SetCurrentTaskState(r, r.Task, "market_return", state.Goal);
                yield return new CheckpointStep();
            }
            if (state.CurrentAction == "market_return")
            {
                // Storing is skipped when nothing is carried or the resident no longer has a
                // settlement.
                if (r.Record.CarryAmount > 0 && r.Settlement != null)
                {
                    var (storePos, storeTol) = StoragePoint(r.Settlement, r.Record.Position);
                    yield return MoveTo(storePos, storeTol, false);
                    SetCurrentTaskState(r, r.Task, "market_storing", state.Goal);
                    yield return new CheckpointStep();
                }
                else
                {
                    SetCurrentTaskState(r, r.Task, "market_stored", state.Goal);
                    yield return new CheckpointStep();
                }
            }
            if (state.CurrentAction == "market_storing")
            {
                yield return new WorkStep { Seconds = 3d, Activity = "storing" };
                // Deposits the carry into the home captured at the start and reduces that
                // settlement's open order by the same amount.
                StockLedger.Add(home.Record, r.Record.CarryKey, r.Record.CarryAmount, r.Record.CarryQuality);
                ReduceOrder(home, r.Record.CarryKey, r.Record.CarryAmount);
                r.Record.CarryAmount = 0;
                r.Record.CarryKey = "";
                r.Record.CarryQuality = 0;
                SetCurrentTaskState(r, r.Task, "market_stored", state.Goal);
                yield return new CheckpointStep();
            }
            // Fails only after the return and storing phases, so goods are never left in hand by a
            // failure.
            if (progress.Failure.Length > 0) Fail(r, progress.Failure);
        }

        /// <summary>
        /// A venue owned by a settlement stays valid while that settlement is registered and still
        /// lists the site among its buildings. A venue without a settlement is valid only as a
        /// player market.
        /// </summary>
        bool StillVenue(MarketVenue v) => v.Settlement != null
            ? settlementById.ContainsKey(v.Settlement.Record.Id) && v.Settlement.Buildings.Contains(v.Site)
            : IsPlayerMarket(v.Site);

        /// <summary>
        /// Sells one unit at a time, each at a fresh Quote, and stops when the till cannot pay.
        /// Buying follows only if the carry slot is now empty. It buys the key chosen by PickStock,
        /// up to min(MaxCarry, stack size), and stops at the venue's Reserve or when coins run out.
        /// Bought quality is the rounded average of units taken: qualities 3 and 4 give 3.5, which
        /// rounds to 4.
        /// </summary>
        int Deal(Resident r, MarketVenue market, string sell, string buy)
        {
            int traded = 0;
            // Selling only happens if the carried key matches the sell key, ignoring case.
            if (sell.Length > 0 && r.Record.CarryAmount > 0 && string.Equals(r.Record.CarryKey, sell, StringComparison.OrdinalIgnoreCase))
            {
                while (r.Record.CarryAmount > 0)
                {
                    int price = Quote(market, TradeSide.Sell, sell, r.Record.CarryQuality, r.Record.Id, 0, 0);
                    if (market.Till < price) break;
                    market.Till -= price;
                    r.Record.Coins += price;
                    StockLedger.Add(market.Stock, market.Quality, sell, 1, r.Record.CarryQuality);
                    if (market.Settlement != null) ReduceOrder(market.Settlement, sell, 1);
                    r.Record.CarryAmount--;
                    traded++;
                }
                if (!(r.Record.CarryAmount > 0))
                {
                    r.Record.CarryKey = "";
                    r.Record.CarryQuality = 0;
                }
            }
            // If some units remain unsold, the slot is still taken, so nothing is bought.
            if (buy.Length > 0 && r.Record.CarryAmount == 0)
            {
                string key = PickStock(market.Stock, buy);
                int limit = key == null ? 0 : Math.Min(Economy.MaxCarry, catalog.StackSize(key));
                int bought = 0;
                int qualitySum = 0;
                while (key != null && bought < limit && StockLedger.Amount(market.Stock, key) > Reserve(market))
                {
                    int quality = StockLedger.AverageQuality(market.Stock, market.Quality, key);
                    int price = Quote(market, TradeSide.Buy, key, quality, r.Record.Id, 0, 0);
                    if (r.Record.Coins < price) break;
                    r.Record.Coins -= price;
                    market.Till += price;
                    qualitySum += StockLedger.Take(market.Stock, market.Quality, key, 1);
                    bought++;
                }
                if (bought > 0)
                {
                    r.Record.CarryKey = key;
                    r.Record.CarryAmount = bought;
                    r.Record.CarryQuality = (int)Math.Round((double)qualitySum / bought, MidpointRounding.AwayFromZero);
                    traded += bought;
                }
            }
            // Both sold and bought units count toward the trade tie between the two settlements.
            if (traded > 0)
            {
                TradedUnits += traded;
                Dirty = true;
                if (market.Settlement != null && r.Settlement != null) AddTradeTie(r.Settlement, market.Settlement, traded);
            }
            return traded;
        }

        public int JourneysStarted { get; private set; }
        public int JourneysJoined { get; private set; }
        public int JourneysFounded { get; private set; }
        public int ImmigrationsRefused { get; private set; }

        /// <summary>
        /// Conflict is stored as integer tenths under the other id in "N" format, so a stored 25
        /// reads as 2.5. Only a's record is consulted, and a missing entry reads as 0.
        /// </summary>
        public double Conflict(Guid a, Guid b) =>
            settlementById.TryGetValue(a, out var s) && s.Record.Conflicts.TryGetValue(b.ToString("N"), out int value) ? value / 10d : 0d;

        public int AlliancesFormed { get; private set; }

        /// <summary>
        /// Stored the same way as conflict: integer tenths keyed by the other id's "N" string.
        /// </summary>
        public double TradeTie(Guid a, Guid b) =>
            settlementById.TryGetValue(a, out var s) && s.Record.TradeTies.TryGetValue(b.ToString("N"), out int value) ? value / 10d : 0d;

        /// <summary>
        /// Returns false for the same id or an unregistered one. Otherwise friendly cultures or a
        /// trade alliance are enough.
        /// </summary>
        public bool Allied(Guid a, Guid b)
        {
            if (a == b || !settlementById.TryGetValue(a, out var first) || !settlementById.TryGetValue(b, out var second)) return false;
            return catalog.Society.Friendly(first.Record.Culture, second.Record.Culture) || TradeAllied(a, b);
        }

        bool TradeAllied(Guid a, Guid b)
        {
            var diplomacy = catalog.Society.Diplomacy;
            // A trade alliance needs a positive AllianceAbove, a tie at or above it, and conflict
            // not above RefuseAbove.
            return diplomacy.AllianceAbove > 0d && TradeTie(a, b) >= diplomacy.AllianceAbove && Conflict(a, b) <= diplomacy.RefuseAbove;
        }

        /// <summary>
        /// Since Allied covers friendly cultures, friendly settlements are never hostile, whatever
        /// their conflict.
        /// </summary>
        bool Hostile(Guid a, Guid b) => !Allied(a, b) && Conflict(a, b) > catalog.Society.Diplomacy.RefuseAbove;

        /// <summary>
        /// The new tie is computed from a's stored value and written to both sides, capped at
        /// MaxTie. With current 12 (1.2), 3 units, TiePerUnit 0.2 and MaxTie 5, the result is 1.8,
        /// stored as 18.
        /// </summary>
        void AddTradeTie(Settlement a, Settlement b, int units)
        {
            var diplomacy = catalog.Society.Diplomacy;
            if (a == b || units <= 0 || diplomacy.TiePerUnit <= 0d) return;
            bool wasAllied = TradeAllied(a.Record.Id, b.Record.Id);
            string aKey = a.Record.Id.ToString("N");
            string bKey = b.Record.Id.ToString("N");
            a.Record.TradeTies.TryGetValue(bKey, out int current);
            int next = (int)Math.Round(Math.Min(diplomacy.MaxTie, current / 10d + units * diplomacy.TiePerUnit) * 10d);
            // At the cap the value does not change, so nothing is marked dirty or reported.
            if (next == current) return;
            a.Record.TradeTies[bKey] = next;
            b.Record.TradeTies[aKey] = next;
            Dirty = true;
            ReportAlliance(a, b, wasAllied);
        }

        /// <summary>
        /// Reports only changes in trade-alliance state. Only formations are counted; an ending is
        /// just logged.
        /// </summary>
        void ReportAlliance(Settlement a, Settlement b, bool before)
        {
            bool now = TradeAllied(a.Record.Id, b.Record.Id);
            if (before == now) return;
            if (now) AlliancesFormed++;
            Diagnostics?.Invoke(string.Format("[GOAP] trade alliance {0} <> {1}: {2} (ties {3:0.0})",
                a.Record.Name, b.Record.Name, now ? "formed" : "ended", TradeTie(a.Record.Id, b.Record.Id)));
        }

        /// <summary>
        /// Counts one per travelling group by counting leaders only.
        /// </summary>
        int TravellingGroups() => independents.Count(r => r.Record.Travel != null && r.Record.Travel.Leader);

        ArchetypeDef Archetype(string id) => catalog.Archetypes.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Bed capacity of completed houses minus residents who have a home. Unlike OpenJobs, this
        /// is not clamped and can go negative.
        /// </summary>
        int FreeBeds(Settlement s) =>
            s.Buildings.Where(b => b.Record.Completed && IsHouse(b.Def)).Sum(Capacity)
            - s.Residents.Count(r => r.Record.HomeId != Guid.Empty);

        /// <summary>
        /// Completed non-house buildings other than the city worksite, minus residents with a job,
        /// floored at 0.
        /// </summary>
        int OpenJobs(Settlement s) => Math.Max(0,
            s.Buildings.Count(b => b.Record.Completed && !IsHouse(b.Def) && b.Record.WorksiteId != s.Record.CityWorksiteId)
            - s.Residents.Count(r => r.Record.JobId.Length > 0));

        /// <summary>
        /// Returns "" to accept. The population cap applies even to friendly cultures, then
        /// friendliness or a trade alliance accepts outright. An empty fromId skips the alliance
        /// and conflict checks, and the daily quota is tested last.
        /// </summary>
        string ImmigrationRefusal(Settlement to, string culture, Guid fromId, int people)
        {
            if (options.PopulationCap > 0 && to.Residents.Count + people > options.PopulationCap) return "target_full";
            var society = catalog.Society;
            if (society.Friendly(to.Record.Culture, culture)) return "";
            if (fromId != Guid.Empty && TradeAllied(to.Record.Id, fromId)) return "";
            if (fromId != Guid.Empty && Conflict(to.Record.Id, fromId) > society.Diplomacy.RefuseAbove) return "conflict";
            string refusal = society.StaticRefusal(to.Record.Culture, to.Record.StrategyId, to.Residents.Count, FreeBeds(to), culture);
            if (refusal.Length > 0) return refusal;
            if (!(ArrivalsToday(to) < society.MaxPerDay(to.Record.Culture, to.Record.StrategyId))) return "immigration_quota";
            return "";
        }

        /// <summary>
        /// A settlement with no recorded arrivals has zero.
        /// </summary>
        int ArrivalsToday(Settlement s)
        {
            if (!arrivals.TryGetValue(s.Record.Id, out var list)) return 0;
            // The list is pruned with Stale on every read, before counting.
            list.RemoveAll(Stale);
            return list.Count;
        }

        /// <summary>
        /// Stores the current Hours as a timestamp, which ArrivalsToday later prunes and counts.
        /// </summary>
        void RecordArrival(Settlement s)
        {
            if (!arrivals.TryGetValue(s.Record.Id, out var list)) arrivals[s.Record.Id] = list = new List<double>();
            list.Add(Hours);
        }

        /// <summary>
        /// The leader and an optional partner are each interrupted, removed from the settlement,
        /// stripped of home and job, and given a TravelState. Only the leader's TravelState has
        /// Leader set. Their goal becomes "travel:" plus the archetype id, or "emigrate" when there
        /// is none.
        /// </summary>
        void StartJourney(Resident leader, Resident partner, Settlement from, ArchetypeDef archetype)
        {
            foreach (var r in partner != null ? new[] { leader, partner } : new[] { leader })
            {
                Interrupt(r, "emigrated");
                from.Residents.Remove(r);
                r.Settlement = null;
                r.Record.SettlementId = Guid.Empty;
                r.Record.HomeId = Guid.Empty;
                r.Record.JobId = "";
                r.Record.Travel = new TravelState
                {
                    ArchetypeId = archetype?.Id ?? "",
                    FromId = from.Record.Id,
                    Culture = from.Record.Culture,
                    Leader = r == leader
                };
                r.Goal = "travel:" + (archetype?.Id ?? "emigrate");
                TakeProvisions(r, from);
                // The guard keeps a resident from being listed twice as independent.
                if (!independents.Contains(r)) independents.Add(r);
                SchedulerDecisionChanged(r);
            }
            JourneysStarted++;
            homesDirty = true;
            Dirty = true;
            Diagnostics?.Invoke("[GOAP] " + leader.Record.Name + (partner != null ? " and " + partner.Record.Name : "") + " left " + from.Record.Name
                + " to settle elsewhere" + (archetype != null ? " (" + archetype.Id + ")" : ""));
        }

        /// <summary>
        /// Food already in hand is kept as is. Any other carry goes back into origin stock, then
        /// food is taken up to the smallest of Provisions, stack size and available stock. With
        /// Provisions 6, stack 4 and stock 2, the resident takes 2.
        /// </summary>
        void TakeProvisions(Resident r, Settlement from)
        {
            if (r.Record.CarryAmount > 0 && catalog.IsFood(r.Record.CarryKey)) return;
            if (r.Record.CarryAmount > 0 && r.Record.CarryKey.Length > 0) StockLedger.Add(from.Record, r.Record.CarryKey, r.Record.CarryAmount, r.Record.CarryQuality);
            r.Record.CarryKey = "";
            r.Record.CarryAmount = 0;
            string food = PickStock(from, "food");
            if (food == null || !(catalog.Emigration.Provisions > 0)) return;
            int amount = Math.Min(Math.Min(catalog.Emigration.Provisions, catalog.StackSize(food)), StockLedger.Amount(from.Record, food));
            if (!(amount > 0)) return;
            r.Record.CarryQuality = TakeStock(from, food, amount);
            r.Record.CarryKey = food;
            r.Record.CarryAmount = amount;
        }

        /// <summary>
        /// Travel state is cleared and the resident removed from independents before MoveResident
        /// attaches them to the settlement.
        /// </summary>
        void Settle(Resident r, Settlement to)
        {
            independents.Remove(r);
            r.Record.Travel = null;
            MoveResident(r, to);
        }

        Resident Partner(Resident r) => residentById.TryGetValue(r.Record.PartnerId, out var partner) ? partner : null;

        /// <summary>
        /// A partner counts as follower only while also travelling, unsettled, and not itself a
        /// leader.
        /// </summary>
        Resident Follower(Resident leader)
        {
            var partner = Partner(leader);
            return partner == null || partner.Settlement != null || partner.Record.Travel == null || partner.Record.Travel.Leader ? null : partner;
        }

        /// <summary>
        /// A resident who already has a settlement has stale travel state, which is cleared and
        /// reported as "settled".
        /// </summary>
        string StartTravelTask(Resident r, out IEnumerator<Step> routine)
        {
            routine = null;
            if (r.Record.Travel == null) return "not_traveling";
            if (r.Settlement != null)
            {
                r.Record.Travel = null;
                return "settled";
            }
            routine = r.Record.Travel.Leader ? TravelLeaderRoutine(r) : TravelFollowerRoutine(r);
            return "";
        }

        /// <summary>
        /// The archetype's travel definition is used only when it allows at least one leg.
        /// Otherwise the general emigration travel applies.
        /// </summary>
        TravelDef TravelOf(TravelState travel)
        {
            var def = travel.ArchetypeId.Length > 0 ? Archetype(travel.ArchetypeId)?.Travel : null;
            return def == null || def.MaxLegs <= 0 ? catalog.Emigration.Travel : def;
        }

        /// <summary>
        /// Phases run in order: travel_prepare, travel_moving, then either travel_search and
        /// travel_site or straight to travel_arrived. Each phase checks CurrentAction so a resumed
        /// routine continues from where it stopped.
        /// </summary>
        IEnumerator<Step> TravelLeaderRoutine(Resident r)
        {
            var travel = r.Record.Travel;
            var def = TravelOf(travel);
            double spacing = options.SettlementSpacing;
            double radius = spacing * def.SearchRadius;
            var state = r.Record.SimulationState;
            var progress = state.TravelAction;
            r.Activity = "traveling";
            if (state.CurrentAction == "travel_prepare")
            {
                progress.Start = r.Record.Position;
                // Start equals end here, so the search area around the path is just a circle
                // around the current position.
                if (TryJoin(r, def, progress.Start, progress.Start, radius, false)) yield break;
                // Legs is counted before the next leg is chosen, so FoundingChance sees the leg
                // just begun.
                travel.Legs++;
                progress.Destination = NextLeg(r, travel, spacing * def.LegDistance);
                SetCurrentTaskState(r, r.Task, "travel_moving", state.Goal);
                yield return new CheckpointStep();
            }
            if (state.CurrentAction == "travel_moving")
            {
                yield return MoveTo(progress.Destination.Value, 5d, false);
                // Stops if the travel state was replaced or the resident settled while moving.
                if (r.Record.Travel != travel || r.Settlement != null) yield break;
                if (TryJoin(r, def, progress.Start, r.Record.Position, radius, false)) yield break;
                // Children never found settlements, and foundingPending allows only one site
                // search in the world at a time.
                progress.Founding = !IsChild(r) && !foundingPending && CanFoundOnJourney()
                    && random.NextDouble() < catalog.Emigration.FoundingChance(travel.Legs, def.MaxLegs);
                SetCurrentTaskState(r, r.Task, progress.Founding ? "travel_search" : "travel_arrived", state.Goal);
                yield return new CheckpointStep();
            }
            if (state.CurrentAction == "travel_search")
            {
                if (!progress.SearchCompleted)
                {
                    foundingPending = true;
                    var owner = r.Task;
                    var wait = Await();
                    // The search completes asynchronously. The callback drops its result if the
                    // task changed, the progress object was replaced, the search already
                    // completed, or the owner was aborted.
                    adapter.FindSettlementSiteNear(r.Record.Position, settlements.Select(s => s.Record.Center).ToList(), spacing, radius, Marshal<Vec3?>(found =>
                    {
                        if (!(r.Task == owner && r.Record.SimulationState.TravelAction == progress && !progress.SearchCompleted) || owner.Abort) return;
                        foundingPending = false;
                        progress.FoundingSite = found;
                        progress.SearchCompleted = true;
                        wait.Done = true;
                        SchedulerReadinessChanged(r);
                    }));
                    yield return wait;
                    // A wait that ends without Done counts as a timeout, and the world-wide
                    // pending flag is released.
                    if (!wait.Done)
                    {
                        foundingPending = false;
                        Fail(r, "site_search_timeout");
                        yield break;
                    }
                }
                SetCurrentTaskState(r, r.Task, "travel_site", state.Goal);
                yield return new CheckpointStep();
            }
            if (state.CurrentAction == "travel_site")
            {
                // With no site found, or founding refused, the journey carries on as an ordinary
                // arrival.
                if (progress.FoundingSite.HasValue && FoundOnJourney(r, progress.FoundingSite.Value)) yield break;
                SetCurrentTaskState(r, r.Task, "travel_arrived", state.Goal);
                yield return new CheckpointStep();
            }
            // Before MaxLegs is reached, the routine ends with the travel state intact.
            if (state.CurrentAction == "travel_arrived" && !(travel.Legs < def.MaxLegs)) EndJourney(r, def);
        }

        bool CanFoundOnJourney() => options.MaxPioneerSettlements > 0 && PioneerCount() < options.MaxPioneerSettlements;

        /// <summary>
        /// Conditions are checked again because they may have changed during the search. A site
        /// closer than spacing minus 0.5 to any settlement is rejected. The city kind follows the
        /// origin's worksite, falling back to the first kind. A child follower is not counted among
        /// the founders.
        /// </summary>
        bool FoundOnJourney(Resident leader, Vec3 site)
        {
            var travel = leader.Record.Travel;
            if (IsChild(leader) || !CanFoundOnJourney()) return false;
            if (settlements.Any(s => Vec3.Distance(s.Record.Center, site) < options.SettlementSpacing - 0.5)) return false;
            settlementById.TryGetValue(travel.FromId, out var origin);
            var kind = (origin != null
                    ? catalog.CityKinds.FirstOrDefault(k => string.Equals(k.WorksiteId, origin.Record.CityWorksiteId, StringComparison.OrdinalIgnoreCase))
                    : null)
                ?? catalog.CityKinds.FirstOrDefault();
            if (kind == null) return false;
            var follower = Follower(leader);
            int people = 1 + (follower == null || IsChild(follower) ? 0 : 1);
            var archetype = (travel.ArchetypeId.Length > 0 ? Archetype(travel.ArchetypeId) : null)
                ?? ChooseArchetype(origin?.Residents.Count ?? 0, people);
            // CreateSettlement returns the new id, which is then looked up to get the settlement.
            var founded = settlementById[CreateSettlement(kind, site, origin, archetype, true, travel.Culture)];
            Settle(leader, founded);
            if (follower != null) Settle(follower, founded);
            PioneerSettlementsFounded++;
            JourneysFounded++;
            Diagnostics?.Invoke(string.Format("[GOAP] {0}{1} founded {2} ({3}) after {4} legs at {5}",
                leader.Record.Name, follower != null ? " and " + follower.Record.Name : "", founded.Record.Name,
                founded.Record.ArchetypeId.Length > 0 ? founded.Record.ArchetypeId : founded.Record.StrategyId, travel.Legs, founded.Record.Center));
            return true;
        }

        /// <summary>
        /// First tries joining with double the search radius and no score threshold. The journey
        /// gives up when founding is impossible or Legs reaches twice MaxLegs (6 with MaxLegs 3).
        /// It goes home if the origin exists, has room under the cap, and either the journey is
        /// over or pressure there is below the threshold.
        /// </summary>
        void EndJourney(Resident r, TravelDef def)
        {
            var position = r.Record.Position;
            if (TryJoin(r, def, position, position, options.SettlementSpacing * def.SearchRadius * 2d, true)) return;
            var travel = r.Record.Travel;
            var follower = Follower(r);
            int people = follower != null ? 2 : 1;
            bool givingUp = !CanFoundOnJourney() || !(travel.Legs < 2 * def.MaxLegs);
            bool goHome = settlementById.TryGetValue(travel.FromId, out var origin)
                && (options.PopulationCap <= 0 || origin.Residents.Count + people <= options.PopulationCap)
                && (givingUp || EmigrationPressure(origin, people) < catalog.Emigration.Threshold);
            if (goHome)
            {
                Settle(r, origin);
                if (follower != null) Settle(follower, origin);
                Diagnostics?.Invoke("[GOAP] " + r.Record.Name + " returned to " + origin.Record.Name);
            }
            else
            {
                // Not giving up and not going home: the travel state stays, so the journey can
                // continue.
                if (!givingUp) return;
                foreach (var traveller in follower != null ? new[] { r, follower } : new[] { r })
                {
                    traveller.Record.Travel = null;
                    traveller.Goal = "wander";
                }
                Dirty = true;
                Diagnostics?.Invoke("[GOAP] " + r.Record.Name + " gave up the journey and wanders on");
            }
        }

        /// <summary>
        /// Looks at settlements within radius of the segment from "from" to "to", skipping the
        /// origin, and keeps the best-scoring one that accepts the group. The &amp;&amp; binds
        /// tighter than ||: a candidate is skipped when it is unforced and below JoinThreshold, or
        /// when it does not beat the best score. Each refusal of a better candidate increments
        /// ImmigrationsRefused.
        /// </summary>
        bool TryJoin(Resident leader, TravelDef def, Vec3 from, Vec3 to, double radius, bool force)
        {
            var travel = leader.Record.Travel;
            var follower = Follower(leader);
            int people = follower != null ? 2 : 1;
            Settlement chosen = null;
            double best = double.NegativeInfinity;
            foreach (var s in settlements)
            {
                if (s.Record.Id == travel.FromId) continue;
                if (SegmentDistance(s.Record.Center, from, to) > radius) continue;
                double distance = Vec3.Distance(s.Record.Center, to);
                double score = def.Score(FreeBeds(s), OpenJobs(s), MarketOf(s) != null, s.Residents.Count, options.PopulationCap, distance, Math.Max(radius, 1d));
                if (!force && score < def.JoinThreshold || score <= best) continue;
                if (ImmigrationRefusal(s, travel.Culture, travel.FromId, people).Length > 0)
                {
                    ImmigrationsRefused++;
                }
                else
                {
                    chosen = s;
                    best = score;
                }
            }
            if (chosen == null) return false;
            RecordArrival(chosen);
            Settle(leader, chosen);
            if (follower != null) Settle(follower, chosen);
            JourneysJoined++;
            Diagnostics?.Invoke(string.Format("[GOAP] {0}{1} joined {2} after {3} legs (score {4:0.00})",
                leader.Record.Name, follower != null ? " and " + follower.Record.Name : "", chosen.Record.Name, travel.Legs, best));
            return true;
        }

        /// <summary>
        /// Projects p onto the segment, clamps to its ends, and treats a near-zero segment as the
        /// point a. For p (5,3,0), a (0,0,0) and b (10,0,0), t is 0.5 and the distance is 3.
        /// </summary>
        static double SegmentDistance(Vec3 p, Vec3 a, Vec3 b)
        {
            var segment = b - a;
            double lengthSq = Vec3.Dot(segment, segment);
            double t = lengthSq < 1e-09 ? 0d : Math.Max(0d, Math.Min(1d, Vec3.Dot(p - a, segment) / lengthSq));
            return Vec3.Distance(p, a + segment * t);
        }

        /// <summary>
        /// If the leader is gone or no longer travelling, the follower settles in the leader's
        /// settlement when there is one. Otherwise it becomes a leader itself. While following, it
        /// walks to a point offset from the leader's position, then waits.
        /// </summary>
        IEnumerator<Step> TravelFollowerRoutine(Resident r)
        {
            var state = r.Record.SimulationState;
            var progress = state.TravelAction;
            var leader = Partner(r);
            if (leader == null || leader.Record.Travel == null)
            {
                if (leader?.Settlement != null) Settle(r, leader.Settlement);
                else if (r.Record.Travel != null)
                {
                    r.Record.Travel.Leader = true;
                    Dirty = true;
                }
                yield break;
            }
            r.Activity = "traveling";
            if (state.CurrentAction == "travel_prepare")
            {
                progress.Start = r.Record.Position;
                progress.Destination = Offset(leader.Record.Position, 3d);
                SetCurrentTaskState(r, r.Task, "travel_moving", state.Goal);
                yield return new CheckpointStep();
            }
            if (state.CurrentAction == "travel_moving")
            {
                yield return MoveTo(progress.Destination.Value, 4d, false);
                SetCurrentTaskState(r, r.Task, "travel_following", state.Goal);
                yield return new CheckpointStep();
            }
            // Reached every run, including on resume from any phase, so the follower always waits
            // ten seconds before the routine ends.
            yield return new WorkStep { Seconds = 10d, Activity = "traveling" };
        }
    }
}
