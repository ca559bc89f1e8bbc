using System;

namespace forever.Terrain
{
    // Map colouring: terrain colour on land, a blue graded by water depth
    // where water covers the ground, and a flat red where lava covers it.
    public static class TerrainMapColor
    {
        public static TerrainSample Sample(PlanetTerrain terrain, Vec3d direction)
        {
            if (terrain == null) throw new ArgumentNullException(nameof(terrain));
            direction = direction.Normalized();
            var sample = terrain.Sample(direction);
            double level = terrain.Parameters.SeaLevel;
            // A lava lake takes precedence over water; otherwise a water lake
            // can only raise the sea level.
            var hydrology = terrain.Hydrology;
            if (hydrology != null)
            {
                var standing = terrain.StandingWater;
                int cell = hydrology.CellAt(direction);
                // Lava returns at once with its own level, ignoring sea level and water.
                if (standing?.LakeAt(terrain, hydrology, cell, direction, sample.Height, LiquidKind.Lava) is { } lava)
                {
                    level = lava.Level;
                    return ColorSurface(sample, level, LiquidKind.Lava);
                }
                if (standing?.LakeAt(terrain, hydrology, cell, direction, sample.Height, LiquidKind.Water) is { } lake)
                    level = Math.Max(level, lake.Level);
            }
            return ColorSurface(sample, level, LiquidKind.Water);
        }

        // Equirectangular RGB raster, three bytes per pixel, first row at the
        // south pole.
        public static byte[] Raster(PlanetTerrain terrain, int width, int height)
        {
            if (terrain == null) throw new ArgumentNullException(nameof(terrain));
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            var pixels = new byte[width * height * 3];
            for (int y = 0; y < height; y++)
            {
                // Pixel centres from south to north, e.g. height 180 puts row 0 at -89.5°.
                double lat = ((y + 0.5) / height - 0.5) * Math.PI;
                for (int x = 0; x < width; x++)
                {
                    // Longitude runs -π..π from x = 0; longitude 0 points along +Z.
                    double lon = ((x + 0.5) / width - 0.5) * Math.PI * 2.0;
                    var sample = Sample(terrain, new Vec3d(
                        Math.Cos(lat) * Math.Sin(lon),
                        Math.Sin(lat),
                        Math.Cos(lat) * Math.Cos(lon)));
                    int o = (y * width + x) * 3;
                    pixels[o] = Channel(sample.R);
                    pixels[o + 1] = Channel(sample.G);
                    pixels[o + 2] = Channel(sample.B);
                }
            }
            return pixels;
        }

        /// <summary>
        /// The value is clamped to 0..255. Math.Round rounds halves to even, e.g. 0.5 gives 127.5
        /// and then 128.
        /// </summary>
        static byte Channel(float value) => (byte)Math.Max(0, Math.Min(255, (int)Math.Round(value * 255f)));

        // Recolours a sample lying below the liquid level: flat red for lava,
        // and for water a blue that darkens with depth.
        public static TerrainSample ColorSurface(TerrainSample sample, double liquidLevel, LiquidKind kind)
        {
            double depth = liquidLevel - sample.Height;
            // Ground at or above the level keeps its own colour.
            if (depth <= 0.0) return sample;
            if (kind == LiquidKind.Lava)
            {
                sample.R = 0.75f;
                sample.G = 0.16f;
                sample.B = 0.025f;
            }
            else
            {
                // Shallow (0.12, 0.48, 0.60) fading towards deep-water blue.
                float blend = (float)(1.0 - Math.Exp(-depth / 20.0));
                sample.R = 0.12f - blend * 0.095f;
                sample.G = 0.48f - blend * 0.33f;
                sample.B = 0.60f - blend * 0.28f;
            }
            return sample;
        }
    }
}
