// Stand-in for the asset host beside the game server (the client's profile AssetUrl, local:
// http://127.0.0.1:5080/a/b/): serves the release index (index.json, as VerifiedAssetBundleCache
// reads it) and the bundles it lists, zips of blank placeholder assets (the Unity stand-in's
// AssetBundle reads a zip), on loopback. Only the assets the client asks for: the body prefabs.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using forever.RuntimeSupport;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    sealed class AssetHost : IDisposable
    {
        readonly HttpListener listener = new();
        readonly Dictionary<string, byte[]> files = new();

        public AssetHost(int port, Action<string> log)
        {
            var bodies = CharacterAppearanceCatalog.Options(CharacterBodyAssets.DefaultKey).Where(o => o.Field == "Body").SelectMany(o => o.Values);
            var index = new JArray();
            Add(index, "curatedb6", bodies.Select(CharacterBodyAssets.AssetPath));
            files["index.json"] = Encoding.UTF8.GetBytes(new JObject { ["bundles"] = index }.ToString());
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "asset host" }.Start();
            log($"[Assets] serving {index.Count} bundle(s) on http://127.0.0.1:{port}/");
        }

        void Add(JArray index, string name, IEnumerable<string> assets)
        {
            using var data = new MemoryStream();
            using (var zip = new ZipArchive(data, ZipArchiveMode.Create))
                foreach (var path in assets.Distinct()) zip.CreateEntry(path);
            files[name] = data.ToArray();
            index.Add(new JObject { ["name"] = name, ["file"] = name, ["sha256"] = Convert.ToHexString(SHA256.HashData(files[name])) });
        }

        // Files are found by the last segment of the path, whatever folder the profile names.
        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                var name = context.Request.Url.Segments.Last();
                if (files.TryGetValue(name, out var body)) context.Response.OutputStream.Write(body, 0, body.Length);
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        public void Dispose() { if (listener.IsListening) listener.Stop(); listener.Close(); }
    }
}
