/*
 * Runs a scripted client check one command per update: `UpdateCommands` takes the next string from
 * `autoCommands`, matches it against prefixed probe commands such as `@equipment`, `@designer`,
 * `@crafting`, `@ui` and `@moderation`, and either acts locally, records a result line in
 * `interactionResults`, or sends it as chat when no probe prefix matches. Command pacing uses the
 * shared `nextCommandAt` timestamp (two seconds by default), and `commandsSent` is the cursor into
 * the script. A command whose panel still has a request in flight is retried by stepping the
 * cursor back. Fixture state such as `craftedId`, `equipmentChestId` and `equipmentChestPoint`
 * carries from one command to later ones, so scripts must keep their build, verify and remove
 * steps in order. Any failed check ends the run through `Finish(false, ...)`. Once the script is
 * exhausted, the run ends successfully unless a session probe or an unused rejection expectation
 * is still pending.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using forever.RuntimeSupport;
using forever.Networking.Serializers;
using forever.Terrain.Unity;

/// <summary>
/// Explicit QA-only client automation: it sends ordinary network inputs rather
/// than mutating the authoritative state directly.
/// </summary>
public sealed partial class ClientTestAutomation : MonoBehaviour
{
    private void UpdateCommands(InputClient input)
    {
        // After `Finish` has run, further updates do nothing, so a failure cannot be followed by
        // more commands or a second result.
        if (finished) return;
        var now = Time.realtimeSinceStartup;
        // A `true` result from the confirmation check ends this update, so a slash command sent
        // earlier must settle before the next script line is read.
        if (UpdateCommandConfirmation(input, now)) return;
        // A non-null `moderationProbe` names a verify step started by an `@moderation verify...`
        // command. It is polled on every update until it passes or times out, and no other command
        // runs meanwhile.
        if (moderationProbe != null)
        {
            // On success, the flight, grounding, server tick, remote player count and world
            // position are recorded, so the result line shows the state that satisfied the probe.
            if (ModerationProbeComplete(input, moderationProbe))
            {
                // `TransientPosition` is in the floating-origin frame, and conversion to world
                // coordinates keeps logged positions comparable across origin shifts.
                var position = FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition);
                var result = string.Format("moderation_verified {0};flying={1};grounded={2};serverTick={3};remotePlayers={4};position={5}",
                    moderationProbe, input.Character.Flying, input.Character.Motor.GroundingStatus.IsStableOnGround,
                    input.LastServerTick, NetEntityUpdateHandler.RemotePlayerCount, position);
                interactionResults.Add(result);
                Debug.Log(Tag + result);
                // Clearing the probe releases the script, and the two-second delay gives the next
                // command the normal spacing.
                moderationProbe = null;
                nextCommandAt = now + 2f;
            }
            else if (now - moderationProbeStarted > 15f)
                Finish(false, "Moderation probe timed out: " + moderationProbe, input);
            // This return runs both while the probe is still pending and after it resolves, so a
            // resolved probe never shares an update with the next command.
            return;
        }
        // A non-positive `nextCommandAt` marks the first call, so the first command runs two
        // seconds after the script starts rather than immediately.
        if (nextCommandAt <= 0f) nextCommandAt = now + 2f;
        if (now < nextCommandAt) return;
        // The default spacing is set before dispatch. Handlers such as `@wait`, retries and
        // `@moderation ascend` then overwrite it when they need a different delay.
        nextCommandAt = now + 2f;
        if (commandsSent < autoCommands.Length)
        {
            // The cursor is advanced before the command runs. A handler that must retry the same
            // line steps it back again.
            string raw = autoCommands[commandsSent++].Trim();
            // Every `@designer` command, including `build_storage` and `verify_storage`, is held
            // here while the designer panel still has a request outstanding.
            if (raw.StartsWith("@designer ", StringComparison.Ordinal) && DesignerBuildPanel.HasPendingRequest)
            {
                // `equipmentWaitStarted` is negative when no wait is in progress. The first
                // blocked attempt stamps it, and the 30-second limit is measured from that stamp
                // across all retries.
                if (equipmentWaitStarted < 0f) equipmentWaitStarted = now;
                if (now - equipmentWaitStarted > 30f)
                    Finish(false, "Designer request did not settle: " + DesignerBuildPanel.DiagnosticSnapshot, input);
                else
                {
                    commandsSent--;
                    nextCommandAt = now + 0.25f;
                }
                return;
            }
            // This is the same hold-and-retry gate for `@equipment` commands. It shares the
            // `equipmentWaitStarted` stamp with the designer gate.
            if (raw.StartsWith("@equipment ", StringComparison.Ordinal) && EquipmentPanel.HasPendingRequest)
            {
                if (equipmentWaitStarted < 0f) equipmentWaitStarted = now;
                if (now - equipmentWaitStarted > 30f)
                    Finish(false, "Equipment request did not settle: " + EquipmentPanel.DiagnosticSnapshot, input);
                else
                {
                    commandsSent--;
                    nextCommandAt = now + 0.25f;
                }
                return;
            }
            // Once neither panel is busy, the stamp is cleared so the next blocked request gets a
            // fresh 30-second allowance.
            equipmentWaitStarted = -1f;
            // This adopts a campfire that already exists, for example after a reconnect, by its
            // GUID. Parsing writes straight into `craftedId`, and the world position is stored in
            // `craftedPoint`, so the later verify and remove steps treat it like a freshly placed
            // one.
            if (raw.StartsWith("@equipment existing_campfire ", StringComparison.Ordinal))
            {
                if (!Guid.TryParse(raw.Substring("@equipment existing_campfire ".Length), out craftedId))
                {
                    Finish(false, "Invalid campfire fixture identity.", input);
                    return;
                }
                // `SingleOrDefault` throws if more than one rendered entity carries the same id,
                // so this expects zero or one match.
                var existing = FindObjectsOfType<WorldEntityComponent>().SingleOrDefault(entity => entity.Id == craftedId);
                if (existing == null)
                {
                    Finish(false, "Confirmed campfire fixture missing after reconnect.", input);
                    return;
                }
                craftedPoint = FloatingOrigin.ToWorldVector3(existing.transform.position);
                return;
            }
            // Placement is refused when a campfire fixture point is already held, when no free
            // ground is found within reach, or when crafted placement for "Campfire" cannot start.
            // Each of these ends the run rather than retrying.
            if (raw == "@equipment place_campfire")
            {
                RaycastHit hit;
                if ((craftedPoint.HasValue || !TryFindFreeBuildPoint(input.Character.Motor, out hit, 0)) ||
                    !ClickToBuild.StartCraftedPlacement("Campfire"))
                {
                    Finish(false, "Crafted placement fixture unavailable.", input);
                    return;
                }
                // The intended point is recorded before the build request goes out. The
                // authoritative entity is checked only by a later `verify_campfire` step.
                craftedPoint = FloatingOrigin.ToWorldVector3(hit.point);
                ClickToBuild.Active.RequestBuild(hit);
                return;
            }
            if (raw == "@equipment verify_campfire")
            {
                // Campfires are counted by asset key rather than id. Exactly one must exist, and
                // its id becomes the fixture.
                var crafted = FindObjectsOfType<WorldEntityComponent>()
                    .Where(entity => entity.AssetKey == "designer_campfire")
                    .ToArray();
                if (crafted.Length != 1)
                {
                    Finish(false, "Expected one authoritative crafted campfire, actual " + crafted.Length, input);
                    return;
                }
                // The single matching entity's id becomes the fixture that `remove_campfire` and
                // `verify_campfire_removed` act on.
                craftedId = crafted[0].Id;
                interactionResults.Add("crafted_campfire_verified " + craftedId);
                return;
            }
            if (raw == "@equipment remove_campfire")
            {
                // Removal needs a fixture id from `verify_campfire` or `existing_campfire`.
                // `Guid.Empty` means there is none.
                if (craftedId == Guid.Empty) { Finish(false, "No crafted campfire fixture.", input); return; }
                // This only sends the destroy request. At least one paced command later,
                // `verify_campfire_removed` checks that the server actually removed the entity.
                GameClient.RequestDestroyWorldEntity(craftedId.ToString());
                return;
            }
            if (raw == "@equipment verify_campfire_removed")
            {
                // The check fails if no fixture was ever recorded, or if an entity with the
                // fixture id is still rendered.
                if (craftedId == Guid.Empty || FindObjectsOfType<WorldEntityComponent>().Any(entity => entity.Id == craftedId))
                {
                    Finish(false, "Crafted campfire was not removed.", input);
                    return;
                }
                // Clearing both fixture fields lets a later `place_campfire` pass its "no existing
                // point" precondition.
                craftedId = Guid.Empty;
                craftedPoint = null;
                interactionResults.Add("crafted_campfire_removed");
                return;
            }
            // This places a storage object from the current designer draft. It requires an active
            // placement tool, no chest fixture already held, and a draft flagged as storage.
            if (raw == "@designer build_storage")
            {
                var placement = ClickToBuild.Active;
                if (placement == null || equipmentChestPoint.HasValue || !DesignerBuildPanel.Current.Storage)
                {
                    Finish(false, "Designer storage draft unavailable: " + DesignerBuildPanel.DiagnosticSnapshot, input);
                    return;
                }
                RaycastHit hit;
                if (!TryFindFreeBuildPoint(input.Character.Motor, out hit, 0))
                { Finish(false, "No unobstructed bare ground within placement reach.", input); return; }
                object arrival;
                // The selected prefab must already be in the in-memory asset cache. A missing
                // entry or a non-`GameObject` value both leave `selectedPrefab` null.
                GameObject selectedPrefab = AssetCache.Memory.TryGetValue(placement.SelectedAssetName, out arrival)
                    ? arrival as GameObject : null;
                if (selectedPrefab is null)
                { Finish(false, "Designer selected prefab is not loaded: " + placement.SelectedAssetName, input); return; }
                Vector3 expected;
                // The ghost's position and rotation are computed for the same hit point the build
                // request will use. The expected rotation is kept in `designerExpectedRotation`
                // for `verify_storage`.
                placement.PlacementTransform(hit.point, out expected, out designerExpectedRotation);
                equipmentChestPoint = FloatingOrigin.ToWorldVector3(expected);
                // The expected spawn scale is the prefab's own scale times the draft scale. For
                // example, a prefab at (1,1,1) with a draft scale of 1.5 should spawn at
                // (1.5,1.5,1.5).
                designerExpectedScale = selectedPrefab.transform.localScale * DesignerBuildPanel.Current.Scale;
                placement.RequestBuild(hit);
                return;
            }
            if (raw == "@designer verify_storage")
            {
                // Exactly one declared-storage entity must exist. Its scale must be within 0.001
                // of the expected vector, and its rotation within 0.05 degrees of the ghost
                // rotation computed in `build_storage`.
                var created = FindObjectsOfType<WorldEntityComponent>().Where(entity => entity.DeclaredStorage).ToArray();
                if (created.Length != 1 || !created[0].DeclaredStorage ||
                    Vector3.Distance(created[0].transform.localScale, designerExpectedScale) > 0.001f ||
                    Quaternion.Angle(created[0].transform.rotation, designerExpectedRotation) > 0.05f)
                { Finish(false, "Designer spawn disagrees with ghost/draft or storage declaration.", input); return; }
                // The verified entity becomes the chest fixture used by the later equipment chest
                // steps.
                equipmentChestId = created[0].Id;
                interactionResults.Add("designer_verified_storage " + equipmentChestId);
                return;
            }
            // Any other designer command is passed to the panel probe as tokens. The text after
            // the ten-character prefix is split on spaces, with empty entries dropped.
            if (raw.StartsWith("@designer ", StringComparison.Ordinal))
            {
                string message;
                if (!DesignerBuildPanel.RunProbe(raw.Substring(10).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), out message))
                { Finish(false, message, input); return; }
                interactionResults.Add("designer " + raw.Substring(10) + ";" + DesignerBuildPanel.DiagnosticSnapshot);
                return;
            }
            // This takes an already rendered chest as the fixture, by id, instead of building one.
            // It refuses when a chest fixture point is already held.
            if (raw.StartsWith("@equipment adopt_chest ", StringComparison.Ordinal))
            {
                Guid id;
                if (!Guid.TryParse(raw.Substring(23), out id) || equipmentChestPoint.HasValue)
                {
                    Finish(false, "Explicit chest adoption requires one GUID and no existing fixture.", input);
                    return;
                }
                var chest = FindObjectsOfType<WorldEntityComponent>().SingleOrDefault(entity => entity.Id == id);
                // The reach test compares the chest and the character in the same floating-origin
                // frame, before the chest point is converted to world coordinates for storage.
                if (chest == null || Vector3.Distance(chest.transform.position, input.Character.Motor.TransientPosition) > CraftFixtureReach)
                {
                    Finish(false, "Explicit rendered chest fixture is unavailable or outside reach.", input);
                    return;
                }
                equipmentChestId = id;
                equipmentChestPoint = FloatingOrigin.ToWorldVector3(chest.transform.position);
                interactionResults.Add("equipment_adopt_chest " + id);
                return;
            }
            if (raw == "@interaction chest")
            {
                // This picks the single rendered storage entity. `SingleOrDefault` throws if more
                // than one is present.
                var chest = FindObjectsOfType<WorldEntityComponent>().SingleOrDefault(entity => entity.IsStorage);
                if (chest == null || !chest.IsStorage)
                {
                    Finish(false, "Confirmed chest fixture missing.", input);
                    return;
                }
                // A focus is built as if the player had targeted the chest in reach, with a unit
                // box centred on its local origin, so the context menu opens without any real
                // raycast.
                ObjectInteractionMenu.Open(new TargetingOverlay.Focus
                {
                    Kind = TargetingOverlay.FocusKind.Entity,
                    Entity = chest,
                    ResourceId = chest.Id.ToString(),
                    InReach = true,
                    BoxToWorld = chest.transform.localToWorldMatrix,
                    LocalBox = new Bounds(Vector3.zero, Vector3.one)
                });
                interactionResults.Add("interaction_open " + ObjectInteractionMenu.DiagnosticSnapshot);
                return;
            }
            if (raw == "@interaction verify")
            {
                // The menu must be open, and its diagnostic text must list both the open and
                // remove actions together.
                if (!ObjectInteractionMenu.IsOpen ||
                    ObjectInteractionMenu.DiagnosticSnapshot.Contains("actions=open,remove") == false)
                {
                    Finish(false, "Chest context did not expose actual storage/designer actions: " +
                        ObjectInteractionMenu.DiagnosticSnapshot, input);
                    return;
                }
                interactionResults.Add("interaction_verified " + ObjectInteractionMenu.DiagnosticSnapshot);
                return;
            }
            if (raw == "@interaction close") { ObjectInteractionMenu.Close(); return; }
            if (raw == "@orbit verify")
            {
                // Passing requires at least 5 orbit frames and at least 10 degrees of rotation,
                // both accumulated by the input client while the camera was unlocked.
                if (input.UnlockedOrbitFrames < 5 || input.UnlockedOrbitDegrees < 10f)
                    Finish(false, "Middle-button orbit did not rotate the unlocked camera.", input);
                else
                    interactionResults.Add(string.Format("orbit_verified frames={0};degrees={1:F2}",
                        input.UnlockedOrbitFrames, input.UnlockedOrbitDegrees));
                return;
            }
            if (raw == "@equipment build_chest")
            {
                RaycastHit hit;
                // Only one equipment chest fixture may exist at a time. A held
                // `equipmentChestPoint` blocks a second build until `verify_chest_removed` clears
                // it.
                if (equipmentChestPoint.HasValue || !TryFindFreeBuildPoint(input.Character.Motor, out hit, 0))
                { Finish(false, "Equipment chest fixture already exists or no free build ground found.", input); return; }
                equipmentChestPoint = FloatingOrigin.ToWorldVector3(hit.point);
                // The chest is spawned at the world-space hit point, rotated so its up axis
                // follows the ground normal.
                GameClient.RequestSpawnObject("assets/thirdparty/designer/generated/designer_chest.prefab",
                    UnitySerializer.ToSVector3(equipmentChestPoint.Value),
                    UnitySerializer.ToSQuaternion(Quaternion.FromToRotation(Vector3.up, hit.normal)), 1f, 0f, false, false);
                Debug.Log(Tag + "equipment_build_chest point=" + equipmentChestPoint.Value);
                return;
            }
            if (raw == "@equipment open_built_chest")
            {
                // Exactly one rendered storage entity must exist. Its id replaces any earlier
                // `equipmentChestId` before the equipment panel is probed against it.
                var chests = FindObjectsOfType<WorldEntityComponent>().Where(entity => entity.IsStorage).ToArray();
                if (chests.Length != 1)
                {
                    Finish(false, "Expected one confirmed rendered equipment chest fixture, actual " + chests.Length, input);
                    return;
                }
                equipmentChestId = chests[0].Id;
                string message;
                if (!EquipmentPanel.RunProbe(new[] { "chest", equipmentChestId.ToString() }, out message))
                    Finish(false, message, input);
                else Debug.Log(Tag + "equipment_open_chest id=" + equipmentChestId);
                return;
            }
            if (raw == "@equipment remove_built_chest")
            {
                if (equipmentChestId == Guid.Empty) { Finish(false, "No confirmed equipment chest fixture to remove.", input); return; }
                // The panel is closed before the destroy request, so it does not stay bound to a
                // chest that is about to disappear.
                EquipmentPanel.ClosePanel();
                GameClient.RequestDestroyWorldEntity(equipmentChestId.ToString());
                Debug.Log(Tag + "equipment_remove_chest id=" + equipmentChestId);
                return;
            }
            if (raw == "@equipment verify_chest_removed")
            {
                // Removal counts as confirmed only when a fixture id exists and no rendered entity
                // still carries it.
                if (equipmentChestId == Guid.Empty ||
                    FindObjectsOfType<WorldEntityComponent>().Any(entity => entity.Id == equipmentChestId))
                    Finish(false, "Equipment chest fixture was not removed by the server.", input);
                else
                {
                    interactionResults.Add("equipment_chest_removed " + equipmentChestId);
                    // Clearing the id and point allows another `build_chest` or `adopt_chest`
                    // later in the script.
                    equipmentChestId = Guid.Empty;
                    equipmentChestPoint = null;
                }
                return;
            }
            // This is the fallback for the remaining equipment commands. It must stay after every
            // specific `@equipment` form above it, or those forms would reach this probe instead.
            if (raw.StartsWith("@equipment ", StringComparison.Ordinal))
            {
                string message;
                if (!EquipmentPanel.RunProbe(raw.Substring(11).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), out message))
                    Finish(false, "Equipment probe failed: " + message, input);
                else
                {
                    string result = "equipment_probe " + raw.Substring(11) + ";" + EquipmentPanel.DiagnosticSnapshot;
                    interactionResults.Add(result);
                    Debug.Log(Tag + result);
                }
                return;
            }
            // Fitting and item-browser previews share one retry gate with a 90-second limit. They
            // use `craftWaitStarted` as their stamp, the same one the crafting gate uses.
            if (raw.StartsWith("@fitting ", StringComparison.Ordinal) ||
                raw.StartsWith("@items ", StringComparison.Ordinal))
            {
                bool fitting = raw.StartsWith("@fitting ", StringComparison.Ordinal);
                if (fitting ? EquipmentFittingPanel.HasPendingRequest : ItemBrowserPanel.HasPendingRequest)
                {
                    if (craftWaitStarted < 0f) craftWaitStarted = now;
                    if (now - craftWaitStarted > 90f) Finish(false, "Designer preview request did not settle.", input);
                    else { commandsSent--; nextCommandAt = now + .25f; }
                    return;
                }
                craftWaitStarted = -1f;
                // The argument text starts after "@fitting " (9 characters) or "@items " (7
                // characters).
                string[] args = raw.Substring(fitting ? 9 : 7).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // In the three-argument runtime-torch form, the literal "self" is replaced by the
                // local character id. For example, "runtime-torch self x" becomes "runtime-torch
                // <local id> x".
                if (fitting && args.Length == 3 && args[0] == "runtime-torch" && args[1] == "self")
                    args[1] = NetEntityUpdateHandler.LocalCharacterId;
                string message;
                bool ok = fitting ? EquipmentFittingPanel.RunProbe(args, out message) : ItemBrowserPanel.RunProbe(args, out message);
                if (!ok) Finish(false, "Designer preview probe failed: " + message, input);
                else
                {
                    string result = (fitting ? "fitting_probe " : "items_probe ") + string.Join(" ", args) + ";" +
                        (fitting ? EquipmentFittingPanel.DiagnosticSnapshot : ItemBrowserPanel.DiagnosticSnapshot);
                    interactionResults.Add(result);
                    Debug.Log(Tag + result);
                }
                return;
            }
            if (raw.StartsWith("@crafting ", StringComparison.Ordinal))
            {
                string[] craftArgs = raw.Substring(10).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // This waits while the crafting panel is busy, or while a one-word command's
                // fixture is not ready yet. After 90 seconds it fails, reporting the fixture site.
                if (CraftingPanel.HasPendingRequest || (craftArgs.Length == 1 && !CraftFixtureReady(craftArgs[0], input)))
                {
                    if (craftWaitStarted < 0f) craftWaitStarted = now;
                    if (now - craftWaitStarted > 90f)
                        Finish(false, "Crafting '" + craftArgs[0] + "' did not settle: site=" + craftFixtureSite + ";" +
                            CraftingPanel.DiagnosticSnapshot, input);
                    else
                    {
                        commandsSent--;
                        nextCommandAt = now + 0.25f;
                    }
                    return;
                }
                // The wait stamp is reset here, so only the current blocked stretch counts toward
                // the 90 seconds.
                craftWaitStarted = -1f;
                // This chooses which worksite a crafting fixture will use. It is allowed only
                // before any fixture is placed or sited, and only for a worksite id that appears
                // in the client's known blueprints.
                if (craftArgs.Length == 2 && craftArgs[0] == "fixture_worksite")
                {
                    if ((craftFixturePlaced || craftFixtureSite != Guid.Empty) ||
                        !GoapClientView.Blueprints.Any(blueprint => blueprint.WorksiteId == craftArgs[1]))
                    {
                        Finish(false, "Cannot select crafting fixture worksite: " + craftArgs[1], input);
                        return;
                    }
                    craftFixtureWorksite = craftArgs[1];
                    return;
                }
                // One-word fixture commands are tried first. A `true` result means
                // `RunCraftFixture` handled the line, and `false` lets it fall through to the
                // panel probe.
                if (craftArgs.Length == 1 && RunCraftFixture(craftArgs[0], input))
                    return;
                if (craftArgs.Length == 2 && craftArgs[0] == "adopt_workbench")
                {
                    AdoptCraftFixture(craftArgs[1], input);
                    return;
                }
                // The job id before "start" is recorded, with `Guid.Empty` when no craft panel
                // exists, so later checks can tell whether a new job appeared.
                if (craftArgs.Length == 1 && craftArgs[0] == "start")
                    craftJobBeforeStart = PlayerCraftPanel.Current?.JobId ?? Guid.Empty;
                // "open_nearest" becomes "open <site id>" for the nearest finished site the local
                // character owns. An optional second word is passed through as a filter, and an
                // empty string is passed when it is absent.
                if ((craftArgs.Length == 1 || craftArgs.Length == 2) && craftArgs[0] == "open_nearest")
                {
                    GoapBuildingTarget site;
                    if (!CraftingPanel.TryFindOwnedSite(GameClient.LocalCharacterName,
                        input.Character.Motor.TransientPosition, craftArgs.Length == 2 ? craftArgs[1] : "", out site))
                    {
                        Finish(false, "No finished own worksite known to the client for character " +
                            GameClient.LocalCharacterName, input);
                        return;
                    }
                    craftArgs = new[] { "open", site.Id.ToString() };
                }
                string message;
                if (!CraftingPanel.RunProbe(craftArgs, out message))
                { Finish(false, "Crafting probe failed: " + message, input); return; }
                string result = "crafting_probe " + string.Join(" ", craftArgs) + ";" + CraftingPanel.DiagnosticSnapshot;
                interactionResults.Add(result);
                Debug.Log(Tag + result);
                return;
            }
            if (raw == "@jump")
            {
                jumpRequested = true;
                return;
            }
            // This clears the per-posture frame counts, the airborne and roll counters, and the
            // distance, and takes the current position as the start. Setting `recordingMotion`
            // lets the counters accumulate from this point.
            if (raw == "@motion reset")
            {
                motionFrames.Clear();
                motionAirFrames = motionRollFrames = 0;
                motionStart = input.Character.Motor.TransientPosition;
                motionDistance = 0f;
                recordingMotion = true;
                Debug.Log(Tag + "motion_probe_begin");
                return;
            }
            if (raw.StartsWith("@motion verify ", StringComparison.Ordinal))
            {
                var state = raw.Substring("@motion verify ".Length);
                int frames;
                // "roll" and "jump" read their dedicated counters, and "crawl" reads the Prone
                // posture count. Any other word must parse case-insensitively as a posture. A
                // posture with no entry leaves `frames` at 0.
                if (state == "roll") frames = motionRollFrames;
                else if (state == "jump") frames = motionAirFrames;
                else if (state == "crawl") motionFrames.TryGetValue(CharacterPosture.Prone, out frames);
                else if (!Enum.TryParse(state, true, out CharacterPosture expected)) { Finish(false, "Unknown motion probe state: " + state, input); return; }
                else motionFrames.TryGetValue(expected, out frames);
                var result = string.Format(
                    "Motion {0} frames={1};rolling={2};airborne={3};distance={4:F3};position={5}",
                    state, frames, motionRollFrames, motionAirFrames, motionDistance, input.Character.Motor.TransientPosition);
                interactionResults.Add(result);
                Debug.Log(Tag + result);
                // The result is logged before the check, so a failure still records the counts.
                // Passing needs at least 3 frames, and "crawl" must also have moved at least 0.1.
                if (frames < 3 || (state == "crawl" && motionDistance < .1f)) Finish(false, "Actual motion was not observed: " + result, input);
                return;
            }
            // The supplied GUID names a report from another account. The check passes only when
            // the history panel is loaded and that report is absent from it.
            if (raw.StartsWith("@history exclude ", StringComparison.Ordinal))
            {
                Guid foreign;
                if (!Guid.TryParse(raw.Substring(17), out foreign) || !FeedbackHistoryPanel.Loaded ||
                    FeedbackHistoryPanel.ContainsReport(foreign))
                { Finish(false, "Own-history exposed another account's report or was not loaded.", input); return; }
                Debug.Log(Tag + "history_foreign_report_excluded");
                return;
            }
            if (raw == "@audio verify")
            {
                // Passing requires at least one remote sound event and at least one event that
                // actually played.
                if (SoundPlayer.RemoteEvents < 1 || SoundPlayer.PlayedEvents < 1)
                {
                    Finish(false, "Remote spatial audio probe received no confirmed audible jump.", input);
                    return;
                }
                Debug.Log(Tag + string.Format(
                    "audio_verified received={0};remote={1};played={2};range={3}", SoundPlayer.ReceivedEvents,
                    SoundPlayer.RemoteEvents, SoundPlayer.PlayedEvents, SoundPlayer.Distance));
                return;
            }
            if (raw == "@feedback open") { FeedbackPanel.Open(); return; }
            if (raw.StartsWith("@feedback verify-draft ", StringComparison.Ordinal))
            {
                // The text is split at the first semicolon only, so the body may contain further
                // semicolons. For example, "S;B;x" gives the subject "S" and the body "B;x".
                var parts = raw.Substring(23).Split(new[] { ';' }, 2);
                if (parts.Length != 2 || !FeedbackPanel.DraftMatches(parts[0], parts[1]))
                { Finish(false, "Native feedback subject/body focus or cursor probe failed.", input); return; }
                Debug.Log(Tag + "feedback_draft_verified");
                return;
            }
            if (raw.StartsWith("@feedback send ", StringComparison.Ordinal))
            { FeedbackPanel.SubmitAutomation(raw.Substring(15)); return; }
            if (raw == "@feedback verify")
            {
                if (!FeedbackPanel.LastStored)
                {
                    Finish(false, "Feedback was not confirmed by Business Central.", input);
                    return;
                }
                interactionResults.Add("Feedback stored " + FeedbackPanel.LastId.ToString("D"));
                Debug.Log(Tag + "feedback_stored id=" + FeedbackPanel.LastId.ToString("D"));
                return;
            }
            if (raw.StartsWith("@graphics ", StringComparison.Ordinal))
            {
                // `ProbeGraphics` returns null when the probe passes, and otherwise a failure
                // text.
                var failure = ProbeGraphics(raw.Substring(10));
                if (failure != null)
                    Finish(false, "Graphics probe: " + failure, input);
                return;
            }
            // Both forms record the current teardown count and start time as the baseline for the
            // session check. "leave" also asks the client to leave and uses `SessionLeaveTimeout`.
            // "await-disconnect" sends nothing and allows 90 seconds.
            if (raw == "@session leave" || raw == "@session await-disconnect")
            {
                bool lifecycleProbe = raw == "@session leave";
                sessionLeaveTeardowns = ClientWorldSession.TeardownCount;
                sessionLeaveAt = now;
                sessionProbeTimeout = lifecycleProbe ? SessionLeaveTimeout : 90f;
                Debug.Log(Tag + (lifecycleProbe ? "session_leave requested" : "session_await_disconnect waiting"));
                if (lifecycleProbe) GameClient.LeaveSession();
                return;
            }
            if (raw.StartsWith("@moderation ", StringComparison.Ordinal))
            {
                var value = raw.Substring(12);
                // "markreturn" stores the current world position as the reference for a later
                // "verifyreturn".
                if (value == "markreturn") moderationReturnPosition = FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition);
                else if (value.StartsWith("ascend ", StringComparison.Ordinal) &&
                    float.TryParse(value.Substring(7), NumberStyles.Float, CultureInfo.InvariantCulture, out var ascentSeconds) &&
                    ascentSeconds > 0f && ascentSeconds <= 10f)
                {
                    // This is a real flight probe only when the replicated
                    // local movement state already holds the privilege. It
                    // never makes a nonflying client retain upward velocity.
                    if (!input.Character.Flying)
                    {
                        Finish(false, "Ascent requires replicated flight authorization.", input);
                        return;
                    }
                    // The start position and server tick are recorded for a later "verifyascent".
                    // The next command is pushed to two seconds after the ascent window ends, so
                    // no other command overlaps the climb.
                    moderationAscentStart = FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition);
                    moderationAscentTick = input.LastServerTick;
                    moderationAscentUntil = now + ascentSeconds;
                    nextCommandAt = moderationAscentUntil + 2f;
                }
                else if (value == "verifyfly on" || value == "verifyfly off" ||
                    value == "verifyascent" || value == "verifyreturn" ||
                    value == "verifyown" || value.StartsWith("verifyvisible ", StringComparison.Ordinal) ||
                    value.StartsWith("verifyhidden ", StringComparison.Ordinal))
                {
                    // Verify forms are not checked here. They are stored and polled at the top of
                    // later updates, with 15 seconds to pass.
                    moderationProbe = value;
                    moderationProbeStarted = now;
                }
                else { Finish(false, "Unknown moderation probe: " + value, input); }
                return;
            }
            if (raw == "@cursor locked" || raw == "@cursor unlocked")
            {
                bool locked = raw == "@cursor locked";
                // Locking the cursor also hides it, and unlocking shows it again.
                Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;
                Cursor.visible = !locked;
                Debug.Log(Tag + "cursor_probe " + (locked ? "locked" : "unlocked"));
                return;
            }
            if (raw == "@targeting off")
            {
                if (!SetTargetingOverride(false))
                {
                    Finish(false, "Targeting overlay is unavailable for explicit targeting probe.", input);
                    return;
                }
                Debug.Log(Tag + "targeting_probe disabled=" + !TargetingOverlay.Instance.enabled);
                return;
            }
            if (raw == "@targeting restore")
            {
                // Restoring is allowed only after an earlier "@targeting off" set the override,
                // and only if the restore itself succeeds.
                if (!targetingOverrideActive || !RestoreTargetingOverride())
                {
                    Finish(false, "Targeting override could not be restored.", input);
                    return;
                }
                Debug.Log(Tag + "targeting_probe restored=" + TargetingOverlay.Instance.enabled);
                return;
            }
            if (raw == "@frame-window begin")
            {
                probeFrameMs.Clear();
                // This resets the frame-time list and every click, look, lock and movement counter
                // before capture begins. The input reference and start position are kept for the
                // per-frame sampling that runs while `recordingFrames` is set.
                probeLookFrames = probeLeftDown = probeRightDown = probeMiddleDown =
                    probeLeftHeld = probeRightHeld = probeMiddleHeld = probeLockedFrames = 0;
                probeMovingFrames = 0;
                probeDistance = 0f;
                probeFrameTotalMs = 0d;
                probeInput = input;
                probePosition = input.Character.Motor.TransientPosition;
                probeFirstFrame = Time.frameCount;
                BeginFrameCapture();
                recordingFrames = true;
                Debug.Log(Tag + "frame_window_begin");
                return;
            }
            if (raw.StartsWith("@frame-window end ", StringComparison.Ordinal))
            {
                // Recording stops before the capture is closed, so no further frames are added to
                // the window being reported.
                recordingFrames = false;
                EndFrameCapture(raw.Substring("@frame-window end ".Length));
                // The window must contain at least 100 frames. Otherwise the percentiles and fps
                // would rest on too few samples.
                if (probeFrameMs.Count < 100)
                {
                    Finish(false, "Frame window needs at least 100 native frames.", input);
                    return;
                }
                // fps is the frame count divided by the total frame time. For example, 120 frames
                // over 2000 ms gives 60.00. The percentile at 1 reports the slowest frame, and the
                // invariant formatting keeps decimal points stable.
                var result = FormattableString.Invariant($"FrameWindow {raw.Substring("@frame-window end ".Length)} frames={probeFrameMs.Count};fps={1000d * probeFrameMs.Count / probeFrameTotalMs:F2};p50={FramePercentile(probeFrameMs, .5f):F2};p95={FramePercentile(probeFrameMs, .95f):F2};p99={FramePercentile(probeFrameMs, .99f):F2};max={FramePercentile(probeFrameMs, 1f):F2};lookFrames={probeLookFrames};leftDown={probeLeftDown};rightDown={probeRightDown};middleDown={probeMiddleDown};leftHeld={probeLeftHeld};rightHeld={probeRightHeld};middleHeld={probeMiddleHeld};lockedFrames={probeLockedFrames};firstFrame={probeFirstFrame};lastFrame={Time.frameCount};movingFrames={probeMovingFrames};distance={probeDistance:F3}");
                interactionResults.Add(result);
                Debug.Log(Tag + result);
                return;
            }
            if (raw == "@npc-playback reset")
            {
                // The playback counters are zeroed here, so the following verify reports only the
                // movement observed since this command.
                NetEntityUpdateHandler.ResetPlaybackMetrics();
                Debug.Log(Tag + "npc_playback_reset");
                return;
            }
            if (raw == "@npc-playback verify")
            {
                var message = FormattableString.Invariant($"source={NetEntityUpdateHandler.SourceTimedSnapshots};legacy={NetEntityUpdateHandler.LegacyTimedSnapshots};queueMaxMs={NetEntityUpdateHandler.MaxQueueAgeMs:F2};frameStep={NetEntityUpdateHandler.MaxFrameStep:F4};snapshotStep={NetEntityUpdateHandler.MaxSnapshotStep:F4};movingGapMaxMs={NetEntityUpdateHandler.MaxMovingSourceGapMs:F2};underflows={NetEntityUpdateHandler.BufferUnderrunEvaluations}/{NetEntityUpdateHandler.MovingPoseEvaluations};playbackLagMaxMs={NetEntityUpdateHandler.MaxPlaybackLagMs:F2};stalled={NetEntityUpdateHandler.StalledMovingFrames}/{NetEntityUpdateHandler.RenderedMovingFrames};overruns={NetEntityUpdateHandler.BufferOverrunEvaluations}");
                interactionResults.Add("NpcPlayback " + message);
                Debug.Log(Tag + "npc_playback " + message);
                // Passing needs at least 40 source-timed snapshots, no legacy snapshots, and a
                // positive snapshot step. Lag must stay at or under 500 ms, with no overruns and
                // at least 200 moving evaluations. Underruns may be at most 5% of evaluations (20
                // of 400). The frame step may reach 1.25 times the snapshot step plus 0.02, so a
                // snapshot step of 0.1 allows 0.145.
                if (NetEntityUpdateHandler.SourceTimedSnapshots < 40 ||
                    NetEntityUpdateHandler.LegacyTimedSnapshots != 0 ||
                    NetEntityUpdateHandler.MaxSnapshotStep <= 0f ||
                    NetEntityUpdateHandler.MaxPlaybackLagMs > 500d ||
                    NetEntityUpdateHandler.BufferOverrunEvaluations > 0 ||
                    NetEntityUpdateHandler.MovingPoseEvaluations < 200 ||
                    NetEntityUpdateHandler.BufferUnderrunEvaluations > NetEntityUpdateHandler.MovingPoseEvaluations * .05 ||
                    NetEntityUpdateHandler.MaxFrameStep >
                        NetEntityUpdateHandler.MaxSnapshotStep * 1.25f + 20f / 1000f)
                    Finish(false, "NPC playback probe failed: " + message, input);
                return;
            }
            // Expectation commands are tried after every built-in probe. A `true` result means
            // this line was fully handled.
            if (TryCommandExpectation(raw, input, now)) return;
            // "@wait N" replaces the default two-second spacing with N seconds, with negative
            // values clamped to zero. An unparsable value falls through to the later handlers
            // instead.
            if (raw.StartsWith("@wait ", StringComparison.Ordinal) &&
                float.TryParse(raw.Substring(6), NumberStyles.Float, CultureInfo.InvariantCulture, out float wait))
            {
                nextCommandAt = now + Mathf.Max(0f, wait);
                return;
            }
            if (raw.StartsWith("@yaw ", StringComparison.Ordinal) &&
                float.TryParse(raw.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out float yaw))
            {
                var camera = input.CharacterCamera;
                // The yaw argument is in degrees and rotates the camera's planar direction about
                // the character's up axis. For example, "@yaw 90" turns the view a quarter turn.
                camera.PlanarDirection = Quaternion.AngleAxis(yaw, input.Character.Motor.CharacterUp) * camera.PlanarDirection;
                return;
            }
            if (raw.StartsWith("@autorun", StringComparison.Ordinal))
            {
                // Only a trailing "off" disables auto-run. A bare "@autorun" or any other suffix
                // enables it.
                InputClient.SetAutoRun(!raw.EndsWith("off", StringComparison.Ordinal));
                return;
            }
            if (raw.StartsWith("@ui ", StringComparison.Ordinal))
            {
                var action = raw.Substring(4);
                if (action == "bots-on" || action == "bots-off" || action == "bots-default")
                {
                    // The three bot actions map to the setting values "true", "false" and
                    // "default". A rejected write ends the run with the setting's error text.
                    string value = action == "bots-on" ? "true" :
                        action == "bots-off" ? "false" : "default";
                    if (!UserSettings.Set("ui","allowBots",value,out string botError))
                    { Finish(false, "Bot opt-out probe: " + botError, input); return; }
                    Debug.Log(Tag + "bots_setting allowBots=" + UserSettings.Get("ui","allowBots"));
                }
                else if (action == "build") ClickToBuild.ToggleMode();
                else if (action == "blueprint") ClickToBuild.ToggleBlueprintMode();
                else if (action == "inventory")
                {
                    // The inventory toggled here is the first `InventoryComponent` marked as the
                    // player's, found among all loaded ones.
                    var inventory = Array.Find(FindObjectsOfType<InventoryComponent>(),
                        candidate => candidate.IsPlayer);
                    if (inventory == null) { Finish(false, "UI probe: player inventory missing.", input); return; }
                    inventory.ToggleInventory();
                }
                else if (action == "camera") CameraSettingsPanel.Open();
                else if (action == "history") FeedbackHistoryPanel.Open();
                else if (action == "closehistory") FeedbackHistoryPanel.Close();
                else if (action == "verify-history")
                {
                    if (!FeedbackHistoryPanel.IsOpen || FeedbackHistoryPanel.Pending ||
                        !FeedbackHistoryPanel.Loaded || !string.IsNullOrEmpty(FeedbackHistoryPanel.ErrorCode))
                    { Finish(false, "Own-history loading/account-isolation probe failed: " +
                        FeedbackHistoryPanel.ErrorCode, input); return; }
                    Debug.Log(Tag + "history_verified count=" + FeedbackHistoryPanel.EntryCount);
                }
                else if (action == "serverperf") FindObjectOfType<ServerPerfPanel>().SetVisible(true);
                else if (action == "closeperf") FindObjectOfType<ServerPerfPanel>().SetVisible(false);
                else if (action == "verify-processes")
                {
                    var perf = FindObjectOfType<ServerPerfPanel>();
                    if (!ServerPerfPanel.IsVisible || perf?.ProcessSnapshot?.Rows == null ||
                        !perf.ProcessSnapshot.Rows.Any())
                    {
                        Finish(false, "Privileged process telemetry missing.", input);
                        return;
                    }
                    Debug.Log(Tag + string.Format("processes_verified rows={0};players={1};simSpeed={2}",
                        perf.ProcessSnapshot.Rows.Count(), ServerPerfPanel.StatusValue("players"),
                        ServerPerfPanel.StatusValue("simSpeed")));
                }
                else if (action == "verify-status")
                {
                    if (!ServerPerfPanel.Status.ContainsKey("players") || !ServerPerfPanel.Status.ContainsKey("simSpeed"))
                    {
                        Finish(false, "Authoritative player count or simulation speed missing.", input);
                        return;
                    }
                    Debug.Log(Tag + "status_verified players=" + ServerPerfPanel.Status["players"] +
                        ";simSpeed=" + ServerPerfPanel.Status["simSpeed"] +
                        ";hud=" + FindObjectOfType<WorldHud>()?.Text);
                }
                else if (action == "map")
                {
                    // Opening the map records four baselines: the world position, the last
                    // authoritative position and server tick, the map centre, and the start time.
                    // The verify steps measure drift against all of them.
                    mapMovementStart = FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition);
                    var map = FindObjectOfType<WorldMap>();
                    map.Open();
                    mapAuthorityStart = input.LastAuthoritativePosition;
                    mapAuthorityTick = input.LastServerTick;
                    mapCenterStart = map.MapCenter;
                    mapProbeStarted = Time.realtimeSinceStartup;
                }
                else if (action == "verify-map-stationary" || action == "verify-map-panned")
                {
                    var current = FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition);
                    // Without a recorded start position, the movement is taken as infinite here,
                    // while the moving check below uses zero. The moving check therefore cannot
                    // pass without a baseline.
                    float moved = mapMovementStart.HasValue ? Vector3.Distance(mapMovementStart.Value, current) : float.PositiveInfinity;
                    var map = FindObjectOfType<WorldMap>();
                    float authorityMoved = Vector3.Distance(mapAuthorityStart, input.LastAuthoritativePosition);
                    float centerMoved = map != null ? Vector3.Distance(mapCenterStart, map.MapCenter) : 0f;
                    float elapsed = Time.realtimeSinceStartup - mapProbeStarted;
                    // Authority counts as fresh only when the server tick has advanced by more
                    // than one since the map opened, so the comparison uses a position received
                    // after opening.
                    bool freshAuthority = input.LastServerTick > mapAuthorityTick + 1;
                    var metrics = string.Format("open={0};blocked={1};autorun={2};distance={3};authorityDistance={4};centerDistance={5};elapsed={6};fresh={7}",
                        WorldMap.IsOpen, ClientInputFocus.BlocksMovement, InputClient.AutoForward,
                        moved, authorityMoved, centerMoved, elapsed, freshAuthority);
                    if (!MapInteractionBudget.VerifyStationary(
                        map != null && map.Visible && WorldMap.IsOpen,
                        ClientInputFocus.BlocksMovement, InputClient.AutoForward, elapsed,
                        freshAuthority, moved, authorityMoved, action == "verify-map-panned", centerMoved))
                    { Finish(false, "Map stationary check failed: " + metrics, input); return; }
                    Debug.Log(Tag + "map_stationary_verified " + metrics);
                }
                else if (action == "verify-map-moving")
                {
                    var current = FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition);
                    // Passing requires the map open, movement blocked for input, auto-forward on,
                    // and at least 2 m covered since the map was opened.
                    float moved = mapMovementStart.HasValue ? Vector3.Distance(mapMovementStart.Value, current) : 0f;
                    if (!WorldMap.IsOpen || !ClientInputFocus.BlocksMovement || !InputClient.AutoForward || moved < 2f)
                    { Finish(false, "Map interrupted movement or moved less than 2m: " + moved, input); return; }
                    Debug.Log(Tag + "map_movement_verified distance=" + moved);
                }
                else if (action == "globe") FindObjectOfType<GlobeView>().Open();
                else if (action == "globe-baseline")
                {
                    var globe = FindObjectOfType<GlobeView>();
                    // This records the projection draw count, the start time, the view angles and
                    // the texture-creation count. The globe verify steps measure their deltas
                    // against these.
                    globeDrawBaseline = GlobeView.ProjectionDraws;
                    globeDrawStarted = Time.realtimeSinceStartup;
                    globeLatitudeStart = globe.ViewLatitude;
                    globeLongitudeStart = globe.ViewLongitude;
                    globeTextureBaseline = globe.ProjectionTextureCreates;
                }
                else if (action == "verify-globe-rotated")
                {
                    var globe = FindObjectOfType<GlobeView>();
                    int draws = GlobeView.ProjectionDraws - globeDrawBaseline;
                    // Longitude change is wrapped into [-π, π] before being added to the latitude
                    // change. For example, going from 6.2 to 0.1 radians counts as about 0.18, not
                    // 6.1.
                    double angle = Math.Abs(globe.ViewLatitude - globeLatitudeStart) +
                        Math.Abs(Math.IEEERemainder(globe.ViewLongitude - globeLongitudeStart, Math.PI * 2));
                    int textures = globe.ProjectionTextureCreates - globeTextureBaseline;
                    var metrics = FormattableString.Invariant($"GlobeRotation draws={draws};angle={angle:F4};textures={textures};totalTextures={globe.ProjectionTextureCreates}");
                    interactionResults.Add(metrics);
                    // Passing requires the globe open with terrain, at least 0.05 radians of
                    // rotation, at least 10 redraws, and no more than one new projection texture.
                    if (!GlobeView.IsOpen || !globe.HasTerrain || angle < .05 || draws < 10 || textures > 1)
                    { Finish(false, "Repeated globe interaction failed: " + metrics, input); return; }
                }
                else if (action == "verify-globe-stationary" || action == "verify-globe-drag-2s")
                {
                    int draws = GlobeView.ProjectionDraws - globeDrawBaseline;
                    float elapsed = Time.realtimeSinceStartup - globeDrawStarted;
                    // At least 2 seconds must have passed, and draws may not exceed about 30 per
                    // second plus 2. A stationary globe may draw at most once, and a drag between
                    // 1 and 64 times. For example, after 2.5 s the cap is 77, but a drag is still
                    // held to 64.
                    bool ok = elapsed >= 2f && draws <= Mathf.CeilToInt(elapsed * 30f) + 2 &&
                        (action == "verify-globe-stationary" ? draws <= 1 : draws > 0 && draws <= 64);
                    if (!ok)
                    { Finish(false, string.Format("Globe projection budget failed: draws={0};seconds={1}", draws, elapsed), input); return; }
                    Debug.Log(Tag + string.Format("globe_projection_verified mode={0};draws={1};seconds={2:F2}", action, draws, elapsed));
                }
                else if (action == "closemaps") { FindObjectOfType<WorldMap>().Close(); FindObjectOfType<GlobeView>().Close(); }
                else if (action == "firstperson") input.CharacterCamera.TargetDistance = 0f;
                else if (action == "thirdperson") input.CharacterCamera.TargetDistance = 6f;
                else if (action == "verify-firstperson" || action == "verify-thirdperson")
                {
                    var visibility = input.Character.GetComponentInChildren<FirstPersonVisibility>();
                    bool expected = action == "verify-firstperson";
                    // Passing requires the body-hiding state to match the chosen view, and the
                    // camera follow point to stay at least 0.7 above the character in both modes.
                    if (visibility == null || visibility.IsHidden != expected ||
                        input.Character.CameraFollowPoint.localPosition.y < 0.7f)
                    { Finish(false, "First-person visibility or unchanged eye-height probe failed.", input); return; }
                }
                else if (action == "map-max") FindObjectOfType<WorldMap>().ViewRadius = float.MaxValue;
                else if (action == "verify-map")
                {
                    var map = FindObjectOfType<WorldMap>();
                    // After "map-max" requests an unlimited radius, the map must have a texture,
                    // and its radius must equal the limit derived from the terrain's radius.
                    if (map == null || !map.HasTexture || map.ViewRadius != MapViewLimits.MaximumRadius(MapManager.Terrain.Parameters.Radius))
                    { Finish(false, "Map zoom did not clamp to the local region.", input); return; }
                    Debug.Log(Tag + "map_limit_verified radius=" + map.ViewRadius);
                }
                else if (action == "verify-globe")
                {
                    var globe = FindObjectOfType<GlobeView>();
                    // Passing requires exactly one terrain upload, at least 3 snapshots, at least
                    // 2 player markers and at least 1 settlement marker.
                    if (globe == null || !globe.HasTerrain || globe.TerrainUploads != 1 ||
                        globe.SnapshotsReceived < 3 || globe.PlayerMarkers < 2 || globe.SettlementMarkers < 1)
                    { Finish(false, "Globe raster/cache/player/settlement probe failed.", input); return; }
                    Debug.Log(Tag + string.Format("globe_verified uploads={0};snapshots={1};players={2};settlements={3}",
                        globe.TerrainUploads, globe.SnapshotsReceived, globe.PlayerMarkers, globe.SettlementMarkers));
                }
                else if (action == "craft-status")
                {
                    Debug.Log(Tag + "craft_status " + PlayerCraftPanel.DiagnosticSnapshot);
                }
                else if (action == "verify-craft-progress")
                {
                    // This passes only when the craft panel reports fresh authoritative progress,
                    // and the snapshot is logged either way for diagnosis.
                    if (!PlayerCraftPanel.HasFreshProgress)
                    { Finish(false, "No fresh authoritative craft progress: " + PlayerCraftPanel.DiagnosticSnapshot, input); return; }
                    Debug.Log(Tag + "craft_progress_verified " + PlayerCraftPanel.DiagnosticSnapshot);
                }
                else if (action == "verify-craft-confirmed")
                {
                    if (!PlayerCraftPanel.Completed)
                    { Finish(false, "Craft exchange is not confirmed: " + PlayerCraftPanel.DiagnosticSnapshot, input); return; }
                    Debug.Log(Tag + "craft_confirmation_verified " + PlayerCraftPanel.DiagnosticSnapshot);
                }
                else if (action == "verify-window-bounds")
                {
                    // Passing requires all windows to lie within the visible bounds, with no drag
                    // or resize still capturing input.
                    if (!ClientWindowLayout.VisibleBoundsValid || ClientWindowLayout.IsInteracting)
                    { Finish(false, "Window bounds or released drag-capture probe failed.", input); return; }
                    Debug.Log(Tag + "window_bounds_verified");
                }
                else if (action == "verify")
                {
                    // This also fails when no dashboard panel exists, because a null visibility
                    // does not equal false. An open inventory must block both gameplay and camera
                    // scroll, and build mode must block camera scroll.
                    if (input.CharacterCamera.MaxDistance != UserSettings.UiNumber("maxZoomDistance", CommandReplyTimeout) ||
                        input.Character.CameraFollowPoint.localPosition.y <= .7f ||
                        FindObjectOfType<GoapDashboardPanel>()?.Visible != false ||
                        (UnityUI.ShowInventory && (!ClientInputFocus.BlocksGameplay || !ClientInputFocus.BlocksCameraScroll)) ||
                        (ClickToBuild.buildModeEnabled && !ClientInputFocus.BlocksCameraScroll))
                    { Finish(false, "UI probe: camera, dashboard or input focus regression.", input); return; }
                }
                else { Finish(false, "Unknown UI probe: " + action, input); return; }
                // Every `@ui` action that does not end the run reaches this shared log line,
                // verify actions included.
                Debug.Log(Tag + "ui_probe " + action +
                    " inventory=" + UnityUI.ShowInventory + " build=" + ClickToBuild.buildModeEnabled);
                return;
            }
            // Anything not matched above is treated as a slash command. The confirmation helper
            // may decline it, and then nothing is sent. Otherwise, the reply is awaited through
            // the check at the top of later updates.
            if (!BeginCommandConfirmation(raw, input, now)) return;
            // The command goes out as chat prefixed with the player name, so the server sees it as
            // ordinary player input.
            SendAutomationChat(playerName + ": " + raw);
            Debug.Log(Tag + "command_sent " + raw);
            return;
        }
        // Once all commands are used, a negative `sessionLeaveTeardowns` means no session probe is
        // pending, so the run can end now. A recorded baseline instead keeps it open for the
        // session check.
        if (sessionLeaveTeardowns < 0)
        {
            // A rejection expectation still waiting at the end of the script fails the run,
            // because no slash command followed to consume it.
            if (expectedCommandRejection != null)
                Finish(false, "Unused @expect-reject: no following slash command.", input);
            else Finish(true, "", input);
            return;
        }
    }
}
