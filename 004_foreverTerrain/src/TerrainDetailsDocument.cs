/*
 * Holds a JSON document of imported nature details that extend the default vegetation catalog. The
 * document is accepted only when its lowercase SHA-256 hex matches an expected hash. Parse is the
 * single gate: it checks size, hash and schema and requires detail indices to run contiguously
 * from the end of the default catalog. It then builds the catalog and applies climate biome and
 * palette settings, whose presence must match versions 2 and 3. Each builder method produces new
 * compact JSON and runs it through Parse with its own hash before returning only the string.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Terrain {
    /// <summary>
    /// Instances come only from Parse, since the constructor is private.
    /// </summary>
    public sealed class TerrainDetailsDocument {
        public const string Name = "terrain-details"; public const string Schema = "forever.terrain-details"; public const int Version = 1;
        public string Json { get; } public string Hash { get; } public VegetationCatalog Catalog { get; }
        public bool HasClimateBiomes { get; private set; } public bool HasTemperaturePalette { get; private set; }
        /// <summary>
        /// Minimal version-1 document with an empty details array; FromVerifiedHandoff starts from
        /// it.
        /// </summary>
        public static string LegacyJson { get { return new JObject { ["schema"] = Schema, ["version"] = 1, ["baseCatalog"] = "legacy-v1", ["details"] = new JArray() }.ToString(Formatting.None); } }
        TerrainDetailsDocument(string json, string hash, VegetationCatalog catalog) { Json = json; Hash = hash; Catalog = catalog; }
        /// <summary>
        /// Prefixes are matched ordinally, so case must match exactly.
        /// </summary>
        public static bool IsImportedNatureKey(string key) => !string.IsNullOrEmpty(key) && (key.StartsWith("craftpix_", StringComparison.Ordinal) || key.StartsWith("quaternius_nature_",StringComparison.Ordinal) || key.StartsWith("brokenvector_tree_",StringComparison.Ordinal) || key.StartsWith("godgoldfear_dead_tree_",StringComparison.Ordinal) || key.StartsWith("almighty_rock_",StringComparison.Ordinal));
        /// <summary>
        /// Only lowercase letters, digits and underscores pass, so a key cannot add separators or
        /// dots to the path; for example "craftpix_oak" maps to
        /// assets/thirdparty/craftpix/generated/craftpix_oak.prefab, and every other prefix goes
        /// under curatedb6.
        /// </summary>
        public static string PrefabPath(string key) { if (!IsImportedNatureKey(key)) throw new ArgumentException("Unknown imported nature key."); string safe=key; for(int i=0;i<safe.Length;i++){char c=safe[i]; if(!((c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='_')) throw new ArgumentException("Invalid imported nature key.");} return "assets/thirdparty/" + (key.StartsWith("craftpix_",StringComparison.Ordinal)?"craftpix":"curatedb6") + "/generated/" + key + ".prefab"; }
        public static bool IsTerrainCandidate(JObject asset) {
            string key=asset.Value<string>("key"), category=asset.Value<string>("category"); if(!IsImportedNatureKey(key) || asset.Value<bool>("designerOnly") || asset.Value<bool>("animated") || category=="mountain" || category=="designer-prop" || category=="crop" || category=="aquatic-plant") return false; if(key.IndexOf("road_stone",StringComparison.OrdinalIgnoreCase)>=0) return false; if(key.StartsWith("almighty_rock_rockform_",StringComparison.Ordinal))return false; // Large rock cliffs are mountain candidates, not proof of static walkable ground.
            if(key.StartsWith("almighty_rock_rockwall_",StringComparison.Ordinal))return false; // Rock walls are curved traversal/mesh-mask assets, not static-ground evidence.
            // Non-craftpix keys must also carry terrainDisposition "static-land-candidate";
            // craftpix keys pass without it.
            if(!key.StartsWith("craftpix_",StringComparison.Ordinal) && asset.Value<string>("terrainDisposition") != "static-land-candidate") return false; return true;
        }
        /// <summary>
        /// Produces 64 lowercase hex characters of the UTF-8 bytes; Parse compares ordinally, so an
        /// uppercase expected hash never matches.
        /// </summary>
        public static string ContentHash(string json) { using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-","").ToLowerInvariant(); }
        public static TerrainDetailsDocument Parse(string json, string expectedHash) {
            // Runs before any JSON parsing; because the hash covers the exact text, even a
            // whitespace change makes the stored hash fail.
            if (string.IsNullOrEmpty(json) || json.Length > 1048576 || string.IsNullOrEmpty(expectedHash) || !string.Equals(ContentHash(json), expectedHash, StringComparison.Ordinal)) throw new FormatException("Missing, oversized or hash-mismatched authoritative terrain details.");
            // A missing version reads as 0 and is rejected below.
            var root=JObject.Parse(json); int version=root.Value<int?>("version")??0;
            if(root.Value<string>("schema")!=Schema||version<1||version>3||root.Value<string>("baseCatalog")!="legacy-v1"||!(root["details"] is JArray details)||details.Count>1024) throw new FormatException("Unsupported terrain details schema.");
            var imported=new List<VegetationCatalog.ImportedNatureDetail>();
            var baseDefinitions=VegetationCatalog.CreateDefault();
            // Imported rows are numbered after the default definitions: with N default entries the
            // first row must have index N, the next N+1.
            int firstIndex=baseDefinitions.Count;
            // Each index must equal the next expected value, so a gap, repeat or reordering fails
            // the whole document.
            foreach (JObject row in details) { if(row.Value<int?>("index")!=firstIndex+imported.Count) throw new FormatException("Terrain detail indices must be explicit, contiguous and append-only."); var d=row.ToObject<VegetationCatalog.ImportedNatureDetail>(); d.Validate(); imported.Add(d); }
            var catalog=VegetationCatalog.CreateWithImportedDetails(imported);
            bool paletteSelected=false;
            // Each feature needs its version: 2 requires model and selection, 3 additionally
            // requires the palette, and earlier versions reject any later field.
            if(version>=2) {
                if(root.Value<string>("biomeModel")!="climate-ecotones-v1"||!(root["biomeSelection"] is JArray selectedBiomes)) throw new FormatException("Climate documents require an explicit supported biome selection.");
                ClimateBiomes.ValidateSelection(selectedBiomes.ToObject<string[]>());
                if (version==3) {
                    if (root.Value<string>("biomePalette")!="temperature-colors-v1") throw new FormatException("Unsupported explicit climate colour palette.");
                    paletteSelected=true;
                } else if(root["biomePalette"]!=null) throw new FormatException("Temperature colours require an explicit version 3 migration.");
                // Applied after the imported details are in the catalog.
                ClimateBiomes.ConfigureVegetation(catalog,paletteSelected);
            } else if(root["biomeModel"]!=null||root["biomeSelection"]!=null||root["biomePalette"]!=null) throw new FormatException("Biome selection requires an explicit version 2 migration.");
            // Stores the JSON and hash exactly as given.
            return new TerrainDetailsDocument(json,expectedHash,catalog){HasClimateBiomes=version>=2,HasTemperaturePalette=paletteSelected};
        }
        public static string SelectClimatePalette(TerrainDetailsDocument current,string palette){
            // Only documents that already have climate biomes can gain the palette.
            if(!current.HasClimateBiomes||palette!="temperature-colors-v1")throw new FormatException("An explicit climate model and supported palette are required.");
            // Returns only the new string, validated against a freshly computed hash.
            var root=JObject.Parse(current.Json);root["version"]=3;root["biomePalette"]=palette;var next=root.ToString(Formatting.None);Parse(next,ContentHash(next));return next;
        }
        public static string SelectClimateBiomes(TerrainDetailsDocument current,string model){
            if(model!="climate-ecotones-v1")throw new FormatException("Unsupported explicit biome selection.");
            // Keeps version 3 when a palette is already present, otherwise sets 2, and replaces
            // any previous selection with the full ClimateBiomes.Selection.
            var root=JObject.Parse(current.Json);root["version"]=current.HasTemperaturePalette?3:2;root["biomeModel"]=model;root["biomeSelection"]=new JArray((object[])ClimateBiomes.Selection);var next=root.ToString(Formatting.None);Parse(next,ContentHash(next));return next;
        }
        public static string FromVerifiedHandoff(string handoffJson) {
            var root=JObject.Parse(handoffJson); var detailArray=new JArray(); int firstIndex=VegetationCatalog.CreateDefault().Count;
            // Assets that are not terrain candidates are skipped without error, and later rows are
            // still numbered by position among kept rows, so indices stay contiguous.
            foreach (JObject asset in (JArray)root["assets"]) {
                string key=asset.Value<string>("key");
                string category=asset.Value<string>("category");
                if(!IsTerrainCandidate(asset)) continue;
                // Any kept asset lacking a clean render or an exact unit root scale on all three
                // axes fails the whole handoff.
                if(asset.Value<int>("gpuErrorPixels")!=0||asset.Value<int>("gpuForegroundPixels")<=0||asset["rootScale"].Value<double>("x")!=1||asset["rootScale"].Value<double>("y")!=1||asset["rootScale"].Value<double>("z")!=1) throw new FormatException("Nature import geometry/render proof incomplete.");
                string runtimePrefab=asset.Value<string>("runtimePrefab");
                // runtimePrefab is optional, but when present it must equal the path derived from
                // the key.
                if(runtimePrefab!=null&&runtimePrefab!=PrefabPath(key)) throw new FormatException("Nature runtime identity mismatch.");
                // Capitalised field names are the ones Parse deserialises into
                // ImportedNatureDetail.
                detailArray.Add(new JObject { ["index"]=firstIndex+detailArray.Count, ["Key"]=key, ["Category"]=category, ["Climate"]=asset["climate"], ["CenterX"]=asset["boundsCenter"]["x"], ["CenterZ"]=asset["boundsCenter"]["z"], ["SizeX"]=asset["boundsSize"]["x"], ["SizeY"]=asset["boundsSize"]["y"], ["SizeZ"]=asset["boundsSize"]["z"], ["GroundMinY"]=asset["groundMinY"] });
                if(asset["collisionProfile"]!=null) ((JObject)detailArray[detailArray.Count-1])["CollisionProfile"]=asset["collisionProfile"];
            }
            // The result is a version-1 document without biome fields.
            var detailsRoot=JObject.Parse(LegacyJson); detailsRoot["details"]=detailArray; var json=detailsRoot.ToString(Formatting.None); Parse(json,ContentHash(json)); return json;
        }
        public static string AppendVerified(TerrainDetailsDocument current,string handoffJson) {
            // Existing rows are keyed by Key; the current document's version and biome fields are
            // kept.
            var root=JObject.Parse(current.Json); var details=(JArray)root["details"]; var existing=new Dictionary<string,JObject>(StringComparer.Ordinal); foreach(JObject row in details) existing.Add(row.Value<string>("Key"),row);
            var incoming=(JArray)JObject.Parse(FromVerifiedHandoff(handoffJson))["details"]; var firstIndex=VegetationCatalog.CreateDefault().Count;
            // A known key keeps its old index, so handoff numbering does not matter for it.
            foreach(JObject row in incoming){ string key=row.Value<string>("Key"); if(existing.TryGetValue(key,out JObject old)) { row["index"]=old["index"];
                    // A collision profile that only restates the legacy assignment is dropped when
                    // the old row had none, so the comparison below still passes.
                    if(old["CollisionProfile"]==null&&row.Value<string>("CollisionProfile")!=null&&row.Value<string>("CollisionProfile")==VegetationCollisionProfiles.LegacyAssignment(key,row.Value<string>("Category"))) row.Remove("CollisionProfile");
                    // Any other difference is rejected; a new key gets the index after all current
                    // rows, keeping indices contiguous.
                    if(!JToken.DeepEquals(old,row)) throw new FormatException("Existing nature definition must not be replaced: "+key); } else { row["index"]=firstIndex+details.Count; details.Add(row.DeepClone()); } }
            string json=root.ToString(Formatting.None); Parse(json,ContentHash(json)); return json;
        }
    }
}
