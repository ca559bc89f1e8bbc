/*
 * Reads and changes player permission assignments through a Business Central web API under the
 * world path of a BusinessCentralHttp instance. LoadAsync folds groups, group grants and player
 * rows into one PermissionSnapshot. AssignAsync and RemoveAsync each change one player's row,
 * which is addressed by a key built from the name, and both check the name before building it.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace forever.Goap.Authority;

/// <summary>Authoritative Business Central store for player permissions.</summary>
public sealed class BusinessCentralPermissionStore : IDisposable
{
  private readonly BusinessCentralHttp http;
  private const int PageSize = 500;

  public BusinessCentralPermissionStore(BusinessCentralOptions options, HttpMessageHandler? handler = null)
  {
    http = new BusinessCentralHttp(options, handler, true);
  }

  public async Task<PermissionSnapshot> LoadAsync(CancellationToken ct)
  {
    List<JObject> groups = await http.GetAllAsync(http.WorldPath + "permissionGroups",
      PageSize, ct).ConfigureAwait(false);
    List<JObject> grants = await http.GetAllAsync(http.WorldPath + "groupPermissions",
      PageSize, ct).ConfigureAwait(false);
    List<JObject> players = await http.GetAllAsync(http.WorldPath + "playerPermissionGroups",
      PageSize, ct).ConfigureAwait(false);
    // The default is the code of the first group flagged isDefault, or null when no group is
    // flagged.
    string? defaultGroup = groups.FirstOrDefault(g => g.Value<bool?>("isDefault") == true)?
      .Value<string>("code");
    // Missing fields become empty strings. Only the group code list drops empty codes; grant and
    // player pairs pass through unchanged.
    return new PermissionSnapshot(
      grants.Select(g => (g.Value<string>("groupCode") ?? "", g.Value<string>("permissionCode") ?? "")),
      players.Select(p => (p.Value<string>("playerName") ?? "", p.Value<string>("groupCode") ?? "")),
      defaultGroup, groups.Select(g => g.Value<string>("code") ?? "").Where(g => g.Length > 0));
  }

  public async Task AssignAsync(string player, string group, CancellationToken ct)
  {
    RequireValidName(player);
    JObject body = new() { ["playerName"] = player, ["groupCode"] = group };
    using HttpResponseMessage created = await http.SendAsync(HttpMethod.Post,
      http.WorldPath + "playerPermissionGroups", body, ct).ConfigureAwait(false);
    // Any non-success status, not only a conflict, falls back to a PATCH of the existing row that
    // carries just the group code.
    if (created.IsSuccessStatusCode)
    {
      return;
    }
    using HttpResponseMessage patched = await http.SendAsync(new HttpMethod("PATCH"),
      AssignmentPath(player), new JObject { ["groupCode"] = group }, ct).ConfigureAwait(false);
    await BusinessCentralHttp.ReadResponseAsync(patched).ConfigureAwait(false);
  }

  public async Task<bool> RemoveAsync(string player, CancellationToken ct)
  {
    RequireValidName(player);
    using HttpResponseMessage response = await http.SendAsync(HttpMethod.Delete,
      AssignmentPath(player), null, ct).ConfigureAwait(false);
    // A 404 means the player had no row and yields false. Other responses go through
    // ReadResponseAsync before true is returned.
    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
    {
      return false;
    }
    await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
    return true;
  }

  private string AssignmentPath(string player)
  {
    // Example: "ab_1" gives WorldPath + "playerPermissionGroups('ab_1')". Validated names cannot
    // contain a quote that would end the key literal.
    return http.WorldPath + "playerPermissionGroups('" + player + "')";
  }

  private static void RequireValidName(string player)
  {
    if (!IsValidPlayerName(player))
    {
      throw new ArgumentException("invalid player name", nameof(player));
    }
  }

  /// <summary>Validates player names before URL construction.</summary>
  public static bool IsValidPlayerName(string? name)
  {
    // Allows 3 to 24 ASCII letters, digits, '_' or '-'. Null fails, and so do "Al" (too short),
    // "Ana.B" (the dot) and "Zoë" (not ASCII).
    return name is { Length: >= 3 and <= 24 }
      && name.All(c => (c < 128 && (char.IsLetterOrDigit(c) || c == '_' || c == '-')));
  }

  public void Dispose()
  {
    http.Dispose();
  }
}
