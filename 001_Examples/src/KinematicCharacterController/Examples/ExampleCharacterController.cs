/*
 * Drives a kinematic character motor as its controller: per-frame inputs become move and look
 * intents, a posture (stand, crouch, prone), rolls, jump requests and flying or swimming modes,
 * which the motor then reads back through its rotation and velocity callbacks. Private fields
 * carry the intent from SetInputs into UpdateRotation, UpdateVelocity and AfterCharacterUpdate,
 * which the motor calls in that cycle. Posture changes resize the motor capsule about a footpoint
 * captured once from the stand capsule, and a shape ShapeRank ranks higher is only kept if the
 * enlarged capsule overlaps nothing. PresentMovement and RestoreMotionState instead impose a
 * networked movement state on the motor and posture fields, and ApplyMovementTuning overwrites the
 * tuning fields from JSON.
 */
using KinematicCharacterController;
using System.Collections.Generic;
using UnityEngine;

namespace KinematicCharacterController.Examples
{
    /// <summary>
    /// Only one state exists, so every switch over it below takes the Default case or nothing.
    /// </summary>
    public enum CharacterState
    {
        Default,
    }

    /// <summary>
    /// Motion is split by mode: Flying and Swimming take their own branches in SetInputs and
    /// UpdateVelocity, and all other movement goes through the Default state case.
    /// </summary>
    public class ExampleCharacterController : MonoBehaviour, ICharacterController
    {
        /// <summary>
        /// Must be assigned before use; Start registers this component as the motor's controller,
        /// and nearly every method reads or writes it.
        /// </summary>
        public KinematicCharacterMotor Motor;

        [Header("Stable Movement")]
        public float MaxStableMoveSpeed = 10f;
        public float StableMovementSharpness = 15f;
        public float OrientationSharpness = 10f;
        /// <summary>
        /// Read in SetInputs: TowardsCamera faces the planar camera direction, TowardsMovement
        /// faces the move input, and zero input then leaves the rotation unchanged.
        /// </summary>
        public OrientationMethod OrientationMethod = OrientationMethod.TowardsCamera;

        [Header("Air Movement")]
        public float MaxAirMoveSpeed = 15f;
        public float AirAccelerationSpeed = 15f;
        /// <summary>
        /// Applied only in the air as velocity *= 1 / (1 + Drag * deltaTime); with 0.1 and a 0.02 s
        /// step each frame keeps about 0.998 of the speed.
        /// </summary>
        public float Drag = 0.1f;

        [Header("Jumping")]
        public bool AllowJumpingWhenSliding = false;
        public float JumpUpSpeed = 10f;
        /// <summary>
        /// Added at take-off as move input times this value, so half stick gives half the forward
        /// boost.
        /// </summary>
        public float JumpScalableForwardSpeed = 10f;
        /// <summary>
        /// A jump request older than this is dropped in AfterCharacterUpdate; at 0 a request
        /// survives only the one motor update after the input.
        /// </summary>
        public float JumpPreGroundingGraceTime = 0f;
        /// <summary>
        /// A jump is still accepted this long after the character last stood on jumpable ground.
        /// </summary>
        public float JumpPostGroundingGraceTime = 0f;

        [Header("Misc")]
        public List<Collider> IgnoredColliders = new List<Collider>();
        public BonusOrientationMethod BonusOrientationMethod = BonusOrientationMethod.None;
        public float BonusOrientationSharpness = 10f;
        /// <summary>
        /// Besides pulling airborne characters, its opposite is the vertical axis for flying and
        /// swimming input and for swim buoyancy.
        /// </summary>
        public Vector3 Gravity = new Vector3(0f, -30f, 0f);
        public Transform MeshRoot;
        public Transform CameraFollowPoint;
        /// <summary>
        /// ApplyShape never lets the crouch capsule exceed the stand height or drop below the
        /// capsule diameter.
        /// </summary>
        public float CrouchedCapsuleHeight = 1f;
        [Tooltip("Share of MaxStableMoveSpeed while crouching (sneaking is slow).")]
        public float CrouchedSpeedFactor = 0.35f;
        [Tooltip("Server-given multiplier for ground and air speed (sim speed, capped); identical on client and server.")]
        public float MoveSpeedFactor = 1f;

        [Header("Posture, Roll and Swimming")]
        [Tooltip("Squash the mesh while crouching/prone (bodies without posture animations); animated bodies turn this off.")]
        public bool ScaleMeshWhenCrouched = true;
        /// <summary>
        /// Clamped in ApplyShape to the stand height and to at least twice the prone radius, which
        /// is itself at most 0.35.
        /// </summary>
        public float ProneCapsuleHeight = 0.7f;
        [Tooltip("Share of MaxStableMoveSpeed while crawling.")]
        public float ProneSpeedFactor = 0.15f;
        public float RollSpeed = 7f;
        /// <summary>
        /// A roll lasts RollDuration plus RollRecoveryDuration; RollPropelling decides from the
        /// remaining time and the recovery length whether RollSpeed is still applied.
        /// </summary>
        public float RollDuration = 0.6f;
        public float RollRecoveryDuration = 0.45f;
        /// <summary>
        /// Scales gravity in every airborne update, not only after a jump.
        /// </summary>
        public float JumpGravityFactor = 1f;
        [Tooltip("Pause after a roll before the next one (seconds).")]
        public float RollCooldown = 1f;
        public float SwimSpeed = 2.5f;
        [Tooltip("Low values make swimming sluggish (gliding like flying, but slow to react).")]
        public float SwimSharpness = 1.5f;

        public CharacterState CurrentCharacterState { get; private set; }

