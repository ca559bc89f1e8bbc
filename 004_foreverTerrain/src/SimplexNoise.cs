/*
 * Produces seeded 3D simplex noise and fractal sums of it. The constructor shuffles 0 to 255 with
 * a SplitMix64 stream mixed from the seed and stream number, and doubles the table to 512 entries
 * so corner index sums never need wrapping. It also caches each entry mod 12 as a gradient index.
 * Sample locates the simplex around a point and sums four corner falloffs. Fbm, Billow, Ridged and
 * Warped call Sample at doubling frequency and halving amplitude, shift each octave, and divide by
 * the summed amplitudes. The tables are never written after construction.
 */
namespace forever.Terrain;

/// <summary>
/// Deterministic 3D simplex noise. Output range is approximately [-1, 1].
/// The permutation table is seeded by a Fisher-Yates shuffle over a
/// SplitMix64 stream per seed and stream number.
/// </summary>
public sealed class SimplexNoise
{
    /// <summary>
    /// Twelve gradient vectors stored as consecutive triples; Corner reads entry gi at offset gi ×
    /// 3.
    /// </summary>
    private static readonly int[] Grad3 =
    {
        1, 1, 0, -1, 1, 0, 1, -1, 0, -1, -1, 0,
        1, 0, 1, -1, 0, 1, 1, 0, -1, -1, 0, -1,
        0, 1, 1, 0, -1, 1, 0, 1, -1, 0, -1, -1,
    };

    /// <summary>
    /// The standard 3D skew (F3) and unskew (G3) factors of simplex noise.
    /// </summary>
    private const double F3 = 1.0 / 3.0;
    private const double G3 = 1.0 / 6.0;

    private readonly byte[] perm;
    private readonly byte[] permMod12;

    public SimplexNoise(int seed, int stream)
    {
        // The largest index used is 255 + 1 + 255 = 511.
        perm = new byte[512];
        permMod12 = new byte[512];

        var source = new byte[256];
        for (int i = 0; i < 256; i++) source[i] = (byte) i;

        var rng = new SplitMix64(SplitMix64.Mix(seed, stream));
        for (int i = 255; i > 0; i--)
        {
            // j is drawn from [0, i], which gives a Fisher-Yates shuffle.
            int j = rng.NextInt(i + 1);
            (source[i], source[j]) = (source[j], source[i]);
        }

        for (int i = 0; i < 512; i++)
        {
            perm[i] = source[i & 255];
            // Caches the gradient index, so Sample avoids a modulo.
            permMod12[i] = (byte) (perm[i] % 12);
        }
    }

    public double Sample(double xin, double yin, double zin)
    {
        double s = (xin + yin + zin) * F3;
        int i = FastFloor(xin + s);
        int j = FastFloor(yin + s);
        int k = FastFloor(zin + s);
        double t = (i + j + k) * G3;

        double x0 = xin - (i - t);
        double y0 = yin - (j - t);
        double z0 = zin - (k - t);

        int i1, j1, k1, i2, j2, k2;
        // Ordering x0, y0 and z0 picks one of six tetrahedra; i1..k1 and i2..k2 are its second and
        // third corners.
        if (x0 >= y0)
        {
            if (y0 >= z0)      { i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 1; k2 = 0; }
            else if (x0 >= z0) { i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 0; k2 = 1; }
            else               { i1 = 0; j1 = 0; k1 = 1; i2 = 1; j2 = 0; k2 = 1; }
        }
        else
        {
            if (y0 < z0)       { i1 = 0; j1 = 0; k1 = 1; i2 = 0; j2 = 1; k2 = 1; }
            else if (x0 < z0)  { i1 = 0; j1 = 1; k1 = 0; i2 = 0; j2 = 1; k2 = 1; }
            else               { i1 = 0; j1 = 1; k1 = 0; i2 = 1; j2 = 1; k2 = 0; }
        }

        double x1 = x0 - i1 + G3, y1 = y0 - j1 + G3, z1 = z0 - k1 + G3;
        double x2 = x0 - i2 + F3, y2 = y0 - j2 + F3, z2 = z0 - k2 + F3;
        // 3 × G3 is 0.5, so the last corner is x0 - 0.5.
        double x3 = x0 - 1.0 + 0.5, y3 = y0 - 1.0 + 0.5, z3 = z0 - 1.0 + 0.5;

        int ii = i & 255, jj = j & 255, kk = k & 255;

        double n = Corner(permMod12[ii + perm[jj + perm[kk]]], x0, y0, z0)
                 + Corner(permMod12[ii + i1 + perm[jj + j1 + perm[kk + k1]]], x1, y1, z1)
                 + Corner(permMod12[ii + i2 + perm[jj + j2 + perm[kk + k2]]], x2, y2, z2)
                 + Corner(permMod12[ii + 1 + perm[jj + 1 + perm[kk + 1]]], x3, y3, z3);

        return 32.0 * n;
    }

