using System;
using System.Collections.Generic;
using System.Linq;
using forever.Goap.Protocol;

namespace forever.Goap.Authority
{
    /// <summary>
    /// One inventory movement a character asks the server for. It carries only references: the
    /// character's containers and, where the move needs one, a nearby chest or ground container.
    /// </summary>
    public sealed class InventoryMoveRequest
    {
        public const double MaxRange = 100.0;
        public const int MaxSpawnDataLength = 2048;
        public const string GroundRole = "ground";
        public const int AnyEntry = -1;            // allowed for drop only

        /// <summary>Idempotency key.</summary>
        public Guid CommandId { get; set; }
        public Guid CharacterId { get; set; }
        /// <summary>The chest or ground container involved (empty = none).</summary>
        public Guid ChestId { get; set; }
        public string Action { get; set; } = "";        // transfer | equip | unequip | pickup | drop
        public string SourceRole { get; set; } = "";     // backpack | chest | ground | main_hand | off_hand
        public string TargetRole { get; set; } = "";
        public int EntryNo { get; set; }
        public int Quantity { get; set; }
        /// <summary>"main_hand" | "off_hand" for equip/unequip, "" otherwise.</summary>
        public string Slot { get; set; } = "";
        public Vec3 CharacterPosition { get; set; }
        public Vec3 ChestPosition { get; set; }
        public double InteractionRange { get; set; }
        /// <summary>The item key the move expects; required for equip and drop.</summary>
        public string ExpectedItemKey { get; set; } = "";
        public string ChestAssetKey { get; set; } = "";
        /// <summary>Placement data for a drop; validated as Base64, never interpreted.</summary>
        public string SpawnData { get; set; } = "";
        /// <summary>The world the vessel was connected to, from the snapshot (zero = unknown).</summary>
        public int WorldSeed { get; set; }

        /// <summary>Shape + range, proven with no shared state. "" = valid.</summary>
        public string Validate()
        {
            // && binds tighter than ||. A negative EntryNo passes only as AnyEntry on a drop.
            // Quantity may be zero or below only on a pickup, which then demands exactly zero. The
            // Length reads need every string property to be non-null.
            if (CommandId == Guid.Empty || CharacterId == Guid.Empty
                || EntryNo < 0 && !(Action == "drop" && EntryNo == AnyEntry)
                || Quantity <= 0 && Action != "pickup"
                || ExpectedItemKey.Length > 80 || ChestAssetKey.Length > 100
                || SpawnData.Length > MaxSpawnDataLength)
                return "invalid_request";
            // Placement data belongs to drops only, and any other action carrying it is malformed.
            if (Action != "drop" && SpawnData.Length > 0) return "invalid_request";
            switch (Action)
            {
                case "drop":
                    // a real, OTHER container, from the backpack onto the ground, with Base64 placement data
                    if (ChestId == Guid.Empty || ChestId == CharacterId || Slot.Length > 0 || ChestAssetKey.Length == 0
                        || SourceRole != "backpack" || TargetRole != GroundRole || ExpectedItemKey.Length == 0
                        || !IsBase64(SpawnData) || !InRangeInputs()) return "invalid_request";
                    // A distance exactly equal to InteractionRange is still in range. Shape errors
                    // are returned before range, so out_of_range always means a well-formed drop.
                    return Vec3.Distance(CharacterPosition, ChestPosition) > InteractionRange
                        ? "out_of_range" : "";
                // Pickup carries no quantity, entry number or chest asset key, so Quantity and
                // EntryNo must both be zero.
                case "pickup":
                    // a real, OTHER ground container into the backpack, within range
                    if (ChestId == Guid.Empty || ChestId == CharacterId
                        || Slot.Length > 0 || Quantity != 0 || EntryNo != 0
                        || SourceRole != GroundRole || TargetRole != "backpack"
                        || !InRangeInputs()) return "invalid_request";
                    return Vec3.Distance(CharacterPosition, ChestPosition) > InteractionRange
                        ? "out_of_range" : "";
                case "transfer":
                    // These are the same bounds as InRangeInputs, written inline. Only the two
                    // backpack–chest directions are accepted, and ExpectedItemKey is not required.
                    if (ChestId == Guid.Empty || ChestId == CharacterId || Slot.Length > 0 || ChestAssetKey.Length == 0
                        || !(SourceRole == "backpack" && TargetRole == "chest"
                             || SourceRole == "chest" && TargetRole == "backpack")
                        || !Finite(InteractionRange) || InteractionRange <= 0 || InteractionRange > MaxRange
                        || !Finite(CharacterPosition) || !Finite(ChestPosition)) return "invalid_request";
                    return Vec3.Distance(CharacterPosition, ChestPosition) > InteractionRange
                        ? "out_of_range" : "";
                case "equip":
                    // Equip involves no chest, so no position or range is checked. The target role
                    // must name the same hand as Slot, for example Slot "off_hand" with TargetRole
                    // "off_hand".
                    return ChestId == Guid.Empty && IsSlot(Slot) && Quantity == 1
                        && SourceRole == "backpack" && TargetRole == Slot && ExpectedItemKey.Length > 0
                        ? "" : "invalid_request";
                case "unequip":
                    // Unequip reads from the hand container itself, so EntryNo must be zero and no
                    // expected item key is required.
                    return ChestId == Guid.Empty && IsSlot(Slot) && Quantity == 1
                        && SourceRole == Slot && TargetRole == "backpack" && EntryNo == 0
                        ? "" : "invalid_request";
                default:
                    return "invalid_request";
            }
        }
        bool InRangeInputs() => Finite(InteractionRange) && InteractionRange > 0
            && InteractionRange <= MaxRange && Finite(CharacterPosition) && Finite(ChestPosition);

