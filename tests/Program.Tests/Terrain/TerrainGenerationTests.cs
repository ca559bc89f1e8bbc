/*
 * Checks the procedural planet on the shared TerrainWorld fixture: seeded height and biome
 * sampling, tectonic plate boundaries and volcano cones. It also checks patch meshes for
 * rendering, colliders and liquids, the map colour raster, and tiling detail textures. The Spiral
 * helper spreads evenly spaced directions over the sphere, so the sampling tests cover the whole
 * planet deterministically.
 */
using System;
using System.Collections.Generic;
using forever.Terrain;
using Xunit;

namespace Program.Tests.Terrain
{
    [Collection(TerrainWorldCollection.Name)]
    public class TerrainGenerationTests
    {
        private readonly TerrainWorld world;
        public TerrainGenerationTests(TerrainWorld world) { this.world = world; }

        /// <summary>
        /// Places point i of count on a golden-angle spiral. y steps evenly from just below 1 to
        /// just above -1, and the ring radius keeps the point on the unit sphere. The angle
        /// advances π(3 − √5) ≈ 2.4 radians per point; for point 0 of 400, y is 0.9975.
        /// </summary>
        private static Vec3d Spiral(int i, int count)
        {
            double y = 1.0 - (i + 0.5) * 2.0 / count, ring = Math.Sqrt(Math.Max(0.0, 1.0 - y * y));
            double theta = i * Math.PI * (3.0 - Math.Sqrt(5.0));
            return new Vec3d(Math.Cos(theta) * ring, y, Math.Sin(theta) * ring);
        }

        [Fact]
        public void HeightAndBiomeSamplingIsDeterministicPerSeed()
        {
            // The fixture terrain must match a fresh seed-1 terrain sample for sample, while seed
            // 2 must differ at more than 390 of 400 points.
            PlanetTerrain terrain = world.Terrain, same = new PlanetTerrain(new WorldParameters { Seed = 1 });
            PlanetTerrain other = new PlanetTerrain(new WorldParameters { Seed = 2 });
            double sea = terrain.Parameters.SeaLevel;
            int differ = 0;
            for (int i = 0; i < 400; i++)
            {
                Vec3d d = Spiral(i, 400);
                TerrainSample s = terrain.Sample(d), t = same.Sample(d);
                Assert.Equal(s.Height, t.Height);
                Assert.Equal(s.Biome, t.Biome);
                Assert.Equal(s.Plate, t.Plate);
                // Height ignores the direction's length, and SurfacePoint lies at radius plus
                // height.
                Assert.Equal(s.Height, terrain.Height(d * 7.0), 6);
                Assert.Equal(terrain.Radius + s.Height, terrain.SurfacePoint(d).Length, 9);
                if (other.Height(d) != s.Height) differ++;
                // Below sea level, the biome follows water depth and all vegetation densities are
                // 0. Up to 2.5 above sea level, the beach biome applies.
                if (s.Height < sea)
                {
                    Assert.Equal(terrain.Catalog.ClassifyWater(sea - s.Height), s.Biome);
                    Assert.Equal(0f, s.TreeDensity + s.BushDensity + s.GrassDensity);
                }
                else if (s.Height < sea + 2.5) Assert.Equal(terrain.Catalog.Beach, s.Biome);
            }
            Assert.True(differ > 390);

            // The continental bias puts the target ocean fraction of the 4096-point spiral below zero.
            int below = 0;
            for (int i = 0; i < 4096; i++) if (terrain.Continental(Spiral(i, 4096)) < 0) below++;
            // The count is checked against round(fraction × 4095) + 1, with one point of slack
            // either way.
            int expected = (int)Math.Round(terrain.Plates.TargetOceanFraction * 4095) + 1;
            Assert.InRange(below, expected - 1, expected + 1);

            Vec3d land = terrain.FindLandDirection(world.OceanDirection(50));
            // FindLandDirection returns a point at least 3 above sea level.
            Assert.True(terrain.Height(land) >= sea + 3.0);
        }

