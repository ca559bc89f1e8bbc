/*
 * Default settings for a planner service: where it connects, its identity, the roles it accepts,
 * its worker count and its timing intervals.
 */
using forever.Goap.Protocol;
using System;
using System.Collections.Generic;

namespace forever.Goap.Hosting;

/// <summary>Switches for a planner service.</summary>
public sealed class PlannerServiceOptions
{
    public string Host = "127.0.0.1";
    public int Port = 7790;
    /// <summary>
    /// Machine name plus process id keeps the ids distinct across processes on one host.
    /// </summary>
    public string ServiceId =
        $"goap-{Environment.MachineName.ToLowerInvariant()}-{System.Diagnostics.Process.GetCurrentProcess().Id}";

    /// <summary>Accepted roles; empty accepts any role.</summary>
    public List<string> Roles = [];
    /// <summary>
    /// At least one worker, leaving one processor spare.
    /// </summary>
    public int Workers = Math.Max(1, Environment.ProcessorCount - 1);
    public double MetricsIntervalSeconds = 2;
    public double HeartbeatSeconds = 2;
    public double HostTimeoutSeconds = 10;
    public double ReconnectSeconds = 2;
}
