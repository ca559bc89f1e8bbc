/*
 * Places a child piece on or beside a host piece from the host's pose, both sizes and an aimed
 * point, returning the child origin and a yaw normalized to [-180, 180). Each Try method builds
 * the host's upright solid with its center half a height above the origin. It projects the aimed
 * offset onto the host's horizontal axes and picks the face nearer that point, with ties going to
 * the Z face. TryFoundationSide then repeatedly realigns the child to a radial up and pushes it
 * outward until its corners clear the host face. ClassifySideSlabTerrain grades sampled terrain
 * heights, and no method keeps state.
 */
using System;
using forever.Terrain;

namespace forever.Movement
{
    public static class HostedSocketPlacement
    {
        /// <summary>
        /// LateralClearance is the gap kept between host face and a foundation-side child; the
        /// SideSlab values are the margins and contact share used by ClassifySideSlabTerrain.
        /// </summary>
        public const double LateralClearance = 1.0 / 1024.0, SideSlabFaceMargin = 0.06, SideSlabSupportGap = 0.7, SideSlabContactFraction = 0.3;

        public static bool TryFindSocket(Vec3d hostOrigin, Vec3d hostUp, double hostYawDegrees,
            Vec3d hostSize, Vec3d childSize, Vec3d aimed,
            out Vec3d childOrigin, out double childYawDegrees, out HostedSocketKind kind)
        {
            childOrigin = Vec3d.Zero;
            childYawDegrees = 0;
            kind = HostedSocketKind.None;
            // Fails on an unbuildable host, a non-finite aim or any non-positive or non-finite
            // child dimension.
            if (!MovementSolid.TryUpright(hostOrigin, hostUp, hostYawDegrees, new Vec3d(0, hostSize.Y / 2, 0), hostSize, out var solid)
                || !Finite(aimed) || !Positive(childSize)) return false;
            Vec3d d = aimed - hostOrigin;
            // x and z are the aimed offset in host-local horizontal coordinates.
            double x = Vec3d.Dot(d, solid.AxisX), z = Vec3d.Dot(d, solid.AxisZ);
            double hx = hostSize.X / 2, hz = hostSize.Z / 2; double a, horizX, horizZ;
            bool wall = IsUprightPanel(hostSize);
            // A flat child at least as wide and deep as the wall is shifted so one edge is flush
            // with the wall face on the aimed side, e.g. wall Z 0.2 and child Z 1 give horizZ
            // ±0.4.
            if (wall && childSize.Y <= Math.Min(childSize.X, childSize.Z) && childSize.Z >= hostSize.Z && childSize.X >= hostSize.X) { kind = HostedSocketKind.PanelTopEdge; a = 0; horizX = 0; horizZ = Math.Sign(z == 0 ? 1 : z) * (childSize.Z / 2 - hz); }
            else if (wall && IsUprightPanel(childSize) && childSize.Z <= hostSize.Z)
            {
                kind = HostedSocketKind.PanelTopStack; horizX = horizZ = 0; a = 0;
            }
            else if (wall)
                return false;
            else if (childSize.Y <= Math.Min(childSize.X, childSize.Z))
            {
                kind = HostedSocketKind.TopCenter; horizX = horizZ = 0; a = 0;
            }
            else if (!IsUprightPanel(childSize) && childSize.Z > childSize.X)
            {
                kind = HostedSocketKind.StairsEdge;
                // True when the aimed point is no farther from a Z face than from an X face.
                bool nearLong = hz - Math.Abs(z) <= hx - Math.Abs(x);
                // A zero coordinate counts as the positive side; depthHalf and widthHalf are
                // swapped for X faces.
                double sign = Math.Sign((nearLong ? z : x) == 0 ? 1 : nearLong ? z : x), depthHalf = nearLong ? hz : hx, widthHalf = nearLong ? hx : hz;
                // The child must fit inside the host footprint on both axes.
                if (childSize.Z / 2 > depthHalf || childSize.X / 2 > widthHalf) return false;
                double depth = sign * (depthHalf - childSize.Z / 2), halfWidth = childSize.X / 2;
                double maxTangent = widthHalf - childSize.X / 2;
                // Snaps the along-edge offset to multiples of half the child width, then clamps;
                // e.g. widthHalf 2, child X 1, x 1.3 rounds to 1.5, which equals the clamp limit.
                double tangent = Math.Max(-maxTangent, Math.Min(maxTangent, Math.Round((nearLong ? x : z) / halfWidth) * halfWidth));
                horizX = nearLong ? tangent : depth; horizZ = nearLong ? depth : tangent;
                // Per-face yaw: +Z 0, -Z 180, +X 90, -X -90.
                a = nearLong ? (sign > 0 ? 0.0 : 180.0) : (sign > 0 ? 90.0 : -90.0);
            }
            else if (childSize.Z < childSize.X && childSize.Z < childSize.Y && childSize.Z < Math.Min(hostSize.X, hostSize.Z))
            {
                // A thin child thinner than the host footprint sits flush on the nearest top edge,
                // turned 90 degrees for X edges.
                kind = HostedSocketKind.TopEdge; double edge = childSize.Z / 2;
                if (hz - Math.Abs(z) <= hx - Math.Abs(x)) { horizX = 0; horizZ = Math.Sign(z == 0 ? 1 : z) * (hz - edge); a = 0; }
                else { horizX = Math.Sign(x == 0 ? 1 : x) * (hx - edge); horizZ = 0; a = 90; }
            }
            else return false;
            // Every top placement puts the child origin at the host's top surface.
            childOrigin = hostOrigin + solid.AxisX * horizX + solid.AxisY * hostSize.Y + solid.AxisZ * horizZ;
            childYawDegrees = NormalizeDegrees(hostYawDegrees + a);
            // Output values are already written even when this returns false.
            return Finite(childOrigin);
        }

