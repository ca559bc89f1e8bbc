/*
 * Carries detailed inspection data for residents and buildings and converts it to and from a
 * binary payload. Serialize always writes version 2. Deserialize accepts versions 1 and 2 and
 * reads the partner and age fields only for version 2. Building detail text is a separate small
 * format that BuildingDetailKeys.TryParse splits into a kind and key-value entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
namespace forever.Goap.Protocol {
  public sealed class ResidentInspect{
    public Guid Id; public string Name="", Settlement="", JobId="", Activity="", Goal="", Task=""; public float StepProgress=-1, Hunger, Energy; public string Carry="";
    /// <summary>
    /// AgeDays and EquivalentAgeYears default to -1 rather than zero; a version 1 payload leaves
    /// them at -1, with PartnerId empty and PartnerName "".
    /// </summary>
    public bool Sleeping, IsChild, HasHome, HasPartner; public Guid PartnerId; public string PartnerName=""; public float AgeDays=-1, EquivalentAgeYears=-1;
  }
  public static class BuildingDetailKeys { public const string Construction="construction", Residents="residents", Storage="storage";
    /// <summary>
    /// Splits text of the form kind:key=value;key=value at its first colon. It returns false, with
    /// an empty kind and no entries, when the text is empty, has no colon, or starts with one.
    /// Example: "storage:wood=3;stone=1" gives kind "storage" and entries (wood, 3) and (stone, 1).
    /// The kind is not checked against the constants.
    /// </summary>
    public static bool TryParse(string detail,out string kind,out List<KeyValuePair<string,string>> entries){ kind=""; entries=new(); if(string.IsNullOrEmpty(detail)) return false; int c=detail.IndexOf(':'); if(c<=0) return false; kind=detail.Substring(0,c);
      // Empty items between semicolons are dropped. Each item splits at its first equals sign, so
      // "a=b=c" gives key a and value b=c, and an item with no equals sign gets an empty key and
      // the whole item as its value.
      foreach(var item in detail.Substring(c+1).Split(new[]{';'},StringSplitOptions.RemoveEmptyEntries)){ int e=item.IndexOf('='); entries.Add(e<0?new("",item):new(item.Substring(0,e),item.Substring(e+1))); } return true; } }
  public sealed class BuildingInspect{ public Guid Id; public float Progress; public bool Completed; public string WorksiteId="", Settlement="", Detail=""; }
  public sealed class GoapInspectPacket{
    public List<ResidentInspect> Residents=new(); public List<BuildingInspect> Buildings=new();
    public byte[] Serialize(){using var ms=new MemoryStream();using var w=new BinaryWriter(ms,Encoding.UTF8,true);w.Write((byte)2);
      // The four flags are packed into one byte as bits 1, 2, 4 and 8, so a sleeping child with a
      // home is written as 7.
      w.Write(Residents.Count);foreach(var r in Residents){AgentProtocol.WriteGuid(w,r.Id);w.Write(r.Name);w.Write(r.Settlement);w.Write(r.JobId);w.Write(r.Activity);w.Write(r.Goal);w.Write(r.Task);w.Write(r.StepProgress);w.Write(r.Hunger);w.Write(r.Energy);w.Write(r.Carry);w.Write((byte)((r.Sleeping?1:0)|(r.IsChild?2:0)|(r.HasHome?4:0)|(r.HasPartner?8:0)));AgentProtocol.WriteGuid(w,r.PartnerId);w.Write(r.PartnerName);w.Write(r.AgeDays);w.Write(r.EquivalentAgeYears);} 
      w.Write(Buildings.Count);foreach(var b in Buildings){AgentProtocol.WriteGuid(w,b.Id);w.Write(b.WorksiteId);w.Write(b.Settlement);w.Write(b.Progress);w.Write(b.Completed);w.Write(b.Detail);} return ms.ToArray();}
    public static GoapInspectPacket Deserialize(byte[] data){using var ms=new MemoryStream(data,false);using var r=new BinaryReader(ms,Encoding.UTF8);var v=r.ReadByte();if(v is not 1 and not 2)throw new InvalidDataException($"Unsupported inspect version {v}.");var p=new GoapInspectPacket();
      // The flag byte is unpacked with the same bit values Serialize uses, and the partner and age
      // fields are read only when the version is 2.
      for(int i=AgentProtocol.ReadCount(r);i-->0;){var x=new ResidentInspect{Id=AgentProtocol.ReadGuid(r),Name=r.ReadString(),Settlement=r.ReadString(),JobId=r.ReadString(),Activity=r.ReadString(),Goal=r.ReadString(),Task=r.ReadString(),StepProgress=r.ReadSingle(),Hunger=r.ReadSingle(),Energy=r.ReadSingle(),Carry=r.ReadString()};var flags=r.ReadByte();x.Sleeping=(flags&1)!=0;x.IsChild=(flags&2)!=0;x.HasHome=(flags&4)!=0;x.HasPartner=(flags&8)!=0;if(v>=2){x.PartnerId=AgentProtocol.ReadGuid(r);x.PartnerName=r.ReadString();x.AgeDays=r.ReadSingle();x.EquivalentAgeYears=r.ReadSingle();}p.Residents.Add(x);}
      for(int i=AgentProtocol.ReadCount(r);i-->0;)p.Buildings.Add(new BuildingInspect{Id=AgentProtocol.ReadGuid(r),WorksiteId=r.ReadString(),Settlement=r.ReadString(),Progress=r.ReadSingle(),Completed=r.ReadBoolean(),Detail=r.ReadString()}); return p;}
  }
}
