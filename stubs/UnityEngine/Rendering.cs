// Stand-in for UnityEngine's rendering types (Shader, Material, textures, Mesh, renderers, Camera, Light,
// RenderSettings, probes, Graphics, GL, GeometryUtility, ColorUtility, ScreenCapture, UnityEngine.Rendering): they
// hold their data and draw nothing. Camera projections, frustum planes and corners and mesh combining are computed
// as the engine documents them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Shader.PropertyToID supplies the ids that Material and MaterialPropertyBlock use as keys for
    /// their property dictionaries, so a setter called by name and one called by id reach the same
    /// entry. Camera.WorldToClip feeds GeometryUtility's frustum planes. Renderer.isVisible tests
    /// those planes against each renderer's mesh bounds, carried into world space.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1 }
    public enum FogMode { Linear = 1 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Soft = 2 }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Find returns null for every name outside these three, while the engine finds any shader
        /// included in the build.
        /// </summary>
        static readonly string[] BuiltIn = { "Standard", "Sprites/Default", "Hidden/Internal-Colored" };
        static readonly Dictionary<string, int> Ids = new();
        static readonly Dictionary<string, Shader> Found = new();
        internal Shader(string name) => this.name = name;
        public bool isSupported => true;
        public static Shader Find(string name)
        {
            lock (Found) return Array.IndexOf(BuiltIn, name) < 0 ? null : Found.TryGetValue(name, out Shader s) ? s : Found[name] = new Shader(name);
        }
        public static int PropertyToID(string name) { lock (Ids) { if (!Ids.TryGetValue(name, out int id)) Ids.Add(name, id = Ids.Count + 1); return id; } }
        /// <summary>
        /// The global setters drop their values here, while the engine keeps them for every shader
        /// to read.
        /// </summary>
        public static void SetGlobalColor(int nameID, Color value) { }
        public static void SetGlobalColor(string name, Color value) { }
        public static void SetGlobalFloat(int nameID, float value) { }
        public static void SetGlobalVector(int nameID, Vector4 value) { }
        public static void SetGlobalVector(string name, Vector4 value) { }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> properties;
        readonly HashSet<string> keywords;
        public Material(Shader shader) { this.shader = shader; properties = new(); keywords = new(); }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue; enableInstancing = source.enableInstancing;
            properties = new(source.properties); keywords = new(source.keywords);
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
        public Texture mainTexture { get => properties.TryGetValue(Shader.PropertyToID("_MainTex"), out object t) ? (Texture)t : null; set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => properties.ContainsKey(Shader.PropertyToID(name));
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetColor(int nameID, Color value) => properties[nameID] = value;
        public void SetColor(string name, Color value) => properties[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => properties.TryGetValue(Shader.PropertyToID(name), out object c) && c is Color color ? color : default;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetInt(string name, int value) => properties[Shader.PropertyToID(name)] = (float)value;
        /// <summary>
        /// Returns true without activating any pass.
        /// </summary>
        public bool SetPass(int pass) => true;
        public void SetFloat(int nameID, float value) => properties[nameID] = value;
        public void SetFloat(string name, float value) => properties[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => properties[nameID] = value;
        public void SetVector(string name, Vector4 value) => properties[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => properties[Shader.PropertyToID(name)] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> properties = new();
        public void Clear() => properties.Clear();
        public void SetColor(string name, Color value) => properties[Shader.PropertyToID(name)] = value;
        public void SetVectorArray(int nameID, Vector4[] values) => properties[nameID] = values;
        public void SetVectorArray(string name, Vector4[] values) => properties[Shader.PropertyToID(name)] = values;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = value; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white, black;
        readonly TextureFormat format;
        byte[] data;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; format = textureFormat; }
        public static Texture2D blackTexture => black ??= Solid("UnityBlack", 0);
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }
        public static Texture2D whiteTexture => white ??= WhiteTexture();
        static Texture2D WhiteTexture()
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
            t.SetPixelData(Enumerable.Repeat((byte)255, 64).ToArray(), 0);
            return t;
        }
        static Texture2D Solid(string name, byte rgb)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            t.SetPixelData(Enumerable.Range(0, 64).Select(i => i % 4 == 3 ? (byte)255 : rgb).ToArray(), 0);
            return t;
        }
        /// <summary>
        /// Keeps the given array itself, and only if it holds bytes; any other element type leaves
        /// no pixel data. mipLevel and sourceDataStartIndex are ignored, while the engine copies
        /// the data from the start index into the chosen mip level.
        /// </summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct => this.data = data as byte[];
        int Stride => format == TextureFormat.RGB24 ? 3 : 4;
        public void LoadRawTextureData(byte[] data) => this.data = (byte[])data.Clone();
        public bool Reinitialize(int width, int height) { this.width = width; this.height = height; data = null; return true; }
        public void SetPixel(int x, int y, Color color) => SetPixel32(x, y, color);
        void SetPixel32(int x, int y, Color32 c)
        {
            data ??= new byte[width * height * Stride];
            int i = (y * width + x) * Stride;
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b;
            if (Stride == 4) data[i + 3] = c.a;
        }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, width * height); i++) SetPixel32(i % width, i / width, colors[i]); }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        // Render targets are never drawn into, so reading one leaves the pixels as they were.
        public void ReadPixels(Rect source, int destX, int destY) { }
        /// <summary>
        /// Coordinates are neither wrapped nor clamped by wrapMode as the engine does it. A pixel
        /// past the stored data gives clear black, and so does any pixel read before pixels are
        /// set.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            int n = format == TextureFormat.RGB24 ? 3 : 4, i = (y * width + x) * n;
            return data == null || i + n > data.Length ? default : new Color32(data[i], data[i + 1], data[i + 2], n == 4 ? data[i + 3] : (byte)255);
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        public bool Create() => true;
        public void Release() { }
        public static RenderTexture active { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = Array.Empty<Vector3>(), normalArray = Array.Empty<Vector3>();
        Color[] colorArray = Array.Empty<Color>();
        Vector4[] tangentArray = Array.Empty<Vector4>();
        readonly Vector4[][] uvs = new Vector4[8][];
        List<int[]> subMeshes = new();

        public int vertexCount => vertexArray.Length;
        internal Vector3[] VertexArray => vertexArray;
        internal List<int[]> SubMeshes => subMeshes;
        public bool isReadable { get; private set; } = true;
        public Vector4[] tangents { get => (Vector4[])tangentArray.Clone(); set => tangentArray = (Vector4[])value.Clone(); }
        public Vector2[] uv2 { get => uvs[1]?.Select(v => new Vector2(v.x, v.y)).ToArray() ?? Array.Empty<Vector2>(); set => SetUVs(1, value); }
        public void SetTangents(IEnumerable<Vector4> inTangents) => tangentArray = inTangents.ToArray();
        /// <summary>
        /// Only the flag changes and the arrays stay readable here, while the engine frees its CPU
        /// copy so reading them afterwards fails.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
        /// <summary>
        /// Does nothing here, while the engine reorders vertices and indices.
        /// </summary>
        public void Optimize() { }
        public void Clear()
        {
            vertexArray = normalArray = Array.Empty<Vector3>(); colorArray = Array.Empty<Color>(); tangentArray = Array.Empty<Vector4>();
            Array.Clear(uvs); subMeshes = new(); bounds = default;
        }
        // Face normals weighted by triangle area, summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[vertexArray.Length];
            foreach (int[] t in subMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(vertexArray[t[i + 1]] - vertexArray[t[i]], vertexArray[t[i + 2]] - vertexArray[t[i]]);
                    n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
                }
            normalArray = n.Select(v => v.normalized).ToArray();
        }
        // Sources are read before this mesh is rebuilt, so a mesh may combine itself with others.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var parts = combine.Where(c => c.mesh != null).Select(c => (c, v: c.mesh.vertexArray, n: c.mesh.normalArray, col: c.mesh.colorArray, tan: c.mesh.tangentArray,
                uv: c.mesh.uvs.Select(u => u).ToArray(), tri: c.subMeshIndex < c.mesh.subMeshes.Count ? c.mesh.subMeshes[c.subMeshIndex] : Array.Empty<int>())).ToArray();
            int total = parts.Sum(p => p.v.Length);
            Vector3[] v = new Vector3[0], n = new Vector3[0];
            var col = new List<Color>(); var tan = new List<Vector4>(); var tris = new List<int[]>(); var uv = new List<Vector4>[8];
            foreach (var p in parts)
            {
                int offset = v.Length;
                Matrix4x4 m = p.c.transform;
                v = v.Concat(useMatrices ? p.v.Select(m.MultiplyPoint3x4) : p.v).ToArray();
                n = n.Concat(p.n.Length != p.v.Length ? new Vector3[p.v.Length] : useMatrices ? p.n.Select(x => m.MultiplyVector(x).normalized) : p.n).ToArray();
                if (p.col.Length == p.v.Length) col.AddRange(p.col);
                if (p.tan.Length == p.v.Length) tan.AddRange(p.tan);
                for (int c = 0; c < 8; c++) if (p.uv[c]?.Length == p.v.Length) (uv[c] ??= new()).AddRange(p.uv[c]);
                tris.Add(p.tri.Select(i => i + offset).ToArray());
            }
            Clear();
            vertexArray = v;
            normalArray = n.Any(x => x != Vector3.zero) ? n : Array.Empty<Vector3>();
            if (col.Count == total) colorArray = col.ToArray();
            if (tan.Count == total) tangentArray = tan.ToArray();
            for (int c = 0; c < 8; c++) if (uv[c]?.Count == total) uvs[c] = uv[c].ToArray();
            subMeshes = mergeSubMeshes ? new() { tris.SelectMany(t => t).ToArray() } : tris;
            RecalculateBounds();
        }

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; private set; }
        public int subMeshCount => subMeshes.Count;
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])value.Clone(); }
        public Color[] colors { get => (Color[])colorArray.Clone(); set => colorArray = (Color[])value.Clone(); }
        public Vector2[] uv { get => uvs[0]?.Select(v => new Vector2(v.x, v.y)).ToArray() ?? Array.Empty<Vector2>(); set => SetUVs(0, value); }
        public int[] triangles { get => subMeshes.SelectMany(t => t).ToArray(); set { subMeshes = new() { (int[])value.Clone() }; RecalculateBounds(); } }
        public void SetVertices(IEnumerable<Vector3> inVertices) => vertexArray = inVertices.ToArray();
        public void SetNormals(IEnumerable<Vector3> inNormals) => normalArray = inNormals.ToArray();
        public void SetColors(IEnumerable<Color> inColors) => colorArray = inColors.ToArray();
        public void SetColors(IEnumerable<Color32> inColors) => colorArray = inColors.Select(c => (Color)c).ToArray();
        public void SetUVs(int channel, IEnumerable<Vector2> inUVs) => uvs[channel] = inUVs.Select(v => new Vector4(v.x, v.y, 0, 0)).ToArray();
        public void SetUVs(int channel, IEnumerable<Vector4> inUVs) => uvs[channel] = inUVs.ToArray();
        /// <summary>
        /// The engine rejects a submesh index at or past subMeshCount, and indices outside the
        /// vertices. This stub grows the submesh list with empty entries instead and takes the
        /// indices unchecked.
        /// </summary>
        public void SetTriangles(IEnumerable<int> inTriangles, int submesh, bool calculateBounds = true)
        {
            while (subMeshes.Count <= submesh) subMeshes.Add(Array.Empty<int>());
            subMeshes[submesh] = inTriangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertexArray[0], Vector3.zero);
            foreach (Vector3 v in vertexArray) b.Encapsulate(v);
            bounds = b;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material instance;
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        // As in the engine: reading material gives this renderer its own copy of the shared material.
        public Material material
        {
            get { if (instance == null || instance != sharedMaterial) instance = sharedMaterial == null ? null : sharedMaterial = new Material(sharedMaterial); return instance; }
            set => sharedMaterial = instance = value;
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        // As the engine culls: seen while enabled and active, its bounds inside the frustum of an enabled camera that draws its layer.
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy && Camera.allCameras.Any(c =>
        {
            var planes = new Plane[6];
            GeometryUtility.CalculateFrustumPlanes(c, planes);
            return (c.cullingMask & (1 << gameObject.layer)) != 0 && GeometryUtility.TestPlanesAABB(planes, bounds);
        });
        readonly Dictionary<int, MaterialPropertyBlock> blocks = new();
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (blocks.TryGetValue(materialIndex, out MaterialPropertyBlock held)) foreach (var p in held.properties) properties.properties[p.Key] = p.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var held = new MaterialPropertyBlock();
            if (properties != null) foreach (var p in properties.properties) held.properties[p.Key] = p.Value;
            blocks[materialIndex] = held;
        }
        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        // The mesh's box carried into world space.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : mesh.bounds.TransformedBy(transform.localToWorldMatrix);
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        internal override Mesh BoundsMesh => sharedMesh;
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public enum MonoOrStereoscopicEye { Left, Right, Mono }
        public static CameraCallback onPreCull;
        readonly List<(CameraEvent, CommandBuffer)> commandBuffers = new();
        // The engine's defaults for the projection the frustum is computed from.
        internal float Aspect = 16f / 9f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public static Camera current { get; internal set; }
        public static Camera[] allCameras => FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Where(c => c.enabled).OrderBy(c => c.depth).ToArray();
        public static int allCamerasCount => allCameras.Length;
        public static int GetAllCameras(Camera[] cameras) { Camera[] all = allCameras; int n = Math.Min(all.Length, cameras.Length); Array.Copy(all, cameras, n); return n; }
        int PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        // Viewport x/y in 0..1 from the bottom left; z is the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector4 clip = WorldToClip().MultiplyPoint4(position);
            float depthAhead = Vector3.Dot(position - transform.position, transform.rotation * Vector3.forward);
            return new Vector3((clip.x / clip.w + 1) / 2, (clip.y / clip.w + 1) / 2, depthAhead);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * PixelWidth, v.y * PixelHeight, v.z);
        }
        // From the near plane through the screen point.
        public Ray ScreenPointToRay(Vector3 position)
        {
            float x = position.x / PixelWidth * 2 - 1, y = position.y / PixelHeight * 2 - 1, h = HalfHeight(1);
            Quaternion r = transform.rotation;
            if (orthographic) return new Ray(transform.position + r * new Vector3(x * h * Aspect, y * h, nearClipPlane), r * Vector3.forward);
            Vector3 direction = r * new Vector3(x * h * Aspect, y * h, 1);
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }

        public static Camera main => FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
        public int cullingMask { get; set; } = -1;
        public DepthTextureMode depthTextureMode { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// Buffers are only stored, and Render is empty, so nothing in them ever runs.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => commandBuffers.Add((evt, buffer));
        public void Render() { }

        float HalfHeight(float z) => orthographic ? orthographicSize : z * (float)Math.Tan(fieldOfView * Math.PI / 360);
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
        {
            float h = HalfHeight(z), w = h * Aspect;
            float X(float v) => (v * 2 - 1) * w;
            float Y(float v) => (v * 2 - 1) * h;
            outCorners[0] = new(X(viewport.x), Y(viewport.y), z);
            outCorners[1] = new(X(viewport.x), Y(viewport.y + viewport.height), z);
            outCorners[2] = new(X(viewport.x + viewport.width), Y(viewport.y + viewport.height), z);
            outCorners[3] = new(X(viewport.x + viewport.width), Y(viewport.y), z);
        }

        // Clip space from world space: OpenGL-style projection times the view matrix, which looks down -z.
        internal Matrix4x4 WorldToClip()
        {
            float n = nearClipPlane, f = farClipPlane, h = HalfHeight(1);
            Matrix4x4 p = default;
            p[0, 0] = 1 / (h * Aspect); p[1, 1] = 1 / h;
            if (orthographic) { p[2, 2] = -2 / (f - n); p[2, 3] = -(f + n) / (f - n); p[3, 3] = 1; }
            else { p[2, 2] = -(f + n) / (f - n); p[2, 3] = -2 * f * n / (f - n); p[3, 2] = -1; }
            Matrix4x4 view = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            for (int c = 0; c < 4; c++) view[2, c] = -view[2, c];
            return p * view;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float range { get; set; } = 10f;
        public int cullingMask { get; set; } = -1;
        /// <summary>
        /// The layer argument is ignored and every active light of the type is returned, while the
        /// engine returns only the lights whose culling mask includes that layer.
        /// </summary>
        public static Light[] GetLights(LightType type, int layer) =>
            FindObjectsByType<Light>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Where(l => l.type == type).ToArray();
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static FogMode fogMode { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static float reflectionIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
    }

    public sealed class LightProbes : Object
    {
        public int count { get; internal set; }
    }

    public static class LightmapSettings
    {
        public static LightProbes lightProbes { get; set; }
    }

    public sealed class ReflectionProbe : Behaviour
    {
        public enum ReflectionProbeEvent { ReflectionProbeAdded, ReflectionProbeRemoved }
        public static event Action<ReflectionProbe, ReflectionProbeEvent> reflectionProbeChanged;
        internal override void Live(bool on) =>
            reflectionProbeChanged?.Invoke(this, on ? ReflectionProbeEvent.ReflectionProbeAdded : ReflectionProbeEvent.ReflectionProbeRemoved);
    }

    // Nothing is drawn, so there is no frame to capture and no file is written.
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) { }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGBA(Color color) { Color32 c = color; return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}"; }
    }

    // Immediate-mode drawing: calls are taken and nothing is drawn.
    public static class GL
    {
        public const int LINES = 1;
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex(Vector3 v) { }
        public static void Color(Color c) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void MultMatrix(Matrix4x4 m) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// The destination keeps its contents, while the engine copies the source into it.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        // The engine's argument checks are kept; the draw itself does nothing.
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (submeshIndex < 0 || submeshIndex >= mesh.subMeshCount) throw new ArgumentOutOfRangeException(nameof(submeshIndex));
            if (material == null) throw new ArgumentNullException(nameof(material));
            if (!material.enableInstancing) throw new InvalidOperationException("Material needs to enable instancing for use with DrawMeshInstanced.");
            if (count < 0 || count > Math.Min(1023, matrices.Length)) throw new ArgumentOutOfRangeException(nameof(count));
        }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices) =>
            DrawMeshInstanced(mesh, submeshIndex, material, matrices.ToArray(), matrices.Count, null, ShadowCastingMode.On, true, 0);
    }

    public static class GeometryUtility
    {
        // Planes in the engine's order (left, right, bottom, top, near, far), normals pointing inwards.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Matrix4x4 m = camera.WorldToClip();
            for (int i = 0; i < 6; i++)
            {
                int row = i / 2;
                float s = i % 2 == 0 ? 1 : -1;
                var n = new Vector3(m[3, 0] + s * m[row, 0], m[3, 1] + s * m[row, 1], m[3, 2] + s * m[row, 2]);
                float length = n.magnitude;
                planes[i] = new Plane { normal = n / length, distance = (m[3, 3] + s * m[row, 3]) / length };
            }
        }
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds) => planes.All(p =>
            Vector3.Dot(p.normal, bounds.center) + p.distance
            + Math.Abs(p.normal.x) * bounds.extents.x + Math.Abs(p.normal.y) * bounds.extents.y + Math.Abs(p.normal.z) * bounds.extents.z >= 0);
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { AfterForwardOpaque = 11 }
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox = 0, Flat = 3 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0 }
    public enum CompareFunction { Always = 8 }
    public enum RenderQueue { Transparent = 3000 }
    public sealed class RenderPipelineAsset : Object { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline => null;
    }

    /// <summary>
    /// Every command is discarded, while the engine records them for later execution.
    /// </summary>
    public sealed class CommandBuffer : IDisposable
    {
        public void SetGlobalVector(string name, Vector4 value) { }
        public void SetGlobalColor(string name, Color value) { }
        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties) { }
        public void Dispose() { }
    }
}