        static bool IsBase64(string value)
        {
            // A length not divisible by 4, such as 6 characters, fails before decoding. A string
            // that decodes to zero bytes is also refused.
            if (value.Length == 0 || value.Length % 4 != 0) return false;
            try { return Convert.FromBase64String(value).Length > 0; }
            catch (FormatException) { return false; }
        }
        public static bool IsSlot(string slot) => slot == "main_hand" || slot == "off_hand";
        /// <summary>
        /// NaN compares false against every bound, so without this a NaN range would pass both the
        /// "&lt;= 0" and "&gt; MaxRange" tests, and a NaN distance would never be reported as
        /// out_of_range.
        /// </summary>
        static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
        static bool Finite(Vec3 v) => Finite(v.X) && Finite(v.Y) && Finite(v.Z);
    }

    /// <summary>The authority's decision on a move, or a refusal.</summary>
    public sealed class InventoryMoveResult
    {
        public bool Succeeded { get; set; }
        /// <summary>The authority cannot be reached. The vessel must fail CLOSED.</summary>
        public bool Unknown { get; set; }
        public bool NotFound { get; set; }
        public bool Replay { get; set; }
        public string ReasonCode { get; set; } = "";
        /// <summary>The item that moved.</summary>
        public string ItemKey { get; set; } = "";
    }

    /// <summary>One authoritative container row.</summary>
    public sealed class InventoryRow
    {
        public Guid ContainerId { get; set; }
        public int EntryNo { get; set; }
        public Guid ItemId { get; set; }
        public string ItemKey { get; set; } = "";
        public int Quantity { get; set; }
    }

    /// <summary>The equipment containers of one character.</summary>
    public sealed class EquipmentSnapshot
    {
        public Guid CharacterId { get; set; }
        /// <summary>The chest joined to the snapshot (empty = none).</summary>
        public Guid ChestId { get; set; }
        public Dictionary<string, Guid> HandContainers { get; } = new Dictionary<string, Guid>(StringComparer.Ordinal);
        public List<InventoryRow> Rows { get; } = new List<InventoryRow>();
        /// <summary>Rows of one container, by entry number.</summary>
        public IEnumerable<InventoryRow> In(Guid containerId) => Rows.Where(r => r.ContainerId == containerId).OrderBy(r => r.EntryNo);
    }

    /// <summary>A parsed operator `/grant …`.</summary>
    public sealed class GrantCommand
    {
        public const string Usage = "/grant [player:]<name|character-id>|npc:<name|id-prefix> <ItemKey|Coin> <amount 1-10000> [request-guid]";
        public const int MaxQuantity = 10000;
        public string Selector { get; private set; } = "";  // player or resident target, 1-50 characters
        public bool Resident { get; private set; }
        public string ItemKey { get; private set; } = "";
        public int Quantity { get; private set; }
        public Guid RequestId { get; private set; }         // Guid.Empty = none given

        /// <summary>[player:]&lt;name|id&gt; ItemKey amount [guid] — "player:" optional.</summary>
        public static bool TryParse(string[] args, out GrantCommand command)
        {
            command = null;
            // Four tokens is the minimum: the command, one selector token, the key and the amount.
            if (args == null || args.Length < 4 || !string.Equals(args[0], "/grant", StringComparison.OrdinalIgnoreCase)) return false;
            var n = args.Length;
            var id = Guid.Empty;
            // A trailing token that parses as a Guid is taken as the request id. Guid.Empty there
            // rejects the whole command rather than meaning "none".
            if (Guid.TryParse(args[n - 1], out var g))
            {
                if (g == Guid.Empty) return false;
                id = g; n--;
            }
            // n is checked again after the id is removed. NumberStyles.None refuses signs, spaces
            // and separators, so "+5" and "1,000" both fail.
            if (n < 4 || !int.TryParse(args[n - 1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var quantity) || quantity <= 0 || quantity > MaxQuantity)
                return false;
            var key = args[n - 2];
            if (!ItemGrantRequest.ValidKey(key)) return false;
            // Everything between the command and the key is the selector, so multi-word names
            // survive. For example, ["/grant","Old","Tom","Sword","3"] gives n = 5 and selector
            // "Old Tom".
            var selector = string.Join(" ", args, 1, n - 3).Trim();
            // The npc prefix is tested first. Here "player:" is optional and is only stripped.
            var resident = selector.StartsWith("npc:", StringComparison.OrdinalIgnoreCase);
            if (resident) selector = selector.Substring(4).Trim();
            else if (selector.StartsWith("player:", StringComparison.OrdinalIgnoreCase)) selector = selector.Substring(7).Trim();
            // The 1–50 limit applies after the prefix and surrounding spaces are removed.
            if (selector.Length == 0 || selector.Length > 50) return false;
            command = new GrantCommand { Selector = selector, Resident = resident, ItemKey = key, Quantity = quantity, RequestId = id };
            return true;
        }
    }

