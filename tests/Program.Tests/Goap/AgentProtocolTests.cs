/*
 * Round-trip checks for the agent protocol. Each sample message is encoded, read back from a
 * stream, checked for the same runtime type, and re-encoded to the identical bytes. A second test
 * makes Decode refuse a body with a trailing byte, a kind byte of 0, and a PartitionTick kind with
 * nothing after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using forever.Goap.Protocol;
using Xunit;

namespace Program.Tests.Goap
{
    public class AgentProtocolTests
    {
        /// <summary>
        /// One message of each kind, with nested lists and dictionaries filled so that nested
        /// encoding is covered too. A single id is reused throughout.
        /// </summary>
        static AgentMessage[] AllKinds()
        {
            var id = Guid.NewGuid();
            var facts = new FactsMessage { UnitKey = "town:1", Role = "town", Epoch = 3, Sequence = 9, HouseCapacity = 4 };
            facts.Settlements.Add(new SettlementFact { Id = id, Name = "Ash", Center = new Vec3(1, 2, 3), Stock = { ["Wood"] = 5 } });
            facts.Settlements[0].Residents.Add(new ResidentSummary { Id = id, Gender = Gender.Female, Task = "gather" });
            facts.Actors.Add(new ActorFact { Id = id, Gender = Gender.Male, LastStatus = CommandStatus.Rejected, Coins = 7 });
            facts.Markets.Add(new MarketFact { SettlementId = id, Open = true, BuyPrices = { ["Apple"] = 2 } });
            return new AgentMessage[]
            {
                new HelloMessage { ServiceId = "planner", Roles = { "town", "residents" }, Workers = 3, CatalogVersion = "c1" },
                new WelcomeMessage { Accepted = true, Reason = "r", Mode = "city", HostId = "goap-host", CatalogVersion = "c1" },
                new AssignMessage { Granted = { new UnitLease { Key = "town:1", Role = "town", Epoch = 4 } }, Revoked = { "strategy" } },
                facts,
                new IntentMessage { CommandId = id, UnitKey = "town:1", Epoch = 3, ActorId = id, Kind = "gather", Target = "Wood", Amount = 2, Goal = "work" },
                new ResultMessage { CommandId = id, ActorId = id, UnitKey = "town:1", Status = CommandStatus.Completed, Reason = "ok" },
                new MetricsMessage { ServiceId = "planner", Values = { ["plans"] = 1.5 } },
                new HeartbeatMessage { SentAtMs = 12345 },
            };
        }

        [Fact]
        public void EveryKindDecodesToTheSameFields()
        {
            foreach (var message in AllKinds())
            {
                byte[] frame = AgentProtocol.Encode(message);
                var decoded = AgentProtocol.Read(new MemoryStream(frame));
                Assert.IsType(message.GetType(), decoded);
                // Write covers every field, so equal frames mean equal fields.
                Assert.Equal(frame, AgentProtocol.Encode(decoded));
            }
            // ProtocolVersion is never set in AllKinds, yet the decoded hello holds
            // AgentProtocol.Version, so encoding writes the current version itself.
            var hello = (HelloMessage)AgentProtocol.Read(new MemoryStream(AgentProtocol.Encode(AllKinds()[0])));
            Assert.Equal((AgentProtocol.Version, "planner", 3), (hello.ProtocolVersion, hello.ServiceId, hello.Workers));
            // 4L matches Epoch's long type so the two tuples compare equal.
            var assign = (AssignMessage)AgentProtocol.Read(new MemoryStream(AgentProtocol.Encode(AllKinds()[2])));
            Assert.Equal(("town:1", "town", 4L), (assign.Granted[0].Key, assign.Granted[0].Role, assign.Granted[0].Epoch));
        }

        [Fact]
        public void TrailingBytesAndUnknownKindsAreRefused()
        {
            // The first four bytes of the frame are dropped and the rest goes to Decode with one
            // extra zero byte at the end, which must be refused rather than ignored.
            byte[] frame = AgentProtocol.Encode(new WelcomeMessage { Mode = "city" });
            var body = new byte[frame.Length - 4 + 1];
            Array.Copy(frame, 4, body, 0, frame.Length - 4);
            Assert.Throws<InvalidDataException>(() => AgentProtocol.Decode(body, 0, body.Length));
            // A lone kind byte of 0 is refused. So is PartitionTick, a defined kind, when nothing
            // follows it.
            Assert.Throws<InvalidDataException>(() => AgentProtocol.Decode(new byte[] { 0 }, 0, 1));
            Assert.Throws<InvalidDataException>(() => AgentProtocol.Decode(new byte[] { (byte)MessageType.PartitionTick }, 0, 1));
        }
    }
}
