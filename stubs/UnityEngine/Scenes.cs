// Stand-in for UnityEngine.SceneManagement (scenes loaded by name: no scene files exist, so a scene holds
// what is created while its sceneLoaded event runs), AsyncOperation and UnityEngine.Events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Scenes are entries in a static list keyed by handle, and a Scene value looks up its name and
    /// load state by that handle, so once its entry is removed it reports invalid. LoadScene only
    /// adds an entry, which RaiseLoaded later marks loaded.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        UnityAction calls;
        public void AddListener(UnityAction call) => calls += call;
        public void RemoveAllListeners() => calls = null;
        public void Invoke() => calls?.Invoke();
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        UnityAction<T0> calls;
        public void AddListener(UnityAction<T0> call) => calls += call;
        public void RemoveAllListeners() => calls = null;
        public void Invoke(T0 arg0) => calls?.Invoke(arg0);
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int Handle;
        internal Scene(int handle) => Handle = handle;
        public int handle => Handle;
        public string name => SceneManager.Find(Handle)?.Name;
        public bool isLoaded => SceneManager.Find(Handle)?.Loaded ?? false;
        public bool IsValid() => SceneManager.Find(Handle) != null;
        public GameObject[] GetRootGameObjects()
        {
            int h = Handle;
            return GameObject.Scene.ToArray().Where(g => g.transform.parent is null && g.sceneHandle == h).ToArray();
        }
    }

    // The first scene (handle 1) stands loaded from the start; a scene asked for by LoadScene is loaded at the
    // start of the next frame, as in the engine.
    public static class SceneManager
    {
        internal sealed class Entry { public int Handle; public string Name; public bool Loaded; public LoadSceneMode Mode; }
        internal const int DontDestroyScene = -1;
        static readonly List<Entry> Scenes = new() { new Entry { Handle = 1, Name = "", Loaded = true } };
        static int lastHandle = 1;
        internal static int Active = 1;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static int sceneCount => Scenes.Count;
        public static Scene GetSceneAt(int index) => new(Scenes[index].Handle);
        public static Scene GetSceneByName(string name) => new(Scenes.FirstOrDefault(e => e.Name == name)?.Handle ?? 0);
        internal static Entry Find(int handle) => Scenes.FirstOrDefault(e => e.Handle == handle);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single) foreach (Entry e in Scenes.ToArray()) Unload(e);
            var entry = new Entry { Handle = ++lastHandle, Name = sceneName, Mode = mode };
            Scenes.Add(entry);
            if (mode == LoadSceneMode.Single) Active = entry.Handle;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            // The unload happens at once and isDone is already true. The engine refuses to unload
            // the last loaded scene, but here even the only scene can be removed, which leaves the
            // active handle at 0.
            Entry entry = Scenes.FirstOrDefault(e => e.Name == sceneName && e.Loaded);
            if (entry == null) return null;
            Unload(entry);
            if (Active == entry.Handle) Active = Scenes.FirstOrDefault()?.Handle ?? 0;
            return new AsyncOperation();
        }

        static void Unload(Entry entry)
        {
            foreach (GameObject root in new Scene(entry.Handle).GetRootGameObjects()) Object.Destroy(root);
            Scenes.Remove(entry);
        }

        // Objects made while a scene's sceneLoaded handlers run belong to that scene.
        internal static void RaiseLoaded()
        {
            foreach (Entry entry in Scenes.Where(e => !e.Loaded).ToArray())
            {
                entry.Loaded = true;
                int active = Active;
                Active = entry.Handle;
                try { sceneLoaded?.Invoke(new Scene(entry.Handle), entry.Mode); }
                catch (Exception e) { Debug.LogException(e); }
                finally { if (entry.Mode == LoadSceneMode.Additive) Active = active; }
            }
        }
    }
}
