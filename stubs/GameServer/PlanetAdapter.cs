// Stand-in for the game world the GOAP AgentWorld runs on (IWorldAdapter): the generated planet of the
// world parameters, the server's world clock, straight-line paths, and every resource kind growing
// everywhere (a search finds a node 30 m from where it is asked).
using System;
using System.Collections.Generic;
using System.Linq;
using forever.Goap.Agents;
using forever.Goap.Protocol;
using forever.Terrain;

namespace GameServer
{
    sealed class PlanetAdapter : IWorldAdapter
    {
        readonly PlanetTerrain terrain;
        readonly WorldClock clock;
        int nodes;

        public PlanetAdapter(PlanetTerrain terrain, WorldClock clock) { this.terrain = terrain; this.clock = clock; }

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

        public void FindResource(List<string> kinds, Vec3 near, double radius, List<string> reserved, Action<ResourceNode> done)
        {
            if (kinds.Count == 0 || radius < 30) { done(null); return; }
            int n = System.Threading.Interlocked.Increment(ref nodes);
            done(new ResourceNode { Id = "node:" + n, WorksiteKind = kinds[n % kinds.Count], Position = Around(near, 30, n) });
        }

        public void FindSettlementSiteNear(Vec3 near, List<Vec3> centers, double spacing, double radius, Action<Vec3?> done)
        {
            for (double d = 0; d <= radius; d += Math.Max(1, spacing / 2))
                for (int k = 0; k < 12; k++)
                {
                    var site = Around(near, d, k);
                    if (centers.All(c => Vec3.Distance(c, site) >= spacing)) { done(site); return; }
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
