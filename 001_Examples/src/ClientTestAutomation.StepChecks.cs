/*
 * Decides whether the current step of a scripted client test run has reached its goal, checked in
 * two ways. IsAdminStepComplete is polled against local state such as the character motor, the
 * clock, GoapClientView and NPC lookups, and for some steps it also sends chat commands or server
 * requests as retries. IsExpectedResponse judges each incoming packet. It ends the run through
 * Finish on rejections, schedules retries by resetting stepStartedAt or retryPlaceAt, or returns
 * true when the packet satisfies the step. Both methods read and write the same partial-class
 * fields, so baselines such as teleportsBefore must match the step being checked. Helpers report
 * HUD readiness and measure height above the terrain or water surface.
 */
using System;
using System.Linq;
using forever.Goap.Protocol;
using forever.Networking.Assets;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Networking.Types;
using forever.Terrain;
using forever.Terrain.Unity;
using UnityEngine;

public sealed partial class ClientTestAutomation : MonoBehaviour
{
    /// <summary>
    /// Polled check that returns true once the current step is done. Several cases also act while
    /// they wait: FruitDrop re-sends drops, GoapTalk re-teleports and re-requests talk, and the
    /// player-site steps resend placement or removal. Success for GoapTalk, PlayerBlueprint and
    /// PlayerDeliver comes from IsExpectedResponse, so here those cases only ever return false.
    /// </summary>
    private bool IsAdminStepComplete(InputClient input)
    {
        // The motor position is in floating-origin local space; the world position is what
        // teleportGoal, adminStart and the surface checks are compared against.
        var motorPosition = input.Character.Motor.TransientPosition;
        var worldPosition = FloatingOrigin.ToWorldVector3(motorPosition);

        switch (step)
        {
            // The clock must have advanced at least three in-game hours past timeBefore, less 0.05
            // h of slack. For example, timeBefore 10 needs ElapsedHours of at least 12.95, and
            // only after fast-forwarding has stopped.
            case Step.AdminTime:
                return MapManager.Clock != null
                       && !MapManager.Clock.IsFastForwarding
                       && MapManager.Clock.ElapsedHours >= timeBefore + 3d - 0.05;

            // The angle test compares directions from the world origin, not distances, so any
            // height along the goal direction passes. On procedural maps the player must also
            // stand within 3 units of the surface.
            case Step.AdminTeleport:
                return input.Teleports > teleportsBefore
                       && Vector3.Angle(worldPosition, teleportGoal) < 0.5F
                       && input.Character.Motor.GroundingStatus.IsStableOnGround
                       && (!MapManager.IsProcedural || Mathf.Abs(SurfaceOffset(worldPosition)) < 3F);

            // Needs at least two teleports past the baseline. On non-procedural maps SurfaceOffset
            // returns a magnitude, which is never negative, so the -1 bound always holds there.
            case Step.FallGuard:
                return input.Teleports >= teleportsBefore + 2
                       && SurfaceOffset(worldPosition) > -1F
                       && input.Character.Motor.GroundingStatus.IsStableOnGround;

            case Step.AdminReturn:
                return input.Teleports > teleportsBefore
                       && Vector3.Distance(worldPosition, adminStart) < 3F
                       && input.Character.Motor.GroundingStatus.IsStableOnGround;

            // Done as soon as a fruit is found near the local position. Otherwise drop n is sent
            // once more than n × 3.5 s have passed since the step started: at once, then after
            // 3.5, 7 and 10.5 s. No drops are sent here once fruitDrops reaches 4, which includes
            // drops counted by IsExpectedResponse.
            case Step.FruitDrop:
                if (TryFindFruit(motorPosition))
                {
                    return true;
                }

                if (fruitDrops < 4
                    && Time.realtimeSinceStartup - stepStartedAt > fruitDrops * 3.5F)
                {
                    fruitDrops++;
                    SendAutomationChat(playerName + ": /fruit 3");
                }

                return false;

            // Waits until the GOAP view has at least one settlement, at least one building and a
            // dashboard.
            case Step.GoapView:
                return GoapClientView.Settlements.Count > 0
                       && GoapClientView.BuildingCount > 0
                       && GoapClientView.Dashboard != null;

            case Step.GoapTeleportCity:
                // Acts only after a new teleport has landed on stable ground and a dashboard
                // exists.
                if (!(input.Teleports > teleportsBefore
                      && input.Character.Motor.GroundingStatus.IsStableOnGround)
                    || GoapClientView.Dashboard == null)
                {
                    return false;
                }

                // Takes the first dashboard agent whose name resolves to an NPC id near the player
                // and whose id parses as a Guid.
                foreach (var agent in GoapClientView.Dashboard.Agents)
                {
                    if (!NetEntityUpdateHandler.TryFindNpcId(agent.Name, input.Character.Motor.TransientPosition,
                        out var candidateId) || !Guid.TryParse(candidateId, out var npcGuid))
                    {
                        continue;
                    }

                    goapNpc = agent.Name;
                    // The "D" format (lowercase, hyphenated) is the form that the inspect
                    // comparison and the /tp npc command later use.
                    goapNpcId = npcGuid.ToString("D");
                    return true;
                }

                return false;

            case Step.GoapTeleportNpc:
                // Both positions are local, and the squared distance is compared with 900, meaning
                // within 30 units, which avoids a square root.
                return input.Teleports > teleportsBefore
                       && input.Character.Motor.GroundingStatus.IsStableOnGround
                       && NetEntityUpdateHandler.TryGetNpcPosition(goapNpcId, out var npcPosition)
                       && (npcPosition - input.Character.Motor.TransientPosition).sqrMagnitude < 30F * 30F;

            case Step.GoapInspect:
                var inspect = GoapClientView.Inspect;
                // Inspect data must have arrived after the request; otherwise an older reply would
                // be judged.
                if (inspect == null || GoapClientView.InspectReceivedAt <= inspectRequestedAt)
                {
                    return false;
                }

                // The counts are stored even when the NPC turns out not to be a resident.
                inspectResidents = inspect.Residents.Count;
                inspectBuildings = inspect.Buildings.Count;
                // The ids are compared in the same "D" form stored for goapNpcId.
                return inspect.Residents.Any(r => r.Id.ToString("D") == goapNpcId);

            case Step.GoapTalk:
                // Works in three phases. A "too far" reply sets talkRetryRequested, which triggers
                // a teleport to the NPC. While that teleport is pending, a talk request is sent
                // once it lands. Otherwise the request is resent every 5 s until three attempts
                // have been made in total.
                if (talkRetryRequested)
                {
                    talkRetryRequested = false;
                    talkTeleportPending = true;
                    // Resets the baseline so that the pending branch can detect the new teleport.
                    teleportsBefore = input.Teleports;
                    stepStartedAt = Time.realtimeSinceStartup;
                    SendAutomationChat(playerName + ": /tp npc " + goapNpcId);
                }
                else if (talkTeleportPending)
                {
                    if (input.Teleports > teleportsBefore
                        && input.Character.Motor.GroundingStatus.IsStableOnGround
                        && NetEntityUpdateHandler.TryGetNpcPosition(goapNpcId, out _))
                    {
                        talkTeleportPending = false;
                        talkAttempts++;
                        stepStartedAt = Time.realtimeSinceStartup;
                        // Starts the resend timer at this request, so the first resend comes 5 s
                        // after it.
                        talkSentAt = stepStartedAt;
                        GameClient.RequestNpcTalk(goapNpcId);
                    }
                }
                else if (talkAttempts < 3
                         && Time.realtimeSinceStartup - talkSentAt > 5F
                         && NetEntityUpdateHandler.TryGetNpcPosition(goapNpcId, out _))
                {
                    talkAttempts++;
                    talkSentAt = Time.realtimeSinceStartup;
                    Debug.Log(Tag + string.Format("npc_talk_resend attempt={0}", talkAttempts));
                    GameClient.RequestNpcTalk(goapNpcId);
                }

                return false;

            case Step.PlayerBlueprint:
                // Stale sites are removed one per 1.2 s. A retryPlaceAt of -1 counts as already
                // due, so cleanup starts at once. When the queue is empty, cleanup ends and
                // placement is requested.
                if (cleaningSites && Time.realtimeSinceStartup >= retryPlaceAt)
                {
                    stepStartedAt = Time.realtimeSinceStartup;
                    if (staleSites.Count > 0)
                    {
                        var staleId = staleSites.Dequeue();
                        Debug.Log(Tag + string.Format("player_site_cleanup remove={0}", staleId));
                        // GOAP buildings are addressed as world entities through the "goap:"
                        // prefix, which PlayerSiteRemove uses as well.
                        GameClient.RequestDestroyWorldEntity("goap:" + staleId);
                        retryPlaceAt = Time.realtimeSinceStartup + 1.2F;
                        return false;
                    }

                    cleaningSites = false;
                    retryPlaceAt = -1F;
                    RequestPlayerSite(input);
                    return false;
                }

                // A positive retryPlaceAt marks a retry scheduled by IsExpectedResponse; -1 means
                // none is pending.
                if (retryPlaceAt > 0F && Time.realtimeSinceStartup >= retryPlaceAt)
                {
                    retryPlaceAt = -1F;
                    stepStartedAt = Time.realtimeSinceStartup;
                    RequestPlayerSite(input);
                }

                return false;

            case Step.PlayerDeliver:
                // The conditions are evaluated left to right, so siteObject is set before the
                // delivery call uses it. The call takes deliverSent by ref, and IsExpectedResponse
                // clears it on a rate limit so that one more delivery can follow.
                if (!deliverSent
                    && Time.realtimeSinceStartup >= retryPlaceAt
                    && GoapClientView.TryGetBuilding(playerSiteId, out var siteObject)
                    && TrySendAutomationSiteDelivery(
                        siteObject.GetComponent<GoapBuildingTarget>(),
                        playerSiteId,
                        playerSiteWorksite,
                        ref deliverSent))
                {
                    Debug.Log(Tag + string.Format("player_site_deliver site={0};worksite={1}",
                        playerSiteId, playerSiteWorksite));
                }

                return false;

            case Step.PlayerSiteRemove:
                // The destroy request is resent only when a reply has scheduled a retry. The step
                // completes when the building disappears from the GOAP view, not on any reply.
                if (retryPlaceAt > 0F && Time.realtimeSinceStartup >= retryPlaceAt)
                {
                    retryPlaceAt = -1F;
                    GameClient.RequestDestroyWorldEntity("goap:" + playerSiteId);
                }

                return !GoapClientView.TryGetBuilding(playerSiteId, out _);
            case Step.AdminTeleportPlayer:
                // Besides the new teleport, the target player must be visible within 6 units and
                // at least 2 s must have passed since the step began.
                return input.Teleports > teleportsBefore
                       && RemotePlayerVisible(teleportToPlayer, 6F, input)
                       && Time.realtimeSinceStartup - stepStartedAt > 2F;

            default:
                return false;
        }
    }

