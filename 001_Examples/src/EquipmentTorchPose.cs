/*
 * Drives a live humanoid's arms from a fixed torch idle clip. The constructor makes a hidden,
 * inert copy of the body model, plays the clip on the copy through a playable graph that only
 * advances when told to, and picks the copy's higher hand as the torch arm. Each live arm muscle
 * is then paired with the same-named muscle on that side. Evaluate advances the clip, copies the
 * paired muscle values onto the live pose, writes it back, and records how far the other muscles
 * and the root moved. Dispose frees the graph, both pose handlers and the copy, and the
 * constructor calls it on failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using forever.RuntimeSupport;

/// <summary>Memory-only, renderer-disabled clip source for a torch's actual hand bones.</summary>
public sealed class EquipmentTorchPose : IDisposable
{
    /// <summary>
    /// Live muscle values before copying, compared after writing to measure drift.
    /// </summary>
    private readonly float[] beforeMuscles = new float[HumanTrait.MuscleCount];
    /// <summary>
    /// Marks muscles set this frame so the drift check skips them.
    /// </summary>
    private readonly bool[] overwritten = new bool[HumanTrait.MuscleCount];
    /// <summary>
    /// Pairs of (live muscle index, donor muscle index) for the live right arm; the left list
    /// matches.
    /// </summary>
    private readonly List<ValueTuple<int, int>> right = new List<ValueTuple<int, int>>();
    private readonly List<ValueTuple<int, int>> left = new List<ValueTuple<int, int>>();
    private GameObject root;
    private Animator donor;
    private Animator liveAnimator;
    private HumanPoseHandler source, target;
    private HumanPose sourcePose, targetPose, observedPose;
    private PlayableGraph graph;
    private AnimationClipPlayable playable;
    /// <summary>
    /// Current clip time, kept in the range [0, length) by Evaluate.
    /// </summary>
    private float time, length;
    private int measuredFrames;
    /// <summary>
    /// Largest change among muscles that were not copied, and root movement, both from the latest
    /// Evaluate.
    /// </summary>
    private float untouchedError, rootError;
    public string Status { get; private set; } = "equipment_torch_pose_unavailable";
    /// <summary>
    /// True only after the constructor finishes setup; Dispose makes it false again.
    /// </summary>
    public bool Ready => source != null && target != null;
    public bool HasMeasurements => measuredFrames > 0;

    /// <summary>Bounded, non-identifying diagnostic evidence of the pose measurements.</summary>
    public string DiagnosticSnapshot => "clip=" + "Idle_Torch_Loop" +
        ";status=" + Status + ";frames=" + measuredFrames +
        ";untouchedMuscleMaxDelta=" + untouchedError.ToString("G6", CultureInfo.InvariantCulture) +
        ";rootPositionDelta=" + rootError.ToString("G6", CultureInfo.InvariantCulture);

    public EquipmentTorchPose(Animator live, string body)
    {
        // Without a human live animator or a cached body model it returns, leaving Status as
        // unavailable.
        if (live == null || !live.isHuman || !AssetCache.Memory.TryGetValue(CharacterBodyAssets.AssetPath(body), out var modelAsset)
            || !(modelAsset is GameObject model)) return;
        AnimationClip clip = FindClip();
        if (clip == null) { Status = "equipment_torch_clip_missing"; return; }
        try
        {
            // The root starts inactive, so the copy stays inactive while its components are
            // stripped.
            root = new GameObject("EquipmentTorchPose (visual donor)");
            root.SetActive(false);
            // Placed far below the world, clear of the scene.
            root.transform.position = new Vector3(0, -20000, 0);
            GameObject copy = UnityEngine.Object.Instantiate(model, root.transform, false);
            foreach (MonoBehaviour script in copy.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(script);
            foreach (Joint joint in copy.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(joint);
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
            foreach (Rigidbody rigidbody in copy.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rigidbody);
            foreach (Component component in copy.GetComponentsInChildren<Component>(true))
                if (component != null && component.GetType().FullName == "UnityEngine.Cloth") UnityEngine.Object.DestroyImmediate(component);
            foreach (AudioSource audio in copy.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(audio);
            foreach (AudioListener listener in copy.GetComponentsInChildren<AudioListener>(true)) UnityEngine.Object.DestroyImmediate(listener);
            foreach (Camera camera in copy.GetComponentsInChildren<Camera>(true)) UnityEngine.Object.DestroyImmediate(camera);
            foreach (Light light in copy.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(light);
            foreach (Animation legacy in copy.GetComponentsInChildren<Animation>(true)) UnityEngine.Object.DestroyImmediate(legacy);
            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (var particle in copy.GetComponentsInChildren<ParticleSystem>(true)) particle.gameObject.SetActive(false);
            // The first valid human animator becomes the donor; every copied animator loses its
            // controller, root motion and events, and only the donor stays enabled.
            foreach (Animator copiedAnimator in copy.GetComponentsInChildren<Animator>(true))
            {
                if (donor == null && copiedAnimator.avatar != null && copiedAnimator.avatar.isValid && copiedAnimator.isHuman) donor = copiedAnimator;
                copiedAnimator.runtimeAnimatorController = null;
                copiedAnimator.enabled = copiedAnimator == donor;
                copiedAnimator.applyRootMotion = false;
                copiedAnimator.fireEvents = false;
                copiedAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            // With no usable donor the setup is undone and Status stays unavailable.
            if (donor == null) { Dispose(); return; }
            // Activated only after stripping, so the donor animator can be evaluated.
            root.SetActive(true);
            source = new HumanPoseHandler(donor.avatar, donor.transform);
            target = new HumanPoseHandler(live.avatar, live.transform);
            liveAnimator = live;
            graph = PlayableGraph.Create("EquipmentTorchPose");
            // Manual mode means the clip moves only when this class calls graph.Evaluate.
            graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            playable = AnimationClipPlayable.Create(graph, clip);
            playable.SetApplyFootIK(false);
            // Paused so the clip time changes only through SetTime.
            playable.Pause();
            AnimationPlayableOutput output = AnimationPlayableOutput.Create(graph, "Torch donor", donor);
            output.SetSourcePlayable(playable);
            length = clip.length;
            playable.SetTime(0);
            // Puts the donor in the clip's first pose before the hand heights are compared.
            graph.Evaluate();
            /*
              Compare the observed bones: the hand that rises higher in the clip supplies the
              torch arm.
            */
            bool rightMain = HandHeight(true) >= HandHeight(false);
            // For each live arm muscle, Add looks up the same name on the torch side; with the
            // left hand chosen, "Right Arm Down-Up" pairs with "Left Arm Down-Up".
            for (int i = 0; i < HumanTrait.MuscleName.Length; i++)
            {
                string name = HumanTrait.MuscleName[i];
                if (!ArmMuscle(name)) continue;
                // Both live arms draw from the same donor side, so each enabled hand copies the
                // torch arm.
                if (name.StartsWith("Right", StringComparison.Ordinal)) Add(right, i, name, rightMain ? "Right" : "Left");
                if (name.StartsWith("Left", StringComparison.Ordinal)) Add(left, i, name, rightMain ? "Right" : "Left");
            }
            Status = rightMain ? "equipment_torch_pose_source_right" : "equipment_torch_pose_source_left";
        }
        catch (Exception error)
        {
            // Any failure frees what was built; only the exception type is logged.
            Dispose(); Status = "equipment_torch_pose_failed";
            Debug.LogError("[EquipmentTorchPose] " + error.GetType().Name);
        }
    }

    /// <summary>
    /// Plain substring test; "Arm" alone also matches forearm names.
    /// </summary>
    private static bool ArmMuscle(string name) => name.Contains("Shoulder") || name.Contains("Arm") || name.Contains("Forearm") || name.Contains("Hand");

    private static void Add(List<ValueTuple<int, int>> list, int targetIndex, string name, string sourceSide)
    {
        // Drops the side prefix, 5 letters for "Right" and otherwise 4, and adds the chosen side's
        // prefix; a name with no match adds no pair.
        int skip = name.StartsWith("Right", StringComparison.Ordinal) ? 5 : 4;
        int sourceIndex = Array.IndexOf(HumanTrait.MuscleName, sourceSide + name.Substring(skip));
        if (sourceIndex >= 0) list.Add(new ValueTuple<int,int>(targetIndex, sourceIndex));
    }

    /// <summary>
    /// Height is the forearm-to-hand vector projected on the donor's up axis; a missing bone gives
    /// negative infinity, and ties pick the right hand.
    /// </summary>
    private float HandHeight(bool rightHand)
    {
        var hand = donor.GetBoneTransform(rightHand ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
        var forearm = donor.GetBoneTransform(rightHand ? HumanBodyBones.RightLowerArm : HumanBodyBones.LeftLowerArm);
        return hand == null || forearm == null
            ? float.NegativeInfinity
            : Vector3.Dot(hand.position - forearm.position, donor.transform.up);
    }

    /// <summary>
    /// Reads the animation catalog from the in-memory asset cache and returns the first clip with
    /// the torch name from any cached controller; a catalog parse FormatException gives null.
    /// </summary>
    public static AnimationClip FindClip()
    {
        if (!AssetCache.Memory.TryGetValue("assets/thirdparty/quaternius/animationcatalog.json", out var json) || !(json is TextAsset asset)) return null;
        try
        {
            foreach (var library in AnimationPreviewCatalog.Parse(asset.text).Libraries)
            {
                if (!AssetCache.Memory.TryGetValue(library.Controller, out var stored) || !(stored is RuntimeAnimatorController controller)) continue;
                foreach (AnimationClip animationClip in controller.animationClips) if (animationClip != null && animationClip.name == "Idle_Torch_Loop") return animationClip;
            }
        }
        catch (FormatException) {}
        return null;
    }

    public void Evaluate(bool mainHand, bool offHand, float delta)
    {
        // Does nothing until setup succeeded, or when neither hand is requested.
        if (!Ready || (!mainHand && !offHand)) return;
        // Negative deltas count as zero; with length 2, time 1.9 and delta 0.3 the new time is
        // 0.2.
        time = length > 0 ? Mathf.Repeat(time + Mathf.Max(0, delta), length) : 0;
        playable.SetTime(time);
        graph.Evaluate();
        source.GetHumanPose(ref sourcePose); target.GetHumanPose(ref targetPose);
        // Snapshot taken before Copy writes any muscles.
        Array.Copy(targetPose.muscles, beforeMuscles, beforeMuscles.Length);
        Array.Clear(overwritten, 0, overwritten.Length);
        Vector3 rootBefore = liveAnimator.transform.position;
        if (mainHand) Copy(right);
        if (offHand) Copy(left);
        // Applies the combined pose to the live character's transforms.
        target.SetHumanPose(ref targetPose);
        /*
          Re-read the applied pose to measure drift in the muscles that were not copied.
        */
        target.GetHumanPose(ref observedPose);
        untouchedError = 0;
        // Keeps the largest absolute change among muscles this frame left alone.
        for (int i = 0; i < beforeMuscles.Length; i++) if (!overwritten[i]) untouchedError = Mathf.Max(untouchedError, Mathf.Abs(observedPose.muscles[i] - beforeMuscles[i]));
        // Distance the live root moved while the pose was applied.
        rootError = Vector3.Distance(rootBefore, liveAnimator.transform.position);
        measuredFrames++;
    }

    private void Copy(List<ValueTuple<int, int>> muscles)
    {
        foreach (ValueTuple<int, int> pair in muscles)
        {
            // Item1 indexes the live pose and Item2 the donor pose.
            targetPose.muscles[pair.Item1] = sourcePose.muscles[pair.Item2];
            overwritten[pair.Item1] = true;
        }
    }

    /// <summary>
    /// Each step checks validity or null, so a repeated call finds nothing left to free; Status is
    /// left as it is.
    /// </summary>
    public void Dispose()
    {
        if (graph.IsValid()) graph.Destroy();
        source?.Dispose(); target?.Dispose(); source = target = null;
        if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
        root = null;
        donor = liveAnimator = null;
    }
}