        [Fact]
        public void TectonicPlateSamplesListBoundariesNearestFirst()
        {
            TectonicPlates plates = world.Terrain.Plates;
            // Holds up to 16 edges; count reports how many the sample filled.
            Span<PlateEdge> edges = stackalloc PlateEdge[16];
            int interior = 0, boundary = 0;
            for (int i = 0; i < 2000; i++)
            {
                Vec3d d = Spiral(i, 2000);
                PlateSample s = plates.Sample(d, edges, out int count);
                Assert.Equal(plates.PlateAt(d), s.Plate);
                Assert.InRange(s.Crust, -1.0, 1.0);
                PlateSample plain = plates.Sample(d);
                Assert.Equal((s.Plate, s.Crust, s.BoundaryKind), (plain.Plate, plain.Crust, plain.BoundaryKind));
                // With no edges, crust is exactly -1 for an oceanic plate and 1 otherwise, and the
                // boundary distance is at least BoundaryWidth.
                if (count == 0)
                {
                    interior++;
                    Assert.Equal(PlateBoundaryKind.None, s.BoundaryKind);
                    Assert.True(s.BoundaryDistance >= plates.BoundaryWidth);
                    Assert.Equal(plates.IsOceanic(s.Plate) ? -1.0 : 1.0, s.Crust);
                    continue;
                }
                boundary++;
                Assert.NotEqual(PlateBoundaryKind.None, s.BoundaryKind);
                // Edge 0 supplies the sample's boundary kind, and its absolute Across is the
                // boundary distance.
                Assert.Equal(edges[0].Kind, s.BoundaryKind);
                Assert.Equal(s.BoundaryDistance, Math.Abs(edges[0].Across), 9);
                double previous = double.PositiveInfinity;
                for (int e = 0; e < count; e++)
                {
                    PlateEdge edge = edges[e];
                    Assert.True(edge.PlateA < edge.PlateB);
                    Assert.True(edge.PlateA == s.Plate || edge.PlateB == s.Plate);
                    // Across is positive on plate A's side.
                    Assert.True(edge.PlateA == s.Plate ? edge.Across >= 0 : edge.Across <= 0);
                    Assert.Equal(plates.IsOceanic(edge.PlateA), edge.OceanicA);
                    Assert.InRange(edge.Envelope, 0.0, 1.0);
                    // Strength is Envelope scaled down by distance across the boundary, and edges
                    // must not gain strength. For example, envelope 1 at a quarter of the width
                    // gives 0.75.
                    double strength = edge.Envelope * (1.0 - Math.Abs(edge.Across) / plates.BoundaryWidth);
                    Assert.True(strength <= previous);
                    previous = strength;
                }
            }
            Assert.True(interior > 0 && boundary > 0);
        }

        [Fact]
        public void VolcanoesSitOnTheirOwnCones()
        {
            PlanetTerrain terrain = world.Terrain;
            VolcanoField field = terrain.Volcanoes;
            Assert.InRange(field.Count, 1, field.TargetCount);
            for (int i = 0; i < field.Count; i++)
            {
                Volcano v = field[i];
                // At its own apex a volcano is the only influence, with weight 1. The height is
                // Height × t^1.5 − CraterDepth with t = 1 − crater/base, so a crater of 0.2 of the
                // base gives t 0.8 and about 0.716 of Height.
                double h = field.HeightAt(v.Direction, out int index, out double influence);
                Assert.Equal(i, index);
                Assert.Equal(1.0, influence, 6);
                double t = 1 - v.CraterRadius / v.BaseRadius;
                Assert.Equal(v.Height * t * Math.Sqrt(t) - v.CraterDepth, h, 4);
                Assert.Equal(i, field.Nearest(v.Direction, out double distance));
                Assert.Equal(0.0, distance, 3);
                Assert.Equal(terrain.Plates.PlateAt(v.Direction), v.Plate);
                // Height stays within 0.72 of the base radius, with 1e-9 allowed for rounding.
                Assert.True(v.Height <= 0.6 * v.BaseRadius * 1.2 + 1e-9);
                Assert.Equal(i, terrain.Sample(v.Direction).Volcano);
            }
            // These arguments place no volcanoes, though the target still lies between MinTarget
            // and MaxTarget. Queries then report index -1, infinite distance and height 0.
            var calm = new VolcanoField(1, terrain.Radius, terrain.Plates, 0.0, 1.0);
            Assert.Equal(0, calm.Count);
            Assert.InRange(calm.TargetCount, VolcanoField.MinTarget, VolcanoField.MaxTarget);
            Assert.Equal(-1, calm.Nearest(new Vec3d(0, 1, 0), out double none));
            Assert.Equal(double.PositiveInfinity, none);
            Assert.Equal(0.0, calm.HeightAt(new Vec3d(0, 1, 0), out int noVolcano, out _));
            Assert.Equal(-1, noVolcano);
        }

