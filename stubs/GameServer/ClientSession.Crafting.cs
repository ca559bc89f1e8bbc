// Stand-in game server: player crafting (64 list/start/cancel, 60 job status) planned by the 008 AgentWorld
// and settled in the Business Central inventory, and building-rights requests (73, acks on 77) handed to the
// world's player build sites. The host's part: the craft job's timer and the backpack counts.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;

namespace GameServer
{
    sealed partial class ClientSession
    {
        /// <summary>How far from a site the player may craft there (the client's build reach).</summary>
        const double CraftReach = 12;
        static readonly ConcurrentDictionary<Guid, byte[]> buildingResults = new();
        readonly object craftLock = new();
        PlayerCraftPlan job;
        PlayerCraftPhase jobPhase = PlayerCraftPhase.Idle;
        DateTime jobStarted;
        CancellationTokenSource jobCancel;

        Vec3 Here => movement == null ? default : new Vec3 { X = movement.Position.X, Y = movement.Position.Y, Z = movement.Position.Z };

        /// <summary>Counts per item key: the backpack's, and with the hands for tools; null when the inventory cannot be read.</summary>
        async Task<(Dictionary<string, int> Pack, Dictionary<string, int> Held)> CountsAsync()
        {
            try
            {
                var snapshot = await server.Resources.ReadEquipmentAsync(character, Guid.Empty, CancellationToken.None).ConfigureAwait(false);
                Dictionary<string, int> Sum(IEnumerable<InventoryRow> rows) => rows.GroupBy(r => r.ItemKey, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Sum(r => r.Quantity), StringComparer.OrdinalIgnoreCase);
                return (Sum(snapshot.In(character)), Sum(snapshot.In(character).Concat(snapshot.HandContainers.Values.SelectMany(snapshot.In))));
            }
            catch (Exception e) when (e is HttpRequestException or BusinessCentralApiException or InvalidDataException or ArgumentException)
            {
                server.Log($"[UGS] session {SessionId}: inventory read failed: {e.Message}");
                return (null, null);
            }
        }

        static int Count(Dictionary<string, int> counts, string key) => counts == null ? -1 : counts.TryGetValue(key, out var n) ? n : 0;

        /// <summary>The answer goes out on the request's own kind (64 from the crafting panel, 60 from older senders).</summary>
        async Task CraftAsync(PacketType kind, PlayerCraftRequest request)
        {
            // Starts may also come as v2 intents (56), bound to the definitions' hash.
            var answer = new PlayerCraftCatalog { Action = request.Action, Context = request.Context, SiteId = request.SiteId, Reason = "ok", CraftV2Available = true, DefinitionHash = server.DefinitionHash };
            bool inventory = request.Context == PlayerCraftContext.Inventory;
            var (pack, held) = await CountsAsync().ConfigureAwait(false);
            answer.InventoryKnown = pack != null;
            if (request.Action == PlayerCraftAction.List)
            {
                var here = Here;
                var (worksite, recipes) = await server.OnWorld(w =>
                {
                    if (inventory) return ("", w.CaptureInventoryCrafting().Recipes());
                    var site = w.PlayerCraftSitesNear(Owner, here, CraftReach, true).FirstOrDefault(s => s.SiteId == request.SiteId);
                    return (site.WorksiteId, site.Recipes);
                }).ConfigureAwait(false);
                answer.WorksiteId = worksite ?? "";
                if (recipes == null) answer.Reason = "no_site";
                else if (recipes.Count == 0) answer.Reason = "no_recipes";
                else answer.Recipes = recipes.Select(r => new PlayerCraftRecipeView
                {
                    Id = r.Id, SecondsPerCycle = r.Seconds,
                    Inputs = r.Inputs.Select(i => new PlayerCraftItem { Key = i.Key, Amount = i.Value, Owned = Count(pack, i.Key) }).ToList(),
                    Outputs = r.Outputs.Select(o => new PlayerCraftItem { Key = o.Key, Amount = o.Value, Owned = Count(pack, o.Key) }).ToList(),
                    Tools = r.Tools.Select((t, i) => new PlayerCraftItem
                    {
                        Key = t, Amount = 1,
                        Owned = held == null ? -1 : (i < r.ToolOptions.Count && r.ToolOptions[i].Length > 0 ? r.ToolOptions[i] : new[] { t }).Max(k => Count(held, k)),
                    }).ToList(),
                }).ToList();
            }
            else if (request.Action == PlayerCraftAction.Cancel)
            {
                lock (craftLock)
                {
                    if (jobPhase != PlayerCraftPhase.Crafting) answer.Reason = "unavailable";
                    else { jobCancel.Cancel(); jobPhase = PlayerCraftPhase.Cancelled; }
                }
                if (answer.Succeeded) SendCraftStatus();
            }
            else answer.Reason = await StartCraftAsync(request, inventory, pack, held).ConfigureAwait(false);
            if (answer.Action == PlayerCraftAction.Start && job != null && answer.Succeeded) answer.WorksiteId = job.WorksiteId;
            Send(kind, answer.Encode());
        }

