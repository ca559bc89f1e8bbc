/*
 * Drives the local player's predicted movement. Each frame it reads keyboard, mouse and camera
 * input, holds one-shot actions in a latch, and steps a MovementPrediction in fixed 1/50 s ticks.
 * Each tick's wire input is sent to the server, along with the recent inputs the server has not
 * yet acknowledged. Server snapshots and teleports arrive through network callbacks into
 * concurrent queues and are drained in Update before any tick runs: teleports reset or reconcile
 * the prediction, and only the newest snapshot is reconciled. LateUpdate interpolates the
 * kinematic character between ticks, collects render-smoothness statistics and drives the camera.
 * Walk/run speed and auto-forward are static toggles that are read when input is sampled.
 */
using forever.Movement;
using forever.Networking;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using forever.Networking.Serializers;
using forever.Terrain.Unity;
using forever.UnityLogger;
using static GameClient;
using System.Collections.Concurrent;
using System.Globalization;
using UnityEngine;
using KinematicCharacterController;
using KinematicCharacterController.Examples;

public class InputClient : MonoBehaviour
{
    /// <summary>
    /// Ring of sent wire inputs indexed by tick % BUFFER_SIZE, so tick 1030 lands in slot 6 and
    /// overwrites tick 6. Resends read their payloads back from this ring.
    /// </summary>
    private readonly InputPayload[] _wireInputs = new InputPayload[1024];
    /// <summary>
    /// Built lazily by EnsureSharedMovement. Update returns early for as long as it is null.
    /// </summary>
    private MovementPrediction _prediction;
    private StructureMovementWorld _structures;
    /// <summary>
    /// Reset to -1 on each rebuild so the next SyncPredictionStructures copies the solids, unless
    /// the view's version is also -1.
    /// </summary>
    private int _structuresVersion = -1;

    /// <summary>
    /// Static, so every instance shares it. It is the walking fraction of full speed, clamped by
    /// AdjustSpeed to [MinSpeedFactor, 1].
    /// </summary>
    public static float SpeedFactor { get; private set; } = DefaultSpeedFactor;

    private const int BUFFER_SIZE = 1024;
    private const float HitchLogSeconds = 0.15f;

    /// <summary>
    /// The network callbacks enqueue here and Update dequeues on the main thread. Teleports have
    /// their own queue so they can be applied before ordinary snapshots.
    /// </summary>
    private readonly ConcurrentQueue<StatePayload> _receivedStates = new();
    private readonly ConcurrentQueue<StatePayload> _receivedTeleports = new();

    /// <summary>
    /// Fallback heading for PresentPrediction when predicted planar speed is near zero, so a
    /// stopped character keeps its last heading.
    /// </summary>
    private Vector3 _facing;
    /// <summary>
    /// Starts at -10 so that Time.time - (-10) exceeds TeleportGraceSeconds from the first frame.
    /// </summary>
    private float _lastTeleportTime = -10f;
    /// <summary>
    /// Snapshots whose tick is at or below this value are ignored by HandleServerReconciliation.
    /// </summary>
    private int _lastReconciledTick = -1;
    private bool _reportedMissingSnapshot;
    /// <summary>
    /// While this is true, Update reconciles but samples no input and runs no ticks.
    /// </summary>
    private bool _awaitingCompleteSnapshot;
    /// <summary>
    /// Passed negated as acceptCurrentAcknowledgement, so only the first complete snapshot after an
    /// incomplete teleport may accept the current acknowledgement.
    /// </summary>
    private bool _hasCompleteMovementSnapshot;

    // 50 Hz logic; rendering interpolates between simulation ticks.
    private const float SnapDistance = 2f;   // beyond this skip track blending
    /// <summary>
    /// Example: after a 0.3 s hitch the timer is capped at 0.1 s, so five ticks run and the
    /// remaining 0.2 s is dropped.
    /// </summary>
    private const int MaxTicksPerFrame = 5;  // cap to limit spiral-of-death catch-up
    // Cap on logged reconciliations per run.
    private const int MaxLoggedCorrections = 20;
    /// <summary>
    /// Last predicted tick. Update asks the latch for _tick + 1 before incrementing it.
    /// </summary>
    private int _tick;
    /// <summary>
    /// Time accumulated toward the next tick. LateUpdate divides it by the tick length to get the
    /// interpolation fraction.
    /// </summary>
    private float _tickTimer;
    private const float TeleportGraceSeconds = 1f; // no smoothness measurement right after a teleport
    /// <summary>
    /// Saved in Awake and restored in OnDestroy, but only by the instance that still owns movement.
    /// </summary>
    private bool _previousAutoSimulation;
    private bool _previousInterpolation;
    /// <summary>
    /// Gathers per-frame input between ticks. Consume yields one tick's input, so a press on a
    /// frame with no tick still reaches the next tick.
    /// </summary>
    private MovementInputLatch _inputLatch = new();
    /// <summary>
    /// Latest frame's sample. Every tick drained in that frame reuses its axes and camera rotation.
    /// </summary>
    private InputPayload _sampledWireInput;
    /// <summary>
    /// Running sums over measured moving frames. They feed the mean and deviation properties below.
    /// </summary>
    private double _stepRatioSum;
    private double _verticalResidualSquares;
    private int _loggedResiduals;
    /// <summary>
    /// Set when a correction occurs so MeasureRenderSmoothness skips the jump it causes.
    /// MeasureRenderSmoothness clears it each frame.
    /// </summary>
    private bool _correctedThisFrame;
    private readonly MotionGestureGate _gestures = new();