    /// <summary>A grant of an item or currency to a character or resident.</summary>
    public sealed class ItemGrantRequest
    {
        /// <summary>Idempotency key.</summary>
        public Guid CommandId { get; set; }
        public Guid GranterCharacterId { get; set; }
        public Guid RecipientId { get; set; }
        public bool RecipientIsResident { get; set; }
        /// <summary>The granting account's name (at most 50 characters).</summary>
        public string GranterAccount { get; set; } = "";
        public string ItemKey { get; set; } = "";
        public string CurrencyKey { get; set; } = "Coin";
        public int Quantity { get; set; }
        /// <summary>The world the vessel was connected to, from the snapshot (zero = unknown).</summary>
        public int WorldSeed { get; set; }

        /// <summary>
        /// A key is a single token of 1–80 characters with no separator characters and no space.
        /// </summary>
        public static bool ValidKey(string key) => !string.IsNullOrEmpty(key) && key.Length <= 80
            && key.IndexOfAny(new[] { ';', '=', ':', '\r', '\n', ' ' }) < 0;

        /// <summary>
        /// CurrencyKey is validated too, so its "Coin" default must remain a valid key.
        /// </summary>
        public string Validate() => (CommandId == Guid.Empty || GranterCharacterId == Guid.Empty
                || RecipientId == Guid.Empty || string.IsNullOrWhiteSpace(GranterAccount)
                || GranterAccount.Length > 50
                || Quantity <= 0 || Quantity > GrantCommand.MaxQuantity || !ValidKey(ItemKey) || !ValidKey(CurrencyKey))
            ? "invalid_request" : "";
    }

    /// <summary>The authority's answer to a grant.</summary>
    public sealed class ItemGrantResult
    {
        public bool Succeeded { get; set; }
        /// <summary>Authority state could not be proven — the grant MAY have committed.</summary>
        public bool Unknown { get; set; }
        /// <summary>The recipient or item was not found.</summary>
        public bool NotFound { get; set; }
        public bool Replay { get; set; }
        public bool Submitted { get; set; }
        public string ReasonCode { get; set; } = "";
        /// <summary>The recipient's balance after the grant.</summary>
        public int RecipientCoins { get; set; }
        /// <summary>Where the part that did not fit the carry was stored; empty when everything fit.</summary>
        public string RecipientCarryKey { get; set; } = "";
        public int RecipientCarryAmount { get; set; }
    }

    /// <summary>A parsed player `/give …`.</summary>
    public sealed class GiveCommand
    {
        public const string Usage = "/give player:<name|character-id>|npc:<name|id-prefix> <ItemKey|Coin> <amount> [request-guid]";
        public string Selector { get; private set; } = "";
        public bool Resident { get; private set; }
        public string ItemKey { get; private set; } = "";
        public int Quantity { get; private set; }
        public Guid RequestId { get; private set; }         // Guid.Empty = derived from the sender's session

        /// <summary>The gift identity for a command without an explicit id: a hash of the server
        /// epoch, the sender, the session and the lowercased command tokens — so a resend in the same
        /// session replays while a new session (or edited text) is a new gift.</summary>
        public static Guid ImplicitId(Guid serverEpoch, Guid sender, int session, string[] args)
        {
            // The same inputs always give the same id. Tokens are joined with single spaces and
            // lowercased, so "/GIVE Player:Bob" and "/give player:bob" produce one id. Epoch and
            // sender are written in the Guid's default string format.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var preimage = System.Text.Encoding.UTF8.GetBytes(
                    serverEpoch + "|" + sender + "|" + session + "|" + string.Join(" ", args).ToLowerInvariant());
                var hash = sha.ComputeHash(preimage);
                // The first 16 of the 32 hash bytes become the Guid unchanged, and no version bits
                // are set.
                var rfc = new byte[16]; System.Buffer.BlockCopy(hash, 0, rfc, 0, rfc.Length);
                return new Guid(rfc);
            }
        }

