using System;
using System.Collections.Generic;
using forever.RuntimeSupport;

public enum BuildCursorState { NotPlacing, Aiming, FreeCursor, OverInterface }

public enum BuildAssignmentKind { NewBuilding, ExistingBuilding, Ambiguous }

public enum BuildRotationAxis { None, Yaw, Pitch, Roll, Flip }

/// <summary>Which building a component joins; the default reads as a new building.</summary>
public readonly struct BuildAssignment
{
    public BuildAssignment(BuildAssignmentKind kind, Guid building, bool isExplicit) { Kind = kind; Building = building; Explicit = isExplicit; }
    public BuildAssignmentKind Kind { get; }
    public Guid Building { get; }
    public bool Explicit { get; }
}

/// <summary>Input rules of blueprint and component placement.</summary>
public static class BuildPlacementControls
{
    public const double FineStep = 1, SnapStep = 15, CoarseStep = 45;

    public static BuildCursorState Resolve(bool placing, bool cursorLocked, bool pointerOverUi) =>
        !placing ? BuildCursorState.NotPlacing : pointerOverUi ? BuildCursorState.OverInterface
            : cursorLocked ? BuildCursorState.Aiming : BuildCursorState.FreeCursor;

    /// <summary>A click places only while placing and not aimed at a window or control.</summary>
    public static bool AllowsPlacementClick(BuildCursorState state) => state == BuildCursorState.Aiming || state == BuildCursorState.FreeCursor;

    /// <summary>A modifier counts only on a side whose key is not bound to another action.</summary>
    public static bool ModifierHeld(bool left, bool right, bool leftBound, bool rightBound) => left && !leftBound || right && !rightBound;

    public static bool Effective(bool setting, bool available, bool suspended) => setting && available && !suspended;

    /// <summary>An explicit new building or extension wins; otherwise one touched building is joined, several are ambiguous.</summary>
    public static BuildAssignment Assign(Guid extension, bool explicitNew, List<Guid> touched)
    {
        if (explicitNew) return new BuildAssignment(BuildAssignmentKind.NewBuilding, Guid.Empty, true);
        if (extension != Guid.Empty) return new BuildAssignment(BuildAssignmentKind.ExistingBuilding, extension, true);
        Guid found = Guid.Empty;
        foreach (Guid building in touched)
        {
            if (building == Guid.Empty || building == found) continue;
            if (found != Guid.Empty) return new BuildAssignment(BuildAssignmentKind.Ambiguous, Guid.Empty, false);
            found = building;
        }
        return found == Guid.Empty ? new BuildAssignment(BuildAssignmentKind.NewBuilding, Guid.Empty, false)
            : new BuildAssignment(BuildAssignmentKind.ExistingBuilding, found, false);
    }

    public static double Flip(double yaw) => Wrap(yaw + 180);

    /// <summary>One key step: 1° free, 15° on the grid (snapped to it), 45° coarse; wrapped to [-180, 180).</summary>
    public static double Step(double value, int direction, bool snap, bool coarse)
    {
        double step = coarse ? CoarseStep : snap ? SnapStep : FineStep;
        if (snap) value = Math.Round(value / step) * step;
        return Wrap(value + Math.Sign(direction) * step);
    }

    /// <summary>Ins/Del turn yaw, Home/End pitch, PgUp/PgDn roll, F flips; keys bound to other actions map to None.</summary>
    public static BuildRotationAxis Map(string keyName, out int direction, HashSet<string> bound)
    {
        direction = 0;
        if (keyName == null || bound != null && bound.Contains(keyName)) return BuildRotationAxis.None;
        switch (keyName)
        {
            case "Insert": direction = 1; return BuildRotationAxis.Yaw;
            case "Delete": direction = -1; return BuildRotationAxis.Yaw;
            case "Home": direction = 1; return BuildRotationAxis.Pitch;
            case "End": direction = -1; return BuildRotationAxis.Pitch;
            case "PageUp": direction = 1; return BuildRotationAxis.Roll;
            case "PageDown": direction = -1; return BuildRotationAxis.Roll;
            case "F": return BuildRotationAxis.Flip;
            default: return BuildRotationAxis.None;
        }
    }

    internal static double Wrap(double angle)
    {
        if (double.IsNaN(angle) || double.IsInfinity(angle)) return 0;
        double result = (angle + 180) % 360;
        if (result < 0) result += 360;
        return result - 180;
    }
}

/// <summary>The free component draft: offsets and angles the player dials in, snapped to the grid while Snap is on.</summary>
public sealed class BuildingComponentDraft
{
    public const double Grid = 0.5;
    public bool Snap;
    public double Yaw, Pitch, Roll, OffsetX, OffsetY, OffsetZ;

    public void Reset() { Yaw = Pitch = Roll = OffsetX = OffsetY = OffsetZ = 0; }

    public double Position(double value) => Snap ? Math.Round(value / Grid) * Grid : value;

    public double Angle(double value) => BuildPlacementControls.Wrap(Snap ? Math.Round(value / BuildPlacementControls.SnapStep) * BuildPlacementControls.SnapStep : value);

    public BuildingClientRequest Request(Guid id, string worksite, Guid building, Guid host, double x, double y, double z) => new BuildingClientRequest
    {
        Id = id, Action = BuildingClientAction.PlaceComponent, Worksite = worksite, Building = building, Host = host,
        X = x, Y = y, Z = z, Yaw = Angle(Yaw), Pitch = Angle(Pitch), Roll = Angle(Roll)
    };
}
