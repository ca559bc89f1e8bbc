// Stand-in for the KinematicCharacterController package's motor: KinematicCharacterMotor, the controller
// interface it calls back (ICharacterController) and its state and grounding reports. The Unity stand-in answers
// ray and box queries from the scenes' colliders, but the motor sweeps and overlaps its capsule against none, so
// the ground probe finds no ground and a move is the velocity integrated over the step.
using UnityEngine;

namespace KinematicCharacterController
{
    public interface ICharacterController
    {
        void UpdateRotation(ref Quaternion currentRotation, float deltaTime);
        void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime);
        void BeforeCharacterUpdate(float deltaTime);
        void PostGroundingUpdate(float deltaTime);
        void AfterCharacterUpdate(float deltaTime);
        bool IsColliderValidForCollisions(Collider coll);
        void OnGroundHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport);
        void OnMovementHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport);
        void ProcessHitStabilityReport(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, Vector3 atCharacterPosition, Quaternion atCharacterRotation, ref HitStabilityReport hitStabilityReport);
        void OnDiscreteCollisionDetected(Collider hitCollider);
    }

    public struct HitStabilityReport { }

    public struct CharacterTransientGroundingReport
    {
        public bool FoundAnyGround, IsStableOnGround;
        public Vector3 GroundNormal, InnerGroundNormal, OuterGroundNormal;
    }

    public struct CharacterGroundingReport
    {
        public bool FoundAnyGround, IsStableOnGround;
        public Vector3 GroundNormal;
        public void CopyFrom(CharacterTransientGroundingReport report)
        {
            FoundAnyGround = report.FoundAnyGround;
            IsStableOnGround = report.IsStableOnGround;
            GroundNormal = report.GroundNormal;
        }
    }

    public struct KinematicCharacterMotorState
    {
        public Vector3 Position, BaseVelocity;
        public Quaternion Rotation;
        public bool LastMovementIterationFoundAnyGround;
        public CharacterTransientGroundingReport GroundingStatus;
    }

    [RequireComponent(typeof(CapsuleCollider))]
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        public CharacterGroundingReport GroundingStatus, LastGroundingStatus;
        public Vector3 BaseVelocity;
        public LayerMask CollidableLayers = -1;
        public ICharacterController CharacterController;
        internal Vector3 InitialTickPosition;
        internal Quaternion InitialTickRotation = Quaternion.identity;
        bool solveGrounding = true;
        float ungroundTime;

        public Transform Transform => transform;
        public Vector3 TransientPosition { get; private set; }
        public Quaternion TransientRotation { get; private set; } = Quaternion.identity;
        public Vector3 CharacterUp => TransientRotation * Vector3.up;
        public Vector3 CharacterForward => TransientRotation * Vector3.forward;
        // Physics hits nothing here, so the motor never stands on a moving body.
        public Rigidbody AttachedRigidbody => null;

        void Awake()
        {
            Capsule = GetComponent<CapsuleCollider>();
            SetPositionAndRotation(transform.position, transform.rotation);
        }

        void OnEnable()
        {
            KinematicCharacterSystem.EnsureCreation();
            KinematicCharacterSystem.CharacterMotors.Add(this);
        }

        void OnDisable() => KinematicCharacterSystem.CharacterMotors.Remove(this);

        public void SetCapsuleDimensions(float radius, float height, float yOffset)
        {
            // As in the package: a capsule is kept a little taller than its diameter.
            Capsule.radius = radius;
            Capsule.height = Mathf.Max(height, radius * 2f + 0.01f);
            Capsule.center = new Vector3(0f, yOffset, 0f);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool bypassInterpolation = true)
        {
            if (bypassInterpolation) { InitialTickPosition = position; InitialTickRotation = rotation; }
            transform.SetPositionAndRotation(position, rotation);
            TransientPosition = position;
            TransientRotation = rotation;
        }

        public void SetTransientPosition(Vector3 newPosition) => TransientPosition = newPosition;

        public void ApplyState(KinematicCharacterMotorState state, bool bypassInterpolation = true)
        {
            SetPositionAndRotation(state.Position, state.Rotation, bypassInterpolation);
            BaseVelocity = state.BaseVelocity;
            GroundingStatus.CopyFrom(state.GroundingStatus);
        }

        // Moves the motor's poses with the scene when the floating origin shifts by delta.
        public void ShiftOrigin(Vector3 delta)
        {
            TransientPosition -= delta;
            InitialTickPosition -= delta;
            transform.position -= delta;
        }

        public void SetGroundSolvingActivation(bool stabilitySolvingActive) => solveGrounding = stabilitySolvingActive;

        public void ForceUnground(float time = 0.1f) => ungroundTime = time;

        // The capsule is checked against no collider, so none overlaps it.
        public int CharacterOverlap(Vector3 position, Quaternion rotation, Collider[] overlappedColliders, LayerMask layers, QueryTriggerInteraction triggerInteraction, float inflate = 0f) => 0;

        public Vector3 GetDirectionTangentToSurface(Vector3 direction, Vector3 surfaceNormal) =>
            Vector3.Cross(surfaceNormal, Vector3.Cross(direction, CharacterUp)).normalized;

        // The package's update order: BeforeCharacterUpdate, ground probing, PostGroundingUpdate (phase 1),
        // then UpdateRotation, UpdateVelocity, the move and AfterCharacterUpdate (phase 2).
        internal void UpdatePhase1(float deltaTime)
        {
            CharacterController.BeforeCharacterUpdate(deltaTime);
            TransientPosition = transform.position;
            TransientRotation = transform.rotation;
            LastGroundingStatus = GroundingStatus;
            GroundingStatus = new CharacterGroundingReport { GroundNormal = CharacterUp };
            // A forced unground lifts off as the package does; otherwise the probe finds nothing.
            if (solveGrounding && ungroundTime > 0f) TransientPosition += CharacterUp * 0.0075f;
            if (ungroundTime > 0f) ungroundTime -= deltaTime;
            if (solveGrounding) CharacterController.PostGroundingUpdate(deltaTime);
        }

        internal void UpdatePhase2(float deltaTime)
        {
            Quaternion rotation = TransientRotation;
            CharacterController.UpdateRotation(ref rotation, deltaTime);
            TransientRotation = rotation;
            CharacterController.UpdateVelocity(ref BaseVelocity, deltaTime);
            if (BaseVelocity.magnitude < 0.01f) BaseVelocity = Vector3.zero;
            TransientPosition += BaseVelocity * deltaTime;
            CharacterController.AfterCharacterUpdate(deltaTime);
        }
    }
}
