/*
 * Builds read-only snapshots of the agent world from its live settlements, buildings, player sites
 * and residents, and declares the nested runtime types those snapshots read. SettlementFact
 * packages one settlement's record, relations, buildings, residents and open player sites.
 * BuildView assembles a versioned world view, and for each settlement's needs it builds a fresh
 * SettlementFact and passes it to a SettlementEvaluator. BuildingDetail supplies each building's
 * status text. TaskRun walks a resident's task through an enumerator of Step objects; Settlement,
 * Building and Resident each hold a live record beside a separate checkpoint record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    public sealed partial class AgentWorld
    {
        /// <summary>
        /// Stock and Orders are copied into new case-insensitive dictionaries, so edits to the fact
        /// do not reach the settlement record. A LastGrowthHours still at the double.MinValue
        /// sentinel is reported as the finite value -1000000.
        /// </summary>
        private SettlementFact SettlementFact(Settlement s)
        {
            var f = new SettlementFact { Id = s.Record.Id, Name = s.Record.Name, StrategyId = s.Record.StrategyId, CityWorksiteId = s.Record.CityWorksiteId, Center = s.Record.Center, LocalHour = adapter.LocalHour(s.Record.Center), FoundedHours = s.Record.FoundedHours, LastGrowthHours = s.Record.LastGrowthHours == double.MinValue ? -1000000 : s.Record.LastGrowthHours, BootstrapSpawned = s.Record.BootstrapSpawned, ArchetypeId = s.Record.ArchetypeId, Culture = s.Record.Culture, AffiliatedSettlementId = s.Record.AffiliatedSettlementId, Treasury = s.Record.Treasury, Stock = new Dictionary<string, int>(s.Record.Stock, StringComparer.OrdinalIgnoreCase), Orders = new Dictionary<string, int>(s.Record.Orders, StringComparer.OrdinalIgnoreCase) };
            // Only other settlements that have a market are classified. Alliance is tested first,
            // so a pair that is both allied and hostile lands only in Allies. A pair that is
            // neither goes into no list.
            foreach (var o in settlements)
                if (o != s && MarketOf(o) != null)
                {
                    if (Allied(s.Record.Id, o.Record.Id)) f.Allies.Add(o.Record.Id);
                    else if (Hostile(s.Record.Id, o.Record.Id)) f.Hostile.Add(o.Record.Id);
                }
            // Completed buildings report an empty Delivered list. Unfinished ones get a copy of
            // their delivery counts. Only the names of modifiers are passed on.
            foreach (var b in s.Buildings) f.Buildings.Add(new BuildingFact { Id = b.Record.Id, WorksiteId = b.Record.WorksiteId, Completed = b.Record.Completed, Progress = b.Progress, Position = b.Record.Position, Delivered = b.Record.Completed ? new List<int>() : b.Record.Delivered.ToList(), Modifiers = b.Record.Modifiers.Keys.ToList() });
            // IsAdolescent means a child who can already work. Busy counts pending social
            // approaches as well as a running task. With no task, Task is "" and SiteId is
            // Guid.Empty.
            foreach (var r in s.Residents)
                f.Residents.Add(new ResidentSummary
                {
                    Id = r.Record.Id, JobId = r.Record.JobId, Gender = r.Record.Gender, PartnerId = r.Record.PartnerId, HomeId = r.Record.HomeId, Sleeping = r.Sleeping, Hunger = r.Record.Hunger, AgeDays = (float)AgeDays(r), IsChild = IsChild(r), IsAdolescent = IsChild(r) && CanWork(r), Position = r.Record.Position, Energy = r.Record.Energy, Social = r.Record.Social,
                    CarryAmount = r.Record.CarryAmount, Busy = r.Task != null || r.SocialApproaches.Count > 0, Task = r.Task?.Kind ?? "", SiteId = r.Task?.SiteId ?? Guid.Empty, Conversing = r.Conversation != null
                });
            // Only unfinished player sites assigned to this settlement are listed. Completed is
            // left at its default here.
            foreach (var b in playerSites) if (!b.Record.Completed && b.Record.SettlementId == s.Record.Id) f.PlayerSites.Add(new BuildingFact { Id = b.Record.Id, WorksiteId = b.Record.WorksiteId, Progress = b.Progress, Position = b.Record.Position, Delivered = b.Record.Delivered.ToList() });
            return f;
        }
        /// <summary>
        /// Territory radius grows from the options and the current resident count, and strength is
        /// derived from that radius.
        /// </summary>
        SettlementView TerritoryView(Settlement s)
        {
            var r = SettlementTerritory.Radius(options.Territory, s.Residents.Count);
            return new SettlementView { Id = s.Record.Id, Name = s.Record.Name, StrategyId = s.Record.StrategyId, Center = s.Record.Center, ColorRgba = s.Record.ColorRgba, Residents = s.Residents.Count, TerritoryRadius = (float)r, TerritoryStrength = (float)SettlementTerritory.Strength(options.Territory, r) };
        }
        /// <summary>
        /// Rebuilds a territory view for every settlement on each call. Returns the winning
        /// settlement's id, or null when no settlement owns the position.
        /// </summary>
        public Guid? TerritoryOwner(Vec3 position) { var o = SettlementTerritory.Owner(settlements.Select(TerritoryView).ToList(), position); return o == null ? null : (Guid?)o.Id; }
        public AgentWorldView BuildView()
        {
            // Each call raises viewVersion by one, so later views carry larger versions. The
            // timestamp is in Stopwatch ticks.
            var v = new AgentWorldView { Version = ++viewVersion, Hours = Hours, SampledAtTimestamp = System.Diagnostics.Stopwatch.GetTimestamp() };
            foreach (var s in settlements)
            {
                v.Settlements.Add(TerritoryView(s));
                // Up is the normalized position, so each building is oriented radially from the
                // origin. Settlement buildings scale by options.BuildingScale, while player sites
                // below use Scale(b.Def).
                foreach (var b in s.Buildings) v.Buildings.Add(new BuildingView { Id = b.Record.Id, SettlementId = s.Record.Id, WorksiteId = b.Record.WorksiteId, Position = b.Record.Position, Up = b.Record.Position.Normalized(), Yaw = b.Record.Yaw, Size = new Vec3(b.Def.ScaleX, b.Def.ScaleY, b.Def.ScaleZ) * options.BuildingScale, ColorRgba = b.Def.ColorRgba, Progress = b.Progress, Completed = b.Record.Completed, Detail = BuildingDetail(s, b) });
                // Needs is a comma-joined list of the ids of the active needs. It rebuilds a full
                // SettlementFact and evaluator for every settlement in every view.
                v.SettlementStatus.Add(new SettlementStatus { Name = s.Record.Name, StrategyId = s.Record.StrategyId, Residents = s.Residents.Count, Buildings = s.Buildings.Count(b => b.Record.Completed), UnderConstruction = s.Buildings.Count(b => !b.Record.Completed), Stock = AgentWorldSnapshots.EncodeCounts(s.Record.Stock), Goal = s.Goal, Needs = string.Join(",", new SettlementEvaluator(catalog, SettlementFact(s), options.ResidentsPerExtraWorker).ActiveNeeds().Select(n => n.Item1.Id)) });
            }
            // Player sites are added whether complete or not. BuildingDetail gets no settlement
            // here, so it yields only construction text or "".
            foreach (var b in playerSites)
                v.Buildings.Add(new BuildingView { Id = b.Record.Id, SettlementId = b.Record.SettlementId, WorksiteId = b.Record.WorksiteId, Position = b.Record.Position, Up = b.Record.Position.Normalized(), Yaw = b.Record.Yaw, Size = new Vec3(b.Def.ScaleX, b.Def.ScaleY, b.Def.ScaleZ) * Scale(b.Def), ColorRgba = b.Def.ColorRgba, Progress = b.Progress, Completed = b.Record.Completed, Detail = BuildingDetail(null, b), OwnerPlayer = b.Record.OwnerPlayer });
            // Every resident in residentById is listed, whatever its settlement.
            foreach (var r in residentById.Values)
            {
                // Carry reads like "wood x3", or "" when nothing is carried. StepProgress is the
                // finished share of a work step: Total 10 with Seconds 4 left gives 0.6. It is -1
                // for other steps, no task, or a zero Total. WorksiteId is "" when the task site
                // is not in buildingById.
                var add = new ResidentView { Id = r.Record.Id, SettlementId = r.Record.SettlementId, Name = r.Record.Name, JobId = r.Record.JobId, Gender = r.Record.Gender, Position = r.Record.Position, Activity = r.Activity, Goal = r.Goal, IsChild = IsChild(r), Sleeping = r.Sleeping, Hunger = r.Record.Hunger, Energy = r.Record.Energy, Carry = r.Record.CarryAmount > 0 ? r.Record.CarryKey + " x" + r.Record.CarryAmount : "", Task = r.Task?.Kind ?? "", TaskTarget = r.Task?.Target ?? "", WorksiteId = r.Task != null && buildingById.TryGetValue(r.Task.SiteId, out var task) ? task.Record.WorksiteId : "", StepProgress = r.Task?.Current is WorkStep ws && ws.Total > 0 ? (float)(1 - ws.Seconds / ws.Total) : -1 };
                // PartnerName stays "" when PartnerId matches no resident, which includes an unset
                // Guid.Empty partner.
                add.HasHome = r.Record.HomeId != Guid.Empty; add.HasPartner = r.Record.PartnerId != Guid.Empty; add.PartnerId = r.Record.PartnerId; add.PartnerName = residentById.TryGetValue(r.Record.PartnerId, out var partner) ? partner.Record.Name : "";
                // Age is scaled so that options.ChildDays equals 18 years: 5 days with ChildDays
                // 10 gives 9.
                add.AgeDays = (float)AgeDays(r); add.EquivalentAgeYears = (float)(AgeDays(r) * 18 / options.ChildDays);
                v.Residents.Add(add);
            }
            return v;
        }
        /// <summary>
        /// Checks run in order. An unfinished building with a blueprint shows delivery progress.
        /// Without a settlement the result is "". A home shows its resident count, and storage
        /// shows stock. Anything else yields "".
        /// </summary>
        internal static string BuildingDetail(Settlement s, Building b)
        {
            if (!b.Record.Completed && b.Blueprint != null)
            {
                var c = new List<string>();
                for (int i = 0; i < b.Blueprint.Costs.Count; i++)
                {
                    // A Delivered array shorter than the cost list counts the missing entries as
                    // 0.
                    var r = b.Blueprint.Costs[i]; var d = i < b.Record.Delivered.Length ? b.Record.Delivered[i] : 0;
                    // A cost with an empty key is shown by its tags joined with "/", giving
                    // entries like "stone=2/5".
                    var k = r.Key.Length > 0 ? r.Key : string.Join("/", r.Tags); c.Add(k + "=" + d.ToString(CultureInfo.InvariantCulture) + "/" + r.Amount.ToString(CultureInfo.InvariantCulture));
                }
                return "construction:" + string.Join(";", c);
            }
            if (s == null) return "";
            // Residents are counted by HomeId, so this applies to any building someone lives in.
            var residents = s.Residents.Count(r => r.Record.HomeId == b.Record.Id); if (residents > 0) return "residents:" + residents.ToString(CultureInfo.InvariantCulture);
            // Storage shows the whole settlement's stock, not a per-building amount. Zero entries
            // are dropped and at most the four largest are shown.
            if (b.Def.IsStorage) return "storage:" + string.Join(";", s.Record.Stock.Where(e => e.Value > 0).OrderByDescending(e => e.Value).Take(4).Select(e => e.Key + "=" + e.Value.ToString(CultureInfo.InvariantCulture)));
            return "";
        }

        /// <summary>
        /// True when h lies more than 24 hours before the current Hours.
        /// </summary>
        private bool Stale(double h) => h < Hours - 24;
        /// <summary>
        /// This removes the component along up. The result is a true tangent only when up is
        /// unit length.
        /// </summary>
        private static Vec3 TangentVelocity(Vec3 v, Vec3 up) => v - up * Vec3.Dot(v, up);
        /// <summary>
        /// Keeps only arrival hours from strictly less than 24 hours ago.
        /// </summary>
        private MigrationArrivalRecord Arrival(KeyValuePair<Guid, List<double>> x) => new MigrationArrivalRecord { SettlementId = x.Key, Hours = x.Value.Where(hour => Hours - hour < 24).ToList() };
        private bool SettlementTick(Resident r) => !Present(r);
        /// <summary>
        /// These three predicates all match a resident against pendingCheckpointResidentId; 83 and
        /// 85 have identical bodies.
        /// </summary>
        private bool IsPendingCheckpointRecord((Resident r, double remaining, double hours) item) => item.r.Record.Id == pendingCheckpointResidentId;
        private bool IsPendingCheckpointResident(Resident r) => r.Record.Id == pendingCheckpointResidentId;
        private bool IsPendingCheckpointMessage((Resident r, double remaining, double hours) item) => item.r.Record.Id == pendingCheckpointResidentId;
        sealed class CheckpointOwner { internal ResidentSimulationState State; internal TaskRun Task = null; }

        /// <summary>
        /// A market is either a settlement or a standalone site. Every member prefers the
        /// settlement's record and falls back to the site's ledger, quality, coins and owner.
        /// Settlements report no owning player.
        /// </summary>
        sealed class MarketVenue { public Settlement Settlement; public Building Site = null; public Guid Id => Settlement?.Record.Id ?? Site.Record.Id; public Dictionary<string, int> Stock => Settlement?.Record.Stock ?? Site.Record.Ledger; public Dictionary<string, int> Quality => Settlement?.Record.StockQuality ?? Site.Record.LedgerQuality; public int Till { get => Settlement?.Record.Treasury ?? Site.Record.Coins; set { if (Settlement != null) Settlement.Record.Treasury = value; else Site.Record.Coins = value; } } public string OwnerPlayer => Settlement == null ? Site.Record.OwnerPlayer : ""; }
        sealed class SchedulerSlot { public Guid ResidentId; public double DiscontinuityAt; public long ChangeVersion; public Settlement Region; public SimulationEventContext Context; public SimulationEventSnapshot ExportSource, CheckpointExport, DeferredCheckpoint; public string EventId = ""; public long ActivatedTick = -1; public string OwnerId = ""; }
        internal sealed class Settlement
        {
            /// <summary>
            /// Record is the live state, and CheckpointRecord is a separate slot. Buildings and
            /// Residents are the settlement's members that the view and fact builders iterate.
            /// </summary>
            public SettlementRecord Record = new SettlementRecord(); public StrategyDef Strategy = new StrategyDef(); public SettlementRecord CheckpointRecord; public bool PlacementPending;
            public readonly List<Building> Buildings = new List<Building>();
            public readonly List<Resident> Residents = new List<Resident>();
            public string Goal = "";
        }
        internal sealed class Building
        {
            public BuildingRecord Record = new BuildingRecord();
            public WorksiteDef Def = new WorksiteDef();
            public BuildingRecord CheckpointRecord;
            public BlueprintDef Blueprint;
            public double Radius;
            /// <summary>
            /// Completed buildings report 1 and those without a blueprint report 0. Otherwise
            /// progress is delivered units over TotalUnits: deliveries {2,3} of 10 give 0.5.
            /// Math.Max(1, …) avoids a zero divisor, and the result is not clamped.
            /// </summary>
            public float Progress => Record.Completed ? 1 : Blueprint == null ? 0 : Record.Delivered.Sum() / (float)Math.Max(1, Blueprint.TotalUnits);
        }
        internal sealed class Resident
        {
            public ResidentRecord Record = new ResidentRecord();
            public ResidentRecord CheckpointRecord;
            public ResidentSimulationState CheckpointActionState;
            public ResidentActionStateRecord CheckpointAction;
            public Settlement Settlement;
            public TaskRun Task;
            public bool Sleeping;
            public Guid LastCommand;
            public CommandStatus LastStatus;
            public Conversation Conversation;
            public Conversation CarriedConversation;
            public string Activity = "idle", Goal = "", LastReason = "";
            public Vec3 TierCheckPosition;
            /// <summary>
            /// A non-empty set marks the resident Busy in SettlementFact.
            /// </summary>
            public readonly HashSet<Resident> SocialApproaches = new HashSet<Resident>();
        }
        /// <summary>
        /// Empty base type; a TaskRun yields Step subclasses through Routine and holds the active
        /// one in Current.
        /// </summary>
        internal abstract class Step { }
        internal sealed class Conversation
        {
            public Guid Id = Guid.NewGuid();
            public readonly HashSet<Resident> Participants = new HashSet<Resident>();
        }
        /// <summary>
        /// Tolerance defaults to 1.5.
        /// </summary>
        internal sealed class MoveStep : Step { public Vec3 Target; public List<Vec3> Path; public int Index; public bool Requested; public long RequestedMs; public double StalledSeconds; public bool RequirePath; public double Tolerance = 1.5; }
        /// <summary>
        /// Seconds is the time remaining out of Total; BuildView derives StepProgress from the two.
        /// </summary>
        internal sealed class WorkStep : Step { public double Seconds, Total; public string Activity = ""; }
        internal sealed class AwaitStep : Step { public bool Done; public long DeadlineMs; }
        /// <summary>
        /// With no condition set, the default condition is already true.
        /// </summary>
        internal sealed class UntilStep : Step { public Func<bool> Condition = () => true; public string Activity = ""; }
        internal sealed class CheckpointStep : Step { }
        internal sealed class TaskRun
        {
            public Guid CommandId;
            public Vec3? MovementTarget;
            public string ReservedNode;
            public Guid SiteId;
            public bool Abort;
            public Step Current;
            /// <summary>
            /// Starts as an empty enumerator rather than null, so MoveNext on a fresh TaskRun
            /// returns false.
            /// </summary>
            public IEnumerator<Step> Routine = Enumerable.Empty<Step>().GetEnumerator();
            public string FailReason = "";
            public string UnitKey = "";
            public ResourceNode Node;
            public int Yield;
            public Resident SocialTarget;
            public bool Finalizing;
            /// <summary>
            /// Kind and Target default to "", which the views pass on as-is.
            /// </summary>
            public string Kind = "", Target = "";
        }
    }
}
