using KinematicCharacterController.Examples;
using UnityEngine;
using forever.Networking.Equipment;
using forever.RuntimeSupport;

/// <summary>
/// Presentation-only bridge from a character's smoothed physical displacement
/// to Unity Animator parameters. It does not own input or movement.
/// A float Speed parameter is required; Posture, Grounded, VerticalSpeed,
/// Jump, Roll and Interact are used only when the controller exposes them.
/// Locally controlled bodies read their controller's motion; other bodies use
/// the snapshot supplied by the server.
/// </summary>
[DisallowMultipleComponent]
public sealed class CharacterAnimationDriver : MonoBehaviour
{
    private static readonly int SpeedId = Animator.StringToHash("Speed");
    private static readonly int PostureId = Animator.StringToHash("Posture");
    private static readonly int GroundedId = Animator.StringToHash("Grounded");
    private static readonly int VerticalSpeedId =
        Animator.StringToHash("VerticalSpeed");
    private static readonly int JumpId = Animator.StringToHash("Jump");
    private static readonly int RollId = Animator.StringToHash("Roll");
    private static readonly int InteractId = Animator.StringToHash("Interact");

    /// <summary>Larger horizontal speeds are teleports or pose snaps, not
    /// plausible movement; the driver ignores such frames.</summary>
    private const float MaxPlausibleSpeed = 30f;

    /// <summary>Exponential smoothing rate (per second) for the horizontal
    /// and vertical speeds.</summary>
    private const float SmoothingRate = 10f;

    private Animator animator;
    private Vector3 lastPosition;
    private float speed;
    private float verticalSpeed;
    private bool hasPosture;
    private bool hasGrounded;
    private bool hasVerticalSpeed;
    private bool hasJump;
    private bool hasRoll;
    private bool hasInteract;
    private bool controllerResolved;
    private ExampleCharacterController controller;
    private InputClient input;
    /// <summary>
    /// Both snapshots start as the one packed from 0. On the first applied frame, Jump fires only
    /// if the sequence differs from that snapshot's, and Roll fires only if the snapshot says
    /// rolling.
    /// </summary>
    private CharacterMotionSnapshot remoteMotion = CharacterMotionSnapshot.Unpack(0);
    private CharacterMotionSnapshot shownMotion = CharacterMotionSnapshot.Unpack(0);
    private CharacterWorkAction remoteWork;
    private float nextWorkGesture;

    /// <summary>Smoothed metres/second, for tests and debugging.</summary>
    public float Speed => speed;

    /// <summary>The last motion snapshot applied to the Animator.</summary>
    public CharacterMotionSnapshot Motion => shownMotion;

    /// <summary>True when the Animator exposes an integer Posture parameter.</summary>
    public bool AnimatesPosture => hasPosture;

    public static CharacterAnimationDriver AttachIfAnimated(GameObject body)
    {
        // Returns null when no child Animator has a float Speed parameter, so the driver is never
        // added to a body it cannot drive. An existing driver is reused.
        if (body == null || FindSpeedAnimator(body) == null) return null;
        var driver = body.GetComponent<CharacterAnimationDriver>();
        return driver != null ? driver : body.AddComponent<CharacterAnimationDriver>();
    }

    /// <summary>Applies a server-issued packed motion and work snapshot, used
    /// by bodies that have no enabled controller of their own.</summary>
    public void SetRemoteMotion(int packed)
    {
        // One packed int carries both the motion and the work action. Each is unpacked from the
        // same value.
        remoteMotion = CharacterMotionSnapshot.Unpack(packed);
        remoteWork = CharacterWorkAnimation.Unpack(packed);
    }

    /// <summary>Plays a confirmed workbench/crafting action. It is presentation
    /// only: the game state and recipe still arrive separately from the server.</summary>
    public void PlayInteract()
    {
        if (animator != null && hasInteract) animator.SetTrigger(InteractId);
    }

