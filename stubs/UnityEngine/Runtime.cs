// Stand-in for UnityEngine's runtime services (Time, Application, Debug, Random, Resources, AssetBundle, JsonUtility,
// SystemInfo, QualitySettings, FrameTimingManager, ScriptableObject, Profiler, script attributes) and for
// Unity.Jobs / Unity.Collections / Unity.Profiling. Resources reads the project's
// playgrounds/unity/3D/Assets/Resources folder. A graphics device is reported unless the player runs with
// -nographics, so rendering code takes its full path against the data-holding stand-ins. The player runs in
// batch mode when started with -batchmode, as in the engine (FrameLoop.BatchMode); its data paths lie under the
// temp folder. While the Profiler's binary log is on, each frame is written to its log file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float unscaledDeltaTime { get; private set; }
        public static double unscaledTimeAsDouble { get; private set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static int frameCount { get; private set; }
        public static double realtimeSinceStartupAsDouble => Clock.Elapsed.TotalSeconds;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        internal static void Advance(float unscaled)
        {
            unscaledDeltaTime = unscaled;
            unscaledTimeAsDouble += unscaled;
            deltaTime = unscaled * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application
    {
        static readonly string Data = Path.Combine(Path.GetTempPath(), "unity3d", "forever");
        public static string persistentDataPath => Data;
        public static string temporaryCachePath => Path.Combine(Data, "cache");
        public static string version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.1";
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static bool isBatchMode => FrameLoop.BatchMode;
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;
        // Any handler answering false cancels the quit, as in the engine.
        public static event Func<bool> wantsToQuit;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceivedThreaded;
        internal static void Logged(object message, string stackTrace, LogType type) => logMessageReceivedThreaded?.Invoke(message?.ToString() ?? "Null", stackTrace, type);
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Select(f => f()).ToArray().Contains(false)) return;
            FrameLoop.ExitCode = exitCode; FrameLoop.QuitRequested = true;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        // A development build is one the entry program was compiled for debugging.
        public static bool isDebugBuild => Assembly.GetEntryAssembly()?.GetCustomAttribute<DebuggableAttribute>()?.IsJITOptimizerDisabled ?? false;
        public static void Log(object message) { Console.WriteLine(message); Application.Logged(message, "", LogType.Log); }
        public static void LogWarning(object message) { Console.Error.WriteLine("Warning: " + message); Application.Logged(message, "", LogType.Warning); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); Application.Logged(message, "", LogType.Error); }
        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception);
            Application.Logged(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }
    }

    public static class Random
    {
        public static float value => System.Random.Shared.NextSingle();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : System.Random.Shared.Next(minInclusive, maxExclusive);
        public static Vector3 onUnitSphere
        {
            get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f || v.sqrMagnitude < 1e-6f); return v.normalized; }
        }
    }

    public static class Resources
    {
        const string Folder = "playgrounds/unity/3D/Assets/Resources";
        static readonly Dictionary<(string, Type), Object> Loaded = new();
        static string root;

        // The folder is looked up from the working directory and the program's directory upwards.
        static string Root => root ??= new[] { Environment.CurrentDirectory, AppContext.BaseDirectory }
            .SelectMany(start => Ancestors(new DirectoryInfo(start)))
            .Select(d => Path.Combine(d.FullName, Folder)).FirstOrDefault(Directory.Exists);
        static IEnumerable<DirectoryInfo> Ancestors(DirectoryInfo d) { for (; d != null; d = d.Parent) yield return d; }

        // An asset is the file of that path with any extension but .meta; art is held as a blank placeholder
        // of the asked type, and one instance is kept per path and type.
        public static T Load<T>(string path) where T : Object
        {
            lock (Loaded)
            {
                if (Loaded.TryGetValue((path, typeof(T)), out Object cached) && cached != null) return (T)cached;
                string dir = Root == null ? null : Path.Combine(Root, Path.GetDirectoryName(path) ?? "");
                string file = dir != null && Directory.Exists(dir)
                    ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*").FirstOrDefault(f => !f.EndsWith(".meta", StringComparison.Ordinal))
                    : null;
                if (file == null) return null;
                Object asset = Asset.Make(typeof(T), Path.GetFileName(file), () => File.ReadAllBytes(file));
                if (asset != null) Loaded[(path, typeof(T))] = asset;
                return (T)asset;
            }
        }
    }

    // The assets of the stand-in: text files load as TextAsset, art as a blank placeholder of the asked type
    // (or, when none is asked, of the type its file extension stands for). A prefab or controller file that
    // holds text is read as what the engine imports from it (JSON of the fields below): a prefab as a humanoid
    // rig (its skeleton's bones built under it, and an Animator whose avatar maps each human bone to its bone),
    // a controller as the clips it holds (blank clips of that name, length and looping).
    internal static class Asset
    {
        sealed class HumanDescription { public HumanBone[] human = Array.Empty<HumanBone>(); public SkeletonBone[] skeleton = Array.Empty<SkeletonBone>(); }
        sealed class HumanBone { public string humanName = "", boneName = ""; }
        sealed class SkeletonBone { public string name = "", parentName = ""; public Vector3 position; }
        sealed class Controller { public Clip[] animationClips = Array.Empty<Clip>(); }
        sealed class Clip { public string name = ""; public float length; public bool isLooping; }

        static readonly string[] Text = { ".json", ".txt", ".bytes", ".csv", ".xml" };
        static readonly Dictionary<string, Type> Art = new()
        {
            [".prefab"] = typeof(GameObject), [".fbx"] = typeof(GameObject), [".mat"] = typeof(Material), [".png"] = typeof(Texture2D),
            [".shader"] = typeof(Shader), [".controller"] = typeof(RuntimeAnimatorController), [".anim"] = typeof(AnimationClip), [".wav"] = typeof(AudioClip),
        };
        internal static Object Make(Type wanted, string file, Func<byte[]> data)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant(), name = Path.GetFileNameWithoutExtension(file);
            if (Text.Contains(ext) && wanted.IsAssignableFrom(typeof(TextAsset))) return new TextAsset(data()) { name = name };
            Type t = wanted == typeof(Object) ? Art.GetValueOrDefault(ext) : wanted;
            Object asset = t == null || t == typeof(TextAsset) ? null
                : t == typeof(Shader) ? new Shader(name)
                : t == typeof(Texture2D) ? new Texture2D(1, 1, TextureFormat.RGBA32, false)
                : t == typeof(GameObject) ? new GameObject(name, false)
                : t == typeof(Material) ? new Material(new Shader(name))
                : !t.IsAbstract && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null ? (Object)Activator.CreateInstance(t, true) : null;
            if (asset != null) asset.name = name;
            byte[] text = asset is GameObject && ext == ".prefab" || asset is RuntimeAnimatorController ? data() : null;
            if (text is { Length: > 0 } && asset is GameObject model) Rig(model, JsonUtility.FromJson<HumanDescription>(System.Text.Encoding.UTF8.GetString(text)));
            if (text is { Length: > 0 } && asset is RuntimeAnimatorController controller)
                controller.animationClips = JsonUtility.FromJson<Controller>(System.Text.Encoding.UTF8.GetString(text)).animationClips
                    .Select(c => new AnimationClip { name = c.name, length = c.length, isLooping = c.isLooping }).ToArray();
            return asset;
        }

        // A bone without a parent sits under the model's root; the avatar is valid when each mapped bone is in the skeleton.
        static void Rig(GameObject model, HumanDescription rig)
        {
            var bones = new Dictionary<string, Transform>();
            foreach (SkeletonBone bone in rig.skeleton)
            {
                Transform t = new GameObject(bone.name, false).transform;
                t.SetParent(bones.TryGetValue(bone.parentName, out Transform parent) ? parent : model.transform, false);
                t.localPosition = bone.position;
                bones[bone.name] = t;
            }
            var human = rig.human.ToDictionary(b => b.humanName, b => b.boneName);
            model.AddComponent<Animator>().avatar = new Avatar { name = model.name + "Avatar", Human = human, isHuman = human.Count > 0, isValid = human.Values.All(bones.ContainsKey) };
        }
    }

    // A bundle is read as a zip archive of its assets (entry paths are the asset names); the engine's own
    // archive format holds only art, so such a bundle loads with no assets. Other data is no bundle.
    public sealed class AssetBundle : Object
    {
        readonly Dictionary<string, (string Path, byte[] Data)> files = new();
        readonly Dictionary<string, Object> loaded = new();
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length < 7) return null;
            var bundle = new AssetBundle();
            if (System.Text.Encoding.ASCII.GetString(binary, 0, 7) == "UnityFS") return bundle;
            try
            {
                using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(binary));
                foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
                {
                    using var stream = entry.Open(); var copy = new MemoryStream(); stream.CopyTo(copy);
                    bundle.files[entry.FullName.ToLowerInvariant()] = (entry.FullName, copy.ToArray());
                }
            }
            catch (InvalidDataException) { return null; }
            return bundle;
        }
        public string[] GetAllAssetNames() => files.Keys.ToArray();
        // Names are looked up ignoring case; the asset keeps its own name.
        public Object LoadAsset(string name)
        {
            name = name.ToLowerInvariant();
            if (!loaded.TryGetValue(name, out Object asset) && files.TryGetValue(name, out var file)) loaded[name] = asset = Asset.Make(typeof(Object), file.Path, () => file.Data);
            return asset;
        }
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object o in loaded.Values) if (o != null) DestroyImmediate(o);
            loaded.Clear(); files.Clear();
        }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerSettings Settings = new() { ContractResolver = new PublicFields() };
        public static string ToJson(object obj) => ToJson(obj, false);
        public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<T>(json, Settings);
        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);

        // The engine serializes public instance fields only, never properties, and writes a null string as "".
        sealed class PublicFields : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType) =>
                objectType.GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => !f.IsDefined(typeof(NonSerializedAttribute))).Cast<MemberInfo>().ToList();
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                if (property.PropertyType == typeof(string)) property.ValueProvider = new EmptyForNull(property.ValueProvider);
                return property;
            }
        }

        sealed class EmptyForNull : IValueProvider
        {
            readonly IValueProvider inner;
            public EmptyForNull(IValueProvider inner) => this.inner = inner;
            public object GetValue(object target) => inner.GetValue(target) ?? "";
            public void SetValue(object target, object value) => inner.SetValue(target, value);
        }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType =>
            Environment.GetCommandLineArgs().Contains("-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
        public static string graphicsDeviceName => graphicsDeviceType == GraphicsDeviceType.Null ? "Null Device" : "UnityEngine stand-in (draws nothing)";
        public static bool supportsInstancing => graphicsDeviceType != GraphicsDeviceType.Null;
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorFrequency => 0;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20);
        public static int graphicsMemorySize => 0;
        public static string operatingSystem => RuntimeInformation.OSDescription;
    }

    public static class QualitySettings
    {
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int GetQualityLevel() => names.Length - 1;
        public static int vSyncCount { get; set; } = 1;
    }

    public struct FrameTiming
    {
        public ulong frameStartTimestamp;
        public double cpuMainThreadFrameTime, cpuRenderThreadFrameTime, gpuFrameTime;
    }

    // Frame timings come from the graphics device; the stand-in's draws nothing, so none are published.
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class TextAsset : Object
    {
        readonly byte[] data;
        internal TextAsset(byte[] data) => this.data = data;
        public TextAsset(string text) => data = System.Text.Encoding.UTF8.GetBytes(text);
        public string text => System.Text.Encoding.UTF8.GetString(data);
        public byte[] bytes => data;
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) => this.tooltip = tooltip; public readonly string tooltip; }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) => this.header = header; public readonly string header; }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { }
    // Scripts of a lower order get their messages first each frame (FrameLoop).
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) => this.order = order; public int order { get; } }

    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ImageEffectOpaque : Attribute { }
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1 }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) => this.loadType = loadType;
        public RuntimeInitializeLoadType loadType { get; }
    }
}

