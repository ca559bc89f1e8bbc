using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace forever.RuntimeSupport;

/// <summary>CPU, memory and GC counters of the current process, as of the last Sample.</summary>
public sealed class ProcessTelemetry : IDisposable
{
    private readonly Process process = Process.GetCurrentProcess();
    private readonly Dictionary<string, double> values = new();
    private TimeSpan lastCpu;
    private DateTime lastSample;

    public void Sample()
    {
        process.Refresh();
        DateTime now = DateTime.UtcNow;
        TimeSpan cpu = process.TotalProcessorTime;
        // CPU share of all cores since the previous sample; absent until two samples exist.
        if (lastSample != default && now > lastSample)
            values["process_cpu_pct"] = 100.0 * (cpu - lastCpu).TotalSeconds / ((now - lastSample).TotalSeconds * Environment.ProcessorCount);
        lastCpu = cpu;
        lastSample = now;
        values["process_working_set_mb"] = process.WorkingSet64 / 1048576.0;
        values["process_managed_mb"] = GC.GetTotalMemory(false) / 1048576.0;
        values["process_threads"] = process.Threads.Count;
        values["process_gc_gen0"] = GC.CollectionCount(0);
        values["process_gc_gen2"] = GC.CollectionCount(2);
    }

    public IEnumerable<KeyValuePair<string, double>> Metrics() => new Dictionary<string, double>(values);

    public void Dispose() => process.Dispose();
}
