/*
 * Holds what one terrain point yields: height, biome and climate values, tectonic and volcanic
 * data, colour, material layer weights and vegetation densities.
 */
using System;

namespace forever.Terrain
{
    /// <summary>Shared colour/material/feature state of one terrain sample.</summary>
    public struct TerrainSample
    {
        public double Height;
        public int Biome;
        public int RegionBiome;
        public int Region;
        public double Temperature;
        public double Moisture;
        public double Continental;
        public double Canyon;
        public int Plate;
        public double TectonicUplift;
        public int Volcano;
        public double Volcanic;
        public float R, G, B;
        public float Soil, Sand, Stone, Snow;
        public float TreeDensity, BushDensity, GrassDensity;
        /// <summary>
        /// Grass is whatever the four layers leave, floored at 0: 0.2, 0.1, 0.3 and 0.1 leave 0.3.
        /// </summary>
        public float Grass => Math.Max(0f, 1f - Soil - Sand - Stone - Snow);
    }
}