        /// <summary>
        /// Shows a networked movement state instead of simulating: sets velocity, flying, posture
        /// and roll timers, then places the motor at the reported footpoint with a grounding report
        /// built from that state.
        /// </summary>
        public void PresentMovement(in forever.Movement.MovementState state, Quaternion rotation, bool snap)
        {
            // Jump detection (independent of the model's own sim): leaving stable ground with
            // upward velocity — drives the animation's jump state on both sides.
            if (Motor.GroundingStatus.IsStableOnGround && !state.Grounded && forever.Terrain.Vec3d.Dot(state.Velocity, state.Position.Normalized()) > 1.0)
                JumpSequence++;

            Motor.BaseVelocity = new Vector3((float)state.Velocity.X, (float)state.Velocity.Y, (float)state.Velocity.Z);
            SetFlying(state.Posture == forever.RuntimeSupport.CharacterPosture.Flying);
            // Swimming travels as a separate flag in the packed posture, so a swimming state is
            // packed as Standing for both the ground shape and the desired posture.
            forever.RuntimeSupport.CharacterPosture networkGround = state.Posture == forever.RuntimeSupport.CharacterPosture.Swimming ? forever.RuntimeSupport.CharacterPosture.Standing : state.Posture;
            forever.RuntimeSupport.CharacterPosture networkDesired = state.Posture == forever.RuntimeSupport.CharacterPosture.Swimming ? forever.RuntimeSupport.CharacterPosture.Standing : state.Posture;
            var motion = state;
            // Crouch is treated as held exactly when the networked posture is Crouching.
            RestoreMotionState(forever.RuntimeSupport.CharacterReplayPosture.Pack(networkGround, networkDesired, motion.Swimming), state.RollRemaining, state.RollCooldown, state.Posture == forever.RuntimeSupport.CharacterPosture.Crouching);

            // Lift the mover's own base off the ground so the (possibly longer) character capsule rests on it
            // instead of sinking into it. Pose only — the sim state stays the footpoint in true metres.
            forever.Terrain.Vec3d up = state.Position.Normalized();
            Vector3 upLocal = new Vector3((float)up.X, (float)up.Y, (float)up.Z);
            // The capsule bottom sits at center.y - height/2 from the pivot, so the pivot is
            // offset against it; with center.y 0.5 and height 2 the bottom is -0.5 and the pivot
            // lands 0.5 above the footpoint.
            var entityState = new KinematicCharacterMotorState
            {
                Position = forever.Terrain.Unity.FloatingOrigin.ToLocal(state.Position) - upLocal * (Motor.Capsule.center.y - Motor.Capsule.height * 0.5f),
                Rotation = rotation,
                BaseVelocity = Motor.BaseVelocity,
                GroundingStatus = new CharacterTransientGroundingReport
                {
                    FoundAnyGround = state.Grounded,
                    IsStableOnGround = state.Grounded,
                    GroundNormal = upLocal,
                    InnerGroundNormal = upLocal,
                    OuterGroundNormal = upLocal,
                },
                LastMovementIterationFoundAnyGround = state.Grounded,
            };
            // snap is passed straight to the motor's ApplyState.
            Motor.ApplyState(entityState, snap);
        }

        public bool Flying { get; private set; }
        public bool Swimming { get; private set; }
        /// <summary>
        /// True during the whole roll, recovery included, until the countdown reaches zero.
        /// </summary>
        public bool Rolling { get => _rollRemaining > 0f; }

        /// <summary>
        /// Reported posture by priority: Flying, then Swimming, then Standing during a roll,
        /// otherwise the current capsule shape.
        /// </summary>
        public forever.RuntimeSupport.CharacterPosture Posture =>
            Flying ? forever.RuntimeSupport.CharacterPosture.Flying : Swimming ? forever.RuntimeSupport.CharacterPosture.Swimming : Rolling ? forever.RuntimeSupport.CharacterPosture.Standing : _shape;

        /// <summary>
        /// Bundles what an observer needs to animate the character, including the jump counter.
        /// </summary>
        public forever.RuntimeSupport.CharacterMotionSnapshot MotionSnapshot => new forever.RuntimeSupport.CharacterMotionSnapshot(Posture, Motor.GroundingStatus.IsStableOnGround, Rolling, JumpSequence);

        /// <summary>
        /// Packs the current shape, desired posture and swimming flag; RestoreMotionState unpacks
        /// the same layout.
        /// </summary>
        public int ReplayPosture { get => forever.RuntimeSupport.CharacterReplayPosture.Pack(_shape, _desired, Swimming); }

        public float RollRemaining { get => _rollRemaining; }

        public float RollCooldownRemaining { get => _rollCooldown; }

        public bool CrouchHeld { get => _crouchHeld; }

        /// <summary>
        /// Three values come from the JSON "Controller" object by direct JToken casts, the rest
        /// from MotionTuning.Read's lookup; new capsule heights only take effect at the next
        /// ApplyShape call.
        /// </summary>
        public void ApplyMovementTuning(string json)
        {
            var values = forever.RuntimeSupport.MotionTuning.Read(json);
            Newtonsoft.Json.Linq.JToken tuning = Newtonsoft.Json.Linq.JObject.Parse(json)["Controller"];
            MaxStableMoveSpeed = (float)tuning["MaxStableMoveSpeed"]; JumpUpSpeed = (float)tuning["JumpUpSpeed"]; OrientationSharpness = (float)tuning["OrientationSharpness"];
            RollSpeed = values["RollSpeed"]; RollDuration = values["RollDuration"];
            RollRecoveryDuration = values["RollRecoveryDuration"]; RollCooldown = values["RollCooldown"];
            ProneCapsuleHeight = values["ProneCapsuleHeight"]; ProneSpeedFactor = values["ProneSpeedFactor"];
            SwimSpeed = values["SwimSpeed"];
            SwimSharpness = values["SwimSharpness"];
            StableMovementSharpness = values["StableMovementSharpness"]; MaxAirMoveSpeed = values["MaxAirMoveSpeed"];
            AirAccelerationSpeed = values["AirAccelerationSpeed"]; Drag = values["Drag"];
            // Stored as a number, so any non-zero value enables jumping from unstable ground.
            AllowJumpingWhenSliding = values["AllowJumpingWhenSliding"] != 0;
            JumpScalableForwardSpeed = values["JumpScaleableForwardSpeed"];
            JumpPreGroundingGraceTime = values["JumpPreGroundingGraceTime"]; JumpPostGroundingGraceTime = values["JumpPostGroundingGraceTime"];
            JumpGravityFactor = values["JumpGravityFactor"]; CrouchedCapsuleHeight = values["CrouchedCapsuleHeight"];
        }