        async Task<string> StartCraftAsync(PlayerCraftRequest request, bool inventory, Dictionary<string, int> pack, Dictionary<string, int> held)
        {
            if (pack == null) return "authority_unavailable";
            var here = Here;
            var (plan, error) = await server.OnWorld(w =>
            {
                bool ok = inventory ? w.PlanPlayerInventoryCraft(Owner, request.Recipe, request.Cycles, out var p, out var e)
                    : w.PlanPlayerCraft(Owner, here, CraftReach, request.Recipe, request.Cycles, out p, out e, request.SiteId);
                return (ok ? p : null, e);
            }).ConfigureAwait(false);
            if (plan == null) return error;
            // Inputs come out of the backpack; each tool slot needs one of its options in the backpack or a hand.
            if (plan.Give.Any(g => Count(pack, g.Key) < g.Value)
                || !PlayerToolChoice.Combinations(plan.Tools, plan.ToolOptions).Any(c => c.All(t => Count(held, t) > 0))) return "unavailable";
            var cancel = new CancellationTokenSource();
            lock (craftLock)
            {
                if (jobPhase is PlayerCraftPhase.Crafting or PlayerCraftPhase.Completing) return "wait_existing";
                job = plan; jobPhase = PlayerCraftPhase.Crafting; jobStarted = DateTime.UtcNow; jobCancel = cancel;
            }
            SendCraftStatus();
            _ = FinishCraftAsync(plan, cancel.Token);
            return "ok";
        }

