/*
 * Prepares and re-checks additive migrations of the SERVER npc-species settings document. Plan
 * copies the existing content, appends catalog entries whose ids are not yet present and returns a
 * patch holding before and after content, their hashes, and the record's ETag and revision.
 * ValidateCurrent takes such a patch and confirms the target record, ETag and hash still match the
 * caller's expectations. From the stored contents, it also proves the only change is kinds
 * appended at the end of each catalog.
 */
using System;
using System.Linq;
using forever.Goap.Authority;
using forever.RuntimeSupport;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Population;

/// <summary>Explicit, reviewed, non-destructive catalog updates for existing npc-species settings.</summary>
public static class NpcSpeciesMigration
{
    public static JObject Plan(
        SettingDocumentRecord existing,
        JObject additions,
        string target,
        string importCatalogHash,
        JObject? localAdditions = null)
    {
        RequireRecord(existing);
        // Parsing first rejects an invalid current document before any merge; the parsed result is
        // discarded.
        NpcSpeciesSettings.Parse(existing.Content);
        JObject after = JObject.Parse(existing.Content);
        var added = new JArray();
        // The catalog must already exist with a kinds array, since the merge indexes straight into
        // it. Main-catalog ids are recorded before local ones, the order ValidateCurrent rebuilds.
        MergeAdditions("npcKinds", additions, after, added);
        if (localAdditions is not null)
            MergeAdditions("localMobKinds", localAdditions, after, added);
        string afterText = after.ToString(Newtonsoft.Json.Formatting.None);
        // The merged text is parsed again, so a plan is only returned for content that still
        // passes settings validation.
        NpcSpeciesSettings.Parse(afterText);
        return new JObject
        {
            ["format"] = "forever-npc-species-patch-v1",
            ["createdAtUtc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["target"] = target,
            ["importCatalogSha256"] = importCatalogHash,
            ["documentId"] = existing.Id,
            ["scope"] = existing.Scope,
            ["owner"] = existing.Owner,
            ["name"] = existing.Name,
            ["beforeETag"] = existing.ETag,
            ["beforeRevision"] = existing.Revision,
            ["beforeHash"] = SettingsSync.Hash(existing.Content, 16384),
            ["beforeContent"] = existing.Content,
            ["afterHash"] = SettingsSync.Hash(afterText, 16384),
            ["afterContent"] = afterText,
            ["addedIds"] = added,
            ["changes"] = added.Count > 0,
        };
    }

    public static void ValidateCurrent(
        JObject plan,
        SettingDocumentRecord current,
        string? target,
        string? expectedETag,
        string? expectedHash)
    {
        RequireRecord(current);
        // Any mismatch in document, target, ETag or current content hash means the plan no longer
        // applies.
        if (plan.Value<string>("format") != "forever-npc-species-patch-v1"
            || plan.Value<string>("target") != target
            || plan.Value<string>("documentId") != current.Id
            || !string.Equals(plan.Value<string>("name"), current.Name, StringComparison.OrdinalIgnoreCase)
            || current.ETag != expectedETag
            || SettingsSync.Hash(current.Content, 16384) != expectedHash)
            throw new InvalidOperationException("Settings target, ETag or content changed; prepare a new reviewed migration.");
        // Each stored content must match its stored hash and parse as valid settings, so an edited
        // plan is rejected.
        foreach (string side in new[] { "before", "after" })
        {
            string content = plan.Value<string>(side + "Content") ?? throw new FormatException("Missing migration content.");
            if (SettingsSync.Hash(content, 16384) != plan.Value<string>(side + "Hash"))
                throw new FormatException("Migration content hash mismatch.");
            NpcSpeciesSettings.Parse(content);
        }
        JObject before = JObject.Parse(plan.Value<string>("beforeContent")!);
        JObject after = JObject.Parse(plan.Value<string>("afterContent")!);
        var ids = new JArray();
        foreach (string catalog in new[] { "npcKinds", "localMobKinds" })
        {
            var beforeKinds = (JArray)before[catalog]!["kinds"]!;
            var afterKinds = (JArray)after[catalog]!["kinds"]!;
            // The before list must be an unchanged prefix of the after list. For example, before
            // [a, b] with after [a, b, c] passes and yields c, while [b, a, c] fails.
            if (afterKinds.Count < beforeKinds.Count ||
                !beforeKinds.Select((kind, index) => JToken.DeepEquals(kind, afterKinds[index])).All(same => same))
                throw new InvalidOperationException("Migration must not remove, reorder or change existing species.");
            foreach (JToken kind in afterKinds.Skip(beforeKinds.Count))
                ids.Add((catalog == "npcKinds" ? "" : "localMobKinds/") + kind.Value<string>("id"));
            ((JObject)before[catalog]!).Remove("kinds");
            ((JObject)after[catalog]!).Remove("kinds");
        }
        // The comparison is order-sensitive, so ids must appear in the order Plan recorded them.
        if (!JToken.DeepEquals(ids, plan["addedIds"]))
            throw new InvalidOperationException("Migration added-id metadata does not match its content.");
        // With the kinds arrays removed, everything else in the document must be identical.
        if (!JToken.DeepEquals(before, after))
            throw new InvalidOperationException("Migration must preserve all non-species settings and extensions.");
    }

    static void RequireRecord(SettingDocumentRecord record)
    {
        // Requires a GUID id, a concrete non-wildcard ETag, SERVER scope, an empty owner and the
        // name npc-species in any case.
        if (!Guid.TryParse(record.Id, out _) || string.IsNullOrEmpty(record.ETag) || record.ETag == "*" ||
            record.Scope != "SERVER" || record.Owner != "" ||
            !string.Equals(record.Name, "npc-species", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("An existing SERVER/npc-species document with exact ETag is required.");
    }

    static void MergeAdditions(string catalog, JObject entries, JObject after, JArray added)
    {
        var kinds = (JArray)after[catalog]!["kinds"]!;
        foreach (JObject entry in (JArray)entries["kinds"]!)
        {
            string id = entry.Value<string>("id") ?? throw new FormatException("Missing migration kind id.");
            JObject? existing = kinds.OfType<JObject>()
                .FirstOrDefault(k => string.Equals(k.Value<string>("id"), id, StringComparison.OrdinalIgnoreCase));
            // A case-insensitive id match is left untouched, including an entry appended earlier
            // in the same call. Only the body asset must match ordinally; the new entry's other
            // fields are ignored.
            if (existing is not null)
            {
                // An existing species is kept as it is, but it must use the same body.
                if (!string.Equals(existing.Value<string>("bodyAsset"), entry.Value<string>("bodyAsset"), StringComparison.Ordinal))
                    throw new InvalidOperationException("Existing species uses a different body: " + id);
                continue;
            }
            // A deep copy is appended so later changes to the additions object do not alter the
            // plan.
            kinds.Add(entry.DeepClone());
            added.Add(catalog == "npcKinds" ? id : "localMobKinds/" + id);
        }
    }
}
