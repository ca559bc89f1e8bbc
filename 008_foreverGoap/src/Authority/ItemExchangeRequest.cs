/*
 * Plain data shapes for an item exchange. The request carries case-insensitive give and take
 * quantity maps for one container under a fresh command id. The result reports Unknown and
 * NotFound flags beside Succeeded.
 */
using System;
using System.Collections.Generic;

namespace forever.Goap.Authority;

public sealed class ItemExchangeRequest
{
  public Guid ContainerId { get; set; }
  public Guid CommandId { get; set; } = Guid.NewGuid();
  public Dictionary<string, int> Give { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
  public Dictionary<string, int> Take { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
}

public sealed class ItemExchangeResult
{
  public bool Succeeded { get; set; }
  public bool Unknown { get; set; }
  public bool NotFound { get; set; }
  public string ReasonCode { get; set; } = "";
}