    private double _stepRatioSquares;
    /// <summary>
    /// Kept in the shifted frame by OnOriginShifted, so a floating-origin shift is not measured as
    /// movement.
    /// </summary>
    private Vector3 _lastRenderedPosition;
    private bool _hasRenderedPosition;

    /// <summary>
    /// Dereferenced without null checks in Update, LateUpdate and Start, so it must be set before
    /// those run.
    /// </summary>
    public ExampleCharacterController Character;
    public ExampleCharacterCamera CharacterCamera;

    // Single owner of the movement host-parameter document.
    private static InputClient movementOwner;
    /// <summary>
    /// Returns true once a prediction exists. On the first successful call it builds the prediction
    /// from GameSettings.ServerSettingsJson, starting at the motor's transient position converted
    /// to world space.
    /// </summary>
    private bool EnsureSharedMovement()
    {
        if (_prediction != null) return true;

        // Returning false makes Update skip the whole frame until server settings, hydrology and
        // standing water are all available.
        if (!GameSettings.FromServer || MapManager.Terrain?.Hydrology == null || MapManager.Terrain.StandingWater == null) return false;

        var initial = MovementState.At(FloatingOrigin.ToWorld(Character.Motor.TransientPosition));
        // Stamping the current local tick lets prediction continue the local tick count rather
        // than restart it.
        initial.LastTick = _tick;
        _facing = Character.Motor.TransientRotation * Vector3.forward;
        ConfigurePrediction(GameSettings.ServerSettingsJson, initial);
        return true;
    }

    /// <summary>
    /// Rebuilds the solver with new settings while keeping the current predicted state. It clears
    /// the latch and the wire-input ring so no input sampled before the change is offered or resent
    /// from the ring.
    /// </summary>
    private void ReconfigurePrediction(string json)
    {
        // Before the first prediction exists this does nothing. EnsureSharedMovement later builds
        // from GameSettings.ServerSettingsJson instead.
        if (_prediction == null) return;
        ConfigurePrediction(json, _prediction.State);
        _inputLatch.Clear();
        System.Array.Clear(_wireInputs, 0, _wireInputs.Length);
    }

    /// <summary>
    /// The structures world is created and synced before the solver is constructed with it, so the
    /// first tick already sees current solids.
    /// </summary>
    private void ConfigurePrediction(string json, MovementState state)
    {
        var scatter = MapManager.GetOrCreateVegetation(MapManager.Terrain);
        _structures = new StructureMovementWorld(new ProceduralMovementWorld(scatter));
        _structuresVersion = -1;
        SyncPredictionStructures();
        _prediction = new MovementPrediction(new KinematicCharacterSolver(MovementSettingsCodec.Parse(json), _structures), state, BUFFER_SIZE);
    }

    private void SyncPredictionStructures()
    {
        // Copies only when the view's version has changed. This runs in ConfigurePrediction and
        // before each frame's ticks.
        if (_structures == null || _structuresVersion == GoapClientView.StructureSolidsVersion) return;
        _structuresVersion = GoapClientView.StructureSolidsVersion;
        _structures.Replace(GoapClientView.StructureSolids);
    }

    /// <summary>
    /// Maps a wire payload to simulation input. The camera quaternion is reduced to a forward
    /// vector by MovementMath.
    /// </summary>
    private static MovementInput ToMovementInput(InputPayload input)
    {
        var rotation = input.CameraRotation;
        return new MovementInput
        {
            Tick = input.tick,
            Forward = input.MoveAxisForward,
            Right = input.MoveAxisRight,
            CameraForward = MovementMath.CameraForward(rotation.x, rotation.y, rotation.z, rotation.w),
            Jump = input.JumpDown,
            CrouchPressed = input.CrouchDown,
            CrouchReleased = input.CrouchUp,
            Prone = input.ProneDown,
            Roll = input.RollDown
        };
    }

    /// <summary>
    /// Up is the normalised position, so orientation follows the radial direction from the world
    /// origin.
    /// </summary>
    private void PresentPrediction(bool snap)
    {
        var state = _prediction.State;
        var up = state.Position.Normalized();
        var planarVelocity = MovementMath.Tangent(state.Velocity, up);
        // Uses velocity direction when planar speed exceeds 0.1 (squared 0.01). At 0.05 m/s the
        // squared value is 0.0025, so the previous facing, projected onto the tangent plane, is
        // kept instead.
        var direction = planarVelocity.LengthSquared > 0.01
            ? planarVelocity.Normalized()
            : MovementMath.TangentDirection(new forever.Terrain.Vec3d(_facing.x, _facing.y, _facing.z), up);
        // If the old facing is parallel to up its projection is zero, so any tangent direction is
        // taken.
        if (direction.LengthSquared == 0d) direction = MovementMath.AnyTangent(up);
        _facing = new Vector3((float)direction.X, (float)direction.Y, (float)direction.Z);

        var rotation = Quaternion.LookRotation(_facing, new Vector3((float)up.X, (float)up.Y, (float)up.Z));
        Character.PresentMovement(state, rotation, snap);
    }

