// Stand-in game server: chat lines that start with "/" (also after the sender's "name: ") are commands,
// checked against the player's rights (008 PermissionAuthority; a command the player may not use is
// answered as unknown) and answered to the sender alone in the lines the client reads: 009 ServerReplyKeys
// lines (rendered by Localization.ServerMessage), the "[Markt]"/"[Herstellen]" lines of the bot driver and
// the "[Server] water:" line of the automation. The work goes to the part that holds it: the world clock,
// the player's movement (TELEPORT), the 008 world (settlements, residents, markets, crafting), the 008
// inventory authority (/grant, /give, /fruit, trades), HEADLESS_BOT launch packets for /bots. CS_NpcTalk
// is answered by 008 NpcSpeechTable as an NpcSpeechKeys line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using forever.Goap.Speech;
using forever.Movement;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.RuntimeSupport;
using forever.Terrain;

namespace GameServer
{
    sealed partial class ClientSession
    {
        /// <summary>Each command with the right it needs (null: every player) and its usage.</summary>
        static readonly (string Name, string Permission, string Usage)[] Commands =
        {
            ("/help", null, "/help"), ("/perms", null, "/perms"),
            ("/time", ForeverPermissions.Time, "/time [+hours]"),
            ("/tp", ForeverPermissions.Teleport, "/tp X Y Z | geo LAT LON | npc ID | player NAME | city NAME | move NAME|me ..."),
            ("/teleport", ForeverPermissions.Teleport, "/teleport X Y Z | geo LAT LON | npc ID | player NAME | city NAME | move NAME|me ..."),
            ("/water", ForeverPermissions.WorldWaterInspect, "/water"), ("/fruit", ForeverPermissions.Fruit, "/fruit AMOUNT"),
            ("/goap", ForeverPermissions.GoapCommands, "/goap status|settlements|agents"),
            ("/settlement", null, "/settlement found CAMPFIRE [REQUEST] | status | centre SETTLEMENT CAMPFIRE [REQUEST] | fuel CAMPFIRE AMOUNT [REQUEST]"),
            ("/recruit", null, "/recruit RESIDENT REQUEST [SETTLEMENT]"),
            ("/market", null, "/market"), ("/buy", null, "/buy ITEM AMOUNT"), ("/sell", null, "/sell ITEM AMOUNT"),
            ("/craft", null, "/craft RECIPE [CYCLES]"), ("/recipes", null, "/recipes"),
            ("/grant", ForeverPermissions.ItemGrant, GrantCommand.Usage), ("/give", null, GiveCommand.Usage),
            ("/bots", ForeverPermissions.Bots, "/bots COUNT|cycle SLOT PROFILE [MINUTES]"),
            ("/movement", ForeverPermissions.MovementTune, "/movement reset"),
        };
        /// <summary>How far a player reaches to talk, to give and to see markets.</summary>
        const double TalkReach = 12, GiveReach = 10, MarketRadius = 400, ArrivalReach = 10;
        const int MaxFastForwardHours = 24 * 30;
        /// <summary>The settlements each account founded or was given a centre in, and their campfire centres.</summary>
        static readonly ConcurrentDictionary<string, List<Guid>> memberships = new(StringComparer.OrdinalIgnoreCase);
        static readonly ConcurrentDictionary<Guid, Guid> centres = new();
        /// <summary>The wood each settlement's fires were fed (its upkeep) and the residents players recruited into a settlement.</summary>
        static readonly ConcurrentDictionary<Guid, int> fuel = new();
        static readonly ConcurrentDictionary<Guid, Guid> recruits = new();
        /// <summary>Answers by request id, so a resent settlement request gets its first answer.</summary>
        static readonly ConcurrentDictionary<Guid, string> settlementAnswers = new();
        /// <summary>Bot accounts are created by their first login with the password they were launched with.</summary>
        static readonly ConcurrentDictionary<string, string> botPasswords = new(StringComparer.OrdinalIgnoreCase);
        static readonly Guid ServerEpoch = Guid.NewGuid();
        /// <summary>The profiles a bot client plays (the client's BotCommand).</summary>
        static readonly string[] BotProfiles = { "walk", "chat", "wood", "gather", "travel", "house", "observe", "qabuild", "qainspect", "qawalk", "qasettle" };

        /// <summary>CS_Broadcast: a command is answered to the sender, any other line goes to everyone.</summary>
        void Chat(byte[] data)
        {
            string line = data.ToSString() ?? "";
            int colon = line.IndexOf(": ", StringComparison.Ordinal);
            string command = line.StartsWith("/", StringComparison.Ordinal) ? line
                : colon > 0 && line.Substring(colon + 2).StartsWith("/", StringComparison.Ordinal) ? line.Substring(colon + 2) : null;
            if (command == null) { server.Broadcast(PacketType.CHAT, UnitySerializer.Serialize(line)); return; }
            _ = CommandAsync(command.Trim());
        }