        /// <summary>
        /// Z is the thinnest dimension.
        /// </summary>
        static bool IsUprightPanel(Vec3d size) => size.Z < size.X && size.Z < size.Y;

        public static bool TryPlateSide(Vec3d hostOrigin, Vec3d hostUp, double hostYawDegrees,
            Vec3d hostSize, Vec3d childSize, Vec3d aimed, out Vec3d childOrigin, out double childYawDegrees)
        {
            childOrigin = Vec3d.Zero;
            childYawDegrees = 0;
            if (!MovementSolid.TryUpright(hostOrigin, hostUp, hostYawDegrees, new Vec3d(0, hostSize.Y / 2, 0), hostSize, out var solid)
                || !Finite(aimed) || !Positive(childSize) || childSize.Y > Math.Min(childSize.X, childSize.Z)) return false;
            Vec3d d = aimed - hostOrigin;
            double x = Vec3d.Dot(d, solid.AxisX), z = Vec3d.Dot(d, solid.AxisZ);
            double hx = hostSize.X / 2, hz = hostSize.Z / 2;
            // Wall hosts always use a Z face; the child is offset so the two touch with no gap.
            Vec3d side; if (IsUprightPanel(hostSize) || hz - Math.Abs(z) <= hx - Math.Abs(x)) side = solid.AxisZ * (Math.Sign(z == 0 ? 1 : z) * (hz + childSize.Z / 2));
            else side = solid.AxisX * (Math.Sign(x == 0 ? 1 : x) * (hx + childSize.X / 2));
            // Lowers the child so both tops are level.
            childOrigin = hostOrigin + side + solid.AxisY * (hostSize.Y - childSize.Y);
            childYawDegrees = NormalizeDegrees(hostYawDegrees);
            return Finite(childOrigin);
        }

