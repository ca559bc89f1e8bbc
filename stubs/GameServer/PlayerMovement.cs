// Stand-in for the game server's movement host: one player's authoritative movement, 002's
// KinematicCharacterSolver over the world the client predicts on (the server's ProceduralMovementWorld with the completed
// modules' solids, shared by the players), stepped on the
// client's PLAYER_INPUT ticks (InputPayload via UnitySerializer) and answered as STATE_PAYLOAD in the
// form 001 InputClient reconciles (SStatePayload, movementState = MovementStateCodec bytes).
using forever.Movement;
using forever.Networking;
using forever.Networking.Serializers;
using forever.RuntimeSupport;
using forever.Terrain;
using UnityEngine;

namespace GameServer
{
    sealed class PlayerMovement
    {
        readonly Server server;
        readonly KinematicCharacterSolver solver;
        MovementState state;
        bool started;
        /// <summary>The way the player last faced; a still player goes on facing it, also across a teleport.</summary>
        Vec3d faced;

        public Vec3d Position => state.Position;
        public MovementState State => state;

        public PlayerMovement(Server server, Vec3d spawn)
        {
            this.server = server;
            solver = new KinematicCharacterSolver(server.Movement, server.Structures);
            state = MovementState.At(spawn);
        }

        /// <summary>Upright on the planet (up radial), facing along the velocity, else along the camera, else as it faced.</summary>
        public Quaternion Rotation(Vec3d camera = default)
        {
            var up = state.Position.Normalized();
            var facing = MovementMath.Tangent(state.Velocity, up);
            if (facing.LengthSquared < 0.01) facing = MovementMath.TangentDirection(camera, up);
            if (facing.LengthSquared == 0) facing = MovementMath.TangentDirection(faced, up);
            if (facing.LengthSquared == 0) facing = MovementMath.AnyTangent(up);
            faced = facing;
            return Quaternion.LookRotation(V(facing.Normalized()), V(up));
        }

        /// <summary>Steps the input's tick; null for a tick already simulated (the client resends its last unacknowledged ticks).</summary>
        public byte[] Step(byte[] data)
        {
            InputPayload input = data.DeserializeInputPayload();
            if (started && input.tick <= state.LastTick) return null;
            // The client counts ticks from its own start: its first tick, or one after a gap, continues from the current state.
            if (!started || input.tick > state.LastTick + 1) state.LastTick = input.tick - 1;
            started = true;
            var rotation = input.CameraRotation;
            var move = new MovementInput
            {
                Tick = input.tick, Forward = input.MoveAxisForward, Right = input.MoveAxisRight,
                CameraForward = MovementMath.CameraForward(rotation.x, rotation.y, rotation.z, rotation.w),
                Jump = input.JumpDown, CrouchPressed = input.CrouchDown, CrouchReleased = input.CrouchUp, Prone = input.ProneDown, Roll = input.RollDown,
            };
            // Players share the vegetation scatter.
            lock (server.Vegetation) solver.Step(ref state, in move, MovementPrediction.TickSeconds);
            return Payload(input.tick, Rotation(move.CameraForward));
        }

        /// <summary>Puts the player at rest at a point on its current tick (a teleport), in the same form.</summary>
        public byte[] Teleport(Vec3d position)
        {
            // Under the step's lock: an admin may move another player while its session steps.
            lock (server.Vegetation)
            {
                var tick = state.LastTick;
                state = MovementState.At(position);
                state.LastTick = tick;
                return Payload((int)tick, Rotation());
            }
        }

        byte[] Payload(int tick, Quaternion rotation)
        {
            return new StatePayload
            {
                tick = tick,
                position = V(state.Position), velocity = V(state.Velocity),
                rotation = rotation,
                flying = state.Posture == CharacterPosture.Flying, posture = (int)state.Posture,
                rollRemaining = state.RollRemaining, rollCooldown = state.RollCooldown,
                movementState = MovementStateCodec.Encode(state),
            }.Serialize();
        }

        static Vector3 V(Vec3d v) => new((float)v.X, (float)v.Y, (float)v.Z);
    }
}