        [Fact]
        public void PatchMeshesShareBoundariesAndLayOutSkirts()
        {
            PlanetTerrain terrain = world.Terrain;
            ChunkKey parent = IcoSphere.Locate(terrain.FindLandDirection(new Vec3d(0.3, 0.2, 1)), 4);
            ChunkKey key = parent.Child(0);
            const int n = 4;
            // For n = 4, the triangular patch has (n+1)(n+2)/2 = 15 surface vertices, and the
            // skirt adds 3n + 1 = 13 more. The index count is (16 surface + 48 skirt triangles) ×
            // 3 = 192, with four layer values per vertex.
            PatchMeshData render = PatchBuilder.Build(terrain, key, n, PatchBuildOptions.Render(5.0));
            Assert.Equal(15, render.SurfaceVertexCount);
            Assert.Equal(15 + 3 * n + 1, render.VertexCount);
            Assert.Equal((n * n + 3 * n * 4) * 3, render.Triangles.Length);
            Assert.All(render.Triangles, t => Assert.InRange(t, 0, render.VertexCount - 1));
            Assert.Equal(render.VertexCount * 4, render.Layers.Length);
            IcoSphere.Corners(key, out Vec3d a, out _, out _);
            // Vertices are stored relative to Origin. Vertex 0 is corner a and lies at radius plus
            // height there.
            var corner = new Vec3d(render.Vertices[0], render.Vertices[1], render.Vertices[2]) + render.Origin;
            Assert.Equal(terrain.Radius + terrain.Height(a), corner.Length, 2);
            // The skirt depth of 5 passed to Render puts MinRadius at least that far below the
            // corner.
            Assert.True(render.MinRadius <= terrain.Radius + terrain.Height(a) - 5.0);
            for (int v = 0; v < render.VertexCount; v++)
            {
                var normal = new Vec3d(render.Normals[3 * v], render.Normals[3 * v + 1], render.Normals[3 * v + 2]);
                Assert.Equal(1.0, normal.Length, 4);
            }

            // Children 0 and 3 share the edge ab-ca; their collider vertices there are bit-identical.
            PatchMeshData first = PatchBuilder.Build(terrain, parent.Child(0), n, PatchBuildOptions.Collider);
            PatchMeshData inner = PatchBuilder.Build(terrain, parent.Child(3), n, PatchBuildOptions.Collider);
            Assert.Null(first.Normals);
            for (int i = 0; i <= n; i++)
            {
                // For i = 1 with n = 4, vertex (1, 3) of child 0 pairs with vertex (0, 3) of child
                // 3; collider meshes carry no normals.
                int p = PatchBuilder.VertexIndex(i, n - i, n), q = PatchBuilder.VertexIndex(0, n - i, n);
                for (int axis = 0; axis < 3; axis++) Assert.Equal(first.Vertices[3 * p + axis], inner.Vertices[3 * q + axis]);
            }
            Assert.Throws<ArgumentOutOfRangeException>(() => PatchBuilder.Build(terrain, key, 0, PatchBuildOptions.Collider));

            ChunkKey sea = IcoSphere.Locate(world.OceanDirection(60), 6);
            PatchMeshData water = PatchBuilder.Build(terrain, sea, n, PatchBuildOptions.WaterPatch);
            // Water patches have no skirt, only n² triangles. Every vertex lies on the sea-level
            // sphere with a positive first layer value.
            Assert.Equal(n * n * 3, water.Triangles.Length);
            for (int v = 0; v < water.VertexCount; v++)
            {
                var position = new Vec3d(water.Vertices[3 * v], water.Vertices[3 * v + 1], water.Vertices[3 * v + 2]) + water.Origin;
                Assert.Equal(terrain.Radius + terrain.Parameters.SeaLevel, position.Length, 2);
                Assert.True(water.Layers[4 * v] > 0f);
            }
            // Lava appears only inside lava lakes.
            Assert.Empty(PatchBuilder.Build(terrain, sea, n, PatchBuildOptions.LavaPatch).Triangles);
        }

