/*
 * Builds triangular mesh data for one icosphere cell, either as a terrain surface or a liquid
 * surface. Build samples terrain on a barycentric grid, stores positions relative to an origin,
 * emits n*n triangles and, when a skirt depth is set, adds a two-sided skirt below the boundary.
 * Water or lava options divert to BuildWater. It refines triangles where lakes change, clips each
 * one to its covered region by bisection, and writes radial vertices at lake or sea level.
 * PatchBuildOptions chooses which arrays get filled, and PatchMeshData carries the result.
 */
using System;
using System.Collections.Generic;

namespace forever.Terrain
{
    public sealed class PatchMeshData
    {
        public ChunkKey Key;
        /// <summary>
        /// Flat x, y, z floats per vertex, measured from Origin.
        /// </summary>
        public float[] Vertices = Array.Empty<float>();
        /// <summary>
        /// For terrain, Normals is null unless requested, and Colors and Layers are null unless
        /// colours are requested.
        /// </summary>
        public float[] Normals;
        public float[] Colors;
        /// <summary>
        /// Four floats per vertex: soil, sand, stone and snow on terrain; on liquid, the depth over
        /// the terrain followed by three zeros.
        /// </summary>
        public float[] Layers;
        public int[] Triangles = Array.Empty<int>();
        public int VertexCount;
        /// <summary>
        /// Vertices below this index are the surface grid and the rest are skirt vertices; liquid
        /// patches equal VertexCount.
        /// </summary>
        public int SurfaceVertexCount;
        /// <summary>
        /// Radial extent of the vertices; with skirts, MinRadius includes the skirt drop.
        /// </summary>
        public double MinRadius;
        public double MaxRadius;
        /// <summary>
        /// For terrain, the cell centre on the base sphere; for liquid, the cell centre at sea
        /// level; in world space, WorldOrigin.
        /// </summary>
        public Vec3d Origin;
    }

    public struct PatchBuildOptions
    {
        public bool Normals;
        public bool Colors;
        /// <summary>
        /// A positive depth adds skirts; zero or less leaves them out.
        /// </summary>
        public double SkirtDepth;
        public bool WorldSpace;
        public Vec3d WorldOrigin;
        /// <summary>
        /// Water or Lava routes Build to the liquid path, which ignores every other option.
        /// </summary>
        public bool Water;
        public bool Lava;

        public static PatchBuildOptions Render(double skirtDepth) => new PatchBuildOptions { Normals = true, Colors = true, SkirtDepth = skirtDepth };
        /// <summary>
        /// Collider geometry has no normals, colours or skirts and is measured from WorldOrigin,
        /// which is left at its default.
        /// </summary>
        public static PatchBuildOptions Collider => new PatchBuildOptions { WorldSpace = true };
        public static PatchBuildOptions WaterPatch => new PatchBuildOptions { Water = true };
        public static PatchBuildOptions LavaPatch => new PatchBuildOptions { Lava = true };
    }

    /// <summary>Renderer-free patch geometry.  The renderer owns Unity meshes/materials; this class owns
    /// indices, shared boundaries, normals, biome blending and root-relative Float coordinates.</summary>
    public static class PatchBuilder
    {
        /// <summary>
        /// A triangle whose lowest corner stands at least this far above the liquid level is
        /// skipped before clipping.
        /// </summary>
        private const double WaterMargin = 6.0;

        /// <summary>Row-first triangular number: all vertices with i = 0, then i = 1, and so on.</summary>
        public static int VertexIndex(int i, int j, int segments) => i * (segments + 1) - i * (i - 1) / 2 + j;

