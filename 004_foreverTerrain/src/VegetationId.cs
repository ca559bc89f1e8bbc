/*
 * Records one change to a generated vegetation slot, with growth over time for planted entries,
 * and names vegetation objects with string ids of the form "veg:" followed by the cell id, layer
 * number and index joined by colons, which TryParse splits back.
 */
using System;

namespace forever.Terrain
{
    public struct VegetationDelta
    {
        public const int PlantedIndexBase = 1048576;
        public const float SeedlingScale = 0.15f;

        public Guid Id;
        public ChunkKey Cell;
        public VegetationLayer Layer;
        public int Index;
        public VegetationDeltaState State;
        public short Species;
        public Vec3d Position;
        public float Scale;
        public long PlantedAt;
        public long MatureAt;
        public long RespawnAt;

        /// <summary>
        /// Grows linearly from SeedlingScale at PlantedAt to 1 at MatureAt: planted at 0, mature at
        /// 100, now 50 gives 0.15 + 0.85 × 0.5 = 0.575. Non-planted, finished or empty windows
        /// return 1, which also avoids dividing by zero, and times before PlantedAt give 0.15.
        /// </summary>
        public float Growth(long now)
        {
            if (State != VegetationDeltaState.Planted || MatureAt <= PlantedAt || now >= MatureAt) return 1f;
            double t = Math.Max(0, (double)(now - PlantedAt)) / (MatureAt - PlantedAt);
            return (float)(SeedlingScale + (1 - SeedlingScale) * t);
        }

        public bool IsGrowing(long now) => State == VegetationDeltaState.Planted && now < MatureAt;
    }

    public static class VegetationId
    {
        public const string Prefix = "veg:";

        public static string Format(ChunkKey cell, VegetationLayer layer, int index) =>
            Prefix + cell.Id + ":" + (int)layer + ":" + index;

        public static bool IsVegetation(string id) => id != null && id.StartsWith(Prefix, StringComparison.Ordinal);

        /// <summary>
        /// Needs exactly three parts after the prefix, so a cell id containing a colon fails; the
        /// layer must be 0 to 4, the index non-negative and the whole id at most 64 characters.
        /// </summary>
        public static bool TryParse(string id, out ChunkKey cell, out VegetationLayer layer, out int index)
        {
            cell = default;
            layer = VegetationLayer.Trees;
            index = -1;
            if (!IsVegetation(id) || id.Length > 64) return false;
            string[] parts = id.Substring(Prefix.Length).Split(':');
            if (parts.Length != 3 || !ChunkKey.TryParse(parts[0], out cell)) return false;
            if (!int.TryParse(parts[1], out int rawLayer) || rawLayer < 0 || rawLayer > 4) return false;
            if (!int.TryParse(parts[2], out index) || index < 0) return false;
            layer = (VegetationLayer)rawLayer;
            return true;
        }
    }
}