    // ---- diagnostics ----
    public int CurrentTick => _tick;
    public int PredictionPending => _prediction?.Pending ?? 0;
    public double PredictionPositionError => _prediction?.LastPositionError ?? 0d;
    public int StatesReceived { get; private set; }
    public int Corrections { get; private set; }
    public int Snaps { get; private set; }
    public int Teleports { get; private set; }
    public Vector3 LastTeleportTarget { get; private set; }
    public int LastServerTick => _lastReconciledTick;
    public Vector3 LastAuthoritativePosition { get; private set; }
    public bool LastAuthoritativeFlying { get; private set; }
    public int MovingFrames { get; private set; }
    public int RenderStallFrames { get; private set; }
    public float MaxRenderStepRatio { get; private set; }
    /// <summary>
    /// Population deviation computed as sqrt(E[x²] − E[x]²), with Max guarding against small
    /// negative rounding. Ratios 1 and 3 give mean 2, mean square 5, variance 1, deviation 1.
    /// </summary>
    public float RenderStepRatioStdDev => MovingFrames < 2 ? 0 : Mathf.Sqrt(Mathf.Max(0f, (float)(_stepRatioSquares / MovingFrames - _stepRatioSum / MovingFrames * (_stepRatioSum / MovingFrames))));
    public float MaxVerticalResidual { get; private set; }
    /// <summary>
    /// Root mean square of the per-frame vertical residuals gathered in MeasureRenderSmoothness.
    /// </summary>
    public float VerticalResidualRms => MovingFrames == 0 ? 0 : Mathf.Sqrt((float)(_verticalResidualSquares / MovingFrames));

    public static bool MovementPreviewActive { get; private set; }
    public static string MovementPreviewJson { get; private set; }
    // Bumped when the active movement host can change; stale async content is ignored before parsing.
    public static int MovementGeneration { get; private set; }
    /// <summary>
    /// Incremented on each applied preview so readers can notice a change.
    /// </summary>
    public static int MovementPreviewRevision { get; private set; }

    // Atomically applies one scene's content if its generation is still current.
    public static void ApplyMovementPreview(string content, int generation)
    {
        if (generation != MovementGeneration || movementOwner == null || movementOwner.Character == null) return;
        var root = Newtonsoft.Json.Linq.JObject.Parse(content);
        var movement = root["movement"].ToString();
        MotionTuning.Validate(movement);

        movementOwner.Character.ApplyMovementTuning(movement);
        movementOwner.ReconfigurePrediction(movement);

        // Cast directly, so content must carry an "active" value convertible to bool.
        MovementPreviewActive = (bool)root["active"];
        MovementPreviewJson = MovementPreviewActive ? movement : null;
        MovementPreviewRevision++;
        // From here on only a snapshot for the current tick or later can reconcile. Snapshots
        // already queued are discarded.
        movementOwner._lastReconciledTick = movementOwner._tick - 1;
        while (movementOwner._receivedStates.TryDequeue(out _)) { }
    }

    /// <summary>
    /// Takes over stepping from KinematicCharacterSystem by turning off its automatic simulation
    /// and interpolation. Update and LateUpdate then drive them manually.
    /// </summary>
    private void Awake()
    {
        KinematicCharacterSystem.EnsureCreation();
        _previousAutoSimulation = KinematicCharacterSystem.Settings.AutoSimulation;
        _previousInterpolation = KinematicCharacterSystem.Settings.Interpolate;
        KinematicCharacterSystem.Settings.AutoSimulation = false;
        KinematicCharacterSystem.Settings.Interpolate = false;
        movementOwner = this;
        // Bumping the generation makes ApplyMovementPreview ignore content issued for an earlier
        // owner.
        MovementGeneration++;
        MovementPreviewActive = false;
        MovementPreviewJson = null;
        string[] arguments = System.Environment.GetCommandLineArgs();
        // Arguments are read as flag/value pairs. The loop stops one short of the end, so a flag
        // given as the last argument has no value and is ignored.
        for (int i = 0; i < arguments.Length - 1; i++)
        {
            if (arguments[i] == "-renderInterpolation") _legacyInterpolation = arguments[i + 1] == "legacy";
            // Only a positive integer disables vsync and sets the frame-rate target.
            if (arguments[i] == "-targetFrameRate" && int.TryParse(arguments[i + 1], out int rate) && rate > 0)
            {
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = rate;
            }
        }
        NetworkClientPacketHandler.OnStatePayloadReceived += OnStatePayloadReceived;
        NetworkClientPacketHandler.OnTeleportReceived += OnTeleportReceived;
        FloatingOrigin.Shifted += OnOriginShifted;
        UserSettings.Changed += ApplyCameraFollowSettings;
    }

    /// <summary>
    /// Only the current owner restores settings and bumps the generation. An older instance
    /// replaced by a newer Awake just unsubscribes.
    /// </summary>
    private void OnDestroy()
    {
        if (movementOwner == this)
        {
            KinematicCharacterSystem.Settings.AutoSimulation = _previousAutoSimulation;
            KinematicCharacterSystem.Settings.Interpolate = _previousInterpolation;
            movementOwner = null;
            MovementGeneration++;
            MovementPreviewActive = false;
            MovementPreviewJson = null;
        }
        NetworkClientPacketHandler.OnStatePayloadReceived -= OnStatePayloadReceived;
        NetworkClientPacketHandler.OnTeleportReceived -= OnTeleportReceived;
        FloatingOrigin.Shifted -= OnOriginShifted;
        UserSettings.Changed -= ApplyCameraFollowSettings;
    }

    /// <summary>
    /// The rendered position moves by the shift, so the stored last position is moved the same way.
    /// </summary>
    private void OnOriginShifted(Vector3 delta) => _lastRenderedPosition -= delta;

    private void Start()
    {
        if (!Application.isBatchMode)
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
        CharacterCamera.SetFollowTransform(Character.CameraFollowPoint);
        ApplyCameraFollowSettings();
        // The character's own colliders are ignored so they never count as obstructions between
        // the camera and its target.
        CharacterCamera.IgnoredColliders.Clear();
        CharacterCamera.IgnoredColliders.AddRange(Character.GetComponentsInChildren<Collider>());
    }