        public static bool TryFoundationSide(Vec3d hostOrigin, Vec3d hostUp, double hostYawDegrees,
            Vec3d hostSize, Vec3d childSize, Vec3d aimed, double childLift,
            out Vec3d childOrigin, out double childYawDegrees)
        {
            childOrigin = Vec3d.Zero; childYawDegrees = 0;
            // Neither host nor child may be an upright panel; a non-finite lift also fails.
            if (!MovementSolid.TryUpright(hostOrigin, hostUp, hostYawDegrees, new Vec3d(0, hostSize.Y / 2, 0), hostSize, out var solid)
                || !Finite(aimed) || !Positive(childSize) || double.IsNaN(childLift) || double.IsInfinity(childLift)
                || IsUprightPanel(hostSize) || IsUprightPanel(childSize)) return false;

            Vec3d d = aimed - hostOrigin;
            double x = Vec3d.Dot(d, solid.AxisX), z = Vec3d.Dot(d, solid.AxisZ);
            double hx = hostSize.X / 2, hz = hostSize.Z / 2;
            Vec3d side;
            double sideHalf, childHalf;
            if (hz - Math.Abs(z) <= hx - Math.Abs(x))
            {
                side = solid.AxisZ * (double)Math.Sign(z == 0 ? 1 : z);
                sideHalf = hz;
                childHalf = childSize.Z / 2;
            }
            else
            {
                side = solid.AxisX * (double)Math.Sign(x == 0 ? 1 : x);
                sideHalf = hx;
                childHalf = childSize.X / 2;
            }

            // The first guess is outside the chosen face by the clearance, raised by childLift
            // along host up.
            Vec3d candidate = hostOrigin + side * (sideHalf + childHalf + LateralClearance)
                + solid.AxisY * childLift;
            double candidateYaw = 0;
            for (int pass = 0; pass < 8; pass++)
            {
                // The candidate's direction from the world origin becomes up, so it must be at
                // least one unit out; NaN also fails this test.
                if (!(candidate.LengthSquared >= 1.0)) return false;

                Vec3d up = candidate.Normalized();
                // A zero-yaw frame gives reference axes for measuring the host's X direction.
                if (!MovementSolid.TryUpright(candidate, up, 0d, Vec3d.Zero,
                    childSize, out var local)) return false;

                // Host X projected onto the plane normal to the new up.
                Vec3d tangent = solid.AxisX - up * Vec3d.Dot(solid.AxisX, up);
                // Yaw that turns the child's X toward that tangent, rounded through float.
                candidateYaw = (float)(Math.Atan2(
                    -Vec3d.Dot(tangent, local.AxisZ),
                    Vec3d.Dot(tangent, local.AxisX)) * 180.0 / Math.PI);

                if (!MovementSolid.TryUpright(candidate, up, candidateYaw,
                    new Vec3d(0, childSize.Y / 2, 0), childSize, out var aligned)) return false;

                double nearestProjection = double.PositiveInfinity;
                // Bits 0, 1 and 2 of the index choose the sign on X, Y and Z, covering all eight
                // corners.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vec3d p = aligned.Center
                        + aligned.AxisX * ((corner & 1) == 0 ? -aligned.HalfExtents.X : aligned.HalfExtents.X)
                        + aligned.AxisY * ((corner & 2) == 0 ? -aligned.HalfExtents.Y : aligned.HalfExtents.Y)
                        + aligned.AxisZ * ((corner & 4) == 0 ? -aligned.HalfExtents.Z : aligned.HalfExtents.Z);
                    nearestProjection = Math.Min(nearestProjection,
                        Vec3d.Dot(p - solid.Center, side));
                }

                // How far the nearest corner lies inside the clearance plane; e.g. sideHalf 2 and
                // nearest 1.95 give about 0.051, so the child moves out by that plus 1/4096.
                double penetration = sideHalf + LateralClearance - nearestProjection;
                if (penetration <= 0) break;
                candidate += side * (penetration + 1.0 / 4096.0);
            }

            // After eight pushes the last candidate is used as it stands.
            childOrigin = candidate;
            childYawDegrees = candidateYaw;
            return Finite(childOrigin) && !double.IsNaN(childYawDegrees);
        }

