/*
 * Plans over integer-valued facts. GoapDomain assigns each fact a slot in an int array and checks
 * at construction that every action and goal names only known facts. It then evaluates conditions
 * and applies effects on those arrays, rejecting any result that leaves a fact's bounds.
 * PlanningState ties one array to its domain. GoapPlanner.Search runs a uniform-cost search over
 * such arrays and returns a PlanResult with the action sequence from start to goal, or a status
 * and reason code when the search stops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace forever.Goap.Planning
{
    // Names are the JSON names of supply definitions (read by name, not number).
    public enum FactKind { Flag, Count }
    public enum Comparison { Equal, AtLeast, AtMost }
    public enum EffectKind { Set, Add }
    public enum PlanStatus { Found, NotFound, BudgetExceeded }

    // A limit of zero or less is no limit, so default(SearchBudget) searches the whole state space.
    public readonly struct SearchBudget
    {
        /// <summary>
        /// Set only through the constructor; default(SearchBudget) leaves all three at zero.
        /// </summary>
        internal readonly int ExpansionLimit, DepthLimit, TimeoutMilliseconds;
        public SearchBudget(int expansionLimit, int depthLimit, int timeoutMilliseconds)
        { ExpansionLimit=expansionLimit; DepthLimit=depthLimit; TimeoutMilliseconds=timeoutMilliseconds; }
    }

    // Facts, actions and goal of one planning problem, checked against each other.
    public sealed class GoapDomain
    {
        /// <summary>
        /// Maps a fact id to its position in the facts list; every state array uses the same
        /// positions.
        /// </summary>
        private readonly Dictionary<string,int> factIndex=new Dictionary<string,int>(StringComparer.Ordinal);
        private readonly Dictionary<string,ActionDefinition> actionById=new Dictionary<string,ActionDefinition>(StringComparer.Ordinal);
        private readonly IReadOnlyList<FactDefinition> facts;
        private readonly GoalDefinition goal;

        public GoapDomain(string version,IEnumerable<FactDefinition> facts,IEnumerable<ActionDefinition> actions,GoalDefinition goal)
        {
            Version=FactDefinition.RequireId(version);
            this.facts=ActionDefinition.Copy(facts,nameof(facts));
            // TryAdd with factIndex.Count numbers facts 0, 1, 2… in definition order, so facts
            // [wood, axe] map to wood 0 and axe 1; a repeated id throws.
            foreach(var fact in this.facts) if(!factIndex.TryAdd(fact.Id,factIndex.Count)) throw new ArgumentException("Duplicate fact: "+fact.Id);
            Actions=ActionDefinition.Copy(actions,nameof(actions));
            this.goal=goal ?? throw new ArgumentNullException(nameof(goal));
            foreach(var action in Actions)
            {
                if(!actionById.TryAdd(action.Id,action)) throw new ArgumentException("Duplicate action: "+action.Id);
                // The result is discarded; IndexOf is called only so that an unknown fact id
                // throws while the domain is being built.
                foreach(var condition in action.Preconditions) IndexOf(condition.FactId);
                foreach(var effect in action.Effects) IndexOf(effect.FactId);
            }
            foreach(var condition in goal.Conditions) IndexOf(condition.FactId);
        }
        public string Version { get; }
        public IReadOnlyList<ActionDefinition> Actions { get; }

        /// <summary>
        /// A null or unknown id throws instead of returning null.
        /// </summary>
        public ActionDefinition GetAction(string id)
            => id!=null&&actionById.TryGetValue(id,out var action) ? action : throw new ArgumentException("Unknown action: "+id);

        // Every fact needs a value within its bounds, and no unknown fact may be given.
        public PlanningState CreateState(IReadOnlyDictionary<string,int> values)
        {
            if(values==null) throw new ArgumentNullException(nameof(values));
            var state=new int[facts.Count];
            foreach(var pair in values)
            {
                // IndexOf throws for a key that is not a fact, before the bounds check runs.
                int i=IndexOf(pair.Key);
                if(pair.Value<facts[i].Minimum||pair.Value>facts[i].Maximum) throw new ArgumentOutOfRangeException(nameof(values),"Fact out of bounds: "+pair.Key);
                state[i]=pair.Value;
            }
            // Keys are unique and each one was a known fact, so a matching count proves every fact
            // was given. With 3 facts and 2 values, this throws.
            if(values.Count!=facts.Count) throw new ArgumentException("Every fact needs a value.",nameof(values));
            return new PlanningState(this,state);
        }

        public bool IsGoalSatisfied(PlanningState state) => GoalHolds(ValuesOf(state));

        internal int IndexOf(string factId)
            => factId!=null&&factIndex.TryGetValue(factId,out int i) ? i : throw new ArgumentException("Unknown fact: "+factId);

        /// <summary>
        /// The check is by reference to the domain. The state's own array is returned, not a copy,
        /// so callers must not write to it; Apply clones before changing anything.
        /// </summary>
        internal int[] ValuesOf(PlanningState state)
            => state?.Domain==this ? state.Values : throw new ArgumentException("The state belongs to another domain.",nameof(state));

        internal bool Holds(IReadOnlyList<FactCondition> conditions,int[] values)
        {
            foreach(var condition in conditions)
            {
                int value=values[IndexOf(condition.FactId)];
                // Equal fails unless value == Value, AtLeast fails when value < Value, and
                // anything else is treated as AtMost and fails when value > Value. An empty
                // condition list holds.
                if(condition.Comparison==Comparison.Equal ? value!=condition.Value
                    : condition.Comparison==Comparison.AtLeast ? value<condition.Value : value>condition.Value) return false;
            }
            return true;
        }

        internal bool GoalHolds(int[] values) => Holds(goal.Conditions,values);

        // Null when an effect would leave its fact's bounds: the action is not applicable there.
        internal int[] Apply(ActionDefinition action,int[] values)
        {
            // Search nodes share parent arrays, so the successor is built on a clone and the
            // parent state is never changed.
            var next=(int[])values.Clone();
            foreach(var effect in action.Effects)
            {
                int i=IndexOf(effect.FactId);
                // The sum is taken in long so an Add near int.MaxValue cannot wrap before the
                // bounds check. Example: value 9, maximum 10, Add 2 gives 11 and returns null.
                // Effects apply in order, so a later effect on the same fact sees the earlier
                // result.
                long value=effect.Kind==EffectKind.Add ? (long)next[i]+effect.Value : effect.Value;
                if(value<facts[i].Minimum||value>facts[i].Maximum) return null;
                next[i]=(int)value;
            }
            return next;
        }
    }

    public sealed class PlanningState
    {
        internal readonly GoapDomain Domain;
        internal readonly int[] Values;
        internal PlanningState(GoapDomain domain,int[] values) { Domain=domain; Values=values; }
        /// <summary>
        /// An unknown fact id throws through IndexOf.
        /// </summary>
        public int Get(string factId) => Values[Domain.IndexOf(factId)];
    }

    public sealed class PlanResult
    {
        /// <summary>
        /// Found results carry an empty ReasonCode, and failures carry an empty action list;
        /// ExpandedNodes counts states whose successors were generated.
        /// </summary>
        internal PlanResult(PlanStatus status,IReadOnlyList<ActionDefinition> actions,int expandedNodes,string reasonCode)
        { Status=status; Actions=actions; ExpandedNodes=expandedNodes; ReasonCode=reasonCode; }
        public PlanStatus Status { get; }
        public IReadOnlyList<ActionDefinition> Actions { get; }
        public int ExpandedNodes { get; }
        public string ReasonCode { get; }
    }

    public static class GoapPlanner
    {
        private sealed class Node
        {
            /// <summary>
            /// Parent and Action link back to the start; Cost is the sum of action costs and Depth
            /// the number of actions.
            /// </summary>
            public int[] Values; public Node Parent; public ActionDefinition Action; public double Cost; public int Depth;
        }

        // Uniform-cost search: states leave the queue cheapest first (ties in insertion order), so
        // the first goal state taken out ends the cheapest plan.
        public static PlanResult Search(GoapDomain domain,PlanningState start,SearchBudget budget=default,CancellationToken ct=default)
        {
            if(domain==null) throw new ArgumentNullException(nameof(domain));
            var clock=Stopwatch.StartNew();
            // Tuples compare Cost first and then the insertion counter, which gives
            // first-in-first-out order among equal costs.
            var open=new PriorityQueue<Node,(double,long)>();
            // States are keyed by their values joined with commas, so [3,0,1] becomes "3,0,1". One
            // state may be queued many times; later copies are skipped when dequeued.
            var closed=new HashSet<string>(StringComparer.Ordinal);
            long order=0; int expanded=0; bool cut=false;
            // ValuesOf throws for a null start or one from another domain. The start node has cost
            // 0, depth 0 and no parent.
            open.Enqueue(new Node { Values=domain.ValuesOf(start) },(0d,order++));
            while(open.TryDequeue(out var node,out _))
            {
                // Cancellation is checked once per dequeued node.
                ct.ThrowIfCancellationRequested();
                string key=string.Join(",",node.Values);
                if(closed.Contains(key)) continue;
                // The goal is tested on dequeue, not when a node is queued, which is what makes
                // the first goal taken out the cheapest. A start that already meets the goal
                // returns Found with no actions and 0 expanded.
                if(domain.GoalHolds(node.Values)) return Found(node,expanded);
                // A state cut off by depth stays open, so a shorter route may still expand it.
                if(budget.DepthLimit>0&&node.Depth>=budget.DepthLimit) { cut=true; continue; }
                // The goal test comes before the limits, so a goal reached at the limit is still
                // Found. With a limit of 2, the third non-goal node to pass the depth check
                // returns expansion_limit.
                if(budget.ExpansionLimit>0&&expanded>=budget.ExpansionLimit) return Failed(PlanStatus.BudgetExceeded,expanded,"expansion_limit");
                if(budget.TimeoutMilliseconds>0&&clock.ElapsedMilliseconds>=budget.TimeoutMilliseconds) return Failed(PlanStatus.BudgetExceeded,expanded,"timeout");
                // A state is closed only after it passes the budget checks, so ExpandedNodes never
                // exceeds ExpansionLimit.
                closed.Add(key); expanded++;
                // Actions are tried in domain order, and that order decides which of several
                // equal-cost successors is queued first.
                foreach(var action in domain.Actions)
                {
                    if(!domain.Holds(action.Preconditions,node.Values)) continue;
                    var next=domain.Apply(action,node.Values);
                    // A null result means an effect would leave a fact's bounds, so the action is
                    // skipped here.
                    if(next==null) continue;
                    double cost=node.Cost+action.Cost;
                    open.Enqueue(new Node { Values=next,Parent=node,Action=action,Cost=cost,Depth=node.Depth+1 },(cost,order++));
                }
            }
            // An empty queue after any depth cut is reported as depth_limit, because a goal may
            // lie deeper; otherwise the goal is unreachable from the start.
            return cut ? Failed(PlanStatus.BudgetExceeded,expanded,"depth_limit") : Failed(PlanStatus.NotFound,expanded,"goal_unreachable");
        }

        private static PlanResult Found(Node node,int expanded)
        {
            var actions=new List<ActionDefinition>();
            // Walks the parent links from the goal back to the start. For start -A-> s1 -B-> goal
            // this collects [B, A], which Reverse turns into [A, B].
            for(;node.Parent!=null;node=node.Parent) actions.Add(node.Action);
            actions.Reverse();
            return new PlanResult(PlanStatus.Found,actions.AsReadOnly(),expanded,"");
        }

        private static PlanResult Failed(PlanStatus status,int expanded,string reason)
            => new PlanResult(status,Array.Empty<ActionDefinition>(),expanded,reason);
    }
}
