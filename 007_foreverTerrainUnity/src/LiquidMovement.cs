using UnityEngine;

namespace forever.Terrain.Unity
{
    /// <summary>Movement constraints imposed by liquids.</summary>
    public static class LiquidMovement
    {
        /// <summary>Movement scale of the liquid occupying a sampled foot.</summary>
        public static float SpeedFactor(PlanetTerrain terrain, Vector3 feet)
        {
            if (terrain?.Hydrology == null) { return 1f; }
            Vec3d world = FloatingOrigin.ToWorld(feet);
            // Positions within one unit of the planet centre count as out of liquid, so nothing is
            // sampled there.
            if (world.Length < 1d)           { return 1f; }
            // This cheap cell check runs before the full submersion query. Only lava slows, so
            // away from lava, and without standing water, speed stays 1.
            if (terrain.StandingWater == null ||
                !terrain.StandingWater.MayContainLiquid(terrain.Hydrology.CellAt(world), LiquidKind.Lava)) { return 1f; }
            double depth = StandingWater.LiquidSubmersion(terrain, world, out LiquidKind kind, out bool _);
            return (float)StandingWater.MovementSpeedFactor(depth, kind);
        }

        /// <summary>Water depth at the feet; zero when not in water.</summary>
        public static float WaterDepth(PlanetTerrain terrain, Vector3 feet)
        {
            if (terrain?.Hydrology == null) { return 0f; }
            Vec3d world = FloatingOrigin.ToWorld(feet);
            if (world.Length < 1d) return 0f;
            double depth = StandingWater.LiquidSubmersion(terrain, world, out LiquidKind kind, out bool _);
            return kind == LiquidKind.Water && depth > 0d ? (float)depth : 0f;
        }

        /// <summary>Water depth sampled at the terrain surface above the feet.</summary>
        public static float WaterColumn(PlanetTerrain terrain, Vector3 feet)
        {
            if (terrain?.Hydrology == null) return 0f;
            Vec3d worldFeet = FloatingOrigin.ToWorld(feet);
            if (worldFeet.Length < 1d) return 0f;
            // Projects the feet radially onto the terrain surface, so the result is the depth at
            // the bed under the feet, however high the feet are.
            Vec3d world = worldFeet.Normalized() * (terrain.Radius + terrain.Height(worldFeet));
            double depth = StandingWater.LiquidSubmersion(terrain, world, out LiquidKind kind, out bool _);
            return kind == LiquidKind.Water && depth > 0d ? (float)depth : 0f;
        }

        /// <summary>
        /// Caps only the part of the velocity perpendicular to up; vertical speed is kept. For
        /// example, a horizontal speed of 5 with maxSpeed 3 loses 2 along its own direction.
        /// </summary>
        public static void LimitHorizontal(ref Vector3 velocity, Vector3 up, float maxSpeed)
        {
            Vector3 horizontal = Vector3.ProjectOnPlane(velocity, up);
            velocity += Vector3.ClampMagnitude(horizontal, maxSpeed) - horizontal;
        }
    }
}
