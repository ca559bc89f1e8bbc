/*
 * Builds shared mesh visuals for construction modules out of a small set of prefab meshes, and
 * builds nothing unless every source prefab matches an exact expected structure. A module id binds
 * either to one of two fixed catalogs or to a data catalog registered at runtime. Fixed-catalog
 * modules are laid out in code as lists of parts, each one a source mesh fitted into a target box.
 * A data module names either one of those fixed compositions or a single prefab. TryCreate
 * resolves each source through a caller-supplied lookup, validates it, optionally cuts out one
 * mesh island, and bakes all parts into one combined mesh with one submesh per material. That
 * template is cached statically and shared by every GameObject created from it, and
 * TryCreateFromAssetCache wraps the process with retry suppression keyed on the asset cache size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using forever.Goap.Protocol;
using forever.UnityLogger;
using UnityEngine;

internal static class ConstructionModuleVisuals
{
    /// <summary>
    /// A fixed catalog is recognised only when both its id and its hash match one of these two
    /// pairs exactly, with ordinal comparison.
    /// </summary>
    private const string CatalogId = "forever.fixed-construction.v3";
    private const string CatalogHash = "6eb3a89573da810c00433e8c62039a33553e1784a1b3af087564456622783763";
    private const string LegacyV2CatalogId = "forever.fixed-construction.v2";
    private const string LegacyV2CatalogHash = "01de6939ded189f27977ba05d313168ea18a67de491e5f7e7976322bf3410d20";
    /// <summary>
    /// Default texture for the short Source constructor. TryReadSource requires the prefab's
    /// material to be named this value plus "_opaque", and its main texture to carry this exact
    /// name.
    /// </summary>
    private const string TextureName = "1aaef2a52a5bbe95c4fc836c2fdaa5e323dbfebb8b1296fe111ae63a18e5e7ef";
    private const string EnvironmentTextureName = "1a7ea806befda2bec50a1d6a2246f8ee3b98de55ee88530e021531d63764acf7";
    private const string ModulePrefix = "construction.module.";
    /// <summary>
    /// The module ids that TryParts can lay out in code. A data catalog's VisualComposition must
    /// also be one of these, so that both paths share the same builders.
    /// </summary>
    private static readonly HashSet<string> KnownModules = new HashSet<string>(StringComparer.Ordinal)
    {
        "construction.module.foundation.v1",
        "construction.module.floor.v1",
        "construction.module.stairs.v2",
        "construction.module.wall-solid.v1",
        "construction.module.wall-door.v1",
        "construction.module.wall-window.v1",
        "construction.module.roof-flat.v1",
        "construction.module.roof-sloped.v1",
    };
    /// <summary>
    /// Queried through IsSingleSolidModule. These ids are a subset of KnownModules.
    /// </summary>
    private static readonly HashSet<string> SingleSolidModules = new HashSet<string>(StringComparer.Ordinal)
    {
        "construction.module.foundation.v1",
        "construction.module.floor.v1",
        "construction.module.wall-solid.v1",
    };
    /// <summary>
    /// Describes what a prefab must look like to be accepted: its name, asset path, mesh name,
    /// vertex count and mesh bounds. It can also name one island of the mesh to cut out.
    /// </summary>
    private sealed class Source
    {
        public readonly string Name, Path, MeshName, TextureName;
        /// <summary>
        /// ComponentTriangles of zero means the whole mesh is used. Otherwise TryExtractComponent
        /// must find exactly ComponentCount islands inside ComponentBounds, totalling exactly
        /// ComponentTriangles triangles.
        /// </summary>
        public readonly int VertexCount, ComponentTriangles, ComponentCount;
        public readonly Bounds Bounds, ComponentBounds;
        public Source(string name, string meshName, int vertexCount, Vector3 center, Vector3 size)
            : this(name, meshName, vertexCount, center, size, ConstructionModuleVisuals.TextureName, 0, Vector3.zero, Vector3.zero) { }
        public Source(string name, string meshName, int vertexCount, Vector3 center, Vector3 size, string textureName, int componentTriangles, Vector3 componentCenter, Vector3 componentSize, int componentCount = 1, string path = null)
        {
            Name = name;
            // Fixed sources leave path null, so their prefab path is derived from the name.
            // Data-catalog sources pass their own prefab path.
            Path = path ?? "Assets/ThirdParty/Craftpix/Generated/" + name + ".prefab";
            MeshName = meshName;
            TextureName = textureName;
            VertexCount = vertexCount;
            Bounds = new Bounds(center, size);
            ComponentTriangles = componentTriangles;
            ComponentCount = componentCount;
            ComponentBounds = new Bounds(componentCenter, componentSize);
        }
    }
    /// <summary>
    /// One placed piece of a module: the source mesh is first rotated and scaled by SourceRotation
    /// and SourceScale, then stretched and moved so its bounds fill the box given by Center and
    /// Size.
    /// </summary>
    private readonly struct Part
    {
        public readonly string Name;
        public readonly Source Source;
        public readonly Vector3 Center, Size, SourceScale;
        public readonly Quaternion SourceRotation;
        public Part(string name, Source source, Vector3 center, Vector3 size)
            : this(name, source, center, size, Quaternion.identity, Vector3.one) { }
        public Part(string name, Source source, Vector3 center, Vector3 size, Quaternion sourceRotation)
            : this(name, source, center, size, sourceRotation, Vector3.one) { }
        public Part(string name, Source source, Vector3 center, Vector3 size, Quaternion sourceRotation, Vector3 sourceScale)
        {
            Name = name;
            Source = source;
            Center = center;
            Size = size;
            SourceRotation = sourceRotation;
            SourceScale = sourceScale;
        }
    }
    /// <summary>
    /// A validated source after resolution. Mesh may be an extracted island that the current build
    /// owns, and Renderer supplies the material used for grouping.
    /// </summary>
    private readonly struct ResolvedSource
    {
        public readonly Mesh Mesh;
        public readonly MeshRenderer Renderer;
        public ResolvedSource(Mesh mesh, MeshRenderer renderer)
        {
            Mesh = mesh;
            Renderer = renderer;
        }
    }
    private sealed class Template
    {
        public Mesh Mesh;
        public Material[] Materials;
        /// <summary>
        /// Cached templates can go stale when Unity destroys their mesh or materials. Unity's
        /// overloaded null comparison reports destroyed objects as null, which makes Valid false
        /// and forces a rebuild.
        /// </summary>
        public bool Valid
        {
            get
            {
                if (Mesh == null || Materials == null) return false;
                foreach (Material material in Materials) if (material == null) return false;
                return true;
            }
        }
    }
    /// <summary>
    /// Each Source is compared by reference when parts are resolved, so two instances that point at
    /// the same prefab are resolved and validated separately. One instance may use the whole mesh
    /// while another cuts out a single island, as BrickRoad and BrickFace do.
    /// </summary>
    private static readonly Source NarrowWall = new Source("craftpix_medieval_houses_wall_01_1", "WALL_01_1", 280, new Vector3(-0.5f, 1.49945f, 0.00093f), new Vector3(1f, 3f, 0.08f));
    private static readonly Source WideWall = new Source("craftpix_medieval_houses_wall_02_1", "WALL_02_1", 232, new Vector3(-1.5f, 1.5f, 0.00093f), new Vector3(3f, 3f, 0.08f));
    private static readonly Source RoofShingle = new Source("craftpix_medieval_houses_roof_base_1", "ROOF_base_1", 970, new Vector3(-0.496585f, 0.529492f, -0.44899f), new Vector3(1.013711f, 1.121634f, 1.102016f), TextureName, 16, new Vector3(-0.469467f, 0.200306f, -0.10419f), new Vector3(0.220504f, 0.359709f, 0.329107f));
    private static readonly Source DoorLeaf = new Source("craftpix_medieval_houses_door_03_1", "DOOR_03_1", 1179, new Vector3(-1.5f, 1.5f, -0.023013f), new Vector3(3f, 3f, 0.116963f), TextureName, 176, new Vector3(-1.855137f, 0.959687f, -0.014197f), new Vector3(0.708589f, 1.919375f, 0.091385f), 11);
    private static readonly Source BrickRoad = new Source("craftpix_environment_props_road_breek_1", "Road_breek_1", 9146, new Vector3(0.000274f, 0.093493f, 3f), new Vector3(3f, 0.186991f, 6f), EnvironmentTextureName, 0, Vector3.zero, Vector3.zero);
    private static readonly Source BrickFace = new Source("craftpix_environment_props_road_breek_1", "Road_breek_1", 9146, new Vector3(0.000274f, 0.093493f, 3f), new Vector3(3f, 0.186991f, 6f), EnvironmentTextureName, 31, new Vector3(1.020713f, 0.135042f, 5.640823f), new Vector3(0.291297f, 0.091601f, 0.694407f));
    private static readonly Source WoodBacking = new Source("craftpix_environment_props_road_wood_2", "Road_wood_2", 919, new Vector3(-0.017186f, 0.23f, -3.0585f), new Vector3(6.011055f, 0.460001f, 6.117f), EnvironmentTextureName, 12, new Vector3(-0.020399f, 0.272293f, -1.851226f), new Vector3(3.054166f, 0.203729f, 0.449264f));
    private static readonly Source WoodBeam = new Source("craftpix_environment_props_road_wood_2", "Road_wood_2", 919, new Vector3(-0.017186f, 0.23f, -3.0585f), new Vector3(6.011055f, 0.460001f, 6.117f), EnvironmentTextureName, 12, new Vector3(2.73366f, 0.272295f, -4.5607f), new Vector3(0.509362f, 0.203731f, 3.045125f));
    private static readonly Source WoodSupport = new Source("craftpix_environment_props_road_wood_1", "road_wood_1", 780, new Vector3(-1.489429f, 0.222189f, -3.016262f), new Vector3(6.045403f, 0.444378f, 6.032523f), EnvironmentTextureName, 12, new Vector3(-3.667965f, 0.25969f, -4.417244f), new Vector3(0.469725f, 0.117837f, 3.146452f));
    private static readonly Source WoodSurface = new Source("craftpix_environment_props_road_wood_4", "Road_wood_4", 617, new Vector3(0.000096f, 0.236799f, -3.006065f), new Vector3(3.024907f, 0.473599f, 6.012129f), EnvironmentTextureName, 8, new Vector3(0.006121f, 0.252786f, -1.64814f), new Vector3(2.785178f, 0.0773f, 0.35492f));
    private static readonly Source WoodSurfaceDark = new Source("craftpix_environment_props_road_wood_4", "Road_wood_4", 617, new Vector3(0.000096f, 0.236799f, -3.006065f), new Vector3(3.024907f, 0.473599f, 6.012129f), EnvironmentTextureName, 8, new Vector3(-0.006376f, 0.252787f, -5.75298f), new Vector3(2.899267f, 0.0773f, 0.456196f));
    /// <summary>
    /// Maps a cache key to the baked mesh and material list shared by all visuals of that key. The
    /// key is a fixed module id, a composition id, or "catalogHash|moduleId" for single-prefab data
    /// modules.
    /// </summary>
    private static readonly Dictionary<string, Template> Templates = new Dictionary<string, Template>(StringComparer.Ordinal);
    /// <summary>
    /// Maps a module id to the asset-cache entry count seen when building that module last failed.
    /// Another attempt is made only after the count changes.
    /// </summary>
    private static readonly Dictionary<string, int> RuntimeFailures = new Dictionary<string, int>(StringComparer.Ordinal);
    /// <summary>
    /// Unlike the other checks, this one ignores leading whitespace and letter case. That lets it
    /// catch ids that merely resemble the reserved prefix.
    /// </summary>
    internal static bool IsReservedModuleId(string id) { return id != null && id.TrimStart().StartsWith(ModulePrefix, StringComparison.OrdinalIgnoreCase); }
    internal static bool IsSingleSolidModule(string moduleId) { return moduleId != null && SingleSolidModules.Contains(moduleId); }
    /// <summary>
    /// True for either fixed catalog, or for a data catalog whose id and hash pair has been
    /// registered and is still held.
    /// </summary>
    internal static bool IsBoundCatalog(string catalogId, string catalogHash) { return IsFixedCatalog(catalogId, catalogHash) || DataCatalogs.ContainsKey(DataKey(catalogId, catalogHash)); }
    private static bool IsFixedCatalog(string catalogId, string catalogHash)
    {
        return (string.Equals(catalogId, CatalogId, StringComparison.Ordinal) && string.Equals(catalogHash, CatalogHash, StringComparison.Ordinal))
            || (string.Equals(catalogId, LegacyV2CatalogId, StringComparison.Ordinal) && string.Equals(catalogHash, LegacyV2CatalogHash, StringComparison.Ordinal));
    }
    /// <summary>
    /// Joins id and hash with "|" to form the key for DataCatalogs.
    /// </summary>
    private static string DataKey(string catalogId, string catalogHash) { return catalogId + "|" + catalogHash; }
    /// <summary>
    /// Registered data catalogs, keyed by DataKey. Each value maps a module id to its view.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, ModuleView>> DataCatalogs = new Dictionary<string, Dictionary<string, ModuleView>>(StringComparer.Ordinal);
    private const int MaxDataCatalogs = 8;
    /// <summary>
    /// Validates each catalog as a whole and stores it only if every module passes. One bad module
    /// rejects the entire catalog with a warning.
    /// </summary>
    internal static void RegisterDataCatalogs(List<ModuleCatalogView> catalogs)
    {
        if (catalogs == null) return;
        foreach (var catalog in catalogs)
        {
            string key = DataKey(catalog.Id, catalog.Hash);
            // A catalog already stored under the same id and hash is kept unchanged; it is neither
            // revalidated nor replaced.
            if (DataCatalogs.ContainsKey(key)) continue;
            var modules = new Dictionary<string, ModuleView>(StringComparer.Ordinal);
            string invalid = null;
            foreach (var module in catalog.Modules)
            {
                bool metadataLike = module.Id.StartsWith(ModulePrefix, StringComparison.Ordinal);
                // The conditional binds looser than ||. A module with a VisualComposition only
                // needs that composition to be a KnownModules id. A module without one needs a
                // prefab under "Assets/ThirdParty/" whose file name equals VisualAsset and which
                // ends in ".prefab".
                if (!metadataLike) invalid = module.Id;
                else if (module.VisualComposition.Length > 0
                    ? !KnownModules.Contains(module.VisualComposition)
                    : !(module.VisualPrefab.StartsWith("Assets/ThirdParty/", StringComparison.Ordinal)
                        && Path.GetFileNameWithoutExtension(module.VisualPrefab) == module.VisualAsset)
                    || !module.VisualPrefab.EndsWith(".prefab", StringComparison.Ordinal)) invalid = module.Id;
                // invalid stays set once a module fails, so the remaining modules in that catalog
                // are skipped.
                if (invalid != null) break;
                modules[module.Id] = module;
            }
            if (invalid != null) { UnityLogger.Warn("[ConstructionModuleVisuals] construction_data_catalog_rejected: " + catalog.Id + " " + invalid); continue; }
            // When eight catalogs are held, all of them are dropped before the new one is added.
            // After that, ids from the dropped catalogs no longer bind, while their entries in
            // Templates remain.
            if (DataCatalogs.Count >= MaxDataCatalogs) DataCatalogs.Clear();
            DataCatalogs[key] = modules;
        }
    }
    /// <summary>
    /// Data lookups are refused for the fixed catalog pairs. A fixed id and hash therefore never
    /// resolve through data, even if a catalog with the same pair were stored.
    /// </summary>
    private static bool TryDataModule(string moduleId, string catalogId, string catalogHash, out ModuleView module)
    {
        module = null;
        Dictionary<string, ModuleView> modules;
        return moduleId != null && !IsFixedCatalog(catalogId, catalogHash) && DataCatalogs.TryGetValue(DataKey(catalogId, catalogHash), out modules) && modules.TryGetValue(moduleId, out module);
    }
    internal static bool TryDataModuleSolids(string moduleId, string catalogId, string catalogHash, out List<ModuleSolidView> solids)
    {
        solids = null;
        ModuleView module;
        // A data module with no solids yields false, so the caller gets no list rather than an
        // empty one.
        if (!TryDataModule(moduleId, catalogId, catalogHash, out module) || module.Solids.Count == 0) return false;
        // Only exact identity rotations (0, 0, 0, 1) are accepted. A single rotated solid makes
        // the whole module fail here, although AssetParts can still build a visual from it.
        foreach (var solid in module.Solids) if (solid.RotationX != 0 || solid.RotationY != 0 || solid.RotationZ != 0 || solid.RotationW != 1) return false;
        solids = module.Solids;
        return true;
    }
    internal static bool IsDataModuleKind(string moduleId, string kind)
    {
        if (moduleId == null) return false;
        // Checks every registered catalog regardless of id or hash, and returns the Kind from the
        // first catalog found to contain the id. Dictionary enumeration order decides which
        // catalog that is.
        foreach (var catalog in DataCatalogs.Values)
        {
            ModuleView module;
            if (catalog.TryGetValue(moduleId, out module)) return string.Equals(module.Kind, kind, StringComparison.Ordinal);
        }
        return false;
    }
    internal static bool IsBoundModule(string moduleId, string catalogId, string catalogHash)
    {
        ModuleView module;
        // Fixed module ids bind only together with a fixed catalog pair, and data module ids only
        // with their own registered non-fixed pair. Mixing the two returns false.
        return moduleId != null && ((KnownModules.Contains(moduleId) && IsFixedCatalog(catalogId, catalogHash)) || TryDataModule(moduleId, catalogId, catalogHash, out module));
    }
    /// <summary>
    /// The caller's resolve function maps a prefab asset path to a loaded prefab GameObject. On
    /// success, visual is a new GameObject that shares the cached template's mesh and materials.
    /// Editing those shared assets would change every visual built from the same key.
    /// </summary>
    internal static bool TryCreate(string moduleId, string catalogId, string catalogHash, Func<string, GameObject> resolve, out GameObject visual)
    {
        visual = null;
        if (!IsBoundModule(moduleId, catalogId, catalogHash) || resolve == null) return false;
        // By default the fixed module id is both the layout to build and the cache key.
        string composition = moduleId, cacheKey = moduleId;
        Part[] dataParts = null;
        ModuleView dataModule;
        if (TryDataModule(moduleId, catalogId, catalogHash, out dataModule))
        {
            // A composition-backed data module reuses the fixed layout and its cache entry. A
            // single-prefab module gets a key scoped by catalog hash, because different catalogs
            // may describe the same module id differently.
            if (dataModule.VisualComposition.Length > 0) composition = cacheKey = dataModule.VisualComposition;
            else { cacheKey = catalogHash + "|" + moduleId; dataParts = AssetParts(dataModule); }
        }
        Template template;
        if (!Templates.TryGetValue(cacheKey, out template) || !template.Valid)
        {
            // A stale entry is removed and its mesh destroyed before rebuilding, so a failed
            // rebuild leaves no invalid template in the cache.
            if (template != null) { Templates.Remove(cacheKey); DestroyMesh(template.Mesh); }
            if (!TryBuildTemplate(composition, dataParts, resolve, out template)) return false;
            Templates[cacheKey] = template;
        }
        // Only the GameObject and its two components are new. Destroying this visual leaves the
        // cached mesh alive.
        visual = new GameObject(moduleId + " (model)");
        visual.AddComponent<MeshFilter>().sharedMesh = template.Mesh;
        var renderer = visual.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = template.Materials;
        return true;
    }
    internal static bool TryCreateFromAssetCache(string moduleId, string catalogId, string catalogHash, out GameObject visual)
    {
        visual = null;
        if (!IsBoundModule(moduleId, catalogId, catalogHash) || !AssetCache.IsReady) return false;
        // The number of asset-cache entries serves as a generation counter. A failure is retried
        // only once the count differs, for example after more assets have loaded.
        int generation = AssetCache.Memory.Count;
        // Skips without logging while this module's last failure is from the same generation,
        // which stops the warning from repeating on every call.
        if (RuntimeFailures.TryGetValue(moduleId, out int failedGeneration) && failedGeneration == generation) return false;
        if (TryCreate(moduleId, catalogId, catalogHash, ResolveFromAssetCache, out visual))
        {
            RuntimeFailures.Remove(moduleId);
            return true;
        }
        RuntimeFailures[moduleId] = generation;
        UnityLogger.Warn("[ConstructionModuleVisuals] construction_visual_fallback_cube: " + moduleId);
        return false;
    }
    internal static GameObject ResolveFromAssetCache(string path)
    {
        object value;
        // Asset-cache keys are looked up in lower case. A missing entry, or one that is not a
        // GameObject, gives null, and TryReadSource then rejects it.
        return path != null && AssetCache.Memory.TryGetValue(path.ToLowerInvariant(), out value) ? value as GameObject : null;
    }
    /// <summary>
    /// Builds parts for a single-prefab data module; the Source expectations come straight from the
    /// module's visual fields.
    /// </summary>
    private static Part[] AssetParts(ModuleView module)
    {
        var source = new Source(module.VisualAsset, module.VisualMesh, module.VisualVertices, ToVector(module.VisualCenter), ToVector(module.VisualSize), module.VisualTexture, 0, Vector3.zero, Vector3.zero, 1, module.VisualPrefab);
        Vector3 min = ToVector(module.BoundsMin), max = ToVector(module.BoundsMax);
        // With zero or one solid, one part fills the module bounds. For example, BoundsMin
        // (-2,0,-2) and BoundsMax (2,3,2) give Center (0,1.5,0) and Size (4,3,4).
        if (module.Solids.Count <= 1) return new[] { new Part("asset", source, (min + max) * 0.5f, max - min) };
        var parts = new Part[module.Solids.Count];
        for (int index = 0; index < parts.Length; index++)
        {
            var solid = module.Solids[index];
            // With several solids, the same prefab is fitted once into each solid's box, and the
            // solid's rotation is applied to the mesh before fitting.
            parts[index] = new Part("asset-" + solid.Id, source, ToVector(solid.Center), ToVector(solid.Size), new Quaternion((float)solid.RotationX, (float)solid.RotationY, (float)solid.RotationZ, (float)solid.RotationW));
        }
        return parts;
    }
    private static Vector3 ToVector(Vec3 value) { return new Vector3((float)value.X, (float)value.Y, (float)value.Z); }
    /// <summary>
    /// Data parts are used as given. Otherwise the layout comes from TryParts, and roof layouts
    /// also get a root transform. Returns false whenever any source fails validation, extraction,
    /// bounds checking or combining.
    /// </summary>
    private static bool TryBuildTemplate(string moduleId, Part[] dataParts, Func<string, GameObject> resolve, out Template template)
    {
        template = null;
        var parts = dataParts ?? Array.Empty<Part>();
        bool roof = false;
        Vector3 roofCenter = Vector3.zero;
        Quaternion roofRotation = Quaternion.identity;
        if (dataParts == null && !TryParts(moduleId, out parts, out roof, out roofCenter, out roofRotation)) return false;
        // Caches each resolved Source so that it is read, checked and extracted only once per
        // build, even when dozens of parts share it.
        var sources = new Dictionary<Source, ResolvedSource>();
        var bounds = new Bounds[parts.Length];
        var ownedMeshes = new List<Mesh>();
        // ownedMeshes collects the extracted islands and the per-material intermediate meshes. The
        // finally block destroys them all whether the build succeeds or fails. Only the final
        // combined mesh survives, because CombineMeshes copies their data into it.
        try
        {
            if (!TryResolveParts(parts, resolve, sources, bounds, ownedMeshes)) return false;
            // Roof parts are laid out as a flat slab around the origin; this matrix then lifts the
            // slab and, for the sloped roof, tilts it 30 degrees about X.
            var root = roof ? Matrix4x4.TRS(roofCenter, roofRotation, Vector3.one) : Matrix4x4.identity;
            var sharedMaterials = new List<Material>();
            var combineGroups = new List<List<CombineInstance>>();
            var groupVertices = new List<long>();
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                var source = sources[part.Source];
                var material = source.Renderer.sharedMaterial;
                // Parts are grouped by their source renderer's material in first-seen order. Each
                // group becomes one submesh, and sharedMaterials gives the matching material for
                // each submesh index.
                int group = sharedMaterials.IndexOf(material);
                if (group < 0)
                {
                    group = sharedMaterials.Count;
                    sharedMaterials.Add(material);
                    combineGroups.Add(new List<CombineInstance>());
                    groupVertices.Add(0);
                }
                var sourceSize = bounds[i].size;
                // Stretches the bounds of the rotated source to the part's size. For wall-solid,
                // WideWall's bounds size (3,3,0.08) and part size (4,3,0.2) give a scale of
                // (1.333,1,2.5).
                var objectScale = new Vector3(part.Size.x / sourceSize.x, part.Size.y / sourceSize.y, part.Size.z / sourceSize.z);
                // Applied right to left: source rotation and scale first, then the fit scale, with
                // a translation that moves the scaled bounds centre onto part.Center. For
                // wall-solid the offset is (0,1.5,0) minus (-2,1.5,0.0023), which gives
                // (2,0,-0.0023), then the roof root if any.
                var matrix = root
                    * Matrix4x4.TRS(part.Center - Vector3.Scale(bounds[i].center, objectScale), Quaternion.identity, objectScale)
                    * Matrix4x4.TRS(Vector3.zero, part.SourceRotation, part.SourceScale);
                combineGroups[group].Add(new CombineInstance { mesh = source.Mesh, subMeshIndex = 0, transform = matrix });
                groupVertices[group] += source.Mesh.vertexCount;
            }
            var partMeshes = new CombineInstance[combineGroups.Count];
            long vertexCount = 0;
            Mesh combined = null;
            try
            {
                for (int index = 0; index < combineGroups.Count; index++)
                {
                    var combinedPart = new Mesh { name = moduleId + " group " + index, hideFlags = HideFlags.DontSave };
                    ownedMeshes.Add(combinedPart);
                    // Above 65535 vertices, 16-bit indices overflow, so the group mesh switches to
                    // 32-bit indices. The count is summed over whole source meshes before
                    // combining.
                    if (groupVertices[index] > 65535) combinedPart.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    // Merges every instance in the group into one submesh and applies each
                    // instance's transform.
                    combinedPart.CombineMeshes(combineGroups[index].ToArray(), true, true);
                    partMeshes[index] = new CombineInstance { mesh = combinedPart, subMeshIndex = 0, transform = Matrix4x4.identity };
                    vertexCount += groupVertices[index];
                }
                combined = new Mesh { name = moduleId + " (combined model)", hideFlags = HideFlags.DontSave };
                if (vertexCount > 65535) combined.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                // Submeshes are not merged here, so each material group keeps its own submesh in
                // the same order as sharedMaterials. The group meshes are already in module space,
                // which is why each instance uses an identity matrix.
                combined.CombineMeshes(partMeshes, false, false);
                combined.RecalculateBounds();
                // Passing true releases the CPU-side copy once the mesh is uploaded, so the
                // template mesh is no longer readable from scripts.
                combined.UploadMeshData(true);
                template = new Template { Mesh = combined, Materials = sharedMaterials.ToArray() };
                return true;
            }
            catch (Exception exception)
            {
                // combined is destroyed here because it is not in ownedMeshes; a partial result is
                // never cached.
                DestroyMesh(combined);
                UnityLogger.Warn("[ConstructionModuleVisuals] combine failed for " + moduleId + ": " + exception.Message);
                return false;
            }
        }
        finally { foreach (var mesh in ownedMeshes) DestroyMesh(mesh); }
    }
    /// <summary>
    /// Object.Destroy is deferred and only valid while playing. In edit mode DestroyImmediate is
    /// needed, because meshes marked DontSave would otherwise leak.
    /// </summary>
    private static void DestroyMesh(Mesh mesh)
    {
        if (mesh == null) return;
        if (Application.isPlaying) UnityEngine.Object.Destroy(mesh);
        else UnityEngine.Object.DestroyImmediate(mesh);
    }
    /// <summary>
    /// Maps a fixed module id to its hand-made layout. Sizes are in module units: walls span 4 wide
    /// and 3 tall, and floors and roofs cover 4 by 4. Unknown ids return false.
    /// </summary>
    private static bool TryParts(string moduleId, out Part[] parts, out bool roof, out Vector3 roofCenter, out Quaternion roofRotation)
    {
        parts = null;
        roof = false; roofCenter = Vector3.zero; roofRotation = Quaternion.identity;
        switch (moduleId)
        {
            case "construction.module.foundation.v1":
                parts = FoundationParts(); break;
            case "construction.module.floor.v1":
                parts = FloorParts(); break;
            case "construction.module.stairs.v2":
                parts = StairParts(); break;
            case "construction.module.wall-solid.v1":
                parts = new[] { new Part("panel", WideWall, new Vector3(0, 1.5f, 0), new Vector3(4, 3, .2f)) };
                break;
            case "construction.module.wall-door.v1":
                parts = new[] {
                    new Part("left", NarrowWall, new Vector3(-1.3f,1.5f,0), new Vector3(1.4f,3,.2f)),
                    new Part("right", NarrowWall, new Vector3(1.3f,1.5f,0), new Vector3(1.4f,3,.2f)),
                    new Part("lintel", NarrowWall, new Vector3(0,2.6f,0), new Vector3(1.2f,.8f,.2f)),
                    new Part("door-leaf", DoorLeaf, new Vector3(0,1.09f,0), new Vector3(.805f,2.18f,.1f)),
                    new Part("door-jamb-left", WoodSupport, new Vector3(-.50125f,1.1f,0), new Vector3(.1975f,2.2f,.2f), Quaternion.Euler(-90,0,0)),
                    new Part("door-jamb-right", WoodSupport, new Vector3(.50125f,1.1f,0), new Vector3(.1975f,2.2f,.2f), Quaternion.Euler(-90,0,0)) };
                break;
            case "construction.module.wall-window.v1":
                parts = new[] {
                    new Part("left", NarrowWall, new Vector3(-1.4f,1.5f,0), new Vector3(1.2f,3,.2f)),
                    new Part("right", NarrowWall, new Vector3(1.4f,1.5f,0), new Vector3(1.2f,3,.2f)),
                    new Part("sill", NarrowWall, new Vector3(0,.45f,0), new Vector3(1.6f,.9f,.2f)),
                    new Part("lintel", NarrowWall, new Vector3(0,2.55f,0), new Vector3(1.6f,.9f,.2f)) };
                break;
            case "construction.module.roof-flat.v1":
            case "construction.module.roof-sloped.v1":
                roof = true;
                bool sloped = moduleId == "construction.module.roof-sloped.v1";
                // The flat roof is raised 0.1 with no tilt. The sloped roof uses the given centre
                // and is tilted 30 degrees about X.
                roofCenter = sloped ? new Vector3(0, 1.0866026f, 0) : new Vector3(0, .1f, 0);
                roofRotation = sloped ? Quaternion.Euler(30, 0, 0) : Quaternion.identity;
                parts = RoofParts(); break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// Fills sources (one entry per distinct Source) and bounds (one entry per part). These bounds
    /// describe the source mesh after that part's rotation and scale, and TryBuildTemplate divides
    /// by their sizes.
    /// </summary>
    private static bool TryResolveParts(Part[] parts, Func<string, GameObject> resolve, Dictionary<Source, ResolvedSource> sources, Bounds[] bounds, List<Mesh> ownedMeshes)
    {
        for (int i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            ResolvedSource source;
            // Bounds are still computed for every part, even when its Source is already cached,
            // because each part may rotate or scale the mesh differently.
            if (!sources.TryGetValue(part.Source, out source))
            {
                var sourcePrefab = resolve(part.Source.Path);
                Mesh sourceMesh;
                MeshRenderer sourceRenderer;
                if (!TryReadSource(sourcePrefab, part.Source, out sourceMesh, out sourceRenderer)) return false;
                // The extracted island replaces the prefab mesh for every part sharing this
                // Source. It is owned by the build and destroyed afterwards.
                if (part.Source.ComponentTriangles != 0)
                {
                    Mesh component;
                    if (!TryExtractComponent(sourceMesh, part.Source, out component)) return false;
                    sourceMesh = component;
                    ownedMeshes.Add(component);
                }
                source = new ResolvedSource(sourceMesh, sourceRenderer);
                sources.Add(part.Source, source);
            }
            if (!TryRotatedBounds(source.Mesh, part.SourceRotation, part.SourceScale, out bounds[i])) return false;
        }
        return true;
    }

    /// <summary>
    /// Four stacked stone layers of two slabs each give 8 parts. Four masonry faces of 17 tiles
    /// each add 68, and the top deck adds 64, for 140 parts in total.
    /// </summary>
    private static Part[] FoundationParts()
    {
        var result = new List<Part>();
        // Each layer is 0.18 thick and starts 0.08 above the one below. For row 3 that puts the
        // centre at 0.09 + 0.24 = 0.33.
        for (int row = 0; row < 4; row++) for (int column = 0; column < 2; column++)
                result.Add(new Part("stone-" + row + "-" + column, BrickRoad, new Vector3(column == 0 ? -.975f : .975f, .09f + row * .08f, 0), new Vector3(1.95f, .18f, 3.9f)));
        AddMasonryFace(result, "north", false, 1);
        AddMasonryFace(result, "south", false, -1);
        AddMasonryFace(result, "east", true, 1);
        AddMasonryFace(result, "west", true, -1);
        AddDeck(result, .42f, .45f, .49f);
        return result.ToArray();
    }
    /// <summary>
    /// Lays two courses of brick tiles along one side of the foundation. xFace chooses the sides at
    /// x = ±1.975; the other sides lie at z = ±1.975. Sign chooses which of the two.
    /// </summary>
    private static void AddMasonryFace(List<Part> result, string name, bool xFace, int sign)
    {
        // Eight tiles fill each course. On the x faces length is 4, so tileLength is 0.5; the yaw
        // value turns the brick mesh to face outward on each side.
        float length = xFace ? 4 : 3.9f, tileLength = length / 8, xRotation = xFace ? sign * 90 : sign > 0 ? 0 : 180;
        var rotation = Quaternion.Euler(0, xRotation, 0) * Quaternion.Euler(90, 0, 0) * Quaternion.Euler(0, 90, 0);
        for (int row = 0; row < 2; row++)
        {
            // The upper course is offset by half a tile. It has seven full tiles plus a half tile
            // at each end, giving 9 entries.
            int count = row == 0 ? 8 : 9;
            for (int tile = 0; tile < count; tile++)
            {
                bool clipped = row == 1 && (tile == 0 || tile == 8);
                float tileWidth = tileLength * (clipped ? .5f : 1), position;
                // Lower-course centres sit at tile midpoints. On the upper course, interior tiles
                // are centred on the lower joints, and the end halves sit a quarter tile in from
                // each edge. With length 4, upper tile 0 is centred at -1.875 and is 0.25 wide.
                if (row == 0) position = -length / 2 + (tile + .5f) * tileLength;
                else position = tile == 0 ? -length / 2 + tileLength * .25f : tile == 8 ? length / 2 - tileLength * .25f : -length / 2 + tile * tileLength;
                var center = xFace ? new Vector3(sign * 1.975f, .105f + row * .21f, position) : new Vector3(position, .105f + row * .21f, sign * 1.975f);
                // Tiles are shrunk 0.012 along the face to leave visible joints, and stand 0.202
                // tall in courses 0.21 apart.
                var size = xFace ? new Vector3(.05f, .202f, tileWidth - .012f) : new Vector3(tileWidth - .012f, .202f, .05f);
                result.Add(new Part("face-" + name + "-" + row + "-" + tile, BrickFace, center, size, rotation));
            }
        }
    }

    /// <summary>
    /// A floor is a thin deck on top of three beams that run along z beneath it.
    /// </summary>
    private static Part[] FloorParts()
    {
        var result = new List<Part>();
        // Spaced backing makes backing boards slightly narrower than their 0.25 spacing, so gaps
        // show between them.
        AddDeck(result, .08f, .15f, .19f, true);
        for (int i = 0; i < 3; i++) result.Add(new Part("underside-beam-" + i, WoodBeam, new Vector3((i - 1) * 1.9f, .04f, 0), new Vector3(.2f, .08f, 4f)));
        return result.ToArray();
    }
    /// <summary>
    /// A flat slab made of 8 backing boards and 3 cross beams underneath, covered by 8 rows of
    /// shingles. TryBuildTemplate lifts or tilts it as a whole.
    /// </summary>
    private static Part[] RoofParts()
    {
        var result = new List<Part>();
        for (int i = 0; i < 8; i++) result.Add(new Part("roof-backing-" + i, WoodSupport, new Vector3(-1.75f + .5f * i, -.01f, 0), new Vector3(.5f, .06f, 4)));
        // Each beam is rotated 90 degrees about Y before fitting, so that the length of the wood
        // mesh runs along x.
        for (int i = 0; i < 3; i++) result.Add(new Part("roof-underside-beam-" + i, WoodBeam, new Vector3(0, -.07f, (i - 1) * 1.6f), new Vector3(4, .06f, .15f), Quaternion.Euler(0, 90, 0)));
        for (int row = 0; row < 8; row++)
        {
            bool clipped = (row % 2) != 0;
            int count = clipped ? 9 : 8;
            // The eight shingle rows are spread evenly from z = -1.48 to 1.48, a spacing of about
            // 0.423.
            float z = -1.48f + row * (1.48f * 2 / 7);
            for (int tile = 0; tile < count; tile++)
            {
                bool partial = clipped && (tile == 0 || tile == 8);
                // Odd rows are staggered: they start and end with half-width shingles at ±1.87,
                // with full shingles 0.5 apart between them. Even rows hold 8 full shingles spread
                // from -1.74 to 1.74.
                float x = clipped ? (tile == 0 ? -1.87f : tile == 8 ? 1.87f : -2 + tile * .5f) : -1.74f + tile * (1.74f * 2) / 7;
                // Neighbouring shingles differ by 0.001 in height, so overlapping faces do not sit
                // exactly coplanar.
                float height = .1f - .001f * ((row + tile) % 2);
                Quaternion rotation = Quaternion.Euler(-45, 0, 0);
                result.Add(new Part("roof-shingle-" + row + "-" + tile, RoofShingle,
                    new Vector3(x, (-.04f + height) / 2, z),
                    new Vector3(partial ? .26f : .52f, height + .04f, 1.04f), rotation));
            }
        }
        return result.ToArray();
    }

    private static Source SurfaceVariant(int row, int column)
    {
        // Picks a plank island from a fixed pattern. For example, row 0 column 0 gives (0+0+5)%5 =
        // 0, the dark variant, while row 1 column 0 gives 12%5 = 2, the other variant. About two
        // in five planks are dark.
        int pattern = (row * 7 + column * 3 + 5) % 5;
        return pattern < 2 ? WoodSurfaceDark : WoodSurface;
    }

    private static void AddDeck(List<Part> result, float bottom, float surfaceBottom, float backingTop, bool spacedBacking = false)
    {
        // Sixteen rows 0.25 apart, centred from z = -1.875 to 1.875, with two 2-wide columns at x
        // = ±1, cover the 4 by 4 area.
        const float length = 2, width = .25f, z0 = -length + width / 2, step = length / 8;
        for (int row = 0; row < 16; row++)
        {
            for (int column = 0; column < 2; column++)
            {
                float x = column == 0 ? -1 : 1, z = z0 + row * step;
                string name = "deck-" + row + "-" + column;
                // The backing board fills the height from bottom to backingTop. For the foundation
                // that is 0.42 to 0.49, which gives a centre of 0.455 and a thickness of 0.07.
                result.Add(new Part(name + "-backing", WoodSupport, new Vector3(x, (bottom + backingTop) * .5f, z),
                    new Vector3(spacedBacking ? 1.99f : 2, backingTop - bottom, spacedBacking ? .238f : .25f), Quaternion.Euler(0, 90, 0)));
                // A surface plank 0.05 thick sits with its base at surfaceBottom. Its size is a
                // little under the cell size, which leaves seams between planks.
                result.Add(new Part(name + "-surface", SurfaceVariant(row, column), new Vector3(x, surfaceBottom + .025f, z), new Vector3(1.99f, .05f, .238f)));
            }
        }
    }

    /// <summary>
    /// Sixteen steps climb 3 units over 4 units of depth. Each step is 0.25 deep and rises 0.2, and
    /// a side stringer on each side follows the slope.
    /// </summary>
    private static Part[] StairParts()
    {
        var result = new List<Part>();
        const float height = 3, length = 4, width = length / 16, stepHeight = height / 15;
        for (int step = 0; step < 16; step++)
        {
            float z = -length / 2 + width / 2 + step * width;
            // Step n gets n backing blocks stacked 0.2 apart beneath its top, so the solid mass
            // under each tread grows with height. Step 0 gets none.
            for (int support = 0; support < step; support++) result.Add(new Part("step-" + step + "-backing-" + support, WoodBacking, new Vector3(0, .1f + support * stepHeight, z + .005f), new Vector3(1.98f, .2f, .24f)));
            result.Add(new Part("step-" + step + "-backing-top", WoodBacking, new Vector3(0, step * stepHeight + .075f, z + .005f), new Vector3(1.98f, .15f, .24f)));
            // The riser is a plank rotated -90 degrees about X so that it stands upright at the
            // front edge of the tread.
            result.Add(new Part("step-" + step + "-riser", WoodSurfaceDark, new Vector3(0, step * stepHeight + .075f, z - width / 2 + .005f), new Vector3(1.98f, .15f, .01f), Quaternion.Euler(-90, 0, 0)));
            result.Add(new Part("step-" + step + "-surface", SurfaceVariant(step, 0), new Vector3(0, step * stepHeight + .175f, z), new Vector3(2, .05f, .25f)));
        }
        // The slope direction is (0,3,4) normalised, which is (0,0.6,0.8).
        Vector3 direction = new Vector3(0, height, length).normalized;
        foreach (int side in new[] { -1, 1 })
        {
            Vector3 outward = Vector3.right * side;
            // The local up axis points sideways out of the stair, and the forward axis is
            // perpendicular to the slope inside that side plane. For the right side this forward
            // axis is (0,0.8,-0.6). A z source scale of 0.2 then thins the plank mesh before
            // fitting.
            Quaternion rotation = Quaternion.LookRotation(Vector3.Cross(direction, outward), outward);
            result.Add(new Part(side < 0 ? "stringer-left" : "stringer-right", WoodSurfaceDark, new Vector3(side * .95f, 1.4f, 0), new Vector3(.1f, 2.8f, 3.6f), rotation, new Vector3(1, 1, .2f)));
        }
        return result.ToArray();
    }

    /// <summary>
    /// Cuts one or more connected islands out of a readable mesh. Vertices that touch by position,
    /// or that share a triangle, are joined with union-find. The islands whose bounds match the
    /// expected component bounds are kept, and all counts must match exactly.
    /// </summary>
    private static bool TryExtractComponent(Mesh source, Source expected, out Mesh component)
    {
        component = null;
        if (!source.isReadable) return false;
        var vertices = source.vertices;
        var normals = source.normals;
        var uv = source.uv;
        var triangles = source.triangles;
        // The per-vertex arrays must line up with the vertices and the index list must be whole
        // triangles; otherwise the mesh is refused.
        if (vertices.Length == 0 || normals.Length != vertices.Length || uv.Length != vertices.Length || triangles.Length == 0 || triangles.Length % 3 != 0) return false;
        var parent = new int[vertices.Length];
        var positionVertices = new Dictionary<Vector3Int, int>();
        for (int vertex = 0; vertex < vertices.Length; vertex++)
        {
            if (!Finite(vertices[vertex])) return false;
            parent[vertex] = vertex;
            // Positions are rounded to 0.00001 units. Vertices split only for seams in normals or
            // UVs therefore end up in the same island.
            var key = new Vector3Int(Mathf.RoundToInt(vertices[vertex].x * 100000), Mathf.RoundToInt(vertices[vertex].y * 100000), Mathf.RoundToInt(vertices[vertex].z * 100000));
            int previous;
            if (positionVertices.TryGetValue(key, out previous)) Union(parent, vertex, previous);
            else positionVertices.Add(key, vertex);
        }
        for (int triangle = 0; triangle < triangles.Length; triangle += 3)
        {
            int a = triangles[triangle], b = triangles[triangle + 1], c = triangles[triangle + 2];
            if (a < 0 || b < 0 || c < 0 || a >= vertices.Length || b >= vertices.Length || c >= vertices.Length) return false;
            // Joining a with b and a with c puts all three corners of every triangle into one
            // island.
            Union(parent, a, b); Union(parent, a, c);
        }
        var componentBounds = new Dictionary<int, Bounds>();
        for (int vertex = 0; vertex < vertices.Length; vertex++)
        {
            int root = Find(parent, vertex);
            Bounds bounds;
            // The first vertex of an island starts a zero-size bounds box, and later vertices grow
            // it.
            if (!componentBounds.TryGetValue(root, out bounds)) bounds = new Bounds(vertices[vertex], Vector3.zero);
            else bounds.Encapsulate(vertices[vertex]);
            componentBounds[root] = bounds;
        }
        var included = new HashSet<int>();
        Bounds combinedBounds = default;
        foreach (var pair in componentBounds)
        {
            // A single expected island must match the expected centre and size within 0.0002. When
            // several are expected, each island must fit inside the expected bounds with the same
            // tolerance.
            bool selected = expected.ComponentCount == 1 ? Near(pair.Value.center, expected.ComponentBounds.center) && Near(pair.Value.size, expected.ComponentBounds.size)
                : pair.Value.min.x >= expected.ComponentBounds.min.x - .0002f && pair.Value.min.y >= expected.ComponentBounds.min.y - .0002f && pair.Value.min.z >= expected.ComponentBounds.min.z - .0002f
                && pair.Value.max.x <= expected.ComponentBounds.max.x + .0002f && pair.Value.max.y <= expected.ComponentBounds.max.y + .0002f && pair.Value.max.z <= expected.ComponentBounds.max.z + .0002f;
            if (!selected) continue;
            if (included.Count == 0) combinedBounds = pair.Value; else combinedBounds.Encapsulate(pair.Value);
            included.Add(pair.Key);
        }
        // The chosen islands together must match the expected count, and their joint bounds must
        // match the expected box. For DoorLeaf that means 11 islands.
        if (included.Count != expected.ComponentCount || !Near(combinedBounds.center, expected.ComponentBounds.center) || !Near(combinedBounds.size, expected.ComponentBounds.size)) return false;
        var newIndex = new int[vertices.Length];
        var newVertices = new List<Vector3>();
        var newNormals = new List<Vector3>();
        var newUv = new List<Vector2>();
        var tangents = source.tangents;
        var colors = source.colors;
        var uv2 = source.uv2;
        var newTangents = new List<Vector4>();
        var newColors = new List<Color>();
        var newUv2 = new List<Vector2>();
        // Copies the kept vertices in their original order. newIndex maps old indices to new ones,
        // with -1 for vertices that were dropped.
        for (int old = 0; old < vertices.Length; old++)
        {
            newIndex[old] = -1;
            if (!included.Contains(Find(parent, old))) continue;
            newIndex[old] = newVertices.Count;
            newVertices.Add(vertices[old]);
            newNormals.Add(normals[old]);
            newUv.Add(uv[old]);
            if (tangents.Length == vertices.Length) newTangents.Add(tangents[old]);
            if (colors.Length == vertices.Length) newColors.Add(colors[old]);
            if (uv2.Length == vertices.Length) newUv2.Add(uv2[old]);
        }
        var newTriangles = new List<int>();
        for (int triangle = 0; triangle < triangles.Length; triangle += 3)
        {
            int a = newIndex[triangles[triangle]], b = newIndex[triangles[triangle + 1]], c = newIndex[triangles[triangle + 2]];
            if (a == -1 && b == -1 && c == -1) continue;
            // A triangle with only some of its corners kept is refused rather than clipped.
            if (a < 0 || b < 0 || c < 0) return false;
            newTriangles.Add(a); newTriangles.Add(b); newTriangles.Add(c);
        }
        // The triangle count must also match. For DoorLeaf, 176 triangles means 528 indices.
        if (newTriangles.Count != expected.ComponentTriangles * 3) return false;
        var result = new Mesh { name = source.name + " (reviewed component)", hideFlags = HideFlags.DontSave };
        try
        {
            result.SetVertices(newVertices);
            result.SetNormals(newNormals);
            result.SetUVs(0, newUv);
            if (newTangents.Count > 0) result.SetTangents(newTangents);
            if (newColors.Count > 0) result.SetColors(newColors);
            if (newUv2.Count > 0) result.SetUVs(1, newUv2);
            result.SetTriangles(newTriangles, 0);
            result.RecalculateBounds();
            component = result;
            return true;
        }
        catch { DestroyMesh(result); throw; }
    }
    /// <summary>
    /// Finds an island's root; path halving shortens the chain on each visit.
    /// </summary>
    private static int Find(int[] parents, int index) { while (parents[index] != index) { parents[index] = parents[parents[index]]; index = parents[index]; } return index; }
    /// <summary>
    /// Joins two islands by attaching a's root under b's root.
    /// </summary>
    private static void Union(int[] parents, int a, int b) { int ar = Find(parents, a), br = Find(parents, b); if (ar != br) parents[ar] = br; }

    /// <summary>
    /// Accepts a prefab only if it has this exact layout: an active root with an identity
    /// transform, named as expected, and a single active child with an identity transform carrying
    /// one MeshFilter, one enabled MeshRenderer and one MeshCollider, all on the same mesh.
    /// </summary>
    private static bool TryReadSource(GameObject prefab, Source expected, out Mesh mesh, out MeshRenderer renderer)
    {
        mesh = null; renderer = null;
        if (prefab == null || !string.Equals(prefab.name, expected.Name, StringComparison.Ordinal) || !prefab.activeSelf || !Identity(prefab.transform)) return false;
        foreach (var component in prefab.GetComponentsInChildren<Component>(true))
        {
            // Any other component type anywhere in the hierarchy, including on inactive objects,
            // makes the prefab fail.
            if (!(component is Transform || component is MeshFilter || component is MeshRenderer || component is MeshCollider)) return false;
        }
        var filters = prefab.GetComponentsInChildren<MeshFilter>(true);
        var renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
        var colliders = prefab.GetComponentsInChildren<Collider>(true);
        if (filters.Length != 1 || renderers.Length != 1 || filters[0].transform.parent != prefab.transform || prefab.transform.childCount != 1 || filters[0].transform.childCount != 0
            || colliders.Length != 1 || !(colliders[0] is MeshCollider) || filters[0].gameObject != renderers[0].gameObject || !filters[0].gameObject.activeSelf || !Identity(filters[0].transform) || !renderers[0].enabled) return false;
        var sourceMesh = filters[0].sharedMesh; var materials = renderers[0].sharedMaterials;
        // The mesh must match the expected name, vertex count, single submesh and bounds (within
        // 0.0002). It must have one Standard-shader material whose name and main-texture name
        // match the expected texture.
        if (sourceMesh == null || ((MeshCollider)colliders[0]).sharedMesh != sourceMesh || sourceMesh.name != expected.MeshName || sourceMesh.vertexCount != expected.VertexCount || sourceMesh.subMeshCount != 1
            || !Near(sourceMesh.bounds.center, expected.Bounds.center) || !Near(sourceMesh.bounds.size, expected.Bounds.size)
            || materials.Length != 1 || materials[0] == null || materials[0].name != expected.TextureName + "_opaque" || materials[0].shader == null
            || materials[0].shader.name != "Standard" || materials[0].mainTexture == null || materials[0].mainTexture.name != expected.TextureName) return false;
        mesh = sourceMesh; renderer = renderers[0];
        return true;
    }
    /// <summary>
    /// Transform counts as identity when position and scale are within 0.0002 of (0,0,0) and
    /// (1,1,1), and rotation is within 0.001 degrees.
    /// </summary>
    private static bool Identity(Transform value) { return Near(value.localPosition, Vector3.zero) && Near(value.localScale, Vector3.one) && Quaternion.Angle(value.localRotation, Quaternion.identity) < .001f; }
    /// <summary>
    /// Each axis must differ by less than 0.0002. Any NaN component makes the comparison false.
    /// </summary>
    private static bool Near(Vector3 actual, Vector3 expected) { return Mathf.Abs(actual.x-expected.x)<.0002f && Mathf.Abs(actual.y-expected.y)<.0002f && Mathf.Abs(actual.z-expected.z)<.0002f; }
    /// <summary>
    /// Gives the bounds of the mesh after the part's rotation and scale. Without rotation or scale
    /// it returns mesh.bounds directly; otherwise it reads back every vertex, which requires a
    /// readable mesh.
    /// </summary>
    private static bool TryRotatedBounds(Mesh mesh, Quaternion rotation, Vector3 sourceScale, out Bounds bounds)
    {
        bounds = mesh.bounds;
        if (Quaternion.Angle(rotation, Quaternion.identity) < .001f && Near(sourceScale, Vector3.one)) return true;
        if (!mesh.isReadable) return false;
        var vertices = mesh.vertices;
        if (vertices.Length == 0 || !Finite(vertices[0])) return false;
        bounds = new Bounds(rotation * Vector3.Scale(vertices[0], sourceScale), Vector3.zero);
        foreach (var vertex in vertices)
        {
            if (!Finite(vertex)) return false;
            bounds.Encapsulate(rotation * Vector3.Scale(vertex, sourceScale));
        }
        // Any axis of zero size is refused, because TryBuildTemplate divides the part size by
        // these sizes to get its scale.
        return Finite(bounds.center) && Finite(bounds.size) && bounds.size.x > 0 && bounds.size.y > 0 && bounds.size.z > 0;
    }
    /// <summary>
    /// True only when no component of the vector is NaN or infinite.
    /// </summary>
    private static bool Finite(Vector3 value) { return !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.z); }
    private static GameObject Compose(string moduleId, Part[] parts, Dictionary<Source,ResolvedSource> sources, Bounds[] bounds, bool roof, Vector3 roofCenter, Quaternion roofRotation)
    {
        var root = new GameObject(moduleId + " (offline visual)");
        try
        {
            var composed = root.transform;
            if (roof) { var normalizeSlab = new GameObject("slab"); normalizeSlab.transform.SetParent(composed,false); normalizeSlab.transform.localPosition = roofCenter; normalizeSlab.transform.localRotation = roofRotation; composed = normalizeSlab.transform; }
            for (int index = 0; index < parts.Length; index++)
            {
                var part = parts[index]; var source = sources[part.Source]; var mesh=source.Mesh;
                bool transformedSource = Quaternion.Angle(part.SourceRotation, Quaternion.identity) >= .001f || !Near(part.SourceScale, Vector3.one);
                var go=new GameObject(transformedSource ? part.Name+" frame" : part.Name); go.transform.SetParent(composed,false);
                var ratio=bounds[index].size;
                var scale=new Vector3(part.Size.x/ratio.x,part.Size.y/ratio.y,part.Size.z/ratio.z);
                go.transform.localScale=scale;
                go.transform.localPosition=part.Center-Vector3.Scale(bounds[index].center,scale);
                GameObject meshObject = go;
                if (transformedSource)
                {
                    meshObject = new GameObject(part.Name);
                    meshObject.transform.SetParent(go.transform, false);
                    meshObject.transform.localRotation = part.SourceRotation;
                    meshObject.transform.localScale = part.SourceScale;
                }
                meshObject.AddComponent<MeshFilter>().sharedMesh=mesh;
                var renderer=meshObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterials=source.Renderer.sharedMaterials;
                renderer.shadowCastingMode=source.Renderer.shadowCastingMode;
                renderer.receiveShadows=source.Renderer.receiveShadows;
                renderer.lightProbeUsage=source.Renderer.lightProbeUsage;
                renderer.reflectionProbeUsage=source.Renderer.reflectionProbeUsage;
            }
            return root;
        }
        catch { if(Application.isPlaying) UnityEngine.Object.Destroy(root); else UnityEngine.Object.DestroyImmediate(root); throw; }
    }
}
