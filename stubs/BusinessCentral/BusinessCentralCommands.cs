// Stand-in for Business Central's command tables and bound actions: a posted command (item consume,
// exchange, inventory move, grant, transfer, resource harvest, simulation command, test scenario) is applied
// to the service's inventory, item, resource and actor rows and stored with its outcome under its command id.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BusinessCentral
{
    public sealed partial class BusinessCentralService
    {
        static readonly string[] SourceIdentity = { "worldSeed", "cellKey", "layer", "instanceIndex" };

        void Execute(string table, JObject c)
        {
            switch (table)
            {
                case "itemConsumes":
                {
                    string container = (string)c["containerId"];
                    var items = Pairs((string)c["requiredItems"]);
                    string failure = ((string)c["requiredTools"] ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Any(t => !Has(container, t, 1)) ? "missing_tool"
                        : items.Any(p => !Has(container, p.Key, p.Value)) ? "insufficient_items" : null;
                    if (failure == null) foreach (var p in items) Adjust(container, Item(p.Key), -p.Value);
                    c["consumed"] = failure == null ? (string)c["requiredItems"] : "";
                    Result(c, failure);
                    break;
                }
                case "itemExchanges":
                {
                    string container = (string)c["containerId"];
                    var give = Pairs((string)c["giveItems"]);
                    var take = Pairs((string)c["takeItems"]);
                    string failure = give.Any(p => !Has(container, p.Key, p.Value)) ? "insufficient_items" : take.Any(p => Item(p.Key) == null) ? "unknown_item" : null;
                    if (failure == null)
                    {
                        foreach (var p in give) Adjust(container, Item(p.Key), -p.Value);
                        foreach (var p in take) Adjust(container, Item(p.Key), p.Value);
                    }
                    Result(c, failure);
                    break;
                }
                case "inventoryMoves": Move(c); break;
                case "itemGrants": Result(c, Stale(c) ?? Deliver(c, null)); Holdings(c); break;
                case "itemTransfers":
                {
                    var item = Item((string)c["itemKey"]);
                    string sender = (string)c["senderId"];
                    int quantity = (int)c["quantity"];
                    Result(c, Stale(c) ?? (Distance(c, "sender", "recipient") > (double)c["interactionRange"] ? "out_of_range"
                        : item == null || Count(sender, (string)item["id"]) < quantity ? "insufficient_items"
                        : Deliver(c, () => Adjust(sender, item, -quantity))));
                    Holdings(c);
                    break;
                }
                case "resourceHarvests": Harvest(c); break;
                case "commands": Simulate(c); break;
                default: Scenario(c); break;
            }
        }

        static void Result(JObject c, string failure)
        {
            c["succeeded"] = failure == null;
            c["reasonCode"] = failure ?? "ok";
            c["completedAt"] = Now();
        }

        static List<KeyValuePair<string, int>> Pairs(string text) => (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=')).Select(p => new KeyValuePair<string, int>(p[0].Trim(), int.Parse(p[1]))).ToList();

        JObject Item(string name) => T("items").FirstOrDefault(r => Eq(r["name"], name));

        IEnumerable<JObject> Stock(string container) => T("inventory").Where(r => Eq(r["containerId"], container));

        int Count(string container, string entity) => Stock(container).Where(r => Eq(r["entityId"], entity)).Sum(r => (int)r["quantity"]);

        bool Has(string container, string name, int quantity) => Item(name) is { } item && Count(container, (string)item["id"]) >= quantity;

        void Adjust(string container, JObject item, int delta) => Adjust(container, (string)item["id"], (string)item["name"], delta);

        /// <summary>A container holds one row per item; a row that reaches zero is removed.</summary>
        void Adjust(string container, string entity, string name, int delta)
        {
            var row = Stock(container).FirstOrDefault(r => Eq(r["entityId"], entity));
            if (row == null)
                Insert("inventory", row = new JObject
                {
                    ["containerId"] = container, ["entryNo"] = Stock(container).Select(r => (int)r["entryNo"]).DefaultIfEmpty(0).Max() + 1,
                    ["entityId"] = entity, ["entityType"] = "Item", ["itemName"] = name, ["quantity"] = 0
                });
            row["quantity"] = (int)row["quantity"] + delta;
            Touch(row);
            if ((int)row["quantity"] <= 0) T("inventory").Remove(row);
        }

        /// <summary>A command made for another world than the current one (0 = unknown) is refused.</summary>
        string Stale(JObject c) => (int?)c["worldSeed"] is int seed && seed != 0 && Find("worldSettings", "DEFAULT") is { } world && (int?)world["worldSeed"] != seed ? "world_mismatch" : null;

        static double Distance(JObject c, string a, string b) => Math.Sqrt(new[] { "X", "Y", "Z" }.Sum(axis => Math.Pow((double)c[a + axis] - (double)c[b + axis], 2)));

        /// <summary>Hands the item or coins to a resident (coins and carry on its row) or a character (its inventory).</summary>
        string Deliver(JObject c, Action take)
        {
            string key = (string)c["itemKey"], recipient = (string)c["recipientId"];
            int quantity = (int)c["quantity"];
            if ((bool)c["recipientIsResident"])
            {
                var resident = Find("agentResidents", recipient);
                bool coins = Eq(c["currencyKey"], key);
                if (resident == null) return "recipient_missing";
                if (!coins && ((int?)resident["carryAmount"] ?? 0) > 0 && !Eq(resident["carryKey"], key)) return "recipient_carry_conflict";
                take?.Invoke();
                if (coins) resident["coins"] = ((int?)resident["coins"] ?? 0) + quantity;
                else { resident["carryKey"] = key; resident["carryAmount"] = ((int?)resident["carryAmount"] ?? 0) + quantity; }
                Touch(resident);
                return null;
            }
            var item = Item(key);
            if (Find("playerCharacters", recipient) == null) return "recipient_missing";
            if (item == null) return "unknown_item";
            take?.Invoke();
            Adjust(recipient, item, quantity);
            return null;
        }

        /// <summary>The recipient's coins and carry after the command.</summary>
        void Holdings(JObject c)
        {
            string recipient = (string)c["recipientId"];
            var resident = (bool)c["recipientIsResident"] ? Find("agentResidents", recipient) : null;
            var money = Item((string)c["currencyKey"]);
            c["recipientCoins"] = resident != null ? (int?)resident["coins"] ?? 0 : money == null ? 0 : Count(recipient, (string)money["id"]);
            c["recipientCarryKey"] = (string)resident?["carryKey"] ?? "";
            c["recipientCarryAmount"] = (int?)resident?["carryAmount"] ?? 0;
        }

        /// <summary>Backpack = the character's container, chest/ground = the chest id, hands = the character's hand containers.</summary>
        void Move(JObject c)
        {
            string character = (string)c["characterId"], chest = (string)c["chestId"], action = (string)c["action"], expected = (string)c["expectedItemKey"] ?? "";
            int quantity = (int)c["quantity"], entry = (int)c["entryNo"];
            string source = Role(character, chest, (string)c["sourceRole"]), target = Role(character, chest, (string)c["targetRole"]);
            var rows = Stock(source).ToList();
            var from = action is "pickup" or "unequip" ? rows.FirstOrDefault()
                : action == "drop" && entry < 0 ? rows.FirstOrDefault(r => Eq(r["itemName"], expected)) : rows.FirstOrDefault(r => (int)r["entryNo"] == entry);
            if (action == "pickup" && from != null) quantity = (int)from["quantity"];
            string failure = Stale(c) ?? (Guid.Parse(chest) != Guid.Empty && Distance(c, "character", "chest") > (double)c["interactionRange"] ? "out_of_range"
                : from == null ? "item_missing" : expected.Length > 0 && !Eq(from["itemName"], expected) ? "item_mismatch"
                : (int)from["quantity"] < quantity ? "insufficient_quantity" : action == "equip" && Stock(target).Any() ? "slot_occupied" : null);
            c["itemKey"] = (string)from?["itemName"] ?? "";
            if (failure == null)
            {
                Adjust(source, (string)from["entityId"], (string)from["itemName"], -quantity);
                Adjust(target, (string)from["entityId"], (string)from["itemName"], quantity);
            }
            Result(c, failure);
        }

        string Role(string character, string chest, string role)
        {
            if (role == "backpack") return character;
            if (role is "chest" or "ground") return chest;
            string slot = role == "main_hand" ? "RightHand" : "LeftHand";
            var hand = T("itemContainers").FirstOrDefault(r => Eq(r["ownerId"], character) && Eq(r["kind"], "Hand") && Eq(r["slot"], slot));
            if (hand == null) Insert("itemContainers", hand = new JObject { ["containerId"] = Guid.NewGuid().ToString("D"), ["ownerId"] = character, ["kind"] = "Hand", ["slot"] = slot });
            return (string)hand["containerId"];
        }

        /// <summary>Takes a resource source: marks its delta Removed, advances its revision and gives the item.</summary>
        void Harvest(JObject c)
        {
            var revision = T("resourceRevisions").FirstOrDefault(r => SourceIdentity.All(f => Eq(r[f], Str(c[f]))));
            var delta = T("resourceDeltas").FirstOrDefault(r => SourceIdentity.All(f => Eq(r[f], Str(c[f]))));
            long before = (long?)revision?["revision"] ?? 0;
            string name = (string)c["itemName"], container = (string)c["containerId"];
            string failure = Stale(c) ?? ((int?)c["contractVersion"] >= 3 && (long)c["expectedSourceRevision"] != before ? "source_revision_changed"
                : delta != null && !Eq(delta["state"], "Planted") ? "source_depleted" : null);
            var item = Item(name);
            if (failure == null)
            {
                if (item == null) Insert("items", item = new JObject { ["id"] = Guid.NewGuid().ToString("D"), ["name"] = name, ["category"] = c["itemCategory"], ["subcategory"] = c["itemSubcategory"] });
                if (Guid.Parse(container) != Guid.Empty) Adjust(container, item, (int)c["quantity"]);
                if (delta == null)
                {
                    string id = (string)c["expectedDeltaId"] is { } expected && Guid.Parse(expected) != Guid.Empty ? expected : Guid.NewGuid().ToString("D");
                    Insert("resourceDeltas", delta = new JObject(new JProperty("id", id), c.Properties().Where(p => SourceIdentity.Contains(p.Name) || p.Name is "species" or "positionX" or "positionY" or "positionZ")));
                }
                delta["state"] = "Removed";
                delta["respawnAt"] = c["respawnAt"];
                Touch(delta);
                if (revision == null) Insert("resourceRevisions", revision = new JObject(c.Properties().Where(p => SourceIdentity.Contains(p.Name))));
                revision["revision"] = before + 1;
                Touch(revision);
            }
            c["sourceRevisionBefore"] = before;
            c["sourceRevisionAfter"] = failure == null ? before + 1 : before;
            c["itemId"] = failure == null ? (string)item["id"] : "";
            c["deltaId"] = failure == null ? (string)delta["id"] : "";
            c["quality"] ??= 0;
            Result(c, failure);
        }

        /// <summary>A supply command against its actor row, its sites and their inventory.</summary>
        void Simulate(JObject c)
        {
            var actor = Find("actors", (string)c["actorId"]) ?? throw new ODataException(400, "actor_missing");
            string kind = (string)c["kind"], item = (string)c["itemId"], self = (string)actor["actorId"];
            var site = Find("sites", (string)c["siteId"]);
            int amount = (int)c["amount"];
            if (kind is not ("Move" or "Pickup" or "Consume" or "BeginMeal")) throw new ODataException(400, "unknown_kind");
            string failure = (string)c["validationFailure"] is { Length: > 0 } refused ? refused
                : (long)c["expectedActorVersion"] != (long)actor["version"] ? "stale_actor_version"
                : kind == "Move" && site == null ? "unknown_site"
                : kind == "Pickup" && (site == null || (int)actor["locationIndex"] != (int)site["locationIndex"]) ? "out_of_range"
                : kind == "Pickup" && Count((string)site["siteId"], item) < amount ? "source_empty"
                : kind == "Pickup" && Count(self, item) + amount > (int)actor["inventoryCapacity"] ? "inventory_full"
                : kind == "Consume" && Count(self, item) < amount ? "precondition_failed" : null;
            if (failure == null)
            {
                if (kind == "Move")
                {
                    actor["locationIndex"] = site["locationIndex"];
                    actor["positionX"] = site["positionX"];
                    actor["positionZ"] = site["positionZ"];
                    if ((bool?)c["hasMovementProof"] == true)
                    {
                        actor["hasWorldPosition"] = true;
                        foreach (string axis in new[] { "X", "Y", "Z" }) actor["worldPosition" + axis] = c["arrival" + axis];
                    }
                }
                if (kind == "Pickup") { Adjust((string)site["siteId"], item, null, -amount); Adjust(self, item, null, amount); }
                if (kind == "Consume") { Adjust(self, item, null, -amount); actor["fed"] = true; actor["mealsCompleted"] = (int)actor["mealsCompleted"] + 1; }
                if (kind == "BeginMeal") actor["fed"] = false;
                actor["version"] = (long)actor["version"] + 1;
                Touch(actor);
            }
            c["succeeded"] = failure == null;
            c["reasonCode"] = failure ?? "ok";
            c["actorVersion"] = actor["version"];
        }

        /// <summary>A test scenario: its NPC and player actors, its sites and their initial stock.</summary>
        void Scenario(JObject s)
        {
            string scenario = (string)s["scenarioId"], item = (string)s["itemId"];
            foreach (string actor in new[] { (string)s["npcId"], (string)s["playerId"] })
                Insert("actors", new JObject
                {
                    ["actorId"] = actor, ["scenarioId"] = scenario, ["locationIndex"] = 0, ["positionX"] = 0m, ["positionZ"] = 0m, ["fed"] = false,
                    ["version"] = 0, ["inventoryCapacity"] = s["inventoryCapacity"], ["requiresPhysicalArrival"] = s["requiresPhysicalArrival"],
                    ["hasWorldPosition"] = false, ["worldPositionX"] = 0, ["worldPositionY"] = 0, ["worldPositionZ"] = 0, ["mealsCompleted"] = 0
                });
            foreach (JObject site in (JArray)Json((string)s["sitesJson"]))
            {
                string id = Guid.NewGuid().ToString("D");
                Insert("sites", new JObject
                {
                    ["siteId"] = id, ["targetKey"] = site["targetId"], ["scenarioId"] = scenario, ["itemId"] = item,
                    ["locationIndex"] = site["locationIndex"], ["positionX"] = site["positionX"], ["positionZ"] = site["positionZ"]
                });
                Adjust(id, item, null, (int)site["initialAmount"]);
            }
        }

        JObject Act(string table, string action, JObject row, JObject body)
        {
            switch (table + "/" + action)
            {
                case "worldSettings/wipe":
                {
                    int seed = (int)row["worldSeed"], removed = 0;
                    foreach (string set in new[] { "agentSettlements", "agentBuildings", "agentResidents", "agentActionStates", "agentCommandReceipts", "agentWorldStates", "resourceDeltas", "resourceRevisions", "resourceHarvests" })
                        removed += T(set).RemoveAll(r => (int?)r["worldSeed"] == seed);
                    row["previousRadius"] = row["radius"];
                    row["wipeGeneration"] = ((int?)row["wipeGeneration"] ?? 0) + 1;
                    row["lastWipeRecords"] = removed;
                    row["clockState"] = "";
                    break;
                }
                case "worldSettings/checkpointClock":
                    if ((int)body["expectedWipeGeneration"] != ((int?)row["wipeGeneration"] ?? 0)) throw new ODataException(409, "wipe_generation_changed");
                    row["clockState"] = body["state"];
                    row["clockElapsedHours"] = body["elapsedHours"];
                    row["clockWipeGeneration"] = body["expectedWipeGeneration"];
                    break;
                case "settingDocuments/applyUserDefaults":
                    ApplyUserDefaults(row, (JObject)Json((string)body["request"]));
                    return row;
                case "actors/cleanupTestScenario":
                {
                    string scenario = (string)row["scenarioId"];
                    var holders = T("actors").Where(r => Eq(r["scenarioId"], scenario)).Select(r => (string)r["actorId"])
                        .Concat(T("sites").Where(r => Eq(r["scenarioId"], scenario)).Select(r => (string)r["siteId"])).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    T("inventory").RemoveAll(r => holders.Contains((string)r["containerId"]));
                    T("commands").RemoveAll(r => holders.Contains((string)r["actorId"]));
                    foreach (string set in new[] { "actors", "sites", "testScenarios" }) T(set).RemoveAll(r => Eq(r["scenarioId"], scenario));
                    return new JObject();
                }
                default: throw new ODataException(400, "BadRequest_MethodNotFound");
            }
            Touch(row);
            return row;
        }

        /// <summary>
        /// Writes a user's defaults decision: the acknowledgement, and on accept the graphics and ui documents,
        /// each only if it still has the revision the request was built on.
        /// </summary>
        void ApplyUserDefaults(JObject defaults, JObject request)
        {
            if ((int?)request["defaultsRevision"] != (int)defaults["revision"] || (string)request["defaultsContent"] != (string)defaults["contentJson"])
                throw new ODataException(409, "defaults_changed");
            string owner = (string)request["owner"];
            var parts = new[] { ("graphics", "graphics"), ("ui", "ui"), ("defaults_ack", "ack") }
                .Where(p => p.Item1 == "defaults_ack" || (string)request["decision"] == "accept").ToList();
            JObject Document(string name) => T("settingDocuments").FirstOrDefault(r => Eq(r["scope"], "USER") && Eq(r["owner"], owner) && Eq(r["name"], name));
            if (parts.Any(p => ((int?)Document(p.Item1)?["revision"] ?? 0) != (int?)request[p.Item2 + "Revision"])) throw new ODataException(409, "settings_changed");
            foreach (var (name, prefix) in parts)
            {
                var document = Document(name);
                if (document == null) Insert("settingDocuments", document = new JObject { ["id"] = Guid.NewGuid().ToString("D"), ["scope"] = "USER", ["owner"] = owner, ["name"] = name, ["revision"] = 0 });
                document["contentJson"] = request[prefix + "Content"];
                document["contentHash"] = request[prefix + "Hash"];
                document["changedBy"] = owner;
                document["revision"] = (int)document["revision"] + 1;
                Touch(document);
            }
        }
    }
}
