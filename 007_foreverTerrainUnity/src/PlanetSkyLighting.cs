/*
 * Drives the directional sun and moon lights, ambient light, fog, underwater tint and a procedural
 * sky material from a WorldClock, through Update calling Advance each frame. Other threads hand in
 * clock snapshots through Synchronize, and Advance adopts the newest one instead of stepping its
 * own clock. SetWeather and SetUnderwater only store values in fields, and Advance uses them
 * later, easing cloud, rain and fog toward their targets. SetHorizon writes fog distances at once
 * from the current eased values. On a null graphics device no lights or material are created, and
 * Advance stops once LightLevel is computed.
 */
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace forever.Terrain.Unity
{
    /// <summary>
    /// Presentation-thread celestial lighting for <see cref="WorldClock"/>.
    /// The headless server advances the replicated clock but builds nothing here;
    /// worker-thread callers may synchronize snapshots without touching Unity API.
    /// </summary>
    public sealed class PlanetSkyLighting : MonoBehaviour
    {
        /// <summary>
        /// Each adopted snapshot replaces this whole object, so a reference taken earlier no longer
        /// follows the clock.
        /// </summary>
        public WorldClock Clock { get; private set; }
        public Light Sun { get; private set; }
        public Light Moon { get; private set; }

        public float SunMaxIntensity = 1.15f;
        public float MoonMaxIntensity = 0.22f;
        /// <summary>
        /// Width of the sun exposure range around zero where the twilight tint rises and fades.
        /// Advance divides by it with a floor of 0.01, so zero or negative values don't divide by
        /// zero.
        /// </summary>
        public float TwilightBand = 0.12f;
        /// <summary>
        /// Sun exposure at which the sun color fully reaches SunDayColor. It is also passed to the
        /// daylight curve.
        /// </summary>
        public float FullDaylightExposure = 0.35f;
        public Color SunDayColor = new Color(1.00f, 0.96f, 0.90f);
        public Color SunTwilightColor = new Color(1.00f, 0.74f, 0.48f);
        public Color MoonColor = new Color(0.62f, 0.70f, 0.86f);
        public Color DaySkyColor = new Color(0.60f, 0.77f, 0.90f);
        public Color TwilightSkyColor = new Color(0.79f, 0.59f, 0.40f);
        public Color NightSkyColor = new Color(0.04f, 0.06f, 0.11f);
        public Color DayHazeColor = new Color(0.8f, 0.85f, 0.9f);
        /// <summary>
        /// SetHorizon clamps this to 0.05..0.95 of the fog end distance, so an end of 950 gives a
        /// start of 522.5 at 0.55.
        /// </summary>
        public float FogStartFraction = 0.55f;
        public Color DayAmbientColor = new Color(0.62f, 0.67f, 0.74f);
        public Color NightAmbientColor = new Color(0.10f, 0.12f, 0.17f);

        /// <summary>Normalized daylight/moonlight actually emitted by the generated sky.</summary>
        public float LightLevel { get; private set; }

        /// <summary>
        /// Cached shader property IDs. Those written through Shader.SetGlobal* reach every shader,
        /// while the rest are set only on the sky material.
        /// </summary>
        private static readonly int ZenithColorId = Shader.PropertyToID("_ZenithColor");
        private static readonly int SunColorId = Shader.PropertyToID("_SunColor");
        private static readonly int FogFocusId = Shader.PropertyToID("_ForeverFogFocus");
        private static readonly int FogNearFractionId = Shader.PropertyToID("_ForeverFogNearFraction");
        private static readonly int RadialFogId = Shader.PropertyToID("_ForeverFog");
        private static readonly int UnderwaterId = Shader.PropertyToID("_ForeverUnderwater");
        private static readonly int UnderwaterAbsorbId = Shader.PropertyToID("_ForeverUnderwaterAbsorb");
        private static readonly int UnderwaterColorId = Shader.PropertyToID("_ForeverUnderwaterColor");
        private static readonly int LocalUpId = Shader.PropertyToID("_LocalUp");
        private static readonly int SunDirId = Shader.PropertyToID("_SunDir");
        private static readonly int MoonDirId = Shader.PropertyToID("_MoonDir");
        private static readonly int MoonColorId = Shader.PropertyToID("_MoonColor");
        private static readonly int StarVisibilityId = Shader.PropertyToID("_StarVisibility");
        private static readonly int CloudStateId = Shader.PropertyToID("_CloudState");
        private static readonly int CloudOriginId = Shader.PropertyToID("_CloudOrigin");
        private static readonly int CloudColorId = Shader.PropertyToID("_CloudColor");

        /// <summary>Viewer position of the last advance: the main camera when present, otherwise the focus.</summary>
        public Vector3 ViewerPosition { get; private set; }
        /// <summary>
        /// Focus provider, asked once per Advance unless an explicit focus exists.
        /// </summary>
        private Func<Vector3?> focus;
        /// <summary>
        /// Once SetMediumFocus sets this, it wins over the provider in every later Advance.
        /// </summary>
        private Vector3? explicitFocus;
        /// <summary>
        /// Focus candidate that PushMediumFocus reads. Advance overwrites it every frame.
        /// </summary>
        private Vector3? mediumFocus;
        /// <summary>Focus last pushed to the medium shaders.</summary>
        public Vector3 MediumFocus { get; private set; }
        public bool MediumFocusIsCharacter { get; private set; }
        public bool WholeSceneMediumAvailable => sceneEffects != null && sceneEffects.Available;

        /// <summary>
        /// Snapshot slot that any thread may write. Advance reads and clears it in one
        /// Interlocked.Exchange.
        /// </summary>
        private WorldClock pending;
        private bool headless;
        public bool HorizonFog { get; private set; }
        public float FogStart => RenderSettings.fogStartDistance;
        public float FogEnd => RenderSettings.fogEndDistance;
        private Material skyMaterial;
        private SceneEnvironmentEffects sceneEffects;
        /// <summary>
        /// True only when this component added the effects component itself, so a camera's own
        /// pre-existing one is never destroyed here.
        /// </summary>
        private bool ownsSceneEffects;
        /// <summary>
        /// Weather targets set by SetWeather. The eased values below follow them, and the velocity
        /// fields carry SmoothDamp state between frames.
        /// </summary>
        private float cloudTarget, precipTarget, fogTarget;
        private float cloud, precip, fogBlend;
        private double cloudVelocity, precipVelocity, fogVelocity;
        /// <summary>
        /// flash decays toward zero, and nextLightning is the Time.time before which no new strike
        /// may start.
        /// </summary>
        private float flash, nextLightning;
        private Vector3 cloudWind;
        /// <summary>
        /// Total wind displacement, kept in doubles. Subtracting it from the viewer position makes
        /// the sky clouds drift.
        /// </summary>
        private Vec3d cloudTravel;
        private bool thunder;
        /// <summary>
        /// A depth above zero switches Advance to the underwater medium. fresh picks the tint, and
        /// lava overrides both tint and absorption.
        /// </summary>
        private float underwaterDepth;
        private bool underwaterFresh;
        private bool underwaterLava;

        /// <summary>
        /// The clock defaults to a new WorldClock when null. Awake runs inside AddComponent on this
        /// active new object, so the lights exist before Clock and focus are assigned.
        /// </summary>
        public static PlanetSkyLighting Create(WorldClock clock, Func<Vector3?> focus, Transform parent = null)
        {
            var go = new GameObject("PlanetSkyLighting");
            if (parent != null) go.transform.SetParent(parent, false);
            var component = go.AddComponent<PlanetSkyLighting>();
            component.Clock = clock ?? new WorldClock();
            component.focus = focus;
            return component;
        }

        /// <summary>Non-blocking snapshot from any thread; adopted at the next presentation frame.</summary>
        public void Synchronize(WorldClock snapshot)
        {
            // Stores a clone, not the caller's instance. A newer snapshot written before the next
            // Advance replaces an older one that was never adopted.
            if (snapshot != null) Volatile.Write(ref pending, snapshot.Clone());
        }

        private void Awake()
        {
            // A null graphics device means nothing is rendered, so no lights, render settings or
            // material are set up.
            headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            if (headless) return;
            Sun = CreateLight("Sun", LightShadows.Soft);
            Moon = CreateLight("Moon", LightShadows.None);
            // Flat ambient mode makes RenderSettings.ambientLight the whole ambient term, which
            // Advance sets each frame.
            RenderSettings.sun = Sun;
            RenderSettings.skybox = null;
            RenderSettings.ambientMode = AmbientMode.Flat;
            EnsureSkyMaterial();
        }

        /// <summary>
        /// Loads the sky shader only once. If the shader is missing or unsupported, skyMaterial
        /// stays null and Advance clears the camera to a solid color instead of a skybox.
        /// </summary>
        private void EnsureSkyMaterial()
        {
            if (skyMaterial != null) return;
            var shader = Resources.Load<Shader>("ForeverPlanetSky");
            if (shader != null && shader.isSupported)
            {
                skyMaterial = new Material(shader) { name = "ForeverPlanetSky" };
            }
        }

        /// <summary>Enables linear horizon fog ending just inside the given view distance.</summary>
        public void SetHorizon(float viewDistance)
        {
            // Ignored when headless or when the distance is zero or less. The first valid call
            // turns HorizonFog on and retries the sky material.
            if (headless || viewDistance <= 0f) return;
            if (!HorizonFog)
            {
                HorizonFog = true;
                EnsureSkyMaterial();
            }
            // Worked example: a view of 1000 gives 950. Full eased rain scales that to 522.5, full
            // fog caps it at 150, and a start fraction of 0.55 then gives a start of 82.5. The
            // eased values are read at call time, so the call must repeat to follow weather
            // changes.
            float end = viewDistance * 0.95f * Mathf.Lerp(1f, 0.55f, precip);
            end = Mathf.Lerp(end, Mathf.Min(end, 150f), fogBlend);
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogEndDistance = end;
            RenderSettings.fogStartDistance = end * Mathf.Clamp(FogStartFraction, 0.05f, 0.95f);
        }

        private void OnDestroy()
        {
            // Only the material made at runtime is destroyed here. The lights are child objects.
            if (skyMaterial != null) Destroy(skyMaterial);
        }

        private void OnDisable()
        {
            // Zeroes the underwater and weather-occlusion globals, so other shaders don't keep
            // this component's state while it is off.
            ReleaseSceneEffects();
            Shader.SetGlobalVector(UnderwaterId, Vector4.zero);
            Shader.SetGlobalVector("_ForeverWeatherOcclusion", Vector4.zero);
        }

        private void ReleaseSceneEffects()
        {
            // Destroys only an effects component this instance added, then forgets the reference
            // either way.
            if (ownsSceneEffects && sceneEffects != null) Destroy(sceneEffects);
            sceneEffects = null;
            ownsSceneEffects = false;
        }

        private void EnsureSceneEffects(Camera camera)
        {
            // Binding follows the camera's GameObject. When Camera.main changes, an owned
            // component on the previous camera is destroyed before the new one is found or added.
            if (sceneEffects != null && sceneEffects.gameObject == camera.gameObject) return;
            ReleaseSceneEffects();
            sceneEffects = camera.GetComponent<SceneEnvironmentEffects>();
            if (sceneEffects == null)
            {
                sceneEffects = camera.gameObject.AddComponent<SceneEnvironmentEffects>();
                ownsSceneEffects = true;
            }
        }

        public float Flash => flash;
        public float Cloudiness => cloud;

        public void SetWeather(WeatherSample sample)
        {
            // Only records targets. Advance eases toward them over later frames, and the wind
            // vector is added to cloudTravel per second of frame time.
            cloudTarget = (float)sample.Cloudiness;
            precipTarget = (float)sample.Precipitation;
            fogTarget = sample.Kind == WeatherKind.Fog ? 1f : 0f;
            thunder = sample.Kind == WeatherKind.Thunderstorm;
            cloudWind = TerrainConvert.ToVector3(sample.WindDirection) * (float)sample.WindMetersPerSecond;
        }

        /// <summary>Explicit focus point; suppresses the provider.</summary>
        public void SetMediumFocus(Vector3 position)
        {
            // Pushes the focus at once, so the fog-focus globals update before the next Advance.
            explicitFocus = mediumFocus = new Vector3?(position);
            if (!headless) PushMediumFocus(Camera.main);
        }

        public void SetUnderwater(double depthMetres, bool freshWater, bool lava = false)
        {
            // Zero or negative depth turns the underwater path off on the next Advance.
            underwaterDepth = (float)depthMetres;
            underwaterFresh = freshWater;
            underwaterLava = lava;
        }

        /// <summary>
        /// Creates a directional light as a child of this object, so it is destroyed along with it.
        /// </summary>
        private Light CreateLight(string lightName, LightShadows shadows)
        {
            var go = new GameObject(lightName);
            go.transform.SetParent(transform, false);
            var light = go.AddComponent<Light>();
            light.type = LightType.Directional;
            light.shadows = shadows;
            light.shadowBias = 0.05f;
            light.shadowNormalBias = 0.4f;
            return light;
        }

        private void Update() => Advance(Time.deltaTime);

        public void Advance(float deltaTime)
        {
            if (Clock == null) Clock = new WorldClock();
            // Taking and clearing the slot atomically means each snapshot is adopted only once. A
            // frame that adopts one does not also advance by deltaTime.
            var snapshot = Interlocked.Exchange(ref pending, null);
            if (snapshot != null) Clock = snapshot;
            else Clock.Advance(deltaTime);

            var camera = Camera.main;
            // Priority is explicit focus, then the provider. The viewer then prefers the main
            // camera, then that candidate, then Vector3.up.
            Vector3? candidate = explicitFocus ?? focus?.Invoke();
            Vector3 viewer = camera != null ? camera.transform.position : candidate ?? Vector3.up;
            ViewerPosition = viewer;
            Vec3d viewerWorld = FloatingOrigin.ToWorld(viewer);
            // Avoids normalizing a near-zero vector at the world origin by falling back to +Y.
            if (viewerWorld.LengthSquared < 1e-6) viewerWorld = Vec3d.UnitY;
            Vector3 viewerUp = TerrainConvert.ToVector3(viewerWorld.Normalized());

            float sun = (float)Clock.SunExposure(viewerWorld);
            float moon = (float)Clock.MoonExposure(viewerWorld);
            float daylight = (float)EnvironmentalLighting.Daylight(sun, TwilightBand, FullDaylightExposure);
            // Moonlight rises from exposure -0.05 to full at 0.25, and phase scales it from 25% to
            // 100%. Exposure 0.1 gives InverseLerp 0.5, then Smooth 0.5, and at phase 0.5 the
            // result is 0.5 × 0.625 = 0.3125.
            float moonlight = Smooth(Mathf.InverseLerp(-0.05f, 0.25f, moon)) * (0.25f + 0.75f * (float)Clock.MoonPhase);
            float twilight = Smooth(1f - Mathf.Abs(sun) / Mathf.Max(0.01f, TwilightBand));

            // Shared easing parameter for cloud, rain and fog.
            double weatherSpeed = 4;
            cloud = (float)EnvironmentVisibility.SmoothDamp(cloud, cloudTarget, ref cloudVelocity, weatherSpeed, deltaTime);
            precip = (float)EnvironmentVisibility.SmoothDamp(precip, precipTarget, ref precipVelocity, weatherSpeed, deltaTime);
            fogBlend = (float)EnvironmentVisibility.SmoothDamp(fogBlend, fogTarget, ref fogVelocity, weatherSpeed, deltaTime);
            UpdateLightning(deltaTime);
            // Full cloud cuts daylight to 30% of its clear value.
            float overcast = 1f - 0.7f * Smooth(cloud);
            daylight *= overcast;

            Apply(Sun, TerrainConvert.ToVector3(Clock.SunDirection), SunMaxIntensity * daylight,
                Color.Lerp(SunTwilightColor, SunDayColor, Smooth(Mathf.InverseLerp(0f, FullDaylightExposure, sun))),
                (float)EnvironmentalLighting.SunShadowStrength(daylight), viewerUp);
            Apply(Moon, TerrainConvert.ToVector3(Clock.MoonDirection), MoonMaxIntensity * moonlight, MoonColor, 0f, viewerUp);

            // Moonlight counts at 35% weight, so a full moon alone gives a LightLevel of at most
            // 0.35.
            LightLevel = Mathf.Clamp01(Mathf.Max(daylight, moonlight * 0.35f));
            // A headless server gets the clock, the eased weather and LightLevel, but no rendering
            // state.
            if (headless) return;

            if (camera != null) EnsureSceneEffects(camera);
            mediumFocus = candidate;
            PushMediumFocus(camera);
            cloudTravel += new Vec3d(cloudWind.x, cloudWind.y, cloudWind.z) * deltaTime;
            // Cloud dims ambient light by up to 20%, and a lightning flash adds up to 0.6 white.
            RenderSettings.ambientLight = Color.Lerp(NightAmbientColor, DayAmbientColor, LightLevel)
                * Mathf.Lerp(1f, 0.8f, cloud) + Color.white * (flash * 0.6f);
            RenderSettings.reflectionIntensity = Mathf.Lerp(0.2f, 1f, LightLevel);
            // The zenith blends night toward twilight, then toward day, then toward a dim grey for
            // overcast, and finally flashes toward white.
            Color zenith = Color.Lerp(NightSkyColor, TwilightSkyColor, Mathf.Max(twilight, moonlight * 0.2f) * (1f - daylight));
            zenith = Color.Lerp(zenith, DaySkyColor, daylight);
            float dim = Mathf.Max(0.04f, LightLevel) * 0.62f;
            zenith = Color.Lerp(zenith, new Color(dim, dim * 1.03f, dim * 1.08f), Smooth(cloud) * 0.8f);
            zenith = Color.Lerp(zenith, Color.white, flash * 0.7f);
            // With horizon fog, clear daylight pulls the fog color halfway toward the haze color.
            Color fogColor = HorizonFog ? Color.Lerp(zenith, DayHazeColor, 0.5f * daylight * (1f - cloud)) : zenith;
            fogColor = Color.Lerp(fogColor, new Color(dim * 1.1f, dim * 1.12f, dim * 1.15f), fogBlend * 0.9f);
            RenderSettings.fogColor = fogColor;
            RenderSettings.fog = HorizonFog;
            // The radial fog vector is zero when horizon fog is off, so shaders reading it can
            // skip fog.
            Shader.SetGlobalVector(RadialFogId, HorizonFog
                ? new Vector4(RenderSettings.fogStartDistance, RenderSettings.fogEndDistance, 1f, 0f)
                : Vector4.zero);
            bool underwaterActive = underwaterDepth > 0f;
            if (underwaterActive)
            {
                float depth = underwaterDepth;
                Color tint = underwaterFresh
                    ? new Color(0.08f, 0.38f, 0.34f)
                    : new Color(0.04f, 0.28f, 0.52f);
                // Light fades with depth: at 10 m and full LightLevel, brightness is 1 ×
                // exp(-0.45) ≈ 0.64.
                float brightness = (0.12f + 0.88f * LightLevel) * Mathf.Exp(-depth * 0.045f);
                Color medium = tint * brightness;
                medium.a = 1f;
                Vector3 absorb = underwaterFresh
                    ? new Vector3(0.22f, 0.07f, 0.09f)
                    : new Vector3(0.16f, 0.05f, 0.03f);
                if (underwaterLava)
                {
                    medium = new Color(0.9f, 0.12f, 0.015f, 1f);
                    absorb = new Vector3(1.5f, 3f, 5f);
                }
                Shader.SetGlobalVector(UnderwaterId, new Vector4(1f, 0f, 0f, 0f));
                Shader.SetGlobalVector(UnderwaterAbsorbId, new Vector4(absorb.x, absorb.y, absorb.z, 0f));
                Shader.SetGlobalColor(UnderwaterColorId, medium);
                RenderSettings.ambientLight = Color.Lerp(RenderSettings.ambientLight, medium, 0.6f);
                // At 10 m of water, lights keep exp(-0.9) ≈ 41%, while lava always keeps 5%. This
                // scales the intensities Apply set this frame, so it never builds up across
                // frames.
                float submerged = underwaterLava ? 0.05f : Mathf.Exp(-depth * 0.09f);
                if (Sun != null) Sun.intensity *= submerged;
                if (Moon != null) Moon.intensity *= submerged;
                fogColor = medium;
                RenderSettings.fogColor = medium;
                // Without the whole-scene composite, built-in fog still carries the medium.
                if (WholeSceneMediumAvailable) RenderSettings.fog = false;
            }
            else
            {
                Shader.SetGlobalVector(UnderwaterId, Vector4.zero);
            }

            // Underwater, the sky material is not updated and the camera clears to the medium
            // color instead.
            if (skyMaterial != null && !underwaterActive)
            {
                Vec3d drift = viewerWorld - cloudTravel;
                skyMaterial.SetVector(CloudOriginId, new Vector4((float)drift.X, (float)drift.Y, (float)drift.Z, 0f));
                skyMaterial.SetVector(CloudStateId, new Vector4((float)EnvironmentalLighting.CloudThreshold(cloud), cloud, precip, 0f));
                Color cloudColor = Color.Lerp(new Color(0.09f, 0.11f, 0.16f), new Color(0.94f, 0.96f, 1f), LightLevel);
                cloudColor = Color.Lerp(cloudColor, SunTwilightColor, twilight * 0.25f) * Mathf.Lerp(1f, 0.55f, precip);
                skyMaterial.SetColor(CloudColorId, cloudColor + Color.white * (flash * 0.7f));
                skyMaterial.SetColor(ZenithColorId, zenith);
                skyMaterial.SetVector(LocalUpId, viewerUp);
                skyMaterial.SetVector(SunDirId, TerrainConvert.ToVector3(Clock.SunDirection).normalized);
                Color sunColor = Sun != null ? Sun.color : SunDayColor;
                sunColor.a = daylight;
                skyMaterial.SetColor(SunColorId, sunColor);
                skyMaterial.SetVector(MoonDirId, TerrainConvert.ToVector3(Clock.MoonDirection).normalized);
                Color moonColor = new Color(0.86f, 0.88f, 0.94f, Mathf.Lerp(1f, 0.35f, daylight));
                skyMaterial.SetColor(MoonColorId, moonColor);
                // Stars are fully visible at night with clear sky, and daylight above about 0.62
                // hides them completely.
                skyMaterial.SetFloat(StarVisibilityId,
                    Smooth(1f - daylight * 1.6f - twilight * 0.6f) * (1f - Smooth(cloud)));
                RenderSettings.skybox = skyMaterial;
            }

            if (camera != null)
            {
                // The skybox is used only when a sky material exists and the view is not
                // submerged. Otherwise the solid background matches the fog color.
                camera.clearFlags = skyMaterial != null && !underwaterActive
                    ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
                camera.backgroundColor = fogColor;
            }
        }

        private void PushMediumFocus(Camera camera)
        {
            // Falls back to the camera position, or ViewerPosition without a camera, when there is
            // no focus or FocusUsable rejects its distance. MediumFocusIsCharacter is true only
            // when the focus itself was used.
            Vector3 reference = camera != null ? camera.transform.position : ViewerPosition;
            bool usable = mediumFocus.HasValue && (camera == null ||
                EnvironmentVisibility.FocusUsable(Vector3.Distance(mediumFocus.Value, reference)));
            Vector3 focusValue = usable ? mediumFocus.Value : reference;
            MediumFocus = focusValue;
            MediumFocusIsCharacter = usable;
            EnvironmentVisibility.Shape(underwaterDepth > 0f, underwaterLava,
                out double envelope, out double nearStart);
            Shader.SetGlobalVector(FogFocusId, new Vector4(focusValue.x, focusValue.y, focusValue.z, (float)envelope));
            Shader.SetGlobalFloat(FogNearFractionId, (float)nearStart);
        }

        private void UpdateLightning(float deltaTime)
        {
            // The flash decays at 4 per second, so a strike fades in 0.25 s. New strikes need a
            // thunderstorm and eased rain of at least 0.5.
            flash = Mathf.MoveTowards(flash, 0f, deltaTime * 4f);
            if (!thunder || precip < 0.5f) return;
            if (Time.time < nextLightning) return;
            // Short and bright; double-flash gives distant cloud illumination a plausible discharge pattern.
            flash = 1f;
            // In 35% of strikes a quick follow-up comes after 0.18–0.30 s. Otherwise the gap is 28
            // times that, about 5–8.4 s.
            nextLightning = Time.time + UnityEngine.Random.Range(0.18f, 0.30f)
                * (UnityEngine.Random.value < 0.35f ? 1f : 28f);
        }

        // Lights travel from the celestial body toward the observer; only a body with shadow strength casts shadows.
        private static void Apply(Light light, Vector3 towardsBody, float intensity, Color color, float shadowStrength, Vector3 viewerUp)
        {
            if (light == null) return;
            // Lights shine from the body toward the viewer, so the direction to the body is
            // negated.
            var direction = -towardsBody.normalized;
            // Orient the light's up toward the viewer's local up.
            Vector3 sky = Vector3.ProjectOnPlane(viewerUp, direction);
            // When the viewer's up is parallel to the beam, world up is tried next, then world
            // right, so LookRotation always gets a usable up vector.
            if (sky.sqrMagnitude < 1e-6f) sky = Vector3.ProjectOnPlane(Vector3.up, direction);
            if (sky.sqrMagnitude < 1e-6f) sky = Vector3.right;
            light.transform.rotation = Quaternion.LookRotation(direction, sky.normalized);
            light.color = color;
            light.intensity = intensity;
            // Near-zero intensity disables the light entirely.
            light.enabled = intensity > 0.0001f;
            light.shadowStrength = Mathf.Clamp01(shadowStrength);
            // This replaces the shadow mode chosen in CreateLight. The moon always passes zero
            // strength, so it never casts shadows.
            light.shadows = light.enabled && shadowStrength > 0.001f ? LightShadows.Soft : LightShadows.None;
        }

        /// <summary>
        /// Smoothstep of the value after clamping it to 0..1.
        /// </summary>
        private static float Smooth(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }
    }
}