    /// <summary>
    /// Order per frame: keys, stale check, lazy prediction, time accumulation, origin rebase,
    /// teleports, reconciliation, input sampling, then whole ticks.
    /// </summary>
    private void Update()
    {
        GetKeysDown();

        if (Time.unscaledDeltaTime > HitchLogSeconds)
            UnityLogger.Warn($"[InputClient] HITCH frame {Time.unscaledDeltaTime * 1000f:F0} ms");

        // While sync is stale, latched input, time and queued snapshots are discarded. Teleports
        // stay queued for later.
        if (ClientStateSync.IsStale)
        {
            _inputLatch.Clear();
            _tickTimer = 0f;
            while (_receivedStates.TryDequeue(out _)) { }
            return;
        }
        if (!EnsureSharedMovement()) return;

        float tickDelta = 1f / 50f;
        _tickTimer = Mathf.Min(_tickTimer + Time.deltaTime, tickDelta * MaxTicksPerFrame);

        FloatingOriginScene.RebaseIfNeeded(Character.Motor.TransientPosition);
        ApplyTeleports();
        HandleServerReconciliation();
        // Holds prediction after a snapshot that lacked movement state, so no time accrues toward
        // ticks.
        if (_awaitingCompleteSnapshot)
        {
            _tickTimer = 0f;
            _inputLatch.Clear();
            return;
        }

        // Sampled every frame, even with no tick due, so the latch sees each frame's presses.
        CollectInputPayload(out _sampledWireInput);
        // The sample already has zero axes when movement is blocked. Clearing drops anything
        // latched earlier.
        if (ClientInputFocus.BlocksMovement)
            _inputLatch.Clear();
        _inputLatch.Offer(ToMovementInput(_sampledWireInput), Character.Swimming);
        if (_tickTimer < tickDelta) return;
        // Legacy mode runs the pre-simulation update once per frame. Otherwise it runs once per
        // tick inside the loop.
        if (_legacyInterpolation)
            KinematicCharacterSystem.PreSimulationInterpolationUpdate(tickDelta);
        SyncPredictionStructures();
        // Only an out target for TryGetInput. Its value is never read.
        var pendingInput = default(MovementInput);
        // Drain the time accumulated since the last prediction in whole simulation steps.
        while (_tickTimer >= tickDelta)
        {
            _tickTimer -= tickDelta;
            if (!_legacyInterpolation) KinematicCharacterSystem.PreSimulationInterpolationUpdate(tickDelta);

            var input = _inputLatch.Consume(_tick + 1);
            // Copies the frame sample but replaces the one-shot flags with the latched ones, so a
            // jump pressed on a frame with no tick is still sent.
            var wireInput = _sampledWireInput;
            wireInput.tick = ++_tick;
            wireInput.JumpDown = input.Jump;
            wireInput.CrouchDown = input.CrouchPressed;
            wireInput.CrouchUp = input.CrouchReleased;
            wireInput.ProneDown = input.Prone;
            wireInput.RollDown = input.Roll;
            _wireInputs[_tick % BUFFER_SIZE] = wireInput;
            _prediction.Predict(input);
            PresentPrediction(snap: false);
            // Resends up to four recent ticks not yet acknowledged. At tick 100 with ack 98, first
            // is max(97, 99) = 99, so ticks 99 and 100 go out if prediction still holds their
            // input.
            int first = Mathf.Max(_tick - 3, (int)_prediction.AcknowledgedTick + 1);
            for (int resend = first; resend <= _tick; resend++)
                if (_prediction.TryGetInput(resend, out pendingInput)) SendToServer(_wireInputs[resend % BUFFER_SIZE]);
        }

        KinematicCharacterSystem.PostSimulationInterpolationUpdate(tickDelta);
    }

    /// <summary>
    /// The interpolation fraction is the leftover tick time, for example 0.01 s / 0.02 s gives 0.5.
    /// </summary>
    private void LateUpdate()
    {
        if (_legacyInterpolation)
            KinematicCharacterSystem.CustomInterpolationUpdate();
        else
            KinematicCharacterSystem.CustomInterpolationUpdate(_tickTimer / (1f / 50f));
        // Measured right after interpolation so it sees this frame's rendered position.
        MeasureRenderSmoothness();

        // When standing on a moving platform, rotate the camera's planar direction by the
        // platform's interpolated rotation delta so the view turns with it.
        if (CharacterCamera.RotateWithPhysicsMover && Character.Motor.AttachedRigidbody != null)
        {
            CharacterCamera.PlanarDirection = Character.Motor.AttachedRigidbody.GetComponent<PhysicsMover>().RotationDeltaFromInterpolation * CharacterCamera.PlanarDirection;
            CharacterCamera.PlanarDirection = Vector3.ProjectOnPlane(CharacterCamera.PlanarDirection, Character.Motor.CharacterUp).normalized;
        }

        var characterCapsule = Character.Motor.Capsule;
        Character.CameraFollowPoint.localPosition = Vector3.up * (characterCapsule.center.y + characterCapsule.height * 0.5f - MinSpeedFactor);

        HandleCameraInput();
        // The sky's fog and liquid medium are centred on the rendered character.
        if (MapManager.Sky != null) MapManager.Sky.SetMediumFocus(Character.Motor.Transform.position);
    }

