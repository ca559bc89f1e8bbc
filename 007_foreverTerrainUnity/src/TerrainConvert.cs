using UnityEngine;

namespace forever.Terrain.Unity
{
    /// <summary>
    /// Boundary conversions between the planet's double precision geometry and float meshes.
    /// </summary>
    public static class TerrainConvert
    {
        /// <summary>
        /// Narrowing to float loses precision on large planet coordinates.
        /// </summary>
        public static Vector3 ToVector3(this Vec3d v) => new Vector3((float)v.X, (float)v.Y, (float)v.Z);
        public static Vec3d ToVec3d(this Vector3 v) => new Vec3d(v.x, v.y, v.z);

        public static Material VertexColorMaterial => TerrainMaterials.Surface;

        /// <summary>The floating-origin local position of an instance's trunk base.</summary>
        public static Vector3 BaseUnityPosition(this VegetationScatter scatter, in VegetationInstance instance) => FloatingOrigin.ToLocal(instance.Position);
    }
}
