/*
 * Converts Unity types and the tick payloads to and from protobuf-net byte arrays. Vector3 and
 * Quaternion values, and the payload structs holding them, are first mapped field by field onto
 * S-prefixed surrogate types. The generic Serialize<T> and Deserialize<T> then write or read those
 * surrogates through a MemoryStream. Decoding runs the same chain backwards: bytes become a
 * surrogate, and the surrogate becomes the Unity or payload type. The remaining helpers decode
 * single primitives or NetEntityData, or persist any protobuf-serializable value to a file.
 */
using System.IO;
using forever.Networking;
using forever.Networking.Serializers;
using forever.Networking.Types;

using ProtoBuf;
using UnityEngine;


namespace forever.Networking.Serializers {
    public static class UnitySerializer {

        /// <summary>
        /// Reads the whole array as one SVector3 message; a null array makes the MemoryStream
        /// constructor throw.
        /// </summary>
        public static SVector3 ToSVector3(this byte[] data) {
            using (var stream = new MemoryStream(data)) {
                return Serializer.Deserialize<SVector3>(stream);
            }
        }
        public static SVector3 ToSVector3(this Vector3 Vector3) {
            return new SVector3 { X = Vector3.x, Y = Vector3.y, Z = Vector3.z };
        }

        /// <summary>
        /// Overload resolution picks the generic Serialize&lt;T&gt; for the SVector3, since no
        /// overload takes that type directly.
        /// </summary>
        public static byte[] Serialize(this Vector3 value) {
            return ToSVector3(value).Serialize();
        }

        /// <summary>
        /// Decodes in two steps: bytes to SVector3, then SVector3 to Vector3.
        /// </summary>
        public static Vector3 ToVector3(this byte[] data) {
            return data.ToSVector3().ToVector3();
        }
        public static Vector3 ToVector3(this SVector3 SVector3) {
            return new Vector3(SVector3.X, SVector3.Y, SVector3.Z);
        }

        // Quaternion
        public static SQuaternion ToSQuaternion(this byte[] data) {
            using (var stream = new MemoryStream(data)) {
                return Serializer.Deserialize<SQuaternion>(stream);
            }
        }
        /// <summary>
        /// W is copied along with X, Y and Z, and the Quaternion constructor does not normalize, so
        /// components round-trip unchanged.
        /// </summary>
        public static SQuaternion ToSQuaternion(this Quaternion Quaternion) {
            return new SQuaternion { X = Quaternion.x, Y = Quaternion.y, Z = Quaternion.z, W = Quaternion.w };
        }

        public static byte[] Serialize(this Quaternion value) {
            return ToSQuaternion(value).Serialize();
        }

        public static Quaternion ToQuaternion(this byte[] data) {
            return data.ToSQuaternion().ToQuaternion();
        }
        public static Quaternion ToQuaternion(this SQuaternion SQuaternion) {
            return new Quaternion(SQuaternion.X, SQuaternion.Y, SQuaternion.Z, SQuaternion.W);
        }

        // InputPayload
        public static byte[] Serialize(this InputPayload value) {
            // Goes through SInputPayload so CameraRotation travels as an SQuaternion, the only
            // field that needs converting.
            var serialized = value.ToSInputPayload();
            return serialized.Serialize();
        }

        /// <summary>
        /// Expects bytes written by Serialize(InputPayload); they are read as SInputPayload, never
        /// directly as InputPayload.
        /// </summary>
        public static InputPayload DeserializeInputPayload(this byte[] data) {
            var SInputPayload = Deserialize<SInputPayload>(data);
            return SInputPayload.ToInputPayload();
        }

        /// <summary>
        /// Tick, axes and flags copy across unchanged; only the camera rotation is converted.
        /// </summary>
        public static SInputPayload ToSInputPayload(this InputPayload InputPayload) {
            return new SInputPayload {
                Tick = InputPayload.tick,
                moveAxisForward = InputPayload.MoveAxisForward,
                moveAxisRight = InputPayload.MoveAxisRight,
                cameraRotation = InputPayload.CameraRotation.ToSQuaternion(),
                jumpDown = InputPayload.JumpDown,
                crouchDown = InputPayload.CrouchDown,
                crouchUp = InputPayload.CrouchUp,
                rollDown = InputPayload.RollDown,
                proneDown = InputPayload.ProneDown,
            };
        }

