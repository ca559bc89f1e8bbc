/*
 * Tests the Unity layer of the terrain against one shared seeded world. The class fixture builds
 * the planet, its hydrology, standing water and a two-species vegetation scatter once, caching
 * them in a temporary folder. Each test instance creates its Unity objects under its own root
 * transform and compares them with the plain terrain data: patch meshes, scatter instances and
 * weather samples. Loaders that work across frames are polled with Until, which fails after 30
 * seconds. Dispose destroys the root, steps one frame and resets the static floating origin, so no
 * test inherits another's objects or offset.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using forever.Terrain;
using forever.Terrain.Unity;
using UnityEngine;
using Xunit;

namespace Program.Tests.Unity
{
    /// <summary>One seeded world with hydrology, and a scatter whose grass and rocks resolve to the built-in grass mesh.</summary>
    public sealed class UnityTerrainWorld : IDisposable
    {
        /// <summary>
        /// A fresh folder per fixture keeps the cached hydrology and standing water of parallel or
        /// earlier runs apart; Dispose deletes it.
        /// </summary>
        readonly string cache = Path.Combine(Path.GetTempPath(), "terrain-unity-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Seed 1 makes every lattice search below deterministic; the tests read RenderDepth and
        /// ColliderDepth back through Parameters rather than repeating 6 and 8.
        /// </summary>
        public readonly PlanetTerrain Terrain = new PlanetTerrain(new WorldParameters { Seed = 1, RenderDepth = 6, ColliderDepth = 8 });
        public readonly HydrologyMap Hydrology;
        public readonly VegetationScatter Scatter;

        public UnityTerrainWorld()
        {
            // Hydrology must exist before standing water, because StandingWater.LoadOrBuild takes
            // it; Direction later reads Terrain.StandingWater, so both are attached here before
            // any test runs.
            Hydrology = HydrologyMap.LoadOrBuild(Terrain, cache, log: null);
            Terrain.AttachHydrology(Hydrology, StandingWater.LoadOrBuild(Terrain, Hydrology, cache, null));
            // Only the rock species has collider radius and height with a capsule profile, so it
            // is the one that yields vegetation capsules; grass has profile "none" and is used by
            // the render test.
            Scatter = new VegetationScatter(Terrain, new VegetationCatalog(new[]
            {
                new VegetationSpecies { Id = "grass", Layer = VegetationLayer.Grass, Meshes = new[] { "@grass" }, MaxSlope = 90, CollisionProfile = "none" },
                new VegetationSpecies { Id = "rock", Layer = VegetationLayer.Rocks, Meshes = new[] { "@grass" }, MaxSlope = 90, ColliderRadius = 0.5f, ColliderHeight = 1.5f, CollisionProfile = "legacy-v1.species-capsule" },
            }));
        }

        /// <summary>Direction of the first lattice cell that is dry land (ocean = false) or open sea deeper than 30 m.</summary>
        public Vec3d Direction(bool ocean, Func<Vec3d, bool> accept = null)
        {
            // Cells are scanned in index order and the first match is returned, so for a fixed
            // seed and filter the same direction always comes back.
            for (int c = 0; c < Hydrology.CellCount; c++)
            {
                // Open sea must belong to the ocean body and lie more than 30 m below sea level;
                // with SeaLevel 0 a cell at height -31 qualifies and one at -29 does not.
                bool sea = Hydrology.CellBody(c) == Hydrology.OceanBody && Hydrology.CellHeight(c) < Terrain.Parameters.SeaLevel - 30;
                // Land must be more than 5 m above sea level and carry no standing water, which
                // keeps shorelines and lakes out of the result.
                bool land = Hydrology.CellHeight(c) > Terrain.Parameters.SeaLevel + 5 && Terrain.StandingWater.AtCell(c) == null;
                // The optional filter runs only on cells that already pass the land or sea test,
                // and it receives the same direction that is returned.
                if ((ocean ? sea : land) && (accept == null || accept(Hydrology.CellDirection(c)))) return Hydrology.CellDirection(c);
            }
            // Reached only when no cell of the lattice fits, which makes a test fail loudly
            // instead of running on a bad place.
            throw new InvalidOperationException("no such place");
        }

        /// <summary>
        /// Scales the unit direction to radius plus terrain height plus clearance; above = 30 puts
        /// a point 30 m over the ground along the radial line.
        /// </summary>
        public Vec3d Surface(Vec3d direction, double above) => direction * (Terrain.Radius + Terrain.Height(direction) + above);

        public void Dispose()
        {
            // Recursive delete of the cache; the existence check covers a fixture whose
            // constructor failed before writing anything.
            if (Directory.Exists(cache)) Directory.Delete(cache, true);
        }
    }

    /// <summary>
    /// xUnit creates one UnityTerrainWorld for the whole class but a new TerrainUnityTests per
    /// test, so the world is shared while root and material are per test.
    /// </summary>
    public class TerrainUnityTests : IClassFixture<UnityTerrainWorld>, IDisposable
    {
        readonly UnityTerrainWorld world;
        readonly Transform root = new GameObject("Test root").transform;
        readonly Material material = new Material(Shader.Find("Standard"));

        public TerrainUnityTests(UnityTerrainWorld world) => this.world = world;

        public void Dispose()
        {
            // Destroy only takes effect at the end of a frame, so one frame is stepped before the
            // floating origin, a static shared by all tests, is reset.
            UnityEngine.Object.Destroy(root.gameObject);
            FrameLoop.Step(0.02f);
            FloatingOrigin.Reset();
        }

        /// <summary>
        /// Polls the condition every 2 ms; the assertion fires once 30 seconds have passed without
        /// the condition becoming true.
        /// </summary>
        static void Until(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed.TotalSeconds < 30, "timed out");
                Thread.Sleep(2);
            }
        }

        /// <summary>
        /// Compares by vector distance, so a tolerance of 0 demands exact equality of all three
        /// components.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
            Assert.True((expected - actual).magnitude <= tolerance, $"{expected} != {actual}");

        [Fact]
        public void ChunkSetBuildsPatchMeshesAndUnloadsStaleChunks()
        {
            ChunkKey key = IcoSphere.Locate(world.Direction(false), 6);
            // Picks a sibling under the same parent: child 1 when key is child 0, otherwise child
            // 0, so the two keys always differ.
            ChunkKey other = key.Parent.Child(key.Equals(key.Parent.Child(0)) ? 1 : 0);
            // A reference patch built with the same options the chunk set is given, so vertex
            // count, triangles and origin must match the chunk exactly.
            PatchMeshData patch = PatchBuilder.Build(world.Terrain, key, 16, PatchBuildOptions.Render(5));
            var set = new TerrainChunkSet(world.Terrain, root, "Chunk_", k => PatchBuildOptions.Render(5), material, true);
            var loaded = new System.Collections.Generic.List<ChunkKey>();
            var unloading = new System.Collections.Generic.List<ChunkKey>();
            set.ChunkLoaded = (k, go, extra) => loaded.Add(k);
            set.ChunkUnloading = (k, go) => unloading.Add(k);

            // The synchronous load at time 0 returns true and fires ChunkLoaded before any Update
            // is called.
            Assert.True(set.EnsureLoadedNow(key, 0));
            Assert.True(set.TryGetLoaded(key, out GameObject chunk));
            Mesh mesh = chunk.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(patch.VertexCount, mesh.vertices.Length);
            Assert.Equal(patch.Triangles, mesh.triangles);
            // Patch vertices are a flat x,y,z float array, so floats 3 to 5 are vertex 1; the
            // tolerance of 0 requires the chunk mesh to keep them unchanged.
            Near(new Vector3(patch.Vertices[3], patch.Vertices[4], patch.Vertices[5]), mesh.vertices[1], 0);
            Assert.Same(mesh, chunk.GetComponent<MeshCollider>().sharedMesh);
            Assert.Same(material, chunk.GetComponent<MeshRenderer>().sharedMaterial);
            Assert.Same(root, chunk.transform.parent);
            // The chunk object sits at the patch origin moved into the current floating-origin
            // frame, while its vertices stay relative to that origin.
            Near(FloatingOrigin.ToLocal(patch.Origin), chunk.transform.position);

            // Require only queues the sibling; it loads during later Update calls, hence the
            // polling.
            set.Require(other, 0);
            Until(() => { set.Update(0, 100); return set.IsLoaded(other); });
            // ChunkLoaded fires in load order: the synchronous key first, then the queued sibling.
            Assert.Equal(new[] { key, other }, loaded);
            Assert.Equal(2, set.LoadedCount);

            // Only the sibling is renewed at time 10, so the Update at time 10 drops key, which
            // was last required at time 0, and ChunkUnloading reports it alone.
            set.Require(other, 10);
            set.Update(10, 100);
            Assert.False(set.Contains(key));
            Assert.True(set.IsLoaded(other));
            Assert.Equal(new[] { key }, unloading);
            // The unloaded GameObject is destroyed at the frame's end; after one step Unity's
            // overloaded equality reports it as null.
            FrameLoop.Step(0.02f);
            Assert.True(chunk == null);
            // Disposing the set unloads whatever is still loaded, leaving the count at zero.
            set.Dispose();
            Assert.Equal(0, set.LoadedCount);
        }

        [Fact]
        public void FloatingOriginShiftKeepsLoadedChunksInPlace()
        {
            ChunkKey key = IcoSphere.Locate(world.Direction(false), 6);
            var set = new TerrainChunkSet(world.Terrain, root, "Chunk_", k => PatchBuildOptions.Render(5), material, false);
            Assert.True(set.EnsureLoadedNow(key, 0));
            set.TryGetLoaded(key, out GameObject chunk);
            // The chunk's absolute position is recorded so every shift below can be checked
            // against it.
            Vec3d before = FloatingOrigin.ToWorld(chunk.transform.position);
            var shifts = new System.Collections.Generic.List<Vector3>();
            Action<Vector3> observe = shifts.Add;
            // Shifted is a static event, so the handler is removed in finally to keep it from
            // seeing other tests' shifts.
            FloatingOrigin.Shifted += observe;
            try
            {
                // ShiftTo rounds each axis to whole metres: 300.4 becomes 300, -0.4 becomes 0 and
                // -20.6 becomes -21.
                Vector3 shift = FloatingOrigin.ShiftTo(new Vector3(300.4f, -0.4f, -20.6f));
                Assert.Equal((300f, 0f, -21f), (shift.x, shift.y, shift.z));
                Assert.Equal(new Vec3d(300, 0, -21), FloatingOrigin.Offset);
                // Loaded chunks are moved against the shift, so their absolute position stays the
                // same within a millimetre.
                Assert.True((FloatingOrigin.ToWorld(chunk.transform.position) - before).Length < 1e-3);
                // Every axis rounds to zero, so the call returns a zero shift and, as the count
                // below shows, raises no Shifted event.
                Assert.Equal(Vector3.zero, FloatingOrigin.ShiftTo(new Vector3(0.4f, 0.2f, -0.3f)));
                Near(FloatingOrigin.ToLocal(before), chunk.transform.position);

                FloatingOrigin.Reset();
                Assert.Equal(Vec3d.Zero, FloatingOrigin.Offset);
                // The two events are the first shift and the Reset, whose shift undoes it: (-300,
                // 0, 21).
                Assert.Equal(2, shifts.Count);
                Near(new Vector3(-300, 0, 21), shifts[1]);
                Assert.True((FloatingOrigin.ToWorld(chunk.transform.position) - before).Length < 1e-3);
                // Snap rounds each axis to the nearest multiple of 512: 384 becomes 512, 128
                // becomes 0 and -640 (-1.25 × 512) becomes -512.
                Assert.Equal(new Vec3d(512, 0, -512), FloatingOrigin.Snap(new Vec3d(384, 128, -640)));
            }
            finally { FloatingOrigin.Shifted -= observe; set.Dispose(); }
        }

        [Fact]
        public void LodRendererRefinesAroundTheCameraAndReleasesWhatItLeaves()
        {
            // The second land point must lie within an angle window of 0.25 to 0.45 from the
            // first, far enough that the depth-5 patch under the camera changes but near enough to
            // stay on land found by the same scan.
            Vec3d first = world.Direction(false), second = world.Direction(false, d => Vec3d.Angle(d, first) is > 0.25 and < 0.45);
            var lod = new TerrainLodRenderer(world.Terrain, root, material, 5);
            float now = 0;
            // Each call advances time by 0.2 and updates with the camera 30 m above the ground; it
            // is true once the selection is non-empty and every selected chunk is both loaded and
            // shown.
            bool Settled(Vec3d at)
            {
                lod.Update(FloatingOrigin.ToLocal(world.Surface(at, 30)), now += 0.2f, 100);
                return lod.SelectedCount > 0 && lod.SelectedLoadedCount == lod.SelectedCount && lod.ShownCount == lod.SelectedCount;
            }
            Until(() => Settled(first));
            ChunkKey near = IcoSphere.Locate(first, 5);
            Assert.True(lod.Chunks.TryGetLoaded(near, out GameObject nearChunk) && nearChunk.GetComponent<MeshRenderer>().enabled);
            // Refinement leaves the finer depth-5 chunk under the camera loaded without its
            // parent.
            Assert.False(lod.Chunks.Contains(near.Parent));
            // The view distance computed from 30 m above this point must exceed 200.
            Assert.True(TerrainLodRenderer.ViewDistance(world.Terrain, FloatingOrigin.ToLocal(world.Surface(first, 30))) > 200);

            // Until the new selection covering it has loaded, the old patch stays shown.
            Settled(second);
            Assert.True(nearChunk.GetComponent<MeshRenderer>().enabled);
            // Polling continues until the new selection has settled and the old chunk has been
            // released.
            Until(() => Settled(second) && !lod.Chunks.Contains(near));
            Assert.True(lod.Chunks.IsLoaded(IcoSphere.Locate(second, 5)));
            lod.Dispose();
            Assert.Equal(0, lod.Chunks.LoadedCount);
        }

        [Fact]
        public void ColliderSetLoadsGroundAndVegetationCapsulesAroundAnOwner()
        {
            var found = new System.Collections.Generic.List<VegetationInstance>();
            // Direction returns straight after a filter call succeeds, so found still holds the
            // collider instances of the chunk at the returned place.
            Vec3d place = world.Direction(false, d =>
            {
                found.Clear();
                world.Scatter.CollidersInChunk(IcoSphere.Locate(d, world.Terrain.Parameters.ColliderDepth), found);
                return found.Count > 0;
            });
            VegetationInstance rock = found[0];
            var colliders = new TerrainColliderSet(world.Terrain, root, null, 0, world.Scatter);
            Vector3 owner = FloatingOrigin.ToLocal(rock.Position);
            // The requirement is renewed at time 0 on every poll until the ground collider under
            // the owner has loaded.
            Until(() => { colliders.RequireAround(1, owner, 4, 0); colliders.Update(0, 100); return colliders.IsGroundLoaded(owner); });

            ChunkKey key = colliders.KeyAt(owner);
            Assert.True(colliders.Chunks.TryGetLoaded(key, out GameObject chunk));
            Assert.NotEmpty(chunk.GetComponent<MeshCollider>().sharedMesh.vertices);
            // At least as many capsules as the one chunk holds, because the ground around the
            // owner may cover more than one chunk.
            Assert.True(colliders.VegetationColliderCount >= found.Count);
            // Single also asserts that exactly one capsule in the chunk maps back to this
            // instance's index.
            CapsuleCollider capsule = chunk.GetComponentsInChildren<CapsuleCollider>(true)
                .Single(c => colliders.TryGetVegetation(c, out var r) && r.Index == rock.Index);
            colliders.TryGetVegetation(capsule, out TerrainColliderSet.VegetationRef reference);
            // The reference id combines the scatter cell of the collider chunk, the rock layer and
            // the instance index.
            Assert.Equal(VegetationId.Format(world.Scatter.CellOf(key), VegetationLayer.Rocks, rock.Index), reference.Id);
            VegetationColliderCapsule.TryDimensions(world.Scatter.Catalog[rock.Species], rock.Scale, out VegetationColliderDimensions size);
            // Capsule direction 1 is Unity's Y axis, so the capsule stands along its holder's
            // local up.
            Assert.Equal((size.Radius, size.Height, 1), (capsule.radius, capsule.height, capsule.direction));
            // The capsule stands on the instance, lifted along the chunk's radial axis.
            Transform holder = capsule.transform;
            // World-space centre of the capsule: holder position plus its rotated local centre.
            Vector3 centre = holder.position + holder.rotation * capsule.center;
            Near(owner + IcoSphere.Center(key).ToVector3() * size.CenterOffset, centre, 2e-3f);

            // No requirement is renewed after time 0, so an Update at time 31 releases both the
            // ground collider and every vegetation capsule.
            colliders.Update(31, 100);
            Assert.False(colliders.IsGroundLoaded(owner));
            Assert.Equal(0, colliders.VegetationColliderCount);
            colliders.Dispose();
        }

        [Fact]
        public void WaterAndLavaLodDrawTheirLiquidSurfaces()
        {
            Vec3d ocean = world.Direction(true);
            var water = new WaterLodRenderer(world.Terrain, root);
            // The third argument makes this renderer draw lava surfaces instead of water.
            var lava = new WaterLodRenderer(world.Terrain, root, true);
            var wind = new WindSample { Direction = new Vec3d(1, 0, 0), SpeedMetersPerSecond = 5 };
            // The camera sits 20 m beyond the planet radius above open sea.
            Vector3 camera = FloatingOrigin.ToLocal(ocean * (world.Terrain.Radius + 20));
            float now = 0;
            Until(() =>
            {
                now += 0.2f;
                water.Update(camera, now, 100, wind, 3600);
                lava.Update(camera, now, 100, wind, 3600);
                // The water selection must be non-empty and fully loaded, and the lava selection
                // fully loaded too, before the assertions run.
                return water.Lod.SelectedCount > 0 && water.Lod.SelectedLoadedCount == water.Lod.SelectedCount && lava.Lod.SelectedLoadedCount == lava.Lod.SelectedCount;
            });
            // One level coarser than RenderDepth, which is 5 for this world.
            ChunkKey key = IcoSphere.Locate(ocean, world.Terrain.Parameters.RenderDepth - 1);
            Assert.True(water.Lod.Chunks.TryGetLoaded(key, out GameObject surface));
            MeshRenderer renderer = surface.GetComponent<MeshRenderer>();
            // The water material is named ForeverWater, and its render queue 2990 lies just below
            // Unity's transparent queue of 3000.
            Assert.Equal(("ForeverWater", 2990, true), (renderer.sharedMaterial.name, renderer.sharedMaterial.renderQueue, renderer.enabled));
            Vec3d origin = FloatingOrigin.ToWorld(surface.transform.position);
            // Every vertex, moved back into absolute space, must lie on the sea sphere of radius
            // plus sea level to two decimals.
            foreach (Vector3 v in surface.GetComponent<MeshFilter>().sharedMesh.vertices)
                Assert.Equal(world.Terrain.Radius + world.Terrain.Parameters.SeaLevel, (origin + v.ToVec3d()).Length, 2);
            // No lava lies under open sea, so its patches load without a surface to draw.
            Assert.True(lava.Lod.Chunks.TryGetLoaded(key, out GameObject noLava));
            Assert.Null(noLava.GetComponent<MeshRenderer>());
            water.Dispose();
            lava.Dispose();
        }

        [Fact]
        public void VegetationRendererSubmitsTheCellsAroundTheCamera()
        {
            // Picks land whose scatter cell at the scatter's own depth holds at least one grass
            // instance.
            Vec3d place = world.Direction(false, d => world.Scatter.GetCell(IcoSphere.Locate(d, world.Scatter.CellDepth), VegetationLayer.Grass).Length > 0);
            ChunkKey cell = IcoSphere.Locate(place, world.Scatter.CellDepth);
            VegetationInstance[] grass = world.Scatter.GetCell(cell, VegetationLayer.Grass);
            var renderer = new VegetationRenderer(world.Scatter);
            Vector3 camera = FloatingOrigin.ToLocal(world.Surface(place, 2));
            float now = 0;
            // Time advances 0.1 per poll until instances are drawn and nothing is still pending or
            // waiting for upload.
            Until(() => { renderer.Update(camera, now += 0.1f); return renderer.InstanceCount > 0 && renderer.PendingCount == 0 && renderer.PendingUploads == 0; });

            Assert.True(renderer.SubmittedBatches > 0);
            // Each submitted batch must be drawn by exactly one instanced draw call.
            Assert.Equal(renderer.SubmittedBatches, renderer.InstancedDrawCalls);
            Assert.True(renderer.InstanceCount >= grass.Length);
            VegetationRenderSnapshot uploaded = renderer.UploadedSnapshot(cell, VegetationLayer.Grass);
            Assert.All(grass, g => Assert.True(uploaded.Contains(cell, VegetationLayer.Grass, g)));
            Assert.True(renderer.TryGetRenderedBounds(cell, VegetationLayer.Grass, grass[0], out Bounds bounds, out Matrix4x4 placement));
            Assert.Equal(0.55f, bounds.size.y, 4);
            // The expected placement sinks the instance toward the planet centre by MaximumSink
            // times its scale; matrix column 3 (m03, m13, m23) holds the translation.
            Vector3 sunk = (grass[0].Position - grass[0].Position.Normalized() * (VegetationRenderer.MaximumSink(VegetationLayer.Grass) * grass[0].Scale)).ToVector3();
            Near(FloatingOrigin.ToLocal(sunk), new Vector3(placement.m03, placement.m13, placement.m23), 2e-3f);
            renderer.Dispose();
        }

        [Fact]
        public void SkyLightingFollowsTheClockAndTheWeather()
        {
            var clock = new WorldClock { ElapsedHours = 10 };
            Vec3d sun = clock.SunDirection;
            // Tagging the object MainCamera makes it the scene's main camera in Unity.
            var eye = new GameObject("Main Camera") { tag = "MainCamera" };
            eye.transform.SetParent(root, false);
            Camera camera = eye.AddComponent<Camera>();
            // Placed 2010 m out along the sun direction, the camera is on the sunlit side.
            eye.transform.position = FloatingOrigin.ToLocal(sun * 2010);
            // The delegate supplies null, so no other source feeds the sky at creation.
            PlanetSkyLighting sky = PlanetSkyLighting.Create(clock, () => null, root);
            Assert.Same(sky.Sun, RenderSettings.sun);

            sky.Advance(0.02f);
            Assert.Equal(1f, sky.LightLevel, 3);
            Assert.True(sky.Sun.enabled);
            Assert.Equal(sky.SunMaxIntensity, sky.Sun.intensity, 3);
            // The light's forward axis points away from the sun, opposite the clock's sun
            // direction.
            Near(-sky.Clock.SunDirection.ToVector3(), sky.Sun.transform.rotation * Vector3.forward);
            Color day = sky.DayAmbientColor, ambient = RenderSettings.ambientLight;
            Near(new Vector3(day.r, day.g, day.b), new Vector3(ambient.r, ambient.g, ambient.b));
            Assert.True(sky.WholeSceneMediumAvailable);
            Assert.Equal((CameraClearFlags.Skybox, DepthTextureMode.Depth), (camera.clearFlags, camera.depthTextureMode));

            // At depth 10 the expected sun intensity is exp(-0.9), about 0.41 of full.
            sky.SetUnderwater(10, true);
            sky.Advance(0.02f);
            Assert.Equal(sky.SunMaxIntensity * Mathf.Exp(-0.9f), sky.Sun.intensity, 3);
            Assert.Equal(CameraClearFlags.SolidColor, camera.clearFlags);
            // Depth 0 ends the underwater state before the weather part starts.
            sky.SetUnderwater(0, true);

            clock.WeatherOverride = WeatherKind.Rain;
            WeatherSample rain = new WeatherModel(world.Terrain).Sample(sun * 2010, clock);
            sky.SetWeather(rain);
            // 300 steps of 0.1 s give 30 s for cloudiness to converge on the sample.
            for (int i = 0; i < 300; i++) sky.Advance(0.1f);
            Assert.Equal((float)rain.Cloudiness, sky.Cloudiness, 2);
            float smooth = Mathf.Clamp01(sky.Cloudiness);
            // Cloud dimming follows a smoothstep of cloudiness and takes at most 70 %: cloudiness
            // 0.5 gives smoothstep 0.5 and intensity 0.65 of maximum, and cloudiness 1 gives 0.3.
            Assert.Equal(sky.SunMaxIntensity * (1f - 0.7f * smooth * smooth * (3 - 2 * smooth)), sky.Sun.intensity, 2);

            // The camera moves to the night side, opposite the sun, so the sun light switches off.
            eye.transform.position = FloatingOrigin.ToLocal(sky.Clock.SunDirection * -2010);
            sky.Advance(0.02f);
            Assert.False(sky.Sun.enabled);
            Assert.True(sky.LightLevel <= 0.35f);

            // The clone is changed to hour 22; after Synchronize the sky holds that time but in
            // its own instance.
            WorldClock snapshot = clock.Clone();
            snapshot.ElapsedHours = 22;
            sky.Synchronize(snapshot);
            sky.Advance(5);
            Assert.Equal(22, sky.Clock.ElapsedHours);
            Assert.NotSame(snapshot, sky.Clock);
        }

        [Fact]
        public void WeatherEffectsFollowTheWeatherOfTheClock()
        {
            Vec3d viewer = world.Surface(world.Direction(false), 2);
            var clock = new WorldClock { WeatherOverride = WeatherKind.Rain };
            var model = new WeatherModel(world.Terrain);
            WeatherEffects weather = WeatherEffects.Create(root);
            WeatherSample rain = model.Sample(viewer, clock);
            weather.SetWeather(rain);
            weather.SetEnvironment(world.Terrain, viewer);
            // Setting the environment takes nine lava probes around the viewer.
            Assert.Equal(9, weather.LavaProbesLastSample);
            // 200 steps of 0.1 s give rain intensity time to reach the sampled precipitation.
            for (int i = 0; i < 200; i++) weather.Advance(0.1f);
            Assert.True(rain.Precipitation > 0);
            Assert.Equal((float)rain.Precipitation, weather.RainIntensity, 2);
            Assert.Equal((0f, 0f), (weather.SnowIntensity, weather.SteamIntensity));

            clock.WeatherOverride = WeatherKind.Snow;
            WeatherSample snow = model.Sample(viewer, clock);
            weather.SetWeather(snow);
            for (int i = 0; i < 200; i++) weather.Advance(0.1f);
            Assert.Equal((float)snow.Precipitation, weather.SnowIntensity, 2);
            Assert.Equal(0f, weather.RainIntensity, 2);

            // Suppression zeroes snow at once and keeps it at zero on later steps.
            weather.SetSuppressed(true);
            Assert.Equal(0f, weather.SnowIntensity);
            weather.Advance(0.1f);
            Assert.Equal(0f, weather.SnowIntensity);
        }

        [Fact]
        public void LiquidMovementMeasuresWaterAtTheFeet()
        {
            Vec3d ocean = world.Direction(true);
            PlanetTerrain terrain = world.Terrain;
            double sea = terrain.Parameters.SeaLevel;
            // Both points lie above open sea deeper than 30 m: one 5 m below the sea surface, one
            // 10 m above it.
            Vector3 wading = FloatingOrigin.ToLocal(ocean * (terrain.Radius + sea - 5));
            Vector3 floating = FloatingOrigin.ToLocal(ocean * (terrain.Radius + sea + 10));
            Assert.Equal(5f, LiquidMovement.WaterDepth(terrain, wading), 2);
            Assert.Equal(0f, LiquidMovement.WaterDepth(terrain, floating));
            // From above the water the column still spans sea level down to the seabed.
            Assert.Equal((float)(sea - terrain.Height(ocean)), LiquidMovement.WaterColumn(terrain, floating), 1);
            Assert.Equal(1f, LiquidMovement.SpeedFactor(terrain, wading));
            // Same seed but no hydrology attached, so this terrain reports no water at all.
            var dry = new PlanetTerrain(new WorldParameters { Seed = 1 });
            Assert.Equal((1f, 0f), (LiquidMovement.SpeedFactor(dry, wading), LiquidMovement.WaterDepth(dry, wading)));

            var velocity = new Vector3(5, 2, 0);
            // Only the part perpendicular to up is capped at 3: x drops from 5 to 3 and the upward
            // 2 stays.
            LiquidMovement.LimitHorizontal(ref velocity, Vector3.up, 3);
            Near(new Vector3(3, 2, 0), velocity);
        }
    }
}