        public static PatchMeshData Build(PlanetTerrain terrain, ChunkKey key, int segments, PatchBuildOptions options)
        {
            if (segments < 1) throw new ArgumentOutOfRangeException(nameof(segments));
            // Liquid patches leave before any terrain arrays are allocated.
            if (options.Water || options.Lava) return BuildWater(terrain, key, segments, options.Lava ? LiquidKind.Lava : LiquidKind.Water);

            IcoSphere.Corners(key, out Vec3d a, out Vec3d b, out Vec3d c);
            double radius = terrain.Radius;
            double sea = terrain.Parameters.SeaLevel;
            int n = segments;
            // Rows hold n+1, n, ... 1 vertices, 6 in all for n = 2. VertexIndex packs them row by
            // row, with row i starting at i(n+1) - i(i-1)/2, so VertexIndex(2, 0, 2) = 5.
            int surfaceCount = (n + 1) * (n + 2) / 2;
            bool skirts = options.SkirtDepth > 0.0;
            // The boundary loop has 3n vertices; skirts add a repeat of the first so the ring
            // closes without wrapping indices.
            int boundaryVertexCount = 3 * n;
            int vertexCount = surfaceCount + (skirts ? boundaryVertexCount + 1 : 0);
            // Positions relative to the origin keep float coordinates small compared with the
            // planet radius.
            var data = new PatchMeshData {
                Key = key,
                Origin = options.WorldSpace ? options.WorldOrigin : (a + b + c).Normalized() * radius,
                Vertices = new float[vertexCount * 3],
                Normals = options.Normals ? new float[vertexCount * 3] : null,
                Colors = options.Colors ? new float[vertexCount * 3] : null,
                Layers = options.Colors ? new float[vertexCount * 4] : null,
                VertexCount = vertexCount,
                SurfaceVertexCount = surfaceCount,
                MinRadius = double.MaxValue,
                MaxRadius = double.MinValue,
            };

            var heights = new double[surfaceCount];
            var directions = new Vec3d[surfaceCount];
            // The finite-difference offset is half of EdgeLength at this depth divided by n, so it
            // scales with the grid step.
            double eps = 0.5 * IcoSphere.EdgeLength(key.Depth, radius) / n;
            Vec3d localOrigin = data.Origin;
            for (int i = 0; i <= n; i++) {
                for (int j = 0; j <= n - i; j++) {
                    int local = VertexIndex(i, j, n);
                    Vec3d dir = GridDirection(a, b, c, i, j, n);
                    double height;
                    TerrainSample sample = default;
                    // Colours need the full sample; otherwise only the height is computed.
                    if (options.Colors) {
                        sample = terrain.Sample(dir);
                        height = sample.Height;
                    } else {
                        height = terrain.Height(dir);
                    }
                    heights[local] = height;
                    directions[local] = dir;
                    double r = radius + height;
                    data.MinRadius = Math.Min(data.MinRadius, r);
                    data.MaxRadius = Math.Max(data.MaxRadius, r);
                    Write(data.Vertices, local, dir * r - localOrigin);
                    if (options.Normals) {
                        Vec3d normal = SurfaceNormal(terrain, dir, height, eps);
                        Write(data.Normals, local, normal);
                        // Slope blending needs the normal, so colour patches get rock blending
                        // only when normals are built too.
                        if (options.Colors) ApplySlope(terrain, ref sample, normal, dir, sea);
                    }
                    if (options.Colors) WriteSurface(data, local, in sample);
                }
            }

            int surfaceTriangles = n * n;
            int skirtTriangles = skirts ? boundaryVertexCount * 4 : 0;
            // Row i gives n - i upward and n - i - 1 downward triangles, n*n in all; each boundary
            // segment adds four skirt triangles.
            data.Triangles = new int[(surfaceTriangles + skirtTriangles) * 3];
            int output = 0;
            for (int i = 0; i < n; i++) {
                for (int j = 0; j < n - i; j++) {
                    int v00 = VertexIndex(i, j, n);
                    int v10 = VertexIndex(i + 1, j, n);
                    int v01 = VertexIndex(i, j + 1, n);
                    // Consistent outward winding.
                    output = AddTriangle(data.Triangles, output, v00, v10, v01);
                    // The downward triangle exists only when j is not the last column of row i.
                    if (j < n - i - 1) output = AddTriangle(data.Triangles, output, v10, VertexIndex(i + 1, j + 1, n), v01);
                }
            }

            if (skirts) {
                var boundary = new int[boundaryVertexCount + 1];
                int count = 0;
                // Walks edge a to b (j = 0), then b to c (i + j = n), then c back to a (i = 0).
                for (int j = 0; j < n; j++) boundary[count++] = VertexIndex(j, 0, n);
                for (int i = n; i > 0; i--) boundary[count++] = VertexIndex(i, n - i, n);
                for (int j = n; j > 0; j--) boundary[count++] = VertexIndex(0, j, n);
                boundary[count] = boundary[0];

                for (int local = 0; local <= boundaryVertexCount; local++) {
                    int source = boundary[local];
                    int skirt = surfaceCount + local;
                    // Each skirt vertex hangs SkirtDepth straight down its boundary vertex's
                    // direction and copies that vertex's normal, colour and layers, so it shades
                    // like the edge.
                    Write(data.Vertices, skirt, directions[source] * (radius + heights[source] - options.SkirtDepth) - localOrigin);
                    if (data.Normals != null) Array.Copy(data.Normals, source * 3, data.Normals, skirt * 3, 3);
                    if (data.Colors != null) Array.Copy(data.Colors, source * 3, data.Colors, skirt * 3, 3);
                    if (data.Layers != null) Array.Copy(data.Layers, source * 4, data.Layers, skirt * 4, 4);
                }

                for (int local = 0; local < boundaryVertexCount; local++) {
                    int source0 = boundary[local];
                    int source1 = boundary[local + 1];
                    int skirt0 = surfaceCount + local;
                    int skirt1 = surfaceCount + local + 1;
                    // Each segment's quad is emitted twice with opposite winding, making the skirt
                    // visible from both sides.
                    output = AddTriangle(data.Triangles, output, source0, skirt0, source1);
                    output = AddTriangle(data.Triangles, output, source1, skirt0, skirt1);
                    output = AddTriangle(data.Triangles, output, source0, source1, skirt0);
                    output = AddTriangle(data.Triangles, output, source1, skirt1, skirt0);
                }
                data.MinRadius -= options.SkirtDepth;
            }
            return data;
        }

