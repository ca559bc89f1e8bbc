/*
 * Builds an immutable, SHA-256-hashed definition from catalog JSON files, an NPC policy and
 * optional construction modules and stability profiles. The directory loaders read disk files,
 * assemble a root JSON object, serialize it to UTF-8 and pass those bytes to `Parse`, so loaded
 * and received content share one validation path and hash. `Parse` checks size, strict UTF-8,
 * exact field sets, schema 1, 2 or 3, allowed file names and catalog contents, then builds the
 * policy. Schema 3 carries construction modules, permits a stability profile file and uses
 * `Schema3JsonV1` for serialization and policy number restoration.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Security.Cryptography;using System.Text;using Newtonsoft.Json;using Newtonsoft.Json.Linq;
namespace forever.Goap.Agents{
public sealed class VersionedGoapDefinition{
 /// <summary>
 /// MaximumBytes equals 768 × 1024, and `Parse` rejects content larger than this.
 /// </summary>
 public const string Family="GOAP_CATALOG";public const int Schema=2;public const int ConstructionSchema=3;public const string ConstructionCanonicalEncoding="schema-3-json-v1";public const int MaximumBytes=786432;
 /// <summary>
 /// `bytes` is the exact input the hash was computed over. `Bytes` returns a clone so callers
 /// cannot alter it.
 /// </summary>
 readonly SortedDictionary<string,string> files;readonly byte[] bytes;
 VersionedGoapDefinition(SortedDictionary<string,string> files,NpcDefinitionPolicy policy,byte[] bytes,string hash,AgentCatalog parsed,int schema,ConstructionModuleCatalog constructionModules,ConstructionStabilityProfiles stabilityProfiles){this.files=files;Policy=policy;this.bytes=bytes;SchemaVersion=schema;ConstructionModules=constructionModules;StabilityProfiles=stabilityProfiles;Hash=hash;CatalogVersion=parsed.Version;}
 public string Hash{get;}public string CatalogVersion{get;}public int SchemaVersion{get;}public ConstructionModuleCatalog ConstructionModules{get;}public ConstructionStabilityProfiles StabilityProfiles{get;}public NpcDefinitionPolicy Policy{get;}public byte[] Bytes=>(byte[])bytes.Clone();
 /// <summary>
 /// Builds a fresh catalog from the stored file texts on every call. The catalog is projected with
 /// construction modules only when schema 3 supplied them.
 /// </summary>
 public AgentCatalog CreateCatalog(){var c=AgentCatalog.Parse(files);ConstructionModules?.Project(c);return c;}
 public static VersionedGoapDefinition LoadDirectory(string directory,NpcDefinitionPolicy policy=null)=>LoadDirectoryCore(directory,policy,false,false);
 public static VersionedGoapDefinition LoadDirectoryWithConstructionModules(string directory,NpcDefinitionPolicy policy=null)=>LoadDirectoryCore(directory,policy,true,false);
 public static VersionedGoapDefinition LoadDirectoryWithConstructionStability(string directory,NpcDefinitionPolicy policy=null)=>LoadDirectoryCore(directory,policy,true,true);
 /// <summary>
 /// An explicit module file conflicts with a `construction_modules.json` in the directory.
 /// Stability profiles are enabled only when a stability file is given.
 /// </summary>
 public static VersionedGoapDefinition LoadDirectoryWithConstructionModuleFile(string directory,string moduleFile,string stabilityFile=null,NpcDefinitionPolicy policy=null){if(string.IsNullOrWhiteSpace(moduleFile))throw new ArgumentException("construction_catalog_file_missing");if(File.Exists(Path.Combine(directory,"construction_modules.json")))throw new ArgumentException("construction_catalog_source_ambiguous");return LoadDirectoryCore(directory,policy,true,stabilityFile!=null,File.ReadAllText(moduleFile),stabilityFile==null?null:File.ReadAllText(stabilityFile));}
 static VersionedGoapDefinition LoadDirectoryCore(string directory,NpcDefinitionPolicy policy,bool projectModules,bool includeStability,string explicitModules=null,string explicitStability=null){
  // A missing required file makes `File.ReadAllText` throw, while optional files are added only if
  // present. The ordinal sorted dictionary fixes the key order of the serialized "files" object.
  var f=new SortedDictionary<string,string>(StringComparer.Ordinal);foreach(var n in AgentCatalog.Files)f.Add(n,File.ReadAllText(Path.Combine(directory,n)));foreach(var n in AgentCatalog.OptionalFiles)if(File.Exists(Path.Combine(directory,n)))f.Add(n,File.ReadAllText(Path.Combine(directory,n)));
  if(policy==null)policy=new NpcDefinitionPolicy(.55,.15,.5,6,21,7,19);
  // Module text comes from the explicit argument first, then the directory file, then the
  // project-owned JSON only when `projectModules` is set. A null result means a schema 2
  // definition, and parsing here fails early before assembly.
  var modulePath=Path.Combine(directory,"construction_modules.json");var rawModules=explicitModules??(File.Exists(modulePath)?File.ReadAllText(modulePath):projectModules?ConstructionModuleCatalog.ProjectOwnedJson():null);if(rawModules!=null)ConstructionModuleCatalog.Parse(rawModules);
  // Stability profiles require modules and cannot come from both an explicit file and the
  // directory. A directory profile without opt-in throws `InvalidOperationException`. Otherwise
  // the profile is stored under its fixed name so `Parse` finds it among the files.
  var stabilityPath=Path.Combine(directory,"construction_stability_profiles.json");if(includeStability){if(rawModules==null)throw new ArgumentException("structural_profile_definition_schema_invalid");if(explicitStability!=null&&File.Exists(stabilityPath))throw new ArgumentException("structural_profile_source_ambiguous");f.Add("construction_stability_profiles.json",explicitStability??File.ReadAllText(stabilityPath));}else if(File.Exists(stabilityPath))throw new InvalidOperationException("structural_profile_opt_in_required");
  // A policy file replaces the passed or default policy and must contain all seven fields.
  // Duplicate keys are rejected and raw numbers restored only on the schema 3 path.
  var policyPath=Path.Combine(directory,"npc_runtime_policy.json");if(File.Exists(policyPath)){var raw=File.ReadAllText(policyPath);var presence=rawModules==null?JObject.Parse(raw):JObject.Parse(raw,new JsonLoadSettings{DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error});if(rawModules!=null)Schema3JsonV1.RestorePolicyNumbers(presence,raw);policy=ParsePolicy(presence,2);}
  var result=new JObject{["schema"]=rawModules==null?2:3,["family"]=Family,["files"]=JObject.FromObject(f),["policy"]=policy.Json()};if(rawModules!=null)result["constructionModules"]=JObject.Parse(rawModules,new JsonLoadSettings{DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error});
  // Schema 2 uses compact Newtonsoft output, while schema 3 uses the `Schema3JsonV1` serializer.
  // Either way the bytes are revalidated by `Parse`.
  return Parse(Encoding.UTF8.GetBytes(rawModules==null?result.ToString(Formatting.None):Schema3JsonV1.SerializeDefinition(result,policy)));
 }
 public static VersionedGoapDefinition Parse(byte[] content){
  if(content==null||content.Length==0||content.Length>MaximumBytes)throw new ArgumentException("definition_size_invalid");
  // The input is copied before hashing. The hash is the lowercase 64-character hex SHA-256 of
  // those exact bytes.
  try{var raw=(byte[])content.Clone();string hash;using(var sha=SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(raw)).Replace("-","").ToLowerInvariant();
  // The decoder throws on invalid UTF-8 instead of substituting characters. The schema is peeked
  // only to choose the allowed root fields, so a non-integer schema falls to the four-field check
  // or fails on the next line.
  var text=new UTF8Encoding(false,true).GetString(raw);var rawParts=Schema3JsonV1.ExtractRootParts(text);var o=JObject.Parse(text,new JsonLoadSettings{DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error});var hasConstruction=o["schema"] is JValue sv&&sv.Type==JTokenType.Integer&&sv.Value<long>()==ConstructionSchema;if(hasConstruction)Fields(o,"schema","family","files","policy","constructionModules");else Fields(o,"schema","family","files","policy");
  if(!(o["schema"]is JValue sc)||sc.Type!=JTokenType.Integer)throw new ArgumentException("definition_schema_invalid");var schemaVersion=o.Value<int>("schema");if(schemaVersion!=1&&schemaVersion!=Schema&&schemaVersion!=ConstructionSchema)throw new ArgumentException("definition_schema_invalid");
  if(!(o["family"]is JValue fv)||fv.Type!=JTokenType.String||o.Value<string>("family")!=Family||!(o["files"]is JObject fs)||!(o["policy"]is JObject policy))throw new ArgumentException("definition_schema_invalid");
  // Each file entry must have an allowed name and a string value that parses as a JSON object. The
  // stability profile name is allowed only for schema 3.
  var sourceFiles=new SortedDictionary<string,string>(StringComparer.Ordinal);var allowed=new HashSet<string>(AgentCatalog.Files.Concat(AgentCatalog.OptionalFiles),StringComparer.Ordinal);if(hasConstruction)allowed.Add("construction_stability_profiles.json");foreach(var p in fs.Properties()){if(!allowed.Contains(p.Name)||!(p.Value is JValue v)||v.Type!=JTokenType.String)throw new ArgumentException("definition_catalog_file_invalid");var fileText=v.Value<string>();JObject.Parse(fileText);sourceFiles.Add(p.Name,fileText);}
  if(AgentCatalog.Files.Any(name=>!sourceFiles.ContainsKey(name)))throw new ArgumentException("definition_catalog_file_missing");
  if(hasConstruction)ConstructionLegacySchema.Validate(sourceFiles);
  var catalog=AgentCatalog.Parse(sourceFiles);if(catalog.Resources.Count==0||catalog.Jobs.Count==0||catalog.Recipes.Count==0)throw new ArgumentException("definition_catalog_empty");
  // A recipe needs an id and a known worker job unless it is a reproduction recipe. Its outputs
  // must be known resources and its cycle time finite and non-negative, so zero is allowed.
  foreach(var r in catalog.Recipes)if(string.IsNullOrEmpty(r.Id)||(!r.IsReproduction&&!catalog.Jobs.ContainsKey(r.WorkerJobId))||r.Outputs.Any(output=>!catalog.Resources.ContainsKey(output))||double.IsNaN(r.SecondsPerCycle)||double.IsInfinity(r.SecondsPerCycle)||r.SecondsPerCycle<0)throw new ArgumentException("definition_recipe_invalid");
  // The "construction.module." id prefix is reserved for projected modules. The raw policy text is
  // needed to restore policy numbers exactly as written.
  ConstructionModuleCatalog constructionModules=null;if(hasConstruction){if(!(o["constructionModules"]is JObject)||rawParts.Construction==null||rawParts.Policy==null)throw new ArgumentException("construction_catalog_schema_invalid");if(catalog.Worksites.Keys.Concat(catalog.Blueprints.Keys).Any(id=>id.StartsWith("construction.module.",StringComparison.OrdinalIgnoreCase)))throw new ArgumentException("construction_module_id_conflict");constructionModules=ConstructionModuleCatalog.Parse(rawParts.Construction);constructionModules.Project(catalog);Schema3JsonV1.RestorePolicyNumbers(policy,rawParts.Policy);}
  // Stability profiles parse only against schema 3 modules and receive the definition hash.
  ConstructionStabilityProfiles stabilityProfiles=null;if(sourceFiles.TryGetValue("construction_stability_profiles.json",out var stabilityRaw)){if(!hasConstruction||constructionModules==null)throw new ArgumentException("structural_profile_definition_schema_invalid");stabilityProfiles=ConstructionStabilityProfiles.Parse(stabilityRaw,constructionModules,hash);}
  return new VersionedGoapDefinition(sourceFiles,ParsePolicy(policy,schemaVersion),raw,hash,catalog,schemaVersion,constructionModules,stabilityProfiles);
  }catch(Exception x)when(x is JsonException||x is DecoderFallbackException||x is InvalidCastException||x is KeyNotFoundException||x is FormatException||x is OverflowException||x is InvalidDataException){throw new ArgumentException("definition_json_invalid",x);}
 }
 /// <summary>
 /// Schema 1 policies have five fields, and their work hours default to 7 and 19.
 /// </summary>
 static NpcDefinitionPolicy ParsePolicy(JObject policy,int schema=Schema){if(schema==1)Fields(policy,"hungryThreshold","tiredThreshold","lonelyThreshold","dayStartHour","nightStartHour");else Fields(policy,"hungryThreshold","tiredThreshold","lonelyThreshold","dayStartHour","nightStartHour","workStartHour","workEndHour");return new NpcDefinitionPolicy(N("hungryThreshold",policy),N("tiredThreshold",policy),N("lonelyThreshold",policy),N("dayStartHour",policy),N("nightStartHour",policy),schema==1?7:N("workStartHour",policy),schema==1?19:N("workEndHour",policy));}
 /// <summary>
 /// Requires exactly the named properties, compared ordinally: no extras and none absent.
 /// </summary>
 static void Fields(JObject value,params string[] names){if(value.Properties().Any(p=>!names.Contains(p.Name,StringComparer.Ordinal))||names.Any(n=>value[n]==null))throw new ArgumentException("definition_field_invalid");}
 /// <summary>
 /// Only integer or float JSON tokens are accepted, so numeric strings fail.
 /// </summary>
 static double N(string key,JObject o){if(!(o[key]is JValue v)||v.Type!=JTokenType.Float&&v.Type!=JTokenType.Integer)throw new ArgumentException("definition_policy_invalid");return v.Value<double>();}
}
}
