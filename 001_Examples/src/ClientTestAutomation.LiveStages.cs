/*
 * Runs a live end-to-end client test as a numbered stage machine. Each call handles one liveStage
 * value and does one of three things: it sends a request and installs a liveReceive packet
 * handler, it installs a livePoll predicate over the scene, or it calls LiveEquipment with a
 * callback that checks the returned inventory. Handlers move on through LiveAdvance or fail
 * through Finish and LiveRequire. Some callbacks decrement liveStage so that a stage repeats as a
 * loop. Later stages depend on state left by earlier ones, such as liveAxeBefore, liveGround,
 * liveChest, liveRecipe, liveBlueprint, liveSite and the liveIngredients queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using forever.LiveState;
using forever.Networking.Assets;
using forever.Networking.Equipment;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Networking.Types;
using forever.RuntimeSupport;
using forever.RuntimeSupport.Unity;
using forever.Goap.Protocol;
using forever.Terrain.Unity;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed partial class ClientTestAutomation : MonoBehaviour {
    private bool liveHarvestDone;
    private int liveSeekTries;
    private uint liveSiteAutomationRevision;
    private float liveHarvestDeadline;

    void StartLiveStage(InputClient input) {
        Debug.Log(Tag + "live_state_start stage=" + LiveStageName);
        switch (liveStage) {
        case 0:
            liveReceive = (packet, current) => {
                if (packet.PacketType == (uint)PacketType.ChatMessage) {
                    string text = UnitySerializer.Deserialize<string>(packet.PacketData);
                    // A chat reply with this prefix is treated as a server-side failure of the
                    // buildable request. Execution then falls through to the metadata check, which
                    // returns because the packet type differs.
                    if (text.StartsWith("buildable_assets_", StringComparison.Ordinal)) Finish(false, text, current);
                }
                if (packet.PacketType != (uint)PacketType.ItemMetadata) return;
                // Metadata may arrive over several packets; Accept reports Failed, Complete or
                // neither, and only a Complete result carries the assembled catalog.
                ItemAssetMetadataResult metadata = automationBuildables.Accept(packet.PacketData, DateTime.UtcNow);
                if (metadata.Status == ItemAssetMetadataStatus.Failed)
                    Finish(false, "Buildable metadata: " + metadata.Reason, current);
                else if (metadata.Status == ItemAssetMetadataStatus.Complete) {
                    NetAssetDataSet f = metadata.Assets;
                    LiveRequire(f.Assets.Count>0, "Empty buildable metadata catalog.", current);
                    // LiveRequire may already have finished the run, and this check keeps a failed
                    // run from advancing.
                    if (!finished) LiveAdvance();
                }
            };
            // Clearing the accumulator before the request keeps leftovers from an earlier attempt
            // from merging into this catalog.
            automationBuildables.Reset();
            NetworkClientPacketHandler.RequestBuildableAssets();
            break;
        case 1:
            if (liveClearSlot != null) { string slot = liveClearSlot; liveClearSlot = null;
                // Hands are emptied one slot at a time. The snapshot stores the first occupied
                // slot and steps back, and this branch unequips that slot and steps back again, so
                // a new snapshot follows. The loop ends once the snapshot shows no hands, or it
                // fails after more than two clears.
                LiveEquipment(new EquipmentRequest { Action="unequip", TargetContainer="backpack", Slot=slot }, (r,current) => liveStage--); }
            else LiveEquipment(new EquipmentRequest { Action="snapshot" }, (r,current) => { liveCharacter = r.CharacterId; liveAxeBefore = LiveQuantity("Axe","backpack"); if (r.Hands.Count>0) { LiveRequire(++liveHandClears<=2,"Fixture could not empty the hands by unequipping.",current); liveClearSlot=r.Hands[0].Slot; liveStage--; } });
            break;
        // liveAxeBefore from stage 1 is the baseline for the axe count checks. Here a single grant
        // must raise it by exactly one.
        case 2: LiveEquipment(new EquipmentRequest { Action="grant", ItemKey="Axe", Quantity=1, TargetContainer="backpack" }, (r,current)=>LiveRequire(LiveQuantity("Axe","backpack")==liveAxeBefore+1,"Grant not reflected in Live-State inventory.",current)); break;
        case 3: LiveEquipment(new EquipmentRequest { Action="equip", SourceContainer="backpack", EntryNo=LiveEntry("Axe","backpack").EntryNo, Quantity=1, Slot="main_hand" }, (r,current)=>LiveRequire(r.Hands.Any(h=>h.ItemKey=="Axe"&&h.Slot=="main_hand"),"Equip missing from authoritative hands.",current)); break;
        case 4:
            // Single throws unless exactly one main_hand entry exists in liveInventory. The poll
            // holds until the renderer shows that item id on liveCharacter.
            livePoll = (current) => CharacterEquipmentRenderer.HasRenderedHand(liveCharacter, "main_hand", liveInventory.Hands.Single(h=>h.Slot=="main_hand").ItemId);
            break;
        case 5: LiveEquipment(new EquipmentRequest { Action="unequip", TargetContainer="backpack", Slot="main_hand" }, (r,current)=>LiveRequire(r.Hands.Count==0 && LiveQuantity("Axe","backpack")==liveAxeBefore+1,"Unequip inventory mismatch.",current)); break;
        case 6:
            {
                RaycastHit hit;
                // If no free point is found under the motor, the stage only moves the character
                // and breaks without sending a drop.
                if (!TryFindFreeBuildPoint(input.Character.Motor, out hit, 0)) { SeekLiveGround(input); break; }
                Vector3 point = hit.point.ToWorldVector3();
                // The drop must produce a non-empty ground id, and it must return the backpack to
                // the pre-grant axe count.
                LiveEquipment(new EquipmentRequest { Action="drop", SourceContainer="backpack", ItemKey="Axe", EntryNo=LiveEntry("Axe","backpack").EntryNo, Quantity=1, Target=new[]{point.x,point.y,point.z} }, (r,current)=>{ liveGround=r.GroundId; LiveRequire(liveGround!=Guid.Empty && LiveQuantity("Axe","backpack")==liveAxeBefore,"Drop identity/quantity mismatch.",current); });
            }
            break;
        // The stage waits until the spawner has created the dropped ground object for liveGround.
        case 7: livePoll = (current)=>UnityQueuedObjectSpawner.Objects!=null && UnityQueuedObjectSpawner.Objects.ContainsKey(liveGround); break;
        case 8: LiveEquipment(new EquipmentRequest { Action="pickup", ChestId=liveGround, TargetContainer="backpack" }, (r,current)=>LiveRequire(LiveQuantity("Axe","backpack")==liveAxeBefore+1,"Pickup credit missing.",current)); break;
        // A null object table counts as the ground object being gone.
        case 9: livePoll = (current)=>UnityQueuedObjectSpawner.Objects==null || !UnityQueuedObjectSpawner.Objects.ContainsKey(liveGround); break;
        case 10:
            {
                RaycastHit hit;
                if (!TryFindFreeBuildPoint(input.Character.Motor, out hit, 0)) { SeekLiveGround(input); break; }
                liveChestPoint = hit.point.ToWorldVector3();
                // Entity ids are captured before the spawn so the poll can only match a chest
                // created by this request.
                liveExisting = new HashSet<Guid>(FindObjectsOfType<WorldEntityComponent>().Select(e=>e.Id));
                GameClient.RequestSpawnObject(
                    "assets/thirdparty/designer/generated/designer_chest.prefab",
                    UnitySerializer.ToSVector3(liveChestPoint),
                    UnitySerializer.ToSQuaternion(Quaternion.FromToRotation(Vector3.up, hit.normal)),
                    1f, 0f, true, false);
                livePoll = (current) => {
                    // A match must be new, be storage, and lie within 0.3 units of the requested
                    // point. SingleOrDefault throws if two entities qualify.
                    WorldEntityComponent found = FindObjectsOfType<WorldEntityComponent>().SingleOrDefault(e=>!liveExisting.Contains(e.Id) && e.IsStorage && Vector3.Distance(e.transform.position.ToWorldVector3(), liveChestPoint)<.3f);
                    if (found == null) return false;
                    liveChest=found.Id; return true;
                };
            }
            break;
        // After the open, an empty chest container must appear among the containers.
        case 11: LiveEquipment(new EquipmentRequest { Action="open", ChestId=liveChest }, (r,current)=>LiveRequire(r.Containers.Any(c=>c.Role=="chest"&&c.Entries.Count==0),"New chest not empty/opened.",current)); break;
        // The transfer moves the one axe into the chest and leaves the backpack back at the
        // baseline. Stage 13 reverses this and expects baseline plus one again.
        case 12: LiveEquipment(new EquipmentRequest { Action="transfer", ChestId=liveChest, SourceContainer="backpack", TargetContainer="chest", EntryNo=LiveEntry("Axe","backpack").EntryNo, Quantity=1 }, (r,current)=>LiveRequire(LiveQuantity("Axe","chest")==1&&LiveQuantity("Axe","backpack")==liveAxeBefore,"Transfer to chest mismatch.",current)); break;
        case 13: LiveEquipment(new EquipmentRequest { Action="transfer", ChestId=liveChest, SourceContainer="chest", TargetContainer="backpack", EntryNo=LiveEntry("Axe","chest").EntryNo, Quantity=1 }, (r,current)=>LiveRequire(LiveQuantity("Axe","chest")==0&&LiveQuantity("Axe","backpack")==liveAxeBefore+1,"Transfer from chest mismatch.",current)); break;
        case 14:
            // Only a "changed" equipment response with no chest container left counts as the
            // close. That response also refreshes liveInventory for later stages.
            liveReceive = (packet,current)=>{ if(packet.PacketType!=(uint)PacketType.EquipmentResponse)return; var r=EquipmentResponse.Decode(packet.PacketData); if(r.Action!="changed")return; if(!r.Success)Finish(false,"Live-State equipment close: "+r.Reason,current); else if(!r.Containers.Any(c=>c.Role=="chest")){liveInventory=r; LiveAdvance();} };
            LiveSend(PacketType.EquipmentRequest, new EquipmentRequest { Id=Guid.NewGuid(), Action="close" }.Encode());
            break;
        // The poll waits until no scene entity still carries the chest id.
        case 15: GameClient.RequestDestroyWorldEntity(liveChest.ToString("D")); livePoll=(current)=>!FindObjectsOfType<WorldEntityComponent>().Any(e=>e.Id==liveChest); break;
        case 16:
            // Recipes that consume the axe are skipped so it stays available for stage 22, and the
            // shortest cycle wins. For each input or tool, the shortfall is Amount minus the owned
            // count floored at zero. Needing 3 while owning 1 queues 2; a negative owned count
            // queues the full 3.
            liveReceive = (packet,current)=>{ if(packet.PacketType!=(uint)PacketType.CraftResponse)return; var c=PlayerCraftCatalog.Decode(packet.PacketData); if(!c.Succeeded){Finish(false,"Craft catalog: "+c.Reason,current);return;} liveRecipe=c.Recipes.Where(r=>!r.Inputs.Any(i=>i.Key=="Axe")).OrderBy(r=>r.SecondsPerCycle).FirstOrDefault(); LiveRequire(liveRecipe!=null,"No inventory-craftable recipe offered.",current); if(finished)return; foreach(var item in liveRecipe.Inputs.Concat(liveRecipe.Tools)) if(item.Owned<item.Amount) liveIngredients.Enqueue(new PlayerCraftItem{Key=item.Key,Amount=item.Amount-Math.Max(0,item.Owned)}); LiveAdvance(); };
            LiveSend(PacketType.CraftRequest, new PlayerCraftRequest { Action=PlayerCraftAction.List, Context=PlayerCraftContext.Inventory }.Encode());
            break;
        // Each pass grants one queued shortfall and steps back, so this stage repeats until the
        // queue is empty.
        case 17: if (liveIngredients.Count==0) LiveAdvance(); else { var item=liveIngredients.Dequeue(); LiveEquipment(new EquipmentRequest{Action="grant",ItemKey=item.Key,Quantity=item.Amount,TargetContainer="backpack"},(r,current)=>liveStage--);} break;
        // Output counts are recorded before the craft so stage 21 can compare against them.
        case 18: LiveEquipment(new EquipmentRequest{Action="snapshot"},(r,current)=>{ foreach(var output in liveRecipe.Outputs) liveCraftBefore[output.Key]=LiveQuantity(output.Key,"backpack"); }); break;
        case 19:
            // The prior job id is remembered so stage 20 cannot accept a job that completed before
            // this start.
            liveJobBefore = PlayerCraftPanel.Current?.JobId ?? Guid.Empty;
            liveReceive = (packet,current)=>{ if(packet.PacketType!=(uint)PacketType.CraftResponse)return; var c=PlayerCraftCatalog.Decode(packet.PacketData); LiveRequire(c.Succeeded,"Craft rejected: "+c.Reason,current); if(!finished)LiveAdvance(); };
            LiveSend(PacketType.CraftRequest,new PlayerCraftRequest{Action=PlayerCraftAction.Start,Context=PlayerCraftContext.Inventory,Recipe=liveRecipe.Id,Cycles=1}.Encode());
            break;
        case 20: livePoll=(current)=>PlayerCraftPanel.Current!=null && PlayerCraftPanel.Current.JobId!=liveJobBefore && PlayerCraftPanel.Current.Recipe==liveRecipe.Id && PlayerCraftPanel.Current.Phase==PlayerCraftPhase.Completed; break;
        // Expected count is before + output − same-key input. With 4 before, an output of 2 and an
        // input of 1 of that key, the backpack must show 5.
        case 21: LiveEquipment(new EquipmentRequest{Action="snapshot"},(r,current)=>{ foreach(var output in liveRecipe.Outputs){int consumed=liveRecipe.Inputs.Where(i=>i.Key==output.Key).Sum(i=>i.Amount); LiveRequire(LiveQuantity(output.Key,"backpack")==liveCraftBefore[output.Key]+output.Amount-consumed,"Craft output not atomically credited: "+output.Key,current);} }); break;
        // This equip has no callback, so no check runs on the response.
        case 22: LiveEquipment(new EquipmentRequest{Action="equip",SourceContainer="backpack",EntryNo=LiveEntry("Axe","backpack").EntryNo,Quantity=1,Slot="main_hand"},null); break;
        case 23:
            liveSeekRotation=input.Character.Motor.TransientRotation; liveSeekForward=0;
            // The harvest baseline is the total quantity across all backpack entries, without
            // regard to item key.
            liveHarvestBefore=liveInventory.Containers.Where(c=>c.Role=="backpack").SelectMany(c=>c.Entries).Sum(e=>e.Quantity);
            // The seek runs as the poll, starting from the current facing with no forward
            // progress.
            liveSeeking=true; livePoll=SeekLiveHarvest; break;
        // Any rise in the total backpack quantity is accepted as the harvest credit.
        case 24: LiveEquipment(new EquipmentRequest{Action="snapshot"},(r,current)=>LiveRequire(r.Containers.Where(c=>c.Role=="backpack").SelectMany(c=>c.Entries).Sum(e=>e.Quantity)>liveHarvestBefore,"Harvest success without authoritative inventory credit.",current)); break;
        case 25: LiveEquipment(new EquipmentRequest{Action="unequip",TargetContainer="backpack",Slot="main_hand"},null); break;
        case 26:
            // An acknowledgement should yield a fresh snapshot. Its generation is saved as the
            // reference for the reconnect.
            liveReceive=(packet,current)=>{ if(packet.PacketType!=(uint)PacketType.StateSync)return; var batch=StateSyncBatch.Decode(packet.PacketData); if(batch.Snapshot && !ClientStateSync.IsStale){liveGeneration=batch.Generation;LiveAdvance();} };
            LiveSend(PacketType.StateAcknowledge,null); break;
        case 27:
            // The endpoint is saved and the login flag is cleared before leaving so the session
            // can be re-entered.
            liveEndpoint=GameClient.NetworkClient.ServerEndpoint; liveReconnectRequested=true; loginSubmitted=false;
            // Only a non-stale snapshot with a generation above the stored one proves that a new
            // session synced.
            liveReceive=(packet,current)=>{ if(packet.PacketType!=(uint)PacketType.StateSync)return; var syncBatch=StateSyncBatch.Decode(packet.PacketData); if(syncBatch.Snapshot && syncBatch.Generation>liveGeneration && !ClientStateSync.IsStale){LiveAdvance();} };
            GameClient.LeaveSession(); break;
        // After the reconnect, the character must be the same and the backpack must still hold at
        // least the granted axe.
        case 28: LiveEquipment(new EquipmentRequest{Action="snapshot"},(r,current)=>LiveRequire(r.CharacterId==liveCharacter&&LiveQuantity("Axe","backpack")>=liveAxeBefore+1,"Reconnect lost identity or confirmed inventory.",current)); break;
        case 29:
            // The blueprint with the shortest cost string is chosen; this compares text length,
            // not the number of entries.
            liveBlueprint=GoapClientView.Blueprints.OrderBy(b=>b.Costs.Length).FirstOrDefault()
                ?? throw new InvalidOperationException("No player blueprint offered independently of GOAP diagnostics.");
            // Costs are "key=amount" pairs separated by ';'. Repeated keys are summed with
            // overflow checking, and a malformed or non-positive amount throws instead of calling
            // Finish.
            foreach(var cost in liveBlueprint.Costs.Split(new[]{';'},StringSplitOptions.RemoveEmptyEntries)){var pair=cost.Split('=');int amount;if(pair.Length!=2||!int.TryParse(pair[1],out amount)||amount<=0)throw new FormatException("Invalid blueprint cost.");int ignored;liveBuildingCosts[pair[0]]=liveBuildingCosts.TryGetValue(pair[0],out ignored)?checked(ignored+amount):amount;}
            // Each tool adds one unit on top of any cost of the same key. With costs
            // Wood=3;Stone=2 and the tool Wood, the requirement becomes Wood 4 and Stone 2.
            var required=new Dictionary<string,int>(liveBuildingCosts);foreach(var tool in liveBlueprint.Tools.Split(new[]{';'},StringSplitOptions.RemoveEmptyEntries)){int existing;required[tool]=Math.Max(1,required.TryGetValue(tool,out existing)?existing+1:1);}
            foreach(var cost in required)if(LiveQuantity(cost.Key,"backpack")<cost.Value)liveIngredients.Enqueue(new PlayerCraftItem{Key=cost.Key,Amount=cost.Value-LiveQuantity(cost.Key,"backpack")});
            LiveAdvance(); break;
        case 30:
            // Baselines cover only the costs and not the tools, so stage 34 checks only costs for
            // consumption.
            if(liveIngredients.Count==0){foreach(var cost in liveBuildingCosts)liveBuildBefore[cost.Key]=LiveQuantity(cost.Key,"backpack");LiveAdvance();}
            else{var item=liveIngredients.Dequeue();LiveEquipment(new EquipmentRequest{Action="grant",ItemKey=item.Key,Quantity=item.Amount,TargetContainer="backpack"},(r,current)=>liveStage--);} break;
        case 31:
            {
                RaycastHit hit;
                // The search offset grows by 5 for each failed placement attempt, so a retry tries
                // a different point.
                if (!TryFindFreeBuildPoint(input.Character.Motor, out hit, liveSiteAttempts*5)) { SeekLiveGround(input); break; }
                liveExisting=new HashSet<Guid>(FindObjectsOfType<GoapBuildingTarget>().Select(b=>b.Id));
                liveSite=Guid.Empty;
                SendAutomationBlueprint(liveBlueprint.WorksiteId, hit.point.ToWorldVector3(), 0f);
                // A placement acknowledgement must carry a site id that did not exist before. A
                // retryable rejection clears liveStarted and schedules a restart 1.2 seconds
                // later, for up to six retries. Any other rejection ends the run.
                liveReceive = (packet,current)=>{if(packet.PacketType!=(uint)PacketType.ChatMessage)return;string text=UnitySerializer.Deserialize<string>(packet.PacketData);if(!IsAutomationSystemReply(text))return;string key=AutomationReplyKey(AutomationReplyBody(text));if(key=="site_placed"){if(!TryAutomationPlacedSite(text,out liveSite)||liveExisting.Contains(liveSite))Finish(false,"Live-State building_place invalid placement acknowledgement: "+text,current);return;}if(!IsAutomationRejection(key,text))return;Debug.Log(Tag+string.Format("building_place_reply key={0};attempt={1}",key,liveSiteAttempts));if(RetryableSiteReplies.Contains(key)&&liveSiteAttempts++<6){liveStarted=false;liveNext=Time.realtimeSinceStartup+1.2f;}else Finish(false,"Live-State building_place rejected: "+key,current);};
                // The poll waits for a building target that matches the placed site and the
                // blueprint's worksite.
                livePoll=(current)=>FindObjectsOfType<GoapBuildingTarget>().Any(b=>MatchesAutomationSite(b,liveSite,liveBlueprint.WorksiteId,false));
            }
            break;
        case 32:
            liveReceive = (packet,current) => {
                // A plain "ok" chat reply confirms the delivery.
                if(packet.PacketType==(uint)PacketType.ChatMessage && UnitySerializer.Deserialize<string>(packet.PacketData)=="ok") LiveAdvance();
            };
            GameClient.RequestDeliverToSite(liveSite.ToString("D"));
            break;
        case 33: livePoll=(current)=>FindObjectsOfType<GoapBuildingTarget>().Any(b=>b.Id==liveSite&&b.Completed); break;
        case 34:
            // Each cost must have been deducted exactly once from its pre-build baseline.
            LiveEquipment(new EquipmentRequest{Action="snapshot"},(r,current)=>{foreach(var cost in liveBuildingCosts)LiveRequire(LiveQuantity(cost.Key,"backpack")==liveBuildBefore[cost.Key]-cost.Value,"Construction input not atomically consumed: "+cost.Key,current);});
            break;
        case 35:
            // A fresh non-stale snapshot after the acknowledgement must arrive before the final
            // site check.
            liveReceive=(packet,current)=>{if(packet.PacketType==(uint)PacketType.StateSync&&StateSyncBatch.Decode(packet.PacketData).Snapshot&&!ClientStateSync.IsStale)LiveAdvance();};
            LiveSend(PacketType.StateAcknowledge,null); break;
        case 36:
            // The same match as stage 31 runs with its last flag set to true, after the resync.
            livePoll=(current)=>FindObjectsOfType<GoapBuildingTarget>().Any(b=>MatchesAutomationSite(b,liveSite,liveBlueprint.WorksiteId,true));
            break;
        default:
            // Past the last stage, control passes to the GOAP view step if one is expected;
            // otherwise the run is marked done.
            if(expectGoap){ step=Step.GoapView;interactionsEnabled=true;liveInteractionsDone=true; UpdateInteractions(input);} else {liveInteractionsDone=true;step=Step.Done;} break;
        }
    }
}