        /// <summary>After the plan's time the inputs are given and the outputs taken in one exchange.</summary>
        async Task FinishCraftAsync(PlayerCraftPlan plan, CancellationToken cancel)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(plan.Seconds), cancel).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            lock (craftLock) { if (job != plan || jobPhase != PlayerCraftPhase.Crafting) return; jobPhase = PlayerCraftPhase.Completing; }
            SendCraftStatus();
            var phase = PlayerCraftPhase.Failed;
            try
            {
                var result = await server.Resources.ExchangeAsync(plan.ToExchange(character), CancellationToken.None).ConfigureAwait(false);
                if (result.Succeeded) phase = PlayerCraftPhase.Completed;
                else server.Log($"[UGS] session {SessionId}: craft {plan.RecipeId} refused: {result.ReasonCode}");
            }
            catch (Exception e) when (e is HttpRequestException or BusinessCentralApiException or InvalidDataException or ArgumentException)
            { server.Log($"[UGS] session {SessionId}: craft {plan.RecipeId} failed: {e.Message}"); }
            lock (craftLock) if (job == plan) jobPhase = phase;
            SendCraftStatus();
        }

        /// <summary>CRAFTING_RESPONSE: the player's current or last craft job, Idle before the first.</summary>
        void SendCraftStatus()
        {
            var status = new PlayerCraftStatus { Phase = PlayerCraftPhase.Idle };
            lock (craftLock)
                if (job != null)
                {
                    double elapsed = jobPhase == PlayerCraftPhase.Crafting ? Math.Min(job.Seconds, (DateTime.UtcNow - jobStarted).TotalSeconds) : job.Seconds;
                    status = new PlayerCraftStatus
                    {
                        Phase = jobPhase, JobId = job.Id, Active = jobPhase is PlayerCraftPhase.Crafting or PlayerCraftPhase.Completing,
                        ElapsedSeconds = elapsed, DurationSeconds = job.Seconds, Progress = job.Seconds > 0 ? (float)(elapsed / job.Seconds) : 1f,
                        Recipe = job.RecipeId, Cycles = job.Cycles, Worksite = job.WorksiteId,
                        Inputs = string.Join(", ", job.Give.Select(g => g.Value + " " + g.Key)), Outputs = string.Join(", ", job.Take.Select(t => t.Value + " " + t.Key)),
                    };
                }
            Send(PacketType.CRAFTING_RESPONSE, status.Encode());
        }

        /// <summary>One building-rights request; the answer is kept per id until acknowledged, so a resend gets the same result.</summary>
        async Task BuildingAsync(BuildingClientRequest request, byte[] data)
        {
            if (!buildingResults.TryGetValue(request.Id, out var result))
            {
                var answer = new BuildingClientResult { Id = request.Id, Final = true, RequestHash = SHA256.HashData(data) };
                try { answer.Reason = await BuildingReasonAsync(request).ConfigureAwait(false); }
                catch (Exception e) when (e is HttpRequestException or BusinessCentralApiException or InvalidDataException or ArgumentException)
                {
                    // Not final and not kept: the client resends, and the next try may reach the store.
                    server.Log($"[UGS] session {SessionId}: building {request.Action} failed: {e.Message}");
                    answer.Final = false; answer.Reason = "authority_unavailable";
                }
                result = answer.Final ? buildingResults.GetOrAdd(request.Id, answer.Encode()) : answer.Encode();
            }
            Send(PacketType.BUILDING_RESPONSE, result);
        }

        /// <summary>
        /// Proposals, extensions and components become player sites of 008's AgentWorld (a component's worksite is a construction
        /// module); materials go to the site, cancel and dismantle take it away with what was delivered; access grants the stand-in keeps.
        /// </summary>
        async Task<string> BuildingReasonAsync(BuildingClientRequest request)
        {
            var at = new Vec3 { X = request.X, Y = request.Y, Z = request.Z };
            switch (request.Action)
            {
                case BuildingClientAction.ProposeBuilding or BuildingClientAction.PlaceComponent when request.Building == Guid.Empty:
                    return await PlaceSiteAsync(request.Worksite, at, (float)request.Yaw, Guid.Empty).ConfigureAwait(false);
                case BuildingClientAction.ProposeExtension or BuildingClientAction.PlaceComponent:
                    return await OwnsBuildingAsync(request.Building).ConfigureAwait(false) ? await PlaceSiteAsync(request.Worksite, at, (float)request.Yaw, request.Building).ConfigureAwait(false) : "not_owner";
                case BuildingClientAction.ContributeMaterials:
                    var (_, _, _, refusal) = await DeliverAsync(request.Site, request.Id).ConfigureAwait(false);
                    return refusal.Length == 0 ? "ok" : refusal;
                case BuildingClientAction.CancelWithRefund or BuildingClientAction.DismantleForMaterials:
                    return await RemoveSiteAsync(request.Site, true).ConfigureAwait(false);
                default:
                    return await ChangeAccessAsync(request).ConfigureAwait(false);
            }
        }

        void AcknowledgeBuilding(byte[] data)
        {
            foreach (var id in BuildingClientAck.Decode(data)) buildingResults.TryRemove(id, out _);
        }
    }
}
