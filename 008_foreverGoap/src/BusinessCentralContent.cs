/*
 * Reads and writes game configuration through a Business Central OData API, and also holds an
 * in-process queue for client performance reports and a small lookup for crafted placements.
 * Settings documents are found by scope and owner filters, then created, patched or replaced; some
 * writes are guarded by the record's ETag. The world store reads, creates, wipes and
 * clock-checkpoints one record keyed 'DEFAULT'. The KPI authority throttles reports per account,
 * queues them and drains them one at a time on a background loop that owns the storage.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Net.Http; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using Newtonsoft.Json; using Newtonsoft.Json.Linq; namespace forever.Goap.Authority {
/// <summary>Separately writable settings envelopes.</summary>
public sealed class BusinessCentralSettingsStore : IDisposable { public const string ServerScope="SERVER"; public const string GameScope="GAME"; public const string UserScope="USER"; static readonly Regex KeyPattern=new Regex("^[A-Za-z0-9_.@-]{1,50}$",RegexOptions.CultureInvariant); readonly BusinessCentralHttp http; public BusinessCentralSettingsStore(BusinessCentralOptions options,HttpMessageHandler handler=null){http=new BusinessCentralHttp(options,handler,true);} string EntityPath=>http.WorldPath+"settingDocuments";
  /// <summary>
  /// Scope and owner pass through Literal first. Its pattern has no quote character, so a value
  /// cannot close the quoted OData literal, and owner alone may be empty. For scope "USER" and
  /// owner "p1" the filter is scope eq 'USER' and owner eq 'p1', escaped as one query value. Every
  /// row GetAllAsync returns is mapped through FromJson.
  /// </summary>
  public async Task<IReadOnlyList<SettingDocumentRecord>> ListAsync(string scope,string owner,CancellationToken ct){string filter="scope eq '"+Literal(scope)+"' and owner eq '"+Literal(owner,true)+"'"; var result=new List<SettingDocumentRecord>(); foreach(var row in await http.GetAllAsync(EntityPath+"?$filter="+Uri.EscapeDataString(filter),100,ct).ConfigureAwait(false)) result.Add(FromJson(row)); return result;}
  public async Task<SettingDocumentRecord> UpsertAsync(string scope,string owner,string name,string content,string hash,string changedBy,CancellationToken ct){
   // Only the name is checked here; ListAsync checks scope and owner before any write.
   Literal(name);
   // Names match case-insensitively. If several rows match, the last one listed is patched.
   // changedBy is cut to 50 characters.
   var body=new JObject{["contentJson"]=content,["contentHash"]=hash,["changedBy"]=Truncate(changedBy,50)}; SettingDocumentRecord existing=null; foreach(var r in await ListAsync(scope,owner,ct).ConfigureAwait(false)) if(string.Equals(r.Name,name,StringComparison.OrdinalIgnoreCase))existing=r;
   HttpResponseMessage response;
   // The update passes no ETag, so it does not depend on the version the list returned.
   if(existing!=null) response=await http.SendAsync(new HttpMethod("PATCH"),EntityPath+"("+existing.Id+")",body,ct,0,true,false,false,null).ConfigureAwait(false);
   else{body["scope"]=scope;body["owner"]=owner;body["name"]=name;response=await http.SendAsync(HttpMethod.Post,EntityPath,body,ct).ConfigureAwait(false);}
   // The response is disposed once its body has been read and mapped.
   using(response) return FromJson(await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false));
  }
  /// <summary>
  /// With an existing record, the call becomes an ETag-guarded ReplaceAsync. Otherwise it posts a
  /// new document carrying every field.
  /// </summary>
  public async Task<SettingDocumentRecord> SaveExactAsync(SettingDocumentRecord existing,string scope,string owner,string name,string content,string hash,string changedBy,CancellationToken ct){
   if(existing!=null) return await ReplaceAsync(existing,content,hash,changedBy,ct).ConfigureAwait(false);
   // All three keys are checked before the request is sent. Only owner may be empty.
   Literal(scope);Literal(owner,true);Literal(name);
   var body=new JObject{["scope"]=scope,["owner"]=owner,["name"]=name,["contentJson"]=content,["contentHash"]=hash,["changedBy"]=Truncate(changedBy,50)};
   using(HttpResponseMessage response=await http.SendAsync(HttpMethod.Post,EntityPath,body,ct,0,false,false,true,null).ConfigureAwait(false)) return FromJson(await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false));
  }
  /// <summary>
  /// The defaults record must have a GUID id and a concrete ETag, not empty and not the wildcard
  /// "*". The caller's request object is changed in place: owner, defaultsRevision and
  /// defaultsContent are added. It is then serialized compactly into one string field and posted to
  /// the bound applyUserDefaults action with that ETag. Unlike ListAsync, owner may not be empty
  /// here.
  /// </summary>
  public async Task ApplyUserDefaultsAsync(SettingDocumentRecord defaults,string owner,JObject request,CancellationToken ct){ Literal(owner); if(!Guid.TryParse(defaults.Id,out _)||string.IsNullOrEmpty(defaults.ETag)||defaults.ETag=="*") throw new ArgumentException("Persisted defaults with an exact ETag are required.",nameof(defaults));request["owner"]=owner; request["defaultsRevision"]=defaults.Revision; request["defaultsContent"]=defaults.Content; using(var r=await http.SendAsync(HttpMethod.Post,EntityPath+"("+defaults.Id+")/Microsoft.NAV.applyUserDefaults",new JObject{["request"]=request.ToString(Formatting.None)},ct,0,false,false,true,defaults.ETag).ConfigureAwait(false)) await BusinessCentralHttp.ReadResponseAsync(r).ConfigureAwait(false);}
  /// <summary>
  /// Requiring a GUID also keeps the id from changing the URL path. The body goes through
  /// ReadResponseAsync only for a non-success status; a success response is disposed unread.
  /// </summary>
  public async Task DeleteAsync(string id,CancellationToken ct){ if(!Guid.TryParse(id,out _))throw new ArgumentException("Invalid settings document id.",nameof(id));using(var response=await http.SendAsync(HttpMethod.Delete,EntityPath+"("+id+")",null,ct,0,true,false,false,null).ConfigureAwait(false)) if(!response.IsSuccessStatusCode)await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);}
  /// <summary>
  /// Same precondition as ApplyUserDefaultsAsync. The PATCH carries the record's ETag, so the write
  /// depends on the version that was read.
  /// </summary>
  public async Task<SettingDocumentRecord> ReplaceAsync(SettingDocumentRecord existing,string content,string hash,string changedBy,CancellationToken ct){ if(!Guid.TryParse(existing.Id,out _)||string.IsNullOrEmpty(existing.ETag)||existing.ETag=="*")throw new ArgumentException("A persisted settings document with an exact ETag is required.",nameof(existing));var body=new JObject{["contentJson"]=content,["contentHash"]=hash,["changedBy"]=Truncate(changedBy,50)};using(HttpResponseMessage response=await http.SendAsync(new HttpMethod("PATCH"),EntityPath+"("+existing.Id+")",body,ct,0,false,false,true,existing.ETag).ConfigureAwait(false)) return FromJson(await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false)); }
  public static SettingDocumentRecord FromJson(JObject row)=>new SettingDocumentRecord{Id=row.Value<string>("id")??"",Scope=row.Value<string>("scope")??"",Owner=row.Value<string>("owner")??"",Name=(row.Value<string>("name")??"").ToLowerInvariant(),Content=row.Value<string>("contentJson")??"",ContentHash=row.Value<string>("contentHash")??"",Revision=row.Value<int?>("revision")??0,ChangedBy=row.Value<string>("changedBy")??"",ETag=row.Value<string>("@odata.etag")??""};
  /// <summary>
  /// With allowEmpty, only "" skips the pattern. Otherwise the value must be 1 to 50 letters,
  /// digits, underscores, dots, at signs or hyphens; "my key" fails because of the space.
  /// </summary>
  static string Literal(string value,bool allowEmpty=false){if(allowEmpty&&value.Length==0)return value; if(!KeyPattern.IsMatch(value))throw new ArgumentException("Invalid settings key '"+value+"'.");return value;}
  /// <summary>
  /// Truncate("abcdef", 4) gives "abcd"; shorter strings are returned unchanged.
  /// </summary>
  static string Truncate(string value,int length)=>value.Length>length?value.Substring(0,length):value;
  public void Dispose()=>http.Dispose();
}
/// <summary>
/// In-memory form of the world settings row. The property defaults apply only when it is built
/// directly; FromJson sets missing values to 0 or false instead.
/// </summary>
public sealed class WorldSettingsRecord {
 public const string DefaultCode="DEFAULT";
 public string Code{get;set;}=DefaultCode;public int WorldSeed{get;set;}public double Radius{get;set;}public int PatchSegments{get;set;}public double RenderResolution{get;set;}public double ColliderResolution{get;set;}
 public double RegionSize{get;set;}public double RegionBlend{get;set;}public double LandBias{get;set;}public double ReliefScale{get;set;}public double SeaLevel{get;set;}
 /// <summary>
 /// These defaults pass ValidateMobSettings: 100 lies in 0..10000, 400 in 50..1000, 20 in 10..100,
 /// 2 in 1..8 and 256 in 1..2048.
 /// </summary>
 public int WandererNpcCount{get;set;}=100;public bool MobServiceEnabled{get;set;}=true;public double MobPlayerActivationRadius{get;set;}=400;public double MobNpcActivationRadius{get;set;}=20;
 public int MobSlotsPerCell{get;set;}=2;public int MobMaxActive{get;set;}=256;public bool MobSettingsAvailable{get;set;}=true;
 public string ClockState{get;set;}="";public WorldSettingsRecord(){}
 /// <summary>
 /// Throws when any mob field is absent or out of range, so callers can refuse to start the mob
 /// service on a partial or bad row.
 /// </summary>
 public void ValidateMobSettings() {
   // For example, MobNpcActivationRadius 5 fails because it is below 10, and MobSlotsPerCell 9
   // fails because it is above 8.
   if(!MobSettingsAvailable || WandererNpcCount<0 || WandererNpcCount>10000 || !FiniteRange(MobPlayerActivationRadius,50,1000) || !FiniteRange(MobNpcActivationRadius,10,100) || MobSlotsPerCell<1 || MobSlotsPerCell>8 || MobMaxActive<1 || MobMaxActive>2048) throw new InvalidOperationException("BC mob settings are missing or outside safe bounds.");
 }
 /// <summary>
 /// Both bounds are inclusive. NaN and infinities are rejected outright.
 /// </summary>
 static bool FiniteRange(double value,double min,double max)=>!double.IsNaN(value)&&!double.IsInfinity(value)&&value>=min&&value<=max;
 /// <summary>
 /// FromJson fills these. ToJson writes only MaxSettlements, SettlementPopulationCap and
 /// ResidentsPerExtraWorker, so the others are never sent on create.
 /// </summary>
 public double PreviousRadius{get;set;}public int WipeGeneration{get;set;}public int LastWipeRecords{get;set;}public int MaxSettlements{get;set;}public int SettlementPopulationCap{get;set;}public int ResidentsPerExtraWorker{get;set;}public int ClockWipeGeneration{get;set;}
}
/// <summary>
/// Every request addresses the record keyed 'DEFAULT', whatever the record's Code property holds.
/// </summary>
public sealed class BusinessCentralWorldSettingsStore : IDisposable { readonly BusinessCentralHttp http; public BusinessCentralWorldSettingsStore(BusinessCentralOptions options,HttpMessageHandler handler=null){http=new BusinessCentralHttp(options,handler,false);} string RecordPath=>http.WorldPath+"worldSettings('DEFAULT')";
 public async Task<WorldSettingsRecord> ReadAsync(CancellationToken ct){ using(var response=await http.SendAsync(HttpMethod.Get,RecordPath,null,ct).ConfigureAwait(false)) return FromJson(await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false)); }
 /// <summary>
 /// Only a 404 leads to creation. Any other status goes through ReadResponseAsync, and that result
 /// is returned with Created false. Creation posts ToJson(initial) to the collection and returns
 /// the server's copy with Created true.
 /// </summary>
 public async Task<(WorldSettingsRecord Record,bool Created)> LoadOrCreateAsync(WorldSettingsRecord initial,CancellationToken ct){ using(var response=await http.SendAsync(HttpMethod.Get,RecordPath,null,ct).ConfigureAwait(false)) if(response.StatusCode!=System.Net.HttpStatusCode.NotFound) return(FromJson(await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false)),false); using(var created=await http.SendAsync(HttpMethod.Post,http.WorldPath+"worldSettings",ToJson(initial),ct).ConfigureAwait(false)) return(FromJson(await BusinessCentralHttp.ReadResponseAsync(created).ConfigureAwait(false)),true); }
 /// <summary>
 /// The wipe action returns nothing that is used, so the record is read again. The result then
 /// shows what the server changed, such as WipeGeneration.
 /// </summary>
 public async Task<WorldSettingsRecord> WipeAsync(CancellationToken ct){ using(var response=await http.SendAsync(HttpMethod.Post,RecordPath+"/Microsoft.NAV.wipe",new JObject(),ct).ConfigureAwait(false)) await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false); using(var response=await http.SendAsync(HttpMethod.Get,RecordPath,null,ct).ConfigureAwait(false)) return FromJson(await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false)); }
 /// <summary>
 /// State must be 1 to 2048 characters, hours finite and not negative, and generation not negative.
 /// The generation is sent as expectedWipeGeneration, the wipe count the caller last saw.
 /// </summary>
 public async Task CheckpointClockAsync(string state,double elapsedHours,int generation,CancellationToken ct){ if(string.IsNullOrEmpty(state) || state.Length>2048 || double.IsNaN(elapsedHours) || double.IsInfinity(elapsedHours) || elapsedHours<0 || generation<0) throw new ArgumentException("Invalid world clock checkpoint.");using(var response=await http.SendAsync(HttpMethod.Post,RecordPath+"/Microsoft.NAV.checkpointClock",new JObject{["state"]=state,["elapsedHours"]=elapsedHours,["expectedWipeGeneration"]=generation},ct).ConfigureAwait(false)) await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false); }
 /// <summary>
 /// The seed is formatted with invariant culture so the key never picks up local digits. A 404
 /// gives null; a missing, negative or non-finite savedHours throws InvalidDataException.
 /// </summary>
 public async Task<double?> ReadLegacyClockHoursAsync(int worldSeed,CancellationToken ct){ string path=http.WorldPath+"agentWorldStates("+worldSeed.ToString(CultureInfo.InvariantCulture)+")"; using(var response=await http.SendAsync(HttpMethod.Get,path,null,ct).ConfigureAwait(false)){ if(response.StatusCode==System.Net.HttpStatusCode.NotFound)return null;JObject state=await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);double? hours=state.Value<double?>("savedHours");if(!hours.HasValue || double.IsNaN(hours.Value)||double.IsInfinity(hours.Value)||hours.Value<0)throw new InvalidDataException("Invalid legacy BC world time.");return hours;}}
 /// <summary>
 /// PreviousRadius, WipeGeneration, LastWipeRecords, ClockState and ClockWipeGeneration are not
 /// written.
 /// </summary>
 public static JObject ToJson(WorldSettingsRecord r)=>new JObject{["code"]=r.Code,["worldSeed"]=r.WorldSeed,["radius"]=r.Radius,["patchSegments"]=r.PatchSegments,["renderResolution"]=r.RenderResolution,["colliderResolution"]=r.ColliderResolution,["regionSize"]=r.RegionSize,["regionBlend"]=r.RegionBlend,["landBias"]=r.LandBias,["reliefScale"]=r.ReliefScale,["seaLevel"]=r.SeaLevel,["maxSettlements"]=r.MaxSettlements,["settlementPopulationCap"]=r.SettlementPopulationCap,["residentsPerExtraWorker"]=r.ResidentsPerExtraWorker,["wandererNpcCount"]=r.WandererNpcCount,["mobServiceEnabled"]=r.MobServiceEnabled,["mobPlayerActivationRadius"]=r.MobPlayerActivationRadius,["mobNpcActivationRadius"]=r.MobNpcActivationRadius,["mobSlotsPerCell"]=r.MobSlotsPerCell,["mobMaxActive"]=r.MobMaxActive};
 /// <summary>
 /// MobSettingsAvailable is true only when all six mob keys are present in the row. A row missing
 /// any of them later fails ValidateMobSettings instead of running on the zero values filled in
 /// here.
 /// </summary>
 public static WorldSettingsRecord FromJson(JObject row)=>new WorldSettingsRecord{Code=row.Value<string>("code")??WorldSettingsRecord.DefaultCode,WorldSeed=row.Value<int?>("worldSeed")??0,Radius=Number(row,"radius"),PatchSegments=row.Value<int?>("patchSegments")??0,RenderResolution=Number(row,"renderResolution"),ColliderResolution=Number(row,"colliderResolution"),RegionSize=Number(row,"regionSize"),RegionBlend=Number(row,"regionBlend"),LandBias=Number(row,"landBias"),ReliefScale=Number(row,"reliefScale"),SeaLevel=Number(row,"seaLevel"),PreviousRadius=Number(row,"previousRadius"),WipeGeneration=row.Value<int?>("wipeGeneration")??0,LastWipeRecords=row.Value<int?>("lastWipeRecords")??0,MaxSettlements=row.Value<int?>("maxSettlements")??0,SettlementPopulationCap=row.Value<int?>("settlementPopulationCap")??0,ResidentsPerExtraWorker=row.Value<int?>("residentsPerExtraWorker")??0,WandererNpcCount=row.Value<int?>("wandererNpcCount")??0,MobServiceEnabled=row.Value<bool?>("mobServiceEnabled")??false,MobPlayerActivationRadius=Number(row,"mobPlayerActivationRadius"),MobNpcActivationRadius=Number(row,"mobNpcActivationRadius"),MobSlotsPerCell=row.Value<int?>("mobSlotsPerCell")??0,MobMaxActive=row.Value<int?>("mobMaxActive")??0,MobSettingsAvailable=row["wandererNpcCount"]!=null&&row["mobServiceEnabled"]!=null&&row["mobPlayerActivationRadius"]!=null&&row["mobNpcActivationRadius"]!=null&&row["mobSlotsPerCell"]!=null&&row["mobMaxActive"]!=null,ClockState=row.Value<string>("clockState")??"",ClockWipeGeneration=row.Value<int?>("clockWipeGeneration")??0};
 /// <summary>
 /// A missing or null token gives 0. Strings are parsed with invariant culture, so "1.5" gives 1.5
 /// on any machine, and an unparseable string throws FormatException.
 /// </summary>
 static double Number(JObject row,string name){var t=row[name]; if(t==null||t.Type==JTokenType.Null)return 0;return t.Type==JTokenType.String?double.Parse(t.Value<string>(),NumberStyles.Float,CultureInfo.InvariantCulture):t.Value<double>();}
 public void Dispose()=>http.Dispose();
}
/// <summary>Thread-safe, bounded BC-only KPI pipeline with per-account service-side throttling.</summary>
public sealed class ClientKpiAuthority {
 /// <summary>
 /// One report per account per 20 seconds is accepted, and at most 200 reports wait for storage.
 /// </summary>
 public const double MinIntervalSeconds=20; public const int MaxQueued=200;
 readonly Action<string> info,warn;readonly Func<DateTime> now;
 /// <summary>
 /// Start and Stop replace cts, store and loop. The counters change only through Interlocked.
 /// </summary>
 CancellationTokenSource cts;IClientKpiStorage store;Task loop;long received,stored,dropped,failed;
 readonly System.Collections.Concurrent.ConcurrentQueue<ClientKpiReport> queue=new System.Collections.Concurrent.ConcurrentQueue<ClientKpiReport>();
 /// <summary>
 /// Keys compare case-insensitively, so "Bob" and "bob" share one throttle window.
 /// </summary>
 readonly System.Collections.Concurrent.ConcurrentDictionary<string,DateTime> lastAccepted=new System.Collections.Concurrent.ConcurrentDictionary<string,DateTime>(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Released once per enqueued report, so each wake-up of the loop matches one queued item.
 /// </summary>
 readonly SemaphoreSlim signal=new SemaphoreSlim(0);
 public ClientKpiAuthority(Action<string> info,Action<string> warn,Func<DateTime> now=null){this.info=info??throw new ArgumentNullException(nameof(info));this.warn=warn??throw new ArgumentNullException(nameof(warn));this.now=now??(()=>DateTime.UtcNow);}
 public long Received=>Interlocked.Read(ref received);public long Stored=>Interlocked.Read(ref stored);public long Dropped=>Interlocked.Read(ref dropped);public long Failed=>Interlocked.Read(ref failed);public bool Storing=>store!=null;
 /// <summary>
 /// Any earlier loop is stopped first. With null storage, reports are only logged. Otherwise the
 /// loop takes ownership of the storage and disposes it when it exits.
 /// </summary>
 public void Start(IClientKpiStorage storage){Stop();if(storage==null){info("[ClientKpi] Reports are logged only (no Business Central storage).");return;}store=storage;cts=new CancellationTokenSource();var token=cts.Token;loop=Task.Run(()=>StoreLoop(storage,token),token);}
 /// <summary>
 /// Returns the old loop's task so the caller can await its shutdown. Queued reports are left in
 /// the queue.
 /// </summary>
 public Task Stop(){cts?.Cancel();cts=null;store=null;var running=loop??Task.CompletedTask;loop=null;return running;}
 /// <summary>
 /// Account "a" accepted at t=0 is dropped at t=15 (15 &lt; 20) and accepted again at t=25.
 /// Throttled reports still count as received. The time is recorded before parsing. When storage is
 /// off, or the queue is full, the report is still returned and logged; a full queue also counts a
 /// drop.
 /// </summary>
 public ClientKpiReport Receive(string account,byte[] data){if(string.IsNullOrEmpty(account)||data==null||data.Length==0)return null;Interlocked.Increment(ref received);var currentTime=now();if(lastAccepted.TryGetValue(account,out var last)&&(currentTime-last).TotalSeconds<MinIntervalSeconds){Interlocked.Increment(ref dropped);return null;}lastAccepted[account]=currentTime;var report=ClientKpiReport.Parse(account,ClientKpiReport.Decode(data),currentTime);info(Format(report));if(store==null)return report;if(queue.Count>=MaxQueued){Interlocked.Increment(ref dropped);return report;}queue.Enqueue(report);signal.Release();return report;}
 /// <summary>
 /// Invariant culture keeps the log format fixed. p99 and uptime are added only when the report has
 /// them.
 /// </summary>
 public static string Format(ClientKpiReport report)=>string.Format(System.Globalization.CultureInfo.InvariantCulture,"[ClientKpi] player={0};fps={1:F1};frameAvg={2:F1}ms;p95={3:F1}ms;max={4:F0}ms;gcAlloc={5:F0}KB;managed={6:F0}MB;process={7:F0}MB;cpu={8} x{9};ram={10}MB;gpu={11};os={12};res={13};client={14}",report.PlayerName,report.FpsAvg,report.FrameAvgMs,report.FrameP95Ms,report.FrameMaxMs,report.GcAllocKbPerFrame,report.ManagedMemoryMb,report.ProcessMemoryMb,report.ProcessorType,report.ProcessorCount,report.SystemMemoryMb,report.GraphicsDevice,report.OperatingSystem,report.Resolution,report.ClientVersion)+(report.FrameP99Ms.HasValue?string.Format(System.Globalization.CultureInfo.InvariantCulture,";p99={0:F1}ms",report.FrameP99Ms.Value):"")+(report.ClientUptimeSeconds.HasValue?string.Format(System.Globalization.CultureInfo.InvariantCulture,";uptime={0:F0}s",report.ClientUptimeSeconds.Value):"");
 /// <summary>
 /// The loop peeks, stores, and only then dequeues, so a report stays queued if cancellation
 /// interrupts CreateAsync. A failed store drops that report and counts it as failed. Only the
 /// first failure in a run is logged, and recovery is logged once. There is a single consumer, so
 /// the item peeked is always the one dequeued.
 /// </summary>
 async Task StoreLoop(IClientKpiStorage storage,CancellationToken token){bool failing=false;using(storage){while(!token.IsCancellationRequested){try{await signal.WaitAsync(token).ConfigureAwait(false);}catch(OperationCanceledException){break;}if(!queue.TryPeek(out var report))continue;try{await storage.CreateAsync(report,token).ConfigureAwait(false);queue.TryDequeue(out _);Interlocked.Increment(ref stored);if(failing)info("[ClientKpi] Business Central storage works again.");failing=false;}catch(OperationCanceledException) when(token.IsCancellationRequested){break;}catch(Exception ex){Interlocked.Increment(ref failed);queue.TryDequeue(out _);if(!failing){var root=ex.GetBaseException();warn("[ClientKpi] Business Central storage failed ("+root.GetType().Name+": "+root.Message+"); report dropped.");}failing=true;}}}}
}
/// <summary>Custom blocks deliberately remain separate 1:1 placements.</summary>
public static class CraftedPlacement {
 public const int ItemsPerPlacement=1;
 /// <summary>
 /// The only asset mapped here is designer_campfire, to the Campfire item; lookups ignore case.
 /// </summary>
 static readonly Dictionary<string,string> itemByAsset=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){["designer_campfire"]="Campfire"};
 public static IReadOnlyDictionary<string,string> ItemByAsset=>itemByAsset;
 /// <summary>
 /// The name is trimmed and its folder and extension removed: "Props/Designer_Campfire.prefab"
 /// becomes "Designer_Campfire", which maps to "Campfire". itemKey is "" whenever false is
 /// returned.
 /// </summary>
 public static bool TryGetItem(string assetName,out string itemKey){itemKey="";if(string.IsNullOrWhiteSpace(assetName))return false;string key=Path.GetFileNameWithoutExtension(assetName.Trim());if(!itemByAsset.TryGetValue(key,out var item))return false;itemKey=item;return true;}
 /// <summary>
 /// The comparisons are exact. A scale of 0 counts as unscaled, like 1, and any nonzero placement
 /// height makes the transform non-ordinary.
 /// </summary>
 public static bool IsOrdinaryTransform(float scale,float placementHeight)=>(scale==0||scale==1)&&placementHeight==0;
}
}