namespace UnityEngine.Profiling
{
    // While enabled with the binary log on, the log file (logFile, with ".raw" added unless it ends so, as in the
    // engine) is written anew and holds one record per frame: the frame number and its unscaled time in seconds.
    public static class Profiler
    {
        static bool on, binaryLog;
        static string file = "", openPath;
        static BinaryWriter log;
        public static bool enabled { get => on; set { on = value; OpenLog(); } }
        public static string logFile { get => file; set { file = value ?? ""; OpenLog(); } }
        public static bool enableBinaryLog { get => binaryLog; set { binaryLog = value; OpenLog(); } }
        static void OpenLog()
        {
            string path = on && binaryLog && file.Length > 0 ? file.EndsWith(".raw", StringComparison.OrdinalIgnoreCase) ? file : file + ".raw" : null;
            if (path == openPath) return;
            log?.Dispose();
            log = null;
            openPath = path;
            if (path != null) log = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete));
        }
        internal static void EndFrame()
        {
            if (log == null) return;
            log.Write(Time.frameCount);
            log.Write(Time.unscaledDeltaTime);
            log.Flush();
        }
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().TotalCommittedBytes;
        public static void BeginSample(string name) { }
        public static void EndSample() { }
    }
}

namespace Unity.Jobs
{
    public interface IJob { void Execute(); }

