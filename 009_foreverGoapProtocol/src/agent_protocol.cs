// A little-endian custom binary protocol.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace forever.Goap.Protocol
{
    // One settlement's authoritative fact.
    public sealed class SettlementFact
    {
        /// <summary>
        /// Id is written as the first 16 bytes of each settlement record, in Guid.ToByteArray
        /// order, and read back the same way by AgentProtocol.ReadGuid.
        /// </summary>
        public Guid Id;
        public Vec3 Center;
        public double LocalHour;
        public double FoundedHours;
        public double LastGrowthHours;
        public int BootstrapSpawned;
        public Guid AffiliatedSettlementId;
        public int Treasury;
        /// <summary>
        /// Strings default to "" rather than null because BinaryWriter.Write(string) throws on
        /// null. Each string field here is written directly by FactsMessage.Write, so a null
        /// assigned later would fail encoding.
        /// </summary>
        public string Name = "";
        public string StrategyId = "";
        public string CityWorksiteId = "";
        /// <summary>
        /// Stock and Orders go through AgentProtocol.WriteCounts/ReadCounts as count-prefixed
        /// key/value pairs. A decoded dictionary uses the default case-sensitive comparer, and a
        /// key repeated on the wire keeps its last value.
        /// </summary>
        public Dictionary<string, int> Stock = new Dictionary<string, int>();
        public Dictionary<string, int> Orders = new Dictionary<string, int>();
        /// <summary>
        /// Buildings and PlayerSites share the BuildingFact layout and both pass through
        /// WriteBuildings/ReadBuildings. Buildings are serialized before the residents block and
        /// PlayerSites after it.
        /// </summary>
        public List<BuildingFact> Buildings = new List<BuildingFact>();
        public List<ResidentSummary> Residents = new List<ResidentSummary>();
        public List<BuildingFact> PlayerSites = new List<BuildingFact>();
        /// <summary>
        /// ArchetypeId, Culture, AffiliatedSettlementId, Treasury, Hostile and Allies are written
        /// at the tail of each settlement record, after PlayerSites, not next to the other header
        /// fields.
        /// </summary>
        public string ArchetypeId = "";
        public string Culture = "";
        public List<Guid> Hostile = new List<Guid>();
        public List<Guid> Allies = new List<Guid>();
    }

    public sealed class BuildingFact
    {
        public Guid Id;
        public string WorksiteId = "";
        public bool Completed;
        public float Progress;
        public Guid OwnerId;
        public Vec3 Position;
        /// <summary>
        /// Delivered is written as an Int32 count followed by one Int32 per entry. ReadBuildings
        /// applies the MaxCount bound to that count.
        /// </summary>
        public List<int> Delivered = new List<int>();
        /// <summary>
        /// Modifiers go through WriteStrings, which turns null entries into empty strings, so nulls
        /// do not survive a round trip.
        /// </summary>
        public List<string> Modifiers = new List<string>();
    }

    // Compact per-resident facts.
    public sealed class ResidentSummary
    {
        public Guid Id;
        public Gender Gender;
        public Guid PartnerId;
        public Guid HomeId;
        public bool Sleeping;
        public float Hunger;
        public float AgeDays;
        public bool IsChild;
        public bool IsAdolescent;
        public Vec3 Position;
        public string JobId = "";
        /// <summary>
        /// Energy starts at 1 while the other needs start at 0. This default only affects objects
        /// built in code, because a decoded ResidentSummary takes the value from the wire.
        /// </summary>
        public float Energy = 1f;
        public float Social;
        public int CarryAmount;
        public bool Busy;
        public bool Conversing;
        public string Task = "";
        public Guid SiteId;

        /// <summary>
        /// False only when IsChild is set and IsAdolescent is not. Every non-child, and every child
        /// flagged adolescent, counts as able to work.
        /// </summary>
        public bool CanWork => !IsChild || IsAdolescent;
    }

    public sealed class MarketFact
    {
        public Guid SettlementId;
        public Guid BuildingId;
        /// <summary>
        /// Uses SettlementId unless it equals Guid.Empty, in which case it falls back to
        /// BuildingId. Only the two source ids are serialized, so MarketId is recomputed after
        /// decoding.
        /// </summary>
        public Guid MarketId => SettlementId != Guid.Empty ? SettlementId : BuildingId;
        public Vec3 Position;
        public bool Open;
        public int Treasury;
        public Dictionary<string, int> BuyPrices = new Dictionary<string, int>();
        public Dictionary<string, int> SellPrices = new Dictionary<string, int>();
    }

    // Per-actor needs, carry state, and the last command outcome.
    public sealed class ActorFact
    {
        public Guid Id;
        public string Name = "";
        public Guid SettlementId;
        public Gender Gender;
        public string JobId = "";
        public Vec3 Position;
        public float Hunger;
        public float Energy;
        public float Social;
        public string CarryKey = "";
        public int CarryAmount;
        public string Activity = "";
        public Guid ActiveCommand;
        public Guid LastCommand;
        /// <summary>
        /// LastStatus travels as a single byte cast, so CommandStatus values must fit in 0–255 to
        /// round-trip.
        /// </summary>
        public CommandStatus LastStatus;
        public string LastReason = "";
        public long StateVersion;
        public Guid HomeId;
        public Guid PartnerId;
        public float AgeDays;
        public bool IsChild;
        public bool IsAdolescent;
        public double LocalHour;
        public int Coins;
        public bool Traveling;
        public bool TravelLeader;

        /// <summary>
        /// Same rule as ResidentSummary.CanWork: false only for a child that isn't also an
        /// adolescent.
        /// </summary>
        public bool CanWork => !IsChild || IsAdolescent;
    }

    /// <summary>
    /// A snapshot frame: a fixed header, then count-prefixed lists of settlements, actors and
    /// markets. Read must consume exactly what Write emits, in the same order, because Decode
    /// rejects any leftover bytes.
    /// </summary>
    public sealed class FactsMessage : AgentMessage
    {
        public string UnitKey = "";
        public string Role = "";
        public long Epoch;
        public long Sequence;
        public double ElapsedHours;
        public double TimeScale = 1;
        public int HouseCapacity = 2;
        public int MaxSettlements;
        public int MaxPioneerSettlements;
        public int PopulationCap;
        public int ResidentsPerExtraWorker;
        public List<SettlementFact> Settlements = new List<SettlementFact>();
        public List<ActorFact> Actors = new List<ActorFact>();
        public List<MarketFact> Markets = new List<MarketFact>();
        public override MessageType Type => MessageType.Facts;

        /// <summary>
        /// The header order differs from the field declarations: HouseCapacity is written last,
        /// after ResidentsPerExtraWorker. Read follows the write order, so both methods must change
        /// together.
        /// </summary>
        internal override void Write(BinaryWriter w)
        {
            w.Write(UnitKey);
            w.Write(Role);
            w.Write(Epoch);
            w.Write(Sequence);
            w.Write(ElapsedHours);
            w.Write(TimeScale);
            w.Write(MaxSettlements);
            w.Write(MaxPioneerSettlements);
            w.Write(PopulationCap);
            w.Write(ResidentsPerExtraWorker);
            w.Write(HouseCapacity);
            // Each list is an Int32 count followed by its elements. On the reading side ReadCount
            // rejects negative counts and counts above MaxCount.
            w.Write(Settlements.Count);
            foreach (SettlementFact s in Settlements)
            {
                AgentProtocol.WriteGuid(w, s.Id);
                w.Write(s.Name);
                w.Write(s.StrategyId);
                w.Write(s.CityWorksiteId);
                AgentProtocol.WriteVec(w, s.Center);
                w.Write(s.LocalHour);
                w.Write(s.FoundedHours);
                w.Write(s.LastGrowthHours);
                w.Write(s.BootstrapSpawned);
                AgentProtocol.WriteCounts(w, s.Stock);
                AgentProtocol.WriteCounts(w, s.Orders);
                WriteBuildings(w, s.Buildings);
                w.Write(s.Residents.Count);
                // Residents are written inline, not by a helper. JobId comes before Gender here,
                // unlike the declaration order, and the resident loop in Read mirrors this
                // sequence field by field.
                foreach (ResidentSummary r in s.Residents)
                {
                    AgentProtocol.WriteGuid(w, r.Id);
                    w.Write(r.JobId);
                    // Enums are written as a single byte via cast and restored by casting ReadByte
                    // back.
                    w.Write((byte)r.Gender);
                    AgentProtocol.WriteGuid(w, r.PartnerId);
                    AgentProtocol.WriteGuid(w, r.HomeId);
                    w.Write(r.Sleeping);
                    w.Write(r.Hunger);
                    w.Write(r.AgeDays);
                    w.Write(r.IsChild);
                    w.Write(r.IsAdolescent);
                    AgentProtocol.WriteVec(w, r.Position);
                    w.Write(r.Energy);
                    w.Write(r.Social);
                    w.Write(r.CarryAmount);
                    w.Write(r.Busy);
                    w.Write(r.Conversing);
                    w.Write(r.Task);
                    AgentProtocol.WriteGuid(w, r.SiteId);
                }
                // PlayerSites reuse WriteBuildings, so they carry exactly the same per-building
                // layout as Buildings.
                WriteBuildings(w, s.PlayerSites);
                w.Write(s.ArchetypeId);
                w.Write(s.Culture);
                AgentProtocol.WriteGuid(w, s.AffiliatedSettlementId);
                w.Write(s.Treasury);
                AgentProtocol.WriteGuids(w, s.Hostile);
                AgentProtocol.WriteGuids(w, s.Allies);
            }
            // Each actor record is a flat run of fields with no nested lists, so its size depends
            // only on its string lengths.
            w.Write(Actors.Count);
            foreach (ActorFact a in Actors)
            {
                AgentProtocol.WriteGuid(w, a.Id);
                AgentProtocol.WriteGuid(w, a.SettlementId);
                w.Write(a.Name);
                w.Write((byte)a.Gender);
                w.Write(a.JobId);
                AgentProtocol.WriteVec(w, a.Position);
                w.Write(a.Hunger);
                w.Write(a.Energy);
                w.Write(a.Social);
                w.Write(a.CarryKey);
                w.Write(a.CarryAmount);
                w.Write(a.Activity);
                AgentProtocol.WriteGuid(w, a.ActiveCommand);
                AgentProtocol.WriteGuid(w, a.LastCommand);
                w.Write((byte)a.LastStatus);
                w.Write(a.LastReason);
                w.Write(a.StateVersion);
                AgentProtocol.WriteGuid(w, a.HomeId);
                AgentProtocol.WriteGuid(w, a.PartnerId);
                w.Write(a.AgeDays);
                w.Write(a.IsChild);
                w.Write(a.IsAdolescent);
                w.Write(a.LocalHour);
                w.Write(a.Coins);
                w.Write(a.Traveling);
                w.Write(a.TravelLeader);
            }
            w.Write(Markets.Count);
            // MarketId is not written, because ReadCounts and the constructor rebuild everything
            // it depends on.
            foreach (MarketFact m in Markets)
            {
                AgentProtocol.WriteGuid(w, m.SettlementId);
                AgentProtocol.WriteGuid(w, m.BuildingId);
                AgentProtocol.WriteVec(w, m.Position);
                w.Write(m.Open);
                w.Write(m.Treasury);
                AgentProtocol.WriteCounts(w, m.BuyPrices);
                AgentProtocol.WriteCounts(w, m.SellPrices);
            }
        }

        /// <summary>
        /// Shared by Buildings and PlayerSites. Any field added here must be read at the same point
        /// in ReadBuildings, or every later field in the frame shifts.
        /// </summary>
        static void WriteBuildings(BinaryWriter w, List<BuildingFact> buildings)
        {
            w.Write(buildings.Count);
            foreach (BuildingFact b in buildings)
            {
                AgentProtocol.WriteGuid(w, b.Id);
                w.Write(b.WorksiteId);
                w.Write(b.Completed);
                w.Write(b.Progress);
                AgentProtocol.WriteGuid(w, b.OwnerId);
                AgentProtocol.WriteVec(w, b.Position);
                w.Write(b.Delivered.Count);
                foreach (int d in b.Delivered) w.Write(d);
                AgentProtocol.WriteStrings(w, b.Modifiers);
            }
        }

        /// <summary>
        /// Appends into a caller-owned list instead of returning a new one, so the settlement's
        /// initializer-created list is filled in place.
        /// </summary>
        static void ReadBuildings(BinaryReader r, List<BuildingFact> target)
        {
            int n = AgentProtocol.ReadCount(r);
            for (int i = 0; i < n; i++)
            {
                // Object initializer assignments run in textual order, which is what makes these
                // sequential reads consume the stream in the same order Write produced it.
                var fact = new BuildingFact
                {
                    Id = AgentProtocol.ReadGuid(r),
                    WorksiteId = r.ReadString(),
                    Completed = r.ReadBoolean(),
                    Progress = r.ReadSingle(),
                    OwnerId = AgentProtocol.ReadGuid(r),
                    Position = AgentProtocol.ReadVec(r),
                };
                int delivered = AgentProtocol.ReadCount(r);
                for (int j = 0; j < delivered; j++) fact.Delivered.Add(r.ReadInt32());
                // Replaces the initializer's empty list with the one ReadStrings builds.
                fact.Modifiers = AgentProtocol.ReadStrings(r);
                target.Add(fact);
            }
        }

        /// <summary>
        /// Reconstructs the frame in Write's exact order. A failure partway through throws out of
        /// Decode, so a half-built FactsMessage is never returned.
        /// </summary>
        internal static FactsMessage Read(BinaryReader r)
        {
            var message = new FactsMessage
            {
                UnitKey = r.ReadString(),
                Role = r.ReadString(),
                Epoch = r.ReadInt64(),
                Sequence = r.ReadInt64(),
                ElapsedHours = r.ReadDouble(),
                TimeScale = r.ReadDouble(),
                MaxSettlements = r.ReadInt32(),
                MaxPioneerSettlements = r.ReadInt32(),
                PopulationCap = r.ReadInt32(),
                ResidentsPerExtraWorker = r.ReadInt32(),
                HouseCapacity = r.ReadInt32(),
            };
            int sites = AgentProtocol.ReadCount(r);
            for (int i = 0; i < sites; i++)
            {
                var settlementFact = new SettlementFact
                {
                    Id = AgentProtocol.ReadGuid(r),
                    Name = r.ReadString(),
                    StrategyId = r.ReadString(),
                    CityWorksiteId = r.ReadString(),
                    Center = AgentProtocol.ReadVec(r),
                    LocalHour = r.ReadDouble(),
                    FoundedHours = r.ReadDouble(),
                    LastGrowthHours = r.ReadDouble(),
                    BootstrapSpawned = r.ReadInt32(),
                };
                // These assignments follow the initializer because the collections sit between
                // fixed fields and later scalars on the wire, and an initializer cannot loop.
                settlementFact.Stock = AgentProtocol.ReadCounts(r);
                settlementFact.Orders = AgentProtocol.ReadCounts(r);
                ReadBuildings(r, settlementFact.Buildings);
                int residents = AgentProtocol.ReadCount(r);
                for (int j = 0; j < residents; j++)
                {
                    settlementFact.Residents.Add(new ResidentSummary
                    {
                        Id = AgentProtocol.ReadGuid(r),
                        JobId = r.ReadString(),
                        Gender = (Gender)r.ReadByte(),
                        PartnerId = AgentProtocol.ReadGuid(r),
                        HomeId = AgentProtocol.ReadGuid(r),
                        Sleeping = r.ReadBoolean(),
                        Hunger = r.ReadSingle(),
                        AgeDays = r.ReadSingle(),
                        IsChild = r.ReadBoolean(),
                        IsAdolescent = r.ReadBoolean(),
                        Position = AgentProtocol.ReadVec(r),
                        Energy = r.ReadSingle(),
                        Social = r.ReadSingle(),
                        CarryAmount = r.ReadInt32(),
                        Busy = r.ReadBoolean(),
                        Conversing = r.ReadBoolean(),
                        Task = r.ReadString(),
                        SiteId = AgentProtocol.ReadGuid(r),
                    });
                }
                // Read after the residents block, matching the write position of PlayerSites.
                ReadBuildings(r, settlementFact.PlayerSites);
                settlementFact.ArchetypeId = r.ReadString();
                settlementFact.Culture = r.ReadString();
                settlementFact.AffiliatedSettlementId = AgentProtocol.ReadGuid(r);
                settlementFact.Treasury = r.ReadInt32();
                settlementFact.Hostile = AgentProtocol.ReadGuids(r);
                settlementFact.Allies = AgentProtocol.ReadGuids(r);
                message.Settlements.Add(settlementFact);
            }
            int actors = AgentProtocol.ReadCount(r);
            for (int i = 0; i < actors; i++)
            {
                message.Actors.Add(new ActorFact
                {
                    Id = AgentProtocol.ReadGuid(r),
                    SettlementId = AgentProtocol.ReadGuid(r),
                    Name = r.ReadString(),
                    Gender = (Gender)r.ReadByte(),
                    JobId = r.ReadString(),
                    Position = AgentProtocol.ReadVec(r),
                    Hunger = r.ReadSingle(),
                    Energy = r.ReadSingle(),
                    Social = r.ReadSingle(),
                    CarryKey = r.ReadString(),
                    CarryAmount = r.ReadInt32(),
                    Activity = r.ReadString(),
                    ActiveCommand = AgentProtocol.ReadGuid(r),
                    LastCommand = AgentProtocol.ReadGuid(r),
                    LastStatus = (CommandStatus)r.ReadByte(),
                    LastReason = r.ReadString(),
                    StateVersion = r.ReadInt64(),
                    HomeId = AgentProtocol.ReadGuid(r),
                    PartnerId = AgentProtocol.ReadGuid(r),
                    AgeDays = r.ReadSingle(),
                    IsChild = r.ReadBoolean(),
                    IsAdolescent = r.ReadBoolean(),
                    LocalHour = r.ReadDouble(),
                    Coins = r.ReadInt32(),
                    Traveling = r.ReadBoolean(),
                    TravelLeader = r.ReadBoolean(),
                });
            }
            int markets = AgentProtocol.ReadCount(r);
            for (int i = 0; i < markets; i++)
            {
                // MarketId needs no read because it is derived from the SettlementId and
                // BuildingId read here.
                var market = new MarketFact
                {
                    SettlementId = AgentProtocol.ReadGuid(r),
                    BuildingId = AgentProtocol.ReadGuid(r),
                    Position = AgentProtocol.ReadVec(r),
                    Open = r.ReadBoolean(),
                    Treasury = r.ReadInt32(),
                };
                market.BuyPrices = AgentProtocol.ReadCounts(r);
                market.SellPrices = AgentProtocol.ReadCounts(r);
                message.Markets.Add(market);
            }
            return message;
        }
    }

    public sealed class IntentMessage : AgentMessage
    {
        public Guid CommandId;
        public string UnitKey = "";
        public long Epoch;
        public Guid ActorId;
        /// <summary>
        /// Defaults to -1, and that value goes on the wire whenever the sender leaves it unset.
        /// </summary>
        public long ExpectedActorStateVersion = -1;
        public string Kind = "";
        public string Target = "";
        public int Amount;
        public string Goal = "";
        public override MessageType Type => MessageType.Intent;

        internal override void Write(BinaryWriter w)
        {
            AgentProtocol.WriteGuid(w, CommandId);
            w.Write(UnitKey);
            w.Write(Epoch);
            AgentProtocol.WriteGuid(w, ActorId);
            w.Write(ExpectedActorStateVersion);
            w.Write(Kind);
            w.Write(Target);
            w.Write(Amount);
            w.Write(Goal);
        }

        /// <summary>
        /// Field order matches Write exactly.
        /// </summary>
        internal static IntentMessage Read(BinaryReader r) => new IntentMessage
        {
            CommandId = AgentProtocol.ReadGuid(r),
            UnitKey = r.ReadString(),
            Epoch = r.ReadInt64(),
            ActorId = AgentProtocol.ReadGuid(r),
            ExpectedActorStateVersion = r.ReadInt64(),
            Kind = r.ReadString(),
            Target = r.ReadString(),
            Amount = r.ReadInt32(),
            Goal = r.ReadString(),
        };

        /// <summary>
        /// Amount is shown only when non-zero, and only the first 8 of the 32 "N"-format hex digits
        /// of ActorId appear. For example, Kind "Haul", Target "Wood", Amount 5 gives "Haul(Wood,5)
        /// actor=1a2b3c4d unit=U@7", while Amount 0 gives "Haul(Wood) actor=…".
        /// </summary>
        public override string ToString()
            => $"{Kind}({Target}{(Amount != 0 ? "," + Amount : "")}) actor={ActorId.ToString("N").Substring(0, 8)}"
               + $" unit={UnitKey}@{Epoch}";
    }

    public sealed class ResultMessage : AgentMessage
    {
        public Guid CommandId;
        public string UnitKey = "";
        public Guid ActorId;
        public CommandStatus Status;
        public string Reason = "";
        public override MessageType Type => MessageType.Result;

        /// <summary>
        /// ActorId is written before UnitKey, not in declaration order, and Read uses the same
        /// order.
        /// </summary>
        internal override void Write(BinaryWriter w)
        {
            AgentProtocol.WriteGuid(w, CommandId);
            AgentProtocol.WriteGuid(w, ActorId);
            w.Write(UnitKey);
            w.Write((byte)Status);
            w.Write(Reason);
        }

        internal static ResultMessage Read(BinaryReader r) => new ResultMessage
        {
            CommandId = AgentProtocol.ReadGuid(r),
            ActorId = AgentProtocol.ReadGuid(r),
            UnitKey = r.ReadString(),
            Status = (CommandStatus)r.ReadByte(),
            Reason = r.ReadString(),
        };
    }

    public sealed class MetricsMessage : AgentMessage
    {
        public string ServiceId = "";
        public Dictionary<string, double> Values = new Dictionary<string, double>();
        public override MessageType Type => MessageType.Metrics;
        /// <summary>
        /// Written as a count followed by key/double pairs, in the dictionary's enumeration order.
        /// </summary>
        internal override void Write(BinaryWriter w)
        {
            w.Write(ServiceId);
            w.Write(Values.Count);
            foreach (KeyValuePair<string, double> p in Values)
            {
                w.Write(p.Key);
                w.Write(p.Value);
            }
        }

        internal static MetricsMessage Read(BinaryReader r)
        {
            var m = new MetricsMessage { ServiceId = r.ReadString() };
            int n = AgentProtocol.ReadCount(r);
            // A key repeated on the wire overwrites the earlier value, so the decoded map can hold
            // fewer entries than the count says.
            for (int i = 0; i < n; i++) m.Values[r.ReadString()] = r.ReadDouble();
            return m;
        }
    }

    public sealed class HeartbeatMessage : AgentMessage
    {
        public long SentAtMs;
        public override MessageType Type => MessageType.Heartbeat;
        /// <summary>
        /// The body is 8 bytes, so a full heartbeat frame is 13 bytes: a 4-byte length of 9, plus
        /// the type byte and the Int64.
        /// </summary>
        internal override void Write(BinaryWriter w) => w.Write(SentAtMs);
        internal static HeartbeatMessage Read(BinaryReader r) => new HeartbeatMessage { SentAtMs = r.ReadInt64() };
    }

    public static class AgentProtocol
    {
        public const int Version = 13;
        public const int DefaultPort = 7790;
        /// <summary>
        /// 16 MiB, or 16,777,216 bytes. It bounds the frame length, which counts the type byte plus
        /// the payload, and is enforced both when encoding and when reading a stream.
        /// </summary>
        public const int MaxFrameBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Upper bound on any element count read through ReadCount, so a corrupt count fails fast
        /// instead of looping.
        /// </summary>
        const int MaxCount = 1000000;

        /// <summary>
        /// Produces one complete frame: a 4-byte little-endian length, then the type byte, then the
        /// message's own payload.
        /// </summary>
        public static byte[] Encode(AgentMessage message)
        {
            using (var stream = new MemoryStream())
            {
                byte[] bytes;
                int length;
                // leaveOpen keeps the MemoryStream usable after the writer is disposed, and that
                // disposal flushes the writer before ToArray copies the bytes.
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    // Placeholder for the length prefix, patched below once the total size is
                    // known.
                    writer.Write(0);
                    writer.Write((byte)message.Type);
                    message.Write(writer);
                }
                bytes = stream.ToArray();
                // The length excludes the 4 prefix bytes but includes the type byte. For a
                // heartbeat, ToArray yields 13 bytes, so the length is 9.
                length = bytes.Length - 4;
                if (length > MaxFrameBytes)
                    throw new InvalidDataException($"Agent message {message.Type} exceeds {MaxFrameBytes} bytes.");
                // Stores the length low byte first, matching how Read reassembles it.
                bytes[0] = (byte)length;
                bytes[1] = (byte)(length >> 8);
                bytes[2] = (byte)(length >> 16);
                bytes[3] = (byte)(length >> 24);
                return bytes;
            }
        }

        /// <summary>
        /// Expects the slice to start at the type byte, with no length prefix. The stream is
        /// created read-only over the caller's array.
        /// </summary>
        public static AgentMessage Decode(byte[] body, int offset, int count)
        {
            using (var stream = new MemoryStream(body, offset, count, false))
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                var type = (MessageType)reader.ReadByte();
                AgentMessage message;
                switch (type)
                {
                    case MessageType.Hello: message = HelloMessage.Read(reader); break;
                    case MessageType.Welcome: message = WelcomeMessage.Read(reader); break;
                    case MessageType.Assign: message = AssignMessage.Read(reader); break;
                    case MessageType.Facts: message = FactsMessage.Read(reader); break;
                    case MessageType.Intent: message = IntentMessage.Read(reader); break;
                    case MessageType.Result: message = ResultMessage.Read(reader); break;
                    case MessageType.Metrics: message = MetricsMessage.Read(reader); break;
                    case MessageType.Heartbeat: message = HeartbeatMessage.Read(reader); break;
                    default: throw new InvalidDataException($"Unknown agent message type {(byte)type}.");
                }
                // Catches any mismatch between a Write and its Read, or a frame of the wrong type,
                // by requiring the payload to be consumed exactly.
                if (stream.Position != stream.Length)
                    throw new InvalidDataException($"Trailing bytes after {type}.");
                return message;
            }
        }

        /// <summary>
        /// Returns null only when the stream ends cleanly before a new frame starts. An end
        /// anywhere inside a frame throws.
        /// </summary>
        public static AgentMessage Read(Stream stream)
        {
            var lenb = new byte[4];
            if (!ReadExactly(stream, lenb, 4, true)) return null;
            // Reassembles the little-endian Int32. A set top bit makes it negative, and that case
            // is caught by the `length < 1` check, as is a zero length, which would have no room
            // for the type byte.
            int length = lenb[0] | (lenb[1] << 8) | (lenb[2] << 16) | (lenb[3] << 24);
            if (length < 1 || length > MaxFrameBytes)
                throw new InvalidDataException($"Invalid agent frame length {length}.");
            var body = new byte[length];
            if (!ReadExactly(stream, body, length, false)) throw new EndOfStreamException("Agent frame truncated.");
            return Decode(body, 0, length);
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than requested. Only when nothing at
        /// all was read and allowCleanEnd is set does it return false instead of throwing.
        /// </summary>
        static bool ReadExactly(Stream stream, byte[] buffer, int count, bool allowCleanEnd)
        {
            int got = 0;
            while (got < count)
            {
                int n = stream.Read(buffer, got, count - got);
                if (n <= 0)
                {
                    if (got == 0 && allowCleanEnd) return false;
                    throw new EndOfStreamException("Agent stream ended inside a frame.");
                }
                got += n;
            }
            return true;
        }

        // ---------------------------- primitives ----------------------------
        internal static void WriteGuid(BinaryWriter w, Guid id) => w.Write(id.ToByteArray());
        internal static void WriteGuids(BinaryWriter w, List<Guid> ids)
        {
            w.Write(ids.Count);
            foreach (Guid id in ids) WriteGuid(w, id);
        }
        internal static List<Guid> ReadGuids(BinaryReader r)
        {
            int n = ReadCount(r);
            var ids = new List<Guid>(n);
            for (int i = 0; i < n; i++) ids.Add(ReadGuid(r));
            return ids;
        }
        /// <summary>
        /// BinaryReader.ReadBytes returns a shorter array at the end of the stream instead of
        /// throwing, so the length check turns a short Guid into an EndOfStreamException.
        /// </summary>
        internal static Guid ReadGuid(BinaryReader r)
        {
            byte[] bytes = r.ReadBytes(16);
            if (bytes.Length != 16) throw new EndOfStreamException("Guid truncated.");
            return new Guid(bytes);
        }
        /// <summary>
        /// Three doubles in X, Y, Z order, 24 bytes. ReadVec relies on C# evaluating constructor
        /// arguments left to right to read them back in that order.
        /// </summary>
        internal static void WriteVec(BinaryWriter w, Vec3 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
        internal static Vec3 ReadVec(BinaryReader r) => new Vec3(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
        /// <summary>
        /// Shared guard for every list and map count, accepting 0 through MaxCount inclusive.
        /// </summary>
        internal static int ReadCount(BinaryReader r)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > MaxCount) throw new InvalidDataException($"Invalid element count {n}.");
            return n;
        }
        internal static void WriteStrings(BinaryWriter w, List<string> values)
        {
            w.Write(values.Count);
            // Nulls are written as empty strings, since BinaryWriter.Write(string) throws on null.
            foreach (string s in values) w.Write(s ?? "");
        }
        internal static List<string> ReadStrings(BinaryReader r)
        {
            int n = ReadCount(r);
            // The initial capacity is capped at 1024 so that a large declared count does not
            // allocate up front. The list still grows as entries actually arrive.
            var values = new List<string>(Math.Min(n, 1024));
            for (int i = 0; i < n; i++) values.Add(r.ReadString());
            return values;
        }
        internal static void WriteCounts(BinaryWriter w, Dictionary<string, int> values)
        {
            w.Write(values.Count);
            foreach (KeyValuePair<string, int> pair in values)
            {
                w.Write(pair.Key);
                w.Write(pair.Value);
            }
        }
        /// <summary>
        /// Keys are case-sensitive, and a repeated key overwrites the earlier value. The capacity
        /// is capped for the same reason as in ReadStrings.
        /// </summary>
        internal static Dictionary<string, int> ReadCounts(BinaryReader r)
        {
            int n = ReadCount(r);
            var values = new Dictionary<string, int>(Math.Min(n, 1024));
            for (int i = 0; i < n; i++)
            {
                string key = r.ReadString();
                values[key] = r.ReadInt32();
            }
            return values;
        }
    }
}