        /// <summary>A sea/lava surface on smooth spherical directions; the terrain crossing is placed
        /// by bisection along crossing edges.</summary>
        private static PatchMeshData BuildWater(PlanetTerrain terrain, ChunkKey key, int n, LiquidKind liquid)
        {
            IcoSphere.Corners(key, out Vec3d a, out Vec3d b, out Vec3d c);
            double sea = terrain.Parameters.SeaLevel;
            int virtualCount = (n + 1) * (n + 2) / 2;
            // These are lists because Midpoint appends refined samples after the virtualCount grid
            // samples.
            var heights = new List<double>(new double[virtualCount]);
            var directions = new List<Vec3d>(new Vec3d[virtualCount]);
            var lakes = new List<Lake>(new Lake[virtualCount]);
            var hydrology = terrain.Hydrology;
            var standing = terrain.StandingWater;
            for (int i = 0; i <= n; ++i) {
                for (int j = 0; j <= n - i; ++j) {
                    int v = VertexIndex(i, j, n);
                    Vec3d direction = GridDirection(a, b, c, i, j, n);
                    directions[v] = direction;
                    double height = terrain.Height(direction);
                    heights[v] = height;
                    // Without hydrology or standing water, every lake stays null and the sample
                    // belongs to the sea.
                    if (hydrology != null) lakes[v] = standing?.LakeAt(terrain, hydrology, hydrology.CellAt(direction), direction, height, liquid);
                }
            }

            var data = new PatchMeshData {
                Key = key,
                MinRadius = terrain.Radius + sea,
                MaxRadius = terrain.Radius + sea,
            };
            data.Origin = (a + b + c).Normalized() * (terrain.Radius + sea);
            var vertices = new List<float>();
            var normals = new List<float>();
            var colors = new List<float>();
            var layers = new List<float>();
            var triangles = new List<int>();
            // written keys a sample by lake id, so one sample under two lake levels gets two
            // vertices. midpoints keys an unordered edge, so neighbouring triangles share each
            // refined sample.
            var written = new Dictionary<(int, int), int>();
            var midpoints = new Dictionary<(int, int), int>();

            double minLevel = double.MaxValue;
            double maxLevel = double.MinValue;

            int Midpoint(int first, int second)
            {
                // Ordering the pair makes (a, b) and (b, a) the same edge.
                var edge = first < second ? (first, second) : (second, first);
                if (midpoints.TryGetValue(edge, out int existing)) return existing;
                // The normalised sum keeps the refined direction on the unit sphere.
                Vec3d direction = (directions[first] + directions[second]).Normalized();
                double height = terrain.Height(direction);
                int index = directions.Count;
                directions.Add(direction);
                heights.Add(height);
                // Every refined sample is resampled independently before it is placed.
                lakes.Add(hydrology == null ? null : standing?.LakeAt(terrain, hydrology,
                    hydrology.CellAt(direction), direction, height, liquid));
                midpoints.Add(edge, index);
                return index;
            }

            int Vertex(int index, Lake lake)
            {
                // -1 stands for no lake in every id comparison.
                int lakeId = lake?.Id ?? -1;
                if (written.TryGetValue((index, lakeId), out int existing)) return existing;
                int output = vertices.Count / 3;
                written.Add((index, lakeId), output);
                double level = lake?.Level ?? sea;
                minLevel = Math.Min(minLevel, level);
                maxLevel = Math.Max(maxLevel, level);
                Vec3d direction = directions[index];
                // The vertex sits at the level radius along its direction, and that direction also
                // serves as its normal.
                Vec3d position = direction * (terrain.Radius + level) - data.Origin;
                vertices.Add((float)position.X); vertices.Add((float)position.Y); vertices.Add((float)position.Z);
                normals.Add((float)direction.X); normals.Add((float)direction.Y); normals.Add((float)direction.Z);
                float lightness = 0f, creaminess = 0f, foamFetch = 0f;
                // Lava leaves all three colour channels at zero.
                if (liquid == LiquidKind.Water) {
                    // A lake's own class and fetch select the surface response; otherwise the hydrology body,
                    // else open ocean.
                    var body = lake == null ? hydrology?.BodyAt(direction) : null;
                    WaterSurface.BodyResponse(lake?.Class ?? body?.Class ?? WaterBodyClass.Ocean,
                        lake?.Fetch ?? body?.Fetch ?? double.MaxValue, terrain.Radius, out lightness, out creaminess);
                    foamFetch = WaterSurface.FoamResponse(lake?.Class ?? body?.Class ?? WaterBodyClass.Ocean,
                        lake?.Fetch ?? body?.Fetch ?? double.MaxValue, terrain.Radius);
                }
                colors.Add(lightness); colors.Add(creaminess); colors.Add(foamFetch);
                // The first layer holds depth over the terrain, clamped at -4: level 0 gives 10
                // over height -10 and -4 over height 7.
                layers.Add((float)Math.Max(level - heights[index], -4.0));
                layers.Add(0f); layers.Add(0f); layers.Add(0f);
                return output;
            }

            // Clips each triangle to its covered region by bisecting crossing edges; every vertex stays on
            // the smooth radial liquid surface.
            void Fan(int v0, int v1, int v2, Lake lake)
            {
                // Lava appears only inside lakes; water without a lake uses sea level.
                if (lake == null && liquid == LiquidKind.Lava) return;
                double level = lake?.Level ?? sea;
                if (Math.Min(heights[v0], Math.Min(heights[v1], heights[v2])) >= level + WaterMargin) return;
                bool i0 = Inside(v0);
                bool i1 = Inside(v1);
                bool i2 = Inside(v2);
                if (!i0 && !i1 && !i2) return;
                // With all corners inside, the triangle is kept unclipped.
                if (i0 && i1 && i2) {
                    triangles.Add(Vertex(v0, lake)); triangles.Add(Vertex(v1, lake)); triangles.Add(Vertex(v2, lake));
                    return;
                }

                // The wet level is sampled independently at every original/refined corner.
                List<int> polygon = new List<int>(4);
                // Walking the edges in order yields the clipped polygon: inside corners plus one
                // crossing on each edge that changes state, making 3 points for one inside corner
                // and 4 for two.
                AddBoundary(v0, v1, i0, i1); AddBoundary(v1, v2, i1, i2); AddBoundary(v2, v0, i2, i0);
                // The polygon is fanned from its first point: 3 points make one triangle, 4 make
                // two.
                for (int pass = 1; pass + 1 < polygon.Count; ++pass) {
                    triangles.Add(polygon[0]); triangles.Add(polygon[pass]); triangles.Add(polygon[pass + 1]);
                }
                return;

                // A sample counts as inside when its height is at or above the level, or when its
                // lake id matches the fan's lake (-1 matches -1).
                bool Inside(int v) => heights[v] >= level || (lakes[v]?.Id ?? -1) == (lake?.Id ?? -1);

                void AddBoundary(int from, int to, bool insideFrom, bool insideTo)
                {
                    if (insideFrom) polygon.Add(Vertex(from, lake));
                    if (insideFrom == insideTo) return;
                    int inside = insideFrom ? from : to;
                    int outside = insideFrom ? to : from;
                    // Ten halvings narrow the crossing to roughly 1/1024 of the edge, keeping the
                    // inside end; Midpoint caches each sample it creates.
                    for (int pass = 0; pass < 10; ++pass) {
                        int test = Midpoint(inside, outside);
                        if (Inside(test)) inside = test; else outside = test;
                    }
                    polygon.Add(Vertex(inside, lake));
                }
            }

            void Subdivide(int v0, int v1, int v2, int refinement = 0)
            {
                // Refinement is wanted only where corners belong to different lakes, or to a lake
                // and no lake.
                bool refine = lakes[v0]?.Id != lakes[v1]?.Id || lakes[v0]?.Id != lakes[v2]?.Id;
                // At most three levels, so one grid triangle splits into at most 64.
                if (refine && refinement < 3) {
                    double span = Math.Max((directions[v0] - directions[v1]).Length,
                        Math.Max((directions[v0] - directions[v2]).Length, (directions[v1] - directions[v2]).Length))
                        * terrain.Radius;
                    // Only triangles whose longest chord times the radius lies in (0.25, 32] are
                    // split; a 40-unit triangle is clipped as it is.
                    if (span > 0.25 && span <= 32.0) {
                        var mid01 = Midpoint(v0, v1);
                        var mid12 = Midpoint(v1, v2);
                        var mid20 = Midpoint(v2, v0);
                        Subdivide(v0, mid01, mid20, refinement + 1); Subdivide(mid01, v1, mid12, refinement + 1);
                        Subdivide(mid20, mid12, v2, refinement + 1); Subdivide(mid01, mid12, mid20, refinement + 1);
                        return;
                    }
                }
                // One fan runs per distinct lake among the corners: v0's lake always, v1's if it
                // differs, and v2's if it differs from both.
                Fan(v0, v1, v2, lakes[v0]);
                if (lakes[v0]?.Id != lakes[v1]?.Id) Fan(v0, v1, v2, lakes[v1]);
                if (lakes[v2]?.Id != lakes[v0]?.Id && lakes[v2]?.Id != lakes[v1]?.Id) Fan(v0, v1, v2, lakes[v2]);
            }

            for (int i = 0; i < n; ++i) {
                for (int j = 0; j < n - i; ++j) {
                    int v00 = VertexIndex(i, j, n), v10 = VertexIndex(i + 1, j, n), v01 = VertexIndex(i, j + 1, n);
                    Subdivide(v00, v10, v01);
                    if (j < n - i - 1) Subdivide(v10, VertexIndex(i + 1, j + 1, n), v01);
                }
            }

            // With no covered triangles, the patch returns with no vertices or triangles and
            // sea-level bounds.
            if (triangles.Count == 0) return data;
            data.MinRadius = terrain.Radius + minLevel;
            data.MaxRadius = terrain.Radius + maxLevel;
            data.Vertices = vertices.ToArray();
            data.Normals = normals.ToArray();
            data.Colors = colors.ToArray();
            data.Layers = layers.ToArray();
            data.Triangles = triangles.ToArray();
            // Liquid patches have no skirts, so every vertex counts as a surface vertex.
            data.VertexCount = data.SurfaceVertexCount = vertices.Count / 3;
            return data;
        }

