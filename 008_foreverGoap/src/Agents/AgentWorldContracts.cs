/*
 * Defines the contracts between the agent simulation, its host world and its storage: enums for
 * scopes, trade sides and pipeline stages, and adapter interfaces that answer through callbacks
 * instead of return values. It also defines the snapshot that carries every persisted record of a
 * world. AgentWorldSnapshots copies a snapshot by rebuilding every list, map and array, so adding,
 * removing or overwriting entries in the copy leaves the source untouched. It also packs count,
 * relation and modifier maps into semicolon-separated "key=value" text and parses that text back,
 * skipping entries it cannot read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Authority;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    public enum ActionScope { None, Resident, Town }
    public enum DefinitionIssueSeverity { Error, Warning }
    public enum PersistenceCheckpointStatus { Pending, Durable, Failed }
    public enum ResidentSimulationTier { Full, Reduced, Abstract }
    public enum PlayerTradeKind { Buy, Sell, Stock, Collect }
    /// <summary>Buy is the ask a buyer pays the market, Sell the bid the market pays a seller.</summary>
    public enum TradeSide { Buy, Sell }
    public enum SimulationStage
    {
        ActionSerialization, AuthoritySave, Checkpoint, DiagnosticOutput, DomainClone, DomainTransition, Intent,
        JournalChecksum, JournalDeltaBuild, JournalEncoding, JournalFlush, JournalSerialization, JournalValidation,
        QueueSnapshot, Rescheduling, ResidentScheduling, SchedulerExport, Snapshot
    }
    public delegate double NegotiationFactor(TradeSide side, string resourceKey, Guid traderId, Guid marketSettlementId);

    /// <summary>
    /// Supplies the values a formula refers to: Identifier resolves a bare name, and Function
    /// evaluates a named function on a string argument.
    /// </summary>
    public interface IFormulaContext
    {
        double Identifier(string name);
        /// <summary>Null when the function is unknown.</summary>
        double? Function(string name, string argument);
    }

    /// <summary>The game world the settlements live in: terrain, time, paths and resource nodes. Callbacks may run on any thread.</summary>
    public interface IWorldAdapter
    {
        double GameHours { get; }
        double NormalHoursPerSecond { get; }
        double LocalHour(Vec3 position);
        Vec3 ProjectToSurface(Vec3 position);
        void ClearFootprint(Vec3 center, double radius);
        /// <summary>
        /// The path arrives through done rather than as a return value, so a caller cannot rely on
        /// it being ready when FindPath returns.
        /// </summary>
        void FindPath(Vec3 from, Vec3 to, Action<IReadOnlyList<Vec3>> done);
        void FindResource(List<string> kinds, Vec3 near, double radius, List<string> reserved, Action<ResourceNode> done);
        /// <summary>Answers a free site within radius of near, at least spacing from every centre, or null.</summary>
        void FindSettlementSiteNear(Vec3 near, List<Vec3> centers, double spacing, double radius, Action<Vec3?> done);
    }

    /// <summary>
    /// Adds harvesting to the world adapter, so a host that implements only IWorldAdapter offers no
    /// Harvest call.
    /// </summary>
    public interface IResourceInteractionAdapter : IWorldAdapter
    {
        void Harvest(ResourceHarvestRequest request, Action<ResourceHarvestResult> done);
    }

    /// <summary>
    /// Load and Save move a whole snapshot at once and synchronously, not record by record.
    /// </summary>
    public interface ISettlementStore
    {
        AgentWorldSnapshot Load();
        void Save(AgentWorldSnapshot snapshot);
        string Description { get; }
    }

    public interface ISettlementRecoveryPreparation
    {
        void PrepareRecovery(AgentWorldSnapshot snapshot);
    }

    /// <summary>Terminal command receipts kept by the store after the world dropped them.</summary>
    public interface IWorldCommandReceiptArchive
    {
        bool IsAvailable { get; }
        long ConfirmationVersion { get; }
        bool Contains(Guid commandId);
        bool IsConfirmedTerminal(WorldCommandReceipt receipt);
        Task<WorldCommandReceipt> LoadAsync(Guid commandId, CancellationToken ct);
    }

    public interface IWorldCommandReceiptArchiveProvider
    {
        IWorldCommandReceiptArchive ReceiptArchive { get; }
    }

    /// <summary>
    /// Every list starts empty rather than null, so loaders can add to them directly; Scheduler
    /// alone may be null, and Clone keeps it null.
    /// </summary>
    public sealed class AgentWorldSnapshot
    {
        public long SnapshotRevision;
        public double SavedHours;
        public List<SettlementRecord> Settlements = new();
        public List<BuildingRecord> Buildings = new();
        public List<ResidentRecord> Residents = new();
        public List<ResidentActionStateRecord> ActionStates = new();
        public List<WorldCommandReceipt> CommandReceipts = new();
        public List<PendingWorldAction> PendingWorldActions = new();
        public List<MigrationArrivalRecord> MigrationArrivals = new();
        public SimulationEventQueueSnapshot Scheduler;
    }

    /// <summary>The stored form of a resident's active action: its phase and the serialized simulation state.</summary>
    public sealed class ResidentActionStateRecord
    {
        /// <summary>
        /// Defaults to 1, the only value IsSupportedFormatVersion accepts, so a record carrying any
        /// other number fails that check.
        /// </summary>
        public int FormatVersion = 1;
        public Guid Id, ResidentId, CommandId;
        public long Revision;
        /// <summary>
        /// These strings start empty rather than null, so a record that sets none of them still
        /// reads as blank text.
        /// </summary>
        public string IntentKind = "", IntentTarget = "", UnitKey = "", Phase = "", Payload = "";
        public double SimulationTimeHours;
        public static bool IsSupportedFormatVersion(int version) => version == 1;
        /// <summary>
        /// MemberwiseClone is shallow, but every field is a value type or an immutable string, so
        /// the copy shares nothing the source can change.
        /// </summary>
        public ResidentActionStateRecord Copy() => (ResidentActionStateRecord)MemberwiseClone();
    }

    /// <summary>The JSON a checkpoint captured for a state instance, kept on the instance itself.</summary>
    internal static class CheckpointActionPayloadCache
    {
        /// <summary>
        /// Storing null clears the cached payload, because TryGetValue treats null as absent.
        /// </summary>
        internal static void Remember(ResidentSimulationState state, string payload) => state.SerializedCheckpointPayload = payload;
        /// <summary>
        /// Assigns the field to payload first and then tests it, so payload is null exactly when
        /// the result is false.
        /// </summary>
        internal static bool TryGetValue(ResidentSimulationState state, out string payload) => (payload = state.SerializedCheckpointPayload) != null;
    }

    public static class AgentWorldSnapshots
    {
        /// <summary>
        /// The lists and maps are rebuilt and each element goes through its own clone or Copy;
        /// Scheduler is cloned only when present.
        /// </summary>
        public static AgentWorldSnapshot Clone(AgentWorldSnapshot s) => new()
        {
            SnapshotRevision = s.SnapshotRevision, SavedHours = s.SavedHours,
            Settlements = s.Settlements.Select(CloneSettlement).ToList(),
            Buildings = s.Buildings.Select(CloneBuilding).ToList(),
            Residents = s.Residents.Select(CloneResident).ToList(),
            ActionStates = s.ActionStates.Select(a => a.Copy()).ToList(),
            CommandReceipts = s.CommandReceipts.Select(r => r.Copy()).ToList(),
            PendingWorldActions = s.PendingWorldActions.Select(p => p.Copy()).ToList(),
            MigrationArrivals = s.MigrationArrivals.Select(m => m.Copy()).ToList(),
            Scheduler = s.Scheduler?.Clone()
        };

        /// <summary>
        /// Rebuilds the map with a case-insensitive comparer whatever the source used; the
        /// Dictionary copy constructor throws if the source holds two keys that differ only in
        /// case.
        /// </summary>
        static Dictionary<string, T> Map<T>(Dictionary<string, T> m) => new(m, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Scalar fields are assigned as they are, while the five maps are rebuilt through Map so
        /// the copy's maps are separate objects.
        /// </summary>
        public static SettlementRecord CloneSettlement(SettlementRecord r) => new()
        {
            Id = r.Id, Name = r.Name, StrategyId = r.StrategyId, CityWorksiteId = r.CityWorksiteId, Center = r.Center,
            ColorRgba = r.ColorRgba, FoundedHours = r.FoundedHours, LastGrowthHours = r.LastGrowthHours,
            Stock = Map(r.Stock), Orders = Map(r.Orders), ArchetypeId = r.ArchetypeId, Culture = r.Culture,
            StockQuality = Map(r.StockQuality), Conflicts = Map(r.Conflicts), TradeTies = Map(r.TradeTies),
            BootstrapSpawned = r.BootstrapSpawned, AffiliatedSettlementId = r.AffiliatedSettlementId, Treasury = r.Treasury
        };

        /// <summary>
        /// Delivered is cloned as a new array so the copy has its own slots; Delivered must not be
        /// null here.
        /// </summary>
        public static BuildingRecord CloneBuilding(BuildingRecord b) => new()
        {
            Id = b.Id, SettlementId = b.SettlementId, WorksiteId = b.WorksiteId, Position = b.Position, Yaw = b.Yaw,
            Completed = b.Completed, Revision = b.Revision, Delivered = (int[])b.Delivered.Clone(), OwnerPlayer = b.OwnerPlayer,
            Modifiers = Map(b.Modifiers), Coins = b.Coins, Ledger = Map(b.Ledger), LedgerQuality = Map(b.LedgerQuality)
        };

        /// <summary>
        /// Travel may be null and stays null in the copy, while SimulationState must be non-null
        /// because Copy is called on it directly.
        /// </summary>
        public static ResidentRecord CloneResident(ResidentRecord r) => new()
        {
            Id = r.Id, SettlementId = r.SettlementId, Name = r.Name, JobId = r.JobId, Gender = r.Gender, Position = r.Position,
            Hunger = r.Hunger, Social = r.Social, Energy = r.Energy, CarryKey = r.CarryKey, CarryAmount = r.CarryAmount,
            HomeId = r.HomeId, PartnerId = r.PartnerId, BornHours = r.BornHours, Coins = r.Coins, CarryQuality = r.CarryQuality,
            Travel = r.Travel?.Copy(), SimulationState = r.SimulationState.Copy()
        };

        /// <summary>"key=value;key=value" in enumeration order.</summary>
        public static string EncodeCounts(Dictionary<string, int> counts) =>
            string.Join(";", counts.Select(e => e.Key + "=" + e.Value.ToString(CultureInfo.InvariantCulture)));

        /// <summary>Reads EncodeCounts text; blank text gives an empty map and unreadable entries are skipped.</summary>
        public static Dictionary<string, int> DecodeCounts(string text)
        {
            // Keys are case-insensitive, so a later entry replaces an earlier one: "Wood=3;wood=5"
            // gives one entry with value 5, and "a=1;b=x;=4" gives only a=1.
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, value) in Entries(text))
                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) result[key] = n;
            return result;
        }

        /// <summary>Conflicts as "c:key=value", trade ties as "t:key=value", in one list.</summary>
        public static string EncodeRelations(Dictionary<string, int> conflicts, Dictionary<string, int> ties) =>
            string.Join(";", conflicts.Select(e => "c:" + e.Key + "=" + e.Value.ToString(CultureInfo.InvariantCulture))
                .Concat(ties.Select(e => "t:" + e.Key + "=" + e.Value.ToString(CultureInfo.InvariantCulture))));

        public static (Dictionary<string, int> conflicts, Dictionary<string, int> ties) DecodeRelations(string text)
        {
            var conflicts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var ties = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, value) in Entries(text))
                if (key.Length > 2 && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                {
                    // Keys are already trimmed by Entries, so " c:n=1" still counts as a conflict
                    // named n.
                    if (key.StartsWith("c:", StringComparison.Ordinal)) conflicts[key.Substring(2)] = n;
                    else if (key.StartsWith("t:", StringComparison.Ordinal)) ties[key.Substring(2)] = n;
                }
            return (conflicts, ties);
        }

        /// <summary>Modifier expiry hours as "key=hours", written round-trip exact.</summary>
        public static string EncodeModifiers(Dictionary<string, double> modifiers) =>
            string.Join(";", modifiers.Select(e => e.Key + "=" + e.Value.ToString("R", CultureInfo.InvariantCulture)));

        /// <summary>
        /// NumberStyles.Float also accepts exponent forms such as "1E+20", which round-trip
        /// formatting can write.
        /// </summary>
        public static Dictionary<string, double> DecodeModifiers(string text)
        {
            var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, value) in Entries(text))
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double hours)) result[key] = hours;
            return result;
        }

        /// <summary>
        /// Splits on the last '=' of each part, so a key containing '=' survives a round trip: key
        /// "a=b" with value 3 is written "a=b=3" and read back as "a=b". A key containing ';' is
        /// split into separate parts.
        /// </summary>
        static IEnumerable<(string Key, string Value)> Entries(string text)
        {
            // Null text is read as empty; splitting empty text gives one empty part, which the
            // check below skips, so the result is empty.
            foreach (var part in (text ?? "").Split(';'))
            {
                int at = part.LastIndexOf('=');
                // A part with no '=' or one starting with '=' is skipped, and both sides are
                // trimmed.
                if (at > 0) yield return (part.Substring(0, at).Trim(), part.Substring(at + 1).Trim());
            }
        }
    }
}