        void Reply(string line) => Send(PacketType.CHAT, UnitySerializer.Serialize(line));

        void Reply(string key, params (string, string)[] fields) => Reply(ServerReplyKeys.Format(key, fields));

        static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        async Task CommandAsync(string line)
        {
            var args = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var name = args[0].ToLowerInvariant();
            var entry = Commands.FirstOrDefault(c => c.Name == name);
            // A command the player has no right to is not revealed: it is answered like an unknown one.
            if (entry.Name == null || entry.Permission != null && !server.Permissions.Has(account, entry.Permission))
            {
                Reply(ServerReplyKeys.CommandUnknown, ("command", name), ("permission", entry.Permission));
                return;
            }
            try
            {
                if (!await RunAsync(name, args).ConfigureAwait(false)) Reply("usage", ("command", name), ("usage", entry.Usage));
            }
            catch (Exception e) when (e is HttpRequestException or BusinessCentralApiException or InvalidDataException or ArgumentException)
            {
                server.Log($"[UGS] session {SessionId}: {name} failed: {e.Message}");
                Reply("authority_unavailable", ("command", name));
            }
        }

        /// <summary>False for arguments in no form of the command.</summary>
        async Task<bool> RunAsync(string name, string[] args)
        {
            switch (name)
            {
                case "/help":
                    Reply("commands_info", ("commands", string.Join(" ", Commands.Where(c => c.Permission == null || server.Permissions.Has(account, c.Permission)).Select(c => c.Name))));
                    return true;
                case "/perms":
                    Reply("permissions_info", ("group", server.Permissions.GroupOf(account) ?? "-"), ("permissions", server.Permissions.PermissionsOf(account).Count == 0 ? "-" : string.Join(",", server.Permissions.PermissionsOf(account).OrderBy(p => p, StringComparer.Ordinal))));
                    return true;
                case "/time": return Time(args);
                case "/tp" or "/teleport": return Teleport(args);
                case "/water": return Water();
                case "/fruit": return Fruit(args);
                case "/goap": return Goap(args);
                case "/settlement": return await SettlementAsync(args).ConfigureAwait(false);
                case "/recruit": return await RecruitAsync(args).ConfigureAwait(false);
                case "/market": return await MarketAsync().ConfigureAwait(false);
                case "/buy" or "/sell": return await TradeAsync(name == "/buy" ? PlayerTradeKind.Buy : PlayerTradeKind.Sell, args).ConfigureAwait(false);
                case "/craft": return await CraftCommandAsync(args).ConfigureAwait(false);
                case "/recipes": return await RecipesAsync().ConfigureAwait(false);
                case "/grant": return await GrantAsync(args).ConfigureAwait(false);
                case "/give": return await GiveAsync(args).ConfigureAwait(false);
                case "/bots": return Bots(args);
                case "/movement":
                    if (args.Length != 2 || !args[1].Equals("reset", StringComparison.OrdinalIgnoreCase)) return false;
                    // The host runs every player on the server's movement settings: a reset hands them out again.
                    Send(PacketType.PLAYER_SETTINGS, Encoding.UTF8.GetBytes(server.PlayerSettingsJson));
                    Reply("movement_status", ("hash", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(server.PlayerSettingsJson))).Substring(0, 12)));
                    return true;
            }
            return false;
        }

        bool Time(string[] args)
        {
            if (args.Length == 1)
            {
                lock (server.Clock) Reply("time_info", ("time", server.Clock.DateText), ("hours", Number(server.Clock.ElapsedHours)));
                return true;
            }
            if (args.Length != 2 || !double.TryParse(args[1].TrimStart('+'), NumberStyles.Float, CultureInfo.InvariantCulture, out var hours)
                || !(hours > 0) || hours > MaxFastForwardHours) return false;
            // The clock runs the hours on at its fast-forward rate; everyone gets the new time at once.
            lock (server.Clock) server.Clock.FastForwardRemainingHours += hours;
            server.Broadcast(PacketType.WORLD_TIME, server.TimeBytes());
            Reply("time_changed", ("hours", Number(hours)));
            return true;
        }

        bool Teleport(string[] args)
        {
            var who = this;
            int at = 1;
            if (args.Length > 3 && args[1].Equals("move", StringComparison.OrdinalIgnoreCase))
            {
                who = args[2].Equals("me", StringComparison.OrdinalIgnoreCase) ? this : FindPlayer(args[2]);
                if (who == null) { Reply("player_not_found", ("name", args[2])); return true; }
                at = 3;
            }
            if (who.movement == null) { Reply("position_unavailable", ("name", who.displayName)); return true; }
            var rest = args.Skip(at).ToArray();
            Vec3d target;
            string form = rest.Length > 0 ? rest[0].ToLowerInvariant() : "";
            string what = string.Join(" ", rest.Skip(1));
            if (rest.Length == 3 && TryNumber(rest[0], out var x) && TryNumber(rest[1], out var y) && TryNumber(rest[2], out var z))
                target = new Vec3d(x, y, z);
            else if (form == "geo" && rest.Length == 3 && TryNumber(rest[1], out var lat) && TryNumber(rest[2], out var lon) && Math.Abs(lat) <= 90)
            {
                if (!server.Permissions.Has(account, ForeverPermissions.TeleportGeo)) { Reply(ServerReplyKeys.CommandUnknown, ("command", "/tp geo"), ("permission", ForeverPermissions.TeleportGeo)); return true; }
                double a = lat * Math.PI / 180, b = lon * Math.PI / 180;
                target = Surface(new Vec3d(Math.Cos(a) * Math.Sin(b), Math.Sin(a), Math.Cos(a) * Math.Cos(b)));
            }
            else if (form == "npc" && rest.Length >= 2)
            {
                var npc = server.Host.LatestView?.Residents.FirstOrDefault(r => r.Id.ToString("D").StartsWith(what, StringComparison.OrdinalIgnoreCase) || r.Name.Equals(what, StringComparison.OrdinalIgnoreCase));
                if (npc == null) { Reply(ServerReplyKeys.NpcNotFound, ("name", what)); return true; }
                target = Surface(new Vec3d(npc.Position.X, npc.Position.Y, npc.Position.Z));
            }
            else if (form == "player" && rest.Length >= 2)
            {
                var other = FindPlayer(what);
                if (other?.movement == null) { Reply("player_not_found", ("name", what)); return true; }
                target = Surface(other.movement.Position);
            }
            else if (form == "city" && rest.Length >= 2)
            {
                var city = server.Host.LatestView?.Settlements.FirstOrDefault(s => s.Name.Equals(what, StringComparison.OrdinalIgnoreCase));
                if (city == null) { Reply("settlement_not_found", ("name", what)); return true; }
                target = Surface(new Vec3d(city.Center.X, city.Center.Y, city.Center.Z));
            }
            else return false;
            who.Send(PacketType.TELEPORT, who.movement.Teleport(target));
            // A geo teleport is committed as tp_committed, the key the QA bots' -qaGeo waits for.
            Reply(form == "geo" ? "tp_committed" : "teleported", ("name", who.displayName), ("x", Number(target.X)), ("y", Number(target.Y)), ("z", Number(target.Z)));
            return true;
        }

        static bool TryNumber(string text, out double value) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

        /// <summary>The ground under a direction, a hand above it.</summary>
        Vec3d Surface(Vec3d direction)
        {
            var up = direction.Normalized();
            return up * (server.Terrain.SurfaceRadius(up) + 0.1);
        }

        ClientSession FindPlayer(string name) => server.Sessions().FirstOrDefault(s => s.Authenticated
            && (string.Equals(s.Account, name, StringComparison.OrdinalIgnoreCase) || string.Equals(s.displayName, name, StringComparison.OrdinalIgnoreCase)
                || s.character.ToString("D").Equals(name, StringComparison.OrdinalIgnoreCase)));

        /// <summary>The automation's water line: land or sea under the player, with the height against the sea.</summary>
        bool Water()
        {
            if (movement == null) { Reply("position_unavailable", ("name", displayName)); return true; }
            var up = movement.Position.Normalized();
            double height = server.Terrain.Height(up) - server.Parameters.SeaLevel;
            Reply(string.Format(CultureInfo.InvariantCulture, "[Server] water: {0} height={1:0.0} m sea_level={2:0.0} m",
                height >= 0 ? "land" : "sea", height, server.Parameters.SeaLevel));
            return true;
        }

        /// <summary>Fruit dropped around the player: the fruit of the first tree 008's resource rules let bear it, planted ripe in 004's deltas and sent to all.</summary>
        bool Fruit(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out var amount) || amount < 1 || amount > GrantCommand.MaxQuantity) return false;
            if (movement == null) { Reply("position_unavailable", ("name", displayName)); return true; }
            var fruit = HarvestRules.Rules.FirstOrDefault(r => r.BearsFruit)?.FruitSpecies ?? "";
            int species = server.Vegetation.Catalog.IndexOf(fruit);
            if (species < 0) { Reply("unknown_item", ("item", "fruit")); return true; }
            var up = movement.Position.Normalized();
            var side = MovementMath.AnyTangent(up);
            var ahead = Vec3d.Cross(up, side);
            var entries = new List<VegetationDeltaCodec.Entry>();
            for (int i = 0; i < amount; i++)
            {
                // On a ring two metres around the feet, within a pickup's reach and clear of the player's own body.
                double angle = 2 * Math.PI * i / amount;
                entries.Add(server.PlantRipe((short)species, (movement.Position + (side * Math.Cos(angle) + ahead * Math.Sin(angle)) * 2).Normalized()));
            }
            server.Broadcast(PacketType.RESOURCE_DELTAS, VegetationDeltaCodec.Encode(server.Vegetation.Deltas.Now, false, entries));
            Reply("fruit_given", ("amount", amount.ToString(CultureInfo.InvariantCulture)), ("item", HarvestRules.TryGet(fruit, out var yield) ? yield.ItemName : fruit));
            return true;
        }

        bool Goap(string[] args)
        {
            var view = server.Host?.LatestView;
            if (args.Length != 2) return false;
            if (view == null) { Reply(ServerReplyKeys.GoapInactive); return true; }
            switch (args[1].ToLowerInvariant())
            {
                case "status":
                    Reply(ServerReplyKeys.GoapStatus, ("settlements", view.Settlements.Count.ToString(CultureInfo.InvariantCulture)),
                        ("residents", view.Residents.Count.ToString(CultureInfo.InvariantCulture)), ("hours", Number(view.Hours)));
                    return true;
                case "settlements":
                    Reply(ServerReplyKeys.GoapSettlements, ("settlements", string.Join(", ", view.Settlements.Select(s => s.Name + " (" + s.Residents + ")"))));
                    return true;
                case "agents":
                    Reply(ServerReplyKeys.GoapAgents, ("agents", string.Join(" | ", view.Residents.Take(20).Select(r => r.Name + ": " + (r.Goal.Length > 0 ? r.Goal : "idle") + " (" + (r.Task.Length > 0 ? r.Task : "none") + ")"))));
                    return true;
            }
            return false;
        }

        List<Guid> Memberships() => memberships.GetOrAdd(account, _ => new List<Guid>());

        /// <summary>The player's settlements as the world shows them now (a settlement gone from the world is dropped).</summary>
        async Task<List<SettlementView>> OwnSettlementsAsync()
        {
            var own = Memberships();
            Guid[] ids;
            lock (own) ids = own.ToArray();
            var view = await server.OnWorld(w => w.BuildView()).ConfigureAwait(false);
            return ids.Select(id => view.Settlements.FirstOrDefault(s => s.Id == id)).Where(s => s != null).ToList();
        }

        async Task<bool> SettlementAsync(string[] args)
        {
            string action = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            if (action == "status" && args.Length == 2)
            {
                var own = await OwnSettlementsAsync().ConfigureAwait(false);
                if (own.Count == 0) { Reply("settlement_none"); return true; }
                var hours = await server.OnWorld(w => own.Select(s => w.SettlementFoodHours(s.Id)).ToList()).ConfigureAwait(false);
                var residents = server.Host.LatestView?.Residents ?? new List<ResidentView>();
                var buildings = server.Host.LatestView?.Buildings ?? new List<BuildingView>();
                foreach (var (s, food) in own.Zip(hours))
                {
                    Reply("settlement_status", ("settlement", s.Id.ToString("D")), ("name", s.Name), ("residents", s.Residents.ToString(CultureInfo.InvariantCulture)),
                        ("centres", centres.Count(c => c.Value == s.Id).ToString(CultureInfo.InvariantCulture)), ("radius", Number(s.TerritoryRadius)),
                        ("hours", Number(food)), ("reason", fuel.GetValueOrDefault(s.Id) > 0 ? "settlement_upkeep_active" : "settlement_upkeep_unpaid"));
                    // A recruit is on its way until it stands at one of the settlement's buildings, beside its footprint where residents store their goods.
                    foreach (var r in residents.Where(r => recruits.GetValueOrDefault(r.Id) == s.Id))
                        Reply("settlement_resident", ("resident", r.Name), ("settlement", s.Id.ToString("D")),
                            ("reason", buildings.Any(b => b.SettlementId == s.Id && Vec3.Distance(r.Position, b.Position) <= 0.5 * Math.Sqrt(b.Size.X * b.Size.X + b.Size.Z * b.Size.Z) + ArrivalReach)
                                ? "settlement_relocation_arrived" : "settlement_relocation_walking"));
                }
                return true;
            }
            Guid request = Guid.Empty;
            if (action == "found" && (args.Length == 3 || args.Length == 4 && Guid.TryParse(args[3], out request)) && Guid.TryParse(args[2], out var campfire))
            {
                if (Replayed(request)) return true;
                if (movement == null) { Answer(request, ServerReplyKeys.Format("position_unavailable", ("name", displayName))); return true; }
                if (centres.ContainsKey(campfire)) { Answer(request, ServerReplyKeys.Format("settlement_centre_taken")); return true; }
                // The campfire the player founds at stands where the player stands.
                var here = Here;
                var (id, error) = await server.OnWorld(w => (w.FoundPlayerSettlement(here, out var e), e)).ConfigureAwait(false);
                if (id == Guid.Empty) { Answer(request, ServerReplyKeys.Format(error)); return true; }
                var own = Memberships();
                lock (own) own.Add(id);
                centres[campfire] = id;
                var name = await server.OnWorld(w => w.BuildView().Settlements.FirstOrDefault(s => s.Id == id)).ConfigureAwait(false);
                Answer(request, ServerReplyKeys.Format("settlement_founded", ("settlement", id.ToString("D")), ("name", name?.Name), ("radius", Number(name?.TerritoryRadius ?? 0))));
                return true;
            }
            if (action == "centre" && (args.Length == 4 || args.Length == 5 && Guid.TryParse(args[4], out request))
                && Guid.TryParse(args[2], out var settlement) && Guid.TryParse(args[3], out var fire))
            {
                if (Replayed(request)) return true;
                var target = (await OwnSettlementsAsync().ConfigureAwait(false)).FirstOrDefault(s => s.Id == settlement);
                if (target == null) Answer(request, ServerReplyKeys.Format("settlement_none"));
                else if (!centres.TryAdd(fire, settlement)) Answer(request, ServerReplyKeys.Format("settlement_centre_taken"));
                else Answer(request, ServerReplyKeys.Format("settlement_centre_added", ("settlement", settlement.ToString("D")), ("name", target.Name)));
                return true;
            }
            if (action == "fuel" && (args.Length == 4 || args.Length == 5 && Guid.TryParse(args[4], out request)) && Guid.TryParse(args[2], out var fuelled)
                && int.TryParse(args[3], NumberStyles.None, CultureInfo.InvariantCulture, out var amount) && amount > 0)
            {
                if (Replayed(request)) return true;
                if (!centres.ContainsKey(fuelled)) { Answer(request, ServerReplyKeys.Format("settlement_none")); return true; }
                // Wood out of the backpack into the fire.
                var consumed = await server.Resources.ConsumeAsync(new ItemConsumeRequest
                {
                    ContainerId = character, CommandId = request == Guid.Empty ? Guid.NewGuid() : request,
                    Items = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["Wood"] = amount },
                }, CancellationToken.None).ConfigureAwait(false);
                if (consumed.Succeeded) fuel.AddOrUpdate(centres[fuelled], amount, (_, fed) => fed + amount);
                Answer(request, consumed.Succeeded
                    ? ServerReplyKeys.Format("settlement_fueled", ("item", "Wood"), ("quantity", amount.ToString(CultureInfo.InvariantCulture)))
                    : ServerReplyKeys.Format(consumed.ReasonCode is { Length: > 0 } reason ? reason : "missing_materials"));
                return true;
            }
            return false;
        }

        bool Replayed(Guid request)
        {
            if (request == Guid.Empty || !settlementAnswers.TryGetValue(request, out var answer)) return false;
            Reply(answer);
            return true;
        }

        void Answer(Guid request, string line)
        {
            if (request != Guid.Empty) line = settlementAnswers.GetOrAdd(request, line);
            Reply(line);
        }

        /// <summary>/recruit RESIDENT REQUEST [SETTLEMENT]: with several settlements and none named, the player is asked to choose.</summary>
        async Task<bool> RecruitAsync(string[] args)
        {
            if (args.Length is < 3 or > 4 || !Guid.TryParse(args[1], out var resident) || !Guid.TryParse(args[2], out var request)) return false;
            Guid chosen = Guid.Empty;
            if (args.Length == 4 && !Guid.TryParse(args[3], out chosen)) return false;
            if (Replayed(request)) return true;
            var own = await OwnSettlementsAsync().ConfigureAwait(false);
            if (own.Count == 0) { Reply("settlement_none"); return true; }
            if (chosen == Guid.Empty && own.Count > 1)
            {
                foreach (var s in own) Reply("settlement_recruit_choice", ("settlement", s.Id.ToString("D")), ("name", s.Name));
                Reply("settlement_recruit_choose", ("resident", resident.ToString("D")), ("request", request.ToString("D")));
                return true;
            }
            var into = chosen == Guid.Empty ? own[0] : own.FirstOrDefault(s => s.Id == chosen);
            if (into == null) { Reply("settlement_none"); return true; }
            var name = server.Host.LatestView?.Residents.FirstOrDefault(r => r.Id == resident)?.Name ?? resident.ToString("D");
            var reason = await server.OnWorld(w => w.RecruitResident(resident, into.Id)).ConfigureAwait(false);
            if (reason.Length == 0) recruits[resident] = into.Id;
            Answer(request, reason.Length == 0
                ? ServerReplyKeys.Format("settlement_recruited", ("resident", name), ("settlement", into.Id.ToString("D")), ("name", into.Name))
                : ServerReplyKeys.Format("settlement_resident_waiting", ("resident", name), ("reason", reason), ("settlement", into.Id.ToString("D"))));
            return true;
        }

        async Task<bool> MarketAsync()
        {
            var here = Here;
            var markets = await server.OnWorld(w => w.MarketsNear(here, MarketRadius)).ConfigureAwait(false);
            Reply("market_info", ("count", markets.Count.ToString(CultureInfo.InvariantCulture)),
                ("markets", markets.Count == 0 ? "-" : string.Join(" | ", markets.Take(5).Select(m => (m.SettlementName.Length > 0 ? m.SettlementName : m.OwnerPlayer)
                    + " " + Number(m.Distance) + " m" + (m.Open ? "" : " (closed)") + ": " + string.Join(", ", m.BuyPrices.Select(p => p.Key + " " + p.Value))))));
            return true;
        }

        /// <summary>The world reserves the trade, the inventory exchanges coins and goods, then the world commits it (or releases it).</summary>
        async Task<bool> TradeAsync(PlayerTradeKind kind, string[] args)
        {
            if (args.Length != 3 || !int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out var amount) || amount < 1) return false;
            var here = Here;
            var (reservation, error) = await server.OnWorld(w => w.ReservePlayerTrade(account, here, kind, args[1], amount, 0, out var r, out var e) ? (r, "") : (null, e)).ConfigureAwait(false);
            if (reservation == null) { Reply("[Markt] Abgelehnt: " + (error.Length > 0 ? error : "no_funds")); return true; }
            var result = await server.Resources.ExchangeAsync(new ItemExchangeRequest
            {
                ContainerId = character, CommandId = reservation.Id,
                Give = new(reservation.Give, StringComparer.OrdinalIgnoreCase), Take = new(reservation.Take, StringComparer.OrdinalIgnoreCase),
            }, CancellationToken.None).ConfigureAwait(false);
            if (!result.Succeeded)
            {
                await server.OnWorld(w => w.ReleasePlayerTrade(reservation.Id)).ConfigureAwait(false);
                Reply(kind == PlayerTradeKind.Buy && result.ReasonCode.StartsWith("insufficient", StringComparison.Ordinal)
                    ? "[Markt] Nicht genug Münzen: " + reservation.Coins + " nötig" : "[Markt] Abgelehnt: " + (result.ReasonCode.Length > 0 ? result.ReasonCode : "refused"));
                return true;
            }
            await server.OnWorld(w => w.CommitPlayerTrade(reservation.Id)).ConfigureAwait(false);
            Reply(string.Format(CultureInfo.InvariantCulture, "[Markt] {0}: {1}× {2} für {3} Münzen", kind == PlayerTradeKind.Buy ? "Gekauft" : "Verkauft", reservation.Amount, reservation.Key, reservation.Coins));
            return true;
        }

        static string Items(Dictionary<string, int> items) => string.Join(", ", items.Select(i => i.Value + "× " + i.Key));

        /// <summary>A craft at the player's own worksite in reach, as the crafting window starts it; the end is reported too.</summary>
        async Task<bool> CraftCommandAsync(string[] args)
        {
            int cycles = 1;
            if (args.Length is < 2 or > 3 || args.Length == 3 && (!int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out cycles) || cycles < 1)) return false;
            var (pack, held) = await CountsAsync().ConfigureAwait(false);
            var reason = await StartCraftAsync(new PlayerCraftRequest { Action = PlayerCraftAction.Start, Context = PlayerCraftContext.Structure, Recipe = args[1], Cycles = cycles }, false, pack, held).ConfigureAwait(false);
            PlayerCraftPlan plan;
            lock (craftLock) plan = job;
            if (reason != "ok")
            {
                Reply(reason == "unavailable" ? "[Herstellen] Es fehlen Zutaten oder Werkzeug: " + reason : "[Herstellen] Abgelehnt: " + reason);
                return true;
            }
            Reply(string.Format(CultureInfo.InvariantCulture, "[Herstellen] Begonnen: {0} ({1} s, aus {2})", Items(plan.Take), (int)Math.Ceiling(plan.Seconds), Items(plan.Give)));
            while (true)
            {
                await Task.Delay(250).ConfigureAwait(false);
                PlayerCraftPhase phase;
                lock (craftLock) { if (job != plan) return true; phase = jobPhase; }
                if (phase is PlayerCraftPhase.Crafting or PlayerCraftPhase.Completing) continue;
                Reply(phase == PlayerCraftPhase.Completed ? "[Herstellen] Hergestellt: " + Items(plan.Take) + " (verbraucht: " + Items(plan.Give) + ")"
                    : "[Herstellen] Abgebrochen: " + phase.ToString().ToLowerInvariant());
                return true;
            }
        }

        async Task<bool> RecipesAsync()
        {
            var here = Here;
            var recipes = await server.OnWorld(w => w.CaptureInventoryCrafting().Recipes().Select(r => r.Id)
                .Concat(w.PlayerCraftSitesNear(account, here, CraftReach).SelectMany(s => s.Recipes.Select(r => r.Id + "@" + s.WorksiteId))).Distinct().ToList()).ConfigureAwait(false);
            Reply("recipes_info", ("count", recipes.Count.ToString(CultureInfo.InvariantCulture)), ("recipes", recipes.Count == 0 ? "-" : string.Join(", ", recipes)));
            return true;
        }

        /// <summary>A player's character, or a resident by name or id prefix: the recipient's id and position.</summary>
        (Guid Id, Vec3d? Position, string Name) Recipient(string selector, bool resident)
        {
            if (resident)
            {
                var npc = server.Host.LatestView?.Residents.FirstOrDefault(r => r.Name.Equals(selector, StringComparison.OrdinalIgnoreCase)
                    || r.Id.ToString("D").StartsWith(selector, StringComparison.OrdinalIgnoreCase));
                return npc == null ? default : (npc.Id, new Vec3d(npc.Position.X, npc.Position.Y, npc.Position.Z), npc.Name);
            }
            var player = FindPlayer(selector);
            if (player != null) return (player.character, player.movement?.Position, player.displayName);
            return Guid.TryParse(selector, out var id) ? (id, null, selector) : default;
        }

        /// <summary>/grant through 008 GrantCommand and the inventory authority's GrantAsync.</summary>
        async Task<bool> GrantAsync(string[] args)
        {
            if (!GrantCommand.TryParse(args, out var grant)) return false;
            var (id, _, name) = Recipient(grant.Selector, grant.Resident);
            if (id == Guid.Empty) { Reply(grant.Resident ? ServerReplyKeys.NpcNotFound : "player_not_found", ("name", grant.Selector)); return true; }
            var request = new ItemGrantRequest
            {
                CommandId = grant.RequestId == Guid.Empty ? Guid.NewGuid() : grant.RequestId, GranterCharacterId = character, RecipientId = id,
                RecipientIsResident = grant.Resident, GranterAccount = account, ItemKey = grant.ItemKey, Quantity = grant.Quantity, WorldSeed = server.Parameters.Seed,
            };
            if (grant.Resident && await server.OnWorld(w => w.ValidateResidentGrant(request)).ConfigureAwait(false) is { Length: > 0 } invalid)
            { Reply("grant_failed", ("reason", invalid)); return true; }
            var result = await server.Resources.GrantAsync(request, CancellationToken.None).ConfigureAwait(false);
            if (!result.Succeeded) { Reply("grant_failed", ("reason", result.ReasonCode.Length > 0 ? result.ReasonCode : result.Unknown ? "unknown" : "refused")); return true; }
            if (grant.Resident) await server.OnWorld(w => { w.ApplyConfirmedResidentGrant(id, result); return true; }).ConfigureAwait(false);
            Reply("[Grant] grant " + grant.Quantity + " " + grant.ItemKey + " " + name);
            return true;
        }

        /// <summary>/give through 008 GiveCommand and the inventory authority's TransferAsync, within reach of the recipient.</summary>
        async Task<bool> GiveAsync(string[] args)
        {
            if (!GiveCommand.TryParse(args, out var give)) return false;
            var (id, position, name) = Recipient(give.Selector, give.Resident);
            if (id == Guid.Empty || position == null) { Reply(give.Resident ? ServerReplyKeys.NpcNotFound : "player_not_found", ("name", give.Selector)); return true; }
            var from = Here;
            var request = new ItemTransferRequest
            {
                CommandId = give.RequestId == Guid.Empty ? GiveCommand.ImplicitId(ServerEpoch, character, SessionId, args) : give.RequestId,
                SenderId = character, RecipientId = id, RecipientIsResident = give.Resident, ItemKey = give.ItemKey, Quantity = give.Quantity,
                SenderPosition = from, RecipientPosition = new Vec3 { X = position.Value.X, Y = position.Value.Y, Z = position.Value.Z },
                InteractionRange = GiveReach, WorldSeed = server.Parameters.Seed,
            };
            if (request.Validate() is { Length: > 0 } invalid) { Reply(invalid, ("name", name)); return true; }
            if (give.Resident && await server.OnWorld(w => w.ValidateResidentGift(request)).ConfigureAwait(false) is { Length: > 0 } refused)
            { Reply("give_failed", ("reason", refused)); return true; }
            var result = await server.Resources.TransferAsync(request, CancellationToken.None).ConfigureAwait(false);
            if (!result.Succeeded) { Reply("give_failed", ("reason", result.ReasonCode.Length > 0 ? result.ReasonCode : result.Unknown ? "unknown" : "refused")); return true; }
            if (give.Resident) await server.OnWorld(w => { w.ApplyConfirmedResidentGift(id, result); return true; }).ConfigureAwait(false);
            Reply("[Grant] give " + give.Quantity + " " + give.ItemKey + " " + name);
            return true;
        }

        /// <summary>
        /// /bots COUNT [PROFILE [MINUTES]] and /bots cycle SLOT PROFILE [MINUTES]: HEADLESS_BOT packets to the asking client,
        /// which starts the bots; a bot is named "&lt;player&gt;-bot&lt;slot&gt;" and keeps its password for later launches.
        /// </summary>
        bool Bots(string[] args)
        {
            bool cycle = args.Length > 1 && args[1].Equals("cycle", StringComparison.OrdinalIgnoreCase);
            int at = cycle ? 2 : 1;
            if (args.Length <= at || !int.TryParse(args[at], NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number < 1 || number > 100) return false;
            string profile = args.Length > at + 1 ? args[at + 1] : "walk";
            int minutes = 15;
            if (!BotProfiles.Contains(profile) || args.Length > at + 3
                || args.Length == at + 3 && (!int.TryParse(args[at + 2], NumberStyles.None, CultureInfo.InvariantCulture, out minutes) || minutes < 1 || minutes > 1440)) return false;
            if (cycle && args.Length < at + 2) return false;
            var online = new HashSet<string>(server.Sessions().Where(s => s.Authenticated).Select(s => s.Account), StringComparer.OrdinalIgnoreCase);
            var slots = cycle ? new[] { number } : Enumerable.Range(1, 100).Where(i => !online.Contains(account + "-bot" + i)).Take(number).ToArray();
            var names = slots.Select(i => account + "-bot" + i.ToString(CultureInfo.InvariantCulture)).Where(AccountNames.IsValid).ToList();
            if (names.Count == 0) { Reply("invalid_request", ("command", "/bots")); return true; }
            foreach (var bot in names)
            {
                var password = botPasswords.GetOrAdd(bot, _ => Convert.ToBase64String(RandomNumberGenerator.GetBytes(18)));
                Send(PacketType.HEADLESS_BOT, Encoding.UTF8.GetBytes("name=" + bot + "\npassword=" + password + "\nprofile=" + profile + "\nminutes=" + minutes.ToString(CultureInfo.InvariantCulture)));
            }
            Reply("bots_status", ("count", names.Count.ToString(CultureInfo.InvariantCulture)), ("names", string.Join(",", names)), ("profile", profile), ("minutes", minutes.ToString(CultureInfo.InvariantCulture)));
            return true;
        }

        /// <summary>CS_NpcTalk: the resident's answer by 008 NpcSpeechTable, as the NPC speech line the client renders.</summary>
        void NpcTalk(byte[] data)
        {
            string id = UnitySerializer.Deserialize<string>(data) ?? "";
            var view = server.Host?.LatestView;
            var npc = view?.Residents.FirstOrDefault(r => r.Id.ToString("D").Equals(id, StringComparison.OrdinalIgnoreCase));
            if (npc == null) { Reply(ServerReplyKeys.NpcNotFound, ("npc", id)); return; }
            var at = new Vec3d(npc.Position.X, npc.Position.Y, npc.Position.Z);
            if (movement == null || (movement.Position - at).Length > TalkReach)
            {
                Reply(NpcSpeechKeys.Format(npc.Name, new Dictionary<string, string> { [NpcSpeechKeys.Rule] = NpcSpeechKeys.TooFar, [NpcSpeechKeys.Name] = npc.Name }));
                return;
            }
            var settlement = view.Settlements.FirstOrDefault(s => s.Id == npc.SettlementId)?.Name;
            Reply(NpcSpeechKeys.Format(npc.Name, NpcSpeechTable.Default.Phrase(NpcSpeechContext.FromResident(npc, settlement))));
        }
    }
}
