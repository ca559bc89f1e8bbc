/*
 * Holds one stored change to a placed resource instance, identified by seed, cell key, layer and
 * index, together with its timestamps, species and placement.
 */
using System;

namespace forever.Goap.Authority;

public sealed class ResourceDeltaRecord
{
  public Guid Id { get; set; }
  public string CellKey { get; set; } = "";
  public int WorldSeed { get; set; }
  public int Layer { get; set; }
  public int InstanceIndex { get; set; }
  public string State { get; set; } = "Removed";
  public long PlantedAt { get; set; }
  public long MatureAt { get; set; }
  public long RespawnAt { get; set; }
  public string Species { get; set; } = "";
  public double PositionX { get; set; }
  public double PositionY { get; set; }
  public double PositionZ { get; set; }
  public double Scale { get; set; }

  /// <summary>
  /// State defaults to "Removed", and IsPlanted matches "Planted" in any letter case.
  /// </summary>
  public bool IsPlanted => string.Equals(State, "Planted", StringComparison.OrdinalIgnoreCase);
}
