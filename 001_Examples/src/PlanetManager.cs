using KinematicCharacterController;
using KinematicCharacterController.Examples;
using UnityEngine;

namespace forever.KinematicCharacterController.Planet
{
    /// <summary>
    /// Ties the planet's mover to the two teleport zones between the planet and the playground.
    /// The planet does not orbit: its mover keeps the transform's pose.
    /// </summary>
    public class PlanetManager : MonoBehaviour
    {
        public PhysicsMover PhysicsMover;
        public Teleporter OnPlanetTeleportingZone;
        public Teleporter OnPlaygroundTeleportingZone;
    }
}
