/*
 * Holds the shared pieces of the agent simulation: tuning defaults, snapshot views of residents
 * and the world, scope sets, deterministic name generation, intent-kind constants, plan-id
 * encoding, planner metrics and per-brain memory. Intent kinds fall into world, town and resident
 * groups. PlanIds.Gather writes the purpose into an id that Describe later reads back.
 * BrainMetrics totals runs reported by planners. BrainMemory tracks one pending command and
 * options blocked until a set hour.
 */
using System.Diagnostics;
using forever.Goap;
using forever.Goap.Planning;
using forever.Goap.Protocol;

namespace forever.Goap.Agents;

/// <summary>
/// Tunable defaults read by the simulation; each instance gets its own Territory object and
/// GatherSearchExpansion array because field initializers run once per construction.
/// </summary>
public sealed class AgentWorldOptions
{
	public int MaxSettlements = 12;
	public int MaxPioneerSettlements = 12;
	public int PopulationCap = 40;
	public int ResidentsPerExtraWorker = 10;
	public double BuildingScale = 5;
	public double SettlementSpacing = 350;
	public double SettlementRadius = 90;
	public double GatherRadius = 260;
	public TerritoryParameters Territory = new();
	public double[] GatherSearchExpansion = { 2.5, 6 };
	public double WalkSpeed = 1.4;
	/// <summary>
	/// Rates are per simulated hour, so 1/14 per hour accumulates to 1.0 over 14 hours, and energy
	/// moves faster asleep (1/7) than awake (1/16).
	/// </summary>
	public double HungerPerHour = 1.0 / 14.0;
	public double EnergyPerAwakeHour = 1.0 / 16.0;
	public double EnergyPerSleepHour = 1.0 / 7.0;
	public double SocialPerHour = 0.1;
	public float FoodSatiety = 0.5f;
	public double ChildDays = 2;
	public int HouseCapacity = 2;
	public double PartnerChance = 0.5;
	public double MaxTickHours = 1;
	/// <summary>
	/// Const so it can serve as the compile-time initializer for SimulationTiersEnabled while that
	/// field stays settable per instance.
	/// </summary>
	public const bool ServerSimulationTiersDefault = true;
	public bool SimulationTiersEnabled = ServerSimulationTiersDefault;
	public double FullSimulationRadius = 500;
	public double ReducedSimulationRadius = 2500;
	public double SimulationTierHysteresisMeters = 50;
	public double ReducedSimulationIntervalHours = 0.02;
	public double AbstractSimulationIntervalHours = 0.1;
	public int Seed = 1337;
}

public sealed class ResidentView
{
	public Guid Id;
	public string Name = "";
	public Guid SettlementId;
	public Gender Gender;
	public Vec3 Position;
	public string JobId = "";
	public bool IsChild;
	public string Activity = "";
	public string Goal = "";
	public string Carry = "";
	public bool Sleeping;
	public float Hunger;
	public float Energy;
	public bool HasHome;
	public bool HasPartner;
	public Guid PartnerId;
	public string PartnerName = "";
	public float AgeDays;
	public float EquivalentAgeYears;
	public string Task = "";
	public string TaskTarget = "";
	public string WorksiteId = "";
	/// <summary>
	/// Starts at -1 rather than 0, so a freshly made view differs from one whose progress is
	/// reported as zero.
	/// </summary>
	public float StepProgress = -1f;
}

/// <summary>
/// Snapshot of the world at one version and timestamp, holding flat lists of settlements,
/// buildings, residents and statuses.
/// </summary>
public sealed class AgentWorldView
{
	public long Version;
	public long SampledAtTimestamp;
	public double Hours;
	public List<SettlementView> Settlements = new();
	public List<BuildingView> Buildings = new();
	public List<ResidentView> Residents = new();
	public List<SettlementStatus> SettlementStatus = new();
}

public sealed class UnitScope
{
	public long Epoch;
	public bool AllSettlements;
	public HashSet<Guid> SettlementIds = new();
	public HashSet<Guid> ActorIds = new();
	public string Key = "";
	public string Role = "";
}

