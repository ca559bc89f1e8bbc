/*
 * Keeps a session-wide registry of catalog assets keyed by path. Each asset's provenance JSON is
 * parsed into source evidence and optional preview metadata, and the registry is turned into IMGUI
 * content with a texture and an attribution tooltip. ReplaceCatalog registers a channel's assets
 * and drops paths that no channel lists any more. Asset, Item and Details read the registry, and
 * Asset returns a texture only when the cached preview's output hash matches the metadata. The
 * paint-tracking members record, per surface and frame, which item icons were drawn during Repaint
 * so that ItemPaintSummary and VerifyItemPaint can report on them, and ResetSession clears all
 * four shared collections.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using forever.Networking.Assets;
using Newtonsoft.Json;
using UnityEngine;

public static class AssetPreviewResolver {
    /// <summary>
    /// A registered catalog asset. Preview is null when there is no preview or its checks failed,
    /// and Sources can stay null if provenance parsing throws early.
    /// </summary>
    private sealed class Original { public Guid Id; public string Path, Provenance; public forever.RuntimeSupport.AssetPreviewMetadata Preview; public IReadOnlyList<forever.RuntimeSupport.AssetSourceEvidence> Sources; }
    /// <summary>
    /// Keyed by asset name with case-insensitive matching, so "A.prefab" and "a.prefab" share one
    /// entry across all channels.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Original> originals = new ConcurrentDictionary<string, Original>(StringComparer.OrdinalIgnoreCase);
    private static readonly object gate = new object();
    /// <summary>
    /// Maps each channel to the set of paths it supplied last time, so ReplaceCatalog can tell when
    /// a path is owned by no channel. It is only touched under gate.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> catalogs = new Dictionary<string, HashSet<string>>();
    /// <summary>
    /// Each distinct warning text is logged at most once until ResetSession clears this set.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> reported = new ConcurrentDictionary<string, byte>();
    /// <summary>
    /// Frame is the repaint frame the record was started in, and Loaded counts icon draws per item
    /// key within that frame.
    /// </summary>
    private sealed class ItemPaint { public int Frame; public readonly Dictionary<string, int> Loaded = new Dictionary<string, int>(StringComparer.Ordinal); }
    private static readonly Dictionary<string, ItemPaint> itemPaints = new Dictionary<string, ItemPaint>();
    /// <summary>
    /// Layout and input events are ignored, so every Repaint starts the surface over with empty
    /// counts.
    /// </summary>
    public static void BeginItemPaint(string surface) { if (Event.current == null || Event.current.type != EventType.Repaint) return; itemPaints[surface] = new ItemPaint { Frame = Time.frameCount }; }
    public static void RecordItemPaint(string surface, string itemKey, GUIContent content) {
        // A draw counts only if this surface was begun in the current frame and the icon has an
        // image. For example, a record begun at frame 100 ignores draws made at frame 101 until
        // BeginItemPaint runs again.
        ItemPaint paint; if (Event.current == null || Event.current.type != EventType.Repaint || content.image == null || !itemPaints.TryGetValue(surface, out paint) || paint.Frame != Time.frameCount) return;
        paint.Loaded.TryGetValue(itemKey, out int c); paint.Loaded[itemKey] = c + 1;
    }
    /// <summary>
    /// Builds a one-line diagnostic for an item. When the display asset is not registered, assetId
    /// is empty and previewPath is null. iconLoaded resolves the icon again through Item.
    /// </summary>
    public static string ItemIconSource(string itemKey) {
        string source = forever.Networking.Equipment.ItemModelCatalog.GroundAssetKeyOf(itemKey), path = forever.Networking.Equipment.ItemModelCatalog.PrefabPathOf(source);
        originals.TryGetValue(path, out Original o);
        return "item=" + itemKey + ",originalModel=" + forever.Networking.Equipment.ItemModelCatalog.ModelAssetKeyOf(itemKey) +
            ",displayAsset=" + source + ",assetId=" + (o == null ? "" : o.Id.ToString("D")) + ",previewPath=" + (o != null ? o.Preview?.RuntimePath : null) +
            ",iconLoaded=" + (Item(itemKey, "").image != null) + ",sourceCount=" + (o?.Sources?.Count ?? 0) +
            ",attribution=" + string.Join(" / ", (o?.Sources ?? Array.Empty<forever.RuntimeSupport.AssetSourceEvidence>()).Select(evidence => evidence.Publisher + " · " + evidence.PackageName + " · " + evidence.LicenseId + " " + evidence.LicenseVersion + " · " + evidence.SourceUrl).Distinct());
    }
    /// <summary>
    /// A record more than two frames old reads as unpainted: painted at frame 100, it is still
    /// current at 102 and stale at 103.
    /// </summary>
    public static string ItemPaintSummary(string surface) { if (!itemPaints.TryGetValue(surface, out var paint) || Time.frameCount - paint.Frame > 2) return "itemIcons=unpainted"; return "itemIcons=" + string.Join("|", paint.Loaded.Select(pair => ItemIconSource(pair.Key) + ",loadedDrawCount=" + pair.Value)); }
    public static bool VerifyItemPaint(string surface, string itemKey, string expectedAssetKey, out string error) {
        // Passes only if the item was drawn with a texture in a recent paint, its ground asset key
        // equals the expected key under ordinal comparison, and the icon still resolves to a
        // texture now.
        bool ok = itemPaints.TryGetValue(surface, out var paint) && Time.frameCount - paint.Frame <= 2 && paint.Loaded.TryGetValue(itemKey, out var c) && c > 0 && forever.Networking.Equipment.ItemModelCatalog.GroundAssetKeyOf(itemKey) == expectedAssetKey && Item(itemKey, "").image != null;
        error = ok ? "" : "Expected current icon draw: " + ItemIconSource(itemKey) + ";" + ItemPaintSummary(surface); return ok;
    }
    /// <summary>
    /// The message includes the identity, so the same failure on two assets logs twice, while
    /// repeats for one asset log once.
    /// </summary>
    private static void Invalid(string identity, string failure) { string message = "[AssetPreview] " + identity + ": " + failure; if (reported.TryAdd(message, 0)) Debug.LogWarning(message); }
    public static void Register(NetAssetData asset) {
        if (asset == null) { Invalid("<null>", "Catalog asset is null."); return; }
        // An unusable identity also removes any entry under that name, so an earlier registration
        // is not kept after the catalog sends a broken record.
        if (!Guid.TryParse(asset.Id, out Guid id) || id == Guid.Empty || string.IsNullOrWhiteSpace(asset.Name)) { Invalid(asset.Id + " / " + asset.Name, "Catalog asset identity/path is invalid."); if (!string.IsNullOrEmpty(asset.Name)) originals.TryRemove(asset.Name, out _); return; }
        var o = new Original { Id = id, Path = asset.Name, Provenance = asset.provenanceJson };
        try {
            var document = forever.RuntimeSupport.AssetProvenanceDocument.Parse(o.Provenance);
            // Sources start as the document's current sources. This RequireDistribution call acts
            // only as a check, and its return value is dropped.
            o.Sources = document.CurrentSources(); document.RequireDistribution(o.Id, forever.RuntimeSupport.AssetDistribution.BothVariants);
            o.Preview = forever.RuntimeSupport.AssetPreviewMetadata.FromProvenance(o.Provenance);
            // With preview metadata, Sources are replaced by the preview-only distribution result,
            // and the preview is validated against the id, path and those sources.
            if (o.Preview != null) { o.Sources = document.RequireDistribution(o.Id, forever.RuntimeSupport.AssetDistribution.PreviewOnly); o.Preview.Validate(o.Id, o.Path, o.Sources); }
        } catch (Exception error) when (error is InvalidDataException || error is JsonException || error is ArgumentException || error is FormatException) { o.Preview = null; Invalid(asset.Id + " / " + asset.Name, error.GetType().Name + ": " + error.Message); }
        // This overwrites an earlier entry with the same name, whichever channel registered it.
        originals[asset.Name] = o;
    }
    public static void ReplaceCatalog(string channel, IEnumerable<NetAssetData> assets) {
        lock (gate) {
            if (string.IsNullOrEmpty(channel)) throw new ArgumentException("Preview catalog channel is missing.", nameof(channel));
            if (assets == null) throw new ArgumentNullException(nameof(assets));
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Null or unnamed assets still go through Register, so they are reported, but they are
            // never listed as owned paths.
            foreach (var asset in assets) { Register(asset); if (asset != null && !string.IsNullOrEmpty(asset.Name)) paths.Add(asset.Name); }
            catalogs.TryGetValue(channel, out HashSet<string> old); catalogs[channel] = paths;
            // Old paths are removed only when no channel still lists them. If channels A and B
            // both list "x" and A is replaced without it, "x" stays because B owns it.
            if (old != null) foreach (string path in old) if (!catalogs.Values.Any(owned => owned.Contains(path))) originals.TryRemove(path, out _);
        }
    }
    public static void ResetSession() { lock (gate) { originals.Clear(); catalogs.Clear(); reported.Clear(); itemPaints.Clear(); } }
    /// <summary>
    /// Returns a label with the "unavailable" tooltip unless the asset is registered, has a
    /// preview, and its runtime path is already loaded in the ready cache as a Texture2D.
    /// </summary>
    public static GUIContent Asset(string path, string label) {
        if (string.IsNullOrEmpty(path) || !originals.TryGetValue(path, out Original o)) return new GUIContent(label, Localization.Ui("asset_preview_unavailable"));
        var metadata = o.Preview;
        if (metadata == null || !AssetCache.IsReady || !AssetCache.Memory.TryGetValue(metadata.RuntimePath, out object loaded) || !(loaded is Texture2D texture)) return new GUIContent(label, Localization.Ui("asset_preview_unavailable"));
        // A loaded preview whose hash is missing or different is withheld and reported, so the
        // icon never comes from a release that does not match the metadata.
        if (!AssetCache.TryPreviewOutputHash(metadata.RuntimePath, out string loadedSha) || loadedSha != metadata.OutputSha256) { Invalid(o.Id + " / " + o.Path, "BC preview output digest does not match the loaded release."); return new GUIContent(label, Localization.Ui("asset_preview_unavailable")); }
        // Identical publisher, package, license and URL lines from several evidence entries appear
        // once in the tooltip.
        string source = string.Join("\n", o.Sources.Select(evidence => evidence.Publisher + " · " + evidence.PackageName + " · " + evidence.LicenseId + " " + evidence.LicenseVersion + "\n" + evidence.SourceUrl).Distinct());
        return new GUIContent(label, texture, Localization.Ui("asset_preview_original") + "\n" + source);
    }
    public static GUIContent Item(string itemKey, string label) {
        string source = forever.Networking.Equipment.ItemModelCatalog.GroundAssetKeyOf(itemKey);
        GUIContent content = Asset(forever.Networking.Equipment.ItemModelCatalog.PrefabPathOf(source), label);
        // An empty model asset key marks an item shown with a placeholder ground asset, and the
        // placeholder note is put before the tooltip.
        if (forever.Networking.Equipment.ItemModelCatalog.ModelAssetKeyOf(itemKey).Length == 0) content.tooltip = PlaceholderDetails(source) + "\n" + content.tooltip;
        return content;
    }
    public static string ItemDetails(string itemKey) {
        string source = forever.Networking.Equipment.ItemModelCatalog.GroundAssetKeyOf(itemKey);
        string details = Details(forever.Networking.Equipment.ItemModelCatalog.PrefabPathOf(source));
        return forever.Networking.Equipment.ItemModelCatalog.ModelAssetKeyOf(itemKey).Length == 0 ? PlaceholderDetails(source) + "\n" + details : details;
    }
    private static string PlaceholderDetails(string model) => Localization.Ui("item_no_model") + "\nplaceholderAssetKey: " + model;
    /// <summary>
    /// Gives a multi-line record of identity, every source evidence field and preview hashes, and
    /// returns only the "unavailable" text for unknown paths.
    /// </summary>
    public static string Details(string path) {
        if (string.IsNullOrEmpty(path) || !originals.TryGetValue(path, out Original o)) return Localization.Ui("asset_preview_unavailable");
        var builder = new System.Text.StringBuilder().AppendLine("assetId: " + o.Id).AppendLine("runtimePath: " + o.Path);
        foreach (var entry in o.Sources ?? Array.Empty<forever.RuntimeSupport.AssetSourceEvidence>()) builder.AppendLine("publisher: " + entry.Publisher).AppendLine("creator: " + entry.Creator).AppendLine("packageKey: " + entry.PackageKey).AppendLine("packageVersion: " + entry.PackageVersion).AppendLine("licenseId: " + entry.LicenseId).AppendLine("licenseVersion: " + entry.LicenseVersion).AppendLine("sourceUrl: " + entry.SourceUrl).AppendLine("originalPath: " + entry.OriginalPath).AppendLine("originalFileSha256: " + entry.OriginalFileSha256).AppendLine("licenseEvidenceSha256: " + entry.LicenseEvidenceSha256).AppendLine("rightsStatus: " + entry.RightsStatus).AppendLine("requiredAttribution: " + entry.RequiredAttribution).AppendLine("conditions: " + entry.Conditions);
        if (o.Preview == null) builder.AppendLine(Localization.Ui("asset_preview_unavailable"));
        else {
            builder.AppendLine("rendererVersion: " + o.Preview.RendererVersion).AppendLine("inputSha256: " + o.Preview.InputSha256).AppendLine("outputSha256: " + o.Preview.OutputSha256);
            // Only source bindings classified as technical importer inputs are listed here.
            foreach (var input in o.Preview.SourceBindings.Where(input => forever.RuntimeSupport.AssetPreviewMetadata.IsTechnicalInput(input.RuntimePath))) builder.AppendLine("technicalImporterBinding: " + input.RuntimePath + " · " + input.Sha256);
        }
        return builder.ToString();
    }
    public static void DrawItem(Rect rect, string itemKey, string label) {
        GUIContent content = Item(itemKey, label);
        if (content.image != null) {
            // The icon is square, capped at 48 px and at the row height, and the label starts 4 px
            // to the right of it.
            float side = Mathf.Min(rect.height, 48f);
            GUI.DrawTexture(new Rect(rect.x, rect.y, side, side), content.image, ScaleMode.ScaleToFit, true);
            // Only draws with an image reach RecordItemPaint, counted under the "equipment"
            // surface.
            RecordItemPaint("equipment", itemKey, content);
            rect.xMin += side + 4f;
        }
        GUI.Label(rect, new GUIContent(content.text, content.tooltip));
    }
    public static bool Toggle(bool selected, GUIContent content) {
        Rect rect = GUILayoutUtility.GetRect(new GUIContent(content.text), GUI.skin.button, GUILayout.Height(42f), GUILayout.ExpandWidth(true));
        // The 44 px left padding keeps the text clear of the 36 px icon drawn 3 px inside the
        // button.
        GUIStyle style = new GUIStyle(GUI.skin.button) { padding = new RectOffset(44, 6, 4, 4), alignment = TextAnchor.MiddleLeft };
        bool result = GUI.Toggle(rect, selected, new GUIContent(content.text, content.tooltip), style);
        // The icon is drawn after the toggle so that it sits on top of the button background.
        if (content.image != null) GUI.DrawTexture(new Rect(rect.x + 3, rect.y + 3, 36, 36), content.image, ScaleMode.ScaleToFit, true);
        return result;
    }
    public static bool Button(GUIContent content, string itemKey = null) {
        Rect rect = GUILayoutUtility.GetRect(new GUIContent(content.text), GUI.skin.button, GUILayout.Height(42f), GUILayout.ExpandWidth(true));
        GUIStyle style = new GUIStyle(GUI.skin.button) { padding = new RectOffset(44, 6, 4, 4), alignment = TextAnchor.MiddleLeft };
        bool result = GUI.Button(rect, new GUIContent(content.text, content.tooltip), style);
        // Draws are counted under the "crafting" surface only when an item key is passed.
        if (content.image != null) { GUI.DrawTexture(new Rect(rect.x + 3, rect.y + 3, 36, 36), content.image, ScaleMode.ScaleToFit, true); if (itemKey != null) RecordItemPaint("crafting", itemKey, content); }
        return result;
    }
}
