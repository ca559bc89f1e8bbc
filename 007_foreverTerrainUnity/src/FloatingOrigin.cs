/*
 * Keeps a shared double-precision Offset so world positions can be converted to float Unity-space
 * positions and back. ShiftTo moves Offset by a whole-unit step, counts it and raises Shifted with
 * that step. Reset returns Offset to zero and raises Shifted with the negated old offset, without
 * counting. Every conversion reads the current Offset.
 */
using System;
using UnityEngine;

namespace forever.Terrain.Unity;

/// <summary>
/// Floating-origin transform. World positions are kept in double precision; Unity-space
/// positions are relative to <see cref="Offset"/>, which only moves in whole units.
/// </summary>
public static class FloatingOrigin {
    public const double GridSize = 256;
    public static bool Enabled { get; set; }
    public static Vec3d Offset { get; private set; } = Vec3d.Zero;

    public static event System.Action<Vector3>? Shifted;
    public static int ShiftCount { get; private set; }

    public static Vector3 ToLocal(this Vec3d world) => new((float)(world.X - Offset.X), (float)(world.Y - Offset.Y), (float)(world.Z - Offset.Z));
    public static Vector3 ToLocal(this Vector3 world) => new((float)(world.x - Offset.X), (float)(world.y - Offset.Y), (float)(world.z - Offset.Z));
    public static Vec3d ToWorld(this Vector3 local) => new(local.x + Offset.X, local.y + Offset.Y, local.z + Offset.Z);
    public static Vector3 ToWorldVector3(this Vector3 local) => TerrainConvert.ToVector3(ToWorld(local));
    /// <summary>
    /// Rounds each axis to a multiple of 256 using half-to-even rounding: 400 becomes 512, and 640
    /// (2.5 cells) becomes 512.
    /// </summary>
    public static Vec3d Snap(Vec3d world) => new(Math.Round(world.X / GridSize) * GridSize, Math.Round(world.Y / GridSize) * GridSize, Math.Round(world.Z / GridSize) * GridSize);
    public static bool IsNearCenter(Vector3 local, double radius = 1) => ToWorld(local).LengthSquared < radius * radius;

    public static Vector3 Up(this Vector3 local) {
        Vec3d w = ToWorld(local);
        double m = w.Length;
        // The direction points away from the world origin. Within 1e-9 of the origin it is
        // undefined, so Vector3.up is used.
        return m > 1e-9 ? TerrainConvert.ToVector3(w / m) : Vector3.up;
    }

    public static Vector3 ShiftTo(Vector3 local) {
        Vector3 shift = new(Mathf.Round(local.x), Mathf.Round(local.y), Mathf.Round(local.z));
        // A shift under half a unit on every axis rounds to zero, so it changes nothing and raises
        // no event.
        if (shift == Vector3.zero) return shift;
        Offset = new(Offset.X + shift.x, Offset.Y + shift.y, Offset.Z + shift.z);
        ShiftCount++;
        Shifted?.Invoke(shift);
        return shift;
    }

    public static void Reset() {
        if (Offset.Equals(Vec3d.Zero)) return;
        Vector3 shift = -TerrainConvert.ToVector3(Offset);
        Offset = Vec3d.Zero;
        Shifted?.Invoke(shift);
    }
}
