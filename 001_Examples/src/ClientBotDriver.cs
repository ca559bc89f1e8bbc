/*
 * Plays one client connection by setting movement intents instead of reading input devices. Tick
 * receives the InputClient: on the first call it fixes a start anchor and two random destinations,
 * then on each call it drains chat replies queued by a packet handler, passes each one to
 * HandleReply and both QA hooks, and runs the chosen profile's behaviour. The house profile
 * follows a planner chain: it chooses a goal, then gathers, places, delivers, crafts or trades,
 * while a rough inventory is kept from reply text. The movement helpers share the heading, phase
 * timers and stuck tracking, which SetPhase and NewHeading reset.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using forever.Terrain;
using forever.Terrain.Unity;
using UnityEngine;
using forever.LiveState;
using forever.Goap.Protocol;

/// <summary>
/// Drives one real client connection without keyboard or mouse input.
/// Started from the command line with: -botProfile walk|chat|wood|gather|travel|house|observe
/// </summary>
public sealed partial class ClientBotDriver : MonoBehaviour
{
    /// <summary>
    /// Set once a valid -botProfile is parsed.
    /// </summary>
    public static bool IsBot { get; private set; }
    public static string ProfileName { get; private set; }

    /// <summary>
    /// Movement asked for this tick: Drive sets Forward to 1 and Stop sets it to 0. Right is set to
    /// 0 wherever it is written, and LookRotation stays null until something turns the bot.
    /// </summary>
    public float Forward { get; private set; }
    public float Right { get; private set; }
    public Quaternion? LookRotation { get; private set; }

    public int Harvested { get; private set; }
    public int Deliveries { get; private set; }
    public int ChatsSent { get; private set; }
    public int SitesPlaced { get; private set; }
    public int Crafted { get; private set; }
    public int Trades { get; private set; }
    public int GoalsBuilt { get; private set; }
    public int Observations => observations;
    /// <summary>
    /// Read with Volatile because the packet handler raises it with Interlocked.
    /// </summary>
    public int InventoryReplies => System.Threading.Volatile.Read(ref inventoryReplies);
    public int RepliesReceived { get; private set; }
    /// <summary>
    /// World-space distance summed across ticks.
    /// </summary>
    public float DistanceMoved { get; private set; }

    private const string Tag = "[Bot] ";
    /// <summary>
    /// Pause after a harvest before the next action.
    /// </summary>
    private const float ActionInterval = 2.5f;
    /// <summary>
    /// Vegetation search radius for TryNearest.
    /// </summary>
    private const double SearchRadius = 40d;
    private const float HarvestDistance = 3.5f;
    private const float DeliverDistance = 6f;
    private const float ApproachTimeout = 25f;
    /// <summary>
    /// Seconds without moving 1 m before IsStuck reports true.
    /// </summary>
    private const float StuckSeconds = 3f;
    private const float SiteLeash = 30f;
    private const float MarketReach = 7f;
    private const float MarketSearchRadius = 400f;
    /// <summary>
    /// Number of market failures after which markets are left out of planning.
    /// </summary>
    private const int MarketFailuresBeforeGivingUp = 3;
    private const int SellBatch = 8;
    /// <summary>
    /// Length of the gather profile's cycle; QaFindSpecies also uses half of it as a search radius.
    /// </summary>
    private const double GatherCycleSeconds = 120d;
    private const float GatherReach = 8f;
    private const float TravelDistance = 400f;
    private const float DetourSeconds = 4f;

    /// <summary>
    /// Chat lines that the chat profile sends in turn.
    /// </summary>
    private static readonly string[] Phrases =
    {
        "Hallo zusammen!",
        "Schönes Wetter heute.",
        "Hat jemand Holz übrig?",
        "Ich teste nur ein wenig.",
        "Wo ist die nächste Stadt?",
        "Gleich wird es dunkel.",
        "Lastest läuft :)",
    };

    /// <summary>
    /// Item list entries such as "3× Wood"; group 1 is the count and group 2 the item.
    /// </summary>
    private static readonly Regex ItemList = new Regex("(\\d+)× ([A-Za-z_][A-Za-z0-9_]*)");
    /// <summary>
    /// Harvest credits such as "+2 Stone".
    /// </summary>
    private static readonly Regex HarvestBooked = new Regex("\\+(\\d+) ([A-Za-z_][A-Za-z0-9_]*)");
    /// <summary>
    /// Craft duration such as "(45 s,", with the seconds in group 1.
    /// </summary>
    private static readonly Regex CraftSeconds = new Regex("\\((\\d+) s,");
    /// <summary>
    /// Only these are gathered by the house chain; the first is what the bot gathers and sells when
    /// earning.
    /// </summary>
    private static readonly string[] HarvestableResources = { "Wood", "Stone" };

    public string Profile;
    public string PlayerName;

    private Vector3? lastWorldPosition;
    private NetworkClient observedClient;
    /// <summary>
    /// Chat texts enqueued by the packet handler and drained in Tick.
    /// </summary>
    private readonly ConcurrentQueue<string> replies = new ConcurrentQueue<string>();
    /// <summary>
    /// Rounded positions of targets that should not be picked again.
    /// </summary>
    private readonly HashSet<string> failedTargets = new HashSet<string>();
    private Phase phase = Phase.Wander;
    private float phaseUntil;
    private float phaseStartedAt;
    private Vector3 heading;
    /// <summary>
    /// World position and id of the current harvest target, shared by the gathering code and
    /// HandleReply.
    /// </summary>
    private Vec3d target;
    private string targetId;
    private float nextActionAt;
    private float nextChatAt;
    private int observations;
    private int inventoryReplies;
    private volatile bool requestedInventory;
    private Vector3 lastProgressPosition;
    private float lastProgressAt;
    private int placeAttempts;
    /// <summary>
    /// Local estimate of carried items, built only from reply text and never below zero.
    /// </summary>
    private readonly Dictionary<string, int> inventory = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Items the current site still lacks, from the last delivery reply; null when unknown.
    /// </summary>
    private Dictionary<string, int> siteMissing;
    private string goal;
    private string placeWorksite;
    private string gatherItem;
    private PlayerChainStep step;
    private GoapBuildingTarget actionBuilding;
    private float nextMarketTryAt;
    private string lastGoalLine;
    private int marketFailures;
    private bool earning;
    private string lastStep;
    /// <summary>
    /// Starts far in the past so that Decide's 10 s wait after a placement does not apply at start.
    /// </summary>
    private float placedAt = -100f;
    private Guid siteId;
    private Vector3 sitePosition;
    private bool hasSite;
    private float lastStatusAt;
    private InputClient input;
    private bool started;
    private Vector3 anchor;
    private Vector3 spreadPoint;
    private Vector3 travelPoint;
    /// <summary>
    /// Which end of the travel route is next.
    /// </summary>
    private bool travelOut = true;
    /// <summary>
    /// Until this time, the movement helpers wander instead of steering.
    /// </summary>
    private float detourUntil;
    private float nextToolSkipLog;

    private enum Phase { Wander, Approach, Harvest, Place, ToSite, Deliver, ToWorkshop, Craft, ToMarket, Trade }

    /// <summary>
    /// Returns null without the flag; an unknown profile throws an exception listing the valid
    /// ones.
    /// </summary>
    public static string ProfileFromArguments()
    {
        var value = RuntimePaths.Option(Environment.GetCommandLineArgs(), "-botProfile");
        if (value == null) return null;
        if (!BotCommand.IsProfile(value))
            throw new ArgumentException("-botProfile must be one of " + string.Join(", ", BotCommand.Profiles));
        IsBot = true;
        ProfileName = value;
        return value;
    }

    public void Tick(InputClient input)
    {
        this.input = input;
        // First tick only: anchor is the start world position, spreadPoint a random spot 80–250 m
        // away and travelPoint one 400 m away. The first wander lasts a random 0–10 s.
        if (!started)
        {
            started = true;
            anchor = input.Character.Motor.TransientPosition.ToWorldVector3();
            spreadPoint = PointFrom(anchor, UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(80f, 250f));
            travelPoint = PointFrom(anchor, UnityEngine.Random.Range(0f, 360f), 400f);
            StartWander(input.Character.Motor.TransientPosition.Up(), UnityEngine.Time.realtimeSinceStartup, UnityEngine.Random.Range(0f, QaSettleMinWalk));
        }
        // Subscribes to the network client when a new one appears.
        ObserveReplies();
        var position = input.Character.Motor.TransientPosition;
        var worldPosition = position.ToWorldVector3();
        if (lastWorldPosition != null)
            DistanceMoved += Vector3.Distance(lastWorldPosition.Value, worldPosition);
        lastWorldPosition = worldPosition;
        var up = position.Up();
        var now = Time.realtimeSinceStartup;

        // Every queued reply goes to the general handler and both QA hooks, which filter by
        // profile or state themselves.
        while (replies.TryDequeue(out var reply))
        {
            RepliesReceived++;
            HandleReply(reply);
            QaObserveReply(reply);
            QaSettleObserveReply(reply);
        }

        if (Profile == "chat" && now >= nextChatAt)
        {
            nextChatAt = now + UnityEngine.Random.Range(8f, 15f);
            // The first line waits until 5 s after startup; later lines come every 8–15 s.
            if (ChatsSent > 0 || now > 5f)
            {
                GameClient.SendChatBroadcast($"{PlayerName}: {Phrases[ChatsSent % Phrases.Length]}");
                ChatsSent++;
            }
        }

        switch (Profile)
        {
            case "walk":
            case "chat":
                Wander(position, up, now, Profile == "walk" ? 30f : 12f);
                break;
            case "wood":
                UpdateGather(position, up, now);
                break;
            case "house":
                UpdateHouse(position, up, now);
                break;
            case "qabuild":
                UpdateQaBuild(position, up, now);
                break;
            case "qainspect":
                UpdateQaInspect(position, up, now);
                break;
            case "qawalk":
                UpdateQaWalkProfile(position, up, now);
                break;
            case "qasettle":
                UpdateQaSettle(position, up, now);
                break;
            case "gather":
            {
                // The 120 s cycle follows the UTC time of day: the first 60 s lead to spreadPoint,
                // the next 60 back to anchor. Example: second 130 gives 10, so the bot heads to
                // spreadPoint.
                var inside = DateTime.UtcNow.TimeOfDay.TotalSeconds % GatherCycleSeconds >= 60d;
                Travel(position, up, now, (inside ? anchor : spreadPoint).ToLocal());
                break;
            }
            case "travel":
                // Arrival flips the destination for the next leg.
                if (Travel(position, up, now, (travelOut ? travelPoint : anchor).ToLocal())) travelOut = !travelOut;
                break;
            case "observe":
                // Observe stands still and every 15 s sends the next of four chat commands.
                Stop();
                if (now >= nextActionAt)
                {
                    nextActionAt = now + 15f;
                    var prompts = new[] { "/help", "/perms", "/recipes", "/market" };
                    GameClient.SendChatBroadcast(PlayerName + ": " + prompts[observations++ % prompts.Length]);
                    // It also queries the player's inventory when a player inventory component is
                    // loaded; requestedInventory lets the handler count the replies.
                    var backpack = Array.Find(FindObjectsOfType<InventoryComponent>(), i => i.IsPlayer);
                    if (backpack != null)
                    {
                        requestedInventory = true;
                        GameClient.NetworkClient.Send(new NetworkPacket
                        {
                            PacketType = (int)PacketType.InventoryQuery,
                            PacketData = forever.Networking.Serializers.UnitySerializer.Serialize(backpack.Id),
                        });
                    }
                }
                break;
        }

        // Writes a status line every 30 s.
        if (now - lastStatusAt > 30f)
        {
            lastStatusAt = now;
            Debug.Log($"{Tag}status profile={Profile};phase={phase};position={position};harvested={Harvested};sites={SitesPlaced};deliveries={Deliveries};crafted={Crafted};trades={Trades};goals={GoalsBuilt};chats={ChatsSent}");
        }
    }

    private void UpdateGather(Vector3 position, Vector3 up, float now)
    {
        // Wanders, looks for a resource once both timers allow, approaches and harvests it,
        // pauses, and repeats.
        switch (phase)
        {
            case Phase.Wander:
                Wander(position, up, now, 6f);
                if (now >= phaseUntil && now >= nextActionAt) FindResource(position, now);
                break;
            case Phase.Approach:
                // Within 3.5 m the entity is destroyed by request and the bot waits
                // ActionInterval.
                if (Steer(position, up, target.ToLocal(), HarvestDistance))
                {
                    Stop();
                    GameClient.RequestDestroyWorldEntity(targetId);
                    Debug.Log($"{Tag}harvest {targetId}");
                    SetPhase(Phase.Harvest, now, ActionInterval);
                }
                else if (now - phaseStartedAt > ApproachTimeout || IsStuck(position, now))
                {
                    // A target not reached within 25 s, or one where the bot gets stuck, is
                    // blacklisted.
                    failedTargets.Add(PositionKey(target));
                    StartWander(up, now, 4f);
                }
                break;
            case Phase.Harvest:
                Stop();
                if (now >= phaseUntil)
                {
                    // Setting nextActionAt to now lets the next search start on the following
                    // tick.
                    nextActionAt = now;
                    SetPhase(Phase.Wander, now, 0f);
                }
                break;
        }
    }

    private void UpdateHouse(Vector3 position, Vector3 up, float now)
    {
        TrackSite(position);
        switch (phase)
        {
            case Phase.Place:
                Stop();
                if (now >= nextActionAt) PlaceSite(position, up, now);
                break;
            case Phase.ToSite:
                // Delivery starts within 6 m, or within 15 m once movement stalls; after 90 s the
                // bot gives up and wanders.
                if (Steer(position, up, sitePosition.ToLocal(), DeliverDistance) || NearEnough(position, sitePosition.ToLocal(), now))
                {
                    Stop();
                    GameClient.RequestDeliverToSite(siteId.ToString());
                    Debug.Log($"{Tag}deliver {siteId}");
                    // The Deliver phase waits 6 s for the reply.
                    SetPhase(Phase.Deliver, now, 6f);
                }
                else if (now - phaseStartedAt > 90f) StartWander(up, now, 3f);
                break;
            case Phase.Deliver:
                Stop();
                if (now >= phaseUntil) SetPhase(Phase.Wander, now, 0f);
                break;
            case Phase.ToWorkshop:
            case Phase.ToMarket:
                // The target building may have disappeared.
                if (actionBuilding == null) { SetPhase(Phase.Wander, now, 0f); break; }
                var stand = actionBuilding.transform.position;
                // Market trips use a 7 m reach and workshops 6 m. A market trip that fails after
                // 180 s counts toward giving up on markets.
                if (Steer(position, up, stand, phase == Phase.ToMarket ? MarketReach : DeliverDistance) || NearEnough(position, stand, now))
                {
                    Stop();
                    StartAction(now);
                }
                else if (now - phaseStartedAt > 180f)
                {
                    Debug.Log($"{Tag}could not reach {actionBuilding.WorksiteId}");
                    if (phase == Phase.ToMarket) MarketFailed(now);
                    StartWander(up, now, 3f);
                }
                break;
            case Phase.Craft:
            case Phase.Trade:
                Stop();
                // Craft and trade phases end through their reply or through this timeout.
                if (now >= phaseUntil)
                {
                    Debug.Log($"{Tag}{phase} timed out");
                    SetPhase(Phase.Wander, now, 0f);
                }
                break;
            case Phase.Approach:
            case Phase.Harvest:
                UpdateGather(position, up, now);
                break;
            default:
                // The Wander phase waits for blueprints and both timers before planning.
                if (GoapClientView.Blueprints.Count == 0 || now < phaseUntil || now < nextActionAt) Wander(position, up, now, 6f);
                else Decide(position, up, now);
                break;
        }
    }

    /// <summary>Notice when our site appears and when it is finished.</summary>
    private void TrackSite(Vector3 position)
    {
        // Adopts the first own site found near the bot and forgets any stale missing list.
        if (!hasSite && GoapClientView.TryFindPlayerSite(GameClient.LocalCharacterName, position, out var site) && GoapClientView.TryGetBuilding(site, out var building))
        {
            hasSite = true;
            siteId = site;
            sitePosition = building.transform.position.ToWorldVector3();
            siteMissing = null;
            Debug.Log($"{Tag}site {siteId} at {sitePosition}");
        }
        else if (hasSite && (!GoapClientView.TryGetBuilding(siteId, out var existing) || existing.GetComponent<GoapBuildingTarget>() is { Completed: true }))
        {
            // A site that vanished or is completed is dropped, so Decide plans the next one.
            Debug.Log($"{Tag}site {siteId} finished or gone");
            hasSite = false;
            siteMissing = null;
        }
    }

    /// <summary>Choose the next short chain step and start doing it.</summary>
    private void Decide(Vector3 position, Vector3 up, float now)
    {
        // A market counts only while fewer than three trips have failed and one lies within 400 m.
        var marketKnown = marketFailures < MarketFailuresBeforeGivingUp && FindMarket(position, out _);
        if (goal == null) goal = ChooseGoal(position, marketKnown);
        // With nothing to do, the bot wanders for 30 s.
        if (goal == null && !hasSite && !earning) { StartWander(up, now, 30f); return; }

        var options = GoapClientView.Blueprints;
        var own = OwnWorkshops(position);

        if (earning)
        {
            var resource = HarvestableResources[0];
            // While earning, the bot gathers up to 8 of the first resource, then sells 8 through a
            // Buy step with a negative amount. Example: holding 3 gives Gather 5; holding 8 gives
            // "/sell Wood 8".
            step = Have(resource) < 8 ? new PlayerChainStep { Action = PlayerChainAction.Gather, Item = resource, Amount = 8 - Have(resource) } : new PlayerChainStep { Action = PlayerChainAction.Buy, Item = resource, Amount = -8 };
        }
        else if (hasSite)
        {
            // Materials go straight to our own site first, never to a craft.
            var worksite = GoapClientView.TryGetBuilding(siteId, out var building) ? building.GetComponent<GoapBuildingTarget>()?.WorksiteId : null;
            // The blueprint option for the site's worksite supplies costs and tools.
            var pending = options.FirstOrDefault(o => o.WorksiteId == worksite);
            // A synthetic "__site" option stands for the site. Its costs come from the last
            // missing list, otherwise from the blueprint, so the planner plans deliveries to it.
            var site = new BlueprintOption
            {
                WorksiteId = "__site",
                Costs = siteMissing != null ? string.Join(";", siteMissing.Select(c => c.Key + "=" + c.Value)) : pending?.Costs ?? "",
                Tools = pending?.Tools ?? "",
            };
            step = PlayerChainPlanner.Next(site.WorksiteId, options.Append(site).ToList(), inventory, HarvestableResources, own, marketKnown);
            // BuildGoal walks straight to the site. Every other step type falls through to the
            // switch below.
            if (step?.Action == PlayerChainAction.BuildGoal)
            {
                SetPhase(Phase.ToSite, now, 0f);
                Log("deliver to site");
                return;
            }
        }
        else
        {
            // For 10 s after a placement, the bot waits for the site to appear.
            if (now - placedAt < 10f) { nextActionAt = now + 1f; return; }
            step = PlayerChainPlanner.Next(goal, options, inventory, HarvestableResources, own, marketKnown);
        }

        // With no plan, the goal is dropped and the bot wanders for 5 s.
        if (step == null)
        {
            Debug.Log($"{Tag}goal {goal} unreachable (market={marketKnown}); choosing another");
            goal = null;
            StartWander(up, now, 5f);
            return;
        }

        Log(step.ToString());
        switch (step.Action)
        {
            case PlayerChainAction.Gather:
                gatherItem = step.Item;
                FindResource(position, now);
                break;
            // BuildGoal can only arrive here when no site is tracked, so it is handled like a
            // placement.
            case PlayerChainAction.BuildGoal:
            case PlayerChainAction.BuildWorksite:
                placeWorksite = step.WorksiteId;
                placeAttempts = 0;
                SetPhase(Phase.Place, now, 0f);
                break;
            case PlayerChainAction.Craft:
                // Crafting needs one of the bot's own completed workshops of that kind.
                if (!GoapClientView.TryFindBuilding(position, t => t.Completed && IsMine(t) && t.WorksiteId == step.WorksiteId, out actionBuilding)) { StartWander(up, now, 3f); break; }
                SetPhase(Phase.ToWorkshop, now, 0f);
                break;
            case PlayerChainAction.Buy:
                // No usable market reachable: wait elsewhere instead of hammering empty retries.
                if (now < nextMarketTryAt || !FindMarket(position, out actionBuilding)) { StartWander(up, now, 10f); break; }
                SetPhase(Phase.ToMarket, now, 0f);
                break;
        }
    }

    /// <summary>Walk to the right building and start a craft or trade.</summary>
    private void StartAction(float now)
    {
        // Example: a Buy step for Stone with Amount −8 becomes "/sell Stone 8", and a workshop
        // step becomes "/craft <recipe> <amount>". The phase deadline is 30 s for crafts and 40 s
        // for trades.
        var command = phase == Phase.ToWorkshop
            ? $"/craft {step.RecipeId} {step.Amount}"
            : step.Amount < 0 ? $"/sell {step.Item} {-step.Amount}" : $"/buy {step.Item} {step.Amount}";
        Debug.Log($"{Tag}command {command}");
        GameClient.SendChatBroadcast(command);
        SetPhase(phase == Phase.ToWorkshop ? Phase.Craft : Phase.Trade, now, phase == Phase.ToWorkshop ? 30f : 40f);
    }

    private void Log(string text)
    {
        // Repeated step texts are logged only once.
        if (text == lastStep) return;
        lastStep = text;
        Debug.Log($"{Tag}step {text};goal={goal};inventory={string.Join(",", inventory.Where(i => i.Value > 0).Select(i => i.Key + "=" + i.Value))}");
    }

    /// <summary>Pick a goal we do not already own, preferring ones we can build ourselves.</summary>
    private string ChooseGoal(Vector3 position, bool marketKnown)
    {
        var options = GoapClientView.Blueprints;
        var own = OwnWorkshops(position);
        bool inReach(string worksite) => GoapClientView.TryFindBuilding(position, t => t.Completed && IsMine(t) && t.WorksiteId == worksite, out _);
        // House counts as buildable when the planner can simulate it from an empty inventory with
        // the current market setting.
        bool houseBuildable(bool buy) => options.Any(o => o.WorksiteId == "House")
            && PlayerChainPlanner.Simulate("House", options, new Dictionary<string, int>(), HarvestableResources, own, buy, 64) != null;
        string choice;
        // An own completed House leaves no goal.
        if (inReach("House")) choice = null;
        else if (houseBuildable(marketKnown)) choice = "House";
        else
        {
            // Otherwise, workshops the House chain would build come first, then those with the
            // highest total cost. Markets, House and workshops already owned are excluded, and
            // only reachable ones count.
            var houseWorkshops = new HashSet<string>(
                PlayerChainPlanner.Simulate("House", options, new Dictionary<string, int>(), HarvestableResources, own, true, 64)?.Where(s => s.Action == PlayerChainAction.BuildWorksite).Select(s => s.WorksiteId) ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
            choice = options
                .Where(o => o.WorksiteId != "Marketplace" && o.WorksiteId != "House" && !inReach(o.WorksiteId) && PlayerChainPlanner.Reachable(o.WorksiteId, options, HarvestableResources, own))
                .OrderByDescending(o => houseWorkshops.Contains(o.WorksiteId))
                .ThenByDescending(o => PlayerChainPlanner.Costs(o).Values.Sum())
                .Select(o => o.WorksiteId)
                .FirstOrDefault();
        }
        var line = $"goal {choice ?? "none (waiting for a market)"} (market={marketKnown})";
        // The "no goal" line is logged only when it changes.
        if (choice != null || line != lastGoalLine) Debug.Log(Tag + line);
        lastGoalLine = line;
        return choice;
    }

    private HashSet<string> OwnWorkshops(Vector3 position)
    {
        // Only blueprints with recipes count as workshops.
        var own = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var option in GoapClientView.Blueprints)
            if (!string.IsNullOrEmpty(option.Recipes) && GoapClientView.TryFindBuilding(position, t => t.Completed && IsMine(t) && t.WorksiteId == option.WorksiteId, out _))
                own.Add(option.WorksiteId);
        return own;
    }

    /// <summary>
    /// Matches the owner case-insensitively; false before the local name is known.
    /// </summary>
    private bool IsMine(GoapBuildingTarget target) => !string.IsNullOrEmpty(GameClient.LocalCharacterName) && string.Equals(target.OwnerPlayer, GameClient.LocalCharacterName, StringComparison.OrdinalIgnoreCase);

    /// <summary>A finished marketplace of someone else within reach.</summary>
    private bool FindMarket(Vector3 position, out GoapBuildingTarget market) =>
        GoapClientView.TryFindBuilding(position, t => t.Completed && t.WorksiteId == "Marketplace" && !IsMine(t), out market)
        && Vector3.Distance(position, market.transform.position) <= MarketSearchRadius;

    private void MarketFailed(float now)
    {
        // Each failure delays the next market try by 60 s. The third failure drops the goal and
        // earning, so Decide replans without a market; a purchase resets the count.
        marketFailures++;
        nextMarketTryAt = now + 60f;
        if (marketFailures >= MarketFailuresBeforeGivingUp)
        {
            Debug.Log($"{Tag}market unusable; replanning without it");
            goal = null;
            earning = false;
        }
    }

    /// <summary>
    /// A point counts as reached within 15 m once movement stalls.
    /// </summary>
    private bool NearEnough(Vector3 position, Vector3 point, float now) => Vector3.Distance(position, point) < 15f && IsStuck(position, now);

    private int Have(string item) => inventory.TryGetValue(item, out var n) ? n : 0;
    private void AddItems(Dictionary<string, int> items, int sign)
    {
        // Adds or removes counts, never going below zero.
        foreach (var item in items) inventory[item.Key] = Math.Max(0, Have(item.Key) + sign * item.Value);
    }
    private static Dictionary<string, int> Items(string text, Regex pattern = null)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Counts for repeated items add up: "2× Wood 3× Wood" gives Wood=5.
        foreach (Match match in (pattern ?? ItemList).Matches(text ?? ""))
            result[match.Groups[2].Value] = (result.TryGetValue(match.Groups[2].Value, out var n) ? n : 0) + int.Parse(match.Groups[1].Value);
        return result;
    }
    private static string After(string text, string marker)
    {
        // Returns the text after the marker, or an empty string when the marker is absent.
        var i = text.IndexOf(marker, StringComparison.Ordinal);
        return i < 0 ? "" : text.Substring(i + marker.Length);
    }

    /// <summary>Place a fresh blueprint near where we are.</summary>
    private void PlaceSite(Vector3 position, Vector3 up, float now)
    {
        // After eight probes, the bot wanders for 10 s and the count restarts.
        if (placeAttempts >= 8) { StartWander(up, now, 10f); placeAttempts = 0; return; }
        var forward = heading.sqrMagnitude > 0.1f ? heading : Vector3.Cross(up, Vector3.right).normalized;
        // Probe k turns k × 137° from the heading and lies 6 + k m out, so probe 2 lies at 274°
        // and 8 m. A ray from 20 m above looks 40 m down, ignoring triggers.
        var direction = Quaternion.AngleAxis(placeAttempts * 137f, up) * forward;
        var probe = position + direction * (6f + placeAttempts) + up * 20f; placeAttempts++;
        nextActionAt = now + 1.5f;
        // A miss still uses up the attempt; the next one comes 1.5 s later.
        if (!Physics.Raycast(probe, -up, out var hit, 40f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return;
        var worksite = placeWorksite ?? "House";
        Debug.Log($"{Tag}place blueprint={worksite};attempt={placeAttempts}");
        // The same yaw formula as a real click.
        GameClient.RequestPlaceBlueprint(worksite, hit.point.ToWorldVector3(), ClickToBuild.BlueprintYaw(hit.point, direction));
    }

    /// <summary>Pick the nearest reachable source for the item we are gathering and go there.</summary>
    private void FindResource(Vector3 position, float now)
    {
        // Allows at most one search per second.
        nextActionAt = now + 1f;
        var view = MapManager.ProceduralView;
        if (view == null || view.Vegetation == null) { StartWander(position.Up(), now, 5f); return; }
        var origin = position.ToWorld();
        // Rocks come from the stone deposits; everything else from plants.
        var first = gatherItem == "Stone"
            ? new[] { VegetationLayer.Rocks }
            : new[] { VegetationLayer.Trees };
        // Falls back to any rocks, bushes or details when the preferred layer has nothing.
        if (!TryNearest(view, origin, first) && !TryNearest(view, origin, new[] { VegetationLayer.Rocks, VegetationLayer.Bushes, VegetationLayer.Details }))
        {
            StartWander(position.Up(), now, 5f);
            return;
        }
        SetPhase(Phase.Approach, now, 0f);
        lastProgressPosition = position;
        lastProgressAt = now;
    }

    private int toolSkips;
    private bool TryNearest(ProceduralTerrainView view, Vec3d origin, VegetationLayer[] layers)
    {
        // Counts candidates passed over because they cannot be harvested now.
        toolSkips = 0;
        if (!view.Vegetation.FindNearest(origin, SearchRadius, layers,
            candidate =>
            {
                if (failedTargets.Contains(PositionKey(candidate.Position))) return false;
                var def = view.Vegetation.Catalog[(int)candidate.Species];
                if (ClickToBuild.CanHarvestNow(def.Layer.ToString(), def.Id)) return true;
                toolSkips++;
                return false;
            },
            out var cell, out var layer, out var source))
        {
            // Logged at most once every 30 s.
            if (toolSkips > 0 && Time.realtimeSinceStartup >= nextToolSkipLog)
            {
                nextToolSkipLog = Time.realtimeSinceStartup + 30f;
                Debug.Log(Tag + $"harvest_skipped reason=tool_required count={toolSkips} layers={string.Join(",", layers)}");
            }
            return false;
        }
        targetId = VegetationId.Format(cell, layer, source.Index);
        target = source.Position;
        return true;
    }

    /// <summary>
    /// Rounds each axis to 0.1, so (1.04, 2.0, 3.96) becomes "1;2;4".
    /// </summary>
    private static string PositionKey(Vec3d p) => $"{Math.Round(p.X, 1)};{Math.Round(p.Y, 1)};{Math.Round(p.Z, 1)}";

    private void HandleReply(string reply)
    {
        // The observe profile logs every reply in full.
        if (Profile == "observe") Debug.Log(Tag + "observed_reply text=" + reply);
        var now = Time.realtimeSinceStartup;
        // Replies are told apart by their bracketed prefix and marker words. A rejection
        // blacklists the current target while gathering.
        if (reply.StartsWith("[Ernte] Abgelehnt") || reply.StartsWith("[Bauen] Abgelehnt"))
        {
            if (phase == Phase.Harvest || phase == Phase.Approach) failedTargets.Add(PositionKey(target));
            Debug.Log($"{Tag}rejected: {reply}");
        }
        else if (reply.StartsWith("[Ernte] ") && reply.Contains("geerntet"))
        {
            Harvested++;
            // Harvest credits are added to the inventory estimate.
            AddItems(Items(reply, HarvestBooked), 1);
            failedTargets.Add(PositionKey(target));
        }
        else if (reply.StartsWith("[Bauen] ") && reply.Contains("platziert"))
        {
            SitesPlaced++;
            // A placement restarts the 10 s wait in Decide and returns to wandering.
            placedAt = now;
            phase = Phase.Wander;
        }
        else if (reply.StartsWith("[Bauen] ") && reply.Contains("Geliefert"))
        {
            Deliveries++;
            // Delivered items are read up to the first ". " and removed from the estimate.
            AddItems(Items(After(reply, "Geliefert:").Split(new[] { ". " }, StringSplitOptions.None)[0]), -1);
            // A finished site counts as a built goal when its worksite is the goal, and the site
            // is dropped either way. Otherwise the still-missing list is kept for the synthetic
            // site option.
            if (reply.Contains("fertig")) { if (GoapClientView.TryGetBuilding(siteId, out var built) && built.GetComponent<GoapBuildingTarget>()?.WorksiteId == goal) { GoalsBuilt++; Debug.Log($"{Tag}goal {goal} built"); goal = null; } hasSite = false; siteMissing = null; }
            else siteMissing = Items(After(reply, "Es fehlt noch:"));
            Debug.Log($"{Tag}delivery: {reply}");
        }
        else if (reply.StartsWith("[Bauen] ") && reply.Contains("nichts dabei"))
        {
            // Carrying none of the needed items sets them to zero in the estimate.
            siteMissing = Items(After(reply, "Benötigt:"));
            foreach (var item in siteMissing.Keys) inventory[item] = 0;
            Debug.Log($"{Tag}delivery: {reply}");
        }
        else if (reply.StartsWith("[Herstellen] "))
        {
            // A started craft moves the phase deadline to its duration plus 30 s.
            if (reply.Contains("Begonnen:")) { var seconds = CraftSeconds.Match(reply); if (seconds.Success) phaseUntil = now + int.Parse(seconds.Groups[1].Value) + 30f; }
            else if (!reply.Contains("ausstehend"))
            {
                // A finished craft adds the product listed before "(" and removes what was
                // consumed, and missing ingredients are set to zero. Pending notices are ignored.
                if (reply.Contains("Hergestellt:")) { Crafted++; AddItems(Items(After(reply, "Hergestellt:").Split('(')[0]), 1); AddItems(Items(After(reply, "verbraucht:")), -1); }
                else if (reply.Contains("fehlen Zutaten")) foreach (var item in Items(reply).Keys) inventory[item] = 0;
                Debug.Log($"{Tag}craft: {reply}");
                if (phase == Phase.Craft) SetPhase(Phase.Wander, now, 0f);
            }
        }
        else if (reply.StartsWith("[Markt] ") && !reply.Contains("ausstehend"))
        {
            // A purchase resets the failure count, a sale ends earning, and too few coins starts
            // earning; any other market reply counts as a failure.
            if (reply.Contains("Gekauft:")) { Trades++; marketFailures = 0; AddItems(Items(After(reply, "Gekauft:").Split(new[] { " für " }, StringSplitOptions.None)[0]), 1); }
            else if (reply.Contains("Verkauft:")) { Trades++; earning = false; AddItems(Items(After(reply, "Verkauft:").Split(new[] { " für " }, StringSplitOptions.None)[0]), -1); }
            else if (reply.Contains("Nicht genug Münzen")) earning = true;
            else if (earning) { earning = false; MarketFailed(now); }
            else MarketFailed(now);
            Debug.Log($"{Tag}market: {reply}");
            if (phase == Phase.Trade) SetPhase(Phase.Wander, now, 0f);
        }
    }

    private void ObserveReplies()
    {
        var client = GameClient.NetworkClient;
        // Subscribes only once per client instance.
        if (client == null || client == observedClient) return;
        observedClient = client;
        client.NetworkPacketReceived += (sender, e) =>
        {
            // The handler only queues chat text, and counts inventory replies after a query was
            // sent; the queue is processed in Tick.
            if (e.Packet.PacketType == (int)PacketType.CHAT)
                replies.Enqueue(forever.Networking.Serializers.UnitySerializer.ToSString(e.Packet.PacketData));
            if (e.Packet.PacketType == (int)PacketType.INVENTORY_ITEMS && requestedInventory)
                System.Threading.Interlocked.Increment(ref inventoryReplies);
        };
    }

    private void Wander(Vector3 position, Vector3 up, float now, float turnSeconds)
    {
        // A new heading is chosen when there is none, when turnSeconds have passed since
        // phaseUntil (which NewHeading sets to now), or when the bot is stuck.
        if (heading.sqrMagnitude < 0.1f || now >= phaseUntil + turnSeconds || IsStuck(position, now)) NewHeading(up, now);
        heading = Vector3.ProjectOnPlane(heading, up).normalized;
        Drive(heading, up);
    }

    /// <summary>Walk toward a point; when stuck, take a short roaming detour before trying again.</summary>
    private bool Travel(Vector3 position, Vector3 up, float now, Vector3 point)
    {
        // Like QaApproach, but the reach is fixed at 8 m, and arrival only restarts the stuck
        // clock.
        if (now < detourUntil)
        {
            Wander(position, up, now, 4f);
            return false;
        }
        if (IsStuck(position, now))
        {
            NewHeading(up, now);
            detourUntil = now + 4f;
            return false;
        }
        if (!Steer(position, up, point, 8f)) return false;
        Stop();
        lastProgressAt = now;
        return true;
    }

    private static Vector3 PointFrom(Vector3 origin, float bearingDegrees, float distance)
    {
        // Treats origin's direction from the world origin as up. Bearing 0 is world up flattened
        // onto that plane, or world forward when up is nearly vertical.
        var up = origin.normalized;
        var east = Vector3.ProjectOnPlane(Vector3.up, up);
        if (east.sqrMagnitude < 0.01f) east = Vector3.ProjectOnPlane(Vector3.forward, up);
        var direction = Quaternion.AngleAxis(bearingDegrees, up) * east.normalized;
        var axis = Vector3.Cross(up, direction);
        // Moves along a great circle by the arc angle distance / radius; 400 m on a 2000 m radius
        // is 11.46°.
        var angle = distance / Mathf.Max(1f, origin.magnitude) * Mathf.Rad2Deg;
        return Quaternion.AngleAxis(angle, axis) * origin;
    }

    private void StartWander(Vector3 up, float now, float seconds)
    {
        // Picks the heading first; SetPhase then overwrites phaseUntil with now + seconds.
        NewHeading(up, now);
        SetPhase(Phase.Wander, now, seconds);
    }

    private void NewHeading(Vector3 up, float now)
    {
        // Crossing up with a random unit vector gives a random direction perpendicular to up;
        // near-parallel picks fall back to a fixed one.
        var heading = Vector3.Cross(up, UnityEngine.Random.onUnitSphere);
        this.heading = heading.sqrMagnitude > 0.01f ? heading.normalized : Vector3.Cross(up, Vector3.right).normalized;
        // Also restarts the stuck clock from the current position.
        phaseUntil = now;
        lastProgressAt = now;
        lastProgressPosition = input != null ? input.Character.Motor.TransientPosition : lastProgressPosition;
    }

    /// <summary>Turn toward a point and walk towards it; true once we are close enough.</summary>
    private bool Steer(Vector3 position, Vector3 up, Vector3 point, float reach)
    {
        // Distance is measured in the plane perpendicular to up, so height differences do not
        // prevent arrival.
        var direction = Vector3.ProjectOnPlane(point - position, up);
        if (direction.magnitude <= reach) return true;
        Drive(direction.normalized, up);
        return false;
    }

    private void Drive(Vector3 direction, Vector3 up)
    {
        // A direction along up has no planar part and stops the bot.
        var planar = Vector3.ProjectOnPlane(direction, up).normalized;
        if (planar.sqrMagnitude < 0.001f) { Stop(); return; }

        LookRotation = Quaternion.LookRotation(planar, up);
        if (input != null && input.CharacterCamera != null) input.CharacterCamera.PlanarDirection = planar;
        Forward = 1f;
        Right = 0f;
    }

    private void Stop()
    {
        Forward = 0f;
        Right = 0f;
    }

    /// <summary>True when we stopped making meaningful progress towards our goal.</summary>
    private bool IsStuck(Vector3 position, float now)
    {
        // Moving more than 1 m restarts the clock; otherwise the bot counts as stuck after 3 s.
        if (Vector3.Distance(position, lastProgressPosition) > 1f)
        {
            lastProgressPosition = position;
            lastProgressAt = now;
            return false;
        }
        return now - lastProgressAt > StuckSeconds;
    }

    private void SetPhase(Phase next, float now, float seconds)
    {
        // phaseUntil is also read by Wander's turn timing.
        phase = next;
        phaseStartedAt = now;
        phaseUntil = now + seconds;
    }
}
