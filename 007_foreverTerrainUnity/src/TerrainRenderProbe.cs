/*
 * Runs a one-shot GPU check that starts only when the command line carries
 * -terrainRenderProbeReport followed by a file path. It first verifies that catalogued vegetation
 * mesh keys resolve to prefabs with meshes. It then draws one quad twice through a single
 * instanced call with red and green per-instance tints, reads the render texture back and samples
 * one pixel inside each quad. The outcome goes to a JSON report at that path and to the log, and
 * the player quits with exit code 0 on pass or 1 otherwise.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using forever.Terrain;

namespace forever.Terrain.Unity;

/// <summary>Deterministic two-instance render readback; vegetation must remain visually instanced.</summary>
public sealed class TerrainRenderProbe : MonoBehaviour
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Bootstrap()
    {
        // Without a report path no probe object is created.
        if (Option() == null)
            return;
        var host = new GameObject("Terrain Render Probe");
        host.AddComponent<TerrainRenderProbe>();
    }

    static string Option()
    {
        var args = Environment.GetCommandLineArgs();
        var i = Array.IndexOf(args, "-terrainRenderProbeReport");
        // Returns the argument after the flag, or null when the flag is absent or is the last
        // argument.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    void Start()
    {
        var report = new Report { GraphicsDevice = SystemInfo.graphicsDeviceName };
        var target = new RenderTexture(128, 64, 24);
        var readback = new Texture2D(128, 64, TextureFormat.RGB24, false);
        Material material = null;
        Mesh mesh = null;
        CommandBuffer commands = null;
        var previousTarget = RenderTexture.active;
        try
        {
            if (!SystemInfo.supportsInstancing || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                throw new InvalidOperationException("The probe requires a real GPU with instancing support.");
            var shader = Resources.Load<Shader>("ForeverVegetationInstanced");
            if (shader == null || !shader.isSupported)
                throw new InvalidOperationException("Vegetation shader missing or unsupported.");

            // First prove the catalogue still has its prefabs and meshes.
            foreach (var species in Catalog())
                foreach (var meshKey in species.Meshes)
                {
                    // Keys starting with '@' are not looked up as prefabs and are not counted in
                    // Prefabs.
                    if (meshKey.StartsWith("@", StringComparison.Ordinal)) continue;
                    var prefab = Resources.Load<GameObject>(VegetationRenderer.ResourcePathFor(meshKey));
                    if (prefab == null || prefab.GetComponentInChildren<MeshFilter>()?.sharedMesh == null)
                        throw new InvalidOperationException($"Vegetation prefab/mesh missing: {meshKey}");
                    report.Prefabs++;
                }

            // A small quad gives a deterministic screen pixel per instance.
            material = new Material(shader) { enableInstancing = true, mainTexture = Texture2D.whiteTexture };
            material.SetFloat("_VertexColorWeight", 1f);
            mesh = new Mesh
            {
                vertices = new[] { new Vector3(-0.4f,-0.4f,0), new Vector3(0.4f,-0.4f,0), new Vector3(-0.4f,0.4f,0), new Vector3(0.4f,0.4f,0) },
                normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back },
                colors = new[] { Color.white, Color.white, Color.white, Color.white },
                uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one },
                triangles = new[] { 0, 2, 1, 2, 3, 1 },
            };

            var camera = gameObject.AddComponent<Camera>();
            // Kept disabled so it draws only on the explicit Render call below.
            camera.enabled = false;
            camera.orthographic = true;
            // With size 1 and the 128x64 target's 2:1 aspect, the view spans x -2..2 and y -1..1,
            // which is 32 pixels per world unit.
            camera.orthographicSize = 1f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.blue;
            // A zero culling mask keeps scene objects out of the image, so only the command
            // buffer's quads reach the target.
            camera.cullingMask = 0;
            camera.transform.position = new Vector3(0, 0, -3);
            camera.targetTexture = target;
            var light = new GameObject("Probe Light").AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1f;

            var block = new MaterialPropertyBlock();
            // Index 0 (red) pairs with the left instance and index 1 (green) with the right,
            // matching the pixel checks below.
            block.SetVectorArray("_Tint", new[] { new Vector4(1, 0, 0, 1), new Vector4(0, 1, 0, 1) });
            commands = new CommandBuffer();

            commands.SetGlobalVector("_WorldSpaceLightPos0", new Vector4(0, 0, -1, 0));
            commands.SetGlobalColor("_LightColor0", Color.white);
            commands.DrawMeshInstanced(mesh, 0, material, 0, new[] {
                Matrix4x4.Translate(new Vector3(-0.6f, 0, 0)), Matrix4x4.Translate(new Vector3(0.6f, 0, 0)) }, 2, block);
            camera.AddCommandBuffer(CameraEvent.AfterForwardOpaque, commands);
            camera.Render();
            // ReadPixels reads from the active render texture, so the target must be made active
            // first; finally restores the previous one.
            RenderTexture.active = target;
            readback.ReadPixels(new Rect(0, 0, 128, 64), 0, 0);
            readback.Apply();

            // Pixel 45 maps to world x = 45/32 - 2 ≈ -0.59, inside the left quad (centre -0.6,
            // spanning -1.0..-0.2); pixel 83 maps to ≈ 0.59, inside the right quad; row 32 is y =
            // 0.
            report.RedInstance = readback.GetPixel(45, 32);
            report.GreenInstance = readback.GetPixel(83, 32);
            // A tint counts only if its channel is at least 0.15 and at least twice the other
            // channel: r 0.5, g 0.2 passes, while r 0.5, g 0.3 fails.
            bool redProduced = report.RedInstance.r >= 0.15f && report.RedInstance.r >= report.RedInstance.g * 2f;
            bool greenProduced = report.GreenInstance.g >= 0.15f && report.GreenInstance.g >= report.GreenInstance.r * 2f;
            if (!redProduced || !greenProduced)
                throw new InvalidOperationException("Instanced vegetation was not rendered with distinct per-instance tints.");
            report.Passed = true;
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException)
        {
            // Only these two exception types are recorded; any other exception runs the finally
            // block and leaves the method before the report is written or the player quits.
            report.Error = error.Message;
        }
        finally
        {
            RenderTexture.active = previousTarget;
            commands?.Dispose();
            UnityEngine.Object.Destroy(material);
            UnityEngine.Object.Destroy(mesh);
            UnityEngine.Object.Destroy(readback);
            UnityEngine.Object.Destroy(target);
        }

        // Option() is non-null here whenever the component came from Bootstrap, which checks for
        // the path first.
        var path = Path.GetFullPath(Option());
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonUtility.ToJson(report, true));
        Debug.Log("[TerrainRenderProbe] " + JsonUtility.ToJson(report));
        Application.Quit(report.Passed ? 0 : 1);
    }

    static IEnumerable<VegetationSpecies> Catalog()
    {
        // Builds a fresh default catalogue and yields its species by index, lazily as the caller
        // iterates.
        var catalog = VegetationCatalog.CreateDefault();
        for (var i = 0; i < catalog.Count; i++)
            yield return catalog[i];
    }

    /// <summary>
    /// Public fields so JsonUtility serializes them; Prefabs counts verified mesh keys, and the two
    /// colours are the sampled pixels.
    /// </summary>
    [Serializable]
    private sealed class Report
    {
        public bool Passed;
        public string Error;
        public string GraphicsDevice;
        public int Prefabs;
        public Color RedInstance;
        public Color GreenInstance;
    }
}
