/*
 * Surface builds one material lazily, taking the first supported shader among the splat shader,
 * the vertex-color shader and Standard. Its first build also starts a background task that reads
 * both detail textures from a cache file, or generates and stores them. Update, called repeatedly,
 * polls that task and, once it completes, uploads the bytes as two textures on the material at
 * most once. DetailReady reports whether that step has happened or was skipped.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace forever.Terrain.Unity
{
    // Shared terrain surface: one shader and one pair of procedural detail
    // textures for every patch. Detail textures are cached as a versioned file;
    // a missing or stale cache regenerates in the background, until then base
    // coloring renders and the material asset is already shared.
    public static class TerrainMaterials
    {
        /// <summary>
        /// Width and height of each detail texture; at 4 bytes per RGBA pixel, each one is 512 *
        /// 512 * 4 = 1,048,576 bytes. The size is also part of the cache file name.
        /// </summary>
        public const int DetailSize = 512;

        private static Material surface;
        /// <summary>
        /// Runs off the main thread and only produces bytes; the Texture2D objects are created
        /// later in Update.
        /// </summary>
        private static Task<(byte[] A, byte[] B)> generation;
        /// <summary>
        /// True once the textures were applied or the attempt ended, so Update does its work at
        /// most once.
        /// </summary>
        private static bool applied;

        public static Material Surface
        {
            get
            {
                if (surface != null) return surface;
                Shader shader = Resources.Load<Shader>("ForeverTerrainSplat");
                if (shader == null || !shader.isSupported)
                    shader = Resources.Load<Shader>("ForeverTerrainVertexColor");
                if (shader == null || !shader.isSupported) shader = Shader.Find("Standard");
                surface = new Material(shader) { name = "ForeverTerrainSurface" };
                StartDetailTextures();
                return surface;
            }
        }

        public static bool DetailReady => applied;

        private static void StartDetailTextures()
        {
            // Already started, or no graphics device: no further detail work.
            if (generation != null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) { applied = true; return; }
            string cache = Path.Combine(Application.persistentDataPath, "ForeverTerrain",
                $"detail-v1-{DetailSize}.bin");
            generation = Task.Run(() => LoadOrGenerate(cache));
        }

        private static (byte[] A, byte[] B) LoadOrGenerate(string cache)
        {
            int size = DetailSize * DetailSize * 4;
            try
            {
                if (File.Exists(cache))
                {
                    byte[] data = File.ReadAllBytes(cache);
                    // The cache holds A then B back to back. Any other length is treated as stale
                    // and falls through to regeneration, as does an IOException while reading.
                    if (data.Length == 2 * size)
                    {
                        byte[] a = new byte[size];
                        byte[] b = new byte[size];
                        Buffer.BlockCopy(data, 0, a, 0, size);
                        Buffer.BlockCopy(data, size, b, 0, size);
                        return (a, b);
                    }
                }
            }
            catch (IOException) { }
            DetailTextureGenerator.Generate(DetailSize, out byte[] textureA, out byte[] textureB);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cache));
                byte[] joined = new byte[2 * size];
                Buffer.BlockCopy(textureA, 0, joined, 0, size);
                Buffer.BlockCopy(textureB, 0, joined, size, size);
                // Written to a temporary file and then moved into place, so the cache name never
                // holds a partly written file; the old file is deleted first because File.Move
                // does not overwrite.
                string temporary = cache + ".tmp";
                File.WriteAllBytes(temporary, joined);
                if (File.Exists(cache)) File.Delete(cache);
                File.Move(temporary, cache);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return (textureA, textureB);
        }

        // Called from the repeating driver (main thread for renderer drivers);
        // creates the GPU textures once the background generation finished.
        public static void Update()
        {
            if (applied || generation == null || !generation.IsCompleted) return;
            // Set before the fault check, so a failed task is reported once and never retried.
            applied = true;
            // Any exception the task did not catch, such as one thrown by
            // DetailTextureGenerator.Generate, ends up here, and the material keeps its base
            // coloring.
            if (generation.IsFaulted)
            {
                Debug.LogWarning("[Terrain] Detail texture generation failed: " +
                    generation.Exception?.GetBaseException().Message);
                return;
            }
            var (a, b) = generation.Result;
            surface.SetTexture("_DetailA", CreateTexture("ForeverTerrainDetailA", a));
            surface.SetTexture("_DetailB", CreateTexture("ForeverTerrainDetailB", b));
        }

        private static Texture2D CreateTexture(string name, byte[] rgba)
        {
            // The final true makes the texture linear, so the bytes are sampled without sRGB
            // conversion; the mip chain supports trilinear filtering.
            var texture = new Texture2D(DetailSize, DetailSize, TextureFormat.RGBA32, true, true)
            {
                name = name,
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 8,
            };
            texture.SetPixelData(rgba, 0);
            // Mips are built from level 0, then the CPU copy is released, so script can no longer
            // read or rewrite the pixels.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return texture;
        }
    }
}