    private static double Corner(int gi, double x, double y, double z)
    {
        // A corner farther than √0.6 from the point contributes nothing.
        double t = 0.6 - x * x - y * y - z * z;
        if (t < 0.0) return 0.0;
        t *= t;
        int g = gi * 3;
        return t * t * (Grad3[g] * x + Grad3[g + 1] * y + Grad3[g + 2] * z);
    }

    private static int FastFloor(double x)
    {
        // The cast truncates toward zero, so negative fractions step down: -1.5 gives -1, then -2.
        int xi = (int) x;
        return x < xi ? xi - 1 : xi;
    }

    public double Sample(Vec3d p) => Sample(p.X, p.Y, p.Z);

    /// <summary>Fractal Brownian motion. Output normalized to [-1, 1].</summary>
    public double Fbm(Vec3d p, int octaves, double lacunarity = 2.0, double gain = 0.5)
    {
        double sum = 0.0, amplitude = 1.0, norm = 0.0, frequency = 1.0;
        for (int i = 0; i < octaves; i++)
        {
            // Per-octave offsets keep the octaves from sharing a lattice origin.
            sum += amplitude * Sample(p.X * frequency + i * 17.13, p.Y * frequency - i * 9.71, p.Z * frequency + i * 3.37);
            norm += amplitude;
            amplitude *= gain;
            frequency *= lacunarity;
        }
        return sum / norm;
    }

    /// <summary>Rounded billowy detail used for hills.</summary>
    public double Billow(Vec3d p, int octaves, double lacunarity = 2.0, double gain = 0.5)
    {
        double sum = 0.0, amplitude = 1.0, norm = 0.0, frequency = 1.0;
        for (int i = 0; i < octaves; i++)
        {
            double n = Sample(p.X * frequency + i * 17.13, p.Y * frequency - i * 9.71, p.Z * frequency + i * 3.37);
            // Folds n into |n| and remaps it to [-1, 1], which rounds the troughs.
            sum += amplitude * (2.0 * System.Math.Abs(n) - 1.0);
            norm += amplitude;
            amplitude *= gain;
            frequency *= lacunarity;
        }
        return sum / norm;
    }

    /// <summary>Ridged noise: (1 - |n|)^2 per octave, weighted by the previous
    /// octave, summed and normalized.</summary>
    public double Ridged(Vec3d p, int octaves, double lacunarity = 2.0, double gain = 0.5)
    {
        double sum = 0.0, amplitude = 1.0, norm = 0.0, frequency = 1.0, weight = 1.0;
        for (int i = 0; i < octaves; i++)
        {
            double n = Sample(p.X * frequency + i * 17.13, p.Y * frequency - i * 9.71, p.Z * frequency + i * 3.37);
            double ridge = 1.0 - System.Math.Abs(n);
            ridge *= ridge * weight;
            // Weight comes from this octave's ridge, clamped to [0, 1], so low areas damp the next
            // octave's detail.
            weight = System.Math.Min(1.0, System.Math.Max(0.0, ridge * 2.0));
            sum += amplitude * ridge;
            norm += amplitude;
            amplitude *= gain;
            frequency *= lacunarity;
        }
        return sum / norm;
    }

    /// <summary>Domain-warped fbm used for dunes.</summary>
    public double Warped(Vec3d p, int octaves, double warpStrength, double lacunarity = 2.0, double gain = 0.5)
    {
        // Warp components are decorrelated by input offsets.
        Vec3d a = new Vec3d(
            Fbm(new Vec3d(p.X + 5.2, p.Y + 1.3, p.Z - 2.8), 2),
            Fbm(new Vec3d(p.X - 1.7, p.Y + 9.2, p.Z + 4.1), 2),
            Fbm(new Vec3d(p.X + 8.3, p.Y - 2.8, p.Z + 7.7), 2));
        // Shifts p by up to warpStrength along the three fbm components before the main fbm.
        return Fbm(p + a * warpStrength, octaves, lacunarity, gain);
    }
}
