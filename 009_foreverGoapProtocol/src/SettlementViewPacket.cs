/*
 * Converts a settlement view of settlements, buildings and blueprint options, plus optional
 * orientation, building rights and module catalog data, to and from a binary payload, with
 * validation on both sides. Serialize writes version 4, or version 5 when any building has a
 * non-zero pitch or roll, then three counted lists, the orientation block for version 5, and up to
 * three tagged suffix sections in the order 1, 2, 3. Deserialize reads the same layout, applies
 * the same catalog and angle rules, and throws InvalidDataException on any violation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace forever.Goap.Protocol {
  public sealed class SettlementViewPacket {
    public List<SettlementView> Settlements=new List<SettlementView>();
    public List<BuildingView> Buildings=new List<BuildingView>();
    public List<BlueprintOption> Blueprints=new List<BlueprintOption>();
    public bool BuildingRightsActive;
    public string ModuleCatalogId="";
    public string ModuleCatalogHash="";
    public List<ModuleCatalogView> ModuleCatalogs=new List<ModuleCatalogView>();
    const int MaxCatalogText=128;
    public byte[] Serialize(){
      var oriented=new List<BuildingView>();
      foreach(var b in Buildings){
        // Every angle is validated, even when no orientation block will be written; only buildings
        // with a non-zero pitch or roll go into that block.
        if(!ValidAngle(b.Pitch)||!ValidAngle(b.Roll)) throw new InvalidDataException("Invalid building orientation.");
        if(b.Pitch!=0||b.Roll!=0) oriented.Add(b);
      }
      // Called only for its checks: orientation entries refer to buildings by id, so ids must be
      // non-empty and unique before any are written.
      if(oriented.Count>0) IndexBuildings(Buildings);
      using var ms=new MemoryStream();using var w=new BinaryWriter(ms,Encoding.UTF8,true);
      w.Write((byte)(oriented.Count==0?4:5));w.Write(Settlements.Count);
      foreach(var s in Settlements){AgentProtocol.WriteGuid(w,s.Id);w.Write(s.Name);w.Write(s.StrategyId);AgentProtocol.WriteVec(w,s.Center);w.Write(s.ColorRgba);w.Write(s.Residents);w.Write(s.TerritoryRadius);w.Write(s.TerritoryStrength);}
      w.Write(Buildings.Count);foreach(var b in Buildings){AgentProtocol.WriteGuid(w,b.Id);AgentProtocol.WriteGuid(w,b.SettlementId);w.Write(b.WorksiteId);AgentProtocol.WriteVec(w,b.Position);AgentProtocol.WriteVec(w,b.Up);w.Write(b.Yaw);AgentProtocol.WriteVec(w,b.Size);w.Write(b.ColorRgba);w.Write(b.Progress);w.Write(b.Completed);w.Write(b.OwnerPlayer);}
      w.Write(Blueprints.Count);foreach(var x in Blueprints){w.Write(x.WorksiteId);AgentProtocol.WriteVec(w,x.Size);w.Write(x.Costs);w.Write(x.Tools);w.Write(x.Recipes);}
      // Version 5 only: a count, then the id, pitch and roll of each oriented building.
      if(oriented.Count>0){
        w.Write(oriented.Count);
        foreach(var b in oriented){AgentProtocol.WriteGuid(w,b.Id);w.Write(b.Pitch);w.Write(b.Roll);}
      }
      // Suffix 1 is a tag byte, a flags byte written as true, then the buildings whose BuildingId
      // and OwnerId are both non-empty. When rights are off the section is omitted and the reader
      // leaves BuildingRightsActive false.
      if(BuildingRightsActive){
        w.Write((byte)1);w.Write(true);
        var owned=Buildings.Where(b=>b.BuildingId!=Guid.Empty&&b.OwnerId!=Guid.Empty).ToList();
        w.Write(owned.Count);
        foreach(var b in owned){AgentProtocol.WriteGuid(w,b.Id);AgentProtocol.WriteGuid(w,b.BuildingId);AgentProtocol.WriteGuid(w,b.OwnerId);}
      }
      // Suffix 2 is written when a packet-level catalog is set or any building names a catalog. A
      // packet-level pair with an empty id fails ValidCatalog, so a hash on its own throws.
      var needsModuleCatalog=Buildings.Where(b=>!string.IsNullOrEmpty(b.CatalogId)||!string.IsNullOrEmpty(b.CatalogHash)).ToList();
      if(!(string.IsNullOrEmpty(ModuleCatalogId)&&string.IsNullOrEmpty(ModuleCatalogHash))||needsModuleCatalog.Count>0){
        if((!string.IsNullOrEmpty(ModuleCatalogId)||!string.IsNullOrEmpty(ModuleCatalogHash))&&!ValidCatalog(ModuleCatalogId,ModuleCatalogHash)) throw new InvalidDataException("Invalid module catalog.");
        if(needsModuleCatalog.Count>0) IndexBuildings(Buildings);
        w.Write((byte)2);w.Write(ModuleCatalogId??"");w.Write(ModuleCatalogHash??"");w.Write(needsModuleCatalog.Count);
        foreach(var b in needsModuleCatalog){
          if(!ValidCatalog(b.CatalogId,b.CatalogHash)) throw new InvalidDataException("Invalid site module catalog.");
          AgentProtocol.WriteGuid(w,b.Id);w.Write(b.CatalogId);w.Write(b.CatalogHash);
        }
      }
      // Suffix 3 is allowed only when each catalog view's id and hash match a pair named by some
      // building or by the packet itself.
      if(ModuleCatalogs.Count>0){
        var bound=new HashSet<string>(Buildings.Select(b=>b.CatalogId+"|"+b.CatalogHash),StringComparer.Ordinal);
        bound.Add(ModuleCatalogId+"|"+ModuleCatalogHash);
        if(ModuleCatalogs.Any(c=>!bound.Contains(c.Id+"|"+c.Hash))) throw new InvalidDataException("Unbound module catalog metadata.");
        w.Write((byte)3);ModuleCatalogView.WriteAll(w,ModuleCatalogs);
      }
      return ms.ToArray();
    }
    public static SettlementViewPacket Deserialize(byte[] data){
      using var ms=new MemoryStream(data,false);using var r=new BinaryReader(ms,Encoding.UTF8);
      var version=r.ReadByte();
      if(version!=4&&version!=5) throw new InvalidDataException($"Unsupported settlement view version {version}.");
      var p=new SettlementViewPacket();
      for(int i=AgentProtocol.ReadCount(r);i-->0;)p.Settlements.Add(new SettlementView{Id=AgentProtocol.ReadGuid(r),Name=r.ReadString(),StrategyId=r.ReadString(),Center=AgentProtocol.ReadVec(r),ColorRgba=r.ReadUInt32(),Residents=r.ReadInt32(),TerritoryRadius=r.ReadSingle(),TerritoryStrength=r.ReadSingle()});
      for(int i=AgentProtocol.ReadCount(r);i-->0;)p.Buildings.Add(new BuildingView{Id=AgentProtocol.ReadGuid(r),SettlementId=AgentProtocol.ReadGuid(r),WorksiteId=r.ReadString(),Position=AgentProtocol.ReadVec(r),Up=AgentProtocol.ReadVec(r),Yaw=r.ReadSingle(),Size=AgentProtocol.ReadVec(r),ColorRgba=r.ReadUInt32(),Progress=r.ReadSingle(),Completed=r.ReadBoolean(),OwnerPlayer=r.ReadString()});
      for(int i=AgentProtocol.ReadCount(r);i-->0;)p.Blueprints.Add(new BlueprintOption{WorksiteId=r.ReadString(),Size=AgentProtocol.ReadVec(r),Costs=r.ReadString(),Tools=r.ReadString(),Recipes=r.ReadString()});
      // The orientation block must list between one and all buildings. Each must exist, appear
      // once, and have in-range angles that are not both zero, matching what Serialize writes.
      if(version==5){
        var byId=IndexBuildings(p.Buildings);
        var seen=new HashSet<Guid>();
        int count=AgentProtocol.ReadCount(r);
        if(count==0||count>p.Buildings.Count) throw new InvalidDataException("Invalid building orientation count.");
        for(int i=0;i<count;i++){
          var id=AgentProtocol.ReadGuid(r);float pitch=r.ReadSingle(),roll=r.ReadSingle();
          if(!byId.TryGetValue(id,out var building)||!seen.Add(id)||!ValidAngle(pitch)||!ValidAngle(roll)||(pitch==0&&roll==0)) throw new InvalidDataException("Invalid building orientation.");
          building.Pitch=pitch;building.Roll=roll;
        }
      }
      // An optional tag follows, and -1 means the data has ended. Each branch below reads its
      // section and then the next tag, so sections are accepted only in ascending order. Data with
      // tag 2 followed by tag 1 leaves k at 1 after section 2 and is rejected at the end.
      int k=ms.Position<ms.Length?r.ReadByte():-1;
      if(k==1){
        // The flags byte must be 0 or 1, and the section is rejected unless it is 1, matching
        // Serialize, which writes it only when rights are active.
        byte flags=r.ReadByte();if(flags>1) throw new InvalidDataException("Invalid building view suffix.");
        p.BuildingRightsActive=flags!=0;
        var sites=new Dictionary<Guid,BuildingView>();
        foreach(var site in p.Buildings){if(sites.ContainsKey(site.Id)) throw new InvalidDataException("Duplicate site in building view.");sites.Add(site.Id,site);}
        var seen=new HashSet<Guid>();
        int count=AgentProtocol.ReadCount(r);
        if(!p.BuildingRightsActive||count>p.Buildings.Count) throw new InvalidDataException("Invalid building view suffix.");
        for(int i=0;i<count;i++){
          var id=AgentProtocol.ReadGuid(r);var buildingId=AgentProtocol.ReadGuid(r);var ownerId=AgentProtocol.ReadGuid(r);
          // Each mapping needs non-empty ids, a building id that differs from the site id, an
          // existing site, and no repeated site.
          if(id==Guid.Empty||buildingId==Guid.Empty||id==buildingId||ownerId==Guid.Empty||!sites.TryGetValue(id,out var site)||!seen.Add(id)) throw new InvalidDataException("Invalid building view mapping.");
          site.BuildingId=buildingId;site.OwnerId=ownerId;
        }
        k=ms.Position<ms.Length?r.ReadByte():-1;
      }
      if(k==2){
        string id=r.ReadString(),hash=r.ReadString();
        if((id.Length!=0||hash.Length!=0)&&!ValidCatalog(id,hash)) throw new InvalidDataException("Invalid module catalog.");
        p.ModuleCatalogId=id;p.ModuleCatalogHash=hash;
        int count=AgentProtocol.ReadCount(r);
        // A section with no per-building entries must at least carry a packet-level id.
        if(count>p.Buildings.Count||(count==0&&id.Length==0)) throw new InvalidDataException("Invalid module catalog suffix.");
        var byId=count>0?IndexBuildings(p.Buildings):new Dictionary<Guid,BuildingView>();var seen=new HashSet<Guid>();
        for(int i=0;i<count;i++){
          var bid=AgentProtocol.ReadGuid(r);string catalogId=r.ReadString();string catalogHash=r.ReadString();
          if(!byId.TryGetValue(bid,out var b)||!seen.Add(bid)||!ValidCatalog(catalogId,catalogHash)) throw new InvalidDataException("Invalid site module catalog.");
          b.CatalogId=catalogId;b.CatalogHash=catalogHash;
        }
        k=ms.Position<ms.Length?r.ReadByte():-1;
      }
      if(k==3){
        p.ModuleCatalogs=ModuleCatalogView.ReadAll(r);
        // Catalog views are checked after the suffix 2 data is applied, using the same id|hash
        // pairing as Serialize.
        var bound=new HashSet<string>(p.Buildings.Select(b=>b.CatalogId+"|"+b.CatalogHash),StringComparer.Ordinal);
        bound.Add(p.ModuleCatalogId+"|"+p.ModuleCatalogHash);
        if(p.ModuleCatalogs.Any(c=>!bound.Contains(c.Id+"|"+c.Hash))) throw new InvalidDataException("Unbound module catalog metadata.");
        k=ms.Position<ms.Length?r.ReadByte():-1;
      }
      // Any tag left over, whether unknown or out of order, rejects the payload.
      if(k!=-1) throw new InvalidDataException("Unsupported building view suffix.");
      return p;
    }
    /// <summary>
    /// Example: an id of "core" with a 64-character lowercase hex hash passes. Uppercase hex, a
    /// 63-character hash, or an id with leading or trailing spaces fails.
    /// </summary>
    static bool ValidCatalog(string id,string hash)=>!string.IsNullOrWhiteSpace(id)&&id.Length<=MaxCatalogText&&id.Trim()==id&&hash!=null&&hash.Length==64&&hash.All(c=>(c>='0'&&c<='9')||(c>='a'&&c<='f'));
    /// <summary>
    /// Rejects NaN and infinities; -180 and 180 are accepted, 180.5 is not.
    /// </summary>
    static bool ValidAngle(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value)&&value>=-180&&value<=180;
    /// <summary>
    /// Builds an id lookup and throws if any building has an empty or repeated id, even for callers
    /// that only need the check.
    /// </summary>
    static Dictionary<Guid,BuildingView> IndexBuildings(List<BuildingView> buildings){
      var byId=new Dictionary<Guid,BuildingView>();
      foreach(var site in buildings){
        if(site.Id==Guid.Empty||byId.ContainsKey(site.Id)) throw new InvalidDataException("Invalid building orientation site.");
        byId.Add(site.Id,site);
      }
      return byId;
    }
  }
}