        [Fact]
        public void MapColourRasterFollowsSamplesAndLiquids()
        {
            PlanetTerrain terrain = world.Terrain;
            const int width = 8, height = 4;
            // The raster holds 8 × 4 pixels of three bytes each, 96 bytes in all. Row 1, column 5
            // starts at byte (1 × 8 + 5) × 3 = 39.
            byte[] raster = TerrainMapColor.Raster(terrain, width, height);
            Assert.Equal(width * height * 3, raster.Length);
            // Row 1, column 5: latitude -22.5°, longitude +67.5°.
            double lat = -Math.PI / 8, lon = 3 * Math.PI / 8;
            TerrainSample pixel = TerrainMapColor.Sample(terrain, new Vec3d(Math.Cos(lat) * Math.Sin(lon), Math.Sin(lat), Math.Cos(lat) * Math.Cos(lon)));
            int o = (1 * width + 5) * 3;
            // Each channel is the sample colour times 255, rounded.
            Assert.Equal((byte)Math.Round(pixel.R * 255f), raster[o]);
            Assert.Equal((byte)Math.Round(pixel.B * 255f), raster[o + 2]);

            TerrainSample ocean = TerrainMapColor.Sample(terrain, world.OceanDirection(60));
            Assert.True(ocean.B > ocean.R);
            Vec3d lakeDirection = world.LakeDirection(out Lake lake);
            TerrainSample lakeSample = TerrainMapColor.Sample(terrain, lakeDirection);
            // Over a lake, the map shows the water colour at the lake's level, not the bare
            // ground's blue.
            Assert.Equal(TerrainMapColor.ColorSurface(terrain.Sample(lakeDirection), lake.Level, LiquidKind.Water).B, lakeSample.B, 4);
            Assert.NotEqual(terrain.Sample(lakeDirection).B, lakeSample.B);

            var ground = new TerrainSample { Height = 10, R = 0.3f, G = 0.5f, B = 0.2f };
            // A lava level equal to the ground height leaves red at 0.3; one unit higher turns it
            // to 0.75.
            Assert.Equal(0.3f, TerrainMapColor.ColorSurface(ground, 10, LiquidKind.Lava).R);
            Assert.Equal(0.75f, TerrainMapColor.ColorSurface(ground, 11, LiquidKind.Lava).R);
            TerrainSample deep = TerrainMapColor.ColorSurface(ground, 30, LiquidKind.Water);
            // For water 20 deep, red is 0.12 − 0.632 × 0.095 ≈ 0.0599.
            Assert.Equal(0.12f - (float)(1 - Math.Exp(-1)) * 0.095f, deep.R, 5);
            Assert.Throws<ArgumentOutOfRangeException>(() => TerrainMapColor.Raster(terrain, 0, 4));
        }

        [Fact]
        public void DetailTexturesAreDeterministicAndTile()
        {
            // Two calls produce identical RGBA maps of 16 × 16 × 4 = 1024 bytes. Every pixel of
            // the second map has blue 128 and alpha 255.
            DetailTextureGenerator.Generate(16, out byte[] a, out byte[] b);
            DetailTextureGenerator.Generate(16, out byte[] a2, out byte[] b2);
            Assert.Equal(16 * 16 * 4, a.Length);
            Assert.Equal(a, a2);
            Assert.Equal(b, b2);
            for (int i = 0; i < b.Length; i += 4)
            {
                Assert.Equal(128, b[i + 2]);
                Assert.Equal(255, b[i + 3]);
            }
            // Shifting both coordinates by whole units leaves Fbm unchanged. Noise repeats after 4
            // in x and 8 in y, matching its third and fourth arguments.
            Assert.Equal(DetailTextureGenerator.Fbm(0.3, 0.7, 4, 3, 5), DetailTextureGenerator.Fbm(1.3, -0.3, 4, 3, 5), 9);
            Assert.Equal(DetailTextureGenerator.Noise(0.25, 2.5, 4, 8, 1), DetailTextureGenerator.Noise(4.25, 10.5, 4, 8, 1), 9);
            // Sizes 24 and 8 are refused, while 16 is accepted.
            Assert.Throws<ArgumentException>(() => DetailTextureGenerator.Generate(24, out _, out _));
            Assert.Throws<ArgumentException>(() => DetailTextureGenerator.Generate(8, out _, out _));
        }
    }
}