        /// <summary>
        /// Terrain used for all water depth and speed queries.
        /// </summary>
        private forever.Terrain.PlanetTerrain CurrentTerrain { get => MapManager.Terrain; }

        /// <summary>Restores expected posture state on snapshots.</summary>
        public void RestoreMotionState(int replayPosture, float rollRemaining, float rollCooldown, bool crouchHeld)
        {
            // Unpacks into the ground shape, desired posture and swimming flag, then overwrites
            // posture state without running the input rules.
            forever.RuntimeSupport.CharacterReplayPosture.Unpack(replayPosture, out var networkGround, out var desired, out var swimming);
            _desired = desired; _crouchHeld = crouchHeld;
            // Negative timers are clamped to zero so Rolling cannot be true with a negative
            // remainder.
            _rollRemaining = Mathf.Max(0f, rollRemaining); _rollCooldown = Mathf.Max(0f, rollCooldown);
            // A restored roll re-derives its heading from the planar base velocity when moving
            // faster than 0.1 (squared 0.01); otherwise the previous heading is kept.
            if (Rolling && Motor.BaseVelocity.sqrMagnitude > 0.01f) _rollDirection = Vector3.ProjectOnPlane(Motor.BaseVelocity, Motor.CharacterUp).normalized;
            // Flying overrides swimming, matching UpdateSwimming, which never starts swimming
            // while flying.
            swimming &= !Flying;
            if (Swimming != swimming)
            {
                // Swimming turns the motor's ground solving off; entering water also ungrounds so
                // the motor does not re-snap to the bottom.
                Swimming = swimming; Motor.SetGroundSolvingActivation(!swimming);
                if (swimming) Motor.ForceUnground(0.1f);
            }
            // Applied directly through ApplyShape, without the overlap test TryShape performs.
            if (networkGround != _shape) ApplyShape(networkGround);
        }

        /// <summary>
        /// Returns at once if the mode is unchanged; otherwise it clears velocity, queued input,
        /// additive velocity, jump state, crouch hold and roll, and resets the desired posture to
        /// Standing.
        /// </summary>
        public void SetFlying(bool flying)
        {
            if (Flying == flying) return;
            Flying = flying;
            Motor.SetGroundSolvingActivation(!flying);
            Motor.BaseVelocity = Vector3.zero;
            _moveInputVector = _internalVelocityAdd = Vector3.zero;
            _jumpRequested = _jumpConsumed = _crouchHeld = false;
            _desired = forever.RuntimeSupport.CharacterPosture.Standing; _rollRemaining = 0f; Swimming = false;
            // Infinite timers put both jump grace windows out of reach until the character is
            // grounded again.
            _timeSinceJumpRequested = float.PositiveInfinity; _timeSinceLastAbleToJump = float.PositiveInfinity;
            if (flying) Motor.ForceUnground(0.1f); // fall away from the terrain when taking off
        }

        /// <summary>
        /// Advanced once per simulated jump in UpdateVelocity and per detected take-off in
        /// PresentMovement; carried in MotionSnapshot.
        /// </summary>
        public int JumpSequence { get; private set; }

        /// <summary>
        /// Records the stand capsule and mesh position only on the first call, which must come
        /// before any resize so later shapes are measured from the original standing values.
        /// </summary>
        private void CaptureStandDimensions()
        {
            if (_standCaptured) return;
            _standRadius = Motor.Capsule.radius;
            _standHeight = Motor.Capsule.height;
            _standYOffset = Motor.Capsule.center.y;
            if (MeshRoot != null) _meshRootPosition = MeshRoot.localPosition;
            _standCaptured = true;
        }

        private void ApplyShape(forever.RuntimeSupport.CharacterPosture shape)
        {
            CaptureStandDimensions();
            // Prone is a slim crawler (tighter than the stand capsule); other stances keep the stand width.
            float radius = shape == forever.RuntimeSupport.CharacterPosture.Prone ? Mathf.Min(_standRadius, 0.35f) : _standRadius;
            // With a stand height of 2 and CrouchedCapsuleHeight 1, crouching yields height 1;
            // other postures, including Flying and Swimming, keep the stand height.
            float height = shape switch
            {
                forever.RuntimeSupport.CharacterPosture.Prone => Mathf.Min(ProneCapsuleHeight, _standHeight),
                forever.RuntimeSupport.CharacterPosture.Crouching => Mathf.Min(CrouchedCapsuleHeight, _standHeight),
                _ => _standHeight,
            };
            // A prone radius of 0.35 with ProneCapsuleHeight 0.7 gives max(0.7, 0.7) = 0.7.
            height = Mathf.Max(height, radius * 2f); // capsule height contract: never below its diameter
            // With a stand center at 1 and height 2 the bottom is at 0; a height-1 crouch capsule
            // then gets its center at 0.5.
            float bottom = _standYOffset - _standHeight * 0.5f; // the footpoint always stays put
            // Standing reuses the original center exactly rather than recomputing it from the
            // bottom.
            Motor.SetCapsuleDimensions(radius, height, shape == forever.RuntimeSupport.CharacterPosture.Standing ? _standYOffset : bottom + height * 0.5f);
            // Every shape other than Standing counts as crouching for the speed factor in
            // UpdateVelocity.
            _shape = shape; _isCrouching = shape != forever.RuntimeSupport.CharacterPosture.Standing;
            if (MeshRoot != null)
            {
                // Mesh scale follows the capsule height ratio, e.g. 1 / 2 gives a half-height
                // mesh.
                float scaleY = ScaleMeshWhenCrouched ? height / _standHeight : 1f;
                MeshRoot.localScale = new Vector3(1f, scaleY, 1f);
                // Scaling about the mesh pivot would hover it off the ground; keep the mesh's footpoint planted.
                MeshRoot.localPosition = _meshRootPosition + Vector3.up * ((1f - scaleY) * (bottom - _meshRootPosition.y));
            }
        }

