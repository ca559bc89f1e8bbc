// Stand-in for the game world the GOAP AgentWorld runs on (IResourceInteractionAdapter): the generated planet
// of the world parameters, the server's world clock, straight-line paths, resource nodes the nearest source
// in 004's scatter whose species yields the worksite's item by 008's resource rules (a tree that bears the fruit drops
// one when none lies near), harvested by residents through 008's harvest command like a player's harvest, and
// settlement sites on dry ground.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using forever.Movement;
using forever.Networking.NetworkPacket;
using forever.Terrain;

namespace GameServer
{
    sealed class PlanetAdapter : IResourceInteractionAdapter
    {
        readonly Server server;
        readonly PlanetTerrain terrain;
        readonly WorldClock clock;

        /// <summary>What each species yields: 008's shipped resource rules.</summary>
        static readonly ResourceCatalog HarvestRules = ResourceCatalog.LoadOrDefault(null);

        public PlanetAdapter(Server server) { this.server = server; terrain = server.Terrain; clock = server.Clock; }

        public double GameHours { get { lock (clock) return clock.ElapsedHours; } }
        public double NormalHoursPerSecond { get { lock (clock) return clock.HoursPerSecond; } }
        public double LocalHour(Vec3 p)
        {
            double hours = (GameHours + WorldClock.Longitude(new Vec3d(p.X, p.Y, p.Z)) / 15.0) / WorldClock.HoursPerDay;
            return (hours - Math.Floor(hours)) * WorldClock.HoursPerDay;
        }

        public Vec3 ProjectToSurface(Vec3 p)
        {
            var up = p.Length < 1e-9 ? new Vec3(0, 1, 0) : p.Normalized();
            return up * terrain.SurfaceRadius(new Vec3d(up.X, up.Y, up.Z));
        }

        public void ClearFootprint(Vec3 center, double radius) { }
        public void FindPath(Vec3 from, Vec3 to, Action<IReadOnlyList<Vec3>> done) => done(new[] { ProjectToSurface(to) });

        /// <summary>The nearest unreserved source within radius whose species yields the item the kind's worksite harvests.</summary>
        public void FindResource(List<string> kinds, Vec3 near, double radius, List<string> reserved, Action<ResourceNode> done) => Task.Run(() =>
        {
            var vegetation = server.Vegetation;
            var yields = kinds.Where(k => server.Catalog.Worksites.TryGetValue(k, out var w) && w.HarvestedResourceKey.Length > 0)
                .SelectMany(k => HarvestRules.Rules.Where(r => r.Harvestable && r.ItemName == server.Catalog.Worksites[k].HarvestedResourceKey)
                    .Select(r => (Kind: k, Rule: r, Species: vegetation.Catalog.IndexOf(r.Species)))).Where(y => y.Species >= 0).ToList();
            var at = new Vec3d(near.X, near.Y, near.Z);
            bool Find(out ChunkKey cell, out VegetationLayer layer, out VegetationInstance source) =>
                vegetation.FindNearest(at, radius, yields.Select(y => vegetation.Catalog[y.Species].Layer).Distinct().ToArray(),
                    v => yields.Any(y => y.Species == v.Species) && !reserved.Contains(Id(v)), out cell, out layer, out source);
            if (yields.Count == 0 || !Find(out var cell, out var layer, out var source) && !(DropFruit(yields.Select(y => y.Species).ToList(), at, radius) && Find(out cell, out layer, out source)))
            { done(null); return; }
            var (kind, rule, _) = yields.First(y => y.Species == source.Species);
            done(new ResourceNode
            {
                Id = VegetationId.Format(cell, layer, source.Index), WorksiteKind = kind, Position = new Vec3(source.Position.X, source.Position.Y, source.Position.Z),
                HarvestRequest = new ResourceHarvestRequest
                {
                    ContractVersion = 2, WorldSeed = server.Parameters.Seed, CellKey = cell.Id, Layer = (int)layer, InstanceIndex = source.Index, Species = rule.Species,
                    PositionX = source.Position.X, PositionY = source.Position.Y, PositionZ = source.Position.Z,
                    ItemName = rule.ItemName, ItemCategory = rule.ItemCategory, ItemSubcategory = rule.ItemSubcategory, Quantity = rule.Quantity, InteractionId = "harvest",
                },
            });
        });

        /// <summary>The tree in 004's scatter as its id names it.</summary>
        string Id(VegetationInstance v) => VegetationId.Format(server.Vegetation.CellOf(IcoSphere.Locate(v.Position.Normalized(), server.Vegetation.CellDepth)), server.Vegetation.Catalog[v.Species].Layer, v.Index);

