/*
 * Describes one resource harvest command, checks it against contract versions 1 to 3, and derives
 * a stable SHA-256 fingerprint of its fields. Fingerprint writes a fixed header, then each field
 * in a fixed order as name, value length and value, with numbers in invariant culture and
 * positions rounded to four decimals. It then hashes that text. ValidateContract lets version 1
 * through unchecked and applies the full field rules to versions 2 and 3. Source revisions and
 * operation sequences are allowed only in version 3, and only version 3 adds them to the
 * fingerprint.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace forever.Goap.Authority;

public sealed class ResourceHarvestRequest
{
  /// <summary>
  /// Length limits and the top layer used by ValidateContract. MaxTextIdLength covers both
  /// InteractionId and RecipeId.
  /// </summary>
  public const int MaxTextIdLength = 100;
  public const int MaxCellKeyLength = 40;
  public const int MaxSpeciesLength = 30;
  public const int MaxItemNameLength = 80;
  public const int MaxItemCategoryLength = 10;
  public const int MaxLayer = 4;

  public Guid CommandId { get; set; } = Guid.NewGuid();
  public int WorldSeed { get; set; }
  public string CellKey { get; set; } = "";
  public int Layer { get; set; }
  public int InstanceIndex { get; set; }
  public string Species { get; set; } = "";
  public double PositionX { get; set; }
  public double PositionY { get; set; }
  public double PositionZ { get; set; }
  public long RespawnAt { get; set; }
  public Guid ContainerId { get; set; }
  public string ItemName { get; set; } = "";
  public string ItemCategory { get; set; } = "";
  public string ItemSubcategory { get; set; } = "";
  public int Quantity { get; set; }
  public Guid ActorId { get; set; }
  public Guid GoapCommandId { get; set; }
  public Guid ExpectedDeltaId { get; set; }
  public int ContractVersion { get; set; } = 1;
  public string InteractionId { get; set; } = "";
  public string RecipeId { get; set; } = "";
  public int DefinitionVersion { get; set; } = 1;
  public int Quality { get; set; }
  public long ExpectedSourceRevision { get; set; }
  public long OperationSequence { get; set; }

  private static void ValidatePosition(double value, string name)
  {
    // NaN and infinite positions are refused before the decimal cast, which cannot represent them.
    if (double.IsNaN(value) || double.IsInfinity(value))
    {
      throw new ArgumentException("Harvest v2 position must be finite.", name);
    }
    // The cast throws OverflowException for magnitudes beyond decimal's range. This rethrows it as
    // an ArgumentException, using the same rounding that Format(double) performs when
    // fingerprinting.
    try { _ = Math.Round((decimal)value, 4); }
    catch (OverflowException) { throw new ArgumentException("Harvest v2 position is not representable as a decimal.", name); }
  }

  public string Fingerprint()
  {
    StringBuilder text = new StringBuilder("forever.resourceHarvest\n");
    Field("contractVersion", Format(ContractVersion), text);
    Field("commandId", CommandId.ToString("D"), text);
    Field("worldSeed", Format(WorldSeed), text);
    Field("cellKey", CellKey ?? "", text);
    Field("layer", Format(Layer), text);
    Field("instanceIndex", Format(InstanceIndex), text);
    Field("species", Species ?? "", text);
    Field("positionX", Format(PositionX), text);
    Field("positionY", Format(PositionY), text);
    Field("positionZ", Format(PositionZ), text);
    Field("respawnAt", Format(RespawnAt), text);
    Field("containerId", ContainerId.ToString("D"), text);
    Field("itemName", ItemName ?? "", text);
    Field("itemCategory", ItemCategory ?? "", text);
    Field("itemSubcategory", ItemSubcategory ?? "", text);
    Field("quantity", Format(Quantity), text);
    Field("actorId", ActorId.ToString("D"), text);
    Field("goapCommandId", GoapCommandId.ToString("D"), text);
    Field("expectedDeltaId", ExpectedDeltaId.ToString("D"), text);
    Field("interactionId", InteractionId ?? "", text);
    Field("recipeId", RecipeId ?? "", text);
    Field("definitionVersion", Format(DefinitionVersion), text);
    Field("quality", Format(Quality), text);
    // Revision and sequence join the hashed text only from version 3 on, so version 1 and 2
    // fingerprints do not depend on them.
    if (ContractVersion >= 3)
    {
      Field("expectedSourceRevision", Format(ExpectedSourceRevision), text);
      Field("operationSequence", Format(OperationSequence), text);
    }

    using SHA256 sha = SHA256.Create();
    // The UTF-8 bytes of the canonical text are hashed, and each of the 32 hash bytes becomes two
    // lowercase hex digits, giving 64 characters. Any change to a field name, the field order or a
    // format changes every fingerprint.
    byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()));
    StringBuilder result = new StringBuilder(64);
    foreach (byte value in bytes) result.Append(value.ToString("x2", CultureInfo.InvariantCulture));
    return result.ToString();
  }

  /// <summary>
  /// A memberwise copy is enough because every property is a value type or a string.
  /// </summary>
  public ResourceHarvestRequest Copy() => (ResourceHarvestRequest)MemberwiseClone();

  public void ValidateContract()
  {
    // Version 1 requests pass without any field checks.
    if (ContractVersion == 1) return;
    if (ContractVersion != 2 && ContractVersion != 3) throw new ArgumentException(
      "Unsupported harvest contract version " + ContractVersion.ToString(CultureInfo.InvariantCulture) + ".");
    // The revision must be between 0 and long.MaxValue - 1, and the sequence must be non-negative.
    // Version 2 further requires both to stay zero.
    if (ExpectedSourceRevision < 0 || ExpectedSourceRevision == long.MaxValue || OperationSequence < 0)
      throw new ArgumentException("Harvest revision/operation sequence is invalid.");
    if (ContractVersion == 2 && (ExpectedSourceRevision != 0 || OperationSequence != 0))
      throw new ArgumentException("Source revisions and operation sequences require harvest contract v3.");
    if (CommandId == Guid.Empty) throw new ArgumentException("Harvest v2 requires a command id.");
    if (ActorId == Guid.Empty) throw new ArgumentException("Harvest v2 requires an actor id.");
    // A request may omit its container only when it carries a GOAP command id.
    if (ContainerId == Guid.Empty && GoapCommandId == Guid.Empty)
      throw new ArgumentException("Harvest v2 without container requires a GOAP command id.");
    if (string.IsNullOrWhiteSpace(InteractionId) || InteractionId.Length > MaxTextIdLength)
      throw new ArgumentException("Harvest v2 requires an interaction id.");
    if (string.IsNullOrWhiteSpace(RecipeId) || RecipeId.Length > MaxTextIdLength)
      throw new ArgumentException("Harvest v2 requires a recipe id.");
    if (Quantity <= 0) throw new ArgumentException("Harvest v2 requires a positive quantity.");
    if (DefinitionVersion <= 0) throw new ArgumentException("Harvest v2 requires a positive definition version.");
    if (Quality < 0 || InstanceIndex < 0 || RespawnAt < 0) throw new ArgumentException("Harvest v2 request contains negative values.");
    if (Layer < 0 || Layer > MaxLayer) throw new ArgumentException("Harvest v2 layer is out of range.");
    ValidatePosition(PositionX, nameof(PositionX));
    ValidatePosition(PositionY, nameof(PositionY));
    ValidatePosition(PositionZ, nameof(PositionZ));
    if (string.IsNullOrEmpty(CellKey) || CellKey.Length > MaxCellKeyLength)
      throw new ArgumentException("Harvest v2 requires a cell key of at most 40 characters.");
    if (string.IsNullOrEmpty(Species) || Species.Length > MaxSpeciesLength)
      throw new ArgumentException("Harvest v2 requires a species of at most 30 characters.");
    if (string.IsNullOrEmpty(ItemName) || ItemName.Length > MaxItemNameLength)
      throw new ArgumentException("Harvest v2 requires an item name of at most 80 characters.");
    // Category and subcategory may be null or empty but not longer than 10 characters.
    if ((ItemCategory ?? "").Length > MaxItemCategoryLength || (ItemSubcategory ?? "").Length > MaxItemCategoryLength)
      throw new ArgumentException("Harvest v2 item category and subcategory are limited to 10 characters.");
  }

  private static void Field(string name, string value, StringBuilder text)
  {
    // The length prefix keeps field boundaries unambiguous even when a value contains '=' or a
    // newline. For example, Field("species", "oak") appends "species=3:oak\n".
    text.Append(name).Append('=').Append(value.Length.ToString(CultureInfo.InvariantCulture))
      .Append(':').Append(value).Append('\n');
  }

  internal static string Format(long value) => value.ToString(CultureInfo.InvariantCulture);

  /// <summary>
  /// Rounds to four places with decimal's default midpoint-to-even rule and always prints four
  /// decimals, so 12.34567 gives "12.3457" and 2 gives "2.0000".
  /// </summary>
  internal static string Format(double value) => Math.Round((decimal)value, 4)
    .ToString("F4", CultureInfo.InvariantCulture);
}