        // Applies `shape` only if the new extents are free of obstacles (standing back up under a low ceiling).
        private bool TryShape(forever.RuntimeSupport.CharacterPosture shape)
        {
            // Applies the shape first so the overlap test measures the new capsule, then restores
            // the previous shape if anything is hit.
            var previous = _shape;
            float previousRadius = Motor.Capsule.radius;
            ApplyShape(shape);
            // On stable ground the probe is lifted by GrowthClearance, computed from the old and
            // new radius and the slope cosine; in the air there is no lift.
            float bias = Motor.GroundingStatus.IsStableOnGround ? forever.RuntimeSupport.CharacterMotionRules.GrowthClearance(previousRadius, Motor.Capsule.radius, Vector3.Dot(Motor.GroundingStatus.GroundNormal, Motor.CharacterUp)) : 0f;
            // The overlap fills the fixed eight-collider buffer and ignores triggers; only whether
            // the count is zero matters.
            int hits = Motor.CharacterOverlap(Motor.TransientPosition + Motor.CharacterUp * bias, Motor.TransientRotation, _probedColliders, Motor.CollidableLayers, QueryTriggerInteraction.Ignore, 0);
            if (hits == 0) return true;
            ApplyShape(previous);
            return false;
        }

        /// <summary>
        /// Rolling forces the crouch shape, flying and swimming force Standing, and otherwise the
        /// player's desired posture is the target.
        /// </summary>
        private forever.RuntimeSupport.CharacterPosture TargetShape => Rolling ? forever.RuntimeSupport.CharacterPosture.Crouching : (Flying || Swimming ? forever.RuntimeSupport.CharacterPosture.Standing : _desired);

        /// <summary>
        /// Runs from the player SetInputs each frame: samples water at the stand footpoint, so
        /// crouching doesn't move the sample, and switches swimming on or off through ShouldSwim.
        /// </summary>
        private void UpdateSwimming()
        {
            CaptureStandDimensions();
            // While flying the depth is zeroed and the swimming flag is left as it is.
            if (Flying) { _waterDepth = 0f; return; }
            Vector3 localFeet = Motor.TransientPosition + Motor.CharacterUp * (_standYOffset - _standHeight * 0.5f);
            _waterDepth = forever.Terrain.Unity.LiquidMovement.WaterDepth(CurrentTerrain, localFeet);
            // Any thickness of surface water is enough: the actual depth decides between wading and diving.
            float waterColumn = forever.Terrain.Unity.LiquidMovement.WaterColumn(CurrentTerrain, localFeet);
            // The current Swimming flag is passed in, so entering and leaving can use different
            // thresholds.
            bool shouldSwim = forever.RuntimeSupport.CharacterMotionRules.ShouldSwim(Swimming, _waterDepth, _standHeight, waterColumn);
            if (shouldSwim == Swimming) return;
            // A change toggles ground solving, drops jump and crouch input, resets posture and
            // cancels any roll, just like a swimming change restored in RestoreMotionState.
            Swimming = shouldSwim;
            Motor.SetGroundSolvingActivation(!shouldSwim);
            _jumpRequested = _crouchHeld = false;
            _desired = forever.RuntimeSupport.CharacterPosture.Standing;
            _rollRemaining = 0f;
            if (shouldSwim) Motor.ForceUnground(0.1f);
        }

        private void Awake()
        {
            // CurrentCharacterState already defaults to Default, so this runs the empty exit and
            // enter cases once.
            TransitionToState(CharacterState.Default);
        }

        private void Start()
        {
            // From here on the motor invokes this component's callbacks during its updates.
            Motor.CharacterController = this;
        }

        public void TransitionToState(CharacterState newState)
        {
            // Exit runs while the old state is still current, enter after the switch, each told
            // the other state.
            CharacterState tmpInitialState = CurrentCharacterState;
            OnStateExit(tmpInitialState, newState);
            CurrentCharacterState = newState;
            OnStateEnter(newState, tmpInitialState);
        }

        public void OnStateEnter(CharacterState state, CharacterState fromState)
        {
            switch (state)
            {
                case CharacterState.Default:
                    {
                        break;
                    }
            }
        }

