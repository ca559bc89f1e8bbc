/*
 * Answers questions about one settlement for a strategy: counts of residents, couples, buildings
 * and stock, need and resource-target shortages, desired role counts, and an ordered list of town
 * directives. As an IFormulaContext it lets strategy formulas read metrics through Metric and call
 * named functions. Those formulas can call back into NeedShortage and ResourceTargetShortage,
 * whose results are cached for the evaluator's lifetime. Condition groups are resolved through
 * Sensor, Check and Satisfied, which drive both role policies and goal selection in Directives.
 * SimTime holds the fixed day-cycle hours used to set IsNight.
 */
using System;
using System.Collections.Generic;
using forever.Goap.Protocol;
using System.Linq;

namespace forever.Goap.Agents;

public sealed class SettlementEvaluator : IFormulaContext
{
    private readonly AgentCatalog catalog;
    private readonly SettlementFact settlement;
    /// <summary>
    /// Entries are never removed, so each need's shortage stays fixed for the life of this
    /// evaluator.
    /// </summary>
    private readonly Dictionary<string,double> needShortage = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Needs currently being evaluated; a need whose formulas reach back to itself gets 0 instead
    /// of recursing.
    /// </summary>
    private readonly HashSet<string> evaluatingNeeds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string,double> targetShortage=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Exposed to formulas as "target" and "plannedSupply"; NeedShortage sets them for the need it
    /// evaluates and then restores the outer values.
    /// </summary>
    private double currentTarget; private double currentPlannedSupply;
    /// <summary>
    /// Unresolved identifiers, functions (as name()) and sensors (as sensor:id) are recorded here
    /// and read as 0 or null rather than throwing.
    /// </summary>
    public HashSet<string> UnknownSymbols { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A negative residentsPerExtraWorker becomes 0, which turns off worker scaling in
    /// DesiredRoleCount.
    /// </summary>
    public SettlementEvaluator(AgentCatalog catalog,SettlementFact settlement,int residentsPerExtraWorker=0){this.catalog=catalog;this.settlement=settlement;ResidentsPerExtraWorker=Math.Max(0,residentsPerExtraWorker);Strategy=catalog.Strategy(settlement.StrategyId);IsNight=SimTime.IsNight(settlement.LocalHour);}
    public SettlementFact Settlement=>settlement; public StrategyDef Strategy{get;} public bool IsNight{get;} public int ResidentsPerExtraWorker{get;}
    public int ResidentCount=>settlement.Residents.Count; public int AdultCount=>settlement.Residents.Count(r=>!r.IsChild);
    /// <summary>
    /// Each pair is seen from both partners, so the count is halved: A and B pointing at each other
    /// give 2 / 2 = 1.
    /// </summary>
    public int CoupleCount{get{var ids=new HashSet<Guid>(settlement.Residents.Select(r=>r.Id));return settlement.Residents.Count(r=>r.PartnerId!=Guid.Empty&&ids.Contains(r.PartnerId))/2;}}
    /// <summary>
    /// Each pair is visited once, from the partner with the smaller Id, and counts only when both
    /// are adults in the same non-empty home with different genders.
    /// </summary>
    public int GrowthReadyCoupleCount{get{var byId=settlement.Residents.ToDictionary(r=>r.Id);int count=0;foreach(var resident in settlement.Residents){if(resident.PartnerId==Guid.Empty||resident.Id.CompareTo(resident.PartnerId)>0||resident.IsChild||resident.HomeId==Guid.Empty)continue;if(!byId.TryGetValue(resident.PartnerId,out var partner)||partner.IsChild||partner.HomeId!=resident.HomeId)continue;if(resident.Gender==partner.Gender)continue;count++;}return count;}}
    public int RoleCount(string role)=>settlement.Residents.Count(r=>r.JobId.Length>0&&catalog.Covers(r.JobId,role));
    public int Completed(string worksiteId)=>settlement.Buildings.Count(b=>b.Completed&&string.Equals(b.WorksiteId,worksiteId,StringComparison.OrdinalIgnoreCase));
    public int Construction(string worksiteId)=>settlement.Buildings.Count(b=>!b.Completed&&string.Equals(b.WorksiteId,worksiteId,StringComparison.OrdinalIgnoreCase));
    public int CompletedFamily(string worksiteId)=>catalog.Family(worksiteId).Sum(Completed);
    public int ConstructionFamily(string worksiteId)=>catalog.Family(worksiteId).Sum(Construction);
    public int Stored(string resourceKey)=>settlement.Stock.TryGetValue(resourceKey??"",out int v)?v:0;
    /// <summary>
    /// A selector with an explicit key reads that single entry; otherwise every stock entry the
    /// catalog matches is summed.
    /// </summary>
    public int StoredMatching(ResourceSelector selector)=>selector.Key.Length>0?Stored(selector.Key):settlement.Stock.Where(s=>catalog.Matches(selector,s.Key)).Sum(s=>s.Value);
    public int FoodStored=>settlement.Stock.Where(s=>catalog.IsFood(s.Key)).Sum(s=>s.Value);
    /// <summary>
    /// Sites whose worksite has no blueprint are skipped.
    /// </summary>
    public int PendingConstructionDemand(string resourceKey)
    {
        int demand=0; foreach(var site in settlement.Buildings)
        {
            if(site.Completed||!catalog.Blueprints.TryGetValue(site.WorksiteId,out var blueprint))continue;
            for(int i=0;i<blueprint.Costs.Count;i++) if(catalog.Matches(blueprint.Costs[i],resourceKey)) demand+=RemainingCost(site,blueprint,i);
        }
        return demand;
    }
    /// <summary>
    /// Uses the delivered amount when this cost line has one, floored at 0; otherwise estimates
    /// from Progress clamped to 0..1. Example: required 10 and progress 0.35 give ceil(6.5) = 7.
    /// The epsilon stops float error just above a whole number from rounding up one extra unit.
    /// </summary>
    public static int RemainingCost(BuildingFact site,BlueprintDef blueprint,int index)
    {
        if(site.Completed)return 0; int required=blueprint.Costs[index].Amount;
        if(index<site.Delivered.Count)return Math.Max(0,required-site.Delivered[index]);
        return (int)Math.Ceiling(required*(1f-Math.Max(0f,Math.Min(1f,site.Progress)))-1e-6);
    }
    private int CountBuildingsByTags(string[] tags,bool completed)=>settlement.Buildings.Count(b=>b.Completed==completed&&catalog.Worksites.TryGetValue(b.WorksiteId,out var w)&&tags.All(tag=>w.Tags.Contains(tag)));
    private int HouseholdStorageCount(bool includeConstruction)=>settlement.Buildings.Count(b=>(b.Completed||includeConstruction)&&catalog.Worksites.TryGetValue(b.WorksiteId,out var w)&&w.Tags.Contains("household_storage"));
    /// <summary>
    /// Distinct homes, so two partners in one house count once; the partner need not be in this
    /// settlement.
    /// </summary>
    private int CoupleHouseCount=>settlement.Residents.Where(r=>r.PartnerId!=Guid.Empty&&r.HomeId!=Guid.Empty).Select(r=>r.HomeId).Distinct().Count();
    /// <summary>
    /// Example: fill ratio 0.5 and an Apple stack of 20 need 10 per house, so 25 stored food covers
    /// 2 houses, capped at the couple house count; with no completed household storage the result
    /// is 0.
    /// </summary>
    private int CoupleHousesWithFood
    {
        get{
            int couples=CoupleHouseCount;
            if(couples==0||HouseholdStorageCount(false)==0)return 0;
            double ratio=Strategy.HouseholdFoodReadyFillRatio; int requiredPerHouse=Math.Max(1,(int)Math.Ceiling(ratio*catalog.StackSize("Apple")));
            int producedHouses=FoodStored/requiredPerHouse;
            return Math.Min(couples,producedHouses);
        }
    }
    public int HouseholdFoodRequired=>CoupleHouseCount*Math.Max(1,(int)Math.Ceiling(Strategy.HouseholdFoodReadyFillRatio*catalog.StackSize("Apple")));
    /// <summary>
    /// Example: 4 residents and 2 couple houses needing 10 each give max(12, 20 + 8) = 28.
    /// </summary>
    public int FoodReserveTarget=>Math.Max(ResidentCount*3,HouseholdFoodRequired+ResidentCount*2);

    public ProductionDemand Demand=>demand??=ProductionDemand.Compute(catalog,this);
    private ProductionDemand? demand;
    /// <summary>
    /// "target" and "plannedSupply" only carry a need's values while NeedShortage is evaluating it.
    /// A key naming a need yields 1 when that need is short and 0 otherwise.
    /// </summary>
    public double Metric(string key)
    {
        switch(key)
        {
            case "InitialResidentTargetCount": return Strategy.InitialResidents;
            case "residentCount": return ResidentCount; case "residentCoupleCount": return CoupleCount;
            case "target": return currentTarget; case "plannedSupply": return currentPlannedSupply;
            case "plannedCompatibleFoodStorageCount": return HouseholdStorageCount(true);
            case "sharedCoupleHouseCount":return CoupleHouseCount;
            case "sharedCoupleHousesWithReadyFoodStorage":return CoupleHousesWithFood;
            case "householdFoodSupplyShortageCount":return Math.Max(0,CoupleHouseCount-CoupleHousesWithFood);
            case "householdFoodReadyFillRatio":return Strategy.HouseholdFoodReadyFillRatio;
            case "cityStressMultiplier": return 1.0;
            default:
                if(Strategy.Needs.Any(n=>string.Equals(n.Id,key,StringComparison.OrdinalIgnoreCase)))return NeedShortage(key)>0?1:0;
                UnknownSymbols.Add(key);return 0;
        }
    }
    double IFormulaContext.Identifier(string name)=>Metric(name);
    /// <summary>
    /// "reserved" is always 0.
    /// </summary>
    double? IFormulaContext.Function(string name,string argument)
    {
        switch(name)
        {
            case "completed": case "trackedCompleted": return CompletedFamily(argument);
            case "construction": case "trackedConstruction": return ConstructionFamily(argument);
            case "reserved": return 0;
            case "residentRoleCount": return RoleCount(argument); case "stored": return Stored(argument);
            case "stackSize": return catalog.StackSize(argument); case "pendingConstructionDemand":return PendingConstructionDemand(argument);
            case "needActive": return NeedShortage(argument)>0?1:0; case "needShortage": return NeedShortage(argument); case "resourceTargetShortage": return ResourceTargetShortage(argument);
            default: UnknownSymbols.Add(name+"()"); return null;
        }
    }

    /// <summary>
    /// Target and PlannedSupply are evaluated first so the Shortage formula can read them. The
    /// finally block restores outer values and releases the guard even when a formula throws, in
    /// which case nothing is cached. Unknown and re-entrant needs return 0 uncached.
    /// </summary>
    public double NeedShortage(string needId)
    {
        if(needShortage.TryGetValue(needId,out var cached))return cached;
        var need=Strategy.Needs.FirstOrDefault(n=>string.Equals(n.Id,needId,StringComparison.OrdinalIgnoreCase));
        if(need==null||!evaluatingNeeds.Add(needId))return 0;
        double oldTarget=currentTarget,oldPlan=currentPlannedSupply;
        try{currentTarget=need.Target.Evaluate(this);currentPlannedSupply=need.PlannedSupply.Evaluate(this);double value=Math.Max(0,need.Shortage.Evaluate(this));needShortage[needId]=value;return value;}
        finally{currentTarget=oldTarget;currentPlannedSupply=oldPlan;evaluatingNeeds.Remove(needId);}
    }
    public IEnumerable<(NeedDef Need,double Shortage)> ActiveNeeds()=>Strategy.Needs.Select(n=>(Need:n,Shortage:NeedShortage(n.Id))).Where(x=>x.Shortage>0);
    /// <summary>
    /// The desired amount is rounded up first: desired 12.2 with 5 stored gives 13 - 5 = 8, and
    /// overstock gives 0. Unknown ids cache 0.
    /// </summary>
    public double ResourceTargetShortage(string targetId)
    {
        if(targetShortage.TryGetValue(targetId,out var cached))return cached;
        var target=Strategy.ResourceTargets.FirstOrDefault(t=>string.Equals(t.Id,targetId,StringComparison.OrdinalIgnoreCase));
        double value=target==null?0:Math.Max(0,Math.Ceiling(target.DesiredAmount.Evaluate(this))-Stored(target.ResourceKey));
        targetShortage[targetId]=value;return value;
    }
    /// <summary>
    /// With no blocking needs, only the food check applies.
    /// </summary>
    public bool GrowthAvailable=>Strategy.GrowthBlockingNeeds.All(id=>NeedShortage(id)<=0)&&FoodStored>0;
    public int DesiredRoleCount(RolePolicyDef policy)=>DesiredRoleCount(policy,true);
    /// <summary>
    /// Without DesiredCount, capped contributors add their sensor value up to the cap, and others
    /// add Add (or 1) when their sensor is positive. Max rules only lower the ceiling and minimum
    /// rules only raise the total. Scaling then adds ResidentCount / ResidentsPerExtraWorker to
    /// both. Example: total 1.5, max 4, 25 residents at 10 gives ceil(3.5) = 4, within max 6.
    /// </summary>
    public int DesiredRoleCount(RolePolicyDef policy,bool includeScaling)
    {
        double total;
        if(policy.DesiredCount!=null)total=policy.DesiredCount.Evaluate(this);
        else{total=0;foreach(var c in policy.Contributors){double value=Sensor(c);if(c.MaxContribution>0)total+=Math.Min(c.MaxContribution,value);else total+=value>0?(c.Add!=0?c.Add:1):0;}}
        double max=policy.MaxDesiredCount;
        if(policy.MaxDesiredCountFormula!=null)max=Math.Min(max,policy.MaxDesiredCountFormula.Evaluate(this));
        foreach(var rule in policy.MaxRules)if(Satisfied(rule.When))max=Math.Min(max,rule.Count);
        foreach(var rule in policy.MinimumRules)if(Satisfied(rule.When))total=Math.Max(total,rule.Count);
        if(includeScaling&&total>0&&ResidentsPerExtraWorker>0){int extra=ResidentCount/ResidentsPerExtraWorker;total+=extra;max+=extra;}
        return (int)Math.Max(0,Math.Min(max,Math.Ceiling(total-1e-9)));
    }
    /// <summary>
    /// With several policies for one role the largest count wins; with none the result is 0.
    /// </summary>
    public int DesiredRoleCount(string role,bool includeScaling=true)=>Strategy.RolePolicies.Where(p=>string.Equals(p.Role,role,StringComparison.OrdinalIgnoreCase)).Select(p=>DesiredRoleCount(p,includeScaling)).DefaultIfEmpty(0).Max();

    /// <summary>
    /// ConstructionInProgressByAllTags falls back to exact, non-family counts of
    /// FallbackWorksiteIds when no tagged site is under construction. PendingDemandExceedsStored
    /// compares against CompareResourceKey when one is set.
    /// </summary>
    public double Sensor(ConditionDef c) => c.SensorId switch
    {
        "NeedFlag"=>NeedShortage(c.NeedId)>0?1:0,
        "NeedShortageCount"=>NeedShortage(c.NeedId),
        "ResourceTargetShortage"=>ResourceTargetShortage(c.ResourceTargetId),
        "ConstructionInProgress"=>c.WorksiteIds.Sum(ConstructionFamily),
        "CompletedWorksiteCount"=>c.WorksiteTagsAll.Length>0?CountBuildingsByTags(c.WorksiteTagsAll,true):c.WorksiteIds.Sum(CompletedFamily),
        "ConstructionInProgressByAllTags"=>CountBuildingsByTags(c.WorksiteTagsAll,false) is var n && n>0?n:c.FallbackWorksiteIds.Sum(Construction),
        "PendingConstructionDemand"=>PendingConstructionDemand(c.ResourceKey),
        "PendingDemandExceedsStored"=> PendingConstructionDemand(c.ResourceKey)>Stored(c.CompareResourceKey.Length>0?c.CompareResourceKey:c.ResourceKey)?1:0,
        "ResidentCount"=>ResidentCount,"ResidentRoleCount"=>RoleCount(c.Role),"ResidentFemaleCount"=>settlement.Residents.Count(r=>r.Gender==Gender.Female),"ResidentMaleCount"=>settlement.Residents.Count(r=>r.Gender==Gender.Male),"ResidentCoupleCount"=>CoupleCount,"SleepingResidentCount"=>settlement.Residents.Count(r=>r.Sleeping),"GrowthReadyCoupleCount"=>GrowthReadyCoupleCount,"GrowthAvailability"=>GrowthAvailable?1:0,
        "ResidentCountBelow"=>ResidentCount<Metric(c.ThresholdMetricKey)?1:0,
        "ResidentCountAtLeast"=>ResidentCount>=Metric(c.ThresholdMetricKey)?1:0,
        "HasProductionRecipeConsuming"=>catalog.Recipes.Any(r=>r.IsConsume&&r.Inputs.Any(i=>catalog.Matches(i,c.ResourceKey))&&r.WorksiteKinds.Any(k=>Completed(k)>0))?1:0,
        _ => SensorFallback(c),
    };
    private double SensorFallback(ConditionDef c){UnknownSymbols.Add("sensor:"+c.SensorId);return 0;}

    /// <summary>
    /// An unrecognized Comparison falls through to value &gt;= Threshold; equality uses a 1e-9
    /// tolerance.
    /// </summary>
    public bool Check(ConditionDef c)
    {
        double value=Sensor(c);
        return c.Comparison switch { "GreaterThan"=>value>c.Threshold,"LessThan"=>value<c.Threshold,"LessThanOrEqual"=>value<=c.Threshold,"Equal" or "Equals"=>Math.Abs(value-c.Threshold)<1e-9,"NotEqual"=>Math.Abs(value-c.Threshold)>=1e-9,_=>value>=c.Threshold};
    }
    /// <summary>
    /// The sequence is lazy, so evaluation stops at the first deciding result and later sensors may
    /// never run.
    /// </summary>
    public bool Satisfied(ConditionGroup group)
    {
        if(group.IsEmpty)return true;
        var checks=group.Conditions.Select(Check).Concat(group.Groups.Select(Satisfied));
        return group.All?checks.All(x=>x):checks.Any(x=>x);
    }
    /// <summary>
    /// List.Sort is not stable, so directives with equal Priority need not keep goal order.
    /// </summary>
    public List<TownDirective> Directives(string controller="TownCenter")
    {
        var result=new List<TownDirective>();
        foreach(var goal in Strategy.Goals.OrderBy(g=>g.SequenceOrder))
        {
            if(!string.Equals(goal.Controller,controller,StringComparison.OrdinalIgnoreCase)||!Satisfied(goal.Relevance))continue;
            foreach(var action in goal.Actions)
            {
                if(!Satisfied(action.Availability))continue;
                result.Add(new TownDirective{GoalId=goal.Id,Action=action,Priority=action.Priority,TargetWorksiteIds=ResolveTargets(action)});
            }
        }
        result.Sort((a,b)=>b.Priority.CompareTo(a.Priority));return result;
    }
    /// <summary>
    /// Targets come from the first source that yields any: conditional targets whose need is short
    /// (SourceFact read as a need id); then, for build_storage, each active need's preferred or
    /// first related storage worksite; then the fixed TargetWorksiteIds.
    /// </summary>
    private List<string> ResolveTargets(StrategyActionDef action)
    {
        var result=new List<string>();
        foreach(var conditional in action.ConditionalTargets)
        {
            string needId=conditional.SourceFact; string worksiteId=conditional.TargetFact;
            if(worksiteId.Length>0&&NeedShortage(needId)>0)result.Add(worksiteId);
        }
        if(result.Count==0&&string.Equals(action.Kind,"build_storage",StringComparison.OrdinalIgnoreCase))
        {
            foreach(var need in ActiveNeeds())
            {
                string worksiteId=need.Need.PreferredWorksiteId.Length>0?need.Need.PreferredWorksiteId:(need.Need.RelatedWorksiteIds.FirstOrDefault()??"");
                if(worksiteId.Length>0&&catalog.Worksites.TryGetValue(worksiteId,out var w)&&w.IsStorage)result.Add(worksiteId);
            }
        }
        if(result.Count==0)result.AddRange(action.TargetWorksiteIds);return result;
    }
}

public static class SimTime
{
    public const double SunriseHour=6; public const double SunsetHour=21; public const double WorkStartHour=7; public const double WorkEndHour=19;
    public static bool IsNight(double localHour)=>localHour<SunriseHour||localHour>=SunsetHour;
    public static bool IsWorkHour(double localHour)=>localHour>=WorkStartHour&&localHour<WorkEndHour;
    /// <summary>
    /// Results fall in 0 up to but not including 24: -3 becomes 21, and 25 becomes 1.
    /// </summary>
    public static double Wrap(double hour){hour%=24;return hour<0?hour+24:hour;}
}
