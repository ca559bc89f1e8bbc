/*
 * Result of a harvest command. It echoes the command id, request fingerprint, quantity, quality
 * and the source revisions before and after the harvest. OutcomeUnknown holds the reason code
 * string for an unknown outcome.
 */
using System;

namespace forever.Goap.Authority;

public sealed class ResourceHarvestResult
{
  public const string OutcomeUnknown = "harvest_outcome_unknown";
  public bool Succeeded { get; set; }
  public Guid ItemId { get; set; }
  public Guid DeltaId { get; set; }
  public string ItemName { get; set; } = "";
  public bool Unknown { get; set; }
  public Guid CommandId { get; set; }
  public string RequestFingerprint { get; set; } = "";
  public int Quantity { get; set; }
  public int Quality { get; set; }
  public long SourceRevisionBefore { get; set; }
  public long SourceRevisionAfter { get; set; }
  public string ReasonCode { get; set; } = "";
  /// <summary>
  /// A memberwise copy is enough because every property is a value type or a string.
  /// </summary>
  public ResourceHarvestResult Copy() => (ResourceHarvestResult)MemberwiseClone();
}