        /// <summary>giver types: /give player:&lt;name|character-id&gt; … or /give npc:&lt;name|id&gt; …,
        /// then ItemKey amount [guid]. Quantities are never silently clamped.</summary>
        public static bool TryParse(string[] args, out GiveCommand command)
        {
            command = null;
            if (args.Length < 4 || !string.Equals(args[0], "/give", StringComparison.OrdinalIgnoreCase)) return false;
            var n = args.Length;
            var id = Guid.Empty;
            if (Guid.TryParse(args[n - 1], out var g))
            {
                if (g == Guid.Empty) return false;
                id = g; n--;
            }
            // Unlike /grant, there is no upper limit beyond what int.TryParse accepts.
            if (n < 4 || !int.TryParse(args[n - 1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var quantity) || quantity <= 0)
                return false;
            var key = args[n - 2];               // token grammar only
            if (key.Length == 0 || key.Length > 80 || key.IndexOfAny(new[] { ';', '=', ':', '\r', '\n' }) >= 0) return false;
            var selector = string.Join(" ", args, 1, n - 3);
            var resident = selector.StartsWith("npc:", StringComparison.OrdinalIgnoreCase);
            // For /give a prefix is mandatory, and a bare name is refused.
            if (!resident && !selector.StartsWith("player:", StringComparison.OrdinalIgnoreCase)) return false;
            // A prefix given as its own token also works: ["/give","player:","Bob","Sword","2"]
            // joins to "player: Bob", which trims to "Bob".
            selector = selector.Substring(resident ? 4 : 7).Trim();       // both explicit prefixes are one token
            if (selector.Length == 0) return false;
            command = new GiveCommand { Selector = selector, Resident = resident, ItemKey = key, Quantity = quantity, RequestId = id };
            return true;
        }
    }

    /// <summary>
    /// A transfer of an item or currency from one character to another. Coordinates are only
    /// proximity inputs.
    /// </summary>
    public sealed class ItemTransferRequest
    {
        public Guid CommandId { get; set; }                 // idempotency key (resend-safe)
        public Guid SenderId { get; set; }
        public Guid RecipientId { get; set; }
        /// <summary>True when the recipient is a resident character.</summary>
        public bool RecipientIsResident { get; set; }
        public string ItemKey { get; set; } = "";
        public string CurrencyKey { get; set; } = "Coin";
        public int Quantity { get; set; }
        public Vec3 SenderPosition { get; set; }
        public Vec3 RecipientPosition { get; set; }
        public double InteractionRange { get; set; }
        /// <summary>The world the vessel was connected to, from the snapshot (zero = unknown).</summary>
        public int WorldSeed { get; set; }

        /// <summary>Proves only shape, token length and the range between the two positions. "" = valid.</summary>
        public string Validate()
        {
            // A character cannot transfer to itself. The 100.0 cap matches
            // InventoryMoveRequest.MaxRange, and the Finite checks keep NaN from slipping past the
            // comparisons.
            if (CommandId == Guid.Empty || SenderId == Guid.Empty || RecipientId == Guid.Empty
                || SenderId == RecipientId || Quantity <= 0
                || ItemKey.Length == 0 || ItemKey.Length > 80 || CurrencyKey.Length == 0 || CurrencyKey.Length > 80
                || !Finite(InteractionRange) || InteractionRange <= 0 || InteractionRange > 100.0
                || !Finite(SenderPosition.X) || !Finite(SenderPosition.Y) || !Finite(SenderPosition.Z)
                || !Finite(RecipientPosition.X) || !Finite(RecipientPosition.Y) || !Finite(RecipientPosition.Z))
                return "invalid_request";
            // A distance exactly equal to InteractionRange still counts as in range.
            return Vec3.Distance(SenderPosition, RecipientPosition) > InteractionRange
                ? "out_of_range" : "";
        }
        static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
    }

    /// <summary>The authority's answer to a transfer.</summary>
    public sealed class ItemTransferResult
    {
        public bool Succeeded { get; set; }
        /// <summary>Authority state could not be proven. The transfer MAY have committed before the
        /// answer was lost — the visible text must say "unknown", never "transfer failed".</summary>
        public bool Unknown { get; set; }
        /// <summary>The recipient or item was not found.</summary>
        public bool NotFound { get; set; }
        public bool Replay { get; set; }
        public bool Submitted { get; set; }
        public string ReasonCode { get; set; } = "";
        /// <summary>The recipient's balance after the transfer.</summary>
        public int RecipientCoins { get; set; }
        /// <summary>Where the part that did not fit the carry was stored; empty when everything fit.</summary>
        public string RecipientCarryKey { get; set; } = "";
        public int RecipientCarryAmount { get; set; }
    }
}
