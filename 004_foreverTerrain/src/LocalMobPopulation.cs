/*
 * Places native mobs in icosphere cells without stored state, drawing every value from SHA-256
 * digests. Create turns seed, cell and slot into a default mob. TryCreate reuses that mob's id,
 * home and phase, tests each species' habitat at up to eight points, and keeps a weighted pick
 * among the species that fit. QueryCells lists the cells near observers, and the two interest
 * tests compare distances to observers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace forever.Terrain
{
    /// <summary>Deterministic, inspectable native local life.  Every cell slot resolves to one stable actor
    /// from a hash of seed, cell and slot.</summary>
    public static class LocalMobPopulation
    {
        public const double CellSpacing = 120.0;
        /// <summary>
        /// Added to each observer's radius before the query angle is formed, so cells slightly
        /// beyond that radius are still listed.
        /// </summary>
        public const double RoamRadius = 8.0;
        /// <summary>At most eight candidate habitat checks per species.</summary>
        public const int MaximumHabitatCandidates = 8;

        /// <summary>Resolve one natively placed species in deterministic order.  If every candidate is checked
        /// and none is acceptable, the cell remains empty; there is no generic fallback species.</summary>
        public static bool TryCreate(int seed, double radius, ChunkKey cell, int slot, IReadOnlyList<LocalMobSpecies> species,
            Func<Vec3d, double> height, Func<Vec3d, double> waterLevel, out LocalMob result, out int candidatesChecked)
        {
            // The default mob supplies the first habitat point, the id and the phase. It throws
            // here on an out-of-range radius or slot.
            var basic = Create(seed, radius, cell, slot);
            result = default;
            candidatesChecked = 0;
            double totalWeight = 0.0;
            foreach (var candidate in species) {
                // Species with a zero, negative, NaN or infinite weight, no habitat, or an empty
                // id or body are skipped without counting any checks.
                if (!(candidate.Weight > 0.0) || double.IsInfinity(candidate.Weight) || candidate.Habitat == null ||
                    string.IsNullOrEmpty(candidate.Id) || string.IsNullOrEmpty(candidate.Body)) continue;

                // A separate stable stream per species, not a shared random cursor.
                byte[] speciesStream;
                using (SHA256 sha = SHA256.Create()) {
                    // Hashing the default id with the species id gives each species its own 32
                    // bytes. Bytes 2 to 15 place the retries, bytes 30 and 31 make the draw, and
                    // bytes 0 to 15 form a new id.
                    speciesStream = sha.ComputeHash(Encoding.UTF8.GetBytes(basic.Id.ToString() + "/species-v1/" + candidate.Id));
                }

                bool resolved = false;
                Vec3d normalSurface = basic.Home;
                IcoSphere.Corners(cell, out var center, out Vec3d cellB, out Vec3d cellC);
                for (int attempt = 0; attempt < MaximumHabitatCandidates; attempt++) {
                    if (attempt > 0) {
                        // A deterministic sample strictly inside the triangle, kept off the cell edge.
                        double weightA = 0.05 + speciesStream[attempt * 2] / 255.0 * 0.80;
                        // Bytes attempt*2 and attempt*2+1 give weightA in [0.05, 0.85] and weightB
                        // in [0.05, 0.95 - weightA], so the third weight stays at least 0.05. For
                        // example, bytes 0 and 255 give 0.05, 0.90 and 0.05.
                        double weightB = 0.05 + speciesStream[attempt * 2 + 1] / 255.0 * (0.90 - weightA);
                        normalSurface = (center * weightA + cellB * weightB + cellC * (1.0 - weightA - weightB)).Normalized();
                    }
                    candidatesChecked++;
                    if (!candidate.Habitat.TryResolve(radius, height, waterLevel, normalSurface, true, out _)) continue;
                    resolved = true;
                    break;
                }
                // A species whose habitat fails at all eight points adds no weight and cannot
                // replace the result.
                if (!resolved) continue;

                // Weighted, deterministic draw without floating random state.
                totalWeight += candidate.Weight;
                // Two bytes form a 16-bit value; adding 0.5 and dividing by 65536 keeps the draw
                // strictly between 0 and 1.
                double draw = ((speciesStream[30] * 256.0 + speciesStream[31]) + 0.5) / 65536.0;
                // Running weighted choice: a species replaces the result when draw < weight /
                // total so far. The first fitting species always wins, with ratio 1. With weights
                // 3 then 1, the second replaces it only on a draw below 0.25.
                if (draw >= candidate.Weight / totalWeight) continue;

                Vec3d reference = Math.Abs(normalSurface.Y) < 0.95 ? Vec3d.UnitY : new Vec3d(1.0, 0.0, 0.0);
                Vec3d tangent = Vec3d.Cross(reference, normalSurface).Normalized();

                byte[] speciesId = new byte[16];
                Array.Copy(speciesStream, speciesId, 16);
                // A species matching the default kind keeps the slot's id; any other takes its id
                // from its own stream.
                bool home = candidate.Id == basic.Kind;
                result = new LocalMob(home ? basic.Id : new Guid(speciesId), candidate.Id, normalSurface, tangent, radius,
                    basic.Phase, candidate);
            }
            // True once any species passed its habitat test; result then holds the last species
            // that won its draw.
            return totalWeight > 0.0;
        }

        /// <summary>Resolve the deterministic default local mob of one cell slot.</summary>
        public static LocalMob Create(int seed, double radius, ChunkKey cell, int slot)
        {
            if (double.IsNaN(radius) || double.IsInfinity(radius) || radius < 100.0) throw new ArgumentOutOfRangeException(nameof(radius));
            // Slots run 0 to 15, so a cell holds at most 16 mobs.
            if (slot < 0 || slot >= 16) throw new ArgumentOutOfRangeException(nameof(slot));

            // Invariant culture keeps the hashed text, and so every derived value, independent of
            // the machine's locale.
            string input = seed.ToString(CultureInfo.InvariantCulture) + "/local-mob-v1/" + cell.Id + "/" + slot.ToString(CultureInfo.InvariantCulture);
            byte[] digest;
            using (SHA256 sha = SHA256.Create()) {
                digest = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
            }

            byte[] guid = new byte[16];
            Array.Copy(digest, guid, 16);

            IcoSphere.Corners(cell, out Vec3d a, out Vec3d b, out Vec3d c);
            // u spans [0.1, 0.65] and v spans [0.1, 0.9 - u], so all three weights are at least
            // 0.1. Digest bytes 0 and 255 give 0.1, 0.8 and 0.1.
            double u = 0.1 + digest[16] / 255.0 * 0.55;
            double v = 0.1 + digest[17] / 255.0 * (0.8 - u);
            Vec3d surface = (a * u + b * v + c * (1.0 - u - v)).Normalized();
            Vec3d reference = Math.Abs(surface.Y) < 0.95 ? Vec3d.UnitY : new Vec3d(1.0, 0.0, 0.0);
            Vec3d tangent = Vec3d.Cross(reference, surface).Normalized();
            // digest[18] mod 8 picks Skeleton for 0 or 1, Goat for 2 to 4 and Sheep for 5 to 7, a
            // 2:3:3 split.
            var kind = digest[18] % 8 < 2 ? "Skeleton" : digest[18] % 8 < 5 ? "Goat" : "Sheep";
            return new LocalMob(new Guid(guid), kind, surface, tangent, radius, (digest[19] / 256.0) * 72.0, null);
        }

        /// <summary>Every owner cell within reach of any observer, sorted by id.</summary>
        public static void QueryCells(double planetRadius, IReadOnlyList<MobObserver> observers, List<ChunkKey> result)
        {
            if (double.IsNaN(planetRadius) || double.IsInfinity(planetRadius) || planetRadius < 100.0) throw new ArgumentOutOfRangeException(nameof(planetRadius));
            int depth = IcoSphere.DepthForSpacing(planetRadius, 1, CellSpacing);
            var unique = new HashSet<ChunkKey>();
            var cells = new List<ChunkKey>();
            result.Clear();
            foreach (var observer in observers) {
                if (!(observer.Radius > 0.0) || observer.Radius > 2000.0 ||
                    observer.Position.Length < 1.0) throw new ArgumentOutOfRangeException(nameof(observers));
                cells.Clear();
                // The query angle is the reach in radians, capped at pi: a 500 radius on a 1000
                // planet gives (500 + 8) / 1000 = 0.508.
                IcoSphere.Query(observer.Position.Normalized(),
                    Math.Min(Math.PI, (observer.Radius + RoamRadius) / planetRadius), depth, cells);
                foreach (var cell in cells)
                    if (unique.Add(cell)) result.Add(cell);
            }
            // Ordinal sorting makes the output independent of observer order.
            result.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        }

        public static bool InInterest(Vec3d surfacePosition, IReadOnlyList<MobObserver> observers, double extra = 0.0)
        {
            // Squared distances avoid a square root; a point exactly at the reach counts as
            // inside.
            foreach (var o in observers) if ((surfacePosition - o.Position).LengthSquared <= (o.Radius + extra) * (o.Radius + extra)) return true;
            return false;
        }

        public static bool InSurfaceRegion(Vec3d direction, double radius, IReadOnlyList<MobObserver> observers, double extra)
        {
            // Point and observer are both projected onto the same sphere, so altitude is ignored
            // and only the chord between the directions counts.
            Vec3d position = direction.Normalized() * radius;
            foreach (var o in observers) {
                Vec3d center = o.Position.Normalized() * radius;
                if ((position - center).LengthSquared <= (o.Radius + extra) * (o.Radius + extra)) return true;
            }
            return false;
        }
    }
}
