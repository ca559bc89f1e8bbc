/*
 * Builds, validates and publishes catalogs of construction modules stored as JSON. There are two
 * kinds: fixed catalogs, generated in code and checked against stored SHA-256 hashes, and
 * data-driven catalogs, whose embedded contentHash must match a hash of the raw text. Parse is the
 * central path. It checks the root fields and schema, decides which hash is expected, then
 * validates each module's materials, tools, solids, contact faces and, for data catalogs, its
 * visual block. The built-in v3 module set is parsed lazily and serves as the reference shape for
 * visual compositions. Project copies modules into an AgentCatalog as worksites and blueprints,
 * and Seal stamps a data source with its hash.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using forever.Goap.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Agents;

/// <summary>
/// Instances come only from Parse, because the constructor is private, so every catalog object has
/// passed full validation.
/// </summary>
public sealed class ConstructionModuleCatalog
{
    /// <summary>
    /// Integer schema value required of fixed catalogs; data-driven catalogs carry the DataSchema
    /// string instead, and the token type of "schema" decides which path Parse takes.
    /// </summary>
    public const int FormatVersion = 1;
    public const string LegacyV1CatalogId = "forever.fixed-construction.v1";
    public const string LegacyV2CatalogId = "forever.fixed-construction.v2";
    public const string CatalogId = "forever.fixed-construction.v3";
    /// <summary>
    /// Expected contentHash for each built-in catalog id, returned by TryGetFixedHash; the v2 and
    /// v3 values also guard the in-code sources in LegacyV2Json and ProjectOwnedJson.
    /// </summary>
    public const string FixedV1Hash = "e8527179a1c349f8768767c1137204c9fbbffdb1c62676904c64fd866e4106a3";
    public const string FixedV2Hash = "01de6939ded189f27977ba05d313168ea18a67de491e5f7e7976322bf3410d20";
    public const string FixedV3Hash = "6eb3a89573da810c00433e8c62039a33553e1784a1b3af087564456622783763";
    public const string CurrentHash = FixedV3Hash;
    public const string ComponentPrefix = "construction.module.";
    public const string SourceFile = "construction_modules.json";
    public const string DataSchema = "forever.construction-modules.v4";
    public const string DataCatalogPrefix = "forever.construction.";
    /// <summary>
    /// Caps the module count of a data catalog and also the length of each contact face list in
    /// Faces.
    /// </summary>
    public const int MaxDataModules = 64;
    /// <summary>
    /// Allowed kind values; Parse enforces them only for data-driven catalogs, so fixed catalogs
    /// accept any non-empty kind text.
    /// </summary>
    public static readonly IReadOnlyCollection<string> Kinds = new ReadOnlyCollection<string>(new[]
    {
        "foundation", "wall-solid", "wall-door", "wall-window", "floor", "stairs", "roof-flat", "roof-sloped", "entry-steps",
    });
    /// <summary>
    /// The two built-in sources differ only in catalog id and the material key used for the door
    /// module's rope.
    /// </summary>
    private static readonly JObject ProjectSource = CreateProjectSource("forever.fixed-construction.v3", "PrimitiveRope");
    private static readonly JObject LegacyV2Source = CreateProjectSource("forever.fixed-construction.v2", "Rope");
    /// <summary>
    /// Parsed on first use from the sealed v3 JSON. That catalog is fixed and has no visual blocks,
    /// so parsing it never reaches ProjectModules again and the Lazy does not reenter itself.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, ConstructionModuleDefinition>> ProjectModuleSet = new Lazy<IReadOnlyDictionary<string, ConstructionModuleDefinition>>(() => Parse(ProjectOwnedJson()).Modules);
    private readonly ReadOnlyDictionary<string, ConstructionModuleDefinition> modules;
    private static IReadOnlyDictionary<string, ConstructionModuleDefinition> ProjectModules => ProjectModuleSet.Value;
    /// <summary>
    /// Entries arrive from Parse already keyed by a case-insensitive comparer; wrapping them
    /// read-only keeps Modules from being changed after validation.
    /// </summary>
    private ConstructionModuleCatalog(string id, string hash, Dictionary<string, ConstructionModuleDefinition> entries, bool dataDriven) { Id = id; Hash = hash; IsDataDriven = dataDriven; modules = new ReadOnlyDictionary<string, ConstructionModuleDefinition>(entries); }

    public string Id { get; }
    public string Hash { get; }
    public bool IsDataDriven { get; }
    public IReadOnlyDictionary<string, ConstructionModuleDefinition> Modules => modules;
    /// <summary>
    /// Returns null for fixed catalogs. Modules are sorted by ordinal id so the view order does not
    /// depend on dictionary order. Composition-only visuals have null asset fields, which become
    /// empty strings, plus zero vertices and default vectors.
    /// </summary>
    public ModuleCatalogView ToClientView()
    {
        if (!IsDataDriven) return null;
        var result = new ModuleCatalogView { Id = Id, Hash = Hash };
        foreach (var module in modules.Values.OrderBy(m => m.Id, StringComparer.Ordinal))
        { var view = module.Visual ?? throw new InvalidOperationException("construction_module_visual_missing"); result.Modules.Add(new ModuleView { Id = module.Id, Kind = module.Kind, BoundsMin = Vec3(module.BoundsMin), BoundsMax = Vec3(module.BoundsMax), Solids = module.Solids.Select(s => new ModuleSolidView { Id = s.Id, Center = Vec3(s.Center), Size = Vec3(s.Size), RotationX = s.RotationX, RotationY = s.RotationY, RotationZ = s.RotationZ, RotationW = s.RotationW }).ToList(), TerrainFaces = Faces(module.TerrainSupportFaces), ModuleFaces = Faces(module.ModuleSupportFaces), HostFaces = Faces(module.HostFaces), VisualComposition = view.Composition ?? "", VisualAsset = view.Asset ?? "", VisualManifest = view.Manifest ?? "", VisualPrefab = view.Prefab ?? "", VisualVertices = view.Vertices, VisualMesh = view.Mesh ?? "", VisualTexture = view.Texture ?? "", VisualCenter = Vec3(view.SourceCenter), VisualSize = Vec3(view.SourceSize) }); }
        return result;
    }
    /// <summary>
    /// Rehashes the in-code source first, so any edit to CreateProjectSource that changes its
    /// canonical form fails loudly here. The clone keeps the shared static object unchanged, and
    /// contentHash is appended as the last property before compact canonical serialization.
    /// </summary>
    public static string ProjectOwnedJson()
    {
        if (ComputeHash(ProjectSource) != FixedV3Hash) throw new InvalidOperationException("construction_catalog_compiled_source_mismatch");
        var sealed_ = (JObject)ProjectSource.DeepClone(); sealed_["contentHash"] = FixedV3Hash; return SerializeCanonical(sealed_);
    }
    /// <summary>
    /// Same sealing steps as ProjectOwnedJson, applied to the v2 source and its hash.
    /// </summary>
    public static string LegacyV2Json()
    {
        if (ComputeHash(LegacyV2Source) != FixedV2Hash) throw new InvalidOperationException("construction_catalog_compiled_source_mismatch");
        var sealed_ = (JObject)LegacyV2Source.DeepClone(); sealed_["contentHash"] = FixedV2Hash; return SerializeCanonical(sealed_);
    }
    /// <summary>
    /// Maps the three fixed ids to their hashes. Any other id, including null, yields an empty
    /// string and false. For example, "forever.fixed-construction.v2" yields FixedV2Hash and true.
    /// </summary>
    public static bool TryGetFixedHash(string catalogId, out string hash)
    {
        hash = catalogId == LegacyV1CatalogId ? FixedV1Hash : catalogId == LegacyV2CatalogId ? FixedV2Hash : catalogId == CatalogId ? FixedV3Hash : string.Empty; return hash.Length != 0;
    }
    public static ConstructionModuleCatalog FromSource(string rawSource) => Parse(rawSource);
    /// <summary>
    /// Throws ArgumentException with a short error code at the first rule broken; nothing partial
    /// is returned.
    /// </summary>
    internal static ConstructionModuleCatalog Parse(string rawSource)
    {
        // The expected hash is taken from the raw text before parsing. Duplicate property names
        // are errors, so a repeated key cannot override an earlier one unseen.
        var expectedHash = ComputeSourceHash(rawSource); var settings = new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error };
        // A string schema selects the data-driven rules; any other type falls to the fixed path,
        // which then demands the integer FormatVersion.
        var root = JObject.Parse(rawSource, settings); var dataDriven = root["schema"]?.Type == JTokenType.String;
        // Both branches require exactly these four root properties, no more and no fewer.
        if (dataDriven) { Fields(root, "schema", "id", "modules", "contentHash"); if (root.Value<string>("schema") != DataSchema) throw new ArgumentException("construction_catalog_schema_invalid"); }
        else { Fields(root, "schema", "id", "modules", "contentHash"); if (!(root["schema"]?.Type == JTokenType.Integer) || root.Value<int>("schema") != FormatVersion) throw new ArgumentException("construction_catalog_schema_invalid"); }
        if (!(root["id"]?.Type == JTokenType.String) || !(root["contentHash"]?.Type == JTokenType.String)) throw new ArgumentException("construction_catalog_schema_invalid");
        var id = root.Value<string>("id");
        string fixedHash;
        if (dataDriven)
        {
            // Data catalogs have no stored hash, so fixedHash is set equal to the computed one and
            // the check at the hash comparison reduces to contentHash matching the source hash.
            if (!IsDataCatalogId(id)) throw new ArgumentException("construction_catalog_id_invalid");
            fixedHash = expectedHash;
        }
        else if (!TryGetFixedHash(id, out fixedHash)) throw new ArgumentException("construction_catalog_schema_invalid");
        var hash = root.Value<string>("contentHash");
        // The embedded hash must be 64 characters, match the hash of the raw text and match the
        // hash expected for this catalog id.
        if (hash.Length != 64 || hash != expectedHash || hash != fixedHash) throw new ArgumentException("construction_catalog_hash_mismatch");
        // Requires 1 to 64 modules for data catalogs and 1 to 32 for fixed ones.
        var moduleValues = ArrayValue(root["modules"], 1, dataDriven ? MaxDataModules : 32);
        // Ids are already limited to lowercase below, so the ignore-case comparer changes nothing
        // for accepted ids.
        var result = new Dictionary<string, ConstructionModuleDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in moduleValues)
        {
            var module = Object(value);
            // Data modules must carry a visual block and fixed modules must not, since Fields
            // requires exactly the listed names.
            if (dataDriven) Fields(module, "id", "kind", "secondsPerResourceUnit", "materials", "tools", "solids", "contacts", "visual");
            else Fields(module, "id", "kind", "secondsPerResourceUnit", "materials", "tools", "solids", "contacts");
            var key = Text(module["id"]); var kind = Text(module["kind"]);
            // Example: "construction.module.floor.v1" passes, while any uppercase letter,
            // underscore or a missing prefix is rejected.
            if (!key.StartsWith(ComponentPrefix, StringComparison.Ordinal) || key.Length > 128 || key.Any(ch => (ch < 'a' || ch > 'z') && (ch < '0' || ch > '9') && ch != '.' && ch != '-')) throw new ArgumentException("construction_module_id_invalid");
            if (dataDriven && !Kinds.Contains(kind)) throw new ArgumentException("construction_module_kind_invalid");
            var seconds = Number(module["secondsPerResourceUnit"]);
            // Work time per resource unit must lie in (0, 86400] seconds.
            if (seconds <= 0 || seconds > 86400) throw new ArgumentException("construction_module_work_invalid");
            // Material keys are compared ignoring case, so "Stone" and "stone" in one module count
            // as a duplicate.
            var costs = new List<ConstructionMaterial>(); var materialKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var costValue in ArrayValue(module["materials"], 1, 32))
            {
                var cost = Object(costValue); Fields(cost, "key", "amount"); var resourceKey = Text(cost["key"]);
                // The amount must be a JSON integer token: 2 passes, while 2.0 is a float and is
                // rejected.
                if (!(cost["amount"]?.Type == JTokenType.Integer) || !materialKeys.Add(resourceKey)) throw new ArgumentException("construction_module_material_invalid");
                var amount = cost.Value<int>("amount"); if (amount <= 0 || amount > 100000) throw new ArgumentException("construction_module_material_invalid");
                costs.Add(new ConstructionMaterial(resourceKey, amount));
            }
            var tools = new List<ConstructionTool>();
            // Each module needs 1 to 16 tool slots, and each slot has 0 to 15 alternatives.
            foreach (var slotValue in ArrayValue(module["tools"], 1, 16))
            {
                var slot = Object(slotValue); Fields(slot, "key", "alternatives"); var required = Text(slot["key"]);
                // The set is seeded with the required key, so an alternative equal to it, ignoring
                // case, is rejected as a duplicate.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { required }; var alternatives = new List<string>();
                foreach (var alternativeValue in ArrayValue(slot["alternatives"], 0, 15))
                { var alternative = Text(alternativeValue); if (!names.Add(alternative)) throw new ArgumentException("construction_module_tool_invalid"); alternatives.Add(alternative); }
                tools.Add(new ConstructionTool(required, alternatives));
            }
            // Solid ids are compared ordinally and kept so that contact faces can only refer to
            // solids of this module.
            var solids = new List<ConstructionSolid>(); var solidIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var solidValue in ArrayValue(module["solids"], 1, 32))
            {
                var solid = Object(solidValue); Fields(solid, "id", "center", "size", "rotation");
                var solidId = Text(solid["id"]); var center = Vector(solid["center"]); var size = Vector(solid["size"]);
                var rotation = ArrayValue(solid["rotation"], 4, 4); var qx = Number(rotation[0]); var qy = Number(rotation[1]); var qz = Number(rotation[2]); var qw = Number(rotation[3]);
                // Sizes must lie in (0, 100], and center coordinates within ±100. The rotation
                // must be a unit quaternion within 1e-12 with a non-negative w; the roof-sloped
                // values 0.2588… and 0.9659… pass because their squares sum to 1.
                if (!solidIds.Add(solidId) || size.X <= 0 || size.Y <= 0 || size.Z <= 0 || size.X > 100 || size.Y > 100 || size.Z > 100 || Math.Abs(center.X) > 100 || Math.Abs(center.Y) > 100 || Math.Abs(center.Z) > 100 || qw < 0 || Math.Abs(qx * qx + qy * qy + qz * qz + qw * qw - 1) > 1e-12) throw new ArgumentException("construction_module_solid_invalid");
                solids.Add(new ConstructionSolid(solidId, center, size, qx, qy, qz, qw));
            }
            var contacts = Object(module["contacts"]); Fields(contacts, "terrain", "module", "host");
            var terrain = Faces(contacts["terrain"], solidIds); var support = Faces(contacts["module"], solidIds); var host = Faces(contacts["host"], solidIds);
            // A module must rest on something: it needs at least one terrain or module support
            // face, while host faces may be empty.
            if (terrain.Count + support.Count == 0) throw new ArgumentException("construction_module_support_missing");
            ConstructionModuleVisual visual = dataDriven ? ParseVisual(module["visual"]) : null;
            var definition = new ConstructionModuleDefinition(key, kind, seconds, costs, tools, solids, terrain, support, host, visual);
            // The BoundsMin.Y reported by the definition must be zero within 1e-10. A duplicate id
            // reuses this same error code through the failing TryAdd.
            var bounds = definition.BoundsMin; if (Math.Abs(bounds.Y) > 1e-10 || !result.TryAdd(key, definition)) throw new ArgumentException("construction_module_bounds_invalid");
            // A composition visual is accepted only when this module's kind, solids and faces
            // exactly equal those of the named built-in module. The indexer cannot miss because
            // ParseVisual already checked that the key exists.
            if (visual?.Composition != null && !SameShape(definition, ProjectModules[visual.Composition])) throw new ArgumentException("construction_module_visual_composition_shape_mismatch");
        }
        return new ConstructionModuleCatalog(id, hash, result, dataDriven);
    }
    /// <summary>
    /// Hashing of raw text is delegated to Schema3JsonV1; Parse compares contentHash against this
    /// value.
    /// </summary>
    public static string ComputeSourceHash(string rawSource) => Schema3JsonV1.HashConstructionCatalog(rawSource);
    /// <summary>
    /// Ids of the built-in v3 modules, which are the only values a visual "composition" may name.
    /// </summary>
    public static IReadOnlyCollection<string> FixedCompositions => ProjectModules.Keys.ToArray();
    /// <summary>
    /// Compares raw JSON tokens, not parsed definitions. The id lookup is ordinal, and a
    /// composition that is not found returns false.
    /// </summary>
    public static bool MatchesFixedShape(JObject module, string composition)
    {
        var fixed_ = ((JArray)ProjectSource["modules"]).OfType<JObject>().FirstOrDefault(entry => entry.Value<string>("id") == composition);
        return fixed_ != null && JToken.DeepEquals(module["kind"], fixed_["kind"]) && JToken.DeepEquals(module["solids"], fixed_["solids"]) && JToken.DeepEquals(module["contacts"], fixed_["contacts"]);
    }
    /// <summary>
    /// Example: "forever.construction.town-1" passes, while "forever.construction." alone fails the
    /// length test and any uppercase character fails the character test.
    /// </summary>
    public static bool IsDataCatalogId(string id) => id != null && id.Length > DataCatalogPrefix.Length && id.Length <= 96 && id.StartsWith(DataCatalogPrefix, StringComparison.Ordinal) && id.All(ch => ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9' || ch == '.' || ch == '-');
    /// <summary>
    /// Accepts only data-schema sources. Any old contentHash is removed and then re-added, so it
    /// lands last and is never part of its own hash input.
    /// </summary>
    public static string Seal(string rawSource)
    {
        var root = JObject.Parse(rawSource, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }); if (!(root["schema"]?.Type == JTokenType.String) || root.Value<string>("schema") != DataSchema) throw new ArgumentException("construction_catalog_schema_invalid"); root.Remove("contentHash"); root["contentHash"] = ComputeHash(root);
        // The output is indented by two spaces and written in canonical order with the portable
        // number format.
        using var writer = new StringWriter(CultureInfo.InvariantCulture); using (var json = new JsonTextWriter(writer)) { json.Formatting = Formatting.Indented; json.Indentation = 2; json.Culture = CultureInfo.InvariantCulture; WriteCanonical(root, json); }
        // Line endings are normalized to "\n" with one trailing newline, and the result is run
        // through Parse, so Seal throws rather than return text that fails validation.
        var result = writer.ToString().Replace("\r\n", "\n") + "\n"; Parse(result); return result;
    }
    /// <summary>
    /// Accepts two forms: a reference to a built-in composition, or a full asset description.
    /// </summary>
    private static ConstructionModuleVisual ParseVisual(JToken value)
    {
        var view = Object(value);
        if (view["composition"] != null)
        {
            // When "composition" is present it must be the only field.
            Fields(view, "composition"); var composition = Text(view["composition"]);
            if (!ProjectModules.ContainsKey(composition)) throw new ArgumentException("construction_module_visual_composition_unknown");
            return new ConstructionModuleVisual(composition, null, null, null, 0, default, default, null, null);
        }
        Fields(view, "asset", "manifest", "prefab", "mesh", "texture", "vertices", "boundsCenter", "boundsSize");
        var asset = Text(view["asset"]); var manifest = Text(view["manifest"]); var prefab = Text(view["prefab"]); var mesh = Text(view["mesh"]); var texture = Text(view["texture"]);
        // The mesh allows lowercase letters, digits, '.', '_' and '-'; the texture must be exactly
        // 64 lowercase hex characters.
        if (mesh.Length > 128 || mesh.Any(ch => (ch < 'a' || ch > 'z') && (ch < '0' || ch > '9') && ch != '.' && ch != '_' && ch != '-') || texture.Length != 64 || texture.Any(ch => (ch < '0' || ch > '9') && (ch < 'a' || ch > 'f'))) throw new ArgumentException("construction_module_visual_invalid");
        // Manifest and prefab use char.IsLetterOrDigit, which also admits non-ASCII letters. The
        // prefab must start with "Assets/", end with ".prefab" and contain neither ".." nor a
        // backslash.
        if (asset.Length > 128 || asset.Any(ch => (ch < 'a' || ch > 'z') && (ch < '0' || ch > '9') && ch != '_' && ch != '-') || manifest.Length > 240 || manifest.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_' && ch != '-' && ch != '.' && ch != '/') || prefab.Length > 240 || prefab.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_' && ch != '-' && ch != '.' && ch != '/') || !prefab.StartsWith("Assets/", StringComparison.Ordinal) || !prefab.EndsWith(".prefab", StringComparison.Ordinal) || prefab.Contains("..") || prefab.Contains("\\")) throw new ArgumentException("construction_module_visual_invalid");
        if (!(view["vertices"]?.Type == JTokenType.Integer)) throw new ArgumentException("construction_module_visual_invalid");
        // The vertex count is read as a long so values beyond int range still reach the range
        // check before the cast to int.
        var vertices = view.Value<long>("vertices"); var center = Vector(view["boundsCenter"]); var size = Vector(view["boundsSize"]);
        if (vertices < 1 || vertices > 1000000 || size.X <= 0 || size.Y <= 0 || size.Z <= 0 || size.X > 100 || size.Y > 100 || size.Z > 100 || Math.Abs(center.X) > 100 || Math.Abs(center.Y) > 100 || Math.Abs(center.Z) > 100) throw new ArgumentException("construction_module_visual_invalid");
        return new ConstructionModuleVisual(null, asset, manifest, prefab, (int)vertices, center, size, mesh, texture);
    }
    /// <summary>
    /// Exact comparison: solids and faces must match in the same order, doubles are compared with
    /// == and no tolerance, and materials, tools and timing are ignored.
    /// </summary>
    private static bool SameShape(ConstructionModuleDefinition a, ConstructionModuleDefinition b)
    {
        return a.Kind == b.Kind && a.Solids.Count == b.Solids.Count && a.Solids.Zip(b.Solids, (l, r) => l.Id == r.Id && Same(l.Center, r.Center) && Same(l.Size, r.Size) && l.RotationX == r.RotationX && l.RotationY == r.RotationY && l.RotationZ == r.RotationZ && l.RotationW == r.RotationW).All(v => v) && SameFaces(a.TerrainSupportFaces, b.TerrainSupportFaces) && SameFaces(a.ModuleSupportFaces, b.ModuleSupportFaces) && SameFaces(a.HostFaces, b.HostFaces);
    }
    /// <summary>
    /// Adds to the given catalog one module at a time, so an exception leaves the modules before it
    /// already added.
    /// </summary>
    internal void Project(AgentCatalog catalog)
    {
        foreach (var module in modules.Values)
        {
            if (catalog.Worksites.ContainsKey(module.Id) || catalog.Blueprints.ContainsKey(module.Id)) throw new ArgumentException("construction_module_id_conflict");
            // Besides the lookup, the stored resource's Key must equal the cost key exactly, so a
            // match under a looser dictionary comparer is still rejected.
            foreach (var cost in module.Materials) if (!catalog.Resources.TryGetValue(cost.Key, out var resource) || resource.Key != cost.Key) throw new ArgumentException("construction_module_resource_unknown");
            foreach (var slot in module.Tools) if (!(catalog.Resources.TryGetValue(slot.Key, out var required) && required.Key == slot.Key) || slot.Alternatives.Any(name => !catalog.Resources.TryGetValue(name, out var alternative) || alternative.Key != name)) throw new ArgumentException("construction_module_tool_unknown");
            // The worksite scale is the extent of the module's bounding box on each axis.
            var worksite = new WorksiteDef { Id = module.Id, PlacementMode = "Component", ScaleX = module.BoundsMax.X - module.BoundsMin.X, ScaleY = module.BoundsMax.Y - module.BoundsMin.Y, ScaleZ = module.BoundsMax.Z - module.BoundsMin.Z };
            worksite.Tags.Add("ComponentOnly");
            var recipe = new BlueprintDef { WorksiteId = module.Id, SecondsPerResourceUnit = module.SecondsPerResourceUnit };
            foreach (var cost in module.Materials) recipe.Costs.Add(new ResourceSelector { Key = cost.Key, Amount = cost.Amount });
            foreach (var slot in module.Tools) recipe.Tools.Add(new ResourceSelector { Key = slot.Key, AlternativeKeys = slot.Alternatives.ToArray() });
            // Checked against ContainsKey above, so these Add calls do not hit existing ids.
            catalog.Worksites.Add(module.Id, worksite); catalog.Blueprints.Add(module.Id, recipe);
        }
    }
    /// <summary>
    /// Each face must name a solid of this module and one of the six signed axes. Pairs are joined
    /// with "\0" for the duplicate check so that different solid and face strings cannot merge into
    /// one key.
    /// </summary>
    private static List<ConstructionFace> Faces(JToken value, HashSet<string> ids) { var result = new List<ConstructionFace>(); var seen = new HashSet<string>(StringComparer.Ordinal); foreach (var item in ArrayValue(value, 0, MaxDataModules)) { var face = Object(item); Fields(face, "solid", "face"); var solid = Text(face["solid"]); var name = Text(face["face"]); if (!ids.Contains(solid) || name is not ("-X" or "+X" or "-Y" or "+Y" or "-Z" or "+Z") || !seen.Add(solid + "\0" + name)) throw new ArgumentException("construction_module_face_invalid"); result.Add(new ConstructionFace(solid, name)); } return result; }
    /// <summary>
    /// Every built-in solid has its center Y set to half its height or more, so solids start at or
    /// above y = 0; contentHash is left out here and added when the source is sealed.
    /// </summary>
    private static JObject CreateProjectSource(string catalogId, string doorRope)
    {
        // Module arguments are terrain, support and host solid names, followed by stone, wood,
        // boards and an optional rope amount.
        JArray modules = new JArray {
            Module("foundation", "foundation", new JArray(Box("slab", 0, .25, 0, 4, .5, 4, 0, 1)), new[] { "slab" }, new[] { "slab" }, new[] { "slab" }, 8, 0, 4),
            Module("wall-solid", "wall-solid", new JArray(Box("panel", 0, 1.5, 0, 4, 3, .2, 0, 1)), Array.Empty<string>(), new[] { "panel" }, new[] { "panel" }, 0, 2, 6),
            Module("wall-door", "wall-door", new JArray(Box("left", -1.3, 1.5, 0, 1.4, 3, .2, 0, 1), Box("right", 1.3, 1.5, 0, 1.4, 3, .2, 0, 1), Box("lintel", 0, 2.6, 0, 1.2, .8, .2, 0, 1)), Array.Empty<string>(), new[] { "left", "right" }, new[] { "left", "right", "lintel" }, 0, 2, 7, 1),
            Module("wall-window", "wall-window", new JArray(Box("left", -1.4, 1.5, 0, 1.2, 3, .2, 0, 1), Box("right", 1.4, 1.5, 0, 1.2, 3, .2, 0, 1), Box("sill", 0, .45, 0, 1.6, .9, .2, 0, 1), Box("lintel", 0, 2.55, 0, 1.6, .9, .2, 0, 1)), Array.Empty<string>(), new[] { "left", "right", "sill" }, new[] { "left", "right", "lintel" }, 0, 2, 7),
            Module("floor", "floor", new JArray(Box("slab", 0, .1, 0, 4, .2, 4, 0, 1)), Array.Empty<string>(), new[] { "slab" }, new[] { "slab" }, 0, 2, 6)
        };
        // Builds 16 steps, where step i is (i+1)*0.2 high. For example, step-0 is 0.2 high at y
        // 0.1, z -1.875, and step-15 is 3.2 high at y 1.6, z 1.875, giving 4 units of depth.
        var stepIds = new string[16]; var stepSolids = new JArray(); for (var index = 0; index < stepIds.Length; index += 1) { stepIds[index] = "step-" + index; var height = (index + 1) * .2; stepSolids.Add(Box(stepIds[index], 0, height / 2, -1.875 + .25 * index, 2, height, .25, 0, 1)); }
        // The id that Module generated with ".v1" is replaced, so the stairs carry
        // "construction.module.stairs.v2".
        var stairs = Module("stairs", "stairs", stepSolids, Array.Empty<string>(), stepIds, Array.Empty<string>(), 0, 3, 8); stairs["id"] = "construction.module.stairs.v2"; modules.Add(stairs);
        modules.Add(Module("roof-flat", "roof-flat", new JArray(Box("slab", 0, .1, 0, 4, .2, 4, 0, 1)), Array.Empty<string>(), new[] { "slab" }, Array.Empty<string>(), 0, 2, 6));
        modules.Add(Module("roof-sloped", "roof-sloped", new JArray(Box("slab", 0, 1.0866025403784438, 0, 4, .2, 4, 0.25881904510252074, 0.9659258262890683)), Array.Empty<string>(), new[] { "slab" }, Array.Empty<string>(), 0, 2, 7));
        // The schema is the integer FormatVersion, so this source takes the fixed path in Parse.
        return new JObject { ["schema"] = FormatVersion, ["id"] = catalogId, ["modules"] = modules };

        // Materials appear only for positive amounts, always in the order stone, wood, boards,
        // rope. Every module gets 2.0 seconds per unit and a PrimitiveStoneHammer slot with
        // SmithHammer as its alternative.
        JObject Module(string id, string kind, JArray solids, string[] terrain, string[] support, string[] host, int stone, int wood, int boards, int rope = 0)
        {
            var materials = new JArray();
            if (stone > 0) materials.Add(new JObject { ["key"] = "Stone", ["amount"] = stone });
            if (wood > 0) materials.Add(new JObject { ["key"] = "Wood", ["amount"] = wood });
            if (boards > 0) materials.Add(new JObject { ["key"] = "Boards", ["amount"] = boards });
            if (rope > 0) materials.Add(new JObject { ["key"] = doorRope, ["amount"] = rope });
            // The id becomes, for example, "construction.module.floor.v1". Terrain and module
            // contacts use the -Y face and host contacts use +Y.
            return new JObject { ["id"] = ComponentPrefix + id + ".v1", ["kind"] = kind, ["secondsPerResourceUnit"] = 2.0, ["materials"] = materials, ["tools"] = new JArray(new JObject { ["key"] = "PrimitiveStoneHammer", ["alternatives"] = new JArray("SmithHammer") }), ["solids"] = solids, ["contacts"] = new JObject { ["terrain"] = FaceList(terrain, "-Y"), ["module"] = FaceList(support, "-Y"), ["host"] = FaceList(host, "+Y") } };
        }
    }
    private static JObject Object(JToken value) => value as JObject ?? throw new ArgumentException("construction_catalog_field_invalid");
    /// <summary>
    /// Rejects anything that is not an array or whose length lies outside [min, max].
    /// </summary>
    private static JArray ArrayValue(JToken value, int min, int max) { if (!(value is JArray array) || array.Count < min || array.Count > max) throw new ArgumentException("construction_catalog_field_invalid"); return array; }
    /// <summary>
    /// Requires exactly the named properties. A JSON null value still counts as present here but
    /// fails the later typed checks.
    /// </summary>
    private static void Fields(JObject value, params string[] names) { if (value.Properties().Any(p => !names.Contains(p.Name, StringComparer.Ordinal)) || names.Any(n => value[n] == null)) throw new ArgumentException("construction_catalog_field_invalid"); }
    /// <summary>
    /// Accepts only a string of 1 to 128 characters.
    /// </summary>
    private static string Text(JToken value) { if (value?.Type != JTokenType.String || value.Value<string>() is not { Length: > 0 and <= 128 } result) throw new ArgumentException("construction_catalog_field_invalid"); return result; }
    /// <summary>
    /// Accepts integer or float tokens only, and rejects NaN and infinities.
    /// </summary>
    private static double Number(JToken value) { if (value?.Type is not (JTokenType.Integer or JTokenType.Float)) throw new ArgumentException("construction_catalog_field_invalid"); var result = value.Value<double>(); if (double.IsNaN(result) || double.IsInfinity(result)) throw new ArgumentException("construction_catalog_field_invalid"); return result; }
    private static ConstructionVector Vector(JToken value) { var array = ArrayValue(value, 3, 3); return new ConstructionVector(Number(array[0]), Number(array[1]), Number(array[2])); }
    /// <summary>
    /// Produces the SHA-256 of the UTF-8 compact canonical JSON as lowercase hex.
    /// </summary>
    private static string ComputeHash(JObject source) { using var sha = SHA256.Create(); return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(SerializeCanonical(source)))); }
    /// <summary>
    /// The output has no whitespace and uses invariant culture; property order follows the object
    /// as built and is not sorted.
    /// </summary>
    internal static string SerializeCanonical(JToken source) { using var writer = new StringWriter(CultureInfo.InvariantCulture); var json = new JsonTextWriter(writer) { Formatting = Formatting.None, Culture = CultureInfo.InvariantCulture }; WriteCanonical(source, json); json.Flush(); return writer.ToString(); }
    internal static void WriteCanonical(JToken token, JsonTextWriter writer)
    {
        // Floats are written through the portable number formatter, so the hashed text does not
        // depend on the default double formatting; a float token that is not a double is rejected.
        if (token is JObject obj) { writer.WriteStartObject(); foreach (var prop in obj.Properties()) { writer.WritePropertyName(prop.Name); WriteCanonical(prop.Value, writer); } writer.WriteEndObject(); }
        else if (token is JArray arr) { writer.WriteStartArray(); foreach (var item in arr) WriteCanonical(item, writer); writer.WriteEndArray(); }
        else if (token.Type == JTokenType.Float) { if (!(token is JValue { Value: double number })) throw new ArgumentException("construction_catalog_hash_mismatch"); writer.WriteRawValue(Schema3JsonV1.PortableSchema3NumberV1.Format(number)); }
        else token.WriteTo(writer);
    }
    /// <summary>
    /// For example, bytes 0xAB, 0x01 become "ab01".
    /// </summary>
    private static string Hex(byte[] value) => BitConverter.ToString(value).Replace("-", "").ToLowerInvariant();
    private static Vec3 Vec3(ConstructionVector v) => new Vec3(v.X, v.Y, v.Z);
    private static List<ModuleFaceView> Faces(IEnumerable<ConstructionFace> faces) => faces.Select(f => new ModuleFaceView { Solid = f.Solid, Face = f.Face }).ToList();
    /// <summary>
    /// Exact equality with no tolerance, matching the exact values the module was parsed from.
    /// </summary>
    private static bool Same(ConstructionVector x, ConstructionVector y) => x.X == y.X && x.Y == y.Y && x.Z == y.Z;
    private static bool SameFaces(IReadOnlyList<ConstructionFace> x, IReadOnlyList<ConstructionFace> y) => x.Count == y.Count && x.Zip(y, (l, r) => l.Solid == r.Solid && l.Face == r.Face).All(v => v);
    /// <summary>
    /// Rotations here are limited to the X axis as (qx, 0, 0, qw); the defaults give the identity
    /// rotation.
    /// </summary>
    private static JObject Box(string id, double x, double y, double z, double sx, double sy, double sz, double qx = 0, double qw = 1) => new JObject { ["id"] = id, ["center"] = new JArray(x, y, z), ["size"] = new JArray(sx, sy, sz), ["rotation"] = new JArray(qx, 0, 0, qw) };
    private static JObject Face(string solid, string name) => new JObject { ["solid"] = solid, ["face"] = name };
    /// <summary>
    /// Every listed solid gets the same face side.
    /// </summary>
    private static JArray FaceList(IEnumerable<string> names, string side) => new JArray(names.Select(name => Face(name, side)));

}
