/*
 * Composites a full-screen medium over the opaque scene for the camera this component sits on,
 * using the built-in pipeline's OnRenderImage. OnEnable creates the material only when a graphics
 * device exists, no scriptable render pipeline is active, and the shader loads and is supported.
 * Available reports whether that happened. The global composite flag is raised in OnPreCull and
 * lowered after the blit, in OnPostRender and in OnDisable, so it stays set only while this camera
 * renders.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace forever.Terrain.Unity
{
    /// <summary>
    /// Full-scene medium composite attached to the planet camera.
    /// </summary>
    [ExecuteInEditMode]
    [RequireComponent(typeof(Camera))]
    public sealed class SceneEnvironmentEffects : MonoBehaviour
    {
        private static readonly int CompositeId = Shader.PropertyToID("_ForeverSceneComposite");
        private static readonly int RayBL = Shader.PropertyToID("_EnvironmentRayBL");
        private static readonly int RayBR = Shader.PropertyToID("_EnvironmentRayBR");
        private static readonly int RayTL = Shader.PropertyToID("_EnvironmentRayTL");
        private static readonly int RayTR = Shader.PropertyToID("_EnvironmentRayTR");

        private Camera target;
        private Material material;
        /// <summary>
        /// Reused buffer for the four frustum corners, so no array is allocated each frame.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// True only when this component turned on the camera's depth texture, so OnDisable removes
        /// only what it added.
        /// </summary>
        private bool addedDepth;

        public bool Available => material != null;

        private void OnEnable()
        {
            target = GetComponent<Camera>();
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            if (GraphicsSettings.currentRenderPipeline != null)
            {
                Debug.LogWarning("[SceneEnvironmentEffects] Whole-scene medium unavailable: " +
                    "active SRP is unsupported; the Built-in camera composite cannot run. " +
                    "Imported buildings and characters may remain unobscured.");
                return;
            }

            var shader = Resources.Load<Shader>("ForeverSceneEnvironment");
            if (shader == null)
            {
                Debug.LogWarning("[SceneEnvironmentEffects] Whole-scene medium unavailable: " +
                    "Resources shader 'ForeverSceneEnvironment' is missing. Check packaged Terrain Resources; " +
                    "imported buildings and characters may remain unobscured.");
                return;
            }
            if (!shader.isSupported)
            {
                Debug.LogWarning("[SceneEnvironmentEffects] Whole-scene medium unavailable: shader " +
                    $"'ForeverSceneEnvironment' is unsupported on {SystemInfo.graphicsDeviceType}. " +
                    "Check native shader/compiler logs; imported buildings and characters may remain unobscured.");
                return;
            }

            // The material is hidden and never saved with the scene. OnDisable destroys it.
            material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            // The composite samples _CameraDepthTexture; record whether to restore the camera setting on exit.
            addedDepth = ((int)target.depthTextureMode & (int)DepthTextureMode.Depth) == 0;
            target.depthTextureMode |= DepthTextureMode.Depth;
        }

        private void OnPreCull()
        {
            Shader.SetGlobalFloat(CompositeId, Available ? 1f : 0f);
        }

        [ImageEffectOpaque]
        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            try
            {
                // Without a material the frame is copied unchanged, so the destination still
                // receives the image.
                if (!Available)
                {
                    Graphics.Blit(source, destination);
                    return;
                }

                SetFrustumRays();
                Graphics.Blit(source, destination, material);
            }
            finally
            {
                // Lowers the flag even if the blit throws, so other cameras never see it left set.
                Shader.SetGlobalFloat(CompositeId, 0f);
            }
        }

        private void SetFrustumRays()
        {
            // A distance of 1 gives camera-space rays to the four view corners at unit depth.
            // Rotating them by the camera's rotation gives world-space directions, in the
            // bottom-left, top-left, top-right, bottom-right order that CalculateFrustumCorners
            // returns.
            target.CalculateFrustumCorners(new Rect(0f, 0f, 1f, 1f), 1f,
                Camera.MonoOrStereoscopicEye.Mono, corners);
            Quaternion local = transform.rotation;
            material.SetVector(RayBL, local * corners[0]);
            material.SetVector(RayTL, local * corners[1]);
            material.SetVector(RayTR, local * corners[2]);
            material.SetVector(RayBR, local * corners[3]);
        }

        private void OnPostRender() => Shader.SetGlobalFloat(CompositeId, 0f);

        private void OnDisable()
        {
            Shader.SetGlobalFloat(CompositeId, 0f);
            // Restores the camera's depth mode only when this component changed it.
            if (addedDepth && target != null) target.depthTextureMode &= ~DepthTextureMode.Depth;
            addedDepth = false;
            if (material != null)
            {
                // Runtime-created material: release GPU resources now.
                if (Application.isPlaying) Object.Destroy(material);
                else Object.DestroyImmediate(material);
            }
            material = null;
        }
    }
}