        public void OnStateExit(CharacterState state, CharacterState toState)
        {
            switch (state)
            {
                case CharacterState.Default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// This is called every frame by ExamplePlayer in order to tell the character what its inputs are
        /// </summary>
        public void SetInputs(ref forever.Networking.InputPayload inputs)
        {
            // Clamping keeps diagonals from being faster: (1, 0, 1) has length about 1.414 and
            // becomes length 1.
            Vector3 moveInputVector = Vector3.ClampMagnitude(new Vector3(inputs.MoveAxisRight, 0f, inputs.MoveAxisForward), 1f);

            Vector3 lookInputVector = Vector3.ProjectOnPlane(inputs.CameraRotation * Vector3.forward, Motor.CharacterUp).normalized;
            // If the camera looks straight along the character's up axis the projection is zero,
            // so the camera's up vector supplies the heading instead.
            if (lookInputVector.sqrMagnitude == 0f)
            {
                lookInputVector = Vector3.ProjectOnPlane(inputs.CameraRotation * Vector3.up, Motor.CharacterUp).normalized;
            }

            Quaternion cameraPlanarRotation = Quaternion.LookRotation(lookInputVector, Motor.CharacterUp);

            // Runs before the branch so this frame's input already uses the correct mode.
            UpdateSwimming();

            if (Flying || Swimming)
            {
                // Flying/swimming move through 3D space (the ground reference is meaningless far above/below the surface);
                // the direction against gravity is "up", jump rises and crouch dives. View tilt still controls direction.
                Vector3 down = Gravity.sqrMagnitude > 0f ? -Gravity.normalized : Motor.CharacterUp;
                // Jump alone gives 1, crouch alone −1, both or neither 0.
                _verticalInput = (inputs.JumpDown ? 1f : 0f) - (inputs.CrouchDown ? 1f : 0f);
                // The full camera rotation is used here, not the planar one, so pitching the view
                // steers up or down; the result is clamped to length 1.
                _moveInputVector = Vector3.ClampMagnitude(inputs.CameraRotation * moveInputVector + down * _verticalInput, 1f);
                _lookInputVector = lookInputVector;
            }
            else
            {
                switch (CurrentCharacterState)
                {
                    case CharacterState.Default:
                        {
                            // Move and look inputs
                            _moveInputVector = cameraPlanarRotation * moveInputVector;
                            // Clearing it here also means a new roll started below takes a zero
                            // heading, which UpdateVelocity replaces with the character's forward.
                            if (Rolling) _moveInputVector = Vector3.zero; // steering comes with getting back up, not mid-roll
                            switch (OrientationMethod)
                            {
                                case OrientationMethod.TowardsCamera:
                                    _lookInputVector = lookInputVector;
                                    break;
                                case OrientationMethod.TowardsMovement:
                                    _lookInputVector = _moveInputVector.normalized;
                                    break;
                            }

                            bool grounded = Motor.GroundingStatus.IsStableOnGround;
                            // Evaluated from the desired posture before this frame's posture
                            // update below.
                            bool jumpAllowed = forever.RuntimeSupport.CharacterMotionRules.JumpAllowed(_desired) && _shape != forever.RuntimeSupport.CharacterPosture.Prone && !Rolling;
                            if (inputs.CrouchDown) _crouchHeld = true; else if (inputs.CrouchUp) _crouchHeld = false;
                            // Release counts only when crouch wasn't pressed the same frame; while
                            // rolling the desired posture is frozen.
                            if (!Rolling) _desired = forever.RuntimeSupport.CharacterMotionRules.NextGroundPosture(_desired, inputs.CrouchDown, inputs.CrouchUp && !inputs.CrouchDown, inputs.ProneDown, inputs.JumpDown, grounded);
                            // standing back up (a released hold or a cancelled target) should not wait for the ceiling check
                            if (forever.RuntimeSupport.CharacterMotionRules.ShapeRank(TargetShape) < forever.RuntimeSupport.CharacterMotionRules.ShapeRank(_shape)) ApplyShape(TargetShape);
                            // CanStartRoll gets the raw stick magnitude, before any camera
                            // rotation, and a roll can only start from the Standing shape.
                            if (inputs.RollDown && _shape == forever.RuntimeSupport.CharacterPosture.Standing && forever.RuntimeSupport.CharacterMotionRules.CanStartRoll(_desired, grounded, _rollRemaining, _rollCooldown, moveInputVector.magnitude))
                            {
                                // With RollDuration 0.6 and recovery 0.45 the roll runs 1.05 s,
                                // and the cooldown becomes 1.05 + 1 = 2.05 s.
                                _rollRemaining = RollDuration + RollRecoveryDuration; _rollCooldown = _rollRemaining + RollCooldown;
                                _rollDirection = _moveInputVector.normalized;
                                _jumpRequested = false;
                                // The roll's crouch capsule is applied without an overlap test,
                                // since it cannot be larger than standing.
                                ApplyShape(forever.RuntimeSupport.CharacterPosture.Crouching);
                            }
                            if (Rolling)
                            {
                                // track the roll despite the cleared input, so getting back up speeds off the way it went
                                _lookInputVector = _rollDirection;
                            }
                            else if (inputs.JumpDown && jumpAllowed)
                            {
                                // Resets the age checked against JumpPreGroundingGraceTime in
                                // AfterCharacterUpdate.
                                _timeSinceJumpRequested = 0f;
                                _jumpRequested = true;
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// This is called every frame by the AI script in order to tell the character what its inputs are
        /// </summary>
        public void SetInputs(ref AICharacterInputs inputs)
        {
            // Sets only the two vectors; swimming, posture, roll and jump requests are left
            // untouched.
            _moveInputVector = inputs.MoveVector;
            _lookInputVector = inputs.LookVector;
        }

        /// <summary>
        /// Fixed buffer for TryShape overlaps, so at most eight colliders are reported.
        /// </summary>
        private Collider[] _probedColliders = new Collider[8];
        private RaycastHit[] _probedHits = new RaycastHit[8];
        private Vector3 _moveInputVector;
        private Vector3 _lookInputVector;
        private bool _jumpRequested = false;
        private bool _jumpConsumed = false;
        private bool _jumpedThisFrame = false;
        /// <summary>
        /// Infinity means no request is pending within any grace window.
        /// </summary>
        private float _timeSinceJumpRequested = Mathf.Infinity;
        /// <summary>
        /// Starts at 0, so the character counts as having just been able to jump.
        /// </summary>
        private float _timeSinceLastAbleToJump = 0f;
        /// <summary>
        /// Accumulated by AddVelocity and consumed only by the walking branch of UpdateVelocity.
        /// </summary>
        private Vector3 _internalVelocityAdd = Vector3.zero;
        private bool _crouchHeld = false;
        private bool _isCrouching = false;
        /// <summary>
        /// Posture the player asks for; TargetShape and the overlap test decide whether the capsule
        /// reaches it.
        /// </summary>
        private forever.RuntimeSupport.CharacterPosture _desired = forever.RuntimeSupport.CharacterPosture.Standing;
        private forever.RuntimeSupport.CharacterPosture _shape = forever.RuntimeSupport.CharacterPosture.Standing;
        private Vector3 _rollDirection;
        private bool _standCaptured;
        private float _standRadius, _standHeight, _standYOffset;
        private Vector3 _meshRootPosition;
        /// <summary>
        /// Seconds left of roll plus recovery; positive means Rolling.
        /// </summary>
        private float _rollRemaining;
        private float _rollCooldown;
        /// <summary>
        /// Last sampled water depth, read by the swim rise clamp.
        /// </summary>
        private float _waterDepth;
        /// <summary>
        /// Set only on the flying and swimming input path; zero there enables buoyancy.
        /// </summary>
        private float _verticalInput;
        private Quaternion _tmpTransientRot;
        private Vector3 lastInnerNormal = Vector3.zero;
        private Vector3 lastOuterNormal = Vector3.zero;

        /// <summary>
        /// (Called by KinematicCharacterMotor during its update cycle)
        /// This is called before the character begins its movement update
        /// </summary>
        public void BeforeCharacterUpdate(float deltaTime)
        {
        }

        /// <summary>
        /// (Called by KinematicCharacterMotor during its update cycle)
        /// This is where you tell your character what its rotation should be right now. 
        /// This is the ONLY place where you should set the character's rotation
        /// </summary>
        public void UpdateRotation(ref Quaternion currentRotation, float deltaTime)
        {
            // Blends toward the look vector with factor 1 − exp(−sharpness × dt), which stays
            // frame-rate independent; with sharpness 10 and dt 0.02 each step covers about 18% of
            // the gap.
            switch (CurrentCharacterState)
            {
                case CharacterState.Default:
                    {
                        if (_lookInputVector.sqrMagnitude > 0f && OrientationSharpness > 0f)
                        {
                            // Smoothly interpolate from current to target look direction
                            Vector3 smoothedLookInputDirection = Vector3.Slerp(Motor.CharacterForward, _lookInputVector, 1f - Mathf.Exp(-OrientationSharpness * deltaTime)).normalized;

                            // Orient the character to face towards that direction
                            currentRotation = Quaternion.LookRotation(smoothedLookInputDirection, Motor.CharacterUp);
                        }

                        // Bonus orientation
                        Vector3 currentUp = currentRotation * Vector3.up;
                        // Each bonus method tilts the current up axis, after the look rotation,
                        // toward its own target at BonusOrientationSharpness.
                        if (BonusOrientationMethod == BonusOrientationMethod.TowardsGravity)
                        {
                            Vector3 smoothedGravityDir = Vector3.Slerp(currentUp, -Gravity.normalized, 1f - Mathf.Exp(-BonusOrientationSharpness * deltaTime));
                            currentRotation = Quaternion.FromToRotation(currentUp, smoothedGravityDir) * currentRotation;
                        }
                        else if (BonusOrientationMethod == BonusOrientationMethod.TowardsGroundSlopeAndGravity)
                        {
                            if (Motor.GroundingStatus.IsStableOnGround)
                            {
                                // Captured before tilting so the capsule can pivot about its lower
                                // hemisphere center rather than its pivot.
                                Vector3 initialCharacterBottomHemiCenter = Motor.TransientPosition + (currentUp * Motor.Capsule.radius);

                                Vector3 smoothedGroundNormal = Vector3.Slerp(Motor.CharacterUp, Motor.GroundingStatus.GroundNormal, 1f - Mathf.Exp(-BonusOrientationSharpness * deltaTime));
                                currentRotation = Quaternion.FromToRotation(currentUp, smoothedGroundNormal) * currentRotation;

                                // Move the position to create a rotation around the bottom hemi center instead of around the pivot
                                Motor.SetTransientPosition(initialCharacterBottomHemiCenter + (currentRotation * Vector3.down * Motor.Capsule.radius));
                            }
                            else
                            {
                                Vector3 smoothedGravityDir = Vector3.Slerp(currentUp, -Gravity.normalized, 1f - Mathf.Exp(-BonusOrientationSharpness * deltaTime));
                                currentRotation = Quaternion.FromToRotation(currentUp, smoothedGravityDir) * currentRotation;
                            }
                        }
                        else
                        {
                            // Used for None as well, so that method still tilts up toward world
                            // up.
                            Vector3 smoothedGravityDir = Vector3.Slerp(currentUp, Vector3.up, 1f - Mathf.Exp(-BonusOrientationSharpness * deltaTime));
                            currentRotation = Quaternion.FromToRotation(currentUp, smoothedGravityDir) * currentRotation;
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// (Called by KinematicCharacterMotor during its update cycle)
        /// This is where you tell your character what its velocity should be right now. 
        /// This is the ONLY place where you can set the character's velocity
        /// </summary>
        public void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime)
        {
            // Flying sets velocity directly from input with no smoothing or gravity, so releasing
            // input stops at once.
            if (Flying)
            {
                // Direct control: the velocity follows the input at full speed, without momentum
                currentVelocity = _moveInputVector * MaxAirMoveSpeed * MoveSpeedFactor;
            }
            else if (Swimming)
            {
                // Water: 3-D locomotion like flying, with buoyancy — drifting without input slowly rises, so an
                // unresponsive swimmer floats up by itself and the player has to dive to stay put.
                Vector3 down = Gravity.sqrMagnitude > 0f ? -Gravity.normalized : Motor.CharacterUp;
                // With no vertical input a 0.35 drift opposite gravity is added, so an idle
                // swimmer floats up.
                Vector3 targetVelocity = _moveInputVector * SwimSpeed * MoveSpeedFactor;
                if (_verticalInput == 0f) targetVelocity += down * 0.35f;
                currentVelocity = Vector3.Lerp(currentVelocity, targetVelocity, forever.RuntimeSupport.CharacterMotionRules.Blend(SwimSharpness, deltaTime));
                float rise = Vector3.Dot(currentVelocity, down);
                // Replaces only the vertical component with ClampSwimRise's result, leaving
                // horizontal motion as blended.
                currentVelocity += down * (forever.RuntimeSupport.CharacterMotionRules.ClampSwimRise(rise, _waterDepth, _standHeight, deltaTime) - rise);
            }
            else
            {
            switch (CurrentCharacterState)
            {
                case CharacterState.Default:
                    {
                        // Wading dampens motion; UpdateSwimming decides when the water is deep enough to swim.
                        float waterSpeedFactor = forever.Terrain.Unity.LiquidMovement.SpeedFactor(CurrentTerrain, Motor.TransientPosition);
                        if (waterSpeedFactor < 1f) forever.Terrain.Unity.LiquidMovement.LimitHorizontal(ref currentVelocity, Motor.CharacterUp, MaxStableMoveSpeed * MoveSpeedFactor * waterSpeedFactor);
                        if (Motor.GroundingStatus.IsStableOnGround)
                        {
                            float currentVelocityMagnitude = currentVelocity.magnitude;

                            Vector3 effectiveGroundNormal = Motor.GroundingStatus.GroundNormal;
                            // Re-aims the velocity along the slope tangent and keeps its length,
                            // so slope changes cost no speed.
                            currentVelocity = Motor.GetDirectionTangentToSurface(currentVelocity, effectiveGroundNormal) * currentVelocityMagnitude;
                            if (Rolling)
                            {
                                // a roll keeps its launch heading (steering comes with recovery) and carries its
                                // speed until the forward push runs out, then stops
                                Vector3 heading = _rollDirection.sqrMagnitude > 0.0001f ? _rollDirection : Motor.CharacterForward;
                                // A roll overwrites velocity with no smoothing: full RollSpeed
                                // along the heading while RollPropelling holds, zero afterwards;
                                // the posture speed factor isn't applied.
                                currentVelocity = Motor.GetDirectionTangentToSurface(heading.normalized, effectiveGroundNormal) * (forever.RuntimeSupport.CharacterMotionRules.RollPropelling(_rollRemaining, RollRecoveryDuration) ? RollSpeed : 0f) * MoveSpeedFactor * waterSpeedFactor;
                            }
                            else
                            {
                                Vector3 inputRight = Vector3.Cross(_moveInputVector, Motor.CharacterUp);
                                // Rebuilds the input direction on the ground plane and restores
                                // the stick magnitude, so uphill input isn't shortened.
                                Vector3 reorientedInput = Vector3.Cross(effectiveGroundNormal, inputRight).normalized * _moveInputVector.magnitude;
                                float postureSpeedFactor = _shape == forever.RuntimeSupport.CharacterPosture.Prone ? ProneSpeedFactor : _isCrouching ? CrouchedSpeedFactor : 1f;
                                // With MaxStableMoveSpeed 10 while crouched and no water: 10 × 1 ×
                                // 1 × 0.35 = 3.5 target speed.
                                Vector3 targetMovementVelocity = reorientedInput * MaxStableMoveSpeed * MoveSpeedFactor * waterSpeedFactor * postureSpeedFactor;
                                // With sharpness 15 and dt 0.02 each step closes about 26% of the
                                // gap.
                                currentVelocity = Vector3.Lerp(currentVelocity, targetMovementVelocity, 1f - Mathf.Exp(-StableMovementSharpness * deltaTime));
                            }
                        }
                        else
                        {
                            // Add move input
                            if (_moveInputVector.sqrMagnitude > 0f)
                            {
                                Vector3 addedVelocity = _moveInputVector * AirAccelerationSpeed * deltaTime;

                                Vector3 currentVelocityOnInputsPlane = Vector3.ProjectOnPlane(currentVelocity, Motor.CharacterUp);

                                // Limit air velocity from inputs
                                float movementSpeed = MaxAirMoveSpeed * MoveSpeedFactor * waterSpeedFactor;
                                // Below the cap the addition is trimmed so the planar speed cannot
                                // pass it: planar 12, cap 15, aligned push 5 gives 17, clamped to
                                // 15, so only 3 is added.
                                if (currentVelocityOnInputsPlane.magnitude < movementSpeed)
                                {
                                    // clamp addedVel to make total vel not exceed max vel on inputs plane
                                    Vector3 newTotal = Vector3.ClampMagnitude(currentVelocityOnInputsPlane + addedVelocity, movementSpeed);
                                    addedVelocity = newTotal - currentVelocityOnInputsPlane;
                                }
                                else
                                {
                                    // Make sure added vel doesn't go in the direction of the already-exceeding velocity
                                    if (Vector3.Dot(currentVelocityOnInputsPlane, addedVelocity) > 0f)
                                    {
                                        // Above the cap the push may still turn the velocity but
                                        // cannot add speed along it.
                                        addedVelocity = Vector3.ProjectOnPlane(addedVelocity, currentVelocityOnInputsPlane.normalized);
                                    }
                                }

                                if (Motor.GroundingStatus.FoundAnyGround)
                                {
                                    // On unstable ground, a push into the slope is flattened onto
                                    // the horizontal perpendicular of the ground normal, so air
                                    // control can't climb it.
                                    if (Vector3.Dot(currentVelocity + addedVelocity, addedVelocity) > 0f)
                                    {
                                        Vector3 perpenticularObstructionNormal = Vector3.Cross(Vector3.Cross(Motor.CharacterUp, Motor.GroundingStatus.GroundNormal), Motor.CharacterUp).normalized;
                                        addedVelocity = Vector3.ProjectOnPlane(addedVelocity, perpenticularObstructionNormal);
                                    }
                                }

                                currentVelocity += addedVelocity;
                            }

                            // Gravity
                            currentVelocity += Gravity * JumpGravityFactor * deltaTime;

                            // Drag
                            currentVelocity *= (1f / (1f + (Drag * deltaTime)));
                        }

                        // Handle jumping
                        {
                            // Cleared every update so AfterCharacterUpdate only sees a jump taken
                            // this step.
                            _jumpedThisFrame = false;
                            _timeSinceJumpRequested += deltaTime;
                            if (_jumpRequested)
                            {
                                // See if we actually are allowed to jump
                                if (!_jumpConsumed && ((AllowJumpingWhenSliding ? Motor.GroundingStatus.FoundAnyGround : Motor.GroundingStatus.IsStableOnGround) || _timeSinceLastAbleToJump <= JumpPostGroundingGraceTime))
                                {
                                    // Calculate jump direction before ungrounding
                                    Vector3 jumpDirection = Motor.CharacterUp;
                                    if (Motor.GroundingStatus.FoundAnyGround && !Motor.GroundingStatus.IsStableOnGround)
                                    {
                                        // When sliding on unstable ground the jump follows the
                                        // surface normal instead of up.
                                        jumpDirection = Motor.GroundingStatus.GroundNormal;
                                    }

                                    // Makes the character skip ground probing/snapping on its next update. 
                                    // If this line weren't here, the character would remain snapped to the ground when trying to jump. 
                                    Motor.ForceUnground(0.1f);

                                    // Add to the return velocity and reset jump state
                                    currentVelocity += (jumpDirection * JumpUpSpeed) - Vector3.Project(currentVelocity, Motor.CharacterUp);
                                    currentVelocity += (_moveInputVector * JumpScalableForwardSpeed);
                                    _jumpRequested = false;
                                    _jumpConsumed = true;
                                    _jumpedThisFrame = true;
                                    JumpSequence++;
                                }
                            }

                            // Take into account additive velocity
                            if (_internalVelocityAdd.sqrMagnitude > 0f)
                            {
                                currentVelocity += _internalVelocityAdd;
                                _internalVelocityAdd = Vector3.zero;
                            }
                        }
                        break;
                    }
            }
            }
        }

        /// <summary>
        /// (Called by KinematicCharacterMotor during its update cycle)
        /// This is called after the character has finished its movement update
        /// </summary>
        public void AfterCharacterUpdate(float deltaTime)
        {
            switch (CurrentCharacterState)
            {
                case CharacterState.Default:
                    {
                        // Handle jump-related values
                        {
                            // Handle jumping pre-ground grace period
                            if (_jumpRequested && _timeSinceJumpRequested > JumpPreGroundingGraceTime)
                            {
                                _jumpRequested = false;
                            }

                            if (AllowJumpingWhenSliding ? Motor.GroundingStatus.FoundAnyGround : Motor.GroundingStatus.IsStableOnGround)
                            {
                                // If we're on a ground surface, reset jumping values
                                if (!_jumpedThisFrame)
                                {
                                    // A jump taken this update doesn't get re-armed, even if
                                    // grounding still reports ground.
                                    _jumpConsumed = false;
                                }
                                _timeSinceLastAbleToJump = 0f;
                            }
                            else
                            {
                                // Keep track of time since we were last able to jump (for grace period)
                                _timeSinceLastAbleToJump += deltaTime;
                            }
                        }

                        // Posture timers and shape
                        _rollRemaining = forever.RuntimeSupport.CharacterMotionRules.Countdown(_rollRemaining, deltaTime);
                        _rollCooldown = forever.RuntimeSupport.CharacterMotionRules.Countdown(_rollCooldown, deltaTime);
                        var want = TargetShape;
                        // Only growth goes through TryShape; if standing up from prone is blocked,
                        // crouching is tried as a smaller step.
                        if (forever.RuntimeSupport.CharacterMotionRules.ShapeRank(want) > forever.RuntimeSupport.CharacterMotionRules.ShapeRank(_shape) && !TryShape(want) && want == forever.RuntimeSupport.CharacterPosture.Standing && _shape == forever.RuntimeSupport.CharacterPosture.Prone)
                            TryShape(forever.RuntimeSupport.CharacterPosture.Crouching); // no room to stand: crouching still counts as getting up

                        break;
                    }
            }
        }

        /// <summary>
        /// Compares this and the previous grounding status to detect landing or leaving stable
        /// ground; both hooks are empty.
        /// </summary>
        public void PostGroundingUpdate(float deltaTime)
        {
            // Handle landing and leaving ground
            if (Motor.GroundingStatus.IsStableOnGround && !Motor.LastGroundingStatus.IsStableOnGround)
            {
                OnLanded();
            }
            else if (!Motor.GroundingStatus.IsStableOnGround && Motor.LastGroundingStatus.IsStableOnGround)
            {
                OnLeaveStableGround();
            }
        }

        /// <summary>
        /// An empty ignore list skips the lookup; otherwise a collider in the list is excluded from
        /// collisions.
        /// </summary>
        public bool IsColliderValidForCollisions(Collider coll)
        {
            if (IgnoredColliders.Count == 0)
            {
                return true;
            }

            if (IgnoredColliders.Contains(coll))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Empty; hit callbacks leave the stability report as the motor computed it.
        /// </summary>
        public void OnGroundHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport)
        {
        }

        public void OnMovementHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport)
        {
        }

        /// <summary>
        /// Queues velocity for the next walking UpdateVelocity; flying and swimming updates don't
        /// consume it, and SetFlying clears it.
        /// </summary>
        public void AddVelocity(Vector3 velocity)
        {
            switch (CurrentCharacterState)
            {
                case CharacterState.Default:
                    {
                        _internalVelocityAdd += velocity;
                        break;
                    }
            }
        }

        public void ProcessHitStabilityReport(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, Vector3 atCharacterPosition, Quaternion atCharacterRotation, ref HitStabilityReport hitStabilityReport)
        {
        }

        protected void OnLanded()
        {
        }

        protected void OnLeaveStableGround()
        {
        }

        public void OnDiscreteCollisionDetected(Collider hitCollider)
        {
        }
    }
}
