// Test stand-in for the game world behind IWorldAdapter (terrain, paths, resource nodes) and a
// memory ISettlementStore, plus a loop that drives AgentWorld with AgentBrains as the host would.
using System;
using System.Collections.Generic;
using System.Linq;
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Goap.Protocol;

namespace Program.Tests.Goap.Agents
{
    /// <summary>A sphere planet: everything is projected onto its surface, paths are straight lines.</summary>
    sealed class TestPlanet : IResourceInteractionAdapter
    {
        /// <summary>
        /// ProjectToSurface scales every position to this length, so all points lie on a sphere of
        /// radius 5000 centred at the origin. The tests also place the first settlement at (0,
        /// Radius, 0).
        /// </summary>
        public const double Radius = 5000;
        /// <summary>
        /// The clock starts at hour 6. AgentSim.Run adds 0.05 per step, and LocalHour wraps the
        /// value modulo 24 for every position alike.
        /// </summary>
        public double GameHours { get; set; } = 6;
        public double NormalHoursPerSecond => 1.0 / 60;
        /// <summary>Resource node kinds the planet grows, with the item a harvest yields.</summary>
        public readonly Dictionary<string, string> NodeItems = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts successful FindResource calls. The count supplies both the node id suffix and the
        /// angle on the 30 m circle, so each search returns a new id at a different point.
        /// </summary>
        int nodes;
        public double LocalHour(Vec3 position) => GameHours % 24;
        /// <summary>
        /// A zero-length vector cannot be normalised, so it maps to the pole (0, Radius, 0). Any
        /// other vector is scaled onto the sphere along its direction.
        /// </summary>
        public Vec3 ProjectToSurface(Vec3 position) => position.Length < 1e-9 ? new Vec3(0, Radius, 0) : position.Normalized() * Radius;
        public void ClearFootprint(Vec3 center, double radius) { }
        /// <summary>
        /// Calls done synchronously with one waypoint, the destination itself. The caller therefore
        /// has its path before FindPath returns.
        /// </summary>
        public void FindPath(Vec3 from, Vec3 to, Action<IReadOnlyList<Vec3>> done) => done(new[] { to });

        /// <summary>Every search finds a fresh node of the first known kind 30 m from near.</summary>
        public void FindResource(List<string> kinds, Vec3 near, double radius, List<string> reserved, Action<ResourceNode> done)
        {
            // Picks the first requested kind that the planet grows, so the order of kinds sets the
            // priority. The dictionary lookup ignores case.
            var kind = kinds.FirstOrDefault(NodeItems.ContainsKey);
            // Returns null when no kind is known. It also returns null when the search radius is
            // under 30 m, because every node is placed 30 m out.
            if (kind == null || radius < 30) { done(null); return; }
            var up = near.Normalized();
            // Builds a unit tangent perpendicular to up by crossing with the Y axis. When up is
            // within |Y| >= 0.9 of that axis, the cross product would be near zero, so the X axis
            // is used instead.
            var side = Vec3.Cross(up, Math.Abs(up.Y) < 0.9 ? new Vec3(0, 1, 0) : new Vec3(1, 0, 0)).Normalized();
            // The pre-increment makes the first call use angle 1 rad, the second 2 rad, and so on.
            // The offset is 30 * (cos n * side + sin n * (up x side)), a tangent vector of length
            // 30, which is then projected onto the sphere.
            var at = ProjectToSurface(near + (side * Math.Cos(++nodes) + Vec3.Cross(up, side) * Math.Sin(nodes)) * 30);
            done(new ResourceNode
            {
                Id = "node:" + nodes, WorksiteKind = kind, Position = at,
                HarvestRequest = new ResourceHarvestRequest
                {
                    ContractVersion = 2, CellKey = "cell", Species = "test", InteractionId = "harvest", ItemName = NodeItems[kind],
                    Quantity = 3, PositionX = at.X, PositionY = at.Y, PositionZ = at.Z
                }
            });
        }
        /// <summary>
        /// Always succeeds and echoes the request's command id, item, quantity and quality. The
        /// fingerprint is computed from the request, and the source revision goes from
        /// ExpectedSourceRevision to one above it.
        /// </summary>
        public void Harvest(ResourceHarvestRequest request, Action<ResourceHarvestResult> done) => done(new ResourceHarvestResult
        {
            Succeeded = true, CommandId = request.CommandId, RequestFingerprint = request.Fingerprint(), ItemName = request.ItemName,
            Quantity = request.Quantity, Quality = request.Quality,
            SourceRevisionBefore = request.ExpectedSourceRevision, SourceRevisionAfter = request.ExpectedSourceRevision + 1
        });

