/*
 * Defines the two value types sent per simulation tick: one holds a tick's player input, the other
 * a snapshot of movement state for that tick. InputPayload compares field by field and builds a
 * combined hash. StatePayload keeps default struct equality. The serializer maps both onto
 * surrogate types before writing them as bytes.
 */
using UnityEngine;

namespace forever.Networking {
    public struct InputPayload {
        public int tick;
        public float MoveAxisForward;
        public float MoveAxisRight;
        public Quaternion CameraRotation;
        public bool JumpDown;
        public bool CrouchDown;
        public bool CrouchUp;
        public bool RollDown;
        public bool ProneDown;

        /// <summary>
        /// Axes and flags compare exactly, while CameraRotation uses Unity's Quaternion ==, which
        /// tests whether two rotations are close rather than identical.
        /// </summary>
        public static bool operator ==(InputPayload i1, InputPayload i2) =>
            i1.tick == i2.tick
            && i1.MoveAxisForward == i2.MoveAxisForward
            && i1.MoveAxisRight == i2.MoveAxisRight
            && i1.CameraRotation == i2.CameraRotation
            && i1.JumpDown == i2.JumpDown
            && i1.CrouchDown == i2.CrouchDown
            && i1.CrouchUp == i2.CrouchUp
            && i1.RollDown == i2.RollDown
            && i1.ProneDown == i2.ProneDown;

        public static bool operator !=(InputPayload i1, InputPayload i2) => !(i1 == i2);

        public override bool Equals(object obj) =>
            obj is InputPayload other && this == other;

        public override int GetHashCode() {
            // Unchecked overflow is fine - we just need a reasonable spread
            unchecked {
                // Multiply-add hashing: with tick 5 the first step gives 17 * 23 + 5 = 396, and
                // each later field multiplies the running value by 23 before adding its own hash,
                // so field order changes the result.
                int hash = 17;
                hash = hash * 23 + tick.GetHashCode();
                hash = hash * 23 + MoveAxisForward.GetHashCode();
                hash = hash * 23 + MoveAxisRight.GetHashCode();
                hash = hash * 23 + CameraRotation.GetHashCode();
                hash = hash * 23 + JumpDown.GetHashCode();
                hash = hash * 23 + CrouchDown.GetHashCode();
                hash = hash * 23 + CrouchUp.GetHashCode();
                hash = hash * 23 + RollDown.GetHashCode();
                hash = hash * 23 + ProneDown.GetHashCode();
                return hash;
            }
        }
    }

    public struct StatePayload {
        public int tick;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 velocity;
        public bool flying;
        public int posture;
        public float rollRemaining;
        public float rollCooldown;
        public bool crouchHeld;
        public int workAction;
        /// <summary>
        /// Copying the struct copies only this array reference, so every copy shares the same
        /// bytes.
        /// </summary>
        public byte[] movementState;
    }
}