public static class NameGenerator
{
	static readonly string[] Starts = { "Al", "Ber", "Cor", "Dal", "El", "Fen", "Gar", "Hal", "Ir", "Jor", "Kel", "Lin", "Mar", "Nor", "Os", "Per", "Ran", "Sel", "Tor", "Ul", "Ver", "Wen" };
	static readonly string[] FemaleEnds = { "a", "ina", "ella", "wen", "ria", "ys", "eth" };
	static readonly string[] MaleEnds = { "o", "an", "ric", "mund", "bert", "win", "ald" };
	static readonly string[] TownEnds = { "heim", "dorf", "furt", "brück", "stadt", "hausen", "tal", "wald" };
	/// <summary>
	/// Joins one start with a gender-specific ending, e.g. "Ber" + "ina" gives "Berina".
	/// </summary>
	public static string Person(Random random, Gender gender) => Starts[random.Next(Starts.Length)] + (gender == Gender.Female ? FemaleEnds : MaleEnds)[random.Next(FemaleEnds.Length)];
	/// <summary>
	/// Seeds Random with the first four bytes of the Guid, so the same id and gender give the same
	/// name each time.
	/// </summary>
	public static string Person(Guid id, Gender gender) => Person(new Random(BitConverter.ToInt32(id.ToByteArray(), 0)), gender);
	/// <summary>
	/// Appends a town ending to a start in lower case, e.g. "Kel" + "brück" gives "Kelbrück".
	/// </summary>
	public static string Town(Random random) => Starts[random.Next(Starts.Length)] + TownEnds[random.Next(TownEnds.Length)].ToLowerInvariant();
}

public static class IntentKinds
{
	public const string FoundSettlement = "found_settlement";
	public const string Migrate = "migrate";
	public const string Pioneer = "pioneer";
	public const string SpawnResident = "spawn_resident";
	public const string AssignJob = "assign_job";
	public const string ReleaseJob = "release_job";
	public const string PlaceBuilding = "place_building";
	public const string SetOrder = "set_order";
	public const string Reproduce = "reproduce";
	public const string Upgrade = "upgrade";
	public const string Eat = "eat";
	public const string Withdraw = "withdraw";
	public const string Gather = "gather";
	public const string Deposit = "deposit";
	public const string Produce = "produce";
	public const string Construct = "construct";
	public const string Sleep = "sleep";
	public const string Socialize = "socialize";
	public const string Wander = "wander";
	public const string AttendMarket = "attend_market";
	public const string Trade = "trade";
	public const string Travel = "travel";
	public const string AnyFood = "food";

	/// <summary>
	/// Membership uses ordinal, case-sensitive string equality; AnyFood belongs to none of the
	/// three groups, so IsSupported returns false for it.
	/// </summary>
	public static bool IsSupported(string kind) => IsWorldKind(kind) || IsTownKind(kind) || IsResidentKind(kind);
	public static bool IsWorldKind(string kind) => kind == FoundSettlement || kind == Migrate || kind == Pioneer;
	public static bool IsTownKind(string kind) => kind == SpawnResident || kind == AssignJob || kind == ReleaseJob || kind == PlaceBuilding || kind == SetOrder || kind == Reproduce || kind == Upgrade;
	public static bool IsResidentKind(string kind) => kind == Eat || kind == Withdraw || kind == Gather || kind == Deposit || kind == Produce || kind == Construct || kind == Sleep || kind == Socialize || kind == Wander || kind == AttendMarket || kind == Trade || kind == Travel;
}

public static class PlanIds
{
	public const string PurposeSeparator = "_for_";

	/// <summary>
	/// Builds ids like "gather_wood_for_house", or just "gather_wood" when purpose is null or
	/// empty; Describe recovers the purpose by locating PurposeSeparator.
	/// </summary>
	public static string Gather(string resourceKey, string purpose) => "gather_" + resourceKey +
		(string.IsNullOrEmpty(purpose) ? "" : PurposeSeparator + purpose);

