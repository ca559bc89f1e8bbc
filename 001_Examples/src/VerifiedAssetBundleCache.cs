/*
 * Downloads a release index and its bundles over HTTP inside a coroutine, loads only bundles whose
 * SHA-256 matches the index, and exposes every loaded asset plus per-asset preview hashes. Load
 * yields each frame while a download runs, skips bundles that are already loaded or rejected by
 * the filter, and stops at the first failure, reporting it through LastError and the failed
 * callback. Unload and UnloadAll drop bundles together with their Memory entries and clear
 * IsReady.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using forever.RuntimeSupport;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace forever.RuntimeSupport.Unity
{
    /// <summary>
    /// Loads the asset bundles of the selected asset host: the release index (index.json:
    /// {"bundles":[{"name","file","sha256","assets":[{"path","outputSha256"}]}]}) names each bundle
    /// with its SHA-256; a bundle is loaded only when its bytes match, and its assets are kept in
    /// Memory under their lowercase asset paths.
    /// </summary>
    public sealed class VerifiedAssetBundleCache
    {
        /// <summary>
        /// Shared by every instance; a request that takes longer than 60 s faults and so fails the
        /// load.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly Dictionary<string, AssetBundle> bundles = new Dictionary<string, AssetBundle>();
        private readonly ConcurrentDictionary<string, string> previewHashes = new ConcurrentDictionary<string, string>();

        public ConcurrentDictionary<string, object> Memory { get; } = new ConcurrentDictionary<string, object>();
        public bool IsReady { get; private set; }
        public bool IsLoading { get; private set; }
        public string LastError { get; private set; }

        /// <summary>
        /// Preview hashes are stored under lowercase paths, so the lookup lowercases the path as
        /// well.
        /// </summary>
        public bool TryPreviewOutputHash(string path, out string hash) => previewHashes.TryGetValue((path ?? "").ToLowerInvariant(), out hash);

        /// <summary>
        /// Yields null until the task finishes, letting the coroutine wait without blocking the
        /// frame.
        /// </summary>
        private static IEnumerator Wait(Task task) { while (!task.IsCompleted) yield return null; }

        private static Task<byte[]> Get(Uri uri, bool bypassWebCache)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            if (bypassWebCache) request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            // A transport fault or a non-success status makes the returned task faulted, which
            // Load checks.
            return Http.SendAsync(request).ContinueWith(t => { t.Result.EnsureSuccessStatusCode(); return t.Result.Content.ReadAsByteArrayAsync(); }).Unwrap();
        }

        public IEnumerator Load(bool clearCache, bool bypassWebCache, Action ready, Action<string> failed, Func<string, bool> bundleFilter)
        {
            IsLoading = true; LastError = null;
            try
            {
                // clearCache drops all bundles first, so every bundle in the index is downloaded
                // again.
                if (clearCache) UnloadAll(true);
                var baseUri = RuntimePaths.AssetBaseUri();
                var index = Get(new Uri(baseUri, "index.json"), bypassWebCache);
                yield return Wait(index);
                JArray entries;
                // A faulted index download throws when Result is read, so it lands in the same
                // catch as malformed JSON; a missing bundles array means there is nothing to load.
                try { entries = (JArray)JObject.Parse(System.Text.Encoding.UTF8.GetString(index.Result))["bundles"] ?? new JArray(); }
                catch (Exception e) { Fail("Asset release index download failed: " + (e.GetBaseException().Message), failed); yield break; }
                foreach (JObject entry in entries)
                {
                    string name = (string)entry["name"];
                    // Bundles already held or refused by bundleFilter are skipped, so repeated
                    // loads fetch only new ones.
                    if (string.IsNullOrEmpty(name) || bundles.ContainsKey(name) || (bundleFilter != null && !bundleFilter(name))) continue;
                    // A missing file field falls back to the bundle name, resolved against the
                    // asset base URI.
                    var download = Get(new Uri(baseUri, (string)entry["file"] ?? name), bypassWebCache);
                    yield return Wait(download);
                    // Any failure ends the coroutine: bundles loaded earlier in this pass stay in
                    // place, ready is not invoked, and the finally block still clears IsLoading.
                    if (download.IsFaulted) { Fail($"Asset bundle {name} download failed: {download.Exception.GetBaseException().Message}", failed); yield break; }
                    // Convert.ToHexString produces uppercase hex, hence the case-insensitive
                    // comparison; a missing sha256 never matches and so fails verification.
                    if (!string.Equals(Convert.ToHexString(SHA256.HashData(download.Result)), (string)entry["sha256"], StringComparison.OrdinalIgnoreCase))
                    { Fail($"Asset bundle {name} failed verification.", failed); yield break; }
                    var bundle = AssetBundle.LoadFromMemory(download.Result);
                    if (bundle == null) { Fail($"Asset bundle {name} could not be loaded.", failed); yield break; }
                    bundles[name] = bundle;
                    // Every asset is loaded eagerly and keyed by the path Unity reports for it.
                    foreach (var path in bundle.GetAllAssetNames()) Memory[path] = bundle.LoadAsset(path);
                    foreach (JObject asset in (JArray)entry["assets"] ?? new JArray())
                        if ((string)asset["path"] != null && (string)asset["outputSha256"] != null)
                            previewHashes[((string)asset["path"]).ToLowerInvariant()] = (string)asset["outputSha256"];
                }
                // Only an unfiltered load marks the cache ready; a filtered load leaves the
                // previous state unchanged.
                IsReady = bundleFilter == null || IsReady;
                ready?.Invoke();
            }
            finally { IsLoading = false; }
        }

        private void Fail(string message, Action<string> failed) { LastError = message; failed?.Invoke(message); }

        public void Unload(string name, bool unloadAllLoadedObjects)
        {
            if (!bundles.TryGetValue(name, out var bundle)) return;
            foreach (var path in bundle.GetAllAssetNames()) Memory.TryRemove(path, out _);
            bundle.Unload(unloadAllLoadedObjects);
            bundles.Remove(name);
            // Removing any bundle clears IsReady until a later unfiltered Load.
            IsReady = false;
        }

        public void UnloadAll(bool unloadAllLoadedObjects)
        {
            foreach (var bundle in bundles.Values) bundle.Unload(unloadAllLoadedObjects);
            bundles.Clear(); Memory.Clear(); previewHashes.Clear();
            IsReady = false;
        }
    }
}
