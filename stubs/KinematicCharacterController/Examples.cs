// Stand-in for the types the package declares beside its example character controller
// (Examples/ExampleCharacterController.cs, which the project replaced with its own file without them).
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
}
