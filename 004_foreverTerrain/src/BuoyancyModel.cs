using System;

namespace forever.Terrain;

// design.md Section 2.2 / 2.5: damped spring on (water surface -
// draft - hull height); pitch and roll derived from the surface gradient over
// the hull footprint by a least-squares plane fit. Pure, with no
// engine types.
public static class BuoyancyModel
{
    /// <summary>
    /// Taking unit mass, ω = √18 ≈ 4.24 rad/s, a period of about 1.5 s, and the damping ratio is 5
    /// / (2 · 4.24) ≈ 0.59. The hull therefore overshoots and bobs before it settles.
    /// </summary>
    public const double Stiffness = 18.0;
    public const double Damping = 5.0;
    // First-order attitude response: dOrientation/dt = (target - current) * Rate.
    public const double TiltResponse = 4.0;

    /// <summary>
    /// Sample offsets in hull-forward space (X right, Z forward): the hull
    /// centre followed by the four corners.
    /// </summary>
    public static void RectangularHull(double width, double length, out double[] x, out double[] z)
    {
        // Width 4 and length 10 give x {0, -2, 2, -2, 2} and z {0, -5, -5, 5, 5}. The centre
        // sample pulls the mean surface toward mid-hull.
        double hw = width * 0.5;
        double hl = length * 0.5;
        x = new[] { 0.0, -hw, hw, -hw, hw };
        z = new[] { 0.0, -hl, -hl, hl, hl };
    }

    /// <summary>Advances one accepted frame. dt > 0.1 contributes as 0.1.</summary>
    public static BuoyancyState Step(BuoyancyState state, double dt,
        double[] sampleX, double[] sampleZ, double[] surface, double[] ground, double draft)
    {
        int n = sampleX.Length;
        if (n == 0 || surface.Length != n || ground.Length != n || sampleZ.Length != n)
            throw new ArgumentException("Sample arrays differ in length.");

        // Negative dt counts as 0. The spring and attitude then hold, though grounding can still
        // snap the height. The 0.1 cap keeps ω·dt ≈ 0.42, within semi-implicit Euler's stability
        // limit of 2.
        dt = Math.Min(Math.Max(dt, 0), 0.1);

        // Centroid-referenced least squares: the mean surface drives height,
        // the plane fit drives attitude.
        double meanS = 0, meanG = 0, meanX = 0, meanZ = 0;
        for (int i = 0; i < n; i++)
        {
            meanS += surface[i];
            meanG += ground[i];
            meanX += sampleX[i];
            meanZ += sampleZ[i];
        }

        meanS /= n; meanG /= n; meanX /= n; meanZ /= n;

        double sxx = 0, szz = 0, sxs = 0, szs = 0;
        for (int i = 0; i < n; i++)
        {
            double dx = sampleX[i] - meanX;
            double dz = sampleZ[i] - meanZ;
            double ds = surface[i] - meanS;
            sxx += dx * dx;
            szz += dz * dz;
            sxs += dx * ds;
            szs += dz * ds;
        }

        // Pitch is positive when the surface rises toward +Z. Roll is negated, so a surface rising
        // toward +X gives negative roll. Collinear samples have near-zero spread and give a level
        // target.
        double pitchTarget = szz > 1e-9 ? Math.Atan(szs / szz) : 0;
        double rollTarget = sxx > 1e-9 ? -Math.Atan(sxs / sxx) : 0;
        double floatHeight = meanS - draft;

        // Uses the mean ground, so one high corner alone need not ground the hull.
        state.Grounded = meanG > floatHeight;
        if (state.Grounded)
        {
            // design.md Section 2.4: the ground overrides the spring, and an
            // unresolved grounded state zeroes the vertical rate.
            state.Height = meanG;
            state.VerticalVelocity = 0;
            pitchTarget = 0;
            rollTarget = 0;
        }
        else
        {
            // Semi-implicit Euler: the updated velocity advances the height.
            double acceleration = Stiffness * (floatHeight - state.Height) - Damping * state.VerticalVelocity;
            state.VerticalVelocity += acceleration * dt;
            state.Height += state.VerticalVelocity * dt;
            // Keeping only upward velocity lets the spring lift the hull off the ground on later
            // frames.
            if (state.Height < meanG)
            {
                state.Height = meanG;
                state.VerticalVelocity = Math.Max(0, state.VerticalVelocity);
            }
        }

        // Exact first-order relaxation toward the target, per frame.
        double blend = 1 - Math.Exp(-TiltResponse * dt);
        // The blend is 1 - e^-0.4 ≈ 0.33 at dt 0.1 and about 0.064 at 1/60 s.
        state.Pitch += (pitchTarget - state.Pitch) * blend;
        state.Roll += (rollTarget - state.Roll) * blend;
        return state;
    }
}