    /// <summary>
    /// Accepts the unknown-command reply both as plain German text and as the keyed form
    /// command_unknown.
    /// </summary>
    private static bool IsUnknownCommand(string reply)
    {
        return reply.Contains("Unbekannter Befehl")
               || (ServerReplyKeys.TryParse(reply, out var key, out _)
                   && key == "command_unknown");
    }

    /// <summary>
    /// Judges one incoming packet for the current step. False means keep waiting, unless Finish was
    /// called or the step was changed here. The order of checks is: the fruit out-of-sight case,
    /// interaction rejections, system chat replies for steps from AdminTime on, and finally
    /// per-step packet matching.
    /// </summary>
    private bool IsExpectedResponse(NetworkPacket packet)
    {
        // A fruit pickup refused as out of sight does not end the run while fewer than 7 drops
        // have been made. The fruit is remembered as rejected, a drop is counted, and the step
        // goes back to FruitDrop.
        if (step == Step.FruitPickup
            && packet.PacketType == (int)PacketType.ChatMessage
            && fruitTarget.HasValue
            && fruitDrops < 7
            && UnitySerializer.ToSString(packet.PacketData).StartsWith(BuildRejectPrefix)
            && UnitySerializer.ToSString(packet.PacketData).Contains("nicht im Blickfeld"))
        {
            rejectedFruit.Add(fruitTarget.Value);
            Debug.Log(Tag + string.Format("fruit_out_of_sight index={0}; dropping again",
                fruitTarget.Value.Index));
            fruitDrops++;

            step = Step.FruitDrop;
            stepStartedAt = -1F;
            return false;
        }

        // A rejection of a build, destroy, harvest or fruit pickup fails the run. The exception is
        // a build refused as too far away.
        if ((step == Step.Build || step == Step.Destroy || step == Step.Harvest
                                || step == Step.FruitPickup)
            && packet.PacketType == (int)PacketType.ChatMessage
            && UnitySerializer.ToSString(packet.PacketData).StartsWith(BuildRejectPrefix))
        {
            if (step == Step.Build
                && UnitySerializer.ToSString(packet.PacketData).Contains("zu weit entfernt")
                && buildRetries++ < 4)
            {
                Debug.Log(Tag + string.Format("build_retry attempt={0};text={1}",
                    buildRetries, UnitySerializer.ToSString(packet.PacketData)));
                stepStartedAt = -1F;
                stepRetryNotBefore = Time.realtimeSinceStartup + 1.5F;
                return false;
            }

            Finish(false, string.Format("Interaction {0}: rejected by the server: {1}", step,
                UnitySerializer.ToSString(packet.PacketData)));
            return false;
        }

        // Relies on enum order: every step from AdminTime on is an admin, GOAP or player step.
        // Chat that is not an automation system reply is ignored.
        if (step >= Step.AdminTime && packet.PacketType == (int)PacketType.ChatMessage)
        {
            var reply = UnitySerializer.ToSString(packet.PacketData);
            if (!IsAutomationSystemReply(reply))
            {
                return false;
            }

            if (reply.StartsWith(ServerReplyPrefix))
            {
                Debug.Log(Tag + string.Format("admin_reply step={0};text={1}", step, reply));
            }

            // An exact rate_limited reply is retried up to five times outside the player-site
            // steps, which handle rate limits below with retryPlaceAt. The counter is not reset
            // here.
            if (reply == "rate_limited" && (step < Step.PlayerBlueprint || step > Step.PlayerSiteRemove)
                && adminRateRetries++ < 5)
            {
                Debug.Log(Tag + string.Format("admin_rate_limited step={0};retry={1}", step, adminRateRetries));
                stepStartedAt = -1F;
                stepRetryNotBefore = Time.realtimeSinceStartup + 1.2F;
                return false;
            }

            // replyKey stays empty for plain-text replies, so the key comparisons below then fail.
            var replyKey = ServerReplyKeys.TryParse(reply, out var key, out _) ? key : "";
            if (IsUnknownCommand(reply)
                || reply.Contains("nicht gefunden")
                || reply.StartsWith("[Server] Fehler")
                || replyKey == "npc_not_found"
                || replyKey == "npc_teleport_failed")
            {
                Finish(false, string.Format("Interaction {0}: {1}", step, reply));
                return false;
            }

            if (step == Step.GoapStatus
                && (reply.StartsWith("[Server] GOAP-Agenten sind nicht aktiv")
                    || replyKey == "goap_inactive"))
            {
                Finish(false, string.Format("Interaction {0}: {1}", step, reply));
                return false;
            }

            // GoapStatus succeeds on either the plain-text status line or the goap_status key; the
            // inactive reply above has already failed the run.
            if (step == Step.GoapStatus && (reply.StartsWith("[Server] GOAP ") || replyKey == "goap_status"))
            {
                return true;
            }

            // WaterInfo passes only if the reply reports land at the spawn. Any other water reply,
            // or a water-map reply, fails the run.
            if (step == Step.WaterInfo && reply.StartsWith("[Server] water: "))
            {
                Debug.Log("[ClientAutomation] water_info text=" + reply);
                if (reply.StartsWith("[Server] water: land"))
                {
                    return true;
                }

                Finish(false, string.Format(
                    "Interaction {0}: spawn is not on land: {1}", step, reply));
                return false;
            }

            if (step == Step.WaterInfo && reply.StartsWith("[Server] Gewässerkarte"))
            {
                Finish(false, string.Format("Interaction {0}: {1}", step, reply));
                return false;
            }

            // Keyed NPC speech counts as success unless its rule placeholder is too_far. Plain
            // text counts only if it contains the greeting phrase.
            if (step == Step.GoapTalk && reply.StartsWith("[" + goapNpc + "] "))
            {
                Debug.Log("[ClientAutomation] npc_talk text=" + reply);

                var requestState = NpcSpeechKeys.TryParse(reply, out _, out var requestPlaceholders)
                    ? requestPlaceholders["rule"]
                    : "";

                if (!NpcSpeechKeys.TryParse(reply, out _, out _))
                {
                    if (reply.Contains("Hallo, mein Name ist"))
                    {
                        npcTalkReply = reply;
                        return true;
                    }
                }
                else if (requestState != "too_far")
                {
                    npcTalkReply = reply;
                    return true;
                }

                // A too-far answer asks IsAdminStepComplete to re-teleport, but only while fewer
                // than three attempts have been made and no teleport is pending; anything else
                // fails the run.
                if ((NpcSpeechKeys.TryParse(reply, out _, out _) ? requestState == "too_far" : reply.Contains("zu weit entfernt"))
                    && talkAttempts < 3 && !talkTeleportPending)
                {
                    Debug.Log(Tag + string.Format("npc_talk_retry attempt={0}", talkAttempts));
                    talkRetryRequested = true;
                    return false;
                }

                Finish(false, string.Format("Interaction {0}: {1}", step, reply));
                return false;
            }

            // During cleanup, replies belong to the stale-site removals, so they are only logged
            // and never judged.
            if (step == Step.PlayerBlueprint && cleaningSites)
            {
                Debug.Log("[ClientAutomation] player_site_cleanup_reply text=" + reply);
                return false;
            }

            // A reply counts as keyed when its first space-separated token has only lowercase
            // letters or underscores. For example, "site_placed 42" gives "site_placed". Digits
            // make char.IsLower false, so a token containing them is not a key.
            var keyPrefix = reply.Split(' ')[0];
            var isPlacementKeyReply = step >= Step.PlayerBlueprint && step <= Step.PlayerSiteRemove
                                      && keyPrefix.Length > 0 && keyPrefix.All(ch => char.IsLower(ch) || ch == '_');

            if (isPlacementKeyReply)
            {
                Debug.Log(Tag + string.Format("player_site_reply step={0};key={1}", step, reply));
                if (step == Step.PlayerBlueprint && keyPrefix == "site_placed")
                {
                    // The placed site's id goes into playerSiteId for the delivery and removal
                    // steps. A reply that cannot be parsed fails the run.
                    if (!TryAutomationPlacedSite(reply, out playerSiteId))
                    {
                        Finish(false, "Interaction PlayerBlueprint: invalid placement acknowledgement: " + reply);
                        return false;
                    }

                    return true;
                }

                if (keyPrefix == "rate_limited")
                {
                    // A rate-limited placement attempt does not count: wait and try again.
                    if (step == Step.PlayerBlueprint)
                    {
                        placeAttempts--;
                    }
                    else if (step == Step.PlayerDeliver)
                    {
                        deliverSent = false;
                    }

                    // For PlayerSiteRemove only this delay is set, which makes IsAdminStepComplete
                    // resend the destroy request.
                    retryPlaceAt = Time.realtimeSinceStartup + 1.2F;
                    return false;
                }

                // These three refusals are retried after 1.2 s while placeAttempts is under 6;
                // after that they fall through to Finish.
                if (step == Step.PlayerBlueprint
                    && (keyPrefix == "occupied"
                        || keyPrefix == "site_invalid"
                        || keyPrefix == "out_of_range")
                    && placeAttempts < 6)
                {
                    retryPlaceAt = Time.realtimeSinceStartup + 1.2F;
                    return false;
                }

                // Delivery counts as done only if a delivery was actually sent, whether or not
                // anything was carried.
                if (step == Step.PlayerDeliver
                    && deliverSent
                    && (keyPrefix == "ok" || keyPrefix == "nothing_to_deliver"))
                {
                    playerSiteReply = reply;
                    return true;
                }

                // An acknowledged removal is not yet success; IsAdminStepComplete waits for the
                // building to vanish.
                if (step == Step.PlayerSiteRemove && keyPrefix == "ok")
                {
                    return false;
                }

                Finish(false, string.Format("Interaction {0}: {1}", step, reply));
                return false;
            }

            // Plain-text replies that start with BuildReplyPrefix get the same treatment as the
            // keyed replies above.
            if (step >= Step.PlayerBlueprint && step <= Step.PlayerSiteRemove && reply.StartsWith(BuildReplyPrefix))
            {
                Debug.Log(Tag + string.Format("player_site_reply step={0};text={1}", step, reply));
                if (step == Step.PlayerBlueprint && reply.Contains("platziert"))
                {
                    return true;
                }

                // The else branch covers every step in the range other than PlayerBlueprint and
                // PlayerSiteRemove; it re-arms the delivery.
                if (reply.Contains("kurz warten") && step != Step.PlayerSiteRemove)
                {
                    if (step == Step.PlayerBlueprint)
                    {
                        placeAttempts--;
                    }
                    else
                    {
                        deliverSent = false;
                    }

                    retryPlaceAt = Time.realtimeSinceStartup + 1.2F;
                    return false;
                }

                if (step == Step.PlayerBlueprint
                    && reply.Contains("kein Platz")
                    && placeAttempts < 6)
                {
                    retryPlaceAt = Time.realtimeSinceStartup + 1.2F;
                    return false;
                }

                if (step == Step.PlayerDeliver
                    && (reply.Contains("Geliefert") || reply.Contains("nichts dabei")))
                {
                    playerSiteReply = reply;
                    return true;
                }

                // During removal, any reply that is neither a rejection nor a permission refusal
                // is ignored.
                if (step == Step.PlayerSiteRemove
                    && !reply.StartsWith(BuildRejectPrefix)
                    && !reply.Contains("Keine Berechtigung"))
                {
                    return false;
                }

                // A removal refused as out of sight is recorded as skipped, and step++ moves on to
                // the next step in enum order.
                if (step == Step.PlayerSiteRemove && reply.Contains("nicht im Blickfeld"))
                {
                    interactionResults.Add(string.Format("{0}:skipped:no_line_of_sight", step));
                    step++;
                    stepStartedAt = -1F;
                    return false;
                }

                Finish(false, string.Format("Interaction {0}: {1}", step, reply));
                return false;
            }

            // Other system replies stop here, except for FruitBooked, which falls through to the
            // harvest-booking match below.
            if (step != Step.FruitBooked)
            {
                return false;
            }
        }

        // Steps before AdminTime reach this switch for every packet. Later steps reach it only
        // with non-chat packets, apart from FruitBooked.
        switch (step)
        {
            case Step.Chat:
                return packet.PacketType == (int)PacketType.ChatMessage
                       && UnitySerializer.ToSString(packet.PacketData) == chatToken;

            case Step.BuildableAssets:
                // Type 18 is the buildables metadata packet.
                if (packet.PacketType != (int)PacketType.ItemMetadata)
                {
                    return false;
                }

                // Metadata may span several packets. Accept is given the current UTC time with
                // each one.
                var buildableResult = automationBuildables.Accept(packet.PacketData, DateTime.UtcNow);
                if (buildableResult.Status == ItemAssetMetadataStatus.Failed)
                {
                    Finish(false, "Buildable metadata: " + buildableResult.Reason);
                    return false;
                }

                // Any status other than Complete or Failed keeps the step waiting for further
                // metadata packets.
                if (buildableResult.Status != ItemAssetMetadataStatus.Complete)
                {
                    return false;
                }

                var buildableAssets = buildableResult.Assets;
                // Picks the first buildable asset whose lowercase name is already in the memory
                // asset cache. Build later compares spawned names against this lowercase value
                // exactly.
                foreach (var asset in buildableAssets.Assets)
                {
                    if (AssetCache.Memory.ContainsKey(asset.Name.ToLower()))
                    {
                        buildAsset = asset.Name.ToLower();
                        return true;
                    }
                }

                Finish(false, string.Format("Interaction BuildableAssets: none of {0} buildable assets is in the asset cache.",
                    buildableAssets.Assets.Count));
                return false;

            case Step.Inventory:
                return packet.PacketType == (int)PacketType.INVENTORY_ITEMS;

            case Step.BuildRejected:
                // This step expects a rejection; a spawn means the server built out of reach, so
                // the run fails.
                if (packet.PacketType == (int)PacketType.SPAWN_OBJECT)
                {
                    Finish(false, "Interaction BuildRejected: the server built an object out of reach.");
                    return false;
                }

                return packet.PacketType == (int)PacketType.ChatMessage
                       && UnitySerializer.ToSString(packet.PacketData).StartsWith(BuildRejectPrefix);

            case Step.Build:
                if (packet.PacketType != (int)PacketType.SPAWN_OBJECT)
                {
                    return false;
                }

                var spawnData = UnitySerializer.Deserialize<SpawnObjectData>(packet.PacketData);
                var spawnWorldPosition = new Vector3(
                    spawnData.NetEntityData.positionX,
                    spawnData.NetEntityData.positionY,
                    spawnData.NetEntityData.positionZ);
                // Only a spawn of the chosen asset within 0.1 units of buildPoint counts; other
                // spawns are ignored.
                if (spawnData.AssetName != buildAsset || Vector3.Distance(spawnWorldPosition, buildPoint) > 0.1F)
                {
                    return false;
                }

                // Guid.Parse throws on a malformed id. The stored id is what the Destroy step
                // waits to see despawned.
                builtEntityId = Guid.Parse(spawnData.WorldEntityId);
                return true;

            // No packet satisfies this step.
            case Step.BuildVisible:
                break;

            case Step.DestroyRejected:
                // This step expects a rejection. A despawn means the server acted on an unknown
                // id, so the run fails.
                if (packet.PacketType == (int)PacketType.DE_SPAWN_OBJECT)
                {
                    Finish(false, "Interaction DestroyRejected: the server despawned an object for an unknown id.");
                    return false;
                }

                return packet.PacketType == (int)PacketType.ChatMessage
                       && UnitySerializer.ToSString(packet.PacketData).StartsWith(BuildRejectPrefix);

            case Step.Destroy:
                // Only the despawn of the entity built in the Build step counts.
                return packet.PacketType == (int)PacketType.DE_SPAWN_OBJECT
                       && UnitySerializer.Deserialize<Guid>(packet.PacketData) == builtEntityId;

            case Step.HarvestRejected:
                return packet.PacketType == (int)PacketType.ChatMessage
                       && UnitySerializer.ToSString(packet.PacketData).StartsWith(BuildRejectPrefix);

            case Step.Harvest:
                return IsHarvestDelta(packet);

            case Step.HarvestBooked:
            // Among chat messages with the harvest prefix, a refusal fails the run and any other
            // message counts as the booking.
            case Step.FruitBooked:
                if (packet.PacketType != (int)PacketType.ChatMessage)
                {
                    return false;
                }

                var harvestReply = UnitySerializer.ToSString(packet.PacketData);
                if (!harvestReply.StartsWith(HarvestPrefix))
                {
                    return false;
                }

                if (harvestReply.StartsWith("[Ernte] Abgelehnt"))
                {
                    Finish(false, string.Format("Interaction {0}: Business Central refused the harvest: {1}", step, harvestReply));
                    return false;
                }

                Debug.Log("[ClientAutomation] harvest_booked species=" + harvestSpecies + ";message=" + harvestReply);
                return true;

            // These steps never complete from a packet; IsAdminStepComplete decides them.
            case Step.AdminTime:
            case Step.AdminTeleport:
            case Step.FallGuard:
            case Step.AdminReturn:
            case Step.WaterInfo:
            case Step.FruitDrop:
                break;

            case Step.FruitPickup:
                return IsHarvestDelta(packet);
        }

        return false;
    }

