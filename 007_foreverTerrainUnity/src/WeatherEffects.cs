/*
 * Runs four camera-following particle systems (rain, snow, blowing sand and lava steam) plus a fog
 * density, each eased toward a target value. SetWeather routes precipitation to either rain or
 * snow and sets wind. SetEnvironment sets fog and sand targets from the ground under the viewer
 * and probes nine points for the nearest lava within 40 units. Each LateUpdate, Advance damps
 * every intensity, aligns the rig to planet up at the main camera, sets emission rates and
 * publishes occlusion and tint as global shader values. SetSuppressed zeroes and clears the
 * particles, and origin shifts move the world-space steam.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace forever.Terrain.Unity
{
    /// <summary>
    /// Particle weather around the camera: rain, snow, blowing sand, and steam rising from
    /// lava close to the viewer.
    /// </summary>
    public sealed class WeatherEffects : MonoBehaviour
    {
        private ParticleSystem rain;
        private ParticleSystem snow;
        private ParticleSystem sand;
        private ParticleSystem steam;
        private Material material;
        private WeatherSample weather;
        private float targetFog;
        private float targetSand;
        private float fogDensity;
        private float sandIntensity;
        private float steamIntensity;
        private Vec3d lavaPosition;
        private bool hasLava;
        private Vector3 windVelocity;
        private float rainIntensity;
        /// <summary>
        /// Rate fields carry each value's damping velocity between frames through the ref parameter
        /// of Damp.
        /// </summary>
        private double rainRate;
        private double snowRate;
        private double sandRate;
        private double fogRate;
        private double steamRate;
        private float snowIntensity;
        private float targetRain;
        private float targetSnow;
        private bool suppressed;
        /// <summary>
        /// Sized to match the steam system's 160-particle cap set in Awake, so an origin shift can
        /// move every live particle.
        /// </summary>
        private readonly ParticleSystem.Particle[] steamParticles = new ParticleSystem.Particle[160];
        /// <summary>
        /// Infinity means no lava has been found, and it also serves as the starting bound for the
        /// nearest-distance search.
        /// </summary>
        private double lavaDistance = double.PositiveInfinity;

        public float RainIntensity => rainIntensity;
        public float SnowIntensity => snowIntensity;
        public float FogDensity => fogDensity;
        public float SandIntensity => sandIntensity;
        public float SteamIntensity => steamIntensity;
        public int SteamParticleCount => steam != null ? steam.particleCount : 0;
        /// <summary>
        /// Counts the probe points visited by the last SetEnvironment: 0 if it stopped at the
        /// hydrology check, 9 after the full ring. An early return on a null terrain leaves the
        /// previous count in place.
        /// </summary>
        public int LavaProbesLastSample { get; private set; }

        public static WeatherEffects Create(Transform parent)
        {
            var go = new GameObject("WeatherEffects");
            if (parent != null) go.transform.SetParent(parent, false);
            return go.AddComponent<WeatherEffects>();
        }

        public void SetWeather(WeatherSample sample)
        {
            weather = sample;
            float precipitation = (float)sample.Precipitation;
            // All precipitation goes to a single channel. For example, 0.6 with kind Snow gives
            // targetSnow 0.6 and targetRain 0.
            bool snowing = sample.Kind == WeatherKind.Snow;
            targetRain = snowing ? 0f : precipitation;
            targetSnow = snowing ? precipitation : 0f;
            windVelocity = TerrainConvert.ToVector3(sample.WindDirection) * (float)sample.WindMetersPerSecond;
        }

        public void SetEnvironment(PlanetTerrain terrain, Vec3d viewer)
        {
            // Near the planet centre the normalized direction is meaningless, so the call is
            // ignored and earlier fog, sand and lava state are kept.
            if (terrain == null || viewer.LengthSquared < 1d) return;
            TerrainSample ground = terrain.Sample(viewer.Normalized());
            targetFog = (float)EnvironmentVisibility.FogDensity(weather, ground.Moisture);
            targetSand = (float)EnvironmentVisibility.SandStrength(weather, ground.Moisture, ground.Sand);
            // Lava state is reset before the hydrology check, so a terrain without hydrology
            // leaves no steam target behind.
            hasLava = false;
            lavaDistance = double.PositiveInfinity;
            LavaProbesLastSample = 0;
            if (terrain.Hydrology == null || terrain.StandingWater == null) return;

            // Probe the viewer's spot and a ring around it for the nearest lava surface.
            Vec3d up = viewer.Normalized();
            // Crosses with the Y axis unless up is within about 25 degrees of it (|Y| at least
            // 0.9). In that case the X axis is used so the cross product never collapses.
            Vec3d tangent = Vec3d.Cross(up, Math.Abs(up.Y) < 0.9 ? Vec3d.UnitY : new Vec3d(1d, 0d, 0d)).Normalized();
            Vec3d bitangent = Vec3d.Cross(up, tangent);
            // Probe 0 is the viewer's own spot. Probes 1 to 8 lie at 45-degree steps on a 24-unit
            // ring in the tangent plane, and each is normalized to a direction.
            for (int i = 0; i < 9; i++)
            {
                double angle = i * Math.PI / 4d;
                Vec3d probe = (viewer + (i == 0
                    ? Vec3d.Zero
                    : tangent * (24d * Math.Cos(angle)) + bitangent * (24d * Math.Sin(angle)))).Normalized();
                LavaProbesLastSample++;
                int cell = terrain.Hydrology.CellAt(probe);
                // A cheap cell test skips the more expensive LakeAt lookup.
                if (!terrain.StandingWater.MayContainLiquid(cell, LiquidKind.Lava)) continue;
                Lake lake = terrain.StandingWater.LakeAt(terrain, terrain.Hydrology, cell, probe, terrain.Height(probe), LiquidKind.Lava);
                if (lake == null) continue;
                // Places the sample 0.3 above the lava lake's surface level along the probe
                // direction.
                Vec3d position = probe * (terrain.Radius + lake.Level + 0.3);
                double distance = (position - viewer).Length;
                // Keeps only the nearest hit closer than 40. Because the test is strict, a tie
                // keeps the earlier probe.
                if (distance >= lavaDistance || distance >= 40d) continue;
                hasLava = true;
                lavaDistance = distance;
                lavaPosition = position;
            }
        }

        public void SetSuppressed(bool value)
        {
            // Particles are cleared only on the change to suppressed; repeating true does nothing
            // more. Fog is not zeroed here, so it eases out in Advance.
            if (value && !suppressed)
            {
                rainIntensity = snowIntensity = sandIntensity = steamIntensity = 0f;
                rainRate = snowRate = sandRate = steamRate = 0d;
                if (rain != null) rain.Clear();
                if (snow != null) snow.Clear();
                if (sand != null) sand.Clear();
                if (steam != null) steam.Clear();
            }
            suppressed = value;
        }

        private void Awake()
        {
            // Without a graphics device or the shader, rain stays null, so Advance returns at once
            // and the origin-shift hook is never added.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                enabled = false;
                return;
            }
            Shader shader = Resources.Load<Shader>("ForeverPrecipitation");
            if (shader == null || !shader.isSupported)
            {
                enabled = false;
                return;
            }
            material = new Material(shader) { name = "ForeverPrecipitation" };
            rain = Build("Rain", new Color(0.75f, 0.82f, 0.95f, 0.45f), 0.02f, 0.9f, 22f, true);
            snow = Build("Snow", new Color(1f, 1f, 1f, 0.9f), 0.03f, 9f, 1.6f, false);
            sand = Build("Sand", new Color(0.72f, 0.53f, 0.29f, 0.5f), 0.035f, 2f, 0.4f, false);
            var sandMain = sand.main;
            // Sand caps at 360 particles rather than the 6000 set in Build.
            sandMain.maxParticles = 360;
            var sandShape = sand.shape;
            sandShape.scale = new Vector3(24f, 12f, 24f);
            // Sand and steam move their emitter from Build's raised box back to the rig origin.
            sandShape.position = Vector3.zero;

            steam = Build("LavaMist", new Color(0.65f, 0.66f, 0.68f, 0.3f), 1.8f, 6f, -2.6f, false);
            var steamMain = steam.main;
            steamMain.maxParticles = 160;
            // Steam simulates in world space so puffs stay over the lava while the rig follows the
            // camera. This is why OnOriginShift has to move them.
            steamMain.simulationSpace = ParticleSystemSimulationSpace.World;
            var steamShape = steam.shape;
            steamShape.scale = new Vector3(4f, 0.15f, 4f);
            steamShape.position = Vector3.zero;
            var steamVelocity = steam.velocityOverLifetime;
            steamVelocity.space = ParticleSystemSimulationSpace.World;
            var steamSize = steam.sizeOverLifetime;
            steamSize.enabled = true;
            // Puffs grow from 0.4 to 2.4 times their start size over their lifetime.
            steamSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.4f, 1f, 2.4f));
            var steamColor = steam.colorOverLifetime;
            steamColor.enabled = true;
            var fade = new Gradient();
            // Alpha rises from 0 to 0.8 by 15% of the lifetime, then fades back to 0.
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.8f, 0.15f), new GradientAlphaKey(0f, 1f) });
            steamColor.color = fade;
            FloatingOrigin.Shifted += OnOriginShift;
        }

        private ParticleSystem Build(string name, Color color, float size, float lifetime, float fallSpeed, bool streak)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var system = go.AddComponent<ParticleSystem>();
            // Clears any emission before configuration; with playOnAwake off, only Drive starts
            // the system.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = system.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = lifetime;
            main.startSpeed = 0f;
            main.startSize = size;
            main.startColor = color;
            main.maxParticles = 6000;

            // Emitted from a flat box above the camera, high enough for a particle to fall past it.
            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(30f, 0.1f, 30f);
            // Raises the box by half the fall distance plus 2. Rain gives 22 × 0.9 × 0.5 + 2 =
            // 11.9, and snow gives 1.6 × 9 × 0.5 + 2 = 9.2.
            shape.position = new Vector3(0f, fallSpeed * lifetime * 0.5f + 2f, 0f);
            shape.rotation = new Vector3(0f, 0f, 0f);

            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            // The fall runs along the rig's local down, which Advance aligns with planet down.
            velocity.y = -fallSpeed;

            if (!streak)
            {
                var noise = system.noise;
                noise.enabled = true;
                noise.strength = 0.6f;
                noise.frequency = 0.4f;
            }

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = streak ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            if (streak)
            {
                renderer.velocityScale = 0.012f;
                renderer.lengthScale = 1.2f;
            }
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return system;
        }

        private void LateUpdate() => Advance(Time.deltaTime);

        public void Advance(float deltaTime)
        {
            // A null rain means Awake bailed out, and every system below is then null too.
            if (rain == null) return;
            // Sand and fog take the 4-second smooth time and so change more slowly than rain, snow
            // and steam at 2.
            double slowSmoothing = 4d;
            double fastSmoothing = 2d;
            rainIntensity = Damp(rainIntensity, suppressed ? 0f : targetRain, ref rainRate, fastSmoothing, deltaTime);
            snowIntensity = Damp(snowIntensity, suppressed ? 0f : targetSnow, ref snowRate, fastSmoothing, deltaTime);
            sandIntensity = Damp(sandIntensity, suppressed ? 0f : targetSand, ref sandRate, slowSmoothing, deltaTime);
            fogDensity = Damp(fogDensity, suppressed ? 0f : targetFog, ref fogRate, slowSmoothing, deltaTime);
            steamIntensity = Damp(steamIntensity,
                hasLava ? (float)EnvironmentVisibility.SteamStrength(weather, lavaDistance, suppressed) : 0f,
                ref steamRate, fastSmoothing, deltaTime);

            Camera camera = Camera.main;
            if (camera != null)
            {
                Vector3 up = PlanetUp(camera.transform.position);
                transform.position = camera.transform.position;
                // Rotates local up onto planet up, so the emitter box sits above the camera
                // relative to the ground.
                transform.rotation = Quaternion.FromToRotation(Vector3.up, up);
            }
            Drive(rain, rainIntensity, 4000f);
            Drive(snow, snowIntensity, 900f);

            var sandVelocity = sand.velocityOverLifetime;
            // Wind is taken into the rig's frame, and only its horizontal parts are used. Sand
            // keeps Build's gentle downward y of 0.4.
            Vector3 localWind = transform.InverseTransformDirection(windVelocity);
            sandVelocity.x = localWind.x;
            sandVelocity.z = localWind.z;
            Drive(sand, sandIntensity, 150f);

            if (hasLava)
            {
                // With no lava, steam stays where it was while its intensity fades toward zero.
                steam.transform.position = FloatingOrigin.ToLocal(lavaPosition);
                steam.transform.rotation = Quaternion.FromToRotation(Vector3.up, TerrainConvert.ToVector3(lavaPosition.Normalized()));
            }
            // Steam rises at 2.6 along the lava's up direction. Before any lava is found,
            // lavaPosition is zero and world up is used instead.
            Vector3 rise = (lavaPosition.LengthSquared > 1d ? TerrainConvert.ToVector3(lavaPosition.Normalized()) : Vector3.up) * 2.6f;
            Vector3 drift = windVelocity * 0.12f + rise;
            var steamVelocity = steam.velocityOverLifetime;
            steamVelocity.x = drift.x;
            steamVelocity.y = drift.y;
            steamVelocity.z = drift.z;
            Drive(steam, steamIntensity, 80f);

            // The x channel holds extinction from fog and sand, and y holds sand intensity alone.
            Shader.SetGlobalVector("_ForeverWeatherOcclusion",
                new Vector4((float)EnvironmentVisibility.WeatherExtinction(fogDensity, sandIntensity), sandIntensity, 0f, 0f));
            Color fog = RenderSettings.fogColor;
            // Tints the fog toward a sandy colour of matching brightness, at least 0.08. Grey fog
            // at 0.5 blends toward (0.5, 0.38, 0.215) by sandIntensity.
            float brightness = Mathf.Max(0.08f, (fog.r + fog.g + fog.b) / 3f);
            Shader.SetGlobalColor("_ForeverWeatherColor",
                Color.Lerp(fog, new Color(brightness, brightness * 0.76f, brightness * 0.43f), sandIntensity));
        }

        private static float Damp(float current, float target, ref double velocity, double smoothTime, float deltaTime)
            => (float)EnvironmentVisibility.SmoothDamp(current, target, ref velocity, smoothTime, deltaTime);

        /// <summary>
        /// World-space steam particles keep their old coordinates when the origin moves, so each is
        /// shifted back by the delta.
        /// </summary>
        private void OnOriginShift(Vector3 delta)
        {
            if (steam == null) return;
            int count = steam.GetParticles(steamParticles);
            for (int i = 0; i < count; i++) steamParticles[i].position -= delta;
            steam.SetParticles(steamParticles, count);
        }

        private void OnDisable()
        {
            // Clearing the occlusion vector stops shaders from keeping stale weather once the
            // effects are off.
            Shader.SetGlobalVector("_ForeverWeatherOcclusion", Vector4.zero);
            if (rain != null) rain.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (snow != null) snow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (sand != null) sand.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (steam != null) steam.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        private static Vector3 PlanetUp(Vector3 unityPosition)
        {
            Vec3d world = FloatingOrigin.ToWorld(unityPosition);
            // Falls back to world up when the position sits at the planet centre.
            return world.LengthSquared < 1e-06 ? Vector3.up : TerrainConvert.ToVector3(world.Normalized());
        }

        private static void Drive(ParticleSystem system, float intensity, float maxRate)
        {
            var emission = system.emission;
            emission.rateOverTime = intensity * maxRate;
            // Plays above 0.01 intensity and stops emitting at or below it; live particles finish
            // their lifetime. Rain at 0.5 emits 2000 per second.
            if (intensity > 0.01f && !system.isPlaying) system.Play();
            else if (intensity <= 0.01f && system.isPlaying) system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        private void OnDestroy()
        {
            FloatingOrigin.Shifted -= OnOriginShift;
            // The component owns the material made in Awake, so it destroys it here.
            if (material != null) UnityEngine.Object.Destroy(material);
        }
    }
}
