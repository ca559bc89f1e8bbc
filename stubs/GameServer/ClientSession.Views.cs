// Stand-in game server: the views the client waits for. Server performance (48) from the host's own
// measures (players and the world clock's rate for everyone; the GOAP host's tick and stage costs and
// this process's CPU and memory for ui.perf.server), the GOAP inspect view (45) of the 008 world's
// residents and buildings for ui.goap, and the player's name and position for the globe markers and the
// AgentWorld.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using forever.Networking.NetworkPacket;

namespace GameServer
{
    sealed partial class ClientSession
    {
        internal string DisplayName => displayName;
        /// <summary>Null until the player has spawned.</summary>
        internal Vec3? Position => movement == null ? null : Here;

        /// <summary>The status goes to everyone, the details only with ui.perf.server.</summary>
        internal void SendPerf(string status, string details)
            => Send(PacketType.SERVER_PERF_RESPONSE, Encoding.UTF8.GetBytes(server.Permissions.Has(account, ForeverPermissions.ServerPerfUi) ? status + details : status));

        internal void SendInspect(byte[] inspect)
        {
            if (server.Permissions.Has(account, ForeverPermissions.GoapUi)) Send(PacketType.GOAP_INSPECT, inspect);
        }

        /// <summary>Every resident and building of a world view, with its settlement's name.</summary>
        internal static byte[] Inspect(AgentWorldView view)
        {
            var names = view.Settlements.ToDictionary(s => s.Id, s => s.Name);
            string Settlement(Guid id) => names.TryGetValue(id, out var name) ? name : "";
            var packet = new GoapInspectPacket();
            foreach (var r in view.Residents)
                packet.Residents.Add(new ResidentInspect
                {
                    Id = r.Id, Name = r.Name, Settlement = Settlement(r.SettlementId), JobId = r.JobId, Activity = r.Activity, Goal = r.Goal, Task = r.Task,
                    StepProgress = r.StepProgress, Hunger = r.Hunger, Energy = r.Energy, Carry = r.Carry, Sleeping = r.Sleeping, IsChild = r.IsChild,
                    HasHome = r.HasHome, HasPartner = r.HasPartner, PartnerId = r.PartnerId, PartnerName = r.PartnerName, AgeDays = r.AgeDays, EquivalentAgeYears = r.EquivalentAgeYears,
                });
            foreach (var b in view.Buildings)
                packet.Buildings.Add(new BuildingInspect { Id = b.Id, WorksiteId = b.WorksiteId, Settlement = Settlement(b.SettlementId), Progress = b.Progress, Completed = b.Completed, Detail = b.Detail });
            return packet.Serialize();
        }

        /// <summary>
        /// The server's measures between two samples: the world clock's rate against its normal rate, the GOAP
        /// host's stage costs per tick (from its dashboard counters) and this process's CPU share and memory.
        /// </summary>
        internal sealed class PerfMeter
        {
            static readonly string[] Stages = { "inbox", "world", "partition", "facts", "save", "view" };
            readonly Server server;
            readonly Process process = Process.GetCurrentProcess();
            double seconds, hours;
            TimeSpan cpu;
            Dictionary<string, double> host;

            public PerfMeter(Server server)
            {
                this.server = server;
                lock (server.Clock) hours = server.Clock.ElapsedHours;
                cpu = process.TotalProcessorTime;
            }

            /// <summary>The status lines (players, simSpeed) and the privileged ones (tickMs, ms.&lt;stage&gt;, processes).</summary>
            public (string Status, string Details) Sample(double now)
            {
                double clock, rate, elapsed = now - seconds;
                lock (server.Clock) { clock = server.Clock.ElapsedHours; rate = server.Clock.HoursPerSecond; }
                process.Refresh();
                var used = process.TotalProcessorTime;
                var status = new StringBuilder()
                    .Append("players=").Append(server.Sessions().Count(s => s.Authenticated)).Append('\n')
                    .Append("simSpeed=").Append(Number((clock - hours) / elapsed / rate)).Append('\n');
                var details = new StringBuilder();
                var metrics = server.Host.LatestDashboard?.HostMetrics;
                if (metrics != null)
                {
                    details.Append("tickMs=").Append(Number(metrics["tick_ms"])).Append('\n');
                    double ticks = metrics["ticks"] - (host?["ticks"] ?? 0);
                    foreach (var stage in Stages)
                    {
                        string key = "stage_" + stage + "_ms";
                        details.Append("ms.").Append(stage).Append('=').Append(Number(ticks > 0 ? (metrics[key] - (host?[key] ?? 0)) / ticks : 0)).Append('\n');
                    }
                    host = metrics;
                }
                details.Append("processes=").Append(process.ProcessName).Append(',').Append(Number(100 * (used - cpu).TotalSeconds / elapsed / Environment.ProcessorCount))
                    .Append(',').Append(Number(process.WorkingSet64 / 1048576.0)).Append(',').Append(process.Threads.Count).Append('\n');
                seconds = now; hours = clock; cpu = used;
                return (status.ToString(), details.ToString());
            }

            static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