    /// <summary>
    /// Only samples frames that are well past a teleport, moving faster than 1 m/s on stable
    /// ground, shorter than 0.05 s and free of corrections.
    /// </summary>
    private void MeasureRenderSmoothness()
    {
        var position = Character.Motor.Transform.position;
        if (_hasRenderedPosition && Time.time - _lastTeleportTime > TeleportGraceSeconds)
        {
            var velocity = Character.Motor.BaseVelocity;
            float expectedStep = velocity.magnitude * Time.deltaTime;
            if (velocity.magnitude > 1f && Character.Motor.GroundingStatus.IsStableOnGround
                && Time.deltaTime < 0.05f && !_correctedThisFrame)
            {
                float actualStep = Vector3.Distance(position, _lastRenderedPosition);
                ++MovingFrames;
                // At 5 m/s over 0.016 s the expected step is 0.08 m, so a step under 0.02 m counts
                // as a stall.
                if (actualStep < expectedStep * 0.25f) ++RenderStallFrames;
                float ratio = actualStep / expectedStep;
                MaxRenderStepRatio = Mathf.Max(MaxRenderStepRatio, ratio);
                var up = Character.Motor.CharacterUp;
                // Vertical displacement minus the vertical distance velocity predicts, isolating
                // unexpected vertical motion.
                float residual = Vector3.Dot(position - _lastRenderedPosition, up) - Vector3.Dot(velocity, up) * Time.deltaTime;
                // Logs at most 12 residuals larger than 0.02 per run.
                if (Mathf.Abs(residual) > 0.02f && _loggedResiduals++ < 12)
                    UnityLogger.Info($"[InputClient] vertical residual {residual:F4} dt={Time.deltaTime:F4} v={velocity.magnitude:F2} vUp={Vector3.Dot(velocity, up):F3} step={actualStep:F3} stepUp={Vector3.Dot(position - _lastRenderedPosition, up):F3} tickTimer={_tickTimer:F4} pos={position} grounded={Character.Motor.GroundingStatus.IsStableOnGround} slope={Character.Motor.GroundingStatus.GroundNormal}");
                MaxVerticalResidual = Mathf.Max(MaxVerticalResidual, Mathf.Abs(residual));
                _verticalResidualSquares += residual * residual;
                _stepRatioSum += ratio;
                _stepRatioSquares += ratio * ratio;
            }
        }
        // Updated on every frame, even skipped ones, so each measured step spans exactly one
        // frame.
        _lastRenderedPosition = position;
        _hasRenderedPosition = true;
        _correctedThisFrame = false;
    }

    public void OnStatePayloadReceived(StatePayload serverState)
    {
        // queue the (possibly) stale snapshot; HandleServerReconciliation keeps only the newest one.
        _receivedStates.Enqueue(serverState);
    }

    public CharacterWorkAction AuthoritativeWorkAction { get; private set; }

    /// <summary>
    /// Queued separately and applied before snapshots in Update.
    /// </summary>
    public void OnTeleportReceived(StatePayload state)
    {
        _receivedTeleports.Enqueue(state);
    }

    /// <summary>
    /// For each queued teleport, builds a reset state from its full movement state if present, or
    /// else from its position alone, then resets or reconciles and snaps the presentation.
    /// </summary>
    private void ApplyTeleports()
    {
        while (_receivedTeleports.TryDequeue(out var teleport))
        {
            LastAuthoritativePosition = teleport.position;
            LastAuthoritativeFlying = teleport.flying;
            AuthoritativeWorkAction = (CharacterWorkAction)teleport.workAction;
            var origin = new forever.Terrain.Vec3d(teleport.position.x, teleport.position.y, teleport.position.z);
            MovementState resetState;
            if (teleport.movementState != null && teleport.movementState.Length != 0)
            {
                resetState = MovementStateCodec.Decode(teleport.movementState);
                _awaitingCompleteSnapshot = false;
                _hasCompleteMovementSnapshot = true;
            }
            else
            {
                _hasCompleteMovementSnapshot = false;
                resetState = MovementState.At(origin);
                // A negative tick is stored as 0 in the bare state.
                resetState.LastTick = teleport.tick < 0 ? 0 : teleport.tick;
            }
            // A negative tick forces a hard reset that also discards latched input, the wire-input
            // ring and queued snapshots.
            if (teleport.tick < 0)
            {
                _prediction.Reset(resetState);
                _inputLatch.Clear();
                System.Array.Clear(_wireInputs, 0, _wireInputs.Length);
                while (_receivedStates.TryDequeue(out _)) { }
            }
            else if (!_prediction.Reconcile(resetState, acceptCurrentAcknowledgement: true)) _prediction.Reset(resetState);
            // Local counters adopt prediction's tick and acknowledgement so resends and ignored
            // snapshots line up with it.
            _tick = (int)_prediction.State.LastTick;
            _lastReconciledTick = (int)_prediction.AcknowledgedTick;
            _facing = teleport.rotation * Vector3.forward;
            PresentPrediction(snap: true);
            FloatingOriginScene.RebaseIfNeeded(Character.Motor.TransientPosition);
            CharacterCamera.ResetDelayedFollow();
            MapManager.EnsureGroundNow(Character.Motor.TransientPosition);
            Teleports++;
            _lastTeleportTime = Time.time;
            LastTeleportTarget = teleport.position;
            // Zeroing the timer prevents catch-up ticks that span the teleport.
            _tickTimer = 0f;
        }
    }

    private void SendToServer(InputPayload inputPayload)
    {

        NetworkPacket pck = new NetworkPacket
        {
            PacketType = 0x5,    // PLAYER_INPUT
            PacketData = UnitySerializer.Serialize(inputPayload),
            Tick = inputPayload.tick
        };

        GameClient.NetworkClient.Send(pck);
    }

