using System;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Per-section frame-time accounting for the client hot paths. Stopwatch
/// brackets are tens of nanoseconds each; at a few thousand samples per frame
/// the whole instrument stays well under the regression this file exists to
/// catch.
/// </summary>
public static class FrameTrace {
  /// <summary>
  /// Each constant indexes Names and every per-section array. Count must stay equal to the Names
  /// length.
  /// </summary>
  public const int NetEntities = 0, GoapView = 1, Spawn = 2, Ui = 3,
    TerrainColliders = 4, TerrainLod = 5, Vegetation = 6, ChunkMesh = 7,
    GlobeUpdate = 8, GlobeDraw = 9, MinimapGui = 10, Targeting = 11,
    TargetGui = 12, Camera = 13, ChatGui = 14, Count = 15;
  public static readonly string[] Names = { "netEntities", "goapView", "spawn",
    "ui", "terrainColliders", "terrainLod", "vegetation", "chunkMesh",
    "globeUpdate", "globeDraw", "minimapGui", "targeting", "targetGui",
    "camera", "chatGui" };
  static readonly double[] current = new double[Count];
  static readonly int[] calls = new int[Count];
  public static readonly int[] LastCalls = new int[Count];
  public static readonly double[] Last = new double[Count];
  static int gcCount;
  public static int LastGcCollections { get; private set; }

  public static long Begin() => Stopwatch.GetTimestamp();

  public static void End(int section, long start) {
    // Converts ticks to milliseconds: for example, 10,000 ticks at a 10 MHz frequency add 1 ms.
    current[section] += (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
    calls[section]++;
  }

  /// <summary>
  /// Call this once per frame. Last and LastCalls then hold the totals of the frame that just
  /// ended.
  /// </summary>
  internal static void Roll() {
    Array.Copy(current, Last, Count);
    Array.Clear(current, 0, Count);
    Array.Copy(calls, LastCalls, Count);
    Array.Clear(calls, 0, Count);
    var collections = GC.CollectionCount(0);
    // Counts generation-0 collections since the previous Roll. The first Roll counts from process
    // start.
    LastGcCollections = collections - gcCount;
    gcCount = collections;
  }
}
