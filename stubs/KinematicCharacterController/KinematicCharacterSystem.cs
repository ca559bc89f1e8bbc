// Stand-in for the KinematicCharacterController package's KinematicCharacterSystem (registers motors and
// movers, simulates the motors and interpolates their poses), its KCCSettings and PhysicsMover.
using System.Collections.Generic;
using UnityEngine;

namespace KinematicCharacterController
{
    public class KCCSettings
    {
        public bool AutoSimulation = true;
        public bool Interpolate = true;
    }

    public class KinematicCharacterSystem : MonoBehaviour
    {
        static KinematicCharacterSystem instance;
        static float lastInterpolationStartTime = -1f, lastInterpolationDeltaTime = -1f;
        public static List<KinematicCharacterMotor> CharacterMotors = new();
        internal static List<PhysicsMover> PhysicsMovers = new();
        public static KCCSettings Settings;

        public static void EnsureCreation()
        {
            if (instance != null) return;
            // In the package the system's object is also kept across scene loads, and its settings
            // are a ScriptableObject instance; here the object is an ordinary one and the settings
            // are a plain object.
            instance = new GameObject("KinematicCharacterSystem").AddComponent<KinematicCharacterSystem>();
            Settings = new KCCSettings();
        }

        // The package simulates in FixedUpdate; the stand-in frame loop has no fixed step, so this runs once a frame.
        void Update()
        {
            if (!Settings.AutoSimulation) return;
            if (Settings.Interpolate) PreSimulationInterpolationUpdate(Time.deltaTime);
            Simulate(Time.deltaTime);
            if (Settings.Interpolate) PostSimulationInterpolationUpdate(Time.deltaTime);
        }

        void LateUpdate()
        {
            if (Settings.Interpolate) CustomInterpolationUpdate();
        }

        public static void Simulate(float deltaTime)
        {
            // Physics movers take no part in the step here, while the package moves each mover and
            // updates its velocity alongside the two motor phases.
            foreach (KinematicCharacterMotor motor in CharacterMotors.ToArray()) motor.UpdatePhase1(deltaTime);
            foreach (KinematicCharacterMotor motor in CharacterMotors.ToArray())
            {
                motor.UpdatePhase2(deltaTime);
                motor.Transform.SetPositionAndRotation(motor.TransientPosition, motor.TransientRotation);
            }
        }

        public static void PreSimulationInterpolationUpdate(float deltaTime)
        {
            foreach (KinematicCharacterMotor motor in CharacterMotors)
            {
                motor.InitialTickPosition = motor.TransientPosition;
                motor.InitialTickRotation = motor.TransientRotation;
                motor.Transform.SetPositionAndRotation(motor.TransientPosition, motor.TransientRotation);
            }
        }

        public static void PostSimulationInterpolationUpdate(float deltaTime)
        {
            lastInterpolationStartTime = Time.time;
            lastInterpolationDeltaTime = deltaTime;
            foreach (KinematicCharacterMotor motor in CharacterMotors)
                motor.Transform.SetPositionAndRotation(motor.InitialTickPosition, motor.InitialTickRotation);
        }

        public static void CustomInterpolationUpdate() =>
            CustomInterpolationUpdate(Mathf.Clamp01((Time.time - lastInterpolationStartTime) / lastInterpolationDeltaTime));

        // Poses between the last tick's start and its result, at the given share of the tick.
        public static void CustomInterpolationUpdate(float interpolationFactor)
        {
            foreach (KinematicCharacterMotor motor in CharacterMotors)
                motor.Transform.SetPositionAndRotation(Vector3.Lerp(motor.InitialTickPosition, motor.TransientPosition, interpolationFactor),
                    Quaternion.Slerp(motor.InitialTickRotation, motor.TransientRotation, interpolationFactor));
            foreach (PhysicsMover mover in PhysicsMovers)
            {
                Quaternion rotation = mover.transform.rotation;
                mover.RotationDeltaFromInterpolation = Quaternion.Inverse(mover.LatestInterpolationRotation) * rotation;
                mover.LatestInterpolationRotation = rotation;
            }
        }
    }

    // A mover's pose is its transform's: nothing in the client gives it a goal pose to move to.
    [RequireComponent(typeof(Rigidbody))]
    public class PhysicsMover : MonoBehaviour
    {
        internal Quaternion LatestInterpolationRotation = Quaternion.identity;
        public Quaternion RotationDeltaFromInterpolation { get; internal set; } = Quaternion.identity;

        void Awake() => LatestInterpolationRotation = transform.rotation;

        void OnEnable()
        {
            KinematicCharacterSystem.EnsureCreation();
            KinematicCharacterSystem.PhysicsMovers.Add(this);
        }

        void OnDisable() => KinematicCharacterSystem.PhysicsMovers.Remove(this);
    }
}