    /// <summary>
    /// Drains every queued snapshot but reconciles only the highest tick. Each drained snapshot
    /// still counts toward StatesReceived.
    /// </summary>
    void HandleServerReconciliation()
    {
        var hasLatest = false;
        var latest = default(StatePayload);
        while (_receivedStates.TryDequeue(out var serverState))
        {
            StatesReceived++;
            if (!hasLatest || serverState.tick > latest.tick)
            {
                latest = serverState;
                hasLatest = true;
            }
        }
        if (!hasLatest || latest.tick <= _lastReconciledTick) return;
        if (latest.movementState == null || latest.movementState.Length == 0)
        {
            // The error is logged only once, but every such snapshot sets the waiting flag.
            if (!_reportedMissingSnapshot) UnityLogger.Error("[InputClient] authoritative movement snapshot missing; shared prediction requires the current simulation-host protocol");
            _reportedMissingSnapshot = true;
            _awaitingCompleteSnapshot = true;
            return;
        }
        // Set before decoding and cleared only after the tick check passes, so a throwing decode
        // or mismatch leaves Update holding prediction.
        _awaitingCompleteSnapshot = true;
        var authoritativeState = MovementStateCodec.Decode(latest.movementState);
        if (authoritativeState.LastTick != latest.tick) throw new System.FormatException("movement_ack_tick_mismatch");
        _awaitingCompleteSnapshot = false;
        LastAuthoritativePosition = latest.position;
        LastAuthoritativeFlying = latest.flying;
        AuthoritativeWorkAction = (CharacterWorkAction)latest.workAction;
        // When prediction rejects the state, counters and presentation stay unchanged.
        if (!_prediction.Reconcile(authoritativeState, acceptCurrentAcknowledgement: !_hasCompleteMovementSnapshot)) return;
        _hasCompleteMovementSnapshot = true;
        _tick = (int)_prediction.State.LastTick;
        _lastReconciledTick = (int)_prediction.AcknowledgedTick;
        float residual = (float)_prediction.LastPositionError;
        // 0.5 counts as a correction that is blended. 2.5, or lost history, also counts as a snap
        // and is presented without blending.
        if (residual > 0.1f || _prediction.HistoryLost)
        {
            Corrections++;
            _correctedThisFrame = true;
            if (residual >= SnapDistance || _prediction.HistoryLost) Snaps++;
            if (Corrections <= MaxLoggedCorrections)
                UnityLogger.Info($"[InputClient] shared correction {residual:F6} ack={latest.tick} replay={_prediction.Pending} historyLost={_prediction.HistoryLost}");
        }
        PresentPrediction(snap: _prediction.HistoryLost || residual >= SnapDistance);
    }

    public int UnlockedOrbitFrames { get; private set; }
    public float UnlockedOrbitDegrees { get; private set; }

    /// <summary>
    /// The finally block ends the trace zone even if camera input throws.
    /// </summary>
    void HandleCameraInput()
    {
        long zone = FrameTrace.Begin();
        try { UpdateCameraInput(); } finally { FrameTrace.End(FrameTrace.Camera, zone); }
    }

    private void UpdateCameraInput()
    {
        float verticalAxis = Input.GetAxisRaw(MouseYInput);
        float horizontalAxis = Input.GetAxisRaw(MouseXInput);
        var mouseLook = new Vector3(horizontalAxis, verticalAxis, 0f);
        // Mouse look is applied only while the cursor is locked or the middle button is held, and
        // gameplay is not blocked.
        if (!(Cursor.lockState == CursorLockMode.Locked || Input.GetMouseButton(2)) || ClientInputFocus.BlocksGameplay)
            mouseLook = Vector3.zero;
        // clear scroll over real UI (hover/drag), but keep it during gameplay captures
        // so a chat or pane key never starves the camera of zoom.
        float scroll = ClientInputFocus.BlocksCameraScroll ? 0f : -Input.GetAxis(MouseScrollInput);
        // AdjustSpeed receives the raw wheel direction. When shift is held the wheel is consumed
        // for speed and does not zoom.
        if (!ClientInputFocus.BlocksGameplay && AdjustSpeed(-scroll)) scroll = 0f;
        float sensitivity = UserSettings.UiNumber("mouseSensitivity", 1f);
        CharacterCamera.MaxDistance = UserSettings.UiNumber("maxZoomDistance", 40f);
        // Keeps the current zoom within a maximum that may have just shrunk.
        CharacterCamera.TargetDistance = Mathf.Min(CharacterCamera.TargetDistance, CharacterCamera.MaxDistance);
        var before = CharacterCamera.transform.rotation;
        CharacterCamera.UpdateWithInput(Time.deltaTime, scroll, mouseLook * sensitivity);
        // Counts orbiting done with an unlocked cursor via the middle button.
        if (Cursor.lockState != CursorLockMode.Locked && Input.GetMouseButton(2) && mouseLook.sqrMagnitude > 0f)
        {
            ++UnlockedOrbitFrames;
            UnlockedOrbitDegrees += Quaternion.Angle(before, CharacterCamera.transform.rotation);
        }
        if (!ClientInputFocus.BlocksGameplay && Input.GetKeyDown(KeyBindings.Get("perspective")))
            CharacterCamera.TargetDistance = ClientCameraPreferences.ToggleDistance(
                CharacterCamera.TargetDistance, ref previousThirdPersonDistance, CharacterCamera.DefaultDistance, CharacterCamera.MaxDistance);
    }

