// Stand-in for UnityEngine's animation types (Animator, AnimationClip, RuntimeAnimatorController, Avatar,
// HumanPoseHandler, HumanTrait, the legacy Animation component) and UnityEngine.Playables / .Animations: they
// hold their settings and parameter values and animate nothing. A humanoid avatar (a rig's, see Asset) maps
// human bones to the bones under its Animator; controllers hold the clips their asset names, and no parameters.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        /// <summary>
        /// Only these few of Unity's human bones are declared, at Unity's numbers, so bones such as
        /// Hips or Head cannot be named with this enum.
        /// </summary>
        LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18,
        LeftIndexProximal = 27, LeftMiddleProximal = 30, LeftLittleProximal = 36,
        RightIndexProximal = 42, RightMiddleProximal = 45, RightLittleProximal = 51,
    }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
        public bool isLooping { get; set; }
        public bool humanMotion { get; set; }
        /// <summary>
        /// A clip counts as empty here by its length alone, while Unity calls a clip empty when it
        /// has no curves and no events.
        /// </summary>
        public bool empty => length <= 0f;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
        internal AnimatorControllerParameter[] Parameters = Array.Empty<AnimatorControllerParameter>();
    }

    public sealed class Avatar : Object
    {
        public bool isValid { get; set; }
        public bool isHuman { get; set; }
        /// <summary>Human bone name to the name of its bone.</summary>
        internal Dictionary<string, string> Human = new();
    }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int NameHash; internal float Time;
        public int fullPathHash => NameHash;
        public bool IsName(string name) => NameHash != 0 && NameHash == Animator.StringToHash(name);
    }

    /// <summary>
    /// The legacy component has no members here, while Unity's one plays, blends and queues clips.
    /// </summary>
    public sealed class Animation : Behaviour { }

    public sealed class Animator : Behaviour
    {
        readonly Dictionary<int, object> values = new();
        AnimatorStateInfo state;
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController?.Parameters ?? Array.Empty<AnimatorControllerParameter>();

        // The engine hashes names with CRC-32.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            return (int)~crc;
        }
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetInteger(int id, int value) => values[id] = value;
        public void SetBool(int id, bool value) => values[id] = value;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetTrigger(int id) => values[id] = true;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        /// <summary>
        /// One state is kept for every layer: Play ignores the layer argument, and
        /// GetCurrentAnimatorStateInfo returns that same state for any layer index, unlike Unity,
        /// which keeps a separate current state for each layer.
        /// </summary>
        public void Play(int stateNameHash, int layer, float normalizedTime) => state = new AnimatorStateInfo { NameHash = stateNameHash, Time = normalizedTime };
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => state;
        public void Rebind() { values.Clear(); state = default; }
        // Bones are found through a humanoid avatar's mapping: the bone of that name under the animator.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) =>
            isHuman && avatar.Human.TryGetValue(humanBoneId.ToString(), out string bone) ? gameObject.Subtree().FirstOrDefault(g => g.name == bone)?.transform : null;
    }

    public struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    public static class HumanTrait
    {
        static readonly string[] Leg = { " Upper Leg Front-Back", " Upper Leg In-Out", " Upper Leg Twist In-Out", " Lower Leg Stretch", " Lower Leg Twist In-Out", " Foot Up-Down", " Foot Twist In-Out", " Toes Up-Down" };
        static readonly string[] Arm = { " Shoulder Down-Up", " Shoulder Front-Back", " Arm Down-Up", " Arm Front-Back", " Arm Twist In-Out", " Forearm Stretch", " Forearm Twist In-Out", " Hand Down-Up", " Hand In-Out" };
        static readonly string[] Finger = new[] { "Thumb", "Index", "Middle", "Ring", "Little" }.SelectMany(f => new[] { $" {f} 1 Stretched", $" {f} Spread", $" {f} 2 Stretched", $" {f} 3 Stretched" }).ToArray();
        // The engine's 95 muscle names, in its order.
        public static readonly string[] MuscleName =
            new[] { "Spine", "Chest", "UpperChest" }.SelectMany(p => new[] { p + " Front-Back", p + " Left-Right", p + " Twist Left-Right" })
            .Concat(new[] { "Neck", "Head" }.SelectMany(p => new[] { p + " Nod Down-Up", p + " Tilt Left-Right", p + " Turn Left-Right" }))
            .Concat(new[] { "Left Eye Down-Up", "Left Eye In-Out", "Right Eye Down-Up", "Right Eye In-Out", "Jaw Close", "Jaw Left-Right" })
            .Concat(new[] { Leg, Arm, Finger }.SelectMany(part => part.Select(m => "Left" + m).Concat(part.Select(m => "Right" + m)))).ToArray();
        public static int MuscleCount => MuscleName.Length;
    }

    // Reads and writes a pose as muscle values; the pose is only held, no bone is moved.
    public sealed class HumanPoseHandler : IDisposable
    {
        HumanPose held = new() { bodyRotation = Quaternion.identity, muscles = new float[HumanTrait.MuscleCount] };
        public HumanPoseHandler(Avatar avatar, Transform root) { }
        public void GetHumanPose(ref HumanPose humanPose)
        {
            humanPose.bodyPosition = held.bodyPosition; humanPose.bodyRotation = held.bodyRotation;
            humanPose.muscles = (float[])held.muscles.Clone();
        }
        public void SetHumanPose(ref HumanPose humanPose) =>
            held = new HumanPose { bodyPosition = humanPose.bodyPosition, bodyRotation = humanPose.bodyRotation, muscles = (float[])humanPose.muscles.Clone() };
        public void Dispose() { }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public struct PlayableOutput
    {
        internal Graph Owner; internal int Index;
        public void SetSourcePlayable<T>(T source) where T : struct { if (Owner != null) Owner.Sources[Index] = source; }
    }

    internal sealed class Graph
    {
        public string Name; public DirectorUpdateMode Mode; public bool Valid = true;
        public readonly List<object> Sources = new();
    }

    // A graph holds its outputs and playables; evaluating it poses nothing.
    public struct PlayableGraph
    {
        internal Graph Data;
        public static PlayableGraph Create(string name) => new() { Data = new Graph { Name = name } };
        public bool IsValid() => Data != null && Data.Valid;
        public void SetTimeUpdateMode(DirectorUpdateMode value) => Data.Mode = value;
        public void Evaluate(float deltaTime = 0f) { }
        public PlayableOutput GetOutput(int index) => index < Data.Sources.Count ? new PlayableOutput { Owner = Data, Index = index } : default;
        public void Destroy() { if (Data != null) Data.Valid = false; }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable
    {
        Graph owner; bool valid, paused, footIK; AnimationClip clip; double time;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new() { owner = graph.Data, valid = true, clip = clip, footIK = true };
        public bool IsValid() => valid && owner != null && owner.Valid;
        public void SetApplyFootIK(bool value) => footIK = value;
        public void Pause() => paused = true;
        public void SetTime(double value) => time = value;
        public void Destroy() => valid = false;
    }

    public struct AnimationPlayableOutput
    {
        PlayableOutput output; Animator target;
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            graph.Data.Sources.Add(null);
            return new AnimationPlayableOutput { output = new PlayableOutput { Owner = graph.Data, Index = graph.Data.Sources.Count - 1 }, target = target };
        }
        public void SetSourcePlayable<T>(T source) where T : struct => output.SetSourcePlayable(source);
    }
}