        public static bool TryEntryEdge(Vec3d hostOrigin, Vec3d hostUp, double hostYawDegrees,
            Vec3d hostSize, Vec3d childSize, Vec3d aimed, out Vec3d childOrigin, out double childYawDegrees)
        {
            childOrigin = Vec3d.Zero;
            childYawDegrees = 0;
            // Wall hosts are rejected.
            if (!MovementSolid.TryUpright(hostOrigin, hostUp, hostYawDegrees, new Vec3d(0, hostSize.Y / 2, 0), hostSize, out var solid)
                || !Finite(aimed) || !Positive(childSize) || IsUprightPanel(hostSize)) return false;
            Vec3d d = aimed - hostOrigin;
            double x = Vec3d.Dot(d, solid.AxisX), z = Vec3d.Dot(d, solid.AxisZ);
            double hx = hostSize.X / 2, hz = hostSize.Z / 2;
            bool nearLong = hz - Math.Abs(z) <= hx - Math.Abs(x);
            double sign = Math.Sign((nearLong ? z : x) == 0 ? 1 : nearLong ? z : x);
            double alongHalf = nearLong ? hx : hz;
            // The child width must fit along the chosen face.
            if (childSize.X / 2 > alongHalf) return false;
            // Places the child just outside the face, touching it.
            double outward = sign * ((nearLong ? hz : hx) + childSize.Z / 2);
            double alongRadius = childSize.X / 2, alongLimit = alongHalf - childSize.X / 2;
            // Along-face offset snapped to half-child-width steps and clamped, as in StairsEdge.
            double along = Math.Max(-alongLimit, Math.Min(alongLimit, Math.Round((nearLong ? x : z) / alongRadius) * alongRadius));
            double localX = nearLong ? along : outward, localZ = nearLong ? outward : along;
            // Yaws are the StairsEdge ones turned 180 degrees: +Z 180, -Z 0, +X -90, -X 90.
            double a = nearLong ? (sign > 0 ? 180.0 : 0.0) : (sign > 0 ? -90.0 : 90.0);
            // Tops are level, as in TryPlateSide.
            childOrigin = hostOrigin + solid.AxisX * localX + solid.AxisY * (hostSize.Y - childSize.Y) + solid.AxisZ * localZ;
            childYawDegrees = NormalizeDegrees(hostYawDegrees + a);
            return Finite(childOrigin);
        }

        /// <summary>
        /// Maps to [-180, 180); e.g. -190 gives -10, then 350, then 170, and 180 gives -180.
        /// </summary>
        static double NormalizeDegrees(double value) => ((value + 180) % 360 + 360) % 360 - 180;

        /// <summary>
        /// Drops the child so tops align, then adds step; a non-finite step counts as zero.
        /// </summary>
        public static double FoundationSideLift(Vec3d hostSize, Vec3d childSize, double step) =>
            hostSize.Y - childSize.Y + (double.IsNaN(step) || double.IsInfinity(step) ? 0 : step);

        public static SideSlabTerrain ClassifySideSlabTerrain(double[] heights, double thickness)
        {
            // Null, empty or a non-positive thickness gives NoGround, as does any non-finite
            // sample below.
            if (heights == null || heights.Length == 0 || !(thickness > 0)) return SideSlabTerrain.NoGround;
            double deepest = double.PositiveInfinity, highest = double.NegativeInfinity; int contacts = 0;
            foreach (double terrain in heights)
            {
                if (double.IsNaN(terrain) || double.IsInfinity(terrain)) return SideSlabTerrain.NoGround;
                deepest = Math.Min(deepest, terrain);
                highest = Math.Max(highest, terrain);
                // Samples at or above the face margin count as contact.
                if (terrain >= SideSlabFaceMargin) contacts++;
            }
            // Checks run in order, so terrain above the top wins over a gap or missing contact.
            if (highest > thickness - SideSlabFaceMargin) return SideSlabTerrain.TerrainAboveTop;
            if (deepest < -(SideSlabSupportGap - SideSlabFaceMargin)) return SideSlabTerrain.SupportGap;
            // E.g. ten samples need at least three contacts; two give NoContact.
            if (contacts < SideSlabContactFraction * heights.Length) return SideSlabTerrain.NoContact;
            return SideSlabTerrain.Supported;
        }

        /// <summary>
        /// Also requires every component to be finite.
        /// </summary>
        static bool Positive(Vec3d v) { return v.X > 0 && v.Y > 0 && v.Z > 0 && Finite(v); }
        static bool Finite(Vec3d v) { return !double.IsNaN(v.X) && !double.IsNaN(v.Y) && !double.IsNaN(v.Z) && !double.IsInfinity(v.X) && !double.IsInfinity(v.Y) && !double.IsInfinity(v.Z); }
    }
}
