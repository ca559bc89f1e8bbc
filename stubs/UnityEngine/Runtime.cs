// Stand-in for UnityEngine's runtime services (Time, Application, Debug, Random, Resources, JsonUtility,
// SystemInfo, Profiler, script attributes) and for Unity.Jobs / Unity.Collections. Resources reads the
// project's playgrounds/unity/3D/Assets/Resources folder. A graphics device is reported unless the player
// runs with -nographics, so rendering code takes its full path against the data-holding stand-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Application
    {
        public static string persistentDataPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", "forever");
        public static void Quit(int exitCode) { FrameLoop.ExitCode = exitCode; FrameLoop.QuitRequested = true; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Random
    {
        public static float value => System.Random.Shared.NextSingle();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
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
                string name = Path.GetFileName(path);
                Object asset = typeof(T) == typeof(Shader) ? new Shader(name)
                    : typeof(T) == typeof(Texture2D) ? new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = name }
                    : typeof(T) == typeof(GameObject) ? new GameObject(name, false) : null;
                if (asset != null) Loaded[(path, typeof(T))] = asset;
                return (T)asset;
            }
        }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerSettings Settings = new() { ContractResolver = new PublicFields() };
        public static string ToJson(object obj) => ToJson(obj, false);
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
    }

    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ImageEffectOpaque : Attribute { }
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0 }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) => this.loadType = loadType;
        public RuntimeInitializeLoadType loadType { get; }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static bool enabled { get; set; }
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
