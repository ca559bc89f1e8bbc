namespace forever.Goap.Hosting;

/// <summary>Configuration for the agent-facing authority host.</summary>
public sealed class AgentHostOptions
{
    /// <summary>Gets or sets the internal host identifier.</summary>
    public string HostId = "goap-host";
    /// <summary>Gets or sets the local bind address.</summary>
    public string BindAddress = "127.0.0.1";
    /// <summary>Gets or sets the listening port.</summary>
    public int Port = 7790;
    /// <summary>Gets or sets the partition topology.</summary>
    public PartitionMode Mode = PartitionMode.City;
    /// <summary>Gets or sets the bucket size.</summary>
    public int BucketSize = 25;
    /// <summary>Gets or sets the partition tick frequency.</summary>
    public double TickHz = 10;
    /// <summary>Gets or sets the fact broadcast interval.</summary>
    public double FactsIntervalSeconds = 0.5;
    /// <summary>Gets or sets the fact freshness deadline.</summary>
    public double FactsMaxStaleHours = 0.1;
    /// <summary>Gets or sets the partition state send interval.</summary>
    public double PartitionIntervalSeconds = 1.0;
    /// <summary>Gets or sets the view send interval.</summary>
    public double ViewIntervalSeconds = 0.5;
    /// <summary>Gets or sets the checkpoint interval.</summary>
    public double SaveIntervalSeconds = 30;
    /// <summary>Gets or sets the per-service timeout.</summary>
    public double ServiceTimeoutSeconds = 10;
    /// <summary>Gets or sets the node heartbeat interval.</summary>
    public double HeartbeatSeconds = 2.0;
    /// <summary>Gets or sets whether checkpoint tracing is enabled.</summary>
    public bool CheckpointTrace;
    /// <summary>Gets or sets the number of dashboard agents.</summary>
    public int DashboardAgents = 80;
}