        public static InputPayload ToInputPayload(this SInputPayload SInputPayload) {
            return new InputPayload {
                tick = SInputPayload.Tick,
                MoveAxisForward = SInputPayload.moveAxisForward,
                MoveAxisRight = SInputPayload.moveAxisRight,
                CameraRotation = SInputPayload.cameraRotation.ToQuaternion(),
                JumpDown = SInputPayload.jumpDown,
                CrouchDown = SInputPayload.crouchDown,
                CrouchUp = SInputPayload.crouchUp,
                RollDown = SInputPayload.rollDown,
                ProneDown = SInputPayload.proneDown,
            };
        }

        // StatePayload
        public static byte[] Serialize(this StatePayload value) {
            var serialized = value.ToSStatePayload();
            return serialized.Serialize();
        }

        public static StatePayload DeserializeStatePayload(this byte[] data) {
            var SStatePayload = Deserialize<SStatePayload>(data);
            return SStatePayload.ToStatePayload();
        }

        /// <summary>
        /// movementState is handed to the surrogate by reference, not copied, so both share one
        /// array.
        /// </summary>
        public static SStatePayload ToSStatePayload(this StatePayload StatePayload) {
            return new SStatePayload {
                Tick = StatePayload.tick,
                Position = StatePayload.position.ToSVector3(),
                Rotation = StatePayload.rotation.ToSQuaternion(),
                Velocity = StatePayload.velocity.ToSVector3(),
                Flying = StatePayload.flying,
                Posture = StatePayload.posture,
                rollRemaining = StatePayload.rollRemaining,
                rollCooldown = StatePayload.rollCooldown,
                crouchHeld = StatePayload.crouchHeld,
                workAction = StatePayload.workAction,
                movementState = StatePayload.movementState
            };
        }

        /// <summary>
        /// A null Velocity in the surrogate decodes as Vector3.zero instead of being converted.
        /// </summary>
        public static StatePayload ToStatePayload(this SStatePayload SStatePayload) {
            return new StatePayload {
                tick = SStatePayload.Tick,
                position = SStatePayload.Position.ToVector3(),
                rotation = SStatePayload.Rotation.ToQuaternion(),
                velocity = SStatePayload.Velocity?.ToVector3() ?? Vector3.zero,
                flying = SStatePayload.Flying,
                posture = SStatePayload.Posture,
                rollRemaining = SStatePayload.rollRemaining,
                rollCooldown = SStatePayload.rollCooldown,
                crouchHeld = SStatePayload.crouchHeld,
                workAction = SStatePayload.workAction,
                movementState = SStatePayload.movementState
            };
        }

        /// <summary>
        /// NetEntityData is deserialized directly, with no surrogate step.
        /// </summary>
        public static NetEntityData DeserializeNetEntityData(this byte[] data) {
            return Deserialize<NetEntityData>(data);
        }

        /// <summary>
        /// Decodes a bare protobuf-net int; ToFloat and ToSString below follow the same pattern for
        /// their types.
        /// </summary>
        public static int ToInt32(this byte[] data) {
            using (var stream = new MemoryStream(data)) {
                return Serializer.Deserialize<int>(stream);
            }
        }

        public static float ToFloat(this byte[] data) {
            using (var stream = new MemoryStream(data)) {
                return Serializer.Deserialize<float>(stream);
            }
        }

        public static string ToSString(this byte[] data) {
            using (var stream = new MemoryStream(data)) {
                return Serializer.Deserialize<string>(stream);
            }
        }

        /// <summary>
        /// Serves every surrogate and any other protobuf-net contract type; ToArray copies the
        /// buffer out before the stream is disposed, so the returned array stays valid.
        /// </summary>
        public static byte[] Serialize<T>(this T value) {
            using (var stream = new MemoryStream()) {
                Serializer.Serialize(stream, value);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Not an extension method, so callers pass the bytes as an argument; the stream spans the
        /// whole array.
        /// </summary>
        public static T Deserialize<T>(byte[] bytes) {
            using (var stream = new MemoryStream(bytes)) {
                return Serializer.Deserialize<T>(stream);
            }
        }

        /// <summary>
        /// Inside this generic method, Serialize(data) binds to Serialize&lt;T&gt; at compile time,
        /// so a Vector3, Quaternion or payload passed here goes to protobuf-net as is, not through
        /// its surrogate; File.WriteAllBytes replaces any existing file.
        /// </summary>
        public static void SaveToFile<T>(T data, string filePath) {
            var bytes = Serialize(data);
            File.WriteAllBytes(filePath, bytes);
        }

        /// <summary>
        /// Reads the whole file into memory and decodes it as T; File.ReadAllBytes throws if the
        /// path does not exist.
        /// </summary>
        public static T LoadFromFile<T>(string filePath) {
            var bytes = File.ReadAllBytes(filePath);
            return Deserialize<T>(bytes);
        }
    }
}
