/*
 * Collects size, geometry, rig and animation figures from a model's whole hierarchy, inactive
 * children included, into one plain result object. Capture combines renderer bounds, totals
 * meshes, vertices and bones from mesh filters and skinned renderers, then sorts animators by
 * avatar kind and gathers their controllers' clips.
 */
using System.Collections.Generic;
using System.Linq;
using forever.RuntimeSupport;
using UnityEngine;

namespace forever.RuntimeSupport.Unity
{
    /// <summary>Geometry, rig and clip counts of a loaded model, for the designer's model info.</summary>
    public sealed class ModelInspection
    {
        /// <summary>
        /// One distinct clip found on the model's animator controllers; pose comes from
        /// AnimationPreviewCatalog.IsKnownPose applied to the clip name.
        /// </summary>
        public sealed class Clip
        {
            public string name;
            public float length;
            public bool hasCurves, pose;
        }

        public Vector3 boundsSize, rootScale;
        public int renderers, meshes, vertices, skins, bones, animators, humanoidAnimators, genericAnimators, invalidAvatars;
        public Clip[] clips = new Clip[0];

        public static ModelInspection Capture(GameObject model)
        {
            var result = new ModelInspection { rootScale = model.transform.localScale };
            var rendererList = model.GetComponentsInChildren<Renderer>(true);
            result.renderers = rendererList.Length;
            if (rendererList.Length > 0)
            {
                // Starting from the first renderer's bounds rather than an empty Bounds keeps the
                // world origin out of the union unless a renderer actually reaches it.
                Bounds bounds = rendererList[0].bounds;
                foreach (var renderer in rendererList) bounds.Encapsulate(renderer.bounds);
                result.boundsSize = bounds.size;
            }
            // Meshes are not de-duplicated, so a mesh shared by two filters counts twice toward
            // meshes and vertices.
            var meshList = new List<Mesh>();
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true)) if (filter.sharedMesh != null) meshList.Add(filter.sharedMesh);
            foreach (var skin in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                result.skins++;
                result.bones += skin.bones != null ? skin.bones.Length : 0;
                if (skin.sharedMesh != null) meshList.Add(skin.sharedMesh);
            }
            result.meshes = meshList.Count;
            result.vertices = meshList.Sum(mesh => mesh.vertexCount);
            var clipList = new List<AnimationClip>();
            foreach (var animator in model.GetComponentsInChildren<Animator>(true))
            {
                result.animators++;
                var avatar = animator.avatar;
                // Each animator lands in exactly one bucket: an invalid avatar is checked first,
                // then humanoid, and an animator with no avatar counts as generic.
                if (avatar != null && !avatar.isValid) result.invalidAvatars++;
                else if (avatar != null && avatar.isHuman) result.humanoidAnimators++;
                else result.genericAnimators++;
                if (animator.runtimeAnimatorController != null) clipList.AddRange(animator.runtimeAnimatorController.animationClips);
            }
            // Null clips are dropped, and a clip used by several controllers appears only once.
            result.clips = clipList.Where(clip => clip != null).Distinct().Select(clip => new Clip
            { name = clip.name, length = clip.length, hasCurves = !clip.empty, pose = AnimationPreviewCatalog.IsKnownPose(clip.name) }).ToArray();
            return result;
        }
    }
}
