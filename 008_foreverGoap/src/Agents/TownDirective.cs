/*
 * Describes one town directive: a goal id, a strategy action, target worksite ids and a priority.
 * ToString renders it as goal/action(targets)@priority, e.g. "g/a(w1,w2)@3".
 */
using System.Collections.Generic;
using System.Linq;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    public sealed class TownDirective
    {
        public string GoalId="";
        public StrategyActionDef Action=new StrategyActionDef();
        public List<string> TargetWorksiteIds=new List<string>();
        public int Priority;
        /// <summary>
        /// Reads Action.Id, so Action must not be null when this is called.
        /// </summary>
        public override string ToString() => string.Format("{0}/{1}({2})@{3}",GoalId,Action.Id,string.Join(",",TargetWorksiteIds),Priority);
    }
}