    /// <summary>
    /// Searches the scene on every access and yields null when no map exists or it is hidden.
    /// </summary>
    private static WorldMap WorldMapOpen
    {
        get
        {
            var map = FindObjectOfType<WorldMap>();
            return map != null && map.Visible ? map : null;
        }
    }

    /// <summary>
    /// Checks the conditions in order and reports only the first one that fails; an empty problem
    /// string means ready. On procedural maps, HUD text containing "Biom: –" also counts as
    /// incomplete.
    /// </summary>
    private static bool HudReady(out string problem)
    {
        var hud = FindObjectOfType<WorldHud>();
        var minimap = FindObjectOfType<Minimap>();

        problem = hud == null
            ? "No WorldHud on the local player."
            : string.IsNullOrEmpty(hud.Text)
              || MapManager.IsProcedural && hud.Text.Contains("Biom: –")
                ? "HUD text incomplete: '" + hud.Text + "'."
                : minimap == null
                    ? "No Minimap on the local player."
                    : !minimap.HasGroundTexture
                        ? "Minimap ground texture not built."
                        : MapManager.IsProcedural && !minimap.IsProceduralGround
                            ? "Minimap shows no procedural ground colours."
                            : "";

        return problem.Length == 0;
    }

    /// <summary>
    /// Null when no procedural view is loaded.
    /// </summary>
    private static TerrainColliderSet TerrainColliders =>
        MapManager.ProceduralView != null ? MapManager.ProceduralView.Colliders : null;