        /// <summary>The game hour from which each tree that dropped its fruit bears again.</summary>
        readonly ConcurrentDictionary<string, double> bearsAgain = new();

        /// <summary>
        /// Fruit lies under the trees that bear it: the nearest tree within radius whose fruit (008's resource rules) is one of
        /// these species drops one ripe beside its trunk and sends it to every player, once each seed interval of its rule.
        /// </summary>
        bool DropFruit(List<int> fruits, Vec3d near, double radius)
        {
            var vegetation = server.Vegetation;
            var bearers = HarvestRules.Rules.Where(r => r.BearsFruit && fruits.Contains(vegetation.Catalog.IndexOf(r.FruitSpecies)) && vegetation.Catalog.IndexOf(r.Species) >= 0)
                .ToDictionary(r => vegetation.Catalog.IndexOf(r.Species));
            double hours = GameHours;
            if (bearers.Count == 0 || !vegetation.FindNearest(near, radius, bearers.Keys.Select(k => vegetation.Catalog[k].Layer).Distinct().ToArray(),
                v => bearers.ContainsKey(v.Species) && hours >= bearsAgain.GetValueOrDefault(Id(v)), out _, out _, out var tree)) return false;
            var rule = bearers[tree.Species];
            bearsAgain[Id(tree)] = hours + rule.SeedIntervalMinutes / 60;
            var up = tree.Position.Normalized();
            var entry = server.PlantRipe((short)vegetation.Catalog.IndexOf(rule.FruitSpecies), (tree.Position + MovementMath.AnyTangent(up)).Normalized());
            server.Broadcast(PacketType.RESOURCE_DELTAS, VegetationDeltaCodec.Encode(vegetation.Deltas.Now, false, new[] { entry }));
            return true;
        }

        /// <summary>A resident's harvest, booked by 008's harvest command as a player's is; the source taken is sent to every player.</summary>
        public void Harvest(ResourceHarvestRequest request, Action<ResourceHarvestResult> done) => Task.Run(async () =>
        {
            ResourceHarvestResult result;
            try { result = await server.Resources.HarvestAsync(request, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception e) when (e is BusinessCentralApiException or System.IO.InvalidDataException or ArgumentException)
            {
                result = new ResourceHarvestResult { CommandId = request.CommandId, RequestFingerprint = request.Fingerprint(), ReasonCode = "authority_unavailable" };
            }
            var layer = (VegetationLayer)request.Layer;
            if (result.Succeeded && ChunkKey.TryParse(request.CellKey, out var cell) && server.Vegetation.TryGetInstance(cell, layer, request.InstanceIndex, out var source))
            {
                var delta = new VegetationDelta
                {
                    Id = result.DeltaId, Cell = cell, Layer = layer, Index = request.InstanceIndex, State = VegetationDeltaState.Removed,
                    Species = source.Species, Position = source.Position, Scale = source.Scale,
                };
                server.Vegetation.Deltas.Apply(delta);
                server.Broadcast(PacketType.RESOURCE_DELTAS, VegetationDeltaCodec.Encode(server.Vegetation.Deltas.Now, false,
                    new[] { new VegetationDeltaCodec.Entry { Operation = VegetationDeltaCodec.Operation.Upsert, Delta = delta } }));
            }
            done(result);
        });

        public void FindSettlementSiteNear(Vec3 near, List<Vec3> centers, double spacing, double radius, Action<Vec3?> done)
        {
            for (double d = 0; d <= radius; d += Math.Max(1, spacing / 2))
                for (int k = 0; k < 12; k++)
                {
                    var site = Around(near, d, k);
                    var up = new Vec3d(site.X, site.Y, site.Z).Normalized();
                    if (centers.All(c => Vec3.Distance(c, site) >= spacing) && terrain.Height(up) >= StandingWater.WaterLevelAt(terrain, up)) { done(site); return; }
                }
            done(null);
        }

        /// <summary>The surface point at distance d from near, in direction k of twelve.</summary>
        Vec3 Around(Vec3 near, double d, int k)
        {
            var up = near.Length < 1e-9 ? new Vec3(0, 1, 0) : near.Normalized();
            var axis = Vec3.Cross(up, Math.Abs(up.Y) < 0.9 ? new Vec3(0, 1, 0) : new Vec3(1, 0, 0)).Normalized();
            var third = Vec3.Cross(up, axis);
            double a = k * Math.PI / 6;
            return ProjectToSurface(near + axis * (d * Math.Cos(a)) + third * (d * Math.Sin(a)));
        }
    }
}
