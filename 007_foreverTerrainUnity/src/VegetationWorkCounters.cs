/*
 * Immutable snapshot of three running totals: completed cell jobs, changed-cell notifications and
 * refreshed growing cells.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;
using UObject = UnityEngine.Object;

namespace forever.Terrain.Unity;

/// <summary>Deterministic Unity work counters.</summary>
public readonly struct VegetationWorkCounters
{
    public long CompletedCellJobs { get; }
    public long ChangedCellNotifications { get; }
    public long RefreshedGrowingCells { get; }

    /// <summary>
    /// Internal, so only code in this assembly can create a snapshot; values are stored without
    /// checks.
    /// </summary>
    internal VegetationWorkCounters(long completedCellJobs, long changedCellNotifications, long refreshedGrowingCells)
    {
        CompletedCellJobs = completedCellJobs;
        ChangedCellNotifications = changedCellNotifications;
        RefreshedGrowingCells = refreshedGrowingCells;
    }
}