        /// <summary>Rings around near, inner first: the first point at least spacing from every centre.</summary>
        public void FindSettlementSiteNear(Vec3 near, List<Vec3> centers, double spacing, double radius, Action<Vec3?> done)
        {
            var up = near.Normalized();
            var axis = Vec3.Cross(up, Math.Abs(up.Y) < 0.9 ? new Vec3(0, 1, 0) : new Vec3(1, 0, 0)).Normalized();
            var third = Vec3.Cross(up, axis);
            // Ring radius grows by half the spacing, but by at least 1 m, so a spacing of 0 still
            // ends. For example, spacing 100 and radius 300 give rings at 0, 50, 100 ... 300. The
            // d = 0 ring tests the projected near point twelve times.
            for (double d = 0; d <= radius; d += Math.Max(1, spacing / 2))
                for (int k = 0; k < 12; k++)
                {
                    // Twelve candidates per ring, 30 degrees apart.
                    var site = ProjectToSurface(near + axis * (d * Math.Cos(k * Math.PI / 6)) + third * (d * Math.Sin(k * Math.PI / 6)));
                    // The first candidate at least spacing from every existing centre wins. With
                    // no centres, All is true, so the projected near point itself is returned.
                    if (centers.All(c => Vec3.Distance(c, site) >= spacing)) { done(site); return; }
                }
            done(null);
        }
    }

    /// <summary>
    /// Load returns an empty snapshot when nothing is stored and a clone otherwise. Save stores a
    /// clone too, so neither side shares a snapshot with the caller.
    /// </summary>
    sealed class MemoryStore : ISettlementStore
    {
        public AgentWorldSnapshot Stored;
        public bool Crash;
        public string Description => "memory";
        public AgentWorldSnapshot Load() => Stored == null ? new AgentWorldSnapshot() : AgentWorldSnapshots.Clone(Stored);
        public void Save(AgentWorldSnapshot snapshot)
        {
            // The throw comes before the assignment, so Stored keeps its previous value. The
            // journal test relies on it staying null.
            if (Crash) throw new System.IO.IOException("crashed mid-save");
            Stored = AgentWorldSnapshots.Clone(snapshot);
        }
    }

    /// <summary>Ticks the world and lets the brains decide for the strategy, the towns and all residents.</summary>
    sealed class AgentSim
    {
        /// <summary>
        /// Loaded once per process and shared by every simulation, world and evaluator in the agent
        /// tests.
        /// </summary>
        public static readonly AgentCatalog Catalog = AgentCatalog.LoadDirectory(AgentCatalog.FindDefaultDirectory());
        public readonly TestPlanet Planet = new();
        public readonly AgentWorld World;
        public readonly AgentBrains Brains;
        /// <summary>
        /// Maps each issued command id to its intent kind, so Result can count completions per
        /// kind.
        /// </summary>
        public readonly Dictionary<Guid, string> Kinds = new();
        public readonly Dictionary<string, int> Completed = new();
        /// <summary>
        /// clockMs is the brains' clock and advances 200 ms per step. sequence numbers every
        /// BuildFacts call in increasing order.
        /// </summary>
        long clockMs, sequence;

        public static AgentWorldOptions Options() => new() { MaxSettlements = 1, MaxPioneerSettlements = 0, SimulationTiersEnabled = false };

        public AgentSim()
        {
            // Registers node kinds. Each worksite kind of a harvest recipe with outputs becomes a
            // node kind, unless the catalog marks it as a settlement building. Its item is the
            // worksite's non-empty HarvestedResourceKey, or else the recipe's first output. A
            // later recipe overwrites an earlier one for the same kind.
            foreach (var recipe in Catalog.Recipes.Where(r => r.IsHarvest && r.Outputs.Count > 0))
                foreach (var kind in recipe.WorksiteKinds)
                    if (!Catalog.Worksites.TryGetValue(kind, out var site) || !site.IsSettlementBuilding)
                        Planet.NodeItems[kind] = site?.HarvestedResourceKey is { Length: > 0 } item ? item : recipe.Outputs[0];
            World = new AgentWorld(Catalog, Planet, Options());
            Brains = new AgentBrains(Catalog, () => clockMs);
            // Results the world raises by itself pass through the same counting and brain update
            // as results returned by Execute.
            World.ResultReady += Result;
        }

        void Result(ResultMessage result)
        {
            // Counts only completed commands that this simulation issued.
            if (result.Status == CommandStatus.Completed && Kinds.TryGetValue(result.CommandId, out var kind))
                Completed[kind] = Completed.GetValueOrDefault(kind) + 1;
            Brains.OnResult(result, World.Hours);
        }

        public void Run(double hours)
        {
            // Each step adds 0.05 game hours, which is 20 steps per hour, so Run(48) takes about
            // 960 steps. The loop compares against end rather than counting steps.
            for (double end = Planet.GameHours + hours; Planet.GameHours < end;)
            {
                Planet.GameHours += 0.05;
                clockMs += 200;
                World.Tick();
                // Scopes are rebuilt every step, so newly founded settlements and new residents
                // are included in the same step.
                var scopes = new[]
                {
                    new UnitScope { Key = "strategy", Role = "strategy", AllSettlements = true },
                    new UnitScope { Key = "towns", Role = "town", SettlementIds = World.SettlementLoad().Select(s => s.Id).ToHashSet() },
                    new UnitScope { Key = "residents", Role = "residents", ActorIds = World.AllResidentIds().ToHashSet() }
                };
                // Each intent is executed before the next scope's facts are built, so later scopes
                // see the effects of earlier ones.
                foreach (var scope in scopes)
                    foreach (var intent in Brains.Decide(World.BuildFacts(scope, ++sequence)))
                    {
                        // Recorded before Execute, so the kind can be found even if ResultReady
                        // fires during execution.
                        Kinds[intent.CommandId] = intent.Kind;
                        Result(World.Execute(intent));
                    }
            }
        }
    }
}
