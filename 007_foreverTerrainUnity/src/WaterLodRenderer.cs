/*
 * Creates one LOD terrain renderer for a liquid surface and parents its objects under a new root
 * object. The material comes from a shader in Resources and falls back to a built-in sprite
 * shader. Each Update first publishes wind, wrapped time of day and the floating-origin offset as
 * global shader vectors, then advances the LOD renderer. Water instances also hook camera pre-cull
 * to switch on depth textures. Dispose removes that hook and destroys the LOD renderer, the root
 * and the material.
 */
using System;
using UnityEngine;

namespace forever.Terrain.Unity
{
    /// <summary>
    /// Level-of-detail sphere for the water (or lava) surface, drawn with its own shader and
    /// driven with the current wind, time of day and floating-origin offset.
    /// </summary>
    public sealed class WaterLodRenderer : IDisposable
    {
        private static readonly int WindId = Shader.PropertyToID("_ForeverWaterWind");
        private static readonly int StateId = Shader.PropertyToID("_ForeverWaterState");
        private static readonly int OriginId = Shader.PropertyToID("_ForeverOriginOffset");

        private readonly TerrainLodRenderer lod;
        private readonly Material material;
        private readonly GameObject root;

        public WaterLodRenderer(PlanetTerrain terrain, Transform parent) : this(terrain, parent, false)
        {
        }

        public WaterLodRenderer(PlanetTerrain terrain, Transform parent, bool lava)
        {
            string shaderName = lava ? "ForeverLava" : "ForeverWater";
            Shader shader = Resources.Load<Shader>(shaderName);
            if (shader == null || !shader.isSupported) shader = Shader.Find("Sprites/Default");
            material = new Material(shader) { name = shaderName };
            // Queue 2990 sits just before the default transparent queue of 3000, so water draws
            // after opaque geometry. Lava keeps the shader's own queue.
            if (!lava) material.renderQueue = 2990;
            root = new GameObject(lava ? "LavaSphere" : "WaterSphere");
            root.transform.SetParent(parent, false);
            // One level shallower than the terrain's render depth, clamped at zero. For example,
            // RenderDepth 1 or 0 both give 0.
            int maxDepth = Math.Max(0, terrain.Parameters.RenderDepth - 1);
            lod = new TerrainLodRenderer(terrain, root.transform, material, maxDepth, lava ? "LavaLod_" : "WaterLod_",
                key => lava ? PatchBuildOptions.LavaPatch : PatchBuildOptions.WaterPatch)
            {
                LodFactor = 1.4
            };
            // The water shader reads scene depth for its shoreline fade.
            if (!lava) Camera.onPreCull += RequireDepth;
        }

        public TerrainLodRenderer Lod => lod;

        public void Update(Vector3 camera, float now, double budgetMs, WindSample wind, double seconds)
        {
            Vector3 windDirection = TerrainConvert.ToVector3(wind.Direction);
            Shader.SetGlobalVector(WindId, new Vector4(windDirection.x, windDirection.y, windDirection.z, (float)wind.SpeedMetersPerSecond));
            // Wraps elapsed seconds into one day, so 90000 becomes 3600. This keeps the value
            // small enough for float precision in the shader.
            Shader.SetGlobalVector(StateId, new Vector4((float)(seconds % 86400d), 0f, 0f, 0f));
            Vec3d offset = FloatingOrigin.Offset;
            Shader.SetGlobalVector(OriginId, new Vector4((float)offset.X, (float)offset.Y, (float)offset.Z, 0f));
            lod.Update(camera, now, budgetMs);
        }

        private void RequireDepth(Camera view)
        {
            // Depth is requested only from cameras that can actually see the water: the root must
            // be active and its layer must be in the camera's culling mask.
            if (root != null && root.activeInHierarchy && (view.cullingMask & (1 << root.layer)) != 0)
                view.depthTextureMode |= DepthTextureMode.Depth;
        }

        public void Dispose()
        {
            // Lava instances never subscribed, and removing a handler that was never added is a
            // no-op in C#.
            Camera.onPreCull -= RequireDepth;
            lod.Dispose();
            if (root != null) UnityEngine.Object.Destroy(root);
            if (material != null) UnityEngine.Object.Destroy(material);
        }
    }
}
