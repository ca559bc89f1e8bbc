/*
 * Starts each step of a scripted client test run, and holds the helpers those steps need to aim,
 * place and check things in the world. StartStep switches on the shared step field and sends a
 * chat command or a GameClient request for that step. It returns false when the step is skipped or
 * fails; skips write "step:skipped:reason" entries to interactionResults and advance step past a
 * whole block of consecutive enum values. Several steps pass state through fields: AdminTeleport
 * saves adminStart for AdminReturn, and HarvestRejected picks the harvest target that Harvest then
 * removes. The crafting fixture commands are split in two: RunCraftFixture acts on a command, and
 * CraftFixtureReady reports when the state that command waits for has been seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using forever.Networking;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Goap;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using forever.Networking.Assets;
using forever.RuntimeSupport;
using forever.Terrain;
using forever.Terrain.Unity;
using Newtonsoft.Json;
using FloatingOrigin = forever.Terrain.Unity.FloatingOrigin;
using KinematicCharacterController;

public sealed partial class ClientTestAutomation : MonoBehaviour
{
    /// <summary>Begins the current step. Returns false when the step could
    /// not start, was skipped or failed.</summary>
    private bool StartStep(InputClient input)
    {
        // Each case only sends a request or chat command; it does not wait for the answer. Cases
        // that break without sending (BuildVisible, HarvestBooked, FruitBooked) still log
        // interaction_started and return true.
        switch (step)
        {
            case Step.Chat:
                // The int overload of Random.Range excludes its upper bound, so the suffix is a
                // six-digit number from 100000 to 999998. This makes the token differ between
                // players and runs.
                chatToken = "e2e chat " + playerName + " " + UnityEngine.Random.Range(100000, 999999);
                SendAutomationChat(chatToken);
                break;
            case Step.BuildableAssets:
                // The buildable list is cleared before the request is sent.
                automationBuildables.Reset();
                NetworkClientPacketHandler.RequestBuildableAssets();
                break;
            case Step.Inventory:
                // Query the player's own inventory.
                var own = System.Array.Find(
                    UnityEngine.Object.FindObjectsOfType<InventoryComponent>(),
                    i => i.IsPlayer);
                // With no player inventory, the step returns false without a
                // result entry or Finish.
                if (own == null) return false;
                // The inventory's Id is serialized with UnitySerializer and sent as the payload of
                // an InventoryQuery packet.
                GameClient.NetworkClient.Send(new NetworkPacket
                {
                    PacketType = (ushort)PacketType.InventoryQuery,
                    PacketData = UnitySerializer.Serialize(own.Id),
                });
                break;
            case Step.BuildRejected:
                var motorReject = input.Character.Motor;
                // Unlike Build, no ground search is done: the spawn point is simply 60 units along
                // CharacterForward. It is converted from floating-origin local space to world
                // space before the request.
                GameClient.RequestSpawnObject(
                    buildAsset,
                    FloatingOrigin.ToWorldVector3(
                        motorReject.TransientPosition
                        + motorReject.CharacterForward * 60f).ToSVector3(),
                    motorReject.TransientRotation.ToSQuaternion(),
                    1f, 0f, false, false);
                break;
            case Step.BuildVisible:
                break;
            case Step.Build:
                var motor = input.Character.Motor;
                // The search starts at firstProbe 0, so it begins at the 4-unit ring straight
                // ahead.
                if (!TryFindFreeBuildPoint(motor, out var hit))
                {
                    Finish(false, "Interaction Build: no free terrain around the character.", input);
                    return false;
                }
                // hit.point is in floating-origin local space. buildPoint keeps the world-space
                // value.
                buildPoint = FloatingOrigin.ToWorldVector3(hit.point);
                // The rotation turns the object's up axis onto the terrain normal at the hit.
                GameClient.RequestSpawnObject(
                    buildAsset,
                    buildPoint.ToSVector3(),
                    Quaternion.FromToRotation(Vector3.up, hit.normal).ToSQuaternion(),
                    1f, 0f, false, false);
                break;
            case Step.DestroyRejected:
                // A fresh GUID can never name a registered entity and belongs
                // to no client, so BOTH sides must reject this request.
                GameClient.RequestDestroyWorldEntity(Guid.NewGuid().ToString());
                break;
            case Step.Destroy:
                // builtEntityId must have been filled by an earlier step; this step sends whatever
                // value the field holds.
                GameClient.RequestDestroyWorldEntity(builtEntityId.ToString());
                break;
            case Step.HarvestRejected:
                // The target search happens here, not in Harvest. The harvestCell, harvestLayer
                // and harvestIndex it fills are what Harvest and the 999999 probe below use. With
                // no target, SkipHarvest marks every step through HarvestBooked as skipped.
                if (!TryFindHarvestTarget(input)) return SkipHarvest();
                // An instance index no generated source has: the server
                // rejects it.
                GameClient.RequestDestroyWorldEntity(
                    VegetationId.Format(harvestCell, harvestLayer, 999999));
                break;
            case Step.Harvest:
                GameClient.RequestDestroyWorldEntity(
                    VegetationId.Format(harvestCell, harvestLayer, harvestIndex));
                break;
            case Step.HarvestBooked:
                break;
            case Step.AdminTime:
                // No clock or no "world.geo" permission returns false without Finish or a result
                // entry.
                if (MapManager.Clock == null || !ClientPermissions.Has("world.geo")) return false;
                // timeBefore holds the clock value before the /time +3 command, which is formatted
                // with the invariant culture as "3".
                timeBefore = MapManager.Clock.ElapsedHours;
                SendAutomationChat(playerName + ": /time +" + 3f.ToString(System.Globalization.CultureInfo.InvariantCulture));
                break;
            case Step.AdminTeleport:
            {
                var now = FloatingOrigin.ToWorldVector3(
                    input.Character.Motor.TransientPosition);
                // Latitude is asin of the normalized height, and longitude is atan2(x, z). For
                // example, normalized y 0.5 gives 30 degrees. The goal adds 20 degrees, or
                // subtracts 20 above 60 degrees, so 30 becomes 50 and 70 becomes 50. The goal
                // therefore stays between -70 and 80.
                var latitude = Math.Asin(Mathf.Clamp(now.normalized.y, -1f, 1f)) * 180d / Math.PI;
                var longitude = Math.Atan2(now.x, now.z) * 180d / Math.PI;
                var goalLatitude = latitude + (latitude > 60d ? -20d : 20d);
                var goalRad = goalLatitude * Math.PI / 180d;
                var lonRad = longitude * Math.PI / 180d;
                // This is the inverse of the conversion above: a unit direction at the goal
                // latitude with the same longitude. TimeoutDetail reports its angle to the current
                // position.
                teleportGoal = new Vector3(
                    (float)(Math.Cos(goalRad) * Math.Sin(lonRad)),
                    (float)Math.Sin(goalRad),
                    (float)(Math.Cos(goalRad) * Math.Cos(lonRad)));
                // teleportsBefore is a snapshot of the teleport counter. TimeoutDetail prints it
                // next to the live count.
                teleportsBefore = input.Teleports;
                // adminStart is read by AdminReturn, so AdminTeleport must run before it.
                adminStart = now;
                npcRate.Freeze();
                // Invariant formatting keeps "." as the decimal separator whatever the machine's
                // culture.
                SendAutomationChat(FormattableString.Invariant(
                    $"{playerName}: /tp geo {goalLatitude:F4} {longitude:F4}"));
                break;
            }
            case Step.FallGuard:
            {
                // Into the ground with no return requested: the server's
                // fall guard must reposition the character.
                var pos = FloatingOrigin.ToWorldVector3(
                    input.Character.Motor.TransientPosition);
                // The position moves toward the world origin along its own radial direction. A
                // point at radius R ends up at radius R - FallGuardDepth.
                var inside = pos - pos.normalized * FallGuardDepth;
                teleportsBefore = input.Teleports;
                SendAutomationChat(FormattableString.Invariant(
                    $"{playerName}: /tp {inside.x:F2} {inside.y:F2} {inside.z:F2}"));
                break;
            }
            case Step.AdminReturn:
            {
                // A small lift over the safe ground keeps this step about the
                // COMMAND.
                var target = adminStart + adminStart.normalized * 0.5f;
                teleportsBefore = input.Teleports;
                SendAutomationChat(FormattableString.Invariant(
                    $"{playerName}: /tp {target.x:F2} {target.y:F2} {target.z:F2}"));
                break;
            }
            case Step.WaterInfo:
                // On legacy terrain only this one step is skipped. step++ makes the next StartStep
                // begin the following step.
                if (!MapManager.IsProcedural)
                {
                    interactionResults.Add(FormattableString.Invariant($"{step}:skipped:legacy_terrain"));
                    step++;
                    return false;
                }
                SendAutomationChat(playerName + ": /water");
                break;
            case Step.FruitDrop:
                if (!MapManager.IsProcedural)
                {
                    // FruitDrop through FruitBooked must be consecutive in the enum for this loop
                    // to skip exactly the fruit block.
                    while (step <= Step.FruitBooked)
                    {
                        interactionResults.Add(FormattableString.Invariant($"{step}:skipped:legacy_terrain"));
                        step++;
                    }
                    return false;
                }
                // Drop fruit right under the local player.
                SendAutomationChat(playerName + ": /fruit 3");
                break;
            case Step.FruitPickup:
                // This reuses the shared harvest fields. TryFindFruit overwrites them with the
                // fruit's parsed id when it finds one.
                GameClient.RequestDestroyWorldEntity(
                    VegetationId.Format(harvestCell, harvestLayer, harvestIndex));
                break;
            case Step.FruitBooked:
                break;
            case Step.GoapView:
                if (!expectGoap)
                {
                    // Relies on GoapView through GoapTalk being consecutive in the enum,
                    // so the whole GOAP and player-site block is skipped.
                    while (step <= Step.GoapTalk)
                    {
                        interactionResults.Add(FormattableString.Invariant($"{step}:skipped:goap_disabled"));
                        step++;
                    }
                    return false;
                }
                break;
            case Step.GoapStatus:
                SendAutomationChat(playerName + ": /goap status");
                break;
            case Step.GoapTeleportCity:
                // Teleport to the first settlement the dashboard lists.
                var city = GoapClientView.Dashboard?.Settlements.FirstOrDefault()?.Name;
                if (string.IsNullOrEmpty(city))
                {
                    Finish(false, "Interaction GoapTeleportCity: the dashboard lists no settlement.", input);
                    return false;
                }
                teleportsBefore = input.Teleports;
                SendAutomationChat(playerName + ": /tp city " + city);
                break;
            case Step.GoapTeleportNpc:
                teleportsBefore = input.Teleports;
                // goapNpcId is sent as it stands, with no check here that it is set.
                SendAutomationChat(playerName + ": /tp npc " + goapNpcId);
                break;
            case Step.GoapInspect:
                // No request is sent here; only the start time is stored, using unscaled time.
                inspectRequestedAt = Time.unscaledTime;
                break;
            case Step.GoapTalk:
            {
                var residentId = goapNpcId;
                // The talk request is only sent when the client has a position for the resident's
                // proxy.
                if (!NetEntityUpdateHandler.TryGetNpcPosition(residentId, out _))
                {
                    Finish(false, "Interaction GoapTalk: no proxy for resident '" + goapNpc + "'.", input);
                    return false;
                }
                // attempts starts at 1 because this request counts as the first try. Both retry
                // flags and the realtime send stamp are reset for the new run.
                talkAttempts = 1;
                talkRetryRequested = false;
                talkTeleportPending = false;
                talkSentAt = Time.realtimeSinceStartup;
                GameClient.RequestNpcTalk(residentId);
                break;
            }
            case Step.PlayerBlueprint:
                // The placement ID and worksite are cleared before any early return, so
                // PlayerDeliver cannot pick up values from an earlier run.
                playerSiteId = Guid.Empty;
                playerSiteWorksite = null;
                // Without a blueprint from the server there is nothing to place.
                if (GoapClientView.Blueprints.Count == 0)
                {
                    Finish(false, "Interaction PlayerBlueprint: the server sent no blueprints.", input);
                    return false;
                }
                // Resetting placeAttempts restarts RequestPlayerSite's ring search at radius 5 and
                // angle 0.
                placeAttempts = 0;
                retryPlaceAt = -1;
                staleSites.Clear();
                // Sites a previous session left behind are removed first.
                foreach (var stale in GoapClientView.FindPlayerSites(
                    IsStaleSiteWorksite, input.Character.Motor.TransientPosition, 15f))
                    staleSites.Enqueue(stale);
                cleaningSites = staleSites.Count > 0;
                // With stale sites queued, nothing is placed yet; retryPlaceAt gets the current
                // time instead of -1. With none, the site is requested at once, and a failed
                // search ends the step.
                if (cleaningSites)
                {
                    Debug.Log(Tag + $"player_site_cleanup stale={staleSites.Count}");
                    retryPlaceAt = Time.realtimeSinceStartup;
                }
                else if (!RequestPlayerSite(input))
                    return false;
                break;
            case Step.PlayerDeliver:
                // PlayerDeliver needs both the placement ID and the worksite left by
                // PlayerBlueprint.
                if (playerSiteId == Guid.Empty || string.IsNullOrEmpty(playerSiteWorksite))
                {
                    Finish(false, "Interaction PlayerDeliver: no acknowledged placement ID/worksite.", input);
                    return false;
                }
                // deliverSent starts false; TimeoutDetail uses it to tell which reply is still
                // awaited.
                deliverSent = false;
                break;
            case Step.PlayerSiteRemove:
                retryPlaceAt = -1;
                // Player sites are addressed as "goap:" followed by the site Guid.
                GameClient.RequestDestroyWorldEntity("goap:" + playerSiteId);
                break;
            case Step.AdminTeleportPlayer:
                // With no second player named, this step is recorded as skipped.
                if (string.IsNullOrEmpty(teleportToPlayer))
                {
                    interactionResults.Add(FormattableString.Invariant($"{step}:skipped:no_second_client"));
                    step++;
                    return false;
                }
                teleportsBefore = input.Teleports;
                SendAutomationChat(playerName + ": /tp player " + teleportToPlayer);
                break;
        }
        Debug.Log(Tag + $"interaction_started step={step}");
        return true;
    }
    /// <summary>What the in-flight step still needs, for the progress and
    /// timeout logs.</summary>
    private string TimeoutDetail(InputClient input)
    {
        // For PlayerDeliver the detail names the site, whether delivery was sent and whether the
        // site view exists yet.
        if (step == Step.PlayerDeliver)
        {
            return " site=" + playerSiteId + ";worksite=" + playerSiteWorksite
                + ";deliverySent=" + deliverSent
                + ";siteViewPresent=" + GoapClientView.TryGetBuilding(playerSiteId, out _)
                + (deliverSent
                    ? ";waiting=authoritative_delivery_reply"
                    : ";waiting=matching_authoritative_site_view");
        }
        // Apart from PlayerDeliver, only the three teleport steps add detail; every other step
        // gets an empty string.
        if (step != Step.AdminTeleport && step != Step.FallGuard && step != Step.AdminReturn)
            return "";
        var position = FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition);
        var grounding = input.Character.Motor.GroundingStatus;
        // The result reads like " teleports=3/2 angle=0.40 found=True stable=True offset=1.2
        // position=(...)". The angle is measured against teleportGoal.
        return $" teleports={input.Teleports}/{teleportsBefore}"
            + $" angle={Vector3.Angle(position, teleportGoal):F2}"
            + $" found={grounding.FoundAnyGround}"
            + $" stable={grounding.IsStableOnGround} offset={SurfaceOffset(position):F1}"
            + $" position={position}";
    }
    /// <summary>Claims one Workbench the client already knows, so the step
    /// can act on it. Refuses anything this player could not work and a
    /// second fixture.</summary>
    private void AdoptCraftFixture(string text, InputClient input)
    {
        // Only one fixture at a time: an adopted or placed fixture blocks any other.
        if (craftFixtureSite != Guid.Empty || craftFixturePlaced)
        {
            Finish(false, "A crafting fixture is already active: " + craftFixtureSite, input);
            return;
        }
        GameObject obj = null;
        // The && chain short-circuits, so obj is only read once TryGetBuilding has found it. A bad
        // Guid or an unknown building skips the rest.
        var adopted = Guid.TryParse(text, out var adoptId)
            && GoapClientView.TryGetBuilding(adoptId, out obj)
            && obj.GetComponent<GoapBuildingTarget>() != null;
        if (!adopted)
        {
            Finish(false, "Workbench to adopt is not known to the client: " + text, input);
            return;
        }
        var renderer = obj.GetComponent<Renderer>();
        var collider = obj.GetComponent<Collider>();
        var positionForQuery = input.Character.Motor.TransientPosition;
        // Distance goes to the nearest point on the collider, or to the object's origin when it
        // has no collider.
        var distance = Vector3.Distance(
            positionForQuery,
            collider != null
                ? collider.ClosestPoint(positionForQuery)
                : obj.transform.position);
        var target = obj.GetComponent<GoapBuildingTarget>();
        // Every check must pass. An empty local character name refuses adoption, and the owner
        // comparison ignores case.
        if (renderer == null
            || !renderer.enabled
            || !target.Completed
            || target.WorksiteId != craftFixtureWorksite
            || string.IsNullOrEmpty(GameClient.LocalCharacterName)
            || !string.Equals(target.OwnerPlayer, GameClient.LocalCharacterName, StringComparison.OrdinalIgnoreCase)
            || distance > CraftFixtureReach)
        {
            // The message prints the value behind each check, so the one that failed can be read
            // from it.
            Finish(false, FormattableString.Invariant($"Cannot adopt {adoptId}: rendered={renderer != null && renderer.enabled};completed={target.Completed};worksite={target.WorksiteId};owner={target.OwnerPlayer};character={GameClient.LocalCharacterName};account={playerName};distance={distance:0.0}"), input);
            return;
        }
        // Setting both fields makes any later adopt or build_workbench refuse.
        craftFixtureSite = adoptId;
        craftFixturePlaced = true;
        var resultText = FormattableString.Invariant($"crafting_fixture adopted {adoptId} distance={distance:0.0}");
        interactionResults.Add(resultText);
        Debug.Log(Tag + resultText);
    }
    /// <summary>Whether the client state a crafting fixture command waits
    /// for has been observed.</summary>
    private bool CraftFixtureReady(string command, InputClient input)
    {
        // Commands that are not waits fall to the default and count as ready at once.
        switch (command)
        {
            case "await_workbench_site":
                return GoapClientView.TryGetBuilding(craftFixtureSite, out var site)
                    && MatchesAutomationSite(site.GetComponent<GoapBuildingTarget>(), craftFixtureSite, craftFixtureWorksite, false);
            case "await_workbench_completed":
                // The "is { } t" pattern also rejects a building with no GoapBuildingTarget.
                return craftFixtureSite != Guid.Empty
                    && GoapClientView.TryGetBuilding(craftFixtureSite, out var done)
                    && done.GetComponent<GoapBuildingTarget>() is { } t
                    && t.Completed;
            case "await_workbench_removed":
                // An empty site ID already counts as removed.
                return craftFixtureSite == Guid.Empty
                    || !GoapClientView.TryGetBuilding(craftFixtureSite, out _);
            case "await_job_end":
                // End only when the snapshot is gone or the job is no longer
                // active.
                var current = PlayerCraftPanel.Current;
                return current == null || !current.Active;
            case "await_job_completed":
                // All conditions must hold on the SAME snapshot.
                var last = PlayerCraftPanel.Current;
                // The job must be new: its ID differs from craftJobBeforeStart, it is no longer
                // active and it has a non-default phase. Whether it actually completed is checked
                // by RunCraftFixture.
                return last != null
                    && last.JobId != Guid.Empty
                    && last.JobId != craftJobBeforeStart
                    && !last.Active
                    && last.Phase != default(PlayerCraftPhase);
            default:
                return true;
        }
    }
    private bool RunCraftFixture(string command, InputClient input)
    {
        // True means the command was handled, including when Finish already failed the run. False
        // means the command is unknown.
        switch (command)
        {
            case "build_workbench":
                // Three refusals share one message: already placed, no blueprint for the worksite,
                // or no free terrain.
                if (craftFixturePlaced
                    || !GoapClientView.Blueprints.Any(b => b.WorksiteId == craftFixtureWorksite)
                    || !TryFindFreeBuildPoint(input.Character.Motor, out var fixtureHit))
                {
                    Finish(false, "Crafting fixture already placed, blueprint not offered or no free ground: " + craftFixtureWorksite, input);
                    return true;
                }
                // The IDs of all existing building targets are kept, so the newly placed site can
                // be told apart from them.
                craftFixtureKnownSites.Clear();
                // Remember every site that already exists, so the new one can
                // be told apart.
                foreach (var existing in UnityEngine.Object.FindObjectsOfType<GoapBuildingTarget>())
                    craftFixtureKnownSites.Add(existing.Id);
                craftFixturePlaced = true;
                // This is the direction from the character to the hit, projected onto the ground
                // plane. If the hit is almost straight below (squared length at most 0.001),
                // CharacterForward is used for the yaw.
                var fixtureSpawn = UnityEngine.Vector3.ProjectOnPlane(
                    fixtureHit.point - input.Character.Motor.TransientPosition,
                    input.Character.Motor.CharacterUp);
                craftFixturePlacementId = SendAutomationBlueprint(
                    craftFixtureWorksite,
                    FloatingOrigin.ToWorldVector3(fixtureHit.point),
                    ClickToBuild.BlueprintYaw(
                        fixtureHit.point,
                        fixtureSpawn.sqrMagnitude > 0.001f
                            ? fixtureSpawn.normalized
                            : input.Character.Motor.CharacterForward));
                interactionResults.Add("crafting_fixture_place " + craftFixtureWorksite);
                return true;
            case "await_workbench_site":
            case "await_workbench_completed":
            case "await_job_end":
                // These are WAITS: only recorded here.
                interactionResults.Add(FormattableString.Invariant($"crafting_fixture {command} site={craftFixtureSite}"));
                Debug.Log(Tag + FormattableString.Invariant($"crafting_fixture {command} site={craftFixtureSite}"));
                return true;
            case "await_job_completed":
                // A job that did not complete must END this script.
                var jobEnd = PlayerCraftPanel.Current;
                // Here the phase must be exactly Completed; CraftFixtureReady accepted any
                // non-default phase.
                if (jobEnd == null || jobEnd.Phase != PlayerCraftPhase.Completed)
                {
                    Finish(false, "Craft job did not complete: " + PlayerCraftPanel.DiagnosticSnapshot, input);
                    return true;
                }
                interactionResults.Add("crafting_fixture await_job_completed " + PlayerCraftPanel.DiagnosticSnapshot);
                return true;
            case "deliver_workbench":
                if (craftFixtureSite == Guid.Empty)
                {
                    Finish(false, "No placed crafting fixture to supply.", input);
                    return true;
                }
                GameClient.RequestDeliverToSite(craftFixtureSite.ToString());
                return true;
            case "open_workbench":
                // The probe is run with the arguments "open" and the fixture's site ID.
                if (!CraftingPanel.RunProbe(new[] { "open", craftFixtureSite.ToString() }, out var openDetail))
                {
                    Finish(false, "Crafting probe failed: " + openDetail, input);
                    return true;
                }
                interactionResults.Add("crafting_probe open_workbench;" + CraftingPanel.DiagnosticSnapshot);
                return true;
            case "remove_workbench":
                if (craftFixtureSite == Guid.Empty)
                {
                    Finish(false, "No crafting fixture to remove.", input);
                    return true;
                }
                // The panel is closed before the destroy request for the fixture is sent.
                CraftingPanel.ClosePanel();
                GameClient.RequestDestroyWorldEntity("goap:" + craftFixtureSite);
                return true;
            case "await_workbench_removed":
                interactionResults.Add("crafting_fixture_removed " + craftFixtureSite);
                // Clearing the fixture state allows a later build_workbench or adopt to run.
                craftFixtureSite = Guid.Empty;
                craftFixturePlacementId = 0;
                craftFixturePlaced = false;
                craftFixtureKnownSites.Clear();
                return true;
        }
        return false;
    }
    /// <summary>Spawns one player-blueprint Work Site next to the character:
    /// a downward raycast under a ring around it and ClickToBuild's OWN spawn
    /// yaw. Returns false (and fails the step) when no ground is in reach.</summary>
    private bool RequestPlayerSite(InputClient input)
    {
        // placeAttempts is not reset here, so each call continues the ring sequence from the last
        // try; each call casts at most 8 rays.
        var motor = input.Character.Motor;
        var center = motor.TransientPosition;
        var up = FloatingOrigin.Up(center);
        var flat = Vector3.ProjectOnPlane(
            input.Character.transform.forward, up).normalized;
        RaycastHit hit = default;
        Vector3 spawnDir = flat;
        var found = false;
        for (int attempt = 0; attempt < 8 && !found; attempt++)
        {
            // The radius grows with integer division: attempts 0 and 1 give 5, 2 and 3 give 5.5,
            // and from attempt 4 on it is capped at 7.
            var ringRadius = Mathf.Min(7f, 5f + 0.5f * (placeAttempts / 2));
            // Each try turns a further 137 degrees around up, so the ring is covered without
            // repeating a direction.
            spawnDir = Quaternion.AngleAxis(placeAttempts * 137f, up) * flat;
            // Rays start 20 units up and reach 40, so they find ground down to 20 units below the
            // character.
            var origin = center + spawnDir * ringRadius + up * 20f;
            placeAttempts++;
            found = Physics.Raycast(origin, -up, out hit, 40f,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && ClickToBuild.IsInSight(center, hit.point, 0.6f)
                && Vector3.Distance(center, hit.point) <= MaxFixtureReach;
        }
        if (!found)
        {
            Finish(false, "Interaction PlayerBlueprint: no ground next to the character.", input);
            return false;
        }
        // The house is preferred, then a blueprint that needs no tools.
        var blueprint = GoapClientView.Blueprints.FirstOrDefault(b => b.WorksiteId == "House")
            ?? GoapClientView.Blueprints.FirstOrDefault(b => string.IsNullOrEmpty(b.Tools))
            ?? GoapClientView.Blueprints[0];
        Debug.Log(Tag + $"player_site_place blueprint={blueprint.WorksiteId};attempt={placeAttempts};distance={Vector3.Distance(center, hit.point):F1}");
        playerSiteWorksite = blueprint.WorksiteId;
        SendAutomationBlueprint(blueprint.WorksiteId,
            FloatingOrigin.ToWorldVector3(hit.point),
            ClickToBuild.BlueprintYaw(hit.point, spawnDir));
        return true;
    }
    /// <summary>Scans around and in front of the character for terrain that is
    /// within reach and in sight. Each cast starts above the character.</summary>
    private static bool TryFindFreeBuildPoint(KinematicCharacterController.KinematicCharacterMotor motor,
        out RaycastHit hit, int firstProbe = 0)
    {
        // There are 24 probes: 8 compass directions 45 degrees apart on rings at 4, 7 and 10
        // units. For example, probe 13 points at 5 × 45 = 225 degrees, 4 + 1 × 3 = 7 units out.
        var up = motor.CharacterUp;
        const int attempts = 24;
        for (var step = 0; step < attempts; step++)
        {
            // A retry starts on a different compass angle, so a previous
            // rejection does not repeat in the same spot.
            var probe = (step + firstProbe) % attempts;
            var probeDirection = Quaternion.AngleAxis(probe % 8 * 45f, up)
                * motor.CharacterForward;
            var distance = 4f + probe / 8 * 3f;
            // Only terrain colliders count as buildable ground.
            var rayOrigin = motor.TransientPosition + probeDirection * distance + up * 5f;
            if (!Physics.Raycast(rayOrigin, -up, out hit, 20f)) continue;
            // A hit on any collider whose name lacks the TerrainCollider_ prefix is passed over.
            if (!hit.collider.name.StartsWith("TerrainCollider_", StringComparison.Ordinal))
            {
                continue;
            }
            if (Vector3.Distance(motor.TransientPosition, hit.point) > MaxFixtureReach) continue;
            if (!ClickToBuild.IsInSight(motor.TransientPosition, hit.point, 0.6f)) continue;
            return true;
        }
        // On failure hit is reset, so callers never see the last rejected hit.
        hit = default;
        return false;
    }
    private bool TryFindHarvestTarget(InputClient input)
    {
        // Without the procedural view's vegetation, no target is searched for.
        var view = MapManager.ProceduralView;
        if (view == null || view.Vegetation == null) return false;
        // Only a target the player could harvest now and can see is taken.
        var finderLayers = new[] { VegetationLayer.Trees,
            VegetationLayer.Bushes, VegetationLayer.Rocks, VegetationLayer.Details };
        var position = input.Character.Motor.TransientPosition;
        // The search is 9 metres around the character's world position. Line-of-sight checks start
        // from an eye point 1.6 units up.
        const double HarvestReachMeters = 9;
        var eye = position + FloatingOrigin.Up(position) * 1.6f;
        VegetationInstance instance = default;
        if (!view.Vegetation.FindNearest(FloatingOrigin.ToWorld(position),
            HarvestReachMeters, finderLayers, candidate =>
            {
                var species = view.Vegetation.Catalog[(int)candidate.Species];
                if (unharvestableSpecies.Contains(species.Id)) return false;
                if (!ClickToBuild.CanHarvestNow(species.Layer.ToString(), species.Id)) return false;
                var anchor = FloatingOrigin.ToLocal(candidate.Position);
                var up = FloatingOrigin.Up(anchor);
                var height = Mathf.Max(species.ColliderHeight * candidate.Scale, 0.3f);
                // The aim point is at eye height, clamped to the species' collider height, with a
                // minimum of 0.3. For a 5-unit tree on level ground that is 1.6, and the check
                // then aims 0.2 lower at 1.4.
                var target = anchor + up * Mathf.Clamp(Vector3.Dot(eye - anchor, up), 0.1f, height);
                return ClickToBuild.IsInSight(position,
                    target - up * 0.2f, species.ColliderRadius * candidate.Scale + 1f);
            },
            out harvestCell, out harvestLayer, out instance))
            return false;
        // FindNearest fills the cell and layer; the instance supplies the index and the catalog
        // species ID.
        harvestIndex = instance.Index;
        harvestSpecies = view.Vegetation.Catalog[(int)instance.Species].Id;
        Debug.Log("[ClientAutomation] harvest_target id=" + VegetationId.Format(harvestCell, harvestLayer, harvestIndex) + ";species=" + harvestSpecies);
        return true;
    }
    /// <summary>Same targeting as a harvest, but for a ready fruit.</summary>
    private bool TryFindFruit(Vector3 position)
    {
        // The tree must have the exact automation tree ID, and its instance must be planted.
        if (!ClickToBuild.TryFindPickup(position, out var id, out var species,
                out var instance,
                // exact id: the automation's own tree, not any tree with fruit.
                candidate => candidate == TreeProgressionEvent.PlayerLiveTreeId,
                candidate => candidate.IsPlanted))
            return false;
        fruitTarget = instance;
        // The fruit's ID is parsed into the shared harvest fields that FruitPickup sends.
        if (!VegetationId.TryParse(id, out harvestCell, out harvestLayer, out harvestIndex))
            return false;
        harvestSpecies = species;
        Debug.Log("[ClientAutomation] fruit_target id=" + id + ";species=" + species);
        return true;
    }
    /// <summary>Nothing in range to target: the harvest chain is then unprovable
    /// client-side, but never a false FAIL - and the gap must be loud.</summary>
    private bool SkipHarvest()
    {
        // A procedural map with nothing in reach is reported as no_target; any other map as
        // legacy_terrain.
        var reason = MapManager.IsProcedural ? "no_target" : "legacy_terrain";
        // Every step from the current one through HarvestBooked is marked skipped, which relies on
        // those enum values being consecutive.
        while (step <= Step.HarvestBooked)
        {
            interactionResults.Add(FormattableString.Invariant($"{step}:skipped:{reason}"));
            step++;
        }
        Debug.Log(Tag + $"interaction_skipped harvest;reason={reason}");
        return false;
    }

    /// <summary>True for a vegetation delta carrying a harvested entry.</summary>
    private bool IsHarvestDelta(NetworkPacket packet)
    {
        // Packets of any other type are never harvest deltas.
        if (packet.PacketType != (ushort)PacketType.VegetationDelta) return false;
        var entries = new List<VegetationDeltaCodec.Entry>();
        long sequence = default;
        bool full = default;
        // The sequence and full flags are decoded but ignored; only the entries are used.
        VegetationDeltaCodec.Decode(packet.PacketData,
            out sequence, out full, entries);
        // One Removed entry is enough to count the delta as a harvest.
        return entries.Exists(entry => entry.Delta.State == VegetationDeltaState.Removed);
    }
}
