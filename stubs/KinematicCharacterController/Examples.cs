// Stand-in for the package's example scripts the project uses beside its own ExampleCharacterController:
// the types ExampleCharacterController.cs declared (which the project replaced with its own file without them),
// ExampleCharacterCamera (an orbit camera with the project's origin shift and delayed follow), ExamplePlayer and
// Teleporter. As in the package, the nearest collider between the followed point and the camera (triggers and the ignored
// colliders aside) pulls the camera in; a ray stands in for the package's sphere cast, the sphere's radius kept clear.
using System.Collections.Generic;
using UnityEngine;

namespace KinematicCharacterController.Examples
{
    public enum OrientationMethod { TowardsCamera, TowardsMovement }

    public enum BonusOrientationMethod { None, TowardsGravity, TowardsGroundSlopeAndGravity }

    public struct AICharacterInputs
    {
        public Vector3 MoveVector;
        public Vector3 LookVector;
    }

    public class ExampleCharacterCamera : MonoBehaviour
    {
        public Camera Camera;
        public float DefaultDistance = 6f, MinDistance = 0f, MaxDistance = 10f, DistanceMovementSpeed = 5f, DistanceMovementSharpness = 10f;
        public float DefaultVerticalAngle = 20f, MinVerticalAngle = -90f, MaxVerticalAngle = 90f, RotationSpeed = 1f;
        public bool RotateWithPhysicsMover;
        public float ObstructionCheckRadius = 0.2f, ObstructionSharpness = 10000f;
        public LayerMask ObstructionLayers = -1;
        public List<Collider> IgnoredColliders = new();
        // Delayed follow: the followed point holds while the target stays within FollowDeadzone, and after the
        // target has been outside it for FollowDelay seconds it closes in with time constant FollowSmoothTime.
        // The followed up direction does the same with RotationDelay and RotationSmoothTime.
        public bool DelayedThirdPersonFollow;
        public float FollowDeadzone, FollowDelay, FollowSmoothTime, RotationDelay, RotationSmoothTime;

        public Transform Transform { get; private set; }
        public Transform FollowTransform { get; private set; }
        public Vector3 PlanarDirection { get; set; }
        public float TargetDistance { get; set; }

        Vector3 followPosition, followUp = Vector3.up;
        float currentDistance, verticalAngle, followLag, upLag;

        void Awake()
        {
            Transform = transform;
            currentDistance = TargetDistance = DefaultDistance;
            verticalAngle = 0f;
            PlanarDirection = Vector3.forward;
        }

        public void SetFollowTransform(Transform t)
        {
            FollowTransform = t;
            PlanarDirection = t.forward;
            ResetDelayedFollow();
        }

        public void ResetDelayedFollow()
        {
            if (FollowTransform == null) return;
            followPosition = FollowTransform.position;
            followUp = FollowTransform.up;
            followLag = upLag = 0f;
        }

        public void ShiftOrigin(Vector3 delta)
        {
            followPosition -= delta;
            transform.position -= delta;
        }

        static float Approach(float deltaTime, float smoothTime) => smoothTime <= 0f ? 1f : 1f - Mathf.Exp(-deltaTime / smoothTime);

        public void UpdateWithInput(float deltaTime, float zoomInput, Vector3 rotationInput)
        {
            if (FollowTransform == null) return;
            Vector3 target = FollowTransform.position, targetUp = FollowTransform.up;
            if (!DelayedThirdPersonFollow) { followPosition = target; followUp = targetUp; }
            else
            {
                followLag = (followPosition - target).magnitude > FollowDeadzone ? followLag + deltaTime : 0f;
                if (followLag >= FollowDelay) followPosition = Vector3.Lerp(followPosition, target, Approach(deltaTime, FollowSmoothTime));
                upLag = Vector3.Angle(followUp, targetUp) > 0.01f ? upLag + deltaTime : 0f;
                if (upLag >= RotationDelay) followUp = Vector3.Slerp(followUp, targetUp, Approach(deltaTime, RotationSmoothTime)).normalized;
            }

            Vector3 planar = Quaternion.AngleAxis(rotationInput.x * RotationSpeed, followUp) * PlanarDirection;
            planar = Vector3.Cross(followUp, Vector3.Cross(planar, followUp));
            if (planar.sqrMagnitude > 1e-8f) PlanarDirection = planar.normalized;
            verticalAngle = Mathf.Clamp(verticalAngle - rotationInput.y * RotationSpeed, MinVerticalAngle, MaxVerticalAngle);
            Quaternion rotation = Quaternion.LookRotation(PlanarDirection, followUp) * Quaternion.Euler(verticalAngle, 0f, 0f);

            if (zoomInput != 0f) TargetDistance += zoomInput * DistanceMovementSpeed;
            TargetDistance = Mathf.Clamp(TargetDistance, MinDistance, MaxDistance);
            float obstructed = float.PositiveInfinity;
            foreach (RaycastHit hit in Physics.RaycastAll(followPosition, rotation * Vector3.back, TargetDistance + ObstructionCheckRadius, ObstructionLayers.value, QueryTriggerInteraction.Ignore))
                if (!IgnoredColliders.Contains(hit.collider)) obstructed = Mathf.Min(obstructed, Mathf.Max(0f, hit.distance - ObstructionCheckRadius));
            currentDistance = obstructed < float.PositiveInfinity
                ? Mathf.Lerp(currentDistance, obstructed, 1f - Mathf.Exp(-ObstructionSharpness * deltaTime))
                : Mathf.Lerp(currentDistance, TargetDistance, 1f - Mathf.Exp(-DistanceMovementSharpness * deltaTime));

            Transform.SetPositionAndRotation(followPosition - rotation * Vector3.forward * currentDistance, rotation);
        }
    }

    // The project drives its character and camera from its own input code (ExternalInput), so the player
    // script only holds the references.
    public class ExamplePlayer : MonoBehaviour
    {
        public MonoBehaviour Character;
        public ExampleCharacterCamera CharacterCamera;
        public bool ExternalInput;
    }

    public class Teleporter : MonoBehaviour { }
}