    /// <summary>Plays the Inventory trigger; logs an error when the controller
    /// does not have it.</summary>
    public void PlayInventory()
    {
        if (animator == null) return;
        // The trigger is checked against the controller's parameters first, so a missing trigger
        // is logged rather than set.
        int inventoryId = Animator.StringToHash("Inventory");
        foreach (AnimatorControllerParameter p in animator.parameters)
            if (p.nameHash == inventoryId && p.type == AnimatorControllerParameterType.Trigger)
            {
                animator.SetTrigger(inventoryId);
                return;
            }
        Debug.LogError("[CharacterAnimationDriver] Required inventory animation trigger is missing.");
    }

    /// <summary>Plays the one-shot trigger for the tool chosen by the caller:
    /// Chop for the axe, Mine for anything else.</summary>
    public void PlayToolAction(string itemKey)
    {
        if (animator == null) return;
        // Only the exact, case-sensitive key "Axe" selects Chop. Every other key, null included,
        // selects Mine.
        int actionId = Animator.StringToHash(itemKey == "Axe"
            ? "Chop"
            : "Mine");
        foreach (AnimatorControllerParameter parameter in animator.parameters)
            if (parameter.nameHash == actionId && parameter.type == AnimatorControllerParameterType.Trigger)
            {
                animator.SetTrigger(actionId);
                return;
            }
        Debug.LogError("[CharacterAnimationDriver] Required tool animation trigger is missing: " + itemKey);
    }

    /// <summary>Finds the first child Animator whose controller exposes a
    /// float Speed parameter.</summary>
    private static Animator FindSpeedAnimator(GameObject body)
    {
        foreach (Animator candidate in body.GetComponentsInChildren<Animator>(true))
        {
            // Animators without a controller have no parameters to match. Inactive children are
            // searched too.
            if (candidate.runtimeAnimatorController == null) continue;
            foreach (AnimatorControllerParameter parameter in candidate.parameters)
                if (parameter.nameHash == SpeedId && parameter.type == AnimatorControllerParameterType.Float)
                    return candidate;
        }
        return null;
    }

    private void Awake()
    {
        animator = FindSpeedAnimator(gameObject);
        // The animator stays null until the deferred destroy, so LateUpdate's null check keeps
        // this component inert.
        if (animator == null) { Destroy(this); return; }
        // Position comes from the CharacterController/server controller, never
        // from a clip's own root motion.
        animator.applyRootMotion = false;
        foreach (AnimatorControllerParameter parameter in animator.parameters)
        {
            // A parameter with the right name but the wrong type leaves its flag false, so it is
            // never written.
            if (parameter.nameHash == PostureId) hasPosture = parameter.type == AnimatorControllerParameterType.Int;
            else if (parameter.nameHash == GroundedId) hasGrounded = parameter.type == AnimatorControllerParameterType.Bool;
            else if (parameter.nameHash == VerticalSpeedId) hasVerticalSpeed = parameter.type == AnimatorControllerParameterType.Float;
            else if (parameter.nameHash == JumpId) hasJump = parameter.type == AnimatorControllerParameterType.Trigger;
            else if (parameter.nameHash == RollId) hasRoll = parameter.type == AnimatorControllerParameterType.Trigger;
            else if (parameter.nameHash == InteractId) hasInteract = parameter.type == AnimatorControllerParameterType.Trigger;
        }
        // Speed is measured from the actual world position, so the animation
        // follows whatever actually moves the body.
        lastPosition = transform.position;
    }

