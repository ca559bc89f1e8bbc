namespace forever.Goap.Hosting;

/// <summary>How the host splits a world into units among planner services.</summary>
public enum PartitionMode { City, Dynamic, Thematic }
