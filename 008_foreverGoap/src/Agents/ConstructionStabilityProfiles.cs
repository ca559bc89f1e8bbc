/*
 * Loads structural-stability profiles from JSON and looks up per-module support rules and material
 * contact rules from them. It also compares settlement and building checkpoint records field by
 * field, prices trades for the economy, and keeps resource stock with a running quality total.
 * Parse checks the whole document before it builds the immutable ConstructionStabilityProfiles.
 * TryResolve then picks a binding by definition epoch and hash and checks it against the caller's
 * module catalog. The two record comparers return false for distinct records unless the serialized
 * shape of each record type still matches their fixed field lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    /// <summary>
    /// Support rule for one module, built only by Parse, where Capacity and GroundCapacity lie in
    /// 0..1,000,000 and RequiredSupport in 1..1,000,000.
    /// </summary>
    public sealed class ConstructionStabilityRule
    {
        internal ConstructionStabilityRule(string material, int capacity, int requiredSupport, int groundCapacity)
        { Material = material; Capacity = capacity; RequiredSupport = requiredSupport; GroundCapacity = groundCapacity; }
        public string Material { get; }
        public int Capacity { get; }
        public int RequiredSupport { get; }
        public int GroundCapacity { get; }
    }

    /// <summary>
    /// Material-to-material contact rule; TransmissionBasisPoints is parsed into 1..10,000, where
    /// 10,000 is full transmission, and Loss into 0..1,000,000.
    /// </summary>
    public readonly struct ConstructionStabilityContactRule
    {
        internal ConstructionStabilityContactRule(int transmissionBasisPoints, int loss)
        { TransmissionBasisPoints = transmissionBasisPoints; Loss = loss; }
        public int TransmissionBasisPoints { get; }
        public int Loss { get; }
    }

    public sealed class ConstructionStabilityProfiles
    {
        public const string SourceFile = "construction_stability_profiles.json";
        public const int FormatVersion = 1;
        public const int ModelVersion = 1;
        /// <summary>
        /// MaxSupport is the upper bound for capacity, required support, ground capacity and loss;
        /// FullTransmission is the upper bound for basis points.
        /// </summary>
        const int MaxSupport = 1_000_000, FullTransmission = 10_000;
        const string Format = "forever.structural-stability-profiles";
        /// <summary>
        /// Keyed by definition epoch and hash; the binding for the current definition sits under
        /// epoch 0 with an empty hash.
        /// </summary>
        readonly Dictionary<(long Epoch, string Hash), Binding> bindings;
        /// <summary>
        /// Keyed in supporter-then-dependent order, so a rule for (stone, wood) does not answer a
        /// query for (wood, stone).
        /// </summary>
        readonly Dictionary<(string Supporter, string Dependent), ConstructionStabilityContactRule> contacts;
        /// <summary>
        /// The definition hash the profiles were loaded for; TryResolve rejects any active hash
        /// that differs from it.
        /// </summary>
        readonly string definitionHash;

        /// <summary>
        /// Ties one catalog id and hash to the rules for its modules; Modules is a read-only view
        /// over the dictionary Parse built.
        /// </summary>
        sealed class Binding
        {
            public Binding(string catalogId, string catalogHash, Dictionary<string, ConstructionStabilityRule> modules)
            { CatalogId = catalogId; CatalogHash = catalogHash; Modules = new ReadOnlyDictionary<string, ConstructionStabilityRule>(modules); }
            public string CatalogId { get; }
            public string CatalogHash { get; }
            public IReadOnlyDictionary<string, ConstructionStabilityRule> Modules { get; }
        }

        ConstructionStabilityProfiles(Dictionary<(long, string), Binding> bindings, Dictionary<(string, string), ConstructionStabilityContactRule> contacts, string definitionHash)
        { this.bindings = bindings; this.contacts = contacts; this.definitionHash = definitionHash; }

        public bool TryResolve(long activeEpoch, string activeHash, long siteEpoch, string siteHash,
            ConstructionModuleCatalog catalog, string moduleId, out ConstructionStabilityRule rule)
        {
            // Cleared first so every false return leaves rule null.
            rule = null;
            // The site epoch may not be newer than the active one, and a site at the active epoch
            // must carry the active hash. Both hashes must be 64 lowercase hex characters.
            if (activeEpoch <= 0 || siteEpoch <= 0 || siteEpoch > activeEpoch || !Hash(activeHash) || activeHash != definitionHash
                || !Hash(siteHash) || (siteEpoch == activeEpoch && siteHash != activeHash) || catalog == null || string.IsNullOrEmpty(moduleId)) return false;
            // A site at the active epoch uses the epoch-0 binding, which Parse checked against the
            // current catalog; an older site uses the binding stored under its own epoch and hash.
            var key = siteEpoch == activeEpoch ? (0L, string.Empty) : (siteEpoch, siteHash);
            Binding binding;
            ConstructionModuleDefinition definition;
            ConstructionStabilityRule resolved;
            // The binding must name the same catalog id and hash the caller passes, and the module
            // must exist both in that catalog and in the binding. A rule with ground capacity is
            // refused for a module with no terrain support faces.
            if (!bindings.TryGetValue(key, out binding) || binding.CatalogId != catalog.Id || binding.CatalogHash != catalog.Hash
                || !catalog.Modules.TryGetValue(moduleId, out definition) || !binding.Modules.TryGetValue(moduleId, out resolved)
                || resolved.GroundCapacity > 0 && definition.TerrainSupportFaces.Count == 0) return false;
            rule = resolved;
            return true;
        }

        /// <summary>
        /// A null material becomes the empty string, which Parse never accepts as a key, so a null
        /// material always misses.
        /// </summary>
        public bool TryContact(string supporterMaterial, string dependentMaterial, out ConstructionStabilityContactRule rule)
            => contacts.TryGetValue((supporterMaterial ?? string.Empty, dependentMaterial ?? string.Empty), out rule);

        internal static ConstructionStabilityProfiles Parse(string text, ConstructionModuleCatalog currentCatalog, string definitionHash)
        {
            // Duplicate property names throw here rather than letting a later value silently win.
            var root = JObject.Parse(text, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // Fields requires exactly this set of properties, so an unknown or missing top-level
            // property rejects the file.
            Fields(root, "format", "version", "modelVersion", "bindings", "contacts");
            if (Text(root["format"]) != Format || Integer(root["version"], 1, 1) != FormatVersion
                || Integer(root["modelVersion"], 1, 1) != ModelVersion) throw new ArgumentException("structural_profile_version_unsupported");
            var bindings = new Dictionary<(long, string), Binding>();
            // Between 1 and 64 bindings are accepted; more or fewer throw.
            foreach (JToken bindingToken in Array(root["bindings"], 1, 64))
            {
                var item = Object(bindingToken);
                Fields(item, "definitionEpoch", "definitionHash", "catalogId", "catalogHash", "modules");
                long epoch = Long(item["definitionEpoch"], 0, long.MaxValue);
                string hash = Text(item["definitionHash"]);
                // Epoch 0 must pair with an empty hash, and any other epoch with a 64-character
                // lowercase hex hash.
                if ((epoch == 0 && hash.Length != 0) || (epoch != 0 && !Hash(hash))) throw new ArgumentException("structural_profile_binding_invalid");
                string catalogId = Text(item["catalogId"]), catalogHash = Text(item["catalogHash"]);
                // A catalog with a fixed hash must match it exactly; any other catalog id must be
                // a recognized data catalog id.
                if (!Hash(catalogHash) || (ConstructionModuleCatalog.TryGetFixedHash(catalogId, out string fixedHash) ? catalogHash != fixedHash
                    : !ConstructionModuleCatalog.IsDataCatalogId(catalogId))) throw new ArgumentException("structural_profile_catalog_invalid");
                // The epoch-0 binding describes the current definition, so it must name the
                // catalog passed in; this also guarantees currentCatalog is non-null for the
                // module checks below.
                if (epoch == 0 && (currentCatalog == null || currentCatalog.Id != catalogId || currentCatalog.Hash != catalogHash))
                    throw new ArgumentException("structural_profile_catalog_invalid");
                var rules = new Dictionary<string, ConstructionStabilityRule>(StringComparer.Ordinal);
                // Each binding lists 1 to 32 modules.
                foreach (JToken throughModuleToken in Array(item["modules"], 1, 32))
                {
                    var through = Object(throughModuleToken);
                    Fields(through, "moduleId", "material", "capacity", "requiredSupport", "groundCapacity");
                    string moduleId = Key(through["moduleId"]);
                    string material = Key(through["material"]);
                    int capacity = Integer(through["capacity"], 0, MaxSupport);
                    int required = Integer(through["requiredSupport"], 1, MaxSupport);
                    int ground = Integer(through["groundCapacity"], 0, MaxSupport);
                    // Module ids must carry the construction.module. prefix. For the current
                    // definition the module must exist in the current catalog, and ground capacity
                    // needs terrain support faces. TryAdd rejects a module listed twice within one
                    // binding.
                    if (!moduleId.StartsWith("construction.module.", StringComparison.Ordinal)
                        || (epoch == 0 && (!currentCatalog.Modules.TryGetValue(moduleId, out ConstructionModuleDefinition definition)
                            || (ground > 0 && definition.TerrainSupportFaces.Count == 0)))
                        || !rules.TryAdd(moduleId, new ConstructionStabilityRule(material, capacity, required, ground)))
                        throw new ArgumentException("structural_profile_module_invalid");
                }
                // Two bindings with the same epoch and hash are rejected.
                if (!bindings.TryAdd((epoch, hash), new Binding(catalogId, catalogHash, rules)))
                    throw new ArgumentException("structural_profile_binding_invalid");
            }
            var contacts = new Dictionary<(string, string), ConstructionStabilityContactRule>();
            // Zero contacts is allowed; up to 4,096 are accepted.
            foreach (JToken contactToken in Array(root["contacts"], 0, 4096))
            {
                var item = Object(contactToken);
                Fields(item, "supporterMaterial", "dependentMaterial", "transmissionBasisPoints", "loss");
                string supporter = Key(item["supporterMaterial"]), dependent = Key(item["dependentMaterial"]);
                var rule = new ConstructionStabilityContactRule(Integer(item["transmissionBasisPoints"], 1, FullTransmission), Integer(item["loss"], 0, MaxSupport));
                // A repeated supporter/dependent pair throws instead of overwriting the first
                // rule.
                if (!contacts.TryAdd((supporter, dependent), rule)) throw new ArgumentException("structural_profile_contact_invalid");
            }
            return new ConstructionStabilityProfiles(bindings, contacts, definitionHash);
        }

        static JObject Object(JToken value) => value as JObject ?? throw new ArgumentException("structural_profile_field_invalid");
        /// <summary>
        /// Throws unless the token is an array with a count within min..max inclusive.
        /// </summary>
        static JArray Array(JToken value, int min, int max) { var items = value as JArray; if (items == null || items.Count < min || items.Count > max) throw new ArgumentException("structural_profile_field_invalid"); return items; }
        /// <summary>
        /// Only a JSON string token is accepted; numbers or other token types are not converted to
        /// text.
        /// </summary>
        static string Text(JToken value) { if (value == null || value.Type != JTokenType.String) throw new ArgumentException("structural_profile_field_invalid"); return value.Value<string>(); }
        /// <summary>
        /// Keys are 1 to 128 characters drawn from lowercase letters, digits, dot, hyphen and
        /// underscore.
        /// </summary>
        static string Key(JToken value) { string text = Text(value); if (text.Length == 0 || text.Length > 128 || text.Any(ch => !((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '.' || ch == '-' || ch == '_'))) throw new ArgumentException("structural_profile_key_invalid"); return text; }
        /// <summary>
        /// Only a JSON integer token within min..max is accepted; a float token such as 3.0 throws.
        /// </summary>
        static long Long(JToken value, long min, long max) { if (value == null || value.Type != JTokenType.Integer) throw new ArgumentException("structural_profile_field_invalid"); long number = value.Value<long>(); if (number < min || number > max) throw new ArgumentException("structural_profile_field_invalid"); return number; }
        /// <summary>
        /// The bounds passed are ints, so the value returned by Long always fits and the checked
        /// cast cannot overflow.
        /// </summary>
        static int Integer(JToken value, int min, int max) => checked((int)Long(value, min, max));
        static bool Hash(string value) => value != null && value.Length == 64 && value.All(ch => (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'));
        /// <summary>
        /// Fails on any property outside names or any name that is absent. A property present with
        /// JSON null passes here but then fails in Text or Long.
        /// </summary>
        static void Fields(JObject value, params string[] names) { if (value.Properties().Any(p => !names.Contains(p.Name, StringComparer.Ordinal)) || names.Any(n => value[n] == null)) throw new ArgumentException("structural_profile_field_invalid"); }
    }

    internal static class DomainCheckpointEquality
    {
        static readonly string[] SettlementComparedFields = { "Id", "Name", "StrategyId", "CityWorksiteId", "Center", "ColorRgba", "FoundedHours", "LastGrowthHours", "BootstrapSpawned", "Stock", "Orders", "ArchetypeId", "Culture", "AffiliatedSettlementId", "Treasury", "StockQuality", "Conflicts", "TradeTies" };
        static readonly string[] BuildingComparedFields = { "Id", "SettlementId", "WorksiteId", "Position", "Yaw", "Completed", "Revision", "Delivered", "OwnerPlayer", "Modifiers", "Ledger", "LedgerQuality", "Coins" };
        static readonly string[] Vec3ComparedFields = { "X", "Y", "Z", "Length" };
        static readonly IContractResolver Contracts = new DefaultContractResolver();

        /// <summary>
        /// True only when Json.NET would serialize exactly the listed members, readable and not
        /// ignored, with none extra and none missing.
        /// </summary>
        static bool ContractMatches(Type type, string[] compared)
        {
            if (!(Contracts.ResolveContract(type) is JsonObjectContract contract)) return false;
            var props = contract.Properties.Where(p => !p.Ignored && p.Readable).Select(p => p.UnderlyingName).ToList();
            return props.Count == compared.Length && new HashSet<string>(props).SetEquals(compared);
        }
        /// <summary>
        /// Computed once when the type initializes. If a serialized member is added to or removed
        /// from Vec3 or the record, the flag becomes false and Same returns false for any two
        /// distinct records.
        /// </summary>
        internal static readonly bool SettlementComparisonComplete = ContractMatches(typeof(Vec3), Vec3ComparedFields)
                                                                     && ContractMatches(typeof(SettlementRecord), SettlementComparedFields);
        internal static readonly bool BuildingComparisonComplete = ContractMatches(typeof(Vec3), Vec3ComparedFields)
                                                                  && ContractMatches(typeof(BuildingRecord), BuildingComparedFields);

        /// <summary>
        /// The same instance, or two nulls, compare equal even when the comparison is incomplete.
        /// Doubles are compared by bit pattern, so NaN equals an identical NaN, while 0.0 and -0.0
        /// differ.
        /// </summary>
        internal static bool Same(SettlementRecord a, SettlementRecord b)
            => ReferenceEquals(a, b) || (SettlementComparisonComplete && a != null && b != null
            && a.Id == b.Id && a.Name == b.Name && a.StrategyId == b.StrategyId && a.CityWorksiteId == b.CityWorksiteId
            && SameVector(a.Center, b.Center) && a.ColorRgba == b.ColorRgba && SameDouble(a.FoundedHours, b.FoundedHours)
            && SameDouble(a.LastGrowthHours, b.LastGrowthHours) && a.BootstrapSpawned == b.BootstrapSpawned
            && SameMap(a.Stock, b.Stock) && SameMap(a.Orders, b.Orders) && a.ArchetypeId == b.ArchetypeId
            && a.Culture == b.Culture && a.AffiliatedSettlementId == b.AffiliatedSettlementId && a.Treasury == b.Treasury
            && SameMap(a.StockQuality, b.StockQuality) && SameMap(a.Conflicts, b.Conflicts) && SameMap(a.TradeTies, b.TradeTies));

        internal static bool Same(BuildingRecord a, BuildingRecord b)
            => ReferenceEquals(a, b) || (BuildingComparisonComplete && a != null && b != null
            && a.Id == b.Id && a.SettlementId == b.SettlementId && a.WorksiteId == b.WorksiteId && SameVector(a.Position, b.Position)
            && BitConverter.SingleToInt32Bits(a.Yaw) == BitConverter.SingleToInt32Bits(b.Yaw)
            && a.Completed == b.Completed && a.Revision == b.Revision && SameArray(a.Delivered, b.Delivered)
            && a.OwnerPlayer == b.OwnerPlayer && SameMap(a.Modifiers, b.Modifiers) && SameMap(a.Ledger, b.Ledger)
            && SameMap(a.LedgerQuality, b.LedgerQuality) && a.Coins == b.Coins);

        static bool SameDouble(double a, double b) => BitConverter.DoubleToInt64Bits(a) == BitConverter.DoubleToInt64Bits(b);
        static bool SameVector(Vec3 a, Vec3 b) => SameDouble(a.X, b.X) && SameDouble(a.Y, b.Y) && SameDouble(a.Z, b.Z);
        static bool SameArray(int[] a, int[] b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
        /// <summary>
        /// Compares entries in enumeration order, so two dictionaries with the same contents but a
        /// different insertion history can compare unequal.
        /// </summary>
        static bool SameMap(Dictionary<string, int> a, Dictionary<string, int> b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Count != b.Count) return false;
            using (var left = a.GetEnumerator()) using (var right = b.GetEnumerator())
                while (left.MoveNext()) if (!(right.MoveNext() && string.Equals(left.Current.Key, right.Current.Key, StringComparison.Ordinal)
                    && left.Current.Value == right.Current.Value)) return false;
            return true;
        }
        static bool SameMap(Dictionary<string, double> a, Dictionary<string, double> b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Count != b.Count) return false;
            using (var left = a.GetEnumerator()) using (var right = b.GetEnumerator())
                while (left.MoveNext()) if (!(right.MoveNext() && string.Equals(left.Current.Key, right.Current.Key, StringComparison.Ordinal)
                    && SameDouble(left.Current.Value, right.Current.Value))) return false;
            return true;
        }
    }

    public sealed class EconomyDef
    {
        public bool Enabled;
        /// <summary>
        /// CurrencyKey defaults to "Coin".
        /// </summary>
        public string CurrencyKey = "Coin";
        /// <summary>
        /// Price used by BasePrice for any resource missing from BasePrices.
        /// </summary>
        public int DefaultPrice = 2;
        /// <summary>
        /// Lookups ignore case, so "Wood" and "wood" share one price.
        /// </summary>
        public Dictionary<string, int> BasePrices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Scarcity: reference stock at which the multiplier is 1.0 (price up at
        // scarcity, down at glut, clamped).
        public double ReferenceStock = 20;
        /// <summary>
        /// MinScarcity and MaxScarcity clamp the result of Scarcity.
        /// </summary>
        public double MinScarcity = 0.5;
        public double MaxScarcity = 2.0;
        /// <summary>
        /// Indexed by quality level, with out-of-range levels clamped to the first or last entry;
        /// the default single entry makes every quality cost 1.0 times base.
        /// </summary>
        public List<double> QualityPriceFactors = new List<double> { 1.0 };
        public double Spread = 0.15;          // ask = price*(1+s); bid = price*(1-s)
        public string MarketWorksiteId = "Marketplace";
        public string MerchantJobId = "merchant";
        public double AttendantRadius = 12;
        public List<string> MarketScales = new List<string> { "", "town" };
        public int MarketMinResidents = 6;
        /// <summary>
        /// Applied per unit of distance for a round trip, see TravelCost.
        /// </summary>
        public double TravelCostPerDistance = 0.02;
        public int MinProfit = 2;
        public double MaxTripDistance = 600;
        public int MaxCarry = 10;
        public int KeepStock = 1;
        public string TraderJobId = "";
        public int TraderMinResidents = 10;
        public double AllyTravelDiscount = 0.5;
        public double SupplyValueFactor = 0.8;
        public List<string> PlayerMarketWorksites = new List<string>();
        public double PlayerReach = 8;
        public int MaxUnitsPerPlayerTrade = 20;
        public int ResidentStartCoins = 10;
        public int CapitalTreasury = 400;
        public int SettlementTreasury = 0;
        /// <summary>
        /// Takes the trade side, resource key, trader id and market settlement id; Price floors its
        /// result at 0.01.
        /// </summary>
        public NegotiationFactor Negotiation = (_, _, _, _) => 1.0;

        /// <summary>
        /// A null key is looked up as the empty string instead of throwing.
        /// </summary>
        public int BasePrice(string resourceKey) => BasePrices.TryGetValue(resourceKey ?? "", out int p) ? p : DefaultPrice;

        public double QualityFactor(int quality)
        {
            if (QualityPriceFactors.Count == 0) return 1.0;
            // For example, with factors {1.0, 1.2, 1.5}, quality 7 uses 1.5 and quality -1 uses
            // 1.0.
            return QualityPriceFactors[Math.Max(0, Math.Min(QualityPriceFactors.Count - 1, quality))];
        }

        public double Scarcity(int supply, int demand)
        {
            // A supply below 1 counts as 1. With ReferenceStock 20, demand 5 and supply 10, raw is
            // 2.5, which is clamped to 2.0; with supply 50 and demand 0 it is 0.4, which is raised
            // to 0.5.
            double raw = (ReferenceStock + Math.Max(0, demand)) / Math.Max(1.0, supply);
            return Math.Max(MinScarcity, Math.Min(MaxScarcity, raw));
        }

        // The shared price at a market for one trade: ask (Buy) above and bid
        // (Sell) below the scarcity- and quality-scaled base price. The
        // Negotiation hook scales it per trader and market; by default 1.0.
        public int Price(TradeSide side, string resourceKey, int quality, int supply, int demand, Guid traderId = default, Guid marketSettlementId = default)
        {
            double p = BasePrice(resourceKey) * Scarcity(supply, demand) * QualityFactor(quality);
            p *= side == TradeSide.Buy ? 1.0 + Spread : 1.0 - Spread;
            p *= Math.Max(0.01, Negotiation(side, resourceKey, traderId, marketSettlementId));
            // Rounds half away from zero and never returns less than 1. For example, base 2 at
            // scarcity 1.0 gives 2.3 for a buy, rounded to 2, and 1.7 for a sell, also rounded to
            // 2.
            return Math.Max(1, (int)Math.Round(p, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// The distance is doubled for the return leg. For example, 100 units at 0.02 gives
        /// ceil(4.0) = 4.
        /// </summary>
        public int TravelCost(double distance) => (int)Math.Ceiling(Math.Max(0, distance) * 2 * TravelCostPerDistance);

        public bool WorthTrip(int expectedGain, double distance) => WorthTrip(expectedGain, distance, 1.0);
        /// <summary>
        /// With the defaults, a gain of 7 over distance 100 leaves 7 - 4 = 3, which meets MinProfit
        /// 2. Any distance over 600 fails whatever the gain.
        /// </summary>
        public bool WorthTrip(int expectedGain, double distance, double costFactor)
            => distance <= MaxTripDistance && expectedGain - TripCost(distance, costFactor) >= MinProfit;
        /// <summary>
        /// For example, a factor of 0.5 on a travel cost of 4 gives ceil(2.0) = 2; a negative
        /// factor counts as 0.
        /// </summary>
        public int TripCost(double distance, double costFactor) => (int)Math.Ceiling(TravelCost(distance) * Math.Max(0, costFactor));
    }

    // One resource-with-quality stock apparatus for settlements and players.
    // It enforces only the pieces that MUST be shared: positive counts and a
    // proportional quality total (average = rounded division). Trade,
    // crafting, energy and money semantics remain owned by their caller.
    public static class StockLedger
    {
        /// <summary>
        /// These overloads pass a settlement's Stock and StockQuality dictionaries to the
        /// dictionary versions below.
        /// </summary>
        public static int Amount(SettlementRecord s, string key) => Amount(s.Stock, key);
        public static int AverageQuality(SettlementRecord s, string key) => AverageQuality(s.Stock, s.StockQuality, key);
        public static void Add(SettlementRecord s, string key, int amount, int quality) => Add(s.Stock, s.StockQuality, key, amount, quality);
        public static int Take(SettlementRecord s, string key, int amount) => Take(s.Stock, s.StockQuality, key, amount);
        public static void Normalize(SettlementRecord s) => Normalize(s.Stock, s.StockQuality);
        public static int Amount(IDictionary<string, int> stock, string key) => stock.TryGetValue(key, out int n) ? n : 0;
        /// <summary>
        /// The quality map holds the sum of level × count, so the average is that total divided by
        /// the count; a key with no stock or no quality entry averages 0.
        /// </summary>
        public static int AverageQuality(IDictionary<string, int> stock, IDictionary<string, int> quality, string key)
        {
            int n = Amount(stock, key);
            if (n <= 0 || !quality.TryGetValue(key, out int total)) return 0;
            return (int)Math.Round((double)total / n, MidpointRounding.AwayFromZero);
        }
        public static void Add(IDictionary<string, int> stock, IDictionary<string, int> quality,
                               string key, int amount, int level = 0)
        {
            // A non-positive amount or an empty key changes nothing.
            if (amount <= 0 || string.IsNullOrEmpty(key)) return;
            stock[key] = Amount(stock, key) + amount;
            int delta = Math.Max(0, level) * amount;
            // Level 0 adds no quality entry for a new key, so such stock averages 0. For example,
            // 4 units with total 8 plus 2 units at level 5 gives 6 units with total 18, an average
            // of 3.
            if (delta > 0 || quality.ContainsKey(key))
                quality[key] = (quality.TryGetValue(key, out int old) ? old : 0) + delta;
        }
        public static int Take(IDictionary<string, int> stock, IDictionary<string, int> quality,
                               string key, int amount)
        {
            int have = Amount(stock, key);
            // Clamped to 0..have, so asking for more than is held takes everything.
            int give = Math.Min(Math.Max(0, amount), have);
            // The returned average is read before the removal, so it describes the units taken.
            int avg = AverageQuality(stock, quality, key);
            if (give <= 0) return avg;
            int left = have - give;
            // Taking the last unit drops both entries, so no quality total is left without stock.
            if (left <= 0) { stock.Remove(key); quality.Remove(key); return avg; }
            stock[key] = left;
            if (quality.TryGetValue(key, out int total))
            {
                // Removes the taken share of the quality total. For example, with have 6, total 18
                // and give 2, round(6.0) = 6 is removed, leaving 12 for 4 units, so the average
                // stays 3.
                int next = total - (int)Math.Round(total * ((double)give / have), MidpointRounding.AwayFromZero);
                if (next > 0) quality[key] = next; else quality.Remove(key);
            }
            return avg;
        }
        public static void Normalize(IDictionary<string, int> stock, IDictionary<string, int> quality)
        {
            // Copies the keys to a list first so entries can be removed while iterating; drops
            // quality totals for keys with no stock or a non-positive total.
            foreach (string key in quality.Keys.ToList())
                if (Amount(stock, key) <= 0 || quality[key] <= 0) quality.Remove(key);
        }
    }
}
