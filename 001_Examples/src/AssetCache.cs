/*
 * Loads, tracks and unloads the client's AssetBundles through one shared VerifiedAssetBundleCache,
 * which every static member reads or delegates to. A full load runs as a coroutine: it waits out
 * any load in progress, runs Cache.Load with Ready as the completion callback, and retries once
 * when ServerProfiles.TryLocalAssetFallback accepts the failure message. A failure left after that
 * is logged and raised through OnLoadingFailed. Character preview loading hosts its own coroutine
 * on a temporary object and loads only the preview bundles.
 */
using System.Collections;
using System.Collections.Concurrent;
using forever.RuntimeSupport.Unity;
using forever.UnityLogger;
using UnityEngine;

/// <summary>
/// Client AssetBundle cache backed by the verified bundle cache.
/// </summary>
public static class AssetCache
{
    /// <summary>
    /// Single cache instance for the process, so IsReady, LastError and Memory always reflect
    /// whichever load ran last.
    /// </summary>
    private static readonly VerifiedAssetBundleCache Cache = new VerifiedAssetBundleCache();
    public static ConcurrentDictionary<string, object> Memory => Cache.Memory;
    public static bool IsReady => Cache.IsReady;
    public static string LastError => Cache.LastError;
    public static bool TryPreviewOutputHash(string path, out string hash) => Cache.TryPreviewOutputHash(path, out hash);

    public delegate void LoadingComplete();
    public static event LoadingComplete OnLoadingCompleted;
    public static event System.Action<string> OnLoadingFailed;

    private static void Ready()
    {
        // Item metadata is requested before listeners hear that loading completed.
        ItemAssetMetadataClient.RequestIfNeeded();
        OnLoadingCompleted?.Invoke();
    }

    /// <summary>
    /// Must be driven by StartCoroutine; clearCache and bypassWebCache go unchanged to both the
    /// first attempt and the fallback retry.
    /// </summary>
    public static IEnumerator LoadAssetBundlesFromWeb(bool clearCache = false, bool bypassWebCache = false)
    {
        while (Cache.IsLoading) yield return null;
        // Stays null unless the failure callback fires, so checking it after the yield tells
        // whether this attempt failed.
        string failure = null;
        yield return Cache.Load(clearCache, bypassWebCache, Ready, message => { failure = message; }, null);
        if (failure != null && ServerProfiles.TryLocalAssetFallback(failure))
        {
            UnityLogger.Warn("[AssetCache] " + failure);
            // Cleared before the retry so that a successful second attempt does not report the
            // first failure.
            failure = null;
            yield return Cache.Load(clearCache, bypassWebCache, Ready, message => { failure = message; }, null);
        }
        if (failure != null) { UnityLogger.Error("[AssetCache] " + failure); OnLoadingFailed?.Invoke(failure); }
    }

    public static void LoadCharacterPreviewAssets(System.Action<string> complete)
    {
        // Kept across scene loads so a scene change in the middle of loading does not destroy the
        // coroutine's host.
        var host = new GameObject("CharacterPreviewAssetLoad");
        Object.DontDestroyOnLoad(host);
        host.AddComponent<PreviewLoadHost>().Begin(complete);
    }

    private sealed class PreviewLoadHost : MonoBehaviour
    {
        public void Begin(System.Action<string> complete) => StartCoroutine(Run(complete));
        private IEnumerator Run(System.Action<string> complete)
        {
            // The finally destroys the host once the preview load ends, so each call leaves no
            // object behind.
            try { yield return LoadPreview(complete); }
            finally { Destroy(gameObject); }
        }
    }

    private static IEnumerator LoadPreview(System.Action<string> complete)
    {
        while (Cache.IsLoading) yield return null;
        // A cache already made ready by a full load satisfies the request at once, with null
        // meaning success.
        if (Cache.IsReady) { complete(null); yield break; }
        string failure = null;
        // The empty completion callback keeps this partial load from requesting metadata or
        // raising OnLoadingCompleted, and the filter admits only names listed in
        // CharacterPreviewBundles.
        yield return Cache.Load(false, false, () => { },
            message => { failure = message; }, name => forever.RuntimeSupport.CharacterPreviewBundles.Contains(name));
        complete(failure);
    }

    public static void UnloadBundle(string name, bool unloadAllLoadedObjects = false) =>
        Cache.Unload(name, unloadAllLoadedObjects);
    public static void UnloadAllBundles(bool unloadAllLoadedObjects = false)
    {
        // Both session resets run before the bundles are unloaded.
        ItemAssetMetadataClient.ResetSession();
        AssetPreviewResolver.ResetSession();
        Cache.UnloadAll(unloadAllLoadedObjects);
    }
}
