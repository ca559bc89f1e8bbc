/*
 * Fills two square RGBA byte buffers with tileable procedural patterns, one material per channel,
 * computing rows in parallel. Each pattern function maps a coordinate in [0, 1) to a value by
 * mixing Fbm, Noise and Worley. All three wrap on integer periods, so the texture repeats
 * seamlessly. Random gradients and feature points come from Hash01, keyed by wrapped cell
 * coordinates and a stream number, so the same size always yields the same bytes.
 */
namespace forever.Terrain
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Procedural RGBA detail sources (size×size tileable). Detail A: R grass blades,
    /// G soil crumble, B sand ripples, A stone grain. Detail B: R snow, G broad mottle,
    /// B neutral 128, A opaque.
    /// </summary>
    public static class DetailTextureGenerator
    {
        public const int Version = 1;

        public static void Generate(int size, out byte[] detailA, out byte[] detailB)
        {
            // size & size - 1 parses as size & (size - 1), which is zero only for powers of two.
            // For example, 48 gives 32 and is rejected.
            if (size < 16 || (size & size - 1) != 0) throw new ArgumentException("size must be a power of two >= 16", "size");
            detailA = new byte[size * size * 4];
            detailB = new byte[size * size * 4];
            byte[] a = detailA, b = detailB;
            // Each row writes only its own byte range, so rows run in parallel without locking.
            Parallel.For(0, size, delegate(int y)
            {
                for (int x = 0; x < size; x++)
                {
                    // Every noise call below scales u and v by its own integer period, which is
                    // what makes the texture wrap.
                    double u = x / (double)size, v = y / (double)size;
                    int i = (y * size + x) * 4;
                    a[i] = ToByte(Grass(u, v));
                    a[i + 1] = ToByte(Soil(u, v));
                    a[i + 2] = ToByte(Sand(u, v));
                    a[i + 3] = ToByte(Stone(u, v));
                    b[i] = ToByte(Snow(u, v));
                    // Fbm output is recentred around 0.5 for the mottle channel; B and A are
                    // constants.
                    b[i + 1] = ToByte(0.5 + 0.5 * Fbm(u, v, 2, 5, 11));
                    b[i + 2] = 128; b[i + 3] = 255;
                }
            });
        }

        // grass blades
        private static double Grass(double u, double v)
        {
            double blade = Fbm(u, v, 4, 4, 1);                       // lobes
            // A coarse 8×8 noise warps the x coordinate of a 64×16 noise, stretching features
            // along v into blade strips. Both periods match their scale, so the warp tiles too.
            double fibers = Noise(u * 64 + 0.3 * Noise(u * 8, v * 8, 8, 8, 3), v * 16, 64, 16, 2); // blades
            double tuft = Fbm(u, v, 64, 2, 4);                       // fine detail
            return 0.5 + 0.16 * blade + 0.2 * fibers + 0.08 * tuft;
        }

        // earth crumbles over fine grain
        private static double Soil(double u, double v)
        {
            double fine = Fbm(u, v, 8, 5, 21);
            double f1, f2;
            Worley(u, v, 24, 22, out f1, out f2);
            // f1 is small near a cell's feature point, so crumble is near 1 there and falls to 0
            // once f1 exceeds 0.22.
            double crumble = 1 - Smooth(0, 0.22, f1);
            return 0.5 + 0.22 * fine + 0.18 * crumble;
        }

        // wind ripples: sine warped by noise
        private static double Sand(double u, double v)
        {
            double warp = Fbm(u, v, 4, 3, 31);
            // Twelve whole sine cycles across v keep the ripple periodic, and the periodic warp
            // bends the crests.
            double ripple = Math.Sin(2 * Math.PI * (12 * v + 1.5 * warp));
            return 0.5 + 0.1 * ripple + 0.07 * Noise(u * 128, v * 128, 128, 128, 32) + 0.06 * Fbm(u, v, 8, 3, 33);
        }

        // crystalline mosaic: cell borders darkened
        private static double Stone(double u, double v)
        {
            double f1, f2;
            Worley(u, v, 6, 41, out f1, out f2);
            // f2 - f1 is near zero at the boundary between two cells, so border drops there and
            // darkens the grain.
            double border = Smooth(0, 0.08, f2 - f1);
            double detail = Fbm(u, v, 8, 6, 42);
            return 0.38 + 0.18 * border + 0.22 * detail + 0.06 * Noise(u * 64, v * 64, 64, 64, 43);
        }

        private static double Snow(double u, double v)
        {
            return 0.5 + 0.12 * Fbm(u, v, 4, 4, 51) + 0.04 * Noise(u * 128, v * 128, 128, 128, 52);
        }

        /// <summary>
        /// Clamps to [0, 1], scales and rounds. Math.Round rounds halves to even, so 0.5 becomes
        /// 127.5 and then 128.
        /// </summary>
        private static byte ToByte(double value) { return (byte)Math.Round(255 * Math.Max(0, Math.Min(1, value))); }

        private static double Smooth(double e0, double e1, double x)
        {
            // Cubic smoothstep after clamping; e1 must differ from e0.
            double t = Math.Max(0, Math.Min(1, (x - e0) / (e1 - e0)));
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Each octave doubles the integer frequency, halves the amplitude and moves the stream on
        /// by 7919. Dividing by the amplitude sum (1.75 for three octaves) keeps the result on a
        /// single octave's scale.
        /// </summary>
        public static double Fbm(double u, double v, int frequency, int octaves, int stream)
        {
            double sum = 0, amplitude = 1, norm = 0;
            int f = frequency;
            for (int o = 0; o < octaves; o++)
            {
                sum += amplitude * Noise(u * f, v * f, f, f, stream + o * 7919);
                norm += amplitude; amplitude *= 0.5; f *= 2;
            }
            return sum / norm;
        }

        /// <summary>Periodic gradient noise with period (px, py) noise cells, C2 interpolation.</summary>
        public static double Noise(double x, double y, int px, int py, int stream)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = x - x0, fy = y - y0;
            // The quintic fade 6t^5 - 15t^4 + 10t^3 keeps first and second derivatives continuous
            // across cell edges.
            double ux = fx * fx * fx * (fx * (fx * 6 - 15) + 10);  // fade
            double uy = fy * fy * fy * (fy * (fy * 6 - 15) + 10);
            double n00 = Gradient(x0, y0, px, py, stream, fx, fy);
            double n10 = Gradient(x0 + 1, y0, px, py, stream, fx - 1, fy);
            double n01 = Gradient(x0, y0 + 1, px, py, stream, fx, fy - 1);
            double n11 = Gradient(x0 + 1, y0 + 1, px, py, stream, fx - 1, fy - 1);
            double nx0 = n00 + (n10 - n00) * ux, nx1 = n01 + (n11 - n01) * ux;
            // Bilinear blend of the four corner dot products, scaled by 1.4.
            return 1.4 * (nx0 + (nx1 - nx0) * uy);
        }

        private static double Gradient(int ix, int iy, int px, int py, int stream, double dx, double dy)
        {
            // Corner indices are wrapped by the period before hashing, so corner px repeats corner
            // 0 and the noise tiles every px cells.
            double angle = 2 * Math.PI * Hash01(Mod(ix, px), Mod(iy, py), stream);
            return Math.Cos(angle) * dx + Math.Sin(angle) * dy;
        }

        /// <summary>Periodic F1, F2 of Worley cell noise: cells feature points over tile of `cells`.</summary>
        public static void Worley(double u, double v, int cells, int stream, out double f1, out double f2)
        {
            // Each cell has one feature point at a hashed offset in [0, 1). Only the hash key is
            // wrapped; distances use unwrapped positions, so the 3×3 neighbourhood sees seamless
            // copies across the tile edge. f1 keeps the nearest distance and f2 the runner-up.
            double px = u * cells, py = v * cells;
            int cx = (int)Math.Floor(px), cy = (int)Math.Floor(py);
            f1 = f2 = double.MaxValue;
            for (int j = -1; j <= 1; j++) for (int i = -1; i <= 1; i++)
            {
                int ix = cx + i, iy = cy + j;
                double fx = ix + Hash01(Mod(ix, cells), Mod(iy, cells), stream);
                double fy = iy + Hash01(Mod(ix, cells), Mod(iy, cells), stream + 1);
                double d = Math.Sqrt((fx - px) * (fx - px) + (fy - py) * (fy - py));
                if (d < f1) { f2 = f1; f1 = d; }
                else if (d < f2) f2 = d;
            }
        }

        /// <summary>
        /// Non-negative remainder: Mod(-1, 8) is 7, where C#'s % gives -1.
        /// </summary>
        private static int Mod(int a, int m) { int r = a % m; return r < 0 ? r + m : r; }

        private static double Hash01(int x, int y, int stream)
        {
            ulong h = (uint)x * 0x9E37_79B9_7F4A_7C15UL ^ (uint)y * 0xC2B2_AE3D_27D4_EB4FUL ^ (uint)stream * 0x1656_67B1_9E37_79F9UL;
            h = (h ^ (h >> 33)) * 0xff51afd7ed558ccdUL;
            h = (h ^ (h >> 33)) * 0xc4ceb9fe1a85ec53UL;
            h = h ^ (h >> 33);
            // The top 53 bits of the mixed hash, scaled by 2^-53, give a double in [0, 1).
            return (h >> 11) * (1.0 / (1UL << 53));
        }
    }
}
