using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport;

/// <summary>Which variant of an asset is to be shipped: the runtime model with its preview, or the preview image alone.</summary>
public enum AssetDistribution { BothVariants, PreviewOnly }

/// <summary>One source an asset derives from, with its licence and rights evidence.</summary>
public sealed class AssetSourceEvidence
{
    public string Publisher { get; set; }
    public string Creator { get; set; }
    public string PackageName { get; set; }
    public string PackageKey { get; set; }
    public string PackageVersion { get; set; }
    public string PackageReviewBasis { get; set; }
    public DateTime? FirstRepositoryImportAtUtc { get; set; }
    public string SourceAssetKey { get; set; }
    public string ComponentRole { get; set; }
    public string SourceCommit { get; set; }
    public string SourceFormat { get; set; }
    public string SourceUrl { get; set; }
    public string OriginalPath { get; set; }
    public string OriginalFileSha256 { get; set; }
    public string RuntimePath { get; set; }
    public string RuntimeFileSha256 { get; set; }
    public string LicenseId { get; set; }
    public string LicenseVersion { get; set; }
    public string LicenseUrl { get; set; }
    public string LicenseEvidenceUri { get; set; }
    public string LicenseEvidenceSha256 { get; set; }
    public string RequiredAttribution { get; set; }
    public string ModificationNotice { get; set; }
    public string Conditions { get; set; }
    public string RightsStatus { get; set; }
    public string PackageRightsStatus { get; set; }
    public string ReviewedBy { get; set; }
    public DateTime? ReviewedAtUtc { get; set; }
    public string ImportVersion { get; set; }
    public bool AllowGameUse { get; set; }
    public bool AllowRuntimeDistribution { get; set; }
    public bool AllowSourceRedistribution { get; set; }
    public bool AllowModdingDistribution { get; set; }
    /// <summary>Set when a later import replaced this source.</summary>
    public DateTime? SupersededAtUtc { get; set; }
}

/// <summary>An asset's provenance JSON: {"assetId", "sources": [...], "preview": {...}}.</summary>
public sealed class AssetProvenanceDocument
{
    public Guid AssetId { get; private set; }
    public IReadOnlyList<AssetSourceEvidence> Sources { get; private set; }
    AssetPreviewMetadata preview;

    /// <summary>Throws JsonException for malformed JSON and InvalidDataException without sources.</summary>
    public static AssetProvenanceDocument Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("provenance is missing");
        JObject root = JObject.Parse(json);
        var sources = root["sources"]?.ToObject<List<AssetSourceEvidence>>() ?? throw new InvalidDataException("provenance has no sources");
        return new AssetProvenanceDocument
        {
            AssetId = root.Value<string>("assetId") is string id && Guid.TryParse(id, out Guid g) ? g : Guid.Empty,
            Sources = sources.Where(s => s != null).ToList(),
            preview = AssetPreviewMetadata.FromProvenance(json),
        };
    }

    public IReadOnlyList<AssetSourceEvidence> CurrentSources() => Sources.Where(s => s.SupersededAtUtc == null).ToList();

    /// <summary>
    /// The current sources the variant ships (for the preview alone: those its bindings name). Throws
    /// InvalidDataException when the document is another asset's, nothing is left, or a source may not
    /// be distributed with the game.
    /// </summary>
    public IReadOnlyList<AssetSourceEvidence> RequireDistribution(Guid assetId, AssetDistribution distribution)
    {
        if (AssetId != assetId) throw new InvalidDataException("provenance belongs to asset " + AssetId);
        var sources = CurrentSources();
        if (distribution == AssetDistribution.PreviewOnly)
            sources = sources.Where(s => preview != null && preview.SourceBindings.Any(b => string.Equals(b.RuntimePath, s.RuntimePath, StringComparison.OrdinalIgnoreCase))).ToList();
        if (sources.Count == 0) throw new InvalidDataException("no current source evidence for " + distribution);
        foreach (var source in sources)
            if (!source.AllowGameUse || !source.AllowRuntimeDistribution)
                throw new InvalidDataException("source " + source.PackageKey + " may not be distributed");
        return sources;
    }
}

/// <summary>The rendered preview image of an asset and the inputs it was rendered from.</summary>
public sealed class AssetPreviewMetadata
{
    public sealed class Binding
    {
        public string RuntimePath { get; set; }
        public string Sha256 { get; set; }
    }

    public Guid AssetId { get; set; }
    public string AssetPath { get; set; }
    public string RuntimePath { get; set; }
    public string OutputSha256 { get; set; }
    public string InputSha256 { get; set; }
    public string RendererVersion { get; set; }
    public List<Binding> SourceBindings { get; set; } = new();

    /// <summary>The provenance's "preview" object, or null when the asset has no preview.</summary>
    public static AssetPreviewMetadata FromProvenance(string json) =>
        string.IsNullOrWhiteSpace(json) ? null : (JObject.Parse(json)["preview"] as JObject)?.ToObject<AssetPreviewMetadata>();

    /// <summary>Shaders, materials and importer settings the renderer reads besides the art sources.</summary>
    public static bool IsTechnicalInput(string path) =>
        path != null && new[] { ".shader", ".mat", ".meta", ".json" }.Any(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Throws InvalidDataException unless the preview is this asset's, names its image with a SHA-256,
    /// and every art binding matches a source's runtime file.
    /// </summary>
    public void Validate(Guid assetId, string assetPath, IReadOnlyList<AssetSourceEvidence> sources)
    {
        if (AssetId != assetId || !string.Equals(AssetPath, assetPath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("preview belongs to another asset");
        if (string.IsNullOrEmpty(RuntimePath) || OutputSha256 is not { Length: 64 } || !OutputSha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("preview image or digest is missing");
        foreach (var binding in SourceBindings.Where(b => !IsTechnicalInput(b.RuntimePath)))
            if (!sources.Any(s => string.Equals(s.RuntimePath, binding.RuntimePath, StringComparison.OrdinalIgnoreCase)
                && string.Equals(s.RuntimeFileSha256, binding.Sha256, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("preview input " + binding.RuntimePath + " has no matching source");
    }
}
