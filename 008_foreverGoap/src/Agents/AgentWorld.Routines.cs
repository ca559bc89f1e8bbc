/*
 * Runs resident behaviours as iterator routines that yield Step values (moves, timed work, waits,
 * checkpoints) for the caller to execute, and resume from the phase string stored in the
 * resident's SimulationState.CurrentAction. Production spends recipe inputs at the start of each
 * cycle and records them in ProduceActionState, so RefundProduceCycle can return them if the cycle
 * is cancelled. Construction carries at most four units from storage to a site under a
 * reservation, then delivers them one unit per work step. Social routines gather residents into
 * shared Conversation sessions, and the remaining helpers check stock, surplus and harvest
 * outputs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using forever.Goap;
using forever.Goap.Protocol;

namespace forever.Goap.Agents;

public sealed partial class AgentWorld
{
    /// <summary>
    /// Phases run approach_worksite, then produce_ready and producing in a loop, with a checkpoint
    /// after each change so a resumed routine re-enters at the recorded phase. Each cycle spends
    /// inputs in produce_ready and adds outputs after the work step in producing.
    /// </summary>
    private IEnumerator<Step> ProduceRoutine(Resident r,TaskRun task,RecipeDef recipe,Building site)
    {
        ResidentSimulationState state=r.Record.SimulationState;
        ProduceActionState produce=state.Produce;
        Settlement s=settlementById[produce.SettlementId];
        // A routine resumed in a later phase skips the walk to the worksite.
        if(state.CurrentAction=="approach_worksite"){
            yield return MoveTo(site.Record.Position,site.Radius+1.5,false);
            SetCurrentTaskState(r,task,"produce_ready",state.Goal);
            yield return new CheckpointStep();
        }
        while(true){
            if(state.CurrentAction=="produce_ready"){
                // A deferred interrupt ends the task before a new cycle starts.
                if(produce.DeferredInterruptReason.Length>0){ Fail(r,produce.DeferredInterruptReason); yield break; }
                // At most four cycles run per task. Missing inputs before the first cycle records
                // missing_inputs. Once a cycle has finished, running out of inputs or demand ends
                // the task quietly with no fail reason. StillWanted is only checked after the
                // first cycle.
                if(produce.CompletedCycles>=4||!HasInputs(s,recipe)||(produce.CompletedCycles>0&&!StillWanted(s,recipe))){
                    if(produce.CompletedCycles==0) Fail(r,"missing_inputs");
                    yield break;
                }
                ProductionEffect effect=EffectOf(site);
                // The roll depends only on the command and the cycle index, so a replayed cycle
                // gets the same output.
                double roll=ProduceOutputRoll(task.CommandId,produce.CompletedCycles);
                Dictionary<string,int> consumed=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string,int> consumedQuality=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
                // Units are taken one at a time so the stored quality can be read before and after
                // each take. The difference is summed per key, and RefundProduceCycle adds that
                // sum back.
                foreach(ResourceSelector input in recipe.Inputs){
                    for(int taken=0;taken<input.Amount;taken++){
                        string key=PickStock(s,input);
                        int qualityBefore=s.Record.StockQuality.TryGetValue(key,out int qb)?qb:0;
                        TakeStock(s,key,1);
                        int qualityAfter=s.Record.StockQuality.TryGetValue(key,out int qa)?qa:0;
                        consumed[key]=consumed.TryGetValue(key,out int count)?count+1:1;
                        consumedQuality[key]=consumedQuality.TryGetValue(key,out int sum)?sum+qualityBefore-qualityAfter:qualityBefore-qualityAfter;
                    }
                }
                // The inputs are recorded here, before the checkpoint, so a cancellation from this
                // point on can refund them.
                produce.CycleInputsConsumed=true;produce.CycleInputs=consumed;produce.CycleInputQuality=consumedQuality;
                produce.CycleQuality=catalog.ClampQuality(recipe.BaseQuality+effect.QualityDelta);
                produce.CycleOutputFactor=effect.OutputFactor;
                produce.CycleWorkSeconds=CycleSeconds(recipe,effect);
                produce.CycleWorkStarted=false;
                produce.CycleOutputRoll=roll;
                // The output amount is fixed when the inputs are spent, not when the work step
                // ends.
                produce.CycleOutputAmount=ProduceOutputAmount(recipe,effect.OutputFactor,roll);
                SetCurrentTaskState(r,task,"producing",state.Goal);Dirty=true;
                yield return new CheckpointStep();
            }
            if(state.CurrentAction!="producing"){Fail(r,"invalid_produce_phase");yield break;}
            // The work step is yielded for a fresh cycle, and again on resume while the state
            // still shows zero or more seconds of remaining work.
            if(!produce.CycleWorkStarted||state.WorkRemainingSeconds>=0)
            {
                produce.CycleWorkStarted=true;
                yield return new WorkStep{Seconds=produce.CycleWorkSeconds,Activity="producing"};
            }
            int amount=produce.CycleOutputAmount;
            // Each output key receives the full amount. An amount of zero or less adds nothing and
            // reduces no orders.
            foreach(string output in recipe.Outputs)
            {
                if(amount<=0)break;
                StockLedger.Add(s.Record,output,amount,produce.CycleQuality);ReduceOrder(s,output,amount);
            }
            // Units count every output: an amount of 3 with two outputs adds 6. The operands are
            // widened to long before multiplying.
            long units=(long)Math.Max(0,amount)*(long)recipe.Outputs.Count;
            ProducedUnits+=units;produce.OutputUnits+=units;produce.LastOutputRoll=produce.CycleOutputRoll;produce.LastOutputAmount=amount;
            // The cycle is cleared after the output is credited, so a later cancellation finds
            // CycleInputsConsumed false and refunds nothing.
            produce.CompletedCycles++;ClearProduceCycle(produce);
            SetCurrentTaskState(r,task,"produce_ready",state.Goal);Dirty=true;
            yield return new CheckpointStep();
        }
    }

    /// <summary>
    /// Resets every per-cycle field. A roll of -1 marks that no roll has been drawn, which is
    /// outside the [0,1) range of ProduceOutputRoll.
    /// </summary>
    private static void ClearProduceCycle(ProduceActionState produce)
    {
        produce.CycleInputsConsumed=false;
        produce.CycleInputs=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
        produce.CycleInputQuality=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
        produce.CycleQuality=0;produce.CycleOutputFactor=0d;produce.CycleWorkSeconds=0d;
        produce.CycleWorkStarted=false;produce.CycleOutputRoll=-1d;produce.CycleOutputAmount=0;
    }

    /// <summary>
    /// The roll in [0,1) rounds the scaled amount up or down at random. With OutputAmount 2, factor
    /// 1.25 and roll 0.6 the result is floor(3.1) = 3, and a roll of 0.4 gives floor(2.9) = 2. An
    /// OutputAmount below 1 counts as 1.
    /// </summary>
    private static int ProduceOutputAmount(RecipeDef recipe,double factor,double roll)
        => (int)Math.Floor(Math.Max(1,recipe.OutputAmount)*factor+roll);

    // Output scale must survive crash recovery. Seed a command/cycle PRF instead
    // of drawing when the previous scheduler pass happened to run.
    private static double ProduceOutputRoll(Guid commandId,int cycle)
    {
        using SHA256 hash=SHA256.Create();
        // SHA-256 of a tagged string that joins the command id and the cycle index with "|".
        // Invariant culture keeps the cycle digits the same on every machine.
        byte[] seed=hash.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|",
            "produce-output-roll:v2",commandId.ToString("N"),cycle.ToString(CultureInfo.InvariantCulture))));
        // The first eight hash bytes are read as a ulong and shifted right by 11 to keep 53 bits.
        // Multiplying by 2^-53 gives a double in [0,1) that is exactly representable.
        return (BitConverter.ToUInt64(seed,0)>>11)*(1d/(1UL<<53));
    }

    /// <summary>
    /// Refunds only when the task is the resident's active command and its current cycle has spent
    /// inputs. The cycle state is cleared even when the settlement no longer exists and the inputs
    /// cannot be returned.
    /// </summary>
    private void RefundProduceCycle(Resident r,TaskRun task)
    {
        ResidentSimulationState state=r.Record.SimulationState;
        ProduceActionState? produce=state.ActiveCommandId==task.CommandId?state.Produce:null;
        if(produce==null||!produce.CycleInputsConsumed)return;
        if(settlementById.TryGetValue(produce.SettlementId,out Settlement? s)){
            foreach(var consumed in produce.CycleInputs){
                // Adds the refunded count to the current ledger amount and writes the total back
                // to the stock entry for that key.
                s.Record.Stock[consumed.Key]=StockLedger.Amount(s.Record,consumed.Key)+consumed.Value;
                int quality=produce.CycleInputQuality.TryGetValue(consumed.Key,out int q)?q:0;
                // Quality is stored as a per-key sum, so the recorded quality drop is added back.
                // Zero or negative drops are skipped.
                if(quality>0)s.Record.StockQuality[consumed.Key]=(s.Record.StockQuality.TryGetValue(consumed.Key,out int sum)?sum:0)+quality;
            }
            Diagnostics?.Invoke($"[GOAP] production cycle cancelled, inputs returned: resident={r.Record.Id:D} command={task.CommandId:D} reason={task.FailReason}");
        }else Diagnostics?.Invoke($"[GOAP] production cycle cancelled without settlement, inputs lost: resident={r.Record.Id:D} command={task.CommandId:D}");
        ClearProduceCycle(produce);Dirty=true;
    }

    /// <summary>
    /// Phases run to_storage, to_worksite, then delivering. A resumed routine re-enters at the
    /// stored phase, and the local phase variable lets a fresh pickup fall straight through to the
    /// next phase.
    /// </summary>
    private IEnumerator<Step> ConstructRoutine(Resident r, TaskRun task, Building site)
    {
        Settlement s=r.Settlement!;
        ResidentSimulationState state=r.Record.SimulationState;
        string phase=state.CurrentAction;
        if(phase=="to_storage"){
            Building storage=StorageFor(s,r.Record.Position);
            yield return MoveTo(storage.Record.Position,storage.Radius+2,true);
            // The walk to storage can take time, so ownership of the site is checked again after
            // the move.
            if(site.Record.SettlementId!=s.Record.Id){Fail(r,"territory_changed");yield break;}
            // Only open input slots (remaining > 0) are considered, so every index
            // picked here has outstanding demand.
            int pickup=site.Record.OwnerPlayer.Length>0?NextPlayerConstructionCost(s,site):NextConstructionCost(s,site);
            if(site.Record.Completed||pickup<0){Fail(r,"missing_materials");yield break;}
            ResourceSelector selected=site.Blueprint.Costs[pickup];
            // For player-owned sites, the first stock key that matches the slot and still has
            // surplus beyond all open construction demand is used. Other sites use PickStock.
            string key=site.Record.OwnerPlayer.Length>0?s.Record.Stock.First(p=>PlayerSurplus(s,p.Key)>0&&catalog.Matches(selected,p.Key)).Key:PickStock(s,selected);
            // Amount is the smallest of 4, the stack size, the stock on hand and the slot's
            // outstanding need. For example, stack 10, stock 7 and need 3 gives 3.
            int amount=Math.Min(4,Math.Min(catalog.StackSize(key),Math.Min(s.Record.Stock[key],Outstanding(s,site,pickup))));
            if(site.Record.OwnerPlayer.Length>0) amount=Math.Min(amount,PlayerSurplus(s,key));
            if(amount<=0){Fail(r,"missing_surplus");yield break;}
            // TakeStock's return value is kept as the quality of the carried stack.
            r.Record.CarryQuality=TakeStock(s,key,amount);
            r.Record.CarryKey=key;
            r.Record.CarryAmount=amount;
            // The reservation id is built from the seed, resident, command, site, slot and pickup
            // count. The checked increment throws on overflow instead of wrapping to a reused
            // sequence.
            state.ReservationId=StableOperationId.ConstructionReservation(options.Seed,r.Record.Id,task.CommandId,site.Record.Id,pickup,state.PickupSequence);
            state.PickupSequence=checked(state.PickupSequence+1);
            state.ReservationResourceKey=key;
            state.ReservationAmount=amount;
            // The site's revision is remembered so a change made during the walk can be detected
            // on arrival.
            state.ExpectedWorksiteRevision=site.Record.Revision;
            SetCurrentTaskState(r,task,"to_worksite",state.Goal);Dirty=true;
            yield return new CheckpointStep();
            phase="to_worksite";
        }
        if(phase=="to_worksite"){
            // A resumed to_worksite phase needs a live reservation that matches what the resident
            // is carrying.
            if(state.ReservationId==Guid.Empty||state.ReservationAmount<=0||r.Record.CarryAmount<=0||
                !string.Equals(state.ReservationResourceKey,r.Record.CarryKey,StringComparison.OrdinalIgnoreCase)){Fail(r,"reservation_missing");yield break;}
            yield return MoveTo(site.Record.Position,site.Radius+2,true);
            // A changed revision fails the trip only when the site is completed or no open slot
            // still accepts the carried key.
            if(state.ExpectedWorksiteRevision!=site.Record.Revision){
                state.ExpectedWorksiteRevision=site.Record.Revision;
                if(site.Record.Completed||FirstOpenCost(site,r.Record.CarryKey)<0){Fail(r,"worksite_changed");yield break;}
            }
            SetCurrentTaskState(r,task,"delivering",state.Goal);
            yield return new CheckpointStep();
        }else if(phase!="delivering"){Fail(r,"invalid_construction_phase");yield break;}
        int delivered = 0;
        // At most four units are delivered per run, each followed by a checkpoint.
        while(!site.Record.Completed && r.Record.CarryAmount>0 && delivered<4)
        {
            if(site.Record.SettlementId!=s.Record.Id)
            {
                Fail(r,"territory_changed");
                yield break;
            }
            state.ExpectedWorksiteRevision=site.Record.Revision;
            int index=-1;
            // Chooses the first slot that is still short and matches the carried key.
            for(int i=0;i<site.Blueprint.Costs.Count;i++)if(site.Record.Delivered[i]<site.Blueprint.Costs[i].Amount&&catalog.Matches(site.Blueprint.Costs[i],r.Record.CarryKey)){index=i;break;}
            // No matching slot ends the loop. If nothing was delivered in this run, the task
            // records missing_materials.
            if(index<0)break;
            yield return new WorkStep{Seconds=ConstructionSecondsPerUnit(site.Blueprint),Activity="building"};
            if(site.Record.SettlementId!=s.Record.Id)
            {
                Fail(r,"territory_changed");
                yield break;
            }
            // The slot and site are checked again after the work step, before any unit is
            // credited.
            if(site.Record.Completed || site.Record.Delivered[index]>=site.Blueprint.Costs[index].Amount)
            {
                // The slot was filled or the site completed during the work step.
                // Keep the carried stack rather than crediting the site.
                continue;
            }
            // Each credited unit bumps the site revision, and the resident's expected revision
            // follows so it does not see its own change as a conflict.
            site.Record.Delivered[index]++;
            site.Record.Revision++;
            state.ExpectedWorksiteRevision=site.Record.Revision;
            r.Record.CarryAmount--; if(r.Record.CarryAmount==0){r.Record.CarryKey="";r.Record.CarryQuality=0;}
            // Keep durable recovery state in step for the next deposit/retry.
            state.ReservationAmount=r.Record.CarryAmount;
            // Once the carried stack is empty, the reservation is cleared so a resumed to_worksite
            // phase fails its reservation check.
            if(state.ReservationAmount==0){state.ReservationId=Guid.Empty;state.ReservationResourceKey="";}
            delivered++;
            // The site completes when every slot is filled. This marks homes for refresh and
            // clears the footprint radius plus one.
            if(site.Blueprint.Costs.Select((c,k)=>site.Record.Delivered[k]>=c.Amount).All(x=>x)){site.Record.Completed=true;homesDirty=true;adapter.ClearFootprint(site.Record.Position,site.Radius+1);}
            // Decision time is set to now so the scheduler reconsiders this resident right after
            // each unit.
            state.StateVersion++;state.SimulationTimeHours=Hours;state.NextDecisionTimeHours=Hours;SchedulerDecisionChanged(r);Dirty=true;
            yield return new CheckpointStep();
        }
        if(delivered==0)Fail(r,"missing_materials");
    }

    /// <summary>
    /// Stock on hand minus the outstanding need of every incomplete building with a blueprint,
    /// counting only slots that match the key, including the site being supplied. For example,
    /// stock 10 with open needs of 3 and 4 gives 3. The result never drops below zero.
    /// </summary>
    private int PlayerSurplus(Settlement s,string key)
    {
        s.Record.Stock.TryGetValue(key,out int available);
        foreach(Building p in s.Buildings.Where(b=>!b.Record.Completed&&b.Blueprint!=null))
            for(int i=0;i<p.Blueprint.Costs.Count;i++)
                if(catalog.Matches(p.Blueprint.Costs[i],key))available-=Math.Max(0,p.Blueprint.Costs[i].Amount-p.Record.Delivered[i]);
        return Math.Max(0,available);
    }

    /// <summary>
    /// Returns the first slot with outstanding need for which some stock key has positive surplus,
    /// or -1 when there is none.
    /// </summary>
    private int NextPlayerConstructionCost(Settlement s,Building site)
    {
        for(int i=0;i<site.Blueprint.Costs.Count;i++)
            if(Outstanding(s,site,i)>0&&s.Record.Stock.Any(p=>PlayerSurplus(s,p.Key)>0&&catalog.Matches(site.Blueprint.Costs[i],p.Key)))return i;
        return -1;
    }

    /// <summary>
    /// Picks a bed position in this order: the building of the task's site if it is known, then the
    /// settlement centre, then the resident's own position. The routine then waits until the wake
    /// condition holds.
    /// </summary>
    private IEnumerator<Step> SleepRoutine(Resident r)
    {
        ResidentSimulationState state=r.Record.SimulationState;
        Vec3 bed=r.Task!=null && r.Task.SiteId != Guid.Empty && buildingById.TryGetValue(r.Task.SiteId, out Building? home)
            ? home.Record.Position : r.Settlement?.Record.Center ?? r.Record.Position;
        // A resident already resting, as on resume, does not walk again.
        if(state.CurrentAction!="resting") yield return MoveTo(bed,3,false);
        r.Sleeping=true;
        if(state.CurrentAction!="resting")
        {
            SetCurrentTaskState(r,r.Task,"resting",state.Goal);
            yield return new CheckpointStep();
        }
        // && binds tighter than ||. The resident wakes when energy is at least 0.98 outside night
        // hours, or when hunger reaches 0.95 while energy is at least 0.5.
        yield return new UntilStep{Activity="sleeping",Condition=()=>r.Record.Energy>=.98f&&!SimTime.IsNight(adapter.LocalHour(r.Record.Position))||r.Record.Hunger>=.95f&&r.Record.Energy>=.5f};
        r.Sleeping=false;
    }

    // Another villager can be asleep, hungry or exhausted at check time.
    private bool ConversationReady(Resident r)
        => !r.Sleeping && r.Record.Hunger<.55f && r.Record.Energy>=.15f;

    /// <summary>
    /// The target must be another resident in the same settlement, idle or already conversing,
    /// ready to talk, and within the reprojection tolerance. When not already conversing, it must
    /// also be socially hungry (above 0.5) or an unpartnered adult.
    /// </summary>
    private bool SocialCandidate(Resident r,Resident other)
        => !ReferenceEquals(other,r)&&ReferenceEquals(other.Settlement,r.Settlement)
            &&(other.Task==null||other.Conversation!=null)
            && ConversationReady(other)&&(other.Conversation!=null||other.Record.Social>.5f||(!IsChild(other)&&other.Record.PartnerId==Guid.Empty))
            // A resident already being approached is only a target while it
            // holds a conversation; second-order approaches are not allowed.
            && (other.SocialApproaches.Count==0||other.Conversation!=null)
            && Vec3.Distance(r.Record.Position,other.Record.Position)<=ReprojectToleranceMetres;

    // Only the instance registered for a resident's id counts as present.
    private bool Present(Resident r)
        => residentById.TryGetValue(r.Record.Id,out Resident? current)&&ReferenceEquals(current,r);

    private bool ValidSocialTask(Resident r,TaskRun task)
    {
        if(!Present(r)||!ConversationReady(r))return false;
        if(r.Conversation!=null)
            // Re-validate the complete session.  A partner who later becomes
            // sleepy must leave alone, and a third participant who remains ready
            // may continue by itself instead of aborting the valid pair.
            return r.Conversation.Participants.Contains(r)
                   && r.Conversation.Participants.Any(other=>!ReferenceEquals(other,r)&&Present(other)&&ReferenceEquals(other.Settlement,r.Settlement)&&ConversationReady(other)&&Vec3.Distance(r.Record.Position,other.Record.Position)<=3);
        // While still approaching, the target must still list this resident among its approachers
        // and still meet the candidate rules.
        Resident? other=task.SocialTarget;
        return other!=null&&Present(other)&&ReferenceEquals(other.Settlement,r.Settlement)&&ConversationReady(other)
               && other.SocialApproaches.Contains(r)
               && (other.Task==null||other.Conversation!=null)
               && (other.Conversation!=null||other.Record.Social>.5f||(!IsChild(other)&&other.Record.PartnerId==Guid.Empty))
               && Vec3.Distance(r.Record.Position,other.Record.Position)<=ReprojectToleranceMetres;
    }

    /// <summary>
    /// With two or more residents left, the session continues and each participant's stored list is
    /// rewritten. Otherwise every remaining resident is removed, and any socialize task among them
    /// is finished.
    /// </summary>
    private void LeaveConversation(Resident r,string reason)
    {
        Conversation? session=r.Conversation;
        if(session==null)return;
        r.Conversation=null;session.Participants.Remove(r);
        if(session.Participants.Count>=2)
        {
            foreach(Resident other in session.Participants)
            {
                // Ids are sorted so the stored participant list does not depend on join order.
                other.Record.SimulationState.Social.Participants=session.Participants.Select(x=>x.Record.Id).OrderBy(x=>x).ToList();
                SetCurrentTaskState(other,other.Task,other.Record.SimulationState.CurrentAction,other.Goal);
            }
            return;
        }
        // One remaining participant cannot honour an admitted conversation.
        // Dissolve the pair deterministically instead of leaving an arbitrary
        // final participant pinned for the rest of the day.
        foreach(Resident other in session.Participants.ToList())
        {
            other.Conversation=null;session.Participants.Remove(other);
            // Only socialize tasks are finished here. Other tasks keep running, though the
            // resident has still left the session.
            if(other.Task?.Kind!="socialize")continue;
            TaskRun orphan=other.Task;
            // An empty reason keeps any fail reason the orphaned task already has.
            if(reason.Length>0)orphan.FailReason=reason;
            FinishTask(other,orphan);
        }
    }

    /// <summary>
    /// Joins only within 3 metres and only while the social task is still valid. An idle target
    /// with no session is given a new session and a socialize task running ConversationRoutine.
    /// </summary>
    private bool JoinConversation(Resident r,Resident other)
    {
        if(!ValidSocialTask(r,r.Task)||Vec3.Distance(r.Record.Position,other.Record.Position)>3)return false;
        Conversation session=other.Conversation??new Conversation();
        if(other.Conversation==null)
        {
            // The other endpoint must own a compatible task.  This never stamps
            // a settled terminal socialization/play task as active socialize.
            if(other.Task!=null)return false;
            other.Conversation=session;session.Participants.Add(other);
            other.Task=new TaskRun{
                CommandId=Guid.NewGuid(),Kind="socialize",Target=r.Record.Id.ToString("N"),
                Routine=ConversationRoutine(other)
            };
            other.Record.SimulationState.Social=new SocialActionState();
            SetCurrentTaskState(other,other.Task,"social_participating",other.Goal);
            other.Goal=IsChild(other)?"leisure/play_learn":"social/conversation";
        }
        r.Conversation=session;session.Participants.Add(r);
        // The approach is consumed, so the target's approacher list and this resident's
        // SocialTarget no longer refer to each other.
        other.SocialApproaches.Remove(r);
        r.Task.SocialTarget=null;
        r.Activity=IsChild(r)?"learning":"socializing";other.Activity=IsChild(other)?"learning":"socializing";
        foreach(Resident participant in session.Participants)
        {
            SocialActionState progress=participant.Record.SimulationState.Social;
            progress.SessionId=session.Id;
            // Each participant draws a duration of 30 to 50 seconds once. A duration already set,
            // as on resume, is kept.
            if(progress.DurationSeconds<=0)progress.DurationSeconds=30+random.NextDouble()*20;
            progress.Participants=session.Participants.Select(x=>x.Record.Id).OrderBy(x=>x).ToList();
            SetCurrentTaskState(participant,participant.Task,"social_participating",participant.Goal);
        }
        return true;
    }

    /// <summary>
    /// The approach tolerance of 2.5 m sits inside the 3 m join limit. On success, the conversation
    /// steps are forwarded from the inner routine, which the using statement disposes.
    /// </summary>
    private IEnumerator<Step> SocializeRoutine(Resident r,Resident other)
    {
        yield return new MoveStep{Target=other.Record.Position,Tolerance=2.5,RequirePath=true};
        if(!JoinConversation(r,other))Fail(r,"conversation_unavailable");
        else
        {
            yield return new CheckpointStep();
            using IEnumerator<Step> participation=ConversationRoutine(r);
            while(participation.MoveNext())yield return participation.Current;
        }
    }

    /// <summary>
    /// Waits out the drawn duration, then applies the effects once: social need is reset to zero,
    /// and a partnership may form. The Applied flag is checked before and after the wait.
    /// </summary>
    private IEnumerator<Step> ConversationRoutine(Resident r)
    {
        SocialActionState progress=r.Record.SimulationState.Social;
        if(progress.Applied)yield break;
        yield return new WorkStep{Seconds=progress.DurationSeconds,Activity=IsChild(r)?"learning":"socializing"};
        // A paused session can resume through the normalized WorkStep before
        // CompleteWork's Applied guard has chance to run.  Never re-apply effects.
        if(progress.Applied)yield break;
        if(!ValidSocialTask(r,r.Task))
        {
            Fail(r,"conversation_unavailable");yield break;
        }
        // Applied is set before the checkpoint, so a resume after this point leaves at the first
        // guard.
        r.Record.Social=0;progress.Applied=true;
        SetCurrentTaskState(r,r.Task,"social_applied",r.Goal);
        // Pick the nearest unpartnered adult of a different gender who is
        // present in the same conversation.
        Resident? other=r.Conversation!.Participants.Where(x=>!ReferenceEquals(x,r)
            && Present(x)
            && Vec3.Distance(r.Record.Position,x.Record.Position)<=3
            && x.Record.PartnerId==Guid.Empty && !IsChild(x)
            && x.Record.Gender!=r.Record.Gender)
            .OrderBy(x=>Vec3.Distance(r.Record.Position,x.Record.Position)).ThenBy(x=>x.Record.Id).FirstOrDefault();
        // Both sides are partnered together and homes are marked for refresh. The chance is drawn
        // only when a suitable partner exists and this resident is an unpartnered adult.
        if(other!=null&&r.Record.PartnerId==Guid.Empty&&!IsChild(r)&&random.NextDouble()<options.PartnerChance)
        {r.Record.PartnerId=other.Record.Id;other.Record.PartnerId=r.Record.Id;homesDirty=true;}
        yield return new CheckpointStep();
    }

    /// <summary>
    /// Expects the task to carry a movement target. After arriving and checkpointing as loitering,
    /// it idles for 20 seconds.
    /// </summary>
    private IEnumerator<Step> WanderRoutine(Resident r)
    {
        ResidentSimulationState state=r.Record.SimulationState;
        if(state.CurrentAction!="loitering")
        {
            yield return MoveTo(r.Task!.MovementTarget!.Value,2,false);
            SetCurrentTaskState(r,r.Task,"loitering",state.Goal);
            yield return new CheckpointStep();
        }
        yield return new WorkStep{Seconds=20,Activity=IsChild(r)?"playing":"resting"};
    }

    /// <summary>
    /// Only records the reason on the current task. The calling routine must still yield break to
    /// stop.
    /// </summary>
    private void Fail(Resident r,string reason){ if(r.Task!=null)r.Task.FailReason=reason; }
    /// <summary>
    /// Clamps the carried amount to between 1 and the stack size, so an amount of 0 becomes 1 and
    /// 30 with a stack of 20 becomes 20. Carried quality is reset to zero.
    /// </summary>
    private void Carry(Resident r,string key,int amount){r.Record.CarryKey=key;r.Record.CarryAmount=Math.Max(1,Math.Min(amount,catalog.StackSize(key)));r.Record.CarryQuality=0;}
    /// <summary>
    /// The target "food" matches any harvest recipe with a food output. Other targets match an
    /// output by name, ignoring case. Each worksite kind of a matching recipe yields one pair.
    /// </summary>
    private List<(RecipeDef Recipe,string Kind)> HarvestSources(string target)
    {
        bool food=string.Equals(target,"food",StringComparison.OrdinalIgnoreCase);
        List<(RecipeDef,string)> result=new List<(RecipeDef,string)>();
        foreach(RecipeDef recipe in catalog.Recipes.Where(x=>x.IsHarvest))
        {
            bool matches=food?recipe.Outputs.Any(catalog.IsFood):recipe.Outputs.Any(o=>string.Equals(o,target,StringComparison.OrdinalIgnoreCase));
            if(matches)foreach(string kind in recipe.WorksiteKinds)result.Add((recipe,kind));
        }
        return result;
    }
    /// <summary>
    /// Precedence: the site's own harvested key, then the target if the recipe outputs it, then an
    /// output that the site id starts with or contains, then the first output, and finally the
    /// target itself.
    /// </summary>
    private string HarvestOutput(RecipeDef recipe,WorksiteDef? site,string target)
    {
        if(site!=null&&site.HarvestedResourceKey.Length>0)return site.HarvestedResourceKey;
        if(recipe.Outputs.Any(o=>string.Equals(o,target,StringComparison.OrdinalIgnoreCase)))return target;
        if(site!=null)
        {
            // The prefix test ignores case, but Contains is an ordinal, case-sensitive match.
            string? legacy=recipe.Outputs.FirstOrDefault(o=>site.Id.StartsWith(o,StringComparison.OrdinalIgnoreCase)||site.Id.Contains(o));
            if(legacy!=null)return legacy;
        }
        return recipe.Outputs.FirstOrDefault()??target;
    }
    /// <summary>
    /// Each input selector reserves its amount against the first matching stock key, so a later
    /// selector sees less. For example, with 3 planks and two selectors each needing 2 planks, the
    /// second sees only 1 and the check fails.
    /// </summary>
    private bool HasInputs(Settlement s,RecipeDef recipe)
    {
        Dictionary<string,int> reserved=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
        foreach(ResourceSelector input in recipe.Inputs.Concat(recipe.Tools))
        {
            // Sums the matching stock, minus what earlier input selectors have already reserved on
            // each key.
            int available=s.Record.Stock.Where(x=>catalog.Matches(input,x.Key)).Sum(x=>x.Value-(reserved.TryGetValue(x.Key,out int r)?r:0));
            if(available<input.Amount)return false;
            // Reserve each consumed input so a later selector of the same recipe
            // does not count the same stock twice.  Tools are not consumed and
            // are only aggregate-checked.
            if(recipe.Inputs.Contains(input))
                foreach(var stock in s.Record.Stock.Where(x=>catalog.Matches(input,x.Key)).Take(1))
                    reserved[stock.Key]=(reserved.TryGetValue(stock.Key,out int r)?r:0)+input.Amount;
        }
        return true;
    }
    /// <summary>
    /// Returns -1 for a site without a blueprint. Otherwise it returns the first slot with
    /// outstanding need that PickStock can supply, or -1 when there is none.
    /// </summary>
    private int NextConstructionCost(Settlement s, Building site)
    {
        if(site.Blueprint==null)return -1;
        for(int i=0;i<site.Blueprint.Costs.Count;i++)
            if(Outstanding(s,site,i)>0&&PickStock(s,site.Blueprint.Costs[i])!=null)return i;
        return -1;
    }
}
