/*
 * Round-trips Unity vectors and quaternions, input and state payloads and entity data through
 * their serializers, and pins the defaults and equality rules the readers and payload types keep.
 * Each test builds a value, serializes it, reads it back and compares the fields.
 */
using forever.Networking;
using forever.Networking.Serializers;
using forever.Networking.Types;
using UnityEngine;
using Xunit;

namespace Program.Tests.Networking
{
    public class SerializerTests
    {
        [Fact]
        public void UnityValuesPayloadsAndEntitiesRoundTrip()
        {
            var position = new Vector3(1.5f, -2.25f, 1e6f);
            var rotation = new Quaternion(0.1f, 0.2f, 0.3f, 0.927362f);
            // Unity's Equals compares components exactly, unlike its approximate ==, so the
            // serializers must keep full float precision, including the large 1e6 coordinate.
            Assert.True(position.Serialize().ToVector3().Equals(position));
            Assert.True(rotation.Serialize().ToQuaternion().Equals(rotation));

            var input = new InputPayload { tick = 41, MoveAxisForward = 1, MoveAxisRight = -0.5f, CameraRotation = rotation, JumpDown = true, ProneDown = true };
            InputPayload inputBack = input.Serialize().DeserializeInputPayload();
            // == and GetHashCode must both agree after the round trip, so every field that
            // equality reads has to be carried through.
            Assert.True(inputBack == input);
            Assert.Equal(input.GetHashCode(), inputBack.GetHashCode());

            var state = new StatePayload { tick = 42, position = position, rotation = rotation, velocity = new Vector3(0, 3, 0), flying = true, posture = 2,
                rollRemaining = 0.25f, rollCooldown = 1, crouchHeld = true, workAction = 5, movementState = new byte[] { 9, 8, 7 } };
            StatePayload stateBack = state.Serialize().DeserializeStatePayload();
            Assert.Equal(42, stateBack.tick);
            Assert.True(stateBack.position.Equals(position) && stateBack.rotation.Equals(rotation) && stateBack.velocity.Equals(state.velocity));
            Assert.Equal((true, 2, 0.25f, 1f, true, 5), (stateBack.flying, stateBack.posture, stateBack.rollRemaining, stateBack.rollCooldown, stateBack.crouchHeld, stateBack.workAction));
            Assert.Equal(state.movementState, stateBack.movementState);

            var entity = new NetEntityData { Tick = 7, Type = 2, worldEntityId = "e-1", positionX = 3, rotationW = 1, displayName = "Anna", sampleTime = 12.5, motionState = 4 };
            NetEntityData entityBack = entity.Serialize().DeserializeNetEntityData();
            // bodyAsset is never set on the original, yet it reads back as an empty string rather
            // than null.
            Assert.Equal((7, 2, "e-1", 3f, 1f, "Anna", 12.5, 4, ""),
                (entityBack.Tick, entityBack.Type, entityBack.worldEntityId, entityBack.positionX, entityBack.rotationW, entityBack.displayName, entityBack.sampleTime, entityBack.motionState, entityBack.bodyAsset));
        }

        [Fact]
        public void StateWithoutVelocityReadsAsStanding()
        {
            // The state is written through the wire struct with no velocity and no movement state;
            // the reader fills velocity with zero and leaves movementState null.
            byte[] bytes = new SStatePayload { Tick = 3, Position = new SVector3 { X = 1 }, Rotation = new SQuaternion { W = 1 } }.Serialize();
            StatePayload state = bytes.DeserializeStatePayload();
            Assert.True(state.velocity.Equals(Vector3.zero));
            Assert.Null(state.movementState);
        }

        [Fact]
        public void InputEqualityCoversEveryFieldAndRefusesNaN()
        {
            var rotation = new Quaternion(0, 0.6f, 0, 0.8f);
            var a = new InputPayload { tick = 5, MoveAxisForward = 1, CameraRotation = rotation };
            // This is a struct copy, so the comparison is between two equal values.
            var same = a;
            Assert.True(a == same);
            // Only CrouchUp differs, so equality must also compare the boolean buttons.
            Assert.True(a != new InputPayload { tick = 5, MoveAxisForward = 1, CameraRotation = rotation, CrouchUp = true });
            var nan = new InputPayload { tick = 5, MoveAxisForward = float.NaN, CameraRotation = rotation };
            var nanCopy = nan;
            // NaN never equals itself, so a payload holding NaN is unequal to its own copy and
            // even to itself through Equals.
            Assert.False(nan == nanCopy);
            Assert.False(nan.Equals(nan));
        }
    }
}
