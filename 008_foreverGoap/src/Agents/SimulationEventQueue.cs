/*
 * Holds the data for scheduled simulation events: a validated owner, region and authority-epoch
 * context, an immutable event with internal bookkeeping fields, and a flat, mutable snapshot of
 * the same values that Clone can copy.
 */
using System;

namespace forever.Goap.Agents;

public sealed class SimulationEventContext
{
    public string OwnerId { get; }
    public string RegionId { get; }
    public long AuthorityEpoch { get; }
    /// <summary>
    /// Null or whitespace owner and region ids and a negative epoch are rejected; epoch 0 is
    /// accepted.
    /// </summary>
    public SimulationEventContext(string ownerId,string regionId,long authorityEpoch)
    {
        if(string.IsNullOrWhiteSpace(ownerId))throw new ArgumentException("Owner is required.",nameof(ownerId));
        if(string.IsNullOrWhiteSpace(regionId))throw new ArgumentException("Region is required.",nameof(regionId));
        if(authorityEpoch<0)throw new ArgumentOutOfRangeException(nameof(authorityEpoch));
        OwnerId=ownerId;RegionId=regionId;AuthorityEpoch=authorityEpoch;
    }
}
public sealed class ScheduledSimulationEvent
{
    public string Id{get;}
    public double DueTimeHours{get;}
    public int Priority{get;}
    public long Revision{get;}
    public SimulationEventContext Context{get;}
    /// <summary>
    /// Starts at -1 and, like CheckpointEntry, can only be set from inside this assembly.
    /// </summary>
    internal int HeapIndex=-1;
    internal SimulationEventSnapshot? CheckpointEntry;
    internal ScheduledSimulationEvent(string id,double dueTimeHours,int priority,long revision,SimulationEventContext context)
    {Id=id;DueTimeHours=dueTimeHours;Priority=priority;Revision=revision;Context=context;}
}

public sealed class SimulationEventSnapshot
{
    public string Id{get;set;}="";
    public double DueTimeHours{get;set;}
    public int Priority{get;set;}
    public long Revision{get;set;}
    public string OwnerId{get;set;}="";
    public string RegionId{get;set;}="";
    public long AuthorityEpoch{get;set;}
    public long ActionRevision{get;set;}
    /// <summary>
    /// Every property is a string or a value type, so the copy shares no mutable state with the
    /// source.
    /// </summary>
    public SimulationEventSnapshot Clone()=>new SimulationEventSnapshot{Id=Id,DueTimeHours=DueTimeHours,Priority=Priority,Revision=Revision,OwnerId=OwnerId,RegionId=RegionId,AuthorityEpoch=AuthorityEpoch,ActionRevision=ActionRevision};
}
