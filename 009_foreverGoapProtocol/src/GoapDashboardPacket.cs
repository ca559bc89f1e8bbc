/*
 * Converts a dashboard snapshot of host metrics, connected services, settlements and agents to and
 * from a compact binary form. Serialize writes a version byte of 1, the mode and time fields and
 * the host metrics, then three lists, each preceded by its count. Deserialize reads the same
 * fields in the same order and rejects any other version byte. The two methods share no state, so
 * the field order is the only contract between them, and a change to one must be mirrored in the
 * other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
namespace forever.Goap.Protocol {
  public sealed class ServiceStatus{public string ServiceId="", Roles=""; public bool Connected; public int Units; public double LastSeenSeconds; public Dictionary<string,double> Metrics=new Dictionary<string,double>();}
  public sealed class SettlementStatus{public string Name="", StrategyId="", Owner=""; public int Residents, Buildings, UnderConstruction; public string Stock="", Goal="", Needs="";}
  public sealed class AgentStatus{public string Name="", Settlement="", JobId="", Activity="", Goal=""; public float Hunger, Energy; public string Carry="", Owner="";}
  public sealed class GoapDashboardPacket{
    public string Mode=""; public double ElapsedHours,TimeScale;
    public Dictionary<string,double> HostMetrics=new Dictionary<string,double>();
    public List<ServiceStatus> Services=new List<ServiceStatus>();
    public List<SettlementStatus> Settlements=new List<SettlementStatus>();
    public List<AgentStatus> Agents=new List<AgentStatus>();
    /// <summary>
    /// BinaryWriter writes each string as a length prefix followed by UTF-8 bytes and throws on
    /// null, so a null in any string field makes Serialize fail.
    /// </summary>
    public byte[] Serialize(){using var ms=new MemoryStream();using var w=new BinaryWriter(ms,Encoding.UTF8,true);
      w.Write((byte)1);w.Write(Mode);w.Write(ElapsedHours);w.Write(TimeScale);WriteMetrics(w,HostMetrics);
      w.Write(Services.Count);foreach(var s in Services){w.Write(s.ServiceId);w.Write(s.Roles);w.Write(s.Connected);w.Write(s.Units);w.Write(s.LastSeenSeconds);WriteMetrics(w,s.Metrics);} 
      w.Write(Settlements.Count);foreach(var s in Settlements){w.Write(s.Name);w.Write(s.StrategyId);w.Write(s.Owner);w.Write(s.Residents);w.Write(s.Buildings);w.Write(s.UnderConstruction);w.Write(s.Stock);w.Write(s.Goal);w.Write(s.Needs);} 
      // Hunger and Energy are floats and go out as four bytes each, unlike the eight-byte doubles
      // used for times and metrics.
      w.Write(Agents.Count);foreach(var s in Agents){w.Write(s.Name);w.Write(s.Settlement);w.Write(s.JobId);w.Write(s.Activity);w.Write(s.Goal);w.Write(s.Hunger);w.Write(s.Energy);w.Write(s.Carry);w.Write(s.Owner);} return ms.ToArray();}
    public static GoapDashboardPacket Deserialize(byte[] data){using var ms=new MemoryStream(data,false);using var r=new BinaryReader(ms,Encoding.UTF8);
      var v=r.ReadByte();if(v!=1)throw new InvalidDataException($"Unsupported dashboard version {v}.");var p=new GoapDashboardPacket{Mode=r.ReadString(),ElapsedHours=r.ReadDouble(),TimeScale=r.ReadDouble()};
      p.HostMetrics=ReadMetrics(r);
      // Each count is read once and the loop counts down to zero, so entries are still read and
      // added in the order they were written.
      for(int i=AgentProtocol.ReadCount(r);i-->0;){var s=new ServiceStatus{ServiceId=r.ReadString(),Roles=r.ReadString(),Connected=r.ReadBoolean(),Units=r.ReadInt32(),LastSeenSeconds=r.ReadDouble()};s.Metrics=ReadMetrics(r);p.Services.Add(s);}
      for(int i=AgentProtocol.ReadCount(r);i-->0;)p.Settlements.Add(new SettlementStatus{Name=r.ReadString(),StrategyId=r.ReadString(),Owner=r.ReadString(),Residents=r.ReadInt32(),Buildings=r.ReadInt32(),UnderConstruction=r.ReadInt32(),Stock=r.ReadString(),Goal=r.ReadString(),Needs=r.ReadString()});
      for(int i=AgentProtocol.ReadCount(r);i-->0;)p.Agents.Add(new AgentStatus{Name=r.ReadString(),Settlement=r.ReadString(),JobId=r.ReadString(),Activity=r.ReadString(),Goal=r.ReadString(),Hunger=r.ReadSingle(),Energy=r.ReadSingle(),Carry=r.ReadString(),Owner=r.ReadString()});
      return p;}
    /// <summary>
    /// A metric block is the entry count followed by each name and its double value.
    /// </summary>
    static void WriteMetrics(BinaryWriter w,Dictionary<string,double> values){w.Write(values.Count);foreach(var pair in values){w.Write(pair.Key);w.Write(pair.Value);}}
    /// <summary>
    /// Keys are assigned through the indexer, so a payload that repeats a key keeps the later value
    /// instead of throwing.
    /// </summary>
    static Dictionary<string,double> ReadMetrics(BinaryReader r){int count=AgentProtocol.ReadCount(r);var values=new Dictionary<string,double>();for(int i=0;i<count;i++)values[r.ReadString()]=r.ReadDouble();return values;}
  }
}
