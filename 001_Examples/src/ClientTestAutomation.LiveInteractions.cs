/*
 * Runs the live-state stages of the client automation, one stage at a time. Each frame,
 * UpdateLiveInteractions starts a stage if none is running and feeds queued server packets to the
 * current liveReceive handler. It then checks the current livePoll condition and enforces the
 * stage deadline. Equipment requests are matched to their responses by a fresh request id. Two
 * seek helpers steer the character, by setting liveSeekForward and liveSeekRotation, toward
 * harvestable vegetation or toward free ground to build on.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Assembly = System.Reflection.Assembly;
using NetworkPacket = forever.Networking.NetworkPacket.NetworkPacket;
using PacketType = forever.Networking.NetworkPacket.PacketType;
using UnityEngine;

public sealed partial class ClientTestAutomation : MonoBehaviour
{
    /// <summary>
    /// Adds up the quantities of every entry with this key across all containers with the given
    /// role in the last accepted equipment response, and returns 0 before any response has arrived.
    /// For example, two backpack containers holding 3 and 2 of the key give 5.
    /// </summary>
    private int LiveQuantity(string key, string role = "backpack")
    {
        var identity = liveInventory;
        return identity == null
            ? 0
            : identity.Containers
                .Where(c => c.Role == role)
                .SelectMany(c => c.Entries)
                .Where(e => e.ItemKey == key)
                .Sum(e => e.Quantity);
    }

    /// <summary>
    /// Unlike LiveQuantity, this throws if liveInventory is null, if zero or several containers
    /// have the role, or if no entry with this key has a positive quantity.
    /// </summary>
    private forever.Networking.Equipment.EquipmentEntry LiveEntry(
        string key, string role = "backpack")
    {
        return liveInventory.Containers.Single(
            c => c.Role == role).Entries.First(e => e.ItemKey == key && e.Quantity > 0);
    }

    private void LiveEquipment(
        forever.Networking.Equipment.EquipmentRequest request,
        Action<forever.Networking.Equipment.EquipmentResponse, InputClient> verify = null)
    {
        // The same new Guid is stamped on the request and remembered, so replies to earlier
        // requests fail the id check in the handler and are ignored.
        liveRequest = request.Id = Guid.NewGuid();
        liveReceive = (packet, input) =>
        {
            if (packet.PacketType != (int)forever.Networking.NetworkPacket.PacketType.EquipmentResponse)
                return;
            var response = forever.Networking.Equipment.EquipmentResponse.Decode(packet.PacketData);
            // A "confirmation_pending" reason marks an interim reply, so the handler keeps waiting
            // for the final one.
            if (response.Id != liveRequest ||
                response.Reason == "confirmation_pending")
                return;
            if (!response.Success)
            {
                Finish(false, "Live-State equipment " + request.Action + ": " +
                    response.Reason, input);
                return;
            }
            // The inventory is stored before verify runs, so verify and any later LiveQuantity or
            // LiveEntry call see the confirmed state.
            liveInventory = response;
            verify?.Invoke(response, input);
            // verify may itself end the run through Finish, so the stage only advances if the run
            // is still going.
            if (!finished) LiveAdvance();
        };
        LiveSend(
            forever.Networking.NetworkPacket.PacketType.EquipmentRequest,
            request.Encode());
    }

    private void UpdateLiveInteractions(InputClient input)
    {
        // The buildable metadata timeout is checked only while the first stage (liveStage 0) is
        // running.
        var buildableTimeout = liveStage == 0
            ? automationBuildables.CheckTimeout(DateTime.UtcNow)
            : null;
        if (buildableTimeout != null)
        {
            Finish(false, "Buildable metadata: " + buildableTimeout.Reason, input);
            return;
        }
        if (Time.realtimeSinceStartup < liveNext) return;
        if (!liveStarted)
        {
            NetworkPacket packet;
            // Discards packets queued before the stage starts, so stale replies never reach the
            // new stage's handler.
            while (observedPackets.TryDequeue(out packet))
            {
            }
            liveStarted = true;
            // Each stage normally gets 90 seconds; SeekLiveGround extends this to 300 while the
            // character walks.
            liveDeadline = Time.realtimeSinceStartup + 90f;
            try
            {
                StartLiveStage(input);
            }
            catch (Exception exception)
            {
                Finish(false, "Live-State fixture invalid: " + exception.GetType().Name +
                    ": " + exception.Message, input);
            }
        }
        if (finished || !liveStarted) return;
        NetworkPacket response;
        while (observedPackets.TryDequeue(out response))
        {
            try
            {
                // If a handler throws, the run ends with a "response invalid" failure instead of
                // the exception escaping Update.
                liveReceive?.Invoke(response, input);
            }
            catch (Exception exception)
            {
                Finish(false, "Live-State response invalid: " + exception.GetType().Name +
                    ": " + exception.Message, input);
            }
            // Stops draining once the run is finished or the stage was reset. Any remaining
            // packets stay queued, and a restarted stage discards them in the loop above.
            if (finished || !liveStarted) return;
        }
        // The seek polls in this file always return false. They only steer the character, end the
        // run, or reset the stage, and never advance it.
        if (livePoll != null && livePoll(input))
        {
            LiveAdvance();
        }
        else if (Time.realtimeSinceStartup > liveDeadline)
        {
            // For the building_place stage, the timeout message also lists the placement id, the
            // worksite, and the id:worksite pairs of up to eight visible building targets.
            Finish(
                false,
                "Live-State stage " + LiveStageName +
                    " timed out (no authoritative confirmation)." +
                    (LiveStageName == "building_place"
                        ? " PlacementId=" + liveSite + ";worksite=" + liveBlueprint.WorksiteId +
                            ";visibleSites=" + string.Join(",",
                                UnityEngine.Object.FindObjectsOfType<GoapBuildingTarget>()
                                    .Take(8)
                                    .Select(b => b.Id + ":" + b.WorksiteId))
                        : ""),
                input);
        }
    }

    private void BeginLiveHarvest()
    {
        // The destroy request uses the cell, layer and index fields set earlier, and its reply is
        // handled by ReceiveLiveHarvest.
        liveReceive = ReceiveLiveHarvest;
        GameClient.RequestDestroyWorldEntity(forever.Terrain.VegetationId.Format(
            harvestCell, harvestLayer, harvestIndex));
    }

    /// <summary>
    /// Serves as a poll that always returns false. Once a target is in reach, it clears the seek
    /// state and sends the harvest request.
    /// </summary>
    private bool SeekLiveHarvest(InputClient input)
    {
        if (TryFindHarvestTarget(input))
        {
            liveSeeking = false;
            liveSeekForward = 0f;
            livePoll = null;
            BeginLiveHarvest();
            return false;
        }
        var vegetation = MapManager.ProceduralView?.Vegetation;
        // Forward movement is reset on every call and only set again when a candidate is found, so
        // the character stops if nothing is left.
        liveSeekForward = 0f;
        if (vegetation == null) return false;
        var origin = input.Character.Motor.TransientPosition;
        var layers = new[]
        {
            forever.Terrain.VegetationLayer.Trees,
            forever.Terrain.VegetationLayer.Bushes,
            forever.Terrain.VegetationLayer.Rocks,
            forever.Terrain.VegetationLayer.Details,
        };
        forever.Terrain.VegetationInstance instance = default;
        // Looks within 100.0 of the character for the nearest tree, bush, rock or detail whose
        // species is not in unharvestableSpecies and that ClickToBuild allows to be harvested now.
        if (!vegetation.FindNearest(
                forever.Terrain.Unity.FloatingOrigin.ToWorld(origin),
                100.0,
                layers,
                candidate =>
                    !unharvestableSpecies.Contains(
                        vegetation.Catalog[(int)candidate.Species].Id) &&
                    ClickToBuild.CanHarvestNow(
                        vegetation.Catalog[(int)candidate.Species].Layer.ToString(),
                        vegetation.Catalog[(int)candidate.Species].Id),
                out harvestCell, out harvestLayer, out instance))
            return false;
        var up = forever.Terrain.Unity.FloatingOrigin.Up(origin);
        var horizontal = Vector3.ProjectOnPlane(
            forever.Terrain.Unity.FloatingOrigin.ToLocal(instance.Position) - origin, up);
        // The character walks at 0.6 only while more than 2 units away on the horizontal plane;
        // closer than that, it only turns.
        liveSeekForward = horizontal.magnitude > 2f ? 0.6f : 0f;
        // This guard avoids calling LookRotation with a near-zero direction.
        if (horizontal.sqrMagnitude > 0.001f)
            liveSeekRotation = Quaternion.LookRotation(horizontal, up);
        return false;
    }

    private void SeekLiveGround(InputClient input)
    {
        var origin = input.Character.Motor.TransientPosition;
        var fallback = FindNearestDryLand(forever.Terrain.Unity.FloatingOrigin.ToWorldVector3(origin));
        // Falls back to moveStart when no dry land is found, and throws if neither exists.
        var target = fallback ?? moveStart;
        if (target == null)
            throw new InvalidOperationException(
                "No free ground in reach and no dry land nearby.");
        Debug.Log("[ClientAutomation] live_state_seek_ground stage=" +
            LiveStageName + " target=" + target.Value);
        liveSeeking = true;
        liveDeadline = Time.realtimeSinceStartup + 300f;
        liveSeekRotation = input.Character.Motor.TransientRotation;
        livePoll = current =>
        {
            RaycastHit confirmation;
            // When free ground is found, liveStarted is cleared, so the next update reruns
            // StartLiveStage from the new position.
            if (TryFindFreeBuildPoint(current.Character.Motor, out confirmation))
            {
                liveSeeking = false;
                liveSeekForward = 0f;
                livePoll = null;
                liveStarted = false;
                return false;
            }
            var position = current.Character.Motor.TransientPosition;
            var up = forever.Terrain.Unity.FloatingOrigin.Up(position);
            var horizontal = Vector3.ProjectOnPlane(
                forever.Terrain.Unity.FloatingOrigin.ToLocal(target.Value) - position, up);
            // Within 1.5 units of the target on the horizontal plane.
            if (horizontal.magnitude < 1.5f)
            {
                // On the target without free ground: the proof cannot place
                // anything here, so stop instead of circling the point.
                Finish(false,
                    "Live-State fixture invalid: no free ground in reach at " +
                    "the dry land target.", current);
                return false;
            }
            liveSeekForward = 1f;
            liveSeekRotation = Quaternion.LookRotation(horizontal, up);
            return false;
        };
    }
    /// <summary>
    /// Searches outward in rings around the point: radii from 8 to 400 in steps of 8 (50 rings),
    /// with 16 bearings 22.5 degrees apart on each ring. It returns the first sample whose terrain
    /// height is at least 1.0 above the water level there.
    /// </summary>
    private static Vector3? FindNearestDryLand(Vector3 world)
    {
        if (!MapManager.IsProcedural || MapManager.Terrain == null) return null;
        var terrain = MapManager.Terrain;
        // The world position is treated as measured from the planet centre, so its normalized
        // vector is the local up.
        var up = world.normalized;
        // Crosses up with world up, or with world right when |up.y| is 0.9 or more, so the cross
        // product never degenerates near the poles.
        var east = Vector3.Cross(up, Mathf.Abs(up.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        for (var distance = 8f; distance <= 400f; distance += 8f)
        {
            for (var step = 0; step < 16; step++)
            {
                var offset = Quaternion.AngleAxis(step * 22.5f, up) * east;
                // Normalizing the offset point turns it into a direction from the centre, so
                // terrain is sampled on the surface below the offset.
                var direction = new forever.Terrain.Vec3d(
                    world.x + offset.x * distance,
                    world.y + offset.y * distance,
                    world.z + offset.z * distance).Normalized();
                var height = terrain.Height(direction);
                var water = terrain.Hydrology != null
                    ? forever.Terrain.StandingWater.WaterLevelAt(terrain, direction) : 0.0;
                if (height >= water + 1.0)
                {
                    // The surface point lies along the direction at the planet radius plus the
                    // terrain height.
                    var position = direction * (terrain.Radius + height);
                    return new Vector3(
                        (float)position.X, (float)position.Y, (float)position.Z);
                }
            }
        }
        return null;
    }
}
