/*
 * Carries a request to consume items and tools from a container and its result, plus a text codec
 * for item quantity maps. Encode writes "name=qty" pairs joined by ';', and Decode reads that form
 * back into a case-insensitive dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace forever.Goap.Authority;

public sealed class ItemConsumeRequest
{
  public Guid ContainerId { get; set; }
  public Guid CommandId { get; set; } = Guid.NewGuid();
  public Dictionary<string, int> Items { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
  public List<string> Tools { get; set; } = new List<string>();
}

public sealed class ItemConsumeResult
{
  public bool Succeeded { get; set; }
  public string ReasonCode { get; set; } = "";
  public Dictionary<string, int> Consumed { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

  public static string Encode(IReadOnlyDictionary<string, int> items)
  {
    List<string> pairs = new List<string>();
    foreach (KeyValuePair<string, int> entry in items)
      if (entry.Value > 0 && entry.Key.Length > 0) pairs.Add(entry.Key + "=" + entry.Value.ToString(CultureInfo.InvariantCulture));
    return string.Join(";", pairs);
  }

  public static Dictionary<string, int> Decode(string text)
  {
    Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    foreach (string pair in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
    {
      int split = pair.IndexOf('=');
      // A pair is skipped rather than failing when it lacks '=', has nothing before it, or has a
      // non-integer or non-positive quantity.
      if (split <= 0 || !int.TryParse(pair.Substring(split + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int quantity) || quantity <= 0) continue;
      string name = pair.Substring(0, split).Trim();
      int current;
      // Repeated names add up, so "Wood=2;wood=3" decodes to a single entry of 5.
      result[name] = (result.TryGetValue(name, out current) ? current : 0) + quantity;
    }
    return result;
  }
}
