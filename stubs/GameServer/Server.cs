// Stand-in for the game server the client connects to (not in the code): listens on the client's local
// profile port, speaks the client's packets (011 NetworkPacket, PacketFraming, NetworkPacketSerializer),
// hosts the GOAP AgentHost with a PlannerService, hands logins, settings, globe, feedback, permissions, KPI
// reports, GOAP views and inventory requests to the 008 authorities over the Business Central stand-in,
// runs each player's movement (PlayerMovement.cs), starts the asset host (AssetHost.cs) and answers
// the rest plainly from the request (ClientSession.cs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using BusinessCentral;
using forever.Goap.Agents;
using forever.Goap.Authority;
using forever.Goap.Hosting;
using forever.Goap.Protocol;
using forever.Movement;
using forever.Networking.Equipment;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using forever.Terrain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public sealed class ServerOptions
    {
        /// <summary>The port of the client's local profile (ServerProfiles.Local).</summary>
        public int Port = 27017;
        /// <summary>Null listens on every address (IPv6 and IPv4).</summary>
        public string Bind;
        public int Seed = 1;
        /// <summary>The NpcData catalog directory; null finds the shipped one.</summary>
        public string Data;
        public string[] Admins = Array.Empty<string>();
        /// <summary>The asset host's port (the local profile's is 5080); 0 starts none.</summary>
        public int AssetsPort;
        /// <summary>Building rights in the settlement view: building requests and modules; off, blueprints are placed the older way.</summary>
        public bool BuildingRights = true;
        public Action<string> Log = Console.WriteLine;
    }

    public sealed class Server : IDisposable
    {
        internal readonly ServerOptions Options;
        internal readonly Action<string> Log;
        internal readonly WorldParameters Parameters;
        internal readonly PlanetTerrain Terrain;
        internal readonly VegetationScatter Vegetation;
        /// <summary>The ground the players move on: the planet, its vegetation and the completed player modules.</summary>
        internal readonly StructureMovementWorld Structures;
        internal readonly MovementSettings Movement;
        internal readonly WorldClock Clock = new();
        internal readonly string PlayerSettingsJson;
        internal readonly AccountLoginService Logins;
        internal readonly PermissionAuthority Permissions;
        internal readonly SettingsAuthority Settings;
        internal readonly GlobeAuthority Globe;
        internal readonly FeedbackAuthority Feedback;
        internal readonly ClientKpiAuthority Kpi;
        internal readonly BusinessCentralResourceStore Resources;
        internal AgentHost Host;
        internal List<BlueprintOption> Blueprints = new();
        internal readonly string DataDirectory;
        /// <summary>The construction modules the catalog was loaded with (008's catalog binding for module sites).</summary>
        internal readonly ConstructionModuleCatalog Modules;
        /// <summary>008's hash of the loaded definitions: what a v2 craft intent must name.</summary>
        internal readonly string DefinitionHash;
        /// <summary>Objects placed in the world (designer assets, crafted placements, ground items) by id.</summary>
        internal readonly ConcurrentDictionary<Guid, WorldObject> Objects = new();
        readonly BusinessCentralService bc = new BusinessCentralService().SeedFolder(Path.Combine(AppContext.BaseDirectory, "BusinessCentralData"));
        readonly BusinessCentralOptions bcOptions = BusinessCentralOptions.Load(Path.Combine(AppContext.BaseDirectory, "businesscentral.json"));
        readonly AgentCatalog catalog;
        internal AgentCatalog Catalog => catalog;
        readonly List<IDisposable> owned = new();
        readonly List<ClientSession> sessions = new();
        readonly CancellationTokenSource stop = new();
        TcpListener listener;
        AssetHost assets;
        PlannerService planner;
        int nextSession;

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public Server(ServerOptions options)
        {
            Options = options;
            Log = options.Log ?? (_ => { });
            Parameters = new WorldParameters { Seed = options.Seed };
            string details = TerrainDetailsDocument.LegacyJson;
            Parameters.TerrainDetails = TerrainDetailsDocument.Parse(details, TerrainDetailsDocument.ContentHash(details));
            // The planet as the client builds it from WORLD_PARAMETERS: rivers and standing water attached.
            Terrain = new PlanetTerrain(Parameters);
            string cache = Path.Combine(Path.GetTempPath(), "forever-gameserver", "hydrology");
            var hydrology = HydrologyMap.LoadOrBuild(Terrain, cache, log: m => Log("[Hydrology] " + m));
            Terrain.AttachHydrology(hydrology, StandingWater.LoadOrBuild(Terrain, hydrology, cache, m => Log("[Hydrology] " + m)));
            Vegetation = new VegetationScatter(Terrain, Parameters.TerrainDetails.Catalog);
            Structures = new StructureMovementWorld(new ProceduralMovementWorld(Vegetation));
            PlayerSettingsJson = PlayerSettings();
            Movement = MovementSettingsCodec.Parse(PlayerSettingsJson);
            DataDirectory = options.Data ?? AgentCatalog.FindDefaultDirectory();
            var definition = VersionedGoapDefinition.LoadDirectoryWithConstructionStability(DataDirectory);
            catalog = definition.CreateCatalog();
            Modules = definition.ConstructionModules;
            DefinitionHash = definition.Hash;
            var accounts = Own(new BusinessCentralAccountStore(bcOptions, bc));
            Logins = new AccountLoginService(accounts, HashPassword, VerifyPassword, _ => null);
            Permissions = Own(PermissionAuthority.BusinessCentral(new BusinessCentralPermissionStore(bcOptions, bc), options.Admins, Log, Log));
            Settings = Own(new SettingsAuthority(new BusinessCentralSettingsStore(bcOptions, bc), Permissions.Has, new[]
            {
                GameDocumentPolicy.Designer(),
                GameDocumentPolicy.EquipmentVisuals((item, slot) => EquipmentCatalog.TryGet(item, out var e) && e.Allows(slot)),
                GameDocumentPolicy.ItemVisuals(_ => { }),
            }, Log, Log));
            Globe = new GlobeAuthority(Log, Log);
            Feedback = new FeedbackAuthority(Log, Log);
            Kpi = new ClientKpiAuthority(Log, Log);
            Resources = Own(new BusinessCentralResourceStore(bcOptions, bc));
            // The item master an operator keeps: the shipped catalog's resources, so they can be granted, traded and crafted,
            // and the equippable items the client's equipment catalog names.
            bc.Seed("items", catalog.Resources.Values.Select(r => (object)new { id = Guid.NewGuid(), name = r.Key, category = r.Tags.FirstOrDefault() ?? "" })
                .Concat(EquipmentCatalog.All.Where(e => !catalog.Resources.ContainsKey(e.ItemKey)).Select(e => (object)new { id = Guid.NewGuid(), name = e.ItemKey, category = "tool" })).ToArray());
        }

        /// <summary>World views at the client's entity cadence (NetEntityUpdateHandler.SendInterval): the residents' poses come from them.</summary>
        const double ResidentSampleSeconds = 0.1;

        T Own<T>(T item) where T : IDisposable { owned.Add(item); return item; }

        public void Start()
        {
            var world = new AgentWorld(catalog, new PlanetAdapter(this));
            Host = Own(new AgentHost(world, Own(new BusinessCentralSettlementStore(bcOptions, Parameters.Seed, bc)), new AgentHostOptions { Port = 0, ViewIntervalSeconds = ResidentSampleSeconds }, Log));
            Host.Start();
            Host.Post(w => Blueprints = w.BlueprintOptions());
            planner = Own(new PlannerService(new AgentBrains(catalog), new PlannerServiceOptions { Port = Host.Port }, Log));
            planner.Start();
            var run = Own(new BusinessCentralRunLogStore(bcOptions, bc)).CreateAsync(RunLog(), CancellationToken.None).GetAwaiter().GetResult();
            Feedback.Start(() => new BusinessCentralFeedbackStore(bcOptions, bc), run.ServerRunId, run.SettingsVersion);
            Kpi.Start(new BusinessCentralClientKpiStore(bcOptions, bc));

            var address = Options.Bind == null ? IPAddress.IPv6Any : IPAddress.Parse(Options.Bind);
            listener = new TcpListener(address, Options.Port);
            if (Options.Bind == null) listener.Server.DualMode = true;
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "game-server accept" }.Start();
            new Thread(Pump) { IsBackground = true, Name = "game-server pump" }.Start();
            if (Options.AssetsPort > 0) assets = new AssetHost(Options.AssetsPort, Log);
            Log($"[UGS] Network ready on {listener.LocalEndpoint} (seed {Parameters.Seed}, GOAP host port {Host.Port})");
        }

        void Accept()
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); }
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
                var session = new ClientSession(this, tcp, Interlocked.Increment(ref nextSession));
                lock (sessions) sessions.Add(session);
                new Thread(session.Run) { IsBackground = true, Name = "game-server session " + session.SessionId }.Start();
            }
        }

        internal void Remove(ClientSession session)
        {
            lock (sessions) sessions.Remove(session);
            Settings.Forget(session.SessionId);
        }

        internal ClientSession[] Sessions() { lock (sessions) return sessions.ToArray(); }

        internal void Broadcast(PacketType type, byte[] data)
        {
            foreach (var session in Sessions().Where(s => s.Authenticated)) session.Send(type, data);
        }

        readonly object planting = new();

        /// <summary>Ripe fruit of a species planted on the ground at a surface direction, as 004's planted delta; the caller sends it.</summary>
        internal VegetationDeltaCodec.Entry PlantRipe(short species, Vec3d dir)
        {
            var layer = Vegetation.Catalog[species].Layer;
            var cell = Vegetation.CellOf(IcoSphere.Locate(dir, Vegetation.CellDepth));
            lock (planting)
            {
                long now = Vegetation.Deltas.Now;
                var delta = new VegetationDelta
                {
                    Id = Guid.NewGuid(), Cell = cell, Layer = layer, Index = Vegetation.Deltas.NextPlantedIndex(cell, layer), State = VegetationDeltaState.Planted,
                    Species = species, Position = dir * Terrain.SurfaceRadius(dir), Scale = 1, PlantedAt = now, MatureAt = now,
                };
                Vegetation.Deltas.Apply(delta);
                return new VegetationDeltaCodec.Entry { Operation = VegetationDeltaCodec.Operation.Upsert, Delta = delta };
            }
        }

        /// <summary>
        /// Advances the clock, hands the players' positions to the world, pumps the globe and feedback replies, pushes time and
        /// GOAP views when they change and the server's performance each second.
        /// </summary>
        void Pump()
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            double last = 0, lastTime = 0, lastPerf = 0;
            object view = null, dashboard = null;
            var perf = new ClientSession.PerfMeter(this);
            while (!stop.Token.WaitHandle.WaitOne(100))
            {
                double now = watch.Elapsed.TotalSeconds;
                lock (Clock) Clock.Advance(now - last);
                last = now;
                var players = new Dictionary<string, Vec3>();
                foreach (var session in Sessions().Where(s => s.Authenticated))
                    if (session.Position is { } position) players[session.Account ?? ""] = position;
                Host.Post(w => w.SetPlayerPositions(players));
                Globe.Pump(peer => Permissions.Has(peer.Account, ForeverPermissions.WorldGeo),
                    () => new GlobeTerrainSource(Terrain, false, GlobeRaster), Markers);
                Feedback.Pump();
                if (now - lastTime >= 10) { lastTime = now; Broadcast(PacketType.WORLD_TIME, TimeBytes()); }
                ClientSession.Replicate(this, Sessions());
                if (Host.LatestView != null && !ReferenceEquals(view, Host.LatestView))
                {
                    view = Host.LatestView;
                    Structures.Replace(Solids((AgentWorldView)view));
                    Broadcast(PacketType.SETTLEMENT_VIEW_RESPONSE, ViewBytes());
                    var inspect = ClientSession.Inspect((AgentWorldView)view);
                    foreach (var session in Sessions().Where(s => s.Authenticated)) session.SendInspect(inspect);
                }
                if (now - lastPerf >= 1)
                {
                    lastPerf = now;
                    var (status, details) = perf.Sample(now);
                    foreach (var session in Sessions().Where(s => s.Authenticated)) session.SendPerf(status, details);
                }
                if (Host.LatestDashboard != null && !ReferenceEquals(dashboard, Host.LatestDashboard))
                {
                    dashboard = Host.LatestDashboard;
                    var bytes = Host.LatestDashboard.Serialize();
                    foreach (var session in Sessions().Where(s => s.Authenticated && Permissions.Has(s.Account, ForeverPermissions.GoapUi)))
                        session.Send(PacketType.GOAP_DASHBOARD, bytes);
                }
            }
        }

        /// <summary>Runs a query on the simulation thread, inside its next tick.</summary>
        internal Task<T> OnWorld<T>(Func<AgentWorld, T> query)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Host.Post(w => { try { done.SetResult(query(w)); } catch (Exception e) { done.SetException(e); } });
            return done.Task;
        }

        internal byte[] TimeBytes() { lock (Clock) return Clock.ToBytes(); }

        /// <summary>The GOAP view with building rights on: player sites carry their building and owner ids, module sites the catalog they were placed under.</summary>
        internal byte[] ViewBytes()
        {
            var view = Host.LatestView;
            var packet = new SettlementViewPacket { Blueprints = Blueprints, BuildingRightsActive = Options.BuildingRights, ModuleCatalogId = Modules?.Id ?? "", ModuleCatalogHash = Modules?.Hash ?? "" };
            if (Modules?.ToClientView() is { } modules) packet.ModuleCatalogs.Add(modules);
            if (view != null)
            {
                packet.Settlements = view.Settlements;
                packet.Buildings = view.Buildings.Select(b => new BuildingView
                {
                    Id = b.Id, SettlementId = b.SettlementId, WorksiteId = b.WorksiteId, Position = b.Position, Up = b.Up, Yaw = b.Yaw, Pitch = b.Pitch, Roll = b.Roll,
                    Size = b.Size, ColorRgba = b.ColorRgba, Progress = b.Progress, Completed = b.Completed, Detail = b.Detail, OwnerPlayer = b.OwnerPlayer,
                    BuildingId = b.OwnerPlayer.Length > 0 ? BuildingOf(b.Id) : b.BuildingId,
                    OwnerId = b.OwnerPlayer.Length > 0 ? Owners.GetValueOrDefault(b.OwnerPlayer) : b.OwnerId,
                    CatalogId = Modules != null && Modules.Modules.ContainsKey(b.WorksiteId) ? Modules.Id : b.CatalogId,
                    CatalogHash = Modules != null && Modules.Modules.ContainsKey(b.WorksiteId) ? Modules.Hash : b.CatalogHash,
                }).ToList();
            }
            return packet.Serialize();
        }

        /// <summary>Where each character was when its session ended: it spawns there when it plays again.</summary>
        internal readonly ConcurrentDictionary<Guid, Vec3d> LeftAt = new();

        /// <summary>The solids of the completed module sites, upright on their origin as the client builds them from the view.</summary>
        List<MovementSolid> Solids(AgentWorldView view)
        {
            var solids = new List<MovementSolid>();
            foreach (var b in view.Buildings.Where(b => b.Completed && Modules != null && Modules.Modules.ContainsKey(b.WorksiteId)))
                foreach (var part in Modules.Modules[b.WorksiteId].Solids)
                    if (MovementSolid.TryUpright(new Vec3d(b.Position.X, b.Position.Y, b.Position.Z), new Vec3d(b.Up.X, b.Up.Y, b.Up.Z), b.Yaw,
                        new Vec3d(part.Center.X, part.Center.Y, part.Center.Z), new Vec3d(part.Size.X, part.Size.Y, part.Size.Z), out var solid)) solids.Add(solid);
            return solids;
        }

        /// <summary>The character id of each player that placed a site, by name.</summary>
        internal readonly ConcurrentDictionary<string, Guid> Owners = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>A player site stands for one building: the one it was placed onto, else its own, derived from the site's id.</summary>
        internal Guid BuildingOf(Guid site) => SiteBuildings.TryGetValue(site, out var building) ? building
            : new(SHA256.HashData(site.ToByteArray().Concat(System.Text.Encoding.UTF8.GetBytes("forever.building")).ToArray()).AsSpan(0, 16));

        /// <summary>The building each site placed onto another (a part, an extension) belongs to.</summary>
        internal readonly ConcurrentDictionary<Guid, Guid> SiteBuildings = new();

        void Markers(List<GlobeMarker> markers)
        {
            foreach (var s in Host.LatestView?.Settlements ?? new List<SettlementView>())
                markers.Add(new GlobeMarker { Name = s.Name, X = s.Center.X, Y = s.Center.Y, Z = s.Center.Z, Settlement = true });
            foreach (var session in Sessions().Where(s => s.Authenticated))
                if (session.Position is { } p) markers.Add(new GlobeMarker { Name = session.DisplayName, X = p.X, Y = p.Y, Z = p.Z });
        }

        /// <summary>512 x 256 RGB, longitude across and latitude up: sea blue, land green to brown to white with height.</summary>
        byte[] GlobeRaster()
        {
            var raster = new byte[GlobeProtocol.TerrainBytes];
            double span = Math.Max(1, Terrain.MaxHeight - Parameters.SeaLevel);
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 512; x++)
                {
                    double lat = ((y + 0.5) / 256 - 0.5) * Math.PI, lon = ((x + 0.5) / 512 - 0.5) * 2 * Math.PI;
                    double h = Terrain.Height(new Vec3d(Math.Cos(lat) * Math.Sin(lon), Math.Sin(lat), Math.Cos(lat) * Math.Cos(lon)));
                    double t = Math.Clamp((h - Parameters.SeaLevel) / span, 0, 1);
                    var rgb = h < Parameters.SeaLevel ? new[] { 30, 70, 150 } : t > 0.7 ? new[] { 235, 235, 235 }
                        : new[] { (int)(60 + 120 * t), (int)(130 - 30 * t), (int)(50 + 20 * t) };
                    for (int c = 0; c < 3; c++) raster[(y * 512 + x) * 3 + c] = (byte)rgb[c];
                }
            return raster;
        }

        /// <summary>The surface point above sea nearest to the seed's direction, for spawns and random positions.</summary>
        internal Vec3d SurfacePoint(Random random)
        {
            Vec3d best = default;
            for (int i = 0; i < 64; i++)
            {
                var d = new Vec3d(random.NextDouble() * 2 - 1, random.NextDouble() * 2 - 1, random.NextDouble() * 2 - 1);
                if (d.LengthSquared < 1e-6) continue;
                d = d.Normalized();
                best = d * Terrain.SurfaceRadius(d);
                if (Terrain.Height(d) > Parameters.SeaLevel + 1) break;
            }
            return best;
        }

        /// <summary>PLAYER_SETTINGS: the movement defaults of 002 and the tuning defaults of MotionTuning.</summary>
        static string PlayerSettings()
        {
            var m = MovementSettings.Default;
            var controller = new JObject
            {
                ["MaxStableMoveSpeed"] = m.MaxGroundSpeed, ["JumpUpSpeed"] = m.JumpSpeed, ["OrientationSharpness"] = 10,
                ["OrientationMethod"] = "TowardsCamera", ["BonusOrientationMethod"] = "TowardsGravity", ["BonusOrientationSharpness"] = 10,
                ["CrouchedSpeedFactor"] = m.CrouchSpeedFactor,
            };
            foreach (var field in MotionTuning.Fields)
                controller[field.Name] = field.Boolean ? new JValue(field.Default != 0) : new JValue(field.Default);
            controller["StableMovementSharpness"] = m.GroundSharpness; controller["MaxAirMoveSpeed"] = m.MaxAirSpeed;
            controller["AirAccelerationSpeed"] = m.AirAcceleration; controller["Drag"] = m.AirDrag;
            var json = new JObject
            {
                ["Planet"] = new JObject { ["GravityStrength"] = m.Gravity, ["OrbitAxisY"] = 1 },
                ["Controller"] = controller,
                ["Motor"] = new JObject
                {
                    ["CapsuleRadius"] = m.BodyRadius, ["CapsuleHeight"] = m.StandHeight, ["CapsuleYOffset"] = m.StandHeight / 2,
                    ["MaxStepHeight"] = m.StepHeight, ["MaxStableSlopeAngle"] = m.MaxSlopeDegrees, ["GroundDetectionExtraDistance"] = m.GroundSnapDistance,
                    ["StepHandling"] = "Standard", ["RigidbodyInteractionType"] = "Kinematic", ["MaxMovementIterations"] = 5, ["MaxDecollisionIterations"] = 1,
                },
            }.ToString(Formatting.None);
            MovementSettingsCodec.Parse(json);
            MotionTuning.Validate(json);
            return json;
        }

        AuthorityRunLogSnapshot RunLog()
        {
            string world = JsonConvert.SerializeObject(new { seed = Parameters.Seed, radius = Parameters.Radius, mode = Parameters.Mode.ToString() });
            return new AuthorityRunLogSnapshot
            {
                RunId = Guid.NewGuid(), StartedAtUtc = DateTime.UtcNow, WorldSeed = Parameters.Seed,
                WorldSchemaId = "forever.world", WorldSchemaVersion = "1", WorldConfigurationJson = world,
                GenerationSchemaId = "forever.terrain.world-parameters", GenerationSchemaVersion = "1",
                GenerationConfigurationJson = JObject.FromObject(Parameters, JsonSerializer.Create(new JsonSerializerSettings { Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() } })).ToString(),
                SimulationSchemaId = "forever.goap.agent-world", SimulationSchemaVersion = string.IsNullOrEmpty(catalog.Version) ? "1" : catalog.Version,
                SimulationConfigurationJson = JsonConvert.SerializeObject(new AgentWorldOptions()),
                WorldClockCheckpoint = Convert.ToBase64String(TimeBytes()),
            };
        }

        /// <summary>PBKDF2-SHA256 with a random salt: "pbkdf2$salt$hash".</summary>
        static string HashPassword(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            return "pbkdf2$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32));
        }

        static bool VerifyPassword(string password, string stored)
        {
            var parts = stored.Split('$');
            if (parts.Length != 3 || parts[0] != "pbkdf2") return false;
            var expected = Convert.FromBase64String(parts[2]);
            return CryptographicOperations.FixedTimeEquals(expected,
                Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[1]), 100_000, HashAlgorithmName.SHA256, expected.Length));
        }

        public void Dispose()
        {
            if (stop.IsCancellationRequested) return;
            stop.Cancel();
            listener?.Stop();
            assets?.Dispose();
            foreach (var session in Sessions()) session.Close();
            Feedback.Stop();
            Kpi.Stop().ContinueWith(_ => { }).Wait(2000);
            planner?.Dispose();
            Host?.Stop(true);
            for (int i = owned.Count - 1; i >= 0; i--)
                if (owned[i] is not AgentHost && owned[i] is not PlannerService) owned[i].Dispose();
            bc.Dispose();
        }
    }
}