    private void LateUpdate()
    {
        // The position is recorded before the early returns. Paused frames and teleport frames
        // therefore do not carry over into the next frame's displacement.
        Vector3 current = transform.position;
        Vector3 displacement = current - lastPosition;
        lastPosition = current;

        float delta = Time.deltaTime;
        if (delta <= 0f || animator == null) return;

        // This resolves only once. A controller or InputClient added to a parent afterwards is
        // never picked up.
        ResolveController();
        Vector3 up = transform.up;
        // Displacement is split along the body's own up axis, so falling alone never drives Speed.
        // For example, (0.1, -0.2, 0) over 0.02 s with up = y gives a horizontal speed of 5 m/s
        // and a vertical speed of -10 m/s.
        float vertical = Vector3.Dot(displacement, up);
        float instantaneous = (displacement - up * vertical).magnitude / delta;

        // A teleport or body replacement can snap the position. Ignore that
        // one discontinuity, then let the normal smoothing re-engage once
        // movement is plausible again.
        if (instantaneous > MaxPlausibleSpeed) return;

        // Low-pass filter: decouples animation cadence from uneven position
        // updates, so steps keep a steady rhythm.
        speed = Mathf.Lerp(speed, instantaneous,
                           1f - Mathf.Exp(-SmoothingRate * delta));
        // Settle exponential tail-off exactly at rest so an idle character
        // doesn't march in place forever.
        if (speed < 0.02f && instantaneous < 0.02f) speed = 0f;
        // The blend factor 1 - exp(-10·dt) keeps smoothing independent of frame rate. At dt = 1/60
        // it is about 0.154 per frame.
        verticalSpeed = Mathf.Lerp(verticalSpeed, vertical / delta,
                                   1f - Mathf.Exp(-SmoothingRate * delta));

        // On a skipped teleport frame this is not reached, and the Animator keeps the previous
        // Speed.
        animator.SetFloat(SpeedId, speed);
        // An enabled local controller supplies motion. Otherwise the last server snapshot is used.
        ApplyMotion(controller != null && controller.enabled
            ? controller.MotionSnapshot
            : remoteMotion);

        // The work action comes from input only when an InputClient and an enabled controller both
        // exist.
        CharacterWorkAction activeWork = input != null && controller != null && controller.enabled
            ? input.AuthoritativeWorkAction
            : remoteWork;
        if (activeWork != CharacterWorkAction.None && shownMotion.Grounded && !shownMotion.Rolling
            && shownMotion.Posture == CharacterPosture.Standing && speed <= 0.3f)
        {
            if (hasInteract && Time.unscaledTime >= nextWorkGesture)
            {
                // The gesture repeats every 1.5 s of unscaled time, so time-scale changes do not
                // alter its cadence.
                animator.SetTrigger(InteractId);
                nextWorkGesture = Time.unscaledTime + 1.5f;
            }
        }
        else nextWorkGesture = 0f;

        // While the local controller rolls, scrub the Roll state to the
        // controller's remaining roll and recovery time so the clip ends when
        // the gameplay roll does.
        if (controller != null && controller.enabled && controller.Rolling)
        {
            // Only layer 0 is scrubbed, and only while it is in the state named Roll.
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            if (state.IsName("Roll"))
            {
                float duration = controller.RollDuration + controller.RollRecoveryDuration;
                // Progress is measured over roll plus recovery. For example, 0.6 + 0.4 = 1.0 s
                // with 0.25 s remaining gives 0.75.
                float normalized = Mathf.Clamp01(1f - controller.RollRemaining / duration);
                // Replaying at a normalized time each frame overrides the clip's own playback
                // speed.
                animator.Play(state.fullPathHash, 0, normalized);
            }
        }
    }

    private void ResolveController()
    {
        if (controllerResolved) return;
        controllerResolved = true;
        // Local possession uses the example controller in the parent rig.
        // Remote bodies keep that script disabled; their server snapshot
        // supplies the same motion parameters.
        controller = GetComponentInParent<ExampleCharacterController>();
        input = GetComponentInParent<InputClient>();
        // An animated posture replaces the controller's crouch mesh scaling.
        if (controller != null && hasPosture) controller.ScaleMeshWhenCrouched = false;
    }

    private void ApplyMotion(CharacterMotionSnapshot motion)
    {
        // The cast Posture value must match the integers the Animator controller uses.
        if (hasPosture) animator.SetInteger(PostureId, (int)motion.Posture);
        if (hasGrounded) animator.SetBool(GroundedId, motion.Grounded);
        if (hasVerticalSpeed) animator.SetFloat(VerticalSpeedId, verticalSpeed);
        // A jump trigger fires whenever the jump sequence changes.
        if (hasJump && motion.JumpSequence != shownMotion.JumpSequence) animator.SetTrigger(JumpId);
        // Roll fires only on the transition into rolling, not on every rolling frame.
        if (hasRoll && motion.Rolling && !shownMotion.Rolling) animator.SetTrigger(RollId);
        // This is stored after the comparisons, so edges are detected against the previously
        // applied snapshot.
        shownMotion = motion;
    }
}