    /// <summary>
    /// Signed height above the surface along the radius; positive means above. On non-procedural
    /// maps it returns the distance from the origin.
    /// </summary>
    private static float SurfaceOffset(Vector3 position)
    {
        if (!MapManager.IsProcedural)
        {
            return position.magnitude;
        }

        var terrain = MapManager.Terrain;
        var unit = new Vec3d(position.x, position.y, position.z);
        // For example, suppose SurfaceRadius gives 995, the ground under the player lies below a
        // water level of 2, and the radius is 1000. The surface is then max(995, 1002) = 1002, so
        // a magnitude of 1003 gives an offset of about 1.
        var surface = terrain.SurfaceRadius(unit);
        // Beside a standing body of water the surface underfoot is the water,
        // not the heightmap below it.
        if (terrain.Hydrology != null && unit.Length > 1d)
        {
            var levelUnderfoot = StandingWater.WaterLevelAt(terrain, unit.Normalized());
            if (terrain.Height(unit.Normalized()) < levelUnderfoot)
            {
                surface = Math.Max(surface, terrain.Radius + levelUnderfoot);
            }
        }
        return position.magnitude - (float)surface;
    }

    /// <summary>
    /// npcRate reports its rate as a non-float value; this converts it to float.
    /// </summary>
    private float NpcUpdatesPerSecond => (float)npcRate.PerSecond;
}