	// Splits a plan goal into its leading action ("consume:goods/food>..." ->
	// "consume") and a gather plan's purpose.
	public static (string Action, string Purpose) Describe(string goal)
	{
		if (string.IsNullOrEmpty(goal))
			return ("", "");
		// The action ends at the first ':' or '/', while the argument starts after the last ':',
		// so extra colons only shift the argument.
		var paren = goal.IndexOfAny(new[] { ':', '/' });
		var action = paren < 0 ? goal : goal[..paren];
		var colon = goal.LastIndexOf(':');
		// Worked example: "gather:gather_wood_for_house>done" gives action "gather", argument
		// "gather_wood_for_house" and purpose "house"; with no colon or no "_for_" the purpose is
		// empty.
		var argument = colon < 0 ? "" : goal[(colon + 1)..].Split('>')[0];
		var at = argument.IndexOf(PurposeSeparator, StringComparison.Ordinal);
		return (action, at < 0 ? "" : argument[(at + PurposeSeparator.Length)..]);
	}
}

public sealed class BrainMetrics
{
	/// <summary>
	/// Counters change only through Interlocked, so concurrent callers do not lose increments, and
	/// reads use Interlocked.Read to get whole 64-bit values.
	/// </summary>
	long plans, planTicks, expanded, intents, failures, decisions, heldUnprocessed;

	/// <summary>
	/// Counts one planner run with its elapsed Stopwatch ticks and expanded nodes; NotFound and
	/// BudgetExceeded both add to failures.
	/// </summary>
	public void Plan(PlanResult result, long ticks)
	{
		Interlocked.Increment(ref plans);
		Interlocked.Add(ref planTicks, ticks);
		Interlocked.Add(ref expanded, result.ExpandedNodes);
		if (result.Status is PlanStatus.NotFound or PlanStatus.BudgetExceeded)
			Interlocked.Increment(ref failures);
	}

	/// <summary>
	/// Records an evaluation as a plan too, adding its directive count to the expanded-node total
	/// so both kinds share the same counters.
	/// </summary>
	public void Evaluate(int directives, long ticks)
	{
		Interlocked.Increment(ref plans);
		Interlocked.Add(ref planTicks, ticks);
		Interlocked.Add(ref expanded, directives);
	}

	public void Intent() => Interlocked.Increment(ref intents);
	public void Decision() => Interlocked.Increment(ref decisions);
	public void HeldUnprocessed() => Interlocked.Increment(ref heldUnprocessed);
	public long Plans => Interlocked.Read(ref plans);
	public long Intents => Interlocked.Read(ref intents);
	public long Failures => Interlocked.Read(ref failures);
	public long Decisions => Interlocked.Read(ref decisions);
	public long HeldUnprocessedIntents => Interlocked.Read(ref heldUnprocessed);
	public long ExpandedNodes => Interlocked.Read(ref expanded);
	/// <summary>
	/// Converts ticks to milliseconds; at 10,000,000 ticks per second, 25,000,000 ticks gives 2500
	/// ms.
	/// </summary>
	public double PlanMilliseconds => Interlocked.Read(ref planTicks) * 1000.0 / Stopwatch.Frequency;
}

/// <summary>
/// Per-brain state: current goal, issued ids, one pending command with its start time,
/// acknowledgement and actor state version, the last processed result, and options blocked until an
/// hour.
/// </summary>
sealed class BrainMemory
{
	public string Goal = "";
	public readonly Dictionary<Guid, string> Issued = new();
	public Guid PendingCommand;
	public long PendingSinceMs;
	public bool PendingAcknowledged;
	public long PendingActorStateVersion = -1;
	public Guid LastProcessedResult;
	/// <summary>
	/// Option names match case-insensitively, so "Gather" and "gather" share one block entry.
	/// </summary>
	public readonly Dictionary<string, double> BlockedUntilHours = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// An option is blocked only while its stored hour is strictly later than now; with both at
	/// 10.0 it is free again, and options never stored are never blocked.
	/// </summary>
	public bool IsBlocked(string option, double nowHours) =>
		BlockedUntilHours.TryGetValue(option, out var until) && until > nowHours;
}
