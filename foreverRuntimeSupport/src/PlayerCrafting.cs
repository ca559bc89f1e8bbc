/*
 * Defines the wire messages for player crafting: a request to list, start or cancel a craft; the
 * catalog of recipe views that answers it; the status of the player's current job; and a durable
 * start intent with the authority's result. Each message has a byte cap, which is handed to
 * WireJson or RequestResultWire. When decoded, each message is checked field by field, and any
 * broken rule throws FormatException with a short snake_case code. Requests and intents run the
 * same check before encoding and after decoding, so both ends hold them to one rule set. Recipe
 * views also work out whether the player holds enough for a given number of cycles.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace forever.RuntimeSupport;

/// <summary>
/// None is refused by both the request check and the catalog check. A request accepts only List,
/// Start and Cancel, while a decoded catalog may carry any other defined action, Result included.
/// </summary>
public enum PlayerCraftAction { None, List, Start, Cancel, Result }

public enum PlayerCraftContext { Structure, Inventory }

/// <summary>Lower-cased into "craft_*"; Completed, Cancelled and Failed end a job.</summary>
public enum PlayerCraftPhase { None, Idle, Crafting, Completing, Completed, Cancelled, Failed }

/// <summary>List, start or cancel a player craft (packet 64).</summary>
public sealed class PlayerCraftRequest
{
    /// <summary>
    /// MaxCycles also bounds CraftClientIntent.Cycles. MaxBytes is the cap given to WireJson on
    /// both encode and decode.
    /// </summary>
    public const int MaxCycles = 10, MaxBytes = 1024;
    public PlayerCraftAction Action { get; set; }
    /// <summary>
    /// Must be non-empty for List and Start in the Structure context; Cancel and the Inventory
    /// context need no site.
    /// </summary>
    public Guid SiteId { get; set; }
    public string Recipe { get; set; } = "";
    /// <summary>
    /// Checked only for Start, where it must lie in 1 to MaxCycles.
    /// </summary>
    public int Cycles { get; set; }
    public PlayerCraftContext Context { get; set; }

    /// <summary>
    /// Validate runs first, so a malformed request throws locally and is never sent.
    /// </summary>
    public byte[] Encode() { Validate(); return WireJson.Encode(this, MaxBytes); }
    public static PlayerCraftRequest Decode(byte[] payload)
    {
        var request = WireJson.Decode<PlayerCraftRequest>(payload, MaxBytes);
        request.Validate();
        return request;
    }

    void Validate()
    {
        // Because && binds before ||, this reads as four alternatives: an action other than List,
        // Start or Cancel; an undefined context; a non-Cancel Structure request with an empty
        // site; or a Start whose recipe is empty or over 128 characters, or whose cycles fall
        // outside 1 to 10. For example, a Start in Inventory with recipe "plank", 3 cycles and an
        // empty site passes, but the same request in Structure throws.
        if (Action != PlayerCraftAction.List && Action != PlayerCraftAction.Start && Action != PlayerCraftAction.Cancel || !Enum.IsDefined(typeof(PlayerCraftContext), Context)
            || Action != PlayerCraftAction.Cancel && Context == PlayerCraftContext.Structure && SiteId == Guid.Empty
            || Action == PlayerCraftAction.Start && (string.IsNullOrEmpty(Recipe) || Recipe.Length > 128 || Cycles < 1 || Cycles > MaxCycles))
            throw new FormatException("craft_request_invalid");
    }
}

public sealed class PlayerCraftItem
{
    public string Key { get; set; } = "";
    /// <summary>
    /// Per cycle for inputs. For tools only Owned counts, since one tool is enough. A decoded
    /// catalog requires Amount above zero.
    /// </summary>
    public int Amount { get; set; }
    /// <summary>How many the player holds; negative when the inventory is unknown.</summary>
    public int Owned { get; set; } = -1;
}

public sealed class PlayerCraftRecipeView
{
    public string Id { get; set; } = "";
    public List<PlayerCraftItem> Inputs { get; set; } = new List<PlayerCraftItem>();
    public List<PlayerCraftItem> Outputs { get; set; } = new List<PlayerCraftItem>();
    public List<PlayerCraftItem> Tools { get; set; } = new List<PlayerCraftItem>();
    /// <summary>
    /// A decoded catalog requires this to be finite and not negative.
    /// </summary>
    public double SecondsPerCycle { get; set; }

    /// <summary>A tool is needed once; an input Amount times per cycle. An unknown count is never enough.</summary>
    public bool IsMissing(PlayerCraftItem item, bool tool, int cycles) => item.Owned < 0 || item.Owned < (tool ? 1L : (long)item.Amount * cycles);
    /// <summary>
    /// True when IsMissing flags no input and no tool, so empty lists count as satisfied. Example:
    /// an input with Amount 3 needs 12 for 4 cycles, so Owned 11 is missing. A tool with Owned 1 is
    /// enough at any cycle count. Owned -1 fails whatever the need. IsMissing multiplies as long,
    /// so Amount times cycles cannot overflow int.
    /// </summary>
    public bool HasAll(int cycles) => !Inputs.Exists(i => IsMissing(i, false, cycles)) && !Tools.Exists(t => IsMissing(t, true, cycles));
}

/// <summary>The answer to a craft request or a published v2 result; it succeeded when the reason is "ok".</summary>
public sealed class PlayerCraftCatalog
{
    public const int MaxBytes = 65536;
    public PlayerCraftAction Action { get; set; }
    public PlayerCraftContext Context { get; set; }
    public Guid SiteId { get; set; }
    public string WorksiteId { get; set; } = "";
    public string Reason { get; set; } = "";
    /// <summary>
    /// This is an exact, case-sensitive match on "ok". JsonIgnore keeps it off the wire, so each
    /// side derives it from Reason.
    /// </summary>
    [JsonIgnore] public bool Succeeded => Reason == "ok";
    public bool InventoryKnown { get; set; }
    public bool CraftV2Available { get; set; }
    public string DefinitionHash { get; set; } = "";
    public List<PlayerCraftRecipeView> Recipes { get; set; } = new List<PlayerCraftRecipeView>();

    public byte[] Encode() => WireJson.Encode(this, MaxBytes);
    public static PlayerCraftCatalog Decode(byte[] payload)
    {
        var catalog = WireJson.Decode<PlayerCraftCatalog>(payload, MaxBytes);
        // Refuses a None or undefined action, an undefined context, a null reason or recipe list,
        // or more than 256 recipes. It also refuses any recipe that is null, has no id, has a null
        // list, or has no output at all. A cycle time that is negative, NaN (the negated >= is
        // true for NaN) or infinite is refused too, as is any item that Bad flags. Inputs and
        // tools may be empty.
        if (catalog.Action == PlayerCraftAction.None || !Enum.IsDefined(typeof(PlayerCraftAction), catalog.Action) || !Enum.IsDefined(typeof(PlayerCraftContext), catalog.Context)
            || catalog.Reason == null || catalog.Recipes == null || catalog.Recipes.Count > 256
            || catalog.Recipes.Exists(r => r == null || string.IsNullOrEmpty(r.Id) || r.Inputs == null || r.Tools == null || r.Outputs == null || r.Outputs.Count == 0
                || !(r.SecondsPerCycle >= 0) || double.IsInfinity(r.SecondsPerCycle)
                || r.Inputs.Exists(Bad) || r.Outputs.Exists(Bad) || r.Tools.Exists(Bad)))
            throw new FormatException("craft_catalog_invalid");
        return catalog;
    }

    /// <summary>
    /// Refuses a null item, an empty key, or an amount of zero or less; amounts have no upper bound
    /// here.
    /// </summary>
    static bool Bad(PlayerCraftItem item) => item == null || string.IsNullOrEmpty(item.Key) || item.Amount <= 0;
}

/// <summary>The player's current craft job (CRAFTING_RESPONSE); building jobs name their recipe "construction:&lt;worksite&gt;".</summary>
public sealed class PlayerCraftStatus
{
    public const int MaxBytes = 4096;
    public PlayerCraftPhase Phase { get; set; }
    public Guid JobId { get; set; }
    public bool Active { get; set; }
    public double ElapsedSeconds { get; set; }
    public double DurationSeconds { get; set; }
    public float Progress { get; set; }
    public string Recipe { get; set; } = "";
    public int Cycles { get; set; }
    public string Worksite { get; set; } = "";
    public string Inputs { get; set; } = "";
    public string Outputs { get; set; } = "";

    public byte[] Encode() => WireJson.Encode(this, MaxBytes);
    public static PlayerCraftStatus Decode(byte[] payload)
    {
        var status = WireJson.Decode<PlayerCraftStatus>(payload, MaxBytes);
        // Progress must lie in [0, 1], and times must be finite and not negative; the negated
        // comparisons also refuse NaN. Cycles may be 0 here, unlike in a request. An active job
        // must be Idle, Crafting or Completing. The Phase >= Completed test relies on enum order,
        // so any phase declared after Failed would also count as ending a job. For example, Active
        // with Cancelled throws, while inactive with Crafting passes.
        if (!Enum.IsDefined(typeof(PlayerCraftPhase), status.Phase) || !(status.Progress >= 0f && status.Progress <= 1f)
            || !(status.ElapsedSeconds >= 0) || !(status.DurationSeconds >= 0) || double.IsInfinity(status.ElapsedSeconds) || double.IsInfinity(status.DurationSeconds)
            || status.Cycles < 0 || status.Active && (status.Phase == PlayerCraftPhase.None || status.Phase >= PlayerCraftPhase.Completed))
            throw new FormatException("craft_status_invalid");
        return status;
    }
}

/// <summary>A durable v2 craft start; its id carries the issue time (version 7), and the hash pins the recipe definitions the player saw.</summary>
public sealed class CraftClientIntent
{
    public const int MaxBytes = 1024;
    /// <summary>
    /// Must not be Guid.Empty; NewId makes it from the issue time.
    /// </summary>
    public Guid Id { get; set; }
    public PlayerCraftContext Context { get; set; }
    public Guid SiteId { get; set; }
    public string Recipe { get; set; } = "";
    public int Cycles { get; set; }
    public string DefinitionHash { get; set; } = "";
    /// <summary>
    /// Must be positive.
    /// </summary>
    public long IssuedUtcTicks { get; set; }

    /// <summary>Whole milliseconds, the precision the id keeps.</summary>
    public static long IssueTime(DateTime utc) => utc.ToUniversalTime().Ticks / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond;
    /// <summary>
    /// IssueTime drops sub-millisecond ticks; at 10000 ticks per millisecond, 12345 ticks become
    /// 10000. NewId builds a version-7 Guid, which holds a millisecond timestamp, from those ticks
    /// read as UTC. Feeding IssueTime's value to both NewId and IssuedUtcTicks keeps the id and the
    /// tick field at the same millisecond.
    /// </summary>
    public static Guid NewId(long issuedUtcTicks) => Guid.CreateVersion7(new DateTimeOffset(issuedUtcTicks, TimeSpan.Zero));

    public byte[] Encode() { Validate(); return WireJson.Encode(this, MaxBytes); }
    public static CraftClientIntent Decode(byte[] payload)
    {
        var intent = WireJson.Decode<CraftClientIntent>(payload, MaxBytes);
        intent.Validate();
        return intent;
    }

    void Validate()
    {
        // Any failed check throws the single code craft_definition_mismatch, whichever field is
        // wrong. The rules are the Start rules of a request, with the site required only in
        // Structure, plus a non-empty id, positive ticks, and a definition hash of 1 to 128
        // characters.
        if (Id == Guid.Empty || IssuedUtcTicks <= 0 || !Enum.IsDefined(typeof(PlayerCraftContext), Context) || Context == PlayerCraftContext.Structure && SiteId == Guid.Empty
            || string.IsNullOrEmpty(Recipe) || Recipe.Length > 128 || Cycles < 1 || Cycles > PlayerCraftRequest.MaxCycles
            || string.IsNullOrEmpty(DefinitionHash) || DefinitionHash.Length > 128)
            throw new FormatException("craft_definition_mismatch");
    }
}

/// <summary>The authority's answer to a craft intent (at most 180 bytes, the building result layout).</summary>
public sealed class CraftClientIntentResult
{
    public Guid Id { get; set; }
    public bool Final { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>
    /// Starts as a 32-byte array.
    /// </summary>
    public byte[] RequestHash { get; set; } = new byte[32];

    public byte[] Encode() => RequestResultWire.Encode(Id, Final, Reason, RequestHash);
    public static CraftClientIntentResult Decode(byte[] payload)
    {
        // The decoded fields are copied over unchanged; no further check is made here.
        RequestResultWire.Decode(payload, out Guid id, out bool final, out string reason, out byte[] hash);
        return new CraftClientIntentResult { Id = id, Final = final, Reason = reason, RequestHash = hash };
    }
}
