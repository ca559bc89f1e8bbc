/*
 * Supplies the fixed construction plans and runs the qasettle acceptance check, a linear stage
 * machine that founds, fuels and staffs a settlement through the same context menus a player uses.
 * UpdateQaSettle is called each tick. It requests backpack refreshes, enforces per-stage timeouts,
 * samples the recruited NPC once one exists and hands control to one stage handler. Each handler
 * moves on through SettleStage, so sub-step, wait and retry counters start fresh. Server replies
 * arrive through QaSettleObserveReply, which queues them in settleInbox and interprets settlement
 * status and resident lines itself; handlers pull the other replies with QaSettleTakeReply. Every
 * step is logged through QaStep, and any failure ends the run through QaSettleFail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using forever.Goap.Protocol;
using forever.Terrain;
using forever.Terrain.Unity;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;

// Own the interaction the normal bot gatherer cannot do: clicked NPCs, menus and fuel.
public sealed partial class ClientBotDriver
{
    /// <summary>
    /// Side value meaning no particular face: QaTask.Placed uses it, and QaAttach treats every
    /// other side value as an exact face of the host to build against.
    /// </summary>
    private const int QaAnySide = -1;
    /// <summary>
    /// Has two roles. Side values from 10 up are counted from the axis that points toward the entry
    /// module (see QaSideDirection), while sides 0–3 are plain quarter turns from the host's right
    /// axis. As a sub-step value it marks "action sent, now waiting for the answer" in the settle
    /// stages and the "completed, pausing" state in QaDeliver.
    /// </summary>
    private const int QaFromEntry = 10;
    private const string QaBlueprint = "construction.module.foundation.v1";
    private const string QaFloor = "construction.module.floor.v1";
    private const string QaWall = "construction.module.wall-solid.v1";
    /// <summary>
    /// Seconds each construction or material step may take before the run fails. Gather steps get
    /// 45 s more per unit, so gathering 4 Wood allows 420 + 180 = 600 s.
    /// </summary>
    private const float QaStepTimeout = 420f;
    private const string QaEntry = "construction.module.entry-steps.v1";
    private const string QaWallDoor = "construction.module.wall-door.v1";
    private const string QaWallWindow = "construction.module.wall-window.v1";
    /// <summary>
    /// Both plans are built once when the type initialises; the QaSteps property later picks one of
    /// them, or the pilot plan, on first use.
    /// </summary>
    private static readonly QaTask[] QaPlan = BuildQaPlan(false);
    private static readonly QaTask[] QaHousePlan = BuildQaPlan(true);

    /// <summary>
    /// Order matters. Each Attach step names a host role that an earlier Place or Attach step
    /// stored in qaRoles, and each Deliver step targets qaSite, which the placement just before it
    /// set. Gather amounts are backpack totals, so every module's materials are gathered right
    /// before the Deliver step that hands them over.
    /// </summary>
    private static QaTask[] BuildQaPlan(bool house)
    {
        var plan = new List<QaTask>
        {
            QaTask.Placed(QaBlueprint, "foundation"),
            new QaTask(QaKind.Gather, "Stone", "Stone", 4, "stone", "river_stone"),
            new QaTask(QaKind.Craft, "stone_blade_by_hand", "StoneBlade", 1),
            new QaTask(QaKind.Gather, "PlantFiber", "PlantFiber", 6, "bush"),
            new QaTask(QaKind.Gather, "Branch", "Branch", 2, "branch"),
            new QaTask(QaKind.Craft, "primitive_rope_by_hand", "PrimitiveRope", 1),
            new QaTask(QaKind.Craft, "primitive_rope_by_hand", "PrimitiveRope", 1),
            new QaTask(QaKind.Craft, "primitive_stone_axe_by_hand", "PrimitiveStoneAxe", 1),
            new QaTask(QaKind.Craft, "primitive_stone_hammer_by_hand", "PrimitiveStoneHammer", 1),
            new QaTask(QaKind.Equip, "main_hand", "PrimitiveStoneAxe", 1),
        };
        // Foundation materials: QaMaterials(0, 4, 8) adds Gather Wood 8, four single Boards crafts
        // and Gather Stone 8.
        QaMaterials(plan, 0, 4, 8);
        plan.Add(new QaTask(QaKind.Deliver, QaBlueprint, "", 0));
        if (house)
        {
            // A house puts three foundations in a row.
            plan.Add(QaTask.Attached(QaBlueprint, "foundation", "foundation-east", 0));
            QaMaterials(plan, 0, 4, 8);
            plan.Add(new QaTask(QaKind.Deliver, QaBlueprint, "", 0));
            // The third foundation uses the second ("foundation-east") as its host, so each new
            // foundation hangs off side 0 of the one placed before it. For the house plan, QaPlace
            // already checked with QaRowFits that the ground 4 m and 8 m along the first draft's
            // right axis can carry them.
            plan.Add(QaTask.Attached(QaBlueprint, "foundation-east", "foundation-west", 0));
            QaMaterials(plan, 0, 4, 8);
            plan.Add(new QaTask(QaKind.Deliver, QaBlueprint, "", 0));
        }
        // The entry steps go on side 1 of the first foundation. Storing the "entry" role later
        // switches QaWalk to the entry walk and lets sides from QaFromEntry on be measured toward
        // this module.
        plan.Add(QaTask.Attached(QaEntry, "foundation", "entry", 1));
        // Entry materials: 8 Wood for four boards, and 2 Stone.
        QaMaterials(plan, 0, 4, 2);
        plan.Add(new QaTask(QaKind.Deliver, QaEntry, "", 0));
        // Side -1 equals QaAnySide, so the floor is not aimed at a face. QaAttach stands on the
        // bot's own side of the foundation and aims at its top centre.
        plan.Add(QaTask.Attached(QaFloor, "foundation", "floor", -1));
        QaMaterials(plan, 2, 6, 0);
        plan.Add(new QaTask(QaKind.Deliver, QaFloor, "", 0));
        // Side 12 is QaFromEntry + 2: two quarter turns from the floor's entry-facing axis, so the
        // solid wall goes on the face opposite the entry.
        plan.Add(QaTask.Attached(QaWall, "floor", "wall", 12));
        QaMaterials(plan, 2, 6, 0);
        plan.Add(new QaTask(QaKind.Deliver, QaWall, "", 0));
        if (house)
        {
            // Side QaFromEntry with no extra turn puts the door on the face toward the entry. The
            // plan crafts one more rope from 3 PlantFiber before gathering the door's materials:
            // seven boards plus two, 16 Wood in all.
            plan.Add(QaTask.Attached(QaWallDoor, "floor", "door", QaFromEntry));
            plan.Add(new QaTask(QaKind.Gather, "PlantFiber", "PlantFiber", 3, "bush"));
            plan.Add(new QaTask(QaKind.Craft, "primitive_rope_by_hand", "PrimitiveRope", 1));
            QaMaterials(plan, 2, 7, 0);
            plan.Add(new QaTask(QaKind.Deliver, QaWallDoor, "", 0));
            // Sides 11 and 13 are one and three quarter turns from the entry axis, so the window
            // and the second wall take the two remaining faces of the floor.
            plan.Add(QaTask.Attached(QaWallWindow, "floor", "window", 11));
            QaMaterials(plan, 2, 7, 0);
            plan.Add(new QaTask(QaKind.Deliver, QaWallWindow, "", 0));
            plan.Add(QaTask.Attached(QaWall, "floor", "wall-2", 13));
            QaMaterials(plan, 2, 6, 0);
            plan.Add(new QaTask(QaKind.Deliver, QaWall, "", 0));
        }
        // QaWalk takes no data from this task. It runs the entry walk because both plans built
        // here register the "entry" role before this step.
        plan.Add(new QaTask(QaKind.Walk, QaFloor, "", 0));
        if (house)
        {
            // The upper floor attaches to the first solid wall with no fixed side, so QaAttach
            // aims at the wall's top centre. It comes after the walk, so the walk is not the last
            // step of the house plan.
            plan.Add(QaTask.Attached(QaFloor, "wall", "upper-floor", -1));
            QaMaterials(plan, 2, 6, 0);
            plan.Add(new QaTask(QaKind.Deliver, QaFloor, "", 0));
        }
        return plan.ToArray();
    }

    // Every board takes two wood; extra wood and stone are gathered on top.
    private static void QaMaterials(List<QaTask> plan, int wood, int boards, int stone)
    {
        // Amounts are backpack totals, not increments. With wood = 2 and boards = 6 the step waits
        // until the backpack holds 14 Wood, and each board is then crafted as its own one-item
        // step.
        if (boards > 0 || wood > 0) plan.Add(new QaTask(QaKind.Gather, "Wood", "Wood", 2 * boards + wood));
        for (var i = 0; i < boards; i++) plan.Add(new QaTask(QaKind.Craft, "boards_with_axe_by_hand", "Boards", 1));
        // Stone comes only from the "stone" and "river_stone" species; with stone = 0 no stone
        // step is added at all.
        if (stone > 0) plan.Add(new QaTask(QaKind.Gather, "Stone", "Stone", stone, "stone", "river_stone"));
    }

    /// <summary>
    /// Only the first -qaPlan flag counts, and its value is compared case-insensitively. A flag
    /// given as the very last argument has no value and is ignored.
    /// </summary>
    private static bool QaHouseRequested()
    {
        var args = Environment.GetCommandLineArgs();
        for (var i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], "-qaPlan", StringComparison.OrdinalIgnoreCase))
                return string.Equals(args[i + 1], "house", StringComparison.OrdinalIgnoreCase);
        return false;
    }

    /// <summary>
    /// Uses the same first-flag rule as QaHouseRequested, so at most one of the two returns true
    /// for a given command line.
    /// </summary>
    private static bool QaPilotRequested()
    {
        var args = Environment.GetCommandLineArgs();
        for (var i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], "-qaPlan", StringComparison.OrdinalIgnoreCase))
                return string.Equals(args[i + 1], "pilot", StringComparison.OrdinalIgnoreCase);
        return false;
    }

    /// <summary>
    /// QaPlace gives up with qa_no_flat_foundation_site after this many candidate spots, counted
    /// across all roaming moves of one placement step.
    /// </summary>
    private const int QaMaxCandidates = 240;
    private int qaCandidates;

    /// <summary>
    /// QaPlace roaming state. While roaming, the bot walks for up to 25 s toward qaRoamTarget
    /// before it tests more candidates.
    /// </summary>
    private bool qaRoaming;
    private float qaRoamStarted;
    private Vector3 qaRoamTarget;
    /// <summary>
    /// Per-step retry counters, all reset by NextQaTask. Aim tries cycle the delivery and wall aim
    /// points, the side shift walks around occupied host faces, and stand tries move the standing
    /// spot after reachability rejections.
    /// </summary>
    private int qaAimTry;
    private int qaSideShift;
    private int qaStandTry;
    private float qaStandSince;
    private Vector3 qaWalkInside;
    private int qaWalkTry;
    /// <summary>
    /// Maps a plan role such as "foundation" or "entry" to the site it created. QaPlace and
    /// QaAttach fill it; attach hosts, entry-relative side directions and the walks read it.
    /// </summary>
    private readonly Dictionary<string, Guid> qaRoles = new Dictionary<string, Guid>(StringComparer.Ordinal);
    private const float QaSettleSpotMargin = 60f;
    private const float QaSettleFireApproach = 3f;
    private const float QaSettleNpcApproach = 3.5f;
    private const int QaSettleMaxCandidates = 8;
    private const float QaSettleReplyTimeout = 30f;
    private const float QaSettleStatusInterval = 20f;
    private const float QaSettleSampleInterval = 2f;
    private const float QaSettleMaxJump = 25f;
    private const float QaSettleMinWalk = 10f;
    /// <summary>
    /// Outcome text: the failure reason, or the pass summary built when the run succeeds.
    /// </summary>
    public string QaResult { get; private set; } = "";
    /// <summary>
    /// -1 means the plan has not started. NextQaTask raises it to 0 for the first task and past the
    /// end when the plan is done.
    /// </summary>
    private int qaIndex = -1;
    /// <summary>
    /// Starts well in the past so that QaEquip's half-second hold after a refresh does not delay
    /// the first equip step.
    /// </summary>
    private float qaLastRefresh = -10f;
    private readonly List<string> qaCompleted = new List<string>();
    /// <summary>
    /// Host faces already used, stored as "&lt;host guid in N format&gt;:&lt;side&gt;" so
    /// QaEffectiveSide skips them.
    /// </summary>
    private readonly HashSet<string> qaTakenSides = new HashSet<string>();
    private string qaWalkEvidence = "";
    /// <summary>
    /// Start time for the walk and inspect profiles; it stays negative until their first tick.
    /// </summary>
    private float qaInspectStarted = -1f;
    /// <summary>
    /// Every writer stops adding at 400 entries; Debug.Log still receives every line.
    /// </summary>
    private readonly List<string> settleLog = new List<string>();
    /// <summary>
    /// Parsed server replies (key plus fields) in arrival order, at most 64. It is cleared whenever
    /// a menu action is sent, so only answers after that action are read.
    /// </summary>
    private readonly List<KeyValuePair<string, Dictionary<string, string>>> settleInbox = new List<KeyValuePair<string, Dictionary<string, string>>>();
    /// <summary>
    /// Campfire entity ids that were already loaded before placement, so QaSettlePlace only accepts
    /// a campfire that appears afterwards.
    /// </summary>
    private readonly HashSet<Guid> settleKnownFires = new HashSet<Guid>();
    private string settleName = "";
    /// <summary>
    /// Periodic status and resident replies. QaSettleObserveReply interprets them and
    /// QaSettleTakeReply skips them, so they are never taken as the answer to an action.
    /// </summary>
    private static readonly HashSet<string> QaSettleStatusKeys = new HashSet<string>(new[] { "settlement_status", "settlement_resident", "settlement_resident_waiting", "settlement_none" }, StringComparer.Ordinal);
    /// <summary>
    /// NPC ids that were sent a recruit request; at most QaSettleMaxCandidates (8) are tried before
    /// the run fails.
    /// </summary>
    private readonly HashSet<string> settleAsked = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// NPCs given up on after being lost, not reached or not focused; 16 of them end the recruit
    /// stage.
    /// </summary>
    private readonly HashSet<string> settleUnreachable = new HashSet<string>(StringComparer.Ordinal);
    private readonly List<string> settleRecruitReplies = new List<string>();
    /// <summary>
    /// Recruit tracking. A value of -1 marks "no sample yet", and MaxValue lets the first distance
    /// become the minimum.
    /// </summary>
    private float settleLastSampleAt = -1f;
    private float settleFirstDistance = -1f;
    private float settleMinDistance = float.MaxValue;
    private float settleLastDistance = -1f;
    private string settleRecruitState = "";
    private string settleUpkeep = "";
    /// <summary>Linear steps of the settlement check.</summary>
    private enum QaSettleStage { Setup, Materials, ToSpot, Place, Found, Fuel, Status, Recruit, Observe }
    private QaSettleStage settleStage = QaSettleStage.Setup;
    private float settleStageStarted;
    /// <summary>
    /// Earliest time the current sub-step may act. SettleStage sets it to now, so a new stage
    /// starts at once.
    /// </summary>
    private float settleWait;
    /// <summary>
    /// Sub-step inside a stage. Values below QaFromEntry mean the bot is still walking or aiming.
    /// QaFromEntry means the action is sent and a reply is awaited. The fuel stage also uses 11
    /// while it waits for the wood to leave the backpack.
    /// </summary>
    private int settleSub;
    private int settleAimTries;
    private int settleAttempts;
    /// <summary>
    /// Nearest inhabited town seen when ToSpot starts; null forces a new spot to be planned. It
    /// stays set afterwards and limits where QaSettleNextCandidate looks for recruits.
    /// </summary>
    private SettlementView settleTown;
    private Vector3 settleSpot;
    private int settleSpotTries;
    private Vector3 settlePlacePoint;
    /// <summary>
    /// Keeps counting across calls, so each new ground search starts at the next of the 16 probe
    /// positions instead of the first.
    /// </summary>
    private int settlePlaceProbe;
    private Guid settleFire;
    private Vector3 settleFireWorld;
    private WorldEntityComponent settleFireEntity;
    private Guid settleId;
    private int settleWoodBefore;
    private NpcTarget settleNpc;
    private string settleNpcId;
    private string settleNpcName;
    private string settleRequest;
    private string settleRequestSecond;
    /// <summary>
    /// True when the current recruit request is sent twice. A duplicate is planned only until one
    /// doubled request has been answered with settlement_recruited.
    /// </summary>
    private bool settleDuplicate;
    private bool settleIdempotencyProven;
    private string settleRecruitedId;
    private string settleRecruitedName;
    private float settleObserveUntil;
    private float settleNextSample;
    private float settleNextStatus;
    private float settleMaxStep;
    private Vector3 settleLastNpcWorld;
    private int settleSamples;
    private int settleVisibleSamples;
    private Guid settleStatusCurrent;
    private bool settleStatusSeen;
    /// <summary>
    /// Campfire count in the backpack just before the placement click, logged with the result.
    /// </summary>
    private int settleWaitBaseline;
    private float settleSubStarted;

    public IReadOnlyList<string> QaStepLog => settleLog;

    private void QaStep(string text)
    {
        var line = "qa_step " + text;
        if (settleLog.Count < 400) settleLog.Add(line);
        Debug.Log(Tag + line);
    }

    /// <summary>
    /// Clears the automation aim first so no aim override is left behind, adds the reason to the
    /// settle log, and then ends the run through QaFail.
    /// </summary>
    private void QaSettleFail(string reason)
    {
        ClickToBuild.AutomationAimScreen = null;
        if (settleLog.Count < 400) settleLog.Add("qa_failed " + reason);
        QaFail(reason);
    }

    /// <summary>
    /// Resets every per-stage counter so that a stage never inherits sub-steps or retries from the
    /// one before. Callers set stage-specific timers after calling it, as QaSettleRecruit does for
    /// the observe deadline.
    /// </summary>
    private void SettleStage(QaSettleStage next, float now)
    {
        settleStage = next;
        settleStageStarted = now;
        settleWait = now;
        settleSub = 0;
        settleAimTries = 0;
        settleAttempts = 0;
        ClickToBuild.AutomationAimScreen = null;
        QaStep("stage " + next.ToString().ToLowerInvariant());
    }

    private void UpdateQaSettle(Vector3 position, Vector3 up, float now)
    {
        if (QaFinished) { Stop(); return; }
        // Asks for a backpack refresh at most every 2 s. The schedule only moves on when
        // RequestRefresh accepts, so a refused request is tried again on the next tick. The fuel
        // and placement checks read these refreshed counts.
        if (now >= qaRefreshAt && EquipmentPanel.RequestRefresh()) { qaRefreshAt = now + 2f; qaLastRefresh = now; }
        // Setup and Materials have their own per-step limits, and Observe has its own deadline, so
        // only the other stages are timed here: 900 s for walking out and for recruiting, 240 s
        // for the rest.
        if (settleStage != QaSettleStage.Observe && settleStage != QaSettleStage.Materials
            && settleStage != QaSettleStage.Setup
            && now - settleStageStarted > (settleStage == QaSettleStage.ToSpot || settleStage == QaSettleStage.Recruit ? 900f : 240f))
        { QaSettleFail($"timeout stage={settleStage.ToString().ToLowerInvariant()};sub={settleSub}"); return; }
        // Sampling runs before the stage handler, so the observe stage judges movement with the
        // newest sample.
        if (settleRecruitedId != null) QaSettleSample(now);
        switch (settleStage)
        {
            case QaSettleStage.Setup: QaSettleSetup(position, now); break;
            case QaSettleStage.Materials: QaSettleMaterials(position, up, now); break;
            case QaSettleStage.ToSpot: QaSettleToSpot(position, up, now); break;
            case QaSettleStage.Place: QaSettlePlace(position, up, now); break;
            case QaSettleStage.Found: QaSettleFound(position, up, now); break;
            case QaSettleStage.Fuel: QaSettleFuel(position, up, now); break;
            case QaSettleStage.Status: QaSettleStatus(position, up, now); break;
            case QaSettleStage.Recruit: QaSettleRecruit(position, up, now); break;
            case QaSettleStage.Observe: QaSettleObserve(position, up, now); break;
        }
    }

    private void QaSettleSetup(Vector3 position, float now)
    {
        // The bot stands still until three things hold: the backpack reports a non-negative Stone
        // count, the world view has arrived, and any -qaGeo teleport has settled.
        Stop();
        if (EquipmentPanel.BackpackQuantity("Stone") < 0 || !GoapClientView.ViewReceived || !QaAtSite(now)) return;
        // QaAtSite can fail the run through QaFail, so the finished flag is checked again.
        if (QaFinished) return;
        // Assigning qaSteps directly makes QaSteps, and with it QaGather and QaCraft, work through
        // the settle material plan instead of a construction plan.
        qaSteps = QaSettlePlan();
        QaStep($"start backpack=[{EquipmentPanel.BackpackSummary}];position={FloatingOriginWorld(position)};plan_steps={qaSteps.Length};"
            + $"observe_seconds={QaObserveSeconds().ToString("0", CultureInfo.InvariantCulture)}");
        // The stage is set without SettleStage, so no stage log line is written. NextQaTask then
        // raises qaIndex from -1 to 0 and logs the first task.
        settleStage = QaSettleStage.Materials;
        settleStageStarted = now;
        NextQaTask(now);
    }

    private QaTask[] QaSettlePlan()
    {
        var plan = new List<QaTask>();
        // A Campfire item already in the backpack skips the kit recipe and leaves only 1 Wood to
        // gather for fuel. Without one, 4 Wood and 4 Stone are gathered before the kit is crafted.
        var deployed = EquipmentPanel.BackpackQuantity("Campfire") > 0;
        // An axe counts whether it is equipped or carried; without one, the full blade, rope and
        // axe chain runs first.
        var hasAxe = EquipmentPanel.HasEquippedItem("PrimitiveStoneAxe") || EquipmentPanel.BackpackQuantity("PrimitiveStoneAxe") > 0;
        if (!hasAxe)
        {
            plan.Add(new QaTask(QaKind.Gather, "Stone", "Stone", 4, "stone", "river_stone"));
            plan.Add(new QaTask(QaKind.Craft, "stone_blade_by_hand", "StoneBlade", 1));
            plan.Add(new QaTask(QaKind.Gather, "PlantFiber", "PlantFiber", 6, "bush"));
            plan.Add(new QaTask(QaKind.Gather, "Branch", "Branch", 2, "branch"));
            plan.Add(new QaTask(QaKind.Craft, "primitive_rope_by_hand", "PrimitiveRope", 1));
            plan.Add(new QaTask(QaKind.Craft, "primitive_rope_by_hand", "PrimitiveRope", 1));
            plan.Add(new QaTask(QaKind.Craft, "primitive_stone_axe_by_hand", "PrimitiveStoneAxe", 1));
        }
        // Equip is added in every case; QaEquip moves on at once when the axe is already equipped.
        plan.Add(new QaTask(QaKind.Equip, "main_hand", "PrimitiveStoneAxe", 1));
        plan.Add(new QaTask(QaKind.Gather, "Wood", "Wood", deployed ? 1 : 4));
        if (!deployed)
        {
            plan.Add(new QaTask(QaKind.Gather, "Stone", "Stone", 4, "stone", "river_stone"));
            plan.Add(new QaTask(QaKind.Craft, "campfire_kit_by_hand", "Campfire", 1));
        }
        return plan.ToArray();
    }

    /// <summary>
    /// Only a positive number parsed with the invariant culture is accepted, otherwise the default
    /// is 900 s. For example, "-qaObserveSeconds 600" gives a ten-minute watch.
    /// </summary>
    private static float QaObserveSeconds()
    {
        var args = Environment.GetCommandLineArgs();
        for (var i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], "-qaObserveSeconds", StringComparison.OrdinalIgnoreCase)
                && float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0)
                return value;
        return 900f;
    }

    private void QaSettleMaterials(Vector3 position, Vector3 up, float now)
    {
        // A qaIndex past the end means every material step succeeded; the backpack is logged
        // before the bot leaves for the spot.
        if (qaIndex >= QaSteps.Length)
        {
            Stop();
            QaStep($"materials_ready campfire={EquipmentPanel.BackpackQuantity("Campfire")};wood={EquipmentPanel.BackpackQuantity("Wood")};backpack=[{EquipmentPanel.BackpackSummary}]");
            SettleStage(QaSettleStage.ToSpot, now);
            return;
        }
        var task = QaSteps[qaIndex];
        var limit = task.Kind == QaKind.Gather ? QaStepTimeout + 45f * task.Amount : QaStepTimeout;
        if (now - qaStepStarted > limit) { QaSettleFail($"timeout step={qaIndex}:{task.Kind}:{task.Key};sub={qaSub}"); return; }
        switch (task.Kind)
        {
            case QaKind.Gather: QaGather(task, position, up, now); break;
            case QaKind.Craft: QaCraft(task, now); break;
            case QaKind.Equip: QaEquip(task, now); break;
            // Only gather, craft and equip steps are valid in the settle plan.
            default: QaSettleFail("qa_settle_plan_invalid " + task.Kind); break;
        }
        // QaGather, QaCraft and QaEquip report failure through QaFail, which writes nothing to the
        // settle log, so the reason is copied into it here, once.
        if (QaFinished && settleLog.Count < 400 && !settleLog.Contains("qa_failed " + QaResult)) settleLog.Add("qa_failed " + QaResult);
    }

    /// <summary>
    /// Narrows the protocol's double coordinates to a Unity vector.
    /// </summary>
    private static Vector3 ToWorld(Vec3 v) => new Vector3((float)v.X, (float)v.Y, (float)v.Z);

    /// <summary>
    /// Skips entries without territory or residents, and the bot's own settlement, whose id stays
    /// Guid.Empty until it is founded. Returns null when no town qualifies.
    /// </summary>
    private SettlementView QaNearestTown(Vector3 world)
    {
        SettlementView nearest = null;
        var floor = float.MaxValue;
        foreach (var town in GoapClientView.Settlements)
        {
            if (town == null || town.TerritoryRadius <= 0f || town.Residents <= 0) continue;
            if (town.Id == settleId) continue;
            var distance = Vector3.Distance(ToWorld(town.Center), world);
            if (distance < floor) { floor = distance; nearest = town; }
        }
        return nearest;
    }

    private void QaSettleToSpot(Vector3 position, Vector3 up, float now)
    {
        var world = position.ToWorldVector3();
        // A spot is planned only while no town is held: on entering the stage, and after a refused
        // spot has cleared settleTown.
        if (settleTown == null)
        {
            settleTown = QaNearestTown(world);
            if (settleTown == null)
            {
                // Waits up to 60 s for a qualifying town to appear in the view before the run
                // fails.
                if (now - settleStageStarted > 60f) { QaSettleFail("qa_no_start_town_visible"); return; }
                Stop(); return;
            }
            var center = ToWorld(settleTown.Center);
            // The town centre's direction from the world origin serves as its local up axis.
            var away = center.normalized;
            // Travel away from the town; each refused spot + 20 m pushes the run further out.
            var right = Vector3.ProjectOnPlane(world - center, away);
            // right is the tangent from the town centre toward the bot. When the bot stands on the
            // centre line, world up and then world forward, projected onto the tangent plane, are
            // used instead.
            if (right.sqrMagnitude < 1f) right = Vector3.ProjectOnPlane(Vector3.up, away);
            if (right.sqrMagnitude < 0.01f) right = Vector3.ProjectOnPlane(Vector3.forward, away);
            // Example: a 150 m territory on the second try (settleSpotTries = 1) puts the spot 150
            // + 60 + 20 = 230 m of arc from the centre.
            settleSpot = QaArcPoint(center, right.normalized, settleTown.TerritoryRadius + 60f + 20f * settleSpotTries);
            QaStep($"spot_selected town={settleTown.Name};town_id={settleTown.Id};town_radius={settleTown.TerritoryRadius:F0};"
                + $"distance_to_centre={Vector3.Distance(settleSpot, center):F0};distance_from_bot={Vector3.Distance(settleSpot, world):F0};spot={settleSpot:F1}");
        }
        // Travel reports arrival within 8 m and takes stuck detours on its own.
        if (!Travel(position, up, now, settleSpot.ToLocal())) return;
        Stop();
        // The territory is checked where the bot actually stands, not at the planned spot.
        var enclosing = GoapClientView.TerritoryAt(world);
        var centreDistance = Vector3.Distance(world, ToWorld(settleTown.Center));
        var outside = centreDistance - settleTown.TerritoryRadius;
        if (enclosing != null)
        {
            QaStep($"spot_inside_territory owner={enclosing.Name};outside_edge={outside:F0}");
            // Three refused spots are replanned; the fourth fails the run.
            if (++settleSpotTries > 3) { QaSettleFail("qa_spot_inside_territory " + enclosing.Name); return; }
            settleTown = null;     // Replan farther out
            return;
        }
        QaStep($"spot_reached town={settleTown.Name};distance_to_centre={centreDistance:F0};outside_edge={outside:F0};territory=none;position={FloatingOriginWorld(position)}");
        // Remember every campfire already present, so only a new one counts as ours.
        settleKnownFires.Clear();
        // Takes a snapshot of every campfire entity loaded at this moment.
        foreach (var old in FindObjectsOfType<WorldEntityComponent>())
            if (old.AssetKey == "designer_campfire") settleKnownFires.Add(old.Id);
        SettleStage(QaSettleStage.Place, now);
    }

    /// <summary>Advance along the circle around <paramref name="origin"/> away from its own surface.</summary>
    private static Vector3 QaArcPoint(Vector3 origin, Vector3 direction, float distance)
    {
        // Rotating origin about the axis perpendicular to both it and direction moves it along a
        // great circle, and distance divided by radius is the arc angle in radians. Example:
        // |origin| = 1000 and distance = 100 give 5.73°. Max(1, …) keeps a near-zero origin from
        // dividing by zero.
        var axis = Vector3.Cross(origin.normalized, direction);
        var degrees = distance / Mathf.Max(1f, origin.magnitude) * Mathf.Rad2Deg;
        return Quaternion.AngleAxis(degrees, axis) * origin;
    }

    /// <summary>
    /// Turns body and camera toward the point, then projects it to screen space. It returns false
    /// when there is no main camera or the point lies behind or outside the screen, and then leaves
    /// any earlier aim override untouched. On true, AutomationAimScreen is set, so later clicks and
    /// the focus use that pixel.
    /// </summary>
    private bool QaSettleAim(Vector3 localPoint, Vector3 position, Vector3 up)
    {
        var planar = Vector3.ProjectOnPlane(localPoint - position, up).normalized;
        if (planar.sqrMagnitude > 0.1f)
        {
            LookRotation = Quaternion.LookRotation(planar, up);
            if (input != null && input.CharacterCamera != null) input.CharacterCamera.PlanarDirection = planar;
        }
        var camera = Camera.main;
        if (camera == null) return false;
        var screen = camera.WorldToScreenPoint(localPoint);
        if (screen.z <= 0f || screen.x < 0f || screen.y < 0f || screen.x > Screen.width || screen.y > Screen.height) return false;
        ClickToBuild.AutomationAimScreen = screen;
        return true;
    }

    /// <summary>A visible patch of terrain close to the bot where the campfire can go.</summary>
    private bool QaSettleGroundPoint(Vector3 position, Vector3 up, out Vector3 point)
    {
        // Probes fan out from the character's forward direction. When forward is nearly parallel
        // to up, a fixed tangent is used instead.
        var ahead = Vector3.ProjectOnPlane(input.Character.Motor.CharacterForward, up).normalized;
        if (ahead.sqrMagnitude < 0.1f) ahead = Vector3.Cross(up, Vector3.right).normalized;
        for (var attempt = 0; attempt < 16; attempt++)
        {
            // Probe n uses bearing (n mod 8) × 45°, and radius 3.5 m for n < 8 or 5 m for n ≥ 8.
            // For example, probe 10 lies at 90° and 5 m.
            var n = settlePlaceProbe++ % 16;
            var direction = Quaternion.AngleAxis(n % 8 * 45f, up) * ahead;
            // Each ray starts 5 m above the probe point and looks 20 m down.
            var probe = position + direction * (3.5f + n / 8 * 1.5f) + up * 5f;
            if (!Physics.Raycast(probe, -up, out var hit, 20f)) continue;
            // A hit is accepted only on a collider whose name starts with TerrainCollider_, no
            // farther than 6 m from the bot and in line of sight. After 16 misses, point is
            // default and the call returns false.
            if (!hit.collider.name.StartsWith("TerrainCollider_", StringComparison.Ordinal)) continue;
            if (Vector3.Distance(position, hit.point) > 6f || !ClickToBuild.IsInSight(position, hit.point, 0.6f)) continue;
            point = hit.point;
            return true;
        }
        point = default;
        return false;
    }

    private void QaSettlePlace(Vector3 position, Vector3 up, float now)
    {
        // The bot stands still for the whole placement. Sub-step 0 picks ground and aims at it, 1
        // opens crafted placement, 2 checks the draft and clicks, and 3 and above wait for the
        // server's campfire.
        Stop();
        if (now < settleWait) return;
        switch (settleSub)
        {
            case 0:
            {
                // settleAttempts counts both clicks and aim misses; six of them end the run.
                if (settleAttempts >= 6) { QaSettleFail("campfire_placement_failed_6x"); break; }
                if (EquipmentPanel.BackpackQuantity("Campfire") <= 0) { QaSettleFail("campfire_item_missing backpack=[" + EquipmentPanel.BackpackSummary + "]"); break; }
                if (!QaSettleGroundPoint(position, up, out settlePlacePoint) || !QaSettleAim(settlePlacePoint + up * 0.05f, position, up))
                {
                    // Forty failed ground searches or aims, retried every half second, end the
                    // run.
                    if (++settleAimTries > 40) { QaSettleFail("campfire_no_free_ground"); break; }
                    settleWait = now + 0.5f;
                    break;
                }
                // Each sub-step waits 0.6 s before the next one acts on the new aim.
                settleSub = 1; settleWait = now + 0.6f; break;
            }
            case 1:
            {
                if (!ClickToBuild.StartCraftedPlacement("Campfire")) { QaSettleFail("campfire_placement_unavailable"); break; }
                settleSub = 2; settleWait = now + 0.6f; break;
            }
            case 2:
            {
                // Keep aiming while the placement draft exists, then check the draft hit where we aimed.
                QaSettleAim(settlePlacePoint + up * 0.05f, position, up);
                // The placement draft's own camera ray must hit a solid collider within 1.5 m of
                // the chosen ground point. A trigger or a more distant hit counts as a miss and
                // restarts at sub-step 0.
                if (ClickToBuild.Active == null || !ClickToBuild.Active.TryRaycastFromCamera(out var hit) || hit.collider.isTrigger
                    || Vector3.Distance(hit.point, settlePlacePoint) > 1.5f)
                { settleAttempts++; QaStep($"campfire_aim_miss attempt={settleAttempts}"); settleSub = 0; settleWait = now + 0.5f; break; }
                settleWaitBaseline = EquipmentPanel.BackpackQuantity("Campfire");
                // The draft's hit point replaces the ground estimate, so the server's campfire is
                // searched near where the click actually landed.
                settlePlacePoint = hit.point;
                ClickToBuild.Active.RequestBuild(hit);
                ClickToBuild.AutomationAimScreen = null;
                settleAttempts++;
                QaStep($"campfire_place_click via=crafted_placement;attempt={settleAttempts};surface={hit.collider.name};point={FloatingOriginWorld(hit.point)};"
                    + $"distance={Vector3.Distance(position, hit.point):F2};pending={ClickToBuild.CraftedPlacementActive}");
                ClientScreenshotter.CaptureNow();
                settleSub = 3; settleWait = now + 0.5f; settleSubStarted = now; break;
            }
            default:
            {
                // The server answers with its own entity, never with our estimate of the hit point.
                foreach (var entity in FindObjectsOfType<WorldEntityComponent>())
                {
                    // An entity counts only if it is a campfire, was not in the snapshot, and lies
                    // within 2 m of the click point.
                    if (entity.AssetKey != "designer_campfire" || settleKnownFires.Contains(entity.Id)) continue;
                    if (Vector3.Distance(entity.transform.position, settlePlacePoint) > 2f) continue;
                    settleFire = entity.Id;
                    settleFireEntity = entity;
                    settleFireWorld = entity.transform.position.ToWorldVector3();
                    QaStep($"campfire_placed campfire={settleFire};at={settleFireWorld:F1};campfire_items_before={settleWaitBaseline};"
                        + $"territory={GoapClientView.TerritoryAt(settleFireWorld)?.Name ?? "none"}");
                    SettleStage(QaSettleStage.Found, now);
                    return;
                }
                // After 25 s without a match the placement starts over. The attempt was already
                // counted at the click.
                if (now - settleSubStarted > 25f) { QaStep($"campfire_not_confirmed attempt={settleAttempts};campfire_items={EquipmentPanel.BackpackQuantity("Campfire")}"); settleSub = 0; }
                settleWait = now + 0.5f; break;
            }
        }
    }

    /// <summary>
    /// Caches the campfire component once it is found. Returns null while the entity is not loaded;
    /// callers then fall back to settleFireWorld.
    /// </summary>
    private WorldEntityComponent QaSettleFireEntity()
    {
        if (settleFireEntity != null) return settleFireEntity;
        foreach (var entity in FindObjectsOfType<WorldEntityComponent>()) if (entity.Id == settleFire) { settleFireEntity = entity; break; }
        return settleFireEntity;
    }

    /// <summary>Aim at the known campfire point, focus it and use the requested live context action.</summary>
    private bool QaSettleCampfireAction(string action, Vector3 position, Vector3 up, float now)
    {
        // Walks to within 3 m of the campfire, using the live entity when it is loaded and the
        // remembered world point otherwise. Moving again restarts the aim at sub-step 0.
        var entity = QaSettleFireEntity();
        var local = entity != null ? entity.transform.position : settleFireWorld.ToLocal();
        if (!Steer(position, up, local, QaSettleFireApproach)) { settleSub = 0; return false; }
        Stop();
        // Aiming needs the entity itself, so the bot only waits beside the remembered point until
        // it loads.
        if (entity == null || now < settleWait) return false;
        // Takes at least two ticks. The first aims 0.25 m up the campfire's own axis and waits 0.6
        // s; the second checks the targeting overlay.
        if (settleSub == 0)
        {
            if (!QaSettleAim(local + entity.transform.up * 0.25f, position, up)) { settleWait = now + 0.5f; return false; }
            settleSub = 1; settleWait = now + 0.6f; return false;
        }
        // The focus must be this very campfire; otherwise aiming restarts, and after 40 misses the
        // run fails.
        if (!TargetingOverlay.TryGetFocus(out var focus) || focus.Kind != TargetingOverlay.FocusKind.Entity || focus.Entity == null || focus.Entity.Id != settleFire)
        { settleSub = 0; settleWait = now + 0.5f; if (++settleAimTries > 40) QaSettleFail("campfire_not_targetable action=" + action); return false; }
        // Executes the named context action as a menu pick would. A refusal fails the run with the
        // menu's reason.
        var executed = ObjectInteractionMenu.AutomationExecute(focus, action, out var why);
        ClickToBuild.AutomationAimScreen = null;
        settleSub = 0;
        if (!executed) { QaSettleFail("menu_action_refused action=" + action + ";why=" + why); return false; }
        // Dropping queued replies here means the caller's next QaSettleTakeReply only sees answers
        // to this action. Returns true only on the tick the action went out.
        settleInbox.Clear();
        return true;
    }

    /// <summary>Next real server answer that is not continuous overview traffic.</summary>
    private string QaSettleTakeReply(out Dictionary<string, string> fields)
    {
        // Searches oldest first. Status keys stay queued and are skipped; the first other reply is
        // removed and returned; null means nothing new has arrived yet.
        for (var index = 0; index < settleInbox.Count; index++)
        {
            if (!QaSettleStatusKeys.Contains(settleInbox[index].Key))
            {
                fields = settleInbox[index].Value;
                var key = settleInbox[index].Key;
                settleInbox.RemoveAt(index);
                return key;
            }
        }
        fields = null;
        return null;
    }

    private void QaSettleFound(Vector3 position, Vector3 up, float now)
    {
        // Below QaFromEntry the action has not been sent yet.
        if (settleSub < QaFromEntry)
        {
            if (!QaSettleCampfireAction("found_settlement", position, up, now)) return;
            // The request id is read back from SettlementPanel for the log.
            QaStep($"found_submitted via=menu:found_settlement;campfire={settleFire};request={SettlementPanel.AutomationRequestId("found:" + settleFire)}");
            settleSub = QaFromEntry; settleSubStarted = now; return;
        }
        var key = QaSettleTakeReply(out var fields);
        // Any non-status reply other than settlement_founded counts as a rejection; no reply
        // within 30 s also fails.
        if (key == null) { if (now - settleSubStarted > QaSettleReplyTimeout) QaSettleFail("found_no_answer"); return; }
        if (key != "settlement_founded") { QaSettleFail("found_rejected " + key); return; }
        fields.TryGetValue("settlement", out var settlement);
        // A missing or malformed settlement field leaves settleId at Guid.Empty, and then no later
        // status reply can match.
        Guid.TryParse(settlement, out settleId);
        fields.TryGetValue("name", out settleName);
        QaStep($"settlement_founded settlement={settleId};name={settleName};radius={(fields.TryGetValue("radius", out var radius) ? radius : "")};campfire={settleFire}");
        // Wood count before fuelling. QaSettleFuel reads it again on the tick its own action goes
        // out.
        settleWoodBefore = EquipmentPanel.BackpackQuantity("Wood");
        SettleStage(QaSettleStage.Fuel, now);
    }

    private void QaSettleFuel(Vector3 position, Vector3 up, float now)
    {
        if (settleSub < QaFromEntry)
        {
            // Fuelling needs at least one Wood in the backpack.
            if (EquipmentPanel.BackpackQuantity("Wood") < 1) { QaSettleFail("fuel_wood_missing backpack=[" + EquipmentPanel.BackpackSummary + "]"); return; }
            if (!QaSettleCampfireAction("settlement_fuel", position, up, now)) return;
            // The baseline is taken on the tick the fuel action is sent.
            settleWoodBefore = EquipmentPanel.BackpackQuantity("Wood");
            QaStep($"fuel_submitted via=menu:settlement_fuel;campfire={settleFire};wood_before={settleWoodBefore};request={SettlementPanel.AutomationRequestId("fuel:" + settleFire)}");
            settleSub = QaFromEntry; settleSubStarted = now; return;
        }
        if (settleSub == QaFromEntry)
        {
            var key = QaSettleTakeReply(out var fields);
            if (key == null) { if (now - settleSubStarted > QaSettleReplyTimeout) QaSettleFail("fuel_no_answer"); return; }
            if (key != "settlement_fueled") { QaSettleFail("fuel_rejected " + key); return; }
            fields.TryGetValue("item", out var item);
            fields.TryGetValue("quantity", out var quantity);
            QaStep("settlement_fueled item=" + item + ";quantity=" + quantity);
            // Sub-step 11: the answer alone is not enough, the wood must also leave the backpack.
            settleSub = 11; settleSubStarted = now; return;
        }
        // Example: 4 Wood before and 3 after a refresh passes; still 4 after 20 s
        // (QaSettleStatusInterval) fails.
        var wood = EquipmentPanel.BackpackQuantity("Wood");
        if (wood < settleWoodBefore)
        {
            QaStep($"fuel_consumed wood_before={settleWoodBefore};wood_after={wood}");
            SettleStage(QaSettleStage.Status, now);
        }
        else if (now - settleSubStarted > QaSettleStatusInterval) QaSettleFail($"fuel_not_consumed wood_before={settleWoodBefore};wood_after={wood}");
    }

    private void QaSettleStatus(Vector3 position, Vector3 up, float now)
    {
        if (settleSub < QaFromEntry)
        {
            // Kept false while the request is prepared, so only a status that arrives after it can
            // pass.
            settleStatusSeen = false;
            if (!QaSettleCampfireAction("settlement_status", position, up, now)) return;
            QaStep("status_submitted via=menu:settlement_status");
            settleSub = QaFromEntry; settleSubStarted = now; return;
        }
        // Only a status for our own settlement counts as the answer.
        if (!settleStatusSeen) { if (now - settleSubStarted > QaSettleReplyTimeout) QaSettleFail("status_no_answer_for_settlement"); return; }
        // The upkeep reason must be settlement_upkeep_active or settlement_upkeep_low; any other
        // reason, including an empty one, fails.
        if (settleUpkeep != "settlement_upkeep_active" && settleUpkeep != "settlement_upkeep_low")
        { QaSettleFail("status_upkeep_not_paid " + settleUpkeep); return; }
        SettleStage(QaSettleStage.Recruit, now);
    }

    private void QaSettleObserveReply(string reply)
    {
        // Runs for every chat reply, but only acts in the qasettle profile and on replies that
        // ServerReplyKeys can parse into a key and fields.
        if (Profile != "qasettle" || !ServerReplyKeys.TryParse(reply, out var key, out var fields)) return;
        // Replies beyond 64 queued entries are left out of the inbox but are still interpreted
        // below.
        if (settleInbox.Count < 64) settleInbox.Add(new KeyValuePair<string, Dictionary<string, string>>(key, fields));
        if (key == "settlement_status")
        {
            // A status from another settlement is stale and proves nothing about ours.
            settleStatusCurrent = fields.TryGetValue("settlement", out var id) && Guid.TryParse(id, out var parsed) ? parsed : Guid.Empty;
            // The latest status's settlement is remembered even when it belongs to someone else,
            // so resident lines that follow a foreign status are ignored.
            if (settleStatusCurrent != settleId || settleId == Guid.Empty) return;
            settleStatusSeen = true;
            // The reason field carries the upkeep state that QaSettleStatus and the pass summary
            // read.
            fields.TryGetValue("reason", out settleUpkeep);
            QaStep($"settlement_status settlement={settleId};upkeep={settleUpkeep};hours={Field(fields,"hours")};residents={Field(fields,"residents")};"
                + $"centres={Field(fields,"centres")};radius={Field(fields,"radius")};claim=status_only");
        }
        else if ((key == "settlement_resident" || key == "settlement_resident_waiting") && settleStatusCurrent == settleId && settleId != Guid.Empty)
        {
            // Resident lines are tied to the last status seen and only count while that status was
            // ours.
            var name = Field(fields, "resident");
            var reason = Field(fields, "reason");
            // The recruit is recognised by comparing the resident field with the recruit's display
            // name.
            var recruit = settleRecruitedName != null && name == settleRecruitedName;
            // Example: a waiting line with reason R stores "waiting:R", while a relocating line
            // stores the bare reason. settlement_relocation_arrived is the value QaSettleObserve
            // waits for.
            if (recruit) settleRecruitState = key == "settlement_resident_waiting" ? "waiting:" + reason : reason;
            var state = key == "settlement_resident_waiting" ? "waiting" : "relocating";
            QaStep($"settlement_resident resident={name};state={state};reason={reason};recruit={recruit};"
                + $"npc_distance_to_centre={(settleLastDistance >= 0f ? settleLastDistance.ToString("F1", CultureInfo.InvariantCulture) : "not_visible")}");
        }
    }

    /// <summary>
    /// Returns an empty string for a missing field, so log lines never show null.
    /// </summary>
    private static string Field(Dictionary<string, string> fields, string name) => fields.TryGetValue(name, out var value) ? value : "";

    /// <summary>
    /// Looks up a loaded non-player NPC by id; null when it is out of view.
    /// </summary>
    private NpcTarget QaSettleFindNpc(string id)
    {
        foreach (var target in FindObjectsOfType<NpcTarget>()) if (target != null && !target.IsPlayer && target.Id == id) return target;
        return null;
    }

    /// <summary>
    /// Candidates must have a Guid id, must not have been asked or given up on, and must stand
    /// inside the start town's territory. The nearest to the bot wins; null means none is in view.
    /// </summary>
    private NpcTarget QaSettleNextCandidate(Vector3 position)
    {
        var centre = ToWorld(settleTown.Center);
        NpcTarget best = null;
        var floor = float.MaxValue;
        foreach (var target in FindObjectsOfType<NpcTarget>())
        {
            if (target == null || target.IsPlayer || !Guid.TryParse(target.Id, out _) || settleAsked.Contains(target.Id)) continue;
            if (settleUnreachable.Contains(target.Id)) continue;
            var worldPosition = target.transform.position.ToWorldVector3();
            if (Vector3.Distance(worldPosition, centre) > settleTown.TerritoryRadius) continue;
            var distance = Vector3.Distance(target.transform.position, position);
            if (distance < floor) { floor = distance; best = target; }
        }
        return best;
    }

    private void QaSettleRecruit(Vector3 position, Vector3 up, float now)
    {
        switch (settleSub)
        {
            case 0:
            {
                if (settleAsked.Count >= QaSettleMaxCandidates)
                    { QaSettleFail($"recruit_no_eligible_npc asked={settleAsked.Count}"); break; }
                if (settleUnreachable.Count >= 16)
                    { QaSettleFail($"recruit_candidates_unreachable count={settleUnreachable.Count}"); break; }
                settleNpc = QaSettleNextCandidate(position);
                // With no candidate in view, the bot walks toward the town centre and searches
                // again on the next tick.
                if (settleNpc == null) { Travel(position, up, now, ToWorld(settleTown.Center).ToLocal()); break; }
                settleNpcId = settleNpc.Id;
                settleNpcName = settleNpc.DisplayName;
                // The progress trackers restart so that IsStuck and the 120 s limit measure this
                // approach only.
                settleSubStarted = now; phaseStartedAt = now; lastProgressPosition = position; lastProgressAt = now;
                QaStep($"recruit_candidate npc={settleNpcId};name={settleNpcName};index={settleAsked.Count + 1};"
                    + $"distance={Vector3.Distance(settleNpc.transform.position, position):F1}");
                settleSub = 1; break;
            }
            case 1:
            {
                if (settleNpc == null) settleNpc = QaSettleFindNpc(settleNpcId);
                // A candidate that leaves view, or is not reached within 120 s, is given up on.
                if (settleNpc == null || now - settleSubStarted > 120f)
                {
                    QaStep($"recruit_candidate_lost npc={settleNpcId};visible={settleNpc!=null}");
                    settleUnreachable.Add(settleNpcId);
                    settleSub = 0; break;
                }
                // A stuck approach takes a 4 s wandering detour.
                if (IsStuck(position, now)) { NewHeading(up, now); detourUntil = now + 4f; }
                if (now < detourUntil) { Wander(position, up, now, 4f); break; }
                // Reach is 3.5 m (QaSettleNpcApproach).
                if (!Steer(position, up, settleNpc.transform.position, QaSettleNpcApproach)) break;
                Stop(); settleSub = 2; settleAimTries = 0; break;
            }
            case 2:
            {
                Stop();
                if (now < settleWait) break;
                if (settleNpc == null) { settleSub = 1; break; }
                // An NPC that has moved beyond 6 m sends the bot back to approaching.
                if (Vector3.Distance(settleNpc.transform.position, position) > 6f) { settleSub = 1; break; }
                // Aims at the capsule centre when there is one, otherwise 1 m up from the NPC's
                // origin.
                var target = settleNpc.Capsule != null ? settleNpc.Capsule.bounds.center
                    : settleNpc.transform.position + up;
                if (!QaSettleAim(target, position, up)) { settleWait = now + 0.3f; break; }
                settleSub = 3; settleWait = now + 0.4f; break;
            }
            case 3:
            {
                Stop();
                if (now < settleWait) break;
                var ready = TargetingOverlay.TryGetFocus(out var focus)
                    && focus.Kind == TargetingOverlay.FocusKind.Npc && focus.Npc != null && focus.Npc.Id == settleNpcId;
                if (!ready)
                {
                    settleSub = 2;
                    // Forty failed focus checks mark the NPC unreachable.
                    if (++settleAimTries > 40) { QaStep("recruit_candidate_not_targetable npc=" + settleNpcId); settleUnreachable.Add(settleNpcId); settleSub = 0; }
                    break;
                }
                // A refused menu action leaves the NPC unasked and sends the bot back to
                // approaching.
                if (!ObjectInteractionMenu.AutomationExecute(focus, "recruit", out var why)) { QaStep("recruit_menu_refused npc=" + settleNpcId + ";why=" + why); settleSub = 1; break; }
                settleAsked.Add(settleNpcId);
                settleInbox.Clear();
                settleRecruitReplies.Clear();
                // The request id SettlementPanel reports for this NPC is kept, to be compared with
                // the duplicate's id.
                settleRequest = SettlementPanel.AutomationRequestId("recruit:" + settleNpcId);
                settleRequestSecond = null;
                // A duplicate is planned until idempotency has been shown once.
                settleDuplicate = !settleIdempotencyProven;
                QaStep($"recruit_submitted via=menu:recruit;npc={settleNpcId};name={settleNpcName};request={settleRequest};duplicate_planned={settleDuplicate}");
                settleSub = settleDuplicate ? 4 : 5;
                settleSubStarted = now; settleWait = now + 0.3f; break;
            }
            case 4:
            {
                // Send the same recruit request a second time from the same focus.
                Stop();
                if (now < settleWait) break;
                // The duplicate goes out only if the same NPC is still focused and the menu
                // accepts it; otherwise the stage continues and expects one reply.
                if (!(TargetingOverlay.TryGetFocus(out var target) && target.Kind == TargetingOverlay.FocusKind.Npc
                    && target.Npc != null && target.Npc.Id == settleNpcId)
                    || !ObjectInteractionMenu.AutomationExecute(target, "recruit", out var duplicateMenuWhy))
                {
                    QaStep("recruit_duplicate_not_sent npc=" + settleNpcId);
                    settleDuplicate = false; settleSub = 5; break;
                }
                settleRequestSecond = SettlementPanel.AutomationRequestId("recruit:" + settleNpcId);
                QaStep($"recruit_duplicate_submitted npc={settleNpcId};request={settleRequestSecond};same_request={settleRequestSecond == settleRequest}");
                // A second click must reuse the first request id; a new id fails the run.
                if (settleRequestSecond != settleRequest) { QaSettleFail("recruit_duplicate_new_request_id"); break; }
                settleSub = 5; break;
            }
            default:
            {
                Stop();
                ClickToBuild.AutomationAimScreen = null;
                // Collects one reply, or two when the duplicate went out, for up to 30 s. As soon
                // as at least one reply exists after that, the first reply decides.
                var expected = settleDuplicate ? 2 : 1;
                string key;
                while (settleRecruitReplies.Count < expected && (key = QaSettleTakeReply(out var fields)) != null)
                {
                    settleRecruitReplies.Add(key);
                    QaStep($"recruit_reply index={settleRecruitReplies.Count};npc={settleNpcId};request={settleRequest};key={key};"
                        + $"settlement={Field(fields,"settlement")};name={Field(fields,"name")}");
                }
                var timedOut = now - settleSubStarted > 30f;
                if (settleRecruitReplies.Count < expected && !timedOut) break;
                if (settleRecruitReplies.Count == 0) { QaSettleFail("recruit_no_answer npc=" + settleNpcId); break; }
                var first = settleRecruitReplies[0];
                if (settleDuplicate)
                {
                    var second = settleRecruitReplies.Count > 1 ? settleRecruitReplies[1] : "none";
                    QaStep($"recruit_idempotency npc={settleNpcId};request={settleRequest};first={first};second={second}");
                    // Idempotency counts as shown when the doubled request's first answer is
                    // settlement_recruited; the second answer is only logged.
                    if (first == "settlement_recruited") settleIdempotencyProven = true;
                }
                if (first == "settlement_recruited")
                {
                    settleRecruitedId = settleNpcId;
                    settleRecruitedName = settleNpcName;
                    QaStep($"recruited npc={settleRecruitedId};name={settleRecruitedName};settlement={settleId};request={settleRequest}");
                    // SettleStage runs first because it resets counters; the observe deadline and
                    // the first status time are set after it.
                    SettleStage(QaSettleStage.Observe, now);
                    settleObserveUntil = now + QaObserveSeconds();
                    settleNextStatus = now + 5f;
                }
                else if (first == "settlement_recruit_choice" || first == "settlement_recruit_choose")
                {
                    // A choice prompt is not handled by this check and fails it.
                    QaSettleFail("recruit_unexpected_choice npc=" + settleNpcId);
                }
                else
                {
                    // Any other answer is a rejection: the NPC stays in settleAsked and the next
                    // candidate is sought.
                    QaStep("recruit_reject " + first);
                    if (settleAsked.Count >= QaSettleMaxCandidates)
                    { QaSettleFail($"recruit_no_eligible_npc asked={settleAsked.Count};last={first}"); break; }
                    settleSub = 0;
                }
                break;
            }
        }
    }

    /// <summary>
    /// Runs every 2 s once a recruit exists. Each sample finds the NPC again by id when needed and
    /// records its distance to the campfire.
    /// </summary>
    private void QaSettleSample(float now)
    {
        if (now < settleNextSample) return;
        settleNextSample = now + QaSettleSampleInterval;
        settleSamples++;
        if (settleNpc == null || settleNpc.Id != settleRecruitedId) settleNpc = QaSettleFindNpc(settleRecruitedId);
        if (settleNpc == null) { settleLastDistance = -1f; return; }   // Visibility ends; this never counts as progress
        var world = settleNpc.transform.position.ToWorldVector3();
        var distance = Vector3.Distance(world, settleFireWorld);
        // The jump check compares with the previous visible sample only if that sample is at most
        // 5 s old, so a gap while the NPC was out of view is not judged. More than 25 m between
        // two such samples fails the run.
        if (settleLastSampleAt >= 0f && now - settleLastSampleAt <= 5f)
        {
            var step = Vector3.Distance(world, settleLastNpcWorld);
            settleMaxStep = Mathf.Max(settleMaxStep, step);
            if (step > 25f)
            {
                QaStep($"npc_jump npc={settleRecruitedId};step={step:F1};from={settleLastNpcWorld:F1};to={world:F1};seconds={now - settleLastSampleAt:F1}");
                QaSettleFail($"npc_jump step={step:F1}");
                return;
            }
        }
        settleLastSampleAt = now;
        settleLastNpcWorld = world;
        settleLastDistance = distance;
        settleVisibleSamples++;
        // The first and nearest distances give the walked distance QaSettleObserve uses. Example:
        // first 40 m and minimum 12 m mean 28 m walked.
        if (settleFirstDistance < 0f) settleFirstDistance = distance;
        settleMinDistance = Mathf.Min(settleMinDistance, distance);
    }

    private void QaSettleObserve(Vector3 position, Vector3 up, float now)
    {
        if (settleSub < QaFromEntry)
        {
            // Between status requests the bot stays within 8 m of the campfire.
            if (now < settleNextStatus)
            {
                var entity = QaSettleFireEntity();
                var local = entity != null ? entity.transform.position : settleFireWorld.ToLocal();
                if (Vector3.Distance(local, position) > 8f) Travel(position, up, now, local); else Stop();
            }
            else if (QaSettleCampfireAction("settlement_status", position, up, now))
            {
                // Cleared on the tick the request goes out, so only the answer to it marks the
                // status as seen.
                settleStatusSeen = false;
                QaStep($"observe_status_submitted elapsed={now - settleStageStarted:F0};npc_visible={settleLastDistance >= 0f};"
                    + $"npc_distance_to_centre={(settleLastDistance >= 0f ? settleLastDistance.ToString("F1", CultureInfo.InvariantCulture) : "not_visible")};"
                    + $"max_step={settleMaxStep:F1};samples={settleVisibleSamples}/{settleSamples}");
                settleSub = QaFromEntry; settleSubStarted = now;
            }
            // QaSettleCampfireAction can fail the run.
            if (QaFinished) return;
        }
        else if (settleStatusSeen || now - settleSubStarted > 30f)
        {
            // The next status is due 20 s after the previous one was sent, whether or not it was
            // answered within the 30 s wait.
            settleSub = 0; settleNextStatus = settleSubStarted + QaSettleStatusInterval;
        }
        var arrived = settleRecruitState == "settlement_relocation_arrived";
        var walked = settleFirstDistance >= 0f ? settleFirstDistance - settleMinDistance : 0f;
        // The pass is decided on every tick, also while a status request is pending. Arrival must
        // come with at least two visible samples and 10 m of walking. Without arrival, the run
        // fails only once the observe deadline has passed.
        if (arrived)
        {
            // Arrival is only a pass when the NPC was seen walking, not when it was announced.
            if (settleVisibleSamples < 2 || walked < 10f) { QaSettleFail($"walk_not_observed state={settleRecruitState};visible_samples={settleVisibleSamples};walked={walked:F1}"); return; }
            QaSettlePass(now, walked);
        }
        else
        {
            if (now < settleObserveUntil) return;
            QaSettleFail($"relocation_not_arrived state={(settleRecruitState.Length > 0 ? settleRecruitState : "unknown")};walked={walked:F1};"
                + $"first_distance={settleFirstDistance:F1};last_distance={settleLastDistance:F1};visible_samples={settleVisibleSamples}");
        }
    }

    private void QaSettlePass(float now, float walked)
    {
        Stop();
        ClickToBuild.AutomationAimScreen = null;
        QaFinished = true;
        QaPassed = true;
        // rejected is the asked count minus one, because the last NPC asked is the recruit.
        QaResult = $"settlement={settleId};campfire={settleFire};recruit={settleRecruitedId};rejected={settleAsked.Count - 1};"
            + $"idempotency={settleIdempotencyProven};walked={walked:F1};first_distance={settleFirstDistance:F1};last_distance={settleLastDistance:F1};"
            + $"max_step={settleMaxStep:F1};upkeep={settleUpkeep}";
        QaStep($"observe_finished elapsed={now - settleStageStarted:F0}");
        if (settleLog.Count < 400) settleLog.Add("qa_settle_passed " + QaResult);
        Debug.Log(Tag + "qa_settle_passed " + QaResult);
    }
}
