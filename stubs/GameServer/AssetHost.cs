// Stand-in for the asset host beside the game server (the client's profile AssetUrl, local:
// http://127.0.0.1:5080/a/b/): serves the release index (index.json, as VerifiedAssetBundleCache
// reads it) and the bundles it lists, zips of blank placeholder assets (the Unity stand-in's
// AssetBundle reads a zip), on loopback: the body prefabs and the animation mannequin (curatedb6), each a
// humanoid rig as the Unity stand-in reads one, every designer model the server names (the item models, their
// <key>_hand models, the placeable prefabs, the chests designer_chest and "Apfelbox"), and the animation bundle
// animations_ual: its catalog (AnimationPreviewCatalog's JSON) with the clips the client plays by name, and its
// controller holding those clips, blank.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using forever.Goap.Authority;
using forever.Networking.Assets;
using forever.Networking.Equipment;
using forever.RuntimeSupport;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    sealed class AssetHost : IDisposable
    {
        readonly HttpListener listener = new();
        readonly Dictionary<string, byte[]> files = new();
        const string AnimationFolder = "assets/thirdparty/quaternius/", AnimationController = AnimationFolder + "ual.controller";
        /// <summary>The clips the client looks up by name: the idle of the previews and the torch arm pose.</summary>
        static readonly string[] Clips = { "Idle_Loop", "Idle_Torch_Loop" };

        public AssetHost(int port, Action<string> log)
        {
            var index = new JArray();
            Add(index, "curatedb6", Array.Empty<string>(), CharacterPreviewCatalog.AvailableBodies(_ => true).Select(key => (CharacterBodyAssets.AssetPath(key), Rig())).ToArray());
            var designer = EquipmentCatalog.All.Select(item => item.HandAssetKey).Concat(CraftedPlacement.ItemByAsset.Keys).Append(EquipmentCatalog.ChestAssetKey).Append("Apfelbox");
            Add(index, "designer", ItemAssetMetadataProtocol.ModelAssetNames.Concat(designer.Select(key => ItemAssetMetadataProtocol.PrefabRoot + key + ".prefab")));
            var catalog = new JObject
            {
                ["Libraries"] = new JArray(new JObject
                {
                    ["Key"] = "ual", ["Controller"] = AnimationController, ["Body"] = "ual_mannequin", ["Group"] = "",
                    ["Clips"] = new JArray(Clips.Select(clip => new JObject { ["Name"] = clip, ["Length"] = 0f, ["Loop"] = clip.EndsWith("_Loop", StringComparison.Ordinal) })),
                }),
            };
            var controller = new JObject { ["animationClips"] = new JArray(Clips.Select(clip => new JObject { ["name"] = clip, ["length"] = 0f, ["isLooping"] = clip.EndsWith("_Loop", StringComparison.Ordinal) })) };
            Add(index, "animations_ual", Array.Empty<string>(), (AnimationController, controller.ToString()), (AnimationFolder + "animationcatalog.json", catalog.ToString()));
            files["index.json"] = Encoding.UTF8.GetBytes(new JObject { ["bundles"] = index }.ToString());
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "asset host" }.Start();
            log($"[Assets] serving {index.Count} bundle(s) on http://127.0.0.1:{port}/");
        }

        /// <summary>
        /// A body's rig: a plain humanoid skeleton standing in T-pose (facing +z, its right along +x), each bone
        /// the human bone of its name, as the Unity stand-in reads a prefab's HumanDescription.
        /// </summary>
        static string Rig()
        {
            var skeleton = new JArray();
            void Bone(string name, string parent, float x, float y, float z)
                => skeleton.Add(new JObject { ["name"] = name, ["parentName"] = parent, ["position"] = new JObject { ["x"] = x, ["y"] = y, ["z"] = z } });
            Bone("Hips", "", 0, 1, 0); Bone("Spine", "Hips", 0, .1f, 0); Bone("Chest", "Spine", 0, .2f, 0); Bone("Neck", "Chest", 0, .25f, 0); Bone("Head", "Neck", 0, .1f, 0);
            foreach (var (side, x) in new[] { ("Left", -1f), ("Right", 1f) })
            {
                Bone(side + "UpperLeg", "Hips", .1f * x, -.05f, 0); Bone(side + "LowerLeg", side + "UpperLeg", 0, -.42f, 0); Bone(side + "Foot", side + "LowerLeg", 0, -.42f, 0);
                Bone(side + "Shoulder", "Chest", .05f * x, .2f, 0); Bone(side + "UpperArm", side + "Shoulder", .1f * x, 0, 0);
                Bone(side + "LowerArm", side + "UpperArm", .28f * x, 0, 0); Bone(side + "Hand", side + "LowerArm", .25f * x, 0, 0);
                Bone(side + "IndexProximal", side + "Hand", .08f * x, 0, .03f); Bone(side + "MiddleProximal", side + "Hand", .09f * x, 0, 0);
                Bone(side + "LittleProximal", side + "Hand", .07f * x, 0, -.03f);
            }
            return new JObject { ["human"] = new JArray(skeleton.Select(bone => new JObject { ["humanName"] = bone["name"], ["boneName"] = bone["name"] })), ["skeleton"] = skeleton }.ToString();
        }

        /// <summary>A bundle of blank assets, and assets with the text they hold.</summary>
        void Add(JArray index, string name, IEnumerable<string> assets, params (string Path, string Text)[] texts)
        {
            using var data = new MemoryStream();
            using (var zip = new ZipArchive(data, ZipArchiveMode.Create))
            {
                foreach (var path in assets.Distinct(StringComparer.OrdinalIgnoreCase)) zip.CreateEntry(path);
                foreach (var (path, text) in texts)
                    using (var writer = new StreamWriter(zip.CreateEntry(path).Open())) writer.Write(text);
            }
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