    public struct JobHandle
    {
        internal Task Work;
        public bool IsCompleted => Work == null || Work.IsCompleted;
        public void Complete() => Work?.GetAwaiter().GetResult();
    }

    // Scheduled jobs run on the thread pool.
    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob =>
            new() { Work = Task.Run(() => { dependsOn.Complete(); jobData.Execute(); }) };
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string name;
        ProfilerCategory(string name) => this.name = name;
        public static ProfilerCategory Render => new("Render");
        public static ProfilerCategory Scripts => new("Scripts");
        public static ProfilerCategory Gui => new("GUI");
        public static ProfilerCategory Physics => new("Physics");
        public static ProfilerCategory Animation => new("Animation");
        public static ProfilerCategory Memory => new("Memory");
        public static ProfilerCategory Internal => new("Internal");
        public override string ToString() => name;
    }

    [Flags] public enum ProfilerRecorderOptions { None = 0, Default = 24 }

    public struct ProfilerRecorderSample
    {
        public long Value { get; internal set; }
        public long Count { get; internal set; }
    }

    // The engine's markers and counters are not published by the stand-in, so a recorder never becomes valid.
    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) => default;
        public bool Valid => false;
        public long LastValue => 0;
        public int Count => 0;
        public ProfilerRecorderSample GetSample(int index) => throw new ArgumentOutOfRangeException(nameof(index));
        public void Dispose() { }
    }

    public readonly struct ProfilerMarker
    {
        public readonly struct AutoScope : IDisposable { public void Dispose() { } }
        public ProfilerMarker(string name) { }
        public AutoScope Auto() => default;
    }
}
