/*
 * Tests GoapPlanner.Search on a small resident eat domain. The tests cover choosing the cheapest
 * plan, reporting an unreachable goal with its reason code, and stopping when the search budget
 * runs out. EatDomain and State are internal so that other tests can reuse the same domain.
 */
using System.Collections.Generic;
using System.Linq;
using forever.Goap.Planning;
using Xunit;

namespace Program.Tests.Goap
{
    public class GoapPlannerTests
    {
        static FactCondition Is(string fact, int value) => new FactCondition(fact, Comparison.Equal, value);
        static FactEffect Set(string fact, int value) => new FactEffect(fact, EffectKind.Set, value);

        // The resident eat domain: stored food (2+1) is cheaper than foraging (6+1), which is listed first.
        internal static GoapDomain EatDomain() => new GoapDomain("eat-1",
            new[] { new FactDefinition("carry", FactKind.Flag, 0, 1), new FactDefinition("stock", FactKind.Count, 0, 3),
                    new FactDefinition("wild", FactKind.Flag, 0, 1), new FactDefinition("fed", FactKind.Flag, 0, 1) },
            new[]
            {
                new ActionDefinition("forage", "gather", "food", 1, 6, new[] { Is("wild", 1), Is("carry", 0) }, new[] { Set("carry", 1) }),
                new ActionDefinition("withdraw", "withdraw", "food", 1, 2,
                    new[] { new FactCondition("stock", Comparison.AtLeast, 1), Is("carry", 0) },
                    new[] { Set("carry", 1), new FactEffect("stock", EffectKind.Add, -1) }),
                new ActionDefinition("eat", "eat", "", 1, 1, new[] { Is("carry", 1) }, new[] { Set("fed", 1), Set("carry", 0) }),
            },
            new GoalDefinition("fed", new[] { Is("fed", 1) }));

        /// <summary>
        /// Every start state has carry and fed at 0, and only stock and wild vary.
        /// </summary>
        internal static PlanningState State(GoapDomain domain, int stock, int wild)
            => domain.CreateState(new Dictionary<string, int> { ["carry"] = 0, ["stock"] = stock, ["wild"] = wild, ["fed"] = 0 });

        [Fact]
        public void FindsTheCheapestPlan()
        {
            var domain = EatDomain();
            // Trace: withdraw costs 2 and eat costs 1, a total of 3, while forage and eat cost 7.
            // The cheaper plan wins even though forage is listed first.
            var result = GoapPlanner.Search(domain, State(domain, 2, 1));
            Assert.Equal(PlanStatus.Found, result.Status);
            Assert.Equal(new[] { "withdraw", "eat" }, result.Actions.Select(a => a.Id));
        }

        [Fact]
        public void ReportsNoPlanWithItsReason()
        {
            // Action x needs b = 1, but no action ever sets b, so the goal cannot be reached from
            // this state.
            var domain = new GoapDomain("d", new[] { new FactDefinition("a", FactKind.Flag, 0, 1), new FactDefinition("b", FactKind.Flag, 0, 1) },
                new[] { new ActionDefinition("x", "x", "", 0, 1, new[] { Is("b", 1) }, new[] { Set("a", 1) }) },
                new GoalDefinition("a", new[] { Is("a", 1) }));
            var result = GoapPlanner.Search(domain, domain.CreateState(new Dictionary<string, int> { ["a"] = 0, ["b"] = 0 }));
            Assert.Equal((PlanStatus.NotFound, "goal_unreachable", 0), (result.Status, result.ReasonCode, result.Actions.Count));
        }

        /// <summary>
        /// A single expansion stops with expansion_limit, and a depth of 0 stops with depth_limit.
        /// Neither reason comes with a partial plan.
        /// </summary>
        [Theory]
        [InlineData(1, 0, "expansion_limit")]
        [InlineData(0, 1, "depth_limit")]
        public void StopsAtItsBudget(int expansions, int depth, string reason)
        {
            var domain = EatDomain();
            // Every plan here needs two actions.
            var result = GoapPlanner.Search(domain, State(domain, 2, 1), new SearchBudget(expansions, depth, 0));
            Assert.Equal((PlanStatus.BudgetExceeded, reason, 0), (result.Status, result.ReasonCode, result.Actions.Count));
        }
    }
}
