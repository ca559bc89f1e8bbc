/*
 * Holds the validated thresholds and hour bounds that drive NPC needs and schedules. The
 * constructor rejects any invalid value with "definition_policy_invalid", `IsNight` classifies a
 * local hour against the day window, and `Json` emits all seven values as the policy object for a
 * serialized definition.
 */
using System;
using Newtonsoft.Json.Linq;
namespace forever.Goap.Agents{
public sealed class NpcDefinitionPolicy{
 public double HungryThreshold{get;}public double TiredThreshold{get;}public double LonelyThreshold{get;}public double DayStartHour{get;}public double NightStartHour{get;}public double WorkStartHour{get;}public double WorkEndHour{get;}
 public NpcDefinitionPolicy(double hungryThreshold=.55,double tiredThreshold=.15,double lonelyThreshold=.5,double dayStartHour=6,double nightStartHour=21,double workStartHour=7,double workEndHour=19){
  // Each threshold must lie in (0, 1], so zero is rejected. Day start must be at least 0, night
  // start at most 24, and day start must come before night start.
  if(!Unit(hungryThreshold)||!Unit(tiredThreshold)||!Unit(lonelyThreshold)||double.IsNaN(dayStartHour)||double.IsNaN(nightStartHour)||dayStartHour<0||nightStartHour>24||dayStartHour>=nightStartHour)throw new ArgumentException("definition_policy_invalid");
  // Work hours must be non-negative, end before 24 and start before they end. With the defaults 7
  // and 19 this passes.
  if(double.IsNaN(workStartHour)||double.IsNaN(workEndHour)||workStartHour<0||workEndHour>=24||workStartHour>=workEndHour)throw new ArgumentException("definition_policy_invalid");
  WorkStartHour=workStartHour;WorkEndHour=workEndHour;HungryThreshold=hungryThreshold;TiredThreshold=tiredThreshold;LonelyThreshold=lonelyThreshold;DayStartHour=dayStartHour;NightStartHour=nightStartHour;}
 static bool Unit(double x)=>!double.IsNaN(x)&&x>0&&x<=1;
 /// <summary>
 /// The night window wraps past midnight. With the defaults 6 and 21, hour 5 and hour 21 are night,
 /// while 20.5 is day.
 /// </summary>
 public bool IsNight(double localHour)=>localHour<DayStartHour||localHour>=NightStartHour;
 internal JObject Json()=>new JObject{["hungryThreshold"]=HungryThreshold,["tiredThreshold"]=TiredThreshold,["lonelyThreshold"]=LonelyThreshold,["dayStartHour"]=DayStartHour,["nightStartHour"]=NightStartHour,["workStartHour"]=WorkStartHour,["workEndHour"]=WorkEndHour};
}
}
