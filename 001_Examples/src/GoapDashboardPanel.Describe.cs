using System.Linq;
using System.Text;
using forever.Goap.Protocol;

public partial class GoapDashboardPanel
{
    /// <summary>
    /// Header (mode, world hours, time scale), the HostKeys present in the host metrics in their
    /// order, then one line per service, settlement and agent.
    /// </summary>
    public static string Describe(GoapDashboardPacket d)
    {
        var b = new StringBuilder();
        b.Append("Mode ").Append(d.Mode).Append(" | h ").Append(F(d.ElapsedHours)).Append(" | x").Append(F(d.TimeScale)).AppendLine();
        foreach (var key in HostKeys)
            if (d.HostMetrics.TryGetValue(key, out var value)) b.Append(key).Append(": ").Append(F(value)).AppendLine();
        if (d.Services.Count > 0) b.AppendLine().AppendLine("Services");
        foreach (var s in d.Services)
            b.Append("  ").Append(s.ServiceId).Append(" [").Append(s.Roles).Append("] ").Append(s.Connected ? "online" : "offline")
             .Append(" units ").Append(s.Units).Append(" seen ").Append(F(s.LastSeenSeconds)).Append("s")
             .Append(string.Concat(s.Metrics.OrderBy(m => m.Key, System.StringComparer.Ordinal).Select(m => " " + m.Key + "=" + F(m.Value)))).AppendLine();
        if (d.Settlements.Count > 0) b.AppendLine().AppendLine("Settlements");
        foreach (var s in d.Settlements)
            b.Append("  ").Append(s.Name).Append(" (").Append(s.StrategyId).Append(", ").Append(s.Owner).Append(") residents ").Append(s.Residents)
             .Append(" buildings ").Append(s.Buildings).Append(" building ").Append(s.UnderConstruction).Append(" goal ").Append(s.Goal)
             .Append(" stock ").Append(s.Stock).Append(" needs ").Append(s.Needs).AppendLine();
        if (d.Agents.Count > 0) b.AppendLine().AppendLine("Agents");
        foreach (var a in d.Agents)
            b.Append("  ").Append(a.Name).Append(" @").Append(a.Settlement).Append(" job ").Append(a.JobId).Append(" ").Append(a.Activity)
             .Append(" goal ").Append(a.Goal).Append(" hunger ").Append(F(a.Hunger)).Append(" energy ").Append(F(a.Energy))
             .Append(" carry ").Append(a.Carry).AppendLine();
        return b.ToString().TrimEnd();
    }
}
