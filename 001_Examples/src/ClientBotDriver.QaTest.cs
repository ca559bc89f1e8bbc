/*
 * Runs the construction acceptance plan and the walk and inspect checks that look at finished
 * modules. UpdateQaBuild is called each tick; once the bot is at its site, it works through
 * QaSteps one task at a time and dispatches by kind, while NextQaTask advances and resets every
 * per-step counter. Placement and attachment click through the blueprint path, wait for
 * BuildingRequestClient to acknowledge, then look for the new site and store it in qaSite and
 * qaRoles. Deliver focuses qaSite and uses its default action until the site is completed. The
 * plan ends with a walk that checks standing on the floor and being stopped by the wall.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using forever.Goap.Protocol;
using forever.RuntimeSupport;
using forever.Terrain;
using forever.Terrain.Unity;

/// <summary>
/// End-to-end construction acceptance: the bot gathers, crafts, places and delivers a fixed module plan
/// through the normal client paths, walks the result and logs every step.
/// </summary>
public sealed partial class ClientBotDriver
{
    /// <summary>
    /// One plan step. Amount is a backpack total for gathers and a count for crafts. Species lists
    /// vegetation ids to harvest, and an empty list means trees. Host, Role and Side are only set
    /// through Placed and Attached.
    /// </summary>
    private readonly struct QaTask
    {
        public readonly QaKind Kind;
        public readonly string Key;
        public readonly string Item;
        public readonly int Amount;
        public readonly string[] Species;
        public readonly string Host;
        public readonly string Role;
        public readonly int Side;
        public QaTask(QaKind kind, string key, string item, int amount, params string[] species)
        {
            Kind = kind; Key = key; Item = item; Amount = amount; Species = species;
            // Non-placement steps carry no host or role, and Side -1.
            Host = null; Role = null; Side = -1;
        }
        private QaTask(QaKind kind, string key, string host, string role, int side)
        {
            Kind = kind;
            Key = key;
            Item = "";
            Amount = 0;
            Species = Array.Empty<string>();
            Host = host;
            Role = role;
            Side = side;
        }
        /// <summary>
        /// A free-standing placement with no host; Role names the site for later attach steps.
        /// </summary>
        public static QaTask Placed(string module, string role) => new QaTask(QaKind.Place, module, null, role, QaAnySide);
        public static QaTask Attached(string module, string host, string role, int side)
            => new QaTask(QaKind.Attach, module, host, role, side);
    }

    private enum QaKind { Gather, Craft, Equip, Place, Deliver, Attach, Walk }
    /// <summary>
    /// Chosen lazily by QaSteps, or assigned directly by QaSettleSetup.
    /// </summary>
    private QaTask[] qaSteps;

    private QaTask[] QaSteps
    {
        get
        {
            // The pilot plan takes precedence, then the house plan, otherwise the entry plan; the
            // choice is fixed after first use.
            if (qaSteps == null) qaSteps = QaPilotRequested() ? QaPilotPlan
                : QaHouseRequested() ? QaHousePlan : QaPlan;
            return qaSteps;
        }
    }
    /// <summary>
    /// Short pilot plan: one foundation, one crafted blade, one wall module and its delivery.
    /// </summary>
    private const string QaPilotRecipe = "stone_blade_knapped_with_hammer_by_hand";
    /// <summary>
    /// The pilot delivers the foundation before gathering anything, then crafts a blade and gathers
    /// 8 Wood for three boards for the wall.
    /// </summary>
    private const string QaPilotWall = "construction.module.wall-medieval-05.v1";
    /// <summary>
    /// Set once the run ends; QaPassed tells a pass from a failure.
    /// </summary>
    public bool QaFinished { get; private set; }
    public bool QaPassed { get; private set; }
    private static readonly QaTask[] QaPilotPlan = new[]
    {
        QaTask.Placed(QaBlueprint, "foundation"),
        new QaTask(QaKind.Deliver, QaBlueprint, "", 0),
        new QaTask(QaKind.Gather, "Stone", "Stone", 1, "stone", "river_stone"),
        new QaTask(QaKind.Craft, QaPilotRecipe, "StoneBlade", 1),
        QaTask.Attached(QaPilotWall, "foundation", "pilot-wall", 0),
        new QaTask(QaKind.Gather, "Wood", "Wood", 8),
        new QaTask(QaKind.Craft, "boards_with_axe_by_hand", "Boards", 1),
        new QaTask(QaKind.Craft, "boards_with_axe_by_hand", "Boards", 1),
        new QaTask(QaKind.Craft, "boards_with_axe_by_hand", "Boards", 1),
        new QaTask(QaKind.Deliver, QaPilotWall, "", 0),
    };

    private void UpdateQaWalkProfile(Vector3 position, Vector3 up, float now)
    {
        if (QaFinished) { Stop(); return; }
        // The first tick starts the single timer; qaInspectStarted also serves as the walk
        // profile's start.
        if (qaInspectStarted < 0f) { qaInspectStarted = now; qaStepStarted = now; qaSub = 0; }
        if (now - qaInspectStarted > QaStepTimeout) { QaFail("qa_walk_timeout sub=" + qaSub); return; }
        // Open building requests are acknowledged before the walk continues.
        if (BuildingRequestClient.HasOpenRecords) { Stop(); BuildingRequestClient.AutomationAcknowledge(out _, out _); return; }
        // QaWalkStep returns false while it is still walking.
        if (!QaWalkStep(position, up, now, out var passed, out var result)) return;
        QaFinished = true;
        QaPassed = passed;
        QaResult = result;
        Debug.Log(Tag + "qa_walk_profile " + QaResult + ";passed=" + passed);
    }

    private int qaSub;
    private float qaWaitUntil;
    private float qaStepStarted;
    private float qaRefreshAt;
    private float qaSearchAt;
    private int qaBaseline;          // Backpack count when the current step began
    private int qaAttempts;           // Placement / validation retries for a step
    /// <summary>
    /// True while walking to a harvest target that has been found.
    /// </summary>
    private bool qaApproaching;
    /// <summary>
    /// The current site: the last placed or attached module. QaDeliver delivers to it, and QaAttach
    /// uses it as host when a task's host role is unknown.
    /// </summary>
    private Guid qaSite;
    /// <summary>
    /// Last seen world position of the site, used to walk back to it when it is out of view.
    /// </summary>
    private Vec3d qaSiteAnchor;
    private bool qaHasSiteAnchor;
    /// <summary>
    /// Request id of the accepted placement, kept for the log.
    /// </summary>
    private string qaPlacedRequest;
    /// <summary>
    /// Teleport state: 0 not sent, 1 waiting for a reply, 2 waiting for the world to settle, 3
    /// done.
    /// </summary>
    private int qaGeoState;
    private float qaGeoAt;
    private string qaGeoReply;
    /// <summary>
    /// The aim point, spread and yaw of the chosen candidate, reused by the click sub-step and
    /// its log line.
    /// </summary>
    private (Vector3, float, float) qaPlaceAim;

    private void UpdateQaBuild(Vector3 position, Vector3 up, float now)
    {
        if (QaFinished) { Stop(); return; }
        // Shares qaRefreshAt with QaGather, which pulls the next refresh forward after each
        // harvest.
        if (now >= qaRefreshAt && EquipmentPanel.RequestRefresh()) { qaRefreshAt = now + 2f; qaLastRefresh = now; }
        // Start gate: the backpack is loaded, building rights are active, and any teleport has
        // finished.
        if (qaIndex < 0)
        {
            Stop();
            if (EquipmentPanel.BackpackQuantity("Stone") < 0 || !GoapClientView.BuildingRightsActive || !QaAtSite(now)) return;
            Debug.Log(Tag + $"qa_start backpack=[{EquipmentPanel.BackpackSummary}];position={FloatingOriginWorld(position)};plan={(ReferenceEquals(QaSteps,QaHousePlan)?"house":"entry")};steps={QaSteps.Length}");
            // A resume sets qaIndex to one before the requested step, so NextQaTask lands on that
            // step.
            if (!QaTryResume()) return;
            // A resumed site is anchored at the bot's current position until QaDeliver sees it.
            if (qaSite != Guid.Empty) { qaSiteAnchor = position.ToWorld(); qaHasSiteAnchor = true; }
            NextQaTask(now);
            return;
        }
        var task = QaSteps[qaIndex];
        // Same timeout rule as the settle materials. qaStepStarted is reset by NextQaTask and also
        // by the walk sub-steps.
        var limit = task.Kind == QaKind.Gather ? QaStepTimeout + 45f * task.Amount : QaStepTimeout;
        if (now - qaStepStarted > limit) { QaFail($"timeout step={qaIndex}:{task.Kind}:{task.Key};sub={qaSub}"); return; }
        switch (task.Kind)
        {
            case QaKind.Gather: QaGather(task, position, up, now); break;
            case QaKind.Craft: QaCraft(task, now); break;
            case QaKind.Equip: QaEquip(task, now); break;
            case QaKind.Place: QaPlace(position, up, now); break;
            case QaKind.Deliver: QaDeliver(position, up, now); break;
            case QaKind.Attach: QaAttach(task, position, up, now); break;
            case QaKind.Walk: QaWalk(position, up, now); break;
        }
    }

    /// <summary>Optionally teleport to the -qaGeo tile first and give the world time to settle.</summary>
    private bool QaAtSite(float now)
    {
        // Without -qaGeo, or once the teleport is done, the site check passes at once.
        var geo = QaGeoArgument();
        if (string.IsNullOrEmpty(geo) || qaGeoState == 3) return true;
        var tile = geo.Split(',');
        // The value must have two comma-separated parts: "-qaGeo 12,34" sends "/tp geo 12 34" as a
        // chat line.
        if (tile.Length != 2) { QaFail("qa_geo_invalid " + geo); return false; }
        switch (qaGeoState)
        {
            case 0:
                qaGeoReply = null;
                GameClient.SendChatBroadcast(PlayerName + ": /tp geo " + tile[0].Trim() + " " + tile[1].Trim());
                Debug.Log(Tag + "qa_teleport_submitted geo=" + geo);
                qaGeoState = 1; qaGeoAt = now; return false;
            case 1:
                // No reply is a failure; never manufacture one locally.
                if (qaGeoReply == null) { if (now - qaGeoAt > 45f) QaFail("qa_teleport_no_answer"); return false; }
                // A reply starting with tp_committed is accepted; any other tp_ reply fails the
                // run.
                if (!qaGeoReply.StartsWith("tp_committed", StringComparison.Ordinal)) { QaFail("qa_teleport_rejected " + qaGeoReply); return false; }
                qaGeoState = 2; qaGeoAt = now; return false;
        }
        // State 2 has no case and falls through the switch: the bot waits 12 s after the commit
        // before the site counts as reached.
        if (now - qaGeoAt < 12f) return false;
        qaGeoState = 3; Debug.Log(Tag + "qa_teleported geo=" + geo + ";reply=" + qaGeoReply);
        return true;
    }

    /// <summary>
    /// The first -qaGeo flag wins; returns null when the flag is absent or is the last argument.
    /// </summary>
    private static string QaGeoArgument()
    {
        var args = Environment.GetCommandLineArgs();
        for (var i = 0; i + 1 < args.Length; i++)
            if (string.Equals(args[i], "-qaGeo", StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }

    private void QaObserveReply(string reply)
    {
        // Only tp_ replies that arrive while waiting are kept; earlier and later ones are ignored.
        if (qaGeoState == 1 && reply != null && reply.StartsWith("tp_", StringComparison.Ordinal)) qaGeoReply = reply;
    }

    /// <summary>
    /// Converts a floating-origin local position to world coordinates, formatted to one decimal.
    /// </summary>
    private static string FloatingOriginWorld(Vector3 local) => FloatingOrigin.ToWorldVector3(local).ToString("F1");

    private void NextQaTask(float now)
    {
        qaIndex++;
        qaSub = 0;
        qaAttempts = 0;
        qaAimTry = 0;
        qaSideShift = 0;
        qaStandTry = 0;
        qaStandSince = 0f;
        qaApproaching = false;
        qaStepStarted = now;
        qaWaitUntil = now;
        // Past the end of the plan nothing is logged; callers compare qaIndex with QaSteps.Length
        // to finish the run.
        if (qaIndex >= QaSteps.Length) return;
        var next = QaSteps[qaIndex];
        Debug.Log(Tag + $"qa_step index={qaIndex};kind={next.Kind};key={next.Key};backpack=[{EquipmentPanel.BackpackSummary}]");
    }

    /// <summary>
    /// Ends the run as failed and logs the backpack and crafting diagnostics together with the
    /// reason.
    /// </summary>
    private void QaFail(string reason)
    {
        Stop();
        QaFinished = true;
        QaPassed = false;
        QaResult = reason;
        Debug.LogWarning(Tag + "qa_failed " + reason + ";backpack=[" + EquipmentPanel.BackpackSummary + "];crafting=" + CraftingPanel.DiagnosticSnapshot);
    }

    /// <summary>Gather by harvesting the nearest matching plant or stone; no inventory edits.</summary>
    private void QaGather(QaTask task, Vector3 position, Vector3 up, float now)
    {
        // The step is done as soon as the backpack holds Amount, whatever it held before the step
        // began.
        var have = EquipmentPanel.BackpackQuantity(task.Item);
        if (have >= task.Amount) { Stop(); Debug.Log(Tag + $"qa_gathered item={task.Item};have={have}"); NextQaTask(now); return; }
        if (now < qaWaitUntil) { Stop(); return; }
        if (!qaApproaching)
        {
            // A failed search is retried after 2 s; until then the bot wanders and turns every 20
            // s.
            if (now < qaSearchAt || !QaFindSpecies(position, task.Species))
            {
                if (now >= qaSearchAt) qaSearchAt = now + 2f;
                Wander(position, up, now, QaSettleStatusInterval); return;
            }
            // The progress trackers restart so the approach timeout and the stuck check measure
            // this target only.
            qaApproaching = true; phaseStartedAt = now; lastProgressPosition = position; lastProgressAt = now;
            return;
        }
        // Within 3.5 m the entity is destroyed by request and its position is blacklisted so it is
        // not picked again. The backpack refreshes 0.8 s later, and the next action waits 2.5 s.
        // An approach over 25 s, or one that gets stuck, blacklists the target and picks a new
        // heading.
        if (Steer(position, up, target.ToLocal(), HarvestDistance))
        {
            Stop(); GameClient.RequestDestroyWorldEntity(targetId);
            Debug.Log(Tag + $"qa_harvest id={targetId};item={task.Item};have={have}");
            failedTargets.Add(PositionKey(target)); qaApproaching = false; qaWaitUntil = now + ActionInterval; qaRefreshAt = now + 0.8f;
        }
        else if (now - phaseStartedAt > ApproachTimeout || IsStuck(position, now)) { failedTargets.Add(PositionKey(target)); qaApproaching = false; NewHeading(up, now); }
    }

    private bool QaFindSpecies(Vector3 position, string[] species)
    {
        var view = MapManager.ProceduralView;
        if (view == null || view.Vegetation == null) return false;
        // An empty species list accepts trees only; otherwise only the listed ids are accepted.
        var wanted = new HashSet<string>(species ?? Array.Empty<string>(), StringComparer.Ordinal);
        var layers = new[] { VegetationLayer.Bushes, VegetationLayer.Rocks, VegetationLayer.Details, VegetationLayer.Trees };
        // The search radius is GatherCycleSeconds / 2, i.e. 60, around the bot, over bushes,
        // rocks, details and trees. A candidate must also be harvestable now according to
        // ClickToBuild.
        if (!view.Vegetation.FindNearest(position.ToWorld(), GatherCycleSeconds / 2d, layers,
            candidate =>
            {
                if (failedTargets.Contains(PositionKey(candidate.Position))) return false;
                var def = view.Vegetation.Catalog[(int)candidate.Species];
                if (wanted.Count > 0 ? !wanted.Contains(def.Id) : def.Layer != VegetationLayer.Trees) return false;
                return ClickToBuild.CanHarvestNow(def.Layer.ToString(), def.Id);
            },
            out var cell, out var layer, out var source)) return false;
        // Sets the shared targetId and target that QaGather's approach then uses.
        targetId = VegetationId.Format(cell, layer, source.Index); target = source.Position; return true;
    }

    /// <summary>
    /// Runs a panel probe. While it is not ready, qaAttempts grows, and every tenth wait, starting
    /// with the first, is logged.
    /// </summary>
    private bool QaProbe(Func<string[], (bool Ready, string Reason)> probe, params string[] args)
    {
        var (ready, reason) = probe(args);
        if (!ready && qaAttempts++ % 10 == 0) Debug.Log(Tag + "qa_probe_wait " + string.Join(" ", args) + ": " + reason);
        return ready;
    }
    /// <summary>
    /// Adapters that let QaProbe call the crafting or equipment panel probe.
    /// </summary>
    private static (bool, string) Crafting(string[] args) { return (CraftingPanel.RunProbe(args, out var reason), reason); }
    private static (bool, string) Equipment(string[] args) { return (EquipmentPanel.RunProbe(args, out var reason), reason); }

    /// <summary>Steps 0-4: open inventory, verify + select, start, wait for the answer, wait for the item.</summary>
    private void QaCraft(QaTask task, float now)
    {
        Stop();
        if (now < qaWaitUntil) return;
        // Each sub-step acts at most every 0.5 s.
        qaWaitUntil = now + 0.5f;
        switch (qaSub)
        {
            case 0:
                // The baseline is the item count before crafting; a negative count is read as 0.
                qaBaseline = Math.Max(0, EquipmentPanel.BackpackQuantity(task.Item));
                if (QaProbe(Crafting, "open_inventory")) qaSub = 1;
                break;
            case 1:
                // The catalog check and the selection may both pass in the same tick.
                if (!QaProbe(Crafting, "verify_catalog", task.Key)) break;
                if (QaProbe(Crafting, "select", task.Key, task.Amount.ToString())) qaSub = 2;
                break;
            case 2:
                if (QaProbe(Crafting, "start")) { qaSub = 3; Debug.Log(Tag + "qa_craft_submitted recipe=" + task.Key); }
                break;
            case 3:
                // Waits while the crafting request is still in flight.
                if (CraftingPanel.HasPendingRequest) break;
                // "-" means the snapshot holds no start answer yet; anything other than "ok" is a
                // rejection.
                var answer = QaStartAnswer();
                if (answer == "ok")
                {
                    Debug.Log(Tag + "qa_craft_started recipe=" + task.Key + ";" + CraftingPanel.DiagnosticSnapshot);
                    qaSub = 4;
                }
                else if (answer != "-") QaFail("craft_rejected recipe=" + task.Key + ";reason=" + answer + ";" + CraftingPanel.DiagnosticSnapshot);
                break;
            case 4:
                var have = EquipmentPanel.BackpackQuantity(task.Item);
                // Example: with 1 rope before and Amount 1, the step ends at 2 ropes, and the
                // panel is then closed.
                if (have >= qaBaseline + task.Amount)
                {
                    CraftingPanel.RunProbe(new[] { "close" }, out _);
                    Debug.Log(Tag + $"qa_craft_completed recipe={task.Key};item={task.Item};have={have}");
                    NextQaTask(now);
                }
                break;
        }
    }

    // DiagnosticSnapshot holds ";start=<answer>;...", so the field after it is the answer.
    private static string QaStartAnswer()
    {
        // Example: "…;start=ok;queue=1" yields "ok". Without a following ';' the rest of the
        // string is returned, and "-" when no start field exists.
        var snapshot = CraftingPanel.DiagnosticSnapshot;
        var start = snapshot.IndexOf(";start=", StringComparison.Ordinal);
        if (start < 0) return "-";
        start += ";start=".Length;
        var end = snapshot.IndexOf(';', start);
        return end < 0 ? snapshot.Substring(start) : snapshot.Substring(start, end - start);
    }

    /// <summary>Equip the tool normally; a no-op when that item is already equipped.</summary>
    private void QaEquip(QaTask task, float now)
    {
        Stop();
        if (now < qaWaitUntil) return;
        // Checks at most once a second.
        qaWaitUntil = now + 1f;
        if (EquipmentPanel.HasEquippedItem(task.Item))
        {
            Debug.Log(Tag + "qa_equipped item=" + task.Item + ";slot=" + task.Key);
            NextQaTask(now);
            return;
        }
        // Within 0.5 s of a backpack refresh, the equip probe is held back by 0.6 s.
        if (qaSub == 0 && now - qaLastRefresh < 0.5f) { qaWaitUntil = now + 0.6f; return; }
        // After a successful equip probe, the step waits 3 s for the item to show as equipped,
        // then returns to sub-step 0 and probes again.
        if (qaSub == 0 && QaProbe(Equipment, "equip", task.Key, task.Item)) { qaSub = 1; qaWaitUntil = now + 3f; }
        else if (qaSub == 1) qaSub = 0;
    }

    /// <summary>A visible aim point near the live player, nudged across successive rejected placement attempts.</summary>
    private void QaPlace(Vector3 position, Vector3 up, float now)
    {
        if (qaRoaming)
        {
            // Between candidate batches the player walks off so the next look aims from fresh ground.
            if (!Steer(position, up, qaRoamTarget.ToLocal(), 1.5f) && now - qaRoamStarted < 25f) return;
            // Roaming ends on arrival within 1.5 m or after 25 s, with a 1 s pause before the next
            // candidate.
            Stop(); qaRoaming = false; qaWaitUntil = now + 1f;
            Debug.Log(Tag + $"qa_site_search_moved position={FloatingOriginWorld(position)};candidates={qaCandidates}");
            return;
        }
        Stop();
        if (now < qaWaitUntil) return;
        // Sub-step 1 waits for the server's acknowledgement; a rejection goes back to choosing
        // candidates.
        if (qaSub == 1)
        {
            if (!BuildingRequestClient.AutomationAcknowledge(out var placement, out var reply)) return;
            Debug.Log(Tag + $"qa_place_result request={placement.Id};action={placement.Action};reason={reply}");
            if (reply != "ok") { qaSub = 0; qaWaitUntil = now + 1f; return; }
            qaPlacedRequest = placement.Id.ToString("D");
            qaSub = 2;
        }
        else if (qaSub == 2)
        {
            // Sub-step 2 waits until the bot's own site is visible, then records it as qaSite,
            // under its role and as the anchor, and leaves blueprint mode.
            if (!GoapClientView.TryFindPlayerSite(GameClient.LocalCharacterName, position, out qaSite)
                || !GoapClientView.TryGetBuilding(qaSite, out var cube)) return;
            var target = cube.GetComponent<GoapBuildingTarget>();
            ClickToBuild.AutomationLeaveBlueprintMode();
            sitePosition = FloatingOrigin.ToWorldVector3(cube.transform.position);
            qaSiteAnchor = cube.transform.position.ToWorld();
            qaHasSiteAnchor = true;
            if (QaSteps[qaIndex].Role != null) qaRoles[QaSteps[qaIndex].Role] = qaSite;
            Debug.Log(Tag + $"qa_site_visible site={qaSite};worksite={target?.WorksiteId};owner={target?.OwnerPlayer};building={target?.BuildingId};at={sitePosition:F1};request={qaPlacedRequest};{QaSiteGeometry(cube)}");
            ClientScreenshotter.CaptureNow();
            NextQaTask(now);
        }
        else if (qaSub == 3)
        {
            // The camera has turned toward the candidate since it was chosen: the draft's yaw starts
            // afresh from this view, and the aim point is projected through it.
            ClickToBuild.AutomationLeaveBlueprintMode();
            ClickToBuild.AutomationSelectComponent(QaBlueprint);
            ClickToBuild.AutomationAimScreen = Camera.main.WorldToScreenPoint(qaPlaceAim.Item1);
            ClientScreenshotter.CaptureNow();
            var overlay = TargetingOverlay.Instance;
            if (overlay == null || overlay.Builder == null) return;
            var aim = ClickToBuild.BlueprintAimStatus;
            // A click counts as submitted only if a building request is now pending; each
            // submission adds to qaAttempts.
            var submitted = overlay.Builder.AutomationClick(out var source, true) && BuildingRequestClient.HasPendingRequest;
            Debug.Log(Tag + $"qa_place_click blueprint={QaBlueprint};aim={source};status={aim};submitted={submitted};candidate={qaCandidates};spread={qaPlaceAim.Item2:F2};yaw={qaPlaceAim.Item3:F1};offsetY=0");
            if (!submitted) { qaSub = 0; qaWaitUntil = now + 0.5f; }
            else { qaAttempts++; qaSub = 1; qaWaitUntil = now + 1.5f; }
        }
        else
        {
            // Eight submitted clicks in this step without a visible site end the run, and so does
            // exhausting QaMaxCandidates spots.
            if (qaAttempts >= 8) { QaFail("placement_rejected_8x"); }
            else if (qaCandidates >= QaMaxCandidates) { QaFail("qa_no_flat_foundation_site"); }
            else if (BuildingRequestClient.HasOpenRecords)
            {
                // Stray open requests are acknowledged before a new candidate is tested.
                BuildingRequestClient.AutomationAcknowledge(out _, out _);
            }
            else
            {
            // Candidates spiral around the player at a few distances.
            var ahead = Vector3.ProjectOnPlane(input.Character.Motor.CharacterForward, up).normalized;
            if (ahead.sqrMagnitude < 0.1f) ahead = Vector3.Cross(up, Vector3.right).normalized;
            // Candidate k turns k × 137° from forward and lies 5.5, 6.25 or 7 m out, depending on
            // k mod 3. Candidate 5, for example, lies at 685°, i.e. 325°, and 7 m.
            var direction = Quaternion.AngleAxis(qaCandidates * 137f, up) * ahead;
            var candidate = position + direction * (5.5f + 0.75f * (qaCandidates % 3));
            qaCandidates++;
            // A new candidate is tried every 0.1 s.
            qaWaitUntil = now + 0.1f;
            // Uses the same yaw formula as a real click toward that direction.
            var yaw = ClickToBuild.BlueprintYaw(candidate, direction);
            var draft = new BuildingComponentDraft { Yaw = yaw, Snap = true };
            // For a house row every later foundation must fit the ground as well.
            if (!(QaFoundationRoot(candidate, up, draft, out var aim, out var spread, out var why) && spread >= QaMinimumSpread())
                || ReferenceEquals(QaSteps, QaHousePlan) && !QaRowFits(candidate, up, draft, aim, out why))
            {
                // A candidate is rejected for poor ground fit, a spread below -qaMinSpread or, for
                // a house, an unfit row. Empty reasons and spread reasons get the prefix
                // flatter_than_requested.
                if (string.IsNullOrEmpty(why) || why.StartsWith("spread=", StringComparison.Ordinal)) why = "flatter_than_requested;" + why;
                // Logs the 1st, 21st, 41st and so on rejection.
                if (qaCandidates % 20 == 1) Debug.Log(Tag + $"qa_site_candidate_rejected candidate={qaCandidates};reason={why}");
                // Every 30th candidate, the bot roams 20 m along the current direction before it
                // continues.
                if (qaCandidates % 30 == 0)
                {
                    qaRoaming = true; qaRoamStarted = now;
                    qaRoamTarget = FloatingOrigin.ToWorldVector3(position + direction * 20f);
                }
            }
            else if (!ClickToBuild.AutomationSelectComponent(QaBlueprint)) { qaWaitUntil = now + 1f; }
            else
            {
                // Aim at the foundation's top face.
                var faceAim = aim + up * 0.5f;
                // The body turns to the candidate direction so the top face, 0.5 m above the fit
                // root, can be projected into view.
                LookRotation = Quaternion.LookRotation(direction, up);
                if (input != null && input.CharacterCamera != null) input.CharacterCamera.PlanarDirection = direction;
                var camera = Camera.main; var screen = camera != null ? camera.WorldToScreenPoint(faceAim) : Vector3.zero;
                // An off-screen aim is only logged; the next tick tries the next candidate.
                if (camera == null || screen.z <= 0f || screen.x < 0f || screen.y < 0f || screen.x > Screen.width || screen.y > Screen.height)
                    Debug.Log(Tag + $"qa_place_aim_offscreen candidate={qaCandidates};screen={screen}");
                else
                {
                    ClickToBuild.AutomationAimScreen = screen;
                    // Stored so that sub-step 3 can re-aim through the turned camera and log
                    // spread and yaw.
                    qaPlaceAim = (faceAim, spread, yaw);
                    qaSub = 3;
                    qaWaitUntil = now + 1.5f;
                }
            }
            }
        }
    }

    // Size, vertical extent and ground contact of a placed module, for the step log.
    private static string QaSiteGeometry(GameObject cube)
    {
        // ground_above_bottom is the signed height, along the module's up axis, of the first
        // non-trigger hit of a ray cast from 5 m above the top and 12 m down, measured from the
        // bottom face; "none" when nothing is hit.
        var t = cube.transform;
        var axis = t.up;
        var half = t.localScale.y * 0.5f;
        var top = t.position + axis * half;
        var bottom = t.position - axis * half;
        var ground = "none";
        if (Physics.Raycast(top + axis * 5f, -axis, out var hit, 12f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            ground = Vector3.Dot(hit.point - bottom, axis).ToString("F3", CultureInfo.InvariantCulture);
        var collider = cube.GetComponent<Collider>();
        var renderer = GoapClientView.ShownRenderer(cube.gameObject);
        return $"size={t.localScale.x:F2}x{t.localScale.y:F2}x{t.localScale.z:F2};top_minus_bottom={half * 2f:F3};ground_above_bottom={ground};"
            + $"collider={collider != null && collider.enabled};trigger={collider != null && collider.isTrigger};"
            + $"alpha={(renderer != null ? renderer.sharedMaterial.color.a : 0f):F2};planned_outline={GoapClientView.PlannedSites.Count}";
    }

    /// <summary>
    /// The two neighbouring foundations of a house row must fit the ground too, and sit within 0.25 m
    /// of the first one's height.
    /// </summary>
    private static bool QaRowFits(Vector3 center, Vector3 up, BuildingComponentDraft draft, Vector3 root, out string why)
    {
        // Neighbours are tested 4 m and 8 m along the draft's rotated right axis, matching the 4 m
        // foundation width. Each must fit, and its root must lie within 0.25 m of the first root
        // along up. Example: a second root 0.3 m higher fails with row_1_step=0.30.
        var yaw = (float)draft.Angle(draft.Yaw);
        var east = ClickToBuild.ComponentRotation(up, yaw, 0f, 0f) * Vector3.right;
        for (var step = 1; step <= 2; step++)
        {
            if (!QaFoundationRoot(center + east * (4f * step), up, draft, out var next, out _, out why))
            { why = $"row_{step}_" + why; return false; }
            var delta = Vector3.Dot(next - root, up);
            if (Mathf.Abs(delta) > 0.25f) { why = $"row_{step}_step={delta:F2}"; return false; }
        }
        why = null;
        return true;
    }

    /// <summary>4x4 m ground fit of a foundation at the given yaw.</summary>
    private static bool QaFoundationRoot(Vector3 center, Vector3 up, BuildingComponentDraft draft, out Vector3 root, out float spread, out string why)
    {
        // Fits a 4 × 4 m rectangle around center, aligned to the draft's right and forward axes,
        // to the terrain.
        var angle = ClickToBuild.ComponentRotation(up, (float)draft.Angle(draft.Yaw), 0f, 0f);
        var fit = FoundationTerrainFit.TryFitRectangle(center, up, angle * Vector3.right, angle * Vector3.forward, 4f, 4f, 0.5f,
            out root, out spread, out var code, out var detail);
        // why keeps only the detail for not_terrain, the code plus the detail for uneven,
        // no_contact or a successful fit, and the bare code otherwise.
        why = code == "not_terrain" ? detail : code == "uneven" || code == "no_contact" || fit ? $"{code};{detail}" : code;
        return fit;
    }

    /// <summary>Resume an existing site at a given plan step.</summary>
    private bool QaTryResume()
    {
        string site = null, step = null;
        var args = Environment.GetCommandLineArgs();
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (string.Equals(args[i], "-qaResumeSite", StringComparison.OrdinalIgnoreCase)) site = args[i + 1];
            if (string.Equals(args[i], "-qaStartStep", StringComparison.OrdinalIgnoreCase)) step = args[i + 1];
        }
        // No resume flags means a normal start.
        if (site == null && step == null) return true;
        // Both flags are required together, and the step must be at least 1 and inside the plan.
        // Example: -qaStartStep 5 sets qaIndex to 4, and NextQaTask then moves it to 5.
        if (!Guid.TryParse(site, out var resumedSite) || !int.TryParse(step, out var index) || index < 1 || index >= QaSteps.Length)
        { QaFail("qa_resume_invalid site=" + site + ";step=" + step); return false; }
        qaSite = resumedSite;
        qaIndex = index - 1;
        Debug.Log(Tag + $"qa_resume site={resumedSite};step={index}");
        return true;
    }

    /// <summary>
    /// Candidates whose fit spread is below this value are rejected; 0 when the flag is absent or
    /// not a number.
    /// </summary>
    private static float QaMinimumSpread()
    {
        var args = Environment.GetCommandLineArgs();
        for (var i = 0; i + 1 < args.Length; i++)
            if (string.Equals(args[i], "-qaMinSpread", StringComparison.OrdinalIgnoreCase)
                && float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return value;
        return 0f;
    }

    /// <summary>
    /// Focus the site and use its default action to deliver.  Inventory only changes through the real request.
    /// </summary>
    private void QaDeliver(Vector3 position, Vector3 up, float now)
    {
        // Out of view, the bot walks to within 3 m of the last anchor; without an anchor it stands
        // still.
        if (!GoapClientView.TryGetBuilding(qaSite, out var cube))
        {
            // The site is not in view: walk back to where it was last seen.
            if (!qaHasSiteAnchor || QaApproach(position, up, now, qaSiteAnchor.ToLocal(), 3f)) Stop();
            return;
        }
        // Each sighting updates the anchor.
        qaSiteAnchor = cube.transform.position.ToWorld();
        qaHasSiteAnchor = true;
        var target = cube.GetComponent<GoapBuildingTarget>();
        // A completed site is recorded after a 3 s pause facing it, and QaFromEntry marks that
        // pause. When this was the last step, the plan finishes here.
        if (target != null && target.Completed)
        {
            Stop();
            LookRotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(cube.transform.position - position, up).normalized, up);
            if (qaSub < QaFromEntry)
            {
                qaSub = QaFromEntry; qaWaitUntil = now + 3f;
                Debug.Log(Tag + $"qa_site_completed site={qaSite};worksite={target.WorksiteId}");
                return;
            }
            if (now < qaWaitUntil) return;
            ClientScreenshotter.CaptureNow();
            qaCompleted.Add(target.WorksiteId + "=" + qaSite);
            Debug.Log(Tag + $"qa_module_completed site={qaSite};building={target.BuildingId};worksite={target.WorksiteId};backpack=[{EquipmentPanel.BackpackSummary}];position={FloatingOriginWorld(position)}");
            NextQaTask(now);
            if (qaIndex < QaSteps.Length) return;
            QaFinished = true;
            QaPassed = true;
            QaResult = "sites=" + string.Join(",", qaCompleted) + ";backpack=" + EquipmentPanel.BackpackSummary;
            Debug.Log(Tag + "qa_build_completed " + QaResult + ";position=" + FloatingOriginWorld(position) + ";crafted_and_built=true");
            return;
        }
        // Walks to within 6 m; qaWaitUntil is reset while moving so the first aim after arrival is
        // not delayed.
        if (!QaApproach(position, up, now, cube.transform.position, 6f)) { qaWaitUntil = now; return; }
        Stop();
        if (now < qaWaitUntil) return;
        // Sub-step 1 waits for the delivery acknowledgement. After "ok" the bot waits 15 s for
        // progress, after a rejection 3 s.
        if (qaSub == 1)
        {
            if (!BuildingRequestClient.AutomationAcknowledge(out var delivery, out var reply)) return;
            Debug.Log(Tag + $"qa_deliver_result request={delivery.Id};reason={reply};progress={target?.Progress:F2};backpack=[{EquipmentPanel.BackpackSummary}]");
            qaSub = 0; qaWaitUntil = now + (reply == "ok" ? 15f : 3f);
        }
        else if (BuildingRequestClient.HasOpenRecords) BuildingRequestClient.AutomationAcknowledge(out _, out _);
        else
        {
            // Cycle through five aim points on the module across retries.
            var cubeUp = cube.transform.up;
            // The default aim is the centre of the module's top face.
            var top = cube.transform.position + cubeUp * (cube.transform.localScale.y * 0.5f);
            // qaAimTry picks one of five points. It grows on each focus miss, so the next try uses
            // the next point.
            var side = qaAimTry % 5;
            // Modules taller than 1 are aimed across their face: side 0 at the centre, sides 1 and
            // 3 at +0.3 of the width, sides 2 and 4 at −0.3. Sides 0–2 sit 0.2 of the height below
            // the centre, sides 3 and 4 above it.
            if (cube.transform.localScale.y > 1f)
            {
                // Tall modules: aim across the face, low or high.
                var hole = cube.transform.position;
                var right = cube.transform.right;
                float across;
                switch (side)
                {
                    case 1: case 3: across = 0.3f; break;
                    case 0: across = 0f; break;
                    default: across = -0.3f; break;
                }
                top = hole + right * (across * cube.transform.localScale.x) + cubeUp * ((side <= 2 ? -0.2f : 0.2f) * cube.transform.localScale.y);
            }
            else if (side > 0)
            {
                // Flat modules spread from the top centre: sides 1 and 3 at +0.35 along x, sides 2
                // and 4 at −0.35; sides 1 and 2 at +0.35 along z, sides 3 and 4 at −0.35.
                var offset = (side == 1 || side == 3 ? 0.35f : -0.35f) * cube.transform.localScale.x;
                var depth = (side <= 2 ? 0.35f : -0.35f) * cube.transform.localScale.z;
                top += cube.transform.right * offset + cube.transform.forward * depth;
            }
            var toward = Vector3.ProjectOnPlane(top - position, up).normalized;
            if (toward.sqrMagnitude > 0.1f)
            {
                LookRotation = Quaternion.LookRotation(toward, up);
                if (input != null && input.CharacterCamera != null) input.CharacterCamera.PlanarDirection = toward;
            }
            var camera = Camera.main;
            var screen = camera != null ? camera.WorldToScreenPoint(top) : Vector3.zero;
            if (camera == null || screen.z <= 0f || screen.x < 0f || screen.y < 0f || screen.x > Screen.width || screen.y > Screen.height)
            { qaWaitUntil = now + 0.5f; return; }
            ClickToBuild.AutomationAimScreen = screen;
            // Aims first, then checks the focus one second later.
            if (qaSub != 3) { qaSub = 3; qaWaitUntil = now + 1f; return; }
            var reticle = TargetingOverlay.TryGetFocus(out var quarry);
            // Only a building focus on this very site counts.
            var onTarget = reticle && quarry.Kind == TargetingOverlay.FocusKind.Building && quarry.Building != null && quarry.Building.Id == qaSite;
            Debug.Log(Tag + $"qa_focus site={qaSite};focused={reticle};kind={(reticle?quarry.Kind.ToString():"none")};on_site={onTarget};in_reach={quarry.InReach};label={(reticle?TargetingOverlay.DisplayName(quarry):"")};screen={screen.x:F0},{screen.y:F0};{QaSiteGeometry(cube)}");
            // Forty misses end the run.
            if (!onTarget) { qaSub = 0; qaWaitUntil = now + 1f; if (++qaAimTry > 40) QaFail("deliver_site_not_targetable"); }
            else
            {
                ClientScreenshotter.CaptureNow();
                // Uses the site's default action; when it was used, the step waits for the
                // acknowledgement.
                var used = ObjectInteractionMenu.UseDefault(quarry);
                ClickToBuild.AutomationAimScreen = null;
                Debug.Log(Tag + $"qa_deliver_submitted site={qaSite};via=focus_default_action;used={used};backpack=[{EquipmentPanel.BackpackSummary}]");
                qaSub = used ? 1 : 0; qaWaitUntil = now + 1f;
            }
        }
    }

    /// <summary>Walk to a point, taking a short detour whenever progress stalls.</summary>
    private bool QaApproach(Vector3 position, Vector3 up, float now, Vector3 point, float reach)
    {
        // While a detour runs the bot wanders, and a stall starts a new 4 s detour.
        if (now < detourUntil) { Wander(position, up, now, 4f); return false; }
        if (IsStuck(position, now))
        {
            Debug.Log(Tag + $"qa_approach_detour position={FloatingOriginWorld(position)};distance={Vector3.ProjectOnPlane(point - position, up).magnitude:F1}");
            NewHeading(up, now); detourUntil = now + 4f; return false;
        }
        if (!Steer(position, up, point, reach)) return false;
        // Arriving counts as progress, so the stuck clock restarts.
        lastProgressPosition = position; lastProgressAt = now;
        return true;
    }

    /// <summary>
    /// Aim statuses about ground or obstruction. After every sixth failed click that reports one of
    /// them, QaAttach tries the next host face.
    /// </summary>
    private static bool QaTerrainAimProblem(string aim) =>
        aim == "building_aim_side_unsupported" || aim == "building_aim_side_too_high" || aim == "building_aim_obstructed"
        || aim == "building_aim_no_ground" || aim == "building_aim_overlap" || aim == "building_aim_uneven";

    /// <summary>
    /// The first side of the host not yet taken, starting at the task's side plus the current shift.
    /// </summary>
    private int QaEffectiveSide(QaTask task, Guid hostId)
    {
        // Sides below 0, or from QaFromEntry up, are used as given.
        if (task.Side < 0 || task.Side >= QaFromEntry) return task.Side;
        // Example: side 1 with shift 0 and "<host>:1" taken returns 2 and stores shift 1. When all
        // four faces are taken, the shift becomes 4 and the task's own side is returned.
        for (var add = qaSideShift; add < 4; add++)
        {
            var side = (task.Side + add) % 4;
            if (!qaTakenSides.Contains(hostId.ToString("N") + ":" + side))
            {
                qaSideShift = add;
                return side;
            }
        }
        qaSideShift = 4;
        return task.Side;
    }

    /// <summary>Walk to the standing spot, aim at the host, then use the normal selected-blueprint click path.</summary>
    private void QaAttach(QaTask task, Vector3 position, Vector3 up, float now)
    {
        Stop();
        if (now < qaWaitUntil) return;
        // The host comes from the task's host role, or from qaSite when that role is unknown.
        var hostId = task.Host != null && qaRoles.TryGetValue(task.Host, out var resolved) ? resolved : qaSite;
        if (!GoapClientView.TryGetBuilding(hostId, out var cube)) return;
        var host = cube.GetComponent<GoapBuildingTarget>();
        // Waits until the host is loaded and completed.
        if (host == null || !host.Completed) return;
        // Sub-step 1 waits for the attach acknowledgement.
        if (qaSub == 1)
        {
            if (!BuildingRequestClient.AutomationAcknowledge(out var attach, out var reply)) return;
            Debug.Log(Tag + $"qa_attach_result module={task.Key};request={attach.Id};reason={reply};site={attach.Site};at={attach.X:F3},{attach.Y:F3},{attach.Z:F3};yaw={attach.Yaw:F3}");
            if (reply != "ok")
            {
                // Ten rejections end the run, after leaving blueprint mode.
                if (++qaAttempts >= 10) { ClickToBuild.AutomationLeaveBlueprintMode(); QaFail("attach_rejected module=" + task.Key + ";reason=" + reply); }
                else
                {
                    // Rejections about occupancy, obstruction, overlap or terrain move to the next
                    // face, at most three times. Reachability rejections move the standing spot
                    // instead.
                    if ((reply == "occupied" || reply.Contains("obstructed") || reply.Contains("overlap") || reply.Contains("terrain")) && task.Side >= 0 && task.Side < QaFromEntry && qaSideShift < 3)
                    { ++qaSideShift; Debug.Log(Tag + $"qa_attach_side_moved module={task.Key};host={host.Id};reason={reply};shift={qaSideShift}"); }
                    else if (reply == "construction_reachability_unavailable" || reply == "construction_unreachable")
                    { ++qaStandTry; qaStandSince = now; Debug.Log(Tag + $"qa_attach_restand module={task.Key};reason={reply};try={qaStandTry};position={FloatingOriginWorld(position)}"); }
                    qaSub = 0; qaWaitUntil = now + 1f;
                }
                return;
            }
            // Accepted: the next sub-step looks for the new module.
            qaSub = 2; qaWaitUntil = now + 1f;
        }
        else if (qaSub == 2)
        {
            // The module must be incomplete, have this key, belong to the local character and
            // share the host's building.
            if (!GoapClientView.TryFindBuilding(cube.transform.position, t => !t.Completed && t.WorksiteId == task.Key && t.OwnerPlayer == GameClient.LocalCharacterName && t.BuildingId == host.BuildingId, out var module)) return;
            ClientScreenshotter.CaptureNow();
            ClickToBuild.AutomationLeaveBlueprintMode();
            Debug.Log(Tag + $"qa_attach_visible module={task.Key};site={module.Id};building={module.BuildingId};host={host.Id};origin={module.Origin.X:F3},{module.Origin.Y:F3},{module.Origin.Z:F3};yaw={module.Yaw:F3}");
            // The new module becomes qaSite, so the following Deliver step targets it.
            qaSite = module.Id;
            if (task.Role != null) qaRoles[task.Role] = module.Id;
            // Its face is marked as taken for later attaches to this host.
            if (task.Side >= 0 && task.Side < QaFromEntry) qaTakenSides.Add(host.Id.ToString("N") + ":" + QaEffectiveSide(task, host.Id));
            NextQaTask(now);
            return;
        }
        else if (BuildingRequestClient.HasOpenRecords) { BuildingRequestClient.AutomationAcknowledge(out _, out _); return; }             // Submitted; resolve in order, never by polling
        else
        {
        var origin = cube.transform.position;
        // The host's up axis comes from the server data, not from the transform.
        var directionUp = new Vector3((float)host.Up.X, (float)host.Up.Y, (float)host.Up.Z).normalized;
        // outward points from the host to the bot, and falls back to the host's forward axis when
        // the bot stands on it.
        var outward = Vector3.ProjectOnPlane(position - origin, up);
        if (outward.sqrMagnitude < 0.01f) outward = Vector3.ProjectOnPlane(cube.transform.forward, up);
        var exact = task.Side != QaAnySide;
        var selected = QaEffectiveSide(task, host.Id);
        var direction = exact ? QaSideDirection(cube.transform, directionUp, selected) : Vector3.zero;
        // extra = 1.5 × ((qaStandTry + 1) / 2) with integer division, so tries 0, 1, 2 and 3 give
        // 0, 1.5, 1.5 and 3 m. Exact faces are approached 45° off the face direction at 5.5 m plus
        // extra, with even tries on one side and odd tries on the other. Otherwise the bot stands
        // 4.5 m plus extra out on its own side.
        var extra = 1.5f * ((qaStandTry + 1) / 2);
        // Each retry stands a little farther away, alternating to either side of the chosen face.
        var standing = exact ? origin + Quaternion.AngleAxis(qaStandTry % 2 == 0 ? 45f : -45f, directionUp) * direction * (5.5f + extra) : origin + outward.normalized * (4.5f + extra);
        // The approach lasts at most 60 s, counted from the later of step start and last restand;
        // after that the bot tries from where it stands.
        if (!QaApproach(position, up, now, standing, 1f) && now - Mathf.Max(qaStepStarted, qaStandSince) < 60f) return;
        Stop();
        // If selecting the component fails, it is retried after 1 s.
        if (!ClickToBuild.AutomationSelectComponent(task.Key)) { qaWaitUntil = now + 1f; return; }
        // The top of the host along its up axis.
        var selectedTarget = origin + directionUp * (cube.transform.localScale.y * 0.5f);
        // Exact faces aim 1.7 m out for entry and foundation modules and 1.5 m for others. A wall
        // with no fixed face aims 1.5 m to the far side from the bot, turning 90° every three aim
        // tries. Anything else aims at the host's top centre.
        var targetPoint = exact
            ? selectedTarget + direction * (task.Key == QaEntry || task.Key == QaBlueprint ? 1.7f : 1.5f)
            : task.Key == QaWall ? selectedTarget - Quaternion.AngleAxis(90f * (qaAimTry / 3 % 4), directionUp) * outward.normalized * 1.5f
            : selectedTarget;
        var lookDirection = Vector3.ProjectOnPlane(targetPoint - position, up).normalized;
        if (lookDirection.sqrMagnitude > 0.1f)
        {
            LookRotation = Quaternion.LookRotation(lookDirection, up);
            if (input != null && input.CharacterCamera != null) input.CharacterCamera.PlanarDirection = lookDirection;
        }
        var camera = Camera.main; if (camera == null) return;
        var screen = camera.WorldToScreenPoint(targetPoint);
        // An off-screen aim is retried after half a second, and every tenth miss is logged.
        if (screen.z <= 0f || screen.x < 0f || screen.y < 0f || screen.x > Screen.width || screen.y > Screen.height)
        { qaWaitUntil = now + 0.5f; if (++qaAimTry % 10 == 0) Debug.Log(Tag + $"qa_attach_aim_offscreen screen={screen}"); return; }
        ClickToBuild.AutomationAimScreen = screen;
        // The first pass only sets the aim and waits 1.5 s.
        if (qaSub == 0) { qaSub = 3; qaWaitUntil = now + 1.5f; return; }
        ClientScreenshotter.CaptureNow();
        var overlay = TargetingOverlay.Instance;
        if (overlay == null || overlay.Builder == null) return;
        // A submitted click waits for the acknowledgement in sub-step 1.
        var submitted = overlay.Builder.AutomationClick(out var source, false);
        Debug.Log(Tag + $"qa_attach_click module={task.Key};host={host.Id};aim={source};submitted={submitted};screen={screen.x:F0},{screen.y:F0}");
        if (!submitted)
        {
            qaSub = 0;
            qaAimTry++;
            qaWaitUntil = now + 1f;
            // Repeated ground-related aim failures move to the next face; forty failed clicks end
            // the run.
            if (task.Side >= 0 && task.Side < QaFromEntry && QaTerrainAimProblem(source) && qaAimTry % 6 == 0 && qaSideShift < 3)
            {
                qaSideShift++;
                Debug.Log(Tag + $"qa_attach_side_moved module={task.Key};host={host.Id};from={selected};aim={source};shift={qaSideShift}");
            }
            else if (qaAimTry > 40) QaFail("attach_no_socket aim=" + source);
        }
        else { qaSub = 1; qaWaitUntil = now + 1f; }
        }
    }

    /// <summary>
    /// Direction of a host side: side n is the host's right axis turned by n quarter turns. Sides from
    /// <see cref="QaFromEntry"/> on are measured from the axis that points toward the entry module.
    /// </summary>
    private UnityEngine.Vector3 QaSideDirection(UnityEngine.Transform host, UnityEngine.Vector3 hostUp, int side)
    {
        // Side n turns the host's right axis, flattened onto the host plane, by n quarter turns.
        var direction = Vector3.ProjectOnPlane(host.right, hostUp);
        if (side >= QaFromEntry)
        {
            side -= QaFromEntry;
            // For entry-relative sides, the base axis snaps to whichever of ±right and ±its
            // in-plane perpendicular points most toward the entry module. Example: an entry 3 m
            // along right and 0.5 m sideways gives +right, so side 10 faces the entry and side 12
            // faces away.
            if (qaRoles.TryGetValue("entry", out var lower) && GoapClientView.TryGetBuilding(lower, out var spaceV))
            {
                var neighborV = Vector3.ProjectOnPlane(spaceV.transform.position - host.position, hostUp);
                var forwardV = direction.normalized;
                var shoulderV = Vector3.Cross(forwardV, hostUp).normalized;
                var alongForwardV = Vector3.Dot(neighborV, forwardV);
                var alongShoulderV = Vector3.Dot(neighborV, shoulderV);
                direction = Mathf.Abs(alongForwardV) >= Mathf.Abs(alongShoulderV) ? forwardV * Mathf.Sign(alongForwardV) : shoulderV * Mathf.Sign(alongShoulderV);
            }
        }
        return (Quaternion.AngleAxis(90f * side, hostUp) * direction).normalized;
    }


    private void QaWalk(Vector3 position, Vector3 up, float now)
    {
        // With an entry module the walk goes up through it; otherwise it is the plain floor walk.
        if (!(qaRoles.ContainsKey("entry") ? QaEntryWalkStep(position, up, now, out var entryPassed, out var entryResult)
              : QaWalkStep(position, up, now, out entryPassed, out entryResult))) return;
        // A failed walk fails the run with its evidence.
        if (!entryPassed) { QaFail(entryResult); return; }
        // The evidence joins the completed list; when more steps follow, as the house plan's upper
        // floor does, the run continues.
        qaCompleted.Add(entryResult); NextQaTask(now);
        if (qaIndex < QaSteps.Length) return;
        QaFinished = true; QaPassed = true;
        QaResult = "sites=" + string.Join(",", qaCompleted) + ";backpack=" + EquipmentPanel.BackpackSummary;
        Debug.Log(Tag + "qa_build_completed " + QaResult + ";position=" + FloatingOriginWorld(position) + ";crafted_and_built=true");
    }

    /// <summary>
    /// Succeeds only for a role whose site is loaded and completed.
    /// </summary>
    private bool QaRole(string role, out GoapBuildingTarget site)
    {
        site = null;
        return qaRoles.TryGetValue(role, out var id) && GoapClientView.TryGetBuilding(id, out var cube) && (site = cube.GetComponent<GoapBuildingTarget>()) != null && site.Completed;
    }

    /// <summary>
    /// The final assembly walk: rise onto the floor via the entry, prove the wall blocks, then walk back down.
    /// Returns false while still stepping.
    /// </summary>
    private bool QaEntryWalkStep(Vector3 position, Vector3 up, float now, out bool passed, out string result)
    {
        passed = false; result = "";
        // Foundation, entry and floor must all be completed and visible; otherwise the bot waits
        // in place.
        if (!(QaRole("foundation", out var foundation) && QaRole("entry", out var entry))
            || !QaRole("floor", out var floor)) { Stop(); return false; }
        var normal = new Vector3((float)floor.Up.X, (float)floor.Up.Y, (float)floor.Up.Z).normalized;
        var floorTop = floor.transform.position + normal * (floor.transform.localScale.y * 0.5f);
        var foundationTop = foundation.transform.position + normal * (foundation.transform.localScale.y * 0.5f);
        // Stand 3 m in front of the entry, on the side facing away from the foundation.
        var outward = Vector3.ProjectOnPlane(entry.transform.position - foundation.transform.position, normal).normalized;
        // The lookout lies 3 m beyond the entry, on the line from the foundation centre through
        // it.
        var lookout = entry.transform.position + outward * 3.0f;
        var hasWall = QaRole("wall", out var wall);
        var hasDoor = QaRole("door", out var door);
        switch (qaSub)
        {
            case 0:
                // Sub-step 0 reaches the lookout within 1.2 m, or starts anyway after 90 s.
                if (!Steer(position, up, lookout, 1.2f) && now - qaStepStarted < 90f) return false;
                Stop();
                Debug.Log(Tag + $"qa_entry_walk_start entry={entry.Id};height_above_foundation_top={Vector3.Dot(QaFeet(position, up) - foundationTop, normal):F3}");
                qaSub = 1; qaStepStarted = now; return false;
            case 1:
                // Sub-step 1 walks to the floor's top centre, which from the lookout leads up
                // through the entry; it goes on after 60 s at most.
                if (!Steer(position, up, floorTop, 0.5f) && now - qaStepStarted < 60f) return false;
                Stop();
                qaSub = 2; qaWaitUntil = now + 4f; return false;
            case 2:
                Stop();
                if (now < qaWaitUntil) return false;
                // After a 4 s pause, the feet must be between −0.15 and 0.6 m above the floor top
                // and less than 1.9 m from its centre.
                var feetHeight = Vector3.Dot(QaFeet(position, up) - floorTop, normal);
                var lateral = Vector3.ProjectOnPlane(position - floorTop, normal).magnitude;
                var riding = lateral < 1.9f && feetHeight > -0.15f && feetHeight < 0.6f;
                ClientScreenshotter.CaptureNow();
                Debug.Log(Tag + $"qa_walk_on_floor site={floor.Id};via=entry;height_above_top={feetHeight:F3};lateral={lateral:F2};on_floor={riding};door={(hasDoor ? door.Id.ToString("D") : "none")};position={FloatingOriginWorld(position)}");
                if (!riding) { result = $"entry_walk_not_on_floor height={feetHeight:F3};lateral={lateral:F2}"; return true; }
                qaWalkEvidence = $"entry_walk_up={entry.Id:D}:height={feetHeight:F3}" + (hasDoor ? $";door_passed={door.Id:D}" : "");
                // Without a wall the blocking test is skipped.
                qaSub = hasWall ? 3 : 4; qaStepStarted = now; return false;
            case 3:
                // Sub-step 3 walks for 8 s toward a point 3 m beyond the wall. A negative signed
                // distance to the wall centre means the bot stayed on the floor side.
                var wallNormal = Vector3.ProjectOnPlane(wall.transform.position - floorTop, normal).normalized;
                Steer(position, up, wall.transform.position + wallNormal * 3f, 0.2f);
                if (now - qaStepStarted < 8f) return false;
                Stop();
                ClientScreenshotter.CaptureNow();
                var signed = Vector3.Dot(position - wall.transform.position, wallNormal);
                var blocked = signed < 0f;
                Debug.Log(Tag + $"qa_walk_wall site={wall.Id};signed_distance_to_wall_centre={signed:F3};blocked={blocked};position={FloatingOriginWorld(position)}");
                if (!blocked) { result = qaWalkEvidence + $";wall_not_blocking={wall.Id:D}:signed={signed:F3}"; return true; }
                qaWalkEvidence += $";wall_blocked={wall.Id:D}:signed={signed:F3}";
                qaSub = 4; qaStepStarted = now; return false;
            case 4:
                // Sub-step 4 walks back to the lookout, then pauses 3 s.
                if (!Steer(position, up, lookout, 1.2f) && now - qaStepStarted < 60f) return false;
                Stop();
                qaSub = 5; qaWaitUntil = now + 3f; return false;
        }
        Stop();
        if (now < qaWaitUntil) return false;
        // Passes when the feet are more than 0.3 m below the foundation top and more than 2.5 m
        // from its centre.
        var below = Vector3.Dot(foundationTop - QaFeet(position, up), normal);
        var lateralDown = Vector3.ProjectOnPlane(position - foundation.transform.position, normal).magnitude;
        var down = below > 0.3f && lateralDown > 2.5f;
        ClientScreenshotter.CaptureNow();
        Debug.Log(Tag + $"qa_walk_down entry={entry.Id};below_foundation_top={below:F3};from_foundation_centre={lateralDown:F2};down={down};position={FloatingOriginWorld(position)}");
        passed = down;
        result = qaWalkEvidence + $";entry_walk_down={down}:below={below:F3}";
        return true;
    }

    /// <summary>
    /// Feet position: the bottom of the character's capsule.
    /// </summary>
    private Vector3 QaFeet(Vector3 position, Vector3 up)
    {
        // The capsule bottom is the centre height minus half the capsule height along up; without
        // a capsule, the position itself is used.
        var capsule = input != null && input.Character != null ? input.Character.Motor.Capsule : null;
        return capsule == null ? position : position + up * (capsule.center.y - capsule.height * 0.5f);
    }

    private bool QaWalkStep(Vector3 position, Vector3 up, float now, out bool passed, out string result)
    {
        passed = false; result = "";
        var owner = GameClient.LocalCharacterName;
        // Uses the completed floor of this character that TryFindBuilding finds from the bot's
        // position, and waits while there is none.
        if (!GoapClientView.TryFindBuilding(position, t => t.Completed && t.WorksiteId == QaFloor
            && t.OwnerPlayer == owner, out var floor)) { Stop(); return false; }
        var normal = new Vector3((float)floor.Up.X, (float)floor.Up.Y, (float)floor.Up.Z).normalized;
        var floorTop = floor.transform.position + normal * (floor.transform.localScale.y * 0.5f);
        // A wall on this floor names its side: walk along it so walking off can only fail the wall check.
        var outward = Vector3.ProjectOnPlane(position - floorTop, normal).normalized;
        // A completed wall of the same building turns outward so that it points from the floor
        // centre toward that wall.
        var hasWall = GoapClientView.TryFindBuilding(floorTop, t => t.Completed && t.WorksiteId == QaWall
            && t.OwnerPlayer == owner && t.BuildingId == floor.BuildingId, out var wall);
        if (hasWall) outward = -Vector3.ProjectOnPlane(floorTop - wall.transform.position, normal).normalized;
        var inward = hasWall ? Vector3.Dot(position - wall.transform.position, outward) : 0f;
        // Try 0 approaches from the side opposite outward, 4.5 m out; tries 1 and 2 come from
        // ±90°.
        var sideways = Quaternion.AngleAxis(qaWalkTry == 0 ? 0f : qaWalkTry == 1 ? 90f : -90f, normal) * outward;
        switch (qaSub)
        {
            case 0:
                // Sub-step 0 reaches the start point, and goes on after 90 s at most.
                if (!Steer(position, up, floorTop - sideways * 4.5f, 1.2f) && now - qaStepStarted < 90f) return false;
                qaSub = 1; qaStepStarted = now;
                return false;
            case 1:
                // Sub-step 1 walks onto the floor centre. After a 45 s stall up to two other sides
                // are tried, and a third stall goes on to the measurement.
                if (!Steer(position, up, floorTop, 0.5f))
                {
                    // After a stalled approach, try again from another side, up to twice.
                    if (now - qaStepStarted < 45f) return false;
                    if (qaWalkTry < 2) { Debug.Log(Tag + $"qa_walk_side_blocked try={qaWalkTry};height_above_top={Vector3.Dot(QaFeet(position, up)-floorTop,normal):F3}"); qaWalkTry++; qaSub = 0; qaStepStarted = now; return false; }
                }
                Stop();
                qaSub = 2; qaWaitUntil = now + 4f; return false;
            case 2:
                Stop();
                if (now < qaWaitUntil) return false;
                var feetHeight = Vector3.Dot(QaFeet(position, up) - floorTop, normal);
                var lateral = Vector3.ProjectOnPlane(position - floorTop, normal).magnitude;
                // Same floor thresholds as the entry walk.
                var riding = lateral < 1.9f && feetHeight > -0.15f && feetHeight < 0.6f;
                ClientScreenshotter.CaptureNow();
                Debug.Log(Tag + $"qa_walk_on_floor site={floor.Id};height_above_top={feetHeight:F3};lateral={lateral:F2};on_floor={riding};position={FloatingOriginWorld(position)}");
                qaWalkEvidence = $"walk_on_floor={floor.Id:D}:height={feetHeight:F3}";
                if (!riding) { result = $"walk_not_on_floor height={feetHeight:F3};lateral={lateral:F2}"; return true; }
                // Without a wall, standing on the floor alone passes.
                if (!hasWall) { passed = true; result = qaWalkEvidence + ";wall=none"; return true; }
                qaWalkInside = position;
                qaSub = 3; qaStepStarted = now;
                return false;
            case 3:
                // Walk toward a point 3 m beyond the wall; a blocking wall keeps us on this side.
                var gap = wall.transform.position + outward * 3f;
                Steer(position, up, gap, 0.2f);
                if (now - qaStepStarted < 8f) return false;
                Stop();
                ClientScreenshotter.CaptureNow();
                var signed = Vector3.Dot(position - wall.transform.position, outward);
                // A negative signed distance means the wall kept the bot on the floor side, and
                // only then does the result pass.
                var blocked = signed < 0f;
                Debug.Log(Tag + $"qa_walk_wall site={wall.Id};signed_distance_to_wall_centre={signed:F3};blocked={blocked};height_above_floor={Vector3.Dot(QaFeet(position,up)-floorTop,normal):F3};position={FloatingOriginWorld(position)}");
                passed = blocked;
                result = qaWalkEvidence + $";wall_blocked={blocked}:{wall.Id:D}:signed={signed:F3}";
                return true;
        }
        return false;
    }

    /// <summary>
    /// The finished module passes only if it has an enabled collider a downward ray hits, and a
    /// rendered model visible in the camera frame.
    /// </summary>
    private void UpdateQaInspect(Vector3 position, Vector3 up, float now)
    {
        if (QaFinished) { Stop(); return; }
        if (qaInspectStarted < 0f) qaInspectStarted = now;
        if (now - qaInspectStarted > QaStepTimeout) { QaFail("qa_inspect_timeout sub=" + qaSub); return; }
        // Open building requests are acknowledged before inspecting.
        if (BuildingRequestClient.HasOpenRecords) { Stop(); BuildingRequestClient.AutomationAcknowledge(out _, out _); return; }
        var owner = GameClient.LocalCharacterName;
        // Inspects the completed module of this character, with a reserved module id, that
        // TryFindBuilding finds from the bot's position.
        if (!GoapClientView.TryFindBuilding(position, t => t.Completed && t.OwnerPlayer == owner
            && ConstructionModuleVisuals.IsReservedModuleId(t.WorksiteId), out var site)) { Stop(); return; }
        var cube = site.transform;
        var local = cube.position;
        var planar = Vector3.ProjectOnPlane(position - local, up);
        if (planar.sqrMagnitude < 0.01f) planar = Vector3.ProjectOnPlane(cube.forward, up);
        // The bot stands 6 m from the module on its own side, then faces it and waits 4 s.
        if (qaSub == 0 && !Steer(position, up, local + planar.normalized * 6f, 1f)) return;
        Stop();
        var look = Vector3.ProjectOnPlane(local - position, up).normalized;
        if (look.sqrMagnitude > 0.1f)
        {
            LookRotation = Quaternion.LookRotation(look, up);
            if (input != null && input.CharacterCamera != null) input.CharacterCamera.PlanarDirection = look;
        }
        if (qaSub == 0) { qaSub = 1; qaWaitUntil = now + 4f; return; }
        if (now < qaWaitUntil) return;
        var collider = cube.GetComponent<Collider>();
        var renderer = GoapClientView.ShownRenderer(cube.gameObject);
        var radius = cube.localScale.y * 0.5f;
        // A ray from 3 m above the module top to 3 m below its centre must hit the module's own
        // transform first.
        var rayHit = Physics.Raycast(local + up * (radius + 3f), -up, out var hit, 6f + radius);
        var hitSite = rayHit && hit.collider != null && hit.collider.transform == cube;
        var camera = Camera.main;
        var viewport = camera != null ? camera.WorldToViewportPoint(local) : Vector3.zero;
        // The centre must also be in front of the camera and inside the viewport.
        var inFrame = camera != null && viewport.z > 0f && viewport.x > 0f && viewport.x < 1f && viewport.y > 0f && viewport.y < 1f;
        ClientScreenshotter.CaptureNow();
        QaFinished = true;
        // Passing needs an enabled collider, the ray hitting the module, a visible renderer and
        // the module in frame.
        QaPassed = collider != null && collider.enabled && hitSite && renderer != null && renderer.isVisible && inFrame;
        QaResult = $"site={site.Id};building={site.BuildingId};worksite={site.WorksiteId};completed={site.Completed};"
            + $"size={cube.localScale.x:F2}x{cube.localScale.y:F2}x{cube.localScale.z:F2};collider={collider != null && collider.enabled};"
            + $"raycast_hit_site={hitSite};hit_distance={(rayHit ? hit.distance : -1f):F2};rendered={renderer != null && renderer.isVisible};"
            + $"visual={(renderer != null && renderer.gameObject != cube.gameObject ? "model" : "fallback-cube")};"
            + $"viewport={viewport.x:F2},{viewport.y:F2},{viewport.z:F1};backpack=[{EquipmentPanel.BackpackSummary}]";
        Debug.Log(Tag + "qa_inspect " + QaResult + ";position=" + FloatingOriginWorld(position) + ";passed=" + QaPassed);
    }
}