        public static Vec3d GridDirection(Vec3d a, Vec3d b, Vec3d c, int i, int j, int segments)
        {
            // Barycentric weights moving from a towards b and c: n = 2, i = 1, j = 0 gives the
            // midpoint of a and b, which is then projected onto the unit sphere.
            double w0 = (double)(segments - i - j) / segments;
            double w1 = (double)i / segments;
            double w2 = (double)j / segments;
            return (a * w0 + b * w1 + c * w2).Normalized();
        }

        public static Vec3d SurfaceNormal(PlanetTerrain terrain, Vec3d dir, double height, double eps)
        {
            // The reference axis changes near the Y poles so the tangent cross product stays well
            // defined.
            Vec3d reference = Math.Abs(dir.Y) < 0.9 ? Vec3d.UnitY : new Vec3d(1, 0, 0);
            Vec3d tangent = Vec3d.Cross(reference, dir).Normalized();
            Vec3d bitangent = Vec3d.Cross(dir, tangent);
            double radius = terrain.Radius;
            // Neighbour directions are offset by eps along tangent and bitangent at base radius;
            // their terrain points, together with p0, span the local surface.
            Vec3d d1 = (dir * radius + tangent * eps).Normalized();
            Vec3d d2 = (dir * radius + bitangent * eps).Normalized();
            Vec3d p0 = dir * (radius + height);
            Vec3d p1 = d1 * (radius + terrain.Height(d1));
            Vec3d p2 = d2 * (radius + terrain.Height(d2));
            Vec3d normal = Vec3d.Cross(p1 - p0, p2 - p0).Normalized();
            // A normal pointing into the planet is flipped.
            return Vec3d.Dot(normal, dir) < 0 ? -normal : normal;
        }