    /// <summary>
    /// Carried by reference into ToggleDistance so the perspective key can return to the earlier
    /// distance.
    /// </summary>
    private float previousThirdPersonDistance;
    public void ResetCameraDistance()
    {
        previousThirdPersonDistance = 0f;
        if (CharacterCamera != null)
        {
            CharacterCamera.TargetDistance = CharacterCamera.DefaultDistance;
            CharacterCamera.ResetDelayedFollow();
        }
    }

    /// <summary>
    /// Falls back to the default whenever the stored value fails validation.
    /// </summary>
    private static float CameraSetting(string key)
    {
        float value = UserSettings.UiNumber(key, ThirdPersonCameraSettings.Default(key));
        return ThirdPersonCameraSettings.IsValid(key, value) ? value : ThirdPersonCameraSettings.Default(key);
    }

    /// <summary>
    /// Called from Start and on every UserSettings change. It ends by resetting the delayed follow
    /// so new values start clean.
    /// </summary>
    private void ApplyCameraFollowSettings()
    {
        if (CharacterCamera == null) return;
        CharacterCamera.DelayedThirdPersonFollow = true;
        CharacterCamera.FollowDeadzone = CameraSetting("cameraFollowDeadzone");
        CharacterCamera.FollowDelay = CameraSetting("cameraFollowDelay");
        CharacterCamera.FollowSmoothTime = CameraSetting("cameraFollowSmoothTime");
        CharacterCamera.RotationDelay = CameraSetting("cameraRotationDelay");
        CharacterCamera.RotationSmoothTime = CameraSetting("cameraRotationSmoothTime");
        CharacterCamera.ResetDelayedFollow();
    }

    // ---- speed & walk/run state ---------------------------------
    //
    // MaxStableMoveSpeed is the full speed; the fraction currently applied
    // (SpeedFactor while walking, 1 while running) is what gets sent as the
    // input magnitude.

    public const float MinSpeedFactor = 0.2f;                    // never walk slower than this fraction
    public const float DefaultSpeedFactor = 0.45f;               // initial fraction
    private const float SpeedStepPerWheel = 0.5f;                // per scroll wheel notch while shift is held
    private const float SpeedPerSecond = 0.6f;                   // per second while a +/- key is held


    /// <summary>
    /// Records whether the current shift hold was used for a wheel step or shift-W. A used hold
    /// does not toggle run.
    /// </summary>
    private static bool shiftUsed;
    public static bool Running { get; private set; }
    /// <summary>
    /// Forces the forward axis to 1 unless the player is pressing backward.
    /// </summary>
    public static bool AutoForward { get; private set; }
    /// <summary>Enable or release the run latch without emitting a movement input packet.</summary>
    public static void SetAutoRun(bool on) { AutoForward = on; Running = on; }
    /// <summary>
    /// Set from -renderInterpolation legacy. It selects per-frame instead of per-tick
    /// pre-simulation updates.
    /// </summary>
    private bool _legacyInterpolation;

    /// <summary>Adjusts the movement speed; returns true when shift is held (shift+wheel owns
    /// the notches even at full speed, so the scroll can't slide into camera zoom).</summary>
    private bool AdjustSpeed(float wheel)
    {
        // From 0.45, holding plus for 0.5 s adds 0.3 to give 0.75. Results are clamped to [0.2,
        // 1]. The zero key resets to the default before the frame's notches are applied.
        float before = SpeedFactor;
        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        float notches = shift ? wheel * SpeedStepPerWheel : 0f;
        if (shift && wheel != 0f) shiftUsed = true;
        if (Input.GetKey(KeyCode.KeypadPlus) || Input.GetKey(KeyCode.Plus) || Input.GetKey(KeyCode.Equals)) notches += SpeedPerSecond * Time.deltaTime;
        if (Input.GetKey(KeyCode.KeypadMinus) || Input.GetKey(KeyCode.Minus)) notches -= SpeedPerSecond * Time.deltaTime;
        if (Input.GetKeyDown(KeyCode.Keypad0) || Input.GetKeyDown(KeyCode.Alpha0)) SpeedFactor = DefaultSpeedFactor;
        if (notches != 0f)
            SpeedFactor = Mathf.Clamp(SpeedFactor + notches, MinSpeedFactor, 1f);
        // The toast appears only when the factor actually changed.
        if (!Mathf.Approximately(before, SpeedFactor)) ShowSpeed();
        return shift;  // shift+scroll is the keyboard's speed control, never camera zoom
    }

    /// <summary>Shift-W toggles auto-forward; a plain W or S cancels it.
    /// Releasing Shift toggles run, unless shift was used (with the mouse
    /// scroll or shift-W) since the key went down.</summary>
    private void UpdateRunToggles()
    {
        bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        bool shiftDown = Input.GetKeyDown(KeyCode.LeftShift) || Input.GetKeyDown(KeyCode.RightShift);
        bool shiftUp = Input.GetKeyUp(KeyCode.LeftShift) || Input.GetKeyUp(KeyCode.RightShift);
        if (shiftDown) shiftUsed = false;  // the hold starts fresh
        if (Input.GetKeyDown(KeyCode.W))
        {
            if (shiftHeld) { AutoForward = !AutoForward; shiftUsed = true; }  // shift-W is always a toggle
            else AutoForward = false;                                          // a plain W is manual, not armed
        }
        if (Input.GetKeyDown(KeyCode.S)) AutoForward = false;
        // Run toggles on release only if the hold was unused and neither shift key is still down.
        if (shiftUp && !shiftUsed && !shiftHeld) { Running = !Running; ShowSpeed(); }
    }

