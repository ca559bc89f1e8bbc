/*
 * Defines the immutable building blocks of a goal planner: bounded facts, comparisons against
 * them, effects on them, costed actions bound to an executor and target, and goals. Every
 * constructor checks its arguments and throws ArgumentException or ArgumentNullException, so an
 * instance that exists has passed those checks. The shared helpers RequireId and Copy enforce
 * canonical identifiers and null-free read-only snapshots of lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace forever.Goap.Planning
{
    // Represents a validated finite state variable.
    public sealed class FactDefinition
    {
        public FactDefinition(string id, FactKind kind, int minimum, int maximum)
        {
            Id=RequireId(id);
            // Requires a declared kind and minimum <= maximum, and a Flag must be bounded exactly
            // 0 to 1.
            if(!Enum.IsDefined(typeof(FactKind),kind)||minimum>maximum||(kind==FactKind.Flag&&(minimum!=0||maximum!=1)))
                throw new ArgumentException("Invalid fact type or bounds.", nameof(kind));
            Kind=kind; Minimum=minimum; Maximum=maximum;
        }
        public string Id { get; }
        public FactKind Kind { get; }
        public int Minimum { get; }
        public int Maximum { get; }

        internal static string RequireId(string id)
        {
            // Rejects null, blank, or any identifier with leading or trailing whitespace; inner
            // spaces are still allowed.
            if(string.IsNullOrWhiteSpace(id)||id!=id.Trim())
                throw new ArgumentException("A non-empty canonical identifier is required.", nameof(id));
            return id;
        }
    }

    public sealed class FactCondition
    {
        public FactCondition(string factId, Comparison comparison, int value)
        {
            FactId=FactDefinition.RequireId(factId);
            if(!Enum.IsDefined(typeof(Comparison),comparison))
                throw new ArgumentException("Unknown comparison.", nameof(comparison));
            Comparison=comparison; Value=value;
        }
        public string FactId { get; }
        public Comparison Comparison { get; }
        public int Value { get; }
    }

    public sealed class FactEffect
    {
        public FactEffect(string factId, EffectKind kind, int value)
        {
            FactId=FactDefinition.RequireId(factId);
            if(!Enum.IsDefined(typeof(EffectKind),kind))
                throw new ArgumentException("Unknown effect kind.", nameof(kind));
            Kind=kind; Value=value;
        }
        public string FactId { get; }
        public EffectKind Kind { get; }
        public int Value { get; }
    }

    // Carries target identity and amount alongside the executor key.
    public sealed class ActionDefinition
    {
        public ActionDefinition(string id,string executorKey,string targetId,int amount,double cost,
            IEnumerable<FactCondition> preconditions,IEnumerable<FactEffect> effects)
        {
            Id=FactDefinition.RequireId(id); ExecutorKey=FactDefinition.RequireId(executorKey);
            // Only null is rejected here; unlike the ids, an empty or untrimmed target is
            // accepted.
            TargetId=targetId ?? throw new ArgumentNullException(nameof(targetId));
            if(amount<0 || double.IsNaN(cost) || double.IsInfinity(cost) || cost<0) throw new ArgumentException("Action amount and cost must be finite and non-negative.");
            Amount=amount; Cost=cost;
            Preconditions=Copy(preconditions,nameof(preconditions));
            Effects=Copy(effects,nameof(effects));
            // Preconditions may be empty, but an action must change at least one fact.
            if(Effects.Count==0) throw new ArgumentException("A plan action requires at least one effect.",nameof(effects));
        }
        public string Id { get; }
        public string ExecutorKey { get; }
        public string TargetId { get; }
        public int Amount { get; }
        public double Cost { get; }
        public IReadOnlyList<FactCondition> Preconditions { get; }
        public IReadOnlyList<FactEffect> Effects { get; }

        /// <summary>
        /// Snapshots the sequence into a new list, so later changes to the caller's collection do
        /// not affect the definition, and rejects both a null sequence and any null element.
        /// </summary>
        internal static ReadOnlyCollection<T> Copy<T>(IEnumerable<T> values,string parameter) where T:class
        {
            if(values==null) throw new ArgumentNullException(parameter);
            var copy=new List<T>();
            foreach(var value in values) copy.Add(value ?? throw new ArgumentException("Null definitions are not allowed.",parameter));
            return copy.AsReadOnly();
        }
    }

    public sealed class GoalDefinition
    {
        public GoalDefinition(string id,IEnumerable<FactCondition> conditions)
        {
            Id=FactDefinition.RequireId(id);
            Conditions=ActionDefinition.Copy(conditions,nameof(conditions));
            // A goal with no conditions would have no target state, so it is rejected.
            if(Conditions.Count==0) throw new ArgumentException("A goal needs a target condition.");
        }
        public string Id { get; }
        public IReadOnlyList<FactCondition> Conditions { get; }
    }
}