        /// <summary>Applies texture-only steep-rock blending to a sample's colour and material layers.</summary>
        public static void ApplySlope(PlanetTerrain terrain, ref TerrainSample sample, Vec3d normal, Vec3d dir, double sea)
        {
            // land is SmoothStep of height between sea + 1 and sea + 3. steep applies SmoothStep
            // to 1 - cos(slope) between 0.22 and 0.45, roughly 39 to 57 degrees.
            double land = PlanetTerrain.SmoothStep(sea + 1.0, sea + 3.0, sample.Height);
            double steep = land * PlanetTerrain.SmoothStep(0.22, 0.45, 1.0 - Vec3d.Dot(normal, dir));
            if (steep <= 0.0) return;
            var rock = terrain.Catalog[terrain.Catalog.Rock];
            float w = (float)steep;
            float remaining = 1f - w;
            sample.R = sample.R * remaining + rock.R * w;
            sample.G = sample.G * remaining + rock.G * w;
            sample.B = sample.B * remaining + rock.B * w;
            // Scaling the other layers by 1 - w and adding w to stone keeps a layer sum at or
            // below 1 if it started there, so Grass stays in range.
            sample.Soil *= remaining; sample.Sand *= remaining; sample.Snow *= remaining;
            sample.Stone = sample.Stone * remaining + w;
        }

        private static void WriteSurface(PatchMeshData data, int index, in TerrainSample sample)
        {
            // Three colour floats and four layer floats per vertex, the layers in soil, sand,
            // stone, snow order.
            data.Colors[index * 3] = sample.R;
            data.Colors[index * 3 + 1] = sample.G;
            data.Colors[index * 3 + 2] = sample.B;
            data.Layers[index * 4] = sample.Soil;
            data.Layers[index * 4 + 1] = sample.Sand;
            data.Layers[index * 4 + 2] = sample.Stone;
            data.Layers[index * 4 + 3] = sample.Snow;
        }

        private static void Write(float[] target, int index, Vec3d value)
        {
            target[index * 3] = (float)value.X;
            target[index * 3 + 1] = (float)value.Y;
            target[index * 3 + 2] = (float)value.Z;
        }

        private static int AddTriangle(int[] triangles, int t, int a, int b, int c)
        {
            // Returns the next free offset so triangle writes can be chained.
            triangles[t] = a; triangles[t + 1] = b; triangles[t + 2] = c;
            return t + 3;
        }
    }
}