    /// <summary>Speed toast: the percent of max plus the resulting m/s, from the
    /// slope-limited move speed (MaxStableMoveSpeed) and the immersion damping
    /// (MoveSpeedFactor).</summary>
    private void ShowSpeed()
    {
        // With MaxStableMoveSpeed 10 and MoveSpeedFactor 1, walking at 0.45 shows 45 and 4.5 m/s.
        float factor = Running ? 1f : SpeedFactor;
        float speed = Character.MaxStableMoveSpeed * factor * Character.MoveSpeedFactor;
        ClientToast.Show(string.Format(CultureInfo.CurrentCulture, Localization.Ui("speed_changed"),
            Mathf.RoundToInt(factor * 100f), 100, speed));
    }

    /// <summary>
    /// Latches one-shot presses into the Was flags, which persist until CollectInputPayload clears
    /// them, including across frames where Update returns before sampling.
    /// </summary>
    void GetKeysDown()
    {
        if (!ClientInputFocus.BlocksMovement) UpdateRunToggles();

        KeyCode rollKey = KeyBindings.Get("roll");
        if (ClientInputFocus.BlocksMovement)
        {
            WasJumpDown = WasCrouchDown = WasCrouchUp = WasRollDown = WasProneDown = false;
            // While movement is blocked, the gesture gate is still told whether roll is held.
            _gestures.Block(Input.GetKey(rollKey));
            return;
        }

        bool motionBlocked = ClientInputFocus.BlocksMotionGestures;
        if (!WasJumpDown) WasJumpDown = Input.GetKeyDown(KeyBindings.Get("jump"));
        bool crouchDown = Input.GetKeyDown(KeyBindings.Get("crouch"));
        if (crouchDown) WasCrouchDown = true;
        if (_gestures.Prone(motionBlocked, crouchDown, Time.unscaledTimeAsDouble)) WasProneDown = true;
        if (!WasCrouchUp) WasCrouchUp = Input.GetKeyUp(KeyBindings.Get("crouch"));
        // Any axis beyond 0.1, or auto-forward, counts as a movement request for the roll gesture.
        bool movementRequest = AutoForward || Mathf.Abs(Input.GetAxisRaw(VerticalInput)) > 0.1f || Mathf.Abs(Input.GetAxisRaw(HorizontalInput)) > 0.1f;
        if (_gestures.Roll(motionBlocked, Input.GetKeyDown(rollKey), Input.GetKey(rollKey), movementRequest)) WasRollDown = true;
        if (Input.GetKeyDown(KeyBindings.Get("cursorLock")))
        {
            if (Cursor.lockState != CursorLockMode.Locked) Cursor.lockState = CursorLockMode.Locked;
            else Cursor.lockState = CursorLockMode.None;
            Cursor.visible = (Cursor.lockState == CursorLockMode.Locked ? false : true);
        }
    }

    private const string MouseXInput = "Mouse X";
    private const string MouseYInput = "Mouse Y";
    private const string MouseScrollInput = "Mouse ScrollWheel";
    private const string HorizontalInput = "Horizontal";
    private const string VerticalInput = "Vertical";
    /// <summary>
    /// Set by GetKeysDown at the start of Update and cleared by CollectInputPayload after sampling.
    /// </summary>
    private bool WasJumpDown;
    private bool WasCrouchDown;
    private bool WasCrouchUp;
    private bool WasRollDown;
    private bool WasProneDown;

    /// <summary>
    /// Builds one frame's payload. A diagonal of (1, 1) is clamped to about (0.707, 0.707), then
    /// walking at 0.45 gives about 0.318 on each axis.
    /// </summary>
    private void CollectInputPayload(out InputPayload inputPayload)
    {
        inputPayload = default;
        bool inputLocked = ClientInputFocus.BlocksMovement;
        float verticalInputRaw = inputLocked ? 0f : Input.GetAxisRaw(VerticalInput);
        if (AutoForward && verticalInputRaw >= 0) verticalInputRaw = 1;
        float horizontalInputRaw = inputLocked ? 0f : Input.GetAxisRaw(HorizontalInput);
        Vector2 inputVector = Vector2.ClampMagnitude(new Vector2(horizontalInputRaw, verticalInputRaw), 1f) * (Running ? 1f : SpeedFactor);
        inputPayload.MoveAxisForward = ClientTestAutomation.OverrideForward(inputVector.y);
        inputPayload.MoveAxisRight = ClientTestAutomation.OverrideRight(inputVector.x);
        inputPayload.CameraRotation = ClientTestAutomation.OverrideCameraRotation(CharacterCamera.Transform.rotation);
        inputPayload.JumpDown = WasJumpDown || ClientTestAutomation.ConsumeJump();
        inputPayload.CrouchDown = WasCrouchDown;
        // A crouch release is sent only in a sample with no crouch press.
        inputPayload.CrouchUp = WasCrouchUp && WasCrouchDown == false;
        inputPayload.RollDown = WasRollDown;
        inputPayload.ProneDown = WasProneDown;
        // Flying and swimming send held jump and crouch states instead of edges, with crouch-up
        // whenever crouch is not held.
        if (Character.Flying || Character.Swimming)
        {
            inputPayload.JumpDown = !inputLocked && (Input.GetKey(KeyBindings.Get("jump")) || ClientTestAutomation.FlightAscentRequested);
            inputPayload.CrouchDown = !inputLocked && Input.GetKey(KeyBindings.Get("crouch"));
            inputPayload.CrouchUp = inputPayload.CrouchDown == false;
        }
        WasJumpDown = WasRollDown = WasProneDown = false;
        // When press and release fall in the same sample, the press goes out now and the kept
        // release goes out in the next sample.
        WasCrouchUp = WasCrouchUp && WasCrouchDown;
        WasCrouchDown = false;
    }
}
