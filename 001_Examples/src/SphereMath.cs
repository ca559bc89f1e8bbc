/*
 * Vector helpers for points on a sphere, mostly centred on the origin, with angles in radians.
 * CartesianToSpherical feeds AzimuthAngle, which in turn feeds the surface-projection directions,
 * and it also gives SphereDistanceTo its radius. Several direction helpers write into ref or out
 * parameters instead of returning.
 */
using System;
using UnityEngine;

public static class SphereMath
{

    public static Vector3 NormalizeVertexOnUnitSphere(Vector3 v)
    {
        v.Normalize();
        float magnitude = Mathf.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        return new Vector3(v.x / magnitude, v.y / magnitude, v.z / magnitude);
    }

    public static Vector3 RandomSphereSurfacePosition(Vector3 center, float radius)
    {
        // Generate random azimuth (longitude) and elevation (latitude) angles
        float azimuthAngle = UnityEngine.Random.Range(0f, 360f * Mathf.Deg2Rad);
        float elevationAngle = UnityEngine.Random.Range(0f, 180f * Mathf.Deg2Rad);

        // Calculate the Cartesian coordinates
        float x = center.x + radius * Mathf.Sin(elevationAngle) * Mathf.Cos(azimuthAngle);
        float y = center.y + radius * Mathf.Sin(elevationAngle) * Mathf.Sin(azimuthAngle);
        // The polar axis here is z: elevation 0 gives center + (0, 0, radius), and elevation π/2
        // with azimuth 0 gives center + (radius, 0, 0).
        float z = center.z + radius * Mathf.Cos(elevationAngle);

        return new Vector3(x, y, z);
    }

    public static void StraightLineDirectionTo(
        Vector3 fromPosition,
        Vector3 toPosition,
        ref Vector3 direction)
    {
        // Get the direction to the target
        direction = (toPosition - fromPosition).normalized;
    }

    public static void AzimuthAngle(Vector3 fromPosition, Vector3 toPosition, out float azimuthAngle)
    {
        Vector3 fromPos;
        Vector3 toPos;
        CartesianToSpherical(fromPosition, out fromPos);
        CartesianToSpherical(toPosition, out toPos);
        // Both values are atan2(z, x), the angle about the y axis. The difference is not wrapped,
        // so it lies between -2π and 2π.
        azimuthAngle = toPos.y - fromPos.y;
    }

    public static Vector3 SurfaceProjectionDirectionTo(
        Vector3 fromPosition,
        Vector3 toPosition)
    {
        float azimuthAngle;
        AzimuthAngle(fromPosition, toPosition, out azimuthAngle);

        // A positive Unity y rotation lowers atan2(z, x), so negating swings the unit fromPosition
        // onto toPosition's azimuth at its own height. From (1,0,0) to (0,0,1), the azimuth is π/2
        // and the result is (0,0,1).
        Quaternion rotation = Quaternion.Euler(0, -azimuthAngle * Mathf.Rad2Deg, 0);
        return rotation * fromPosition.normalized;

    }

    public static void SurfaceProjectionDirectionTo(
        Vector3 fromPosition,
        Vector3 toPosition,
        ref Vector3 direction)
    {
        float azimuthAngle;
        AzimuthAngle(fromPosition, toPosition, out azimuthAngle);

        Quaternion rotation = Quaternion.Euler(0, -azimuthAngle * Mathf.Rad2Deg, 0);
        direction = rotation * fromPosition.normalized;
    }

    public static Vector3 PerpendicularVectorDirectionTo(Vector3 fromPosition, Vector3 toPosition)
    {
        Vector3 direction = Vector3.forward;
        PerpendicularVectorDirectionTo(fromPosition, toPosition, ref direction);
        return direction;
    }

    public static void PerpendicularVectorDirectionTo(
      Vector3 fromPosition,
      Vector3 toPosition,
      ref Vector3 direction)
    {
        // This is the normal of the plane through the origin and both points. It is zero when they
        // are parallel, and (1,0,0) to (0,1,0) gives (0,0,1).
        direction = CalculatePerpendicularVector(fromPosition, toPosition).normalized;
    }

    public static void GreatCircleDirectionTo(
      Vector3 fromPosition,
      Vector3 toPosition,
      ref Vector3 direction)
    {
        // Normal × fromPosition is the tangent at fromPosition heading toward toPosition: (0,0,1)
        // × (1,0,0) = (0,1,0).
        direction = Vector3.Cross(CalculatePerpendicularVector(fromPosition, toPosition), fromPosition).normalized;
    }

    public static void DirectionTowards(Vector3 from, Vector3 to, ref Vector3 direction)
    {
        Vector3 start = from.normalized;
        Vector3 end = to.normalized;
        Vector3 axis = Vector3.Cross(start, end);
        // The same construction on unit vectors, but left unnormalized, so its length is the sine
        // of the angle between them.
        direction = Vector3.Cross(axis, start);
    }

    private static Vector3 CalculatePerpendicularVector(Vector3 fromPosition, Vector3 toPosition)
    {
        Vector3 crossProduct = new Vector3(
            fromPosition.y * toPosition.z - fromPosition.z * toPosition.y,
            fromPosition.z * toPosition.x - fromPosition.x * toPosition.z,
            fromPosition.x * toPosition.y - fromPosition.y * toPosition.x
        );

        return crossProduct;
    }

    public static void SphereDistanceTo(Vector3 fromPosition, Vector3 toPosition, out float distance)
    {
       
        Vector3 fromPos;
        CartesianToSpherical(fromPosition, out fromPos);
        // Angle returns degrees, which are converted to radians. Points 90° apart at radius 2 give
        // π.
        float arclen = Vector3.Angle(fromPosition, toPosition) * Mathf.Deg2Rad;
        distance = arclen * fromPos.x;
    }


    public static void CartesianToSpherical(Vector3 cartesian, out Vector3 spherical)
    {
        spherical.x = cartesian.magnitude;
        spherical.y = Mathf.Atan2(cartesian.z, cartesian.x);
        spherical.z = Mathf.Acos(cartesian.y / spherical.x);
    }

    public static Vector2 ToLatLong(Vector3 position, float sphereRadius)
    {
        // The angle about y is measured from +z here, not from +x as in CartesianToSpherical.
        return new Vector2(
            Mathf.Acos(position.y / sphereRadius),
            Mathf.Atan2(position.x, position.z));
    }


}
