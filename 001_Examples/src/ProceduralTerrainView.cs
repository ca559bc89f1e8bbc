using forever.RuntimeSupport;
using UnityEngine;

namespace forever.Terrain.Unity
{
    /// <summary>
    /// The streamed view of a managed planet: LOD ground, water and lava spheres, ground colliders
    /// with vegetation capsules, instanced vegetation and weather particles, all around the camera; it
    /// hands the weather, the horizon and the camera's liquid depth to the sky.
    /// </summary>
    public sealed class ProceduralTerrainView : MonoBehaviour
    {
        /// <summary>Set while Loading waits for the first view; streaming then gets a larger budget.</summary>
        public static bool Preloading;
        const double FrameBudgetMs = 3, PreloadBudgetMs = 12;
        const float ColliderRadius = 64f, VisibilityInterval = 0.5f;

        PlanetTerrain terrain;
        WindField wind;
        WeatherModel weather;
        double underwater;
        readonly float[] ranges = new float[5];
        float nextVisibility;

        public TerrainLodRenderer Lod { get; private set; }
        public WaterLodRenderer Water { get; private set; }
        public WaterLodRenderer Lava { get; private set; }
        public TerrainColliderSet Colliders { get; private set; }
        public VegetationScatter Vegetation { get; private set; }
        public VegetationRenderer VegetationView { get; private set; }
        public WeatherEffects Weather { get; private set; }
        /// <summary>Times ground had to be built at once because the streamer had not loaded it yet.</summary>
        public int GroundFallbacks { get; private set; }

        public void Initialize(PlanetTerrain planet)
        {
            terrain = planet;
            wind = new WindField(planet);
            Vegetation = MapManager.GetOrCreateVegetation(planet);
            Lod = new TerrainLodRenderer(planet, transform, TerrainMaterials.Surface, planet.Parameters.RenderDepth);
            Water = new WaterLodRenderer(planet, transform);
            Lava = new WaterLodRenderer(planet, transform, true);
            Colliders = new TerrainColliderSet(planet, transform, null, 0, Vegetation);
            VegetationView = new VegetationRenderer(Vegetation);
            weather = new WeatherModel(planet);
            Weather = WeatherEffects.Create(transform);
            ApplyDistances();
            UserSettings.Changed += ApplyDistances;
        }

        void ApplyDistances()
        {
            if (VegetationView == null) return;
            GraphicsDistances.LayerRanges(UserSettings.GraphicsDistance("objectDistance"), UserSettings.GraphicsDistance("grassDistance"), ranges);
            VegetationView.SetRanges(ranges);
            nextVisibility = 0f;
        }

        /// <summary>Builds the collider ground around a position in this frame.</summary>
        public void EnsureGroundNow(Vector3 position, float radius)
        {
            if (Colliders == null) return;
            if (!Colliders.IsGroundLoaded(position)) GroundFallbacks++;
            Colliders.EnsureLoadedNow(position, radius, Time.time);
        }

        public bool IsGroundLoaded(Vector3 position) => Colliders != null && Colliders.IsGroundLoaded(position);

        void Update()
        {
            if (terrain == null) return;
            var camera = Camera.main;
            Vector3 viewer = camera != null ? camera.transform.position : transform.position;
            float now = Time.time;
            double budget = Preloading ? PreloadBudgetMs : FrameBudgetMs;
            Lod.Update(viewer, now, budget);
            var clock = MapManager.Clock;
            WindSample sample = clock != null ? wind.Sample(FloatingOrigin.ToWorld(viewer), clock) : default;
            double seconds = clock != null ? clock.ElapsedHours * 3600.0 : now;
            Water.Update(viewer, now, budget, sample, seconds);
            Lava.Update(viewer, now, budget, sample, seconds);
            Colliders.RequireAround(GetInstanceID(), viewer, ColliderRadius, now);
            Colliders.Update(now, budget);
            VegetationView.Update(viewer, now);
            // The camera's depth in the rendered liquid tints the sky and stops the weather particles.
            var sky = MapManager.Sky;
            Vec3d world = FloatingOrigin.ToWorld(viewer);
            double depth = StandingWater.RenderedLiquidSubmersion(terrain, world, sample, seconds, out LiquidKind kind, out bool fresh);
            underwater = WaterSurface.CameraImmersionDepth(depth, 0, underwater > 0);
            Weather.SetSuppressed(underwater > 0);
            if (sky != null) sky.SetUnderwater(underwater, fresh, kind == LiquidKind.Lava);
            if (now >= nextVisibility)
            {
                nextVisibility = now + VisibilityInterval;
                GoapClientView.UpdateVisibility(viewer, UserSettings.GraphicsDistance("objectDistance"));
                // The weather at the viewer drives the particles and the sky; the horizon fog follows
                // it and ends inside the nearer of the terrain's horizon and the camera's far plane.
                if (clock != null)
                {
                    WeatherSample here = weather.Sample(world, clock);
                    Weather.SetWeather(here);
                    Weather.SetEnvironment(terrain, world);
                    float horizon = TerrainLodRenderer.ViewDistance(terrain, viewer);
                    if (sky != null) { sky.SetWeather(here); sky.SetHorizon(camera != null ? Mathf.Min(horizon, camera.farClipPlane) : horizon); }
                }
            }
        }

        void OnDestroy()
        {
            UserSettings.Changed -= ApplyDistances;
            VegetationView?.Dispose(); Colliders?.Dispose(); Lava?.Dispose(); Water?.Dispose(); Lod?.Dispose();
            terrain = null;
        }
    }
}
