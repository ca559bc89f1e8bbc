/*
 * Declares a clock abstraction with monotonic elapsed time and UTC wall time, plus enums for
 * dependency readiness and interest categories.
 */
using System;
using System.Collections.Concurrent;

namespace forever.LiveState;
public interface ITechnicalClock
{
    TimeSpan Monotonic { get; }
    DateTime UtcNow { get; }
}

public enum DependencyState : byte { Ready = 1, Pending = 2, Failed = 3 }

public enum InterestCategory { Player, Npc, GroundItem, Building, Resource }
